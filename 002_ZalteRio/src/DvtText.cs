using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The VAT documents of deposits and the VAT notes of a receipt. A deposit taken as an
    /// advance gets its advance VAT invoice (its "AV" number), a refund of one a credit note ("CN"
    /// number), a forfeit the note that the shop keeps it with its VAT; anything else has no VAT
    /// document (null: the plain deposit slip is printed instead). A receipt that used deposits or
    /// opened a plan carries notes: each deposit used with the VAT already invoiced on it, the VAT
    /// left to this receipt, and the plan with its mark-up and the mark-up's VAT.
    /// </summary>
    public static class DvtText
    {
        private static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        private static string F(Func<string, string> w, string key, params object[] args)
        {
            return string.Format(Fmt.Inv, w(key), args);
        }

        private static string Pct(long h) { return Money.FromPctHundredths(h).ToString("0.##", Fmt.Inv); }

        public static InsSlip Document(InsDeposit e, DepositState whole, DvtShop shop, Func<string, string> w, Func<DateTime, string> d, bool copy)
        {
            if (e == null || whole == null || !whole.Advance) return null;
            string title, doc = e.Doc;
            if (e.Kind == "take") title = "dvt_doc_advance";
            else if (e.Kind == "refund") title = "dvt_doc_credit";
            else if (e.Kind == "forfeit") title = "dvt_doc_forfeit";
            else return null;
            DateTimeOffset at = e.Moment;
            InsSlip s = new InsSlip
            {
                Title = w(title) + (Fmt.IsBlank(doc) ? "" : "  " + doc),
                Subtitle = at == DateTimeOffset.MinValue ? "" : d(at.DateTime.Date) + " " + Fmt.Time(at.DateTime)
            };
            if (shop != null)
            {
                if (!Fmt.IsBlank(shop.Name)) s.Bold(shop.Name, "");
                if (!Fmt.IsBlank(shop.Address)) s.Row(shop.Address, "");
                if (!Fmt.IsBlank(shop.TaxNo)) s.Row(shop.TaxLabel, shop.TaxNo);
            }
            s.Row(w("ins_customer"), e.Name);
            if (!Fmt.IsBlank(e.Phone)) s.Row(w("ins_phone"), e.Phone);
            if (!Fmt.IsBlank(whole.Held)) s.Row(w("ins_held_order"), whole.Held);
            if (e.Kind != "take" && !Fmt.IsBlank(whole.Doc)) s.Row(w("dvt_doc_for"), whole.Doc);
            long vat = e.Kind == "take" ? e.Vat : e.VatSet ? e.Vat : 0;
            s.Row(w("dvt_doc_base"), M(e.Amount - vat));
            s.Row(F(w, "dvt_doc_vat", Pct(whole.VatPctH)), M(vat));
            if (e.Kind != "take") s.Row(w("ins_dep_held"), M(whole.Left));
            if (e.Kind == "forfeit") s.Notes.Add(w("dvt_forfeit_help"));
            if (copy) s.Notes.Add(w("dvt_doc_copy"));
            s.TotalLabel = w("ins_total");
            s.TotalValue = M(e.Amount);
            return s;
        }

        /// <summary>The receipt's VAT notes as { label, value } rows; none when there is nothing
        /// to say.</summary>
        public static List<string[]> ReceiptRows(List<DvtUse> uses, InsPlan plan, long saleVat, Func<string, string> w)
        {
            List<string[]> rows = new List<string[]>();
            long usedVat = 0;
            if (uses != null)
                foreach (DvtUse u in uses)
                {
                    rows.Add(new[] { F(w, "dvt_rc_used", u.Doc), M(u.Amount) });
                    if (u.Vat > 0) rows.Add(new[] { "  " + w("dvt_rc_used_vat"), M(u.Vat) });
                    usedVat += u.Vat;
                }
            if (usedVat > 0) rows.Add(new[] { w("dvt_rc_vat_now"), M(Math.Max(0L, saleVat - usedVat)) });
            if (plan != null && plan.Items.Count > 0)
            {
                rows.Add(new[] { F(w, "dvt_rc_plan", plan.Items.Count, w(plan.Every == "week" ? "ins_weekly" : "ins_monthly")), M(plan.Scheduled) });
                rows.Add(new[] { w("ins_first_due"), plan.First });
                if (plan.Fee > 0) rows.Add(new[] { w("ins_markup"), M(plan.Fee) });
                if (plan.FeeVat > 0) rows.Add(new[] { "  " + F(w, "ins_slip_fee_vat", Pct(plan.FeeVatPctH)), M(plan.FeeVat) });
            }
            return rows;
        }
    }
}
