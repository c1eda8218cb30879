/*
 * Opens a file or link with its associated program, then finds the window that program shows and
 * brings it to the front maximized. Open records the visible top-level windows before launching,
 * then polls Find. Find scores each candidate window by how well its title matches the file,
 * whether it is new since the launch, and which process owns it. For links, RestoreBrowser works
 * on the chosen browser window. After the launch, errors are logged instead of thrown, so only a
 * missing association or an early cancellation reaches the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenNotice
{
    internal static class FileWindow
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(Visitor visit, IntPtr state);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr w);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr w);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr w);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr w, int command);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr w, int index);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr w, out int pid);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr w, StringBuilder text, int length);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr w, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr w);

        private delegate bool Visitor(IntPtr window, IntPtr state);

        /// <summary>
        /// Matches name only as a whole token, ignoring case. The match must start the title or
        /// follow a space, asterisk, bracket, parenthesis or dash, and it must end the title or be
        /// followed by a closer or a dash. "report.docx - Viewer" matches "report.docx";
        /// "myreport.docx" does not, because 'y' comes before it.
        /// </summary>
        private static bool Matches(string title, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            int index = title.IndexOf(name, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return false;
            }
            int end = index + name.Length;
            return (index == 0 || " *[【(-—".IndexOf(title[index - 1]) >= 0)
                && (end == title.Length || " *]】)-—".IndexOf(title[end]) >= 0);
        }

        /// <summary>
        /// Returns the best-scoring window, or IntPtr.Zero when nothing qualifies or two windows
        /// tie for the top score, so the caller polls again instead of guessing.
        /// </summary>
        private static IntPtr Find(string file, string handler, int launched,
            System.Collections.Generic.Dictionary<IntPtr, string> before,
            bool browser, bool allowSingle)
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            StringBuilder caption = new StringBuilder(1024);
            IntPtr best = IntPtr.Zero;
            int score = 0;
            bool tied = false;
            EnumWindows(delegate (IntPtr w, IntPtr state)
            {
                const int GwlExStyle = -20;
                const int WsExToolWindow = 128;
                // Skips hidden windows, owned windows (GetWindow with 4 asks for the owner),
                // windows without the 65536 style bit, and tool windows.
                if (!IsWindowVisible(w) || GetWindow(w, 4) != IntPtr.Zero
                    || (GetWindowLong(w, -16) & 65536) == 0
                    || (GetWindowLong(w, GwlExStyle) & WsExToolWindow) != 0)
                {
                    return true;
                }
                int pid;
                GetWindowThreadProcessId(w, out pid);
                GetWindowText(w, caption, caption.Capacity);
                string title = caption.ToString();
                string earlierTitle;
                bool isNew = !before.TryGetValue(w, out earlierTitle);
                bool named = Matches(title, file);
                bool namedOrStem = named || Matches(title, stem);
                // For files, a window must name the file or its stem, or else be new and belong to
                // the launched process; a launched pid of 0 rules out the second route.
                if (!browser && !namedOrStem && (!isNew || pid != launched || launched == 0))
                {
                    return true;
                }
                string name;
                try
                {
                    using (Process p = Process.GetProcessById(pid)) { name = p.ProcessName.ToLowerInvariant(); }
                }
                catch { return true; }
                bool wpsWindow = !browser && ext != ".mp4"
                    && (name == "wps" || name == "wpspdf" || name == "et" || name == "wpp");
                // The owning process must be the launched one, the handler, one of the names above
                // (except for .mp4), or Acrobat/Reader for a PDF.
                if (pid != launched && !name.Equals(handler, StringComparison.OrdinalIgnoreCase)
                    && !wpsWindow && !(ext == ".pdf" && (name == "acrord32" || name == "acrobat")))
                {
                    return true;
                }
                // Example: a new window from the launched pid whose title shows only the stem
                // scores 4+2+1=7; the full file name would give 8+2+1=11.
                int s = (named ? 8 : namedOrStem ? 4 : 0) + (isNew ? 2 : 0) + (pid == launched ? 1 : 0);
                if (browser)
                {
                    // Browser score: 8 for a window that is new, 6 for one whose title changed
                    // since the snapshot, and otherwise 0, which is kept only once allowSingle is
                    // set. The foreground window gets 2 more, and every kept window gets 1, so the
                    // score is at least 1.
                    s = isNew ? 8 : earlierTitle != title ? 6 : 0;
                    if (s == 0 && !allowSingle)
                    {
                        return true;
                    }
                    if (w == GetForegroundWindow())
                    {
                        s += 2;
                    }
                    s++;
                }
                if (s > score)
                {
                    score = s;
                    best = w;
                    tied = false;
                }
                else if (s == score)
                {
                    tied = true;
                }
                return true;
            }, IntPtr.Zero);
            return tied ? IntPtr.Zero : best;
        }

        /// <summary>
        /// Tries up to five times to restore, maximize and focus the window, and stops once it is
        /// maximized, not minimized and in the foreground. It gives up if the window is hidden or
        /// its process id is 0 or has changed.
        /// </summary>
        private static async Task RestoreBrowser(IntPtr w, CancellationToken token)
        {
            int original;
            GetWindowThreadProcessId(w, out original);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int current;
                GetWindowThreadProcessId(w, out current);
                if (original == 0 || current != original || !IsWindowVisible(w))
                {
                    return;
                }
                if (IsIconic(w))
                {
                    // Command 9 restores a minimized window and 3 maximizes; the pause lets the
                    // restore finish before the state is read again.
                    ShowWindowAsync(w, 9);
                    await Task.Delay(150, token);
                }
                if (!IsZoomed(w) || IsIconic(w))
                {
                    ShowWindowAsync(w, 3);
                }
                SetForegroundWindow(w);
                await Task.Delay(180, token);
                if (IsZoomed(w) && !IsIconic(w) && GetForegroundWindow() == w)
                {
                    return;
                }
            }
        }

        internal static async Task Open(string path, CancellationToken token, bool browser = false)
        {
            token.ThrowIfCancellationRequested();
            FileAssociation association = FileAssociation.Resolve(browser ? "https" : Path.GetExtension(path), true);
            if (association == null)
            {
                throw new NotSupportedException("没有可用的打开程序");
            }
            // Keys mark windows that already existed, so Find can spot new ones. In browser mode
            // only the handler's windows are kept, with their titles, so a changed title shows
            // that a new tab opened in an existing window.
            var before = new System.Collections.Generic.Dictionary<IntPtr, string>();
            StringBuilder caption = new StringBuilder(1024);
            EnumWindows(delegate (IntPtr w, IntPtr state)
            {
                if (IsWindowVisible(w))
                {
                    if (browser)
                    {
                        int owner;
                        GetWindowThreadProcessId(w, out owner);
                        try
                        {
                            using (Process p = Process.GetProcessById(owner))
                            {
                                if (!p.ProcessName.Equals(association.Handler, StringComparison.OrdinalIgnoreCase))
                                {
                                    return true;
                                }
                            }
                        }
                        catch { return true; }
                        GetWindowText(w, caption, caption.Capacity);
                    }
                    before[w] = browser ? caption.ToString() : null;
                }
                return true;
            }, IntPtr.Zero);
            token.ThrowIfCancellationRequested();
            int pid = association.Launch(path);
            // The item is already open at this point, so cancellation ends quietly and other
            // errors are only logged.
            try
            {
                string file = browser ? "" : Path.GetFileName(path);
                string handler = association.Handler;
                // Polls up to 32 times: 100 ms apart for the first five tries, then 250 ms, about
                // 7 s of waiting in all.
                for (int i = 0; i < 32; i++)
                {
                    await Task.Delay(i < 5 ? 100 : 250, token);
                    IntPtr w = Find(file, handler, pid, before, browser, i >= 5);
                    if (w == IntPtr.Zero)
                    {
                        continue;
                    }
                    if (browser)
                    {
                        await RestoreBrowser(w, token);
                        return;
                    }
                    if (!IsZoomed(w) || IsIconic(w))
                    {
                        ShowWindowAsync(w, 3);
                    }
                    SetForegroundWindow(w);
                    await Task.Delay(180, token);
                    // From the sixth try on, the first window found ends the loop whether or not
                    // it stayed maximized.
                    if ((IsZoomed(w) && !IsIconic(w)) || i >= 5)
                    {
                        return;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { Log.Info("文件窗口调整失败 " + error.GetType().Name); }
        }
    }
}
