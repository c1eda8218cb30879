/*
 * Builds and runs the annotation toolbar and tracks the tool, colour and size choices. Content is
 * shown on the Media stage as PhotoPage tiles: photo spreads, text pages on a transformable
 * canvas, and video frames. Question sets get a number strip and a grid picker whose buttons show
 * load state, visited state and ink dots. Page moves wait in pendingNumber until the target group
 * has loaded. Video clips are fetched to a local file and played in a MediaElement inside the text
 * canvas, so annotations sit on top; annotation documents and views are stored on the Notice by
 * page.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ScreenNotice;
public partial class NoticeWindow
{
        private enum Pointer { None, Mouse, Pen, Finger }
        private enum Tool { Move, Pen, Laser, PointEraser }
        private Tool tool;
        private int paintIndex;
        private bool penInUse;
        private PhotoPage? photo;
        /// <summary>
        /// Toolbar buttons kept for highlighting and enabling; they are assigned in
        /// InstallPhotoTools.
        /// </summary>
        private Button moveButton = null!, laserButton = null!, eraseButton = null!,
                undoButton = null!, redoButton = null!, clearButton = null!;
        /// <summary>
        /// Time at which the photo tip hides.
        /// </summary>
        private long tipUntil;
        private readonly Button[] widthButtons = new Button[widthNames.Length];
        /// <summary>
        /// Indexes into widths and eraserDiameters; both start at the middle size.
        /// </summary>
        private int widthIndex = 1;
        private int eraserIndex = 1;
        private readonly Brush[] penColors = Array.ConvertAll(paints, Ink);
        private readonly Button[] colorPens = new Button[paints.Length];
        /// <summary>
        /// Question numbers that currently show an ink dot, so button tags change only when this
        /// set changes.
        /// </summary>
        private readonly HashSet<int> markedQuestions = new();
        /// <summary>
        /// Text-page surface and its transform, created once by PrepareTextCanvas.
        /// </summary>
        private Grid? textSurface;
        private MatrixTransform? textTransform;
        private MediaElement? player;
        /// <summary>
        /// Token source of the clip fetch in progress. It is replaced or cleared, so a finished
        /// fetch can tell when it has become stale.
        /// </summary>
        private CancellationTokenSource? fetching;
        private string? clipFile;
        private int clipIndex;
        /// <summary>
        /// updatingSeek is set while VideoTick moves the seek slider, so the slider's ValueChanged
        /// does not seek the player.
        /// </summary>
        private bool playing, ended, updatingSeek;
        private double clipSeconds;
        /// <summary>
        /// When false, video plays muted and the volume controls stay disabled.
        /// </summary>
        internal bool VideoSpeaker = true;
        /// <summary>
        /// Volume restored when unmuting.
        /// </summary>
        private double lastVolume = 1;
        private bool Drawing => tool is Tool.Pen or Tool.Laser;
        /// <summary>
        /// Creates a toolbar button, placed in call order. After its action runs, the tool
        /// highlights are refreshed, and a path string replaces the text label with an icon.
        /// </summary>
        private Button Command(string label, Action action, string? path = null, string? hint = null)
        {
        Button button = new() { Content = label, Foreground = ToolInk,
                Background = Brushes.Transparent, MinHeight = 76, MinWidth = 82,
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(3, 0, 3, 0),
                FontSize = 27, ToolTip = hint ?? label, Focusable = false };
        AutomationProperties.SetName(button, label);
        if (path is not null)
                button.Content = new Path { Data = Geometry.Parse(path), Stroke = ToolInk, StrokeThickness = 2.6,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, Width = 34, Height = 34, Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => { action(); UpdateTools(); };
        PhotoCommands.Children.Add(button);
        return button;
        }
        private void AddColorPen(int index)
        {
        // Choosing a colour also switches to the pen.
        Button button = Command(paintNames[index] + "色画笔", () =>
        {
                paintIndex = index; Choose(Tool.Pen);
        });
        button.MinWidth = 76; button.Padding = new Thickness(8, 4, 8, 4);
        Canvas icon = new() { Width = 54, Height = 60 };
        Brush nib = penColors[index];
        icon.Children.Add(new Path { Data = Geometry.Parse("M6 44 L10 30 36 4 Q39 1 42 4 L47 9 Q50 12 47 15 L21 41 Z"),
                Fill = nib, Stroke = Ink("333333"), StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round });
        // Index 2 is the dark colour, so its highlight lines are drawn in white.
        icon.Children.Add(new Path { Data = Geometry.Parse("M11 30 L21 40 M32 9 L43 20"),
                Stroke = index == 2 ? Brushes.White : Ink("333333"), StrokeThickness = 2 });
        icon.Children.Add(new Path { Data = Geometry.Parse("M5 51 H49 V58 H5 Z"), Fill = nib, Stroke = nib });
        button.Content = icon;
        colorPens[index] = button;
        }
        private void Divider() =>
        PhotoCommands.Children.Add(new Border { Width = 2, Height = 42, Background = Ink("E2E2E2"), Margin = new Thickness(8, 0, 8, 0) });
        private void AddWidth(int index)
        {
        // The same three buttons set the eraser size while erasing and the pen width otherwise;
        // picking a width with no drawing tool active switches to the pen.
        Button button = Command(widthNames[index] + "笔", () =>
        {
                if (tool == Tool.PointEraser) eraserIndex = index;
                else { widthIndex = index; if (!Drawing) Choose(Tool.Pen); }
        });
        // Icon dots grow to 10, 20 and 30 units with the index.
        double diameter = 10 + index * 10;
        button.MinWidth = 68;
        button.Content = new Ellipse { Width = diameter, Height = diameter, Fill = ToolInk };
        widthButtons[index] = button;
        }
        /// <summary>
        /// Shows or hides the toolbar. Hiding it returns to the Move tool, and on text notices it
        /// also expands or restores a banner.
        /// </summary>
        private void SetBar(bool visible)
        {
        if (TextNotice) SetTextWorkspace(visible);
        PhotoBar.Visibility = Visible(visible); if (!visible) tool = Tool.Move; UpdateTools();
        }
        /// <summary>
        /// Fills the toolbar left to right with move, colours, widths, laser, eraser, undo, redo,
        /// clear, fit and collapse, then hooks up input. Any gesture is aborted when the window
        /// loses focus or closes.
        /// </summary>
        private void InstallPhotoTools()
        {
        PhotoOverlay.Visibility = Visibility.Visible;
        moveButton = Command("移动", () => Choose(Tool.Move), "M7 12V5a1.6 1.6 0 0 1 3.2 0v5V3a1.6 1.6 0 0 1 3.2 0v7V4.5a1.6 1.6 0 0 1 3.2 0v6V7a1.6 1.6 0 0 1 3.2 0v7c0 5-3 8-7 8-3 0-5-1-7-4L2 12q-1-3 2-2l3 3Z", "移动 · 双击缩放");
        Divider();
        for (int i = 0; i < paints.Length; i++) AddColorPen(i);
        Divider(); for (int i = 0; i < widthNames.Length; i++) AddWidth(i);
        Divider();
        laserButton = Command("激光笔", () => Choose(Tool.Laser), "M2 19L11 10L14 13L5 22Z M8 13L11 16 M16 5V1 M19 6L22 3 M20 9H24 M19 12L22 15 M13 6L10 3");
        ((Path)laserButton.Content).Stroke = Ink("DA3027");
        eraseButton = Command("局部擦除", () => Choose(Tool.PointEraser), "M7 21L2 16 15 3 22 10 11 21Z M7 11L14 18 M10 21H22");
        Divider();
        undoButton = Command("撤销", () => Edit(d => d.Undo()), "M8 3L2 9 8 15 M2 9H14Q22 9 22 17V20");
        redoButton = Command("重做", () => Edit(d => d.Redo()), "M16 3L22 9 16 15 M22 9H10Q2 9 2 17V20");
        clearButton = Command("清空批注", ClearInk, "M3 6H21 M9 6V3H15V6 M5 6L6 21H18L19 6 M10 10V17 M14 10V17", "清空批注 · 可撤销");
        Divider();
        Command("适应屏幕", () => Zoom(1), "M3 9V3H9 M15 3H21V9 M21 15V21H15 M9 21H3V15 M8 9H16V15H8Z");
        Command("收起工具栏", () => SetBar(false),
                null).Content = new Path { Data = Geometry.Parse("M2 7L12 17 22 7"), Stroke = ToolInk, StrokeThickness = 3,
                        Width = 30, Height = 17, Stretch = Stretch.Fill };
        Deactivated += (_, _) => AbortGesture();
        Closed += (_, _) => AbortGesture();
        InstallPhotoInput();
        }
        private void Tip(string text)
        {
        PhotoTipText.Text = text; PhotoTip.Visibility = Visibility.Visible; tipUntil = Now + 2200;
        }
        /// <summary>
        /// Width of one number button (76) plus its 4-unit margins on both sides.
        /// </summary>
        private const int NumberPitch = 84;
        /// <summary>
        /// 1-based question waiting to be shown; 0 when none.
        /// </summary>
        private int pendingNumber;
        /// <summary>
        /// Upkeep on each tick: refreshes the tiles, the ink dots and the tip timeout. While the
        /// toolbar is open and no gesture runs, it also refreshes the undo and redo state.
        /// </summary>
        private void PhotoTick(long now)
        {
        foreach (object child in Tiles.Children)
                if (child is PhotoPage tile) tile.Refresh(now);
        if (Notice.QuestionNumbers is not null) UpdateInkDots();
        if (now > tipUntil) PhotoTip.Visibility = Visibility.Hidden;
        if (pointer == Pointer.None && PhotoBar.Visibility == Visibility.Visible)
                UpdateTools();
        }
        /// <summary>
        /// Replaces the stage with one PhotoPage for a group. Annotations are keyed by the group's
        /// first bitmap, and views by screen and page, so ink and zoom come back when the page is
        /// shown again, separately for each monitor.
        /// </summary>
        private void ShowPhotos(BitmapSource[] group)
        {
        AbortGesture(); Tiles.Children.Clear(); AnswerToggle.Visibility = Visibility.Collapsed;
        bool referenced = Notice.QuestionNumbers is not null;
        // An image more than 2.2 times as tall as it is wide is shown top-aligned and scrollable,
        // like a question.
        bool tallSingle = !referenced && group[0] is not null && group[0].PixelHeight > group[0].PixelWidth * 2.2;
        QuestionScroll.Visibility = Visibility.Collapsed;
        Tiles.Columns = Tiles.Rows = 1; Stage.ClipToBounds = false;
        // Photos reach 144 units into the top and bottom margins, except on question and tall
        // pages. The negative Media margins pull the stage out over the content margins but leave
        // the caption space clear.
        double bleed = referenced || tallSingle ? 0 : 144;
        Thickness spaces = new(ContentGrid.Margin.Left,
                TeacherSignature.Visibility == Visibility.Visible ? 0 : bleed, captionSpace.Right > 0 ? 0 : ContentGrid.Margin.Right, captionSpace.Bottom > 0 ? 0 : bleed);
        Media.Margin = new Thickness(-spaces.Left, -spaces.Top, captionSpace.Right - spaces.Right,
                captionSpace.Bottom - spaces.Bottom);
        var loaded = group[0];
        Media.IsHitTestVisible = loaded is not null;
        // A group whose picture has not loaded shows the loader's status text and takes no input.
        if (loaded is null) { photo = null; SetBar(false); PhotoOverlay.Visibility = Visibility.Collapsed;
                Tiles.Children.Add(new TextBlock { Text = Notice.Pictures!.Status(Page), FontSize = 30,
                        Foreground = Ink("666666"), VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center }); return; }
        if (!Notice.Annotations.TryGetValue(loaded, out var document))
                Notice.Annotations[loaded] = document = referenced ? new PhotoDocument(group) : new PhotoDocument(loaded);
        var layoutKey = (screen.DeviceName, Page % spreads.Count);
        if (!Notice.PhotoViews.TryGetValue(layoutKey, out var view)) Notice.PhotoViews[layoutKey] = view = new();
        photo = new PhotoPage(document, view, document.Bounds) { Inset = spaces, AlignTop = referenced || tallSingle };
        Tiles.Children.Add(photo);
        if (referenced)
        {
                // Reference answers are keyed by 1-based question number; the arrow resets to
                // closed for each new page.
                Notice.ReferenceAnswers.TryGetValue(Page + 1, out photo.Answer);
                if (photo.Answer is not null) AnswerArrow.RenderTransform = Transform.Identity;
        }
        if (photo.AlignTop) photo.SizeChanged += (_, _) => SyncScroll();
        PhotoOverlay.Visibility = Visibility.Visible; tapTime = 0; SetBar(false);
        }
        /// <summary>
        /// Brings the toolbar and pointer previews in line with the current state: highlights,
        /// width and eraser labels, preview sizes and colour, and whether undo, redo and clear are
        /// available.
        /// </summary>
        private void UpdateTools()
        {
        void Mark(Button button, bool on) => button.Background = on ? ActiveTool : Brushes.Transparent;
        void Enable(Button button, bool on) { button.IsEnabled = on; button.Opacity = on ? 1 : .35; }
        if (photo is null) return;
        if (photo.AlignTop) SyncScroll();
        Mark(moveButton, tool == Tool.Move);
        for (int i = 0; i < colorPens.Length; i++) Mark(colorPens[i], tool == Tool.Pen && paintIndex == i);
        bool rubber = tool == Tool.PointEraser;
        for (int i = 0; i < widthButtons.Length; i++)
        {
                Button button = widthButtons[i];
                Mark(button, (rubber ? eraserIndex : widthIndex) == i);
                string label = rubber ? eraserNames[i] + "号橡皮擦" : widthNames[i] + "笔";
                button.ToolTip = label; AutomationProperties.SetName(button, label);
        }
        double diameter = eraserDiameters[eraserIndex];
        RubberPointer.Width = RubberPointer.Height = diameter;
        Canvas.SetLeft(RubberPointer, -diameter / 2);
        Canvas.SetTop(RubberPointer, -diameter / 2);
        Mark(laserButton, tool == Tool.Laser);
        Mark(eraseButton, tool == Tool.PointEraser);
        Enable(undoButton, photo.Document.CanUndo);
        Enable(redoButton, photo.Document.CanRedo);
        // Clear stays enabled while only laser traces remain.
        Enable(clearButton, photo.Document.Ink.Count > 0 || photo.Lasers.Count > 0);
        double nib = widths[widthIndex];
        PenPointer.Width = PenPointer.Height = nib;
        Canvas.SetLeft(PenPointer, -nib / 2);
        Canvas.SetTop(PenPointer, -nib / 2);
        PenPointer.Fill = penColors[paintIndex];
        TrackPointer(Mouse.GetPosition(Media));
        }
        /// <summary>
        /// Aborts any gesture before switching tools. penInUse is reset, so fingers can draw again
        /// until the pen is used.
        /// </summary>
        private void Choose(Tool mode)
        {
        AbortGesture(); tapTime = 0;
        if (mode != Tool.Move) photo?.Layer.WarmUp();
        tool = mode; penInUse = false; UpdateTools();
        }
        /// <summary>
        /// Aborts the gesture, applies an undo, redo or commit to the page's document, then redraws
        /// the layer.
        /// </summary>
        private void Edit(Action<PhotoDocument> change)
        {
        if (photo is null) return;
        AbortGesture(); change(photo.Document);
        photo.Layer.Refresh(); UpdateTools();
        }
        private void ClearInk()
        {
        // Clearing commits an empty stroke set, so it can be undone like any other edit; laser
        // traces are removed separately.
        Edit(d => d.Commit(new StrokeCollection()));
        photo!.Layer.ClearLights();
        UpdateTools();
        }
        /// <summary>
        /// Goes to a 1-based question and optionally publishes it. The number stays pending until
        /// its group has loaded and no gesture runs. Meanwhile the strip centres on it and its
        /// button shows the loading state.
        /// </summary>
        private void RequestNumber(int number, bool publish = true)
        {
        if (publish) Notice.Navigate?.Invoke(number);
        HideNumbers();
        Notice.Feed?.Focus(number);
        pendingNumber = number;
        if (number == Page + 1) { pendingNumber = 0; CenterNumber(number); }
        else if (!TryNavigate()) CenterNumber(number);
        PaintNumbers();
        }
        private bool TryNavigate()
        {
        // Refuses while the target spread is null (not loaded yet) or a gesture is active; Tick
        // and OnPart retry.
        if (pendingNumber < 1 || spreads[pendingNumber - 1] is null || pointer != Pointer.None ||
            fingers.Count > 0 || activePen is not null) return false;
        Interact();
        Page = pendingNumber - 1; pendingNumber = 0; ShowPage(); return true;
        }
        /// <summary>
        /// Feed notification. A positive number means that question's stem has arrived, which may
        /// complete a pending move. A negative number means the answer for question -number has
        /// arrived, and it is attached if that question is on screen.
        /// </summary>
        private void OnPart(int number)
        {
        if (spreads.Count == 0) return;
        if (number > 0)
        {
                spreads[number - 1] = Notice.Feed!.Stems[number - 1];
                if (number == pendingNumber && TryNavigate()) return;
        }
        else if (number < 0 && -number == Page + 1 && photo is not null &&
                 Notice.ReferenceAnswers.TryGetValue(-number, out var answer))
        { photo.Answer = answer; AnswerArrow.RenderTransform = Transform.Identity; SyncScroll(); }
        PaintNumbers();
        }
        /// <summary>
        /// Creates the number buttons once. When not all numbers fit, the strip is paged. It shows
        /// an odd count of buttons so the current one can sit in the middle, and a grid picker
        /// holds every number. For example, 1792 units available keep min(240, 19%) = 240 on each
        /// side, leaving 1312. Thirty questions need 2520, so the strip shows (1312 − 192) / 84 =
        /// 13 numbers, 192 being the three 64-unit buttons. That strip is 1092 wide, and the grid
        /// gets 10 columns.
        /// </summary>
        private void BuildNumbers()
        {
        if (Count < 2) return;
        QuestionNav.Visibility = Visibility.Visible;
        double available = Sheet.Width - ContentGrid.Margin.Left - ContentGrid.Margin.Right;
        double stripAllowance = available - 2 * Math.Min(240, available * 0.19);
        bool paged = Count * NumberPitch > stripAllowance;
        int fit = paged ? Math.Max(1, (int)((stripAllowance - 192) / NumberPitch))
                : Count;
        if (paged && fit % 2 == 0) fit--;
        NumberScroll.Width = fit * NumberPitch;
        NumberPicker.Margin = new Thickness(-ContentGrid.Margin.Left, 0, -ContentGrid.Margin.Right, 0);
        BackNumbers.Visibility = NextNumbers.Visibility = GridToggle.Visibility = Visible(paged);
        // The grid holds as many 84-unit cells per row as fit, from 1 to 10.
        NumberGrid.Width = Math.Max(1, Math.Min(10, Math.Floor((available - 40) / NumberPitch))) * NumberPitch;
        for (int i = 1; i <= Count; i++)
        {
                NumberStrip.Children.Add(NumberButton(i));
                if (paged) NumberGrid.Children.Add(NumberButton(i));
        }
        NumberScroll.ScrollChanged += (_, _) =>
        {
                BackNumbers.Opacity = NumberScroll.HorizontalOffset > 0 ? 1 : .32;
                NextNumbers.Opacity = NumberScroll.HorizontalOffset < NumberScroll.ScrollableWidth ? 1 : .32;
        };
        }
        private Button NumberButton(int number)
        {
        Button button = new() { Style = (Style)FindResource("QuestionNumber"),
                Content = number.ToString(), Tag = Visibility.Collapsed };
        button.FontSize = number < 100 ? 30 : 24;
        AutomationProperties.SetName(button, "第 " + number + " 题");
        button.Click += (_, _) => RequestNumber(number);
        return button;
        }
        /// <summary>
        /// Scrolls so the number's centre lies mid-strip; number 7 in a 1092-wide strip gives 6.5 ×
        /// 84 − 546 = 0.
        /// </summary>
        private void CenterNumber(int number) =>
        NumberScroll.ScrollToHorizontalOffset(Math.Max(0, (number - .5) * NumberPitch - NumberScroll.Width / 2));
        private void ShowQuestionNumber()
        {
        if (Count < 2) return;
        if (NumberStrip.Children.Count == 0) BuildNumbers();
        HideNumbers();
        int number = Page + 1;
        Notice.VisitedQuestions.Add(number);
        PaintNumbers();
        UpdateInkDots();
        CenterNumber(number);
        }
        /// <summary>
        /// Colours the strip and grid buttons. Numbers not loaded yet are grey: they are marked as
        /// loading while pending or being loaded by an unfinished feed, and get a failure tooltip
        /// when the feed has failed. Loaded numbers show selected, visited or unread colours.
        /// </summary>
        private void PaintNumbers()
        {
        if (NumberStrip.Children.Count == 0) return;
        int current = Page + 1;
        for (int i = 1; i <= Count; i++)
        {
                bool selected = i == current, visited = Notice.VisitedQuestions.Contains(i);
                void Paint(UIElement item)
                {
                        Button button = (Button)item;
                        bool ready = spreads[i - 1] is not null;
                        bool pending = !ready && Notice.Feed?.Finished == false &&
                                (pendingNumber == i || Notice.Feed.Loading == i);
                        button.CommandParameter = pending ? "loading" : null;
                        button.ToolTip = !ready && Notice.Feed?.Failed == true ? "加载中断，请重新发送卷码" : null;
                        button.Background = !ready ? PendingFill : selected ? SelectedNumber :
                                visited ? ReadNumber : UnreadNumber;
                        button.Foreground = !ready ? PendingInk : selected ? Brushes.White :
                                visited ? SelectedNumber : NumberInk;
                }
                Paint(NumberStrip.Children[i - 1]);
                if (NumberGrid.Children.Count > 0) Paint(NumberGrid.Children[i - 1]);
        }
        }
        /// <summary>
        /// Sets a button's Tag, which the QuestionNumber template binds to the dot's Visibility,
        /// only when a question gains or loses ink.
        /// </summary>
        private void UpdateInkDots()
        {
        if (Count < 2) return;
        for (int i = 0; i < Count; i++)
        {
                if (spreads[i] is null) continue;
                bool marked = Notice.Annotations.TryGetValue(spreads[i]![0]!, out PhotoDocument? document) && document.Ink.Count > 0;
                int number = i + 1;
                if (marked ? markedQuestions.Add(number) : markedQuestions.Remove(number))
                {
                        ((Button)NumberStrip.Children[i]).Tag = Visible(marked);
                        if (NumberGrid.Children.Count > 0) ((Button)NumberGrid.Children[i]).Tag = Visible(marked);
                }
        }
        }
        private void ScrollNumbersBack(object sender, RoutedEventArgs e) =>
        NumberScroll.ScrollToHorizontalOffset(NumberScroll.HorizontalOffset - NumberScroll.Width);
        private void ScrollNumbersForward(object sender, RoutedEventArgs e) =>
        NumberScroll.ScrollToHorizontalOffset(NumberScroll.HorizontalOffset + NumberScroll.Width);
        private void ScrollNumbersWheel(object sender, MouseWheelEventArgs e)
        {
        // Each wheel notch scrolls three numbers; only the sign of the delta is used.
        NumberScroll.ScrollToHorizontalOffset(NumberScroll.HorizontalOffset - Math.Sign(e.Delta) * NumberPitch * 3);
        e.Handled = true;
        }
        private void HideNumbers()
        {
        NumberPicker.Visibility = Visibility.Collapsed;
        GridToggle.Background = Brushes.Transparent;
        }
        /// <summary>
        /// Marked handled so the backdrop click goes no further.
        /// </summary>
        private void DismissNumbers(object sender, MouseButtonEventArgs e)
        { HideNumbers(); e.Handled = true; }
        private void ToggleNumbers(object sender, RoutedEventArgs e)
        {
        if (NumberPicker.Visibility == Visibility.Visible)
                HideNumbers();
        else
        {
                AbortGesture();
                NumberPicker.Visibility = Visibility.Visible;
                GridToggle.Background = ReadNumber;
                // Opens the grid with the current question's row one row below the top.
                int row = Page / (int)(NumberGrid.Width / NumberPitch);
                PickerScroll.ScrollToVerticalOffset(Math.Max(0, (row - 1) * NumberPitch));
        }
        }
        private static readonly Brush ToolInk = Ink("333333");
        private static readonly string[] paints = ["F13832", "174BE8", "171717"];
        private static readonly string[] paintNames = ["红", "蓝", "黑"];
        /// <summary>
        /// Pen widths and eraser diameters in screen units; Start divides them by the photo scale.
        /// </summary>
        private static readonly string[] widthNames = ["细", "中", "粗"]; private static readonly double[] widths = [3, 7, 14];
        private static readonly double[] eraserDiameters = [16, 32, 64];
        private static readonly string[] eraserNames = ["小", "中", "大"];
        private static readonly Brush ActiveTool = Ink("E4F8EB"),
                SelectedNumber = Ink("07C160"), ReadNumber = Ink("E4F8EB"), UnreadNumber = Ink("F1F1F1"),
                NumberInk = Ink("444444"), PendingInk = Ink("A3A3A3"), PendingFill = Ink("F7F7F7");
        private static readonly Geometry Audible = Geometry.Parse("M25 11Q31 17 25 23 M31 5Q43 17 31 29");
        private static readonly Geometry Muted = Geometry.Parse("M25 11L37 23 M37 11L25 23");
        /// <summary>
        /// On first use, moves the text block off the stage into a sheet-coloured grid inside a
        /// transformed canvas, placed first in the stage under the other layers, so text pages can
        /// be panned and zoomed with the PhotoPage transform. Each call resizes it to the body box
        /// and records the font chosen for the pages.
        /// </summary>
        private void PrepareTextCanvas()
        {
        textPageFont = BodyText.FontSize;
        if (textSurface is null)
        {
                Stage.Children.Remove(Copy);
                textSurface = new Grid { Background = Sheet.Background };
                textSurface.Children.Add(Copy);
                textTransform = new MatrixTransform();
                Canvas surface = new() { IsHitTestVisible = false, RenderTransform = textTransform };
                surface.Children.Add(textSurface);
                Stage.Children.Insert(0, surface);
                Media.Visibility = Visibility.Visible;
        }
        textSurface.Width = Math.Ceiling(bodyW + 40);
        textSurface.Height = Math.Ceiling(bodyH);
        }
        /// <summary>
        /// Shows an annotation page over the current text page. Its document and view are kept per
        /// screen and page, and the document is sized to the text surface.
        /// </summary>
        private void ShowTextPage()
        {
        AbortGesture();
        var key = (screen.DeviceName, Page);
        if (!Notice.TextAnnotations.TryGetValue(key, out var document))
                Notice.TextAnnotations[key] = document = new(new Size(textSurface!.Width, textSurface.Height));
        if (!Notice.PhotoViews.TryGetValue(key, out var view)) Notice.PhotoViews[key] = view = new();
        Tiles.Children.Clear();
        photo = new(document, view, document.Bounds) { TextTransform = textTransform };
        Tiles.Children.Add(photo);
        tapTime = 0; UpdateTools();
        }
        /// <summary>
        /// Only banners change size for the text workspace; expanding refits the window to the full
        /// screen.
        /// </summary>
        private void SetTextWorkspace(bool visible)
        { if (!banner || expandedText == visible) return; expandedText = visible; Fit(); }
        /// <summary>
        /// Treats the video as muted when the slider is at 0 or speaker output is off, and gives
        /// the player a volume of 0 in that case.
        /// </summary>
        private void ShowVolume()
        {
        bool muted = ClipVolume.Value <= 0 || !VideoSpeaker;
        ClipWaves.Data = muted ? Muted : Audible;
        string label = muted ? "取消静音" : "静音";
        ClipMute.ToolTip = label; AutomationProperties.SetName(ClipMute, label);
        if (player is not null) player.Volume = muted ? 0 : ClipVolume.Value;
        }
        /// <summary>
        /// Applies an outside volume given in percent, unless speaker output is off; quiet
        /// suppression forces the volume to 0 and locks the controls.
        /// </summary>
        internal void SetVideoVolume(int percent)
        {
        if (!VideoSpeaker) return;
        ClipMute.IsEnabled = ClipVolume.IsEnabled = !Notice.QuietSuppressed;
        ClipVolume.Value = Notice.QuietSuppressed ? 0 : percent / 100.0;
        }
        /// <summary>
        /// One-time video setup. It hides the text parts, builds the text canvas that holds the
        /// player, and moves the footer into the overlay above the playback bar. It then wires the
        /// controls and opens the first clip.
        /// </summary>
        private void SetupVideo()
        {
        if (player is not null) return;
        Copy.Visibility = Footer.Visibility = Pager.Visibility = Visibility.Collapsed;
        bodyW = Sheet.Width - 40; bodyH = Sheet.Height; PrepareTextCanvas(); ShowTextPage();
        ContentGrid.Children.Remove(Footer);
        ((Grid)VideoControls.Parent).Children.Add(Footer);
        Footer.VerticalAlignment = VerticalAlignment.Bottom;
        // The footer sits above the playback bar, higher when a caption line is shown.
        Footer.Margin = new Thickness(32, 0, 32, raw.Length > 0 ? 174 : 136);
        ClipNav.Visibility = Visible(Notice.Videos.Count > 1);
        ClipPrev.Click += (_, _) => OpenClip(clipIndex - 1);
        ClipNext.Click += (_, _) => OpenClip(clipIndex + 1);
        ClipPlay.Click += (_, _) =>
        {
                // Without a known duration, the play button loads the clip again.
                if (clipSeconds <= 0) { OpenClip(clipIndex); return; }
                if (playing) { player!.Pause(); SetPlaying(false); return; }
                // Pressing play clears the annotations of the paused frame, and a finished clip
                // restarts from the beginning.
                ResetFrame();
                if (ended) player!.Position = TimeSpan.Zero;
                ended = false; player!.Play(); SetPlaying(true);
        };
        PlaybackRow.Width = Math.Max(1100, Sheet.Width - 104);
        ClipMute.IsEnabled = ClipVolume.IsEnabled = VideoSpeaker && !Notice.QuietSuppressed;
        ClipVolume.Value = VideoSpeaker ? Notice.VideoVolume : 0;
        ShowVolume();
        ClipVolume.ValueChanged += (_, _) => ShowVolume();
        ClipMute.Click += (_, _) =>
        {
                // Mute remembers the last volume so that unmuting restores it.
                if (ClipVolume.Value > 0) { lastVolume = ClipVolume.Value; ClipVolume.Value = 0; } else ClipVolume.Value = lastVolume;
        };
        ClipSeek.ValueChanged += (_, value) =>
        {
                if (updatingSeek || clipSeconds <= 0 || player is null) return;
                // Seeking drops the annotations tied to the old frame and leaves drawing mode.
                if (photo!.Document.Ink.Count > 0 || photo.Lasers.Count > 0 || tool != Tool.Move) ResetFrame();
                ended = false; player.Position = TimeSpan.FromSeconds(value.NewValue);
                ClipPlay.Content = playing ? "暂停" : "播放"; toolsUntil = Now + 3500;
        };
        Closed += (_, _) => DropClip();
        OpenClip(0);
        }
        /// <summary>
        /// Discards the current frame's annotation and view and returns to the Move tool.
        /// </summary>
        private void ResetFrame() { AbortGesture();
                Notice.TextAnnotations.Remove((screen.DeviceName, Page));
                Notice.PhotoViews.Remove((screen.DeviceName, Page));
                ShowTextPage(); tool = Tool.Move; }
        /// <summary>
        /// Cancels any fetch, closes and removes the player, and deletes its cached file.
        /// </summary>
        private void DropClip()
        {
        fetching?.Cancel(); fetching = null;
        if (player is not null) { var media = player; player = null; media.Close(); textSurface!.Children.Remove(media); }
        VideoCache.Remove(clipFile); clipFile = null;
        }
        /// <summary>
        /// The footer and toolbar appear with the bar only while a loaded clip is paused.
        /// </summary>
        private void VideoBar(bool visible)
        {
        VideoControls.Visibility = Visible(visible);
        Footer.Visibility = Visible(visible && !playing && clipSeconds > 0);
        SetBar(Footer.Visibility == Visibility.Visible);
        toolsUntil = Now + 3500;
        }
        private void ToggleVideoBar() => VideoBar(VideoControls.Visibility != Visibility.Visible);
        private void SetPlaying(bool value)
        {
        playing = value;
        ClipPlay.Content = ended ? "重播" : playing ? "暂停" : "播放";
        VideoBar(true);
        }
        /// <summary>
        /// Stops the clip and shows the reason; the play button becomes a retry button when any
        /// clip exists.
        /// </summary>
        private void ClipError(string reason)
        {
        DropClip();
        playing = false; clipSeconds = 0;
        ClipSeek.IsEnabled = false; ClipPlay.IsEnabled =
                Notice.Videos.Count > 0;
        ClipPlay.Content = "重试"; ClipTime.Text = "";
        VideoCaption.Text = reason; VideoCaption.Visibility = Visibility.Visible;
        VideoBar(true);
        }
        /// <summary>
        /// Loads clip index into a new player, and the fetch is cancelled after 2 minutes. If
        /// another OpenClip or DropClip has replaced fetching in the meantime, the result is stale
        /// and its file is removed. Playback starts once the media opens with a positive duration
        /// and a video track.
        /// </summary>
        private async void OpenClip(int index)
        {
        DropClip(); ResetFrame(); clipIndex = index; clipSeconds = 0;
        playing = ended = false;
        ClipSeek.IsEnabled = ClipPlay.IsEnabled = false; ClipSeek.Value = 0; ClipTime.Text = "";
        ClipPlay.Content = "播放"; ClipPrev.IsEnabled = index > 0;
        ClipNext.IsEnabled = index + 1 < Notice.Videos.Count;
        ClipNumber.Text = $"{index + 1} / {Notice.Videos.Count}";
        VideoCaption.Visibility = Visibility.Visible;
        VideoCaption.Text = "正在加载视频…"; VideoBar(true);
        if (Notice.Videos.Count == 0) { ClipError("视频已过期，请重新发送"); return; }
        using CancellationTokenSource cancel = new(TimeSpan.FromMinutes(2));
        fetching = cancel;
        try
        {
                string file = await VideoCache.Fetch(Notice.Videos[index], cancel.Token);
                if (fetching != cancel) { VideoCache.Remove(file); return; }
                clipFile = file;
        }
        catch { if (fetching == cancel) ClipError("视频加载失败，请重试或重新发送"); return; }
        finally { if (fetching == cancel) fetching = null; }
        MediaElement clip = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
                ScrubbingEnabled = true, Stretch = Stretch.Uniform, IsHitTestVisible = false,
                Volume = VideoSpeaker ? ClipVolume.Value : 0 };
        player = clip; textSurface!.Children.Add(clip);
        // Events from a player that has since been replaced are ignored by comparing against
        // player.
        clip.MediaFailed += (_, _) => { if (player == clip) ClipError("无法播放此视频，请使用 H.264 编码的 MP4"); };
        clip.MediaOpened += (_, _) =>
        {
                if (player != clip) return;
                if (!clip.NaturalDuration.HasTimeSpan || clip.NaturalDuration.TimeSpan.TotalSeconds <= 0 ||
                    !clip.HasVideo) { ClipError("无法读取视频，请检查格式"); return; }
                clipSeconds = clip.NaturalDuration.TimeSpan.TotalSeconds;
                ClipSeek.Maximum = clipSeconds; ClipSeek.IsEnabled = ClipPlay.IsEnabled = true;
                VideoCaption.Text = raw; VideoCaption.Visibility = Visible(raw.Length > 0);
                SetPlaying(true);
        };
        clip.MediaEnded += (_, _) =>
        {
                if (player != clip) return;
                clip.Pause(); ended = true; SetPlaying(false);
        };
        clip.Source = new Uri(clipFile);
        clip.Play();
        }
        /// <summary>
        /// Hides the bar once the clip plays past the timeout while nobody is using the bar. It
        /// then moves the seek slider and time label, unless the user is dragging the slider.
        /// </summary>
        private void VideoTick(long now)
        {
        if (player is null || clipSeconds <= 0) return;
        if (Notice.QuietSuppressed && ClipVolume.Value > 0) ClipVolume.Value = 0;
        if (playing && now > toolsUntil && !VideoControls.IsMouseOver && !VideoControls.IsMouseCaptureWithin &&
            !VideoControls.AreAnyTouchesCapturedWithin && VideoControls.IsVisible) VideoBar(false);
        if (ClipSeek.IsMouseCaptureWithin || ClipSeek.AreAnyTouchesCapturedWithin) return;
        double current = ended ? clipSeconds : player.Position.TotalSeconds;
        // Formats whole seconds as mm:ss; minutes are not folded into hours.
        string Time(double seconds) => $"{(int)seconds / 60:00}:{(int)seconds % 60:00}";
        updatingSeek = true;
        ClipSeek.Value = current;
        updatingSeek = false;
        ClipTime.Text = Time(current) + " / " + Time(clipSeconds);
        }
}
