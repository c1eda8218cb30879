/*
 * The notice being shown, as NoticeClient fills it from the server's JSON, and the state the
 * displays keep on it while it is queued and shown: pages, timers, ink per page and loaders.
 * Times are Unix milliseconds; 0 means unset. INoticeDisplay is what BannerWindow and NoticeWindow
 * present to App.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ScreenNotice
{
    public sealed class Notice
    {
        /// <summary>
        /// Server id; local notices such as the connection banner have 0 and get no receipts.
        /// </summary>
        public long Id;
        /// <summary>
        /// text, image, countdown, voice, file, video, website.
        /// </summary>
        public string Type = "text";
        /// <summary>
        /// banner or fullscreen.
        /// </summary>
        public string Style = "fullscreen";
        public string Text = "";
        /// <summary>
        /// Raw rich text as sent from DingTalk; preferred over Text when present.
        /// </summary>
        public string DingTalkText;
        public string SpeechText;
        public string Signature;
        /// <summary>
        /// Colour theme (night, board, alert...); null keeps the window's own.
        /// </summary>
        public string Theme;
        public bool Urgent;
        public bool RequireConfirm;
        public bool Tts = true;
        public int Repeat = 1;
        public double SpeechRate = 1;
        /// <summary>
        /// Name of a Windows voice to speak with; null uses the default.
        /// </summary>
        public string LocalVoice;
        /// <summary>
        /// Local file of a recorded voice, played before the speech.
        /// </summary>
        public string AudioPath;
        public long CreatedAt;
        public long ExpiresAt;
        /// <summary>
        /// Expiry applies only until first shown; App clears ExpiresAt then.
        /// </summary>
        public bool FirstDisplayOnly;
        /// <summary>
        /// Seconds a plain banner stays before it hides itself.
        /// </summary>
        public int AutoHide;
        public long HideAt;
        /// <summary>
        /// Time left of AutoHide when an interrupted notice comes back.
        /// </summary>
        public int RemainingMs;
        public int CountdownSeconds;
        public long CountdownEndAt;
        public long TimerPausedAt;
        /// <summary>
        /// Stages of the countdown whose chime has sounded; 0 is the end.
        /// </summary>
        public HashSet<int> Chimed = new HashSet<int>();
        public Action TimerEnded;
        internal NativeFile[] Files;
        public int FilesOpened;
        public CancellationTokenSource FileTransfer;
        public List<Uri> Videos = new List<Uri>();
        public double VideoVolume = 1;
        internal ImageFeed Pictures;
        public List<BitmapSource> Images;
        public BitmapSource Image;
        public Action ImageDisplayed;
        public PaperFeed Feed;
        /// <summary>
        /// Question number of each image of a question-bank paper; null for other notices.
        /// </summary>
        public List<int> QuestionNumbers;
        /// <summary>
        /// Answer strips by 1-based question number; negative numbers hold whole-paper answers.
        /// </summary>
        public Dictionary<int, List<BitmapSource>> ReferenceAnswers = new Dictionary<int, List<BitmapSource>>();
        public HashSet<int> VisitedQuestions = new HashSet<int>();
        public Action<int> Navigate;
        public int PageIndex;
        public int PageCount;
        public Dictionary<BitmapSource, PhotoDocument> Annotations = new Dictionary<BitmapSource, PhotoDocument>();
        public Dictionary<(string, int), PhotoDocument> TextAnnotations = new Dictionary<(string, int), PhotoDocument>();
        public Dictionary<(string, int), PhotoView> PhotoViews = new Dictionary<(string, int), PhotoView>();
        public bool BankChecked;
        public bool BankLoading;
        public bool WasDisplayed;
        public bool Paused;
        public bool Interrupted;
        public bool QuietSuppressed;
    }

    /// <summary>
    /// A window showing a notice; Closed, Show and Close are the Window's own.
    /// </summary>
    public interface INoticeDisplay
    {
        Notice Notice { get; }
        /// <summary>
        /// True only when the user pressed confirm.
        /// </summary>
        bool UserConfirmed { get; }
        event EventHandler Closed;
        void Show();
        void Close();
    }
}
