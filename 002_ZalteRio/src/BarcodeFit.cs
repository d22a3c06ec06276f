using System;

namespace ZalteRio
{
    /// <summary>
    /// How a barcode sits in its box: each module a whole number of printer dots (so every bar
    /// prints the same width), as wide as the box allows with the quiet zones kept, centred.
    /// A box too narrow for one dot per module squeezes the modules (DotsPerModule 0), which a
    /// scanner may not read; <see cref="Comfortable"/> says whether the code should scan well.
    /// </summary>
    public sealed class BarcodeFit
    {
        /// <summary>Left edge of the first bar, mm.</summary>
        public double X;
        /// <summary>One module's width, mm.</summary>
        public double ModuleMm;
        /// <summary>The symbol's width, mm (modules × ModuleMm).</summary>
        public double WidthMm;
        public int DotsPerModule;
        public int Dpi;
        /// <summary>Modules of at least 0.15 mm and room for the quiet zones.</summary>
        public bool Comfortable;

        /// <summary>The widest module (at most 0.5 mm) whose symbol and quiet zones fit in the box.</summary>
        public static BarcodeFit For(LabelSymbol sym, RectMm box, int dpi)
        {
            BarcodeFit f = new BarcodeFit { Dpi = dpi > 0 ? dpi : 203 };
            if (sym == null || box == null || sym.Modules == 0) { if (box != null) f.X = box.X; return f; }
            double dot = 25.4 / f.Dpi;
            int modules = sym.Modules;
            int quiet = sym.QuietModules;
            int maxDots = Math.Max(1, (int)Math.Floor(0.5 / dot));
            int withQuiet = (int)Math.Floor(box.W / ((modules + 2.0 * quiet) * dot));
            int bare = (int)Math.Floor(box.W / (modules * dot));
            bool quietFits = withQuiet >= 1;
            int dots = quietFits ? withQuiet : bare;
            if (dots > maxDots) dots = maxDots;
            if (dots >= 1)
            {
                f.DotsPerModule = dots;
                f.ModuleMm = dots * dot;
            }
            else
            {
                f.DotsPerModule = 0;
                f.ModuleMm = box.W / modules;
            }
            f.WidthMm = modules * f.ModuleMm;
            f.X = box.X + (box.W - f.WidthMm) / 2;
            f.Comfortable = quietFits && f.ModuleMm >= 0.15 - 1e-9;
            return f;
        }
    }
}
