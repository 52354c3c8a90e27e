/*
 * Drives the main window of a Wi-Fi analyzer. A scan runs `WlanReader.Read` through `RunAsync`,
 * and `Apply` sends the resulting snapshot either to `Render`, which builds the result cards and
 * the advice list, or to one of the state cards. While a connection is shown, a 2-second timer
 * polls the live signal of that one access point and feeds the signal chart. A poll that finds the
 * link gone or moved to another access point starts a full rescan. The fields `snap`,
 * `resultsShown`, `scanning`, `polling` and `scanSeq` are shared between scans, polls and timers,
 * and they decide which callbacks still apply. Demo mode swaps scans for generated `DemoData`
 * rounds and a synthetic signal walk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.WifiAnalyzer {
    internal sealed class MainWindow : AppWindow {
        private const string SitePage = "/apps/wifi-analyzer";
        /// <summary>
        /// With the live timer firing every 2000 ms, 90 samples cover 90 × 2 s = 180 s; `AddSample`
        /// drops the oldest samples beyond this.
        /// </summary>
        private const int HistoryMax = 90;     // 3 minutes of live samples
        /// <summary>
        /// The auto-refresh tick only rescans when no scan is running and result cards are on
        /// screen, so a state card is never replaced by an automatic scan.
        /// </summary>
        private const int AutoRefreshMs = 30000;

        /// <summary>
        /// Not fixed at construction: `ShowDemo` sets this to true and `ExitDemo` sets it back to
        /// false.
        /// </summary>
        private bool demo;
        /// <summary>
        /// Used by the first `Scan` that runs and then cleared, so every later refresh reads the
        /// real radio.
        /// </summary>
        private string simulate;

        private readonly NoticeCard notice;
        private readonly ConnectionCard connection;
        private readonly StatCard nearby, band24, band5, channelStat;
        private readonly ItemsCard advice;
        private readonly ChannelGraphCard channels;
        private readonly ChartCard chart;
        private readonly NetworksCard networks;
        private readonly ToolsCard tools;
        private readonly MessageCard state;
        private readonly FlatButton autoButton;
        private readonly Timer liveTimer, autoTimer;

        /// <summary>
        /// The snapshot currently on screen; `UpdateLive` changes its `Connection` in place.
        /// `ShowStateCard` sets it to null, and that stops live polling.
        /// </summary>
        private Snapshot snap;
        private BandSummary sum24, sum5;
        private readonly List<double> history = new List<double>();
        private readonly List<DateTime> historyTimes = new List<DateTime>();
        private DemoSignal demoSignal;
        /// <summary>
        /// Ties the history to one connection ("demo", or SSID plus BSSID); when `Render` sees a
        /// different key, the chart starts over.
        /// </summary>
        private string historyKey;
        /// <summary>
        /// `scanning` and `polling` keep a second scan or live poll from starting while one is in
        /// flight; `resultsShown` is true only while the result cards are displayed.
        /// </summary>
        private bool scanning, polling, autoRefresh, resultsShown;
        /// <summary>
        /// Each scan remembers the `scanSeq` it started with, and its callbacks compare it so
        /// superseded results are dropped. `liveTicks` counts real live ticks toward
        /// `ContentReady`.
        /// </summary>
        private int scanSeq, demoRound, liveTicks;

        public MainWindow(bool demo, string simulate) : base(MarkStyle.Wifi) {
            this.demo = demo;
            this.simulate = simulate;
            InitialSize = new Size(1240, 860);
            PrivacyText = "WiFi Analyzer reads Wi-Fi information from Windows on this PC: the names, channels and signal strength of nearby networks and the details of your own connection. It is shown on screen only — never stored or sent anywhere. The only network use is opening lanmelio.com pages when you click a link. Windows 11 may ask for location access because Wi-Fi scans can reveal where a PC is; this app never works out or uses your location.";

            AddHeaderButton("Refresh", "\uE72C", ButtonKind.Secondary, "Scan again (F5)", () => Scan(false));
            // Kept so `ToggleAuto` can relabel this button between on and off.
            autoButton = AddHeaderButton(AutoLabel, "\uE823", ButtonKind.Secondary, "Scan again every 30 seconds", ToggleAuto);
            AddStandardButtons(SitePage);

            notice = new NoticeCard(T);
            connection = new ConnectionCard(T);
            nearby = new StatCard(T, "Networks nearby");
            band24 = new StatCard(T, "2.4 GHz band");
            band5 = new StatCard(T, "5 GHz band");
            channelStat = new StatCard(T, "Your channel");
            advice = new ItemsCard(T, "What would make it faster");
            channels = new ChannelGraphCard(T);

            chart = new ChartCard(T, "Signal over time");
            // The second section of the custom format applies to negative values and prints a
            // typographic minus in place of the default hyphen, so −65 shows as "−65 dBm".
            chart.YMin = -90; chart.YMax = -30; chart.YUnit = " dBm"; chart.YFormat = "0;−0";
            chart.EmptyText = "Measuring…";
            chart.Span = 12;
            // These guide lines match the thresholds `BuildAdvice` uses: −60 dBm or stronger
            // counts as good, below −70 counts as weak.
            chart.SetLines(new ChartLine(-60, null, Palette.Green), new ChartLine(-70, null, Palette.Amber));

            networks = new NetworksCard(T);
            networks.HeightChanged = Relayout;
            tools = new ToolsCard(T, this);
            state = new MessageCard(T);

            liveTimer = new Timer();
            liveTimer.Interval = 2000;
            liveTimer.Tick += delegate { LiveTick(); };
            autoTimer = new Timer();
            autoTimer.Interval = AutoRefreshMs;
            // The same guard keeps a timer tick from stacking on a running scan.
            autoTimer.Tick += delegate { if (!scanning && resultsShown) Scan(false); };
        }

        private string AutoLabel { get { return autoRefresh ? "Auto-refresh: on" : "Auto-refresh: off"; } }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Demo start never touches the radio; otherwise the first scan uses busy mode so the
            // full scanning card is shown.
            if (demo) { ShowDemo(); return; }
            Scan(true);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // F5 is handled here so it behaves exactly like the header Refresh button.
            if (e.KeyCode == Keys.F5) { e.Handled = true; Scan(false); return; }
            base.OnKeyDown(e);
        }

        // ------------------------------------------------------------ scanning

        private void Scan(bool busy) {
            // In demo mode each refresh moves to the next `DemoData` round and re-renders while
            // keeping the scroll position.
            if (demo) { demoRound++; Render(DemoData.Create(demoRound), true); return; }
            // Refresh clicks during a running scan are ignored, not queued.
            if (scanning) return;

            // Simulation — never scans the radio.
            if (!string.IsNullOrEmpty(simulate)) {
                // A simulated state is shown once, through the same `Apply` path a real scan uses.
                Apply(Simulated(simulate));
                simulate = null;
                return;
            }

            scanning = true;
            // If a newer scan or demo entry changes `scanSeq`, the callbacks below find `id` stale
            // and do nothing.
            int id = ++scanSeq;
            // With nothing shown yet, or when asked for busy mode, the whole content becomes a
            // scanning card. Otherwise the old results stay visible and only the subtitle and the
            // networks card show progress.
            if (busy || !resultsShown) {
                state.Set(Tone.Info, "Scanning for Wi-Fi networks", "Listening for nearby routers. This takes a few seconds.", true);
                ShowCards(state);
                SetSubtitle("Scanning…");
            } else {
                SetSubtitle("Scanning for networks…");
                networks.Status = "Scanning…";
            }
            // Both callbacks also bail out in demo mode; `ShowDemo` clears `scanning` itself,
            // because a stale callback returns before resetting it.
            RunAsync(delegate { return WlanReader.Read(true); }, delegate (Snapshot s) {
                // This stale check is what drops a scan result once the user has entered the demo.
                if (id != scanSeq || demo) return;
                scanning = false;
                Apply(s);
            }, delegate (Exception ex) {
                if (id != scanSeq || demo) return;
                scanning = false;
                KitProgram.LogError(ex);
                ShowFailure(ex.Message);
            });
        }

        /// <summary>
        /// A successful snapshot keeps the scroll position only if results were already on screen.
        /// Each failure state maps to its own card, and any other state falls through to the
        /// generic failure card with `ErrorText`.
        /// </summary>
        private void Apply(Snapshot s) {
            switch (s.State) {
                case WifiState.Ok: Render(s, resultsShown); break;
                case WifiState.NoAdapter: ShowNoAdapter(false); break;
                case WifiState.NoService: ShowNoAdapter(true); break;
                case WifiState.RadioOff: ShowRadioOff(s.HardwareOff); break;
                case WifiState.LocationDenied: ShowLocationDenied(s.LocationHints); break;
                default: ShowFailure(s.ErrorText); break;
            }
        }

        /// <summary>
        /// Builds a fake snapshot from a case-insensitive name; null or any unknown name gives the
        /// `Failed` state. For example "hwoff" yields `RadioOff` with `HardwareOff` set, so the
        /// hardware-switch wording appears.
        /// </summary>
        private static Snapshot Simulated(string what) {
            var s = new Snapshot();
            switch ((what ?? "").ToLowerInvariant()) {
                case "noadapter": s.State = WifiState.NoAdapter; break;
                case "noservice": s.State = WifiState.NoService; break;
                case "off": s.State = WifiState.RadioOff; break;
                case "hwoff": s.State = WifiState.RadioOff; s.HardwareOff = true; break;
                case "location": s.State = WifiState.LocationDenied; s.LocationHints.Add("“Let desktop apps access your location” is turned off."); break;
                default: s.State = WifiState.Failed; s.ErrorText = "Windows could not read the list of nearby networks (simulated error)."; break;
            }
            return s;
        }

        // --------------------------------------------------------------- demo

        private void ShowDemo() {
            demo = true;
            // Bumping `scanSeq` makes any scan still in flight discard its result. `scanning` and
            // `polling` are cleared here because those stale callbacks will not clear them.
            scanSeq++;
            scanning = false;
            polling = false;
            demoRound = 0;
            ResetHistory();
            // Round 0 with `keepScroll` false shows the demo from the top.
            Render(DemoData.Create(0), false);
        }

        private void ExitDemo() {
            demo = false;
            // Clearing `resultsShown` makes the following `Scan(true)` show the scanning card.
            // Resetting history keeps demo samples out of the real chart.
            liveTimer.Stop();
            resultsShown = false;
            ResetHistory();
            Scan(true);
        }

        // ----------------------------------------------------------- rendering

        private void Render(Snapshot s, bool keepScroll) {
            // `sum24` and `sum5` must be computed before `FillStats`, `channels.SetData` and
            // `BuildAdvice`, which all read them.
            snap = s;
            resultsShown = true;
            var conn = s.Connection;
            sum24 = Crowding.Summarize(s.Networks, Band.G24);
            sum5 = Crowding.Summarize(s.Networks, Band.G5);
            int count = s.Networks.Count;

            // The subtitle is built from the demo prefix, then SSID, band name and channel (or
            // "Not connected"), then the pluralised network count.
            string subtitle = (demo ? "Demo · " : "")
                + (conn != null
                    ? conn.DisplaySsid + " · " + WifiMath.BandName(conn.Band) + " channel " + conn.Channel + " · "
                    : "Not connected · ")
                + Fmt.Plural(count, "network", "networks") + " nearby";
            SetSubtitle(subtitle);

            var list = new List<CardBase>();
            // A notice card appears only in demo mode or when there is no connection; a normal
            // connected result has none.
            if (demo) {
                notice.Set(Tone.Info, "Demo data — a sample apartment: this PC on “Home-5G” with 14 neighboring networks. Nothing here comes from your PC.",
                    "Scan my Wi-Fi", ExitDemo);
                list.Add(notice);
            } else if (conn == null) {
                notice.Set(Tone.Warn, "This PC isn't connected to Wi-Fi. Nearby networks are shown below — connect to one to see its signal, speed and advice.",
                    "Wi-Fi settings", delegate { OpenSettings("ms-settings:network-wifi"); });
                list.Add(notice);
            }
            // Cards are added in display order: connection, channel graph, four stats, then chart,
            // advice, networks and tools.
            connection.SetSnapshot(s);
            list.Add(connection);
            channels.SetData(s.Networks, sum24, sum5, s.Adapter);
            list.Add(channels);
            FillStats(s);
            list.Add(nearby);
            list.Add(band24);
            list.Add(band5);
            list.Add(channelStat);
            // Without a connection there is no signal to chart, so the chart card is left out
            // entirely.
            if (conn != null) {
                // Using the BSSID as well as the SSID means roaming to another access point of the
                // same network also starts a fresh history.
                string key = demo ? "demo" : (conn.Ssid + "/" + WifiMath.Mac(conn.Bssid));
                if (key != historyKey) ResetHistory();
                historyKey = key;
                // Demo history is prefilled only when empty, so demo rescans do not duplicate it.
                // A real render adds one sample per scan on top of the live-timer samples.
                if (demo && history.Count == 0) PrefillDemoHistory();
                else if (!demo) AddSample(conn.Rssi);
                RefreshChart();
                list.Add(chart);
            }
            advice.SetItems(BuildAdvice(s));
            list.Add(advice);
            networks.Status = null;
            networks.SetNetworks(s.Networks, s.Adapter);
            list.Add(networks);
            list.Add(tools);
            // Passes the inverse of `keepScroll` as the first argument.
            ShowCards(!keepScroll, list.ToArray());
            // Live polling runs only while there is a connection to sample.
            liveTimer.Enabled = conn != null;
            // For a real connection `ContentReady` is left to `LiveTick`, which calls it from the
            // fourth tick (about 8 s) on.
            if (demo || conn == null) ContentReady();
        }

        private void FillStats(Snapshot s) {
            int n24 = s.Count(Band.G24), n5 = s.Count(Band.G5), n6 = s.Count(Band.G6);
            // 6 GHz is named only when at least one network was heard there; for example "12 on
            // 2.4 GHz · 5 on 5 GHz".
            string detail = n24 + " on 2.4 GHz · " + n5 + " on 5 GHz" + (n6 > 0 ? " · " + n6 + " on 6 GHz" : "");
            nearby.Set(s.Networks.Count.ToString(CultureInfo.InvariantCulture), s.Networks.Count == 1 ? "network" : "networks", detail, Tone.Neutral);
            FillBand(band24, sum24, true);
            // When adapter details are unknown, 5 GHz is treated as supported rather than shown as
            // n/a.
            FillBand(band5, sum5, s.Adapter == null || s.Adapter.Supports5);
            var conn = s.Connection;
            if (conn == null) {
                channelStat.Set("—", null, "Not connected", Tone.Neutral);
                channelStat.ChipText = null;
                channelStat.Fraction = null;
            } else {
                Tone tone = Tone.Neutral;
                string detail2;
                if (conn.Bss != null) {
                    int shared = Crowding.SharedWith(s.Networks, conn.Bss);
                    double load = Crowding.OwnLoad(s.Networks, conn.Bss);
                    // Load thresholds: below 0.30 is good, 0.30 up to 1.20 is neutral, and 1.20 or
                    // more is a warning. For example 0.8 gives no chip, while 1.5 gives "Busy".
                    tone = load < 0.30 ? Tone.Good : load < 1.20 ? Tone.Neutral : Tone.Warn;
                    detail2 = conn.Bss.Width + " MHz · " + (shared == 0 ? "no other network on it" : "shared with " + Fmt.Plural(shared, "other network", "other networks"));
                } else {
                    detail2 = WifiMath.BandName(conn.Band);
                }
                channelStat.Set(conn.Channel.ToString(CultureInfo.InvariantCulture), WifiMath.BandName(conn.Band), detail2, tone);
                channelStat.ChipText = tone == Tone.Good ? "Clear" : tone == Tone.Warn ? "Busy" : null;
                channelStat.Fraction = null;
            }
        }

        /// <summary>
        /// An unsupported band shows "n/a" and clears the fill bar and chip. Otherwise the word,
        /// tone and fill come from the band summary.
        /// </summary>
        private static void FillBand(StatCard card, BandSummary sum, bool supported) {
            if (!supported) {
                card.Set("n/a", null, "This PC's adapter can't use this band.", Tone.Neutral);
                card.Fraction = null;
                card.ChipText = null;
                return;
            }
            // The "Least crowded" prefix is added only when the summary picked a best channel.
            string detail = sum.Count == 0
                ? "No " + WifiMath.BandName(sum.Band) + " networks heard"
                : (sum.Best != null ? "Least crowded: " + sum.Best.Label + " · " : "") + Fmt.Plural(sum.Count, "network", "networks");
            card.Set(sum.Word, null, detail, sum.Tone);
            card.Fraction = sum.Fill;
            card.ChipText = null;
        }

        // --------------------------------------------------------------- advice

        private List<Item> BuildAdvice(Snapshot s) {
            // Items are sorted into four buckets by tone and joined as bad, warn, info, good at
            // the end. The order of the checks below therefore does not decide the display order.
            var bad = new List<Item>(); var warn = new List<Item>();
            var info = new List<Item>(); var good = new List<Item>();
            Action<Item> add = delegate (Item it) {
                switch (it.Tone) {
                    case Tone.Bad: bad.Add(it); break;
                    case Tone.Warn: warn.Add(it); break;
                    case Tone.Good: good.Add(it); break;
                    default: info.Add(it); break;
                }
            };
            var conn = s.Connection;
            // Unknown adapter details are stood in for by generation 0 with 5 GHz support, so 5
            // GHz advice is not suppressed. The adapter-upgrade block below still checks
            // `s.Adapter` and stays silent in that case.
            AdapterInfo adapter = s.Adapter ?? new AdapterInfo { MaxGen = 0, Supports5 = true };
            int routerGen = s.RouterGen;
            // The recommended router follows what this PC can use. An adapter of generation 7 or
            // higher gives "wifi7", one with 6 GHz gives "wifi6e", otherwise "wifi6".
            string routerStd = adapter.MaxGen >= 7 ? "wifi7" : (adapter.Supports6 ? "wifi6e" : "wifi6");
            string routerStdLabel = routerStd == "wifi7" ? "Wi-Fi 7" : (routerStd == "wifi6e" ? "Wi-Fi 6E" : "Wi-Fi 6");

            if (conn == null) {
                add(new Item(Tone.Info, "Connect to Wi-Fi for personal advice", "Signal, speed and router tips appear once this PC is connected to a network."));
            } else {
                // True when another visible access point broadcasts the same SSID but
                // `WifiMath.SameDevice` says it is a different device.
                bool meshNearby = s.Networks.Any(delegate (Bss n) { return !n.Hidden && n.Ssid == conn.Ssid && !WifiMath.SameDevice(n.Bssid, conn.Bssid); });
                // Exactly −60 counts as strong. −65 gives a warning ("only fair"), and −72 gives a
                // bad item ("Weak signal").
                if (conn.Rssi < -60) {
                    bool poor = conn.Rssi < -70;
                    var it = new Item(poor ? Tone.Bad : Tone.Warn, (poor ? "Weak signal" : "Signal is only fair") + " (" + WifiMath.Dbm(conn.Rssi) + ")",
                        meshNearby
                            ? "Your network already has more than one access point. Move one to about halfway between the router and this PC, away from thick walls."
                            : "Good is −60 dBm or stronger. Move the router to a central, raised spot away from walls, TVs and microwaves — or add a mesh Wi-Fi point if this room is far from it.");
                    // The mesh link is offered only when no second access point of this network
                    // was heard.
                    if (!meshNearby) it.WithAction("See mesh Wi-Fi", "\uE701", delegate { Go("wifi-router", "standard", routerStd, "mesh", "1"); });
                    add(it);
                } else {
                    add(new Item(Tone.Good, "Strong signal (" + WifiMath.Dbm(conn.Rssi) + ")", "Distance to the router is not what limits your speed here."));
                }

                // Router generation 0 stands for the legacy 802.11a/b/g case. Generations up to 4
                // are rated bad and generation 5 is a warning.
                if (routerGen <= 5) {
                    string routerIs = routerGen == 0 ? "Your router uses old 802.11a/b/g Wi-Fi" : "Your router is " + WifiMath.GenName(routerGen, Band.G5) + " (" + WifiMath.GenStandard(routerGen) + ")";
                    // The wording depends on whether this PC could already use Wi-Fi 6 or newer if
                    // the router did.
                    string routerWhy = adapter.MaxGen >= 6
                        ? "This PC supports " + adapter.GenText + ", but the router doesn't, so the extra speed goes unused. A " + routerStdLabel + " router is faster and copes much better with many phones, TVs and laptops."
                        : "A " + routerStdLabel + " router copes much better with many phones, TVs and laptops at once — and gets faster still with a Wi-Fi 6 adapter on this PC.";
                    add(new Item(routerGen <= 4 ? Tone.Bad : Tone.Warn, routerIs, routerWhy)
                        .WithAction("See " + routerStdLabel + " routers", "\uE7BF", delegate { Go("wifi-router", "standard", routerStd, "mesh", "0"); }));
                }
            }

            if (s.Adapter != null) {
                // Upgrade advice applies when the adapter lacks 5 GHz or is generation 5 or older.
                if (adapter.MaxGen <= 5 || !adapter.Supports5) {
                    // The linked adapter standard follows the router: a generation 7 router gives
                    // "wifi7", one with 6 GHz gives "wifi6e".
                    string adStd = routerGen >= 7 ? "wifi7" : (s.RouterHas6 ? "wifi6e" : "wifi6");
                    string adHead = !adapter.Supports5 ? "This PC's Wi-Fi only works on 2.4 GHz" : "This PC's Wi-Fi adapter is " + adapter.GenText;
                    string adDetail = (routerGen >= 6 ? "Your router already supports " + WifiMath.GenName(routerGen, Band.G5) + " — this PC is the bottleneck. " : "")
                        + "A USB Wi-Fi 6 adapter is a quick plug-in upgrade: faster speeds on 5 GHz and better range.";
                    // No 5 GHz support, or generation 4 or older, is rated bad; otherwise a
                    // warning.
                    add(new Item(!adapter.Supports5 || adapter.MaxGen <= 4 ? Tone.Bad : Tone.Warn, adHead, adDetail)
                        .WithAction("Find a Wi-Fi 6 adapter", "\uE7BF", delegate { Go("wifi-adapter", "standard", adStd, "form", "usb"); }));
                } else {
                    add(new Item(Tone.Good, "This PC's adapter supports " + adapter.GenText, "No adapter upgrade needed — it can use the full speed of a newer router."));
                }
            }

            // On 2.4 GHz, moving to the strongest of the router's own non-2.4 GHz networks is
            // preferred when the adapter supports 5 GHz and that network is heard at −75 dBm or
            // better. A channel change is suggested only when that does not apply.
            if (conn != null && conn.Band == Band.G24) {
                Bss own5 = s.Networks.Where(delegate (Bss n) { return n.IsOwn && n.Band != Band.G24; }).OrderByDescending(delegate (Bss n) { return n.Rssi; }).FirstOrDefault();
                if (adapter.Supports5 && own5 != null && own5.Rssi >= -75) {
                    add(new Item(Tone.Warn, "Switch to 5 GHz for more speed", "You're on 2.4 GHz, which is slower and shared with " + Fmt.Plural(sum24.Others, "nearby network", "nearby networks") + ". Connect to “" + own5.DisplayName + "” — your router's " + WifiMath.BandName(own5.Band) + " network — from the network icon on the taskbar.")
                        .WithAction("Wi-Fi settings", "\uE713", delegate { OpenSettings("ms-settings:network-wifi"); }));
                } else if (conn.Bss != null && sum24.Best != null && Crowding.OwnLoad(s.Networks, conn.Bss) - sum24.Best.Load >= 0.35 && sum24.Best.Channel != conn.Channel) {
                    add(new Item(Tone.Info, "Change your router to channel " + sum24.Best.Label,
                        "Channel " + conn.Channel + " is shared with " + Fmt.Plural(Crowding.SharedWith(s.Networks, conn.Bss), "network", "networks") + "; " + sum24.Best.Label + " is the least crowded here. Open the router's settings page (the address is on its label, often 192.168.0.1 or 192.168.1.1), go to Wireless → 2.4 GHz, set Channel to " + sum24.Best.Label + " and save."));
                }
            } else if (conn != null && sum24.Word == "Crowded") {
                add(new Item(Tone.Info, "2.4 GHz is crowded here — stay on " + WifiMath.BandName(conn.Band),
                    Fmt.Plural(sum24.Others, "other network shares", "other networks share") + " 2.4 GHz. Keep this PC on “" + conn.DisplaySsid + "”. For older gadgets that need 2.4 GHz, set the router's 2.4 GHz channel to " + (sum24.Best != null ? sum24.Best.Label : "1, 6 or 11") + " (least crowded): router settings page (often 192.168.0.1 or 192.168.1.1) → Wireless → 2.4 GHz → Channel."));
            }

            if (conn != null && conn.Bss != null && conn.Band == Band.G5 && sum5.Best != null) {
                double ownLoad = Crowding.OwnLoad(s.Networks, conn.Bss);
                // If the current frequency already lies inside the best channel's `Lo`–`Hi` range,
                // no 5 GHz channel tip is given.
                bool already = conn.Bss.FreqMHz >= sum5.Best.Lo && conn.Bss.FreqMHz <= sum5.Best.Hi;
                if (!already && ownLoad - sum5.Best.Load >= 0.35) {
                    int shared = Crowding.SharedWith(s.Networks, conn.Bss);
                    add.Invoke(new Item(Tone.Info, "Channel " + sum5.Best.Channel + " is quieter than " + conn.Channel,
                        "Your router shares channel " + conn.Channel + " with " + Fmt.Plural(shared, "other network", "other networks") + ". In the router's Wireless → 5 GHz settings, choose channel " + sum5.Best.Channel + " (" + sum5.Best.Label + " for 80 MHz) and save." + (sum5.Best.Dfs ? " It is a DFS channel: the router may pause for a minute if it detects radar." : "")));
                }
            }

            // An open network or a weak cipher is always rated bad, whatever the signal.
            if (conn != null && conn.Bss != null && (conn.Bss.WeakCipher || conn.Bss.Security == "Open")) {
                bool open = conn.Bss.Security == "Open";
                add.Invoke(new Item(Tone.Bad, open ? "Your Wi-Fi has no password" : "Your Wi-Fi uses old " + conn.Bss.Security + " security",
                    open ? "Anyone nearby can join and use your connection. Turn on WPA2 or WPA3 in the router's wireless security settings." : "It is easy to break and caps speed at 54 Mbps. Switch to WPA2 (AES) or WPA3 in the router's wireless security settings."));
            }

            var all = new List<Item>();
            all.AddRange(bad); all.AddRange(warn); all.AddRange(info); all.AddRange(good);
            // The guide item is appended after the sorting, so it is always present and always
            // last.
            all.Add(new Item(Tone.Info, "More ways to get faster Wi-Fi", "Router placement, interference, channels and when mesh Wi-Fi helps — explained simply.") { Glyph = "\uE897" }
                .WithAction("Read the guide", "\uE8E5", delegate { Go("guide", "topic", "wifi-signal"); }));
            return all;
        }

        /// <summary>
        /// Callers pass alternating names and values, such as "standard", "wifi6", "form", "usb".
        /// </summary>
        private void Go(string kind, params string[] pairs) {
            Links.Open(this, SiteLinks.Go(kind, SiteLinks.P(pairs)));
        }

        // ---------------------------------------------------------------- live

        private void ResetHistory() {
            history.Clear();
            historyTimes.Clear();
            historyKey = null;
            // A new `DemoSignal` makes the synthetic walk restart together with the chart.
            demoSignal = new DemoSignal();
        }

        private void PrefillDemoHistory() {
            DateTime now = DateTime.Now;
            for (int k = 0; k < DemoSignal.Prefill; k++) {
                history.Add(DemoSignal.At(k));
                // Sample k is stamped 2·(44−k) seconds before now, so k = 0 lies 88 s back and k =
                // 44 would be now, matching the 2-second live spacing.
                historyTimes.Add(now.AddSeconds(-2 * (44 - k)));
            }
        }

        private void AddSample(double dbm) {
            history.Add(dbm);
            historyTimes.Add(DateTime.Now);
            // Values and timestamps are trimmed together, so both lists keep the same length and
            // the chart labels stay aligned.
            while (history.Count > HistoryMax) {
                history.RemoveAt(0);
                historyTimes.RemoveAt(0);
            }
        }

        private void RefreshChart() {
            // An empty history clears the chart and its note, so the chart shows its empty text.
            if (history.Count == 0) { chart.SetData(null, null); chart.TitleNote = null; return; }
            var labels = historyTimes.Select(delegate (DateTime t) { return t.ToString("HH:mm:ss", CultureInfo.InvariantCulture); }).ToList();
            // The two extra series hold only NaN values. They contribute legend names and colors
            // for the −60 and −70 guide lines set in the constructor.
            var nan = Enumerable.Repeat(double.NaN, history.Count).ToList();
            chart.SetData(new[] {
                new ChartSeries("Your signal", Palette.Indigo, history),
                new ChartSeries("Good: −60 dBm or stronger", Palette.Green, nan),
                new ChartSeries("Weak: below −70 dBm", Palette.Amber, nan) }, labels);
            // For example, samples −58, −63, −61 give "now −61, lowest −63, highest −58" in
            // `WifiMath.Dbm` form.
            chart.TitleNote = "Now " + WifiMath.Dbm(history[history.Count - 1]) + " · lowest " + WifiMath.Dbm(history.Min()) + " · highest " + WifiMath.Dbm(history.Max()) + " · walk around to find weak spots";
        }

        private void LiveTick() {
            // The timer stops itself once a state card replaced the results or the connection went
            // away.
            if (snap == null || snap.Connection == null || !resultsShown) { liveTimer.Stop(); return; }
            if (demo) {
                // Demo mode feeds the next synthetic reading and reuses the snapshot's link
                // speeds.
                int r = demoSignal.Next();
                UpdateLive(r, WifiMath.QualityFromRssi(r), snap.Connection.RxMbps, snap.Connection.TxMbps);
                return;
            }
            // `liveTicks` is never reset, so after the fourth real tick every following tick calls
            // `ContentReady` again.
            if (++liveTicks >= 4) ContentReady();
            // A poll is skipped while a previous poll or a full scan is still running.
            if (polling || scanning) return;
            polling = true;
            // The GUID is copied into a local before the async call; the poll therefore keeps
            // targeting the same interface even if `snap` changes meanwhile.
            Guid guid = snap.InterfaceGuid;
            RunAsync(delegate { return WlanReader.Poll(guid); }, ApplySample, delegate (Exception ex) {
                polling = false;
                KitProgram.LogError(ex);
            }, true);
        }

        private void ApplySample(LiveSample x) {
            // `polling` is cleared first, so a later tick can poll again even when this sample is
            // thrown away.
            polling = false;
            if (demo || snap == null || snap.Connection == null || x == null || !resultsShown) return;
            // A denied poll only stops live updates; the results already shown stay.
            if (x.Denied) { liveTimer.Stop(); return; }
            // A disconnected link, or a different BSSID after roaming, stops polling and triggers
            // a full rescan. That rescan re-renders and, through the history key, starts a new
            // chart.
            if (!x.Connected || !WifiMath.SameBytes(x.Bssid, snap.Connection.Bssid)) {
                liveTimer.Stop();
                Scan(false);
                return;
            }
            UpdateLive(x.Rssi, x.Quality, x.RxMbps, x.TxMbps);
        }

        private void UpdateLive(int rssi, int quality, double rx, double tx) {
            var conn = snap.Connection;
            // The on-screen connection object is updated in place and only the connection card is
            // repainted, instead of rebuilding the whole card list.
            conn.Rssi = rssi; conn.Quality = quality; conn.RxMbps = rx; conn.TxMbps = tx;
            connection.Invalidate();
            AddSample(rssi);
            RefreshChart();
        }

        // -------------------------------------------------------------- states

        private void ToggleAuto() {
            autoRefresh = !autoRefresh;
            Header.Relabel(autoButton, AutoLabel);
            autoTimer.Enabled = autoRefresh;
            // Turning auto-refresh on also scans right away when results are showing and no scan
            // is running.
            if (autoRefresh && resultsShown && !scanning) Scan(false);
        }

        private void ShowStateCard() {
            // Clearing `snap` and `resultsShown` makes `LiveTick`, `ApplySample` and the
            // auto-refresh tick all stand down while a state card is shown.
            snap = null;
            resultsShown = false;
            liveTimer.Stop();
            ShowCards(state, tools);
            ContentReady();
        }

        private void ShowNoAdapter(bool serviceMissing) {
            SetSubtitle("No Wi-Fi adapter");
            // Each state view calls `Set`, then `AddAction` for its buttons, then `ShowStateCard`.
            state.Set(Tone.Info, "No Wi-Fi adapter found", "This PC has no working Wi-Fi adapter, so there are no networks to scan. Desktop PCs often use only a network cable. A USB Wi-Fi 6 adapter adds fast Wi-Fi in a minute. If this PC does have Wi-Fi, check that it is enabled in Device Manager" + (serviceMissing ? " and that the WLAN AutoConfig service is running." : ".") + " You can also look at a demo to see what the app shows.", false);
            state.AddAction("Show demo", ButtonKind.Primary, "\uE768", ShowDemo);
            state.AddAction("Find a Wi-Fi 6 adapter", ButtonKind.Secondary, "\uE7BF", delegate { Go("wifi-adapter", "standard", "wifi6", "form", "usb"); });
            // Try again uses busy mode, because no results are showing behind this card.
            state.AddAction("Try again", ButtonKind.Secondary, "\uE72C", delegate { Scan(true); });
            ShowStateCard();
        }

        private void ShowRadioOff(bool hardware) {
            SetSubtitle("Wi-Fi is off");
            state.Set(Tone.Warn, "Wi-Fi is turned off", (hardware ? "The Wi-Fi radio is switched off by a hardware switch, a function key or airplane mode. Turn it on, then click Try again." : "Turn on Wi-Fi from the network icon on the taskbar or in Settings → Network & internet → Wi-Fi, then click Try again."), false);
            state.AddAction("Try again", ButtonKind.Primary, "\uE72C", delegate { Scan(true); });
            state.AddAction("Wi-Fi settings", ButtonKind.Secondary, "\uE713", delegate { OpenSettings("ms-settings:network-wifi"); });
            state.AddAction("Show demo", ButtonKind.Secondary, "\uE768", ShowDemo);
            ShowStateCard();
        }

        private void ShowLocationDenied(IList<string> hints) {
            SetSubtitle("Location access needed");
            string detail = "Windows treats nearby Wi-Fi networks as location data, so it only lets apps with location access scan them. Open Settings → Privacy & security → Location, turn on Location services and “Let desktop apps access your location” (or WiFi Analyzer in the app list), then click Try again. The app never works out, stores or sends your location.";
            // Hints are added after a blank line, joined by single spaces.
            if (hints != null && hints.Count > 0) detail += "\n\nRight now: " + string.Join(" ", hints);
            state.Set(Tone.Warn, "Allow location access to scan Wi-Fi", detail, false);
            state.AddAction("Open location settings", ButtonKind.Primary, "\uE713", delegate { OpenSettings("ms-settings:privacy-location"); });
            state.AddAction("Try again", ButtonKind.Secondary, "\uE72C", delegate { Scan(true); });
            state.AddAction("Show demo", ButtonKind.Secondary, "\uE768", ShowDemo);
            ShowStateCard();
        }

        private void ShowFailure(string text) {
            SetSubtitle("Could not read Wi-Fi");
            // Falls back to a generic sentence when the error text is null or empty.
            state.Set(Tone.Bad, "Could not read Wi-Fi information", string.IsNullOrEmpty(text) ? "Windows did not return Wi-Fi information." : text, false);
            state.AddAction("Try again", ButtonKind.Primary, "\uE72C", delegate { Scan(true); });
            state.AddAction("Show demo", ButtonKind.Secondary, "\uE768", ShowDemo);
            ShowStateCard();
        }

        private void OpenSettings(string uri) {
            // The ms-settings URI is not an executable, so it has to go through the shell with
            // `UseShellExecute` set. The returned process handle is disposed at once.
            try {
                var psi = new System.Diagnostics.ProcessStartInfo(uri);
                psi.UseShellExecute = true;
                using (System.Diagnostics.Process.Start(psi)) { }
            } catch (System.ComponentModel.Win32Exception ex) {
                MessageBox.Show(this, "Could not open Windows Settings.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            } catch (InvalidOperationException ex) {
                MessageBox.Show(this, "Could not open Windows Settings.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Both timers are disposed with the window, so no tick can run on a disposed form.
                liveTimer.Dispose();
                autoTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
