/*
 * Draws document pages and master pages into a WPF DrawingContext, and wraps that drawing for PNG
 * export and page-panel thumbnails. DrawPage and DrawMaster both funnel into Draw. Draw paints the
 * shadow and background, optionally clips, draws the master's items and then the page's own in
 * layer order, and finally overlays margins, columns, guides and bleed when screen options ask for
 * them. DrawItem recurses into groups and fetches text lines from the DocLayout passed in. Image
 * frames are positioned by ImageRect, which EffectivePpi reuses. RenderOpts switches between
 * on-screen annotation and the export preset.
 */
using System;
using System.Collections.Generic;

namespace Dratazo.Layout {
    /// <summary>
    /// Guides, FrameEdges and ShowBleed take effect only together with Screen, so a default
    /// instance draws the white background but no annotations and no clip.
    /// </summary>
    public class RenderOpts {
        public bool Screen;     // screen annotations: margins, columns, guides, bleed, shadow, missing-image marks
        public bool Guides = true, FrameEdges = true, ShowBleed = true, Background = true;
        public bool ClipToPage;
        public bool IncludeBleed;
        /// <summary>
        /// IncludeBleed stays false here; RenderPage sets it afterwards from its own argument.
        /// </summary>
        public static RenderOpts Export() {
            return new RenderOpts { Screen = false, Guides = false, FrameEdges = false, ShowBleed = false, ClipToPage = true };
        }
    }

    /// <summary>Deterministic 2D renderer: WPF DrawingContext for screen, bitmaps for PNG/preview.</summary>
    public static class Renderer {
        /// <summary>
        /// Frozen brushes and pens are immutable in WPF, so these statics can be shared across
        /// every draw call.
        /// </summary>
        static readonly System.Windows.Media.Brush PlaceholderFill = Frozen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 111, 168, 201)));
        static readonly System.Windows.Media.Pen PlaceholderPen = P(System.Windows.Media.Color.FromArgb(144, 111, 168, 201), 0.6, false);
        static readonly System.Windows.Media.Brush MissingFill = Frozen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, 208, 64, 48)));
        static readonly System.Windows.Media.Pen MissingPen = P(System.Windows.Media.Color.FromRgb(208, 64, 48), 1.0, false);
        static readonly System.Windows.Media.Brush Shadow = Frozen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(85, 0, 0, 0)));
        static readonly System.Windows.Media.Pen MarginPen = P(System.Windows.Media.Color.FromRgb(194, 94, 201), 0.6, false);
        static readonly System.Windows.Media.Pen ColumnPen = P(System.Windows.Media.Color.FromRgb(140, 122, 230), 0.5, false);
        static readonly System.Windows.Media.Pen GuidePen = P(System.Windows.Media.Color.FromRgb(46, 184, 214), 0.7, false);
        static readonly System.Windows.Media.Pen BleedPen = P(System.Windows.Media.Color.FromRgb(224, 75, 58), 0.6, false);
        static readonly System.Windows.Media.Pen EdgePen = P(System.Windows.Media.Color.FromRgb(168, 164, 152), 0.6, true);

        static System.Windows.Media.Brush Frozen(System.Windows.Media.SolidColorBrush b) { b.Freeze(); return b; }
        static System.Windows.Media.Pen P(System.Windows.Media.Color c, double w, bool dash) {
            System.Windows.Media.Pen p = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(c), w);
            // A 3-on, 3-off dash, measured in multiples of the pen width.
            if (dash) p.DashStyle = new System.Windows.Media.DashStyle(new double[] { 3, 3 }, 0);
            p.Freeze(); return p;
        }

        public static void DrawPage(System.Windows.Media.DrawingContext dc, DocLayout lay, int index, RenderOpts o) {
            LayDoc doc = lay.Doc;
            // index must be a valid regular-page index, since the list indexer throws otherwise.
            Page p = doc.Pages[index];
            bool right = doc.IsRightPage(index);
            Page mp = doc.MasterPageFor(index);
            Draw(dc, lay, p, mp, right, index, o);
        }

        public static void DrawMaster(System.Windows.Media.DrawingContext dc, DocLayout lay, Page masterPage, bool right, RenderOpts o) {
            // A master is drawn with page index -1, so master text frames are laid out through
            // OfMaster(s, -1), with page number 0 and no page obstacles.
            Draw(dc, lay, masterPage, null, right, -1, o);
        }

        static void Draw(System.Windows.Media.DrawingContext dc, DocLayout lay, Page page, Page master, bool right, int index, RenderOpts o) {
            LayDoc doc = lay.Doc;
            System.Windows.Rect pg = new System.Windows.Rect(0, 0, doc.PageW, doc.PageH);
            // Example: a 600x800 page with bleed 9 gives a full rectangle of (-9,-9,618,818).
            System.Windows.Rect full = pg; full.Inflate(doc.Bleed, doc.Bleed);
            // The shadow is offset by (3,4) and drawn first so the white page covers all but its
            // bottom-right edge.
            if (o.Screen) dc.DrawRectangle(Shadow, null, new System.Windows.Rect(3, 4, doc.PageW, doc.PageH));
            if (o.Background) dc.DrawRectangle(System.Windows.Media.Brushes.White, null, o.IncludeBleed ? full : pg);
            // The clip is popped again before the guides so that guides and bleed marks can extend
            // outside the page.
            if (o.ClipToPage) dc.PushClip(new System.Windows.Media.RectangleGeometry(o.IncludeBleed ? full : pg));
            // The master goes first so the page's own items stack on top of inherited ones.
            if (master != null) DrawItems(dc, lay, SortByLayer(doc, master.Items), index, o);
            DrawItems(dc, lay, SortByLayer(doc, page.Items), index, o);
            if (o.ClipToPage) dc.Pop();
            if (o.Screen && o.Guides) {
                System.Windows.Thickness m = doc.MarginsFor(right);
                // Math.Max keeps the margin box non-negative when the margins exceed the page
                // size.
                dc.DrawRectangle(null, MarginPen, new System.Windows.Rect(m.Left, m.Top, Math.Max(0, doc.PageW - m.Left - m.Right), Math.Max(0, doc.PageH - m.Top - m.Bottom)));
                List<double[]> cols = doc.ColumnsFor(right);
                // Each column is a [left, right] pair; only inner edges are drawn, because the
                // margin box already marks the outer two. Three columns therefore give four lines.
                for (int i = 0; i < cols.Count; i++) {
                    if (i > 0) dc.DrawLine(ColumnPen, new System.Windows.Point(cols[i][0], m.Top), new System.Windows.Point(cols[i][0], doc.PageH - m.Bottom));
                    if (i < cols.Count - 1) dc.DrawLine(ColumnPen, new System.Windows.Point(cols[i][1], m.Top), new System.Windows.Point(cols[i][1], doc.PageH - m.Bottom));
                }
                List<Page> owners = new List<Page> { page }; if (master != null) owners.Add(master);
                foreach (Page own in owners) {
                    // Guides run 12 units past the bleed at both ends.
                    foreach (double gx in own.GuidesX) dc.DrawLine(GuidePen, new System.Windows.Point(gx, -doc.Bleed - 12), new System.Windows.Point(gx, doc.PageH + doc.Bleed + 12));
                    foreach (double gy in own.GuidesY) dc.DrawLine(GuidePen, new System.Windows.Point(-doc.Bleed - 12, gy), new System.Windows.Point(doc.PageW + doc.Bleed + 12, gy));
                }
            }
            if (o.Screen && o.ShowBleed && doc.Bleed > 0) dc.DrawRectangle(null, BleedPen, full);
        }

        /// <summary>Back-to-front stacking: layer order first, then z within the page.</summary>
        public static List<Item> SortByLayer(LayDoc doc, List<Item> items) {
            List<KeyValuePair<int, Item>> keyed = new List<KeyValuePair<int, Item>>();
            // Key is layer index times 100000 plus list position, so layer 2, position 7 gives
            // 200007. Layer order wins and list order breaks ties, provided a list has fewer than
            // 100000 items; keys are unique, so the unstable sort does no harm.
            for (int i = 0; i < items.Count; i++) keyed.Add(new KeyValuePair<int, Item>(doc.LayerIndex(items[i].LayerId) * 100000 + i, items[i]));
            keyed.Sort((a, b) => a.Key.CompareTo(b.Key));
            List<Item> outList = new List<Item>();
            foreach (KeyValuePair<int, Item> kv in keyed) outList.Add(kv.Value);
            return outList;
        }

        static void DrawItems(System.Windows.Media.DrawingContext dc, DocLayout lay, List<Item> items, int pageIndex, RenderOpts o) {
            foreach (Item it in items) {
                if (it.Hidden) continue;
                Layer l = lay.Doc.FindLayer(it.LayerId);
                // An item whose layer cannot be found is still drawn.
                if (l != null && !l.Visible) continue;
                DrawItem(dc, lay, it, pageIndex, o);
            }
        }

        /// <summary>
        /// Returns null when the colour reference cannot be resolved; callers treat that as no
        /// fill.
        /// </summary>
        public static System.Windows.Media.Brush BrushFor(LayDoc doc, string cref) {
            System.Windows.Media.Color c;
            if (!doc.TryColor(cref, out c)) return null;
            return TextEngine.BrushOf(c);
        }
        static System.Windows.Media.Pen PenFor(LayDoc doc, Item it) {
            System.Windows.Media.Brush b = BrushFor(doc, it.Stroke);
            // No stroke is drawn when the stroke colour does not resolve or the width is zero or
            // less.
            if (b == null || it.StrokeWidth <= 0) return null;
            System.Windows.Media.Pen p = new System.Windows.Media.Pen(b, it.StrokeWidth);
            p.Freeze(); return p;
        }

        public static void DrawItem(System.Windows.Media.DrawingContext dc, DocLayout lay, Item it, int pageIndex, RenderOpts o) {
            LayDoc doc = lay.Doc;
            // Counts the transforms and opacities pushed so the loop at the end pops exactly that
            // many.
            int pushed = 0;
            // Rotation is about the item's centre, and angles within 0.001 degrees of zero push
            // nothing.
            if (Math.Abs(it.Rotation) > 0.001) { dc.PushTransform(new System.Windows.Media.RotateTransform(it.Rotation, it.X + it.W / 2, it.Y + it.H / 2)); pushed++; }
            // Negative opacity is clamped to 0.
            if (it.Opacity < 0.999) { dc.PushOpacity(Math.Max(0, it.Opacity)); pushed++; }
            System.Windows.Rect b = it.Bounds;
            System.Windows.Media.Brush fill = BrushFor(doc, it.Fill);
            System.Windows.Media.Pen pen = PenFor(doc, it);

            switch (it.Kind) {
                case ItemKind.Group:
                    // A group's own rotation and opacity are already pushed, so they apply to its
                    // children. Children are drawn in stored order, skipping only those marked
                    // Hidden; neither their layer order nor layer visibility is consulted.
                    foreach (Item c in it.Children) if (!c.Hidden) DrawItem(dc, lay, c, pageIndex, o);
                    break;
                case ItemKind.Rect:
                    dc.DrawRoundedRectangle(fill, pen, b, it.Corner, it.Corner); break;
                case ItemKind.Ellipse:
                    dc.DrawEllipse(fill, pen, it.Center, b.Width / 2, b.Height / 2); break;
                case ItemKind.Line:
                    if (pen != null) {
                        // LineUp draws the diagonal from bottom-left to top-right; otherwise it
                        // runs from top-left to bottom-right.
                        System.Windows.Point a = it.LineUp ? new System.Windows.Point(it.X, it.Y + it.H) : new System.Windows.Point(it.X, it.Y);
                        System.Windows.Point c2 = it.LineUp ? new System.Windows.Point(it.X + it.W, it.Y) : new System.Windows.Point(it.X + it.W, it.Y + it.H);
                        dc.DrawLine(pen, a, c2);
                    }
                    break;
                case ItemKind.Image:
                    DrawImageFrame(dc, doc, it, fill, pen, o); break;
                case ItemKind.Text: {
                    // A frame with neither fill nor stroke gets the dashed edge only on screen.
                    if (fill != null || pen != null) dc.DrawRoundedRectangle(fill, pen, b, it.Corner, it.Corner);
                    else if (o.Screen && o.FrameEdges) dc.DrawRectangle(null, EdgePen, b);
                    List<PlacedLine> pl = lay.LinesFor(it, pageIndex);
                    if (pl.Count > 0) {
                        // Placed line positions are frame-relative, so the frame origin is pushed
                        // as a translation.
                        dc.PushTransform(new System.Windows.Media.TranslateTransform(it.X, it.Y));
                        foreach (PlacedLine p in pl)
                            p.Line.Draw(dc, new System.Windows.Point(p.X, p.Y), System.Windows.Media.TextFormatting.InvertAxes.None);
                        dc.Pop();
                    }
                    break;
                }
            }
            for (int i = 0; i < pushed; i++) dc.Pop();
        }

        /// <summary>Where an image actually lands inside its frame for Fill/Fit/Center.</summary>
        public static System.Windows.Rect ImageRect(Item it, ImageAsset a) {
            System.Windows.Size nat = a.NaturalSize;
            // An unknown natural size falls back to stretching the image across the whole frame.
            if (nat.Width <= 0 || nat.Height <= 0) return it.Bounds;
            double sx = it.W / nat.Width, sy = it.H / nat.Height;
            // Fill uses the larger scale and overflows; Fit uses the smaller and letterboxes; any
            // other mode keeps natural size. Example: a 200x100 frame and a 400x400 image give sx
            // 0.5 and sy 0.25. Fill draws 200x200 starting 50 above the frame top, and Fit draws
            // 100x100 starting 50 in from the left.
            double s = it.Fit == FitMode.Fill ? Math.Max(sx, sy) : it.Fit == FitMode.Fit ? Math.Min(sx, sy) : 1;
            double w = nat.Width * s, h = nat.Height * s;
            return new System.Windows.Rect(it.X + (it.W - w) / 2, it.Y + (it.H - h) / 2, w, h);
        }

        /// <summary>Effective ppi of a placed image as drawn; 0 when undetermined.</summary>
        public static double EffectivePpi(Item it, ImageAsset a) {
            // Null, missing and zero-pixel assets all report 0.
            if (a == null || a.Missing || a.PixelW <= 0) return 0;
            System.Windows.Rect dr = ImageRect(it, a);
            // Also 0 when the drawn width collapses, which avoids dividing by zero.
            if (dr.Width <= 0) return 0;
            // Drawn width is in 96-per-inch units. For example, 1200 pixels drawn 288 units wide
            // gives 1200 / 3 = 400 ppi. Only width is used, which matches height because every
            // fit mode keeps the aspect.
            return a.PixelW / (dr.Width / 96.0);
        }

        static void DrawImageFrame(System.Windows.Media.DrawingContext dc, LayDoc doc, Item it, System.Windows.Media.Brush fill, System.Windows.Media.Pen pen, RenderOpts o) {
            System.Windows.Rect b = it.Bounds;
            // The same geometry serves for fill, image clip and stroke, so all three follow the
            // corner radius.
            System.Windows.Media.Geometry geo = it.Corner > 0 ? new System.Windows.Media.RectangleGeometry(b, it.Corner, it.Corner)
                                                              : new System.Windows.Media.RectangleGeometry(b);
            if (fill != null) dc.DrawGeometry(fill, null, geo);
            ImageAsset a = doc.GetImage(it.ImageId);
            if (a != null && !a.Missing) {
                // Clipping crops the overflow that Fill mode produces.
                dc.PushClip(geo);
                dc.DrawImage(a.Bitmap, ImageRect(it, a));
                dc.Pop();
            } else if (o.Screen && o.FrameEdges) {
                // An assigned id whose asset is absent or missing gets the missing styling; a
                // frame without an image id gets the placeholder styling.
                bool assigned = it.ImageId != null;
                dc.DrawGeometry(assigned ? MissingFill : PlaceholderFill, assigned ? MissingPen : PlaceholderPen, geo);
                System.Windows.Media.Pen cp = assigned ? MissingPen : PlaceholderPen;
                dc.DrawLine(cp, b.TopLeft, b.BottomRight); dc.DrawLine(cp, b.TopRight, b.BottomLeft);
                // The label is only drawn when the frame is larger than 60x24, so it has room.
                if (assigned && b.Width > 60 && b.Height > 24) {
                    System.Windows.Media.FormattedText ft = new System.Windows.Media.FormattedText("Missing image",
                        System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight,
                        TextEngine.Face("Segoe UI", true, false), 11, System.Windows.Media.Brushes.White);
                    // A pill 18 units tall with 6 units of padding on each side of the text,
                    // centred in the frame.
                    System.Windows.Rect tg = new System.Windows.Rect(b.X + b.Width / 2 - ft.Width / 2 - 6, b.Y + b.Height / 2 - 9, ft.Width + 12, 18);
                    dc.DrawRoundedRectangle(TextEngine.BrushOf(System.Windows.Media.Color.FromRgb(208, 64, 48)), null, tg, 3, 3);
                    dc.DrawText(ft, new System.Windows.Point(tg.X + 6, tg.Y + 2));
                }
            }
            // The stroke is drawn last so it sits over the image.
            if (pen != null) dc.DrawGeometry(null, pen, geo);
        }

        public static System.Windows.Media.Imaging.BitmapSource RenderPage(DocLayout lay, int index, double dpi, bool bleed) {
            LayDoc doc = lay.Doc;
            double pad = bleed ? doc.Bleed : 0;
            double scale = dpi / 96.0;
            // Example: a 600x800 page, bleed 9 and 300 dpi give scale 3.125 and a 1931x2556
            // bitmap. Math.Max keeps each side at least 1 pixel.
            int w = Math.Max(1, (int)Math.Round((doc.PageW + 2 * pad) * scale));
            int h = Math.Max(1, (int)Math.Round((doc.PageH + 2 * pad) * scale));
            System.Windows.Media.DrawingVisual dv = new System.Windows.Media.DrawingVisual();
            using (System.Windows.Media.DrawingContext dc = dv.RenderOpen()) {
                // Shifting by the bleed moves the bleed corner at (-pad,-pad) to the bitmap
                // origin.
                dc.PushTransform(new System.Windows.Media.TranslateTransform(pad, pad));
                RenderOpts o = RenderOpts.Export(); o.IncludeBleed = bleed;
                DrawPage(dc, lay, index, o);
                dc.Pop();
            }
            // Passing the same dpi lets WPF scale the 96-per-inch drawing up to the pixel size
            // computed above.
            System.Windows.Media.Imaging.RenderTargetBitmap bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }

        public static byte[] PngBytes(System.Windows.Media.Imaging.BitmapSource b) {
            System.Windows.Media.Imaging.PngBitmapEncoder enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(b));
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                // Encodes into memory so SavePng and other callers share the same bytes.
                enc.Save(ms); return ms.ToArray();
            }
        }
        public static void SavePng(System.Windows.Media.Imaging.BitmapSource b, string path) {
            System.IO.File.WriteAllBytes(path, PngBytes(b));
        }

        /// <summary>A frozen vector thumbnail of a page (for the pages panel).</summary>
        public static System.Windows.Media.DrawingImage Thumbnail(DocLayout lay, int index, Page masterPage, bool right) {
            // A negative index draws masterPage through DrawMaster; either way the export preset
            // omits guides and edges.
            System.Windows.Media.DrawingGroup g = new System.Windows.Media.DrawingGroup();
            using (System.Windows.Media.DrawingContext dc = g.Open()) {
                RenderOpts o = RenderOpts.Export();
                if (index >= 0) DrawPage(dc, lay, index, o); else DrawMaster(dc, lay, masterPage, right, o);
            }
            System.Windows.Media.DrawingImage img = new System.Windows.Media.DrawingImage(g);
            img.Freeze();
            return img;
        }
    }
}
