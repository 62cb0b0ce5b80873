/*
 * Times a fixed set of image operations on one synthetic proxy image and writes one "name: N ms"
 * line per operation to outFile, then returns 0. Each case runs three timed passes and reports
 * their mean. The full-render cases and the blur also make one untimed call first, so that call is
 * left out of the average.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Dratazo.Lens {
internal static class Bench {
    public static int Run(string outFile) {
        var sb = new StringBuilder();
        var proxy = Samples.Render("meadow", 5, 1600, 1067, 4);
        // Helper for the full-render cases: it makes one untimed Processor.Render call, then
        // averages three timed calls with the same proxy and settings.
        Action<string, DevelopSettings> time = (name, s) => {
            Processor.Render(proxy, s, true);  // warm
            var w = Stopwatch.StartNew();
            for (int i = 0; i < 3; i++) Processor.Render(proxy, s, true);
            // ElapsedMilliseconds is a long, so dividing by 3 truncates. For example, a 100 ms
            // total is reported as 33 ms.
            sb.AppendLine(name + ": " + (w.ElapsedMilliseconds / 3) + " ms");
        };
        // pieces
        float[] buf = new float[proxy.W * proxy.H];
        // The buffer is all zeros and matches the proxy's pixel count. This first call stays
        // outside the stopwatch, in the same way as the warm-up in the time helper.
        Processor.BoxBlur(buf, proxy.W, proxy.H, 19, 2);
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 3; i++) Processor.BoxBlur(buf, proxy.W, proxy.H, 19, 2);
        sb.AppendLine("boxblur x2: " + (sw.ElapsedMilliseconds / 3) + " ms");
        sw.Restart();
        // Each pass allocates three proxy-sized float buffers and reads and writes one element of
        // them. The reported figure is therefore the cost of allocating and zeroing them.
        for (int i = 0; i < 3; i++) { var a=new float[proxy.W*proxy.H]; var c=new float[proxy.W*proxy.H]; var d=new float[proxy.W*proxy.H]; a[5]=c[5]+d[5]; }
        sb.AppendLine("alloc 3 arrays: " + (sw.ElapsedMilliseconds / 3) + " ms");
        sw.Restart();
        for (int i = 0; i < 3; i++) proxy.ToBitmap();
        sb.AppendLine("ToBitmap: " + (sw.ElapsedMilliseconds / 3) + " ms");
        sw.Restart();
        for (int i = 0; i < 3; i++) Histogram.Of(proxy);
        sb.AppendLine("Histogram: " + (sw.ElapsedMilliseconds / 3) + " ms");
        // full renders
        time("exposure", new DevelopSettings { Exposure = 0.5 });
        time("tone", new DevelopSettings { Contrast = 20, Shadows = 20 });
        time("tone+exp", new DevelopSettings { Contrast = 20, Exposure = 0.3 });
        // Sets one entry of each per-band array: saturation at index 2 and hue at index 3.
        var hsl = new DevelopSettings(); hsl.SatAdj[2] = 20; hsl.HueAdj[3] = 10;
        time("hsl", hsl);
        time("vib+sat", new DevelopSettings { Vibrance = 20, Saturation = 10 });
        time("angle", new DevelopSettings { Angle = 2 });
        time("clarity", new DevelopSettings { Clarity = 30 });
        time("sharpen", new DevelopSettings { Sharpen = 30 });
        time("noise", new DevelopSettings { Noise = 30 });
        time("vignette", new DevelopSettings { Vignette = -30 });
        File.WriteAllText(outFile, sb.ToString());
        return 0;
    }
}
}
