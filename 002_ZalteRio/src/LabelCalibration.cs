using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// How one label size sits on the printer, in millimetres: the paddings keep content off the
    /// label's edges; the shifts move the content (up/down/left/right, each a positive amount);
    /// the pair gap is the gap between the two rows of a pair; the top-row shift moves the first
    /// row down (negative = up), the bottom-row offset moves the second row; the pair x-shift
    /// moves every label sideways; the line gap separates the text lines. Stored per size as
    /// "key=value;..." text (setting label_cal_&lt;size&gt;).
    /// </summary>
    public sealed class LabelCalibration
    {
        public double PadTop, PadRight, PadBottom, PadLeft;
        public double ShiftUp, ShiftDown, ShiftLeft, ShiftRight;
        public double PairGap, TopRowShift, BottomRowOffset, PairShiftX;
        public double LineGap;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>A fresh calibration for a size: small paddings that grow with the label, the
        /// usual 2 mm between the rows of a pair, and a thin line gap.</summary>
        public static LabelCalibration DefaultsFor(LabelSpec spec)
        {
            double w = spec != null ? spec.WidthMm : 40, h = spec != null ? spec.HeightMm : 30;
            if (spec != null && spec.Rotate) { double t = w; w = h; h = t; }
            double side = Math.Min(w, h);
            double pad = side >= 30 ? 1.5 : side >= 18 ? 1.0 : 0.5;
            return new LabelCalibration
            {
                PadTop = pad, PadBottom = pad, PadLeft = pad, PadRight = pad,
                PairGap = spec != null && spec.Pair ? 2.0 : 0,
                LineGap = side >= 18 ? 0.4 : 0.2
            };
        }

        /// <summary>The calibration stored as text; a blank or unreadable text gives a copy of
        /// the fallback, and any value the text lacks is taken from it.</summary>
        public static LabelCalibration Parse(string text, LabelCalibration fallback)
        {
            LabelCalibration c = fallback != null ? fallback.Copy() : new LabelCalibration();
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return c;
            foreach (string part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string k = part.Substring(0, eq).Trim();
                double v;
                if (!double.TryParse(part.Substring(eq + 1).Trim(), NumberStyles.Float, Inv, out v)) continue;
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                v = Math.Max(-50, Math.Min(50, v));
                switch (k)
                {
                    case "pt": c.PadTop = v; break;
                    case "pr": c.PadRight = v; break;
                    case "pb": c.PadBottom = v; break;
                    case "pl": c.PadLeft = v; break;
                    case "su": c.ShiftUp = v; break;
                    case "sd": c.ShiftDown = v; break;
                    case "sl": c.ShiftLeft = v; break;
                    case "sr": c.ShiftRight = v; break;
                    case "gap": c.PairGap = v; break;
                    case "top": c.TopRowShift = v; break;
                    case "bottom": c.BottomRowOffset = v; break;
                    case "px": c.PairShiftX = v; break;
                    case "line": c.LineGap = v; break;
                }
            }
            return c;
        }

        public string Serialize()
        {
            var parts = new List<string>
            {
                P("pt", PadTop), P("pr", PadRight), P("pb", PadBottom), P("pl", PadLeft),
                P("su", ShiftUp), P("sd", ShiftDown), P("sl", ShiftLeft), P("sr", ShiftRight),
                P("gap", PairGap), P("top", TopRowShift), P("bottom", BottomRowOffset), P("px", PairShiftX),
                P("line", LineGap)
            };
            return string.Join(";", parts.ToArray());
        }

        static string P(string k, double v) { return k + "=" + Math.Round(v, 3).ToString("0.###", Inv); }

        public LabelCalibration Copy() { return (LabelCalibration)MemberwiseClone(); }
    }
}
