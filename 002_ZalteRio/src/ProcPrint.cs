/*
 * Builds printable procurement documents: a purchase request, an invoice match and a supplier
 * ageing summary. Each public method fills a new Receipt.DocModel with a title, subtitle, column
 * headers, rows and a total. Labels come from L.T, while amounts, quantities and dates are
 * formatted through ProcDesk and Fmt. Rows beyond the request's item lines go through the private
 * Row helper. The methods share no state and can be called in any order.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Procurement documents as Receipt.DocModel.
    /// </summary>
    public static class ProcPrint
    {
        // ------------------------------------------------------------ requests
        public static Receipt.DocModel RequestDoc(DeskReq r)
        {
            Receipt.DocModel d = new Receipt.DocModel();
            d.Title = L.T("pcd_doc_request", r.Number);
            d.Subtitle = ProcRequestForm.StateLine(r) + "  \u00b7  "
                + L.T("pcd_asked_by", r.ByName, ProcDesk.When(r.At))
                + (r.NeededBy.Length > 0 ? "  \u00b7  " + L.T("pcd_needed_by") + " " + Fmt.Ltr(r.NeededBy) : "");
            d.HeaderLeft = L.T("name");
            d.HeaderRight = L.T("rv_qty") + " \u00d7 " + L.T("pcd_est_cost");
            foreach (ReqLine l in r.Lines)
            {
                Receipt.DocRow row = new Receipt.DocRow();
                // A line with no Pid gets a localized mark after its name, so free-text lines
                // stand apart from catalog items.
                row.Left = l.Name + (string.IsNullOrEmpty(l.Pid) ? "  " + L.T("pcd_text_line_mark") : "");
                // Price and line total appear only when Cost is above zero; with Cost 0 the right
                // column shows just the quantity, otherwise "qty × cost = total".
                row.Right = ProcDesk.Qty(l.Qty) + (l.Cost > 0
                    ? " \u00d7 " + ProcDesk.Amount(l.Cost) + " = " + ProcDesk.Amount(l.Total) : "");
                d.Rows.Add(row);
            }
            if (r.SupplierName.Length > 0) Row(d, L.T("pcd_supplier_suggested") + ": " + r.SupplierName, "", false);
            if (r.Note.Length > 0) Row(d, L.T("note") + ": " + r.Note, "", false);
            // The steps row is always added, with a separate text for zero steps.
            Row(d, r.Steps == 0 ? L.T("pcd_steps_0") : L.T("pcd_steps_n", r.Steps), "", false);
            // Only budgets flagged Over print a row; Hard picks the hard or soft wording, and the
            // last argument is Committed plus Adding, the spend once this request is counted.
            foreach (BudgetCheck b in r.Budgets)
                if (b.Over) Row(d, L.T(b.Hard ? "pcd_budget_hard" : "pcd_budget_soft",
                    ProcDesk.CatName(b.Cat), ProcDesk.AmountCur(b.Budget), ProcDesk.AmountCur(b.Committed + b.Adding)), "", false);
            // The bold history heading is added only when there are events to list under it.
            if (r.History.Count > 0) Row(d, L.T("pcd_history"), "", true);
            foreach (ProcEvent h in r.History)
                Row(d, ProcDesk.When(h.At) + "  " + h.Name + "  " + ProcDesk.EventText(h.What)
                    + (h.Note.Length > 0 ? ": " + h.Note : ""), "", false);
            d.TotalLabel = L.T("total");
            d.TotalValue = ProcDesk.AmountCur(r.Total);
            d.Signature = true;
            return d;
        }

        // ------------------------------------------------------------- matches
        public static Receipt.DocModel MatchDoc(DeskInv i)
        {
            Receipt.DocModel d = new Receipt.DocModel();
            d.Title = L.T("pcd_doc_match", i.Ref);
            d.Subtitle = i.SupplierName + "  \u00b7  " + i.Number + "  \u00b7  " + Fmt.Ltr(i.Date)
                + "  \u00b7  " + i.PoNumber + "  \u00b7  " + ProcDesk.InvStateText(i.State);
            d.HeaderLeft = L.T("name");
            d.HeaderRight = L.T("pcd_doc_cols");
            foreach (MatchLine l in i.Match)
            {
                // The right column reads ordered / received / invoiced; a line not on the PO shows
                // dashes for the first two, e.g. "- / - / 2".
                Row(d, l.Name, (l.OnPo ? ProcDesk.Qty(l.Ordered) + " / " + ProcDesk.Qty(l.Received) + " / " : "- / - / ") + ProcDesk.Qty(l.Invoiced), false);
                // A second indented row compares PO price with invoice price, and any issues are
                // joined with commas, turned into locale text by ProcText.Kinds and prefixed with
                // "! ".
                Row(d, "   " + L.T("pcd_po_price") + " " + (l.OnPo ? ProcDesk.Amount(l.PoCost) : "-")
                    + "  \u00b7  " + L.T("pcd_inv_price") + " " + ProcDesk.Amount(l.Price),
                    l.Issues.Count > 0 ? "! " + ProcText.Kinds(string.Join(",", l.Issues.ToArray()), L.Locale) : "", false);
            }
            Row(d, L.T("pcd_net"), ProcDesk.Amount(i.Net), false);
            Row(d, "VAT", ProcDesk.Amount(i.Vat), false);
            Row(d, L.T("pcd_received_value"), ProcDesk.Amount(i.ReceivedValue), false);
            Row(d, L.T("pcd_difference"), ProcDesk.Amount(i.Difference), false);
            if (i.TotalDiffers)
                Row(d, L.T("pcd_typed_total_differs", ProcDesk.AmountCur(i.TypedTotal), ProcDesk.AmountCur(i.Gross)), "", false);
            // A bold summary row says matched when no exception kinds exist, otherwise lists them.
            Row(d, i.Kinds.Count == 0 ? L.T("pcd_preview_matched")
                : L.T("pcd_preview_exceptions", ProcText.Kinds(string.Join(",", i.Kinds.ToArray()), L.Locale)), "", true);
            if (i.Due.Length > 0) Row(d, L.T("pcd_due", i.Due), "", false);
            if (i.History.Count > 0) Row(d, L.T("pcd_history"), "", true);
            foreach (ProcEvent e in i.History)
                Row(d, ProcDesk.When(e.At) + "  " + e.Name + "  " + ProcDesk.EventText(e.What)
                    + (e.What == "recorded" || e.What == "rematched" ? "" : e.Note.Length > 0 ? ": " + e.Note : ""), "", false);
            d.TotalLabel = L.T("pcd_gross");
            d.TotalValue = ProcDesk.AmountCur(i.Gross);
            d.Signature = true;
            return d;
        }

        // ------------------------------------------------------------- ageing
        public static Receipt.DocModel AgeingDoc(List<SupplierAgeing> rows)
        {
            Receipt.DocModel d = new Receipt.DocModel();
            d.Title = L.T("pcd_ageing");
            d.Subtitle = Fmt.DateShown(Host.Clock.Today);
            d.HeaderLeft = L.T("supplier");
            d.HeaderRight = L.T("owed_to_supplier");
            // The grand total adds each supplier's Ageing.Total, not the printed bucket amounts.
            long total = 0;
            foreach (SupplierAgeing s in rows)
            {
                Row(d, s.Name, ProcDesk.Amount(s.Ageing.Total), true);
                // Buckets whose total is not above zero are skipped, and each label key is built
                // from the bucket's name.
                for (int b = 0; b < Ageing.Buckets.Length; b++)
                    if (s.Ageing.Totals[b] > 0)
                        Row(d, "   " + L.T("pcd_age_" + Ageing.Buckets[b]), ProcDesk.Amount(s.Ageing.Totals[b]), false);
                total += s.Ageing.Total;
            }
            // With no suppliers a single placeholder row is printed and the total stays 0.
            if (rows.Count == 0) Row(d, L.T("pcd_ageing_none"), "", false);
            d.TotalLabel = L.T("total");
            d.TotalValue = ProcDesk.AmountCur(total);
            return d;
        }

        /// <summary>
        /// Appends one row with the given left and right text and bold flag, in call order.
        /// </summary>
        private static void Row(Receipt.DocModel d, string left, string right, bool bold)
        {
            d.Rows.Add(new Receipt.DocRow { Left = left, Right = right, Bold = bold });
        }
    }
}
