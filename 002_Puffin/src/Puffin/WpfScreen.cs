using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Puffin
{
    /// <summary>
    /// A display, with its working area in WPF units and its bounds in device pixels.
    /// </summary>
    public class WpfScreen
    {
        private readonly Screen m_screen;

        private WpfScreen(Screen screen)
        {
            m_screen = screen;
        }

        public static IEnumerable<WpfScreen> AllScreens()
        {
            return Screen.AllScreens.Select(screen => new WpfScreen(screen));
        }

        /// <summary>
        /// The display that holds the largest part of the window.
        /// </summary>
        public static WpfScreen GetScreenFrom(Window window)
        {
            return new WpfScreen(Screen.FromHandle(new WindowInteropHelper(window).Handle));
        }

        public Rect DeviceBounds => ToRect(m_screen.Bounds, 1.0);

        /// <summary>
        /// Device pixels become WPF units at 96 over the desktop DPI: 1500 pixels are 1000 units
        /// at 144 DPI.
        /// </summary>
        public Rect WorkingArea => ToRect(m_screen.WorkingArea, 96.0 / WindowsAPI.GetDpiForDesktop());

        private static Rect ToRect(System.Drawing.Rectangle rect, double scale)
        {
            return new Rect(rect.X * scale, rect.Y * scale, rect.Width * scale, rect.Height * scale);
        }
    }
}
