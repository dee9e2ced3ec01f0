using System;

namespace SelmeRel
{
    /// <summary>SetWindowPos flags.</summary>
    [Flags]
    public enum WindowPosFlags : uint
    {
        /// <summary>
        /// The values are the Win32 SWP_ constants and are passed as they are, so they must not
        /// change.
        /// </summary>
        SWP_NOSIZE = 0x0001,
        SWP_NOMOVE = 0x0002,
        SWP_DRAWFRAME = 0x0020
    }

    /// <summary>ShowWindow commands.</summary>
    public enum ShowWindowCommands : int
    {
        /// <summary>
        /// The numbers are the ShowWindow nCmdShow values.
        /// </summary>
        Hide = 0,
        Normal = 1,
        ShowMinimized = 2,
        Maximize = 3,
        ShowNoActivate = 4,
        Show = 5,
        Minimize = 6,
        ShowMinNoActive = 7,
        ShowNA = 8,
        Restore = 9,
        ShowDefault = 10,
        ForceMinimize = 11
    }

    /// <summary>AnimateWindow flags.</summary>
    [Flags]
    public enum AnimateWindowFlags : uint
    {
        /// <summary>
        /// The values are the Win32 AW_ constants; combine them with OR.
        /// </summary>
        AW_HOR_POSITIVE = 0x00000001,
        AW_HOR_NEGATIVE = 0x00000002,
        AW_VER_POSITIVE = 0x00000004,
        AW_VER_NEGATIVE = 0x00000008,
        AW_CENTER = 0x00000010,
        AW_HIDE = 0x00010000,
        AW_ACTIVATE = 0x00020000,
        AW_SLIDE = 0x00040000,
        AW_BLEND = 0x00080000
    }

    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
}
