using System;
using System.Runtime.InteropServices;

namespace Puffin
{
    /// <summary>
    /// The Win32 calls, messages and structures that the app and CrashUploader use.
    /// </summary>
    public static class WindowsAPI
    {
        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
        }

        public enum ErrorCode
        {
            ERROR_TIMEOUT = 1460,
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam,
            SendMessageTimeoutFlags fuFlags, uint uTimeout, UIntPtr lpdwResult);
    }
}
