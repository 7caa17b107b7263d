/*
 * Reads GPU temperature and fan speed through the gdi32 kernel-thunk calls. Open enumerates
 * adapters twice, first for the count and then into an allocated array, keeps each handle whose
 * perf-data query succeeds and closes the rest. Read queries every kept handle through one
 * unmanaged 64-byte buffer shared by all queries, and returns the hottest valid temperature
 * together with the fan speed from that same query. Dispose closes the kept handles and frees the
 * buffer, so no query may follow it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LanmeLio.CoolCheck
{
    /// <summary>
    /// GPU sensors through the documented Direct3D kernel thunk
    /// (D3DKMTQueryAdapterInfo, gdi32).
    /// 
    /// This reads the sensor the driver already reports to Windows. The
    /// perf-data layout used here: FanRPM at offset 48, Temperature at offset 56
    /// (Temperature / 10 = degrees C, a pre-scaled 0.1 C value).
    /// </summary>
    sealed class GpuSensor : IDisposable
    {
        private const int AdapterPerfData = 62;
        private const int PerfDataSize = 64;

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 data);

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo data);

        [DllImport("gdi32.dll")]
        private static extern int D3DKMTCloseAdapter(ref CloseAdapter data);

        /// <summary>
        /// Only handles that answered a query in Open; Available and Read look at nothing else.
        /// </summary>
        private readonly List<uint> handles = new List<uint>();
        /// <summary>
        /// Allocated once per instance, overwritten by every Query and released only in Dispose.
        /// </summary>
        private readonly IntPtr buffer = Marshal.AllocHGlobal(PerfDataSize);

        public bool Available { get { return handles.Count > 0; } }

        /// <summary>Opens whatever GPUs the driver reports. Empty list when none answer.</summary>
        public static GpuSensor Open()
        {
            GpuSensor s = new GpuSensor();
            try
            {
                EnumAdapters2 req = new EnumAdapters2();
                // The first call passes a zeroed request, with no array, to learn how many
                // adapters there are; a failure, zero adapters or more than 32 returns an empty
                // sensor.
                if (D3DKMTEnumAdapters2(ref req) != 0 || req.NumAdapters == 0 || req.NumAdapters > 32)
                    return s;

                int size = Marshal.SizeOf(typeof(AdapterInfo));
                // The array is freed in the finally block, so the early return after a failed
                // second call does not leak it.
                req.Adapters = Marshal.AllocHGlobal(size * (int)req.NumAdapters);
                try
                {
                    if (D3DKMTEnumAdapters2(ref req) != 0) return s;
                    for (int i = 0; i < req.NumAdapters; i++)
                    {
                        // Records sit back to back: with a record size of S bytes, adapter 2
                        // starts 2*S bytes past the array start.
                        AdapterInfo ai = (AdapterInfo)Marshal.PtrToStructure(
                            new IntPtr(req.Adapters.ToInt64() + i * size), typeof(AdapterInfo));
                        double t, f;
                        // A handle is kept whenever the call succeeds, even if it gives no usable
                        // reading yet; a failing one is closed here so it is not leaked.
                        if (s.Query(ai.Handle, out t, out f))
                            s.handles.Add(ai.Handle);
                        else
                            Close(ai.Handle);
                    }
                }
                finally { Marshal.FreeHGlobal(req.Adapters); }
            }
            catch (DllNotFoundException) { }        // not Windows
            catch (EntryPointNotFoundException) { }
            // After a missing DLL or entry point, this returns whatever handles were added before
            // the failure, possibly none.
            return s;
        }

        private bool Query(uint handle, out double tempC, out double fanRpm)
        {
            tempC = double.NaN; fanRpm = double.NaN;
            // Zeroing stops values left by the previous adapter's query from showing through if
            // the driver fills fewer bytes.
            for (int i = 0; i < PerfDataSize; i += 4) Marshal.WriteInt32(buffer, i, 0);

            QueryAdapterInfo q = new QueryAdapterInfo();
            q.Handle = handle; q.Type = AdapterPerfData; q.Data = buffer; q.DataSize = PerfDataSize;
            if (D3DKMTQueryAdapterInfo(ref q) != 0) return false;

            uint fan = (uint)Marshal.ReadInt32(buffer, 48);
            uint temp10 = (uint)Marshal.ReadInt32(buffer, 56);   // deci-degrees C

            // A raw 653 becomes 65.3 C. A raw 0 becomes 0 C, which is out of range, so tempC stays
            // NaN while the call still counts as a success.
            double c = temp10 / 10.0;
            if (c >= 5 && c <= 125) tempC = c;
            // A fan of 0, or of 20000 and above, is reported as NaN.
            if (fan > 0 && fan < 20000) fanRpm = fan;
            return true;
        }

        /// <summary>Hottest reading across all GPUs, with that GPU's fan.</summary>
        public bool Read(out double tempC, out double fanRpm)
        {
            tempC = double.NaN; fanRpm = double.NaN;
            foreach (uint h in handles)
            {
                double t, f;
                try { if (!Query(h, out t, out f) || !Sample.Valid(t)) continue; }
                catch (EntryPointNotFoundException) { continue; }
                // The first valid reading is taken, and later ones replace it only when strictly
                // hotter, so a tie keeps the earlier adapter. For example, 60 then 72 gives 72 and
                // the second adapter's fan.
                if (!Sample.Valid(tempC) || t > tempC) { tempC = t; fanRpm = f; }
            }
            return Sample.Valid(tempC);
        }

        private static void Close(uint handle)
        {
            try
            {
                CloseAdapter c = new CloseAdapter();
                c.Handle = handle;
                D3DKMTCloseAdapter(ref c);
            }
            catch (EntryPointNotFoundException) { }
        }

        public void Dispose()
        {
            foreach (uint h in handles) Close(h);
            handles.Clear();
            Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// These structs are marshalled sequentially, so their field order must match the native
        /// layouts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EnumAdapters2
        {
            public uint NumAdapters;
            public IntPtr Adapters;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct AdapterInfo
        {
            public uint Handle;
            public uint LuidLow;
            public int LuidHigh;
            public uint NumOfSources;
            public int Precise;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct QueryAdapterInfo
        {
            public uint Handle;
            public int Type;
            public IntPtr Data;
            public uint DataSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CloseAdapter
        {
            public uint Handle;
        }
    }
}
