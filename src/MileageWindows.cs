/*
 * Places the mileage bar on the taskbar and adds up mouse travel in pixels, keeping a daily figure
 * that resets when the date changes.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace MouseMileage
{
    public static class BarPlacement
    {
        public static Point Calculate(Rectangle visibleTaskbar, int trayLeft, int offset, Size bar)
        {
            // Aims 8 px left of the tray plus offset, then clamps the bar 4 px inside the taskbar,
            // using long to avoid int overflow; for example, a tray at 1700 and a bar 100 wide
            // give x 1592.
            long candidate = (long)trayLeft - bar.Width - 8 + offset;
            int x = (int)Math.Max(visibleTaskbar.Left + 4L, Math.Min(visibleTaskbar.Right - bar.Width - 4L, candidate));
            return new Point(x, visibleTaskbar.Top + (visibleTaskbar.Height - bar.Height) / 2);
        }
    }
    public sealed class DistanceCounter
    {
        public double Total;
        public double Today;
        public DateTime Day = DateTime.Today;
        private Point? previous;
        public void BreakPath()
        {
            previous = null;
        }
        public void CheckDay(DateTime day)
        {
            if (Day.Date != day.Date)
            {
                Day = day.Date;
                Today = 0;
            }
        }
        public void Move(int x, int y, DateTime day)
        {
            CheckDay(day);
            // The first point after BreakPath only sets the start; a move from (0,0) to (3,4) adds
            // 5.
            if (previous.HasValue)
            {
                double dx = x - previous.Value.X;
                double dy = y - previous.Value.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                Total += d;
                Today += d;
            }
            previous = new Point(x, y);
        }
    }
}
