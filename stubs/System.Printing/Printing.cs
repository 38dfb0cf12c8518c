// Stand-in for Windows' System.Printing spooler API, which is not on these machines. It holds only
// what DeletePrintSpooler calls and hands each call on to CUPS through its commands lpstat and
// cancel. Its objects hold no spooler handle, so their Dispose has nothing to release.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace System.Printing
{
    public class LocalPrintServer : IDisposable
    {
        /// <summary>
        /// The local queues: one a line of <c>lpstat -e</c>.
        /// </summary>
        public PrintQueueCollection GetPrintQueues()
        {
            return new PrintQueueCollection(Cups.Run("lpstat", "-e").Select(name => new PrintQueue(name)));
        }

        public PrintQueue GetPrintQueue(string printerName)
        {
            return new PrintQueue(printerName);
        }

        public void Dispose() { }
    }

    public class PrintQueue : IDisposable
    {
        internal PrintQueue(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The queue's jobs, read fresh: one a line of <c>lpstat -o NAME</c>, whose first word is
        /// the job's id.
        /// </summary>
        public PrintJobInfoCollection GetPrintJobInfoCollection()
        {
            return new PrintJobInfoCollection(Cups.Run("lpstat", "-o", Name).Select(line => new PrintSystemJobInfo(line.Split(' ')[0])));
        }

        public void Dispose() { }
    }

    public class PrintQueueCollection : List<PrintQueue>, IDisposable
    {
        internal PrintQueueCollection(IEnumerable<PrintQueue> printQueues) : base(printQueues) { }

        public void Dispose() { }
    }

    public class PrintJobInfoCollection : List<PrintSystemJobInfo>
    {
        internal PrintJobInfoCollection(IEnumerable<PrintSystemJobInfo> jobs) : base(jobs) { }
    }

    public class PrintSystemJobInfo
    {
        private readonly string jobId;

        internal PrintSystemJobInfo(string jobId)
        {
            this.jobId = jobId;
        }

        public void Cancel()
        {
            Cups.Run("cancel", jobId);
        }
    }

    static class Cups
    {
        /// <summary>
        /// Runs a CUPS command and returns the lines it prints; a command that exits with an error
        /// raises an exception carrying its error text.
        /// </summary>
        internal static string[] Run(string command, params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };

            using (Process process = Process.Start(startInfo))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0)
                    throw new InvalidOperationException(error.Result);

                return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
