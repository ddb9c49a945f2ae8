/*
 * Refreshes OpenHardwareMonitor readings and keeps a few per-user settings. UpdateVisitor walks a
 * hardware tree, calling Update on each hardware node and then visiting its sub-hardware, and does
 * nothing for sensors and parameters. Settings stores the skin name and reads an optional report
 * address from a folder under local application data, treating any file error as "no value".
 * PageDef holds one page's definition and the state of its lazily built panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenHardwareMonitor.Hardware;

namespace RetroKelvinPro
{
    class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) { computer.Traverse(this); }
        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            // Children are visited only after the parent's Update has run, so a nested device is
            // refreshed after its owner.
            foreach (IHardware sub in hardware.SubHardware) sub.Accept(this);
        }
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }

    static class Settings
    {
        static string Dir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RetroKelvinPro"); } }
        static string SkinFile { get { return System.IO.Path.Combine(Dir, "skin.txt"); } }
        public static void SaveSkin(string name) { try { System.IO.Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(SkinFile, name); } catch { } }
        /// <summary>
        /// Returns null both when the file is absent and when reading it fails, so a caller cannot
        /// tell the two apart.
        /// </summary>
        public static string LoadSkin() { try { return System.IO.File.Exists(SkinFile) ? System.IO.File.ReadAllText(SkinFile).Trim() : null; } catch { return null; } }
        /// <summary>
        /// Where HwUpload posts reports: the address in report-url.txt beside the skin file, or
        /// the reports.example server that the report dialog names.
        /// </summary>
        public static string ReportUrl
        {
            get
            {
                // A missing or unreadable file, or one holding only whitespace, falls through to
                // the built-in address.
                try { string u = System.IO.File.ReadAllText(System.IO.Path.Combine(Dir, "report-url.txt")).Trim(); if (u != "") return u; } catch { }
                return "https://reports.example/upload";
            }
        }
    }

    class PageDef
    {
        public string Name;
        public Color Accent;
        public Glyph Icon;
        public Action<Panel> Build;      // builds the page once
        public Action Update;            // refreshes live values
        public Panel Root;
        /// <summary>
        /// Pairs with Build, which is documented as running once; this flag records that Root
        /// already holds the built page.
        /// </summary>
        public bool Built;
        public Button NavButton;         // owner-drawn nav item, set by MainForm
    }
}
