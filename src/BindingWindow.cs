/*
 * Shows a topmost confirmation card for a binding request, or through Inspect an inspection
 * request, that lapses at a fixed deadline. A 250 ms timer polls the deadline, and once it passes
 * Expire hides the decision buttons, rewrites the text and raises RequestExpired. Accepted becomes
 * true only through the accept click, so callers read it after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ScreenNotice;

internal partial class BindingWindow : Window {
  readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
  readonly DateTimeOffset deadline;
  internal bool Accepted { get; private set; }
  /// <summary>
  /// Evaluated against the current UTC time on every read, so it turns true without any event
  /// firing.
  /// </summary>
  internal bool Expired => DateTimeOffset.UtcNow >= deadline;
  internal event Action RequestExpired;
  internal BindingWindow(string applicant, DateTimeOffset expires) {
    InitializeComponent();
    FontFamily = ScreenFonts.Chinese;
    deadline = expires;
    Applicant.Text = applicant.StartsWith("钉钉用户 ", StringComparison.Ordinal)
      ? "钉钉用户 · " + applicant.Substring("钉钉用户 ".Length)
      : "网页账号 · " + applicant;
    Hint.Text = "绑定后，对方可向这台电脑发送通知";
    timer.Tick += delegate { if (Expired) Expire(); };
    // A deadline already past when the window loads expires it immediately, and the timer is never
    // started.
    Loaded += delegate {
      if (Expired) Expire();
      else timer.Start();
    };
    Closed += delegate { timer.Stop(); };
    // Marking Escape handled stops it routing further; closing this way leaves Accepted false.
    PreviewKeyDown += delegate(object s, KeyEventArgs e) {
      if (e.Key != Key.Escape) return;
      e.Handled = true;
      Close();
    };
  }
  void AcceptClick(object sender, RoutedEventArgs e) {
    // Re-checks the deadline because the timer may not have ticked yet: a click 100 ms after the
    // deadline still gives false.
    Accepted = DateTimeOffset.UtcNow < deadline;
    Close();
  }
  void RejectClick(object sender, RoutedEventArgs e) => Close();
  void Expire() {
    timer.Stop();
    Accept.IsEnabled = false;
    Decisions.Visibility = Visibility.Collapsed;
    CloseRequest.Focus();
    Question.Text = "请求已过期";
    Hint.Text = "未授权，请重新发起请求";
    RequestExpired?.Invoke();
  }
  /// <summary>
  /// The object initializer runs after the constructor, so the applicant text and hint it set are
  /// blanked and collapsed; Expire later rewrites the hint text, but it stays collapsed.
  /// </summary>
  internal static BindingWindow Inspect(string admin, DateTimeOffset deadline) {
    var window = new BindingWindow(admin, deadline) {
      Title = "屏幕巡检",
      Question = { Text = "是否允许屏幕巡检" },
      Hint = { Visibility = Visibility.Collapsed, Text = string.Empty },
      Applicant = { Visibility = Visibility.Collapsed, Text = string.Empty },
      Accept = { Content = "允许" }
    };
    AutomationProperties.SetHelpText(window.Accept, "该管理员可随时查看屏幕缩略图，直至你在托盘设置中撤销授权。");
    return window;
  }
}
public partial class CloseGlyph : Button {
  public CloseGlyph() { InitializeComponent(); }
}
