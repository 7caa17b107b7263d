/*
 * Builds a fixed, repeatable demo: a machine description, power state and plan, an idle baseline
 * sample, 180 synthetic one-second samples of a trial that heats up and then loses speed, and two
 * earlier history entries. Run assembles a TestRun from these parts and can cut the sample list
 * down to its first count samples. Samples reseeds its generator on every call, so each call
 * returns the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
	// Demo data and synthetic trial generation
	// --------------------------------------------------------------

	internal static class Demo
	{
		public const int Seconds = 180;
		/// <summary>
		/// Serves as the machine's CpuMaxMhz, as every sample's FreqMhz and as the run's BaseMhz,
		/// so the demo reports a constant frequency.
		/// </summary>
		public const double BaseMhz = 2_592; // CPU max MHz in Demo.Machine
		public const double StartMhz = 4_000;
		public const double Inches = 15.6;

		public static MachineInfo Machine()
		{
			return new MachineInfo
			{
				Manufacturer = "Dell Inc.", Model = "G3 3590", Family = "G Series", ProductCode = "G3 3590",
				IsLaptop = true, HasBattery = true,
				OsName = "Microsoft Windows 11 Home", OsVersion = "10.0.22631", OsBuild = 22631,
				OsDisplayVersion = "23H2", Is64BitOs = true,
				CpuName = "Intel Core i7-9750H @ 2.60GHz", CpuCores = 6, CpuThreads = 12, CpuMaxMhz = (uint)BaseMhz,
				TotalRamBytes = 17_179_869_184L,
			};
		}

		public static PowerInfo Power()
		{
			return new PowerInfo { HasBattery = true, OnBattery = false, BatteryPercent = 100 };
		}

		public static PowerPlan Plan()
		{
			return PowerPlan.Named("Balanced", PlanKind.Balanced);
		}

		public static Sample Idle(double time)
		{
			return new Sample
			{
				Time = time, PerfPct = 52, FreqMhz = BaseMhz, LoadPct = 4,
				TempC = 47, Zones = new[] { 47.0 }, PassiveLimit = 100, PerfLimit = 100,
				GpuC = 44,
			};
		}

		// A finished trial's samples, seeded so successive runs look
		// alike
		// -----------------------------------------------------------

		public static TestRun Run(int count)
		{
			// StartedAt is set four minutes back from now, and Before is the idle sample at time
			// zero.
			var run = new TestRun
			{
				Demo = true,
				PlannedSeconds = Seconds,
				StartedAt = DateTime.Now.AddMinutes(-4),
				Before = Idle(0),
				HasPerf = true, ZoneCount = 1, Kinds = new[] { ZoneKind.Cpu }, TempSource = "ACPI thermal zone", AcpiZones = 1,
				HasGpu = true, BaseMhz = BaseMhz, Threads = 12,
				LoadKind = StressLoad.Kind,
				Power = Power(), Plan = Plan(), IsLaptop = true,
			};

			var all = Samples();
			// A negative count takes all 180 samples; otherwise it takes the first count, capped
			// at the list length, so 500 also yields 180.
			run.Samples.AddRange(count < 0 ? all : all.GetRange(0, Math.Min(count, all.Count)));
			return run;
		}

		public static List<Sample> Samples()
		{
			// The fixed seed makes the jitter repeat, but only while the order and number of
			// jitter calls stay the same; adding or moving a call shifts every later value.
			var rnd = new Random(20261128);
			Func<double, double> jitter = amount => (rnd.NextDouble() * 2 - 1) * amount;

			var samples = new List<Sample>();
			double start = 154.320987654321;
			for (int i = 1; i <= Seconds; i++)
			{
				double s = i;
				double perf, temp;
				// For the first 40 seconds, speed holds near 100 and temperature climbs from 47
				// toward 96 with a 12.5 s time constant: at s=1 it is about 50.8, and at s=40
				// about 94.
				if (s < 41)
				{
					perf = 100 + jitter(1);
					temp = 47 + 49 * (1 - Math.Exp(-s / 12.5)) + jitter(0.6);
				}
				else
				{
					// From 41 s on, u decays from 1 with a 7 s time constant, so speed falls from
					// about 99 toward 68 with a small wobble, while temperature hovers around
					// 94.4.
					double u = Math.Exp(-(s - 41) / 7);
					perf = 68 + 31 * u + 2.6 * Math.Sin(s / 3.7) + jitter(1.6);
					temp = 94.4 + 1.3 * Math.Sin(s / 3.7 + 1.2) + jitter(0.5);
				}
				temp = Math.Min(96.4, temp);

				// Throttling is marked only from 42 s and only at 94.2 °C or more; such samples
				// get bit 0 in ThrottleReasons and a passive limit near 82.
				bool limiting = s >= 42 && temp >= 94.2;
				samples.Add(new Sample
				{
					Time = s,
					PerfPct = start * perf / 100,
					FreqMhz = BaseMhz,
					LoadPct = Math.Min(100, 99.4 + jitter(0.5)),
					TempC = temp,
					Zones = new[] { temp },
					PassiveLimit = limiting ? 82 + jitter(6) : 100,
					ThrottleReasons = limiting ? 0b01 : 0,
					PerfLimit = s >= 41 ? Math.Min(99, 70 + jitter(4)) : 100,
					PerfLimitFlags = s >= 41 ? 0b10 : 0,
					WorkRate = 1.85e9 * perf / 100 * (1 + jitter(0.01)),
					GpuC = 44 + 19 * (1 - Math.Exp(-s / 55)) + jitter(0.4),
				});
			}

			return samples;
		}

		// Earlier trials for History
		// -----------------------------------------------

		public static List<HistoryEntry> OlderRuns()
		{
			DateTime now = DateTime.Now;
			return new List<HistoryEntry>
			{
				new HistoryEntry
				{
					// The dates are relative to today's date, so the two entries always lie 63 and
					// 212 days back.
					When = now.Date.AddDays(-63).AddHours(19).AddMinutes(12), Seconds = Seconds,
					Score = 51, Verdict = Verdict.Throttling, HasTemp = true, Drop = 14.6,
					PeakTemp = 94, AvgTemp = 90.5, StartMhz = StartMhz, SustainedMhz = 3_416,
					Plan = "Balanced", StoppedBy = "time",
				},
				new HistoryEntry
				{
					When = now.Date.AddDays(-212).AddHours(10).AddMinutes(40), Seconds = 60,
					Score = 78, Verdict = Verdict.Warm, HasTemp = true, Drop = 3.1,
					PeakTemp = 89, AvgTemp = 84.2, StartMhz = StartMhz, SustainedMhz = 3_876,
					Plan = "Balanced", StoppedBy = "time",
				},
			};
		}
	}
}
