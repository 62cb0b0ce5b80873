/*
 * Models parsed PDF objects: a null singleton, names, byte strings, indirect references,
 * content-stream operators, arrays and dictionaries keyed by name text, plus streams that carry
 * raw data. `PdfName` and `PdfRef` compare by value so they work as dictionary keys and in
 * lookups. `PdfString` holds bytes and picks a text decoding from a leading byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dratazo.PDF;

/// <summary>Unique marker for PDF null.</summary>
public sealed class PdfNull
{
    /// <summary>
    /// The single shared instance, so PDF null can be detected by reference comparison.
    /// </summary>
    public static readonly PdfNull Value = new();
    public override string ToString() => "null";
}

public sealed class PdfName
{
    public readonly string Value;
    public PdfName(string v) => Value = v;
    public override string ToString() => "/" + Value;
    /// <summary>
    /// Two names with the same text are equal; the hash uses the same `Value`, so names work as
    /// dictionary keys.
    /// </summary>
    public override bool Equals(object o) { return o is PdfName n && n.Value == Value; }
    public override int GetHashCode() { return Value.GetHashCode(); }
}

public sealed class PdfString
{
    public readonly byte[] Bytes;
    public bool Hex;

    public PdfString(byte[] b) { Bytes = b; }
    public PdfString(string latin) { Bytes = Latin1(latin); }

    /// <summary>
    /// Characters above 255 are clamped to byte 255; for example, U+20AC becomes 0xFF.
    /// </summary>
    public static byte[] Latin1(string s)
    {
        byte[] b = new byte[s.Length];
        for (int i = 0; i < s.Length; i++) b[i] = (byte)Math.Min(255, (int)s[i]);
        return b;
    }

    /// <summary>Decode to text (handles UTF-16BE, UTF-8 and WinAnsi).</summary>
    public string Text
    {
        get
        {
            // A leading FE FF mark selects UTF-16BE, and the two mark bytes are skipped.
            if (Bytes.Length >= 2 && Bytes[0] == 0xFE && Bytes[1] == 0xFF)
                return Encoding.BigEndianUnicode.GetString(Bytes, 2, Bytes.Length - 2);
            if (Bytes.Length >= 3 && Bytes[0] == 0xEF && Bytes[1] == 0xBB && Bytes[2] == 0xBF)
                return Encoding.UTF8.GetString(Bytes, 3, Bytes.Length - 3);
            StringBuilder sb = new(Bytes.Length);
            // Bytes 128–159 are looked up in the `FontEncodings.WinAnsi` table; every other byte
            // becomes the char with the same code.
            foreach (byte c in Bytes) sb.Append(c < 128 || c >= 160 ? (char)c : FontEncodings.WinAnsi[c]);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Text whose chars are all at most 126 is stored as single bytes. Anything else, including
    /// char 127, becomes FE FF plus UTF-16BE; for example, "é" becomes FE FF 00 E9.
    /// </summary>
    public static PdfString FromText(string s)
    {
        bool ascii = true;
        foreach (char c in s) if (c > 126) { ascii = false; break; }
        if (ascii) return new PdfString(s);
        byte[] u = Encoding.BigEndianUnicode.GetBytes(s);
        byte[] b = new byte[u.Length + 2];
        b[0] = 0xFE; b[1] = 0xFF;
        Array.Copy(u, 0, b, 2, u.Length);
        return new PdfString(b);
    }

    /// <summary>
    /// Shows the decoded text between parentheses without escaping, so the result is not valid PDF
    /// syntax for strings containing parentheses.
    /// </summary>
    public override string ToString() => "(" + Text + ")";
}

public sealed class PdfRef
{
    public readonly int Num, Gen;
    public PdfRef(int n, int g) { Num = n; Gen = g; }
    public override string ToString() => Num + " " + Gen + " R";
    public override bool Equals(object o) { return o is PdfRef r && r.Num == Num && r.Gen == Gen; }
    /// <summary>
    /// For example, reference 12 0 R hashes to 12 * 31 + 0 = 372.
    /// </summary>
    public override int GetHashCode() { return Num * 31 + Gen; }
}

/// <summary>Operator inside a content stream (used as a lex token).</summary>
public sealed class PdfOp
{
    public readonly string Name;
    public PdfOp(string n) { Name = n; }
    public override string ToString() => Name;
}

public class PdfArray : List<object>
{
    public PdfArray() { }
    public PdfArray(IEnumerable<object> items) : base(items) { }
    public static PdfArray Of(params object[] items) { return new PdfArray(items); }
}

public class PdfDict : Dictionary<string, object>
{
    /// <summary>
    /// Returns null for a missing key; a stored PDF null comes back as `PdfNull.Value`, so the two
    /// cases stay distinct.
    /// </summary>
    public object Get(string key) { return TryGetValue(key, out object v) ? v : null; }
    /// <summary>
    /// Returns the dictionary itself so calls can be chained.
    /// </summary>
    public PdfDict Set(string key, object v) { this[key] = v; return this; }
    /// <summary>
    /// Gives null both when the key is missing and when its value is not a `PdfName`.
    /// </summary>
    public string NameOf(string key) { return Get(key) is PdfName n ? n.Value : null; }
}

public class PdfStream : PdfDict
{
    /// <summary>Raw (still filtered) bytes.</summary>
    public byte[] Data;
}
