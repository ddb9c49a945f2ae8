using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using OpenHardwareMonitor.Hardware;

namespace RetroKelvinPro
{
    /// <summary>
    /// The System Details inventory, as {key, value} rows per block. It is gathered from what the
    /// program already decodes (CPUID, the bus ratio, SPD, the PCI chipset), the live sensor tree
    /// when a form is given, the BIOS keys of the registry, the drives, the screens and the OS.
    /// No machine or user name is read. Keys and values that Replay.Compare checks are written
    /// the way Replay.Run prints them.
    /// </summary>
    internal class RigSpec
    {
        public List<string[]> Cpu = new List<string[]>();
        public List<string[]> Gpu = new List<string[]>();
        public List<string[]> Ram = new List<string[]>();
        public List<string[]> Board = new List<string[]>();
        public List<string[]> Disks = new List<string[]>();
        public List<string[]> Displays = new List<string[]>();
        public List<string[]> Os = new List<string[]>();

        /// <summary>form may be null: then the sensor tree and the measured texts are left out.</summary>
        public static RigSpec Gather(MainForm form)
        {
            RigSpec r = new RigSpec();
            try { r.GatherCpu(form); } catch { }
            try { r.GatherGpu(form); } catch { }
            try { r.GatherRam(form); } catch { }
            try { r.GatherBoard(form); } catch { }
            try { r.GatherDisks(form); } catch { }
            try { r.GatherDisplays(); } catch { }
            try { r.GatherOs(); } catch { }
            return r;
        }

        static void Add(List<string[]> rows, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) rows.Add(new[] { key, value });
        }

        void GatherCpu(MainForm form)
        {
            IHardware node = form != null ? form.FindHardware(HardwareType.CPU) : null;
            CpuDetail d = CpuDetail.Gather();
            Add(Cpu, "Name", d.Brand != "" ? d.Brand : node != null ? node.Name : "");
            if (d.Ok)
            {
                Add(Cpu, "Vendor", d.Vendor);
                Add(Cpu, "Family/Model", d.Family + " / " + d.Model + " / step " + d.Stepping);
                Add(Cpu, "L1 cache", d.L1Data + " KB data / " + d.L1Inst + " KB inst");
                Add(Cpu, "L2 cache", Replay.Kb(d.L2));
                Add(Cpu, "L3 cache", Replay.Kb(d.L3));
                Add(Cpu, "Instructions", string.Join(", ", d.InstructionSets.ToArray()));
                Add(Cpu, "Edition", d.Edition);
            }
            Add(Cpu, "Logical processors", Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture));
            Fsb.Info fs = Fsb.Compute();
            string clock = form != null ? form._cpuClockText : null;
            if (clock == null && fs.CpuMHz > 0) clock = Math.Round(fs.CpuMHz) + " MHz";
            float? sensorClock = MainForm.MaxClock(node);
            if (clock == null && sensorClock != null) clock = MainForm.Mhz(sensorClock);
            Add(Cpu, "Clock", clock);
            if (fs.Ok)
            {
                Add(Cpu, "Multiplier", fs.Mult.ToString("0.##", CultureInfo.InvariantCulture) + "x");
                Add(Cpu, fs.BusLabel, Math.Round(fs.FsbMHz) + " MHz");
            }
            float? temp = MainForm.CpuTemp(node);
            if (temp != null) Add(Cpu, "Temperature", MainForm.Deg(temp));
        }

        void GatherGpu(MainForm form)
        {
            IHardware gpu = form != null ? form.FindGpu() : null;
            if (gpu == null) return;
            Add(Gpu, "Name", gpu.Name);
            float? clock = MainForm.Named(gpu, SensorType.Clock, "GPU Core") ?? MainForm.MaxOf(gpu, SensorType.Clock);
            if (clock != null) Add(Gpu, "Core clock", MainForm.Mhz(clock));
            float? temp = MainForm.Named(gpu, SensorType.Temperature, "GPU Core") ?? MainForm.MaxOf(gpu, SensorType.Temperature);
            if (temp != null) Add(Gpu, "Temperature", MainForm.Deg(temp));
        }

        void GatherRam(MainForm form)
        {
            IHardware node = form != null ? form.FindHardware(HardwareType.RAM) : null;
            float? used = MainForm.Named(node, SensorType.Data, "Used Memory");
            float? avail = MainForm.Named(node, SensorType.Data, "Available Memory");
            if (used != null && avail != null)
                Add(Ram, "Total", (used.Value + avail.Value).ToString("0.0", CultureInfo.InvariantCulture) + " GB");
            List<SpdModule> mods = Spd.ReadAll();
            if (mods.Count > 0) Add(Ram, "Type", mods[0].Type);
            string speed = form != null ? form._ramSpeedText : null;
            if (speed == null && mods.Count > 0) speed = mods[0].SpeedShort;
            Add(Ram, "Speed", speed);
            foreach (SpdModule m in mods)
                Add(Ram, "Slot " + m.Slot, (m.Type + " " + m.SpeedShort + "  " + m.Manufacturer + " " + m.PartNumber).Trim());
        }

        void GatherBoard(MainForm form)
        {
            using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                if (bios != null)
                {
                    Add(Board, "Manufacturer", bios.GetValue("BaseBoardManufacturer") as string);
                    Add(Board, "Model", bios.GetValue("BaseBoardProduct") as string);
                    Add(Board, "BIOS", ((bios.GetValue("BIOSVendor") as string) + " " + (bios.GetValue("BIOSVersion") as string) +
                        " " + (bios.GetValue("BIOSReleaseDate") as string)).Trim());
                }
            }
            Chipset.Gather(Board);
            if (form == null) return;
            foreach (IHardware hw in form.AllHardware())
            {
                if (hw.HardwareType != HardwareType.Mainboard) continue;
                foreach (IHardware sub in hw.SubHardware) Add(Board, "Sensor chip", sub.Name);
            }
        }

        void GatherDisks(MainForm form)
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable && d.DriveType != DriveType.Network)) continue;
                    Add(Disks, d.Name, d.DriveFormat + ", " + Gb(d.TotalSize) + " (" + Gb(d.AvailableFreeSpace) + " free)");
                }
                catch { }
            }
            if (form == null) return;
            foreach (IHardware hw in form.AllHardware())
            {
                if (hw.HardwareType != HardwareType.HDD) continue;
                float? temp = MainForm.MaxOf(hw, SensorType.Temperature);
                Add(Disks, "Drive", hw.Name + (temp != null ? ", " + MainForm.Deg(temp) : ""));
            }
        }

        void GatherDisplays()
        {
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
                Add(Displays, "Display " + (i + 1), screens[i].Bounds.Width + " x " + screens[i].Bounds.Height + ", " +
                    screens[i].BitsPerPixel + "-bit" + (screens[i].Primary ? ", primary" : ""));
        }

        void GatherOs()
        {
            Add(Os, "Version", Environment.OSVersion.VersionString);
            Add(Os, "Architecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            Add(Os, "Runtime", "CLR " + Environment.Version + (Type.GetType("Mono.Runtime") != null ? " (Mono)" : ""));
        }

        static string Gb(long bytes)
        {
            return (bytes / 1024.0 / 1024 / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
