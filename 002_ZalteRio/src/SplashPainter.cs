using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Draws the opening screen in the look the till will open with: the brand's mark and
    /// name coming in over the first 400 ms, then a row of dots that light in turn while the program
    /// loads. Runs on the splash's own thread, so it reads nothing from the store.</summary>
    public sealed class SplashPainter : IDisposable
    {
        private const double IntroMs = 400d;
        private readonly bool _rtl;
        private readonly Color _back, _ink, _soft, _accent;
        private readonly Font _name, _mark;
        private readonly string _title;

        /// <summary>The opening screen's size.</summary>
        public static Size Size
        {
            get { return new Size(520, 300); }
        }

        /// <summary>False where the system asks for less motion (effects off, a remote session).</summary>
        public static bool MotionAllowed()
        {
            try { return SystemInformation.UIEffectsEnabled && !SystemInformation.TerminalServerSession; }
            catch (Exception) { return false; }
        }

        public SplashPainter(string theme, string locale)
        {
            _rtl = (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase)
                || (locale ?? "").StartsWith("ur", StringComparison.OrdinalIgnoreCase);
            switch (theme)
            {
                case "night":
                    _back = Color.FromArgb(24, 26, 30); _ink = Color.FromArgb(229, 231, 235);
                    _soft = Color.FromArgb(62, 67, 76); _accent = Color.FromArgb(34, 197, 94);
                    break;
                case "classic":
                    _back = Color.FromArgb(45, 52, 64); _ink = Color.White;
                    _soft = Color.FromArgb(80, 90, 104); _accent = Color.FromArgb(46, 139, 87);
                    break;
                case "fresh":
                    _back = Color.FromArgb(238, 246, 244); _ink = Color.FromArgb(33, 43, 54);
                    _soft = Color.FromArgb(205, 220, 217); _accent = Color.FromArgb(0, 168, 120);
                    break;
                default:
                    _back = Color.White; _ink = Color.FromArgb(31, 41, 55);
                    _soft = Color.FromArgb(222, 226, 231); _accent = Color.FromArgb(22, 150, 74);
                    break;
            }
            _title = BrandPack.DesktopName;
            _name = new Font(Ui.FontFamily, 22f, FontStyle.Bold, GraphicsUnit.Point);
            _mark = new Font(Ui.FontFamily, 30f, FontStyle.Bold, GraphicsUnit.Point);
        }

        /// <summary>The background colour (the window's own, behind the first paint).</summary>
        public Color Back
        {
            get { return _back; }
        }

        /// <summary>Paints one frame over the whole client area. introMs drives the entrance (401
        /// and more: finished); elapsedMs drives the loading dots.</summary>
        public void Paint(Graphics g, Size size, double introMs, double elapsedMs)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush bg = new SolidBrush(_back)) g.FillRectangle(bg, 0, 0, size.Width, size.Height);

            double p = Math.Max(0d, Math.Min(1d, introMs / IntroMs));
            double ease = 1d - Math.Pow(1d - p, 3d);
            int alpha = (int)Math.Round(255 * ease);
            int rise = (int)Math.Round(18 * (1d - ease));

            int badge = 84;
            Rectangle mark = new Rectangle((size.Width - badge) / 2, size.Height / 2 - badge - 14 + rise, badge, badge);
            using (GraphicsPath path = Ui.RoundRect(mark, 20))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(alpha, _accent)))
                g.FillPath(fill, path);
            string name = BrandPack.Name ?? "";
            string letter = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "";
            using (StringFormat mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                using (SolidBrush white = new SolidBrush(Color.FromArgb(alpha, Color.White)))
                    g.DrawString(letter, _mark, white, mark, mid);
                RectangleF line = new RectangleF(0, mark.Bottom + 10, size.Width, 44);
                using (SolidBrush ink = new SolidBrush(Color.FromArgb(alpha, _ink)))
                    g.DrawString(_title, _name, ink, line, mid);
            }

            // The loading dots: five, lit one after another, starting from the reading side.
            const int dots = 5, d = 8, gap = 10;
            int total = dots * d + (dots - 1) * gap;
            int x0 = (size.Width - total) / 2, y = size.Height - 46;
            int lit = (int)(Math.Max(0d, elapsedMs) / 180d) % (dots + 2);
            for (int i = 0; i < dots; i++)
            {
                int slot = _rtl ? dots - 1 - i : i;
                Color c = slot == lit || slot == lit - 1 ? _accent : _soft;
                using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, c)))
                    g.FillEllipse(b, x0 + i * (d + gap), y, d, d);
            }
        }

        public void Dispose()
        {
            _name.Dispose();
            _mark.Dispose();
        }
    }
}
