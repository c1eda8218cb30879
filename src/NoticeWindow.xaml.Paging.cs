/*
 * Handles how a notice is paged and how input reaches it. It splits text into pages at one fitted
 * font size, groups photos into spreads, and pages albums and question sets, either locally or by
 * following page numbers sent from elsewhere; it also shows the pairing screen. Raw mouse, pen and
 * touch input on the Media area is turned into one gesture at a time. Every device funnels into
 * Start, Move and End, which either pan and zoom the current PhotoPage or draw and erase on its
 * layer; CancelMark and AbortGesture drop a gesture whose device was lost. Navigation is refused
 * or deferred while a pointer, finger or pen is down, and Tick retries the deferred moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ScreenNotice;
public partial class NoticeWindow
{
        /// <summary>
        /// Text pages from Paginate, photos in notice order, and spreads: the per-page photo groups
        /// (one photo per album page, several per question), with null entries for question groups
        /// not loaded yet.
        /// </summary>
        private List<string> pages = [];
        private List<BitmapSource> photos = [];
        private List<BitmapSource[]> spreads = [];
        /// <summary>
        /// Raw page index; read through Page, which wraps it to Count.
        /// </summary>
        private int page;
        private double textPageFont;
        private BitmapSource? guideQr;
        /// <summary>
        /// Pairing load state: each QR source is marked ready when it reports, and the pair is
        /// published once both are ready or the deadline passes.
        /// </summary>
        private bool robotReady, webReady, pairPublished;
        private DateTime pairDeadline, webQrUntil;
        /// <summary>
        /// 1-based page number from outside that arrived during a gesture; 0 when none is waiting.
        /// </summary>
        private int waitingPage;
        /// <summary>
        /// Device that owns the current gesture (None between gestures) and the tool that gesture
        /// runs.
        /// </summary>
        private Pointer pointer;
        private Tool gestureTool;
        /// <summary>
        /// Gesture points: down is where the gesture began, previous is the last accepted point,
        /// and firstTap is the first tap of a possible double tap.
        /// </summary>
        private System.Windows.Point down, previous, firstTap;
        private long tapTime;
        /// <summary>
        /// ending marks the final Move made from End. dragged is set once the pointer moves over 7
        /// units. multi is set while two or more fingers are down. barBeforeTap remembers whether
        /// the toolbar was open before a first tap.
        /// </summary>
        private bool ending, dragged, multi, barBeforeTap;
        private Pointer tapInput;
        private Stroke? trail;
        /// <summary>
        /// Stylus captured for the current stroke; touch input and navigation are held off while it
        /// is set.
        /// </summary>
        private StylusDevice? activePen;
        /// <summary>
        /// Touch positions by device id, used to detect and drive pinches.
        /// </summary>
        private readonly Dictionary<int, System.Windows.Point> fingers = new();
        /// <summary>
        /// Kind of device last seen hovering, which decides which pointer preview TrackPointer
        /// shows.
        /// </summary>
        private Pointer hover = Pointer.Mouse;
        /// <summary>
        /// Moves the album to a photo index, ignoring out-of-range indexes and requests made during
        /// a gesture. publish is false when following a number from outside, so that number is not
        /// sent back through Navigate.
        /// </summary>
        private void GoToPhoto(int index, bool publish = true)
        {
        if (!Album || index < 0 || index >= photos.Count || pointer != Pointer.None ||
            fingers.Count > 0 || activePen is not null) return;
        AlbumPicker.Visibility = Visibility.Collapsed;
        if (index == Page) return;
        Page = index;
        // Navigate receives the 1-based number.
        if (publish) Notice.Navigate?.Invoke(index + 1);
        ShowPage();
        if (SystemParameters.ClientAreaAnimation)
                Tiles.BeginAnimation(OpacityProperty, new DoubleAnimation(.68, 1,
                        TimeSpan.FromMilliseconds(125)) { FillBehavior = FillBehavior.Stop });
        }
        /// <summary>
        /// Cycles through the album's caption pages independently of the photo shown.
        /// </summary>
        private void NextCaption(object sender, RoutedEventArgs e)
        {
        if (!Album || pages.Count < 2) return;
        captionIndex = (captionIndex + 1) % pages.Count;
        PaintText(pages[captionIndex]);
        CaptionNext.Content = $"说明 {captionIndex + 1} / {pages.Count}  ›";
        }
        private void CloseAlbum(object sender, MouseButtonEventArgs e)
        {
        // Only a click on the dim backdrop itself closes the picker; clicks inside the thumbnail
        // panel arrive with another source.
        if (e.OriginalSource == AlbumPicker) AlbumPicker.Visibility = Visibility.Collapsed;
        }
        private void ToggleAlbum(object sender, RoutedEventArgs e)
        {
        if (AlbumPicker.Visibility == Visibility.Visible) { AlbumPicker.Visibility = Visibility.Collapsed; return; }
        if (!Album || photos.Count < 2 || pointer != Pointer.None || fingers.Count > 0) return;
        // Uses up to five columns of 256-unit tiles, fewer on narrow sheets or in small albums. A
        // 1920-wide sheet fits (1920 − 144) / 256 = 6 columns, capped to 5, and an album of 3
        // photos gives 3.
        int columns = Math.Min(photos.Count, Math.Min(5, Math.Max(1, (int)((Sheet.Width - 144) / 256))));
        Thumbs.Width = columns * 256;
        AlbumScroll.MaxHeight = Math.Max(180, Sheet.Height - 280);
        Thumbs.Children.Clear();
        for (int i = 0; i < photos.Count; i++)
        {
                int index = i;
                bool current = i == Page;
                Grid image = new() { Width = 225, Height = 146, Background = Ink("F7F7F7") };
                image.Children.Add(new Image { Source = photos[i], Stretch = Stretch.Uniform });
                image.Children.Add(new Border
                {
                        Background = current ? accent : Ink("CC262626"), CornerRadius = new CornerRadius(8),
                        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                        Margin = new Thickness(6), Padding = new Thickness(10, 3, 10, 3),
                        Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 24,
                        Foreground = Brushes.White },
                });
                Button button = new() { Width = 244, Height = 168, Padding = new Thickness(4), Margin = new Thickness(6),
                Background = current ? accent : Brushes.White, Content = image, };
                AutomationProperties.SetName(button, $"第 {i + 1} 张" + (current ? "，当前图片" : ""));
                button.Click += (_, _) => GoToPhoto(index);
                Thumbs.Children.Add(button);
        }
        AlbumPicker.Visibility = Visibility.Visible;
        // Each thumbnail row is about 180 units (168 tall plus 12 of margin), so this scrolls the
        // current photo's row into view.
        AlbumScroll.ScrollToVerticalOffset((Page / columns) * 180);
        }
        private bool Motion => IsLoaded && SystemParameters.ClientAreaAnimation;
        internal static string PairText(string code) => "连接码：" + code;
        /// <summary>
        /// Resets the pairing state and gives the two QR sources 5 seconds before the pair is shown
        /// with whatever has arrived.
        /// </summary>
        private void BeginPairLoad()
        {
        robotReady = webReady = pairPublished = false;
        pairDeadline = DateTime.UtcNow.AddSeconds(5);
        RobotQr.Source = WebQr.Source = null;
        }
        /// <summary>
        /// The bundled guide image is loaded only for one specific server address; for any other
        /// server guideQr stays null, so the robot slot has no fallback image.
        /// </summary>
        internal void ShowPairGuide(string server)
        {
        BeginPairLoad();
        guideQr = null;
        if (!string.Equals(server.TrimEnd('/'), "https://notice.raldenix.cn", StringComparison.OrdinalIgnoreCase)) return;
        using Stream stream = typeof(NoticeWindow).Assembly.GetManifestResourceStream("ScreenNotice.PairGuide.png")!;
        guideQr = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        RenderPair();
        }
        /// <summary>
        /// A null image falls back to the guide image. Calls after the pair is published are
        /// ignored, so a late result never replaces what is already shown.
        /// </summary>
        internal void SetRobotQr(BitmapSource? image)
        {
        if (pairPublished) return;
        robotReady = true;
        RobotQr.Source = image ?? guideQr;
        PublishPair();
        }
        private void PublishPair()
        {
        // Publishes when both sources have reported or the deadline has passed; Tick calls this
        // repeatedly, so the deadline path runs even if no new report comes.
        if (pairPublished || (!webReady || !robotReady) && DateTime.UtcNow < pairDeadline) return;
        pairPublished = true;
        if (!robotReady) RobotQr.Source = guideQr;
        RenderPair();
        }
        /// <summary>
        /// Draws a QR module matrix as a grayscale bitmap. The rows must form a square between 21
        /// and 177 modules, the range of QR symbol sizes. Otherwise the web slot is marked ready
        /// without an image.
        /// </summary>
        internal void SetWebQr(string[]? rows)
        {
        if (pairPublished) return;
        webReady = true;
        if (rows is null || rows.Length < 21 || rows.Length > 177 ||
            rows.Any(r => r?.Length != rows.Length)) { PublishPair(); return; }
        // Adds a white border four modules wide on each side: a 21-module code becomes a 29×29
        // bitmap, with each '1' cell set to black at offset 4.
        int size = rows.Length + 8;
        byte[] pixels = Enumerable.Repeat((byte)255, size * size).ToArray();
        for (int row = 0; row < rows.Length; row++)
                for (int col = 0; col < rows.Length; col++)
                        if (rows[row][col] == '1') pixels[(row + 4) * size + col + 4] = 0;
        // The web code stays up for 5 minutes; after that Tick clears it and redraws the pair.
        webQrUntil = DateTime.UtcNow.AddMinutes(5);
        // Gray8 uses one byte per pixel, so the stride equals the width.
        WebQr.Source = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        PublishPair();
        }
        private void RenderPair()
        {
        Copy.Visibility = Footer.Visibility = Visibility.Collapsed;
        PairPanel.Visibility = Visibility.Visible;
        // The code layout applies only when the text holds a pairing code; otherwise only the
        // message text is shown.
        bool codes = Notice.Text?.StartsWith("连接码：") == true;
        PairCodes.Visibility = !codes ? Visibility.Collapsed :
                pairPublished ? Visibility.Visible : Visibility.Hidden;
        // Any robot image other than the guide counts as a real robot code, and that choice picks
        // the hint text.
        bool hasRobot = RobotQr.Source is not null && RobotQr.Source != guideQr;
        WebPair.Visibility = Visible(codes && WebQr.Source is not null);
        RobotQr.Visibility = Visible(codes && RobotQr.Source is not null);
        AutomationProperties.SetName(RobotQr, hasRobot ? "屏幕通知机器人二维码" : "钉钉绑定指南二维码");
        PairHint.Visibility = Visible(codes);
        PairHint.Text = hasRobot ? "钉钉扫码后发送连接码" :
                guideQr is not null ? "用钉钉扫码查看绑定步骤" : "在钉钉搜索「屏幕通知」，发送连接码";
        PairDigits.FontSize = codes ? 96 : 34;
        PairDigits.Inlines.Clear();
        ScreenFonts.Append(PairDigits, Notice.Text, true);
        }
        internal void UpdatePairCode(string? code)
        {
        BeginPairLoad();
        // An empty code replaces the text with an expiry message that asks the user to refresh the
        // code from the tray settings.
        Notice.Text = string.IsNullOrEmpty(code) ? "连接码已过期，请在托盘设置中刷新连接码。" :
                PairText(code);
        page = 0;
        RenderLayout();
        }
        /// <summary>
        /// Returns the text to paginate. Exam notices keep only what follows the first line. An
        /// image notice whose picture failed to load gets a failure line in front of its text.
        /// </summary>
        private string ContentText()
        {
        if (exam) return raw.Contains("\n") ? raw.Substring(raw.IndexOf('\n') + 1) : "";
        if (Notice.Type == "image" && photos.Count == 0) return "图片未能加载\n" + raw;
        return raw;
        }
        /// <summary>
        /// Lays out the body for the current Sheet size. Timers need nothing here, and videos and
        /// pairing go to their own setups. Other notices get the body area worked out and any
        /// caption placed beside or under the photos, then are repaginated and the current page is
        /// shown.
        /// </summary>
        private void RenderLayout()
        {
        if (IsTimer) return;
        if (IsVideo) { SetupVideo(); return; }
        if (Notice.Type == "pair") { RenderPair(); return; }
        string text = ContentText();
        // Body height subtracts the header (or an 82-unit allowance for it outside banners), the
        // 82-unit footer, 10 units of spacing and the stage margins.
        double canvasW = Sheet.Width - ContentGrid.Margin.Left - ContentGrid.Margin.Right;
        double canvasH = Sheet.Height - ContentGrid.Margin.Top - ContentGrid.Margin.Bottom -
                (banner ? Header.Visibility == Visibility.Visible ? Header.MinHeight : 0 : 82) -
                82 - 10 - Stage.Margin.Top - Stage.Margin.Bottom;
        bodyW = canvasW - 40;
        bodyH = canvasH;
        // The mini layout keeps at least 68 units of height for text.
        if (mini) bodyH = Math.Max(68, bodyH);
        Copy.Margin = new Thickness(20, 0, 20, 0);
        if (photos.Count > 0)
        {
                Media.Visibility = Visibility.Visible;
                // A portrait first photo on a stage wider than 1.35 times its height gets its
                // caption beside it. The photos keep the left 54% and the text takes the right
                // 44%, less 16.
                bool side = photos[0] is not null && photos[0].PixelHeight > photos[0].PixelWidth && canvasW > canvasH * 1.35;
                if (text.Length > 0 && side)
                {
                        captionSpace = new Thickness(0, 0, canvasW * .46, 0);
                        Copy.Margin = new Thickness(canvasW * .56, 0, 10, 0);
                        bodyW = canvasW * .44 - 16;
                }
                else if (text.Length > 0)
                {
                        // Otherwise the caption sits under the photos and takes 24% of the height,
                        // or 37% for texts over 60 characters.
                        double height = canvasH * (text.Length > 60 ? .37 : .24);
                        captionSpace = new Thickness(0, 0, 0, height + 12);
                        Copy.VerticalAlignment = VerticalAlignment.Bottom;
                        Copy.Height = height;
                        Copy.Margin = new Thickness(15, 0, 15, 0);
                        bodyH = height;
                }
                else Copy.Visibility = Visibility.Collapsed;
                GroupPhotos();
        }
        pages.Clear();
        if (text.Length > 0) Paginate(text);
        if (TextNotice) PrepareTextCanvas();
        ShowPage();
        }
        /// <summary>
        /// Picks one font size for all pages, then cuts the text into pages that each fit the body
        /// box. The font starts at a size chosen by text length and drops 4 at a time until the
        /// whole text fits or the minimum is reached. Texts over 450 characters always end at the
        /// minimum. Pages are then found by binary search over the allowed break positions.
        /// </summary>
        private void Paginate(string text)
        {
        bodyH = Math.Max(64, bodyH);
        double initial = Small ? 60 : photos.Count > 0 ? 58 : exam ? 72 :
                text.Length <= 10 ? 152 : text.Length <= 30 ? 116 :
                text.Length <= 60 ? 84 : text.Length <= 120 ? 66 : 52;
        double minimum = Small ? 36 : 42;
        BodyText.MaxWidth = bodyW;
        BodyText.FontSize = initial;
        while (BodyText.FontSize > minimum && (text.Length > 450 || !Fits(text)))
                BodyText.FontSize = Math.Max(minimum, BodyText.FontSize - 4);
        // A short text whose single bold line is only slightly too wide (at most 25% over) is
        // shrunk 2 at a time until it fits on one line; clearly longer lines are left to wrap.
        if (text.Length <= 64)
        {
                TextBlock probe = new()
                { FontFamily = BodyText.FontFamily, FontWeight = FontWeights.Bold, Text = text };
                while (BodyText.FontSize > minimum)
                {
                        probe.FontSize = BodyText.FontSize;
                        probe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        if (probe.DesiredSize.Width <= bodyW * 0.99 ||
                            probe.DesiredSize.Width > bodyW * 1.25) break;
                        BodyText.FontSize -= 2;
                }
        }
        // Break positions fall only after whole tokens, so these are never split: bracketed face
        // codes, times such as 8:30, Latin or digit runs, a name with its honorific suffix, and
        // surrogate pairs.
        List<int> marks = [0];
        foreach (Match match in Regex.Matches(text,
                @"\[[^\[\]\n]{1,32}\]|\d{1,4}[:：]\d{2}|[a-zA-Z0-9]{1,14}|" +
                @"[^\s，。！？]{1,4}(?:同学|老师)|[\uD800-\uDBFF][\uDC00-\uDFFF]|" +
                @"[\s\S]"))
        {
                int index = match.Index + match.Length;
                // No break is placed right before closing punctuation, so no page starts with it,
                // and none before a combining mark.
                if (index < text.Length && "。！？；：，、）”".Contains(text[index])) continue;
                if (index >= text.Length || CharUnicodeInfo.GetUnicodeCategory(text, index) !=
                    UnicodeCategory.NonSpacingMark) marks.Add(index);
        }
        for (int start = 0; start < marks.Count - 1;)
        {
                // Binary search for the furthest break, at most 600 positions on, whose text still
                // fits. fit starts one past start, so every page takes at least one token even
                // when that token overflows.
                int fit = start + 1, high = Math.Min(start + 600, marks.Count - 1);
                while (fit < high)
                {
                        int mid = (fit + high + 1) / 2;
                        if (Fits(text.Substring(marks[start], marks[mid] - marks[start]))) fit = mid;
                        else high = mid - 1;
                }
                // Except on the last page, a page prefers to end at a newline or sentence mark in
                // roughly its last quarter. With start 0 and fit 100, boundaries 100 down to 75
                // are tried.
                if (fit < marks.Count - 1)
                        for (int boundary = fit; boundary > start + (fit - start) * .74; boundary--)
                                if ("\n。！？；".Contains(text[marks[boundary] - 1])) { fit = boundary; break; }
                string content = text.Substring(marks[start], marks[fit] - marks[start]).Trim();
                // Whitespace-only slices are dropped, so no page holds empty text.
                if (content.Length > 0) pages.Add(content);
                start = fit;
        }
        // Measures BodyText itself at the current font and width, and keeps 6% of the height
        // spare.
        bool Fits(string part)
        {
                BodyText.Text = part;
                BodyText.Measure(new System.Windows.Size(bodyW, double.PositiveInfinity));
                return BodyText.DesiredSize.Height <= bodyH * .94;
        }
        }
        /// <summary>
        /// Renders one page into BodyText. Short single pages are centred and their wrapped lines
        /// rebalanced; long or multi-page text is left-aligned. The font then drops by 2, no lower
        /// than 24, until the text fits the body height.
        /// </summary>
        private void PaintText(string part)
        {
        BodyText.TextAlignment = part.Length > 60 || pages.Count > 1 ? TextAlignment.Left : TextAlignment.Center;
        BodyText.Inlines.Clear();
        // On a single page of 10 to 80 characters, a line whose bold width is between one and 1.95
        // box widths would wrap into two uneven lines. It is split at a comma, stop, space or
        // before certain words, taking the candidate nearest the middle within 28% to 72% of the
        // line.
        if (part.Length is >= 10 and <= 80 && pages.Count == 1 && !part.Contains('['))
        {
                string[] lines = part.Split('\n');
                for (int index = 0; index < lines.Length; index++)
                {
                        string line = lines[index];
                        TextBlock probe = new()
                        { FontFamily = BodyText.FontFamily, FontWeight = FontWeights.Bold,
                        FontSize = BodyText.FontSize, Text = line };
                        probe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        if (probe.DesiredSize.Width <= bodyW ||
                            probe.DesiredSize.Width > bodyW * 1.95) continue;
                        int split = Regex.Matches(line, "[，。；！？、 ]|(?<=\\d)(?=在)" +
                                "|(?=请|到|务必|开始|完成|参加|在)")
                                .Cast<Match>().Select(match => match.Index + match.Length)
                                .Where(at => at >= line.Length * .28 && at <= line.Length * .72)
                                .OrderBy(at => Math.Abs(at - line.Length * .5)).FirstOrDefault();
                        // When no candidate exists, split stays 0 and the line is kept whole.
                        if (split > 0) lines[index] = line.Insert(split, "\n");
                }
                part = string.Join("\n", lines);
        }
        // Bracket codes are turned into face images only for notices that came with DingTalkText.
        if (part.Contains('[') && !string.IsNullOrEmpty(Notice.DingTalkText))
                DingTalkFaces.Render(BodyText, new Notice { Text = part, DingTalkText = part });
        else ScreenFonts.Append(BodyText, part, false);
        BodyText.Measure(new System.Windows.Size(bodyW, double.PositiveInfinity));
        while (BodyText.DesiredSize.Height > bodyH && BodyText.FontSize > 24)
        {
                BodyText.FontSize -= 2;
                BodyText.Measure(new System.Windows.Size(bodyW, double.PositiveInfinity));
        }
        }
        /// <summary>
        /// Swaps a late-loaded picture into photos and its single-photo spread, and repaints if
        /// that page is on screen. It also updates the thumbnail when the album picker is open.
        /// </summary>
        private void ImageArrived(int index)
        {
        var loaded = Notice.Images![index]; photos[index] = loaded; spreads[index][0] = loaded;
        if (index == Page && IsLoaded) ShowPage();
        if (AlbumPicker.Visibility == Visibility.Visible && index < Thumbs.Children.Count)
                if (Thumbs.Children[index] is Button { Content: Grid { Children: { Count: > 0 } children } } && children[0] is Image image)
                        image.Source = loaded;
        }
        /// <summary>
        /// Repaints everything that depends on Page: the caption or text page, the text canvas, the
        /// photos, the pager, the question numbers and the album controls. It then restarts the
        /// toolbar timeout.
        /// </summary>
        private void ShowPage()
        {
        // All text pages share the font chosen by Paginate; PaintText may have shrunk it while
        // painting a previous page.
        if (TextNotice) BodyText.FontSize = textPageFont;
        if (pages.Count > 0) PaintText(pages[Album ? captionIndex % pages.Count : Page % pages.Count]);
        CaptionNext.Visibility = Visible(Album && pages.Count > 1);
        if (Album && pages.Count > 1) CaptionNext.Content = $"说明 {captionIndex % pages.Count + 1} / {pages.Count}  ›";
        if (TextNotice) ShowTextPage();
        if (spreads.Count > 0)
        {
                // Tells the picture loader which page is now on screen.
                Notice.Pictures?.Focus(Page);
                var spread = spreads[Page % spreads.Count];
                ShowPhotos(spread);
                if (spread?[0] is not null && Notice.ImageDisplayed is not null)
                {
                        // ImageDisplayed is cleared before it is called, so it runs once, on the
                        // first page shown with a loaded picture.
                        var notify = Notice.ImageDisplayed; Notice.ImageDisplayed = null; notify();
                }
        }
        Pager.Visibility = Visible(Count > 1 && !Album && Notice.QuestionNumbers is null);
        if (Notice.QuestionNumbers is not null) ShowQuestionNumber();
        else Position.Text = $"{Page + 1} / {Count}";
        AlbumNav.Visibility = Visible(Album && Count > 1);
        if (Album) { PrevPhoto.IsEnabled = Page > 0; NextPhoto.IsEnabled = Page < Count - 1; PhotoIndex.Content = $"{Page + 1} / {Count}"; }
        toolsUntil = Now + 3200;
        }
        /// <summary>
        /// Builds spreads. Streamed question stems are used as given. Otherwise consecutive photos
        /// that share a question number form one group, so numbers 1, 1, 2, 3, 3 give groups of 2,
        /// 1 and 2. Without question numbers, each photo is its own page.
        /// </summary>
        private void GroupPhotos()
        {
        spreads.Clear();
        if (Notice.Feed?.Stems is not null) { spreads.AddRange(Notice.Feed.Stems); return; }
        if (Notice.QuestionNumbers is not null)
        {
                for (int i = 0; i < photos.Count;)
                {
                        int j = i + 1;
                        while (j < photos.Count && Notice.QuestionNumbers[j] == Notice.QuestionNumbers[i]) j++;
                        spreads.Add(photos.GetRange(i, j - i).ToArray());
                        i = j;
                }
        }
        else foreach (var photo in photos) spreads.Add([photo]);
        }
        /// <summary>
        /// Follows a 1-based page number from outside without publishing it back. Out-of-range
        /// numbers are dropped, and a number that arrives during a gesture waits in waitingPage for
        /// Tick to retry.
        /// </summary>
        internal void FollowPage(int number)
        {
        if (number is < 1 || number > spreads.Count || closing) return;
        if (pointer != Pointer.None || fingers.Count > 0 || activePen is not null) { waitingPage = number; return; }
        waitingPage = 0;
        if (Album) GoToPhoto(number - 1, false);
        else if (Notice.QuestionNumbers is not null) RequestNumber(number, false);
        }
        /// <summary>
        /// Keeps the tools visible for 3.2 s after user activity.
        /// </summary>
        private void Interact()
        {
        if (!IsLoaded || closing) return;
        toolsUntil = Now + 3200;
        }
        /// <summary>
        /// Steps delta pages with wraparound. Question sets go through RequestNumber. With a stem
        /// feed, the step counts from any number still pending, so quick repeated presses keep
        /// advancing. With Count 10 on question 10, a step of +1 requests question 1.
        /// </summary>
        private void Turn(int delta)
        {
        if (Count <= 1) return;
        if (Album) { GoToPhoto(Page + delta); return; }
        if (Notice.Feed is not null)
                RequestNumber((((pendingNumber > 0 ? pendingNumber - 1 : Page) + delta % Count +
                        Count) % Count) + 1);
        else if (Notice.QuestionNumbers is not null) RequestNumber((Page + delta % Count + Count) % Count + 1);
        else { Interact(); Page += delta; ShowPage(); }
        }
        /// <summary>
        /// Runs every 200 ms. Pairing screens check the deadline and the web-code expiry, and
        /// timers are painted and end the tick. Other notices then retry deferred page moves and
        /// run photo and video upkeep.
        /// </summary>
        private void Tick()
        {
        long now = Now;
        if (Notice.Type == "pair" && !pairPublished) PublishPair();
        if (Notice.Type == "pair" && WebQr.Source is not null && DateTime.UtcNow >= webQrUntil)
        {
                WebQr.Source = null;
                RenderPair();
        }
        if (IsTimer) { PaintTimer(now); return; }
        if (waitingPage > 0) FollowPage(waitingPage);
        if (pendingNumber > 0) TryNavigate();
        if (SupportsInk) PhotoTick(now);
        if (IsVideo) VideoTick(now);
        }
        /// <summary>
        /// Closes once. With animations on, it fades out over 210 ms and closes when the fade
        /// completes, if the window is still loaded.
        /// </summary>
        private void Finish()
        {
        if (closing) return;
        closing = true;
        if (!SystemParameters.ClientAreaAnimation) { Close(); return; }
        DoubleAnimation quick = new(0, TimeSpan.FromMilliseconds(210));
        quick.Completed += (_, _) => { if (IsLoaded) Close(); };
        BeginAnimation(OpacityProperty, quick);
        }
        /// <summary>
        /// The close button does nothing when confirmation is required; confirming sets
        /// UserConfirmed before closing.
        /// </summary>
        private void DismissClick(object sender, RoutedEventArgs e) { if (!Notice.RequireConfirm) Finish(); }
        private void ConfirmClick(object sender, RoutedEventArgs e)
        { if (closing || !Notice.RequireConfirm) return; UserConfirmed = true; Finish(); }
        private void MiniClick(object sender, RoutedEventArgs e) => SwitchTimerSize();
        private void PrevClick(object sender, RoutedEventArgs e) => Turn(-1);
        private void NextClick(object sender, RoutedEventArgs e) => Turn(1);
        /// <summary>
        /// Copies the top-aligned photo's scroll state onto the answer button and the scrollbar.
        /// The scrollbar value is the negated vertical offset, because scrolling down makes
        /// Offset.Y more negative.
        /// </summary>
        private void SyncScroll()
        {
        if (photo is null || !photo.AlignTop || photo.ActualHeight <= 0) return;
        if (photo.Answer is not null)
        {
                AnswerToggle.Visibility = Visible(photo.AnswerTop < photo.ActualHeight);
                // The answer button sits 14 units below the answer's top edge and shows only while
                // that edge is in view.
                Canvas.SetTop(AnswerToggle, Math.Max(0, photo.AnswerTop + 14));
        }
        QuestionScroll.Maximum = photo.ScrollLimit;
                QuestionScroll.ViewportSize = photo.ActualHeight;
                QuestionScroll.LargeChange = photo.ActualHeight * .85;
                QuestionScroll.Value = -photo.View.Offset.Y;
                QuestionScroll.Visibility = Visible(photo.ScrollLimit > 1);
        }
        private void ToggleAnswer(object sender, RoutedEventArgs e)
        {
        if (photo?.Answer is null || pointer != Pointer.None || fingers.Count > 0) return;
        // Clearing tapTime keeps this click from pairing with a nearby tap into a double tap.
        tapTime = 0;
        photo.ToggleAnswer();
        AnswerArrow.RenderTransform = photo.AnswerOpen ? new RotateTransform(180) : Transform.Identity;
        SyncScroll();
        }
        private void ScrollQuestion(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
        // During a gesture, the scrollbar is snapped back to the photo instead of moving it.
        if (pointer != Pointer.None || fingers.Count > 0) { SyncScroll(); return; }
        // Pans by the gap between the requested offset and the current one, keeping the zoom.
        ChangeView(photo!.View.Zoom, default, new System.Windows.Point(0, -e.NewValue - photo.View.Offset.Y));
        }
        /// <summary>
        /// Updates the pointer preview for the active tool. While marking, only the eraser ring
        /// follows the input, because pen and laser strokes show themselves. While hovering, a
        /// preview shows for a mouse, or for a hovering pen only with the eraser, and never while
        /// fingers are down. The Move tool with a mouse shows the hand cursor instead.
        /// </summary>
        private void TrackPointer(System.Windows.Point position)
        {
        bool marking = pointer != Pointer.None;
        Tool use = marking ? gestureTool : tool;
        bool mouse = (marking ? pointer : hover) == Pointer.Mouse;
        bool rubber = use == Tool.PointEraser;
        Media.Cursor = mouse && use == Tool.Move ? Cursors.Hand : Cursors.None;
        PenPointer.Visibility = Visible(use == Tool.Pen);
        RubberPointer.Visibility = Visible(rubber);
        LaserPointer.Visibility = Visible(use == Tool.Laser);
        bool show = marking
                ? rubber
                : Media.IsMouseOver && fingers.Count == 0 && use != Tool.Move &&
                        (mouse || (hover == Pointer.Pen && rubber));
        InkPointer.Visibility = Visible(show);
        if (show) { TipLocation.X = position.X; TipLocation.Y = position.Y; }
        }
        private void MouseHover(MouseEventArgs e)
        {
        // Mouse events promoted from a stylus are ignored, so the pen hover path alone decides the
        // preview.
        if (e.StylusDevice is not null || pointer != Pointer.None || fingers.Count > 0) return;
        System.Windows.Point position = e.GetPosition(Media);
        if (hover == Pointer.Mouse && InkPointer.IsVisible)
        {
                // Only the inner marker follows the cursor.
                TipLocation.X = position.X; TipLocation.Y = position.Y;
        }
        else { hover = Pointer.Mouse; TrackPointer(position); }
        }
        private void InstallPhotoInput()
        {
        Media.MouseEnter += (_, e) => MouseHover(e);
        Media.MouseLeave += (_, _) => InkPointer.Visibility = Visibility.Hidden;
        // Only true styluses are handled here; touch-screen contacts come in through the touch
        // events.
        Media.StylusInAirMove += (_, e) =>
        {
                if (pointer != Pointer.None || e.StylusDevice.TabletDevice.Type !=
                    System.Windows.Input.TabletDeviceType.Stylus) return;
                hover = Pointer.Pen;
                TrackPointer(e.GetPosition(Media));
        };
        // On scrollable top-aligned pages, the wheel scrolls by its delta scaled to the photo
        // height instead of zooming. Marking the preview event handled also stops Media's wheel
        // zoom.
        Stage.PreviewMouseWheel += (_, wheel) =>
        {
                if (photo?.AlignTop != true || photo.ScrollLimit <= 1) return;
                wheel.Handled = true;
                if (pointer == Pointer.None && fingers.Count == 0)
                        ChangeView(photo.View.Zoom, default, new System.Windows.Point(0, wheel.Delta * photo.ActualHeight / 600));
        };
        Media.MouseWheel += (_, wheel) =>
        {
                wheel.Handled = true;
                if (photo is null) return;
                if (pointer != Pointer.None || fingers.Count > 0) return;
                System.Windows.Point p = wheel.GetPosition(Media);
                // Each 120-unit wheel notch zooms by 1.2 around the cursor.
                ChangeView(photo.View.Zoom * Math.Pow(1.2, wheel.Delta / 120.0), p, p);
        };
        Media.MouseLeftButtonDown += (_, click) =>
        {
                if (click.StylusDevice is not null || fingers.Count > 0 || pointer != Pointer.None) return;
                System.Windows.Point start = click.GetPosition(Media);
                click.Handled = true;
                // A gesture starts only when the mouse capture succeeds, so the button-up and
                // lost-capture events reach Media.
                if (photo is not null && Media.CaptureMouse())
                        Start(Pointer.Mouse, start, .5f);
        };
        Media.MouseMove += (_, move) =>
        {
                MouseHover(move);
                if (pointer == Pointer.Mouse && Media.IsMouseCaptured)
                        Move(move.GetPosition(Media), .5f);
        };
        Media.MouseLeftButtonUp += (_, click) =>
        {
                if (pointer != Pointer.Mouse) return;
                End(click.GetPosition(Media));
                Media.ReleaseMouseCapture();
                click.Handled = true;
        };
        // Losing the capture mid-gesture discards the unfinished mark.
        Media.LostMouseCapture += (_, _) => { if (pointer == Pointer.Mouse) CancelMark(); };
        Media.StylusDown += (_, down) =>
        {
                if (down.StylusDevice.TabletDevice.Type != System.Windows.Input.TabletDeviceType.Stylus) return;
                down.Handled = true;
                if (photo is null) return;
                // Remove an interrupted touch/mouse owner before accepting the pen.
                if (pointer == Pointer.Finger || fingers.Count > 0)
                {
                        CancelMark(); fingers.Clear(); Media.ReleaseAllTouchCaptures();
                }
                // The pen is accepted only when no gesture remains and it can be captured. The
                // first sample starts the stroke at its pressure, and the rest of the batch is
                // replayed.
                if (pointer != Pointer.None || !down.StylusDevice.Capture(Media)) return;
                activePen = down.StylusDevice;
                System.Windows.Input.StylusPointCollection points = down.GetStylusPoints(Media);
                Start(Pointer.Pen, points.Count == 0 ? down.GetPosition(Media) : points[0].ToPoint(),
                        points.Count == 0 ? .5f : points[0].PressureFactor);
                for (int i = 1; i < points.Count; i++) Move(points[i].ToPoint(), points[i].PressureFactor);
        };
        Media.StylusMove += (_, move) =>
        {
                if (move.StylusDevice != activePen) return;
                foreach (System.Windows.Input.StylusPoint sample in move.GetStylusPoints(Media))
                        Move(new System.Windows.Point(sample.X, sample.Y), sample.PressureFactor);
                move.Handled = true;
        };
        Media.StylusUp += (_, up) =>
        {
                // The last samples are applied before End, so the stroke reaches the point where
                // the pen lifted.
                if (up.StylusDevice != activePen) return;
                foreach (System.Windows.Input.StylusPoint sample in up.GetStylusPoints(Media))
                        Move(sample.ToPoint(), sample.PressureFactor);
                End(up.GetPosition(Media));
                activePen = null; up.StylusDevice.Capture(null); up.Handled = true;
        };
        Media.LostStylusCapture += (_, lost) => { if (lost.StylusDevice == activePen) { activePen = null; CancelMark(); } };
        Media.TouchDown += (_, touch) =>
        {
                touch.Handled = true;
                if (activePen is not null || pointer == Pointer.Mouse) return;
                System.Windows.Input.TouchPoint point = touch.GetTouchPoint(Media);
                Rect bounds = point.Bounds;
                // While a pen is in use, a large contact is treated as the palm.
                if (penInUse && Math.Min(bounds.Width, bounds.Height) > 65) return;
                if (touch.TouchDevice.Capture(Media))
                        FingerDown(touch.TouchDevice.Id, point.Position);
        };
        Media.TouchMove += (_, touch) =>
        {
                touch.Handled = true;
                int id = touch.TouchDevice.Id;
                System.Windows.Point current = touch.GetTouchPoint(Media).Position;
                if (pointer == Pointer.Finger && !multi && gestureTool != Tool.Move)
                {
                        // Replay the intermediate touch path so fast strokes keep their shape.
                        System.Windows.Input.TouchPointCollection history =
                                touch.GetIntermediateTouchPoints(Media);
                        if (history.Count > 0)
                        {
                                System.Windows.Point first = history[0].Position;
                                System.Windows.Point last = history[history.Count - 1].Position;
                                // If the history lines up better the other way round, with its end
                                // nearer the previous point, it is replayed from the end. The
                                // stroke then runs in path order through previous, the samples and
                                // the current point.
                                bool reversed = (first - previous).LengthSquared + (last - current).LengthSquared >
                                        (last - previous).LengthSquared + (first - current).LengthSquared;
                                for (int sample = 0; sample < history.Count; sample++)
                                        FingerMove(id, history[reversed ? history.Count - 1 - sample : sample].Position);
                        }
                }
                FingerMove(id, current);
        };
        Media.TouchUp += (_, touch) =>
        {
                touch.Handled = true;
                FingerUp(touch.TouchDevice.Id, touch.GetTouchPoint(Media).Position);
                touch.TouchDevice.Capture(null);
        };
        Media.LostTouchCapture += (_, lost) =>
        {
                // A finger whose capture is lost is forgotten, and any finger mark in progress is
                // discarded.
                if (fingers.Remove(lost.TouchDevice.Id) && pointer == Pointer.Finger) CancelMark();
        };
        }
        /// <summary>
        /// A second finger cancels any one-finger mark, and the gesture becomes a pinch until all
        /// fingers lift.
        /// </summary>
        private void FingerDown(int id, System.Windows.Point p)
        {
        fingers[id] = p;
        multi = fingers.Count > 1;
        if (multi) { tapTime = 0; CancelMark(); return; }
        Start(Pointer.Finger, p, .5f);
        }
        private void FingerMove(int id, System.Windows.Point p)
        {
        if (!fingers.ContainsKey(id) || activePen is not null) return;
        // With two fingers down, zooms by the ratio of the new finger distance to the old one
        // around their midpoint; fingers 100 apart moving to 150 zoom by 1.5. Old distances of 4
        // or less are skipped to avoid huge ratios.
        if (fingers.Count == 2 && photo is not null)
        {
                var before = fingers[id];
                var anchor = fingers.First(f => f.Key != id).Value;
                double distance = (before - anchor).Length;
                if (distance > 4) ChangeView(photo.View.Zoom * (p - anchor).Length / distance, anchor + (before - anchor) / 2, anchor + (p - anchor) / 2);
        }
        else if (!multi && pointer == Pointer.Finger) Move(p, .5f);
        fingers[id] = p;
        }
        /// <summary>
        /// Lifting a finger ends the mark only in a single-finger gesture; the end of a pinch
        /// finishes nothing.
        /// </summary>
        private void FingerUp(int id, System.Windows.Point p)
        { if (fingers.Remove(id) && !multi && pointer == Pointer.Finger) End(p); }
        private void ChangeView(double zoom, System.Windows.Point from, System.Windows.Point to)
        {
        if (photo is null) return;
        photo.Transform(zoom, from, to);
        UpdateTools();
        }
        /// <summary>
        /// A factor of 1 resets the view to fit; any other factor scales around the photo centre.
        /// </summary>
        private void Zoom(double factor)
        {
        if (photo is null) return;
        if (factor == 1) { photo.Reset(); UpdateTools(); }
        else ChangeView(photo.View.Zoom * factor, photo.Center, photo.Center);
        }
        /// <summary>
        /// A double tap toggles between the fitted view and 2× zoom at the tapped point.
        /// </summary>
        private void DoubleZoom(System.Windows.Point p)
        { if (photo!.View.Zoom > 1.001) Zoom(1); else ChangeView(2, p, p); }
        /// <summary>
        /// Begins a gesture: records the device and start point and picks the tool for it. For
        /// drawing tools it also starts an eraser pass or a one-point stroke on the photo's layer,
        /// in image pixels.
        /// </summary>
        private void Start(Pointer input, System.Windows.Point p, float pressure)
        {
        hover = pointer = input;
        down = previous = p; dragged = false;
        // penInUse makes later touches pan and turns on palm rejection, until a tool is chosen
        // again.
        if (input == Pointer.Pen && tool != Tool.Move) penInUse = true;
        // A finger arriving while the pen is in use only moves the view.
        gestureTool = input == Pointer.Finger && penInUse ? Tool.Move : tool;
        // The inverted pen end erases while the toolbar is open.
        if ((activePen?.Inverted ?? false) && PhotoBar.Visibility == Visibility.Visible)
                gestureTool = Tool.PointEraser;
        TrackPointer(p);
        if (gestureTool == Tool.Move || photo is null) return;
        // Where the page refuses marks, the gesture becomes a pan.
        if (!photo.CanMark(p)) { gestureTool = Tool.Move; return; }
        var pixel = photo.Pixel(p);
        if (gestureTool == Tool.PointEraser)
        {
                double nominal = eraserDiameters[eraserIndex];
                // Screen-space sizes are divided by the photo scale so marks look the same size at
                // any zoom. They are capped at 1000 pixels, and pen widths are kept at 0.1 or
                // more.
                photo.Layer.BeginErase(Math.Min(1000, nominal / photo.Scale));
                photo.Layer.Erase(pixel);
        }
        else
        {
                double nominal = widths[widthIndex];
                double width = Math.Max(.1, Math.Min(1000, nominal / photo.Scale));
                // Pressure counts only for pen input with the pen tool; laser, mouse and finger
                // strokes keep a constant width.
                var attributes = new System.Windows.Ink.DrawingAttributes
                {
                Color = gestureTool == Tool.Laser ? Colors.Red :
                        ((System.Windows.Media.SolidColorBrush)Ink(paints[paintIndex])).Color,
                FitToCurve = false, IgnorePressure = input != Pointer.Pen || gestureTool != Tool.Pen,
                Width = width, Height = width,
                };
                trail = new Stroke(new System.Windows.Input.StylusPointCollection { new System.Windows.Input.StylusPoint(pixel.X, pixel.Y, pressure) }, attributes);
                photo.Layer.Sample(trail, gestureTool == Tool.Laser);
        }
        }
        /// <summary>
        /// Continues the gesture. A pan follows the pointer once it has moved over 7 units. A
        /// stroke adds points at least 0.2 units apart, or any distance for the final point, and
        /// erasing needs 0.3.
        /// </summary>
        private void Move(System.Windows.Point p, float pressure)
        {
        if (pointer == Pointer.None || photo is null) return;
        Vector moved = p - down;
        dragged |= moved.Length > 7;
        if (gestureTool == Tool.Move)
        {
                if (!dragged) return;
                // Keep a one-finger horizontal page swipe available at fit zoom.
                if (pointer == Pointer.Finger && PhotoBar.Visibility != Visibility.Visible && Count > 1 &&
                    photo.View.Zoom == 1 && Math.Abs(moved.X) > Math.Abs(moved.Y) * 2) return;
                ChangeView(photo.View.Zoom, previous, p);
        }
        else
        {
                if (!photo.CanMark(p)) return;
                if (trail is not null)
                {
                        if ((previous - p).LengthSquared < (ending ? .000001 : .04)) return;
                        var pixel = photo.Pixel(p);
                        System.Windows.Input.StylusPointCollection points = trail.StylusPoints;
                        // Average adjacent native samples without adding a frame of lag.
                        if (!trail.DrawingAttributes.IgnorePressure && points.Count > 1 && !ending)
                                pressure = points[points.Count - 1].PressureFactor * .25f + pressure * .75f;
                        points.Add(new System.Windows.Input.StylusPoint(pixel.X, pixel.Y, pressure));
                        photo.Layer.Sample(trail, gestureTool == Tool.Laser);
                }
                else
                {
                        if ((previous - p).LengthSquared < .09) return;
                        TipLocation.X = p.X; TipLocation.Y = p.Y;
                        photo.Layer.Erase(photo.Pixel(p));
                }
        }
        previous = p;
        }
        /// <summary>
        /// Finishes the gesture: a mark gets its final point and is committed. For a Move gesture
        /// under the Move tool, the motion is then read as a video-bar tap, a page swipe, or a tap
        /// or double tap.
        /// </summary>
        private void End(System.Windows.Point p)
        {
        Pointer input = pointer;
        if (photo is null) { CancelMark(); return; }
        if (gestureTool != Tool.Move)
        {
                ending = true;
                // ending lets the last point through Move's spacing filter, and is reset even if
                // Move throws.
                try { Move(p, trail is null ? .5f : trail.StylusPoints[trail.StylusPoints.Count - 1].PressureFactor); }
                finally { ending = false; }
                photo.Layer.Finish(true);
        }
        Vector moved = p - down;
        trail = null; pointer = Pointer.None;
        if (input == Pointer.Finger) InkPointer.Visibility = Visibility.Hidden;
        UpdateTools();
        if (gestureTool != Tool.Move || tool != Tool.Move) return;
        if (IsVideo && !dragged && moved.Length < 10) { ToggleVideoBar(); return; }
        if (dragged) tapTime = 0;
        // At fit zoom, a finger swipe turns the page when it travels over 100 units sideways and
        // over twice its vertical travel; a swipe to the right goes back.
        if (input == Pointer.Finger && PhotoBar.Visibility != Visibility.Visible && Count > 1 &&
            photo.View.Zoom == 1 && Math.Abs(moved.X) > Math.Max(100, Math.Abs(moved.Y) * 2))
        { Turn(moved.X > 0 ? -1 : 1); return; }
        if (!dragged && moved.Length < 10 && (TextNotice ||
            photo.Contains(p) && photo.Contains(down)))
        {
                // A second tap by the same device within 350 ms and 50 units is a double tap. The
                // toolbar goes back to how it was before the first tap, which had toggled it, and
                // the zoom toggles. Text notices keep the toolbar open.
                if (input == tapInput && Now - tapTime < 350 && (firstTap - p).Length < 50)
                {
                        SetBar(TextNotice || barBeforeTap);
                        Stage.UpdateLayout();
                        DoubleZoom(p); tapTime = 0; return;
                }
                tapInput = input; tapTime = Now; firstTap = p;
                barBeforeTap = PhotoBar.Visibility == Visibility.Visible;
                SetBar(!barBeforeTap);
        }
        }
        /// <summary>
        /// Drops the current gesture and discards any unfinished mark instead of committing it.
        /// </summary>
        private void CancelMark()
        {
        if (pointer != Pointer.None && gestureTool != Tool.Move) photo?.Layer.Finish(false);
        if (pointer != Pointer.None) InkPointer.Visibility = Visibility.Hidden;
        pointer = Pointer.None; trail = null;
        }
        /// <summary>
        /// Cancels any gesture and releases every capture. activePen is cleared before the pen is
        /// released, so the lost-capture handler does not cancel a second time.
        /// </summary>
        private void AbortGesture()
        {
        CancelMark(); fingers.Clear(); Media.ReleaseAllTouchCaptures(); if (Media.IsMouseCaptured) Media.ReleaseMouseCapture();
        StylusDevice? device = activePen; activePen = null;
        device?.Capture(null);
        }
}
