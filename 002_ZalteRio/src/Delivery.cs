/*
 * Three delivery dialogs: a queue of open held orders with filters and status and driver actions,
 * an end-of-shift cash settlement per driver, and delivery totals over a date range. Each static
 * entry point (Pick or Open) first checks Store.CloudMode and calls CloudLink.OpenWeb with a page
 * name instead of showing a form; the settlement and report entries also check License.Allows and
 * a Ui.Require permission before that. Each constructor builds its layout and then calls Fill or
 * Run, which reloads from DeliveryStore or Store and rebuilds its ListView from scratch. In the
 * queue and settlement forms, every action that changes data calls Fill again afterwards. The
 * queue hands its chosen order back through the Picked field, which Pick reads after ShowDialog
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BytesGlue.POS.Core.Data;

namespace ZalteRio
{
    /// <summary>
    /// The delivery operating queue.
    /// </summary>
    public class DeliveryQueueForm : Form
    {
        /// <summary>
        /// Each real row's Tag holds its HeldOrder; the placeholder row added when nothing is
        /// listed has no Tag, so Sel returns null for it and every action ignores it.
        /// </summary>
        private readonly ListView _lv;
        /// <summary>
        /// Keyed by the filter names from DeliveryPromises.Filters; the Filter setter uses it to
        /// reject unknown names, and Fill relabels and recolours every entry.
        /// </summary>
        private readonly Dictionary<string, RadioButton> _filters =
            new Dictionary<string, RadioButton>();

        /// <summary>
        /// The orders from the last Fill, in the order listed; Export writes exactly these, so the
        /// CSV follows the filter as it was at that refresh.
        /// </summary>
        private List<HeldOrder> _open = new List<HeldOrder>();
        /// <summary>
        /// A button starts checked only if its key equals this initial value.
        /// </summary>
        private string _filter = "all";

        /// <summary>The order to resume, or null when the queue just closed.</summary>
        public HeldOrder Picked;

        /// <summary>
        /// Show the queue. In cloud mode the server's queue page speaks for it,
        /// so nothing local is read or written.
        /// </summary>
        public static HeldOrder Pick(IWin32Window owner)
        {
            // Cloud mode returns null without building the form, the same result the caller sees
            // when the queue is closed without choosing.
            if (Store.CloudMode)
            {
                CloudLink.OpenWeb(owner, "delivery");
                return null;
            }
            // Picked is set only by the deliver button, so closing by any other way returns null.
            using (var f = new DeliveryQueueForm())
            {
                f.ShowDialog(owner);
                return f.Picked;
            }
        }

        public DeliveryQueueForm()
        {
            Ui.Setup(this, true);
            Text = L.T("dlv_queue");

            // Four stacked rows, filled at rows 0 to 3: title, filter bar, order list, action
            // buttons.
            var rows = Ui.Table(1, 4);
            Ui.Rows(rows, new float[] { 50, 48, -100, 64 });
            rows.Padding = new Padding(8);

            rows.Controls.Add(Ui.Lbl(L.T("dlv_queue"), 16f, true,
                ContentAlignment.MiddleLeft), 0, 0);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false,
                Margin = new Padding(0) };
            // The buttons share one FlowLayoutPanel, so WinForms radio grouping unchecks the
            // others when one is checked.
            foreach (string key in DeliveryPromises.Filters)
            {
                // A per-iteration copy, so each handler compares against its own key.
                string k = key;
                var rb = new RadioButton
                {
                    Appearance = Appearance.Button, AutoSize = false,
                    Size = new Size(190, 40), Font = Ui.F(11f, true),
                    TextAlign = ContentAlignment.MiddleCenter, Tag = key,
                    Checked = key == _filter, FlatStyle = FlatStyle.Flat,
                };
                rb.FlatAppearance.CheckedBackColor = Ui.Blue;
                // CheckedChanged fires on both the button being unchecked and the one being
                // checked; only the newly checked one with a different key refreshes, so a switch
                // causes one Fill. The Filter setter sets _filter first, so its own Checked change
                // is skipped here.
                rb.CheckedChanged += delegate
                {
                    if (rb.Checked && _filter != k) { _filter = k; Fill(); }
                };
                _filters[key] = rb;
                bar.Controls.Add(rb);
            }
            rows.Controls.Add(bar, 0, 1);

            // Column order must match the SubItems added in Fill: number, due, type, customer,
            // address, status, driver, minutes, total.
            _lv = Ui.BigList(12f, 40);
            _lv.Columns.Add(L.T("dept_no"), 80);
            _lv.Columns.Add(L.T("dlv_due"), 300);
            _lv.Columns.Add(L.T("dlv_type"), 170);
            _lv.Columns.Add(L.T("dlv_customer"), 210);
            _lv.Columns.Add(L.T("dlv_address"), 260);
            _lv.Columns.Add(L.T("dlv_q_status"), 130);
            _lv.Columns.Add(L.T("dlv_driver"), 120);
            _lv.Columns.Add(L.T("dlv_q_min"), 80);
            _lv.Columns.Add(L.T("dlv_q_total"), 100);
            _lv.Dock = DockStyle.Fill;
            rows.Controls.Add(_lv, 0, 2);

            var actions = Ui.Table(10, 1);
            Ui.Cols(actions, new float[] { -11, -10, -11, -10, -10, -10, -10, -10, -9, -9 });
            // Assign and settle are enabled only when DeliveryStore.Desk is true; Assign checks
            // Desk again itself.
            Button next = Add(actions, 0, "dlv_next", Ui.Blue, delegate { Next(); });
            Button assign = Add(actions, 1, "dlv_assign", Ui.Blue, delegate { Assign(); });
            assign.Enabled = DeliveryStore.Desk;
            // The list is refreshed only when PromiseForm.Edit returns true.
            Add(actions, 2, "dlv_due_edit", Ui.Blue, delegate
            {
                HeldOrder h2 = Sel();
                if (h2 != null && PromiseForm.Edit(this, h2)) Fill();
            });
            Add(actions, 3, "dlv_print_slip", Ui.Gray, delegate
            {
                HeldOrder h2 = Sel();
                if (h2 != null) DeliveryStore.PrintSlip(h2);
            });
            // With no selection the form stays open; otherwise the chosen order becomes the result
            // of Pick.
            Add(actions, 4, "dlv_deliver", Ui.Green, delegate
            {
                Picked = Sel();
                if (Picked != null) Close();
            });
            Add(actions, 5, "dlv_st_returned", Ui.Orange, delegate { Returned(); });
            // After the settlement dialog closes, the queue is reloaded.
            Button settle = Add(actions, 6, "dlv_settle", Ui.Dark, delegate
            {
                DriverSettleForm.Open(this);
                Fill();
            });
            settle.Enabled = DeliveryStore.Desk;
            // Sel may be null here; it is passed through as is.
            Add(actions, 7, "dlv_due_history", Ui.Gray, delegate
            {
                PromiseHistoryForm.Open(this, Sel());
            });
            Add(actions, 8, "dlv_due_export", Ui.Gray, delegate { Export(); });
            Button close = Add(actions, 9, "close", Ui.Red, delegate { Close(); });
            // Escape closes the queue, leaving Picked null.
            CancelButton = close;
            rows.Controls.Add(actions, 0, 3);

            Controls.Add(rows);
            // The first fill comes last because it reads _filters and _lv.
            Fill();
        }

        private static Button Add(TableLayoutPanel t, int col, string key,
            Color c, EventHandler click)
        {
            // Every action button gets white text and fills its column in the single row of t.
            Button b = Ui.Btn(L.T(key), 11f, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            t.Controls.Add(b, col, 0);
            return b;
        }

        private HeldOrder Sel()
        {
            // Only the first selected item counts; "as" gives null for the untagged placeholder
            // row.
            return _lv.SelectedItems.Count > 0
                ? _lv.SelectedItems[0].Tag as HeldOrder : null;
        }

        /// <summary>Select a named filter.</summary>
        public string Filter
        {
            get { return _filter; }
            // A null or unknown name is ignored (null is turned into "" so the dictionary lookup
            // does not throw). A known name refreshes even when it is already the active filter.
            set
            {
                RadioButton rb;
                if (!_filters.TryGetValue(value ?? "", out rb)) return;
                _filter = value;
                rb.Checked = true;
                Fill();
            }
        }

        /// <summary>The visible queue.</summary>
        public ListView List { get { return _lv; } }

        /// <summary>The overdue tint.</summary>
        public static readonly Color OverdueBack = Color.FromArgb(0xFF, 0xE2, 0xE2);

        /// <summary>The overdue ink.</summary>
        public static readonly Color OverdueInk = Color.FromArgb(0x96, 0, 0);

        /// <summary>
        /// Rebuilds the filter labels and the list from one DeliveryStore.Open read, using a single
        /// now and zone, so the counts, the filtered queue and the overdue marks all agree.
        /// </summary>
        private void Fill()
        {
            List<HeldOrder> held = DeliveryStore.Open();
            DateTimeOffset now = Host.Clock.NowOffset;
            TimeZoneInfo zone = DeliveryDue.Zone();

            Dictionary<string, int> counts = DeliveryPromises.Counts(held, now, zone);
            foreach (KeyValuePair<string, RadioButton> kv in _filters)
            {
                // The label comes from "dlv_f_" plus the key, given that filter's count; counts
                // must hold every filter key. The active filter is blue; the "overdue" filter is
                // tinted only while its count is above zero. For example, active "all" with three
                // overdue shows the overdue button in OverdueBack and OverdueInk.
                kv.Value.Text = L.T("dlv_f_" + kv.Key, counts[kv.Key]);
                bool active = kv.Key == _filter;
                bool flagged = kv.Key == "overdue" && counts[kv.Key] > 0;
                kv.Value.BackColor = active ? Ui.Blue
                    : (flagged ? OverdueBack : Color.White);
                kv.Value.ForeColor = active ? Color.White
                    : (flagged ? OverdueInk : Color.Black);
            }

            _open = DeliveryPromises.Queue(held, _filter, now, zone);
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (HeldOrder h in _open)
            {
                OrderInfo o = h.Order;
                // An empty status is shown as "new", the same rule Next uses.
                string status = o.Status.Length == 0 ? "new" : o.Status;
                var li = new ListViewItem(h.No.ToString(Fmt.Inv));
                bool overdue = DeliveryPromises.IsOverdue(o, now, zone);
                // No due time shows the unscheduled text; an overdue one gets a warning prefix in
                // front of the shown due time.
                li.SubItems.Add(o.Due == null
                    ? L.T("dlv_due_unscheduled")
                    : (overdue ? "⚠ " + L.T("dlv_overdue") + " · " : "")
                        + DeliveryDue.Shown(o.Due));
                if (overdue)
                {
                    // With UseItemStyleForSubItems set, the tint and bold font cover the whole
                    // row, not just the first cell.
                    li.UseItemStyleForSubItems = true;
                    li.BackColor = OverdueBack;
                    li.ForeColor = OverdueInk;
                    li.Font = Ui.F(12f, true);
                }
                li.SubItems.Add(DeliveryMath.TypeAndChannel(o,
                    DeliveryStore.Channels(), L.Locale));
                // The order's own name wins over the held customer name; the phone is appended
                // after two spaces only when present.
                li.SubItems.Add((o.Name.Length > 0 ? o.Name : h.CustomerName)
                    + (o.Phone.Length > 0 ? "  " + o.Phone : ""));
                li.SubItems.Add(CustomerAddress.OneLine(o.AreaName, o.Address, o.Landmark));
                li.SubItems.Add(L.T("dlv_st_" + status));
                li.SubItems.Add(o.DriverName);
                // Minutes are counted from o.At; when that is empty, a throwaway OrderInfo carries
                // h.Time stamped with the current offset, so the held time stands in.
                int minutes = DeliveryMath.MinutesSince(
                    o.At.Length > 0 ? o : new OrderInfo { At = Stamps.Iso(new DateTimeOffset(
                        h.Time, now.Offset))}, now);
                li.SubItems.Add(L.T("dlv_minutes", minutes));
                li.SubItems.Add(Fmt.Money(h.Total));
                li.Tag = h;
                _lv.Items.Add(li);
            }
            // An empty list gets one untagged row whose text tells "no open orders" apart from
            // "the filter hides them all".
            if (_open.Count == 0)
                _lv.Items.Add(new ListViewItem(held.Count == 0
                    ? L.T("dlv_q_empty") : L.T("dlv_q_empty_filter")));
            _lv.EndUpdate();
        }

        /// <summary>The visible promise rows, as CSV.</summary>
        private void Export()
        {
            // The suggested file name carries the current date in invariant yyyy-MM-dd form.
            using (var sf = new SaveFileDialog { Filter = "CSV|*.csv",
                FileName = "delivery-queue-"
                    + Host.Clock.Now.ToString("yyyy-MM-dd", Fmt.Inv) + ".csv" })
            {
                if (sf.ShowDialog(this) != DialogResult.OK) return;
                // A write failure is logged and shown, and the queue stays open.
                try
                {
                    DeliveryDue.WriteCsv(sf.FileName, _open);
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    BigMsg.Error(this, ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Fill runs even after a failed save, so the list reloads what the store holds and not the
        /// in-memory edit.
        /// </summary>
        private void Save(HeldOrder h)
        {
            try { Store.SaveHeld(h); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Fill();
        }

        /// <summary>
        /// One tap moves the order forward: new -> preparing -> out.
        /// </summary>
        private void Next()
        {
            // Moves the status forward one step; for example an empty status is read as "new" and
            // becomes "preparing". Any status other than new or preparing, including "out", is
            // left alone.
            HeldOrder h = Sel();
            if (h == null) return;
            string status = h.Order.Status.Length == 0 ? "new" : h.Order.Status;
            string to = status == "new" ? "preparing"
                : (status == "preparing" ? "out" : "");
            // OrderStatus.CanMove can still refuse a step; then nothing is changed or saved.
            if (to.Length == 0 || !OrderStatus.CanMove(status, to)) return;
            h.Order.Status = to;
            // OutAt is stamped only the first time the order goes out, so an earlier value is
            // kept.
            if (to == "out" && h.Order.OutAt.Length == 0)
                h.Order.OutAt = Stamps.Iso(Host.Clock.NowOffset);
            Save(h);
        }

        /// <summary>
        /// Opens a small picker with a "no driver" button and one button per active driver. Closing
        /// it without a choice leaves picked null and changes nothing; "" means clear the driver.
        /// </summary>
        private void Assign()
        {
            HeldOrder h = Sel();
            if (h == null || !DeliveryStore.Desk) return;
            List<Driver> drivers = DeliveryStore.Drivers();
            string picked = null;
            using (var f = new Form())
            {
                Ui.Setup(f, false);
                f.Text = L.T("dlv_assign");
                // Height grows 50 per button, counting the no-driver button, capped at eight: 3
                // drivers give 120 + 50 × 4 = 320; 20 drivers give 520 and the panel scrolls.
                // Inactive drivers still count toward the height.
                f.ClientSize = new Size(420, 120 + 50 * Math.Min(8, drivers.Count + 1));
                var list = new FlowLayoutPanel { Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown, AutoScroll = true };
                Button none = Ui.Btn(L.T("dlv_no_driver"), 12f, Ui.Gray, Color.White,
                    delegate { picked = "" ; f.Close(); });
                none.Size = new Size(380, 44);
                list.Controls.Add(none);
                foreach (Driver d in drivers)
                {
                    if (!d.Active) continue;
                    Driver local = d;
                    Button b = Ui.Btn(d.Name, 12f, Ui.Blue, Color.White,
                        delegate { picked = local.Id; f.Close(); });
                    b.Size = new Size(380, 44);
                    list.Controls.Add(b);
                }
                f.Controls.Add(list);
                f.ShowDialog(this);
                if (picked == null) return;
                // An id Driver.Find does not return, including "", clears both the driver id and
                // name.
                Driver chosen = Driver.Find(drivers, picked);
                h.Order.DriverId = chosen == null ? "" : chosen.Id;
                h.Order.DriverName = chosen == null ? "" : chosen.Name;
            }
            // Reached only after a choice, since the early return inside the using skips it.
            Save(h);
        }

        /// <summary>
        /// A parcel a customer refused or is unreachable for is dropped from the
        /// queue.
        /// </summary>
        private void Returned()
        {
            HeldOrder h = Sel();
            if (h == null) return;
            // The held_delete check via Ui.Require and then a confirmation must both pass before
            // the order is deleted.
            if (!Ui.Require(this, "held_delete")) return;
            if (!BigMsg.Confirm(this, L.T("dlv_return_ask"))) return;
            try
            {
                // The held order is deleted by its number, and the log line records its channel
                // and driver.
                Store.DeleteHeld(h.No);
                Store.Log("delivery: order " + h.No + " returned (" + h.Order.Channel
                    + ", " + h.Order.DriverName + ")");
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // Runs whether or not the delete succeeded.
            Fill();
        }
    }

    /// <summary>
    /// End-of-shift reconciliation with one driver.
    /// </summary>
    public class DriverSettleForm : Form
    {
        /// <summary>
        /// Each row's Tag holds a DriverRow; Sel casts it directly, since every row here has one.
        /// </summary>
        private readonly ListView _lv;
        /// <summary>
        /// Filled with the driver's Float when a row is picked; the user may change it before
        /// Settle parses it.
        /// </summary>
        private readonly TextBox _float = new TextBox();
        private readonly TextBox _counted = new TextBox();
        private readonly Label _sum = new Label();
        private List<DriverRow> _rows = new List<DriverRow>();

        /// <summary>
        /// The order of checks is licence, then cloud mode, then the drawer permission; any failure
        /// returns without showing the form.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            if (!License.Allows("dlv_drivers"))
            {
                License.ShowLocked(owner, "dlv_drivers");
                return;
            }
            if (Store.CloudMode)
            {
                CloudLink.OpenWeb(owner, "delivery/settle");
                return;
            }
            if (!Ui.Require(owner, "drawer")) return;
            using (var f = new DriverSettleForm()) f.ShowDialog(owner);
        }

        public DriverSettleForm()
        {
            Ui.Setup(this, true);
            Text = L.T("dlv_settle");

            var rows = Ui.Table(1, 4);
            // Four rows: title, driver list, float/counted/expected bar, action buttons.
            Ui.Rows(rows, new float[] { 50, -100, 56, 64 });
            rows.Padding = new Padding(8);
            rows.Controls.Add(Ui.Lbl(L.T("dlv_settle"), 16f, true,
                ContentAlignment.MiddleLeft), 0, 0);

            _lv = Ui.BigList(12f, 40);
            _lv.Columns.Add(L.T("dlv_driver"), 240);
            _lv.Columns.Add(L.T("dlv_settle_orders"), 220);
            _lv.Columns.Add(L.T("dlv_outstanding"), 180);
            _lv.Columns.Add(L.T("dlv_base"), 140);
            _lv.Columns.Add(L.T("dlv_settled"), 160);
            _lv.Dock = DockStyle.Fill;
            // Picking a driver fills the float and the expected amount, and clears the counted
            // box.
            _lv.SelectedIndexChanged += delegate { Picked(); };
            rows.Controls.Add(_lv, 0, 1);

            var bar = Ui.Table(5, 1);
            Ui.Cols(bar, new float[] { -16, -18, -16, -18, -32 });
            bar.Controls.Add(Ui.Lbl(L.T("dlv_float"), 11f, true,
                ContentAlignment.MiddleRight), 0, 0);
            _float.Dock = DockStyle.Fill; _float.Font = Ui.F(13f, false);
            bar.Controls.Add(_float, 1, 0);
            bar.Controls.Add(Ui.Lbl(L.T("dlv_counted"), 11f, true,
                ContentAlignment.MiddleRight), 2, 0);
            _counted.Dock = DockStyle.Fill; _counted.Font = Ui.F(13f, false);
            bar.Controls.Add(_counted, 3, 0);
            _sum.Dock = DockStyle.Fill; _sum.Font = Ui.F(11f, true);
            _sum.TextAlign = ContentAlignment.MiddleLeft;
            bar.Controls.Add(_sum, 4, 0);
            rows.Controls.Add(bar, 0, 2);

            var actions = Ui.Table(2, 1);
            Ui.Cols(actions, new float[] { -60, -40 });
            Button settle = Ui.Btn(L.T("dlv_settle_btn"), 13f, Ui.Green, Color.White,
                delegate { Settle(); });
            settle.Dock = DockStyle.Fill;
            actions.Controls.Add(settle, 0, 0);
            Button close = Ui.Btn(L.T("close"), 13f, Ui.Red, Color.White,
                delegate { Close(); });
            close.Dock = DockStyle.Fill;
            actions.Controls.Add(close, 1, 0);
            CancelButton = close;
            rows.Controls.Add(actions, 0, 3);

            Controls.Add(rows);
            Fill();
        }

        private void Fill()
        {
            List<DriverSettlement> all;
            // DriverRows supplies the drivers that have delivery activity.
            _rows = DeliveryStore.DriverRows(out all);

            // A driver with no delivery sales still appears.
            List<Driver> drivers = DeliveryStore.Drivers();
            // Every known driver without such a row gets an empty one, so each driver can be
            // listed; the lookup matches on DriverId.
            foreach (Driver d in drivers)
            {
                if (_rows.Find(delegate (DriverRow r) { return r.DriverId == d.Id; }) == null)
                    _rows.Add(new DriverRow { DriverId = d.Id, Name = d.Name });
            }

            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (DriverRow r in _rows)
            {
                // The base column shows the driver's Float, or zero when the row's driver is not
                // in the driver list.
                Driver d = Driver.Find(drivers, r.DriverId);
                var li = new ListViewItem(r.Name);
                li.SubItems.Add(r.Unsettled.Count.ToString(Fmt.Inv));
                li.SubItems.Add(Fmt.Money(Money.FromMinor(r.Outstanding)));
                li.SubItems.Add(Fmt.Money(d != null ? d.Float : 0m));
                li.SubItems.Add(Fmt.Money(Money.FromMinor(r.Settled)));
                li.Tag = r;
                _lv.Items.Add(li);
            }
            _lv.EndUpdate();
            // The expected text is cleared because the rebuilt list has no selection.
            _sum.Text = "";
        }

        private DriverRow Sel()
        {
            return _lv.SelectedItems.Count > 0 ? (DriverRow)_lv.SelectedItems[0].Tag : null;
        }

        private void Picked()
        {
            DriverRow r = Sel();
            if (r == null) return;
            // Looks the driver up again from DeliveryStore.Drivers() rather than the list Fill
            // used.
            Driver d = Driver.Find(DeliveryStore.Drivers(), r.DriverId);
            decimal load = d != null ? d.Float : 0m;
            _float.Text = Fmt.Money(load);
            _counted.Text = "";
            // What the hand should hold: the outstanding amount plus the float.
            _sum.Text = L.T("dlv_expected") + ": "
                + Fmt.Money(Money.FromMinor(r.Outstanding) + load);
        }

        /// <summary>
        /// Records one settlement for the selected driver from the float and the counted cash, then
        /// reports the variance.
        /// </summary>
        private void Settle()
        {
            DriverRow r = Sel();
            if (r == null) return;
            // A driver with nothing unsettled gets a message, and no settlement is written.
            if (r.Unsettled.Count == 0)
            {
                BigMsg.Info(this, L.T("dlv_settle_none"));
                return;
            }
            // -1 is the fallback for unreadable input, so a negative result means a bad or
            // negative entry in either box; focus goes to the counted box in both cases.
            decimal load = Fmt.ParseMoney(_float.Text, -1);
            decimal handed = Fmt.ParseMoney(_counted.Text, -1);
            if (load < 0 || handed < 0) { _counted.Focus(); return; }

            DriverSettlement row = DeliveryMath.Settle(r, load, handed,
                Session.Name, "", Host.Clock.NowOffset);
            // If appending fails, the error is shown and the list is not refreshed.
            try { DeliveryStore.AppendSettlement(row); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }

            // The amount is shown without a sign, followed by "short" when negative and "over"
            // when positive; a zero variance shows just the amount.
            string verdict = Fmt.Money(Math.Abs(row.Variance))
                + (row.Variance < 0 ? " " + L.T("dlv_short")
                    : (row.Variance > 0 ? " " + L.T("dlv_over") : ""));
            BigMsg.Info(this, L.T("dlv_settled") + ": " + row.DriverName + "\n"
                + L.T("dlv_collected") + ": " + Fmt.Money(row.Collected)
                + "  ·  " + L.T("dlv_counted") + ": " + Fmt.Money(row.Counted)
                + "\n" + L.T("dlv_variance") + ": " + verdict);
            // Rebuilding the rows also clears the selection and the expected text.
            Fill();
        }
    }

    /// <summary>
    /// Delivery totals for a range: by channel, by type, by driver, and the
    /// money the food service app owes on each channel.
    /// </summary>
    public class DeliveryReportForm : Form
    {
        /// <summary>
        /// One list per grouping: channel, type and driver.
        /// </summary>
        private readonly ListView _ch;
        private readonly ListView _ty;
        private readonly ListView _dr;

        /// <summary>
        /// The order of checks is the feat_delivery licence, then cloud mode, then the
        /// money_reports permission.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            if (!License.Allows("feat_delivery"))
            {
                License.ShowLocked(owner, "feat_delivery");
                return;
            }
            if (Store.CloudMode)
            {
                CloudLink.OpenWeb(owner, "reports/channels");
                return;
            }
            if (!Ui.Require(owner, "money_reports")) return;
            using (var f = new DeliveryReportForm()) f.ShowDialog(owner);
        }

        private readonly DateTimePicker _from = new DateTimePicker();
        private readonly DateTimePicker _to = new DateTimePicker();
        private readonly Label _tot = new Label();

        public DeliveryReportForm()
        {
            Ui.Setup(this, true);
            Text = L.T("dlv_report");

            var rows = Ui.Table(1, 6);
            // Six rows: toolbar, totals line, channel list, type list, driver list and an empty
            // last row.
            Ui.Rows(rows, new float[] { 56, 40, -38, -34, -28, 0 });
            rows.Padding = new Padding(8);

            var bar = Ui.Table(6, 1);
            Ui.Cols(bar, new float[] { -14, -14, -18, -18, -16, -20 });
            // Sets both pickers to today and reruns.
            Button day = Ui.Btn(L.T("acc_day"), 11f, Ui.Blue, Color.White,
                delegate { _to.Value = _from.Value = Host.Clock.Now.Date; Run(); });
            day.Dock = DockStyle.Fill;
            bar.Controls.Add(day, 0, 0);
            // Runs from the first of the current month through today.
            Button month = Ui.Btn(L.T("tax_this_month"), 11f, Ui.Blue, Color.White, delegate
            {
                DateTime n = Host.Clock.Now.Date;
                _from.Value = new DateTime(n.Year, n.Month, 1);
                _to.Value = n;
                Run();
            });
            month.Dock = DockStyle.Fill;
            bar.Controls.Add(month, 1, 0);
            _from.Dock = DockStyle.Fill; _from.Format = DateTimePickerFormat.Short;
            _from.Font = Ui.F(12f, false);
            bar.Controls.Add(_from, 2, 0);
            _to.Dock = DockStyle.Fill; _to.Format = DateTimePickerFormat.Short;
            _to.Font = Ui.F(12f, false);
            bar.Controls.Add(_to, 3, 0);
            Button show = Ui.Btn(L.T("acc_show"), 11f, Ui.Green, Color.White,
                delegate { Run(); });
            show.Dock = DockStyle.Fill;
            bar.Controls.Add(show, 4, 0);
            Button close = Ui.Btn(L.T("close"), 12f, Ui.Red, Color.White,
                delegate { Close(); });
            close.Dock = DockStyle.Fill;
            bar.Controls.Add(close, 5, 0);
            CancelButton = close;
            rows.Controls.Add(bar, 0, 0);

            _tot.Dock = DockStyle.Fill; _tot.Font = Ui.F(12f, true);
            _tot.TextAlign = ContentAlignment.MiddleLeft;
            rows.Controls.Add(_tot, 0, 1);

            _ch = List(L.T("dlv_channel"));
            rows.Controls.Add(_ch, 0, 2);
            _ty = List(L.T("dlv_type"));
            rows.Controls.Add(_ty, 0, 3);
            // Column order must match the amounts Run adds: driver, orders, sales, cash (under the
            // collected heading), fees, outstanding, variance.
            _dr = Ui.BigList(11f, 30); _dr.Dock = DockStyle.Fill;
            foreach (string head in new string[] { "dlv_driver", "dlv_r_orders", "dlv_r_sales",
                "dlv_collected", "dlv_r_fees", "dlv_outstanding", "dlv_variance" })
                _dr.Columns.Add(L.T(head), 150);
            rows.Controls.Add(_dr, 0, 4);
            // Away from the desk the driver table is collapsed.
            if (!DeliveryStore.Desk) rows.RowStyles[4].Height = 0;

            Controls.Add(rows);
            // The form opens on today's range.
            _to.Value = _from.Value = Host.Clock.Now.Date;
            Run();
        }

        /// <summary>
        /// Seven columns, matching what Item writes: name, orders, sales, average, commission, net,
        /// fees.
        /// </summary>
        private static ListView List(string first)
        {
            var l = Ui.BigList(11f, 30);
            l.Dock = DockStyle.Fill;
            l.Columns.Add(first, 240);
            foreach (string head in new string[] { "dlv_r_orders", "dlv_r_sales",
                "dlv_r_avg", "dlv_r_comm", "dlv_r_net", "dlv_r_fees" })
                l.Columns.Add(L.T(head), 130);
            return l;
        }

        /// <summary>
        /// Replaces the rows of lv and adds a bold total row from DeliveryMath.Total over the same
        /// rows, even when the list is empty.
        /// </summary>
        private static void Put(ListView lv, List<DeliveryRow> rows)
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (DeliveryRow r in rows) lv.Items.Add(Item(r.Name, r));
            // A total row over the listed rows.
            ListViewItem total = Item(L.T("dlv_r_total"), DeliveryMath.Total(rows));
            total.Font = Ui.F(11f, true);
            lv.Items.Add(total);
            lv.EndUpdate();
        }

        /// <summary>
        /// The order count first, then the five amounts in the order of the headers, each passed
        /// through Money.FromMinor and Fmt.Money.
        /// </summary>
        private static ListViewItem Item(string name, DeliveryRow r)
        {
            var li = new ListViewItem(name);
            li.SubItems.Add(r.Orders.ToString(Fmt.Inv));
            foreach (long amt in new long[] { r.Sales, r.Average, r.Commission, r.Net, r.Fees })
                li.SubItems.Add(Fmt.Money(Money.FromMinor(amt)));
            return li;
        }

        /// <summary>
        /// Reads the pickers as dates only; a reversed range is swapped for the query, so the 10th
        /// to the 3rd loads the 3rd to the 10th, while the pickers keep their values.
        /// </summary>
        private void Run()
        {
            DateTime from = _from.Value.Date, to = _to.Value.Date;
            if (to < from) { DateTime s = to; to = from; from = s; }
            List<Sale> sales = Store.LoadSales(from, to);
            List<DeliveryRow> ch = DeliveryMath.ByChannel(sales, DeliveryStore.Channels(), L.Locale);
            List<DeliveryRow> ty = DeliveryMath.ByType(sales);
            foreach (DeliveryRow r in ty)
                r.Name = r.Key.Length == 0 ? L.T("dlv_type_none") : L.T("dlv_type_" + r.Key);
            Put(_ch, ch);
            Put(_ty, ty);

            // Owes = what the channel collected minus what it pays to be sold
            // on.
            DeliveryRow total = DeliveryMath.Total(ch);

            // The same total summed from the daily rollup's deltas; a match is
            // shown next to the totals.
            long owned = 0;
            // This sums every loaded sale, while total.Sales comes from the channel rows; the tick
            // appears only when the two are equal.
            foreach (Sale s in sales) owned += RollupDelta.Of(s).Sales;
            _tot.Text = L.T("dlv_r_sales") + ": " + Fmt.Money(Money.FromMinor(total.Sales))
                + "   ·   " + L.T("dlv_r_fees") + ": "
                + Fmt.Money(Money.FromMinor(total.Fees))
                + "   ·   " + L.T("dlv_r_app_owes") + ": "
                + Fmt.Money(Money.FromMinor(total.Collected - total.Commission))
                + (owned == total.Sales ? "   ✓ " + L.T("dlv_r_matches") : "");

            _dr.BeginUpdate();
            _dr.Items.Clear();
            // Driver rows are filled only at the desk; elsewhere the list stays empty in its
            // collapsed row.
            if (DeliveryStore.Desk)
                foreach (DriverRow r in DeliveryMath.Drivers(sales,
                    DeliveryStore.LoadSettlements(), DeliveryStore.Drivers()))
                {
                    var li = new ListViewItem(r.Name);
                    li.SubItems.Add(r.Orders.ToString(Fmt.Inv));
                    foreach (long amt in new long[] { r.Sales, r.Cash, r.Fees,
                        r.Outstanding, r.Variance })
                        li.SubItems.Add(Fmt.Money(Money.FromMinor(amt)));
                    _dr.Items.Add(li);
                }
            _dr.EndUpdate();
        }
    }
}
