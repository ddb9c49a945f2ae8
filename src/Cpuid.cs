using System;
using System.Diagnostics;
using System.Reflection;

namespace RetroKelvinPro
{
    /// <summary>
    /// CPUID through OpenHardwareMonitor.Hardware.Opcode, reached by reflection the way Ring0
    /// reaches the driver. While Replay.Active the captured leaves are served instead.
    /// </summary>
    internal static class Cpuid
    {
        static readonly object _lock = new object();
        static MethodInfo _cpuid;
        static bool _init;

        /// <summary>The library's internal Opcode class, or null when the library can't be had.</summary>
        internal static Type OpcodeType()
        {
            try { Assembly.Load("OpenHardwareMonitorLib"); } catch { }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "OpenHardwareMonitorLib") return a.GetType("OpenHardwareMonitor.Hardware.Opcode");
            return null;
        }

        /// <summary>{EAX, EBX, ECX, EDX} of a leaf and subleaf, or null when unavailable.</summary>
        public static uint[] Get(uint leaf, uint subleaf)
        {
            if (Replay.Active) return Replay.Cpuid(leaf, subleaf);
            lock (_lock)
            {
                if (!_init)
                {
                    _init = true;
                    try
                    {
                        Type t = OpcodeType();
                        Type r = typeof(uint).MakeByRefType();
                        if (t != null) _cpuid = t.GetMethod("Cpuid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                            null, new[] { typeof(uint), typeof(uint), r, r, r, r }, null);
                    }
                    catch { _cpuid = null; }
                }
            }
            if (_cpuid == null) return null;
            try
            {
                object[] args = { leaf, subleaf, 0u, 0u, 0u, 0u };
                if (!(bool)_cpuid.Invoke(null, args)) return null;
                return new[] { (uint)args[2], (uint)args[3], (uint)args[4], (uint)args[5] };
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// CPU clock from the time-stamp counter (the library's Opcode.Rdtsc) counted against a
    /// Stopwatch; 0 when the counter can't be read.
    /// </summary>
    internal static class Tsc
    {
        /// <summary>A 250 ms window, or the clock recorded in the capture while Replay.Active.</summary>
        public static double MeasureMHz()
        {
            if (Replay.Active) return Replay.CpuMHz;
            return Measure(250);
        }

        /// <summary>A 50 ms window, for the Overview's periodic refresh.</summary>
        public static double MeasureMHzQuick() { return Measure(50); }

        static double Measure(int ms)
        {
            try
            {
                Type t = Cpuid.OpcodeType();
                FieldInfo f = t == null ? null : t.GetField("Rdtsc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                Delegate rdtsc = f == null ? null : f.GetValue(null) as Delegate;
                if (rdtsc == null) return 0;
                Stopwatch sw = Stopwatch.StartNew();
                ulong t0 = (ulong)rdtsc.DynamicInvoke();
                // Busy-wait, so the core runs at its working clock while it is counted.
                while (sw.ElapsedMilliseconds < ms) { }
                ulong t1 = (ulong)rdtsc.DynamicInvoke();
                double us = sw.Elapsed.TotalMilliseconds * 1000.0;
                return us > 0 ? (t1 - t0) / us : 0;
            }
            catch { return 0; }
        }
    }
}
