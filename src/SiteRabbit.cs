/*
 * Draws a small rabbit from GDI+ paths in a fixed 60 by 74 design space scaled into any rectangle,
 * and renders it as a 48 pixel icon. Every curve in Draw goes through Q, and Icon reuses Draw on a
 * bitmap.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MouseMileage
{
    public static class SiteRabbit
    {
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Adds a quadratic curve from p via control (cx, cy) to (x, y) as the equal cubic Bézier.
        /// Its control points lie two thirds of the way from each end toward the control point. It
        /// then moves p to the end so the next call continues from there.
        /// </summary>
        static void Q(System.Drawing.Drawing2D.GraphicsPath path, ref PointF p, float cx, float cy, float x, float y)
        {
            var e = new PointF(x, y);
            path.AddBezier(p, new PointF(p.X + 2 * (cx - p.X) / 3, p.Y + 2 * (cy - p.Y) / 3),
                           new PointF(x + 2 * (cx - x) / 3, y + 2 * (cy - y) / 3), e);
            p = e;
        }

        public static void Draw(Graphics g, RectangleF bounds)
        {
            // Saved so the transform and smoothing are undone at the end, leaving the caller's
            // Graphics unchanged.
            var state = g.Save();
            // Uniform scale fitting the design space into bounds, with offsets centring the spare
            // room. For 48 by 48, s is about 0.649, so the figure is about 38.9 wide and shifted
            // about 4.5 right.
            float s = Math.Min(bounds.Width / 60, bounds.Height / 74);
            g.TranslateTransform(bounds.X + (bounds.Width - 60 * s) / 2, bounds.Y + (bounds.Height - 74 * s) / 2);
            g.ScaleTransform(s, s);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var ink = new Pen(ColorTranslator.FromHtml("#82694f"), 1.8f){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round,LineJoin=System.Drawing.Drawing2D.LineJoin.Round})
            using (var fill = new SolidBrush(ColorTranslator.FromHtml("#fff7de")))
            using (var eye = new SolidBrush(ColorTranslator.FromHtml("#695442")))
            using (var ears = new System.Drawing.Drawing2D.GraphicsPath())
            using (var body = new System.Drawing.Drawing2D.GraphicsPath())
            using (var mouth = new System.Drawing.Drawing2D.GraphicsPath())
            {
                var p = new PointF(17, 30);
                // StartFigure keeps the ears separate, so the first ear's end is not joined to the
                // second's start.
                Q(ears, ref p, 5, 0, 16, 3); Q(ears, ref p, 26, 6, 25, 28); ears.StartFigure();
                p = new PointF(34, 28); Q(ears, ref p, 34, 0, 44, 4); Q(ears, ref p, 53, 11, 43, 31);
                g.FillPath(fill, ears); g.DrawPath(ink, ears);
                // AddLine does not move p, so p is set by hand to the line's end before the last
                // curve.
                p = new PointF(9, 45); Q(body, ref p, 7, 25, 30, 25); Q(body, ref p, 53, 25, 51, 46); body.AddLine(p, new PointF(48, 61)); p = new PointF(48, 61);
                Q(body, ref p, 30, 71, 12, 61); body.CloseFigure();
                g.FillPath(fill, body); g.DrawPath(ink, body);
                foreach (float x in new[] { 22f, 38f })
                {
                    g.FillEllipse(eye, x - 1.6f, 41.4f, 3.2f, 3.2f); g.DrawEllipse(ink, x - 1.6f, 41.4f, 3.2f, 3.2f);
                }
                p = new PointF(27, 50); Q(mouth, ref p, 30, 54, 33, 50); g.DrawPath(ink, mouth);
                g.DrawLine(ink, 19, 64, 15, 68); g.DrawLine(ink, 40, 64, 45, 67);
                using (var blush = new Pen(ColorTranslator.FromHtml("#dfa999"), 3){StartCap=System.Drawing.Drawing2D.LineCap.Round,EndCap=System.Drawing.Drawing2D.LineCap.Round}) { g.DrawLine(blush, 14, 50, 19, 50); g.DrawLine(blush, 41, 50, 46, 50); }
            }
            g.Restore(state);
        }

        public static Icon Icon()
        {
            using (var bmp = new Bitmap(48, 48))
            {
                using (var g = Graphics.FromImage(bmp))
                    Draw(g, new RectangleF(0, 0, 48, 48));
                // GetHicon creates a native handle that must be destroyed. The clone gives a
                // managed icon that stays usable after DestroyIcon runs.
                var handle = bmp.GetHicon();
                try { return (Icon)System.Drawing.Icon.FromHandle(handle).Clone(); }
                finally { DestroyIcon(handle); }
            }
        }
    }
}
