/*
 * Draws the Wi-Fi connection card and supplies the data used when no radio is read. WifiDraw holds
 * small drawing helpers: signal bars, and a chip flow that either paints or only measures.
 * ConnectionCard keeps the latest Snapshot from SetSnapshot and reports its height from
 * MeasureHeight. PaintContent then lays out a signal ring and a details column, side by side or
 * stacked, and the two must use the same spacing. DemoData builds a complete Snapshot of nearby
 * networks with one marked as connected, and DemoSignal hands out one made-up signal reading per
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.WifiAnalyzer {
internal static class WifiDraw {

    /// <summary>Signals-bars shape: how many of the four bars a signal strength lights up.</summary>
    public static int BarCount(int rssi) {
        // Thresholds are checked from strongest down: -60 gives 3, -70 gives 2, and anything below
        // -75 still lights one bar, since there is no lower cutoff.
        if (rssi >= -55) return 4;
        if (rssi >= -65) return 3;
        return rssi >= -75 ? 2 : 1;
    }

    /// <summary>Four ascending bars; light bars take the color, the rest stay faint.</summary>
    public static void Bars(Graphics g, RectangleF r, int rssi, Color color) {
        int on = BarCount(rssi);
        // Three gaps sit between four bars: at width 40 the gap is 4.8 and each bar is (40 - 14.4)
        // / 4 = 6.4 wide.
        float gap = r.Width * 0.12f;
        float w = (r.Width - gap * 3) / 4f;
        for (int i = 0; i < 4; i++) {
            // Heights rise in equal steps from 34% of the box (i = 0) to its full height (i = 3),
            // and every bar is anchored to the bottom edge.
            float h = r.Height * (0.34f + 0.66f * i / 3f);
            var box = new RectangleF(r.X + i * (w + gap), r.Bottom - h, w, h);
            // The corner radius is half the bar width, but no more than 2.5.
            Ui.Fill(g, i < on ? color : Palette.Track, box, Math.Min(w / 2f, 2.5f));
        }
    }

    /// <summary>Wraps chips across lines; with a null g only measures. Returns the height used.</summary>
    public static int ChipFlow(Graphics g, Theme t, IList<KeyValuePair<string, Tone>> chips, int x, int y, int width) {
        // An empty list adds no height, so the measured and painted layouts both skip the chip
        // area.
        if (chips.Count == 0) return 0;
        int cx = x, row = y, gap = t.S(6);
        int h = Ui.ChipHeight(t);
        foreach (var c in chips) {
            int w = Ui.ChipWidth(t, c.Key);
            // A chip wraps only when it is not the first on its line, so a chip wider than the
            // whole width still gets its own row and overflows rather than wrapping forever.
            if (cx > x && cx + w > x + width) { cx = x; row += h + gap; }
            if (g != null) Ui.Chip(g, t, c.Key, c.Value, cx, row);
            cx += w + gap;
        }
        // Returns the height from the top of the first row to the bottom of the last; a single row
        // gives exactly one chip height.
        return row + h - y;
    }
}

/// <summary>
/// Parts-of-connection card: a signal ring with readable words, then the network's name,
/// its connection facts, and how fast the link draws against the fastest speed this PC and
/// the network both allow.
/// </summary>
internal sealed class ConnectionCard : CardBase {

    private const string NotConnectedText =
        "This PC is not connected to a Wi-Fi network. Connect to one to see its signal, speed and advice. " +
        "Nearby networks are listed below.";

    /// <summary>
    /// Null until SetSnapshot is called; every reader goes through Conn, so a missing snapshot
    /// draws as "not connected".
    /// </summary>
    private Snapshot snap;

    public ConnectionCard(Theme t) : base(t) { Title = "Your connection"; }

    /// <summary>
    /// Invalidate requests a repaint, so PaintContent reads the new snapshot.
    /// </summary>
    public void SetSnapshot(Snapshot s) { snap = s; Invalidate(); }

    // --- measurement ---

    private ConnectionInfo Conn { get { return snap != null ? snap.Connection : null; } }

    private int RingSize { get { return T.S(156); } }
    private int RowH { get { return T.S(36); } }
    private int LabelW { get { return T.S(128); } }

    /// <summary>
    /// Inner widths under 620 scaled pixels put the ring above the details instead of beside them.
    /// </summary>
    private bool Stacked(int inner) { return inner < T.S(620); }

    /// <summary>The row of plain-language facts, as text and a tone each.</summary>
    private List<KeyValuePair<string, Tone>> Chips() {
        var chips = new List<KeyValuePair<string, Tone>>();
        ConnectionInfo c = Conn;
        if (c == null) return chips;
        // The band and link chips are always present; channel appears only when positive, and
        // width and security only when the matching network entry is known.
        chips.Add(new KeyValuePair<string, Tone>(WifiMath.BandName(c.Band), Tone.Info));
        if (c.Channel > 0) chips.Add(new KeyValuePair<string, Tone>("Channel " + c.Channel.ToString(CultureInfo.InvariantCulture), Tone.Neutral));
        if (c.Bss != null) chips.Add(new KeyValuePair<string, Tone>(c.Bss.Width + " MHz wide", Tone.Neutral));
        chips.Add(new KeyValuePair<string, Tone>(WifiMath.GenName(c.LinkGen, c.Band) + " link", WifiMath.GenTone(c.LinkGen)));
        if (c.Bss != null) chips.Add(new KeyValuePair<string, Tone>(c.Bss.Security, c.Bss.SecurityTone));
        return chips;
    }

    /// <summary>The small caption under the rows: receive and send speeds, the router's best rate when known, and the adapter.</summary>
    private string Caption() {
        ConnectionInfo c = Conn;
        // Returns null when there is no connection or the adapter is unknown; both DetailsHeight
        // and PaintDetails skip the caption in that case.
        if (c == null || snap.Adapter == null) return null;
        string speed = "Receive " + WifiMath.Rate(c.RxMbps) + ", send " + WifiMath.Rate(c.TxMbps);
        if (c.Bss != null && c.Bss.MaxRate > 0 && c.Bss.Streams > 0)
            speed += " · best possible here assumes a 2-antenna adapter (router: " + c.Bss.Streams + (c.Bss.Streams == 1 ? " stream" : " streams") + ", up to " + WifiMath.Rate(c.Bss.MaxRate) + " at " + c.Bss.Width + " MHz)";
        return speed + " · adapter: " + snap.Adapter.Description + " (" + snap.Adapter.BandsText + ")";
    }

    /// <summary>
    /// Adds up the same steps PaintDetails draws, in the same order: heading label, network name,
    /// then either the not-connected text or chips, three rows and the caption. A change to one
    /// method must be mirrored in the other, or the content clips or leaves a gap.
    /// </summary>
    private int DetailsHeight(int w) {
        int h = Ui.Measure("A", T.Label).Height + T.S(4) + Ui.Measure("Ag", T.Big).Height + T.S(8);
        if (Conn == null) return h + Ui.WrappedHeight(NotConnectedText, T.Body, w);
        // A null Graphics makes ChipFlow only measure; origin 0,0 is used because only the
        // returned height matters.
        h += WifiDraw.ChipFlow(null, T, Chips(), 0, 0, w) + T.S(14);
        h += RowH * 3;
        string cap = Caption();
        if (!String.IsNullOrEmpty(cap)) h += T.S(4) + Ui.WrappedHeight(cap, T.Small, w);
        return h;
    }

    public override int MeasureHeight(int width) {
        // The floor of 10 keeps the inner width positive when the card is squeezed.
        int inner = Math.Max(10, width - Pad * 2);
        // Side by side, the details get what remains after the ring and a 36 px gap: an inner
        // width of 700 at scale 1 leaves 700 - 156 - 36 = 508. The body is then the taller of the
        // ring and the details.
        int body = Stacked(inner) ? RingSize + T.S(18) + DetailsHeight(inner) : Math.Max(RingSize, DetailsHeight(inner - RingSize - T.S(36)));
        return Pad + TitleHeight + body + Pad;
    }

    // --- painting ---

    protected override void PaintContent(Graphics g) {
        Rectangle r = ContentRect;
        bool stacked = Stacked(r.Width);
        RectangleF ring;
        int dx, dy, dw;
        if (stacked) {
            // When stacked, the ring is centered horizontally and the details start 18 px below
            // it.
            ring = new RectangleF(r.Left + (r.Width - RingSize) / 2f, r.Top, RingSize, RingSize);
            dx = r.Left; dy = r.Top + RingSize + T.S(18); dw = r.Width;
        } else {
            ring = new RectangleF(r.Left, r.Top, RingSize, RingSize);
            dx = r.Left + RingSize + T.S(36); dy = r.Top; dw = r.Width - RingSize - T.S(36);
        }
        PaintRing(g, ring);
        PaintDetails(g, dx, dy, dw);
    }

    private void PaintRing(Graphics g, RectangleF r) {
        ConnectionInfo c = Conn;
        float thick = T.F(14);
        // Insetting by half the stroke keeps the thick ring inside the given square.
        var arc = new RectangleF(r.X + thick / 2, r.Y + thick / 2, r.Width - thick, r.Height - thick);
        Tone tone = c != null ? WifiMath.SignalTone(c.Rssi) : Tone.Neutral;
        // Offline gives a neutral tone, which is drawn in the Info color; the fraction passed on
        // is then 0.
        Color color = Palette.Of(tone == Tone.Neutral ? Tone.Info : tone);
        Ui.Ring(g, arc, c != null ? c.Quality / 100.0 : 0, color, thick);
        float cy = arc.Y + arc.Height / 2f;
        int x = (int)r.X, w = (int)r.Width;
        string pct = c != null ? c.Quality.ToString(CultureInfo.InvariantCulture) + "%" : "—";
        Size ps = Ui.Measure(pct, T.Huge);
        // The percentage is centered on the ring's middle and raised by 12, which leaves room for
        // the verdict word and "signal" below it.
        int y = (int)(cy - ps.Height / 2f - T.F(12));
        Centered(g, pct, T.Huge, Palette.Text, x, y, w);
        y += ps.Height - T.S(4);
        string word = c != null ? WifiMath.Verdict(c.Rssi) : "Offline";
        Centered(g, word, T.BodyBold, c != null ? Palette.Ink(tone) : Palette.Muted, x, y, w);
        y += Ui.Measure("Ag", T.BodyBold).Height;
        Centered(g, "signal", T.Small, Palette.Faint, x, y, w);
    }

    private static void Centered(Graphics g, string text, Font font, Color color, int x, int y, int width) {
        Ui.Text(g, text, font, color, new Rectangle(x, y, width, Ui.Measure(text, font).Height), TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
    }

    private void PaintDetails(Graphics g, int x, int y, int w) {
        ConnectionInfo c = Conn;
        Ui.TextFit(g, c != null ? "CONNECTED TO" : "WI-FI", T.Label, Palette.Muted, x, y, w);
        y += Ui.Measure("A", T.Label).Height + T.S(4);
        Ui.TextFit(g, c != null ? c.DisplaySsid : "Not connected", T.Big, Palette.Text, x, y, w);
        y += Ui.Measure("Ag", T.Big).Height + T.S(8);

        if (c == null) {
            int h = Ui.WrappedHeight(NotConnectedText, T.Body, w);
            Ui.Wrapped(g, NotConnectedText, T.Body, Palette.Muted, new Rectangle(x, y, w, h));
            return;
        }

        y += WifiDraw.ChipFlow(g, T, Chips(), x, y, w) + T.S(14);

        Tone tone = WifiMath.SignalTone(c.Rssi);
        // Maps -100 dBm to 0 and -30 dBm to 1, clamped to that range. For example, -67 gives 33 /
        // 70 ≈ 0.47.
        double fraction = Math.Max(0, Math.Min(1, (c.Rssi + 100) / 70.0));
        string dbm = WifiMath.Dbm(c.Rssi);
        // Receives the larger of the current receive and send rates. A result of 0 or less drops
        // the "of … possible" wording, and the bar in that row is not drawn.
        double max = WifiMath.LinkMax(c.Bss, snap.Adapter, Math.Max(c.RxMbps, c.TxMbps));
        string rate = max > 0 ? WifiMath.RateNumber(c.RxMbps) + " of " + WifiMath.Rate(max) + " possible" : WifiMath.Rate(c.RxMbps);

        Size d = Ui.Measure(dbm, T.BodyBold);
        // The value column fits the wider of the dBm and rate texts. It is capped so the label
        // column plus 80 px stay free, but never narrower than 60.
        int valueW = Math.Min(Math.Max(d.Width, Ui.Measure(rate, T.BodyBold).Width), Math.Max(T.S(60), w - LabelW - T.S(80)));
        Row(g, x, y, w, valueW, "Signal", fraction, Palette.Of(tone), dbm, Palette.Ink(tone));
        y += RowH;
        // -1 tells Row to skip the bar. Otherwise the fraction is capped at 1 when the current
        // rate exceeds the computed maximum.
        Row(g, x, y, w, valueW, "Link speed", max > 0 ? Math.Min(1, c.RxMbps / max) : -1, Palette.Indigo, rate, Palette.Text);
        y += RowH;

        int rowH = Ui.Measure("Ag", T.Body).Height;
        Ui.TextFit(g, "Wi-Fi standard", T.Body, Palette.Muted, x, y + (RowH - rowH) / 2 - T.S(4), LabelW - T.S(8));
        var gens = new List<KeyValuePair<string, Tone>>();
        if (snap.Adapter != null) gens.Add(new KeyValuePair<string, Tone>("This PC: " + snap.Adapter.GenText, WifiMath.OwnGenTone(snap.Adapter.MaxGen)));
        int routerGen = snap.RouterGen;
        // The router's generation is named with the 6 GHz band when the router offers 6 GHz, and
        // with the 5 GHz band otherwise.
        gens.Add(new KeyValuePair<string, Tone>("Router: " + WifiMath.GenName(routerGen, snap.RouterHas6 ? Band.G6 : Band.G5), WifiMath.OwnGenTone(routerGen)));
        int cx = x + LabelW, cy2 = y + (RowH - Ui.ChipHeight(T)) / 2 - T.S(4);
        foreach (var gen in gens) {
            // Stops at the first chip that would overflow the row. The first chip after the label
            // column is always drawn, even if too wide.
            if (cx + Ui.ChipWidth(T, gen.Key) > x + w && cx > x + LabelW) break;
            cx += Ui.Chip(g, T, gen.Key, gen.Value, cx, cy2) + T.S(8);
        }
        y += RowH;

        string cap = Caption();
        if (!String.IsNullOrEmpty(cap)) {
            y += T.S(4);
            int h = Ui.WrappedHeight(cap, T.Small, w);
            Ui.Wrapped(g, cap, T.Small, Palette.Muted, new Rectangle(x, y, w, h));
        }
    }

    private void Row(Graphics g, int x, int y, int w, int valueW, string label, double fraction, Color barColor, string value, Color valueColor) {
        int h = Ui.Measure("Ag", T.Body).Height;
        // Row text sits 4 px above the row's vertical center, matching the standard row placed
        // below these rows.
        int ry = y + (RowH - h) / 2 - T.S(4);
        Ui.TextFit(g, label, T.Body, Palette.Muted, x, ry, LabelW - T.S(8));
        int vx = x + w - valueW;
        int tw = Math.Min(Ui.Measure(value, T.BodyBold).Width, valueW);
        Ui.TextFit(g, value, T.BodyBold, valueColor, x + w - tw, ry, tw);
        // The bar fills the space between the label column and the value text, less an 18 px gap.
        // It is drawn only when a fraction is given and at least 50 px are free.
        int barX = x + LabelW, barW = vx - T.S(18) - barX;
        if (fraction >= 0 && barW >= T.S(50))
            Ui.Bar(g, new RectangleF(barX, ry + h / 2f - T.F(4), barW, T.F(8)), fraction, barColor, Palette.Track);
    }
}

/// <summary>
/// Everything the program can show without a radio: a believable set of nearby networks,
/// and a slowly changing software signal for the live chart.
/// </summary>
internal static class DemoData {

    /// <summary>Sixteen nearby networks, this PC's network among them, strongest first.</summary>
    public static Snapshot Create(int round) {
        // A fresh Snapshot is built on every call, so the drift below is always measured from the
        // base levels and never accumulates.
        var snap = new Snapshot();
        snap.State = WifiState.Ok;
        snap.IsDemo = true;
        snap.ScanCompleted = true;
        snap.Adapter = new AdapterInfo { Description = "Intel Wi-Fi 6 AX201 160MHz", MaxGen = 6, Supports5 = true, Supports6 = false, Known = true };

        var nets = snap.Networks;
        nets.Add(Net("Home-5G",      "a4:2b:b0:6e:31:c5", Band.G5,  44,  42,  80, -67, 5, 2, "WPA2", Tone.Neutral));
        nets.Add(Net("Home-2G",      "a4:2b:b0:6e:31:c4", Band.G24,  6,   6,  20, -58, 4, 2, "WPA2", Tone.Neutral));
        nets.Add(Net("Apt-4B",       "5c:e9:31:0a:7d:12", Band.G24,  6,   8,  40, -52, 4, 2, "WPA2", Tone.Neutral));
        nets.Add(Net("Garcia Home",  "d8:47:32:9c:01:5e", Band.G24,  1,   1,  20, -61, 6, 2, "WPA2/WPA3", Tone.Good));
        nets.Add(Net("Guest-3A",     "e0:63:da:44:b2:90", Band.G24,  3,   3,  20, -66, 4, 2, "Open", Tone.Warn));
        nets.Add(Net("SmartTV-Direct","7a:bd:3c:11:6f:08",Band.G24,  6,   6,  20, -70, 4, 1, "WPA2", Tone.Neutral));
        nets.Add(Net("Phone Hotspot","92:4f:a1:c3:27:6b", Band.G24,  6,   6,  20, -71, 6, 2, "WPA3", Tone.Good));
        nets.Add(Net("NET-8C2A",     "14:91:82:8c:2a:01", Band.G24,  1,   1,  20, -74, 4, 2, "WPA2", Tone.Neutral));
        nets.Add(Net("Apt-2C",       "c4:e9:84:5d:30:aa", Band.G24,  6,   6,  20, -76, 4, 2, "WPA2", Tone.Neutral));
        nets.Add(Net("",             "fa:8f:ca:62:19:d3", Band.G24,  9,   9,  20, -78, 4, 1, "WPA2", Tone.Neutral));
        nets.Add(Net("Lee_WiFi",     "3c:84:6a:f2:0e:77", Band.G24, 11,  11,  20, -80, 6, 2, "WPA3", Tone.Good));
        nets.Add(Net("Office-Printer","00:1e:8f:b3:5a:40",Band.G24,  1,   1,  20, -85, 0, 1, "WPA2", Tone.Neutral));
        nets.Add(Net("Apt-4B-5G",    "5c:e9:31:0a:7d:13", Band.G5,  36,  42,  80, -76, 5, 2, "WPA2", Tone.Neutral));
        nets.Add(Net("Garcia Home",  "d8:47:32:9c:01:5f", Band.G5,  40,  42,  80, -81, 6, 2, "WPA2/WPA3", Tone.Good));
        nets.Add(Net("Lee_WiFi",     "3c:84:6a:f2:0e:78", Band.G5, 149, 155,  80, -84, 6, 2, "WPA3", Tone.Good));
        nets.Add(Net("",             "fa:8f:ca:62:19:d4", Band.G5, 100, 102,  40, -88, 5, 1, "WPA2", Tone.Neutral));

        // Between refreshes the levels drift by a few dB so the meters do not sit frozen.
        if (round > 0)
            for (int i = 0; i < nets.Count; i++)
                nets[i].Rssi += ((i * 7 + round * 3) % 5) - 2;

        // This PC is on the home 5 GHz network; that router's networks are marked as its own, then all are sorted strongest first.
        Bss mine = nets[0];
        mine.IsConnected = true;
        // Every network that SameDevice matches against the connected one's BSSID is flagged, the
        // connected network included.
        foreach (Bss b in nets) b.IsOwn = WifiMath.SameDevice(b.Bssid, mine.Bssid);
        snap.Networks.Sort((a, b) => b.Rssi.CompareTo(a.Rssi));

        var c = new ConnectionInfo();
        // Connection values are copied from the chosen network after drift, so the ring and the
        // network list agree.
        c.Ssid = mine.Ssid; c.Bssid = mine.Bssid; c.Rssi = mine.Rssi;
        c.Quality = WifiMath.QualityFromRssi(mine.Rssi);
        c.RxMbps = 390; c.TxMbps = 351;
        c.PhyType = 8;
        c.Channel = mine.Channel;
        c.Band = mine.Band;
        c.SecurityEnabled = true; c.Auth = 7; c.Cipher = 4;
        c.Bss = mine;
        snap.Connection = c;
        return snap;
    }

    private static Bss Net(string ssid, string mac, Band band, int ch, int centerCh, int width, int rssi, int gen, int streams, string security, Tone securityTone) {
        var b = new Bss();
        b.Ssid = ssid;
        // Each colon-separated pair is parsed as hexadecimal into one byte of the BSSID.
        b.Bssid = mac.Split(':').Select(x => byte.Parse(x, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
        b.Band = band; b.Channel = ch; b.FreqMHz = WifiMath.Frequency(band, ch);
        b.CenterMHz = WifiMath.Frequency(band, centerCh); b.Width = width;
        b.Rssi = rssi; b.LinkQuality = WifiMath.QualityFromRssi(rssi);
        b.Gen = gen; b.Streams = streams; b.MaxRate = WifiMath.PhyRate(gen, width, streams, 2, true);
        b.Security = security; b.SecurityTone = securityTone;
        b.BeaconTu = 100;
        return b;
    }
}

/// <summary>Software signal for the demo: made-up signal strength, one reading per call.</summary>
internal sealed class DemoSignal {
    /// <summary>
    /// The first call to Next returns At(45); earlier indices are free for callers to read through
    /// At directly.
    /// </summary>
    public const int Prefill = 45;          // index of the first reading Next returns
    private int index;

    public DemoSignal() { index = Prefill; }

    public static double At(int i) {
        // A gentle wobble around -66 dBm, with a deeper dip between readings 14 and 26.
        double v = -65.6 + 2 * Math.Sin(i * 0.43) + 1.1 * Math.Sin(i * 1.7 + 1);
        // The dip is 10·sin(π(i−14)/12): zero at readings 14 and 26, and 10 dB deep at reading 20.
        if (i >= 14 && i <= 26) v -= 10 * Math.Sin(Math.PI * (i - 14) / 12);
        // Reading 44, the last one before Prefill, is pinned to -67.
        if (i == 44) v = -67;
        // Rounded to whole dB, so the integer cast in Next loses nothing.
        return Math.Round(v);
    }

    /// <summary>
    /// Each call returns the current index's reading and then advances by one.
    /// </summary>
    public int Next() { int i = index++; return (int)At(i); }
}
}
