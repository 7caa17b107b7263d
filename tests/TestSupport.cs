using System;
using System.Diagnostics;
using System.IO;
using LanmeLio.CoolCheck;

namespace CoolCheck.Tests
{
    /// <summary>Temporary folders, built runs and the program started as a user starts it.</summary>
    internal static class TestSupport
    {
        /// <summary>LocalApplicationData (history, logs) of the tests: a temporary folder, never the user's own.</summary>
        public static readonly string AppData = NewDir();

        static TestSupport()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "coolcheck-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Repo
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "CoolCheck.csproj"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>A run of one sample a second: rate(t) is the work rate, temp(t) the one CPU zone.</summary>
        public static TestRun Run(int seconds, Func<double, double> rate, Func<double, double> temp)
        {
            TestRun run = new TestRun { PlannedSeconds = seconds, StartedAt = DateTime.Now, BaseMhz = 2600, Threads = 8, LoadKind = StressLoad.Kind };
            bool zone = temp != null;
            run.ZoneCount = run.AcpiZones = zone ? 1 : 0;
            run.Kinds = zone ? new[] { ZoneKind.Cpu } : new ZoneKind[0];
            for (int i = 1; i <= seconds; i++)
                run.Samples.Add(new Sample { Time = i, WorkRate = rate(i), LoadPct = 100, Zones = zone ? new[] { temp(i) } : new double[0] });
            return run;
        }

        /// <summary>Runs the program with its command line and waits for it to close by itself.</summary>
        public static int Start(string args, string appData, string wmiFile, int timeoutSeconds)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CoolCheck.exe") + "\" " + args)
            {
                UseShellExecute = false
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = appData;
            psi.EnvironmentVariables["WMI_STANDIN_FILE"] = wmiFile ?? "";
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(timeoutSeconds * 1000))
                {
                    p.Kill();
                    throw new TimeoutException("The program did not close by itself: " + args);
                }
                return p.ExitCode;
            }
        }
    }
}
