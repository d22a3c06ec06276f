using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A supplier's invoice keyed against a purchase order (one JSON line of proc-invoices.txt;
    /// the latest line per Id wins). Number is the supplier's own invoice number, Ref the desk's
    /// ("PI-0003"). Lines are as keyed; Match, Kinds, Billed, ReceivedValue, Difference and Due
    /// are what <see cref="DeskInvFlow.Match"/> found. VatRate in hundredths of a percent,
    /// quantities in thousandths, money in minor units. State: see <see cref="InvStates"/>.
    /// </summary>
    public class DeskInv
    {
        public string Id = "";
        public int No;
        public int Version;
        public string State = "";
        /// <summary>The supplier's invoice number and date ("yyyy-mm-dd" as keyed).</summary>
        public string Number = "";
        public string Date = "";
        /// <summary>"none", "exclusive" (prices without VAT) or "inclusive".</summary>
        public string VatMode = "none";
        public long VatRate;
        /// <summary>The total printed on the invoice; 0 when none was typed.</summary>
        public long TypedTotal;
        public string Supplier = "";
        public string SupplierName = "";
        public string PoId = "";
        public string PoNumber = "";
        public string By = "";
        public string ByName = "";
        public string At = "";
        public List<InvLine> Lines = new List<InvLine>();
        public List<MatchLine> Match = new List<MatchLine>();
        public List<string> Kinds = new List<string>();
        /// <summary>Per product, the pieces this invoice bills against what came in.</summary>
        public Dictionary<string, long> Billed = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>Per product, the pieces sent back against this invoice.</summary>
        public Dictionary<string, long> Returned = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>What the billed goods were booked at when they came in.</summary>
        public long ReceivedValue;
        /// <summary>The invoice (net when costs are kept without VAT, else gross) less ReceivedValue.</summary>
        public long Difference;
        /// <summary>When it is to be paid ("yyyy-mm-dd"), "" when the date is unknown.</summary>
        public string Due = "";
        public bool CreditAsked;
        /// <summary>What posting put on the supplier's account (negative: a credit).</summary>
        public long PostedAmount;
        public long ReturnedValue;
        public List<ProcEvent> History = new List<ProcEvent>();

        /// <summary>"PI-0003"; blank before it is recorded.</summary>
        public string Ref { get { return No > 0 ? "PI-" + No.ToString("0000", Fmt.Inv) : ""; } }

        /// <summary>The lines as keyed, added up.</summary>
        public long LinesTotal
        {
            get
            {
                long t = 0;
                foreach (InvLine l in Lines) if (l != null) t += l.Total;
                return t;
            }
        }

        public long Net
        {
            get
            {
                long sum = LinesTotal;
                if (VatMode == "inclusive" && VatRate > 0)
                    return (long)Math.Round((decimal)sum * 10000m / (10000m + VatRate), 0, MidpointRounding.AwayFromZero);
                return sum;
            }
        }

        public long Vat
        {
            get
            {
                if (VatRate <= 0 || VatMode == "none") return 0;
                if (VatMode == "inclusive") return LinesTotal - Net;
                return (long)Math.Round((decimal)LinesTotal * VatRate / 10000m, 0, MidpointRounding.AwayFromZero);
            }
        }

        public long Gross { get { return VatMode == "inclusive" ? LinesTotal : Net + Vat; } }

        /// <summary>A total was typed and it stands off the lines by more than rounding (one
        /// minor unit a line).</summary>
        public bool TotalDiffers
        {
            get { return TypedTotal > 0 && Math.Abs(TypedTotal - Gross) > Math.Max(1, Lines.Count); }
        }

        public string ToJson()
        {
            var lines = new List<object>();
            foreach (InvLine l in Lines) if (l != null) lines.Add(l.ToJson());
            var match = new List<object>();
            foreach (MatchLine m in Match) if (m != null) match.Add(m.ToJson());
            var history = new List<object>();
            foreach (ProcEvent e in History) if (e != null) history.Add(e.ToJson());
            var billed = JsonText.Obj();
            foreach (KeyValuePair<string, long> kv in Billed) billed.Set(kv.Key, kv.Value);
            var returned = JsonText.Obj();
            foreach (KeyValuePair<string, long> kv in Returned) returned.Set(kv.Key, kv.Value);
            return JsonText.Obj()
                .Set("id", Id).Set("no", No).Set("v", Version).Set("state", State)
                .Set("number", Number).Set("date", Date).Set("vat_mode", VatMode).Set("vat_rate", VatRate)
                .Set("typed_total", TypedTotal).Set("supplier", Supplier).Set("supplier_name", SupplierName)
                .Set("po_id", PoId).Set("po_number", PoNumber)
                .Set("by", By).Set("by_name", ByName).Set("at", At)
                .Set("lines", lines).Set("match", match).Set("kinds", new List<string>(Kinds))
                .Set("billed", billed).Set("returned", returned)
                .Set("received_value", ReceivedValue).Set("difference", Difference).Set("due", Due)
                .Set("credit_asked", CreditAsked).Set("posted_amount", PostedAmount).Set("returned_value", ReturnedValue)
                .Set("history", history)
                .ToString();
        }

        /// <summary>An invoice from one line of the file; null when the line is not one.</summary>
        public static DeskInv FromJson(string line)
        {
            if (Fmt.IsBlank(line)) return null;
            Dictionary<string, object> o;
            try { o = JsonText.ParseObject(line.Trim()); }
            catch (FormatException) { return null; }
            var i = new DeskInv
            {
                Id = JsonText.Str(o, "id"), No = JsonText.Int(o, "no"), Version = JsonText.Int(o, "v"),
                State = JsonText.Str(o, "state"), Number = JsonText.Str(o, "number"), Date = JsonText.Str(o, "date"),
                VatMode = JsonText.Str(o, "vat_mode", "none"), VatRate = JsonText.Long(o, "vat_rate"),
                TypedTotal = JsonText.Long(o, "typed_total"), Supplier = JsonText.Str(o, "supplier"),
                SupplierName = JsonText.Str(o, "supplier_name"), PoId = JsonText.Str(o, "po_id"),
                PoNumber = JsonText.Str(o, "po_number"), By = JsonText.Str(o, "by"), ByName = JsonText.Str(o, "by_name"),
                At = JsonText.Str(o, "at"), ReceivedValue = JsonText.Long(o, "received_value"),
                Difference = JsonText.Long(o, "difference"), Due = JsonText.Str(o, "due"),
                CreditAsked = JsonText.Bool(o, "credit_asked"), PostedAmount = JsonText.Long(o, "posted_amount"),
                ReturnedValue = JsonText.Long(o, "returned_value")
            };
            if (i.Id.Length == 0) return null;
            foreach (object x in JsonText.Arr(o, "lines")) i.Lines.Add(InvLine.FromJson(x));
            foreach (object x in JsonText.Arr(o, "match")) i.Match.Add(MatchLine.FromJson(x));
            foreach (object x in JsonText.Arr(o, "kinds")) if (x is string) i.Kinds.Add((string)x);
            ReadQtys(JsonText.Obj(o, "billed"), i.Billed);
            ReadQtys(JsonText.Obj(o, "returned"), i.Returned);
            foreach (object x in JsonText.Arr(o, "history")) i.History.Add(ProcEvent.FromJson(x));
            return i;
        }

        private static void ReadQtys(Dictionary<string, object> from, Dictionary<string, long> to)
        {
            if (from == null) return;
            foreach (string k in from.Keys)
            {
                long v = JsonText.Long(from, k);
                if (v > 0) to[k] = v;
            }
        }
    }
}
