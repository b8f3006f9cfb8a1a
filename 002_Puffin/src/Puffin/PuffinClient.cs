/*
 * Connects a native browser client library, reached through the PuffinAPI calls, to React Native
 * JavaScript. The native module's ReactMethods forward requests to that library, and most of them
 * are queued onto the WPF dispatcher. Static callback tables turn native notifications into device
 * events. SendEvent broadcasts each event to every module instance registered on resume. Static
 * state shared by all instances holds the cached connection state and error, the server-created
 * page events waiting for JavaScript to become ready, and the wait handle that lets a native
 * bookmark-export request block until JavaScript replies. Promises that outlive a call travel to
 * native code as GCHandle pointers and are freed in the matching callback.
 */
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using ReactNative.Bridge;
using ReactNative.UIManager;
using ReactNative.UIManager.Annotations;
using ReactNative.Modules.Core;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Net.Sockets;
using System.Globalization;

namespace Puffin
{
    /// <summary>
    /// React Native module that also listens to host lifecycle events, so it can join or leave the
    /// static broadcast list used by SendEvent.
    /// </summary>
    public class PuffinClient : ReactNative.Bridge.ReactContextNativeModuleBase, ILifecycleEventListener
    {
        public PuffinClient(ReactNative.Bridge.ReactContext reactContext) : base(reactContext)
        {
        }

        public override void Initialize()
        {
            // Registering here makes OnResume, OnSuspend and OnDestroy reach this instance;
            // OnResume is where it becomes an event receiver.
            Context.AddLifecycleEventListener(this);
        }

        public override void OnReactInstanceDispose()
        {
        }

        public void OnSuspend()
        {
        }

        public void OnResume()
        {
            // The flag makes repeated resumes add this instance to s_instances at most once, so
            // events are not emitted twice to the same context.
            if (!m_instanceRegistered)
            {
                m_instanceRegistered = true;
                s_instances.Add(this);
            }
        }

        public void OnDestroy()
        {
            // Removes this instance from the broadcast list so later native callbacks no longer
            // emit into a destroyed context.
            s_instances.Remove(this);
        }

        /// <summary>
        /// Set once the instance has been added to s_instances; it is never cleared in the code
        /// shown.
        /// </summary>
        bool m_instanceRegistered = false;
        /// <summary>
        /// Every resumed module instance, shared across instances; SendEvent walks it to emit each
        /// native notification to every registered JavaScript context.
        /// </summary>
        static List<PuffinClient> s_instances = new List<PuffinClient>();

        public override string Name
        {
            get
            {
                // The module name JavaScript uses to look up this native module.
                return "PuffinClient";
            }
        }

        public override IReadOnlyDictionary<string, object> Constants
        {
            get
            {
                // The enum tables exported to JavaScript as module constants. Entries named Flags
                // or Flag are powers of two, so callers can combine them with bitwise OR; for
                // example, ClearAll 63 is 1+2+4+8+16+32, every clear flag together. The integers
                // must match what the native calls and the callback arguments use, because values
                // pass through unchanged, such as the clearData mask or the connection state.
                return new Dictionary<string, object>
                {
	                { "ConnectionState", new Dictionary<string, object>
	                {
		                { "NotConnected", 0 },
		                { "Connecting", 1 },
		                { "Connected", 2 }
	                } },
	                { "ConnectionError", new Dictionary<string, object>
	                {
		                { "None", 0 },
		                { "NetworkNotReady", 1 },
		                { "NeedWifiSignin", 2 },
		                { "InternetIsNotAvailable", 3 },
		                { "SlowConnecting", 4 },
		                { "NotStable", 5 },
		                { "ServerOverload", 6 },
		                { "ServerInternalError", 7 },
		                { "ServerUnknownCertificate", 8 },
		                { "ServerSecurityError", 9 },
		                { "ServerConnectError", 10 },
		                { "DispatcherInternalError", 11 },
		                { "DispatcherConnectError", 12 },
		                { "Other", 13 }
	                } },
	                { "ConnectResult", new Dictionary<string, object>
	                {
		                { "NewConnect", 0 },
		                { "ReconnectAsResume", 1 },
		                { "ReconnectAsNew", 2 }
	                } },
	                { "PageCreateFlags", new Dictionary<string, object>
	                {
		                { "IncognitoMode", 1 },
		                { "BackgroundTab", 2 },
		                { "NewWindow", 4 }
	                } },
	                { "MouseEventType", new Dictionary<string, object>
	                {
		                { "MouseDown", 0 },
		                { "MouseMove", 1 },
		                { "MouseUp", 2 }
	                } },
	                { "MouseEventFlag", new Dictionary<string, object>
	                {
		                { "LeftButton", 1 },
		                { "MiddleButton", 2 },
		                { "RightButton", 4 },
		                { "ShiftKey", 8 },
		                { "ControlKey", 16 },
		                { "AltKey", 32 },
		                { "DoubleClick", 64 }
	                } },
	                { "KeyEventType", new Dictionary<string, object>
	                {
		                { "KeyDown", 0 },
		                { "KeyUp", 1 },
		                { "Char", 2 }
	                } },
	                { "KeyEventFlag", new Dictionary<string, object>
	                {
		                { "SystemKey", 1 },
		                { "DeadChar", 2 },
		                { "ShiftKey", 8 },
		                { "ControlKey", 16 },
		                { "AltKey", 32 }
	                } },
	                { "ContextMenuFlags", new Dictionary<string, object>
	                {
		                { "None", 0 },
		                { "Page", 1 },
		                { "Frame", 2 },
		                { "Link", 4 },
		                { "Media", 8 },
		                { "Selection", 16 },
		                { "Editable", 32 },
		                { "Image", 64 },
		                { "Pepper", 128 }
	                } },
	                { "ContextMenuMediaType", new Dictionary<string, object>
	                {
		                { "None", 0 },
		                { "Image", 1 },
		                { "Video", 2 },
		                { "Audio", 3 },
		                { "File", 4 },
		                { "Plugin", 5 }
	                } },
	                { "ContextMenuMediaStateFlags", new Dictionary<string, object>
	                {
		                { "None", 0 },
		                { "Error", 1 },
		                { "Paused", 2 },
		                { "Muted", 4 },
		                { "Loop", 8 },
		                { "CanSave", 16 },
		                { "HasAudio", 32 },
		                { "HasVideo", 64 },
		                { "ControlRootElement", 128 },
		                { "CanPrint", 256 },
		                { "CanRotate", 512 }
	                } },
	                { "ContextMenuEditStateFlags", new Dictionary<string, object>
	                {
		                { "None", 0 },
		                { "CanUndo", 1 },
		                { "CanRedo", 2 },
		                { "CanCut", 4 },
		                { "CanCopy", 8 },
		                { "CanPaste", 16 },
		                { "CanDelete", 32 },
		                { "CanSelectAll", 64 },
		                { "CanTranslate", 128 }
	                } },
	                { "PermissionType", new Dictionary<string, int>
	                {
		                { "Any", 0 },
		                { "MidiSysex", 1 },
		                { "PushMessaging", 2 },
		                { "Notifications", 3 },
		                { "GeoLocation", 4 },
		                { "ProtectedMediaIdentifier", 5 },
		                { "Midi", 6 },
		                { "DurableStorage", 7 },
		                { "AudioCapture", 8 },
		                { "VideoCapture", 9 },
		                { "BackgroundSync", 10 },
		                { "Flash", 11 },
	                } },
	                { "PermissionStatus", new Dictionary<string, int>
	                {
		                { "Granted", 0 },
		                { "Denied", 1 },
		                { "Ask", 2 },
	                } },
	                { "ClearDataFlags", new Dictionary<string, int>
	                {
		                { "ClearCookies", 1 },
		                { "ClearAutoToken", 2 },
		                { "ClearAutoComplete", 4 },
		                { "ClearPasswordForms", 8 },
		                { "ClearImageCache", 16 },
		                { "ClearDownloadToCloudToken", 32 },
		                { "ClearAll", 63 },
	                } },
                };
            }
        }

        /// <summary>
        /// Builds a native config struct from a JavaScript object. A key is copied only when it is
        /// present and has the expected JSON type; otherwise the field keeps whatever the new
        /// struct holds. For example, "defaultZoomFactor": 2 (Integer) becomes 2.0, while
        /// "enableAdBlocker": "true" (a string) is silently ignored.
        /// </summary>
        PuffinAPI.PuffinClientConfig ConvertPuffinClientConfig(JObject param)
        {
            PuffinAPI.PuffinClientConfig config = new PuffinAPI.PuffinClientConfig();
            if (param["searchEngineURL"] != null && param["searchEngineURL"].Type == JTokenType.String)
                config.searchEngineURL = param["searchEngineURL"].ToObject<string>();
            if (param["downloadLocation"] != null && param["downloadLocation"].Type == JTokenType.String)
                config.downloadLocation = param["downloadLocation"].ToObject<string>();
            if (param["enableDownloadFileChooser"] != null && param["enableDownloadFileChooser"].Type == JTokenType.Boolean)
                config.enableDownloadFileChooser = param["enableDownloadFileChooser"].ToObject<bool>();
            if (param["enableSavePassword"] != null && param["enableSavePassword"].Type == JTokenType.Boolean)
                config.enableSavePassword = param["enableSavePassword"].ToObject<bool>();
            if (param["enableAutoSaveCookie"] != null && param["enableAutoSaveCookie"].Type == JTokenType.Boolean)
                config.enableAutoSaveCookie = param["enableAutoSaveCookie"].ToObject<bool>();
            if (param["enableAutofill"] != null && param["enableAutofill"].Type == JTokenType.Boolean)
                config.enableAutofill = param["enableAutofill"].ToObject<bool>();
            if (param["enablePopupBlocker"] != null && param["enablePopupBlocker"].Type == JTokenType.Boolean)
                config.enablePopupBlocker = param["enablePopupBlocker"].ToObject<bool>();
            if (param["enableAdBlocker"] != null && param["enableAdBlocker"].Type == JTokenType.Boolean)
                config.enableAdBlocker = param["enableAdBlocker"].ToObject<bool>();
            // Accepting Integer as well as Float covers JavaScript numbers such as 1 that Json.NET
            // reads as integers.
            if (param["defaultZoomFactor"] != null && (param["defaultZoomFactor"].Type == JTokenType.Float || param["defaultZoomFactor"].Type == JTokenType.Integer))
                config.defaultZoomFactor = param["defaultZoomFactor"].ToObject<double>();
            if (param["flashQualityLevel"] != null && param["flashQualityLevel"].Type == JTokenType.Integer)
                config.flashQualityLevel = param["flashQualityLevel"].ToObject<int>();
            if (param["imageCompressionOccasion"] != null && param["imageCompressionOccasion"].Type == JTokenType.Integer)
                config.imageCompressionOccasion = param["imageCompressionOccasion"].ToObject<int>();
            if (param["imageCompressionLevel"] != null && param["imageCompressionLevel"].Type == JTokenType.Integer)
                config.imageCompressionLevel = param["imageCompressionLevel"].ToObject<int>();
            // Read as uint even though the JSON check only asks for Integer; the value is meant to
            // be one of the PermissionStatus numbers.
            if (param["defaultPermissionGeolocation"] != null && param["defaultPermissionGeolocation"].Type == JTokenType.Integer)
                config.defaultPermissionGeolocation = param["defaultPermissionGeolocation"].ToObject<uint>();
            if (param["displayLanguage"] != null && param["displayLanguage"].Type == JTokenType.String)
                config.displayLanguage = param["displayLanguage"].ToObject<string>();

            return config;
        }

        [ReactMethod]
        public void init(IPromise promise)
        {
            // Runs on the application dispatcher. The promise resolves only after the native init
            // call has returned with the client callback table.
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // s_clientCallbacks is a static field, so the delegates it holds stay reachable
                // for as long as native code may call them.
                PuffinAPI.PuffinClientInit(ref s_clientCallbacks);

                promise.Resolve(null);
            }));
        }

        [ReactMethod]
        public void finalize()
        {
            // Queued on the dispatcher like the other lifecycle calls, so it runs after any start
            // or reconnect queued before it.
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                PuffinAPI.PuffinClientFinalize();
            }));
        }

        [ReactMethod]
        public void start(JObject config)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The config is converted inside the dispatched action, so the JObject is read on
                // the UI thread after this method has returned.
                var configObj = ConvertPuffinClientConfig(config);
                PuffinAPI.PuffinClientStart(ref configObj);
                // Pushes the state read right after start through the same path as the native
                // callback. This updates s_lastConnectionState and notifies JavaScript even if no
                // state-change callback fires.
                OnPuffinClientChangeConnectionState(PuffinAPI.PuffinClientGetConnectionState());
            }));
        }

        [ReactMethod]
        public void reconnect(bool forceNewSession)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                PuffinAPI.PuffinClientReconnect(forceNewSession);
                // As in start, the current state is re-read and broadcast after the reconnect
                // request, so getConnectionState reflects it at once.
                OnPuffinClientChangeConnectionState(PuffinAPI.PuffinClientGetConnectionState());
            }));
        }

        /// <summary>
        /// Gathers host details synchronously on the bridge thread, with no dispatcher hop, and
        /// resolves with one JSON object; the gpu field is an array because several adapters may be
        /// reported.
        /// </summary>
        [ReactMethod]
        public void querySystemInfo(IPromise promise)
        {
            JObject resultObject = new JObject();
            resultObject["manufacturer"] = Puffin.CS.SystemInfo.Manufacturer;
            resultObject["model"] = Puffin.CS.SystemInfo.Model;
            resultObject["os"] = Puffin.CS.SystemInfo.OSVersion;
            resultObject["cpu"] = Puffin.CS.SystemInfo.CpuName;
            resultObject["gpu"] = new JArray(Puffin.CS.SystemInfo.GpuNames);
            resultObject["memory"] = Puffin.CS.SystemInfo.MemoryCapacity;
            resultObject["description"] = Puffin.CS.SystemInfo.GetDescription();

            promise.Resolve(resultObject);
        }

        [ReactMethod]
        public void print(string pageId)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Page ids are decimal strings made by ToPageId; FromPageId turns them back into
                // the native handle.
                PuffinAPI.PuffinClientPrint(FromPageId(pageId));
            }));
        }

        [ReactMethod]
        public void syncConfig(JObject config)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var configObj = ConvertPuffinClientConfig(config);
                PuffinAPI.PuffinClientSyncConfig(ref configObj);
            }));
        }

        [ReactMethod]
        public void enumPermission(int permission, IPromise promise)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The array is filled by EnumPermissionCallback through the GCHandle. Resolve is
                // called right after the native call returns, so entries added after that point
                // would not appear in the resolved result.
                JArray result = new JArray();

                GCHandle callbackArg = GCHandle.Alloc(result);
                PuffinAPI.PuffinClientEnumPermission(permission, EnumPermissionCallback, GCHandle.ToIntPtr(callbackArg));
                promise.Resolve(result);

                // Freed only after resolve, so the handle stays valid for any callback made during
                // the native call.
                callbackArg.Free();
            }));
        }

        /// <summary>
        /// Native enumeration callback; it recovers the JArray from the GCHandle pointer given to
        /// PuffinClientEnumPermission and appends one {permission, origin, status} entry per call.
        /// </summary>
        static void EnumPermissionCallback(int permission, string origin, int status, IntPtr param)
        {
            JObject content = new JObject();
            content["permission"] = permission;
            content["origin"] = origin;
            content["status"] = status;

            GCHandle handle = GCHandle.FromIntPtr(param);
            JArray result = (JArray)handle.Target;
            result.Add(content);
        }

        [ReactMethod]
        public void setPermission(int permission, string origin, int status)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                PuffinAPI.PuffinClientSetPermission(permission, origin, status);
            }));
        }

        [ReactMethod]
        public void clearData(int clearMask)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // clearMask is a combination of ClearDataFlags bits, e.g. 1|16 = 17 for cookies
                // and image cache.
                PuffinAPI.PuffinClientClearData(clearMask);
            }));
        }

        [ReactMethod]
        public void getServerInfo(IPromise promise)
        {
            // Filled synchronously by the out call on the bridge thread; the fields are copied one
            // by one into a plain JSON object for JavaScript.
            PuffinAPI.PuffinWebServerInfo serverInfo;
            PuffinAPI.PuffinClientGetServerInfo(out serverInfo);

            JObject resultObject = new JObject();
            resultObject["downloadBytesInMonth"] = serverInfo.downloadBytesInMonth;
            resultObject["originalBytesInMonth"] = serverInfo.originalBytesInMonth;
            resultObject["serverGeolocation"] = serverInfo.serverGeolocation;
            resultObject["serverIP"] = serverInfo.serverIP;
            resultObject["clientGeolocation"] = serverInfo.clientGeolocation;
            resultObject["clientIP"] = serverInfo.clientIP;
            promise.Resolve(resultObject);
        }

        [ReactMethod]
        public void getConnectionLog(IPromise promise)
        {
			string connectionLog;
			PuffinAPI.PuffinClientGetConnectionLog(out connectionLog);

			// Resolves with whatever string the native call wrote, without any dispatcher hop.
			promise.Resolve(connectionLog);
        }

        [ReactMethod]
        public void getGpuInfo(IPromise promise)
        {
			string gpuInfo;
			PuffinAPI.PuffinClientGetGpuInfo(out gpuInfo);

			promise.Resolve(gpuInfo);
        }

		[ReactMethod]
        public void getLicenseInfo(IPromise promise)
        {
			string licenseInfo;
			PuffinAPI.PuffinClientGetLicenseInfo(out licenseInfo);

			promise.Resolve(licenseInfo);
        }

		[ReactMethod]
        public void getConnectionState(IPromise promise)
		{
			// Cached value rather than a native query. It starts at 0, the NotConnected constant,
			// and changes only through OnPuffinClientChangeConnectionState.
			promise.Resolve(s_lastConnectionState);
		}

		[ReactMethod]
        public void getConnectionError(IPromise promise)
		{
			// Cached like the connection state; it starts at 0, the None constant, and is set only
			// by OnPuffinClientReportConnectionError.
			promise.Resolve(s_lastConnectionError);
		}

		[ReactMethod]
		public void updateDeviceSyncData(string dataType, string data)
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				PuffinAPI.PuffinClientUpdateDeviceSyncData(dataType, data);
			}));
		}

		[ReactMethod]
		public void getLicenseType(IPromise promise)
		{
			string licenseType;
			PuffinAPI.PuffinClientGetLicenseType(out licenseType);

			promise.Resolve(licenseType);
		}

		[ReactMethod]
		public void webAPI(string api, JObject parameters)
		{
			// The parameters are flattened into compact JSON text with no indentation, and the
			// native generic entry point receives the API name and that text.
			string paramString = JsonConvert.SerializeObject(parameters, Formatting.None);
			PuffinAPI.WebGenericAPI(api, paramString);
		}

		/// <summary>
		/// Create a page
		/// </summary>
		[ReactMethod]
		public void createPage(string url, int width, int height, int flags, IPromise promise)
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				// The promise travels to native code as an opaque GCHandle pointer.
				// OnPuffinPageCreate turns the pointer back into the promise, resolves it with the
				// new page id and frees the handle.
				GCHandle ptr = GCHandle.Alloc(promise);
				PuffinAPI.PuffinClientCreatePage(url, ref s_pageCallbacks, width, height, flags, (IntPtr)ptr);
			}));
		}

		/// <summary>
		/// Restore a page
		/// </summary>
		[ReactMethod]
		public void restorePage(JArray history, int indexInHistory, int width, int height, int flags, IPromise promise)
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				GCHandle ptr = GCHandle.Alloc(promise);

				// Converts the JavaScript history list, whose entries each hold url and title,
				// into a native record array in the same order; indexInHistory selects which entry
				// becomes current.
				int count = history.Count;
				PuffinAPI.PuffinNavigationHistoryRecord[] history_array = new PuffinAPI.PuffinNavigationHistoryRecord[count];
				for (int iEntry = 0; iEntry < count; ++iEntry)
				{
					// JToken.ToString on a JSON string yields the bare text, without quotes.
					history_array[iEntry].url = ((history[iEntry] as JObject)["url"]).ToString();
					history_array[iEntry].title = ((history[iEntry] as JObject)["title"]).ToString();
				}
		
				// Uses the same promise-through-GCHandle path as createPage, so OnPuffinPageCreate
				// resolves it with the restored page's id.
				PuffinAPI.PuffinClientRestorePage(count, history_array, indexInHistory, ref s_pageCallbacks, width, height, flags, (IntPtr)ptr);
			}));
		}

        /// <summary>
        /// Close a page
        /// </summary>
        [ReactMethod]
        public void closePage(string pageId)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deletion is queued on the dispatcher; native code may then report the close
                // through OnPuffinPageClose.
                PuffinAPI.PuffinClientDeletePage(FromPageId(pageId));
            }));
        }

        /// <summary>
        /// Execute command on a page
        /// </summary>
        [ReactMethod]
        public void pageExecuteCommand(string pageId, string command, string args)
        {
            // Called directly on the bridge thread, unlike the dispatcher-queued create and close
            // calls.
            PuffinAPI.PuffinPageExecuteCommand(FromPageId(pageId), command, args);
        }

        /// <summary>
        /// Set focus for a certain page
        /// </summary>
        [ReactMethod]
        public void pageSetFocus(string pageId, bool focused)
        {
            PuffinAPI.PuffinPageSetFocus(FromPageId(pageId), focused);
        }

        /// <summary>
        /// Save an image to local
        /// </summary>
        [ReactMethod]
        public void pageSaveImageToLocal(string pageId, uint imageId, string imageUrl)
        {
            PuffinAPI.PuffinPageSaveImageToLocal(FromPageId(pageId), imageId, imageUrl);
        }

		/// <summary>
		/// Save connection log to the local (download directory)
		/// </summary>
		[ReactMethod]
		public void pageSaveConnectionLogToLocal(string pageId)
		{
			PuffinAPI.PuffinPageSaveConnectionLogToLocal(FromPageId(pageId));
		}

        /// <summary>
        /// Set zoom factor for a certain page
        /// </summary>
        [ReactMethod]
        public void pageSetZoomFactor(string pageId, double factor)
        {
            PuffinAPI.PuffinPageSetZoomFactor(FromPageId(pageId), factor);
        }

        /// <summary>
        /// Get zoom factor for a certain page
        /// </summary>
        [ReactMethod]
        public void pageGetZoomFactor(string pageId, IPromise promise)
        {
            // Resolves synchronously with the zoom factor the native call returns.
            promise.Resolve(PuffinAPI.PuffinPageGetZoomFactor(FromPageId(pageId)));
        }

        /// <summary>
        /// Exit fullscreen mode
        /// </summary>
        [ReactMethod]
        public void exitFullscreen(string pageId)
        {
            PuffinAPI.PuffinPageExitFullscreen(FromPageId(pageId));
        }

        /// <summary>
        /// Create a download task
        /// </summary>
        [ReactMethod]
        public void createDownloadTask(string pageId, JObject param)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
            }));
        }

		[ReactMethod]
		public void queryProductAssemblyTitle(IPromise promise)
		{
			try
			{
				// Any failure while reading the title resolves with an empty string instead of
				// rejecting, so callers never see an error.
				var assemblyTitle = Puffin.CS.AppCommonDefines.GetAppTitle();

				promise.Resolve(assemblyTitle);
			}
			catch (Exception)
			{
				promise.Resolve("");
			}
		}

		[ReactMethod]
		public void queryProductVersion(IPromise promise)
		{
			try
			{
				// Reads the ProductVersion string from the version resource of this assembly's
				// file on disk; any exception resolves with an empty string.
				var filePath = Assembly.GetExecutingAssembly().Location;
				var productVersion = FileVersionInfo.GetVersionInfo(filePath).ProductVersion;

				promise.Resolve(productVersion);
			}
			catch (Exception)
			{
				promise.Resolve("");
			}
		}

		[ReactMethod]
		public void getDeviceId(IPromise promise)
		{
			// Read from shared application defines rather than from the native library; the result
			// is passed through as it is.
			string result = Puffin.CS.AppCommonDefines.DeviceId;

			promise.Resolve(result);
		}

		[ReactMethod]
		public void isOptInImprovePuffin(IPromise promise)
		{
			bool result = Puffin.CS.AppCommonDefines.IsOptInImprovePuffin;

			promise.Resolve(result);
		}

		[ReactMethod]
		public void setOptInImprovePuffin(bool toOptIn)
		{
			// Forwards only the new preference. isOptInImprovePuffin reads the value from the
			// application defines, not from this call.
			PuffinAPI.PuffinClientSetOptInImprovePuffin(toOptIn);
		}

		[ReactMethod]
		public void getServerAddress(int serverId, IPromise promise)
		{
			var result = PuffinAPI.PuffinClientGetServerAddress(serverId);

			promise.Resolve(result);
		}

		[ReactMethod]
		public void queryPivotDataFirst(string key, IPromise promise)
		{
			// Resolves with a single value for the key, while queryPivotData resolves with every
			// value as a string array.
			var result = PuffinAPI.PuffinClientQueryPivotDataFirst(key);

			promise.Resolve(result);
		}

		[ReactMethod]
		public void queryPivotData(string key, IPromise promise)
		{
			string[] result;
			PuffinAPI.PuffinClientQueryPivotData(key, out result);

			promise.Resolve(result);
		}

		[ReactMethod]
		public void isPivotReadyForQuery(IPromise promise)
		{
			promise.Resolve(PuffinAPI.PuffinClientIsPivotReadyForQuery());
		}

		[ReactMethod]
		public void setProxyAuthentication(string server, string username, string password)
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Expects "host:port", e.g. "proxy.local:8080", which becomes host "proxy.local"
				// and port 8080. Any string without exactly one colon is ignored without calling
				// native code. The format matches the server field built in
				// OnPuffinClientNeedProxyAuthentication.
				var serverParts = server.Split(':');
				if (serverParts.Length == 2)
				{
					PuffinAPI.PuffinClientSetProxyAuthentication(serverParts[0], Convert.ToInt32(serverParts[1]), username, password);
				}
			}));
		}

		[ReactMethod]
		public void exportBookmarksFile(string text, IPromise promise)
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					// The dialog suggests bookmarks.html in the user's documents folder and asks
					// before overwriting. The promise resolves true only after the text is
					// written; cancel and any exception both resolve false.
					System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
					saveFileDialog.CheckPathExists = true;
					saveFileDialog.OverwritePrompt = true;
					saveFileDialog.FileName = "bookmarks";
					saveFileDialog.DefaultExt = "html";
					saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					saveFileDialog.Filter = "HTML Document|*.html";
					saveFileDialog.FilterIndex = 0;
					if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						File.WriteAllText(saveFileDialog.FileName, text);

						promise.Resolve(true);
						return;
					}
				}
				catch (Exception)
				{
				}

				promise.Resolve(false);
			}));
		}

		[ReactMethod]
		public void importBookmarksFile()
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				try
				{
					// The dialog only accepts existing files. The chosen path goes to native code
					// and JavaScript gets no direct result. Dialog or import exceptions are
					// swallowed.
					System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
					openFileDialog.CheckFileExists = true;
					openFileDialog.DefaultExt = "html";
					openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					openFileDialog.Filter = "HTML Document|*.html";
					openFileDialog.FilterIndex = 0;
					if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						PuffinAPI.PuffinClienImportBookmarkHtmlFile(openFileDialog.FileName);
					}
				}
				catch (Exception)
				{
				}
			}));
		}

        [ReactMethod]
        public void queryFavicon(string webURL, string faviconURL, IPromise promise)
        {
            // Native code calls this delegate once. Error code 0 resolves with the favicon file
            // path, and any other code rejects with a message naming both URLs and the code. The
            // delegate then frees the GCHandle it received as userData.
            PuffinAPI.FaviconReadyDelegate faviconReadyDelegate = (userData, errorCode, filePath) =>
            {
                if (errorCode == 0)
                {
                    promise.Resolve(filePath);
                }
                else
                {
                    promise.Reject(new System.Exception(string.Format(CultureInfo.InvariantCulture, "Unable to query favicon - webURL[{0}] faviconURL[{1}] errorCode[{2}]", webURL, faviconURL, errorCode)));
                }
                GCHandle _handleF = GCHandle.FromIntPtr(userData);
                _handleF.Free();
            };

            // The GCHandle keeps the delegate, and so its function pointer, alive until the
            // callback runs. Its pointer is also the userData that the callback frees.
            GCHandle _handle = GCHandle.Alloc(faviconReadyDelegate);
            IntPtr _faviconReadyDelegate = Marshal.GetFunctionPointerForDelegate(faviconReadyDelegate);
            PuffinAPI.PuffinClientQueryFavicon(GCHandle.ToIntPtr(_handle), webURL, faviconURL, _faviconReadyDelegate);
		}

		[ReactMethod]
		public void respondServerNotResponding(bool isPepper, bool wait)
		{
			PuffinAPI.PuffinClientRespondServerNotResponding(isPepper, wait);
		}

		[ReactMethod]
		public void readyForServerCreatePage()
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() => 
			{
				// Runs once. Events queued while JavaScript was not ready are emitted in arrival
				// order, the queue is emptied, and the flag makes later server-created pages go
				// straight to SendEvent.
				if (!s_readyForServerCreatePage)
				{
					foreach (JObject param in s_queuedServerCreatePageEvents)
					{
						SendEvent("onServerCreatePage", param);
					}
					s_queuedServerCreatePageEvents.Clear();
					s_readyForServerCreatePage = true;
				}
			}));
		}

		[ReactMethod]
		public void respondDownload(JObject downloadId, int pageRoutingId, string dest, string filename, string preferredSavePath)
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() => 
			{
				// Rebuilds the native download id from the JSON one. Json.NET reads uuid as a
				// base64 string into bytes, and missing keys leave the struct's default values.
				PuffinAPI.WebDownloadID downloadIdInternal = new PuffinAPI.WebDownloadID();

				JToken childToken;
				if (downloadId.TryGetValue("requestId", out childToken))
					downloadIdInternal.requestId = childToken.ToObject<UInt32>();
				if (downloadId.TryGetValue("uuid", out childToken))
					downloadIdInternal.uuid = childToken.ToObject<byte[]>();

				PuffinAPI.PuffinClientRespondDownload(ref downloadIdInternal, pageRoutingId, dest, filename, preferredSavePath);
			}));
		}

		[ReactMethod]
		public void cancelDownload(JObject downloadId)
		{
			App.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Same id conversion as respondDownload; the id must round-trip the same requestId
				// and uuid that JavaScript received.
				PuffinAPI.WebDownloadID downloadIdInternal = new PuffinAPI.WebDownloadID();

				JToken childToken;
				if (downloadId.TryGetValue("requestId", out childToken))
					downloadIdInternal.requestId = childToken.ToObject<UInt32>();
				if (downloadId.TryGetValue("uuid", out childToken))
					downloadIdInternal.uuid = childToken.ToObject<byte[]>();

				PuffinAPI.PuffinClientCancelDownload(ref downloadIdInternal);
			}));
		}

        //-------------------------------------------------------------------------------
        // Send event
        //-------------------------------------------------------------------------------
        static void SendEvent(string eventName, JObject parameters)
        {
            // Emits to every registered instance. If none has resumed yet, the event is dropped
            // rather than buffered; only onServerCreatePage has its own queue.
            foreach (PuffinClient inst in s_instances)
            {
				inst.Context.GetJavaScriptModule<RCTDeviceEventEmitter>().emit(eventName, parameters);
            }
        }

        //-------------------------------------------------------------------------------
        // General client callbacks
        //-------------------------------------------------------------------------------
        static PuffinAPI.PuffinClientCallbacks s_clientCallbacks = new PuffinAPI.PuffinClientCallbacks
        {
            onChangeConnectionState = OnPuffinClientChangeConnectionState,
            onReportConnectionError = OnPuffinClientReportConnectionError,
            onConnect = OnPuffinClientConnect,
            onServerCreatePage = OnPuffinClientServerCreatePage,
			onNotifyServerNotResponding = OnPuffinClientNotifyServerNotResponding,
			onNotifySuggestUpgrade = OnPuffinClientNotifySuggestUpgrade,
			onNotifyRequireUpgrade = OnPuffinClientNotifyRequireUpgrade,
			onNotifyPivotDataChanged	= OnPuffinClientNotifyPivotDataChanged,
			onNotifyImageDownload = OnPuffinClientNotifyImageDownload,
			onNotifyConnectionLogDownload = OnPuffinClientNotifyConnectionLogDownload,
			onNeedProxyAuthentication = OnPuffinClientNeedProxyAuthentication,
			onImportBookmarks = OnPuffinClientImportBookmarks,
			onExportBookmarks = OnPuffinClientExportBookmarks,
			onServerAddressUpdate = OnPuffinClientServerAddressUpdate,
			onSubscriptionDeactivate = OnPuffinClientSubscriptionDeactivate,
			onSubscriptionActivate = OnPuffinClientSubscriptionActivate,
			onClearIncognitoData = OnPuffinClientClearIncognitoData,
            onGenericCallback = OnGenericCallback,
        };

        /// <summary>
        /// Caches the state before emitting, so a getConnectionState call made from an event
        /// handler already sees the new value.
        /// </summary>
        static void OnPuffinClientChangeConnectionState(int state)
        {
			s_lastConnectionState = state;

			JObject param = new JObject();
            param["state"] = state;
            SendEvent("onClientChangeConnectionState", param);
        }

        /// <summary>
        /// Caches the error for getConnectionError and forwards it unchanged.
        /// </summary>
        static void OnPuffinClientReportConnectionError(int error)
        {
			s_lastConnectionError = error;

			JObject param = new JObject();
            param["error"] = error;
            SendEvent("onClientReportConnectionError", param);
        }

        static void OnPuffinClientConnect(int result)
        {
            JObject param = new JObject();
            param["result"] = result;
            SendEvent("onClientConnect", param);
        }

        static void OnPuffinClientServerCreatePage(IntPtr page, IntPtr openerPage, int createFlags, bool isDialogView, int x, int y, int width, int height, string url, out PuffinAPI.PuffinPageCallbacks callbacks)
        {
			// Pages created by the server get the same page callback table as pages created from
			// JavaScript, so their events use the same page ids and handlers.
			callbacks = s_pageCallbacks;

            JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			// A zero opener pointer becomes an empty string rather than "0", so JavaScript can
			// tell that no opener exists.
			param["openerPageId"] = openerPage != IntPtr.Zero ? ToPageId(openerPage) : "";
            param["createFlags"] = createFlags;
            param["isDialogView"] = isDialogView;
            param["x"] = x;
            param["y"] = y;
            param["width"] = width;
            param["height"] = height;
            param["url"] = url;
			// Until readyForServerCreatePage runs, these events are held in
			// s_queuedServerCreatePageEvents so JavaScript does not miss pages created before its
			// listeners exist.
			if (s_readyForServerCreatePage)
			{
				SendEvent("onServerCreatePage", param);
			}
			else
			{
				s_queuedServerCreatePageEvents.Add(param);
			}
        }

		static void OnPuffinClientNotifyServerNotResponding(bool isPepper)
		{
            JObject param = new JObject();
            param["isPepper"] = isPepper;
            SendEvent("onNotifyServerNotResponding", param);
		}

		static void OnPuffinClientNotifySuggestUpgrade(string officialVersion, string fileLink, string checksum)
		{
			// The suggest and require upgrade callbacks build identical payloads and differ only
			// in the event name.
			var param = new JObject
			{
				{ "officialVersion", officialVersion },
				{ "fileLink", fileLink },
				{ "checksum", checksum }
			};
			SendEvent("onNotifySuggestUpgrade", param);
		}

		static void OnPuffinClientNotifyRequireUpgrade(string officialVersion, string fileLink, string checksum)
		{
			var param = new JObject
			{
				{ "officialVersion", officialVersion },
				{ "fileLink", fileLink },
				{ "checksum", checksum }
			};
			SendEvent("onNotifyRequireUpgrade", param);
		}

		static void OnPuffinClientNotifyPivotDataChanged()
		{
			// Emits with null parameters; JavaScript is expected to re-query the pivot data
			// itself.
			SendEvent("onNotifyPivotDataChanged", null);
		}

		static void OnPuffinClientNotifyImageDownload(IntPtr page, string imageUrl, string filePath, bool isOffRecord)
		{
            JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			// Builds a payload shaped like a download record: taskId is always "0", contentLength
			// is 0 and the mime type is fixed to image/png. uuid is a new GUID as 32 uppercase hex
			// digits without dashes.
			param["taskId"] = Convert.ToString(0);
			param["uuid"] = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
			param["filename"] = Path.GetFileName(filePath);
			param["filePath"] = filePath;
			param["url"] = imageUrl;
			param["contentLength"] = 0;
			param["mimetype"] = "image/png";
			param["isOffRecord"] = isOffRecord;

            SendEvent("onNotifyImageDownload", param);
		}

		static void OnPuffinClientNotifyConnectionLogDownload(IntPtr page, string filePath, bool isOffRecord)
		{
            JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			param["taskId"] = Convert.ToString(0);
			// Same download-record shape as the image case, with empty url and mime type; filename
			// is the last segment of filePath.
			param["uuid"] = Guid.NewGuid().ToString().Replace("-", "").ToUpper();
			param["filename"] = Path.GetFileName(filePath);
			param["filePath"] = filePath;
			param["url"] = "";
			param["contentLength"] = 0;
			param["mimetype"] = "";
			param["isOffRecord"] = isOffRecord;
            SendEvent("onNotifyConnectionLogDownload", param);
		}

		static void OnPuffinClientNeedProxyAuthentication(string proxyServerHost, int proxyServerPort, string authenticationRealm)
		{
            JObject param = new JObject();
			// Joins host and port as "host:port", the exact form that setProxyAuthentication
			// splits when JavaScript answers.
			param["server"] = string.Format("{0}:{1}", proxyServerHost, proxyServerPort);
			param["realm"] = authenticationRealm;

            SendEvent("onNeedProxyAuthentication", param);
		}

		static bool OnPuffinClientImportBookmarks(string bookmarkXML, bool clearAll)
		{
			JObject param = new JObject();
			param["xml"] = bookmarkXML;
			param["clearAll"] = clearAll;
			// Forwards the XML to JavaScript and always returns false to native code, whatever
			// JavaScript does with it.
			SendEvent("onImportBookmarks", param);
			return false;
		}

		static void OnPuffinClientServerAddressUpdate()
		{
			SendEvent("onServerAddressUpdate", null);
		}

		/// <summary>
		/// Written by exportBookmarks on the bridge thread and read by
		/// OnPuffinClientExportBookmarks after the wait handle is signaled.
		/// </summary>
		static string exportBookmarksResult = null;
		/// <summary>
		/// Manual-reset event that pairs the native export request with the JavaScript reply.
		/// </summary>
		static System.Threading.EventWaitHandle waitExportBookmarks = new System.Threading.EventWaitHandle(false, EventResetMode.ManualReset);
		static bool OnPuffinClientExportBookmarks(out string bookmarkXML)
		{
			// Resetting first prevents an earlier reply from satisfying this request.
			waitExportBookmarks.Reset();

			JObject param = new JObject();
            SendEvent("onRequestExportBookmarks", param);

			// Blocks the native caller's thread for up to 5000 ms waiting for exportBookmarks. On
			// a timeout the out value is an empty string and false is returned.
			if (waitExportBookmarks.WaitOne(5000))
			{
				bookmarkXML = exportBookmarksResult;
				return true;
			}
			else
			{
				bookmarkXML = "";
				return false;
			}
		}

		[ReactMethod]
		public void exportBookmarks(string bookmarks)
		{
			// The result is stored before Set, so the waiting thread reads this reply and not an
			// older one.
			exportBookmarksResult = bookmarks;
			waitExportBookmarks.Set();
		}

		static void OnPuffinClientSubscriptionDeactivate()
		{
			// No payload; JavaScript only learns that the subscription ended.
			SendEvent("onSubscriptionDeactivate", null);
		}

		static void OnPuffinClientSubscriptionActivate(string email, string licenseType)
		{
            JObject param = new JObject();
            param["email"] = email;
            param["licenseType"] = licenseType;
            SendEvent("onSubscriptionActivate", param);
		}

		//-------------------------------------------------------------------------------
		// Page callbacks
		//-------------------------------------------------------------------------------
		static PuffinAPI.PuffinPageCallbacks s_pageCallbacks = new PuffinAPI.PuffinPageCallbacks
		{
			onCreate = OnPuffinPageCreate,
			onClose = OnPuffinPageClose,
			onChangeTitle = OnPuffinPageChangeTitle,
			onChangeURL = OnPuffinPageChangeURL,
			onServerFocus = OnPuffinPageServerFocus,
			onNewNavigation = onPuffinPageNewNavigation,
			onUpdateLoadingState = OnPuffinPageUpdateLoadingState,
            onGenericCallback = OnGenericCallback,
		};

		/// <summary>
		/// Turns a native page handle into the decimal string used as a page id, e.g. handle 0x1A2B
		/// becomes "6699". The conversion goes through a 32-bit integer.
		/// </summary>
		static string ToPageId(IntPtr handle)
		{
			return Convert.ToString(handle.ToInt32());
		}

		/// <summary>
		/// Inverse of ToPageId: "6699" parses back to an IntPtr of 6699. Every page method relies
		/// on this round trip.
		/// </summary>
		static IntPtr FromPageId(string id)
		{
			return new IntPtr(Convert.ToInt32(id));
		}

		static void OnPuffinPageCreate(IntPtr page, IntPtr createParams)
		{
			// A zero createParams carries no promise, so nothing is resolved; only the createPage
			// and restorePage paths pass a GCHandle here.
			if (createParams != IntPtr.Zero)
			{
				GCHandle ptr = (GCHandle)createParams;
				var promise = (IPromise)ptr.Target;
				promise.Resolve(ToPageId(page));
				// Frees the handle allocated in createPage or restorePage once its promise has
				// been resolved.
				ptr.Free();
			}
		}

        static void OnPuffinPageChangeTitle(IntPtr page, string title, string url, bool isIncognito)
		{
			JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			param["title"] = title;
			param["url"] = url;
			param["isIncognito"] = isIncognito;
			SendEvent("onPageChangeTitle", param);
		}

        static void OnPuffinPageChangeURL(IntPtr page, string url)
		{
			JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			param["url"] = url;
			SendEvent("onPageChangeURL", param);
		}

        static void OnPuffinPageServerFocus(IntPtr page)
		{
			JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			SendEvent("onPageServerFocus", param);
		}

        static void onPuffinPageNewNavigation(IntPtr page, string url, bool isSameDocument, bool isIncognito)
        {
			JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			param["url"] = url;
			param["isSameDocument"] = isSameDocument;
			param["isIncognito"] = isIncognito;
			SendEvent("onPageNewNavigation", param);
        }

		static void OnPuffinPageUpdateLoadingState(IntPtr page, bool loading, float progress, bool isIncognito)
		{
			JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			param["loading"] = loading;
			// progress is forwarded as it is, without scaling or clamping.
			param["progress"] = progress;
			param["isIncognito"] = isIncognito;
			SendEvent("onPageUpdateLoadingState", param);
		}

		static void OnPuffinPageClose(IntPtr page, bool isFromServer)
		{
			JObject param = new JObject();
			param["pageId"] = ToPageId(page);
			// Tells JavaScript whether the close came from the server or from a local closePage.
			param["isFromServer"] = isFromServer;
			SendEvent("onPageClose", param);
		}

		static void OnPuffinClientClearIncognitoData()
		{
			SendEvent("onClearIncognitoData", null);
		}

		static void OnGenericCallback(string evt, string jsonParams)
		{
			// The native side supplies both the event name and its JSON text. The text must parse
			// as a JSON object, and it is emitted under that name.
			JObject param = JObject.Parse(jsonParams);
			SendEvent(evt, param);
		}

        //-------------------------------------------------------------------------------
        // Server requested callbacks
        //-------------------------------------------------------------------------------
		static bool s_readyForServerCreatePage = false;
		/// <summary>
		/// Payloads of server-created pages held until readyForServerCreatePage flushes them; this
		/// list is emptied only once.
		/// </summary>
		static List<JObject> s_queuedServerCreatePageEvents = new List<JObject>();

		//-------------------------------------------------------------------------------
		// Last state and error for latest connection state and reportConnectionError calls 
		//-------------------------------------------------------------------------------
		static int s_lastConnectionState = 0;
		/// <summary>
		/// Both caches start at 0, which the constants map to NotConnected and None.
		/// </summary>
		static int s_lastConnectionError = 0;
    }
}
