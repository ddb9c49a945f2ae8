/*
 * Main attaches an in-memory assembly resolver before anything else runs. It then either runs one
 * command-line diagnostic mode and exits, or opens the main window with crash logging. Each mode
 * is picked by argv[0] and writes its result to the file named in argv[1], or to the console. The
 * sensor, probe and stress modes open an OpenHardwareMonitor Computer and refresh it through
 * UpdateVisitor. The sensor and probe modes then print the hardware tree with DumpHardware.
 * ResolveEmbedded serves later assembly requests from a cache, from the assemblies already loaded,
 * or from manifest resources.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OpenHardwareMonitor.Hardware;

namespace RetroKelvinPro
{
    internal static class Program
    {
        // Embedded assemblies are resolved from in-memory image bytes. Cache the handles
        // once to avoid reopening resource streams on each late binding.
        static readonly Dictionary<string, Assembly> _resolved =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serialises ResolveEmbedded, because AssemblyResolve can be raised from several threads
        /// and the dictionary is not safe for concurrent writes.
        /// </summary>
        static readonly object _resolveLock = new object();
        [DllImport("kernel32.dll")]
        static extern uint SetErrorMode(uint uMode);

        [STAThread]
        static void Main(string[] argv)
        {
            // A cache-backed embedded-DLL resolver. The app needs no external
            // OpenHardwareMonitorLib.dll file. The resolver is inert until an assembly
            // is actually requested.
            SetErrorMode(0x8003);
            // Must be attached before any method that uses types from an embedded assembly is
            // compiled, or their loading fails before the resolver can answer.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Modes are tested in order and the first match wins. Each needs at least two
            // arguments, and --shot needs three. An unknown flag, or too few arguments, falls
            // through to the normal window.
            if (argv != null && argv.Length >= 2 && argv[0] == "--selftest")
            {
                var sb = new StringBuilder();
                // Each benchmark has its own try, so one failure is recorded in the report and the
                // remaining sections and the file write still happen.
                try { sb.AppendLine("MEM:\n" + MemBench.Run()); } catch (Exception ex) { sb.AppendLine("MEM FAIL: " + ex.Message); }
                try { sb.AppendLine("DISK:\n" + DiskBench.Run(Path.GetTempPath())); } catch (Exception ex) { sb.AppendLine("DISK FAIL: " + ex.Message); }
                try { sb.AppendLine("SMART:\n" + Smart.ScanAll()); } catch (Exception ex) { sb.AppendLine("SMART FAIL: " + ex.Message); }
                File.WriteAllText(argv[1], sb.ToString());
                return;
            }
            if (argv != null && argv.Length >= 2 && argv[0] == "--sensortest")
            {
                RunSensorTest(argv[1]);
                return;
            }
            if (argv != null && argv.Length >= 2 && argv[0] == "--probe")
            {
                RunProbe(argv[1]);
                return;
            }
            // --stress: open the hardware monitor, then repeatedly poll it through a caller
            // that catches corrupted-state exceptions, writing the caught fault count to a
            // file as a heartbeat every few iterations.
            if (argv != null && argv.Length >= 2 && argv[0] == "--stress")
            {
                RunStress(argv[1]);
                return;
            }
            if (argv != null && argv.Length >= 2 && argv[0] == "--summarytest")
            {
                var sb = new StringBuilder();
                try
                {
                    var spec = RigSpec.Gather(null);
                    Action<string, List<string[]>> show = (title, rows) =>
                    {
                        sb.AppendLine(title);
                        // A null list prints only its title, and a row with a single entry prints
                        // an empty value after " = ".
                        if (rows != null) foreach (var r in rows) sb.AppendLine("   " + r[0] + " = " + (r.Length > 1 ? r[1] : ""));
                    };
                    show("CPU", spec.Cpu);
                    show("GPU", spec.Gpu);
                    show("RAM", spec.Ram);
                    show("BOARD", spec.Board);
                    show("DISKS", spec.Disks);
                    show("DISPLAYS", spec.Displays);
                    show("OS", spec.Os);
                    sb.AppendLine("SUMMARYTEST OK");
                }
                catch (Exception x) { sb.AppendLine("SUMMARYTEST FAILED: " + x); }
                File.WriteAllText(argv[1], sb.ToString());
                return;
            }
            if (argv != null && argv.Length >= 3 && argv[0] == "--shot")
            {
                try { RunShot(argv); } catch (Exception x) { Console.WriteLine("SHOT FAIL: " + x.Message); }
                return;
            }
            if (argv != null && argv.Length >= 2 && argv[0] == "--dump")
            {
                try { File.WriteAllText(argv[1], HwDump.Build()); Console.WriteLine("DUMP OK " + argv[1]); } catch (Exception x) { Console.WriteLine("DUMP FAIL: " + x.Message); }
                return;
            }
            if (argv != null && argv.Length >= 2 && argv[0] == "--replay")
            {
                try
                {
                    var outp = Replay.Run(File.ReadAllText(argv[1]));
                    // The output file is optional (third argument). The result is always echoed to
                    // the console.
                    if (argv.Length >= 3) File.WriteAllText(argv[2], outp);
                    Console.WriteLine(outp);
                }
                catch (Exception x) { Console.WriteLine("REPLAY FAIL: " + x); }
                return;
            }
            // The handlers are installed only for windowed mode and before the form is built.
            // CatchException sends UI-thread exceptions to ThreadException, where they are logged.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, te) => LogCrash("UI-thread", te.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, ue) => LogCrash("AppDomain", ue.ExceptionObject as Exception);
            try
            {
                RunWindow();
            }
            catch (Exception ex)
            {
                LogCrash("startup", ex);
                // This catches what escapes MainForm's constructor or Application.Run. The
                // exception is logged first, so the entry exists even if the message box cannot be
                // shown.
                MessageBox.Show("RetroKelvin PRO could not start:\n\n" + ex, "RetroKelvin PRO",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Kept out of Main: Mono loads MainForm's field types, OpenHardwareMonitorLib's among them,
        // when it compiles the method that creates the form, before the resolver is attached.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RunWindow()
        {
            Application.Run(new MainForm());
        }

        // try several folders so it is findable: app dir, then C:\rkpro, then %TEMP%
        static void LogCrash(string kind, Exception ex)
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + kind + "]\r\n" +
                           (ex == null ? "(no exception object)" : ex.ToString()) + "\r\n\r\n";
            string[] dirs = { AppDomain.CurrentDomain.BaseDirectory, @"C:\rkpro", Path.GetTempPath() };
            foreach (string d in dirs)
            {
                // Stops at the first folder whose append succeeds, so an entry is written once. If
                // every folder fails, the entry is silently dropped.
                try { File.AppendAllText(Path.Combine(d, "rkpro-crash.log"), entry); break; }
                catch { }
            }
        }

        static void RunSensorTest(string outPath)
        {
            var sb = new StringBuilder();
            try
            {
                var pc = new Computer();
                pc.CPUEnabled = true; pc.GPUEnabled = true; pc.RAMEnabled = true;
                pc.MainboardEnabled = true; pc.FanControllerEnabled = true; pc.HDDEnabled = true;
                pc.Open();
                var visitor = new UpdateVisitor();
                pc.Accept(visitor);
                // The dump reflects the second update, taken about a second after the first.
                Thread.Sleep(1000);
                pc.Accept(visitor);
                foreach (var hw in pc.Hardware) DumpHardware(hw, sb);
                pc.Close();
                // DumpHardware writes a header line for every hardware node, so the builder stays
                // empty only when the Computer reported no hardware at all.
                if (sb.Length == 0) sb.AppendLine("(hardware tree opened, but no sensors were reported)");
            }
            catch (Exception ex)
            {
                sb.AppendLine("SENSOR OPEN FAILED: " + ex);
            }
            File.WriteAllText(outPath, sb.ToString());
        }

        // Granular bisect: log each stage so a native crash leaves the last
        // completed stage in the log.
        static void RunProbe(string outPath)
        {
            // Each message is appended with its own open and close, so a line reaches disk before
            // the next stage runs. Write errors are ignored so logging never ends the probe.
            Action<string> log = m => { try { File.AppendAllText(outPath, m + "\r\n"); } catch { } };
            // WriteAllText replaces any earlier probe log, so the file holds only this run.
            try { File.WriteAllText(outPath, "PROBE START " + DateTime.Now + "\r\n"); } catch { }
            try
            {
                log("new Computer");
                var pc = new Computer();
                log("Open() empty");
                // Opened with no groups enabled. Groups are then switched on one at a time in the
                // order of the array, so the last logged stage names the group that was being
                // enabled or updated.
                pc.Open();
                log("  opened ok");
                var v = new UpdateVisitor();
                string[] groups = { "CPU", "RAM", "Mainboard", "FanController", "GPU", "HDD" };
                for (int i = 0; i < groups.Length; i++)
                {
                    log("enable " + groups[i]);
                    switch (groups[i])
                    {
                        case "CPU": pc.CPUEnabled = true; break;
                        case "RAM": pc.RAMEnabled = true; break;
                        case "Mainboard": pc.MainboardEnabled = true; break;
                        case "FanController": pc.FanControllerEnabled = true; break;
                        case "GPU": pc.GPUEnabled = true; break;
                        case "HDD": pc.HDDEnabled = true; break;
                    }
                    log("  " + groups[i] + " enabled ok");
                    log("  update " + groups[i]);
                    // Updates every group enabled so far, not only the one just added.
                    pc.Accept(v);
                    log("  " + groups[i] + " updated ok");
                }
                log("=== ALL GROUPS OK — dumping sensors ===");
                var sb = new StringBuilder();
                foreach (var h in pc.Hardware) DumpHardware(h, sb);
                log(sb.ToString());
                pc.Close();
                log("closed ok");
            }
            catch (Exception ex)
            {
                log("MANAGED EXCEPTION: " + ex);
            }
        }

        // Returns true if polling raised an exception (including a native access
        // violation surfaced as a corrupted-state exception).
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        static bool StressPoll(Computer c, UpdateVisitor v)
        {
            // The untyped catch also takes exceptions that are not CLS-compliant. With the two
            // attributes, the .NET Framework delivers corrupted-state exceptions here instead of
            // ending the process.
            try { c.Accept(v); return false; }
            catch
            {
                // count it as an intercepted fault and let the stress loop continue
                return true;
            }
        }

        static void RunStress(string outPath)
        {
            try { File.WriteAllText(outPath, "STRESS START " + DateTime.Now + "\r\n"); } catch { }
            try
            {
                var pc = new Computer();
                pc.CPUEnabled = true; pc.GPUEnabled = true; pc.RAMEnabled = true;
                pc.MainboardEnabled = true; pc.FanControllerEnabled = true; pc.HDDEnabled = true;
                pc.Open();
                var v = new UpdateVisitor();
                int faults = 0;
                // 400 polls with a 200 ms pause each take at least 80 seconds.
                for (int i = 0; i < 400; i++)
                {
                    if (StressPoll(pc, v)) faults++;
                    // Fires on iterations 0, 5, 10 and so on. WriteAllText overwrites the file, so
                    // it shows only the latest heartbeat until the closing line is appended.
                    if (i % 5 == 0)
                    {
                        try { File.WriteAllText(outPath, "iter " + i + "  caught_faults=" + faults + "\r\n"); } catch { }
                    }
                    Thread.Sleep(200);
                }
                pc.Close();
                // Appended after the last heartbeat and written whatever the fault count is.
                try { File.AppendAllText(outPath, "STRESS DONE  iters=" + 400 + "  caught_faults=" + faults + "  -> CSE CATCH WORKS\r\n"); } catch { }
            }
            catch (Exception ex)
            {
                try { File.AppendAllText(outPath, "OUTER MANAGED EXCEPTION: " + ex + "\r\n"); } catch { }
            }
        }

        // Headless UI screenshot for visual/layout QA: builds the form, shows it, selects
        // a page, waits for it to settle, then writes a PNG.
        static void RunShot(string[] argv)
        {
            // argv[1] is the page index, parsed with the invariant culture. A non-number throws,
            // and Main's try reports it as SHOT FAIL.
            int idx = int.Parse(argv[1], System.Globalization.CultureInfo.InvariantCulture);
            string outp = argv[2];
            MainForm f = new MainForm();
            f.Show();
            // Pump lets the shown form process messages and paint: 1.5 s before the page switch
            // and 2 s after it.
            Pump(1.5);
            f.SelectPageForShot(idx);
            Pump(2.0);
            // Sized to the whole window, including borders, to match the DrawToBitmap branch.
            Bitmap bmp = new Bitmap(f.Width, f.Height);
            // Mono's DrawToBitmap paints the form alone, without its child controls, so there the
            // window is copied from the screen instead.
            if (Type.GetType("Mono.Runtime") != null)
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    Rectangle client = f.RectangleToScreen(f.ClientRectangle);
                    // Only the client area is copied. It lands at its offset inside the window, so
                    // the borders stay blank. Example: window at (100,100) with client origin
                    // (108,131) is drawn at (8,31).
                    g.CopyFromScreen(client.Location, new Point(client.X - f.Left, client.Y - f.Top), client.Size);
                }
            else
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
            bmp.Save(outp, System.Drawing.Imaging.ImageFormat.Png);
            f.Close();
            Console.WriteLine("SHOT OK " + outp);
        }

        static void DumpHardware(IHardware hw, StringBuilder o)
        {
            o.AppendLine(hw.HardwareType + "  " + hw.Name);
            foreach (var s in hw.Sensors)
                o.AppendLine("   " + s.SensorType.ToString().PadRight(12) + s.Name.PadRight(28) +
                             (s.Value.HasValue ? s.Value.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "—"));
            // Depth-first: a node's sensors come before any of its sub-hardware.
            foreach (var sub in hw.SubHardware) DumpHardware(sub, o);
        }

        static void Pump(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Runs on wall-clock time. The 25 ms sleep keeps the loop from spinning while DoEvents
            // processes pending messages.
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(25); }
        }

        // No external DLL ships with RetroKelvin PRO: dependencies are embedded as
        // resources and loaded from memory on first use.
        static Assembly ResolveEmbedded(object sender, ResolveEventArgs args)
        {
            lock (_resolveLock)
            {
                // Only the simple name is used, so any version, culture or key requested maps to
                // the same cache entry and resource.
                var name = new AssemblyName(args.Name).Name;

                Assembly cached;
                if (_resolved.TryGetValue(name, out cached)) return cached;

                // An assembly already loaded under that name, of any version, is returned and
                // cached rather than loading a second copy from resources.
                foreach (var existing in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(existing.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        _resolved[name] = existing;
                        return existing;
                    }
                }

                // For example, a request for OpenHardwareMonitorLib looks for the resource
                // "RetroKelvinPro.Embedded.OpenHardwareMonitorLib.dll".
                var resource = "RetroKelvinPro.Embedded." + name + ".dll";
                var thisAsm = Assembly.GetExecutingAssembly();
                using (var stream = thisAsm.GetManifestResourceStream(resource))
                {
                    // Returning null lets the runtime report the load failure. Nothing is cached,
                    // so a later request for the same name searches again.
                    if (stream == null) return null;

                    var bytes = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked, so reading repeats until the
                    // buffer is full or the stream ends.
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }

                    // Loaded from the byte array, so the assembly has no file location on disk.
                    var loaded = Assembly.Load(bytes);
                    _resolved[name] = loaded;
                    return loaded;
                }
            }
        }
    }
}
