/*
 * Runs the staff clock screen: a grid of active staff tiles, each coloured by its current punch
 * state, and an action panel that replaces the grid once a member is identified. A member is
 * identified either by tapping a tile and passing a PIN check, with lockout counting kept by
 * StaffDesk, or by a card swipe whose keystrokes are buffered in CardSwipe and taken when Return
 * arrives. Both paths end in ShowActionsFor, which records the member and how they were
 * identified. Do then posts the punch with that method, and on success ShowNames rebuilds the grid
 * with fresh states.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {

    /// <summary>
    /// The clock screen. A card reader types the card like a keyboard
    /// (CardSwipe); a scan ended by Return finds the member with no tap at
    /// all. Otherwise: tap your name, then your PIN. Then the buttons that
    /// make sense now: clock in, break, clock out.
    /// </summary>
    public class ClockForm : Form {
        /// <summary>
        /// The tiles and the action panel share the middle cell, and ShowNames and ShowActionsFor
        /// switch which of the two is visible.
        /// </summary>
        private readonly FlowLayoutPanel _tiles = StaffUi.Tiles();
        private readonly Panel _actions = new Panel { Dock = DockStyle.Fill, Visible = false };
        private readonly Label _status, _who, _state;
        private readonly TableLayoutPanel _btns = StaffUi.Line(3);
        private readonly CardSwipe _swipe = new CardSwipe();
        /// <summary>
        /// Member whose actions are on screen; it is null while the name grid shows, and Do does
        /// nothing then.
        /// </summary>
        private StaffMember _picked;

        /// <summary>
        /// If StaffDesk.Web handles the request, the form never opens; if the staff feature is off,
        /// the locked-feature notice shows instead; otherwise the form runs modally and is disposed
        /// when it closes.
        /// </summary>
        public static void Open(IWin32Window owner) {
            if (StaffDesk.Web(owner, "pos/clock")) return;
            if (!StaffDesk.On) { License.ShowLocked(owner, "feat_staff"); return; }
            using (ClockForm f = new ClockForm()) f.ShowDialog(owner);
        }

        public ClockForm() {
            Ui.Setup(this, false);
            Text = L.T("stf_clock_title");
            BackColor = Ui.Panel;
            ClientSize = new Size(760, 600);
            Padding = new Padding(12);

            TableLayoutPanel t = Ui.Table(1, 4);
            Ui.Rows(t, new float[] { 44F, 34F, -100F, 60F });
            t.Controls.Add(Ui.Lbl(L.T("stf_clock_title"), 15F, true, ContentAlignment.MiddleLeft), 0, 0);
            _status = Ui.Lbl(L.T("stf_clock_hint"), 11F, false, ContentAlignment.MiddleLeft);
            _status.AutoEllipsis = true; _status.ForeColor = Ui.Gray;
            t.Controls.Add(_status, 0, 1);

            Panel mid = new Panel { Dock = DockStyle.Fill };
            TableLayoutPanel a = Ui.Table(1, 4);
            Ui.Rows(a, new float[] { 60F, 44F, 110F, -100F });
            _who = Ui.Lbl("", 20F, true, ContentAlignment.MiddleCenter); _who.AutoEllipsis = true;
            _state = Ui.Lbl("", 13F, false, ContentAlignment.MiddleCenter); _state.AutoEllipsis = true;
            a.Controls.Add(_who, 0, 0);
            a.Controls.Add(_state, 0, 1);
            Ui.Cols(_btns, new float[] { -34F, -33F, -33F });
            a.Controls.Add(_btns, 0, 2);
            _actions.Controls.Add(a);
            mid.Controls.Add(_actions); mid.Controls.Add(_tiles);
            t.Controls.Add(mid, 0, 2);

            TableLayoutPanel bot = StaffUi.Line(2);
            Ui.Cols(bot, new float[] { -60F, -40F });
            Button back = StaffUi.Btn("stf_back_names", Ui.Gray, (a2, b) => ShowNames());
            // Kept in a field so ShowNames and ShowActionsFor can toggle it; both check it for
            // null, since it is assigned only here.
            _back = back; back.Visible = false;
            Button close = StaffUi.Btn("close", Ui.Red, (a2, b) => Close());
            bot.Controls.Add(back, 0, 0); bot.Controls.Add(close, 1, 0);
            t.Controls.Add(bot, 0, 3);

            Controls.Add(t);
            CancelButton = close;
            // Runs last, after every control exists, and also loads _staff, which Card searches
            // for swiped cards.
            Fill();
        }
        private Button _back;

        private List<StaffMember> _staff = new List<StaffMember>();
        private string _via = "pin";

        private void Fill() {
            _staff = StaffDesk.Load();
            // Punches are read once and passed to StateOf for every member rather than reloaded
            // per tile.
            List<Punch> all = StaffDesk.Punches();
            _tiles.SuspendLayout();
            Ui.ClearAndDispose(_tiles);
            int n = 0;
            foreach (StaffMember m in _staff) {
                if (!m.Active) continue;
                DateTime since;
                string state = StaffDesk.StateOf(m, all, out since);
                StaffMember mm = m;
                // Green means clocked in, orange means on break, and blue covers any other state,
                // including none.
                Color c = state == "in" ? Ui.Green : (state == "break" ? Ui.Orange : Ui.Blue);
                _tiles.Controls.Add(StaffUi.Tile(m.Name + "\n" + StaffDesk.StateText(state, since),
                    c, (a, b) => Picked(mm)));
                n++;
            }
            // With no active members, a message is shown in place of the tiles; it gets an
            // explicit size because it is undocked.
            if (n == 0) {
                Label l = Ui.Lbl(L.T("stf_none_yet"), 12F, false, ContentAlignment.MiddleCenter);
                l.Dock = DockStyle.None; l.Size = new Size(700, 120);
                _tiles.Controls.Add(l);
            }
            _tiles.ResumeLayout();
        }

        private void ShowNames() {
            _picked = null;
            _actions.Visible = false; _tiles.Visible = true;
            if (_back != null) _back.Visible = false;
            Fill();
        }

        private void Picked(StaffMember m) {
            // A member who is still locked out is refused before the keypad opens, and the wait
            // value goes into the message.
            int wait = StaffDesk.LockedFor(m.Id);
            if (wait > 0) { Say(L.T("stf_locked", wait), true); return; }
            // Without a PIN the tap path is closed; the message points card holders to their card
            // instead.
            if (!m.HasPin) { Say(L.T(m.HasCard ? "stf_use_card" : "stf_no_pin"), true); return; }
            string pin = NumPad.AskText(this, m.Name, L.T("stf_pin_ask"), false, null, true);
            // Null means the keypad was dismissed, and the screen stays as it was.
            if (pin == null) return;
            if (!m.CheckPin(pin)) {
                // Each miss is reported to StaffDesk; when WrongPin returns true, the lockout
                // message shows instead of the plain wrong-PIN text.
                bool near = StaffDesk.WrongPin(m.Id);
                Say(near ? L.T("stf_locked", 5) : L.T("stf_pin_wrong"), true);
                return;
            }
            StaffDesk.RightPin(m.Id);
            ShowActionsFor(m, "pin");
        }

        private void Card(string code) {
            // Card identification skips both the lockout check and the PIN prompt that the tap
            // path uses.
            StaffMember m = StaffMember.OfCard(_staff, StaffMember.CardHashOf("desk", code));
            if (m == null) { Say(L.T("card_unknown"), true); return; }
            ShowActionsFor(m, "card");
        }

        public void ShowActionsFor(StaffMember m, string via) {
            _picked = m; _via = via;
            DateTime since;
            // State is recomputed from freshly read punches so the buttons match what StaffDesk
            // holds now, not the possibly older tile text.
            string state = StaffDesk.StateOf(m, StaffDesk.Punches(), out since);
            _who.Text = m.Name;
            _state.Text = StaffDesk.StateText(state, since);
            _btns.SuspendLayout();
            Ui.ClearAndDispose(_btns);
            int col = 0;
            Action<string, Color> add = (kind, c) => {
                string k = kind;
                Button b = Ui.Btn(L.T("stf_do_" + kind), 16F, c, Color.White, (aa, bb) => Do(k));
                b.Dock = DockStyle.Fill; b.Margin = new Padding(6); b.AutoEllipsis = true;
                _btns.Controls.Add(b, col++, 0);
            };
            // Nothing running offers one button; a running shift offers two.
            int shown = state == "" ? 1 : 2;
            // Column styles are rebuilt to match the button count so the buttons split the row
            // evenly, replacing the three columns set in the constructor.
            _btns.ColumnStyles.Clear(); _btns.ColumnCount = shown;
            for (int i = 0; i < shown; i++)
                _btns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / shown));
            {
                // The first button is whatever Attendance.NextKind gives for this state, red when
                // that kind is out and green otherwise.
                string next = Attendance.NextKind(state);
                add(next, next == "out" ? Ui.Red : Ui.Green);
            }
            if (state == "in") add("break", Ui.Orange);
            if (state == "break") add("out", Ui.Red);
            _btns.ResumeLayout();
            _tiles.Visible = false; _actions.Visible = true; if (_back != null) _back.Visible = true;
            _status.Text = L.T("stf_clock_pick"); _status.ForeColor = Ui.Gray;
        }

        private void Do(string kind) {
            if (_picked == null) return;
            string err;
            // Clock returns an error key that is empty on success; a thrown exception is logged
            // and its message shown, leaving the actions open for a retry.
            try { err = StaffDesk.Clock(_picked, kind, _via); }
            catch (Exception ex) { Store.Log(ex); Say(ex.Message, true); return; }
            if (err.Length > 0) { Say(L.T(err), true); return; }
            // Built before ShowNames, which clears _picked, and shown after it so the success line
            // is what remains on the refreshed grid.
            string done = L.T("stf_done_" + kind, _picked.Name, Fmt.Time(Host.Clock.Now));
            ShowNames();
            Say(done, false);
        }

        private void Say(string text, bool bad) {
            _status.Text = text; _status.ForeColor = bad ? Ui.Red : Ui.Green;
        }

        protected override void OnKeyPress(KeyPressEventArgs e) {
            // Every typed character goes to the swipe buffer; nothing acts on the buffer until
            // Return arrives.
            _swipe.Feed(e.KeyChar);
            base.OnKeyPress(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Return is consumed only when the buffer yields a code; otherwise it passes on to the
            // base handling.
            if (keyData == Keys.Return) {
                string code = _swipe.Take();
                if (code != null) { Card(code); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
