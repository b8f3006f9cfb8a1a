/*
 * Exposes desktop window control to React Native script as a native module. Script calls create,
 * query, move, restyle and close WPF windows, and window events flow back to script as device
 * events. Every window is a WindowHost kept in a static map keyed by an integer id, and that id is
 * the handle script passes into every call. Ids come from a static counter that only grows. Most
 * calls are queued onto the WPF application dispatcher with BeginInvoke, look the host up under
 * m_lock, then touch the Window and settle the promise on that same thread. A host leaves the map
 * only through its end event, which also reports the window's restore bounds and how many windows
 * remain.
 */
using Newtonsoft.Json.Linq;
using Puffin.CS;
using PuffinPackage.Common;
using ReactNative.Bridge;
using ReactNative.Modules.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace Puffin
{
    /// <summary>
    /// React Native module for window control. The base class supplies Context, through which every
    /// event here is emitted to script as a device event.
    /// </summary>
    public class WindowManager : ReactContextNativeModuleBase
    {
        public const string ModuleName = "WindowManager";

        /// <summary>
        /// Script reaches the module by this name, so it must stay equal to ModuleName.
        /// </summary>
        public override string Name
        {
            get
            {
                return ModuleName;
            }
        }

        /// <summary>
        /// Exported so script can pass numbers back instead of hard-coding them. WindowState values
        /// feed setWindowState and come out of getWindowState and the state and close events.
        /// KeyDownFilterPriority values feed addKeyDownFilter. CreateWindowFlags values feed the
        /// flags argument of the create methods, where they are cast back to
        /// WindowHost.CreateFlags.
        /// </summary>
        public override IReadOnlyDictionary<string, object> Constants
        {
            get
            {
                var windowState = new Dictionary<string, object>()
                {
                    {"Normal", (int)WindowState.Normal},
                    {"Minimized", (int)WindowState.Minimized},
                    {"Maximized", (int)WindowState.Maximized}
                };

                // Unlike the other two groups, these entries hold the enum values themselves
                // rather than values cast to int.
                var createWindowFlags = new Dictionary<string, object>()
                {
                    {"None", WindowHost.CreateFlags.None},
                    {"HideTitleBar", WindowHost.CreateFlags.HideTitleBar},
                    {"HideWindow", WindowHost.CreateFlags.HideWindow}
                };

                var keyDownFilterPriority = new Dictionary<string, object>()
                {
                    {"AutofillMenu", (int)EventPriority.AutofillMenu},
                    {"ModalDialogView", (int)EventPriority.ModalDialogView},
                    {"URLInputSuggestion", (int)EventPriority.URLInputSuggestion},
                    {"Base", (int)EventPriority.Base}
                };

                return new Dictionary<string, object>()
                {
                    {"WindowState", windowState},
                    {"CreateWindowFlags", createWindowFlags},
                    {"KeyDownFilterPriority", keyDownFilterPriority}
                };
            }
        }

        /// <summary>
        /// Static, so windows outlive any one module instance and a new instance finds the existing
        /// hosts here. Entries are added by the create, restore and popup methods and removed only
        /// in WindowHostEnd.
        /// </summary>
        private static readonly Dictionary<int, WindowHost> s_windowHostMap = new Dictionary<int, WindowHost>();

        /// <summary>
        /// Next id to hand out. The create methods use post-increment, so the first window gets 0
        /// and each later one the next integer. restoreWindow can push the counter forward past an
        /// id chosen by script.
        /// </summary>
        private static int s_lastWindowId = 0;

        /// <summary>
        /// Guards the map and the counter, both inside the dispatcher callbacks and in the methods
        /// that run on the calling thread (getWindowCount, getAnyWindowId).
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>
        /// The event handlers are bound to this instance, so a new module instance rewires every
        /// host already in the static map. Without this step, windows left open from an earlier
        /// instance would send script no further events.
        /// </summary>
        public WindowManager(ReactContext reactContext)
           : base(reactContext)
        {
            foreach (var windowHost in s_windowHostMap.Values)
            {
                AttachWindowHostDelegates(windowHost);
            }
        }

        /// <summary>
        /// Unhooks this instance's handlers so a disposed React instance gets no more events. The
        /// hosts stay in the map for whichever instance comes next.
        /// </summary>
        public override void OnReactInstanceDispose()
        {
            foreach (var windowHost in s_windowHostMap.Values)
            {
                DetachWindowHostDelegates(windowHost);
            }
        }

        /// <summary>
        /// Read and set by isWindowFactoryInitialized. Once set to true it stays true for the rest
        /// of the process.
        /// </summary>
        private static bool s_isWindowFactoryInitialized = false;
        ~WindowManager()
        {
        }
        #region ReactMethod

        /// <summary>
        /// Puts the id into the props handed to the root component, so script inside the window
        /// knows its own id. A null props object becomes a new object holding only windowId. A
        /// non-null object is changed in place and returned.
        /// </summary>
        private JObject addInitPropsWithWindowId(JObject initProps, int windowId)
        {
            JObject newInitProps = initProps ?? new JObject();
            newInitProps["windowId"] = windowId;
            return newInitProps;
        }

        /// <summary>
        /// Sends the current state as the int used in the WindowState constants; for example,
        /// Maximized is sent as 2.
        /// </summary>
        private void WindowStateChanged(object sender, WindowHostEventArgs e)
        {
            var windowHost = sender as WindowHost;
            int windowId = windowHost.WindowId;
            var result = new JObject();
            result.Add("windowId", windowId);
            result.Add("state", (int)windowHost.NativeWindow.WindowState);

            Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("onWindowStateChanged", result);
        }

        /// <summary>
        /// Forwards a key press reported by the host through EndResult. The priority, char, code
        /// and the ctrl, alt and shift flags are copied under the same names, along with the window
        /// id.
        /// </summary>
        private void WindowKeyDown(object sender, WindowHostEventArgs e)
        {
            var windowHost = sender as WindowHost;
            int windowId = windowHost.WindowId;
            var result = new JObject();
            result.Add("windowId", windowId);
            result.Add("priority", e.EndResult["priority"]);
            result.Add("char", e.EndResult["char"]);
            result.Add("code", e.EndResult["code"]);
            result.Add("ctrl", e.EndResult["ctrl"]);
            result.Add("alt", e.EndResult["alt"]);
            result.Add("shift", e.EndResult["shift"]);

            Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("onWindowKeyDown", result);
        }

        /// <summary>
        /// Reports ActualWidth and ActualHeight, which are the rendered size, not the requested
        /// Width and Height.
        /// </summary>
        private void WindowSizeChanged(object sender, WindowHostEventArgs e)
        {
            var windowHost = sender as WindowHost;
            var appWindow = windowHost.NativeWindow;
            int windowId = windowHost.WindowId;
            var result = new JObject();
            result.Add("windowId", windowId);
            result.Add("width", appWindow.ActualWidth);
            result.Add("height", appWindow.ActualHeight);

            Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("onWindowSizeChanged", result);
        }

        private void WindowActivated(object sender, WindowHostEventArgs e)
        {
            var windowHost = sender as WindowHost;
            var result = new JObject();
            result.Add("windowId", windowHost.WindowId);

            Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("onWindowActivated", result);
        }

        /// <summary>
        /// Runs when a host ends. Handlers are detached first, so the dying host raises nothing
        /// more into this module. Then, under the lock, the host is removed from the map, so
        /// remainWindowCount already excludes it: closing the last window reports 0.
        /// </summary>
        private void WindowHostEnd(object sender, WindowHostEventArgs e)
        {
            var windowHost = sender as WindowHost;
            int windowId = windowHost.WindowId;

            DetachWindowHostDelegates(sender as WindowHost);

            lock (m_lock)
            {
                s_windowHostMap.Remove(windowId);

                var windowRect = new JObject();
                JObject result;
                var window = windowHost.NativeWindow;

                // When the window is maximized or minimized, RestoreBounds is used, which is the
                // normal-state placement the window would return to. For example, a window
                // maximized from 800x600 is reported as 800x600, not as the screen size. Together
                // with state, this lets script recreate the window where it was through
                // restoreWindow.
                if (window.WindowState == WindowState.Maximized || window.WindowState == WindowState.Minimized)
                {
                    var restoreBounds = window.RestoreBounds;
                    windowRect["left"] = restoreBounds.Left;
                    windowRect["top"] = restoreBounds.Top;
                    windowRect["width"] = restoreBounds.Width;
                    windowRect["height"] = restoreBounds.Height;
                }
                else
                {
                    windowRect["left"] = window.Left;
                    windowRect["top"] = window.Top;
                    windowRect["width"] = window.Width;
                    windowRect["height"] = window.Height;
                }

                windowRect["state"] = (int)window.WindowState;

                result = new JObject();
                result.Add("windowId", windowId);
                result.Add("remainWindowCount", s_windowHostMap.Count);
                result.Add("restoreState", windowRect);
                Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("onWindowClosed", result);
            }
        }

        /// <summary>
        /// Subscribes this instance to all five host events. DetachWindowHostDelegates must remove
        /// exactly the same set; otherwise a handler left attached keeps this module reachable from
        /// the host and keeps forwarding its events.
        /// </summary>
        private void AttachWindowHostDelegates(WindowHost windowHost)
        {
            windowHost.WindowHostEnd += WindowHostEnd;
            windowHost.WindowStateChanged += WindowStateChanged;
            windowHost.WindowActivated += WindowActivated;
            windowHost.WindowKeyDown += WindowKeyDown;
            windowHost.WindowSizeChanged += WindowSizeChanged;
        }

        /// <summary>
        /// In C#, removing a handler that was never added does nothing. So detaching twice, once
        /// from WindowHostEnd and again on dispose, is harmless.
        /// </summary>
        private void DetachWindowHostDelegates(WindowHost windowHost)
        {
            windowHost.WindowHostEnd -= WindowHostEnd;
            windowHost.WindowStateChanged -= WindowStateChanged;
            windowHost.WindowActivated -= WindowActivated;
            windowHost.WindowKeyDown -= WindowKeyDown;
            windowHost.WindowSizeChanged -= WindowSizeChanged;
        }

        /// <summary>
        /// Registers a key-down filter at one priority, normally a KeyDownFilterPriority constant,
        /// on one window. args is converted to a list of string-keyed dictionaries before it
        /// reaches the host. The call rejects when the id is unknown, or when the host returns
        /// false, which this code reports as a filter already existing at that priority.
        /// </summary>
        [ReactMethod]
        public void addKeyDownFilter(int windowId, int priority, JArray args, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 1"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    if (!windowHost.addKeyDownFilter(priority, args.ToObject<List<Dictionary<string, object>>>()))
                    {
                        promise.Reject(new Exception("Key down filter already exists"));
                        return;
                    }
                }

                // Reached only when both checks passed. The promise resolves after the lock is
                // released.
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Counterpart of addKeyDownFilter. Rejects when the id is unknown or when the host returns
        /// false, meaning no filter is registered at that priority.
        /// </summary>
        [ReactMethod]
        public void removeKeyDownFilter(int windowId, int priority, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 2"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    if (!windowHost.removeKeyDownFilter(priority))
                    {
                        promise.Reject(new Exception("Key down filter not exist"));
                        return;
                    }
                }

                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Gives the window's normal-state rectangle using the same rule as WindowHostEnd. Script
        /// can save this rectangle and pass it later to createWindow or restoreWindow.
        /// </summary>
        [ReactMethod]
        public void getWindowRestoreRect(int windowId, IPromise promise)
        {
            // WPF Window objects may only be used from the thread that owns them, so the work is
            // queued on the application dispatcher. BeginInvoke returns at once, and the promise
            // settles later from the queued callback.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 3"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                var rect = new JObject();
                if (window.WindowState == WindowState.Maximized || window.WindowState == WindowState.Minimized)
                {
                    var restoreBounds = window.RestoreBounds;
                    rect["left"] = restoreBounds.Left;
                    rect["top"] = restoreBounds.Top;
                    rect["width"] = restoreBounds.Width;
                    rect["height"] = restoreBounds.Height;
                }
                else
                {
                    rect["left"] = window.Left;
                    rect["top"] = window.Top;
                    rect["width"] = window.Width;
                    rect["height"] = window.Height;
                }


                promise.Resolve(rect);
            }));
        }

        /// <summary>
        /// Unlike getWindowRestoreRect, this ignores the window state and returns the current Left
        /// and Top with the rendered ActualWidth and ActualHeight. A maximized window therefore
        /// reports its on-screen size.
        /// </summary>
        [ReactMethod]
        public void getWindowRect(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 3"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                var rect = new JObject();
                rect["left"] = window.Left;
                rect["top"] = window.Top;
                rect["width"] = window.ActualWidth;
                rect["height"] = window.ActualHeight;
                promise.Resolve(rect);
            }));
        }

        /// <summary>
        /// Sets position first, then size, in WPF device-independent units. The values go to the
        /// Window unchanged, with no clamping to any screen.
        /// </summary>
        [ReactMethod]
        public void setWindowRect(int windowId, Double x, Double y, Double width, Double height, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 4"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                window.Left = x;
                window.Top = y;
                window.Width = width;
                window.Height = height;
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Makes a hidden window visible again. This is the counterpart of hideWindow.
        /// </summary>
        [ReactMethod]
        public void showWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 5"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }
                window.Show();
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// The bool returned by Activate is not passed on, so the promise resolves even when the
        /// window did not come to the front.
        /// </summary>
        [ReactMethod]
        public void activateWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 6"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }
                window.Activate();
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Hides the window without closing it. The host stays in the map, no onWindowClosed is
        /// sent, and isWindowExist still reports true.
        /// </summary>
        [ReactMethod]
        public void hideWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 7"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                window.Hide();
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Resolves with the Title string of the window.
        /// </summary>
        [ReactMethod]
        public void getWindowTitle(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 8"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }
                promise.Resolve(window.Title);
            }));
        }

        /// <summary>
        /// Sets the Title property; an empty string is passed through as given.
        /// </summary>
        [ReactMethod]
        public void setWindowTitle(int windowId, String title, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 9"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }
                window.Title = title;
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Only an AppWindow has CustomTitleBar. For any other Window the call changes nothing and
        /// still resolves.
        /// </summary>
        [ReactMethod]
        public void hideWindowTitleBar(int windowId, bool hide, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 10"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                if (window is AppWindow)
                {
                    var appWindow = window as AppWindow;
                    appWindow.CustomTitleBar = hide;
                }
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Edits the native window style through Win32. Without the WS_SYSMENU bit, Windows draws
        /// no window menu or caption buttons. Hiding ANDs the style with the bit's complement to
        /// clear it, and showing ORs the bit back. Every other style bit is written back exactly as
        /// it was read.
        /// </summary>
        [ReactMethod]
        public void hideWindowTitleButton(int windowId, bool hide, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 11"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                var hwnd = new WindowInteropHelper(window).Handle;
                if (hide)
                {
                    WindowsAPI.SetWindowLong(hwnd, WindowsAPI.GWL_STYLE, WindowsAPI.GetWindowLong(hwnd, WindowsAPI.GWL_STYLE) & ~WindowsAPI.WS_SYSMENU);
                }
                else
                {
                    WindowsAPI.SetWindowLong(hwnd, WindowsAPI.GWL_STYLE, WindowsAPI.GetWindowLong(hwnd, WindowsAPI.GWL_STYLE) | WindowsAPI.WS_SYSMENU);
                }

                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Returns the working area of the monitor that holds the window, meaning the screen minus
        /// taskbars, as WpfScreen computes it.
        /// </summary>
        [ReactMethod]
        public void getScreenWorkingArea(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 12"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                var screen = WpfScreen.GetScreenFrom(window);
                Rect rect = screen.WorkingArea;
                JObject result = new JObject();

                result["left"] = rect.Left;
                result["top"] = rect.Top;
                result["width"] = rect.Width;
                result["height"] = rect.Height;

                promise.Resolve(result);
            }));
        }

        /// <summary>
        /// Same result as getScreenWorkingArea, but for Application.Current.MainWindow. It takes no
        /// window id and has no reject path.
        /// </summary>
        [ReactMethod]
        public void getMainWindowScreenWorkingArea(IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = Application.Current.MainWindow;

                var screen = WpfScreen.GetScreenFrom(window);
                Rect rect = screen.WorkingArea;
                JObject result = new JObject();

                result["left"] = rect.Left;
                result["top"] = rect.Top;
                result["width"] = rect.Width;
                result["height"] = rect.Height;

                promise.Resolve(result);
            }));
        }

        /// <summary>
        /// Returns one entry per monitor, in the order WpfScreen.AllScreens yields them. No monitor
        /// id is attached, so entries are told apart only by their position in the array.
        /// </summary>
        [ReactMethod]
        public void getAllScreensWorkingArea(IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var resultArray = new JArray();
                var allScreens = WpfScreen.AllScreens();
                foreach (var screen in allScreens)
                {
                    var rect = screen.WorkingArea;
                    var result = new JObject();
                    result["left"] = rect.Left;
                    result["top"] = rect.Top;
                    result["width"] = rect.Width;
                    result["height"] = rect.Height;
                    resultArray.Add(result);
                }

                promise.Resolve(resultArray);
            }));
        }

        /// <summary>
        /// Same shape as getAllScreensWorkingArea but built from DeviceBounds, the whole monitor
        /// rather than the area left over after taskbars.
        /// </summary>
        [ReactMethod]
        public void getAllScreensBounds(IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var resultArray = new JArray();
                var allScreens = WpfScreen.AllScreens();
                foreach (var screen in allScreens)
                {
                    var rect = screen.DeviceBounds;
                    var result = new JObject();
                    result["left"] = rect.Left;
                    result["top"] = rect.Top;
                    result["width"] = rect.Width;
                    result["height"] = rect.Height;
                    resultArray.Add(result);
                }

                promise.Resolve(resultArray);
            }));
        }

        /// <summary>
        /// Runs on the calling thread, not the dispatcher. Logs a launch-time marker, then closes
        /// the splash with a 300 ms fade. If no splash screen is present, nothing else happens.
        /// </summary>
        [ReactMethod]
        public void hideLaunchSplash()
        {
            LaunchTimeProfiler.LogLaunchTimeProfileMessage("App JS loaded and hide launch splash");
            SplashScreen splashScreen = LaunchSplash.GetSplashScreen();
            if (splashScreen != null)
                splashScreen.Close(TimeSpan.FromMilliseconds(300));
        }

        /// <summary>
        /// Takes the next id, creates the host with that id added to initProps, wires its events
        /// and stores it in the map. All of this happens under one lock, so two creates can never
        /// take the same id. The promise is optional; when given, it resolves with the new id. For
        /// example, with the counter at 5 the window gets 5 and the counter becomes 6.
        /// </summary>
        [ReactMethod]
        public void createWindow(String title, Double x, Double y, Double width, Double height, String rootComponent, JObject initProps, int flags, IPromise promise = null)
        {
            LaunchTimeProfiler.LogLaunchTimeProfileMessage("Create window");
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    int windowId = s_lastWindowId++;
                    var newInitProps = addInitPropsWithWindowId(initProps, windowId);
                    var window = WindowHost.CreateWindow(windowId, title, new Rect(x, y, width, height), rootComponent, newInitProps, (WindowHost.CreateFlags)flags);
                    AttachWindowHostDelegates(window);
                    s_windowHostMap[windowId] = window;
                    
                    if(promise != null)
                    { 
                        promise.Resolve(windowId);
                    }
                }
            }));
        }

        /// <summary>
        /// Creates a window like createWindow, but the promise resolves only when the window ends,
        /// and it resolves with null rather than the id. A script that awaits this call therefore
        /// waits until the window closes.
        /// </summary>
        [ReactMethod]
        public void createWindowSync(String title, Double x, Double y, Double width, Double height, String rootComponent, JObject initProps, int flags, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    int windowId = s_lastWindowId++;
                    var newInitProps = addInitPropsWithWindowId(initProps, windowId);
                    var window = WindowHost.CreateWindow(windowId, title, new Rect(x, y, width, height), rootComponent, newInitProps, (WindowHost.CreateFlags)flags);
                    AttachWindowHostDelegates(window);

                    // The handler variable is assigned null first so the lambda can refer to
                    // itself when it unsubscribes after firing once.
                    EventHandler<WindowHostEventArgs> handler = null;
                    handler = (object sender, WindowHostEventArgs args) =>
                    {
                        promise.Resolve(null);
                        window.WindowHostEnd -= handler;
                    };

                    window.WindowHostEnd += handler;

                    s_windowHostMap[windowId] = window;
                }
            }));
        }

        /// <summary>
        /// Takes the same arguments as createWindow plus the window id to reuse. The promise is
        /// optional here as well, and it resolves with that id.
        /// </summary>
        [ReactMethod]
        public void restoreWindow(String title, Double x, Double y, Double width, Double height, String rootComponent, JObject initProps, int flags, int windowId, IPromise promise = null)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    // Uses the caller's id instead of the counter, so a window can reappear under
                    // an id the script already holds. An id still in the map is rejected, and the
                    // counter moves past the id so no later window is given it.
                    if (s_windowHostMap.ContainsKey(windowId))
                    {
                        // The null-conditional call skips the rejection when the caller gave no
                        // promise.
                        promise?.Reject(new Exception("Window exists"));
                        return;
                    }

                    var newInitProps = addInitPropsWithWindowId(initProps, windowId);
                    var window = WindowHost.CreateWindow(windowId, title, new Rect(x, y, width, height), rootComponent, newInitProps, (WindowHost.CreateFlags)flags);

                    AttachWindowHostDelegates(window);
                    s_windowHostMap[windowId] = window;
                    // For example, with the counter at 4, restoring id 9 sets it to 10. Restoring
                    // id 2 leaves it at 4, because the counter is already past 2.
                    s_lastWindowId = Math.Max(s_lastWindowId, windowId + 1);

                    if(promise != null)
                    { 
                        promise.Resolve(windowId);
                    }
                }
            }));
        }

        /// <summary>
        /// Takes no promise, and an unknown id is ignored without any error. Window.Close is called
        /// while m_lock is held. A lock statement entered again on the same thread succeeds, so an
        /// end handler running inside Close can still take m_lock.
        /// </summary>
        [ReactMethod]
        public void closeWindow(int windowId)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (s_windowHostMap.ContainsKey(windowId))
                    {
                        var windowHost = s_windowHostMap[windowId];
                        window = windowHost.NativeWindow;

                        // caution: s_windowHostMap will remove the windowHost object
                        // when trigger the window closed detal, synchronously.
                        //
                        if(window != null)
                        {
                            window.Close();
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// state is cast straight to WindowState with no range check. Script should pass the
        /// WindowState constants: 0 Normal, 1 Minimized, 2 Maximized.
        /// </summary>
        [ReactMethod]
        public void setWindowState(int windowId, int state, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 13"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }
                window.WindowState = (WindowState)state;
                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Resolves with the current state as the same int used by the WindowState constants.
        /// </summary>
        [ReactMethod]
        public void getWindowState(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 14"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                if (window != null)
                    promise.Resolve((int)window.WindowState);
                else
                    promise.Reject(new Exception("Window not exist 15"));
            }));
        }

        /// <summary>
        /// Shows a plain-style popup at the given rectangle, titled with the app title and owned by
        /// the window parentWindowId. The promise resolves with the host's EndResult once the popup
        /// ends, for example after endPopup or cancelPopup. It rejects with an exception that has
        /// no message if the host could not be created.
        /// </summary>
        [ReactMethod]
        public void popupView(int parentWindowId, Double x, Double y, Double width, Double height, String rootComponent, JObject initProps, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    Window parentWindow = null;
                    // The dictionary indexer throws for an unknown parent id, and the empty catch
                    // absorbs it. parentWindow then stays null and the popup is created without an
                    // owner.
                    try
                    {
                        var windowHost = s_windowHostMap[parentWindowId];
                        parentWindow = windowHost.NativeWindow;
                    }
                    catch (Exception)
                    {

                    }


                    // The id is taken before creation is attempted, so a failed creation still
                    // uses up one id.
                    int windowId = s_lastWindowId++;
                    var newInitProps = addInitPropsWithWindowId(initProps, windowId);

                    var window = WindowHost.CreatePopupWindow(windowId, parentWindow, AppCommonDefines.GetAppTitle(), new Rect(x, y, width, height), rootComponent, newInitProps, WindowHost.Style.Plane);
                    if (window == null)
                    {
                        promise.Reject(new Exception());
                        return;
                    }

                    AttachWindowHostDelegates(window);

                    EventHandler<WindowHostEventArgs> handler = null;
                    handler = (object sender, WindowHostEventArgs args) =>
                    {
                        promise.Resolve(args.EndResult);

                        // Clear Event
                        window.WindowHostEnd -= handler;
                    };

                    window.WindowHostEnd += handler;

                    s_windowHostMap[windowId] = window;
                }
            }));
        }

        /// <summary>
        /// Like popupView, but dialog style with a title from the caller. No position is taken: the
        /// rectangle passed to the host starts at 0,0, and only width and height come from script.
        /// </summary>
        [ReactMethod]
        public void popupDialog(int parentWindowId, String title, Double width, Double height, String rootComponent, JObject initProps, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    Window parentWindow = null;
                    try
                    {
                        var windowHost = s_windowHostMap[parentWindowId];
                        parentWindow = windowHost.NativeWindow;
                    }
                    catch (Exception)
                    {
                    }

                    int windowId = s_lastWindowId++;
                    var newInitProps = addInitPropsWithWindowId(initProps, windowId);
                    var window = WindowHost.CreatePopupWindow(windowId, parentWindow, title, new Rect(0, 0, width, height), rootComponent, newInitProps, WindowHost.Style.Dialog);
                    if (window == null)
                    {
                        promise.Reject(new Exception());
                        return;
                    }

                    AttachWindowHostDelegates(window);

                    EventHandler<WindowHostEventArgs> handler = null;
                    handler = (object sender, WindowHostEventArgs args) =>
                    {
                        promise.Resolve(args.EndResult);

                        // Clear Event
                        window.WindowHostEnd -= handler;
                    };

                    window.WindowHostEnd += handler;

                    s_windowHostMap[windowId] = window;
                }
            }));
        }

        /// <summary>
        /// Ends a popup with a null result. For an unknown id, TryGetValue leaves windowHost null
        /// and the null-conditional skips the call, so script sees no error.
        /// </summary>
        [ReactMethod]
        public void cancelPopup(int windowId)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    WindowHost windowHost;
                    s_windowHostMap.TryGetValue(windowId, out windowHost);
                    windowHost?.EndPopupWindow(null);
                }
            }));
        }

        /// <summary>
        /// Ends a popup with a result from script, which reaches the waiting popupView or
        /// popupDialog promise as EndResult. An unknown id makes the indexer throw; that exception,
        /// and any thrown by EndPopupWindow, is swallowed by the empty catch.
        /// </summary>
        [ReactMethod]
        public void endPopup(int windowId, JObject result)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (m_lock)
                {
                    try
                    {
                        var windowHost = s_windowHostMap[windowId];
                        windowHost?.EndPopupWindow(result);
                    }
                    catch (Exception)
                    {
                    }


                }
            }));
        }

        /// <summary>
        /// Closes nothing. It only emits onExit to script, with a null payload. Compare shutdown,
        /// which ends the application.
        /// </summary>
        [ReactMethod]
        public void exit()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit("onExit", null);
            }));
        }

        /// <summary>
        /// Ends the WPF application outright, with no notice sent to script first.
        /// </summary>
        [ReactMethod]
        public void shutdown()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Application.Current.Shutdown();
            }));


        }

        /// <summary>
        /// Runs on the calling thread without the dispatcher. Every host in the map is counted,
        /// including hidden windows and open popups.
        /// </summary>
        [ReactMethod]
        public void getWindowCount(IPromise promise)
        {
            lock (m_lock)
            {
                promise.Resolve(s_windowHostMap.Count);
            }
        }

        /// <summary>
        /// Resolves false on the first call in the process and true on every later call, because
        /// the flag is set right after the first answer is sent.
        /// </summary>
        [ReactMethod]
        public void isWindowFactoryInitialized(IPromise promise)
        {
            promise.Resolve(s_isWindowFactoryInitialized);
            if (!s_isWindowFactoryInitialized)
            {
                s_isWindowFactoryInitialized = true;
            }
        }

        /// <summary>
        /// An unknown id resolves false instead of rejecting. The window's native handle is
        /// compared with the Win32 foreground window, so the result is true only when this exact
        /// window is in the foreground.
        /// </summary>
        [ReactMethod]
        public void isForegroundWindow(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Resolve(false);
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }
                var hwnd = new WindowInteropHelper(window).Handle;
                var foreground = WindowsAPI.GetForegroundWindow();
                promise.Resolve(hwnd == foreground);
            }));
        }

        /// <summary>
        /// Looks for a window whose root component is componentName. The preferred id
        /// firstTryWindowId is checked first; if it is missing or shows another component, the map
        /// is scanned and the first match in enumeration order wins. For example, if window 3 shows
        /// a different component but window 7 matches, 7 is returned. -1 marks "none found", which
        /// leads to a rejection.
        /// </summary>
        [ReactMethod]
        public void getAnyWindowId(string componentName, int firstTryWindowId, IPromise promise)
        {
            lock (m_lock)
            {
                var id = -1;
                if (s_windowHostMap.ContainsKey(firstTryWindowId) && s_windowHostMap[firstTryWindowId].ComponentName == componentName)
                {
                    id = firstTryWindowId;
                }

                if (id == -1)
                {
                    var enumerator = s_windowHostMap.Keys.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        if (s_windowHostMap[enumerator.Current].ComponentName == componentName)
                        {
                            id = enumerator.Current;
                            break;
                        }
                    }
                }

                if (id == -1)
                {
                    promise.Reject(new Exception("No any existed windows"));
                }
                else
                {
                    promise.Resolve(id);
                }
            }
        }

        /// <summary>
        /// Only an AppWindow has IsFullscreen. For any other Window the call changes nothing and
        /// still resolves.
        /// </summary>
        [ReactMethod]
        public void setFullscreen(int windowId, bool isFullscreen, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = null;
                lock (m_lock)
                {
                    if (!s_windowHostMap.ContainsKey(windowId))
                    {
                        promise.Reject(new Exception("Window not exist 16"));
                        return;
                    }

                    WindowHost windowHost = s_windowHostMap[windowId];
                    window = windowHost.NativeWindow;
                }

                if (window is AppWindow)
                {
                    var appWindow = window as AppWindow;
                    appWindow.IsFullscreen = isFullscreen;
                }

                promise.Resolve(null);
            }));
        }

        /// <summary>
        /// Resolves true while the id is in the map, that is, from creation until the host's end
        /// event removes it. A hidden window still counts as existing.
        /// </summary>
        [ReactMethod]
        public void isWindowExist(int windowId, IPromise promise)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lock (m_lock)
                    {
                        promise.Resolve(s_windowHostMap.ContainsKey(windowId));
                    }
                }
            ));
        }

        #endregion
    }
}
