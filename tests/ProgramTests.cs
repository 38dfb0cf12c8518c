using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace DeletePrintSpooler.Tests
{
    /// <summary>
    /// Runs the program through its entry point against CUPS queues made here. /all touches every
    /// queue, so all tests stay in this one class, which xunit never runs side by side.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        public ProgramTests()
        {
            Shell("cancel -a; lpadmin -p TestOffice -E -v file:///dev/null && lpadmin -p TestLab -E -v file:///dev/null");
        }

        public void Dispose()
        {
            Shell("cancel -a; lpadmin -x TestOffice; lpadmin -x TestLab");
        }

        [Fact]
        public void NoArgumentsShowsUsageWithAssemblyTitle()
        {
            string output = Run();

            Assert.Contains("\nDeletePrintSpooler /all\n", output);
            Assert.Contains("\nDeletePrintSpooler [プリンター名] [プリンター名] ...\n", output);
        }

        [Fact]
        public void AllCancelsJobsInEveryQueueThenFindsNone()
        {
            Hold("TestOffice", "TestOffice", "TestLab");

            Assert.Contains("すべてのプリントスプーラーのジョブを削除しました。", Run("/all"));
            Assert.Equal("", Shell("lpstat -o"));
            Assert.Contains("ジョブが存在しませんでした。", Run("-all"));
        }

        [Fact]
        public void AllMixedWithPrinterNameShowsUsage()
        {
            Hold("TestOffice");

            Assert.StartsWith("プリントスプーラーのジョブを削除します。", Run("/all", "TestOffice"));
            Assert.NotEqual("", Shell("lpstat -o TestOffice"));
        }

        [Fact]
        public void PrinterNamesReportEachResultThenClosingLine()
        {
            Hold("TestOffice", "TestOffice");

            string output = Run("TestOffice", "testlab", "NoSuchPrinter");

            Assert.Contains("TestOffice: ジョブを削除しました。\ntestlab: ジョブが存在しませんでした。\nNoSuchPrinter: プリンター名が無効です。\n\n処理が完了しました。\n", output);
            Assert.Equal("", Shell("lpstat -o TestOffice"));
        }

        [Fact]
        public void FailingSpoolerCommandIsReportedWithPrinterName()
        {
            // An lpstat put first on PATH that fails on reading a queue's jobs.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "lpstat"), "#!/bin/sh\n[ \"$1\" = -o ] && { echo 'lpstat: queue unreadable' >&2; exit 1; }\nexec /usr/bin/lpstat \"$@\"\n");
            Shell("chmod +x " + folder + "/lpstat");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);

            try
            {
                Assert.Contains("TestOffice: エラー: lpstat: queue unreadable\n", Run("TestOffice"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(folder, true);
            }
        }

        private static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);

            try
            {
                Assembly.Load("DeletePrintSpooler").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        private static void Hold(params string[] printers)
        {
            foreach (string printer in printers)
                Shell("echo job | lp -d " + printer + " -H hold");
        }

        private static string Shell(string command)
        {
            using (Process process = Process.Start(new ProcessStartInfo("sh", new[] { "-c", command }) { RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
