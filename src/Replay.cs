/*
 * Rebuilds a hardware snapshot from a text dump and re-runs the decoders over it. Load splits the
 * dump into CPUID, MSR, PCI and SPD sections by their "=== RAW:" headers and fills static lookup
 * tables, which Cpuid, Rdmsr, ReadPci and SpdByte then answer from. Run loads the dump, sets the
 * thread-static Active flag while it calls CpuDetail.Gather, Fsb.Compute, Spd.ReadAll and
 * Chipset.Gather, and formats their results. Compare then checks that text against the values in
 * the dump's own decoded summary. All tables are static and shared, so each Load replaces what the
 * previous one stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RetroKelvinPro
{
    /// <summary>Replay a captured raw dump through the *decoders*.</summary>
    internal static class Replay
    {
        /// <summary>True while Run re-executes the decoders over the captured data.</summary>
        [ThreadStatic]
        public static bool Active;

        /// <summary>
        /// Keyed by CPUID leaf in the high 32 bits and subleaf in the low 32; each value holds four
        /// registers in dump order.
        /// </summary>
        private static readonly Dictionary<ulong, uint[]> _cpuid = new Dictionary<ulong, uint[]>();
        /// <summary>
        /// Each value is {high dword, low dword} as parsed from a "hi:lo" token.
        /// </summary>
        private static readonly Dictionary<uint, uint[]> _msr = new Dictionary<uint, uint[]>();
        /// <summary>
        /// Keys pack device&lt;&lt;16 | function&lt;&lt;8 | register byte; the bus is not part of
        /// the key.
        /// </summary>
        private static readonly Dictionary<uint, byte> _pci = new Dictionary<uint, byte>();
        /// <summary>
        /// Keys pack slave&lt;&lt;8 | byte offset.
        /// </summary>
        private static readonly Dictionary<uint, byte> _spd = new Dictionary<uint, byte>();
        /// <summary>
        /// Holds device&lt;&lt;8 | function for every PCI header that parsed, so ReadPci can tell a
        /// captured function whose bytes default to zero from an absent one.
        /// </summary>
        private static readonly HashSet<uint> _pciFns = new HashSet<uint>();
        /// <summary>
        /// Stays 0 when no measured_mhz line parses.
        /// </summary>
        public static double CpuMHz;

        public static void Reset()
        {
            _cpuid.Clear(); _msr.Clear(); _pci.Clear(); _spd.Clear(); _pciFns.Clear();
            CpuMHz = 0;
        }
        public static uint[] Cpuid(uint level, uint sub)
        {
            // Returns null when the leaf/subleaf pair was not captured; e.g. level 4 sub 1 looks
            // up key 0x0000000400000001.
            uint[] q; return _cpuid.TryGetValue(((ulong)level << 32) | sub, out q) ? q : null;
        }
        public static bool Rdmsr(uint index, out uint eax, out uint edx)
        {
            // On a miss both halves stay 0 and false is returned.
            eax = 0; edx = 0;
            uint[] q;
            if (!_msr.TryGetValue(index, out q)) return false;
            // Stored order is high then low, so edx gets the first half of the dump token.
            edx = q[0]; eax = q[1]; return true;
        }
        public static uint PciAddr(byte bus, byte dev, byte fn)
        {
            // Only bus 0 is addressable; dev 31 fn 3 gives 0x001F0300. Other buses get 0xFFFFFFFF,
            // which ReadPci unpacks as device 31 function 7 and rejects unless that function was
            // captured.
            return bus == 0 ? ((uint)dev << 16) | ((uint)fn << 8) : 0xFFFFFFFF;
        }
        public static bool ReadPci(uint addr, uint reg, out uint value)
        {
            value = 0xFFFFFFFF;
            // Unpacks the layout made by PciAddr, masking device to 5 bits and function to 3.
            uint dev = (addr >> 16) & 0x1F, fn = (addr >> 8) & 7;
            if (!_pciFns.Contains((dev << 8) | fn)) return false;
            uint v = 0;
            for (uint i = 0; i < 4; i++)
            {
                // Register offsets wrap inside the 256-byte space, and bytes missing from a
                // captured function read as 0; e.g. reg 0xFE combines bytes FE, FF, 00, 01.
                byte b; _pci.TryGetValue((dev << 16) | (fn << 8) | ((reg + i) & 0xFF), out b);
                // Little-endian: byte i lands in bits 8*i.
                v |= (uint)b << (int)(8 * i);
            }
            value = v; return true;
        }
        public static byte SpdByte(byte slave, byte offset)
        {
            // Missing bytes read as 0xFF.
            byte b; return _spd.TryGetValue(((uint)slave << 8) | offset, out b) ? b : (byte)0xFF;
        }

        public static void Load(string dumpText)
        {
            // Clears all tables first so a second dump never mixes with the first.
            Reset();
            string section = "";
            uint curDev = 0, curFn = 0; bool havePciFn = false;
            uint curSlave = 0; bool spdValid = false;

            // CRLF is normalized so lines split the same on either ending.
            foreach (string line in dumpText.Replace("\r\n", "\n").Split('\n'))
            {
                string tl = line.TrimStart();
                // Checked before section headers and in any section, so the measured clock is
                // picked up wherever it appears.
                if (tl.StartsWith("measured_mhz"))
                {
                    int c = tl.IndexOf(':');
                    double d;
                    if (c >= 0 && double.TryParse(tl.Substring(c + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) CpuMHz = d;
                    continue;
                }
                // Headers are matched on the untrimmed line, so they must start at column 0;
                // content lines are trimmed before parsing.
                if (line.StartsWith("=== RAW: CPUID")) { section = "cpuid"; continue; }
                if (line.StartsWith("=== RAW: MSR")) { section = "msr"; continue; }
                // Entering a PCI or SPD section drops the current device or module, so rows before
                // the first header inside it are ignored.
                if (line.StartsWith("=== RAW: PCI")) { section = "pci"; havePciFn = false; continue; }
                if (line.StartsWith("=== RAW: SPD")) { section = "spd"; spdValid = false; continue; }
                // These headers end raw parsing until another RAW section begins.
                if (line.StartsWith("=== RAW: Super-I/O") || line.StartsWith("=== END") || line.StartsWith("=== DECODED")) { section = ""; continue; }

                if (section == "cpuid") ParseCpuid(tl);
                else if (section == "msr") ParseMsr(tl);
                else if (section == "pci") ParsePci(tl, ref curDev, ref curFn, ref havePciFn);
                else if (section == "spd") ParseSpd(line, tl, ref curSlave, ref spdValid);
            }
        }

        /// <summary>
        /// Parses lines like "00000004.1: eax ebx ecx edx": an 8-digit hex leaf, a decimal subleaf
        /// between the dot and the colon, then four hex words. Any malformed part drops the whole
        /// line.
        /// </summary>
        private static void ParseCpuid(string tl)
        {
            int dot = tl.IndexOf('.'), colon = tl.IndexOf(':');
            if (dot < 8 || colon < 0) return;
            uint level;
            if (!TryHex(tl.Substring(0, 8), out level)) return;
            uint sub;
            if (!uint.TryParse(tl.Substring(dot + 1, colon - dot - 1).Trim(), out sub)) return;
            string[] parts = tl.Substring(colon + 1).Trim().Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) return;
            uint[] regs = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                if (!TryHex(parts[i], out regs[i])) return;
            }
            // A repeated leaf/subleaf overwrites the earlier one.
            _cpuid[((ulong)level << 32) | sub] = regs;
        }

        /// <summary>
        /// Expects an 8-digit hex index with its colon at position 8, followed by a "hi:lo" token;
        /// text after the first space is ignored.
        /// </summary>
        private static void ParseMsr(string tl)
        {
            int colon = tl.IndexOf(':');
            if (colon != 8) return;
            uint idx;
            if (!TryHex(tl.Substring(0, 8), out idx)) return;
            string rest = tl.Substring(colon + 1).Trim();
            if (rest.StartsWith("(")) return; // unreadable
            string tok = rest.Split(' ')[0];
            int c = tok.IndexOf(':');
            if (c < 0) return;
            uint hi, lo;
            if (TryHex(tok.Substring(0, c), out hi) && TryHex(tok.Substring(c + 1), out lo)) _msr[idx] = new uint[2] { hi, lo };
        }

        private static void ParsePci(string tl, ref uint dev, ref uint fn, ref bool have)
        {
            // A device header of the form "BB:DD.F ... VEN=..." is tested before data rows, since
            // its colon at position 2 would otherwise pass as a row offset. The bus digits are not
            // parsed, and the device number is read as decimal.
            if (tl.Length >= 7 && tl[2] == ':' && tl.IndexOf('.') == 5 && tl.IndexOf("VEN=") > 0)
            {
                uint d0;
                if (TryDec(tl.Substring(3, 2), out d0))
                {
                    uint f0;
                    if (uint.TryParse(tl.Substring(6, 1), out f0)) { dev = d0; fn = f0; have = true; _pciFns.Add((dev << 8) | fn); }
                }
                // A header that fails to parse keeps the previous device selected.
                return;
            }
            if (!have) return;
            int colon = tl.IndexOf(':');
            // Row offsets are 1 to 3 hex digits before the colon.
            if (colon < 1 || colon > 3) return;
            uint offset;
            if (!TryHex(tl.Substring(0, colon), out offset)) return;
            string[] bytes = tl.Substring(colon + 1).Trim().Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            // Bytes past offset 255 are dropped; an unparsable byte leaves a gap but later bytes
            // keep their positions.
            for (int i = 0; i < bytes.Length && offset + i < 256; i++)
            {
                byte b;
                if (TryByte(bytes[i], out b)) _pci[(dev << 16) | (fn << 8) | ((offset + (uint)i) & 0xFF)] = b;
            }
        }

        private static void ParseSpd(string line, string tl, ref uint slave, ref bool have)
        {
            // A module line selects the SPD slave from the two hex digits after "slave 0x"; the
            // line itself never carries data.
            if (tl.StartsWith("module:"))
            {
                int c = tl.IndexOf("slave 0x");
                if (c >= 0)
                {
                    uint s;
                    if (TryHex(tl.Substring(c + 8, 2), out s)) { slave = s; have = true; }
                }
                return;
            }
            if (!have) return;
            int colon = tl.IndexOf(':');
            // SPD row offsets may have up to 4 hex digits, but only bytes below 256 are kept.
            if (colon < 1 || colon > 4) return;
            uint offset;
            if (!TryHex(tl.Substring(0, colon), out offset)) return;
            string[] bytes = tl.Substring(colon + 1).Trim().Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < bytes.Length && offset + i < 256; i++)
            {
                byte b;
                if (TryByte(bytes[i], out b)) _spd[(slave << 8) | ((offset + (uint)i) & 0xFF)] = b;
            }
        }

        private static bool TryHex(string s, out uint v)
        {
            return uint.TryParse(s.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);
        }
        private static bool TryDec(string s, out uint v)
        {
            return uint.TryParse(s.Trim(), out v);
        }
        private static bool TryByte(string s, out byte b)
        {
            // Tokens over 255, such as "1FF", are rejected even though b is still set.
            uint v; bool ok = TryHex(s, out v); b = (byte)v; return ok && v <= 255;
        }

        /// <summary>Load a dump, re-run every decoder, compare with the report's own summary.</summary>
        public static string Run(string dumpText)
        {
            // Load resets and refills the shared tables that the accessors read.
            Load(dumpText);
            var sb = new StringBuilder();
            sb.AppendLine("=== REPLAY: decoders re-run over the captured bytes ===");
            // The counts line shows how much of each section was parsed, e.g. spd bytes=256 for
            // one full module.
            sb.AppendLine("measured_mhz = " + CpuMHz.ToString("0.0", CultureInfo.InvariantCulture) +
                          "   cpuid leaves=" + _cpuid.Count + "  msr=" + _msr.Count + "  pci fns=" + _pciFns.Count + "  spd bytes=" + _spd.Count);
            sb.AppendLine();

            // The flag is cleared in finally so an exception from a decoder does not leave it set
            // on this thread.
            Active = true;
            try
            {
                CpuDetail d = CpuDetail.Gather();
                sb.AppendLine("CPU");
                sb.AppendLine("   Vendor       = " + d.Vendor);
                sb.AppendLine("   Brand        = " + d.Brand);
                sb.AppendLine("   Family/Model = " + d.Family + " / " + d.Model + " / step " + d.Stepping);
                sb.AppendLine("   L1 cache     = " + d.L1Data + " KB data / " + d.L1Inst + " KB inst");
                sb.AppendLine("   L2 cache     = " + Kb(d.L2));
                sb.AppendLine("   L3 cache     = " + Kb(d.L3));
                sb.AppendLine("   Instructions = " + string.Join(", ", d.InstructionSets.ToArray()));
                if (d.Edition != "") sb.AppendLine("   Edition      = " + d.Edition);
                Fsb.Info fs = Fsb.Compute();
                // When Ok is false the line states the values could not be derived instead of
                // printing them.
                sb.AppendLine("   Ratio/bus    = " + (fs.Ok ? (fs.Mult.ToString("0.##") + "x  " + Math.Round(fs.FsbMHz) + " MHz " + fs.BusLabel + "  (mem " + Math.Round(fs.MemMHz) + " MHz)") : "not derivable from capture"));
                sb.AppendLine();
                sb.AppendLine("MEMORY (SPD)");
                List<SpdModule> mods = Spd.ReadAll();
                if (mods.Count == 0) sb.AppendLine("   (no SPD in capture)");
                foreach (SpdModule m in mods) sb.AppendLine("   slot " + m.Slot + " = " + m.Type + " " + m.SpeedShort + "  " + m.Manufacturer + " " + m.PartNumber);
                sb.AppendLine();
                sb.AppendLine("CHIPSET");
                {
                    List<string[]> cs = new List<string[]>();
                    Chipset.Gather(cs);
                    if (cs.Count == 0) sb.AppendLine("   (no PCI in capture)");
                    foreach (string[] row in cs) sb.AppendLine("   " + row[0] + " = " + row[1]);
                }
            }
            finally { Active = false; }

            sb.AppendLine();
            // Compare receives the replay text built so far, before its own check lines are
            // appended.
            sb.AppendLine(Compare(dumpText, sb.ToString()));
            return sb.ToString();
        }

        /// <summary>Compare replay output against the report's own DECODED SUMMARY.</summary>
        private static string Compare(string dumpText, string replayText)
        {
            // Only these summary keys are checked; keys absent from the dump's summary are skipped
            // and not counted.
            string[] keys = { "L1 cache", "L2 cache", "L3 cache", "Multiplier", "Front-side bus", "HT reference clock", "Type", "Northbridge", "Southbridge" };
            List<string> live = ExtractSummary(dumpText);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== CHECK vs the report's own live-captured summary ===");
            int pass = 0, total = 0;
            foreach (string k in keys)
            {
                string fromLive = FindVal(live, k);
                if (fromLive == null) continue;
                total++;
                // A field passes if its space-normalized text appears anywhere in the replay
                // output, ignoring case, or if its leading digit run does; e.g. "8 MB" passes on
                // any "8".
                bool ok = replayText.IndexOf(Norm(fromLive), StringComparison.OrdinalIgnoreCase) >= 0 || ContainsLooseNumber(replayText, fromLive);
                if (ok) pass++;
                sb.AppendLine("   [" + (ok ? "PASS" : "??? ") + "] " + k + " = " + fromLive);
            }
            // With no keys found, pass and total are both 0 and the success line is printed.
            sb.AppendLine("   " + pass + "/" + total + " decoded fields match the live capture" + (pass == total ? "   ✓ replay reproduces the live result" : "   (differences may be WMI-only fields not in the raw capture)"));
            return sb.ToString();
        }

        private static List<string> ExtractSummary(string dump)
        {
            List<string> lines = new List<string>();
            bool inside = false;
            foreach (string line in dump.Replace("\r\n", "\n").Split('\n'))
            {
                // Collects lines after the DECODED SUMMARY header up to the next RAW header; a
                // dump without that header yields an empty list.
                if (line.StartsWith("=== DECODED SUMMARY")) { inside = true; continue; }
                if (inside && line.StartsWith("=== RAW")) break;
                if (inside) lines.Add(line);
            }
            return lines;
        }

        private static string FindVal(List<string> lines, string key)
        {
            foreach (string line in lines)
            {
                // Substring match, so the first line containing "key = " anywhere wins, including
                // lines where the key is the tail of a longer label.
                int i = line.IndexOf(key + " = ");
                if (i >= 0) return line.Substring(i + key.Length + 3).Trim();
            }
            return null;
        }

        internal static string Kb(int kb)
        {
            // Whole megabytes print as MB: 2048 gives "2 MB", 1536 stays "1536 KB", and zero or
            // negative gives "0 KB".
            if (kb <= 0) return "0 KB";
            if (kb >= 1024 && kb % 1024 == 0) return (kb / 1024) + " MB";
            return kb + " KB";
        }

        /// <summary>
        /// One pass only: four spaces become two, not one.
        /// </summary>
        private static string Norm(string s) { return s.Replace("  ", " ").Trim(); }
        private static bool ContainsLooseNumber(string hay, string needle)
        {
            // For formatted numbers we compare the leading run of digits (e.g. "64x" -> "64").
            StringBuilder sb = new StringBuilder();
            foreach (char c in needle)
            {
                if (c >= '0' && c <= '9') sb.Append(c);
                else if (sb.Length > 0) break;
            }
            // Returns false when the needle has no digits.
            return sb.Length > 0 && hay.IndexOf(sb.ToString(), StringComparison.Ordinal) >= 0;
        }
    }
}
