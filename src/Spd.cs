/*
 * Reads memory-module SPD data over SMBus. ReadAll and DumpRawModules first open Ring0. They then
 * scan PCI bus 0 with FindBuses for SMBus controllers and collect their I/O bases. Under the ISA
 * lock, they probe SPD slaves 0x50-0x53 on each bus in turn and stop at the first bus that yields
 * a module. ReadByte sends each byte read to Replay, the nForce register protocol or the
 * Intel-style protocol, and a failed read comes back as 0xFF. Decode turns the bytes into display
 * strings.
 */
using System;
using System.Collections.Generic;

namespace RetroKelvinPro
{
    /// <summary>
    /// Display record for one module; string fields start empty, so anything Decode does not fill
    /// stays blank.
    /// </summary>
    public class SpdModule
    {
        public int Slot;
        public string Type = "";
        public string Size = "";
        public string Speed = "";
        public string SpeedShort = "";
        public string Manufacturer = "";
        public string PartNumber = "";
    }

    /// <summary>
    /// SPD reader: locates the SMBus controller on PCI bus 0,
    /// then reads slaves 0x50-0x53 byte-by-byte.
    /// </summary>
    internal static class Spd
    {
        /// <summary>
        /// I/O base of one controller plus the flag that selects which byte-read protocol ReadByte
        /// uses.
        /// </summary>
        internal struct SmBus { public uint Base; public bool Nvidia; }
        /// <summary>Fractions of a nanosecond for the DDR2 tCK low-nibble codes A to E.</summary>
        static readonly double[] Ddr2TckFractions = { 0.25, 0.33, 0.66, 0.75, 0.875 };

        public static List<SpdModule> ReadAll()
        {
            List<SpdModule> mods = new List<SpdModule>();
            if (!Ring0.EnsureOpen()) return mods;
            List<SmBus> buses = FindBuses();
            if (buses.Count == 0) return mods;

            // Reading goes ahead even if the ISA lock was not obtained within 200; it is released
            // only when taken, and the finally also closes Ring0 if EnsureOpen opened it.
            bool taken = Ring0.WaitIsa(200);
            try
            {
                foreach (SmBus b in buses)
                {
                    mods.Clear();
                    for (byte slave = 0x50; slave <= 0x53; slave++)
                    {
                        // SPD byte 2 is the memory type: 7 is DDR, 8 is DDR2 and 11 is DDR3. A
                        // failed read gives 0xFF, which matches none of them, so empty slots are
                        // skipped; SDRAM (4) and DDR4 (12) are named by TypeName but never decoded
                        // here.
                        byte type = ReadByte(b, slave, 2);
                        if (type == 7 || type == 8 || type == 11)
                        {
                            SpdModule m = Decode(b, slave, type);
                            // Slave 0x50 becomes slot 1 and 0x53 becomes slot 4.
                            m.Slot = slave - 0x50 + 1;
                            mods.Add(m);
                        }
                    }
                    if (mods.Count > 0) break;  // found a working controller
                }
            }
            finally { if (taken) Ring0.ReleaseIsa(); Ring0.CloseIfWeOpened(); }
            return mods;
        }

        /// <summary>Raw 256-byte SPD images for each populated slot (diagnostic).</summary>
        public static List<KeyValuePair<string, byte[]>> DumpRawModules()
        {
            var outp = new List<KeyValuePair<string, byte[]>>();
            if (!Ring0.EnsureOpen()) return outp;
            var buses = FindBuses();
            // Same scan as ReadAll, but each populated slot is copied whole; the label records
            // protocol, base and slave.
            bool taken = Ring0.WaitIsa(300);
            try
            {
                foreach (SmBus b in buses)
                {
                    bool found = false;
                    for (byte slave = 0x50; slave <= 0x53; slave++)
                    {
                        byte type = ReadByte(b, slave, 2);
                        if (type == 7 || type == 8 || type == 11)
                        {
                            byte[] raw = new byte[256];
                            // 256 single-byte transactions; any failed read appears as 0xFF in the
                            // image.
                            for (int i = 0; i < 256; i++) raw[i] = ReadByte(b, slave, (byte)i);
                            outp.Add(new KeyValuePair<string, byte[]>(
                                (b.Nvidia ? "nForce" : "std") + " SMBus 0x" + b.Base.ToString("X4") + " slave 0x" + slave.ToString("X2"), raw));
                            found = true;
                        }
                    }
                    if (found) break;
                }
            }
            finally { if (taken) Ring0.ReleaseIsa(); Ring0.CloseIfWeOpened(); }
            return outp;
        }

        /// <summary>Scan PCI bus 0 for SMBus controllers.</summary>
        static List<SmBus> FindBuses()
        {
            List<SmBus> list = new List<SmBus>();
            // Every device and function number is probed without checking the multifunction bit;
            // absent functions return all ones and are skipped.
            for (byte dev = 0; dev < 32; dev++)
            for (byte fn = 0; fn < 8; fn++)
            {
                uint a = Ring0.PciAddr(0, dev, fn);
                if (!Ring0.ReadPci(a, 0x00, out uint id) || id == 0xFFFFFFFF) continue;
                if (!Ring0.ReadPci(a, 0x08, out uint classword)) continue;
                // The dword at 0x08 holds the base class in bits 31:24 and the subclass in 23:16,
                // so shifting by 16 and masking leaves class plus subclass.
                uint basecode = (classword >> 16) & 0xFFFF;
                if (basecode != 0x0C05) continue;          // SMBus class 0C05
                ushort vid = (ushort)(id & 0xFFFF);
                switch (vid)
                {
                    // These controllers may expose two bases, at 0x20 and 0x24; both are queued
                    // with the nForce protocol.
                    case 0x10DE:
                        TryBase(list, a, 0x20, true);
                        TryBase(list, a, 0x24, true);
                        break;
                    case 0x8086:
                        TryBase(list, a, 0x20, false);
                        break;
                    case 0x10B9:
                        TryBase(list, a, 0x14, false);
                        TryBase(list, a, 0x90, false);
                        break;
                    default:
                        // Other vendors: try 0x90, then 0x20.
                        TryBase(list, a, 0x90, false);
                        TryBase(list, a, 0x20, false);
                        break;
                }
            }
            return list;
        }

        static void TryBase(List<SmBus> list, uint pciAddr, byte offset, bool nv)
        {
            if (!Ring0.ReadPci(pciAddr, offset, out uint raw)) return;
            // Low bits of an I/O BAR are flag bits, so they are masked off: nForce bases keep
            // 4-byte alignment and others 16-byte. For example, a raw value of 0xE001 becomes
            // 0xE000.
            Add(list, raw & (nv ? 0xFFFCu : 0xFFF0u), nv);
        }

        static void Add(List<SmBus> list, uint b, bool nv)
        {
            // Empty or all-ones BARs (after masking) are rejected, and a base already listed from
            // another offset is not added twice.
            if (b == 0 || b == 0xFFF0u || b == 0xFFFCu) return;
            foreach (SmBus x in list) if (x.Base == b) return;
            list.Add(new SmBus { Base = b, Nvidia = nv });
        }

        static byte ReadByte(SmBus bus, byte slave, byte offset)
        {
            // While Replay.Active is set, bytes come from Replay.SpdByte and the controller is
            // never touched.
            if (Replay.Active) return Replay.SpdByte(slave, offset);
            return bus.Nvidia ? ReadByteNv(bus.Base, slave, offset) : ReadByteIntel(bus.Base, slave, offset);
        }

        /// <summary>Byte read, Intel/compat SMBus. Offsets are BAR-relative (HostStatus bar+0).</summary>
        static byte ReadByteIntel(uint smb, byte slave, byte offset)
        {
            try
            {
                // Writing 0xFF to the status register clears its sticky bits; WaitIdle then waits
                // for bit 0 (busy) to drop.
                Ring0.WriteIo(smb + 0, 0xFF);                       // clear status
                if (!WaitIdle(smb)) return 0xFF;
                Ring0.WriteIo(smb + 4, (byte)((slave << 1) | 1));   // XmitSlvA: addr + read bit
                Ring0.WriteIo(smb + 3, offset);                     // HstCmd: SPD byte offset
                // 0x48 sets the start bit (bit 6) with the byte-data command in bits 4:2.
                Ring0.WriteIo(smb + 2, 0x48);                       // HstCnt: byte data, start
                // The poll is bounded by iteration count, not time; if bit 1 (done) never appears,
                // the loop ends and 0xFF is returned.
                for (int i = 0; i < 2000; i++)
                {
                    byte st = Ring0.ReadIo(smb + 0);
                    if ((st & 0x1C) != 0) return 0xFF;              // DeviceErr | BusErr | Failed
                    if ((st & 0x02) != 0)
                    {
                        byte v = Ring0.ReadIo(smb + 5);             // HstD0
                        // Clearing status again leaves the controller ready for the next
                        // transaction.
                        Ring0.WriteIo(smb + 0, 0xFF);
                        return v;
                    }
                }
            }
            catch { }
            return 0xFF;
        }

        /// <summary>Byte read, nForce MCP SMBus.</summary>
        static byte ReadByteNv(uint b, byte slave, byte offset)
        {
            try
            {
                Ring0.WriteIo(b + 0x01, 0xFF);                      // SmBusPrtStat
                Ring0.WriteIo(b + 0x02, (byte)((slave & 0x7F) << 1)); // SmBusSlvAdr: 7-bit in bits 7:1
                Ring0.WriteIo(b + 0x03, offset);                    // SmBusCmd
                Ring0.WriteIo(b + 0x00, 0x07);                      // SmBusPrtCtl: byte read
                for (int i = 0; i < 5000; i++)
                {
                    byte st = Ring0.ReadIo(b + 0x01);
                    // The first nonzero status decides the result on that iteration; a status with
                    // none of bits 0-2, 4 or 7 set also yields 0xFF.
                    if (st == 0) continue;                          // busy
                    if ((st & 0x07) != 0) return 0xFF;              // aborted (bits 0-2)
                    if ((st & 0x90) != 0) return Ring0.ReadIo(b + 0x04); // data ready (bit 4) + done (bit 7)
                    return 0xFF;
                }
            }
            catch { }
            return 0xFF;
        }

        /// <summary>
        /// Gives up after 2000 reads with bit 0 still set; the caller then returns 0xFF without
        /// starting a transfer.
        /// </summary>
        static bool WaitIdle(uint smb)
        {
            for (int i = 0; i < 2000; i++)
                if ((Ring0.ReadIo(smb + 0) & 0x01) == 0) return true;
            return false;
        }

        static SpdModule Decode(SmBus smb, byte slave, byte type)
        {
            SpdModule m = new SpdModule();
            m.Type = TypeName(type);

            if (type == 0x07 || type == 0x08)   // DDR / DDR2
            {
                // Part number bytes 73-90
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // 18 part-number bytes; non-printable bytes such as padding are dropped and the
                // rest is trimmed.
                for (byte o = 73; o <= 90; o++)
                {
                    byte v = ReadByte(smb, slave, o);
                    if (v >= 32 && v < 127) sb.Append((char)v);
                }
                m.PartNumber = sb.ToString().Trim();
                // Manufacturer bytes 64-71 (first non-0x7F short)
                for (byte o = 64; o <= 71; o++)
                {
                    // Only the first byte that is neither the 0x7F continuation code nor 0 is
                    // looked up, so the bank count is ignored; if all eight are skipped,
                    // Manufacturer stays empty.
                    byte v = ReadByte(smb, slave, o);
                    if (v != 0x7F && v != 0) { m.Manufacturer = Jedec(v); break; }
                }
                // tCK byte 9: high nibble whole, low nibble tenths; DDR2 codes A-E as .25, .33,
                // .66, .75 and .875
                byte tck = ReadByte(smb, slave, 9);
                int lowNibble = tck & 0xF;
                // Example: tck 0x50 gives 5.0 ns, so 2000/5 = 400 MT/s, PC-3200; DDR2 0x3D gives
                // 3.75 ns.
                double ns = (tck >> 4) + (type == 0x08 && lowNibble >= 0xA && lowNibble <= 0xE ? Ddr2TckFractions[lowNibble - 0xA] : lowNibble * 0.1);
                if (ns > 0)
                {
                    // tCK in ns gives 1000/ns MHz, and double data rate doubles that, so MT/s =
                    // 2000/ns, rounded to tens. For example, 3.75 ns gives 533.3, then 53.33,
                    // which rounds to 53, so 530 MT/s and the string "PC2-4240 (530 MT/s)".
                    int mts = (int)Math.Round(2000.0 / ns / 10) * 10;
                    m.Speed = (type == 0x08 ? "PC2-" : "PC-") + (mts * 8) + " (" + mts + " MT/s)";
                    m.SpeedShort = (type == 0x08 ? "DDR2-" : "DDR-") + mts;
                }
            }
            else if (type == 0x0B)              // DDR3
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // For DDR3, only the part number (bytes 128-145) is decoded, so Manufacturer,
                // Speed and SpeedShort stay empty.
                for (byte o = 128; o <= 145; o++)
                {
                    byte v = ReadByte(smb, slave, o);
                    if (v >= 32 && v < 127) sb.Append((char)v);
                }
                m.PartNumber = sb.ToString().Trim();
            }
            return m;
        }
        static string TypeName(byte t)
        {
            // Unknown type codes are shown as hex, such as "type 0x0F".
            switch (t) { case 0x04: return "SDRAM"; case 0x07: return "DDR"; case 0x08: return "DDR2"; case 0x0B: return "DDR3"; case 0x0C: return "DDR4"; default: return "type 0x" + t.ToString("X2"); }
        }

        /// <summary>JEDEC manufacturer ID → name.</summary>
        static string Jedec(byte code)
        {
            // A single-byte lookup without bank; unknown codes are shown as "ID 0xNN". Decode
            // never passes 0x7F, so that case is never reached from there.
            switch (code)
            {
                case 0x2C: return "Micron";
                case 0x4F: return "Transcend";
                case 0x7F: return "";
                case 0x9E: case 0x04: return "Corsair";
                case 0x2E: return "Mushkin";
                case 0x1B: return "Crucial";
                case 0x5C: return "PNY";
                case 0x0B: return "Nanya";
                case 0xCE: return "Samsung";
                case 0xAD: return "Hynix";
                case 0xB0: return "OCZ";
                case 0x98: return "Kingston";
                case 0xC1: return "Infineon";
                case 0xFE: return "Elpida";
                case 0x83: return "Fairchild";
                default: return "ID 0x" + code.ToString("X2");
            }
        }
    }
}
