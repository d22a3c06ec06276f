/*
 * Builds the leave tab: a list of requests, a balance list for one person, a note counting pending
 * requests, and buttons. FillLeave sorts requests with pending ones first and then by newest
 * start, and ends by calling FillBalances. FillBalances follows the person of the selected
 * request. DecideLeave hands a status to HrDesk.Decide and then reloads the whole form.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		TabPage LeaveTab () {
			var p = Page ("hr_leave");
			var t = Ui.Table (1, 5);
			// Five rows for the request list, balance heading, balance list, pending note and
			// buttons.
			Ui.Rows (t, -58, 30, -42, 26, HrUi.Tall ? 72 : 60);
			foreach (var c in new[] { "hr_col_name", "hr_col_type", "hr_col_from_to", "hr_col_days",
				"hr_col_state", "hr_reason" })
				_leave.Columns.Add (L.T (c), 150);
			// Changing the selection recalculates the balances, so the balance list always shows
			// the person behind the highlighted request.
			_leave.SelectedIndexChanged += (s, e) => { FillBalances (); };
			StaffUi.Spread (_leave, 24, 16, 22, 8, 12, 18);
			t.Controls.Add (_leave, 0, 0);
			_balHead.Dock = DockStyle.Fill;
			_balHead.Font = Ui.F (11, true);
			_balHead.AutoEllipsis = true;
			_balHead.TextAlign = ContentAlignment.MiddleLeft;
			_balHead.Text = L.T ("hr_balances");
			t.Controls.Add (_balHead, 0, 1);
			foreach (var c in new[] { "hr_col_type", "hr_col_entitled", "hr_col_accrued", "hr_col_carried",
				"hr_col_taken", "hr_col_pending", "hr_col_left" })
				_bal.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_bal, 28, 12, 12, 12, 12, 12, 12);
			t.Controls.Add (_bal, 0, 2);
			_leaveNote.Dock = DockStyle.Fill;
			_leaveNote.Font = Ui.F (10, false);
			_leaveNote.ForeColor = Ui.Orange;
			_leaveNote.AutoEllipsis = true;
			_leaveNote.TextAlign = ContentAlignment.MiddleLeft;
			t.Controls.Add (_leaveNote, 0, 3);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("hr_leave_new", Ui.Green, (s, e) =>
					{ if (HrLeaveForm.Ask (this, SelPersonId ())) Reload (); }),
				StaffUi.Btn ("hr_approve", Ui.Blue, (s, e) => { DecideLeave ("approved"); }),
				StaffUi.Btn ("hr_reject", Ui.Orange, (s, e) => { DecideLeave ("rejected"); }),
				StaffUi.Btn ("hr_cancel_leave", Ui.Gray, (s, e) => { DecideLeave ("cancelled"); }),
				StaffUi.Btn ("hr_calendar", Ui.Gray, (s, e) =>
					{ using (var f = new HrCalendarForm ()) f.ShowDialog (this); })), 0, 4);
			p.Controls.Add (t);
			return p;
		}

		void FillLeave () {
			var settings = HrDesk.Settings ();
			var all = HrDesk.Leave ();
			// Pending requests come before every other status. Within each group, requests run in
			// descending ordinal order of From, which is newest first as long as From strings sort
			// by date.
			all.Sort ((a, b) => {
				var ap = a.Status == "pending" ? 0 : 1;
				var bp = b.Status == "pending" ? 0 : 1;
				if (ap == bp) return string.CompareOrdinal (b.From, a.From);
				return ap.CompareTo (bp);
			});
			_leave.BeginUpdate ();
			_leave.Items.Clear ();
			int pending = 0;
			foreach (var r in all) {
				var t = settings.Type (r.Type);
				var it = new ListViewItem (r.Name);
				// A request whose type is no longer configured shows its raw type key.
				it.SubItems.Add (t != null ? HrLeave.TypeName (t, HrDesk.Locale) : r.Type);
				// A half-day request is marked with "½" after the date range.
				it.SubItems.Add (HrUi.Range (r.From, r.To) + (r.Half ? "  ½" : ""));
				it.SubItems.Add (r.Days.ToString ("0.#", CultureInfo.InvariantCulture));
				it.SubItems.Add (HrUi.LeaveState (r.Status));
				it.SubItems.Add (r.Reason);
				// Pending rows are orange and counted for the note; non-pending requests that are
				// no longer live are gray.
				if (r.Status == "pending") { it.ForeColor = Ui.Orange; pending++; }
				else if (!r.Live) it.ForeColor = Ui.Gray;
				// The Tag holds the request that FillBalances and DecideLeave read back from the
				// selection. The placeholder row added below has no Tag.
				it.Tag = r;
				_leave.Items.Add (it);
			}
			if (all.Count == 0) _leave.Items.Add (new ListViewItem (L.T ("hr_dk_no_leave")));
			_leave.EndUpdate ();
			_leaveNote.Text = pending > 0 ? L.T ("hr_tile_pending") + ": " + pending.ToString (Fmt.Inv) : "";
			// Items.Clear drops the selection, so the balances are refreshed here to match.
			FillBalances ();
		}

		void FillBalances () {
			var r = HrUi.Sel (_leave) as LeaveRequest;
			// With no request selected, the list falls back to the first staff member. With no
			// staff at all, the list stays empty and the heading keeps its previous text.
			var s = r != null ? Person (r.Staff) : (_staff.Count > 0 ? _staff[0] : null);
			_bal.BeginUpdate ();
			_bal.Items.Clear ();
			if (s != null) {
				var settings = HrDesk.Settings ();
				var all = HrDesk.Leave ();
				var f = HrEmployee.Find (_files, s.Id);
				// A person without an HR file gets a blank HrEmployee that carries only the staff
				// id for the balance calculation; nothing is saved here.
				if (f == null) { f = new HrEmployee (); f.StaffId = s.Id; }
				_balHead.Text = L.T ("hr_balances") + "  ·  " + s.Name + "  ·  "
					+ HrDesk.Today.Year.ToString (Fmt.Inv);
				foreach (var t in settings.Leave) {
					// Each configured leave type gets one row, computed for the current calendar
					// year as of today.
					var b = HrLeave.Balance (t, s, f, all, HrDesk.Today.Year, HrDesk.Today, settings);
					var it = new ListViewItem (HrLeave.TypeName (t, HrDesk.Locale));
					// "0.##" shows up to two decimals: 1.5 shows as "1.5" and 2 shows as "2".
					Func<decimal, string> d = v => v.ToString ("0.##", CultureInfo.InvariantCulture);
					// Unlimited types show a dash for entitled, accrued and left, while carried,
					// taken and pending still show numbers. A negative remainder on a limited type
					// turns the row red.
					it.SubItems.Add (b.Unlimited ? "—" : d (b.Entitled));
					it.SubItems.Add (b.Unlimited ? "—" : d (b.Accrued));
					it.SubItems.Add (d (b.Carried));
					it.SubItems.Add (d (b.Taken));
					it.SubItems.Add (d (b.Pending));
					it.SubItems.Add (b.Unlimited ? "—" : d (b.Left));
					if (!b.Unlimited && b.Left < 0) it.ForeColor = Ui.Red;
					_bal.Items.Add (it);
				}
			}
			_bal.EndUpdate ();
		}

		void DecideLeave (string status) {
			var r = HrUi.Sel (_leave) as LeaveRequest;
			// A non-empty key returned by Decide is shown as a message. The form reloads either
			// way, so the list always shows the stored state.
			if (r == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			var why = HrDesk.Decide (r, status, "");
			if (why.Length > 0) BigMsg.Info (this, L.T (why));
			Reload ();
		}
	}
}
