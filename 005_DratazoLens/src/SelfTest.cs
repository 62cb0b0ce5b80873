/*
 * Runs an end-to-end check of the photo program against a throwaway fixture. It generates eight
 * sample images in a temp folder, imports them into a fresh Catalog, and then exercises metadata
 * reading, thumbnails, filtering and sorting, undo history, the develop pipeline, the histogram,
 * presets, export, catalog save/load and render timing. Every assertion goes through Check, which
 * counts passes and failures and appends to a shared static log; Run resets that state, calls
 * Body, prepends a summary and writes the log to disk. Later sections reuse the photos, edits and
 * history built by earlier ones, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Dratazo.Lens {
    /// <summary>
    /// All state is static, so two overlapping calls to Run would share one log and one pair of
    /// counters.
    /// </summary>
    public static class SelfTest {
        /// <summary>
        /// Created fresh by Run, so Check only works while Run is executing.
        /// </summary>
        static StringBuilder _log;
        static int _pass, _fail;
        /// <summary>
        /// Records one result. The bracketed detail is added only when it is non-empty, e.g. "PASS
        /// dimensions read   [640x427]".
        /// </summary>
        static void Check(string what, bool ok, string detail) {
            if (ok) _pass++; else _fail++;
            _log.AppendLine((ok ? "PASS " : "FAIL ") + what + (string.IsNullOrEmpty(detail) ? "" : "   [" + detail + "]"));
        }
        /// <summary>
        /// Uses invariant culture and up to four decimals so the log reads the same on any machine;
        /// 0.12345 prints as "0.1235" and 2.0 as "2".
        /// </summary>
        static string N(double v) { return v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Both the default output folder and the fixture folder built by Body live under this path
        /// in the user's temp directory.
        /// </summary>
        public static string TestRoot { get { return Path.Combine(Path.GetTempPath(), "claude", "lens-test"); } }

        /// <summary>
        /// Returns 0 when every check passed and 1 otherwise. An exception escaping Body counts as
        /// one failure and ends the remaining checks, but the log gathered so far is still written.
        /// </summary>
        public static int Run(string outDir) {
            _log = new StringBuilder(); _pass = _fail = 0;
            // A null or empty outDir falls back to a folder under TestRoot.
            if (string.IsNullOrEmpty(outDir)) outDir = Path.Combine(TestRoot, "selftest");
            Directory.CreateDirectory(outDir);
            var sw = Stopwatch.StartNew();
            try { Body(outDir); }
            catch (Exception ex) { _fail++; _log.AppendLine("EXCEPTION " + ex); }
            // The summary is inserted after Body finishes so the counts are final; the elapsed
            // time includes generating the fixture.
            _log.Insert(0, "Dratazo Lens self-test: " + _pass + " passed, " + _fail + " failed (" + sw.ElapsedMilliseconds + " ms)\r\n\r\n");
            File.WriteAllText(Path.Combine(outDir, "lens-selftest.txt"), _log.ToString());
            return _fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Fills every pixel in BGRA byte order: byte 0 is blue, 1 green, 2 red, 3 alpha, and alpha
        /// is always opaque.
        /// </summary>
        static PixelBuffer Solid(int w, int h, byte r, byte g, byte b) {
            var pb = new PixelBuffer(w, h);
            for (int i = 0; i < pb.Px.Length; i += 4) { pb.Px[i] = b; pb.Px[i + 1] = g; pb.Px[i + 2] = r; pb.Px[i + 3] = 255; }
            return pb;
        }
        /// <summary>
        /// Returns channel averages in R, G, B order, the reverse of the memory layout, so index 0
        /// is red. Alpha is ignored and the sums are divided by the pixel count.
        /// </summary>
        static double[] Mean(PixelBuffer p) {
            double r = 0, g = 0, b = 0; int n = p.W * p.H;
            for (int i = 0; i < p.Px.Length; i += 4) { b += p.Px[i]; g += p.Px[i + 1]; r += p.Px[i + 2]; }
            return new[] { r / n, g / n, b / n };
        }
        /// <summary>
        /// Produces a hyphenated hex MD5 digest of the file bytes. It is used only to compare file
        /// contents before and after the run.
        /// </summary>
        static string Hash(string file) {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var fs = File.OpenRead(file)) return BitConverter.ToString(md5.ComputeHash(fs));
        }

        static void Body(string outDir) {
            // ---------------- fixture ----------------
            string root = Path.Combine(TestRoot, "selftest-run");
            // Deletes any previous fixture so each scan sees exactly the files generated below.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            string photosDir = Path.Combine(root, "photos");
            string sub = Path.Combine(photosDir, "trip");
            string dataDir = Path.Combine(root, "data");
            string exportDir = Path.Combine(root, "export");
            // Creating the nested trip folder also creates photos and root.
            Directory.CreateDirectory(sub);
            // Points the program's data location at the fixture; the thumbnail check later expects
            // cache files to land under dataDir.
            LensPaths.Override(dataDir);

            // The first six specs get distinct extensions to cover each decoder, and spec 6 gets
            // EXIF orientation 6. The first six files go into photos and the last two into trip,
            // which gives the two folders checked below.
            var specs = Samples.Library(8, 640);
            specs[0].Ext = ".jpg"; specs[1].Ext = ".png"; specs[2].Ext = ".bmp"; specs[3].Ext = ".tif";
            specs[4].Ext = ".gif"; specs[5].Ext = ".jpeg"; specs[6].Orientation = 6;
            var files = new List<string>();
            for (int i = 0; i < specs.Count; i++) files.Add(Samples.Write(specs[i], i < 6 ? photosDir : sub));
            // A non-image decoy: the scan count of exactly 8 shows it is skipped.
            File.WriteAllText(Path.Combine(photosDir, "notes.txt"), "not a photo");

            Check("generated 8 test images", files.All(File.Exists), string.Join(", ", files.Select(Path.GetFileName).ToArray()));
            var hashesBefore = new Dictionary<string, string>();
            // Hashes are taken before any import, so the final check can prove that import,
            // thumbnails and export never write to the originals.
            foreach (var f in files) hashesBefore[f] = Hash(f);

            // ---------------- import + metadata ----------------
            var cat = new Catalog();
            // Two of the eight images exist only in trip, so a count of 8 requires the scan to
            // descend into subfolders.
            var found = Importer.Scan(photosDir, true);
            Check("scan finds only image files (recursive)", found.Count == 8, found.Count + " files");
            foreach (var f in found) cat.Add(ImageIO.ReadPhoto(f));
            cat.Roots.Add(photosDir);
            Check("imported 8 photos", cat.Photos.Count == 8, null);
            // Importing the same folder again must add nothing and leave the count at 8, so the
            // catalog rejects paths it already holds.
            Check("duplicate import is ignored", Importer.Import(cat, photosDir, true, null).Count == 0 && cat.Photos.Count == 8, null);
            Check("two folders listed", cat.Folders().Count == 2, string.Join(" | ", cat.Folders().ToArray()));

            var jpgPhoto = cat.Photos.First(p => p.Path.EndsWith(".jpg"));
            // The date is compared exactly with the spec value, so any timezone shift or lost
            // seconds fails.
            Check("EXIF date taken read", jpgPhoto.DateTaken.HasValue && jpgPhoto.DateTaken.Value == specs[0].Taken, jpgPhoto.DateTaken.HasValue ? jpgPhoto.DateTaken.Value.ToString("s") : "none");
            Check("EXIF camera model read", jpgPhoto.Camera == specs[0].Camera, jpgPhoto.Camera);
            Check("EXIF make read", jpgPhoto.Make == specs[0].Make, jpgPhoto.Make);
            // ISO must match the formatted text "ISO " plus the number; for aperture only the "f/"
            // prefix is checked. Shutter and focal length are only logged.
            Check("EXIF ISO / aperture read",
                jpgPhoto.Iso == "ISO " + specs[0].Iso && jpgPhoto.Aperture.StartsWith("f/"), jpgPhoto.Iso + " " + jpgPhoto.Aperture + " " + jpgPhoto.Shutter + " " + jpgPhoto.Focal);
            Check("dimensions read", jpgPhoto.Width == specs[0].W && jpgPhoto.Height == specs[0].H, jpgPhoto.Width + "x" + jpgPhoto.Height);

            var tif = cat.Photos.First(p => p.Path.EndsWith(".tif"));
            Check("TIFF metadata read", tif.Camera == specs[3].Camera, tif.Camera);
            var gif = cat.Photos.First(p => p.Path.EndsWith(".gif"));
            // A GIF carries no EXIF, so the camera is expected to be an empty string rather than
            // null.
            Check("GIF imported without metadata", gif.Width == specs[4].W && gif.Camera == "", gif.Width + "x" + gif.Height);

            var rotated = cat.Photos.First(p => p.Name.StartsWith(specs[6].Name));
            // The orientation-6 file is stored turned on disk, yet the catalog is expected to
            // report the upright width and height from the spec.
            Check("EXIF orientation read (display size swapped back)", rotated.Orientation == 6 && rotated.Width == specs[6].W && rotated.Height == specs[6].H,
                rotated.Orientation + " " + rotated.Width + "x" + rotated.Height);
            var rotBuf = ImageIO.Load(rotated.Path, 300, rotated.Orientation);
            // Passes if the width equals the spec width scaled to a long edge of 300, or if the
            // width/height cross-product is within 600 of the spec aspect. For a 640x480 spec the
            // first test expects 300*640/640 = 300.
            Check("oriented decode is upright", rotBuf.W == 300 * specs[6].W / Math.Max(specs[6].W, specs[6].H) || Math.Abs(rotBuf.W * specs[6].H - rotBuf.H * specs[6].W) < 600,
                rotBuf.W + "x" + rotBuf.H);

            // ---------------- thumbnails ----------------
            var thumb = ThumbCache.LoadBase(jpgPhoto);
            // Allows 382 to 384 for the long edge, giving room for rounding around the 384 target.
            Check("thumbnail decoded small", thumb.LongEdge <= 384 && thumb.LongEdge >= 382, thumb.W + "x" + thumb.H);
            // Checks both that the cache file exists and that it sits inside the overridden data
            // folder.
            Check("thumbnail cached on disk in data folder", File.Exists(ThumbCache.CacheFile(jpgPhoto)) && ThumbCache.CacheFile(jpgPhoto).StartsWith(dataDir), ThumbCache.CacheFile(jpgPhoto));

            // ---------------- metadata edits + history ----------------
            var hist = new History();
            // Sorting by name gives stable indices; the edits below target these positions.
            var all = cat.Photos.OrderBy(p => p.Name).ToList();
            // Only the ratings of all[0] and all[1] go through History; the later direct edits are
            // not undoable. Ratings become 5, 3 and 1 (all[2]), picks are all[0] and all[1], the
            // one reject is all[3], label 3 is on all[4], and "holiday" in any case is on all[1]
            // and all[5].
            hist.Change("Rating", new List<Photo> { all[0], all[1] }, () => { all[0].Rating = 5; all[1].Rating = 3; });
            all[2].Rating = 1;
            all[0].Flag = PhotoFlag.Pick; all[1].Flag = PhotoFlag.Pick; all[3].Flag = PhotoFlag.Reject;
            all[0].Label = 1; all[4].Label = 3;
            all[1].Keywords.Add("holiday");
            all[5].Keywords.Add("Holiday"); all[5].Keywords.Add("sea");

            var f1 = new Filter { MinRating = 3 };
            // Ratings at least 3 are all[0] (5) and all[1] (3), so the count is 2.
            Check("filter rating >= 3", cat.Query(f1, SortKey.Name, false).Count == 2, null);
            var f2 = new Filter { FlagMode = 1 };
            Check("filter picked", cat.Query(f2, SortKey.Name, false).Count == 2, null);
            var f3 = new Filter { FlagMode = -1 };
            Check("filter rejected", cat.Query(f3, SortKey.Name, false).Count == 1, null);
            var f4 = new Filter { FlagMode = 2 };
            // Mode 2 hides rejects: 8 photos minus the single reject in all[3] leaves 7.
            Check("filter hides rejects", cat.Query(f4, SortKey.Name, false).Count == 7, null);
            var f5 = new Filter(); f5.Labels.Add(3);
            Check("filter colour label", cat.Query(f5, SortKey.Name, false).Single() == all[4], null);
            var f6 = new Filter { Text = "HOLIDAY" };
            // "HOLIDAY" must match both "holiday" on all[1] and "Holiday" on all[5].
            Check("text search on keywords (case-insensitive)", cat.Query(f6, SortKey.Name, false).Count == 2, null);
            // Searches for the first six characters of all[2]'s file name.
            var f7 = new Filter { Text = all[2].Name.Substring(0, 6) };
            Check("text search on file name", cat.Query(f7, SortKey.Name, false).Contains(all[2]), f7.Text);
            var f8 = new Filter { MinRating = 3, FlagMode = 1, Text = "holiday" };
            // Only all[1] is rated at least 3, picked and tagged holiday; all[0] fails on the
            // keyword.
            Check("combined filters", cat.Query(f8, SortKey.Name, false).Single() == all[1], null);
            var f9 = new Filter { Source = SourceKind.Folder, SourceKey = sub };
            // The trip folder holds exactly the two images written there.
            Check("folder source", cat.Query(f9, SortKey.Name, false).Count == 2, null);

            var byRating = cat.Query(new Filter(), SortKey.Rating, false);
            // With the descending flag false, rating order still puts the best first: 5, 3, 1
            // gives all[0], all[1], all[2].
            Check("sort by rating (best first)", byRating[0] == all[0] && byRating[1] == all[1] && byRating[2] == all[2], null);
            var byDate = cat.Query(new Filter(), SortKey.Date, false);
            bool dateSorted = true;
            for (int i = 1; i < byDate.Count; i++) if (byDate[i].SortDate < byDate[i - 1].SortDate) dateSorted = false;
            Check("sort by date", dateSorted, null);
            var byName = cat.Query(new Filter(), SortKey.Name, true);
            // In descending name order the first name must compare greater than the last.
            Check("sort by name descending", Catalog.NaturalCompare(byName[0].Name, byName[byName.Count - 1].Name) > 0, null);
            // Digit runs compare by value, so "img2" sorts before "img10"; "b" must also sort
            // after "A".
            Check("natural name order", Catalog.NaturalCompare("img2", "img10") < 0 && Catalog.NaturalCompare("b", "A") > 0, null);

            var col = new PhotoCollection { Name = "Best" };
            col.PhotoIds.Add(all[0].Id); col.PhotoIds.Add(all[4].Id);
            cat.Collections.Add(col);
            Check("collection source", cat.Query(new Filter { Source = SourceKind.Collection, SourceKey = col.Id }, SortKey.Name, false).Count == 2, null);

            // The label passed to Change is what UndoLabel reports.
            Check("history records change", hist.CanUndo && hist.UndoLabel == "Rating", null);
            hist.Undo();
            // Undo brings back 0, the value before the lambda ran, so History must snapshot the
            // listed photos before it runs the change.
            Check("undo restores ratings", all[0].Rating == 0 && all[1].Rating == 0, null);
            hist.Redo();
            Check("redo re-applies ratings", all[0].Rating == 5 && all[1].Rating == 3, null);
            // Change returns false and records nothing when the lambda leaves the photos as they
            // were; all[0] is already rated 5.
            Check("no-op change is not recorded", !hist.Change("Nothing", new List<Photo> { all[0] }, () => all[0].Rating = 5), null);

            hist.Change("Exposure", new List<Photo> { all[2] }, () => all[2].Settings.Exposure = 1.5);
            hist.Undo();
            // After the undo, Edited must also be false, so it follows the current settings rather
            // than any past change.
            Check("undo develop edit", all[2].Settings.Exposure == 0 && !all[2].Edited, null);
            hist.Redo();
            Check("redo develop edit", all[2].Settings.Exposure == 1.5, null);

            // ---------------- develop maths ----------------
            byte vIn = 100; double vLin = Processor.SrgbToLinear(vIn / 255.0);
            var flat = Solid(64, 48, vIn, vIn, vIn);
            var ds = new DevelopSettings();
            var outBuf = Processor.Render(flat, ds, true);
            // Default settings must reproduce the input byte for byte.
            Check("default settings are an identity", outBuf.Px.SequenceEqual(flat.Px), null);

            // Exposure is measured in stops. The output mean is converted back to linear and
            // divided by the baseline; +1 must give a ratio of 2 within 0.03.
            ds.Exposure = 1;
            outBuf = Processor.Render(flat, ds, true);
            double m = Mean(outBuf)[0];
            double back = Processor.SrgbToLinear(m / 255.0);
            Check("exposure +1 doubles linear brightness", Math.Abs(back / vLin - 2.0) < 0.03, N(vLin) + " -> " + N(back) + " ratio " + N(back / vLin));
            ds.Exposure = -1;
            outBuf = Processor.Render(flat, ds, true);
            back = Processor.SrgbToLinear(Mean(outBuf)[0] / 255.0);
            Check("exposure -1 halves linear brightness", Math.Abs(back / vLin - 0.5) < 0.03, "ratio " + N(back / vLin));
            // A darker grey of 60 is used so that a fourfold gain stays clear of clipping. The
            // tolerance of 0.12 is the same 3 percent applied to a ratio of 4.
            ds.Exposure = 2;
            outBuf = Processor.Render(Solid(8, 8, 60, 60, 60), ds, true);
            back = Processor.SrgbToLinear(Mean(outBuf)[0] / 255.0);
            Check("exposure +2 is 4x linear", Math.Abs(back / Processor.SrgbToLinear(60 / 255.0) - 4.0) < 0.12, N(back / Processor.SrgbToLinear(60 / 255.0)));

            var colored = Solid(32, 32, 200, 80, 40);
            ds = new DevelopSettings(); ds.Saturation = -100;
            var grey = Mean(Processor.Render(colored, ds, true));
            // Rec. 709 weights applied to the encoded values: 0.2126*200 + 0.7152*80 + 0.0722*40 =
            // 102.624. The grey result must land within 1.5 of that.
            double lum = 0.2126 * 200 + 0.7152 * 80 + 0.0722 * 40;
            Check("saturation 0 (slider -100) gives grey", Math.Abs(grey[0] - grey[1]) < 0.6 && Math.Abs(grey[1] - grey[2]) < 0.6, N(grey[0]) + "," + N(grey[1]) + "," + N(grey[2]));
            Check("desaturated grey keeps luminance", Math.Abs(grey[0] - lum) < 1.5, N(grey[0]) + " vs " + N(lum));
            ds = new DevelopSettings(); ds.Saturation = 50;
            var boost = Mean(Processor.Render(colored, ds, true));
            // The input red-minus-blue spread is 200 - 40 = 160; at +50 saturation it must exceed
            // 208.
            Check("saturation +50 widens the channel spread", boost[0] - boost[2] > (200 - 40) + 48, N(boost[0] - boost[2]));
            ds = new DevelopSettings(); ds.BW = true;
            var bw = Mean(Processor.Render(colored, ds, true));
            Check("black & white conversion", Math.Abs(bw[0] - bw[1]) < 0.6 && Math.Abs(bw[0] - bw[2]) < 0.6, N(bw[0]));

            ds = new DevelopSettings(); ds.Temp = 50;
            var warm = Mean(Processor.Render(flat, ds, true));
            // On neutral grey 100, warming must push red above 105 and blue below 95.
            Check("warmer temperature: red up, blue down", warm[0] > vIn + 5 && warm[2] < vIn - 5, N(warm[0]) + "/" + N(warm[2]));
            ds = new DevelopSettings(); ds.Tint = 50;
            var mag = Mean(Processor.Render(flat, ds, true));
            // Tint towards magenta must drop green below 95 while red stays above green.
            Check("tint towards magenta lowers green", mag[1] < vIn - 5 && mag[0] > mag[1], N(mag[1]));

            // contrast
            ds = new DevelopSettings(); ds.Contrast = 60;
            var darkC = Solid(4, 4, 60, 60, 60); var lightC = Solid(4, 4, 200, 200, 200);
            // Contrast 60 must move 60 lower and 200 higher, so the pivot lies between those
            // levels.
            Check("contrast darkens darks and brightens lights", Mean(Processor.Render(darkC, ds, true))[0] < 60.0 && Mean(Processor.Render(lightC, ds, true))[0] > 200.0, null);
            // shadows / highlights
            ds = new DevelopSettings(); ds.Shadows = 80;
            // Each tone slider is tested on a flat patch. Shadows 80 must lift 60 by more than 6,
            // highlights -80 must drop 200 by more than 6, blacks 100 must raise pure black above
            // 15, and whites -100 must bring pure white below 240.
            Check("shadows lift dark tones", Mean(Processor.Render(darkC, ds, true))[0] > 60 + 6, N(Mean(Processor.Render(darkC, ds, true))[0]));
            ds = new DevelopSettings(); ds.Highlights = -80;
            Check("highlights pull bright tones down", Mean(Processor.Render(lightC, ds, true))[0] < 200 - 6, N(Mean(Processor.Render(lightC, ds, true))[0]));
            ds = new DevelopSettings(); ds.Blacks = 100;
            Check("blacks slider lifts black point", Mean(Processor.Render(Solid(4, 4, 0, 0, 0), ds, true))[0] > 15, null);
            ds = new DevelopSettings(); ds.Whites = -100;
            Check("whites slider lowers white point", Mean(Processor.Render(Solid(4, 4, 255, 255, 255), ds, true))[0] < 240, null);

            // tone curve
            ds = new DevelopSettings();
            // The middle point maps 0.5 to 0.7, so grey 128 is expected at about 0.7 * 255 =
            // 178.5, within 3.
            ds.Curve = new List<Point> { new Point(0, 0), new Point(0.5, 0.7), new Point(1, 1) };
            var curved = Mean(Processor.Render(Solid(4, 4, 128, 128, 128), ds, true));
            Check("tone curve point raises midtones", Math.Abs(curved[0] - 178.5) < 3, N(curved[0]));
            // Samples the curve into 256 values in the 0..1 range. The first must be exactly 0,
            // the last within 1e-9 of 1, and no step may go down.
            var tbl = Processor.CurveTable(ds.Curve, 256);
            bool monotone = true;
            for (int i = 1; i < 256; i++) if (tbl[i] < tbl[i - 1]) monotone = false;
            Check("tone curve is monotone and hits endpoints", monotone && tbl[0] == 0 && Math.Abs(tbl[255] - 1) < 1e-9, null);

            // HSL five channels
            var twoCol = new PixelBuffer(2, 1);
            twoCol.Px[0] = 230; twoCol.Px[1] = 60; twoCol.Px[2] = 30; twoCol.Px[3] = 255;   // red
            twoCol.Px[4] = 30; twoCol.Px[5] = 40; twoCol.Px[6] = 220; twoCol.Px[7] = 255;   // blue
            // Band index 5 is the one that acts on the blue pixel. Desaturating it brings that
            // pixel's blue and red bytes within 12 of each other.
            ds = new DevelopSettings(); ds.SatAdj[5] = -100;
            var sat = Processor.Render(twoCol, ds, true);
            Check("HSL: blue saturation -100 greys the blue", Math.Abs(sat.Px[0] - sat.Px[2]) < 12, sat.Px[2] + "," + sat.Px[1] + "," + sat.Px[0]);
            // The red pixel's R and B bytes must stay exactly 220 and 30, so the blue band must
            // not reach it.
            Check("HSL: red is untouched by the blue band", sat.Px[6] == 220 && sat.Px[4] == 30, sat.Px[6] + "," + sat.Px[5] + "," + sat.Px[4]);
            ds = new DevelopSettings(); ds.HueAdj[0] = 100;
            var hue = Processor.Render(twoCol, ds, true);
            // A positive hue shift in band 0 must raise the red pixel's green byte from 40 to
            // above 60.
            Check("HSL: red hue shift moves red towards orange", hue.Px[5] > 60, "g=" + hue.Px[5]);
            ds = new DevelopSettings(); ds.LumAdj[0] = -100;
            var lumB = Processor.Render(twoCol, ds, true);
            // Luminance -100 in band 0 must bring the red pixel's R byte from 220 to below 150.
            Check("HSL: red luminance -100 darkens red", lumB.Px[6] < 150, "r=" + lumB.Px[6]);

            ds = new DevelopSettings(); ds.Vibrance = 80;
            var vib = Processor.Render(Solid(4, 4, 120, 110, 100), ds, true);
            // The muted input has red 120 and blue 100, a spread of 20; vibrance 80 must widen it
            // to more than 25.
            Check("vibrance boosts muted colours", vib.Px[2] - vib.Px[0] > 25, (vib.Px[2] - vib.Px[0]).ToString());

            var grey2 = Solid(200, 100, 150, 150, 150);
            ds = new DevelopSettings(); ds.Vignette = -80;
            var vig = Processor.Render(grey2, ds, true);
            // On a 200x100 grey of 150, the top-left red byte must fall below 110, while the
            // centre pixel at row 50, column 100 must stay exactly 150.
            Check("vignette darkens corners, keeps centre", vig.Px[2] < 110 && vig.Px[(50 * 200 + 100) * 4 + 2] == 150, "corner " + vig.Px[2]);

            // detail: clarity around a hard edge
            var edge = new PixelBuffer(40, 40);
            // A vertical edge: columns 0 to 19 are 80 and columns 20 to 39 are 170, on all three
            // channels.
            for (int y = 0; y < 40; y++) for (int x = 0; x < 40; x++) {
                byte v = (byte)(x < 20 ? 80 : 170);
                int id = (y * 40 + x) * 4; edge.Px[id] = edge.Px[id + 1] = edge.Px[id + 2] = v; edge.Px[id + 3] = 255;
            }
            ds = new DevelopSettings(); ds.Sharpen = 100;
            var sharp = Processor.Render(edge, ds, true);
            // Row 20 is sampled at columns 19 and 20, the pixels next to the edge. Sharpening must
            // undershoot below 80 on the dark side and overshoot above 170 on the bright side.
            Check("sharpening adds edge overshoot", sharp.Px[(20 * 40 + 19) * 4] < 80 && sharp.Px[(20 * 40 + 20) * 4] > 170, sharp.Px[(20 * 40 + 19) * 4] + "/" + sharp.Px[(20 * 40 + 20) * 4]);
            ds = new DevelopSettings(); ds.Clarity = 100;
            var clar = Processor.Render(edge, ds, true);
            // Clarity is checked further out, at columns 17 and 22, because it is expected to act
            // over a wider radius than sharpening.
            Check("clarity increases local contrast", clar.Px[(20 * 40 + 17) * 4] < 80 && clar.Px[(20 * 40 + 22) * 4] > 170, null);

            // noise reduction
            var noisy = Solid(60, 60, 128, 128, 128);
            // A fixed seed makes the noise reproducible; Next(-12, 13) gives offsets from -12 to
            // 12.
            var rng = new Random(1);
            for (int i = 0; i < noisy.Px.Length; i += 4) { byte v = (byte)(128 + rng.Next(-12, 13)); noisy.Px[i] = noisy.Px[i + 1] = noisy.Px[i + 2] = v; }
            ds = new DevelopSettings(); ds.Noise = 100;
            var den = Processor.Render(noisy, ds, true);
            // Population standard deviation of the first channel, measured around the channel mean
            // from Mean.
            Func<PixelBuffer, double> std = pb => {
                double mean = Mean(pb)[0]; double s = 0;
                for (int i = 0; i < pb.Px.Length; i += 4) s += (pb.Px[i] - mean) * (pb.Px[i] - mean);
                return Math.Sqrt(s / (pb.W * pb.H));
            };
            // Denoising must cut the deviation by at least 30 percent.
            Check("noise reduction lowers noise", std(den) < std(noisy) * 0.7, N(std(noisy)) + " -> " + N(std(den)));

            // geometry
            var asym = new PixelBuffer(30, 20);
            // Each pixel encodes its position: blue is y*10 (0 to 190) and red is x*8 (0 to 232),
            // so a geometry transform can be traced from any output pixel.
            for (int y = 0; y < 20; y++) for (int x = 0; x < 30; x++) {
                int id = (y * 30 + x) * 4; asym.Px[id] = (byte)(y * 10); asym.Px[id + 1] = 0; asym.Px[id + 2] = (byte)(x * 8); asym.Px[id + 3] = 255;
            }
            ds = new DevelopSettings(); ds.Rot = 1;
            var r90 = Processor.Render(asym, ds, true);
            Check("rotate 90 swaps dimensions", r90.W == 20 && r90.H == 30, r90.W + "x" + r90.H);
            // After a clockwise quarter turn, the new top-left pixel comes from the old
            // bottom-left (x 0, y 19): red 0 and blue 190.
            Check("rotate 90 clockwise moves bottom-left to top-left", r90.Px[(0 * 20 + 0) * 4 + 2] == 0 && r90.Px[(0 * 20 + 0) * 4] == 19 * 10, r90.Px[(0 * 20 + 0) * 4 + 2] + "," + r90.Px[(0 * 20 + 0) * 4]);
            ds = new DevelopSettings(); ds.FlipH = true;
            var fl = Processor.Render(asym, ds, true);
            // After a horizontal mirror, the top-left pixel comes from x 29, so its red byte is
            // 232.
            Check("flip horizontal mirrors", fl.Px[(0 * 30 + 0) * 4 + 2] == 29 * 8, fl.Px[(0 * 30 + 0) * 4 + 2].ToString());
            ds = new DevelopSettings(); ds.CropL = 0.5; ds.CropT = 0.5;
            var crop = Processor.Render(asym, ds, true);
            // Cropping from half-way left and half-way top leaves 15x10. The first pixel comes
            // from x 15, y 10: red 120 and blue 100.
            Check("crop to bottom-right quarter", crop.W == 15 && crop.H == 10 && crop.Px[2] == 15 * 8 && crop.Px[0] == 10 * 10, crop.W + "x" + crop.H);
            ds = new DevelopSettings(); ds.Angle = 10;
            var tilted = Processor.Render(Solid(100, 60, 90, 90, 90), ds, true);
            // A 10-degree straighten must keep the 100x60 size and leave the corner pixel at 90,
            // so no blank fill shows in the corners.
            Check("straighten keeps size and fills corners", tilted.W == 100 && tilted.H == 60 && tilted.Px[2] == 90, null);
            // With the last argument false, the crop is not applied and the width stays 30; every
            // other render here passes true.
            Check("crop skipped in crop-tool mode", Processor.Render(asym, new DevelopSettings { CropL = 0.5 }, false).W == 30, null);

            // EXIF orientation
            var rot6 = Processor.Orient(asym, 6, 0, false, false);
            var manual = Processor.Orient(asym, 1, 1, false, false);
            Check("EXIF orientation 6 equals one clockwise turn", rot6.Px.SequenceEqual(manual.Px), null);
            // Orientations 8 and 6 are opposite quarter turns, so applying both must return the
            // exact input.
            var round = Processor.Orient(Processor.Orient(asym, 8, 0, false, false), 6, 0, false, false);
            Check("orientation 8 then 6 is identity", round.Px.SequenceEqual(asym.Px), null);

            // ---------------- histogram ----------------
            var hist2 = Histogram.Of(Solid(10, 10, 255, 0, 128));
            // On a 10x10 solid every pixel falls into red bin 255, green bin 0 and blue bin 128.
            Check("histogram counts every pixel", hist2.Total == 100 && hist2.R[255] == 100 && hist2.G[0] == 100 && hist2.B[128] == 100, null);
            // Both clip values are expected to be exactly 1 here, since every pixel has one
            // channel at 255 and one at 0.
            Check("histogram reports clipping", hist2.ClipHigh == 1 && hist2.ClipLow == 1, null);

            // ---------------- presets ----------------
            var presets = Preset.BuiltIns();
            Check("built-in presets present", new[] { "Warm film", "Crisp", "Matte fade", "Mono contrast", "Cool dusk" }.All(n => presets.Any(p => p.Name == n)), string.Join(", ", presets.Select(p => p.Name).ToArray()));
            var photo = all[5];
            // A crop and an exposure are set first, so the checks can tell what the preset
            // replaces and what it keeps.
            photo.Settings.CropL = 0.1; photo.Settings.Exposure = 0.7; // a development edit in progress
            presets.First(p => p.Name == "Mono contrast").ApplyTo(photo.Settings);
            // Mono contrast must switch on B&W and set contrast 38, and exposure must return to 0.
            Check("preset applies look and resets old tone", photo.Settings.BW && photo.Settings.Contrast == 38 && photo.Settings.Exposure == 0, null);
            Check("preset keeps the crop", Math.Abs(photo.Settings.CropL - 0.1) < 1e-9, null);

            var custom = new Preset("My look", false, new DevelopSettings { Temp = 12, Vibrance = 30 });
            PresetStore.SaveUser(new List<Preset> { custom });
            // Saving and reloading through PresetStore must keep the name and the vibrance value.
            var loadedP = PresetStore.LoadUser();
            Check("user preset saved and loaded", loadedP.Count == 1 && loadedP[0].Name == "My look" && loadedP[0].Settings.Vibrance == 30, null);

            // paste settings = value copy
            var copyFrom = photo.Settings.Clone();
            var other = all[6];
            // With mask 31 the checks expect the look (B&W, contrast) to be copied while the crop
            // stays 0.
            other.Settings.CopyFrom(copyFrom, 31);
            Check("paste settings copies look", other.Settings.BW && other.Settings.Contrast == 38, null);
            Check("paste settings leaves crop alone", other.Settings.CropL == 0, null);

            // sync basic across selection with one undo step
            var syncTo = new List<Photo> { all[0], all[1] };
            // Both photos are changed inside a single Change, so one Undo reverts the whole sync.
            hist.Change("Sync", syncTo, () => {
                foreach (var p in syncTo) p.Settings.CopyFrom(photo.Settings, 1);
            });
            // With mask 1, contrast must arrive on both photos but B&W must not.
            Check("sync basic to selection", all[0].Settings.Contrast == 38 && all[1].Settings.Contrast == 38 && !all[0].Settings.BW, null);
            hist.Undo();
            Check("undo sync", all[0].Settings.Contrast == 0 && all[1].Settings.Contrast == 0, null);

            // ---------------- export ----------------
            hist.Change("Reset", new List<Photo> { other }, () => other.Settings = new DevelopSettings());
            Check("reset clears edits", !other.Edited, null);

            // develop-on-thumbnail consistency (BW + contrast visibly applied)
            var thumbBase = ThumbCache.LoadBase(photo);
            // The cached thumbnail is rendered with the photo's B&W settings, so all channel means
            // must agree within 1.
            var devThumb = Processor.Render(thumbBase, photo.Settings, true);
            var dm = Mean(devThumb);
            Check("edited thumbnail is black & white", Math.Abs(dm[0] - dm[1]) < 1 && Math.Abs(dm[1] - dm[2]) < 1, null);

            // Exports a JPEG at quality 85, resized to a long edge of 320, named from the
            // template. The used set is shared by the later exports.
            var opt = new ExportOptions { Folder = exportDir, Png = false, Quality = 85, Resize = true, LongEdge = 320, Template = "{date}_{name}_{seq}" };
            var used = new HashSet<string>();
            string exported = ExportEngine.ExportOne(photo, opt, 1, used);
            // OnLoad decodes the whole image at creation, so the exported file is read fully right
            // away.
            var frame = BitmapFrame.Create(new Uri(exported), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var asp = photo.DevelopedSize;
            Check("export JPG with long edge 320", File.Exists(exported) && Math.Max(frame.PixelWidth, frame.PixelHeight) == 320, Path.GetFileName(exported) + " " + frame.PixelWidth + "x" + frame.PixelHeight);
            // The aspect is compared with DevelopedSize, which includes the 0.1 left crop set
            // before the preset.
            Check("export respects crop aspect", Math.Abs((double)frame.PixelWidth / frame.PixelHeight - asp.Width / asp.Height) < 0.02, null);
            // Expected name: the sort date as yyyy-MM-dd, the original base name, and sequence 1
            // padded to 001, with a .jpg extension.
            Check("filename template", Path.GetFileName(exported) == photo.SortDate.ToString("yyyy-MM-dd") + "_" + Path.GetFileNameWithoutExtension(photo.Path) + "_001.jpg", Path.GetFileName(exported));

            // exported pixels reflect the develop edit
            var expBuf = PixelBuffer.From(frame);
            var em = Mean(expBuf);
            // Red and blue means must agree within 2, which allows for JPEG error on B&W output.
            Check("exported pixels carry the develop settings (B&W)", Math.Abs(em[0] - em[2]) < 2, N(em[0]) + "," + N(em[2]));

            // PNG at original size
            opt.Png = true; opt.Resize = false; opt.Template = "{name}";
            // Exports a PNG at full size, named only from the original file name.
            string png = ExportEngine.ExportOne(jpgPhoto, opt, 2, used);
            var pngF = BitmapFrame.Create(new Uri(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            Check("export PNG at full size", png.EndsWith(".png") && pngF.PixelWidth == jpgPhoto.Width && pngF.PixelHeight == jpgPhoto.Height, pngF.PixelWidth + "x" + pngF.PixelHeight);
            // never overwrite
            string png2 = ExportEngine.ExportOne(jpgPhoto, opt, 3, used);
            Check("export never overwrites (adds -2)", png2 != png && png2.EndsWith("-2.png"), Path.GetFileName(png2));

            // EXIF-oriented photo exports upright
            opt.Png = false; opt.Resize = true; opt.LongEdge = 200;
            string jpg = ExportEngine.ExportOne(rotated, opt, 4, used);
            var jf = BitmapFrame.Create(new Uri(jpg), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Only portrait versus landscape is compared with the catalog's upright dimensions.
            Check("export applies EXIF orientation", (jf.PixelHeight > jf.PixelWidth) == (rotated.Height > rotated.Width), jf.PixelWidth + "x" + jf.PixelHeight);

            // ---------------- catalog save/load ----------------
            string savePath = Path.Combine(dataDir, "Test.cwlens");
            // give one photo an interesting state
            all[2].Settings.Curve = new List<Point> { new Point(0, 0.05), new Point(0.4, 0.5), new Point(1, 1) };
            // Gives all[2] unusual values (a curve, a hue band, an angle, a rotation and a flip)
            // to widen the round-trip coverage.
            all[2].Settings.HueAdj[3] = -25; all[2].Settings.Angle = 3.5; all[2].Settings.Rot = 3; all[2].Settings.FlipV = true;
            // View state is saved too and is checked after reload.
            cat.Mode = "Develop"; cat.CurrentId = all[2].Id; cat.Sort = SortKey.Rating; cat.ThumbSize = 240;
            cat.Save(savePath);
            var back2 = Catalog.Load(savePath);
            Check("catalog reload: photo count", back2.Photos.Count == cat.Photos.Count, null);
            bool same = true;
            foreach (var p in cat.Photos) {
                var q = back2.Get(p.Id);
                // Compares field by field; Settings.Key() stands in for comparing every develop
                // setting.
                if (q == null || q.Path != p.Path || q.Rating != p.Rating || q.Flag != p.Flag || q.Label != p.Label
                    || string.Join(",", q.Keywords.ToArray()) != string.Join(",", p.Keywords.ToArray())
                    || q.Settings.Key() != p.Settings.Key()
                    || q.DateTaken != p.DateTaken || q.Camera != p.Camera || q.Width != p.Width || q.Orientation != p.Orientation) same = false;
            }
            Check("catalog reload: every photo identical", same, null);
            Check("catalog reload: collections", back2.Collections.Count == 1 && back2.Collections[0].PhotoIds.Count == 2 && back2.Collections[0].Name == "Best", null);
            Check("catalog reload: view state", back2.Mode == "Develop" && back2.CurrentId == all[2].Id && back2.Sort == SortKey.Rating && back2.ThumbSize == 240, null);
            // Comparing the full XML text catches fields the per-photo loop does not look at.
            Check("catalog XML round-trips exactly", back2.ToXml().ToString() == cat.ToXml().ToString(), null);
            Check("catalog file is XML", File.ReadAllText(savePath).Contains("<lenscatalog"), null);
            // saving twice is stable
            back2.Save(savePath);
            Check("catalog re-save is stable", Catalog.Load(savePath).ToXml().ToString() == cat.ToXml().ToString(), null);

            bool untouched = true;
            // Every generated original must hash the same as before the import.
            foreach (var f in files) if (Hash(f) != hashesBefore[f]) untouched = false;
            Check("original files untouched (hashes equal)", untouched, null);

            // ---------------- performance ----------------
            var big = Samples.Render("meadow", 5, 1600, 1067, 4);
            var heavy = presets.First(p => p.Name == "Warm film").Settings.Clone();
            heavy.Clarity = 30; heavy.Sharpen = 40; heavy.Noise = 20; heavy.Angle = 2;
            // The untimed first render absorbs one-off costs such as JIT compilation.
            Processor.Render(big, heavy, true); // warm-up
            var sw2 = Stopwatch.StartNew();
            Processor.Render(big, heavy, true);
            var full = sw2.ElapsedMilliseconds;
            sw2.Restart();
            Processor.Render(big.Downscale(800), heavy, true);
            var proxy = sw2.ElapsedMilliseconds;
            // Only the 800 px proxy time is asserted, at under 700 ms; the full-size time is just
            // logged.
            Check("interactive drag proxy develops quickly (heavy look)", proxy < 700, full + " ms full 1600px proxy, " + proxy + " ms 800px drag proxy (machine load affects this)");

            // save an example output for the build report
            ImageIO.Save(Processor.Render(big, heavy, true), Path.Combine(outDir, "selftest-develop.jpg"), false, 90);

            // Restores the default data location; this runs only when Body completes.
            LensPaths.Override(null);
        }
    }
}
