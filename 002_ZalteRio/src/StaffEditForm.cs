/*
 * Edits one staff member, or creates one when null is passed, and writes it through StaffDesk.Put
 * only when Save passes its checks. The constructor builds the controls and then calls LoadFields
 * to copy the member's values in. PIN and card changes go into private copies of the salt and
 * hashes, and Save writes these onto the member together with the other fields. Save runs all its
 * checks before it changes the member. The pay fields are checked and written only when
 * 'staff_pay' is licensed at save time; otherwise the member's schedule, salary and commission
 * keep their values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio {
    // One employee's card. Adding a new one uses this too, since the fields are the same.
    // It holds name, phone, role and start date, then the user and driver links, then
    // the login: a PIN typed twice, or a card read by tapping it. Salary, commission and
    // the weekly schedule are turned off when 'staff_pay' is not licensed.
    //
    // Nothing is stored until Save is pressed. Saved is true when it was.
    public class StaffEditForm : Form {
        private readonly TextBox _name = new TextBox();
        private readonly TextBox _phone = new TextBox();
        private readonly TextBox _role = new TextBox();
        private readonly TextBox _start = new TextBox();
        private readonly ComboBox _user = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox _driver = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox _active = new CheckBox();
        private readonly TextBox _salary = new TextBox();
        private readonly TextBox _comm = new TextBox();
        /// <summary>
        /// Indexed by DayOfWeek number (0 is Sunday), not by position in the grid, so LoadFields
        /// and Save can use ScheduleDay.Day directly.
        /// </summary>
        private readonly TextBox[] _from = new TextBox[7], _to = new TextBox[7];
        private readonly Label _pinState = new Label();
        private readonly Label _cardState = new Label();
        private readonly Label _err = new Label();
        private readonly StaffMember _m;
        private readonly bool _new;
        /// <summary>
        /// Pending login values, changed by SetPin, SetCard or the clear buttons and shown by
        /// ShowStates. They are copied onto the member only in Save, and an empty hash means not
        /// set.
        /// </summary>
        private string _pinSalt, _pinHash, _cardHash;

        public bool Saved;

        /// <summary>
        /// Shows the form modally and returns whether a save happened; the using block disposes the
        /// form once the dialog returns.
        /// </summary>
        public static bool Edit(IWin32Window owner, StaffMember m) {
            using (StaffEditForm f = new StaffEditForm(m)) {
                f.ShowDialog(owner);
                return f.Saved;
            }
        }

        public StaffEditForm(StaffMember m) {
            // A null member means a new one. It gets a fresh id here, so the card and user checks
            // in SetCard and Save can tell it apart from the others.
            _new = m == null;
            _m = m ?? new StaffMember { Id = Ids.New() };
            _pinSalt = _m.PinSalt;
            _pinHash = _m.PinHash;
            _cardHash = _m.CardHash;
            bool pay = License.Allows("staff_pay");

            Ui.Setup(this, false);
            Text = L.T(_new ? "stf_add" : "stf_edit");
            BackColor = Ui.Panel;
            ClientSize = new Size(840, 640);
            Padding = new Padding(12);

            TableLayoutPanel t = Ui.Table(4, 11);
            Ui.Cols(t, -20f, -30f, -20f, -30f);
            Ui.Rows(t, 46f, 46f, 46f, 46f, 46f, 46f, 34f, 160f, -100f, 28f, 58f);
            Pair(t, 0, "name", _name, "stf_phone", _phone);
            // The picker starts from the typed date if it parses, or else from today. A returned
            // MinValue clears the box, and a cancelled pick (null) leaves it as it was.
            Button pickDate = Ui.Btn("…", 11f, Ui.Gray, Color.White,
                (a, b) => {
                    DateTime? d = DatePickForm.Ask(this, L.T("stf_start"),
                        Fmt.ParseDate(_start.Text) == DateTime.MinValue ? Host.Clock.Now.Date : Fmt.ParseDate(_start.Text), true);
                    if (d.HasValue) _start.Text = d.Value == DateTime.MinValue ? "" : Fmt.Date(d.Value);
                });
            pickDate.Dock = DockStyle.Fill;
            TableLayoutPanel startLine = StaffUi.Line(2);
            Ui.Cols(startLine, -100f, 44f);
            _start.Dock = DockStyle.Fill;
            _start.Font = Ui.F(12f, false);
            _start.RightToLeft = RightToLeft.No;
            startLine.Controls.Add(_start, 0, 0);
            startLine.Controls.Add(pickDate, 1, 0);
            startLine.Margin = new Padding(3, 6, 3, 6);
            Pair(t, 1, "role", _role, "stf_start", startLine);
            // The login user: nobody, or one from the user list. Inactive ones stay out: they cannot sign in.
            _user.Items.Add(new Item("", L.T("stf_none")));
            foreach (User u in Store.Users) if (u.Active) _user.Items.Add(new Item(u.Id, u.Name));
            _driver.Items.Add(new Item("", L.T("stf_none")));
            foreach (Driver d in DeliveryStore.Drivers()) _driver.Items.Add(new Item(d.Id, d.Name));
            // With no drivers only the none item exists, so the box is disabled.
            _driver.Enabled = _driver.Items.Count > 1;
            Pair(t, 2, "stf_user", _user, "stf_driver", _driver);
            _active.Text = L.T("stf_active");
            _active.Font = Ui.F(11.5f, false);
            _active.Dock = DockStyle.Fill;
            _active.Checked = _m.Active;
            t.Controls.Add(_active, 1, 3);
            t.Controls.Add(StaffUi.Lbl("stf_pin"), 2, 3);
            // Clearing only empties the pending copies; the member keeps its PIN or card until
            // Save.
            t.Controls.Add(Triple(_pinState,
                StaffUi.Btn("stf_set", Ui.Blue, (a, b) => SetPin()),
                StaffUi.Btn("stf_clear", Ui.Gray, (a, b) => { _pinSalt = ""; _pinHash = ""; ShowStates(); })), 3, 3);
            t.Controls.Add(StaffUi.Lbl("stf_card"), 2, 4);
            t.Controls.Add(Triple(_cardState,
                StaffUi.Btn("stf_set", Ui.Blue, (a, b) => SetCard()),
                StaffUi.Btn("stf_clear", Ui.Gray, (a, b) => { _cardHash = ""; ShowStates(); })), 3, 4);
            Pair(t, 5, "stf_salary", _salary, "stf_own_pct", _comm);
            _salary.Enabled = _comm.Enabled = pay;

            Label schedHd = Ui.Lbl(L.T("stf_schedule"), 11f, true, ContentAlignment.MiddleLeft);
            schedHd.AutoEllipsis = true;
            t.Controls.Add(schedHd, 0, 6);
            t.SetColumnSpan(schedHd, 4);
            TableLayoutPanel grid = Ui.Table(6, 4);
            Ui.Cols(grid, -18f, -16f, -16f, -18f, -16f, -16f);
            Ui.Rows(grid, -25f, -25f, -25f, -25f);
            // FirstDayOfWeek numbers Sunday as 0, the same as DayOfWeek and the _from and _to
            // indexes.
            int first = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            for (int i = 0; i < 7; i++) {
                int day = (first + i) % 7;            // Sunday first only where that is the country's way
                // The first four days fill rows 0-3 of the left band (columns 0-2), and the last
                // three fill rows 0-2 of the right band (columns 3-5). With Monday first, i=0 is
                // day 1 at row 0 on the left, and i=6 is day (1+6)%7=0, Sunday, at row 2 on the
                // right.
                int band = i < 4 ? 0 : 3;
                int at = i < 4 ? i : i - 4;
                Label name = Ui.Lbl(DayName(day), 10.5f, false, ContentAlignment.MiddleLeft);
                name.AutoEllipsis = true;
                grid.Controls.Add(name, band, at);
                _from[day] = TimeBox();
                _to[day] = TimeBox();
                _from[day].Enabled = _to[day].Enabled = pay;
                grid.Controls.Add(_from[day], band + 1, at);
                grid.Controls.Add(_to[day], band + 2, at);
            }
            t.Controls.Add(grid, 0, 7);
            t.SetColumnSpan(grid, 4);

            // Without the pay license the note shows the lock text in red instead of the schedule
            // hint.
            Label payNote = Ui.WrapLbl(pay ? L.T("stf_schedule_hint") : "\U0001F512 " + License.LockedText("staff_pay"), 10f, !pay, ContentAlignment.TopLeft);
            payNote.ForeColor = pay ? Ui.Gray : Ui.Red;
            t.Controls.Add(payNote, 0, 8); t.SetColumnSpan(payNote, 4);
            _err.Dock = DockStyle.Fill; _err.ForeColor = Ui.Red;
            _err.Font = Ui.F(10.5f, true); _err.AutoEllipsis = true;
            t.Controls.Add(_err, 0, 9); t.SetColumnSpan(_err, 4);

            TableLayoutPanel buttons = StaffUi.Line(2);
            Ui.Cols(buttons, -60f, -40f);
            buttons.Controls.Add(StaffUi.Btn("save", Ui.Green, (a, b) => Save()), 0, 0);
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, (a, b) => Close());
            buttons.Controls.Add(cancel, 1, 0);
            t.Controls.Add(buttons, 0, 10);
            t.SetColumnSpan(buttons, 4);
            Controls.Add(t);
            CancelButton = cancel;
            LoadFields();
        }

        // The name of the day in the program's language, not the computer's.
        public static string DayName(int day) {
            // Arabic maps to ar-EG only for that exact locale and to ar-AE otherwise. hi, ur, ml
            // and bn map to their country cultures, and anything else uses en-US. The day number
            // is cast to DayOfWeek, so 0 is Sunday.
            CultureInfo c = CultureInfo.GetCultureInfo(L.IsArabic ? (L.Locale == "ar-EG" ? "ar-EG" : "ar-AE")
                : (L.Locale == "hi" ? "hi-IN" : L.Locale == "ur" ? "ur-PK" : L.Locale == "ml" ? "ml-IN" : L.Locale == "bn" ? "bn-BD" : "en-US"));
            return c.DateTimeFormat.GetDayName((DayOfWeek)day);
        }

        private static TextBox TimeBox() {
            return new TextBox {
                Dock = DockStyle.Fill, Font = Ui.F(11f, false),
                RightToLeft = RightToLeft.No, TextAlign = HorizontalAlignment.Center,
                Margin = new Padding(3, 4, 3, 4)
            };
        }

        private static void Pair(TableLayoutPanel t, int row, string l1, Control c1, string l2, Control c2) {
            t.Controls.Add(StaffUi.Lbl(l1), 0, row);
            c1.Dock = DockStyle.Fill;
            // A nested panel such as the start-date line keeps its own font and margin.
            if (!(c1 is TableLayoutPanel)) { c1.Font = Ui.F(12f, false); c1.Margin = new Padding(3, 8, 3, 6); }
            t.Controls.Add(c1, 1, row);
            t.Controls.Add(StaffUi.Lbl(l2), 2, row);
            c2.Dock = DockStyle.Fill;
            if (!(c2 is TableLayoutPanel)) { c2.Font = Ui.F(12f, false); c2.Margin = new Padding(3, 8, 3, 6); }
            t.Controls.Add(c2, 3, row);
        }

        private static TableLayoutPanel Triple(Label state, Button set, Button clear) {
            TableLayoutPanel t = StaffUi.Line(3);
            Ui.Cols(t, -28f, -36f, -36f);
            set.Font = clear.Font = Ui.F(10f, true);
            state.Dock = DockStyle.Fill;
            state.Font = Ui.F(10.5f, false);
            state.TextAlign = ContentAlignment.MiddleLeft;
            state.AutoEllipsis = true;
            t.Controls.Add(state, 0, 0);
            t.Controls.Add(set, 1, 0);
            t.Controls.Add(clear, 2, 0);
            return t;
        }

        /// <summary>
        /// Selects the item whose id matches, or else the first item, which is the none entry. A
        /// linked user who is inactive is not in the list, so that link shows as none and Save then
        /// stores an empty id.
        /// </summary>
        private static void Pick(ComboBox c, string id) {
            for (int i = 0; i < c.Items.Count; i++) {
                if (((Item)c.Items[i]).Id == id) { c.SelectedIndex = i; return; }
            }
            c.SelectedIndex = 0;
        }

        /// <summary>
        /// Gives an empty id both when nothing is selected and for the none item, so both mean no
        /// link.
        /// </summary>
        private static string IdOf(ComboBox c) {
            Item it = c.SelectedItem as Item;
            return it == null ? "" : it.Id;
        }

        private void LoadFields() {
            _name.Text = _m.Name;
            _phone.Text = _m.Phone;
            _role.Text = _m.Role;
            _start.Text = _m.Start;
            // A salary of zero or less shows as an empty box, which Save stores as 0. Commission
            // uses invariant formatting with up to two decimals, so 12.5 shows as 12.5 and 10 as
            // 10, which matches the invariant parse in Save.
            _salary.Text = _m.Salary > 0 ? Fmt.Money(Money.FromMinor(_m.Salary)) : "";
            _comm.Text = _m.Commission == null ? "" : ((decimal)_m.Commission).ToString("0.##", CultureInfo.InvariantCulture);
            Pick(_user, _m.UserId);
            Pick(_driver, _m.DriverId);
            // Each schedule entry fills the boxes of its day, and days without an entry stay
            // empty.
            foreach (ScheduleDay d in _m.Schedule) {
                _from[d.Day].Text = ScheduleDay.Hm(d.From);
                _to[d.Day].Text = ScheduleDay.Hm(d.To);
            }
            ShowStates();
        }

        private void ShowStates() {
            _pinState.Text = L.T(_pinHash.Length > 0 ? "stf_is_set" : "stf_not_set");
            _cardState.Text = L.T(_cardHash.Length > 0 ? "stf_is_set" : "stf_not_set");
        }

        private void SetPin() {
            // A null answer means the pad was cancelled, and nothing changes. The PIN is asked
            // twice, and both answers must match.
            string a = NumPad.AskText(this, L.T("stf_pin_new"), L.T("stf_pin_rule"), false, null, true);
            if (a == null) return;
            if (!StaffMember.ValidPin(a)) { _err.Text = L.T("stf_pin_rule"); return; }
            string b = NumPad.AskText(this, L.T("stf_pin_again"), "", false, null, true);
            if (b == null) return;
            if (a != b) { _err.Text = L.T("stf_pin_differ"); return; }
            // A throwaway member computes the salt and hash, so the edited member is not changed
            // before Save.
            StaffMember h = new StaffMember();
            h.SetPin(a);
            _pinSalt = h.PinSalt; _pinHash = h.PinHash;
            _err.Text = "";
            ShowStates();
        }

        private void SetCard() {
            string code = CardCaptureForm.Capture(this);
            if (code == null) return;
            // An empty hash from CardHashOf is taken as a card that could not be read.
            string h = StaffMember.CardHashOf("desk", code);
            if (h.Length == 0) { _err.Text = L.T("card_unknown"); return; }
            // A card already given to someone else is refused.
            foreach (StaffMember o in StaffDesk.Load()) {
                // The member's own record and members without a card are skipped, and the stored
                // hashes are compared with SameHex.
                if (o.Id != _m.Id && o.CardHash.Length > 0 && TillSigning.SameHex(o.CardHash, h)) {
                    _err.Text = L.T("stf_err_card_taken", o.Name); return;
                }
            }
            _cardHash = h;
            _err.Text = "";
            ShowStates();
        }

        private void Save() {
            string name = StaffMember.Cut(_name.Text, 60);
            if (name.Length == 0) { _err.Text = L.T("name_needed"); _name.Focus(); return; }
            // An empty start date is allowed. A non-empty one must parse, and it is stored again
            // in Fmt.Date form.
            string start = _start.Text.Trim();
            if (start.Length > 0 && Fmt.ParseDate(start) == DateTime.MinValue) {
                _err.Text = L.T("stf_err_date"); _start.Focus(); return;
            }
            // A login user may belong to only one staff member; the check skips this member's own
            // record by id.
            List<StaffMember> all = StaffDesk.Load();
            string userId = IdOf(_user);
            if (userId.Length > 0) {
                foreach (StaffMember other in all) {
                    if (other.Id != _m.Id && other.UserId == userId) {
                        _err.Text = L.T("stf_err_user_taken", other.Name); return;
                    }
                }
            }
            // The license is read again here, so the pay fields are checked and written only if it
            // still allows them.
            bool pay = License.Allows("staff_pay");
            List<ScheduleDay> days = new List<ScheduleDay>();
            if (pay) {
                for (int day = 0; day < 7; day++) {
                    string f = _from[day].Text.Trim(), to = _to[day].Text.Trim();
                    // A day with both boxes empty is left out of the schedule. Only equal times
                    // are refused, so an end earlier than the start, such as 22:00 to 06:00,
                    // passes this check.
                    if (f.Length == 0 && to.Length == 0) continue;
                    int from = ScheduleDay.ParseHm(f), until = ScheduleDay.ParseHm(to);
                    if (from < 0 || until < 0 || from == until) { _err.Text = L.T("stf_err_schedule", DayName(day)); _from[day].Focus(); return; }
                    days.Add(new ScheduleDay { Day = day, From = from, To = until });
                }
                // A trailing percent sign is dropped, so '12.5%' reads as 12.5 in invariant
                // culture before CommissionRules.ValidPct checks it.
                string c = _comm.Text.Trim().TrimEnd('%');
                if (c.Length > 0) {
                    decimal p;
                    if (!decimal.TryParse(c, NumberStyles.Number, CultureInfo.InvariantCulture, out p) || !CommissionRules.ValidPct(p)) {
                        _err.Text = L.T("stf_err_pct"); _comm.Focus(); return;
                    }
                }
                // Here the fallback of -1 marks an amount that does not parse. The write below
                // uses 0 as its fallback, because the amount has already passed this check.
                if (_salary.Text.Trim().Length > 0 && Fmt.ParseMoney(_salary.Text, -1m) < 0) {
                    _err.Text = L.T("stf_err_amount"); _salary.Focus(); return;
                }
            }
            // All checks have passed, so the member is changed only from here on. Phone and role
            // are cut to 32 and 40 characters.
            _m.Name = name;
            _m.Phone = StaffMember.Cut(_phone.Text, 32);
            _m.Role = StaffMember.Cut(_role.Text, 40);
            _m.Start = start.Length > 0 ? Fmt.Date(Fmt.ParseDate(start)) : "";
            _m.UserId = userId;
            _m.DriverId = IdOf(_driver);
            _m.Active = _active.Checked;
            _m.PinSalt = _pinSalt; _m.PinHash = _pinHash; _m.CardHash = _cardHash;
            // The schedule is replaced as a whole, and an empty commission box is stored as null
            // rather than 0.
            if (pay) {
                _m.Schedule.Clear();
                _m.Schedule.AddRange(days);
                _m.Salary = _salary.Text.Trim().Length > 0 ? Money.ToMinor(Fmt.ParseMoney(_salary.Text, 0)) : 0;
                string c = _comm.Text.Trim().TrimEnd('%');
                decimal d;
                _m.Commission = c.Length > 0 && decimal.TryParse(c, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? (decimal?)d : null;
            }
            // If Put throws, the error is logged and shown, Saved stays false and the form stays
            // open.
            try { StaffDesk.Put(_m); }
            catch (Exception ex) { Store.Log(ex); _err.Text = ex.Message; return; }
            Saved = true;
            Close();
        }

        // A dropdown item that keeps its id beside the text shown.
        private sealed class Item {
            public readonly string Id, Text;
            public Item(string id, string text) { Id = id; Text = text; }
            /// <summary>
            /// The combo box shows this text, while Id carries the value that IdOf and Pick read.
            /// </summary>
            public override string ToString() { return Text; }
        }
    }
}
