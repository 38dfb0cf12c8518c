/*
 * A console tool that cancels print jobs in local Windows print queues through System.Printing.
 * With no arguments Main prints usage. With "/all" or "-all" as the only argument it clears every
 * queue. Otherwise it treats each argument as a printer name and clears that queue.
 * Printer.DeleteAllJob cancels every listed job, then re-reads the queue every 200 ms until it
 * reports zero jobs or MaxPasses is exceeded, and returns a ReturnStatus that Main turns into a
 * console message.
 */
using System;

using System.Linq;
using System.Text;
using System.Printing;
using System.Threading;
using System.Reflection;

namespace DeletePrintSpooler
{
    /// <summary>
    /// Each DeleteAllJob call opens and disposes its own LocalPrintServer, so no print-system state
    /// is kept between calls.
    /// </summary>
    class Printer
    {
        /// <summary>
        /// プリント処理の結果を返します。
        /// </summary>
        public enum ReturnStatus
        {
            /// <summary>
            /// None is only the initial value Main assigns before a call; neither overload returns
            /// it, since each either returns one of the other three values or throws.
            /// </summary>
            None,
            Completed,
            PrinterNotFound,
            JobNotFound
        }

        /// <summary>
        /// The most passes a cancel loop waits for a queue to empty: 10 seconds at 200 ms a pass.
        /// </summary>
        private const int MaxPasses = 50;

        /// <summary>
        /// Returns PrinterNotFound for an unknown name, JobNotFound if the queue is empty on the
        /// first read, and Completed once a re-read shows zero jobs; it throws after MaxPasses
        /// passes, and print-system exceptions propagate to the caller.
        /// </summary>
        public ReturnStatus DeleteAllJob(string printName)
        {
            using LocalPrintServer localPrintServer = new LocalPrintServer();
            using PrintQueueCollection printQueueCollection = localPrintServer.GetPrintQueues();

            // Names are compared after ToLower on both sides, so "office" matches a queue named
            // "Office"; this check runs before GetPrintQueue, so an unknown name yields a status
            // rather than reaching that call.
            if (printQueueCollection.ToList().Find(match => match.Name.ToLower() == printName.ToLower()) == null)
                return ReturnStatus.PrinterNotFound;

            using PrintQueue printQueue = localPrintServer.GetPrintQueue(printName);

            if (printQueue.GetPrintJobInfoCollection().Count() != 0)
            {
                // Cancel only requests removal, so the queue is re-read until it reports zero
                // jobs, and each pass cancels again every job still listed; a job that is still
                // there after MaxPasses passes is reported as an error.
                int pass = 0;

                while (printQueue.GetPrintJobInfoCollection().Count() > 0)
                {
                    // The counter is incremented before the test, so passes 1 to 50 each cancel
                    // and sleep, and the 51st throws after about 50 × 200 ms = 10 s of waiting.
                    if (++pass > MaxPasses)
                        throw new InvalidOperationException("ジョブを削除できませんでした。");

                    // The collection is fetched again on every pass, so jobs that arrived since
                    // the last pass are cancelled too.
                    PrintJobInfoCollection printJobInfoCollection = printQueue.GetPrintJobInfoCollection();

                    foreach (PrintSystemJobInfo printSystemJobInfo in printJobInfoCollection)
                        printSystemJobInfo.Cancel();

                    Thread.Sleep(200);
                }
            }
            else
                return ReturnStatus.JobNotFound;

            return ReturnStatus.Completed;
        }

        /// <summary>
        /// Clears every queue on the local server. count sums the jobs seen when each queue is
        /// first checked, for example 2 + 3 = 5, and is only tested against zero. stuck defers the
        /// error until every queue has been tried.
        /// </summary>
        public ReturnStatus DeleteAllJob()
        {
            int count = 0;
            bool stuck = false;

            using LocalPrintServer localPrintServer = new LocalPrintServer();
            using PrintQueueCollection printQueueCollection = localPrintServer.GetPrintQueues();

            foreach (PrintQueue printQueue in printQueueCollection)
            {
                using PrintQueue freshPrintQueue = localPrintServer.GetPrintQueue(printQueue.Name);

                if (freshPrintQueue.GetPrintJobInfoCollection().Count() != 0)
                {
                    // The count comes from a second read of the queue, so it can differ from the
                    // read that passed the nonzero test.
                    count += freshPrintQueue.GetPrintJobInfoCollection().Count();
                    int pass = 0;

                    // A queue whose jobs are still there after MaxPasses passes is left, so that
                    // the queues after it are cleared too, and reported as an error at the end.
                    while (freshPrintQueue.GetPrintJobInfoCollection().Count() > 0)
                    {
                        if (++pass > MaxPasses)
                        {
                            stuck = true;
                            break;
                        }

                        PrintJobInfoCollection printJobInfoCollection = freshPrintQueue.GetPrintJobInfoCollection();

                        foreach (PrintSystemJobInfo printSystemJobInfo in printJobInfoCollection)
                            printSystemJobInfo.Cancel();

                        Thread.Sleep(200);
                    }
                }
            }

            // If any queue was left with jobs, this throws even though other queues may have been
            // cleared, so neither Completed nor JobNotFound is returned.
            if (stuck)
                throw new InvalidOperationException("ジョブを削除できませんでした。");

            if (count == 0)
                return ReturnStatus.JobNotFound;

            return ReturnStatus.Completed;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                DisplayHelp();
                return;
            }

            // The switch may appear in any position, but it is only valid when it is the sole
            // argument; anything else alongside it shows help.
            if (args.Contains("/all") || args.Contains("-all"))
            {
                if (args.Length==1)
                {
                    Console.WriteLine("すべてのプリントスプーラーのジョブを削除しています...");
                    Console.WriteLine();

                    // Because args.Length is 1 here, this loop body runs exactly once, so the
                    // parameterless DeleteAllJob is called a single time.
                    foreach (string arg in args)
                    {
                        try
                        {
                            Printer printer = new Printer();
                            Printer.ReturnStatus status = Printer.ReturnStatus.None;

                            status = printer.DeleteAllJob();

                            // The parameterless overload never returns PrinterNotFound, so only
                            // these two cases produce a message.
                            switch (status)
                            {
                                case Printer.ReturnStatus.Completed:
                                    Console.WriteLine("すべてのプリントスプーラーのジョブを削除しました。");
                                    break;
                                case Printer.ReturnStatus.JobNotFound:
                                    Console.WriteLine("ジョブが存在しませんでした。");
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("エラー: {0}", e.Message.Trim());
                        }
                    }
                }
                else
                    DisplayHelp();
            }
            else
            {
                Console.WriteLine("プリントスプーラーのジョブを削除しています...");
                Console.WriteLine();

                // 引数に指定されたプリンタを処理します。
                foreach (string arg in args)
                {
                    // Each name gets its own try block, so an error on one printer is printed with
                    // that name and the remaining names are still processed.
                    try
                    {
                        Printer printer = new Printer();
                        Printer.ReturnStatus status = Printer.ReturnStatus.None;

                        status = printer.DeleteAllJob(arg);

                        switch (status)
                        {
                            case Printer.ReturnStatus.Completed:
                                Console.WriteLine("{0}: ジョブを削除しました。", arg);
                                break;
                            case Printer.ReturnStatus.PrinterNotFound:
                                Console.WriteLine("{0}: プリンター名が無効です。", arg);
                                break;
                            case Printer.ReturnStatus.JobNotFound:
                                Console.WriteLine("{0}: ジョブが存在しませんでした。", arg);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("{0}: エラー: {1}", arg, e.Message.Trim());
                    }
                }

                Console.WriteLine();
                Console.WriteLine("処理が完了しました。");
            }
        }

        static void DisplayHelp()
        {
            // The assembly title is used as the command name in the usage lines below.
            string applicationName = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))).Title;
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("プリントスプーラーのジョブを削除します。");

            sb.AppendLine("");
            // AppendFormat adds no newline, so the text in the following AppendLine completes the
            // same usage line.
            sb.AppendFormat("{0}", applicationName);
            sb.AppendLine(" /all");
            sb.AppendFormat("{0}", applicationName);
            sb.AppendLine(" [プリンター名] [プリンター名] ...");

            sb.AppendLine("");
            sb.AppendLine("");
            sb.AppendLine("/all    すべてのプリントスプーラーに存在するジョブを削除します。");
            sb.AppendLine("");

            Console.Write(sb.ToString());
        }
    }
}
