using System;

namespace LanmeLio.CoolCheck
{
    internal enum ZoneKind { Unknown, Cpu, NotCpu }

    internal enum Verdict { Cool, Warm, Throttling, Heavy }

    internal enum Cause { None, Heat, PowerLimit, Battery, Unknown }

    /// <summary>
    /// Real: a CPU zone was read. Absent: zones exist but none follows the CPU. Unreadable: none at all.
    /// </summary>
    internal enum TempState { Real, Absent, Unreadable }

    /// <summary>Every reading taken at one moment; NaN where nothing was read.</summary>
    internal sealed class Sample
    {
        public double Time = double.NaN;
        public double PerfPct = double.NaN;      // % of base performance, above 100 in turbo
        public double FreqMhz = double.NaN;
        public double LoadPct = double.NaN;
        public double TempC = double.NaN;
        public double PassiveLimit = double.NaN;
        public double PerfLimit = double.NaN;
        public double WorkRate = double.NaN;     // work done per second
        public double GpuC = double.NaN;
        public double GpuFanRpm = double.NaN;
        public double[] Zones;                   // °C a zone, NaN = no reading
        public int ThrottleReasons;
        public int PerfLimitFlags;

        public static bool Valid(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        public Sample Copy(double time)
        {
            Sample s = (Sample)MemberwiseClone();
            s.Time = time;
            s.Zones = Zones != null ? (double[])Zones.Clone() : null;
            return s;
        }
    }
}
