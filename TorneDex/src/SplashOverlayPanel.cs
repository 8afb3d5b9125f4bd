using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorneDex
{
    /// <summary>
    /// Covers the page until its first navigation completes: the logo centred on black, with a
    /// spinning red arc below it.
    /// </summary>
    internal class SplashOverlayPanel : Panel
    {
        private const int LogoSize = 96;
        private readonly Image _logo;
        private readonly Timer _timer;
        private int _angle;

        public SplashOverlayPanel(Image logo)
        {
            _logo = logo;
            Dock = DockStyle.Fill;
            BackColor = Color.Black;
            DoubleBuffered = true;

            _timer = new Timer();
            _timer.Interval = 30;
            _timer.Tick += delegate
            {
                _angle = (_angle + 12) % 360;
                Invalidate();
            };
            _timer.Start();
        }

        public void StopAnimation()
        {
            _timer.Stop();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int cx = Width / 2;
            int cy = Height / 2;
            if (_logo != null)
            {
                g.DrawImage(_logo, cx - LogoSize / 2, cy - LogoSize, LogoSize, LogoSize);
            }

            Rectangle ring = new Rectangle(cx - 14, cy + 24, 28, 28);
            using (Pen track = new Pen(Color.FromArgb(36, 36, 46), 3f))
            using (Pen arc = new Pen(Color.FromArgb(245, 9, 25), 3f))
            {
                g.DrawEllipse(track, ring);
                g.DrawArc(arc, ring, _angle, 90);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
