using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Dratazo.PDF
{
    public class PageText
    {
        public string Text = "";
        /// <summary>
        /// Indexes of Boxes match indexes of Text; RangeRectsIn and HitIndex read both with the
        /// same index.
        /// </summary>
        public Rect[] Boxes = new Rect[0];   // DIP, top-left origin, one per Text char
        /// <summary>Character boxes in the page's unrotated layout, mapped through
        /// Rotate when ranges are measured. Null when Boxes apply directly.</summary>
        public Rect[] Flat;
        public static readonly PageText Empty = new PageText();

        public int Rotate;          // rotation the Flat boxes are mapped through; 0 uses Boxes
        public double FlatW, FlatH; // flat extents those rects are laid out in
        public List<Rect> RangeRects(int start, int end)
        {
            // Rotate 0 or no Flat boxes means Boxes already carry page coordinates and need no
            // mapping.
            if (Flat == null || Rotate == 0) return RangeRectsIn(Boxes, start, end);
            List<Rect> output = new List<Rect>();
            foreach (Rect r in RangeRectsIn(Flat, start, end))
            {
                // Both corners are rotated separately and Rect takes them as opposite corners, so
                // a quarter turn still yields a valid rect.
                output.Add(new Rect(
                    TextExtractor.RotateDip(r.TopLeft, FlatW, FlatH, Rotate),
                    TextExtractor.RotateDip(r.BottomRight, FlatW, FlatH, Rotate)));
            }
            return output;
        }

        List<Rect> RangeRectsIn(Rect[] Boxes, int start, int end)
        {
            List<Rect> output = new List<Rect>();
            Rect current = Rect.Empty;
            // The range is half-open and clamped to 0..Length, so out-of-range bounds give fewer
            // rects, not an exception.
            for (int i = Math.Max(0, start); i < Math.Min(end, Boxes.Length); i++)
            {
                // A newline always ends the current line rect, even when the next character sits
                // at the same height.
                if (Text[i] == '\n') { if (!current.IsEmpty) output.Add(current); current = Rect.Empty; continue; }
                Rect r = Boxes[i];
                // Boxes that are empty or have no size add nothing and do not break the current
                // line.
                if (r.IsEmpty || (r.Width <= 0 && r.Height <= 0)) continue;
                // A box starting below the lower 30% of the current rect, or ending above its
                // upper 30%, starts a new rect, so small vertical offsets stay on one line.
                if (!current.IsEmpty && (r.Top > current.Bottom - current.Height * 0.3 || r.Bottom < current.Top + current.Height * 0.3))
                {
                    output.Add(current);
                    current = Rect.Empty;
                }
                if (current.IsEmpty) current = r; else current.Union(r);
            }
            if (!current.IsEmpty) output.Add(current);
            return output;
        }

        /// <summary>
        /// Index of the character closest to p (top-left DIP coordinates).
        /// When p is on the right half of that character, the returned index is
        /// one past it.
        /// </summary>
        public int HitIndex(System.Windows.Point p, bool preferAfter)
        {
            if (Boxes.Length == 0) return -1;
            int best = -1; double bestScore = double.MaxValue;
            for (int i = 0; i < Boxes.Length; i++)
            {
                Rect r = Boxes[i];
                if (r.IsEmpty || Text[i] == '\n') continue;
                double dy = p.Y < r.Top ? r.Top - p.Y : (p.Y > r.Bottom ? p.Y - r.Bottom : 0);
                double dx = p.X < r.Left ? r.Left - p.X : (p.X > r.Right ? p.X - r.Right : 0);
                // Vertical distance counts four times as much, so a point beside a line picks a
                // character on that line before one on a nearer line above or below.
                double score = dy * 4 + dx;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            if (best < 0) return -1;
            Rect hit = Boxes[best];
            // Both branches test the same condition, so preferAfter does not change the result.
            if (preferAfter && p.X > hit.Left + hit.Width / 2) return best + 1;
            if (!preferAfter && p.X > hit.Left + hit.Width / 2) return best + 1;
            return best;
        }

        public bool HasTextAt(System.Windows.Point p, double slack)
        {
            for (int i = 0; i < Boxes.Length; i++)
            {
                Rect r = Boxes[i];
                if (r.IsEmpty) continue;
                // Inflate acts on a copy of the struct, so the stored boxes stay unchanged.
                r.Inflate(slack, slack);
                if (r.Contains(p)) return true;
            }
            return false;
        }
    }
}
