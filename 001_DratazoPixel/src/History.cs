using System;
using System.Collections.Generic;
using System.Windows;

namespace Dratazo.Pixel
{
    /// <summary>
    /// A recorded change. Every step stores just enough to run both ways.
    /// </summary>
    public abstract class Step
    {
        public string Name;
        public string Glyph;
        /// <summary>The change itself; undo means storing back this same data.</summary>
        public abstract void Swap(Document d);
        /// <summary>
        /// Undo and redo both call Swap: each swap exchanges the live state with the stored one, so
        /// two calls restore the start.
        /// </summary>
        public virtual void Undo(Document d) { Swap(d); }
        public virtual void Redo(Document d) { Swap(d); }
        /// <summary>
        /// Estimated memory held by this step, which History weighs against MaxBytes.
        /// </summary>
        public abstract long Bytes { get; }
    }

    /// <summary>A rectangle of one layer's pixels.</summary>
    public class PixelStep : Step
    {
        readonly Layer _layer;
        readonly Int32Rect _r;
        readonly int[] _data;
        readonly int _w;
        public Layer Layer { get { return _layer; } }
        public Int32Rect Rect { get { return _r; } }
        /// <summary>
        /// docWidth is the row stride of beforeFull; only rectangle r is copied out.
        /// </summary>
        public PixelStep(string name, Layer layer, int docWidth, int[] beforeFull, Int32Rect r)
        {
            Name = name; _layer = layer; _r = r; _w = docWidth;
            _data = Px.CopyRect(beforeFull, docWidth, r);
        }
        /// <summary>For strokes, whose pixels a tool already holds as a snapshot.</summary>
        public PixelStep(string name, Layer layer, int docWidth, Int32Rect r, int[] beforeRect)
        {
            Name = name; _layer = layer; _r = r; _w = docWidth;
            // The array is kept as given, not copied, and Swap writes into it, so the caller must
            // not reuse it.
            _data = beforeRect;
        }
        public override void Swap(Document d)
        {
            // After each swap _data holds the other state, so its contents change even though the
            // field is readonly.
            Px.SwapRect(_layer.Px, _w, _r, _data);
            _layer.Touch();
        }
        /// <summary>
        /// Four bytes per pixel, so a 100x50 rectangle counts as 20,000.
        /// </summary>
        public override long Bytes { get { return _data.Length * 4L; } }
    }

    /// <summary>The selection's mask, before or after a change to it.</summary>
    public class SelectionStep : Step
    {
        byte[] _mask;
        /// <summary>
        /// A null mask is allowed and counts as zero bytes.
        /// </summary>
        public SelectionStep(string name, byte[] before) { Name = name; _mask = before; }
        public override void Swap(Document d)
        {
            byte[] t = d.Selection;
            d.Selection = _mask;
            _mask = t;
        }
        public override long Bytes { get { return _mask == null ? 0 : _mask.Length; } }
    }

    /// <summary>A layer's name, visibility, lock, opacity or blend, none of which touch pixels.</summary>
    public class LayerPropsStep : Step
    {
        readonly Layer _l;
        string _name;
        bool _vis, _lock;
        double _op;
        BlendMode _blend;
        public LayerPropsStep(string name, Layer l)
        {
            Name = name; _l = l;
            _name = l.Name; _vis = l.Visible; _lock = l.Locked;
            _op = l.Opacity; _blend = l.Blend;
        }
        public Layer Layer { get { return _l; } }
        public override void Swap(Document d)
        {
            string n = _l.Name; bool v = _l.Visible, lk = _l.Locked;
            double o = _l.Opacity; BlendMode b = _l.Blend;
            _l.Name = _name; _l.Visible = _vis; _l.Locked = _lock;
            _l.Opacity = _op; _l.Blend = _blend;
            _name = n; _vis = v; _lock = lk; _op = o; _blend = b;
        }
        /// <summary>
        /// A fixed nominal cost, since only a few fields are held.
        /// </summary>
        public override long Bytes { get { return 64; } }
    }

    /// <summary>
    /// Layer-list edits: add, delete, duplicate, reorder, merge, flatten, canvas size.
    /// The layer list, size, active index and selection are kept by reference.
    /// </summary>
    public class StructureStep : Step
    {
        List<Layer> _layers;
        int _w, _h, _active;
        byte[] _sel;
        readonly long _bytes;
        public StructureStep(string name, Document before)
        {
            Name = name;
            // The list is copied so later adds and removes on the live list leave this snapshot
            // alone; the Layer objects themselves are shared. The step must be built before the
            // change is made.
            _layers = new List<Layer>(before.Layers);
            _w = before.Width; _h = before.Height;
            _active = before.ActiveIndex; _sel = before.Selection;
            _bytes = 256;
        }
        /// <summary>For resizes and merges that replace every pixel; these are counted at
        /// the size of every layer so the history budget reflects them.</summary>
        public StructureStep(string name, Document before, bool heavy) : this(name, before)
        {
            // 2000x1000 with 3 layers counts as 24,000,000 bytes; a document with no layers still
            // counts as one.
            if (heavy) _bytes = (long)before.Width * before.Height * 4 * Math.Max(1, before.Layers.Count);
        }
        public override void Swap(Document d)
        {
            var l = d.Layers; int w = d.Width, h = d.Height, a = d.ActiveIndex; byte[] s = d.Selection;
            d.Layers = _layers; d.Width = _w; d.Height = _h; d.ActiveIndex = _active; d.Selection = _sel;
            _layers = l; _w = w; _h = h; _active = a; _sel = s;
            // The whole list may have changed, so every layer is touched.
            foreach (var lay in d.Layers) lay.Touch();
        }
        public override long Bytes { get { return _bytes; } }
    }

    /// <summary>
    /// A change shown as one entry while still being several parts.
    /// </summary>
    public class CompoundStep : Step
    {
        public readonly List<Step> Parts = new List<Step>();
        public CompoundStep(string name) { Name = name; }
        public override void Swap(Document d) { Redo(d); } // undo/redo never get here
        public override void Undo(Document d)
        {
            // Parts are undone in reverse so each one finds the state it left behind.
            for (int i = Parts.Count - 1; i >= 0; i--) Parts[i].Undo(d);
        }
        public override void Redo(Document d)
        {
            foreach (var s in Parts) s.Redo(d);
        }
        public override long Bytes { get { long n = 0; foreach (var s in Parts) n += s.Bytes; return n; } }
    }

    public class History
    {
        public readonly List<Step> Steps = new List<Step>();
        public int Index;               // how many steps are applied
        public string BaseName = "Open";
        public int Dropped;             // steps lost, for the panel to say so honestly

        public const int MaxSteps = 50;
        /// <summary>
        /// 900 MiB, that is 943,718,400 bytes.
        /// </summary>
        public const long MaxBytes = 900L * 1024 * 1024;      // and this bounds a large canvas regardless

        public bool CanUndo { get { return Index > 0; } }
        public bool CanRedo { get { return Index < Steps.Count; } }

        public void Push(Step s)
        {
            // A new step discards any undone steps beyond Index.
            if (Index < Steps.Count) Steps.RemoveRange(Index, Steps.Count - Index);
            Steps.Add(s);
            Index = Steps.Count;
            long total = 0;
            foreach (var c in Steps) total += c.Bytes;
            // The oldest steps go first until both limits hold, but the step just pushed always
            // stays, even when it alone exceeds MaxBytes. With 51 steps one is dropped and Index
            // falls to 50.
            while (Steps.Count > 1 && (Steps.Count > MaxSteps || total > MaxBytes))
            {
                total -= Steps[0].Bytes; Steps.RemoveAt(0); Index--; Dropped++;
            }
        }

        public bool Undo(Document d)
        {
            if (!CanUndo) return false;
            Index--;
            Steps[Index].Undo(d);
            return true;
        }
        public bool Redo(Document d)
        {
            if (!CanRedo) return false;
            Steps[Index].Redo(d);
            Index++;
            return true;
        }
        /// <summary>Step to an arbitrary point, so clicking a history entry jumps there.</summary>
        public void JumpTo(Document d, int count)
        {
            // Out-of-range targets are clamped, so -3 means the base state and a large count means
            // all steps.
            count = Math.Max(0, Math.Min(Steps.Count, count));
            while (Index > count) Undo(d);
            while (Index < count) Redo(d);
        }

        public void Clear(string baseName)
        {
            // Dropped resets, since the new base has lost nothing.
            Steps.Clear(); Index = 0; Dropped = 0; BaseName = baseName;
        }
    }
}
