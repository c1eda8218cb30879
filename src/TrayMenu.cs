/*
 * Renders tray drop-down menus in a flat white style with rounded highlights, a header row with
 * icon and connection status, and symbol-font glyphs. Style attaches the renderer to a menu and
 * its submenus; each Item checks that its owner uses this renderer before drawing itself and
 * otherwise falls back to default sizing and painting. Pixel sizes go through Scale, which grows
 * them with the menu font's height.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenNotice
{
    internal sealed class TrayMenu : ToolStripRenderer
    {
        /// <summary>
        /// Shared palette: Ink for normal text, Accent for highlights and the connected dot, Line
        /// for the border and separators, Muted for disabled items and inactive marks.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(25, 25, 25);
        static readonly Color Accent = Color.FromArgb(7, 193, 96);
        static readonly Color Line = Color.FromArgb(226, 226, 226);
        static readonly Color Muted = Color.FromArgb(102, 102, 102);

        /// <summary>
        /// Menu item whose glyph is either a symbol-font character drawn at the left or the marker
        /// "title", which turns it into the header row; Value holds the status text drawn on that
        /// header.
        /// </summary>
        internal sealed class Item : ToolStripMenuItem
        {
            readonly string glyph;
            public string Value { get; set; }

            public Item(string text, string symbol, EventHandler click = null)
                : base(text, null, click) { glyph = symbol; }

            /// <summary>
            /// Fixed width of 236 scaled pixels, which with the 1-pixel side padding set by Style
            /// fills the 238 minimum width; the title row is taller than the others.
            /// </summary>
            public override Size GetPreferredSize(Size constraint) =>
                !(Owner?.Renderer is TrayMenu) ? base.GetPreferredSize(constraint)
                    : new Size(S(236), S(glyph == "title" ? 38 : 32));
            protected override void OnPaint(PaintEventArgs e)
            {
                // An item placed in a menu not styled by Style paints the default way.
                if (!(Owner?.Renderer is TrayMenu)) { base.OnPaint(e); return; }
                var g = e.Graphics;
                // The saved state is restored at the end so the anti-alias setting does not carry
                // into the rest of the strip's painting.
                var state = g.Save(); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                int width = Width; int midY = Height / 2;
                bool active = Enabled && (Selected || Pressed);
                // Two particular glyphs mark a danger item, which gets a reddish highlight and red
                // text while hovered or pressed.
                bool danger = glyph == "\uE7E8" || glyph == "\uE8CD";
                Color ink = !Enabled ? Muted : danger && active ? Color.Firebrick : Ink;
                // The highlight is inset 4 scaled pixels on each side and 1 at top and bottom,
                // with a 4-pixel corner radius.
                if (active) Pill(g, danger ? Color.FromArgb(255, 238, 238) : Color.FromArgb(228, 248, 235),
                    S(4), S(1), width - S(8), Height - S(2), S(4));
                if (glyph == "title")
                {
                    // TrayIcon.Create returns a new icon on each call, so it is disposed right
                    // after drawing.
                    using (var icon = TrayIcon.Create()) g.DrawIcon(icon, new Rectangle(S(15), midY - S(10), S(20), S(20)));
                    Words("屏幕通知", S(42), S(64), Ink, 13, true);
                    Words(AutoUpdater.Current, S(106), S(42), Color.FromArgb(128, 128, 128), 11);
                    // The dot and status text turn green only when Value matches the connected
                    // text exactly; any other value, null included, draws muted.
                    bool connected = Value == "已连接";
                    Dot(connected ? Accent : Muted, width - S(57), S(4));
                    Words(Value, width - S(49), S(48), connected ? Color.FromArgb(0, 134, 74) : Muted, 12);
                }
                else
                {
                    // Toggle items show only a check mark, and only when checked; other items show
                    // a check when checked or an arrow when they have a submenu.
                    bool toggle = CheckOnClick;
                    // One glyph is swapped for another while the item is unchecked, so that item's
                    // left symbol follows its state.
                    Words(glyph == "\uE767" && !Checked ? "\uE74F" : glyph,
                        S(12), S(26), active ? danger ? ink : Accent : Muted, 14, symbol: true);
                    // The text box stops further from the right edge whenever a trailing mark may
                    // be drawn, leaving room for it; longer text ends in an ellipsis.
                    Words(Text, S(44), width - S(toggle || HasDropDownItems || Checked ? 94 : 56), ink, 13);
                    if (toggle) { if (Checked) Words("\uE73E", width - S(36), S(22), Accent, 13, symbol: true); }
                    else if (HasDropDownItems || Checked) Words(Checked ? "\uE73E" : "\uE76C",
                        width - S(36), S(22), Checked ? Accent : Muted, 12, symbol: true);
                }
                g.Restore(state);

                // Draws one line vertically centred over the full item height, creating and
                // disposing a pixel-sized font per call; symbols are also centred horizontally,
                // and NoPrefix keeps ampersands literal.
                void Words(string text, int x, int w, Color color, int size = 14, bool bold = false, bool symbol = false)
                {
                    using (var font = new Font(symbol ? "Segoe MDL2 Assets" : "Microsoft YaHei UI", S(size),
                        bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                        TextRenderer.DrawText(g, text, font, new Rectangle(x, 0, w, Height), color,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                            | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
                            | (symbol ? TextFormatFlags.HorizontalCenter : 0));
                }
                // Fills a circle of radius r centred on x and the item's vertical middle.
                void Dot(Color color, int x, int r)
                {
                    using (var brush = new SolidBrush(color)) g.FillEllipse(brush, x - r, midY - r, r * 2, r * 2);
                }
            }
            int S(int n) => TrayMenu.Scale(Font, n);
        }

        /// <summary>
        /// Does nothing in high-contrast mode or when the symbol font is absent, since GDI+ then
        /// substitutes another family and the probe's Name differs; the menu keeps its default
        /// look.
        /// </summary>
        public static void Style(ToolStripDropDownMenu menu)
        {
            using (var probe = new Font("Segoe MDL2 Assets", 12f))
                if (SystemInformation.HighContrast || probe.Name != "Segoe MDL2 Assets") return;
            // The corner attribute needs a window handle, so it is set from HandleCreated rather
            // than now.
            menu.HandleCreated += (sender, args) =>
            {
                int corner = 3; DwmSetWindowAttribute(menu.Handle, 33, ref corner, 4);
            };
            menu.ShowImageMargin = menu.ShowCheckMargin = false;
            menu.BackColor = Color.White;
            menu.Renderer = new TrayMenu();
            menu.MinimumSize = new Size(Scale(menu.Font, 238), 0);
            int pad = Scale(menu.Font, 6);
            menu.Padding = new Padding(1, pad, 1, pad);
            // Recurses into each submenu so nested drop-downs get the same renderer and layout;
            // only items present at call time are visited.
            foreach (ToolStripItem item in menu.Items)
                if (item is ToolStripMenuItem parent && parent.HasDropDownItems) Style((ToolStripDropDownMenu)parent.DropDown);
        }

        /// <summary>
        /// A 16-pixel font height is the base: at height 16, 32 stays 32; at height 24, 32 becomes
        /// 48, and Math.Round keeps odd results from truncating.
        /// </summary>
        static int Scale(Font font, int px) => (int)Math.Round(px * font.Height / 16.0);

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) => e.Graphics.Clear(Color.White);
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var pen = new Pen(Line)) e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // The separator is inset 13 scaled pixels at each end and drawn at half the item
            // height.
            int inset = Scale(e.Item.Font, 13), y = e.Item.Height / 2;
            using (var pen = new Pen(Line)) e.Graphics.DrawLine(pen, inset, y, e.Item.Width - inset, y);
        }
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        /// <summary>
        /// Fills a rounded rectangle built from four quarter arcs of diameter 2*radius, clockwise
        /// from the top-left corner; CloseFigure joins them with straight edges.
        /// </summary>
        static void Pill(Graphics g, Color color, int x, int y, int w, int h, int radius)
        {
            int d = radius * 2;
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            using (var brush = new SolidBrush(color))
            {
                path.AddArc(x, y, d, d, 180, 90); path.AddArc(x + w - d, y, d, d, 270, 90);
                path.AddArc(x + w - d, y + h - d, d, d, 0, 90); path.AddArc(x, y + h - d, d, d, 90, 90);
                path.CloseFigure(); g.FillPath(brush, path);
            }
        }
    }
}
