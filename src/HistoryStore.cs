/*
 * Keeps a short history of finished test runs between launches. HistoryEntry copies the fields
 * worth keeping from a TestResult and converts them to and from JSON. Times are written in UTC and
 * turned back into local time on load, and unknown numbers are written as null and read back as
 * NaN. HistoryStore reads and writes one JSON file in the user's local application data. Load
 * drops entries that fail validation, and both Load and Save sort newest first and keep at most
 * Keep entries.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
    /// <summary>
    /// One finished run, as kept between launches. Deliberately small: the chart
    /// is a sparkline, so a few hundred bytes per run is plenty.
    /// </summary>
    sealed class HistoryEntry
    {
        public DateTime When;            // local time at the end of the run
        /// <summary>
        /// Rounded from the run length in From. FromJson drops any entry with zero or fewer
        /// seconds.
        /// </summary>
        public int Seconds;
        public int Score;                // 0..100
        public Verdict Verdict;
        public bool HasTemp;             // a temperature verdict, even UnderLoad
        /// <summary>
        /// Rounded to one decimal place in From.
        /// </summary>
        public double Drop;              // clock drop, %
        public double PeakTemp = double.NaN;
        public double AvgTemp = double.NaN;
        public double StartMhz = double.NaN;
        public double SustainedMhz = double.NaN;
        public bool OnBattery;
        public string Plan;
        public string StoppedBy;

        /// <summary>
        /// OnBattery is false when the run has no power info, and Plan is null when it has no plan.
        /// </summary>
        public static HistoryEntry From(TestResult r)
        {
            return new HistoryEntry
            {
                When = r.When,
                Seconds = (int)Math.Round(r.Seconds),
                Score = r.Score,
                Verdict = r.Verdict,
                HasTemp = r.HasTemp,
                Drop = Math.Round(r.DropPct, 1),
                PeakTemp = r.PeakTemp,
                AvgTemp = r.AvgTemp,
                StartMhz = r.StartMhz,
                SustainedMhz = r.SustainedMhz,
                OnBattery = r.Run.Power != null && r.Run.Power.OnBattery,
                Plan = r.Run.Plan != null ? r.Run.Plan.Name : null,
                StoppedBy = r.Run.StoppedBy
            };
        }

        public string VerdictText { get { return Analyzer.VerdictText(Verdict, HasTemp); } }

        public JsonObject ToJson()
        {
            return new JsonObject
            {
                { "when", When.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
                { "seconds", Seconds },
                { "score", Score },
                { "verdict", Analyzer.VerdictKey(Verdict) },
                { "hasTemp", HasTemp },
                { "drop", Drop },
                // NaN is not representable in JSON, so an unknown value is
                // written as null rather than a sentinel number.
                { "peakTemp", Num(PeakTemp, 1) },
                { "avgTemp", Num(AvgTemp, 1) },
                { "startMhz", Num(StartMhz, 0) },
                { "sustainedMhz", Num(SustainedMhz, 0) },
                { "onBattery", OnBattery },
                { "plan", Plan },
                { "stoppedBy", StoppedBy }
            };
        }

        /// <summary>
        /// With one decimal place, 71.26 becomes 71.3; NaN, or any other value Sample.Valid
        /// rejects, becomes null.
        /// </summary>
        private static object Num(double v, int decimals)
        {
            return Sample.Valid(v) ? (object)Math.Round(v, decimals) : null;
        }

        public static HistoryEntry FromJson(object o)
        {
            string when = Json.Str(o, "when");
            DateTime w;
            // A missing or unparseable time drops the whole entry. The styles keep the parsed
            // value in UTC even when the text has no zone marker.
            if (when == null || !DateTime.TryParse(when, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out w)) return null;

            HistoryEntry h = new HistoryEntry
            {
                When = DateTime.SpecifyKind(w, DateTimeKind.Utc).ToLocalTime(),
                Seconds = (int)(Json.Num(o, "seconds") ?? 0),
                Score = (int)(Json.Num(o, "score") ?? 0),
                Verdict = Analyzer.ParseVerdict(Json.Str(o, "verdict")),
                HasTemp = Json.Bool(o, "hasTemp"),
                Drop = Json.Num(o, "drop") ?? 0,
                PeakTemp = Json.Num(o, "peakTemp") ?? double.NaN,
                AvgTemp = Json.Num(o, "avgTemp") ?? double.NaN,
                StartMhz = Json.Num(o, "startMhz") ?? double.NaN,
                SustainedMhz = Json.Num(o, "sustainedMhz") ?? double.NaN,
                OnBattery = Json.Bool(o, "onBattery"),
                Plan = Json.Str(o, "plan"),
                StoppedBy = Json.Str(o, "stoppedBy")
            };
            // Only seconds and score are range-checked; the other fields are accepted as parsed.
            return h.Seconds > 0 && h.Score >= 0 && h.Score <= 100 ? h : null;
        }
    }

    /// <summary>
    /// Persists recent runs under the user's local application data. Bounded, and
    /// validated on load: the file is in a user-writable folder, so it is read as hostile.
    /// </summary>
    static class HistoryStore
    {
        /// <summary>
        /// Applied on both load and save, so the file and the returned list never hold more than 20
        /// runs.
        /// </summary>
        private const int Keep = 20;

        public static string FilePath
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(dir, "LanmeLio", "CoolCheck", "history.json");
            }
        }

        /// <summary>Newest first, never more than Keep, never an exception.</summary>
        public static List<HistoryEntry> Load()
        {
            List<HistoryEntry> list = new List<HistoryEntry>();
            try
            {
                string p = FilePath;
                if (!File.Exists(p)) return list;

                // If reading or parsing throws, the error is logged and the list is empty. If an
                // entry throws partway through, the entries read before it are kept.
                object doc = Json.Parse(File.ReadAllText(p, Encoding.UTF8));
                foreach (object runObj in Json.Arr(doc, "runs"))
                {
                    HistoryEntry e = HistoryEntry.FromJson(runObj);
                    if (e != null) list.Add(e);
                }
            }
            catch (Exception ex) { KitProgram.LogError(ex); }

            // Sorting after the loop means the order in the file does not matter.
            return list.OrderByDescending(h => h.When).Take(Keep).ToList();
        }

        public static bool Save(List<HistoryEntry> list)
        {
            try
            {
                string p = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(p));

                JsonObject doc = new JsonObject();
                doc.Add("app", AppInfo.ProductName);
                doc.Add("version", 1);
                // The caller's list is not changed; only a sorted, trimmed copy is written.
                doc.Add("runs", list.OrderByDescending(h => h.When).Take(Keep).Select(h => h.ToJson()).ToList());

                // Writing to a temporary file and then swapping it in keeps the previous history
                // intact if the write fails partway.
                string tmp = p + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, Json.Serialize(doc, true), new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temporary
                // file into place instead.
                if (File.Exists(p)) File.Replace(tmp, p, null);
                else File.Move(tmp, p);
                return true;
            }
            catch (Exception ex)
            {
                KitProgram.LogError(ex);
                // Failure is reported through the return value and the log, never as an exception
                // to the caller.
                return false;
            }
        }
    }
}
