/*
 * Keeps drawn or typed signatures and turns them into Signature annotations. They are stored in
 * signatures.xml as Sidecar annot elements, each with an extra aspect attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using Dratazo.Common;

namespace Dratazo.PDF;

/// <summary>A reusable signature: stroke geometry or typed text, aspect W/H, and a colour.</summary>
public class SavedSignature
{
    public List<List<Point>> Strokes = new();
    public string Text = "";                                   // typed signatures: the name
    public string Font = "";                                   // chosen font key for typed mode
    public double Aspect = 3.0;
    public Color Color = Color.FromRgb(26, 42, 90);

    public Annot ToAnnot(Point center, double width)
    {
        var a = new Annot { Kind = AnnotKind.Signature, Color = Color };
        // Height follows the aspect, which is held to at least 0.5. For example, width 300 at
        // Aspect 3 gives a 300×100 box centred on center.
        double h = width / Math.Max(0.5, Aspect);
        a.Bounds = new Rect(center.X - width / 2, center.Y - h / 2, width, h);
        // Strokes are copied per polyline so that the annotation can be edited without altering
        // the saved signature.
        a.Strokes = Strokes.Select(s => new List<Point>(s)).ToList();
        a.Text = Text; a.FontName = Font; a.Width = 2.2;
        return a;
    }

    private static string FilePath => Path.Combine(Theme.DataDir("PDF"), "signatures.xml");

    public static List<SavedSignature> LoadAll()
    {
        var list = new List<SavedSignature>();
        try
        {
            // Any error, including a malformed file, ends loading quietly. Signatures read before
            // the error are still returned.
            if (!File.Exists(FilePath)) return list;
            foreach (var e in XDocument.Load(FilePath).Root!.Elements("sig"))
            {
                var a = Sidecar.ParseAnnot(e.Element("annot")!); if (a is null) continue;
                var s = new SavedSignature { Strokes = a.Strokes, Text = a.Text, Font = a.FontName, Color = a.Color };
                // Aspect keeps its 3.0 default when the attribute is missing or is not an
                // invariant-culture number.
                if (double.TryParse((string?)e.Attribute("aspect"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var asp)) s.Aspect = asp;
                list.Add(s);
            }
        }
        catch { }
        return list;
    }

    public static void SaveAll(List<SavedSignature> list)
    {
        try
        {
            var root = new XElement("signatures");
            // Only the first six signatures are written. The annot carries strokes, text, font and
            // colour; the bounds built from the placeholder point and width are not read back by
            // LoadAll.
            foreach (var s in list.Take(6))
            {
                var a = s.ToAnnot(new Point(0, 0), 100);
                root.Add(new XElement("sig", new XAttribute("aspect", s.Aspect.ToString(System.Globalization.CultureInfo.InvariantCulture)), Sidecar.AnnotXml(a)));
            }
            // Write failures are swallowed, so callers get no sign that saving failed.
            new XDocument(root).Save(FilePath);
        }
        catch { }
    }
}
