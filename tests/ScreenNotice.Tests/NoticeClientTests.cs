/*
 * NoticeClient against the notice-server stand-in (stubs/NoticeServer), started in-process on a
 * free loopback port, and the updater's staging against the same server. A Notice can't be built
 * under Mono (it holds WPF bitmaps), so no notice is pushed to a started client here; the
 * receipt test registers the device and takes the notice with a plain connect request instead.
 * Nor can Speaker's System.Speech field, which fails the first connect of a run with a type-load
 * error, so the tests wait for the status they expect rather than take the first one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NoticeServerStub;
using ScreenNotice;
using Xunit;

/// <summary>
/// Each test starts its own server on a fresh port and gives the device a fresh id, so no test sees
/// another's devices, notices or bindings; the using block disposes the server when the test ends.
/// </summary>
public class NoticeClientTests
{
    /// <summary>
    /// Gets a free port by binding a listener to port 0 and reading back the port the system
    /// assigned, then releases it so the server can listen there; ServerUrl has no trailing slash
    /// because every path added later starts with one.
    /// </summary>
    static NoticeServer Server(out AppConfig config)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new NoticeServer("http://127.0.0.1:" + port + "/");
        server.Start();
        // The key "key" is also written into the raw connect and ack bodies further down, so those
        // requests authenticate as this same device.
        config = new AppConfig { ServerUrl = "http://127.0.0.1:" + port, DeviceId = Guid.NewGuid().ToString("N"), DeviceKey = "key" };
        return server;
    }

    /// <summary>
    /// UTF-8 on both directions keeps the Chinese text in bodies and replies intact; a non-success
    /// status makes WebClient throw, which fails the test.
    /// </summary>
    static string Post(AppConfig config, string path, string body)
    {
        using (var web = new WebClient { Encoding = Encoding.UTF8 })
            return web.UploadString(config.ServerUrl + path, body);
    }

    /// <summary>
    /// Blocks for at most 20 seconds, so a missing event fails the test with "timed out" instead of
    /// hanging the run.
    /// </summary>
    static T Wait<T>(TaskCompletionSource<T> result)
    {
        Assert.True(result.Task.Wait(20000), "timed out");
        return result.Task.Result;
    }

    /// <summary>
    /// The handler is attached before Start so no status is missed, and every other status, such as
    /// the failed first connect under Mono, is ignored; the caller gets a running client and must
    /// Stop it.
    /// </summary>
    static NoticeClient Connected(AppConfig config, string expected = "已连接")
    {
        var client = new NoticeClient(config, null);
        var status = new TaskCompletionSource<string>();
        // TrySetResult rather than SetResult because the same status can be raised again after a
        // reconnect, and a second SetResult would throw.
        client.StatusChanged += text => { if (text == expected) status.TrySetResult(text); };
        client.Start();
        Wait(status);
        return client;
    }

    [Fact]
    public void ConnectsAndRaisesPushedCommandsTimetablesAndBindings()
    {
        AppConfig config;
        using (Server(out config))
        {
            var client = new NoticeClient(config, null);
            var code = new TaskCompletionSource<string>();
            var command = new TaskCompletionSource<RemoteCommand>();
            var table = new TaskCompletionSource<string>();
            var bound = new TaskCompletionSource<int>();
            client.PairCodeReceived += c => code.TrySetResult(c);
            client.CommandReceived += c => command.TrySetResult(c);
            client.TimetableReceived += t => table.TrySetResult(t);
            // Only a positive count completes the wait, so a report of zero bindings does not end
            // it early.
            client.BoundCountChanged += n => { if (n > 0) bound.TrySetResult(n); };
            client.Start();
            Assert.Matches("^[0-9]{6}$", Wait(code));
            // The command is posted only after the pair code has arrived, which shows the client
            // is connected and can receive pushes.
            Post(config, "/admin/command", "{\"action\":\"volume\",\"volume\":30,\"ids\":[4,5]}");
            RemoteCommand received = Wait(command);
            Assert.Equal("volume", received.Action);
            Assert.Equal(30, received.Volume);
            // HashSet equality ignores order, so ids arriving as 5, 4 would still pass.
            Assert.Equal(new HashSet<long> { 4, 5 }, received.Ids);
            // The posted body has no command id, so the test only checks that the one received is
            // not empty.
            Assert.False(string.IsNullOrEmpty(received.CommandId));
            Post(config, "/admin/timetable", "{\"lessons\":[]}");
            // The timetable reaches the handler as the same JSON text that was posted.
            Assert.Equal("{\"lessons\":[]}", Wait(table));
            Post(config, "/admin/bind?name=" + Uri.EscapeDataString("王老师"), "");
            Assert.Equal(1, Wait(bound));
            client.Stop();
        }
    }

    [Fact]
    public void ActiveNoticesAreReconciledAndARecallIsRaised()
    {
        AppConfig config;
        using (Server(out config))
        {
            // The notice is created before the client starts, so it must already be in the active
            // list that the first connect reconciles.
            string id = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Post(config, "/admin/notice", "{\"type\":\"text\",\"text\":\"明早升旗\"}"))["id"].ToString();
            var client = new NoticeClient(config, null);
            var active = new TaskCompletionSource<HashSet<long>>();
            var recalled = new TaskCompletionSource<long>();
            // Only a reconcile with keep set to true completes the wait.
            client.Reconcile += (ids, keep) => { if (keep) active.TrySetResult(ids); };
            client.Recalled += n => recalled.TrySetResult(n);
            // Under Mono the notice itself fails to build once and the client reconnects, skipping
            // it; the recall is posted once the client has stayed connected for a while.
            string last = null;
            var since = DateTime.UtcNow;
            client.StatusChanged += text => { last = text; since = DateTime.UtcNow; };
            client.Start();
            Assert.Contains(long.Parse(id), Wait(active));
            // Waits up to 100 × 200 ms = 20 s until the last status is connected and has not
            // changed for 1.5 s; last and since are written by the event handler on another
            // thread.
            for (int i = 0; i < 100 && (last != "已连接" || DateTime.UtcNow - since < TimeSpan.FromSeconds(1.5)); i++) Thread.Sleep(200);
            Post(config, "/admin/recall?id=" + id, "");
            Assert.Equal(long.Parse(id), Wait(recalled));
            client.Stop();
        }
    }

    [Fact]
    public void PairingRequestsRenewTheCodeClearBindingsAndAskApproval()
    {
        AppConfig config;
        using (Server(out config))
        {
            // This binding exists before the client connects, so ClearBindings later has exactly
            // one binding to remove.
            Post(config, "/admin/bind?name=a", "");
            var client = Connected(config);
            var renewed = new TaskCompletionSource<bool>();
            var approval = new TaskCompletionSource<long>();
            var codes = new List<string>();
            client.PairCodeReceived += c => codes.Add(c);
            client.PairSettings += (on, until) => { if (on) approval.TrySetResult(until); };
            client.RefreshPairCode(ok => renewed.TrySetResult(ok));
            Assert.True(Wait(renewed));
            var matrix = new TaskCompletionSource<string[]>();
            client.LoadPairMatrix(rows => matrix.TrySetResult(rows));
            string[] qr = Wait(matrix);
            // Every row is as long as the number of rows, so the matrix is square.
            Assert.All(qr, row => Assert.Equal(qr.Length, row.Length));
            Assert.StartsWith("11111110", qr[0]);
            var cleared = new TaskCompletionSource<string>();
            client.ClearBindings((removed, code) => cleared.TrySetResult(removed + " " + code));
            // The code does not expire, so App says it stays, and unbinding keeps it.
            Assert.Equal("1 " + codes[codes.Count - 1], Wait(cleared));
            client.Report(new Dictionary<string, object> { { "approval", true } });
            Assert.Equal(9007199254740991L, Wait(approval));
            // With approval on, a binding waits for the device's answer: refused, then accepted.
            var asked = new BlockingCollection<RemoteCommand>();
            var bound = new TaskCompletionSource<int>();
            client.CommandReceived += c => asked.Add(c);
            client.BoundCountChanged += n => { if (n > 0) bound.TrySetResult(n); };
            foreach (string name in new[] { "b", "c" })
            {
                Post(config, "/admin/bind?name=" + name, "");
                Assert.True(asked.TryTake(out RemoteCommand request, 20000));
                Assert.Equal("approve " + name, request.Action + " " + request.StrArg2);
                // The reply carries the request's StrArg as its requestId; "b" is refused and "c"
                // accepted.
                client.Report(new Dictionary<string, object> { { "requestId", request.StrArg }, { "accept", name == "c" } });
            }
            // The count is 1: "a" was cleared earlier, "b" was refused and only "c" was bound.
            Assert.Equal(1, Wait(bound));
            client.Stop();
        }
    }

    [Fact]
    public void WrongDeviceKeyIsReportedAsVerificationFailure()
    {
        AppConfig config;
        using (Server(out config))
        {
            // The first connect registers the device id with the key "key", so the same id with a
            // different key is rejected, and the test waits for exactly that failure status.
            Connected(config).Stop();
            var other = new AppConfig { ServerUrl = config.ServerUrl, DeviceId = config.DeviceId, DeviceKey = "other" };
            Connected(other, "未连接：设备验证失败，稍后自动重试").Stop();
        }
    }

    [Fact]
    public void ReceiptsShowInHistoryAndAClosedNoticeIsNotSentAgain()
    {
        AppConfig config;
        using (Server(out config))
        {
            Func<string, string> notice = body => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Post(config, "/admin/notice", body))["id"].ToString();
            string id = notice("{\"type\":\"text\",\"text\":\"放学后开会\"}"), voice = notice("{\"type\":\"voice\"}");
            string connect = "{\"deviceId\":\"" + config.DeviceId + "\",\"key\":\"key\"}";
            // Registers the device with a raw connect instead of starting the client, since the
            // client could not build the pushed notices; the client below is only used for its
            // HTTP calls and is never started.
            Post(config, "/api/device/connect", connect);
            var client = new NoticeClient(config, null);
            // The row of a notice once it shows the expected status, or after ten seconds.
            Func<string, string, Dictionary<string, object>> row = (wanted, expected) =>
            {
                // Polls the history up to 41 times at 250 ms; on the last try it returns whatever
                // row it found, so the assertion after it reports the wrong status.
                for (int i = 0; ; i++)
                {
                    var rows = new TaskCompletionSource<Dictionary<string, object>[]>();
                    client.History(r => rows.TrySetResult(r));
                    var found = Array.Find(Wait(rows), r => r["id"].ToString() == wanted);
                    if (i == 40 || (string)found["status"] == expected) return found;
                    Thread.Sleep(250);
                }
            };
            // An ack alone leaves the status; the row of a notice without text still has its keys.
            Post(config, "/api/ack", "{\"messageId\":" + voice + ",\"deviceId\":\"" + config.DeviceId + "\",\"key\":\"key\"}");
            var unread = row(voice, "pending");
            // The empty text and audio URL leave double spaces here; the dictionary indexer throws
            // if a key is absent, so this line also proves the keys exist.
            Assert.Equal("pending voice  ", unread["status"] + " " + unread["type"] + " " + unread["text"] + " " + unread["audioUrl"]);
            client.Confirm(long.Parse(id));
            client.Delivery(long.Parse(voice), "defer");
            var confirmed = row(id, "confirmed");
            Assert.Equal("放学后开会 confirmed", confirmed["text"] + " " + confirmed["status"]);
            Assert.Equal("deferred", row(voice, "deferred")["status"]);
            // After a restart the confirmed notice is neither active nor sent again.
            var reply = new JavaScriptSerializer().Serialize(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Post(config, "/api/device/connect", connect))["active"]);
            // Only the voice notice stays active, because the confirmed one is dropped on the next
            // connect; serializing the list gives "[" + id + "]".
            Assert.Equal("[" + voice + "]", reply);
            client.Stop();
        }
    }

    [Fact]
    public void BellCalibrationIsUndoneOnceByItsToken()
    {
        AppConfig config;
        using (Server(out config))
        {
            var client = Connected(config);
            Func<string, Tuple<string, string>> bell = undo =>
            {
                var result = new TaskCompletionSource<Tuple<string, string>>();
                // "r7" is passed unchanged on every call; only the undo argument varies between
                // them.
                client.Bell("r7", undo, (message, token) => result.TrySetResult(Tuple.Create(message, token)));
                return Wait(result);
            };
            // A call without an undo token applies the calibration and returns the token that can
            // undo it.
            string undoToken = bell(null).Item2;
            Assert.NotNull(undoToken);
            // Undoing with the token succeeds and returns no new token.
            Assert.Null(bell(undoToken).Item2);
            // A second undo with the same token fails and returns the undo-failed message instead.
            Assert.Equal("撤销失败，请检查网络后重试", bell(undoToken).Item1);
            client.Stop();
        }
    }

    [Fact]
    public void ScreenshotAndVoicePreviewReachTheServer()
    {
        AppConfig config;
        using (Server(out config))
        {
            var client = Connected(config);
            client.UploadScreenshot("q1", "data:image/png;base64,AAAA");
            // Without a Windows voice to render, the preview's error goes back instead.
            string preview = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Post(config, "/admin/preview?voice=xiaoxiao&rate=1.2", ""))["requestId"].ToString();
            string state = "";
            // Polls /admin/state up to 40 times at 250 ms until both the screenshot and the
            // preview error appear; the asserts after the loop repeat the checks so a timeout
            // fails with the state shown.
            for (int i = 0; i < 40 && !(state.Contains("\"requestId\":\"q1\",\"image\":\"data:image/png;base64,AAAA\"") &&
                state.Contains("\"requestId\":\"" + preview + "\",\"error\":\"试听生成失败")); i++)
            {
                Thread.Sleep(250);
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                    state = web.DownloadString(config.ServerUrl + "/admin/state");
            }
            Assert.Contains("\"requestId\":\"q1\",\"image\":\"data:image/png;base64,AAAA\"", state);
            Assert.Contains("\"requestId\":\"" + preview + "\",\"error\":\"试听生成失败", state);
            client.Stop();
        }
    }

    [Fact]
    public void HealthSwitchIsSavedAndAnUnreadableFileCountsAsOff()
    {
        // A new temp directory name makes the path one that does not exist yet, so
        // InitializeHealth starts from a missing file.
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"), "operations-x.json");
        Assert.False(NoticeClient.InitializeHealth(path));
        NoticeClient.SetHealth(path, true);
        Assert.True(NoticeClient.HealthOn(path));
        NoticeClient.SetHealth(path, false);
        Assert.False(NoticeClient.HealthOn(path));
        // Truncated JSON cannot be parsed, and HealthOn reads it as off rather than throwing.
        System.IO.File.WriteAllText(path, "{enabled");
        Assert.False(NoticeClient.HealthOn(path));
    }

    [Fact]
    public void UpdaterSkipsOlderBuildsAndRefusesABadCandidate()
    {
        AppConfig config;
        using (Server(out config))
        {
            // With no update posted, Stage returns null.
            Assert.Null(AutoUpdater.Stage(config, true));
            Post(config, "/admin/update?version=0.0.1", "old");
            // A build older than the running one is also skipped.
            Assert.Null(AutoUpdater.Stage(config, true));
            Post(config, "/admin/update?version=99.0.0", "not a program");
            // A newer version whose bytes are not a program makes Stage throw rather than stage
            // it.
            Assert.ThrowsAny<Exception>(() => AutoUpdater.Stage(config, true));
        }
    }
}
