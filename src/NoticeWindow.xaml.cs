/*
 * Runs one notice window. The constructor reads the Notice into local state: raw text, exam flag,
 * photos, banner mode and theme colours. It also wires keyboard, mouse, feed and picture events,
 * and Loaded then runs Fit, RenderLayout and the 200 ms Tick loop. Fit sizes and places the window
 * on its screen and picks the Sheet's logical size, which the Fill Viewbox stretches to the
 * window; countdown notices branch into LayoutTimer instead of the text layout. PaintTimer draws
 * the countdown from Notice.CountdownEndAt and TimerPausedAt, and is called from Tick, from every
 * rendered frame while motion is on, and after pause toggles. It raises the end callback and the
 * exam chimes through the Notice's Chimed set.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ScreenNotice;

public partial class NoticeWindow : Window, INoticeDisplay
{
        /// <summary>
        /// Brushes shared by the digits, the pause label and the pause button; Tint animates their
        /// Color in place, so each must stay one mutable instance.
        /// </summary>
        private readonly System.Windows.Media.SolidColorBrush timerInk = new(Colors.White);
        private readonly System.Windows.Media.SolidColorBrush timerButton =
            new(System.Windows.Media.Color.FromArgb(51, 255, 159, 10));
        private readonly System.Windows.Media.SolidColorBrush timerLabel =
            new(System.Windows.Media.Color.FromRgb(255, 159, 10));
        /// <summary>
        /// Last painted whole second; -1 forces the next PaintTimer to rewrite the text, and 0
        /// means the countdown has reached zero, which stops per-frame painting in TimerFrame.
        /// </summary>
        private long lastTimerSecond = -1;
        private bool resizingTimer;
        /// <summary>
        /// Unix milliseconds after which PaintTimer hides the cursor; each mouse move or press
        /// pushes it 3 s ahead.
        /// </summary>
        private long hideCursorAt;
        private bool lastTimerPause;
        /// <summary>
        /// TimerPausedAt value the ring was last drawn for, so a paused timer draws its ring once
        /// instead of on every frame.
        /// </summary>
        private long lastPaintedPause;
        /// <summary>
        /// Lowest chime stage reached so far. It starts at 16, the highest stage, so it can only
        /// drop and each stage is acted on once per window.
        /// </summary>
        private int lastStage = 16;
        private readonly System.Windows.Forms.Screen screen;
        private readonly string raw;
        private readonly bool exam;
        private readonly bool banner;
        private bool mini;
        private bool closing;
        private long toolsUntil;
        /// <summary>
        /// Width and height available to BodyText, set by RenderLayout and read by Paginate,
        /// PaintText and the text canvas.
        /// </summary>
        private double bodyW;
        private double bodyH;
        /// <summary>
        /// Space kept free for a photo caption beside (Right) or under (Bottom) the photos;
        /// ShowPhotos pulls the media back by this amount.
        /// </summary>
        private Thickness captionSpace;
        private Brush accent;
        /// <summary>
        /// True while a banner is expanded for annotating; it overrides Small so Fit sizes the
        /// window to the full screen.
        /// </summary>
        private bool expandedText;
        private int captionIndex;
        /// <summary>
        /// Gives each timer button a press effect: it shrinks to 94% in 85 ms and springs back with
        /// a slight overshoot in 290 ms. It also starts per-frame timer painting once the window is
        /// loaded. Every handler added here is detached again on Closed.
        /// </summary>
        private void PrepareTimer()
        {
        TimerPause.Background = timerButton;
        TimerPause.Foreground = timerLabel;
        foreach (Button button in new[] { TimerPause, TimerCancel, TimerConfirm, TimerBack })
        {
                ScaleTransform scale = new();
                button.RenderTransform = scale;
                button.RenderTransformOrigin = new System.Windows.Point(.5, .5);
                DependencyPropertyDescriptor descriptor =
                        DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(Button));
                EventHandler press = (_, _) =>
                {
                        bool pressed = button.IsPressed;
                        double factor = pressed ? .94 : 1;
                        DoubleAnimation animate = Tween(scale.ScaleX, factor, pressed ? 85 : 290);
                        if (!pressed)
                                animate.EasingFunction = new BackEase
                                {
                                        Amplitude = .63,
                                        EasingMode = EasingMode.EaseOut,
                                };
                        // The final scale is set as the base value first; the animation uses
                        // FillBehavior.Stop, so when it ends the button rests at this value.
                        scale.ScaleX = scale.ScaleY = factor;
                        if (Motion)
                        {
                                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animate);
                                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animate);
                        }
                };
                Loaded += (_, _) => descriptor.AddValueChanged(button, press);
                Closed += (_, _) => descriptor.RemoveValueChanged(button, press);
        }
        PreviewMouseMove += (_, _) => RevealTimerCursor();
        PreviewMouseDown += (_, _) => RevealTimerCursor();
        Loaded += (_, _) =>
        {
                RevealTimerCursor();
                CompositionTarget.Rendering += TimerFrame;
        };
        Closed += (_, _) => CompositionTarget.Rendering -= TimerFrame;
        }
        /// <summary>
        /// Pushes the cursor hide time 3 s ahead and brings the cursor back if PaintTimer had
        /// hidden it.
        /// </summary>
        private void RevealTimerCursor()
        {
        hideCursorAt = Now + 3000;
        if (ForceCursor)
        {
                ForceCursor = false;
                Cursor = null;
        }
        }
        /// <summary>
        /// Runs on every rendered frame so the ring sweeps smoothly between the 200 ms ticks; it is
        /// skipped while paused or after zero, when the Tick call alone is enough.
        /// </summary>
        private void TimerFrame(object _, EventArgs __)
        {
        if (Motion && !closing && Notice.TimerPausedAt == 0 && lastTimerSecond != 0)
                PaintTimer(Now);
        }
        /// <summary>
        /// Ease-out tween that stops holding its value when done, so callers set the final value on
        /// the property themselves.
        /// </summary>
        private static DoubleAnimation Tween(double from, double to, int ms) =>
        new(from, to, TimeSpan.FromMilliseconds(ms))
        {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop,
        };
        /// <summary>
        /// Sets the brush to the target at once and, with motion on, plays a 320 ms fade from the
        /// old colour. It returns early when the brush is already at the target with no fade
        /// running, so repeated paints do not restart the fade.
        /// </summary>
        private void Tint(SolidColorBrush brush, System.Windows.Media.Color target)
        {
        if (brush.Color == target && !brush.HasAnimatedProperties) return;
        System.Windows.Media.Color from = brush.Color;
        brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
        brush.Color = target;
        if (Motion)
                brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(
                        from, target, TimeSpan.FromMilliseconds(320)) { FillBehavior = FillBehavior.Stop });
        }
        private void SetDigits(string text)
        {
        // Eight characters means an hh:mm:ss reading, which gets the smaller font so it fits
        // inside the ring.
        TimerDigits.FontSize = text.Length == 8 ? 122 : 154;
        TimerDigits.Foreground = timerInk;
        TimerDigits.Text = text;
        }
        /// <summary>
        /// Toggles between full screen and a small corner timer. Without motion it just flips mini
        /// and refits. With motion it animates Sheet's scale and offset instead. When growing, the
        /// window is first refitted to full size and the animation runs from the small rectangle
        /// back to identity. When shrinking, it runs from identity to the small rectangle, and only
        /// on completion are mini set and the window refitted. resizingTimer blocks a second toggle
        /// until the animation completes.
        /// </summary>
        private void SwitchTimerSize()
        {
        if (resizingTimer || closing) return;
        if (!Motion)
        {
                mini = !mini;
                Fit();
                return;
        }
        resizingTimer = true;
        bool shrink = !mini;
        double fromWidth = Width;
        double fromHeight = Height;
        double fromLeft = Left;
        double fromTop = Top;
        if (!shrink)
        {
                mini = false;
                Fit();
        }
        // Target corner rectangle: at most 450 DIPs tall (24 less than the working area on short
        // screens), with the 828:1054 face ratio, 16 from the right edge and 12 from the top.
        Rect work = MonitorHelper.ToDipRect(this, screen.WorkingArea);
        double toHeight = shrink ? Math.Min(work.Height - 24, 450) : fromHeight;
        double toWidth = shrink ? toHeight * 828 / 1054 : fromWidth;
        double toLeft = shrink ? work.Right - toWidth - 16 : fromLeft;
        double toTop = shrink ? work.Top + 12 : fromTop;
        ScaleTransform scale = new();
        TranslateTransform move = new();
        TransformGroup group = new();
        group.Children.Add(scale);
        group.Children.Add(move);
        Sheet.RenderTransform = group;
        // Builds a 285 ms tween between the full-size value and the small-size value, in whichever
        // direction this switch runs.
        DoubleAnimation DoubleFrom(double full, double small) => Tween(
                shrink ? full : small, shrink ? small : full, 285);
        // Offsets are worked out in window DIPs and multiplied by Sheet.Height/Height (or
        // Sheet.Width/Width) to turn them into Sheet units, because the transform applies inside
        // the Viewbox.
        DoubleAnimation up = DoubleFrom(0, (toTop - Top) * Sheet.Height / Height);
        up.Completed += (_, _) =>
        {
                Sheet.RenderTransform = Transform.Identity;
                resizingTimer = false;
                if (shrink && !closing && IsLoaded)
                {
                        mini = true;
                        Fit();
                }
        };
        // The scale is uniform so the face keeps its shape; the X offset adds half the gap between
        // the target width and the scaled width, which centres the face in the target rectangle.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, DoubleFrom(1, toHeight / Height));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, DoubleFrom(1, toHeight / Height));
        move.BeginAnimation(TranslateTransform.XProperty,
                DoubleFrom(0, (toLeft - Left + (toWidth - Width * toHeight / Height) / 2)
                        * Sheet.Width / Width));
        move.BeginAnimation(TranslateTransform.YProperty, up);
        }
        private bool IsTimer => Notice.Type == "countdown";
        /// <summary>
        /// Switches the sheet to the black countdown face and places its parts. A full-screen sheet
        /// at least 1.21 times as wide as tall uses the 1100×914 bounds, with the face moved 136
        /// right and 100 up and the buttons spread outward; otherwise the 828×1054 portrait layout
        /// is used.
        /// </summary>
        private void LayoutTimer()
        {
        ContentGrid.Visibility = Visibility.Collapsed;
        TimerView.Visibility = Visibility.Visible;
        Sheet.Background = Brushes.Black;
        bool expanded = !mini && Sheet.Width >= Sheet.Height * 1.21;
        TimerBounds.Width = expanded ? 1100 : 828;
        TimerBounds.Height = expanded ? 914 : 1054;
        Canvas.SetLeft(TimerFace, expanded ? 136 : 0);
        Canvas.SetTop(TimerFace, expanded ? -100 : 0);
        Canvas.SetTop(TimerHeading, expanded ? 103 : 64);
        Canvas.SetTop(TimerBack, expanded ? 123 : 82);
        Canvas.SetLeft(TimerConfirm, expanded ? -88 : 32);
        Canvas.SetLeft(TimerCancel, expanded ? -88 : 32);
        Canvas.SetLeft(TimerPause, expanded ? 748 : 628);
        Canvas.SetTop(TimerConfirm, expanded ? 804 : 828);
        Canvas.SetTop(TimerCancel, expanded ? 804 : 828);
        Canvas.SetTop(TimerPause, expanded ? 804 : 828);
        TimerArrow.RenderTransform = new RotateTransform(mini ? 180 : 0);
        AutomationProperties.SetName(TimerBack, mini ? "展开倒计时" : "收起倒计时");
        int seconds = Notice.CountdownSeconds;
        // Joins the hour, minute and second parts and trims the spaces left by empty ones; 5400
        // seconds gives an hour part of 1, a minute part of 30 and no seconds part.
        string duration = string.Join(" ",
                seconds >= 3600 ? seconds / 3600 + " 小时" : "",
                seconds % 3600 >= 60 ? seconds % 3600 / 60 + " 分钟" : "",
                seconds % 60 > 0 ? seconds % 60 + " 秒" : "").Trim();
        // Exam labels drop the leading exam word and any spaces or middle dots after it. A blank
        // label, or the default countdown label, shows just the duration.
        string label = exam ? raw.Substring("考试".Length).TrimStart(' ', '·') : raw;
        TimerTitle.Text = string.IsNullOrWhiteSpace(label) || label == "倒计时" ? duration : label + " · " + duration;
        TimerTitle.FontSize = TimerTitle.Text.Length > 16 ? 26 : 33;
        // Reset so PaintTimer rewrites the text for the new layout even within the same second.
        lastTimerSecond = -1;
        PaintTimer(Now);
        }
        /// <summary>
        /// Resuming moves CountdownEndAt later by the time spent paused: paused at 10 000 and
        /// resumed at 16 000, the end moves 6 000 ms later. Pausing is refused once the end has
        /// passed.
        /// </summary>
        private void ToggleTimer(object sender, RoutedEventArgs args)
        {
        long now = Now;
        if (Notice.TimerPausedAt > 0)
        {
                Notice.CountdownEndAt += now - Notice.TimerPausedAt;
                Notice.TimerPausedAt = 0;
        }
        else
        {
                if (now >= Notice.CountdownEndAt) return;
                Notice.TimerPausedAt = now;
        }
        PaintTimer(now);
        }
        /// <summary>
        /// Paints the countdown for the given time. Text, colours and button labels are rewritten
        /// only when the shown second or the paused state changes. The ring is redrawn on each call
        /// except repeated calls during the same pause. Last, the stage thresholds are checked for
        /// chimes and the end event.
        /// </summary>
        private void PaintTimer(long now)
        {
        if (now >= hideCursorAt && !ForceCursor)
        {
                Cursor = Cursors.None;
                ForceCursor = true;
        }
        bool paused = Notice.TimerPausedAt > 0;
        // While paused, the time is frozen at the pause moment; negative remainders clamp to 0.
        long remaining = Math.Max(0, Notice.CountdownEndAt - (paused ? Notice.TimerPausedAt : now));
        // Rounds up to whole seconds so 00:00 appears only at the very end. For example, 61 001 ms
        // shows as 62 s, which reads 01:02, and 3 725 s reads 01:02:05.
        long rounded = (remaining + 999) / 1000;
        if (rounded != lastTimerSecond || paused != lastTimerPause)
        {
                lastTimerSecond = rounded;
                lastTimerPause = paused;
                string text = (rounded >= 3600 ? $"{rounded / 3600:00}:" : "") +
                        $"{rounded / 60 % 60:00}:{rounded % 60:00}";
                SetDigits(text);
                // Only exam countdowns change colour: white above 5 minutes, orange from 5 minutes
                // down, and red in the last minute.
                Tint(timerInk, !exam || rounded > 300 ? Colors.White :
                        rounded <= 60 ? System.Windows.Media.Color.FromRgb(255, 105, 97) :
                        System.Windows.Media.Color.FromRgb(255, 159, 10));
                AutomationProperties.SetName(TimerDigits, text);
                DateTimeOffset end = DateTimeOffset.FromUnixTimeMilliseconds(Notice.CountdownEndAt)
                        .ToLocalTime();
                // The end time is read from the local clock with a morning or afternoon prefix and
                // a 12-hour h:mm. It is replaced by the finished or paused text when those apply.
                string status = remaining == 0 ? exam ? "考试结束" : "时间到" :
                        paused ? "已暂停" : (end.Hour < 12 ? "上午 " : "下午 ") +
                        end.ToString("h:mm", CultureInfo.InvariantCulture);
                // The block is cleared and rebuilt only when the status actually changes, because
                // Append adds inlines to what is there.
                if (TimerEnd.Text != status)
                {
                        TimerEnd.Inlines.Clear();
                        ScreenFonts.Append(TimerEnd, status, false);
                }
                TimerCancel.Content = remaining == 0 ? "关闭" : "取消";
                TimerPause.Content = paused ? "继续" : "暂停";
                Tint(timerLabel, paused ? System.Windows.Media.Color.FromRgb(50, 215, 75) :
                        System.Windows.Media.Color.FromRgb(255, 159, 10));
                Tint(timerButton, paused ? System.Windows.Media.Color.FromArgb(51, 50, 215, 75) :
                        System.Windows.Media.Color.FromArgb(51, 255, 159, 10));
                TimerPause.Visibility = Visible(remaining > 0);
        }
        // A paused timer whose ring is already drawn for this pause has nothing new to draw.
        if (paused && TimerRing.Data != null && lastPaintedPause == Notice.TimerPausedAt) return;
        lastPaintedPause = Notice.TimerPausedAt;
        // Share of the full duration still left, capped at 1, with a zero duration treated as 1
        // second.
        double fraction = Math.Min(1, remaining / (Math.Max(1, Notice.CountdownSeconds) * 1000.0));
        StreamGeometry sweep = new();
        // A single arc cannot start and end at the same point, so a full or finished countdown
        // uses a whole circle centred at (414, 556) with radius 312.
        if (remaining == 0 || fraction >= 1)
                TimerRing.Data = new EllipseGeometry(new System.Windows.Point(414, 556), 312, 312);
        else
        {
                if (fraction > 0)
                        using (StreamGeometryContext drawing = sweep.Open())
                        {
                                // Starts at the top of the circle (556 − 312 = 244) and sweeps
                                // clockwise by fraction × 360°. The large-arc flag is needed past
                                // half; a fraction of 0.75 ends at the left point (102, 556).
                                drawing.BeginFigure(new System.Windows.Point(414, 244), false, false);
                                double angle = Math.PI * 2 * fraction;
                                drawing.ArcTo(new System.Windows.Point(414 + 312 * Math.Sin(angle),
                                        556 - 312 * Math.Cos(angle)), new System.Windows.Size(312, 312), 0,
                                        fraction > .5, SweepDirection.Clockwise, true, false);
                        }
                sweep.Freeze();
                TimerRing.Data = sweep;
        }
        // Stages are 0 at the end, 5 at five minutes or less, 15 at fifteen minutes or less, and
        // 16 before that. A 20-minute exam chimes at 15:00 and at 5:00 left. A 10-minute exam
        // starts in stage 15, but its 600 s is not above 900 s, so only the 5-minute chime plays.
        int stage = remaining == 0 ? 0 : remaining <= 300000 ? 5 : remaining <= 900000 ? 15 : 16;
        if (stage < lastStage)
        {
                lastStage = stage;
                if (stage == 0 && Motion)
                        TimerRing.BeginAnimation(UIElement.OpacityProperty,
                                new DoubleAnimation(1, .35, TimeSpan.FromSeconds(1.25))
                                {
                                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
                                        AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                                });
                if (stage == 0)
                {
                        // Chimed.Add returns false for a stage already recorded on this Notice, so
                        // the end event and each chime fire at most once.
                        if (Notice.Chimed.Add(0)) Notice.TimerEnded?.Invoke();
                }
                else if (exam && Notice.CountdownSeconds > stage * 60 &&
                        !Notice.QuietSuppressed && Notice.Chimed.Add(stage)) Chime.Play(100);
        }
        }
        public NoticeWindow(Notice notice, int queued, System.Windows.Forms.Screen? target = null, string theme = "campus")
    {
        InitializeComponent();
        FontFamily = ScreenFonts.Chinese;
        BodyText.FontWeight = FontWeights.Medium;
        Notice = notice;
        page = notice.PageIndex;
        screen = target ?? System.Windows.Forms.Screen.PrimaryScreen;
        // Raw text prefers DingTalkText, then Text, then empty, so later code never sees null.
        raw = !string.IsNullOrEmpty(notice.DingTalkText) ? notice.DingTalkText : notice.Text ?? "";
        // An exam countdown is one whose label is the exam word alone or that word followed by " ·
        // ".
        exam = notice.Type == "countdown" && (raw == "考试" || raw.StartsWith("考试 · "));
        if (notice.Images is not null) photos.AddRange(notice.Images);
        // The single Image is used only when the Images list gave nothing.
        if (photos.Count == 0 && notice.Image is not null) photos.Add(notice.Image);
        if (photos.Count > 0)
        {
                GroupPhotos();
                // The page count reported back on the Notice is the number of photo groups, not
                // the number of photos.
                notice.PageCount = spreads.Count;
        }
        // Banner mode applies only to non-urgent notices that ask for the banner style; any photo
        // or countdown forces the full layout.
        banner = !notice.Urgent && photos.Count == 0 && !IsTimer && notice.Style == "banner";
        // A banner opens without taking focus from the window the user is in.
        ShowActivated = !banner;
        theme = notice.Theme ?? theme;
        // Night, board and alert themes get dark sheets with light text; any other theme name
        // falls back to the white sheet.
        bool dark = theme is "night" or "board" or "alert";
        Sheet.Background = Ink(theme == "night" ? "262626" : theme == "board" ? "213D33" :
                theme == "alert" ? "821C2B" : "FFFFFF");
        Foreground = Ink(theme == "alert" ? "FFFFFF" : dark ? "F7F7F7" : "191919");
        accent = Ink(theme == "alert" ? "FFD984" : dark ? "8EF3B7" : "00864A");
        TeacherSignature.Text = notice.Signature;
        PhotoIndex.Foreground = Ink("191919");
        VideoControls.SetValue(TextElement.ForegroundProperty, Ink("191919"));
        AlbumPicker.SetValue(TextElement.ForegroundProperty, Ink("191919"));
        // Required confirmation hides the close button; countdowns use their own cancel button
        // instead.
        Dismiss.Visibility = Visible(!notice.RequireConfirm && !IsTimer);
        TimerCancel.Visibility = Visible(IsTimer && !notice.RequireConfirm);
        if (IsVideo) Dismiss.Background = Ink("353535");
        else if (dark)
        {
                Dismiss.Background = Brushes.White;
                Dismiss.Foreground = Ink(theme == "alert" ? "81182A" : "174537");
        }
        ConfirmNotice.Background = Ink("07C160");
        ConfirmNotice.Visibility = Visible(notice.RequireConfirm && !IsTimer);
        TimerConfirm.Visibility = Visible(notice.RequireConfirm && IsTimer);
        if (IsTimer) PrepareTimer();
        // Page Down and Page Up turn text pages only while no pointer, finger or pen gesture is in
        // progress. Escape closes unless confirmation is required or a picker overlay is open.
        PreviewKeyDown += (_, key) =>
        {
                if (TextNotice && Count > 1 && pointer == Pointer.None && fingers.Count == 0 &&
                    key.Key is Key.Next or Key.Prior)
                {
                        key.Handled = true;
                        Turn(key.Key == Key.Next ? 1 : -1);
                }
                if (key.Key == Key.Escape && !Notice.RequireConfirm && NumberPicker.Visibility != Visibility.Visible &&
                    AlbumPicker.Visibility != Visibility.Visible)
                {
                        key.Handled = true;
                        Finish();
                }
        };
        // Fit runs when the window handle exists and again on Loaded, before RenderLayout measures
        // text against Sheet's size.
        SourceInitialized += (_, _) => Fit();
        Loaded += (_, _) => { Fit(); RenderLayout(); Tick(); timer.Start();
                if (SystemParameters.ClientAreaAnimation)
                        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(230))); };
        timer.Tick += (_, _) => Tick();
        Closed += (_, _) => timer.Stop();
        if (notice.Pictures is not null)
        {
                notice.Pictures.Changed += ImageArrived;
                Closed += (_, _) => notice.Pictures.Changed -= ImageArrived;
        }
        if (notice.Feed is not null)
        {
                notice.Feed.Changed += OnPart;
                Closed += (_, _) => notice.Feed.Changed -= OnPart;
        }
        PreviewMouseMove += (_, move) => { if (photos.Count == 0) Interact(); };
        PreviewMouseWheel += (_, wheel) =>
        {
                if (photos.Count == 0 && Count > 1 && PhotoBar.Visibility != Visibility.Visible)
                {
                        Turn(wheel.Delta < 0 ? 1 : -1);
                        wheel.Handled = true;
                }
        };
        PreviewTouchDown += (_, _) => { if (photos.Count == 0) Interact(); };
        if (SupportsInk) InstallPhotoTools();
    }
        /// <summary>
        /// Drives Tick every 200 ms while the window is open.
        /// </summary>
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    public Notice Notice { get; }
    public bool UserConfirmed { get; private set; }
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private bool TextNotice => Notice.Type == "text" && photos.Count == 0;
    private bool IsVideo => Notice.Type == "video";
    private bool SupportsInk => photos.Count > 0 || TextNotice || IsVideo;
    private bool Small => !expandedText && (mini || banner);
    private bool Album => photos.Count > 0 && Notice.QuestionNumbers is null;
    /// <summary>
    /// Albums page by photo; other notices page by text pages or photo groups, whichever is more,
    /// and never fewer than 1.
    /// </summary>
    private int Count => Album ? photos.Count : Math.Max(1, Math.Max(pages.Count, spreads.Count));
    /// <summary>
    /// Wraps in both directions and mirrors the value into Notice.PageIndex; with Count 5, setting
    /// -1 gives 4 and setting 5 gives 0.
    /// </summary>
    private int Page
    {
        get => page % Count;
        set => Notice.PageIndex = page = (value + Count) % Count;
    }
    /// <summary>
    /// Parses a six-digit RGB hex string into a new brush.
    /// </summary>
    private static Brush Ink(string hex) =>
        new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#" + hex));
    private static Visibility Visible(bool show) => show ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Sizes and places the window on its screen, then gives Sheet a logical size with the same
        /// aspect ratio, so the Fill Viewbox scales it without distortion. Full-size windows cover
        /// the screen bounds, while small ones use the working area. For a 1920-wide working area,
        /// the banner strip becomes 1680×260.4 with a 300-high Sheet about 1935 wide. A full
        /// 1920×1080 screen gives a 1920×1080 Sheet.
        /// </summary>
        private void Fit()
        {
        bool strip = banner && !expandedText;
        Rect area = MonitorHelper.ToDipRect(this, Small ? screen.WorkingArea : screen.Bounds);
        double width = area.Width, height = area.Height;
        if (strip)
        {
                width = Math.Min(width - 24, 1680);
                height = width * .155;
        }
        else if (mini && IsTimer)
        {
                height = Math.Min(height - 24, 450);
                width = height * 828 / 1054;
        }
        else if (Small)
        {
                width = Math.Min(width - 32, mini ? 440 : 560);
                height = width * (mini ? .48 : .63);
        }
        Width = width;
        Height = height;
        // Small windows sit 16 from the right and 12 from the top; full windows and the banner
        // strip are centred horizontally.
        Left = area.Left + (Small && !strip ? area.Width - width - 16 : (area.Width - width) / 2);
        Top = area.Top + (Small ? 12 : 0);
        // Full-size sheets are at least 1080 units tall, so on a portrait 1080×1920 screen the
        // Sheet becomes 1080×1920 rather than shrinking its content.
        Sheet.Height = strip ? 300 : mini ? 480 : Math.Max(1080, 1080 * height / width);
        Sheet.Width = Sheet.Height * width / height;
        Sheet.CornerRadius = new CornerRadius(Small ? 14 : 0);
        double right = strip ? 24 : IsVideo ? 32 : Small ? 36 : 64;
        double bottom = strip ? 18 : IsVideo ? 28 : Small ? 26 : 38;
        Dismiss.Margin = new Thickness(0, 0, right, bottom);
        if (IsTimer)
        {
                LayoutTimer();
                return;
        }
        // Room kept on the right for the close button whenever it is shown.
        double reserve = Notice.RequireConfirm ? 0 : Dismiss.Width + 18;
        if (IsVideo)
        {
                VideoControls.Margin = new Thickness(32, 0, 32 + reserve, 24);
                Header.Visibility = Visibility.Collapsed;
                ContentGrid.Margin = Stage.Margin = new Thickness(0);
                return;
        }
        TeacherSignature.MaxWidth = Sheet.Width * .52;
        Footer.Margin = new Thickness(0, 0, strip ? 0 : reserve, 0);
        ContentGrid.Margin = strip ? new Thickness(35, 12, 35 + reserve, 14) :
                Small ? new Thickness(36, 24, 36, 26) : new Thickness(64, 36, 64, 38);
        Stage.Margin = new Thickness(0, strip ? 3 : 16, 0, strip ? 3 : 16);
        // The strip banner shows its header only to hold a signature.
        Header.Visibility = Visible(!strip || TeacherSignature.Visibility == Visibility.Visible);
        Mini.Visibility = Visible(exam);
        Mini.Content = mini ? "展开" : "悬浮";
        }
    /// <summary>
    /// Explicit interface members that forward to the Window's own Closed, Show and Close.
    /// </summary>
    event EventHandler INoticeDisplay.Closed { add => Closed += value; remove => Closed -= value; }
    void INoticeDisplay.Show() => Show();
    void INoticeDisplay.Close() => Close();
}
