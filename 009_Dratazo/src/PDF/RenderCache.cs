/*
 * Keeps rendered page bitmaps keyed by page Uid, each valid only for the tone it was rendered
 * with. Get and Put stamp entries from a shared counter, and Put keeps a running pixel total that
 * drives eviction of the oldest stamp.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
namespace Dratazo.PDF {
 // Rendered-page cache, budgeted by pixel count (≈640MB at 4 bytes per pixel), evicts the least recently used
 public class RenderCache {
  class Entry { public BitmapSource Bmp; public int Px; public ReadingTone Tone; public long Used; }
  readonly Dictionary<int, Entry> _map = new Dictionary<int, Entry>();
  long _clock; long _pixels;
  public long Budget = 160L * 1000 * 1000; // pixel budget
  public BitmapSource Get(PageItem p, ReadingTone tone, out int px) {
   px = 0;
   // A tone mismatch counts as a miss, returning null with px set to 0.
   Entry e; if (!_map.TryGetValue(p.Uid, out e) || e.Tone != tone) return null;
   e.Used = ++_clock; px = e.Px; return e.Bmp;
  }
  public void Put(PageItem p, BitmapSource b, int px, ReadingTone tone) {
   // The old bitmap's pixels are subtracted before replacement, so the total stays equal to the
   // sum of the bitmaps held.
   Entry old; if (_map.TryGetValue(p.Uid, out old)) _pixels -= (long)old.Bmp.PixelWidth * old.Bmp.PixelHeight;
   _map[p.Uid] = new Entry { Bmp = b, Px = px, Tone = tone, Used = ++_clock };
   _pixels += (long)b.PixelWidth * b.PixelHeight;
   // The loop stops at two entries, so the total can stay above Budget. For example, three
   // 60M-pixel pages (180M) with a 160M budget lose the oldest other page, leaving 120M.
   while (_pixels > Budget && _map.Count > 2) {
    int victim = -1; long oldest = long.MaxValue;
    // The page just stored is never chosen as the victim.
    foreach (KeyValuePair<int, Entry> kv in _map) if (kv.Value.Used < oldest && kv.Key != p.Uid) { oldest = kv.Value.Used; victim = kv.Key; }
    if (victim < 0) break;
    _pixels -= (long)_map[victim].Bmp.PixelWidth * _map[victim].Bmp.PixelHeight;
    _map.Remove(victim);
   }
  }
  /// <summary>
  /// The clock keeps counting after a clear, because stamps are only compared with each other.
  /// </summary>
  public void Clear() { _map.Clear(); _pixels = 0; }
 }
}
