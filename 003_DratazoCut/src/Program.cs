/*
 * Starts the editor window or one of two headless modes, and holds the settings and graph builder
 * used for rendering. GraphBuilder.Build is the only entry point: it fixes the render range and an
 * even-sized canvas, then builds video and, if enabled, audio. Both passes append to one ffmpeg
 * input list and one filter graph, sharing the input index and label counters. Video stacks each
 * track's clip runs over a black base, and each run crossfades per-clip streams. Audio trims,
 * shifts and fades each clip, then mixes them over silence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Dratazo.Common;

namespace Dratazo.Cut
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Headless modes for testing/automation (not user-facing).
            if (args.Length >= 2 && args[0] == "--selftest")
                return SelfTest.Run(args[1]);
            if (args.Length >= 2 && args[0] == "--sample")
                return SelfTest.MakeSample(args[1]);
            // The first argument counts as a file to open only if it does not start with "--"; the
            // full args array still goes to the window.
            string openPath = args.Length > 0 && !args[0].StartsWith("--") ? args[0] : null;
            return AppHost.Run(Palette.Dark("#C77D9B"),
                () => new CutWindow(openPath, args));
        }
    }

    /// <summary>
    /// A plain settings holder. When End is not past Start, Build renders up to the project
    /// duration.
    /// </summary>
    public class RenderSettings
    {
        public int OutW = 1920, OutH = 1080;
        public double Start, End;          // timeline range
        public bool Still;                 // single PNG frame
        public bool Titles = true;
        public bool Audio = true;
        public int Crf = 20;
        public int AudioKbps = 192;
        public string X264Preset = "medium";
        /// <summary>
        /// Folder that receives title PNGs and concat lists; WriteTitleFrames needs it set.
        /// </summary>
        public string WorkDir;
    }

    /// <summary>
    /// Turns a Project into an ffmpeg filtergraph over N inputs.
    /// Guarantees: video is continuous gap-free CFR at Fps covering the whole
    /// requested range (black where nothing), audio likewise covers the range
    /// (silence where nothing) and stays sample-aligned with the video.
    /// </summary>
    public class GraphBuilder
    {
        /// <summary>
        /// Each input's arguments are followed by a space, in the same order as the indices
        /// AddInput hands out.
        /// </summary>
        private readonly System.Text.StringBuilder _in = new System.Text.StringBuilder();
        private readonly System.Text.StringBuilder _g = new System.Text.StringBuilder();
        /// <summary>
        /// ffmpeg numbers inputs in the order they appear, so this counter is the index used in
        /// "[n:v]" or "[n:a]" references.
        /// </summary>
        private int _inputs;
        /// <summary>
        /// Used for filter labels and also for title folder names, so every label in the graph and
        /// every folder is unique.
        /// </summary>
        private int _lbl;

        private Project P;
        private RenderSettings S;
        private int CW, CH;       // canvas = project size fit into output size
        private double Fps;
        private double RS, RE;    // requested range
        public double Length => RE - RS;

        /// <summary>
        /// HasVisual is set once any run is overlaid, and HasAudio once any audio clip is added.
        /// </summary>
        public bool HasVisual, HasAudio;
        public int TitleFrames;   // count of unique title frames written

        public string InputArgs => _in.ToString();
        public string Graph => _g.ToString();
        public string VideoLabel = "vout", AudioLabel = "aout";

        // whether segments are composited with alpha (title/image/transform/fade)
        private bool _alpha = true;
        /// <summary>
        /// _alpha is set by BuildRun before its segments are built, so every ClipStream and
        /// Geometry call for one run uses the same pixel format.
        /// </summary>
        private string Fmt => _alpha ? "yuva420p" : "yuv420p";

        private class Seg
        {
            public Clip C;
            public double S0, S1;
            public string Label;
        }

        /// <summary>
        /// Rounds, drops to even and never returns less than 2: 5.6 gives 6, 7.4 gives 7 and then
        /// 6, and 1 gives 2.
        /// </summary>
        private static int Even(double v)
        {
            int x = (int)Math.Round(v);
            return Math.Max(2, x - x % 2);
        }

        /// <summary>
        /// Floors, then removes an odd remainder: 7.9 gives 6. For a negative odd value, C#
        /// remainder keeps the sign, so -2.5 floors to -3 and gives -2; callers wrap the result in
        /// Math.Max(0, ...).
        /// </summary>
        private static int EvenFloor(double v)
        {
            int x = (int)Math.Floor(v);
            return x - x % 2;
        }

        private string L(string prefix) { return prefix + (_lbl++); }

        /// <summary>
        /// Returns the index this input will have in the ffmpeg command.
        /// </summary>
        private int AddInput(string args)
        {
            _in.Append(args).Append(' ');
            return _inputs++;
        }

        // Statements are separated, not terminated: ffmpeg reads a trailing ";" as an empty filter.
        private void Line(string s) { if (_g.Length > 0) _g.Append(";\n"); _g.Append(s); }

        public static GraphBuilder Build(Project p, RenderSettings s)
        {
            var b = new GraphBuilder();
            b.P = p; b.S = s; b.Fps = p.Fps;
            b.RS = Math.Max(0, s.Start);
            // With End not after Start, the range runs to the project duration, with at least one
            // frame. For example, Duration 10 gives RE = 10, and Duration 0 at 25 fps gives RE =
            // 0.04.
            b.RE = (s.End > b.RS) ? s.End : Math.Max(b.RS + 1.0 / p.Fps, p.Duration);
            // fit project canvas into output, even dims
            double f = Math.Min((double)s.OutW / p.Width, (double)s.OutH / p.Height);
            // Example: a 1280x720 project into 1920x1080 gives f = 1.5 and a 1920x1080 canvas. A
            // 1000x1000 project gives f = 1.08 and a 1080x1080 canvas. The Min keeps each side
            // within the even-floored output size.
            b.CW = Math.Min(Even(p.Width * f), s.OutW - (s.OutW % 2));
            b.CH = Math.Min(Even(p.Height * f), s.OutH - (s.OutH % 2));
            b.BuildVideo();
            if (s.Audio) b.BuildAudio();
            return b;
        }

        // --- video ---
        private void BuildVideo()
        {
            double dur = RE - RS;
            // gap-free base canvas covering the whole range
            Line("color=c=black:s=" + CW + "x" + CH + ":r=" + U.F(Fps) + ":d=" + U.F(dur) + ",format=yuv420p[base]");
            string cur = "base";
            double tol = 1.0 / Fps;
            foreach (var tr in P.VideoBottomUp)
            {
                // Tracks are skipped when P.TrackAudible is false.
                if (!P.TrackAudible(tr)) continue;
                // Audio clips are dropped, titles are kept only if S.Titles is set, and other
                // clips need media that exists and is not Missing.
                var clips = tr.Clips.Where(c => c.Kind != ClipKind.Audio && !(c.Kind == ClipKind.Title && !S.Titles))
                                    .Where(c => c.Kind == ClipKind.Title
                                        || (P.FindMedia(c.MediaId) != null && !P.FindMedia(c.MediaId).Missing))
                                    .OrderBy(c => c.Start).ToList();
                // group (near-)abutting clips into runs for transitions
                List<List<Clip>> runs = new List<List<Clip>>();
                // Parallel to runs: entry k holds the crossfade length into clip k of that run,
                // and the first entry of each run is 0.
                List<List<double>> runTrans = new List<List<double>>();
                foreach (var c in clips)
                {
                    double xdur = 0;
                    if (runs.Count > 0)
                    {
                        var last = runs[runs.Count - 1];
                        var prev = last[last.Count - 1];
                        // A clip joins the previous run only if it has a transition and starts
                        // within half a frame of the previous end. The length is capped by both
                        // durations and floored at two frames. At 25 fps, TransDur 1 with clips of
                        // 3 s and 0.5 s gives 0.5.
                        if (c.Trans != null && Math.Abs(prev.End - c.Start) < tol / 2)
                            xdur = Math.Max(2 * tol, Math.Min(c.TransDur, Math.Min(prev.Duration, c.Duration)));
                    }
                    if (xdur > 0) { runs[runs.Count - 1].Add(c); runTrans[runTrans.Count - 1].Add(xdur); }
                    else { runs.Add(new List<Clip> { c }); runTrans.Add(new List<double> { 0 }); }
                }
                for (int ri = 0; ri < runs.Count; ri++)
                {
                    string rv = BuildRun(runs[ri], runTrans[ri]);
                    if (rv == null) continue;
                    string o = L("c");
                    // Each run goes on top of the current result, so later tracks and runs cover
                    // earlier ones. eof_action=pass shows what is below once a run ends.
                    Line("[" + cur + "][" + rv + "]overlay=x=0:y=0:eof_action=pass:format=auto[" + o + "]");
                    cur = o; HasVisual = true;
                }
            }
            // letterbox/pillarbox onto output size
            string tail = "[" + cur + "]";
            // Centers the canvas. A 1080-wide canvas in a 1920-wide output is padded 420 pixels on
            // the left.
            if (CW != S.OutW || CH != S.OutH)
                tail += "pad=" + S.OutW + ":" + S.OutH + ":" + ((S.OutW - CW) / 2) + ":" + ((S.OutH - CH) / 2) + ":color=black,";
            Line(tail + "setsar=1,format=yuv420p[" + VideoLabel + "]");
        }

        // Renders one contiguous run of clips into a gap-free segment
        // covering the requested range. Returns the segment label ("r123").
        private string BuildRun(List<Clip> run, List<double> trans)
        {
            double one = 1.0 / Fps;
            // Works on copies, so the removals below leave the caller's lists unchanged.
            run = new List<Clip>(run);
            trans = new List<double>(trans);
            // drop clips entirely outside the render range (snap-epsilon can leave slivers)
            while (run.Count > 1 && run[1].Start + trans[1] / 2 <= RS) { run.RemoveAt(0); trans.RemoveAt(0); trans[0] = 0; }
            // Drops trailing clips whose crossfade midpoint is at or after RE.
            while (run.Count > 1 && run[run.Count - 1].Start - trans[trans.Count - 1] / 2 >= RE) { run.RemoveAt(run.Count - 1); trans.RemoveAt(trans.Count - 1); }

            var segs = new List<Seg>();
            for (int i = 0; i < run.Count; i++)
            {
                var c = run[i];
                double lo = i > 0 ? trans[i] / 2 : 0; // extend backward into fade-in
                double hi = i < run.Count - 1 ? trans[i + 1] / 2 : 0; // extend forward into fade-out
                // Neighbours overlap by the full transition. Clips 0–5 and 5–10 with a 1 s
                // transition give segments 0–5.5 and 4.5–10.
                segs.Add(new Seg { C = c, S0 = c.Start - lo, S1 = c.End + hi });
            }
            var first = segs[0];
            var last = segs[segs.Count - 1];
            // A null result tells BuildVideo to skip this run.
            if (last.S1 <= RS + 1e-6 || first.S0 >= RE - 1e-6) return null;

            // pre-roll: first frame must be the first source frame (or the fade-in
            // start) so fades composite over black from frame 0 without offset loss
            double pre = (segs.Count > 1) ? segs[1].S0 : first.S1 - one;
            // Fades and titles pull the pre-roll back to the clip start, so the fade is rendered
            // from its beginning and trimmed later.
            if (first.C.FadeIn > 0) pre = Math.Min(pre, first.C.Start);
            if (first.C.FadeOut > 0) pre = Math.Min(pre, first.C.End - first.C.FadeOut);
            if (first.C.Kind == ClipKind.Title) pre = Math.Min(pre, first.C.Start);
            // Example: a single clip 2–8 at 25 fps with RS = 5 gives pre = 7.96 and S0 = 5. With a
            // fade-in, pre becomes 2, so S0 = 2.
            first.S0 = Math.Max(first.S0, Math.Min(RS, pre));
            // tail: last frame must be the last source frame so the next clip's
            // pre-roll (or our own fade-out) covers the seam
            double post = (segs.Count > 1) ? segs[segs.Count - 2].S1 : last.S0 + one;
            if (last.C.FadeOut > 0) post = Math.Max(post, last.C.End);
            // Ends at RE plus one frame unless the tail needs to reach further, and never past the
            // segment's own end.
            last.S1 = Math.Min(last.S1, Math.Max(RE + one, post));
            // Every segment keeps at least one frame.
            if (last.S1 - last.S0 < one) last.S1 = last.S0 + one;

            // The choice is made once for the whole run, so every segment in the xfade chain has
            // the same pixel format.
            _alpha = segs.Any(x => NeedsAlpha(x.C));
            foreach (var x in segs)
                x.Label = ClipStream(x.C, x.S0, x.S1);

            // xfade chain
            string v = segs[0].Label;
            double v0 = segs[0].S0;
            for (int k = 1; k < segs.Count; k++)
            {
                string o = L("x");
                // The chained output's timeline starts at v0, so each offset is measured from
                // there. In the 0–5.5 and 4.5–10 example, the offset is 4.5 and the duration 1.
                double off = segs[k].S0 - v0;
                Line("[" + v + "][" + segs[k].Label + "]xfade=transition=" + XfadeName(segs[k].C.Trans) +
                     ":duration=" + U.F(trans[k]) + ":offset=" + U.F(off) + "[" + o + "]");
                v = o;
            }
            string fin = L("r");
            // trim pre-roll, rebase to range start
            string trimF = "";
            double local0 = v0 - RS;
            // A chain that starts before RS loses its pre-roll; a later one is shifted to its
            // place in the range. v0 = 2 with RS = 5 trims 3 s, and v0 = 7 shifts the run by +2 s.
            if (local0 < 0) { trimF = "trim=start=" + U.F(-local0) + ","; local0 = 0; }
            Line("[" + v + "]" + trimF + "setpts=PTS-STARTPTS+" + U.F(local0) + "/TB[" + fin + "]");
            return fin;
        }

        /// <summary>
        /// Any value not listed, including null, becomes a plain fade.
        /// </summary>
        private static string XfadeName(string t)
        {
            switch (t) { case "fadeblack": return "fadeblack"; case "slide": return "slideleft"; case "wipe": return "wipeleft"; }
            return "fade";
        }

        private bool NeedsAlpha(Clip c)
        {
            if (c.Kind == ClipKind.Title || c.Kind == ClipKind.Image) return true;
            if (c.Opacity < 0.999 || c.FadeIn > 0 || c.FadeOut > 0) return true;
            if (c.PosX != 0 || c.PosY != 0 || c.CropL > 0 || c.CropT > 0 || c.CropR > 0 || c.CropB > 0) return true;
            var m = P.FindMedia(c.MediaId);
            // When media size is unknown, the clip is composited with alpha.
            if (m == null || m.Width <= 0 || m.Height <= 0) return true;
            // anything that doesn't cover the whole canvas needs a transparent
            // surround to composite over the tracks below
            double f = Math.Min((double)CW / m.Width, (double)CH / m.Height) * c.Scale;
            // On a 1920x1080 canvas, 1280x720 media at scale 1 fits to 1920x1080 and needs no
            // alpha. At scale 0.5 it becomes 960x540 and needs alpha.
            return Even(m.Width * f) < CW || Even(m.Height * f) < CH;
        }

        // One clip rendered over its (handle-extended) range as a gap-free
        // stream with opacity and fades baked in.
        private string ClipStream(Clip c, double s0, double s1)
        {
            double cd = s1 - s0;
            string o = L("v");
            var b = new System.Text.StringBuilder();
            var m = P.FindMedia(c.MediaId);
            if (c.Kind == ClipKind.Title)
            {
                // The offset into the title is passed in, so its frames line up with s0.
                string list = WriteTitleFrames(c, s0 - c.Start, cd);
                int ti = AddInput("-f concat -safe 0 -i " + U.Q(list));
                b.Append("[" + ti + ":v]fps=" + U.F(Fps) + ",format=" + Fmt);
            }
            else if (c.Kind == ClipKind.Image)
            {
                // The image loops for two extra frames, so the later trim always has enough
                // frames.
                int ii = AddInput("-loop 1 -framerate " + U.F(Fps) + " -t " + U.F(cd + 2.0 / Fps) + " -i " + U.Q(m.Path));
                b.Append("[" + ii + ":v]fps=" + U.F(Fps) + ",setpts=PTS-STARTPTS");
                b.Append(Effects(c)).Append(Geometry(c, m.Width, m.Height));
            }
            else
            {
                double sp = c.Speed;
                // Timeline offsets are scaled by speed into source time. With In 10, Start 4, s0
                // 3.5, s1 9 and speed 2, this gives inA 9 and inB 20.
                double inA = c.In + (s0 - c.Start) * sp;
                double inB = c.In + (s1 - c.Start) * sp;
                // Clamps to the media. With In 0 instead, inA is -1, s becomes 0 and lead is 0.5 s
                // of timeline time.
                double s = Math.Max(0, inA), e = Math.Min(m.Duration, inB);
                // too short for a following setpts/fps chain: pull the trim window
                // in-bounds and stretch it so it still yields a source frame
                if (e - s < sp / Fps)
                {
                    s = Math.Max(0, Math.Min(s, m.Duration - sp / Fps));
                    e = Math.Min(m.Duration, s + sp / Fps);
                }
                double lead = Math.Max(0, (s - inA) / sp);
                double tail = Math.Max(0, (inB - e) / sp);
                // The extra frame in -t leaves slack for the fps filter.
                int ii = AddInput("-ss " + U.F(s) + " -t " + U.F(e - s + 1.0 / Fps) + " -i " + U.Q(m.Path));
                // Dividing timestamps by speed plays the source faster or slower.
                b.Append("[" + ii + ":v]setpts=(PTS-STARTPTS)/" + U.F(sp) + ",fps=" + U.F(Fps));
                b.Append(Effects(c)).Append(Geometry(c, m.Width, m.Height));
                // Edge frames are cloned to fill timeline time with no source, with one spare
                // frame at the end.
                if (lead > 0.5 / Fps || tail > 0.5 / Fps)
                    b.Append(",tpad=start_duration=" + U.F(lead) + ":start_mode=clone:stop_duration=" + U.F(tail + 1.0 / Fps) + ":stop_mode=clone");
            }
            // Every clip stream ends exactly cd seconds long, starting at 0.
            b.Append(",trim=duration=" + U.F(cd) + ",setpts=PTS-STARTPTS");
            // aa scales the alpha channel, so the tracks below show through.
            if (c.Opacity < 0.999) b.Append(",colorchannelmixer=aa=" + U.F(U.Clamp(c.Opacity, 0, 1)));
            if (c.FadeIn > 0)
            {
                // ls is the clip start relative to the segment start. A fade that finished before
                // the segment start is skipped, and the start time is clamped to 0.
                double ls = c.Start - s0;
                if (ls + c.FadeIn > 0)
                    b.Append(",fade=t=in:st=" + U.F(Math.Max(0, ls)) + ":d=" + U.F(c.FadeIn) + ":alpha=1");
            }
            if (c.FadeOut > 0)
            {
                double le = c.End - c.FadeOut - s0;
                // The fade-out starts FadeOut seconds before the clip end, measured from s0 and
                // clamped to 0.
                b.Append(",fade=t=out:st=" + U.F(Math.Max(0, le)) + ":d=" + U.F(c.FadeOut) + ":alpha=1");
            }
            b.Append(",format=" + Fmt + "[" + o + "]");
            Line(b.ToString());
            return o;
        }

        private string Effects(Clip c)
        {
            var b = new System.Text.StringBuilder();
            // eq is added only when a value differs from its neutral default, and each value is
            // clamped.
            if (c.Brightness != 0 || c.Contrast != 1 || c.Saturation != 1)
                b.Append(",eq=brightness=" + U.F(U.Clamp(c.Brightness, -1, 1))
                    + ":contrast=" + U.F(U.Clamp(c.Contrast, 0, 3))
                    + ":saturation=" + U.F(U.Clamp(c.Saturation, 0, 3)));
            if (c.BW) b.Append(",hue=s=0");
            return b.ToString();
        }

        private string Geometry(Clip c, int w, int h)
        {
            // When the source size is unknown, the canvas size is used.
            if (w <= 0 || h <= 0) { w = CW; h = CH; }
            double fit = Math.Min((double)CW / w, (double)CH / h) * U.Clamp(c.Scale, 0.05, 8);
            double dw = Math.Max(2, Even(w * fit)), dh = Math.Max(2, Even(h * fit));
            // cx and cy place the scaled box centered and then shifted by PosX and PosY as
            // fractions of the canvas.
            double cx = (CW - dw) / 2 + c.PosX * CW;
            double cy = (CH - dh) / 2 + c.PosY * CH;
            // Crops are fractions of the scaled box, clamped to 0–0.95. cr and cb are the right
            // and bottom edges, not widths.
            double cl = dw * U.Clamp(c.CropL, 0, 0.95), ct = dh * U.Clamp(c.CropT, 0, 0.95);
            double cr = dw * (1 - U.Clamp(c.CropR, 0, 0.95)), cb = dh * (1 - U.Clamp(c.CropB, 0, 0.95));
            // visible (cropped + clipped to canvas) source window in scaled coords
            cl = Math.Max(cl, -cx); ct = Math.Max(ct, -cy);
            // Clips the window to the canvas. With CW 1920, dw 960 and PosX 0.75, cx = 1920, so cr
            // = 0 and vw = 0.
            cr = Math.Min(cr, CW - cx); cb = Math.Min(cb, CH - cy);
            int vx = Math.Max(0, EvenFloor(cl));
            int vy = Math.Max(0, EvenFloor(ct));
            int vw = EvenFloor(cr - vx);
            int vh = EvenFloor(cb - vy);

            var b = new System.Text.StringBuilder();
            // Scales to the fitted box before any crop or pad.
            b.Append(",scale=" + (int)dw + ":" + (int)dh + ":flags=bicubic,setsar=1");

            // blur radius scaled to a 1920-wide canvas, capped below the box size
            int br = 0;
            if (c.Blur > 0)
            {
                // The radius is proportional to canvas width, so Blur 10 on a 960-wide canvas
                // gives 5. It is capped below half the smaller box side and is at least 1.
                br = (int)Math.Max(1, Math.Min(c.Blur * CW / 1920, Math.Min(dw, dh) / 2 - 1));
                b.Append(",boxblur=" + br + ":2");
            }

            b.Append(",format=" + Fmt);
            // A window with nothing visible still produces a stream: a 2x2 transparent patch
            // padded to the canvas.
            if (vw < 2 || vh < 2)
            {
                b.Append(",crop=2:2:0:0,colorchannelmixer=aa=0,pad=" + CW + ":" + CH + ":0:0:color=black@0");
                return b.ToString();
            }
            // The visible window's canvas position is clamped so the window always fits inside the
            // canvas.
            int tx = Math.Max(0, EvenFloor(cx + vx)), ty = Math.Max(0, EvenFloor(cy + vy));
            tx = Math.Min(tx, CW - vw); ty = Math.Min(ty, CH - vh);
            // Crops only when part of the scaled box is hidden.
            if (vw != (int)dw || vh != (int)dh)
                b.Append(",crop=" + vw + ":" + vh + ":" + vx + ":" + vy);

            // Pads to canvas size with a transparent surround unless the window already fills the
            // canvas at the origin.
            if (vw != CW || vh != CH || tx != 0 || ty != 0)
                b.Append(",pad=" + CW + ":" + CH + ":" + tx + ":" + ty + ":color=black@0");
            return b.ToString();
        }

        // --- titles ---
        // Renders the title's text box into PNGs and returns an ffconcat file
        // listing them with per-frame durations. Frames only cover [start,end]
        // of the title clip.
        private string WriteTitleFrames(Clip c, double local0, double len)
        {
            // The counter in the folder name keeps repeated renders of one title apart.
            string dir = Path.Combine(S.WorkDir, "title-" + c.Id + "-" + (_lbl++));
            Directory.CreateDirectory(dir);
            // The frame count is at least 1.
            int n = Math.Max(1, (int)Math.Round(len * Fps));
            var list = new System.Text.StringBuilder("ffconcat version 1.0\n");
            string prevKey = null, lastFile = null;
            int run = 0, file = 0;
            // Writes the previous PNG with the duration of its run of identical frames.
            Action flush = () =>
            {
                if (lastFile == null) return;
                list.Append("file '" + Path.GetFileName(lastFile) + "'\nduration " + U.F(run / Fps) + "\n");
            };
            for (int i = 0; i < n; i++)
            {
                // Sample times are clamped to the title's own duration.
                double at = U.Clamp(local0 + i / Fps, 0, c.Duration);
                string key = TitleArt.StateKey(c, at, CH);
                // Frames whose state key matches the previous one reuse that PNG, so only changes
                // are rendered. 50 identical frames at 25 fps give one PNG lasting 2 s.
                if (key == prevKey) { run++; continue; }
                flush();
                prevKey = key; run = 1;
                lastFile = Path.Combine(dir, string.Format("t_{0:00000}.png", file++));
                TitleArt.RenderPng(c, CW, CH, at, lastFile);
                TitleFrames++;
            }
            flush();
            // last file needs a duration line too (concat demuxer quirk)
            list.Append("file '" + Path.GetFileName(lastFile) + "'\nduration " + U.F(1.0 / Fps) + "\n");
            string listPath = Path.Combine(dir, "list.ffconcat");
            File.WriteAllText(listPath, list.ToString());
            return listPath;
        }

        // --- audio ---
        private void BuildAudio()
        {
            double length = RE - RS;
            double one = 1.0 / Fps;
            // base: silence for the whole range
            Line("anullsrc=r=48000:cl=stereo,atrim=0:" + U.F(length) + "[abase]");
            // abase comes first, so amix's duration=first ties the mix length to the silent base.
            var labels = new List<string> { "abase" };

            foreach (var tr in P.AudioTracks)
            {
                if (!P.TrackAudible(tr)) continue;
                // Every clip on the audio tracks is considered, ordered by start.
                var clips = tr.Clips.OrderBy(c => c.Start).ToList();
                for (int ci = 0; ci < clips.Count; ci++)
                {
                    var c = clips[ci];
                    var m = P.FindMedia(c.MediaId);
                    if (m == null || m.Missing || !m.HasAudio || c.Volume <= 0) continue;
                    Clip prev = ci > 0 ? clips[ci - 1] : null;
                    Clip next = ci < clips.Count - 1 ? clips[ci + 1] : null;
                    double lo = 0, hi = 0;
                    // lo and hi are half-crossfade handles, found with the same rule as video
                    // runs.
                    if (prev != null && c.Trans != null && Math.Abs(prev.End - c.Start) < one / 2)
                        lo = Math.Max(2 * one, Math.Min(c.TransDur, Math.Min(prev.Duration, c.Duration))) / 2;
                    if (next != null && next.Trans != null && Math.Abs(c.End - next.Start) < one / 2)
                        hi = Math.Max(2 * one, Math.Min(next.TransDur, Math.Min(c.Duration, next.Duration))) / 2;
                    double s0 = c.Start - lo, s1 = c.End + hi;
                    if (s1 <= RS || s0 >= RE) continue;

                    // audio fade window: crossfades if there is handle overlap,
                    // otherwise the clip's own fade-in/out (not pushed to the
                    // render edge), else a single frame at the edge
                    double fi = lo > 0 ? s0 : (c.FadeIn > 0 ? c.Start : c.End);
                    // The fade window start is pulled back to include any fade-out or a following
                    // crossfade.
                    if (hi > 0) fi = Math.Min(fi, c.End - hi);
                    if (c.FadeOut > 0) fi = Math.Min(fi, c.End - c.FadeOut);
                    // Starts at RS, or earlier if a fade window needs it, but never before the
                    // extended clip start.
                    double local0 = Math.Max(s0, Math.Min(RS, fi));
                    // Example: a clip 2–8 with no fades or transitions, RS 0 and RE 10 gives fi =
                    // 8, local0 = 2 and local1 = 8.
                    double local1 = Math.Min(s1, Math.Max(RE, hi > 0 ? s1 : (c.FadeOut > 0 ? c.End : local0 + one)));
                    double ll = local1 - local0;
                    // Windows shorter than half a frame are skipped.
                    if (ll < one / 2) continue;

                    double sp = c.Speed;
                    double inA = c.In + (local0 - c.Start) * sp;
                    double inB = c.In + (local1 - c.Start) * sp;
                    double s = Math.Max(0, inA), e = Math.Min(m.Duration, inB);
                    // Source windows under 10 ms are skipped.
                    if (e - s < 0.01) continue;
                    double lead = Math.Max(0, (s - inA) / sp);

                    int ii = AddInput("-ss " + U.F(s) + " -t " + U.F(e - s) + " -i " + U.Q(m.Path));
                    // Converts to the same format as the silent base before any processing.
                    var b = new System.Text.StringBuilder("[" + ii + ":a]asetpts=PTS-STARTPTS,aformat=sample_fmts=fltp:sample_rates=48000:channel_layouts=stereo");
                    b.Append(Tempo(sp));
                    // Delays every channel by the timeline time that has no source.
                    if (lead > 0.001) b.Append(",adelay=" + (int)Math.Round(lead * 1000) + ":all=1");
                    // Pads and trims to exactly ll seconds, so every clip stream has a known
                    // length.
                    b.Append(",apad=whole_dur=" + U.F(ll) + ",atrim=0:" + U.F(ll) + ",asetpts=PTS-STARTPTS");
                    if (Math.Abs(c.Volume - 1) > 0.001) b.Append(",volume=" + U.F(c.Volume));
                    // A crossfade-in runs over the full transition (2 × lo) from the extended
                    // start. Without one, the clip's own fade-in is used.
                    if (lo > 0) b.Append(",afade=t=in:st=" + U.F(Math.Max(0, s0 - local0)) + ":d=" + U.F(2.0 * lo));
                    else if (c.FadeIn > 0) b.Append(",afade=t=in:st=" + U.F(Math.Max(0, c.Start - local0)) + ":d=" + U.F(c.FadeIn));
                    // A crossfade-out ends at the extended end s1 and lasts 2 × hi.
                    if (hi > 0) b.Append(",afade=t=out:st=" + U.F(Math.Max(0, (s1 - 2 * hi) - local0)) + ":d=" + U.F(2.0 * hi));
                    else if (c.FadeOut > 0) b.Append(",afade=t=out:st=" + U.F(Math.Max(0, (c.End - c.FadeOut) - local0)) + ":d=" + U.F(c.FadeOut));
                    double off = local0 - RS; // position within range
                    // The delay in milliseconds places the clip within the mix.
                    int delay = (int)Math.Round(off * 1000);
                    if (delay > 0) b.Append(",adelay=" + delay + ":all=1");
                    string o = L("a");
                    Line(b + "[" + o + "]");
                    labels.Add(o);
                    HasAudio = true;
                }
            }
            // With no clips, the silence passes straight through.
            if (labels.Count == 1) Line("[abase]anull[" + AudioLabel + "]");
            else
            {
                // normalize=0 sums inputs without scaling them down. The final atrim keeps the mix
                // exactly the range length.
                Line(string.Join("", labels.Select(x => "[" + x + "]")) +
                     "amix=inputs=" + labels.Count + ":normalize=0:duration=first:dropout_transition=0,atrim=0:" +
                     U.F(length) + "[" + AudioLabel + "]");
            }
        }

        /// <summary>
        /// Chains atempo steps within 0.5–2.0: speed 3 gives ",atempo=2,atempo=1.5", and 0.3 gives
        /// ",atempo=0.5,atempo=0.6".
        /// </summary>
        private static string Tempo(double sp)
        {
            if (Math.Abs(sp - 1) < 1e-6) return "";
            // atempo accepts 0.5..2.0 per instance
            var b = new System.Text.StringBuilder();
            double s = sp;
            while (s < 0.5) { b.Append(",atempo=0.5"); s /= 0.5; }
            while (s > 2.0) { b.Append(",atempo=2"); s /= 2.0; }
            if (Math.Abs(s - 1) > 1e-6) b.Append(",atempo=" + U.F(s));
            return b.ToString();
        }
    }
}
