/*
 * Downloads one fixed file over HTTP, times the download, and reports its size, duration and
 * average speed to both the console and a timestamped log file. Main creates the log folder and a
 * log file named from a timestamp taken once at startup. It downloads into a subfolder carrying
 * the same timestamp, measures the saved file, then removes that subfolder through
 * DeleteTestFolder. AddText writes each log entry as UTF-8 bytes into the one FileStream that Main
 * opens and passes down. Each nested stage catches its own exceptions and prints a message rather
 * than rethrowing.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

namespace AzureSpeedTest
{
    class Program
    {
        /// <summary>
        /// Runs the whole test in a fixed order: log folder, log file, test folder, download, size,
        /// cleanup, results; the command-line args are not read.
        /// </summary>
        static void Main(string[] args)
        {
            string blobLocation = "http://speedtest-storage.example/speedtest/";
			string blobFileName = "100MB.bin";
            string dlFile = null;
            // Captured once so the log file name and the download subfolder share the same stamp,
            // which DeleteTestFolder relies on to find the subfolder again.
            string staticDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string currentFolder = AppDomain.CurrentDomain.BaseDirectory;
            string outputFileName = "_" + staticDateTime + ".txt";

            // These are placeholders only; both are set again around the download itself.
            DateTime start = DateTime.Now;
            DateTime end = DateTime.Now;

            double averageSpeed = 0;

            try
            {
                Console.WriteLine("Azure Speed Test\r\n------------------------------------------\r\n");

                // If creation fails, the existence check in the next step finds no folder, and the
                // run ends after the console message.
                if (!Directory.Exists(currentFolder + "\\Azure Speed Test Logs"))
                {
                    try
                    {
                        Directory.CreateDirectory(currentFolder + "\\Azure Speed Test Logs");
                        Console.WriteLine("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Created log folder");
                    }
                    catch
                    {
                        Console.WriteLine("\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Unable to create log folder");
                    }
                }

                // The log file must not already exist; if a file with this second-resolution stamp
                // is present, nothing further runs and no message is printed.
                if (Directory.Exists(currentFolder + "\\Azure Speed Test Logs") && !File.Exists(currentFolder + "\\Azure Speed Test Logs\\AzureSpeedTest" + outputFileName))
                {
                    // Disposing this stream at the end of the using block closes the log, so
                    // AddText and DeleteTestFolder can only write to it inside this block.
                    using (FileStream fsOuter = File.Create(currentFolder + "\\Azure Speed Test Logs\\AzureSpeedTest" + outputFileName))
                    {
                        AddText(fsOuter, "Azure Speed Test\r\n------------------------------------------\r\n\r\n");

                        try
                        {
                            Directory.CreateDirectory(currentFolder + "\\Azure Speed Test Logs\\" + staticDateTime);
                            
                            try
                            {
                                // The measured interval also includes the log and console writes
                                // that come before the download call, not only the transfer.
                                start = DateTime.Now;
                                AddText(fsOuter, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Download Started");
                                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Download Started");
                                Console.WriteLine("\nPlease wait while the download completes...");

                                WebClient downloader = new WebClient();
                                dlFile = blobLocation + blobFileName;
                                // DownloadFile blocks until the whole file is saved or it throws,
                                // and a throw is reported by the catch below as a test file
                                // failure.
                                downloader.DownloadFile(dlFile, currentFolder + "\\Azure Speed Test Logs\\" + staticDateTime + "\\" + blobFileName);

                                end = DateTime.Now;

                                AddText(fsOuter, "\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Download Completed");
                                Console.WriteLine("\n\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Download Completed");


                                // Convert download size to display value
                                String[] sizeSuffix = { "B", "KB", "MB", "GB"};
                                
                                // The size is read from the saved file before DeleteTestFolder
                                // removes it; swapping these steps would make FileInfo fail.
                                long downloadSizeLong = new FileInfo(currentFolder + "\\Azure Speed Test Logs\\" + staticDateTime + "\\" + blobFileName).Length;
                                double download = downloadSizeLong;
                                int count = 0;

                                // Divides by 1024 until the value is below 1024 or the GB suffix
                                // is reached; for example, 104857600 bytes gives 102400 KB and
                                // then 100 MB, so count is 2 and download is 100.
                                while (download >= 1024 && count + 1 < sizeSuffix.Length)
                                {
                                    count++;
                                    download /= 1024;
                                }

                                String downloadSize= String.Format("{0:0.##}{1}", download, sizeSuffix[count]);
                                DeleteTestFolder(staticDateTime, currentFolder, fsOuter);

                                AddText(fsOuter, "\r\n\r\nDownload Size: " + downloadSize);
                                Console.WriteLine("\nDownload Size: " + downloadSize);

                                // A zero duration would make the division infinite, so that case
                                // reports the speed as unknown.
                                if ((end - start).TotalSeconds != 0)
                                {
                                    // Uses the already scaled value, so the unit follows the size
                                    // suffix: 100 MB in 8 seconds gives 100 * 8 / 8 = 100, printed
                                    // with the first letter of MB as Mbps.
                                    averageSpeed = download * 8 / ((end - start).TotalSeconds);
                                    AddText(fsOuter, "\r\nDownload Time: " + Math.Round((end - start).TotalSeconds, 2, MidpointRounding.AwayFromZero).ToString() + " seconds");
                                    Console.WriteLine("Download Time: " + Math.Round((end - start).TotalSeconds, 2, MidpointRounding.AwayFromZero).ToString() + " seconds");
                                    AddText(fsOuter, "\r\nAverage Speed: " + Math.Round(averageSpeed, 2, MidpointRounding.AwayFromZero) + " " + sizeSuffix[count][0] + "bps");
                                    Console.WriteLine("Average Speed: " + Math.Round(averageSpeed, 2, MidpointRounding.AwayFromZero) + " " + sizeSuffix[count][0] + "bps");
                                }
                                else
                                {
                                    AddText(fsOuter, "\r\nDownload Time: " + Math.Round((end - start).TotalSeconds, 2, MidpointRounding.AwayFromZero).ToString() + " seconds");
                                    Console.WriteLine("Download Time: " + Math.Round((end - start).TotalSeconds, 2, MidpointRounding.AwayFromZero).ToString() + " seconds");
                                    AddText(fsOuter, "\r\nAverage Speed: Unknown");
                                    Console.WriteLine("Average Speed: Unknown");
                                }
                            }

                            catch (Exception exp)
                            {
                                AddText(fsOuter, "\r\n\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Unable to create test file");
                                Console.WriteLine("\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Unable to create test file");
                                // Cleanup also runs on failure; the folder may already be gone if
                                // the exception came after the earlier delete, and
                                // DeleteTestFolder's existence check handles that case.
                                DeleteTestFolder(staticDateTime, currentFolder, fsOuter);
                            }
                        }
                        catch (Exception exp)
                        {
                            AddText(fsOuter, "\r\n\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Unable to create test folder");
                            Console.WriteLine("\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Unable to create test folder");
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Only exceptions that escape the inner handlers reach this point, such as a
                // failure while creating the log file itself.
                Console.WriteLine("\n\nAn unknown issue occured while running the Azure Speed Test");
                Console.WriteLine(exp);
            }
        }

        /// <summary>
        /// Recursively deletes the per-run subfolder and logs the result. A failure is logged as
        /// the folder persisting rather than thrown, and a folder that is already missing logs
        /// nothing.
        /// </summary>
        private static void DeleteTestFolder (string staticDateTime, string currentFolder, FileStream fsOuter)
        {
            try
            {
                if (Directory.Exists(currentFolder + "\\Azure Speed Test Logs\\" + staticDateTime))
                {
                    Directory.Delete(currentFolder + "\\Azure Speed Test Logs\\" + staticDateTime, true);
					AddText(fsOuter, "\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Test folder and file Deleted");
                    Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Test folder and file Deleted");
                }
            }
            catch
            {
                AddText(fsOuter, "\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Test folder and file Persists");
                Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ": Test folder and file Persists");
            }
        }

        private static void AddText(FileStream fs, string value)
        {
            // GetBytes returns only the encoded text; the constructor's byte-order-mark flag
            // affects only the preamble, which is never written here.
            byte[] info = new UTF8Encoding(true).GetBytes(value);
            fs.Write(info, 0, info.Length);
        }

       
    }
}
