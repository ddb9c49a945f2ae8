/*
 * Collects processor and chipset identity for display. CpuDetail.Gather queries CPUID through
 * Cpuid.Get and fills in the vendor, family/model/stepping, feature list and brand. It takes cache
 * sizes from leaf 2 descriptors, then fills any size still zero from the extended leaves, and
 * finally sets an edition label from those results. Ring0 binds by reflection to the Ring0 type in
 * OpenHardwareMonitorLib and forwards I/O port, PCI configuration, ISA mutex and MSR calls,
 * answering from Replay whenever Replay.Active is set. Chipset.Gather opens the driver through
 * Ring0.EnsureOpen, probes bus 0 configuration space and appends label/name rows to the caller's
 * list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace RetroKelvinPro {

/* CPU identity from CPUID. Every leaf routes through Cpuid.Get. Leaf 2
   decoding follows the classic Intel SDM descriptor table; AMD boards use
   leaf 0x80000005/6 for their cache geometry instead. */
class CpuDetail {
    /// <summary>
    /// Holds the 12-character string built from leaf 0 registers; it stays empty when leaf 0
    /// returns null.
    /// </summary>
    public string Vendor = "";
    public int Family, Model, Stepping;
    public string Brand = "";
    /// <summary>
    /// Feature names are appended in a fixed order, MMX first and SSE4.2 last, and only for bits
    /// that are set. The list reference is readonly but its contents are not.
    /// </summary>
    public readonly List<string> InstructionSets = new List<string>();
    /// <summary>
    /// Sizes are in KiB; zero means neither leaf 2 nor the extended leaves resolved that level.
    /// </summary>
    public int L1Data, L1Inst, L2, L3;
    /// <summary>
    /// Set only by descriptors 0x70 to 0x72, which also store the trace size in L1Inst.
    /// </summary>
    public bool TraceCache;
    public string Edition = "";   /* unlocked / extreme label, if any */
    /// <summary>
    /// True only once leaf 0 returned data, so callers can tell an all-default result from a real
    /// one.
    /// </summary>
    public bool Ok;

    /// <summary>
    /// Step order matters: leaf 2 runs before the extended leaves so they only fill gaps, and the
    /// edition test runs last because it reads L3 and Brand.
    /// </summary>
    public static CpuDetail Gather() {
        CpuDetail cpu = new CpuDetail();
        uint[] v = Cpuid.Get(0, 0);
        if (v == null) {
            // Returns with Ok false, empty strings and zero sizes.
            return cpu;
        }
        cpu.Ok = true;

        // Registers are joined in the order EBX, EDX, ECX, and each FourCC emits its bytes lowest
        // first.
        cpu.Vendor = FourCC(v[1]) + FourCC(v[3]) + FourCC(v[2]);
        // The highest standard leaf, used below to decide whether leaf 2 may be queried.
        uint maxLeaf = v[0];

        /* Leaf 1: stepping / model / family (DisplayFamily = Family +
           (Family == 0xF ? Family_Ext : 0), Model = Model + (Family is 6 or 0xF
           ? Model_Ext << 4 : 0), Stepping = bits 3:0) */
        uint[] r1 = Cpuid.Get(1, 0);
        if (r1 != null) {
            uint eax1 = r1[0];
            // Example: eax1 = 0x000106A5 has family field 6 and extended family 0, so family is 6.
            // A family field of 0xF would add the extended family from bits 27:20.
            int family = (int)((eax1 >> 8) & 0xF) + (((eax1 >> 8) & 0xF) == 0xF ? (int)((eax1 >> 20) & 0xFF) : 0);
            // Continuing that example, the model field is 0xA and the extended model in bits 19:16
            // is 1. Because the family is 6, the result is 0xA + (1 << 4) = 26, and the stepping
            // below is 5.
            int model = (int)((eax1 >> 4) & 0xF) + ((((eax1 >> 8) & 0xF) == 0xF || ((eax1 >> 8) & 0xF) == 6) ? (int)(eax1 >> 16 & 0xF) << 4 : 0);
            cpu.Family = family;
            cpu.Model = model;
            cpu.Stepping = (int)(eax1 & 0xF);
            uint ecx1 = r1[2], edx1 = r1[3];
            // Feature flags are tested as EDX bits 23, 25 and 26 and ECX bits 0, 9, 19 and 20.
            if ((edx1 & (1u << 23)) != 0) cpu.InstructionSets.Add("MMX");
            if ((edx1 & (1u << 25)) != 0) cpu.InstructionSets.Add("SSE");
            if ((edx1 & (1u << 26)) != 0) cpu.InstructionSets.Add("SSE2");
            if ((ecx1 & (1u << 0)) != 0) cpu.InstructionSets.Add("SSE3");
            if ((ecx1 & (1u << 9)) != 0) cpu.InstructionSets.Add("SSSE3");
            if ((ecx1 & (1u << 19)) != 0) cpu.InstructionSets.Add("SSE4.1");
            if ((ecx1 & (1u << 20)) != 0) cpu.InstructionSets.Add("SSE4.2");
        }

        /* Leaf 0x80000000 reports the highest extended CPUID page, 0x8000000x. */
        uint[] re0 = Cpuid.Get(0x80000000, 0);
        // A null reply gives 0, which skips the brand string and both extended cache blocks.
        uint maxExt = re0 != null ? re0[0] : 0;

        /* Brand string leaves 0x80000002..0x80000004; each leaf carries four
           32-bit registers holding up to 16 characters (48 across the full
           triple). */
        if (maxExt >= 0x80000004u) {
            StringBuilder sb = new StringBuilder();
            // Three leaves of four registers each give 48 characters.
            for (uint leaf = 0x80000002u; leaf <= 0x80000004u; leaf++) {
                uint[] r = Cpuid.Get(leaf, 0);
                // Stops on a failed leaf and keeps whatever characters were already appended.
                if (r == null) break;
                sb.Append(FourCC(r[0])).Append(FourCC(r[1])).Append(FourCC(r[2])).Append(FourCC(r[3]));
            }
            // FourCC has already turned zero bytes into spaces, so Trim strips the padding at both
            // ends.
            cpu.Brand = sb.ToString().Replace("\0", "").Trim();
            // Each pass halves runs of spaces: four become two, then one, so the loop ends once no
            // double space remains.
            while (cpu.Brand.IndexOf("  ") >= 0) {
                cpu.Brand = cpu.Brand.Replace("  ", " ");
            }
        }

        /* Cache geometry from leaf 2 (Intel SDM descriptor table) */
        if (maxLeaf >= 2) DecodeLeaf2(cpu);

        /* AMD cache geometry in extended leaves: L2 size in ECX[31:16], L3 size
           in EDX[31:18] (units of 512 KiB); L1 data/instruction cache size in
           KiB from ECX[31:24]/EDX[31:24]. Only applied when it yields
           non-zero values that leaf 2 didn't already resolve. */
        if (maxExt >= 0x80000006u) {
            uint[] re6 = Cpuid.Get(0x80000006u, 0);
            if (re6 != null) {
                // Bits 31:16 of ECX taken directly as KiB.
                int a2 = (int)((re6[2] >> 16) & 0xFFFF);
                // Bits 31:18 of EDX count 512 KiB units; a field value of 4 gives 4 * 512 = 2048
                // KiB.
                int l3 = ((int)((re6[3] >> 18) & 0x3FFF)) * 512;
                // Fills a size only when leaf 2 left it zero and the extended value is non-zero,
                // so leaf 2 wins on any conflict.
                if (a2 > 0 && cpu.L2 == 0) cpu.L2 = a2;
                if (l3 > 0 && cpu.L3 == 0) cpu.L3 = l3;
            }
        }
        if (maxExt >= 0x80000005u) {
            // Skips the query entirely when both L1 sizes are already known.
            if (cpu.L1Data == 0 || cpu.L1Inst == 0) {
                uint[] re5 = Cpuid.Get(0x80000005u, 0);
                if (re5 != null) {
                    // The top byte of ECX and of EDX, taken as KiB.
                    int d1 = (int)((re5[2] >> 24) & 0xFF);
                    int i1 = (int)((re5[3] >> 24) & 0xFF);
                    if (d1 > 0 && cpu.L1Data == 0) cpu.L1Data = d1;
                    if (i1 > 0 && cpu.L1Inst == 0) cpu.L1Inst = i1;
                }
            }
        }

        /* Edition label: a family 15 GenuineIntel with an L3 that is not a
           Xeon is an Extreme Edition; AMD editions come from the brand string. */
        if (cpu.Vendor == "GenuineIntel" && cpu.Family == 15 && cpu.L3 > 0 &&
            cpu.Brand.IndexOf("Xeon", StringComparison.OrdinalIgnoreCase) < 0) {
            cpu.Edition = "Extreme Edition";
        }
        // The branches are checked in order and the first match wins, so a brand containing both
        // "FX-" and "Black Edition" gets the FX label. The vendor differs from the test above, so
        // the two blocks never both assign.
        if (cpu.Vendor == "AuthenticAMD") {
            if (cpu.Brand.IndexOf("FX-", StringComparison.OrdinalIgnoreCase) >= 0) {
                cpu.Edition = "FX — unlocked multiplier";
            } else if (cpu.Brand.IndexOf("Black Edition", StringComparison.OrdinalIgnoreCase) >= 0) {
                cpu.Edition = "Black Edition";
            } else if (cpu.Brand.IndexOf("Opteron", StringComparison.OrdinalIgnoreCase) >= 0) {
                cpu.Edition = "Opteron";
            }
        }

        return cpu;
    }

    /* Intel SDM leaf-2 descriptors; each byte of eax..edx is one descriptor,
       a register with bit 31 set carries none, and the low byte of eax is
       the iteration count rather than a descriptor. */
    static void DecodeLeaf2(CpuDetail d) {
        // Reads leaf 2 once; the iteration count in the low byte of EAX is skipped, not acted on.
        uint[] r = Cpuid.Get(2, 0);
        if (r == null) return;
        for (int reg = 0; reg < 4; reg++) {
            uint v = r[reg];
            if ((v & 0x80000000u) != 0) continue; /* no valid descriptors */
            // Example: EAX = 0x2C000001 yields bytes 0x00, 0x00 and 0x2C, with the low 0x01
            // skipped. The 0x2C sets L1Data to 32 and the zero bytes match no case.
            for (int b = (reg == 0 ? 1 : 0); b < 4; b++) {
                byte code = (byte)((v >> (b * 8)) & 0xFF);
                Descriptor(code, d);
            }
        }
    }

    /* Cache sizes (KiB) for the Intel leaf-2 descriptor codes. */
    static void Descriptor(byte code, CpuDetail d) {
        // Codes without a case, including 0x00, change nothing. When two descriptors set the same
        // field, the later register or byte wins.
        switch (code) {
            /* L1 instruction / data caches */
            case 0x06: d.L1Inst = 8; break;
            case 0x08: d.L1Inst = 16; break;
            case 0x0A: d.L1Data = 8; break;
            case 0x0C: d.L1Data = 16; break;
            case 0x0D: d.L1Data = 16; break;
            case 0x2C: d.L1Data = 32; break;
            case 0x30: d.L1Inst = 32; break;
            case 0x60: d.L1Data = 16; break;
            case 0x66: d.L1Data = 8; break;
            case 0x67: d.L1Data = 16; break;
            case 0x68: d.L1Data = 32; break;

            /* Trace cache */
            case 0x70: d.TraceCache = true; d.L1Inst = 12; break;
            case 0x71: d.TraceCache = true; d.L1Inst = 16; break;
            case 0x72: d.TraceCache = true; d.L1Inst = 32; break;

            /* L2 cache */
            case 0x3B: d.L2 = 128; break;
            case 0x3C: d.L2 = 256; break;
            case 0x41: d.L2 = 128; break;
            case 0x42: d.L2 = 256; break;
            case 0x43: d.L2 = 512; break;
            case 0x44: d.L2 = 1024; break;
            case 0x45: d.L2 = 2048; break;
            case 0x78: d.L2 = 1024; break;
            case 0x79: d.L2 = 128; break;
            case 0x7A: d.L2 = 256; break;
            case 0x7B: d.L2 = 512; break;
            case 0x7C: d.L2 = 1024; break;
            case 0x7D: d.L2 = 2048; break;
            case 0x82: d.L2 = 256; break;
            case 0x83: d.L2 = 512; break;
            case 0x84: d.L2 = 1024; break;
            case 0x85: d.L2 = 2048; break;
            case 0x86: d.L2 = 512; break;
            case 0x87: d.L2 = 1024; break;

            /* L3 cache */
            case 0x22: d.L3 = 512; break;
            case 0x23: d.L3 = 1024; break;
            case 0x25: d.L3 = 2048; break;
            case 0x29: d.L3 = 4096; break;
            case 0x46: d.L3 = 4096; break;
            case 0x47: d.L3 = 8192; break;
            case 0x4A: d.L3 = 6144; break;
            case 0x4B: d.L3 = 8192; break;
            case 0x4C: d.L3 = 12288; break;
            case 0x4D: d.L3 = 16384; break;
        }
    }

    static string FourCC(uint v) {
        var chars = new char[4];
        for (int i = 0; i < 4; i++)
            chars[i] = (char)((byte)(v >> (i * 8)) != 0 ? (byte)(v >> (i * 8)) : (byte)' ');
        return new string(chars);
    }
}

/* Talks to the ring-0 driver through OpenHardwareMonitor.Hardware.Ring0. */
static class Ring0 {
    /// <summary>
    /// Stays null when OpenHardwareMonitorLib or its Ring0 type is not found, which makes
    /// EnsureOpen return false.
    /// </summary>
    static Type _t;
    static MethodInfo _isOpen, _open, _close, _readIo, _writeIo, _pciAddr, _readPci, _waitIsa, _relIsa, _rdmsr;
    /// <summary>
    /// _init is set before any work, so Init runs at most once per process and a failed bind is
    /// never retried. _weOpened records whether this class opened the driver.
    /// </summary>
    static bool _init, _weOpened;

    static void Init() {
        if (_init) {
            return;
        }
        _init = true;
        try {
            try {
                // A load failure is ignored because the scan below also finds the assembly if it
                // is already loaded.
                Assembly.Load("OpenHardwareMonitorLib");
            } catch {
            }
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                if (a.GetName().Name != "OpenHardwareMonitorLib") {
                    continue;
                }
                
                _t = a.GetType("OpenHardwareMonitor.Hardware.Ring0");
                break;
            }
            if (_t == null) {
                return;
            }
            // NonPublic is included so members are bound whatever their visibility.
            BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            // The getter of the static IsOpen property.
            _isOpen = _t.GetMethod("get_IsOpen", F);
            _open = _t.GetMethod("Open", F);
            _close = _t.GetMethod("Close", F);
            // Overloads are picked by exact parameter types; a mismatch leaves the field null.
            _readIo = _t.GetMethod("ReadIoPort", F, null, new[] { typeof(uint) }, null);
            _writeIo = _t.GetMethod("WriteIoPort", F, null, new[] { typeof(uint), typeof(byte) }, null);
            _pciAddr = _t.GetMethod("GetPciAddress", F);
            // The third parameter is a by-ref uint, which receives the register value.
            _readPci = _t.GetMethod("ReadPciConfig", F, null, new[] { typeof(uint), typeof(uint), typeof(uint).MakeByRefType() }, null);
            _waitIsa = _t.GetMethod("WaitIsaBusMutex", F);
            _relIsa = _t.GetMethod("ReleaseIsaBusMutex", F);
            // Two by-ref uints return EAX and EDX of the MSR.
            _rdmsr = _t.GetMethod("Rdmsr", F, null, new[] { typeof(uint), typeof(uint).MakeByRefType(), typeof(uint).MakeByRefType() }, null);
        } catch {
            // Any reflection exception clears _t, so EnsureOpen reports false.
            _t = null;
        }
    }

    /// <summary>
    /// Returns true if the driver is already open, or if this call opens it. In replay mode it
    /// returns true without loading anything.
    /// </summary>
    public static bool EnsureOpen() {
        if (Replay.Active) {
            return true;
        }
        Init();
        if (_t == null || _open == null || _isOpen == null) {
            return false;
        }
        try {
            // When the driver is already open, _weOpened stays false, so CloseIfWeOpened will not
            // close it.
            if ((bool)_isOpen.Invoke(null, null)) {
                return true;
            }
            _open.Invoke(null, null);
            // Opening is confirmed by re-reading IsOpen rather than trusting Open to have
            // succeeded.
            _weOpened = (bool)_isOpen.Invoke(null, null);
            return _weOpened;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Closes only a driver this class opened and then clears the flag, so a second call does
    /// nothing. Exceptions are swallowed.
    /// </summary>
    public static void CloseIfWeOpened() {
        try {
            if (_weOpened && _close != null) {
                _close.Invoke(null, null);
                _weOpened = false;
            }
        } catch {
        }
    }

    /// <summary>
    /// Does not call Init, so it returns false (or throws into the catch) unless EnsureOpen has
    /// already bound the methods. A true result should be paired with ReleaseIsa.
    /// </summary>
    public static bool WaitIsa(int ms) {
        if (Replay.Active) {
            return true;
        }
        try {
            return _waitIsa != null && (bool)_waitIsa.Invoke(null, new object[] { ms });
        } catch {
            return false;
        }
    }

    public static void ReleaseIsa() {
        if (Replay.Active) {
            return;
        }
        try {
            if (_relIsa != null) {
                _relIsa.Invoke(null, null);
            }
        } catch {
        }
    }

    /// <summary>
    /// Returns 0xFF in replay mode and on any failure, so callers cannot tell a real 0xFF read from
    /// a failed one.
    /// </summary>
    public static byte ReadIo(uint port) {
        if (Replay.Active) {
            return 0xFF;
        }
        try {
            // If Init has not run or the overload was not found, _readIo is null and the resulting
            // exception lands in the catch.
            return (byte)_readIo.Invoke(null, new object[] { port });
        } catch {
            return 0xFF;
        }
    }

    public static void WriteIo(uint port, byte v) {
        if (Replay.Active) {
            return;
        }
        try {
            _writeIo.Invoke(null, new object[] { port, v });
        } catch {
        }
    }

    /// <summary>
    /// Returns uint.MaxValue when the call fails outside replay mode.
    /// </summary>
    public static uint PciAddr(byte bus, byte dev, byte fn) {
        if (Replay.Active) {
            return Replay.PciAddr(bus, dev, fn);
        }
        try {
            return (uint)_pciAddr.Invoke(null, new object[] { bus, dev, fn });
        } catch {
            return uint.MaxValue;
        }
    }

    public static bool ReadPci(uint pciAddress, uint reg, out uint value) {
        if (Replay.Active) {
            return Replay.ReadPci(pciAddress, reg, out value);
        }
        // The out value must be assigned on every path, including the exception path.
        value = 0;
        try {
            // The third slot receives the by-ref result, because reflection copies by-ref values
            // back into the argument array.
            object[] args = new object[] { pciAddress, reg, 0u };
            bool ok = (bool)_readPci.Invoke(null, args);
            if (ok) {
                value = (uint)args[2];
            }
            return ok;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Unlike the other forwarders, this one opens the driver itself, so it works even without an
    /// earlier EnsureOpen.
    /// </summary>
    public static bool Rdmsr(uint index, out uint eax, out uint edx) {
        if (Replay.Active) {
            return Replay.Rdmsr(index, out eax, out edx);
        }
        eax = 0;
        edx = 0;
        if (!EnsureOpen() || _rdmsr == null) {
            return false;
        }
        try {
            object[] args = new object[] { index, 0u, 0u };
            bool ok = (bool)_rdmsr.Invoke(null, args);
            if (ok) {
                eax = (uint)args[1];
                edx = (uint)args[2];
            }
            return ok;
        } catch {
            return false;
        }
    }
}

/* Northbridge / Southbridge / memory-controller identification.
   PCI config space in bus 0 through the ring-0 driver:
     northbridge      = 00:00.0  (VendorID = bits [15:0], DeviceID = bits [31:16])
     southbridge      = first LPC/ISA bridge (class code 0x0601) among 00:00.0 .. 00:1F.0
     memory ctrl      = AMD at 00:18.2, VendorID 0x1022 */
static class Chipset {
    /// <summary>
    /// Adds up to three two-element rows of label and name. It adds none if the driver cannot be
    /// opened.
    /// </summary>
    public static void Gather(List<string[]> board) {
        if (!Ring0.EnsureOpen()) {
            return;
        }

        /* Northbridge — 00:00.0 */
        uint raw;
        // Offset 0 holds vendor in the low word and device in the high word; an all-ones read is
        // treated as no device.
        if (Ring0.ReadPci(Ring0.PciAddr(0, 0, 0), 0, out raw) && raw != uint.MaxValue) {
            board.Add(new[] { "Northbridge", Name((ushort)(raw & 0xFFFF), (ushort)(raw >> 16)) });
        }

        /* Southbridge — first device on bus 0 exhibiting the LPC/ISA class code */
        for (byte dev = 0; dev < 32; dev++) {
            uint id;
            if (!Ring0.ReadPci(Ring0.PciAddr(0, dev, 0), 0, out id) || id == uint.MaxValue) {
                continue;
            }
            uint cls;
            // The upper 16 bits at offset 8 must equal 0x0601. The loop stops at the first match,
            // so at most one southbridge row is added.
            if (Ring0.ReadPci(Ring0.PciAddr(0, dev, 0), 8, out cls) && ((cls >> 16) & 0xFFFF) == 0x0601) {
                board.Add(new[] { "Southbridge", Name((ushort)(id & 0xFFFF), (ushort)(id >> 16)) });
                break;
            }
        }

        /* Memory controller — AMD K8 integrated controller at 00:18.2,
           VendorID 0x1022 */
        uint mc;
        // Device 24, function 2 on bus 0; a row is added only when its vendor word is 0x1022.
        if (Ring0.ReadPci(Ring0.PciAddr(0, 24, 2), 0, out mc) && mc != uint.MaxValue) {
            if ((ushort)(mc & 0xFFFF) == 0x1022) {
                board.Add(new[] { "Memory controller", "On-die (AMD K8 integrated)" });
            }
        }

    }

    /// <summary>
    /// Unlisted IDs come back as four hex digits, for example 0x10B9 gives "0x10B9", even though
    /// Name has a table for that vendor.
    /// </summary>
    static string Vendor(ushort id) {
        switch (id) {
        case 0x8086: return "Intel";
        case 0x1039: return "SiS";
        case 0x10de: return "nVidia";
        case 0x1106: return "VIA";
        case 0x1022: return "AMD";
        case 0x1002: return "ATI";
        }
        return "0x" + id.ToString("X4");
    }

    /// <summary>
    /// Looks up the device only within the vendor's own table, so the same device ID under another
    /// vendor never matches.
    /// </summary>
    static string Name(ushort ven, ushort dev) {
        string core = null;
        if (ven == 0x8086) {
            switch (dev) {
            case 0x1130: core = "i815"; break;
            case 0x1A30: core = "i845 (Brookdale)"; break;
            case 0x2530: core = "i850 (Tehama)"; break;
            case 0x2550: core = "i850E"; break;
            case 0x2560: core = "i845G"; break;
            case 0x2570: core = "i865 (Springdale)"; break;
            case 0x2578: core = "i875P (Canterwood)"; break;
            case 0x2580: core = "i915G"; break;
            case 0x2588: core = "i925X"; break;
            case 0x2590: core = "i915GM"; break;
            case 0x2770: core = "i945"; break;
            case 0x2774: core = "i955X"; break;
            case 0x277C: core = "i975X"; break;
            case 0x29A0: core = "P965 (Broadwater)"; break;
            case 0x29B0: core = "Q35"; break;
            case 0x29C0: core = "G31/G33 (Bearlake)"; break;
            case 0x29E0: core = "X38/X48"; break;
            case 0x2A40: core = "GM45"; break;
            case 0x2E20: core = "P45 (Eaglelake)"; break;
            case 0x3580: core = "i855"; break;
            case 0x3A16: core = "ICH10"; break;
            case 0x3A18: core = "ICH10R"; break;
            case 0x2410: core = "ICH (82801AA)"; break;
            case 0x2420: core = "ICH0 (82801AB)"; break;
            case 0x2440: core = "ICH2 (82801BA)"; break;
            case 0x2480: core = "ICH3-S"; break;
            case 0x248C: core = "ICH3-M"; break;
            case 0x24C0: core = "ICH4 (82801DB)"; break;
            case 0x24CC: core = "ICH4-M"; break;
            case 0x24D0: core = "ICH5 (82801EB)"; break;
            case 0x2640: core = "ICH6 (82801FB)"; break;
            case 0x2641: core = "ICH6-M"; break;
            case 0x27B8: core = "ICH7 (82801GB)"; break;
            case 0x27B9: core = "ICH7-M"; break;
            case 0x2810: core = "ICH8"; break;
            case 0x2811: core = "ICH8-M"; break;
            case 0x2916: core = "ICH9R"; break;
            case 0x2918: core = "ICH9"; break;
            }
        } else if (ven == 0x10de) {
            switch (dev) {
            case 0x0260: core = "nForce 430/410 MCP (LPC)"; break;
            case 0x0261: core = "nForce 430/410 MCP (LPC)"; break;
            case 0x0360: core = "nForce 570/590 MCP (LPC)"; break;
            case 0x0362: core = "nForce 570/590 MCP (LPC)"; break;
            case 0x005E: core = "nForce4 SLI (HyperTransport)"; break;
            case 0x0050: core = "nForce4 MCP (LPC)"; break;
            case 0x0051: core = "nForce4 MCP-04 (LPC)"; break;
            case 0x00E0: core = "nForce3 MCP (LPC)"; break;
            case 0x00E1: core = "nForce3 250"; break;
            case 0x00D1: core = "nForce3 150"; break;
            case 0x01E0: core = "nForce2 SPP"; break;
            case 0x0060: core = "nForce2 MCP (LPC)"; break;
            }
        } else if (ven == 0x1022) {
            switch (dev) {
            case 0x1100: core = "K8 HyperTransport"; break;
            case 0x1101: core = "K8 Address Map"; break;
            case 0x1102: core = "K8 DRAM Controller"; break;
            case 0x1103: core = "K8 Miscellaneous Control"; break;
            case 0x7454: core = "AMD-8151 AGP"; break;
            case 0x7468: core = "AMD-8111 (LPC)"; break;
            }
        } else if (ven == 0x1106) {
            switch (dev) {
            case 0x0305: core = "KT133"; break;
            case 0x0391: core = "KX133"; break;
            case 0x3099: core = "KT266"; break;
            case 0x3116: core = "KM266"; break;
            case 0x3177: core = "VT8235 (LPC)"; break;
            case 0x0686: core = "VT82C686 (LPC)"; break;
            case 0x3188: core = "K8T800"; break;
            case 0x0282: core = "K8T800 Pro"; break;
            case 0x3227: core = "VT8237 (LPC)"; break;
            case 0x3238: core = "K8T890"; break;
            case 0x3189: core = "KT400/KT600"; break;
            case 0x3258: core = "PT880"; break;
            case 0x3128: core = "P4X333/P4X400"; break;
            case 0x3287: core = "VT8251 (LPC)"; break;
            case 0x3074: core = "VT8233 (LPC)"; break;
            case 0x3147: core = "VT8233A (LPC)"; break;
            }
        } else if (ven == 0x1039) {
            switch (dev) {
            case 0x0648: core = "SiS648"; break;
            case 0x0655: core = "SiS655"; break;
            case 0x0735: core = "SiS735"; break;
            case 0x0745: core = "SiS745"; break;
            case 0x0746: core = "SiS746"; break;
            case 0x0755: core = "SiS755"; break;
            case 0x0756: core = "SiS756"; break;
            case 0x0741: core = "SiS741"; break;
            case 0x0661: core = "SiS661"; break;
            case 0x0730: core = "SiS730"; break;
            case 0x0961: core = "SiS961 (LPC)"; break;
            case 0x0962: core = "SiS962 (LPC)"; break;
            case 0x0963: core = "SiS963 (LPC)"; break;
            case 0x0964: core = "SiS964 (LPC)"; break;
            case 0x0965: core = "SiS965 (LPC)"; break;
            case 0x0966: core = "SiS966 (LPC)"; break;
            }
        } else if (ven == 0x1002) {
            switch (dev) {
            case 0x4377: core = "IXP400 (SB400 LPC)"; break;
            case 0x438D: core = "SB600 (LPC)"; break;
            case 0x439D: core = "SB700/SB750 (LPC)"; break;
            case 0x5950: core = "RS480 (Xpress 200)"; break;
            case 0x5951: core = "RX480"; break;
            case 0x7911: core = "RS690"; break;
            case 0x5A31: core = "RD580 (CrossFire Xpress 3200)"; break;
            }
        } else if (ven == 0x10B9) {
            switch (dev) {
            case 0x1541: core = "ALi Aladdin V"; break;
            case 0x1533: core = "ALi M1533 (LPC)"; break;
            case 0x1563: core = "ULi M1563 (LPC)"; break;
            case 0x1573: core = "ULi M1573 (LPC)"; break;
            case 0x1575: core = "ULi M1575 (LPC)"; break;
            case 0x1689: core = "ULi M1689"; break;
            case 0x1647: core = "ULi M1647 (K8)"; break;
            }
        }
        // With no match the device ID is shown in brackets: vendor 0x1234 with device 0x5678 gives
        // "0x1234 [0x5678]".
        return Vendor(ven) + (core != null ? " " + core : " [0x" + dev.ToString("X4") + "]");
    }
}
}
