using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// How a label scale writes its EAN-13 barcodes: a prefix, the product's code in Item
    /// digits, an optional price check digit (PriceCheck), the value in Value digits (the
    /// price in minor units for Kind "price", the weight in grams for "weight"), and the
    /// EAN check digit. Shown as e.g. "21IIIIIVVVVVC".
    /// </summary>
    public sealed class ScaleLayout
    {
        public string Id = "";
        public string Prefix = "2";
        public int Item = 6;
        public bool PriceCheck;
        public int Value = 5;
        public string Kind = "price";

        public int Length { get { return (Prefix ?? "").Length + Item + (PriceCheck ? 1 : 0) + Value + 1; } }

        /// <summary>"" when the layout makes a 13-digit code, else the text key of what is wrong.</summary>
        public string Check()
        {
            string p = Prefix ?? "";
            if (p.Length == 0) return "wgt_err_layout_prefix";
            foreach (char ch in p) if (ch < '0' || ch > '9') return "wgt_err_layout_prefix";
            if (Item < 1 || Value < 3) return "wgt_err_layout_length";
            if (Length != 13) return "wgt_err_layout_length";
            if (Kind != "price" && Kind != "weight") return "wgt_err_layout_kind";
            if (PriceCheck && Value != 4 && Value != 5) return "wgt_err_layout_length";
            return "";
        }

        public bool Valid { get { return Check().Length == 0; } }

        public ScaleLayout Copy() { return (ScaleLayout)MemberwiseClone(); }

        /// <summary>Whether a 13-digit code is written in this layout (prefix and EAN check digit).</summary>
        public bool Matches(string code)
        {
            if (!Valid || code == null || code.Length != 13) return false;
            foreach (char ch in code) if (ch < '0' || ch > '9') return false;
            return code.StartsWith(Prefix, StringComparison.Ordinal) && LabelSymbol.CheckOk(code);
        }

        /// <summary>The product-code digits of a code in this layout.</summary>
        public string ItemOf(string code) { return code.Substring(Prefix.Length, Item); }

        /// <summary>The value digits of a code in this layout, as a number.</summary>
        public long ValueOf(string code)
        {
            return long.Parse(code.Substring(Prefix.Length + Item + (PriceCheck ? 1 : 0), Value), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A code in this layout for a product code and a value; null when either
        /// does not fit its digits.</summary>
        public string Build(string item, long value)
        {
            if (!Valid || item == null || item.Length == 0 || item.Length > Item || value < 0) return null;
            foreach (char ch in item) if (ch < '0' || ch > '9') return null;
            string v = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (v.Length > Value) return null;
            v = v.PadLeft(Value, '0');
            StringBuilder sb = new StringBuilder(Prefix).Append(item.PadLeft(Item, '0'));
            if (PriceCheck) sb.Append(PriceCheckDigit(v));
            sb.Append(v);
            sb.Append(LabelSymbol.CheckDigit(sb.ToString()));
            return sb.ToString();
        }

        // The GS1 weighted products for the price check digit.
        static readonly int[] Two = { 0, 2, 4, 6, 8, 9, 1, 3, 5, 7 };        // 2-
        static readonly int[] Three = { 0, 3, 6, 9, 2, 5, 8, 1, 4, 7 };      // 3
        static readonly int[] FivePlus = { 0, 5, 1, 6, 2, 7, 3, 8, 4, 9 };   // 5+
        static readonly int[] FiveMinus = { 0, 5, 9, 4, 8, 3, 7, 2, 6, 1 };  // 5-

        /// <summary>The GS1 price check digit of a 4- or 5-digit value.</summary>
        public static int PriceCheckDigit(string v)
        {
            int[] d = new int[v.Length];
            for (int i = 0; i < v.Length; i++) d[i] = v[i] - '0';
            if (v.Length == 4)
            {
                int sum = Two[d[0]] + Two[d[1]] + Three[d[2]] + FiveMinus[d[3]];
                return (sum * 3) % 10;
            }
            if (v.Length == 5)
            {
                int sum = FivePlus[d[0]] + Two[d[1]] + FiveMinus[d[2]] + FivePlus[d[3]] + Two[d[4]];
                int want = (10 - sum % 10) % 10;
                return Array.IndexOf(FiveMinus, want);
            }
            return 0;
        }
    }
}
