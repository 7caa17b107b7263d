/*
 * Exercises the window layout and the advice built from analysis results. Card placement is
 * checked directly through the static layout method. The power options action is reached through a
 * private method by reflection, with a stub directory first on PATH. Advice callbacks record each
 * opened link into a shared list, so the order of the actions can be asserted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using LanmeLio.CoolCheck;
using LanmeLio.Kit;
using Xunit;

namespace CoolCheck.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ACardWrapsWhenItsSpanNoLongerFits()
        {
            // Spans 3 and 9 share the first row, and both take its tallest height of 300. The next
            // row starts at 300 + 16 = 316, and its three cards take 80. The 6 starts a row at 316
            // + 80 + 16 = 412, and the 8 wraps to X 0 at 412 + 40 + 16 = 468.
            List<Rectangle> r = AppWindow.Place(new[] { 3, 9, 4, 4, 4, 6, 8 }, new[] { 100, 300, 50, 80, 60, 40, 70 }, 1000, 16);
            Assert.Equal(new[] { 0, 0, 316, 316, 316, 412, 468 }, r.Select(x => x.Y));
            Assert.Equal(new[] { 300, 300, 80, 80, 80, 40, 70 }, r.Select(x => x.Height));
            // The last card of a full row ends exactly at the 1000 width, and neighbours sit one
            // 16 gap apart.
            Assert.Equal(1000, r[1].Right);
            Assert.Equal(r[1].X, r[0].Right + 16);
            Assert.Equal(1000, r[4].Right);
            Assert.Equal(0, r[6].X);
        }

        [Fact]
        public void PowerOptionsOpenTheControlPanel()
        {
            string log = Path.Combine(TestSupport.NewDir(), "control.log");
            Environment.SetEnvironmentVariable("CONTROL_LOG", log);
            // Putting the stubs directory first on PATH means a command there is found before the
            // system one, and the test then waits for the file named by CONTROL_LOG.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestSupport.Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (MainWindow window = new MainWindow(false, 0, 0, 0))
                typeof(MainWindow).GetMethod("OpenPowerOptions", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
            // The file is polled up to 50 times at 100 ms, about five seconds, before it is read.
            for (int i = 0; i < 50 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains("powercfg.cpl", File.ReadAllText(log));
        }
    }

    public class AdviceTests
    {
        /// <summary>
        /// It is static and shared by every test in the class, so it is cleared before the actions
        /// whose order is checked.
        /// </summary>
        static readonly List<string> Opened = new List<string>();

        static Advice For(TestResult r, MachineInfo m)
        {
            // Each link callback returns an action that records its URL, and the power options
            // callback records a fixed label. The 15.6 is the size that appears in the cooling pad
            // link.
            return new Advice(r, m, 15.6, url => () => Opened.Add(url), () => Opened.Add("power options"));
        }

        static TestResult Result(bool laptop, Func<double, double> temp)
        {
            // Every result built here has the same 30% slowdown from t = 40 and a Balanced plan,
            // so only the laptop flag and the temperature vary.
            TestRun run = TestSupport.Run(120, t => t <= 40 ? 100 : 70, temp);
            run.IsLaptop = laptop;
            run.Plan = PowerPlan.Named("Balanced", PlanKind.Balanced);
            return Analyzer.Analyze(run);
        }

        [Fact]
        public void AnOverheatingLaptopIsToldToCleanItFirst()
        {
            // A heat-caused slowdown on a laptop puts cleaning first and leaves the turbo boost
            // item last as a stopgap.
            Advice advice = For(Result(true, t => t <= 40 ? 50 + t : 93), Demo.Machine());
            List<Item> items = advice.Recommendations();
            Assert.Equal(new[] { "Clean the vents and fans", "Fresh thermal paste", "Replacement fan for the Dell G3 3590", "Use a cooling pad",
                "Keep it on a hard, flat surface", "Quick fix until it's cleaned: turn off turbo boost" }, items.Select(i => i.Title));

            Opened.Clear();
            // Only items that carry an action are run, so the five recorded entries come from six
            // items.
            foreach (Item i in items.Where(i => i.Action != null)) i.Action();
            Assert.Equal(new[] { "https://lanmelio.com/go/guide?topic=laptop-overheating", "https://lanmelio.com/go/thermal-paste",
                "https://lanmelio.com/go/fan?maker=Dell%20Inc.&model=G3%203590", "https://lanmelio.com/go/cooling-pad?inches=15.6", "power options" }, Opened);
        }

        [Fact]
        public void ACoolDesktopGetsUpkeepAdvice()
        {
            // Full speed, a constant 60 and no machine info yield desktop upkeep advice only, all
            // of it informational.
            TestRun run = TestSupport.Run(120, t => 100, t => 60);
            run.Plan = PowerPlan.Named("High performance", PlanKind.HighPerformance);
            List<Item> items = For(Analyzer.Analyze(run), null).Recommendations();
            Assert.Equal(new[] { "Dust the case twice a year", "Check the processor cooler", "Fresh thermal paste", "Give the case room to breathe", "Power plan: High performance" },
                items.Select(i => i.Title));
            Assert.All(items, i => Assert.Equal(Tone.Info, i.Tone));
        }

        [Fact]
        public void FindingsExplainTheCauseAndCompareWithTheLastTest()
        {
            TestResult heat = Result(true, t => t <= 40 ? 50 + t : 93);
            // The previous entry scored 80 over 60 seconds, which gives the value 80 → 39 and the
            // caution about a 1-minute test.
            List<Item> items = For(heat, Demo.Machine()).Findings(new HistoryEntry { When = DateTime.Now.AddDays(-3), Seconds = 60, Score = 80, Verdict = Verdict.Warm, HasTemp = true, Drop = 2 });
            Assert.Equal(new[] { "Slowed down by 30% under load", "CPU peak 93 °C, average 88 °C", "Cause: heat (thermal throttling)", "Worse than your last test" },
                items.Select(i => i.Title));
            Assert.Equal("80 → 39", items[3].Value);
            Assert.Contains("It was a 1-minute test, so compare with care.", items[3].Body);

            // With only a placeholder zone there is no CPU sensor, so the cause reads heat or
            // power limit and the temperature item explains that only a board sensor is offered.
            TestRun run = TestSupport.Run(120, t => t <= 40 ? 100 : 70, t => 27.85);
            run.Kinds = new[] { ZoneKind.NotCpu };
            items = For(Analyzer.Analyze(run), null).Findings(null);
            Assert.Equal(new[] { "Slowed down by 30% under load", "CPU temperature not available", "Cause: heat or power limit" }, items.Select(i => i.Title));
            Assert.StartsWith("Windows only offers a board sensor", items[1].Body);
        }
    }
}
