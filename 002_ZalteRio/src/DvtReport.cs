using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The VAT of advance payments and instalment mark-ups in the tax report and the
    /// accounting journal. An advance deposit owes its VAT on the day it is taken; using it in
    /// a sale gives that VAT back (the sale's receipt carries the whole VAT), undoing the use
    /// owes it again, a refund gives back its share, and a deposit the shop keeps has already
    /// paid. A plan's mark-up owes its VAT on the day the plan is made, and a void plan gives
    /// it back on the day it was voided.</summary>
    public static class DvtReport
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static DateTime Local(DateTimeOffset at)
        {
            return at == DateTimeOffset.MinValue ? DateTime.MinValue : Stamps.Local(at);
        }

        static DateTime Local(string iso)
        {
            DateTimeOffset at;
            return Stamps.TryParseIso(iso, out at) ? Stamps.Local(at) : DateTime.MinValue;
        }

        /// <summary>Every VAT document the deposits and plans (one line a plan, as InsDesk.Plans
        /// reads them) call for, oldest first; <paramref name="keep"/> (null for all) picks some of them.</summary>
        public static List<TaxAdvance> Entries(List<DepositState> states, List<InsPlan> plans, Func<TaxAdvance, bool> keep)
        {
            List<TaxAdvance> list = new List<TaxAdvance>();
            if (states != null)
                foreach (DepositState st in states)
                {
                    if (st == null || !st.Advance || st.Vat <= 0) continue;
                    list.Add(new TaxAdvance
                    {
                        Day = Local(st.Moment), Kind = "take", Doc = st.Doc ?? "", Ref = st.Id ?? "",
                        Customer = st.Customer ?? "", Name = st.Name ?? "", RateH = st.VatPctH,
                        Base = Math.Max(0L, st.Taken - st.Vat), Vat = st.Vat, Back = false
                    });
                    foreach (InsDeposit e in st.Events)
                    {
                        if (e == null || e.Vat <= 0) continue;
                        bool back;
                        switch (e.Kind)
                        {
                            case "use": back = true; break;
                            case "unuse": back = false; break;
                            case "refund": back = true; break;
                            default: continue;   // a kept deposit paid its VAT when it was taken
                        }
                        list.Add(new TaxAdvance
                        {
                            Day = Local(e.Moment), Kind = e.Kind, Doc = e.Doc ?? "", Ref = st.Id ?? "", Receipt = e.Receipt ?? "",
                            Customer = st.Customer ?? "", Name = st.Name ?? "", RateH = e.VatPctH > 0 ? e.VatPctH : st.VatPctH,
                            Base = Math.Max(0L, e.Amount - e.Vat), Vat = e.Vat, Back = back
                        });
                    }
                }
            if (plans != null)
                foreach (InsPlan p in plans)
                {
                    if (p == null || p.FeeVat <= 0) continue;
                    TaxAdvance made = new TaxAdvance
                    {
                        Day = Local(p.Made), Kind = "markup", Ref = p.Id, Receipt = p.Receipt ?? "",
                        Customer = p.Customer ?? "", Name = p.Name ?? "", RateH = p.FeeVatPctH,
                        Base = Math.Max(0L, p.Fee - p.FeeVat), Vat = p.FeeVat, Back = false
                    };
                    if (made.Day == DateTime.MinValue) made.Day = Local(p.At);
                    list.Add(made);
                    if (p.IsVoid)
                        list.Add(new TaxAdvance
                        {
                            Day = Local(p.At), Kind = "markup_void", Ref = p.Id, Receipt = p.Receipt ?? "",
                            Customer = p.Customer ?? "", Name = p.Name ?? "", RateH = p.FeeVatPctH,
                            Base = made.Base, Vat = p.FeeVat, Back = true
                        });
                }
            if (keep != null) list.RemoveAll(a => !keep(a));
            list.Sort((a, b) => a.Day.CompareTo(b.Day));
            return list;
        }

        /// <summary>Adds the documents to the tax report (those outside its period are left out
        /// by the report).</summary>
        public static void AddTo(TaxReport r, List<TaxAdvance> adv)
        {
            if (r == null || adv == null) return;
            foreach (TaxAdvance a in adv)
                if (a != null && a.Day > DateTime.MinValue && (a.Vat != 0 || a.Base != 0))
                    r.AddAdvance(a.Day, a.RateH, a.Base, a.Vat, a.Back);
        }

        /// <summary>The journal's side of the documents: VAT owed is credited to the rate's VAT
        /// account and VAT given back debited to it, against the customers' deposits (an
        /// advance) or what they owe (a mark-up).</summary>
        public static List<AccEvent> AccEvents(List<TaxAdvance> adv)
        {
            List<AccEvent> list = new List<AccEvent>();
            if (adv == null) return list;
            foreach (TaxAdvance a in adv)
            {
                if (a == null || a.Vat == 0) continue;
                string vat = AccBucket.Of("vat:", a.RateH.ToString(Inv));
                string other = a.Kind == "markup" || a.Kind == "markup_void" ? "receivable" : "deposits";
                AccEvent e = new AccEvent();
                e.Day = a.Day;
                e.Kind = "dvt_" + a.Kind;
                e.Ref = a.Doc.Length > 0 ? a.Doc : a.Ref;
                e.Party = a.Name;
                e.Memo = a.Receipt.Length > 0 ? "receipt " + a.Receipt : "";
                e.Amount = Math.Abs(a.Vat);
                e.Debit = a.Back ? vat : other;
                e.Credit = a.Back ? other : vat;
                list.Add(e);
            }
            return list;
        }
    }
}
