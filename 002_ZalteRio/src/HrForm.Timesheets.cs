/*
 * Builds the timesheet tab. A combo box picks an active staff member and a period bar picks dates;
 * FillEval calls HrDesk.Evaluate, stores the result in _pe and shows one row per day plus a
 * summary. An approval or lock for the period adds a lock prefix to the summary. Approve and
 * reopen pass only the period dates to HrDesk, not the chosen person. EvalOut exports the shown
 * rows and uses _pe only for the title name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		readonly ComboBox _evalWho = HrUi.Combo ();
		readonly StaffPeriodBar _evalPeriod = new StaffPeriodBar (true);
		readonly Label _evalSum = new Label ();
		readonly ListView _eval = Ui.BigList (10.5f, 28);

		TabPage EvalTab () {
			var p = Page ("hr_ts_nav");
			var t = Ui.Table (1, 4);
			Ui.Rows (t, 52, -100, 34, HrUi.BtnRow);
			var head = StaffUi.Line (2);
			Ui.Cols (head, -28, -72);
			_evalWho.SelectedIndexChanged += (s, e) => { FillEval (); };
			head.Controls.Add (_evalWho, 0, 0);
			_evalPeriod.Changed += (s, e) => { FillEval (); };
			head.Controls.Add (_evalPeriod, 1, 0);
			t.Controls.Add (head, 0, 0);
			foreach (var c in new[] { "stf_day", "hr_ts_expected", "hr_ts_raw", "hr_ts_rounded",
				"hr_x_late", "hr_x_early", "hr_f_overtime", "hr_ts_exceptions" })
				_eval.Columns.Add (L.T (c), 110);
			StaffUi.Spread (_eval, 16, 13, 9, 9, 8, 8, 10, 27);
			t.Controls.Add (_eval, 0, 1);
			_evalSum.Dock = DockStyle.Fill;
			_evalSum.Font = Ui.F (11, true);
			_evalSum.AutoEllipsis = true;
			_evalSum.TextAlign = ContentAlignment.MiddleLeft;
			t.Controls.Add (_evalSum, 0, 2);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("hr_rules_title", Ui.Blue, (s, e) =>
					{ if (HrRulesForm.Edit (this)) FillEval (); }),
				StaffUi.Btn ("hr_ts_approve", Ui.Green, (s, e) => { ApproveTs (); }),
				StaffUi.Btn ("hr_dk_ts_reopen", Ui.Orange, (s, e) => { ReopenTs (); }),
				StaffUi.Btn ("stf_excel", Ui.Green, (s, e) => { EvalOut (true); }),
				StaffUi.Btn ("stf_csv", Ui.Gray, (s, e) => { EvalOut (false); })), 0, 3);
			p.Controls.Add (t);
			return p;
		}

		void FillEvalPeople () {
			// The selected Id is kept and picked again after the list is rebuilt.
			var keep = HrItem.IdOf (_evalWho);
			_evalWho.Items.Clear ();
			foreach (var m in _staff)
				if (m.Active) _evalWho.Items.Add (new HrItem (m.Id, m.Name));
			HrItem.Pick (_evalWho, keep);
		}

		static string Hm (int min) { return min > 0 ? Attendance.Hours (min) : ""; }

		/// <summary>
		/// The last evaluation, or null when no person is chosen; EvalOut does nothing while it is
		/// null.
		/// </summary>
		PeriodEval _pe;

		void FillEval () {
			var m = StaffMember.Find (_staff, HrItem.IdOf (_evalWho));
			_eval.BeginUpdate ();
			_eval.Items.Clear ();
			_pe = null;
			if (m != null) {
				_pe = HrDesk.Evaluate (m, _evalPeriod.From, _evalPeriod.To);
				foreach (var d in _pe.Days) {
					var it = new ListViewItem (StaffEditForm.DayName ((int)d.Date.DayOfWeek) + " "
						+ StaffUi.D (d.Date));
					// A set start shows as a time range, and both ends are taken modulo 1440 so
					// shifts past midnight wrap: an end of 1500 minutes shows as 01:00. Without a
					// start the cell shows leave, holiday or rest day, in that order, or stays
					// blank.
					it.SubItems.Add (d.ExpectedStart >= 0
						? ScheduleDay.Hm (d.ExpectedStart % 1440) + "–" + ScheduleDay.Hm (d.ExpectedEnd % 1440)
						: d.OnLeave ? L.T ("hr_roster_leave")
						: d.Holiday ? L.T ("hr_holidays")
						: d.RestDay ? L.T ("hr_weekend") : "");
					it.SubItems.Add (Hm (d.Raw));
					it.SubItems.Add (Hm (d.Rounded));
					it.SubItems.Add (d.LateMin > 0 ? d.LateMin.ToString (Fmt.Inv) : "");
					it.SubItems.Add (d.EarlyMin > 0 ? d.EarlyMin.ToString (Fmt.Inv) : "");
					it.SubItems.Add (Hm (d.Ot));
					var ex = new List<string> ();
					foreach (var e in d.Exceptions) ex.Add (L.T (e));
					it.SubItems.Add (string.Join (", ", ex.ToArray ()));
					if (d.Exceptions.Count > 0) it.ForeColor = Ui.Orange;
					// Red for absence is set after orange, so an absent day shows red even when it
					// also has exceptions.
					if (d.Absent) it.ForeColor = Ui.Red;
					_eval.Items.Add (it);
				}
				// The overtime figure is the sum of the four overtime kinds.
				_evalSum.Text = L.T ("hr_ts_rounded") + ": " + Attendance.Hours (_pe.Rounded)
					+ "   ·   " + L.T ("hr_f_overtime") + ": "
					+ Attendance.Hours (_pe.OtNormal + _pe.OtNight + _pe.OtRest + _pe.OtHoliday)
					+ "   ·   " + L.T ("hr_x_absent") + ": " + _pe.AbsentDays.ToString (Fmt.Inv)
					+ "   ·   " + L.T ("hr_ts_exceptions") + ": " + _pe.Exceptions.ToString (Fmt.Inv);
			} else {
				_evalSum.Text = L.T ("hr_ts_none");
			}
			_eval.EndUpdate ();
			// A live approval whose Id matches this exact period is used first, then any lock
			// covering the start day. This runs even when no person is chosen, so the lock prefix
			// still shows.
			var app = HrDesk.TsApprovals ().Find (x => x.Live
				&& x.Id == HrTsApproval.IdOf (_evalPeriod.From, _evalPeriod.To)) ?? HrDesk.LockOf (_evalPeriod.From);
			if (app != null) {
				DateTimeOffset at;
				_evalSum.Text = "🔒 " + L.T ("hr_ts_approved", app.By,
					Stamps.TryParseIso (app.At, out at) ? StaffUi.D (at.Date) : app.At)
					+ "   ·   " + _evalSum.Text;
			}
		}

		void ApproveTs () {
			// The help text serves as the confirmation question.
			if (!BigMsg.Confirm (this, L.T ("hr_ts_help"))) return;
			var why = HrDesk.ApproveTimesheets (_evalPeriod.From, _evalPeriod.To);
			if (why.Length > 0) BigMsg.Info (this, L.T (why));
			FillEval ();
		}

		void ReopenTs () {
			var from = _evalPeriod.From;
			var to = _evalPeriod.To;
			// The reason typed in the form is passed to ReopenTimesheets; the list refreshes only
			// when the form reports success.
			if (HrDepthUi.ReasonForm (L.T ("hr_ts_reopen"), why => HrDesk.ReopenTimesheets (from, to, why)).Ask (this))
				FillEval ();
		}

		void EvalOut (bool excel) {
			if (_pe == null) return;
			var s = new TaxSection {
				Key = "timesheet",
				Title = L.T ("hr_ts_title") + " · " + _pe.Name,
				Columns = new string[_eval.Columns.Count]
			};
			for (int i = 0; i < _eval.Columns.Count; i++) s.Columns[i] = _eval.Columns[i].Text;
			foreach (ListViewItem it in _eval.Items) {
				var row = new object[it.SubItems.Count];
				for (int i = 0; i < row.Length; i++) row[i] = it.SubItems[i].Text;
				s.Rows.Add (row);
			}
			StaffUi.Export (this, new List<TaxSection> { s }, StaffUi.Title (L.T ("hr_ts_title")),
				"timesheet-" + StaffUi.FileDate (_evalPeriod.From) + "-"
				+ StaffUi.FileDate (_evalPeriod.To), excel);
		}
	}
}
