using System;

namespace ZalteRio
{
    /// <summary>The screen sizes the settings offer (percent of the designed size), and reading a
    /// saved one back.</summary>
    public static class ScreenScale
    {
        private static readonly int[] All = { 80, 90, 100, 110, 125 };

        /// <summary>The steps, smallest first.</summary>
        public static int[] Steps
        {
            get { return (int[])All.Clone(); }
        }

        /// <summary>The step for a saved value ("90", "90 %", "90%"): the nearest step to the number
        /// in it, 100 when there is no number.</summary>
        public static int Parse(string saved)
        {
            string s = saved ?? "";
            int value = 0, digits = 0;
            foreach (char ch in s)
            {
                if (ch >= '0' && ch <= '9') { value = value * 10 + (ch - '0'); digits++; if (digits > 6) break; }
                else if (digits > 0) break;
            }
            if (digits == 0) return 100;
            int best = All[0];
            foreach (int step in All)
                if (Math.Abs(step - value) < Math.Abs(best - value)) best = step;
            return best;
        }
    }
}
