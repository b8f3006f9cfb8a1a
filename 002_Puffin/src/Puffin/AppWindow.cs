using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using Newtonsoft.Json.Linq;
using Puffin.CS;
using ReactNative;
using ReactNative.Modules.Core;

namespace Puffin
{
    /// <summary>
    /// The window every script root lives in. The script can draw its own title bar, mark areas
    /// that act as the window's frame, and go fullscreen; a second launch's props reach the
    /// script through it.
    /// </summary>
    public class AppWindow : Window
    {
        private readonly Dictionary<int, KeyValuePair<Rect, int>> m_nonClientHitTestAreas = new Dictionary<int, KeyValuePair<Rect, int>>();
        private bool m_customTitleBar = false;
        private bool m_isFullscreen = false;
        private WindowStyle m_restoreWindowStyle;
        private ResizeMode m_restoreResizeMode;
        private WindowState m_restoreWindowState;

        public AppWindow()
        {
            MinWidth = AppCommonDefines.kAppWindowMinWidth;
            MinHeight = AppCommonDefines.kAppWindowMinHeight;
        }

        /// <summary>
        /// True hides the system caption and keeps the resize border, so the script draws the
        /// title bar; false gives the normal frame back.
        /// </summary>
        public bool CustomTitleBar
        {
            get => m_customTitleBar;
            set
            {
                m_customTitleBar = value;
                if (value)
                {
                    WindowChrome.SetWindowChrome(this, new WindowChrome
                    {
                        CaptionHeight = 0,
                        ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                        UseAeroCaptionButtons = false
                    });
                }
                else
                {
                    ClearValue(WindowChrome.WindowChromeProperty);
                }
                // WPF calls the last added hook first, so ours goes back ahead of WindowChrome's.
                if (PresentationSource.FromVisual(this) is HwndSource source)
                {
                    source.RemoveHook(WndProc);
                    source.AddHook(WndProc);
                }
            }
        }

        /// <summary>
        /// True makes the window borderless and maximized over the taskbar; false restores the
        /// style, resize mode and state it had before.
        /// </summary>
        public bool IsFullscreen
        {
            get => m_isFullscreen;
            set
            {
                if (m_isFullscreen == value)
                    return;
                m_isFullscreen = value;
                if (value)
                {
                    m_restoreWindowStyle = WindowStyle;
                    m_restoreResizeMode = ResizeMode;
                    m_restoreWindowState = WindowState;

                    // A window maximized with a border keeps off the taskbar, so the border goes
                    // first and the window is maximized afresh.
                    WindowStyle = WindowStyle.None;
                    ResizeMode = ResizeMode.NoResize;
                    WindowState = WindowState.Normal;
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowStyle = m_restoreWindowStyle;
                    ResizeMode = m_restoreResizeMode;
                    WindowState = m_restoreWindowState;
                }
            }
        }

        /// <summary>
        /// The rect is in the window's root coordinates; WM_NCHITTEST over it answers code, so the
        /// caption code 2 lets the area drag the window.
        /// </summary>
        public void SetNonClientHitTestArea(int key, Rect rect, int code)
        {
            m_nonClientHitTestAreas[key] = new KeyValuePair<Rect, int>(rect, code);
        }

        public void RemoveNonClientHitTestArea(int key)
        {
            m_nonClientHitTestAreas.Remove(key);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WindowsAPI.WM_NCHITTEST)
            {
                // The low and high words of lParam are the signed screen coordinates.
                int lParamValue = unchecked((int)lParam.ToInt64());
                Point point = PointFromScreen(new Point((short)(lParamValue & 0xFFFF), (short)(lParamValue >> 16)));
                foreach (var area in m_nonClientHitTestAreas.Values)
                {
                    if (area.Key.Contains(point))
                    {
                        handled = true;
                        return new IntPtr(area.Value);
                    }
                }
            }
            else if (msg == WindowsAPI.WM_COPYDATA)
            {
                JObject props = ReactPropsMarshaller.UnpackCopyDataStruct(lParam);
                if (props != null)
                {
                    var host = Application.Current.Properties["ReactNativeHost"] as ReactNativeHost;
                    host?.ReactInstanceManager.CurrentReactContext?.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("onReceiveReactProps", props);
                    handled = true;
                    return new IntPtr(1);
                }
            }
            return IntPtr.Zero;
        }
    }
}
