using System.Collections.Generic;

namespace RetroKelvinPro
{
    /// <summary>
    /// Direct LPC Super-I/O access through Ring0: read raw chip ID bytes and the
    /// CPU VCore monitor byte.
    /// </summary>
    internal static class SuperIO
    {
        const uint ConfigPort = 0x2E;
        const uint DataPort   = 0x2F;

        static uint _hwmBase; // cached probe result
        static bool _probed;

        /// <summary>Probe the Super-I/O chip on port 0x2E; returns HWM base I/O address.</summary>
        static uint HwmBase()
        {
            // The probe runs once per process; a failure is cached as uint.MaxValue and never
            // retried.
            if (_probed) return _hwmBase;
            _probed = true;
            // uint.MaxValue marks "no chip"; callers test for it and for 0 before using the base.
            if (!Ring0.EnsureOpen()) { _hwmBase = uint.MaxValue; return _hwmBase; }
            // The ISA lock may not be taken within the timeout; the probe still runs, and the lock
            // is released only when this call took it.
            bool taken = Ring0.WaitIsa(200);
            try
            {
                // Winbond entry sequence
                Ring0.WriteIo(ConfigPort, 0x87);
                Ring0.WriteIo(ConfigPort, 0x87);
                Ring0.WriteIo(ConfigPort, 0x20);
                byte chiph = Ring0.ReadIo(DataPort);
                Ring0.WriteIo(ConfigPort, 0x21);
                byte chipl = Ring0.ReadIo(DataPort);
                // The config mode is exited before bailing out, so a chip with a different high ID
                // byte is not left in config mode.
                if (chiph != 0x52) { Ring0.WriteIo(ConfigPort, 0xAA); _hwmBase = uint.MaxValue; return _hwmBase; }

                Ring0.WriteIo(ConfigPort, 0x07); Ring0.WriteIo(DataPort, 0x0B); // select device B (HWM)
                Ring0.WriteIo(ConfigPort, 0x60); byte bh = Ring0.ReadIo(DataPort);
                Ring0.WriteIo(ConfigPort, 0x61); byte bl = Ring0.ReadIo(DataPort);
                Ring0.WriteIo(ConfigPort, 0xAA); // exit

                // The low three bits are masked off so the base is 8-aligned, e.g. bh=0x02,
                // bl=0x95 gives 0x0290; 0 and 0xFFF8 mean the device is unprogrammed or absent.
                uint baseAddr = ((uint)bh << 8 | bl) & 0xFFF8;
                _hwmBase = (baseAddr == 0 || baseAddr == 0xFFF8) ? uint.MaxValue : baseAddr;
                return _hwmBase;
            }
            catch { _hwmBase = uint.MaxValue; return _hwmBase; }
            finally { if (taken) Ring0.ReleaseIsa(); }
        }

        /// <summary>CPU VCore in volts, or null if unavailable.</summary>
        public static double? CpuVCore()
        {
            uint b = HwmBase();
            if (b == 0 || b == uint.MaxValue) return null;
            bool taken = Ring0.WaitIsa(100);
            try
            {
                // The index port is at base+5 and the data port at base+6; the index write must
                // come first.
                Ring0.WriteIo(b + 5, 0x20); // VCore register
                byte v = Ring0.ReadIo(b + 6);
                // 0xFF reads as a floating or missing register, not a voltage.
                if (v == 0xFF) return null;
                // One step is 16 mV, e.g. a raw value of 0x58 (88) gives 1.408 V.
                return v * 0.016;           // 16 mV/LSB
            }
            catch { return null; }
            finally { if (taken) Ring0.ReleaseIsa(); }
        }

        /// <summary>Raw Super-I/O chip IDs on standard configuration ports (diagnostic).</summary>
        public static List<string> DumpChipIds()
        {
            List<string> outp = new List<string>();
            if (!Ring0.EnsureOpen()) { outp.Add("(ring-0 unavailable)"); return outp; }
            uint[] ports = { 0x2E, 0x4E };
            foreach (uint p in ports)
            {
                bool taken = Ring0.WaitIsa(200);
                try
                {
                    // Winbond/Fintek/Nuvoton 0x87 0x87 + 0x20/0x21
                    Ring0.WriteIo(p, 0x87); Ring0.WriteIo(p, 0x87);
                    Ring0.WriteIo(p, 0x20); byte a = Ring0.ReadIo(p + 1);
                    Ring0.WriteIo(p, 0x21); byte b = Ring0.ReadIo(p + 1);
                    Ring0.WriteIo(p, 0xAA);
                    outp.Add("port 0x" + p.ToString("X2") + " (Winbond seq): id=0x" + a.ToString("X2") + b.ToString("X2"));
                    // ITE 0x87 0x01 0x55 0x55/0xAA (0x55 on port 2E, 0xAA on 4E)
                    Ring0.WriteIo(p, 0x87); Ring0.WriteIo(p, 0x01); Ring0.WriteIo(p, 0x55);
                    // The last key byte depends on the port: 0x55 on 0x2E and 0xAA on 0x4E.
                    Ring0.WriteIo(p, p == 0x2E ? (byte)0x55 : (byte)0xAA);
                    Ring0.WriteIo(p, 0x20); byte c = Ring0.ReadIo(p + 1);
                    Ring0.WriteIo(p, 0x21); byte d = Ring0.ReadIo(p + 1);
                    // Writing 0x02 to register 0x02 exits ITE config mode, so the chip is not left
                    // open between ports.
                    Ring0.WriteIo(p, 0x02); Ring0.WriteIo(p + 1, 0x02);
                    outp.Add("port 0x" + p.ToString("X2") + " (ITE seq):     id=0x" + c.ToString("X2") + d.ToString("X2"));
                }
                catch { outp.Add("port 0x" + p.ToString("X2") + ": read error"); }
                finally { if (taken) Ring0.ReleaseIsa(); }
            }
            return outp;
        }
    }
}
