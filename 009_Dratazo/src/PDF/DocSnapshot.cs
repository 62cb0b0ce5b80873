/*
 * Records, for every page, the same PageItem object, its rotation and cloned annotations, and puts
 * them all back later in one step.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dratazo.PDF;

/// <summary>Cheap whole-document snapshot for multi-step edits — one undo reverts everything.</summary>
public class DocSnapshot
{
    private readonly List<Entry> _entries = new();
    private class Entry { public PageItem Item = null!; public int Rotation; public List<Annot> Annots = null!; }

    public static DocSnapshot Take(PdfDoc d)
    {
        var s = new DocSnapshot();
        foreach (var p in d.Pages)
            s._entries.Add(new Entry { Item = p, Rotation = p.Rotation, Annots = p.Annots.Select(a => a.Clone()).ToList() });
        return s;
    }

    public void Restore(PdfDoc d)
    {
        // Pages added after Take are dropped, and removed ones return in their old order.
        // Annotations are cloned again, so the snapshot stays usable for a later Restore.
        d.Pages.Clear();
        foreach (var e in _entries)
        {
            e.Item.Rotation = e.Rotation;
            e.Item.Annots = e.Annots.Select(a => a.Clone()).ToList();
            d.Pages.Add(e.Item);
        }
    }
}
