using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;

namespace LanmeLio.Kit
{
    /// <summary>
    /// WMI queries as plain rows. A namespace or class that isn't there (a tool that isn't
    /// running, a counter this Windows lacks) is an empty list, not an error.
    /// </summary>
    internal static class Wmi
    {
        public static List<Dictionary<string, object>> Query(string ns, string wql, int timeoutMs)
        {
            var rows = new List<Dictionary<string, object>>();
            try
            {
                var options = new EnumerationOptions { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                using (var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery(wql), options))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    // Results arrive while enumerating, so the errors for a missing namespace or
                    // class come from here, not from Get.
                    foreach (ManagementBaseObject o in found)
                    {
                        using (o)
                        {
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                            rows.Add(row);
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                rows.Clear();
            }
            return rows;
        }

        /// <summary>The value as invariant text; null when the row lacks it or it is null.</summary>
        public static string Str(Dictionary<string, object> row, string key)
        {
            object v;
            return row != null && row.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>The value as a number; NaN when the row lacks it or it isn't one.</summary>
        public static double Num(Dictionary<string, object> row, string key)
        {
            object v;
            if (row == null || !row.TryGetValue(key, out v) || v == null) return double.NaN;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return double.NaN; }
            catch (InvalidCastException) { return double.NaN; }
            catch (OverflowException) { return double.NaN; }
        }
    }
}
