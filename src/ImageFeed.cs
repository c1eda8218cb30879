/*
 * Downloads a notice's page images in the background and stores each one at its own index in
 * notice.Images. The first Focus call starts one download loop, or two when there are several
 * pages. Both loops share the per-page arrays and the remaining counter. A failed page is retried
 * with growing delays until it has failed 24 times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ScreenNotice
{
    internal sealed class ImageFeed
    {
        private const int RetryLimit = 24;
        private readonly Notice notice;
        private readonly List<string> urls;
        private readonly string origin;
        /// <summary>
        /// attempts, due and busy are per page: failures so far, earliest time of the next try, and
        /// whether a loop is fetching the page now.
        /// </summary>
        private readonly int[] attempts;
        private readonly DateTime[] due;
        private readonly bool[] busy;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private int focus;
        /// <summary>
        /// Pages neither loaded nor abandoned; the loops stop when this reaches 0.
        /// </summary>
        private int remaining;
        private bool started;

        internal event Action<int> Changed;

        /// <summary>
        /// 0 attempts reads as loading, 1 to 23 as retrying, and 24 as failed; pages are numbered
        /// from 1 for display.
        /// </summary>
        internal string Status(int page)
        {
            if (attempts[page] >= RetryLimit)
            {
                return "第 " + (page + 1) + " 页加载失败，请重新发送";
            }
            return attempts[page] <= 0 ? "正在加载第 " + (page + 1) + " 页…" : "第 " + (page + 1) + " 页连接中断，正在重试…";
        }

        internal ImageFeed(Notice n, string server, List<string> paths)
        {
            notice = n;
            origin = server.TrimEnd('/');
            urls = paths;
            remaining = paths.Count;
            attempts = new int[remaining];
            due = new DateTime[remaining];
            busy = new bool[remaining];
            notice.Images.AddRange(new BitmapSource[remaining]);
        }

        internal void Cancel()
        {
            stop.Cancel();
        }

        /// <summary>
        /// Later calls only move the page where the scan starts; the loops are started without
        /// being awaited.
        /// </summary>
        internal void Focus(int page)
        {
            focus = page;
            if (started)
            {
                return;
            }
            started = true;
            Pump();
            if (urls.Count > 1)
            {
                Pump();
            }
        }

        private async Task Pump()
        {
            CancellationToken token = stop.Token;
            while (remaining > 0 && !token.IsCancellationRequested)
            {
                int index = -1;
                // Picks the first page, counting from the focus and wrapping around, that is free,
                // not exhausted, still empty and due. With 5 pages and focus 3, the order is 3, 4,
                // 0, 1, 2.
                for (int offset = 0; offset < urls.Count; offset++)
                {
                    int p = (focus + offset) % urls.Count;
                    if (!busy[p] && attempts[p] < RetryLimit && notice.Images[p] == null && due[p] <= DateTime.UtcNow)
                    {
                        index = p;
                        break;
                    }
                }
                if (index < 0)
                {
                    try { await Task.Delay(400, token); } catch (OperationCanceledException) { break; }
                    continue;
                }
                busy[index] = true;
                BitmapSource image = await Task.Run(() => Download(urls[index], token));
                if (token.IsCancellationRequested)
                {
                    return;
                }
                busy[index] = false;
                if (image == null)
                {
                    int failures = ++attempts[index];
                    // The delay doubles from 500 ms and is capped at 30 s: failure 1 waits 0.5 s,
                    // failure 6 waits 16 s, and from failure 7 the 32 s figure is cut to 30 s.
                    due[index] = DateTime.UtcNow.AddMilliseconds(Math.Min(30000, 500 * (1 << Math.Min(6, failures - 1))));
                    if (failures == RetryLimit)
                    {
                        remaining--;
                    }
                    if (failures == 1)
                    {
                        Log.Info(string.Format("消息 #{0} 第 {1} 页下载失败，自动重试", notice.Id, index + 1));
                    }
                }
                else
                {
                    notice.Images[index] = image;
                    if (index == 0)
                    {
                        notice.Image = image;
                    }
                    remaining--;
                    if (remaining == 0 && !notice.Images.Contains(null))
                    {
                        Log.Info(string.Format("消息 #{0} 已加载全部 {1} 页", notice.Id, urls.Count));
                    }
                }
                // Changed fires only when the Status text changes: on success, on the first
                // failure and on the last one.
                if (image != null || attempts[index] == 1 || attempts[index] == RetryLimit)
                {
                    Changed?.Invoke(index);
                }
            }
        }

        /// <summary>
        /// Returns null on any failure, which Pump counts as a failed attempt.
        /// </summary>
        private BitmapSource Download(string path, CancellationToken token)
        {
            const int limit = 10 * 1024 * 1024;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + path);
                request.Timeout = request.ReadWriteTimeout = 12000;
                request.AllowAutoRedirect = false;
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream remote = response.GetResponseStream())
                using (MemoryStream bytes = new MemoryStream())
                {
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit)
                    {
                        return null;
                    }
                    byte[] buffer = new byte[32 * 1024];
                    int n;
                    while ((n = remote.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (bytes.Length + n > limit)
                        {
                            return null;
                        }
                        bytes.Write(buffer, 0, n);
                    }
                    // A ContentLength of -1 means the server sent no length, so only an empty body
                    // is rejected; otherwise a short body counts as a broken transfer.
                    if (bytes.Length == 0 || response.ContentLength >= 0 && bytes.Length != response.ContentLength)
                    {
                        return null;
                    }
                    bytes.Position = 0;
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit. Freeze lets the image built
                    // on this worker thread be used on another thread.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = bytes;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (WebException error)
            {
                error.Response?.Close();
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
