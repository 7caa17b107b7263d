/*
 * Feeds the reading classes WMI rows from one file per test, which the constructor names in
 * WMI_STANDIN_FILE and Dispose puts back to its earlier value. The tests cover the external CPU
 * sensor, read from LibreHardwareMonitor rows and from a HWiNFO shared-memory map. They also cover
 * the SensorSet's zones, limits and counters, a failed query reaching its callers, and the
 * machine, power-source and power-plan descriptions. MachineNameTests tries MachineInfo's naming
 * rules directly, without rows.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using LanmeLio.CoolCheck;
using LanmeLio.Kit;
using Xunit;

namespace CoolCheck.Tests
{
    /// <summary>Windows' readings, served by the WMI stand-in from a file each test writes.</summary>
    [Collection("wmi")]
    public class ReadingsTests : IDisposable
    {
        const string Lhm = @"root\LibreHardwareMonitor | Sensor | SensorType=Temperature | ";
        const string Zone = @"root\cimv2 | Win32_PerfFormattedData_Counters_ThermalZoneInformation | ";
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the value from
        /// before the test changes it.
        /// </summary>
        readonly string saved = Environment.GetEnvironmentVariable("WMI_STANDIN_FILE");
        readonly string file = Path.Combine(TestSupport.NewDir(), "rows.wmi.txt");

        public ReadingsTests()
        {
            Use();
            Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", file);
        }

        /// <summary>
        /// The variable is process-wide, so it must be restored. The wmi collection keeps other
        /// tests that read it from running at the same time.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", saved); }

        void Use(params string[] rows) { File.WriteAllLines(file, rows); }

        [Fact]
        public void TheBestRankedCpuSensorIsReadAndDroppedAfterThreeBadReads()
        {
            // The 90 carries a GPU identifier and the last row is a load, so neither may be
            // picked. Of the rest, Core Max at 66 must outrank Core Average and CPU Core #1.
            Use(Lhm + "Name=CPU Package | Identifier=/gpu-nvidia/0/temperature/0 | Value=90",
                Lhm + "Name=Core Average | Identifier=/intelcpu/0/temperature/9 | Value=61",
                Lhm + "Name=CPU Core #1 | Identifier=/intelcpu/0/temperature/0 | Value=63",
                Lhm + "Name=Core Max | Identifier=/intelcpu/0/temperature/8 | Value=66",
                @"root\LibreHardwareMonitor | Sensor | SensorType=Load | Name=CPU Package | Identifier=/intelcpu/0/load/0 | Value=3");
            using (var s = new ExternalCpuSensor())
            {
                Assert.Equal(66, s.Read());
                Assert.Equal("Core Max", s.Label);

                // A value of 140 is refused. The first two such reads give NaN but keep the
                // source, and the third drops it.
                Use(Lhm + "Name=Core Max | Identifier=/intelcpu/0/temperature/8 | Value=140");
                Assert.True(double.IsNaN(s.Read()) && double.IsNaN(s.Read()));
                Assert.Equal("LibreHardwareMonitor", s.Source);
                Assert.True(double.IsNaN(s.Read()));
                Assert.Null(s.Source);
            }
        }

        [Fact]
        public void HwinfoSharedMemoryIsReadWhenNoWmiToolRuns()
        {
            // Mono opens a named map only inside the process that made it, so the test publishes its own.
            const int Section = 64, Size = 316;
            using (var map = MemoryMappedFile.CreateNew(@"Global\HWiNFO_SENS_SM2", Section + 3 * Size))
            using (var v = map.CreateViewAccessor())
            {
                v.Write(0, 0x53695748u);
                // The header gives the entry section's offset, one entry's size and the count of
                // three, the same numbers entry() uses to place entries.
                v.Write(32, (uint)Section);
                v.Write(36, (uint)Size);
                v.Write(40, 3u);
                Action<int, uint, string, double> entry = (i, type, name, value) =>
                {
                    // Entry i starts at Section + i * Size; entry 2, for example, is at 64 + 632 =
                    // 696. The type comes first, the name starts at 12 and the value is a double
                    // at 284.
                    long at = Section + i * Size;
                    v.Write(at, type);
                    byte[] text = Encoding.ASCII.GetBytes(name);
                    v.WriteArray(at + 12, text, 0, text.Length);
                    v.Write(at + 284, value);
                };
                entry(0, 2, "CPU Package", 1.1);        // a voltage
                entry(1, 1, "CPU Core", 70);
                // The voltage shares the name CPU Package, so its type must exclude it. The
                // package reading of 74.5 is expected, not the core's 70.
                entry(2, 1, "CPU Package", 74.5);

                using (var s = new ExternalCpuSensor())
                {
                    Assert.Equal(74.5, s.Read());
                    Assert.Equal("HWiNFO", s.Source);
                    Assert.Equal("CPU Package", s.Label);

                    v.Write(0, 0u);                     // HWiNFO closed
                    for (int i = 0; i < 3; i++) Assert.True(double.IsNaN(s.Read()));
                    Assert.Null(s.Source);
                }
            }
        }

        [Fact]
        public void TheSetReadsZonesLimitsCountersAndTheToolSlot()
        {
            const string Cpu = @"root\cimv2 | Win32_PerfFormattedData_Counters_ProcessorInformation | ";
            // Zones are listed out of name order. The expected values show tenths of a kelvin:
            // 3232 gives 323.2 - 273.15 = 50.05 and 3010 gives 27.85, which come out in the order
            // TZ00, TZ01.
            Use(Zone + @"Name=\_TZ.TZ01 | HighPrecisionTemperature=3010 | PercentPassiveLimit=80 | ThrottleReasons=1",
                Zone + @"Name=\_TZ.TZ00 | HighPrecisionTemperature=3232 | PercentPassiveLimit=100 | ThrottleReasons=2",
                Cpu + "Name=0,0 | PercentProcessorPerformance=55 | ProcessorFrequency=2600",
                Cpu + "Name=_Total | PercentProcessorPerformance=112 | ProcessorFrequency=2600 | PercentProcessorUtility=97",
                Lhm + "Name=CPU Package | Identifier=/amdcpu/0/temperature/2 | Value=65");
            using (var set = SensorSet.Open())
            {
                // No row offers a performance limit, so HasPerfLimit is false and PerfLimit below
                // stays NaN.
                Assert.True(set.HasPerf && set.HasPassive && !set.HasPerfLimit);
                Assert.Equal(2, set.AcpiZoneCount);
                Assert.Equal(3, set.ZoneCount);
                Assert.Equal(2, set.ExtIndex);

                Sample s = set.Read();
                Assert.Equal(new[] { 50.05, 27.85, 65 }, s.Zones, new Near());
                Assert.Equal(65, s.TempC);
                // PassiveLimit comes out as 80 although TZ00 says 100, and ThrottleReasons comes
                // out as 3, combining 1 and 2.
                Assert.Equal(80, s.PassiveLimit);
                Assert.Equal(3, s.ThrottleReasons);
                // PerfPct and LoadPct come from the _Total row, not from the per-core row 0,0 with
                // its 55.
                Assert.Equal(112, s.PerfPct);
                Assert.Equal(97, s.LoadPct);
                Assert.True(double.IsNaN(s.PerfLimit));
                Assert.Equal("LibreHardwareMonitor (CPU Package)", set.ExtDescription);

                // With one zone left and the tool row gone, the sample keeps three slots with NaN
                // where nothing was read, and TempC follows the only valid reading.
                Use(Zone + @"Name=\_TZ.TZ00 | HighPrecisionTemperature=3232");
                s = set.Read();
                Assert.Equal(3, s.Zones.Length);
                Assert.True(double.IsNaN(s.Zones[1]) && double.IsNaN(s.Zones[2]));
                Assert.Equal(50.05, s.TempC, 6);
            }
        }

        [Fact]
        public void AFailedWmiQueryReachesTheProbe()
        {
            // File.ReadAllLines on a folder throws UnauthorizedAccessException, which Wql does not
            // catch. Each caller must let it through rather than hide it.
            Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", Path.GetDirectoryName(file));    // a folder: reading it fails
            Assert.Throws<UnauthorizedAccessException>(() => MachineInfo.Collect());
            Assert.Throws<UnauthorizedAccessException>(() => SensorSet.Open());
            Assert.Throws<UnauthorizedAccessException>(() => Screens.InternalInches());
        }

        class Near : System.Collections.Generic.IEqualityComparer<double>
        {
            /// <summary>
            /// Returning hash 0 for every value sends every comparison to Equals, whose tolerance
            /// absorbs the rounding in the kelvin arithmetic.
            /// </summary>
            public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-6; }
            public int GetHashCode(double v) { return 0; }
        }

        /// <summary>
        /// Either PCSystemType 2 or a battery row is enough to count as a laptop; with neither, the
        /// machine is not one.
        /// </summary>
        [Theory]
        [InlineData("PCSystemType=2", false, true)]     // a laptop without a battery fitted
        [InlineData("PCSystemType=1", true, true)]      // a desktop-typed firmware, but a battery
        [InlineData("PCSystemType=1", false, false)]
        public void ALaptopIsTheMobileTypeOrAnythingWithABattery(string type, bool battery, bool laptop)
        {
            // Without a battery an empty line is written, which Wql skips. The display name
            // shortens Dell Inc. to Dell.
            Use(@"root\cimv2 | Win32_ComputerSystem | Manufacturer=Dell Inc. | Model=G3 3590 | " + type,
                battery ? @"root\cimv2 | Win32_Battery | BatteryStatus=2" : "");
            MachineInfo m = MachineInfo.Collect();
            Assert.Equal(laptop, m.IsLaptop);
            Assert.Equal("Dell G3 3590", m.DisplayName);
        }

        /// <summary>
        /// No battery row means mains power. Status 2 is expected to read as plugged in with its
        /// charge, and status 5 as on battery.
        /// </summary>
        [Theory]
        [InlineData("", false, "Mains")]
        [InlineData("BatteryStatus=2 | EstimatedChargeRemaining=100", false, "Plugged in (100%)")]
        [InlineData("BatteryStatus=5", true, "On battery")]
        public void ThePowerSourceFollowsTheBatteryStatus(string battery, bool onBattery, string text)
        {
            Use(battery != "" ? @"root\cimv2 | Win32_Battery | Name=Main | " + battery : "");
            PowerInfo p = PowerInfo.Read();
            Assert.Equal(battery != "", p.HasBattery);
            Assert.Equal(onBattery, p.OnBattery);
            Assert.Equal(text, p.Describe());
        }

        /// <summary>
        /// The active plan's InstanceID carries its GUID. The first GUID is expected to map to
        /// PowerSaver and an unrecognised one to Custom, while the name comes from ElementName.
        /// </summary>
        [Theory]
        [InlineData("a1841308-3541-4fab-bc81-f71556f20b4a", "PowerSaver")]
        [InlineData("6f3a1c2e-0b7d-4e5a-9c41-2d8e7b6a5f30", "Custom")]
        public void ThePlanKindComesFromTheActivePlansGuid(string guid, string kind)
        {
            const string Plan = @"root\cimv2\power | Win32_PowerPlan | ";
            Use(Plan + @"ElementName=Power saver | InstanceID=Microsoft:PowerPlan\{a1841308-3541-4fab-bc81-f71556f20b4a} | IsActive=False",
                Plan + @"ElementName=Mine | InstanceID=Microsoft:PowerPlan\{" + guid + "} | IsActive=True");
            PowerPlan p = PowerPlan.Read();
            Assert.Equal(kind, p.Kind.ToString());
            Assert.Equal("Mine", p.Name);

            Use();
            Assert.Equal(PlanKind.Unknown, PowerPlan.Read().Kind);
            Assert.Null(PowerPlan.Read().Name);
        }
    }

    public class MachineNameTests
    {
        /// <summary>
        /// The maker is shortened and recased, a family replaces a bare model code, and a model
        /// that already names its maker is not prefixed again. Placeholder strings and nulls give
        /// no name, and DisplayName then falls back to This laptop.
        /// </summary>
        [Theory]
        [InlineData("Dell Inc.", "G3 3590", null, "Dell G3 3590")]
        [InlineData("LENOVO", "82JW", "Legion 5 15ACH6H", "Lenovo Legion 5 15ACH6H")]
        [InlineData("Hewlett-Packard", "HP ProBook 450 G3", null, "HP ProBook 450 G3")]
        [InlineData("System manufacturer", "System Product Name", null, null)]
        [InlineData(null, null, null, null)]
        public void TheFriendlyModelIsTheMakersShortNameAndTheModel(string maker, string model, string family, string friendly)
        {
            var m = new MachineInfo { Manufacturer = maker, Model = model, Family = family, IsLaptop = true };
            Assert.Equal(friendly, m.FriendlyModel);
            Assert.Equal(friendly ?? "This laptop", m.DisplayName);
        }

        [Theory]
        [InlineData("Microsoft Corporation", "Virtual Machine", true)]
        [InlineData("Microsoft Corporation", "Surface Laptop 4", false)]
        public void AVirtualMachineIsKnownByItsHypervisorsName(string maker, string model, bool vm)
        {
            Assert.Equal(vm, new MachineInfo { Manufacturer = maker, Model = model }.IsVirtualMachine);
        }
    }
}
