/*
 * Runs the tray client as a single instance: it loads device data, builds the tray menu and starts
 * a NoticeClient whose events are marshalled to the UI thread and ignored once a newer client has
 * replaced it. Incoming notices go through Enqueue into a queue where urgent items can pre-empt
 * the current one. ShowNext turns the queue head into one window per chosen screen, and
 * OnDisplayClosed reports the outcome and advances to the next notice. Voice notices use a
 * separate queue played by a MediaPlayer. Classroom quiet and quiet hours gate what is shown and
 * heard, and remote commands, consent dialogs, bell calibration, local countdowns and history all
 * share this UI-thread state. An idle check decides when a staged update may restart the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using IO = System.IO;

namespace ScreenNotice
{
    public partial class App : Application
    {
        /// <summary>
        /// Named event in the session namespace that a second launch signals. Because it is
        /// auto-reset, each Set wakes the listener thread exactly once.
        /// </summary>
        const string WakeEventName = @"Local\ScreenNotice.Client.Wake";
        /// <summary>
        /// Held for the whole process lifetime. Its existence is what tells a second launch to
        /// signal the first one and quit.
        /// </summary>
        Mutex _mutex;
        EventWaitHandle _wakeEvent;
        Timer _updateTimer;
        /// <summary>
        /// Volatile because the wake listener thread reads it outside the dispatcher.
        /// </summary>
        volatile bool _exiting;
        AppConfig _config;
        NoticeClient _client;
        Speaker _speaker;
        AudioPlayer _audioPlayer;
        System.Windows.Forms.NotifyIcon _tray;
        System.Windows.Forms.ToolStripMenuItem _reconnectItem;
        TrayMenu.Item _statusItem;
        System.Windows.Forms.ToolStripMenuItem _clearBindingsItem;
        System.Windows.Forms.ToolStripMenuItem _ttsItem;
        System.Windows.Forms.ToolStripMenuItem _autoStartItem;
        System.Windows.Forms.ToolStripMenuItem _monPrimaryItem, _monSecondaryItem, _monAllItem;
        /// <summary>
        /// Holds the latest status text. Other code compares it against the exact connected text,
        /// and against a not-connected prefix, to enable menu items and gate requests.
        /// </summary>
        string _lastStatus = "正在连接…";
        string _pairCode = "";
        /// <summary>
        /// One pair-code window per resolved screen. Closing any one of them closes the whole set.
        /// </summary>
        readonly List<NoticeWindow> _pairWindows = new List<NoticeWindow>();
        int _boundCount = 0;
        bool _startupNotified = false;
        /// <summary>
        /// Pending notices, with the head shown next. Urgent items are kept ahead of non-urgent
        /// ones, and an interrupted notice is reinserted at the front.
        /// </summary>
        readonly List<Notice> _queue = new List<Notice>();
        /// <summary>
        /// Windows showing the current notice, one per screen. Closing index 0 triggers
        /// OnDisplayClosed, which closes the rest of the group.
        /// </summary>
        readonly List<INoticeDisplay> _activeDisplays = new List<INoticeDisplay>();
        Notice _currentNotice = null;
        /// <summary>
        /// Re-entrancy guard: closing sibling windows raises their Closed events, which would
        /// otherwise re-enter OnDisplayClosed.
        /// </summary>
        bool _closingGroup = false;
        /// <summary>
        /// Cancels delayed or running speech for the notice that started it; it is replaced
        /// whenever a new notice is shown.
        /// </summary>
        CancellationTokenSource _speechCts;
        bool _refreshing;
        /// <summary>
        /// Incremented per QR refresh so that results from an older request are discarded when they
        /// arrive.
        /// </summary>
        int _scanGeneration = 0;
        BindingWindow _bindingWindow;
        /// <summary>
        /// Pair-code deadline in Unix milliseconds, where 0 means none. The attention timer clears
        /// the code once this time has passed.
        /// </summary>
        long _codeUntil = 0;
        /// <summary>
        /// Stays false until the first bound count arrives, so the initial count never raises the
        /// new-account balloon.
        /// </summary>
        bool _gotBindings;
        Window _historyWindow;
        /// <summary>
        /// Set by the urgent_policy command. When true, urgent notices may override classroom quiet
        /// and quiet hours.
        /// </summary>
        bool CanBreakQuiet = true;
        TrayMenu.Item _classroom;
        Window bellTip;
        bool bellBusy;
        /// <summary>
        /// autoQuiet follows the timetable's automatic quiet state. skipQuiet records that the user
        /// switched classroom mode off during the current automatic period.
        /// </summary>
        bool autoQuiet, skipQuiet;
        CourseOverlay _courses;
        /// <summary>
        /// Pending binding approvals, each with a 60-second deadline. All of them are served by one
        /// dialog loop in RequestBinding.
        /// </summary>
        readonly Queue<(RemoteCommand Cmd, DateTimeOffset Expires)> _bindingQueue = new Queue<(RemoteCommand, DateTimeOffset)>();
        BindingWindow _inspectionDialog;
        /// <summary>
        /// Bumped on revoke. Inspection requests that captured an older value stop at their next
        /// Current() check.
        /// </summary>
        int _inspectionGeneration;
        DispatcherTimer _installTimer;
        AutoUpdater.Package _pendingUpdate;
        /// <summary>
        /// _failures drives the update retry backoff. _dialogs counts open modal dialogs, and
        /// updates only install while it is zero.
        /// </summary>
        int _failures, _dialogs;
        /// <summary>
        /// _checking prevents overlapping update checks. _checkAgain asks for a quick re-check once
        /// the running one finishes.
        /// </summary>
        bool _checking, _checkAgain;
        /// <summary>
        /// Counts consecutive idle install ticks; it resets to zero on any busy tick.
        /// </summary>
        int _idleTicks;
        /// <summary>
        /// Time the staged package was last verified. Installation re-stages the package if this is
        /// older than five minutes.
        /// </summary>
        DateTime _verifiedAt;
        /// <summary>
        /// The voice notice currently playing. While it is set, notice speech is held back and no
        /// other voice starts.
        /// </summary>
        Notice _voice;
        readonly List<Notice> _voices = new List<Notice>();
        MediaPlayer _voicePlayer;
        DispatcherTimer _voiceTimeout;
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // In updater helper mode the process only performs the helper work and exits without
            // creating the tray.
            if (AutoUpdater.RunHelper(e.Args)) { Shutdown(); return; }
            bool created;
            // Requests initial ownership. 'created' is false when another instance already holds
            // the mutex in this session.
            _mutex = new Mutex(true, "Local\\ScreenNotice.Client", out created);
            if (!created)
            {
                try
                {
                    // Wakes the running instance so it shows its status balloon. Any failure to
                    // open or signal the event is ignored and this launch still exits.
                    using (EventWaitHandle wake = EventWaitHandle.OpenExisting(WakeEventName))
                    {
                        wake.Set();
                    }
                }
                catch { }
                Shutdown();
                return;
            }
            try
            {
                // Storage is selected before the config is loaded and completed afterwards. If any
                // step throws, the app warns and quits without connecting, so existing bindings
                // are left untouched.
                PersistentStorage.Select();
                _config = AppConfig.Load();
                PersistentStorage.Complete(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception ex)
            {
                Log.Info("设备数据加载失败 " + ex.GetType().Name);
                MessageBox.Show("无法安全读取或保存设备信息。请检查 D 盘、隐藏目录 .ScreenNotice 和原有配置的读写权限。为保留绑定，本次未连接服务器。", "屏幕通知", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }
            // Created only after the mutex check succeeds, so only the primary instance listens on
            // the event.
            _wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, WakeEventName);
            new Thread(WatchWake) { IsBackground = true, Name = "WakeListener" }.Start();
            // Marks dispatcher exceptions as handled so one failing handler is logged instead of
            // ending the app. Exceptions on other threads are only logged.
            DispatcherUnhandledException += (s, a) => { Log.Error(a.Exception); a.Handled = true; };
            AppDomain.CurrentDomain.UnhandledException += (s, a) => Log.Error(a.ExceptionObject as Exception);
            // 更新完成后的启动通过这个内部标记发出，避免重复用户可见的自启动逻辑
            _startupNotified = e.Args.Length > 0 && (e.Args[0] == "--updated" || e.Args[0] == "--restored");

            _speaker = new Speaker();
            _audioPlayer = new AudioPlayer();
            CreateTray();
            // Re-applies the stored autostart choice at launch. On failure ApplyStartup unchecks
            // the item and shows a warning.
            if (_config.AutoStart) ApplyStartup(true);
            StartClient();
            StartAttentionTimer();
            AutoUpdater.ReportReady(e.Args);
            // A one-shot timer whose first check runs 15 seconds after launch. RunAutoUpdate
            // re-arms it with Change, and the callback is marshalled because it fires on a pool
            // thread.
            if (_config.AutoUpdate) _updateTimer = new Timer(_ => Ui(() => RunAutoUpdate(false)), null, TimeSpan.FromSeconds(15), Timeout.InfiniteTimeSpan);
            Log.Info("客户端已启动（" + _config.DisplayName + " -> " + _config.ServerUrl + "）");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Set first so that callbacks queued during teardown see that the app is exiting and
            // return early.
            _exiting = true;
            _courses?.Dispose();
            CancelBindingRequests();
            RemoveVoices(n => true);
            if (_currentNotice?.Feed != null) _currentNotice.Feed.Cancel();
            DropQueued(n => true);
            _updateTimer?.Dispose();
            _installTimer?.Stop();
            // Signals the wake event so the listener thread's WaitOne returns and its loop sees
            // _exiting.
            try { _wakeEvent?.Set(); } catch { }
            _wakeEvent?.Dispose();
            _client?.Stop();
            _speechCts?.Cancel();
            _audioPlayer?.Stop();
            if (_tray != null)
            {
                _tray.Visible = false;
                _tray.Dispose();
            }
            _speaker?.Dispose();
            _mutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Blocks on the wake event in a loop. Each signal from a second launch shows a balloon
        /// with the display name and current status. Disposal during exit makes WaitOne throw,
        /// which ends the loop.
        /// </summary>
        void WatchWake()
        {
            while (!_exiting)
            {
                try { _wakeEvent.WaitOne(); }
                catch { break; }
                if (!_exiting) Ui(() => _tray?.ShowBalloonTip(2500, "屏幕通知已在托盘运行", _config.DisplayName + " · " + _lastStatus + "，左键单击托盘图标查看连接码", System.Windows.Forms.ToolTipIcon.Info));
            }
        }

        void StartClient()
        {
            // Stops any previous client before the new one is built, because every handler below
            // is bound to a specific client instance.
            _client?.Stop();
            InitializeOperations();
            VideoCache.Prune();
            // 文件安全期满后移除本机副本与空间索引
            ThreadPool.QueueUserWorkItem(_ => NativeFile.Prune());
            SetupCourses();
            // Each handler captures 'source' and drops events unless that client is still the
            // current one, so a client replaced by ReloadAndReconnect cannot change state.
            _client = new NoticeClient(_config, _speaker);
            var source = _client;
            source.TimetableReceived += raw => Ui(() => { if (source == _client && !_exiting) _courses.Receive(raw); });
            _client.StatusChanged += text => Ui(() =>
            {
                if (source != _client || _exiting) return;
                SetStatus(text);
            });
            _client.PairSettings += (approval, until) => Ui(() =>
            {
                if (source != _client || _exiting) return;
                if (!approval) _client.Report(new Dictionary<string, object> { { "approval", true } });
                _client.SendPage(_currentNotice, 0);
                _codeUntil = until;
                ReportActivity();
            });
            _client.FirstConnection += () => Ui(() =>
            {
                // The pair code is shown automatically on first connection only when no account is
                // bound and nothing is on screen.
                if (source != _client || _exiting || _boundCount > 0 || _currentNotice != null) return;
                ShowPairCodeOnScreen();
            });
            _client.PairCodeReceived += code => Ui(() =>
            {
                if (source != _client || _exiting) return;
                SetPairCode(code);
            });
            _client.BoundCountChanged += count => Ui(() =>
            {
                if (source != _client || _exiting) return;
                SetBoundCount(count);
            });
            _client.MessageReceived += n => Ui(() =>
            {
                if (source != _client || _exiting) return;
                Enqueue(n);
            });
            _client.Reconcile += (ids, keep) => Ui(() =>
            {
                if (source != _client) return;
                // keep=true means ids lists the notices to retain, so anything absent is removed.
                // keep=false means ids lists notices to remove. For example, with ids {5} and
                // keep=true, queued notice 7 is dropped and notice 5 stays.
                RemoveVoices(n => ids.Contains(n.Id) != keep);
                // 对比到已完成/已确认的通知落入另一侧，历史要与当前状态一致
                if (!keep) _historyWindow?.Close();
                // Local items with Id 0, such as countdowns, are excluded from reconciliation.
                DropQueued(n => n.Id > 0 && (ids.Contains(n.Id)) != keep);
                if (_currentNotice != null && _currentNotice.Id > 0 && ids.Contains(_currentNotice.Id) != keep) Recall(_currentNotice.Id);
            });
            _client.Recalled += id => Ui(() => Recall(id));
            // Commands are checked against the client that received them, so a command from a
            // replaced client is ignored.
            _client.CommandReceived += cmd => Ui(() =>
            {
                if (_exiting || source != _client) return;
                bool ok = false;
                // The finally block sends the command result even when the handler throws. The
                // exception still propagates and is logged by the dispatcher handler, which marks
                // it handled.
                try { HandleRemoteCommand(cmd); ok = true; }
                finally { if (!string.IsNullOrEmpty(cmd.CommandId)) ReportActivity(cmd.CommandId, ok); }
            });
            _client.Start();
        }

        /// <summary>
        /// Uses BeginInvoke, so the action is queued and runs later on the UI thread, never inline
        /// on the caller's thread.
        /// </summary>
        void Ui(Action action) => Dispatcher.BeginInvoke(action);

        void CreateTray()
        {
            // Builds the tray menu. Items whose state can change are kept in fields, and the
            // settings submenu refreshes itself each time it opens.
            _statusItem = new TrayMenu.Item("屏幕通知 · 正在连接…", "title") { Enabled = false };
            _clearBindingsItem = new TrayMenu.Item("解除绑定", "\uE8CD");
            _clearBindingsItem.Click += (s, a) => ConfirmClearBindings();
            _ttsItem = new TrayMenu.Item("语音播报", "\uE767") { Checked = _config.TtsEnabled, CheckOnClick = true };
            // Disabling speech persists the setting, then ends any voice notice as muted and
            // cancels pending speech, audio and TTS, then reports the new state.
            _ttsItem.Click += (s, a) =>
            {
                _config.TtsEnabled = _ttsItem.Checked;
                _config.SaveConfig();
                if (!_config.TtsEnabled)
                {
                    EndVoice("voice-muted");
                    _speechCts?.Cancel(); _audioPlayer.Stop(); _speaker.Stop();
                }
                _client?.ReportState();
            };
            _autoStartItem = new TrayMenu.Item("开机自动启动", "\uE768") { Checked = _config.AutoStart, CheckOnClick = true };
            // The new choice is saved only after ApplyStartup succeeds; on failure ApplyStartup
            // has already reverted the check mark.
            _autoStartItem.Click += (s, a) =>
            {
                bool enabled = _autoStartItem.Checked;
                if (!ApplyStartup(enabled)) return;
                _config.AutoStart = enabled;
                _config.SaveConfig();
            };
            var menuMonitor = new TrayMenu.Item("通知显示屏幕", "\uE7F4");
            _monPrimaryItem = new TrayMenu.Item("主屏幕", "\uE7F4", (s, a) => SetMonitor("primary"));
            _monSecondaryItem = new TrayMenu.Item("副屏幕", "\uE7F4", (s, a) => SetMonitor("secondary"));
            _monAllItem = new TrayMenu.Item("全部屏幕同步显示", "\uE8A9", (s, a) => SetMonitor("all"));
            menuMonitor.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { _monPrimaryItem, _monSecondaryItem, _monAllItem });
            SyncMonitorChecks();
            var settingsMenu = new TrayMenu.Item("设置", "\uE713");
            var refresh = new TrayMenu.Item("刷新连接码", "\uE72C", (s, a) => ConfirmRefreshCode());
            var checkUpdate = new TrayMenu.Item("检查更新", "\uE777", (s, a) => RunAutoUpdate(true));
            var separator = new System.Windows.Forms.ToolStripSeparator();
            var operationsItem = OperationsItem();
            var revokeInspection = new TrayMenu.Item("撤销屏幕巡检授权", "\uE72E", (s, e) => RevokeInspection());
            settingsMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { _autoStartItem, menuMonitor, new TrayMenu.Item("课表设置", "\uE787", (s, e) => _courses.Settings()), separator, refresh, checkUpdate, operationsItem, revokeInspection, _clearBindingsItem });
            // Re-evaluated on each opening: the health setting is re-read from disk, consent is
            // re-read from the consent file, and the screen chooser appears only when more than
            // one screen exists.
            settingsMenu.DropDownOpening += (s, a) =>
            {
                operationsItem.Checked = NoticeClient.HealthOn(OperationsPath);
                revokeInspection.Available = InspectionAllowed;
                menuMonitor.Available = System.Windows.Forms.Screen.AllScreens.Length > 1;
                _clearBindingsItem.Available = _boundCount > 0;
                // Refreshing the code requires a connected status and no refresh already in
                // flight.
                refresh.Enabled = !_refreshing && _lastStatus == "已连接";
                refresh.Text = _refreshing ? "刷新中…" : "刷新连接码";
            };

            _reconnectItem = new TrayMenu.Item("重新连接", "\uE72C", (s, a) => ReloadAndReconnect()) { Available = false };

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(_statusItem);
            menu.Items.Add(_reconnectItem);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add(new TrayMenu.Item("通知记录", "\uE81C", (s, a) => OpenHistory()));
            menu.Items.Add(_ttsItem);
            menu.Items.Add(CreateClassroomItem());
            var classCourses = new TrayMenu.Item("班级课表", "\uE787");
            classCourses.DropDownItems.Add(new TrayMenu.Item("隐藏", "\uED1A"));
            // The class timetable submenu is rebuilt by the course overlay whenever the main menu
            // opens.
            menu.Opening += (s, a) => _courses?.PopulateClassMenu(classCourses);
            menu.Items.Add(classCourses);
            menu.Items.Add(ClassroomTimerMenu());
            menu.Items.Add(new TrayMenu.Item("校准铃声", "\uE823", (s, e) => CalibrateBell()));
            menu.Items.Add(settingsMenu);
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add(new TrayMenu.Item("退出", "\uE7E8", (s, a) => Shutdown()));
            TrayMenu.Style(menu);

            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = TrayIcon.Create(),
                Text = "屏幕通知",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Left click shows the pair code. Right click is left to the context menu.
            _tray.MouseClick += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowPairCodeOnScreen();
            };
            UpdateStatusText();
        }

        /// <summary>
        /// Persists the monitor mode and updates the check marks. The remote set_monitor command
        /// passes report=false, so no state report is sent back for it.
        /// </summary>
        void SetMonitor(string mode, bool report = true)
        {
            _config.Monitor = mode;
            _config.SaveConfig();
            SyncMonitorChecks();
            if (report) _client?.ReportState();
        }

        void SyncMonitorChecks()
        {
            // A null or unrecognised mode checks Primary, matching the fallback in SetMonitor's
            // callers.
            string m = (_config.Monitor ?? "primary").ToLowerInvariant();
            _monPrimaryItem.Checked = m != "secondary" && m != "all";
            _monSecondaryItem.Checked = m == "secondary";
            _monAllItem.Checked = m == "all";
        }

        void SetPairCode(string code)
        {
            bool sameCode = _pairCode == code;
            // codeReplaced is true when a previous code existed and the incoming one differs from
            // it.
            bool codeReplaced = !string.IsNullOrEmpty(_pairCode) && !sameCode;
            // 临时连接码在 10 分钟内有效；过期或刷新后重新计算，避免本地旧期限挡住有效码
            if (!StablePair && (_codeUntil <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() || codeReplaced))
                _codeUntil = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds();
            // Binding requests made against an old code are dropped once the code changes.
            if (codeReplaced) CancelBindingRequests();
            _pairCode = code;
            if (!sameCode && _pairWindows.Count > 0)
            {
                foreach (var w in _pairWindows) w.UpdatePairCode(code);
                RefreshScan();
            }
            // The startup balloon appears at most once per connection cycle and only while nothing
            // is bound.
            if (!_startupNotified && _boundCount == 0) _tray.ShowBalloonTip(3000, "屏幕通知已运行", "左键单击托盘图标查看连接码", System.Windows.Forms.ToolTipIcon.Info);
            _startupNotified = true;
        }

        void SetBoundCount(int count)
        {
            // A rise in bound count after the first report means a new account bound, so the pair
            // windows close. For example, going from 1 to 2 closes them, while the first report of
            // 2 does not.
            if (_gotBindings && count > _boundCount)
            {
                ClosePairWindows();
                _tray.ShowBalloonTip(3000, "新账号已绑定", "可在发送端的设备设置中管理账号权限", System.Windows.Forms.ToolTipIcon.Info);
            }
            _gotBindings = true;
            _boundCount = Math.Max(0, count);
            UpdateStatusText();
            Log.Info(string.Format("当前已绑定账号数：{0}", _boundCount));
        }

        void ConfirmClearBindings()
        {
            if (_boundCount <= 0) return;
            // The default answer is No. The message varies with StablePair because a stable code
            // survives the unbinding.
            if (ShowConfirmation(string.Format("确定解除本机与全部 {0} 个账号的绑定？", _boundCount) + (StablePair ? "连接码保持不变。" : "连接码将更新。"), "屏幕通知", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // The balloon reports how many accounts the server removed; the new code in the
            // callback is not used here.
            _client?.ClearBindings((removed, newCode) => Ui(() =>
            {
                _tray.ShowBalloonTip(3500, "已解除绑定", string.Format("已移除 {0} 个账号", removed), System.Windows.Forms.ToolTipIcon.Info);
            }));
        }

        /// <summary>
        /// True only when _codeUntil holds this exact value. In that case SetPairCode does not
        /// impose its ten-minute local deadline.
        /// </summary>
        bool StablePair { get { return _codeUntil == NoticeClient.StableUntil; } }

        void ConfirmRefreshCode()
        {
            // The state is captured before the modal dialog and re-checked afterwards, because the
            // dialog pumps messages and the client, code or status may change while it is open.
            if (_refreshing || _lastStatus != "已连接" || _client == null) return;
            NoticeClient client = _client;
            string pairCode = _pairCode;
            if (ShowConfirmation("刷新后，旧连接码将立即失效，已绑定的账号不受影响。确定刷新吗？", "刷新连接码", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes || client != _client || _lastStatus != "已连接" || pairCode != _pairCode || _exiting || _refreshing) return;
            _refreshing = true;
            client.RefreshPairCode(ok => Ui(() =>
            {
                if (client != _client || _exiting) return;
                // The in-flight flag is cleared only if the same client is still current; a
                // reconnect resets it in ReloadAndReconnect.
                _refreshing = false;
                if (ok) _tray.ShowBalloonTip(2500, "连接码已刷新", "左键单击托盘图标查看新连接码", System.Windows.Forms.ToolTipIcon.Info);
                else _tray.ShowBalloonTip(2500, "未能确认刷新结果", "请检查网络连接后查看当前连接码", System.Windows.Forms.ToolTipIcon.Warning);
            }));
        }

        void ShowPairCodeOnScreen()
        {
            // Without a code, the warning text depends on whether the client is connected, so the
            // user knows whether to wait or check the connection.
            if (string.IsNullOrEmpty(_pairCode))
            {
                _tray.ShowBalloonTip(2500, "尚未获取连接码", _lastStatus == "已连接" ? "请稍后重试，或在设置中刷新连接码" : "请先确认客户端已连上服务器", System.Windows.Forms.ToolTipIcon.Warning);
                return;
            }
            // Only one set of pair windows is shown at a time; a second click does nothing.
            if (_pairWindows.Count > 0) return;
            var pair = new Notice { Type = "pair", Text = NoticeWindow.PairText(_pairCode), CreatedAt = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
            foreach (System.Windows.Forms.Screen screen in MonitorHelper.ResolveScreens(_config.Monitor))
            {
                var win = new NoticeWindow(pair, 0, screen, "campus");
                win.ShowPairGuide(_config.ServerUrl);
                _pairWindows.Add(win);
                // Remove succeeds only for the first window closed. ClosePairWindows then clears
                // the list, so the sibling windows' Closed events do not recurse.
                win.Closed += (s, e) => { if (_pairWindows.Remove(win)) ClosePairWindows(); };
                win.Show();
            }
            RefreshScan();
        }

        /// <summary>
        /// Loads both QR images for the current pair windows. Results are applied only if the
        /// client, scan generation and code are unchanged when they arrive.
        /// </summary>
        void RefreshScan()
        {
            // 旧请求返回时，先确认它仍属于当前连接、生成号和连接码
            var source = _client;
            string code = _pairCode;
            var windows = _pairWindows.ToArray();
            int generation = ++_scanGeneration;
            // The robot QR is loaded on a pool thread so a blocking request does not stall the UI;
            // the web QR uses the client's own callback.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                System.Windows.Media.Imaging.BitmapSource qr = source.LoadRobotQr();
                Ui(() =>
                {
                    if (source != _client || _exiting || generation != _scanGeneration || code != _pairCode) return;
                    foreach (var w in windows) if (_pairWindows.Contains(w)) w.SetRobotQr(qr);
                });
            });
            source.LoadPairMatrix(rows =>
            {
                Ui(() =>
                {
                    if (source != _client || _exiting || generation != _scanGeneration || code != _pairCode) return;
                    foreach (var w in windows) if (_pairWindows.Contains(w)) w.SetWebQr(rows);
                });
            });
        }

        void ClosePairWindows()
        {
            // Copies the list and clears it before closing, so the Closed handlers find nothing to
            // remove and do not call back in.
            var open = _pairWindows.ToArray();
            _pairWindows.Clear();
            foreach (var w in open) w.Close();
        }

        /// <summary>
        /// Returns whether the Windows startup entry changed. On failure the menu check is reverted
        /// to its previous state and a warning is shown.
        /// </summary>
        bool ApplyStartup(bool enable)
        {
            if (AutoStart.Apply(enable)) return true;
            _autoStartItem.Checked = !enable;
            _tray.ShowBalloonTip(5000, "屏幕通知", "无法更改开机自动启动，请检查 Windows 启动项权限。", System.Windows.Forms.ToolTipIcon.Warning);
            return false;
        }

        /// <summary>
        /// Rereads the config, syncs every menu check from it, resets all pairing and quiet state,
        /// and starts a fresh client. Events from the old client are then ignored by their source
        /// checks.
        /// </summary>
        void ReloadAndReconnect()
        {
            _config = AppConfig.Load();
            _ttsItem.Checked = _config.TtsEnabled;
            _autoStartItem.Checked = _config.AutoStart;
            SyncMonitorChecks();
            ApplyStartup(_config.AutoStart);
            ClosePairWindows();
            _pairCode = "";
            _boundCount = 0;
            _codeUntil = 0;
            _refreshing = false;
            _gotBindings = false;
            autoQuiet = skipQuiet = false;
            _classroom.Checked = _config.ClassMode;
            SetStatus("正在连接…");
            _startupNotified = false;
            StartClient();
            Log.Info("已重新加载配置（" + _config.DisplayName + " -> " + _config.ServerUrl + "）");
        }

        /// <summary>
        /// Derives the menu header, the reconnect item and the tray tooltip from _lastStatus. Any
        /// text starting with the not-connected prefix counts as failed and exposes the reconnect
        /// item.
        /// </summary>
        void UpdateStatusText()
        {
            bool failed = _lastStatus.StartsWith("未连接");
            _reconnectItem.Available = failed;
            string state = failed ? "未连接" : _lastStatus;
            _statusItem.Value = failed ? "未连接" : state == "已连接" ? state : "连接中";
            _statusItem.Text = "屏幕通知 " + AutoUpdater.Current + " · " + state;
            _statusItem.ToolTipText = failed ? _lastStatus : "";

            // Windows 托盘提示最多 63 个字符，从后向前按 UTF-16 完整字符截断
            string suffix = string.Format("\n{0} · 已绑定 {1} 个账号", state, _boundCount);
            string name = _config.DisplayName;
            // The tooltip is capped at 63 characters. Example: a suffix of 16 characters and a
            // name of 60 gives keep = 46, so 46 characters plus an ellipsis yield exactly 63. Keep
            // is reduced by one if the cut would split a surrogate pair.
            if (name.Length + suffix.Length > 63)
            {
                int keep = 62 - suffix.Length;
                if (char.IsHighSurrogate(name[keep - 1])) keep--;
                name = name.Substring(0, keep) + "…";
            }
            _tray.Text = name + suffix;
        }

        void SetStatus(string text)
        {
            _lastStatus = text;
            // Any status other than connected closes pending binding and inspection dialogs,
            // because answers could no longer be sent to the server.
            if (text != "已连接") CancelBindingRequests();
            UpdateStatusText();
            if (!_startupNotified && text.StartsWith("未连接"))
            {
                _startupNotified = true;
                _tray.ShowBalloonTip(3500, "屏幕通知未连接", _config.DisplayName + " · 将自动重试，也可右键选择“重新连接”", System.Windows.Forms.ToolTipIcon.Warning);
            }
        }
        /// <summary>
        /// Routes an incoming notice. Voice notices go to the voice queue, duplicates by Id are
        /// ignored, urgent notices may pre-empt, and all others are appended.
        /// </summary>
        void Enqueue(Notice n)
        {
            if (n.Type == "voice")
            {
                QueueVoice(n);
                return;
            }
            // The duplicate check covers both the current notice and the queue. Local items with
            // Id 0 are never deduplicated.
            if (n.Id > 0 && (_currentNotice?.Id == n.Id || _queue.Exists(item => item.Id == n.Id))) return;
            // An urgent notice pre-empts only when classroom quiet is off, or when the urgent
            // policy allows breaking it; otherwise it queues normally.
            if (n.Urgent && (!ClassroomQuiet || CanBreakQuiet))
            {
                // 清空会二次打开的面板，等待中的紧急通知优先展示
                ClosePairWindows(); _historyWindow?.Close();
                // If an urgent notice is already showing or waiting, the new one goes after the
                // other urgents and before the first non-urgent item. For example, [U1, A] becomes
                // [U1, U2, A].
                if ((_currentNotice?.Urgent ?? false) || (_queue.Count > 0 && _queue[0].Urgent))
                {
                    int before = _queue.FindIndex(item => !item.Urgent);
                    _queue.Insert(before < 0 ? _queue.Count : before, n);
                    ReportActivity();
                    if (_currentNotice == null) ShowNext();
                    return;
                }
                // Interrupting the current notice: the remaining auto-hide time is saved, delivery
                // is paused unless confirmation is required, and the notice is put back at the
                // front so it reappears after the urgent one.
                if (_currentNotice != null)
                {
                    if (_currentNotice.HideAt > 0) _currentNotice.RemainingMs = (int)Math.Max(1, _currentNotice.HideAt - NowMs);
                    _currentNotice.Interrupted = true;
                    if (_currentNotice.Id > 0 && !_currentNotice.RequireConfirm)
                    {
                        _currentNotice.Paused = true;
                        _client.Delivery(_currentNotice.Id, "pause");
                    }
                    _queue.Insert(0, _currentNotice);
                }
                _queue.Insert(0, n);
                if (_currentNotice == null)
                {
                    // Nothing is on screen, so the former head may be a file or website download
                    // in progress. It is cancelled but stays queued with its progress for later.
                    if (_queue.Count > 1 && _queue[1].FileTransfer != null) _queue[1].FileTransfer.Cancel();
                    ShowNext();
                }
                else
                {
                    // Closing the first window runs OnDisplayClosed. Because the notice is marked
                    // Interrupted it is not completed there, and ShowNext then picks the urgent
                    // notice at the head.
                    if (_activeDisplays.Count > 0) _activeDisplays[0].Close();
                }
                return;
            }
            _queue.Add(n);
            ReportActivity();
            if (_currentNotice == null) ShowNext();
            else PrefetchNext();
        }

        /// <summary>
        /// Clears pending approvals and closes both the binding and inspection dialogs; their loops
        /// then see the cleared queue or their closed state.
        /// </summary>
        void CancelBindingRequests()
        {
            _bindingQueue.Clear();
            _bindingWindow?.Close();
            _inspectionDialog?.Close();
        }

        /// <summary>
        /// Queues an approval request with a 60-second deadline. If the dialog loop is already
        /// running, for example when this call re-enters through the modal dialog's message pump,
        /// it only enqueues and returns, and the running loop picks the request up.
        /// </summary>
        void RequestBinding(RemoteCommand cmd)
        {
            if (string.IsNullOrWhiteSpace(cmd.StrArg) || string.IsNullOrWhiteSpace(cmd.StrArg2)) return;
            _bindingQueue.Enqueue((cmd, DateTimeOffset.UtcNow.AddSeconds(60)));
            // An open dialog that has expired is closed so the running loop moves on to newer
            // requests.
            if (_bindingWindow?.Expired ?? false) _bindingWindow.Close();
            if (_bindingWindow != null) return;
            NoticeClient source = _client;
            _dialogs++;
            try
            {
                // 所有排队请求共用一个弹窗，用户处理完一个后立刻处理下一个
                while (_bindingQueue.Count > 0 && !_exiting && source == _client)
                {
                    (RemoteCommand item, DateTimeOffset expires) = _bindingQueue.Dequeue();
                    // Requests that expired while waiting are skipped without a reply.
                    if (expires <= DateTimeOffset.UtcNow) continue;
                    var dialog = _bindingWindow = new BindingWindow(item.StrArg2, expires);
                    dialog.ShowDialog();
                    _bindingWindow = null;
                    // The answer is sent only if the request is still valid and the same client is
                    // current.
                    if (!_exiting && source == _client && expires > DateTimeOffset.UtcNow)
                        source.Report(new Dictionary<string, object> { { "requestId", item.StrArg }, { "accept", dialog.Accepted } });
                }
            }
            finally
            {
                _bindingWindow = null;
                _dialogs--;
            }
        }

        void HandleRemoteCommand(RemoteCommand cmd)
        {
            if (cmd == null) return;
            Log.Info("收到远程指令：" + cmd.Action);
            switch (cmd.Action)
            {
                case "page":
                    // Page changes apply only to windows showing the named notice; other displays
                    // ignore them.
                    if (_currentNotice?.Id == cmd.MessageId)
                        foreach (INoticeDisplay d in _activeDisplays)
                            if (d is NoticeWindow w) w.FollowPage(cmd.Page);
                    break;
                case "check_screen":
                    // The connection banner is shown only when nothing is shown or queued and
                    // classroom quiet is off. BankChecked skips the question-bank lookup for it.
                    if (!ClassroomQuiet && _currentNotice == null && _queue.Count == 0)
                        Enqueue(new Notice { Type = "text", Style = "banner", Text = "屏幕已连接", AutoHide = 5, BankChecked = true });
                    break;
                case "urgent_policy":
                    CanBreakQuiet = cmd.BoolArg;
                    break;
                case "approve":
                    RequestBinding(cmd);
                    break;
                case "clear":
                    _historyWindow?.Close();
                    // With Ids, only those notices are removed. Without Ids, pair windows and the
                    // current display close, and BoolArg additionally clears every queued notice
                    // and every voice.
                    if (cmd.Ids != null)
                    {
                        RemoveVoices(n => cmd.Ids.Contains(n.Id));
                        DropQueued(n => cmd.Ids.Contains(n.Id));
                        if (_currentNotice != null && cmd.Ids.Contains(_currentNotice.Id)) Recall(_currentNotice.Id);
                    }
                    else
                    {
                        ClosePairWindows();
                        RemoveVoices(n => cmd.BoolArg || n == _voice);
                        if (cmd.BoolArg) DropQueued(_ => true);
                        if (_activeDisplays.Count > 0) _activeDisplays[0].Close();
                    }
                    break;
                case "volume":
                    // Clamps the volume to 0..100, so 150 becomes 100 and -5 becomes 0.
                    _config.Volume = Math.Max(0, Math.Min(100, cmd.Volume));
                    if (_currentNotice?.Type == "video")
                    {
                        // For a playing video, suppression is recomputed from the new volume and
                        // quiet hours, and each window's video volume is updated live.
                        _currentNotice.QuietSuppressed = _config.Volume == 0 || ((!_currentNotice.Urgent || !CanBreakQuiet) && _config.IsInQuietHours(DateTime.Now));
                        foreach (INoticeDisplay d in _activeDisplays) if (d is NoticeWindow w) w.SetVideoVolume(_config.Volume);
                    }
                    else if (_currentNotice != null && _config.Volume == 0) _currentNotice.QuietSuppressed = true;
                    // Volume 0 ends the current voice notice as muted. Any other value updates the
                    // live voice player, scaled to 0..1.
                    if (_config.Volume == 0) EndVoice("voice-muted");
                    else if (_voicePlayer != null) _voicePlayer.Volume = _config.Volume / 100.0;
                    _audioPlayer.Volume = _speaker.Volume = _config.Volume;
                    _config.SaveConfig();
                    break;
                case "class_mode":
                    SetClassroom(cmd.BoolArg);
                    break;
                case "set_tts":
                    _config.TtsEnabled = cmd.BoolArg;
                    _ttsItem.Checked = cmd.BoolArg;
                    _config.SaveConfig();
                    if (!cmd.BoolArg)
                    {
                        EndVoice("voice-muted");
                        if (_currentNotice != null && _currentNotice.Type != "video") _currentNotice.QuietSuppressed = true;
                        _speechCts?.Cancel();
                        _audioPlayer.Stop();
                        _speaker.Stop();
                    }
                    break;
                case "set_monitor":
                    // An empty monitor argument falls back to primary.
                    SetMonitor(string.IsNullOrEmpty(cmd.StrArg) ? "primary" : cmd.StrArg, false);
                    break;
                case "set_quiet":
                    // Null quiet-hour bounds are stored as empty strings.
                    _config.QuietStart = cmd.StrArg ?? "";
                    _config.QuietEnd = cmd.StrArg2 ?? "";
                    _config.SaveConfig();
                    break;
                case "check_update":
                    if (_config.AutoUpdate)
                        RunAutoUpdate(false);
                    break;
                case "screenshot":
                case "inspect_request":
                    InspectScreen(cmd);
                    break;
            }
        }

        /// <summary>
        /// Preloads the head's question bank while something else is on screen. Classroom quiet
        /// defers this.
        /// </summary>
        void PrefetchNext()
        {
            if (!ClassroomQuiet && _queue.Count > 0 && !_queue[0].BankChecked) LoadBankItem(_queue[0]);
        }

        /// <summary>
        /// Marks the notice as checked first, so a failed or absent bank is not retried. Only a
        /// started load sets BankLoading, which makes ShowNext wait.
        /// </summary>
        void LoadBankItem(Notice n)
        {
            n.BankChecked = true;
            if (!QuestionBank.TryStart(n, _config, out Task loading)) return;
            n.BankLoading = true;
            LoadQuestions(n, loading);
        }

        async void LoadQuestions(Notice n, Task loading)
        {
            // 主线调用仍在栈上时，缓存命中或获取失败会同步完成；必须让回调方在网络读取前返回
            await Task.Yield();
            // When the load finishes, ShowNext runs again if nothing is on screen, because the
            // notice was left waiting at the queue head.
            await loading;
            n.BankLoading = false;
            if (!_exiting && _currentNotice == null) ShowNext();
        }

        /// <summary>
        /// Shows the queue head on every resolved screen and starts the side effects: chime,
        /// acknowledgement, auto-hide, and speech or recorded audio. File and website notices are
        /// handed to OpenFiles, and notices with a loading question bank wait for it.
        /// </summary>
        void ShowNext()
        {
            long now = NowMs;
            // Drops expired notices, and countdowns whose end passed before they were ever
            // displayed. A countdown that was already shown is kept and may be redisplayed.
            DropQueued(item => item.ExpiresAt > 0 && item.ExpiresAt <= now || (!item.WasDisplayed && item.CountdownEndAt > 0 && item.CountdownEndAt <= now));
            // Classroom quiet holds back server notices unless they are urgent and breaking quiet
            // is allowed; local items with Id 0 still show. An empty queue clears the current
            // notice and reports the idle state.
            if (_queue.Count == 0 || (ClassroomQuiet && _queue[0].Id > 0 && (!CanBreakQuiet || !_queue[0].Urgent)))
            {
                _currentNotice = null; ReportActivity(); return;
            }
            Notice n = _queue[0];
            // File and website notices stay at the head while OpenFiles works. OpenFiles removes
            // them itself, and an existing transfer is not restarted.
            if (n.Files != null || n.Type == "website")
            {
                if (n.FileTransfer == null) OpenFiles(n);
                return;
            }
            if (!n.BankChecked) LoadBankItem(n);
            if (n.BankLoading) return;
            _queue.RemoveAt(0);
            // firstDisplay drives the chime, so a notice reshown after an interruption does not
            // chime again. A first-display-only expiry is cleared once it has been shown.
            bool firstDisplay = !n.WasDisplayed;
            n.WasDisplayed = true;
            if (n.FirstDisplayOnly) n.ExpiresAt = 0;
            n.Interrupted = false;
            _currentNotice = n;
            _courses?.Check();
            ReportActivity();
            _activeDisplays.Clear();
            // Quiet hours apply unless the notice is urgent and allowed to break quiet.
            // Suppression also covers video with speech off, zero volume, and countdowns without
            // TTS.
            bool quiet = (!n.Urgent || !CanBreakQuiet) && _config.IsInQuietHours(DateTime.Now);
            n.QuietSuppressed = quiet || (n.Type == "video" && !_ttsItem.Checked) || _config.Volume <= 0 || (n.Type == "countdown" && !n.Tts);
            var screens = MonitorHelper.ResolveScreens(_config.Monitor);
            if (n.Type == "countdown")
            {
                // The end chime re-checks at fire time: the countdown must still be current,
                // speech enabled, volume above zero, and quiet not in force for server countdowns.
                n.TimerEnded = () =>
                {
                    if (_currentNotice != n || !_config.TtsEnabled || _config.Volume <= 0) return;
                    if (n.Id > 0 && (!n.Urgent || !CanBreakQuiet) && (ClassroomQuiet || _config.IsInQuietHours(DateTime.Now))) return;
                    Chime.PlayTimerEnd(_config.Volume);
                };
            }
            // Page navigation is reported to the server only while this notice is still current.
            n.Navigate = number =>
            {
                if (_currentNotice == n) _client.SendPage(n, number);
            };
            foreach (var screen in screens)
            {
                n.VideoVolume = n.QuietSuppressed ? 0 : Math.Min(1, _config.Volume / 100.0);
                // Only the first window plays video sound, so several screens do not play the
                // audio over each other.
                var win = new NoticeWindow(n, _queue.Count, screen, "campus") { VideoSpeaker = _activeDisplays.Count == 0 };
                _activeDisplays.Add(win);
                win.Closed += (s, a) => OnDisplayClosed(win);
            }
            // For picture notices the acknowledgement waits until an image is displayed. Paused
            // notices instead send resume below.
            if (n.Pictures != null && !n.Paused) n.ImageDisplayed = () => _client.Ack(n.Id);
            foreach (INoticeDisplay win in _activeDisplays) win.Show();
            if (n.AutoHide > 0 && n.Style == "banner" && n.Type == "text" && !n.RequireConfirm && !n.Urgent)
            {
                // A resumed banner uses its saved remaining time; otherwise the auto-hide is
                // capped at 30 seconds. AutoHide 45 gives 30000 ms, and a banner interrupted with
                // 12 s left waits 12000 ms.
                int wait = n.RemainingMs > 0 ? n.RemainingMs : Math.Min(30, n.AutoHide) * 1000;
                n.HideAt = NowMs + wait;
                INoticeDisplay first = _activeDisplays[0];
                // The timer closes only the same window for the same notice, so a replaced notice
                // is not closed by a stale delay.
                Task.Delay(wait).ContinueWith(_ => Ui(() => { if (!_exiting && _currentNotice == n && _activeDisplays.Contains(first)) first.Close(); }));
            }
            if (n.Id == 0) return;  // 状态指令不回执，避免反馈循环
            // Chimes only on first display, and quiet hours silence it.
            if (firstDisplay && !quiet) Chime.Play(_config.Volume);
            _client.SendPage(n, 0);
            // A paused notice is resumed instead of acknowledged again; picture notices
            // acknowledge through ImageDisplayed.
            if (n.Paused) { _client.Delivery(n.Id, "resume"); n.Paused = false; }
            else if (n.Pictures == null) _client.Ack(n.Id);
            PrefetchNext();
            // Cancels speech and stops audio from the previous notice before new speech is
            // scheduled.
            _speechCts?.Cancel();
            _audioPlayer.Stop();
            var cts = new CancellationTokenSource();
            _speechCts = cts;
            // Speech waits while a voice notice is playing, and needs the speech item checked, no
            // quiet hours, volume above zero and the notice's TTS flag.
            if (_voice == null && _ttsItem.Checked && !quiet && _config.Volume > 0 && n.Tts)
            {
                _audioPlayer.Volume = _speaker.Volume = Math.Min(100, _config.Volume);
                string speech = !string.IsNullOrWhiteSpace(n.SpeechText) ? n.SpeechText : n.Text;
                string audioPath = n.AudioPath;
                if (!string.IsNullOrEmpty(audioPath) || !string.IsNullOrWhiteSpace(speech))
                {
                    int repeat = n.Repeat;
                    double speechRate = n.SpeechRate;
                    string localVoice = n.LocalVoice;
                    // 淡入动画约 400ms，稍等以免被弹窗出现声盖住
                    Task.Delay(560, cts.Token).ContinueWith(t => Ui(() =>
                    {
                        // The check runs after the delay, because the notice may have been
                        // replaced or a voice may have started meanwhile. Recorded audio plays
                        // first, and the speak action runs as its completion callback.
                        if (cts.IsCancellationRequested || _voice != null || _currentNotice != n) return;
                        Action speak = () => { if (!cts.IsCancellationRequested && !string.IsNullOrWhiteSpace(speech)) _speaker.Speak(speech, repeat, speechRate, localVoice); };
                        if (!string.IsNullOrEmpty(audioPath)) _audioPlayer.Play(audioPath, repeat, speak);
                        else speak();
                    }));
                }
            }
        }

        /// <summary>
        /// Runs when any window of the current group closes. It stops sound, closes the siblings,
        /// reports the outcome and shows the next notice.
        /// </summary>
        void OnDisplayClosed(INoticeDisplay closed)
        {
            // Ignores windows of notices that are no longer current, and calls made re-entrantly
            // from the sibling closes below.
            if (_closingGroup || _currentNotice != closed.Notice) return;
            _closingGroup = true;
            try
            {
                // An interrupted notice keeps its feed and picture loaders, because it goes back
                // into the queue and will be shown again.
                if (!closed.Notice.Interrupted)
                {
                    if (closed.Notice.Feed != null) closed.Notice.Feed.Cancel();
                    if (closed.Notice.Pictures != null) closed.Notice.Pictures.Cancel();
                }
                closed.Notice.ImageDisplayed = null;
                bool confirmed = closed.UserConfirmed;
                _speechCts?.Cancel();
                _audioPlayer.Stop();
                _speaker.Stop();
                foreach (INoticeDisplay other in _activeDisplays) if (other != closed) try { other.Close(); } catch { }
                _activeDisplays.Clear();
                // A user confirmation is sent as Confirm. Otherwise a notice is completed only if
                // it was not interrupted and does not require confirmation; an interrupted one is
                // neither.
                if (confirmed && closed.Notice.Id > 0) _client.Confirm(closed.Notice.Id);
                else if (closed.Notice.Id > 0 && !closed.Notice.Interrupted && !closed.Notice.RequireConfirm) _client.Complete(closed.Notice.Id);
                _currentNotice = null;
                ShowNext(); _courses?.Check();
            }
            finally { _closingGroup = false; }
        }

        /// <summary>
        /// Removes matching notices and cancels each one's file transfer, feed and picture loading
        /// so no background work outlives its queue entry.
        /// </summary>
        void DropQueued(Predicate<Notice> remove)
        {
            _queue.RemoveAll(n =>
            {
                if (!remove(n)) return false;
                n.FileTransfer?.Cancel();
                n.Feed?.Cancel();
                n.Pictures?.Cancel();
                return true;
            });
        }

        /// <summary>
        /// Recalls a notice by Id. A voice notice is handled only in the voice queue; otherwise the
        /// notice leaves the queue and its display closes, and OnDisplayClosed then advances.
        /// </summary>
        void Recall(long id)
        {
            if (_voice?.Id == id || _voices.Exists(v => v.Id == id)) { RemoveVoices(v => v.Id == id); return; }
            _historyWindow?.Close();
            DropQueued(n => n.Id == id);
            if (_currentNotice != null && _currentNotice.Id == id && _activeDisplays.Count > 0) _activeDisplays[0].Close();
        }

        static long NowMs { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        /// <summary>
        /// A one-second timer that syncs timetable quiet, reports changes in screen count, expires
        /// the local pair code and closes notices past their expiry.
        /// </summary>
        void StartAttentionTimer()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            int screens = System.Windows.Forms.Screen.AllScreens.Length;
            timer.Tick += (s, e) =>
            {
                SyncClassroom();
                int count = System.Windows.Forms.Screen.AllScreens.Length;
                if (screens != count)
                {
                    screens = count;
                    ReportActivity();
                }
                // At its deadline the code is cleared locally and in the open windows, even if the
                // server has not yet sent a new one.
                if (_pairCode.Length > 0 && _codeUntil > 0 && _codeUntil <= NowMs)
                {
                    _pairCode = "";
                    foreach (var w in _pairWindows) w.UpdatePairCode("");
                }
                // Expiry marks the notice Interrupted, so OnDisplayClosed closes it without
                // sending Complete.
                if (_currentNotice != null && _activeDisplays.Count > 0 && _currentNotice.ExpiresAt > 0 && NowMs >= _currentNotice.ExpiresAt)
                {
                    _currentNotice.Interrupted = true;
                    _activeDisplays[0].Close();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Sends a state snapshot to the server. When a command id is given, the snapshot also
        /// carries that command's success flag.
        /// </summary>
        void ReportActivity(string commandId = null, bool ok = true)
        {
            _client?.Report(new Dictionary<string, object>
            {
                { "localTimetable", _courses?.UsingLocal ?? false },
                { "courseProfile", _courses?.CloudId }, { "screenCount", System.Windows.Forms.Screen.AllScreens.Length },
                { "volume", _config.Volume }, { "version", typeof(App).Assembly.GetName().Version.ToString(3) }, { "mode", ClassroomQuiet ? "class" : (_config.TtsEnabled ? "normal" : "mute") },
                { "allowUrgent", CanBreakQuiet },
                { "current", _currentNotice?.Id ?? 0 }, { "waiting", _queue.Count },
                { "commandId", commandId }, { "ok", ok }
            });
        }

        /// <summary>
        /// Keeps the item in a field so ApplyClassroom can update its check mark and its automatic
        /// label.
        /// </summary>
        System.Windows.Forms.ToolStripMenuItem CreateClassroomItem()
        {
            _classroom = new TrayMenu.Item("课堂勿扰", "\uE7ED") { CheckOnClick = true, Checked = _config.ClassMode };
            var classroom = _classroom;
            classroom.Click += (s, e) => SetClassroom(classroom.Checked);
            return classroom;
        }

        /// <summary>
        /// Opens one history window, or brings it forward if already open. Rows load asynchronously
        /// and are ignored if the window was closed or replaced meanwhile.
        /// </summary>
        void OpenHistory()
        {
            if (_historyWindow != null) { _historyWindow.Activate(); return; }
            var stack = new StackPanel { Margin = new Thickness(20) };
            var win = new Window { Title = "屏幕通知 · 通知记录", Width = 560, Height = 590, FontFamily = ScreenFonts.Chinese, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack } };
            _historyWindow = win;
            win.Closed += (s, e) => _historyWindow = null;
            stack.Children.Add(new TextBlock { Text = "正在读取通知…" });
            win.Show();
            var labels = new Dictionary<string, string>
            {
                { "confirmed", "已确认" }, { "completed", "已完成" }, { "deferred", "待确认 · 已收起" },
                { "timeout", "超时未确认" }, { "expired", "已过期" }, { "queued", "已接收 · 排队中" },
                { "displaying", "显示中" }, { "pending", "待投递" }, { "failed", "投递失败" },
                { "unverified", "未收到结束回执" }
            };
            _client.History(rows => Ui(() =>
            {
                // Stale results are dropped if the window was closed before the history arrived.
                if (_historyWindow != win) return;
                stack.Children.Clear();
                if (rows == null || rows.Length == 0)
                {
                    // A null result means the read failed; an empty array means there is no
                    // history.
                    stack.Children.Add(new TextBlock { Text = rows == null ? "读取失败，请检查连接后重试" : "暂无通知" });
                    return;
                }
                foreach (Dictionary<string, object> r in rows)
                {
                    long id = Convert.ToInt64(r["id"]);
                    string status = Convert.ToString(r["status"]);
                    DateTime created = DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(r["createdAt"])).LocalDateTime;
                    var section = new Expander
                    {
                        Header = created.ToString("MM-dd HH:mm") + "   " + (r.TryGetValue("statusLabel", out object label) ? Convert.ToString(label) : (labels.TryGetValue(status, out string text) ? text : status)),
                        Margin = new Thickness(0, 5, 0, 8), FontSize = 15
                    };
                    var body = new StackPanel { Margin = new Thickness(18, 8, 4, 8) };
                    body.Children.Add(new TextBlock { Text = Convert.ToString(r["text"]), TextWrapping = TextWrapping.Wrap, FontSize = 17 });
                    bool loaded = false;
                    // Media is built on the first expand only, so images and video are not loaded
                    // for collapsed rows.
                    section.Expanded += (s, e) =>
                    {
                        if (loaded) return;
                        loaded = true;
                        if (r["imageUrls"] is System.Collections.IEnumerable imgs)
                            foreach (object img in imgs)
                                body.Children.Add(new Image { Source = new BitmapImage(new Uri(_config.ServerUrl + img)), MaxHeight = 350 });
                        if (Convert.ToString(r["type"]) == "video" && r.TryGetValue("videoUrls", out object rawVideos))
                        {
                            var videoUrls = rawVideos as System.Collections.IList;
                            if (videoUrls != null)
                            {
                                if (videoUrls.Count == 0) body.Children.Add(new TextBlock { Text = "视频已过期" });
                                foreach (object url in videoUrls)
                                {
                                    // Video source is set on the first click, so nothing downloads
                                    // until the user asks.
                                    var video = new MediaElement { LoadedBehavior = MediaState.Manual, MaxHeight = 350, Volume = _config.Volume / 100.0 };
                                    var play = new Button { Content = "播放视频" };
                                    play.Click += (sender, args) =>
                                    {
                                        if (video.Source == null) video.Source = new Uri(_config.ServerUrl + url);
                                        // The button text doubles as state: while it reads pause,
                                        // a click pauses; otherwise it plays.
                                        if ((string)play.Content == "暂停") { video.Pause(); play.Content = "继续播放"; }
                                        else { video.Play(); play.Content = "暂停"; }
                                    };
                                    video.MediaEnded += (sender, args) => { video.Stop(); play.Content = "重播"; };
                                    video.MediaFailed += (sender, args) => { play.Content = "视频加载失败"; play.IsEnabled = false; };
                                    win.Closed += (sender, args) => video.Close();
                                    section.Collapsed += (sender, args) => { video.Stop(); play.Content = "播放视频"; };
                                    body.Children.Add(video);
                                    body.Children.Add(play);
                                }
                            }
                        }
                        if (Convert.ToString(r["type"]) == "voice" && r["audioUrl"] != null)
                        {
                            var media = new MediaElement { LoadedBehavior = MediaState.Manual, Source = new Uri(_config.ServerUrl + r["audioUrl"]) };
                            var play = new Button { Content = "播放语音" };
                            play.Click += (sender, args) => { media.Stop(); media.Play(); };
                            win.Closed += (sender, args) => media.Close();
                            section.Collapsed += (sender, args) => media.Stop();
                            body.Children.Add(media);
                            body.Children.Add(play);
                        }
                    };
                    // Deferred notices get a confirm button, and they start expanded, so their
                    // media loads at once.
                    if (status == "deferred")
                    {
                        var confirm = new Button { Content = "我已知晓", Padding = new Thickness(8), Margin = new Thickness(0, 10, 0, 0) };
                        confirm.Click += (s, e) => { _client.Confirm(id); confirm.Content = "已提交"; confirm.IsEnabled = false; };
                        body.Children.Add(confirm);
                    }
                    section.Content = body;
                    stack.Children.Add(section);
                    section.IsExpanded = status == "deferred";
                }
            }));
        }

        /// <summary>
        /// Local timetables are calibrated in place. Cloud timetables go through the server;
        /// bellBusy blocks a second request while one is running.
        /// </summary>
        void CalibrateBell()
        {
            if (bellBusy) return;
            if (_courses?.UsingLocal ?? false)
            {
                CalibrateLocalBell(_courses, false);
                return;
            }
            CalibrateCloudBell(null);
        }

        void CalibrateLocalBell(CourseOverlay courses, bool undo)
        {
            // The local overlay returns a message and whether an undo exists. The undo calls back
            // with undo=true.
            var (message, undoable) = courses.CalibrateLocal(DateTime.Now, undo);
            ShowBellTip(message, undoable ? () => CalibrateLocalBell(courses, true) : null);
        }

        /// <summary>
        /// Sends a calibration, or an undo when a token is given. It stops if the timetable
        /// switched to local or has no cloud revision, because the server request needs that
        /// revision.
        /// </summary>
        void CalibrateCloudBell(string undo)
        {
            if (bellBusy || _client == null) return;
            if (_courses?.UsingLocal ?? false)
            {
                ShowBellTip("课表已切换，请重新操作", null);
                return;
            }
            if (string.IsNullOrEmpty(_courses?.Revision))
            {
                ShowBellTip("请先在课表管理中关联班级并同步课表", null);
                return;
            }
            bellBusy = true;
            ShowBellTip(undo == null ? "正在校准铃声…" : "正在撤销…", null);
            var client = _client;
            // The server returns a message and an optional undo token. An empty token means the
            // tip offers no undo button.
            client.Bell(_courses?.Revision, undo, (message, token) => Ui(() =>
            {
                bellBusy = false;
                if (_exiting || client != _client) return;
                ShowBellTip(message, string.IsNullOrEmpty(token) ? null : (Action)(() => CalibrateCloudBell(token)));
            }));
        }

        /// <summary>
        /// Shows one bottom-right tip at a time, replacing any earlier one. The undo button hides
        /// itself after 30 seconds.
        /// </summary>
        void ShowBellTip(string message, Action undo)
        {
            bellTip?.Close();
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock { Text = message, Foreground = System.Windows.Media.Brushes.White, FontSize = 14, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var tip = new Window
            {
                FontFamily = ScreenFonts.Chinese, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight, AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent, ShowActivated = false, Topmost = true,
                ShowInTaskbar = false,
                Content = new Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x26, 0x27)),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 12, 18, 12), Child = panel
                }
            };
            if (undo != null)
            {
                var button = new Button
                {
                    Content = "撤销", Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x60, 0xE8, 0x9E)),
                    Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 14,
                    Margin = new Thickness(14, 0, 0, 0), Padding = new Thickness(6, 4, 6, 4), Cursor = System.Windows.Input.Cursors.Hand
                };
                button.Click += (s, e) => undo();
                panel.Children.Add(button);
                var expiry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                expiry.Tick += (s, e) => { expiry.Stop(); button.Visibility = Visibility.Collapsed; };
                tip.Closed += (s, e) => expiry.Stop();
                expiry.Start();
            }
            var close = new CloseGlyph { Foreground = System.Windows.Media.Brushes.White, Background = System.Windows.Media.Brushes.Transparent, Width = 34, Height = 34, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(12, -3, -6, -3) };
            close.Click += (s, e) => tip.Close();
            panel.Children.Add(close);
            // Positioning waits until Loaded, because the actual size is unknown while
            // SizeToContent is still measuring.
            tip.Loaded += (s, e) => { Rect area = SystemParameters.WorkArea; tip.Left = area.Right - tip.ActualWidth - 20; tip.Top = area.Bottom - tip.ActualHeight - 20; };
            // Only the tip that is still current clears the field, so closing an old tip does not
            // drop the new one.
            tip.Closed += (s, e) => { if (bellTip == tip) bellTip = null; };
            bellTip = tip;
            tip.Show();
        }

        /// <summary>
        /// Quiet applies when manual class mode is on, or when the timetable's automatic quiet is
        /// active and the user has not skipped it.
        /// </summary>
        bool ClassroomQuiet { get { return _config.ClassMode || (autoQuiet && !skipQuiet); } }

        void SetClassroom(bool value)
        {
            _config.ClassMode = value;
            // Switching off during automatic quiet sets skipQuiet for the rest of that period.
            // Switching on clears it.
            skipQuiet = !value && autoQuiet;
            _config.SaveConfig();
            ApplyClassroom();
        }

        /// <summary>
        /// Re-evaluates automatic quiet every second. A change resets skipQuiet, so a user override
        /// lasts only until the next automatic transition.
        /// </summary>
        void SyncClassroom()
        {
            bool quiet = _courses?.AutoQuiet(DateTime.Now) ?? false;
            if (quiet == autoQuiet) return;
            autoQuiet = quiet;
            skipQuiet = false;
            ApplyClassroom();
        }

        /// <summary>
        /// Applies the quiet state: updates the menu label, starts voices that may now play, shows
        /// waiting notices if nothing is on screen, and reports.
        /// </summary>
        void ApplyClassroom()
        {
            _classroom.Checked = ClassroomQuiet;
            _classroom.Text = ClassroomQuiet && !_config.ClassMode ? "课堂勿扰（自动）" : "课堂勿扰";
            PlayNextVoice();
            if (_currentNotice == null) ShowNext();
            ReportActivity();
        }

        /// <summary>
        /// Parses an H:mm or HH:mm time for today. It never rolls over to tomorrow and needs at
        /// least 5 seconds of lead: at 14:20:00, "14:20" and "9:05" return null, while "14:21"
        /// returns 14:21 today.
        /// </summary>
        internal static DateTime? TimerEndAt(DateTime now, string input)
        {
            if (!DateTime.TryParseExact(input.Trim(), new[] { "H:mm", "HH:mm" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime timeOnly)) return null;
            DateTime end = now.Date.Add(timeOnly.TimeOfDay);
            return end >= now.AddSeconds(5) ? end : null;
        }

        System.Windows.Forms.ToolStripMenuItem ClassroomTimerMenu()
        {
            var item = new TrayMenu.Item("课堂计时", "\uE916");
            foreach (int minutes in new[] { 3, 5, 10, 15 }) item.DropDownItems.Add(new TrayMenu.Item(minutes + " 分钟", "\uE916", (s, e) => StartLocalTimer(DateTime.Now.AddMinutes(minutes))));
            var lesson = new TrayMenu.Item("距离下课", "\uE787", (s, e) => StartLocalTimer(_courses?.LessonEnd(DateTime.Now), "距离下课"));
            item.DropDownItems.Add(lesson);
            item.DropDownItems.Add(new TrayMenu.Item("指定结束时间…", "\uE823", (s, e) => AskTimer()));
            // The lesson item is enabled only when the timetable knows the current lesson's end.
            item.DropDownOpening += (s, e) => lesson.Enabled = _courses?.LessonEnd(DateTime.Now).HasValue == true;
            return item;
        }

        /// <summary>
        /// Modal end-time dialog. A one-second tick keeps the remaining time and the button state
        /// current as the clock advances.
        /// </summary>
        void AskTimer()
        {
            var panel = new StackPanel { Margin = new Thickness(22) };
            var dialog = new Window
            {
                Title = "课堂计时", Width = 330, SizeToContent = SizeToContent.Height, Content = panel,
                FontFamily = ScreenFonts.Chinese, WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false
            };
            var input = new TextBox { Text = DateTime.Now.AddMinutes(10).ToString("HH:mm"), FontSize = 26, Padding = new Thickness(8), MaxLength = 5 };
            var hint = new TextBlock { Margin = new Thickness(0, 8, 0, 12) };
            var ok = new Button { Content = "开始计时", Height = 42, IsDefault = true };
            panel.Children.Add(new TextBlock { Text = "今天的结束时间（24 小时制）", Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(input); panel.Children.Add(hint); panel.Children.Add(ok);
            void update()
            {
                DateTime now = DateTime.Now;
                DateTime? end = TimerEndAt(now, input.Text);
                ok.IsEnabled = end != null;
                hint.Text = end == null ? "请输入今天稍晚的时间，如 17:30" : "剩余 " + (end.Value - now).ToString(@"hh\:mm\:ss");
            }
            var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            tick.Tick += (s, e) => update();
            input.TextChanged += (s, e) => update();
            dialog.Loaded += (s, e) =>
            {
                update();
                input.Focus();
                input.SelectAll();
                tick.Start();
            };
            dialog.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) dialog.Close(); };
            // Revalidates on click, because the time may have become too close since the last
            // tick.
            ok.Click += (s, e) =>
            {
                update();
                if (ok.IsEnabled) dialog.DialogResult = true;
            };
            _dialogs++;
            // The time is parsed again after the dialog closes; if it has become invalid,
            // StartLocalTimer rejects the null value.
            try { if (dialog.ShowDialog() == true) StartLocalTimer(TimerEndAt(DateTime.Now, input.Text)); }
            finally { tick.Stop(); _dialogs--; }
        }

        /// <summary>
        /// Starts a local countdown only when nothing is on screen and no pair, binding or
        /// inspection dialog is open. Id 0 lets it bypass classroom quiet and skip
        /// acknowledgements.
        /// </summary>
        void StartLocalTimer(DateTime? end, string title = "倒计时")
        {
            DateTimeOffset now = DateTimeOffset.Now;
            if (end == null || end <= now.LocalDateTime || _currentNotice != null || _pairWindows.Count > 0 || _bindingWindow != null || _inspectionDialog != null)
            {
                _tray.ShowBalloonTip(2500, "课堂计时", "请确认结束时间并关闭当前展示。", System.Windows.Forms.ToolTipIcon.Info);
                return;
            }
            DateTimeOffset target = new DateTimeOffset(end.Value);
            // CountdownSeconds rounds up, so a target 179.6 seconds away gives 180.
            _queue.Insert(0, new Notice { Id = 0, Type = "countdown", Text = title, Style = "fullscreen",
                BankChecked = true, CreatedAt = now.ToUnixTimeMilliseconds(), CountdownEndAt = target.ToUnixTimeMilliseconds(), CountdownSeconds = (int)Math.Ceiling((target - now).TotalSeconds) });
            ShowNext();
        }

        /// <summary>
        /// Recreates the course overlay. Its data directory comes from the first 20 hex characters
        /// of SHA-256 over server and device id, so each server and device pair keeps separate
        /// timetables.
        /// </summary>
        void SetupCourses()
        {
            _courses?.Dispose();
            string server = _config.ServerUrl.TrimEnd('/');
            using (SHA256 hash = SHA256.Create())
            {
                string id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(server + "|" + _config.DeviceId))).Replace("-", "").Substring(0, 20);
                // The last callback reports whether a notice currently occupies the given screen
                // under the configured monitor mode.
                _courses = new CourseOverlay(Path.Combine(AppConfig.DataDir, "Timetables", id),
                    server + "/timetable.html?id=" + Uri.EscapeDataString(_config.DeviceId),
                    screen => _currentNotice != null && MonitorHelper.ResolveScreens(_config.Monitor).Any(s => s.DeviceName == screen.DeviceName), false);
            }
            _courses.SelectionChanged = () => ReportActivity();
        }

        /// <summary>
        /// Toggles health reporting. Enabling needs consent through OK. The check mark is always
        /// re-read from disk so it shows what was actually saved.
        /// </summary>
        TrayMenu.Item OperationsItem()
        {
            TrayMenu.Item item = new TrayMenu.Item("设备运维", "\uE9D9") { CheckOnClick = true };
            item.Checked = NoticeClient.HealthOn(OperationsPath);
            item.Click += (s, e) =>
            {
                bool enable = item.Checked;
                if (enable && MessageBox.Show("开启后，本站管理员可查看 CPU、内存、系统盘剩余空间、网络响应时间和开启后的 Windows 开关机记录（最近 14 天，最多 16 条）。关闭后停止上报，联网后清除这些数据。", "设备运维", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                { item.Checked = false; return; }
                try { NoticeClient.SetHealth(OperationsPath, enable); _client?.StartHealth(); }
                catch { MessageBox.Show("无法保存设备运维设置，请检查数据目录权限。"); }
                item.Checked = NoticeClient.HealthOn(OperationsPath);
            };
            return item;
        }

        void InitializeOperations()
        {
            try
            {
                // The balloon appears only when initialization reports that health reporting is
                // on. It also marks the startup notice as shown, so the connection balloons do not
                // follow.
                if (!NoticeClient.InitializeHealth(OperationsPath)) return;
                _startupNotified = true;
                _tray.ShowBalloonTip(8000, "设备运维已开启", "本站管理员可查看 CPU、内存、系统盘剩余空间、网络耗时及开启后的开关机记录。可在托盘「设置 → 设备运维」关闭。", System.Windows.Forms.ToolTipIcon.Info);
            }
            catch (Exception e) { Log.Info("设备运维初始化失败 " + e.GetType().Name); }
        }

        string OperationsPath { get { return NoticeClient.HealthPath(_config); } }

        /// <summary>
        /// Consent file path. The hash covers the current Windows user SID, the server and the
        /// device, so a grant is bound to all three.
        /// </summary>
        string InspectionFile
        {
            get
            {
                string key;
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) key = "v2|" + identity.User.Value + "|" + _config.ServerUrl.TrimEnd('/') + "|" + _config.DeviceId;
                using (SHA256 hash = SHA256.Create())
                {
                    string id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "");
                    return Path.Combine(AppConfig.DataDir, "inspection-" + id + ".consent");
                }
            }
        }

        /// <summary>
        /// Accepts only 64-character hexadecimal inspector ids; null and any other length are
        /// rejected.
        /// </summary>
        static bool IsInspectorId(string id) { return id != null && id.Length == 64 && id.All(Uri.IsHexDigit); }

        /// <summary>
        /// The file name is used as DPAPI entropy, so a consent blob copied to a different path
        /// does not decrypt.
        /// </summary>
        static byte[] ConsentScope(string path) { return Encoding.UTF8.GetBytes(Path.GetFileName(path)); }

        /// <summary>
        /// Reads the granted inspector ids. A missing, oversized, reparse-point or undecryptable
        /// file yields an empty set, as does any malformed id, which rejects the whole file.
        /// </summary>
        static System.Collections.Generic.HashSet<string> ReadGrants(string path)
        {
            var grants = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            try
            {
                // 旧样式授权不可跨版本兑换；只保存指纹，撤销时删除整份样本
                var file = new FileInfo(path);
                if (!file.Exists || file.Length > 1048576 || (file.Attributes & FileAttributes.ReparsePoint) != 0) return grants;
                byte[] clear = ProtectedData.Unprotect(IO.File.ReadAllBytes(path), ConsentScope(path), DataProtectionScope.CurrentUser);
                string[] ids = Encoding.ASCII.GetString(clear).Split('\n');
                return ids.All(IsInspectorId) ? new System.Collections.Generic.HashSet<string>(ids, StringComparer.Ordinal) : grants;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is CryptographicException) { return grants; }
        }

        /// <summary>
        /// Reads the file on every call; true if any inspector holds a grant.
        /// </summary>
        bool InspectionAllowed { get { return ReadGrants(InspectionFile).Count > 0; } }

        bool CanInspect(string admin) { return IsInspectorId(admin) && ReadGrants(InspectionFile).Contains(admin); }

        /// <summary>
        /// Adds a grant and writes the whole set through a temporary file, then reads it back. If
        /// the new id cannot be read back, it throws.
        /// </summary>
        void AllowInspection(string admin)
        {
            if (!IsInspectorId(admin)) throw new IO.InvalidDataException();
            string path = InspectionFile;
            var grants = ReadGrants(path);
            // Returns early if the inspector is already granted, leaving the file untouched.
            if (!grants.Add(admin)) return;
            byte[] protectedConsent = ProtectedData.Protect(Encoding.ASCII.GetBytes(string.Join("\n", grants)), ConsentScope(path), DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(AppConfig.DataDir);
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                IO.File.WriteAllBytes(temporary, protectedConsent);
                // Replace swaps in the fully written file rather than writing the consent file in
                // place. The finally block removes a temporary file left behind by a failure.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
                if (!CanInspect(admin)) throw new IO.IOException();
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Bumps the generation first, so in-flight inspections stop, then deletes the consent
        /// file. The server is notified only after the delete succeeds.
        /// </summary>
        void RevokeInspection()
        {
            _inspectionGeneration++;
            _inspectionDialog?.Close();
            try { File.Delete(InspectionFile); }
            catch (Exception)
            {
                _tray.ShowBalloonTip(4000, "屏幕巡检授权", "无法撤销，请检查数据目录权限。", System.Windows.Forms.ToolTipIcon.Warning);
                return;
            }
            _client?.RevokeInspection();
            _tray.ShowBalloonTip(3000, "已撤销屏幕巡检授权", "下次查看屏幕需要重新同意。", System.Windows.Forms.ToolTipIcon.Info);
        }

        /// <summary>
        /// Handles a screen inspection request. The user must consent to an unknown inspector
        /// within 45 seconds; the grant is then saved, and a thumbnail is captured, with a balloon
        /// shown. Every failure path sends an error reply for the request.
        /// </summary>
        async void InspectScreen(RemoteCommand cmd)
        {
            string request = cmd.StrArg;
            if (string.IsNullOrEmpty(request) || _client == null) return;
            NoticeClient client = _client;
            int generation = _inspectionGeneration;
            // Current() is re-checked after every wait: the app must not be exiting, the client
            // and the inspection generation must be unchanged, and the status must still be
            // connected.
            bool Current() { return !_exiting && client == _client && generation == _inspectionGeneration && _lastStatus == "已连接"; }
            // An expired dialog is closed, and the same command is re-dispatched to run after that
            // dialog's modal loop unwinds.
            if (Current() && _inspectionDialog?.Expired == true)
            {
                _inspectionDialog.Close();
                Ui(() => InspectScreen(cmd));
                return;
            }
            // Only one consent or binding dialog may be open at a time, and the inspector id and
            // display name must be valid; otherwise the request is refused.
            if (!Current() || _inspectionDialog != null || _bindingWindow != null || !IsInspectorId(cmd.Inspector) || string.IsNullOrWhiteSpace(cmd.StrArg2))
            {
                client.UploadScreenshotError(request, "接收端暂时无法处理请求");
                return;
            }
            DateTimeOffset expires = DateTimeOffset.UtcNow.AddSeconds(45);
            try
            {
                if (!CanInspect(cmd.Inspector))
                {
                    _dialogs++;
                    try
                    {
                        var dialog = _inspectionDialog = BindingWindow.Inspect(cmd.StrArg2, expires);
                        bool timedOut = false;
                        // Timeout replies come from the expiry handler, so the code after
                        // ShowDialog returns without sending a second reply.
                        dialog.RequestExpired += () => { timedOut = true; if (Current()) client.UploadScreenshotError(request, "接收端未在 45 秒内同意"); };
                        dialog.ShowDialog();
                        if (timedOut) return;
                        if (!Current() || !dialog.Accepted || DateTimeOffset.UtcNow >= expires) { client.UploadScreenshotError(request, "接收端已拒绝或未在 45 秒内同意"); return; }
                        // The grant is saved only after acceptance within the deadline; a failed
                        // save throws into the catch below.
                        AllowInspection(cmd.Inspector);
                    }
                    finally { _inspectionDialog = null; _dialogs--; }
                    await Task.Delay(350);
                }
                // Consent is checked again before capture, because a revoke may have happened
                // during the wait.
                if (!Current() || !CanInspect(cmd.Inspector)) return;
                _tray.ShowBalloonTip(3500, "屏幕巡检提示", "管理员「" + cmd.StrArg2 + "」正在查看当前屏幕缩略图。", System.Windows.Forms.ToolTipIcon.Info);
                string monitor = _config.Monitor;
                // The capture runs off the UI thread, using the monitor mode read beforehand.
                string image = await Task.Run(() => ScreenCapture.CaptureThumbnailDataUrl(monitor, 960));
                if (Current() && CanInspect(cmd.Inspector)) client.UploadScreenshot(request, image);
            }
            catch (Exception e) { Log.Info("屏幕巡检未完成 " + e.GetType().Name); client.UploadScreenshotError(request, "请检查电脑是否锁屏或授权是否保存成功"); }
        }

        /// <summary>
        /// Downloads or validates each file, or the web link, and opens it in turn. The notice
        /// stays at the queue head throughout, and FilesOpened keeps progress if the work stops and
        /// later resumes.
        /// </summary>
        async void OpenFiles(Notice n)
        {
            var transfer = new System.Threading.CancellationTokenSource();
            n.FileTransfer = transfer;
            var token = transfer.Token;
            var client = _client;
            string origin = _config.ServerUrl;
            bool opened = false;
            bool web = n.Type == "website";
            try
            {
                await Task.Yield();
                int count = web ? 1 : (n.Files?.Length ?? 0);
                // Video notices may carry 1 to 9 files, other file notices exactly 1; a website
                // counts as one item.
                if (count < 1 || count > (n.Type == "video" ? 9 : 1)) throw new IO.InvalidDataException();
                while (n.FilesOpened < count)
                {
                    string path = web ? await WebLink.Validate(n.Text, token) : await Task.Run(() => n.Files[n.FilesOpened].Fetch(origin, n.Type == "video", token), token);
                    // After each fetch, the work stops if the notice was cancelled or displaced
                    // from the head, the client changed, quiet now blocks it, or it expired.
                    if (token.IsCancellationRequested || _exiting || client != _client || _queue.Count == 0 || _queue[0] != n || (ClassroomQuiet && (!n.Urgent || !CanBreakQuiet) || (n.ExpiresAt > 0 && NowMs >= n.ExpiresAt))) return;
                    // The chime plays once, for the first file, and only outside quiet hours
                    // unless the notice is urgent and may break quiet.
                    if (n.FilesOpened == 0 && !n.WasDisplayed)
                    {
                        n.WasDisplayed = true;
                        if (n.Urgent && CanBreakQuiet || !_config.IsInQuietHours(DateTime.Now)) Chime.Play(_config.Volume);
                    }
                    // 'opened' separates failures in opening a file from failures in downloading
                    // it, and the catch below picks its message by this flag.
                    opened = true;
                    await FileWindow.Open(path, token, web);
                    n.FilesOpened++;
                    if (token.IsCancellationRequested || _exiting || client != _client) return;
                    opened = false;
                }
                // Completion is reported once all files have opened.
                client.Complete(n.Id);
            }
            catch (Exception e)
            {
                // Cancellation, shutdown and client changes end the work without a failure balloon
                // or failure report.
                if (token.IsCancellationRequested || _exiting || client != _client) return;
                Log.Info("文件打开失败 " + e.GetType().Name);
                _tray?.ShowBalloonTip(5000, "屏幕通知", web ? (opened ? "无法打开网页，请检查默认浏览器。" : "网址不可用，请检查网络或发送公网 HTTPS 链接。") : (opened && (e is NotSupportedException) ? "未找到可用的程序，请安装对应的办公软件或播放器。" : (opened ? "无法打开文件，请检查电脑上的默认程序或安全提示。" : "文件下载或校验失败，请检查网络、文件格式和有效期。")), System.Windows.Forms.ToolTipIcon.Warning);
                client.Delivery(n.Id, "file-failed");
            }
            finally
            {
                n.FileTransfer = null;
                if (!_exiting && client == _client)
                {
                    // A cancelled notice stays queued, or was already removed by DropQueued. A
                    // notice blocked by quiet stays so it can resume; otherwise it leaves the
                    // queue.
                    if (!token.IsCancellationRequested && (!ClassroomQuiet || (n.Urgent && CanBreakQuiet))) _queue.Remove(n);
                    if (_currentNotice == null) ShowNext();
                }
                transfer.Dispose();
            }
        }

        /// <summary>
        /// Counts the message box as an open dialog, so no update installs while it is shown.
        /// </summary>
        MessageBoxResult ShowConfirmation(string text, string title, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult result = MessageBoxResult.None)
        {
            _dialogs++;
            try { return MessageBox.Show(text, title, buttons, icon, result); }
            finally { _dialogs--; }
        }

        /// <summary>
        /// Checks for and stages an update off the UI thread. A call made while a check runs only
        /// sets a flag for a quick re-check. An install timer then waits for idle time.
        /// </summary>
        async void RunAutoUpdate(bool manual)
        {
            if (_exiting || (!manual && !_config.AutoUpdate)) return;
            if (_checking)
            {
                _checkAgain = true;
                return;
            }
            _checking = true;
            _idleTicks = 0;
            _installTimer?.Stop();
            try
            {
                // Staging runs on a pool thread. A null result means no update is available.
                var staged = await Task.Run(() => AutoUpdater.Stage(_config, manual));
                if (_exiting) return;
                _failures = 0;
                _pendingUpdate = staged;
                _verifiedAt = DateTime.UtcNow;
                if (manual) _tray?.ShowBalloonTip(2500, "屏幕通知", staged == null ? "已检查更新，当前版本 " + AutoUpdater.Current : "已下载 " + staged.Version + "，将在空闲时更新", System.Windows.Forms.ToolTipIcon.Info);
            }
            catch (Exception e)
            {
                _pendingUpdate = null;
                _failures++;
                Log.Info("更新检查失败：" + e.GetType().Name);
                if (manual && !_exiting) _tray?.ShowBalloonTip(2500, "屏幕通知", "检查更新失败，请稍后重试", System.Windows.Forms.ToolTipIcon.Warning);
            }
            finally
            {
                _checking = false;
                if (!_exiting)
                {
                    // Next check: 6 hours after a success. After failures it waits 2^min(5,n)
                    // minutes, capped at 30: one failure gives 2 minutes, three give 8, five or
                    // more give 30. A pending re-check request overrides this with 5 seconds.
                    TimeSpan wait = _failures == 0 ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(Math.Min(30, Math.Pow(2, Math.Min(5, _failures))));
                    _updateTimer?.Change(_checkAgain ? TimeSpan.FromSeconds(5) : wait, Timeout.InfiniteTimeSpan);
                    _checkAgain = false;
                    if (_pendingUpdate != null)
                    {
                        if (_installTimer == null)
                        {
                            // Ticks are queued at ApplicationIdle priority, so they run only when
                            // the dispatcher has no other work.
                            _installTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromSeconds(3) };
                            _installTimer.Tick += (s, e) => InstallWhenIdle();
                        }
                        _installTimer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// True only when nothing is shown, queued, playing or being edited; no dialog, history
        /// window or tray menu is open; and no lesson is in progress.
        /// </summary>
        bool UpdateIdle
        {
            get
            {
                return _courses?.Editing != true && !_exiting && !_checking && !_closingGroup && !ClassroomQuiet && _dialogs == 0 && _courses?.LessonEnd(DateTime.Now).HasValue != true && !(_courses?.TeachingNow() == true) && _voice == null && _voices.Count == 0 && _currentNotice == null && _queue.Count == 0 && _activeDisplays.Count == 0 && _pairWindows.Count == 0 && _historyWindow == null && _tray?.ContextMenuStrip?.Visible != true;
            }
        }

        void InstallWhenIdle()
        {
            if (!UpdateIdle || _pendingUpdate == null)
            {
                _idleTicks = 0;
                return;
            }
            // Requires four consecutive idle ticks, about 12 seconds at the 3-second interval,
            // before installing.
            if (++_idleTicks < 4) return;
            _installTimer.Stop();
            // A package verified more than five minutes ago is staged again before installing.
            if (DateTime.UtcNow - _verifiedAt > TimeSpan.FromMinutes(5))
            {
                RunAutoUpdate(false);
                return;
            }
            try
            {
                // Sets _exiting before Shutdown, so queued callbacks stop acting. If the helper
                // fails to start, the next check is retried after two minutes.
                AutoUpdater.StartHelper(_pendingUpdate);
                _exiting = true;
                Shutdown();
            }
            catch (Exception e)
            {
                Log.Info("暂时无法切换更新：" + e.GetType().Name);
                _updateTimer?.Change(TimeSpan.FromMinutes(2), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Ignores a voice already playing or waiting with the same Id.
        /// </summary>
        void QueueVoice(Notice n)
        {
            if (_voice?.Id == n.Id || _voices.Exists(v => v.Id == n.Id)) return;
            _voices.Add(n);
            PlayNextVoice();
        }

        /// <summary>
        /// Starts the next playable voice notice. Each skipped or muted notice is reported, and the
        /// loop continues until one plays or none remain.
        /// </summary>
        void PlayNextVoice()
        {
            while (!_exiting && _voice == null && _voices.Count > 0)
            {
                // Under classroom quiet, only urgent voices that may break quiet are eligible; the
                // others wait in the queue.
                int index = ClassroomQuiet ? _voices.FindIndex(v => v.Urgent && CanBreakQuiet) : 0;
                if (index < 0) return;
                Notice n = _voices[index];
                _voices.RemoveAt(index);
                if (n.ExpiresAt > 0 && n.ExpiresAt <= NowMs) continue;
                // Quiet here is zero volume, or quiet hours for a voice that cannot override them.
                // The chime is skipped when quiet.
                bool quiet = _config.Volume <= 0 || ((!n.Urgent || !CanBreakQuiet) && _config.IsInQuietHours(DateTime.Now));
                if (!quiet && !n.WasDisplayed) Chime.Play(_config.Volume);
                // Muted voices are reported and skipped, not kept in the queue.
                if (!_config.TtsEnabled || quiet)
                {
                    _client.Delivery(n.Id, "voice-muted");
                    continue;
                }
                if (!File.Exists(n.AudioPath))
                {
                    _client.Delivery(n.Id, "voice-failed");
                    continue;
                }
                // Notice speech and audio stop before the recording plays, so the two never
                // overlap.
                _speechCts?.Cancel();
                _audioPlayer.Stop();
                _speaker.Stop();
                _voice = n;
                try
                {
                    MediaPlayer player;
                    _voicePlayer = player = new MediaPlayer { Volume = Math.Min(1, _config.Volume / 100.0) };
                    // Each handler checks that its player is still current, so events from a
                    // player already closed do nothing.
                    player.MediaOpened += (s, e) => { if (_voicePlayer == player) _client.Ack(n.Id); };
                    player.MediaEnded += (s, e) => { if (_voicePlayer == player) EndVoice("complete"); };
                    player.MediaFailed += (s, e) => { if (_voicePlayer == player) EndVoice("voice-failed"); };
                    // 外置音箱唤醒、解码和系统队列最多会阻塞播放约 80 秒
                    _voiceTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(80) };
                    _voiceTimeout.Tick += (s, e) => { if (_voicePlayer == player) EndVoice("voice-failed"); };
                    _voiceTimeout.Start();
                    player.Open(new Uri(n.AudioPath));
                    player.Play();
                }
                catch (Exception) { EndVoice("voice-failed"); }
                return;
            }
        }

        /// <summary>
        /// Closes the current voice player and reports the result, then starts the next voice. A
        /// null result removes the voice silently. A completed voice that needs confirmation is
        /// reported as deferred.
        /// </summary>
        void EndVoice(string result)
        {
            Notice n = _voice;
            if (n == null) return;
            _voice = null;
            _voiceTimeout?.Stop();
            _voiceTimeout = null;
            MediaPlayer player = _voicePlayer;
            _voicePlayer = null;
            player?.Close();
            if (result != null) _client.Delivery(n.Id, result == "complete" && n.RequireConfirm ? "defer" : result);
            PlayNextVoice();
        }

        /// <summary>
        /// Removes matching queued voices. If the playing voice matches, it stops without a
        /// delivery report, and the next voice may start.
        /// </summary>
        void RemoveVoices(Predicate<Notice> remove)
        {
            _voices.RemoveAll(remove);
            if (_voice != null && remove(_voice)) EndVoice(null);
        }

    }
}
