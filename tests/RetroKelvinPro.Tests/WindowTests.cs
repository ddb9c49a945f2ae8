/*
 * Drives MainForm in this process, page by page, as a user would. The constructor points it at the
 * stub sensor tree and a throwaway settings folder through environment variables. Open records
 * every form so that Dispose can close them, reset the static skin, clear the variables and delete
 * the folder. Private controls and methods are reached by name through Harness.Field and
 * Harness.Call. Dialogs are answered through Harness.Drive with the titles and button texts
 * expected in turn. Busy adds real CPU load where a result needs it, and Painted renders a control
 * to a bitmap so icon colours can be counted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RetroKelvinPro.Tests
{
    /// <summary>
    /// The window's pages, driven in this process the way a user drives them, over the sample
    /// sensor tree (stubs/sample-root) and with settings in a fresh folder.
    /// </summary>
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty settings
        /// folder.
        /// </summary>
        readonly string _settings = Harness.TempDir();
        readonly List<Form> _forms = new List<Form>();

        public WindowTests()
        {
            Harness.AttachResolver();
            // Settings land under this folder in a RetroKelvinPro subfolder. The report test
            // writes report-url.txt there, and the skin test relies on the saved choice coming
            // back.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _settings);
            // The sensor reader takes the sample tree from here. The Fans test later swaps in an
            // empty folder to get no sensors.
            Environment.SetEnvironmentVariable("OHM_STUB_ROOT", Harness.SampleRoot);
        }

        public void Dispose()
        {
            // DoEvents lets the close messages of every form run before the folder they may write
            // to is deleted.
            foreach (Form f in _forms) { f.Close(); f.Dispose(); }
            Application.DoEvents();
            // Skin.Current is static and shared across tests, so a skin chosen in one test would
            // otherwise carry into the next.
            Skin.Current = Themes.Default;
            Environment.SetEnvironmentVariable("OHM_STUB_ROOT", null);
            Environment.SetEnvironmentVariable("RKPRO_DRIVES", null);
            Directory.Delete(_settings, true);
        }

        /// <summary>
        /// The first pump lets the shown form finish loading. The longer pump after the page switch
        /// gives the page's timers time for a first update. Page indexes follow the nav order
        /// checked in the start test, from 0 Overview to 8 Long Logging.
        /// </summary>
        MainForm Open(int page)
        {
            MainForm f = new MainForm();
            _forms.Add(f);
            f.Show();
            Harness.Pump(0.3);
            f.SelectPageForShot(page);
            Harness.Pump(1.2);
            return f;
        }

        static Label L(object o, string name) { return Harness.Field<Label>(o, name); }
        static Button B(object o, string name) { return Harness.Field<Button>(o, name); }

        /// <summary>Keeps one core busy while the body runs.</summary>
        static void Busy(Action body)
        {
            bool stop = false;
            // The flag is read with Volatile so the spinning loop sees the stop write. The thread
            // is a background thread so it cannot keep the process alive.
            Thread spin = new Thread(() => { while (!Volatile.Read(ref stop)) { } }) { IsBackground = true };
            spin.Start();
            // The finally block stops and joins the spinner even when the body's assertions throw.
            try { body(); } finally { Volatile.Write(ref stop, true); spin.Join(); }
        }

        [Fact]
        public void Start_ShowsNinePagesAndTheFooterClockTicks()
        {
            MainForm f = Open(0);
            List<PageDef> pages = Harness.Field<List<PageDef>>(f, "_pages");
            Assert.Equal(new[] { "Overview", "System Details", "All Sensors", "Fans", "Bottleneck", "Memory Bench", "Disk Bench", "Drive Health", "Long Logging" },
                pages.ConvertAll(p => p.NavButton.Text).ToArray());
            Label clock = L(f, "_clock");
            Assert.Matches(@"^Updated \d\d:\d\d:\d\d", clock.Text);
            string first = clock.Text;
            // The clock text includes seconds, so 1.5 s of pumping must change it once the footer
            // timer ticks.
            Harness.Pump(1.5);
            Assert.NotEqual(first, clock.Text);
        }

        /// <summary>Paints a control's Paint handlers onto a bitmap and counts pixels near a colour.</summary>
        static int Painted(Control c, Rectangle area, Color near)
        {
            using (Bitmap b = new Bitmap(c.Width, c.Height))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(c.BackColor);
                    // OnPaint is protected, so reflection calls it to run the control's Paint
                    // handlers onto the bitmap without the control being on screen.
                    typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { new PaintEventArgs(g, new Rectangle(Point.Empty, c.Size)) });
                }
                int n = 0;
                for (int x = area.Left; x < area.Right; x++)
                    for (int y = area.Top; y < area.Bottom; y++)
                    {
                        Color p = b.GetPixel(x, y);
                        // A pixel counts when its summed channel difference is under 24. For
                        // example, (110,105,100) against (100,100,100) gives 15 and counts.
                        if (Math.Abs(p.R - near.R) + Math.Abs(p.G - near.G) + Math.Abs(p.B - near.B) < 24) n++;
                    }
                return n;
            }
        }

        [Fact]
        public void Icons_EveryNavButtonHasItsGlyphAndEachCardItsWatermark()
        {
            MainForm f = Open(3);
            List<PageDef> pages = Harness.Field<List<PageDef>>(f, "_pages");
            // The nav button's glyph box: 21 by 22 pixels starting at (10,5).
            Rectangle icon = new Rectangle(10, 5, 21, 22);
            foreach (PageDef p in pages)
            {
                // Page 3 is selected, so only its glyph is drawn in its accent colour, while every
                // other button uses Skin.Sub.
                Color want = p == pages[3] ? p.Accent : Skin.Sub;
                Assert.True(Painted(p.NavButton, icon, want) >= 6, p.Name);
                // The 5-pixel strip right of the box must hold none of the glyph colour, so the
                // glyph stays inside its box.
                Assert.Equal(0, Painted(p.NavButton, new Rectangle(icon.Right, 5, 5, 22), want));
            }
            f.SelectPageForShot(0);
            Harness.Pump(0.3);
            Control card = L(Harness.Field<object>(f, "_ovGpu"), "Usage").Parent;
            // Each channel blends 28/255 of the GPU colour over 227/255 of the card colour, with
            // integer division per term. With Gpu.R 255 and Card.R 0, the red channel is 28.
            Color faint = Color.FromArgb(28 * Skin.Gpu.R / 255 + 227 * Skin.Card.R / 255, 28 * Skin.Gpu.G / 255 + 227 * Skin.Card.G / 255, 28 * Skin.Gpu.B / 255 + 227 * Skin.Card.B / 255);
            // The watermark must show as more than 50 faint pixels in the card's right half.
            Assert.True(Painted(card, new Rectangle(card.Width / 2, 0, card.Width / 2, card.Height), faint) > 50);
        }

        [Fact]
        public void Overview_CardsFollowTheSensors()
        {
            MainForm f = Open(0);
            object cpu = Harness.Field<object>(f, "_ovCpu"), gpu = Harness.Field<object>(f, "_ovGpu"), ram = Harness.Field<object>(f, "_ovRam");
            // These readings come from the sample sensor tree.
            Assert.Equal("47 °C", L(cpu, "Temp").Text);
            Assert.Equal("NVIDIA GPU (nouveau)", L(gpu, "Name").Text);
            Assert.Equal("37 %", L(gpu, "Usage").Text);
            Assert.Equal("55 °C", L(gpu, "Temp").Text);
            Assert.Matches(@"^\d+\.\d / \d+\.\d GB$", L(ram, "Name").Text);
            // Pumping under load for 2.2 s lets the CPU card's usage reach at least 25 %.
            Busy(() => Harness.Pump(2.2));
            Assert.True(int.Parse(L(cpu, "Usage").Text.Replace(" %", ""), CultureInfo.InvariantCulture) >= 25, L(cpu, "Usage").Text);
        }

        [Fact]
        public void SystemDetails_ShowsEveryInventoryBlock()
        {
            MainForm f = Open(1);
            Panel root = Harness.Field<List<PageDef>>(f, "_pages")[1].Root;
            // The inventory fills in over time, so this waits up to 30 s for the "Hardware report"
            // text before reading the page.
            Harness.PumpUntil(() => Harness.Texts(root).Contains("Hardware report"), 30);
            string text = Harness.Texts(root);
            foreach (string block in new[] { "PROCESSOR", "GRAPHICS", "MEMORY", "MAINBOARD", "STORAGE", "DISPLAYS", "OPERATING SYSTEM" })
                Assert.Contains(block, text);
            Assert.Contains("NVIDIA GPU (nouveau)", text);
            Assert.Contains("W83627HF", text);
            Assert.Matches(@"\nTotal\n\d+\.\d GB", text);
        }

        [Fact]
        public void HardwareReport_IsShownThenSentOnlyWhenTheReceiverAnswers()
        {
            // Port 0 lets the system pick a free port. The listener is then stopped so the
            // receiver script can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(_settings, "RetroKelvinPro"));
            // This URL file in the settings folder points report sending at the local receiver.
            File.WriteAllText(Path.Combine(_settings, "RetroKelvinPro", "report-url.txt"), "http://127.0.0.1:" + port + "/");
            string stored = Harness.TempDir();
            MainForm f = Open(0);
            Action report = () => Harness.Call(f, "ShowHardwareReport");
            string said;
            using (Process receiver = Process.Start(new ProcessStartInfo("python3",
                Path.Combine(Harness.Repo, "stubs", "report-receiver", "receiver.py") + " " + port + " " + stored)
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reads one output line from the receiver before driving the dialogs, so sending
                // waits for the receiver to start.
                receiver.StandardOutput.ReadLine();
                said = Harness.Drive(f, report, "Hardware report", "Send to reports.example", "Confirm sending", "Yes",
                    "Sent", "", "Hardware report", "Close (do nothing)");
                // The receiver is gone before the second attempt, so that send fails and the
                // dialog path ends at "Not sent".
                receiver.Kill();
                receiver.WaitForExit();
            }
            string file = Directory.GetFiles(stored).Single();
            Assert.Contains("your report was sent", said);
            Assert.Contains("stored as " + Path.GetFileName(file), said);
            string body = File.ReadAllText(file);
            // The stored report's first byte must be 'R'.
            Assert.Equal((byte)'R', File.ReadAllBytes(file)[0]);
            // With \n turned into \r\n, the whole stored body appears in the dialog text, so the
            // text shown matches the text sent.
            Assert.Contains(body.Replace("\n", "\r\n"), said);
            Assert.Contains("=== DECODED SUMMARY ===", body);
            Assert.EndsWith("=== END\n", body.Replace("\r", ""));

            said = Harness.Drive(f, report, "Hardware report", "Send to reports.example", "Confirm sending", "Yes",
                "Not sent", "", "Hardware report", "Close (do nothing)");
            Assert.Contains("The report was NOT sent.", said);
            // The failed send adds no file.
            Assert.Single(Directory.GetFiles(stored));
        }

        [Fact]
        public void AllSensors_ListsEveryNodeWithTheSuperIoVCore()
        {
            MainForm f = Open(2);
            string text = L(f, "_sensorsLabel").Text;
            Assert.Contains("W83627HF", text);
            Assert.Matches(@"Voltage\s+CPU VCore\s+1\.392 V", text);
            Assert.Matches(@"Load\s+CPU Total\s+\d+\.\d %", text);
            Assert.Contains("WDC WD800JB-00JJC0", text);
            // Voltage lines come before temperature lines, which shows the sort by sensor type.
            Assert.True(text.IndexOf("Voltage     CPU VCore") < text.IndexOf("Temperature System"), "sorted by sensor type");
        }

        [Fact]
        public void Fans_ListsFansOrSaysThereAreNone()
        {
            string text = L(Open(3), "_fansLabel").Text;
            Assert.Matches(@"CPU Fan\s+2280 RPM", text);
            Assert.Matches(@"\(control\) Fan Control #1\s+71 %", text);
            Assert.Matches(@"GPU Fan\s+1800 RPM", text);

            // An empty folder as stub root gives no sensors, so a newly opened form shows the
            // no-fans message.
            Environment.SetEnvironmentVariable("OHM_STUB_ROOT", Harness.TempDir());
            Assert.StartsWith("No fan sensors reported.", L(Open(3), "_fansLabel").Text);
        }

        [Fact]
        public void Bottleneck_ABusyCoreGivesTheCpuVerdictAndStopEndsEarly()
        {
            MainForm f = Open(4);
            Harness.Field<ComboBox>(f, "_bnDur").SelectedIndex = 0;
            Button start = B(f, "_bnStart");
            Busy(() =>
            {
                start.PerformClick();
                // The button text returns to "Start capture" when the capture ends. The test waits
                // up to 40 s for that.
                Harness.PumpUntil(() => start.Text == "Start capture", 40);
            });
            Assert.Contains("CPU IS THE BOTTLENECK", L(f, "_bnVerdict").Text);
            Assert.StartsWith("Done.", L(f, "_bnStatus").Text);

            // A second run is stopped by clicking again after 2.5 s, without the busy thread. The
            // status says it stopped early and the verdict is not limited.
            start.PerformClick();
            Harness.Pump(2.5);
            start.PerformClick();
            Assert.StartsWith("Stopped early.", L(f, "_bnStatus").Text);
            Assert.Contains("NOT LIMITED", L(f, "_bnVerdict").Text);

            // One maxed core in ten otherwise idle samples is no CPU bottleneck.
            Harness.Field<List<float>>(f, "_bnBusiestCore").AddRange(new[] { 100f, 5, 5, 5, 5, 5, 5, 5, 5, 5 });
            // Ten zero CPU and GPU samples line up with the ten busiest-core samples before the
            // verdict is worked out again.
            Harness.Field<List<float>>(f, "_bnCpu").AddRange(new float[10]);
            Harness.Field<List<float>>(f, "_bnGpu").AddRange(new float[10]);
            Harness.Call(f, "FinishBottleneck", true);
            Assert.Contains("NOT LIMITED", L(f, "_bnVerdict").Text);
        }

        [Fact]
        public void MemoryBench_ButtonWaitsForTheNumbers()
        {
            MainForm f = Open(5);
            Button run = B(f, "_mbRun");
            run.PerformClick();
            // The button is disabled as soon as the bench starts and comes back only with the
            // results.
            Assert.False(run.Enabled);
            Harness.PumpUntil(() => run.Enabled, 120);
            string text = L(f, "_mbResult").Text;
            Assert.Matches(@"Read bandwidth\s+\d+ MB/s", text);
            Assert.Matches(@"Write bandwidth\s+\d+ MB/s", text);
            Assert.Matches(@"Random latency\s+\d+\.\d ns", text);
        }

        [Fact]
        public void DiskBench_MeasuresTheChosenDriveAndCleansUp()
        {
            MainForm f = Open(6);
            ComboBox drives = Harness.Field<ComboBox>(f, "_dbDrive");
            Assert.Contains(drives.Items.Cast<object>(), d => d.ToString().StartsWith("/  ("));
            string chosen = drives.SelectedItem.ToString();
            Button run = B(f, "_dbRun");
            run.PerformClick();
            Harness.PumpUntil(() => run.Enabled, 240);
            Assert.Matches(@"Sequential write\s+\d+\.\d MB/s\r\nSequential read\s+\d+\.\d MB/s", L(f, "_dbResult").Text);
            // The drive path is the item text before its first double space. The bench's temp file
            // must be gone from that drive afterwards.
            Assert.False(File.Exists(Path.Combine(chosen.Substring(0, chosen.IndexOf("  ")), "rkpro-diskbench.tmp")));

            string locked = Harness.TempDir();
            File.WriteAllText(Path.Combine(locked, "x"), "");
            // Given a path that is an existing file rather than a folder, DiskBench.Run throws an
            // IOException or a subtype.
            Assert.ThrowsAny<IOException>(() => DiskBench.Run(Path.Combine(locked, "x")));
        }

        [Fact]
        public void DriveHealth_ReportsEachDriveOrTheNeedForAdminRights()
        {
            // Drive data comes from the sample drives while this variable is set.
            Environment.SetEnvironmentVariable("RKPRO_DRIVES", Harness.SampleDrives);
            MainForm f = Open(7);
            Button scan = B(f, "_smartRun");
            scan.PerformClick();
            Harness.PumpUntil(() => scan.Enabled, 30);
            string text = L(f, "_smartLabel").Text;
            Assert.True(text.Contains("Drive 1:"), text);
            // Splitting at "Drive 1:" keeps each check to one drive's block.
            string healthy = text.Substring(0, text.IndexOf("Drive 1:"));
            string failing = text.Substring(text.IndexOf("Drive 1:"));
            Assert.Contains("Drive 0: ST380011A", healthy);
            Assert.Matches(@"Temperature\s+34 °C", healthy);
            Assert.Matches(@"Power-on hours\s+11520", healthy);
            Assert.Contains("OK — no warning signs", healthy);
            Assert.Contains("WDC WD800JB-00JJC0", failing);
            Assert.Matches(@"Reallocated sectors\s+12", failing);
            Assert.Matches(@"Pending sectors\s+3", failing);
            Assert.Matches(@"Uncorrectable sectors\s+1", failing);
            Assert.Contains("WARNING", failing);
            Assert.Contains("attribute 5 (reallocated sectors) is at or below its threshold", failing);
            Assert.Contains("3 pending sectors", failing);

            // With the variable cleared, a rescan shows a message about admin rights instead.
            Environment.SetEnvironmentVariable("RKPRO_DRIVES", null);
            scan.PerformClick();
            Harness.PumpUntil(() => scan.Enabled, 30);
            Assert.Contains("admin rights", L(f, "_smartLabel").Text);
        }

        [Fact]
        public void LongLogging_WritesADailyCsvAndRefusesAnEmptyFolder()
        {
            MainForm f = Open(8);
            TextBox folder = Harness.Field<TextBox>(f, "_logFolder");
            Button toggle = B(f, "_logToggle");
            // Starting with an empty folder shows a message box titled "RetroKelvin PRO", and
            // logging stays off.
            string said = Harness.Drive(f, toggle.PerformClick, "RetroKelvin PRO", "");
            Assert.Contains("Choose a log folder first.", said);
            Assert.Equal("Start logging", toggle.Text);

            string dir = Harness.TempDir();
            folder.Text = dir;
            toggle.PerformClick();
            Harness.Pump(1.5);
            // The file name uses today's local date, so one file collects a day's rows.
            string csv = Path.Combine(dir, "retrokelvin-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv");
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal("time,cpu_temp_c,cpu_load_pct,cpu_clock_mhz,gpu_temp_c,gpu_load_pct,gpu_clock_mhz,top_fan_rpm,ram_load_pct", lines[0]);
            // After 1.5 s there is the header plus exactly one row.
            Assert.Equal(2, lines.Length);
            // The clock columns stay empty with the sample tree. The values 47, 55, 37 and 2280
            // are the sample values seen on the Overview and Fans pages.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,47,[\d.]*,,55,37,,2280,[\d.]+$", lines[1]);
            Assert.StartsWith("Last row @", L(f, "_logPreview").Text);

            // A skin switch while logging keeps the folder and the running state.
            Harness.Field<ComboBox>(f, "_skinBox").SelectedItem = "Classic (Win2000)";
            Harness.Pump(0.3);
            // The button is read again after the skin switch, because the field may then hold a
            // different control.
            toggle = B(f, "_logToggle");
            Assert.Equal(dir, Harness.Field<TextBox>(f, "_logFolder").Text);
            Assert.Equal("Stop logging", toggle.Text);
            Harness.Call(f, "WriteLogRow");
            Assert.Equal(3, File.ReadAllLines(csv).Length);
            toggle.PerformClick();
            // Two rows were written: one by the timer and one by the direct call.
            Assert.Equal("Stopped. 2 rows written.", L(f, "_logStatus").Text);
        }

        [Fact]
        public void Skins_TheChoiceIsSavedAndComesBack()
        {
            MainForm f = Open(0);
            // The CPU card's CLOCK and TEMP captions: the room between them and their distance.
            Func<int[]> columns = () =>
            {
                Control card = L(Harness.Field<object>(f, "_ovCpu"), "Usage").Parent;
                Control clock = card.Controls.Cast<Control>().First(c => c.Text == "CLOCK");
                Control temp = card.Controls.Cast<Control>().First(c => c.Text == "TEMP");
                // Returns the gap between CLOCK's right edge and TEMP's left edge, and the
                // distance between their left edges.
                return new[] { temp.Left - clock.Right, temp.Left - clock.Left };
            };
            int[] atStart = columns();
            Harness.Field<ComboBox>(f, "_skinBox").SelectedItem = "Windows XP (Silver)";
            Harness.Pump(0.3);
            Assert.Equal("Windows XP (Silver)", Skin.Current.Name);
            int[] after = columns();
            Assert.True(after[0] > 20, "TEMP is right of CLOCK with room: " + after[0]);
            // The distance between the two captions' left edges is the same in both skins, so the
            // columns keep their positions.
            Assert.Equal(atStart[1], after[1]);
            // Resetting the static skin and opening a new form shows that the choice is read back
            // from the settings folder.
            Skin.Current = Themes.Default;
            Open(0);
            Assert.Equal("Windows XP (Silver)", Skin.Current.Name);
        }

        [Fact]
        public void Licenses_ShowsTheEmbeddedNotices()
        {
            MainForm f = Open(0);
            // Where the Close button lies in the dialog's client area, read while the dialog is open.
            Rectangle close = Rectangle.Empty, client = Rectangle.Empty;
            // The dialog exists only while Drive runs it, so a 100 ms timer records the Close
            // button's position while it is open.
            System.Windows.Forms.Timer look = new System.Windows.Forms.Timer { Interval = 100 };
            look.Tick += delegate
            {
                foreach (Form d in Application.OpenForms)
                {
                    Button b = d.Text.Contains("Licenses") ? Harness.Find(d, "Close") : null;
                    if (b == null) continue;
                    // The button's bounds are offset by its parent's position to get coordinates
                    // in the dialog's client area.
                    close = new Rectangle(b.Left + b.Parent.Left, b.Top + b.Parent.Top, b.Width, b.Height);
                    client = d.ClientRectangle;
                }
            };
            look.Start();
            string said = Harness.Drive(f, () => Harness.Call(f, "ShowLicenses"), "Licenses", "Close");
            look.Stop();
            Assert.False(close.IsEmpty);
            // The Close button must lie fully inside the client area, not be cut off.
            Assert.True(client.Contains(close), close + " inside " + client);
            Assert.Contains("RetroKelvin PRO — Licenses", said);
            Assert.Contains("OpenHardwareMonitorLib", said);
            Assert.Contains("Mozilla Public License", said);
        }
    }
}
