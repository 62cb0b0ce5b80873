using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace Dratazo.PDF
{
    /// <summary>
    /// A PDF opened for rendering, backed by the Windows PDF engine (Windows.Data.Pdf).
    ///
    /// Loading and rendering run on the thread pool, and every render returns a frozen
    /// BitmapSource. The document is opened from an in-memory copy of the bytes it was
    /// given. One render runs at a time; any render that starts while another is in
    /// flight waits for it.
    /// </summary>
    public class PdfEngine : IDisposable
    {
        /// <summary>
        /// HRESULT compared against every exception in a chain by IsPasswordError; any failure
        /// carrying this code is reported as a password problem.
        /// </summary>
        public const int WrongPassword = unchecked((int)0x8007052B);

        public int PageCount { get; private set; }
        public bool IsProtected { get; private set; }

        /// <summary>
        /// Read once when the type initialises, so setting the variable later in the process has no
        /// effect on tracing.
        /// </summary>
        static readonly string TracePath = Environment.GetEnvironmentVariable("DRATAZO_PDF_TRACE");

        /// <summary>One render at a time.</summary>
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        PdfDocument _doc;
        Size[] _sizes;

        /// <summary>
        /// Instances come only from LoadAsync, so every engine has its document, page count and
        /// sizes set before a caller sees it.
        /// </summary>
        PdfEngine() { }

        /// <summary>
        /// Copies the bytes into an in-memory stream and opens the document from it on
        /// the thread pool, reading every page's size up front.
        /// </summary>
        public static Task<PdfEngine> LoadAsync(byte[] bytes, string password)
        {
            return Task.Run(async delegate ()
            {
                PdfEngine e = new PdfEngine();

                InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream();
                DataWriter writer = new DataWriter(stream);
                writer.WriteBytes(bytes);
                // StoreAsync must finish before the stream holds the bytes; the document is loaded
                // only after this and the flush.
                await WinRt.Await(writer.StoreAsync()).ConfigureAwait(false);
                await WinRt.Await(writer.FlushAsync()).ConfigureAwait(false);
                // Detaching lets the writer go without taking the stream with it, which the
                // document still reads from.
                writer.DetachStream();
                // Rewound because writing left the position at the end; loading reads from the
                // current position.
                stream.Seek(0);
                // A null or empty password takes the overload without one, so an empty string is
                // never passed as a password.
                e._doc = string.IsNullOrEmpty(password)
                    ? await WinRt.Await(PdfDocument.LoadFromStreamAsync(stream)).ConfigureAwait(false)
                    : await WinRt.Await(PdfDocument.LoadFromStreamAsync(stream, password)).ConfigureAwait(false);

                e.PageCount = (int)e._doc.PageCount;
                e.IsProtected = e._doc.IsPasswordProtected;
                // Sizes are cached once here so PageSize and RenderAsync never open a page just to
                // measure it.
                e._sizes = new Size[e.PageCount];
                for (int i = 0; i < e.PageCount; i++)
                {
                    // Each page is disposed right after its size is read, so opening a large
                    // document holds no page objects.
                    using (PdfPage p = e._doc.GetPage((uint)i))
                    {
                        Windows.Foundation.Size s = p.Size;
                        e._sizes[i] = new Size(s.Width, s.Height);
                    }
                }
                return e;
            });
        }

        /// <summary>Blocking overload for callers that are already on a worker thread.</summary>
        public static PdfEngine Load(byte[] bytes, string password = null)
        {
            return Unwrap(LoadAsync(bytes, password));
        }

        /// <summary>Rethrows an aggregate's single failure cause instead of wrapping it in AggregateException.</summary>
        public static T Unwrap<T>(Task<T> t)
        {
            try
            {
                return t.Result;
            }
            catch (AggregateException ex)
            {
                // Only the first inner exception is rethrown; if the aggregate held several, the
                // rest are dropped.
                throw ex.InnerException ?? ex;
            }
        }

        public static bool IsPasswordError(Exception ex)
        {
            // Walks the whole InnerException chain, so a wrapped WinRT failure is still
            // recognised.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e.HResult == WrongPassword) return true;
                // Falls back to the message text when the HRESULT differs, so any error whose
                // message mentions "password" counts.
                if (e.Message != null && e.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// No range check; an index outside 0..PageCount-1 throws IndexOutOfRangeException.
        /// </summary>
        public Size PageSize(int index)
        {
            return _sizes[index];
        }

        /// <summary>Writes to $DRATAZO_PDF_TRACE when set; a no-op otherwise.</summary>
        public static void Trace(string s)
        {
            if (TracePath == null) return;
            // One lock for all engines so lines from concurrent renders do not interleave in the
            // file.
            lock (typeof(PdfEngine))
            {
                File.AppendAllText(TracePath, DateTime.Now.ToString("HH:mm:ss.fff") + " [" + Thread.CurrentThread.ManagedThreadId + "] " + s + "\r\n");
            }
        }

        /// <summary>
        /// Renders <paramref name="index"/> on the thread pool to a frozen bitmap
        /// <paramref name="pixelWidth"/> pixels wide (clamped to 8..9000), keeping the
        /// page's aspect ratio, and recolours it for <paramref name="tone"/>.
        /// The page is encoded to BMP by the engine and decoded here.
        /// </summary>
        public Task<BitmapSource> RenderAsync(int index, int pixelWidth, ReadingTone tone)
        {
            return Task.Run(async delegate ()
            {
                Trace("render wait p" + index + " w" + pixelWidth);
                // The gate is taken inside the pool task, so concurrent calls each hold a pool
                // thread while they wait.
                await _gate.WaitAsync().ConfigureAwait(false);
                Trace("render go p" + index);
                try
                {
                    // A disposed engine yields a null bitmap instead of throwing, so callers must
                    // handle null.
                    if (_doc == null) return null;
                    using (PdfPage page = _doc.GetPage((uint)index))
                    {
                        PdfPageRenderOptions opts = new PdfPageRenderOptions();
                        Size s = _sizes[index];
                        // Width is clamped to 8..9000; height follows the page ratio and never
                        // drops below 8.
                        int w = Math.Max(8, Math.Min(pixelWidth, 9000));
                        // For a 612x792 page at w=1000: 792*1000/612 = 1294.1, rounded to 1294.
                        // Math.Max guards against a zero width.
                        int h = Math.Max(8, (int)Math.Round(s.Height * w / Math.Max(1.0, s.Width)));
                        opts.DestinationWidth = (uint)w;
                        opts.DestinationHeight = (uint)h;
                        opts.BitmapEncoderId = BmpEncoder;
                        InMemoryRandomAccessStream encoded = new InMemoryRandomAccessStream();
                        await WinRt.Await(page.RenderToStreamAsync(encoded, opts)).ConfigureAwait(false);
                        encoded.Seek(0);
                        uint len = (uint)encoded.Size;
                        DataReader reader = new DataReader(encoded.GetInputStreamAt(0));
                        await WinRt.Await(reader.LoadAsync(len)).ConfigureAwait(false);
                        byte[] bmp = new byte[len];
                        reader.ReadBytes(bmp);
                        // Detached so the reader lets go of the stream once the bytes are copied
                        // out.
                        reader.DetachStream();
                        BitmapSource bmpResult = Decode(bmp, tone);
                        Trace("render done p" + index);
                        return bmpResult;
                    }
                }
                catch (Exception ex)
                {
                    Trace("render error p" + index + " " + ex.Message);
                    throw;
                }
                finally
                {
                    // Released in finally so a failed render never leaves the gate held for later
                    // renders.
                    _gate.Release();
                }
            });
        }

        /// <summary>Blocking overload for callers that are already on a worker thread.</summary>
        public BitmapSource Render(int index, int pixelWidth, ReadingTone tone)
        {
            return Unwrap(RenderAsync(index, pixelWidth, tone));
        }

        static readonly Guid BmpEncoder = new Guid("69be8bb4-d66d-47c8-865a-ed1589433782"); // GUID_ContainerFormatBmp

        static BitmapSource Decode(byte[] data, ReadingTone tone)
        {
            BitmapDecoder dec = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapSource src = dec.Frames[0];
            // Bgr32 and Bgra32 are both four bytes per pixel, so both pass through; anything else
            // is converted to Bgra32 so the stride W*4 holds.
            if (src.Format != PixelFormats.Bgra32 && src.Format != PixelFormats.Bgr32)
            {
                src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            }

            int W = src.PixelWidth, H = src.PixelHeight;
            int stride = W * 4;
            byte[] px = new byte[stride * H];
            src.CopyPixels(px, stride, 0);

            // Force every pixel opaque.
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;

            // Normal skips Tint, leaving the engine's colours untouched apart from opaque alpha.
            if (tone != ReadingTone.Normal)
            {
                Tint(px, tone);
            }

            BitmapSource bmp = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, px, stride);
            // Frozen so the bitmap can be handed from this pool thread to the UI thread.
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Recolours rendered pixels in-place: each pixel's luminance is blended between
        /// the tone's paper and ink colours, so white paper takes the paper colour and
        /// black type the ink colour, with everything between following. Strongly
        /// coloured pixels keep part of their own colour.
        /// </summary>
        public static void Tint(byte[] px, ReadingTone tone)
        {
            int bR, bG, bB, iR, iG, iB;
            if (tone == ReadingTone.Night)
            {
                bR = 31; bG = 28; bB = 23;
                iR = 230; iG = 224; iB = 210;
            }
            else
            {
                bR = 244; bG = 234; bB = 212;
                iR = 58; iG = 44; iB = 30;
            }
            for (int i = 0; i < px.Length; i += 4)
            {
                int r = px[i + 2], g = px[i + 1], b = px[i];
                // Integer luma with weights 54+183+19 = 256, so >>8 keeps lum in 0..255; white
                // gives 255 and black 0.
                int lum = (r * 54 + g * 183 + b * 19) >> 8;
                int sat = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
                // t is ink strength: 0 gives the paper colour, 255 the ink colour. For Sepia red
                // at t=255: 244 + (58-244)*255/255 = 58.
                int t = 255 - lum;
                int R = bR + (iR - bR) * t / 255;
                int G = bG + (iG - bG) * t / 255;
                int B = bB + (iB - bB) * t / 255;
                // Only pixels whose channel spread exceeds 40 keep 35% of their own colour; grey
                // and near-grey fully take the tone.
                if (sat > 40)
                {
                    // In both branches cr equals r, so the kept red is never inverted.
                    int cr = tone == ReadingTone.Night ? 255 - (255 - r) : r;
                    R = (R * 65 + cr * 35) / 100;
                    G = (G * 65 + g * 35) / 100;
                    B = (B * 65 + b * 35) / 100;
                }
                // Byte order is B, G, R, A; the alpha byte at i+3 is left as set before the call.
                px[i] = (byte)B;
                px[i + 1] = (byte)G;
                px[i + 2] = (byte)R;
            }
        }

        public void Dispose()
        {
            // Drops the reference only; a render already past the null check finishes with the
            // document it read.
            _doc = null;
        }
    }
}
