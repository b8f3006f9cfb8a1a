/*
 * Detects a process that fails soon after launch and keeps a per-application count of such
 * failures in a text file under local application data. StartToCheck attaches to the process by
 * id, then races an exit handler against a background loop that sends heartbeats to its main
 * window. Either path can record a failure through DoLaunchCrashActions, which adds one to the
 * count at most once per instance. HasLaunchCrash reads the count back, and CleanupCrashCounter
 * deletes the file to reset it.
 */
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Puffin.CS
{
    internal sealed class LaunchCrashChecker
    {
        /// <summary>
        /// Heartbeat rounds, one second apart; the loop runs while the round count is at most this
        /// value, so 31 rounds.
        /// </summary>
        const int kLaunchCrashDuration = 30;
        /// <summary>
        /// The stored count must exceed this, so HasLaunchCrash turns true from the third recorded
        /// failure.
        /// </summary>
        const uint kLaunchCrashCounterThreshold = 2;
        const string kCrashCounterFile = "crash_counter";

        readonly string m_appTitle;
        /// <summary>
        /// Set only after a successful write, so one instance adds at most one even if both paths
        /// report.
        /// </summary>
        bool m_didLaunchCrashActions;

        public LaunchCrashChecker(string appTitle)
        {
            m_appTitle = appTitle;
        }

        public bool HasLaunchCrash
        {
            get
            {
                try
                {
                    string crashCounterPath = CrashCounterFile;

                    if (File.Exists(crashCounterPath))
                    {
                        using (StreamReader reader = new StreamReader(crashCounterPath))
                        {
                            // Parses the first line as decimal: a stored 3 gives true, 2 gives
                            // false; an unparsable file lands in the catch and gives false.
                            return Convert.ToUInt16(reader.ReadLine(), 10) > kLaunchCrashCounterThreshold;
                        }
                    }
                }
                catch (System.Exception) { }

                return false;
            }
        }

        public void CleanupCrashCounter()
        {
            try
            {
                File.Delete(CrashCounterFile);
            }
            catch (System.Exception) { }
        }

        string CrashCounterFile
        {
            get { return Path.Combine(KnownFolders.LocalAppData.Path, m_appTitle, kCrashCounterFile); }
        }

        public async Task StartToCheck(int puffinPid)
        {
            Process puffinProcess = Process.GetProcessById(puffinPid);
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            puffinProcess.EnableRaisingEvents = true;
            EventHandler processExitHandler = null;
            // Starts as null so the delegate can unsubscribe itself; a nonzero exit code counts as
            // a failure, and any exit cancels the heartbeat loop.
            processExitHandler = delegate (object sender, EventArgs args)
            {
                puffinProcess.Exited -= processExitHandler;

                if (puffinProcess.ExitCode != 0)
                {
                    DoLaunchCrashActions();
                }

                cancellationTokenSource.Cancel();
            };
            puffinProcess.Exited += processExitHandler;

            Task<bool> healthyCheckTask = DoHealthyCheck(puffinProcess, cancellationTokenSource.Token);

            try
            {
                // False means a heartbeat timed out; if the process exits first, the cancelled
                // loop surfaces as an OperationCanceledException, which is swallowed.
                if (!(await healthyCheckTask))
                {
                    DoLaunchCrashActions();
                }
            }
            catch (OperationCanceledException) { }
        }

        Task<bool> DoHealthyCheck(Process puffinProcess, CancellationToken cancelToken)
        {
            return Task.Run(async () =>
            {
                int times = 0;
                while (times <= kLaunchCrashDuration)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    await Task.Delay(1000);

                    // Blocks up to 30 seconds waiting for the main window to handle the heartbeat.
                    IntPtr sendMessageResult = WindowsAPI.SendMessageTimeout(puffinProcess.MainWindowHandle, AppCommonDefines.WM_USER_HEARTBEAT, UIntPtr.Zero, IntPtr.Zero,
                        WindowsAPI.SendMessageTimeoutFlags.SMTO_BLOCK, 30000, UIntPtr.Zero);
                    // Only a timeout counts as unhealthy; a zero result with any other error lets
                    // the loop continue.
                    if (sendMessageResult == IntPtr.Zero && System.Runtime.InteropServices.Marshal.GetLastWin32Error() == (int)WindowsAPI.ErrorCode.ERROR_TIMEOUT)
                    {
                        return false;
                    }

                    times++;
                }
                return true;
            });
        }

        // The exit handler and the health check can report on two threads at once, so the check
        // and the write below run one at a time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        void DoLaunchCrashActions()
        {
            if (!m_didLaunchCrashActions)
            {
                try
                {
                    IncreaseCrashCounter();
                    // An IOException skips this, so a later report from the other path can retry
                    // the write.
                    m_didLaunchCrashActions = true;
                }
                catch (System.IO.IOException) { }
            }
        }

        private void IncreaseCrashCounter()
        {
            uint crashCounter = 0;

            string crashCounterPath = CrashCounterFile;

            if (File.Exists(crashCounterPath))
            {
                using (StreamReader reader = new StreamReader(crashCounterPath))
                {
                    crashCounter = Convert.ToUInt16(reader.ReadLine(), 10);
                }
            }

            string dirName = Path.GetDirectoryName(crashCounterPath);
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            // Overwrites the file with the incremented count, e.g. a stored 2 becomes 3, or 1 when
            // no file existed.
            using (StreamWriter writer = File.CreateText(crashCounterPath))
            {
                writer.WriteLine(++crashCounter);
                writer.Flush();
            }
        }
    }
}
