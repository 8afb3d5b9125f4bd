using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalnoNo
{
    /// <summary>
    /// The header's minimise bar or close cross, drawn in place of the standard caption buttons.
    /// </summary>
    internal class HeaderWinButton : AmoledControl
    {
        public bool IsClose { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (Hovered && Enabled)
            {
                DrawUtil.FillRoundedRect(g, IsClose ? Theme.PrimaryRed : Theme.BtnNeutralHover, new Rectangle(0, 0, Width - 1, Height - 1), Height / 4);
            }

            float m = Width * 0.34f;
            using (Pen pen = new Pen(Enabled ? Theme.TextPrimary : Theme.TextMuted, 1.6f))
            {
                if (IsClose)
                {
                    g.DrawLine(pen, m, m, Width - m, Height - m);
                    g.DrawLine(pen, Width - m, m, m, Height - m);
                }
                else
                {
                    g.DrawLine(pen, m, Height / 2f, Width - m, Height / 2f);
                }
            }
        }
    }
}
