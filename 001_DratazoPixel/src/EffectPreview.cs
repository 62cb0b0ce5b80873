using System;
using System.Windows;

namespace Dratazo.Pixel
{
    /// <summary>
    /// An effect shown live on one layer while its values are tweaked. The layer's pixels from
    /// before are kept, so every update starts from them, Commit records one history step and
    /// Cancel puts them back.
    /// </summary>
    public class EffectPreview
    {
        readonly Editor _ed;
        readonly Layer _l;
        readonly int[] _before, _result;
        readonly Int32Rect _r;
        bool _done;

        public readonly Effect Effect;

        public EffectPreview(Editor ed, Layer l, Effect fx)
        {
            _ed = ed; _l = l; Effect = fx;
            _before = (int[])l.Px.Clone();
            _result = new int[_before.Length];
            // Only the selection's bounds can change; the effect itself sees the whole layer.
            _r = ed.Doc.Selection == null ? ed.Doc.Bounds : Sel.Bounds(ed.Doc.Selection, ed.W, ed.H);
        }

        /// <summary>Show the effect with these values, blended in through the selection.</summary>
        public void Update(double[] v)
        {
            if (_done) return;
            Effect.Fn(_before, _result, _ed.W, _ed.H, v);
            Raster.MaskMerge(_before, _result, _ed.Doc.Selection, _l.Px);
            _ed.FirePixels(_r);
        }

        public void Commit(double[] v)
        {
            if (_done) return;
            Update(v);
            _done = true;
            _ed.CommitPixels(Effect.Name, _l, _before, _r);
            _ed.FirePixels(_r);
        }

        public void Cancel()
        {
            if (_done) return;
            _done = true;
            Array.Copy(_before, _l.Px, _before.Length);
            _ed.FirePixels(_r);
        }
    }
}
