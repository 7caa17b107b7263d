using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
    /// <summary>
    /// Every reading the test uses: Windows' processor counters and ACPI thermal zones, a CPU
    /// temperature from a running monitor tool, and the GPU. The zones are fixed at Open: the ACPI
    /// zones by name, then one slot for the monitor tool (NaN while none answers).
    /// </summary>
    internal sealed class SensorSet : IDisposable
    {
        private const string Cimv2 = @"root\cimv2";
        private const string PerfQuery = "SELECT * FROM Win32_PerfFormattedData_Counters_ProcessorInformation WHERE Name='_Total'";
        private const string ZoneQuery = "SELECT * FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation";

        private readonly ExternalCpuSensor ext = new ExternalCpuSensor();
        private readonly GpuSensor gpu;
        private string[] zoneNames = new string[0];

        private SensorSet(GpuSensor gpu) { this.gpu = gpu; }

        public bool HasPerf { get; private set; }
        public bool HasPassive { get; private set; }
        public bool HasPerfLimit { get; private set; }
        public bool HasGpu { get { return gpu.Available; } }
        public int AcpiZoneCount { get { return zoneNames.Length; } }
        public int ExtIndex { get { return zoneNames.Length; } }
        public int ZoneCount { get { return zoneNames.Length + 1; } }

        /// <summary>E.g. "LibreHardwareMonitor (CPU Package)"; null while no tool answers.</summary>
        public string ExtDescription
        {
            get
            {
                string source = ext.Source, label = ext.Label;
                return source != null ? source + " (" + label + ")" : null;
            }
        }

        public static SensorSet Open()
        {
            var s = new SensorSet(GpuSensor.Open());
            var perf = Wmi.Query(Cimv2, PerfQuery, 2000).FirstOrDefault();
            s.HasPerf = Wmi.Str(perf, "PercentProcessorPerformance") != null;
            s.HasPerfLimit = Wmi.Str(perf, "PercentPerformanceLimit") != null;
            var zones = Wmi.Query(Cimv2, ZoneQuery, 2000);
            s.zoneNames = zones.Select(r => Wmi.Str(r, "Name")).Where(n => n != null)
                               .OrderBy(n => n, StringComparer.Ordinal).Distinct().ToArray();
            s.HasPassive = zones.Any(r => Wmi.Str(r, "PercentPassiveLimit") != null);
            return s;
        }

        /// <summary>A new sample of every reading now; Time and WorkRate are left to the caller.</summary>
        public Sample Read()
        {
            var s = new Sample { Zones = Enumerable.Repeat(double.NaN, ZoneCount).ToArray() };

            var perf = Rows(PerfQuery).FirstOrDefault();
            if (perf != null)
            {
                s.PerfPct = Wmi.Num(perf, "PercentProcessorPerformance");
                s.FreqMhz = Wmi.Num(perf, "ProcessorFrequency");
                s.LoadPct = Wmi.Num(perf, "PercentProcessorUtility");
                s.PerfLimit = Wmi.Num(perf, "PercentPerformanceLimit");
                s.PerfLimitFlags = Bits(Wmi.Num(perf, "PerformanceLimitFlags"));
            }

            foreach (var row in Rows(ZoneQuery))
            {
                // A zone that appeared after Open has no slot, but its limits still count.
                int i = Array.IndexOf(zoneNames, Wmi.Str(row, "Name"));
                double k = Wmi.Num(row, "HighPrecisionTemperature");
                if (i >= 0 && k > 0) s.Zones[i] = k / 10 - 273.15;
                double passive = Wmi.Num(row, "PercentPassiveLimit");
                if (Sample.Valid(passive) && !(passive >= s.PassiveLimit)) s.PassiveLimit = passive;
                s.ThrottleReasons |= Bits(Wmi.Num(row, "ThrottleReasons"));
            }

            s.Zones[ExtIndex] = ext.Read();
            foreach (double z in s.Zones)
                if (Sample.Valid(z) && !(z <= s.TempC)) s.TempC = z;

            double gc, fan;
            gpu.Read(out gc, out fan);
            s.GpuC = gc;
            s.GpuFanRpm = fan;
            return s;
        }

        private static int Bits(double v) { return Sample.Valid(v) ? unchecked((int)(long)v) : 0; }

        // While sampling, a failed query only leaves its readings NaN.
        private static List<Dictionary<string, object>> Rows(string wql)
        {
            try { return Wmi.Query(Cimv2, wql, 2000); }
            catch (Exception) { return new List<Dictionary<string, object>>(); }
        }

        public void Dispose()
        {
            ext.Dispose();
            gpu.Dispose();
        }
    }
}
