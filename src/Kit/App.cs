using System;
using System.Diagnostics;
using System.IO;

namespace LanmeLio.Kit
{
    internal static class AppInfo
    {
        public const string ProductName = "Cool Check";

        /// <summary>The app's own folder under the user's LocalApplicationData.</summary>
        public static string DataFolder
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(dir, "LanmeLio", ProductName.Replace(" ", ""));
            }
        }
    }

    /// <summary>Monotonic seconds since the program started.</summary>
    internal static class AppClock
    {
        private static readonly Stopwatch Watch = Stopwatch.StartNew();

        public static double Seconds { get { return Watch.Elapsed.TotalSeconds; } }
    }

    internal static class KitProgram
    {
        /// <summary>Null unless the command line names a folder for the finished page's PNG.</summary>
        public static string CaptureDir;

        private static readonly object Gate = new object();

        public static void LogError(Exception ex)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(AppInfo.DataFolder);
                    File.AppendAllText(Path.Combine(AppInfo.DataFolder, "errors.log"),
                        DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
