/*
 * Formatting helpers turn numbers, durations and dates into short display strings, all in the
 * invariant culture so digits and separators are the same on every machine.
 */
using System;
using System.Globalization;

namespace LanmeLio.CoolCheck
{
    /// <summary>Every sentence this app produces reads a number, so the number has to read as one.</summary>
    internal static class Fx
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static string Ghz(double mhz)      { return (mhz / 1000.0).ToString("0.00", C); }
        public static string GhzUnit(double mhz)  { return Ghz(mhz) + " GHz"; }
        /// <summary>
        /// One or two decimals: 2400 shows as "2.4 GHz" and 2450 as "2.45 GHz".
        /// </summary>
        public static string BaseGhz(double mhz)  { return (mhz / 1000.0).ToString("0.0#", C) + " GHz"; }
        /// <summary>
        /// Math.Round rounds halves to even, so 84.5 shows as "84".
        /// </summary>
        public static string Deg(double c)        { return Math.Round(c).ToString("0", C); }
        public static string DegUnit(double c)    { return Deg(c) + " °C"; }
        public static string Pct(double v)        { return Math.Round(v).ToString("0", C) + "%"; }

        /// <summary>How much speed was lost, as a phrase -- because a figure under 1 point is neither.</summary>
        public static string Drop(double pct) { return pct < 0.5 ? "no slowdown" : "speed −" + Pct(pct); }

        /// <summary>
        /// Rounding comes first, so 59.6 becomes "1 min" and 125 becomes "2 min 5 s".
        /// </summary>
        public static string Span(double seconds)
        {
            int s = (int)Math.Round(seconds);
            if (s < 60) return s + " s";
            int m = s / 60, r = s % 60;
            return r == 0 ? m + " min" : m + " min " + r + " s";
        }

        /// <summary>
        /// Minutes are not capped at 59, so 3725 shows as "62:05". Negative input shows as "0:00".
        /// </summary>
        public static string Clock(double seconds)
        {
            int s = Math.Max(0, (int)Math.Round(seconds));
            return (s / 60) + ":" + (s % 60).ToString("00", C);
        }

        /// <summary>
        /// Never under one minute: 20 s reads "1-minute".
        /// </summary>
        public static string Minutes(int seconds) { int m = Math.Max(1, (int)Math.Round(seconds / 60.0)); return m == 1 ? "1-minute" : m + "-minute"; }

        /// <summary>
        /// Dates from other years drop the time.
        /// </summary>
        public static string When(DateTime local, DateTime now)
        {
            string t = local.ToString("HH:mm", C);
            if (local.Date == now.Date) return "Today, " + t;
            if (local.Date == now.Date.AddDays(-1)) return "Yesterday, " + t;
            return local.ToString(local.Year == now.Year ? "d MMM, HH:mm" : "d MMM yyyy", C);
        }

        /// <summary>
        /// A future time has a negative gap and reads "minutes ago". Months use an average length
        /// of 30.44 days.
        /// </summary>
        public static string Ago(DateTime local, DateTime now)
        {
            TimeSpan gap = now - local;
            if (gap.TotalHours < 1) return "minutes ago";
            if (gap.TotalDays < 1)  return "earlier today";
            if (gap.TotalDays < 2)  return "yesterday";
            if (gap.TotalDays < 14) return (int)gap.TotalDays + " days ago";
            if (gap.TotalDays < 60) return (int)(gap.TotalDays / 7) + " weeks ago";
            if (gap.TotalDays < 730) return (int)(gap.TotalDays / 30.44) + " months ago";
            return (int)(gap.TotalDays / 365.25) + " years ago";
        }
    }
}
