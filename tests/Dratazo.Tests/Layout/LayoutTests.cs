/*
 * Covers the layout helpers: Units reading and writing lengths in pixels at 96 per inch,
 * PagePreset naming a page size, and Story building paragraphs from text and slicing a character
 * range out of styled runs. Units.TryParse gives its result in pixels, with the field's unit used
 * only for terms that carry no unit. The expected numbers follow from 25.4 mm and 72 pt each being
 * one inch, which is 96 px.
 */
using System.Collections.Generic;
using Dratazo.Layout;
using Xunit;

namespace Dratazo.Tests.Layout
{
    public class LayoutTests
    {
        /// <summary>
        /// A failed parse fails the assertion with the entry itself as the message; otherwise the
        /// length comes back in pixels.
        /// </summary>
        static double Parse(string s, string unit)
        {
            double px;
            Assert.True(Units.TryParse(s, unit, out px), s);
            return px;
        }

        [Fact]
        public void FieldEntriesParseInAnyUnitAndAsSums()
        {
            // 25.4 mm is one inch, which is 96 px; 72 pt is also one inch, and half an inch is 48
            // px.
            Assert.Equal(96, Parse("25.4mm", "px"), 6);
            Assert.Equal(96, Parse("72 pt", "mm"), 6);
            Assert.Equal(48, Parse("0.5 in", "mm"), 6);
            // A bare number takes the field's unit.
            Assert.Equal(Units.ToPx(10, "mm"), Parse("10", "mm"), 6);
            // Terms are added, each in its own unit.
            Assert.Equal(288, Parse("1in+2in", "mm"), 6);
            // A minus subtracts the next term, and the px term is taken as pixels, not scaled by
            // the mm field unit.
            Assert.Equal(Units.ToPx(45, "mm") - 5, Parse("45mm-5px", "mm"), 6);
            // A unit at the end also applies to the bare terms before it.
            Assert.Equal(Units.ToPx(15, "mm"), Parse("10+5mm", "px"), 6);
            // A decimal comma and an inch mark are understood.
            Assert.Equal(240, Parse("2,5\"", "mm"), 6);
        }

        [Fact]
        public void BadFieldEntriesAreRefused()
        {
            double px;
            // Each entry is refused: nothing or only spaces, operators with no numbers, words, a
            // number followed by an unknown word, a unit with no number, and a bad term after a
            // good one.
            foreach (var s in new[] { null, "", "   ", "+ -", "abc", "12 apples", "mm", "10mm+x" })
                Assert.False(Units.TryParse(s, "mm", out px), s ?? "null");
        }

        [Fact]
        public void FieldsShowEachUnitAtItsPrecision()
        {
            // The test expects mm to round to two decimals (12.3456 gives 12.35), in to three
            // (1.0626 gives 1.063) and px to one (100.06 gives 100.1).
            Assert.Equal("12.35", Units.Fmt(Units.ToPx(12.3456, "mm"), "mm"));
            Assert.Equal("1.063", Units.Fmt(Units.ToPx(1.0626, "in"), "in"));
            Assert.Equal("9.5", Units.Fmt(Units.ToPx(9.5, "pt"), "pt"));
            Assert.Equal("100.1", Units.Fmt(100.06, "px"));
            // FmtU adds the unit after a space, and 210 shows without decimals, so trailing zeros
            // are dropped.
            Assert.Equal("210 mm", Units.FmtU(Units.ToPx(210, "mm"), "mm"));
            // What a field shows reads back as the same length.
            double a4 = Units.ToPx(297, "mm");
            // Formatting and then parsing an A4 height gives the same number of pixels, to six
            // places.
            Assert.Equal(a4, Parse(Units.Fmt(a4, "mm"), "mm"), 6);
        }

        [Fact]
        public void PagePresetsMatchEitherWayRound()
        {
            double w = Units.ToPx(210, "mm"), h = Units.ToPx(297, "mm");
            // 210 × 297 mm is A4 in portrait or landscape; 5 px wider no longer matches a preset.
            Assert.Equal("A4", PagePreset.Match(w, h));
            Assert.Equal("A4", PagePreset.Match(h, w));
            Assert.Equal("Custom", PagePreset.Match(w + 5, h));
        }

        [Fact]
        public void FromTextMakesOneStyledParagraphPerLine()
        {
            // Both \r\n and \n end a line, and the blank line between Second and Fourth becomes an
            // empty paragraph.
            var s = Story.FromText("s1", "Caption", "First line\r\nSecond\n\nFourth");
            Assert.Equal(4, s.Paras.Count);
            Assert.All(s.Paras, p => Assert.Equal("Caption", p.Style));
            Assert.Equal("First line\nSecond\n\nFourth", s.PlainText);
            // Length counts only paragraph characters, not the breaks: 10 + 6 + 0 + 6 = 22.
            Assert.Equal(22, s.Length);
            Assert.False(s.IsEmpty);

            var empty = Story.FromText("s2", "Body", "");
            // Empty text still gives one paragraph, and the story reports itself empty.
            Assert.Single(empty.Paras);
            Assert.True(empty.IsEmpty);
        }

        [Fact]
        public void SliceAcrossRunsKeepsTheirStyles()
        {
            var s = new Story { Id = "s" };
            var p0 = new Para { Style = "Heading" };
            p0.Runs.Add(new Run("Hello ", null));
            p0.Runs.Add(new Run("bold", "Bold"));
            p0.Runs.Add(new Run(" world", "Accent|Italic"));
            s.Paras.Add(p0);
            s.Paras.Add(new Para("Body", "Middle paragraph"));
            var p2 = new Para { Style = "Caption" };
            p2.Runs.Add(new Run("ab", "Italic"));
            p2.Runs.Add(new Run("cdef", null));
            s.Paras.Add(p2);

            // The range runs from paragraph 0 at offset 3 to paragraph 2 at offset 3.
            List<Para> r = s.Slice(0, 3, 2, 3);
            Assert.Equal(3, r.Count);
            Assert.Equal(new[] { "Heading", "Body", "Caption" }, new[] { r[0].Style, r[1].Style, r[2].Style });
            // The first paragraph starts at offset 3; each run keeps its character style.
            Assert.Equal(3, r[0].Runs.Count);
            Assert.Equal("lo ", r[0].Runs[0].Text); Assert.Null(r[0].Runs[0].CStyle);
            Assert.Equal("bold", r[0].Runs[1].Text); Assert.Equal("Bold", r[0].Runs[1].CStyle);
            Assert.Equal(" world", r[0].Runs[2].Text); Assert.Equal("Accent|Italic", r[0].Runs[2].CStyle);
            // Middle paragraphs come whole; the last ends at offset 3, inside its second run.
            Assert.Equal("Middle paragraph", r[1].Text);
            Assert.Equal(2, r[2].Runs.Count);
            Assert.Equal("ab", r[2].Runs[0].Text); Assert.Equal("Italic", r[2].Runs[0].CStyle);
            Assert.Equal("c", r[2].Runs[1].Text); Assert.Null(r[2].Runs[1].CStyle);

            // Within one paragraph, and a range ending at offset 0 still gives that paragraph, empty.
            var inner = s.Slice(0, 7, 0, 9);
            Assert.Single(inner);
            Assert.Equal("ol", inner[0].Text);
            Assert.Equal("Bold", inner[0].Runs[0].CStyle);
            // Offset 16 is the end of "Middle paragraph", and offset 0 in paragraph 2 keeps that
            // paragraph with its style but no runs.
            var edge = s.Slice(1, 16, 2, 0);
            Assert.Equal(2, edge.Count);
            Assert.Empty(edge[1].Runs);
            Assert.Equal("Caption", edge[1].Style);
        }
    }
}
