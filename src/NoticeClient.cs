/*
 * The device's connection to the notice server. Start runs one background loop that registers the
 * device at /api/device/connect and then long-polls /api/device/poll, raising each pushed notice,
 * recall, command, timetable and pairing change as an event on that thread (a voice preview the
 * server asks for is rendered and uploaded); after a drop it reports
 * "未连接…" and reconnects with a growing delay. Requests that take a callback run on pool threads
 * and call it once, also on failure. Receipts go through ReceiptQueue, so they survive restarts.
 * Device operations (health) are switched by a small JSON file in the data folder; while on, a
 * snapshot is sent every ten minutes, and once off the server is told to clear what it holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;

namespace ScreenNotice
{
    sealed class NoticeClient
    {
        /// <summary>
        /// Code validity the server sends for a code that does not expire.
        /// </summary>
        internal const long StableUntil = 9007199254740991L;
        readonly AppConfig config;
        readonly Speaker speaker;
        readonly ReceiptQueue receipts;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Ids already raised by this client, so a reconnect does not raise them twice.
        /// </summary>
        readonly HashSet<long> seen = new HashSet<long>();
        readonly ManualResetEvent wake = new ManualResetEvent(false);
        volatile bool stopped;
        /// <summary>
        /// The long poll in flight, aborted by Stop.
        /// </summary>
        HttpWebRequest polling;
        System.Threading.Timer health;
        /// <summary>
        /// True once the server was told since the last connect that health reporting is off.
        /// </summary>
        bool healthCleared;
        bool connectedOnce;
        string pairCode;
        /// <summary>
        /// Sequence number of the last server event taken; polls ask for later ones.
        /// </summary>
        long cursor;
        long latency;

        public event Action<string> StatusChanged;
        public event Action FirstConnection;
        public event Action<string> PairCodeReceived;
        public event Action<int> BoundCountChanged;
        /// <summary>
        /// Whether the server asks approval for new bindings, and until when the code is valid in
        /// Unix milliseconds.
        /// </summary>
        public event Action<bool, long> PairSettings;
        public event Action<Notice> MessageReceived;
        /// <summary>
        /// keep=true: the ids are the notices still active; keep=false: the ids are to be removed.
        /// </summary>
        public event Action<HashSet<long>, bool> Reconcile;
        public event Action<long> Recalled;
        public event Action<RemoteCommand> CommandReceived;
        public event Action<string> TimetableReceived;

        public NoticeClient(AppConfig config, Speaker speaker)
        {
            this.config = config;
            this.speaker = speaker;
            receipts = new ReceiptQueue(config);
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "NoticeClient" }.Start();
            health = new System.Threading.Timer(_ => SendHealth(), null, 60000, 600000);
        }

        public void Stop()
        {
            stopped = true;
            wake.Set();
            try { polling?.Abort(); } catch (Exception) { }
            health?.Dispose();
            receipts.Dispose();
        }

        /// <summary>
        /// Connects and polls until stopped; each failure waits 2, 4, 8… seconds, at most a minute,
        /// before the next attempt.
        /// </summary>
        void Run()
        {
            int delay = 2000;
            while (!stopped)
            {
                try
                {
                    Connect();
                    delay = 2000;
                    while (!stopped) Poll();
                }
                catch (Exception e)
                {
                    if (stopped) return;
                    var response = (e as WebException)?.Response as HttpWebResponse;
                    int code = response == null ? 0 : (int)response.StatusCode;
                    Log.Info("连接中断 " + e.GetType().Name + " " + code);
                    StatusChanged?.Invoke(code == 401 || code == 403 ? "未连接：设备验证失败，稍后自动重试" : "未连接：网络异常，稍后自动重试");
                    wake.WaitOne(delay);
                    delay = Math.Min(60000, delay * 2);
                }
            }
        }

        /// <summary>
        /// Registers the device, then raises the pairing state, reconciles the active notices,
        /// resumes receipts and raises the active notices not yet raised.
        /// </summary>
        void Connect()
        {
            var body = State();
            body["lastMessageId"] = config.LastMessageId;
            body["pairTicket"] = config.PairTicket;
            var watch = Stopwatch.StartNew();
            var reply = Call("connect", body, 15000);
            latency = watch.ElapsedMilliseconds;
            cursor = Get(reply, "cursor", 0L);
            healthCleared = false;
            StatusChanged?.Invoke("已连接");
            pairCode = null;
            Pair(reply);
            var active = new HashSet<long>(List(reply, "active").Select(id => Convert.ToInt64(id)));
            Reconcile?.Invoke(active, true);
            receipts.Resume(active);
            string table = Get<string>(reply, "timetable", null);
            if (table != null) TimetableReceived?.Invoke(table);
            foreach (Dictionary<string, object> message in List(reply, "messages")) Deliver(message);
            if (!connectedOnce)
            {
                connectedOnce = true;
                FirstConnection?.Invoke();
            }
            ThreadPool.QueueUserWorkItem(_ => SendHealth());
        }

        void Poll()
        {
            var reply = Call("poll", new Dictionary<string, object> { { "cursor", cursor } }, 40000, true);
            cursor = Get(reply, "cursor", cursor);
            foreach (Dictionary<string, object> item in List(reply, "events"))
            {
                if (stopped) return;
                switch (Get<string>(item, "type", null))
                {
                    case "message":
                        Deliver(item["message"] as Dictionary<string, object>);
                        break;
                    case "recall":
                        Recalled?.Invoke(Get(item, "id", 0L));
                        break;
                    case "command":
                        CommandReceived?.Invoke(Command(item["command"] as Dictionary<string, object>));
                        break;
                    case "timetable":
                        TimetableReceived?.Invoke(Get<string>(item, "raw", null));
                        break;
                    case "pair":
                        Pair(item);
                        break;
                    case "preview":
                        Preview(item);
                        break;
                }
            }
        }

        /// <summary>
        /// A changed code raises PairCodeReceived; the bound count and the approval setting are
        /// raised whenever the server sends them.
        /// </summary>
        void Pair(Dictionary<string, object> values)
        {
            string code = Get<string>(values, "pairCode", null);
            if (!string.IsNullOrEmpty(code) && code != pairCode)
            {
                pairCode = code;
                PairCodeReceived?.Invoke(code);
            }
            if (values.ContainsKey("boundCount")) BoundCountChanged?.Invoke(Get(values, "boundCount", 0));
            if (values.ContainsKey("approval"))
                PairSettings?.Invoke(Get(values, "approval", false), Get(values, "codeUntil", StableUntil));
        }

        /// <summary>
        /// Renders the voice sample the server asked for (requestId, voice id and rate) through
        /// the speaker and uploads the WAV as a data URL, or the error when it can't be rendered.
        /// </summary>
        async void Preview(Dictionary<string, object> request)
        {
            var body = new Dictionary<string, object> { { "requestId", Get<string>(request, "requestId", null) } };
            try
            {
                using (var timeout = new CancellationTokenSource(30000))
                    body["audio"] = "data:audio/wav;base64," + Convert.ToBase64String(await speaker.Preview(
                        Get<string>(request, "voice", null), Get(request, "rate", 1.0), timeout.Token).ConfigureAwait(false));
            }
            catch (Exception e) { body["error"] = "试听生成失败：" + e.GetType().Name; }
            Send("preview", body);
        }

        static RemoteCommand Command(Dictionary<string, object> values)
        {
            object ids;
            return new RemoteCommand
            {
                Action = Get<string>(values, "action", null),
                CommandId = Get<string>(values, "commandId", null),
                MessageId = Get(values, "messageId", 0L),
                Ids = values.TryGetValue("ids", out ids) && ids is IEnumerable list
                    ? new HashSet<long>(list.Cast<object>().Select(id => Convert.ToInt64(id))) : null,
                Page = Get(values, "page", 0),
                Volume = Get(values, "volume", 0),
                BoolArg = Get(values, "boolArg", false),
                StrArg = Get<string>(values, "strArg", null),
                StrArg2 = Get<string>(values, "strArg2", null),
                Inspector = Get<string>(values, "inspector", null)
            };
        }

        /// <summary>
        /// Raises a notice once per client, skipping ids whose receipts already closed them, and
        /// keeps LastMessageId at the highest id seen.
        /// </summary>
        void Deliver(Dictionary<string, object> message)
        {
            long id = Get(message, "id", 0L);
            if (id <= 0 || receipts.Closed(id) || !seen.Add(id)) return;
            if (id > config.LastMessageId)
            {
                config.LastMessageId = id;
                try { config.SaveState(); }
                catch (Exception e) { Log.Error(e); }
            }
            MessageReceived?.Invoke(Read(message));
        }

        /// <summary>
        /// Builds the notice from the server's fields. Pictures load through ImageFeed; a recorded
        /// voice is downloaded first, and if that fails AudioPath names a missing file, which App
        /// reports as voice-failed.
        /// </summary>
        Notice Read(Dictionary<string, object> m)
        {
            var n = new Notice
            {
                Id = Get(m, "id", 0L), Type = Get(m, "type", "text"), Style = Get(m, "style", "fullscreen"),
                Text = Get(m, "text", ""), DingTalkText = Get<string>(m, "dingTalkText", null),
                SpeechText = Get<string>(m, "speechText", null), Signature = Get<string>(m, "signature", null),
                Theme = Get<string>(m, "theme", null), Urgent = Get(m, "urgent", false),
                RequireConfirm = Get(m, "requireConfirm", false), Tts = Get(m, "tts", true),
                Repeat = Math.Max(1, Get(m, "repeat", 1)), SpeechRate = Get(m, "speechRate", 1.0),
                LocalVoice = Get<string>(m, "voice", null), CreatedAt = Get(m, "createdAt", 0L),
                ExpiresAt = Get(m, "expiresAt", 0L), FirstDisplayOnly = Get(m, "firstDisplayOnly", false),
                AutoHide = Get(m, "autoHide", 0), CountdownSeconds = Get(m, "countdownSeconds", 0),
                CountdownEndAt = Get(m, "countdownEndAt", 0L)
            };
            if (n.CountdownEndAt == 0 && n.CountdownSeconds > 0)
                n.CountdownEndAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + n.CountdownSeconds * 1000L;
            if (m.ContainsKey("files"))
                n.Files = List(m, "files").Select(f => json.ConvertToType<NativeFile>(f)).ToArray();
            var pictures = List(m, "imageUrls").Select(Convert.ToString).ToList();
            if (pictures.Count > 0)
            {
                n.Images = new List<BitmapSource>();
                n.Pictures = new ImageFeed(n, config.ServerUrl, pictures);
            }
            foreach (object url in List(m, "videoUrls")) n.Videos.Add(new Uri(config.ServerUrl + url));
            string audio = Get<string>(m, "audioUrl", null);
            if (!string.IsNullOrEmpty(audio))
            {
                string folder = Path.Combine(AppConfig.DataDir, "Voices");
                n.AudioPath = Path.Combine(folder, n.Id + (Path.GetExtension(audio.Split('?')[0]) is string ext && ext.Length > 1 && ext.Length <= 5 ? ext : ".mp3"));
                try
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(n.AudioPath, Download(config.ServerUrl + audio, 20 * 1024 * 1024));
                }
                catch (Exception e) { Log.Info("语音下载失败 " + e.GetType().Name); }
            }
            return n;
        }

        /// <summary>
        /// The settings the server shows for the device, sent on connect and by ReportState, with the
        /// hash of the running build as the updater computes it.
        /// </summary>
        Dictionary<string, object> State()
        {
            string voices = "";
            try { voices = speaker?.VoiceHeader() ?? ""; }
            catch (Exception e) { Log.Error(e); }
            return new Dictionary<string, object>
            {
                { "name", config.DisplayName }, { "version", AutoUpdater.Current }, { "voices", voices },
                { "sha256", AutoUpdater.Sha256File(System.Reflection.Assembly.GetExecutingAssembly().Location) },
                { "tts", config.TtsEnabled }, { "volume", config.Volume }, { "monitor", config.Monitor },
                { "quietStart", config.QuietStart }, { "quietEnd", config.QuietEnd }, { "classMode", config.ClassMode }
            };
        }

        public void ReportState() => Send("state", State());

        public void Report(Dictionary<string, object> values) => Send("report", new Dictionary<string, object>(values));

        /// <summary>
        /// Tells the server which page of which notice is shown; a null notice reports none.
        /// </summary>
        public void SendPage(Notice notice, int page) =>
            Send("page", new Dictionary<string, object> { { "messageId", notice?.Id ?? 0 }, { "page", page } });

        public void RevokeInspection() => Send("inspection-revoke", new Dictionary<string, object>());

        public void UploadScreenshot(string request, string dataUrl) =>
            Send("screenshot", new Dictionary<string, object> { { "requestId", request }, { "image", dataUrl } });

        public void UploadScreenshotError(string request, string message) =>
            Send("screenshot", new Dictionary<string, object> { { "requestId", request }, { "error", message } });

        public void Ack(long id) => receipts.Put(id, "received");

        public void Confirm(long id) => receipts.Put(id, "confirm");

        public void Complete(long id) => receipts.Put(id, "complete");

        public void Delivery(long id, string action) => receipts.Put(id, action);

        /// <summary>
        /// Asks for a new code; done gets false when the server could not be reached.
        /// </summary>
        public void RefreshPairCode(Action<bool> done)
        {
            Request("pair-code", new Dictionary<string, object>(), reply =>
            {
                if (reply != null) Pair(reply);
                done(reply != null);
            });
        }

        /// <summary>
        /// Removes every bound account; done gets how many were removed and the code now valid.
        /// Nothing is called back on failure, which is only logged.
        /// </summary>
        public void ClearBindings(Action<int, string> done)
        {
            Request("unbind", new Dictionary<string, object>(), reply =>
            {
                if (reply == null) return;
                reply["boundCount"] = 0;
                Pair(reply);
                done(Get(reply, "removed", 0), Get<string>(reply, "pairCode", null));
            });
        }

        /// <summary>
        /// The QR modules of the web pairing link for the current code, as the server makes them:
        /// one string of '0'/'1' per row without the quiet zone; null when there is no code or the
        /// rows could not be loaded.
        /// </summary>
        public void LoadPairMatrix(Action<string[]> done)
        {
            if (string.IsNullOrEmpty(pairCode)) done(null);
            else Request("pair-matrix", new Dictionary<string, object>(), reply =>
                done(reply == null ? null : List(reply, "rows").Select(Convert.ToString).ToArray()));
        }

        /// <summary>
        /// Blocks while the robot's QR image is fetched; null when the server has none or fails.
        /// </summary>
        public BitmapSource LoadRobotQr()
        {
            try
            {
                byte[] png = Download(config.ServerUrl + "/api/device/robot-qr", 4 * 1024 * 1024);
                var image = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                image.Freeze();
                return image;
            }
            catch (Exception e)
            {
                Log.Info("机器人二维码读取失败 " + e.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Rows of the notices the server delivered to this device; null when the read failed.
        /// </summary>
        public void History(Action<Dictionary<string, object>[]> done)
        {
            Request("history", new Dictionary<string, object>(), reply =>
                done(reply == null ? null : List(reply, "rows").Cast<Dictionary<string, object>>().ToArray()));
        }

        /// <summary>
        /// Calibrates the bell of the cloud timetable revision, or undoes the calibration of the
        /// given token; done gets the server's message and the token that undoes this step.
        /// </summary>
        public void Bell(string revision, string undo, Action<string, string> done)
        {
            Request("bell", new Dictionary<string, object> { { "revision", revision }, { "undo", undo } }, reply =>
            {
                if (reply == null) done(undo == null ? "校准失败，请检查网络后重试" : "撤销失败，请检查网络后重试", null);
                else done(Get(reply, "message", ""), Get<string>(reply, "undoToken", null));
            });
        }

        /// <summary>
        /// Where the health switch of this device and server is saved.
        /// </summary>
        public static string HealthPath(AppConfig config) =>
            Path.Combine(AppConfig.DataDir, "operations-" + config.DeviceId + ".json");

        /// <summary>
        /// On only when the file exists and says enabled; an unreadable file counts as off.
        /// </summary>
        public static bool HealthOn(string path)
        {
            try
            {
                return File.Exists(path) && Get(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)), "enabled", false);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Saves the switch with the time it was set; power records are sent only from then on.
        /// Throws when the file can't be written.
        /// </summary>
        public static void SetHealth(string path, bool enable)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                { { "enabled", enable }, { "since", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } }));
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// Reads the saved switch at start; true when health reporting is on.
        /// </summary>
        public static bool InitializeHealth(string path) => HealthOn(path);

        /// <summary>
        /// Sends the current health state now, after the switch changed.
        /// </summary>
        public void StartHealth()
        {
            healthCleared = false;
            ThreadPool.QueueUserWorkItem(_ => SendHealth());
        }

        /// <summary>
        /// While on, sends CPU and memory load in percent, free bytes of the system drive, the last
        /// connect time in milliseconds and the Windows power records since the switch was set
        /// (14 days, 16 at most). While off, tells the server once per connection to clear them.
        /// </summary>
        void SendHealth()
        {
            if (stopped) return;
            string path = HealthPath(config);
            bool on = HealthOn(path);
            if (!on && healthCleared) return;
            var body = new Dictionary<string, object> { { "enabled", on } };
            if (on)
            {
                body["latency"] = latency;
                try
                {
                    using (var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                    {
                        counter.NextValue();
                        Thread.Sleep(1000);
                        body["cpu"] = Math.Round(counter.NextValue());
                    }
                }
                catch (Exception) { }
                try
                {
                    var memory = new Microsoft.VisualBasic.Devices.ComputerInfo();
                    body["memory"] = Math.Round(100 - 100.0 * memory.AvailablePhysicalMemory / memory.TotalPhysicalMemory);
                }
                catch (Exception) { }
                try { body["disk"] = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace; }
                catch (Exception) { }
                body["power"] = Power(path);
            }
            try
            {
                Call("health", body, 15000);
                if (!on) healthCleared = true;
            }
            catch (Exception e) { Log.Info("设备运维上报失败 " + e.GetType().Name); }
        }

        /// <summary>
        /// Start (Kernel-General 12) and shutdown (13) records of the System log, newest first.
        /// </summary>
        static List<Dictionary<string, object>> Power(string path)
        {
            var records = new List<Dictionary<string, object>>();
            try
            {
                long since = Get(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)), "since", 0L);
                DateTime from = new DateTime(Math.Max(DateTime.Now.AddDays(-14).Ticks, DateTimeOffset.FromUnixTimeMilliseconds(since).LocalDateTime.Ticks));
                using (var log = new EventLog("System"))
                    for (int i = log.Entries.Count - 1; i >= 0 && records.Count < 16; i--)
                    {
                        EventLogEntry entry = log.Entries[i];
                        if (entry.TimeGenerated < from) break;
                        if (entry.Source == "Microsoft-Windows-Kernel-General" && (entry.InstanceId == 12 || entry.InstanceId == 13))
                            records.Add(new Dictionary<string, object> { { "at", new DateTimeOffset(entry.TimeGenerated).ToUnixTimeMilliseconds() }, { "kind", entry.InstanceId == 12 ? "on" : "off" } });
                    }
            }
            catch (Exception) { }
            return records;
        }

        /// <summary>
        /// Posts on a pool thread; failures are only logged.
        /// </summary>
        void Send(string endpoint, Dictionary<string, object> body)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Call(endpoint, body, 15000); }
                catch (Exception e) { Log.Info("上报失败 " + endpoint + " " + e.GetType().Name); }
            });
        }

        /// <summary>
        /// Posts on a pool thread and hands the reply, or null after a failure, to done.
        /// </summary>
        void Request(string endpoint, Dictionary<string, object> body, Action<Dictionary<string, object>> done)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Dictionary<string, object> reply = null;
                try { reply = Call(endpoint, body, 15000); }
                catch (Exception e) { Log.Info("请求失败 " + endpoint + " " + e.GetType().Name); }
                done(reply);
            });
        }

        /// <summary>
        /// Plain HTTP is accepted only for loopback hosts, and redirects are not followed. The body
        /// gets the device credentials; a non-success status surfaces as a WebException.
        /// </summary>
        Dictionary<string, object> Call(string endpoint, Dictionary<string, object> body, int timeout, bool poll = false)
        {
            var request = Open(config.ServerUrl + "/api/device/" + endpoint, timeout);
            request.Method = "POST";
            request.ContentType = "application/json";
            body["deviceId"] = config.DeviceId;
            body["key"] = config.DeviceKey;
            body["proof"] = config.DeviceProof;
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
            request.ContentLength = data.Length;
            if (poll) polling = request;
            if (stopped) throw new OperationCanceledException();
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return text.Trim().Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
            }
        }

        /// <summary>
        /// Reads a GET body of at most limit bytes, identifying the device in headers as PaperFeed
        /// does.
        /// </summary>
        byte[] Download(string url, int limit)
        {
            var request = Open(url, 30000);
            request.Headers["X-Device-Id"] = config.DeviceId ?? "";
            request.Headers["X-Device-Key"] = config.DeviceKey ?? "";
            request.Headers["X-Device-Proof"] = config.DeviceProof ?? "";
            using (var response = request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = new MemoryStream())
            {
                var buffer = new byte[32768];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + count > limit) throw new InvalidDataException();
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }

        static HttpWebRequest Open(string address, int timeout)
        {
            var url = new Uri(address);
            if (url.Scheme != Uri.UriSchemeHttps && (url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback))
                throw new InvalidOperationException("需要 HTTPS 服务器地址");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = timeout;
            return request;
        }

        static IEnumerable<object> List(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value is IEnumerable list && !(value is string)
                ? list.Cast<object>() : Enumerable.Empty<object>();
        }

        /// <summary>
        /// The value converted to T, or fallback when absent or null.
        /// </summary>
        static T Get<T>(Dictionary<string, object> values, string key, T fallback)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value != null
                ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : fallback;
        }
    }
}
