/*
 * Draws a card that lists nearby networks, strongest first, with buttons that filter them by band.
 * SetNetworks sorts the list and records which bands the adapter can receive. The selected filter
 * decides which networks are shown, and the card's inner width picks one of three layout modes.
 * MeasureHeight and PaintContent step down through the same vertical parts: title, optional button
 * row, header, at most MaxRows rows, and an overflow line. A change to one of them must be copied
 * to the other. A filter change can change the height, so it is reported through HeightChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.WifiAnalyzer
{
    sealed class NetworksCard : CardBase
    {
        /// <summary>
        /// Index 0 shows all networks. Any other index i matches networks whose Band, cast to int,
        /// equals i - 1, so this order must follow the numeric order of the Band enum.
        /// </summary>
        private static readonly string[] FilterNames = new string[] { "All", "2.4 GHz", "5 GHz", "6 GHz" };

        /// <summary>
        /// Rows past this count are summed up in a single line. The list is sorted by signal, so
        /// the rows left out are the weakest.
        /// </summary>
        private const int MaxRows = 60;

        /// <summary>
        /// The field initializer runs before the constructor, so these slots stay null until the
        /// constructor loop fills them.
        /// </summary>
        private readonly FlatButton[] filters = new FlatButton[FilterNames.Length];
        private int filter;
        private List<Bss> all = new List<Bss>();
        /// <summary>
        /// Without adapter information, 5 GHz reception is assumed and 6 GHz reception isn't. These
        /// flags only choose the message shown for an empty list.
        /// </summary>
        private bool adapter5 = true;
        private bool adapter6;
        private string status;

        public NetworksCard(Theme t) : base(t)
        {
            Title = "Networks nearby";
            for (int i = 0; i < filters.Length; i++)
            {
                FlatButton b = new FlatButton(t, FilterNames[i], ButtonKind.Secondary);
                b.Compact = true;
                // The index is copied on each pass so that every click handler captures its own
                // value.
                int idx = i;
                b.Click += (s, a) => SetFilter(idx);
                AddButton(b);
                filters[i] = b;
            }
        }

        // Raised when the filter changes, since the card's height follows it.
        public Action HeightChanged { get; set; }

        public string Status
        {
            get { return status; }
            set { status = value; Invalidate(); }
        }

        public void SetNetworks(IEnumerable<Bss> list, AdapterInfo adapter)
        {
            // A null list is treated as an empty one.
            all = list == null ? new List<Bss>() : list.OrderByDescending(n => n.Rssi).ToList();
            adapter6 = adapter != null && adapter.Supports6;
            adapter5 = adapter == null || adapter.Supports5;
            UpdateButtons();
            Invalidate();
        }

        private void SetFilter(int i)
        {
            // Choosing the filter that is already selected returns early, so no relayout happens
            // and HeightChanged isn't raised.
            if (filter == i)
                return;
            filter = i;
            UpdateButtons();
            Invalidate();
            if (HeightChanged != null)
                HeightChanged();
        }

        private void UpdateButtons()
        {
            for (int i = 0; i < filters.Length; i++)
            {
                // Counts are taken from all networks, not the filtered set, so each button shows
                // how many networks its own filter would show.
                int n = i == 0 ? all.Count : all.Count(x => (int)x.Band == i - 1);
                filters[i].SetText(FilterNames[i] + "  " + n.ToString(CultureInfo.InvariantCulture));
                filters[i].Kind = i == filter ? ButtonKind.Primary : ButtonKind.Secondary;
                filters[i].Invalidate();
            }
            // The buttons are placed again after their labels change, because their placement
            // depends on their widths.
            LayoutChildren();
        }

        private List<Bss> Shown
        {
            get { return all.Where(n => filter == 0 || (int)n.Band == filter - 1).ToList(); }
        }

        private int ButtonsWidth
        {
            // Sums the button widths plus one S(6) gap between each pair of buttons.
            get { return filters.Sum(b => b.Width) + T.S(6) * (filters.Length - 1); }
        }

        // The filter buttons drop under the title once there's no room for them beside it.
        private bool ButtonsBelowTitle(int width)
        {
            int titleWidth = Ui.Measure(Title, T.CardTitle).Width + T.S(16);
            // The buttons stay beside the title only if they fit in what remains after both
            // paddings and the title with its 16 margin.
            return width - Pad * 2 - titleWidth - ButtonsWidth < 0;
        }

        private int TableTop(int width)
        {
            // When the buttons wrap under the title, the table starts below them with a 10 gap.
            return Pad + TitleHeight + (ButtonsBelowTitle(width) ? filters[0].Height + T.S(10) : 0);
        }

        // How a row is laid out, by what there is room for: stacked rows below 720, a table
        // without the width and BSSID columns below 1060, and the full table beyond.
        private int Mode(int inner)
        {
            if (inner >= T.S(1060)) return 2;
            if (inner >= T.S(720)) return 1;
            return 0;
        }

        private int RowHeight(int mode)
        {
            if (mode == 0) return T.S(64);
            return T.S(42);
        }

        private int HeaderHeight(int mode)
        {
            return mode == 0 ? 0 : T.S(30);
        }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(10, width - Pad * 2);
            int mode = Mode(inner);
            List<Bss> shown = Shown;
            // Starts from the same y as PaintContent so that both methods agree.
            int y = TableTop(width) + T.S(4);
            if (shown.Count == 0)
                return y + T.S(50) + Pad;
            y += HeaderHeight(mode) + Math.Min(shown.Count, MaxRows) * RowHeight(mode);
            // Adds room for the '+ N more' line. With 80 networks in mode 1 the height is header
            // 30 + 60 × 42 + 30, all scaled.
            if (shown.Count > MaxRows)
                y += T.S(30);
            // Takes back the 4 added above the table so the bottom margin equals Pad.
            return y + Pad - T.S(4);
        }

        protected override void LayoutChildren()
        {
            // This can run before the constructor has filled every slot, so layout is skipped
            // until all the buttons exist.
            if (filters.Any(b => b == null))
                return;
            bool below = ButtonsBelowTitle(Width);
            int x = below ? Pad : Width - Pad - ButtonsWidth;
            int y = below ? Pad + TitleHeight - T.S(2) : Pad - T.S(7);
            foreach (FlatButton b in filters)
            {
                // Theme and compact mode are applied again on every layout, which is how a theme
                // change reaches the buttons.
                b.SetTheme(T);
                b.Compact = true;
                b.Location = new Point(x, y);
                x += b.Width + T.S(6);
            }
        }

        private sealed class Col
        {
            public string Head;
            public int X;
            public int W;
        }

        /// <summary>
        /// Slot 1 (Network) gets whatever width the fixed columns leave. Other columns with zero
        /// width become null entries, so each list index still names the same column. Before
        /// scaling, the fixed widths in mode 2 sum to 812, which leaves 248 for Network at the 1060
        /// breakpoint. Mode 1 drops Width and BSSID, sums to 522, and leaves 198 at 720.
        /// </summary>
        private List<Col> Columns(int left, int inner, int mode)
        {
            int[] w;
            if (mode == 2)
                w = new int[] { T.S(36), 0, T.S(150), T.S(140), T.S(86), T.S(104), T.S(140), T.S(156) };
            else
                w = new int[] { T.S(36), 0, T.S(140), T.S(124), 0, T.S(96), T.S(126), 0 };
            string[] head = new string[] { "", "Network", "Signal", "Band · channel", "Width", "Wi-Fi", "Security", "BSSID" };
            int fixedTotal = w.Sum();
            int ssid = inner - fixedTotal;
            List<Col> cols = new List<Col>();
            int x = left;
            for (int i = 0; i < head.Length; i++)
            {
                int cw = i == 1 ? ssid : w[i];
                if (i != 1 && cw == 0)
                {
                    cols.Add(null);
                    continue;
                }
                cols.Add(new Col { Head = head[i], X = x, W = cw });
                x += cw;
            }
            return cols;
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Width - Pad * 2;
            int mode = Mode(inner);
            List<Bss> shown = Shown;
            // Status text beside the title.
            string rt = status ?? (all.Count == 0 ? null : "strongest first");
            if (!string.IsNullOrEmpty(rt))
            {
                int titleRight = Pad + Ui.Measure(Title, T.CardTitle).Width + T.S(12);
                int right = (ButtonsBelowTitle(Width) ? Width - Pad : filters[0].Left - T.S(12)) - titleRight;
                // The text is skipped when less than 60 is free between the title and the buttons.
                if (right > T.S(60))
                    Ui.TextFit(g, rt, T.Small, status != null ? Palette.Indigo : Palette.Faint, titleRight, Pad + T.S(2), right);
            }
            int y = TableTop(Width) + T.S(4);
            if (shown.Count == 0)
            {
                string msg;
                // Checks in order: nothing scanned at all, then an adapter that can't receive the
                // filtered band, then a band that is simply empty.
                if (all.Count == 0)
                    msg = "No networks heard yet. Click Refresh to scan again.";
                else if (filter == 3 && !adapter6)
                    msg = "No 6 GHz networks. This PC's adapter needs Wi-Fi 6E to receive 6 GHz.";
                else if (filter == 2 && !adapter5)
                    msg = "No 5 GHz networks. This PC's adapter only receives 2.4 GHz.";
                else
                    msg = "No " + FilterNames[filter] + " networks heard nearby.";
                Ui.TextFit(g, msg, T.Body, Palette.Muted, Pad, y + T.S(12), inner);
                return;
            }

            List<Col> cols = mode == 0 ? null : Columns(Pad, inner, mode);
            if (cols != null)
            {
                // Column 0 has no heading, and null entries are columns hidden in this mode.
                foreach (Col c in cols)
                    if (c != null && !string.IsNullOrEmpty(c.Head))
                        Ui.TextFit(g, c.Head.ToUpperInvariant(), T.Label, Palette.Faint, c.X, y + T.S(6), c.W - T.S(8));
                y += HeaderHeight(mode);
                using (Pen p = new Pen(Palette.Border, 1))
                    g.DrawLine(p, Pad, y - 1, Width - Pad, y - 1);
            }

            int rh = RowHeight(mode);
            for (int i = 0; i < shown.Count && i < MaxRows; i++)
            {
                Bss n = shown[i];
                Rectangle r = new Rectangle(Pad, y, inner, rh);
                // The connected network gets a rounded tint, inset by 2 at the top and bottom.
                if (n.IsConnected)
                    Ui.Fill(g, Palette.IndigoSoft, new RectangleF(r.X, r.Y + T.F(2), r.Width, r.Height - T.F(4)), T.F(8));
                if (mode == 0)
                    PaintStackedRow(g, n, r);
                else
                    PaintTableRow(g, n, r, cols);
                y += rh;
                // Hairline between rows; none around the highlighted one.
                if (i < shown.Count - 1 && !n.IsConnected && !shown[i + 1].IsConnected)
                    using (Pen p = new Pen(Palette.Track, 1))
                        g.DrawLine(p, Pad + T.S(36), y, Width - Pad, y);
            }
            // With 75 networks shown, this line reads "+ 15 more networks with weaker signal".
            if (shown.Count > MaxRows)
            {
                string more = "+ " + (shown.Count - MaxRows) + " more networks with weaker signal";
                Ui.TextFit(g, more, T.Small, Palette.Muted, Pad + T.S(36), y + T.S(8), inner - T.S(36));
            }
        }

        private string NameChip(Bss n)
        {
            // Connected takes priority when a network is both connected and your own.
            if (n.IsConnected)
                return "Connected";
            if (n.IsOwn)
                return "Your router";
            return null;
        }

        private void PaintTableRow(Graphics g, Bss n, Rectangle r, List<Col> cols)
        {
            int h = Ui.Measure("Ag", T.Body).Height;
            // Gives the y that centers one line of body text in the row.
            int y = r.Top + (r.Height - h) / 2;
            Tone st = WifiMath.SignalTone(n.Rssi);

            // Signal bars in the network's own tone.
            Col c0 = cols[0];
            WifiDraw.Bars(g, new RectangleF(c0.X + T.F(8), r.Top + (r.Height - T.F(16)) / 2f, T.F(20), T.F(16)), n.Rssi, Palette.Of(st));

            // SSID, and an inline chip for the connected network or your router.
            Col c1 = cols[1];
            string chip = NameChip(n);
            int chipW = chip == null ? 0 : Ui.ChipWidth(T, chip) + T.S(8);
            Font f = n.IsConnected ? T.BodyBold : T.Body;
            // The name width is capped so that the chip still fits after it inside the column.
            int nameW = Math.Min(Ui.Measure(n.DisplayName, f).Width, c1.W - T.S(10) - chipW);
            Ui.TextFit(g, n.DisplayName, f, n.Hidden ? Palette.Muted : Palette.Text, c1.X, y, Math.Max(T.S(30), nameW));
            // The chip is left out unless more than 30 remains for the name.
            if (chip != null && c1.W - T.S(10) - chipW > T.S(30))
            {
                int cx = c1.X + nameW + T.S(8);
                int cy = r.Top + (r.Height - Ui.ChipHeight(T)) / 2;
                if (n.IsConnected)
                    Ui.Chip(g, T, chip, Color.White, Palette.Indigo, cx, cy);
                else
                    Ui.Chip(g, T, chip, Tone.Neutral, cx, cy);
            }

            // Signal strength, dBm and a mini bar.
            Col c2 = cols[2];
            string dbm = WifiMath.Dbm(n.Rssi);
            Ui.TextFit(g, dbm, T.Body, Palette.Text, c2.X, y, c2.W);
            // A fixed sample width keeps every row's bar starting at the same x, whatever the
            // width of each value's text.
            int dbmW = Ui.Measure("−88 dBm", T.Body).Width + T.S(8);
            int barW = c2.W - dbmW - T.S(14);
            // Maps -100..-30 dBm to 0..1 with a floor of 0.04, so -65 fills half and the weakest
            // signal still shows a sliver. The bar is left out when the column leaves less than
            // 24.
            if (barW >= T.S(24))
                Ui.Bar(g, new RectangleF(c2.X + dbmW, y + h / 2f - T.F(3), barW, T.F(6)),
                    Math.Max(0.04, Math.Min(1, (n.Rssi + 100) / 70.0)), Palette.Of(st), Palette.Track);

            // Band · channel.
            Col c3 = cols[3];
            Ui.TextFit(g, WifiMath.BandName(n.Band) + " · " + n.Channel.ToString(CultureInfo.InvariantCulture), T.Body, Palette.Text, c3.X, y, c3.W - T.S(8));

            // The Width and BSSID columns exist only in mode 2.
            if (cols[4] != null)
                Ui.TextFit(g, n.Width + " MHz", T.Body, Palette.Muted, cols[4].X, y, cols[4].W - T.S(8));

            Col c5 = cols[5];
            string gen = WifiMath.GenName(n.Gen, n.Band);
            Ui.Chip(g, T, gen, WifiMath.GenTone(n.Gen), c5.X, r.Top + (r.Height - Ui.ChipHeight(T)) / 2);

            Col c6 = cols[6];
            // Security text is tinted only for the Bad and Warn tones.
            Ui.TextFit(g, n.Security, T.Body, n.SecurityTone == Tone.Bad || n.SecurityTone == Tone.Warn ? Palette.Ink(n.SecurityTone) : Palette.Text, c6.X, y, c6.W - T.S(8));

            if (cols[7] != null)
            {
                int mh = Ui.Measure("Ag", T.Small).Height;
                Ui.TextFit(g, n.BssidText, T.Small, Palette.Faint, cols[7].X, r.Top + (r.Height - mh) / 2, cols[7].W);
            }
        }

        // Narrow layout: name and dBm on one line, then as many detail chips as fit the width.
        private void PaintStackedRow(Graphics g, Bss n, Rectangle r)
        {
            Tone st = WifiMath.SignalTone(n.Rssi);
            int left = r.Left + T.S(36);
            int w = r.Width - T.S(36) - T.S(8);
            int y = r.Top + T.S(9);

            WifiDraw.Bars(g, new RectangleF(r.Left + T.F(8), y + T.F(2), T.F(20), T.F(16)), n.Rssi, Palette.Of(st));
            string dbm = WifiMath.Dbm(n.Rssi);
            int dbmW = Ui.Measure(dbm, T.BodyBold).Width;
            Ui.TextAt(g, dbm, T.BodyBold, Palette.Ink(st), r.Right - T.S(8) - dbmW, y);
            Font f = n.IsConnected ? T.BodyBold : T.Body;
            Ui.TextFit(g, n.DisplayName, f, n.Hidden ? Palette.Muted : Palette.Text, left, y, w - dbmW - T.S(12));

            y += Ui.Measure("Ag", T.Body).Height + T.S(5);
            List<KeyValuePair<string, Tone>> details = new List<KeyValuePair<string, Tone>>();
            details.Add(new KeyValuePair<string, Tone>(WifiMath.BandName(n.Band) + " · ch " + n.Channel + " · " + n.Width + " MHz", Tone.Neutral));
            details.Add(new KeyValuePair<string, Tone>(WifiMath.GenName(n.Gen, n.Band), WifiMath.GenTone(n.Gen)));
            // A Good security tone is drawn as Neutral, and all other tones pass through
            // unchanged.
            details.Add(new KeyValuePair<string, Tone>(n.Security, n.SecurityTone == Tone.Good ? Tone.Neutral : n.SecurityTone));
            int cx = left;
            // The Connected chip goes first, and cx moves on by the width that Chip returns plus
            // 6.
            if (n.IsConnected)
                cx += Ui.Chip(g, T, "Connected", Color.White, Palette.Indigo, cx, y) + T.S(6);
            foreach (KeyValuePair<string, Tone> d in details)
            {
                int cw = Ui.ChipWidth(T, d.Key);
                // The loop stops at the first chip that would overflow, but a chip at the start of
                // the line is always drawn. When a Connected chip comes first, all the details can
                // be dropped.
                if (cx + cw > left + w && cx > left)
                    break;
                cx += Ui.Chip(g, T, d.Key, d.Value, cx, y) + T.S(6);
            }
        }
    }
}
