using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>A driver handing over the cash of their orders: what was expected (collected + float), what was
    /// counted, the variance. One line each in driver-settlements.tsv, only ever added.</summary>
    public class DriverSettlement
    {
        public DateTimeOffset At;
        public string DriverId = "";
        public string DriverName = "";
        /// <summary>Who took the money.</summary>
        public string By = "";
        public string Note = "";
        /// <summary>The order keys (receipt numbers) this settles.</summary>
        public List<string> Orders = new List<string>();
        /// <summary>The cash of those orders.</summary>
        public decimal Collected;
        /// <summary>The change float the driver went out with.</summary>
        public decimal Float;
        /// <summary>What the driver handed over.</summary>
        public decimal Counted;
        /// <summary>Counted less collected and float: below zero the driver is short.</summary>
        public decimal Variance;

        const string Tag = "S1";

        static string Clean(string s)
        {
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        static string Num(decimal d) { return d.ToString("0.00##", CultureInfo.InvariantCulture); }

        /// <summary>The settlement as one tab-separated line (no line break).</summary>
        public string Line()
        {
            List<string> orders = new List<string>();
            foreach (string o in Orders) if (!Fmt.IsBlank(o)) orders.Add(Clean(o).Replace(",", " "));
            return Tag + "\t" + At.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)
                 + "\t" + Clean(DriverId) + "\t" + Clean(DriverName) + "\t" + Clean(By)
                 + "\t" + Num(Collected) + "\t" + Num(Float) + "\t" + Num(Counted) + "\t" + Num(Variance)
                 + "\t" + string.Join(",", orders.ToArray()) + "\t" + Clean(Note);
        }

        /// <summary>A settlement read from its line, or null when the line is not one.</summary>
        public static DriverSettlement ParseLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 10 || f[0] != Tag) return null;
            DriverSettlement d = new DriverSettlement();
            DateTimeOffset at;
            if (!DateTimeOffset.TryParse(f[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out at)) return null;
            d.At = at;
            d.DriverId = f[2];
            d.DriverName = f[3];
            d.By = f[4];
            if (!Dec(f[5], out d.Collected) || !Dec(f[6], out d.Float) || !Dec(f[7], out d.Counted) || !Dec(f[8], out d.Variance))
                return null;
            foreach (string o in f[9].Split(',')) if (o.Trim().Length > 0) d.Orders.Add(o.Trim());
            d.Note = f.Length > 10 ? f[10] : "";
            return d;
        }

        static bool Dec(string s, out decimal d)
        {
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
        }
    }
}
