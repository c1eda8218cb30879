/*
 * Loads the application icon embedded as a manifest resource at 32×32 and returns an independent
 * copy that the caller must dispose.
 */
using System.Drawing;
using System.Reflection;

namespace ScreenNotice
{
    internal static class TrayIcon
    {
        public static Icon Create()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ScreenNotice.app.ico"))
            using (var icon = new Icon(stream, 32, 32)) return (Icon)icon.Clone();
        }
    }
}
