using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>What the firmware and Windows say about this PC.</summary>
    internal sealed class MachineInfo
    {
        public string Manufacturer, Model, Family, ProductCode;
        public bool IsLaptop, HasBattery;
        public string OsName, OsVersion, OsDisplayVersion;
        public int OsBuild;
        public bool Is64BitOs;
        public string CpuName;
        public int CpuCores, CpuThreads;
        public uint CpuMaxMhz;
        public long TotalRamBytes;

        private const string Cimv2 = @"root\cimv2";

        // Makers whose firmware name isn't their short name, by the start of that name. Others
        // give their first word: "Dell Inc." -> "Dell".
        private static readonly string[][] Makers =
        {
            new[] { "hewlett", "HP" }, new[] { "lenovo", "Lenovo" }, new[] { "asustek", "ASUS" },
            new[] { "micro-star", "MSI" }, new[] { "acer", "Acer" }, new[] { "samsung", "Samsung" },
            new[] { "toshiba", "Toshiba" }, new[] { "fujitsu", "Fujitsu" }, new[] { "huawei", "Huawei" },
        };

        // Firmware fields left at the board maker's default.
        private static readonly string[] Placeholders =
        {
            "system product name", "system manufacturer", "to be filled by o.e.m.", "default string",
            "o.e.m.", "oem", "not applicable", "not specified", "none", "all series", "type1productconfigid",
            "system version", "undefined",
        };

        private static readonly string[] Hypervisors =
        {
            "vmware", "virtualbox", "innotek", "virtual machine", "qemu", "kvm", "xen", "parallels", "bochs", "bhyve",
        };

        public string DisplayName
        {
            get { return FriendlyModel ?? (IsVirtualMachine ? "This virtual machine" : IsLaptop ? "This laptop" : "This PC"); }
        }

        /// <summary>Maker's short name and model, e.g. "Dell G3 3590"; null when the firmware gives none.</summary>
        public string FriendlyModel
        {
            get
            {
                string maker = ShortMaker(Manufacturer);
                // Lenovo puts a product code such as "82JW" in Model and the name in the family.
                string model = maker == "Lenovo" && Real(Family) != null ? Family.Trim() : Real(Model);
                if (model == null) return null;
                if (maker == null || (" " + model + " ").IndexOf(" " + maker + " ", StringComparison.OrdinalIgnoreCase) >= 0)
                    return model;
                return maker + " " + model;
            }
        }

        public bool IsVirtualMachine
        {
            get
            {
                string all = ((Manufacturer ?? "") + " " + (Model ?? "")).ToLowerInvariant();
                return Hypervisors.Any(all.Contains);
            }
        }

        private static string Real(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            return Placeholders.Contains(s.ToLowerInvariant()) ? null : s;
        }

        private static string ShortMaker(string manufacturer)
        {
            string m = Real(manufacturer);
            if (m == null) return null;
            string low = m.ToLowerInvariant();
            foreach (string[] k in Makers)
                if (low.StartsWith(k[0], StringComparison.Ordinal)) return k[1];
            return m.Split(' ', ',')[0];
        }

        public static MachineInfo Collect()
        {
            var m = new MachineInfo();
            var cs = First("SELECT Manufacturer, Model, SystemFamily, PCSystemType FROM Win32_ComputerSystem");
            m.Manufacturer = Text(cs, "Manufacturer");
            m.Model = Text(cs, "Model");
            m.Family = Text(cs, "SystemFamily");
            m.HasBattery = Wmi.Query(Cimv2, "SELECT Name FROM Win32_Battery", 2000).Count > 0;
            m.IsLaptop = Zero(Wmi.Num(cs, "PCSystemType")) == 2 || m.HasBattery;
            m.OsName = Text(First("SELECT Caption FROM Win32_OperatingSystem"), "Caption");

            // A PC with two sockets lists a row each.
            var cpus = Wmi.Query(Cimv2, "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor", 3000);
            if (cpus.Count > 0)
            {
                m.CpuName = Text(cpus[0], "Name");
                m.CpuCores = (int)cpus.Sum(r => Zero(Wmi.Num(r, "NumberOfCores")));
                m.CpuThreads = (int)cpus.Sum(r => Zero(Wmi.Num(r, "NumberOfLogicalProcessors")));
                m.CpuMaxMhz = (uint)cpus.Max(r => Zero(Wmi.Num(r, "MaxClockSpeed")));
            }
            m.OsDisplayVersion = DisplayVersion();
            return m;
        }

        private static Dictionary<string, object> First(string wql)
        {
            return Wmi.Query(Cimv2, wql, 3000).FirstOrDefault();
        }

        private static string Text(Dictionary<string, object> row, string key)
        {
            string s = Wmi.Str(row, key);
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static double Zero(double v) { return double.IsNaN(v) || v < 0 ? 0 : v; }

        private static string DisplayVersion()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                object v = k != null ? k.GetValue("DisplayVersion") : null;
                return v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
            }
        }
    }
}
