using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace Puffin
{
    /// <summary>
    /// This class implements the hole puncher technique for multiple Hwnds
    /// overlapping each other and allows overlaying WPF elements on top of a
    /// window containing 1 or more Hwnd's.
    /// </summary>
    public class HwndMask : FrameworkElement
    {
        /// <summary>
        /// Each instance joins the shared mask set only while loaded, and any change to its
        /// visibility, position or size requests a fresh mask pass for every window.
        /// </summary>
        public HwndMask()
        {
            Loaded += (sender, e) =>
            {
                s_masks.Add(this);
                UpdateWindowMask();
            };

            Unloaded += (sender, e) =>
            {
                s_masks.Remove(this);
                UpdateWindowMask();
            };

            LayoutUpdated += (sender, e) =>
            {
                // A hidden element yields an empty rect, so hiding a mask changes the rect here
                // and triggers an update that restores the covered child window.
                Rect newRect = GetElementRect(this);
                // Layout fires often, so an unchanged rect skips the update and avoids queuing a
                // pass on every layout.
                if (m_lastRect == newRect)
                    return;

                m_lastRect = newRect;
                UpdateWindowMask();
            };
        }

        /// <summary>
        /// Coalesces requests: at most one pass is queued at a time, and requests made while a pass
        /// runs are dropped. Without the flags each loaded, unloaded or moved mask would queue its
        /// own pass.
        /// </summary>
        public static void UpdateWindowMask()
        {
            if (s_needUpdatingWindowMask || s_isUpdatingWindowMask)
                return;

            s_needUpdatingWindowMask = true;

            // Update mask when getting a chance.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Both flags stay set until the pass finishes, so region changes that fire layout
                // during the pass cannot queue another one.
                s_isUpdatingWindowMask = true;
                DoUpdateAllWindowMask();
                s_isUpdatingWindowMask = false;
                s_needUpdatingWindowMask = false;
            }));
        }

        /// <summary>
        /// Returns the element's bounds relative to its root visual, or an empty rect when it isn't
        /// visible, so hidden masks never intersect a child window.
        /// </summary>
        private static Rect GetElementRect(FrameworkElement elem)
        {
            if (!elem.IsVisible)
                return new Rect();

            // GetElementRect in device unit pixesls.
            Point ptLeftTop = elem.TranslatePoint(new Point(0.0, 0.0), null);
            Point ptRightBottom = elem.TranslatePoint(new Point(elem.ActualWidth, elem.ActualHeight), null);
            Rect rcElem = new Rect(ptLeftTop, ptRightBottom);
            return rcElem;
        }

        /// <summary>
        /// The rect comes back in the parent's client coordinates, the same space
        /// DoUpdateWindowMask compares scaled element rects against.
        /// </summary>
        private static Rect GetWindowRect(IntPtr hwnd)
        {
            WindowsAPI.RECT rect;
            WindowsAPI.GetClientRect(hwnd, out rect);

            // Convert client rect to screen space so the calculation with
            // other rects are in the same coordinate space.
            WindowsAPI.MapWindowPoints(hwnd, WindowsAPI.GetParent(hwnd), ref rect, 2);
            return new Rect(new Point(rect.left, rect.top), new Point(rect.right, rect.bottom));
        }

        private static void DoUpdateAllWindowMask()
        {
            // Need to update mask for all hwnd related to all the WPF's windows.
            // It'll simplify the update because masked hwd intersecting with
            // any WPF control may or may not in the same (or any) WPF window.
            foreach (Window window in Application.Current.Windows)
            {
                // Only AppWindow instances own child windows that are masked; other WPF windows
                // are skipped.
                if (window is AppWindow)
                    DoUpdateWindowMask(window);
            }
        }

        /// <summary>
        /// Gives each direct child window of mainWindow a region with holes where same-window masks
        /// overlap it, or clears its region when none overlap.
        /// </summary>
        private static void DoUpdateWindowMask(Window mainWindow)
        {
            if (mainWindow == null)
                return;

            IntPtr hwndMain = new WindowInteropHelper(mainWindow).Handle;
            if (hwndMain == IntPtr.Zero)
                return;

            // EnumChildWindows also visits grandchildren; the parent check below restricts the
            // pass to direct children.
            WindowsAPI.EnumChildWindows(hwndMain, (hwnd, param) =>
            {
                // Loop over all child windows of the main window,
                // since they are HWND not part of WPF visual tree.

                if (WindowsAPI.GetParent(hwnd) != hwndMain)
                    return true; // Continue.

                bool hasIntersect = false;
                Rect rcWin = GetWindowRect(hwnd);

                // Get the hwnd's display dpi to convert from device pixel to
                // wpf independent unit
                double scaleX;
                double scaleY;
                WindowsAPI.GetDisplayScale(hwnd, out scaleX, out scaleY);

                // Check if this Hwnd is intersecting with any WPF control
                // in the same window.
                foreach (HwndMask mask in s_masks)
                {
                    // Check if WPF element is in the same window as the
                    // child HWND. Better Window ownership checking is desirable.
                    if (Window.GetWindow(mask) != mainWindow)
                        continue;

                    Rect rcElem = GetElementRect(mask);
                    // Element rects are in WPF units while rcWin is in device pixels; at 150%
                    // scaling a 100-unit-wide mask becomes 150 pixels.
                    rcElem.Scale(scaleX, scaleY);

                    if (rcWin.IntersectsWith(rcElem))
                    {
                        hasIntersect = true;
                        break;
                    }
                }

                if (hasIntersect)
                {
                    // Window regions are relative to the child window itself, so hole rects are
                    // shifted by its origin. A mask at x=300 over a child at x=200 cuts from
                    // x=100.
                    int left = (int)rcWin.Left;
                    int top = (int)rcWin.Top;

                    // The total region is the same as the window's total with
                    // origin being (0, 0) instead of (left, top).
                    IntPtr total = WindowsAPI.CreateRectRgn(0, 0, (int)rcWin.Width, (int)rcWin.Height);

                    // Cut out holes for each WPF controls intersecting with
                    // this Hwnd.
                    foreach (HwndMask mask in s_masks)
                    {
                        if (Window.GetWindow(mask) != mainWindow)
                            continue;

                        Rect rcElem = GetElementRect(mask);
                        rcElem.Scale(scaleX, scaleY);

                        // The WPF element to be masked in the hwnd's coordinate space.
                        if (rcWin.IntersectsWith(rcElem))
                        {
                            IntPtr rect = WindowsAPI.CreateRectRgn(
                                (int)(rcElem.Left - left),
                                (int)(rcElem.Top - top),
                                (int)(rcElem.Right - left),
                                (int)(rcElem.Bottom - top));

                            // Subtracting each hole in turn lets overlapping masks simply merge
                            // into one larger hole.
                            WindowsAPI.CombineRgn(total, total, rect, WindowsAPI.RGN_DIFF);

                            // Combine creates another copy of the region.
                            WindowsAPI.DeleteObject(rect);
                        }
                    }

                    // After this call the region handle belongs to the window, which is why total
                    // is never deleted here, unlike the per-hole regions.
                    WindowsAPI.SetWindowRgn(hwnd, total, true);

                    // No need to free rgnWin, it's owned/managed by window now.
                    // See SetWindowRgn doc for detail.
                }
                else
                {
                    // Clear out existing regioin if any to show the whole Hwnd.
                    WindowsAPI.SetWindowRgn(hwnd, IntPtr.Zero, true);
                }

                return true; // Continue enumeration.
            }, IntPtr.Zero);
        }

        // All all instances to a single list
        private static HashSet<HwndMask> s_masks = new HashSet<HwndMask>();

        private static bool s_needUpdatingWindowMask = false;
        private static bool s_isUpdatingWindowMask = false;
        private Rect m_lastRect;
    }
}
