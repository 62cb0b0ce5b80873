/*
 * Holds one editing session over a Project: the playhead frame, the layer selection by id, the
 * graph target, the open composition tabs and a snapshot-based undo history. Edit methods change
 * the project in place and then call Commit. Commit serialises the whole project with
 * MotionFile.Snapshot, compares it with the last stored snapshot, and pushes the old one onto the
 * undo stack only when they differ. Undo and Redo swap snapshots and rebuild the project through
 * MotionFile.Restore, then drop any open-comp or selection ids that no longer exist. Views listen
 * to Changed, which carries a Change kind, and to Committed. Re-parenting operations read a
 * layer's world matrix before the change and pass it to Rebase afterwards, so the layer keeps its
 * place on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Dratazo.Motion
{
    public class Editor
    {
        /// <summary>
        /// RestoreCurrent assigns this from MotionFile.Restore, so read it through the editor each
        /// time rather than holding a reference across an undo.
        /// </summary>
        public Project Project;
        public event Action<Change> Changed;
        public event Action Committed;
        /// <summary>
        /// A frame index in the active comp. SetFrame clamps it to 0..FrameCount-1, while
        /// RestoreCurrent and OpenComp only lower it to fit a shorter comp.
        /// </summary>
        public int Frame;
        /// <summary>
        /// Holds layer ids rather than Layer objects, so the selection can outlive an undo that
        /// rebuilds every layer; RestoreCurrent removes ids that are gone.
        /// </summary>
        public readonly HashSet<string> Selected = new HashSet<string>();
        public readonly HashSet<string> Twirled = new HashSet<string>();
        public readonly HashSet<string> Collapsed = new HashSet<string>();
        public string GraphLayerId, GraphPropKey;
        public bool AnimatedOnly;
        /// <summary>
        /// Set only by a Commit that actually stored a step; Undo and Redo leave it unchanged.
        /// </summary>
        public string LastAction;
        /// <summary>Open comps on the canvas.</summary>
        public readonly List<string> OpenComps = new List<string>();

        // ---- undo ----
        readonly List<string> _undo = new List<string>(), _redo = new List<string>();
        /// <summary>
        /// Compared with == as a string, so two snapshots with the same text count as no change.
        /// </summary>
        string _current; // snapshot the doc was last left in
        public bool Dirty;

        public Editor(Project p) => Reset(p);

        /// <summary>
        /// Makes p's snapshot the baseline with both stacks empty, so the first Commit has
        /// something to compare against and Undo can never go back past the loaded state.
        /// </summary>
        public void Reset(Project p)
        {
            Project = p; Frame = 0; Selected.Clear(); Twirled.Clear(); Collapsed.Clear();
            GraphLayerId = GraphPropKey = null;
            _undo.Clear(); _redo.Clear(); _current = MotionFile.Snapshot(p);
            OpenComps.Clear();
            if (p.Active != null) OpenComps.Add(p.Active.Id);
            Dirty = false; Raise(Change.Structure);
        }

        public Composition Comp => Project.Active;
        public double Time => Comp != null ? Frame / Comp.Fps : 0;

        public void Raise(Change c) => Changed?.Invoke(c);

        public void SetTime(double t)
        {
            var c = Comp; if (c == null) return;
            // Math.Round rounds halves to even by default: t * Fps = 2.5 gives frame 2, and 1.52 s
            // at 30 fps gives 45.6, which becomes 46.
            var f = (int)Math.Round(t * c.Fps);
            SetFrame(f);
        }

        public void SetFrame(int f)
        {
            var c = Comp; if (c == null) return;
            // With FrameCount 120, a request for 150 becomes 119 and -3 becomes 0; a comp with
            // FrameCount 0 still ends up at 0 because Max is applied last.
            f = Math.Max(0, Math.Min(c.FrameCount - 1, f));
            // No event is raised when the frame is unchanged, so listeners only hear about real
            // moves.
            if (f == Frame) return;
            Frame = f; Raise(Change.Time);
        }

        // ---- selection ----
        public List<Layer> SelectedLayers
        {
            // Builds a new list in stacking order, not in click order, on every read, so callers
            // such as Arrange can reverse it without touching editor state.
            get
            {
                var r = new List<Layer>();
                if (Comp == null) return r;
                foreach (var l in Comp.Layers) if (Selected.Contains(l.Id)) r.Add(l);
                return r;
            }
        }
        public Layer Primary => SelectedLayers.FirstOrDefault();

        /// <summary>
        /// With add set, clicking an already selected layer removes it. Without add, passing null
        /// just clears the selection.
        /// </summary>
        public void Select(Layer l, bool add = false)
        {
            if (!add) Selected.Clear();
            if (l != null)
            {
                if (add && Selected.Contains(l.Id)) Selected.Remove(l.Id);
                else Selected.Add(l.Id);
            }
            Raise(Change.Selection);
        }

        public void SelectOnly(IEnumerable<Layer> layers)
        {
            Selected.Clear();
            foreach (var l in layers) Selected.Add(l.Id);
            Raise(Change.Selection);
        }

        // ---- graph ----
        public Layer GraphLayer => Comp != null ? Comp.Find(GraphLayerId) : null;
        public Prop GraphProp => GraphLayer != null && GraphPropKey != null ? GraphLayer.P(GraphPropKey) : null;

        public void ShowInGraph(Layer l, Prop p)
        {
            GraphLayerId = l?.Id; GraphPropKey = p?.Key;
            Raise(Change.Selection);
        }

        // ---- keyframe selection ----
        public IEnumerable<Keyframe> SelectedKeys()
        {
            // A lazy iterator that skips non-animated props. ApplyEase copies it into a list
            // before changing keys.
            if (Comp == null) yield break;
            foreach (var l in Comp.Layers)
                foreach (var p in l.AllProps())
                    if (p.Animated)
                        foreach (var k in p.Keys) if (k.Selected) yield return k;
        }

        /// <summary>
        /// Clears the flag on every prop, animated or not, so no stale key selection is left
        /// behind.
        /// </summary>
        public void ClearKeySelection()
        {
            if (Comp == null) return;
            foreach (var l in Comp.Layers)
                foreach (var p in l.AllProps())
                    foreach (var k in p.Keys) k.Selected = false;
        }

        /// <summary>
        /// Works on the selected layers, or on every layer when none is selected. It raises Values
        /// and does not commit.
        /// </summary>
        public void SelectAllKeys()
        {
            ClearKeySelection();
            foreach (var l in SelectedLayers.Count > 0 ? SelectedLayers : Comp.Layers)
                foreach (var p in l.AllProps())
                    if (p.Animated) foreach (var k in p.Keys) k.Selected = true;
            Raise(Change.Values);
        }

        // ---- undo ----
        public void Commit(string label)
        {
            var snap = MotionFile.Snapshot(Project);
            // An unchanged project stores no undo step and leaves Dirty alone, but Structure is
            // still raised so views refresh.
            if (snap == _current) { Raise(Change.Structure); return; }
            _undo.Add(_current);
            // The history is capped at 200 steps; the oldest one is dropped first.
            if (_undo.Count > 200) _undo.RemoveAt(0);
            // A new edit discards the redo branch.
            _redo.Clear();
            _current = snap;
            Dirty = true;
            LastAction = label;
            Raise(Change.Structure);
            Committed?.Invoke();
        }

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public void Undo()
        {
            if (_undo.Count == 0) return;
            // The state being left is saved for Redo before the newest undo snapshot becomes
            // current.
            _redo.Add(_current);
            _current = _undo[_undo.Count - 1]; _undo.RemoveAt(_undo.Count - 1);
            RestoreCurrent();
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            _undo.Add(_current);
            _current = _redo[_redo.Count - 1]; _redo.RemoveAt(_redo.Count - 1);
            RestoreCurrent();
        }

        void RestoreCurrent()
        {
            // The active comp id is captured before the restore and set again only if that comp
            // still exists in the rebuilt project.
            var compId = Project.ActiveCompId;
            Project = MotionFile.Restore(_current, Project);
            if (Project.Find(compId) != null) Project.ActiveCompId = compId;
            OpenComps.RemoveAll(id => Project.Find(id) == null);
            // If every open tab vanished, the restored project's active comp is reopened so the
            // canvas is never left with no tab.
            if (OpenComps.Count == 0 && Project.Active != null) OpenComps.Add(Project.Active.Id);
            if (Comp != null)
            {
                Selected.RemoveWhere(id => Comp.Find(id) == null);
                Frame = Math.Min(Frame, Comp.FrameCount - 1);
            }
            // Set even when undoing back to the saved state, because the saved snapshot is not
            // tracked.
            Dirty = true;
            Raise(Change.Structure);
            Committed?.Invoke();
        }

        public void MarkSaved() => Dirty = false;

        // ---- layer ops ----
        public Layer AddLayer(Layer l, int index)
        {
            var c = Comp;
            l.Name = c.UniqueName(l.Name);
            if (index < 0 || index > c.Layers.Count) index = 0;
            c.Layers.Insert(index, l);
            Selected.Clear(); Selected.Add(l.Id);
            return l;
        }

        public Layer NewLayer(LayerKind kind, string name)
        {
            var c = Comp;
            var l = Layer.Create(kind, c, name);
            l.InPoint = 0; l.OutPoint = c.Duration;
            var i = 0;
            var primary = Primary;
            // The new layer goes directly above the primary selected layer, or at the top when
            // nothing is selected. NewLayer does not commit.
            if (primary != null) i = c.Layers.IndexOf(primary);
            AddLayer(l, Math.Max(0, i));
            return l;
        }

        /// <summary>Deleting a parent keeps its children where they are on screen,
        /// handing them to its own parent.</summary>
        public void DeleteSelected()
        {
            // sel is in stacking order. If a parent and its child are both selected, the child is
            // first handed to the grandparent and then deleted in its own turn.
            var c = Comp;
            var sel = SelectedLayers;
            if (sel.Count == 0) return;
            foreach (var l in sel)
            {
                foreach (var ch in c.Layers)
                    if (ch.ParentId == l.Id)
                    {
                        // The world matrix has to be read while the old parent is still set and
                        // still in the list, so the child's world transform includes it.
                        var world = Renderer.WorldMatrix(c, ch, Time);
                        ch.ParentId = l.ParentId;
                        Rebase(c, ch, world);
                    }
                // The layer is removed only after its children have been re-parented, because
                // their world matrices need it.
                c.Layers.Remove(l);
            }
            Selected.Clear();
            Commit("Delete layer");
        }

        /// <summary>Makes a layer keep the world transform it has now, whatever its parent is.
        /// Done once, when the change is made, so the layer doesn't jump.</summary>
        public void Rebase(Composition c, Layer l, System.Windows.Media.Matrix world)
        {
            // local = world × inverse(parent) in WPF's row-vector order, so local × parent
            // reproduces world. A parent that cannot be inverted, such as one at zero scale,
            // leaves the layer untouched.
            var parent = Renderer.ParentMatrix(c, l, Time);
            if (!parent.HasInverse) return;
            var inv = parent; inv.Invert();
            var local = world;
            local.Append(inv);

            var t = l.LocalTime(Time);
            var posP = l.P("position"); var rotP = l.P("rotation"); var sclP = l.P("scale");
            var anchor = l.P("anchor").AtPoint(t);

            // Scale is read as the lengths of the matrix rows. A negative determinant means a
            // mirror, and the sign is put on y. For example, M11=0, M12=2, M21=-2, M22=0 gives
            // sx=2, sy=2 and determinant 4, so rot=atan2(2,0)=90° and scale becomes 200, 200.
            var sx = Math.Sqrt(local.M11 * local.M11 + local.M12 * local.M12);
            var sy = Math.Sqrt(local.M21 * local.M21 + local.M22 * local.M22);
            if (local.M11 * local.M22 - local.M12 * local.M21 < 0) sy = -sy;
            var rot = Math.Atan2(local.M12, local.M11) * 180 / Math.PI;
            // Position is where the anchor point lands in parent space.
            var pos = local.Transform(anchor);

            // Keyframed properties are not rewritten, so an animated layer can still shift when it
            // is re-parented.
            if (!posP.Animated) posP.Value = new[] { pos.X, pos.Y };
            if (!rotP.Animated) rotP.Value = new[] { rot };
            if (!sclP.Animated) sclP.Value = new[] { sx * 100, sy * 100 };
        }

        /// <summary>Makes a layer the child of another, or of nothing (null), without it jumping.</summary>
        public void SetParent(Layer l, Layer parent)
        {
            var c = Comp;
            // A parent that would create a loop is refused. Like Rebase, this does not commit.
            if (parent != null && Renderer.ParentLoops(c, l, parent)) return;
            var world = Renderer.WorldMatrix(c, l, Time);
            l.ParentId = parent?.Id;
            Rebase(c, l, world);
        }

        public void Duplicate()
        {
            var c = Comp;
            var sel = SelectedLayers;
            if (sel.Count == 0) return;
            var made = new List<Layer>();
            foreach (var l in sel)
            {
                var clone = l.Clone(true);
                clone.Name = c.UniqueName(l.Name);
                // Each clone is inserted at its original's index, which puts it directly above the
                // original.
                c.Layers.Insert(c.Layers.IndexOf(l), clone);
                made.Add(clone);
            }
            Selected.Clear();
            foreach (var l in made) Selected.Add(l.Id);
            Commit("Duplicate");
        }

        /// <summary>
        /// newIndex counts positions after the layer has been removed, and is clamped to the list.
        /// This does not commit.
        /// </summary>
        public void MoveLayer(Layer l, int newIndex)
        {
            var c = Comp;
            var i = c.Layers.IndexOf(l);
            if (i < 0) return;
            c.Layers.RemoveAt(i);
            newIndex = Math.Max(0, Math.Min(c.Layers.Count, newIndex));
            c.Layers.Insert(newIndex, l);
        }

        /// <summary>
        /// For ±1, i + delta is computed before the removal. Moving A down in [A,B,C] removes it to
        /// give [B,C], then inserts it at 1 to give [B,A,C]. Moving the top layer up gives -1,
        /// which clamps to 0.
        /// </summary>
        public void Arrange(int delta) // -1 up, 1 down, Int32.Min/Max top/bottom
        {
            var c = Comp;
            var sel = SelectedLayers;
            if (sel.Count == 0) return;
            // When moving down or to the top, the layers are handled bottom first so that a moved
            // layer is never stepped over by the next one and the selection keeps its own order.
            if ((delta > 0 && delta != int.MaxValue) || delta == int.MinValue) sel.Reverse();
            foreach (var l in sel)
            {
                var i = c.Layers.IndexOf(l);
                // Example: in [A,B,C,D] with B and D selected, "top" handles D first to give
                // [D,A,B,C], then B to give [B,D,A,C], so B stays above D. "Bottom" handles B and
                // then D, giving [A,C,B,D].
                MoveLayer(l, delta == int.MinValue ? 0
                    : delta == int.MaxValue ? c.Layers.Count : i + delta);
            }
            Commit("Arrange");
        }

        /// <summary>Moves the selected layers into a nested sub-comp.</summary>
        public Composition Precompose(string name)
        {
            var c = Comp;
            var sel = SelectedLayers;
            if (sel.Count == 0) return null;
            // The inner comp copies the outer comp's size, frame rate and duration, so positions
            // keep their meaning inside it.
            var inner = Composition.Create(Project.UniqueCompName(name), c.Width, c.Height, c.Fps, c.Duration);
            inner.Background = c.Background; inner.Transparent = true;
            // The top selected layer's index is read before removal. It is clamped at the insert
            // because the list has shrunk by then.
            var index = c.Layers.IndexOf(sel[0]);
            var ids = new HashSet<string>();
            foreach (var l in sel) ids.Add(l.Id);
            foreach (var l in sel)
            {
                c.Layers.Remove(l);
                // A layer whose parent stays outside loses that parent and is rebased into the
                // inner comp. A parent that moves along keeps its link.
                if (l.ParentId != null && !ids.Contains(l.ParentId))
                {
                    var world = Renderer.WorldMatrix(c, l, Time); l.ParentId = null; inner.Layers.Add(l);
                    Rebase(inner, l, world);
                }
                else inner.Layers.Add(l);
            }
            Project.Comps.Add(inner);
            var layer = Layer.Create(LayerKind.Precomp, c, inner.Name);
            layer.CompId = inner.Id;
            // The inner comp's centre is anchored at the outer comp's centre. Because both are the
            // same size, the nested content lines up with the outer frame when no other transform
            // is applied.
            layer.P("anchor").Value = new[] { inner.Width / 2.0, inner.Height / 2.0 };
            layer.P("position").Value = new[] { c.Width / 2.0, c.Height / 2.0 };
            c.Layers.Insert(Math.Min(index, c.Layers.Count), layer);
            Selected.Clear(); Selected.Add(layer.Id);
            Commit("Pre-compose");
            return inner;
        }

        /// <summary>Drops another composition into this one as a layer.</summary>
        public Layer NestComp(Composition inner)
        {
            var c = Comp;
            // A null comp, or one that would end up containing itself, is refused and null is
            // returned.
            if (inner == null || Project.WouldCycle(c, inner)) return null;
            var layer = Layer.Create(LayerKind.Precomp, c, inner.Name);
            layer.CompId = inner.Id;
            layer.P("anchor").Value = new[] { inner.Width / 2.0, inner.Height / 2.0 };
            // The layer ends at whichever is shorter, the host or the nested comp.
            layer.OutPoint = Math.Min(c.Duration, inner.Duration);
            AddLayer(layer, 0);
            Commit("Nest composition");
            return layer;
        }

        /// <summary>
        /// Switching tabs clears the layer selection and does not commit.
        /// </summary>
        public void OpenComp(Composition c)
        {
            if (c == null) return;
            Project.ActiveCompId = c.Id;
            if (!OpenComps.Contains(c.Id)) OpenComps.Add(c.Id);
            Selected.Clear();
            Frame = Math.Min(Frame, c.FrameCount - 1);
            Raise(Change.Structure);
        }

        // ---- property edits ----
        public void SetValue(Layer l, Prop p, double[] v)
        {
            // The time is converted to layer-local time and snapped before the value is set.
            // Committing is left to the caller.
            p.Set(Comp.Snap(l.LocalTime(Time)), v);
        }

        public void ApplyEase(string type)
        {
            var keys = SelectedKeys().ToList();
            if (keys.Count == 0) return;
            foreach (var k in keys) Ease.Apply(k, type);
            Commit("Keyframe interpolation");
        }

        public void DeleteSelectedKeys()
        {
            var any = false;
            foreach (var l in Comp.Layers)
                foreach (var p in l.AllProps())
                {
                    if (!p.Animated) { continue; }
                    var t = l.LocalTime(Time);
                    // The value is sampled before the keys are removed, so a prop that loses its
                    // last key becomes static with the value it showed at the playhead.
                    var got = p.At(t);
                    var removed = p.Keys.RemoveAll(k => k.Selected);
                    if (removed > 0) any = true;
                    if (removed > 0 && p.Keys.Count == 0) { p.Animated = false; p.Value = got; }
                }
            if (any) Commit("Delete keyframes");
        }

        // ---- clipboard (keyframes and layers, within the app) ----
        public static List<ClipKey> KeyClipboard = new List<ClipKey>();
        public static List<Layer> LayerClipboard = new List<Layer>();

        public class ClipKey
        {
            /// <summary>
            /// Rel is the key's offset from the earliest copied key, and K is a copy of the key.
            /// </summary>
            public string PropKey; public double Rel; public Keyframe K;
        }

        public bool CopyKeys()
        {
            KeyClipboard.Clear();
            var min = double.MaxValue;
            foreach (var l in Comp.Layers)
                foreach (var p in l.AllProps())
                    foreach (var k in p.Keys)
                        if (k.Selected)
                        {
                            KeyClipboard.Add(new ClipKey { PropKey = ShortKey(p.Key), Rel = k.Time, K = k.Clone() });
                            min = Math.Min(min, k.Time);
                        }
            // Keys copied at 2.0, 2.5 and 3.0 get Rel values of 0, 0.5 and 1.0.
            foreach (var c in KeyClipboard) c.Rel -= min;
            return KeyClipboard.Count > 0;
        }

        /// <summary>
        /// "fx.a.amount" becomes "fx.*.amount", so an effect parameter pastes onto the parameter of
        /// the same name on whichever effect the target has.
        /// </summary>
        static string ShortKey(string key) => key.StartsWith("fx.")
            ? "fx.*." + key.Substring(key.LastIndexOf('.') + 1) : key;

        /// <summary>Pastes, at the playhead, onto the same property of each selected layer
        /// that has one. Keys landing on an existing key replace it.</summary>
        public bool PasteKeys()
        {
            if (KeyClipboard.Count == 0) return false;
            var layers = SelectedLayers;
            if (layers.Count == 0) return false;
            var names = new HashSet<string>();
            foreach (var c in KeyClipboard) names.Add(c.PropKey);
            ClearKeySelection();
            var any = false;
            foreach (var l in layers)
            {
                var at = Comp.Snap(l.LocalTime(Time));
                foreach (var c in KeyClipboard)
                {
                    Prop target = null;
                    var g = GraphProp;
                    // When only one property was copied and the graph shows a prop with the same
                    // dimension on this layer, the paste goes to that graph prop, even if it is a
                    // different property.
                    if (names.Count == 1 && g != null && GraphLayerId == l.Id && g.Dim == c.K.V.Length) target = g;
                    if (target == null)
                        foreach (var p in l.AllProps()) if (ShortKey(p.Key) == c.PropKey) { target = p; break; }
                    if (target == null || target.Dim != c.K.V.Length) continue;
                    // A static property becomes animated with an empty key list, so the pasted
                    // keys replace its fixed value.
                    if (!target.Animated) { target.Animated = true; target.Keys.Clear(); }
                    var k = c.K.Clone();
                    // at is each layer's own local time, so layers with different start times all
                    // receive the keys at the same comp moment.
                    k.Time = Comp.Snap(at + c.Rel);
                    var same = target.KeyAt(k.Time);
                    if (same != null) target.Keys.Remove(same);
                    k.Selected = true;
                    target.Keys.Add(k);
                    target.Sort();
                    any = true;
                }
            }
            if (any) Commit("Paste keyframes");
            return any;
        }

        public void ToggleKeyAtPlayhead(Layer l, Prop p)
        {
            var c = Comp;
            var t = c.Snap(l.LocalTime(Time));
            // On a static property, the stopwatch turns animation on at t.
            if (!p.Animated) { p.ToggleStopwatch(t); Commit("Add keyframe"); return; }
            var existing = p.KeyAt(t);
            if (existing != null)
            {
                var held = p.At(t);
                p.Keys.Remove(existing);
                // Removing the last key leaves the property static, holding the value it had at
                // the playhead.
                if (p.Keys.Count == 0) { p.Animated = false; p.Value = held; }
                Commit("Remove keyframe");
            }
            else
            {
                // The new key stores a copy of the current sampled value, so it does not share the
                // array that p.At returned.
                p.Keys.Add(new Keyframe { Time = t, V = (double[])p.At(t).Clone() });
                p.Sort();
                Commit("Add keyframe");
            }
        }

        /// <summary>
        /// Key times are moved into comp time by adding the layer's StartTime. Duplicates are kept
        /// and the list is sorted ascending; passing null covers every layer.
        /// </summary>
        public List<double> KeyTimes(Layer only)
        {
            var r = new List<double>();
            foreach (var l in Comp.Layers)
            {
                if (only != null && l != only) continue;
                foreach (var p in l.AllProps())
                    if (p.Animated)
                        foreach (var k in p.Keys) r.Add(k.Time + l.StartTime);
            }
            r.Sort();
            return r;
        }
    }
}
