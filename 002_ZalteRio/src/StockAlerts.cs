/*
 * Stock alerts are built from the store's settings and products. The margin and slow-stock
 * arithmetic is passed to CostRiseMath and SlowStockMath, and the wording to StockAlertText.
 * StockAlertsTab shows two lists, slow stock and squeezed margins, under a bar of day presets and
 * export buttons. Clicking a preset saves the setting, then rebuilds the bar and refills both
 * lists, so the highlighted preset and the rows follow the stored value. The constructor only
 * builds the layout and the bar; the rows appear once Fill is called.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalteRio
{
    // Stock alerts on the desk: a warning when a cost edit squeezes a product's margin, the
    // list of products already below the margin floor, and slow-moving stock with its
    // day-window setting and export.
    public static class StockAlertsDesk
    {
        /// <summary>
        /// Check, Squeezed, Slow and SummaryBlock all test this gate. Export does not, but it gets
        /// its rows from Slow, so with the gate closed it writes an empty section.
        /// </summary>
        public static bool Allowed { get { return !Store.CloudMode && !Store.KitchenMode && License.Allows("stock_alerts"); } }

        /// <summary>
        /// Each of these properties goes through StockAlertKeys on every access instead of holding
        /// a value here. A value saved by SaveSlowDays is therefore seen on the next read.
        /// </summary>
        public static int RisePct { get { return StockAlertKeys.RisePct(Store.Settings); } }
        public static int FloorPct { get { return StockAlertKeys.FloorPct(Store.Settings); } }
        public static int SlowDays { get { return StockAlertKeys.SlowDays(Store.Settings); } }
        public static string SlowMail { get { return StockAlertKeys.SlowMail(Store.Settings); } }
        public static decimal Step { get { return ZalteRio.Host.Country.PriceStep; } }

        public static CostRise Check(Product p, decimal newCost)
        {
            // A null product or a negative cost gives no warning. A null from CostRiseMath also
            // means no warning is due.
            if (p == null || newCost < 0m || !Allowed) return null;
            var r = CostRiseMath.Check(p.Cost, newCost, p.Price, Store.VatPercent(), Store.VatAdded(), RisePct, FloorPct, Step);
            // The math result carries no product identity, so the id and name are stamped on here
            // for the text and the warning dialog.
            if (r != null) { r.Pid = p.Id; r.Name = p.Name; }
            return r;
        }

        public static string Text(CostRise r) { return StockAlertText.RiseLine(r, L.Locale, Fmt.MoneyCur); }

        // Shows the cost-rise warning. With a suggested price, the user may apply it; the
        // applied price is returned, otherwise 0.
        public static decimal Confirm(IWin32Window owner, Product p, CostRise r)
        {
            if (p == null || r == null) return 0;
            var head = L.T("sta_d_title") + " — " + p.Name + "\n" + Text(r);
            // With no positive suggested price there is nothing to apply, so the warning is only
            // shown and 0 is returned.
            if (r.SuggestedPrice <= 0)
            {
                BigMsg.Info(owner, head);
                return 0;
            }
            if (!BigMsg.Confirm(owner, head + "\n\n" + L.T("sta_d_apply") + ": " + Fmt.MoneyCur(r.SuggestedPrice) + "?")) return 0;
            // The user has already agreed by this point, but if Ui.Require fails the price is left
            // unchanged and 0 is returned.
            if (!Ui.Require(owner, "products")) return 0;
            var was = p.Price;
            p.Price = r.SuggestedPrice;
            // A failed save is logged only. The new price stays on the product in memory and is
            // still logged and returned.
            try { Store.SaveProducts(); } catch (Exception ex) { Store.Log(ex); }
            Store.Log("price applied from the cost-rise warning: " + p.Name + " " + Fmt.Money(was) + " -> " + Fmt.Money(p.Price) + " (cost " + Fmt.Money(r.PrevCost) + " -> " + Fmt.Money(r.NewCost) + ")");
            BigMsg.Info(owner, L.T("sta_d_applied", Fmt.MoneyCur(p.Price)));
            return p.Price;
        }

        public static List<SqueezedLine> Squeezed()
        {
            var rows = new List<SqueezedLine>();
            int floor = FloorPct;
            // A floor of zero or less turns the margin check off. The tab then shows its floor-off
            // note instead of rows.
            if (!Allowed || floor <= 0) return rows;
            decimal pct = Store.VatPercent();
            bool added = Store.VatAdded();
            var haveVariant = new HashSet<string>(StringComparer.Ordinal);
            // Every id named as a Parent is collected so that the next loop skips products that
            // have variants; only the variants themselves are judged.
            foreach (var p in Store.Products) if (p != null && !Fmt.IsBlank(p.Parent)) haveVariant.Add(p.Parent);
            foreach (var p in Store.Products)
            {
                // Without a price and a cost there is no margin to judge, so such products are
                // skipped along with inactive ones.
                if (p == null || !p.Active || p.Price <= 0 || p.Cost <= 0 || haveVariant.Contains(p.Id)) continue;
                decimal m = CostRiseMath.MarginPct(p.Price, p.Cost, pct, added);
                // Only a margin strictly below the floor is listed. With a floor of 30, a margin
                // of 29.9 is listed and a margin of 30 is not.
                if (m >= floor) continue;
                // No cost edit is involved here, so PrevCost and Cost both hold the current cost.
                rows.Add(new SqueezedLine { Pid = p.Id, Name = p.Name, PrevCost = p.Cost, Cost = p.Cost, Price = p.Price, MarginPct = m, FloorPct = floor, SuggestedPrice = CostRiseMath.KeepMargin(p.Cost, floor, pct, added, Step) });
            }
            // Rows run from the worst margin upward. Margins 12, 5 and 5 sort as the two 5s first,
            // in ordinal name order, then 12.
            rows.Sort(delegate(SqueezedLine a, SqueezedLine b) { int x = a.MarginPct.CompareTo(b.MarginPct); return x != 0 ? x : StringComparer.Ordinal.Compare(a.Name, b.Name); });
            return rows;
        }

        public static List<SlowRow> Slow()
        {
            if (!Allowed) return new List<SlowRow>();
            // The settings object is rebuilt from its own JSON text, so raising Dead below changes
            // this call's object, not the one RstDesk.Settings returned.
            var set = RstSettings.FromJsonText(RstDesk.Settings().ToJsonText());
            int days = SlowDays;
            if (set.Dead < days) set.Dead = days; // dead days never shorter than the slow days
            var input = RstDesk.Input(set);
            // The slow window and the row ages both use input.Today, so they count from the same
            // date.
            return SlowStockMath.Rows(input, days, input.Today, Store.VatPercent(), Store.VatAdded());
        }

        // The summary block: the squeezed margins, plus the slow-stock block when slow_mail is
        // daily, or weekly on the first day of the week.
        public static string SummaryBlock()
        {
            // Any failure while building the summary is logged and gives an empty string, the same
            // result as when alerts are not allowed.
            try
            {
                if (!Allowed) return "";
                var parts = new List<string>();
                string sq = StockAlertText.SqueezedBlock(Squeezed(), L.Locale, Fmt.MoneyCur, 5);
                if (sq.Length > 0) parts.Add(sq);
                string slowMail = SlowMail;
                var today = ZalteRio.Host.Clock.Today;
                // With "weekly", the slow block is added only when today equals the country's week
                // start. Any value other than "daily" or "weekly" leaves it out.
                if (slowMail == "daily" || (slowMail == "weekly" && StockAlertKeys.WeekStart(today, ZalteRio.Host.Country) == today.Date))
                {
                    string s = StockAlertText.SlowBlock(Slow(), SlowDays, L.Locale, Fmt.MoneyCur, Fmt.Date, 5);
                    if (s.Length > 0) parts.Add(s);
                }
                // The non-empty blocks are joined by newlines. If neither block has text, the
                // result is an empty string.
                return string.Join("\n", parts.ToArray());
            }
            catch (Exception ex) { Store.Log(ex); return ""; }
        }

        public static string MovesNote { get { return L.T("stm_desk_none"); } }

        public static void SaveSlowDays(int days)
        {
            // The day count is clamped to 7..365, so 400 is stored as 365 and 3 as 7.
            Store.Settings.Set("slow_days", Math.Max(7, Math.Min(365, days)));
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
        }

        public static void Export(IWin32Window owner, bool excel)
        {
            int days = SlowDays;
            // Export recomputes the slow rows at the moment of the click, independent of what the
            // list currently shows.
            var sections = new List<TaxSection> { StockAlertText.SlowSection(Slow(), days, L.Locale, Fmt.Date) };
            // The title uses the locale date format, but the file name uses invariant yyyy-MM-dd,
            // so file names are the same in every locale.
            RstDesk.SaveFile(owner, L.T("sta_slow_title") + " " + Fmt.Date(Host.Clock.Today), "slow-stock-" + Host.Clock.Today.ToString("yyyy-MM-dd", Fmt.Inv), sections, excel);
        }
    }

    /// <summary>
    /// A tab page that owns the preset bar, the slow-stock list with its summary note, and the
    /// squeezed-margin list with its note.
    /// </summary>
    public sealed class StockAlertsTab
    {
        public readonly TabPage Page;
        /// <summary>
        /// These are the preset day counts offered as buttons. A stored value outside this list,
        /// such as 7, leaves no button highlighted.
        /// </summary>
        public static readonly int[] Presets = new int[] { 30, 45, 60, 90, 180 };
        private readonly ListView _slow, _sqz;
        private readonly Label _note, _sqzNote;
        private readonly FlowLayoutPanel _bar;

        public StockAlertsTab(IWin32Window owner)
        {
            Page = new TabPage(L.T("sta_d_slow")) { BackColor = Ui.Panel };
            var t = Ui.Table(1, 5);
            Ui.Rows(t, 60f, -60f, 56f, -40f, 40f);
            t.Padding = new Padding(8);

            _bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            t.Controls.Add(_bar, 0, 0);
            _slow = Ui.BigList(13f, 34);
            _slow.Columns.Add(L.T("rst_col_product"), 260);
            _slow.Columns.Add(L.T("rst_col_stock"), 90, HorizontalAlignment.Center);
            _slow.Columns.Add(L.T("rst_col_value"), 130, HorizontalAlignment.Center);
            _slow.Columns.Add(L.T("rst_col_last_sale"), 200);
            _slow.Columns.Add(L.T("sta_col_actions"), 360);
            t.Controls.Add(_slow, 0, 1);
            _note = Ui.Lbl("", 11f, true, System.Drawing.ContentAlignment.MiddleLeft);
            _note.ForeColor = Ui.Gray; _note.AutoEllipsis = true;
            t.Controls.Add(_note, 0, 2);
            _sqz = Ui.BigList(13f, 34);
            _sqz.Columns.Add(L.T("sta_d_margins"), 260);
            _sqz.Columns.Add(L.T("cost"), 110, HorizontalAlignment.Center);
            _sqz.Columns.Add(L.T("price"), 110, HorizontalAlignment.Center);
            _sqz.Columns.Add(L.T("sta_w_margin"), 90, HorizontalAlignment.Center);
            _sqz.Columns.Add(L.T("sta_w_suggested"), 130, HorizontalAlignment.Center);
            t.Controls.Add(_sqz, 0, 3);
            _sqzNote = Ui.Lbl("", 10f, false, System.Drawing.ContentAlignment.MiddleLeft);
            _sqzNote.ForeColor = Ui.Gray; _sqzNote.AutoEllipsis = true;
            t.Controls.Add(_sqzNote, 0, 4);
            Page.Controls.Add(t);
            Bar(owner);
        }

        private void Bar(IWin32Window owner)
        {
            // The bar is rebuilt from scratch each time, including the button whose click
            // triggered the rebuild, so the highlight follows the saved value.
            _bar.Controls.Clear();
            var lbl = Ui.Lbl(L.T("sta_d_days") + ":", 13f, true, System.Drawing.ContentAlignment.MiddleLeft);
            lbl.AutoSize = true; lbl.Margin = new Padding(4, 10, 8, 0);
            _bar.Controls.Add(lbl);
            int days = StockAlertsDesk.SlowDays;
            foreach (int d in Presets)
            {
                // Each click handler keeps its own copy of the preset value.
                int v = d;
                var b = Ui.Btn(d.ToString(Fmt.Inv), 12f, days == d ? Ui.Dark : Ui.LightGray, days == d ? System.Drawing.Color.White : Ui.Text, null);
                b.Size = new System.Drawing.Size(74, 44); b.Margin = new Padding(3, 6, 3, 0);
                // The order matters: SaveSlowDays stores the value first, Bar then reads it back
                // for the highlight, and Fill lists rows for the new window.
                b.Click += delegate { StockAlertsDesk.SaveSlowDays(v); Bar(owner); Fill(); };
                _bar.Controls.Add(b);
            }
            var excel = Ui.Btn(L.T("rst_d_excel"), 11f, Ui.Blue, System.Drawing.Color.White, delegate { StockAlertsDesk.Export(owner, true); });
            excel.AutoSize = true; excel.Height = 44; excel.Margin = new Padding(12, 6, 3, 0);
            _bar.Controls.Add(excel);
            var csv = Ui.Btn("CSV", 11f, Ui.Blue, System.Drawing.Color.White, delegate { StockAlertsDesk.Export(owner, false); });
            csv.AutoSize = true; csv.Height = 44; csv.Margin = new Padding(3, 6, 3, 0);
            _bar.Controls.Add(csv);
        }

        public void Fill()
        {
            int days = StockAlertsDesk.SlowDays;
            List<SlowRow> rows;
            // A failure in the slow computation is logged and treated as no rows, so the squeezed
            // list below still fills.
            try { rows = StockAlertsDesk.Slow(); } catch (Exception ex) { Store.Log(ex); rows = new List<SlowRow>(); }
            _slow.BeginUpdate();
            _slow.Items.Clear();
            foreach (var r in rows)
            {
                var item = new ListViewItem(r.Name);
                item.SubItems.Add(Fmt.Qty(r.Stock));
                item.SubItems.Add(Fmt.MoneyCur(r.Value));
                item.SubItems.Add(StockAlertText.Since(r, days, L.Locale, Fmt.Date));
                item.SubItems.Add(StockAlertText.ActionList(r.Actions, L.Locale));
                item.ForeColor = Ui.OrangeText;
                _slow.Items.Add(item);
            }
            // When there are no rows, a green placeholder row naming the window stands in, so the
            // list is never blank.
            if (rows.Count == 0) { var none = new ListViewItem(L.T("sta_w_none", days)); none.ForeColor = Ui.GreenText; _slow.Items.Add(none); }
            _slow.EndUpdate();
            // The summary gives the row count and the total stock value. The moves note is
            // appended only when there are rows.
            _note.Text = L.T("sta_d_sum", rows.Count, Fmt.MoneyCur(SlowStockMath.Total(rows))) + (rows.Count > 0 ? "\n" + StockAlertsDesk.MovesNote : "");

            var sq = StockAlertsDesk.Squeezed();
            _sqz.BeginUpdate();
            _sqz.Items.Clear();
            foreach (var s in sq)
            {
                var item = new ListViewItem(s.Name);
                item.SubItems.Add(Fmt.MoneyCur(s.Cost));
                item.SubItems.Add(Fmt.MoneyCur(s.Price));
                item.SubItems.Add(StockAlertText.Pct(s.MarginPct) + "%");
                // A dash stands in when KeepMargin gave no positive suggested price.
                item.SubItems.Add(s.SuggestedPrice > 0 ? Fmt.MoneyCur(s.SuggestedPrice) : "—");
                item.ForeColor = Ui.Red;
                _sqz.Items.Add(item);
            }
            _sqz.EndUpdate();
            // The floor-off message takes precedence over the empty message, which takes
            // precedence over the row-count heading.
            _sqzNote.Text = StockAlertsDesk.FloorPct <= 0 ? L.T("sta_w_floor_off") : sq.Count == 0 ? L.T("sta_w_margins_none") : L.T("sta_sqz_head", sq.Count);
        }
    }
}
