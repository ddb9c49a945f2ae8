// Stand-in for OpenHardwareMonitorLib 0.8.0: Computer builds its hardware tree from this
// machine's Linux files (/proc and /sys), read under the folder that OHM_STUB_ROOT names
// (default "/"), so that a run can point it at a made-up tree.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace OpenHardwareMonitor.Hardware
{
    public class Computer : IComputer
    {
        readonly List<IHardware> _hardware = new List<IHardware>();
        bool _open, _cpu, _gpu, _ram, _mainboard, _fanController, _hdd;
        IHardware[] _boardGroup, _cpuGroup, _ramGroup, _gpuGroup, _hddGroup;

        public bool CPUEnabled { get { return _cpu; } set { _cpu = value; Rebuild(); } }
        public bool GPUEnabled { get { return _gpu; } set { _gpu = value; Rebuild(); } }
        public bool RAMEnabled { get { return _ram; } set { _ram = value; Rebuild(); } }
        public bool MainboardEnabled { get { return _mainboard; } set { _mainboard = value; Rebuild(); } }
        /// <summary>
        /// USB fan controllers; Linux shows none of them, so this group adds no hardware.
        /// </summary>
        public bool FanControllerEnabled { get { return _fanController; } set { _fanController = value; Rebuild(); } }
        public bool HDDEnabled { get { return _hdd; } set { _hdd = value; Rebuild(); } }

        public IHardware[] Hardware { get { lock (_hardware) return _hardware.ToArray(); } }

        public void Open()
        {
            Ring0.Open();
            _open = true;
            Rebuild();
        }

        public void Close()
        {
            _open = false;
            Rebuild();
            Ring0.Close();
        }

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hardware in Hardware) hardware.Accept(visitor);
        }

        /// <summary>
        /// A group switched on while open is added at once, and one switched off is removed, as in
        /// the library; groups that stay on keep their hardware and its readings.
        /// </summary>
        void Rebuild()
        {
            List<string> chips = _open ? Host.HwmonChips() : null;
            _boardGroup = _open && _mainboard ? _boardGroup ?? new IHardware[] { Board.Create(chips) } : null;
            _cpuGroup = _open && _cpu ? _cpuGroup ?? new IHardware[] { new Cpu(chips) } : null;
            _ramGroup = _open && _ram ? _ramGroup ?? new IHardware[] { Board.Memory() } : null;
            _gpuGroup = _open && _gpu ? _gpuGroup ?? Board.Gpus(chips).ToArray() : null;
            _hddGroup = _open && _hdd ? _hddGroup ?? Board.Drives(chips).ToArray() : null;
            lock (_hardware)
            {
                _hardware.Clear();
                foreach (IHardware[] group in new[] { _boardGroup, _cpuGroup, _ramGroup, _gpuGroup, _hddGroup })
                    if (group != null) _hardware.AddRange(group);
            }
        }
    }

    /// <summary>Paths under the root folder, and reads of single values from them.</summary>
    internal static class Host
    {
        public static string Root
        {
            get { string r = Environment.GetEnvironmentVariable("OHM_STUB_ROOT"); return string.IsNullOrEmpty(r) ? "/" : r; }
        }

        public static string Path(string relative) { return System.IO.Path.Combine(Root, relative); }

        public static string Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch { return null; }
        }

        /// <summary>The number in a file divided by scale, or null when it can't be read.</summary>
        public static float? Number(string path, float scale)
        {
            double d;
            string s = Read(path);
            if (s == null || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
            return (float)(d / scale);
        }

        /// <summary>The folders of /sys/class/hwmon, in number order.</summary>
        public static List<string> HwmonChips()
        {
            List<string> chips = new List<string>();
            string dir = Path("sys/class/hwmon");
            if (Directory.Exists(dir)) chips.AddRange(Directory.GetDirectories(dir, "hwmon*"));
            chips.Sort((a, b) => Index(a).CompareTo(Index(b)));
            return chips;
        }

        public static string ChipName(string chip) { return Read(System.IO.Path.Combine(chip, "name")) ?? ""; }

        /// <summary>The trailing number of a name such as hwmon3 or temp12_input.</summary>
        public static int Index(string name)
        {
            Match m = Regex.Match(System.IO.Path.GetFileName(name), @"(\d+)(_input)?$");
            return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }
    }

    internal class Sensor : ISensor
    {
        readonly Func<float?> _read;

        public Sensor(SensorType type, string name, Func<float?> read)
        {
            SensorType = type; Name = name; _read = read;
        }

        public SensorType SensorType { get; private set; }
        public string Name { get; private set; }
        public float? Value { get; set; }

        public void Read() { if (_read != null) Value = _read(); }
    }

    internal class Hardware : IHardware
    {
        public readonly List<Sensor> SensorList = new List<Sensor>();
        public readonly List<IHardware> SubList = new List<IHardware>();

        public Hardware(HardwareType type, string name) { HardwareType = type; Name = name; }

        public HardwareType HardwareType { get; private set; }
        public string Name { get; private set; }
        public ISensor[] Sensors { get { return SensorList.ToArray(); } }
        public IHardware[] SubHardware { get { return SubList.ToArray(); } }

        /// <summary>Reads every sensor of this node again; sub-hardware updates on its own.</summary>
        public virtual void Update() { foreach (Sensor s in SensorList) s.Read(); }

        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }

        /// <summary>A sensor that reads path divided by scale, added only when the file exists.</summary>
        public Sensor AddFile(SensorType type, string name, string path, float scale)
        {
            if (!File.Exists(path)) return null;
            Sensor s = new Sensor(type, name, () => Host.Number(path, scale));
            s.Read();
            SensorList.Add(s);
            return s;
        }

        /// <summary>
        /// The temp*, fan*, in* and pwm* inputs of a hwmon chip, named by their label files
        /// where the driver gives them.
        /// </summary>
        public void AddChip(string chip)
        {
            AddInputs(chip, @"^temp(\d+)_input$", SensorType.Temperature, "Temperature #", 1000f);
            AddInputs(chip, @"^fan(\d+)_input$", SensorType.Fan, "Fan #", 1f);
            AddInputs(chip, @"^in(\d+)_input$", SensorType.Voltage, "Voltage #", 1000f);
            AddInputs(chip, @"^pwm(\d+)$", SensorType.Control, "Fan Control #", 2.55f);
        }

        void AddInputs(string chip, string pattern, SensorType type, string prefix, float scale)
        {
            List<string> files = new List<string>();
            foreach (string f in Directory.GetFiles(chip))
                if (Regex.IsMatch(System.IO.Path.GetFileName(f), pattern)) files.Add(f);
            files.Sort((a, b) => Host.Index(a).CompareTo(Host.Index(b)));
            foreach (string f in files)
            {
                int n = Host.Index(f);
                string stem = System.IO.Path.GetFileName(f).Replace("_input", "");
                // in0 is the first voltage, so in-inputs count from one like the others.
                string label = Host.Read(System.IO.Path.Combine(chip, stem + "_label")) ?? prefix + (stem.StartsWith("in") ? n + 1 : n);
                AddFile(type, label, f, scale);
            }
        }
    }

    /// <summary>
    /// Load per core and in total from the change in /proc/stat between updates, clocks from
    /// cpufreq, and temperatures from a coretemp, k8temp or k10temp chip.
    /// </summary>
    internal class Cpu : Hardware
    {
        readonly List<Sensor> _loads = new List<Sensor>();
        long[] _idle, _total;

        public Cpu(List<string> chips) : base(HardwareType.CPU, CpuName())
        {
            List<long[]> stat = ReadStat();
            for (int i = 0; i < stat.Count; i++)
            {
                Sensor s = new Sensor(SensorType.Load, i == 0 ? "CPU Total" : "CPU Core #" + i, null);
                _loads.Add(s); SensorList.Add(s);
            }
            for (int i = 1; i < stat.Count; i++)
                AddFile(SensorType.Clock, "CPU Core #" + i,
                    Host.Path("sys/devices/system/cpu/cpu" + (i - 1) + "/cpufreq/scaling_cur_freq"), 1000f);
            foreach (string chip in chips)
            {
                string name = Host.ChipName(chip);
                if (name != "coretemp" && name != "k8temp" && name != "k10temp") continue;
                bool package = false;
                string[] temps = Directory.GetFiles(chip, "temp*_input");
                Array.Sort(temps, (a, b) => Host.Index(a).CompareTo(Host.Index(b)));
                foreach (string f in temps)
                {
                    string label = Host.Read(f.Replace("_input", "_label")) ?? "";
                    Match core = Regex.Match(label, @"^Core\s*(\d+)");
                    string sensor;
                    if (core.Success) sensor = "CPU Core #" + (int.Parse(core.Groups[1].Value) + 1);
                    else if (!package) { sensor = "CPU Package"; package = true; }
                    else sensor = "CPU " + (label != "" ? label : "Temperature #" + Host.Index(f));
                    AddFile(SensorType.Temperature, sensor, f, 1000f);
                }
            }
            Sample(stat);
        }

        public override void Update()
        {
            base.Update();
            Sample(ReadStat());
        }

        /// <summary>
        /// Sets each load from the busy share of the time passed since the last sample.
        /// </summary>
        void Sample(List<long[]> stat)
        {
            for (int i = 0; i < stat.Count && i < _loads.Count; i++)
            {
                long idle = stat[i][0], total = stat[i][1];
                if (_total != null && i < _total.Length && total > _total[i])
                {
                    double busy = 1.0 - (double)(idle - _idle[i]) / (total - _total[i]);
                    _loads[i].Value = (float)(100.0 * Math.Max(0, Math.Min(1, busy)));
                }
            }
            _idle = new long[stat.Count]; _total = new long[stat.Count];
            for (int i = 0; i < stat.Count; i++) { _idle[i] = stat[i][0]; _total[i] = stat[i][1]; }
        }

        /// <summary>{idle, total} jiffies of the "cpu" line, then of each "cpuN" line.</summary>
        static List<long[]> ReadStat()
        {
            List<long[]> rows = new List<long[]>();
            string text = Host.Read(Host.Path("proc/stat")) ?? "";
            foreach (string line in text.Split('\n'))
            {
                if (!line.StartsWith("cpu")) continue;
                string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long total = 0, idle = 0;
                // user nice system idle iowait irq softirq steal; guest time is already in user.
                for (int i = 1; i < f.Length && i <= 8; i++)
                {
                    long v = long.Parse(f[i], CultureInfo.InvariantCulture);
                    total += v;
                    if (i == 4 || i == 5) idle += v;
                }
                rows.Add(new[] { idle, total });
            }
            return rows;
        }

        static string CpuName()
        {
            string info = Host.Read(Host.Path("proc/cpuinfo")) ?? "";
            Func<string, string> field = key =>
            {
                Match m = Regex.Match(info, "^" + key + @"\s*:\s*(.+)$", RegexOptions.Multiline);
                return m.Success ? m.Groups[1].Value.Trim() : null;
            };
            string name = field("model name") ?? field("Hardware");
            if (name != null) return name;
            string part = field("CPU part");
            return part != null ? "CPU (implementer " + field("CPU implementer") + ", part " + part + ")" : "Generic CPU";
        }
    }

    /// <summary>The mainboard with its hwmon chips, memory, GPUs and drives.</summary>
    internal static class Board
    {
        static readonly string[] OwnChips = { "coretemp", "k8temp", "k10temp", "nouveau", "radeon", "amdgpu", "drivetemp" };

        /// <summary>Each hwmon chip that is not the CPU's, a GPU's or a drive's is a SuperIO sub-hardware.</summary>
        public static Hardware Create(List<string> chips)
        {
            string vendor = Host.Read(Host.Path("sys/class/dmi/id/board_vendor"));
            string model = Host.Read(Host.Path("sys/class/dmi/id/board_name"));
            string name = (vendor + " " + model).Trim();
            Hardware board = new Hardware(HardwareType.Mainboard, name != "" ? name : "Mainboard");
            foreach (string chip in chips)
            {
                string chipName = Host.ChipName(chip);
                if (Array.IndexOf(OwnChips, chipName) >= 0) continue;
                Hardware superIO = new Hardware(HardwareType.SuperIO, chipName.ToUpperInvariant());
                superIO.AddChip(chip);
                board.SubList.Add(superIO);
            }
            return board;
        }

        /// <summary>Used and available memory in GB, and the used share, from /proc/meminfo.</summary>
        public static Hardware Memory()
        {
            Hardware ram = new Hardware(HardwareType.RAM, "Generic Memory");
            Func<string, float?> kb = key =>
            {
                Match m = Regex.Match(Host.Read(Host.Path("proc/meminfo")) ?? "", "^" + key + @":\s*(\d+)", RegexOptions.Multiline);
                return m.Success ? (float?)long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
            };
            const float gb = 1024f * 1024f;
            Sensor[] s =
            {
                new Sensor(SensorType.Load, "Memory", () => kb("MemTotal") > 0 ? 100f * (kb("MemTotal") - kb("MemAvailable")) / kb("MemTotal") : null),
                new Sensor(SensorType.Data, "Used Memory", () => (kb("MemTotal") - kb("MemAvailable")) / gb),
                new Sensor(SensorType.Data, "Available Memory", () => kb("MemAvailable") / gb),
            };
            foreach (Sensor x in s) { x.Read(); ram.SensorList.Add(x); }
            return ram;
        }

        /// <summary>nouveau chips as NVIDIA GPUs, radeon and amdgpu chips as ATI ones.</summary>
        public static List<IHardware> Gpus(List<string> chips)
        {
            List<IHardware> list = new List<IHardware>();
            foreach (string chip in chips)
            {
                string name = Host.ChipName(chip);
                HardwareType type;
                if (name == "nouveau") type = HardwareType.GpuNvidia;
                else if (name == "radeon" || name == "amdgpu") type = HardwareType.GpuAti;
                else continue;
                Hardware gpu = new Hardware(type, (type == HardwareType.GpuNvidia ? "NVIDIA GPU (" : "AMD GPU (") + name + ")");
                gpu.AddFile(SensorType.Temperature, "GPU Core", Path.Combine(chip, "temp1_input"), 1000f);
                gpu.AddFile(SensorType.Load, "GPU Core", Path.Combine(chip, "device/gpu_busy_percent"), 1f);
                gpu.AddFile(SensorType.Clock, "GPU Core", Path.Combine(chip, "freq1_input"), 1e6f);
                gpu.AddFile(SensorType.Fan, "GPU Fan", Path.Combine(chip, "fan1_input"), 1f);
                list.Add(gpu);
            }
            return list;
        }

        /// <summary>One HDD node for each drivetemp chip, named by the drive's model.</summary>
        public static List<IHardware> Drives(List<string> chips)
        {
            List<IHardware> list = new List<IHardware>();
            foreach (string chip in chips)
            {
                if (Host.ChipName(chip) != "drivetemp") continue;
                Hardware hdd = new Hardware(HardwareType.HDD, Host.Read(Path.Combine(chip, "device/model")) ?? "Generic Hard Disk");
                hdd.AddFile(SensorType.Temperature, "Temperature", Path.Combine(chip, "temp1_input"), 1000f);
                list.Add(hdd);
            }
            return list;
        }
    }
}
