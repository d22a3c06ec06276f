/*
 * Runs the till's loyalty dialogs: a member finder that looks a customer up by phone (or by name)
 * and can add a new one, a points history with running balances, and an admin-only points
 * correction. MemberForm.Pick shows the finder modally, and the cashier's choice comes back
 * through Result and the private _none flag. From the finder, the history button opens
 * PointsHistoryForm. That form's correction button gates on admin rights and then asks
 * PointsAdjustForm for a signed amount and a reason. The history list is rebuilt after every
 * correction so the shown balance follows the store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Find a member by phone, or add a new one with that phone.</summary>
    public class MemberForm : Form
    {
        readonly TextBox _phone;
        readonly TextBox _name;
        readonly Label _found;
        readonly Label _hint;
        readonly Button _use, _add, _history;
        /// <summary>
        /// The customer now on display. The Use and History buttons act on it, and Show is the only
        /// place that sets it apart from Find's not-found branch, which clears it.
        /// </summary>
        Customer _hit;

        /// <summary>The member, or null if the cashier used "no member" or cancelled.
        /// <paramref name="none"/> tells those apart: null with none=true means the bill has
        /// no member, null with none=false means it kept whatever it had.</summary>
        public Customer Result;

        /// <summary>
        /// Set only by the "no member" button, which also closes with OK. That is how Pick tells a
        /// deliberate removal from a cancel.
        /// </summary>
        bool _none;

        /// <summary>Ask for a member. <paramref name="none"/> is true when the cashier chose
        /// "no member".</summary>
        public static Customer Pick(IWin32Window owner, Customer current, out bool none)
        {
            // Pick reads the form's fields after ShowDialog returns and before the using block
            // disposes the form.
            using (var f = new MemberForm(current))
            {
                var r = f.ShowDialog(owner);
                // none is copied whatever the dialog result is. It can only be true after the "no
                // member" button, because nothing else sets _none.
                none = f._none;
                // Cancel, or closing the dialog, gives null with none=false. "No member" gives
                // null with none=true. Use and a successful add give the chosen customer.
                return r == DialogResult.OK ? f.Result : null;
            }
        }

        public MemberForm(Customer current)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(600, 440);
            Padding = new Padding(16);

            var t = Ui.Table(1, 7);
            // Row heights for title, earn rule, search row, result, hint, name box and buttons.
            // The negative last value is passed for the button row.
            Ui.Rows(t, 50, 30, 60, 70, 30, 58, -100);

            t.Controls.Add(Ui.Lbl(L.T("pts_find_title"), 17f, true, ContentAlignment.MiddleCenter), 0, 0);
            // The rule line shows the earn text and the cash worth of 100 points, worked out from
            // the same PointsRules that Show uses for a member's balance.
            var rule = Ui.Lbl(Store.PointsRules().EarnText() + "  ·  100 = " + Fmt.MoneyCur(Loyalty.ValueOf(Store.PointsRules(), 100)),
                              10.5f, false, ContentAlignment.MiddleCenter);
            rule.ForeColor = Ui.Gray; t.Controls.Add(rule, 0, 1);

            // find by phone
            var row = Ui.Table(2, 1);
            Ui.Cols(row, -100, 130);
            _phone = new TextBox { Font = Ui.F(18f, false), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No,
                                   Margin = new Padding(0, 6, 6, 6) };
            MainForm.SetCue(_phone, L.T("pts_find_phone"));
            // Enter in the phone box runs the search, and the key press is suppressed so it is not
            // passed on as a typed character.
            _phone.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Find(); }
            };
            row.Controls.Add(_phone, 0, 0);
            var go = Ui.Btn(L.T(""), 14f, Ui.Blue, Color.White, delegate { Find(); });
            go.Dock = DockStyle.Fill;
            row.Controls.Add(go, 1, 0);
            t.Controls.Add(row, 0, 2);

            _found = Ui.Lbl("", 15f, true, ContentAlignment.MiddleCenter);
            _found.BackColor = Ui.Bg;
            _found.AutoEllipsis = true;
            t.Controls.Add(_found, 0, 3);

            _hint = Ui.Lbl("", 10.5f, false, ContentAlignment.MiddleCenter);
            _hint.ForeColor = Ui.Gray; t.Controls.Add(_hint, 0, 4);

            // Hidden until a search finds nobody. It is where the new member's name is typed.
            _name = new TextBox { Font = Ui.F(16f, false), Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6), Visible = false };
            MainForm.SetCue(_name, L.T("pts_find_name"));
            t.Controls.Add(_name, 0, 5);

            var act = Ui.Table(5, 1);
            Ui.Cols(act, -24, -24, -18, -18, -16);
            // Use does nothing when no member is displayed, so the dialog cannot close with OK and
            // a null Result from this button.
            _use = Ui.Btn(L.T("pts_find_use"), 14f, Ui.Green, Color.White, delegate { if (_hit != null) { Result = _hit; DialogResult = DialogResult.OK; } });
            _add = Ui.Btn(L.T("pts_find_add"), 12f, Ui.Blue, Color.White, delegate { AddNew(); });
            _history = Ui.Btn(L.T("pts_history"), 11f, Ui.Dark, Color.White, delegate
            {
                // With no member shown the history is not opened, and Show(null) below simply
                // resets the panel.
                if (_hit != null) PointsHistoryForm.Open(this, _hit);   // refresh the balance after (cashiers can adjust)
                Show(_hit);
            });
            var none = Ui.Btn(L.T("pts_find_clear"), 11f, Ui.Orange, Color.White, delegate { _none = true; Result = null; DialogResult = DialogResult.OK; });
            var cancel = Ui.Btn(L.T("cancel"), 12f, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            foreach (var b in new[] { _use, _add, _history, none, cancel }) b.Dock = DockStyle.Fill;
            act.Controls.Add(_use, 0, 0);
            act.Controls.Add(_add, 1, 0);
            act.Controls.Add(_history, 2, 0);
            act.Controls.Add(none, 3, 0);
            act.Controls.Add(cancel, 4, 0);
            t.Controls.Add(act, 0, 6);

            Controls.Add(t);
            CancelButton = cancel;

            // An existing member on the bill is pre-filled and displayed straight away, so Use or
            // History work without a new search.
            if (current != null) { _phone.Text = current.Phone == null ? "" : current.Phone; Show(current); }
            else Show(null);

            // Focusing and selecting the phone box on first show lets the cashier type over a
            // pre-filled number at once.
            Shown += delegate { _phone.Focus(); _phone.SelectAll(); };
        }

        /// <summary>
        /// Looks up by phone first. Only when that fails and the text is short as a phone does it
        /// try a name. On a miss it switches the panel into add-new mode.
        /// </summary>
        public void Find()
        {
            string txt = _phone.Text.Trim();
            // An empty search clears the panel rather than matching anyone.
            if (txt.Length == 0) { Show(null); return; }
            var hit = Loyalty.FindByPhone(Store.Customers, txt);
            // A name instead of a number: only for a non-numeric search, never a guess for a number.
            if (hit == null && Loyalty.NormPhone(txt).Length < 5) hit = Store.FindCustomerByName(txt);
            if (hit != null) { Show(hit); return; }

            _hit = null;
            _found.Text = L.T("pts_find_none"); _found.ForeColor = Ui.OrangeText;
            _hint.Text = "";
            // Not-found state: name box shown, Add enabled, and Use and History disabled because
            // _hit is null.
            _name.Visible = true; _add.Enabled = true; _use.Enabled = false; _history.Enabled = false;
            // Text that is not a phone number is moved into the name box and the phone box is
            // emptied. AddNew reads the phone box, so this keeps a name from being saved as the
            // member's phone.
            if (Loyalty.NormPhone(txt).Length < 5) { _name.Text = txt; _phone.Text = ""; }
            _name.Focus();
        }

        /// <summary>
        /// Renders one member (or nothing for null) and sets which buttons apply. Every path that
        /// displays a member goes through here, so the button states stay tied to _hit.
        /// </summary>
        void Show(Customer c)
        {
            _hit = c;
            if (c == null) { _found.Text = ""; _hint.Text = ""; _name.Visible = false; _use.Enabled = false; _add.Enabled = false; _history.Enabled = false; return; }
            // The balance is read from the store at each call, which is why the history button
            // calls Show again after the history window closes.
            long bal = Store.PointsBalance(c.Id);
            _found.Text = L.T("pts_find_found", Loyalty.Iso(c.Name), Loyalty.Iso(Loyalty.Pts(bal)));
            _found.ForeColor = Ui.GreenText;
            _hint.Text = (Fmt.IsBlank(c.Phone) ? "" : c.Phone + "  ·  ") + L.T("pts_worth", Fmt.MoneyCur(Loyalty.ValueOf(Store.PointsRules(), bal)));
            // The stamp card's progress is shown beside the points.
            if (Store.StampsOn)
            {
                StampState st = Store.StampStateOf(c.Id);
                _hint.Text += "  ·  " + L.T("stp_till_have", st.Progress, st.Needed);
                // The reward line appears only when at least one stamp reward is ready. A blank
                // configured reward name falls back to the default text.
                if (st.Ready > 0)
                {
                    StampRules rules = Store.StampRulesOf();
                    _hint.Text += " · " + L.T("stp_till_ready", Fmt.IsBlank(rules.Reward) ? L.T("stp_reward_default") : rules.Reward);
                }
            }
            _name.Visible = false; _use.Enabled = true; _add.Enabled = false; _history.Enabled = true;
            // Once a member is displayed, the form's Enter key presses Use.
            AcceptButton = _use;
        }

        /// <summary>
        /// Creates a member from the name box and phone box and closes the finder with that member
        /// as Result. A blank name is refused before anything is created.
        /// </summary>
        void AddNew()
        {
            string name = _name.Text.Trim();
            string phone = _phone.Text.Trim();
            if (name.Length == 0) { BigMsg.Info(this, L.T("name_needed")); _name.Focus(); return; }
            try
            {
                var c = CustomerAdd.Run(this, name, phone);
                if (c == null) return;                                           // same name, chose Use it
                // If the created record has no phone but one was typed, the phone is stored on it
                // and the customer list is saved.
                if (Fmt.IsBlank(c.Phone) && phone.Length > 0) { c.Phone = phone; Store.SaveCustomers(); }
                // A balance above zero straight after creation means points were already credited,
                // and it is mentioned in the note. Zero leaves that part of the note empty.
                long welcome = Store.PointsBalance(c.Id);
                Result = c;
                // LastNote is static, so it outlives this form for the main screen to read after
                // Pick returns.
                LastNote = L.T("pts_added", c.Name, welcome > 0 ? L.T("pts_added_welcome", Loyalty.Pts(welcome)) : "");
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
        }

        /// <summary>For screenshots: type a phone number in the finder and look it up.</summary>
        public void TypeForShot(string phone) { _phone.Text = phone; Find(); }

        /// <summary>For screenshots: a name for the "new member" branch.</summary>
        public void NameForShot(string name) { _name.Text = name; }

        /// <summary>Note shown on the main screen after the member is added from the finder.</summary>
        public static string LastNote = "";
    }

    /// <summary>One member's points in full. Cashiers can read it; correcting it —
    /// which writes a new row with a written reason — is admin-only.</summary>
    public class PointsHistoryForm : Form
    {
        /// <summary>
        /// The member whose history is shown. Fill, the correction and the stamp card button all
        /// use it.
        /// </summary>
        readonly Customer _c;
        readonly ListView _lv;
        readonly Label _head;
        readonly Label _sub;

        /// <summary>Open one member's history, answering for a cloud failure rather than
        /// leaving the cashier staring at it.</summary>
        public static void Open(IWin32Window owner, Customer c)
        {
            // A null member opens nothing.
            if (c == null) return;
            // The constructor already loads the history through Fill, so a failed load is caught
            // here as well as errors while the window is open.
            try { using (var f = new PointsHistoryForm(c)) f.ShowDialog(owner); }
            catch (CloudException ex) { BigMsg.Cloud(owner, ex); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); }
        }

        public PointsHistoryForm(Customer c)
        {
            _c = c;
            Ui.Setup(this, false);
            ClientSize = new Size(980, 640);
            Text = L.T("pts_history") + " - " + c.Name;
            Padding = new Padding(12);

            var t = Ui.Table(1, 4);
            Ui.Rows(t, 56, 34, -100, 70);

            _head = Ui.Lbl("", 18f, true, ContentAlignment.MiddleCenter);
            _head.BackColor = Ui.Blue;
            _head.ForeColor = Ui.Fresh ? Ui.On(Ui.Blue) : Color.White;
            t.Controls.Add(_head, 0, 0);
            _sub = Ui.Lbl("", 11f, false, ContentAlignment.MiddleCenter);
            _sub.ForeColor = Ui.Gray;
            t.Controls.Add(_sub, 0, 1);

            _lv = Ui.BigList(12.5f, 34);
            _lv.Columns.Add(L.T("pts_col_date"), 150);
            _lv.Columns.Add(L.T("pts_col_kind"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pts_col_what"), 360);
            _lv.Columns.Add(L.T("pts_col_points"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pts_col_balance"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("pts_col_by"), 110, HorizontalAlignment.Center);
            t.Controls.Add(_lv, 0, 2);

            var foot = Ui.Table(4, 1);
            // Four footer columns: correction, optional stamp card, a stretching gap, and Close at
            // the far right.
            Ui.Cols(foot, 240, 220, -100, 200);
            var adj = Ui.Btn(L.T("pts_adjust"), 14f, Ui.Orange, Color.White, delegate { Adjust(); });
            adj.Dock = DockStyle.Fill; adj.Margin = new Padding(0, 10, 10, 0);
            foot.Controls.Add(adj, 0, 0);
            // The stamp card button exists only when stamps are on. Otherwise column 1 stays
            // empty.
            if (Store.StampsOn)
            {
                var st = Ui.Btn(L.T("stp_card_title"), 14f, Ui.Blue, Color.White, delegate { StampCardForm.Open(this, _c); });
                st.Dock = DockStyle.Fill; st.Margin = new Padding(0, 10, 10, 0);
                foot.Controls.Add(st, 1, 0);
            }
            var close = Ui.Btn(L.T("close"), 14f, Ui.Gray, Color.White, delegate { Close(); });
            close.Dock = DockStyle.Fill; close.Margin = new Padding(10, 10, 0, 0);
            foot.Controls.Add(close, 3, 0);
            t.Controls.Add(foot, 0, 3);

            Controls.Add(t);
            CancelButton = close;
            Fill();
        }

        /// <summary>
        /// Rebuilds the list and headers from the store. Each row's balance is a running sum of
        /// points in list order. Example: rows +50, +20, -30 show balances 50, 70, 40.
        /// </summary>
        void Fill()
        {
            var hist = Store.PointsHistory(_c.Id);
            var rules = Store.PointsRules();
            // Points that are due to expire are shown as expiry rows. A cloud member's
            // balance is not measured this way.
            if (!Store.CloudMode && rules.ExpiryMonths > 0)
                hist.AddRange(Loyalty.DueExpiries(hist, Host.Clock.Now, rules.ExpiryMonths));
            long bal = 0;
            _lv.BeginUpdate(); _lv.Items.Clear();
            foreach (var e in hist)
            {
                bal += e.Points;
                var it = new ListViewItem(e.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
                it.SubItems.Add(Loyalty.KindName(e.Type));
                it.SubItems.Add(Loyalty.Describe(e));
                it.SubItems.Add((e.Points > 0 ? "+" : "") + Loyalty.Pts(e.Points));
                it.SubItems.Add(Loyalty.Pts(bal));
                it.SubItems.Add(e.By ?? "");
                // Expiry and admin pull back are both losses, but only a pull back is
                // coloured red — lapsed points are expected.
                it.ForeColor = e.Points < 0 ? (e.Type == "EXPIRE" ? Ui.Gray : Ui.Red) : Ui.GreenText;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            // Scrolls to the newest (last) row so the current balance is in view.
            if (_lv.Items.Count > 0) _lv.Items[_lv.Items.Count - 1].EnsureVisible();

            // In cloud mode the header trusts the member's stored Points, not the sum of the
            // listed rows. Locally the last running total is used.
            long balance = Store.CloudMode ? _c.Points : bal;
            _head.Text = Loyalty.Iso(_c.Name) + "  —  " + L.T("pts_balance_n", Loyalty.Iso(Loyalty.Pts(balance)))
                       + "  =  " + Loyalty.Iso(Fmt.MoneyCur(Loyalty.ValueOf(rules, balance)));
            string sub = (Fmt.IsBlank(_c.Phone) ? "" : _c.Phone + "  ·  ") + rules.EarnText();
            // "Lapsing soon" is added only when there is something about to go.
            if (!Store.CloudMode && rules.ExpiryMonths > 0)
            {
                // Counted from a fresh PointsHistory call, not from hist, which now also holds the
                // appended expiry rows.
                long lapsing = Loyalty.ExpiringWithin(Store.PointsHistory(_c.Id), Host.Clock.Now, rules.ExpiryMonths, 30);
                if (lapsing > 0) sub += "  ·  " + L.T("pts_expiring", Loyalty.Pts(lapsing));
            }
            _sub.Text = sub;
        }

        /// <summary>Admin corrects the balance. A reason is required and it goes down as its own
        /// row, so the correction cannot be made quietly.</summary>
        void Adjust()
        {
            if (!Ui.RequireAdmin(this)) return;
            long delta; string reason;
            if (!PointsAdjustForm.Ask(this, _c, out delta, out reason)) return;
            // Fill runs only after a successful save. On failure the list keeps showing the old
            // state.
            try { Store.AdjustPoints(_c, delta, reason); Fill(); }
            catch (CloudException ex) { BigMsg.Cloud(this, ex); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
        }
    }

    /// <summary>How many points to add or take off, and why.</summary>
    public class PointsAdjustForm : Form
    {
        /// <summary>
        /// _pts takes a signed whole number of points. _reason is required free text.
        /// </summary>
        readonly TextBox _pts, _reason;

        /// <summary>
        /// Returns false with points 0 and an empty reason on cancel. Otherwise it returns the
        /// parsed amount and trimmed reason that the OK button already checked.
        /// </summary>
        public static bool Ask(IWin32Window owner, Customer c, out long points, out string reason)
        {
            points = 0; reason = "";
            using (var f = new PointsAdjustForm(c))
            {
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                // Plus signs are removed before parsing, and the cast to long truncates any
                // fraction. If ParseMoney reads "+12.7" as 12.7, points is 12, and "-5" gives -5.
                points = (long)Fmt.ParseMoney(f._pts.Text.Replace("+", ""), 0);   // allows a minus
                reason = f._reason.Text.Trim();
                return true;
            }
        }

        public PointsAdjustForm(Customer c)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(560, 330);
            Padding = new Padding(16);

            var t = Ui.Table(1, 6);
            Ui.Rows(t, 50, 30, 56, 30, 56, -100);
            t.Controls.Add(Ui.Lbl(L.T("pts_adjust") + " — " + c.Name, 16f, true, ContentAlignment.MiddleCenter), 0, 0);
            t.Controls.Add(Ui.Lbl(L.T("pts_adjust_amount"), 11f, false, ContentAlignment.MiddleLeft), 0, 1);
            _pts = new TextBox { Font = Ui.F(16f, false), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No };
            t.Controls.Add(_pts, 0, 2);
            t.Controls.Add(Ui.Lbl(L.T("pts_adjust_reason"), 11f, false, ContentAlignment.MiddleLeft), 0, 3);
            _reason = new TextBox { Font = Ui.F(15f, false), Dock = DockStyle.Fill };
            t.Controls.Add(_reason, 0, 4);

            var row = Ui.Table(2, 1);
            Ui.Cols(row, -55, -45);
            var ok = Ui.Btn(L.T("ok"), 15f, Ui.Green, Color.White, delegate
            {
                // Uses the same parse-and-truncate as Ask, so what is checked here is what is
                // returned. For example, 0.4 truncates to 0 and is refused as a zero correction.
                if ((long)Fmt.ParseMoney(_pts.Text.Replace("+", ""), 0) == 0) { BigMsg.Info(this, L.T("pts_adjust_zero")); return; }
                if (_reason.Text.Trim().Length == 0) { BigMsg.Info(this, L.T("pts_adjust_reason_needed")); return; }
                DialogResult = DialogResult.OK;
            });
            var no = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            ok.Dock = DockStyle.Fill; no.Dock = DockStyle.Fill;
            row.Controls.Add(ok, 0, 0); row.Controls.Add(no, 1, 0);
            t.Controls.Add(row, 0, 5);

            Controls.Add(t);
            // Enter runs the same checks as the OK button, and Escape cancels.
            CancelButton = no; AcceptButton = ok;
        }

        public void FillForShot(string pts, string reason) { _pts.Text = pts; _reason.Text = reason; }
    }
}
