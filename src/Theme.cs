/*
 * The look shared by the wizard, its pages and the program's other windows: a white page with dark
 * text and NVIDIA green for links and progress, Segoe UI fonts, flat buttons, and ScaleToDpi,
 * which grows a form laid out in 96-dpi pixels to the screen's resolution.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NVSlim
{
    internal static class Theme
    {
        public static readonly Color Page = Color.White;
        public static readonly Color Text = Color.FromArgb(32, 32, 32);
        public static readonly Color Grey = Color.FromArgb(110, 110, 110);
        public static readonly Color Link = Color.FromArgb(64, 128, 0);
        public static readonly Color Warn = Color.FromArgb(192, 80, 0);
        public static readonly Color Line = Color.FromArgb(218, 218, 218);
        public static readonly Color Footer = Color.FromArgb(243, 243, 243);
        public static readonly Color Tag = Color.FromArgb(236, 244, 226);
        public static readonly Color Green = Color.FromArgb(118, 185, 0);

        public static readonly Font Body = new Font("Segoe UI", 9f);
        public static readonly Font Bold = new Font("Segoe UI", 9f, FontStyle.Bold);
        public static readonly Font Title = new Font("Segoe UI", 14f);

        public static Button BigButton(string text)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Footer, ForeColor = Text, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderColor = Color.FromArgb(173, 173, 173);
            return b;
        }

        /// <summary>Scales a form and its controls from 96 dpi to the screen's dpi; at 96 dpi
        /// nothing changes.</summary>
        public static void ScaleToDpi(Form f)
        {
            float dpi;
            using (var g = f.CreateGraphics()) dpi = g.DpiX;
            if (Math.Abs(dpi - 96f) > 1f)
                f.Scale(new SizeF(dpi / 96f, dpi / 96f));
        }
    }

    /// <summary>A flat green progress bar. Setting Value (0..1) shows that fraction; Busy shows a
    /// moving block for work without a measured fraction, until Value is set again.</summary>
    internal sealed class GreenBar : Control
    {
        private readonly Timer timer = new Timer { Interval = 40 };
        private double value;
        private int step;

        public GreenBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Line;
            timer.Tick += (s, e) => { step = (step + 4) % 200; Invalidate(); };
        }

        public double Value
        {
            get { return value; }
            set { this.value = Math.Max(0, Math.Min(1, value)); Busy = false; Invalidate(); }
        }

        public bool Busy
        {
            get { return timer.Enabled; }
            set { timer.Enabled = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var b = new SolidBrush(Theme.Green))
            {
                if (Busy)
                {
                    // A block a quarter of the width wide slides across and starts again.
                    int w = Width / 4, x = (Width + w) * step / 200 - w;
                    e.Graphics.FillRectangle(b, x, 0, w, Height);
                }
                else
                    e.Graphics.FillRectangle(b, 0, 0, (int)(Width * value), Height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
