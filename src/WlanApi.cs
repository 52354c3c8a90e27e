/*
 * Declares the Native Wi-Fi functions called through P/Invoke, along with the Win32 error codes,
 * notification sources and codes, and query opcodes used with them. Each function returns a Win32
 * error code, which is ERROR_SUCCESS on success. A client handle comes from WlanOpenHandle and is
 * released with WlanCloseHandle. Buffers that the API returns through out pointers are released
 * with Free. WlanIface holds one interface's GUID, description and raw state value.
 */
using System;
using System.Runtime.InteropServices;

namespace LanmeLio.WifiAnalyzer
{
    // Native Wi-Fi (wlanapi.h) entry points and the fixed sizes of the structures read from them.
    internal static class WlanApi
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        public const int ERROR_SERVICE_NOT_ACTIVE = 1062;
        /// <summary>
        /// The value is larger than int.MaxValue, so unchecked reinterprets its bits as a negative
        /// int that can be compared with the int results.
        /// </summary>
        public const int ERROR_NDIS_DOT11_POWER_STATE_INVALID = unchecked((int)0x80342002);

        public const uint NOTIFICATION_SOURCE_NONE = 0x00000000;
        public const uint NOTIFICATION_SOURCE_ACM = 0x00000008;
        /// <summary>
        /// These are codes reported under the ACM notification source once a requested scan
        /// finishes or fails.
        /// </summary>
        public const int ACM_SCAN_COMPLETE = 7;
        public const int ACM_SCAN_FAIL = 8;

        /// <summary>
        /// These opcodes are passed to WlanQueryInterface to choose what it returns.
        /// </summary>
        public const int OPCODE_RADIO_STATE = 4;
        public const int OPCODE_CURRENT_CONNECTION = 7;
        public const int OPCODE_CHANNEL_NUMBER = 8;
        public const int OPCODE_RSSI = 0x10000102;

        /// <summary>
        /// Byte sizes of WLAN_INTERFACE_INFO, WLAN_BSS_ENTRY, WLAN_AVAILABLE_NETWORK and
        /// WLAN_CONNECTION_ATTRIBUTES, which must match the native layouts exactly.
        /// </summary>
        public const int INTERFACE_INFO_SIZE = 532;
        public const int BSS_ENTRY_SIZE = 360;
        public const int AVAILABLE_NETWORK_SIZE = 628;
        public const int CONNECTION_ATTRIBUTES_SIZE = 604;

        /// <summary>
        /// Native code holds this delegate only as a function pointer. The caller must keep a
        /// reference to it for as long as it is registered, or the garbage collector may collect
        /// it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void NotificationCallback(IntPtr data, IntPtr context);

        [DllImport("wlanapi.dll")]
        public static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        public static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr memory);

        [DllImport("wlanapi.dll")]
        public static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        /// <summary>
        /// This only requests a scan. Results arrive later, and completion or failure is signaled
        /// by an ACM notification.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern int WlanScan(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr ssid, IntPtr ieData, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanGetNetworkBssList(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr ssid, int bssType, [MarshalAs(UnmanagedType.Bool)] bool securityEnabled, IntPtr reserved, out IntPtr bssList);

        [DllImport("wlanapi.dll")]
        public static extern int WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, IntPtr reserved, out IntPtr networkList);

        /// <summary>
        /// The data buffer is allocated natively and must be released with Free; dataSize gives its
        /// length in bytes.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern int WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved, out uint dataSize, out IntPtr data, out int opcodeValueType);

        [DllImport("wlanapi.dll")]
        public static extern int WlanGetInterfaceCapability(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr reserved, out IntPtr capability);

        [DllImport("wlanapi.dll")]
        public static extern int WlanRegisterNotification(IntPtr clientHandle, uint notifSource, [MarshalAs(UnmanagedType.Bool)] bool ignoreDuplicate, NotificationCallback callback, IntPtr context, IntPtr reserved, out uint previousSource);

        /// <summary>
        /// Skips a zero pointer, so callers can release an out pointer that was never set.
        /// </summary>
        public static void Free(IntPtr p)
        {
            if (p != IntPtr.Zero)
                WlanFreeMemory(p);
        }
    }

    internal sealed class WlanIface
    {
        public Guid Guid { get; set; }
        public string Description { get; set; }
        public int State { get; set; }
    }
}
