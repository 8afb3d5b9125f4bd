using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalnoNo
{
    internal class AmoledProgressBar : AmoledControl
    {
        private int _value;

        /// <summary>
        /// 0 to 100; any other value throws.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set
            {
                if (value < 0 || value > 100)
                {
                    throw new ArgumentOutOfRangeException("value", value, "Progress must be between 0 and 100.");
                }
                _value = value;
                Invalidate();
            }
        }

        public AmoledProgressBar()
        {
            Cursor = Cursors.Default;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle track = new Rectangle(0, 0, Width - 1, Height - 1);
            DrawUtil.FillRoundedRect(g, Theme.BgSubtle, track, Height / 2);
            int fill = (int)Math.Round((Width - 1) * _value / 100.0);
            if (fill > 0)
            {
                DrawUtil.FillRoundedRect(g, Theme.PrimaryRed, new Rectangle(0, 0, fill, Height - 1), Height / 2);
            }
        }
    }
}
