/*
 * Builds a touch-sized window with a suppliers tab and a clients tab, and a small dialog for
 * editing one party's fields. Each tab is built once, filled from Store, and refilled after any
 * add, edit, delete or sub-dialog so its totals and balances match the saved data. Row objects are
 * kept in each ListViewItem's Tag, and the Selected properties read them back for every action.
 * Keys go through a KeyMap: ProcessCmdKey handles F1 and Esc itself and passes the rest to it.
 * PartyEditForm changes the passed supplier or customer in place only when the user saves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Suppliers + clients as two tabs of one touch window.</summary>
    public class PartiesForm : Form
    {
        /// <summary>
        /// Tab indexes in the order BuildSuppliers and BuildClients add their pages; the
        /// constructor's tab argument and the Ctrl+N and Return handlers compare against them.
        /// </summary>
        public const int TabSuppliers = 0, TabClients = 1;

        private TabControl _tabs;
        private ListView _lvSup, _lvCli;
        private Label _status;
        /// <summary>
        /// Overlays that the Fill methods show when a list has no rows.
        /// </summary>
        private EmptyView _emptySup, _emptyCli;

        /// <summary>
        /// Opens on the suppliers tab, which is also the TabControl's default selection.
        /// </summary>
        public PartiesForm() : this(TabSuppliers) { }

        /// <summary>
        /// Field initializers run before the constructor body, so the map exists when the help
        /// button and the key bindings below use it.
        /// </summary>
        private readonly KeyMap _km = new KeyMap();

        public PartiesForm(int tab)
        {
            Ui.Setup(this, resizable: true);
            Text = L.T("parties");

            var grid = Ui.Table(1, 3);
            Ui.Rows(grid, -100f, 34f, 70f);
            grid.Padding = new Padding(8);

            _tabs = new TabControl { Dock = DockStyle.Fill, Font = Ui.F(13f, true), ItemSize = new Size(240, 46), SizeMode = TabSizeMode.Fixed, RightToLeftLayout = L.IsRtl };
            // Both pages must exist before the fills at the end of the constructor, because those
            // fills use the lists and empty views these calls create.
            BuildSuppliers();
            BuildClients();
            grid.Controls.Add(_tabs, 0, 0);

            _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleLeft);
            _status.ForeColor = Ui.GreenText;
            // Long messages are clipped rather than run past the window.
            _status.AutoEllipsis = true;
            grid.Controls.Add(_status, 0, 1);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var close = Ui.Btn(L.T("close"), 13f, Ui.Red, Color.White, (s, e) => Close());
            close.Size = new Size(180, 52);
            bottom.Controls.Add(close);
            CancelButton = close;
            // The help button gets the same KeyMap that the bindings below add to, so its list
            // includes them.
            bottom.Controls.Add(Shortcuts.HelpBtn(this, L.T("parties"), _km));
            grid.Controls.Add(bottom, 0, 2);
            Controls.Add(grid);

            // Read once here, so Return follows the same rule as the supplier list's double-click:
            // the account view when payables are on, otherwise deliveries.
            bool payablesOn = Store.Feature("feat_payables");
            // Ctrl+N adds to whichever tab is showing; every index other than the clients tab
            // counts as suppliers.
            _km.Add(Keys.Control | Keys.N,     L.T("sc_new"),      (s, e) => { if (_tabs.SelectedIndex == TabClients) AddClient(); else AddSupplier(); });
            _km.Add(Keys.Return,               L.T("sc_open_row"), (s, e) =>
            {
                if (_tabs.SelectedIndex == TabClients) ShowStatement();
                else if (payablesOn) ShowAccount();
                else ShowDeliveries();
            });
            // Ctrl+1 / Ctrl+2 jump between tabs; the key-map note is on tab
            // one so the whole range shows in the help window once.
            for (int i = 0; i < _tabs.TabCount; i++)
            {
                // The for loop's variable is shared by all closures, so each binding copies it;
                // otherwise every Ctrl+digit would select index TabCount.
                int idx = i;
                // Keys.D1 + i gives D1 and then D2 for the two tabs. These bindings are silent,
                // and one Note below stands for all of them in help.
                _km.Silent(Keys.Control | (Keys.D1 + i), (s, e) => _tabs.SelectedIndex = idx);
            }
            // With two tabs the help entry reads "Ctrl+1…2".
            _km.Note(Keys.Control | Keys.D1, "Ctrl+1…" + _tabs.TabCount.ToString(Fmt.Inv), L.T("sc_tabs"));
            // These notes only list keys in help: F1 and Esc are handled in ProcessCmdKey before
            // the map, and the arrow keys are left to the list itself.
            _km.Note(Keys.Up, "↑ ↓", L.T("sc_list_move"));
            _km.Note(Keys.Escape, "Esc", L.T("sc_close"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));
            // -1 selects no row.
            FillSuppliers(-1);
            FillClients(-1);
            // 0 is skipped because it is already selected, and out-of-range values are ignored, so
            // a bad argument leaves the suppliers tab showing.
            if (tab > 0 && tab < _tabs.TabCount) _tabs.SelectedIndex = tab;
        }

        /// <summary>
        /// Fill-docked so each button takes the whole height of its side-table row.
        /// </summary>
        private Button SideBtn(string text, Color color, EventHandler click)
        {
            var b = Ui.Btn(text, 12f, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Errors turn the status line red; other messages set it back to green.
        /// </summary>
        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            _status.ForeColor = error ? Ui.Red : Ui.GreenText;
        }

        // ------------------------------------------------------------
        // Suppliers tab
        // ------------------------------------------------------------

        private void BuildSuppliers()
        {
            // The payables flag is read when the page is built, so the owed column, the account
            // button and the double-click target stay fixed while the window is open.
            var tab = new TabPage(L.T("tab_suppliers"));
            tab.BackColor = Ui.Panel;
            var grid = Ui.Table(2, 1);
            Ui.Cols(grid, -100f, 240f);
            grid.Padding = new Padding(8);

            _lvSup = Ui.BigList(13f, 38);
            _lvSup.Columns.Add(L.T("supplier"), 260);
            _lvSup.Columns.Add(L.T("phone"), 160, HorizontalAlignment.Center);
            _lvSup.Columns.Add(L.T("note"), 220);
            _lvSup.Columns.Add(L.T("deliveries"), 100, HorizontalAlignment.Center);
            _lvSup.Columns.Add(L.T("deliveries_total"), 140, HorizontalAlignment.Center);
            _lvSup.Columns.Add(L.T("last_delivery"), 150, HorizontalAlignment.Center);
            bool payables = Store.Feature("feat_payables");
            // FillSuppliers adds an owed subitem under the same feature check, so the row cells
            // line up with these columns.
            if (payables) _lvSup.Columns.Add(L.T("owed_to_supplier"), 150, HorizontalAlignment.Center);
            Ui.FitColumns(_lvSup);
            _lvSup.DoubleClick += (s, e) => { if (payables) ShowAccount(); else ShowDeliveries(); };
            _emptySup = new EmptyView(_lvSup, "empty-suppliers", 180, L.T("vis_empty_suppliers"), L.T("vis_empty_suppliers_hint"));
            grid.Controls.Add(_emptySup.Host, 0, 0);

            var side = Ui.Table(1, 6);
            // Five 66-pixel button rows and a last row for the leftover space. With payables off
            // only four buttons are placed, and row 4 stays empty.
            Ui.Rows(side, 66f, 66f, 66f, 66f, 66f, -100f);
            side.Margin = new Padding(8, 0, 0, 0);
            int row = 0;
            var addS = SideBtn(L.T("add"), Ui.Green, (s, e) => AddSupplier());
            Shortcuts.Hint(addS, "Ctrl+N");
            side.Controls.Add(addS, 0, row++);
            side.Controls.Add(SideBtn(L.T("edit"), Ui.Blue, (s, e) => EditSupplier()), 0, row++);
            side.Controls.Add(SideBtn(L.T("deliveries"), Ui.Dark, (s, e) => ShowDeliveries()), 0, row++);
            if (payables) side.Controls.Add(SideBtn(L.T("supplier_account"), Ui.Orange, (s, e) => ShowAccount()), 0, row++);
            side.Controls.Add(SideBtn(L.T("delete"), Ui.Red, (s, e) => DeleteSupplier()), 0, row++);
            grid.Controls.Add(side, 1, 0);

            tab.Controls.Add(grid);
            _tabs.TabPages.Add(tab);
        }

        /// <summary>
        /// Null when nothing is selected or when the Tag is not a Supplier. The callers then show
        /// the "pick supplier first" status.
        /// </summary>
        private Supplier SelectedSupplier
        {
            get
            {
                if (_lvSup.SelectedItems.Count == 0) return null;
                return _lvSup.SelectedItems[0].Tag as Supplier;
            }
        }

        /// <summary>
        /// select is a row index to highlight after filling. It is ignored when it is negative or
        /// past the end, so -1 always means no selection.
        /// </summary>
        private void FillSuppliers(int select)
        {
            // One pass over all receivings builds a count, a total and a latest time per supplier
            // id. TryGetValue leaves 0 or DateTime.MinValue for an id not seen yet, so the first
            // receiving starts from zero. For example, receivings of 100 and 50 for one id give 2
            // and 150.
            var countById = new Dictionary<string, int>();
            var totalById = new Dictionary<string, decimal>();
            var lastById = new Dictionary<string, DateTime>();
            foreach (Receiving r in Store.LoadReceiving())
            {
                // Receivings without a supplier id are not counted toward any row.
                if (r.SupplierId.Length == 0) continue;
                int n; countById.TryGetValue(r.SupplierId, out n); countById[r.SupplierId] = n + 1;
                decimal t; totalById.TryGetValue(r.SupplierId, out t); totalById[r.SupplierId] = t + r.Total;
                DateTime d; lastById.TryGetValue(r.SupplierId, out d);
                // The default DateTime is MinValue, so the first receiving for an id always sets
                // its latest time.
                if (r.Time > d) lastById[r.SupplierId] = r.Time;
            }

            // What we still owe each supplier (see Store.SupplierBalances).
            // No column when payables are off.
            bool payables = Store.Feature("feat_payables");
            // An empty map when payables are off keeps the lookup below valid, though it is only
            // reached when payables are on.
            var balances = payables ? Store.SupplierBalances() : new Dictionary<string, decimal>();

            // BeginUpdate/EndUpdate keep the list from redrawing for each added row.
            _lvSup.BeginUpdate();
            _lvSup.Items.Clear();
            // Rows follow Store.Suppliers order, so an index passed as select refers to that
            // order.
            foreach (Supplier s in Store.Suppliers)
            {
                int n; countById.TryGetValue(s.Id, out n);
                decimal t; totalById.TryGetValue(s.Id, out t);
                DateTime last; lastById.TryGetValue(s.Id, out last);
                var item = new ListViewItem(s.Name);
                item.SubItems.Add(s.Phone);
                item.SubItems.Add(s.Note);
                item.SubItems.Add(n.ToString(Fmt.Inv));
                // A supplier with no receivings shows "-" rather than a zero amount or a MinValue
                // date.
                item.SubItems.Add(t > 0 ? Fmt.Money(t) : "-");
                item.SubItems.Add(last > DateTime.MinValue ? Fmt.Date(last) : "-");
                if (payables)
                {
                    decimal owed; balances.TryGetValue(s.Id, out owed);
                    // Any non-zero balance is shown. Only a positive one, money still owed to the
                    // supplier, turns the row red.
                    item.SubItems.Add(owed != 0 ? Fmt.Money(owed) : "-");
                    if (owed > 0) item.ForeColor = Ui.Red;
                }
                // SelectedSupplier reads the supplier back from here.
                item.Tag = s;
                _lvSup.Items.Add(item);
            }
            _lvSup.EndUpdate();
            _emptySup.Show(_lvSup.Items.Count == 0);
            if (select >= 0 && select < _lvSup.Items.Count)
            {
                _lvSup.Items[select].Selected = true;
                _lvSup.Items[select].EnsureVisible();
            }
        }

        private void AddSupplier()
        {
            var s = new Supplier();
            // The dialog writes its fields into the temporary supplier s only when the user saves.
            // Cancel returns before anything is stored.
            if (!PartyEditForm.Edit(this, L.T("new_supplier"), L.T("supplier_name"), s)) return;
            try
            {
                Supplier existing = Store.FindSupplierByName(s.Name);
                // A name that already exists updates that supplier's phone and note, so adding a
                // second supplier with the same name adds no row.
                if (existing != null)
                {
                    existing.Phone = s.Phone;
                    existing.Note = s.Note;
                    Store.SaveSuppliers();
                }
                else
                {
                    Supplier created = Store.GetOrCreateSupplier(s.Name, s.Phone);
                    created.Note = s.Note;
                    Store.SaveSuppliers();
                }
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // Passes the last index, so the final row in Store.Suppliers order is highlighted.
            // With no suppliers this is -1, which selects nothing.
            FillSuppliers(Store.Suppliers.Count - 1);
        }

        private void EditSupplier()
        {
            Supplier s = SelectedSupplier;
            if (s == null) { SetStatus(L.T("pick_supplier_first"), true); return; }
            // The row index is taken before the dialog so the refill can highlight the same
            // position afterwards.
            int at = _lvSup.SelectedIndices[0];
            // The selected supplier itself is edited in place, so a save here stores whatever the
            // dialog wrote into it.
            if (!PartyEditForm.Edit(this, L.T("edit"), L.T("supplier_name"), s)) return;
            try { Store.SaveSuppliers(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            FillSuppliers(at);
        }

        private void DeleteSupplier()
        {
            Supplier s = SelectedSupplier;
            if (s == null) { SetStatus(L.T("pick_supplier_first"), true); return; }
            decimal owed = 0; try { Store.SupplierBalances().TryGetValue(s.Id, out owed); } catch (Exception ex) { Store.Log(ex); }
            // Any non-zero balance, in either direction, stops the delete with a message before
            // the confirm prompt.
            if (owed != 0) { BigMsg.Info(this, L.T("party_has_balance", s.Name, Fmt.MoneyCur(owed))); return; }
            if (!BigMsg.Confirm(this, L.T("confirm_delete_party", s.Name))) return;
            // Removal comes before the save, so if saving fails the supplier is still gone from
            // the in-memory list until the data is reloaded.
            Store.Suppliers.Remove(s);
            try { Store.SaveSuppliers(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            FillSuppliers(-1);
        }

        private void ShowDeliveries()
        {
            Supplier s = SelectedSupplier;
            if (s == null) { SetStatus(L.T("pick_supplier_first"), true); return; }
            using (var dlg = new DeliveriesForm(s))
                dlg.ShowDialog(this);
        }

        private void ShowAccount()
        {
            Supplier s = SelectedSupplier;
            if (s == null) { SetStatus(L.T("pick_supplier_first"), true); return; }
            // Kept before the modal dialog so the row stays highlighted after the refill, which
            // brings in any balance change the account dialog stored.
            int at = _lvSup.SelectedIndices[0];
            using (var dlg = new SupplierAccountForm(s))
                dlg.ShowDialog(this);
            FillSuppliers(at);
        }

        // ------------------------------------------------------------
        // Clients tab
        // ------------------------------------------------------------

        private void BuildClients()
        {
            var tab = new TabPage(L.T("tab_clients"));
            tab.BackColor = Ui.Panel;
            var grid = Ui.Table(2, 1);
            Ui.Cols(grid, -100f, 240f);
            grid.Padding = new Padding(8);

            _lvCli = Ui.BigList(13f, 38);
            _lvCli.Columns.Add(L.T("client"), 260);
            _lvCli.Columns.Add(L.T("phone"), 160, HorizontalAlignment.Center);
            _lvCli.Columns.Add(L.T("note"), 200);
            // The month column covers sales from the first of the current month only. FillClients
            // computes it.
            _lvCli.Columns.Add(L.T("purchases_month"), 170, HorizontalAlignment.Center);
            _lvCli.Columns.Add(L.T("balance"), 130, HorizontalAlignment.Center);
            _lvCli.Columns.Add(L.T("last_activity"), 150, HorizontalAlignment.Center);
            // Points earned, when the loyalty programme runs.
            if (Store.LoyaltyOn)
                _lvCli.Columns.Add(L.T("pts_col_points"), 110, HorizontalAlignment.Center);
            Ui.FitColumns(_lvCli);
            _lvCli.DoubleClick += (s, e) => ShowStatement();
            _emptyCli = new EmptyView(_lvCli, "empty-clients", 180, L.T("vis_empty_clients"), L.T("vis_empty_clients_hint"));
            grid.Controls.Add(_emptyCli.Host, 0, 0);

            bool loyalty = Store.LoyaltyOn;
            // Loyalty adds two buttons: 7 rows against 5. Either way the last row takes the
            // leftover space.
            var side = Ui.Table(1, loyalty ? 7 : 5);
            if (loyalty) Ui.Rows(side, 66f, 66f, 66f, 66f, 66f, 66f, -100f);
            else Ui.Rows(side, 66f, 66f, 66f, 66f, -100f);
            side.Margin = new Padding(8, 0, 0, 0);
            // Under a cloud link the programme is run on the server, so the
            // programme button opens the web report instead of the local form.
            if (loyalty)
            {
                // The loyalty buttons are fixed at rows 4 and 5, below the four standard buttons
                // placed from row 0 to 3.
                side.Controls.Add(SideBtn(L.T("pts_history"), Ui.Blue, (s, e) =>
                {
                    Customer c = SelectedClient;
                    if (c == null) { SetStatus(L.T("pick_client_first"), true); return; }
                    PointsHistoryForm.Open(this, c);
                    // Refilled after the history form closes so the points column shows its
                    // current value.
                    FillClients(-1); // a ring or redemption changes the points column
                }), 0, 4);
                side.Controls.Add(SideBtn(L.T("pts_title"), Ui.Dark, (s, e) =>
                {
                    // In cloud mode it opens the web report and returns without refilling.
                    if (Store.CloudMode) { CloudLink.OpenWeb(this, "reports/loyalty"); return; }
                    using (var f = new LoyaltyForm()) f.ShowDialog(this);
                    FillClients(-1);
                }), 0, 5);
            }
            int row = 0;
            var addC = SideBtn(L.T("add"), Ui.Green, (s, e) => AddClient());
            Shortcuts.Hint(addC, "Ctrl+N");
            side.Controls.Add(addC, 0, row++);
            side.Controls.Add(SideBtn(L.T("edit"), Ui.Blue, (s, e) => EditClient()), 0, row++);
            side.Controls.Add(SideBtn(L.T("statement"), Ui.Dark, (s, e) => ShowStatement()), 0, row++);
            side.Controls.Add(SideBtn(L.T("delete"), Ui.Red, (s, e) => DeleteClient()), 0, row++);
            grid.Controls.Add(side, 1, 0);

            tab.Controls.Add(grid);
            _tabs.TabPages.Add(tab);
        }

        /// <summary>
        /// Null when no row is selected or the Tag is not a Customer.
        /// </summary>
        private Customer SelectedClient
        {
            get
            {
                if (_lvCli.SelectedItems.Count == 0) return null;
                return _lvCli.SelectedItems[0].Tag as Customer;
            }
        }

        /// <summary>
        /// select indexes the name-sorted list, not Store.Customers, because rows are added after
        /// the sort below.
        /// </summary>
        private void FillClients(int select)
        {
            // This month's sales per customer, so the list shows how much
            // each regular buys.
            var monthById = new Dictionary<string, decimal>();
            var lastById = new Dictionary<string, DateTime>();
            // First day of the current month at midnight. For example, on the 17th of a month,
            // sales are loaded from the 1st of that month through today.
            DateTime monthFrom = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            foreach (Sale sv in Store.LoadSales(monthFrom, DateTime.Today))
            {
                // Voided sales and sales with no customer do not count toward any row.
                if (sv.Kind == "VOID" || sv.CustomerId.Length == 0) continue;
                decimal m; monthById.TryGetValue(sv.CustomerId, out m); monthById[sv.CustomerId] = m + sv.Total;
                DateTime last; lastById.TryGetValue(sv.CustomerId, out last);
                if (sv.Time > last) lastById[sv.CustomerId] = sv.Time;
            }
            // Copied into a new list so the sort below does not reorder the collection Store
            // returns.
            var customers = new List<Customer>(Store.CustomersWithBalances());
            bool loyalty = Store.LoyaltyOn;
            // Read the programme's points once, outside the loop, rather than
            // per row. Skipped when the programme is off.
            if (loyalty) Store.CustomersWithPoints();
            // Names are compared with the current culture's rules, so the order follows the user's
            // language.
            customers.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));

            _lvCli.BeginUpdate();
            _lvCli.Items.Clear();
            foreach (Customer c in customers)
            {
                decimal m; monthById.TryGetValue(c.Id, out m);
                DateTime last; lastById.TryGetValue(c.Id, out last);
                // The date shown is the later of this month's last sale and the customer's own
                // LastActivity, so older activity still shows when there are no sales this month.
                if (c.LastActivity > last) last = c.LastActivity;
                var item = new ListViewItem(c.Name);
                item.SubItems.Add(c.Phone);
                item.SubItems.Add(c.Note);
                item.SubItems.Add(m > 0 ? Fmt.Money(m) : "-");
                // Balance comes from the customer objects returned by CustomersWithBalances. A
                // positive balance also turns the row red below.
                item.SubItems.Add(c.Balance != 0 ? Fmt.Money(c.Balance) : "-");
                item.SubItems.Add(last > DateTime.MinValue ? Fmt.Date(last) : "-");
                if (loyalty) item.SubItems.Add(c.Points != 0 ? Loyalty.Pts(c.Points) : "-");
                if (c.Balance > 0) item.ForeColor = Ui.Red;
                item.Tag = c;
                _lvCli.Items.Add(item);
            }
            _lvCli.EndUpdate();
            _emptyCli.Show(_lvCli.Items.Count == 0);
            if (select >= 0 && select < _lvCli.Items.Count)
            {
                _lvCli.Items[select].Selected = true;
                _lvCli.Items[select].EnsureVisible();
            }
        }

        private void AddClient()
        {
            var c = new Customer();
            // Edits a temporary customer. Nothing is stored unless the user saves.
            if (!PartyEditForm.Edit(this, L.T("new_client"), L.T("customer_name"), c)) return;
            try
            {
                Customer existing = Store.FindCustomerByName(c.Name);
                // Same name, but the typed phone says it is a different person:
                // the add form's duplicate check (see CustomerAdd) decides.
                // A phone-less or same-phone match keeps the quiet
                // reuse-and-update.
                if (existing != null && !Fmt.IsBlank(existing.Phone)
                        && !Fmt.IsBlank(c.Phone) && !CustomerAdd.SamePhone(existing.Phone, c.Phone))
                {
                    // Returns the customer to use, or null on cancel.
                    Customer chosen = CustomerAdd.Run(this, c.Name, c.Phone);
                    if (chosen == null) return; // cancelled
                    // When the choice is the existing customer, nothing typed here is copied onto
                    // it.
                    if (!object.ReferenceEquals(chosen, existing))
                    {
                        chosen.Note = c.Note;
                        chosen.TaxNo = c.TaxNo ?? "";
                        chosen.Wholesale = c.Wholesale;
                        Store.SaveCustomers();
                    }
                    FillClients(-1);
                    // Returns early, so the refill just above replaces the one at the end of the
                    // method.
                    return;
                }
                if (existing != null)
                {
                    // Update the existing party in place, keeping its ledger.
                    if (!Fmt.IsBlank(c.Phone)) existing.Phone = c.Phone;
                    if (!Fmt.IsBlank(c.Note)) existing.Note = c.Note;
                    if (!Fmt.IsBlank(c.TaxNo)) existing.TaxNo = c.TaxNo;
                    if (c.Wholesale) existing.Wholesale = true;
                    Store.SaveCustomers();
                }
                else
                {
                    // The name was not found, so this call is expected to create the customer. Its
                    // result then receives the remaining fields.
                    Customer created = Store.GetOrCreateCustomer(c.Name, c.Phone);
                    created.Note = c.Note;
                    // The ?? "" keeps a null tax number from being stored.
                    created.TaxNo = c.TaxNo ?? "";
                    created.Wholesale = c.Wholesale;
                    Store.SaveCustomers();
                }
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            FillClients(-1);
        }

        private void EditClient()
        {
            Customer c = SelectedClient;
            if (c == null) { SetStatus(L.T("pick_client_first"), true); return; }
            // Index in the sorted list, taken before the dialog so the refill can highlight the
            // same position.
            int at = _lvCli.SelectedIndices[0];
            if (!PartyEditForm.Edit(this, L.T("edit"), L.T("customer_name"), c)) return;
            try { Store.SaveCustomers(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            FillClients(at);
        }

        private void DeleteClient()
        {
            Customer c = SelectedClient;
            if (c == null) { SetStatus(L.T("pick_client_first"), true); return; }
            // A customer with an open balance can't be removed until settled.
            decimal balance = 0;
            // Read from Store rather than from the row, so the check uses the stored value at the
            // moment of the delete.
            try { balance = Store.CustomerBalance(c.Id); } catch (Exception ex) { Store.Log(ex); }
            // A balance in either direction blocks the delete, and the message shows the amount
            // with its currency.
            if (balance != 0) { BigMsg.Info(this, L.T("party_has_balance", c.Name, Fmt.MoneyCur(balance))); return; }
            if (!BigMsg.Confirm(this, L.T("confirm_delete_party", c.Name))) return;
            // Removed from memory before the save, so the customer stays removed even if saving
            // fails.
            Store.Customers.Remove(c);
            try { Store.SaveCustomers(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            FillClients(-1);
        }

        private void ShowStatement()
        {
            Customer c = SelectedClient;
            if (c == null) { SetStatus(L.T("pick_client_first"), true); return; }
            using (var dlg = new StatementForm(c))
                dlg.ShowDialog(this);
            // Refilled after the statement closes so the balance and activity columns show what
            // the store now holds.
            FillClients(-1);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F1 and Esc are checked before the key map, so their map entries only serve as help
            // text. Returning true stops the form from handling the key again.
            if (keyData == Keys.F1)
            {
                Shortcuts.Show(this, L.T("parties"), _km.Help);
                return true;
            }
            if (keyData == Keys.Escape) { Close(); return true; }
            if (_km.Handle(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>Name, phone and note for one party.</summary>
    public class PartyEditForm : Form
    {
        /// <summary>
        /// All five controls are always created, even for suppliers, because the fields are
        /// readonly and the Customer Edit overload reads them.
        /// </summary>
        private readonly TextBox _name, _phone, _note, _taxNo;
        private readonly CheckBox _wholesale;

        /// <summary>Edit a supplier's own fields.</summary>
        public static bool Edit(IWin32Window owner, string title, string nameLabel, Supplier s)
        {
            // Passing null for the tax number marks the dialog as a supplier's, which hides the
            // tax row and the wholesale tick.
            using (var dlg = new PartyEditForm(title, nameLabel, s.Name, s.Phone, s.Note, null))
            {
                if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
                // Values are trimmed, so spaces typed around a name do not affect a later lookup
                // by name.
                s.Name = dlg._name.Text.Trim();
                s.Phone = dlg._phone.Text.Trim();
                s.Note = dlg._note.Text.Trim();
                return true;
            }
        }

        /// <summary>Edit a client's own fields.</summary>
        public static bool Edit(IWin32Window owner, string title, string nameLabel, Customer c)
        {
            using (var dlg = new PartyEditForm(title, nameLabel, c.Name, c.Phone, c.Note, c.TaxNo ?? ""))
            {
                // Set before ShowDialog so the box opens showing the customer's current wholesale
                // flag.
                dlg._wholesale.Checked = c.Wholesale;
                if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
                c.Name = dlg._name.Text.Trim();
                c.Phone = dlg._phone.Text.Trim();
                c.Note = dlg._note.Text.Trim();
                // Read even when the tax row is hidden. The box then still holds the value it was
                // given, so the customer's value is kept.
                c.TaxNo = dlg._taxNo.Text.Trim();
                c.Wholesale = dlg._wholesale.Checked;
                return true;
            }
        }

        private PartyEditForm(string title, string nameLabel, string name, string phone, string note, string taxNo)
        {
            Ui.Setup(this, false);
            Text = title;
            BackColor = Ui.Panel;
            // The tax-number row is offered for clients; suppliers pass null.
            bool hasTax = taxNo != null;
            // The wholesale tick shows for clients only when price tiers are on.
            bool wholesaleOn = hasTax && Store.Feature("feat_price_tiers");
            // Height works out to 330 for a supplier, 382 for a client, and 426 for a client with
            // price tiers on.
            ClientSize = new Size(560, (hasTax ? 382 : 330) + (wholesaleOn ? 44 : 0));
            Padding = new Padding(16);

            var grid = Ui.Table(2, 7);
            Ui.Cols(grid, 150f, -100f);
            // Hidden rows get zero height instead of being removed, so the fixed cell positions
            // below stay the same: name 0, phone 1, note 2, tax 3, wholesale 4, spacer 5, buttons
            // 6.
            Ui.Rows(grid, 52f, 52f, 52f, hasTax ? 52 : 0, wholesaleOn ? 44 : 0, 20f, 56f);

            _wholesale = new CheckBox();
            _wholesale.Text = L.T("client_wholesale");
            _wholesale.Font = Ui.F(12f, false);
            _wholesale.AutoSize = true;
            // Stops an ampersand in the translated label from being read as an access-key marker.
            _wholesale.UseMnemonic = false;
            if (wholesaleOn) grid.Controls.Add(_wholesale, 1, 4);

            _taxNo = Box(taxNo ?? "", 14f);
            // Arabic keyboard layout swallows digits left to right, so a VAT
            // number typed under the RTL default reads reversed back later.
            _taxNo.RightToLeft = RightToLeft.No;
            if (hasTax)
            {
                grid.Controls.Add(Ui.Lbl(L.T("client_tax_no"), 13f, false, ContentAlignment.MiddleLeft), 0, 3);
                MainForm.SetCue(_taxNo, L.T("client_tax_no_cue"));
                grid.Controls.Add(_taxNo, 1, 3);
            }

            grid.Controls.Add(Ui.Lbl(nameLabel, 13f, false, ContentAlignment.MiddleLeft), 0, 0);
            _name = Box(name, 14f);
            grid.Controls.Add(_name, 1, 0);

            grid.Controls.Add(Ui.Lbl(L.T("phone"), 13f, false, ContentAlignment.MiddleLeft), 0, 1);
            _phone = Box(phone, 14f);
            // The phone is digits: under the Arabic layout they type
            // reversed, so the box stays left to right.
            _phone.RightToLeft = RightToLeft.No;
            grid.Controls.Add(_phone, 1, 1);

            grid.Controls.Add(Ui.Lbl(L.T("note"), 13f, false, ContentAlignment.MiddleLeft), 0, 2);
            _note = Box(note, 13f);
            grid.Controls.Add(_note, 1, 2);

            var buttons = Ui.Table(2, 1);
            Ui.Cols(buttons, -50f, -50f);
            var save = Ui.Btn(L.T("save"), 14f, Ui.Green, Color.White, (s, e) =>
            {
                // A blank name keeps the dialog open, so Edit never receives OK with an empty
                // name.
                if (Fmt.IsBlank(_name.Text)) { BigMsg.Info(this, L.T("name_required")); return; }
                // Setting DialogResult on a modal form closes it and makes ShowDialog return OK.
                DialogResult = DialogResult.OK;
            });
            save.Dock = DockStyle.Fill;
            var cancel = Ui.Btn(L.T("cancel"), 14f, Ui.Gray, Color.White, (s, e) => DialogResult = DialogResult.Cancel);
            cancel.Dock = DockStyle.Fill;
            buttons.Controls.Add(save, 0, 0);
            buttons.Controls.Add(cancel, 1, 0);
            grid.Controls.Add(buttons, 0, 6);
            grid.SetColumnSpan(buttons, 2);

            Controls.Add(grid);
            CancelButton = cancel;
            // Enter runs the save handler, so the blank-name check also applies to keyboard saves.
            AcceptButton = save;
        }

        private static TextBox Box(string value, float pt)
        {
            // Every field box fills its cell and starts with the given text. Only the font size
            // differs from field to field.
            return new TextBox { Font = Ui.F(pt, false), Dock = DockStyle.Fill, Text = value };
        }
    }
}
