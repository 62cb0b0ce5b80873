/*
 * Turns a composition at a comp time into a WPF visual tree and, on request, into pixels.
 * RenderFrame calls BuildComp, which walks layers from last to first and skips hidden, non-solo,
 * inactive and null layers. For each remaining layer, BuildLayer takes its content from
 * ContentElement, which yields a nested BuildComp for precomps, an Image for bitmaps, or a
 * LayerDrawing in a DrawingHost for everything else. BuildLayer wraps that content in each enabled
 * effect and places it with the world matrix and layer opacity. Non-normal blend modes flatten
 * everything below into pixels through Rasterize and BlendPixels. Typefaces and decoded images are
 * cached in static dictionaries shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Dratazo.Motion
{
  public static class Renderer
  {
    // ==== Transforms ====

    // Local matrix: anchor → scale → rotate → position
    public static Matrix LocalMatrix(Layer l, double lt)
    {
      var a = l.P("anchor").AtPoint(lt);
      var p = l.P("position").AtPoint(lt);
      var s = l.P("scale").AtPoint(lt);
      var r = l.P("rotation").At1(lt);
      var m = Matrix.Identity;
      m.Translate(-a.X, -a.Y);
      m.Scale(s.X / 100.0, s.Y / 100.0);
      m.Rotate(r);
      m.Translate(p.X, p.Y);
      return m;
    }

    // World matrix at absolute comp time t (follows parents)
    public static Matrix WorldMatrix(Composition c, Layer l, double t)
    {
      // Each parent's local matrix is evaluated at that parent's own local time and appended after
      // the child's. The counter stops after 32 parents, and a parent that cannot be found ends
      // the chain.
      var m = LocalMatrix(l, t - l.StartTime);
      var cur = l;
      int guard = 0;
      while (cur.ParentId != null && guard++ < 32)
      {
        var pa = c.Find(cur.ParentId);
        if (pa == null) break;
        m.Append(LocalMatrix(pa, t - pa.StartTime));
        cur = pa;
      }
      return m;
    }

    public static Matrix ParentMatrix(Composition c, Layer l, double t)
    {
      // The direct parent's full world matrix, or identity when there is no parent; the Slide
      // preset inverts it to turn comp distances into local ones.
      var pa = c.Find(l.ParentId);
      return pa == null ? Matrix.Identity : WorldMatrix(c, pa, t);
    }

    public static bool ParentLoops(Composition c, Layer child, Layer parent)
    {
      // Walks upward from the proposed parent. Meeting the child means the assignment would form a
      // cycle; a chain longer than 64 steps returns false.
      var cur = parent;
      int guard = 0;
      while (cur != null && guard++ < 64)
      {
        if (cur == child) return true;
        cur = c.Find(cur.ParentId);
      }
      return false;
    }

    // ==== Geometry ====

    public static Geometry ShapeGeometry(Layer l, double lt)
    {
      // Shapes are centred on the origin, and negative sizes count as 0.
      var size = l.P("size").AtPoint(lt);
      double w = Math.Max(0, size.X), h = Math.Max(0, size.Y);
      double round = l.P("roundness").At1(lt);
      switch (l.Shape)
      {
        case ShapeKind.Rectangle:
          {
            // The corner radius is capped at half the shorter side: a 100×40 rectangle with
            // roundness 50 gets radius 20.
            double rr = Math.Min(round, Math.Min(w, h) / 2);
            return new RectangleGeometry(new Rect(-w / 2, -h / 2, w, h), rr, rr);
          }
        case ShapeKind.Ellipse:
          return new EllipseGeometry(new Point(0, 0), w / 2, h / 2);
        case ShapeKind.Polygon:
        case ShapeKind.Star:
          {
            // The point count is clamped to 3..64. A star doubles it and puts every odd vertex at
            // the inner ratio, so 5 points give 10 vertices 36° apart, with the first pointing
            // straight up.
            int n = Math.Max(3, Math.Min(64, l.Points));
            bool star = l.Shape == ShapeKind.Star;
            double inner = l.P("inner").At1(lt) / 100.0;
            int total = star ? n * 2 : n;
            var sg = new StreamGeometry();
            using (var ctx = sg.Open())
            {
              for (int i = 0; i < total; i++)
              {
                double a = -Math.PI / 2 + i * 2 * Math.PI / total;
                double rr = (star && i % 2 == 1) ? inner : 1.0;
                var pt = new Point(Math.Cos(a) * w / 2 * rr, Math.Sin(a) * h / 2 * rr);
                if (i == 0) ctx.BeginFigure(pt, true, true); else ctx.LineTo(pt, true, true);
              }
            }
            sg.Freeze();
            return sg;
          }
        default:
          return PathGeometryOf(l.Path, l.PathClosed);
      }
    }

    public static Geometry PathGeometryOf(List<PathVertex> verts, bool closed)
    {
      // An empty vertex list yields an empty geometry. When the path is closed, the modulo index
      // adds a final segment from the last vertex back to the first.
      var sg = new StreamGeometry();
      if (verts.Count == 0) return sg;
      using (var ctx = sg.Open())
      {
        ctx.BeginFigure(verts[0].P, true, closed);
        int n = verts.Count;
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; i++)
        {
          var a = verts[i]; var b = verts[(i + 1) % n];
          // Straight segment when both handles are (near) zero
          if (a.Out.Length < 0.01 && b.In.Length < 0.01)
            ctx.LineTo(b.P, true, true);
          else
            ctx.BezierTo(a.P + a.Out, b.P + b.In, b.P, true, true);
        }
      }
      sg.Freeze();
      return sg;
    }

    // Trim path: start/end in 0..1 (may wrap past 1/0). Offset rotates.
    public static Geometry Trim(Geometry g, double start, double end, double offset)
    {
      // Start and end are swapped if reversed. A span of nearly 1 returns the shape untouched, and
      // a span of nearly 0 returns nothing.
      if (start > end) { double tmp = start; start = end; end = tmp; }
      if (end - start >= 0.99999) return g;          // no trim
      if (end - start <= 0.000001) return Geometry.Empty;

      // The shape is flattened to polylines at 0.2 px tolerance. Closed figures get an explicit
      // closing point so their closing edge counts toward length and can be trimmed.
      var flat = g.GetFlattenedPathGeometry(0.2, ToleranceType.Absolute);
      // Gather figures as polyline point lists
      var figs = new List<List<Point>>();
      foreach (PathFigure fg in flat.Figures)
      {
        var pts = new List<Point> { fg.StartPoint };
        foreach (PathSegment seg in fg.Segments)
        {
          if (seg is PolyLineSegment pl) pts.AddRange(pl.Points);
          else if (seg is LineSegment ls) pts.Add(ls.Point);
        }
        if (fg.IsClosed && pts.Count > 1 &&
            (pts[0] - pts[pts.Count - 1]).Length > 0.000001)
          pts.Add(pts[0]);
        if (pts.Count > 1) figs.Add(pts);
      }
      // Lengths of all figures are summed, so trimming runs over the figures in order as one
      // continuous path.
      double total = 0;
      foreach (var f in figs) total += PolyLength(f);
      if (total <= 0) return Geometry.Empty;

      // Apply offset (wraps)
      double a0 = start + offset, a1 = end + offset;
      // The offset is added and both ends are shifted by the same whole number, so a0 lands in
      // 0..1. When a1 passes 1 the range splits in two: start 0.2, end 0.9 and offset 0.3 give
      // 0.5..1 plus 0..0.2 of the total.
      double base0 = Math.Floor(a0);
      a0 -= base0; a1 -= base0;

      var result = new PathGeometry();
      if (a1 <= 1)
        AddRange(result, figs, a0 * total, a1 * total);
      else
      {
        AddRange(result, figs, a0 * total, total);
        AddRange(result, figs, 0, (a1 - 1) * total);
      }
      result.Freeze();
      return result;
    }

    static double PolyLength(List<Point> pts)
    {
      double d = 0;
      for (int i = 1; i < pts.Count; i++) d += (pts[i] - pts[i - 1]).Length;
      return d;
    }

    static void AddRange(PathGeometry result, List<List<Point>> figs, double a, double b)
    {
      // The cursor carries arc length across figures. Each segment overlapping a..b is cut by
      // linear interpolation at both ends, and the kept pieces of a figure become one open
      // polyline.
      double cursor = 0;
      foreach (var pts in figs)
      {
        List<Point> cur = null;
        for (int i = 1; i < pts.Count; i++)
        {
          var p0 = pts[i - 1]; var p1 = pts[i];
          double len = (p1 - p0).Length;
          double s0 = cursor, s1 = cursor + len;
          cursor = s1;
          // Segments ending before a are skipped; once a segment begins past b, the rest of that
          // figure is skipped.
          if (s1 < a || s0 > b || len <= 0) { if (s0 > b) break; continue; }
          double u0 = Math.Max(0, (a - s0) / len), u1 = Math.Min(1, (b - s0) / len);
          var q0 = p0 + (p1 - p0) * u0; var q1 = p0 + (p1 - p0) * u1;
          if (cur == null) { cur = new List<Point>(); cur.Add(q0); }
          cur.Add(q1);
        }
        if (cur != null && cur.Count > 1)
        {
          var fg = new PathFigure { StartPoint = cur[0], IsClosed = false, IsFilled = true };
          cur.RemoveAt(0);
          fg.Segments.Add(new PolyLineSegment(cur, true));
          result.Figures.Add(fg);
        }
      }
    }

    public static double GeometryLength(Geometry g)
    {
      // Sums the flattened segment lengths and adds the closing edge of closed figures.
      var flat = g.GetFlattenedPathGeometry(0.2, ToleranceType.Absolute);
      double len = 0;
      foreach (PathFigure fg in flat.Figures)
      {
        var cur = fg.StartPoint;
        foreach (PathSegment seg in fg.Segments)
        {
          if (seg is PolyLineSegment pl)
            foreach (var p in pl.Points) { len += (p - cur).Length; cur = p; }
          if (seg is LineSegment ls) { len += (ls.Point - cur).Length; cur = ls.Point; }
        }
        if (fg.IsClosed) len += (fg.StartPoint - cur).Length;
      }
      return len;
    }

    // ==== Text ====

    static readonly Dictionary<string, Typeface> _faces = new Dictionary<string, Typeface>();
    public static Typeface Face(Layer l)
    {
      // Layers with the same font, bold and italic settings share one cached Typeface.
      string key = l.Font + "|" + l.Bold + "|" + l.Italic;
      if (!_faces.TryGetValue(key, out var tf))
      {
        tf = new Typeface(new FontFamily(l.Font),
          l.Italic ? FontStyles.Italic : FontStyles.Normal,
          l.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        _faces[key] = tf;
      }
      return tf;
    }

    // Layout text into per-character glyphs (FormattedText)
    public static TextLayout LayoutText(Layer l, double lt)
    {
      // Each character, with a surrogate pair kept together, becomes its own FormattedText so the
      // renderer can move and fade glyphs one by one.
      var tl = new TextLayout();
      double fontSize = Math.Max(1, l.P("fontsize").At1(lt));
      // Tracking is in thousandths of the font size and leading in percent of it: size 100,
      // tracking 50 and leading 120 give 5 px extra per glyph and 120 px per line.
      double tracking = l.P("tracking").At1(lt) * fontSize / 1000.0;
      double leading = fontSize * l.P("leading").At1(lt) / 100.0;
      var tf = Face(l);
      var lines = (l.Text ?? "").Replace("\r", "").Split('\n');
      double totalH = leading * lines.Length;
      // The block is centred vertically on 0: three lines at 120 px start at y -180.
      double y0 = -totalH / 2;
      double minX = double.MaxValue, maxX = double.MinValue;
      int glyphIndex = 0;
      for (int li = 0; li < lines.Length; li++)
      {
        var line = lines[li];
        var line_chars = new List<TextGlyph>();
        double x = 0;
        for (int i = 0; i < line.Length; i++)
        {
          string ch = line.Substring(i, 1);
          if (char.IsHighSurrogate(line[i]) && i + 1 < line.Length)
          {
            ch = line.Substring(i, 2); i++;
          }
          var ft = new FormattedText(ch, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            tf, fontSize, Brushes.White);
          var g = new TextGlyph { Ch = ch, Ft = ft, X = x, W = ft.WidthIncludingTrailingWhitespace,
                               H = ft.Height, Index = glyphIndex++ };
          line_chars.Add(g);
          x += g.W + tracking;
        }
        // The tracking added after the last glyph is not part of the line width.
        double lineW = line_chars.Count > 0 ? x - tracking : 0;
        // Align 0 puts the line's left edge at x 0, 2 puts its right edge there, and any other
        // value centres it.
        double shift = l.Align == 0 ? 0 : (l.Align == 2 ? -lineW : -lineW / 2);
        // Glyphs sit centred in their line box using the first glyph's height, or 1.33 times the
        // font size for an empty line.
        double y = y0 + li * leading + (leading - (line_chars.Count > 0 ? line_chars[0].H : fontSize * 1.33)) / 2;
        foreach (var g in line_chars)
        {
          g.X += shift; g.Y = y;
          tl.Glyphs.Add(g);
        }
        minX = Math.Min(minX, shift);
        // Every line counts as at least 0.3 of the font size wide, so empty lines still give the
        // bounds some width.
        maxX = Math.Max(maxX, shift + Math.Max(lineW, fontSize * 0.3));
      }
      tl.Count = glyphIndex;
      if (minX > maxX) { minX = -fontSize / 2; maxX = fontSize / 2; }
      tl.Bounds = new Rect(minX, y0, maxX - minX, totalH);
      return tl;
    }

    // Text-animator envelope for glyph i of n
    public static double AnimatorAmount(Layer l, double lt, int i, int n)
    {
      // Returns how strongly glyph i is affected, from 0 to 1. pos is the glyph's centre in 0..1:
      // glyph 2 of 10 sits at 0.25.
      if (!l.AnimatorOn || n <= 0) return 0;
      double offset = l.P("an.offset").At1(lt) / 100.0;
      double st = l.P("an.start").At1(lt) / 100.0 + offset;
      double et = l.P("an.end").At1(lt) / 100.0 + offset;
      if (st > et) { var tmp = st; st = et; et = tmp; }
      double feather = l.P("an.smooth").At1(lt) / 100.0;
      double pos = (i + 0.5) / n;
      // With no smoothing and shape 0 the result is a hard 1 strictly inside start..end and 0
      // elsewhere.
      if (feather <= 0 && l.AnimatorShape == 0)
        return (pos > st && pos < et) ? 1 : 0;
      // The soft edge is at least one glyph wide. s0 and e0 stretch the range so that 0 and 100
      // push the band fully off either end. The two clamped ramps are multiplied and passed
      // through smoothstep d²(3−2d), so d 0.5 gives 0.5 and d 0.25 gives 0.156.
      double band = Math.Max(1.0 / n, feather);
      double s0 = -band / 2 + st * (1 + band), e0 = -band / 2 + et * (1 + band);
      double d = Clamp01((pos - s0) / band + 0.5) * Clamp01((e0 - pos) / band + 0.5);
      return d * d * (3 - 2 * d);
    }

    static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    // ==== Rasterized layer content ====

    static readonly Dictionary<string, BitmapSource> _images = new Dictionary<string, BitmapSource>();
    public static BitmapSource Image(Project p, string assetId)
    {
      if (assetId == null) return null;
      // A decode that failed is cached as null, so a bad asset is not decoded again; an asset that
      // is missing or has no data is not cached.
      if (_images.TryGetValue(assetId, out var b)) return b;
      Asset a;
      if (!p.Assets.TryGetValue(assetId, out a) || a.Data == null) return null;
      try
      {
        var bi = new BitmapImage();
        bi.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap does not depend on the
        // MemoryStream afterwards.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = new System.IO.MemoryStream(a.Data);
        bi.EndInit();
        bi.Freeze();
        // Convert to 96 DPI if needed, and premultiplied BGRA.
        BitmapSource conv = bi;
        // An image not at 96 DPI is rebuilt at 96 with the same pixels, so its size in WPF units
        // equals its pixel size.
        if (Math.Abs(bi.DpiX - 96) > 0.5 || Math.Abs(bi.DpiY - 96) > 0.5)
        {
          int stride0 = bi.PixelWidth * 4;
          var fc = new FormatConvertedBitmap(bi, PixelFormats.Pbgra32, null, 0);
          var buf = new byte[stride0 * bi.PixelHeight];
          fc.CopyPixels(buf, stride0, 0);
          conv = BitmapSource.Create(bi.PixelWidth, bi.PixelHeight, 96, 96,
            PixelFormats.Pbgra32, null, buf, stride0);
          conv.Freeze();
        }
        b = conv;
      }
      catch { b = null; }
      _images[assetId] = b;
      return b;
    }

    public static Rect ContentBounds(Project p, Layer l, double lt)
    {
      // Bounds are in layer-local space and match what LayerDrawing and ContentElement produce.
      // Shapes grow by half the stroke width, empty shapes give a 2×2 box, missing images give the
      // 400×300 placeholder size, and unlisted kinds give a 48×48 box.
      switch (l.Kind)
      {
        case LayerKind.Shape:
          {
            var g = ShapeGeometry(l, lt);
            var b = g.Bounds;
            if (b.IsEmpty) return new Rect(-1, -1, 2, 2);
            double sw = l.StrokeOn ? l.P("strokewidth").At1(lt) / 2 : 0;
            b.Inflate(sw, sw);
            return b;
          }
        case LayerKind.Text:
          return LayoutText(l, lt).Bounds;
        case LayerKind.Solid:
          {
            var sz = l.P("size").AtPoint(lt);
            return new Rect(0, 0, Math.Max(1, sz.X), Math.Max(1, sz.Y));
          }
        case LayerKind.Image:
          {
            var b = Image(p, l.AssetId);
            return b == null ? new Rect(0, 0, 400, 300) : new Rect(0, 0, b.PixelWidth, b.PixelHeight);
          }
        case LayerKind.Precomp:
          {
            var cc = p.Find(l.CompId);
            return cc == null ? new Rect(0, 0, 100, 100) : new Rect(0, 0, cc.Width, cc.Height);
          }
        default:
          return new Rect(-24, -24, 48, 48);
      }
    }

    static Pen MakePen(Brush b, double w)
    {
      var p = new Pen(b, w);
      p.LineJoin = PenLineJoin.Round;
      p.StartLineCap = PenLineCap.Round;
      p.EndLineCap = PenLineCap.Round;
      p.Freeze();
      return p;
    }

    static Brush Solid(Color c)
    {
      var b = new SolidColorBrush(c);
      b.Freeze();
      return b;
    }

    // Produce the drawing for a layer at local time lt (in its own space,
    // origin at comp coords of the layer transform).
    public static Drawing LayerDrawing(Project p, Layer l, double lt)
    {
      // Precomp and null layers have no case here and produce an empty drawing.
      var dg = new DrawingGroup();
      using (var dc = dg.Open())
      {
        switch (l.Kind)
        {
          case LayerKind.Shape:
            {
              var g = ShapeGeometry(l, lt);
              double trimS = l.P("trimstart").At1(lt) / 100;
              double trimE = l.P("trimend").At1(lt) / 100;
              // Trim values are percentages and the offset is in degrees, so an offset of 90
              // becomes a quarter turn, 0.25, along the path.
              double trimO = l.P("trimoffset").At1(lt) / 360;
              bool doTrim = Math.Abs(trimE - trimS) < 0.99999;
              var g2 = doTrim ? Trim(g, trimS, trimE, trimO) : g;
              Color fc = l.P("fill").AtColor(lt);
              // Fill is only drawn when enabled with a non-zero alpha, and the stroke when enabled
              // with a positive width and non-zero alpha; with neither, nothing is drawn.
              Brush fill = l.FillOn && fc.A > 0 ? Solid(fc) : null;
              double w = l.P("strokewidth").At1(lt);
              Color sc = l.P("stroke").AtColor(lt);
              Pen pen = (l.StrokeOn && w > 0 && sc.A > 0) ? MakePen(Solid(sc), w) : null;
              if (fill != null || pen != null) dc.DrawGeometry(fill, pen, g2);
              break;
            }
          case LayerKind.Text:
            {
              var tl = LayoutText(l, lt);
              Color fc = l.P("fill").AtColor(lt);
              var fill = Solid(fc);
              double sw = l.P("strokewidth").At1(lt);
              Pen pen = sw > 0 ? MakePen(Solid(l.P("strokecolor").AtColor(lt)), sw) : null;
              double dOp = l.P("an.opacity").At1(lt) / 100;
              var dPos = l.P("an.position").AtPoint(lt);
              double dRot = l.P("an.rotation").At1(lt);
              var dScale = l.P("an.scale").AtPoint(lt);
              foreach (var gG in tl.Glyphs)
              {
                // Spaces are skipped, but they still hold an index, so they count toward the
                // animator's glyph positions.
                if (gG.Ch == " ") continue;
                double amt = AnimatorAmount(l, lt, gG.Index, tl.Count);
                // Each animator value blends from neutral toward its setting by amt: opacity
                // setting 0 at amt 0.5 gives 0.5, and a scale of 200 gives 1.5.
                double op = 1 + (dOp - 1) * amt;
                if (op <= 0.001) continue;
                gG.Ft.SetForegroundBrush(fill);
                double cx = gG.X + gG.W / 2, cy = gG.Y + gG.H / 2;
                bool anim = amt > 0;
                if (anim)
                {
                  var m = Matrix.Identity;
                  // Scale and rotation act around the glyph's centre before the position offset is
                  // added.
                  m.Translate(-cx, -cy);
                  m.Scale(1 + (dScale.X / 100 - 1) * amt, 1 + (dScale.Y / 100 - 1) * amt);
                  m.Rotate(dRot * amt);
                  m.Translate(cx + dPos.X * amt, cy + dPos.Y * amt);
                  dc.PushTransform(new MatrixTransform(m));
                  dc.PushOpacity(op);
                }
                // The outline is drawn before the glyph fill, so the fill covers the inner half of
                // the stroke.
                if (pen != null)
                  dc.DrawGeometry(null, pen, gG.Ft.BuildGeometry(new Point(gG.X, gG.Y)));
                dc.DrawText(gG.Ft, new Point(gG.X, gG.Y));
                // Both pushed states, transform and opacity, are popped together, and only when
                // they were pushed.
                if (anim) { dc.Pop(); dc.Pop(); }
              }
              break;
            }
          case LayerKind.Solid:
            {
              var sz = l.P("size").AtPoint(lt);
              dc.DrawRectangle(Solid(l.P("fill").AtColor(lt)), null,
                new Rect(0, 0, Math.Max(1, sz.X), Math.Max(1, sz.Y)));
              break;
            }
          case LayerKind.Image:
            {
              var bmp = Image(p, l.AssetId);
              if (bmp != null)
                dc.DrawImage(bmp, new Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
              else
                dc.DrawRectangle(Solid(Color.FromArgb(60, 255, 255, 255)),
                  MakePen(Solid(Color.FromArgb(120, 255, 255, 255)), 2),
                  new Rect(0, 0, 400, 300));
              break;
            }
        }
      }
      dg.Freeze();
      return dg;
    }

    // ==== Tree → WPF element ====

    // Returns the element plus the comp-space bounds offset so callers can position it.
    private static FrameworkElement ContentElement(Project p, Layer l, double lt,
      double raster, int depth, out Rect bounds)
    {
      // Precomps recurse into BuildComp one level deeper and return null past depth 12. Their
      // bounds are the full precomp size.
      bounds = Rect.Empty;
      if (l.Kind == LayerKind.Precomp)
      {
        var pc = p.Find(l.CompId);
        if (pc == null || depth > 12) return null;
        bounds = new Rect(0, 0, pc.Width, pc.Height);
        return BuildComp(p, pc, lt, raster, depth + 1);
      }
      if (l.Kind == LayerKind.Image)
      {
        var bmp = Image(p, l.AssetId);
        if (bmp != null)
        {
          var img = new System.Windows.Controls.Image
          {
            Source = bmp,
            Width = bmp.PixelWidth, Height = bmp.PixelHeight,
            Stretch = Stretch.Fill
          };
          RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
          bounds = new Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight);
          return img;
        }
      }
      // Vector or solid or fallback placeholder
      var dg = LayerDrawing(p, l, lt);
      var db = dg.Bounds;
      if (db.IsEmpty || db.Width <= 0 || db.Height <= 0) return null;
      // Bounds are floored to whole units with a margin: 10.4, 5.6, 20.2, 8.1 become 9, 4, 24, 12,
      // so anti-aliased edges fit.
      db = new Rect(Math.Floor(db.X) - 1, Math.Floor(db.Y) - 1,
                    Math.Ceiling(db.Width) + 3, Math.Ceiling(db.Height) + 3);
      bounds = db;
      return new DrawingHost(dg, db);
    }

    static Color WithAlpha(Color c, double a)
    {
      // Alpha is scaled by a and clamped to 0..255; the colour channels stay as they are.
      return Color.FromArgb((byte)Math.Max(0, Math.Min(255, c.A * a)), c.R, c.G, c.B);
    }

    // Center an artwork element over bounds b in a sized frame (no layout clipping).
    static FrameworkElement Wrap(FrameworkElement inner, Rect b)
    {
      // A host sized to the content bounds so each effect wraps exactly the layer's area; effects
      // stack by nesting hosts.
      var host = new Grid { Width = b.Width, Height = b.Height };
      host.Children.Add(inner);
      return host;
    }

    static FrameworkElement ApplyEffect(FrameworkElement content, Rect b, Effect fx, double lt)
    {
      switch (fx.Kind)
      {
        case EffectKind.DropShadow:
          {
            var host = Wrap(content, b);
            double angle = fx.Get("angle").At1(lt);
            host.Effect = new DropShadowEffect
            {
              Color = fx.Get("color").AtColor(lt),
              Opacity = fx.Get("opacity").At1(lt) / 100,
              ShadowDepth = fx.Get("distance").At1(lt),
              BlurRadius = fx.Get("softness").At1(lt),
              Direction = ((90 - angle) % 360 + 360) % 360,
              RenderingBias = RenderingBias.Quality
            };
            return host;
          }
        case EffectKind.Blur:
          {
            double r = fx.Get("radius").At1(lt);
            if (r < 0.05) return content;
            var host = Wrap(content, b);
            host.Effect = new BlurEffect { Radius = r, KernelType = KernelType.Gaussian,
                                           RenderingBias = RenderingBias.Quality };
            return host;
          }
        case EffectKind.Glow:
          {
            double r = fx.Get("radius").At1(lt);
            double op = fx.Get("opacity").At1(lt) / 100;
            Color gc = fx.Get("color").AtColor(lt);
            if (r < 0.05 || op <= 0) return content;
            // Glow is two zero-distance shadows: an inner one at 0.45 of the radius with opacity
            // raised by 10% (at most 1), and an outer one at the full radius.
            var l1 = Wrap(content, b);
            l1.Effect = new DropShadowEffect
            {
              Color = gc, ShadowDepth = 0, BlurRadius = r * 0.45,
              Opacity = Math.Min(1, op * 1.1), RenderingBias = RenderingBias.Quality
            };
            var l2 = Wrap(l1, b);
            l2.Effect = new DropShadowEffect
            {
              Color = gc, ShadowDepth = 0, BlurRadius = r, Opacity = op,
              RenderingBias = RenderingBias.Quality
            };
            return l2;
          }
        case EffectKind.ColorOverlay:
        case EffectKind.GradientFill:
          {
            double amt = fx.Get("amount").At1(lt) / 100;
            if (amt <= 0) return content;
            Brush b0;
            if (fx.Kind == EffectKind.ColorOverlay)
              b0 = Solid(fx.Get("color").AtColor(lt));
            else
            {
              double ang = fx.Get("angle").At1(lt) * Math.PI / 180;
              // The gradient runs through the centre at the given angle in relative brush units:
              // 0° goes from 0,0.5 to 1,0.5, left to right.
              double cx = Math.Cos(ang) / 2, cy = Math.Sin(ang) / 2;
              var lg = new LinearGradientBrush(fx.Get("color").AtColor(lt),
                fx.Get("color2").AtColor(lt), new Point(0.5 - cx, 0.5 - cy),
                new Point(0.5 + cx, 0.5 + cy));
              lg.Freeze(); b0 = lg;
            }
            var host = new Grid { Width = b.Width, Height = b.Height };
            // Content under, normal blend — fill applied with content as alpha mask
            host.Children.Add(content);
            // The fill rectangle uses the content itself as an opacity mask, so colour only lands
            // where the content has alpha, scaled by the amount.
            var mask = new VisualBrush(content) { Stretch = Stretch.Fill,
              ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, b.Width, b.Height) };
            var rect = new System.Windows.Shapes.Rectangle { Width = b.Width, Height = b.Height,
              Fill = b0, OpacityMask = mask, Opacity = amt };
            host.Children.Add(rect);
            return host;
          }
        default:
          return content;
      }
    }

    // Build a rendering element for a layer at project time t.
    public static FrameworkElement BuildLayer(Project p, Composition c, Layer l, double t,
      double raster, int depth)
    {
      // Effects apply in list order, each wrapping the result of the one before. The content is
      // then offset by its bounds inside a Canvas whose transform maps layer space to comp space.
      double lt = t - l.StartTime;
      Rect b;
      var content = ContentElement(p, l, lt, raster, depth, out b);
      if (content == null) return null;

      foreach (var fx in l.Effects)
      {
        if (!fx.Enabled) continue;
        content = ApplyEffect(content, b, fx, lt);
      }

      Canvas.SetLeft(content, b.X);
      Canvas.SetTop(content, b.Y);
      var canvas = new Canvas
      {
        Children = { content },
        RenderTransform = new MatrixTransform(WorldMatrix(c, l, t)),
        Opacity = Math.Max(0, Math.Min(1, l.P("opacity").At1(lt) / 100.0))
      };
      return canvas;
    }

    public static bool AnySolo(Composition c)
    {
      foreach (var l in c.Layers) if (l.Solo) return true;
      return false;
    }

    // ==== Sub-pixel raster painter ====
    // Layer blend modes need pixel access. Rather than render and parse a bound-
    // sized bitmap (pixel-snapped by WPF, which kills sub-pixel precision), we
    // paint the current element list onto a full-comp 96-DPI bitmap: integer raster
    // dims, offset content so comp(0,0) is at 0,0. This is the same rasterizer that
    // produces final frames, so blended composites stay sub-pixel faithful.
    private static byte[] RasterizeElements(List<UIElement> elems, double w, double h,
      double raster, int pw, int ph)
    {
      // The elements are parented to a comp-sized clipped canvas for one render, then detached so
      // BuildComp can parent them again.
      var canvas = new Canvas { Width = w, Height = h, ClipToBounds = true };
      foreach (var e in elems) canvas.Children.Add(e);
      var px = RasterizeToBytes(canvas, w, h, pw, ph);
      canvas.Children.Clear();   // elements were being logically moved
      return px;
    }

    public static byte[] RasterizeToBytes(FrameworkElement el, double w, double h,
      int pw, int ph)
    {
      var bmp = Rasterize(el, w, h, pw, ph);
      var px = new byte[pw * ph * 4];
      bmp.CopyPixels(px, pw * 4, 0);
      return px;
    }

    public static RenderTargetBitmap Rasterize(FrameworkElement el, double w, double h,
      int pw, int ph)
    {
      // LayoutTransform scales comp units to the pixel size: a 1920-wide comp at pw 960 gives 0.5.
      // The border and transform are released after rendering so the same element can be reused.
      el.LayoutTransform = new ScaleTransform(pw / w, ph / h);
      var host = new Border { Child = el };
      host.Measure(new Size(pw, ph));
      host.Arrange(new Rect(0, 0, pw, ph));
      host.UpdateLayout();
      var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
      bmp.Render(host);
      host.Child = null;  // release for reuse
      el.LayoutTransform = null;
      return bmp;
    }

    // Composite `top` over `dst` (both premultipliable BGRA) in place, with blend mode.
    public static void BlendPixels(byte[] dst, byte[] top, BlendMode mode)
    {
      // Works on premultiplied BGRA, 0..255, in integers, so divisions truncate. Pixels with top
      // alpha 0 stay as they were. Screen with d 128 and s 128 gives 128+128-64 = 192; Normal is s
      // + d·(1−ta).
      for (int i = 0; i < dst.Length; i += 4)
      {
        int ta = top[i + 3];
        if (ta == 0) continue;
        int da = dst[i + 3];
        for (int c = 0; c < 3; c++)
        {
          int d = dst[i + c], s = top[i + c];
          int o;
          switch (mode)
          {
            case BlendMode.Add: o = d + s; break;
            case BlendMode.Screen: o = d + s - d * s / 255; break;
            case BlendMode.Multiply: o = (s * d + s * (255 - da) + d * (255 - ta)) / 255; break;
            default: o = s + d * (255 - ta) / 255; break;
          }
          dst[i + c] = (byte)(o > 255 ? 255 : (o < 0 ? 0 : o));
        }
        // Add sums the alphas, clamped at 255; other modes use the union da + ta − da·ta.
        int a = mode == BlendMode.Add ? da + ta : da + ta - da * ta / 255;
        dst[i + 3] = (byte)(a > 255 ? 255 : a);
      }
    }

    public static void Unpremultiply(byte[] px)
    {
      // Divides colour channels by alpha, skipping alpha 0 and 255: value 64 at alpha 128 becomes
      // 127.
      for (int i = 0; i < px.Length; i += 4)
      {
        int a = px[i + 3];
        if (a == 0 || a == 255) continue;
        for (int c = 0; c < 3; c++)
        {
          int v = px[i + c] * 255 / a;
          px[i + c] = (byte)(v > 255 ? 255 : v);
        }
      }
    }

    public static RenderTargetBitmap RenderFrame(Project p, Composition c, double t,
      int pw, int ph)
    {
      // Pixels per comp unit: 960 pixels for a 1920 comp gives 0.5.
      double raster = (double)pw / c.Width;
      var root = BuildComp(p, c, t, raster, 0);
      return Rasterize(root, c.Width, c.Height, pw, ph);
    }

    // Build the comp's visual tree (walks from the last layer, so the bottom-most layer renders first).
    public static Canvas BuildComp(Project p, Composition c, double t, double raster, int depth)
    {
      var root = new Canvas { Width = c.Width, Height = c.Height, ClipToBounds = true };
      if (!c.Transparent)
        root.Children.Add(new System.Windows.Shapes.Rectangle
          { Width = c.Width, Height = c.Height, Fill = Solid(c.Background) });

      bool solo = AnySolo(c);
      for (int i = c.Layers.Count - 1; i >= 0; i--)
      {
        var l = c.Layers[i];
        if (!l.Visible) continue;
        // When any layer is solo, only solo layers render.
        if (solo && !l.Solo) continue;
        if (!l.IsActive(t)) continue;
        if (l.Kind == LayerKind.Null) continue;

        double lt = t - l.StartTime;
        if (l.Kind == LayerKind.Blur)
        {
          // Comp-wide blur: applies to everything rendered so far (i.e. below).
          double r = l.P("blur").At1(lt) * Math.Max(0, Math.Min(1, l.P("opacity").At1(lt) / 100));
          if (r >= 0.05 && root.Children.Count > 0)
          {
            var box = new Canvas { Width = c.Width, Height = c.Height };
            var snapshot = new List<UIElement>();
            foreach (UIElement ch in root.Children) snapshot.Add(ch);
            root.Children.Clear();
            foreach (var ch in snapshot) box.Children.Add(ch);
            box.Effect = new BlurEffect { Radius = r, KernelType = KernelType.Gaussian,
                                          RenderingBias = RenderingBias.Quality };
            root.Children.Add(box);
          }
          continue;
        }
        var fe = BuildLayer(p, c, l, t, raster, depth);
        if (fe == null) continue;
        if (l.Blend == BlendMode.Normal)
        {
          root.Children.Add(fe);
          continue;
        }
        // Blend mode: composite by pixels. Render backdrop and top at identical
        // sub-pixel alignment (same element list, same position), blend in BGRA
        // space, then present as an aligned image - preserving anti-aliasing.
        int bpw = Math.Max(1, (int)Math.Round(c.Width * raster));
        int bph = Math.Max(1, (int)Math.Round(c.Height * raster));
        var underElems = new List<UIElement>();
        foreach (UIElement ch in root.Children) underElems.Add(ch);
        root.Children.Clear();
        var dstPix = RasterizeElements(underElems, c.Width, c.Height, raster, bpw, bph);
        var topPix = RasterizeElements(new List<UIElement> { fe }, c.Width, c.Height,
          raster, bpw, bph);
        BlendPixels(dstPix, topPix, l.Blend);
        var wb = BitmapSource.Create(bpw, bph, 96, 96, PixelFormats.Pbgra32, null,
          dstPix, bpw * 4);
        wb.Freeze();
        root.Children.Add(new System.Windows.Controls.Image
          { Source = wb, Width = c.Width, Height = c.Height, Stretch = Stretch.Fill });
      }
      return root;
    }
  }
}
