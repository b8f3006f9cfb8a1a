/*
 * Takes a snapshot of the window behind a WPF HwndHost as a WPF BitmapSource, or null if any step
 * throws. Capture picks a path by OS version: one has the window draw its client area into a
 * System.Drawing bitmap with PrintWindow, the other copies pixels from the window's device context
 * with BitBlt at the host's DPI-scaled size. Each path ends by turning a GDI bitmap handle into a
 * BitmapSource and freeing the native objects it made.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Puffin;
using Size = System.Windows.Size;

namespace PuffinPackage
{
    public static class HwndHostScreenshotCapturer
    {

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        static extern IntPtr SelectObject([In] IntPtr hdc, [In] IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateCompatibleBitmap([In] IntPtr hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll", SetLastError = true)]
        static extern IntPtr CreateCompatibleDC([In] IntPtr hdc);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject([In] IntPtr hObject);

        [DllImport("gdi32.dll")]
        static extern bool DeleteDC([In] IntPtr hdc);

        [DllImport("gdi32.dll")]
        static extern IntPtr CreateBitmap(int nWidth, int nHeight, uint cPlanes, uint cBitsPerPel, IntPtr lpvBits);

        [DllImport("user32.dll")]
        static extern IntPtr GetDC([In] IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern int ReleaseDC([In] IntPtr hWnd, [In] IntPtr hDC);

        [DllImport("gdi32.dll")]
        static extern bool BitBlt(
            [In] IntPtr hdc,
            int nXDest,
            int nYDest,
            int nWidth,
            int nHeight,
            [In] IntPtr hdcSrc,
            int nXSrc,
            int nYSrc,
            TernaryRasterOperations dwRop
            );

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(HandleRef hwnd, IntPtr hdcBlt, PrintWindowOptions nFlags);

        /// <summary>
        /// PW_CLIENTONLY limits drawing to the client area, matching the client rectangle the
        /// bitmap is sized from.
        /// </summary>
        enum PrintWindowOptions : uint
        {
            PW_CLIENTONLY = 0x00000001u,
            PW_RENDERFULLCONTENT = 0x00000002u
        }

        public static BitmapSource Capture(HwndHost hwndHost)
        {
            // Every exception from either path is swallowed, so callers get null instead and must
            // allow for it.
            try
            {
                var version = Environment.OSVersion.Version;

                // Version 10.0 or 6.3 passes this test and uses PrintWindow; 6.2 or 6.1 fails it
                // and uses BitBlt.
                if (version.Major > 6 || (version.Major == 6 && version.Minor >= 3))
                    return CaptureImplPrintWindow(hwndHost);

                return CaptureImplBitBlt(hwndHost);
            }
            catch
            {
                // silent..
                return null;
            }
        }

        private static BitmapSource CaptureImplPrintWindow(HwndHost hwndHost)
        {
            var win32Rect = new WindowsAPI.RECT();
            // Only the client area is drawn below, so the bitmap takes the client rectangle. It is
            // in physical pixels, so no DPI scaling is needed on this path.
            WindowsAPI.GetClientRect(hwndHost.Handle, out win32Rect);

            var width = win32Rect.right - win32Rect.left;
            var height = win32Rect.bottom - win32Rect.top;

            // Bitmap rejects a zero or negative size, so each side is kept at least 1 and capped
            // at 7680x4320; a 0x0 client area becomes 1x1, and a 9000-wide one becomes 7680.
            width = width.Clamp(1, 7680);
            height = height.Clamp(1, 4320);

            var bitmap = new Bitmap(width, height);

            using (var graphics = Graphics.FromImage(bitmap))
            {
                try
                {
                    // PrintWindow draws into this HDC, which backs the bitmap; it is released
                    // before the Graphics goes out of use.
                    var dc = graphics.GetHdc();
                    PrintWindow(new HandleRef(graphics, hwndHost.Handle), dc, PrintWindowOptions.PW_CLIENTONLY | PrintWindowOptions.PW_RENDERFULLCONTENT);
                    graphics.ReleaseHdc(dc);
                }
                finally
                {
                    graphics.Dispose();
                }
            }

            // The bitmap is disposed whether the conversion returns or throws.
            using (bitmap)
                return ConvertToBitmapSource(bitmap);
        }

        private static BitmapSource CaptureImplBitBlt(HwndHost hwndHost)
        {
            // Unlike the PrintWindow path, the size comes from the WPF layout size converted to
            // pixels, not from the client rectangle.
            var sizeInPixel = GetSizeInPixel(hwndHost);

            var destDC = GetDC(hwndHost.Handle);
            var memDC = CreateCompatibleDC(destDC);

            // The bitmap is made against the window DC, not the memory DC, so it takes the
            // screen's colour format rather than a new memory DC's monochrome one.
            var hbitmap = CreateCompatibleBitmap(destDC, (int)sizeInPixel.Width, (int)sizeInPixel.Height);
            var oldBitmap = SelectObject(memDC, hbitmap);

            // Copies the block at the window DC's origin unchanged (SRCCOPY); the (int) casts
            // truncate, so 1200.75 pixels copies 1200.
            BitBlt(
                memDC,
                0,
                0,
                (int)sizeInPixel.Width,
                (int)sizeInPixel.Height,
                destDC,
                0,
                0,
                TernaryRasterOperations.SRCCOPY
                );

            // Converted while the bitmap still exists, before any of the cleanup below.
            var result = Imaging.CreateBitmapSourceFromHBitmap(
                hbitmap,
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions()
                );

            // The bitmap is selected out of the memory DC first, since a selected bitmap cannot
            // be deleted.
            SelectObject(memDC, oldBitmap);
            DeleteObject(hbitmap);
            // The window DC is borrowed, so it goes back to its window with ReleaseDC, while the
            // memory DC was created here and is deleted with DeleteDC.
            ReleaseDC(hwndHost.Handle, destDC);
            DeleteDC(memDC);

            return result;
        }

        /// <summary>
        /// GetHbitmap gives the caller a new GDI handle to own, so the finally deletes it whether
        /// the conversion succeeds or throws.
        /// </summary>
        private static BitmapSource ConvertToBitmapSource(Bitmap bitmap)
        {
            // https://stackoverflow.com/questions/21973502/write-from-gdi-bitmap-to-wpf-bitmap-very-slow

            var hbitmap = bitmap.GetHbitmap();

            try
            {
                var result = Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions()
                    );

                return result;
            }
            finally
            {
                DeleteObject(hbitmap);
            }
        }

        /// <summary>
        /// Raster-operation codes for BitBlt; only SRCCOPY is used here.
        /// </summary>
        private enum TernaryRasterOperations : uint
        {
            /// <summary>dest = source</summary>
            SRCCOPY = 0x00CC0020,
            /// <summary>dest = source OR dest</summary>
            SRCPAINT = 0x00EE0086,
            /// <summary>dest = source AND dest</summary>
            SRCAND = 0x008800C6,
            /// <summary>dest = source XOR dest</summary>
            SRCINVERT = 0x00660046,
            /// <summary>dest = source AND (NOT dest)</summary>
            SRCERASE = 0x00440328,
            /// <summary>dest = (NOT source)</summary>
            NOTSRCCOPY = 0x00330008,
            /// <summary>dest = (NOT src) AND (NOT dest)</summary>
            NOTSRCERASE = 0x001100A6,
            /// <summary>dest = (source AND pattern)</summary>
            MERGECOPY = 0x00C000CA,
            /// <summary>dest = (NOT source) OR dest</summary>
            MERGEPAINT = 0x00BB0226,
            /// <summary>dest = pattern</summary>
            PATCOPY = 0x00F00021,
            /// <summary>dest = DPSnoo</summary>
            PATPAINT = 0x00FB0A09,
            /// <summary>dest = pattern XOR dest</summary>
            PATINVERT = 0x005A0049,
            /// <summary>dest = (NOT dest)</summary>
            DSTINVERT = 0x00550009,
            /// <summary>dest = BLACK</summary>
            BLACKNESS = 0x00000042,
            /// <summary>dest = WHITE</summary>
            WHITENESS = 0x00FF0062,
        }

        /// <summary>
        /// Converts the host's WPF size, in 1/96-inch units, to device pixels using the DPI that a
        /// Graphics on the host window reports. Example: at 144 DPI the scale is 1.5, so an
        /// ActualWidth of 800 gives 1200 pixels.
        /// </summary>
        private static Size GetSizeInPixel(HwndHost hwndHost)
        {
            double sx, sy;

            using (var graphics = Graphics.FromHwnd(hwndHost.Handle))
            {
                sx = graphics.DpiX / 96.0f;
                sy = graphics.DpiY / 96.0f;
            }

            return new Size(hwndHost.ActualWidth * sx, hwndHost.ActualHeight * sy);
        }
    }
}
