using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What may still be done to a sale, judged by the records filed after it (its
    /// void, its returns): a sale is voided once, a voided sale takes no return, a sale with
    /// returns is not voided, and no more of an item comes back than was sold.</summary>
    public static class SaleChecks
    {
        static IEnumerable<Sale> Later(Sale original, IEnumerable<Sale> since)
        {
            if (since == null) yield break;
            foreach (Sale s in since)
                if (s != null && !ReferenceEquals(s, original)) yield return s;
        }

        static bool Voided(Sale original, IEnumerable<Sale> since)
        {
            foreach (Sale s in Later(original, since))
                if (s.Kind == "VOID" && s.ReceiptNo == original.ReceiptNo) return true;
            return false;
        }

        static bool IsReturnOf(Sale s, Sale original)
        {
            return s.Kind == "RETURN" && s.RefNo == original.ReceiptNo && original.ReceiptNo > 0;
        }

        /// <summary>Product id to the quantity already returned against the sale (positive).</summary>
        public static Dictionary<string, decimal> ReturnedSoFar(Sale original, IEnumerable<Sale> since)
        {
            Dictionary<string, decimal> d = new Dictionary<string, decimal>(StringComparer.Ordinal);
            if (original == null) return d;
            foreach (Sale s in Later(original, since))
            {
                if (!IsReturnOf(s, original)) continue;
                foreach (SaleLine l in s.Lines)
                {
                    decimal q; d.TryGetValue(l.ProductId ?? "", out q);
                    d[l.ProductId ?? ""] = q + Math.Abs(l.Qty);
                }
            }
            return d;
        }

        /// <summary>The service charge and added VAT earlier returns already gave back
        /// (positive).</summary>
        public static decimal? RefundedSoFar(Sale original, IEnumerable<Sale> since)
        {
            if (original == null) return null;
            decimal back = 0m;
            foreach (Sale s in Later(original, since))
            {
                if (!IsReturnOf(s, original)) continue;
                back += -(s.Service + (s.VatAdded ? s.Vat : 0m));
            }
            return back;
        }

        /// <summary>"" when the sale can be voided; else "not_sale", "already_void" or
        /// "has_returns".</summary>
        public static string CanVoid(Sale original, IEnumerable<Sale> since)
        {
            if (original == null || original.Kind != "SALE" || original.ReceiptNo <= 0) return "not_sale";
            if (Voided(original, since)) return "already_void";
            foreach (Sale s in Later(original, since))
                if (IsReturnOf(s, original)) return "has_returns";
            return "";
        }

        /// <summary>"" when the lines can be returned; else "not_sale", "already_void",
        /// "no_lines", "bad_qty", or "return_exceeds" with the product in
        /// <paramref name="bad"/> and what is left of it in <paramref name="left"/>.</summary>
        public static string CanReturn(Sale original, IEnumerable<Sale> since, List<ReturnLine> lines, out string bad, out decimal left)
        {
            bad = "";
            left = 0m;
            if (original == null || original.Kind != "SALE") return "not_sale";
            if (Voided(original, since)) return "already_void";
            if (lines == null || lines.Count == 0) return "no_lines";
            Dictionary<string, decimal> want = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (ReturnLine l in lines)
            {
                if (l == null || l.Qty <= 0m) return "bad_qty";
                decimal q; want.TryGetValue(l.ProductId ?? "", out q);
                want[l.ProductId ?? ""] = q + l.Qty;
            }
            Dictionary<string, decimal> sold = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (SaleLine l in original.Lines)
            {
                if (l.Qty <= 0m) continue;
                decimal q; sold.TryGetValue(l.ProductId ?? "", out q);
                sold[l.ProductId ?? ""] = q + l.Qty;
            }
            Dictionary<string, decimal> before = ReturnedSoFar(original, since);
            foreach (KeyValuePair<string, decimal> kv in want)
            {
                decimal s, b;
                sold.TryGetValue(kv.Key, out s);
                before.TryGetValue(kv.Key, out b);
                if (kv.Value > s - b)
                {
                    bad = kv.Key;
                    left = s - b;
                    return "return_exceeds";
                }
            }
            return "";
        }
    }
}
