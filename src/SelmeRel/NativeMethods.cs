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
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        public static OSVERSIONINFOEX GetVersionInfo() => throw new NotImplementedException("issue 6: NativeMethods.GetVersionInfo");

        public static ClientTerminal findClient(string machineName, int sessionId) => throw new NotImplementedException("issue 6: NativeMethods.findClient");
    }
}
