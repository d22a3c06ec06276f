using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>The stock alerts in words, in a given language (the screens pass the till's,
    /// the day's summary its own): the cost-rise warning, the squeezed and slow blocks of the
    /// summary, the slow-stock export table and the list cells.</summary>
    public static class StockAlertText
    {
        static string F(Func<string, string> t, string key, params object[] args) { return RemText.F(t, key, args); }

        /// <summary>A percent as shown: at most one decimal.</summary>
        public static string Pct(decimal v)
        {
            return Math.Round(v, 1, MidpointRounding.AwayFromZero).ToString("0.#", Fmt.Inv);
        }

        /// <summary>The warning for a cost change: the costs and the rise, the margin now and
        /// before, and the floor when it is broken.</summary>
        public static string RiseLine(CostRise r, string locale, Func<decimal, string> money)
        {
            if (r == null) return "";
            Func<string, string> t = L.For(locale);
            StringBuilder sb = new StringBuilder();
            if (r.PrevCost > 0m) sb.Append(F(t, "sta_rise_cost", money(r.PrevCost), money(r.NewCost), Pct(r.RisePct)));
            else sb.Append(F(t, "sta_rise_cost_new", money(r.NewCost)));
            sb.Append(" · ");
            if (r.PrevCost > 0m && r.OldMarginPct != r.MarginPct) sb.Append(F(t, "sta_rise_margin", Pct(r.MarginPct), Pct(r.OldMarginPct)));
            else sb.Append(F(t, "sta_rise_margin_now", Pct(r.MarginPct)));
            if (r.BelowFloor) sb.Append(" · ").Append(F(t, "sta_rise_floor", r.FloorPct));
            return sb.ToString();
        }

        /// <summary>The summary's squeezed-margin block: a heading and the first max lines;
        /// "" when there are none.</summary>
        public static string SqueezedBlock(List<SqueezedLine> rows, string locale, Func<decimal, string> money, int max)
        {
            if (rows == null || rows.Count == 0) return "";
            Func<string, string> t = L.For(locale);
            StringBuilder sb = new StringBuilder();
            sb.Append(F(t, "sta_sqz_head", rows.Count));
            int n = 0;
            foreach (SqueezedLine s in rows)
            {
                if (n >= Math.Max(1, max)) break;
                sb.Append('\n').Append("• ").Append(s.SuggestedPrice > 0m
                    ? F(t, "sta_sqz_line", s.Name, Pct(s.MarginPct), money(s.Price), money(s.SuggestedPrice))
                    : F(t, "sta_sqz_line_plain", s.Name, Pct(s.MarginPct), money(s.Price)));
                n++;
            }
            if (rows.Count > n) sb.Append('\n').Append(F(t, "sta_more", rows.Count - n));
            return sb.ToString();
        }

        /// <summary>The summary's slow-stock block: a heading with the value tied up and the
        /// first max products; "" when nothing is slow.</summary>
        public static string SlowBlock(List<SlowRow> rows, int days, string locale, Func<decimal, string> money, Func<DateTime, string> date, int max)
        {
            if (rows == null || rows.Count == 0) return "";
            Func<string, string> t = L.For(locale);
            StringBuilder sb = new StringBuilder();
            sb.Append(F(t, "sta_slow_head", rows.Count, days, money(SlowStockMath.Total(rows))));
            int n = 0;
            foreach (SlowRow r in rows)
            {
                if (n >= Math.Max(1, max)) break;
                sb.Append('\n').Append("• ").Append(F(t, "sta_slow_line", r.Name, Fmt.Qty(r.Stock), money(r.Value), Since(r, days, locale, date)));
                n++;
            }
            if (rows.Count > n) sb.Append('\n').Append(F(t, "sta_more", rows.Count - n));
            return sb.ToString();
        }

        /// <summary>The slow-stock table for the Excel / CSV export.</summary>
        public static TaxSection SlowSection(List<SlowRow> rows, int days, string locale, Func<DateTime, string> date)
        {
            Func<string, string> t = L.For(locale);
            TaxSection s = new TaxSection
            {
                Key = "slow",
                Title = t("sta_slow_title") + " · " + F(t, "sta_slow_window", days),
                Columns = new[] { t("rst_col_product"), t("rst_col_stock"), t("rst_col_value"), t("rst_col_last_sale"), t("sta_col_actions") }
            };
            decimal total = 0m, qty = 0m;
            if (rows != null)
                foreach (SlowRow r in rows)
                {
                    s.Rows.Add(new object[] { r.Name, r.Stock, r.Value, Since(r, days, locale, date), ActionList(r.Actions, locale) });
                    total += r.Value;
                    qty += r.Stock;
                }
            s.TotalRow = new object[] { t("total"), qty, total, "", "" };
            return s;
        }

        /// <summary>When the product last sold, and how long ago; or that it has not sold in
        /// the whole history read.</summary>
        public static string Since(SlowRow r, int days, string locale, Func<DateTime, string> date)
        {
            Func<string, string> t = L.For(locale);
            if (r == null || r.LastSale == DateTime.MinValue) return F(t, "sta_never_sold", days);
            int ago = (int)(Host.Clock.Today - r.LastSale.Date).TotalDays;
            return F(t, "sta_last_sold", date != null ? date(r.LastSale) : Fmt.Date(r.LastSale), ago);
        }

        /// <summary>The suggested actions in words, in order.</summary>
        public static string ActionList(IEnumerable<string> actions, string locale)
        {
            if (actions == null) return "";
            Func<string, string> t = L.For(locale);
            List<string> parts = new List<string>();
            foreach (string a in actions) if (!Fmt.IsBlank(a)) parts.Add(t("sta_act_" + a));
            return string.Join(t("list_comma"), parts.ToArray());
        }
    }
}
