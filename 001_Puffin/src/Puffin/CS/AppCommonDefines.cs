/*
 * Holds constants and read-only lookups shared across the app: window size limits, crash-counter
 * settings and a heartbeat message id. It also has values read at call time from the environment,
 * the per-user registry and the executing assembly's title. Each property reads its source again
 * on every access, so nothing is cached. GetAppTitle names both the local data folder and the
 * registry subkey.
 */
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;

namespace Puffin.CS
{
    public static class AppCommonDefines
    {
        public enum COPYDATASTRUCT_TAG
        {
#pragma warning disable IDE1006
            REACT_PROPS = 1
#pragma warning restore IDE1006
        }

        public const int kAppWindowMinWidth = 436;
        public const int kAppWindowMinHeight = 82;
        public const int kLaunchCrashDuration = 30;
        public const uint kLaunchCrashCounterThreshold = 2;
        public const string kCrashCounterFile = "crash_counter";
        /// <summary>
        /// WM_USER is 0x0400, so this is 0x0401, the first id above the range Windows keeps for its
        /// own messages.
        /// </summary>
        public const int WM_USER_HEARTBEAT = 0x0400 + 1;  // WM_USER + 1

        /// <summary>
        /// The crash-report service that minidumps and exception reports are posted to. The
        /// environment variable PUFFIN_CRASH_REPORT_SERVER points it elsewhere, such as a local
        /// server.
        /// </summary>
        public static string CrashReportServer => Environment.GetEnvironmentVariable("PUFFIN_CRASH_REPORT_SERVER") ?? "https://crashreports.example";

        public static string AppDataFolder => Path.Combine(KnownFolders.LocalAppData.Path, GetAppTitle());

        public static string DeviceId
        {
            get
            {
                // A missing key or value gives an empty string, never null, so callers must treat
                // "" as no device id.
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\ZenraTro\" + GetAppTitle());
                if (rk == null)
                    return "";
                var deviceId = rk.GetValue("deviceId");
                if (deviceId == null)
                    return "";
                return deviceId.ToString();
            }
        }

        public static bool IsOptInImprovePuffin
        {
            get
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\ZenraTro\" + GetAppTitle());
                if (rk == null)
                    return true;
                // GetValueKind throws when the value is absent, and the catch turns that into
                // true. Reading defaults to opted in, so a DWORD of 0 is the only way to get
                // false.
                try
                {
                    if (rk.GetValueKind("isOptInImprovePuffin") != RegistryValueKind.DWord)
                        return true;
                    return Convert.ToBoolean(rk.GetValue("isOptInImprovePuffin"));
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        public static string GetAppTitle()
        {
            // GetValue(0) throws if the assembly carries no AssemblyTitleAttribute.
            return ((AssemblyTitleAttribute)(Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false).GetValue(0))).Title;
        }
    }
}
