/*
 * Shows a sales report for a chosen time range: summary tiles, breakdowns by product, day, hour,
 * category, profit and promotions, an optional tab for sales from expired lots, and a searchable
 * receipt list with void, return, reprint and invoice actions. Every period change goes through
 * LoadRange, which loads sales, filters them by exact time and cashier, and builds all aggregates
 * in one pass. It then calls the Fill methods to populate each tab. LoadRange rebuilds the _sales,
 * _receipts and _voided fields, which the receipt list, its actions and the export read. Each
 * action that changes data calls LoadRange again with the current picker values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using
 System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Several members depend on the tab order set in BuildUi: by product, by day, by hour, by
    /// category, by profit, promotions, the optional expired tab, then receipts. ExportCsv maps tab
    /// indexes to lists by that order.
    /// </summary>
    public class ReportsForm : Form
    {
        /// <summary>
        /// Start of the range, inclusive. SetPeriod sets it to midnight of the first day.
        /// </summary>
        DateTimePicker _from;
        /// <summary>
        /// End of the range, exclusive. SetPeriod sets it to midnight after the last day, so a
        /// one-day period runs from day D 00:00 to day D+1 00:00.
        /// </summary>
        DateTimePicker _to;
        ComboBox _cashier;
        /// <summary>
        /// Created only when the till is in a sync group or has synced history, so every use checks
        /// it for null. Index 1 adds synced sales to the loaded range.
        /// </summary>
        ComboBox _scope;
        /// <summary>
        /// Set while LoadRange rebuilds the cashier combo. It stops the SelectedIndexChanged
        /// handlers from starting a nested LoadRange for each item change.
        /// </summary>
        bool _loading;
        Label _tTotal, _tReceipts, _tItems, _tAvg, _tProfit;
        Label _periodLabel, _extraLabel;
        TabControl _tabs;
        ListView _lvProduct, _lvDay, _lvHour, _lvCat, _lvReceipts, _lvLines, _lvProfit, _lvPromo, _lvExpired;
        TabPage _receiptsPage;
        BarChart _chProduct, _chDay, _chHour, _chCat, _chProfit, _chPromo;
        /// <summary>
        /// Sentinel for the constructor argument. It selects the receipts page by reference,
        /// because the page's real index is 6 or 7 depending on whether the expired-lots tab
        /// exists.
        /// </summary>
        public const int TabReceipts = 5;

        // 2.9.8241.0 — بحث سريع في قائمة الفواتير (رقم الفاتورة / العميل / الكاشير).
        TextBox _receiptSearch;

        /// <summary>
        /// The actual position of the receipts page. It moves by one when Store.LotsOn adds the
        /// expired-lots tab before it.
        /// </summary>
        public int ReceiptsTabIndex { get { return _tabs.TabPages.IndexOf(_receiptsPage); } }

        /// <summary>
        /// Sales inside the exact range that pass the cashier filter, VOID rows included. LoadRange
        /// replaces the list on each call, and FillPromotions, FillExpired and the receipts export
        /// read it.
        /// </summary>
        List<Sale> _sales = new List<Sale>();
        /// <summary>
        /// Non-VOID rows from _sales, in load order, shown by FillReceipts after the search filter.
        /// </summary>
        readonly List<Sale> _receipts = new List<Sale>();
        /// <summary>
        /// Used as a set of Key values for receipts that have a VOID row in the current range. A
        /// sale is shown and treated as voided only if its key is here.
        /// </summary>
        readonly Dictionary<int, bool> _voided = new Dictionary<int, bool>();
        readonly KeyMap _km = new KeyMap();

        FlowLayoutPanel _range;
        ToolTip _extraTip;
        Font _extraSmall, _extraNormal;
        EmptyView _empty;
        Label _profitRangeNote;

        /// <summary>
        /// Expenses found for the current range. FillProfit sets it, and LoadRange reads it
        /// afterwards to decide whether the empty view is shown.
        /// </summary>
        decimal _periodExpenses;

        public ReportsForm() : this(0) { }

        /// <summary>
        /// Builds the UI and loads today before selecting a tab, so every tab already has data.
        /// Values other than TabReceipts are treated as tab indexes, and values out of range or
        /// zero leave the first tab selected.
        /// </summary>
        public ReportsForm(int tab)
        {
            Ui.Setup(this, true);
            Text = L.T("reports");
            BuildUi();
            SetPeriod(DateTime.Today, DateTime.Today);
            if (tab == TabReceipts)
            {
                _tabs.SelectedTab = _receiptsPage;
            }
            else if (tab > 0 && tab < _tabs.TabCount)
            {
                _tabs.SelectedIndex = tab;
            }
        }

        void BuildUi()
        {
            // Five rows: period buttons, range controls, tiles, the tab area that takes the
            // remaining height, and the bottom export buttons.
            TableLayoutPanel panel = Ui.Table(1, 5);
            if (Ui.Quiet) Ui.Rows(panel, 56, 92, 100, -100, 60);
            else Ui.Rows(panel, 64, 84, 96, -100, 64);
            panel.Padding = new Padding(8);

            TableLayoutPanel header = Ui.Table(8, 1);
            Ui.Cols(header, -15, -15, -15, -15, -15, -15, 0, 0);
            // Each preset calls SetPeriod with inclusive calendar days. SetPeriod turns the last
            // day into an exclusive midnight end and reloads.
            header.Controls.Add(PBtn(L.T("today"), (a, b) => SetPeriod(DateTime.Today, DateTime.Today)), 0, 0);
            header.Controls.Add(PBtn(L.T("yesterday"), (a, b) => SetPeriod(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1))), 1, 0);
            header.Controls.Add(PBtn(L.T("this_week"), (a, b) => SetPeriod(LocalDay.WeekStart(DateTime.Today), DateTime.Today)), 2, 0);
            header.Controls.Add(PBtn(L.T("this_month"), (a, b) =>
            {
                // The current month's first day and its last day, found as the day before the
                // first of next month. SetPeriod then makes the end the first of next month at
                // 00:00.
                DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                SetPeriod(first, first.AddMonths(1).AddDays(-1));
            }), 3, 0);
            header.Controls.Add(PBtn(L.T("last_month"), LastMonthClick), 4, 0);
            // Reloads with whatever the pickers hold, including times other than midnight, without
            // changing them.
            header.Controls.Add(PBtn(L.T("custom"), (a, b) => LoadRange(_from.Value, _to.Value)), 5, 0);
            Button close = Ui.Btn(L.T("close"), 13, Ui.Red, Color.White, (a, b) => Close());
            close.Dock = DockStyle.Fill;
            close.MinimumSize = new Size(140, 0);
            header.Controls.Add(close, 6, 0);
            // Makes Esc press Close through the form's cancel button. ProcessCmdKey also handles
            // Escape first, to clear a non-empty receipt search.
            CancelButton = close;
            Button help = Shortcuts.HelpBtn(this, L.T("reports"), _km);
            help.Anchor = AnchorStyles.None;
            header.Controls.Add(help, 7, 0);
            panel.Controls.Add(header, 0, 0);

            FlowLayoutPanel range = new FlowLayoutPanel();
            range.Dock = DockStyle.Fill;
            range.WrapContents = true;
            range.Padding = new Padding(4, 6, 4, 0);
            range.Controls.Add(SmallLbl(L.T("from")));
            _from = Picker();
            range.Controls.Add(_from);
            // The label before the end picker. The end picker's value is excluded from the range,
            // as LoadRange's time filter shows.
            range.Controls.Add(SmallLbl(L.T("report_end_exclusive")));
            _to = Picker();
            range.Controls.Add(_to);
            Button apply = Ui.Btn(L.T("apply"), 11, Ui.Blue, Color.White, (a, b) => LoadRange(_from.Value, _to.Value));
            apply.Size = new Size(120, 40);
            range.Controls.Add(apply);

            if (Store.LoyaltyOn && Perms.Can("reports"))
            {
                // In cloud mode the loyalty report opens on the web. Otherwise a modal LoyaltyForm
                // is shown and disposed when it closes.
                Button loy = Ui.Btn(L.T("pts_title"), 11, Ui.Dark, Color.White, delegate
                {
                    if (Store.CloudMode) CloudLink.OpenWeb(this, "reports/loyalty");
                    else using (LoyaltyForm f = new LoyaltyForm()) { f.ShowDialog(this); }
                });
                loy.AutoSize = true;
                loy.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                loy.MinimumSize = new Size(120, 40);
                loy.Padding = new Padding(8, 0, 8, 0);
                range.Controls.Add(loy);
            }

            range.Controls.Add(SmallLbl(L.T("cashier")));
            _cashier = new ComboBox();
            _cashier.DropDownStyle = ComboBoxStyle.DropDownList;
            _cashier.Font = Ui.F(12, false);
            _cashier.Width = 180;
            _cashier.Margin = new Padding(4, 6, 4, 0);
            _cashier.Items.Add(L.T("all_cashiers"));
            _cashier.SelectedIndex = 0;
            // Changing the cashier reloads the whole range, because the tiles and every tab are
            // built from the cashier-filtered _sales.
            _cashier.SelectedIndexChanged += delegate { if (!_loading) LoadRange(_from.Value, _to.Value); };
            range.Controls.Add(_cashier);

            if (SyncService.InGroup || SyncService.HasHistory)
            {
                _scope = new ComboBox();
                _scope.DropDownStyle = ComboBoxStyle.DropDownList;
                _scope.Font = Ui.F(12, false);
                _scope.Width = 210;
                _scope.Margin = new Padding(4, 6, 4, 0);
                _scope.Items.Add(L.T("ds_scope_mine"));
                _scope.Items.Add(L.T("ds_scope_all"));
                _scope.SelectedIndex = 0;
                _scope.SelectedIndexChanged += delegate { if (!_loading) LoadRange(_from.Value, _to.Value); };
                range.Controls.Add(_scope);
            }

            // In quiet mode the row breaks after the last filter control, so the period and
            // summary labels start a new line. FitExtra relies on this when it measures only the
            // period label.
            if (Ui.Quiet && range.Controls.Count > 0)
                range.SetFlowBreak(range.Controls[range.Controls.Count - 1], true);

            _periodLabel = SmallLbl("");
            _periodLabel.ForeColor = Ui.Gray;
            range.Controls.Add(_periodLabel);
            _extraLabel = SmallLbl("");
            _extraLabel.ForeColor = Ui.OrangeText;
            range.Controls.Add(_extraLabel);
            // Refits the summary label whenever the range panel is resized, since the space left
            // for it depends on the panel width.
            _range = range; range.Resize += delegate { FitExtra(); };
            panel.Controls.Add(range, 0, 1);

            TableLayoutPanel tiles = Ui.Table(5, 1);
            Ui.Cols(tiles, -20, -20, -20, -20, -20);
            // Tile returns only the value label. LoadRange writes the figures into these five
            // labels.
            _tTotal = Tile(tiles, 0, L.T("sales_total"), Ui.Green);
            _tProfit = Tile(tiles, 1, L.T("profit"), Color.FromArgb(0x00, 0x79, 0x6B));
            _tReceipts = Tile(tiles, 2, L.T("receipts"), Ui.Blue);
            _tItems = Tile(tiles, 3, L.T("items_sold"), Ui.Orange);
            _tAvg = Tile(tiles, 4, L.T("avg_receipt"), Ui.Gray);
            panel.Controls.Add(tiles, 0, 2);

            _tabs = new TabControl();
            _tabs.Dock = DockStyle.Fill;
            _tabs.Font = Ui.F(12, true);
            _tabs.ItemSize = new Size(150, 40);
            _tabs.SizeMode = TabSizeMode.Fixed;
            _tabs.RightToLeftLayout = L.IsRtl;
            _tabs.Margin = new Padding(0, 6, 0, 0);

            _lvProduct = Ui.BigList(12, 30);
            _lvProduct.Columns.Add(L.T("product"), 260);
            _lvProduct.Columns.Add(L.T("qty"), 90, HorizontalAlignment.Center);
            _lvProduct.Columns.Add(L.T("amount"), 130, HorizontalAlignment.Center);
            _lvProduct.Columns.Add(L.T("share"), 90, HorizontalAlignment.Center);
            _chProduct = new BarChart();
            _chProduct.Horizontal = true;
            _tabs.TabPages.Add(Tab(L.T("by_product"), _lvProduct, _chProduct, -50, -50));

            _lvDay = Ui.BigList(12, 30);
            _lvDay.Columns.Add(L.T("date"), 160);
            _lvDay.Columns.Add(L.T("receipts"), 110, HorizontalAlignment.Center);
            _lvDay.Columns.Add(L.T("qty"), 90, HorizontalAlignment.Center);
            _lvDay.Columns.Add(L.T("amount"), 130, HorizontalAlignment.Center);
            _chDay = new BarChart();
            _tabs.TabPages.Add(Tab(L.T("by_day"), _lvDay, _chDay, -45, -55));

            _lvHour = Ui.BigList(12, 30);
            _lvHour.Columns.Add(L.T("hour"), 120);
            _lvHour.Columns.Add(L.T("receipts"), 110, HorizontalAlignment.Center);
            _lvHour.Columns.Add(L.T("qty"), 90, HorizontalAlignment.Center);
            _lvHour.Columns.Add(L.T("amount"), 130, HorizontalAlignment.Center);
            _chHour = new BarChart();
            _chHour.BarColor = Ui.Orange;
            _tabs.TabPages.Add(Tab(L.T("by_hour"), _lvHour, _chHour, -40, -60));

            _lvCat = Ui.BigList(12, 30);
            _lvCat.Columns.Add(L.T("category"), 200);
            _lvCat.Columns.Add(L.T("qty"), 90, HorizontalAlignment.Center);
            _lvCat.Columns.Add(L.T("amount"), 130, HorizontalAlignment.Center);
            _lvCat.Columns.Add(L.T("share"), 90, HorizontalAlignment.Center);
            _chCat = new BarChart();
            _chCat.Horizontal = true;
            _chCat.BarColor = Ui.Green;
            _tabs.TabPages.Add(Tab(L.T("by_category"), _lvCat, _chCat, -50, -50));

            _lvProfit = Ui.BigList(12, 30);
            _lvProfit.Columns.Add(L.T("product"), 160);
            _lvProfit.Columns.Add(L.T("qty"), 55, HorizontalAlignment.Center);
            _lvProfit.Columns.Add(L.T("revenue_ex_vat"), 150, HorizontalAlignment.Center);
            _lvProfit.Columns.Add(L.T("cogs"), 110, HorizontalAlignment.Center);
            _lvProfit.Columns.Add(L.T("profit"), 100, HorizontalAlignment.Center);
            _lvProfit.Columns.Add(L.T("margin"), 80, HorizontalAlignment.Center);
            _chProfit = new BarChart();
            _chProfit.Horizontal = true;
            _chProfit.BarColor = Color.FromArgb(0x00, 0x79, 0x6B);
            TabPage profitTab = Tab(L.T("by_profit"), _lvProfit, _chProfit, -55, -45);
            // The note is shown only when expenses are enabled and the range does not start and
            // end at midnight, because expenses are counted only for whole days.
            _profitRangeNote = Ui.Lbl(L.T("report_expenses_daily_only"), 11, false, L.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft);
            _profitRangeNote.Dock = DockStyle.Bottom;
            _profitRangeNote.Height = 56;
            _profitRangeNote.Padding = new Padding(10);
            _profitRangeNote.Visible = false;
            profitTab.Controls.Add(_profitRangeNote);
            _tabs.TabPages.Add(profitTab);

            _lvPromo = Ui.BigList(12, 30);
            _lvPromo.Columns.Add(L.T("rep_promotions"), 260);
            _lvPromo.Columns.Add(L.T("rep_promo_receipts"), 100, HorizontalAlignment.Center);
            _lvPromo.Columns.Add(L.T("rep_promo_saving"), 130, HorizontalAlignment.Center);
            _lvPromo.Columns.Add(L.T("rep_promo_revenue"), 160, HorizontalAlignment.Center);
            _chPromo = new BarChart();
            _chPromo.Horizontal = true;
            _tabs.TabPages.Add(Tab(L.T("rep_promotions"), _lvPromo, _chPromo, -55, -45));

            // 2.9.8810 — مبيعات من دفعات انتهت صلاحيتها، في تبويب مستقل
            if (Store.LotsOn)
            {
                _lvExpired = Ui.BigList(12, 30);
                _lvExpired.Columns.Add(L.T("date"), 180);
                _lvExpired.Columns.Add(L.T("receipt_no"), 130, HorizontalAlignment.Center);
                _lvExpired.Columns.Add(L.T("product"), 240);
                _lvExpired.Columns.Add(L.T("rep_lot"), 220);
                _lvExpired.Columns.Add(L.T("qty"), 90, HorizontalAlignment.Center);
                _lvExpired.Columns.Add(L.T("cashier"), 150);
                _lvExpired.Dock = DockStyle.Fill;
                TabPage ex = new TabPage(L.T("rep_expired_tab"));
                ex.Controls.Add(_lvExpired);
                _tabs.TabPages.Add(ex);
            }

            TabPage receiptsTab = new TabPage(L.T("receipt_list"));
            TableLayoutPanel rp = Ui.Table(2, 3);
            Ui.Cols(rp, -55, -45);
            Ui.Rows(rp, 48, -100, 60);

            _receiptSearch = new TextBox();
            _receiptSearch.Font = Ui.F(14, false);
            _receiptSearch.Dock = DockStyle.Fill;
            _receiptSearch.Margin = new Padding(4, 4, 4, 6);
            MainForm.SetCue(_receiptSearch, L.T("receipt_search"));
            // Each keystroke refilters the already-loaded _receipts. No data is reloaded.
            _receiptSearch.TextChanged += delegate { FillReceipts(); };
            _receiptSearch.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Esc clears a non-empty search and suppresses the key. With an empty box the key
                // passes on, and ProcessCmdKey closes the form.
                if (e.KeyCode == Keys.Escape && _receiptSearch.Text.Length > 0)
                {
                    e.SuppressKeyPress = true;
                    _receiptSearch.Clear();
                }
            };
            rp.Controls.Add(_receiptSearch, 0, 0);
            rp.SetColumnSpan(_receiptSearch, 2);

            _lvReceipts = Ui.BigList(12, 30);
            _lvReceipts.Columns.Add(L.T("receipt_no"), 110, HorizontalAlignment.Center);
            _lvReceipts.Columns.Add(L.T("time"), 200);
            _lvReceipts.Columns.Add(L.T("qty"), 80, HorizontalAlignment.Center);
            _lvReceipts.Columns.Add(L.T("amount"), 120, HorizontalAlignment.Center);
            _lvReceipts.Columns.Add(L.T("status"), 110, HorizontalAlignment.Center);
            // Every selection change refills the line list from the selected Sale stored in the
            // item's Tag.
            _lvReceipts.SelectedIndexChanged += delegate { ShowReceiptLines(); };
            rp.Controls.Add(_lvReceipts, 0, 1);

            _lvLines = Ui.BigList(12, 30);
            _lvLines.Columns.Add(L.T("product"), 220);
            _lvLines.Columns.Add(L.T("qty"), 70, HorizontalAlignment.Center);
            _lvLines.Columns.Add(L.T("price"), 90, HorizontalAlignment.Center);
            _lvLines.Columns.Add(L.T("amount"), 100, HorizontalAlignment.Center);
            rp.Controls.Add(_lvLines, 1, 1);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            Button btnVoid = Ui.Btn(L.T("void_selected"), 11, Ui.Red, Color.White, (a, b) => VoidSelected());
            btnVoid.Size = new Size(240, 46);
            actions.Controls.Add(btnVoid);
            Button btnPrint = Ui.Btn(L.T("reprint_selected"), 11, Ui.Blue, Color.White, (a, b) => PrintSelected());
            btnPrint.Size = new Size(240, 46);
            // Bind registers Ctrl+P for the button in the shared key map and returns the same
            // button, so the key and the click run the same action.
            actions.Controls.Add(_km.Bind(Keys.Control | Keys.P, btnPrint));
            // The return and invoice buttons are added only when their features are on. Their key
            // bindings therefore exist only in that case.
            if (Store.Feature("feat_returns"))
            {
                Button btnRet = Ui.Btn(L.T("return_btn"), 11, Ui.Orange, Color.White, (a, b) => ReturnSelected());
                btnRet.Size = new Size(200, 46);
                actions.Controls.Add(_km.Bind(Keys.F8, btnRet));
            }
            if (Store.Feature("feat_invoice"))
            {
                Button btnInv = Ui.Btn(L.T(Invoice.Thermal ? "invoice_thermal" : "invoice_a4"), 11, Ui.Gray, Color.White, (a, b) => InvoiceSelected());
                btnInv.Size = new Size(200, 46);
                actions.Controls.Add(btnInv);
            }
            rp.Controls.Add(actions, 0, 2);
            rp.SetColumnSpan(actions, 2);
            receiptsTab.Controls.Add(rp);

            _tabs.TabPages.Add(receiptsTab);
            _receiptsPage = receiptsTab;

            // The empty view wraps the tab control and takes its place in the layout. LoadRange
            // toggles it after each load.
            _empty = new EmptyView(_tabs, "no-sales-yet", 180, L.T("vis_empty_sales"), L.T("vis_empty_sales_hint"));
            _empty.Host.BackColor = Ui.Panel;
            panel.Controls.Add(_empty.Host, 0, 3);

            FlowLayoutPanel bottom = new FlowLayoutPanel();
            bottom.Dock = DockStyle.Fill;

            Button btnCsv = Ui.Btn(L.T("export_formats"), 12, Ui.Gray, Color.White, (a, b) => ExportCsv());
            btnCsv.Size = new Size(200, 50);
            bottom.Controls.Add(_km.Bind(Keys.Control | Keys.E, btnCsv));

            // The lock symbol is only added to the caption when the license does not allow the
            // report. The click opens the form in both cases.
            Button btnTax = Ui.Btn(L.T("tax_btn") + (License.Allows("tax_report") ? "" : "  🔒"), 12, Ui.Quiet ? Ui.Gray : Ui.Green, Color.White, (a, b) => TaxReportForm.Open(this));
            btnTax.Size = new Size(240, 50);
            bottom.Controls.Add(_km.Bind(Keys.Control | Keys.T, btnTax));

            Button btnAcc = Ui.Btn(L.T("acc_open") + (License.Allows("acc_export") ? "" : "  🔒"), 12, Ui.Blue, Color.White, (a, b) => AccountingForm.Open(this));
            btnAcc.Size = new Size(260, 50);
            bottom.Controls.Add(_km.Bind(Keys.Control | Keys.J, btnAcc));

            if (Store.Settings.GetBool("feat_delivery", false))
            {
                Button dl = Ui.Btn(L.T("dlv_report") + (License.Allows("feat_delivery") ? "" : "  🔒"), 12, Ui.Blue, Color.White, delegate { DeliveryReportForm.Open(this); });
                dl.Size = new Size(260, 50);
                bottom.Controls.Add(dl);
            }

            panel.Controls.Add(bottom, 0, 4);

            Controls.Add(panel);

            // Binds Alt+1 to Alt+9 to the first nine tabs. idx copies h because a C# for-loop
            // variable is shared by all iterations, so a lambda capturing h would see its final
            // value.
            for (int h = 0; h < _tabs.TabCount && h < 9; h++)
            {
                int idx = h;
                _km.Silent(Keys.Alt | (Keys.D1 + h), (a, b) => _tabs.SelectedIndex = idx);
            }
            _km.Note(Keys.Control | Keys.D1, "Ctrl+1…" + _tabs.TabCount.ToString(Fmt.Inv), L.T("sc_tabs"));
            // Ctrl+F jumps to the receipts page wherever it sits and selects the search text so
            // typing replaces it.
            _km.Add(Keys.Control | Keys.F, L.T("sc_receipt_search"), delegate
            {
                _tabs.SelectedTab = _receiptsPage;
                _receiptSearch.Focus();
                _receiptSearch.SelectAll();
            });
            _km.Note(Keys.Escape, "Esc", L.T("sc_close"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));
        }

        // 2.8.8227.0 — فلتر الفواتير.
        void FillReceipts()
        {
            // The query is lowercased once. Names are lowercased per receipt before comparing,
            // while DisplayNo is searched as is.
            string q = _receiptSearch != null ? _receiptSearch.Text.Trim().ToLowerInvariant() : "";
            // A query that parses as money also matches by amount. -1 marks "not money", since the
            // absolute values compared below are never negative.
            decimal qMoney = q.Length > 0 ? Fmt.ParseMoney(q, -1m) : -1m;
            _lvReceipts.BeginUpdate();
            _lvReceipts.Items.Clear();
            // Walks the list backwards, so the receipt loaded last is shown first.
            for (int i = _receipts.Count - 1; i >= 0; --i)
            {
                Sale s = _receipts[i];
                if (q.Length > 0)
                {
                    // A receipt matches on number, customer, cashier, exact absolute total or paid
                    // amount, or a substring of its formatted total. With a query of 12.5, a
                    // return of total -12.5 matches through Math.Abs.
                    bool hit = s.DisplayNo.IndexOf(q) >= 0
                        || (!Fmt.IsBlank(s.CustomerName) && s.CustomerName.ToLowerInvariant().IndexOf(q) >= 0)
                        || (!Fmt.IsBlank(s.Cashier) && s.Cashier.ToLowerInvariant().IndexOf(q) >= 0)
                        || (qMoney >= 0 && (Math.Abs(s.Total) == qMoney || Math.Abs(s.Paid) == qMoney))
                        || Fmt.Money(s.Total).IndexOf(q) >= 0;
                    if (!hit) continue;
                }
                ListViewItem it = new ListViewItem(s.DisplayNo);
                it.SubItems.Add(Fmt.DateTime(s.Time));
                it.SubItems.Add(Fmt.Qty(s.ItemCount));
                it.SubItems.Add(Fmt.Money(s.Total));
                bool isRet = s.Kind == "RETURN";
                // The status is the synced-source prefix, if any, followed by the first case that
                // applies: return with its referenced receipt number, voided, or offline sale
                // without a receipt number.
                it.SubItems.Add(
                    (IsSynced(s) ? L.T("ds_from", SourceOf(s)) + " " : "")
                    + (isRet ? L.T("status_return") + (s.RefNo > 0 ? " #" + s.RefNo.ToString(Fmt.Inv) : "")
                      : s.ReceiptNo > 0 && _voided.ContainsKey(Key(s)) ? L.T("r_void")
                      : s.ReceiptNo <= 0 && s.Offline ? CT.T("pill_offline_selling") : ""));
                // Colour follows a fixed priority: voided red, then synced, then offline, then
                // return. A voided synced receipt is shown red.
                if (s.ReceiptNo > 0 && _voided.ContainsKey(Key(s))) it.ForeColor = Ui.Red;
                else if (IsSynced(s)) it.ForeColor = Ui.BlueText;
                else if (s.ReceiptNo <= 0 && s.Offline) it.ForeColor = Ui.AmberText;
                else if (isRet) it.ForeColor = Ui.OrangeText;
                it.Tag = s;
                _lvReceipts.Items.Add(it);
            }
            _lvReceipts.EndUpdate();
            // The old selection is gone after the refill, so the line list is cleared to avoid
            // showing lines of a receipt that is no longer selected.
            _lvLines.Items.Clear();
        }

        Button PBtn(string text, EventHandler click)
        {
            Button b = Ui.Btn(text, 12, Ui.Blue, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Sizes the summary label to the space left in the range panel. When the full text fits it
        /// keeps the normal font and autosize. Otherwise it switches to a smaller font with an
        /// ellipsis and a tooltip holding the full text.
        /// </summary>
        void FitExtra()
        {
            if (_extraLabel == null || _range == null) return;
            // Sums the widths of the other visible controls. In quiet mode only the period label
            // counts, because the filter controls sit on the row above after the flow break.
            int width = _range.Padding.Horizontal;
            foreach (Control c in _range.Controls)
            {
                if (ReferenceEquals(c, _extraLabel) || !c.Visible) continue;
                if (Ui.Quiet && !ReferenceEquals(c, _periodLabel)) continue;
                width += c.Width + c.Margin.Horizontal;
            }
            // With a 900-pixel panel and 700 pixels used, the label gets 900 - 700 - its margins -
            // 4 pixels.
            int avail = _range.ClientSize.Width - width - _extraLabel.Margin.Horizontal - 4;
            string text = _extraLabel.Text;
            // The label's starting font is kept once as the normal font, so later calls can
            // measure and restore it after the small font has been applied.
            if (_extraNormal == null) _extraNormal = _extraLabel.Font;
            bool fits = text.Length == 0 || TextRenderer.MeasureText(text, _extraNormal).Width <= avail;
            // لو انضغطت الجملة كاملة حتى الآن يرونها كاملة.
            if (_extraTip == null) _extraTip = new ToolTip();
            // An empty tooltip removes the hint when the whole text is visible.
            _extraTip.SetToolTip(_extraLabel, fits ? "" : text);

            if (fits)
            {
                if (!_extraLabel.AutoSize)
                {
                    _extraLabel.AutoSize = true;
                    _extraLabel.Font = _extraNormal;
                    _extraLabel.Margin = new Padding(8, 8, 8, 0);
                }
                return;
            }

            if (_extraSmall == null) _extraSmall = Ui.F(9.5f, false);
            _extraLabel.AutoSize = false;
            _extraLabel.AutoEllipsis = true;
            _extraLabel.Font = _extraSmall;
            _extraLabel.Margin = new Padding(8, 0, 4, 0);
            // The width is at least 60 pixels and the height at least 24, so the label stays
            // visible even when almost no space is left.
            _extraLabel.Size = new Size(Math.Max(60, avail), Math.Max(24, _range.ClientSize.Height - _range.Padding.Vertical - 2));
        }

        Label SmallLbl(string text)
        {
            Label l = Ui.Lbl(text, 12, false, ContentAlignment.MiddleLeft);
            l.AutoSize = true;
            l.Dock = DockStyle.None;
            l.Margin = new Padding(8, 8, 8, 0);
            return l;
        }

        DateTimePicker Picker()
        {
            // The format shows hours and minutes, so custom ranges can start or end inside a day.
            // FillProfit then treats such a range as partial days.
            return new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd HH:mm",
                Font = Ui.F(13, false),
                Width = 220,
                RightToLeftLayout = L.IsRtl
            };
        }

        /// <summary>
        /// Builds a coloured tile with a title and an empty value label, adds it to the given
        /// column of the tile row, and returns the value label. In quiet mode the tile uses the
        /// panel colour and text colours instead.
        /// </summary>
        Label Tile(TableLayoutPanel parent, int col, string title, Color color)
        {
            TableLayoutPanel tile = Ui.Table(1, 2);
            Ui.Rows(tile, -40, -60);
            tile.BackColor = color;
            tile.Margin = new Padding(4);
            Color fg = Ui.Fresh ? Ui.On(color) : Color.White;
            Label t = Ui.Lbl(title, 11, false, ContentAlignment.MiddleCenter);
            t.ForeColor = Ui.Quiet ? Ui.Gray : fg;
            Label v = Ui.Lbl("", 20, true, ContentAlignment.MiddleCenter);
            v.ForeColor = Ui.Quiet ? Ui.Text : fg;
            if (Ui.Quiet) tile.BackColor = Ui.Panel;
            tile.Controls.Add(t, 0, 0);
            tile.Controls.Add(v, 0, 1);
            parent.Controls.Add(tile, col, 0);
            return v;
        }

        /// <summary>
        /// Puts the list and its chart side by side on a new page, with the two column sizes passed
        /// to Ui.Cols.
        /// </summary>
        TabPage Tab(string title, ListView lv, BarChart chart, float listPct, float chartPct)
        {
            TabPage page = new TabPage(title);
            TableLayoutPanel split = Ui.Table(2, 1);
            Ui.Cols(split, listPct, chartPct);
            split.Controls.Add(lv, 0, 0);
            chart.Margin = new Padding(6, 0, 0, 0);
            split.Controls.Add(chart, 1, 0);
            page.Controls.Add(split);
            return page;
        }

        /// <summary>
        /// Takes inclusive calendar days, stores the start at midnight and the end at the next
        /// midnight, then loads that exact range. For yesterday both arguments are the same day,
        /// giving a 24-hour range.
        /// </summary>
        void SetPeriod(DateTime from, DateTime to)
        {
            _from.Value = from.Date;
            _to.Value = to.Date.AddDays(1);
            LoadRange(_from.Value, _to.Value);
        }

        /// <summary>
        /// Running totals for one group key. Amount is the line net, AmountX the amount without
        /// VAT, and Cost the cost. Receipts is used as a set of receipt keys, to count distinct
        /// receipts per day or hour.
        /// </summary>
        class Agg
        {
            public decimal Qty;
            public decimal Amount;
            public decimal AmountX;
            public decimal Cost;
            public Dictionary<int, bool> Receipts = new Dictionary<int, bool>();
        }

        /// <summary>
        /// Returns the group for a key, creating and storing an empty one on first use, so callers
        /// can add to it directly.
        /// </summary>
        static Agg Get(Dictionary<string, Agg> d, string key)
        {
            Agg a;
            if (!d.TryGetValue(key, out a)) { a = new Agg(); d[key] = a; }
            return a;
        }

        void FillPromotions()
        {
            // Usage is computed from _sales, so LoadRange must have set _sales for the current
            // range first.
            List<PromoUsage> usage = Promotions.Usage(_sales);
            _lvPromo.BeginUpdate();
            _lvPromo.Items.Clear();
            List<string> ch1 = new List<string>();
            List<decimal> val1 = new List<decimal>();
            decimal ts = 0, tr = 0;
            int tn = 0;
            foreach (PromoUsage u in usage)
            {
                ListViewItem it = new ListViewItem(u.Name);
                it.SubItems.Add(u.Receipts.ToString(Fmt.Inv));
                it.SubItems.Add(Fmt.Money(u.Saving));
                it.SubItems.Add(Fmt.Money(u.Revenue));
                _lvPromo.Items.Add(it);
                ts += u.Saving; tr += u.Revenue; tn += u.Receipts;
                // The chart takes the first 15 promotions in the order Promotions.Usage returns
                // them. The list shows all of them.
                if (ch1.Count < 15) { ch1.Add(u.Name); val1.Add(u.Saving); }
            }
            if (usage.Count > 0)
            {
                ListViewItem it = new ListViewItem(L.T("total"));
                it.SubItems.Add(tn.ToString(Fmt.Inv));
                it.SubItems.Add(Fmt.Money(ts));
                it.SubItems.Add(Fmt.Money(tr));
                it.Font = Ui.F(12, true);
                it.BackColor = Ui.Bg;
                // The total row is inserted at the top and only when there is at least one
                // promotion, so an empty period leaves the list empty.
                _lvPromo.Items.Insert(0, it);
            }
            _lvPromo.EndUpdate();
            _chPromo.SetData(ch1, val1);
        }

        // 2.9.8810 — مبيعات من دفعات انتهت صلاحيتها (Lots.ExpiredSales)
        void FillExpired()
        {
            if (_lvExpired == null) return;
            _lvExpired.BeginUpdate();
            _lvExpired.Items.Clear();
            // Expired-lot sales are read from the same _sales, so they follow the range and
            // cashier filter.
            List<ExpiredSold> rows = Lots.ExpiredSales(_sales, Store.Lots);
            decimal total = 0;
            foreach (ExpiredSold r in rows)
            {
                ListViewItem it = new ListViewItem(Fmt.DateTime(r.Time));
                it.SubItems.Add(r.Receipt + (r.Voided ? "  (" + L.T("rep_expired_voided") + ")" : ""));
                it.SubItems.Add(r.Product);
                it.SubItems.Add(r.Lot);
                it.SubItems.Add(Fmt.Qty(r.Qty));
                it.SubItems.Add(r.Cashier);
                if (r.Voided) it.ForeColor = Ui.Gray;
                else { it.ForeColor = Ui.Red; total += r.Qty; }
                _lvExpired.Items.Add(it);
            }
            if (rows.Count == 0)
            {
                ListViewItem it = new ListViewItem(L.T("rep_expired_none"));
                it.ForeColor = Ui.Gray;
                _lvExpired.Items.Add(it);
            }
            else
            {
                ListViewItem it = new ListViewItem(L.T("total"));
                it.SubItems.Add(rows.Count.ToString(Fmt.Inv));
                it.SubItems.Add("");
                it.SubItems.Add("");
                it.SubItems.Add(Fmt.Qty(total));
                it.SubItems.Add("");
                it.Font = Ui.F(12, true);
                it.BackColor = Ui.Bg;
                _lvExpired.Items.Insert(0, it);
            }
            _lvExpired.EndUpdate();
        }

        /// <summary>
        /// Fills the profit tab from the per-product groups. Profit is AmountX minus Cost, and the
        /// margin is profit over AmountX, rounded to a whole percent. Revenue 200 with cost 150
        /// gives profit 50 and margin 25%.
        /// </summary>
        void FillProfit(Dictionary<string, Agg> byProduct, decimal total, decimal serviceX, decimal totalCost)
        {
            List<KeyValuePair<string, Agg>> rows = new List<KeyValuePair<string, Agg>>(byProduct);
            // Sorts by profit, highest first, so the chart's first 15 bars are the most profitable
            // products.
            rows.Sort(delegate(KeyValuePair<string, Agg> a, KeyValuePair<string, Agg> b)
            {
                return (b.Value.AmountX - b.Value.Cost).CompareTo(a.Value.AmountX - a.Value.Cost);
            });
            _lvProfit.BeginUpdate();
            _lvProfit.Items.Clear();
            List<string> ch1 = new List<string>();
            List<decimal> val1 = new List<decimal>();
            foreach (KeyValuePair<string, Agg> kv in rows)
            {
                decimal rev = kv.Value.AmountX;
                decimal cost = kv.Value.Cost;
                decimal prof = rev - cost;
                ListViewItem it = new ListViewItem(kv.Key);
                it.SubItems.Add(Fmt.Qty(kv.Value.Qty));
                it.SubItems.Add(Fmt.Money(rev));
                it.SubItems.Add(Fmt.Money(cost));
                it.SubItems.Add(Fmt.Money(prof));
                it.SubItems.Add(rev != 0 ? ((prof / rev) * 100m).ToString("0", Fmt.Inv) + "%" : "-");
                _lvProfit.Items.Add(it);
                if (ch1.Count < 15)
                {
                    ch1.Add(kv.Key);
                    val1.Add(prof);
                }
            }
            // خدمة: إيرادها كله عائد (ما منها بضاعة)
            if (serviceX != 0)
            {
                ListViewItem it = new ListViewItem(L.T("service_ex_vat"));
                it.SubItems.Add("");
                it.SubItems.Add(Fmt.Money(serviceX));
                it.SubItems.Add(Fmt.Money(0m));
                it.SubItems.Add(Fmt.Money(serviceX));
                it.SubItems.Add("100%");
                _lvProfit.Items.Add(it);
            }
            // The total row uses the revenue passed in by LoadRange as total and the summed cost
            // of all lines, matching the profit tile.
            decimal profit = total - totalCost;
            ListViewItem tot = new ListViewItem(L.T("total"));
            tot.SubItems.Add("");
            tot.SubItems.Add(Fmt.Money(total));
            tot.SubItems.Add(Fmt.Money(totalCost));
            tot.SubItems.Add(Fmt.Money(profit));
            tot.SubItems.Add(total != 0 ? ((profit / total) * 100m).ToString("0", Fmt.Inv) + "%" : "-");
            tot.Font = Ui.F(12, true);
            tot.BackColor = Ui.Bg;
            // Insert order matters: the total goes to row 0, and the expense and net rows below go
            // to rows 1 and 2 directly under it.
            _lvProfit.Items.Insert(0, tot);
            // Reset on every fill, so a range that does not qualify for expenses leaves zero here
            // for LoadRange's empty check.
            _periodExpenses = 0m;
            if (_profitRangeNote != null) _profitRangeNote.Visible = false;
            if (Store.Feature("feat_payables"))
            {
                // Expenses are taken only for whole-day ranges. With a start at day 1 00:00 and an
                // end at day 3 00:00, end minus one tick is day 2, so expenses are read for days 1
                // and 2 inclusive.
                if (_from.Value.TimeOfDay == TimeSpan.Zero && _to.Value.TimeOfDay == TimeSpan.Zero)
                {
                    decimal expenses = 0m;
                    // A failed expense lookup is logged and counted as zero, so the report still
                    // shows.
                    try { expenses = Store.ExpensesBetween(_from.Value.Date, _to.Value.AddTicks(-1).Date); }
                    catch (Exception ex) { Store.Log(ex); }
                    _periodExpenses = expenses;

                    ListViewItem exRow = new ListViewItem(L.T("expenses"));
                    exRow.SubItems.Add(""); exRow.SubItems.Add("");
                    exRow.SubItems.Add(Fmt.Money(expenses));
                    exRow.SubItems.Add("-" + Fmt.Money(expenses));
                    exRow.SubItems.Add("");
                    exRow.ForeColor = Ui.Red;
                    exRow.BackColor = Ui.Bg;
                    _lvProfit.Items.Insert(1, exRow);

                    ListViewItem net = new ListViewItem(L.T("net_profit"));
                    // Net profit is gross profit minus expenses, and its margin uses the same
                    // revenue total. It is green when zero or above, red when negative.
                    decimal netProfit = profit - expenses;
                    net.SubItems.Add(""); net.SubItems.Add(""); net.SubItems.Add("");
                    net.SubItems.Add(Fmt.Money(netProfit));
                    net.SubItems.Add(total != 0 ? ((netProfit / total) * 100m).ToString("0", Fmt.Inv) + "%" : "-");
                    net.Font = Ui.F(12, true);
                    net.BackColor = Ui.Bg;
                    net.ForeColor = netProfit >= 0 ? Ui.GreenText : Ui.Red;
                    _lvProfit.Items.Insert(2, net);
                }
                if (_from.Value.TimeOfDay != TimeSpan.Zero || _to.Value.TimeOfDay != TimeSpan.Zero)
                { if (_profitRangeNote != null) _profitRangeNote.Visible = true; }
            }

            _lvProfit.EndUpdate();
            _chProfit.SetData(ch1, val1);
        }

        /// <summary>
        /// Reloads the entire report for the range from inclusive to exclusive. It loads whole
        /// days, applies the exact times and the cashier filter, builds every aggregate in one
        /// pass, then fills the tiles, summary label and all tabs. Every action and filter change
        /// ends here.
        /// </summary>
        void LoadRange(DateTime from, DateTime to)
        {
            // An empty or reversed range is refused before anything is cleared, so the previous
            // report stays on screen.
            if (to <= from)
            {
                BigMsg.Error(this, L.T("report_range_invalid"), null);
                return;
            }

            _periodLabel.Text = Fmt.DateTime(from) + "  →  " + Fmt.DateTime(to);

            List<Sale> all;
            // Storage is asked for whole days. The end is reduced by one tick so an exclusive
            // midnight end does not load the next day. Exact times are filtered below. A load
            // error is shown and an empty list is reported.
            try { all = Store.LoadSales(from.Date, to.AddTicks(-1).Date); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                all = new List<Sale>();
            }

            // With the all-sources scope, synced history for the same days is added. The merged
            // list is sorted by time because the day and hour receipt sets below rely on a sale
            // coming before its void.
            if (_scope != null && _scope.SelectedIndex == 1)
            {
                all.AddRange(SyncService.History(from.Date, to.AddTicks(-1).Date));
                all.Sort(delegate(Sale a, Sale b) { return a.Time.CompareTo(b.Time); });
            }

            // The cashier list is rebuilt from the loaded sales, and the previous choice is kept
            // if that name still occurs. If it does not, "all cashiers" is selected and the report
            // shows everyone.
            string keep = _cashier.SelectedIndex > 0 ? Convert.ToString(_cashier.SelectedItem) : "";
            List<string> names = new List<string>();
            foreach (Sale s in all)
            {
                if (!Fmt.IsBlank(s.Cashier) && !names.Contains(s.Cashier)) names.Add(s.Cashier);
            }
            names.Sort(StringComparer.CurrentCulture);

            _loading = true;
            _cashier.Items.Clear();
            _cashier.Items.Add(L.T("all_cashiers"));
            foreach (string n in names) _cashier.Items.Add(n);
            int keepAt = keep.Length > 0 ? _cashier.Items.IndexOf(keep) : 0;
            _cashier.SelectedIndex = keepAt >= 0 ? keepAt : 0;
            _loading = false;

            _sales = new List<Sale>();
            string who = _cashier.SelectedIndex > 0 ? Convert.ToString(_cashier.SelectedItem) : "";
            foreach (Sale s in all)
            {
                // This is the exact range check: the start is included and the end excluded.
                if (s.Time < from || s.Time >= to) continue;
                if (who.Length > 0 && s.Cashier != who) continue;
                _sales.Add(s);
            }

            decimal total = 0, totalCost = 0, revenueX = 0, serviceX = 0;
            decimal items = 0;
            int receipts = 0;
            Dictionary<string, Agg> byProduct = new Dictionary<string, Agg>();
            Dictionary<string, Agg> byDay = new Dictionary<string, Agg>();
            Dictionary<string, Agg> byHour = new Dictionary<string, Agg>();
            Dictionary<string, Agg> byCat = new Dictionary<string, Agg>();

            _receipts.Clear();
            _voided.Clear();
            decimal discTotal = 0, retTotal = 0, vatTotal = 0, svcTotal = 0;
            int retCount = 0;
            foreach (Sale s in _sales)
            {
                // VOID rows only mark their key. RETURN rows count as returns, with their total
                // negated into retTotal. Every other kind counts as a receipt. All kinds still add
                // into the money and item totals below.
                if (s.Kind == "VOID") _voided[Key(s)] = true;
                else if (s.Kind == "RETURN") { _receipts.Add(s); retCount++; retTotal += -s.Total; }
                else { _receipts.Add(s); receipts++; }
                discTotal += s.TotalDiscount;
                vatTotal += s.Vat;
                svcTotal += s.Service;
                total += s.Total;
                revenueX += s.RevenueExVat;
                serviceX += s.ServiceExVat;
                items += s.ItemCount;

                string day = Fmt.Date(s.Time);
                int hour = s.Time.Hour;
                string shour = hour.ToString("00", Fmt.Inv) + ":00";

                Agg d = Get(byDay, day);
                Agg h = Get(byHour, shour);
                // Day and hour totals include every kind. Their receipt sets add SALE keys and
                // remove a key when its VOID row comes later in the list.
                d.Amount += s.Total; d.Qty += s.ItemCount;
                h.Amount += s.Total; h.Qty += s.ItemCount;
                if (s.Kind == "VOID")
                {
                    d.Receipts.Remove(Key(s));
                    h.Receipts.Remove(Key(s));
                }
                else if (s.Kind == "SALE")
                {
                    d.Receipts[Key(s)] = true;
                    h.Receipts[Key(s)] = true;
                }

                // LineNets and LinesExVat give per-line amounts in the same order as s.Lines, so
                // index li matches the line.
                decimal[] lineNets = s.LineNets();
                decimal[] lineExVat = s.LinesExVat(lineNets);
                for (int li = 0; li < s.Lines.Count; li++)
                {
                    SaleLine l = s.Lines[li];
                    decimal cost = l.CostTotal;
                    totalCost += cost;
                    // Products are grouped by name and categories by their raw key. L.Cat
                    // translates the category only when it is displayed.
                    Agg p = Get(byProduct, l.Name);
                    p.Qty += l.Qty; p.Amount += lineNets[li]; p.AmountX += lineExVat[li]; p.Cost += cost;
                    Agg c = Get(byCat, l.Category);
                    c.Qty += l.Qty; c.Amount += lineNets[li]; c.AmountX += lineExVat[li]; c.Cost += cost;
                }
            }
            // A second pass is needed because a void may come after its sale. Each voided SALE in
            // the range removes one from the receipt count.
            foreach (Sale s in _sales)
            {
                if (s.Kind == "SALE" && _voided.ContainsKey(Key(s))) receipts--;
            }

            decimal profit = revenueX - totalCost;
            _tTotal.Text = Fmt.MoneyCur(total);
            _tProfit.Text = Fmt.MoneyCur(profit);
            _tReceipts.Text = receipts.ToString(Fmt.Inv);
            _tItems.Text = Fmt.Qty(items);
            // The average divides the total of all rows by the net receipt count. Total 300 over 4
            // receipts gives 75, and no receipts shows a dash.
            _tAvg.Text = receipts > 0 ? Fmt.MoneyCur(total / receipts) : "-";

            List<string> extra = new List<string>();
            if (discTotal != 0) extra.Add(L.T("discounts") + ": " + Fmt.Money(discTotal));
            if (retCount > 0) extra.Add(L.T("returns") + ": " + retCount.ToString(Fmt.Inv) + " (" + Fmt.Money(retTotal) + ")");
            if (svcTotal != 0) extra.Add(L.T("service_total") + ": " + Fmt.Money(svcTotal));
            if (vatTotal != 0) extra.Add(L.T("vat_total") + ": " + Fmt.Money(vatTotal));
            decimal savings = 0;
            foreach (Sale s in _sales) savings += s.PromoSaving;
            if (savings != 0) extra.Add(L.T("promos_total") + ": " + Fmt.Money(savings));
            // Only non-zero parts are joined. FitExtra then sizes the label for the new text.
            _extraLabel.Text = string.Join("   ·   ", extra.ToArray());
            FitExtra();

            // Must run before the empty check at the end, because it sets _periodExpenses.
            FillProfit(byProduct, revenueX, serviceX, totalCost);
            FillPromotions();
            FillExpired();

            List<KeyValuePair<string, Agg>> prod = new List<KeyValuePair<string, Agg>>(byProduct);
            prod.Sort(delegate(KeyValuePair<string, Agg> a, KeyValuePair<string, Agg> b)
            {
                return b.Value.Amount.CompareTo(a.Value.Amount);
            });
            _lvProduct.BeginUpdate();
            _lvProduct.Items.Clear();
            List<string> ch1 = new List<string>();
            List<decimal> val1 = new List<decimal>();
            foreach (KeyValuePair<string, Agg> kv in prod)
            {
                ListViewItem it = new ListViewItem(kv.Key);
                it.SubItems.Add(Fmt.Qty(kv.Value.Qty));
                it.SubItems.Add(Fmt.Money(kv.Value.Amount));
                // Share of the period total to one decimal. A product with 30 out of 120 shows
                // 25.0%. It stays blank when the total is zero or negative.
                it.SubItems.Add(total > 0 ? ((kv.Value.Amount / total) * 100).ToString("0.0", Fmt.Inv) + "%" : "");
                _lvProduct.Items.Add(it);
                if (ch1.Count < 15)
                {
                    ch1.Add(kv.Key);
                    val1.Add(kv.Value.Amount);
                }
            }
            _lvProduct.EndUpdate();
            _chProduct.SetData(ch1, val1);

            _lvDay.BeginUpdate();
            _lvDay.Items.Clear();
            ch1 = new List<string>();
            val1 = new List<decimal>();
            // Ranges of up to 62 days list every calendar day, including days without sales, so
            // gaps show as zero bars. Longer ranges list only days with sales, with keys sorted
            // ordinally.
            bool fillDays = (to - from).TotalDays <= 62;
            List<string> dayKeys = new List<string>();
            if (fillDays)
                for (DateTime d = from.Date; d < to; d = d.AddDays(1)) dayKeys.Add(Fmt.Date(d));
            else
            {
                dayKeys.AddRange(byDay.Keys);
                dayKeys.Sort(StringComparer.Ordinal);
            }
            foreach (string dayKey in dayKeys)
            {
                Agg d;
                if (!byDay.TryGetValue(dayKey, out d)) d = new Agg();
                ListViewItem it = new ListViewItem(dayKey);
                it.SubItems.Add(d.Receipts.Count.ToString(Fmt.Inv));
                it.SubItems.Add(Fmt.Qty(d.Qty));
                it.SubItems.Add(Fmt.Money(d.Amount));
                _lvDay.Items.Add(it);
                // With more than seven days, the chart label keeps the date key from character 8
                // on, otherwise from character 5. This keeps labels short as the number of bars
                // grows.
                ch1.Add(dayKeys.Count > 7 ? dayKey.Substring(8) : dayKey.Substring(5));
                val1.Add(d.Amount);
            }
            _lvDay.EndUpdate();
            _chDay.SetData(ch1, val1);

            _lvHour.BeginUpdate();
            _lvHour.Items.Clear();
            ch1 = new List<string>();
            val1 = new List<decimal>();
            // The hour rows run from the first to the last hour that had sales. Sales at 09 and 14
            // give rows 09 through 14, with zeros for the hours between. With no sales the loop
            // does not run.
            int firstHour = 24, lastHour = -1;
            foreach (string key in byHour.Keys)
            {
                int hh = int.Parse(key.Substring(0, 2), Fmt.Inv);
                if (hh < firstHour) firstHour = hh;
                if (hh > lastHour) lastHour = hh;
            }
            for (int h = firstHour; h <= lastHour; h++)
            {
                string key = h.ToString("00", Fmt.Inv) + ":00";
                Agg agg;
                if (!byHour.TryGetValue(key, out agg)) agg = new Agg();
                ListViewItem it = new ListViewItem(key);
                it.SubItems.Add(agg.Receipts.Count.ToString(Fmt.Inv));
                it.SubItems.Add(Fmt.Qty(agg.Qty));
                it.SubItems.Add(Fmt.Money(agg.Amount));
                _lvHour.Items.Add(it);
                ch1.Add(h.ToString(Fmt.Inv));
                val1.Add(agg.Amount);
            }
            _lvHour.EndUpdate();
            _chHour.SetData(ch1, val1);

            List<KeyValuePair<string, Agg>> cat = new List<KeyValuePair<string, Agg>>(byCat);
            cat.Sort(delegate(KeyValuePair<string, Agg> a, KeyValuePair<string, Agg> b)
            {
                return b.Value.Amount.CompareTo(a.Value.Amount);
            });
            _lvCat.BeginUpdate();
            _lvCat.Items.Clear();
            ch1 = new List<string>();
            val1 = new List<decimal>();
            foreach (KeyValuePair<string, Agg> kv in cat)
            {
                // The list and the chart both use the translated category name, while grouping
                // stays on the raw key.
                ListViewItem it = new ListViewItem(L.Cat(kv.Key));
                it.SubItems.Add(Fmt.Qty(kv.Value.Qty));
                it.SubItems.Add(Fmt.Money(kv.Value.Amount));
                it.SubItems.Add(total > 0 ? ((kv.Value.Amount / total) * 100).ToString("0.0", Fmt.Inv) + "%" : "");
                _lvCat.Items.Add(it);
                ch1.Add(L.Cat(kv.Key));
                val1.Add(kv.Value.Amount);
            }
            _lvCat.EndUpdate();
            _chCat.SetData(ch1, val1);

            FillReceipts();

            // The empty view appears only when there are no sales and no expenses were found for
            // the period.
            _empty.Show(_sales.Count == 0 && _periodExpenses == 0);
        }

        // -------------- Actions --------------
        static bool IsSynced(Sale s) { return s.Till != null && s.Till.StartsWith("sync:", StringComparison.Ordinal); }
        /// <summary>
        /// Returns the text after the five-character "sync:" prefix. A Till of "sync:B" gives "B",
        /// and local sales give an empty string.
        /// </summary>
        static string SourceOf(Sale s)
        {
            if (!IsSynced(s)) return "";
            return s.Till.Substring(5);
        }
        /// <summary>
        /// Local sales use their receipt number as the key. Synced sales hash their Till and
        /// receipt number, then keep the low 30 bits and set bit 30. Their keys therefore fall
        /// between 0x40000000 and 0x7FFFFFFF, away from local receipt numbers below that.
        /// </summary>
        static int Key(Sale s)
        {
            if (!IsSynced(s)) return s.ReceiptNo;
            int h = 17;
            foreach (char c in s.Till) h = h * 31 + c;
            h = h * 31 + s.ReceiptNo;
            return 0x40000000 | (h & 0x3FFFFFFF);
        }

        Sale SelectedReceipt
        {
            get
            {
                if (_lvReceipts.SelectedItems.Count == 0) return null;
                // The Tag holds the Sale that FillReceipts stored on the item. With multiple
                // selection, the first selected item is used.
                return (Sale)_lvReceipts.SelectedItems[0].Tag;
            }
        }

        void ShowReceiptLines()
        {
            _lvLines.BeginUpdate();
            _lvLines.Items.Clear();
            Sale s = SelectedReceipt;
            if (s != null)
            {
                foreach (SaleLine l in s.Lines)
                {
                    ListViewItem it = new ListViewItem(l.Name);
                    it.SubItems.Add(Fmt.Qty(l.Qty));
                    it.SubItems.Add(Fmt.Money(l.Price));
                    it.SubItems.Add(Fmt.Money(l.Total));
                    _lvLines.Items.Add(it);
                }
            }
            _lvLines.EndUpdate();
        }

        /// <summary>
        /// Checks run in this order: a selection, not synced, not already voided, a SALE,
        /// permission, confirmation, then payment reversal. Each failed check returns without
        /// changing data.
        /// </summary>
        void VoidSelected()
        {
            Sale s = SelectedReceipt;
            if (s == null) return;
            if (IsSynced(s)) { BigMsg.Info(this, L.T("ds_synced_receipt", SourceOf(s))); return; }
            if (_voided.ContainsKey(Key(s))) return;
            if (s.Kind != "SALE") { BigMsg.Info(this, L.T("void_not_sale", s.ReceiptNo)); return; }
            if (!Ui.Require(this, "void")) return;
            if (!BigMsg.Confirm(this, L.T("confirm_void", s.ReceiptNo, Fmt.MoneyCur(s.Total)))) return;
            List<SalePayment> newPays;
            PayTake take;
            // DeskPay works out the refund payments first. Committed runs only after VoidSale
            // succeeds, so a failed void does not record the payment step.
            if (!DeskPay.ForVoid(this, s, out newPays, out take)) return;
            try
            {
                Store.VoidSale(s, newPays);
                DeskPay.Committed(take, s);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return;
            }
            // Reloading rebuilds _voided and the receipts list so the receipt shows as voided.
            LoadRange(_from.Value, _to.Value);
        }

        void ReturnSelected()
        {
            Sale s = SelectedReceipt;
            if (s == null) return;
            if (IsSynced(s)) { BigMsg.Info(this, L.T("ds_synced_receipt", SourceOf(s))); return; }
            // Returns are only offered for SALE rows that have no void in the range. Other
            // selections are ignored without a message.
            if (s.Kind != "SALE" || _voided.ContainsKey(Key(s))) return;
            if (!Ui.Require(this, "returns")) return;
            // A null result means the return was cancelled, and nothing is printed or reloaded.
            Sale back = ReturnForm.Run(this, s);
            if (back == null) return;
            if (Store.Settings.GetBool("print_on_sale", false))
            {
                // A print failure is logged and explained, but the return itself has already been
                // saved.
                try { Receipt.Print(back); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Info(this, PrinterHelp.ErrorText(ex)); }
            }
            if (back.Tender == "CASH" && Store.Settings.GetBool("drawer_on_sale", true))
            {
                // Drawer errors are swallowed so a missing drawer does not block the confirmation.
                try { Drawer.Open(); } catch { }
            }
            // The amount shown is the negated return total, the same sign handling LoadRange uses
            // for retTotal.
            BigMsg.Info(this, L.T("returned_ok", back.ReceiptNo, Fmt.MoneyCur(-back.Total)));
            LoadRange(_from.Value, _to.Value);
        }

        void PrintSelected()
        {
            Sale s = SelectedReceipt;
            if (s == null) return;
            try { Receipt.Print(s); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Info(this, PrinterHelp.ErrorText(ex)); }
        }

        void InvoiceSelected()
        {
            Sale s = SelectedReceipt;
            if (s == null) return;
            try { Invoice.PrintAny(s); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        /// <summary>
        /// Exports the list of the selected tab. The text is written as CSV, and a parallel row
        /// list is passed to DisplayReportExport for XLSX or JSON. The receipts export adds a
        /// detail section with every line of every sale in _sales, including VOID rows and receipts
        /// hidden by the search.
        /// </summary>
        void ExportCsv()
        {
            ListView lv = null;
            int idx = _tabs.SelectedIndex;
            // Indexes follow the tab order from BuildUi. Without the expired tab, index 6 is the
            // receipts page and falls through to the receipts list, as does any later index.
            if (idx == 0) lv = _lvProduct;
            else if (idx == 1) lv = _lvDay;
            else if (idx == 2) lv = _lvHour;
            else if (idx == 3) lv = _lvCat;
            else if (idx == 4) lv = _lvProfit;
            else if (idx == 5) lv = _lvPromo;
            else if (idx == 6 && _lvExpired != null) lv = _lvExpired;
            else lv = _lvReceipts;

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "CSV (*.csv)|*.csv|Excel (*.xlsx)|*.xlsx|JSON (*.json)|*.json";
                dlg.FileName = "sales-" + Fmt.Date(_from.Value) + "-" + Fmt.Date(_to.Value) + ".csv";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    StringBuilder sb = new StringBuilder();
                    List<object[]> flat = new List<object[]>();
                    List<string> row = new List<string>();
                    // When delivery is on, the receipts export gets an extra due column read from
                    // each row's Sale.
                    bool dly = ReferenceEquals(lv, _lvReceipts) && DeliveryStore.On;
                    foreach (ColumnHeader c in lv.Columns) row.Add(Csv(c.Text));
                    if (dly) row.Add(Csv(L.T("dlv_due")));
                    List<object> hdr = new List<object>();
                    foreach (ColumnHeader c in lv.Columns) hdr.Add(c.Text);
                    if (dly) hdr.Add(L.T("dlv_due"));
                    // The flat list gets its header first, so the header is its first row, as in
                    // the CSV text.
                    flat.Add(hdr.ToArray());
                    sb.AppendLine(string.Join(",", row.ToArray()));
                    foreach (ListViewItem it in lv.Items)
                    {
                        row.Clear();
                        foreach (ListViewItem.ListViewSubItem sub in it.SubItems) row.Add(Csv(sub.Text));
                        List<object> one = new List<object>();
                        foreach (ListViewItem.ListViewSubItem sub in it.SubItems) one.Add(sub.Text);
                        if (dly)
                        {
                            Sale s = it.Tag as Sale;
                            string due = s != null && s.Order != null && s.Order.Due != null ? DeliveryDue.Shown(s.Order.Due) : "";
                            row.Add(Csv(SalesExport.Cell(due)));
                            one.Add(due);
                        }
                        flat.Add(one.ToArray());
                        sb.AppendLine(string.Join(",", row.ToArray()));
                    }
                    if (ReferenceEquals(lv, _lvReceipts))
                    {
                        sb.AppendLine();
                        // An empty row separates the summary from the detail section in XLSX and
                        // JSON, matching the blank CSV line.
                        flat.Add(new object[0]);
                        sb.AppendLine(string.Join(",", new string[] {
                            Csv(L.T("receipt_no")), Csv(L.T("time")), Csv(L.T("status")), Csv(L.T("product")),
                            Csv(L.T("category")), Csv(L.T("qty")), Csv(L.T("price")), Csv(L.T("amount"))
                        }));
                        flat.Add(new object[] { L.T("receipt_no"), L.T("time"), L.T("status"), L.T("product"), L.T("category"), L.T("qty"), L.T("price"), L.T("amount") });
                        foreach (Sale s in _sales)
                        {
                            foreach (SaleLine l in s.Lines)
                            {
                                object[] detail = new object[] {
                                    s.ReceiptNo.ToString(Fmt.Inv), Fmt.DateTime(s.Time), s.Kind, l.Name,
                                    L.Cat(l.Category), Fmt.Qty(l.Qty), Fmt.Money(l.Price), Fmt.Money(l.Total)
                                };
                                flat.Add(detail);
                                sb.AppendLine(string.Join(",", new string[] {
                                    s.ReceiptNo.ToString(Fmt.Inv), Fmt.DateTime(s.Time), s.Kind, Csv(l.Name),
                                    Csv(L.Cat(l.Category)), Fmt.Qty(l.Qty), Fmt.Money(l.Price), Fmt.Money(l.Total)
                                }));
                            }
                        }
                    }
                    // FilterIndex counts from 1, so 2 is Excel and 3 is JSON. ChangeExtension
                    // makes the written file match the chosen format even if the name still ends
                    // in .csv.
                    if (dlg.FilterIndex == 2)
                    {
                        string xp = Path.ChangeExtension(dlg.FileName, ".xlsx");
                        File.WriteAllBytes(xp, DisplayReportExport.Write(flat, "xlsx", L.IsRtl, _from.Value, _to.Value));
                    }
                    else if (dlg.FilterIndex == 3)
                    {
                        string jp = Path.ChangeExtension(dlg.FileName, ".json");
                        File.WriteAllBytes(jp, DisplayReportExport.Write(flat, "json", L.IsRtl, _from.Value, _to.Value));
                    }
                    else
                    {
                        // UTF8Encoding(true) writes a byte-order mark at the start of the CSV
                        // file.
                        File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                    }
                    BigMsg.Info(this, L.T("exported", dlg.FilterIndex == 2 ? Path.ChangeExtension(dlg.FileName, ".xlsx") : dlg.FilterIndex == 3 ? Path.ChangeExtension(dlg.FileName, ".json") : dlg.FileName));
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    BigMsg.Error(this, ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, and doubles any inner
        /// quotes. a"b,c becomes "a""b,c".
        /// </summary>
        static string Csv(string s)
        {
            if (s == null) return "";
            if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// F1 and Escape are handled before the key map. Escape first clears a focused, non-empty
        /// receipt search and closes the form only when there is nothing to clear.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                Shortcuts.Show(this, L.T("reports"), _km.Help);
                return true;
            }
            if (keyData == Keys.Escape)
            {
                if (_receiptSearch != null && _receiptSearch.Focused && _receiptSearch.Text.Length > 0)
                {
                    _receiptSearch.Clear();
                    return true;
                }
                Close();
                return true;
            }
            if (_km.Handle(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The first day of the previous month and the day before the first of the current month.
        /// SetPeriod turns this into an exclusive end at the first of the current month at 00:00.
        /// </summary>
        private void LastMonthClick(object a, System.EventArgs b) { var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1); SetPeriod(first, first.AddMonths(1).AddDays(-1)); }
    }
}
