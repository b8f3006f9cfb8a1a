/*
 * Hosts a SharedReactPage inside a WPF window and turns window lifecycle and keyboard activity
 * into WindowHostEventArgs events. It can be a top-level window or a popup or dialog tied to a
 * parent window. The factory methods construct the host and then run InitWindow or
 * InitPopupWindow. These build the window, place a Frame holding the page in it, start the page
 * with the process arguments and initial props, and attach window handlers. Key presses are
 * checked against priority-ordered filters registered through addKeyDownFilter. Top-level windows
 * dispose the page as they close. Popups cancel their own close and tear down through
 * ClosePopupWindow, which raises WindowHostEnd with an optional result first.
 */
using ReactNative;
using ReactNative.Bridge;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

using Window = System.Windows.Window;
using Application = System.Windows.Application;

namespace Puffin
{
    /// <summary>
    /// Payload for every WindowHost event. Within this file InitProps is always passed as null, and
    /// EndResult carries either a popup's result or the key data from a key-down match.
    /// </summary>
    public sealed class WindowHostEventArgs : EventArgs
    {
        /// <summary>
        /// The initial properties.
        /// </summary>
        public JObject InitProps
        {
            get;
        }

        public JObject EndResult
        {
            get;
        }

        /// <summary>
        /// Instantiates the <see cref="WindowHostEventArgs"/>.
        /// </summary>
        /// <param name="initProps">The initial properties.</param>
        /// <param name="endResult">The result data.</param>
        internal WindowHostEventArgs(JObject initProps, JObject endResult)
        {
            InitProps = initProps;
            EndResult = endResult;
        }
    }


    public class WindowHost
    {
        /// <summary>
        /// CreatePopupWindow turns Dialog into CreateFlags.Dialog. Plane adds no flag.
        /// </summary>
        public enum Style
        {
            Plane,
            Dialog,
        }

        public event EventHandler<WindowHostEventArgs> WindowHostEnd;
        public event EventHandler<WindowHostEventArgs> WindowStateChanged;
        public event EventHandler<WindowHostEventArgs> WindowActivated;
        public event EventHandler<WindowHostEventArgs> WindowKeyDown;
        public event EventHandler<WindowHostEventArgs> WindowSizeChanged;

        /// <summary>
        /// Public way to finish a popup with a result. The result arrives as EndResult of
        /// WindowHostEnd before the window is torn down.
        /// </summary>
        public void EndPopupWindow(JObject result)
        {
            ClosePopupWindow(result);
        }

        /// <summary>
        /// Each priority owns one filter list. A priority that is already registered is refused
        /// with false; the existing list is neither replaced nor merged. The sorted dictionary
        /// enumerates in ascending key order, so with priorities 10 and 5 registered, the list
        /// under 5 is checked first.
        /// </summary>
        public bool addKeyDownFilter(int priority, List<Dictionary<string, object>> list)
        {
            if (m_keyDownFilters.ContainsKey(priority)) return false;

            m_keyDownFilters.Add(priority, list);

            return true;
        }

        /// <summary>
        /// Returns false when no list is registered under this priority. Otherwise the whole list
        /// for that priority is removed.
        /// </summary>
        public bool removeKeyDownFilter(int priority)
        {
            if (!m_keyDownFilters.ContainsKey(priority)) return false;

            m_keyDownFilters.Remove(priority);

            return true;
        }

        /// <summary>
        /// The constructor is private, so instances come only from the factories, which finish
        /// initialisation. Until then m_window and m_reactPage are null.
        /// </summary>
        private WindowHost(int windowId)
        {
            m_windowId = windowId;
            m_isPopup = false;
            m_keyDownFilters = new SortedDictionary<int, List<Dictionary<string, object>>>();

        }

        public static WindowHost CreateWindow(int windowId, string title, Rect windowRect, string component, JObject initProps, CreateFlags flags)
        {
            var window = new WindowHost(windowId);
            window.InitWindow(title, windowRect, component, initProps, flags);

            return window;
        }
        /// <summary>
        /// Only the Dialog flag is reachable through this path. HideTitleBar and HideWindow apply
        /// only to CreateWindow.
        /// </summary>
        public static WindowHost CreatePopupWindow(int windowId, Window parentWindow, string title, Rect windowRect, string component, JObject initProps, Style style = Style.Plane)
        {
            CreateFlags flags = CreateFlags.None;
            if (style == Style.Dialog) flags |= CreateFlags.Dialog;
            var window = new WindowHost(windowId);
            window.InitPopupWindow(parentWindow, title, windowRect, component, initProps, flags);

            return window;
        }

        /// <summary>
        /// The page's DisposeAsync is started here without awaiting its completion.
        /// </summary>
        private void Dispose()
        {
            m_reactPage.DisposeAsync();
        }

        #region windows

        public Window NativeWindow => m_window;
        public int WindowId { get { return m_windowId; } }
        public string ComponentName { get { return m_component; } }


        /// <summary>
        /// The values are bit flags and combine with |. For example, HideTitleBar | HideWindow is
        /// 6.
        /// </summary>
        [Flags]
        public enum CreateFlags
        {
            None = 0,
            Dialog = 1,
            HideTitleBar = 2,
            HideWindow = 4,
        };
        private bool IsDialog { get => (m_flags & CreateFlags.Dialog) == CreateFlags.Dialog; }

        private string m_title;
        private Rect m_windowRect;
        private string m_component;
        private JObject m_initProps;
        private CreateFlags m_flags;
        private bool m_isPopup;

        private int m_windowId;
        private Window m_window;
        SharedReactPage m_reactPage;

        /// <summary>
        /// Keyed by priority and replaced with an empty sorted dictionary in the constructor. Both
        /// preview key handlers iterate it.
        /// </summary>
        private SortedDictionary<int, List<Dictionary<string, object>>> m_keyDownFilters = null;


        private void InitWindow(string title, Rect windowRect, string component, JObject initProps, CreateFlags flags)
        {
            m_title = title;
            m_windowRect = windowRect;
            m_component = component;
            m_initProps = initProps;
            m_flags = flags;

            bool hideWindow = (flags & CreateFlags.HideWindow) == CreateFlags.HideWindow;
            // With HideWindow the window is created borderless and is not activated when shown.
            // HideTitleBar is passed through as CustomTitleBar.
            m_window = new AppWindow
            {
                Owner = null,
                Title = title,

                ShowActivated = hideWindow ? false : true,
                ShowInTaskbar = true,
                WindowStyle = hideWindow ? WindowStyle.None : WindowStyle.SingleBorderWindow,
                CustomTitleBar = (flags & CreateFlags.HideTitleBar) == CreateFlags.HideTitleBar,
            };
            // A hidden window gets zero size and a far off-screen position, so the Show call below
            // creates it without it appearing. The chrome sets a thin bottom glass frame, a 6-unit
            // resize border and no aero caption buttons.
            if (hideWindow)
            {
                m_window.Width = 0;
                m_window.Height = 0;
                m_window.Left = -100000;
                m_window.Top = -100000;
                m_window.WindowStartupLocation = WindowStartupLocation.Manual;
                {
                    WindowChrome wc = new WindowChrome();
                    wc.GlassFrameThickness = new Thickness(0, 0, 0, 1);
                    wc.ResizeBorderThickness = new Thickness(6);
                    wc.UseAeroCaptionButtons = false;
                    WindowChrome.SetWindowChrome(m_window, wc);
                }

            }
            else
            {

                // A size is applied only when both dimensions are positive; otherwise WPF's
                // default size remains. A negative Left or Top centres the window, so Left -1 with
                // Top 50 still centres it.
                if (windowRect.Width > 0 && windowRect.Height > 0)
                {
                    m_window.Width = windowRect.Width;
                    m_window.Height = windowRect.Height;
                }
                if (windowRect.Left < 0f || windowRect.Top < 0f)
                {
                    m_window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                else
                {
                    m_window.Left = windowRect.Left;
                    m_window.Top = windowRect.Top;
                    m_window.WindowStartupLocation = WindowStartupLocation.Manual;
                }

            }

            // The window is shown once and then, for HideWindow, hidden again at once.
            // WpfScreen.GetScreenFrom is queried only after this first show.
            m_window.Show();
            if (hideWindow)
            {
                m_window.Hide();

                var screen = WpfScreen.GetScreenFrom(m_window);
                var workspace = screen.WorkingArea;
                // Without a usable rect, the window takes 60% by 90% of the working area and is
                // centred. For a 1920x1040 area at origin this gives 1152x936, with Left
                // (1920-1152)/2 = 384 and Top (1040-936)/2 = 52.
                if (m_windowRect.Width > 0 && m_windowRect.Height > 0)
                {
                    m_window.Width = m_windowRect.Width;
                    m_window.Height = m_windowRect.Height;
                }
                else
                {
                    m_window.Width = workspace.Width * 0.6;
                    m_window.Height = workspace.Height * 0.9;
                }
                if (m_windowRect.Left >= 0 && m_windowRect.Top >= 0)
                {
                    m_window.Left = m_windowRect.Left;
                    m_window.Top = m_windowRect.Top;
                }
                else
                {
                    m_window.Left = workspace.Left + (workspace.Width - m_window.Width) / 2;
                    m_window.Top = workspace.Top + (workspace.Height - m_window.Height) / 2;
                }

                // The border style is restored while the window stays hidden; nothing in this
                // method shows it again.
                m_window.WindowStyle = WindowStyle.SingleBorderWindow;
            }

            var frame = new Frame();
            m_window.Content = frame;

            m_reactPage = new SharedReactPage(component);
            frame.Content = m_reactPage;
            // The first command-line element, the executable path, is skipped before the arguments
            // reach the page.
            var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
            m_reactPage.OnCreate(arguments, initProps);

            // Top-level windows handle key-up and activation here. The popup path attaches neither
            // of these.
            m_window.Closing += Window_Closing;
            m_window.StateChanged += Window_WindowStateChanged;
            m_window.PreviewKeyUp += Window_WindowPreviewKeyUp;
            m_window.PreviewKeyDown += Window_WindowPreviewKeyDown;
            m_window.Activated += Window_WindowActivated;
            m_window.SizeChanged += Window_SizeChanged;
        }

        /// <summary>
        /// Closing is not cancelled. Listeners hear WindowHostEnd before the page disposal starts,
        /// and then the window closes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowHostEnd?.Invoke(this, new WindowHostEventArgs(null,null));
            Dispose();
        }

        private void Window_WindowStateChanged(object sender, EventArgs e)
        {
            WindowStateChanged?.Invoke(this, new WindowHostEventArgs(null, null));
        }

        /// <summary>
        /// Key-up runs the same filter matching as key-down but raises no event. Its only effect is
        /// setting Handled, so a consuming filter swallows the key's release as well as its press.
        /// </summary>
        private void Window_WindowPreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            e.Handled = false;
            ModifierKeys km = e.KeyboardDevice.Modifiers;
            bool ctrl = (ModifierKeys.Control == (km & ModifierKeys.Control));
            bool alt = (ModifierKeys.Alt == (km & ModifierKeys.Alt));
            bool shift = (ModifierKeys.Shift == (km & ModifierKeys.Shift));

            // Alt combinations arrive as Key.System, with the real key in SystemKey. Matching uses
            // that key's virtual-key code.
            Key key = (e.Key == Key.System ? e.SystemKey : e.Key);
            int keyCode = KeyInterop.VirtualKeyFromKey(key);

            foreach (KeyValuePair<int, List<Dictionary<string, object>>> kvp in m_keyDownFilters)
            {
                int priority = kvp.Key;
                List<Dictionary<string, object>> list = kvp.Value;
                foreach (Dictionary<string, object> item in list)
                {
                    // Each modifier entry that is present must equal the current state, and a
                    // missing entry matches either state. For example, {ctrl: true} matches Ctrl+S
                    // and Ctrl+Shift+S but not a plain S.
                    if (item.ContainsKey("ctrl")
                       && Convert.ToBoolean(item["ctrl"]) != ctrl)
                        continue;
                    if (item.ContainsKey("alt")
                        && Convert.ToBoolean(item["alt"]) != alt)
                        continue;
                    if (item.ContainsKey("shift")
                        && Convert.ToBoolean(item["shift"]) != shift)
                        continue;
                    // A filter with pageFocus is skipped when its value differs from
                    // IsKeyboardFocusWithin. So pageFocus true matches only while focus is inside
                    // this window.
                    if (item.ContainsKey("pageFocus")
                        && Convert.ToBoolean(item["pageFocus"]) != m_window.IsKeyboardFocusWithin)
                        continue;
                    // "char" is compared with the virtual-key code cast to a char, so it matches
                    // only where the two coincide, such as 'A' with code 65. An item with neither
                    // "char" nor "code" matches every key.
                    bool keyMatched = (item.ContainsKey("char") && Convert.ToChar(item["char"]) == (char)keyCode)
                        || (item.ContainsKey("code") && Convert.ToInt32(item["code"]) == keyCode)
                        || (!item.ContainsKey("char") && !item.ContainsKey("code"));
                    if (!keyMatched)
                        continue;

                    if (item.ContainsKey("consume")
                        && Convert.ToBoolean(item["consume"]))
                        e.Handled = true;

                    // Only the first matching item in a list counts. If it did not consume the
                    // key, the next priority's list is still checked.
                    break;
                }

                if (e.Handled)
                    break;
            }



        }

        private void Window_WindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled is reset at the start, discarding any earlier handling of this key press.
            e.Handled = false;
            ModifierKeys km = e.KeyboardDevice.Modifiers;
            bool ctrl = (ModifierKeys.Control == (km & ModifierKeys.Control));
            bool alt = (ModifierKeys.Alt == (km & ModifierKeys.Alt));
            bool shift = (ModifierKeys.Shift == (km & ModifierKeys.Shift));

            Key key = (e.Key == Key.System ? e.SystemKey : e.Key);
            int keyCode = KeyInterop.VirtualKeyFromKey(key);

            foreach(KeyValuePair<int, List<Dictionary<string,object>>> kvp in m_keyDownFilters)
            {
                int priority = kvp.Key;
                List<Dictionary<string, object>> list = kvp.Value;
                foreach(Dictionary<string,object> item in list)
                {
                    if(item.ContainsKey("ctrl")
                        && Convert.ToBoolean(item["ctrl"])!=ctrl)
                        continue;
                    if (item.ContainsKey("alt")
                        && Convert.ToBoolean(item["alt"]) != alt)
                        continue;
                    if (item.ContainsKey("shift")
                        && Convert.ToBoolean(item["shift"]) != shift)
                        continue;
                    if (item.ContainsKey("pageFocus")
                        && Convert.ToBoolean(item["pageFocus"]) != m_window.IsKeyboardFocusWithin)
                        continue;
                    // Same match rules as key-up: "char" against the char cast of the code, "code"
                    // against the code itself, or any key when neither is given.
                    bool keyMatched = (item.ContainsKey("char") && Convert.ToChar(item["char"]) == (char)keyCode)
                        || (item.ContainsKey("code") && Convert.ToInt32(item["code"]) == keyCode)
                        || (!item.ContainsKey("char") && !item.ContainsKey("code"));
                    if (!keyMatched)
                        continue;

                    if (item.ContainsKey("consume")
                        && Convert.ToBoolean(item["consume"]))
                        e.Handled = true;


                    // WindowKeyDown fires for each priority's first match, whether or not it
                    // consumes. If priorities 1 (non-consuming) and 2 (consuming) both match, two
                    // events fire and the loop then stops.
                    JObject data = new JObject();
                    data.Add("priority", priority);
                    data.Add("char", Convert.ToString((char)keyCode));
                    data.Add("code", keyCode);
                    data.Add("ctrl", ctrl);
                    data.Add("alt", alt);
                    data.Add("shift", shift);
                    WindowKeyDown?.Invoke(this, new WindowHostEventArgs(null, data));


                    break;
                }

                if (e.Handled)
                    break;
            }

            

        }

        private void Window_WindowActivated(object sender, EventArgs e)
        {
            WindowActivated?.Invoke(this, new WindowHostEventArgs(null, null));
        }
        private void Window_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            WindowSizeChanged?.Invoke(this, new WindowHostEventArgs(null, null));
        }
        #endregion

        #region popup

        /// <summary>
        /// Popups use a plain Window, created zero-sized, borderless and hidden. The page is placed
        /// before ShowPopupWindow, but OnCreate runs only after the window has been shown or its
        /// modal show queued.
        /// </summary>
        private void InitPopupWindow(Window parentWindow, string title, Rect windowRect, string component, JObject initProps, CreateFlags flags)
        {
            m_title = title;
            m_windowRect = windowRect;
            m_component = component;
            m_initProps = initProps;
            m_flags = flags;
            m_isPopup = true;

            m_window = new Window
            {
                Owner = null,
                Title = title,

                ShowActivated = false,
                ShowInTaskbar = false,
                Left = 0,
                Top = 0,
                Width = 0,
                Height = 0,
                WindowStartupLocation = WindowStartupLocation.Manual,

                WindowStyle = WindowStyle.None
            };
            m_window.Hide();

            var frame = new Frame();
            m_window.Content = frame;

            m_reactPage = new SharedReactPage(component);
            frame.Content = m_reactPage;

            this.ShowPopupWindow(parentWindow, m_title, m_windowRect, m_initProps, m_flags);

            var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
            m_reactPage.OnCreate(arguments, initProps);
        }

        /// <summary>
        /// Re-stores the title, rect and flags, then attaches PopupWindow_Closing, which cancels
        /// every close not made by ClosePopupWindow's own teardown.
        /// </summary>
        private void ShowPopupWindow(Window parentWindow, string title, Rect windowRect, JObject initProps, CreateFlags flags)
        {
            m_title = title;
            m_windowRect = windowRect;
            m_flags = flags;

            m_window.Closing += PopupWindow_Closing;
            m_window.StateChanged += Window_WindowStateChanged;
            m_window.SizeChanged += Window_SizeChanged;

            // A dialog is fixed-size and topmost. It is centred over the parent using the parent's
            // Left, Top, Width and Height. For example, a parent at 100,100 sized 800x600 with a
            // 400x300 dialog gives 300,250.
            if (IsDialog)
            {
                m_window.Title = m_title;

                m_window.Width = windowRect.Width;
                m_window.Height = windowRect.Height;

                m_window.WindowStyle = WindowStyle.SingleBorderWindow;
                m_window.ResizeMode = ResizeMode.NoResize;
                m_window.Icon = null;

                m_window.Topmost = true;
                if (parentWindow != null)
                {
                    double screenX = (parentWindow.Width - windowRect.Width) / 2 + parentWindow.Left;
                    double screenY = (parentWindow.Height - windowRect.Height) / 2 + parentWindow.Top;

                    m_window.Left = screenX;
                    m_window.Top = screenY;
                }
                else
                {
                    m_window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }
                // ShowDialog is modal and blocks until the dialog closes. Queuing it with
                // BeginInvoke lets InitPopupWindow return to OnCreate before the modal loop
                // begins.
                var context = Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    m_window.ShowDialog();
                }));
            }
            else
            {
                // A non-dialog popup is borderless, keeps the rect's size and is owned by the
                // parent when one is given.
                m_window.Width = windowRect.Width;
                m_window.Height = windowRect.Height;

                m_window.WindowStyle = WindowStyle.None;
                m_window.ResizeMode = ResizeMode.NoResize;

                if (parentWindow != null)
                {
                    m_window.Owner = parentWindow;
                    // The popup is first shown far off-screen so that it gets a PresentationSource
                    // to read the DPI transform from.
                    m_window.Left = -100000000;
                    m_window.Top = -100000000;
                    m_window.Show();

                    // initial as 96.0
                    var dpiScaleX = 1.0;
                    var dpiScaleY = 1.0;
                    PresentationSource source = PresentationSource.FromVisual(m_window);
                    if (source != null)
                    {
                        // TransformFromDevice converts device pixels to WPF units. At 150% scaling
                        // M11 and M22 are about 0.667. The fallback computes the same factor from
                        // the desktop DPI.
                        var m = source.CompositionTarget.TransformFromDevice;
                        dpiScaleX = m.M11;
                        dpiScaleY = m.M22;
                    }
                    else
                    {
                        dpiScaleX = dpiScaleY = 96.0 / WindowsAPI.GetDpiForDesktop();
                    }

                    // The rect's location is taken relative to the parent. PointToScreen returns
                    // device pixels, which the scale turns into WPF units, so 600,300 px at 150%
                    // becomes 400,200.
                    var location = parentWindow.PointToScreen(m_windowRect.Location);
                    m_window.Left = location.X * dpiScaleX;
                    m_window.Top = location.Y * dpiScaleY;
                }
                else
                {
                    m_window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                m_window.Show();
                m_window.Activate();

                // The Deactivated handler is attached only after activation, so the popup ends
                // when it next loses activation, for example on a click elsewhere.
                m_window.Deactivated += PopupView_Deactivated;
            }
        }

        private void PopupView_Deactivated(object sender, EventArgs e)
        {
            this.ClosePopupWindow();
            // The handler removes itself, and ClosePopupWindow's teardown also removes it, so
            // deactivation ends the popup once.
            m_window.Deactivated -= PopupView_Deactivated; ;
        }

        private void PopupWindow_Closing(object sender, CancelEventArgs e)
        {
            // The close is cancelled so that every end of the popup goes through ClosePopupWindow,
            // which raises WindowHostEnd and defers the teardown.
            e.Cancel = true;
            this.ClosePopupWindow();
        }

        private void ClosePopupWindow(JObject result = null)
        {
            // WindowHostEnd fires synchronously, with a null result when closing or deactivation
            // caused it. The teardown runs later on the dispatcher, where disposal of the page
            // starts before Close.
            WindowHostEnd?.Invoke(this, new WindowHostEventArgs(null, result));
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The closing and deactivation handlers are removed first. Otherwise the Close
                // below would be cancelled by PopupWindow_Closing and loop back here, or the
                // deactivation it causes would end the popup a second time.
                m_window.Closing -= PopupWindow_Closing;
                m_window.Deactivated -= PopupView_Deactivated;
                Dispose();
                m_window.Close();
            }));
        }

        #endregion
    }
}
