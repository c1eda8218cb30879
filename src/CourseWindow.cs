/*
 * Builds and refreshes a borderless, non-activating, topmost window that shows one day's lessons
 * as a white rounded board, either in a horizontal strip along the top or in a vertical column on
 * the right. Layout rebuilds the whole visual tree and registers one refresh closure per lesson,
 * plus one for the countdown. UpdateDay reruns those closures while the day name is unchanged and
 * calls Layout again when it changes. Each refresh pass records the active lesson's progress bar,
 * so UpdateProgress can move only that bar between full updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ScreenNotice
{
    /// <summary>
    /// Holds its own HWND from construction, because Layout reads the composition transform from
    /// that handle.
    /// </summary>
    internal sealed class CourseWindow : Window
    {
        internal readonly System.Windows.Forms.Screen Screen;
        /// <summary>
        /// Native handle created in the constructor; Reveal and the style calls use it.
        /// </summary>
        internal IntPtr Handle;
        /// <summary>
        /// Window bounds in device pixels, recomputed by every Layout.
        /// </summary>
        public Rect Area;
        /// <summary>
        /// Last requested fade state; Fade skips repeated requests for the same state.
        /// </summary>
        bool faded;
        /// <summary>
        /// Bar of the currently active lesson, set again on each refresh pass; null when no lesson
        /// is active, and UpdateProgress then does nothing.
        /// </summary>
        LessonProgress progress;
        TextBlock clock;
        /// <summary>
        /// Day the current tree was built for; a different name forces a full Layout.
        /// </summary>
        string dayName;

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);

        public void UpdateDay(CourseTable.Day day, CoursePrefs prefs, bool side)
        {
            // A new day can have different rows, so the tree is rebuilt rather than patched.
            if (dayName != day.DayName) { Layout(day, prefs, side); return; }
            if (clock != null && clock.Text != day.Time) clock.Text = day.Time;
            // Cleared before the row closures run, so it ends up pointing only at a bar whose
            // lesson is active in this pass.
            progress = null;
            foreach (var update in updateRows) update(day);
            UpdateProgress(day.Now);
        }

        public void UpdateProgress(TimeSpan now)
        {
            if (progress != null) progress.Update(now);
        }

        static SolidColorBrush Ink(string hex)
        {
            // Builds a new brush on every call from a six-digit hex string, such as "00864A".
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex));
        }

        /// <summary>
        /// Shared text style: centered vertically, with an ellipsis when text exceeds the width;
        /// bold means Medium weight, not Bold.
        /// </summary>
        static TextBlock Label(string text, double size, string color, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = ScreenFonts.Chinese,
                FontSize = size,
                Foreground = Ink(color),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = bold ? FontWeights.Medium : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
        }

        /// <summary>
        /// Refresh closures from the last Layout, run in order by UpdateDay and cleared at the
        /// start of each Layout.
        /// </summary>
        readonly List<Action<CourseTable.Day>> updateRows = new List<Action<CourseTable.Day>>();

        public CourseWindow(System.Windows.Forms.Screen screen)
        {
            Screen = screen;
            Title = "班级课表";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowActivated = false;
            ShowInTaskbar = false;
            Focusable = false;
            IsHitTestVisible = false;
            ResizeMode = ResizeMode.NoResize;
            UseLayoutRounding = true;
            FontFamily = ScreenFonts.Chinese;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // A 1×1 size keeps the window tiny until Layout sets real bounds.
            Width = Height = 1;
            // EnsureHandle creates the HWND before Show, so the extended styles apply before the
            // window is first displayed.
            Handle = new WindowInteropHelper(this).EnsureHandle();
            const int noActivate = 0x08000000;
            const int toolWindow = 0x80;
            const int transparent = 0x20;
            // Reads the extended style, ORs in the three named flags, masks off bit 0x40000 and
            // writes the result back; other existing bits are kept.
            SetWindowLong(Handle, -20, (GetWindowLong(Handle, -20) | transparent | toolWindow | noActivate) & ~0x40000);
        }

        public void Layout(CourseTable.Day day, CoursePrefs prefs, bool side)
        {
            progress = null;
            clock = null;
            dayName = day.DayName;
            updateRows.Clear();
            // Side mode stacks the header and lessons vertically; otherwise they run in one row.
            var schedule = new StackPanel { Orientation = side ? Orientation.Vertical : Orientation.Horizontal };
            var header = new StackPanel
            {
                Orientation = side ? Orientation.Vertical : Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = side ? new Thickness(9, 6, 9, 10) : new Thickness(9, 0, 11, 0),
            };
            var legend = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            legend.Children.Add(Label(day.DateLabel, 14, "555555"));
            // The occasion line wraps in the narrow side column but stays on one centered line in
            // the horizontal strip.
            if (!string.IsNullOrEmpty(day.Occasion))
            {
                var occasion = Label(day.Occasion, 12, "777777");
                if (side)
                {
                    occasion.TextWrapping = TextWrapping.Wrap;
                    occasion.TextTrimming = TextTrimming.None;
                }
                else occasion.TextAlignment = TextAlignment.Center;
                occasion.Margin = new Thickness(0, 2, 0, 0);
                legend.Children.Add(occasion);
            }
            header.Children.Add(legend);
            // The countdown block appears only when the day has lessons.
            if (day.Items.Count > 0)
            {
                var countdown = new StackPanel
                {
                    Width = side ? 164 : 100,
                    Height = 40,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = side ? new Thickness(0, 5, 0, 0) : new Thickness(12, 0, 0, 0),
                };
                var remaining = Label("", 13, "00864A", true);
                var next = Label("", 12, "555555");
                remaining.TextAlignment = next.TextAlignment = TextAlignment.Center;
                countdown.Children.Add(remaining);
                countdown.Children.Add(next);
                header.Children.Add(countdown);
                Action<CourseTable.Day> refreshCountdown = current =>
                {
                    CourseTable.Lesson active = current.Active, upcoming = current.Upcoming;
                    // Checks the active lesson first, then a non-vacant upcoming one, then the
                    // long-break case, and otherwise leaves the text empty. Minutes round up: with
                    // an end time of 10:40 and now at 10:31:20, 8.67 minutes show as 9, and any
                    // remainder under a minute shows as 1.
                    remaining.Text = active != null ? (active.IsExam ? "距结束 " : "下课还有 ") + Math.Ceiling((active.EndTime - current.Now).TotalMinutes) + " 分"
                        : upcoming != null && !upcoming.Vacant ? (upcoming.IsExam ? "距开考 " : "上课还有 ") + Math.Ceiling((upcoming.StartTime - current.Now).TotalMinutes) + " 分"
                        : current.LongBreak ? "课间休息" : "";
                    next.Text = upcoming != null ? (upcoming.IsExam ? "下场 " : "下节 ") + upcoming.Name : "";
                    next.Visibility = upcoming != null ? Visibility.Visible : Visibility.Collapsed;
                    // Without a next row, the center of remaining stays visually centered.
                    remaining.Margin = new Thickness(0, upcoming != null ? 1 : 10, 0, 0);
                };
                updateRows.Add(refreshCountdown);
                refreshCountdown(day);
            }
            if (prefs.Clock)
            {
                clock = Label(day.Time, 17, "333333", true);
                clock.FontFamily = ScreenFonts.Digits;
                clock.FontWeight = FontWeights.SemiBold;
                clock.Width = 51;
                clock.Margin = side ? new Thickness(0, 4, 0, 0) : new Thickness(15, 0, 0, 0);
                header.Children.Add(clock);
            }
            schedule.Children.Add(header);
            CourseTable.Lesson previous = null;
            foreach (var lesson in day.Items)
            {
                // Marks a break when this lesson starts at least BreakMinutes after the previous
                // one ends. The first lesson has no previous lesson, so it never gets a gap.
                var gap = previous != null && (lesson.StartTime - previous.EndTime).TotalMinutes >= day.BreakMinutes;
                previous = lesson;
                TextBlock teacher = null;
                var cell = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3) };
                var showTeacher = prefs.Teacher && lesson.Teacher.Length > 0;
                var periodLabel = Label(lesson.PeriodLabel, 11.5, "727A75");
                periodLabel.TextAlignment = TextAlignment.Center;
                periodLabel.Height = 18;
                // Each label is measured at unlimited size so its DesiredSize gives a natural
                // width before layout runs. For the name, that width is capped by MaxWidth.
                periodLabel.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                cell.Children.Add(periodLabel);
                var name = Label((lesson.Changed ? "调 · " : "") + lesson.Name, 16, "333333", true);
                name.TextAlignment = TextAlignment.Center;
                name.Height = 24;
                name.MaxWidth = side ? (showTeacher ? 96 : 151) : 130;
                name.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                var width = Math.Ceiling(name.DesiredSize.Width);
                if (showTeacher)
                {
                    teacher = Label(lesson.Teacher, 12, "666666");
                    teacher.MaxWidth = 53;
                    teacher.Margin = new Thickness(6, 0, 0, 0);
                    teacher.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                    // The extra 6 matches the teacher's left margin.
                    width += Math.Ceiling(teacher.DesiredSize.Width) + 6;
                    cell.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { name, teacher } });
                }
                else cell.Children.Add(name);
                // The column is as wide as the wider of the name line and the period label, plus
                // 22 of padding, and at least 72. A 40-wide name with a 30-wide label gives 62,
                // raised to 72; a 100-wide name gives 122.
                width = Math.Max(72, Math.Max(width, Math.Ceiling(periodLabel.DesiredSize.Width)) + 22);
                var separated = gap && lesson != day.Items[0];
                var bar = new LessonProgress(lesson, day.Now);
                var stack = new Grid { Children = { cell, bar } };
                // Only the horizontal strip draws a thin divider, placed 8 to the left of the
                // column. Side mode shows the break as extra top margin instead.
                if (separated && !side) stack.Children.Add(new Border { Background = Ink("D7DEDA"), Width = 1, Height = 17, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-8, 0, 0, 0) });
                // Starts at -1 so the first refresh always applies styling.
                int state = -1;
                void refresh(CourseTable.Day current)
                {
                    // Matches by lesson number, not by reference, so a freshly built Day still
                    // matches rows built from an earlier one.
                    var active = current.Active != null && current.Active.Number == lesson.Number;
                    // Set before the unchanged-state check, so progress is reassigned on every
                    // pass even when styling is skipped.
                    if (active) progress = bar;
                    // A row counts as passed when its number is below the active lesson, or below
                    // the next lesson if none is active. With neither, the bound is 0 and no row
                    // is passed. If lesson 3 is active, row 2 is passed and row 4 stays at 0.
                    var passed = !active && lesson.Number < ((current.Active ?? current.Next)?.Number ?? 0);
                    var disposition = active ? 1 : passed ? 2 : 0;
                    // Brushes and fonts are replaced only when the row's state changes.
                    if (disposition == state) return;
                    state = disposition;
                    name.FontSize = active ? 16 : 15;
                    name.FontWeight = active ? FontWeights.Medium : FontWeights.Normal;
                    name.Foreground = Ink(active ? "00864A" : passed ? "A3A3A3" : "333333");
                    periodLabel.Foreground = Ink(active ? "00864A" : passed ? "A3A3A3" : "727A75");
                    if (teacher != null) teacher.Foreground = Ink(passed ? "A3A3A3" : "666666");
                    bar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                }
                updateRows.Add(refresh);
                refresh(day);
                var column = new Border
                {
                    Child = stack,
                    Height = side ? 51.0 : 46,
                    Width = side ? Double.NaN : width,
                    Margin = side ? new Thickness(0, separated ? 12.0 : 0, 0, 0) : new Thickness(separated ? 15.0 : 0, 0, 0, 0)
                };
                schedule.Children.Add(column);
            }
            var board = new Border
            {
                Child = schedule,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 5, 6, 5),
                BorderThickness = new Thickness(1),
                BorderBrush = Ink("E2E2E2"),
                Background = Brushes.White
            };
            // The side column has a fixed width so the names wrap or trim inside it.
            if (side) board.Width = 212;
            board.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            var work = MonitorHelper.ToDipRect(this, Screen.WorkingArea);
            var size = board.DesiredSize;
            // The scale is the smaller of the preference and the largest factor that fits the
            // working area with 18 to spare. For a 900×60 board on a 1280-wide area, the fit
            // factor is 1262/900 ≈ 1.40, so a preference of 1.2 wins.
            var ratio = Math.Min(prefs.Scale, Math.Min((work.Width - 18) / size.Width, (work.Height - 18) / size.Height));
            // The +10 makes room for the holder's 5-unit margin on each side; in the example,
            // ceil(900×1.2)+10 = 1090.
            var w = Math.Ceiling(size.Width * ratio) + 10;
            var h = Math.Ceiling(size.Height * ratio) + 10;
            Width = w;
            Height = h;
            // The +5 and −5 cancel out the holder margin, so the visible board sits 8 from the
            // right edge in side mode and 6 below the top in strip mode.
            Left = side ? work.Right - w - 8 + 5 : work.Left + (work.Width - w) / 2;
            Top = side ? work.Top + (work.Height - h) / 2 : work.Top + 6 - 5;
            var holder = new Grid { Margin = new Thickness(5) };
            // The shadow sits on a separate white border behind the Viewbox, with the same corner
            // radius as the board.
            holder.Children.Add(new Border
            {
                CornerRadius = board.CornerRadius,
                Background = Brushes.White,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 6,
                    ShadowDepth = 1,
                    Direction = 270,
                    Opacity = 0.16
                }
            });
            // The Viewbox scales the board uniformly to fill the holder, which applies the ratio
            // computed above.
            holder.Children.Add(new Viewbox { Child = board, Stretch = Stretch.Uniform });
            // Only the first Layout applies the opacity preference; later rebuilds keep the
            // current opacity.
            if (Content == null) Opacity = prefs.Opacity;
            Content = holder;
            var transform = HwndSource.FromHwnd(Handle).CompositionTarget.TransformToDevice;
            // Converts the window corners from device-independent units to device pixels.
            Area = new Rect(transform.Transform(new Point(Left, Top)), transform.Transform(new Point(Left + Width, Top + Height)));
        }

        public void Reveal()
        {
            // SetWindowPos runs only when the window is first shown, with zero position and size
            // arguments.
            if (!IsVisible) { Show(); SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x13); }
        }

        public void Fade(bool value, double normal)
        {
            if (faded == value) return;
            faded = value;
            // The animation keeps its end value, 0.1 when faded or the given normal opacity
            // otherwise, and overrides the window's local Opacity.
            BeginAnimation(OpacityProperty, new DoubleAnimation(value ? 0.1 : normal, TimeSpan.FromMilliseconds(105)));
        }

        /// <summary>Thin lesson progress bar.</summary>
        sealed class LessonProgress : FrameworkElement
        {
            readonly CourseTable.Lesson lesson;
            double fraction, warning;
            /// <summary>
            /// progressGreen has the same color as the starting point of the warning blend in
            /// OnRender.
            /// </summary>
            readonly Brush progressGreen = Ink("07C160"), track = Ink("99DFB9");

            public LessonProgress(CourseTable.Lesson lesson, TimeSpan now)
            {
                this.lesson = lesson;
                Height = 3;
                Margin = new Thickness(5, 0, 5, 0);
                VerticalAlignment = VerticalAlignment.Bottom;
                Update(now);
            }

            public void Update(TimeSpan now)
            {
                // Elapsed fraction of the lesson; repaints only when it changes.
                var value = 1 - lesson.Remaining(now);
                if (value == fraction) return;
                fraction = value;
                // Warning is 0 while 5 or more minutes remain and rises linearly to 1 at the end.
                // With 2 minutes left it is 1 − 2/5 = 0.6.
                warning = 1 - Math.Min(1, Math.Max(0, (lesson.EndTime - now).TotalMinutes / 5));
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext dc)
            {
                // The full-width track is drawn first, and the elapsed part is painted over it
                // from the left.
                dc.DrawRoundedRectangle(track, null, new Rect(RenderSize), 1.5, 1.5);
                if (fraction <= 0) return;
                // Each channel blends from (7,193,96) toward (222,46,22) by the warning value; at
                // 0.6 this gives (136,105,52).
                var color = warning == 0 ? progressGreen
                    : new SolidColorBrush(Color.FromRgb((byte)Math.Round(7 + (222 - 7) * warning),
                        (byte)Math.Round(193 - (193 - 46) * warning), (byte)Math.Round(96 - (96 - 22) * warning)));
                dc.DrawRoundedRectangle(color, null, new Rect(0, 0, ActualWidth * fraction, ActualHeight), 1.5, 1.5);
            }
        }
    }
}
