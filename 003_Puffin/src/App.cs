using System;
using System.Reflection;
using System.Windows.Shell;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using System.IO;
using Microsoft.Win32;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Net.Http;
using System.Globalization;
using System.Runtime.InteropServices;
using ReactNative;
using ReactNative.Modules.Launch;
using ReactNative.Bridge;
using System.ComponentModel;
using Puffin.CS;

namespace Puffin
{
    using ReactNative.Common;
    using System.Windows.Navigation;

    public class App : System.Windows.Application
    {
        static Mutex s_instanceMutex = null;
        static FieldInfo s_menuDropAlignmentField;
        static string[] s_arguments = null;

        // reference: CEF, /tests/common/client_switches.cc
        // command-line arguments for new window or incognito mode
        const string kArgNewWindow = "--cm-newWindow";
        const string kArgIncognito = "--cm-incognito";

        // command-line argument for "reset to factory"
        const string kArgRestToFactory = "--resetToFactory";

        // command-line argument for "enable chromoting in dev mode"
        const string kArgDevMode = "--devMode";

        // command-line arguments for hiding/showing the desktop icon
        const string kArgHideIcons = "--hide-icons";
        const string kArgShowIcons = "--show-icons";

        // command-line arguments for force default browser helper
        const string kArgMakeDefaultBrowser = "--make-default-browser";

        // command-line arguments and helpers for making debug dll loader.
        const string kArgSetDebugDllLoader = "--set-debug-dll-loader";
        const string kArgUnsetDebugDllLoader = "--unset-debug-dll-loader";
        const string kDebugGlobalFlagsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\puffin.exe";
        const string kDebugGlobalFlagsValue = "GlobalFlag";
        const int kDebugShowLoaderSnapsFlag = 0x00000002;
        const string kPuffinRegistryLaunchDebugValue = "LaunchDebug";

        // command-line argument for auto test with ipc
        const string kArgAutoTest = "--auto-test";

        const string kArgEndOptions = "--";

        // Debug output (attached to output_debug_string.exe)
        Process _debugProcess;
        MemoryMappedFile _debugOutputFile;
        EventWaitHandle _debugReadyEvent;
        EventWaitHandle _debugStopEvent;
        EventWaitHandle _debugDoneEvent;
        const int kDebugOutputFileSize = 1048576;

        /// <summary>
        /// App start with exceptions
        /// </summary>
        public const int ERROR_EXCEPTION = 2;

        // ReactNativeHost must be initialized prior to Run()
        readonly ReactNativeHost _host = new CS.MainReactNativeHost();

        public App()
        {
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            string cef_path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cef");
            WindowsAPI.SetDllDirectory(cef_path);

            string pathEnv = System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            string newPathEnv = cef_path.ToString();
            if (!string.IsNullOrEmpty(pathEnv))
                newPathEnv += Path.PathSeparator + pathEnv;
            Environment.SetEnvironmentVariable("PATH", newPathEnv);

            string appTitle = AppCommonDefines.GetAppTitle();
            bool permission = AppCommonDefines.IsOptInImprovePuffin;
            if (appTitle.Equals("Puffin") && permission)
            {
                if (File.Exists("CrashUploader.exe"))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.FileName = "CrashUploader.exe";
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.Arguments = System.Convert.ToString(Process.GetCurrentProcess().Id);
                    Process.Start(startInfo);

                }
            }

            // Process exception event for puffin
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
                (sender, args) =>
                {
                    try
                    {
                        Console.WriteLine("Unhandled exception occurs.");
                        OnUnhandledException(sender, (Exception)args.ExceptionObject);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Process unhanded exception failed.");
                    }
                });

            // Process wpf UI exception event for puffin
            Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(
                (sender, args) =>
                {
                    try
                    {
                        Console.WriteLine("Unhandled exception occurs.");
                        OnUnhandledException(sender, args.Exception);
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Process unhanded exception failed.");
                    }
                });

            // Make sure our popups align with menus and not with the mouse cursor
            // We set this regardless of accessibility flags because certain things work better when it's set.
            // See codereview.chromium.org/6936022 for the reasoning they used.
            s_menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.Static | BindingFlags.NonPublic);
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
            EnsureStandardPopupAlignment();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            EnableWebBrowserHiDPISupport();
            OnCreate(s_arguments != null ? s_arguments : e.Args);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            new LaunchCrashChecker().CleanupCrashCounter();

            if (s_instanceMutex != null)
            {
                /*
                 * The current instance of mutex was acquired, so it should
                 * also be released.
                 */
                s_instanceMutex.Close();
                s_instanceMutex = null;
            }
            base.OnExit(e);
        }

        void Application_Activated(object sender, EventArgs e)
        {
            _host.OnLeavingBackground();
            PuffinAPI.PuffinClientOnActivated();
        }

        void Application_Deactivated(object sender, EventArgs e)
        {
            _host.OnEnteredBackground();
            PuffinAPI.PuffinClientOnDeactivated();
        }

        void SetUpJumpTasks()
        {
            // define the jump tasks
            List<JumpTask> jumpTasks = new List<JumpTask>() {
                new JumpTask {
                    Title = "New Window",
                    Arguments = kArgNewWindow,
                    ApplicationPath = Process.GetCurrentProcess().MainModule.FileName
                },
                new JumpTask {
                    Title = "New Incognito Window",
                    Arguments = kArgIncognito,
                    ApplicationPath = Process.GetCurrentProcess().MainModule.FileName
                }
            };

            JumpList list = new JumpList(jumpTasks, false, false);

            JumpList.SetJumpList(Current, list);
        }

        void OnCreate(string[] arguments)
        {
            WindowsStorage.Initialize(Puffin.CS.AppCommonDefines.AppDataFolder);

            Properties["ReactNativeHost"] = _host;

            _host.OnResume(null);

            _host.ApplyArguments(String.Join(",", arguments));

            if (HasLocalSessionInstance())
            {
                CreateNewWindowFromExistInstance(arguments);
                Current.Shutdown();
            }
            else
            {
                // Jump list
                SetUpJumpTasks();

                LauncherModule.SetActivatedUrl(String.Join(" ", arguments));

                Window shellWindow = Current.MainWindow;
                if (shellWindow == null)
                {
                    // always hide the first window as CefSharp and CMA do not control active tab well.
                    shellWindow = new AppWindow
                    {
                        ShowActivated = false,
                        ShowInTaskbar = false,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        // do not specify width and height explicitly: default size
                        // see http://msdn.microsoft.com/en-us/library/system.windows.window.width
                        Width = 0,
                        Height = 0,
                        MinWidth = 0,
                        MinHeight = 0,
                        WindowStyle = WindowStyle.None
                    };
                    
                    RoutedEventHandler eventHandler = null;
                    shellWindow.Loaded += eventHandler = new RoutedEventHandler(
                        (object sender, RoutedEventArgs e) => {
                            shellWindow.Loaded -= eventHandler;
                            shellWindow.Hide();
                    });

                    Current.MainWindow = shellWindow;
                    shellWindow.Show();
                }

                Frame rootFrame = shellWindow.Content as Frame;
                if (rootFrame == null)
                {
                    rootFrame = new Frame();
                    rootFrame.NavigationFailed += OnNavigationFailed;
                    shellWindow.Content = rootFrame;
                }

                if (rootFrame.Content == null)
                {
                    // initial
                    JObject reactProps = MapArgumentsToReactProps(arguments);
                    reactProps["noRestoreActiveTab"] = new LaunchCrashChecker().HasLaunchCrash;

                    // Top window only created at Startup
                    reactProps["windowId"] = "__ROOT__";
                    
                    rootFrame.Content = new Page
                    {
                        Content = _host.OnCreate(reactProps)
                    };
                }
            }
        }

        void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            throw new Exception("Failed to load Page...");
        }

        bool HasLocalSessionInstance()
        {
            // get the assembly guid
            string guid = ((GuidAttribute)Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();

            // Local\ keeps the mutex to this session, where the window hand-off can reach the
            // running copy; another user's copy does not stop this one.
            string appInstanceUID = string.Format("Local\\{{{0}}}", guid);

            bool createdNew = true;
            s_instanceMutex = new Mutex(false, appInstanceUID, out createdNew);

            return !createdNew;
        }

        void CreateNewWindowFromExistInstance(string[] arguments)
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);   
            foreach (Process process in processes)
            {
                if (process.Id == current.Id || process.SessionId != current.SessionId)
                    continue;
                
                JObject reactProps = MapArgumentsToReactProps(arguments);
                WindowsAPI.COPYDATASTRUCT cds = new WindowsAPI.COPYDATASTRUCT();
                try
                {
                    ReactPropsMarshaller.PackAsCopyDataStruct(reactProps, out cds);
                    WindowsAPI.SendMessage(process.MainWindowHandle, 
                        (uint)WindowsAPI.WM.COPYDATA, current.MainWindowHandle, ref cds);
                }
                finally
                {
                    ReactPropsMarshaller.FreeCopyDataStruct(ref cds);
                }
                break;
            }
        }

        JObject MapArgumentsToReactProps(string[] arguments)
        {
            JObject reactProps = new JObject();

            for (int i = 0; i < arguments.Length; ++i)
            {
                string argument = arguments[i];
                if (argument == "remoteDebugging")
                {
                    ++i; //skip extra argument
                }
                else if (argument == kArgRestToFactory)
                {
                    reactProps["resetToFactory"] = true;
                }
                else if (argument == kArgDevMode)
                {
                    reactProps["devMode"] = true;
                }
                else if (argument == kArgNewWindow)
                {
                    reactProps["newWindow"] = true;
                }
                else if (argument == kArgIncognito)
                {
                    reactProps["incognitoMode"] = true;
                }
                else if (argument == kArgHideIcons)
                {
                    string uninstallApp = AppDomain.CurrentDomain.BaseDirectory + "unins000.exe";
                    try
                    {
                        Process.Start(uninstallApp);
                    }
                    catch (Exception)
                    {
                    }
                    Current.Shutdown();
                }
                else if (argument == kArgShowIcons)
                {
                    Current.Shutdown();
                }
                else if (argument == kArgMakeDefaultBrowser)
                {
                    ShellUtil.SetDefaultBrowser();
                    Current.Shutdown();
                }
                else if (argument == kArgSetDebugDllLoader)
                {
                    SetDebugDllLoader();
                    Current.Shutdown();
                }
                else if (argument == kArgUnsetDebugDllLoader)
                {
                    UnsetDebugDllLoader();
                    Current.Shutdown();
                }
                else if (argument == kArgAutoTest)  // example: puffin.exe --auto-test C:/AutoTest/autotest_sample.dll
                {
                    if (++i < arguments.Length)
                        reactProps["autoTest"] = arguments[i];
                }
                else if (argument == kArgEndOptions)
                {
                    if (++i < arguments.Length)
                        reactProps["initialURL"] = arguments[i];
                    break;
                }
                else if (argument.Length > 0 && argument[0] != '-')
                {
                    reactProps["initialURL"] = argument;
                }
            }

            return reactProps;
        }

        // Upload unhandled exception
        void OnUnhandledException(object sender, Exception exception)
        {
            string appTitle = Puffin.CS.AppCommonDefines.GetAppTitle();
            if (!appTitle.Equals("Puffin"))
            {
                /* Do nothing */
            }
            else
            {
                bool permission = Puffin.CS.AppCommonDefines.IsOptInImprovePuffin;
                if (!permission)
                    return;
                
                var client = new HttpClient();
                List<KeyValuePair<string, string>> param = new List<KeyValuePair<string, string>>();

                // get UTC time
                var timeUtc = System.DateTime.Now.ToUniversalTime();
                var origin = new DateTime(1970, 1, 1);
                string os = Environment.OSVersion.ToString();
                string device = AppCommonDefines.DeviceId;

                int time = (int)timeUtc.Subtract(origin).TotalSeconds;
                int key = (os.Length + Regex.Matches(device, "3").Count * 3 + time)
                        % 2016 + 525 + (int)(new DateTime(timeUtc.Year, timeUtc.Month, 1).Subtract(origin)).TotalSeconds;

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

                string description = "";
                foreach (System.Collections.DictionaryEntry entry in exception.Data)
                {
                    description += string.Format("{0}: {1}\n", entry.Key, entry.Value);
                }

                List<int> offsets = new List<int>();
                StackTrace trace = new StackTrace(exception);
                foreach (StackFrame frame in trace.GetFrames())
                {
                    offsets.Add(frame.GetILOffset());
                }

                // package the params
                param.Add(new KeyValuePair<string, string>("version", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion));
                param.Add(new KeyValuePair<string, string>("user", device));
                param.Add(new KeyValuePair<string, string>("os", os));
                param.Add(new KeyValuePair<string, string>("time", time.ToString()));
                param.Add(new KeyValuePair<string, string>("message", exception.Message));
                param.Add(new KeyValuePair<string, string>("stack", exception.StackTrace));
                param.Add(new KeyValuePair<string, string>("offsets", string.Join(",", offsets)));
                param.Add(new KeyValuePair<string, string>("key", key.ToString()));
                if (description.Length > 0)
                    param.Add(new KeyValuePair<string, string>("desc", description));

                HttpResponseMessage result = client.PostAsync("https://crashreports.example/api/uploadCSException.php", new LongFormUrlEncodedContent(param)).Result;

                Console.WriteLine(string.Format("Upload Exception: {0}", result.StatusCode));
                Console.WriteLine(result.Content.ReadAsStringAsync().Result);
                
            }           
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.Activated += new System.EventHandler(this.Application_Activated);
            this.Deactivated += new System.EventHandler(this.Application_Deactivated);
        }

        [STAThreadAttribute()]
        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        internal static void EnableWebBrowserHiDPISupport()
        {
            var appName = System.IO.Path.GetFileName(
                Process.GetCurrentProcess().MainModule.FileName
            );

            SetBrowserFeatureControlKey("FEATURE_96DPI_PIXEL", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_BROWSER_EMULATION", appName, 0);
        }

        internal static void SetBrowserFeatureControlKey(string feature, string appName, uint value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\" + feature,
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                key.SetValue(appName, value, RegistryValueKind.DWord);
            }
        }

        RegistryKey GetDebugGlobalFlagsKey(bool writable)
        {
            try
            {
                return Registry.LocalMachine.OpenSubKey(kDebugGlobalFlagsKey, writable);
            }
            catch (Exception)
            {
                return null;
            }
        }
        RegistryKey GetPuffinKey(bool writable)
        {
            try
            {
                string appTitle = AppCommonDefines.GetAppTitle();
                string subkey = @"Software\ZenraTro\" + appTitle;
                return Registry.CurrentUser.OpenSubKey(subkey, writable);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool IsDebugDllLoader()
        {
            bool isDebugDllLoader = false;
            try
            {
                RegistryKey puffinKey = GetPuffinKey(false);
                object oLaunchDebug = puffinKey.GetValue(kPuffinRegistryLaunchDebugValue, 0);
                isDebugDllLoader = Convert.ToBoolean(oLaunchDebug);
            }
            catch (Exception)
            {
            }
            return isDebugDllLoader;
        }

        public bool SetDebugDllLoader()
        {
            try
            {
                RegistryKey puffinKey = GetPuffinKey(true) ?? Registry.CurrentUser.CreateSubKey(@"Software\ZenraTro\" + AppCommonDefines.GetAppTitle());
                puffinKey.SetValue(kPuffinRegistryLaunchDebugValue, 1);
            }
            catch (Exception)
            {
            }

            try
            {
                RegistryKey gflagsKey = GetDebugGlobalFlagsKey(true) ?? Registry.LocalMachine.CreateSubKey(kDebugGlobalFlagsKey);
                object oFlags = gflagsKey.GetValue(kDebugGlobalFlagsValue);
                int flags = 0;
                if (oFlags is string)
                    flags = Convert.ToInt32((string)oFlags, 16);
                flags |= kDebugShowLoaderSnapsFlag;
                string sflags = "0x" + flags.ToString("X8");
                gflagsKey.SetValue(kDebugGlobalFlagsValue, sflags);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool UnsetDebugDllLoader()
        {
            try
            {
                RegistryKey puffinKey = GetPuffinKey(true);
                puffinKey.DeleteValue(kPuffinRegistryLaunchDebugValue);
            }
            catch (Exception)
            {
            }

            try
            {
                RegistryKey gflagsKey = GetDebugGlobalFlagsKey(true);
                object oFlags = gflagsKey.GetValue(kDebugGlobalFlagsValue);
                int flags = 0;
                if (oFlags is string)
                    flags = Convert.ToInt32((string)oFlags, 16);
                flags &= ~kDebugShowLoaderSnapsFlag;
                if (flags != 0)
                {
                    string sflags = "0x" + flags.ToString("X8");
                    gflagsKey.SetValue(kDebugGlobalFlagsValue, sflags);
                }
                else
                {
                    gflagsKey.DeleteValue(kDebugGlobalFlagsValue);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool BeginDebugOutput()
        {
            bool success = false;

            if (_debugProcess != null) // already started
                return success;

            try
            {
                _debugOutputFile = MemoryMappedFile.CreateNew("PuffinDebugOutput", kDebugOutputFileSize);
                _debugReadyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugReady");
                _debugStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugStop");
                _debugDoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugDone");

	            ProcessStartInfo startInfo = new ProcessStartInfo();

                _debugProcess = new Process();
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.Arguments = System.Convert.ToString(Process.GetCurrentProcess().Id);
                startInfo.FileName = "DbgMonitor.exe";

                _debugProcess.StartInfo = startInfo;

                success = _debugProcess.Start();
                _debugReadyEvent.WaitOne(3000);
            }
            catch (Exception)
            {
            }

            return success;
        }

        public string EndDebugOutput()
        {
            if (_debugProcess == null) // never started
                return "";

            string output = "";

            _debugStopEvent.Set();
            if (_debugDoneEvent.WaitOne(3000))
            {
                using (var accessor = _debugOutputFile.CreateViewStream(0, kDebugOutputFileSize))
                {
                    StreamReader reader = new StreamReader(accessor);
                    StringWriter writer = new StringWriter();
                    while (reader.Peek() > 0)
                        writer.Write((char)reader.Read());
                    output = writer.ToString();
                }
            }

            // release the session, so a later BeginDebugOutput can start another
            _debugProcess.Dispose();
            _debugProcess = null;
            _debugOutputFile.Dispose();
            _debugReadyEvent.Dispose();
            _debugStopEvent.Dispose();
            _debugDoneEvent.Dispose();

            return output;
        }

        void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EnsureStandardPopupAlignment();
        }

        private static void EnsureStandardPopupAlignment()
        {
            if (SystemParameters.MenuDropAlignment && s_menuDropAlignmentField != null)
            {
                s_menuDropAlignmentField.SetValue(null, false);
            }
        }

        public static int Run(string arguments)
        {
            /* To enable C# ParallelExtension */
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            if (arguments != "")
            {
                JArray array = JArray.Parse(arguments);
                s_arguments = array.ToObject<string[]>();
            }

            // start wpf application
            try
            {
                App.Main();
            }
            catch (Exception)
            {
                return ERROR_EXCEPTION;
            }

            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            return 0;
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            // Check for assemblies already loaded
            foreach (Assembly assembly in assemblies)
            {
                if (assembly.FullName == args.Name)
                {
                    return assembly;
                }
            }

            string executingAssemblyPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AssemblyName name = new AssemblyName(args.Name);
            string assemblyPath = System.IO.Path.Combine(executingAssemblyPath, name.Name + ".dll");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFrom(assemblyPath);
            }

            return null;
        }
    }
}
