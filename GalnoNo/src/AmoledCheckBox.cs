using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalnoNo
{
    internal class AmoledCheckBox : AmoledControl
    {
        private bool _checked;

        public bool Checked
        {
            get { return _checked; }
            set
            {
                _checked = value;
                Invalidate();
            }
        }

        protected override void OnClick(EventArgs e)
        {
            Checked = !Checked;
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int box = Math.Min(18, Height - 2);
            Rectangle r = new Rectangle(1, (Height - box) / 2, box, box);
            DrawUtil.FillRoundedRect(g, _checked ? Theme.PrimaryRed : Theme.BgCard, r, 5);
            DrawUtil.DrawRoundedRect(g, _checked || Hovered ? Theme.PrimaryRed : Theme.BorderSubtle, r, 5, 1f);

            if (_checked)
            {
                using (Pen pen = new Pen(Color.White, 2f))
                {
                    g.DrawLines(pen, new PointF[]
                    {
                        new PointF(r.X + box * 0.25f, r.Y + box * 0.52f),
                        new PointF(r.X + box * 0.43f, r.Y + box * 0.70f),
                        new PointF(r.X + box * 0.76f, r.Y + box * 0.32f)
                    });
                }
            }

            Rectangle textRect = new Rectangle(r.Right + 10, 0, Width - r.Right - 10, Height);
            TextRenderer.DrawText(g, Text, Font, textRect, Theme.TextPrimary,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
