using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The label stocks offered by name in the label screens: the common thermal
    /// roll sizes, a few multi-column rolls, a pair roll and a text shelf-edge strip. A preset
    /// keeps its own calibration (label_cal_&lt;key&gt;), so its key never changes.</summary>
    public static class LabelPresets
    {
        /// <summary>One preset: the stock's geometry and the text key of its name (blank = the
        /// name is made from the size).</summary>
        public sealed class Preset
        {
            public LabelSpec Spec;
            public string NameKey = "";

            public Preset(LabelSpec spec, string nameKey)
            {
                Spec = spec;
                NameKey = nameKey ?? "";
            }
        }

        public static List<Preset> All()
        {
            return new List<Preset>
            {
                P("38x25", 38, 25, 1, 0, 1, false, "barcode"),
                P("40x30", 40, 30, 1, 0, 1, false, "barcode"),
                P("50x30", 50, 30, 1, 0, 1, false, "barcode"),
                P("50x25", 50, 25, 1, 0, 1, false, "barcode"),
                P("58x40", 58, 40, 1, 0, 1, false, "barcode"),
                P("60x40", 60, 40, 1, 0, 1, false, "barcode"),
                P("30x20", 30, 20, 1, 0, 1, false, "barcode"),
                P("100x50", 100, 50, 1, 0, 1, false, "barcode"),
                P("2x32x25", 32, 25, 2, 2, 1, false, "barcode"),
                P("2x40x30", 40, 30, 2, 2, 1, false, "barcode"),
                P("3x30x20", 30, 20, 3, 2, 1, false, "barcode"),
                P("pair-30x15", 30, 15, 1, 0, 2, false, "barcode"),
                P("shelf-70x30", 70, 30, 1, 0, 1, false, "text"),
            };
        }

        static Preset P(string key, double w, double h, int cols, double gap, int rows, bool rotate, string style)
        {
            return new Preset(new LabelSpec(key, w, h, cols, gap, rows, rotate, style), "");
        }
    }
}
