using System;
using System.Net;
using System.Runtime.InteropServices;

namespace SelmeRel
{
    /// <summary>Client address of a remote session.</summary>
    public class ClientTerminal
    {
        public IPAddress address;
    }

    /// <summary>Version and terminal-session calls into ntdll and wtsapi32.</summary>
    public static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// 128 UTF-16 characters, the size of the native szCSDVersion array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WTS_CLIENT_ADDRESS
        {
            public int AddressFamily;
            /// <summary>
            /// The native struct holds 20 address bytes after the family.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] Address;
        }

        /// <summary>
        /// The position of WTSClientAddress in the WTS_INFO_CLASS enumeration.
        /// </summary>
        const int WTSClientAddress = 14;
        const int AF_INET = 2;
        /// <summary>
        /// The Windows value of AF_INET6.
        /// </summary>
        const int AF_INET6 = 23;

        [DllImport("ntdll.dll")]
        static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr WTSOpenServer(string pServerName);

        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>The running Windows version (RtlGetVersion is not shimmed like GetVersionEx).</summary>
        public static OSVERSIONINFOEX GetVersionInfo()
        {
            OSVERSIONINFOEX info = new OSVERSIONINFOEX();
            // RtlGetVersion reads this size to tell which struct it was given. The extended size
            // lets it fill the service pack and product fields.
            info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            int status = RtlGetVersion(ref info);
            // Any NTSTATUS other than 0 (success) is thrown, shown as eight hex digits.
            if (status != 0)
                throw new InvalidOperationException($"RtlGetVersion failed with status 0x{status:X8}");
            return info;
        }

        /// <summary>The client address of a session on machineName; null when it has none.</summary>
        public static ClientTerminal findClient(string machineName, int sessionId)
        {
            // On every return path, the finally block closes the server handle and frees the
            // buffer.
            IntPtr server = WTSOpenServer(machineName);
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // A failed query or an empty buffer means the session has no client address to
                // report.
                if (!WTSQuerySessionInformation(server, sessionId, WTSClientAddress, out buffer, out int bytes) || buffer == IntPtr.Zero)
                    return null;
                var client = (WTS_CLIENT_ADDRESS)Marshal.PtrToStructure(buffer, typeof(WTS_CLIENT_ADDRESS));
                // The address bytes start at offset 2 of Address.
                int length = client.AddressFamily == AF_INET ? 4 : client.AddressFamily == AF_INET6 ? 16 : 0;
                // Families other than IPv4 and IPv6 give null.
                if (length == 0)
                    return null;
                byte[] address = new byte[length];
                // For IPv4, bytes 2 to 5 are copied; for IPv6, bytes 2 to 17. Both ranges lie
                // inside the 20-byte array.
                Array.Copy(client.Address, 2, address, 0, length);
                return new ClientTerminal { address = new IPAddress(address) };
            }
            finally
            {
                if (buffer != IntPtr.Zero) WTSFreeMemory(buffer);
                WTSCloseServer(server);
            }
        }
    }
}
