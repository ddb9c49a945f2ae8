using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RetroKelvinPro
{
    /// <summary>
    /// The hardware report: the measured clock, the decoded summary, then the raw bytes behind it
    /// (CPUID, MSR, PCI, SPD, Super-I/O), in the format that Replay.Load and Replay.Compare read.
    /// </summary>
    internal static class HwDump
    {
        /// <summary>The MSRs that Fsb reads.</summary>
        static readonly uint[] Msrs = { 0x2A, 0x2C, 0xCD, 0x198, 0xC0010042, 0xC0010071 };

        public static string Build()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("RetroKelvin PRO hardware report");
            sb.AppendLine("measured_mhz: " + Tsc.MeasureMHz().ToString("0.0", CultureInfo.InvariantCulture));
            sb.AppendLine();

            sb.AppendLine("=== DECODED SUMMARY ===");
            RigSpec spec = RigSpec.Gather(null);
            Block(sb, "CPU", spec.Cpu);
            Block(sb, "GPU", spec.Gpu);
            Block(sb, "RAM", spec.Ram);
            Block(sb, "BOARD", spec.Board);
            Block(sb, "DISKS", spec.Disks);
            Block(sb, "DISPLAYS", spec.Displays);
            Block(sb, "OS", spec.Os);
            sb.AppendLine();

            sb.AppendLine("=== RAW: CPUID");
            uint[] v0 = Cpuid.Get(0, 0);
            if (v0 == null) sb.AppendLine("(unavailable)");
            else
            {
                for (uint leaf = 0; leaf <= Math.Min(v0[0], 0x1Fu); leaf++) CpuidRow(sb, leaf);
                uint[] e0 = Cpuid.Get(0x80000000, 0);
                if (e0 != null)
                    for (uint leaf = 0x80000000; leaf <= Math.Min(e0[0], 0x8000001Fu); leaf++) CpuidRow(sb, leaf);
            }
            sb.AppendLine();

            sb.AppendLine("=== RAW: MSR");
            foreach (uint index in Msrs)
            {
                uint eax, edx;
                sb.AppendLine(index.ToString("X8") + ": " + (Ring0.Rdmsr(index, out eax, out edx) ? edx.ToString("X8") + ":" + eax.ToString("X8") : "(unreadable)"));
            }
            sb.AppendLine();

            sb.AppendLine("=== RAW: PCI");
            if (Ring0.EnsureOpen())
            {
                for (byte dev = 0; dev < 32; dev++)
                for (byte fn = 0; fn < 8; fn++)
                {
                    uint addr = Ring0.PciAddr(0, dev, fn), id, cls;
                    if (!Ring0.ReadPci(addr, 0, out id) || id == 0xFFFFFFFF) continue;
                    Ring0.ReadPci(addr, 8, out cls);
                    sb.AppendLine("00:" + dev.ToString("00") + "." + fn + "  VEN=" + (id & 0xFFFF).ToString("X4") +
                                  " DEV=" + (id >> 16).ToString("X4") + " CLASS=" + (cls >> 8).ToString("X6"));
                    byte[] cfg = new byte[256];
                    for (uint reg = 0; reg < 256; reg += 4)
                    {
                        uint v;
                        if (!Ring0.ReadPci(addr, reg, out v)) v = 0xFFFFFFFF;
                        BitConverter.GetBytes(v).CopyTo(cfg, (int)reg);
                    }
                    Hex(sb, cfg);
                }
            }
            else sb.AppendLine("(ring-0 unavailable)");
            sb.AppendLine();

            sb.AppendLine("=== RAW: SPD");
            foreach (KeyValuePair<string, byte[]> m in Spd.DumpRawModules())
            {
                sb.AppendLine("module: " + m.Key);
                Hex(sb, m.Value);
            }
            sb.AppendLine();

            sb.AppendLine("=== RAW: Super-I/O");
            foreach (string line in SuperIO.DumpChipIds()) sb.AppendLine(line);
            sb.AppendLine("=== END");
            return sb.ToString();
        }

        static void Block(StringBuilder sb, string title, List<string[]> rows)
        {
            sb.AppendLine(title);
            foreach (string[] r in rows) sb.AppendLine("   " + r[0] + " = " + r[1]);
        }

        static void CpuidRow(StringBuilder sb, uint leaf)
        {
            uint[] r = Cpuid.Get(leaf, 0);
            if (r != null) sb.AppendLine(leaf.ToString("X8") + ".0: " + r[0].ToString("X8") + " " + r[1].ToString("X8") + " " + r[2].ToString("X8") + " " + r[3].ToString("X8"));
        }

        /// <summary>Rows of sixteen bytes, each led by its offset.</summary>
        static void Hex(StringBuilder sb, byte[] bytes)
        {
            for (int o = 0; o < bytes.Length; o += 16)
            {
                sb.Append("  " + o.ToString("X2") + ":");
                for (int i = o; i < o + 16 && i < bytes.Length; i++) sb.Append(" " + bytes[i].ToString("X2"));
                sb.AppendLine();
            }
        }
    }
}
