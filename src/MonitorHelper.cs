/*
 * Turns the monitor setting into WinForms screens and converts WinForms pixel rectangles into WPF
 * device-independent units for placing windows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using Rect = System.Windows.Rect;
using Screen = System.Windows.Forms.Screen;
using Window = System.Windows.Window;

namespace ScreenNotice
{
    static class MonitorHelper
    {
        /// <summary>
        /// 解析目标显示器列表（primary / secondary / all / 1-based 序号）。
        /// </summary>
        public static Screen[] ResolveScreens(string mode)
        {
            Screen[] all = Screen.AllScreens;
            if (all == null || all.Length == 0)
                return new[] { Screen.PrimaryScreen };

            // Null means primary; matching ignores case and surrounding spaces.
            string m = (mode ?? "primary").Trim().ToLowerInvariant();
            if (m == "all")
                return all;
            if (m == "secondary")
            {
                // First non-primary screen in AllScreens order; with one monitor this is the
                // primary screen.
                Screen sec = all.FirstOrDefault(s => !s.Primary);
                return new[] { sec ?? Screen.PrimaryScreen };
            }
            int idx;
            // Numbers are 1-based in AllScreens order; out-of-range numbers and unknown words fall
            // back to the primary screen.
            if (int.TryParse(m, out idx) && idx >= 1 && idx <= all.Length)
                return new[] { all[idx - 1] };
            return new[] { Screen.PrimaryScreen };
        }

        /// <summary>将 WinForms bounds 从 GDI 像素转为 WPF 设备无关单位。</summary>
        public static Rect ToDipRect(Window win, Rectangle pxRect)
        {
            var src = System.Windows.PresentationSource.FromVisual(win);
            // A presented window supplies its own device-to-DIP transform, which follows that
            // window's DPI.
            if (src?.CompositionTarget != null)
            {
                System.Windows.Media.Matrix m = src.CompositionTarget.TransformFromDevice;
                var p1 = m.Transform(new System.Windows.Point(pxRect.Left, pxRect.Top));
                var p2 = m.Transform(new System.Windows.Point(pxRect.Right, pxRect.Bottom));
                return new Rect(p1, p2);
            }
            // Otherwise the desktop DPI is used: at 144 DPI the scale is 96/144, so a 2880×1620
            // rectangle becomes 1920×1080.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                double scaleX = 96.0 / g.DpiX;
                double scaleY = 96.0 / g.DpiY;
                return new Rect(pxRect.Left * scaleX, pxRect.Top * scaleY,
                                pxRect.Width * scaleX, pxRect.Height * scaleY);
            }
        }
    }
}
