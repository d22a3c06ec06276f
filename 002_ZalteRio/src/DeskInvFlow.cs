using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The three-way match of a supplier's invoice: what was ordered (the purchase order), what
    /// came in (receiving.tsv lines for the order, less what other invoices already billed) and
    /// what the supplier bills. An invoice that agrees within the tolerances is "matched" and can
    /// be posted; otherwise it waits in the exception queue, where an approver accepts the
    /// difference, a credit is asked of the supplier, goods are sent back, or it is matched
    /// again once more came in. Posting puts on the supplier's account what the invoice adds to
    /// the value already booked when the goods were received (a negative amount is a credit).
    ///
    /// Issue kinds (see <see cref="ProcText.Kinds"/>): "price" (billed above the order's price
    /// by more than the price tolerance), "qty" (billed more than came in, past the quantity
    /// tolerance), "not_received" (nothing of the order has come in), "not_on_po" (a product or
    /// a charge the order does not hold), "total" (the typed total is not what the lines add up
    /// to). The methods that change an invoice return "" when done, else the reason (the end of a
    /// "pcd_err_" key) and leave it as it was. Quantities in thousandths, money in minor units.
    /// </summary>
    public static class DeskInvFlow
    {
        /// <summary>The invoices of the file, the latest line per Id, newest number first.</summary>
        public static List<DeskInv> Latest(string[] lines)
        {
            var byId = new Dictionary<string, DeskInv>(StringComparer.Ordinal);
            if (lines != null)
                foreach (string ln in lines)
                {
                    DeskInv i = DeskInv.FromJson(ln);
                    if (i != null) byId[i.Id] = i;
                }
            var list = new List<DeskInv>(byId.Values);
            list.Sort(delegate(DeskInv a, DeskInv b) { return b.No.CompareTo(a.No); });
            return list;
        }

        public static int NextNo(List<DeskInv> all)
        {
            int max = 0;
            if (all != null) foreach (DeskInv i in all) if (i.No > max) max = i.No;
            return max + 1;
        }

        /// <summary>
        /// What an order delivered and no invoice has billed yet, per product: {pieces in
        /// thousandths, their value at the received cost in minor units}. Products with nothing
        /// left are left out. Null when nothing at all was received on the order. The invoice
        /// with Id exceptId (the one being worked on) does not count as billing.
        /// </summary>
        public static Dictionary<string, long[]> Unbilled(PurchaseOrder po, List<Receiving> receivings, List<DeskInv> invoices, string exceptId)
        {
            if (po == null || receivings == null) return null;
            var got = new Dictionary<string, long[]>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (Receiving r in receivings)
            {
                if (r == null || r.PoId != po.Id || r.Qty <= 0) continue;
                long[] g;
                if (!got.TryGetValue(r.ProductId, out g)) { g = new long[2]; got[r.ProductId] = g; order.Add(r.ProductId); }
                g[0] += Money.ToThousandths(r.Qty);
                g[1] += Money.ToMinor(r.Qty * r.UnitCost);
            }
            if (got.Count == 0) return null;
            var billed = new Dictionary<string, long>(StringComparer.Ordinal);
            if (invoices != null)
                foreach (DeskInv i in invoices)
                {
                    if (i == null || i.PoId != po.Id || (exceptId != null && exceptId.Length > 0 && i.Id == exceptId)) continue;
                    foreach (KeyValuePair<string, long> kv in i.Billed)
                    {
                        long b;
                        billed.TryGetValue(kv.Key, out b);
                        billed[kv.Key] = b + kv.Value;
                    }
                }
            var left = new Dictionary<string, long[]>(StringComparer.Ordinal);
            foreach (string pid in order)
            {
                long[] g = got[pid];
                long b;
                billed.TryGetValue(pid, out b);
                long q = g[0] - b;
                if (q <= 0) continue;
                long v = q == g[0] ? g[1] : (long)Math.Round((decimal)g[1] * q / g[0], 0, MidpointRounding.AwayFromZero);
                left[pid] = new long[] { q, v };
            }
            return left;
        }

        /// <summary>
        /// Matches the invoice against its order and what is unbilled (null: nothing received):
        /// fills Match, Kinds, Billed, ReceivedValue, Difference and Due, and the order's number
        /// and supplier. Prices are compared on the basis the shop keeps its costs on: without
        /// VAT when costsWithoutVat, else with it. Changes nothing but the invoice.
        /// </summary>
        public static void Match(DeskInv inv, PurchaseOrder po, Dictionary<string, long[]> unbilled, ProcSettings s, bool costsWithoutVat)
        {
            if (s == null) s = new ProcSettings();
            inv.PoId = po.Id;
            inv.PoNumber = po.Number;
            if (inv.Supplier.Length == 0) { inv.Supplier = po.SupplierId; inv.SupplierName = po.SupplierName; }
            inv.Match.Clear();
            inv.Kinds.Clear();
            inv.Billed.Clear();

            // One row per product (a product keyed twice is added up); every charge its own row.
            var rows = new List<MatchLine>();
            var amounts = new List<long>();
            var byPid = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (InvLine l in inv.Lines)
            {
                if (l == null) continue;
                int at;
                if (!string.IsNullOrEmpty(l.Pid) && byPid.TryGetValue(l.Pid, out at))
                {
                    rows[at].Invoiced += l.Qty;
                    amounts[at] += l.Total;
                    continue;
                }
                if (!string.IsNullOrEmpty(l.Pid)) byPid[l.Pid] = rows.Count;
                rows.Add(new MatchLine { Pid = l.Pid ?? "", Name = l.Name ?? "", Invoiced = l.Qty, Price = l.Price });
                amounts.Add(l.Total);
            }

            long receivedValue = 0;
            for (int k = 0; k < rows.Count; k++)
            {
                MatchLine m = rows[k];
                // A product keyed on several lines is billed at its average price.
                if (m.Invoiced > 0 && amounts[k] != ReqLine.LineTotal(m.Invoiced, m.Price))
                    m.Price = (long)Math.Round((decimal)amounts[k] * 1000m / m.Invoiced, 0, MidpointRounding.AwayFromZero);
                PoLine pl = m.Pid.Length > 0 ? po.Line(m.Pid) : null;
                if (pl == null)
                {
                    m.OnPo = false;
                    m.Issues.Add("not_on_po");
                    continue;
                }
                m.OnPo = true;
                if (m.Name.Length == 0) m.Name = pl.ProductName;
                m.Ordered = Money.ToThousandths(pl.Qty);
                m.PoCost = Money.ToMinor(pl.UnitCost);
                long cmp = Comparable(m.Price, inv, costsWithoutVat);
                m.PricePct = m.PoCost > 0
                    ? (long)Math.Round((decimal)(cmp - m.PoCost) * 10000m / m.PoCost, 0, MidpointRounding.AwayFromZero) : 0;
                if (m.PoCost > 0 && m.PricePct > s.PriceTol) m.Issues.Add("price");
                long[] u = null;
                if (unbilled != null) unbilled.TryGetValue(m.Pid, out u);
                m.Received = u != null ? u[0] : 0;
                if (unbilled == null) m.Issues.Add("not_received");
                else
                {
                    long allowed = m.Received + (long)Math.Round((decimal)m.Received * s.QtyTol / 10000m, 0, MidpointRounding.AwayFromZero);
                    if (m.Invoiced > allowed) m.Issues.Add("qty");
                }
                long billed = Math.Min(m.Invoiced, m.Received);
                if (billed > 0 && u != null && u[0] > 0)
                {
                    inv.Billed[m.Pid] = billed;
                    receivedValue += billed == u[0] ? u[1]
                        : (long)Math.Round((decimal)u[1] * billed / u[0], 0, MidpointRounding.AwayFromZero);
                }
            }
            inv.Match.AddRange(rows);
            foreach (MatchLine m in rows)
                foreach (string kind in m.Issues)
                    if (!inv.Kinds.Contains(kind)) inv.Kinds.Add(kind);
            if (inv.TotalDiffers) inv.Kinds.Add("total");
            inv.ReceivedValue = receivedValue;
            inv.Difference = (costsWithoutVat ? inv.Net : inv.Gross) - receivedValue;
            DateTime d = Fmt.ParseDate(inv.Date);
            inv.Due = d == DateTime.MinValue ? "" : d.Date.AddDays(s.TermsFor(inv.Supplier)).ToString("yyyy-MM-dd", Fmt.Inv);
        }

        /// <summary>An invoice price on the basis the shop's costs are kept on.</summary>
        private static long Comparable(long price, DeskInv inv, bool costsWithoutVat)
        {
            if (inv.VatRate <= 0 || inv.VatMode == "none") return price;
            if (costsWithoutVat && inv.VatMode == "inclusive")
                return (long)Math.Round((decimal)price * 10000m / (10000m + inv.VatRate), 0, MidpointRounding.AwayFromZero);
            if (!costsWithoutVat && inv.VatMode == "exclusive")
                return (long)Math.Round((decimal)price * (10000m + inv.VatRate) / 10000m, 0, MidpointRounding.AwayFromZero);
            return price;
        }

        private static string Kinds(DeskInv inv) { return string.Join(",", inv.Kinds.ToArray()); }

        /// <summary>Records a new invoice (Id and No already given): checks what was keyed,
        /// refuses a supplier invoice number entered before, matches it and files it as
        /// "matched" or "exception".</summary>
        public static string Record(DeskInv inv, PurchaseOrder po, Dictionary<string, long[]> unbilled, ProcSettings s,
            bool costsWithoutVat, List<DeskInv> all, string userId, string userName, string nowIso)
        {
            if (po == null) return "po";
            if (po.Status == "CANCELLED") return "po_cancelled";
            inv.Number = (inv.Number ?? "").Trim();
            if (inv.Number.Length == 0) return "inv_number";
            if (Fmt.ParseDate(inv.Date) == DateTime.MinValue) return "inv_date";
            if (inv.VatRate < 0 || inv.VatRate > 10000) return "vat";
            if (inv.Lines.Count == 0) return "no_lines";
            foreach (InvLine l in inv.Lines)
            {
                if (l == null || l.Qty <= 0) return "qty";
                if (l.Price < 0) return "price";
            }
            string supplier = inv.Supplier.Length > 0 ? inv.Supplier : po.SupplierId;
            if (all != null)
                foreach (DeskInv x in all)
                    if (x.Id != inv.Id && x.Supplier == supplier
                        && string.Equals(x.Number, inv.Number, StringComparison.OrdinalIgnoreCase)) return "duplicate";
            Match(inv, po, unbilled, s, costsWithoutVat);
            inv.State = inv.Kinds.Count == 0 ? "matched" : "exception";
            inv.By = userId ?? "";
            inv.ByName = userName ?? "";
            inv.At = nowIso ?? "";
            inv.History.Add(ProcEvent.Of("recorded", userId, userName, Kinds(inv), nowIso));
            inv.Version++;
            return "";
        }

        /// <summary>Matches a queued invoice again against the order as it stands now; with
        /// nothing left to flag it is "matched".</summary>
        public static string Rematch(DeskInv inv, PurchaseOrder po, Dictionary<string, long[]> unbilled, ProcSettings s,
            bool costsWithoutVat, string userId, string userName, string nowIso)
        {
            if (!InvStates.InQueue(inv.State)) return "state";
            if (po == null) return "po";
            Match(inv, po, unbilled, s, costsWithoutVat);
            if (inv.Kinds.Count == 0) inv.State = "matched";
            inv.History.Add(ProcEvent.Of("rematched", userId, userName, Kinds(inv), nowIso));
            inv.Version++;
            return "";
        }

        /// <summary>An approver accepts a queued invoice as it is; it can then be posted.</summary>
        public static string Accept(DeskInv inv, bool canApprove, string userId, string userName, string note, string nowIso)
        {
            if (!InvStates.InQueue(inv.State)) return "state";
            if (!canApprove) return "rights";
            inv.State = "accepted";
            inv.History.Add(ProcEvent.Of("accepted", userId, userName, (note ?? "").Trim(), nowIso));
            inv.Version++;
            return "";
        }

        /// <summary>Notes that a credit was asked of the supplier; the invoice stays queued
        /// ("disputed") until it is accepted, matched again or goods go back.</summary>
        public static string AskCredit(DeskInv inv, bool canMatch, string userId, string userName, string note, string nowIso)
        {
            if (!InvStates.InQueue(inv.State)) return "state";
            if (!canMatch) return "rights";
            if (inv.CreditAsked) return "credit_asked";
            inv.CreditAsked = true;
            inv.State = "disputed";
            inv.History.Add(ProcEvent.Of("credit_asked", userId, userName, (note ?? "").Trim(), nowIso));
            inv.Version++;
            return "";
        }

        /// <summary>Posts a matched or accepted invoice: PostedAmount is what it adds to the
        /// value booked when its goods came in (gross less ReceivedValue).</summary>
        public static string Post(DeskInv inv, bool canMatch, string userId, string userName, string nowIso)
        {
            if (!InvStates.Postable(inv.State)) return "state";
            if (!canMatch) return "rights";
            inv.PostedAmount = inv.Gross - inv.ReceivedValue;
            inv.State = "posted";
            inv.History.Add(ProcEvent.Of("posted", userId, userName, Fmt.Money(Money.FromMinor(inv.PostedAmount)), nowIso));
            inv.Version++;
            return "";
        }

        /// <summary>Records goods sent back against a queued invoice: pieces per product (never
        /// more than it billed) and their value; the invoice is then "returned".</summary>
        public static string ReturnGoods(DeskInv inv, Dictionary<string, long> take, long amount, bool canMatch,
            string userId, string userName, string note, string nowIso)
        {
            if (!InvStates.InQueue(inv.State)) return "state";
            if (!canMatch) return "rights";
            if (take == null || take.Count == 0) return "nothing";
            if (Fmt.IsBlank(note)) return "note";
            if (amount < 0) return "nothing";
            foreach (KeyValuePair<string, long> kv in take)
            {
                long billed;
                inv.Billed.TryGetValue(kv.Key, out billed);
                if (kv.Value <= 0) return "nothing";
                if (kv.Value > billed) return "too_many";
            }
            foreach (KeyValuePair<string, long> kv in take)
            {
                long had;
                inv.Returned.TryGetValue(kv.Key, out had);
                inv.Returned[kv.Key] = had + kv.Value;
            }
            inv.ReturnedValue += amount;
            inv.State = "returned";
            inv.History.Add(ProcEvent.Of("goods_returned", userId, userName, note.Trim(), nowIso));
            inv.Version++;
            return "";
        }

        /// <summary>The reference a return's stock movement carries: "return PI-0003 supplier:&lt;id&gt;".</summary>
        public static string ReturnRef(string supplier, string invRef)
        {
            return "return " + (invRef ?? "") + (Fmt.IsBlank(supplier) ? "" : " supplier:" + supplier);
        }
    }
}
