/*
 * Holds one markup annotation and the geometry edits the editor applies to it. Which geometry
 * fields matter depends on Kind: text-quad kinds use Rects, Ink uses Strokes, Line and Arrow use A
 * and B, and the rest use Bounds. Extent reduces that per-kind geometry to one rectangle, and
 * SetBounds uses it to rescale ink strokes. Offset shifts every geometry field together. Clone
 * gives an independent copy so that snapshots can hold annotations without sharing lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Dratazo.PDF;

/// <summary>A logical markup annotation in page-space coordinates.</summary>
public class Annot
{
    /// <summary>
    /// Twelve hex characters from a fresh GUID. Clone and ParseAnnot keep an existing Id, so copies
    /// share it.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N").Substring(0, 12);
    public AnnotKind Kind;
    public Color Color = Colors.Black;
    public Color Fill = Colors.Transparent;
    public double Width = 2;
    public double Opacity = 1;

    public List<Rect> Rects = new();             // text quads (highlight / underline / strike)
    public List<List<Point>> Strokes = new();    // ink: polylines
    public Rect Bounds = Rect.Empty;             // note / textbox / rect / ellipse / stamp / signature
    public Point A, B;                           // line / arrow endpoints
    public string Text = "";                     // note body / stamp label
    public string Comment = "";
    public double FontSize = 14;
    public string FontName = "";                 // font key for TextBox/FillText
    public string Author = "";
    public DateTime Created = DateTime.Now;
    public DateTime Modified = DateTime.Now;

    public Annot Clone()
    {
        // MemberwiseClone copies value fields and string references. The two list fields are
        // replaced below, because otherwise edits to the clone's quads or strokes would change the
        // original.
        var a = (Annot)MemberwiseClone();
        a.Rects = new List<Rect>(Rects);
        // Each polyline is copied too, not just the outer list, because Offset and SetBounds write
        // points in place.
        a.Strokes = Strokes.Select(s => new List<Point>(s)).ToList();
        return a;
    }

    public bool IsMarkup => Kind is AnnotKind.Highlight or AnnotKind.Underline or AnnotKind.Strike;
    public bool IsBoxed => Kind is AnnotKind.TextBox or AnnotKind.Rect or AnnotKind.Ellipse or AnnotKind.Stamp
        or AnnotKind.Signature or AnnotKind.Ink or AnnotKind.Check or AnnotKind.Cross or AnnotKind.FillText;

    public Rect Extent
    {
        get
        {
            Rect r = Rect.Empty;
            switch (Kind)
            {
                // This is the union of all quads. With no quads, r stays Rect.Empty.
                case AnnotKind.Highlight or AnnotKind.Underline or AnnotKind.Strike:
                    foreach (Rect q in Rects) r.Union(q);
                    return r;
                case AnnotKind.Ink:
                    foreach (List<Point> s in Strokes) foreach (Point p in s) r.Union(p);
                    // Padding by half the pen width covers the drawn stroke. For example, points
                    // (10,10) and (30,20) with Width 2 give (9,9,22,12).
                    if (!r.IsEmpty) r.Inflate(Width / 2, Width / 2);
                    return r;
                case AnnotKind.Line or AnnotKind.Arrow:
                    // new Rect(A,B) normalises the corners, and the margin is Width+4 on every
                    // side. So A(0,0), B(10,0) and Width 2 give (-6,-6,22,12).
                    r = new Rect(A, B); r.Inflate(Width + 4, Width + 4); return r;
                default:
                    return Bounds;
            }
        }
    }

    public void Offset(double dx, double dy)
    {
        // Every kind's fields are shifted, not only the ones Kind uses, so unused fields move
        // along.
        for (int i = 0; i < Rects.Count; i++) { var r = Rects[i]; r.Offset(dx, dy); Rects[i] = r; }
        if (Kind == AnnotKind.Ink)
            foreach (var s in Strokes)
                for (int i = 0; i < s.Count; i++) s[i] = new Point(s[i].X + dx, s[i].Y + dy);
        // Bounds is skipped when empty because WPF's Rect.Offset throws on Rect.Empty.
        if (!Bounds.IsEmpty) { var r = Bounds; r.Offset(dx, dy); Bounds = r; }
        A = new Point(A.X + dx, A.Y + dy); B = new Point(B.X + dx, B.Y + dy);
    }

    /// <summary>Sets a new bounding rect, transforming stroke geometry proportionally.</summary>
    public void SetBounds(Rect nb)
    {
        // Each side is held to at least 4.
        nb.Width = Math.Max(4, nb.Width); nb.Height = Math.Max(4, nb.Height);
        if (Kind == AnnotKind.Ink)
        {
            Rect old = Extent;
            // A near-zero extent would be a divisor below, so such ink is left unchanged.
            if (old.IsEmpty || old.Width < 0.1 || old.Height < 0.1) return;
            // Points map linearly from the old extent to nb: old (0,0,10,10) to nb (0,0,20,20)
            // sends (5,5) to (10,10). Ink returns without touching Bounds.
            foreach (var s in Strokes)
                for (int i = 0; i < s.Count; i++)
                    s[i] = new Point(nb.X + (s[i].X - old.X) / old.Width * nb.Width,
                                     nb.Y + (s[i].Y - old.Y) / old.Height * nb.Height);
            return;
        }
        // Font size scales with height and has a floor of 5. For example, FontSize 14 with Bounds
        // height 20 resized to 40 becomes 28.
        if (Kind == AnnotKind.FillText && !Bounds.IsEmpty && Bounds.Height > 0)
            FontSize = Math.Max(5, FontSize * nb.Height / Bounds.Height); // resizing fills means bigger glyphs
        Bounds = nb;
    }

    /// <summary>
    /// Unlisted kinds fall back to the enum name.
    /// </summary>
    public static string KindLabel(AnnotKind k) => k switch
    {
        AnnotKind.Highlight => "Highlight", AnnotKind.Underline => "Underline", AnnotKind.Strike => "Strikethrough",
        AnnotKind.Ink => "Drawing", AnnotKind.Note => "Note", AnnotKind.TextBox => "Text box",
        AnnotKind.Rect => "Rectangle", AnnotKind.Ellipse => "Ellipse", AnnotKind.Line => "Line",
        AnnotKind.Arrow => "Arrow", AnnotKind.Stamp => "Stamp", AnnotKind.Signature => "Signature",
        AnnotKind.FillText => "Filled text", AnnotKind.Check => "Check mark", AnnotKind.Cross => "Cross mark",
        _ => k.ToString()
    };
}
