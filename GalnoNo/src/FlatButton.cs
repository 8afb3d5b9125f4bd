using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalnoNo
{
    /// <summary>
    /// Rounded button in the primary red unless its colours are set; an optional download or
    /// play glyph stands before the text.
    /// </summary>
    internal class FlatButton : AmoledControl
    {
        public Color NormalBg { get; set; } = Theme.PrimaryRed;
        public Color HoverBg { get; set; } = Theme.PrimaryRedHover;
        public Color BorderColor { get; set; } = Color.Empty;
        public Color NormalFg { get; set; } = Theme.TextPrimary;
        public bool ShowDownloadGlyph { get; set; }
        public bool ShowPlayGlyph { get; set; }

        public FlatButton()
        {
            Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            DrawUtil.FillRoundedRect(g, Hovered ? HoverBg : NormalBg, r, Height / 4);
            if (!BorderColor.IsEmpty)
            {
                DrawUtil.DrawRoundedRect(g, BorderColor, r, Height / 4, 1f);
            }

            // The glyph and the text are centred together as one unit.
            bool glyph = ShowDownloadGlyph || ShowPlayGlyph;
            float gs = glyph ? Height * 0.34f : 0f;
            float gap = glyph ? 8f : 0f;
            Size textSize = TextRenderer.MeasureText(g, Text, Font);
            float x = (Width - (gs + gap + textSize.Width)) / 2f;
            float cy = Height / 2f;

            using (SolidBrush brush = new SolidBrush(NormalFg))
            using (Pen pen = new Pen(NormalFg, 2f))
            {
                if (ShowPlayGlyph)
                {
                    g.FillPolygon(brush, new PointF[] { new PointF(x, cy - gs / 2f), new PointF(x, cy + gs / 2f), new PointF(x + gs, cy) });
                }
                else if (ShowDownloadGlyph)
                {
                    float mid = x + gs / 2f;
                    g.DrawLine(pen, mid, cy - gs / 2f, mid, cy + gs * 0.2f);
                    g.DrawLines(pen, new PointF[] { new PointF(mid - gs * 0.3f, cy - gs * 0.1f), new PointF(mid, cy + gs * 0.2f), new PointF(mid + gs * 0.3f, cy - gs * 0.1f) });
                    g.DrawLine(pen, x, cy + gs / 2f, x + gs, cy + gs / 2f);
                }
            }

            TextRenderer.DrawText(g, Text, Font, new Point((int)(x + gs + gap), (int)(cy - textSize.Height / 2f)), NormalFg);
        }
    }
}
