using System;

namespace RetroKelvinPro
{
    /// <summary>
    /// Derives bus clock from a calibrated TSC measurement and the live CPU
    /// multiplier read from the CPU's model-specific registers.
    /// </summary>
    internal static class Fsb
    {
        public struct Info
        {
            public bool   Ok;
            public double CpuMHz, Mult, FsbMHz;
            public double MemMHz;
            public bool   Amd;
            public string BusLabel;   // "Front-side bus" (Intel) / "HT reference clock" (AMD)
            public double NominalBus; // nominal reference bus in MHz
            public int    BusPump;    // effective transfers per clock, for GT/s display
            public bool   Strict;     // true when the bus must sit near a standard notch
        }

        public static Info Compute()
        {
            Info r = new Info();
            // These defaults stay in place when no ratio can be read.
            r.BusLabel = "Front-side bus"; r.NominalBus = 200; r.BusPump = 4;

            double mhz = Tsc.MeasureMHz();
            if (mhz <= 0) return r;
            r.CpuMHz = mhz;

            bool amd = false;
            int family = 0, model = 0;
            uint[] v0 = Cpuid.Get(0, 0);
            // EBX of leaf 0 holds the first four vendor characters, little-endian.
            if (v0 != null) amd = (v0[1] == 0x68747541); // "AuthenticAMD" (ebx)
            uint[] v1 = Cpuid.Get(1, 0);
            if (v1 != null)
            {
                uint e = v1[0];
                int fe = (int)((e >> 8) & 0xF), ee = (int)((e >> 20) & 0xFF);
                // The extended family is added only when the base family is 0xF, e.g. base 0xF
                // with extended 1 gives 0x10 (K10).
                family = fe + (fe == 0xF ? ee : 0);
                // The extended model supplies the upper nibble only for families 6 and 0xF, e.g.
                // 6/0xE with extended 1 gives 0x1E.
                model  = (int)((e >> 4) & 0xF) | ((fe == 0xF || fe == 6 ? (int)((e >> 16) & 0xF) : 0) << 4);
            }
            r.Amd = amd;

            if (amd) AmdRatio(ref r, family);
            else     IntelRatio(ref r, family, model);

            if (r.Ok && r.Mult > 0)
            {
                // Example: 2400 MHz at a multiplier of 12 gives a 200 MHz bus.
                r.FsbMHz = mhz / r.Mult;
                // Reject any loosely-derived ratio that puts the bus outside a plausible window.
                if (!Plausible(r.FsbMHz, r.Strict)) { r.Ok = false; return r; }
                if (amd)
                {
                    r.BusLabel = "HT reference clock"; r.BusPump = 0;
                    r.MemMHz = K8MemClock(r.FsbMHz);   // K8 memory divisor; bus clock when not set
                }
                else
                {
                    r.MemMHz = r.FsbMHz; // DDR 1:1
                }
            }
            return r;
        }

        static void AmdRatio(ref Info r, int family)
        {
            uint lo, hi;
            if (family == 0xF)
            {
                // K8, MSR C0010042 (FIDVID_STATUS): CurFID n + 8, half-steps
                if (Ring0.Rdmsr(0xC0010042, out lo, out hi))
                {
                    // The FID is stored as twice the multiplier minus 16, e.g. FID 14 gives
                    // (14+8)/2 = 11.
                    double m = ((int)(lo & 0x3F) + 8) / 2.0;
                    if (m >= 4 && m <= 40) { r.Mult = m; r.Ok = true; }
                }
            }
            else if (family >= 0x10)
            {
                // K10+, MSR C0010071 (COFVID_STATUS)
                if (Ring0.Rdmsr(0xC0010071, out lo, out hi))
                {
                    int fid = (int)(lo & 0x3F), did = (int)((lo >> 6) & 7);
                    // COF = 100*(FID+16)/2^DID MHz, divided by the 200 MHz reference, e.g. FID 8,
                    // DID 0 gives 2400/200 = 12.
                    double mult = 100.0 * (fid + 16) / Math.Pow(2.0, did) / 200.0;
                    if (mult >= 3 && mult <= 40) { r.Mult = mult; r.Ok = true; }
                }
            }
            else if (family == 6)
            {
                // K7 Athlon/Duron, FID n + 8, half-steps
                if (Ring0.Rdmsr(0xC0010042, out lo, out hi))
                {
                    double m = ((int)(lo & 0x3F) + 8) / 2.0;
                    // Only K7 readings are strict, because this MSR is less reliably populated on
                    // K7.
                    if (m >= 5 && m <= 25) { r.Mult = m; r.Ok = true; r.Strict = true; }
                }
            }
        }

        static void IntelRatio(ref Info r, int family, int model)
        {
            uint lo, hi;
            if (family == 0xF)
            {
                // P4 (Northwood/Prescott), MSR 2C (MSR_EBC_FREQUENCY_ID): set-up ratio in bits 31:24
                if (Ring0.Rdmsr(0x2C, out lo, out hi))
                {
                    int mult = (int)((lo >> 24) & 0xFF);
                    if (mult >= 8 && mult <= 60) { r.Mult = mult; r.Ok = true; r.BusPump = 4; }
                }
            }
            else if (family == 6)
            {
                if (model >= 9 && Ring0.Rdmsr(0x198, out lo, out hi))
                {
                    // Pentium M / Core / Core 2 (+): MSR 198 (PERF_STATUS), ratio in bits 15:8
                    // of the low half; fall back to bits 15:8 of the high half.
                    double mult = (lo >> 8) & 0xFF;
                    // Out of range, the low byte is replaced by the high-half byte, which is then
                    // checked again.
                    if (mult < 4 || mult > 60) mult = (hi >> 8) & 0xFF;
                    if (mult >= 4 && mult <= 60)
                    {
                        r.Mult = mult; r.Ok = true; r.BusPump = 4;
                        // Reference clock: MSR CD (MSR_FSB_FREQ).
                        // Bits 2:0 select FSB strap: 000=266.67  001=133.33  010=200
                        //                            011=166.67  100=333.33  101=100  110=400
                        if (Ring0.Rdmsr(0xCD, out uint strap, out hi))
                        {
                            // Only NominalBus changes; FsbMHz is still derived from the TSC and
                            // the multiplier.
                            double fsb = FsbStrap(strap & 0x7);
                            if (fsb > 0) r.NominalBus = fsb;
                        }
                        // The return skips the P6 fallback once a PERF_STATUS ratio has been
                        // accepted.
                        return;
                    }
                }
                // Pentium 2/3: MSR 2A (MSR_EBL_CR_POWERON), ratio select in bits 22-25
                if (Ring0.Rdmsr(0x2A, out lo, out hi))
                {
                    // The four-bit select is mapped through a table because the ratios are not
                    // linear in the code.
                    double mult = P6Ratio((int)((lo >> 22) & 0xF));
                    if (mult > 0) { r.Mult = mult; r.Ok = true; r.BusPump = 1; r.Strict = true; r.NominalBus = 100; }
                }
            }
        }

        /// <summary>Intel FSB strap: MSR CD bits 2:0 → reference clock in MHz (0 = unknown).</summary>
        static double FsbStrap(uint c)
        {
            switch (c)
            {
                case 0: return 266.67;
                case 1: return 133.33;
                case 2: return 200;
                case 3: return 166.67;
                case 4: return 333.33;
                case 5: return 100;
                case 6: return 400;
                default: return 0;
            }
        }

        /// <summary>Intel P6 ratio select → core:FSB ratio.</summary>
        static double P6Ratio(int c)
        {
            switch (c)
            {
                case 0: return 5.5; case 1: return 3;   case 2: return 4;   case 3: return 5;
                case 4: return 2;   case 5: return 3.5; case 6: return 4.5; case 7: return 6.5;
                case 8: return 6;   case 9: return 7.5; case 10: return 8;  case 11: return 7;
                case 12: return 2.5; case 13: return 9.5; case 14: return 9; case 15: return 8.5;
                default: return 0;
            }
        }

        /// <summary>Sanity gate: bus must fall in the 40-600 MHz window and, for a
        ///  strict reading, within 8% of a standard notch.</summary>
        static bool Plausible(double bus, bool strict)
        {
            if (bus < 40 || bus > 600) return false;
            if (!strict) return true;
            double[] nb = { 66.67, 100, 133.33, 166.67, 200, 266.67, 333.33, 400 };
            // A relative tolerance: 8% of 133.33 allows about 122.7-144.0 MHz.
            foreach (double n in nb) if (Math.Abs(bus - n) / n <= 0.08) return true;
            return false;
        }

        /// <summary>K8 memory clock from D18F2x94, scaled to the bus; the bus clock when not set.</summary>
        static double K8MemClock(double busMHz)
        {
            uint val;
            if (!Ring0.ReadPci(Ring0.PciAddr(0, 0x18, 2), 0x94, out val) || val == 0xFFFFFFFF) return busMHz;
            // Bit 3 (MemClkFreqVal) clear means no divisor is programmed, so the bus clock is
            // reported.
            if ((val & (1u << 3)) == 0) return busMHz;   // MemClkFreqVal == 0: fixed
            double maxd;
            switch (val & 7u) { case 0: maxd = 100; break; case 1: maxd = 133; break;
                                case 2: maxd = 166; break; default: maxd = 200; break; }
            // The nominal memory clock is scaled by the actual bus, e.g. code 2 (166) at a 210 MHz
            // bus gives 174.3 MHz.
            return maxd * (busMHz / 200.0);
        }

        /// <summary>"<n> MHz" memory clock string, or blank if Tsc/FSB unavailable.</summary>
        public static string MemClockText()
        {
            // Each call runs a full TSC measurement and MSR read; nothing is cached.
            Info f = Compute();
            if (!f.Ok) return "";                  // blank rather than a fabricated frequency
            return ((int)Math.Round(f.MemMHz)).ToString() + " MHz";
        }
    }
}
