/*
 * Gives TestSupport.Start the command-line switches, a data folder and, outside demo mode, the
 * laptop rows file, then checks what the program leaves behind: the PNG capture, history.json and
 * last-run.csv. A second group drives StressLoad and Sampler directly. It shares the wmi
 * collection because the sampler reads the process-wide WMI_STANDIN_FILE setting.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using LanmeLio.CoolCheck;
using LanmeLio.Kit;
using Xunit;

namespace CoolCheck.Tests
{
    /// <summary>The program started from its command line, as a user starts it, under the WMI stand-in.</summary>
    public class ProgramTests
    {
        static string Laptop { get { return Path.Combine(TestSupport.Repo, "stubs", "laptop.wmi.txt"); } }

        /// <summary>
        /// Single makes the test fail unless the folder holds exactly one PNG.
        /// </summary>
        static string Png(string dir) { return Directory.GetFiles(dir, "*.png").Single(); }

        [Fact]
        public void EachDemoPageIsCapturedAndTheWindowCloses()
        {
            var pages = new string[3];
            for (int page = 0; page < 3; page++)
            {
                string shots = TestSupport.NewDir();
                TestSupport.Start("--demo " + page + " --capture \"" + shots + "\"", TestSupport.NewDir(), null, 90);
                // The bytes become Base64 text so Distinct can compare them. Three distinct
                // strings mean each page produced a different image.
                pages[page] = Convert.ToBase64String(File.ReadAllBytes(Png(shots)));
            }
            Assert.Equal(3, pages.Distinct().Count());
        }

        [Fact]
        public void TheReadyPageComesUpAfterTheProbe()
        {
            string shots = TestSupport.NewDir(), data = TestSupport.NewDir();
            TestSupport.Start("--capture \"" + shots + "\"", data, Laptop, 90);
            Png(shots);
            // Reaching the ready page alone leaves no history.json behind.
            Assert.False(File.Exists(Path.Combine(data, "LanmeLio", "CoolCheck", "history.json")));
        }

        [Fact]
        public void AnAutomaticTestIsAnalysedKeptAndCaptured()
        {
            string shots = TestSupport.NewDir(), data = TestSupport.NewDir();
            TestSupport.Start("--test 25 --capture \"" + shots + "\"", data, Laptop, 150);
            Png(shots);

            string dir = Path.Combine(data, "LanmeLio", "CoolCheck");
            var runs = Json.Arr(Json.Parse(File.ReadAllText(Path.Combine(dir, "history.json"))), "runs");
            // A 25-second test must keep exactly one run lasting 24 to 27 seconds, ended by its
            // time limit.
            Assert.InRange(Json.Num(runs.Single(), "seconds").Value, 24, 27);
            Assert.Equal("time", Json.Str(runs[0], "stoppedBy"));

            string[] csv = File.ReadAllLines(Path.Combine(dir, "last-run.csv"));
            // Between 15 and 27 data rows follow the header for the 25-second run.
            Assert.InRange(csv.Length - 1, 15, 27);
            int rate = Array.IndexOf(csv[0].Split(','), "WorkRate");
            // The column is found by its header name. Skip(5) passes the header and the first four
            // samples; every later WorkRate cell must parse and be positive, so an empty cell also
            // fails.
            Assert.True(csv.Skip(5).All(row => double.Parse(row.Split(',')[rate], System.Globalization.CultureInfo.InvariantCulture) > 0));
        }
    }

    [Collection("wmi")]
    public class LoadTests
    {
        [Fact]
        public void TheLoadCountsItsWorkUntilItIsStopped()
        {
            StressLoad load = new StressLoad(2);
            Assert.Equal(0, load.Total());
            load.Start();
            Thread.Sleep(300);
            double first = load.Total();
            Thread.Sleep(300);
            // While the load runs, Total must start positive and keep growing.
            Assert.True(load.Total() > first && first > 0);
            load.Stop();
            Thread.Sleep(300);
            double stopped = load.Total();
            Thread.Sleep(300);
            // Two readings 300 ms apart after Stop must be equal, so nothing is counted once the
            // load has stopped.
            Assert.Equal(stopped, load.Total());
        }

        [Fact]
        public void TheSamplerReportsTheWorkDonePerSecond()
        {
            double total = 0;
            var samples = new BlockingCollection<Sample>();
            using (Sampler sampler = new Sampler(SensorSet.Open(), () => Volatile.Read(ref total), samples.Add))
            {
                sampler.Start();
                Sample idle = samples.Take();
                // Each Take waits for the next sample, so each change of total lands between two
                // samples.
                Volatile.Write(ref total, 3000);
                Sample busy = samples.Take();
                Volatile.Write(ref total, 500);
                Sample fresh = samples.Take();

                Assert.Equal(0, idle.WorkRate);
                // Rate times interval must give back the added work: 3000 counted between the idle
                // and busy samples.
                Assert.InRange(busy.WorkRate * (busy.Time - idle.Time), 2999, 3001);
                // Dropping the total from 3000 to 500 must read as 500 of new work, not minus
                // 2500, so a smaller total counts as a fresh start.
                Assert.InRange(fresh.WorkRate * (fresh.Time - busy.Time), 499, 501);
            }
        }
    }
}
