/*
 * Runs the CrashUploader program under mono against a throwaway home folder and a local
 * HttpListener that plays the crash report server. The dump folder is seeded with a fresh dump of
 * this app, an old one, a leftover .gz and another program's dump. The test then expects exactly
 * one upload, whose gzip-compressed file equals the fresh dump. It also expects the .gz files
 * removed and a PuffinLastCrashCheck marker left. A second test writes values into the crash
 * counter file and reads LaunchCrashChecker.HasLaunchCrash back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Puffin.CS;
using Xunit;

namespace Puffin.Tests
{
    public class CrashUploaderTests
    {
        /// <summary>
        /// ISO-8859-1 maps each byte 0–255 to one char and back, so binary gzip data survives a
        /// round trip through a string.
        /// </summary>
        static readonly Encoding s_bytesAsText = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>
        /// The parts of a multipart/form-data body by name, each part's bytes as ISO-8859-1 text.
        /// </summary>
        static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            // Takes the boundary with or without quotes: boundary="abc" and boundary=abc both give
            // abc.
            string boundary = Regex.Match(request.ContentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            string body;
            using (var reader = new StreamReader(request.InputStream, s_bytesAsText))
                body = reader.ReadToEnd();

            var form = new Dictionary<string, string>();
            // Splitting on "--" plus the boundary also yields the preamble and the closing "--"
            // piece. These have no blank line after a header, so the next check skips them.
            foreach (string part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                    continue;
                string name = Regex.Match(part.Substring(0, headerEnd), "name=\"?([^\";\r\n]+)").Groups[1].Value;
                // The body starts after the 4-char blank line and drops the 2-char line break
                // before the next boundary. For "\r\nH\r\n\r\nab\r\n" (length 11, headerEnd 3)
                // this is Substring(7, 2), which gives "ab".
                form[name] = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
            }
            return form;
        }

        [Fact]
        public void UploadsOnlyThisAppsFreshDumpsAndRemovesLeftovers()
        {
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string dumps = Path.Combine(home, ".local", "share", "CrashDumps");
            Directory.CreateDirectory(dumps);
            byte[] freshDump = Encoding.ASCII.GetBytes("MDMP fresh dump " + Guid.NewGuid());
            File.WriteAllBytes(Path.Combine(dumps, "Puffin.exe.1.dmp"), freshDump);
            File.WriteAllText(Path.Combine(dumps, "Puffin.exe.2.dmp"), "old dump");
            // Dated ten days back. Since only the fresh dump is expected in the single upload,
            // this one must not be sent.
            File.SetLastWriteTime(Path.Combine(dumps, "Puffin.exe.2.dmp"), DateTime.Now.AddDays(-10));
            File.WriteAllText(Path.Combine(dumps, "Puffin.exe.3.dmp.gz"), "unfinished upload");
            File.WriteAllText(Path.Combine(dumps, "Other.exe.1.dmp"), "another program");

            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            int port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            // The port is freed again so that HttpListener can take it.
            portFinder.Stop();

            var uploads = new List<Dictionary<string, string>>();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serve re-arms BeginGetContext after each request, so several requests can be
            // answered. Once the listener is closed, EndGetContext throws and the loop ends.
            listener.BeginGetContext(Serve, null);
            void Serve(IAsyncResult result)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.EndGetContext(result);
                }
                catch (Exception)
                {
                    return;
                }
                if (context.Request.Url.AbsolutePath == "/api/reports/uploadMiniDump.php")
                {
                    // Callbacks run on pool threads, so the shared list is locked.
                    lock (uploads)
                        uploads.Add(ReadForm(context.Request));
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
                listener.BeginGetContext(Serve, null);
            }

            // Started as App starts it: its own process id, the app title and the device id.
            var startInfo = new ProcessStartInfo("mono", $"CrashUploader.exe {Process.GetCurrentProcess().Id} Puffin device-42")
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            startInfo.EnvironmentVariables["HOME"] = home;
            // Under mono, LocalApplicationData is XDG_DATA_HOME, or HOME/.local/share when that is
            // unset. Removing it keeps the dumps under the temp HOME.
            startInfo.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // Makes mono's file access ignore case and backslash-versus-slash differences in
            // paths.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["PUFFIN_CRASH_REPORT_SERVER"] = $"http://127.0.0.1:{port}";
            using (var uploader = Process.Start(startInfo))
                Assert.True(uploader.WaitForExit(60000));
            listener.Close();

            var upload = Assert.Single(uploads);
            // The device id, passed as the third argument, must come back as the "user" field.
            Assert.Equal("device-42", upload["user"]);
            // The "file" part is turned back into bytes with the same encoding and decompressed.
            using (var gzip = new GZipStream(new MemoryStream(s_bytesAsText.GetBytes(upload["file"])), CompressionMode.Decompress))
            using (var decompressed = new MemoryStream())
            {
                gzip.CopyTo(decompressed);
                Assert.Equal(freshDump, decompressed.ToArray());
            }
            Assert.False(File.Exists(Path.Combine(dumps, "Puffin.exe.3.dmp.gz")));
            // The .gz made from the fresh dump must not remain after it has been uploaded.
            Assert.False(File.Exists(Path.Combine(dumps, "Puffin.exe.1.dmp.gz")));
            Assert.True(File.Exists(Path.Combine(dumps, "PuffinLastCrashCheck")));
            Directory.Delete(home, true);
        }

        [Fact]
        public void LaunchCrashCounterReportsFromTheThirdFailureAndIsCleanedUp()
        {
            // A unique title gives each run its own counter folder under LocalApplicationData.
            string appTitle = "PuffinTests-" + Guid.NewGuid();
            string counterFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appTitle);
            string counterFile = Path.Combine(counterFolder, AppCommonDefines.kCrashCounterFile);
            Directory.CreateDirectory(counterFolder);
            // One checker is reused across the writes below, and its answer is expected to change
            // with each one. HasLaunchCrash must therefore read the file on each access.
            var checker = new LaunchCrashChecker(appTitle);

            File.WriteAllText(counterFile, "2\n");
            Assert.False(checker.HasLaunchCrash);
            File.WriteAllText(counterFile, "3\n");
            Assert.True(checker.HasLaunchCrash);
            File.WriteAllText(counterFile, "not a number\n");
            // A count of 2 gives false and 3 gives true. Text that is not a number gives false.
            Assert.False(checker.HasLaunchCrash);

            checker.CleanupCrashCounter();
            Assert.False(File.Exists(counterFile));
            // Directory.Delete without recursion throws if the folder is not empty, so this also
            // checks that cleanup left nothing behind.
            Directory.Delete(counterFolder);
        }
    }
}
