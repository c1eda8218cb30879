/*
 * Downloads MP4 clips into a cache folder under the data directory and deletes them again. Fetch
 * writes each clip to a fresh randomly named file and returns its path, which the caller owns and
 * later hands to Remove; Prune clears clips last written over a minute ago.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenNotice
{
    internal static class VideoCache
    {
        static readonly string Folder = Path.Combine(AppConfig.DataDir, "VideoCache");
        internal static void Remove(string file)
        {
            if (file == null) return;
            // Only IO and access errors are swallowed, for instance a file still open for
            // playback; such a file stays until a later Prune.
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        internal static void Prune()
        {
            try
            {
                if (!Directory.Exists(Folder)) return;
                foreach (string file in Directory.EnumerateFiles(Folder, "*.mp4"))
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddMinutes(-1)) Remove(file);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        internal static async Task<string> Fetch(Uri url, CancellationToken token)
        {
            Directory.CreateDirectory(Folder);
            // A GUID name opened with FileMode.CreateNew keeps concurrent fetches from writing the
            // same file.
            string file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".mp4");
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false;
                // Cancellation aborts the request, ending a pending response or read with an
                // exception.
                using (token.Register(request.Abort))
                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                using (var input = response.GetResponseStream())
                {
                    // The server must declare a length from 1 byte to 50 MiB and a content type of
                    // exactly video/mp4; anything else, including an unknown length of -1, is
                    // rejected before writing.
                    if (response.ContentLength <= 0 || response.ContentLength > 52428800
                        || response.ContentType != "video/mp4") throw new InvalidDataException();
                    using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        await input.CopyToAsync(output, 81920, token).ConfigureAwait(false);
                        // A short body, such as from a dropped connection, fails this check so a
                        // truncated file is not returned.
                        if (output.Length != response.ContentLength) throw new InvalidDataException();
                    }
                }
                return file;
            }
            catch { Remove(file); throw; }
        }
    }
}
