/*
 * Appends timestamped lines to a log file in the local app data folder once Init has been called;
 * until then every message is dropped.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.IO;

namespace PuffinPackage.Common
{
    public static class LaunchTimeProfiler
    {
        static bool m_isInited = false;

        public static void Init()
        {
            m_isInited = true;
        }

        public static void LogLaunchTimeProfileMessage(string message)
        {
            if (!m_isInited)
            {
                return;
            }

            var logFilePath = Path.Combine(KnownFolders.LocalAppData.Path, "PuffinLaunchProfiler.log");
            var currLocalTime = DateTime.Now;
            // The stamp is local time as HHmmss.fff, so 09:05:03.007 gives [090503.007].
            var writeMsg = $"[{currLocalTime.Hour:00}{currLocalTime.Minute:00}{currLocalTime.Second:00}.{currLocalTime.Millisecond:000}] {message}\n";
            File.AppendAllText(logFilePath, writeMsg);
        }
    }
}
