/*
 * Runs a cooling test and shows its result. Probe collects machine info and three sensor
 * snapshots, then starts one Sampler whose readings reach OnSample on the UI thread through
 * PostSample. With no test running, each reading refreshes a rolling idle window and the zone
 * classification. During a real test it goes to AddRealSample, which decides when Finish must stop
 * the load, analyze the run and save history. The page moves Busy, Ready, Running and Results, and
 * the demo flag switches the machine, history and result sources so the same views can replay
 * recorded data on a timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck {
    /// <summary>
    /// Owns the sensor sampler, the stress load and the active TestRun, and rebuilds the whole card
    /// list whenever the page changes. All state changes happen on the UI thread: background
    /// callbacks are marshalled by PostSample, and button handlers go through Defer.
    /// </summary>
    sealed class MainWindow : AppWindow {
        const string SensorTip = "Tip: run LibreHardwareMonitor or HWiNFO in the background to see CPU temperatures here.";
        const string NoCpuTemp = "CPU temperature not available — Windows does not report it on this PC.";

        /// <summary>
        /// Busy blocks both the run button and StartTest. Ready, Running and Results are set by
        /// ShowReady, ShowRunning and ShowResults.
        /// </summary>
        enum Page { Busy, Ready, Running, Results }

        /// <summary>
        /// Startup options are fixed in the constructor: a demo start ignores autoTest, and
        /// autoStop only applies when autoTest is set.
        /// </summary>
        readonly bool startDemo;
        readonly int startPage;
        readonly int autoTest;
        readonly int autoStop;

        readonly FlatButton runButton;

        readonly NoticeCard notice;
        readonly StartCard start;

        readonly StatCard nowTemp;
        readonly StatCard nowSpeed;
        readonly StatCard nowLoad;
        readonly StatCard nowPower;
        readonly KeyValueCard pcCard;
        readonly ItemsCard sensorsCard;

        readonly ProgressCard progress;
        readonly StatCard liveTemp;
        readonly StatCard liveSpeed;
        readonly StatCard liveClock;
        readonly StatCard liveLoad;
        readonly StatCard nowGpu;
        readonly StatCard liveGpu;
        readonly TestChartCard chart;

        readonly ScoreCard score;
        readonly ItemsCard findings;
        readonly StatCard resStart;
        readonly StatCard resSustained;
        readonly StatCard resPeak;
        readonly StatCard resThrottle;
        readonly ItemsCard advice;
        readonly ItemsCard historyCard;
        readonly KeyValueCard details;
        readonly CtaCard cta;
        readonly ToolsCard tools;

        /// <summary>
        /// Real-machine state filled by OnProbed. The Machine, Inches and History properties choose
        /// between these and the demo fields.
        /// </summary>
        MachineInfo realMachine;
        double? realInches;
        Sampler sampler;
        bool hasPerf, hasPassive, hasPerfLimit;
        int zoneCount;
        int acpiZones;
        /// <summary>
        /// Index of the zone fed by an external sensor tool, or -1 when there is none. SyncExt and
        /// ExtActive check that it is inside zoneKinds before they use it.
        /// </summary>
        int extIndex = -1;
        bool hasGpu;
        SensorSet sensors;
        /// <summary>
        /// One classification per sensor zone. It stays empty until the first probe, is reset only
        /// when the zone count changes, and is updated by idle checks, SyncExt and a finished or
        /// reclassified run.
        /// </summary>
        ZoneKind[] zoneKinds = new ZoneKind[0];

        TestResult realResult;
        HistoryEntry realPrevious;
        /// <summary>
        /// Rolling window of the latest idle samples, capped at five in OnSample. It feeds the
        /// baseline snapshot, the idle zone check and the fallback clock in BaseMhz.
        /// </summary>
        readonly Queue<Sample> idle = new Queue<Sample>();
        List<HistoryEntry> realHistory = new List<HistoryEntry>();
        /// <summary>
        /// One-shot message for the next ready page. ReadyNotice shows it once and clears it.
        /// </summary>
        string readyNote;

        MachineInfo demoMachine;
        TestResult demoResult;
        List<HistoryEntry> demoHistory;
        System.Windows.Forms.Timer demoTimer;
        List<Sample> demoQueue;
        /// <summary>
        /// Length in seconds used when the header button starts a test. StartTest overwrites it, so
        /// the button repeats the last chosen length.
        /// </summary>
        int lastDuration = 180;

        bool demo;
        Page page = Page.Busy;
        TestRun run;
        /// <summary>
        /// The sampler's load callback reads this field, so it is volatile. StopLoad sets it to
        /// null before stopping the load, so the callback reports 0 from then on.
        /// </summary>
        volatile StressLoad load;
        /// <summary>
        /// Starts far in the past so the first CachedPlan call always reads the plan.
        /// </summary>
        double cachedPlanAt = -100;
        PowerPlan cachedPlan;

        MachineInfo Machine { get { return demo ? demoMachine : realMachine; } }
        double? Inches { get { return demo ? Demo.Inches : realInches; } }
        List<HistoryEntry> History { get { return demo ? demoHistory : realHistory; } }

        /// <summary>
        /// Prefers the machine's reported maximum clock. Without one, it falls back to the latest
        /// idle frequency, and returns 0 when neither is valid and positive, which hides the GHz
        /// readouts.
        /// </summary>
        double BaseMhz {
            get {
                var m = Machine;
                if (m != null && m.CpuMaxMhz > 0) return m.CpuMaxMhz;
                var last = idle.LastOrDefault();
                return last != null && Sample.Valid(last.FreqMhz) && last.FreqMhz > 0 ? last.FreqMhz : 0;
            }
        }
        bool Laptop { get { return Machine != null && Machine.IsLaptop; } }
        /// <summary>
        /// Demo mode shows a fixed 12 threads instead of this PC's count.
        /// </summary>
        int ThreadCount { get { return demo ? 12 : Environment.ProcessorCount; } }
        ZoneKind[] Kinds { get { return demo ? new[] { ZoneKind.Cpu } : zoneKinds; } }
        /// <summary>
        /// True while at least one zone could still be a CPU temperature. In demo mode the single
        /// Cpu kind makes this always true.
        /// </summary>
        bool TempPossible { get { return !ZoneCheck.NoneUsable(Kinds); } }
        /// <summary>
        /// The external sensor counts only while its zone is currently classified as Cpu, which
        /// SyncExt sets from whether the zone has a valid reading.
        /// </summary>
        bool ExtActive { get { return !demo && extIndex >= 0 && extIndex < zoneKinds.Length && zoneKinds[extIndex] == ZoneKind.Cpu; } }
        string ExtText { get { return (sensors != null ? sensors.ExtDescription : null) ?? "a sensor tool"; } }
        bool GpuAvailable { get { return demo || hasGpu; } }

        /// <summary>
        /// Reclassifies the external-sensor zone from one sample: a valid reading makes it Cpu, and
        /// a missing or invalid one makes it NotCpu. It returns true only when the kind actually
        /// changed, so callers rebuild the page only then. For example, if the tool is closed while
        /// the ready page is open, the next sample turns the zone to NotCpu and returns true.
        /// </summary>
        bool SyncExt(Sample s) {
            if (extIndex < 0 || extIndex >= zoneKinds.Length) return false;
            bool valid = s != null && s.Zones != null && s.Zones.Length > extIndex && Sample.Valid(s.Zones[extIndex]);
            var kind = valid ? ZoneKind.Cpu : ZoneKind.NotCpu;
            if (zoneKinds[extIndex] == kind) return false;
            zoneKinds[extIndex] = kind;
            return true;
        }

        /// <summary>
        /// In demo mode the requested page is kept and autoTest is forced to 0. autoStop is kept
        /// only when an automatic test will run, so a stray stop time never ends a manual test.
        /// </summary>
        public MainWindow(bool demoFlag, int demoPage, int autoTestSeconds, int autoStopSeconds) : base(MarkStyle.Cool) {
            startDemo = demoFlag;
            startPage = demoFlag ? demoPage : 0;
            autoTest = demoFlag ? 0 : autoTestSeconds;
            autoStop = autoTest > 0 ? autoStopSeconds : 0;
            InitialSize = new Size(1180, 840);
            MinimumWindowSize = new Size(820, 600);
            PrivacyText =
                "Cool Check reads processor speed and load, ACPI thermal zones and the GPU temperature from Windows, and the CPU temperature from LibreHardwareMonitor or HWiNFO if you run one of them. Your test history stays on this PC (%LOCALAPPDATA%\\LanmeLio\\CoolCheck). " +
                "Nothing is uploaded, and no serial numbers or personal data are collected. The only network use is opening lanmelio.com pages in your browser when you click a link " +
                "(parts links include your PC's maker and model so the site can show parts that fit).";

            // Stays disabled until OnProbed or EnterDemo enables it, so no test can start before
            // the sensors are known.
            runButton = AddHeaderButton("Run test", "\uE768", ButtonKind.Primary, "Start or stop the cooling test", () => OnRunButton());
            runButton.Enabled = false;
            AddStandardButtons("/apps/cool-check");

            notice = new NoticeCard(T);

            start = new StartCard(T);
            // Both actions are deferred so the page rebuild they cause happens after the start
            // card's own event has returned.
            start.StartRequested = secs => Defer(() => StartTest(secs));
            start.SampleRequested = () => Defer(() => EnterDemo(0));

            nowTemp = new StatCard(T, "Temperature now");
            nowSpeed = new StatCard(T, "Processor speed");
            nowLoad = new StatCard(T, "Processor load");
            nowPower = new StatCard(T, "Power");
            pcCard = new KeyValueCard(T, "This PC") { Span = 6, AllowTwoColumns = false };
            sensorsCard = new ItemsCard(T, "What Windows reports") { Span = 6 };

            progress = new ProgressCard(T, "Cooling test");
            // Ignored when no run is active. Finish records "user" as the stop reason, which also
            // decides whether the result is saved.
            progress.AddAction("Stop test", ButtonKind.Danger, "\uE71A", () => Defer(() => { if (run != null) Finish("user"); }));
            liveTemp = new StatCard(T, "Temperature");
            nowGpu = new StatCard(T, "GPU temperature");
            liveGpu = new StatCard(T, "GPU temperature");
            liveSpeed = new StatCard(T, "Speed vs start");
            liveClock = new StatCard(T, "Clock");
            liveLoad = new StatCard(T, "Processor load");
            chart = new TestChartCard(T, "Speed and temperature");

            score = new ScoreCard(T, "Cooling score") { Span = 3 };
            findings = new ItemsCard(T, "What we found") { Span = 9 };
            resStart = new StatCard(T, "Start speed");
            resSustained = new StatCard(T, "Sustained speed");
            resPeak = new StatCard(T, "Peak temperature");
            resThrottle = new StatCard(T, "Throttling began");
            advice = new ItemsCard(T, "What to do");
            historyCard = new ItemsCard(T, "Previous tests") { Span = 6 };
            details = new KeyValueCard(T, "Test details") { Span = 6, AllowTwoColumns = false };
            cta = new CtaCard(T);
            tools = new ToolsCard(T, this);
        }

        /// <summary>
        /// Chooses full-width or side-by-side score and findings cards from the scaled client width
        /// minus margins. At scale 1, a 1000-pixel window leaves 956, which is less than 1020, so
        /// both cards take all 12 columns.
        /// </summary>
        void UpdateSpans() {
            bool narrow = ClientSize.Width - T.S(44) < T.S(1020);
            score.Span = narrow ? 12 : 3;
            findings.Span = narrow ? 12 : 9;
        }

        protected override void OnResize(EventArgs e) {
            // The null check skips resize events raised before the constructor has created the
            // cards.
            if (score != null) UpdateSpans();
            base.OnResize(e);
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // A demo start skips the sensor probe. realMachine stays null until ExitDemo calls
            // Probe.
            if (startDemo) EnterDemo(startPage);
            else Probe();
        }

        /* ── sensor probe ────────────────────────────────────────────────────── */

        void Probe() {
            // Puts the window back in Busy so the run button and StartTest stay blocked until
            // OnProbed runs.
            page = Page.Busy;
            runButton.Enabled = false;
            SetSubtitle("Checking sensors…");
            ShowBusy("Checking your PC", "Reading the processor and the sensors Windows offers. This takes a few seconds.");
            // RunAsync calls ProbeWork, then either OnProbed with its result or the handler below.
            // The handler offers a retry or the demo instead of leaving the busy view.
            RunAsync(ProbeWork, OnProbed, ex => {
                var m = ShowMessage(Tone.Bad, "Could not read the sensors", ex.Message);
                m.AddAction("Try again", ButtonKind.Primary, "\uE72C", () => Probe());
                m.AddAction("See a sample result", ButtonKind.Secondary, null, () => EnterDemo(0));
            });
        }

        /// <summary>
        /// Carries everything ProbeWork gathers to OnProbed in one object.
        /// </summary>
        class ProbeResult {
            public MachineInfo Machine;
            public SensorSet Sensors;
            public double? Inches;
            public readonly List<Sample> Snapshots = new List<Sample>();
        }

        /// <summary>
        /// Collects machine info, opens the sensor set and takes three readings 600 ms apart, about
        /// 1.8 s in all. Each reading is stamped with AppClock time so it can seed the idle window.
        /// </summary>
        ProbeResult ProbeWork() {
            var result = new ProbeResult { Machine = MachineInfo.Collect() };
            var ss = SensorSet.Open();
            for (int i = 0; i < 3; i++) {
                System.Threading.Thread.Sleep(600);
                var s = ss.Read();
                s.Time = AppClock.Seconds;
                result.Snapshots.Add(s);
            }
            // Screen size is looked up only for laptops. Desktops keep a null value, which FillPc
            // then omits.
            if (result.Machine.IsLaptop) result.Inches = Screens.InternalInches();
            result.Sensors = ss;
            return result;
        }

        /// <summary>
        /// Copies the probe's capability flags into fields, then reseeds the idle window and the
        /// zone classification before it shows anything.
        /// </summary>
        void OnProbed(ProbeResult p) {
            realMachine = p.Machine;
            realInches = p.Inches;
            hasPerf = p.Sensors.HasPerf;
            hasPassive = p.Sensors.HasPassive;
            hasPerfLimit = p.Sensors.HasPerfLimit;
            zoneCount = p.Sensors.ZoneCount;
            acpiZones = p.Sensors.AcpiZoneCount;
            extIndex = p.Sensors.ExtIndex;
            hasGpu = p.Sensors.HasGpu;

            // Only the first probe starts the sampler and keeps its sensor set. On a later probe,
            // such as Try again or leaving the demo, the freshly opened set is disposed and the
            // running sampler stays in place.
            if (sampler == null) {
                sensors = p.Sensors;
                sampler = new Sampler(p.Sensors, () => { var l = load; return l != null ? l.Total() : 0; }, PostSample);
                sampler.Start();
            } else {
                p.Sensors.Dispose();
            }

            // Replaces the idle window with the probe's snapshots, so the baseline never mixes
            // readings from an older probe.
            idle.Clear();
            foreach (var s in p.Snapshots) idle.Enqueue(s);
            // A new classification array is made only when the zone count differs. Otherwise the
            // kinds learned so far are kept.
            if (zoneKinds.Length != zoneCount) zoneKinds = ZoneCheck.Fresh(zoneCount);
            SyncExt(p.Snapshots.LastOrDefault());
            ZoneCheck.AtIdle(zoneKinds, p.Snapshots);
            realHistory = HistoryStore.Load();

            // If the user entered the demo while the probe ran, the real data is stored but the
            // demo page stays on screen.
            if (demo) return;
            ShowReady();
            // An automatic test starts straight from the ready page. Otherwise ContentReady is
            // signalled now; for an automatic test it is signalled later by Finish.
            if (autoTest > 0) Defer(() => StartTest(autoTest));
            else ContentReady();
        }

        /// <summary>
        /// Called by the sampler. It hands each sample to OnSample on the UI thread, and an
        /// InvalidOperationException raised while the handle is being torn down is swallowed so a
        /// late sample does nothing.
        /// </summary>
        void PostSample(Sample s) {
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action<Sample>(OnSample), s); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Sends each sample to one of two places. During a real run it goes only to AddRealSample.
        /// Otherwise it updates the idle window and zone kinds, then refreshes the ready page if
        /// that page is showing.
        /// </summary>
        void OnSample(Sample s) {
            if (IsDisposed) return;
            if (run != null && !run.Demo) { AddRealSample(s); return; }
            bool zonesReady = false;
            // During a demo run real samples are not added to the idle window, so the baseline is
            // not updated while the demo plays.
            if (run == null) {
                idle.Enqueue(s);
                while (idle.Count > 5) idle.Dequeue();
                // Both checks are called before their results are combined, so a change in either
                // one triggers the rebuild.
                bool a = SyncExt(s);
                bool b = ZoneCheck.AtIdle(zoneKinds, idle.ToList());
                zonesReady = a || b;
            }
            if (demo || page != Page.Ready) return;
            // A kind change can add or remove the temperature card, so the whole ready page is
            // rebuilt without scrolling. Otherwise only the values and layout are refreshed.
            if (zonesReady) ShowReady(false); else { UpdateNow(s); Relayout(); }
        }

        /// <summary>
        /// Builds the baseline for a test: a copy of the newest idle sample whose perf, load,
        /// temperature and zone values are replaced by averages of the valid values across the
        /// window. For example, temperatures of 50, NaN and 52 average to 51. A field with no valid
        /// value becomes NaN.
        /// </summary>
        Sample IdleSnapshot() {
            if (idle.Count == 0) return null;
            var list = idle.ToList();
            // The copy is stamped with time 0, the same relative-time convention AddRealSample
            // uses for run samples.
            var last = list[list.Count - 1].Copy(0);
            Func<Func<Sample, double>, double> avg = f => {
                var vals = list.Select(f).Where(Sample.Valid).ToList();
                return vals.Count > 0 ? vals.Average() : double.NaN;
            };
            last.PerfPct = avg(x => x.PerfPct);
            last.LoadPct = avg(x => x.LoadPct);
            last.TempC = avg(x => x.TempC);
            if (last.Zones != null) {
                var z = new double[last.Zones.Length];
                for (int i = 0; i < z.Length; i++) {
                    // The loop index is copied into a local so each lambda averages its own zone.
                    int zi = i;
                    z[i] = avg(x => (x.Zones != null && x.Zones.Length > zi) ? x.Zones[zi] : double.NaN);
                }
                last.Zones = z;
            }
            return last;
        }

        /* ── ready view ──────────────────────────────────────────────────────── */

        void ShowReady() { ShowReady(true); }

        /// <summary>
        /// Clears the run and rebuilds the ready page from the current source, live or demo.
        /// scrollTop is false when the page is only rebuilt because zone kinds changed.
        /// </summary>
        void ShowReady(bool scrollTop) {
            page = Page.Ready;
            run = null;
            SetRunButton(false);
            runButton.Enabled = true;
            var m = Machine;
            SetSubtitle(m.DisplayName + (demo ? " · demo" : ""));

            var cards = new List<CardBase>();
            // The notice, if any, goes first in the card list.
            if (ReadyNotice()) cards.Add(notice);

            bool temp = TempPossible;
            var chips = new List<KeyValuePair<string, Tone>>();
            chips.Add(new KeyValuePair<string, Tone>("Fans will get loud", Tone.Warn));
            if (m.IsLaptop) chips.Add(new KeyValuePair<string, Tone>("Plug in the charger", Tone.Info));
            chips.Add(new KeyValuePair<string, Tone>("Close games and heavy apps", Tone.Neutral));
            chips.Add(new KeyValuePair<string, Tone>(temp ? "Stops by itself at 97 °C" : "Stop it any time", Tone.Good));

            start.Set(
                "Does your " + (m.IsLaptop ? "laptop" : "PC") + " overheat and slow down?",
                "The test puts all " + ThreadCount + " processor threads under full load and records the speed" +
                (temp ? " and temperature" : "") + " every second. If the cooling can't keep up, the processor slows itself down — that's thermal throttling. You'll see how much speed it loses, why, and what to do about it.",
                "3 minutes gives a reliable result; 5 minutes shows how it copes with long gaming or video-export sessions. You can stop at any time.",
                chips, !demo, "See a sample result");
            cards.Add(start);

            // The demo shows a synthetic idle sample, while a real machine shows the newest real
            // one, or null if the window is empty.
            UpdateNow(demo ? Demo.Idle(AppClock.Seconds) : idle.LastOrDefault());

            // The GPU card stands in for the temperature card only when no CPU temperature is
            // possible and the GPU has a valid idle reading.
            bool gpuNow = !temp && GpuAvailable && Sample.Valid(LastIdle(x => x.GpuC));
            // Keeps the row at 12 columns: four cards of 3 when a temperature or GPU card is
            // shown, otherwise three cards of 4.
            int n = (temp || gpuNow) ? 3 : 4;
            nowSpeed.Span = nowLoad.Span = nowPower.Span = n;
            if (temp) cards.Add(nowTemp); else if (gpuNow) cards.Add(nowGpu);
            cards.Add(nowSpeed); cards.Add(nowLoad); cards.Add(nowPower);
            FillPc();
            FillSensors();
            cards.Add(pcCard);
            cards.Add(sensorsCard);
            if (History.Count > 0) {
                FillHistory(false);
                historyCard.Span = 12;
                cards.Add(historyCard);
            }
            cards.Add(tools);
            ShowCards(scrollTop, cards.ToArray());
        }

        /// <summary>
        /// Returns the newest valid value of a field from the idle window, or NaN. The demo reads
        /// its synthetic idle sample instead.
        /// </summary>
        double LastIdle(Func<Sample, double> f) {
            if (demo) return f(Demo.Idle(0));
            foreach (var s in idle.Reverse()) { var v = f(s); if (Sample.Valid(v)) return v; }
            return double.NaN;
        }

        /// <summary>
        /// Fills the shared notice card with the single most important message and reports whether
        /// it should be shown. The order is demo, pending note, battery, power saver plan, virtual
        /// machine, no usable temperature. A pending note is consumed here.
        /// </summary>
        bool ReadyNotice() {
            var m = Machine;
            if (demo) {
                notice.Set(Tone.Info,
                    "Demo data — a sample Dell G3 laptop with dusty fans. Start the test to replay its recorded run; nothing is measured on your PC.",
                    DemoExitText, () => Defer(() => ExitDemo()));
                return true;
            }
            // The pending note wins over the checks below and is shown only once.
            if (readyNote != null) {
                notice.Set(Tone.Info, readyNote);
                readyNote = null;
                return true;
            }

            var power = demo ? Demo.Power() : PowerInfo.Read();
            var plan = demo ? Demo.Plan() : PowerPlan.Read();
            if (power.OnBattery) {
                notice.Set(Tone.Warn,
                    "You're on battery" + (power.BatteryPercent >= 0 ? " (" + power.BatteryPercent + "%)" : "") +
                    ". Plug in the charger before the test — laptops limit their speed on battery.");
                return true;
            }
            if (plan.Kind == PlanKind.PowerSaver) {
                notice.Set(Tone.Warn,
                    "The Power saver plan caps the processor speed, which looks like throttling. Switch to Balanced before the test.",
                    "Open power options", () => OpenPowerOptions());
                return true;
            }
            if (m.IsVirtualMachine) {
                notice.Set(Tone.Info,
                    "This looks like a virtual machine. Virtual machines don't report temperatures and their speed depends on the host PC, so the test can't say much about cooling here.",
                    "See a sample result", () => Defer(() => EnterDemo(0)));
                return true;
            }
            if (!TempPossible) {
                notice.Set(Tone.Info, NoCpuTemp + " The test still measures whether the processor slows down under load.",
                    "See a sample result", () => Defer(() => EnterDemo(0)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the four ready-page stat cards from one sample. A null sample shows dashes,
        /// except for the power card, which reads live.
        /// </summary>
        void UpdateNow(Sample s) {
            double baseMhz = BaseMhz;
            var kinds = Kinds;
            var cpu = Enumerable.Range(0, kinds.Length).Where(z => kinds[z] == ZoneKind.Cpu).ToList();
            var unknown = Enumerable.Range(0, kinds.Length).Where(z => kinds[z] == ZoneKind.Unknown).ToList();

            // A classified CPU zone is preferred. If none is valid, an unknown zone is shown as a
            // board sensor without a fraction, and with no reading at all the card shows a dash.
            double t = ZoneCheck.Max(s, cpu);
            if (Sample.Valid(t)) {
                nowTemp.Label = "CPU temperature";
                nowTemp.Set(Fx.Deg(t), "°C", ExtActive ? "Via " + ExtText + "." : "ACPI thermal zone that follows the processor load.", TempTone(t));
                // The gauge is scaled so 100 °C fills it; 65 °C gives 0.65.
                nowTemp.Fraction = Math.Min(1, t / 100);
            } else {
                double b = ZoneCheck.Max(s, unknown);
                if (Sample.Valid(b)) {
                    nowTemp.Label = "Board sensor (ACPI)";
                    nowTemp.Set(Fx.Deg(b), "°C", "Not always the processor. The test checks whether it follows the load.", Tone.Neutral);
                    nowTemp.Fraction = null;
                } else {
                    nowTemp.Label = "Board sensor (ACPI)";
                    nowTemp.Set("—", null, "No reading right now.", Tone.Neutral);
                    nowTemp.Fraction = null;
                }
            }

            if (s != null && Sample.Valid(s.PerfPct) && baseMhz > 0) {
                // Speed is the performance percentage of the base clock; 75% of 2800 MHz gives
                // 2100 MHz.
                double mhz = baseMhz * s.PerfPct / 100;
                nowSpeed.Set(Fx.Ghz(mhz), "GHz", Fx.Pct(s.PerfPct) + " of the " + Fx.BaseGhz(baseMhz) + " base clock.");
            } else {
                nowSpeed.Set("—", null, "Windows doesn't report the clock; the test measures work done instead.");
            }

            if (s != null && Sample.Valid(s.LoadPct)) {
                // More than 30% load at idle is flagged because background work would skew the
                // test.
                bool busy = s.LoadPct > 30;
                nowLoad.Set(Fx.Deg(s.LoadPct), "%", busy ? "Busy — close heavy apps for a clean result." : "Quiet — good for a clean result.", busy ? Tone.Warn : Tone.Neutral);
                nowLoad.Fraction = Math.Min(1, s.LoadPct / 100);
            } else {
                nowLoad.Set("—", null, "Not reported.");
                nowLoad.Fraction = null;
            }

            double gpu = s != null ? s.GpuC : double.NaN;
            if (Sample.Valid(gpu)) nowGpu.Set(Fx.Deg(gpu), "°C", "Graphics card" + (Sample.Valid(s.GpuFanRpm) ? ", fan " + Fx.Deg(s.GpuFanRpm) + " rpm" : "") + ". Not the processor.", TempTone(gpu));
            else nowGpu.Set("—", null, "Graphics card. No reading right now.");

            var p = demo ? Demo.Power() : PowerInfo.Read();
            // This runs for every idle sample, so the plan is read through the 10-second cache
            // rather than each time.
            var pl = demo ? Demo.Plan() : CachedPlan();
            string plan = pl.Name != null ? "Power plan: " + pl.Name + "." : "Power plan unknown.";
            if (!p.HasBattery) nowPower.Set("Mains", null, plan);
            else if (p.OnBattery) nowPower.Set("Battery", p.BatteryPercent >= 0 ? p.BatteryPercent + "%" : null, "Plug in for a fair test. " + plan, Tone.Warn);
            else nowPower.Set("Plugged in", p.BatteryPercent >= 0 ? p.BatteryPercent + "%" : null, plan);
        }

        /// <summary>
        /// Re-reads the power plan at most once every 10 seconds. The first call always reads
        /// because cachedPlanAt starts at -100.
        /// </summary>
        PowerPlan CachedPlan() {
            if (cachedPlan == null || AppClock.Seconds - cachedPlanAt > 10) {
                cachedPlan = PowerPlan.Read();
                cachedPlanAt = AppClock.Seconds;
            }
            return cachedPlan;
        }

        /// <summary>
        /// Rebuilds the This PC card from the current machine source. The screen size is added only
        /// for laptops with a known size.
        /// </summary>
        void FillPc() {
            var m = Machine;
            pcCard.Clear();
            pcCard.Add("Model", m.DisplayName);
            string type = m.IsVirtualMachine ? "Virtual machine" : (m.IsLaptop ? "Laptop" : "Desktop");
            if (m.IsLaptop && Inches.HasValue) type += " · " + Screens.Inches(Inches.Value) + "-inch screen";
            pcCard.Add("Type", type);
            pcCard.Add("Processor", m.CpuName);
            if (m.CpuCores > 0) pcCard.Add("Cores", m.CpuCores + " cores · " + m.CpuThreads + " threads");
            // A null value is passed when the base clock is unknown.
            pcCard.Add("Base clock", m.CpuMaxMhz > 0 ? Fx.BaseGhz(m.CpuMaxMhz) : null);
            // Falls back to a generic name when the OS name is missing and shortens the one
            // reported.
            string os = (m.OsName ?? "Windows").Replace("Microsoft ", "");
            pcCard.Add("Windows", os + (m.OsDisplayVersion != null ? " " + m.OsDisplayVersion : ""));
        }

        /// <summary>
        /// Lists what this PC can report. In demo mode every capability flag counts as present. The
        /// temperature entry takes the first match of external tool, CPU zone, unknown zone, or
        /// none.
        /// </summary>
        void FillSensors() {
            bool perf = demo || hasPerf, passive = demo || hasPassive, limit = demo || hasPerfLimit;
            var kinds = Kinds;
            var items = new List<Item>();
            items.Add(perf
                ? new Item(Tone.Good, "Processor speed", "The real clock speed, read from Windows performance counters every second.")
                : new Item(Tone.Warn, "Processor speed counters missing", "We'll measure speed from the work done per second instead — that works too."));
            if (ExtActive)
                items.Add(new Item(Tone.Good, "CPU temperature via " + (sensors != null && sensors.ExtDescription != null ? sensors.ExtDescription.Split(' ')[0] : "a sensor tool"), "Read from " + ExtText + ", which runs in the background on this PC."));
            else if (ZoneCheck.Any(kinds, ZoneKind.Cpu))
                items.Add(new Item(Tone.Good, "CPU temperature", "An ACPI thermal zone that follows the processor load."));
            else if (ZoneCheck.Any(kinds, ZoneKind.Unknown))
                items.Add(new Item(Tone.Info, "Board sensor (ACPI)", "Windows offers a thermal zone, but not every PC wires it to the processor. The test checks whether it follows the load before using it."));
            else
                items.Add(new Item(Tone.Neutral, "CPU temperature not available", "Windows does not report it on this PC" + (acpiZones > 0 ? " (its only thermal zone is a fixed board value)" : "") + ". Throttling still shows in the measured speed. " + SensorTip) { Glyph = "\uE9CA" });

            var gpuIdle = LastIdle(x => x.GpuC);
            if (GpuAvailable && Sample.Valid(gpuIdle))
                items.Add(new Item(Tone.Good, "GPU temperature", "From the graphics driver (the same source as Task Manager). Shown for context — the test loads the processor.") { Value = Fx.DegUnit(gpuIdle) });
            // The thermal-limit entry is shown only when ACPI temperature is in use, not when an
            // external tool supplies it.
            if (passive && TempPossible && !ExtActive) items.Add(new Item(Tone.Good, "Windows thermal limits", "We can see when Windows asks the processor to slow down to cool off."));
            if (limit) items.Add(new Item(Tone.Good, "Processor performance limit", "Shows when firmware or Windows caps the processor because of heat, power or battery."));
            sensorsCard.SetItems(items);
        }

        /// <summary>
        /// Lists up to the five newest history entries, newest first, since Finish inserts at index
        /// 0. markLatest tags the first entry as this test and, when it is the only one, adds a
        /// hint to test again after cleaning.
        /// </summary>
        void FillHistory(bool markLatest) {
            var items = new List<Item>();
            var hist = History;
            var now = DateTime.Now;
            for (int i = 0; i < Math.Min(5, hist.Count); i++) {
                var h = hist[i];
                string sub = Fx.When(h.When, now) + " · " + Fx.Minutes(h.Seconds) + " test";
                if (h.OnBattery) sub += " · on battery";
                if (!string.IsNullOrEmpty(h.Plan)) sub += " · " + h.Plan;
                if (h.StoppedBy == "heat") sub += " · stopped at 97 °C";
                else if (h.StoppedBy == "user") sub += " · stopped early";
                var item = new Item(Analyzer.VerdictTone(h.Verdict), h.Score + " · " + h.VerdictText, sub);
                string drop = Fx.Drop(h.Drop);
                // The drop text's first letter is capitalized, and the peak temperature is added
                // only when valid.
                item.Value = char.ToUpperInvariant(drop[0]) + drop.Substring(1) + (Sample.Valid(h.PeakTemp) ? " · " + Fx.DegUnit(h.PeakTemp) : "");
                if (i == 0 && markLatest) item.Chip("This test", Tone.Info);
                items.Add(item);
            }
            if (hist.Count == 1 && markLatest)
                items.Add(new Item(Tone.Neutral, "Clean, then test again", "Results stay on this PC so you can compare before and after cleaning.") { Glyph = "\uE72C" });
            historyCard.SetItems(items);
        }

        /* ── run the test ────────────────────────────────────────────────────── */

        void OnRunButton() {
            // The header button toggles: during any run, including a demo replay, it stops with
            // "user". While Busy it does nothing, and otherwise it starts a test of the last
            // length.
            if (run != null) { Finish("user"); return; }
            if (page == Page.Busy) return;
            StartTest(lastDuration);
        }

        /// <summary>
        /// Swaps the header button between its run and stop looks without changing whether it is
        /// enabled.
        /// </summary>
        void SetRunButton(bool running) {
            runButton.Kind = running ? ButtonKind.Danger : ButtonKind.Primary;
            runButton.Glyph = running ? "\uE71A" : "\uE768";
            Header.Relabel(runButton, running ? "Stop test" : "Run test");
        }

        /// <summary>
        /// Builds a TestRun from the current baseline and starts the load. It refuses while a run
        /// is active or the page is Busy, and a demo hands off to StartDemoRun.
        /// </summary>
        void StartTest(int seconds) {
            if (run != null || page == Page.Busy) return;
            lastDuration = seconds;
            if (demo) { StartDemoRun(); return; }

            var power = PowerInfo.Read();
            // Below 25% on battery the test is refused, because AddRealSample would end it at 20%
            // soon after.
            if (power.OnBattery && power.BatteryPercent >= 0 && power.BatteryPercent < 25) {
                MessageBox.Show(this, "The battery is at " + power.BatteryPercent + "%. Plug in the charger first — the test would stop at 20% anyway.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool laptop = Laptop;
            // The confirmation dialog is skipped when a capture directory is set or the test was
            // started automatically.
            if (KitProgram.CaptureDir == null && autoTest == 0) {
                string note = "The test runs all " + Environment.ProcessorCount + " processor threads at full load for " + Fx.Span(seconds) + ".\n\n"
                    + "•  Fans will get loud and the " + (laptop ? "laptop" : "PC") + " will get warm — that's expected.\n"
                    + (power.OnBattery ? "•  You're on battery: plug in the charger for a fair result.\n"
                        : laptop ? "•  Keep the charger plugged in and the laptop on a desk.\n" : "")
                    + "•  Save your work and close games or heavy apps.\n\n"
                    + (TempPossible ? "It stops by itself at 97 °C" + (laptop ? " or on battery below 20%" : "") + ", and you can stop it at any time."
                        : laptop ? "It stops by itself on battery below 20%, and you can stop it at any time."
                        : "You can stop it at any time.")
                    + "\n\nStart the test now?";
                if (MessageBox.Show(this, note, "Start the cooling test", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            }

            var r = new TestRun();
            r.PlannedSeconds = seconds;
            // The averaged idle snapshot becomes the run's baseline. It is null if the idle window
            // is empty.
            r.Before = IdleSnapshot();
            r.HasPerf = hasPerf;
            r.ZoneCount = zoneCount;
            r.AcpiZones = acpiZones;
            r.TempSource = ExtActive ? ExtText : "ACPI thermal zone";
            r.HasGpu = hasGpu;
            r.BaseMhz = BaseMhz;
            r.Threads = Environment.ProcessorCount;
            r.LoadKind = StressLoad.Kind;
            r.Power = power;
            r.Plan = PowerPlan.Read();
            r.IsLaptop = laptop;
            // The run gets its own copy of the kinds so that reclassification during the test is
            // copied back only on purpose, in AddRealSample and Finish.
            r.Kinds = (ZoneKind[])zoneKinds.Clone();
            r.StartedAt = DateTime.Now;
            // Sample times are measured against this value. Samples taken before the start give
            // negative times and are dropped.
            r.StartClock = AppClock.Seconds;
            run = r;

            // The run is assigned before the load starts, so OnSample already routes new samples
            // to AddRealSample.
            var ld = new StressLoad(r.Threads);
            ld.Start();
            load = ld;
            // Keeps the PC awake for the test; StopLoad undoes it.
            KeepAwake.Set(true);
            ShowRunning();
        }

        /// <summary>
        /// Records one live sample and checks the stop conditions. Heat wins over battery, then
        /// planned time, then the automatic stop, and only the first matching reason is used.
        /// </summary>
        void AddRealSample(Sample s) {
            var r = run;
            double t = s.Time - r.StartClock;
            // Samples from before the start and from the first 0.3 s are dropped.
            if (t < 0.3) return;
            r.Samples.Add(s.Copy(t));
            // When the run reclassifies zones, the window's kinds follow, so the live cards and
            // later idle checks agree with the run.
            bool kindsChanged = r.UpdateKinds(false);
            if (kindsChanged) zoneKinds = (ZoneKind[])r.Kinds.Clone();

            string stop = null;
            // The heat check uses every zone not ruled out as NotCpu, which includes unknown board
            // sensors as well as CPU zones.
            double maxC = ZoneCheck.Max(s, Enumerable.Range(0, r.Kinds.Length).Where(z => r.Kinds[z] != ZoneKind.NotCpu));
            double idleC = ZoneCheck.Max(r.Before, Enumerable.Range(0, r.Kinds.Length));
            // The heat stop is turned off when a zone already read 92 °C or more at idle, since
            // such a zone cannot show the load's heat. With an idle reading of 93, the test runs
            // to its planned end.
            bool heatStopArmed = !Sample.Valid(idleC) || idleC < 92;
            if (Sample.Valid(maxC) && maxC >= Analyzer.StopC && heatStopArmed) stop = "heat";
            var pw = PowerInfo.Read();
            if (stop == null && pw.OnBattery && pw.BatteryPercent >= 0 && pw.BatteryPercent < 20) stop = "battery";
            // 0.3 s of tolerance stops on the last sample near the end; with 180 s planned, a
            // sample at 179.8 s ends the test.
            if (stop == null && t >= r.PlannedSeconds - 0.3) stop = "time";
            // The automatic stop is recorded as "user", so it follows the same rules as a manual
            // stop.
            if (stop == null && autoStop > 0 && t >= autoStop) stop = "user";

            // A kind change rebuilds the running page because the temperature card may appear or
            // vanish. When the test is about to stop, only the values are refreshed.
            if (kindsChanged && stop == null) ShowRunning(false);
            else { UpdateLive(); Relayout(); }
            if (stop != null) Finish(stop);
        }

        /// <summary>
        /// Stops whatever is producing test data: the stress load or the demo timer. It is safe to
        /// call repeatedly, as each part is checked or cleared before it is stopped.
        /// </summary>
        void StopLoad() {
            var ld = load;
            load = null;
            if (ld != null) ld.Stop();
            KeepAwake.Set(false);
            if (demoTimer != null) { demoTimer.Stop(); demoTimer.Dispose(); demoTimer = null; }
        }

        /// <summary>
        /// Ends the active run once; later calls find run null and return. Demo runs skip saving.
        /// Real runs shorter than 20 s go back to the ready page with a note, unless heat stopped
        /// them.
        /// </summary>
        void Finish(string reason) {
            var r = run;
            if (r == null) return;
            StopLoad();
            r.StoppedBy = reason;
            run = null;

            if (r.Demo) {
                // A demo stopped within 20 s shows the precomputed demo result instead of
                // analyzing the short replay.
                var res = r.Elapsed < 20 ? demoResult : Analyzer.Analyze(r);
                ShowResults(res, demoHistory[1]);
                return;
            }
            if (r.Elapsed < 20 && reason != "heat") {
                readyNote = "The test was stopped after " + Fx.Span(r.Elapsed) + " — too short to judge. Run it for at least a minute to see whether the speed holds.";
                ShowReady();
                return;
            }

            Program.Dump(r);
            var result = Analyzer.Analyze(r);
            // The run's final kinds replace the window's only when the zone count still matches.
            if (r.Kinds.Length == zoneKinds.Length) zoneKinds = (ZoneKind[])r.Kinds.Clone();
            realResult = result;
            // The previous entry is taken before the new one is inserted, so the findings can
            // compare against it.
            realPrevious = realHistory.FirstOrDefault();
            // A user stop before 45 s is shown but not saved. For example, stopping at 30 s by
            // hand saves nothing, while a heat stop at 25 s is saved.
            if (reason != "user" || r.Elapsed >= 45) {
                realHistory.Insert(0, HistoryEntry.From(result));
                // Only the 20 newest entries are kept.
                if (realHistory.Count > 20) realHistory.RemoveRange(20, realHistory.Count - 20);
                HistoryStore.Save(realHistory);
            }
            ShowResults(result, realPrevious);
            ContentReady();
        }

        void ShowRunning() { ShowRunning(true); }

        /// <summary>
        /// Builds the running page. The demo notice or the no-temperature notice comes first, then
        /// progress, the live stat cards and the chart.
        /// </summary>
        void ShowRunning(bool scrollTop) {
            page = Page.Running;
            SetRunButton(true);
            runButton.Enabled = true;
            SetSubtitle("Testing · " + Machine.DisplayName + (demo ? " · demo" : ""));
            var cards = new List<CardBase>();
            if (demo) {
                notice.Set(Tone.Info,
                    "Demo data — a sample Dell G3 laptop with dusty fans, replayed at 10× speed. Nothing is running on your PC.",
                    DemoExitText, () => Defer(() => ExitDemo()));
                cards.Add(notice);
            } else if (run != null && ZoneCheck.NoneUsable(run.Kinds)) {
                notice.Set(Tone.Info, NoCpuTemp + " The test measures the speed, which shows throttling just as well.");
                cards.Add(notice);
            }
            cards.Add(progress);
            // A live temperature card is shown only when the run has a usable zone. Otherwise a
            // GPU card takes its place if the run has a GPU.
            bool temp = run != null && !ZoneCheck.NoneUsable(run.Kinds);
            bool gpu = !temp && run != null && run.HasGpu;
            // Keeps the row at 12 columns: four cards of 3 or three cards of 4.
            liveSpeed.Span = liveClock.Span = liveLoad.Span = (temp || gpu) ? 3 : 4;
            if (temp) cards.Add(liveTemp); else if (gpu) cards.Add(liveGpu);
            cards.Add(liveSpeed); cards.Add(liveClock); cards.Add(liveLoad);
            cards.Add(chart);
            // The running chart uses a shorter plot than the results chart, which ShowResults sets
            // to 300.
            chart.MaxPlotHeight = 205;
            UpdateLive();
            ShowCards(scrollTop, cards.ToArray());
        }

        /// <summary>
        /// Refreshes every live card and the chart from the run's samples so far. It does nothing
        /// when no run is active.
        /// </summary>
        void UpdateLive() {
            var r = run;
            if (r == null) return;
            double t = r.Elapsed;
            double left = Math.Max(0, r.PlannedSeconds - t);
            var speed = r.SpeedPercent();
            var times = r.Times();
            var cpu = r.CpuZones();
            var unknown = r.UnknownZones();
            var temps = r.Temperatures(cpu);
            var last = r.Samples.LastOrDefault();
            double maxC = ZoneCheck.Max(last, cpu);
            double ambient = ZoneCheck.Max(last, unknown);

            // Progress is elapsed over planned time, capped at 1. Math.Max keeps the divisor at
            // least 1 when the planned length is 0.
            progress.Set(
                last == null ? "Starting the load…" : "Testing · " + Fx.Clock(left) + " left" + (maxC >= Analyzer.HotC ? " · running hot" : ""),
                r.Demo ? "Demo: a recorded " + Fx.Minutes(r.PlannedSeconds) + " test of a laptop that overheats. In a real test every processor thread runs at full load."
                       : "All " + r.Threads + " processor threads at full load. Fans may get loud — that's normal. " + (!ZoneCheck.NoneUsable(r.Kinds) ? "It stops by itself at 97 °C" + (r.IsLaptop ? " or on battery below 20%" : "") + "." : r.IsLaptop ? "It stops by itself on battery below 20%." : "You can stop it at any time."),
                Math.Min(1, t / Math.Max(1, r.PlannedSeconds)),
                maxC >= Analyzer.HotC ? Tone.Warn : Tone.Info);

            bool hasCpuTemp = cpu.Count > 0;
            chart.Title = hasCpuTemp ? "Speed and temperature" : "Speed during the test";
            chart.EmptyText = "Waiting for the first readings…";
            chart.SetData(times, speed, temps, r.Samples.Select(s => s.GpuC).ToArray(), r.PlannedSeconds, hasCpuTemp, null, null);

            double gpuNow = last != null ? last.GpuC : double.NaN;
            if (Sample.Valid(gpuNow)) {
                // The peak is taken over the valid GPU readings so far; if there are none, the
                // current reading is used.
                double gpuMax = r.Samples.Select(s => s.GpuC).Where(Sample.Valid).DefaultIfEmpty(gpuNow).Max();
                liveGpu.Set(Fx.Deg(gpuNow), "°C", "Graphics card, peak " + Fx.DegUnit(gpuMax) + (Sample.Valid(last.GpuFanRpm) ? ", fan " + Fx.Deg(last.GpuFanRpm) + " rpm" : "") + ". Not the processor.", TempTone(gpuNow));
            } else liveGpu.Set("—", null, "Graphics card. No reading right now.");

            if (Sample.Valid(maxC)) {
                liveTemp.Label = "CPU temperature";
                // The peak is taken over the CPU temperature series. When it has no valid values,
                // the current reading is used.
                double peak = temps.Where(Sample.Valid).DefaultIfEmpty(maxC).Max();
                string sub = "Peak " + Fx.DegUnit(peak);
                double idleC = ZoneCheck.Max(r.Before, cpu);
                if (Sample.Valid(idleC)) sub += " · " + Fx.DegUnit(idleC) + " before";
                // The external tool is named only when its zone is among the CPU zones.
                if (!r.Demo && cpu.Contains(extIndex)) sub += " · via " + ExtText.Split(' ')[0];
                liveTemp.Set(Fx.Deg(maxC), "°C", sub, TempTone(maxC));
                liveTemp.Fraction = Math.Min(1, maxC / 100);
            } else if (Sample.Valid(ambient)) {
                liveTemp.Label = "Board sensor (ACPI)";
                liveTemp.Set(Fx.Deg(ambient), "°C", "Checking whether it follows the processor load…", Tone.Neutral);
                liveTemp.Fraction = null;
            } else {
                liveTemp.Label = "CPU temperature";
                liveTemp.Set("—", null, "No reading yet.", Tone.Neutral);
                liveTemp.Fraction = null;
            }

            // The current speed is the average of up to the last three valid speed values, capped
            // at 110%.
            var recent = speed.Skip(Math.Max(0, speed.Length - 3)).Where(Sample.Valid).ToList();
            if (recent.Count > 0) {
                double now = Math.Min(110, recent.Average());
                string extra;
                // During the first 15 s the start speed is still being measured, so no lowest
                // value or tone is given.
                if (t < 15) extra = "Measuring the start speed…";
                else {
                    var sm = Smoothed(speed);
                    // After 15 s the lowest smoothed speed is shown, which stops one slow sample
                    // from counting as a slowdown.
                    double low = sm.Where((v, i) => times[i] >= 15 && Sample.Valid(v)).DefaultIfEmpty(now).Min();
                    extra = "Lowest so far " + Fx.Pct(low) + ".";
                }
                // Tones: below 85% is bad, below 93% is a warning, otherwise good; 90% gives a
                // warning.
                liveSpeed.Set(Fx.Deg(now), "%", extra, t < 15 ? Tone.Neutral : now < 85 ? Tone.Bad : now < 93 ? Tone.Warn : Tone.Good);
                liveSpeed.Fraction = Math.Min(1, now / 100);
            } else {
                liveSpeed.Set("—", null, "Measuring…");
                liveSpeed.Fraction = null;
            }

            if (last != null && Sample.Valid(last.PerfPct) && r.BaseMhz > 0) {
                double mhz = r.BaseMhz * last.PerfPct / 100;
                liveClock.Set(Fx.Ghz(mhz), "GHz", Fx.Pct(last.PerfPct) + " of the " + Fx.BaseGhz(r.BaseMhz) + " base clock.");
            } else liveClock.Set("—", null, r.HasPerf ? "No reading yet." : "Not reported; speed comes from the work done.");
            if (last != null && Sample.Valid(last.LoadPct)) {
                // Under full load the processor should be near 100% busy, so a reading below 80%
                // is flagged.
                liveLoad.Set(Fx.Deg(last.LoadPct), "%", r.Threads + " threads busy.", last.LoadPct < 80 ? Tone.Warn : Tone.Neutral);
                liveLoad.Fraction = Math.Min(1, last.LoadPct / 100);
            } else {
                liveLoad.Set("—", null, r.Threads + " threads busy.");
                liveLoad.Fraction = null;
            }
        }

        /// <summary>
        /// Averages each point with valid neighbours up to two places on either side, using fewer
        /// at the start. Index 0 averages points 0 to 2, and index 5 averages 3 to 7. A point whose
        /// window holds no valid value becomes NaN.
        /// </summary>
        static double[] Smoothed(double[] v) {
            var o = new double[v.Length];
            for (int i = 0; i < v.Length; i++) {
                var n = v.Skip(Math.Max(0, i - 2)).Take(Math.Min(i, 2) + 3).Where(Sample.Valid).ToList();
                o[i] = n.Count == 0 ? double.NaN : n.Average();
            }
            return o;
        }

        /// <summary>
        /// At or above the hot threshold the tone is bad, and from 85 °C up to that threshold it is
        /// a warning.
        /// </summary>
        static Tone TempTone(double c) { return c >= Analyzer.HotC ? Tone.Bad : c >= 85 ? Tone.Warn : Tone.Neutral; }

        /* ── results view ────────────────────────────────────────────────────── */

        void ShowResults(TestResult res, HistoryEntry previous) {
            // Builds the results page from an analyzed result. previous is the history entry to
            // compare against and tells FillHistory whether the newest entry is this test.
            page = Page.Results;
            SetRunButton(false);
            runButton.Enabled = true;
            var m = Machine;
            SetSubtitle(m.DisplayName + " · " + res.VerdictText + (demo ? " · demo" : ""));

            // Advice gets a factory that turns a URL into a click action, plus the power-options
            // action, for its findings and recommendations.
            var adv = new Advice(res, m, Inches,
                url => () => Links.Open(this, url),
                () => OpenPowerOptions());

            var cards = new List<CardBase>();
            if (ResultNotice(res)) cards.Add(notice);

            // Spans are recalculated here because the window may have been resized while another
            // page was showing.
            UpdateSpans();
            score.Set(res.Score, null, res.VerdictText, res.Tone, adv.ScoreCaption());
            findings.SetItems(adv.Findings(previous));

            cards.Add(score);
            cards.Add(findings);

            var t = res.Run;
            // With clock counters the speeds are shown in GHz. Otherwise speed is work done, with
            // the start defined as 100% and the sustained speed as 100 minus the drop.
            if (res.SpeedFromCounter && Sample.Valid(res.StartMhz)) {
                resStart.Set(Fx.Ghz(res.StartMhz), "GHz", Fx.Pct(res.StartPerfPct) + " of the " + Fx.BaseGhz(t.BaseMhz) + " base clock, first 15 s.");
                // A drop under 0.5% reads as the same speed. Tests of 59 s or more describe the
                // sustained figure as the last 30 s.
                resSustained.Set(Fx.Ghz(res.SustainedMhz), "GHz", (res.DropPct < 0.5 ? "Same as the start" : "−" + Fx.Pct(res.DropPct) + " vs the start") + (res.Seconds >= 59 ? ", last 30 s." : ", at the end."), DropTone(res));
            } else {
                resStart.Set("100", "%", "Work done per second in the first 15 s.");
                resSustained.Set(Fx.Deg(100 - res.DropPct), "%", "Of the start speed, " + (res.Seconds >= 59 ? "last 30 s." : "at the end."), DropTone(res));
            }
            // The gauge is 1 minus the drop fraction, clamped to 0 to 1; a 12% drop gives 0.88.
            resSustained.Fraction = Math.Max(0, Math.Min(1, 1 - res.DropPct / 100));
            if (res.Temp == TempState.Real) {
                string sub = "Average " + Fx.DegUnit(res.AvgTemp) + (Sample.Valid(res.IdleTemp) ? " · " + Fx.DegUnit(res.IdleTemp) + " before" : "") + ".";
                resPeak.Set(Fx.Deg(res.PeakTemp), "°C", sub, TempTone(res.PeakTemp));
                resPeak.Fraction = Math.Min(1, res.PeakTemp / 100);
            }
            if (res.ThrottleAt.HasValue) {
                double ta = res.ThrottleAt.Value;
                // Times under 59.5 s are shown in seconds, later ones as a clock. A power-limit
                // cause is neutral, and a good verdict is shown as a warning here.
                resThrottle.Set(ta < 59.5 ? Fx.Deg(ta) : Fx.Clock(ta), ta < 59.5 ? "s" : "min", "After the start of full load.", res.Cause == Cause.PowerLimit ? Tone.Neutral : (res.Tone == Tone.Good ? Tone.Warn : res.Tone));
            } else resThrottle.Set("Never", null, "The speed held for the whole test.", Tone.Good);

            // Keeps the row at 12 columns with or without the peak temperature card.
            resStart.Span = resSustained.Span = resThrottle.Span = res.HasTemp ? 3 : 4;
            cards.Add(resStart);
            cards.Add(resSustained);
            if (res.HasTemp) cards.Add(resPeak);
            cards.Add(resThrottle);

            chart.Title = res.HasTemp ? "Speed and temperature during the test" : "Speed during the test";
            chart.EmptyText = "No readings.";
            chart.MaxPlotHeight = 300;
            // An early stop sizes the axis to the elapsed time rounded up to 10 s, at least 30: a
            // stop at 47 s gives 50, and one at 12 s gives 30. A full run uses the planned length,
            // or the actual length if it ran longer.
            double end = res.StoppedEarly ? Math.Max(30, Math.Ceiling(res.Seconds / 10) * 10) : Math.Max(t.PlannedSeconds, Math.Ceiling(res.Seconds));
            chart.SetData(res.Times, res.Speed, res.Temps, t.Samples.Select(s => s.GpuC).ToArray(), end, res.HasTemp,
                res.ThrottleAt, res.ThrottleAt.HasValue ? "Slowed down at " + Fx.Clock(res.ThrottleAt.Value) : null);
            cards.Add(chart);

            advice.SetItems(adv.Recommendations());
            cards.Add(advice);

            // The newest entry is this test unless it was not saved and is still the previous one.
            FillHistory(History.FirstOrDefault() != previous);
            historyCard.Span = 6;
            details.Clear();
            foreach (var kv in adv.Details()) details.Add(kv.Key, kv.Value);
            cards.Add(historyCard);
            cards.Add(details);

            // The start card is reused without its start buttons as a reminder to test again. A
            // cool verdict gets a different title.
            start.Set(res.Verdict == Verdict.Cool ? "Test again any time" : "Test again after cleaning",
                "Results are saved on this PC, so you can compare before and after. Use the same test length for a fair comparison.",
                null, null, false, null);
            cards.Add(start);

            // The parts card is added only for laptops with a known model name.
            if (m.IsLaptop && !string.IsNullOrEmpty(m.FriendlyModel)) {
                cta.Set("Keep your " + m.FriendlyModel + " running cool", "Fans, cooling pads and thermal paste — plus batteries, chargers and upgrades that fit this exact model.", "Find parts for this model", null);
                cta.PrimaryAction = () => Links.Open(this, SiteLinks.Go("laptop", SiteLinks.Machine(m)));
                cards.Add(cta);
            }
            cards.Add(tools);
            ShowCards(cards.ToArray());
        }

        /// <summary>
        /// A drop under 5% is good. A power-limit cause is neutral. Otherwise 20% or more is bad
        /// and anything less is a warning.
        /// </summary>
        static Tone DropTone(TestResult r) {
            if (r.DropPct < 5) return Tone.Good;
            if (r.Cause == Cause.PowerLimit) return Tone.Neutral;
            return r.DropPct >= 20 ? Tone.Bad : Tone.Warn;
        }

        /// <summary>
        /// Picks one notice for the results page in priority order: demo, heat stop, battery, then
        /// no temperature. It returns false when none applies.
        /// </summary>
        bool ResultNotice(TestResult res) {
            string kind = res.Run.IsLaptop ? "laptop" : "PC";
            if (demo) {
                notice.Set(Tone.Info,
                    "Demo data — a sample Dell G3 laptop with dusty fans. Nothing on this page was measured on your PC.",
                    DemoExitText, () => Defer(() => ExitDemo()));
                return true;
            }
            if (res.Run.StoppedBy == "heat") {
                notice.Set(Tone.Bad, "We stopped the test at " + Fx.DegUnit(Analyzer.StopC) + " to protect your " + kind + ". Its cooling needs attention — see what to do below.");
                return true;
            }
            if (res.Run.Power != null && res.Run.Power.OnBattery) {
                notice.Set(Tone.Warn, "This test ran on battery. Laptops limit their speed on battery — plug in and test again for the real picture.");
                return true;
            }
            if (!res.HasTemp) {
                notice.Set(Tone.Info, NoCpuTemp + " The verdict is based on the measured speed.",
                    "See a sample result", () => Defer(() => EnterDemo(0)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens Windows Power Options. The returned process handle is disposed right away, and a
        /// failure to start is shown in a message box.
        /// </summary>
        void OpenPowerOptions() {
            try {
                using (var p = Process.Start(new ProcessStartInfo("control.exe", "powercfg.cpl") { UseShellExecute = true })) { }
            } catch (Exception ex) {
                MessageBox.Show(this, "Could not open Power Options.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /* ── demo ────────────────────────────────────────────────────────────── */

        string DemoExitText { get { return realMachine != null ? "Back to my PC" : "Test my PC"; } }

        /// <summary>
        /// Builds the demo machine, result and history once and reuses them afterwards. The
        /// recorded demo result is placed first in the history.
        /// </summary>
        void EnsureDemoData() {
            if (demoMachine != null) return;
            demoMachine = Demo.Machine();
            demoResult = Analyzer.Analyze(Demo.Run(-1));
            demoHistory = new List<HistoryEntry> { HistoryEntry.From(demoResult) };
            demoHistory.AddRange(Demo.OlderRuns());
        }

        /// <summary>
        /// Switches to demo data, but not during a real test. Any demo replay is stopped first.
        /// Page 1 shows a run already 95 s in, page 2 the ready page, and any other value the
        /// results.
        /// </summary>
        void EnterDemo(int demoPage) {
            if (run != null && !run.Demo) return;
            StopLoad();
            run = null;
            EnsureDemoData();
            demo = true;
            runButton.Enabled = true;
            if (demoPage == 1) { run = Demo.Run(95); ShowRunning(); }
            else if (demoPage == 2) ShowReady();
            else ShowResults(demoResult, demoHistory[1]);
            ContentReady();
        }

        /// <summary>
        /// Replays recorded samples: a 100 ms timer adds one sample per tick, so the replay runs
        /// much faster than real time. The sampler keeps running, but OnSample ignores its readings
        /// during a demo run.
        /// </summary>
        void StartDemoRun() {
            EnsureDemoData();
            var r = Demo.Run(0);
            r.StartedAt = DateTime.Now;
            run = r;
            demoQueue = Demo.Samples();
            demoTimer = new System.Windows.Forms.Timer { Interval = 100 };
            demoTimer.Tick += (s, e) => DemoTick();
            demoTimer.Start();
            ShowRunning();
        }

        /// <summary>
        /// Stops the timer if the demo run has ended or been replaced, then appends the next
        /// recorded sample. The last one finishes the run with "time", which Finish handles as a
        /// demo.
        /// </summary>
        void DemoTick() {
            var r = run;
            if (r == null || !r.Demo || demoQueue == null) { StopLoad(); return; }
            if (r.Samples.Count < demoQueue.Count) r.Samples.Add(demoQueue[r.Samples.Count]);
            UpdateLive();
            Relayout();
            if (r.Samples.Count >= demoQueue.Count) Finish("time");
        }

        /// <summary>
        /// Leaves the demo: a machine never probed is probed now, an earlier real result is shown
        /// again, and otherwise the ready page appears. Only a demo run is cleared, so a real run
        /// is never touched here.
        /// </summary>
        void ExitDemo() {
            if (run != null && run.Demo) StopLoad();
            if (run != null && run.Demo) run = null;
            demo = false;
            if (realMachine == null) { Probe(); return; }
            if (realResult != null) { ShowResults(realResult, realPrevious); return; }
            ShowReady();
        }

        /// <summary>
        /// The load and keep-awake state are released before the window closes, and the run is
        /// cleared so Finish cannot save or show anything.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) {
            StopLoad();
            run = null;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The sampler is disposed only after the window has closed. PostSample checks IsDisposed
        /// and IsHandleCreated, so a sample posted in between is dropped.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            if (sampler != null) { sampler.Dispose(); sampler = null; }
            base.OnFormClosed(e);
        }
    }
}
