using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using WebSocketSharp.Net.WebSockets;

namespace SelmeRel
{
    /// <summary>
    /// Windows session look-ups: the console session, and the session of the process at the
    /// other end of a local WebSocket connection.
    /// </summary>
    public static class WindowsHelper
    {
        const int AF_INET = 2;
        /// <summary>
        /// Table class 5 gives rows of MIB_TCPROW_OWNER_PID. With AF_INET only IPv4 connections are
        /// listed, so an IPv6 peer gives -1.
        /// </summary>
        const int TCP_TABLE_OWNER_PID_ALL = 5;
        const int NO_ERROR = 0;
        const int ERROR_INSUFFICIENT_BUFFER = 122;

        [StructLayout(LayoutKind.Sequential)]
        struct MIB_TCPROW_OWNER_PID
        {
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public uint dwOwningPid;
        }

        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tblClass, uint reserved);

        /// <summary>
        /// The session of the process that owns the peer's end of the context's TCP connection;
        /// -1 when it cannot be found.
        /// </summary>
        public static int GetSessionIdFromSocketContext(WebSocketContext context, int connectionID)
        {
            try
            {
                IPEndPoint peer = context?.UserEndPoint;
                if (peer == null)
                    return -1;
                // The peer's port is looked up as a local port. That holds only when the peer runs
                // on this machine, where its end of the connection appears in the local TCP table.
                int pid = FindOwnerOfLocalPort(peer.Port);
                if (pid < 0)
                    return -1;
                uint sessionId;
                // A failed look-up of the process's session gives -1.
                if (ProcessIdToSessionId((uint)pid, out sessionId))
                    return (int)sessionId;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"Connection {connectionID}: session of the peer not found. {e.GetType().Name}: {e.Message}");
            }
            return -1;
        }

        static int FindOwnerOfLocalPort(int port)
        {
            int size = 0;
            // The first call only asks for the size; ERROR_INSUFFICIENT_BUFFER is the expected
            // answer.
            uint rc = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            if (rc != ERROR_INSUFFICIENT_BUFFER && rc != NO_ERROR)
                return -1;
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                // If the table grew after the size was asked, this call fails and -1 is returned.
                if (GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != NO_ERROR)
                    return -1;
                // The table starts with a 4-byte row count, followed by the rows.
                int count = Marshal.ReadInt32(table);
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                IntPtr row = table + 4;
                for (int i = 0; i < count; i++, row += rowSize)
                {
                    var entry = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCPROW_OWNER_PID));
                    // The port is kept in network byte order in the low 16 bits.
                    int localPort = (int)(((entry.dwLocalPort & 0xFF) << 8) | ((entry.dwLocalPort >> 8) & 0xFF));
                    // Example: port 8080 (0x1F90) is stored as 0x901F and comes out as 8080. The
                    // first matching row wins.
                    if (localPort == port)
                        return (int)entry.dwOwningPid;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
            return -1;
        }
    }
}
