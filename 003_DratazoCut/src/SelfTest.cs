/*
 * Runs an end-to-end check without any window: ffmpeg generates synthetic clips, a picture and a
 * music track, which are probed, used to assert timeline edit rules, and combined into a reference
 * project. That project is saved, reloaded, relinked from a moved folder and exported at several
 * sizes, and the exported files are probed again. Every result goes through Check into the shared
 * static log and failure counter, so Run must reset both before any check. Run returns the failure
 * count and writes selftest.txt. MakeSample builds the same project for editor checks and returns
 * 0, 1 or 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Dratazo.Common;

namespace Dratazo.Cut {
    /// <summary>Headless self-check: generates its own media, edits a project, exports MP4s.</summary>
    public static class SelfTest {
        /// <summary>
        /// Output paths filled in by MakeMedia, and reused by BuildShowcase and the checks.
        /// </summary>
        public class Media {
            public string A, B, Pic, Music;
        }

        /// <summary>
        /// Shared by Check, EditTests and ProbeOut. Run resets both, and Check would throw on a
        /// null log if called before Run.
        /// </summary>
        static StringBuilder _log;
        static int _fail;

        /// <summary>
        /// A failing check only counts and logs one line. It never throws, so the checks after it
        /// still run.
        /// </summary>
        static void Check(bool ok, string what, string detail) {
            if (!ok) _fail++;
            _log.AppendLine((ok ? "PASS  " : "FAIL  ") + what + (detail != null ? "  (" + detail + ")" : ""));
        }
        /// <summary>
        /// Absolute tolerance, inclusive at the boundary: Near(4.0000005, 4, 1e-6) is true.
        /// </summary>
        static bool Near(double a, double b, double tol) { return Math.Abs(a - b) <= tol; }

        /// <summary>
        /// The durations set here (6 s, 5 s, 14 s) are the values later checks and the showcase
        /// timing depend on.
        /// </summary>
        public static Media MakeMedia(string dir) {
            Directory.CreateDirectory(dir);
            var m = new Media {
                A = Path.Combine(dir, "city-walk.mp4"),
                B = Path.Combine(dir, "studio-bars.mp4"),
                Pic = Path.Combine(dir, "poster.png"),
                Music = Path.Combine(dir, "theme-music.m4a")
            };
            // Gives a 6 s, 1280x720, 30 fps test pattern with a 440 Hz tone. Run expects exactly
            // these values when it probes this file.
            Gen(m.A, "-f lavfi -i testsrc2=size=1280x720:rate=30 -f lavfi -i sine=frequency=440:sample_rate=48000 -t 6 "
                + "-c:v libx264 -preset veryfast -pix_fmt yuv420p -c:a aac -shortest");
            // Gives 5 s of bars with a 660 Hz tone. Placed at 4 s, it fills 4 to 9 s in the
            // showcase.
            Gen(m.B, "-f lavfi -i \"smptehdbars=size=1280x720:rate=30\" -f lavfi -i sine=frequency=660:sample_rate=48000 "
                + "-t 5 -c:v libx264 -preset veryfast -pix_fmt yuv420p -c:a aac -shortest");
            // A single frame, so the file is a still picture rather than a video.
            Gen(m.Pic, "-f lavfi -i \"mandelbrot=size=1280x720:rate=1\" -frames:v 1");
            // Gives 14 s of audio only, the music bed under the showcase.
            Gen(m.Music, "-f lavfi -i \"sine=frequency=220:sample_rate=48000,volume=0.6\" -t 14 -c:a aac");
            return m;
        }

        static void Gen(string outFile, string args) {
            // Existing non-empty files are reused as they are. Empty leftovers from an earlier
            // failed run are generated again.
            if (File.Exists(outFile) && new FileInfo(outFile).Length > 0) return;
            var r = FF.Run(FF.Ffmpeg, "-hide_banner -loglevel error -y " + args + " " + U.Q(outFile), 120000, null);
            // A nonzero exit code throws with the file name. Run catches the exception as one
            // failure, and MakeSample returns 1.
            if (r.Code != 0) throw new Exception("ffmpeg could not make " + Path.GetFileName(outFile) + ": " + FF.LastLines(r.Err, 3));
        }

        /// <summary>The reference edit: cuts, transitions, speed, effects, titles, picture-in-picture and music.</summary>
        public static Project BuildShowcase(Media files) {
            // Run's checks rely on the resulting V1 order: A from 0 to 4 s, B from 4 to 9 s, A at
            // 2x speed from 9 to 12 s, then the picture from 12 s.
            var p = Project.Create(ProjectPreset.Find("1080p30"));
            var a = FF.Probe(files.A);
            var b = FF.Probe(files.B);
            var pic = FF.Probe(files.Pic);
            var music = FF.Probe(files.Music);
            p.Media.AddRange(new[] { a, b, pic, music });
            // V1 holds the main sequence, and V2 holds the titles and the inset. The music goes on
            // the second audio track, apart from the audio that EditTests expects Place to link on
            // the first track.
            var v1 = p.VideoBottomUp[0];
            var v2 = p.VideoBottomUp[1];
            var a2 = p.AudioTracks.ToList()[1];

            // A is 6 s long. It is split at 4 s and its 4–6 s tail is ripple-deleted together with
            // the tail's linked audio, leaving a 0–4 s clip.
            var first = Edits.Place(p, a, v1, 0);
            Edits.Split(p, first[0], 4);
            // The tail is found by its start time within 1e-6. First throws if no clip matches.
            var tail = v1.Clips.First(c => Near(c.Start, 4, 1e-6));
            Edits.RippleDelete(p, Edits.WithLinks(p, new[] { tail }));

            var bars = Edits.Place(p, b, v1, 4);
            // The 1 s dissolve is set on the incoming clip. Run expects B to stay at 4 s with
            // Trans "dissolve" on both B and its linked audio.
            Edits.ApplyTransition(p, bars[0], "dissolve", 1);
            bars[0].Brightness = 0.05;
            bars[0].Saturation = 1.4;

            var fast = Edits.Place(p, a, v1, 9);
            // Run expects 2x speed to turn the 6 s source into 3 s (9 to 12 s), and the linked
            // audio to follow.
            Edits.SetSpeed(p, fast[0], 2);

            var still = Edits.Place(p, pic, v1, 12);
            // Run later samples a pixel at 13.5 s, inside this picture, to confirm the
            // black-and-white effect.
            Edits.ApplyTransition(p, still[0], "wipe", 0.6);
            still[0].BW = true;
            still[0].FadeOut = 1;

            // Each title starts from a named preset, and only its text is replaced. The end title
            // covers 14.5 + 2.5 = 17 s, the timeline length Run expects.
            var lower = MediaBin.PresetSpec("Lower third");
            lower.Text = "Dratazo Cut · sample reel";
            Edits.AddTitle(p, v2, 1, 3.5, lower);
            var end = MediaBin.PresetSpec("Typewriter");
            end.Text = "The End";
            Edits.AddTitle(p, v2, 14.5, 2.5, end);

            var pip = Edits.Place(p, b, v2, 9.5);
            // B on V2 at 9.5 s becomes an inset. Its audio clips are deleted, and the video is
            // shortened to 2.5 s (9.5 to 12 s), scaled to 35%, moved off centre and made slightly
            // transparent.
            Edits.Delete(p, pip.Where(c => c.Kind == ClipKind.Audio).ToList());
            pip[0].Duration = 2.5;
            // Clearing LinkId takes the inset out of the link group its deleted audio belonged to.
            pip[0].LinkId = null;
            pip[0].Scale = 0.35;
            pip[0].PosX = 0.28;
            pip[0].PosY = -0.26;
            pip[0].Opacity = 0.9;

            var bed = Edits.Place(p, music, a2, 0);
            // The music runs from 0 to 14 s at half volume, with a 1 s fade in and a 2 s fade out.
            bed[0].Volume = 0.5;
            bed[0].FadeIn = 1;
            bed[0].FadeOut = 2;

            Edits.Normalize(p);
            // Playhead and zoom are saved with the project, so the sample opens at 2.4 s, inside
            // the 1 to 4.5 s lower third.
            p.Playhead = 2.4;
            p.Zoom = 62;
            return p;
        }

        /// <summary>Save a finished project (editor smoke test: the clips have titles to click).</summary>
        public static int MakeSample(string dir) {
            try {
                Theme.Current = Palette.Dark("#C77D9B");
                // Returns 2 when ffmpeg is not found, before any media is generated.
                if (!FF.Locate()) return 2;
                var m = MakeMedia(Path.Combine(dir, "media"));
                var p = BuildShowcase(m);
                p.Save(Path.Combine(dir, "sample.cwcut"));
                // First throws if the project has no title clip, which lands in the catch below.
                var t = p.AllClips.First(c => c.Kind == ClipKind.Title);
                File.WriteAllText(Path.Combine(dir, "sample-title-id.txt"), t.Id);
                return 0;
            } catch (Exception e) {
                // Any failure leaves the full exception text in sample-error.txt.
                File.WriteAllText(Path.Combine(dir, "sample-error.txt"), e.ToString());
                return 1;
            }
        }

        public static int Run(string dir) {
            // Reset first, because Check reads both fields and a second Run in the same process
            // must start at zero.
            _log = new StringBuilder();
            _fail = 0;
            Directory.CreateDirectory(dir);
            Theme.Current = Palette.Dark("#C77D9B");
            var sw = Stopwatch.StartNew();
            try {
                Check(FF.Locate(), "ffmpeg located", FF.Ffmpeg);
                // When ffmpeg is absent, the failed Check plus the caught exception make 2
                // failures in total.
                if (!FF.Available) throw new Exception("no ffmpeg");
                var files = MakeMedia(Path.Combine(dir, "media"));
                Check(File.Exists(files.A) && File.Exists(files.B) && File.Exists(files.Pic) && File.Exists(files.Music), "test media generated", null);
                var pa = FF.Probe(files.A);
                var pp = FF.Probe(files.Pic);
                var pm = FF.Probe(files.Music);
                // Expected values come from the generation arguments: 6 s within 0.1, 1280x720, 30
                // fps and an audio stream.
                Check(pa.Kind == MediaKind.Video && Near(pa.Duration, 6, 0.1) && pa.Width == 1280 && pa.Height == 720
                        && Near(pa.Fps, 30, 0.01) && pa.HasAudio, "ffprobe video",
                    U.F(pa.Duration) + "s " + pa.Width + "x" + pa.Height + " " + U.F(pa.Fps) + "fps audio=" + pa.HasAudio);
                Check(pp.Kind == MediaKind.Image && pp.Width == 1280, "ffprobe picture", pp.Kind + " " + pp.Width + "x" + pp.Height);
                Check(pm.Kind == MediaKind.Audio && Near(pm.Duration, 14, 0.15), "ffprobe audio", pm.Kind + " " + U.F(pm.Duration) + "s");

                // ---------------------------------------------------- timeline edits
                EditTests(files);

                // --------------------------------------- full edit → export at 1080p30
                var proj = BuildShowcase(files);
                var v1 = proj.VideoBottomUp[0];
                // The indexes follow BuildShowcase's order: 1 is the dissolved B clip and 2 is the
                // 2x clip.
                Check(v1.Clips.Count == 4, "V1 has 4 clips", v1.Clips.Count.ToString());
                var c2 = v1.Clips[1];   // dissolve in
                var c3 = v1.Clips[2];   // 2x speed
                // FirstOrDefault returns null if no linked clip exists, and each check tests lc
                // for null before reading it.
                var lc = proj.Linked(c3).FirstOrDefault();
                Check(Near(c2.Start, 4, 1e-6) && c2.Trans == "dissolve", "ripple delete pulled the next clip to 4s with a dissolve",
                    U.F(c2.Start));
                Check(Near(c3.Speed, 2, 1e-9) && Near(c3.Duration, 3, 1e-6), "2x speed halves the clip", U.F(c3.Duration) + "s");
                Check(lc != null && Near(lc.Duration, 3, 1e-6) && Near(lc.Speed, 2, 1e-9), "linked audio follows the speed change",
                    lc != null ? U.F(lc.Duration) : "none");
                var la = proj.Linked(c2).FirstOrDefault();
                Check(la != null && la.Trans == "dissolve", "linked audio gets a crossfade", null);
                Check(Near(proj.Duration, 17, 1e-6), "timeline length 17s", U.F(proj.Duration));

                var projFile = Path.Combine(dir, "showcase.cwcut");
                proj.Save(projFile);
                var reloaded = Project.Load(projFile);
                // Both projects are serialized against the same file path, so any path text
                // derived from it is identical. The XML strings must match exactly.
                var s1 = proj.ToXml(projFile).ToString();
                var s2 = reloaded.ToXml(projFile).ToString();
                Check(s1 == s2, "project save/reload round trip", s1.Length + " chars");

                // relink: simulate a moved project folder — the same relative path must be found
                Check(reloaded.Media.All(m => !m.Missing), "media paths resolve after reload", null);
                var moved = Path.Combine(dir, "moved");
                Directory.CreateDirectory(Path.Combine(moved, "media"));
                foreach (var f in new[] { files.A, files.B, files.Pic, files.Music })
                    File.Copy(f, Path.Combine(moved, "media", Path.GetFileName(f)), true);
                var xml = proj.ToXml(projFile);
                // Every stored path is pointed at a folder that does not exist, while copies sit
                // in moved/media. Loading can then find the files only through their location
                // relative to moved/showcase.cwcut.
                foreach (var m in xml.Root.Elements("media"))
                    m.SetAttributeValue("path", Path.Combine(@"C:\nowhere", Path.GetFileName(m.Attribute("path").Value)));
                var movedProj = Path.Combine(moved, "showcase.cwcut");
                xml.Save(movedProj);
                var rl = Project.Load(movedProj);
                // The detail lists the names of any media still missing.
                Check(rl.Media.All(m => !m.Missing), "relative paths relink a moved project", string.Join(", ",
                    rl.Media.Where(m => m.Missing).Select(m => m.Name).ToArray()));

                var out1 = Path.Combine(dir, "showcase.mp4");
                var settings = new RenderSettings {
                    OutW = 1920, OutH = 1080, Start = 0, End = proj.Duration,
                    Crf = 23, X264Preset = "veryfast", AudioKbps = 160
                };
                settings.WorkDir = Path.Combine(dir, "work-full");
                // Each export receives its own Clone of proj, and the later range and vertical
                // exports start from proj again.
                var job = new ExportJob(proj.Clone(), settings, out1);
                job.Prepare();
                // The graph and arguments are written out so a failed export can be inspected.
                File.WriteAllText(Path.Combine(dir, "graph-full.txt"), job.GraphText + "\n\nARGS: " + job.Args);
                int ticks = 0; double last = 0;
                // The handler counts calls and keeps the latest fraction. The last value reported
                // must be 1.
                job.Progress += (f, el, rem) => { ticks++; last = f; };
                var sw1 = Stopwatch.StartNew();
                var err = job.RunNow();
                Check(err == null, "export 1080p finished", err == null ? sw1.Elapsed.TotalSeconds.ToString("0.0", U.Inv) + "s" : err);
                Check(ticks > 0 && Near(last, 1, 1e-6), "progress reported", ticks + " updates, last " + U.F(last));
                // Per these strings, the dissolve appears as xfade fade and the wipe as xfade
                // wipeleft.
                Check(job.GraphText.Contains("xfade=transition=fade") && job.GraphText.Contains("xfade=transition=wipeleft"),
                    "graph has dissolve and wipe transitions", null);
                Check(job.GraphText.Contains("ffconcat") || job.Args.Contains("-f concat"), "titles are overlaid as rendered frames", null);
                // The 2x clip must appear as atempo=2 for audio and as timestamps divided by 2 for
                // video.
                Check(job.GraphText.Contains("atempo=2") && job.GraphText.Contains("setpts=(PTS-STARTPTS)/2"), "speed change in video and audio", null);

                ProbeOut(out1, 17, 1920, 1080, "full export");
                // black & white effect must reach the muxed file, not survive as a colour frame
                var bw = Pixel(out1, 13.5, 160, 120);
                // At 13.5 s the black-and-white picture is on screen. R, G and B within 10 of each
                // other count as grey.
                Check(bw != null && Math.Abs(bw[0] - bw[1]) < 10 && Math.Abs(bw[1] - bw[2]) < 10, "black & white effect in export",
                    bw == null ? "no pixel" : bw[0] + "," + bw[1] + "," + bw[2]);
                // lower-third title clip at 1–4.5s
                var pix = Pixel(out1, 3.0, 300, 840);
                // Only checks that a frame at 3 s inside the lower third can be read, not its
                // colours.
                Check(pix != null, "title frame readable", pix == null ? null : pix[0] + "," + pix[1] + "," + pix[2]);

                // --------------------------------------- range export at another size
                var out2 = Path.Combine(dir, "range.mp4");
                // Covers 3.5 to 7.0 s, so the expected length is 3.5 s and the range crosses the
                // dissolve at 4 s.
                var s2r = new RenderSettings { OutW = 1280, OutH = 720, Start = 3.5, End = 7.0, Crf = 28, X264Preset = "veryfast",
                                               AudioKbps = 96, WorkDir = Path.Combine(dir, "work-range") };
                var job2 = new ExportJob(proj.Clone(), s2r, out2);
                job2.Prepare();
                var err2 = job2.RunNow();
                Check(err2 == null, "in/out range export finished", err2);
                ProbeOut(out2, 3.5, 1280, 720, "range export");

                // --------------------------------------- vertical export
                var out3 = Path.Combine(dir, "vertical.mp4");
                var preset = ExportPreset.All[1];
                // SizeFor fills vw and vh. For this 1920x1080 project, ProbeOut expects the second
                // preset to give 1080x1920.
                int vw, vh; preset.SizeFor(proj, out vw, out vh);
                var s3 = new RenderSettings { OutW = vw, OutH = vh, Start = 0, End = 2.0, Crf = 28, X264Preset = "veryfast",
                                              WorkDir = Path.Combine(dir, "work-vert") };
                var job3 = new ExportJob(proj.Clone(), s3, out3);
                job3.Prepare();
                err2 = job3.RunNow();
                Check(err2 == null, "vertical export finished", err2);
                ProbeOut(out3, 2.0, 1080, 1920, "vertical export");

                // vertical project format
                var vp = Project.Create(ProjectPreset.Find("Vertical"));
                vp.Media.Add(pa);
                Edits.Place(vp, pa, null, 0);
                // The one clip is cut to 2 s before Normalize, to match the 2 s export range.
                vp.VideoBottomUp[0].Clips[0].Duration = 2;
                Edits.Normalize(vp);
                var outV = Path.Combine(dir, "vertical-project.mp4");
                var jobV = new ExportJob(vp, new RenderSettings { OutW = 1080, OutH = 1920, Start = 0, End = 2, Crf = 28,
                                           X264Preset = "veryfast", WorkDir = Path.Combine(dir, "work-vp") }, outV);
                jobV.Prepare();
                err2 = jobV.RunNow();
                Check(err2 == null, "vertical project export", err2);
                ProbeOut(outV, 2, 1080, 1920, "vertical project");

                // --------------------------------------- preview renderer works inside a transition
                var still = Path.Combine(dir, "still");
                Directory.CreateDirectory(still);
                // One frame at 4.0 s, at the start of the dissolve into B. End is one frame later
                // at 30 fps, and titles and audio are left out.
                var ps = new RenderSettings { OutW = 640, OutH = 360, Start = 4.0, End = 4.0 + 1 / 30.0,
                                              Titles = false, Audio = false, Still = true, WorkDir = still };
                var gb = GraphBuilder.Build(proj, ps);
                File.WriteAllText(Path.Combine(still, "g.txt"), gb.Graph);
                var outJ = Path.Combine(dir, "still-4.0s.jpg");
                // Only the first frame of the [vout] label is written, as a JPEG.
                var pr = FF.Run(FF.Ffmpeg, "-hide_banner -loglevel error -y " + gb.InputArgs + " " + FF.GraphOption(Path.Combine(still, "g.txt"))
                    + " -map \"[vout]\" -frames:v 1 " + U.Q(outJ), 30000, null);
                Check(pr.Code == 0 && File.Exists(outJ), "preview frame inside a transition", FF.LastLines(pr.Err, 2));
            } catch (Exception e) {
                // An exception ends all remaining checks and counts as a single failure, with its
                // full text logged.
                _fail++;
                _log.AppendLine("FAIL  exception: " + e);
            }
            _log.AppendLine();
            _log.AppendLine((_fail == 0 ? "ALL PASSED" : _fail + " FAILED") + "  in " + sw.Elapsed.TotalSeconds.ToString("0.0", U.Inv) + "s");
            File.WriteAllText(Path.Combine(dir, "selftest.txt"), _log.ToString());
            // Zero means every check passed. Otherwise the value is the number of failed checks.
            return _fail;
        }

        // ------------------------------------------------------------------ timeline edit rules

        static void EditTests(Media files) {
            // Uses a separate project, so these edits never touch the showcase.
            var p = Project.Create(ProjectPreset.Find("1080p30"));
            var mediaA = FF.Probe(files.A);
            var mediaB = FF.Probe(files.B);
            p.Media.Add(mediaA);
            p.Media.Add(mediaB);
            var v1 = p.VideoBottomUp[0];
            var a1 = p.AudioTracks.First();

            // place creates a linked audio clip
            Edits.Place(p, mediaA, v1, 0);
            // A video clip and its audio are linked when they share a LinkId.
            Check(v1.Clips.Count == 1 && a1.Clips.Count == 1 && v1.Clips[0].LinkId == a1.Clips[0].LinkId,
                "place video creates linked audio", null);

            // overwrite edit trims what is under it
            Edits.Place(p, mediaB, v1, 2);
            // B (5 s) placed at 2 s over A (0 to 6 s) should trim A to 0 to 2 s and occupy 2 to 7
            // s.
            Check(v1.Clips.Count == 2 && Near(v1.Clips[0].End, 2, 1e-6) && Near(v1.Clips[1].Start, 2, 1e-6) && Near(v1.Clips[1].End, 7, 1e-6),
                "overwrite edit trims what is under it", string.Join(" ", v1.Clips.Select(c => U.F(c.Start) + "-" + U.F(c.End)).ToArray()));

            // split
            Edits.SplitAt(p, 1, null);
            Check(v1.Clips.Count == 3 && a1.Clips.Count == 3, "split at playhead cuts video and linked audio",
                v1.Clips.Count + "/" + a1.Clips.Count);
            var second = v1.Clips[1];
            Check(Near(second.In, 1, 1e-6), "split keeps source in-point", U.F(second.In));

            // ripple delete closes the gap, link included
            Edits.RippleDelete(p, Edits.WithLinks(p, new[] { v1.Clips[0] }));
            Check(Near(v1.Clips[0].Start, 0, 1e-6) && Near(v1.Clips[1].Start, 1, 1e-6) && Near(a1.Clips[0].Start, 0, 1e-6),
                "ripple delete closes the gap", string.Join(" ", v1.Clips.Select(c => U.F(c.Start)).ToArray()));

            // trim rooms prevent overlap editing
            var cl = v1.Clips[0];
            // cl spans 0 to 1 s and starts at the timeline's beginning, so both rooms are expected
            // to be 0.
            var right = Edits.RoomRight(p, v1, cl, null);   // clip 2 starts at 1 → nothing to the right
            var left = Edits.RoomLeft(p, v1, cl, null);
            Check(Near(left, 0, 1e-6) && Near(right, 0, 1e-6), "trim room respects neighbours", U.F(left) + "/" + U.F(right));

            // snapshot round trip for undo
            var snap = p.Snapshot();
            var back = Project.FromSnapshot(snap);
            // Snapshots are compared as values, so a restored project must serialize identically.
            Check(back.Snapshot() == snap, "undo snapshot restores exactly", null);

            // transitions at cut and at free edge
            var msg = Edits.ApplyTransition(p, cl, "dissolve", 0.5);
            // cl has nothing before it, so a dissolve becomes a 0.5 s fade in, and the returned
            // message says so.
            Check(msg == "Fade from black" && Near(cl.FadeIn, 0.5, 1e-6), "transition on a free edge becomes a fade", msg);
            msg = Edits.ApplyTransition(p, v1.Clips[1], "slide", 0.5);
            // v1.Clips[1] meets cl at 1 s, a real cut, so the transition is stored on the clip.
            Check(v1.Clips[1].Trans == "slide", "transition on a cut", msg);

            Edits.CloseGap(p, v1, 100);
            Edits.SetSpeed(p, v1.Clips[1], 0.5);
            // v1.Clips[1] is the 5 s B clip, so 0.5x speed should make it 10 s.
            Check(Near(v1.Clips[1].Duration, 10, 1e-6), "0.5x speed doubles the duration", U.F(v1.Clips[1].Duration));
        }

        // ------------------------------------------------------------------ media helpers

        static void ProbeOut(string file, double dur, int w, int h, string what) {
            // A missing file records one failure and skips the duration, size and codec checks.
            if (!File.Exists(file)) { Check(false, what + " file exists", file); return; }
            // The default writer prints key=value lines. The codec flags, width, height and the
            // first duration are read from them.
            var r = FF.Run(FF.Ffprobe, "-v error -show_entries format=duration:stream=codec_type,codec_name,width,height -of default "
                + U.Q(file), 20000, null);
            var text = r.Out;
            double d = 0; int w2 = 0, h2 = 0; bool vok = false, aok = false;
            foreach (var line in text.Replace("\r", "").Split('\n')) {
                var t = line.Trim();
                if (t == "codec_name=h264") vok = true;
                if (t == "codec_name=aac") aok = true;
                if (t.StartsWith("width=")) w2 = (int)U.D(t.Substring(6), 0);
                if (t.StartsWith("height=")) h2 = (int)U.D(t.Substring(7), 0);
                if (t.StartsWith("duration=") && d == 0) d = U.D(t.Substring(9), 0);
            }
            var rd = FF.Run(FF.Ffprobe, "-v error -show_entries format=duration -of default=nw=1:nk=1 " + U.Q(file), 20000, null);
            // The bare duration from this second query replaces the value parsed above.
            d = U.D(rd.Out.Trim(), d);
            // 0.12 s of tolerance: a 17 s export passes anywhere from 16.88 to 17.12 s.
            Check(Near(d, dur, 0.12), what + ": duration " + U.F(dur) + "s", U.F(d));
            Check(w2 == w && h2 == h, what + ": " + w + "x" + h, w2 + "x" + h2);
            Check(vok && aok, what + ": H.264 video + AAC audio streams", "video=" + vok + " audio=" + aok);
        }

        /// <summary>Extracts one RGB pixel from a frame at time t.</summary>
        static byte[] Pixel(string file, double t, int x, int y) {
            // Every call reuses px.raw beside the checked file, and the file is deleted after
            // reading.
            var tmp = Path.Combine(Path.GetDirectoryName(file), "px.raw");
            // Seeks to t and crops 2x2 pixels at (x, y) as rgb24, giving 12 bytes. The first three
            // bytes are the R, G, B of the top-left pixel.
            var r = FF.Run(FF.Ffmpeg, "-hide_banner -loglevel error -y -ss " + U.F(t) + " -i " + U.Q(file)
                + " -frames:v 1 -vf \"crop=2:2:" + x + ":" + y + ",format=rgb24\" -f rawvideo " + U.Q(tmp), 20000, null);
            if (r.Code != 0 || !File.Exists(tmp)) return null;
            var b = File.ReadAllBytes(tmp);
            File.Delete(tmp);
            // Fewer than 3 bytes yields null, and every caller checks for null before indexing.
            return b.Length >= 3 ? b : null;
        }
    }
}
