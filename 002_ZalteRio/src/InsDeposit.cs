using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// One event of a deposit, as a line of deposits.tsv: "take" (the deposit itself; Dep is its
    /// own Id), "refund" (paid back) or "forfeit" (kept by the shop). The credit ledger adds
    /// "use" and "unuse" events (a deposit used in a sale, and that use given back), which are
    /// read from it and never written here (<see cref="ZalteRio.Deposits.FromLedger"/>). Money in
    /// minor units. A deposit taken as an advance payment carries its VAT (VatMode "adv", the
    /// rate in hundredths of a percent, its document number in Doc); a security deposit is
    /// VatMode "sec". A refund or forfeit of an advance records the VAT it takes with it.
    /// </summary>
    public class InsDeposit
    {
        public string Id = "";
        public string Kind = "take";
        public string Dep = "";
        public string Customer = "", Name = "", Phone = "";
        /// <summary>What the deposit is held for (a job or order number).</summary>
        public string Held = "";
        public long Amount;
        public string Tender = "";
        public string At = "";
        public string By = "";
        public string Note = "";
        public string VatMode = "";
        public long VatPctH, Vat;
        public bool VatSet;
        public string Doc = "";
        /// <summary>For a use: the receipt number of the sale it was used in.</summary>
        public string Receipt = "";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public DateTimeOffset Moment
        {
            get
            {
                DateTimeOffset o;
                return Stamps.TryParseIso(At, out o) ? o : DateTimeOffset.MinValue;
            }
        }

        public string Line()
        {
            string[] f =
            {
                InsPlan.Cut(Id, 64), InsPlan.Cut(Kind, 10), InsPlan.Cut(Dep, 64), InsPlan.Cut(Customer, 64), InsPlan.Cut(Name, 120),
                InsPlan.Cut(Phone, 40), InsPlan.Cut(Held, 30), Amount.ToString(Inv), InsPlan.Cut(Tender, 10), InsPlan.Cut(At, 40),
                InsPlan.Cut(By, 60), InsPlan.Cut(Note, 200), InsPlan.Cut(VatMode, 10), VatPctH.ToString(Inv), Vat.ToString(Inv),
                VatSet ? "1" : "0", InsPlan.Cut(Doc, 30), InsPlan.Cut(Receipt, 30)
            };
            return string.Join("\t", f) + "\r\n";
        }

        public static InsDeposit Parse(string line)
        {
            if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal)) return null;
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 10 || f[0].Trim().Length == 0) return null;
            InsDeposit d = new InsDeposit();
            d.Id = f[0].Trim();
            d.Kind = f[1].Trim();
            d.Dep = f[2].Trim();
            if (d.Kind == "take" && d.Dep.Length == 0) d.Dep = d.Id;
            d.Customer = f[3].Trim(); d.Name = f[4]; d.Phone = f[5]; d.Held = f[6];
            long.TryParse(f[7].Trim(), NumberStyles.Integer, Inv, out d.Amount);
            d.Tender = f[8].Trim(); d.At = f[9].Trim();
            d.By = F(f, 10); d.Note = F(f, 11); d.VatMode = F(f, 12);
            long.TryParse(F(f, 13), NumberStyles.Integer, Inv, out d.VatPctH);
            long.TryParse(F(f, 14), NumberStyles.Integer, Inv, out d.Vat);
            d.VatSet = F(f, 15) == "1";
            d.Doc = F(f, 16); d.Receipt = F(f, 17);
            return d;
        }

        private static string F(string[] f, int i) { return i < f.Length ? f[i].Trim() : ""; }

        /// <summary>The events a file holds, in file order; lines that do not read are skipped.</summary>
        public static List<InsDeposit> ParseLines(IEnumerable<string> lines)
        {
            List<InsDeposit> list = new List<InsDeposit>();
            if (lines == null) return list;
            foreach (string line in lines)
            {
                InsDeposit d = Parse(line);
                if (d != null) list.Add(d);
            }
            return list;
        }
    }
}
