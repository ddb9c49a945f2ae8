/*
 * Starts the built program as a separate mono process for each command-line mode and checks the
 * files or console text that mode produces. Each test writes into its own fresh temp folder, and
 * Harness.Run waits up to five minutes, then returns standard output. Modes that read sensors or
 * drives get a sample tree through OHM_STUB_ROOT or RKPRO_DRIVES, passed as name and value pairs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RetroKelvinPro.Tests
{
    /// <summary>The program started as a user starts it: mono RetroKelvinPro.exe [mode OUT].</summary>
    public class CliTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a separate folder.
        /// </summary>
        readonly string _dir = Harness.TempDir();

        string Out(string name) { return Path.Combine(_dir, name); }

        [Fact]
        public void Start_OpensTheWindowWithoutACrashLog()
        {
            // Output is not redirected, unlike in Harness.Run, because the window mode never exits
            // by itself and reading output to the end would block.
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Harness.Exe + "\"") { UseShellExecute = false }))
            {
                // The program has six seconds to crash or close; a process still running counts as
                // a pass and is then killed and reaped.
                Thread.Sleep(6000);
                Assert.False(p.HasExited, "the window closed by itself");
                p.Kill();
                p.WaitForExit();
            }
            // The crash log is looked for beside the exe, not in the working directory.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Harness.Exe), "rkpro-crash.log")));
        }

        [Fact]
        public void Selftest_WritesMemoryDiskAndSmartResults()
        {
            Harness.Run("--selftest " + Out("self.txt"), "RKPRO_DRIVES", Harness.SampleDrives);
            string text = File.ReadAllText(Out("self.txt"));
            Assert.Matches(@"MEM:\n(.|\n)*Random latency(.|\n)*DISK:\nSequential write(.|\n)*SMART:\nDrive 0: ST380011A", text);
            Assert.DoesNotContain("FAIL", text);
        }

        [Fact]
        public void Sensortest_DumpsEveryGroupAfterTwoUpdates()
        {
            Harness.Run("--sensortest " + Out("sensors.txt"), "OHM_STUB_ROOT", Harness.SampleRoot);
            string text = File.ReadAllText(Out("sensors.txt"));
            Assert.Contains("SuperIO  W83627HF", text);
            // A load needs two /proc/stat samples, since the first one only sets the baseline, so
            // a digit here shows that an update ran.
            Assert.Matches(@"Load\s+CPU Total\s+\d", text);
            Assert.Matches(@"Data\s+Used Memory\s+\d", text);
            Assert.Contains("GpuNvidia  NVIDIA GPU (nouveau)", text);
            Assert.Contains("HDD  WDC WD800JB-00JJC0", text);
        }

        [Fact]
        public void Probe_LogsEachStageAndClosesOk()
        {
            // With no OHM_STUB_ROOT, the stub reads the host's real root "/".
            Harness.Run("--probe " + Out("probe.txt"));
            string text = File.ReadAllText(Out("probe.txt"));
            Assert.Contains("  HDD updated ok", text);
            Assert.EndsWith("closed ok\r\n", text);
        }

        [Fact]
        public void Stress_SurvivesFourHundredPolls()
        {
            Harness.Run("--stress " + Out("stress.txt"), "OHM_STUB_ROOT", Harness.SampleRoot);
            Assert.Contains("STRESS DONE  iters=400  caught_faults=0", File.ReadAllText(Out("stress.txt")));
        }

        [Fact]
        public void Summarytest_WritesTheBlocks()
        {
            Harness.Run("--summarytest " + Out("summary.txt"));
            string text = File.ReadAllText(Out("summary.txt"));
            // Carriage returns are stripped so that the \n-only pattern can match CRLF output.
            Assert.Matches(@"^CPU\n   Logical processors = \d+\n(.|\n)*\nOS\n   Version = .+\n(.|\n)*SUMMARYTEST OK", text.Replace("\r", ""));
        }

        [Fact]
        public void Shot_WritesAPngOfTheWindow()
        {
            Assert.Contains("SHOT OK", Harness.Run("--shot 4 " + Out("page4.png")));
            using (Bitmap png = new Bitmap(Out("page4.png")))
            {
                Assert.True(png.Width >= 760 && png.Height >= 620);
                // The nav column and the page differ from the plain background.
                Assert.NotEqual(png.GetPixel(20, 200), png.GetPixel(500, 20));
            }
        }

        [Fact]
        public void DumpThenReplay_ReproducesTheSummary()
        {
            Assert.Contains("DUMP OK", Harness.Run("--dump " + Out("dump.txt")));
            string dump = File.ReadAllText(Out("dump.txt"));
            Assert.Matches(@"^RetroKelvin PRO hardware report\nmeasured_mhz: \d+\.\d\n\n=== DECODED SUMMARY ===\n", dump);
            foreach (string section in new[] { "=== RAW: CPUID", "=== RAW: MSR", "=== RAW: PCI", "=== RAW: SPD", "=== RAW: Super-I/O", "=== END" })
                Assert.Contains(section, dump);
            Harness.Run("--replay " + Out("dump.txt") + " " + Out("replay.txt"));
            Match check = Regex.Match(File.ReadAllText(Out("replay.txt")), @"(\d+)/(\d+) decoded fields match");
            Assert.True(check.Success);
            // The counts are compared as strings, so "37/37" passes and "36/37" fails.
            Assert.Equal(check.Groups[2].Value, check.Groups[1].Value);
        }
    }
}
