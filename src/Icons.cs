using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RetroKelvinPro
{
    /// <summary>
    /// Line-drawn glyphs for the nav buttons and the Overview cards' watermarks. Every shape is
    /// laid out on a 0..1 grid and scaled into the rectangle it is given.
    /// </summary>
    internal static class Icons
    {
        public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color color, float penWidth)
        {
            if (glyph == Glyph.None) return;
            GraphicsState state = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(color, penWidth))
            using (Brush brush = new SolidBrush(color))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // Grid point to pixel, and a box on the grid.
                Func<float, float, PointF> P = (x, y) => new PointF(r.X + x * r.Width, r.Y + y * r.Height);
                Func<float, float, float, float, RectangleF> B = (x, y, w, h) => new RectangleF(r.X + x * r.Width, r.Y + y * r.Height, w * r.Width, h * r.Height);
                switch (glyph)
                {
                    case Glyph.Gauge:
                        g.DrawArc(pen, B(0.05f, 0.1f, 0.9f, 0.9f), 150, 240);
                        g.DrawLine(pen, P(0.5f, 0.55f), P(0.75f, 0.3f));
                        g.FillEllipse(brush, B(0.42f, 0.47f, 0.16f, 0.16f));
                        break;
                    case Glyph.Info:
                        g.DrawEllipse(pen, B(0.05f, 0.05f, 0.9f, 0.9f));
                        g.FillEllipse(brush, B(0.44f, 0.24f, 0.12f, 0.12f));
                        g.DrawLine(pen, P(0.5f, 0.45f), P(0.5f, 0.75f));
                        break;
                    case Glyph.Thermo:
                        g.DrawArc(pen, B(0.38f, 0.02f, 0.24f, 0.2f), 180, 180);
                        g.DrawLine(pen, P(0.38f, 0.12f), P(0.38f, 0.62f));
                        g.DrawLine(pen, P(0.62f, 0.12f), P(0.62f, 0.62f));
                        g.DrawEllipse(pen, B(0.28f, 0.58f, 0.44f, 0.4f));
                        g.DrawLine(pen, P(0.5f, 0.35f), P(0.5f, 0.7f));
                        break;
                    case Glyph.Fan:
                        g.DrawEllipse(pen, B(0.02f, 0.02f, 0.96f, 0.96f));
                        g.DrawEllipse(pen, B(0.4f, 0.4f, 0.2f, 0.2f));
                        for (int i = 0; i < 3; i++)
                        {
                            double a = i * 2 * Math.PI / 3;
                            Func<double, float, PointF> at = (ang, rad) => P(0.5f + rad * (float)Math.Cos(ang), 0.5f + rad * (float)Math.Sin(ang));
                            g.DrawBezier(pen, at(a, 0.1f), at(a + 0.9, 0.3f), at(a + 0.2, 0.45f), at(a - 0.3, 0.4f));
                        }
                        break;
                    case Glyph.Bars:
                        Rect(g, pen, B(0.1f, 0.55f, 0.18f, 0.35f));
                        Rect(g, pen, B(0.41f, 0.3f, 0.18f, 0.6f));
                        Rect(g, pen, B(0.72f, 0.08f, 0.18f, 0.82f));
                        break;
                    case Glyph.Chip:
                        Rect(g, pen, B(0.2f, 0.2f, 0.6f, 0.6f));
                        Rect(g, pen, B(0.38f, 0.38f, 0.24f, 0.24f));
                        for (float t = 0.32f; t < 0.75f; t += 0.18f)
                        {
                            g.DrawLine(pen, P(t, 0.02f), P(t, 0.2f)); g.DrawLine(pen, P(t, 0.8f), P(t, 0.98f));
                            g.DrawLine(pen, P(0.02f, t), P(0.2f, t)); g.DrawLine(pen, P(0.8f, t), P(0.98f, t));
                        }
                        break;
                    case Glyph.Gpu:
                        Rect(g, pen, B(0.02f, 0.2f, 0.96f, 0.55f));
                        g.DrawEllipse(pen, B(0.5f, 0.28f, 0.38f, 0.38f));
                        Rect(g, pen, B(0.12f, 0.35f, 0.26f, 0.22f));
                        g.DrawLine(pen, P(0.2f, 0.75f), P(0.2f, 0.9f));
                        g.DrawLine(pen, P(0.2f, 0.9f), P(0.7f, 0.9f));
                        break;
                    case Glyph.Ram:
                        Rect(g, pen, B(0.02f, 0.25f, 0.96f, 0.42f));
                        for (float x = 0.1f; x < 0.9f; x += 0.22f) Rect(g, pen, B(x, 0.34f, 0.14f, 0.2f));
                        for (float x = 0.1f; x < 0.95f; x += 0.1f) g.DrawLine(pen, P(x, 0.67f), P(x, 0.8f));
                        break;
                    case Glyph.Disk:
                        Rect(g, pen, B(0.1f, 0.02f, 0.8f, 0.96f));
                        g.DrawEllipse(pen, B(0.22f, 0.12f, 0.56f, 0.56f));
                        g.FillEllipse(brush, B(0.45f, 0.35f, 0.1f, 0.1f));
                        g.DrawLine(pen, P(0.5f, 0.4f), P(0.7f, 0.82f));
                        break;
                    case Glyph.Heart:
                        using (GraphicsPath path = new GraphicsPath())
                        {
                            path.AddBezier(P(0.5f, 0.92f), P(0.1f, 0.6f), P(-0.05f, 0.25f), P(0.28f, 0.1f));
                            path.AddBezier(P(0.28f, 0.1f), P(0.42f, 0.05f), P(0.5f, 0.18f), P(0.5f, 0.25f));
                            path.AddBezier(P(0.5f, 0.25f), P(0.5f, 0.18f), P(0.58f, 0.05f), P(0.72f, 0.1f));
                            path.AddBezier(P(0.72f, 0.1f), P(1.05f, 0.25f), P(0.9f, 0.6f), P(0.5f, 0.92f));
                            g.DrawPath(pen, path);
                        }
                        break;
                    case Glyph.Chart:
                        g.DrawLines(pen, new[] { P(0.05f, 0.05f), P(0.05f, 0.95f), P(0.95f, 0.95f) });
                        g.DrawLines(pen, new[] { P(0.15f, 0.75f), P(0.35f, 0.45f), P(0.55f, 0.6f), P(0.75f, 0.25f), P(0.92f, 0.35f) });
                        break;
                }
            }
            g.Restore(state);
        }

        /// <summary>
        /// A large, faint copy of the glyph toward the right side of a card of the given size.
        /// </summary>
        public static void Watermark(Graphics g, Glyph glyph, Size size, Color color)
        {
            float side = size.Height * 0.7f;
            RectangleF r = new RectangleF(size.Width - side - size.Height * 0.25f, (size.Height - side) / 2f, side, side);
            Draw(g, glyph, r, Color.FromArgb(28, color), Math.Max(2f, side / 28f));
        }

        static void Rect(Graphics g, Pen pen, RectangleF r) { g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height); }
    }
}
