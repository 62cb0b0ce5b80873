/*
 * Holds the document's layers, embedded images, pages and masters as plain data. ImageAsset
 * decodes its bytes only when Bitmap is first read. PixelW, PixelH and Dpi are filled in by that
 * decode, so NaturalSize uses whatever values they held before it unless Bitmap or Missing has
 * been read.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dratazo.Layout
{
    public class Layer
    {
        public string Id;
        public string Name;
        public bool Visible = true;
        public bool Locked;
        public Color Color = Color.FromRgb(111, 168, 201);
    }

    /// <summary>An image embedded in the document as raw bytes.</summary>
    public class ImageAsset
    {
        public string Id;
        public byte[] Data;
        public string Ext = ".png";
        public string SourcePath;
        public double Dpi = 96;       // natural resolution, for the low-res warning
        public int PixelW, PixelH;
        public bool Missing { get { return Bitmap == null; } }

        /// <summary>
        /// _tried makes the decode run at most once: a failed decode, or null Data, stays null even
        /// if Data is set later.
        /// </summary>
        private BitmapSource _bmp; private bool _tried;
        public BitmapSource Bitmap
        {
            get
            {
                if (_tried) return _bmp;
                _tried = true;
                if (Data == null) return null;
                try
                {
                    var img = new System.Windows.Media.Imaging.BitmapImage();
                    // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                    // read-only and shareable across threads.
                    img.BeginInit(); img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    img.StreamSource = new System.IO.MemoryStream(Data); img.EndInit(); img.Freeze();
                    _bmp = img; PixelW = img.PixelWidth; PixelH = img.PixelHeight;
                    // A DpiX of 1 or less is treated as absent and replaced by 96.
                    Dpi = img.DpiX > 1 ? img.DpiX : 96;
                }
                catch { _bmp = null; }
                return _bmp;
            }
        }

        /// <summary>
        /// Converts pixels to DIPs at the image's resolution: 300 px at 150 dpi gives 300 * 96 /
        /// 150 = 192 DIPs.
        /// </summary>
        public Size NaturalSize { get { return new Size(PixelW * 96 / Dpi, PixelH * 96 / Dpi); } }
    }

    public class Page
    {
        public string Id;
        public List<Item> Items = new List<Item>();
        public string MasterId;           // null = no master
        public List<double> GuidesX = new List<double>();   // page px
        public List<double> GuidesY = new List<double>();
    }

    public class Master
    {
        public string Id;
        public string Prefix = "A";
        public string Name = "Master";
        /// <summary>
        /// Prefix "A" and Name "Master" give "A-Master".
        /// </summary>
        public string Label { get { return Prefix + "-" + Name; } }
        public Page Left = new Page();
        public Page Right = new Page();
    }
}
