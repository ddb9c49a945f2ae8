/*
 * Runs the capture decoder over stored capture text and checks the report lines it produces. The
 * first test goes through the command line with an output path and compares the printed text with
 * the written file. The other tests call Replay.Run directly on capture text, often edited first,
 * to show how one changed byte pattern, a removed section or an altered summary line changes the
 * decoded fields and the match count.
 */
using System.IO;
using Xunit;

namespace RetroKelvinPro.Tests
{
    /// <summary>--replay over hand-made captures of an Intel Core 2 and an AMD K8 machine.</summary>
    public class ReplayTests
    {
        /// <summary>
        /// Reads a data file whole, so a test can edit the capture with Replace or Remove before
        /// replaying it.
        /// </summary>
        static string Capture(string name) { return File.ReadAllText(Harness.Data(name)); }

        [Fact]
        public void IntelCore2_DecodesCpuRatioSpdAndChipset()
        {
            string outPath = Path.Combine(Harness.TempDir(), "replay.txt");
            string text = Harness.Run("--replay " + Harness.Data("core2-capture.txt") + " " + outPath);
            // After trimming, the printed text and the written file must agree, so both outputs
            // carry the same report.
            Assert.Equal(File.ReadAllText(outPath).Trim(), text.Trim());
            Assert.Contains("Vendor       = GenuineIntel", text);
            Assert.Contains("Brand        = Intel(R) Core(TM)2 CPU 6300 @ 1.86GHz", text);
            Assert.Contains("Family/Model = 6 / 15 / step 6", text);
            Assert.Contains("L1 cache     = 32 KB data / 32 KB inst", text);
            Assert.Contains("L2 cache     = 2 MB", text);
            Assert.Contains("Instructions = MMX, SSE, SSE2, SSE3, SSSE3", text);
            Assert.Contains("Ratio/bus    = 7x  267 MHz Front-side bus  (mem 267 MHz)", text);
            Assert.Contains("slot 1 = DDR2 DDR2-800  Samsung M378T5663QZ3-CF7", text);
            Assert.Contains("Northbridge = Intel P965 (Broadwater)", text);
            Assert.Contains("Southbridge = Intel ICH8", text);
            Assert.Contains("8/8 decoded fields match the live capture", text);
        }

        [Fact]
        public void Ddr2ClockCodes_AreReadAsQuarterAndThirdNanoseconds()
        {
            // Swapping this one SPD byte pattern moves the reported speed grade from DDR2-800 to
            // DDR2-530, so the clock code is what sets the grade.
            string text = Replay.Run(Capture("core2-capture.txt").Replace("FF 25 FF", "FF 3D FF"));
            Assert.Contains("slot 1 = DDR2 DDR2-530  Samsung", text);
        }

        [Fact]
        public void AmdK8_GivesTheHtClockAndOnDieController()
        {
            string text = Replay.Run(Capture("k8-capture.txt"));
            Assert.Contains("L1 cache     = 64 KB data / 64 KB inst", text);
            Assert.Contains("L2 cache     = 512 KB", text);
            Assert.Contains("Ratio/bus    = 11x  200 MHz HT reference clock  (mem 166 MHz)", text);
            Assert.Contains("Memory controller = On-die (AMD K8 integrated)", text);
            Assert.Contains("7/7 decoded fields match the live capture", text);
        }

        [Fact]
        public void NoCpuidSection_LeavesCpuFieldsEmpty()
        {
            string capture = Capture("core2-capture.txt");
            // Removing everything from the CPUID header up to the MSR header drops the whole CPUID
            // block and keeps the sections after it.
            int start = capture.IndexOf("=== RAW: CPUID"), end = capture.IndexOf("=== RAW: MSR");
            string text = Replay.Run(capture.Remove(start, end - start));
            // Carriage returns are stripped so the empty Vendor line matches with either line
            // ending.
            Assert.Contains("Vendor       = \n", text.Replace("\r", ""));
            Assert.Contains("Ratio/bus    = not derivable from capture", text);
            // The northbridge still decodes, so chipset decoding does not need CPUID.
            Assert.Contains("Northbridge = Intel P965 (Broadwater)", text);
        }

        [Fact]
        public void ADifferentSummary_IsCalledOut()
        {
            // Only the summary line is edited, so the stored summary no longer agrees with the
            // decoded value. That field gets the "[??? ]" mark and the count drops to 7 of 8.
            string text = Replay.Run(Capture("core2-capture.txt").Replace("Northbridge = Intel P965 (Broadwater)", "Northbridge = SiS SiS648"));
            Assert.Contains("[??? ] Northbridge = SiS SiS648", text);
            Assert.Contains("7/8 decoded fields match the live capture   (differences", text);
        }
    }
}
