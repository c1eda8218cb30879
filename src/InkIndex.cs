/*
 * Speeds up erasing by placing the document's strokes into a grid of 128-unit cells, so only
 * strokes near the eraser path get hit-tested. Sync rebuilds the grid when the document version
 * changes. Begin, Queue, Flush and Finish then run one erase gesture on a working copy of the
 * strokes and keep the grid in step with it. Finish either commits the copy or forces a rebuild on
 * the next Sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;

namespace ScreenNotice
{
    internal sealed class InkIndex
    {
        private const int Cell = 128;
        private readonly PhotoDocument document;
        private readonly Dictionary<(int, int), HashSet<Stroke>> bins = new Dictionary<(int, int), HashSet<Stroke>>();
        /// <summary>
        /// Rank of each stroke in the document's ink, used to return hits in drawing order.
        /// </summary>
        private readonly Dictionary<Stroke, int> order = new Dictionary<Stroke, int>();
        /// <summary>
        /// Strokes too big to bin; every small Query includes them.
        /// </summary>
        private readonly HashSet<Stroke> large = new HashSet<Stroke>();
        private readonly HashSet<Stroke> hits = new HashSet<Stroke>();
        private readonly List<Stroke> sorted = new List<Stroke>();
        private readonly List<Point> path = new List<Point>();
        private StrokeCollection working;
        private EllipseStylusShape tip;
        private int version = -1;
        /// <summary>
        /// Set after a gesture's first Flush, when path holds only the point carried over from that
        /// flush.
        /// </summary>
        private bool consumed;

        internal InkIndex(PhotoDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// Counts cells covered, padded by 2 on each side, and compares the product with 512. A
        /// 2000 by 2000 rect gives about 17.6 squared, about 311, and is binned; 3000 by 3000 gives
        /// about 647, and is not.
        /// </summary>
        private static bool Large(Rect r)
        {
            return (r.Width / Cell + 2.0) * (r.Height / Cell + 2.0) > 512;
        }

        private static IEnumerable<(int, int)> Cells(Rect r)
        {
            for (int x = (int)Math.Floor(r.Left / Cell); x <= Math.Floor(r.Right / Cell); x++)
            {
                for (int y = (int)Math.Floor(r.Top / Cell); y <= Math.Floor(r.Bottom / Cell); y++)
                {
                    yield return (x, y);
                }
            }
        }

        private void Add(Stroke s, int rank)
        {
            order[s] = rank;
            Rect r = s.GetBounds();
            if (Large(r))
            {
                large.Add(s);
                return;
            }
            foreach ((int, int) key in Cells(r))
            {
                HashSet<Stroke> set;
                if (!bins.TryGetValue(key, out set))
                {
                    bins[key] = set = new HashSet<Stroke>();
                }
                set.Add(s);
            }
        }

        /// <summary>
        /// Recomputes the cells from the stroke's current bounds, so the stroke must not change
        /// between Add and Remove; a cell it was never added to would throw.
        /// </summary>
        private void Remove(Stroke s)
        {
            order.Remove(s);
            if (large.Remove(s))
            {
                return;
            }
            foreach ((int, int) key in Cells(s.GetBounds()))
            {
                HashSet<Stroke> set = bins[key];
                set.Remove(s);
                if (set.Count == 0)
                {
                    bins.Remove(key);
                }
            }
        }

        internal bool Sync()
        {
            if (version == document.Version)
            {
                return false;
            }
            order.Clear();
            bins.Clear();
            large.Clear();
            foreach (Stroke s in document.Ink)
            {
                Add(s, order.Count);
            }
            version = document.Version;
            return true;
        }

        /// <summary>
        /// The returned list is reused by the next call.
        /// </summary>
        internal List<Stroke> Query(Rect r)
        {
            hits.Clear();
            sorted.Clear();
            if (r.IsEmpty)
            {
                return sorted;
            }
            if (Large(r))
            {
                hits.UnionWith(order.Keys);
            }
            else
            {
                hits.UnionWith(large);
                foreach ((int, int) key in Cells(r))
                {
                    HashSet<Stroke> bin;
                    if (bins.TryGetValue(key, out bin))
                    {
                        hits.UnionWith(bin);
                    }
                }
            }
            foreach (Stroke s in hits)
            {
                if (s.GetBounds().IntersectsWith(r))
                {
                    sorted.Add(s);
                }
            }
            sorted.Sort(delegate (Stroke a, Stroke b) { return order[a].CompareTo(order[b]); });
            return sorted;
        }

        /// <summary>
        /// Records the document version after the add, so the next Sync keeps this incremental
        /// entry instead of rebuilding. The new stroke ranks above all others, even after an
        /// erase has left gaps or shared ranks.
        /// </summary>
        internal void Append(Stroke s)
        {
            Sync();
            document.Append(s);
            Add(s, order.Count == 0 ? 0 : order.Values.Max() + 1);
            version = document.Version;
        }

        internal void Begin(double diameter)
        {
            Sync();
            working = new StrokeCollection(document.Ink);
            tip = new EllipseStylusShape(diameter, diameter);
        }

        internal void Queue(Point p)
        {
            path.Add(p);
        }

        /// <summary>
        /// Erases the queued path from every stroke it touches and returns the area to redraw; this
        /// is Rect.Empty when no new point was queued.
        /// </summary>
        internal Rect Flush()
        {
            if (path.Count == 0 || (consumed && path.Count == 1))
            {
                return Rect.Empty;
            }
            Rect region = Rect.Empty;
            foreach (Point p in path)
            {
                region.Union(p);
            }
            region.Inflate(tip.Width / 2, tip.Height / 2);
            Rect dirty = Rect.Empty;
            foreach (Stroke s in Query(region))
            {
                if (!s.HitTest(path, tip))
                {
                    continue;
                }
                int rank = order[s];
                StrokeCollection pieces = s.GetEraseResult(path, tip);
                Rect affected = region;
                // The redraw area is widened by twice the stroke's pen size so the edges of erased
                // ink are repainted.
                affected.Inflate(s.DrawingAttributes.Width * 2, s.DrawingAttributes.Height * 2);
                dirty.Union(affected);
                Remove(s);
                if (pieces.Count == 0)
                {
                    working.Remove(s);
                }
                else
                {
                    working.Replace(s, pieces);
                    foreach (Stroke piece in pieces)
                    {
                        // Pieces take the original stroke's rank, so they stay in its place in the
                        // drawing order.
                        Add(piece, rank);
                    }
                }
            }
            // The last point starts the next flush, so batches join into one continuous path.
            Point last = path[path.Count - 1];
            path.Clear();
            path.Add(last);
            consumed = true;
            return dirty;
        }

        internal void Finish(bool commit)
        {
            if (working == null)
            {
                return;
            }
            if (commit)
            {
                document.Commit(working);
                version = document.Version;
            }
            else
            {
                // Flush already changed the grid to match the discarded copy, so -1 makes Sync
                // rebuild from the document.
                version = -1;
            }
            working = null;
            path.Clear();
            consumed = false;
        }
    }
}
