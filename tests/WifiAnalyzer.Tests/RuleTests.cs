/*
 * Checks the rules beneath the screens using hand-built input only, with no scenario and no
 * window. IeParserTests builds raw information elements with El, Ies and Rsn and runs them through
 * IeParser.Apply via Parse, then reads width, centre, generation, rate and security off the
 * resulting Bss. WifiMathTests covers channel and frequency conversion, device matching, SSID
 * decoding, text forms and the link-rate cap. CrowdingTests builds networks with Net and checks
 * how much they weigh on a band and which channel block is picked as best.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.WifiAnalyzer.Tests
{
    // The rules the screens rest on: what the beacon elements say, the band maths and crowding.
    public class IeParserTests
    {
        /// <summary>
        /// Builds one element: the id byte, a length byte taken from the body's count, then the
        /// body bytes.
        /// </summary>
        internal static byte[] El(int id, params int[] body)
        {
            return new[] { (byte)id, (byte)body.Length }.Concat(body.Select(x => (byte)x)).ToArray();
        }

        /// <summary>
        /// Joins the elements back to back, in the order they are given.
        /// </summary>
        internal static byte[] Ies(params byte[][] elements) { return elements.SelectMany(e => e).ToArray(); }

        // HT Capabilities: short GI at 20 and 40 MHz, two streams.
        internal static readonly byte[] HtCap = El(45, new int[26].Select((x, i) => i == 0 ? 0x60 : i == 3 || i == 4 ? 0xff : 0).ToArray());
        // VHT Capabilities: short GI at 80 and 160 MHz, two streams up to MCS 9.
        internal static readonly byte[] VhtCap = El(191, 0x60, 0, 0, 0, 0xfa, 0xff, 0xfa, 0xff, 0, 0, 0, 0);
        /// <summary>
        /// HE Capabilities, under element 255; the tests add it wherever a network should read as
        /// Wi-Fi 6 or later.
        /// </summary>
        internal static readonly byte[] HeCap = El(255, new int[22].Select((x, i) => i == 0 ? 35 : i == 18 ? 0xfa : i == 19 ? 0xff : 0).ToArray());

        /// <summary>
        /// Builds an RSN element (id 48): version 1, group cipher 00-0F-AC:4, then a count and one
        /// suite per pairwise cipher, the same for each AKM, then two zero capability bytes. Each
        /// count is written low byte first with a zero high byte.
        /// </summary>
        internal static byte[] Rsn(int[] pairwise, params int[] akms)
        {
            var body = new List<int> { 1, 0, 0, 0x0f, 0xac, 4, pairwise.Length, 0 };
            foreach (int p in pairwise) body.AddRange(new[] { 0, 0x0f, 0xac, p });
            body.AddRange(new[] { akms.Length, 0 });
            foreach (int a in akms) body.AddRange(new[] { 0, 0x0f, 0xac, a });
            body.AddRange(new[] { 0, 0 });
            return El(48, body.ToArray());
        }

        /// <summary>
        /// Band, channel and frequency are set before Apply because widths and centres are checked
        /// against the primary channel; capability 0x11 is the default, and SecurityWithoutRsn
        /// shows it reads as WEP when no security element is present.
        /// </summary>
        internal static Bss Parse(Band band, int channel, byte[] ie, int phy = 0, int capability = 0x11)
        {
            var b = new Bss { Band = band, Channel = channel, FreqMHz = WifiMath.Frequency(band, channel) };
            IeParser.Apply(b, ie, phy, capability);
            return b;
        }

        [Fact]
        public void WidthAndCentreFollowTheOperationElements()
        {
            // HT: secondary channel above and any width allowed.
            Bss ht = Parse(Band.G24, 6, Ies(HtCap, El(61, new int[22].Select((x, i) => i == 0 ? 6 : i == 1 ? 5 : 0).ToArray())));
            Assert.Equal(new object[] { 40, 2447.0, 4 }, new object[] { ht.Width, ht.CenterMHz, ht.Gen });
            // Two streams at 40 MHz with short GI give 300 Mbps.
            Assert.Equal(300.0, ht.MaxRate, 1);

            // VHT operation width 1 with centre segment 42 gives 80 MHz around 5000 + 5 × 42 =
            // 5210 MHz, a block of 5170–5250 that contains channel 36 at 5180.
            Bss vht80 = Parse(Band.G5, 36, Ies(HtCap, VhtCap, El(192, 1, 42, 0, 0, 0)));
            Assert.Equal(new object[] { 80, 5210.0, 5 }, new object[] { vht80.Width, vht80.CenterMHz, vht80.Gen });
            // Two streams up to MCS 9 at 80 MHz with short GI give about 866.7 Mbps, compared to
            // one decimal place.
            Assert.Equal(866.6, vht80.MaxRate, 1);

            // Segments 8 channels apart: 160 MHz around the second one.
            Bss vht160 = Parse(Band.G5, 36, Ies(VhtCap, El(192, 1, 42, 50, 0, 0)));
            Assert.Equal(new object[] { 160, 5250.0 }, new object[] { vht160.Width, vht160.CenterMHz });

            // A centre the primary channel can't lie in falls back to 20 MHz.
            Bss far = Parse(Band.G5, 36, Ies(VhtCap, El(192, 1, 58, 0, 0, 0)));
            // Centre 58 is 5290 MHz, an 80 MHz block of 5250–5330 that does not contain 5180.
            Assert.Equal(new object[] { 20, 5180.0 }, new object[] { far.Width, far.CenterMHz });

            // HE 6 GHz operation information: 160 MHz around the second centre.
            Bss he6 = Parse(Band.G6, 37, Ies(HeCap, El(255, 36, 0, 0, 0x02, 1, 0, 0, 37, 3, 39, 47, 0)));
            Assert.Equal(new object[] { 160, 6185.0, 6 }, new object[] { he6.Width, he6.CenterMHz, he6.Gen });

            // EHT 320 MHz needs its second centre; without it the earlier width stays.
            Bss eht = Parse(Band.G6, 1, Ies(HeCap, El(255, 106, 1, 0, 0, 0, 0, 4, 15, 31)));
            Assert.Equal(new object[] { 320, 6105.0, 7 }, new object[] { eht.Width, eht.CenterMHz, eht.Gen });
            // With the second centre set to zero, the width falls back to the 20 MHz reached
            // before the EHT part.
            Bss ehtNoSecond = Parse(Band.G6, 1, Ies(HeCap, El(255, 106, 1, 0, 0, 0, 0, 4, 15, 0)));
            Assert.Equal(20, ehtNoSecond.Width);
        }

        [Fact]
        public void GenerationRules()
        {
            // VHT capabilities on 2.4 GHz stay Wi-Fi 4, as GenFromPhy has it.
            Assert.Equal(4, Parse(Band.G24, 1, Ies(HtCap, VhtCap)).Gen);
            // The PHY type is the floor, and 6 GHz is at least Wi-Fi 6E.
            Assert.Equal(6, Parse(Band.G5, 36, Ies(HtCap), 10).Gen);
            // No elements at all: the 6 GHz band alone lifts Gen to 6, and GenName turns 6 on that
            // band into Wi-Fi 6E.
            Bss bare = Parse(Band.G6, 5, null, 0, 0x11);
            Assert.Equal(6, bare.Gen);
            Assert.Equal("Wi-Fi 6E", WifiMath.GenName(bare.Gen, bare.Band));
        }

        [Theory]
        [InlineData(new[] { 4 }, new[] { 2 }, "WPA2", Tone.Neutral)]
        [InlineData(new[] { 4 }, new[] { 2, 8 }, "WPA2/WPA3", Tone.Good)]
        [InlineData(new[] { 4 }, new[] { 8 }, "WPA3", Tone.Good)]
        [InlineData(new[] { 4 }, new[] { 18 }, "Enhanced Open", Tone.Neutral)]
        [InlineData(new[] { 4 }, new[] { 12 }, "WPA3-Enterprise", Tone.Good)]
        [InlineData(new[] { 4 }, new[] { 1 }, "WPA2-Enterprise", Tone.Neutral)]
        [InlineData(new[] { 2 }, new[] { 2 }, "WPA2 (TKIP)", Tone.Bad)]
        [InlineData(new[] { 2, 4 }, new[] { 2 }, "WPA2", Tone.Neutral)]
        public void SecurityFromRsn(int[] pairwise, int[] akms, string label, Tone tone)
        {
            // Only the RSN element is present, so the label and tone come from its pairwise
            // ciphers and AKMs alone; TKIP mixed with CCMP (2 and 4) is not marked weak, only TKIP
            // on its own.
            Bss b = Parse(Band.G24, 1, Rsn(pairwise, akms));
            Assert.Equal(label, b.Security);
            Assert.Equal(tone, b.SecurityTone);
            // WeakCipher is expected to be true exactly when the tone is Bad.
            Assert.Equal(tone == Tone.Bad, b.WeakCipher);
        }

        [Fact]
        public void SecurityWithoutRsn()
        {
            byte[] ssid = El(0, 'a');
            // A vendor element starting 00-50-F2 with type 1 is the older WPA element; with no RSN
            // element present it gives WPA, marked weak.
            Bss wpa = Parse(Band.G24, 1, Ies(ssid, El(221, 0, 0x50, 0xf2, 1, 1, 0)));
            Assert.Equal(new object[] { "WPA", Tone.Bad, true }, new object[] { wpa.Security, wpa.SecurityTone, wpa.WeakCipher });
            // 0x11 and 0x01 differ only in bit 0x10: with that bit set and no WPA or RSN element
            // the network reads WEP, and without it the network is Open with a Warn tone.
            Assert.Equal("WEP", Parse(Band.G24, 1, ssid, 0, 0x11).Security);
            Bss open = Parse(Band.G24, 1, ssid, 0, 0x01);
            Assert.Equal(new object[] { "Open", Tone.Warn }, new object[] { open.Security, open.SecurityTone });
            // An empty element list sets NoElements and leaves a network with the privacy bit as
            // plain Secured.
            Bss none = Parse(Band.G24, 1, new byte[0], 0, 0x11);
            Assert.Equal(new object[] { "Secured", true }, new object[] { none.Security, none.NoElements });
            // A truncated element ends parsing but keeps what came before.
            Assert.Equal("WPA2", Parse(Band.G24, 1, Ies(Rsn(new[] { 4 }, 2), new byte[] { 61, 22, 6 })).Security);
        }

        [Fact]
        public void SecurityFromTheConnection()
        {
            var b = new Bss();
            // ApplyAuth takes the auth and cipher numbers as the connection reports them, plus the
            // security flag; cipher 2 marks TKIP here, just as in the RSN rows above.
            IeParser.ApplyAuth(b, 7, 2, true);
            Assert.Equal(new object[] { "WPA2 (TKIP)", true }, new object[] { b.Security, b.WeakCipher });
            IeParser.ApplyAuth(b = new Bss(), 1, 0, true);
            Assert.Equal("WEP", b.Security);
            // Auth 9 with cipher 4 reads as WPA3, the same pair that Bare carries in ReaderTests.
            IeParser.ApplyAuth(b = new Bss(), 9, 4, true);
            Assert.Equal(new object[] { "WPA3", Tone.Good }, new object[] { b.Security, b.SecurityTone });
        }
    }

    public class WifiMathTests
    {
        [Theory]
        [InlineData(2412, true, (int)Band.G24, 1)]
        [InlineData(2484, true, (int)Band.G24, 14)]
        [InlineData(5180, true, (int)Band.G5, 36)]
        [InlineData(4920, true, (int)Band.G5, 184)]
        [InlineData(5935, true, (int)Band.G6, 2)]
        [InlineData(5955, true, (int)Band.G6, 1)]
        [InlineData(2300, false, (int)Band.G24, 0)]
        public void ChannelFromFrequency(int mhz, bool ok, int band, int channel)
        {
            Band b; int ch;
            Assert.Equal(ok, WifiMath.FromFrequency(mhz, out b, out ch));
            // Even on failure the outputs are checked, and they are expected to be Band.G24 and
            // channel 0.
            Assert.Equal((Band)band, b);
            Assert.Equal(channel, ch);
            // The round trip is checked only from 5000 MHz up, so the 2.4 GHz rows and 4920 are
            // never compared with Frequency.
            if (ok && mhz >= 5000) Assert.Equal(mhz, WifiMath.Frequency(b, ch));
        }

        [Fact]
        public void SameDeviceIgnoresTheLocalBitAndTheLastByte()
        {
            // First bytes 2 and 0 differ only in the 0x02 bit and the last bytes differ, so these
            // match; a change in the fourth byte does not match.
            Assert.True(WifiMath.SameDevice(new byte[] { 2, 0x11, 0x22, 0x33, 0x44, 0x55 }, new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x66 }));
            Assert.False(WifiMath.SameDevice(new byte[] { 0, 0x11, 0x22, 0x34, 0x44, 0x55 }, new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x55 }));
        }

        [Fact]
        public void SsidDecoding()
        {
            Assert.Equal("", WifiMath.DecodeSsid(new byte[4]));
            // A lone 0xE9 is not valid UTF-8, yet it comes back as é, so such bytes are read one
            // byte per character; a control character becomes ?.
            Assert.Equal("Caf\u00e9", WifiMath.DecodeSsid(new byte[] { 0x43, 0x61, 0x66, 0xe9 }));
            Assert.Equal("a?b", WifiMath.DecodeSsid(Encoding.UTF8.GetBytes("a\u0007b")));
        }

        [Fact]
        public void TextForms()
        {
            // 1441.2 Mbps switches to Gbps with two decimals, while 999.6 rounds to 1000 and still
            // stays in Mbps.
            Assert.Equal("1.44 Gbps", WifiMath.Rate(1441.2));
            Assert.Equal("1000 Mbps", WifiMath.Rate(999.6));
            // The minus sign is U+2212, and −66.5 shows as −66.
            Assert.Equal("\u221266 dBm", WifiMath.Dbm(-66.5));
            // Quality 51 gives −75 and RSSI −40 gives full quality 100; in ReaderTests, quality 70
            // gives −65.
            Assert.Equal(-75, WifiMath.RssiFromQuality(51));
            Assert.Equal(100, WifiMath.QualityFromRssi(-40));
        }

        [Fact]
        public void LinkMaxRules()
        {
            // A four-stream AP rated 2402 Mbps; LinkMax also takes adapter info and the measured
            // link rate.
            var ap = new Bss { Gen = 6, Width = 80, Streams = 4, MaxRate = 2402 };
            // A measured 500 fits under two streams, so the cap is half the AP's rate: 2402 / 2 =
            // 1201.
            Assert.Equal(1201.0, WifiMath.LinkMax(ap, null, 500), 1);
            // A measured rate above two streams' shows the link uses them all.
            Assert.Equal(2402.0, WifiMath.LinkMax(ap, null, 1500), 1);
            // A known Wi-Fi 5 adapter caps the standard.
            Assert.Equal(866.6, WifiMath.LinkMax(ap, new AdapterInfo { Known = true, MaxGen = 5 }, 100), 1);
            // With a weak cipher the cap drops to 54 Mbps, whatever the AP's own rate.
            ap.WeakCipher = true;
            Assert.Equal(54.0, WifiMath.LinkMax(ap, null, 20));
        }
    }

    public class CrowdingTests
    {
        /// <summary>
        /// Frequency and centre are equal, so each network is a plain block of its width around its
        /// primary channel.
        /// </summary>
        private static Bss Net(Band band, int channel, int rssi, bool own = false, int width = 20)
        {
            int f = WifiMath.Frequency(band, channel);
            return new Bss { Band = band, Channel = channel, FreqMHz = f, CenterMHz = f, Width = width, Rssi = rssi, IsOwn = own };
        }

        [Fact]
        public void LoadCountsOthersByOverlapAndStrength()
        {
            // A network at −75 dBm counts half.
            Assert.Equal(0.5, Crowding.Weight(-75), 3);
            var nets = new List<Bss> { Net(Band.G5, 36, -50), Net(Band.G5, 40, -50, own: true), Net(Band.G24, 1, -50) };
            // Channel 36's 20 MHz fill a quarter of the 80 MHz block; the own network adds nothing.
            Assert.Equal(0.25, Crowding.Load(nets, Band.G5, 5170, 5250), 3);
            // A network at −91 dBm is not counted as sharing the own network's channel, so the
            // count is 0.
            Assert.Equal(0, Crowding.SharedWith(new[] { Net(Band.G5, 36, -91) }, Net(Band.G5, 36, -40, own: true)));
        }

        [Fact]
        public void BandWordsAndLeastCrowded()
        {
            // Three networks on 2.4 GHz channel 1 read Busy, the same three moved to 5 GHz channel
            // 36 read Crowded, and an empty list reads Quiet.
            var three = Enumerable.Range(0, 3).Select(i => Net(Band.G24, 1, -50)).ToList();
            Assert.Equal("Busy", Crowding.Summarize(three, Band.G24).Word);
            Assert.Equal("Crowded", Crowding.Summarize(three.Select(n => Net(Band.G5, 36, -50)).ToList(), Band.G5).Word);
            Assert.Equal("Quiet", Crowding.Summarize(new List<Bss>(), Band.G24).Word);

            var on1and6 = new List<Bss> { Net(Band.G24, 1, -50), Net(Band.G24, 6, -50) };
            // With channels 1 and 6 taken, 11 is left as the best 2.4 GHz pick.
            Assert.Equal(11, Crowding.Summarize(on1and6, Band.G24).Best.Channel);
            // DFS blocks lose to a free block even when it is a little busier than them.
            BandSummary five = Crowding.Summarize(new List<Bss> { Net(Band.G5, 36, -50) }, Band.G5);
            Assert.Equal(149, five.Best.Channel);
            // The label runs from the block's first 20 MHz channel to its last.
            Assert.Equal("149–161", five.Best.Label);
        }
    }
}
