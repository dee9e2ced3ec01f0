// Stand-in for the raw-input wrapper library (namespace RawInput), which no registry serves.
// Only the members the program calls, each a real Win32 call (user32, wtsapi32, kernel32);
// on a machine without those libraries the calls throw and the callers answer with an error.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RawInput
{
    public static class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInfoHID
        {
            public uint VendorID;
            public uint ProductID;
            public uint VersionNumber;
            public ushort UsagePage;
            public ushort Usage;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RawInputDevice
        {
            public HidUsagePage UsagePage;
            public HidUsage Usage;
            public RawInputDeviceFlags Flags;
            public IntPtr Target;
        }

        public enum HidUsagePage : ushort
        {
            UNDEFINED = 0x00,
            GENERIC = 0x01,
            CONSUMER = 0x0C
        }

        public enum HidUsage : ushort
        {
            Undefined = 0x00,
            Pointer = 0x01,
            Mouse = 0x02,
            Joystick = 0x04,
            Gamepad = 0x05,
            Keyboard = 0x06,
            Keypad = 0x07
        }

        [Flags]
        public enum RawInputDeviceFlags : uint
        {
            NONE = 0,
            REMOVE = 0x00000001,
            INPUTSINK = 0x00000100,
            DEVNOTIFY = 0x00002000
        }

        public enum DataCommand : uint
        {
            RID_HEADER = 0x10000005,
            RID_INPUT = 0x10000003
        }

        public enum WTSInfoClass
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Rawinputheader
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct InputData
        {
            public Rawinputheader header;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterRawInputDevices(RawInputDevice[] pRawInputDevice, uint uiNumDevices, uint cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetRawInputData(IntPtr hRawInput, DataCommand uiCommand, IntPtr pData, ref int pcbSize, int cbSizeHeader);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>The error code of the last call above (declared with SetLastError), as the runtime
        /// saved it; calling kernel32's GetLastError through P/Invoke could read a later one.</summary>
        public static int GetLastError() => Marshal.GetLastWin32Error();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTSInfoClass wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        internal const uint RIM_TYPEHID = 2;
        internal const uint RIDI_DEVICEINFO = 0x2000000b;

        [StructLayout(LayoutKind.Sequential)]
        internal struct RawInputDeviceList
        {
            public IntPtr hDevice;
            public uint dwType;
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct DeviceInfoNative
        {
            [FieldOffset(0)] public uint cbSize;
            [FieldOffset(4)] public uint dwType;
            [FieldOffset(8)] public DeviceInfoHID hid;
            [FieldOffset(8)] public ulong padding0;
            [FieldOffset(16)] public ulong padding1;
            [FieldOffset(24)] public ulong padding2;
        }

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern uint GetRawInputDeviceList([Out] RawInputDeviceList[] pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, ref DeviceInfoNative pData, ref uint pcbSize);
    }

    /// <summary>The device information that GetRawInputDeviceInfo gives for a HID device.</summary>
    public class RawInputDeviceInfo
    {
        public Win32.DeviceInfoHID HIDInfo;
    }

    /// <summary>One HID device from the raw-input device list.</summary>
    public class RawInputDevice
    {
        public IntPtr DeviceHandle { get; internal set; }
        public RawInputDeviceInfo DeviceInfo { get; internal set; }
    }

    /// <summary>Lists the HID devices that raw input knows (GetRawInputDeviceList + GetRawInputDeviceInfo).</summary>
    public class RawInputDeviceEnumerator
    {
        public List<RawInputDevice> Devices { get; } = new List<RawInputDevice>();

        public RawInputDeviceEnumerator()
        {
            uint count = 0;
            uint entrySize = (uint)Marshal.SizeOf(typeof(Win32.RawInputDeviceList));
            if (Win32.GetRawInputDeviceList(null, ref count, entrySize) != 0)
                throw new InvalidOperationException("GetRawInputDeviceList failed, error " + Marshal.GetLastWin32Error());
            var list = new Win32.RawInputDeviceList[count];
            if (count > 0 && Win32.GetRawInputDeviceList(list, ref count, entrySize) == uint.MaxValue)
                throw new InvalidOperationException("GetRawInputDeviceList failed, error " + Marshal.GetLastWin32Error());
            for (int i = 0; i < count; i++)
            {
                if (list[i].dwType != Win32.RIM_TYPEHID)
                    continue;
                var info = new Win32.DeviceInfoNative();
                uint size = (uint)Marshal.SizeOf(typeof(Win32.DeviceInfoNative));
                info.cbSize = size;
                if (Win32.GetRawInputDeviceInfo(list[i].hDevice, Win32.RIDI_DEVICEINFO, ref info, ref size) == uint.MaxValue)
                    continue;
                Devices.Add(new RawInputDevice
                {
                    DeviceHandle = list[i].hDevice,
                    DeviceInfo = new RawInputDeviceInfo { HIDInfo = info.hid }
                });
            }
        }
    }
}
