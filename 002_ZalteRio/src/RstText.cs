using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>The restock wording: texts in a chosen language (a supplier's documents go out in its own), the
    /// purchase order as a sheet and as a WhatsApp message, the near-expiry board, return and waste sheets,
    /// the reasons behind a suggestion, labels, and the lines that lead the daily summary.</summary>
    public static class RstText
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The text for <paramref name="key"/> in <paramref name="lang"/> ("" = the till's language), {0}.. filled in.</summary>
        public static string T(string lang, string key, params object[] args)
        {
            string text = Fmt.IsBlank(lang) ? L.T(key) : L.GetIn(key, lang);
            if (args == null || args.Length == 0) return text;
            try { return string.Format(Inv, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>A quantity as written on the documents: up to three decimals, no trailing zeros.</summary>
        public static string Num(decimal v)
        {
            return Math.Round(v, 3, MidpointRounding.AwayFromZero).ToString("0.###", Inv);
        }

        /// <summary>"3 cases".</summary>
        public static string Cases(string lang, int packs)
        {
            return T(lang, packs == 1 ? "rst_case_1" : "rst_cases", packs);
        }

        /// <summary>How much to order: weighed products with their unit and decimals, others in whole units.</summary>
        public static string QtyText(decimal qty, bool weighed, string unit)
        {
            if (weighed) return Fmt.Qty(qty, unit);
            decimal whole = Math.Ceiling(qty);
            return Fmt.IsBlank(unit) ? Num(whole) : Num(whole) + " " + unit.Trim();
        }

        /// <summary>Why a line is suggested: added by hand, never sold yet, or how many days its position lasts
        /// at the sell rate.</summary>
        public static string Why(RstLine l, string locale)
        {
            if (l == null) return "";
            if (l.Rate <= 0m) return T(locale, l.Need && l.Stock <= 0m ? "rst_why_out" : "rst_why_manual");
            decimal days = l.Position <= 0m ? 0m : l.Position / l.Rate;
            if (l.Position <= 0m) return T(locale, "rst_why_out_rate", Num(Math.Round(l.Rate, 1)));
            return T(locale, "rst_why_days", Num(Math.Floor(days)), Num(Math.Round(l.Rate, 1)));
        }

        /// <summary>"in 3 days", "today", "expired 2 days ago".</summary>
        public static string DaysLeft(XpRow r, string locale)
        {
            if (r == null) return "";
            if (r.DaysLeft < 0) return T(locale, "rst_xp_expired_ago", -r.DaysLeft);
            if (r.DaysLeft == 0) return T(locale, "rst_xp_today");
            return T(locale, r.DaysLeft == 1 ? "rst_xp_day_1" : "rst_xp_days", r.DaysLeft);
        }

        /// <summary>What the sell rate leaves at expiry: "sells out", or "about 4 kg left".</summary>
        public static string SellThrough(XpRow r, string locale)
        {
            if (r == null) return "";
            if (r.Expired) return T(locale, "rst_xp_expired");
            if (r.LeftOver <= 0m) return T(locale, "rst_xp_sells_out");
            return T(locale, "rst_xp_left", Fmt.Qty(r.LeftOver, r.Unit));
        }

        /// <summary>The name a markdown promotion carries: "Near expiry -25%".</summary>
        public static string MarkdownName(decimal pct, string locale)
        {
            return T(locale, "rst_md_name", pct.ToString("0.##", Inv));
        }

        /// <summary>What a markdown shelf label says: the name, the percent, the old price and the expiry.</summary>
        public static string LabelName(XpLabel x, string locale, Func<decimal, string> money, Func<DateTime, string> date)
        {
            if (x == null) return "";
            money = money ?? Fmt.Money;
            string s = x.Name;
            if (x.Pct > 0m) s += " -" + x.Pct.ToString("0.##", Inv) + "% " + T(locale, "rst_lbl_was", money(x.Old));
            if (x.Expiry > DateTime.MinValue) s += " " + T(locale, "rst_lbl_exp", date != null ? date(x.Expiry) : Fmt.Date(x.Expiry));
            return s;
        }

        /// <summary>The purchase order as a sheet: product, barcode, quantity, cases, unit cost, line total.</summary>
        public static TaxSection OrderSection(PurchaseOrder po, string lang)
        {
            TaxSection s = new TaxSection();
            s.Key = "order";
            s.Title = T(lang, "rst_doc_title") + (po.No > 0 ? " " + po.Number : "") + " · " + po.SupplierName
                    + " · " + Fmt.Date(po.Time > DateTime.MinValue ? po.Time : Host.Clock.Today);
            s.Columns = new string[] { T(lang, "rst_col_product"), T(lang, "rst_col_barcode"), T(lang, "rst_col_qty"),
                                       T(lang, "rst_col_cases"), T(lang, "rst_col_cost"), T(lang, "rst_doc_total_col") };
            foreach (PoLine l in po.Lines)
            {
                if (l.Qty <= 0m) continue;
                s.Rows.Add(new object[] { l.ProductName, l.Barcode ?? "", l.Qty, l.Packs > 0 ? (object)l.Packs : "", l.UnitCost, Money.Round(l.Total) });
            }
            s.TotalRow = new object[] { T(lang, "rst_doc_total_col"), "", "", "", "", Money.Round(po.Total) };
            return s;
        }

        /// <summary>The purchase order as a chat message: greeting, one line per product, the shop's name.</summary>
        public static string OrderText(PurchaseOrder po, string shop, string lang)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(T(lang, "rst_wa_hello", po.SupplierName)).Append('\n');
            sb.Append(T(lang, "rst_doc_title")).Append(po.No > 0 ? " " + po.Number : "").Append('\n');
            foreach (PoLine l in po.Lines)
            {
                if (l.Qty <= 0m) continue;
                sb.Append("- ").Append(l.ProductName).Append(": ").Append(Num(l.Qty));
                if (l.Packs > 0) sb.Append(" (").Append(Cases(lang, l.Packs)).Append(')');
                sb.Append('\n');
            }
            sb.Append(T(lang, "rst_wa_thanks", shop ?? ""));
            return sb.ToString();
        }

        /// <summary>A wa.me link to the number (a local number gets the country's code) with the text; "" when the
        /// number is too short.</summary>
        public static string WhatsAppLink(string phone, string text, CountryProfile country)
        {
            return JobText.WhatsAppLink(phone, text, country);
        }

        /// <summary>The near-expiry board as a sheet.</summary>
        public static TaxSection BoardSection(IEnumerable<XpRow> rows, string locale, Func<decimal, string> money)
        {
            TaxSection s = new TaxSection();
            s.Key = "expiry";
            s.Title = T(locale, "rst_title_expiry") + " · " + Fmt.Date(Host.Clock.Today);
            s.Columns = new string[] { T(locale, "rst_col_product"), T(locale, "rst_col_batch"), T(locale, "rst_col_supplier"),
                T(locale, "rst_col_expiry"), T(locale, "rst_col_daysleft"), T(locale, "rst_col_qty"), T(locale, "rst_col_value"),
                T(locale, "rst_col_leftover"), T(locale, "rst_col_markdown") };
            decimal value = 0m, left = 0m;
            if (rows != null)
                foreach (XpRow r in rows)
                {
                    decimal pct = r.OnPct > 0m ? r.OnPct : r.DuePct;
                    s.Rows.Add(new object[] { r.Name, r.Ref, r.SupplierName, Fmt.Date(r.Expiry), DaysLeft(r, locale),
                        Fmt.Qty(r.Qty, r.Unit), r.Value, r.LeftValue, pct > 0m ? pct.ToString("0.##", Inv) + "%" : "" });
                    value += r.Value;
                    left += r.LeftValue;
                }
            s.TotalRow = new object[] { T(locale, "rst_doc_total_col"), "", "", "", "", "", value, left, "" };
            return s;
        }

        /// <summary>The return sheet for one supplier: its batches, with how the return is settled.</summary>
        public static TaxSection ReturnSection(string supplier, RstSupplier cfg, IEnumerable<XpRow> rows, string lang)
        {
            TaxSection s = new TaxSection();
            s.Key = "return";
            bool replace = cfg != null && cfg.RMode == "replace";
            s.Title = T(lang, "rst_ret_title", supplier ?? "") + " · " + Fmt.Date(Host.Clock.Today) + " · "
                    + T(lang, replace ? "rst_ret_replace" : "rst_ret_credit");
            s.Columns = new string[] { T(lang, "rst_col_product"), T(lang, "rst_col_batch"), T(lang, "rst_col_expiry"),
                                       T(lang, "rst_col_qty"), T(lang, "rst_col_value") };
            decimal value = 0m;
            if (rows != null)
                foreach (XpRow r in rows)
                {
                    s.Rows.Add(new object[] { r.Name, r.Ref, Fmt.Date(r.Expiry), Fmt.Qty(r.Qty, r.Unit), r.Value });
                    value += r.Value;
                }
            s.TotalRow = new object[] { T(lang, "rst_doc_total_col"), "", "", "", value };
            return s;
        }

        /// <summary>The waste report as two sheets: per month, then every line.</summary>
        public static List<TaxSection> WasteSections(XpWaste w, string locale, Func<decimal, string> money)
        {
            List<TaxSection> list = new List<TaxSection>();
            TaxSection m = new TaxSection();
            m.Key = "waste_months";
            m.Title = T(locale, "rst_d_waste");
            m.Columns = new string[] { T(locale, "rst_col_month"), T(locale, "rst_col_written"), T(locale, "rst_col_returned") };
            foreach (XpWasteSum b in w.ByMonth) m.Rows.Add(new object[] { b.Key, b.WrittenOff, b.Returned });
            m.TotalRow = new object[] { T(locale, "rst_doc_total_col"), w.WrittenOff, w.Returned };
            list.Add(m);
            TaxSection d = new TaxSection();
            d.Key = "waste_lines";
            d.Title = T(locale, "rst_d_waste") + " · " + T(locale, "rst_col_lines");
            d.Columns = new string[] { T(locale, "rst_col_date"), T(locale, "rst_col_product"), T(locale, "rst_col_qty"),
                                       T(locale, "rst_col_value"), T(locale, "rst_col_how"), T(locale, "rst_col_supplier") };
            foreach (XpWasteLine l in w.Lines)
                d.Rows.Add(new object[] { Fmt.Date(l.Day), l.Name, Num(l.Qty), l.Value,
                    T(locale, l.Returned ? "rst_col_returned" : "rst_col_written"), l.SupplierName });
            list.Add(d);
            return list;
        }

        /// <summary>The lines that lead the daily summary: what to reorder, and the batches expiring soon or expired.
        /// "" when there is nothing to say.</summary>
        public static string DailyLines(RstPlan plan, IEnumerable<XpRow> board, RstSettings s, string locale, Func<decimal, string> money)
        {
            money = money ?? Fmt.Money;
            List<string> lines = new List<string>();
            if (plan != null)
            {
                int n = 0, sups = 0;
                decimal value = 0m;
                foreach (RstGroup g in plan.Groups)
                {
                    bool any = false;
                    foreach (RstLine l in g.Lines)
                        if (l.Need && l.Qty > 0m) { n++; any = true; value += l.Qty * l.Cost; }
                    if (any) sups++;
                }
                if (n > 0) lines.Add(T(locale, "rst_sum_reorder", n, sups, money(Money.Round(value))));
                if (plan.Dead.Count > 0) lines.Add(T(locale, "rst_sum_dead", plan.Dead.Count, money(plan.DeadValue)));
            }
            if (board != null)
            {
                int alert = s != null ? s.Alert : 3;
                int soon = 0, gone = 0;
                decimal soonValue = 0m, goneValue = 0m;
                foreach (XpRow r in board)
                {
                    if (r.Expired) { gone++; goneValue += r.Value; }
                    else if (r.DaysLeft <= alert) { soon++; soonValue += r.Value; }
                }
                if (soon > 0) lines.Add(T(locale, "rst_sum_soon", soon, alert, money(soonValue)));
                if (gone > 0) lines.Add(T(locale, "rst_sum_expired", gone, money(goneValue)));
            }
            return string.Join("\n", lines.ToArray());
        }
    }
}
