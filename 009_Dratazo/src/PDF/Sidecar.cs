/*
 * Writes each page's annotations to an XML sidecar next to the PDF and reads them back. ToXml
 * walks the pages and AnnotXml writes one element per annotation, using invariant-culture numbers
 * and hex colours. Load checks the root and the page count, then ParseAnnot rebuilds each Annot,
 * falling back to the Annot defaults for missing or unreadable values. AnnotXml and ParseAnnot
 * also serve as the signature storage format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;

namespace Dratazo.PDF;

/// <summary>
/// The *.cwpdf sidecar: a human-readable record of the editor's annotations.
/// </summary>
public static class Sidecar
{
    /// <summary>
    /// The sidecar has the same folder and name as the PDF; only the extension changes, so doc.pdf
    /// becomes doc.cwpdf.
    /// </summary>
    public static string PathFor(string pdfPath) => Path.ChangeExtension(pdfPath, ".cwpdf");

    /// <summary>
    /// Writes up to three decimals and drops trailing zeros: 1.23456 gives "1.235" and 2 gives "2".
    /// </summary>
    private static string D(double v) => v.ToString("0.###", Inv);
    /// <summary>
    /// Alpha comes first, as #AARRGGBB, the form PC reads back through ColorConverter. Opaque black
    /// is #FF000000.
    /// </summary>
    private static string C(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
    private static string R(System.Windows.Rect r) => $"{D(r.X)},{D(r.Y)},{D(r.Width)},{D(r.Height)}";
    private static string P(System.Windows.Point p) => $"{D(p.X)},{D(p.Y)}";

    public static XDocument ToXml(IList<PageItem> pages, string? sourceName)
    {
        // pages is the total page count, which Load later uses to reject a sidecar from a document
        // with a different page count.
        var root = new XElement("cwpdf", new XAttribute("version", "1"), new XAttribute("source", sourceName ?? ""), new XAttribute("pages", pages.Count));
        for (int i = 0; i < pages.Count; i++)
        {
            var p = pages[i];
            // Pages without annotations are left out. index is the position in this list, not the
            // source page index.
            if (p.Annots.Count == 0) continue;
            var pe = new XElement("page", new XAttribute("index", i));
            foreach (var a in p.Annots) pe.Add(AnnotXml(a));
            root.Add(pe);
        }
        return new XDocument(root);
    }

    public static XElement AnnotXml(Annot a)
    {
        var e = new XElement("annot",
            new XAttribute("id", a.Id),
            new XAttribute("kind", a.Kind.ToString()),
            new XAttribute("color", C(a.Color)),
            new XAttribute("width", D(a.Width)),
            new XAttribute("opacity", D(a.Opacity)),
            new XAttribute("author", a.Author ?? ""),
            new XAttribute("created", a.Created.ToString("o")),
            new XAttribute("modified", a.Modified.ToString("o")));
        // Fill, bounds, size and font are written only when they differ from what ParseAnnot
        // assumes when they are absent.
        if (a.Fill.A > 0) e.Add(new XAttribute("fill", C(a.Fill)));
        if (!a.Bounds.IsEmpty) e.Add(new XAttribute("bounds", R(a.Bounds)));
        // Endpoints are kept only for Line and Arrow. Other kinds read them back as (0,0).
        if (a.Kind is AnnotKind.Line or AnnotKind.Arrow) { e.Add(new XAttribute("a", P(a.A))); e.Add(new XAttribute("b", P(a.B))); }
        if (a.FontSize != 14) e.Add(new XAttribute("size", D(a.FontSize)));
        if (!string.IsNullOrEmpty(a.FontName)) e.Add(new XAttribute("font", a.FontName));
        // Each quad is written as "x,y,w,h" and each stroke as a space-separated list of "x,y"
        // pairs, matching PR and PP.
        foreach (var q in a.Rects) e.Add(new XElement("rect", R(q)));
        foreach (var s in a.Strokes) e.Add(new XElement("stroke", string.Join(" ", s.Select(P))));
        if (!string.IsNullOrEmpty(a.Text)) e.Add(new XElement("text", a.Text));
        if (!string.IsNullOrEmpty(a.Comment)) e.Add(new XElement("comment", a.Comment));
        return e;
    }

    public static void Save(string path, IList<PageItem> pages, string? sourceName) => ToXml(pages, sourceName).Save(path);

    /// <summary>Page index → annotations. Null when the file doesn't belong to this document.</summary>
    public static Dictionary<int, List<Annot>>? Load(string path, int pageCount)
    {
        XDocument doc;
        // DTDs are ignored and no resolver is set, so external references are not fetched. I/O and
        // XML errors are not caught here and reach the caller.
        using (var xr = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            doc = XDocument.Load(xr);
        var root = doc.Root;
        if (root is null || root.Name != "cwpdf") return null;
        // A pages count that disagrees rejects the whole file. A missing or unparseable count does
        // not.
        if (int.TryParse((string?)root.Attribute("pages"), out int n) && n != pageCount) return null;
        var result = new Dictionary<int, List<Annot>>();
        foreach (var pe in root.Elements("page"))
        {
            // Out-of-range or unreadable page indices are skipped. A repeated index replaces the
            // earlier list.
            if (!int.TryParse((string?)pe.Attribute("index"), out int idx) || idx < 0 || idx >= pageCount) continue;
            var list = new List<Annot>();
            foreach (var ae in pe.Elements("annot"))
            {
                var a = ParseAnnot(ae);
                if (a is not null) list.Add(a);
            }
            result[idx] = list;
        }
        return result;
    }

    private static double PD(string? s, double d) => double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : d;
    private static System.Windows.Rect PR(string? s)
    {
        if (string.IsNullOrEmpty(s)) return System.Windows.Rect.Empty;
        var p = s.Split(','); if (p.Length < 4) return System.Windows.Rect.Empty;
        // Width and height are clamped to 0 because WPF's Rect constructor throws on negative
        // sizes. Fewer than four parts give Rect.Empty.
        return new(PD(p[0], 0), PD(p[1], 0), Math.Max(0, PD(p[2], 0)), Math.Max(0, PD(p[3], 0)));
    }
    private static System.Windows.Point PP(string? s)
    {
        if (string.IsNullOrEmpty(s)) return default;
        var p = s.Split(','); return p.Length < 2 ? default : new(PD(p[0], 0), PD(p[1], 0));
    }
    private static Color PC(string? s, Color d)
    {
        // Accepts anything ColorConverter parses, such as #AARRGGBB or a named colour. Failures
        // fall back to d.
        try { return string.IsNullOrEmpty(s) ? d : (Color)System.Windows.Media.ColorConverter.ConvertFromString(s)!; }
        catch { return d; }
    }

    public static Annot? ParseAnnot(XElement ae)
    {
        // An unknown kind drops the whole annotation, and Load and LoadAll skip it.
        if (!Enum.TryParse(ae.Attribute("kind")?.Value, out AnnotKind kind)) return null;
        var a = new Annot { Kind = kind };
        // A missing id keeps the freshly generated one.
        a.Id = (string?)ae.Attribute("id") ?? a.Id;
        a.Color = PC((string?)ae.Attribute("color"), Colors.Black);
        a.Fill = PC((string?)ae.Attribute("fill"), Colors.Transparent);
        a.Width = PD((string?)ae.Attribute("width"), 2);
        a.Opacity = PD((string?)ae.Attribute("opacity"), 1);
        a.Author = (string?)ae.Attribute("author") ?? "";
        // RoundtripKind keeps the DateTimeKind written by the "o" format, so UTC and local times
        // keep their kind across a save and load.
        if (DateTime.TryParse((string?)ae.Attribute("created"), Inv, DateTimeStyles.RoundtripKind, out var dt)) a.Created = dt;
        if (DateTime.TryParse((string?)ae.Attribute("modified"), Inv, DateTimeStyles.RoundtripKind, out dt)) a.Modified = dt;
        a.Bounds = PR((string?)ae.Attribute("bounds"));
        a.A = PP((string?)ae.Attribute("a")); a.B = PP((string?)ae.Attribute("b"));
        a.FontSize = PD((string?)ae.Attribute("size"), 14);
        a.FontName = (string?)ae.Attribute("font") ?? "";
        foreach (var rep in ae.Elements("rect"))
        {
            var r = PR(rep.Value);
            // Empty quads are dropped, which keeps Offset from calling Rect.Offset on Rect.Empty.
            if (!r.IsEmpty) a.Rects.Add(r);
        }
        foreach (var se in ae.Elements("stroke"))
        {
            var list = new List<System.Windows.Point>();
            // Tokens that do not parse become (0,0) rather than being skipped. Strokes with no
            // tokens are dropped.
            foreach (var tok in se.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) list.Add(PP(tok));
            if (list.Count > 0) a.Strokes.Add(list);
        }
        a.Text = (string?)ae.Element("text") ?? "";
        a.Comment = (string?)ae.Element("comment") ?? "";
        return a;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
