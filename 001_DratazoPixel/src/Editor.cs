/*
 * Keeps one open Document together with its undo history, file path, dirty flag and tool settings,
 * and turns UI gestures into edits on it. Most pixel edits check CanPaint, snapshot the active
 * layer's pixels, change them in place, then pass the snapshot to CommitPixels, which records a
 * PixelStep. Live drags (stroke, gradient, move) are split into Begin/Update/End calls, with
 * private fields holding the snapshot between calls; only the End call records a history step.
 * Layer-list and whole-image changes go through Restructure, which commits a StructureStep before
 * applying the change. Every outcome is reported through the events, which the UI uses to redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Dratazo.Pixel {
    /// <summary>An open image plus everything that isn't part of its saved state (file, history, undo stack). The UI subscribes to its events; editing changes call Layer.Touch().</summary>
    public class Editor {
        /// <summary>
        /// Only Load assigns a new Document here; whole-image commands keep this object and replace
        /// its Layers, Width, Height and Selection.
        /// </summary>
        public Document Doc;
        /// <summary>
        /// History.Index counts the steps currently applied, so Steps[Index - 1] is the most recent
        /// one; AddText and DrawShape rely on that to rename the step AddLayer has just pushed.
        /// </summary>
        public readonly History History = new History();
        public string FilePath;
        /// <summary>
        /// Set by Commit, by ChangeLayer merges and by every undo, redo or jump; only Load clears
        /// it.
        /// </summary>
        public bool Dirty;
        public readonly ToolSettings T = new ToolSettings();
        /// <summary>
        /// Cleared by Load; a clone stroke refuses to start while this is null.
        /// </summary>
        public Point? CloneSource;                                            // where the clone stamp copies from

        public Editor(Document d) { Doc = d; }

        /// <summary>
        /// Read live from Doc, so these change as soon as ReplaceAll stores a new size; the
        /// transform commands copy them into locals first.
        /// </summary>
        public int W { get { return Doc.Width; } }
        public int H { get { return Doc.Height; } }

        // ===================== events (the UI subscribes) =====================
        public event Action<Int32Rect> Pixels;                                // pixel rect changed somewhere — composite + view it
        public event Action LayersChanged;                                    // layer structure / per-layer properties changed
        public event Action SelectionChanged;
        public event Action HistoryChanged;
        public event Action ColorsChanged;
        public event Action DocReplaced;                                      // new / open / whole-image change: rebuild the view
        public event Action<string> Notify;                                   // short status line — "why nothing happened"

        /// <summary>
        /// Each Fire helper checks for subscribers, so raising an event that nobody listens to does
        /// nothing.
        /// </summary>
        public void FirePixels(Int32Rect r) { if (Pixels != null) Pixels(r); }
        /// <summary>
        /// Redraws the whole canvas and refreshes the layer and selection views; it does not raise
        /// HistoryChanged or ColorsChanged.
        /// </summary>
        public void FireAll() { FirePixels(Doc.Bounds); FireLayers(); FireSelection(); }
        public void FireLayers() { if (LayersChanged != null) LayersChanged(); }
        public void FireSelection() { if (SelectionChanged != null) SelectionChanged(); }
        public void FireColors() { if (ColorsChanged != null) ColorsChanged(); }
        public void Say(string s) { if (Notify != null) Notify(s); }

        // ====================== commands ======================
        public void Commit(Step s) { History.Push(s); Dirty = true; if (HistoryChanged != null) HistoryChanged(); }

        /// <summary>
        /// DocReplaced is raised before the layer and selection events, so the view is rebuilt for
        /// the new document before the panels refresh. History.Clear gets baseName for its starting
        /// entry.
        /// </summary>
        public void Load(Document d, string path, string baseName) {
            Doc = d; FilePath = path; Dirty = false;
            CloneSource = null;
            History.Clear(baseName);
            if (DocReplaced != null) DocReplaced();
            FireLayers(); FireSelection();
            if (HistoryChanged != null) HistoryChanged();
        }

        /// <summary>
        /// The view refreshes only when History reports that a step actually moved.
        /// </summary>
        public void Undo() { if (History.Undo(Doc)) AfterJump(); }
        public void Redo() { if (History.Redo(Doc)) AfterJump(); }

        /// <summary>
        /// Returning early when already at step n keeps Dirty unchanged and avoids a full redraw.
        /// </summary>
        public void JumpTo(int n) {
            if (n == History.Index) return;
            History.JumpTo(Doc, n);
            AfterJump();
        }

        /// <summary>
        /// A step can touch any layer, the layer list or the selection, so everything is redrawn.
        /// Dirty becomes true even when the jump lands back on the loaded state.
        /// </summary>
        void AfterJump() {
            Dirty = true; FireAll();
            if (HistoryChanged != null) HistoryChanged();
        }

        // ====================== colours ======================
        public void SetFg(int c) { T.Fg = c | unchecked((int)0xFF000000); FireColors(); }
        /// <summary>
        /// Colours are stored as 0xAARRGGBB and the alpha byte is always forced to 0xFF, so
        /// 0x00336699 is stored as 0xFF336699.
        /// </summary>
        public void SetBg(int c) { T.Bg = c | unchecked((int)0xFF000000); FireColors(); }
        public void SwapColors() { int t = T.Fg; T.Fg = T.Bg; T.Bg = t; FireColors(); }
        public void ResetColors() { T.Fg = unchecked((int)0xFF000000); T.Bg = unchecked((int)0xFFFFFFFF); FireColors(); }

        /// <summary>
        /// Keeps a most-recent-first list of up to 16 opaque colours. The colour is removed before
        /// it is reinserted at the front, so the list holds no duplicates: using B on [A, B, C]
        /// gives [B, A, C].
        /// </summary>
        public void UseColor(int c) {
            c |= unchecked((int)0xFF000000);
            T.Recent.Remove(c);
            T.Recent.Insert(0, c);
            if (T.Recent.Count > 16) T.Recent.RemoveRange(16, T.Recent.Count - 16);
            FireColors();
        }

        // ====================== pixel access (for the eyedropper) ======================
        /// <summary>The colour of the composite at this image pixel, as 0xAARRGGBB.</summary>
        public int PixelAt(int x, int y) {
            // Points outside the canvas read as 0, which is fully transparent.
            if (x < 0 || y < 0 || x >= W || y >= H) return 0;
            // Composites from layer 0 upward, starting from transparent, so layer 0 is the bottom.
            // Hidden and zero-opacity layers are skipped and the selection is ignored, which gives
            // what the user sees.
            int i = y * W + x, bg = 0;
            foreach (Layer l in Doc.Layers)
                if (l.Visible && l.Opacity > 0) bg = Compositor.Over(bg, l.Px[i], Compositor.OpacityByte(l.Opacity), l.Blend);
            return bg;
        }

        // ====================== editing ======================
        /// <summary>True when the active layer can take changes (visible + unlocked); explains why not otherwise.</summary>
        public bool CanPaint(out Layer l) {
            // A null active layer fails without a message. A locked layer is reported before a
            // hidden one.
            l = Doc.Active;
            if (l == null) return false;
            if (l.Locked) { Say("“" + l.Name + "” is locked"); return false; }
            if (!l.Visible) { Say("“" + l.Name + "” is hidden — show it to paint"); return false; }
            return true;
        }

        /// <summary>
        /// The area a whole-layer edit can touch: the bounds of the selection mask, or the full
        /// canvas when nothing is selected. It serves as the dirty rectangle for those edits.
        /// </summary>
        Int32Rect EditBounds() { return Doc.Selection == null ? Doc.Bounds : Sel.Bounds(Doc.Selection, W, H); }

        // ====================== strokes (brush / pencil / eraser / clone) ======================
        StrokeEngine _stroke;
        /// <summary>
        /// State for the one stroke in progress. A non-null _stroke is what Stroking reports, and
        /// StrokeTo and EndStroke do nothing without it.
        /// </summary>
        Layer _strokeLayer;
        string _strokeName;

        /// <summary>
        /// The rectangle is clipped to the canvas, and an empty result records nothing. The step
        /// keeps the full-size before buffer plus the changed rectangle. This raises no pixel
        /// event, so every caller fires one itself.
        /// </summary>
        public void CommitPixels(string name, Layer l, int[] beforeFull, Int32Rect r) {
            r = Px.Clip(r, W, H);
            if (!Px.Has(r)) return;
            l.Touch();
            Commit(new PixelStep(name, l, W, beforeFull, r));
            FireLayers();                                                     // thumbnails
        }

        /// <summary>Start a stroke at a point (pointer down). Returns false if the active layer can't take paint.</summary>
        public bool BeginStroke(Tool tool, Point p) {
            // Any tool other than Eraser, Clone or Pencil paints as a Brush stroke.
            Layer l;
            if (!CanPaint(out l)) return false;
            StrokeKind kind =
                tool == Tool.Eraser ? StrokeKind.Eraser
                : tool == Tool.Clone ? StrokeKind.Clone
                : tool == Tool.Pencil ? StrokeKind.Pencil : StrokeKind.Brush;

            int cdx = 0, cdy = 0;
            if (kind == StrokeKind.Clone) {
                if (CloneSource == null) { Say("Alt+click to choose where to clone from"); return false; }
                // Fixes the offset between source and cursor for the whole stroke. With
                // CloneSource (100, 50) and a press at (130, 60), cdx = -30 and cdy = -10, so
                // every dab copies from 30 px left and 10 px above the cursor.
                cdx = (int)Math.Round(CloneSource.Value.X - p.X);           // so the source point tracks the cursor
                cdy = (int)Math.Round(CloneSource.Value.Y - p.Y);
            }

            // The pencil always gets hardness 1 and flow 1, whatever the settings say.
            double hard = kind == StrokeKind.Pencil ? 1.0 : T.Hardness;
            // The engine is given the layer's own pixel array and paints into it in place. Its
            // Before buffer is what EndStroke hands to the history.
            _stroke = new StrokeEngine(l.Px, W, H, Doc.Selection, kind,
                T.Fg, T.SizeFor(tool), hard, T.Opacity,
                kind == StrokeKind.Pencil ? 1.0 : T.Flow, cdx, cdy);
            _strokeLayer = l;
            _strokeName = tool == Tool.Pencil ? "Pencil" : tool == Tool.Eraser ? "Eraser" : tool == Tool.Clone ? "Clone stamp" : "Brush";

            // Only strokes that lay down the foreground colour add it to the recent colours.
            if (kind == StrokeKind.Brush || kind == StrokeKind.Pencil) UseColor(T.Fg);
            // Begin returns the area painted by the first dab, so it shows at once.
            FirePixels(_stroke.Begin(p));
            return true;
        }

        public void StrokeTo(Point p) {
            if (_stroke == null) return;
            // The area returned can be empty, for example when the pointer has not moved far
            // enough, and then nothing is redrawn.
            Int32Rect u = _stroke.MoveTo(p);            // only the bits added since the last call
            if (Px.Has(u)) FirePixels(u);
        }

        public void EndStroke() {
            if (_stroke == null) return;
            Int32Rect u = _stroke.End();                // the whole stroke's bounding box
            // The undo step is recorded only here; a stroke that is never ended leaves its paint
            // on the layer with no history entry.
            CommitPixels(_strokeName, _strokeLayer, _stroke.Before, u);
            _stroke = null; _strokeLayer = null;
        }

        public bool Stroking { get { return _stroke != null; } }

        /// <summary>Stamp a stroke along a polyline in one go. The mouse path uses BeginStroke/StrokeTo/EndStroke.</summary>
        public void Stroke(Tool tool, params Point[] pts) {
            // An empty point list, or a refused start, does nothing. A single point gives one dab.
            if (pts.Length == 0 || !BeginStroke(tool, pts[0])) return;
            for (int i = 1; i < pts.Length; i++) StrokeTo(pts[i]);
            EndStroke();
        }

        /// <summary>
        /// Clicks outside the canvas do nothing and show no message.
        /// </summary>
        public void Fill(int x, int y) {
            Layer l;
            if (!CanPaint(out l) || x < 0 || y < 0 || x >= W || y >= H) return;
            // With SampleAll, the region is found on the flattened image, but paint still goes
            // only into the active layer.
            int[] refSrc = T.SampleAll ? Compositor.Flatten(Doc) : l.Px;
            // Region returns a per-pixel byte mask of the matching area, found by Tolerance and
            // Contiguous. FillMask then paints it, also limited by the selection.
            byte[] region = Raster.Region(refSrc, W, H, x, y, T.Tolerance, T.Contiguous);
            int[] before = (int[])l.Px.Clone();
            Raster.FillMask(l.Px, region, Doc.Selection, T.Fg, T.FillOpacity);
            UseColor(T.Fg);
            // Uses the bounds of the region mask, clipped to the canvas when a selection exists.
            // Pixels are fired separately because CommitPixels raises no pixel event.
            Int32Rect rr = Sel.Bounds(region, W, H);
            if (Doc.Selection != null) rr = Px.Clip(rr, W, H);
            CommitPixels("Fill", l, before, rr);
            FirePixels(rr);
        }

        /// <summary>Clear to transparent inside the selection.</summary>
        public void ClearSelected() {
            Layer l;
            if (!CanPaint(out l)) return;
            int[] before = (int[])l.Px.Clone();
            byte[] sel = Doc.Selection;
            // Each pixel's alpha is scaled by (255 - keep) / 255 in integer math. With no
            // selection, keep is 255 and the layer is cleared. With alpha 200 and mask 128 this
            // gives 200 * 127 / 255 = 99. An alpha of 0 stores 0, so cleared pixels become
            // all-zero.
            for (int i = 0; i < l.Px.Length; i++) {
                int keep = sel == null ? 255 : sel[i];
                if (keep == 0) continue;
                int a = Px.A(l.Px[i]) * (255 - keep) / 255;
                l.Px[i] = a == 0 ? 0 : Px.WithAlpha(l.Px[i], a);
            }
            Int32Rect r = EditBounds();
            CommitPixels("Clear", l, before, r);
            FirePixels(r);
        }

        /// <summary>Fill the selection (or the whole layer) with a flat colour.</summary>
        public void FillSelection(int color, string name) {
            // FillMask gets no region mask and full opacity, so only the selection, if any, limits
            // the fill.
            Layer l;
            if (!CanPaint(out l)) return;
            int[] before = (int[])l.Px.Clone();
            Raster.FillMask(l.Px, null, Doc.Selection, color, 1);
            Int32Rect r = EditBounds();
            CommitPixels(name, l, before, r);
            FirePixels(r);
        }

        // ===================== gradient: live drag =====================
        Layer _gradLayer; int[] _gradBefore;

        /// <summary>
        /// Between Begin and End the layer holds a preview; _gradBefore is the untouched original.
        /// </summary>
        public bool BeginGradient() {
            Layer l;
            if (!CanPaint(out l)) return false;
            _gradLayer = l; _gradBefore = (int[])l.Px.Clone();
            return true;
        }

        /// <summary>
        /// Each update renders from the snapshot into the layer's array, so repeated drags replace
        /// the previous preview instead of stacking on top of it.
        /// </summary>
        public void UpdateGradient(Point a, Point b) {
            if (_gradLayer == null) return;
            Raster.Gradient(_gradBefore, _gradLayer.Px, W, H, Doc.Selection, a, b, T.Fg, T.Bg, T.Radial, T.Reverse, T.GradientOpacity);
            FirePixels(EditBounds());
        }

        /// <summary>
        /// keep = false copies the snapshot back into the same array the layer already owns, then
        /// redraws everything. Either way the drag state is cleared afterwards, so a second End
        /// call does nothing.
        /// </summary>
        public void EndGradient(bool keep) {
            if (_gradLayer == null) return;
            if (keep) CommitPixels(T.Radial ? "Radial gradient" : "Gradient", _gradLayer, _gradBefore, EditBounds());
            else { Array.Copy(_gradBefore, _gradLayer.Px, _gradBefore.Length); FirePixels(Doc.Bounds); }
            _gradLayer = null; _gradBefore = null;
        }

        /// <summary>One-shot gradient between two points.</summary>
        public void Gradient(Point a, Point b) {
            // Runs the live-drag sequence once, so it shares the same checks and the same single
            // history step.
            if (!BeginGradient()) return;
            UpdateGradient(a, b);
            EndGradient(true);
        }

        // ===================== move: live drag =====================
        Layer _moveLayer; int[] _moveBefore; byte[] _moveSel;
        /// <summary>
        /// The last offset applied. A repeat of the same offset is skipped, and EndMove records
        /// nothing while it is still (0, 0).
        /// </summary>
        int _mdx, _mdy;

        /// <summary>
        /// Holds a reference to the current selection mask, not a copy. MoveTo later assigns a
        /// shifted mask to Doc.Selection, so this one stays as the original for undo.
        /// </summary>
        public bool BeginMove() {
            Layer l;
            if (!CanPaint(out l)) return false;
            _moveLayer = l; _moveBefore = (int[])l.Px.Clone();
            _moveSel = Doc.Selection;
            _mdx = _mdy = 0;
            return true;
        }

        /// <summary>
        /// dx and dy count from where the move began, not from the last call, because every call
        /// rebuilds from _moveBefore. MoveTo(5, 0) followed by MoveTo(8, 0) leaves the layer 8 px
        /// right.
        /// </summary>
        public void MoveTo(int dx, int dy) {
            if (_moveLayer == null || (dx == _mdx && dy == _mdy)) return;
            _mdx = dx; _mdy = dy;
            int w = this.W, h = this.H;
            int[] src = _moveBefore, dst = _moveLayer.Px;
            byte[] sel = _moveSel;
            // Rows run in parallel. Each row writes only its own entries of dst and reads only the
            // unchanging snapshot and mask.
            Parallel.For(0, h, y => {
                int sy = y - dy;
                for (int x = 0; x < w; x++) {
                    int i = y * w + x;
                    int sx = x - dx;
                    bool has = sx >= 0 && sy >= 0 && sx < w && sy < h;
                    // Without a selection the whole layer shifts. Uncovered pixels become
                    // transparent, and pixels pushed past the edge are lost.
                    if (sel == null) dst[i] = has ? src[sy * w + sx] : 0;
                    else {
                        // With a selection, the selected part is first lifted out at its own
                        // position (alpha scaled by 255 - m). The shifted source pixel is then
                        // composited over it, with its own mask value as opacity. A hard mask
                        // therefore leaves a transparent hole behind the moved pixels.
                        int m = sel[i];
                        int cur = src[i];
                        if (m > 0) { int a = Px.A(cur) * (255 - m) / 255; cur = a == 0 ? 0 : Px.WithAlpha(cur, a); }
                        if (has) { int si = sy * w + sx, sm = sel[si]; if (sm > 0) cur = Compositor.Over(cur, src[si], sm, BlendMode.Normal); }
                        dst[i] = cur;
                    }
                }
            });
            // The mask is shifted from the original captured mask each time, so offsets never add
            // up.
            if (sel != null) Doc.Selection = Sel.Shift(sel, w, h, dx, dy);
            FirePixels(Doc.Bounds);
            if (sel != null) FireSelection();
        }

        /// <summary>
        /// One compound step holds both the whole-canvas pixel change and, when there was a
        /// selection, the original mask, so a single undo restores both.
        /// </summary>
        public void EndMove() {
            if (_moveLayer == null) return;
            if (_mdx != 0 || _mdy != 0) {
                CompoundStep step = new CompoundStep("Move");
                step.Parts.Add(new PixelStep("Move", _moveLayer, W, _moveBefore, Doc.Bounds));
                if (_moveSel != null) step.Parts.Add(new SelectionStep("Move", _moveSel));
                _moveLayer.Touch();
                Commit(step);
                FireLayers();
            }
            _moveLayer = null; _moveBefore = null; _moveSel = null;
        }

        /// <summary>One-shot move by an offset.</summary>
        public void Nudge(int dx, int dy) {
            // Uses the same Begin/MoveTo/End path as a drag, so a zero offset records nothing.
            if (!BeginMove()) return;
            MoveTo(dx, dy);
            EndMove();
        }

        // ===================== live filter preview =====================
        /// <summary>Begin tweaking a filter: show it live on the active layer until Commit or Close.</summary>
        public EffectPreview StartEffect(Effect fx) {
            // Returns null when the layer can't take paint or the selection's bounds are empty.
            // The returned preview then drives the live preview until Commit or Close.
            Layer l;
            if (!CanPaint(out l)) return null;
            if (Doc.Selection != null && !Px.Has(Sel.Bounds(Doc.Selection, W, H))) { Say("The selection is empty"); return null; }
            return new EffectPreview(this, l, fx);
        }

        /// <summary>Apply a filter straight away with the given parameter values.</summary>
        public void ApplyEffect(Effect fx, double[] v) {
            // Refused starts are reported by StartEffect, so nothing is done here.
            EffectPreview p = StartEffect(fx);
            if (p != null) p.Commit(v);
        }

        // ===================== selection commands =====================
        public void SetSelection(byte[] mask, string name) {
            // An empty mask is treated as no selection, so "nothing selected" is always null.
            // Clearing an already absent selection records no step.
            if (mask != null && Sel.IsEmpty(mask)) mask = null;
            if (mask == null && Doc.Selection == null) return;
            // The step stores the outgoing mask for undo, so it must be built before Doc.Selection
            // is replaced.
            Commit(new SelectionStep(name, Doc.Selection));
            Doc.Selection = mask;
            FireSelection();
        }

        /// <summary>Combine a new shape with the current selection.</summary>
        public void ApplySelection(byte[] shape, SelMode mode, string name) { SetSelection(Sel.Combine(Doc.Selection, shape, mode), name); }

        /// <summary>
        /// Each selection command ends in SetSelection, so each records one undo step.
        /// </summary>
        public void SelectAll() { SetSelection(Sel.All(W, H), "Select all"); }
        public void Deselect() { SetSelection(null, "Deselect"); }

        /// <summary>
        /// With no selection, inverting selects everything. Inverting a full selection yields an
        /// empty mask, which SetSelection turns into no selection.
        /// </summary>
        public void InvertSelection() {
            if (Doc.Selection == null) { SelectAll(); return; }
            SetSelection(Sel.Invert(Doc.Selection, W, H), "Invert selection");
        }

        public void Feather(double r) {
            if (Doc.Selection == null) { Say("Make a selection first"); return; }
            // The radius in the step name uses the invariant culture: 3 gives "Feather 3 px" and
            // 1.5 gives "Feather 1.5 px".
            SetSelection(Sel.Feather(Doc.Selection, W, H, r), "Feather " + r.ToString("0.#", CultureInfo.InvariantCulture) + " px");
        }

        /// <summary>
        /// Unlike Fill, this doesn't call CanPaint, so the wand works on locked or hidden layers.
        /// It only needs an active layer and an in-canvas point.
        /// </summary>
        public void WandSelect(int x, int y, SelMode mode) {
            Layer l = Doc.Active;
            if (l == null || x < 0 || y < 0 || x >= W || y >= H) return;
            int[] refSrc = T.SampleAll ? Compositor.Flatten(Doc) : l.Px;
            ApplySelection(Raster.Region(refSrc, W, H, x, y, T.Tolerance, T.Contiguous), mode, "Magic wand");
        }

        // ===================== structural commands (snapshot undo) =====================
        void Restructure(string name, Action change, bool heavy = false) {
            // The StructureStep snapshots Doc before anything changes. heavy is passed straight
            // through for changes that alter pixels, not just layer order.
            Commit(new StructureStep(name, Doc, heavy));
            Doc.Layers = new List<Layer>(Doc.Layers);     // replace the list so the snapshot isn't a shared reference
            change();
            // Structure changes can affect every pixel, the layer panel and the selection, so all
            // three are refreshed.
            FireAll();
        }

        /// <summary>Add a layer above the active one.</summary>
        public Layer AddLayer(string name, int[] px = null) {
            // A null name gets a unique "Layer" name and a null px gets a blank W*H buffer. The
            // insert index is capped at the list's count.
            Layer nl = new Layer(name ?? Doc.UniqueName("Layer"), px ?? new int[W * H]);
            Restructure("New layer", () => { int at = Math.Min(Doc.Layers.Count, Doc.ActiveIndex + 1); Doc.Layers.Insert(at, nl); Doc.ActiveIndex = at; });
            return nl;
        }

        public void DuplicateLayer() {
            Layer src = Doc.Active;
            if (src == null) return;
            // The copy always starts unlocked and goes directly above the source, which becomes
            // inactive.
            Layer nl = src.Clone(); nl.Name = src.Name + " copy"; nl.Locked = false;
            Restructure("Duplicate layer", () => { Doc.Layers.Insert(Doc.ActiveIndex + 1, nl); Doc.ActiveIndex++; });
        }

        public void DeleteLayer() {
            // Refuses to remove the last layer or a locked active layer.
            if (Doc.Layers.Count <= 1) { Say("An image needs at least one layer"); return; }
            if (Doc.Active.Locked) { Say("“" + Doc.Active.Name + "” is locked"); return; }
            // The active index moves down one unless it is already 0. Deleting index 2 of three
            // layers leaves index 1 active; deleting index 0 leaves the old layer 1, now at 0,
            // active.
            Restructure("Delete layer", () => { Doc.Layers.RemoveAt(Doc.ActiveIndex); if (Doc.ActiveIndex > 0) Doc.ActiveIndex--; });
        }

        public void MoveLayer(int delta) {
            // A positive delta moves the layer toward the top, by swapping it with the layer delta
            // places away; out-of-range targets do nothing.
            int i = Doc.ActiveIndex, j = i + delta;
            if (j < 0 || j >= Doc.Layers.Count) return;
            Restructure(delta > 0 ? "Move layer up" : "Move layer down", () => { Layer t = Doc.Layers[i]; Doc.Layers[i] = Doc.Layers[j]; Doc.Layers[j] = t; Doc.ActiveIndex = j; });
        }

        public void ReorderLayer(int from, int to) {
            if (from == to || from < 0 || to < 0 || from >= Doc.Layers.Count || to >= Doc.Layers.Count) return;
            // Remove-then-insert shifts the layers in between: moving 0 to 2 in [A, B, C] gives
            // [B, C, A].
            Restructure("Reorder layers", () => { Layer l = Doc.Layers[from]; Doc.Layers.RemoveAt(from); Doc.Layers.Insert(to, l); Doc.ActiveIndex = to; });
        }

        public void MergeDown() {
            int i = Doc.ActiveIndex;
            // Only the lower layer's lock is checked, since only its pixels are rewritten.
            if (i <= 0) { Say("There's no layer below to merge into"); return; }
            Layer top = Doc.Layers[i], bot = Doc.Layers[i - 1];
            if (bot.Locked) { Say("“" + bot.Name + "” is locked"); return; }
            int[] merged = (int[])bot.Px.Clone();
            // A hidden upper layer adds nothing to the result but is still removed.
            if (top.Visible) {
                int op = Compositor.OpacityByte(top.Opacity); BlendMode m = top.Blend;
                int[] tp = top.Px;
                // Works in chunks of 8192 pixels. The +1 covers a final partial chunk; when the
                // length divides exactly, the extra chunk has from == to and does nothing.
                Parallel.For(0, merged.Length / 8192 + 1, chunk => {
                    int from = chunk * 8192; int to = Math.Min(merged.Length, from + 8192);
                    for (int k = from; k < to; k++)
                        if (tp[k] >> 24 != 0) merged[k] = Compositor.Over(merged[k], tp[k], op, m);
                });
            }
            // The merged layer keeps the lower layer's name, opacity, blend and other properties
            // through CloneWith.
            Layer nl = bot.CloneWith(merged);
            Restructure("Merge down", () => { Doc.Layers.RemoveAt(i); Doc.Layers[i - 1] = nl; Doc.ActiveIndex = i - 1; }, true);
        }

        public void Flatten() {
            // Only a single visible layer at full opacity and normal blend counts as already flat.
            if (Doc.Layers.Count == 1 && Doc.Layers[0].Opacity >= 1 && Doc.Layers[0].Blend == BlendMode.Normal && Doc.Layers[0].Visible) { Say("The image is already flat"); return; }
            Layer flat = new Layer("Background", Compositor.Flatten(Doc));
            Restructure("Flatten image", () => { Doc.Layers.Clear(); Doc.Layers.Add(flat); Doc.ActiveIndex = 0; }, true);
        }

        /// <summary>Put the selection on its own new layer, optionally cutting it out of the original.</summary>
        public void LayerFromSelection(bool cut) {
            // Without a selection this is a plain duplicate, even when cut is requested.
            Layer src = Doc.Active;
            if (src == null) return;
            byte[] sel = Doc.Selection;
            if (sel == null) { DuplicateLayer(); return; }
            if (cut && src.Locked) { Say("“" + src.Name + "” is locked"); return; }
            int[] np = new int[W * H];
            int[] cleared = cut ? (int[])src.Px.Clone() : null;
            // The new layer takes alpha * m / 255, and with cut the source keeps alpha * (255 - m)
            // / 255. For alpha 200 and m 128 that is 100 and 99, so soft edges are split between
            // the two.
            for (int i = 0; i < np.Length; i++) {
                int m = sel[i]; if (m == 0) continue;
                int px = src.Px[i];
                int a = Px.A(px) * m / 255;
                np[i] = a == 0 ? 0 : Px.WithAlpha(px, a);
                if (cut) { int aa = Px.A(px) * (255 - m) / 255; cleared[i] = aa == 0 ? 0 : Px.WithAlpha(px, aa); }
            }
            Layer nl = new Layer(Doc.UniqueName(cut ? "Cut layer" : "Layer"), np);
            Layer replaced = cut ? src.CloneWith(cleared) : null;
            // The heavy flag matches cut, because only a cut rewrites existing pixels.
            Restructure(cut ? "Cut to new layer" : "New layer from selection", () => {
                if (replaced != null) Doc.Layers[Doc.ActiveIndex] = replaced;
                Doc.Layers.Insert(Doc.ActiveIndex + 1, nl); Doc.ActiveIndex++;
            }, cut);
        }

        /// <summary>
        /// Changing the active layer records no history step and doesn't mark the image dirty.
        /// </summary>
        public void SetActive(int i) { if (i < 0 || i >= Doc.Layers.Count || i == Doc.ActiveIndex) return; Doc.ActiveIndex = i; FireLayers(); }

        /// <summary>Change one layer's properties, merging rapid repeats into a single history step.</summary>
        public void ChangeLayer(Layer l, string name, Action<Layer> change, bool merge = false) {
            // The last step counts only when it is at the top of the history with nothing left to
            // redo. With merge set, repeats on the same layer and name (a slider drag, for
            // example) reuse it, so one undo returns to the values from before the first change.
            Step last = History.Index > 0 && History.Index == History.Steps.Count ? History.Steps[History.Index - 1] : null;
            LayerPropsStep lp = last as LayerPropsStep;
            if (merge && lp != null && lp.Layer == l && lp.Name == name) Dirty = true;
            else Commit(new LayerPropsStep(name, l));
            change(l);
            // Opacity, blend and visibility all change the composite, so the whole canvas is
            // redrawn.
            FirePixels(Doc.Bounds);
            FireLayers();
        }

        // whole-image transforms route every layer through one whole-image step
        void ReplaceAll(string name, int nw, int nh, Func<int[], int[]> f, Func<byte[], byte[]> fsel) {
            // Every layer is rebuilt by f before Restructure runs, so f still sees the old W and
            // H. A null fsel drops the selection.
            List<Layer> nl = new List<Layer>();
            foreach (Layer l in Doc.Layers) nl.Add(l.CloneWith(f(l.Px)));
            byte[] ns = (Doc.Selection == null || fsel == null) ? null : fsel(Doc.Selection);
            Restructure(name, () => { Doc.Layers = nl; Doc.Width = nw; Doc.Height = nh; Doc.Selection = ns; }, true);
            // Raised after Restructure's FireAll so the view can rebuild for the new dimensions.
            if (DocReplaced != null) DocReplaced();
        }

        public void Resize(int nw, int nh) {
            // Both sides must be 1 to 20000 px; asking for the current size does nothing. The
            // selection is dropped.
            if (nw < 1 || nh < 1 || nw > 20000 || nh > 20000) { Say("Size must be between 1 and 20000 pixels"); return; }
            if (nw == W && nh == H) return;
            int ow = W, oh = H;
            ReplaceAll("Image size", nw, nh, p => Raster.Resample(p, ow, oh, nw, nh), null);
        }

        public void CanvasSize(int nw, int nh, int ax, int ay) {
            if (nw < 1 || nh < 1 || nw > 20000 || nh > 20000) { Say("Size must be between 1 and 20000 pixels"); return; }
            if (nw == W && nh == H) return;
            int ow = W, oh = H;
            // Anchor 0 pins the left or top, 1 centres, and any other value pins the right or
            // bottom. Growing width 100 to 140 gives ox 20 when centred, 40 when pinned right.
            // Shrinking gives negative offsets that cut pixels off.
            int ox = ax == 1 ? (nw - ow) / 2 : ax == 0 ? 0 : nw - ow;
            int oy = ay == 1 ? (nh - oh) / 2 : ay == 0 ? 0 : nh - oh;
            ReplaceAll("Canvas size", nw, nh, p => Raster.Canvas(p, ow, oh, nw, nh, ox, oy), null);
        }

        public void Rotate(int degrees) {
            int ow = W, oh = H;
            // Normalises any angle into 0..359, so -90 becomes 270 and 450 becomes 90. Angles
            // other than 90, 180 and 270 do nothing.
            degrees = ((degrees % 360) + 360) % 360;
            // Quarter turns swap width and height. The selection mask goes through the same
            // transform as the layers.
            if (degrees == 90) ReplaceAll("Rotate 90° clockwise", oh, ow, p => Raster.Rot90(p, ow, oh), m => Raster.MaskT(m, ow, oh, Raster.Rot90));
            else if (degrees == 270) ReplaceAll("Rotate 90° counter-clockwise", oh, ow, p => Raster.Rot270(p, ow, oh), m => Raster.MaskT(m, ow, oh, Raster.Rot270));
            else if (degrees == 180) ReplaceAll("Rotate 180°", ow, oh, p => Raster.Rot180(p, ow, oh), m => Raster.MaskT(m, ow, oh, Raster.Rot180));
        }

        public void Flip(bool horizontal) {
            int w = W, h = H;
            // The selection is flipped along with the layers.
            if (horizontal) ReplaceAll("Flip horizontal", w, h, p => Raster.FlipH(p, w, h), m => Raster.MaskT(m, w, h, Raster.FlipH));
            else ReplaceAll("Flip vertical", w, h, p => Raster.FlipV(p, w, h), m => Raster.MaskT(m, w, h, Raster.FlipV));
        }

        public void Crop(Int32Rect r, string name) {
            // The rectangle is clipped first; an empty result is reported and the full canvas does
            // nothing. The selection is dropped.
            r = Px.Clip(r, W, H);
            if (!Px.Has(r)) { Say("Nothing to crop to"); return; }
            if (r.X == 0 && r.Y == 0 && r.Width == W && r.Height == H) return;
            int w = W;
            ReplaceAll(name, r.Width, r.Height, p => Px.CopyRect(p, w, r), null);
        }

        /// <summary>
        /// Crops to the mask's bounding box. Pixels inside that box but outside the mask are kept.
        /// </summary>
        public void CropToSelection() { if (Doc.Selection == null) { Say("Make a selection first"); return; } Crop(Sel.Bounds(Doc.Selection, W, H), "Crop to selection"); }

        public void Trim() {
            // Works on the flattened image, so the result fits the visible content of all layers
            // together.
            Int32Rect r = Raster.OpaqueBounds(Compositor.Flatten(Doc), W, H);
            if (!Px.Has(r)) { Say("The image is empty"); return; }
            if (r.Width == W && r.Height == H) { Say("No transparent edges to trim"); return; }
            Crop(r, "Trim");
        }

        /// <summary>Copy the current selection (or the layer/image) out as a buffer of its bounds, masked by the selection.</summary>
        public int[] CopyRegion(bool merged, out Int32Rect r) {
            // Returns null when the selection's bounds are empty. r gives the caller where the
            // buffer sat on the canvas.
            r = EditBounds();
            if (!Px.Has(r)) return null;
            int[] src = merged ? Compositor.Flatten(Doc) : Doc.Active.Px;
            // The buffer is r.Width wide. Each pixel's alpha is scaled by its selection value, so
            // soft edges copy as partly transparent.
            int[] sub = Px.CopyRect(src, W, r);
            if (Doc.Selection != null)
                for (int y = 0; y < r.Height; y++)
                    for (int x = 0; x < r.Width; x++) {
                        int m = Doc.Selection[(r.Y + y) * W + r.X + x], i = y * r.Width + x;
                        int a = Px.A(sub[i]) * m / 255;
                        sub[i] = a == 0 ? 0 : Px.WithAlpha(sub[i], a);
                    }
            return sub;
        }

        /// <summary>Paste pixels as a new layer above the active one, centred on the selection (or the canvas).</summary>
        public Layer PasteAsLayer(int[] px, int pw, int ph, string name) {
            // Centres the paste on the selection bounds or the canvas. A 50x20 paste on a 200x100
            // canvas with no selection lands at (75, 40).
            Int32Rect tr = Doc.Selection != null ? Sel.Bounds(Doc.Selection, W, H) : Doc.Bounds;
            int ox = tr.X + (tr.Width - pw) / 2, oy = tr.Y + (tr.Height - ph) / 2;
            // When the paste is larger than the canvas in either direction, neither offset stays
            // positive and any too-large direction starts at 0, so it is pinned toward the
            // top-left. Raster.Canvas cuts off what doesn't fit.
            if (pw > W || ph > H) { ox = Math.Min(0, ox); oy = Math.Min(0, oy); if (pw > W) ox = 0; if (ph > H) oy = 0; }
            int[] np = Raster.Canvas(px, pw, ph, W, H, ox, oy);
            // Done inline instead of through Restructure so that the selection is also cleared in
            // the same call, after the snapshot.
            Commit(new StructureStep("Paste", Doc));
            Doc.Layers = new List<Layer>(Doc.Layers);
            Layer nl = new Layer(name ?? Doc.UniqueName("Pasted"), np);
            int at = Math.Min(Doc.Layers.Count, Doc.ActiveIndex + 1);
            Doc.Layers.Insert(at, nl); Doc.ActiveIndex = at;
            Doc.Selection = null;
            FireAll();
            return nl;
        }

        // ============================ text (rendered through WPF's text stack so it uses the system fonts) ============================
        public static Typeface Face(string font, bool bold, bool italic) {
            // Only bold/normal and italic/normal are offered, with normal stretch.
            return new Typeface(new FontFamily(font), italic ? FontStyles.Italic : FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        }

        public static FormattedText Format(string text, string font, double size, bool bold, bool italic, int color) {
            // The colour is forced opaque, and text is shaped with the current UI culture, left to
            // right.
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face(font, bold, italic), size, new SolidColorBrush(Px.ToColor(color | unchecked((int)0xFF000000))));
        }

        /// <summary>Draw text (its top-left at 'at') onto a new layer, in the given colour.</summary>
        public Layer AddText(string text, Point at, string font, double size, bool bold, bool italic, int color) {
            // Empty or whitespace-only text returns null without a message.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return null;
            FormattedText ft = Format(text, font, size, bold, italic, color);
            // The measured text box is widened by 2 px on the left and top and 4 px on the right
            // and bottom before clipping.
            Int32Rect want = new Int32Rect((int)Math.Floor(at.X) - 2, (int)Math.Floor(at.Y) - 2,
                (int)Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 6, (int)Math.Ceiling(ft.Height) + 6);
            Int32Rect r = Px.Clip(want, W, H);
            if (!Px.Has(r)) { Say("The text is outside the canvas"); return null; }
            int[] sub = Raster.RenderDrawing(dc => dc.DrawText(ft, at), r);
            int[] np = new int[W * H];
            // The rendered rectangle is stamped into a blank full-size buffer with no selection
            // mask, so the text is never clipped by the selection.
            Raster.Stamp(np, W, H, r, sub, null);
            // The layer name turns line breaks into spaces and keeps at most 24 characters, plus
            // an ellipsis.
            string sn = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (sn.Length > 24) sn = sn.Substring(0, 24) + "…";
            Layer nl = AddLayer(sn, np);
            // AddLayer has just pushed a "New layer" step; renaming it needs a second
            // HistoryChanged so the list shows "Text".
            History.Steps[History.Index - 1].Name = "Text";
            UseColor(color);
            if (HistoryChanged != null) HistoryChanged();
            return nl;
        }

        // ============================ shapes — one vector outline, filled or stroked in one colour ============================
        public static Geometry ShapeGeometry(ShapeKind kind, Point a, Point b) {
            // A line keeps its drag order; rectangles and ellipses use a normalised Rect.
            if (kind == ShapeKind.Line) return new LineGeometry(a, b);
            Rect r = new Rect(a, b);                       // normalises the drag direction
            if (kind == ShapeKind.Ellipse) return new EllipseGeometry(r);
            return new RectangleGeometry(r);
        }

        /// <summary>Draw a shape where the tool settings say: on its own new layer when T.ShapeNewLayer is set.</summary>
        public void DrawShape(ShapeKind kind, Point a, Point b, bool fill, double strokeW, int color) { DrawShape(kind, a, b, fill, strokeW, color, T.ShapeNewLayer); }

        /// <summary>Draw a shape onto the active layer (or a new layer above it).</summary>
        public void DrawShape(ShapeKind kind, Point a, Point b, bool fill, double strokeW, int color, bool newLayer) {
            // Lines are always stroked, never filled. A stroke uses a pen at least 1 px wide with
            // round caps and mitred joins.
            if (kind == ShapeKind.Line) fill = false;
            Geometry g = ShapeGeometry(kind, a, b);
            Brush br = new SolidColorBrush(Px.ToColor(color | unchecked((int)0xFF000000)));
            Pen pen = fill ? null : new Pen(br, Math.Max(1.0, strokeW)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Miter };
            // Stroked bounds include the pen width. The pixel rectangle pads 1 px before and 2 px
            // after, then is clipped; an empty result draws nothing.
            Rect bbB = pen != null ? g.GetRenderBounds(pen) : g.Bounds;
            if (bbB.IsEmpty) return;
            Int32Rect r = Px.Clip(new Int32Rect((int)Math.Floor(bbB.X) - 1, (int)Math.Floor(bbB.Y) - 1, (int)Math.Ceiling(bbB.Width) + 3, (int)Math.Ceiling(bbB.Height) + 3), W, H);
            if (!Px.Has(r)) return;
            int[] sub = Raster.RenderDrawing(dc => dc.DrawGeometry(fill ? br : null, pen, g), r);
            string sname = kind == ShapeKind.Line ? "Line" : kind == ShapeKind.Ellipse ? "Ellipse" : "Rectangle";

            UseColor(color);
            // A new layer skips CanPaint because nothing existing is changed. The shape is still
            // masked by the selection, and the step AddLayer pushed is renamed to the shape name.
            if (newLayer) {
                int[] np = new int[W * H];
                Raster.Stamp(np, W, H, r, sub, Doc.Selection);
                AddLayer(Doc.UniqueName(sname), np);
                History.Steps[History.Index - 1].Name = sname;
                if (HistoryChanged != null) HistoryChanged();
            } else {
                // Drawing onto the active layer follows the usual snapshot, stamp and CommitPixels
                // path, masked by the selection.
                Layer l;
                if (!CanPaint(out l)) return;
                int[] before = (int[])l.Px.Clone();
                Raster.Stamp(l.Px, W, H, r, sub, Doc.Selection);
                CommitPixels(sname, l, before, r);
                FirePixels(r);
            }
        }
    }
}
