/*
 * Recovers a page's text and per-character boxes by interpreting its content-stream operators. Run
 * walks the operators, tracking the graphics state and text matrices, and recurses into Form
 * XObjects. Show turns each shown string into glyphs with boxes in PDF user space, using fonts
 * that GetFont builds once per extraction through BuildFont and ParseCMap. Extract then flips and
 * scales the boxes into top-left device-independent units, and Assemble joins the glyphs in
 * drawing order into one string with one rectangle per character. For rotated pages, Extract
 * rotates the boxes and keeps the unrotated copies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace Dratazo.PDF {
/// <summary>Reads the text of a page back out of its content stream, for on-screen selection and Copy.
/// Returns the string and a position for every character drawn.</summary>
public static class TextExtractor {
  /// <summary>
  /// Affine matrix [A B 0; C D 0; E F 1] in the PDF row-vector convention; T maps (x,y) to
  /// (x*A+y*C+E, x*B+y*D+F).
  /// </summary>
  struct M { public double A,B,C,D,E,F;
    public M(double a,double b,double c,double d,double e,double f){A=a;B=b;C=c;D=d;E=e;F=f;}
    /// <summary>
    /// The result applies x first, then y: with x a translation by 5 and y a scale by 2, E = 5*2 =
    /// 10, so the origin lands at (10,0).
    /// </summary>
    public static M Mul(M x,M y){return new M(x.A*y.A+x.B*y.C,x.A*y.B+x.B*y.D,
      x.C*y.A+x.D*y.C,x.C*y.B+x.D*y.D,x.E*y.A+x.F*y.C+y.E,x.E*y.B+x.F*y.D+y.F);}
    public Point T(double x,double y){return new Point(x*A+y*C+E,x*B+y*D+F);}
    public static readonly M I=new M(1,0,0,1,0,0);}

  /// <summary>
  /// Tc is character spacing, Tw word spacing, Th horizontal scale as a fraction, TL leading and Ts
  /// rise. Clone copies every field, and Ctm is a struct, so it is copied by value.
  /// </summary>
  class GState { public M Ctm=M.I; public TextFont Font; public double Size=12,Tc,Tw,Th=1,TL,Ts;
    public GState Clone(){return (GState)MemberwiseClone();}}
  /// <summary>
  /// H is the glyph's scaled line height, which Assemble uses as its unit for line and space
  /// thresholds; Space marks a drawn space character.
  /// </summary>
  class Glyph { public string S; public Rect Box; public double H; public bool Space; }

  /// <summary>
  /// Used by Show whenever no font has been selected, or the Tf lookup failed.
  /// </summary>
  static readonly TextFont Fallback=MakeFallback();
  static TextFont MakeFallback() {
    var t=new TextFont(); t.Standard14=true; t.BaseFont="Helvetica";
    t.Simple=new string[256];
    for(int i=0;i<256;i++) t.Simple[i]=FontEncodings.WinAnsi[i].ToString();
    return t; }

  // ------------------------------------------------------------------

  public static PageText Extract(PdfFile f, int pageIndex) {
    PdfPageInfo page=f.Pages[pageIndex];
    var glyphs=new List<Glyph>();
    var fonts=new Dictionary<object,TextFont>();
    byte[] content=f.PageContent(page);
    // The font cache lives only for this call and is shared with any nested form XObjects.
    Run(f, content, f.Dict(page.Resources), new GState(), glyphs, fonts, 0);

    // Map from PDF user space (y up, origin at crop box) into the viewer's display space: pts, top-left origin.
    double[] cb=page.CropBox;
    double W=cb[2]-cb[0], H=cb[3]-cb[1];
    foreach (var g in glyphs) {
      // Show stored each box's top-left as (minX,maxY), so after the y flip it becomes the display
      // top. With crop box [0 0 612 792], a top edge at y=700 maps to 92 pt.
      Point p1=Map(g.Box.TopLeft,cb,W,H,0);
      Point p2=Map(g.Box.BottomRight,cb,W,H,0);
      Rect r=new Rect(p1,p2);
      // Converts points to DIPs (96/72); the 92 pt above becomes about 122.67.
      g.Box=new Rect(r.X*96.0/72,r.Y*96.0/72,r.Width*96.0/72,r.Height*96.0/72);
      g.H*=96.0/72;
    }

    PageText pt=Assemble(glyphs);
    if (page.Rotate!=0) {
      // Store the un-rotated boxes too, for hit-testing (which works in the un-rotated frame).
      double dw=W*96.0/72, dh=H*96.0/72;
      // Clone before rotating, so Flat keeps the unrotated frame.
      pt.Flat=(Rect[])pt.Boxes.Clone();
      pt.Rotate=page.Rotate; pt.FlatW=dw; pt.FlatH=dh;
      // Empty rectangles are the placeholders for inserted newlines and stay empty.
      for (int i=0;i<pt.Boxes.Length;i++) { Rect r=pt.Boxes[i]; if (r.IsEmpty) continue;
        Point a=RotateDip(r.TopLeft,dw,dh,page.Rotate), b=RotateDip(r.BottomRight,dw,dh,page.Rotate);
        pt.Boxes[i]=new Rect(a,b); }
    }
    return pt;
  }

  // Rotate a point from the un-rotated DIP frame into the displayed frame.
  internal static Point RotateDip(Point p,double w,double h,int rot) {
    // For rot 90 with w=816 and h=1056, the point (10,20) becomes (1036,10): the displayed width
    // is the unrotated height. Angles other than 90, 180 and 270 leave the point unchanged.
    switch(rot){
      case 90:  return new Point(h-p.Y, p.X);
      case 180: return new Point(w-p.X, h-p.Y);
      case 270: return new Point(p.Y,   w-p.X);
      default:  return p; }
  }

  /// <summary>
  /// Extract always passes rot 0, so only the y flip relative to the crop box's top edge is used
  /// there.
  /// </summary>
  static Point Map(Point p, double[] cb, double W, double H, int rot) {
    double x=p.X-cb[0], y=cb[3]-p.Y;
    switch (rot) {
      case 90:  return new Point(H-y, x);
      case 180: return new Point(W-x, H-y);
      case 270: return new Point(y, W-x);
      default:  return new Point(x, y);
    }
  }

  // Order glyphs into reading order and join them.
  static PageText Assemble(List<Glyph> glyphs) {
    // sb and boxes grow in step: each appended character, including inserted spaces and newlines,
    // adds exactly one rectangle.
    var sb=new StringBuilder();
    var boxes=new List<Rect>();
    Glyph prev=null;
    foreach (var g in glyphs) {
      if (string.IsNullOrEmpty(g.S)) continue;
      if (prev!=null) {
        // Some renderers stamp each character twice at slightly different positions; emphasis,
        // not a real second letter. Only collapse when genuinely overlapping.
        if (g.S==prev.S && Math.Abs(g.Box.X-prev.Box.X)<g.H*0.08 && Math.Abs(g.Box.Y-prev.Box.Y)<g.H*0.08) continue;
        // lh is the smaller of the two heights, and at least 1.
        double lh=Math.Max(1, Math.Min(g.H, prev.H));
        double mid=g.Box.Y+g.Box.Height/2, pm=prev.Box.Y+prev.Box.Height/2;
        // With lh=16, a new line starts when the vertical centres differ by more than 8.8, or when
        // this glyph starts more than 40 left of the previous one.
        bool newLine = Math.Abs(mid-pm) > lh*0.55 || g.Box.Left < prev.Box.Left-lh*2.5;
        // A newline is appended at most once in a row and gets an empty box.
        if (newLine) { if (sb.Length>0 && sb[sb.Length-1]!='\n') { sb.Append('\n'); boxes.Add(Rect.Empty); } }
        else {
          double gap=g.Box.Left-prev.Box.Right;
          bool haveSpace=sb.Length>0 && (sb[sb.Length-1]==' '||sb[sb.Length-1]=='\n');
          // A genuine space shows as a gap between boxes; little or no gap means no space.
          if (gap > lh*0.16 && !haveSpace && !g.Space) {
            sb.Append(' '); boxes.Add(new Rect(prev.Box.Right,Math.Min(prev.Box.Top,g.Box.Top),gap,Math.Max(prev.Box.Height,g.Box.Height)));
          }
        }
      }
      // Drawn spaces that would double existing whitespace are dropped, as are leading spaces;
      // prev still advances so the next gap is measured from them.
      if (g.Space && sb.Length>0 && (sb[sb.Length-1]==' '||sb[sb.Length-1]=='\n')) { prev=g; continue; }
      if (g.Space && sb.Length==0) { prev=g; continue; }
      var parts=g.S; double pw=g.Box.Width/parts.Length;
      // Non-breaking space and tab become a plain space; other control characters are dropped
      // along with their box.
      for (int i=0;i<parts.Length;i++){ char c=parts[i]; if (c==(char)160||c=='\t') c=' '; if (c<' ') continue;
        sb.Append(c); boxes.Add(new Rect(g.Box.X+pw*i, g.Box.Y, pw, g.Box.Height)); }
      prev=g;
    }
    return new PageText { Text=sb.ToString(), Boxes=boxes.ToArray() };
  }

  // ------ content stream interpretation -------------------------------

  static void Run(PdfFile f, byte[] content, PdfDict res, GState gs, List<Glyph> glyphs,
                  Dictionary<object,TextFont> fonts, int depth) {
    // Nesting deeper than 8 form XObjects is ignored.
    if (depth>8 || content==null) return;
    var L=new PdfLexer(content, 0);
    var stack=new List<object>();
    var stateStack=new Stack<GState>();
    M tlm=M.I, tm=M.I;
    int guard=0;
    // Caps the number of objects read from one stream at four million.
    while (guard++<4000000) {
      L.SkipWhite();
      if (L.Pos>=L.End) break;
      object o;
      // A lexer error ends interpretation of this stream only; glyphs already found are kept.
      try { o=L.ReadObject(); } catch { break; }
      if (o==null) break;
      var op=o as PdfOp;
      // Only the last 64 operands are kept.
      if (op==null) { stack.Add(o); if (stack.Count>64) stack.RemoveAt(0); continue; }

      try {
        switch (op.Name) {
          // Only the graphics state is saved; tm and tlm are local to this Run. A Q with nothing
          // saved is ignored.
          case "q": stateStack.Push(gs.Clone()); break;
          case "Q": if (stateStack.Count>0) gs=stateStack.Pop(); break;
          case "cm":
            // The new matrix premultiplies the current CTM, so it acts in the current user space.
            if (stack.Count>=6) gs.Ctm=M.Mul(Mat(stack,stack.Count-6), gs.Ctm);
            break;
          case "BT": tm=tlm=M.I; break;
          case "Tf":
            // The size is set even when the name operand is missing. An unknown font gives null,
            // and Show falls back to Helvetica.
            if (stack.Count>=2) { var nm=stack[stack.Count-2] as PdfName; gs.Size=Num(stack[stack.Count-1]);
              gs.Font=(nm==null)?null:GetFont(f,res,nm.Value,fonts); }
            break;
          case "Tc": if (stack.Count>=1) gs.Tc=Num(stack[stack.Count-1]); break;
          case "Tw": if (stack.Count>=1) gs.Tw=Num(stack[stack.Count-1]); break;
          case "Tz": if (stack.Count>=1) gs.Th=Num(stack[stack.Count-1])/100.0; break;
          case "TL": if (stack.Count>=1) gs.TL=Num(stack[stack.Count-1]); break;
          case "Ts": if (stack.Count>=1) gs.Ts=Num(stack[stack.Count-1]); break;
          // Td translates the line matrix, and the text matrix restarts from it.
          case "Td": if (stack.Count>=2) { tlm=M.Mul(new M(1,0,0,1,Num(stack[stack.Count-2]),Num(stack[stack.Count-1])),tlm); tm=tlm; } break;
          // TD also sets the leading to minus ty, so later T* and ' moves repeat this step.
          case "TD": if (stack.Count>=2) { gs.TL=-Num(stack[stack.Count-1]);
              tlm=M.Mul(new M(1,0,0,1,Num(stack[stack.Count-2]),Num(stack[stack.Count-1])),tlm); tm=tlm; } break;
          case "Tm": if (stack.Count>=6) { tlm=Mat(stack,stack.Count-6); tm=tlm; } break;
          case "T*": tlm=M.Mul(new M(1,0,0,1,0,-gs.TL),tlm); tm=tlm; break;
          case "Tj":
            if (stack.Count>=1) Show(stack[stack.Count-1] as PdfString, gs, ref tm, glyphs);
            break;
          case "'":
            // The ' operator moves to the next line before showing.
            tlm=M.Mul(new M(1,0,0,1,0,-gs.TL),tlm); tm=tlm;
            if (stack.Count>=1) Show(stack[stack.Count-1] as PdfString, gs, ref tm, glyphs);
            break;
          case "\"":
            // The " operator sets word then character spacing before the move, so both apply to
            // this string.
            if (stack.Count>=3) { gs.Tw=Num(stack[stack.Count-3]); gs.Tc=Num(stack[stack.Count-2]);
              tlm=M.Mul(new M(1,0,0,1,0,-gs.TL),tlm); tm=tlm;
              Show(stack[stack.Count-1] as PdfString, gs, ref tm, glyphs); }
            break;
          case "TJ": {
            var arr=stack.Count>=1 ? stack[stack.Count-1] as PdfArray : null;
            if (arr==null) break;
            foreach (var e in arr) {
              if (e is PdfString) Show((PdfString)e, gs, ref tm, glyphs);
              else if (e is double) { double adj=-(double)e/1000.0*gs.Size*gs.Th;
                tm=M.Mul(new M(1,0,0,1,adj,0),tm); }
            }
            break; }
          case "Do": {
            // Only Form XObjects are followed; images and missing names are skipped.
            if (stack.Count<1 || !(stack[stack.Count-1] is PdfName) || res==null) break;
            var xo=f.Dict(res.Get("XObject"));
            var x=xo==null ? null : f.Resolve(xo.Get(((PdfName)stack[stack.Count-1]).Value)) as PdfStream;
            if (x==null || x.NameOf("Subtype")!="Form") break;
            var ngs=gs.Clone();
            var m=f.Array(x.Get("Matrix"));
            // The form matrix premultiplies a clone of the CTM, so the caller's state is
            // untouched.
            if (m!=null && m.Count>=6) ngs.Ctm=M.Mul(new M(Num(m[0]),Num(m[1]),Num(m[2]),Num(m[3]),Num(m[4]),Num(m[5])), gs.Ctm);
            PdfDict xres=f.Dict(x.Get("Resources")) ?? res;
            // The form uses its own resources, or the parent's if it has none, and shares glyphs
            // and the font cache.
            Run(f, f.DecodeStream(x), xres, ngs, glyphs, fonts, depth+1);
            break; }
          case "BI": {
            // Skip the inline image data: find ID, then the next whitespace-delimited EI.
            int i=FindKeyword(content, "ID", L.Pos);
            if (i<0) { L.Pos=L.End; break; }
            // i+3 skips "ID" and the single whitespace byte after it.
            int j=i+3;
            while (true) { j=PdfLexer.IndexOf(content,"EI",j,content.Length);
              if (j<0) { j=content.Length; break; }
              bool before=j>0 && PdfLexer.IsWhite(content[j-1]);
              // EI counts only when whitespace or the buffer's end surrounds it; a missing EI
              // skips to the end.
              bool after=j+2>=content.Length || PdfLexer.IsWhite(content[j+2]);
              if (before && after) break; j+=2; }
            L.Pos=Math.Min(content.Length, j+2);
            break; }
        }
      } catch (Exception) { }
      // Every operator consumes all pending operands, whether it used them or not.
      stack.Clear();
    }
  }

  /// <summary>
  /// The start and end of the buffer count as delimiters.
  /// </summary>
  static int FindKeyword(byte[] b, string w, int from) {
    int i=from;
    while (true) { i=PdfLexer.IndexOf(b,w,i,b.Length); if (i<0) return -1;
      bool before=i==0 || PdfLexer.IsWhite(b[i-1]);
      bool after=i+w.Length>=b.Length || PdfLexer.IsWhite(b[i+w.Length]);
      if (before && after) return i;
      i+=w.Length; }
  }

  /// <summary>
  /// Anything that is not a number, including null, reads as 0.
  /// </summary>
  static double Num(object o) { return o is double ? (double)o : 0; }

  /// <summary>
  /// Reads six consecutive operands starting at i.
  /// </summary>
  static M Mat(List<object> ops, int i) {
    return new M(Num(ops[i]),Num(ops[i+1]),Num(ops[i+2]),Num(ops[i+3]),Num(ops[i+4]),Num(ops[i+5]));
  }

  static void Show(PdfString s, GState gs, ref M tm, List<Glyph> glyphs) {
    // A null string, such as Tj with a non-string operand, draws nothing.
    if (s==null) return;
    var font=gs.Font ?? Fallback;
    foreach (var c in font.Split(s.Bytes)) {
      // w is the advance per unit of font size, in text space.
      double w=font.Width(c.Value)*font.Scale;
      // Word spacing applies only to the single-byte code 32.
      bool isSpace=(c.Length==1 && c.Value==32);
      // Rendering matrix: glyph space → text space → page.
      var trm=M.Mul(new M(gs.Size*gs.Th,0,0,gs.Size,0,gs.Ts), M.Mul(tm,gs.Ctm));
      string u=font.Unicode(c.Value);
      // No Unicode mapping for this code: in a simple font, use the code itself when it's printable ASCII.
      if (u==null && !font.Composite && c.Value>=32 && c.Value<127)
        u=((char)c.Value).ToString();
      if (u!=null) {
        // Glyph box: horizontal extent is the advance width, vertical is the font's own lines.
        double asc=font.Ascent, desc=font.Descent;
        // A minimum width keeps zero-advance glyphs selectable.
        double ww=Math.Max(w, 0.05);
        var p0=trm.T(0,desc); var p1=trm.T(ww,desc);
        var a=trm.T(0,asc); var b=trm.T(ww,asc);
        // All four corners are transformed, so rotated or skewed text still gets an axis-aligned
        // bounding box.
        double minX=Math.Min(Math.Min(p0.X,p1.X),Math.Min(a.X,b.X)), maxX=Math.Max(Math.Max(p0.X,p1.X),Math.Max(a.X,b.X));
        double minY=Math.Min(Math.Min(p0.Y,p1.Y),Math.Min(a.Y,b.Y)), maxY=Math.Max(Math.Max(p0.Y,p1.Y),Math.Max(a.Y,b.Y));
        var gl=new Glyph();
        gl.S=u; gl.Space=(u==" ");
        gl.Box=new Rect(new Point(minX,maxY), new Point(maxX,minY));
        // sly is the length of the transformed y unit. At size 12 with ascent 0.75 and descent
        // -0.25, H is 12.
        double sly=Math.Sqrt(trm.C*trm.C+trm.D*trm.D);
        gl.H=Math.Max(1, sly*(asc-desc));
        glyphs.Add(gl);
      }
      // Advance.
      double tx=(w*gs.Size+gs.Tc+(isSpace?gs.Tw:0))*gs.Th;
      tm=M.Mul(new M(1,0,0,1,tx,0), tm);
    }
  }

  // ------ fonts -------------------------------------------------------

  static TextFont GetFont(PdfFile f, PdfDict res, string name, Dictionary<object,TextFont> cache) {
    // Keys indirect fonts by object number and direct ones by name plus resources hash. Failures
    // are cached as null too.
    if (res==null) return null;
    var fonts=f.Dict(res.Get("Font")); if (fonts==null) return null;
    object fo=fonts.Get(name);
    // Cache by object number, not dictionary instance — resources are re-read whenever inheritance
    // rebuilds them.
    object key = (fo is PdfRef) ? (object)((PdfRef)fo).Num : (name+"@"+res.GetHashCode());
    TextFont ft;
    if (cache.TryGetValue(key, out ft)) return ft;
    var fd=f.Dict(fo);
    ft = fd==null ? null : BuildFont(f,fd);
    cache[key]=ft;
    return ft;
  }

  static TextFont BuildFont(PdfFile f, PdfDict fd) {
    var t=new TextFont();
    string sub=fd.NameOf("Subtype");
    t.BaseFont=fd.NameOf("BaseFont") ?? "";
    string bf=t.BaseFont;
    // Strips a six-letter subset prefix such as "ABCDEF+".
    int plus=bf.IndexOf('+'); if (plus==6) bf=bf.Substring(7);

    var desc=f.Dict(fd.Get("FontDescriptor"));

    if (sub=="Type0") {
      t.Composite=true;
      var desc0=f.Array(fd.Get("DescendantFonts"));
      var cid=desc0!=null && desc0.Count>0 ? f.Dict(desc0[0]) : null;
      if (cid!=null) {
        desc=f.Dict(cid.Get("FontDescriptor"));
        t.DefaultWidth=PdfFile.Num(f.Resolve(cid.Get("DW")),1000);
        var w=f.Array(cid.Get("W"));
        // W has two forms: "10 [500 600]" gives codes 10 and 11 their widths, and "20 30 400"
        // gives codes 20 to 30 the width 400.
        if (w!=null) for (int i=0;i<w.Count;) {
          int c1=PdfFile.Int(f.Resolve(w[i]));
          var n=i+1<w.Count ? f.Resolve(w[i+1]) : null;
          if (n is PdfArray) { var a=(PdfArray)n; for (int j=0;j<a.Count;j++) t.Widths[c1+j]=PdfFile.Num(f.Resolve(a[j]),t.DefaultWidth); i+=2; }
          else {
            // An incomplete triple ends the parse; a range fills at most 65536 codes.
            if (i+2>=w.Count) break; int c2=PdfFile.Int(n); double wd=PdfFile.Num(f.Resolve(w[i+2]),t.DefaultWidth);
            for (int c=c1;c<=c2 && c-c1<65536;c++) t.Widths[c]=wd; i+=3; }
        }
      }
      var es=f.Resolve(fd.Get("Encoding")) as PdfStream;
      // An embedded Encoding CMap supplies only codespace ranges. A named encoding leaves
      // CodeSpace empty, so the default is two bytes over the full range.
      if (es!=null) ParseCMap(f.DecodeStream(es), t, false);
      if (t.CodeSpace.Count==0) t.CodeSpace.Add(new int[]{2,0,65535});
    } else {
      t.Simple=new string[256];
      var baseEnc=FontEncodings.WinAnsi;
      var encObj=f.Resolve(fd.Get("Encoding"));
      var encD=encObj as PdfDict;
      // The base encoding comes from a name, or from a dictionary's BaseEncoding.
      string be=encObj is PdfName ? ((PdfName)encObj).Value : encD!=null ? encD.NameOf("BaseEncoding") : null;
      bool symbolic = bf.StartsWith("Symbol") || bf.StartsWith("ZapfDingbats");
      if (be=="MacRomanEncoding") baseEnc=FontEncodings.MacRoman;
      else if (be=="StandardEncoding" || (be==null && sub=="Type1" && !symbolic)) baseEnc=FontEncodings.Standard;
      // From code 32 up, a base entry that is a control character counts as unmapped.
      for (int i=0;i<256;i++) t.Simple[i]=(baseEnc[i]<' ' && i>=32) ? null : baseEnc[i].ToString();
      if (encD!=null) {
        var diff=f.Array(encD.Get("Differences"));
        if (diff!=null) { int code=0;
          foreach (var e in diff) { var v=f.Resolve(e);
            if (v is double) code=(int)(double)v;
            else if (v is PdfName) { if (code>=0 && code<256) { string u=FontEncodings.GlyphToUnicode(((PdfName)v).Value); t.Simple[code]=u; } code++; } }
        }
      }
      // Widths; without them the font is treated as one of the standard 14
      var widths=f.Array(fd.Get("Widths"));
      int first=PdfFile.Int(f.Resolve(fd.Get("FirstChar")));
      // The width for code first+i comes from Widths[i]; when Widths is absent the font is flagged
      // Standard14.
      if (widths!=null) for (int i=0;i<widths.Count;i++) t.Widths[first+i]=PdfFile.Num(f.Resolve(widths[i]),0);
      else t.Standard14=true;
      if (desc!=null && desc.Get("MissingWidth") is double) t.DefaultWidth=(double)desc.Get("MissingWidth");
      else if (widths==null) t.DefaultWidth=556;
      if (sub=="Type3") {
        var m=f.Array(fd.Get("FontMatrix"));
        // FontMatrix[0] sets the Type3 glyph scale.
        if (m!=null && m.Count>=4) t.Scale=PdfFile.Num(f.Resolve(m[0]),0.001);
        // Rough box for Type3; only used for selection outlines.
        t.Ascent=0.8; t.Descent=-0.2;
      }
    }
    // Descriptor metrics are read only for the 0.001 scale, and only values in plausible ranges
    // replace the font's defaults.
    if (desc!=null && t.Scale==0.001) {
      double asc=PdfFile.Num(f.Resolve(desc.Get("Ascent")),750)/1000.0;
      double des=PdfFile.Num(f.Resolve(desc.Get("Descent")),-220)/1000.0;
      if (asc>0.4 && asc<1.3) t.Ascent=asc;
      if (des<0 && des>-0.5) t.Descent=des;
    }

    var tu=f.Resolve(fd.Get("ToUnicode")) as PdfStream;
    // A bad ToUnicode stream leaves the font without a Unicode map.
    if (tu!=null) { try { ParseCMap(f.DecodeStream(tu), t, true); } catch { } }
    return t;
  }

  /// <summary>Parse the parts of a CMap we need: the codespace ranges and the bfchar/bfrange table.</summary>
  static void ParseCMap(byte[] data, TextFont t, bool toUnicode) {
    var L=new PdfLexer(data,0);
    var stack=new List<object>();
    var map=toUnicode ? new Dictionary<int,string>() : null;
    // A codespace already set, for example by the Encoding CMap, is not replaced by the ToUnicode
    // one.
    bool haveCs=t.CodeSpace.Count>0;
    int n=0;
    while (!L.AtEnd && n++<1000000) {
      object o=L.ReadObject(); if (o==null) break;
      var op=o as PdfOp;
      if (op==null) { stack.Add(o); continue; }
      switch (op.Name) {
        case "endcodespacerange":
          if (!haveCs) for (int i=0;i+1<stack.Count;i+=2) {
            var a=stack[i] as PdfString; var b=stack[i+1] as PdfString;
            // Each range is stored as {byte length, low, high}.
            if (a!=null && b!=null) t.CodeSpace.Add(new int[]{a.Bytes.Length, BytesInt(a.Bytes), BytesInt(b.Bytes)}); }
          break;
        case "endbfchar":
          if (map!=null) for (int i=0;i+1<stack.Count;i+=2) {
            var s=stack[i] as PdfString; if (s==null) continue;
            string u=Dst(stack[i+1]); if (u!=null) map[BytesInt(s.Bytes)]=u; }
          break;
        case "endbfrange":
          if (map!=null) for (int i=0;i+2<stack.Count;i+=3) {
            var s0=stack[i] as PdfString; var s1=stack[i+1] as PdfString;
            if (s0==null || s1==null) continue;
            int a=BytesInt(s0.Bytes), b=BytesInt(s1.Bytes);
            // Reversed ranges and ranges of more than 65536 codes are skipped.
            if (b-a>65535 || b<a) continue;
            var arr=stack[i+2] as PdfArray;
            if (arr!=null) { for (int k=0;k<arr.Count && a+k<=b;k++) { string u=Dst(arr[k]); if (u!=null) map[a+k]=u; } }
            else { var u0=stack[i+2] as PdfString; if (u0!=null && u0.Bytes.Length>=2) {
              // A string destination increments its last UTF-16 unit: <20> <22> <0041> maps 0x20
              // to A, 0x21 to B and 0x22 to C.
              string u=Dst(u0); if (u!=null && u.Length>0) for (int k=a;k<=b;k++) { int last=u[u.Length-1]+(k-a);
                map[k]=u.Substring(0,u.Length-1)+(char)last; } } }
          }
          break;
      }
      // Operands are discarded after every section keyword, def and usecmap, so stray operands
      // never mix into a table.
      if (op.Name.StartsWith("begin") || op.Name.StartsWith("end") || op.Name=="def" || op.Name=="usecmap") stack.Clear();
    }
    // An empty map leaves any earlier ToUnicode value in place.
    if (map!=null && map.Count>0) t.ToUnicode=map;
  }

  /// <summary>
  /// Names resolve through the glyph list, and one byte becomes one character. Longer strings read
  /// as big-endian UTF-16, dropping an odd trailing byte.
  /// </summary>
  static string Dst(object o) {
    var s=o as PdfString;
    if (s==null) { var nm=o as PdfName; return nm!=null ? FontEncodings.GlyphToUnicode(nm.Value) : null; }
    var b=s.Bytes;
    if (b.Length==1) return ((char)b[0]).ToString();
    var sb=new StringBuilder();
    for (int i=0;i+1<b.Length;i+=2) sb.Append((char)((b[i]<<8)|b[i+1]));
    return sb.ToString();
  }

  /// <summary>
  /// Big-endian and limited to the first four bytes: &lt;01 02&gt; gives 258.
  /// </summary>
  static int BytesInt(byte[] b) {
    int v=0;
    for (int i=0;i<b.Length && i<4;i++) v=(v<<8)|b[i];
    return v;
  }
}
}
