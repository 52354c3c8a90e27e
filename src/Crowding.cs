/*
 * Scores how crowded the Wi-Fi spectrum is from a scanned list of networks. Each network's signal
 * strength becomes a 0..1 weight. Load sums those weights over networks in one band that overlap a
 * frequency span, scaling each by how much of the span it covers. OwnSpan gives the span of one
 * network, and OwnLoad and SharedWith measure around that span. Summarize rates a whole band, then
 * runs Load on a fixed set of candidate channel blocks and picks the best one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.WifiAnalyzer
{
    // Usage of spectrum:
    //   Weight(rssi)         1 at -55 dBm and stronger, tapering to 0 at -95.
    //   Load(nets, band, lo, hi)
    //                        Summed weight of the other-owned networks in the band whose
    //                        span overlaps lo..hi, each scaled by the share of the span it covers.
    static class Crowding
    {
        /// <summary>
        /// The weight rises linearly over a 40 dB window. For example, -75 gives (-75 + 95) / 40 =
        /// 0.5, while -55 or stronger clamps to 1 and -95 or weaker clamps to 0.
        /// </summary>
        public static double Weight(int rssi)
        {
            return Math.Max(0, Math.Min(1, (rssi + 95) / 40.0));
        }

        /// <summary>
        /// Returns the length in MHz of the intersection of two ranges; ranges that are disjoint or
        /// only touch give 0.
        /// </summary>
        private static double Overlap(double aLo, double aHi, double bLo, double bHi)
        {
            return Math.Max(0, Math.Min(aHi, bHi) - Math.Max(aLo, bLo));
        }

        public static double Load(IEnumerable<Bss> nets, Band band, double lo, double hi)
        {
            // The width is floored at 1 so that an empty or reversed span can't divide by zero.
            double width = Math.Max(1, hi - lo);
            double sum = 0;
            foreach (Bss n in nets)
            {
                if (n.Band != band || n.IsOwn)
                    continue;
                double o = Overlap(lo, hi, n.LowMHz, n.HighMHz);
                // A -75 dBm network covering 10 MHz of a 20 MHz span adds 10/20 × 0.5 = 0.25.
                if (o > 0)
                    sum += o / width * Weight(n.Rssi);
            }
            return sum;
        }

        // The span a network occupies: 20 MHz around its frequency on 2.4 GHz, its full
        // reported width around the center frequency elsewhere.
        public static void OwnSpan(Bss own, out double lo, out double hi)
        {
            if (own.Band == Band.G24)
            {
                lo = own.FreqMHz - 10;
                hi = own.FreqMHz + 10;
            }
            else
            {
                // A center of 5250 MHz with Width 80 gives the span 5210..5290.
                lo = own.CenterMHz - own.Width / 2.0;
                hi = own.CenterMHz + own.Width / 2.0;
            }
        }

        public static double OwnLoad(IEnumerable<Bss> nets, Bss own)
        {
            double lo, hi;
            OwnSpan(own, out lo, out hi);
            return Load(nets, own.Band, lo, hi);
        }

        // Other networks at -90 dBm or stronger whose span overlaps this network's.
        public static int SharedWith(IEnumerable<Bss> nets, Bss own)
        {
            double lo, hi;
            OwnSpan(own, out lo, out hi);
            // Unlike OwnLoad, this counts networks instead of weighting them, so a -92 dBm network
            // adds a little load there but isn't counted here.
            return nets.Count(n => n.Band == own.Band && !n.IsOwn && n.Rssi >= -90 && Overlap(lo, hi, n.LowMHz, n.HighMHz) > 0);
        }

        public static BandSummary Summarize(IList<Bss> nets, Band band)
        {
            BandSummary s = new BandSummary();
            s.Band = band;
            // Count includes your own networks, while Others and Load leave them out.
            s.Count = nets.Count(n => n.Band == band);
            s.Others = nets.Count(n => n.Band == band && !n.IsOwn);
            // Your own network beaconing on the channel isn't crowding it.
            s.Load = nets.Where(n => n.Band == band && !n.IsOwn).Sum(n => Weight(n.Rssi));

            double quiet = 1.5;
            // Load is the weight sum for the whole band, not for one channel, and the Crowded
            // threshold is set higher on 2.4 GHz.
            double busy = band == Band.G24 ? 3.5 : 3.0;
            if (s.Load >= busy)
            {
                s.Word = "Crowded";
                s.Tone = Tone.Warn;
            }
            else if (s.Load >= quiet)
            {
                s.Word = "Busy";
                s.Tone = Tone.Neutral;
            }
            else
            {
                s.Word = "Quiet";
                s.Tone = Tone.Good;
            }
            // The meter is full at 1.6 × busy. On 2.4 GHz a Load of 2.8 against 5.6 fills half of
            // it.
            s.Fill = Math.Min(1, s.Load / (busy * 1.6));

            s.Options = new List<ChannelOption>();
            if (band == Band.G24)
            {
                foreach (int ch in new int[] { 1, 6, 11 })
                {
                    int f = WifiMath.Frequency(band, ch);
                    s.Options.Add(new ChannelOption { Channel = ch, Label = ch.ToString(CultureInfo.InvariantCulture), Lo = f - 10, Hi = f + 10 });
                }
            }
            else if (band == Band.G5)
            {
                // Each candidate spans 80 MHz, from 10 below the first channel's frequency to 70
                // above it, and is labeled like 36–48.
                foreach (int ch in new int[] { 36, 52, 100, 116, 132, 149 })
                {
                    int f = WifiMath.Frequency(band, ch);
                    s.Options.Add(new ChannelOption { Channel = ch, Label = ch.ToString(CultureInfo.InvariantCulture) + "–" + (ch + 12).ToString(CultureInfo.InvariantCulture), Lo = f - 10, Hi = f + 70, Dfs = WifiMath.IsDfs(ch) });
                }
            }
            // Bands other than 2.4 and 5 GHz get no options, so Best stays null for them.
            foreach (ChannelOption o in s.Options)
                o.Load = Load(nets, band, o.Lo, o.Hi);
            // The lowest Score wins and ties go to the lower channel number; FirstOrDefault
            // returns null when there are no options.
            s.Best = s.Options.OrderBy(o => o.Score).ThenBy(o => o.Channel).FirstOrDefault();
            return s;
        }
    }
}
