/*
 * Enums for photo sort order and source, plus a flag whose default is None.
 */
namespace Dratazo.Lens
{
    public enum SortKey { Date, Name, Rating, Imported }

    public enum SourceKind { All, Folder, Collection, Picks, Edited, Recent }

    /// <summary>Pick / reject. None = unflagged.</summary>
    public enum PhotoFlag { None = 0, Pick = 1, Reject = -1 }
}
