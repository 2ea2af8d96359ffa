using System.Runtime.InteropServices;

namespace StyleViewKeypad
{
    /// <summary>
    /// Window messages and structures of the Win32 API that the windows handle
    /// </summary>
    internal static class NativeImports
    {
        public const int WM_SIZING = 0x0214;
        public const int WM_DEVICECHANGE = 0x0219;
        public const int WM_EXITSIZEMOVE = 0x0232;

        // WM_SIZING wParam: the edge of the window being dragged
        public const int WMSZ_LEFT = 1;
        public const int WMSZ_RIGHT = 2;
        public const int WMSZ_TOP = 3;
        public const int WMSZ_TOPLEFT = 4;
        public const int WMSZ_TOPRIGHT = 5;
        public const int WMSZ_BOTTOM = 6;
        public const int WMSZ_BOTTOMLEFT = 7;
        public const int WMSZ_BOTTOMRIGHT = 8;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
