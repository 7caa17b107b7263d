/*
 * Collects the samples of one processor load test and turns the same data into a verdict screen.
 * TestRun holds the settings and time-ordered samples, picks one speed source for the whole run
 * (processor counters or work per second), and builds a starting baseline, a percentage-of-start
 * speed curve and per-zone temperature series from it. Advice reads a finished TestResult that
 * wraps such a run, together with optional machine and screen data. From these it produces three
 * lists for display: findings cards, recommendation cards with link actions, and plain key/value
 * details. Link actions are built through the supplied open delegate while the lists are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
    /// <summary>One load test: its settings and the samples it collected.</summary>
    internal sealed class TestRun
    {
        /// <summary>
        /// Elapsed reads the Time of the last entry, so samples are expected to be appended in time
        /// order.
        /// </summary>
        public readonly List<Sample> Samples = new List<Sample>();
        public int PlannedSeconds;
        public double StartClock;
        public DateTime StartedAt;
        public Sample Before;
        public bool HasPerf;
        public int ZoneCount;
        public int AcpiZones;
        public string TempSource;            // what the "Temp" column is made of
        public bool HasGpu;
        public double BaseMhz;
        public int Threads;
        public string LoadKind;
        public PowerInfo Power;              // power source and battery state before the test
        public PowerPlan Plan;
        public bool IsLaptop;
        public bool Demo;
        /// <summary>
        /// Findings and Details compare against these exact strings; "time" adds no extra card or
        /// duration note.
        /// </summary>
        public string StoppedBy = "time";    // time | user | heat | battery
        /// <summary>
        /// Starts empty, so CpuZones and UnknownZones return empty lists until the array holds one
        /// kind per temperature zone; their results are indices into it.
        /// </summary>
        public ZoneKind[] Kinds = new ZoneKind[0];

        /// <summary>Time spent measuring.</summary>
        public double Elapsed { get { return Samples.Count == 0 ? 0 : Samples[Samples.Count - 1].Time; } }

        /// <summary>True when the speed column really comes out of the processor counters.
        /// At least 80% of the samples need a valid counter value above 1.</summary>
        public bool SpeedFromCounter
        {
            get
            {
                // Without processor counters, or with no samples, speed falls back to work per
                // second.
                if (!HasPerf || Samples.Count == 0) return false;
                int good = 0;
                foreach (Sample s in Samples)
                    if (Sample.Valid(s.PerfPct) && s.PerfPct > 1) good++;
                // The threshold is a double product, so 20 samples need 16 good values and 7
                // samples need 6 (5.6 rounded up by the comparison).
                return good >= Samples.Count * 0.8;
            }
        }

        /// <summary>
        /// Uses the same source as Baseline and SpeedPercent, so raw values and percentages stay
        /// comparable.
        /// </summary>
        public double RawSpeed(Sample s) { return SpeedFromCounter ? s.PerfPct : s.WorkRate; }

        /// <summary>Speed at the start of the test (seconds 2 to 15.5).</summary>
        public double Baseline()
        {
            // Read once because the property scans every sample; all baseline values then come
            // from a single source.
            bool counter = SpeedFromCounter;
            var vals = new List<double>();
            foreach (Sample s in Samples)
            {
                // The first two seconds are left out of the window.
                if (!(s.Time >= 2 && s.Time <= 15.5)) continue;
                double v = counter ? s.PerfPct : s.WorkRate;
                if (Sample.Valid(v) && v > 0) vals.Add(v);
            }
            // A short run or mostly invalid values in the window falls back to the first 16
            // samples, regardless of their time.
            if (vals.Count < 3)
            {
                vals.Clear();
                for (int i = 0; i < Samples.Count && i < 16; i++)
                {
                    Sample s = Samples[i];
                    double v = counter ? s.PerfPct : s.WorkRate;
                    if (Sample.Valid(v) && v > 0) vals.Add(v);
                }
            }
            // With no usable value the baseline is NaN, and SpeedPercent then marks every sample
            // NaN.
            if (vals.Count == 0) return double.NaN;
            vals.Sort();
            // Example: 12 values sorted ascending skip the lowest 2 and average the top 10. With 4
            // values nothing is skipped.
            int skip = vals.Count >= 5 ? vals.Count / 5 : 0; // drop the lowest fifth
            double sum = 0;
            for (int i = skip; i < vals.Count; i++) sum += vals[i];
            return sum / (vals.Count - skip);
        }

        /// <summary>Every sample as a percentage of the starting speed. This is the curve the drop looks at.</summary>
        public double[] SpeedPercent()
        {
            // Example: a baseline of 80 and a sample value of 60 give 75; invalid or non-positive
            // values give NaN so gaps stay visible.
            double baseline = Baseline();
            bool counter = SpeedFromCounter;
            return Samples.Select(s =>
            {
                double v = counter ? s.PerfPct : s.WorkRate;
                return Sample.Valid(baseline) && baseline > 0 && Sample.Valid(v) && v > 0
                    ? v / baseline * 100d : double.NaN;
            }).ToArray();
        }

        /// <summary>
        /// Parallel to SpeedPercent and Temperatures: index i of each array belongs to the same
        /// sample.
        /// </summary>
        public double[] Times()
        {
            return Samples.Select(s => s.Time).ToArray();
        }

        /// <summary>Re-classifies the temperature zones.</summary>
        public bool UpdateKinds(bool final)
        {
            // Passes the current zone kinds, all samples and the elapsed time to
            // ZoneCheck.UnderLoad, and returns whatever it reports; final is passed through
            // unchanged.
            return ZoneCheck.UnderLoad(Kinds, Samples, Elapsed, final);
        }

        /// <summary>
        /// Indices of zones currently classed as CPU, suitable for Temperatures.
        /// </summary>
        public List<int> CpuZones()
        {
            var z = new List<int>();
            for (int i = 0; i < Kinds.Length; i++) if (Kinds[i] == ZoneKind.Cpu) z.Add(i);
            return z;
        }

        /// <summary>Zones whose kind is unknown.</summary>
        public List<int> UnknownZones()
        {
            var z = new List<int>();
            for (int i = 0; i < Kinds.Length; i++) if (Kinds[i] == ZoneKind.Unknown) z.Add(i);
            return z;
        }

        /// <summary>Hottest temperature among the given zones, per sample.</summary>
        public double[] Temperatures(List<int> zones)
        {
            // One value per sample, taken by ZoneCheck.Max over just the listed zone indices.
            return Samples.Select(s => ZoneCheck.Max(s, zones)).ToArray();
        }
    }

    /// <summary>
    /// What the finished test means for this machine: a score, the cause, the evidence behind it
    /// and the usual fixes. All of it works from measurements, so a PC whose Windows reports no
    /// temperature at all still gets meaningful numbers and advice.
    /// </summary>
    internal sealed class Advice
    {
        private readonly TestResult r;
        private readonly MachineInfo m;
        private readonly double? inches;
        /// <summary>
        /// Maps a link string to a click Action; it is called for each link card while the
        /// recommendation lists are built, not when the button is pressed.
        /// </summary>
        private readonly Func<string, Action> open;
        /// <summary>
        /// May be null; PlanAdvice then leaves the plan card without an "Open power options"
        /// button.
        /// </summary>
        private readonly Action powerOptions;

        /// <summary>
        /// Only stores its arguments; machine and screenInches may be missing, and each use checks
        /// for that.
        /// </summary>
        public Advice(TestResult result, MachineInfo machine, double? screenInches, Func<string, Action> openUrl, Action openPowerOptions)
        {
            r = result; m = machine; inches = screenInches; open = openUrl; powerOptions = openPowerOptions;
        }

        private bool Laptop { get { return r.Run.IsLaptop; } }
        private string Device { get { return Laptop ? "laptop" : "PC"; } }

        /// <summary>
        /// The default branch covers Verdict.Heavy and any verdict not listed.
        /// </summary>
        public string ScoreCaption()
        {
            switch (r.Verdict)
            {
                case Verdict.Cool: return r.HasTemp ? "Stays cool and keeps its full speed under load." : "Keeps its full speed under load.";
                // A warm result caused by the power limit is presented as normal turbo behaviour,
                // not as heat.
                case Verdict.Warm: return r.Cause == Cause.PowerLimit ? "Normal turbo behaviour, temperatures fine." : "Runs warm but keeps most of its speed.";
                case Verdict.Throttling: return "Slows itself down to stay cool. Cleaning usually helps.";
                default: return "Clean or service the cooling — it loses a lot of speed.";
            }
        }

        /// <summary>
        /// Builds the cards in a fixed order: speed, CPU temperature, GPU warm-up, cause, Windows
        /// limits, early stop, then comparison with the previous test when one is given.
        /// </summary>
        public List<Item> Findings(HistoryEntry previous)
        {
            var items = new List<Item>();
            double len = r.Seconds;
            // A null fromHz switches the speed wording to work done per second.
            string fromHz = Sample.Valid(r.StartMhz) ? Fx.GhzUnit(r.StartMhz) : null;
            string toHz = Sample.Valid(r.SustainedMhz) ? Fx.GhzUnit(r.SustainedMhz) : null;
            // Runs of 60 seconds or more name the last 30 seconds as the sustained window.
            string where = len >= 60 ? "in the last 30 seconds" : "at the end";

            // A drop under 5% counts as kept speed; below 0.5% the value reads "0%", otherwise a
            // minus sign plus the formatted drop.
            if (r.DropPct < 5)
            {
                string body = fromHz != null
                    ? "Started at " + fromHz + " and still ran at " + toHz + " " + where + "."
                    : "The work done per second stayed level for the whole test.";
                items.Add(new Item(Tone.Good, "Kept its speed under full load", body) { Value = r.DropPct < 0.5 ? "0%" : "−" + Fx.Pct(r.DropPct) });
            }
            else
            {
                string body = fromHz != null
                    ? "Started at " + fromHz + ", then held only " + toHz + " " + where + "."
                    : "The work done per second fell by " + Fx.Pct(r.DropPct) + " from the start to the end of the test.";
                if (r.ThrottleAt.HasValue) body += " The slowdown began " + Fx.Span(r.ThrottleAt.Value) + " into the test.";
                if (r.BelowBase && Sample.Valid(r.SustainedMhz)) body += " That is below the processor's rated base clock (" + Fx.BaseGhz(r.Run.BaseMhz) + ").";
                // Tone choice: a power-limit cause gives Info, a Heavy verdict Bad, anything else
                // Warn.
                items.Add(new Item(r.Cause == Cause.PowerLimit ? Tone.Info : (r.Verdict == Verdict.Heavy ? Tone.Bad : Tone.Warn),
                    "Slowed down by " + Fx.Pct(r.DropPct) + " under load", body) { Value = "−" + Fx.Pct(r.DropPct) });
            }

            if (r.Temp == TempState.Real)
            {
                // Three bands: Analyzer.HotC and above is Bad, 85 up to HotC is Warn, below 85 is
                // Good. A peak of 88 °C is Warn whenever HotC is above 88.
                Tone tone = r.PeakTemp >= Analyzer.HotC ? Tone.Bad : (r.PeakTemp >= 85 ? Tone.Warn : Tone.Good);
                string body = r.PeakTemp >= Analyzer.HotC
                    ? "That's the limit where processors protect themselves by slowing down (about 95–100 °C)."
                    : (r.PeakTemp >= 85 ? "Hot, but within what processors are built for. Less heat means less fan noise and a longer life." : "Comfortable for a processor under full load.");
                if (Sample.Valid(r.IdleTemp)) body += " Before the test it was " + Fx.DegUnit(r.IdleTemp) + ".";
                items.Add(new Item(tone, "CPU peak " + Fx.DegUnit(r.PeakTemp) + ", average " + Fx.DegUnit(r.AvgTemp), body) { Value = Fx.DegUnit(r.PeakTemp) });
            }
            else
            {
                // TempState.Absent means an ACPI sensor existed but was rejected; any other
                // non-Real state means Windows reported nothing.
                items.Add(new Item(Tone.Neutral, "CPU temperature not available",
                    (r.Temp == TempState.Absent
                        ? "Windows only offers a board sensor (ACPI) here, and it didn't follow the processor load, so it isn't used. "
                        : "Windows does not report it on this PC. ")
                    + "The verdict is based on the measured speed, which shows throttling just as well. Tip: run LibreHardwareMonitor or HWiNFO in the background to see CPU temperatures here.") { Glyph = "\uE9CA" });
            }

            // Laptops only, and only when the GPU rose at least 8 °C. Example: 45 → 55 °C is a
            // rise of 10 and adds the card.
            if (Laptop && Sample.Valid(r.GpuPeak) && Sample.Valid(r.GpuBefore) && r.GpuPeak - r.GpuBefore >= 8)
            {
                items.Add(new Item(Tone.Info, "The graphics chip warmed up too",
                    "GPU " + Fx.DegUnit(r.GpuBefore) + " → " + Fx.DegUnit(r.GpuPeak) + " although only the processor was loaded: in most laptops both share one heatsink and fan, so cleaning helps games as well.") { Glyph = "\uE7F4", Value = "+" + Fx.Deg(r.GpuPeak - r.GpuBefore) + " °C" });
            }

            // A Cause value not listed here adds no cause card.
            switch (r.Cause)
            {
                case Cause.Heat:
                    // A test stopped for heat gets the stop wording; otherwise the passive-cooling
                    // clause appears only when PassiveSeconds is positive.
                    string h = r.Run.StoppedBy == "heat"
                        ? "The processor reached " + Fx.DegUnit(Analyzer.StopC) + ", so we stopped the test to protect it. The cooling can't remove the heat fast enough."
                        : "The slowdown came with high temperatures" + (r.PassiveSeconds > 0 ? " and Windows asked the processor to cool off" : "") + ". That is thermal throttling: the cooling can't keep up, so the processor slows itself down.";
                    items.Add(new Item(Tone.Bad, "Cause: heat (thermal throttling)", h));
                    break;
                case Cause.PowerLimit:
                    items.Add(new Item(Tone.Info, "Cause: power limit, not heat", "Temperatures were moderate when the speed dropped. Makers allow a short turbo boost and then cap the power — normal behaviour, not a cooling problem.") { Glyph = "\uE945" });
                    break;
                case Cause.Battery:
                    items.Add(new Item(Tone.Warn, "Cause: running on battery", "Windows and the maker limit the speed on battery. Plug in the charger and test again for the real picture."));
                    break;
                case Cause.Unknown:
                    items.Add(new Item(Tone.Warn, "Cause: heat or power limit", "Without temperature readings we can't tell heat from the maker's power limit. If the " + Device + " gets hot and the fans roar while it slows down, heat is the likely cause."));
                    break;
            }

            // Only one of these three limit cards can appear. Passive or reason seconds take
            // precedence. A perf-limit card needs at least 5 seconds and a 5% drop. The "no
            // limits" card needs zero perf-limit seconds. 1 to 4 perf-limit seconds without
            // passive time add nothing.
            if (r.PassiveSeconds > 0 || r.ReasonSeconds > 0)
            {
                // The longer of the two counts is shown as the duration.
                int n = Math.Max(r.PassiveSeconds, r.ReasonSeconds);
                string body = "The ACPI thermal zone asked Windows to slow the processor down (passive cooling)";
                // Only a minimum below 99.5% is quoted as a percentage.
                if (Sample.Valid(r.MinPassive) && r.MinPassive < 99.5) body += ", down to " + Fx.Pct(r.MinPassive) + " of full speed";
                items.Add(new Item(Tone.Warn, "Windows slowed the processor to cool it", body + ".") { Value = Fx.Span(n) });
            }
            else if (r.PerfLimitSeconds >= 5 && r.DropPct >= 5)
            {
                string body = "Windows reported a firmware performance limit";
                if (Sample.Valid(r.MinPerfLimit) && r.MinPerfLimit < 99.5) body += " (as low as " + Fx.Pct(r.MinPerfLimit) + " of full performance)";
                items.Add(new Item(Tone.Info, "Processor performance was capped", body + " — heat or a power limit.") { Value = Fx.Span(r.PerfLimitSeconds) });
            }
            else if (r.PerfLimitSeconds == 0)
            {
                // The all-clear is given only when at least one sample carried a valid limit
                // reading, so machines that never report limits get no card.
                bool known = r.Run.Samples.Any(x => Sample.Valid(x.PassiveLimit) || Sample.Valid(x.PerfLimit));
                if (known) items.Add(new Item(Tone.Good, "No thermal or power limits reported", "Windows didn't report any thermal or power limit on the processor during the test."));
            }

            // "time" and "heat" add nothing here; a heat stop is described in the Cause.Heat card
            // instead.
            if (r.Run.StoppedBy == "user")
                items.Add(new Item(Tone.Neutral, "Stopped after " + Fx.Span(len), "Results are based on the part that ran. A full test gives a more reliable picture."));
            else if (r.Run.StoppedBy == "battery")
                items.Add(new Item(Tone.Warn, "Stopped: battery below 20%", "Plug in the charger and run the test again."));

            if (previous != null)
            {
                // Score changes within ±5 count as the same. Example: 72 → 80 is +8 and "Better";
                // 72 → 76 is "About the same".
                int diff = r.Score - previous.Score;
                string when = Fx.Ago(previous.When, DateTime.Now);
                string body = "Previous test (" + when + "): " + previous.VerdictText.ToLowerInvariant() + ", " + Fx.Drop(previous.Drop) + (Sample.Valid(previous.PeakTemp) ? ", peak " + Fx.DegUnit(previous.PeakTemp) : "") + ".";
                // A length difference over 20 seconds adds a caution to the comparison.
                if (Math.Abs(previous.Seconds - r.Seconds) > 20) body += " It was a " + Fx.Minutes(previous.Seconds) + " test, so compare with care.";
                if (diff >= 6) items.Add(new Item(Tone.Good, "Better than your last test", body) { Value = previous.Score + " → " + r.Score });
                else if (diff <= -6) items.Add(new Item(Tone.Bad, "Worse than your last test", body + (Laptop ? " Dust building up in the fan is the usual reason." : "")) { Value = previous.Score + " → " + r.Score });
                else items.Add(new Item(Tone.Neutral, "About the same as your last test", body) { Value = previous.Score + " → " + r.Score, Glyph = "\uE9D2" });
            }
            return items;
        }

        /// <summary>
        /// The laptop flag comes from the run, not from MachineInfo.
        /// </summary>
        public List<Item> Recommendations()
        {
            return Laptop ? LaptopAdvice() : DesktopAdvice();
        }

        /// <summary>
        /// A problem is a Throttling or Heavy verdict; HeatProblem narrows that to heat or unknown
        /// causes, since power limits and battery are not cooling faults.
        /// </summary>
        private bool Problem { get { return r.Verdict == Verdict.Throttling || r.Verdict == Verdict.Heavy; } }
        private bool HeatProblem { get { return Problem && (r.Cause == Cause.Heat || r.Cause == Cause.Unknown); } }

        private List<Item> LaptopAdvice()
        {
            var items = new List<Item>();
            // Heavy → Bad, Throttling → Warn, otherwise Info; used for the lead cards when heat is
            // the problem.
            Tone accent = r.Verdict == Verdict.Heavy ? Tone.Bad : (Problem ? Tone.Warn : Tone.Info);

            // Problem-toned cards carry no custom glyph; informational ones get an icon.
            items.Add(new Item(HeatProblem ? accent : Tone.Info, HeatProblem ? "Clean the vents and fans" : "Clean the vents once a year",
                "Dust is the most common reason laptops overheat. With the laptop off and unplugged, blow compressed air through the vents in short bursts; hold the fan still so it doesn't over-spin.")
            { Glyph = HeatProblem ? null : "\uE9CA" }.WithAction("Read the guide", "\uE8E5", open(SiteLinks.Go("guide", SiteLinks.P("topic", "laptop-overheating")))));

            // Built before the ordering step below, which decides where paste, fan and pad land.
            Item paste = new Item(HeatProblem ? accent : Tone.Info, "Fresh thermal paste",
                "After 2–3 years the paste between the processor and the heatsink dries out. Replacing it often lowers temperatures under load noticeably (or have a repair shop do it).")
            { Glyph = HeatProblem ? null : "\uE950" }.WithAction("See thermal paste", "\uE7BF", open(SiteLinks.Go("thermal-paste", null)));

            // Without a screen size the pad link carries no parameters and the text ends with a
            // plain full stop.
            Dictionary<string, string> p = inches.HasValue
                ? SiteLinks.P("inches", Screens.Inches(inches.Value)) : null;
            Item pad = new Item(Problem ? Tone.Warn : Tone.Info, "Use a cooling pad",
                "A pad lifts the back of the laptop and pushes extra air into the intake. It's the easiest fix for gaming and long video exports"
                + (inches.HasValue ? " — pick one for a " + Screens.Inches(inches.Value) + "-inch laptop." : "."))
            { Glyph = Problem ? null : "\uE9CA" }.WithAction("Find a cooling pad", "\uE7BF", open(SiteLinks.Go("cooling-pad", p)));

            Item fan = null;
            // The fan card needs a non-empty friendly model name; a null MachineInfo is tolerated
            // here, which also guarantees ModelName has a machine to read.
            if (!string.IsNullOrEmpty(m == null ? null : m.FriendlyModel))
                fan = new Item(HeatProblem ? Tone.Warn : Tone.Info, "Replacement fan for the " + ModelName(),
                    "If the fan rattles, grinds or doesn't speed up during the test, cleaning won't fix it — a new fan will.")
                { Glyph = HeatProblem ? null : "\uE9CA" }.WithAction("Find a fan for this model", "\uE7BF", open(SiteLinks.Go("fan", SiteLinks.Machine(m))));

            // For a heat problem the repair steps (paste, fan) come before the pad; otherwise the
            // pad leads.
            if (HeatProblem)
            {
                items.Add(paste);
                if (fan != null) items.Add(fan);
                items.Add(pad);
            }
            else
            {
                items.Add(pad);
                items.Add(paste);
                if (fan != null) items.Add(fan);
            }

            items.Add(new Item(Problem ? Tone.Warn : Tone.Info, "Keep it on a hard, flat surface",
                "Beds, sofas and laps block the air intake underneath. A desk, a tray or a laptop stand keeps the vents free.")
            { Glyph = "\uE946" });

            // The power-plan card, when there is one, always comes last.
            Item plan = PlanAdvice();
            if (plan != null) items.Add(plan);
            return items;
        }

        private List<Item> DesktopAdvice()
        {
            var items = new List<Item>();
            // Same tone rules as the laptop list, but the desktop list has no fan or pad card and
            // a fixed order.
            Tone accent = r.Verdict == Verdict.Heavy ? Tone.Bad : (Problem ? Tone.Warn : Tone.Info);

            items.Add(new Item(HeatProblem ? accent : Tone.Info, HeatProblem ? "Clean the dust filters and heatsink" : "Dust the case twice a year",
                "Dust in the front filters and between the cooler fins is the most common cause of overheating. Power off, then use compressed air.")
            { Glyph = HeatProblem ? null : "\uE9CA" }.WithAction("Read the guide", "\uE8E5", open(SiteLinks.Go("guide", SiteLinks.P("topic", "pc-overheating")))));

            items.Add(new Item(HeatProblem ? Tone.Warn : Tone.Info, "Check the processor cooler",
                "Make sure the cooler fan spins up during the test, the cooler sits firmly on the processor, and the fan curve in the BIOS isn't set to silent.")
            { Glyph = HeatProblem ? null : "\uE950" });

            items.Add(new Item(HeatProblem ? Tone.Warn : Tone.Info, "Fresh thermal paste",
                "Old paste between the processor and the cooler dries out after a few years. New paste often lowers load temperatures noticeably.")
            { Glyph = HeatProblem ? null : "\uE950" }.WithAction("See thermal paste", "\uE7BF", open(SiteLinks.Go("thermal-paste", null))));

            items.Add(new Item(Tone.Info, "Give the case room to breathe",
                "Cool air in at the front, warm air out at the back and top. Keep the case a hand's width from walls and out of closed cabinets.") { Glyph = "\uE946" });

            Item plan = PlanAdvice();
            if (plan != null) items.Add(plan);
            return items;
        }

        /// <summary>
        /// The first matching case wins: battery, no or unknown plan (null), Power saver, laptop
        /// with a heat problem, high or ultimate plans, then everything else as Good.
        /// </summary>
        private Item PlanAdvice()
        {
            PowerPlan plan = r.Run.Plan;
            string name = plan != null && !string.IsNullOrEmpty(plan.Name) ? plan.Name : null;
            // Battery use overrides any plan advice and returns before plan data is examined.
            if (r.Run.Power != null && r.Run.Power.OnBattery)
                return new Item(Tone.Warn, "Test again plugged in", "This test ran on battery, where Windows and the maker hold the speed back. Plug in the charger for a fair result.") { Glyph = "\uE83E" };
            if (plan == null || plan.Kind == PlanKind.Unknown) return null;

            Item it;
            if (plan.Kind == PlanKind.PowerSaver)
                it = new Item(Tone.Warn, "Power plan: Power saver", "Power saver caps the processor speed, which looks like throttling. Switch to Balanced and test again.");
            else if (Laptop && HeatProblem)
                it = new Item(Tone.Info, "Quick fix until it's cleaned: turn off turbo boost", "In Power Options → " + (name ?? "your plan") + " → Change advanced power settings → Processor power management, set \"Maximum processor state\" (plugged in) to 99%. Peak speed drops a little, but the laptop runs much cooler and steadier.");
            else if (plan.Kind == PlanKind.HighPerformance || plan.Kind == PlanKind.Ultimate)
                it = new Item(Tone.Info, "Power plan: " + (name ?? (plan.Kind == PlanKind.Ultimate ? "Ultimate Performance" : "High performance")), "This plan keeps the processor at high clocks even for light work, which adds heat. Balanced is just as fast under load and runs cooler.");
            else
                it = new Item(Tone.Good, "Power plan: " + (name ?? "Balanced"), plan.Kind == PlanKind.Balanced ? "Balanced is the right plan for most people: full speed when needed, cool when idle." : "A maker's own plan. If you see throttling, compare with Windows' Balanced plan.");
            // Good cards show no glyph; every other plan card uses the settings glyph.
            it.Glyph = it.Tone == Tone.Good ? null : "\uE713";
            if (powerOptions != null) it.WithAction("Open power options", "\uE713", powerOptions);
            return it;
        }

        /// <summary>
        /// Reads m without a null check; it is only called after the friendly model was found
        /// non-empty. Names longer than 34 characters become "this model".
        /// </summary>
        private string ModelName()
        {
            string model = m.FriendlyModel;
            return model.Length <= 34 ? model : "this model";
        }

        /// <summary>Everything measured, in one list. Kept separate from the cards.</summary>
        public List<KeyValuePair<string, string>> Details()
        {
            // Rows appear in a fixed order; optional rows are skipped when their values are
            // invalid or absent.
            var pairs = new List<KeyValuePair<string, string>>();
            TestRun run = r.Run;
            string dur = Fx.Span(r.Seconds);
            // A null StoppedBy is treated like "time" and adds no note.
            switch (run.StoppedBy ?? "")
            {
                case "user": dur += " (stopped early)"; break;
                case "heat": dur += " (stopped at " + Fx.DegUnit(Analyzer.StopC) + ")"; break;
                case "battery": dur += " (low battery)"; break;
            }
            pairs.Add(Kv("Test length", dur));
            pairs.Add(Kv("Load", run.Threads + " threads, " + run.LoadKind));
            pairs.Add(Kv("Speed measured by", r.SpeedFromCounter ? "Windows processor counters" : "Work done per second"));
            // With a real temperature but no recorded source, the source is named as the ACPI
            // thermal zone.
            pairs.Add(Kv("CPU temperature", r.Temp == TempState.Real ? (run.TempSource ?? "ACPI thermal zone") : "Not reported to Windows on this PC"));
            if (Sample.Valid(r.GpuPeak)) pairs.Add(Kv("GPU temperature", Fx.DegUnit(r.GpuBefore) + " before · peak " + Fx.DegUnit(r.GpuPeak) + (Sample.Valid(r.GpuFan) ? " · fan up to " + Fx.Deg(r.GpuFan) + " rpm" : "")));
            if (Sample.Valid(r.StartPerfPct)) pairs.Add(Kv("Start / sustained", Fx.Pct(r.StartPerfPct) + " / " + Fx.Pct(r.SustainedPerfPct) + " of base clock"));
            if (run.Power != null) pairs.Add(Kv("Power", run.Power.Describe() + (run.Plan != null && run.Plan.Name != null ? " · " + run.Plan.Name : "")));
            // The "before" row joins idle temperature, clock and load with " · " and is left out
            // when none is valid.
            if (run.Before != null)
            {
                string before = Sample.Valid(r.IdleTemp) ? Fx.DegUnit(r.IdleTemp) : null;
                // The idle clock is base clock times the counter percentage. Example: 2400 MHz at
                // 50% gives 1200 MHz, formatted by Fx.GhzUnit.
                if (Sample.Valid(run.Before.PerfPct) && run.BaseMhz > 0)
                    before = (before != null ? before + " · " : "") + Fx.GhzUnit(run.BaseMhz * run.Before.PerfPct / 100d);
                if (Sample.Valid(run.Before.LoadPct))
                    before = (before != null ? before + " · " : "") + Fx.Pct(run.Before.LoadPct) + " load";
                if (before != null) pairs.Add(Kv("Before the test", before));
            }
            pairs.Add(Kv("Date", Fx.When(r.When, DateTime.Now)));
            return pairs;
        }

        private static KeyValuePair<string, string> Kv(string k, string v)
        { return new KeyValuePair<string, string>(k, v); }
    }
}
