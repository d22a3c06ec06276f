using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Deposits from their events: the takes, refunds and forfeits of deposits.tsv and the uses
    /// the credit ledger holds (a sale's payment line with tender "DEP" and a "d:" link part, and
    /// the charge that gives such a use back). An advance's VAT goes with each part of it that is
    /// used, paid back or kept, in proportion to what is left (<see cref="DvtMath.Part"/>).
    /// </summary>
    public static class Deposits
    {
        public const string DepTender = "DEP";

        /// <summary>Each deposit as its events leave it, in the order the deposits were taken.
        /// Events of a deposit that was never taken are left out. Each use, refund and forfeit
        /// gets the VAT it takes (Vat, VatSet) when its deposit is an advance.</summary>
        public static List<DepositState> States(IEnumerable<InsDeposit> events)
        {
            List<DepositState> list = new List<DepositState>();
            Dictionary<string, DepositState> byId = new Dictionary<string, DepositState>(StringComparer.Ordinal);
            List<InsDeposit> rest = new List<InsDeposit>();
            if (events == null) return list;
            foreach (InsDeposit e in events)
            {
                if (e == null) continue;
                if (e.Kind != "take") { rest.Add(e); continue; }
                string id = e.Dep.Length > 0 ? e.Dep : e.Id;
                if (byId.ContainsKey(id)) continue;
                DepositState s = new DepositState
                {
                    Id = id, Customer = e.Customer, Name = e.Name, Phone = e.Phone, Held = e.Held, At = e.At, Moment = e.Moment,
                    Tender = e.Tender, By = e.By, Note = e.Note, Taken = e.Amount, VatMode = e.VatMode, VatPctH = e.VatPctH,
                    Vat = e.VatMode == "adv" ? e.Vat : 0, Doc = e.Doc
                };
                s.VatLeft = s.Vat;
                byId[id] = s;
                list.Add(s);
            }
            // Later events in the order they happened; equal moments keep their order.
            List<KeyValuePair<int, InsDeposit>> order = new List<KeyValuePair<int, InsDeposit>>();
            for (int i = 0; i < rest.Count; i++) order.Add(new KeyValuePair<int, InsDeposit>(i, rest[i]));
            order.Sort((a, b) =>
            {
                int c = a.Value.Moment.CompareTo(b.Value.Moment);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            foreach (KeyValuePair<int, InsDeposit> kv in order)
            {
                InsDeposit e = kv.Value;
                DepositState s;
                if (!byId.TryGetValue(e.Dep, out s)) continue;
                long vat = 0;
                switch (e.Kind)
                {
                    case "use":
                        if (s.Advance) vat = DvtMath.Part(s.Left, s.VatLeft, e.Amount);
                        s.Used += e.Amount;
                        s.VatLeft -= vat;
                        break;
                    case "unuse":
                        if (s.Advance) vat = Math.Min(s.Vat - s.VatLeft, DvtMath.Part(s.Taken, s.Vat, e.Amount));
                        s.Used -= e.Amount;
                        s.VatLeft += vat;
                        break;
                    case "refund":
                    case "forfeit":
                        if (s.Advance) vat = e.VatSet ? e.Vat : DvtMath.Part(s.Left, s.VatLeft, e.Amount);
                        if (e.Kind == "refund") s.Refunded += e.Amount; else s.Forfeited += e.Amount;
                        s.VatLeft -= vat;
                        break;
                    default:
                        continue;
                }
                if (s.Advance) { e.Vat = vat; e.VatSet = true; }
                s.Events.Add(e);
            }
            return list;
        }

        public static DepositState Find(List<DepositState> states, string id)
        {
            if (states == null || string.IsNullOrEmpty(id)) return null;
            foreach (DepositState s in states) if (s.Id == id) return s;
            return null;
        }

        /// <summary>The open deposits of one customer, oldest first.</summary>
        public static List<DepositState> OpenOf(List<DepositState> states, string customer)
        {
            List<DepositState> list = new List<DepositState>();
            if (states != null) foreach (DepositState s in states) if (s.Open && s.Customer == customer) list.Add(s);
            return list;
        }

        /// <summary>What the shop holds of its customers' deposits.</summary>
        public static long Liability(List<DepositState> states)
        {
            long t = 0;
            if (states != null) foreach (DepositState s in states) if (s.Open) t += s.Left;
            return t;
        }

        /// <summary>"" when the event may be recorded; otherwise why not, as a text key. A take is
        /// checked on its own; a refund or forfeit against its deposit in <paramref name="all"/>.</summary>
        public static string Check(InsDeposit d, List<DepositState> all)
        {
            if (d == null) return "ins_err_dep";
            if (d.Amount <= 0) return "ins_err_amount";
            if (d.Kind == "take") return Fmt.IsBlank(d.Customer) ? "ins_err_customer" : "";
            if (d.Kind != "refund" && d.Kind != "forfeit") return "ins_err_dep";
            DepositState s = Find(all, d.Dep);
            if (s == null) return "ins_err_dep";
            if (!s.Open) return "ins_err_dep_closed";
            if (d.Amount > s.Left) return "ins_err_too_much";
            return "";
        }

        /// <summary>The use and give-back events the credit ledger holds.</summary>
        public static List<InsDeposit> FromLedger(List<CreditEntry> ledger)
        {
            List<InsDeposit> list = new List<InsDeposit>();
            if (ledger == null) return list;
            int n = 0;
            foreach (CreditEntry e in ledger)
            {
                n++;
                if (e == null || e.Tender != DepTender) continue;
                string dep = InsLink.Get(e.Link, "d");
                if (dep.Length == 0) continue;
                DateTimeOffset at = new DateTimeOffset(DateTime.SpecifyKind(e.Time, DateTimeKind.Local));
                list.Add(new InsDeposit
                {
                    Id = e.Stamp != null && e.Stamp.IsSet ? "L:" + e.Stamp.Till + ":" + e.Stamp.Seq.ToString(Fmt.Inv) : "L#" + n.ToString(Fmt.Inv),
                    Kind = e.Type == "CHARGE" ? "unuse" : "use",
                    Dep = dep,
                    Customer = e.CustomerId ?? "",
                    Name = e.CustomerName ?? "",
                    Amount = Money.ToMinor(e.Amount),
                    Tender = DepTender,
                    At = Stamps.Iso(at),
                    Note = e.Note ?? "",
                    Receipt = InsLink.Get(e.Link, "s").TrimStart('#')
                });
            }
            return list;
        }

        /// <summary>The deposit uses a sale made: its payment lines with tender DEP, a deposit
        /// and the sale's token ("#1042").</summary>
        public static List<CreditEntry> UsesOf(List<CreditEntry> ledger, string token)
        {
            List<CreditEntry> list = new List<CreditEntry>();
            if (ledger == null) return list;
            foreach (CreditEntry e in ledger)
                if (e != null && e.Type == "PAYMENT" && e.Tender == DepTender && InsLink.Get(e.Link, "s") == token
                    && InsLink.Get(e.Link, "d").Length > 0)
                    list.Add(e);
            return list;
        }

        /// <summary>The line that gives a use back to its deposit: a charge of what of the use is
        /// not given back yet (the deposit holds it again, so the customer's account owes it);
        /// null when all of it is back already.</summary>
        public static CreditEntry UseReversal(List<CreditEntry> ledger, CreditEntry use, DateTime now)
        {
            if (use == null) return null;
            string s = InsLink.Get(use.Link, "s"), d = InsLink.Get(use.Link, "d");
            decimal back = 0m;
            if (ledger != null)
                foreach (CreditEntry e in ledger)
                    if (e != null && e.Type == "CHARGE" && e.Tender == DepTender && e.CustomerId == use.CustomerId
                        && InsLink.Get(e.Link, "s") == s && InsLink.Get(e.Link, "d") == d && InsLink.Get(e.Link, "x") == "back")
                        back += e.Amount;
            decimal left = use.Amount - back;
            if (left <= 0m) return null;
            return new CreditEntry
            {
                Time = now,
                Type = "CHARGE",
                CustomerId = use.CustomerId,
                CustomerName = use.CustomerName,
                Amount = left,
                ReceiptNo = use.ReceiptNo,
                Note = "deposit back " + s,
                Tender = DepTender,
                Link = InsLink.Make(InsLink.Part("s", s), InsLink.Part("d", d), InsLink.Part("x", "back"))
            };
        }
    }
}
