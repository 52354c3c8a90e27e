/*
 * Reads Wi-Fi state through the Native Wi-Fi API into plain objects. Read opens a client handle,
 * and ReadInto picks an interface, checks the radio, optionally scans and waits for the result. It
 * then reads the BSS list and fills in authentication, the connection and the adapter. The first
 * failure sets Snapshot.State and stops the chain, and only a full pass sets Ok. Poll opens its
 * own handle for a quick connection sample of one interface. Native buffers are read at fixed byte
 * offsets and freed in finally blocks, as are handles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace LanmeLio.WifiAnalyzer
{
    // Reads the radio, nearby networks, the connection and the adapter through Native Wi-Fi.
    internal static class WlanReader
    {
        const uint ClientVersion = 2;               // Vista and later API
        const int BssTypeAny = 3;                   // dot11_BSS_type_any
        const int StateConnected = 1;               // wlan_interface_state_connected
        const int RadioStateOff = 2;                // dot11_radio_state_off
        const int MaxPhys = 64;                     // WLAN_MAX_PHY_INDEX
        const int ScanWaitMs = 4000;                // scans usually finish in 2 to 4 s

        const string ConsentKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";

        public static Snapshot Read(bool scan)
        {
            Snapshot s = new Snapshot();
            uint version;
            IntPtr h;
            int err = WlanApi.WlanOpenHandle(ClientVersion, IntPtr.Zero, out version, out h);
            // A stopped or absent WLAN service is reported as NoService rather than as a failure
            // with an error text.
            if (err == WlanApi.ERROR_SERVICE_NOT_ACTIVE || err == WlanApi.ERROR_SERVICE_DOES_NOT_EXIST)
            {
                s.State = WifiState.NoService;
                return s;
            }
            if (err != WlanApi.ERROR_SUCCESS)
            {
                Fail(s, err);
                return s;
            }
            try
            {
                // The handle is closed in finally, so it is released even if parsing throws.
                ReadInto(s, h, scan);
            }
            finally
            {
                WlanApi.WlanCloseHandle(h, IntPtr.Zero);
            }
            return s;
        }

        public static LiveSample Poll(Guid guid)
        {
            LiveSample x = new LiveSample();
            uint version;
            IntPtr h;
            // Without a handle there is nothing to sample; the caller rescans on Connected false.
            if (WlanApi.WlanOpenHandle(ClientVersion, IntPtr.Zero, out version, out h) != WlanApi.ERROR_SUCCESS) return x;
            try
            {
                int err;
                ConnectionInfo c = ReadConnection(h, guid, out err);
                // Access denied is reported apart from a lost connection, so the caller can tell
                // the two apart.
                if (err == WlanApi.ERROR_ACCESS_DENIED)
                {
                    x.Denied = true;
                    return x;
                }
                if (c == null) return x;
                x.Connected = true;
                x.Ssid = c.Ssid;
                x.Bssid = c.Bssid;
                x.Rssi = c.Rssi;
                x.Quality = c.Quality;
                x.RxMbps = c.RxMbps;
                x.TxMbps = c.TxMbps;
            }
            finally
            {
                WlanApi.WlanCloseHandle(h, IntPtr.Zero);
            }
            return x;
        }

        static void ReadInto(Snapshot s, IntPtr h, bool scan)
        {
            List<WlanIface> ifaces;
            int err = EnumInterfaces(h, out ifaces);
            if (err != WlanApi.ERROR_SUCCESS)
            {
                Fail(s, err);
                return;
            }
            if (ifaces.Count == 0)
            {
                s.State = WifiState.NoAdapter;
                return;
            }
            // Prefers the first connected interface; when none is connected, the first listed one
            // is used.
            WlanIface iface = ifaces.FirstOrDefault(delegate(WlanIface i) { return i.State == StateConnected; }) ?? ifaces[0];
            Guid g = iface.Guid;
            s.InterfaceGuid = g;

            bool hardwareOff;
            // Checked before scanning, so a radio that is off is reported as RadioOff without a
            // scan attempt.
            if (RadioOff(h, g, out hardwareOff))
            {
                s.State = WifiState.RadioOff;
                s.HardwareOff = hardwareOff;
                return;
            }

            // A scan that fails for any other reason is ignored, and the cached BSS list is still
            // read.
            if (scan && Scan(h, g, s) == WlanApi.ERROR_NDIS_DOT11_POWER_STATE_INVALID)
            {
                s.State = WifiState.RadioOff;
                return;
            }

            err = ReadBssList(h, g, s.Networks);
            if (err == WlanApi.ERROR_ACCESS_DENIED)
            {
                // Windows 11 hides nearby networks from apps without location access.
                s.State = WifiState.LocationDenied;
                AddLocationHints(s.LocationHints);
                return;
            }
            if (err == WlanApi.ERROR_NDIS_DOT11_POWER_STATE_INVALID)
            {
                s.State = WifiState.RadioOff;
                return;
            }
            if (err != WlanApi.ERROR_SUCCESS)
            {
                Fail(s, err);
                return;
            }

            // ApplyAvailableAuth needs the filled list. ReadConnectionFull runs after it, so for
            // the connected entry its ApplyAuth call comes last.
            ApplyAvailableAuth(h, g, s.Networks);
            s.Connection = ReadConnectionFull(h, g, s.Networks);
            s.Adapter = ReadAdapter(h, g, iface, s.Networks);
            // Ok is set only here, after every step; each early return leaves the state that its
            // step set.
            s.State = WifiState.Ok;
        }

        static void Fail(Snapshot s, int err)
        {
            s.State = WifiState.Failed;
            // Win32Exception turns the code into the system's message text for it.
            s.ErrorText = new Win32Exception(err).Message;
        }

        static IntPtr At(IntPtr p, int offset)
        {
            // Uses 64-bit arithmetic, so offsets work in both 32- and 64-bit processes.
            return new IntPtr(p.ToInt64() + offset);
        }

        static byte[] Bytes(IntPtr p, int offset, int count)
        {
            byte[] b = new byte[count];
            // A zero count returns an empty array without touching native memory.
            if (count > 0) Marshal.Copy(At(p, offset), b, 0, count);
            return b;
        }

        // DOT11_SSID: a length, then up to 32 bytes.
        static string Ssid(IntPtr p, int offset)
        {
            // The length is clamped to 0..32, so a corrupt length can never read past the 32-byte
            // field.
            int len = Math.Max(0, Math.Min(32, Marshal.ReadInt32(p, offset)));
            return WifiMath.DecodeSsid(Bytes(p, offset + 4, len));
        }

        static int EnumInterfaces(IntPtr h, out List<WlanIface> ifaces)
        {
            ifaces = new List<WlanIface>();
            IntPtr list;
            int err = WlanApi.WlanEnumInterfaces(h, IntPtr.Zero, out list);
            try
            {
                if (err != WlanApi.ERROR_SUCCESS) return err;
                // The list holds a count at offset 0 and entries from offset 8, each
                // INTERFACE_INFO_SIZE bytes long.
                int count = Marshal.ReadInt32(list, 0);
                for (int i = 0; i < count; i++)
                {
                    IntPtr e = At(list, 8 + i * WlanApi.INTERFACE_INFO_SIZE);
                    // The description is a fixed WCHAR[256]; cut at the terminating NUL.
                    string desc = Marshal.PtrToStringUni(At(e, 16), 256);
                    int nul = desc.IndexOf('\0');
                    if (nul >= 0) desc = desc.Substring(0, nul);
                    WlanIface w = new WlanIface();
                    w.Guid = new Guid(Bytes(e, 0, 16));
                    w.Description = desc;
                    // The state follows the 16-byte GUID and the 256-character description of 512
                    // bytes: 16 + 512 = 528.
                    w.State = Marshal.ReadInt32(e, 528);
                    ifaces.Add(w);
                }
                return err;
            }
            finally
            {
                // Freed on every path, including the early return on error.
                WlanApi.Free(list);
            }
        }

        static int Query(IntPtr h, Guid g, int opcode, out IntPtr data, out uint size)
        {
            int valueType;
            // The value type is discarded; callers check size before reading.
            return WlanApi.WlanQueryInterface(h, ref g, opcode, IntPtr.Zero, out size, out data, out valueType);
        }

        // True when every PHY is off, in software or hardware; an unreadable state counts as on.
        static bool RadioOff(IntPtr h, Guid g, out bool hardwareOff)
        {
            hardwareOff = false;
            IntPtr data;
            uint size;
            int err = Query(h, g, WlanApi.OPCODE_RADIO_STATE, out data, out size);
            try
            {
                // Any failure to read the state counts as radio on, so the caller goes on to scan.
                if (err != WlanApi.ERROR_SUCCESS || data == IntPtr.Zero || size < 4) return false;
                int n = Math.Min(MaxPhys, Marshal.ReadInt32(data, 0));
                // The buffer must hold a count plus n 12-byte entries, and n is also capped at
                // MaxPhys.
                if (n <= 0 || size < 4 + 12 * n) return false;
                bool allOff = true, anyHardwareOff = false;
                for (int i = 0; i < n; i++)
                {
                    // Within each 12-byte entry, the second and third ints are the software and
                    // the hardware state.
                    bool sw = Marshal.ReadInt32(data, 4 + i * 12 + 4) == RadioStateOff;
                    bool hw = Marshal.ReadInt32(data, 4 + i * 12 + 8) == RadioStateOff;
                    if (hw) anyHardwareOff = true;
                    if (!sw && !hw) allOff = false;
                }
                // hardwareOff needs every PHY off and at least one off in hardware. Example: one
                // PHY off in software and one in hardware gives true for both.
                hardwareOff = allOff && anyHardwareOff;
                return allOff;
            }
            finally
            {
                WlanApi.Free(data);
            }
        }

        // Starts a scan and waits for the ACM to report it done; returns WlanScan's error code.
        static int Scan(IntPtr h, Guid g, Snapshot s)
        {
            object gate = new object();
            int result = 0;
            // Runs on a native thread; it must never throw.
            WlanApi.NotificationCallback callback = delegate(IntPtr data, IntPtr context)
            {
                // The first int is the notification source and the second its code; other sources
                // and codes are ignored.
                if (data == IntPtr.Zero) return;
                uint source = (uint)Marshal.ReadInt32(data, 0);
                int code = Marshal.ReadInt32(data, 4);
                if (source != WlanApi.NOTIFICATION_SOURCE_ACM) return;
                if (code != WlanApi.ACM_SCAN_COMPLETE && code != WlanApi.ACM_SCAN_FAIL) return;
                lock (gate)
                {
                    // Only the first completion or failure is kept.
                    if (result == 0) result = code;
                    Monitor.PulseAll(gate);
                }
            };
            uint previous;
            // Registered before WlanScan is called, so a completion that arrives quickly cannot be
            // missed.
            bool registered = WlanApi.WlanRegisterNotification(h, WlanApi.NOTIFICATION_SOURCE_ACM, false, callback, IntPtr.Zero, IntPtr.Zero, out previous) == WlanApi.ERROR_SUCCESS;
            try
            {
                int err = WlanApi.WlanScan(h, ref g, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                // Without a registration there is no way to know when it ends; the cached list is read.
                if (err != WlanApi.ERROR_SUCCESS || !registered) return err;
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(ScanWaitMs);
                lock (gate)
                {
                    // Loops because Wait can return early, recomputing the time left on each pass.
                    // A result set before this lock is taken skips the wait entirely.
                    while (result == 0)
                    {
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) break;
                        Monitor.Wait(gate, left);
                    }
                    // Stays false when the wait timed out or the ACM reported a failure; the list
                    // is read either way.
                    s.ScanCompleted = result == WlanApi.ACM_SCAN_COMPLETE;
                }
                return err;
            }
            finally
            {
                // Unregisters by passing the none source. KeepAlive keeps the delegate reachable
                // until after that, so native code never calls a collected delegate.
                if (registered) WlanApi.WlanRegisterNotification(h, WlanApi.NOTIFICATION_SOURCE_NONE, false, null, IntPtr.Zero, IntPtr.Zero, out previous);
                GC.KeepAlive(callback);
            }
        }

        static int ReadBssList(IntPtr h, Guid g, List<Bss> nets)
        {
            IntPtr list;
            int err = WlanApi.WlanGetNetworkBssList(h, ref g, IntPtr.Zero, BssTypeAny, false, IntPtr.Zero, out list);
            try
            {
                if (err != WlanApi.ERROR_SUCCESS) return err;
                // The first field, read unsigned, is used as the byte size of the whole buffer and
                // bounds the IE check below; the entry count follows at offset 4.
                long total = (uint)Marshal.ReadInt32(list, 0);
                int count = Marshal.ReadInt32(list, 4);
                for (int i = 0; i < count; i++)
                {
                    int start = 8 + i * WlanApi.BSS_ENTRY_SIZE;
                    IntPtr e = At(list, start);
                    // The frequency field is divided by 1000 into MHz; entries that FromFrequency
                    // can't place on a band and channel are skipped.
                    int mhz = Marshal.ReadInt32(e, 92) / 1000;
                    Band band;
                    int channel;
                    if (!WifiMath.FromFrequency(mhz, out band, out channel)) continue;

                    Bss b = new Bss();
                    b.Ssid = Ssid(e, 0);
                    b.Bssid = Bytes(e, 40, 6);
                    b.Rssi = Marshal.ReadInt32(e, 56);
                    b.LinkQuality = Marshal.ReadInt32(e, 60);
                    b.FreqMHz = mhz;
                    b.Band = band;
                    b.Channel = channel;
                    b.CenterMHz = mhz;
                    // Masked with 0xffff so the 16-bit fields read as unsigned.
                    b.BeaconTu = Marshal.ReadInt16(e, 66) & 0xffff;
                    int phyType = Marshal.ReadInt32(e, 52);
                    int capability = Marshal.ReadInt16(e, 88) & 0xffff;

                    // IEs sit at an offset from the entry's start; one past the buffer is dropped.
                    long ieOffset = (uint)Marshal.ReadInt32(e, 352);
                    long ieSize = (uint)Marshal.ReadInt32(e, 356);
                    byte[] ie = null;
                    // The sum is in long, so large offsets can't overflow; an IE block reaching
                    // past total is passed on as null.
                    if (ieOffset > 0 && ieSize > 0 && start + ieOffset + ieSize <= total)
                        ie = Bytes(e, (int)ieOffset, (int)ieSize);
                    IeParser.Apply(b, ie, phyType, capability);
                    nets.Add(b);
                }
                return err;
            }
            finally
            {
                WlanApi.Free(list);
            }
        }

        // Entries heard without elements only know "secured"; the network list has the real auth.
        static void ApplyAvailableAuth(IntPtr h, Guid g, List<Bss> nets)
        {
            // Skips the native call when no visible entry lacks elements.
            if (!nets.Any(delegate(Bss n) { return n.NoElements && !n.Hidden; })) return;
            IntPtr list;
            int err = WlanApi.WlanGetAvailableNetworkList(h, ref g, 0, IntPtr.Zero, out list);
            // The first entry of an SSID wins; later ones repeat it for each profile.
            Dictionary<string, Tuple<int, int, bool>> bySsid = new Dictionary<string, Tuple<int, int, bool>>();
            try
            {
                if (err != WlanApi.ERROR_SUCCESS) return;
                int count = Marshal.ReadInt32(list, 0);
                for (int i = 0; i < count; i++)
                {
                    IntPtr e = At(list, 8 + i * WlanApi.AVAILABLE_NETWORK_SIZE);
                    string ssid = Ssid(e, 512);
                    // Empty SSIDs are skipped, and keys compare case-sensitively.
                    if (ssid.Length == 0 || bySsid.ContainsKey(ssid)) continue;
                    // The three ints go to ApplyAuth in the roles ReadConnectionFull passes as
                    // Auth, Cipher and SecurityEnabled.
                    bySsid[ssid] = Tuple.Create(Marshal.ReadInt32(e, 612), Marshal.ReadInt32(e, 616), Marshal.ReadInt32(e, 608) != 0);
                }
            }
            finally
            {
                WlanApi.Free(list);
            }
            foreach (Bss b in nets)
            {
                Tuple<int, int, bool> a;
                // Hidden entries and entries with elements keep what IeParser found.
                if (b.NoElements && !b.Hidden && bySsid.TryGetValue(b.Ssid, out a)) IeParser.ApplyAuth(b, a.Item1, a.Item2, a.Item3);
            }
        }

        // The connection's attributes and signal, or null when not connected.
        static ConnectionInfo ReadConnection(IntPtr h, Guid g, out int err)
        {
            IntPtr data;
            uint size;
            ConnectionInfo c = new ConnectionInfo();
            err = Query(h, g, WlanApi.OPCODE_CURRENT_CONNECTION, out data, out size);
            try
            {
                // The size check comes before any fixed-offset read. A failed query or a
                // non-connected state returns null, with err left as the query's code.
                if (err != WlanApi.ERROR_SUCCESS || data == IntPtr.Zero || size < WlanApi.CONNECTION_ATTRIBUTES_SIZE) return null;
                if (Marshal.ReadInt32(data, 0) != StateConnected) return null;
                c.Ssid = Ssid(data, 520);
                c.Bssid = Bytes(data, 560, 6);
                c.PhyType = Marshal.ReadInt32(data, 568);
                c.Quality = Marshal.ReadInt32(data, 576);
                // Rates are read unsigned and divided by 1000; for example, 866700 becomes 866.7
                // Mbps.
                c.RxMbps = (uint)Marshal.ReadInt32(data, 580) / 1000.0;
                c.TxMbps = (uint)Marshal.ReadInt32(data, 584) / 1000.0;
                c.SecurityEnabled = Marshal.ReadInt32(data, 588) != 0;
                c.Auth = Marshal.ReadInt32(data, 596);
                c.Cipher = Marshal.ReadInt32(data, 600);
            }
            finally
            {
                WlanApi.Free(data);
                data = IntPtr.Zero; // a failed query below may leave it as it was
            }

            // Older drivers lack the RSSI opcode; the quality percentage is the fallback.
            c.Rssi = WifiMath.RssiFromQuality(c.Quality);
            int rssiErr = Query(h, g, WlanApi.OPCODE_RSSI, out data, out size);
            try
            {
                // Replaces the fallback only when the RSSI opcode returns at least 4 bytes.
                if (rssiErr == WlanApi.ERROR_SUCCESS && data != IntPtr.Zero && size >= 4) c.Rssi = Marshal.ReadInt32(data, 0);
            }
            finally
            {
                WlanApi.Free(data);
            }
            return c;
        }

        // The connection tied to its scanned entry, with channel, band and own networks.
        static ConnectionInfo ReadConnectionFull(IntPtr h, Guid g, List<Bss> nets)
        {
            int err;
            ConnectionInfo c = ReadConnection(h, g, out err);
            // When not connected, nothing is marked connected or own.
            if (c == null) return null;

            // Matched by exact BSSID bytes; null when the connected access point was not in the
            // scan.
            c.Bss = nets.FirstOrDefault(delegate(Bss n) { return WifiMath.SameBytes(n.Bssid, c.Bssid); });
            IntPtr data;
            uint size;
            int channel = 0;
            err = Query(h, g, WlanApi.OPCODE_CHANNEL_NUMBER, out data, out size);
            try
            {
                if (err == WlanApi.ERROR_SUCCESS && data != IntPtr.Zero && size >= 4) channel = Marshal.ReadInt32(data, 0);
            }
            finally
            {
                WlanApi.Free(data);
            }
            // The channel opcode's value wins. A zero or failed read falls back to the scanned
            // entry's channel, and the channel stays 0 when neither is known.
            if (channel <= 0 && c.Bss != null) channel = c.Bss.Channel;
            // Without a scanned entry, channels 1 to 14 are taken as 2.4 GHz and anything else,
            // including 0, as 5 GHz.
            c.Channel = channel;
            // A channel number alone can't tell 6 GHz from the others, so the scanned entry's band wins.
            if (c.Bss != null) c.Band = c.Bss.Band;
            else c.Band = (channel >= 1 && channel <= 14) ? Band.G24 : Band.G5;

            if (c.Bss != null)
            {
                c.Bss.IsConnected = true;
                if (c.Bss.NoElements) IeParser.ApplyAuth(c.Bss, c.Auth, c.Cipher, c.SecurityEnabled);
            }
            // Marks every entry that WifiMath.SameDevice matches to the connected BSSID, the
            // connected one included.
            foreach (Bss n in nets)
                if (WifiMath.SameDevice(n.Bssid, c.Bssid)) n.IsOwn = true;
            return c;
        }

        static AdapterInfo ReadAdapter(IntPtr h, Guid g, WlanIface iface, List<Bss> nets)
        {
            AdapterInfo a = new AdapterInfo();
            a.Description = iface.Description;
            IntPtr cap;
            int err = WlanApi.WlanGetInterfaceCapability(h, ref g, IntPtr.Zero, out cap);
            try
            {
                if (err == WlanApi.ERROR_SUCCESS && cap != IntPtr.Zero)
                {
                    // The PHY count at offset 16 is clamped to 0..MaxPhys, and the PHY types
                    // follow as ints from offset 20.
                    int n = Math.Max(0, Math.Min(MaxPhys, Marshal.ReadInt32(cap, 16)));
                    for (int i = 0; i < n; i++)
                    {
                        int phy = Marshal.ReadInt32(cap, 20 + i * 4);
                        // Each PHY is rated as if on 5 GHz, and MaxGen keeps the highest.
                        a.MaxGen = Math.Max(a.MaxGen, WifiMath.GenFromPhy(phy, Band.G5));
                        // ofdm (802.11a) and vht (802.11ac) exist only on 5 GHz
                        if (phy == 4 || phy == 8) a.Supports5 = true;
                    }
                    a.Known = true;
                }
            }
            finally
            {
                WlanApi.Free(cap);
            }
            if (!a.Known) return null;              // unreadable capabilities: the window's "no adapter info"
            // No PHY type names 6 GHz; Wi-Fi 7 requires it, and hearing a 6 GHz network proves it.
            a.Supports6 = a.MaxGen >= 7 || nets.Any(delegate(Bss n) { return n.Band == Band.G6; });
            return a;
        }

        // One sentence per location switch that Windows' consent store shows as denied.
        static void AddLocationHints(List<string> hints)
        {
            // The machine-wide switch is checked first, then the per-user and the desktop-app
            // switches; each denied one adds its sentence in that order.
            if (Denied(RegistryHive.LocalMachine, ConsentKey))
                hints.Add("“Location services” is turned off for this PC.");
            if (Denied(RegistryHive.CurrentUser, ConsentKey))
                hints.Add("“Let apps access your location” is turned off for your account.");
            if (Denied(RegistryHive.CurrentUser, ConsentKey + @"\NonPackaged"))
                hints.Add("“Let desktop apps access your location” is turned off.");
        }

        static bool Denied(RegistryHive hive, string path)
        {
            // Registry errors count as not denied, so a hint appears only for a switch that could
            // actually be read.
            try
            {
                // The 64-bit view, so a 32-bit process reads the same keys Settings writes.
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    // Only a string Value equal to Deny, in any case, counts; a missing key or any
                    // other value counts as allowed.
                    object v = (key != null) ? key.GetValue("Value") : null;
                    return string.Equals(v as string, "Deny", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }
    }
}
