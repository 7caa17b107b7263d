using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.CoolCheck
{
    internal static class ZoneCheck
    {
        // Readings that mean "no sensor answering".  A zone that sits at one of these
        // for the whole run is not measuring the CPU.
        static readonly double[] Placeholders = { 27.85, 29.95, 39.95 };

        /// <summary>
        /// A reading within 0.25 °C of a placeholder counts as one, so 28.0 matches 27.85.
        /// </summary>
        public static bool IsPlaceholder(double c) { return Placeholders.Any(p => Math.Abs(c - p) <= 0.25); }

        public static ZoneKind[] Fresh(int count) { return new ZoneKind[Math.Max(0, count)]; }

        static List<double> Values(IEnumerable<Sample> samples, int z)
        {
            // Samples whose zone array is too short or whose reading is invalid are skipped, so a
            // zone can have fewer values than there are samples.
            return samples.Where(s => s.Zones != null && s.Zones.Length > z && Sample.Valid(s.Zones[z]))
                          .Select(s => s.Zones[z]).ToList();
        }

        // Taken at the idle baseline.  Does not need a CPU temperature to work: a zone
        // that is pinned at a placeholder reading for the whole of a calm machine is
        // not reporting real temperatures.
        public static bool AtIdle(ZoneKind[] kinds, IList<Sample> samples)
        {
            bool changed = false;
            for (int z = 0; z < kinds.Length; z++)
            {
                if (kinds[z] != ZoneKind.Unknown) continue;
                var vals = Values(samples, z);
                // Only zones still Unknown are judged, and only with at least 3 readings. The
                // spread must stay under 0.2 °C: 29.9, 30.0, 29.95 averages 29.95 and marks the
                // zone NotCpu.
                if (vals.Count < 3) continue;
                if (vals.Max() - vals.Min() >= 0.2) continue;
                if (IsPlaceholder(vals.Average())) { kinds[z] = ZoneKind.NotCpu; changed = true; }
            }
            return changed;
        }

        public static bool UnderLoad(ZoneKind[] kinds, IList<Sample> samples, double elapsed, bool final)
        {
            // Needs 25 s of load while running and 15 s on the final pass. If there are no load
            // readings at all, the check goes ahead.
            if (elapsed < (final ? 15 : 25)) return false;
            var load = samples.Select(s => s.LoadPct).Where(Sample.Valid).ToList();
            if (load.Count > 0 && load.Average() < 70) return false;

            bool changed = false;
            for (int z = 0; z < kinds.Length; z++)
            {
                var vals = Values(samples, z);
                // Below 5 readings a zone keeps Cpu and otherwise becomes NotCpu, so Unknown does
                // not survive this pass. A rise of 2 °C or more marks the CPU.
                ZoneKind next = vals.Count < 5 ? (kinds[z] == ZoneKind.Cpu ? ZoneKind.Cpu : ZoneKind.NotCpu)
                              : (vals.Max() - vals.Min() >= 2 ? ZoneKind.Cpu : ZoneKind.NotCpu);
                if (kinds[z] == ZoneKind.Cpu) next = ZoneKind.Cpu;          // never undecide a zone we saw respond

                if (next != kinds[z]) { kinds[z] = next; changed = true; }
            }
            return changed;
        }

        // The hottest of the zones that look like the CPU.
        public static double Max(Sample s, IEnumerable<int> zones)
        {
            // Stays NaN when no listed zone has a valid reading. Indices past the sample's zone
            // array are skipped.
            double m = double.NaN;
            if (s == null || s.Zones == null) return m;
            foreach (int z in zones)
            {
                if (z >= s.Zones.Length || !Sample.Valid(s.Zones[z])) continue;
                if (!Sample.Valid(m) || s.Zones[z] > m) m = s.Zones[z];
            }
            return m;
        }

        public static bool Any(ZoneKind[] kinds, ZoneKind kind) { return kinds != null && kinds.Any(k => k == kind); }
        /// <summary>
        /// Unknown zones still count as usable. Null or empty counts as none.
        /// </summary>
        public static bool NoneUsable(ZoneKind[] kinds) { return kinds == null || kinds.Length == 0 || kinds.All(k => k == ZoneKind.NotCpu); }
    }
}
