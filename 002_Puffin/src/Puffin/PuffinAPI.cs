/*
 * Exposes the native puffin_api.dll to managed code as one static class: private extern
 * declarations bind each native export, and public static wrappers of the same name without the
 * leading underscore forward their arguments unchanged. Every wrapper first calls CheckDLL, which
 * runs at most one successful time per process and, only when the running App reports debug DLL
 * loader mode, probes how the DLL loads and collects a text report. The structs and delegates
 * mirror native layouts and callback signatures. Callback structs are passed by ref so native code
 * receives function pointers to the managed delegates. The caller must keep those delegates
 * referenced for as long as native code may call them, because the marshaler does not keep them
 * alive.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Puffin
{
   class PuffinAPI
   {
      /// <summary>
      /// Used only by CheckDLL to mark each probing stage for an attached debugger.
      /// </summary>
      [DllImport("kernel32.dll")]
      static extern void OutputDebugString(string lpOutputString);

      /// <summary>
      /// CheckDLL calls this with 1000 before clearing the debug loader state.
      /// </summary>
      [DllImport("kernel32.dll", EntryPoint = "Sleep")]
      static extern void Sleep(uint dwMilliseconds);

      /// <summary>
      /// Returns the handle of a module already mapped into the process, or zero, without raising
      /// its load count, so the result needs no FreeLibrary.
      /// </summary>
      [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
      static extern IntPtr GetModuleHandle(string lpModuleName);

      /// <summary>
      /// SetLastError=true is what lets CheckDLL read the failure code through
      /// Marshal.GetLastWin32Error after a zero handle.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError=true)]
      static extern IntPtr LoadLibrary(string dllToLoad);

      /// <summary>
      /// Called by CheckDLL with DONT_RESOLVE_DLL_REFERENCES; SetLastError=true serves the same
      /// error reporting as LoadLibrary.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError=true)]
      static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hReservedNull, LoadLibraryFlags dwFlags);

      /// <summary>
      /// Releases one load count taken by a successful LoadLibrary or LoadLibraryEx probe, so
      /// probing leaves the module's load state as it found it.
      /// </summary>
      [DllImport("kernel32.dll")]
      private static extern bool FreeLibrary(IntPtr hModule);

      [DllImport("kernel32.dll")]
      static extern uint GetLastError();

      /// <summary>
      /// The BStr return is converted to a managed string by the marshaler, which then frees the
      /// native BSTR. CheckDLL compares the text to a fixed greeting.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAPIGreetings")]
      [return: MarshalAs(UnmanagedType.BStr)]
      static extern string _PuffinAPIGreetings();

      /// <summary>
      /// Registers the client callback table; the ref struct is marshaled so each delegate field
      /// becomes a native function pointer.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppInit")]
      static extern void _PuffinClientInit(ref PuffinClientCallbacks callbacks);

      [DllImport("puffin_api.dll", EntryPoint="WebAppFinalize")]
      static extern void _PuffinClientFinalize();

      /// <summary>
      /// The config struct's LPWStr strings are native copies that exist only for the duration of
      /// the call.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppStart")]
      static extern void _PuffinClientStart(ref PuffinClientConfig config);

      [DllImport("puffin_api.dll", EntryPoint="WebAppReconnect")]
      static extern void _PuffinClientReconnect(bool forceNewSession);

      [DllImport("puffin_api.dll", EntryPoint="WebAppPrint")]
      static extern void _PuffinClientPrint(IntPtr page);

      [DllImport("puffin_api.dll", EntryPoint="WebAppSyncConfig")]
      static extern void _PuffinClientSyncConfig(ref PuffinClientConfig config);

      /// <summary>
      /// I4 marshals the return as a 32-bit signed integer.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppGetConnectionState")]
      [return: MarshalAs(UnmanagedType.I4)]
      static extern int _PuffinClientGetConnectionState();

      [DllImport("puffin_api.dll", EntryPoint="WebAppSetOptInImprovePuffin")]
      static extern void _PuffinClientSetOptInImprovePuffin(bool toOptIn);

      /// <summary>
      /// param is an opaque pointer forwarded untouched to each callback invocation as its last
      /// argument.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppEnumPermission")]
      static extern void _PuffinClientEnumPermission(int permission, PuffinClientCallbackEnumPermission callback, IntPtr param);

      [DllImport("puffin_api.dll", EntryPoint="WebAppSetPermission")]
      static extern void _PuffinClientSetPermission(int permission, [MarshalAs(UnmanagedType.LPWStr)] string origin, int status);

      /// <summary>
      /// BStr return values in this and the following declarations are converted to managed strings
      /// and the native BSTR is released by the marshaler.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppGetServerAddress")]
      [return: MarshalAs(UnmanagedType.BStr)]
      static extern string _PuffinClientGetServerAddress(int serverId);

      [DllImport("puffin_api.dll", EntryPoint="WebAppQueryPivotDataFirst")]
      [return: MarshalAs(UnmanagedType.BStr)]
      static extern string _PuffinClientQueryPivotDataFirst([MarshalAs(UnmanagedType.LPWStr)] string key);

      /// <summary>
      /// The native side returns a SAFEARRAY of BSTR, which the marshaler turns into a managed
      /// string array.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppQueryPivotData")]
      static extern void _PuffinClientQueryPivotData([MarshalAs(UnmanagedType.LPWStr)] string key, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] values);

      /// <summary>
      /// U1 reads a one-byte boolean; without it the default bool marshaling would read a four-byte
      /// Win32 BOOL.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppIsPivotReadyForQuery")]
      [return: MarshalAs(UnmanagedType.U1)]
      static extern bool _PuffinClientIsPivotReadyForQuery();

      [DllImport("puffin_api.dll", EntryPoint="WebAppClearData")]
      static extern void _PuffinClientClearData(int clearMask);

      /// <summary>
      /// The out struct is filled natively and converted field by field on return, including its
      /// four BStr strings.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppGetServerInfo")]
      static extern void _PuffinClientGetServerInfo(out PuffinWebServerInfo info);

      /// <summary>
      /// Declared public, so it can also be called directly, skipping the CheckDLL step its wrapper
      /// adds.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppGetConnectionLog")]
      public static extern void _PuffinClientGetConnectionLog([MarshalAs(UnmanagedType.BStr)] out string text);

      /// <summary>
      /// Public for the same reason as the connection log call, and likewise callable without
      /// CheckDLL.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppGetGpuInfo")]
      public static extern void _PuffinClientGetGpuInfo([MarshalAs(UnmanagedType.BStr)] out string info);

      [DllImport("puffin_api.dll", EntryPoint="WebAppGetLicenseInfo")]
      static extern void _PuffinClientGetLicenseInfo([MarshalAs(UnmanagedType.BStr)] out string info);

      [DllImport("puffin_api.dll", EntryPoint="WebAppOnActivated")]
      static extern void _PuffinClientOnActivated();

      [DllImport("puffin_api.dll", EntryPoint="WebAppOnDeactivated")]
      static extern void _PuffinClientOnDeactivated();

      [DllImport("puffin_api.dll", EntryPoint="WebAppSetProxyAuthentication")]
      static extern void _PuffinClientSetProxyAuthentication(
         [MarshalAs(UnmanagedType.LPWStr)] string serverHost,
         int serverPort,
         [MarshalAs(UnmanagedType.LPWStr)] string username,
         [MarshalAs(UnmanagedType.LPWStr)] string password);


      /// <summary>
      /// userData and pFnReadyCallback are raw pointers passed through unchanged; the callback
      /// pointer must stay valid until native code invokes it.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppQueryFavicon")]
      static extern void _PuffinClientQueryFavicon(
         IntPtr userData,
         [MarshalAs(UnmanagedType.LPWStr)] string webURL,
         [MarshalAs(UnmanagedType.LPWStr)] string faviconURL,
         IntPtr pFnReadyCallback);

      [DllImport("puffin_api.dll", EntryPoint="WebAppRespondServerNotResponding")]
      static extern void _PuffinClientRespondServerNotResponding(bool isPepper, bool wait);

      [DllImport("puffin_api.dll", EntryPoint="WebAppImportBookmarkHtmlFile")]
      static extern void _PuffinClientImportBookmarkHtmlFile([MarshalAs(UnmanagedType.LPWStr)] string filePath);

      [DllImport("puffin_api.dll", EntryPoint="WebAppOnViewFocused")]
      static extern void _PuffinClientOnViewFocused(IntPtr view);

      [DllImport("puffin_api.dll", EntryPoint="WebAppUpdateDeviceSyncData")]
      static extern void _PuffinClientUpdateDeviceSyncData(
         [MarshalAs(UnmanagedType.LPWStr)] string dataType,
         [MarshalAs(UnmanagedType.LPWStr)] string data);

      [DllImport("puffin_api.dll", EntryPoint="WebAppGetLicenseType")]
      static extern void _PuffinClientGetLicenseType([MarshalAs(UnmanagedType.BStr)] out string licenseType);

      /// <summary>
      /// CharSet.Unicode makes the unannotated url string marshal as a UTF-16 pointer.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppCreatePage", CharSet = CharSet.Unicode)]
      static extern void _PuffinClientCreatePage(
         string url,
         ref PuffinPageCallbacks callbacks,
         int width, int height, int flags,
         IntPtr createParams);

      /// <summary>
      /// SizeParamIndex=0 ties the array length to recordCount, the first parameter, for
      /// native-to-managed sizing; managed-to-native passes the records array as a contiguous block
      /// of PuffinNavigationHistoryRecord structs.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppRestorePage")]
      static extern void _PuffinClientRestorePage(
         int recordCount,
         [MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] PuffinNavigationHistoryRecord[] records,
         int currentIndex,
         ref PuffinPageCallbacks callbacks,
         int width, int height, int flags,
         IntPtr createParams);

      [DllImport("puffin_api.dll", EntryPoint="WebAppDeletePage")]
      static extern void _PuffinClientDeletePage(IntPtr page);

      /// <summary>
      /// Returns a native view handle that is later passed to the view and DeleteView calls.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppCreateView")]
      static extern IntPtr _PuffinClientCreateView(
         IntPtr hwndParent, ref PuffinViewCallbacks callbacks);

      [DllImport("puffin_api.dll", EntryPoint="WebAppDeleteView")]
      static extern void _PuffinClientDeleteView(IntPtr view);

      /// <summary>
      /// dest, filename and preferredSavePath marshal as UTF-16 because of CharSet.Unicode; the
      /// download id is passed by ref as a pointer to the 20-byte struct.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebAppRespondDownload", CharSet = CharSet.Unicode)]
      static extern void _PuffinClientRespondDownload(
         ref WebDownloadID id,
         int pageRoutingId,
         string dest, string filename, string preferredSavePath);

      [DllImport("puffin_api.dll", EntryPoint="WebAppCancelDownload")]
      static extern void _PuffinClientCancelDownload(ref WebDownloadID id);

      [DllImport("puffin_api.dll", EntryPoint="WebPageSetActive")]
      static extern void _PuffinPageSetActive(IntPtr page, bool active);

      [DllImport("puffin_api.dll", EntryPoint="WebPageSetFocus")]
      static extern void _PuffinPageSetFocus(IntPtr page, bool focused);

      [DllImport("puffin_api.dll", EntryPoint="WebPageExecuteCommand", CharSet = CharSet.Unicode)]
      static extern void _PuffinPageExecuteCommand(IntPtr page, string command, string args);

      /// <summary>
      /// msg, wParam and lParam are the parts of a Win32 window message. This is the only import
      /// here with DefaultDllImportSearchPaths set, and I1 reads the result as one byte where
      /// non-zero means true.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebPageTranslateAccelerator", CharSet = CharSet.Unicode), DefaultDllImportSearchPaths(DllImportSearchPath.LegacyBehavior)]
      [return: MarshalAs(UnmanagedType.I1)]
      static extern bool _PuffinPageTranslateAccelerator(IntPtr page, uint msg, IntPtr wParam, IntPtr lParam);

      [DllImport("puffin_api.dll", EntryPoint="WebPageSaveImageToLocal", CharSet = CharSet.Unicode)]
      static extern void _PuffinPageSaveImageToLocal(IntPtr page, uint imageId, string imageUrl);

      [DllImport("puffin_api.dll", EntryPoint="WebPageSaveConnectionLogToLocal", CharSet = CharSet.Unicode)]
      static extern void _PuffinPageSaveConnectionLogToLocal(IntPtr page);

      [DllImport("puffin_api.dll", EntryPoint="WebPageSetZoomFactor")]
      static extern void _PuffinPageSetZoomFactor(IntPtr page, double factor);

      /// <summary>
      /// Returns the page's zoom factor as a double, the same type SetZoomFactor takes.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebPageGetZoomFactor")]
      static extern double _PuffinPageGetZoomFactor(IntPtr page);

      [DllImport("puffin_api.dll", EntryPoint="WebPageExitFullscreen")]
      static extern void _PuffinPageExitFullscreen(IntPtr page);

      [DllImport("puffin_api.dll", EntryPoint="WebViewSetPage")]
      static extern void _PuffinViewSetPage(IntPtr view, IntPtr page);

      [DllImport("puffin_api.dll", EntryPoint="WebViewGetPage")]
      static extern IntPtr _PuffinViewGetPage(IntPtr view);

      /// <summary>
      /// Public with no wrapper, so it never passes through CheckDLL; both the api name and its
      /// JSON parameters travel as UTF-16 strings.
      /// </summary>
      [DllImport("puffin_api.dll", EntryPoint="WebGenericAPI", CharSet = CharSet.Unicode)]
      public static extern void WebGenericAPI(
         string api,
         string jsonParams);

      /// <summary>
      /// With Pack=4 the layout is the 4-byte requestId followed by the 16 uuid bytes inline, 20
      /// bytes in total. The uuid array is expected to hold exactly 16 bytes to fill the inline
      /// field.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack=4, CharSet=CharSet.Unicode)]
      public struct WebDownloadID
      {
         public uint requestId;

         [MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
         public byte[] uuid;
      }

      /// <summary>
      /// The delegates below describe native callback signatures; when stored in a callback struct
      /// they marshal as function pointers with the platform default calling convention.
      /// </summary>
      public delegate void PuffinClientOnChangeConnectionState(int state);
      public delegate void PuffinClientOnReportConnectionError(int error);
      public delegate void PuffinClientOnConnect(int result);
      /// <summary>
      /// The out parameter lets the managed handler supply the page callback table for a page the
      /// server creates.
      /// </summary>
      public delegate void PuffinClientOnServerCreatePage(
         IntPtr page,
         IntPtr openerPage,
         int createFlags,
         bool isDialogView,
         int x, int y, int width, int height,
         [MarshalAs(UnmanagedType.LPWStr)] string url,
         out PuffinPageCallbacks callbacks);
      public delegate void PuffinClientOnNotifyServerNotResponding(bool isPepper);
      public delegate void PuffinClientOnNotifySuggestUpgrade(
         [MarshalAs(UnmanagedType.LPWStr)] string officialVersion,
         [MarshalAs(UnmanagedType.LPWStr)] string fileLink,
         [MarshalAs(UnmanagedType.LPWStr)] string checksum);
      public delegate void PuffinClientOnNotifyRequireUpgrade(
         [MarshalAs(UnmanagedType.LPWStr)] string officialVersion,
         [MarshalAs(UnmanagedType.LPWStr)] string fileLink,
         [MarshalAs(UnmanagedType.LPWStr)] string checksum);
      public delegate void PuffinClientOnNotifyPivotDataChanged();
      public delegate void PuffinClientOnNotifyImageDownload(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)] string imageUrl, [MarshalAs(UnmanagedType.LPWStr)] string filePath, bool isOffRecord);
      public delegate void PuffinClientOnNotifyConnectionLogDownload(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)] string filePath, bool isOffRecord);
      public delegate void PuffinClientOnNeedProxyAuthentication(
         [MarshalAs(UnmanagedType.LPWStr)] string proxyServerHost,
         int proxyServerPort,
         [MarshalAs(UnmanagedType.LPWStr)] string authenticationRealm);
      /// <summary>
      /// The bool return marshals as a four-byte BOOL, since no MarshalAs overrides it.
      /// </summary>
      public delegate bool PuffinClientOnImportBookmarks(
         [MarshalAs(UnmanagedType.LPWStr)] string bookmarkXML,
         bool clearAll);
      /// <summary>
      /// The out BStr string is allocated as a BSTR by the marshaler and handed to native code on
      /// return.
      /// </summary>
      public delegate bool PuffinClientOnExportBookmarks(
         [MarshalAs(UnmanagedType.BStr)] out string bookmarkXML);
      public delegate void PuffinClientOnServerAddressUpdate();
      public delegate void PuffinClientOnSubscriptionDeactivate();
      public delegate void PuffinClientOnSubscriptionActivate(
         [MarshalAs(UnmanagedType.LPWStr)] string email,
         [MarshalAs(UnmanagedType.LPWStr)] string licenseType);
      public delegate void PuffinClientCallbackOnClearIncognitoData();
      /// <summary>
      /// Signature expected by PuffinClientEnumPermission; param is the pointer given to that call.
      /// </summary>
      public delegate void PuffinClientCallbackEnumPermission(int permission, [MarshalAs(UnmanagedType.LPWStr)] string origin, int status, IntPtr param);
      public delegate void PuffinGenericCallback(
         [MarshalAs(UnmanagedType.LPWStr)] string evt,
         [MarshalAs(UnmanagedType.LPWStr)] string jsonParams);
      /// <summary>
      /// Internal, unlike the other delegates. The userData pointer here corresponds in position to
      /// the one accepted by PuffinClientQueryFavicon.
      /// </summary>
      internal delegate void FaviconReadyDelegate(
         IntPtr userData,
         int errorCode,
         [MarshalAs(UnmanagedType.LPWStr)] string filePath);

      /// <summary>
      /// No StructLayout attribute is given, but C# structs default to sequential layout, so field
      /// order alone must match the native callback table. A null delegate field marshals as a null
      /// function pointer.
      /// </summary>
      public struct PuffinClientCallbacks
      {
         public PuffinClientOnChangeConnectionState onChangeConnectionState;
         public PuffinClientOnReportConnectionError onReportConnectionError;
         public PuffinClientOnConnect onConnect;
         public PuffinClientOnServerCreatePage onServerCreatePage;
         public PuffinClientOnNotifyServerNotResponding onNotifyServerNotResponding;
         public PuffinClientOnNotifySuggestUpgrade onNotifySuggestUpgrade;
         public PuffinClientOnNotifyRequireUpgrade onNotifyRequireUpgrade;
         public PuffinClientOnNotifyPivotDataChanged onNotifyPivotDataChanged;
         public PuffinClientOnNotifyImageDownload onNotifyImageDownload;
         public PuffinClientOnNotifyConnectionLogDownload onNotifyConnectionLogDownload;
         public PuffinClientOnNeedProxyAuthentication onNeedProxyAuthentication;
         public PuffinClientOnImportBookmarks onImportBookmarks;
         public PuffinClientOnExportBookmarks onExportBookmarks;
         public PuffinClientOnServerAddressUpdate onServerAddressUpdate;
         public PuffinClientOnSubscriptionDeactivate onSubscriptionDeactivate;
         public PuffinClientOnSubscriptionActivate onSubscriptionActivate;
         public PuffinClientCallbackOnClearIncognitoData onClearIncognitoData;
         public PuffinGenericCallback onGenericCallback;
      }

      /// <summary>
      /// Pack=4 caps alignment at 4 bytes. On x64 the two string pointers fill bytes 0 to 15, the
      /// four U1 bools 16 to 19, the UInt32 20 to 23, two bools 24 and 25, padding to 28, the
      /// double 28 to 35, the three Int32 fields 36 to 47 and displayLanguage 48 to 55, 56 bytes in
      /// total. Reordering fields or removing a U1 changes these offsets.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
      public struct PuffinClientConfig
      {
         [MarshalAs(UnmanagedType.LPWStr)]
         public string searchEngineURL;

         [MarshalAs(UnmanagedType.LPWStr)]
         public string downloadLocation;

         [MarshalAs(UnmanagedType.U1)]
         public bool enableDownloadFileChooser;

         [MarshalAs(UnmanagedType.U1)]
         public bool enableSavePassword;

         [MarshalAs(UnmanagedType.U1)]
         public bool enableAutoSaveCookie;

         [MarshalAs(UnmanagedType.U1)]
         public bool enableAutofill;

         [MarshalAs(UnmanagedType.U4)]
         public UInt32 defaultPermissionGeolocation;

         [MarshalAs(UnmanagedType.U1)]
         public bool enablePopupBlocker;

         [MarshalAs(UnmanagedType.U1)]
         public bool enableAdBlocker;

         /// <summary>
         /// Without Pack=4 this double would sit 8-byte aligned at offset 32 on x64; the native
         /// struct must use the same packing.
         /// </summary>
         public double defaultZoomFactor;

         [MarshalAs(UnmanagedType.I4)]
         public Int32 flashQualityLevel;

         [MarshalAs(UnmanagedType.I4)]
         public Int32 imageCompressionOccasion;

         [MarshalAs(UnmanagedType.I4)]
         public Int32 imageCompressionLevel;

         [MarshalAs(UnmanagedType.LPWStr)]
         public string displayLanguage;
      }

      public delegate void PuffinPageCallbackOnCreate(IntPtr page, IntPtr createParams);
      public delegate void PuffinPageCallbackOnClose(IntPtr page, bool isFromServer);
      public delegate void PuffinPageCallbackOnChangeURL(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)] string url);
      public delegate void PuffinPageCallbackOnChangeTitle(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)] string title, [MarshalAs(UnmanagedType.LPWStr)] string url, bool isIncognito);
      public delegate void PuffinPageCallbackOnServerFocus(IntPtr page);
      public delegate void PuffinPageCallbackOnSetFocus(IntPtr page, bool focused);
      public delegate void PuffinPageCallbackOnNewNavigation(IntPtr page, [MarshalAs(UnmanagedType.LPWStr)] string url, bool isSameDocument, bool isIncognito);
      public delegate void PuffinPageCallbackOnUpdateLoadingState(
         IntPtr page, bool loading, float progress, bool isIncognito);

      /// <summary>
      /// Fields are laid out in declaration order, not the order the delegates are declared above,
      /// so onChangeTitle comes before onChangeURL here and that order must match native code.
      /// </summary>
      public struct PuffinPageCallbacks
      {
         public PuffinPageCallbackOnCreate onCreate;
         public PuffinPageCallbackOnClose onClose;
         public PuffinPageCallbackOnChangeTitle onChangeTitle;
         public PuffinPageCallbackOnChangeURL onChangeURL;
         public PuffinPageCallbackOnServerFocus onServerFocus;
         public PuffinPageCallbackOnSetFocus onSetFocus;
         public PuffinPageCallbackOnNewNavigation onNewNavigation;
         public PuffinPageCallbackOnUpdateLoadingState onUpdateLoadingState;
         public PuffinGenericCallback onGenericCallback;
      };

      /// <summary>
      /// With CharSet.Unicode each string marshals as a UTF-16 pointer, so one record is two
      /// pointers.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
      public struct PuffinNavigationHistoryRecord
      {
         public string title;
         public string url;
      };

      public delegate void PuffinViewCallbackOnSetFocus(IntPtr view, bool focused);
      public delegate bool PuffinViewPreProcessMouseEvent(IntPtr view, int type, int x, int y, int flags);
      public delegate bool PuffinViewPreProcessKeyEvent(IntPtr view, int type, int keyCode, int flags);

      /// <summary>
      /// Both preprocess delegates return a four-byte BOOL by default.
      /// </summary>
      public struct PuffinViewCallbacks
      {
         public PuffinViewCallbackOnSetFocus onSetFocus;
         public PuffinViewPreProcessMouseEvent preProcessMouseEvent;
         public PuffinViewPreProcessKeyEvent preProcessKeyEvent;
      }

      /// <summary>
      /// Two 64-bit counters occupy the first 16 bytes, followed by four BSTR pointers, filled by
      /// WebAppGetServerInfo.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
      public struct PuffinWebServerInfo
      {
         public Int64 downloadBytesInMonth;
         public Int64 originalBytesInMonth;

         [MarshalAs(UnmanagedType.BStr)]
         public string serverGeolocation;

         [MarshalAs(UnmanagedType.BStr)]
         public string serverIP;

         [MarshalAs(UnmanagedType.BStr)]
         public string clientGeolocation;

         [MarshalAs(UnmanagedType.BStr)]
         public string clientIP;
      };

      /// <summary>
      /// Values mirror the Win32 LoadLibraryEx flags; [Flags] allows combining them with bitwise
      /// OR.
      /// </summary>
      [Flags]
      enum LoadLibraryFlags : uint
      {
         DONT_RESOLVE_DLL_REFERENCES = 0x00000001,
         LOAD_IGNORE_CODE_AUTHZ_LEVEL = 0x00000010,
         LOAD_LIBRARY_AS_DATAFILE = 0x00000002,
         LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = 0x00000040,
         LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x00000020,
         LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x00000200,
         LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000,
         LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100,
         LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800,
         LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400,
         LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008
      }

      /// <summary>
      /// Starts false. It becomes true when debug loader mode is off or after a successful probe.
      /// It stays false if the probe throws, so the next wrapper call runs CheckDLL again.
      /// </summary>
      static bool _isPuffinApiDllChecked;

      /// <summary>
      /// Each wrapper below follows this shape: CheckDLL first, then the extern call. If the DLL
      /// itself cannot be loaded, the extern call throws DllNotFoundException.
      /// </summary>
      public static void PuffinClientInit(ref PuffinClientCallbacks callbacks) {
         CheckDLL();
         _PuffinClientInit(ref callbacks);
      }

      public static void PuffinClientFinalize()
      {
         CheckDLL();
         _PuffinClientFinalize();
      }

      public static void PuffinClientStart(ref PuffinClientConfig config)
      {
         CheckDLL();
         _PuffinClientStart(ref config);
      }

      public static void PuffinClientReconnect(bool forceNewSession)
      {
         CheckDLL();
         _PuffinClientReconnect(forceNewSession);
      }

      public static void PuffinClientPrint(IntPtr page)
      {
         CheckDLL();
         _PuffinClientPrint(page);
      }

      public static void PuffinClientSyncConfig(ref PuffinClientConfig config)
      {
         CheckDLL();
         _PuffinClientSyncConfig(ref config);
      }

      public static int PuffinClientGetConnectionState()
      {
         CheckDLL();
         return _PuffinClientGetConnectionState();
      }

      public static void PuffinClientSetOptInImprovePuffin(bool toOptIn)
      {
         CheckDLL();
         _PuffinClientSetOptInImprovePuffin(toOptIn);
      }

      public static void PuffinClientEnumPermission(int permission, PuffinClientCallbackEnumPermission callback, IntPtr param)
      {
         CheckDLL();
         _PuffinClientEnumPermission(permission, callback, param);
      }

      public static void PuffinClientSetPermission(int permission, string origin, int status)
      {
         CheckDLL();
         _PuffinClientSetPermission(permission, origin, status);
      }

      public static string PuffinClientGetServerAddress(int serverId)
      {
         CheckDLL();
         return _PuffinClientGetServerAddress(serverId);
      }

      public static string PuffinClientQueryPivotDataFirst(string key)
      {
         CheckDLL();
         return _PuffinClientQueryPivotDataFirst(key);
      }

      /// <summary>
      /// values is produced by the native SAFEARRAY, so its length is decided natively.
      /// </summary>
      public static void PuffinClientQueryPivotData(string key, out string[] values)
      {
         CheckDLL();
         _PuffinClientQueryPivotData(key, out values);
      }

      public static bool PuffinClientIsPivotReadyForQuery()
      {
         CheckDLL();
         return _PuffinClientIsPivotReadyForQuery();
      }

      public static void PuffinClientClearData(int clearMask)
      {
         CheckDLL();
         _PuffinClientClearData(clearMask);
      }

      public static void PuffinClientGetServerInfo(out PuffinWebServerInfo info)
      {
         CheckDLL();
         _PuffinClientGetServerInfo(out info);
      }

      public static void PuffinClientGetConnectionLog(out string text)
      {
         CheckDLL();
         _PuffinClientGetConnectionLog(out text);
      }

      public static void PuffinClientGetGpuInfo(out string info)
      {
         CheckDLL();
         _PuffinClientGetGpuInfo(out info);
      }

      public static void PuffinClientGetLicenseInfo(out string info)
      {
         CheckDLL();
         _PuffinClientGetLicenseInfo(out info);
      }

      public static void PuffinClientOnActivated()
      {
         CheckDLL();
         _PuffinClientOnActivated();
      }

      public static void PuffinClientOnDeactivated()
      {
         CheckDLL();
         _PuffinClientOnDeactivated();
      }

      public static void PuffinClientSetProxyAuthentication(string serverHost, int serverPort, string username, string password)
      {
         CheckDLL();
         _PuffinClientSetProxyAuthentication(serverHost, serverPort, username, password);
      }

      public static void PuffinClientQueryFavicon(IntPtr userData, string webURL, string faviconURL, IntPtr pFnReadyCallback)
      {
         CheckDLL();
         _PuffinClientQueryFavicon(userData, webURL, faviconURL, pFnReadyCallback);
      }

      public static void PuffinClientRespondServerNotResponding(bool isPepper, bool wait)
      {
         CheckDLL();
         _PuffinClientRespondServerNotResponding(isPepper, wait);
      }

      public static void PuffinClienImportBookmarkHtmlFile(string filePath)
      {
         CheckDLL();
         _PuffinClientImportBookmarkHtmlFile(filePath);
      }

      public static void PuffinClientOnViewFocused(IntPtr hwnd)
      {
         CheckDLL();
         _PuffinClientOnViewFocused(hwnd);
      }

      public static void PuffinClientUpdateDeviceSyncData(string dataType, string data)
      {
         CheckDLL();
         _PuffinClientUpdateDeviceSyncData(dataType, data);
      }

      public static void PuffinClientGetLicenseType(out string licenseType)
      {
         CheckDLL();
         _PuffinClientGetLicenseType(out licenseType);
      }

      public static void PuffinClientRespondDownload(
         ref WebDownloadID id,
         int pageRoutingId,
         string dest, string filename, string preferredSavePath)
      {
         CheckDLL();
         _PuffinClientRespondDownload(ref id, pageRoutingId, dest, filename, preferredSavePath);
      }

      public static void PuffinClientCancelDownload(ref WebDownloadID id)
      {
         CheckDLL();
         _PuffinClientCancelDownload(ref id);
      }

      /// <summary>
      /// No page handle is returned from this call.
      /// </summary>
      public static void PuffinClientCreatePage(
         string url,
         ref PuffinPageCallbacks callbacks,
         int width, int height, int flags, IntPtr createParams)
      {
         CheckDLL();
         _PuffinClientCreatePage(url, ref callbacks, width, height, flags, createParams);
      }

      /// <summary>
      /// recordCount is forwarded separately from records and should equal records.Length, because
      /// the import uses it as the array size parameter.
      /// </summary>
      public static void PuffinClientRestorePage(
         int recordCount,
         PuffinNavigationHistoryRecord[] records,
         int currentIndex,
         ref PuffinPageCallbacks callbacks,
         int width, int height, int flags, IntPtr createParams)
      {
         CheckDLL();
         _PuffinClientRestorePage(recordCount, records, currentIndex, ref callbacks, width, height, flags, createParams);
      }

      public static void PuffinClientDeletePage(IntPtr page) {
         CheckDLL();
         _PuffinClientDeletePage(page);
      }

      /// <summary>
      /// The returned view handle is owned by the caller until passed to PuffinClientDeleteView.
      /// </summary>
      public static IntPtr PuffinClientCreateView(IntPtr hwndParent, ref PuffinViewCallbacks callbacks) {
         CheckDLL();
         return _PuffinClientCreateView(hwndParent, ref callbacks);
      }

      public static void PuffinClientDeleteView(IntPtr view) {
         CheckDLL();
         _PuffinClientDeleteView(view);
      }

      public static void PuffinPageSetActive(IntPtr page, bool active) {
         CheckDLL();
         _PuffinPageSetActive(page, active);
      }

      public static void PuffinPageSetFocus(IntPtr page, bool focused) {
         CheckDLL();
         _PuffinPageSetFocus(page, focused);
      }

      public static void PuffinPageExecuteCommand(IntPtr page, string command, string args)
      {
         CheckDLL();
         _PuffinPageExecuteCommand(page, command, args);
      }

      /// <summary>
      /// Returns the native one-byte result converted to bool.
      /// </summary>
      public static bool PuffinPageTranslateAccelerator(IntPtr page, uint msg, IntPtr wParam, IntPtr lParam)
      {
         CheckDLL();
         return _PuffinPageTranslateAccelerator(page, msg, wParam, lParam);
      }

      public static void PuffinPageSaveImageToLocal(
         IntPtr page, UInt32 imageId, string imageUrl)
      {
         CheckDLL();
         _PuffinPageSaveImageToLocal(page, imageId, imageUrl);
      }

      public static void PuffinPageSaveConnectionLogToLocal(IntPtr page)
      {
         CheckDLL();
         _PuffinPageSaveConnectionLogToLocal(page);
      }

      public static void PuffinPageSetZoomFactor(IntPtr page, double factor)
      {
         CheckDLL();
         _PuffinPageSetZoomFactor(page, factor);
      }

      public static double PuffinPageGetZoomFactor(IntPtr page)
      {
         CheckDLL();
         return _PuffinPageGetZoomFactor(page);
      }

      public static void PuffinPageExitFullscreen(IntPtr page)
      {
         CheckDLL();
         _PuffinPageExitFullscreen(page);
      }

      public static void PuffinViewSetPage(IntPtr view, IntPtr page) {
         CheckDLL();
         _PuffinViewSetPage(view, page);
      }

      public static IntPtr PuffinViewGetPage(IntPtr view) {
         CheckDLL();
         return _PuffinViewGetPage(view);
      }

      /// <summary>
      /// Outside debug loader mode this only sets the flag. In that mode it probes in order:
      /// whether the module is mapped, whether the file opens, a full load, a load without
      /// dependencies, then a real call through DllImport. Findings are accumulated in debugOut and
      /// written to the console on success, or attached to the rethrown exception on failure.
      /// </summary>
      static void CheckDLL()
      {
         if (_isPuffinApiDllChecked)
            return;
         string debugOut = "";

         // A null Application.Current passes the cast as null; any Application of another type
         // makes the cast throw InvalidCastException before the try block.
         App app = (App)System.Windows.Application.Current;
         // When there is no App or debug loading is off, the check is treated as done and no probe
         // runs.
         if (app == null || !app.IsDebugDllLoader())
         {
            _isPuffinApiDllChecked = true;
            return;
         }

         try
         {
            // BeginDebugOutput is paired with EndDebugOutput on both the success and the failure
            // path, and its text is appended to debugOut.
            app.BeginDebugOutput();

            // check if puffin_api.dll is already loaded
            OutputDebugString("==== Test GetModuleHandle() ====\n");
            debugOut += "Test if puffin_api.dll is already loaded.\n";
            IntPtr hDLL = GetModuleHandle("puffin_api.dll");
            if (hDLL == IntPtr.Zero)
               debugOut += "Not loaded.\n";
            else
               debugOut += "Loaded.\n";

            OutputDebugString("==== Test OpenFile() ====\n");
            debugOut += "Test if puffin_api.dll exist.\n";
            try
            {
               // The relative name resolves against the current directory, which can differ from
               // the DLL search path, so this probe and the load probes can disagree.
               FileStream fs = new FileStream("puffin_api.dll", FileMode.Open, FileAccess.Read, FileShare.Read);
               debugOut += string.Format("File exist at {0}\n", fs.Name);
               // Disposing closes the read handle before the load probes run.
               fs.Dispose();
            }
            catch (Exception e)
            {
               // This failure is recorded and probing continues, because the inner catch swallows
               // it.
               debugOut += string.Format("File not exist. Exception: {0}\n", e);
            }

            OutputDebugString("==== Test LoadLibrary() ====\n");
            debugOut += "Test LoadLibrary().\n";
            hDLL = LoadLibrary("puffin_api.dll");
            if (hDLL == IntPtr.Zero) {
               // Valid only because LoadLibrary is imported with SetLastError=true; the code is
               // read before any other call can overwrite it.
               debugOut += string.Format("Failed. Error = {0}\n", Marshal.GetLastWin32Error());
            }
            else {
               debugOut += "Success.\n"; 
               FreeLibrary(hDLL);
            }

            OutputDebugString("==== Test LoadLibrary(DONT_RESOLVE_DLL_REFERENCES) ====\n");
            debugOut += "Test LoadLibraryEx() without resolve reference.\n";
            // DONT_RESOLVE_DLL_REFERENCES maps the file without loading its dependencies or
            // running its entry point. A success here after a full load failure therefore points
            // at a dependency or initialization problem, not the file itself.
            hDLL = LoadLibraryEx("puffin_api.dll", IntPtr.Zero, LoadLibraryFlags.DONT_RESOLVE_DLL_REFERENCES);
            if (hDLL == IntPtr.Zero) {
               debugOut += string.Format("Failed. Error = {0}\n", Marshal.GetLastWin32Error());
            }
            else {
               debugOut += "Success.\n";
               FreeLibrary(hDLL);
            }

            OutputDebugString("==== Test PuffinAPIGreetings() ====\n");
            debugOut += "Test call to PuffinAPIGreetings()\n";
            // This is the first call that goes through DllImport binding, so a load failure
            // surfaces here as an exception caught below.
            string result = _PuffinAPIGreetings();
            // Only the exact text counts as success; any other result, including null, throws and
            // leaves the check flag false.
            if (result == "Hello, Puffin.")
               debugOut += "Success.\n";
            else
               throw new Exception("PuffinAPIGreetings failed (return: " + result + ")");

            OutputDebugString("==== Test End ====\n");

            // sleep some time to debugging application has time to finish
            Sleep(1000);
            // Clears the App's debug loader state once all probes have passed.
            app.UnsetDebugDllLoader();

            debugOut += app.EndDebugOutput();
            Console.Write(debugOut);
         }
         catch (Exception e)
         {
            // Here app is never null, because the null case returned before the try.
            debugOut += "Exception occurs:\n";
            debugOut += e.ToString();
            debugOut += "\n";
            debugOut += app.EndDebugOutput();

            // The report travels with the exception under the "DebugOutput" key so a caller can
            // display it.
            e.Data.Add("DebugOutput", debugOut);

            // A bare throw rethrows the same exception with its original stack trace, and the flag
            // below is skipped.
            throw;
         }
         // Reached only when every probe passed, which ends the probing for the rest of the
         // process.
         _isPuffinApiDllChecked = true;
      }
   }
}
