/*
 * Declares the user32, gdi32 and shcore imports along with the message numbers, flags and
 * structures they take, and adds two helpers that read display DPI. AppWindow compares incoming
 * messages against WM_NCHITTEST and WM_COPYDATA, ReactPropsMarshaller fills and reads
 * COPYDATASTRUCT, and PuffinView moves keyboard focus with SetFocus and GetParent. The DPI helpers
 * keep their native imports private, so callers get a DPI or scale value without handling device
 * contexts or monitor handles.
 */
using System;
using System.Runtime.InteropServices;

namespace Puffin
{
    /// <summary>
    /// The Win32 calls, messages and structures that the app and CrashUploader use.
    /// </summary>
    public static class WindowsAPI
    {
        /// <summary>
        /// GWL_STYLE is the GetWindowLong/SetWindowLong index for the style bits, and WS_SYSMENU is
        /// one bit within that value, so style changes are a read, a mask and then a write back.
        /// </summary>
        public const int GWL_STYLE = -16;
        public const int WS_SYSMENU = 0x00080000;
        /// <summary>
        /// With RGN_DIFF, CombineRgn keeps the part of the first source region that the second does
        /// not cover, which cuts a rectangle out of another.
        /// </summary>
        public const int RGN_DIFF = 4;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// The index GetDeviceCaps takes for horizontal pixels per logical inch.
        /// </summary>
        const int LOGPIXELSX = 88;
        /// <summary>
        /// A window that lies on no monitor still maps to the closest one, so GetDisplayScale
        /// always has a monitor to query.
        /// </summary>
        const uint MONITOR_DEFAULTTONEAREST = 2;
        const int MDT_EFFECTIVE_DPI = 0;

        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            /// <summary>
            /// SMTO_BLOCK stops the calling thread from handling other messages while it waits for
            /// the reply.
            /// </summary>
            SMTO_BLOCK = 0x1,
        }

        public enum ErrorCode
        {
            /// <summary>
            /// SetLastError on the SendMessageTimeout import lets Marshal.GetLastWin32Error report
            /// this code when the wait runs out.
            /// </summary>
            ERROR_TIMEOUT = 1460,
        }

        /// <summary>
        /// Sequential layout keeps the native field order; cbData counts the bytes at lpData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Right and bottom are exclusive, so the width is right minus left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Returning false from the callback ends the enumeration early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam,
            SendMessageTimeoutFlags fuFlags, uint uTimeout, UIntPtr lpdwResult);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// With cPoints set to 2, both corners of the RECT are converted between the two windows'
        /// coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int MapWindowPoints(IntPtr hWndFrom, IntPtr hWndTo, ref RECT lpPoints, uint cPoints);

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

        [DllImport("gdi32.dll")]
        public static extern int CombineRgn(IntPtr hrgnDest, IntPtr hrgnSrc1, IntPtr hrgnSrc2, int fnCombineMode);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The DPI of the desktop, which system-aware windows are scaled by; 96 is 100%.
        /// </summary>
        public static int GetDpiForDesktop()
        {
            // The DC for IntPtr.Zero is the whole screen; finally releases it even when
            // GetDeviceCaps throws, and at 125% scaling the result is 120.
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                return GetDeviceCaps(hdc, LOGPIXELSX);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        /// <summary>
        /// The scale of the monitor that holds the window, its DPI over 96: 1.5 at 144 DPI.
        /// </summary>
        public static void GetDisplayScale(IntPtr hwnd, out double scaleX, out double scaleY)
        {
            // Only dpiX is used for scaleX, so a 144 DPI monitor gives 144 / 96 = 1.5.
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY);
            scaleX = dpiX / 96.0;
            scaleY = dpiY / 96.0;
        }
    }
}
