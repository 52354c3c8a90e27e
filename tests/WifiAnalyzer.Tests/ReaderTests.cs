/*
 * Drives WlanReader and MainWindow against scenario text: each test builds the adapter,
 * connection, bss, ie, error, radio or scan lines it needs and opens a Scenario in a using block
 * around the calls that should see it. It then checks the Snapshot from Read, the LiveSample from
 * Poll, or the window's subtitle and cards. Scenario.Write swaps the text partway through a test,
 * so later reads see the new state. Window tests run inside Gui.Run and wait with Gui.Until,
 * because polling and rescans happen on the window's own timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.WifiAnalyzer.Tests
{
    // WlanReader on the wlanapi stand-in, and what the window makes of it.
    public class ReaderTests
    {
        /// <summary>
        /// The interface GUID that Read is expected to report, although neither the Lab text nor
        /// the lines added in these tests names an interface.
        /// </summary>
        private const string Guid6 = "{6b2d5f0e-8c41-4a7d-9e35-1f0a2c7b4d93}";

        /// <summary>
        /// Runs once before any test in the class uses the program; WindowTests makes the same call
        /// with the same three values.
        /// </summary>
        static ReaderTests() { AppInfo.Init("LanmeLio WiFi Analyzer", "wifi", "1.0"); }

        /// <summary>
        /// Single throws when the SSID is missing or appears twice, so every lookup also checks
        /// that exactly one network carries that name.
        /// </summary>
        private static Bss Named(Snapshot s, string ssid) { return s.Networks.Single(n => n.Ssid == ssid); }

        [Fact]
        public void ReadTurnsTheScanIntoASnapshot()
        {
            // A network without elements takes its security from the available-network list;
            // an ie line may spell its bytes one word each, however many.
            using (new Scenario(WindowTests.Lab + "bss ssid=\"Bare\" bssid=0e:00:00:00:00:09 freq=2462 phy=7 rssi=-80 auth=9 cipher=4\n" +
                "bss ssid=\"Spaced\" bssid=0e:00:00:00:00:0a freq=2412\nie dd 3e" + string.Concat(Enumerable.Repeat(" 00", 62)) + "\n"))
            {
                // Passing true asks for a scan before the list is read;
                // AFailedScanStillReadsTheList shows that the scan's outcome ends up in
                // ScanCompleted.
                Snapshot s = WlanReader.Read(true);
                Assert.Equal(WifiState.Ok, s.State);
                Assert.True(s.ScanCompleted);
                Assert.Equal(new Guid(Guid6), s.InterfaceGuid);
                // Three networks come from Lab and two from the lines added in this test.
                Assert.Equal(5, s.Networks.Count);
                // The 62 repeated words make up the body of a single element, so Spaced counts as
                // having elements even though its ie bytes are separated by spaces.
                Assert.False(Named(s, "Spaced").NoElements);

                // Lab-2G counts as own without being connected because its BSSID differs from
                // Lab-5G's only in the last byte, which SameDevice ignores; Other's first byte
                // differs, so it is not own.
                Bss lab5 = Named(s, "Lab-5G"), lab2 = Named(s, "Lab-2G"), other = Named(s, "Other"), bare = Named(s, "Bare");
                Assert.Equal(new object[] { Band.G5, 36, 5180, "WPA2", true, true }, new object[] { lab5.Band, lab5.Channel, lab5.FreqMHz, lab5.Security, lab5.IsConnected, lab5.IsOwn });
                Assert.Equal(new object[] { Band.G24, 6, true, false }, new object[] { lab2.Band, lab2.Channel, lab2.IsOwn, lab2.IsConnected });
                Assert.Equal(new object[] { "Open", false }, new object[] { other.Security, other.IsOwn });
                // Bare has no ie data, so its security comes from the auth and cipher values on
                // its own line, and its channel comes from freq 2462, which is 2.4 GHz channel 11.
                Assert.Equal(new object[] { "WPA3", true, 11 }, new object[] { bare.Security, bare.NoElements, bare.Channel });
                // The scenario gives no beacon interval, and 100 is the value expected for Lab-5G.
                Assert.Equal(100, lab5.BeaconTu);

                ConnectionInfo c = s.Connection;
                // Assert.Same requires the connection to point at the very Bss object held in
                // Networks.
                Assert.Same(lab5, c.Bss);
                // Rssi and Channel match the connection line's rssi and channel fields, and Auth
                // and Cipher keep the raw numbers written there.
                Assert.Equal(new object[] { "Lab-5G", -55, 300.0, 200.0, 36, Band.G5, 7, 4, true }, new object[] { c.Ssid, c.Rssi, c.RxMbps, c.TxMbps, c.Channel, c.Band, c.Auth, c.Cipher, c.SecurityEnabled });
                // MaxGen 6 matches the highest entry in the phys list, 10, which is the PHY that
                // GenerationRules also reads as Wi-Fi 6.
                Assert.Equal(new object[] { "Test adapter", 6, true, false, true }, new object[] { s.Adapter.Description, s.Adapter.MaxGen, s.Adapter.Supports5, s.Adapter.Supports6, s.Adapter.Known });
            }
        }

        [Fact]
        public void AdapterAndConnectionFallbacks()
        {
            // A 6 GHz network heard means the adapter receives 6 GHz; without the RSSI and
            // channel queries the connection takes them from its quality and its network;
            // without the capability query there is no adapter info at all.
            string text = "adapter name=\"Old\" phys=5,6,7\n" +
                "connection bssid=02:00:00:00:00:05 ssid=\"Six\" rx=100 tx=100 phy=10 auth=9 cipher=4 security=on quality=70\n" +
                "bss ssid=\"Six\" bssid=02:00:00:00:00:05 freq=5975 phy=10 rssi=-50\n" +
                "error WlanQueryInterface:0x10000102 5023\nerror WlanQueryInterface:8 5023\n";
            // The scenario is kept in a variable so that Write can replace its text halfway
            // through the test.
            using (Scenario scenario = new Scenario(text))
            {
                // No scan is requested here, so the lists are read as the scenario gives them.
                Snapshot s = WlanReader.Read(false);
                // The phys list stops at 7, so MaxGen is 4 and no 5 GHz support is reported;
                // Supports6 is true only because Six is heard on 5975 MHz.
                Assert.Equal(new object[] { 4, false, true }, new object[] { s.Adapter.MaxGen, s.Adapter.Supports5, s.Adapter.Supports6 });
                // The RSSI query fails, so −65 comes from quality=70; the channel query fails too,
                // so channel 5 comes from the matching bss line, because 5975 = 5950 + 5 × 5.
                Assert.Equal(new object[] { -65, 5, Band.G6 }, new object[] { s.Connection.Rssi, s.Connection.Channel, s.Connection.Band });

                // The same text plus a failing capability query: the snapshot stays Ok, Adapter
                // becomes null, and the connection fallbacks still give −65.
                scenario.Write(text + "error WlanGetInterfaceCapability 5\n");
                s = WlanReader.Read(false);
                Assert.Equal(new object[] { WifiState.Ok, null, -65 }, new object[] { s.State, s.Adapter, s.Connection.Rssi });
            }
        }

        [Fact]
        public void PollFollowsTheConnection()
        {
            using (var sc = new Scenario(WindowTests.Lab))
            {
                // Poll needs the interface GUID, which is taken here from a full Read.
                Guid g = WlanReader.Read(false).InterfaceGuid;
                LiveSample x = WlanReader.Poll(g);
                // WifiMath.Mac formats the raw BSSID bytes so they can be compared with the
                // scenario's text form.
                Assert.Equal(new object[] { true, false, "Lab-5G", "02:00:00:00:00:01", -55, 300.0 }, new object[] { x.Connected, x.Denied, x.Ssid, WifiMath.Mac(x.Bssid), x.Rssi, x.RxMbps });
                // Only the connection line contains "rssi=-55 channel", so this replace changes
                // the connected RSSI and leaves the bss lines alone.
                sc.Write(WindowTests.Lab.Replace("rssi=-55 channel", "rssi=-71 channel"));
                Assert.Equal(-71, WlanReader.Poll(g).Rssi);
                // Puts "none" on the connection line and moves the old fields to a following line
                // that starts with #, so no connection is reported.
                sc.Write(WindowTests.Lab.Replace("connection bssid", "connection none\n#"));
                Assert.False(WlanReader.Poll(g).Connected);
                // With the interface query failing, Poll is expected to report Denied rather than
                // an ordinary disconnected sample.
                sc.Write(WindowTests.Lab + "error WlanQueryInterface 5\n");
                Assert.True(WlanReader.Poll(g).Denied);
            }
        }

        [Fact]
        public void LiveChartPollsAndARoamRescans()
        {
            // The Scenario wraps the whole Gui.Run, so every read the window makes during the run
            // sees the Lab text.
            using (var sc = new Scenario(WindowTests.Lab))
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(false, null))
                {
                    // The window's private history field, read through Gui.Field; it starts with
                    // the single −55 reading from opening.
                    var history = Gui.Field<List<double>>(w, "history");
                    Assert.Equal(new[] { -55.0 }, history);
                    sc.Write(WindowTests.Lab.Replace("rssi=-55 channel", "rssi=-72 channel"));
                    // The window's own polling has to pick up the new RSSI; up to 5 s is allowed
                    // for at least one more sample.
                    Assert.True(Gui.Until(() => history.Count >= 2, 5000));
                    Assert.Equal(-72, history.Last());
                    // Connected to the router's other radio now: the window scans again.
                    sc.Write(WindowTests.Lab.Replace("bssid=02:00:00:00:00:01 ssid=\"Lab-5G\"", "bssid=02:00:00:00:00:02 ssid=\"Lab-2G\"").Replace("channel=36", "channel=6"));
                    // The subtitle changes only after the rescan that follows the roam; 6 s covers
                    // the next poll plus that scan, and the current subtitle is shown if the check
                    // fails.
                    Assert.True(Gui.Until(() => Gui.Subtitle(w).StartsWith("Lab-2G", StringComparison.Ordinal), 6000), Gui.Subtitle(w));
                    Assert.Equal("Lab-2G · 2.4 GHz channel 6 · 3 networks nearby", Gui.Subtitle(w));
                }
            });
        }

        [Fact]
        public void NotConnectedShowsTheNoticeAndNoChart()
        {
            using (new Scenario(WindowTests.Lab.Replace("connection bssid", "connection none\n#")))
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(false, null))
                {
                    // Even without a connection, the subtitle still counts the three scanned
                    // networks.
                    Assert.Equal("Not connected · 3 networks nearby", Gui.Subtitle(w));
                    List<CardBase> cards = Gui.Cards(w);
                    // The notice card comes first, and no chart card is built when there is no
                    // connection.
                    Assert.IsType<NoticeCard>(cards[0]);
                    Assert.Empty(cards.OfType<ChartCard>());
                    // Only the lookup matters here: the notice is expected to offer a Wi-Fi
                    // settings button.
                    Gui.Button(cards[0], "Wi-Fi settings");
                }
            });
        }

        [Fact]
        public void RefreshScansTheScenarioAgain()
        {
            using (var sc = new Scenario(WindowTests.Lab))
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(false, null))
                {
                    // The fourth network is written before Refresh is clicked, so the count can
                    // reach 4 only through a new scan.
                    sc.Write(WindowTests.Lab + "bss ssid=\"New\" bssid=0c:00:00:00:00:03 freq=5745 phy=8 rssi=-80\n");
                    Gui.Click(Gui.Button(w.Header, "Refresh"));
                    Assert.True(Gui.Until(() => Gui.Subtitle(w).EndsWith("4 networks nearby", StringComparison.Ordinal)), Gui.Subtitle(w));
                    // The snapshot field holds four networks as well, not just the subtitle text.
                    Assert.Equal(4, Gui.Field<Snapshot>(w, "snap").Networks.Count);
                }
            });
        }

        /// <summary>
        /// Each row appends one error or radio line to Lab, so the failure comes from that line
        /// alone; the test then checks the heading of the single MessageCard and a fragment of its
        /// text.
        /// </summary>
        [Theory]
        [InlineData("adapter none\n", "No Wi-Fi adapter found", "Device Manager.")]
        [InlineData("error WlanOpenHandle 1062\n", "No Wi-Fi adapter found", "WLAN AutoConfig")]
        [InlineData("radio software=off\n", "Wi-Fi is turned off", "Turn on Wi-Fi from the network icon")]
        [InlineData("radio hardware=off\n", "Wi-Fi is turned off", "hardware switch")]
        [InlineData("error WlanScan 0x80342002\n", "Wi-Fi is turned off", "Turn on Wi-Fi")]
        [InlineData("error WlanGetNetworkBssList 5\n", "Allow location access to scan Wi-Fi", "location data")]
        [InlineData("error WlanOpenHandle 87\n", "Could not read Wi-Fi information", "parameter")]
        public void ScenarioErrorsShowTheirStateCard(string error, string title, string textPart)
        {
            using (new Scenario(WindowTests.Lab + error))
            Gui.Run(delegate
            {
                using (MainWindow w = Gui.Open(false, null))
                {
                    MessageCard card = Gui.Cards(w).OfType<MessageCard>().Single();
                    Assert.Equal(title, Gui.Field<string>(card, "heading"));
                    Assert.Contains(textPart, Gui.Field<string>(card, "text"), StringComparison.OrdinalIgnoreCase);
                }
            });
        }

        [Fact]
        public void AFailedScanStillReadsTheList()
        {
            // Lab plus "scan fail": the scan request fails, yet the three networks from Lab are
            // still listed and the state stays Ok.
            using (new Scenario(WindowTests.Lab + "scan fail\n"))
            {
                Snapshot s = WlanReader.Read(true);
                Assert.Equal(WifiState.Ok, s.State);
                Assert.False(s.ScanCompleted);
                Assert.Equal(3, s.Networks.Count);
            }
        }
    }
}
