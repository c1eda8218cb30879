/*
 * Draws one rectangular region of a PhotoDocument at the zoom and pan held in a shared PhotoView,
 * with reference-answer strips able to hang below it. Screen and image pixels are linked through
 * Scale and Origin, and Pixel inverts that mapping. Transform, ToggleAnswer and OnRender change or
 * read the view's Zoom and Offset and then pass them through Clamp. The InkLayer child is rebuilt
 * on each render, and an optional external MatrixTransform is kept equal to the page matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenNotice
{
    sealed class PhotoPage : Grid
    {
        internal readonly PhotoDocument Document;
        internal readonly PhotoView View;
        /// <summary>
        /// When set, OnRender copies the page matrix into it, so anything bound to it pans and
        /// zooms with the page.
        /// </summary>
        internal MatrixTransform TextTransform;
        /// <summary>
        /// Region is in document pixels; scaling fits it into the page, and Contains tests points
        /// against it.
        /// </summary>
        internal readonly Rect Region;
        internal readonly InkLayer Layer;
        internal readonly List<InkLayer.Light> Lasers;
        /// <summary>
        /// Inset is subtracted from the page size before fitting; unequal opposite sides move
        /// Origin by half their difference.
        /// </summary>
        internal Thickness Inset;
        /// <summary>
        /// Answer strips are drawn one under another below Region, AnswerGap screen pixels lower;
        /// the gap counts toward scrolling whenever the list is non-null, even while closed.
        /// </summary>
        internal List<BitmapSource> Answer;
        internal bool AnswerOpen;
        const double AnswerGap = 96;

        /// <summary>
        /// AlignTop fits width only, puts the region's top at the page top and allows vertical
        /// scrolling only between 0 and -ScrollLimit, instead of centring with free panning.
        /// </summary>
        internal bool AlignTop;

        internal PhotoPage(PhotoDocument document, PhotoView view, Rect region)
        {
            Document = document;
            Layer = new InkLayer(this);
            Lasers = Layer.Lights;
            Children.Add(Layer);
            Children.Add(Layer.Preview);
            View = view;
            Region = region;
            ClipToBounds = true;
            IsHitTestVisible = false;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        double FittedWidth { get { return (ActualWidth - Inset.Left - Inset.Right) / Region.Width; } }
        /// <summary>
        /// Without AlignTop the smaller of the width and height fit wins: page 1000x600 and region
        /// 500x400 give min(2, 1.5) = 1.5, times Zoom; the 1e-6 floor keeps Pixel from dividing by
        /// zero on a zero-sized page.
        /// </summary>
        internal double Scale
        {
            get
            {
                double size = AlignTop
                    ? FittedWidth
                    : Math.Min(FittedWidth, (ActualHeight - Inset.Top - Inset.Bottom) / Region.Height);
                return Math.Max(1e-6, size * View.Zoom);
            }
        }
        /// <summary>
        /// In AlignTop mode with equal top and bottom insets, this is the screen y of the region's
        /// bottom edge, because TopShift cancels the centring.
        /// </summary>
        internal double AnswerTop { get { return Region.Height * Scale + View.Offset.Y; } }
        double AnswerHeight
        {
            get { return AnswerOpen ? Answer.Sum(image => image.PixelHeight) * Scale : 0; }
        }
        /// <summary>
        /// Overflow of the scaled region past the page height, plus the gap and the open answers
        /// when an answer list exists; never negative.
        /// </summary>
        internal double ScrollLimit
        {
            get { return Math.Max(0, Region.Height * Scale - ActualHeight + (Answer == null ? 0 : AnswerGap + AnswerHeight)); }
        }

        /// <summary>
        /// On opening, scrolls up just enough to show the gap and answers, up to one page. Page
        /// 800, AnswerTop 700 and 1500 of content give length 800, so Offset.Y drops by 700 and the
        /// gap starts at the top.
        /// </summary>
        internal void ToggleAnswer()
        {
            AnswerOpen = !AnswerOpen;
            if (AnswerOpen)
            {
                var length = Math.Min(ActualHeight, AnswerGap + AnswerHeight);
                View.Offset.Y -= Math.Max(0, AnswerTop + length - ActualHeight);
            }
            Clamp();
            InvalidateVisual();
        }

        /// <summary>
        /// The visible window in document pixels, cut vertically to Region.Top when the region
        /// starts below zero and to Region.Bottom when it ends before the document does;
        /// horizontally only the window limits it. Without a source it is just Region.
        /// </summary>
        internal Rect InkArea
        {
            get
            {
                if (Document.Source == null) return Region;
                var window = new Rect(Pixel(new Point()), Pixel(new Point(ActualWidth, ActualHeight)));
                var top = Region.Top > 0 || Region.Bottom < Document.Bounds.Bottom
                    ? (Region.Top > 0 ? Region.Top : window.Top)
                    : window.Top;
                var bottom = Region.Bottom < Document.Bounds.Bottom
                    ? Region.Bottom : window.Bottom;
                window.Intersect(new Rect(window.Left, top, window.Width, Math.Max(0, bottom - top)));
                return window;
            }
        }

        internal bool CanMark(Point p) { return InkArea.Contains(Pixel(p)); }

        internal Point Center
        {
            get { return new Point(ActualWidth / 2, ActualHeight / 2); }
        }

        double TopShift
        {
            get { return AlignTop ? (Region.Height * Scale - ActualHeight) / 2 : 0; }
        }

        /// <summary>
        /// Screen position of document pixel (0,0): region centre placed at page centre, then moved
        /// by the insets, TopShift and the pan offset.
        /// </summary>
        internal Point Origin
        {
            get
            {
                return Center + new Vector((Inset.Left - Inset.Right) / 2, (Inset.Top - Inset.Bottom) / 2 + TopShift) + View.Offset -
                    new Vector(Region.X + Region.Width / 2, Region.Y + Region.Height / 2) * Scale;
            }
        }

        /// <summary>
        /// Inverse of Origin and Scale; Contains and CanMark use it to turn screen points into
        /// document pixels.
        /// </summary>
        internal Point Pixel(Point p)
        {
            return (Point)((p - Origin) / Scale);
        }

        internal bool Contains(Point p)
        {
            return Region.Contains(Pixel(p));
        }

        /// <summary>
        /// zoom is the new absolute zoom, clamped to 0.25..8, not a multiplier. The document
        /// point under `from` is found first, then the offset is adjusted so that the point lands
        /// at `to`.
        /// </summary>
        internal void Transform(double zoom, Point from, Point to)
        {
            var image = Pixel(from);
            View.Zoom = Math.Min(8, Math.Max(0.25, zoom));
            View.Offset += to - (Origin + (Vector)image * Scale);
            Clamp();
            InvalidateVisual();
        }

        /// <summary>
        /// Pans past the allowed range are pulled back here; OnRender calls it too, so Reset and
        /// outside offset changes are also bounded.
        /// </summary>
        void Clamp()
        {
            Func<double, double, double, double> limit = (value, window, image) =>
            {
                // Keeps at least min(half the smaller size, 80) pixels of overlap: window 1000 and
                // image 600 give range 800 - 80 = 720.
                var range = (window + image) / 2 - Math.Min(Math.Min(window, image) * .5, 80);
                return Math.Max(-range, Math.Min(range, value));
            };
            if (AlignTop)
            {
                // Sideways panning is limited to half the scaled width that overflows the inset
                // area, and is zero when the region fits.
                var horizontal = Math.Max(0, (Region.Width * Scale - ActualWidth + Inset.Left + Inset.Right) / 2);
                View.Offset = new Vector(Math.Max(-horizontal, Math.Min(horizontal, View.Offset.X)),
                    Math.Max(-ScrollLimit, Math.Min(0, View.Offset.Y)));
            }
            else
                View.Offset = new Vector(limit(View.Offset.X, ActualWidth, Region.Width * Scale),
                    limit(View.Offset.Y, ActualHeight, Region.Height * Scale));
        }

        /// <summary>
        /// Offsets go back to zero without clamping here; the next OnRender clamps them.
        /// </summary>
        internal void Reset()
        {
            View.Zoom = 1;
            View.Offset = new Vector();
            InvalidateVisual();
        }

        /// <summary>
        /// The `now` argument is ignored; only the ink layer refreshes.
        /// </summary>
        internal void Refresh(long now)
        {
            Layer.Refresh();
        }

        /// <summary>
        /// The order matters: Clamp first so the matrix uses bounded offsets, then the ink view
        /// resets, then the shared transform is synced before drawing.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            Clamp();
            Layer.ResetView();
            var origin = Origin;
            var matrix = new Matrix(Scale, 0, 0, Scale, origin.X, origin.Y);
            // Assigns only when the matrix differs, so an unchanged frame does not push an update
            // through the shared transform.
            if (TextTransform != null && TextTransform.Matrix != matrix) TextTransform.Matrix = matrix;
            dc.PushTransform(new MatrixTransform(matrix));
            if (Document.Source != null)
            {
                dc.PushClip(new RectangleGeometry(Region));
                Document.DrawSource(dc, InkArea);
                dc.Pop();
                if (AnswerOpen)
                {
                    // Answers are laid out in document units, so the screen-fixed gap is divided
                    // by Scale; each strip is drawn at its pixel size from x = 0. They lie below
                    // Region, so the whole window bounds them, not InkArea.
                    var answerTop = Region.Bottom + AnswerGap / Scale;
                    var visible = new Rect(Pixel(new Point()), Pixel(new Point(ActualWidth, ActualHeight)));
                    foreach (var image in Answer)
                    {
                        // Strips start in order going down, so once one begins below the visible
                        // area the rest do too; strips wholly above it are skipped but still
                        // advance the position.
                        if (answerTop > visible.Bottom) break;
                        if (answerTop + image.PixelHeight >= visible.Top)
                            dc.DrawImage(image, new Rect(0, answerTop, image.PixelWidth, image.PixelHeight));
                        answerTop += image.PixelHeight;
                    }
                }
            }
            dc.Pop();
        }
    }
}
