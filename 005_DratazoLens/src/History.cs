using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratazo.Lens
{
    /// <summary>What undo can put back on one photo.</summary>
    public class PhotoState
    {
        public int Rating, Label;
        public PhotoFlag Flag;
        public List<string> Keywords;
        public DevelopSettings Settings;
        internal string Key;
    }

    /// <summary>Undo and redo over photo edits. A step restores only the fields it changed, so
    /// edits made outside it are kept.</summary>
    public class History
    {
        public class Step
        {
            public string Label;
            public List<Photo> Photos;
            internal List<PhotoState> Before, After;
        }

        readonly List<Step> _undo = new List<Step>(), _redo = new List<Step>();

        public event Action Changed;

        public bool CanUndo { get { return _undo.Count > 0; } }
        public string UndoLabel { get { return CanUndo ? _undo[_undo.Count - 1].Label : ""; } }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
            if (Changed != null) Changed();
        }

        public static List<PhotoState> Snap(IEnumerable<Photo> photos)
        {
            return photos.Select(p => new PhotoState
            {
                Rating = p.Rating, Label = p.Label, Flag = p.Flag, Keywords = new List<string>(p.Keywords),
                Settings = p.Settings.Clone(), Key = p.Settings.Key(),
            }).ToList();
        }

        /// <summary>Records the change from before to the photos' present state as one step;
        /// false, and nothing recorded, when nothing changed.</summary>
        public bool Record(string label, IList<Photo> photos, List<PhotoState> before)
        {
            var after = Snap(photos);
            bool changed = false;
            for (int i = 0; i < after.Count; i++)
                if (Differs(before[i], after[i]) != 0) changed = true;
            if (!changed) return false;
            _undo.Add(new Step { Label = label, Photos = new List<Photo>(photos), Before = before, After = after });
            _redo.Clear();
            if (Changed != null) Changed();
            return true;
        }

        public bool Change(string label, IList<Photo> photos, Action change)
        {
            var before = Snap(photos);
            change();
            return Record(label, photos, before);
        }

        public Step Undo()
        {
            if (_undo.Count == 0) return null;
            var s = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            for (int i = 0; i < s.Photos.Count; i++) Restore(s.Photos[i], s.After[i], s.Before[i]);
            _redo.Add(s);
            if (Changed != null) Changed();
            return s;
        }

        public Step Redo()
        {
            if (_redo.Count == 0) return null;
            var s = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            for (int i = 0; i < s.Photos.Count; i++) Restore(s.Photos[i], s.Before[i], s.After[i]);
            _undo.Add(s);
            if (Changed != null) Changed();
            return s;
        }

        // Bits of the fields that differ: 1 rating, 2 flag, 4 label, 8 keywords, 16 settings.
        static int Differs(PhotoState a, PhotoState b)
        {
            return (a.Rating != b.Rating ? 1 : 0) | (a.Flag != b.Flag ? 2 : 0) | (a.Label != b.Label ? 4 : 0)
                | (!a.Keywords.SequenceEqual(b.Keywords) ? 8 : 0) | (a.Key != b.Key ? 16 : 0);
        }

        /// <summary>Sets the fields the step changed (from -> to) to their "to" values.</summary>
        static void Restore(Photo p, PhotoState from, PhotoState to)
        {
            int d = Differs(from, to);
            if ((d & 1) != 0) p.Rating = to.Rating;
            if ((d & 2) != 0) p.Flag = to.Flag;
            if ((d & 4) != 0) p.Label = to.Label;
            if ((d & 8) != 0) p.Keywords = new List<string>(to.Keywords);
            // A copy, so later edits to the photo never reach the state kept here.
            if ((d & 16) != 0) p.Settings = to.Settings.Clone();
        }
    }
}
