/*
 * Grabs the first screen chosen by the monitor setting, scales it to at most maxWidth pixels wide
 * keeping the aspect ratio, and returns it as a base64 JPEG data URL.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Screen = System.Windows.Forms.Screen;

namespace ScreenNotice
{
    static class ScreenCapture
    {
        /// <summary>截取目标显示器（首个）并输出 JPEG data URL（供发送面板预览）。</summary>
        public static string CaptureThumbnailDataUrl(string monitorMode, int maxWidth = 960)
        {
            var screens = MonitorHelper.ResolveScreens(monitorMode);
            // Falls back to the primary screen if no screen was resolved.
            var sc = screens.Length > 0 ? screens[0] : Screen.PrimaryScreen;
            Rectangle b = sc.Bounds;
            using (var bmp = new Bitmap(b.Width, b.Height))
            using (var g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(b.Left, b.Top, 0, 0, b.Size);
                // Only shrinks: a 1920×1080 screen with maxWidth 960 gives scale 0.5 and a 960×540
                // thumbnail; narrower screens keep scale 1.
                double scale = Math.Min(1.0, (double)maxWidth / Math.Max(1, b.Width));
                int tw = Math.Max(1, (int)Math.Round(b.Width * scale));
                int th = Math.Max(1, (int)Math.Round(b.Height * scale));
                using (var thumb = new Bitmap(tw, th))
                using (var tg = Graphics.FromImage(thumb))
                using (var ms = new MemoryStream())
                {
                    tg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    tg.DrawImage(bmp, 0, 0, tw, th);
                    // Uses the system JPEG encoder at quality 72 when found; otherwise saves with
                    // default JPEG settings.
                    var enc = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    if (enc != null)
                    {
                        using (var ep = new EncoderParameters(1))
                        {
                            ep.Param[0] = new EncoderParameter(Encoder.Quality, 72L);
                            thumb.Save(ms, enc, ep);
                        }
                    }
                    else
                        thumb.Save(ms, ImageFormat.Jpeg);
                    return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }
}
