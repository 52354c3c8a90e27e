/*
 * Draws a card of per-band channel graphs in which every network is a flat-topped hump over its
 * frequency range, with its height set by signal strength. SetData stores the networks, the 2.4
 * and 5 GHz summaries and the adapter's band support, then asks for a repaint. Panels lays out one
 * panel per band: 2.4 and 5 GHz side by side when wide and stacked otherwise, plus a 6 GHz panel
 * when Show6 is true. MeasureHeight must count rows and spacing the same way. Each panel builds an
 * Axis from MHz to x, then draws the guides, the least-crowded wash, the curves, the labels and
 * the channel ticks in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.WifiAnalyzer
{
	// One card holding a bell curve per network on each band.
	//   - curve height = how strong a signal is at its own channel
	//   - curve width = how many channels that network takes
	//   - your own network is drawn in its own colour, the connected one thicker
	internal sealed class ChannelGraphCard : CardBase
	{
		/// <summary>
		/// The plot's dBm range. Y in PaintPanel clamps to it and divides by 80, which is TopDbm
		/// minus BottomDbm, so changing either one also means changing that 80.
		/// </summary>
		const double TopDbm = -20, BottomDbm = -100;

		/// <summary>
		/// Never null, because SetData turns a null list into an empty one.
		/// </summary>
		List<Bss> nets = new List<Bss>();
		BandSummary sum24, sum5;
		/// <summary>
		/// With no data yet, the card assumes 5 GHz support and no 6 GHz support, matching what
		/// SetData does with a null adapter.
		/// </summary>
		bool adapter5 = true, adapter6;

		// hues for networks other than your own
		static readonly Color[] Colors = new[]
		{
			Color.FromArgb(16, 178, 108), Color.FromArgb(217, 119, 6), Color.FromArgb(229, 72, 77),
			Color.FromArgb(14, 165, 233), Color.FromArgb(168, 85, 247), Color.FromArgb(20, 184, 166),
			Color.FromArgb(236, 72, 153), Color.FromArgb(100, 116, 139), Color.FromArgb(132, 204, 22),
		};

		// One frequency range in a band. On 5 GHz the range between the lower and upper
		// segments holds no channels, so the axis is broken and the gap drawn as a zigzag.
		sealed class Axis
		{
			/// <summary>
			/// Lo[i] and Hi[i] form one segment, and segments go in ascending order with one Gap
			/// between each neighbouring pair.
			/// </summary>
			public double[] Lo, Hi;     // segment edges, MHz
			public float Gap;            // width of a discontinuity, device px
			public float Left, Width;

			/// <summary>
			/// Maps a frequency to x by sharing the width, minus the gaps, in proportion to MHz.
			/// For example, one segment 2400–2484 at Width 840 gives 10 px per MHz, so 2412 lands
			/// at Left + 120. Values below the first segment clamp to Left, and values above the
			/// last clamp to its end.
			/// </summary>
			public float X(double f)
			{
				double span = 0; for (int i = 0; i < Lo.Length; i++) span += Hi[i] - Lo[i];
				// Each gap between segments is taken out of the width before pixels per MHz is
				// worked out.
				float useful = (float)(Width - Gap * (Lo.Length - 1));
				float px = (float)(useful / span), x = Left;
				for (int i = 0; i < Lo.Length; i++)
				{
					// Picks the first segment whose top edge reaches f. The last segment takes
					// anything higher.
					if (f <= Hi[i] || i == Lo.Length - 1)
					{
						if (f < Lo[i])
						{
							if (i == 0) return x;
							double d = Hi[i - 1];
							// A frequency in the hole between segments is spread linearly across
							// the gap. With Hi[0] = 5350 and Lo[1] = 5470, the value 5410 falls
							// halfway, at the zigzag's centre.
							return x - Gap + (float)((f - d) / (Lo[i] - d)) * Gap;
						}
						return x + (float)(Math.Min(f, Hi[i]) - Lo[i]) * px;
					}
					x += (float)(Hi[i] - Lo[i]) * px + Gap;
				}
				return Left + Width;
			}
		}

		public ChannelGraphCard(Theme t) : base(t)
		{
			Title = "Channels";
			TitleNote = "Height = signal (dBm) · width = channel width";
		}

		public void SetData(IEnumerable<Bss> list, BandSummary b24, BandSummary b5, AdapterInfo adapter)
		{
			// Copies the sequence, so later changes by the caller don't affect painting.
			nets = list == null ? new List<Bss>() : list.ToList();
			sum24 = b24; sum5 = b5;
			adapter5 = adapter == null || adapter.Supports5;
			adapter6 = adapter != null && adapter.Supports6;
			Invalidate();
		}

		/// <summary>
		/// The 6 GHz panel appears if the adapter supports that band or if any 6 GHz network was
		/// heard anyway.
		/// </summary>
		bool Show6 { get { return adapter6 || nets.Any(n => n.Band == Band.G6); } }
		bool Wide(int inner) { return inner >= T.S(860); }

		int PanelHeight { get { return T.S(262); } }
		int LegendHeight { get { return T.S(30); } }

		/// <summary>
		/// For example, with a content width of 1028 and a gap of 28, 2.4 GHz gets 380 px and 5 GHz
		/// gets 620.
		/// </summary>
		List<KeyValuePair<Band, Rectangle>> Panels(Rectangle c)
		{
			var r = new List<KeyValuePair<Band, Rectangle>>();
			int gap = T.S(28), margin = T.S(20), h = PanelHeight;
			int y = c.Top;
			if (Wide(c.Width))
			{
				// 2.4 GHz covers a much smaller range than 5 GHz, so it's drawn narrower beside it
				int a = (int)((c.Width - gap) * 0.38);
				r.Add(new KeyValuePair<Band, Rectangle>(Band.G24, new Rectangle(c.Left, y, a, h)));
				r.Add(new KeyValuePair<Band, Rectangle>(Band.G5, new Rectangle(c.Left + a + gap, y, c.Width - a - gap, h)));
				// Moves y below the shared row so an optional 6 GHz panel lands underneath it.
				y += h + margin;
			}
			else
			{
				r.Add(new KeyValuePair<Band, Rectangle>(Band.G24, new Rectangle(c.Left, y, c.Width, h))); y += h + margin;
				r.Add(new KeyValuePair<Band, Rectangle>(Band.G5, new Rectangle(c.Left, y, c.Width, h))); y += h + margin;
			}
			if (Show6) r.Add(new KeyValuePair<Band, Rectangle>(Band.G6, new Rectangle(c.Left, y, c.Width, h)));
			return r;
		}

		/// <summary>
		/// Mirrors Panels: one or two band rows plus a 6 GHz row, 20-unit margins between rows,
		/// then 8 units and the legend.
		/// </summary>
		public override int MeasureHeight(int width)
		{
			int inner = Math.Max(10, width - Pad * 2);
			int rows = (Wide(inner) ? 1 : 2) + (Show6 ? 1 : 0);
			return Pad + TitleHeight + rows * PanelHeight + (rows - 1) * T.S(20) + T.S(8) + LegendHeight + Pad;
		}

		protected override void PaintContent(Graphics g)
		{
			var c = ContentRect;
			foreach (var kv in Panels(c)) PaintPanel(g, kv.Key, kv.Value);
			// The legend sits in the last LegendHeight of the content, 10 units down.
			PaintLegend(g, c.Left, c.Bottom - LegendHeight + T.S(10), c.Width);
		}

		Axis MakeAxis(Band band, float left, float width)
		{
			var nn = nets.Where(n => n.Band == band).ToList();
			var a = new Axis { Left = left, Width = width };
			if (band == Band.G24)
			{
				bool ch14 = nn.Any(n => n.Channel == 14);
				a.Lo = new double[] { 2400 };
				// A network on channel 14 extends the axis to 2496 MHz so its curve fits.
				a.Hi = new double[] { ch14 ? 2496 : 2484 };
			}
			else if (band == Band.G5)
			{
				// The real segments of the 5 GHz plan, with the unused range between them left out.
				double last = Math.Max(5850, Math.Min(5895, (nn.Count == 0 ? 0 : nn.Max(n => n.HighMHz)) + 5));
				// The lower end follows the lowest network minus 5 MHz, clamped to 4900–5150. With
				// no networks it stays at 5150.
				double low = Math.Min(5150, Math.Max(4900, (nn.Count == 0 ? 5150 : nn.Min(n => n.LowMHz)) - 5));
				a.Lo = new double[] { low, 5470 };
				a.Hi = new double[] { 5350, last };
				a.Gap = T.F(14);
			}
			else
			{
				a.Lo = new double[] { 5945 };
				a.Hi = new double[] { 7125 };
			}
			return a;
		}

		void PaintPanel(Graphics g, Band band, Rectangle r)
		{
			var nn = nets.Where(n => n.Band == band).ToList();
			// Only 2.4 and 5 GHz have a summary, so 6 GHz never shows a chip, a wash or a bold
			// tick.
			var sum = band == Band.G24 ? sum24 : band == Band.G5 ? sum5 : null;
			string name = WifiMath.BandName(band);
			Ui.TextAt(g, name, T.BodyBold, Palette.Text, r.Left, r.Top);
			int x = r.Left + Ui.Measure(name, T.BodyBold).Width + T.S(8);
			string detail = nn.Count == 1 ? "1 network" : nn.Count + " networks";
			string best = null;
			if (sum != null && sum.Best != null && nn.Count > 0) best = "Least crowded: " + sum.Best.Label;
			int chipW = best == null ? 0 : Ui.ChipWidth(T, best);
			Ui.TextFit(g, detail, T.Small, Palette.Muted, x, r.Top + T.S(2), Math.Max(0, r.Right - x - chipW - T.S(10)));
			// The chip is drawn only if it leaves the band name plus 90 units of room to its left.
			if (best != null && r.Width - chipW > Ui.Measure(name, T.BodyBold).Width + T.S(90))
				Ui.Chip(g, T, best, Tone.Good, r.Right - chipW, r.Top - T.S(2));

			int yLabel = Ui.Measure("−100", T.Small).Width + T.S(8);          // room for dBm labels
			int xTick = Ui.Measure("8", T.Small).Height;                      // one line for the channel row
			// Leaves room on the left for the dBm labels, 34 units on top for the header and a row
			// at the bottom for channel numbers.
			var plot = new Rectangle(r.Left + yLabel, r.Top + T.S(34), r.Width - yLabel, r.Height - T.S(34) - xTick - T.S(10));
			// For example, −60 dBm is 40 of 80 dB above the bottom, so it sits at mid-height.
			// Anything outside −100 to −20 is pinned to an edge.
			Func<double, float> Y = v => plot.Bottom - (float)((Math.Max(BottomDbm, Math.Min(TopDbm, v)) - BottomDbm) / 80.0 * plot.Height);
			var ax = MakeAxis(band, plot.Left, plot.Width);

			// soft plot background with horizontal guides
			Ui.Fill(g, Color.FromArgb(250, 251, 253), new RectangleF(plot.Left, plot.Top, plot.Width, plot.Height), T.F(6));
			using (var gridPen = new Pen(Palette.Track, 1f))
				foreach (int dbm in new[] { -90, -70, -50, -30 })
				{
					float gy = Y(dbm);
					g.DrawLine(gridPen, plot.Left, gy, plot.Right, gy);
					// Uses the same minus character that was measured when reserving label room.
					string label = "−" + (-dbm).ToString(CultureInfo.InvariantCulture);
					var sz = Ui.Measure(label, T.Small);
					Ui.TextAt(g, label, T.Small, Palette.Faint, plot.Left - T.S(6) - sz.Width, (int)(gy - sz.Height / 2f));
				}

			// the best gap gets a wash behind it and a dashed edge at each end, like a box
			// drawn around the channels that are actually free
			if (sum != null && sum.Best != null && nn.Count > 0)
			{
				// The wash covers the best gap's MHz span and stays at least 2 px wide, so it
				// remains visible when narrow.
				float x0 = ax.X(sum.Best.Lo), x1 = ax.X(sum.Best.Hi);
				using (var wash = new SolidBrush(Color.FromArgb(70, Palette.Green)))
					g.FillRectangle(wash, x0, plot.Top, Math.Max(2, x1 - x0), plot.Height);
				using (var edge = new Pen(Color.FromArgb(160, Palette.Green), T.F(1.2)))
				{
					edge.DashStyle = DashStyle.Dash;
					g.DrawLine(edge, x0, plot.Top, x0, plot.Bottom);
					g.DrawLine(edge, x1, plot.Top, x1, plot.Bottom);
				}
			}

			// zigzag where the 5 GHz axis is broken
			if (ax.Lo.Length > 1)
			{
				// Finds the centre of the gap that follows the first 5 GHz segment.
				float m = ax.X(ax.Hi[0]) + ax.Gap / 2;
				using (var br = new Pen(Palette.Border, T.F(1.2)))
				{
					g.DrawLine(br, m - T.F(3), plot.Bottom + T.F(4), m + T.F(1), plot.Bottom - T.F(4));
					g.DrawLine(br, m + T.F(1), plot.Bottom + T.F(4), m + T.F(5), plot.Bottom - T.F(4));
				}
			}

			// curves, keeping anything above the plot drawn short of it, then labels on top
			var save = g.Save();
			// The clip's bottom is plot.Bottom, which hides each curve's baseline, drawn 1 px
			// lower. The extra 2 units on top keep thick strokes at the ceiling from being cut.
			g.SetClip(new Rectangle(plot.Left, plot.Top - T.S(2), plot.Width, plot.Height + T.S(2)));
			// Other networks are painted first, then your own, then the connected one, and within
			// each group the weakest comes first, so stronger and more important curves end up on
			// top.
			foreach (var n in nn.OrderBy(n => n.IsConnected ? 2 : n.IsOwn ? 1 : 0).ThenBy(n => n.Rssi))
				PaintCurve(g, n, ax, Y, plot);
			g.Restore(save);

			var placed = new List<Rectangle>();    // name labels that have already been put down
			// Labels go in the reverse of paint order, so the connected network and the strongest
			// ones get first pick of free space.
			foreach (var n in nn.OrderByDescending(n => n.IsConnected ? 2 : n.IsOwn ? 1 : 0).ThenByDescending(n => n.Rssi))
			{
				// Your own networks are always labelled, however faint.
				if (!n.IsOwn && n.Rssi < -86) continue;          // not worth a label, too faint to matter
				var f = n.IsConnected ? T.SmallBold : T.Small;
				string text = Fmt.Short(n.DisplayName, 22);
				var sz = Ui.Measure(text, f);

				float lo = ax.X(n.LowMHz), hi = ax.X(n.HighMHz), center = ax.X(n.CenterMHz);
				// These are the ends of the flat top, using the same 22% as PaintCurve.
				float inL = lo + (hi - lo) * 0.22f, inR = hi - (hi - lo) * 0.22f;
				float yPeak = Y(n.Rssi);
				int above = (int)(yPeak - sz.Height - T.S(2));
				int below = (int)(yPeak + T.S(3));
				// Positions below the peak are offered only when the label still fits above the
				// plot's bottom.
				bool hasRoomBelow = plot.Bottom - below > sz.Height + T.S(4);

				// above the peak first, then below it
				var candidates = new List<Point>();
				candidates.Add(new Point((int)(center - sz.Width / 2f), above));
				candidates.Add(new Point((int)(inL) - T.S(2), above));
				candidates.Add(new Point((int)(inR - sz.Width) + T.S(2), above));
				if (hasRoomBelow)
				{
					candidates.Add(new Point((int)(center - sz.Width / 2f), below));
					candidates.Add(new Point((int)(inL), below));
				}

				foreach (var cand in candidates)
				{
					// Each candidate is pulled inside the plot horizontally and kept from rising
					// above its top.
					int px = Math.Max(plot.Left + T.S(2), Math.Min(plot.Right - sz.Width - T.S(2), cand.X));
					int py = Math.Max(plot.Top + T.S(1), cand.Y);
					var rect = new Rectangle(px - T.S(3), py, sz.Width + T.S(6), sz.Height);
					// A candidate that overlaps an earlier label is skipped. If all of them
					// overlap, this network gets no label.
					if (placed.Any(p => p.IntersectsWith(rect))) continue;
					placed.Add(rect);
					using (var chip = new SolidBrush(Color.FromArgb(215, Color.White))) g.FillRectangle(chip, rect);
					Ui.TextAt(g, text, f, n.IsOwn ? Palette.Ink(Tone.Info) : Palette.Muted, px, py);
					break;
				}
			}

			if (nn.Count == 0)
			{
				// The adapter-support message wins over the generic "none heard" text for 5 and 6
				// GHz.
				string why = band == Band.G5 && !adapter5 ? "This PC's Wi-Fi adapter can't receive 5 GHz networks."
					: band == Band.G6 && !adapter6 ? "This PC's Wi-Fi adapter can't receive 6 GHz (needs Wi-Fi 6E)."
					: "No " + WifiMath.BandName(band) + " networks heard.";
				int h = Ui.WrappedHeight(why, T.Body, plot.Width - T.S(40));
				Ui.Text(g, why, T.Body, Palette.Muted, new Rectangle(plot.Left + T.S(20), plot.Top + (plot.Height - h) / 2, plot.Width - T.S(40), h),
					TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
			}

			// channel numbers along the bottom
			int lastX = int.MinValue;
			foreach (int ch in Ticks(band))
			{
				string txt = ch.ToString(CultureInfo.InvariantCulture);
				var sz = Ui.Measure(txt, T.Small);
				float cx = ax.X(WifiMath.Frequency(band, ch));
				var tx = (int)(cx - sz.Width / 2f);
				// Skips a number that would come within 6 units of the last one drawn or run past
				// the panel edge. This thins crowded ticks when the panel is narrow.
				if (tx < lastX + T.S(6) || tx + sz.Width > r.Right) continue;
				bool isBest = sum != null && sum.Best != null && nn.Count > 0 && ch == sum.Best.Channel;
				Ui.TextAt(g, txt, isBest ? T.SmallBold : T.Small, isBest ? Palette.GreenDark : Palette.Faint, tx, plot.Bottom + T.S(5));
				lastX = tx + sz.Width;
			}
		}

		void PaintCurve(Graphics g, Bss n, Axis ax, Func<double, float> Y, Rectangle plot)
		{
			float x0 = ax.X(n.LowMHz), x1 = ax.X(n.HighMHz);
			// A curve narrower than 6 px is widened around its centre so it stays visible.
			if (x1 - x0 < T.F(6)) { float c = (x0 + x1) / 2; x0 = c - T.F(3); x1 = c + T.F(3); }
			float baseY = plot.Bottom + T.F(1), peakY = Y(n.Rssi), w = x1 - x0;

			// A smooth hump between the two frequency extents: the edges start on the baseline
			// and rise during the first and last ~22% of the width, then the top is flat across
			// the middle.
			Color hue = n.IsOwn ? Palette.Indigo : ColorFor(n);
			using (var path = new GraphicsPath())
			{
				path.AddBezier(x0, baseY, x0 + w * 0.10f, baseY, x0 + w * 0.07f, peakY, x0 + w * 0.22f, peakY);
				path.AddLine(x0 + w * 0.22f, peakY, x1 - w * 0.22f, peakY);
				path.AddBezier(x1 - w * 0.22f, peakY, x1 - w * 0.07f, peakY, x1 - w * 0.10f, baseY, x1, baseY);

				using (var outline = new GraphicsPath())
				{
					// The hump path stays open, so the stroke has no bottom edge. Only this closed
					// copy is used for the fill.
					outline.AddPath(path, false);      // closed copy of the outline for the fill
					outline.CloseFigure();
					// Fill opacity marks the role: strongest for connected, lighter for your own,
					// faint for everything else.
					using (var fill = new SolidBrush(Color.FromArgb(n.IsConnected ? 64 : n.IsOwn ? 34 : 18, hue)))
						g.FillPath(fill, outline);
				}

				// Dimmer strokes for other networks, and thickness grows from others to your own
				// to the connected network.
				using (var stroke = new Pen(n.IsConnected || n.IsOwn ? hue : Color.FromArgb(200, hue),
					n.IsConnected ? T.F(2.8) : n.IsOwn ? T.F(2) : T.F(1.5)))
				{
					stroke.LineJoin = LineJoin.Round;
					// Your own networks that aren't connected are drawn dashed, so they stand
					// apart from the connected one.
					if (n.IsOwn && !n.IsConnected) stroke.DashStyle = DashStyle.Dash;
					g.DrawPath(stroke, path);
				}
			}
		}

		static Color ColorFor(Bss n)
		{
			// Hashes the BSSID bytes and the SSID (null counts as empty), so a network keeps the
			// same hue across repaints.
			int h = 17; foreach (byte b in n.Bssid) h = h * 31 + b; foreach (char c in n.Ssid ?? "") h = h * 31 + c;
			// Clearing the sign bit keeps the modulo index non-negative.
			return Colors[(h & int.MaxValue) % Colors.Length];
		}

		void PaintLegend(Graphics g, int x, int y, int width)
		{
			int sw = T.S(18), th = Ui.Measure("Ag", T.Small).Height;
			int cx = x;
			Action<Color, bool, string> item = (color, box, text) =>
			{
				int w = Ui.Measure(text, T.Small).Width;
				// An item that doesn't fit is skipped without moving cx, so a later, shorter item
				// can still be drawn.
				if (cx + sw + T.S(6) + w > x + width) return;
				if (box) using (var b = new SolidBrush(Color.FromArgb(90, color))) g.FillRectangle(b, cx, y + T.S(2), sw, th - T.S(4));
				else using (var line = new Pen(color, T.F(2.4))) g.DrawLine(line, cx, y + th / 2f, cx + sw, y + th / 2f);
				Ui.TextAt(g, text, T.Small, Palette.Muted, cx + sw + T.S(6), y);
				cx += sw + T.S(6) + w + T.S(20);
			};
			item(Palette.Indigo, false, "Your network");
			item(Palette.Faint, false, "Other networks");
			item(Palette.Green, true, "Least crowded channel");
		}

		/// <summary>
		/// Gives 2.4 GHz channels 1 to 13, or to 14 if a network uses it. 5 GHz gets every fourth
		/// channel in 36–64, 100–144 and 149–165, extended to 177 if any network is above 165. 6
		/// GHz gets every 16th channel from 1 to 225.
		/// </summary>
		IEnumerable<int> Ticks(Band band)
		{
			if (band == Band.G24)
				for (int c = 1, end = nets.Any(n => n.Band == Band.G24 && n.Channel == 14) ? 14 : 13; c <= end; c++) yield return c;
			else if (band == Band.G5)
			{
				for (int c = 36; c <= 64; c += 4) yield return c;
				for (int c = 100; c <= 144; c += 4) yield return c;
				for (int c = 149, last = nets.Any(n => n.Band == Band.G5 && n.Channel > 165) ? 177 : 165; c <= last; c += 4) yield return c;
			}
			else for (int c = 1; c <= 233; c += 16) yield return c;
		}
	}
}
