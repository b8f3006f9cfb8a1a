/*
 * Checks small shared helpers: form-encoding of report fields, the per-user registry settings and
 * data folder named after the app, a throttled event handler, and the launch-time log that writes
 * nothing until Init has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Puffin.CS;
using PuffinPackage.Common;
using Xunit;

namespace Puffin.Tests
{
    public class LongFormUrlEncodedContentTests
    {
        [Fact]
        public async Task EncodesAnExceptionReportAsAFormBody()
        {
            var content = new LongFormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("message", "Object reference not set"),
                new KeyValuePair<string, string>("desc", "Cpu: A&B=C/D\n"),
                new KeyValuePair<string, string>("user", null),
                new KeyValuePair<string, string>("stack", ""),
            });

            // Spaces become plus signs, reserved characters and the newline are percent-encoded in
            // upper-case hex, and the null and empty values both give nothing after the equals
            // sign.
            Assert.Equal("message=Object+reference+not+set&desc=Cpu%3A+A%26B%3DC%2FD%0A&user=&stack=", await content.ReadAsStringAsync());
            Assert.Equal("application/x-www-form-urlencoded", content.Headers.ContentType.MediaType);
        }
    }

    public class AppCommonDefinesTests
    {
        [Fact]
        public void OptInAndDeviceIdAreReadFromTheAppsRegistryKey()
        {
            string keyPath = @"Software\ZenraTro\" + AppCommonDefines.GetAppTitle();
            // With false, the delete does not throw when the key is absent, and a missing key must
            // read as opted in.
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            Assert.True(AppCommonDefines.IsOptInImprovePuffin);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                Assert.Equal("", AppCommonDefines.DeviceId);
                key.SetValue("isOptInImprovePuffin", 0, RegistryValueKind.DWord);
                Assert.False(AppCommonDefines.IsOptInImprovePuffin);
                // Only a DWORD zero opts out; the same digit stored as a string still reads as
                // opted in.
                key.SetValue("isOptInImprovePuffin", "0", RegistryValueKind.String);
                Assert.True(AppCommonDefines.IsOptInImprovePuffin);
            }
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
        }

        [Fact]
        public void AppDataFolderIsNamedByTheAssemblyTitle()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Assert.Equal(Path.Combine(localAppData, "Puffin"), AppCommonDefines.AppDataFolder);
        }
    }

    public class PuffinPackageCommonTests
    {
        [Fact]
        public void ThrottledHandlerDropsCallsWithinThePeriod()
        {
            int calls = 0;
            var handler = CommonEventHelpers.CreateThrottledEventHandler<EventArgs>((sender, e) => calls++, TimeSpan.FromMilliseconds(100));

            handler(this, EventArgs.Empty);
            handler(this, EventArgs.Empty);
            Assert.Equal(1, calls);

            // One second is well past the 100 ms period, so the next call runs again.
            Thread.Sleep(1000);
            handler(this, EventArgs.Empty);
            Assert.Equal(2, calls);
        }

        [Fact]
        public void LaunchProfilerWritesStampedLinesOnlyAfterInit()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string log = Path.Combine(localAppData, "PuffinLaunchProfiler.log");
            // File.Delete throws when the folder is missing but not when only the file is, so the
            // folder is created first.
            Directory.CreateDirectory(localAppData);
            File.Delete(log);

            LaunchTimeProfiler.LogLaunchTimeProfileMessage("Loaded App assembly");
            Assert.False(File.Exists(log));

            LaunchTimeProfiler.Init();
            LaunchTimeProfiler.LogLaunchTimeProfileMessage("Loaded App assembly");
            // The stamp is six digits, a dot and three digits in brackets, and the line ends with
            // a bare newline.
            Assert.Matches(@"^\[\d{6}\.\d{3}\] Loaded App assembly\n$", File.ReadAllText(log));
            File.Delete(log);
        }
    }
}
