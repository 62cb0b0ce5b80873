using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace Dratazo.Lens
{
    /// <summary>
    /// Every develop value of one photo. The groups (bit 1 &lt;&lt; g) are what copy, paste, sync,
    /// presets and the cards' reset buttons work on: 1 basic, 2 tone curve, 4 colour mix and
    /// black &amp; white, 8 detail, 16 effects, 32 crop and geometry.
    /// </summary>
    public class DevelopSettings
    {
        /// <summary>The eight colour-mix bands; BandHues are Processor's band centres.</summary>
        public static readonly string[] BandNames = { "Red", "Orange", "Yellow", "Green", "Aqua", "Blue", "Purple", "Magenta" };
        public static readonly double[] BandHues = { 0, 30, 60, 120, 180, 225, 275, 320 };
        public static readonly string[] GroupNames = { "Basic", "Tone curve", "Colour mix and black & white", "Detail", "Effects", "Crop and geometry" };

        // 1: basic
        public double Exposure, Temp, Tint, Contrast, Highlights, Shadows, Whites, Blacks, Clarity, Vibrance, Saturation;
        // 2: tone curve, points in 0..1
        public List<Point> Curve = DefaultCurve();
        // 4: colour mix and treatment
        public double[] HueAdj = new double[8], SatAdj = new double[8], LumAdj = new double[8];
        public bool BW;
        // 8: detail
        public double Sharpen, Noise;
        // 16: effects
        public double Vignette, VignetteMid = 50;
        // 32: crop and geometry
        public double Angle, CropL, CropT, CropR = 1, CropB = 1;
        public int Rot;
        public bool FlipH, FlipV;

        /// <summary>
        /// ScalarNames, Scalars() and SetScalars() must list the same 24 values in the same order.
        /// Attribute names and defaults are matched by position.
        /// </summary>
        static readonly string[] ScalarNames = { "exposure", "temp", "tint", "contrast", "highlights", "shadows", "whites", "blacks",
            "clarity", "vibrance", "saturation", "bw", "sharpen", "noise", "vignette", "vignetteMid",
            "angle", "cropL", "cropT", "cropR", "cropB", "rot", "flipH", "flipV" };
        /// <summary>
        /// Defaults come from a fresh instance. A changed field initialiser therefore changes what
        /// IsDefault accepts and what ToXml leaves out. It must stay declared after ScalarNames.
        /// </summary>
        static readonly double[] Defaults = new DevelopSettings().Scalars();

        double[] Scalars()
        {
            return new[] { Exposure, Temp, Tint, Contrast, Highlights, Shadows, Whites, Blacks, Clarity, Vibrance, Saturation, BW ? 1 : 0,
                Sharpen, Noise, Vignette, VignetteMid, Angle, CropL, CropT, CropR, CropB, Rot, FlipH ? 1 : 0, FlipV ? 1 : 0 };
        }

        void SetScalars(double[] v)
        {
            Exposure = v[0]; Temp = v[1]; Tint = v[2]; Contrast = v[3]; Highlights = v[4]; Shadows = v[5]; Whites = v[6]; Blacks = v[7];
            Clarity = v[8]; Vibrance = v[9]; Saturation = v[10]; BW = v[11] != 0; Sharpen = v[12]; Noise = v[13]; Vignette = v[14];
            // Rot is stored as a double in the array and truncated back to int.
            VignetteMid = v[15]; Angle = v[16]; CropL = v[17]; CropT = v[18]; CropR = v[19]; CropB = v[20]; Rot = (int)v[21];
            FlipH = v[22] != 0; FlipV = v[23] != 0;
        }

        public static List<Point> DefaultCurve() { return new List<Point> { new Point(0, 0), new Point(1, 1) }; }

        /// <summary>True while the curve runs along the diagonal from 0 to 1, i.e. changes nothing.</summary>
        public bool CurveIsLinear
        {
            get
            {
                if (Curve.Count < 2) return false;
                foreach (var p in Curve) if (Math.Abs(p.Y - p.X) > 1e-9) return false;
                // Points on the diagonal aren't enough: the curve must also reach x = 0 and x = 1.
                // (0.2,0.2)–(0.8,0.8) is not linear.
                return Curve.Min(p => p.X) <= 0 && Curve.Max(p => p.X) >= 1;
            }
        }

        public bool HslIsZero
        {
            get
            {
                for (int i = 0; i < 8; i++) if (HueAdj[i] != 0 || SatAdj[i] != 0 || LumAdj[i] != 0) return false;
                return true;
            }
        }

        public bool HasCrop { get { return CropL != 0 || CropT != 0 || CropR != 1 || CropB != 1; } }

        public bool IsDefault
        {
            get
            {
                var v = Scalars();
                for (int i = 0; i < v.Length; i++) if (v[i] != Defaults[i]) return false;
                return HslIsZero && CurveIsLinear;
            }
        }

        public DevelopSettings Clone()
        {
            var c = new DevelopSettings();
            // 63 sets all six group bits, 1 through 32.
            c.CopyFrom(this, 63);
            return c;
        }

        /// <summary>Copies the groups in the mask from src; arrays and the curve are copied, never shared.</summary>
        public void CopyFrom(DevelopSettings src, int groupMask)
        {
            if ((groupMask & 1) != 0)
            {
                Exposure = src.Exposure; Temp = src.Temp; Tint = src.Tint; Contrast = src.Contrast; Highlights = src.Highlights;
                Shadows = src.Shadows; Whites = src.Whites; Blacks = src.Blacks; Clarity = src.Clarity; Vibrance = src.Vibrance;
                Saturation = src.Saturation;
            }
            // Point is a struct, so the new list holds independent copies.
            if ((groupMask & 2) != 0) Curve = new List<Point>(src.Curve);
            if ((groupMask & 4) != 0)
            {
                HueAdj = (double[])src.HueAdj.Clone(); SatAdj = (double[])src.SatAdj.Clone(); LumAdj = (double[])src.LumAdj.Clone();
                BW = src.BW;
            }
            if ((groupMask & 8) != 0) { Sharpen = src.Sharpen; Noise = src.Noise; }
            if ((groupMask & 16) != 0) { Vignette = src.Vignette; VignetteMid = src.VignetteMid; }
            if ((groupMask & 32) != 0)
            {
                Angle = src.Angle; CropL = src.CropL; CropT = src.CropT; CropR = src.CropR; CropB = src.CropB;
                Rot = src.Rot; FlipH = src.FlipH; FlipV = src.FlipV;
            }
        }

        // -0 (a flipped straighten angle of 0) is written as 0.
        static string N(double v) { return (v == 0 ? 0 : v).ToString("R", CultureInfo.InvariantCulture); }
        static string List(double[] a) { return string.Join(" ", a.Select(N).ToArray()); }
        static string Points(List<Point> pts) { return string.Join(" ", pts.Select(p => N(p.X) + "," + N(p.Y)).ToArray()); }

        /// <summary>Every value in one string, so two settings are equal exactly when their keys are.</summary>
        public string Key()
        {
            // "|" separates the parts so a value can't shift from one list into the next and give
            // the same key.
            return List(Scalars()) + "|" + List(HueAdj) + "|" + List(SatAdj) + "|" + List(LumAdj) + "|" + Points(Curve);
        }

        /// <summary>The values that differ from the defaults, as attributes of a "develop" element.</summary>
        internal XElement ToXml()
        {
            var e = new XElement("develop");
            var v = Scalars();
            for (int i = 0; i < v.Length; i++) if (v[i] != Defaults[i]) e.SetAttributeValue(ScalarNames[i], N(v[i]));
            if (!HslIsZero)
            {
                e.SetAttributeValue("hue", List(HueAdj)); e.SetAttributeValue("sat", List(SatAdj)); e.SetAttributeValue("lum", List(LumAdj));
            }
            // Comparing the written text means a curve equal to the default is left out, even as a
            // new list.
            if (Points(Curve) != Points(DefaultCurve())) e.SetAttributeValue("curve", Points(Curve));
            return e;
        }

        internal static DevelopSettings FromXml(XElement e)
        {
            var s = new DevelopSettings();
            if (e == null) return s;
            var v = s.Scalars();
            for (int i = 0; i < v.Length; i++)
            {
                var a = e.Attribute(ScalarNames[i]);
                // A value that isn't a number throws. Absent attributes keep the defaults already
                // in v.
                if (a != null) v[i] = double.Parse(a.Value, CultureInfo.InvariantCulture);
            }
            s.SetScalars(v);
            ReadList((string)e.Attribute("hue"), s.HueAdj);
            ReadList((string)e.Attribute("sat"), s.SatAdj);
            ReadList((string)e.Attribute("lum"), s.LumAdj);
            var curve = (string)e.Attribute("curve");
            if (curve != null)
            {
                // A present curve replaces the default whole. An empty attribute gives an empty
                // curve, which CurveIsLinear treats as not linear.
                s.Curve = new List<Point>();
                foreach (var pt in curve.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var xy = pt.Split(',');
                    s.Curve.Add(new Point(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture)));
                }
            }
            return s;
        }

        static void ReadList(string text, double[] into)
        {
            if (text == null) return;
            var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Extra values are ignored and missing ones stay 0.
            for (int i = 0; i < parts.Length && i < into.Length; i++) into[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A named look. Applying it replaces the look groups and keeps crop and geometry.</summary>
    public class Preset
    {
        public string Name;
        public readonly bool BuiltIn;
        public DevelopSettings Settings;

        public Preset(string name, bool builtIn, DevelopSettings s)
        {
            Name = name;
            BuiltIn = builtIn;
            Settings = s;
        }

        /// <summary>
        /// 31 covers groups 1 to 16 and leaves out 32, crop and geometry.
        /// </summary>
        public void ApplyTo(DevelopSettings s) { s.CopyFrom(Settings, 31); }

        public static List<Preset> BuiltIns()
        {
            var golden = new DevelopSettings { Exposure = 0.1, Temp = 30, Tint = 6, Shadows = 15, Vibrance = 20, Vignette = -15 };
            // Index 1 is the Orange band.
            golden.SatAdj[1] = 15;
            return new List<Preset>
            {
                new Preset("Warm film", true, new DevelopSettings { Temp = 18, Tint = 4, Contrast = -8, Highlights = -20, Shadows = 12,
                    Vibrance = 10, Saturation = -6, Vignette = -12,
                    Curve = new List<Point> { new Point(0, 0.06), new Point(0.5, 0.52), new Point(1, 0.96) } }),
                new Preset("Crisp", true, new DevelopSettings { Contrast = 22, Whites = 8, Blacks = -8, Clarity = 25, Vibrance = 18, Sharpen = 40 }),
                new Preset("Mono contrast", true, new DevelopSettings { BW = true, Contrast = 38, Whites = 10, Blacks = -12, Clarity = 15 }),
                new Preset("Cool dusk", true, new DevelopSettings { Exposure = -0.15, Temp = -22, Tint = 8, Highlights = -15, Saturation = -8, Vignette = -18 }),
                new Preset("Matte fade", true, new DevelopSettings { Contrast = -15, Clarity = -5, Saturation = -15,
                    Curve = new List<Point> { new Point(0, 0.12), new Point(0.5, 0.52), new Point(1, 0.95) } }),
                new Preset("Golden hour", true, golden),
            };
        }
    }

    /// <summary>The user's own presets, kept in presets.xml in the data folder.</summary>
    public static class PresetStore
    {
        static string File { get { return Path.Combine(LensPaths.DataDir, "presets.xml"); } }

        /// <summary>A missing or unreadable file gives an empty list.</summary>
        public static List<Preset> LoadUser()
        {
            var list = new List<Preset>();
            try
            {
                // The File property hides System.IO.File in this class, hence the full name.
                if (!System.IO.File.Exists(File)) return list;
                foreach (var e in XDocument.Load(File).Root.Elements("preset"))
                    list.Add(new Preset((string)e.Attribute("name") ?? "Preset", false, DevelopSettings.FromXml(e.Element("develop"))));
            }
            catch { }
            return list;
        }

        public static void SaveUser(List<Preset> presets)
        {
            // This overwrites the whole file with the given list. Errors are not caught here. A
            // preset with default settings writes an empty develop element, which loads back as
            // defaults.
            new XDocument(new XElement("presets", presets.Select(p =>
                new XElement("preset", new XAttribute("name", p.Name), p.Settings.ToXml())))).Save(File);
        }
    }
}
