// Stand-in for OpenHardwareMonitorLib 0.8.0's internal Ring0 and Opcode classes, which
// RetroKelvin PRO reaches by reflection. There is no ring-0 driver here: PCI configuration
// space is read from /sys/bus/pci/devices/*/config and CPUID from /dev/cpu/N/cpuid (both under
// OHM_STUB_ROOT); this host gives no I/O-port, MSR or time-stamp-counter access, so those
// answer as a failed read would.

using System;
using System.IO;
using System.Threading;

namespace OpenHardwareMonitor.Hardware
{
    internal static class Ring0
    {
        static readonly Mutex isaBusMutex = new Mutex();
        static bool isOpen;

        /// <summary>Open when the host shows its PCI devices.</summary>
        public static bool IsOpen { get { return isOpen; } }

        public static void Open() { isOpen = Directory.Exists(Host.Path("sys/bus/pci/devices")); }

        public static void Close() { isOpen = false; }

        public static byte ReadIoPort(uint port) { return 0xFF; }

        public static void WriteIoPort(uint port, byte value) { }

        public static uint GetPciAddress(byte bus, byte device, byte function)
        {
            return (uint)(((bus & 0xFF) << 8) | ((device & 0x1F) << 3) | (function & 7));
        }

        /// <summary>
        /// A dword-aligned read of one function's configuration space; false, with all ones,
        /// where no such function answers.
        /// </summary>
        public static bool ReadPciConfig(uint pciAddress, uint regAddress, out uint value)
        {
            value = 0xFFFFFFFF;
            if (!isOpen || (regAddress & 3) != 0) return false;
            string name = string.Format("0000:{0:x2}:{1:x2}.{2}", (pciAddress >> 8) & 0xFF, (pciAddress >> 3) & 0x1F, pciAddress & 7);
            try
            {
                using (FileStream f = File.OpenRead(Host.Path("sys/bus/pci/devices/" + name + "/config")))
                {
                    byte[] b = new byte[4];
                    f.Seek(regAddress, SeekOrigin.Begin);
                    if (f.Read(b, 0, 4) != 4) return false;
                    value = BitConverter.ToUInt32(b, 0);
                    return true;
                }
            }
            catch { return false; }
        }

        public static bool WaitIsaBusMutex(int millisecondsTimeout)
        {
            try { return isaBusMutex.WaitOne(millisecondsTimeout, false); }
            catch (AbandonedMutexException) { return true; }
        }

        public static void ReleaseIsaBusMutex() { isaBusMutex.ReleaseMutex(); }

        public static bool Rdmsr(uint index, out uint eax, out uint edx)
        {
            eax = 0; edx = 0;
            return false;
        }
    }

    internal static class Opcode
    {
        public delegate ulong RdtscDelegate();

        /// <summary>Null: this host gives no time-stamp counter.</summary>
        public static RdtscDelegate Rdtsc;

        /// <summary>
        /// CPUID through the Linux cpuid device of processor 0, which answers at the offset
        /// ecxValue &lt;&lt; 32 | index; false where the host has no such device.
        /// </summary>
        public static bool Cpuid(uint index, uint ecxValue, out uint eax, out uint ebx, out uint ecx, out uint edx)
        {
            eax = ebx = ecx = edx = 0;
            try
            {
                using (FileStream f = File.OpenRead(Host.Path("dev/cpu/0/cpuid")))
                {
                    byte[] b = new byte[16];
                    f.Seek(((long)ecxValue << 32) | index, SeekOrigin.Begin);
                    if (f.Read(b, 0, 16) != 16) return false;
                    eax = BitConverter.ToUInt32(b, 0); ebx = BitConverter.ToUInt32(b, 4);
                    ecx = BitConverter.ToUInt32(b, 8); edx = BitConverter.ToUInt32(b, 12);
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
