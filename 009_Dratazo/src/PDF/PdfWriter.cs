/*
 * Holds the objects of a PDF being written, where object number n is list slot n-1. Reserve hands
 * out a number before the content is known, and Set fills it later. ToBytes writes the header and
 * each object with its byte offset recorded. It then writes a classic cross-reference table, a
 * trailer pointing at the given root and info objects, and the startxref offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace Dratazo.PDF {
    /// <summary>Serializes objects back into a PDF file with a fresh cross-reference table.</summary>
    public class PdfWriter {
        readonly List<object> _objs = new List<object>();
        public int Reserve() { _objs.Add(null); return _objs.Count; }
        public void Set(int num,object o) { _objs[num-1]=o; }
        public int Add(object o) { _objs.Add(o); return _objs.Count; }
        /// <summary>
        /// Generation is always 0, since every object is written fresh.
        /// </summary>
        public PdfRef Ref(int num) { return new PdfRef(num,0); }
        public int Count { get { return _objs.Count; } }
        public byte[] ToBytes(int rootNum,int infoNum) {
            var ms=new MemoryStream();
            WriteAscii(ms,"%PDF-1.7\n");
            ms.Write(new byte[]{0x25,0xE2,0xE3,0xCF,0xD3,0x0A},0,6);
            // Indexed by object number. Slot 0 stays unused, matching the free entry 0 in the
            // table.
            long[] offsets=new long[_objs.Count+1];
            for(int i=0;i<_objs.Count;i++){
                offsets[i+1]=ms.Position;
                WriteAscii(ms,(i+1)+" 0 obj\n");
                // A reserved number that was never Set is written as null.
                object o=_objs[i]??PdfNull.Value;
                var st=o as PdfStream;
                if(st!=null){
                    // Length is written into the stream's own dictionary from its data size,
                    // replacing any earlier value.
                    st["Length"]=(double)st.Data.Length;
                    WriteObj(ms,st,true);
                    WriteAscii(ms,"\nstream\n");
                    ms.Write(st.Data,0,st.Data.Length);
                    WriteAscii(ms,"\nendstream");
                } else WriteObj(ms,o,false);
                WriteAscii(ms,"\nendobj\n");
            }
            long xref=ms.Position;
            var sb=new StringBuilder();
            sb.Append("xref\n0 ").Append(_objs.Count+1).Append("\n0000000000 65535 f \n");
            // Ten-digit offsets make each entry exactly 20 bytes, as the fixed-width table format
            // needs.
            for(int i=1;i<=_objs.Count;i++) sb.Append(offsets[i].ToString("D10")).Append(" 00000 n \n");
            WriteAscii(ms,sb.ToString());
            var trailer=new PdfDict();
            trailer["Size"]=(double)(_objs.Count+1);
            trailer["Root"]=Ref(rootNum);
            if(infoNum>0)trailer["Info"]=Ref(infoNum);
            // A new random GUID is made on each call and used for both ID entries, so two
            // serializations of the same objects differ.
            var id=Guid.NewGuid().ToByteArray();
            var idStr=new PdfString(id);idStr.Hex=true;
            trailer["ID"]=PdfArray.Of(idStr,idStr);
            WriteAscii(ms,"trailer\n");
            WriteObj(ms,trailer,false);
            // startxref gives the byte offset of the xref keyword recorded above.
            WriteAscii(ms,"\nstartxref\n"+xref+"\n%%EOF\n");
            return ms.ToArray();
        }
        static void WriteAscii(Stream s,string t) {
            var b=Encoding.ASCII.GetBytes(t);
            s.Write(b,0,b.Length);
        }
        /// <summary>
        /// NaN and infinities become 0. Values within 1e-9 of an integer below 2e9 are written as
        /// integers, so 612.0000000001 gives "612". Others get up to five decimals: 0.123456 gives
        /// "0.12346". A tiny negative such as -0.000001 formats as "-0", which is replaced by "0".
        /// </summary>
        public static string Num(double d) {
            if(double.IsNaN(d)||double.IsInfinity(d))d=0;
            if(Math.Abs(d-Math.Round(d))<1e-9 && Math.Abs(d)<2e9)return ((long)Math.Round(d)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string s=d.ToString("0.#####",System.Globalization.CultureInfo.InvariantCulture);
            return s=="-0"?"0":s;
        }
        public static void WriteObj(Stream s,object o,bool streamDict) {
            if(o==null || o is PdfNull){WriteAscii(s,"null");return;}
            if(o is bool){WriteAscii(s,(bool)o?"true":"false");return;}
            if(o is double){WriteAscii(s,Num((double)o));return;}
            if(o is int){WriteAscii(s,o.ToString());return;}
            var n=o as PdfName; if(n!=null){WriteAscii(s,NameText(n.Value));return;}
            var r=o as PdfRef; if(r!=null){WriteAscii(s,r.Num+" "+r.Gen+" R");return;}
            var ps=o as PdfString; if(ps!=null){WriteString(s,ps);return;}
            var ar=o as PdfArray;
            if(ar!=null){WriteAscii(s,"[");for(int i=0;i<ar.Count;i++){if(i>0)WriteAscii(s," ");WriteObj(s,ar[i],false);}WriteAscii(s,"]");return;}
            var d=o as PdfDict;
            if(d!=null){
                WriteAscii(s,"<<");
                // No separator is needed between entries because every key starts with '/'.
                foreach(var kv in d){WriteAscii(s,NameText(kv.Key));WriteAscii(s," ");WriteObj(s,kv.Value,false);}
                WriteAscii(s,">>");return;
            }
            // Operators are written as their bare name.
            var op=o as PdfOp;if(op!=null){WriteAscii(s,op.Name);return;}
            WriteAscii(s,"null");
        }
        static string NameText(string v) {
            var sb=new StringBuilder("/");
            foreach(char c in v){
                // Characters outside '!'..'~', '#' itself and delimiters are written as #XX using
                // the low byte. Example: "A B" gives "/A#20B".
                if(c<'!'||c>'~'||c=='#'||PdfLexer.IsDelim(c))sb.Append('#').Append(((int)c&0xFF).ToString("X2"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
        static void WriteString(Stream s,PdfString str) {
            bool hex=str.Hex;
            // Any control byte other than tab, LF or CR switches to hex form. Example: bytes 01 41
            // give "<0141>".
            if(!hex){foreach(byte b in str.Bytes)if(b<32 && b!=10 && b!=13 && b!=9){hex=true;break;}}
            if(hex){
                var sb=new StringBuilder("<");foreach(byte b in str.Bytes)sb.Append(b.ToString("X2"));sb.Append(">");
                WriteAscii(s,sb.ToString());
            } else {
                s.WriteByte(0x28);
                foreach(byte b in str.Bytes){
                    // In literal form, parentheses and backslash get a backslash, and CR and LF
                    // are written as \r and \n.
                    if(b==0x28||b==0x29||b==0x5C){s.WriteByte(0x5C);s.WriteByte(b);}
                    else if(b==0x0D){s.WriteByte(0x5C);s.WriteByte(0x72);}
                    else if(b==0x0A){s.WriteByte(0x5C);s.WriteByte(0x6E);}
                    else s.WriteByte(b);
                }
                s.WriteByte(0x29);
            }
        }
        public static PdfName N(string v){return new PdfName(v);}
    }
}
