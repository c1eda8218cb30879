/*
 * Builds the client's settings: Load picks a config.json, reads it and the separate state.json,
 * lets JSON appended to the running executable override server address and key, moves the older
 * server origin to the current one, normalizes display and quiet-hour fields, and restores or
 * creates the device identity. Settings and identity live in two files: SaveConfig writes the
 * user-facing fields, and SaveState writes identity, last message id, last server URL and the
 * signature of the applied appended data. Both saves share one static lock and write through a
 * temporary file that then replaces or becomes the target.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ScreenNotice
{
    // 本地配置：服务器地址、设备密钥等
    public class AppConfig
    {
        private const string PublicOrigin = "https://notice.example";
        private const string PreviousOrigin = "https://notice-old.example";
        /// <summary>
        /// Upper bound in bytes for the appended JSON and for a setup file; larger candidates are
        /// rejected before any parsing.
        /// </summary>
        private const int MaxEmbeddedConfigBytes = 8192;
        /// <summary>
        /// Bytes that must end the executable for appended setup data to be read; the four bytes
        /// just before them hold the JSON length.
        /// </summary>
        private static readonly byte[] EmbeddedMagic = System.Text.Encoding.ASCII.GetBytes("SNCFG_V1_END");
        /// <summary>
        /// Static, so SaveConfig and SaveState calls from any instance or thread are serialized
        /// against each other.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Per-user folder for config.json, state.json and identity.ready; as a writable static,
        /// changing it moves every path built from it.
        /// </summary>
        public static string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ScreenNotice");

        public string ServerUrl { get; set; } = PublicOrigin;
        public string DeviceName { get; set; } = "";
        public string DeviceKey { get; set; } = "";
        public int Volume { get; set; } = 100;
        public bool SetupOnly { get; set; }
        public string PairTicket { get; set; }
        public bool ClassMode { get; set; } = false;
        public bool AutoStart { get; set; } = true;
        public bool AutoUpdate { get; set; } = true;
        /// <summary>显示目标屏幕："primary"，"secondary"，"all"，或 1-based 序号。</summary>
        public string Monitor { get; set; } = "primary";
        /// <summary>静音时段起始 HH:mm（空=未配置）。</summary>
        public string QuietStart { get; set; } = "";
        public string QuietEnd { get; set; } = "";
        public string DeviceId { get; set; } = "";
        /// <summary>
        /// Excluded from JavaScriptSerializer; Load sets these itself from path resolution and
        /// state.json.
        /// </summary>
        [ScriptIgnore]
        public string ConfigPath { get; private set; }
        [ScriptIgnore] public string DeviceProof { get; set; }
        [ScriptIgnore] public string LastEmbeddedKey { get; set; } = "";
        /// <summary>
        /// Not ignored by the serializer, yet Load always overwrites it and DeviceId from
        /// state.json or a fresh identity, and SaveConfig never writes them.
        /// </summary>
        public long LastMessageId { get; set; }
        public bool TtsEnabled { get; set; } = false;

        [ScriptIgnore]
        public string DisplayName
        {
            // Falls back to the machine name when DeviceName is blank, so a name is always shown.
            get
            {
                if (!string.IsNullOrWhiteSpace(this.DeviceName)) return this.DeviceName.Trim();
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// Shape of state.json, read by Load and written only by SaveState.
        /// </summary>
        private sealed class LocalState
        {
            public string DeviceProof { get; set; }
            public string DeviceId { get; set; }
            public long LastMessageId { get; set; }
            public string LastServerUrl { get; set; }
            public string LastEmbeddedKey { get; set; }
        }

        private static string StatePath { get { return Path.Combine(DataDir, "state.json"); } }

        private static bool IsPreviousOrigin(string url)
        {
            // Trims spaces and trailing slashes and ignores case, so "…old.example/" still counts
            // as the previous origin.
            return string.Equals((url ?? "").Trim().TrimEnd('/'), PreviousOrigin, StringComparison.OrdinalIgnoreCase);
        }

        static string NormalizeUrl(string input)
        {
            string u = (input ?? "").Trim().TrimEnd('/');
            if (u.Length == 0 || IsPreviousOrigin(u)) return PublicOrigin;
            if (!u.Contains("://")) u = "http://" + u;
            return u;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; the result is below count
        /// only when the stream ends early.
        /// </summary>
        private static int ReadExact(Stream s, byte[] buf, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int r = s.Read(buf, offset + total, count - total);
                if (r <= 0) break;
                total += r;
            }
            return total;
        }

        /// <summary>
        /// Expects the file to end with [UTF-8 JSON][Int32 length in BitConverter byte
        /// order][marker]. On success baseLength is where the JSON starts, i.e. the executable's
        /// size without the appended data; after a failed check it stays the full file length.
        /// </summary>
        internal static bool TryReadEmbeddedConfig(string exePath, out AppConfig embedded, out long baseLength)
        {
            embedded = null;
            baseLength = 0;
            try
            {
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return false;
                using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    baseLength = fs.Length;
                    int trailerLen = 4 + EmbeddedMagic.Length;
                    // Besides the trailer, at least two bytes are needed for the smallest JSON
                    // object "{}".
                    if (fs.Length < trailerLen + 2) return false;
                    fs.Seek(fs.Length - trailerLen, SeekOrigin.Begin);
                    byte[] trailer = new byte[trailerLen];
                    if (ReadExact(fs, trailer, 0, trailerLen) != trailerLen) return false;
                    for (int i = 0; i < EmbeddedMagic.Length; i++)
                    {
                        if (trailer[4 + i] != EmbeddedMagic[i]) return false;
                    }
                    int jsonLen = BitConverter.ToInt32(trailer, 0);
                    // Length must fit the 2..8192 range and lie before the trailer. Example: a
                    // 100000-byte file with a 300-byte JSON and 16-byte trailer gives jsonStart
                    // 100000 − 16 − 300 = 99684.
                    if (jsonLen < 2 || jsonLen > MaxEmbeddedConfigBytes || (long)jsonLen + trailerLen > fs.Length)
                        return false;
                    long jsonStart = fs.Length - trailerLen - jsonLen;
                    fs.Seek(jsonStart, SeekOrigin.Begin);
                    byte[] jsonBytes = new byte[jsonLen];
                    if (ReadExact(fs, jsonBytes, 0, jsonLen) != jsonLen) return false;
                    string json = System.Text.Encoding.UTF8.GetString(jsonBytes).Trim();
                    // Requiring outer braces rejects a length that points into arbitrary program
                    // bytes.
                    if (!json.StartsWith("{") || !json.EndsWith("}")) return false;
                    var cfg = new JavaScriptSerializer().Deserialize<AppConfig>(json);
                    if (cfg == null) return false;
                    embedded = cfg;
                    baseLength = jsonStart;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and treated as having no appended data.
                Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// True only for an existing file within the size limit whose JSON has SetupOnly set; a
        /// reparse point throws InvalidDataException instead of being read, and JSON errors
        /// propagate to the caller.
        /// </summary>
        internal static bool IsSetupFile(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxEmbeddedConfigBytes) return false;
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
            var cfg = new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            return cfg != null && cfg.SetupOnly;
        }

        /// <summary>
        /// With PersistentStorage.Active the data-folder file is always used. Otherwise a
        /// config.json beside the program wins, except when it is a setup file and a data-folder
        /// config already exists. isSidecar tells Load to skip the appended executable data.
        /// </summary>
        static string ResolveConfigPath(out bool isSidecar)
        {
            if (PersistentStorage.Active)
            {
                string p = Path.Combine(DataDir, "config.json");
                isSidecar = File.Exists(p);
                return p;
            }
            string portable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            if (File.Exists(portable))
            {
                isSidecar = true;
                string durable = Path.Combine(DataDir, "config.json");
                if (!File.Exists(durable) || !IsSetupFile(portable)) return portable;
                return durable;
            }
            isSidecar = false;
            return Path.Combine(DataDir, "config.json");
        }

        public static AppConfig Load()
        {
            var ser = new JavaScriptSerializer();
            bool isSidecar;
            string path = ResolveConfigPath(out isSidecar);
            bool needSave = false;
            bool missingConfig = false;
            AppConfig c = null;
            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    c = ser.Deserialize<AppConfig>(json);
                }
                else
                    missingConfig = true;
            }
            catch (Exception ex)
            {
                // With persistent storage active a read failure propagates; otherwise it is logged
                // and Load continues with defaults.
                if (PersistentStorage.Active) throw;
                Log.Error(ex);
            }
            LocalState state = null;
            try
            {
                if (File.Exists(StatePath))
                    state = ser.Deserialize<LocalState>(File.ReadAllText(StatePath, System.Text.Encoding.UTF8));
            }
            catch (Exception ex)
            {
                if (PersistentStorage.Active) throw;
                Log.Error(ex);
            }
            if (PersistentStorage.Active)
            {
                Guid id;
                // Under persistent storage a config that exists but yields nothing, or a
                // state.json whose DeviceId is not a 32-digit "N" GUID or whose proof is not 64
                // hex digits, throws instead of silently replacing the identity.
                if ((!missingConfig && c == null) ||
                    (File.Exists(StatePath) &&
                     (state == null || !Guid.TryParseExact(state.DeviceId, "N", out id) ||
                      state.DeviceProof == null || state.DeviceProof.Length != 64 ||
                      !state.DeviceProof.All(Uri.IsHexDigit))))
                    throw new InvalidDataException();
            }
            needSave = missingConfig;
            string embeddedKey = state == null ? "" : (state.LastEmbeddedKey ?? "");
            // Rewrites the old origin in stored values so the URL and signature comparisons below
            // match values built from the current origin.
            if (state != null && IsPreviousOrigin(state.LastServerUrl))
                state.LastServerUrl = PublicOrigin;
            if (embeddedKey.StartsWith(PreviousOrigin + "|", StringComparison.OrdinalIgnoreCase))
                embeddedKey = PublicOrigin + embeddedKey.Substring(PreviousOrigin.Length);

            // 检查是否有 embedded config
            AppConfig embedded;
            long embeddedBase;
            // Appended data is used only without a sidecar. Its "url|key" signature is compared
            // with the last one applied, so the same data is applied once and again only after it
            // changes; later edits to config.json then survive restarts.
            if (!isSidecar && TryReadEmbeddedConfig(System.Reflection.Assembly.GetExecutingAssembly().Location, out embedded, out embeddedBase))
            {
                string embeddedUrl = (embedded.ServerUrl ?? "").Trim();
                if (!string.IsNullOrEmpty(embeddedUrl))
                {
                    string normalizedEmbedded = NormalizeUrl(embeddedUrl);
                    string embeddedDeviceKey = (embedded.DeviceKey ?? "").Trim();
                    string embeddedSignature = normalizedEmbedded + "|" + embeddedDeviceKey;
                    if (missingConfig)
                    {
                        // With no config file at all, the whole appended object becomes the
                        // settings.
                        c = embedded;
                        needSave = true;
                        embeddedKey = embeddedSignature;
                    }
                    else if (!string.Equals(embeddedKey, embeddedSignature, StringComparison.Ordinal))
                    {
                        // With an existing config only the server URL and key are replaced; other
                        // settings stay.
                        c = c ?? new AppConfig();
                        c.ServerUrl = normalizedEmbedded;
                        c.DeviceKey = embeddedDeviceKey;
                        needSave = true;
                        embeddedKey = embeddedSignature;
                    }
                }
            }

            if (c == null) c = new AppConfig();
            if (c.SetupOnly)
            {
                Uri serverUri;
                // A setup file must name an absolute URL with no user info, query or fragment,
                // using https, or http only to a loopback host; anything else throws.
                if (!Uri.TryCreate(c.ServerUrl, UriKind.Absolute, out serverUri) ||
                    !string.IsNullOrEmpty(serverUri.UserInfo) || !string.IsNullOrEmpty(serverUri.Query) ||
                    !string.IsNullOrEmpty(serverUri.Fragment) ||
                    (serverUri.Scheme != "https" && !(serverUri.Scheme == "http" && serverUri.IsLoopback)))
                    throw new InvalidDataException();
                // The result is saved to the data-folder config with SetupOnly cleared, so the
                // setup file is not applied again.
                path = Path.Combine(DataDir, "config.json");
                needSave = true;
                c.SetupOnly = false;
            }
            c.ConfigPath = path;
            c.LastEmbeddedKey = embeddedKey;
            // Checked before NormalizeUrl, which would hide that the stored value still held the
            // old origin.
            if (IsPreviousOrigin(c.ServerUrl)) needSave = true;
            c.ServerUrl = NormalizeUrl(c.ServerUrl);
            c.DeviceName = (c.DeviceName ?? "").Trim();
            c.DeviceKey = (c.DeviceKey ?? "").Trim();
            c.Monitor = string.IsNullOrWhiteSpace(c.Monitor) ? "primary" : (c.Monitor ?? "primary").Trim().ToLowerInvariant();
            c.QuietStart = NormalizeHHMM(c.QuietStart);
            c.QuietEnd = NormalizeHHMM(c.QuietEnd);
            // Quiet hours are kept only as a valid pair; if either end is invalid both are
            // cleared.
            if (string.IsNullOrEmpty(c.QuietStart) || string.IsNullOrEmpty(c.QuietEnd))
            {
                c.QuietStart = "";
                c.QuietEnd = "";
            }
            // The stored identity is reused only if it was saved for the same normalized server
            // URL; a different server gets a new identity and LastMessageId restarts at 0.
            if (state != null && state.DeviceProof != null && state.DeviceProof.Length == 64 &&
                state.LastServerUrl == c.ServerUrl && !string.IsNullOrWhiteSpace(state.DeviceId))
            {
                c.DeviceProof = state.DeviceProof;
                c.DeviceId = state.DeviceId;
                c.LastMessageId = state.LastMessageId;
            }
            else
            {
                // Under persistent storage, an existing state.json or identity.ready marker means
                // an identity should exist, so a new one is not minted.
                if (PersistentStorage.Active && (state != null || File.Exists(Path.Combine(DataDir, "identity.ready"))))
                    throw new InvalidDataException();
                // Two "N" GUIDs give 64 hex digits, matching the length checked when state is read
                // back.
                c.DeviceProof = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                c.LastMessageId = 0;
                c.DeviceId = Guid.NewGuid().ToString("N");
            }

            Guid deviceId;
            // Runs only when both the current and last saved server are the public origin and the
            // same well-formed device id is kept.
            if (state != null && c.ServerUrl == PublicOrigin && state.LastServerUrl == PublicOrigin &&
                Guid.TryParseExact(c.DeviceId, "N", out deviceId) && c.DeviceId == state.DeviceId)
                PersistentStorage.MigrateClassroom(DataDir, c.DeviceId, PreviousOrigin, PublicOrigin);

            // 有新配置或修正时保存到磁盘
            if (needSave)
            {
                c.SaveConfig();
            }
            // State is saved on every load so a new identity or rewritten URL persists even when
            // config.json is untouched.
            c.SaveState();

            return c;
        }

        static string Escape(string s)
        {
            // Escapes only backslash and double quote for the hand-built JSON in SaveConfig.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the trimmed text unchanged when it parses, else "", so " 7:5 " is stored as
        /// "7:5".
        /// </summary>
        static string NormalizeHHMM(string s)
        {
            string t = (s ?? "").Trim();
            int m;
            if (!TryParseMinutes(t, out m)) return "";
            return t;
        }

        /// <summary>
        /// "22:30" yields 1350; needs exactly one colon and hours 0–23, minutes 0–59.
        /// </summary>
        static bool TryParseMinutes(string s, out int minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Trim().Split(':');
            if (parts.Length != 2) return false;
            int h, m;
            if (!int.TryParse(parts[0], out h)) return false;
            if (!int.TryParse(parts[1], out m)) return false;
            if (h < 0 || h > 23 || m < 0 || m > 59) return false;
            minutes = h * 60 + m;
            return true;
        }

        /// <summary>
        /// Start is inclusive, end exclusive, and equal times mean no quiet period. For 22:00–07:00
        /// (1320, 420) the range wraps midnight: 23:15 (1395) is quiet, 07:00 (420) is not.
        /// </summary>
        public bool IsInQuietHours(DateTime now)
        {
            int start, end;
            if (!TryParseMinutes(this.QuietStart, out start) || !TryParseMinutes(this.QuietEnd, out end)) return false;
            if (start == end) return false;
            int minute = now.Hour * 60 + now.Minute;
            if (start < end) return minute >= start && minute < end;
            return minute >= start || minute < end;
        }

        /// <summary>
        /// Writes only the listed fields; identity and message state go to state.json through
        /// SaveState.
        /// </summary>
        public void SaveConfig()
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                string json = "{\r\n"
                    + "  \"ServerUrl\": \"" + Escape(ServerUrl) + "\",\r\n"
                    + "  \"DeviceName\": \"" + Escape(DeviceName) + "\",\r\n"
                    + "  \"DeviceKey\": \"" + Escape(DeviceKey) + "\",\r\n"
                    + string.Format("  \"Volume\": {0},\r\n", Volume)
                    + "  \"ClassMode\": " + (ClassMode ? "true" : "false") + ",\r\n"
                    + "  \"AutoStart\": " + (AutoStart ? "true" : "false") + ",\r\n"
                    + "  \"AutoUpdate\": " + (AutoUpdate ? "true" : "false") + ",\r\n"
                    + "  \"TtsEnabled\": " + (TtsEnabled ? "true" : "false") + ",\r\n"
                    + "  \"Monitor\": \"" + Escape(Monitor) + "\",\r\n"
                    + "  \"QuietStart\": \"" + Escape(QuietStart) + "\",\r\n"
                    + "  \"QuietEnd\": \"" + Escape(QuietEnd) + "\"\r\n"
                    + "}\r\n";
                // A unique temporary name keeps concurrent writers apart; File.Replace swaps it in
                // over an existing file.
                string tmp = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(tmp, json, System.Text.Encoding.UTF8);
                    if (File.Exists(ConfigPath)) File.Replace(tmp, ConfigPath, null);
                    else File.Move(tmp, ConfigPath);
                }
                finally
                {
                    // Removes the temporary file if the write or swap failed; after a successful
                    // swap it no longer exists and File.Delete does nothing.
                    File.Delete(tmp);
                }
            }
        }
        /// <summary>
        /// LastServerUrl comes from the current ServerUrl, which Load compares next time to decide
        /// whether the identity still applies.
        /// </summary>
        public void SaveState()
        {
            lock (Sync)
            {
                Directory.CreateDirectory(DataDir);
                var state = new LocalState
                {
                    DeviceProof = DeviceProof,
                    DeviceId = DeviceId,
                    LastMessageId = LastMessageId,
                    LastServerUrl = ServerUrl,
                    LastEmbeddedKey = LastEmbeddedKey
                };
                string tmp = StatePath + ".tmp";
                File.WriteAllText(tmp,
                    new JavaScriptSerializer().Serialize(state), System.Text.Encoding.UTF8);
                if (File.Exists(StatePath)) File.Replace(tmp, StatePath, null);
                else File.Move(tmp, StatePath);
            }
        }
    }
}
