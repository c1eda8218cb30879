/*
 * Shows one notice as a topmost banner on a chosen screen, falling back to the primary one. The
 * constructor fills the text and signature, optionally starts a 250 ms countdown timer, and swaps
 * the close button for a confirm button when needed. It also hooks placement and a fade-and-slide
 * entrance to window events. Each tick recomputes the time left from the end timestamp, and at
 * expiry the timer stops and a chime plays unless the notice is quiet-suppressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ScreenNotice
{
    /// <summary>非全屏轻量横幅：停靠在屏幕顶部居中显示。适合普通信息/提醒类消息。</summary>
    public partial class BannerWindow : Window, INoticeDisplay
    {
        public Notice Notice { get; }
        /// <summary>
        /// Set only by the confirm button, so closing any other way leaves it false.
        /// </summary>
        public bool UserConfirmed { get; private set; }

        private readonly System.Windows.Forms.Screen _screen;
        private readonly DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Makes sure the expiry handling and the chime run at most once.
        /// </summary>
        private bool _countdownDone;

        public BannerWindow(Notice notice, int pending, System.Windows.Forms.Screen? screen = null)
        {
            InitializeComponent();
            // 横幅是屏幕通知的“常驻样式”：和全屏警报使用同一套字体路径。
            // 这里不能再单独继承 Window/应用默认字体，否则最容易出现英文混排竖线假阴影。
            FontFamily = ScreenFonts.Chinese;
            BodyText.FontWeight = FontWeights.Medium;
            CountdownText.FontWeight = FontWeights.SemiBold;
            Notice = notice;
            _screen = screen ?? System.Windows.Forms.Screen.PrimaryScreen;

            // Longer text gets a smaller font: 61 characters gives 22 and 60 gives 28, while null
            // text counts as empty.
            BodyText.FontSize = (notice.Text ?? "").Length > 60 ? 22 : 28;
            DingTalkFaces.Render(BodyText, notice);
            TeacherSignature.Text = notice.Signature;

            // UpdateCountdown compares CountdownEndAt against UTC Unix milliseconds, and a zero or
            // negative value turns the countdown off.
            if (notice.Type == "countdown" && notice.CountdownEndAt > 0)
            {
                CountdownText.Visibility = Visibility.Visible;
                UpdateCountdown();
                _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _countdownTimer.Tick += (_, _) => UpdateCountdown();
                _countdownTimer.Start();
            }

            if (notice.RequireConfirm)
            {
                ConfirmButton.Visibility = Visibility.Visible;
                CloseButton.Visibility = Visibility.Collapsed;
            }

            // Placement runs before the first display and again on Loaded, just before the
            // entrance animation.
            SourceInitialized += (_, _) => PlaceOnScreen();
            Loaded += (_, _) =>
            {
                PlaceOnScreen();
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
                Slide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                    new DoubleAnimation(-28, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
            };
            // Stops further ticks from updating a closed window.
            Closed += (_, _) => _countdownTimer?.Stop();
        }

        private void UpdateCountdown()
        {
            long left = Notice.CountdownEndAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (left <= 0)
            {
                CountdownText.Text = "时间到";
                CountdownText.Foreground = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71));
                if (!_countdownDone)
                {
                    _countdownDone = true;
                    _countdownTimer?.Stop();
                    if (!Notice.QuietSuppressed) Chime.Play(100); // 横幅模式的倒计时提示音
                }
                return;
            }
            // Adding 999 rounds up to whole seconds, so 1500 ms left shows 00:02 and 1 ms shows
            // 00:01, and 00:00 never appears before the expiry text; an hour or more adds an hours
            // field.
            var ts = TimeSpan.FromMilliseconds(left + 999);
            CountdownText.Text = ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}"
                : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        }

        private void PlaceOnScreen()
        {
            var wa = MonitorHelper.ToDipRect(this, _screen.WorkingArea);
            // The width is the working area minus 64, clamped to 520–1160, so a 1920-wide area
            // gives 1160 centred at Left 380.
            Width = Math.Min(1160, Math.Max(520, wa.Width - 64));
            Left = wa.Left + (wa.Width - Width) / 2;
            Top = wa.Top + 6;
        }

        private void OnConfirmClick(object sender, RoutedEventArgs e) { UserConfirmed = true; Close(); }
        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
