using System.Drawing;
using System.Windows.Forms;

namespace TorneDex
{
    /// <summary>
    /// Dark tray menu; the item tagged "danger" (Quit) is drawn in red. The menu has no image
    /// margin, so a checked item shows its tick at the right end.
    /// </summary>
    internal class AmoledMenuRenderer : ToolStripProfessionalRenderer
    {
        private static readonly Color Background = Color.FromArgb(10, 10, 15);
        private static readonly Color Hover = Color.FromArgb(30, 30, 40);
        private static readonly Color Border = Color.FromArgb(36, 36, 46);
        private static readonly Color Danger = Color.FromArgb(245, 9, 25);

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(Background))
            {
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (Pen pen = new Pen(Border))
            {
                // DrawRectangle covers one pixel past its size, so minus 1 keeps the right and
                // bottom edges visible.
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            }
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Disabled items get no hover highlight even when selected.
            if (e.Item.Selected && e.Item.Enabled)
            {
                using (SolidBrush brush = new SolidBrush(Hover))
                {
                    // The 2 px inset on each side keeps the highlight inside the border.
                    e.Graphics.FillRectangle(brush, 2, 0, e.Item.Width - 4, e.Item.Height);
                }
            }
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using (Pen pen = new Pen(Border))
            {
                int y = e.Item.Height / 2;
                // 8 px margins; for example, a 180 px item gets a line from 8 to 172.
                e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // string.Equals(object) is false for a null or non-string Tag, so those items stay
            // white.
            e.TextColor = "danger".Equals(e.Item.Tag) ? Danger : Color.White;
            base.OnRenderItemText(e);

            ToolStripMenuItem item = e.Item as ToolStripMenuItem;
            if (item != null && item.Checked)
            {
                // The tick sits right-aligned 10 px short of the edge; for example, it ends at 170
                // in a 180 px item.
                TextRenderer.DrawText(e.Graphics, "\u2713", e.TextFont, new Rectangle(0, 0, item.Width - 10, item.Height), Danger,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
