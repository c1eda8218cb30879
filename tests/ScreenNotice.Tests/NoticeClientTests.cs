/*
 * NoticeClient against the notice-server stand-in (stubs/NoticeServer), started in-process on a
 * free loopback port, and the updater's staging against the same server. A Notice can't be built
 * under Mono (it holds WPF bitmaps), so no notice is pushed to a started client here; the
 * receipt test registers the device and takes the notice with a plain connect request instead.
 * Nor can Speaker's System.Speech field, which fails the first connect of a run with a type-load
 * error, so the tests wait for the status they expect rather than take the first one.
 */
using System;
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

public class NoticeClientTests
{
    static NoticeServer Server(out AppConfig config)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new NoticeServer("http://127.0.0.1:" + port + "/");
        server.Start();
        config = new AppConfig { ServerUrl = "http://127.0.0.1:" + port, DeviceId = Guid.NewGuid().ToString("N"), DeviceKey = "key" };
        return server;
    }

    static string Post(AppConfig config, string path, string body)
    {
        using (var web = new WebClient { Encoding = Encoding.UTF8 })
            return web.UploadString(config.ServerUrl + path, body);
    }

    static T Wait<T>(TaskCompletionSource<T> result)
    {
        Assert.True(result.Task.Wait(20000), "timed out");
        return result.Task.Result;
    }

    static NoticeClient Connected(AppConfig config, string expected = "已连接")
    {
        var client = new NoticeClient(config, null);
        var status = new TaskCompletionSource<string>();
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
            client.BoundCountChanged += n => { if (n > 0) bound.TrySetResult(n); };
            client.Start();
            Assert.Matches("^[0-9]{6}$", Wait(code));
            Post(config, "/admin/command", "{\"action\":\"volume\",\"volume\":30,\"ids\":[4,5]}");
            RemoteCommand received = Wait(command);
            Assert.Equal("volume", received.Action);
            Assert.Equal(30, received.Volume);
            Assert.Equal(new HashSet<long> { 4, 5 }, received.Ids);
            Assert.False(string.IsNullOrEmpty(received.CommandId));
            Post(config, "/admin/timetable", "{\"lessons\":[]}");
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
            string id = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Post(config, "/admin/notice", "{\"type\":\"text\",\"text\":\"明早升旗\"}"))["id"].ToString();
            var client = new NoticeClient(config, null);
            var active = new TaskCompletionSource<HashSet<long>>();
            var recalled = new TaskCompletionSource<long>();
            client.Reconcile += (ids, keep) => { if (keep) active.TrySetResult(ids); };
            client.Recalled += n => recalled.TrySetResult(n);
            // Under Mono the notice itself fails to build once and the client reconnects, skipping
            // it; the recall is posted once the client has stayed connected for a while.
            string last = null;
            var since = DateTime.UtcNow;
            client.StatusChanged += text => { last = text; since = DateTime.UtcNow; };
            client.Start();
            Assert.Contains(long.Parse(id), Wait(active));
            for (int i = 0; i < 100 && (last != "已连接" || DateTime.UtcNow - since < TimeSpan.FromSeconds(1.5)); i++) Thread.Sleep(200);
            Post(config, "/admin/recall?id=" + id, "");
            Assert.Equal(long.Parse(id), Wait(recalled));
            client.Stop();
        }
    }

    [Fact]
    public void PairingRequestsRenewTheCodeAndClearBindings()
    {
        AppConfig config;
        using (Server(out config))
        {
            Post(config, "/admin/bind?name=a", "");
            var client = Connected(config);
            var renewed = new TaskCompletionSource<bool>();
            var approval = new TaskCompletionSource<bool>();
            client.PairSettings += (on, until) => { if (on) approval.TrySetResult(on); };
            client.RefreshPairCode(ok => renewed.TrySetResult(ok));
            Assert.True(Wait(renewed));
            var matrix = new TaskCompletionSource<string[]>();
            client.LoadPairMatrix(rows => matrix.TrySetResult(rows));
            string[] qr = Wait(matrix);
            Assert.All(qr, row => Assert.Equal(qr.Length, row.Length));
            Assert.StartsWith("11111110", qr[0]);
            var cleared = new TaskCompletionSource<int>();
            client.ClearBindings((removed, code) => cleared.TrySetResult(removed));
            Assert.Equal(1, Wait(cleared));
            client.Report(new Dictionary<string, object> { { "approval", true } });
            Assert.True(Wait(approval));
            client.Stop();
        }
    }

    [Fact]
    public void WrongDeviceKeyIsReportedAsVerificationFailure()
    {
        AppConfig config;
        using (Server(out config))
        {
            Connected(config).Stop();
            var other = new AppConfig { ServerUrl = config.ServerUrl, DeviceId = config.DeviceId, DeviceKey = "other" };
            Connected(other, "未连接：设备验证失败，稍后自动重试").Stop();
        }
    }

    [Fact]
    public void ConfirmationReachesTheServerAndShowsInHistory()
    {
        AppConfig config;
        using (Server(out config))
        {
            string id = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Post(config, "/admin/notice", "{\"type\":\"text\",\"text\":\"放学后开会\"}"))["id"].ToString();
            Post(config, "/api/device/connect", "{\"deviceId\":\"" + config.DeviceId + "\",\"key\":\"key\"}");
            var client = new NoticeClient(config, null);
            client.Confirm(long.Parse(id));
            string status = null;
            for (int i = 0; i < 40 && status != "confirmed"; i++)
            {
                var rows = new TaskCompletionSource<Dictionary<string, object>[]>();
                client.History(r => rows.TrySetResult(r));
                var row = Wait(rows)[0];
                Assert.Equal("放学后开会", row["text"]);
                status = (string)row["status"];
                if (status != "confirmed") Thread.Sleep(250);
            }
            Assert.Equal("confirmed", status);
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
                client.Bell("r7", undo, (message, token) => result.TrySetResult(Tuple.Create(message, token)));
                return Wait(result);
            };
            string undoToken = bell(null).Item2;
            Assert.NotNull(undoToken);
            Assert.Null(bell(undoToken).Item2);
            Assert.Equal("撤销失败，请检查网络后重试", bell(undoToken).Item1);
            client.Stop();
        }
    }

    [Fact]
    public void ScreenshotUploadIsStoredByTheServer()
    {
        AppConfig config;
        using (Server(out config))
        {
            var client = Connected(config);
            client.UploadScreenshot("q1", "data:image/png;base64,AAAA");
            bool stored = false;
            for (int i = 0; i < 40 && !stored; i++)
            {
                Thread.Sleep(250);
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                    stored = web.DownloadString(config.ServerUrl + "/admin/state").Contains("\"requestId\":\"q1\",\"image\":\"data:image/png;base64,AAAA\"");
            }
            Assert.True(stored);
            client.Stop();
        }
    }

    [Fact]
    public void HealthSwitchIsSavedAndAnUnreadableFileCountsAsOff()
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"), "operations-x.json");
        Assert.False(NoticeClient.InitializeHealth(path));
        NoticeClient.SetHealth(path, true);
        Assert.True(NoticeClient.HealthOn(path));
        NoticeClient.SetHealth(path, false);
        Assert.False(NoticeClient.HealthOn(path));
        System.IO.File.WriteAllText(path, "{enabled");
        Assert.False(NoticeClient.HealthOn(path));
    }

    [Fact]
    public void UpdaterSkipsOlderBuildsAndRefusesABadCandidate()
    {
        AppConfig config;
        using (Server(out config))
        {
            Post(config, "/admin/update?version=0.0.1", "old");
            Assert.Null(AutoUpdater.Stage(config, true));
            Post(config, "/admin/update?version=99.0.0", "not a program");
            Assert.ThrowsAny<Exception>(() => AutoUpdater.Stage(config, true));
        }
    }
}
