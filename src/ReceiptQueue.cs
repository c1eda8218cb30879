/*
 * Delivers per-notice actions to the server and keeps them until each is accepted. Put records the
 * latest action per message id, saves the map to a device-specific JSON file and starts a timer
 * that runs Flush every 5 seconds. Flush posts a snapshot outside the lock and removes an entry
 * only if its action is still the one sent. Ids whose final action was delivered move to
 * `finished`, so later actions for them are dropped until Resume prunes the set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace ScreenNotice
{
    sealed class ReceiptQueue : IDisposable
    {
        readonly object sync = new object();
        /// <summary>
        /// Ids whose terminal action reached the server; kept in memory only, not saved.
        /// </summary>
        readonly HashSet<long> finished = new HashSet<long>();
        readonly AppConfig config;
        /// <summary>
        /// Latest undelivered action per message id; the same map is written to the file on each
        /// change.
        /// </summary>
        readonly Dictionary<long, string> pending;
        readonly System.Threading.Timer timer;
        readonly string file;
        /// <summary>
        /// 1 while a Flush runs; set with Interlocked so overlapping timer callbacks return at
        /// once.
        /// </summary>
        int busy;
        bool disposed;

        public ReceiptQueue(AppConfig config)
        {
            this.config = config;
            file = Path.Combine(AppConfig.DataDir,
                "receipts-" + config.DeviceId + ".json");
            pending = new Dictionary<long, string>();
            if (File.Exists(file))
            {
                var saved = new JavaScriptSerializer().Deserialize<
                    Dictionary<string, string>>(File.ReadAllText(file));
                foreach (var item in saved)
                {
                    long id;
                    if (long.TryParse(item.Key, out id)) pending[id] = item.Value;
                }
            }
            // Created stopped; nothing is sent until Put or Resume starts it, even if saved
            // receipts were loaded.
            timer = new System.Threading.Timer(_ => Flush(), null, -1, -1);
        }

        void Save()
        {
            Directory.CreateDirectory(AppConfig.DataDir);
            var values = new Dictionary<string, string>();
            foreach (var item in pending) values[item.Key.ToString()] = item.Value;
            // Writing a temp file and then replacing or moving it means a failed write leaves the
            // previous file intact.
            File.WriteAllText(file + ".tmp",
                new JavaScriptSerializer().Serialize(values));
            if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
            else File.Move(file + ".tmp", file);
        }

        /// <summary>
        /// Closed means the id has a delivered terminal action, or a pending one: confirm,
        /// complete, file-failed, voice-failed or voice-muted.
        /// </summary>
        public bool Closed(long id)
        {
            lock (sync)
            {
                string action;
                return finished.Contains(id) || pending.TryGetValue(id, out action)
                    && (action == "confirm" || action == "complete" ||
                        action == "file-failed" ||
                        action == "voice-failed" || action == "voice-muted");
            }
        }

        /// <summary>
        /// Forgets finished ids that are no longer active, then starts flushing at once.
        /// </summary>
        public void Resume(HashSet<long> active)
        {
            lock (sync)
            {
                finished.RemoveWhere(id => !active.Contains(id));
                if (!disposed) timer.Change(0, 5000);
            }
        }

        /// <summary>
        /// Non-positive ids are ignored. A closed id takes no more actions, and "received" never
        /// overwrites another pending action. A failed save is logged, and the entry still stays
        /// queued in memory.
        /// </summary>
        public void Put(long id, string action)
        {
            if (id <= 0) return;
            lock (sync)
            {
                // Closed takes the same lock again, which works because Monitor locks are
                // re-entrant.
                if (Closed(id) || action == "received" && pending.ContainsKey(id))
                    return;
                pending[id] = action;
                try { Save(); }
                catch (IOException) { Log.Info("回执暂存失败，将继续尝试发送"); }
                if (!disposed) timer.Change(0, 5000);
            }
        }

        /// <summary>
        /// Posts the id and device credentials to ServerUrl/api/&lt;action&gt;, with 6-second
        /// timeouts. A non-success status surfaces as a WebException from GetResponse.
        /// </summary>
        void Post(long id, string action)
        {
            var request = (HttpWebRequest)WebRequest.Create(config.ServerUrl + "/api/" + action);
            request.Method = "POST";
            request.Timeout = request.ReadWriteTimeout = 6000;
            request.ContentType = "application/json";
            var body = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(
                new { messageId = id, deviceId = config.DeviceId, key = config.DeviceKey,
                    proof = config.DeviceProof }));
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (request.GetResponse()) { }
        }

        /// <summary>
        /// Loops over fresh snapshots until the queue is empty or an item hit a retryable error;
        /// retryable items wait for the next tick. A status of 400, 404 or 410 counts as final and
        /// removes the item. Other exceptions, such as a failed Save, abort the pass and are
        /// logged.
        /// </summary>
        void Flush()
        {
            if (System.Threading.Interlocked.Exchange(ref busy, 1) != 0) return;
            try
            {
                KeyValuePair<long, string>[] batch;
                bool retry;
                do
                {
                    lock (sync)
                    {
                        if (disposed || pending.Count == 0) return;
                        batch = new List<KeyValuePair<long, string>>(pending).ToArray();
                    }
                    retry = false;
                    foreach (var item in batch)
                    {
                        bool failure = item.Value == "file-failed" ||
                            item.Value == "voice-failed" || item.Value == "voice-muted";
                        bool terminal = failure ||
                            item.Value == "confirm" || item.Value == "complete";
                        try
                        {
                            // Delivered terminal actions other than the failure kinds, and defer,
                            // pause and resume, are preceded by an "ack" post for the same id.
                            if (terminal && !failure ||
                                item.Value == "defer" || item.Value == "pause" ||
                                item.Value == "resume")
                                Post(item.Key, "ack");
                            Post(item.Key, item.Value);
                        }
                        catch (WebException exception)
                        {
                            using (var response = exception.Response as HttpWebResponse)
                            {
                                int code = response == null ? 0 : (int)response.StatusCode;
                                if (code == 404 || code == 410 || code == 400)
                                {
                                    if (item.Value == "confirm")
                                        Log.Info("确认未生效，通知已结束");
                                }
                                else
                                {
                                    retry = true;
                                    continue;
                                }
                            }
                        }
                        lock (sync)
                        {
                            string current;
                            // If Put replaced the action while it was being posted, the newer
                            // action stays queued for the next pass.
                            if (pending.TryGetValue(item.Key, out current) && current == item.Value)
                            {
                                if (terminal) finished.Add(item.Key);
                                pending.Remove(item.Key);
                                Save();
                            }
                        }
                    }
                } while (!retry);
            }
            catch (Exception) { Log.Info("回执暂未送达，稍后重试"); }
            finally { System.Threading.Interlocked.Exchange(ref busy, 0); }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                timer.Dispose();
            }
        }
    }
}
