/*
 * Plain data types and pure helpers for a Wi-Fi analyzer. Bss describes one access point heard in
 * a scan, and Snapshot gathers the adapter, the current connection and the scanned networks into
 * one result. IeParser.Apply reads a scanned Bss's raw beacon information elements, its PHY type
 * and its capability field, and fills in the generation, operating width, centre frequency, stream
 * count, top PHY rate and security. Apply reads b.Band and b.FreqMHz, so both must be set before
 * it runs. ApplyAuth sets the security label from a connection's auth and cipher numbers instead.
 * WifiMath converts between frequencies and band/channel pairs, maps RSSI to quality, formats dBm,
 * rates and MACs, and computes PHY rates from per-stream tables, which LinkMax uses to cap an AP's
 * rate by this PC's adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text;
using System.Security.Principal;
using System.Management;
using System.ComponentModel;
using System.Media;

using LanmeLio.Kit;

namespace LanmeLio.WifiAnalyzer
{
    // ========================================================================
    // plain data types
    // ========================================================================

    // NetworksCard's filter button i shows the networks whose (int)Band is i - 1.
    internal enum Band { G24, G5, G6 }

    /// <summary>
    /// Outcome of reading the Wi-Fi state, carried in Snapshot.State.
    /// </summary>
    internal enum WifiState { Ok, NoAdapter, NoService, RadioOff, LocationDenied, Failed }

    /// <summary>
    /// Constructor defaults: an empty SSID (so Hidden is true), a six-byte zero BSSID, 20 MHz width
    /// and a "WPA2" label with neutral tone, which stay until IeParser overwrites them.
    /// </summary>
    internal sealed class Bss
    {
        public Bss() { Ssid = string.Empty; Bssid = new byte[6]; Width = 20; Security = "WPA2"; SecurityTone = Tone.Neutral; }

        public string Ssid { get; set; }
        public byte[] Bssid { get; set; }
        public int Rssi { get; set; }
        public int LinkQuality { get; set; }
        /// <summary>
        /// FreqMHz is the primary 20 MHz channel; CenterMHz is the middle of the whole operating
        /// channel and differs from it once IeParser finds a wider width.
        /// </summary>
        public int FreqMHz { get; set; }
        public Band Band { get; set; }
        public int Channel { get; set; }
        public double CenterMHz { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// Wi-Fi generation 4 to 7 as set by IeParser.Apply, or 0 for legacy.
        /// </summary>
        public int Gen { get; set; }
        public string Security { get; set; }
        public Tone SecurityTone { get; set; }
        public bool WeakCipher { get; set; }
        public int Streams { get; set; }
        /// <summary>
        /// Mbps from WifiMath.PhyRate; 0 when no stream count was found on a Wi-Fi 4 or newer AP.
        /// </summary>
        public double MaxRate { get; set; }
        public int BeaconTu { get; set; }
        /// <summary>
        /// Set only when the beacon carried no information elements, so Security rests on the
        /// privacy bit alone.
        /// </summary>
        public bool NoElements { get; set; }
        public bool IsConnected { get; set; }
        public bool IsOwn { get; set; }

        /// <summary>
        /// DecodeSsid returns an empty string for all-zero SSID bytes, so those count as hidden
        /// too.
        /// </summary>
        public bool Hidden { get { return string.IsNullOrEmpty(Ssid); } }
        public string DisplayName { get { return Hidden ? "Hidden network" : Ssid; } }
        public string BssidText { get { return WifiMath.Mac(Bssid); } }

        // a 20 MHz channel at 2.4 GHz really occupies a 22 MHz mask
        public double OccupiedWidth { get { return (Band == Band.G24 && Width <= 20) ? 22 : Width; } }
        /// <summary>
        /// Example: channel 6 at 2437 MHz and 20 MHz wide occupies 22 MHz, giving 2426 to 2448 MHz.
        /// </summary>
        public double LowMHz { get { return CenterMHz - OccupiedWidth / 2.0; } }
        public double HighMHz { get { return CenterMHz + OccupiedWidth / 2.0; } }
    }

    /// <summary>
    /// Known tells LinkMax whether MaxGen may be used to cap an AP's standard.
    /// </summary>
    internal sealed class AdapterInfo
    {
        public string Description { get; set; }
        public int MaxGen { get; set; }
        public bool Supports5 { get; set; }
        public bool Supports6 { get; set; }
        public bool Known { get; set; }

        public string BandsText
        {
            get
            {
                // Supports6 alone picks the three-band text, whatever Supports5 says.
                if (Supports6) return "2.4, 5 and 6 GHz";
                if (Supports5) return "2.4 and 5 GHz";
                return "2.4 GHz only";
            }
        }

        public string GenText
        {
            get
            {
                if (MaxGen >= 7) return "Wi-Fi 7";
                // "Wi-Fi 6E" needs both MaxGen 6 and 6 GHz support; GenName is asked with the 5
                // GHz band, so 6 falls to "Wi-Fi 6" and anything below 4 to "Legacy".
                if (MaxGen == 6 && Supports6) return "Wi-Fi 6E";
                return WifiMath.GenName(MaxGen, Band.G5);
            }
        }
    }

    internal sealed class ConnectionInfo
    {
        public string Ssid { get; set; }
        public byte[] Bssid { get; set; }
        public int Rssi { get; set; }
        public int Quality { get; set; }
        public double RxMbps { get; set; }
        public double TxMbps { get; set; }
        public int PhyType { get; set; }
        public int Channel { get; set; }
        public Band Band { get; set; }
        public int Auth { get; set; }
        public int Cipher { get; set; }
        public bool SecurityEnabled { get; set; }
        public Bss Bss { get; set; }

        public string DisplaySsid { get { return string.IsNullOrEmpty(Ssid) ? "Hidden network" : Ssid; } }

        /// <summary>
        /// The PHY type wins when it maps to a generation; for example PhyType 8 on 5 GHz gives 5.
        /// An unmapped type gives 0, and then the matched Bss's Gen is used when Bss is set.
        /// </summary>
        public int LinkGen
        {
            get
            {
                int g = WifiMath.GenFromPhy(PhyType, Band);
                if (g == 0 && Bss != null) g = Bss.Gen;
                return g;
            }
        }
    }

    internal sealed class LiveSample
    {
        public bool Connected { get; set; }
        public bool Denied { get; set; }
        public string Ssid { get; set; }
        public byte[] Bssid { get; set; }
        public int Rssi { get; set; }
        public int Quality { get; set; }
        public double RxMbps { get; set; }
        public double TxMbps { get; set; }
    }

    internal sealed class Snapshot
    {
        /// <summary>
        /// Both lists are created here and have private setters, so they are never null and callers
        /// add to them in place.
        /// </summary>
        public Snapshot() { Networks = new List<Bss>(); LocationHints = new List<string>(); }

        public WifiState State { get; set; }
        public string ErrorText { get; set; }
        public bool IsDemo { get; set; }
        public Guid InterfaceGuid { get; set; }
        public AdapterInfo Adapter { get; set; }
        public ConnectionInfo Connection { get; set; }
        public List<Bss> Networks { get; private set; }
        public bool ScanCompleted { get; set; }
        public bool HardwareOff { get; set; }
        public List<string> LocationHints { get; private set; }

        // best standard among the own router's networks, else the connected link's, 0 when neither is known
        public int RouterGen
        {
            get
            {
                // Example: own networks of Gen 5 and Gen 6 give 6; with no own networks and no
                // connection the result is 0.
                List<Bss> own = Networks.Where(delegate(Bss n) { return n.IsOwn; }).ToList();
                if (own.Count > 0) return own.Max(delegate(Bss n) { return n.Gen; });
                if (Connection == null) return 0;
                return Connection.LinkGen;
            }
        }

        public bool RouterHas6
        {
            // True only when one of the own networks is on 6 GHz; networks of other routers do not
            // count.
            get { return Networks.Any(delegate(Bss n) { return n.IsOwn && n.Band == Band.G6; }); }
        }

        public int Count(Band b) { return Networks.Count(delegate(Bss n) { return n.Band == b; }); }
    }

    internal static class WifiMath
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark in every formatted number, whatever the
        /// user's locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Examples: 2437 gives (2437-2407)/5 = 6 and 2484 is special-cased to 14. 5180 gives 36,
        /// 4920 gives (4920-4000)/5 = 184, 5955 gives 1 and 5935 is special-cased to 2. Integer
        /// division truncates off-grid frequencies. Outside the three ranges the result is false
        /// with band G24 and channel 0.
        /// </summary>
        public static bool FromFrequency(int mhz, out Band band, out int channel)
        {
            band = Band.G24; channel = 0;
            if (mhz >= 2400 && mhz <= 2500)
            {
                channel = (mhz == 2484) ? 14 : (mhz - 2407) / 5;
                return channel >= 1 && channel <= 14;
            }
            if (mhz >= 4900 && mhz < 5925)
            {
                band = Band.G5;
                channel = (mhz - 5000) / 5;
                if (mhz < 5000) channel = (mhz - 4000) / 5; // 4.9 GHz public safety
                return channel > 0;
            }
            if (mhz >= 5925 && mhz <= 7125)
            {
                band = Band.G6;
                channel = (mhz == 5935) ? 2 : (mhz - 5950) / 5;
                return channel > 0;
            }
            return false;
        }

        /// <summary>
        /// Computes the frequency for a band and channel on the regular grids, for example G5
        /// channel 36 gives 5180 and G6 channel 1 gives 5955; any band other than G24 and G6 uses
        /// the 5 GHz grid.
        /// </summary>
        public static int Frequency(Band band, int channel)
        {
            switch (band)
            {
                case Band.G24: return (channel == 14) ? 2484 : 2407 + 5 * channel;
                case Band.G6: return (channel == 2) ? 5935 : 5950 + 5 * channel;
                default: return 5000 + 5 * channel;
            }
        }

        public static string BandName(Band b)
        {
            switch (b)
            {
                case Band.G24: return "2.4 GHz";
                case Band.G6: return "6 GHz";
                default: return "5 GHz";
            }
        }

        /// <summary>
        /// 5 GHz channels 52 through 144 inclusive count as DFS.
        /// </summary>
        public static bool IsDfs(int channel5) { return channel5 >= 52 && channel5 <= 144; }

        /// <summary>
        /// Maps the WLAN API PHY type number to a generation; VHT on 2.4 GHz is counted as Wi-Fi 4.
        /// Any other value gives 0, which callers read as unknown and replace with a fallback.
        /// </summary>
        public static int GenFromPhy(int phy, Band band)
        {
            switch (phy)
            {
                case 7: return 4;                          // dot11_phy_type_ht
                case 8: return (band == Band.G24) ? 4 : 5; // dot11_phy_type_vht
                case 10: return 6;                         // dot11_phy_type_he
                case 11: return 7;                         // dot11_phy_type_eht
                default: return 0;
            }
        }

        public static string GenName(int gen, Band band)
        {
            switch (gen)
            {
                case 7: return "Wi-Fi 7";
                // Only a generation-6 AP on the 6 GHz band is named 6E; any generation outside 4
                // to 7 is "Legacy".
                case 6: return band == Band.G6 ? "Wi-Fi 6E" : "Wi-Fi 6";
                case 5: return "Wi-Fi 5";
                case 4: return "Wi-Fi 4";
                default: return "Legacy";
            }
        }

        public static string GenStandard(int gen)
        {
            switch (gen)
            {
                case 7: return "802.11be";
                case 6: return "802.11ax";
                case 5: return "802.11ac";
                case 4: return "802.11n";
                default: return "802.11a/b/g";
            }
        }

        // colour for the standard of an AP seen in the air
        public static Tone GenTone(int gen)
        {
            if (gen >= 6) return Tone.Good;
            if (gen == 5) return Tone.Info;
            if (gen == 4) return Tone.Neutral;
            return Tone.Warn;
        }

        // colour for this PC's own adapter: Wi-Fi 6 and newer is fine, Wi-Fi 5 dated, older poor
        public static Tone OwnGenTone(int gen)
        {
            if (gen >= 6) return Tone.Good;
            if (gen == 5) return Tone.Warn;
            return Tone.Bad;
        }

        /// <summary>
        /// Linear map: -100 dBm gives 0, -70 gives 60, -50 or above gives 100. RssiFromQuality
        /// inverts it with integer division, so 60 and 61 both give -70.
        /// </summary>
        public static int QualityFromRssi(int dbm) { return Math.Max(0, Math.Min(100, 2 * (dbm + 100))); }
        public static int RssiFromQuality(int quality) { return Math.Max(0, Math.Min(100, quality)) / 2 - 100; }

        public static string Verdict(int dbm)
        {
            // Thresholds are inclusive: -50 is Excellent, -55 Good, -70 Fair, -71 Weak.
            if (dbm >= -50) return "Excellent";
            if (dbm >= -60) return "Good";
            if (dbm >= -70) return "Fair";
            return "Weak";
        }

        public static Tone SignalTone(int dbm)
        {
            if (dbm >= -60) return Tone.Good;
            if (dbm >= -70) return Tone.Warn;
            return Tone.Bad;
        }

        /// <summary>
        /// Rounds first, with Math.Round's default to-even rule at .5, then writes a Unicode minus
        /// sign; -67.4 becomes "−67 dBm".
        /// </summary>
        public static string Dbm(double dbm)
        {
            int d = (int)Math.Round(dbm);
            return ((d < 0) ? ("\u2212" + (-d).ToString(C)) : d.ToString(C)) + " dBm";
        }

        public static string Rate(double mbps)
        {
            // The threshold is checked before rounding: 999.6 prints "1000 Mbps", 1201 prints "1.2
            // Gbps" and 2882.4 prints "2.88 Gbps". RateNumber uses the same rule without the unit.
            if (mbps >= 1000) return (mbps / 1000.0).ToString("0.0#", C) + " Gbps";
            return Math.Round(mbps).ToString("0", C) + " Mbps";
        }

        public static string RateNumber(double mbps)
        {
            if (mbps >= 1000) return (mbps / 1000.0).ToString("0.0#", C) + " G";
            return Math.Round(mbps).ToString("0", C);
        }

        public static string Mac(byte[] b)
        {
            // Lower-case colon-separated hex of the first six bytes; null or shorter arrays give
            // an empty string.
            if (b == null || b.Length < 6) return string.Empty;
            return string.Join(":", b.Take(6).Select(delegate(byte x) { return x.ToString("x2", C); }));
        }

        /// <summary>
        /// Compares bytes 0 to 4 and ignores the locally administered bit (0x02) of the first byte.
        /// Addresses that differ only there or in the sixth byte count as one device. A null or
        /// short array never matches.
        /// </summary>
        public static bool SameDevice(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length < 6 || b.Length < 6) return false;
            if ((a[0] | 2) != (b[0] | 2)) return false;
            for (int i = 1; i < 5; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public static bool SameBytes(byte[] a, byte[] b)
        {
            // Exact comparison: arrays of different lengths or a null array never match.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // SSID bytes decoded as UTF-8 (Latin-1 as fallback), with control characters shown as ?
        public static string DecodeSsid(byte[] raw)
        {
            if (raw == null || raw.Length == 0 || raw.All(delegate(byte x) { return x == 0; })) return string.Empty;
            string s;
            // The strict UTF-8 decoder throws on invalid sequences, which triggers the fallback;
            // code page 28591 (ISO-8859-1) maps every byte to a character.
            try { s = new UTF8Encoding(false, true).GetString(raw); }
            catch (DecoderFallbackException) { s = Encoding.GetEncoding(28591).GetString(raw); }
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsControl(c) ? '?' : c);
            return sb.ToString();
        }

        // PHY rate of a single spatial stream, in Mbps.
        public static double PerStream(int gen, int width, int mcsCode, bool sgi)
        {
            // Width index: 20 gives 0, 40 gives 1, 80 gives 2, 160 gives 3 and 320 gives 4;
            // in-between widths round down.
            int wi = (width >= 320) ? 4 : (width >= 160) ? 3 : (width >= 80) ? 2 : (width >= 40) ? 1 : 0;
            switch (gen)
            {
                // Wi-Fi 7 ignores mcsCode and sgi, and Wi-Fi 6 ignores sgi and caps at the 160 MHz
                // column. For Wi-Fi 6 at 80 MHz with mcsCode 2 the result is 600.5.
                case 7: return new double[] { 172.1, 344.1, 720.6, 1441.2, 2882.4 }[wi];
                case 6:
                    wi = Math.Min(wi, 3);
                    if (mcsCode >= 2) return new double[] { 143.4, 286.8, 600.5, 1201.0 }[wi];
                    if (mcsCode == 1) return new double[] { 114.7, 229.4, 480.4, 960.8 }[wi];
                    return new double[] { 86.0, 172.1, 360.3, 720.6 }[wi];
                case 5:
                    wi = Math.Min(wi, 3);
                    // Example: Wi-Fi 5, 80 MHz, mcsCode 2 with short GI gives 433.3 per stream.
                    if (mcsCode >= 2) return sgi ? new double[] { 86.7, 200.0, 433.3, 866.7 }[wi] : new double[] { 78.0, 180.0, 390.0, 780.0 }[wi];
                    if (mcsCode == 1) return sgi ? new double[] { 86.7, 180.0, 390.0, 780.0 }[wi] : new double[] { 78.0, 162.0, 351.0, 702.0 }[wi];
                    return sgi ? new double[] { 72.2, 150.0, 325.0, 650.0 }[wi] : new double[] { 65.0, 135.0, 292.5, 585.0 }[wi];
                case 4:
                    // Wi-Fi 4 has a 20 MHz value and one value for 40 MHz and above; every other
                    // generation gets 54.
                    if (wi < 1) return sgi ? 72.2 : 65.0;
                    return sgi ? 150.0 : 135.0;
                default: return 54.0;
            }
        }

        // PHY rate for the given standard, width, stream count and MCS class, in Mbps.
        public static double PhyRate(int gen, int width, int streams, int mcsCode, bool sgi)
        {
            // Generation 0 gives 54 even with zero streams; otherwise zero or negative streams
            // give 0. Example: Wi-Fi 5, 80 MHz, 2 streams, mcsCode 2 with short GI gives 2 × 433.3
            // = 866.6.
            if (gen == 0) return 54.0;
            if (streams <= 0) return 0.0;
            return PerStream(gen, width, mcsCode, sgi) * streams;
        }

        // best rate this PC could reach on an AP: the lower standard of both ends,
        // two streams unless the measured rate shows the link uses more.
        public static double LinkMax(Bss ap, AdapterInfo adapter, double measuredMbps)
        {
            // An AP without a rate yields 0, which callers see as no estimate.
            if (ap == null || ap.MaxRate <= 0) return 0.0;
            // TKIP and WEP links do not use HT or newer rates, so the cap is the legacy 54 Mbps
            // unless the measured rate is higher.
            if (ap.WeakCipher) return Math.Max(54.0, measuredMbps);
            // Example: an AP of Gen 6 with a Known adapter of MaxGen 5 is rated as Wi-Fi 5; an
            // unknown adapter leaves the AP's generation.
            int gen = (adapter != null && adapter.Known) ? Math.Min(ap.Gen, adapter.MaxGen) : ap.Gen;
            int nss = Math.Max(1, ap.Streams);
            double rate = PhyRate(gen, ap.Width, Math.Min(nss, 2), 2, true);
            // Example: a 4-stream Wi-Fi 5 AP at 80 MHz rates 866.6 on two streams. A measured 1300
            // exceeds that, so it is recomputed on four streams as 1733.2, and the larger of that
            // and 1300 is returned.
            if (measuredMbps > rate) rate = PhyRate(gen, ap.Width, nss, 2, true);
            return Math.Max(rate, measuredMbps);
        }
    }

    internal static class IeParser
    {
        // Highest spatial stream count and its MCS class from a VHT/HE MCS-and-NSS map.
        // Each subfield: 3 = unsupported, lower values name the top MCS class.
        static void NssFromMap(int map, out int nss, out int mcs)
        {
            nss = 0;
            mcs = 2;
            for (int i = 1; i <= 8; i++)
            {
                // Example: map 0xFFFA has subfields 2, 2, then 3 for the rest, giving nss 2 and
                // mcs 2. An all-3 map leaves nss 0 and mcs 2.
                int sf = (map >> ((i - 1) * 2)) & 3;
                if (sf != 3) { nss = i; mcs = sf; }
            }
        }

        // Beacon IEs: standard, operating width, stream count, top rate and security.
        public static void Apply(Bss b, byte[] ie, int phyType, int capability)
        {
            bool htCap = false, vhtCap = false, heCap = false, ehtCap = false;
            // HT Operation
            bool htOp = false, staWidth = false;
            int secOffset = 0;
            // VHT operation information, also carried inside HE Operation
            int vhtWidth = -1, vhtSeg0 = 0, vhtSeg1 = 0;
            // HE 6 GHz operation information
            int he6Width = -1, he6Center0 = 0, he6Center1 = 0;
            // EHT operation information
            int ehtWidth = -1, ehtCenter0 = 0, ehtCenter1 = 0;
            // rate
            bool htSgi20 = false, htSgi40 = false;
            bool vhtSgi80 = false, vhtSgi160 = false;
            int htStreams = 0, vhtStreams = 0, vhtMcs = 2;
            int heStreams = 0, heMcs = 2;
            // security
            bool haveRsn = false, haveWpa = false;
            bool ccmp = false, tkip = false;
            HashSet<int> akm = new HashSet<int>();

            // Each element is an ID byte, a length byte and its payload. The walk ends when fewer
            // than two bytes remain or, at the next check, when a payload runs past the buffer; a
            // null buffer skips the loop.
            for (int p = 0; ie != null && p + 2 <= ie.Length; p += 2 + ie[p + 1])
            {
                int id = ie[p], len = ie[p + 1];
                int d = p + 2;
                if (d + len > ie.Length) break;
                switch (id)
                {
                    case 45:             // HT Capabilities
                        htCap = true;
                        if (len >= 7)
                        {
                            htSgi20 = (ie[d] & 32) != 0;
                            htSgi40 = (ie[d] & 64) != 0;
                            // The supported MCS set starts at payload offset 3; the last nonzero
                            // byte of its first four sets the stream count.
                            for (int i = 0; i < 4; i++) if (ie[d + 3 + i] != 0) htStreams = i + 1;
                        }
                        break;
                    case 61:             // HT Operation: secondary channel offset and STA channel width
                        if (len < 2) break;
                        htOp = true;
                        // The second byte holds the secondary channel offset in its low two bits
                        // and the STA channel width flag in bit 2.
                        secOffset = ie[d + 1] & 3;
                        staWidth = (ie[d + 1] & 4) != 0;
                        break;
                    case 191:            // VHT Capabilities
                        vhtCap = true;
                        if (len >= 6)
                        {
                            // short GI at 80 and at 160 MHz
                            vhtSgi80 = (ie[d] & 32) != 0;
                            vhtSgi160 = (ie[d] & 64) != 0;
                            // The VHT MCS set starts after the four capability bytes; the two
                            // bytes are read little-endian as the receive map.
                            NssFromMap(ie[d + 4] | (ie[d + 5] << 8), out vhtStreams, out vhtMcs);
                        }
                        break;
                    case 192:            // VHT Operation: 80/160/80+80 width
                        if (len < 3) break;
                        vhtWidth = ie[d];
                        vhtSeg0 = ie[d + 1];
                        vhtSeg1 = ie[d + 2];
                        break;
                    case 255:            // Element ID Extension
                        if (len < 1) break;
                        byte ext = ie[d];
                        if (ext == 35) // HE Capabilities
                        {
                            heCap = true;
                            if (len >= 20) NssFromMap(ie[d + 18] | (ie[d + 19] << 8), out heStreams, out heMcs);
                        }
                        else if (ext == 36 && len >= 7) // HE Operation
                        {
                            // The three HE Operation parameter bytes follow the extension ID and
                            // are read little-endian. Offset 7 skips the extension ID, the
                            // parameters, one BSS colour byte and two basic MCS bytes. Bit 0x4000
                            // announces three VHT operation bytes, 0x8000 one co-hosted byte and
                            // 0x20000 the 6 GHz operation information.
                            int ctrl = ie[d + 1] | (ie[d + 2] << 8) | (ie[d + 3] << 16);
                            int o = d + 7;
                            if ((ctrl & 0x4000) != 0)
                            {
                                // The vhtWidth check lets VHT values read from a VHT Operation
                                // element win over these, whichever element comes first.
                                if (o + 3 <= d + len && vhtWidth < 0)
                                {
                                    vhtWidth = ie[o];
                                    vhtSeg0 = ie[o + 1];
                                    vhtSeg1 = ie[o + 2];
                                }
                                o += 3;
                            }
                            if ((ctrl & 0x8000) != 0) o += 1;
                            if ((ctrl & 0x20000) != 0 && o + 5 <= d + len)
                            {
                                // The 6 GHz block is read as primary channel, a control byte whose
                                // low two bits give the width, then two centre segment channels.
                                he6Width = ie[o + 1] & 0x03;
                                he6Center0 = ie[o + 2];
                                he6Center1 = ie[o + 3];
                            }
                        }
                        else if (ext == 108) // EHT Capabilities
                        {
                            ehtCap = true;
                        }
                        else if (ext == 106 && len >= 9 && (ie[d + 1] & 1) != 0) // EHT Operation with operation information
                        {
                            ehtCap = true;
                            // With the information-present bit set, the control byte at payload
                            // offset 6 gives the width in its low three bits, followed by two
                            // centre channels.
                            ehtWidth = ie[d + 6] & 7;
                            ehtCenter0 = ie[d + 7];
                            ehtCenter1 = ie[d + 8];
                        }
                        break;
                    case 48:             // RSN
                        haveRsn = true;
                        ParseRsn(ie, d, len, akm, ref ccmp, ref tkip);
                        break;
                    case 221:            // vendor specific
                        // Microsoft WPA1 IE 00:50:F2:01
                        if (len >= 4 && ie[d] == 0 && ie[d + 1] == 0x50 && ie[d + 2] == 0xf2 && ie[d + 3] == 0x01) haveWpa = true;
                        break;
                }
            }

            // generation, with the PHY type from WLAN_BSS_ENTRY as the floor
            int g = 0;
            // Later checks override earlier ones, so the newest capability wins; VHT does not
            // count on 2.4 GHz. Example: HT plus HE gives 6, and the PHY type can only raise the
            // result.
            if (htCap) g = 4;
            if (vhtCap && b.Band != Band.G24) g = 5;
            if (heCap) g = 6;
            if (ehtCap) g = 7;
            g = Math.Max(g, WifiMath.GenFromPhy(phyType, b.Band));
            // 6 GHz needs at least Wi-Fi 6E
            if (b.Band == Band.G6) g = Math.Max(g, 6);
            b.Gen = g;

            // operating width
            int width = 20;
            double center = b.FreqMHz;
            Func<int, double> cf = delegate(int ch) { return WifiMath.Frequency(b.Band, ch); };
            // HT Operation secondary channel offset: 1 is above, 3 below
            if (htCap && htOp && (secOffset == 1 || secOffset == 3) && staWidth)
            {
                width = 40;
                // A 40 MHz channel's centre sits 10 MHz above or below the primary.
                center = b.FreqMHz + ((secOffset == 1) ? 10 : -10);
            }
            if (b.Band == Band.G5 && vhtWidth >= 1 && vhtSeg0 > 0)
            {
                // Seg1 of 0 means 80 MHz centred on seg0. Seg1 eight channels from seg0 means 160
                // MHz centred on seg1, for example seg0 42 and seg1 50 gives 5250 MHz. Anything
                // else counts as 160 MHz centred on seg0.
                if (vhtWidth == 1 && vhtSeg1 == 0)
                { width = 80; center = cf(vhtSeg0); }
                else if (vhtWidth == 1 && Math.Abs(vhtSeg1 - vhtSeg0) == 8)
                { width = 160; center = cf(vhtSeg1); }
                else
                { width = 160; center = cf(vhtSeg0); }
            }
            if (b.Band == Band.G6 && he6Width >= 0 && he6Center0 > 0)
            {
                if (he6Width == 1) { width = 40; center = cf(he6Center0); }
                else if (he6Width == 2) { width = 80; center = cf(he6Center0); }
                else if (he6Width == 3) { width = 160; center = cf(he6Center1 > 0 ? he6Center1 : he6Center0); }
            }
            if (b.Band != Band.G24 && ehtWidth >= 1 && ehtCenter0 > 0)
            {
                switch (ehtWidth)
                {
                    case 1: width = 40; center = cf(ehtCenter0); break;
                    case 2: width = 80; center = cf(ehtCenter0); break;
                    // 160 MHz uses the second centre when set; 320 MHz is taken only when that
                    // second centre exists.
                    case 3: width = 160; center = cf(ehtCenter1 > 0 ? ehtCenter1 : ehtCenter0); break;
                    case 4:
                        if (ehtCenter1 > 0) { width = 320; center = cf(ehtCenter1); }
                        break;
                }
            }
            // Drops back to 20 MHz when the primary would lie outside the claimed channel. The
            // limit is width/2 - 10 + 0.5: 30.5 MHz at 80 MHz, so primary 5180 with centre 5210 is
            // kept and with centre 5250 is reset; at 20 MHz any shift resets.
            if (Math.Abs(center - b.FreqMHz) > width / 2.0 - 10 + 0.5) { width = 20; center = b.FreqMHz; }
            b.Width = width;
            b.CenterMHz = center;

            // PHY rate of the best operating point the elements leave open
            int streams;
            int mcsCode = 2;
            if (g >= 6)
            {
                // Wi-Fi 6 and newer prefer the HE map; without it they take the larger of the VHT
                // and HT counts at class 2. Wi-Fi 5 falls back to the HT count, and older APs use
                // HT only.
                streams = (heStreams > 0) ? heStreams : Math.Max(vhtStreams, htStreams);
                mcsCode = (heStreams > 0) ? heMcs : 2;
            }
            else if (g == 5)
            {
                streams = (vhtStreams > 0) ? vhtStreams : htStreams;
                mcsCode = vhtMcs;
            }
            else
            {
                streams = htStreams;
            }
            // The short GI flag matches the operating width; only the Wi-Fi 4 and 5 tables use it.
            bool sgi = (width >= 160) ? vhtSgi160 : (width >= 80) ? vhtSgi80 : (width >= 40) ? htSgi40 : htSgi20;
            b.Streams = streams;
            b.MaxRate = WifiMath.PhyRate(g, width, streams, mcsCode, sgi);

            // security
            bool privacy = (capability & 0x10) != 0;
            // Generation, width and rate above are still set from the PHY type in this case; only
            // the security label gets the generic form.
            if (ie == null || ie.Length == 0)
            {
                b.NoElements = true;
                b.Security = privacy ? "Secured" : "Open";
                b.SecurityTone = privacy ? Tone.Neutral : Tone.Warn;
                return;
            }
            bool haveSae = akm.Contains(8) || akm.Contains(9) || akm.Contains(24) || akm.Contains(25);
            bool psk = akm.Contains(2) || akm.Contains(4) || akm.Contains(6);
            bool ent = akm.Contains(12) || akm.Contains(13);
            bool psk2 = akm.Contains(1) || akm.Contains(3) || akm.Contains(5) || akm.Contains(11);
            bool owe = akm.Contains(18);
            if (haveRsn)
            {
                // Branch order matters: OWE counts only without SAE or the PSK suites, SAE with
                // those suites is mixed mode, then SAE alone, then the two enterprise suites, then
                // the second group. Everything else, including a network that lists only the PSK
                // suites, is labelled WPA2.
                if (owe && !haveSae && !psk)
                { b.Security = "Enhanced Open"; b.SecurityTone = Tone.Neutral; }
                else if (haveSae && psk)
                { b.Security = "WPA2/WPA3"; b.SecurityTone = Tone.Good; }
                else if (haveSae)
                { b.Security = "WPA3"; b.SecurityTone = Tone.Good; }
                else if (ent)
                { b.Security = "WPA3-Enterprise"; b.SecurityTone = Tone.Good; }
                else if (psk2)
                { b.Security = "WPA2-Enterprise"; b.SecurityTone = Tone.Neutral; }
                else
                { b.Security = "WPA2"; b.SecurityTone = Tone.Neutral; }
                // The tone and weak flag override whichever label was chosen above.
                if (tkip && !ccmp)
                {
                    // TKIP-only pairwise suite
                    b.Security += " (TKIP)";
                    b.SecurityTone = Tone.Bad;
                    b.WeakCipher = true;
                }
            }
            else if (haveWpa)
            {
                b.Security = "WPA";
                b.SecurityTone = Tone.Bad;
                b.WeakCipher = true;
            }
            else if (privacy)
            {
                b.Security = "WEP";
                b.SecurityTone = Tone.Bad;
                b.WeakCipher = true;
            }
            else
            {
                b.Security = "Open";
                b.SecurityTone = Tone.Warn;
            }
        }

        // RSN element: pairwise cipher suites and AKM suites under the 00:0F:AC OUI
        static void ParseRsn(byte[] ie, int d, int len, HashSet<int> akm, ref bool ccmp, ref bool tkip)
        {
            // Walks version (2 bytes), group cipher (4), pairwise count and suites, then AKM count
            // and suites. Each bounds check returns early, keeping what was found. Counts are
            // little-endian and capped by the remaining length, and suites with another OUI are
            // skipped.
            int end = d + len;
            int p = d + 2;                 // past the version
            if (p + 4 > end) return;
            p += 4;                        // past the group cipher suite
            if (p + 2 > end) return;
            int pairwise = ie[p] | (ie[p + 1] << 8);
            p += 2;
            for (int i = 0; i < pairwise && p + 4 <= end; i++, p += 4)
            {
                if (ie[p] != 0 || ie[p + 1] != 0x0f || ie[p + 2] != 0xac) continue;
                int suite = ie[p + 3];
                // Suite 2 marks TKIP; suites 4, 8, 9 and 10 set ccmp, so any of them keeps the
                // TKIP warning off.
                if (suite == 2) tkip = true;
                else if (suite == 4 || suite == 8 || suite == 9 || suite == 10) ccmp = true;
            }
            if (p + 2 > end) return;
            int akmCount = ie[p] | (ie[p + 1] << 8);
            p += 2;
            for (int i = 0; i < akmCount && p + 4 <= end; i++, p += 4)
            {
                if (ie[p] == 0 && ie[p + 1] == 0x0f && ie[p + 2] == 0xac) akm.Add(ie[p + 3]);
            }
        }

        // Security from the connection's auth and cipher algorithm numbers.
        public static void ApplyAuth(Bss b, int auth, int cipher, bool secured)
        {
            // Auth numbers not listed here leave Security and its tone unchanged, for example the
            // constructor's "WPA2".
            switch (auth)
            {
                case 1: // dot11_auth_algo_80211_open
                    if (secured) { b.Security = "WEP"; b.SecurityTone = Tone.Bad; b.WeakCipher = true; }
                    else { b.Security = "Open"; b.SecurityTone = Tone.Warn; }
                    break;
                case 2: b.Security = "WEP"; b.SecurityTone = Tone.Bad; b.WeakCipher = true; break;
                case 3:
                case 4:
                    b.Security = "WPA"; b.SecurityTone = Tone.Bad; b.WeakCipher = true; break;
                case 6: b.Security = "WPA2-Enterprise"; b.SecurityTone = Tone.Neutral; break;
                case 7: b.Security = "WPA2"; b.SecurityTone = Tone.Neutral; break;
                case 8:
                case 11: b.Security = "WPA3-Enterprise"; b.SecurityTone = Tone.Good; break;
                case 9: b.Security = "WPA3"; b.SecurityTone = Tone.Good; break;
                case 10: b.Security = "Enhanced Open"; b.SecurityTone = Tone.Neutral; break;
            }
            // The TKIP suffix applies only to the two WPA2 labels and overrides their tone.
            if (cipher == 2 && (auth == 6 || auth == 7))
            {
                // TKIP-only pairwise suite
                b.Security += " (TKIP)";
                b.SecurityTone = Tone.Bad;
                b.WeakCipher = true;
            }
        }
    }

    internal sealed class ChannelOption
    {
        public int Channel { get; set; }
        public string Label { get; set; }
        public double Lo { get; set; }
        public double Hi { get; set; }
        public double Load { get; set; }
        public bool Dfs { get; set; }
        // lower is better, DFS channels cost a bit of scan time so they lose ties
        public double Score { get { return Load + (Dfs ? 0.35 : 0.0); } }
    }

    /// <summary>
    /// Per-band figures: network counts, load with its word, tone and fill, and the ChannelOption
    /// candidates with the one held in Best.
    /// </summary>
    internal sealed class BandSummary
    {
        public Band Band { get; set; }
        public int Count { get; set; }
        public int Others { get; set; }
        public double Load { get; set; }
        public string Word { get; set; }
        public Tone Tone { get; set; }
        public double Fill { get; set; }
        public ChannelOption Best { get; set; }
        public List<ChannelOption> Options { get; set; }
    }
}
