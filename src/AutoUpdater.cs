/*
 * Downloads, verifies and installs newer builds of the program, and rolls an install back when the
 * new process never reports ready. Stage fetches version metadata, refreshes the question-style
 * file, and caches a verified candidate as ".new" under the cache path. StartHelper copies the
 * running executable to ".updater.exe" and launches it with "--install <pid> <sha>". That copy
 * runs RunHelper: it swaps the candidate in, keeping a ".previous" backup, and starts it with
 * "--updated <stamp>". The new process must call ReportReady; otherwise the backup is restored and
 * the hash is written to ".failed", which later automatic checks skip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
 
namespace ScreenNotice {
    internal static class AutoUpdater {
        const string CacheFolder = ".ScreenNotice-updates";
 
        /// <summary>
        /// When AppConfig finds an embedded config, only the unsigned prefix is hashed (its
        /// reported unsignedLength); otherwise the whole file is hashed. The result is lowercase
        /// hex without dashes, and reading stops early if the file ends before that length.
        /// </summary>
        public static string Sha256File(string file) {
            AppConfig unused;
            long unsignedLength;
            long length = AppConfig.TryReadEmbeddedConfig(file, out unused, out unsignedLength)
                ? unsignedLength
                : new FileInfo(file).Length;
            using (var sha256 = SHA256.Create())
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                var buffer = new byte[16384];
                var remaining = length;
                while (remaining > 0) {
                    // Each read asks for at most 16 KiB and never more than what remains, so bytes
                    // past the unsigned length stay out of the hash.
                    int wanted = (int)Math.Min(buffer.Length, remaining), count = stream.Read(buffer, 0, wanted);
                    if (count <= 0) break;
                    sha256.TransformBlock(buffer, 0, count, null, 0);
                    remaining -= count;
                }
                sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return BitConverter.ToString(sha256.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Major.minor.build of the running assembly, e.g. "1.4.2" for 1.4.2.0.
        /// </summary>
        public static string Current => Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>
        /// Runs in the newly installed process. Only the exact pair "--updated" plus a 32-hex-digit
        /// GUID opens the helper's named event and sets it, giving the ready signal that RunHelper
        /// waits for; if no such event exists, nothing happens.
        /// </summary>
        public static void ReportReady(string[] args) {
            Guid id;
            if (args.Length != 2 || args[0] != "--updated" || !Guid.TryParseExact(args[1], "N", out id)) return;
            try { using (var signal = EventWaitHandle.OpenExisting("Local\\ScreenNotice.Update." + id.ToString("N"))) signal.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
        }
        static Process Launch(string file, string args) {
            return Process.Start(new ProcessStartInfo(file, args) {
                UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetDirectoryName(file)
            });
        }
 
        /// <summary>
        /// Returns false only when the first argument is not "--install". Every "--install" start
        /// returns true, even when the arguments or location are rejected. The helper must run as
        /// "&lt;name&gt;.updater.exe" inside the cache folder, and the target is the same-named
        /// file one folder up. When that folder is ".ScreenNotice" and the name is the fixed
        /// executable name, the target is one level higher still.
        /// </summary>
        public static bool RunHelper(string[] args) {
            if (args.Length == 0 || args[0] != "--install") return false;
            string helper = Assembly.GetExecutingAssembly().Location;
            int pid;
            if (!helper.EndsWith(".updater.exe", StringComparison.OrdinalIgnoreCase) || args.Length != 3 || !int.TryParse(args[1], out pid)) return true;
            string executable = helper.Substring(0, helper.Length - ".updater.exe".Length);
            var directory = new DirectoryInfo(Path.GetDirectoryName(executable));
            if (directory.Name != CacheFolder || directory.Parent == null) return true;
            string target = Path.Combine(directory.Parent.FullName, Path.GetFileName(executable));
            if (directory.Parent.Name.Equals(".ScreenNotice", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(executable) == "屏幕通知.exe" && directory.Parent.Parent != null) target = Path.Combine(directory.Parent.Parent.FullName, "屏幕通知.exe");
            // ".new" holds the staged candidate and ".previous" receives the replaced build; the
            // random stamp makes the ready event name unique to this attempt.
            string staged = executable + ".new", backup = executable + ".previous", stamp = Guid.NewGuid().ToString("N");
            try {
                // Waits up to 30 seconds for the old process to exit and gives up without changing
                // anything if it is still running; ArgumentException means that process id is
                // already gone.
                try { using (var old = Process.GetProcessById(pid)) if (!old.WaitForExit(30000)) return true; }
                catch (ArgumentException) { }
                // Re-checks the staged file against the command-line hash, with no version pin,
                // before anything is replaced; on failure the untouched installed build is
                // restarted.
                if (!ValidCandidate(staged, args[2], null)) { Launch(target, "--restored"); return true; }
                // The event exists before the new build starts, so ReportReady can open it.
                using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\ScreenNotice.Update." + stamp)) {
                    File.Replace(staged, target, backup); Process child = null;
                    try {
                        child = Launch(target, "--updated " + stamp);
                        // Each tick waits up to 500 ms for the signal, so a silent child gets
                        // about 30 seconds. Once signalled, the manual-reset event stays set, and
                        // the child must then stay alive 2.5 seconds more for the install to be
                        // kept. A child that exits inside that window ends the loop at the next
                        // check and falls through to rollback.
                        for (int tick = 0; tick < 60 && !child.HasExited; tick++)
                            if (ready.WaitOne(500) && !child.WaitForExit(2500)) return true;
                    } catch (Exception ex) { Log.Error(ex); }
                    // Rollback: the child is killed, ".previous" goes back onto the target while
                    // the failed build returns to ".new", and its hash is written to ".failed".
                    if (child != null && !child.HasExited) { child.Kill(); child.WaitForExit(5000); }
                    File.Replace(backup, target, staged); Log.Info("更新启动失败，已回退到上一版本");
                    try { File.WriteAllText(executable + ".failed", args[2]); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                    Launch(target, "--restored");
                }
            } catch (Exception e) { Log.Error(e); if (File.Exists(target)) Launch(target, "--restored"); }
            return true;
        }
        static string Exe => Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// With persistent storage active, the cache sits under the data directory with a fixed
        /// executable name; otherwise it sits beside the running executable under its own file
        /// name.
        /// </summary>
        static string CachePath => PersistentStorage.Active
            ? Path.Combine(AppConfig.DataDir, CacheFolder, "屏幕通知.exe")
            : Path.Combine(Path.GetDirectoryName(Exe), CacheFolder, Path.GetFileName(Exe));
        internal static string StyleFile => Path.Combine(AppConfig.DataDir, "question-style.json");
        /// <summary>
        /// Plain HTTP is accepted only for loopback hosts, and redirects are not followed. The body
        /// must come with 200 OK and be at most limit bytes. That limit is checked against the
        /// declared Content-Length and again while streaming, since the header may be absent (-1).
        /// </summary>
        static byte[] Get(AppConfig config, string endpoint, int limit) {
            var url = new Uri(config.ServerUrl + "/api/client/" + endpoint);
            if (url.Scheme != Uri.UriSchemeHttps && (url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback)) throw new InvalidOperationException("需要 HTTPS 更新地址");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            request.Headers["X-Device-Key"] = config.DeviceKey ?? "";
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = new MemoryStream()) {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException();
                var buffer = new byte[32768]; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (output.Length + count > limit) throw new InvalidDataException();
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
        /// <summary>
        /// Writes to a uniquely named temp file beside the target, lets validate inspect it, then
        /// replaces or moves it into place; the finally removes the temp file whenever validation
        /// or the move fails.
        /// </summary>
        static void ReplaceFile(string target, byte[] bytes, Func<string, bool> validate) {
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.WriteAllBytes(temp, bytes);
                // Verify the bytes actually written before the candidate is moved into place.
                if (!validate(temp)) throw new InvalidDataException();
                if (File.Exists(target)) File.Replace(temp, target, null);
                else File.Move(temp, target);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Accepts only a file that meets all of these: 1 byte to 20 MiB; a full-file SHA-256 equal
        /// to expected; no embedded config; an assembly named ScreenNotice with revision 0 and a
        /// version above the running one; the given major.minor.build, if any; and acceptance by
        /// PublisherTrust against the running executable.
        /// </summary>
        internal static bool ValidCandidate(string file, string expected, Version version) {
            if (!File.Exists(file)) return false;
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(file)) {
                if (stream.Length < 1 || stream.Length > 20 * 1024 * 1024 ||
                    BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != expected) return false;
                AppConfig ignored; long unsignedLength;
                if (AppConfig.TryReadEmbeddedConfig(file, out ignored, out unsignedLength)) return false;
                var candidate = AssemblyName.GetAssemblyName(file);
                return candidate.Name == "ScreenNotice" && candidate.Version.Revision == 0 &&
                    candidate.Version > Assembly.GetExecutingAssembly().GetName().Version &&
                    (version == null || candidate.Version.ToString(3) == version.ToString(3)) &&
                    PublisherTrust.Accepts(Exe, file);
            }
        }
        /// <summary>
        /// Result of Stage: the hash and version the helper will install.
        /// </summary>
        internal sealed class Package { internal string Sha; internal Version Version; }
        // Downloads and verifies only the candidate. It never touches the running file.
        internal static Package Stage(AppConfig config, bool manual) {
            var serializer = new JavaScriptSerializer();
            var metadata = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Get(config, "version", 65536)));
            object styleValue;
            // An optional "questionStyle" object is re-serialized and written only when its text
            // differs, capped at 4096 bytes.
            if (metadata.TryGetValue("questionStyle", out styleValue)) {
                var questionStyle = styleValue as Dictionary<string, object>;
                if (questionStyle != null) {
                    string json = serializer.Serialize(questionStyle);
                    Directory.CreateDirectory(AppConfig.DataDir);
                    if (!File.Exists(StyleFile) || File.ReadAllText(StyleFile) != json)
                        ReplaceFile(StyleFile, Encoding.UTF8.GetBytes(json), p => new FileInfo(p).Length <= 4096);
                }
            }
            Version v; object n, s; string sha; int size;
            if (!metadata.TryGetValue("version", out n) || !Version.TryParse(Convert.ToString(n), out v) || v.Build < 0 || v <= Assembly.GetExecutingAssembly().GetName().Version) return null;
            if (v.Revision != -1 || v.ToString(3) != Convert.ToString(n) || !metadata.TryGetValue("size", out s) || !int.TryParse(Convert.ToString(s), out size) || size <= 0 || size > 20 * 1024 * 1024)
                throw new InvalidDataException();
            // A missing "sha256" key throws from the indexer, and the value must be exactly 64 hex
            // digits.
            sha = Convert.ToString(metadata["sha256"]).ToLowerInvariant();
            if (sha.Length != 64 || !Regex.IsMatch(sha, "^[a-f0-9]+$")) throw new InvalidDataException();
            var cacheDir = Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
            if ((cacheDir.Attributes & FileAttributes.Hidden) == 0) cacheDir.Attributes |= FileAttributes.Hidden;
            if (!manual && File.Exists(CachePath + ".failed") && File.ReadAllText(CachePath + ".failed") == sha) return null;
            string file = CachePath + ".new";
            // A cached ".new" is reused only if its length equals the advertised size and it
            // passes ValidCandidate pinned to this version. The same check validates a fresh
            // download, which is capped at size bytes.
            bool Cached(string path) { return File.Exists(path) && new FileInfo(path).Length == size && ValidCandidate(path, sha, v); }
            if (!Cached(file)) ReplaceFile(file, Get(config, "binary", size), Cached);
            return new Package { Version = v, Sha = sha };
        }
        /// <summary>
        /// Re-verifies the staged file, refreshes the helper copy and launches it with this process
        /// id and the hash; the caller then has to exit, because the helper waits at most 30
        /// seconds.
        /// </summary>
        internal static void StartHelper(Package package) {
            if (!ValidCandidate(CachePath + ".new", package.Sha, package.Version)) throw new InvalidDataException();
            File.Copy(Exe, CachePath + ".updater.exe", true);
            using (var helper = Launch(CachePath + ".updater.exe", "--install " + Process.GetCurrentProcess().Id + " " + package.Sha)) {
                if (helper == null) throw new InvalidOperationException();
            }
        }
    }
}
