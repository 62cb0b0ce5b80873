/*
 * Builds a new PDF object graph inside the public PdfWriter W. The constructor reserves the number
 * for the Pages node. Each Add*Page method writes its page's objects and appends a reference to
 * _kids. Pages copied from a PdfFile are deep-copied with object renumbering remembered per source
 * file, so objects shared between pages are written once. Finish must come after all pages are
 * added: it fills the reserved Pages node, resolves Outline page indexes against _kids, adds the
 * catalog and info dictionaries, and serializes everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Dratazo.PDF {
    /// <summary>Assembles a new PDF from scratch or from copied pages of existing documents.</summary>
    public class PdfBuilder {
        public readonly PdfWriter W=new PdfWriter();
        readonly int _pagesNum;
        readonly PdfArray _kids=new PdfArray();
        /// <summary>
        /// Per source file, maps source object numbers to the output numbers already given to their
        /// copies.
        /// </summary>
        readonly Dictionary<PdfFile,Dictionary<int,int>> _maps=new Dictionary<PdfFile,Dictionary<int,int>>();
        /// <summary>
        /// Zero means the font is not created yet. Writer numbers start at 1, so zero never names a
        /// real object.
        /// </summary>
        int _fontNum,_boldNum;
        public string Title="";
        /// <summary>Each outline item names a page index (0-based) in this output.</summary>
        public readonly List<KeyValuePair<string,int>> Outline=new List<KeyValuePair<string,int>>();
        public PdfBuilder() {_pagesNum=W.Reserve();}
        public int PageCount { get { return _kids.Count; } }
        /// <summary>
        /// Every page points at the Pages number reserved in the constructor, which Finish fills in
        /// later. The returned object number is not used by the callers here.
        /// </summary>
        int AddPageDict(PdfDict page) {
            page["Type"]=PdfWriter.N("Page");
            page["Parent"]=W.Ref(_pagesNum);
            int num=W.Add(page);
            _kids.Add(W.Ref(num));
            return num;
        }
        static PdfArray Box(double w,double h) { return PdfArray.Of((double)0,(double)0,w,h); }
        /// <summary>A page with no content, e.g. to vary paper size inside the document.</summary>
        public void AddBlankPage(double wPt,double hPt) {
            var stream=new PdfStream{Data=new byte[0]};
            var page=new PdfDict();
            page["MediaBox"]=Box(wPt,hPt);
            page["Resources"]=new PdfDict();
            page["Contents"]=W.Ref(W.Add(stream));
            AddPageDict(page);
        }
        /// <summary>Adds an image (scanner capture, photo) as a JPEG-compressed page of wPt x hPt points.</summary>
        public void AddImagePage(BitmapSource bmp,double wPt,double hPt,int jpegQuality) {
            var src=bmp;
            // Formats outside these four BGR variants are converted to Bgr32 before JPEG encoding.
            // Width and Height below use the original bitmap, which has the same pixel size.
            if(src.Format!=PixelFormats.Bgr24 && src.Format!=PixelFormats.Bgr32 && src.Format!=PixelFormats.Pbgra32 && src.Format!=PixelFormats.Bgra32)
                src=new FormatConvertedBitmap(src,PixelFormats.Bgr32,null,0);
            var enc=new JpegBitmapEncoder{QualityLevel=jpegQuality};
            enc.Frames.Add(BitmapFrame.Create(src));
            byte[] jpeg; using(var ms=new MemoryStream()){enc.Save(ms);jpeg=ms.ToArray();}
            var img=new PdfStream{Data=jpeg};
            img["Type"]=PdfWriter.N("XObject");
            img["Subtype"]=PdfWriter.N("Image");
            img["Width"]=(double)bmp.PixelWidth;
            img["Height"]=(double)bmp.PixelHeight;
            img["ColorSpace"]=PdfWriter.N("DeviceRGB");
            img["BitsPerComponent"]=(double)8;
            img["Filter"]=PdfWriter.N("DCTDecode");
            int imgNum=W.Add(img);
            // The cm matrix scales the image's unit square to wPt×hPt, so the image fills the
            // whole page. q/Q keeps that transform local, and /Im0 must match the key in the
            // XObject dictionary below.
            string content="q "+PdfWriter.Num(wPt)+" 0 0 "+PdfWriter.Num(hPt)+" 0 0 cm /Im0 Do Q\n";
            var cs=new PdfStream{Data=PdfFilters.Deflate(Encoding.ASCII.GetBytes(content))};
            cs["Filter"]=PdfWriter.N("FlateDecode");
            var xobj=new PdfDict();xobj["Im0"]=W.Ref(imgNum);
            var res=new PdfDict();res["XObject"]=xobj;
            res["ProcSet"]=PdfArray.Of(PdfWriter.N("PDF"),PdfWriter.N("ImageC"));
            var page=new PdfDict();
            page["MediaBox"]=Box(wPt,hPt);
            page["Resources"]=res;
            page["Contents"]=W.Ref(W.Add(cs));
            AddPageDict(page);
        }
        public void AddCopiedPage(PdfFile src,int index,int extraRotation) {
            var info=src.Pages[index];
            Dictionary<int,int> map;
            if(!_maps.TryGetValue(src,out map)){map=new Dictionary<int,int>();_maps[src]=map;}
            var page=new PdfDict();
            foreach(var kv in info.Dict) switch(kv.Key){
                // Type and Parent are set by AddPageDict, and MediaBox, CropBox, Rotate and
                // Resources are rebuilt below. The other listed keys are dropped rather than
                // copied.
                case "Type":case "Parent":case "Annots":case "B":case "StructParents":case "Thumb":case "Resources":case "MediaBox":case "CropBox":case "Rotate":case "PieceInfo":case "Metadata":case "Tabs": break;
                default: page[kv.Key]=Copy(src,map,kv.Value,0);break;
            }
            page["MediaBox"]=PdfArray.Of(info.MediaBox[0],info.MediaBox[1],info.MediaBox[2],info.MediaBox[3]);
            if(info.CropBox!=info.MediaBox) page["CropBox"]=PdfArray.Of(info.CropBox[0],info.CropBox[1],info.CropBox[2],info.CropBox[3]);
            // The double modulo normalizes negative sums: Rotate 90 with extraRotation -180 gives
            // -90, then 270. The key is omitted when the result is 0.
            int rot=((info.Rotate+extraRotation)%360+360)%360;
            if(rot!=0)page["Rotate"]=(double)rot;
            // A page without resources gets an empty dictionary.
            page["Resources"]=info.Resources!=null? Copy(src,map,info.Resources,0) : (object)new PdfDict();
            AddPageDict(page);
        }
        object Copy(PdfFile src,Dictionary<int,int> map,object o,int depth) {
            // Nesting deeper than 200 levels is cut off and becomes null, which bounds the
            // recursion.
            if(depth>200) return PdfNull.Value;
            var r=o as PdfRef;
            if(r!=null){
                int mapped;
                if(map.TryGetValue(r.Num,out mapped)) return W.Ref(mapped);
                object target=src.GetObject(r.Num);
                var d=target as PdfDict;
                // References to Page, Pages or Catalog dictionaries become null, so copying a
                // resource does not pull in the source document's page tree.
                if(d!=null && (d.NameOf("Type")=="Page" || d.NameOf("Type")=="Pages" || d.NameOf("Type")=="Catalog")) return PdfNull.Value;
                // The output number is recorded before the target is copied. A cycle that leads
                // back to this object then resolves through the map instead of recursing again.
                mapped=W.Reserve();map[r.Num]=mapped;
                W.Set(mapped,CopyDirect(src,map,target,depth+1));
                return W.Ref(mapped);
            }
            return CopyDirect(src,map,o,depth+1);
        }
        object CopyDirect(PdfFile src,Dictionary<int,int> map,object o,int depth) {
            var st=o as PdfStream;
            if(st!=null){
                var ns=new PdfStream{Data=st.Data};
                // Length is dropped because PdfWriter.ToBytes sets it from the data when writing.
                foreach(var kv in st) if(kv.Key!="Length") ns[kv.Key]=Copy(src,map,kv.Value,depth);
                return ns;
            }
            var d=o as PdfDict;
            // Parent and P keys are omitted from copied dictionaries. Their values are never
            // traversed.
            if(d!=null){var nd=new PdfDict();foreach(var kv in d)if(kv.Key!="Parent" && kv.Key!="P")nd[kv.Key]=Copy(src,map,kv.Value,depth);return nd;}
            var ar=o as PdfArray;
            if(ar!=null){var na=new PdfArray();foreach(var v in ar)na.Add(Copy(src,map,v,depth));return na;}
            return o;
        }
        /// <summary>
        /// Creates one standard Type1 Helvetica font dictionary on first use and returns the same
        /// object number afterwards, so all pages share it.
        /// </summary>
        public int HelveticaFont() {
            if(_fontNum==0){
                var d=new PdfDict();
                d["Type"]=PdfWriter.N("Font");d["Subtype"]=PdfWriter.N("Type1");d["BaseFont"]=PdfWriter.N("Helvetica");
                d["Encoding"]=PdfWriter.N("WinAnsiEncoding");
                _fontNum=W.Add(d);
            }
            return _fontNum;
        }
        public int HelveticaBold() {
            if(_boldNum==0){
                var d=new PdfDict();
                d["Type"]=PdfWriter.N("Font");d["Subtype"]=PdfWriter.N("Type1");d["BaseFont"]=PdfWriter.N("Helvetica-Bold");
                d["Encoding"]=PdfWriter.N("WinAnsiEncoding");
                _boldNum=W.Add(d);
            }
            return _boldNum;
        }
        /// <summary>Adds a simple text page; the content stream may use the fonts /F1 and /F2 and the image /Im1.</summary>
        public void AddContentPage(double wPt,double hPt,string content,BitmapSource image=null) {
            var resources=new PdfDict();
            // F1 and F2 are always put in the resources, so both font objects get created even if
            // the content uses neither.
            var fonts=new PdfDict();fonts["F1"]=W.Ref(HelveticaFont());fonts["F2"]=W.Ref(HelveticaBold());
            resources["Font"]=fonts;
            if(image!=null){
                // The image is stored as raw RGB, 3 bytes per pixel with no row padding,
                // compressed with Deflate.
                var src=new FormatConvertedBitmap(image,PixelFormats.Rgb24,null,0);
                int stride=src.PixelWidth*3;var pix=new byte[stride*src.PixelHeight];src.CopyPixels(pix,stride,0);
                var img=new PdfStream{Data=PdfFilters.Deflate(pix)};
                img["Type"]=PdfWriter.N("XObject");img["Subtype"]=PdfWriter.N("Image");
                img["Width"]=(double)src.PixelWidth;img["Height"]=(double)src.PixelHeight;
                img["ColorSpace"]=PdfWriter.N("DeviceRGB");img["BitsPerComponent"]=(double)8;
                img["Filter"]=PdfWriter.N("FlateDecode");
                var xo=new PdfDict();xo["Im1"]=W.Ref(W.Add(img));
                resources["XObject"]=xo;
            }
            // The content is written as Latin-1 bytes, so any text shown in it should already be
            // passed through Escape.
            var cs=new PdfStream{Data=PdfFilters.Deflate(PdfString.Latin1(content))};
            cs["Filter"]=PdfWriter.N("FlateDecode");
            var page=new PdfDict();
            page["MediaBox"]=Box(wPt,hPt);page["Resources"]=resources;
            page["Contents"]=W.Ref(W.Add(cs));
            AddPageDict(page);
        }
        /// <summary>
        /// Prepares text for a PDF literal string in WinAnsi encoding. Parentheses and backslashes
        /// get a backslash, and characters that ToWinAnsi rejects (negative result) become '?'.
        /// Example: "a(b" becomes "a\(b".
        /// </summary>
        public static string Escape(string s) {
            var sb=new StringBuilder();
            foreach(char c0 in s){
                char c=c0;int b=FontEncodings.ToWinAnsi(c);
                if(c=='('||c==')'||c=='\\') sb.Append('\\').Append(c);
                else if(b>=0) sb.Append((char)b);
                else sb.Append('?');
            }
            return sb.ToString();
        }
        public byte[] Finish() {
            var pagesDict=new PdfDict();
            pagesDict["Type"]=PdfWriter.N("Pages");pagesDict["Kids"]=_kids;pagesDict["Count"]=(double)_kids.Count;
            W.Set(_pagesNum,pagesDict);
            var cat=new PdfDict();cat["Type"]=PdfWriter.N("Catalog");cat["Pages"]=W.Ref(_pagesNum);
            int outlineNum=0;
            List<int> items=null;
            if(Outline.Count>0){
                outlineNum=W.Reserve();
                // Every item number is reserved before any item is written, so each item can refer
                // to its neighbours and its parent.
                items=new List<int>();foreach(var o in Outline) items.Add(W.Reserve());
                for(int i=0;i<items.Count;i++){
                    var item=new PdfDict();
                    item["Title"]=PdfString.FromText(Outline[i].Key);
                    item["Parent"]=W.Ref(outlineNum);
                    // Out-of-range page indexes are clamped. With 5 pages, 7 becomes 4 and -1
                    // becomes 0.
                    int page=Math.Max(0,Math.Min(_kids.Count-1,Outline[i].Value));
                    item["Dest"]=PdfArray.Of(_kids[page],PdfWriter.N("Fit"));
                    if(i>0)item["Prev"]=W.Ref(items[i-1]);
                    if(i+1<items.Count)item["Next"]=W.Ref(items[i+1]);
                    W.Set(items[i],item);
                }
                var root=new PdfDict();
                root["Type"]=PdfWriter.N("Outlines");root["First"]=W.Ref(items[0]);root["Last"]=W.Ref(items[items.Count-1]);
                // All items are top level, so Count equals the number of items.
                root["Count"]=(double)items.Count;
                W.Set(outlineNum,root);
                // PageMode UseOutlines asks viewers to open with the outline panel shown.
                cat["Outlines"]=W.Ref(outlineNum);cat["PageMode"]=PdfWriter.N("UseOutlines");
            }
            int catNum=W.Add(cat);
            var info=new PdfDict();
            info["Producer"]=PdfString.FromText("Dratazo PDF");
            if(!string.IsNullOrEmpty(Title))info["Title"]=PdfString.FromText(Title);
            // PDF date string, written in local time without a time zone offset.
            info["CreationDate"]=new PdfString("D:"+DateTime.Now.ToString("yyyyMMddHHmmss",System.Globalization.CultureInfo.InvariantCulture));
            int infoNum=W.Add(info);
            return W.ToBytes(catNum,infoNum);
        }
    }
}
