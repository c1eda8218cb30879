/*
 * Turns text notices that hold a short code into fullscreen question images. Parse extracts the
 * code. TryStart then starts a background load, either from the online bank through a PaperFeed
 * when a config and a positive notice id exist, or from a local adapter process when a local
 * config file exists. Both routes read the same record stream of images; Decode rewrites the
 * notice in place, and Error turns it into a plain message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;

namespace ScreenNotice
{
    static class QuestionBank
    {
        static readonly string Config =
            Path.Combine(AppConfig.DataDir, "question-bank.json");
        /// <summary>
        /// An optional 题码 or 卷码 label, an optional colon, then exactly 4 or 6 ASCII letters or
        /// digits, with nothing else in the trimmed text.
        /// </summary>
        static readonly Regex Code =
            new Regex(@"^(?:(题码|卷码)\s*[:：]?\s*)?([A-Za-z0-9]{4}|[A-Za-z0-9]{6})$",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// The code is upper-cased and must contain both a digit and a letter. A label must fit the
        /// length: 4 characters with 卷码, 6 with 题码. "卷码: ab12" gives "AB12", "题码 AB12" gives null
        /// and "123456" gives null.
        /// </summary>
        internal static string Parse(string text)
        {
            var match = Code.Match((text ?? "").Trim());
            var value = match.Groups[2].Value.ToUpperInvariant();
            if (!match.Success ||
                !Regex.IsMatch(value, "[0-9]") ||
                !Regex.IsMatch(value, "[A-Z]"))
                return null;
            var kind = match.Groups[1].Value;
            return kind.Length == 0 ||
                kind == (value.Length == 4 ? "卷码" : "题码") ? value : null;
        }

        /// <summary>
        /// Returns false when nothing was started, leaving loading null. With a config, loading is
        /// the feed's Ready task and resolution continues in the background; the 4-character length
        /// selects the paper wording of the not-found message.
        /// </summary>
        internal static bool TryStart(Notice notice, AppConfig config, out Task loading)
        {
            loading = null;
            if (notice.Type != "text") return false;
            string text = string.IsNullOrWhiteSpace(notice.DingTalkText)
                ? notice.Text : notice.DingTalkText;
            string code = Parse(text);
            if (code == null) return false;
            if (config != null && notice.Id > 0)
            {
                PaperFeed feed = notice.Feed = new PaperFeed(notice, config);
                loading = feed.Ready;
                Task.Run(() =>
                {
                    ResolveCloud(notice, feed, code.Length == 4);
                });
            }
            else if (config == null && File.Exists(Config))
            {
                loading = Task.Run(() =>
                {
                    Resolve(notice, code, true);
                });
            }
            else return false;
            return true;
        }

        /// <summary>
        /// A body with a parsable X-Paper-Count is handed to the feed in streaming form; otherwise
        /// the feed is detached and the whole body is decoded as one stream. Errors are reported on
        /// the notice only while the feed is not yet Ready; after that the feed is finished with
        /// true. A cancelled feed stays silent.
        /// </summary>
        static void ResolveCloud(Notice notice, PaperFeed feed, bool paper)
        {
            try
            {
                HttpWebRequest request = feed.CreateRequest(0, 0);
                using (feed.Watch(request))
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new BinaryReader(response.GetResponseStream()))
                {
                    // Any non-200 status, other content type, or declared length over 33554432
                    // bytes is rejected before reading.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        response.ContentType != "application/octet-stream" ||
                        response.ContentLength > 33554432)
                        throw new InvalidDataException();
                    int count;
                    if (int.TryParse(response.Headers["X-Paper-Count"], out count))
                    {
                        feed.Read(reader, count);
                        feed.Finish(false);
                    }
                    else
                    {
                        notice.Feed = null;
                        Decode(notice, reader);
                    }
                }
            }
            catch (WebException exception)
            {
                using (var response = exception.Response as HttpWebResponse)
                {
                    // Returning here still runs the finally below, which releases a feed that
                    // never became ready.
                    if (feed.Cancelled) return;
                    if (feed.Ready.IsCompleted) feed.Finish(true);
                    else
                    {
                        // A missing response, such as a timeout or connection failure, counts as
                        // status 0 and falls to the generic cannot-connect message.
                        int status = response == null ? 0 : (int)response.StatusCode;
                        if (status == 422)
                            Error(notice, paper
                                ? "公网题库未找到可用的试卷。\n请核对卷码，并确认已在公网题库分享。"
                                : "公网题库未找到可用的题目。\n请核对题码，并确认已在公网题库分享。");
                        else if (status == 404 || status == 403)
                            Error(notice, "通知已过期或设备未获授权，请检查绑定后重新发送。");
                        else
                            Error(notice, status == 429
                                ? "题库繁忙，请稍后重新发送"
                                : "题库暂时无法连接，请稍后重新发送");
                    }
                }
            }
            catch (Exception)
            {
                if (feed.Ready.IsCompleted) feed.Finish(true);
                else if (!feed.Cancelled) Error(notice, "题目加载失败，请稍后重新发送");
            }
            finally
            {
                // Only a feed that never reached Ready is detached and released; a ready feed
                // stays on the notice.
                if (!feed.Ready.IsCompleted)
                {
                    notice.Feed = null;
                    feed.Release();
                }
            }
        }

        /// <summary>
        /// Reads exactly `size` bytes, or throws EndOfStreamException when the stream ends early.
        /// The image must be 1600 pixels wide and at most 1000 high; reading those sizes forces the
        /// decode. Freezing lets an image built on a worker thread be used by the UI thread.
        /// </summary>
        internal static BitmapSource ReadStrip(BinaryReader reader, int size)
        {
            byte[] data = reader.ReadBytes(size);
            if (data.Length != size) throw new EndOfStreamException();
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(data, false);
            image.CacheOption = BitmapCacheOption.Default;
            image.EndInit();
            if (image.PixelWidth != 1600 || image.PixelHeight > 1000)
                throw new InvalidDataException();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// The stream is pairs of Int32 number and Int32 size, each followed by that many bytes of
        /// image, ending at (0, 0). A negative number marks an answer strip for the question strip
        /// just before it. Records (1,a), (-1,b), (2,c), (0,0) give strips [a,c], numbers [1,2] and
        /// ReferenceAnswers[1] = [b].
        /// </summary>
        static void Decode(Notice notice, BinaryReader reader)
        {
            var strips = new List<BitmapSource>();
            var numbers = new List<int>();
            int total = 0, count = 0;
            while (true)
            {
                int number = reader.ReadInt32();
                int size = reader.ReadInt32();
                if (number == 0 && size == 0) break;
                bool answers = number < 0;
                if (answers) number = -number;
                // Limits: numbers 1..100, each image 1..5000000 bytes, 64000000 bytes and 600
                // records in total, at most 300 question strips, and answers only directly after
                // their question's number. Any breach throws before the bytes are read.
                if (number < 1 || number > 100 || size < 1 || size > 5000000 ||
                    (total += size) > 64000000 || ++count > 600 ||
                    (answers && (numbers.Count == 0 ||
                        numbers[numbers.Count - 1] != number)) ||
                    (!answers && strips.Count >= 300))
                    throw new InvalidDataException();
                BitmapSource image = ReadStrip(reader, size);
                if (answers)
                {
                    List<BitmapSource> answerStrips;
                    // Answer strips go straight onto the notice, so answers read before a later
                    // failure stay in ReferenceAnswers.
                    if (!notice.ReferenceAnswers.TryGetValue(number, out answerStrips))
                        notice.ReferenceAnswers[number] = answerStrips =
                            new List<BitmapSource>();
                    answerStrips.Add(image);
                }
                else
                {
                    strips.Add(image);
                    numbers.Add(number);
                }
            }
            // A stream with no question strips is rejected, and the notice keeps its text form.
            if (strips.Count == 0) throw new InvalidDataException();
            notice.Type = "image";
            notice.Style = "fullscreen";
            notice.DingTalkText = notice.SpeechText = notice.Text = "";
            notice.Tts = false;
            notice.Images = strips;
            notice.Image = strips[0];
            notice.QuestionNumbers = numbers;
        }

        /// <summary>
        /// Runs node.exe from the configured root with the adapter script, hands the code on stdin
        /// and decodes stdout. A timer kills the process after 90 seconds, so a hung adapter ends
        /// in a stream error. Failures show messages only when explicitCode is true; otherwise they
        /// leave the notice unchanged.
        /// </summary>
        internal static void Resolve(Notice notice, string code, bool explicitCode)
        {
            try
            {
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(Config));
                string root = values["root"];
                var start = new ProcessStartInfo
                {
                    FileName = Path.Combine(root, ".local", "tools", "node.exe"),
                    Arguments = "\"" + values["adapter"] + "\"",
                    WorkingDirectory = root,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                start.EnvironmentVariables["SCREEN_BANK_BRIDGE"] = values["bridge"];
                start.EnvironmentVariables["SCREEN_BANK_STYLE"] = AutoUpdater.StyleFile;
                start.EnvironmentVariables["SCREEN_BANK_ANSWERS"] = "1";
                using (var process = Process.Start(start))
                using (new Timer(_ => { try { process.Kill(); } catch { } }, null, 90000, -1))
                using (var reader = new BinaryReader(process.StandardOutput.BaseStream))
                {
                    try
                    {
                        // Stderr is read asynchronously with no handler, which keeps the pipe
                        // drained so the adapter cannot block on it.
                        process.BeginErrorReadLine();
                        // Disposing the writer closes stdin, so the adapter sees the end of its
                        // input after the code.
                        using (var writer = process.StandardInput) writer.Write(code);
                        Decode(notice, reader);
                        // The image stream alone is not enough: the process must also exit within
                        // 3 seconds with code 0.
                        if (!process.WaitForExit(3000) || process.ExitCode != 0)
                            throw new InvalidDataException();
                    }
                    catch (EndOfStreamException)
                    {
                        // A stream that ends early plus exit code 2 counts as an unknown code and
                        // gets its own message; any other early end is rethrown to the generic
                        // handler.
                        if (process.WaitForExit(3000) && process.ExitCode == 2)
                        {
                            if (explicitCode)
                                Error(notice, "题码或卷码无效，或题卷已不可用");
                            return;
                        }
                        throw;
                    }
                    finally { if (!process.HasExited) try { process.Kill(); } catch (InvalidOperationException) { } }
                }
            }
            catch (Exception)
            {
                if (explicitCode)
                    Error(notice, "暂时无法加载题目，请检查本机题库服务后重试");
            }
        }

        /// <summary>
        /// Leaves Type as "text", so the notice shows the message instead of images and is not
        /// spoken.
        /// </summary>
        static void Error(Notice notice, string message)
        {
            notice.Text = message;
            notice.DingTalkText = notice.SpeechText = "";
            notice.Tts = false;
        }
    }
}
