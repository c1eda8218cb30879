/*
 * Renders committed pen ink and fading laser trails into a device-pixel surface, while a separate
 * LiveInk element draws the stroke still in progress. Sample, Erase and Finish record changes as a
 * page-coordinate dirty rectangle and call Request. Request attaches Frame to the WPF rendering
 * loop. RenderFrame then turns the dirty area into pixels, collects line segments with Build and
 * paints them on the Direct2D surface, or leaves them for OnRender to draw with WPF pens when that
 * surface is missing or has failed. The loop detaches itself once no trail is left to animate, and
 * while unloaded OnRender calls RenderFrame itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace ScreenNotice {
    /// <summary>Annotation layer; Direct2D segment work stays isolated in DirectInk.</summary>
    sealed class InkLayer : FrameworkElement {
        /// <summary>
        /// A laser trail: its samples with timestamps, the pen width of the gesture, and the time
        /// of the newest sample.
        /// </summary>
        internal sealed class Light {
            internal double Width; internal long Last;
            /// <summary>
            /// Maps a sample's age in milliseconds to a 0–1 strength: full for the first 200 ms,
            /// then linear to zero at 1000 ms; e.g. age 600 gives (1000 − 600) / 800 = 0.5. The
            /// 1000 ms end matches the cutoff in Expire.
            /// </summary>
            internal static double Fade(long age) { return Math.Min(1.0, Math.Max(0.0, (1000L - age) / 800.0)); }
            public double Opacity { get { return Fade(Time - Last); } }
            internal readonly Queue<(Point point, long when)> Points = new Queue<(Point, long)>();
        }
        /// <summary>
        /// Shared monotonic clock; all sample times and ages are milliseconds on it.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static long Time { get { return clock.ElapsedMilliseconds; } }
        /// <summary>
        /// Glow passes drawn for every trail, each as (width multiplier, ARGB colour with alpha in
        /// the high byte); Build walks them in this order, so the widest pass lies under the
        /// narrower ones.
        /// </summary>
        static readonly (double size, uint color)[] glow = {
            (4.4, 0x12FF000E), (2.5, 0x34FF000C), (1.25, 0xEFFF1018), (0.43, 0xFFFFF2DE)
        };
        /// <summary>
        /// Trails being shown; Expire drops a trail once its queue is empty, and Sample adds the
        /// current laser back when its queue had emptied.
        /// </summary>
        internal readonly List<Light> Lights = new List<Light>();
        readonly PhotoPage page;
        readonly InkIndex index;
        /// <summary>
        /// Direct2D surface sized width × height; null before creation, after a size change and
        /// after a failure.
        /// </summary>
        DirectInk gpu;
        /// <summary>
        /// failed stops GPU attempts until the next Loaded; listening records whether Frame is
        /// attached to CompositionTarget.Rendering, so it is never attached twice.
        /// </summary>
        bool failed, listening;
        /// <summary>
        /// When set, the next frame rebuilds the whole ink area instead of only the dirty
        /// rectangle.
        /// </summary>
        bool full = true;
        int width, height;
        /// <summary>
        /// scale and origin map page coordinates to device pixels for the current frame; dpi is
        /// device pixels per element unit.
        /// </summary>
        double scale, dpi = 1.0;
        Point origin;
        /// <summary>
        /// Page-coordinate area to repaint, gathered between frames and cleared after each build.
        /// </summary>
        Rect dirty = Rect.Empty;
        /// <summary>
        /// Area the trails covered at the last frame, merged into the next dirty area so pixels
        /// they left get repainted.
        /// </summary>
        Rect lightArea = Rect.Empty;
        Stroke live;
        Light laser;
        internal readonly LiveInk Preview;
        /// <summary>
        /// Device-pixel segments from the last Build, with count valid entries; OnRender draws
        /// these when there is no GPU surface.
        /// </summary>
        InkSegment[] segments = new InkSegment[512];
        int count;
        /// <summary>
        /// Set by WarmUp so the GPU surface is created even while there is no ink to show.
        /// </summary>
        bool prepare;
        /// <summary>
        /// Per-stroke bounding boxes of 64-point runs, built lazily by PenStroke; weak keys let
        /// boxes go away with their stroke.
        /// </summary>
        readonly ConditionalWeakTable<Stroke, List<Rect>> chunks =
            new ConditionalWeakTable<Stroke, List<Rect>>();
        const int Block = 64;

        internal InkLayer(PhotoPage page) {
            this.page = page;
            Preview = new LiveInk(page);
            index = new InkIndex(page.Document);
            // Loading again gives the GPU another chance after an earlier failure.
            Loaded += delegate {
                failed = false;
                ResetView();
            };
            Unloaded += delegate { Stop(); Release(); };
            SizeChanged += delegate { ResetView(); };
        }
        void Release() {
            if (gpu != null) gpu.Dispose(); gpu = null;
        }
        void Stop() {
            if (listening) {
                System.Windows.Media.CompositionTarget.Rendering -= Frame;
                listening = false;
            }
        }
        /// <summary>
        /// While unloaded there is no frame loop, so the element is only invalidated and OnRender
        /// runs RenderFrame itself.
        /// </summary>
        void Request() {
            if (!IsLoaded) {
                InvalidateVisual();
                return;
            }
            if (listening) return;
            listening = true;
            System.Windows.Media.CompositionTarget.Rendering += Frame;
        }
        internal void ResetView() { Preview.InvalidateVisual(); full = true; InvalidateVisual(); Request(); }
        internal void WarmUp() {
            if (!prepare) {
                prepare = true;
                Request();
            }
        }
        /// <summary>
        /// A true result from index.Sync forces a full redraw; while unloaded, trails are aged here
        /// because Frame does not run.
        /// </summary>
        internal void Refresh() {
            if (index.Sync()) ResetView();
            if (!IsLoaded && Lights.Count > 0) { Expire(Time); InvalidateVisual(); }
        }
         /// <summary>
         /// Drops samples at least 1000 ms old, where Fade has reached zero, then any trail left
         /// empty; walking backwards keeps indexes valid across RemoveAt.
         /// </summary>
         void Expire(long now) {
             for (int i = Lights.Count - 1; i >= 0; i--) {
                 Light l = Lights[i];
                while (l.Points.Count > 0 && now - l.Points.Peek().when >= 1000) l.Points.Dequeue();
                if (l.Points.Count == 0) Lights.RemoveAt(i);
            }
        }
        internal void ClearLights() { Lights.Clear(); laser?.Points.Clear(); Request(); }
        internal void BeginErase(double diameter) { index.Begin(diameter); }
        internal void Erase(Point p) { index.Queue(p); Request(); }
        /// <summary>
        /// Takes the newest point of a stroke being drawn. Laser gestures feed the trail queue; pen
        /// strokes go only to the preview and need no frame, because committed ink is unchanged
        /// until Finish.
        /// </summary>
        internal void Sample(Stroke stroke, bool light) {
            StylusPointCollection points = stroke.StylusPoints;
            Point tip = points[points.Count - 1].ToPoint();
            if (light) {
                if (laser == null) laser = new Light { Width = stroke.DrawingAttributes.Width };
                // An empty queue means the trail is new or Expire already removed it from Lights,
                // so adding it here never lists it twice.
                if (laser.Points.Count == 0) Lights.Add(laser);
                laser.Points.Enqueue((tip, laser.Last = Time));
                // Trims one leading point per sample to keep the laser stroke's own point list
                // short; the trail itself lives in the queue.
                if (points.Count > 2) points.RemoveAt(0);
            }
            else { live = stroke; Preview.Sample(stroke); return; }
            Request();
        }
        /// <summary>
        /// A committed pen stroke goes into the index and its widened bounds become dirty; a
        /// cancelled laser trail is removed at once, while a committed one stays and fades out.
        /// </summary>
        internal void Finish(bool commit) {
            if (commit) {
                dirty.Union(index.Flush());
                if (live != null) {
                    index.Append(live);
                    Rect r = live.GetBounds();
                    // Inflating by the full width covers pressure: 0.5 + PressureFactor is at most
                    // 1.5, so the drawn half-width is at most 0.75 × Width.
                    r.Inflate(live.DrawingAttributes.Width, live.DrawingAttributes.Height);
                    dirty.Union(r);
                }
            } else if (laser != null) Lights.Remove(laser);
            index.Finish(commit);
            if (live != null) Preview.Clear();
            live = null;
            laser = null;
            if (index.Sync()) full = true;
            Request();
        }

        /// <summary>
        /// Unsubscribes when no trail remains, since static ink needs only the one frame just
        /// drawn.
        /// </summary>
        void Frame(object sender, EventArgs e) {
            if (!IsLoaded) { Stop(); return; }
            RenderFrame();
            if (Lights.Count == 0) Stop();
        }
         void RenderFrame() {
             long now = Time;
             dirty.Union(index.Flush());
             if (index.Sync()) full = true;
             Expire(now);
             // The previous trail area is merged before being replaced, so spots the trail has
             // left are cleared.
             dirty.Union(lightArea);
            lightArea = Rect.Empty;
            foreach (Light l in Lights) {
                Rect area = Rect.Empty;
                foreach (var sample in l.Points) area.Union(sample.point);
                // 4 × width covers the widest glow: its end dot is 4.4 × 1.6 = 7.04 widths across,
                // a radius of 3.52 widths.
                area.Inflate(l.Width * 4, l.Width * 4);
                lightArea.Union(area);
            }
            dirty.Union(lightArea);
            // dpi is this element's render scale within its root times the device transform,
            // clamped to 0.1..4; e.g. layout scale 1 on a 150% display gives 1.5.
            PresentationSource root = PresentationSource.FromVisual(this);
            dpi = 1;
            Visual view = root != null ? root.RootVisual : null;
            if (view != null && view != this) {
                Rect bounds = TransformToAncestor(view).TransformBounds(new Rect(RenderSize));
                dpi = Math.Min(4, Math.Max(0.1, bounds.Width / Math.Max(1, ActualWidth) *
                    root.CompositionTarget.TransformToDevice.M11));
            }
            int nextWidth = (int)Math.Ceiling(ActualWidth * dpi);
            int nextHeight = (int)Math.Ceiling(ActualHeight * dpi);
            // A collapsed element has no surface; dirty stays pending for a later frame.
            if (nextWidth <= 0 || nextHeight <= 0) return;
            // A new pixel size needs a new surface and a full rebuild.
            if (nextWidth != width || nextHeight != height) {
                Release();
                width = nextWidth;
                height = nextHeight;
                full = true;
            }
            // With nothing to draw and no warm-up, no surface is created and OnRender gets no
            // segments.
            if (gpu == null && !prepare && page.Document.Ink.Count == 0 && live == null && Lights.Count == 0) {
                count = 0;
                dirty = Rect.Empty;
                InvalidateVisual();
                return;
            }
            // Creating the surface invalidates the visual so OnRender switches to its image; a
            // failure falls back to software drawing until the next Loaded.
            if (gpu == null && !failed && root != null) {
                try {
                    gpu = new DirectInk(width, height);
                    full = true;
                    InvalidateVisual();
                } catch (Exception ex) { Fallback(ex); }
            }
            scale = page.Scale * dpi;
            origin = new Point(page.Origin.X * dpi, page.Origin.Y * dpi);
            var destination = new Int32Rect(0, 0, width, height);
            Rect region = page.InkArea;
            // Partial updates happen only on the GPU path, because software drawing redraws every
            // segment. Dirty edges become pixels with a 2-pixel margin clamped to the surface;
            // e.g. origin.X 10, scale 2, dirty.Left 5 gives floor(20) − 2 = 18.
            if (!full && gpu != null) {
                if (dirty.IsEmpty) return;
                int left = Math.Max(0,
                    (int)Math.Floor(origin.X + dirty.Left * scale) - 2);
                 int top = Math.Max(0,
                     (int)Math.Floor(origin.Y + dirty.Top * scale) - 2);
                 int right = Math.Min(width,
                     (int)Math.Ceiling(origin.X + dirty.Right * scale) + 2);
                 int bottom = Math.Min(height,
                     (int)Math.Ceiling(origin.Y + dirty.Bottom * scale) + 2);
                // A dirty area wholly off the surface needs no drawing.
                if (right <= left || bottom <= top) { dirty = Rect.Empty; return; }
                destination = new Int32Rect(left, top, right - left, bottom - top);
                // Strokes are selected from a rectangle 4 pixels wider, so segments reaching into
                // the 2-pixel destination margin are included.
                dirty.Inflate(4 / scale, 4 / scale);
                region.Intersect(dirty);
            }
            Build(region, now);
            full = false;
            dirty = Rect.Empty;
            if (gpu != null) {
                // After a partial build the segments cover only the dirty area, so a failed paint
                // rebuilds them over the whole ink area for software drawing.
                try { gpu.Paint(segments, count, destination); return; } catch (Exception ex) { Fallback(ex); Build(page.InkArea, now); }
            }
            // When unloaded this runs inside OnRender, where invalidating would render again.
            if (IsLoaded) InvalidateVisual();
        }
        /// <summary>
        /// Logs only the exception type and HRESULT, then blocks GPU attempts until the element
        /// loads again.
        /// </summary>
        void Fallback(Exception ex) {
            Trace.WriteLine("Direct2D unavailable: " + ex.GetType().Name + " " +
                ex.HResult.ToString());
            failed = true;
            Release();
        }
        /// <summary>
        /// Appends one segment in device pixels; the buffer doubles when full, e.g. 512 to 1024.
        /// </summary>
        void Line(Point a, Point b, double size, uint color) {
            if (count == segments.Length) Array.Resize(ref segments, count * 2);
            segments[count++] = new InkSegment {
                X = (float)(origin.X + a.X * scale), Y = (float)(origin.Y + a.Y * scale),
                U = (float)(origin.X + b.X * scale), V = (float)(origin.Y + b.Y * scale),
                Width = (float)(size * scale), Color = color
            };
        }
        /// <summary>
        /// Emits the segments of one stroke that touch region; 64-segment runs whose cached box
        /// misses region are skipped whole, and the unboxed tail is tested segment by segment.
        /// </summary>
        void PenStroke(Stroke s, Rect region) {
            var attrs = s.DrawingAttributes;
            var c = attrs.Color;
            // Packs ARGB into one uint, alpha in the high byte, the layout OnRender unpacks.
            uint color = (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
            StylusPointCollection points = s.StylusPoints;
            List<Rect> boxes = chunks.GetOrCreateValue(s);
            // Box k covers points 64k through 64k + 64 and is made only once point 64k + 64
            // exists; e.g. 130 points give boxes 0..64 and 64..128, leaving 128..129 unboxed.
            while ((boxes.Count + 1) * Block < points.Count) {
                int from = boxes.Count * Block;
                Rect box = Rect.Empty;
                // Capped strokes repeat one endpoint. Without overlap, its only sample belongs to
                // the later chunk while zooming can test the earlier chunk alone.
                for (int i = from; i <= from + Block; i++)
                    box.Union(points[i].ToPoint());
                boxes.Add(box);
            }
            Point last = points[0].ToPoint();
            // Widening by the pen width keeps segments whose drawn edge reaches region though
            // their centre line does not.
            region.Inflate(attrs.Width, attrs.Width);
            // A single-point stroke starts at index 0, giving one zero-length segment drawn as a
            // dot.
            for (int i = points.Count == 1 ? 0 : 1; i < points.Count; i++) {
                // i % 64 == 1 is the first segment of run k = i / 64; skipping sets i and last to
                // point 64k + 64, so the loop resumes at 64k + 65, e.g. 65 jumps to 128 and
                // resumes at 129.
                if (i % Block == 1 && i / Block < boxes.Count &&
                    !region.IntersectsWith(boxes[i / Block])) {
                    i += Block - 1;
                    last = points[i].ToPoint();
                    continue;
                }
                StylusPoint sp = points[i];
                Point end = sp.ToPoint();
                // Path endpoints are round caps. Coordinate endpoints also join every segment,
                // which is what stylus points are and what InkCanvas displays until commit.
                if (region.IntersectsWith(new Rect(last, end)))
                    Line(last, end, attrs.Width * (attrs.IgnorePressure ? 1 : 0.5 + sp.PressureFactor),
                         color);
                last = end;
            }
        }
        /// <summary>
        /// Ink strokes are added before trails, so trails are drawn above ink.
        /// </summary>
        void Build(Rect region, long now) {
            count = 0;
            // An empty region leaves no segments, discarding the previous ones.
            if (region.IsEmpty) return;
            foreach (Stroke s in index.Query(region)) PenStroke(s, region);
            foreach (Light light in Lights)
                foreach (var tier in glow) {
                // Peek needs a non-empty queue; Build runs only after Expire has removed empty
                // trails.
                Point last = light.Points.Peek().point;
                uint color = 0;
                double size = 0;
                foreach (var sample in light.Points) {
                    // Each segment takes its newer sample's fade: alpha scales by it and width
                    // runs from 25% to 100% of the pass; e.g. width 10, pass 2.5, fade 0.5 gives
                    // 10 × 2.5 × 0.625 = 15.625.
                    double age = Light.Fade(now - sample.when);
                    color = (uint)((tier.color >> 24) * age) << 24 | (tier.color & 0xffffff);
                    size = light.Width * tier.size * (0.25 + 0.75 * age);
                    // Repeated positions add no zero-length segment.
                    if (sample.point != last) Line(last, sample.point, size, color);
                    last = sample.point;
                }
                // A dot 1.6 times the pass width, in the newest sample's colour, marks the trail's
                // head.
                Line(last, last, size * 1.6, color);
            }
        }
        /// <summary>
        /// Draws clipped to the ink area in element units. Without the GPU, a new frozen pen is
        /// made only when colour or width differs from the previous segment, so runs share one pen.
        /// </summary>
        protected override void OnRender(DrawingContext dc) {
            if (!IsLoaded) RenderFrame();
            // width stays 0 until a frame has sized the surface.
            if (width == 0 || page.InkArea.IsEmpty) return;
            Point o = page.Origin;
            Rect area = new MatrixTransform(page.Scale, 0, 0, page.Scale, o.X, o.Y).TransformBounds(page.InkArea);
            dc.PushClip(new RectangleGeometry(area));
            // The image is in device pixels; dividing by dpi fits it back to element units.
            if (gpu != null) dc.DrawImage(gpu.Image, new Rect(0, 0, width / dpi, height / dpi));
            else {
                Pen pen = null;
                for (int i = 0; i < count; i++) {
                    InkSegment p = segments[i];
                    uint c = p.Color;
                    if (i == 0 || segments[i - 1].Color != c || segments[i - 1].Width != p.Width) {
                        pen = new Pen(new SolidColorBrush(Color.FromArgb(
                            (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c)), p.Width / dpi) {
                            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
                        }; pen.Freeze();
                    }
                    Point a = new Point(p.X / dpi, p.Y / dpi);
                    // Zero-length segments become filled circles of the pen's diameter.
                    if (p.X == p.U && p.Y == p.V)
                        dc.DrawEllipse(pen.Brush, null, a, pen.Thickness / 2, pen.Thickness / 2);
                    else dc.DrawLine(pen, a, new Point(p.U / dpi, p.V / dpi));
                }
            }
            dc.Pop();
        }
    }

    /// <summary>Pressure-true live stroke with frozen render chunks; no Ink objects are allocated per sample.</summary>
    sealed class LiveInk : FrameworkElement {
        /// <summary>
        /// Completed 64-segment runs are frozen into DrawingGroups, so each render draws only the
        /// tail afresh.
        /// </summary>
        const int Block = 64;
        readonly PhotoPage page;
        Stroke stroke;
        Pen pen;
        /// <summary>
        /// Predicted point past the last sample, or null; dropped about 20 ms after the sample that
        /// made it.
        /// </summary>
        Point? tip;
        /// <summary>
        /// Stopwatch ticks of the previous Sample, used for the gap test and for tip expiry.
        /// </summary>
        long lastSample;
        bool watching;
        readonly List<DrawingGroup> complete = new List<DrawingGroup>();
        /// <summary>
        /// Pens per exact pressure factor for this stroke; cleared once 128 are held to bound its
        /// size.
        /// </summary>
        readonly Dictionary<float, Pen> pressurePens = new Dictionary<float, Pen>();

        internal LiveInk(PhotoPage page) {
            this.page = page;
            Unloaded += delegate { StopWatching(); tip = null; };
        }
        void StopWatching() {
            if (watching) System.Windows.Media.CompositionTarget.Rendering -= Expire;
            watching = false;
        }
        /// <summary>
        /// (ticks × 1000) &lt; 20 × Frequency means under 20 ms since the last sample; after that
        /// the tip is dropped and the handler detached.
        /// </summary>
        void Expire(object sender, EventArgs e) {
            if (tip != null && (Stopwatch.GetTimestamp() - lastSample) * 1000L <
                20L * Stopwatch.Frequency) return;
            StopWatching();
            tip = null;
            InvalidateVisual();
        }
        internal void Clear() {
            StopWatching();
            stroke = null;
            pen = null;
            tip = null;
            complete.Clear();
            pressurePens.Clear();
            InvalidateVisual();
        }
        /// <summary>
        /// A different stroke resets all state and builds the base pen from its attributes; then a
        /// tip may be predicted from the last three points.
        /// </summary>
        internal void Sample(Stroke current) {
            long now = Stopwatch.GetTimestamp();
            if (current != stroke) {
                Clear();
                stroke = current;
                DrawingAttributes attrs = current.DrawingAttributes;
                pen = new Pen(new SolidColorBrush(attrs.Color), attrs.Width) {
                    StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
                };
                pen.Freeze();
            }
            StylusPointCollection points = stroke.StylusPoints;
            int count = points.Count;
            tip = null;
            // Milliseconds since the previous sample; prediction needs samples under 24 ms apart.
            double gap = (now - lastSample) * 1000.0 / Stopwatch.Frequency;
            if (count >= 3 && gap < 24) {
                Point last = points[count - 1].ToPoint();
                Point previous = points[count - 2].ToPoint();
                // The latest move must exceed 1.5 screen pixels, be at least 55% as long as the
                // one before, and keep a direction cosine above 0.94.
                Vector incoming = last - previous, outgoing = previous - points[count - 3].ToPoint();
                double incomingLength = incoming.Length, screenIncoming = incomingLength * page.Scale,
                    outgoingLength = outgoing.Length;
                // Do not predict endpoint caps or hook-shaped turns. Extend points already
                // reported by WinTab by at most eight screen pixels or half a 60 Hz interval.
                if (screenIncoming > 1.5 && outgoingLength > 0 &&
                    incomingLength >= outgoingLength * 0.55 && outgoing * incoming > outgoingLength *
                    incomingLength * 0.94) {
                    // Travel in screen pixels is min(8, shorter move × scale × 6 / max(gap, 8));
                    // e.g. moves of 4 units at scale 1 and gap 16 ms give 1.5, while 20 units at
                    // gap 8 give 15, capped at 8.
                    double travel = Math.Min(8, Math.Min(incomingLength, outgoingLength) *
                        page.Scale * 6 / Math.Max(gap, 8));
                    // incoming is rescaled to travel screen pixels, that is travel / scale page
                    // units along the last direction.
                    tip = last + incoming * (travel / screenIncoming);
                    if (!watching) {
                        System.Windows.Media.CompositionTarget.Rendering += Expire;
                        watching = true;
                    }
                }
            }
            lastSample = now;
            InvalidateVisual();
        }

        /// <summary>
        /// Pen for the segment ending at point i: base width × (0.5 + PressureFactor), so 0.5
        /// reuses the base pen and 1.0 gives 1.5 times its width.
        /// </summary>
        Pen PenAt(int i) {
            if (stroke.DrawingAttributes.IgnorePressure) return pen;
            float factor = stroke.StylusPoints[i].PressureFactor;
            if (factor == 0.5f) return pen;
            Pen p;
            if (pressurePens.TryGetValue(factor, out p)) return p;
            double width = pen.Thickness * (0.5 + factor);
            p = new Pen(pen.Brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            p.Freeze();
            if (pressurePens.Count >= 128) pressurePens.Clear();
            pressurePens.Add(factor, p);
            return p;
        }
        /// <summary>
        /// Draws segments from point from to end inclusive, each with the width of its end point.
        /// </summary>
        void Draw(DrawingContext dc, int from, int end) {
            StylusPointCollection points = stroke.StylusPoints;
            for (int i = from + 1; i <= end; i++)
                dc.DrawLine(PenAt(i), points[i - 1].ToPoint(), points[i].ToPoint());
        }
        /// <summary>
        /// The clip is pushed after the page transform, so it applies in page coordinates.
        /// </summary>
        protected override void OnRender(DrawingContext dc) {
            if (stroke == null || page.InkArea.IsEmpty) return;
            Point o = page.Origin;
            dc.PushTransform(new MatrixTransform(page.Scale, 0, 0, page.Scale, o.X, o.Y));
            dc.PushClip(new RectangleGeometry(page.InkArea));
            StylusPointCollection points = stroke.StylusPoints;
            // count is the last point index, which equals the number of segments.
            int count = points.Count - 1;
            // Run k covers points 64k..64k + 64 and is frozen once complete; e.g. count 130
            // freezes 0..64 and 64..128 and draws 128..130 live.
            while ((complete.Count + 1) * Block <= count) {
                int from = complete.Count * Block;
                DrawingGroup g = new DrawingGroup();
                using (DrawingContext frozen = g.Open()) Draw(frozen, from, from + Block);
                g.Freeze();
                complete.Add(g);
            }
            foreach (DrawingGroup g in complete) dc.DrawDrawing(g);
            Draw(dc, complete.Count * Block, count);
            Point last = points[count].ToPoint();
            // A single point has no segment, so it is shown as a dot of its pressure width.
            if (count == 0) {
                double halfWidth = PenAt(0).Thickness / 2;
                dc.DrawEllipse(pen.Brush, null, last, halfWidth, halfWidth);
            }
            if (tip != null) dc.DrawLine(PenAt(count), last, tip.Value);
            // The two pops undo the clip, then the transform.
            dc.Pop();
            dc.Pop();
        }
    }
}
