/*
 * Streams a question-bank paper from the server for one notice. The response names the paper's
 * question count in X-Paper-Count and then sends the records one by one, in QuestionBank's record
 * form. Each question's stem goes onto the notice as soon as its strips are in, so the paper can
 * be shown before the rest arrives; Ready completes with the first question, or on Release when
 * the paper never became ready. Changes are made on the thread that created the feed (the UI
 * thread), and Changed tells the window: +n a stem, -n an answer, 0 the end of the stream.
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
    public sealed class PaperFeed
    {
        readonly Notice notice;
        readonly AppConfig config;
        readonly SynchronizationContext owner = SynchronizationContext.Current;
        readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
        readonly object gate = new object();
        HttpWebRequest watched;
        volatile bool cancelled;

        /// <summary>
        /// Raised on the owner thread: +n when question n's stem arrived, -n when its answer did,
        /// 0 when the stream ended.
        /// </summary>
        public event Action<int> Changed;
        /// <summary>
        /// One entry per question; null until that question's strips have arrived.
        /// </summary>
        public List<BitmapSource[]> Stems;
        /// <summary>
        /// The question whose records are being read now.
        /// </summary>
        public int Loading;
        public bool Finished;
        /// <summary>
        /// True when the stream broke off after the paper was shown.
        /// </summary>
        public bool Failed;

        public PaperFeed(Notice notice, AppConfig config)
        {
            this.notice = notice;
            this.config = config;
        }

        public Task Ready => ready.Task;

        public bool Cancelled => cancelled;

        /// <summary>
        /// The paper request for the notice: count questions from question from, 0 meaning all.
        /// The device credentials go in headers; plain HTTP only for loopback hosts.
        /// </summary>
        public HttpWebRequest CreateRequest(int from, int count)
        {
            var url = new Uri(config.ServerUrl + "/api/device/paper?messageId=" + notice.Id + "&from=" + from + "&count=" + count);
            if (url.Scheme != Uri.UriSchemeHttps && (url.Scheme != Uri.UriSchemeHttp || !url.IsLoopback))
                throw new InvalidOperationException("需要 HTTPS 服务器地址");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 30000;
            request.Headers["X-Device-Id"] = config.DeviceId ?? "";
            request.Headers["X-Device-Key"] = config.DeviceKey ?? "";
            request.Headers["X-Device-Proof"] = config.DeviceProof ?? "";
            return request;
        }

        /// <summary>
        /// Lets Cancel abort the request until the returned handle is disposed; a feed already
        /// cancelled aborts it at once.
        /// </summary>
        public IDisposable Watch(HttpWebRequest request)
        {
            lock (gate) watched = request;
            if (cancelled) request.Abort();
            return new Unwatch(this);
        }

        sealed class Unwatch : IDisposable
        {
            readonly PaperFeed feed;
            public Unwatch(PaperFeed feed) { this.feed = feed; }
            public void Dispose() { lock (feed.gate) feed.watched = null; }
        }

        /// <summary>
        /// Stops the stream; the reader then fails and QuestionBank stays silent.
        /// </summary>
        public void Cancel()
        {
            cancelled = true;
            HttpWebRequest request;
            lock (gate) request = watched;
            try { request?.Abort(); } catch (Exception) { }
        }

        /// <summary>
        /// Reads records until (0, 0) with QuestionBank's limits (at most 300 question strips),
        /// numbers 1 to count. Strips of one number are kept until a record of another number or
        /// its answer follows; Loading then names that record's question before the stem is handed
        /// on, and the first stem turns the notice into the paper and makes the feed ready.
        /// Throws when the stream breaks a limit, ends early or misses a question.
        /// </summary>
        public void Read(BinaryReader reader, int count)
        {
            if (count < 1 || count > 100) throw new InvalidDataException();
            var stems = new BitmapSource[count][];
            var strips = new List<BitmapSource>();
            int current = 0, total = 0, records = 0, pieces = 0;
            while (true)
            {
                int number = reader.ReadInt32();
                int size = reader.ReadInt32();
                if (number == 0 && size == 0) break;
                bool answer = number < 0;
                if (answer) number = -number;
                if (number < 1 || number > count || size < 1 || size > 5000000 ||
                    (total += size) > 64000000 || ++records > 600 || (!answer && ++pieces > 300) ||
                    (answer ? number != current : number < current || stems[number - 1] != null))
                    throw new InvalidDataException();
                Post(() => Loading = number);
                if (number != current || answer) Publish(stems, strips, current);
                current = number;
                BitmapSource image = QuestionBank.ReadStrip(reader, size);
                if (cancelled) throw new OperationCanceledException();
                if (!answer) { strips.Add(image); continue; }
                Post(() =>
                {
                    List<BitmapSource> list;
                    if (!notice.ReferenceAnswers.TryGetValue(number, out list))
                        notice.ReferenceAnswers[number] = list = new List<BitmapSource>();
                    list.Add(image);
                    Changed?.Invoke(-number);
                });
            }
            Publish(stems, strips, current);
            if (Array.IndexOf(stems, null) >= 0) throw new InvalidDataException();
        }

        /// <summary>
        /// Hands question number's collected strips on, if any. The first stem converts the notice
        /// as QuestionBank.Decode does, with Stems sized to the paper, and completes Ready; the
        /// owner thread runs that conversion before anything awaiting Ready.
        /// </summary>
        void Publish(BitmapSource[][] stems, List<BitmapSource> strips, int number)
        {
            if (strips.Count == 0) return;
            BitmapSource[] stem = stems[number - 1] = strips.ToArray();
            strips.Clear();
            bool first = !ready.Task.IsCompleted;
            Post(() =>
            {
                if (first)
                {
                    Stems = new List<BitmapSource[]>(new BitmapSource[stems.Length][]);
                    notice.Type = "image";
                    notice.Style = "fullscreen";
                    notice.DingTalkText = notice.SpeechText = notice.Text = "";
                    notice.Tts = false;
                    notice.Images = new List<BitmapSource>();
                    notice.QuestionNumbers = new List<int>();
                    notice.Image = stem[0];
                }
                Stems[number - 1] = stem;
                notice.Images.AddRange(stem);
                foreach (BitmapSource _ in stem) notice.QuestionNumbers.Add(number);
                Changed?.Invoke(number);
            });
            if (first) ready.TrySetResult(true);
        }

        /// <summary>
        /// The window's wish to see a question next. The stream sends the paper in order from the
        /// first question, so a focused question arrives in its turn and the window keeps it
        /// pending until then; nothing is re-requested.
        /// </summary>
        public void Focus(int number) { }

        /// <summary>
        /// Marks the stream as ended, failed when it broke off, and tells the window.
        /// </summary>
        public void Finish(bool failed)
        {
            Post(() =>
            {
                Finished = true;
                Failed = failed;
                Loading = 0;
                Changed?.Invoke(0);
            });
        }

        /// <summary>
        /// Lets go of the request and completes Ready, so a paper that never became ready stops
        /// holding its notice back.
        /// </summary>
        public void Release()
        {
            lock (gate) watched = null;
            ready.TrySetResult(false);
        }

        void Post(Action action)
        {
            if (owner == null) action();
            else owner.Post(_ => action(), null);
        }
    }
}
