/*
 * Starts the Windows Forms app. It sends unhandled errors to KitProgram.LogError, reads the
 * command-line switches into the demo page, the test and stop seconds and the capture folder, then
 * runs MainWindow with them until it closes. Dump is used on its own: it turns a finished run's
 * samples into a CSV file placed in the folder that holds the history.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
    internal static class Program
    {
        /// <summary>
        /// --demo [PAGE] (0 results, 1 running, 2 ready), --test SECONDS (an automatic test),
        /// --stop SECONDS (its automatic stop), --capture FOLDER (the finished page as a PNG).
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Exceptions on the UI thread and on other threads both end in LogError.
            // ExceptionObject need not be an Exception, so a generic one is logged when the cast
            // gives null.
            Application.ThreadException += (s, e) => KitProgram.LogError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => KitProgram.LogError(e.ExceptionObject as Exception ?? new Exception("Unhandled error"));

            bool demo = false;
            int page = 0, test = 0, stop = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // The following argument is checked for every switch. int.TryParse fails on null,
                // so a switch given last keeps its default.
                string next = i + 1 < args.Length ? args[i + 1] : null;
                int n;
                bool number = int.TryParse(next, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                // Matching ignores case, and any argument not listed here is skipped.
                switch (args[i].ToLowerInvariant())
                {
                    case "--demo":
                        demo = true;
                        // The next argument is consumed only when it is a number, so "--demo
                        // --capture x" keeps page 0 and still reads --capture.
                        if (number) { page = n; i++; }
                        break;
                    case "--test":
                        if (number) { test = n; i++; }
                        break;
                    case "--stop":
                        if (number) { stop = n; i++; }
                        break;
                    case "--capture":
                        if (next != null) { KitProgram.CaptureDir = Path.GetFullPath(next); i++; }
                        break;
                }
            }

            // Both calls must come before the first window is created, which is why they sit
            // between the parsing and Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow(demo, page, test, stop));
        }

        /// <summary>Writes the run's samples as CSV to last-run.csv beside history.json.</summary>
        public static void Dump(TestRun run)
        {
            try
            {
                // The zone column count is the longest Zones array over all samples.
                // DefaultIfEmpty stops Max from throwing on a run with no samples, which then gets
                // no zone columns.
                int zones = run.Samples.Select(s => s.Zones != null ? s.Zones.Length : 0).DefaultIfEmpty(0).Max();
                StringBuilder sb = new StringBuilder("Time,PerfPct,FreqMhz,LoadPct,TempC,PassiveLimit,PerfLimit,WorkRate,GpuC,GpuFanRpm,ThrottleReasons,PerfLimitFlags");
                for (int z = 0; z < zones; z++) sb.Append(",Zone").Append(z);
                sb.AppendLine();
                foreach (Sample s in run.Samples)
                {
                    double[] values = { s.Time, s.PerfPct, s.FreqMhz, s.LoadPct, s.TempC, s.PassiveLimit, s.PerfLimit, s.WorkRate, s.GpuC, s.GpuFanRpm };
                    sb.Append(string.Join(",", values.Select(Cell)));
                    sb.Append(',').Append(s.ThrottleReasons).Append(',').Append(s.PerfLimitFlags);
                    for (int z = 0; z < zones; z++)
                        sb.Append(',').Append(s.Zones != null && z < s.Zones.Length ? Cell(s.Zones[z]) : "");
                    sb.AppendLine();
                }
                string dir = Path.GetDirectoryName(HistoryStore.FilePath);
                Directory.CreateDirectory(dir);
                // UTF8Encoding(false) writes no byte order mark, so the file starts with the bare
                // header word Time.
                File.WriteAllText(Path.Combine(dir, "last-run.csv"), sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { KitProgram.LogError(ex); }
        }

        /// <summary>
        /// The round-trip format keeps every digit, and the invariant culture always writes a dot,
        /// so a comma never appears inside a number. Values that Sample.Valid rejects become empty
        /// cells.
        /// </summary>
        private static string Cell(double v) { return Sample.Valid(v) ? v.ToString("R", CultureInfo.InvariantCulture) : ""; }
    }
}
