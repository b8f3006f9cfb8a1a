/*
 * Uploads an app's crash dumps as gzip-compressed multipart posts while a LaunchCrashChecker works
 * on the given process id in parallel. Main reads the process id, app title and device id from its
 * arguments, works out a cutoff time and then overwrites the saved check time, so a later run only
 * sees dumps written after this one started, within seven days. handleMiniDumps starts one
 * uploadMiniDump task per dump newer than the cutoff, and Main blocks until the checker and all
 * uploads finish, swallowing any exception they raise.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Net.Http;

using Puffin.CS;


namespace CrashUploader
{
    class Program
    {
        static string localPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        static string dirPath = localPath + "\\CrashDumps";
        static string checkPath = dirPath + "\\PuffinLastCrashCheck";
        static string appTitle;
        static string keyPath;
        static string deviceId;
        /// <summary>
        /// Cutoff set once in Main before any dump is scanned; handleMiniDumps compares write times
        /// against it.
        /// </summary>
        static DateTime fromDate;

        static void Main(string[] args)
        {
            // With no dump folder or fewer than three arguments the program exits before touching
            // the check file.
            if (!Directory.Exists(dirPath)) return;
            if (args.Length < 3) return;
            appTitle = args[1];
            keyPath = localPath + "\\" + appTitle + "\\crashkeys.dat";
            deviceId = args[2];
            // getFromDate has to run before setCheckDate, or it would read back the current time
            // and skip every existing dump.
            fromDate = getFromDate();
            setCheckDate();

            int puffinPID = Convert.ToInt32(args[0]);
            Task launchCheckerTask = new LaunchCrashChecker(appTitle).StartToCheck(puffinPID);

            Task dumpUploaderTask = handleMiniDumps();

            Task.Run(async () =>
            {
                try
                {
                    // Exceptions from the checker or any upload are caught here and dropped.
                    await Task.WhenAll(launchCheckerTask, dumpUploaderTask);
                }
                catch (Exception)
                {
                }
            }).GetAwaiter().GetResult();
        }

        static DateTime getFromDate()
        {
            // The cutoff is the later of the saved time and midnight seven days ago: a saved time
            // ten days back gives today minus seven, one from yesterday is kept as is.
            DateTime fromDate = DateTime.Today.AddDays(-7);
            if (!File.Exists(checkPath)) return fromDate;

            try
            {
                DateTime lastDate = DateTime.Parse(File.ReadAllText(checkPath));
                return DateTime.Compare(lastDate, fromDate) > 0 ? lastDate : fromDate;
            }
            catch
            {
                // A missing, unreadable or unparseable check file falls back to the seven-day
                // cutoff.
                return fromDate;
            }
        }

        static void setCheckDate()
        {
            try
            {
                // Written in a sortable form that DateTime.Parse in getFromDate reads back.
                File.WriteAllText(checkPath, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            }
            catch
            {
            }
        }

        static async Task uploadMiniDump(string dumpPath)
        {
            string gzipPath = dumpPath + ".gz";

            GZipStream gzipStream = new GZipStream(File.Create(gzipPath), CompressionMode.Compress);
            byte[] dumpBytes = File.ReadAllBytes(dumpPath);
            gzipStream.Write(dumpBytes, 0, dumpBytes.Length);
            // Disposing flushes the compressed data and closes the file before it is read back for
            // the post.
            gzipStream.Dispose();

            HttpClient client = new HttpClient();
            MultipartFormDataContent form = new MultipartFormDataContent();

            DateTime now = DateTime.Now.ToUniversalTime();
            DateTime baseTime = new DateTime(1970, 1, 1);
            byte[] gzipBytes = File.ReadAllBytes(gzipPath);
            int dumpTime = (int)File.GetLastWriteTimeUtc(dumpPath).Subtract(baseTime).TotalSeconds;
            // Example: a 1,000-byte gzip and dumpTime 1,000,000 give 1,001,000 % 2015 = 1,560,
            // plus 601 = 2,161, plus the seconds from 1970 to the first day of the current UTC
            // month.
            int authKey = (gzipBytes.Length + dumpTime) % 2015 + 601 + 
                (int)(new DateTime(now.Year, now.Month, 1).Subtract(baseTime).TotalSeconds);
            
            form.Add(new StringContent(SystemInfo.OSVersion), "os");
            form.Add(new StringContent(SystemInfo.Manufacturer), "mfr");
            form.Add(new StringContent(SystemInfo.Model), "model");
            form.Add(new StringContent(dumpTime.ToString()), "time");
            form.Add(new StringContent(deviceId), "user");
            form.Add(new StringContent(authKey.ToString()), "key");
            form.Add(new StringContent(SystemInfo.GetDescription()), "desc");

            ByteArrayContent content = new ByteArrayContent(gzipBytes);
            var contentHeaders = content.Headers;
            contentHeaders.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
            {
                Name = "\"file\"",
                FileName = "\"mini.dmp.gz\""
            };
            contentHeaders.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-gzip");
            form.Add(content);

            // The crash keys file is attached only when it exists beside the app's data.
            if (File.Exists(keyPath))
            {
                content = new ByteArrayContent(File.ReadAllBytes(keyPath));
                contentHeaders = content.Headers;
                contentHeaders.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                {
                    Name = "\"key\"",
                    FileName = "\"crashkeys.dat\""
                };
                contentHeaders.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
                form.Add(content);
            }
            await client.PostAsync(AppCommonDefines.CrashReportServer + "/api/reports/uploadMiniDump.php", form);

            // If the post throws, the .gz file stays behind and a later run deletes it in
            // handleMiniDumps.
            File.Delete(gzipPath);
        }

        static Task handleMiniDumps()
        {
            var uploadingTasks = new System.Collections.Generic.List<Task>();
            string[] filePaths = Directory.GetFiles(dirPath);
            foreach (string filePath in filePaths)
            {
                string fileName = Path.GetFileName(filePath);
                // Case-sensitive prefix test; files not named after the app's executable are
                // ignored.
                if (!fileName.StartsWith(appTitle + ".exe", false, null)) continue;

                string ext = Path.GetExtension(fileName);
                if (ext == ".gz")
                {
                    File.Delete(filePath);
                    continue;
                }

                DateTime date = File.GetLastWriteTime(filePath);
                // A dump written exactly at the cutoff is skipped.
                if (DateTime.Compare(date, fromDate) <= 0) continue;
                uploadingTasks.Add(uploadMiniDump(filePath));
            }
            // Uploads run concurrently; with no matching dumps the returned task is already
            // complete.
            return Task.WhenAll(uploadingTasks.ToArray());
        }
    }
}
