/*
 * Turns a notice's text into WPF inlines where bracketed tokens such as "[name]" become small
 * images, with the text between them added through ScreenFonts.Append. Names are looked up first
 * in a catalog read from XML embedded in the assembly, then in one read from an installed program
 * folder. Each catalog is built once, lazily, and maps every name and English name to a resource
 * name or file path. Decoded bitmaps are frozen and shared through a static cache keyed by path. A
 * few embedded images are animated from a same-named embedded GIF whose frames are decoded once
 * and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ScreenNotice {
    internal static class DingTalkFaces {
        private const string Prefix = "DingTalkFaces.", CatalogFile = "new_default_emotion.xml";
        /// <summary>
        /// Matches one bracketed name of 1 to 64 characters without brackets or line breaks; in
        /// "a[b[c]" only "[c]" matches, with group 1 "c".
        /// </summary>
        private static readonly Regex Token = new Regex(@"\[([^\[\]\r\n]{1,64})\]");
        private static readonly Lazy<Dictionary<string, string>> Embedded = new Lazy<Dictionary<string, string>>(() => ReadCatalog(null));
        private static readonly Lazy<Dictionary<string, string>> Installed = new Lazy<Dictionary<string, string>>(ReadInstalled);
        private static readonly Dictionary<string, BitmapSource> Cache = new Dictionary<string, BitmapSource>();

        /// <summary>
        /// Tries the 32-bit program folder before the 64-bit one and returns the first catalog that
        /// exists and has entries; otherwise it returns an empty dictionary, which Render tests by
        /// Count.
        /// </summary>
        private static Dictionary<string, string> ReadInstalled() {
            const string relative = @"dingding\main\current\uiresources\new\common";
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }) {
                string programFiles = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(programFiles)) continue;
                string root = Path.Combine(programFiles, relative);
                if (!File.Exists(Path.Combine(root, "config", CatalogFile))) continue;
                Dictionary<string, string> catalog = ReadCatalog(root);
                if (catalog.Count > 0) return catalog;
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Prefixed names are read as manifest resources, which give null when none exists, so
        /// callers test for null; other paths are opened from disk and throw if missing.
        /// </summary>
        private static Stream Open(string path) {
            return path.StartsWith(Prefix, StringComparison.Ordinal)
                ? typeof(DingTalkFaces).Assembly.GetManifestResourceStream(path)
                : File.OpenRead(path);
        }

        private static Dictionary<string, string> ReadCatalog(string root) {
            var catalog = new Dictionary<string, string>(StringComparer.Ordinal);
            try {
                // A null root reads the embedded catalog and maps images to resource names; any
                // other root maps them to files under that root.
                using (Stream stream = Open(root == null ? Prefix + CatalogFile : Path.Combine(root, "config", CatalogFile)))
                {
                    if (stream == null) return catalog;
                    // Prohibiting DTDs, using no resolver and capping the document at 1,048,576
                    // characters limit what the catalog can expand or pull in.
                    using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 }))
                        while (reader.Read()) if (reader.NodeType == XmlNodeType.Element && reader.Name == "Face") {
                            string source = reader.GetAttribute("src") ?? "";
                            // Only sources like "face/default/emotion_023.png" pass, so other
                            // folders or ".." segments never reach Path.Combine.
                            if (!Regex.IsMatch(source, @"^face/default/emotion_[0-9]+\.png$")) continue;
                            string path = root == null ? Prefix + Path.GetFileName(source) : Path.Combine(root, "images\\common", source);
                            foreach (string name in new[] { "name", "englishName" }) {
                                string token = reader.GetAttribute(name);
                                // A token seen again in a later Face overwrites the earlier path.
                                if (!string.IsNullOrEmpty(token)) catalog[token] = path;
                            }
                        }
                }
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException) {
                // A failed read or parse leaves an empty catalog rather than a partial one.
                catalog.Clear();
            }
            return catalog;
        }

        /// <summary>
        /// Returns null when the name is absent or the image can't be opened or decoded; failures
        /// aren't cached, so they are retried on the next lookup.
        /// </summary>
        private static BitmapSource Load(Dictionary<string, string> catalog, string name) {
            string path;
            if (!catalog.TryGetValue(name, out path)) return null;
            BitmapSource image;
            if (Cache.TryGetValue(path, out image)) return image;
            try {
                using (Stream stream = Open(path)) {
                    if (stream == null) return null;
                    // OnLoad decodes all pixels before the stream closes, and Freeze lets one
                    // cached bitmap be shared by every image.
                    var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                    frame.Freeze();
                    Cache[path] = frame;
                    return frame;
                }
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException || e is System.IO.FileFormatException || e is ArgumentException) {
                return null;
            }
        }

        public static void Render(TextBlock block, Notice notice) {
            string text = notice.DingTalkText;
            // With no emoticon text, or with both catalogs empty, the plain Text (or "" when null)
            // is shown instead.
            if (string.IsNullOrEmpty(text) || (Embedded.Value.Count == 0 && Installed.Value.Count == 0)) {
                block.Inlines.Clear();
                ScreenFonts.Append(block, notice.Text ?? "", false);
                return;
            }
            block.Inlines.Clear();
            int cursor = 0, animated = 0;
            foreach (Match match in Token.Matches(text)) {
                string name = match.Groups[1].Value;
                // Embedded images win over installed ones with the same name.
                BitmapSource source = Load(Embedded.Value, name) ?? Load(Installed.Value, name);
                // An unknown token is skipped without moving cursor, so it stays as text in the
                // next run.
                if (source == null) continue;
                if (cursor < match.Index) ScreenFonts.Append(block, text.Substring(cursor, match.Index - cursor), false);
                var image = new NativeImage(source, VisualTreeHelper.GetDpi(block));
                string path;
                // At most eight images per call animate, and only when the embedded catalog's path
                // ends in one of the five listed numbers.
                if (animated < 8 && Embedded.Value.TryGetValue(name, out path) &&
                    Regex.IsMatch(path, @"emotion_(023|024|078|106|140)\.png$")) {
                    image.Animate(path);
                    animated++;
                }
                // The token text, e.g. "[smile]", becomes the accessible name.
                AutomationProperties.SetName(image, match.Value);
                block.Inlines.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
                // For "a[x]b" with a known x, Index is 1 and Length is 3: "a" is appended, then
                // the image, cursor becomes 4, and "b" follows after the loop.
                cursor = match.Index + match.Length;
            }
            if (cursor < text.Length) ScreenFonts.Append(block, text.Substring(cursor), false);
        }

        /// <summary>
        /// Keeps one screen pixel per bitmap pixel: the size is the pixel count divided by the DPI
        /// scale, and nearest-neighbor scaling with layout rounding avoids blurring.
        /// </summary>
        private sealed class NativeImage : System.Windows.Controls.Image {
            /// <summary>
            /// Holds frames with their delay in milliseconds, keyed by GIF resource name and shared
            /// by all animated images.
            /// </summary>
            private static readonly Dictionary<string, List<Tuple<BitmapSource, int>>> Clips = new Dictionary<string, List<Tuple<BitmapSource, int>>>();
            private readonly BitmapSource _poster;

            public NativeImage(BitmapSource source, System.Windows.DpiScale hostDpi) {
                Source = _poster = source;
                SnapsToDevicePixels = UseLayoutRounding = true;
                Stretch = System.Windows.Media.Stretch.Fill;
                RenderOptions.SetBitmapScalingMode(this, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                Resize(hostDpi);
            }

            public void Animate(string path) {
                string gif = Path.ChangeExtension(path, ".gif");
                ImageSource poster = Source;
                int position = 0;
                var timer = new System.Windows.Threading.DispatcherTimer();
                List<Tuple<BitmapSource, int>> frames = null;
                timer.Tick += (s, e) => {
                    // Each tick moves to the next frame cyclically and takes that frame's own
                    // delay as the next interval.
                    position = (position + 1) % frames.Count;
                    Source = frames[position].Item1;
                    timer.Interval = TimeSpan.FromMilliseconds(frames[position].Item2);
                };
                Loaded += (s, e) => {
                    if (!Clips.TryGetValue(gif, out frames)) {
                        frames = new List<Tuple<BitmapSource, int>>();
                        // The list is cached before decoding, so a failed decode leaves an empty
                        // list and later loads don't retry.
                        Clips[gif] = frames;
                        try {
                            using (Stream stream = typeof(DingTalkFaces).Assembly.GetManifestResourceStream(gif)) {
                                if (stream == null) return;
                                using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
                                {
                                const int PropertyTagFrameDelay = 20736;
                                System.Drawing.Imaging.FrameDimension time = System.Drawing.Imaging.FrameDimension.Time;
                                // This property holds one 4-byte integer per frame, read at offset
                                // index * 4.
                                byte[] frameDelays = image.GetPropertyItem(PropertyTagFrameDelay).Value;
                                for (int index = 0; index < image.GetFrameCount(time); index++) {
                                    image.SelectActiveFrame(time, index);
                                    using (var bitmap = new System.Drawing.Bitmap(image))
                                    using (var decoded = new MemoryStream()) {
                                        bitmap.Save(decoded, System.Drawing.Imaging.ImageFormat.Png);
                                        decoded.Position = 0;
                                        var png = BitmapFrame.Create(decoded, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                                        png.Freeze();
                                        // The stored value times 10 gives milliseconds, with a
                                        // floor of 30: a stored 5 gives 50 ms and a stored 0 gives
                                        // 30 ms.
                                        frames.Add(Tuple.Create<BitmapSource, int>(png, Math.Max(30, BitConverter.ToInt32(frameDelays, (index * 4)) * 10)));
                                    }
                                }
                                }
                            }
                        } catch (Exception) {
                            frames.Clear();
                        }
                    }
                    // With fewer than two frames there is nothing to animate, so the poster stays.
                    if (frames.Count < 2) return;
                    position = 0;
                    Source = frames[0].Item1;
                    timer.Interval = TimeSpan.FromMilliseconds(frames[0].Item2);
                    timer.Start();
                };
                Unloaded += (s, e) => {
                    timer.Stop();
                    Source = poster;
                };
            }

            protected override void OnDpiChanged(System.Windows.DpiScale oldDpi, System.Windows.DpiScale newDpi) {
                base.OnDpiChanged(oldDpi, newDpi);
                Resize(newDpi);
            }

            private void Resize(System.Windows.DpiScale dpi) {
                // A 24-pixel image at scale 1.5 gets width 16, which covers 24 physical pixels.
                Width = _poster.PixelWidth / dpi.DpiScaleX;
                Height = _poster.PixelHeight / dpi.DpiScaleY;
            }
        }
    }
}
