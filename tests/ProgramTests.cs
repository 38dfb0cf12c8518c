/*
 * Runs the program's entry point in this process with its console output captured, against two
 * CUPS printers made before each test and removed after it. Jobs go in held, so they stay queued
 * until the program cancels them. Some tests put a script first on PATH so that lpstat or cancel
 * fails, or does nothing, for chosen arguments. Each test then checks the printed text and what
 * lpstat -o still lists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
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
            // cancel -a clears jobs left from earlier runs; -E lets the printers take jobs, and
            // /dev/null as device means nothing is ever really printed.
            Shell("cancel -a; lpadmin -p TestOffice -E -v file:///dev/null && lpadmin -p TestLab -E -v file:///dev/null");
        }

        public void Dispose()
        {
            // Semicolons, not &&, so each printer is still removed when an earlier step fails.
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
            // A second run, spelled -all, finds every queue already empty.
            Assert.Contains("ジョブが存在しませんでした。", Run("-all"));
        }

        [Fact]
        public void AllMixedWithPrinterNameShowsUsage()
        {
            Hold("TestOffice");

            Assert.StartsWith("プリントスプーラーのジョブを削除します。", Run("/all", "TestOffice"));
            // Nothing is cancelled when the arguments are mixed.
            Assert.NotEqual("", Shell("lpstat -o TestOffice"));
        }

        [Fact]
        public void PrinterNamesReportEachResultThenClosingLine()
        {
            Hold("TestOffice", "TestOffice");

            // The lower-case testlab is still found as the existing queue, as the expected text
            // shows, and is echoed as typed.
            string output = Run("TestOffice", "testlab", "NoSuchPrinter");

            Assert.Contains("TestOffice: ジョブを削除しました。\ntestlab: ジョブが存在しませんでした。\nNoSuchPrinter: プリンター名が無効です。\n\n処理が完了しました。\n", output);
            Assert.Equal("", Shell("lpstat -o TestOffice"));
        }

        [Fact]
        public void FailingSpoolerCommandIsReportedWithPrinterName()
        {
            // An lpstat that fails on reading a queue's jobs.
            WithCommand("lpstat", "[ \"$1\" = -o ] && { echo 'lpstat: queue unreadable' >&2; exit 1; }", () =>
                Assert.Contains("TestOffice: エラー: lpstat: queue unreadable\n", Run("TestOffice")));
        }

        [Fact]
        public void JobThatStaysAfterCancelIsReportedAndLaterQueuesAreCleared()
        {
            // A cancel that leaves TestLab's jobs in place; TestLab comes before TestOffice.
            WithCommand("cancel", "case \"$1\" in TestLab-*) exit 0;; esac", () =>
            {
                Hold("TestLab", "TestOffice");
                // The run goes on a task with a one-minute limit, so a program that keeps waiting
                // for the jobs to go fails the test rather than hanging it.
                Task<string> names = Task.Run(() => Run("TestLab", "TestOffice"));
                Assert.True(names.Wait(TimeSpan.FromMinutes(1)));
                Assert.Contains("TestLab: エラー: ジョブを削除できませんでした。\nTestOffice: ジョブを削除しました。\n", names.Result);

                Hold("TestOffice");
                Task<string> all = Task.Run(() => Run("/all"));
                Assert.True(all.Wait(TimeSpan.FromMinutes(1)));
                Assert.Contains("エラー: ジョブを削除できませんでした。\n", all.Result);
                // TestLab's error does not stop TestOffice from being cleared.
                Assert.Equal("", Shell("lpstat -o TestOffice"));
            });
        }

        /// <summary>
        /// Runs the action with a script put first on PATH under a CUPS command's name; the script
        /// hands on to the real command where it does not stop first.
        /// </summary>
        private static void WithCommand(string command, string script, Action action)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The script runs its own lines first, then execs the real command from /usr/bin with
            // all arguments where it has not already exited.
            File.WriteAllText(Path.Combine(folder, command), "#!/bin/sh\n" + script + "\nexec /usr/bin/" + command + " \"$@\"\n");
            Shell("chmod +x " + folder + "/" + command);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Process.Start looks up bare command names on this process's PATH, so Cups.Run picks
            // up the script.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);

            try
            {
                action();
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
            // The program's messages are written to Console.Out, so swapping it captures them.
            Console.SetOut(output);

            try
            {
                // Main takes a string array, so it is wrapped as the one element of the argument
                // array.
                Assembly.Load("DeletePrintSpooler").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored even when the program throws, so later tests still write to the real
                // console.
                Console.SetOut(console);
            }

            return output.ToString();
        }

        private static void Hold(params string[] printers)
        {
            // lp -H hold keeps each job queued rather than printing it.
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
