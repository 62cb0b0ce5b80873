/*
 * Turns a rectangular spreadsheet range into chart data and draws it as a line, bar or pie chart
 * on a WPF Canvas using only shapes, text blocks and animations. ChartData.From reads evaluated
 * cell values through the workbook, trims the range to the sheet's used extent, and splits it into
 * category labels, series names and numeric series. ChartRender.Draw takes that data together with
 * a ChartModel supplying type, title and range text, clears the canvas, and rebuilds every element
 * at sizes multiplied by the zoom factor z. A pie goes to DrawPie, which plots only the first
 * series; line and bar charts share the y-axis scaling from NiceStep and the tick text from Tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Dratazo.Common;

namespace Dratazo.Sheets
{
	/// <summary>Chart data extracted from a spreadsheet range.</summary>
	public class ChartData
	{
		/// <summary>
		/// One entry per data row; every array in Series has this same length, which Draw relies on
		/// when indexing by category.
		/// </summary>
		public List<string> Labels = new List<string>();
		/// <summary>
		/// Parallel to Series: SeriesNames[k] names Series[k].
		/// </summary>
		public List<string> SeriesNames = new List<string>();
		/// <summary>
		/// One array per series column; cells that do not evaluate to a double are stored as 0.
		/// </summary>
		public List<double[]> Series = new List<double[]>();

		/// <summary>
		/// Convention: the first row is the header row when it holds any text
		/// (the series names); the first column is the labels column when the
		/// range has more than one column. Cell values are always the
		/// evaluated results.
		/// </summary>
		public static ChartData From(Workbook wb, Sheet s, CellRange rg)
		{
			var d = new ChartData();
			// Clamps the bottom edge to the sheet's last used row, and the right edge to its last
			// used column, so whole-column selections do not produce thousands of empty points; if
			// the used rows end above Row1, the range keeps just its first row. Example: A1:C1000
			// on a sheet whose MaxRow is 12 becomes A1:C12.
			int rows = Math.Min(rg.Row2, Math.Max(rg.Row1, s.MaxRow));
			int cols = Math.Min(rg.Col2, Math.Max(rg.Col1, s.MaxCol));
			rg = new CellRange(rg.Row1, rg.Col1, rows, cols);
			// With a single column there is no label column; that column is the only series, and
			// categories are numbered instead.
			bool hasLabelCol = rg.Cols > 1;
			int firstSerCol = hasLabelCol ? rg.Col1 + 1 : rg.Col1;

			bool hasHeader = false;
			// A header row is detected when any series cell in the first row holds non-empty text.
			for (int c = firstSerCol; c <= rg.Col2; c++)
			{
				object h = wb.GetValue(s, rg.Row1, c);
				if (h is string && ((string)h).Length > 0) hasHeader = true;
			}
			if (!hasHeader && hasLabelCol)
			{
				// an empty corner cell above the labels still marks a header row
				object corner = wb.GetValue(s, rg.Row1, rg.Col1);
				if (rg.Rows > 1 && corner == null) hasHeader = true;
			}

			int firstDataRow = hasHeader && rg.Rows > 1 ? rg.Row1 + 1 : rg.Row1;
			// A one-row range keeps its only row as data even when it counts as a header, so n
			// stays 1 and the series names still come from that row.
			if (hasHeader && rg.Rows == 1) firstDataRow = rg.Row1;

			// Number of categories; the label list and every series array get this length.
			int n = rg.Row2 - firstDataRow + 1;
			if (n <= 0) return d;

			for (int r = firstDataRow; r <= rg.Row2; r++)
			{
				if (hasLabelCol)
				{
					Cell lc = s.Get(r, rg.Col1);
					// Labels use the cell's formatted display text, with its format parser when
					// the cell exists.
					d.Labels.Add(Formatter.Display(wb.GetValue(s, r, rg.Col1), lc != null ? lc.FormatParser : null));
				}
				else
				{
					// Without a label column the categories are numbered from 1, e.g. 1, 2, 3 for
					// three data rows.
					d.Labels.Add((r - firstDataRow + 1).ToString(CultureInfo.InvariantCulture));
				}
			}
			for (int c = firstSerCol; c <= rg.Col2; c++)
			{
				double[] ys = new double[n];
				for (int r = firstDataRow; r <= rg.Row2; r++)
				{
					object v = wb.GetValue(s, r, c);
					// Text, blanks and errors plot as 0 rather than leaving gaps.
					ys[r - firstDataRow] = v is double ? (double)v : 0;
				}
				string name = hasHeader ? Coerce.Text(wb.GetValue(s, rg.Row1, c)) : "Series " + (c - firstSerCol + 1);
				// An empty header cell falls back to the positional name, e.g. the second series
				// column becomes Series 2.
				d.SeriesNames.Add(name.Length > 0 ? name : "Series " + (c - firstSerCol + 1));
				d.Series.Add(ys);
			}
			return d;
		}
	}

	/// <summary>
	/// Rendering of a ChartModel onto a Canvas with plain WPF drawing — no
	/// external charting library. All coordinates scale with zoom via params.
	/// </summary>
	public static class ChartRender
	{
		/// <summary>
		/// Series and slice palette; indices wrap with modulo, so the eleventh series reuses the
		/// first color.
		/// </summary>
		public static readonly Color[] Colors = new Color[]
			{ Theme.C("#3D7A55"), Theme.C("#C25E3A"), Theme.C("#C9A227"), Theme.C("#4F6D8F"),
			  Theme.C("#7A4E6E"), Theme.C("#8FB08A"), Theme.C("#6D675A"), Theme.C("#D9926F"),
			  Theme.C("#2F4F3E"), Theme.C("#A8A08A") };
		static readonly Brush AxisText = Theme.B("#6D675A");
		static readonly Brush GridLine = Theme.B("#E8E4D8");

		static TextBlock Label(string s, double size, Brush fg)
		{
			return new TextBlock { Text = s, FontFamily = new FontFamily("Segoe UI"), FontSize = size, Foreground = fg };
		}

		/// <summary>
		/// Measuring against infinite space yields the text's natural size, which callers use for
		/// centering before placing the element.
		/// </summary>
		static Size Measure(TextBlock t)
		{
			t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return t.DesiredSize;
		}

		static void Put(Canvas cv, UIElement e, double x, double y)
		{
			Canvas.SetLeft(e, x); Canvas.SetTop(e, y); cv.Children.Add(e);
		}

		/// <summary>Renders the chart into a canvas of the given size. Replays
		/// the draw-in animation when <paramref name="animate"/> is set.</summary>
		public static void Draw(Canvas cv, ChartModel m, ChartData d, double w, double h, double z, bool animate)
		{
			// Each call rebuilds the whole chart, so redrawing after a resize or zoom change never
			// stacks old shapes.
			cv.Children.Clear();
			// The axis font scales with zoom but never drops below 7, e.g. z = 0.5 gives 7 rather
			// than 5.5.
			double fs = Math.Max(7, 11 * z);
			string title = m.Title;
			// An untitled single-series chart uses its series name as the title; with several
			// series the title stays empty and only vertical space is reserved.
			if (string.IsNullOrEmpty(title)) title = d.Series.Count == 1 ? d.SeriesNames[0] : "";
			double top = 8 * z;
			if (title.Length > 0)
			{
				var t = Label(title, 15 * z, Theme.B(Theme.Ink));
				t.FontFamily = Theme.Serif;
				Size ts = Measure(t);
				Put(cv, t, Math.Max(4, (w - ts.Width) / 2), top);
				top += ts.Height + 6 * z;
			}
			else
			{
				top += 22 * z;
			}

			// Returning here lets the pie and axis code below assume at least one series and one
			// category.
			if (d.Series.Count == 0 || d.Labels.Count == 0)
			{
				TextBlock msg = Label("No data in " + m.Range, fs, AxisText);
				Size ms = Measure(msg);
				Put(cv, msg, (w - ms.Width) / 2, (h - ms.Height) / 2);
				return;
			}
			if (m.Type == "Pie") { DrawPie(cv, d, w, h, top, z, fs, animate); return; }

			// legend (series in the header row, e.g. Jan/Feb), centered below the plot
			double bottom = h - 8 * z;
			// A legend is only drawn for several series; it sits at the bottom and shrinks the
			// plot area by its height.
			if (d.Series.Count > 1)
			{
				var legend = new StackPanel { Orientation = Orientation.Horizontal };
				for (int si = 0; si < d.Series.Count; si++)
				{
					var sw = new Rectangle
					{
						Width = 9 * z, Height = 9 * z,
						Fill = new SolidColorBrush(Colors[si % Colors.Length]),
						Margin = new Thickness(si == 0 ? 0 : 12 * z, 0, 4 * z, 0),
						VerticalAlignment = VerticalAlignment.Center
					};
					legend.Children.Add(sw);
					legend.Children.Add(Label(d.SeriesNames[si], fs, AxisText));
				}
				legend.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				Put(cv, legend, Math.Max(4, (w - legend.DesiredSize.Width) / 2), bottom - legend.DesiredSize.Height);
				bottom -= legend.DesiredSize.Height + 6 * z;
			}

			// y range
			double min = 0, max = 0;
			// min and max start at 0, so the axis always includes zero and bars have a baseline
			// inside the plot.
			foreach (var ys in d.Series) foreach (double v in ys) { min = Math.Min(min, v); max = Math.Max(max, v); }
			// All-equal data, such as all zeros, would give a zero span; widening it to 1 keeps
			// NiceStep and the Y mapping from dividing by zero.
			if (max == min) max = min + 1;
			double step = NiceStep(max - min, 5);
			// The bounds are snapped outward to multiples of the step. Example: data from 0 to 87
			// gives step 20, lo 0 and hi 100.
			double lo = Math.Floor(min / step) * step, hi = Math.Ceiling(max / step) * step;
			if (hi <= lo) hi = lo + step;

			// y tick labels
			double lblW = 0;
			// The half-step tolerance keeps the last tick when repeated addition lands slightly
			// above hi.
			for (double v = lo; v <= hi + step / 2; v += step)
				lblW = Math.Max(lblW, Measure(Label(Tick(v), fs, AxisText)).Width);

			double axisH = Measure(Label("Ag", fs, AxisText)).Height;
			// The left margin is sized to the widest tick label, so the labels never overlap the
			// plot.
			double left = 10 * z + lblW + 6 * z;
			double right = w - 14 * z;
			double plotTop = top + 4 * z, plotBottom = bottom - axisH - 4 * z;
			// Too little space for a plot: the title and legend stay, but the axes and data are
			// skipped.
			if (plotBottom - plotTop < 20 || right - left < 20) return;

			// y gridlines + labels
			Func<double, double> Y = v => plotBottom - (v - lo) / (hi - lo) * (plotBottom - plotTop);
			for (double v = lo; v <= hi + step / 2; v += step)
			{
				// Rounding and adding half a pixel centers the 1-pixel line on a device pixel, so
				// it renders sharp instead of blurred across two rows.
				double y = Math.Round(Y(v)) + 0.5;
				cv.Children.Add(new Line { X1 = left, X2 = right, Y1 = y, Y2 = y, Stroke = GridLine, StrokeThickness = 1 });
				TextBlock lbl = Label(Tick(v), fs, AxisText);
				Size ls = Measure(lbl);
				Put(cv, lbl, left - 6 * z - ls.Width, y - ls.Height / 2);
			}

			int n = d.Labels.Count;
			// Each category owns an equal horizontal slot; points and bar groups are centered
			// within it.
			double slotW = (right - left) / n;
			// Zero, clamped into the axis range, gives the baseline that bars grow from.
			double zeroY = Y(Math.Max(lo, Math.Min(hi, 0.0)));
			cv.Children.Add(new Line
			{
				X1 = left, X2 = right, Y1 = Math.Round(zeroY) + 0.5, Y2 = Math.Round(zeroY) + 0.5,
				Stroke = Theme.B("#BFBFBF"), StrokeThickness = 1
			});

			// x labels — thinned out if they would collide
			double needW = 0;
			foreach (string l in d.Labels) needW = Math.Max(needW, Measure(Label(l, fs, AxisText)).Width);
			// Only every stride-th label is shown, so the widest one fits with 6 pixels spare.
			// Example: a 40 px widest label and 15 px slots give ceil(46 / 15) = 4, so every
			// fourth label is drawn.
			int stride = Math.Max(1, (int)Math.Ceiling((needW + 6) / Math.Max(1, slotW)));
			for (int i = 0; i < n; i += stride)
			{
				TextBlock lbl = Label(d.Labels[i], fs, AxisText);
				Size ls = Measure(lbl);
				double lx = left + slotW * (i + 0.5);
				// Centered on its slot, with the width capped to the span of stride slots; the
				// MaxWidth and ellipsis trimming set next cut longer text to that span.
				Put(cv, lbl, lx - Math.Min(ls.Width, slotW * stride) / 2, plotBottom + 4 * z);
				lbl.MaxWidth = slotW * stride;
				lbl.TextTrimming = TextTrimming.CharacterEllipsis;
			}

			if (m.Type == "Line")
			{
				// wipe-reveal sweep (when animating): a full-surface clip grows
				// left to right
				var watch = new System.Windows.Media.RectangleGeometry(
					new Rect(0, 0, animate ? 0 : w, h));
				if (animate)
				{
					var rev = new System.Windows.Media.Animation.RectAnimation(
						new Rect(0, 0, 0, h), new Rect(0, 0, w, h), TimeSpan.FromMilliseconds(650));
					rev.EasingFunction = Anim.EaseInOut;
					rev.BeginTime = TimeSpan.FromMilliseconds(80);
					watch.BeginAnimation(System.Windows.Media.RectangleGeometry.RectProperty, rev);
				}
				for (int si = 0; si < d.Series.Count; si++)
				{
					Brush br = new SolidColorBrush(Colors[si % Colors.Length]);
					var pl = new Polyline { Stroke = br, StrokeThickness = 2.25 * z, StrokeLineJoin = PenLineJoin.Round };
					for (int i = 0; i < n; i++)
						pl.Points.Add(new Point(left + slotW * (i + 0.5), Y(d.Series[si][i])));
					pl.Clip = watch;
					cv.Children.Add(pl);
					// Point markers are skipped for dense series with more than 40 categories.
					if (n <= 40)
					{
						for (int i = 0; i < n; i++)
						{
							double r = 3.5 * z;
							var dot = new Ellipse { Width = r * 2, Height = r * 2, Fill = br, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 1 };
							// dots appear in sync with the sweep reaching them
							if (animate) Anim.FadeIn(dot, 200, 120 + 600.0 * i / Math.Max(1, n));
							Put(cv, dot, left + slotW * (i + 0.5) - r, Y(d.Series[si][i]) - r);
						}
					}
				}
			}
			else // Bar
			{
				int ns = d.Series.Count;
				// The bars of a category share 68% of the slot, and each series gets an equal part
				// of at least 1 px. Example: a 50 px slot with 2 series gives a 34 px group and 17
				// px bars.
				double groupW = slotW * 0.68, barW = Math.Max(1, groupW / ns);
				for (int si = 0; si < ns; si++)
				{
					Brush br = new SolidColorBrush(Colors[si % Colors.Length]);
					for (int i = 0; i < n; i++)
					{
						double v = d.Series[si][i];
						double x = left + slotW * i + (slotW - groupW) / 2 + barW * si;
						double vy, vy0;
						// Bars run from the zero line to the value, clamped to lo or hi, so
						// negative bars hang below the baseline; the smaller y becomes the top
						// edge.
						if (v < 0) { vy = zeroY; vy0 = Y(Math.Max(lo, v)); }
						else { vy = Y(Math.Min(hi, v)); vy0 = zeroY; }
						var rect = new Rectangle
						{
							Width = Math.Max(1, barW - (ns > 1 ? 1 : 0)),
							Height = Math.Max(0, Math.Abs(vy0 - vy)),
							Fill = br
						};
						Put(cv, rect, x, Math.Min(vy0, vy));
						if (animate)
						{
							// grow from the baseline: scale y from 0
							var st = new System.Windows.Media.ScaleTransform(1, 0);
							// The scale origin sits on the edge touching the zero line, the bottom
							// for positive bars and the top for negative ones, so both grow away
							// from the baseline.
							rect.RenderTransformOrigin = new System.Windows.Point(0.5, v < 0 ? 0 : 1);
							rect.RenderTransform = st;
							// Staggered 32 ms per category and 50 ms per series, e.g. the third
							// bar of the second series starts at 60 + 64 + 50 = 174 ms.
							st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
								Anim.FromTo(0, 1, 460, 60 + 32 * i + 50 * si));
						}
					}
				}
			}
		}

		private static void DrawPie(Canvas cv, ChartData d, double w, double h, double top, double z, double fs, bool animate)
		{
			// Only the first series is plotted; each data row becomes a slice.
			double[] ys = d.Series[0];
			double total = 0;
			// Zero and negative values are left out of the total and get no slice, though their
			// labels still appear in the legend.
			foreach (double v in ys) if (v > 0) total += v;

			// legend on the right
			var legend = new StackPanel();
			for (int i = 0; i < d.Labels.Count; i++)
			{
				var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1 * z, 0, 1 * z) };
				row.Children.Add(new Rectangle { Width = 9 * z, Height = 9 * z, Fill = new SolidColorBrush(Colors[i % Colors.Length]), Margin = new Thickness(0, 0, 5 * z, 0), VerticalAlignment = VerticalAlignment.Center });
				TextBlock lb = Label(d.Labels[i], fs, AxisText);
				lb.MaxWidth = Math.Max(30, w * 0.3);
				lb.TextTrimming = TextTrimming.CharacterEllipsis;
				row.Children.Add(lb);
				legend.Children.Add(row);
			}
			legend.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			double lw = legend.DesiredSize.Width;
			double plotW = w - lw - 30 * z, plotH = h - top - 10 * z;
			// The radius fits the smaller of the width left of the legend and the height below the
			// title, but is never below 10.
			double r = Math.Max(10, Math.Min(plotW, plotH) / 2 - 4 * z);
			double cx = 12 * z + plotW / 2, cy = top + plotH / 2;
			Put(cv, legend, w - lw - 14 * z, Math.Max(top, cy - legend.DesiredSize.Height / 2));

			// With no positive values only the legend is drawn.
			if (total <= 0) return;
			// Slices start at 12 o'clock and advance clockwise, since canvas y points down.
			double a0 = -Math.PI / 2;
			for (int i = 0; i < ys.Length; i++)
			{
				if (ys[i] <= 0) continue;
				// Example: values 3 and 1 give total 4; the first slice sweeps 1.5π and is labeled
				// 75%.
				double sweep = ys[i] / total * Math.PI * 2;
				var br = new SolidColorBrush(Colors[i % Colors.Length]);
				// A single slice covering the whole circle would make the arc start and end at the
				// same point, which draws nothing, so a full ellipse is used instead.
				if (sweep >= Math.PI * 2 - 1e-6)
				{
					var e = new Ellipse { Width = r * 2, Height = r * 2, Fill = br };
					Put(cv, e, cx - r, cy - r);
				}
				else
				{
					var p1 = new Point(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0));
					var p2 = new Point(cx + r * Math.Cos(a0 + sweep), cy + r * Math.Sin(a0 + sweep));
					var fig = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = true };
					fig.Segments.Add(new LineSegment(p1, true));
					// The large-arc flag must be set for sweeps over half a circle, otherwise the
					// shorter arc between the same endpoints is drawn.
					fig.Segments.Add(new ArcSegment(p2, new Size(r, r), 0, sweep > Math.PI, SweepDirection.Clockwise, true));
					var geom = new PathGeometry(); geom.Figures.Add(fig);
					var path = new System.Windows.Shapes.Path { Data = geom, Fill = br, Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 1.5 * z };
					cv.Children.Add(path);
					if (animate)
					{
						// grow in from the center, staggered per slice
						var sc = new System.Windows.Media.ScaleTransform(0.4, 0.4, cx, cy);
						path.RenderTransform = sc;
						var da = Anim.FromTo(0.4, 1, 420, 70 * i);
						sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, da);
						sc.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, da);
						Anim.FadeIn(path, 300, 70 * i);
					}
				}
				double pct = ys[i] / total;
				// Percentages are placed at 62% of the radius along the slice's middle angle;
				// slices under 5% stay unlabeled.
				if (pct >= 0.05)
				{
					double mid = a0 + sweep / 2;
					TextBlock pl = Label((pct * 100).ToString("0", CultureInfo.InvariantCulture) + "%", fs, System.Windows.Media.Brushes.White);
					pl.FontWeight = FontWeights.SemiBold;
					Size ms = Measure(pl);
					Put(cv, pl, cx + r * 0.62 * Math.Cos(mid) - ms.Width / 2, cy + r * 0.62 * Math.Sin(mid) - ms.Height / 2);
					// Labels fade in only after the last slice's delay has passed.
					if (animate) Anim.FadeIn(pl, 250, 70 * ys.Length + 150);
				}
				a0 += sweep;
			}
		}

		/// <summary>
		/// Picks a tick spacing of 1, 2, 2.5, 5 or 10 times a power of ten near range /
		/// targetTicks. Example: range 87 with 5 ticks gives raw 17.4, pow 10 and frac 1.74, so the
		/// step is 20.
		/// </summary>
		static double NiceStep(double range, int targetTicks)
		{
			// A non-positive span falls back to a step of 1, keeping Log10 defined.
			if (range <= 0) return 1;
			double raw = range / targetTicks;
			double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
			double frac = raw / pow;
			double nice = frac <= 1 ? 1 : frac <= 2 ? 2 : frac <= 2.5 ? 2.5 : frac <= 5 ? 5 : 10;
			return nice * pow;
		}

		static string Tick(double v)
		{
			double av = Math.Abs(v);
			// Large values are abbreviated: 2500000 becomes 2.5M, and 12500 becomes 12,500.
			if (av >= 1000000) return (v / 1000000).ToString("0.##", CultureInfo.InvariantCulture) + "M";
			if (av >= 10000) return v.ToString("#,##0", CultureInfo.InvariantCulture);
			// Rounding to 10 decimals removes float drift from the tick loop's repeated additions,
			// e.g. 0.30000000000000004 prints as 0.3.
			return Formatter.General(Math.Round(v, 10));
		}
	}
}
