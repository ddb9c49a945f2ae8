/*
 * Holds the app's colour themes and the static accessors the drawing code reads them through.
 * Theme is a plain record of colours, two font-family names and a native-controls flag. Themes
 * builds four fixed instances in its static constructor and registers them in All. Skin forwards
 * each value from whatever Current points to at the moment of the call. Reassigning Current
 * therefore changes what later paints use, while colours or fonts already copied out keep the old
 * look. ByName maps a stored name back to a theme and falls back to Default.
 */
using System.Collections.Generic;
using System.Drawing;

namespace RetroKelvinPro
{
    // A complete theme: every color the app paints with, plus typography + control
    // mode. Default is Kelvin's own look and the fallback; the rest mimic Windows
    // Explorer's themes.
    class Theme
    {
        public string Name;
        public Color Bg, Nav, NavSel, Card, Card2, Track, Line;
        public Color Text, Sub, Faint;
        public Color Cpu, Gpu, Ram, Temp, Violet, Head, Warn, Good, Bad;
        public bool NativeControls;   // draw with real Windows controls instead of Skin-owned ones
        /// <summary>
        /// None of the four themes sets Ui or Mono, so all of them use these two font families.
        /// </summary>
        public string Ui = "Tahoma";
        public string Mono = "Courier New";
    }

    // The current look; starts as Kelvin Dark.
    static class Skin
    {
        /// <summary>
        /// Reading Themes.Default runs the Themes static constructor first, so Current starts as a
        /// fully built theme, never null.
        /// </summary>
        public static Theme Current = Themes.Default;

        // accessors so existing code keeps compiling
        public static Color Bg { get { return Current.Bg; } }
        /// <summary>
        /// Each getter reads Current at call time, so its result follows any later reassignment of
        /// Current.
        /// </summary>
        public static Color Nav { get { return Current.Nav; } }
        public static Color NavSel { get { return Current.NavSel; } }
        public static Color Card { get { return Current.Card; } }
        public static Color Card2 { get { return Current.Card2; } }
        public static Color Track { get { return Current.Track; } }
        public static Color Line { get { return Current.Line; } }
        public static Color Text { get { return Current.Text; } }
        public static Color Sub { get { return Current.Sub; } }
        public static Color Faint { get { return Current.Faint; } }
        public static Color Cpu { get { return Current.Cpu; } }
        public static Color Gpu { get { return Current.Gpu; } }
        public static Color Ram { get { return Current.Ram; } }
        public static Color Temp { get { return Current.Temp; } }
        public static Color Violet { get { return Current.Violet; } }
        public static Color Head { get { return Current.Head; } }
        public static Color Warn { get { return Current.Warn; } }
        public static Color Good { get { return Current.Good; } }
        public static Color Bad { get { return Current.Bad; } }
        public static string Ui { get { return Current.Ui; } }
        public static string Mono { get { return Current.Mono; } }
        public static bool Native { get { return Current.NativeControls; } }

        /// <summary>
        /// Each call creates a new Font, which is IDisposable. The caller owns it.
        /// </summary>
        public static Font F(float size) { return new Font(Ui, size); }
        public static Font FB(float size) { return new Font(Ui, size, FontStyle.Bold); }
        public static Font M(float size) { return new Font(Mono, size); }
    }

    static class Themes
    {
        public static readonly List<Theme> All = new List<Theme>();
        /// <summary>
        /// Assigned only in the static constructor below, then fixed for the life of the process.
        /// </summary>
        public static readonly Theme Default, LunaBlue, Silver, Classic;

        /// <summary>
        /// Color.FromArgb with three arguments gives a fully opaque colour (alpha 255).
        /// </summary>
        static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }

        static Themes()
        {
            // Kelvin's own look.
            Default = new Theme { Name = "Kelvin Dark",
                Bg = C(24,25,31), Nav = C(18,19,24), NavSel = C(31,33,41),
                Card = C(38,40,49), Card2 = C(31,33,41), Track = C(52,55,66), Line = C(52,55,66),
                Text = C(232,234,240), Sub = C(150,154,166), Faint = C(110,114,126),
                Cpu = C(79,195,247), Gpu = C(129,199,132), Ram = C(255,183,77),
                Temp = C(239,121,138), Violet = C(179,157,219),
                Head = C(120,162,200), Warn = C(255,213,128), Good = C(129,199,132), Bad = C(239,121,138) };
            // Windows XP "Luna" — blue chrome with Explorer's classic default palette
            LunaBlue = new Theme { Name = "Windows XP (Luna)", NativeControls = true,
                Bg = C(236,233,216), Nav = C(214,223,247), NavSel = C(49,106,197),
                Card = C(255,255,255), Card2 = C(246,245,238), Track = C(198,206,216), Line = C(172,168,153),
                Text = C(0,0,0), Sub = C(64,64,64), Faint = C(120,120,120),
                Cpu = C(0,84,227), Gpu = C(30,130,40), Ram = C(206,120,0),
                Temp = C(200,40,60), Violet = C(120,70,180),
                Head = C(49,106,197), Warn = C(190,120,0), Good = C(30,130,40), Bad = C(200,40,60) };
            // Windows XP "Silver" — neutral charcoal chrome
            Silver = new Theme { Name = "Windows XP (Silver)", NativeControls = true,
                Bg = C(232,232,236), Nav = C(224,223,227), NavSel = C(178,180,191),
                Card = C(255,255,255), Card2 = C(244,244,246), Track = C(200,200,206), Line = C(160,160,168),
                Text = C(0,0,0), Sub = C(64,64,70), Faint = C(120,120,126),
                Cpu = C(40,80,170), Gpu = C(30,120,40), Ram = C(180,110,0),
                Temp = C(190,40,60), Violet = C(110,70,160),
                Head = C(90,90,110), Warn = C(180,110,0), Good = C(30,120,40), Bad = C(190,40,60) };
            // classic desktop: beveled 3D borders around sunken white fields
            Classic = new Theme { Name = "Classic (Win2000)", NativeControls = true,
                Bg = C(212,208,200), Nav = C(212,208,200), NavSel = C(10,36,106),
                Card = C(255,255,255), Card2 = C(236,233,216), Track = C(190,186,178), Line = C(128,128,128),
                Text = C(0,0,0), Sub = C(64,64,64), Faint = C(110,110,110),
                Cpu = C(0,0,160), Gpu = C(0,110,0), Ram = C(160,100,0),
                Temp = C(170,30,40), Violet = C(100,60,150),
                Head = C(10,36,106), Warn = C(160,100,0), Good = C(0,110,0), Bad = C(170,30,40) };

            // All holds the themes in insertion order, with Default first.
            All.Add(Default); All.Add(LunaBlue); All.Add(Silver); All.Add(Classic);
        }

        public static Theme ByName(string name)
        {
            // Match is exact and case-sensitive on Name. Every theme has a non-null Name, so a
            // null, unknown or differently cased name returns Default.
            foreach (Theme th in All) if (th.Name == name) return th;
            return Default;
        }
    }
}
