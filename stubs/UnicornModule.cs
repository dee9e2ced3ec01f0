// Stand-in for the remote-desktop virtual-channel SDK (namespace Access4u), which is not on this
// machine. Its library is not installed here: PreloadUnicornAppLib gives no handle, Initialize and
// Open answer 126 (module not found), and IsLicensed is a licence check that never passes.
using System;

namespace Access4u
{
    public static class UnicornModule
    {
        const int ErrorModuleNotFound = 126;

        public enum ConnectionType
        {
            server,
            client
        }

        public delegate int D_Connected();
        public delegate int D_Disconnected(int dwReason);
        public delegate int D_Terminated();
        public delegate int D_OnNewChannelConnection();
        public delegate int D_OnDataReceived(int cbSize, IntPtr pBuffer);
        public delegate int D_OnReadError(int dwErrorCode);
        public delegate int D_OnClose();

        public static IntPtr PreloadUnicornAppLib()
        {
            return IntPtr.Zero;
        }

        public static bool IsLicensed()
        {
            return false;
        }

        public static void SetCallbacks(ConnectionType mode, D_Connected onConnected, D_Disconnected onDisconnected,
            D_Terminated onTerminated, D_OnNewChannelConnection onNewChannelConnection, D_OnDataReceived onDataReceived,
            D_OnReadError onReadError, D_OnClose onClose)
        {
        }

        public static int Initialize(ConnectionType mode)
        {
            return ErrorModuleNotFound;
        }

        public static int Open(ConnectionType mode)
        {
            return ErrorModuleNotFound;
        }

        public static void Write(ConnectionType mode, byte[] data)
        {
        }
    }
}
