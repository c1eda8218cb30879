/*
 * One annotated page: its pictures (none for a text page) and the ink drawn on it, with the page's
 * view and the segment record the native ink renderer takes. Every change to the ink replaces the
 * stroke set, keeps the old one for undo and bumps Version so InkIndex knows to rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenNotice
{
    /// <summary>
    /// A page's pictures, stacked top to bottom in pixels, and its ink with undo/redo history.
    /// </summary>
    public sealed class PhotoDocument
    {
        private readonly BitmapSource[] pictures;
        private readonly Stack<StrokeCollection> undo = new Stack<StrokeCollection>();
        private readonly Stack<StrokeCollection> redo = new Stack<StrokeCollection>();

        /// <summary>The first picture, or null on a text page.</summary>
        internal readonly BitmapSource Source;
        /// <summary>The page's extent in pixels: the stacked pictures, or the text surface.</summary>
        internal readonly Rect Bounds;
        /// <summary>The current strokes; replaced, never edited, by Commit, Undo and Redo.</summary>
        internal StrokeCollection Ink { get; private set; } = new StrokeCollection();
        /// <summary>Raised by one on every change to the ink.</summary>
        internal int Version { get; private set; }
        internal bool CanUndo { get { return undo.Count > 0; } }
        internal bool CanRedo { get { return redo.Count > 0; } }

        internal PhotoDocument(BitmapSource picture) : this(new[] { picture }) { }

        /// <summary>
        /// Null entries (pictures not loaded) take no space.
        /// </summary>
        internal PhotoDocument(BitmapSource[] group)
        {
            pictures = group;
            Source = group[0];
            double width = 0, height = 0;
            foreach (var p in group)
            {
                if (p == null) continue;
                width = System.Math.Max(width, p.PixelWidth);
                height += p.PixelHeight;
            }
            Bounds = new Rect(0, 0, width, height);
        }

        /// <summary>
        /// A page with no pictures, such as a text page of the given size.
        /// </summary>
        internal PhotoDocument(Size size)
        {
            pictures = new BitmapSource[0];
            Bounds = new Rect(size);
        }

        /// <summary>
        /// Draws the pictures that meet area, each at its pixel size below the one before.
        /// </summary>
        internal void DrawSource(DrawingContext dc, Rect area)
        {
            double top = 0;
            foreach (var p in pictures)
            {
                if (p == null) continue;
                var box = new Rect(0, top, p.PixelWidth, p.PixelHeight);
                if (box.IntersectsWith(area)) dc.DrawImage(p, box);
                top += p.PixelHeight;
            }
        }

        /// <summary>
        /// Adds one stroke as its own undo step.
        /// </summary>
        internal void Append(Stroke s)
        {
            var next = new StrokeCollection(Ink);
            next.Add(s);
            Commit(next);
        }

        /// <summary>
        /// Makes strokes the ink, keeping the old set for undo and dropping the redo steps. The
        /// strokes the page already holds, in the same order, change nothing.
        /// </summary>
        internal void Commit(StrokeCollection strokes)
        {
            if (strokes.SequenceEqual(Ink)) return;
            undo.Push(Ink);
            redo.Clear();
            Ink = strokes;
            Version++;
        }

        internal void Undo()
        {
            if (undo.Count == 0) return;
            redo.Push(Ink);
            Ink = undo.Pop();
            Version++;
        }

        internal void Redo()
        {
            if (redo.Count == 0) return;
            undo.Push(Ink);
            Ink = redo.Pop();
            Version++;
        }
    }

    /// <summary>
    /// A page's zoom and pan; fields, so callers can adjust Offset.Y in place.
    /// </summary>
    public sealed class PhotoView
    {
        internal double Zoom = 1;
        internal Vector Offset;
    }

    /// <summary>
    /// One ink line in device pixels from (X, Y) to (U, V), in the order the native renderer reads it;
    /// Color is ARGB.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct InkSegment
    {
        internal float X, Y, U, V, Width;
        internal uint Color;
    }
}
