/*
 * Starts the WPF application that hosts a React Native interface, and handles single-instance
 * hand-off, command-line flags, crash reporting and some debugging registry switches. The
 * constructor sets the working directory, may start a crash uploader, hooks the
 * unhandled-exception handlers and fixes popup-menu alignment. OnStartup writes browser
 * feature-control registry values and passes the arguments from Run, or else from the startup
 * event, to OnCreate. OnCreate either forwards the parsed arguments to a running copy in the same
 * session over WM_COPYDATA and shuts down, or shows a splash screen and hosts the root React view
 * in a hidden shell window. BeginDebugOutput and EndDebugOutput share named kernel objects with a
 * monitor process and must be called in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Shell;
using Newtonsoft.Json.Linq;
using PuffinPackage.Common;
using ReactNative;
using ReactNative.Bridge;
using ReactNative.Common;
using ReactNative.Modules.Launch;
using ReactNative.Shell;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using Puffin.CS;
using System.Reactive.Linq;

namespace Puffin
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		/// <summary>
		/// Created by HasLocalSessionInstance and closed in OnExit; while this process holds the
		/// named mutex, later launches in the session see createdNew as false.
		/// </summary>
		private static System.Threading.Mutex s_instanceMutex;

		/// <summary>
		/// Set only by Run from a JSON array; when it is non-null, OnStartup uses it instead of the
		/// startup event's arguments.
		/// </summary>
		private static string[] s_arguments;
		/// <summary>
		/// Private static field of SystemParameters, looked up by reflection in the constructor;
		/// when it is null, EnsureStandardPopupAlignment does nothing.
		/// </summary>
		private static FieldInfo s_menuDropAlignmentField;

		/// <summary>
		/// Flags are matched by exact, case-sensitive equality in OnCreate and
		/// MapArgumentsToReactProps; kArgEndOptions stops parsing and takes the next argument as
		/// the URL.
		/// </summary>
		private const string kArgIncognito = "--cm-incognito";
		private const string kArgRestToFactory = "--resetToFactory";
		private const string kArgDevMode = "--devMode";
		private const string kArgHideIcons = "--hide-icons";
		private const string kArgShowIcons = "--show-icons";
		private const string kArgsProfileLaunchTime = "--profile-launch-time";
		private const string kArgMakeDefaultBrowser = "--make-default-browser";
		private const string kArgSetDebugDllLoader = "--set-debug-dll-loader";
		private const string kArgUnsetDebugDllLoader = "--unset-debug-dll-loader";
		private const string kArgAutoTest = "--auto-test";
		private const string kArgNoWelcome = "--no-welcomePage";
		private const string kArgEndOptions = "--";

		/// <summary>
		/// HKLM Image File Execution Options key for the executable; its GlobalFlag value is a hex
		/// string that SetDebugDllLoader and UnsetDebugDllLoader change one bit at a time.
		/// </summary>
		private const string kDebugGlobalFlagsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\puffin.exe";
		private const string kDebugGlobalFlagsValue = "GlobalFlag";
		private const int kDebugShowLoaderSnapsFlag = 0x00000002;

		/// <summary>
		/// Value under the app's HKCU key; IsDebugDllLoader reads a missing value as 0, which means
		/// false.
		/// </summary>
		private const string kPuffinRegistryLaunchDebugValue = "LaunchDebug";

		/// <summary>
		/// State of one debug-output session: BeginDebugOutput sets these and EndDebugOutput
		/// releases them, and a non-null _debugProcess marks a session in progress.
		/// </summary>
		private Process _debugProcess = null;
		private MemoryMappedFile _debugOutputFile = null;
		private EventWaitHandle _debugReadyEvent = null;
		private EventWaitHandle _debugStopEvent = null;
		private EventWaitHandle _debugDoneEvent = null;

		/// <summary>
		/// 1 MiB, used both as the size of the shared mapping and as the size of the view that
		/// EndDebugOutput reads.
		/// </summary>
		private const int kDebugOutputFileSize = 1048576;

		/// <summary>
		/// Run returns this when Main throws, and 0 otherwise.
		/// </summary>
		public const int ERROR_EXCEPTION = 2;

		/// <summary>
		/// The one host for the app; OnCreate stores it in Properties["ReactNativeHost"], where
		/// SharedReactPage picks up its ReactInstanceManager.
		/// </summary>
		readonly ReactNativeHost _host = new Puffin.CS.MainReactNativeHost();

		public App()
		{
			// Relative paths used later, such as the uploader, "splash.gif" and the debug monitor,
			// resolve against the executable's folder because of this.
			Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			// The uploader gets this process id, the app title and the device id as
			// space-separated arguments, and this code keeps no handle to the started process.
			if (AppCommonDefines.IsOptInImprovePuffin && File.Exists("CrashUploader.exe"))
			{
				var startInfo = new ProcessStartInfo();
				startInfo.CreateNoWindow = true;
				startInfo.UseShellExecute = false;
				startInfo.FileName = "CrashUploader.exe";
				startInfo.WindowStyle = ProcessWindowStyle.Hidden;
				startInfo.Arguments = Convert.ToString(Process.GetCurrentProcess().Id) + " " + AppCommonDefines.GetAppTitle() + " " + AppCommonDefines.DeviceId;
				var process = Process.Start(startInfo);
			}

			// Covers exceptions that reach the AppDomain from any thread; if reporting itself
			// throws, only a console line is written.
			AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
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
			};

			// Covers dispatcher-thread exceptions; args.Handled stays false, so WPF's default
			// handling still runs after the report.
			Current.DispatcherUnhandledException += (sender, args) =>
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
			};

			// We would like to have standard behavior for pop up menu alignment, we want to be
			// able to change it at runtime.
			s_menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
			// Any system-parameter change re-runs the alignment check, since MenuDropAlignment can
			// turn true again later.
			SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
			EnsureStandardPopupAlignment();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// Emulation of HiDPI support with IE7.
			EnableWebBrowserHiDPISupport();

			// If our process is started by others, e.Args will be the right parameters.
			// But if we start the process ourselves, some of these parameters don't go
			// here, so we should grab them with Process.GetCurrentProcess when we don't 
			// have argument for OnCreate.
			OnCreate(s_arguments ?? e.Args);			
		}

		protected override void OnExit(ExitEventArgs e)
		{
			// Clears the counter that LaunchCrashChecker keeps; OnCreate reads HasLaunchCrash from
			// the same checker to set noRestoreActiveTab.
			new LaunchCrashChecker(AppCommonDefines.GetAppTitle()).CleanupCrashCounter();
			if (s_instanceMutex != null)
			{
				s_instanceMutex.Close();
				s_instanceMutex = null;
			}

			base.OnExit(e);
			// The process is killed right after base.OnExit, so nothing queued after this point
			// gets to run.
			Process.GetCurrentProcess().Kill();
		}

		private void Application_Activated(object sender, EventArgs e)
		{
			// Activation and deactivation go both to the React host and to PuffinAPI, with the
			// host called first.
			_host.OnLeavingBackground();
			PuffinAPI.PuffinClientOnActivated();

		}

		private void Application_Deactivated(object sender, EventArgs e)
		{
			_host.OnEnteredBackground();
			PuffinAPI.PuffinClientOnDeactivated();
		}

		private void SetUpJumpTasks()
		{
			// Two taskbar jump-list tasks that relaunch this executable, the second with the
			// incognito flag; a relaunch reaches OnCreate, which forwards it to the running copy.
			var jumpList = new List<JumpTask>()
			{
				new JumpTask {
					Title = "New Window",
					ApplicationPath = Process.GetCurrentProcess().MainModule.FileName
				},
				new JumpTask {
					Title = "New Incognito Window",
					Arguments = kArgIncognito,
					ApplicationPath = Process.GetCurrentProcess().MainModule.FileName
				},
			};

			// Both booleans are false, so the frequent and recent categories are not shown in the
			// jump list.
			var jump = new JumpList(jumpList, false, false);
			JumpList.SetJumpList(Application.Current, jump);
		}

		/// <summary>
		/// Profiling, storage, host resume and ApplyArguments all run before the single-instance
		/// check, so they also run in a copy that only forwards and quits. Because the method is
		/// async void, an exception after the await goes to the dispatcher handler.
		/// </summary>
		private async void OnCreate(string[] arguments)
		{
			// The profiler is initialised before the first log message so that message is
			// recorded.
			foreach (var arg in arguments)
				if (arg == kArgsProfileLaunchTime)
					global::PuffinPackage.Common.LaunchTimeProfiler.Init();

			global::PuffinPackage.Common.LaunchTimeProfiler.LogLaunchTimeProfileMessage("Loaded App assembly");
			WindowsStorage.Initialize(AppCommonDefines.AppDataFolder);
			Properties["ReactNativeHost"] = _host;
			_host.OnResume(null);
			// The arguments are joined with commas here but with spaces for SetActivatedUrl; for
			// example, ["--devMode","a.com"] gives "--devMode,a.com" here and "--devMode a.com"
			// there.
			_host.ApplyArguments(String.Join(",", arguments));
			
			// A second launch in the session sends its parsed props to the running copy and shuts
			// down without building any UI.
			if (this.HasLocalSessionInstance())
			{
				this.CreateNewWindowFromExistInstance(arguments);
				Application.Current.Shutdown();
				return;
			}

			LaunchSplash.SetSplashScreen(new SplashScreen("splash.gif"));
			LaunchSplash.GetSplashScreen().Show(false);

			SetUpJumpTasks();			
			LauncherModule.SetActivatedUrl(String.Join(" ", arguments));

			// Because every bit of our UI is generated by React now, we can't declare a main window
			// in XAML. So we use a wrapper window instead.
			var shellWindow = Application.Current.MainWindow;
			if (shellWindow == null)
			{
				// A zero-size, borderless window kept out of the taskbar that exists only to own
				// the Frame; the Loaded handler unsubscribes itself and hides the window, so it
				// runs once.
				shellWindow = new AppWindow
				{
					ShowActivated = false,
					ShowInTaskbar = false,

					WindowStartupLocation = WindowStartupLocation.CenterScreen,
					Width = 0,
					Height = 0,
					MinWidth = 0,
					MinHeight = 0,

					// Only the React root loaded first should have border, so others will not
					// cause flickering while loading.
					WindowStyle = WindowStyle.None
				};

				RoutedEventHandler loaded = null;
				loaded = (sender, e) =>
				{
					shellWindow.Loaded -= loaded;
					shellWindow.Hide();
				};
				shellWindow.Loaded += loaded;
				Application.Current.MainWindow = shellWindow;
				shellWindow.Show();
			}

			// An existing Frame in the main window is reused, and a new one is created only when
			// none is there.
			var rootFrame = shellWindow.Content as Frame;
			if (rootFrame == null)
			{
				rootFrame = new Frame();
				rootFrame.NavigationFailed += OnNavigationFailed;
				shellWindow.Content = rootFrame;
			}

			// Only an empty Frame is filled, so an existing root view is never replaced; the React
			// context must exist before _host.OnCreate builds the view.
			if (rootFrame.Content == null)
			{
				await _host.ReactInstanceManager.CreateReactContextAsync(CancellationToken.None);
				global::PuffinPackage.Common.LaunchTimeProfiler.LogLaunchTimeProfileMessage("Loaded React bridge and context");
				var props = MapArgumentsToReactProps(arguments);
				// The props are built from the arguments first, then noRestoreActiveTab and the
				// "__ROOT__" window id are added, overwriting any keys of the same name.
				props["noRestoreActiveTab"] = new LaunchCrashChecker(AppCommonDefines.GetAppTitle()).HasLaunchCrash;
				props["windowId"] = "__ROOT__";
				rootFrame.Content = new Page { Content = _host.OnCreate(props) };
			}
		}

		private void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
		{
			// The exception reaches the DispatcherUnhandledException handler that the constructor
			// registered.
			throw new Exception("Failed to load Page...");
		}

		// Copied from WindowsFormsExtensions.
		private bool HasLocalSessionInstance()
		{
			// The mutex name comes from the assembly's GuidAttribute: a GUID g gives "Local\{g}".
			// GetValue(0) throws if the attribute is absent.
			string guid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();
			// The Local\ prefix keeps the mutex to this session, so only a copy that the window
			// lookup below can reach counts, and another user's copy does not stop this one.
			string mutexName = string.Format("Local\\{{{0}}}", guid);
			bool createdNew = true;
			try
			{
				s_instanceMutex = new System.Threading.Mutex(false, mutexName, out createdNew);
			}
			catch (Exception)
			{
				// While we failed to generate a Mutex with our GUid, still consider this is the primary instance.
				s_instanceMutex = null;
				// When creating the mutex throws, createdNew is false, so the method returns true
				// and the launch takes the forwarding path.
				createdNew = false;
			}

			// True means another process in this session already created the mutex.
			return !createdNew;
		}

		private void CreateNewWindowFromExistInstance(string[] arguments)
		{
			const int WM_COPYDATA = 0x004A;

			Process currentProcess = Process.GetCurrentProcess();
			IntPtr targetWindowHandler = IntPtr.Zero;
			long biggestTotalProcessorTimeTicks = 0;

			// Among the other processes with the same name in the same session, the one with the
			// most processor time is chosen: with 5 and 9 ticks, the 9-tick process's window is
			// used. A process whose times cannot be read counts as 0 and can never win the strict
			// comparison.
			foreach (var proc in Process.GetProcessesByName(currentProcess.ProcessName))
			{
				if (proc.Id != currentProcess.Id && proc.SessionId == currentProcess.SessionId)
				{
					long totalProcessorTimeTicks = 0;
					IntPtr mainWindowHandle = IntPtr.Zero;

					try
					{
						totalProcessorTimeTicks = proc.TotalProcessorTime.Ticks;
						mainWindowHandle = proc.MainWindowHandle;
					}
					catch (Exception)
					{
						totalProcessorTimeTicks = 0;
						mainWindowHandle = IntPtr.Zero;
					}

					// Pick up another process that consumes most processor time cause
					// this is the possible obstructed main process.
					if (totalProcessorTimeTicks > biggestTotalProcessorTimeTicks)
					{
						biggestTotalProcessorTimeTicks = totalProcessorTimeTicks;
						targetWindowHandler = mainWindowHandle;
					}
				}
			}

			// When no process qualifies, or the winner has no main window handle, nothing is sent,
			// and OnCreate still shuts down.
			if (targetWindowHandler != IntPtr.Zero)
			{
				JObject argObject = MapArgumentsToReactProps(arguments);
				WindowsAPI.COPYDATASTRUCT cds = default(WindowsAPI.COPYDATASTRUCT);
				try
				{
					// The props are packed into unmanaged memory. SendMessage blocks until the
					// target has processed the message, so freeing the memory in finally is done
					// only after the data has been read, and it also runs if sending throws.
					ReactPropsMarshaller.PackAsCopyDataStruct(argObject, out cds);
					WindowsAPI.SendMessage(targetWindowHandler, WM_COPYDATA, currentProcess.MainWindowHandle, ref cds);
				}
				finally
				{
					ReactPropsMarshaller.FreeCopyDataStruct(ref cds);
				}
			}
		}

		/// <summary>
		/// Reads the arguments left to right into props; action flags call Shutdown and the loop
		/// goes on, and unknown dash options are ignored. For example,
		/// ["--devMode","a.com","--","-x"] gives devMode true and initialURL "-x".
		/// </summary>
		private JObject MapArgumentsToReactProps(string[] arguments)
		{
			JObject props = new JObject();
			for (int i = 0; i < arguments.Length; i++)
			{
				var arg = arguments[i];
				// "remoteDebugging" skips itself and the argument after it.
				if (arg == "remoteDebugging")
				{
					i += 1;
				}
				else if (arg == kArgRestToFactory)
				{
					props["resetToFactory"] = true;
				}
				else if (arg == kArgDevMode)
				{
					props["devMode"] = true;
				}
				else if (arg == kArgIncognito)
				{
					props["incognitoMode"] = true;
				}
				else if (arg == kArgHideIcons)
				{
					// 'Hide Icons' should uninstall Puffin.
					string path = AppDomain.CurrentDomain.BaseDirectory + @"unins000.exe";
					try
					{
						Process.Start(path);
					}
					catch (Exception)
					{ }

					Application.Current.Shutdown();
				}
				else if (arg == kArgShowIcons)
				{
					// JS Bundle already handled iconShowing. Do nothing here.
					Application.Current.Shutdown();
				}
				else if (arg == kArgMakeDefaultBrowser)
				{
					ShellUtil.SetDefaultBrowser();
					Application.Current.Shutdown();
				}
				else if (arg == kArgSetDebugDllLoader)
				{
					SetDebugDllLoader();
					Application.Current.Shutdown();
				}
				else if (arg == kArgUnsetDebugDllLoader)
				{
					UnsetDebugDllLoader();
					Application.Current.Shutdown();
				}
				else if (arg == kArgAutoTest)
				{
					// Takes the next argument as the value, so ["--auto-test","s1"] gives autoTest
					// "s1"; at the end of the list the flag is ignored.
					if (++i < arguments.Length)
						props["autoTest"] = arguments[i];
				}
				else if (arg == kArgNoWelcome)
				{
					props["noWelcome"] = true;
				}
				else if (arg == kArgEndOptions)
				{
					// The argument after "--" becomes initialURL even if it starts with '-', and
					// it overwrites any earlier bare URL.
					if (++i < arguments.Length)
						props["initialURL"] = arguments[i];
					break;
				}
				else if (arg.Length > 0 && arg[0] != '-')
				{
					props["initialURL"] = arg;
				}
			}
			return props;
		}

		private void OnUnhandledException(object sender, Exception exception)
		{
			if (!AppCommonDefines.IsOptInImprovePuffin)
				return;

			// Nothing is sent unless the user has opted in; the report is a form post that blocks
			// this thread until the response arrives.
			HttpClient httpClient = new HttpClient();
			List<KeyValuePair<string, string>> nameValueCollection = new List<KeyValuePair<string, string>>();

			DateTime now	 	= DateTime.Now.ToUniversalTime();
			DateTime utc1970 	= new DateTime(1970, 1, 1);
			string user		 	= AppCommonDefines.DeviceId;

			// Whole seconds since 1970, computed from the UTC time and cast to Int32.
			Int32 timeInSec		= (Int32)(now.Subtract(utc1970)).TotalSeconds;
			// The OS string length, plus 3 for each '3' in the device id, plus the seconds, taken
			// modulo 2016, then plus 525 and the seconds at the start of the month. For example,
			// length 10, two '3's and 1000 seconds give 1016 + 525 = 1541 before the month seconds
			// are added.
			Int32 key			= (SystemInfo.OSVersion.Length + Regex.Matches(user, "3").Count * 3 + timeInSec) % 2016 + 525 + (Int32)((new DateTime(now.Year, now.Month, 1)).Subtract(utc1970)).TotalSeconds;

			Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");

			String desc = SystemInfo.GetDescription();
			// Each exception.Data entry is added to the description as a "key: value" line.
			foreach (DictionaryEntry data in exception.Data)
			{
				desc += string.Format("{0}: {1}\n", data.Key, data.Value);
			}

			List<int> offsets = new List<int>();
			// One IL offset per stack frame of the exception; they are sent joined with commas as
			// "offsets".
			StackTrace stack = new StackTrace(exception);
			foreach (var frame in stack.GetFrames())
			{
				offsets.Add(frame.GetILOffset());
			}

			nameValueCollection.Add(new KeyValuePair<string, string>("version", FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion));
			nameValueCollection.Add(new KeyValuePair<string, string>("user", user));
			nameValueCollection.Add(new KeyValuePair<string, string>("os", SystemInfo.OSVersion));
			nameValueCollection.Add(new KeyValuePair<string, string>("mfr", SystemInfo.Manufacturer));
			nameValueCollection.Add(new KeyValuePair<string, string>("model", SystemInfo.Model));
			nameValueCollection.Add(new KeyValuePair<string, string>("time", timeInSec.ToString()));
			nameValueCollection.Add(new KeyValuePair<string, string>("message", exception.Message));
			nameValueCollection.Add(new KeyValuePair<string, string>("stack", exception.StackTrace));
			nameValueCollection.Add(new KeyValuePair<string, string>("offsets", String.Join(",", offsets)));
			nameValueCollection.Add(new KeyValuePair<string, string>("key", key.ToString()));
			nameValueCollection.Add(new KeyValuePair<string, string>("desc", desc));
			
			// The body is encoded by LongFormUrlEncodedContent; the status and the response body
			// are then written to the console.
			var response = httpClient.PostAsync(AppCommonDefines.CrashReportServer + "/api/papaya/uploadCSException.php", new LongFormUrlEncodedContent(nameValueCollection)).Result;

			Console.WriteLine(string.Format("Upload Exception: {0}", response.StatusCode));
			Console.WriteLine(response.Content.ReadAsStringAsync().Result);
		}

		internal static void EnableWebBrowserHiDPISupport()
		{
			// Since Puffin is based on React which contains rendering mechanism inside, disable
			// automatic DPI scaling.
			string processName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

			// See http://msdn.microsoft.com/en-us/library/dd565635.aspx
			SetBrowserFeatureControlKey("FEATURE_96DPI_PIXEL", processName, 1);
			SetBrowserFeatureControlKey("FEATURE_BROWSER_EMULATION", processName, 11001);
		}

		/// <summary>
		/// CreateSubKey opens the HKCU feature key or creates it, and stores a DWORD named after
		/// the process file name.
		/// </summary>
		internal static void SetBrowserFeatureControlKey(string feature, string appName, uint value)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(
				String.Concat(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\", feature),
				RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				key.SetValue(appName, value, RegistryValueKind.DWord);
			}
		}

		/// <summary>
		/// Returns null when the HKLM key does not exist or cannot be opened with the requested
		/// access.
		/// </summary>
		private RegistryKey GetDebugGlobalFlagsKey(bool writable)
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

		/// <summary>
		/// Returns the app's HKCU key named after the app title, or null when it is missing or
		/// cannot be opened.
		/// </summary>
		private RegistryKey GetPuffinKey(bool writable)
		{
			try
			{
				var key = @"Software\ZenraTro\" + AppCommonDefines.GetAppTitle();
				RegistryKey rk = Registry.CurrentUser.OpenSubKey(key, writable);
				return rk;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Any failure, including a null key, gives false.
		/// </summary>
		public bool IsDebugDllLoader()
		{
			bool result = false;
			try
			{
				var rk = GetPuffinKey(false);
				object value = rk.GetValue(kPuffinRegistryLaunchDebugValue, 0);
				result = Convert.ToBoolean(value);
			}
			catch (Exception)
			{ }

			return result;
		}

		public bool SetDebugDllLoader()
		{
			try
			{
				// Under HKCU a missing key is created; one that cannot be written makes SetValue
				// throw, and that is swallowed. The HKLM step still runs and decides the return
				// value.
				var rk = GetPuffinKey(true) ?? Registry.CurrentUser.CreateSubKey(@"Software\ZenraTro\" + AppCommonDefines.GetAppTitle());
				rk.SetValue(kPuffinRegistryLaunchDebugValue, 1);
			}
			catch(Exception)
			{ }

			try
			{
				// The key is created when it does not exist yet.
				var rk = GetDebugGlobalFlagsKey(true) ?? Registry.LocalMachine.CreateSubKey(kDebugGlobalFlagsKey);
				// A string value is parsed as hex, and a missing or non-string value counts as 0.
				// After the bit is set, the result is written as "0x" plus 8 hex digits:
				// "0x00000100" becomes "0x00000102".
				object value = rk.GetValue(kDebugGlobalFlagsValue);
				Int32 flags = 0;
				if (value is string)
					flags = Convert.ToInt32((string)value, 16);
				flags |= kDebugShowLoaderSnapsFlag;
				string v = "0x" + flags.ToString("X8");
				rk.SetValue(kDebugGlobalFlagsValue, v);

				return true;
			}
			catch (Exception)
			{
				return false;
			}		}

		public bool UnsetDebugDllLoader()
		{
			try
			{
				// A missing key or value makes this step throw, and that is swallowed.
				var rk = GetPuffinKey(true);
				rk.DeleteValue(kPuffinRegistryLaunchDebugValue);
			}
			catch (Exception)
			{ }

			try
			{
				var rk = GetDebugGlobalFlagsKey(true);
				object value = rk.GetValue(kDebugGlobalFlagsValue);
				Int32 flags = 0;
				if (value is string)
					flags = Convert.ToInt32((string)value, 16);
				// The bit is cleared, and the value is deleted when nothing is left: "0x00000002"
				// is deleted and "0x00000102" becomes "0x00000100". A missing key makes this step
				// return false.
				flags &= ~kDebugShowLoaderSnapsFlag;
				if (flags != 0)
				{
					string v = "0x" + flags.ToString("X8");
					rk.SetValue(kDebugGlobalFlagsValue, v);
				}
				else
				{
					rk.DeleteValue(kDebugGlobalFlagsValue);
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}


		/// <summary>
		/// Only one session runs at a time, so this returns false while one is active. It returns
		/// true once the monitor has started, even if the ready event is not signalled within the
		/// 3-second wait.
		/// </summary>
		public bool BeginDebugOutput()
		{
			bool result = false;

			if (_debugProcess != null)
				return result;

			try
			{
				// The monitor process gets this process id and finds these objects by name, so
				// they must exist before it starts.
				_debugOutputFile = MemoryMappedFile.CreateNew("PuffinDebugOutput", kDebugOutputFileSize);
				_debugReadyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugReady");
				_debugStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugStop");
				_debugDoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "PuffinDebugDone");

				var startInfo = new ProcessStartInfo();
				_debugProcess = new Process();

				startInfo.CreateNoWindow = true;
				startInfo.UseShellExecute = false;
				startInfo.Arguments = Convert.ToString(Process.GetCurrentProcess().Id);
				startInfo.FileName = @"DbgMonitor.exe";
				_debugProcess.StartInfo = startInfo;
				result = _debugProcess.Start();
				_debugReadyEvent.WaitOne(3000);
			}
			catch (Exception)
			{ }

			return result;
		}

		public string EndDebugOutput()
		{
			if (_debugProcess == null)
				return "";

			string result = "";
			_debugStopEvent.Set();
			// Sets the stop event, then waits up to 3 seconds for the done event; on timeout the
			// result is "" but the handles are still released.
			if (_debugDoneEvent.WaitOne(3000))
			{
				using (var stream = _debugOutputFile.CreateViewStream(0, kDebugOutputFileSize))
				{
					var reader = new StreamReader(stream);
					var writer = new StringWriter();

					// A new mapping starts zero-filled, and Peek returns 0 on a NUL character, so
					// reading stops at the end of the written text.
					while (reader.Peek() > 0)
						writer.Write((char)reader.Read());
					result = writer.ToString();
				}
			}

			// The session's handles are released, so a later BeginDebugOutput can start another.
			_debugProcess.Dispose();
			_debugProcess = null;
			_debugOutputFile.Dispose();
			_debugReadyEvent.Dispose();
			_debugStopEvent.Dispose();
			_debugDoneEvent.Dispose();

			return result;
		}

		private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			EnsureStandardPopupAlignment();
		}
		
		/// <summary>
		/// Writes false into the private field only when the property reports true.
		/// </summary>
		private static void EnsureStandardPopupAlignment()
		{
			// When you are in a remote desktop session MouseOverKeyboard button would trigger this
			// to be true and then will never go back. Since we don't need this to be true, we set
			// it back to false if this happens.
			if (SystemParameters.MenuDropAlignment && s_menuDropAlignmentField != null) {
				s_menuDropAlignmentField.SetValue(null, false);
			}
		}

		/// <summary>
		/// Takes a JSON array string: "[\"--devMode\"]" gives {"--devMode"}, while "" leaves
		/// s_arguments null so that OnStartup uses e.Args. The resolver is registered before Main
		/// so that assemblies loaded during Main can be found.
		/// </summary>
		public static int Run(string arguments)
		{
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			if (arguments != "")
			{
				JArray jsonArguments = JArray.Parse(arguments);
				s_arguments = jsonArguments.ToObject<string[]>();
			}

			try
			{
				Main();
			}
			catch (Exception)
			{
				return ERROR_EXCEPTION;
			}
			AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
			return 0;
		}

		/// <summary>
		/// First returns an already-loaded assembly with the same full name, then tries "&lt;simple
		/// name&gt;.dll" in the executable's folder; returning null lets resolution fail.
		/// </summary>
		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly assembly in assemblies)
			{
				if (String.Equals(assembly.FullName, args.Name))
				{
					return assembly;
				}
			}

			// When debugger is attached in Debug (Not Release), we can't resolve React Native dll.
			// So we resolve manually here looking path from Puffin directory.
			var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			var assemblyName = new AssemblyName(args.Name).Name;
			var reactNativeAssemblyPath = Path.Combine(path, assemblyName + ".dll");
			if (File.Exists(reactNativeAssemblyPath))
			{
				return Assembly.LoadFrom(reactNativeAssemblyPath);
			}
			return null;
		}
	}

	/// <summary>
	/// Form-urlencoded body made from name/value pairs, in the same format as
	/// FormUrlEncodedContent, with each part encoded by WebUtility.UrlEncode.
	/// </summary>
	public class LongFormUrlEncodedContent : ByteArrayContent
	{
		public LongFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> nameValueCollection) :
			base(LongFormUrlEncodedContent.GetContentByteArray(nameValueCollection))
		{
			Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
		}

		// Copied from FormUrlEncodedContent.
		private static byte[] GetContentByteArray(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
		{
			if (nameValueCollection == null)
			{
				throw new ArgumentNullException("nameValueCollection");
			}
			// Encode the parameters and write them into a StringBuilder using StringBuilder.Append to
			// minimize allocations (names and values are not likely to return an encoded value).
			StringBuilder stringBuilder = new StringBuilder();
			foreach (var current in nameValueCollection)
			{
				// '&' goes between pairs, never before the first one.
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append('&');
				}
				stringBuilder.Append(Encode(current.Key));
				stringBuilder.Append('=');
				stringBuilder.Append(Encode(current.Value));
			}
			// UrlEncode output is plain ASCII, so Encoding.Default produces the same bytes
			// whatever the system code page.
			return System.Text.Encoding.Default.GetBytes(stringBuilder.ToString());
		}

		private static string Encode(string data)
		{
			// A null or empty part becomes empty, so the pair is still written as "name=".
			if (string.IsNullOrEmpty(data))
			{
				return string.Empty;
			}

			// Spaces come out as '+': "a b&c" becomes "a+b%26c".
			return System.Net.WebUtility.UrlEncode(data).Replace("%20", "+");
		}
	}
}
