/*
 * Draws a titled line chart card. SetData and SetLines store the series, the x labels and the
 * dashed guide lines, then invalidate, and PaintContent rebuilds everything from those fields on
 * each paint. The y range YMin..YMax is split into round ticks. The plot sits right of the widest
 * tick label and below a wrapping legend, and samples map to equal x slots so index 0 is always at
 * the left edge. MeasureHeight adds up the same blocks that PaintContent lays out, so a change to
 * one spacing must be made in both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace LanmeLio.Kit
{
    /// <summary>A dashed horizontal guide line across a chart, at a value, with an optional label.</summary>
    public sealed class ChartLine
    {
        public ChartLine(double value, string label, Color color)
        {
            Value = value;
            Label = label;
            Color = color;
        }

        internal double Value { get; private set; }
        internal string Label { get; private set; }
        internal Color Color { get; private set; }
    }

    /// <summary>One line of a chart: a name for the legend, a colour and its values (NaN: a gap).</summary>
    public sealed class ChartSeries
    {
        public ChartSeries(string name, Color color, IList<double> values)
        {
            Name = name;
            Color = color;
            // A null list becomes an empty array, so Count and PaintSeries can read Values.Count
            // without a null check.
            Values = values ?? new double[0];
        }

        internal string Name { get; private set; }
        internal Color Color { get; private set; }
        internal IList<double> Values { get; private set; }
    }

    /// <summary>A line chart over equally spaced samples, oldest on the left.</summary>
    public sealed class ChartCard : CardBase
    {
        /// <summary>
        /// Starts empty rather than null so PaintContent can iterate it before SetLines is ever
        /// called; SetLines keeps that by replacing null with an empty array.
        /// </summary>
        private ChartLine[] lines = new ChartLine[0];
        /// <summary>
        /// Null until SetData. Count treats null as no samples, and PaintContent only iterates it
        /// once Count is above zero.
        /// </summary>
        private IList<ChartSeries> series;
        private IList<string> labels;

        public ChartCard(Theme t, string title) : base(t)
        {
            Title = title;
            // The defaults give a 0 to 100 axis (YMin stays 0) with whole-number labels.
            YMax = 100;
            YFormat = "0";
        }

        public double YMin { get; set; }
        public double YMax { get; set; }

        /// <summary>Appended to every y-axis value, e.g. " dBm".</summary>
        public string YUnit { get; set; }

        /// <summary>The .NET number format of y-axis values.</summary>
        public string YFormat { get; set; }

        /// <summary>Shown in the middle while there is no data.</summary>
        public string EmptyText { get; set; }

        /// <summary>The x axis holds at least this many samples, so a short history stays on the left.</summary>
        public int Span { get; set; }

        public void SetLines(params ChartLine[] lines)
        {
            this.lines = lines ?? new ChartLine[0];
            Invalidate();
        }

        /// <summary>The series and one x label per sample; null, null shows EmptyText.</summary>
        public void SetData(IList<ChartSeries> series, IList<string> labels)
        {
            this.series = series;
            this.labels = labels;
            Invalidate();
        }

        private int PlotHeight
        {
            get { return T.S(200); }
        }

        private int SmallLine
        {
            get { return Ui.Measure("Ag", T.Small).Height; }
        }

        /// <summary>
        /// The longest series' sample count; a shorter series simply ends early on the x axis, and
        /// a null series list counts as zero.
        /// </summary>
        private int Count
        {
            get
            {
                int n = 0;
                if (series != null)
                {
                    foreach (ChartSeries s in series)
                        n = Math.Max(n, s.Values.Count);
                }
                return n;
            }
        }

        // Lays the legend out (or only measures it, with a null g); returns its height.
        private int Legend(Graphics g, int x, int y, int width)
        {
            if (series == null || series.Count == 0)
                return 0;
            int sw = T.S(16), gap = T.S(18), line = SmallLine;
            int cx = x, cy = y;
            foreach (ChartSeries s in series)
            {
                int w = sw + T.S(6) + Ui.Measure(s.Name, T.Small).Width;
                // Wraps only when the item is not the first on its row, so an item wider than the
                // whole width gets a row of its own instead of leaving an empty row above it.
                if (cx > x && cx + w > x + width)
                {
                    cx = x;
                    cy += line + T.S(6);
                }
                if (g != null)
                {
                    using (var pen = new Pen(s.Color, T.F(3)))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        g.DrawLine(pen, cx + T.F(1.5), cy + line / 2f, cx + sw - T.F(1.5), cy + line / 2f);
                    }
                    // The name gets only the space left on the row after the swatch and its 6-unit
                    // gap.
                    Ui.TextFit(g, s.Name, T.Small, Palette.Muted, cx + sw + T.S(6), cy, x + width - cx - sw - T.S(6));
                }
                cx += w + gap;
            }
            // Height from y to the bottom of the last row: one row gives SmallLine, two rows give
            // twice SmallLine plus the 6-unit row gap.
            return cy + line - y;
        }

        private int LegendBlock(int width)
        {
            // Measures with a null Graphics at the content width. The 14-unit gap below is added
            // only when a legend exists, so a chart without series puts the plot right under the
            // title.
            int h = Legend(null, 0, 0, Math.Max(10, width - Pad * 2));
            return h == 0 ? 0 : h + T.S(14);
        }

        public override int MeasureHeight(int width)
        {
            // The half SmallLine is the room above the plot for the top tick's label, and T.S(8)
            // plus SmallLine is the row of x labels that PaintXLabels draws under the plot.
            return Pad + TitleHeight + LegendBlock(width) + SmallLine / 2 + PlotHeight + T.S(8) + SmallLine + Pad;
        }

        private string YText(double v)
        {
            // Formats with the invariant culture, so tick labels use a dot decimal separator
            // whatever the user's locale; a null or empty YFormat falls back to whole numbers.
            return v.ToString(string.IsNullOrEmpty(YFormat) ? "0" : YFormat, CultureInfo.InvariantCulture) + (YUnit ?? string.Empty);
        }

        // A step of 1, 2 or 5 times a power of ten giving about six ticks.
        private static double TickStep(double range)
        {
            // Example: a range of 100 gives raw 16.7 and mag 10; 1 × 10 is too small, so the step
            // is 20 and the ticks are 0, 20, … 100. A range of 60 gives raw 10 and a step of 10.
            // The range is always positive here because PaintContent forces hi above lo.
            double raw = range / 6;
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            foreach (double m in new[] { 1.0, 2.0, 5.0, 10.0 })
            {
                if (raw <= m * mag)
                    return m * mag;
            }
            return 10 * mag;
        }

        protected override void PaintContent(Graphics g)
        {
            Rectangle c = ContentRect;
            // The legend's block height is computed once and offsets the plot's top, while the
            // legend itself is drawn at the content rectangle's origin.
            int legend = LegendBlock(Width);
            Legend(g, c.Left, c.Top, c.Width);

            // A YMax not above YMin is replaced by YMin + 1, so hi - lo is never zero or negative
            // in TickStep and Y.
            double lo = YMin, hi = YMax > YMin ? YMax : YMin + 1;
            double step = TickStep(hi - lo);
            var ticks = new List<double>();
            // The 1e-9 tolerances keep floating-point error from dropping the end ticks. lo / step
            // could come out as 3.0000000001 and round up past lo, or the accumulated v could land
            // just above hi.
            for (double v = Math.Ceiling(lo / step - 1e-9) * step; v <= hi + 1e-9; v += step)
                ticks.Add(v);

            int yLabelW = 0;
            foreach (double v in ticks)
                yLabelW = Math.Max(yLabelW, Ui.Measure(YText(v), T.Small).Width);
            // Half a line of room above the plot for the top tick's label, which is centred on
            // its grid line.
            var plot = new Rectangle(c.Left + yLabelW + T.S(10), c.Top + legend + SmallLine / 2, Math.Max(10, c.Width - yLabelW - T.S(10)), PlotHeight);
            // Maps a value to a pixel row with lo at the plot's bottom, clamping values outside
            // the axis to its edges. Example: lo 0, hi 100, plot height 200 and v 50 give a row
            // 100 pixels above the bottom.
            Func<double, float> Y = v => plot.Bottom - (float)((Math.Max(lo, Math.Min(hi, v)) - lo) / (hi - lo) * plot.Height);

            using (var grid = new Pen(Palette.Track, 1))
            {
                foreach (double v in ticks)
                {
                    float y = Y(v);
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    string s = YText(v);
                    Size sz = Ui.Measure(s, T.Small);
                    // Tick labels are right-aligned 10 units left of the plot and vertically
                    // centred on their grid line.
                    Ui.TextAt(g, s, T.Small, Palette.Faint, plot.Left - T.S(10) - sz.Width, (int)(y - sz.Height / 2f));
                }
            }

            foreach (ChartLine l in lines)
            {
                // Guide lines outside the axis are skipped rather than clamped, so a limit that is
                // off the scale does not show up at the edge.
                if (l.Value < lo || l.Value > hi)
                    continue;
                float y = Y(l.Value);
                using (var pen = new Pen(l.Color, T.F(1.4)))
                {
                    pen.DashStyle = DashStyle.Dash;
                    g.DrawLine(pen, plot.Left, y, plot.Right, y);
                }
                if (!string.IsNullOrEmpty(l.Label))
                {
                    Size sz = Ui.Measure(l.Label, T.Small);
                    // The label sits just above its line at the plot's right end, in the line's
                    // colour.
                    Ui.TextAt(g, l.Label, T.Small, l.Color, plot.Right - sz.Width - T.S(4), (int)y - sz.Height - T.S(2));
                }
            }

            int n = Count;
            // Grid and guide lines are already drawn, so an empty chart still shows its axis, with
            // EmptyText centred over it.
            if (n == 0)
            {
                if (!string.IsNullOrEmpty(EmptyText))
                {
                    Size sz = Ui.Measure(EmptyText, T.Body);
                    Ui.TextAt(g, EmptyText, T.Body, Palette.Muted, plot.Left + (plot.Width - sz.Width) / 2, plot.Top + (plot.Height - sz.Height) / 2);
                }
                return;
            }

            // At least two slots, so slots - 1 is never zero. With Span 60 and 10 samples, the
            // samples reach only 9/59 of the width from the left.
            int slots = Math.Max(2, Math.Max(n, Span));
            Func<int, float> X = i => plot.Left + (float)plot.Width * i / (slots - 1);

            PaintXLabels(g, plot, n, slots, X);

            foreach (ChartSeries s in series)
                PaintSeries(g, s, X, Y);
        }

        private void PaintXLabels(Graphics g, Rectangle plot, int n, int slots, Func<int, float> X)
        {
            if (labels == null || labels.Count == 0)
                return;
            // Labels beyond the longest series, and samples beyond the labels, are ignored.
            int last = Math.Min(n, labels.Count) - 1;
            if (last < 0)
                return;
            // Every step-th sample gets a label, counted back from the newest one, which is
            // always labelled.
            int room = Ui.Measure(labels[last], T.Small).Width + T.S(24);
            float perSample = (float)plot.Width / (slots - 1);
            // Example: a plot 590 wide with 60 slots gives 10 per sample; a last label 40 wide
            // plus 24 of room gives step 7, so samples last, last - 7, last - 14 … are labelled.
            int step = Math.Max(1, (int)Math.Ceiling(room / perSample));
            int y = plot.Bottom + T.S(8);
            // The left x of the most recently drawn label. Labels go right to left, so each new
            // one must end 8 units before this.
            int leftEdge = int.MaxValue;
            for (int i = last; i >= 0; i -= step)
            {
                string s = labels[i];
                // An empty label is skipped without moving leftEdge, so the next label is tested
                // against the last one actually drawn.
                if (string.IsNullOrEmpty(s))
                    continue;
                Size sz = Ui.Measure(s, T.Small);
                int x = (int)(X(i) - sz.Width / 2f);
                // Kept inside the card's content; a label that would touch its right-hand
                // neighbour is left out.
                x = Math.Max(Pad, Math.Min(Width - Pad - sz.Width, x));
                if (x + sz.Width > leftEdge - T.S(8))
                    continue;
                Ui.TextAt(g, s, T.Small, Palette.Faint, x, y);
                leftEdge = x;
            }
        }

        private void PaintSeries(Graphics g, ChartSeries s, Func<int, float> X, Func<double, float> Y)
        {
            IList<double> v = s.Values;
            var run = new List<PointF>();
            int lastIndex = -1;
            using (var pen = new Pen(s.Color, T.F(2.2)))
            using (var brush = new SolidBrush(s.Color))
            {
                pen.LineJoin = LineJoin.Round;
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // A NaN ends the current run, so the line breaks there.
                for (int i = 0; i <= v.Count; i++)
                {
                    // The extra pass at i == v.Count is never ok, so it flushes the final run.
                    // Infinities break the line just as NaN does.
                    bool ok = i < v.Count && !double.IsNaN(v[i]) && !double.IsInfinity(v[i]);
                    if (ok)
                    {
                        run.Add(new PointF(X(i), Y(v[i])));
                        lastIndex = i;
                        continue;
                    }
                    // A run of one sample has no segment to draw, so it is shown as a dot of
                    // diameter 4.
                    if (run.Count >= 2)
                        g.DrawLines(pen, run.ToArray());
                    else if (run.Count == 1)
                        g.FillEllipse(brush, run[0].X - T.F(2), run[0].Y - T.F(2), T.F(4), T.F(4));
                    run.Clear();
                }
                if (lastIndex < 0)
                    return;
                // The newest value gets a dot with a white rim.
                float r = T.F(5);
                // lastIndex is the last finite sample, so a series ending in gaps still marks its
                // newest real value. The Palette.Card disc, 2 units larger in radius, is drawn
                // first so the coloured dot sits on a rim.
                PointF p = new PointF(X(lastIndex), Y(v[lastIndex]));
                using (var rim = new SolidBrush(Palette.Card))
                    g.FillEllipse(rim, p.X - r - T.F(2), p.Y - r - T.F(2), (r + T.F(2)) * 2, (r + T.F(2)) * 2);
                g.FillEllipse(brush, p.X - r, p.Y - r, r * 2, r * 2);
            }
        }
    }
}
