using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dratazo.PDF;

/// <summary>An open source file, shared between pages copied from it.</summary>
public class SourceDoc
{
    public string? Path;
    public byte[]? Bytes;
    public string? Password;
    public PdfEngine Engine = null!;

    /// <summary>
    /// An unsaved source has no path, so GetFileName returns null and the name falls back.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path) ?? "Untitled";

    public static async Task<SourceDoc> OpenAsync(string? path, byte[]? bytes, string? password)
    {
        // Bytes passed in take priority; otherwise path must be non-null or ReadAllBytes throws.
        var s = new SourceDoc { Path = path, Bytes = bytes ?? File.ReadAllBytes(path!), Password = password };
        s.Engine = await PdfEngine.LoadAsync(s.Bytes, password);
        return s;
    }

    /// <summary>Opens a file synchronously.</summary>
    public static SourceDoc Open(string path, byte[]? bytes = null, string? password = null)
    {
        var s = new SourceDoc { Path = path, Bytes = bytes ?? File.ReadAllBytes(path), Password = password };
        s.Engine = PdfEngine.Load(s.Bytes, password);
        return s;
    }

    /// <summary>Lazily parsed object graph, for page copy. Null when the file won't parse cleanly.</summary>
    private PdfFile? _parsed;
    private bool _parseTried;
    public readonly object Lock = new();

    public PdfFile? Parsed
    {
        get
        {
            lock (Lock)
            {
                if (!_parseTried)
                {
                    // Set before parsing so a failing file is parsed once only and then stays
                    // null.
                    _parseTried = true;
                    try
                    {
                        var f = new PdfFile(Bytes!);
                        // The parse is accepted only when its page count matches the engine and it
                        // is unencrypted, so page indices agree between the two.
                        if (f.Pages.Count == Engine.PageCount && !f.IsEncrypted) _parsed = f;
                    }
                    catch { _parsed = null; }
                }
                return _parsed;
            }
        }
    }

    public bool CanCopyPages => Parsed != null;

    /// <summary>Extracted lazily and cached. Never null.</summary>
    private PageText[]? _texts;
    public PageText Text(int index)
    {
        // Without a parsed graph no text is extracted and the empty layer is returned.
        if (Parsed is not PdfFile f) return PageText.Empty;   // no text layer possible
        lock (Lock)
        {
            // The cache is sized from the engine's count, which line 160 ties to the parsed file's
            // count.
            _texts ??= new PageText[Engine.PageCount];
            if (_texts[index] is null)
            {
                // An extraction failure is cached as empty so it is not retried.
                try { _texts[index] = TextExtractor.Extract(f, index); }
                catch { _texts[index] = PageText.Empty; }
            }
            return _texts[index];
        }
    }

    /// <summary>True when the page's text layer has already been extracted.</summary>
    public bool TextReady(int index)
    {
        lock (Lock) return _texts is not null && _texts[index] is not null;
    }
}

/// <summary>One output page: a source page (or blank), a rotation and its own annotations.</summary>
public class PageItem
{
    private static int _next;
    /// <summary>
    /// Ids come from a process-wide counter that is not thread-safe and never reused.
    /// </summary>
    public readonly int Uid = ++_next;           // stable page id
    public SourceDoc? Src;
    public int Index;                            // source page index
    public int Rotation;                         // 0/90/180/270
    public bool Blank;
    /// <summary>
    /// Default blank page size, used when there is no source page.
    /// </summary>
    public System.Windows.Size BlankSize = new(816, 1056);
    public List<Annot> Annots = new();

    public System.Windows.Size BaseSize => Blank || Src is null ? BlankSize : Src.Engine.PageSize(Index);
    public System.Windows.Size SizeWithRotation(int extra)
    {
        var s = BaseSize;
        // The double modulo normalises negatives: Rotation 90 with extra -180 gives -90, which
        // becomes 270.
        int r = ((Rotation + extra) % 360 + 360) % 360;
        // At 90 and 270 degrees width and height swap.
        return r % 180 == 90 ? new System.Windows.Size(s.Height, s.Width) : s;
    }

    public PageText Text => Blank || Src is null ? PageText.Empty : Src.Text(Index);
}

/// <summary>The live, mutable document the editor works on.</summary>
public class PdfDoc
{
    public string? Path;
    public List<SourceDoc> Sources = new();
    public List<PageItem> Pages = new();
    public List<OutlineItem> Outline = new();
    public SourceDoc? Main;            // the original open file, if any

    public string Name => Path is null ? "Untitled.pdf" : System.IO.Path.GetFileName(Path);

    public static PdfDoc FromSource(SourceDoc s)
    {
        var d = new PdfDoc { Path = s.Path, Main = s };
        d.Sources.Add(s);
        for (int i = 0; i < s.Engine.PageCount; i++) d.Pages.Add(new PageItem { Src = s, Index = i });
        return d;
    }

    /// <summary>
    /// True only when pages are exactly the main file's, in order, unrotated and with no blanks.
    /// </summary>
    public bool PagesPristine => Main is not null && Pages.Count == Main.Engine.PageCount &&
        Pages.Select((p, i) => !p.Blank && p.Src == Main && p.Index == i && p.Rotation == 0).All(b => b);

    public int AnnotCount => Pages.Sum(p => p.Annots.Count);
}
