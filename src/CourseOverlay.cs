/*
 * Shows the current timetable as strip windows, one per resolved screen. The data comes either
 * from a cloud timetable cached as JSON on disk or from an imported two-class local table, and
 * display preferences are stored in a file beside it. Rebuild computes the current day and
 * recreates the windows when the screen set changes; Check then hides or reveals each window based
 * on session lock, notices, the foreground window, teaching software and fullscreen coverage. A
 * 100 ms dispatcher timer drives cursor fading every tick, and every fifth tick it refreshes the
 * time and reruns Check. Foreground WinEvents and system session, display and power events are all
 * marshalled onto the captured UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Media = System.Windows.Media;
using Point = System.Drawing.Point;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace ScreenNotice
{
    /// <summary>
    /// Owns the strip windows, the timer, a native WinEvent hook and subscriptions to static
    /// SystemEvents, so it must be disposed to release them.
    /// </summary>
    internal sealed class CourseOverlay : IDisposable
    {
        /// <summary>
        /// Deadline for undoing the last local calibration; DateTime.MinValue means no undo is
        /// offered.
        /// </summary>
        private DateTime localUndoUntil;
        /// <summary>
        /// Bell offset that an undo in CalibrateLocal restores.
        /// </summary>
        private int previousLocalOffset;
        private readonly string file;
        private readonly string prefFile;
        private readonly string web;
        /// <summary>
        /// Per-screen predicate; when it returns true, Obstructed hides the strip on that screen.
        /// </summary>
        private readonly Func<Screen, bool> hasNotice;
        /// <summary>
        /// In preview mode Receive ignores pushed data, and the timer instead reloads the timetable
        /// file whenever its write time changes.
        /// </summary>
        private readonly bool preview;
        private CourseTable table;
        /// <summary>
        /// Two-class local table loaded from PairFile; stays null when the file is absent or fails
        /// to parse, and is only used while prefs.UseLocalPair is set.
        /// </summary>
        private CoursePair pair;
        /// <summary>
        /// Raised after a received table is applied, after SelectClass changes the cloud profile,
        /// and after settings are saved.
        /// </summary>
        internal Action SelectionChanged;
        private CoursePrefs prefs;
        private bool locked;
        private bool disposed;
        /// <summary>
        /// Set from day.Finished by CurrentDay; while true, Obstructed hides every window.
        /// </summary>
        private bool afterSchool;
        /// <summary>
        /// Counts 100 ms timer ticks, so tick % 5 runs every 0.5 s and tick % 10 every second.
        /// </summary>
        private long tick;
        /// <summary>
        /// Write time of the timetable file as of the last Reload, compared in preview mode to
        /// detect edits.
        /// </summary>
        private DateTime fileTime;
        /// <summary>
        /// Wall-clock moment when the displayed day must next be recomputed; CurrentDay sets it.
        /// </summary>
        private DateTime refresh;
        /// <summary>
        /// The callback delegate is kept in a field so it stays reachable for as long as the native
        /// hook may call it.
        /// </summary>
        private readonly WindowEvent onWindow;
        /// <summary>
        /// Hook handle returned by SetWinEventHook; zero if registration failed, in which case
        /// Dispose skips unhooking.
        /// </summary>
        private IntPtr hook;
        /// <summary>
        /// Open settings dialog, or null; the Closed handler resets it so Settings can build a new
        /// one.
        /// </summary>
        private Window settings;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr dll, WindowEvent callback, int pid, int tid, uint flags);
        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out Bounds b);
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point pt);
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flag);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hwnd, out Bounds b);

        /// <summary>
        /// Sets the local bell offset to the distance to the nearest bell, or restores the previous
        /// offset when undo is true. Returns a message plus a flag that is true while an undo is
        /// still on offer.
        /// </summary>
        internal (string, bool) CalibrateLocal(DateTime now, bool undo)
        {
            if (disposed || !Paired) return ("课表已切换，请重新操作", false);
            int offset;
            if (undo)
            {
                if (now >= localUndoUntil) return ("本机校准撤销已过期", false);
                offset = previousLocalOffset;
            }
            else
            {
                // deltas[0] is taken as the nearest bell's offset in seconds; a second entry is
                // only used to detect a tie.
                int[] deltas = pair.BellDeltas(now, prefs.SelectedClass, prefs.HideLocalReading);
                if (deltas.Length == 0) return ("当前班级今天没有课程，未校准", false);
                // 600 seconds is the ten-minute window; for example, a nearest bell 11 minutes
                // away (660) is rejected.
                if (Math.Abs(deltas[0]) > 600) return ("前后 10 分钟内没有上下课铃，未校准", false);
                // A tie such as -120 and +120 leaves no way to choose a bell, so nothing changes.
                if (deltas.Length > 1 && deltas[0] == -deltas[1]) return ("距离两次铃声一样近，未校准", false);
                offset = deltas[0];
                // No change is needed; the flag reports whether an earlier calibration can still
                // be undone.
                if (offset == prefs.LocalBellSeconds) return ("本机铃声已准时，无需调整", now < localUndoUntil);
            }
            // The new offset is applied in memory first so Write persists it; on failure it is put
            // back so memory matches the file.
            int previous = prefs.LocalBellSeconds;
            prefs.LocalBellSeconds = offset;
            try { Write(prefFile, prefs); }
            catch (Exception ex)
            {
                prefs.LocalBellSeconds = previous;
                Log.Info("本机校铃保存失败 " + ex.GetType().Name);
                return ("未能保存本机校准，请检查数据目录权限", false);
            }
            previousLocalOffset = previous;
            // Calibrating opens a 30-second undo window; undoing closes it, so an undo cannot be
            // repeated.
            localUndoUntil = undo ? DateTime.MinValue : now.AddSeconds(30);
            Rebuild();
            if (undo) return ("已撤销本机校准", false);
            if (offset == 0) return ("已恢复本机课表原定时间", true);
            int span = Math.Abs(offset);
            // Builds minutes and seconds text from the magnitude; for example, offset -75 gives
            // span 75, "1 分钟" plus "15 秒", and the earlier wording because the offset is negative.
            string text = (span >= 60 ? span / 60 + " 分钟" : "") + (span % 60 > 0 ? span % 60 + " 秒" : "");
            return ("本机两个班已校准，铃声" + (offset < 0 ? "提前 " : "延后 ") + text, true);
        }

        /// <summary>
        /// Returns the wall-clock end of the active lesson by adding the remaining lesson time
        /// (EndTime minus day.Now) to now. Returns null when there is no local pair and no enabled
        /// cloud table, or when no lesson is active.
        /// </summary>
        internal DateTime? LessonEnd(DateTime now)
        {
            if (!Paired && Cloud?.enabled != true) return null;
            var day = SelectedDay(now);
            if (day.Active == null) return null;
            return now.Add(day.Active.EndTime - day.Now);
        }

        internal bool TeachingNow()
        {
            // No foreground window or a minimised one counts as not teaching.
            IntPtr h = GetForegroundWindow();
            if (h == IntPtr.Zero || IsIconic(h)) return false;
            string n = Name(h);
            // Captions are read and lower-cased only for the process-name families that Teaching
            // matches by caption; other apps get an empty caption. A null Apps list becomes empty.
            return Teaching(n, Class(h), n == "wps" || n == "wpscloudsvr" || n.StartsWith("seewo") || n.StartsWith("easi") ? Caption(h).ToLowerInvariant() : "", prefs.Apps ?? "");
        }

        internal bool AutoQuiet(DateTime now)
        {
            // && binds tighter than ||, so either enabled condition alone turns quiet mode on.
            return prefs.QuietOnLesson && LessonEnd(now).HasValue || prefs.QuietOnPresentation && TeachingNow();
        }

        /// <summary>
        /// Stored in the same folder as the cached timetable file.
        /// </summary>
        private string PairFile
        {
            get { return Path.Combine(Path.GetDirectoryName(file), "local-classes.json"); }
        }

        private bool Paired
        {
            get { return prefs.UseLocalPair && pair != null; }
        }

        internal bool UsingLocal
        {
            get { return Paired; }
        }

        private CourseTable[] CloudClasses
        {
            get { return table?.classes ?? Array.Empty<CourseTable>(); }
        }

        /// <summary>
        /// Picks the cloud class in this order: the user's chosen profile, the profile named by the
        /// root table, any enabled class, and finally the root table itself. With no table loaded
        /// the class list is empty and the result is null.
        /// </summary>
        private CourseTable Cloud
        {
            get
            {
                return CloudClasses.FirstOrDefault(c => c.enabled && c.profileId == prefs.CloudProfile) ??
                    CloudClasses.FirstOrDefault(c => c.enabled && c.profileId == table.profileId) ??
                    CloudClasses.FirstOrDefault(c => c.enabled) ?? table;
            }
        }

        /// <summary>
        /// Null while the local pair is in use, so callers can tell that no cloud profile applies.
        /// </summary>
        internal string CloudId
        {
            get { return Paired ? null : Cloud?.profileId; }
        }

        private readonly Timer pulse = new Timer();
        /// <summary>
        /// Captured at construction, so the overlay must be created on the UI thread that later
        /// runs Check and Rebuild.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        private readonly List<CourseWindow> windows = new List<CourseWindow>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// A missing entry means the window may show, DateTime.MaxValue means it is currently
        /// obstructed, and a finite UTC time is a pending reveal moment.
        /// </summary>
        private readonly Dictionary<CourseWindow, DateTime> hiddenUntil = new Dictionary<CourseWindow, DateTime>();
        /// <summary>
        /// Cache of lower-cased process names keyed by window handle; it is emptied once it holds
        /// more than 64 entries.
        /// </summary>
        private readonly Dictionary<IntPtr, string> names = new Dictionary<IntPtr, string>();

        /// <summary>
        /// Preferences and the local pair are loaded before Reload, because Reload and Rebuild read
        /// Paired, Cloud and prefs.
        /// </summary>
        public CourseOverlay(string folder, string url, Func<Screen, bool> busy, bool preview = false)
        {
            this.preview = preview;
            web = url;
            hasNotice = busy;
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "timetable.json");
            prefFile = Path.Combine(folder, "display.json");
            // Read returns null for a missing or unparsable file, so defaults are used.
            prefs = Read<CoursePrefs>(prefFile) ?? new CoursePrefs();
            if (File.Exists(PairFile))
            {
                try { pair = new CoursePair(File.ReadAllText(PairFile)); }
                catch (Exception ex) { Log.Info("本机双班课表加载失败 " + ex.GetType().Name); }
            }
            // The native callback only queues Check onto the UI dispatcher, so no window work
            // happens inside the hook. The hook is registered for event id 3 alone, since min and
            // max are equal.
            onWindow = (hook, evt, hwnd, obj, child, thread, time) => ui.BeginInvoke(new Action(Check));
            hook = SetWinEventHook(3, 3, IntPtr.Zero, onWindow, 0, 0, 0);
            Microsoft.Win32.SystemEvents.SessionSwitch += Session;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += Changed;
            Microsoft.Win32.SystemEvents.PowerModeChanged += Power;
            Reload();
            pulse.Interval = TimeSpan.FromMilliseconds(100);
            pulse.Tick += (s, e) =>
            {
                // Clock, file and visibility work runs every fifth tick (500 ms); the cursor
                // handling below runs on every tick.
                if (++tick % 5 == 0)
                {
                    if (preview && File.GetLastWriteTimeUtc(file) != fileTime) Reload();
                    DateTime now = DateTime.Now;
                    // Recomputes when the scheduled refresh time has passed or when the clock has
                    // jumped back more than a minute before it, since refresh is never more than a
                    // minute ahead.
                    if (now >= refresh || now < refresh.AddMinutes(-1)) RefreshTime(now);
                    else if (tick % 10 == 0) foreach (var window in windows)
                        if (window.IsVisible) window.UpdateProgress(now.AddSeconds(-BellSeconds).TimeOfDay);
                    Check();
                }
                if (windows.Count == 0) return;
                Point cursor = System.Windows.Forms.Cursor.Position;
                foreach (var window in windows)
                {
                    // A hidden window whose 300 ms reveal delay has expired triggers Check, which
                    // then reveals it.
                    if (!window.IsVisible && hiddenUntil.TryGetValue(window, out DateTime until) &&
                        DateTime.UtcNow >= until) Check();
                    if (!window.IsVisible) continue;
                    Rect area = window.Area;
                    // A 5-pixel margin lets the fade start just before the cursor touches the
                    // strip.
                    area.Inflate(5, 5);
                    bool inside = area.Contains(cursor.X, cursor.Y);
                    // In the edge-reveal mode the strip is fully transparent until the cursor is
                    // over it or within 2 px of the screen's right edge (side layout) or top edge
                    // (top layout), inside the strip's span.
                    if (prefs.Mode == "边缘展开")
                    {
                        var r = window.Screen.WorkingArea;
                        bool edge = IsSide ? cursor.X >= r.Right - 2 && cursor.Y >= area.Top && cursor.Y <= area.Bottom
                            : cursor.Y <= r.Top + 2 && cursor.X >= area.Left && cursor.X <= area.Right;
                        window.Opacity = inside || edge ? prefs.Opacity : 0;
                    }
                    else window.Fade(inside && prefs.Fade, prefs.Opacity);
                }
            };
            pulse.Start();
        }
        /// <summary>
        /// Any read or parse error yields null, so callers treat corrupt files like missing ones.
        /// </summary>
        private T Read<T>(string path) where T : class
        {
            try { return File.Exists(path) ? json.Deserialize<T>(File.ReadAllText(path)) : null; }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Writes UTF-8 without a BOM to a temp file, then swaps it in with File.Replace or
        /// File.Move, so the target never holds a half-written file. Exceptions propagate to the
        /// caller.
        /// </summary>
        private void Write(string path, object data)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, json.Serialize(data), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        /// <summary>
        /// The old Cloud is captured before table is swapped so a cloud revision change can be
        /// detected. On a new revision, overrides for the enabled state or the position are cleared
        /// when the remote value changed, letting the new cloud value take effect; prefs are then
        /// rewritten.
        /// </summary>
        private void Reload()
        {
            fileTime = File.GetLastWriteTimeUtc(file);
            var nextTable = Read<CourseTable>(file);
            var oldCloud = Cloud;
            table = nextTable;
            if (!Paired && Cloud != null && oldCloud != null && Cloud.rev != oldCloud.rev)
            {
                if (RemoteEnabled(Cloud) != RemoteEnabled(oldCloud))
                    prefs.OverrideEnabled = "";
                if (Cloud.position != oldCloud.position) prefs.OverridePosition = "";
                Write(prefFile, prefs);
            }
            Rebuild();
        }
        internal string Revision
        {
            get { return Cloud?.rev; }
        }

        /// <summary>
        /// Applies a pushed timetable unless its rev, collectionRev and bellSeconds all equal the
        /// current table's. Deserialisation or write errors propagate to the caller.
        /// </summary>
        public void Receive(string raw)
        {
            if (preview) return;
            var next = json.Deserialize<CourseTable>(raw);
            if (next == null || table != null && next.rev == table.rev &&
                next.collectionRev == table.collectionRev && next.bellSeconds == table.bellSeconds) return;
            Write(file, next);
            Reload();
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// A null table counts as enabled. A table with enabled false still counts as enabled when
        /// it has no rev and no slots; for example, rev "" with an empty slots array returns true.
        /// </summary>
        private static bool RemoteEnabled(CourseTable value)
        {
            return value == null || value.enabled ||
                String.IsNullOrEmpty(value.rev) && (value.slots == null || value.slots.Length == 0);
        }


        /// <summary>
        /// A non-empty override wins: "on" shows and any other value hides. Without an override, a
        /// local pair is always shown and the cloud table follows RemoteEnabled.
        /// </summary>
        internal bool Enabled
        {
            get
            {
                if (!String.IsNullOrEmpty(prefs.OverrideEnabled)) return prefs.OverrideEnabled == "on";
                return Paired || RemoteEnabled(Cloud);
            }
        }
        /// <summary>
        /// Rebuilds the class menu with item keys "local:0/1", "cloud:&lt;profileId&gt;", "show" or
        /// null, which SelectClass understands. Old items are removed and disposed first. The hide
        /// entry (null key) is always last and is checked while the overlay is disabled.
        /// </summary>
        internal void PopulateClassMenu(ToolStripMenuItem menu)
        {
            var items = menu.DropDownItems;
            while (items.Count > 0) { var old = items[0]; items.RemoveAt(0); old.Dispose(); }
            void add(string label, string key, bool selected)
            {
                var item = new TrayMenu.Item(label, key == null ? "\uED1A" : "\uE787",
                    delegate { SelectClass(key); });
                item.Checked = selected;
                items.Add(item);
            }
            if (Paired)
            {
                for (int i = 0; i < 2; i++)
                    add(pair.Label(i, prefs.LocalGrade), "local:" + i, Enabled && prefs.SelectedClass == i);
            }
            else
            {
                foreach (var option in CloudClasses.Where(c => c.enabled))
                {
                    // Shortens labels of the form "<Chinese numeral>年级<number>班" to numeral plus
                    // number plus "班"; other names pass through unchanged.
                    string label = System.Text.RegularExpressions.Regex.Replace(option.className ?? "",
                        "^([一二三四五六七八九])年级([0-9]+)班$", "$1$2班");
                    add(label, "cloud:" + option.profileId, Enabled && option.profileId == CloudId);
                }
                if (items.Count == 0) add("显示", "show", Enabled);
            }
            add("隐藏", null, !Enabled);
        }

        /// <summary>
        /// A null key hides the overlay; any accepted key selects the class and forces it on. Keys
        /// that don't fit the current source return without any change, so "show" is ignored while
        /// the local pair is active.
        /// </summary>
        internal void SelectClass(string key)
        {
            if (disposed) return;
            int oldIndex = prefs.SelectedClass;
            string oldProfile = prefs.CloudProfile;
            string oldMode = prefs.OverrideEnabled;
            if (key != null)
            {
                if (Paired)
                {
                    if (key != "local:0" && key != "local:1") return;
                    prefs.SelectedClass = key == "local:1" ? 1 : 0;
                }
                else if (key != "show")
                {
                    var option = CloudClasses.FirstOrDefault(c => c.enabled && "cloud:" + c.profileId == key);
                    if (option == null) return;
                    prefs.CloudProfile = option.profileId;
                }
            }
            // Preference fields are changed before Write, and all three are restored if saving
            // fails.
            prefs.OverrideEnabled = key == null ? "off" : "on";
            try { Write(prefFile, prefs); }
            catch (Exception ex)
            {
                prefs.SelectedClass = oldIndex; prefs.CloudProfile = oldProfile;
                prefs.OverrideEnabled = oldMode;
                Log.Info("班级课表保存失败 " + ex.GetType().Name);
                MessageBox.Show("无法保存课表选择，请检查数据目录权限。", "班级课表");
                return;
            }
            Rebuild();
            // Listeners are notified only when the cloud profile changed; switching local classes
            // does not raise the event.
            if (oldProfile != prefs.CloudProfile) SelectionChanged?.Invoke();
        }

        private bool IsSide
        {
            get
            {
                // An empty override defers to the cloud position; only the value "right" selects
                // the side layout.
                string value = prefs.OverridePosition == "" ? Cloud?.position : prefs.OverridePosition;
                return value == "right";
            }
        }
        /// <summary>
        /// SystemEvents handlers may run off the UI thread, so the rebuild is queued onto the
        /// dispatcher.
        /// </summary>
        private void Changed(object sender, EventArgs args)
        {
            ui.BeginInvoke(new Action(Rebuild));
        }
        private void Power(object sender, PowerModeChangedEventArgs e)
        {
            // After resume, screens may have changed, so the windows are rebuilt just as for a
            // display change.
            if (e.Mode == PowerModes.Resume) Changed(sender, e);
        }

        private void Session(object sender, SessionSwitchEventArgs e)
        {
            ui.BeginInvoke(new Action(() =>
            {
                // Other switch reasons leave locked as it was, but Check still runs.
                if (e.Reason == SessionSwitchReason.SessionLock) locked = true;
                if (e.Reason == SessionSwitchReason.SessionUnlock) locked = false;
                Check();
            }));
        }

        /// <summary>
        /// Also forgets reveal delays, since their keys are closed windows.
        /// </summary>
        private void Clear()
        {
            foreach (var window in windows) window.Close();
            windows.Clear();
            hiddenUntil.Clear();
        }

        /// <summary>
        /// The timetable is read at now minus this many seconds, so a negative value makes bells
        /// fall earlier in wall-clock time.
        /// </summary>
        private int BellSeconds
        {
            get
            {
                if (!Paired) return Cloud?.bellSeconds ?? 0;
                return prefs.LocalBellSeconds;
            }
        }

        /// <summary>
        /// Sets refresh to the next wall-clock minute. When the offset isn't a whole minute, the
        /// shifted minute boundary falls mid-minute and the earlier of the two is used. For
        /// example, at 08:00:20 with offset 30, the shifted time is 07:59:50, its next minute
        /// 08:00:00 plus 30 s gives 08:00:30, which beats 08:01:00.
        /// </summary>
        private CourseTable.Day CurrentDay(DateTime now)
        {
            refresh = now.Date.AddMinutes(Math.Floor(now.TimeOfDay.TotalMinutes) + 1);
            int offset = BellSeconds;
            if (offset % 60 != 0)
            {
                DateTime shifted = now.AddSeconds(-offset);
                DateTime changeAt = shifted.Date.AddMinutes(Math.Floor(shifted.TimeOfDay.TotalMinutes) + 1).AddSeconds(offset);
                if (changeAt < refresh) refresh = changeAt;
            }
            CourseTable.Day day = SelectedDay(now);
            // Side effect: updates afterSchool, which Obstructed uses to hide every window.
            afterSchool = day.Finished;
            return day;
        }

        private CourseTable.Day SelectedDay(DateTime now)
        {
            // The local pair is given the offset, class index and reading flag; the cloud path
            // falls back to an empty table when no cloud class exists.
            if (Paired) return pair.At(now, BellSeconds, prefs.SelectedClass, prefs.HideLocalReading);
            var source = Cloud ?? new CourseTable();
            var day = source.At(now); day.ClassName = source.className;
            return day;
        }
        /// <summary>
        /// Pushes the new day into the existing windows without recreating or relaying them.
        /// </summary>
        private void RefreshTime(DateTime now)
        {
            var day = CurrentDay(now);
            foreach (var window in windows) window.UpdateDay(day, prefs, IsSide);
        }

        /// <summary>
        /// CurrentDay runs before the Enabled test, so refresh and afterSchool stay current while
        /// hidden. Windows are recreated only when the ordered screen list differs or a window's
        /// screen bounds or working area no longer match; otherwise they are relaid in place.
        /// </summary>
        private void Rebuild()
        {
            if (disposed) return;
            var day = CurrentDay(DateTime.Now);
            if (!Enabled)
            {
                Clear();
                return;
            }

            var screens = MonitorHelper.ResolveScreens(prefs.Monitor).ToArray();
            if (!screens.SequenceEqual(windows.Select(w => w.Screen)) || windows.Any(w =>
                !screens.Any(s => s.Bounds == w.Screen.Bounds && s.WorkingArea == w.Screen.WorkingArea)))
            {
                Clear();
                foreach (var screen in screens) windows.Add(new CourseWindow(screen));
            }
            foreach (var window in windows) window.Layout(day, prefs, IsSide);
            Check();
        }

        private string Name(IntPtr h)
        {
            string value;
            if (names.TryGetValue(h, out value)) return value;
            try
            {
                // Any failure, such as a process that has already exited, returns "" without
                // caching it.
                int pid; GetWindowThreadProcessId(h, out pid);
                using (var process = Process.GetProcessById(pid)) value = process.ProcessName.ToLowerInvariant();
            }
            catch { return ""; }
            if (names.Count > 64) names.Clear();
            return names[h] = value;
        }

        private static string Caption(IntPtr h)
        {
            // Captions longer than the 256-character buffer are truncated.
            var value = new System.Text.StringBuilder(256);
            GetWindowText(h, value, value.Capacity); return value.ToString();
        }
        private static string Class(IntPtr h)
        {
            var value = new System.Text.StringBuilder(128);
            GetClassName(h, value, value.Capacity); return value.ToString();
        }
        /// <summary>
        /// Checks run in order: listed name prefixes or the two window classes; then the two named
        /// processes by caption text or a class containing "wpp"; then the seewo/easi prefixes by
        /// caption alone, returning without reaching the custom list. Last comes the custom list,
        /// split on ASCII or full-width commas and semicolons or newlines, matching the name with
        /// or without ".exe". Callers pass lower-cased captions, so the ".ppt" and ".dps" checks
        /// are case-insensitive.
        /// </summary>
        internal static bool Teaching(string n, string cls, string caption, string custom)
        {
            if (TeachingNames.Any(s => n.StartsWith(s, StringComparison.OrdinalIgnoreCase)) ||
                cls == "PPTFrameClass" || cls == "screenClass") return true;
            if (n == "wps" || n == "wpscloudsvr")
                if (caption.IndexOf("WPS 演示", StringComparison.OrdinalIgnoreCase) >= 0 || caption.Contains(".ppt") ||
                    caption.Contains(".dps") || cls.IndexOf("wpp", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (n.StartsWith("seewo") || n.StartsWith("easi")) return caption.Contains("希沃白板") || caption.Contains("授课助手");
            return custom.Split(new[] { ',', '，', ';', '；', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(v => String.Equals(v.Trim(), n, StringComparison.OrdinalIgnoreCase) || String.Equals(v.Trim(), n + ".exe", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Matched as case-insensitive prefixes of the lower-cased process name.
        /// </summary>
        private static readonly string[] TeachingNames = { "powerpnt", "wpp", "easinote", "seewowhiteboard", "seewoteacher", "seewoteaching",
            "easiteach", "easicamera", "seewolink", "easishare", "seewoclass", "seewopresentation" };

        private bool Obstructed(CourseWindow w, IntPtr h)
        {
            if (afterSchool || locked || hasNotice(w.Screen)) return true;
            var screen = w.Screen.Bounds;
            // When the foreground window is missing or on another monitor, the root window under
            // this screen's centre is examined instead.
            if (h == IntPtr.Zero || !Screen.FromHandle(h).DeviceName.Equals(w.Screen.DeviceName))
                h = GetAncestor(WindowFromPoint(new Point(screen.Left + screen.Width / 2,
                    screen.Top + screen.Height / 2)), 2); // GA_ROOT
            // Nothing, or a minimised window, leaves the strip visible; desktop and taskbar
            // classes likewise don't obstruct.
            if (h == IntPtr.Zero || IsIconic(h)) return false;
            string cls = Class(h);
            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" ||
                cls == "Shell_SecondaryTrayWnd") return false;
            string n = Name(h);
            // In desktop-only mode any remaining real window hides the strip.
            if (prefs.Mode == "仅桌面") return true;
            if (n == "screennotice" && Caption(h) == "屏幕通知") return true;
            if (prefs.Teaching && Teaching(n, cls, n == "wps" || n == "wpscloudsvr" || n.StartsWith("seewo") || n.StartsWith("easi") ? Caption(h).ToLowerInvariant() : "", prefs.Apps)) return true;
            Bounds b;
            if (!prefs.Fullscreen || !GetWindowRect(h, out b)) return false;
            Bounds client;
            // Fullscreen requires the client area to fill the screen within 1 px as well as the
            // window rectangle. For example, on a 1920×1080 screen a maximised window with a
            // visible taskbar has a client height near 1040, so it doesn't count.
            if (GetClientRect(h, out client) && (client.right < screen.Width - 1 || client.bottom < screen.Height - 1)) return false;
            return b.left <= screen.Left + 1 && b.top <= screen.Top + 1 &&
                   b.right >= screen.Right - 1 && b.bottom >= screen.Bottom - 1;
        }

        /// <summary>
        /// Each window moves through three states: obstructed hides it and stores MaxValue; the
        /// first unobstructed check stores a reveal time 300 ms ahead; a later check at or after
        /// that time (the timer triggers one) removes the entry and reveals it. This delay stops
        /// brief focus changes from flashing the strip.
        /// </summary>
        public void Check()
        {
            if (disposed || windows.Count == 0) return;
            IntPtr foreground = GetForegroundWindow();
            var now = DateTime.UtcNow;
            foreach (var window in windows)
                if (Obstructed(window, foreground))
                {
                    if (window.IsVisible) window.Hide();
                    hiddenUntil[window] = DateTime.MaxValue;
                }
                else if (hiddenUntil.TryGetValue(window, out DateTime until) && until == DateTime.MaxValue)
                {
                    hiddenUntil[window] = now.AddMilliseconds(300);
                }
                else if (!hiddenUntil.ContainsKey(window) || now >= until)
                {
                    hiddenUntil.Remove(window); window.Reveal();
                }
        }

        public void Dispose()
        {
            // disposed is set first so Check or Rebuild calls already queued on the dispatcher
            // return early. The static SystemEvents subscriptions would otherwise keep this
            // instance reachable.
            disposed = true; pulse.Stop(); settings?.Close(); Clear();
            if (hook != IntPtr.Zero) UnhookWinEvent(hook);
            Microsoft.Win32.SystemEvents.SessionSwitch -= Session;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= Changed;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= Power;
        }
        public bool Editing { get { return settings != null; } }

        public void OpenEditor() { LaunchWeb(); }

        /// <summary>
        /// Only absolute http or https URLs are opened through the shell; any other value does
        /// nothing.
        /// </summary>
        private void LaunchWeb()
        {
            Uri target;
            if (Uri.TryCreate(web, UriKind.Absolute, out target) &&
                (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp))
                Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens a single, non-modal settings window, or activates it if already open. Nothing is
        /// applied until Save, which writes every field from the dialog's controls.
        /// </summary>
        public void Settings()
        {
            if (settings != null) { settings.Activate(); return; }
            var panel = new DockPanel { Margin = new Thickness(24, 16, 24, 20) };
            var section = new StackPanel();
            var page = section;
            var advanced = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            settings = new Window
            {
                Title = "课表设置", Width = 424, SizeToContent = SizeToContent.Height,
                MaxHeight = SystemParameters.WorkArea.Height * 0.93,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, FontSize = 14,
                FontFamily = ScreenFonts.Chinese, Background = Brushes.White,
                ResizeMode = ResizeMode.NoResize, Content = panel
            };
            settings.Closed += (s, e) => settings = null;
            // The helpers add to whatever section currently refers to, so controls created after
            // section is reassigned to advanced land in the advanced expander.
            Action<string, System.Windows.FrameworkElement> row = (title, field) =>
            {
                var line = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
                line.Children.Add(new TextBlock { Text = title, Width = 114, VerticalAlignment = VerticalAlignment.Center });
                line.Children.Add(field); section.Children.Add(line);
            };
            Func<string, bool, CheckBox> check = (title, value) =>
            {
                var item = new CheckBox { Content = title, IsChecked = value, Margin = new Thickness(0, 7, 0, 7), VerticalContentAlignment = VerticalAlignment.Center };
                section.Children.Add(item); return item;
            };
            Func<string, string[], int, ComboBox> combo = (label, items, index) =>
            {
                var box = new ComboBox { ItemsSource = items, SelectedIndex = Math.Max(0, index), Height = 32, Padding = new Thickness(7, 4, 7, 4) };
                row(label, box); return box;
            };
            var pos = combo("显示位置", new[] { "顶部横向", "右侧纵向" }, IsSide ? 1 : 0);
            var sizes = new double[] { 0.85, 1, 1.2 };
            // IndexOf needs an exact match; a stored scale outside the three values gives -1,
            // which Math.Max turns into the first entry.
            var size = combo("显示大小", new[] { "小", "标准", "大" }, Array.IndexOf(sizes, prefs.Scale));
            var modes = new[] { "常显", "边缘展开", "仅桌面" };
            var mode = combo("显示方式", modes, Array.IndexOf(modes, prefs.Mode));
            var clock = check("显示当前时间", prefs.Clock); var teacher = check("显示教师姓名", prefs.Teacher);
            var full = check("全屏时隐藏", prefs.Fullscreen);
            var advancedBox = new Expander { Header = "高级设置", Content = advanced, Margin = new Thickness(0, 10, 0, 6) };
            section.Children.Add(advancedBox); section = advanced;
            var quietLessons = check("按课表上课时自动勿扰", prefs.QuietOnLesson);
            var quietApps = check("使用教学软件时自动勿扰", prefs.QuietOnPresentation);
            var screenNames = new[] { "主屏幕", "全部屏幕" }
                .Concat(Screen.AllScreens.Select((s, i) => "显示器 " + (i + 1) + "   " +
                    s.Bounds.Width + " × " + s.Bounds.Height)).ToArray();
            int saved;
            // Shown only with two or more screens. Index 0 is primary, 1 is all, and index k≥2
            // stands for screen k-1, stored 1-based. For example, saved "2" opens at index 3, and
            // an out-of-range number falls back to primary.
            var monitor = Screen.AllScreens.Length < 2 ? null : combo("课表显示屏幕", screenNames, prefs.Monitor == "all" ? 1 :
                int.TryParse(prefs.Monitor, out saved) && saved <= screenNames.Length - 2 ? saved + 1 : 0);
            // Whole percentages from 40 to 100, stored as a fraction, so 85 becomes 0.85.
            var opacity = new Slider { Minimum = 40, Maximum = 100, Value = prefs.Opacity * 100, TickFrequency = 1, IsSnapToTickEnabled = true };
            row("不透明度", opacity);
            var fade = check("鼠标靠近时淡出", prefs.Fade);
            var teaching = check("教学软件自动隐藏", prefs.Teaching);
            var local = check("优先使用本机课表" + (pair == null ? "" : " · " + pair.Title), Paired);
            local.IsEnabled = pair != null;
            var sourceHint = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Brushes.DimGray
            };
            local.Checked += (s, e) => UpdateSourceHint();
            local.Unchecked += (s, e) => UpdateSourceHint(); UpdateSourceHint();
            advanced.Children.Add(sourceHint);
            var reading = check("隐藏首行早读", prefs.HideLocalReading);
            reading.IsEnabled = local.IsChecked == true;
            local.Checked += (s, e) => reading.IsEnabled = true;
            local.Unchecked += (s, e) => reading.IsEnabled = false;
            var importPair = new Button { Content = "导入双班课表…", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 4, 10, 4) };
            // Holds the imported JSON text until Save; nothing is written while only importing.
            advanced.Children.Add(importPair); string pendingPair = null;
            importPair.Click += (s, e) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                { Title = "选择包含两个班级的课表", Filter = "课表 JSON|*.json" };
                if (dialog.ShowDialog(settings) != true) return;
                try
                {
                    // Files over 512 KB are rejected through the same error message as unparsable
                    // ones.
                    if (new FileInfo(dialog.FileName).Length > 512 * 1024) throw new InvalidDataException();
                    string value = File.ReadAllText(dialog.FileName);
                    var next = new CoursePair(value);
                    pendingPair = value; local.Content = "优先使用本机课表 · " + next.Title;
                    local.IsEnabled = true; local.IsChecked = true;
                }
                catch (Exception) { MessageBox.Show(settings, "无法读取，请检查文件包含两个班级和完整的上课时间。", "班级课表"); }
            };
            var apps = new TextBox
            {
                Text = prefs.Apps, Padding = new Thickness(6), MaxLength = 500, Margin = new Thickness(0, 6, 0, 0)
            };
            var appList = new StackPanel();
            appList.Children.Add(new TextBlock
            {
                Text = "已包含 PowerPoint、WPS 演示、希沃白板和授课助手。可追加程序名，用逗号隔开。",
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.DimGray
            });
            appList.Children.Add(apps);
            advanced.Children.Add(new Expander { Header = "自动隐藏应用", Content = appList, Margin = new Thickness(0, 7, 0, 7) });
            DockPanel bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var edit = new Button { Content = "编辑云端课表", Padding = new Thickness(14, 7, 14, 7), Background = Brushes.White, BorderBrush = Brushes.LightGray };
            edit.Click += (s, e) => OpenEditor();
            bottom.Children.Add(edit);
            var save = new Button
            {
                Content = "保存", Background = new Media.SolidColorBrush(Media.Color.FromRgb(0, 134, 74)),
                Foreground = Brushes.White, Padding = new Thickness(18, 7, 18, 7), BorderThickness = new Thickness(0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            // The pending pair is parsed again and written as reserialised JSON before pair is
            // replaced; the undo window is reset because the old offset referred to a different
            // table. On any exception, prefs is reloaded from disk so unsaved edits in memory are
            // discarded.
            save.Click += (s, e) =>
            {
                try
                {
                    if (pendingPair != null)
                    {
                        var checkedPair = new CoursePair(pendingPair);
                        Write(PairFile, json.DeserializeObject(pendingPair));
                        pair = checkedPair; localUndoUntil = DateTime.MinValue;
                    }
                    prefs.UseLocalPair = local.IsChecked == true;
                    prefs.HideLocalReading = reading.IsChecked == true;
                    string value = pos.SelectedIndex == 1 ? "right" : "top";
                    // A position equal to the cloud value is stored as an empty override, so later
                    // cloud changes still apply.
                    prefs.OverridePosition = value == Cloud?.position ? "" : value;
                    prefs.Scale = sizes[size.SelectedIndex]; prefs.Mode = modes[mode.SelectedIndex];
                    if (monitor != null)
                        prefs.Monitor = monitor.SelectedIndex == 0 ? "primary" :
                            monitor.SelectedIndex == 1 ? "all" : (monitor.SelectedIndex - 1).ToString();
                    prefs.Opacity = opacity.Value / 100; prefs.Clock = clock.IsChecked == true;
                    prefs.Teacher = teacher.IsChecked == true; prefs.Fade = fade.IsChecked == true;
                    prefs.Teaching = teaching.IsChecked == true; prefs.Fullscreen = full.IsChecked == true;
                    prefs.QuietOnLesson = quietLessons.IsChecked == true;
                    prefs.QuietOnPresentation = quietApps.IsChecked == true;
                    prefs.Apps = apps.Text; Write(prefFile, prefs);
                    // Clear empties the window list, so Rebuild always creates fresh windows that
                    // pick up new scale, mode and monitor settings.
                    Clear(); Rebuild(); SelectionChanged?.Invoke(); settings.Close();
                }
                catch (Exception) { prefs = Read<CoursePrefs>(prefFile) ?? new CoursePrefs(); MessageBox.Show(settings, "保存失败，请检查课表文件和目录写入权限。", "班级课表"); }
            };
            bottom.Children.Add(save);
            DockPanel.SetDock(bottom, Dock.Bottom);
            panel.Children.Add(bottom);
            panel.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            settings.Show();

            // Text reflects the checkbox state rather than the saved preference, so it updates
            // before saving.
            void UpdateSourceHint()
            {
                sourceHint.Text = local.IsChecked == true
                    ? "本机课表生效，云端调课不生效。"
                    : "优先使用云端课表，断网时读取缓存。";
            }
        }

        /// <summary>
        /// Field order and types match the Win32 RECT layout that GetWindowRect and GetClientRect
        /// fill in.
        /// </summary>
        private struct Bounds
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Signature of the native WinEvent callback that SetWinEventHook invokes.
        /// </summary>
        private delegate void WindowEvent(IntPtr hook, uint evt, IntPtr hwnd, int obj, int child, uint thread, uint time);
    }
}
