using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AzureSpeedTest.Tests
{
    /// <summary>
    /// Each fact calls Run, which makes its own temporary folder and starts its own processes, so
    /// the two tests share no state.
    /// </summary>
    public class SpeedTestRunTests
    {
        /// <summary>
        /// Runs AzureSpeedTest.exe under Mono in a fresh folder, with the storage stand-in as its
        /// HTTP proxy, serving testFile as speedtest/100MB.bin (none when null). Returns what the
        /// program printed, the names left in its log folder, and the text of its log.
        /// </summary>
        private static (string output, string[] logFolderNames, string log) Run(byte[] testFile)
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            // The GUID in the folder name keeps repeated or parallel runs apart; the finally block
            // deletes the whole folder afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "AzureSpeedTest_" + Guid.NewGuid().ToString("N"));
            string storageFolder = Path.Combine(folder, "storage");
            string runFolder = Path.Combine(folder, "run");
            // The speedtest folder is created even when testFile is null, so in the missing-file
            // case only the file itself is absent.
            Directory.CreateDirectory(Path.Combine(storageFolder, "speedtest"));
            Directory.CreateDirectory(runFolder);
            if (testFile != null)
                File.WriteAllBytes(Path.Combine(storageFolder, "speedtest", "100MB.bin"), testFile);
            File.Copy(Path.Combine(here, "AzureSpeedTest.exe"), Path.Combine(runFolder, "AzureSpeedTest.exe"));

            // storage.py gets 0 and the storage folder as arguments; the first line it prints is
            // later used as the proxy port.
            var storage = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(here, "storage.py") + "\" 0 \"" + storageFolder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            try
            {
                var start = new ProcessStartInfo("mono", "AzureSpeedTest.exe")
                {
                    WorkingDirectory = runFolder,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // MONO_IOMAP=all has Mono ignore differences in path case and separators.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                // ReadLine blocks until the storage script prints its first line, so the program
                // is not started before that port is known.
                start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + storage.StandardOutput.ReadLine();
                using (var program = Process.Start(start))
                {
                    // The output is read to the end before WaitForExit, so a full redirected pipe
                    // cannot block the program while the test waits.
                    string output = program.StandardOutput.ReadToEnd();
                    program.WaitForExit();
                    string logFolder = Path.Combine(runFolder, "Azure Speed Test Logs");
                    // Single() throws unless the log folder holds exactly one .txt file.
                    return (output,
                        Directory.GetFileSystemEntries(logFolder).Select(Path.GetFileName).ToArray(),
                        File.ReadAllText(Directory.GetFiles(logFolder, "*.txt").Single()));
                }
            }
            finally
            {
                // This cleanup runs even when starting the program or reading its log throws.
                storage.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DownloadsTimesReportsAndDeletesTheTestFile()
        {
            DateTime today = DateTime.Now;
            // 1572864 bytes is 1.5 × 1048576, which is why the size is expected to show as 1.5MB.
            var (output, logFolderNames, log) = Run(new byte[1572864]);

            foreach (string text in new[] { output, log })
            {
                Assert.Contains("Download Completed", text);
                Assert.Contains("Download Size: 1.5MB", text);
                Assert.Matches(@"Average Speed: \S+ Mbps", text);
            }
            Assert.Matches("(?m)^" + today.ToString("yyyy-MM-dd") + " .*: Download Started", output);
            // The log is all that is left: the per-run folder and the downloaded file are gone.
            Assert.StartsWith("AzureSpeedTest_" + today.ToString("yyyyMMdd"), Assert.Single(logFolderNames));
        }

        [Fact]
        public void ReportsAMissingTestFile()
        {
            // With null, no 100MB.bin is written, so there is nothing to download.
            var (output, _, log) = Run(null);

            foreach (string text in new[] { output, log })
            {
                // Both the console output and the log must report the failure, and neither may
                // report a download size.
                Assert.Contains("Unable to create test file", text);
                Assert.DoesNotContain("Download Size", text);
            }
        }
    }
}
