/*
 * Names the icon glyph kinds; None is the zero default.
 */
namespace RetroKelvinPro
{
    internal enum Glyph
    {
        None, Gauge, Info, Thermo, Fan, Bars, Chip, Gpu, Ram, Disk, Heart, Chart
    }
}
