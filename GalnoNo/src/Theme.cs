using System.Drawing;

namespace GalnoNo
{
    /// <summary>
    /// The AMOLED palette of the setup window, the same as the app's HTML pages: black canvas,
    /// #0a0a0f card, #F50919 red with #D90816 hover.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color BgCanvas = Color.Black;
        public static readonly Color BgCard = Color.FromArgb(10, 10, 15);
        public static readonly Color BgSubtle = Color.FromArgb(18, 18, 25);
        public static readonly Color BorderSubtle = Color.FromArgb(34, 34, 42);

        public static readonly Color BtnNeutral = Color.FromArgb(22, 22, 30);
        public static readonly Color BtnNeutralHover = Color.FromArgb(36, 36, 46);

        public static readonly Color PrimaryRed = Color.FromArgb(245, 9, 25);
        public static readonly Color PrimaryRedHover = Color.FromArgb(217, 8, 22);
        public static readonly Color DangerRed = Color.FromArgb(239, 68, 68);
        public static readonly Color DangerRedHover = Color.FromArgb(220, 38, 38);
        public static readonly Color SuccessGreen = Color.FromArgb(74, 222, 128);

        public static readonly Color TextPrimary = Color.White;
        public static readonly Color TextSecondary = Color.FromArgb(179, 179, 184);
        public static readonly Color TextMuted = Color.FromArgb(112, 112, 122);
    }
}
