using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
    /// <summary>
    /// Finds a reading from whatever CPU hardware monitor is already running,
    /// rather than shipping a driver of our own. Sources, in order of preference:
    /// 
    /// 1. LibreHardwareMonitor / OpenHardwareMonitor publishing over WMI.
    /// 2. HWiNFO's shared-memory interface (Global\HWiNFO_SENS_SM2).
    /// 
    /// Readings outside 5..125 degC are treated as no reading.
    /// </summary>
    sealed class ExternalCpuSensor : IDisposable
    {
        public string Source { get; private set; }      // "LibreHardwareMonitor" | "OpenHardwareMonitor" | "HWiNFO" | null
        public string Label { get; private set; }

        // While no source is found, reprobe at a fixed 15 s cadence rather than
        // on every sample.
        private string wmiNamespace, wmiIdentifier;
        private MemoryMappedFile hwFile;
        private MemoryMappedViewAccessor hwView;
        private long hwValueOffset = -1;
        private double nextProbe;
        private int failures;

        // Preferred first: the package-level sensor. Averages are kept last.
        private static readonly string[] Preferred =
        {
            "cpu package", "core (tctl/tdie)", "cpu (tctl/tdie)", "tctl/tdie",
            "core (tctl)", "cpu (tctl)", "cpu die (average)", "core max",
            "cpu core", "core average"
        };

        /// <summary>Degrees C, or NaN when nothing publishes one.</summary>
        public double Read()
        {
            // While there is no source, samples between probes return NaN straight away.
            if (Source == null && AppClock.Seconds < nextProbe) return double.NaN;
            if (Source == null)
            {
                // This is set before probing, so a slow or failing probe is not repeated on the
                // next sample; WMI may wait up to 3 s.
                nextProbe = AppClock.Seconds + 15;
                Probe();
                if (Source == null) return double.NaN;
            }

            double v = double.NaN;
            // hwView is non-null only after a successful HWiNFO probe, so it picks the reader. Any
            // exception counts as a failed read.
            try { v = hwView != null ? ReadHwinfo() : ReadWmi(); }
            catch (Exception) { }

            if (v >= 5 && v <= 125) { failures = 0; return v; }
            // Three failed or out-of-range reads in a row drop the source. One valid read clears
            // the count.
            if (++failures >= 3) Reset(); // source vanished: go back to probing
            return double.NaN;
        }

        private void Probe()
        {
            try
            {
                if (ProbeWmi(@"root\LibreHardwareMonitor", "LibreHardwareMonitor")) return;
                if (ProbeWmi(@"root\OpenHardwareMonitor", "OpenHardwareMonitor")) return;
                ProbeHwinfo();
            }
            catch (Exception ex)
            {
                // Log so a failed probe is distinguishable from no sensor at all.
                KitProgram.LogError(ex);
                // This clears any half-opened HWiNFO mapping, so the next probe starts empty.
                Reset();
            }
        }

        private static int Rank(string name)
        {
            // Names match exactly after trimming and lowercasing. "CPU Package " ranks 0; a name
            // not in Preferred ranks -1.
            string n = (name ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < Preferred.Length; i++)
                if (n == Preferred[i]) return i;
            return -1;
        }

        private bool ProbeWmi(string ns, string source)
        {
            List<Dictionary<string, object>> rows = Wmi.Query(ns,
                "SELECT Name, Identifier, Value FROM Sensor WHERE SensorType='Temperature'", 3000);

            // Only rows whose Identifier contains "cpu" count, so a ranked name on other hardware
            // is ignored. OrderBy is stable, so on equal rank the first row in query order wins.
            var best = rows
                .Where(r => (Wmi.Str(r, "Identifier") ?? "").ToLowerInvariant().Contains("cpu") && Rank(Wmi.Str(r, "Name")) >= 0)
                .OrderBy(r => Rank(Wmi.Str(r, "Name"))).FirstOrDefault();
            if (best == null) return false;

            wmiNamespace = ns;
            wmiIdentifier = Wmi.Str(best, "Identifier");
            Source = source;
            Label = Wmi.Str(best, "Name");
            failures = 0;
            return true;
        }

        private double ReadWmi()
        {
            // Identifier is a path; backslashes and single quotes are escaped.
            string safe = (wmiIdentifier ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            var rows = Wmi.Query(wmiNamespace, "SELECT Value FROM Sensor WHERE Identifier='" + safe + "'", 2000);
            if (rows.Count == 0) return double.NaN;
            object v;
            // A row with no Value, or a null one, counts as a failed read.
            return rows[0].TryGetValue("Value", out v) && v != null
                ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : double.NaN;
        }

        // ---- HWiNFO shared memory ---------------------------------------------
        private void ProbeHwinfo()
        {
            try { hwFile = MemoryMappedFile.OpenExisting(@"Global\HWiNFO_SENS_SM2", MemoryMappedFileRights.Read); }
            catch (Exception) { hwFile = null; return; }   // not running - normal, not an error
            // Offset 0 with size 0 maps the whole file, so Capacity below is the full mapped size.
            hwView = hwFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);

            const uint Magic = 0x53695748; // 'HWiS'
            if (hwView.ReadUInt32(0) != Magic) { Reset(); return; }

            long sensorSection = hwView.ReadUInt32(32);
            long sensorEntrySize = hwView.ReadUInt32(36);
            long sensorCount = hwView.ReadUInt32(40);
            // Validate against the mapped view before any per-entry read.
            if (sensorEntrySize < 292 || sensorCount == 0 || sensorCount > 10000
                || sensorSection + sensorEntrySize * sensorCount > hwView.Capacity)
            { Reset(); return; }

            // Each entry is at least 292 bytes. That keeps the 128-byte name at +12 and the 8-byte
            // value at +284 (ending at byte 292) inside their own entry.
            int bestRank = int.MaxValue;
            for (long i = 0; i < sensorCount; i++)
            {
                long offset = sensorSection + i * sensorEntrySize;
                if (hwView.ReadUInt32(offset) != 1) continue; // temperature

                byte[] name = new byte[128];
                hwView.ReadArray(offset + 12, name, 0, 128);
                int end = Array.IndexOf(name, (byte)0);
                // The name ends at the first NUL, or takes all 128 bytes when there is none.
                string label = Encoding.ASCII.GetString(name, 0, end < 0 ? 128 : end);

                int rank = Rank(label);
                if (rank < 0) continue;

                // Lower rank = better.
                if (rank < bestRank)
                {
                    // The strict comparison keeps the earliest entry among equal ranks.
                    bestRank = rank;
                    hwValueOffset = offset + 284; // value_avg (double)
                    Label = label;
                }
            }
            // This is still -1 when no temperature entry has a ranked name, because probing only
            // runs from the initial state or after Reset.
            if (hwValueOffset < 0) { Reset(); return; }

            Source = "HWiNFO";
            failures = 0;
        }

        private double ReadHwinfo()
        {
            // The header is checked again on every read. A mismatch yields NaN, which counts
            // toward the three failures.
            if (hwView.ReadUInt32(0) != 0x53695748) return double.NaN;
            return hwView.ReadDouble(hwValueOffset);
        }

        private void Reset()
        {
            Source = null; Label = null;
            wmiNamespace = wmiIdentifier = null; hwValueOffset = -1;
            if (hwView != null) { hwView.Dispose(); hwView = null; }
            if (hwFile != null) { hwFile.Dispose(); hwFile = null; }
        }

        public void Dispose() { Reset(); }
    }
}
