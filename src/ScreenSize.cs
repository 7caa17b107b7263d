using System;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.CoolCheck
{
    /// <summary>The size of the laptop's own screen, as its panel reports it.</summary>
    internal static class Screens
    {
        private const long Internal = 2147483648;     // VideoOutputTechnology of a built-in panel

        public static string Inches(double inches) { return inches.ToString("0.0", CultureInfo.InvariantCulture); }

        /// <summary>The built-in panel's diagonal in inches, or null when unknown.</summary>
        public static double? InternalInches()
        {
            var builtIn = Wmi.Query(@"root\wmi", "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams", 2000)
                .Where(r => Wmi.Num(r, "VideoOutputTechnology") == Internal)
                .Select(r => Wmi.Str(r, "InstanceName")).ToList();
            var sizes = Wmi.Query(@"root\wmi", "SELECT InstanceName, MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams", 2000);
            foreach (var r in sizes)
            {
                if (!builtIn.Contains(Wmi.Str(r, "InstanceName"), StringComparer.OrdinalIgnoreCase)) continue;
                double h = Wmi.Num(r, "MaxHorizontalImageSize"), v = Wmi.Num(r, "MaxVerticalImageSize");
                // Centimetres; a panel that doesn't say reports 0.
                if (h > 0 && v > 0) return Math.Sqrt(h * h + v * v) / 2.54;
            }
            return null;
        }
    }
}
