/*
 * Runs a modal dialog that builds an order from desk input. Ask creates the form, lets Load copy
 * any existing order into the fields, shows the dialog, then returns Result, Repeat and the found
 * customer. Typing a phone number and running Find fills the name, the saved-address list and a
 * summary of the customer's last sale. Choosing a saved address runs UseAddress, which copies it
 * into the address fields. Done checks the input, builds the order, keeps lifecycle stamps when
 * editing, sends the promised time through DeliveryDue.Change, and saves a new customer or address
 * before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>New delivery or takeaway from the desk. Find the caller by number, reuse an address, then promise a time.</summary>
    public class PhoneOrderForm : Form
    {
        /// <summary>
        /// One button per entry of OrderTypes.All, in the same order; each Tag holds the type code
        /// that TypeCode returns.
        /// </summary>
        private readonly RadioButton[] _types = new RadioButton[OrderTypes.All.Length];
        private readonly ComboBox _ch = new ComboBox();
        private readonly ComboBox _addr = new ComboBox();
        private readonly ComboBox _area = new ComboBox();
        private readonly ComboBox _drv = new ComboBox();
        private readonly TextBox _phone = new TextBox(), _name = new TextBox(), _text = new TextBox(), _mark = new TextBox();
        private readonly TextBox _label = new TextBox(), _dnote = new TextBox(), _knote = new TextBox(), _ext = new TextBox();
        private readonly Label _hist = new Label(), _err = new Label();
        private readonly PromisePicker _due = new PromisePicker();
        /// <summary>
        /// These lists are read once, when the form is built; Done resolves area and driver ids
        /// against these same lists, so the ids in the combo boxes always match.
        /// </summary>
        private readonly List<OrderChannel> _channels = DeliveryStore.Channels();
        private readonly List<DeliveryArea> _areas = DeliveryStore.Areas();
        private readonly List<Driver> _drivers = DeliveryStore.Drivers();
        /// <summary>
        /// Assigned only at the end of Done, so it stays null when the dialog is cancelled or
        /// closed.
        /// </summary>
        public OrderInfo Result;
        /// <summary>
        /// Filled only by the repeat button, with the lines of the last sale; otherwise it stays
        /// null.
        /// </summary>
        public List<SaleLine> Repeat;

        public static OrderInfo Ask(IWin32Window owner, OrderInfo current, decimal goods, out List<SaleLine> repeat, out Customer customer)
        { return Ask(owner, current, goods, "", out repeat, out customer); }
        /// <summary>
        /// The out values are read after the dialog closes; customer is whatever Find or Done last
        /// set, even when Result is null.
        /// </summary>
        public static OrderInfo Ask(IWin32Window owner, OrderInfo current, decimal goods, string orderRef, out List<SaleLine> repeat, out Customer customer)
        {
            using (PhoneOrderForm f = new PhoneOrderForm())
            {
                // Load must run before ShowDialog so that the fields already hold the edited order
                // when it appears.
                f.Load(current); f.ShowDialog(owner);
                repeat = f.Repeat; customer = f._cust; return f.Result;
            }
        }

        public PhoneOrderForm()
        {
            Ui.Setup(this, false);
            Text = L.T("dlv_order_title"); BackColor = Ui.Panel; ClientSize = new Size(760, 770); Padding = new Padding(12); AutoScroll = true;
            TableLayoutPanel t = Ui.Table(4, 14);
            Ui.Cols(t, -20, -30, -20, -30);
            Ui.Rows(t, 48, 44, 44, 44, 44, 44, 44, 44, 44, 44, 44, 84, -100, 60);

            FlowLayoutPanel types = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            for (int i = 0; i < OrderTypes.All.Length; i++)
            {
                // The third type starts checked; Load changes the selection when an existing order
                // is given.
                RadioButton r = new RadioButton { Appearance = Appearance.Button, Text = L.T("dlv_type_" + OrderTypes.All[i]), Tag = OrderTypes.All[i],
                    AutoSize = false, Size = new Size(170, 40), Font = Ui.F(11, true), TextAlign = ContentAlignment.MiddleCenter, Checked = i == 2 };
                _types[i] = r; types.Controls.Add(r);
            }
            t.Controls.Add(types, 0, 0); t.SetColumnSpan(types, 4);
            Row(t, 1, "dlv_channel", _ch, "dlv_ext", _ext);
            foreach (OrderChannel c in _channels) if (c.Active) _ch.Items.Add(new Item(c.Code, c.Shown(L.Locale)));
            // Selects the phone channel if it is active; otherwise Pick falls back to the first
            // channel.
            _ch.DropDownStyle = ComboBoxStyle.DropDownList; Pick(_ch, "phone");

            Button find = Ui.Btn(L.T("dlv_find"), 11, Ui.Blue, Color.White, delegate { Find(); }); find.Dock = DockStyle.Fill;
            Row(t, 2, "dlv_phone_ask", _phone, null, find);
            // SuppressKeyPress keeps Enter from reaching the text box, and because AcceptButton is
            // null, Enter here looks up the caller instead of confirming the order.
            _phone.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Find(); } };
            Row(t, 3, "dlv_name", _name, null, null); t.SetColumnSpan(_name, 3);
            Row(t, 4, "dlv_addresses", _addr, null, null); t.SetColumnSpan(_addr, 3);
            _addr.DropDownStyle = ComboBoxStyle.DropDownList;
            _addr.SelectedIndexChanged += delegate { UseAddress(); };
            Row(t, 5, "dlv_area", _area, "dlv_addr_label", _label);
            _area.DropDownStyle = ComboBoxStyle.DropDownList;
            // An empty id means no area; for a delivery, Done then leaves Area unset and the fee
            // at 0.
            _area.Items.Add(new Item("", "—"));
            foreach (DeliveryArea a in _areas) _area.Items.Add(new Item(a.Id, a.Name + "  " + Fmt.Money(a.Fee)));
            _area.SelectedIndex = 0;
            Row(t, 6, "dlv_addr_text", _text, null, null); t.SetColumnSpan(_text, 3);
            Row(t, 7, "dlv_landmark", _mark, null, null); t.SetColumnSpan(_mark, 3);
            Row(t, 8, "dlv_note", _dnote, null, null); t.SetColumnSpan(_dnote, 3);
            Row(t, 9, "dlv_kitchen_note", _knote, null, null); t.SetColumnSpan(_knote, 3);
            _drv.DropDownStyle = ComboBoxStyle.DropDownList;
            _drv.Items.Add(new Item("", L.T("dlv_no_driver")));
            foreach (Driver d in _drivers) if (d.Active) _drv.Items.Add(new Item(d.Id, d.Name));
            _drv.SelectedIndex = 0;
            // Only the desk may assign a driver; Done checks the same flag again before storing
            // one.
            _drv.Enabled = DeliveryStore.Desk;
            Button repeat = Ui.Btn(L.T("dlv_repeat"), 11, Ui.Gray, Color.White, delegate
            {
                // Copies the last sale's lines into a new list, so Repeat does not share the
                // sale's own list, and shows how many lines were taken.
                if (_last != null) { Repeat = new List<SaleLine>(_last.Lines); BigMsg.Info(this, L.T("dlv_repeat") + ": " + _last.Lines.Count); }
            });
            repeat.Dock = DockStyle.Fill;
            Row(t, 10, "dlv_driver", _drv, null, repeat);

            t.Controls.Add(Ui.Lbl(L.T("dlv_due"), 10.5f), 0, 11); t.Controls.Add(_due, 1, 11); t.SetColumnSpan(_due, 3);

            _hist.Dock = DockStyle.Fill; _hist.Font = Ui.F(10); _hist.ForeColor = Ui.Gray; _hist.Text = L.T("dlv_no_history");
            _err.Dock = DockStyle.Bottom; _err.Height = 24; _err.ForeColor = Ui.Red; _err.Font = Ui.F(10, true);
            Panel bottom = new Panel { Dock = DockStyle.Fill };
            bottom.Controls.Add(_hist); bottom.Controls.Add(_err);
            t.Controls.Add(bottom, 0, 12); t.SetColumnSpan(bottom, 4);

            Button ok = Ui.Btn(L.T("ok"), 13, Ui.Green, Color.White, delegate { Done(); }); ok.Dock = DockStyle.Fill;
            Button no = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { Close(); }); no.Dock = DockStyle.Fill;
            t.Controls.Add(ok, 1, 13); t.Controls.Add(no, 3, 13);
            Controls.Add(t);
            // Escape closes through the cancel button, which leaves Result null.
            AcceptButton = null; CancelButton = no;
            Ui.FitToScreen(this);
        }

        /// <summary>
        /// Combo box entry that pairs a stored id with its shown text; the combo box displays
        /// whatever ToString returns.
        /// </summary>
        private sealed class Item
        {
            public readonly string Id, Text;
            public Item(string id, string text) { Id = id; Text = text; }
            public override string ToString() { return Text; }
        }
        /// <summary>
        /// Returns "" when nothing is selected; callers read "" as "none" or "new".
        /// </summary>
        private static string IdOf(ComboBox c) { Item i = c.SelectedItem as Item; return i == null ? "" : i.Id; }
        /// <summary>
        /// Selects the first entry whose id matches. If none matches and nothing is selected yet,
        /// it takes the first entry; an existing selection is kept. Every item is cast to Item, so
        /// these combo boxes must hold only Item entries.
        /// </summary>
        private static void Pick(ComboBox c, string id)
        {
            for (int i = 0; i < c.Items.Count; i++) if (((Item)c.Items[i]).Id == id) { c.SelectedIndex = i; return; }
            if (c.Items.Count > 0 && c.SelectedIndex < 0) c.SelectedIndex = 0;
        }
        /// <summary>
        /// The first label goes in column 0 and c1 in column 1. With a second label, that label
        /// takes column 2 and c2 takes column 3; without one, c2 spans columns 2 and 3. Buttons
        /// keep their own font.
        /// </summary>
        private static void Row(TableLayoutPanel t, int row, string label1, Control c1, string label2, Control c2)
        {
            t.Controls.Add(Ui.Lbl(L.T(label1), 10.5f), 0, row);
            c1.Dock = DockStyle.Fill; c1.Font = Ui.F(12);
            t.Controls.Add(c1, 1, row);
            if (label2 != null) t.Controls.Add(Ui.Lbl(L.T(label2), 10.5f), 2, row);
            if (c2 != null)
            {
                c2.Dock = DockStyle.Fill;
                if (!(c2 is Button)) c2.Font = Ui.F(12);
                t.Controls.Add(c2, label2 == null ? 2 : 3, row);
                if (label2 == null) t.SetColumnSpan(c2, 2);
            }
        }

        private OrderInfo _current;
        /// <summary>
        /// A null order means a new one, and all defaults stay as they are.
        /// </summary>
        private void Load(OrderInfo o)
        {
            _current = o;
            if (o == null) return;
            _due.Load(o.Due);
            // If o.Type matches no button, every button ends up unchecked and TypeCode falls back
            // to "delivery".
            foreach (RadioButton r in _types) r.Checked = (string)r.Tag == o.Type;
            // The customer and address are looked up as the find button does, so confirming the
            // edit does not add them a second time; the order's own values are filled in after.
            Pick(_ch, o.Channel); _phone.Text = o.Phone; Find(); _name.Text = o.Name;
            // This must follow Find, because Find selects a saved address and that selection runs
            // UseAddress, which overwrites the address text, landmark and area.
            _text.Text = o.Address; _mark.Text = o.Landmark; _dnote.Text = o.DriverNote; _knote.Text = o.KitchenNote; _ext.Text = o.Ext;
            Pick(_area, o.Area); Pick(_drv, o.DriverId);
        }

        private Customer _cust;
        private void Find()
        {
            // When several customers share the number, only the first match is used.
            List<Customer> a = DeliveryStore.ByPhone(_phone.Text);
            // Entry 0 is always the "new address" choice with an empty id; Done treats an empty
            // AddressId as an address still to be saved.
            _addr.Items.Clear(); _addr.Items.Add(new Item("", L.T("dlv_addr_new")));
            _cust = a.Count > 0 ? a[0] : null;
            // With no customer, clearing _last makes the repeat button do nothing; the "new" entry
            // is selected and focus moves to the name.
            if (_cust == null) { _last = null; _hist.Text = L.T("dlv_found_new"); _addr.SelectedIndex = 0; _name.Focus(); return; }
            _name.Text = _cust.Name;
            foreach (CustomerAddress x in _cust.Addresses)
                _addr.Items.Add(new Item(x.Id, (x.Label.Length > 0 ? x.Label + ": " : "") + CustomerAddress.OneLine(x.AreaName, x.Text, x.Landmark)));
            // Selects the first saved address, at index 1 after the "new" entry, which copies it
            // into the fields through UseAddress.
            _addr.SelectedIndex = _cust.Addresses.Count > 0 ? 1 : 0;
            _last = DeliveryStore.LastOrder(_cust.Id);
            if (_last == null) _hist.Text = L.T("dlv_no_history");
            else
            {
                List<string> items = new List<string>();
                foreach (SaleLine l in _last.Lines) items.Add(Fmt.Qty(l.Qty) + " × " + l.Name);
                // Builds text such as "… (dd/MM HH:mm): qty × name, qty × name = total", with the
                // date in invariant format and a separator taken from the translations.
                _hist.Text = L.T("dlv_history") + " (" + _last.Time.ToString("dd/MM HH:mm", Fmt.Inv) + "): " + string.Join(L.T("list_sep"), items.ToArray()) + "  =  " + Fmt.Money(_last.Total);
            }
        }

        private Sale _last;
        private void UseAddress()
        {
            // With no customer there are no saved addresses, so the fields keep what was typed.
            if (_cust == null) return;
            string id = IdOf(_addr);
            foreach (CustomerAddress a in _cust.Addresses) if (a.Id == id) { _text.Text = a.Text; _mark.Text = a.Landmark; _label.Text = a.Label; Pick(_area, a.Area); return; }
        }

        private string TypeCode()
        {
            foreach (RadioButton r in _types) if (r.Checked) return (string)r.Tag;
            // Used when no type button is checked.
            return "delivery";
        }
        private void Done()
        {
            string type = TypeCode();
            string name = _name.Text.Trim(), phone = _phone.Text.Trim();
            // Deliveries and phone-channel orders need some contact, and either a name or a phone
            // number is enough.
            if (type == "delivery" || IdOf(_ch) == "phone")
            {
                if (name.Length == 0 && phone.Length == 0) { _err.Text = L.T("dlv_need_phone"); return; }
            }
            // A delivery needs either address text or a chosen area.
            if (type == "delivery" && _text.Text.Trim().Length == 0 && IdOf(_area).Length == 0) { _err.Text = L.T("dlv_need_address"); return; }
            OrderInfo o = OrderChannels.Start(_channels, type, IdOf(_ch));
            // Each field is cut to a fixed length before it is stored, for example the name to 80
            // characters and the phone to 32.
            o.Name = OrderInfo.Cut(name, 80); o.Phone = OrderInfo.Cut(phone, 32);
            o.Address = OrderInfo.Cut(_text.Text, 300); o.Landmark = OrderInfo.Cut(_mark.Text, 200);
            o.AddressId = IdOf(_addr); o.DriverNote = OrderInfo.Cut(_dnote.Text, 300); o.KitchenNote = OrderInfo.Cut(_knote.Text, 300);
            o.Ext = OrderInfo.Cut(_ext.Text, 40);
            DeliveryArea area = DeliveryArea.Find(_areas, IdOf(_area));
            if (area != null) { o.Area = area.Id; o.AreaName = area.Name; }
            // Only deliveries carry a fee, taken from the chosen area or set to 0 when there is
            // none; for example, an area with a fee of 2.50 gives Fee 2.50.
            if (o.IsDelivery) o.Fee = area != null ? area.Fee : 0;
            Driver drv = Driver.Find(_drivers, IdOf(_drv));
            // A driver is recorded only when the desk flag is set, matching the enabled state of
            // the combo box.
            if (drv != null && DeliveryStore.Desk) { o.DriverId = drv.Id; o.DriverName = drv.Name; }
            // New orders are stamped with the current time; an edit replaces this below with the
            // stamp already held.
            o.At = Stamps.Iso(Host.Clock.NowOffset);
            DeliveryPromise due; string err;
            // An invalid promise shows the picker's message and keeps the dialog open, and nothing
            // is stored.
            if (!_due.TryGet(out due, out err)) { _err.Text = err; return; }
            // Editing keeps the stamps the lifecycle set.
            if (_current != null) { if (_current.At.Length > 0) o.At = _current.At; o.OutAt = _current.OutAt; o.DoneAt = _current.DoneAt;
                // The due value and both lists are copied, so _current itself is left unchanged; a
                // null pending list becomes an empty one.
                o.Due = _current.Due == null ? null : _current.Due.Clone(); o.DueLog = new List<PromiseChange>(_current.DueLog); o.DuePending = new List<PromiseChange>(_current.DuePending ?? new List<PromiseChange>()); }
            // Adding or changing a time goes through the one staff check.
            if (!DeliveryDue.Change(this, o, due)) { _err.Text = L.T("dlv_due_no_right"); return; }
            // A customer is saved only when both a name and a phone are given and the order is not
            // app-collected.
            if (!o.AppCollects && name.Length > 0 && phone.Length > 0)
            {
                // Find found nobody for this number, so a new customer is created and added to the
                // store.
                if (_cust == null) { _cust = new Customer { Id = Ids.New(), Name = name, Phone = phone }; Store.Customers.Add(_cust); }
                // A typed address is saved only for a delivery and only when no saved address was
                // selected.
                if (o.IsDelivery && o.AddressId.Length == 0 && o.Address.Length > 0)
                {
                    CustomerAddress a = new CustomerAddress { Id = Ids.New(), Label = OrderInfo.Cut(_label.Text, 40), Area = o.Area, AreaName = o.AreaName, Text = o.Address, Landmark = o.Landmark };
                    // The newest address goes first and the list is cut back to 10, so adding an
                    // 11th drops the last entry.
                    _cust.Addresses.Insert(0, a); while (_cust.Addresses.Count > 10) _cust.Addresses.RemoveAt(_cust.Addresses.Count - 1);
                    o.AddressId = a.Id;
                }
                // A save failure is logged, and the order still goes through.
                try { Store.SaveCustomers(); } catch (Exception e) { Store.Log(e); }
            }
            Result = o;
            Close();
        }
    }
}
