/*
 * Lets an admin edit delivery channels, delivery areas, the minimum order, drivers and the store
 * time zone, and saves them as settings. In cloud mode it opens the web settings page instead of
 * the form. The constructor fills three editable grids, a money box and a zone list from
 * DeliveryStore and the current store zone. Save reads each grid back into lists, writes them to
 * settings, changes the zone only when another was picked, and saves the settings once before
 * closing. Drivers are editable and saved only when DeliveryStore.Desk is true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Channels, delivery areas, minimum order, drivers and the store's time zone (admin only).
    public class DeliverySetupForm : Form
    {
        public static void Open(IWin32Window owner)
        {
            // In cloud mode the local admin check is skipped and the web page handles delivery
            // settings.
            if (Store.CloudMode)
            {
                CloudLink.OpenWeb(owner, "settings/delivery");
                return;
            }
            if (!Ui.RequireAdmin(owner)) return;
            using (DeliverySetupForm f = new DeliverySetupForm())
            {
                f.ShowDialog(owner);
            }
        }

        static DataGridView Grid()
        {
            // Each grid lets the user add and delete rows and fills its width with its columns.
            return new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = Ui.F(11), BackgroundColor = Color.White,
                RowTemplate = { Height = 30 } };
        }

        private readonly DataGridView _ch = Grid();
        private readonly DataGridView _ar = Grid();
        private readonly DataGridView _dr = Grid();
        private readonly TextBox _min = new TextBox();
        private readonly ComboBox _tz = new ComboBox();
        /// <summary>
        /// Loaded once when the form is built; Save looks up existing rows in it and appends new
        /// channels to it.
        /// </summary>
        private readonly List<OrderChannel> _channels = DeliveryStore.Channels();

        public DeliverySetupForm()
        {
            Ui.Setup(this, true);
            Text = L.T("dlv_setup").TrimEnd('…');

            TableLayoutPanel panel = Ui.Table(1, 8);
            Ui.Rows(panel, 36, -40, 36, -26, 40, 36, -34, 64);
            panel.Padding = new Padding(8);

            panel.Controls.Add(Ui.Lbl(L.T("dlv_channels"), 13, true, ContentAlignment.MiddleLeft), 0, 0);
            _ch.Columns.Add("code", L.T("dlv_channel"));
            // The channel column is read-only; rows are matched back to channels by the code kept
            // in each row's Tag.
            _ch.Columns[0].ReadOnly = true;
            _ch.Columns.Add("name", L.T("dlv_name"));
            _ch.Columns.Add("comm", L.T("dlv_commission"));
            _ch.Columns.Add(new DataGridViewCheckBoxColumn { Name = "collects", HeaderText = L.T("dlv_ch_collects") });
            _ch.Columns.Add(new DataGridViewCheckBoxColumn { Name = "active", HeaderText = L.T("dlv_active") });
            foreach (OrderChannel ch in _channels)
            {
                int r = _ch.Rows.Add(ch.Shown(L.Locale), ch.Name, ch.Commission.ToString("0.##", Fmt.Inv), ch.AppCollects, ch.Active);
                _ch.Rows[r].Tag = ch.Code;
                // Only app channels can have the collects box ticked.
                if (!ch.App) _ch.Rows[r].Cells[3].ReadOnly = true;
            }
            panel.Controls.Add(_ch, 0, 1);

            panel.Controls.Add(Ui.Lbl(L.T("dlv_areas"), 13, true, ContentAlignment.MiddleLeft), 0, 2);
            _ar.Columns.Add("name", L.T("dlv_area"));
            _ar.Columns.Add("fee", L.T("dlv_fee"));
            _ar.Columns.Add("min", L.T("dlv_min_order"));
            foreach (DeliveryArea a in DeliveryStore.Areas())
            {
                int r = _ar.Rows.Add(a.Name, Fmt.Money(a.Fee), Fmt.Money(a.Min));
                // The area id lives in the row Tag, so editing a name keeps the same area.
                _ar.Rows[r].Tag = a.Id;
            }
            panel.Controls.Add(_ar, 0, 3);

            TableLayoutPanel row = Ui.Table(4, 1);
            Ui.Cols(row, 200, 180, 200, -100);
            row.Controls.Add(Ui.Lbl(L.T("dlv_min_order"), 11, true, ContentAlignment.MiddleLeft), 0, 0);
            _min.Text = Fmt.Money(DeliveryStore.MinOrder());
            _min.Font = Ui.F(12);
            _min.Width = 160;
            row.Controls.Add(_min, 1, 0);
            row.Controls.Add(Ui.Lbl(L.T("dlv_store_tz"), 11, true, ContentAlignment.MiddleLeft), 2, 0);
            _tz.DropDownStyle = ComboBoxStyle.DropDownList;
            _tz.Font = Ui.F(11);
            _tz.Dock = DockStyle.Fill;
            _tz.RightToLeft = RightToLeft.No;
            TimeZoneInfo now = DeliveryDue.Zone();
            // Lists every system zone and selects the current store zone; if it is not among them,
            // nothing is selected and Save leaves the zone alone.
            foreach (TimeZoneInfo z in TimeZoneInfo.GetSystemTimeZones())
            {
                int i = _tz.Items.Add(new ZoneItem(z));
                if (z.Id == now.Id) _tz.SelectedIndex = i;
            }
            row.Controls.Add(_tz, 3, 0);
            panel.Controls.Add(row, 0, 4);

            // Without Desk the drivers header shows the lock text and the grid below is disabled.
            panel.Controls.Add(Ui.Lbl(L.T("dlv_drivers") + (DeliveryStore.Desk ? "" : "  🔒 " + License.LockedText("dlv_drivers")),
                13, true, ContentAlignment.MiddleLeft), 0, 5);
            _dr.Columns.Add("name", L.T("dlv_name"));
            _dr.Columns.Add("phone", L.T("dlv_phone"));
            _dr.Columns.Add("float", L.T("dlv_change_float"));
            _dr.Columns.Add(new DataGridViewCheckBoxColumn { Name = "rider", HeaderText = L.T("dlv_rider") });
            _dr.Columns.Add(new DataGridViewCheckBoxColumn { Name = "active", HeaderText = L.T("dlv_active") });
            foreach (Driver d in DeliveryStore.Drivers())
            {
                // A driver's rider box is ticked only when its kind is exactly "rider".
                int r = _dr.Rows.Add(d.Name, d.Phone, Fmt.Money(d.Float), d.Kind == "rider", d.Active);
                _dr.Rows[r].Tag = d.Id;
            }
            _dr.Enabled = DeliveryStore.Desk;
            panel.Controls.Add(_dr, 0, 6);

            TableLayoutPanel bar = Ui.Table(3, 1);
            Ui.Cols(bar, -50, -20, -30);
            Button save = Ui.Btn(L.T("save"), 13, Ui.Green, Color.White, delegate { Save(); });
            save.Dock = DockStyle.Fill;
            bar.Controls.Add(save, 0, 0);
            Button help = Ui.Btn("?", 13, Ui.Blue, Color.White, delegate { BigMsg.Info(this, L.T("dlv_help")); });
            help.Dock = DockStyle.Fill;
            bar.Controls.Add(help, 1, 0);
            Button close = Ui.Btn(L.T("close"), 13, Ui.Red, Color.White, delegate { Close(); });
            close.Dock = DockStyle.Fill;
            bar.Controls.Add(close, 2, 0);
            CancelButton = close;
            panel.Controls.Add(bar, 0, 7);

            Controls.Add(panel);
        }

        /// <summary>
        /// Turns a cell value into trimmed invariant text, with null as an empty string.
        /// </summary>
        static string Str(object v) { return v == null ? "" : Convert.ToString(v, Fmt.Inv).Trim(); }
        /// <summary>
        /// Only a boxed true counts as on; null or any non-bool value is off.
        /// </summary>
        static bool On(object v) { return v is bool && (bool)v; }

        void Save()
        {
            List<OrderChannel> kept = new List<OrderChannel>();
            foreach (DataGridViewRow row in _ch.Rows)
            {
                // The grid's blank new-entry row is skipped in every loop.
                if (row.IsNewRow) continue;
                string code = row.Tag as string;
                OrderChannel ch = code == null ? null : OrderChannels.Find(_channels, code);
                // A row with no Tag, or a code no longer found, becomes a new app channel coded
                // from its name, and the Tag is set so a second Save finds it.
                if (ch == null)
                {
                    // The name comes from the name cell, or from the channel cell when that is
                    // blank, cut to 40 characters; rows left without a name are dropped.
                    string name = OrderInfo.Cut(Str(row.Cells[1].Value).Length > 0 ? Str(row.Cells[1].Value) : Str(row.Cells[0].Value), 40);
                    if (name.Length == 0) continue;
                    ch = new OrderChannel { Code = OrderChannels.NewCode(_channels, name), App = true };
                    _channels.Add(ch);
                    row.Tag = ch.Code;
                }
                ch.Name = OrderInfo.Cut(Str(row.Cells[1].Value), 40);
                ch.Commission = OrderInfo.Pct(Str(row.Cells[2].Value));
                // Collects stays false for non-app channels even if the cell was ticked.
                ch.AppCollects = ch.App && On(row.Cells[3].Value);
                ch.Active = On(row.Cells[4].Value);
                // Only channels still shown in the grid go into kept, which is what gets saved.
                kept.Add(ch);
            }
            List<DeliveryArea> areas = new List<DeliveryArea>();
            foreach (DataGridViewRow row in _ar.Rows)
            {
                if (row.IsNewRow) continue;
                // Area rows with a blank name are dropped.
                if (Str(row.Cells[0].Value).Length == 0) continue;
                areas.Add(new DeliveryArea
                {
                    Id = row.Tag as string ?? Ids.New(),
                    Name = OrderInfo.Cut(Str(row.Cells[0].Value), 80),
                    Fee = Math.Max(0, Fmt.ParseMoney(Str(row.Cells[1].Value), 0)),
                    Min = Math.Max(0, Fmt.ParseMoney(Str(row.Cells[2].Value), 0)),
                });
            }

            Store.Settings.Set("dlv_channels", OrderChannels.ToSetting(Host.Country, kept));
            Store.Settings.Set("dlv_areas", DeliveryArea.ToJson(areas));
            // Stored with up to two decimals in invariant format, so 12.5 is saved as "12.5" and
            // 10 as "10".
            Store.Settings.Set("dlv_min_order", Math.Max(0, Fmt.ParseMoney(_min.Text, 0)).ToString("0.##", Fmt.Inv));
            ZoneItem zone = _tz.SelectedItem as ZoneItem;
            // Only repoint when the admin really chose another zone: saving this form must not
            // silently unpin a store that was left on the computer clock.
            if (zone != null && zone.Zone.Id != DeliveryDue.Zone().Id)
            {
                // The log keeps the old zone, the new zone and the user who changed it.
                Store.Log("delivery: store time zone " + DeliveryDue.Zone().Id + " -> " + zone.Zone.Id + " by " + Session.Name);
                Store.Settings.Set("store_tz", zone.Zone.Id);
            }
            // Without Desk the saved drivers setting is not rewritten.
            if (DeliveryStore.Desk)
            {
                List<Driver> drivers = new List<Driver>();
                foreach (DataGridViewRow row in _dr.Rows)
                {
                    if (row.IsNewRow) continue;
                    // Driver rows with a blank name are dropped, and each kept row is cut to 60
                    // characters for the name and 32 for the phone.
                    if (Str(row.Cells[0].Value).Length == 0) continue;
                    drivers.Add(new Driver
                    {
                        Id = row.Tag as string ?? Ids.New(),
                        Name = OrderInfo.Cut(Str(row.Cells[0].Value), 60),
                        Phone = OrderInfo.Cut(Str(row.Cells[1].Value), 32),
                        Float = Math.Max(0, Fmt.ParseMoney(Str(row.Cells[2].Value), 0)),
                        Kind = On(row.Cells[3].Value) ? "rider" : "staff",
                        Active = row.Cells[4].Value == null || On(row.Cells[4].Value),
                    });
                }
                Store.Settings.Set("dlv_drivers", Driver.ToJson(drivers));
            }
            // All the settings above are saved together once, and the form then closes.
            Store.Settings.Save();
            Close();
        }

        sealed class ZoneItem
        {
            public readonly TimeZoneInfo Zone;
            public ZoneItem(TimeZoneInfo z) { Zone = z; }
            /// <summary>
            /// The combo box shows each zone by its display name.
            /// </summary>
            public override string ToString() { return Zone.DisplayName; }
        }
    }
}
