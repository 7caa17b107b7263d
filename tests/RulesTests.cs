/*
 * Checks the analysis rules on synthetic runs built from a function of time for work speed and an
 * optional one for temperature, asserting the cause, verdict and score the analyzer derives. Zone
 * tests feed raw per-zone readings to decide which sensor is the processor. Run tests pin how the
 * speed baseline is taken and when a hardware counter replaces the measured work rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.CoolCheck;
using LanmeLio.Kit;
using Xunit;

namespace CoolCheck.Tests
{
    public class AnalyzerTests
    {
        /// <summary>
        /// Full speed through t = 40, then 70, so every run built on it shows a 30% drop starting
        /// at 40.
        /// </summary>
        static double Slows(double t) { return t <= 40 ? 100 : 70; }

        [Fact]
        public void HeatAtTheSlowdownIsThermalThrottling()
        {
            // Temperature climbs as 50 + t to 90 at t = 40 and then holds 93, so the slowdown
            // coincides with the hottest stretch.
            TestResult r = Analyzer.Analyze(TestSupport.Run(120, Slows, t => t <= 40 ? 50 + t : 93));
            Assert.Equal(30, r.DropPct, 6);
            Assert.Equal(40, r.ThrottleAt);
            Assert.Equal(Cause.Heat, r.Cause);
            Assert.Equal(Verdict.Heavy, r.Verdict);
            // The drop matches the power-limit case below, but heat puts it in the Heavy band at
            // 39 instead of 64.
            Assert.Equal(39, r.Score);
        }

        [Fact]
        public void ACoolSlowdownIsAPowerLimitAndCountsLess()
        {
            // Temperature only drifts from 60 to 72 over 120 seconds, so the 30% slowdown is not
            // put down to heat.
            TestResult r = Analyzer.Analyze(TestSupport.Run(120, Slows, t => 60 + t * 0.1));
            Assert.Equal(Cause.PowerLimit, r.Cause);
            Assert.Equal(Verdict.Throttling, r.Verdict);
            Assert.Equal(64, r.Score);
        }

        [Fact]
        public void WithoutTemperatureTheBatteryOrNothingExplainsIt()
        {
            // A null temperature function leaves nothing readable, so the battery power state is
            // the only remaining explanation.
            TestRun run = TestSupport.Run(120, Slows, null);
            run.Power = new PowerInfo { HasBattery = true, OnBattery = true, BatteryPercent = 60 };
            TestResult r = Analyzer.Analyze(run);
            Assert.Equal(TempState.Unreadable, r.Temp);
            Assert.Equal(Cause.Battery, r.Cause);
            Assert.Equal(Verdict.Throttling, r.Verdict);

            // A steady reading from a zone marked NotCpu counts as no CPU sensor at all rather
            // than an unreadable one. With nothing to blame, the slowdown is judged Heavy and
            // every temperature becomes NaN.
            run = TestSupport.Run(120, Slows, t => 27.85);
            run.Kinds = new[] { ZoneKind.NotCpu };
            r = Analyzer.Analyze(run);
            Assert.Equal(TempState.Absent, r.Temp);
            Assert.Equal(Cause.Unknown, r.Cause);
            Assert.Equal(Verdict.Heavy, r.Verdict);
            Assert.True(r.Temps.All(double.IsNaN));
        }

        [Fact]
        public void AHeatStopCountsUndecidedZonesAsTheCpu()
        {
            // Speed never drops while temperature rises as 85 + t to 97 at t = 12, so the heat
            // cause comes only from the stop reason.
            TestRun run = TestSupport.Run(12, t => 100, t => 85 + t);
            run.Kinds = new[] { ZoneKind.Unknown };
            run.StoppedBy = "heat";
            TestResult r = Analyzer.Analyze(run);
            Assert.Equal(TempState.Real, r.Temp);
            Assert.Equal(97, r.PeakTemp);
            Assert.Equal(Cause.Heat, r.Cause);
            Assert.Equal(Verdict.Heavy, r.Verdict);
            Assert.Equal(39, r.Score);
        }

        [Fact]
        public void TheScoreStaysInsideItsVerdictsBand()
        {
            // Peaks at 70 with no slowdown, which gives Cool and the full 100.
            TestResult cool = Analyzer.Analyze(TestSupport.Run(60, t => 100, t => 60 + t / 6));
            Assert.Equal(Cause.None, cool.Cause);
            Assert.Equal(Verdict.Cool, cool.Verdict);
            Assert.Equal(100, cool.Score);

            // Peaks at 85 with no slowdown, which gives Warm at 84.
            TestResult warm = Analyzer.Analyze(TestSupport.Run(60, t => 100, t => 70 + t / 4));
            Assert.Equal(Verdict.Warm, warm.Verdict);
            Assert.Equal(84, warm.Score);
        }
    }

    public class ZoneCheckTests
    {
        static List<Sample> Readings(params double[][] zones)
        {
            return zones.Select(z => new Sample { LoadPct = 100, Zones = z }).ToList();
        }

        [Fact]
        public void AtIdleOnlyAFlatPlaceholderIsRuledOut()
        {
            ZoneKind[] kinds = ZoneCheck.Fresh(3);
            // The first zone only wanders between 27.8 and 27.9, the second sits near 45, and the
            // third holds 29.95 but has one NaN reading.
            var idle = Readings(new[] { 27.9, 45.0, 29.95 }, new[] { 27.85, 45.1, 29.95 }, new[] { 27.8, 45.0, double.NaN });
            Assert.True(ZoneCheck.AtIdle(kinds, idle));
            // Only the first zone is ruled out, and the others stay Unknown for the load check.
            Assert.Equal(new[] { ZoneKind.NotCpu, ZoneKind.Unknown, ZoneKind.Unknown }, kinds);
        }

        [Fact]
        public void UnderLoadAZoneThatRisesIsTheCpu()
        {
            // Zone 0 rises 0.2 per sample from 50 to 53.8, zone 1 holds 40, and zone 2 is already
            // the CPU.
            var samples = Enumerable.Range(0, 20).Select(i => new Sample { LoadPct = 100, Zones = new[] { 50.0 + i * 0.2, 40.0, 60.0 } }).ToList();
            ZoneKind[] kinds = { ZoneKind.Unknown, ZoneKind.Unknown, ZoneKind.Cpu };

            // With the last argument false, nothing is reclassified and the call reports no
            // change.
            Assert.False(ZoneCheck.UnderLoad(kinds, samples, 20, false));
            Assert.Equal(ZoneKind.Unknown, kinds[0]);

            Assert.True(ZoneCheck.UnderLoad(kinds, samples, 20, true));
            // The rising zone becomes the CPU and the flat one is ruled out, while the existing
            // Cpu mark is kept.
            Assert.Equal(new[] { ZoneKind.Cpu, ZoneKind.NotCpu, ZoneKind.Cpu }, kinds);

            ZoneKind[] quiet = ZoneCheck.Fresh(3);
            foreach (Sample s in samples) s.LoadPct = 40;
            // At 40% load with a third argument of 60, no zone is reclassified.
            Assert.False(ZoneCheck.UnderLoad(quiet, samples, 60, true));
        }
    }

    public class TestRunTests
    {
        [Fact]
        public void TheBaselineSkipsTheSlowestFifthOfTheStart()
        {
            // Index 2 holds the t == 3 sample, so a rate of 10 against a baseline of 100 reads as
            // 10%, and the 500 spike does not lift the baseline.
            TestRun run = TestSupport.Run(30, t => t == 1 ? 500 : t == 3 ? 10 : 100, null);
            Assert.Equal(100, run.Baseline(), 6);
            double[] speed = run.SpeedPercent();
            Assert.Equal(10, speed[2], 6);

            run.Samples[5].WorkRate = 0;
            Assert.True(double.IsNaN(run.SpeedPercent()[5]));
        }

        [Fact]
        public void AShortRunTakesItsFirstSamples()
        {
            TestRun run = new TestRun();
            foreach (double t in new[] { 0.5, 1.0, 1.5, 16, 17 })
                run.Samples.Add(new Sample { Time = t, WorkRate = t * 10 });
            // The rates are 5, 10, 15, 160 and 170, so the slowest is dropped and the other four
            // average to 88.75.
            Assert.Equal((10 + 15 + 160 + 170) / 4.0, run.Baseline(), 6);
        }

        [Fact]
        public void TheCounterIsTheSpeedOnlyWhenItAnsweredMostSamples()
        {
            TestRun run = TestSupport.Run(10, t => 1000, null);
            run.HasPerf = true;
            for (int i = 0; i < 10; i++) run.Samples[i].PerfPct = i < 8 ? 120 : double.NaN;
            Assert.True(run.SpeedFromCounter);
            Assert.Equal(120, run.Baseline(), 6);

            // With 0.5 at sample 7 the counter no longer qualifies, and the baseline falls back to
            // the work rate of 1000.
            run.Samples[7].PerfPct = 0.5;
            Assert.False(run.SpeedFromCounter);
            Assert.Equal(1000, run.Baseline(), 6);
        }
    }
}
