/*
 * Opens MainWindow through Gui.Open in demo, scenario or simulated-state mode and works it as a
 * user would: clicking header and card buttons, sending F5, changing the size and following links.
 * It then checks the subtitle, card order and heights, and private fields read by reflection. Two
 * tests instead copy the built exe into a fresh temp folder and run it under mono with
 * --screenshot, which saves the window and ends the process. Lab is the shared scenario text that
 * ReaderTests also builds on; tests that need it wrap Gui.Run in a Scenario.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.WifiAnalyzer.Tests
{
    // The jobs a user runs through the window, each as MainWindow is joined by Program.Main.
    public class WindowTests
    {
        // This PC on "Lab-5G" (WPA2), its router also on 2.4 GHz, one open neighbour.
        internal const string Lab =
            "adapter name=\"Test adapter\" phys=4,5,6,7,8,10\n" +
            "connection bssid=02:00:00:00:00:01 ssid=\"Lab-5G\" rx=300 tx=200 phy=8 auth=7 cipher=4 security=on rssi=-55 channel=36\n" +
            "bss ssid=\"Lab-5G\" bssid=02:00:00:00:00:01 freq=5180 phy=8 rssi=-55 ie=30140100000fac040100000fac040100000fac020000\n" +
            "bss ssid=\"Lab-2G\" bssid=02:00:00:00:00:02 freq=2437 phy=7 rssi=-60 ie=30140100000fac040100000fac040100000fac020000\n" +
            "bss ssid=\"Other\" bssid=0a:00:00:00:00:07 freq=2412 phy=7 rssi=-70 cap=0x0001 ie=00054f74686572\n";

        static WindowTests() { AppInfo.Init("LanmeLio WiFi Analyzer", "wifi", "1.0"); }

        /// <summary>
        /// Single: each test that uses this expects exactly one card of the given type.
        /// </summary>
        private static T Card<T>(AppWindow w) where T : CardBase { return Gui.Cards(w).OfType<T>().Single(); }

        [Fact]
        public void ProgramStartsWithTheDemo()
        {
            // Both are set inside the run and checked only after Gui.Run returns.
            string subtitle = null;
            int code = -1;
            Gui.Run(delegate
            {
                // Checks every 50 ms for the window that Main opens; once it has a subtitle, the
                // text is kept and the window closed, which lets Main return.
                var watch = new Timer { Interval = 50 };
                watch.Tick += delegate
                {
                    MainWindow w = Application.OpenForms.OfType<MainWindow>().FirstOrDefault();
                    if (w == null || Gui.Subtitle(w) == null) return;
                    subtitle = Gui.Subtitle(w);
                    w.Close();
                };
                watch.Start();
                // Main is static and non-public, so it is found by reflection and invoked with
                // --demo; its int return value is the exit code checked below.
                MethodInfo main = typeof(MainWindow).Assembly.GetType("LanmeLio.WifiAnalyzer.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                code = (int)main.Invoke(null, new object[] { new[] { "--demo" } });
                // Disposed once Main has returned, so the 50 ms check stops with the run.
                watch.Dispose();
            });
            Assert.Equal(0, code);
            Assert.StartsWith("Demo · Home-5G", subtitle);
        }

        // Runs the built program in a folder of its own, as a user would start it.
        private static int RunExe(string dir, string args)
        {
            // Runs the exe under mono from the copied folder; UseShellExecute must be false for
            // EnvironmentVariables to take effect.
            var psi = new ProcessStartInfo("mono", Path.GetFileName(typeof(MainWindow).Assembly.Location) + " " + args) { WorkingDirectory = dir, UseShellExecute = false };
            // Points XDG_DATA_HOME at the folder, so the program's data files land inside it;
            // AScanThatThrowsIsLoggedAndShown reads error.log from there.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dir;
            using (Process p = Process.Start(psi))
            {
                // The process gets 60 s to finish; if it hangs, the test fails.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        private static string CopyOfTheProgram(bool withStandIn)
        {
            // A new GUID in the folder name keeps repeated or parallel runs apart.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wifi-" + Guid.NewGuid().ToString("N"))).FullName;
            string from = Path.GetDirectoryName(typeof(MainWindow).Assembly.Location);
            // When false, only the exe is copied, so libwlanapi.so and sample.scenario are absent
            // from the folder.
            foreach (string name in withStandIn ? new[] { "WifiAnalyzer.exe", "libwlanapi.so", "sample.scenario" } : new[] { "WifiAnalyzer.exe" })
                File.Copy(Path.Combine(from, name), Path.Combine(dir, name));
            return dir;
        }

        [Fact]
        public void ScreenshotSavesTheWindowAndEnds()
        {
            string dir = CopyOfTheProgram(true);
            // --screenshot writes the window to shot.png in the working folder and ends with exit
            // code 0.
            Assert.Equal(0, RunExe(dir, "--demo --screenshot shot.png"));
            using (var bmp = new Bitmap(Path.Combine(dir, "shot.png")))
            {
                // Samples every 7th pixel in both directions; more than 50 distinct colours means
                // something was actually drawn.
                var colours = new HashSet<int>();
                for (int x = 0; x < bmp.Width; x += 7)
                    for (int y = 0; y < bmp.Height; y += 7)
                        colours.Add(bmp.GetPixel(x, y).ToArgb());
                Assert.True(colours.Count > 50, "blank screenshot: " + colours.Count + " colours");
            }
            // The folder is removed only when the checks above pass.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DemoShowsEveryCardInOrder()
        {
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(true, null))
                {
                    Assert.Equal("Demo · Home-5G · 5 GHz channel 44 · 16 networks nearby", Gui.Subtitle(w));
                    List<CardBase> cards = Gui.Cards(w);
                    // The demo shows the notice first, then the connection ring, channel graph,
                    // four stats, chart, items, network list and tools.
                    Assert.Equal(new[] { typeof(NoticeCard), typeof(ConnectionCard), typeof(ChannelGraphCard), typeof(StatCard), typeof(StatCard), typeof(StatCard), typeof(StatCard),
                        typeof(ChartCard), typeof(ItemsCard), typeof(NetworksCard), typeof(ToolsCard) }, cards.Select(c => c.GetType()));
                    // All four StatCards share one row.
                    Assert.Single(cards.OfType<StatCard>().Select(c => c.Top).Distinct());
                    foreach (CardBase c in cards)
                        Assert.Equal(c is StatCard ? cards.OfType<StatCard>().Max(x => x.MeasureHeight(x.Width)) : c.MeasureHeight(c.Width), c.Height);
                    // Prefilled history, then one more sample each 2 s.
                    var history = Gui.Field<List<double>>(w, "history");
                    // 45 samples are filled in ahead of time, and the window's timer then adds one
                    // more.
                    Assert.Equal(45, history.Count);
                    Assert.True(Gui.Until(() => history.Count == 46, 5000));
                    Assert.StartsWith("Now ", Card<ChartCard>(w).TitleNote);
                    // The ItemsCard is expected to carry three buttons.
                    Assert.Equal(3, Gui.All<FlatButton>(Card<ItemsCard>(w)).Count());
                }
            });
        }

        [Fact]
        public void RefreshAndF5NextRoundThenScanMyWifiLeavesTheDemo()
        {
            using (new Scenario(Lab))
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(true, null))
                {
                    // In demo mode, Refresh moves to the next demo round instead of scanning, and
                    // demoRound counts the rounds.
                    Gui.Click(Gui.Button(w.Header, "Refresh"));
                    Assert.Equal(1, Gui.Field<int>(w, "demoRound"));
                    // F5 pressed while a card's button has the focus reaches the window.
                    FlatButton focused = Gui.Button(Card<NetworksCard>(w), "All");
                    // 0x100 is WM_KEYDOWN; the message is addressed to the focused button, not to
                    // the window.
                    var key = Message.Create(focused.Handle, 0x100, (IntPtr)Keys.F5, IntPtr.Zero);
                    // ProcessKeyMessage is non-public, so it is called by reflection on the
                    // button, the path a real key press takes.
                    typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(focused, new object[] { key });
                    Assert.Equal(2, Gui.Field<int>(w, "demoRound"));
                    // After round 2, the RSSI values differ from those of DemoData.Create(0).
                    Assert.NotEqual(DemoData.Create(0).Networks.Select(n => n.Rssi), Gui.Field<Snapshot>(w, "snap").Networks.Select(n => n.Rssi));

                    // The notice's Scan my Wi-Fi button leaves demo mode and reads the Lab
                    // scenario, which is why this test needs one.
                    Gui.Click(Gui.Button(Card<NoticeCard>(w), "Scan my Wi-Fi"));
                    Assert.True(Gui.Until(() => Gui.Subtitle(w).StartsWith("Lab-5G", StringComparison.Ordinal)), Gui.Subtitle(w));
                    Assert.Equal("Lab-5G · 5 GHz channel 36 · 3 networks nearby", Gui.Subtitle(w));
                    Assert.False(Gui.Field<bool>(w, "demo"));
                    Assert.Empty(Gui.Cards(w).OfType<NoticeCard>());
                }
            });
        }

        [Fact]
        public void NetworkFiltersCountFilterAndResizeTheList()
        {
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(true, null))
                {
                    var list = Card<NetworksCard>(w);
                    var tools = Card<ToolsCard>(w);
                    // Each label carries its count after two spaces, and 11 + 5 + 0 = 16 is the
                    // count shown under All.
                    Assert.Equal(new[] { "All  16", "2.4 GHz  11", "5 GHz  5", "6 GHz  0" }, Gui.All<FlatButton>(list).Select(b => b.Text));
                    int all = list.Height;
                    Gui.Click(Gui.Button(list, "5 GHz"));
                    // A short wait for layout after the filter click, before any height is read.
                    Gui.Wait(50);
                    Assert.True(list.Height < all);
                    Assert.Equal(list.MeasureHeight(list.Width), list.Height);
                    Assert.Equal(ButtonKind.Primary, Gui.Button(list, "5 GHz").Kind);
                    // The card below follows the list's new height.
                    Assert.Equal(list.Bottom + w.T.S(16), tools.Top);
                    // 6 GHz has no networks, so the list changes height again and must still match
                    // its measured height.
                    Gui.Click(Gui.Button(list, "6 GHz"));
                    Gui.Wait(50);
                    Assert.Equal(list.MeasureHeight(list.Width), list.Height);
                    Assert.Equal(list.Bottom + w.T.S(16), tools.Top);
                }
            });
        }

        [Theory]
        [InlineData("noadapter", "No Wi-Fi adapter found", "device manager.", "Show demo|Find a Wi-Fi 6 adapter|Try again")]
        [InlineData("noservice", "No Wi-Fi adapter found", "WLAN AutoConfig service", "Show demo|Find a Wi-Fi 6 adapter|Try again")]
        [InlineData("off", "Wi-Fi is turned off", "Turn on Wi-Fi from the network icon", "Try again|Wi-Fi settings|Show demo")]
        [InlineData("hwoff", "Wi-Fi is turned off", "hardware switch", "Try again|Wi-Fi settings|Show demo")]
        [InlineData("location", "Allow location access to scan Wi-Fi", "Right now: “Let desktop apps", "Open location settings|Try again|Show demo")]
        [InlineData("anything", "Could not read Wi-Fi information", "(simulated error)", "Try again|Show demo")]
        public void SimulatedStatesShowTheirCard(string simulate, string title, string textPart, string buttons)
        {
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(false, simulate))
                {
                    List<CardBase> cards = Gui.Cards(w);
                    // A state card replaces every other card except the tools card.
                    Assert.Equal(new[] { typeof(MessageCard), typeof(ToolsCard) }, cards.Select(c => c.GetType()));
                    Assert.Equal(title, Gui.Field<string>(cards[0], "heading"));
                    Assert.Contains(textPart, Gui.Field<string>(cards[0], "text"), StringComparison.OrdinalIgnoreCase);
                    Assert.Equal(buttons, string.Join("|", Gui.All<FlatButton>(cards[0]).Select(b => b.Text)));
                }
            });
        }

        [Fact]
        public void StateCardShowDemoAndTryAgain()
        {
            using (new Scenario(Lab))
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(false, "noadapter"))
                {
                    // Show demo on the no-adapter card switches straight to the demo subtitle,
                    // with no scan and no wait.
                    Gui.Click(Gui.Button(w, "Show demo"));
                    Assert.StartsWith("Demo · Home-5G", Gui.Subtitle(w));
                }
                using (MainWindow w = Gui.Open(false, "off"))
                {
                    // Try again reads the Lab scenario, so the subtitle moves to the connected
                    // network.
                    Gui.Click(Gui.Button(w, "Try again"));
                    Assert.True(Gui.Until(() => Gui.Subtitle(w).StartsWith("Lab-5G", StringComparison.Ordinal)), Gui.Subtitle(w));
                }
            });
        }

        [Fact]
        public void AutoRefreshTogglesAndRescans()
        {
            using (new Scenario(Lab))
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(false, null))
                {
                    // scanSeq counts started scans; turning auto-refresh on starts one straight
                    // away.
                    int scans = Gui.Field<int>(w, "scanSeq");
                    Gui.Click(Gui.Button(w.Header, "Auto-refresh: off"));
                    Assert.Equal("Auto-refresh: on", Gui.Button(w.Header, "Auto-refresh").Text);
                    Assert.True(Gui.Field<Timer>(w, "autoTimer").Enabled);
                    Assert.Equal(scans + 1, Gui.Field<int>(w, "scanSeq"));
                    // Waits for that scan to end before auto-refresh is switched off again.
                    Assert.True(Gui.Until(() => !Gui.Field<bool>(w, "scanning")));
                    Gui.Click(Gui.Button(w.Header, "Auto-refresh: on"));
                    Assert.False(Gui.Field<Timer>(w, "autoTimer").Enabled);
                }
            });
        }

        [Fact]
        public void LinksOpenTheMakersPagesOrSaySo()
        {
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(true, null))
                {
                    // Gui.Dialog runs the click and returns the text of the dialog it brings up;
                    // each link's dialog is expected to show the page address.
                    Assert.Contains("https://lanmelio.com/go/guide?topic=wifi-signal&from=wifi", Gui.Dialog(() => Gui.Click(Gui.Button(Card<ItemsCard>(w), "Read the guide"))));
                    Assert.Contains("https://lanmelio.com/apps/wifi-analyzer", Gui.Dialog(() => Gui.Click(Gui.Button(w.Header, "Website"))));
                    Assert.Contains("https://lanmelio.com/", Gui.Dialog(() => Gui.Click(Gui.All<FlatButton>(Card<ToolsCard>(w)).Single())));
                    Assert.Contains("never stored or sent anywhere", Gui.Dialog(() => Gui.Click(Gui.Button(w.Header, "Privacy"))));
                }
                using (MainWindow w = Gui.Open(false, "off"))
                    Assert.Contains("Could not open Windows Settings", Gui.Dialog(() => Gui.Click(Gui.Button(w, "Wi-Fi settings"))));
            });
        }

        [Fact]
        public void NarrowWindowStacksAndWraps()
        {
            Gui.Run(delegate
            {
                // Heights by card type at full width; the StatCards overwrite each other here, but
                // only the three types below are compared.
                var wide = new Dictionary<Type, int>();
                using (MainWindow w = Gui.Open(true, null, new Size(1240, 860)))
                    foreach (CardBase c in Gui.Cards(w)) wide[c.GetType()] = c.Height;
                using (MainWindow w = Gui.Open(true, null, new Size(560, 860)))
                {
                    List<CardBase> cards = Gui.Cards(w);
                    // At 560 px wide, the four StatCards wrap onto two rows.
                    Assert.Equal(2, cards.OfType<StatCard>().Select(c => c.Top).Distinct().Count());
                    // Stacked rows, the ring over the details, the two band panels one under another.
                    foreach (Type t in new[] { typeof(NetworksCard), typeof(ConnectionCard), typeof(ChannelGraphCard) })
                        Assert.True(cards.Single(c => c.GetType() == t).Height > wide[t], t.Name);
                    // No card may run past the right edge of the client area.
                    Assert.All(cards, c => Assert.True(c.Right <= w.ClientSize.Width));
                }
            });
        }

        [Fact]
        public void AScanThatThrowsIsLoggedAndShown()
        {
            // Without the stand-in beside the exe the scan throws DllNotFoundException; the
            // failure card is the content, so the screenshot is taken and the program ends.
            string dir = CopyOfTheProgram(false);
            // Exit code 0 even though the scan failed, because the failure card counts as content
            // for the screenshot.
            Assert.Equal(0, RunExe(dir, "--screenshot shot.png"));
            Assert.True(File.Exists(Path.Combine(dir, "shot.png")));
            // XDG_DATA_HOME set in RunExe places the log at LanmeLio/wifi/error.log inside the
            // copied folder.
            Assert.Contains("DllNotFoundException", File.ReadAllText(Path.Combine(dir, "LanmeLio", "wifi", "error.log")));
            Directory.Delete(dir, true);
        }
    }
}
