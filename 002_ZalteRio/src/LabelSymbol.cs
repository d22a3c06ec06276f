/*
 * Turns a code string into the bars and spaces of a printable barcode. For() picks the symbology:
 * all digits with a valid check digit become EAN-13 or EAN-8, and anything else becomes Code 128.
 * The EAN builders assemble a string of '1' (bar) and '0' (space) modules, and FromModules folds
 * it into runs. Code128 writes its runs straight from a width table. Every symbol comes out as
 * matching Widths and IsBar lists whose first run is a bar.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A barcode as its run of bars and spaces, in modules: EAN-13 (13 digits with a good check
    /// digit, and 12-digit UPC-A codes), EAN-8 (8 digits with a good check digit), and Code 128
    /// for anything else (set B, with set C for runs of digits). Quiet zones are not part of the
    /// symbol; the layout leaves room for them.
    /// </summary>
    public sealed class LabelSymbol
    {
        /// <summary>The width of each run, in modules, first run a bar.</summary>
        public readonly List<int> Widths = new List<int>();
        /// <summary>Whether each run is a bar (true) or a space.</summary>
        public readonly List<bool> IsBar = new List<bool>();
        /// <summary>"ean13", "ean8" or "code128".</summary>
        public string Kind = "";
        /// <summary>The text the symbol carries.</summary>
        public string Text = "";

        /// <summary>The symbol's width in modules.</summary>
        public int Modules { get { int n = 0; foreach (int w in Widths) n += w; return n; } }

        /// <summary>The clear space each side needs, in modules.</summary>
        public int QuietModules { get { return Kind == "code128" ? 10 : Kind == "ean8" ? 7 : 9; } }

        /// <summary>
        /// Null becomes "" and fails AllDigits, so it falls through to an empty Code 128 symbol. A
        /// 12-digit UPC-A code gets a leading "0" and is built as EAN-13. Digit strings of other
        /// lengths, or with a bad check digit, fall back to Code 128.
        /// </summary>
        public static LabelSymbol For(string code)
        {
            string c = (code ?? "").Trim();
            if (AllDigits(c))
            {
                if (c.Length == 13 && CheckOk(c)) return Ean13(c);
                if (c.Length == 12 && CheckOk(c)) return Ean13("0" + c);
                if (c.Length == 8 && CheckOk(c)) return Ean8(c);
            }
            return Code128(c);
        }

        // ------------------------------------------------------------------ EAN

        static readonly string[] LCodes = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        /// <summary>
        /// Each entry in these tables is a 7-module pattern for one digit. Parity picks, for each
        /// of EAN-13's left six digits, whether the L or the G pattern is used, indexed by the
        /// leading digit.
        /// </summary>
        static readonly string[] GCodes = { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
        static readonly string[] RCodes = { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
        static readonly string[] Parity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };

        /// <summary>
        /// The leading digit is not drawn; it is carried only by the L/G choice across the left
        /// half. A leading 0 gives "LLLLLL". The total is 3 + 6×7 + 5 + 6×7 + 3 = 95 modules.
        /// </summary>
        static LabelSymbol Ean13(string c)
        {
            StringBuilder m = new StringBuilder("101");
            string par = Parity[c[0] - '0'];
            for (int i = 1; i <= 6; i++) m.Append(par[i - 1] == 'L' ? LCodes[c[i] - '0'] : GCodes[c[i] - '0']);
            m.Append("01010");
            for (int i = 7; i <= 12; i++) m.Append(RCodes[c[i] - '0']);
            m.Append("101");
            return FromModules(m.ToString(), "ean13", c);
        }

        /// <summary>
        /// EAN-8 has no parity digit: four L digits, the centre guard, then four R digits. That is
        /// 3 + 28 + 5 + 28 + 3 = 67 modules.
        /// </summary>
        static LabelSymbol Ean8(string c)
        {
            StringBuilder m = new StringBuilder("101");
            for (int i = 0; i < 4; i++) m.Append(LCodes[c[i] - '0']);
            m.Append("01010");
            for (int i = 4; i < 8; i++) m.Append(RCodes[c[i] - '0']);
            m.Append("101");
            return FromModules(m.ToString(), "ean8", c);
        }

        /// <summary>
        /// Run-length encodes the module string. Because every EAN string begins with the "101"
        /// guard, the first run is always a bar. For example, "1011" gives widths 1, 1, 2 with bar,
        /// space, bar.
        /// </summary>
        static LabelSymbol FromModules(string modules, string kind, string text)
        {
            LabelSymbol s = new LabelSymbol { Kind = kind, Text = text };
            int i = 0;
            while (i < modules.Length)
            {
                char v = modules[i];
                int j = i;
                while (j < modules.Length && modules[j] == v) j++;
                s.Widths.Add(j - i);
                s.IsBar.Add(v == '1');
                i = j;
            }
            return s;
        }

        /// <summary>True when the last digit is the GS1 check digit of the others.</summary>
        public static bool CheckOk(string digits)
        {
            // Strings shorter than 2 are rejected because there must be a body as well as the
            // check digit.
            if (string.IsNullOrEmpty(digits) || digits.Length < 2 || !AllDigits(digits)) return false;
            return CheckDigit(digits.Substring(0, digits.Length - 1)) == digits[digits.Length - 1] - '0';
        }

        /// <summary>The GS1 check digit of a digit string (weights 3 and 1 from the right).</summary>
        public static int CheckDigit(string body)
        {
            // Weights alternate starting with 3 at the rightmost body digit. For body "12": 2×3 +
            // 1×1 = 7, and (10 − 7) % 10 = 3. The outer % 10 turns a sum that is a multiple of 10
            // into check digit 0 rather than 10.
            int sum = 0;
            bool three = true;
            for (int i = body.Length - 1; i >= 0; i--)
            {
                int d = body[i] - '0';
                sum += three ? d * 3 : d;
                three = !three;
            }
            return (10 - sum % 10) % 10;
        }

        /// <summary>
        /// An empty string counts as not all digits, so For() never builds an EAN from "".
        /// </summary>
        static bool AllDigits(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char ch in s) if (ch < '0' || ch > '9') return false;
            return true;
        }

        // ------------------------------------------------------------------ Code 128

        static readonly string[] Patterns =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
            "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
            "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
            "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
            "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
            "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
            "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
            "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
            "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
            "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };

        /// <summary>
        /// Each Patterns entry holds six bar/space widths, indexed by the Code 128 symbol value;
        /// the last entry (Stop, 106) holds seven. CodeB and CodeC are the switch symbols, and
        /// StartB and StartC open the symbol in that set.
        /// </summary>
        const int CodeB = 100, CodeC = 99, StartB = 104, StartC = 105, Stop = 106;

        /// <summary>
        /// Counts the consecutive ASCII digits starting at i. It returns 0 when i is at or past the
        /// end.
        /// </summary>
        static int DigitRun(string s, int i)
        {
            int n = 0;
            while (i + n < s.Length && s[i + n] >= '0' && s[i + n] <= '9') n++;
            return n;
        }

        static LabelSymbol Code128(string text)
        {
            StringBuilder clean = new StringBuilder();
            // Only printable ASCII 32–126 can be sent in set B, so every other character,
            // including non-ASCII, becomes '?'. Text then holds this cleaned string.
            foreach (char ch in text) clean.Append(ch >= 32 && ch <= 126 ? ch : '?');
            string s = clean.ToString();
            List<int> values = new List<int>();
            int i = 0;
            // The symbol starts in set C for a leading run of four or more digits, or when the
            // whole text is exactly two digits. For "1234" that gives StartC, then 12, then 34.
            bool setC = DigitRun(s, 0) >= 4 || (s.Length == 2 && DigitRun(s, 0) == 2);
            values.Add(setC ? StartC : StartB);
            while (i < s.Length)
            {
                if (setC)
                {
                    // Set C packs two digits per symbol. When fewer than two digits remain at i,
                    // the code emits CodeB and continues in set B without advancing i.
                    if (DigitRun(s, i) >= 2)
                    {
                        values.Add((s[i] - '0') * 10 + (s[i + 1] - '0'));
                        i += 2;
                        continue;
                    }
                    values.Add(CodeB);
                    setC = false;
                    continue;
                }
                int run = DigitRun(s, i);
                // A run switches to C only when it is long enough to save symbols: six or more
                // digits, or four or more that end the text. An odd run stays in B for one digit.
                // For "AB12345" the run of 5 at i = 2 is odd, so '1' is sent in B; then the run of
                // 4 at the end switches to C for 23 and 45.
                bool toC = run >= 6 || (run >= 4 && i + run == s.Length);
                if (toC && run % 2 == 0)
                {
                    values.Add(CodeC);
                    setC = true;
                    continue;
                }
                // In set B the symbol value is the character code minus 32; for example, 'A' (65)
                // becomes 33.
                values.Add(s[i] - 32);
                i++;
            }
            // The start symbol has weight 1 and each later symbol has its position as weight,
            // taken mod 103. For "A": 104 + 1×33 = 137, and 137 % 103 = 34.
            int check = values[0];
            for (int k = 1; k < values.Count; k++) check += k * values[k];
            values.Add(check % 103);
            values.Add(Stop);

            LabelSymbol sym = new LabelSymbol { Kind = "code128", Text = s };
            foreach (int v in values)
            {
                string p = Patterns[v];
                for (int k = 0; k < p.Length; k++)
                {
                    sym.Widths.Add(p[k] - '0');
                    // Widths alternate bar, space within each pattern. Each six-width pattern ends
                    // on a space, so the next pattern starts with a bar, and the seven-width stop
                    // ends the symbol with a bar.
                    sym.IsBar.Add(k % 2 == 0);
                }
            }
            return sym;
        }
    }
}
