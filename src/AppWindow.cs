using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MouseMileage
{
    /// <summary>
    /// The themed base window: a fixed, centred dialog that follows Appearance.Changed until it
    /// closes. DpiChanged and DeviceDpi are its own, since Mono's Form has neither.
    /// </summary>
    public class AppWindow : Form
    {
        const int WM_DPICHANGED = 0x02E0;
        public new event EventHandler DpiChanged;

        public AppWindow(string title, int width, int height)
        {
            Text = title;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(width, height);
            ApplyColours();
            Appearance.Changed += ApplyAppearance;
            FormClosed += delegate { Appearance.Changed -= ApplyAppearance; };
        }

        public new int DeviceDpi { get { using (Graphics g = CreateGraphics()) return (int)g.DpiX; } }

        protected virtual void ApplyTheme() { }

        /// <summary>
        /// Mono's DrawToBitmap leaves out the child controls, so there the shown window is copied
        /// from the screen once its paint messages have run.
        /// </summary>
        public new void DrawToBitmap(Bitmap bitmap, Rectangle target)
        {
            if (Type.GetType("Mono.Runtime") == null) { base.DrawToBitmap(bitmap, target); return; }
            for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            using (Graphics g = Graphics.FromImage(bitmap)) g.CopyFromScreen(PointToScreen(Point.Empty), target.Location,
                new Size(Math.Min(target.Width, ClientSize.Width), Math.Min(target.Height, ClientSize.Height)));
        }

        public void ApplyAppearance()
        {
            if (IsDisposed) return;
            ApplyColours();
            ApplyTheme();
            Invalidate(true);
        }

        void ApplyColours()
        {
            BackColor = Appearance.Background;
            ForeColor = Appearance.Ink;
            Font = Appearance.Font(9.5f);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_DPICHANGED && DpiChanged != null) DpiChanged(this, EventArgs.Empty);
        }
    }

    public static class Ui
    {
        /// <summary>
        /// The label keeps its size, weight and muted colour through later theme changes.
        /// </summary>
        public static Label Label(string text, int x, int y, int w, int h, float size, bool bold = false, bool muted = false)
        {
            var label = new ThemeLabel { Text = text, Bounds = new Rectangle(x, y, w, h), BackColor = Color.Transparent };
            Action apply = delegate { label.Font = Appearance.Font(size, bold); label.ForeColor = muted ? Appearance.Muted : Appearance.Ink; };
            apply();
            Appearance.Changed += apply;
            label.Disposed += delegate { Appearance.Changed -= apply; };
            return label;
        }

        public static ThemeButton Button(string text, int x, int y, int w, int h, bool primary = false)
        {
            return new ThemeButton { Text = text, Bounds = new Rectangle(x, y, w, h), Primary = primary };
        }

        public static void Message(string title, string text)
        {
            MessageBox.Show(text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Korean messages come from this program or its server and are shown as they are; any
        /// other text is a system exception's own and becomes the connection hint.
        /// </summary>
        public static string ErrorText(string text)
        {
            if (!string.IsNullOrEmpty(text) && text.Any(c => c >= '\uAC00' && c <= '\uD7A3')) return text;
            return "인터넷 연결을 확인하고 다시 시도해 주세요.";
        }

        public static string SyncCaption(OnlineClient client, DateTime now)
        {
            if (!client.State.Enrolled || client.Busy) return client.Status;
            int seconds = client.SecondsUntilAutomatic(now);
            return client.Status + " · " + (seconds >= 60 ? seconds / 60 + "분 " : "") + seconds % 60 + "초 뒤 업데이트";
        }
    }

    /// <summary>
    /// Draws its text through TextRenderer, which clips a line taller than the label rather than
    /// leaving it out.
    /// </summary>
    public sealed class ThemeLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            int align = (int)TextAlign;
            TextFormatFlags flags = TextFormatFlags.WordBreak
                | ((align & 0x444) != 0 ? TextFormatFlags.Right : (align & 0x222) != 0 ? TextFormatFlags.HorizontalCenter : 0)
                | (align >= 0x100 ? TextFormatFlags.Bottom : align >= 0x10 ? TextFormatFlags.VerticalCenter : 0);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Appearance.Muted, flags);
        }
    }

    /// <summary>
    /// A flat button painted from Appearance at paint time; primary and selected buttons use the
    /// accent colour.
    /// </summary>
    public sealed class ThemeButton : Button
    {
        public bool Primary, Selected;

        public ThemeButton()
        {
            FlatStyle = FlatStyle.Flat;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool accent = Primary || Selected;
            g.Clear(Parent != null ? Parent.BackColor : Appearance.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color back = !Enabled ? Appearance.Soft : accent ? Appearance.Accent : Appearance.Paper;
            Color text = !Enabled ? Appearance.Muted : accent ? Color.White : Appearance.Ink;
            SystemAppearance.Card(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 6, back, accent && Enabled ? Appearance.Accent : Appearance.Line);
            TextRenderer.DrawText(g, Text, Appearance.Font(9.5f, accent), ClientRectangle, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// A circular arrow turned by Angle while Spinning, a check mark when Completed, grey when
    /// disabled.
    /// </summary>
    public sealed class RefreshButton : Control
    {
        public float Angle;
        public bool Spinning, Completed;

        public RefreshButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float size = Math.Min(Width, Height) - 14, x = (Width - size) / 2, y = (Height - size) / 2;
            Color ink = Enabled || Spinning ? Appearance.Accent : Appearance.Line;
            using (var pen = new Pen(ink, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (Completed && !Spinning)
                {
                    g.DrawLines(pen, new[] { new PointF(x + size * 0.15f, y + size * 0.55f), new PointF(x + size * 0.42f, y + size * 0.8f), new PointF(x + size * 0.88f, y + size * 0.22f) });
                    return;
                }
                g.TranslateTransform(Width / 2f, Height / 2f);
                g.RotateTransform(Angle);
                float r = size / 2;
                g.DrawArc(pen, -r, -r, size, size, 20, 290);
                // The arrow head sits at the arc's open end, at 310 degrees, pointing along it.
                double end = 310 * Math.PI / 180;
                var tip = new PointF((float)(r * Math.Cos(end)), (float)(r * Math.Sin(end)));
                g.DrawLines(pen, new[] { new PointF(tip.X - r * 0.45f, tip.Y - r * 0.05f), tip, new PointF(tip.X - r * 0.05f, tip.Y + r * 0.5f) });
            }
        }
    }

    /// <summary>
    /// The paper card behind the live figure; the illustrated look draws the rabbit at its right.
    /// </summary>
    public sealed class RabbitPanel : Panel
    {
        public RabbitPanel() { DoubleBuffered = true; ResizeRedraw = true; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Appearance.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            SystemAppearance.Card(g, new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10, Appearance.Paper, Appearance.Line);
            if (Appearance.Cute) SiteRabbit.Draw(g, new RectangleF(Width - 74, 10, 60, Height - 20));
            base.OnPaint(e);
        }
    }
}
