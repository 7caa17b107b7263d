/*
 * Analyze reduces one TestRun to a TestResult in a fixed order, because each step reads fields the
 * earlier ones set. It first works out the baseline and sustained speed and the first lasting
 * slowdown. It then picks the CPU temperature zones and gathers GPU figures and kernel limit
 * counts. Last come Cause, Verdict and Score. Analyze also writes back to the run by finalizing
 * its zone kinds. The other helpers map a Verdict to display text, a tone and a lowercase key, and
 * ParseVerdict turns that key back into a Verdict.
 */
using System;
using System.Linq;

using Tone = LanmeLio.Kit.Tone;

namespace LanmeLio.CoolCheck
{
    internal sealed class TestResult
    {
        public TestRun Run;
        public DateTime When;
        public double Seconds;
        public bool SpeedFromCounter;

        public double BaselineRaw, SustainedRaw, DropPct;
        public double? ThrottleAt;                // when the box slipped below speed for good
        public double StartMhz = double.NaN, SustainedMhz = double.NaN;     // only when both samples had the right counters in
        public double StartPerfPct = double.NaN, SustainedPerfPct = double.NaN;
        /// <summary>
        /// Set only when speed comes from the counter. It is true when the sustained percentage is
        /// under StopC (97).
        /// </summary>
        public bool BelowBase;

        /// <summary>
        /// NaN means not measured. These stay NaN unless Temp is Real, and GPU figures stay NaN
        /// when no valid GPU reading exists.
        /// </summary>
        public double IdleTemp = double.NaN, PeakTemp = double.NaN, AvgTemp = double.NaN, TempAtThrottle = double.NaN;
        public double GpuBefore = double.NaN, GpuPeak = double.NaN, GpuFan = double.NaN;

        /// <summary>
        /// Counts of samples, not a timer: each sample whose reading meets the condition adds one.
        /// </summary>
        public int PassiveSeconds, ReasonSeconds, PerfLimitSeconds;
        public double MinPassive = double.NaN, MinPerfLimit = double.NaN;

        public Cause Cause;
        public Verdict Verdict;
        public int Score;

        public TempState Temp;

        /// <summary>
        /// These arrays are read by index together, so Analyze expects Times to be at least as long
        /// as Speed and Temps.
        /// </summary>
        public double[] Times, Speed, Temps;

        public bool HasTemp { get { return Temp == TempState.Real; } }
        public string VerdictText { get { return Analyzer.VerdictText(Verdict, HasTemp); } }
        public Tone Tone { get { return Analyzer.VerdictTone(Verdict); } }
        /// <summary>
        /// Any StoppedBy other than "time" counts as early, including null.
        /// </summary>
        public bool StoppedEarly { get { return Run.StoppedBy != "time"; } }
    }

    /// <summary>
    /// Turns what the sampler and the kernel reported into a plain answer.  Every figure
    /// in here backs a sentence the person can see, so there is no internal scale and no
    /// weighting exposed: a point is a point on the sheet.
    /// </summary>
    internal static class Analyzer
    {
        /// <summary>
        /// Degree thresholds for the heat penalty. StopC is also the percentage line for BelowBase.
        /// </summary>
        public const double HotC = 95, StopC = 97;

        public static string VerdictText(Verdict v, bool hasTemp)
        {
            switch (v)
            {
                // Without a readable temperature, the Cool text makes no claim about heat.
                case Verdict.Cool:       return hasTemp ? "Cool and fast" : "Fast and steady";
                case Verdict.Warm:       return "Warm but OK";
                case Verdict.Throttling: return "Throttling";
                default:                 return "Heavy throttling";
            }
        }

        public static Tone VerdictTone(Verdict v)
        {
            switch (v)
            {
                case Verdict.Cool: return Tone.Good;
                case Verdict.Warm: return Tone.Warn;
                default:           return Tone.Bad;
            }
        }

        public static string VerdictKey(Verdict v) { return v.ToString().ToLowerInvariant(); }

        public static Verdict ParseVerdict(string key)
        {
            // A null key becomes "", and like any unrecognised key it parses as Heavy.
            switch ((key ?? "").ToLowerInvariant())
            {
                case "cool":       return Verdict.Cool;
                case "warm":       return Verdict.Warm;
                case "throttling": return Verdict.Throttling;
                default:           return Verdict.Heavy;
            }
        }

        public static TestResult Analyze(TestRun run)
        {
            var samples = run.Samples;
            var r = new TestResult { Run = run, When = run.StartedAt, Seconds = run.Elapsed, SpeedFromCounter = run.SpeedFromCounter };
            r.Times = run.Times();
            r.Speed = run.SpeedPercent();
            r.BaselineRaw = run.Baseline();

            // The sustained speed is the average over the last stretch of the run.
            double tail = Math.Min(30, Math.Max(5, r.Seconds / 2));
            // The tail is half the run, clamped to 5–30 s. A 120 s run averages samples from 90 s
            // on, and an 8 s run averages the last 5 s. Invalid or zero speeds are dropped; if
            // none remain, sustained equals baseline and the drop is 0.
            var late = samples.Where(x => x.Time >= r.Seconds - tail).Select(run.RawSpeed)
                              .Where(v => Sample.Valid(v) && v > 0).ToList();
            r.SustainedRaw = late.Count > 0 ? late.Average() : r.BaselineRaw;

            // Clamped at 0 so a speed-up is not a loss. For example, baseline 3000 and sustained
            // 2400 give 20.
            r.DropPct = Sample.Valid(r.BaselineRaw) && r.BaselineRaw > 0 && Sample.Valid(r.SustainedRaw)
                      ? Math.Max(0, (1 - r.SustainedRaw / r.BaselineRaw) * 100) : 0;

            // Counter readings are percentages of the base clock. With BaseMhz 2000, a reading of
            // 110 gives 2200 MHz.
            if (r.SpeedFromCounter)
            {
                r.StartPerfPct = r.BaselineRaw;
                r.SustainedPerfPct = r.SustainedRaw;
                if (run.BaseMhz > 0)
                {
                    r.StartMhz = run.BaseMhz * r.BaselineRaw / 100;
                    r.SustainedMhz = run.BaseMhz * r.SustainedRaw / 100;
                }
                r.BelowBase = r.SustainedPerfPct < StopC;
            }

            // The first time the speed gives up for good.
            var speed = r.Speed;
            // The first 6 s are skipped. A point counts only if its 5-sample smoothed speed is
            // under 93 and the mean of all valid speeds from that point on is under 95, so a dip
            // that recovers is passed over.
            for (int i = 0; i < speed.Length; i++)
            {
                if (r.Times[i] < 6) continue;
                double now = Window(speed, i, 2);
                if (!Sample.Valid(now) || now >= 100 - 7) continue;
                double later = speed.Skip(i).Where(Sample.Valid).DefaultIfEmpty(100).Average();
                if (later < 100 - 5) { r.ThrottleAt = r.Times[i]; break; }
            }

            // A run stopped by heat counts every undecided zone as the CPU.
            run.UpdateKinds(final: true);
            // This changes run.Kinds itself, and it runs before CpuZones so the forced zones are
            // included.
            if (run.StoppedBy == "heat")
                for (int z = 0; z < run.Kinds.Length; z++)
                    if (run.Kinds[z] == ZoneKind.Unknown) run.Kinds[z] = ZoneKind.Cpu;

            var cpu = run.CpuZones();
            r.Temps = run.Temperatures(cpu);

            // Real needs at least one CPU zone and one valid reading. Otherwise the state is
            // Absent if the run saw ACPI zones, else Unreadable.
            if (cpu.Count > 0 && r.Temps.Any(Sample.Valid)) r.Temp = TempState.Real;
            else r.Temp = run.AcpiZones > 0 ? TempState.Absent : TempState.Unreadable;

            if (r.Temp == TempState.Real)
            {
                var readings = r.Temps.Where(Sample.Valid).ToList();
                r.PeakTemp = readings.Max();
                // The first 10 s are left out of the average. If nothing valid remains, the
                // average of all readings is used.
                r.AvgTemp = r.Times.Select((time, i) => new { time, v = r.Temps[i] })
                                   .Where(x => x.time >= 10 && Sample.Valid(x.v)).Select(x => x.v)
                                   .DefaultIfEmpty(readings.Average()).Average();

                if (run.Before != null && run.Before.Zones != null)
                {
                    // Idle is the hottest valid pre-run reading among the CPU zones. It stays NaN
                    // if none is valid.
                    double idle = double.NaN;
                    foreach (int z in cpu)
                        if (z < run.Before.Zones.Length && Sample.Valid(run.Before.Zones[z]))
                            if (!Sample.Valid(idle) || run.Before.Zones[z] > idle) idle = run.Before.Zones[z];
                    r.IdleTemp = idle;
                }

                if (r.ThrottleAt != null)
                {
                    // The throttle time was taken from Times, so IndexOf finds it. The window runs
                    // from 3 samples before to 2 after, so index 20 covers 17–22.
                    int cut = Math.Max(0, Array.IndexOf(r.Times, r.ThrottleAt.Value) - 3);
                    r.TempAtThrottle = Enumerable.Range(cut, 6).Where(k => k < r.Temps.Length).Select(k => r.Temps[k])
                                                 .Where(Sample.Valid).DefaultIfEmpty(double.NaN).Max();
                }
            }
            else
            {
                // A NaN array of the same length keeps Temps lined up with Times.
                r.Temps = r.Times.Select(x => double.NaN).ToArray();
            }

            // The GPU is reported on its own.
            var gpu = samples.Select(x => x.GpuC).Where(Sample.Valid).ToList();
            if (gpu.Count > 0)
            {
                r.GpuPeak = gpu.Max();
                // The pre-run GPU reading is used if valid, else the first valid reading of the
                // run.
                r.GpuBefore = run.Before != null && Sample.Valid(run.Before.GpuC) ? run.Before.GpuC : gpu.First();
                r.GpuFan = samples.Select(x => x.GpuFanRpm).Where(Sample.Valid).DefaultIfEmpty(double.NaN).Max();
            }

            // The 99.5 cut-off treats readings at or above it as no limit.
            r.PassiveSeconds   = samples.Count(x => Sample.Valid(x.PassiveLimit) && x.PassiveLimit < 99.5);
            r.ReasonSeconds    = samples.Count(x => x.ThrottleReasons != 0);
            r.PerfLimitSeconds = samples.Count(x => (Sample.Valid(x.PerfLimit) && x.PerfLimit < 99.5) || x.PerfLimitFlags != 0);
            r.MinPassive   = samples.Select(x => x.PassiveLimit).Where(Sample.Valid).DefaultIfEmpty(double.NaN).Min();
            r.MinPerfLimit = samples.Select(x => x.PerfLimit).Where(Sample.Valid).DefaultIfEmpty(double.NaN).Min();

            bool passive = r.PassiveSeconds > 0 || r.ReasonSeconds > 0;
            bool stopped = run.StoppedBy == "heat";
            // These flags feed the Cause ladder below, where the first match wins. Under 5% drop
            // with no passive limit and no heat stop gives None. Passive or a heat stop gives
            // Heat. Next comes Heat when the throttle-time temperature is at least 88, or the peak
            // is at least 92 with no throttle point. Then Battery. PowerLimit follows when the
            // peak is under 88 or the throttle temperature is under 85. Otherwise the cause is
            // Unknown.
            bool battery = run.Power != null && run.Power.OnBattery;

            // Why: the speed says whether it happened, the kernel's counters say whether
            // the machine asked for it, and the temperature says what it asked for.
            if (r.DropPct < 5 && !passive && !stopped) r.Cause = Cause.None;
            else if (passive || stopped)               r.Cause = Cause.Heat;          // written down is as good a reason as there is
            else if (r.HasTemp && Sample.Valid(r.TempAtThrottle) && r.TempAtThrottle >= 88) r.Cause = Cause.Heat;
            else if (r.HasTemp && r.ThrottleAt == null && r.PeakTemp >= 92)           r.Cause = Cause.Heat;
            else if (battery)                          r.Cause = Cause.Battery;
            else if (r.HasTemp && r.PeakTemp < 88)     r.Cause = Cause.PowerLimit;    // the whole thing ran cool
            else if (r.HasTemp && Sample.Valid(r.TempAtThrottle) && r.TempAtThrottle < 85) r.Cause = Cause.PowerLimit;
            else r.Cause = Cause.Unknown;

            // The verdict.  The speed lost is discounted by what stands behind it, and
            // the score is what that leaves -- so the number and the words always agree.
            double lost = r.Cause == Cause.PowerLimit ? r.DropPct * 0.35
                        : r.Cause == Cause.Battery    ? r.DropPct * 0.50
                        : r.DropPct;

            // The penalty steps by peak: ≥97→30, ≥95→22, ≥90→14, ≥85→7, ≥80→3. A heat stop forces
            // at least 30 even without temperatures. Above this, lost keeps 35% of the drop for
            // PowerLimit and 50% for Battery.
            double heat = 0;
            if (r.HasTemp)
                heat = r.PeakTemp >= StopC ? 30 : r.PeakTemp >= HotC ? 22 : r.PeakTemp >= 90 ? 14 : r.PeakTemp >= 85 ? 7 : r.PeakTemp >= 80 ? 3 : 0;
            if (stopped) heat = Math.Max(heat, 30);

            // BelowBase is only set on counter runs, so real is false on any other run.
            bool real = r.Cause == Cause.Heat && r.BelowBase && r.DropPct >= 10;

            if (lost >= 20 || real || (stopped && r.Seconds < 90))            r.Verdict = Verdict.Heavy;
            else if (lost >= 8 || passive || stopped)                         r.Verdict = Verdict.Throttling;
            else if (lost >= 4 || (r.HasTemp && r.PeakTemp >= 85))            r.Verdict = Verdict.Warm;
            else                                                              r.Verdict = Verdict.Cool;

            // The raw figure is clamped into the verdict's band. Lost 5 with a peak of 86 gives
            // 100−7.5−7=85.5, and the verdict is Warm, so the score becomes 84.
            double raw = 100 - lost * 1.5 - heat - (passive ? 6 : 0) - (real ? 6 : 0);
            int lo, hi;
            switch (r.Verdict)
            {
                case Verdict.Cool:       lo = 85; hi = 100; break;
                case Verdict.Warm:       lo = 65; hi = 84;  break;
                case Verdict.Throttling: lo = 40; hi = 64;  break;
                default:                 lo = 5;  hi = 39;  break;
            }
            r.Score = (int)Math.Round(Math.Max(lo, Math.Min(hi, raw)));
            return r;
        }

        /// <summary>
        /// Averages the valid values within half places of center, clipped to the array. It returns
        /// NaN if none is valid.
        /// </summary>
        static double Window(double[] v, int center, int half)
        {
            double sum = 0; int n = 0;
            for (int i = Math.Max(0, center - half); i <= Math.Min(v.Length - 1, center + half); i++)
                if (Sample.Valid(v[i])) { sum += v[i]; n++; }
            return n == 0 ? double.NaN : sum / n;
        }
    }
}
