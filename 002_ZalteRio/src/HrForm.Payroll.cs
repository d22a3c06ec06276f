/*
 * Builds the payroll tab, or only a locked label when pay is off. It also holds the pay-run and
 * per-person actions. FillRuns lists runs newest first. NewRun asks for a start and an end date,
 * creates a run and opens it. Settle and the settlement step open HrSettleForm and then the run it
 * made. ExportPerson and ErasePerson work on the person selected on the people tab. Each action
 * that ends with a dialog calls Reload afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		TabPage PayTab () {
			var p = Page ("hr_payroll");
			// Without pay the tab holds only the locked label. _runs never gets columns, and
			// Reload skips FillRuns.
			if (!_pay) { p.Controls.Add (Locked ("staff_pay")); return p; }
			var t = Ui.Table (1, 3);
			Ui.Rows (t, 44, -100, HrUi.BtnRow);
			var note = Ui.WrapLbl (L.T ("hr_payroll_intro"), 10.5f, false, ContentAlignment.MiddleLeft);
			note.ForeColor = Ui.Gray;
			note.AutoEllipsis = true;
			t.Controls.Add (note, 0, 0);
			foreach (var c in new[] { "hr_col_from_to", "hr_col_status", "hr_col_people",
				"hr_f_gross", "hr_f_net", "hr_dk_made_by" })
				_runs.Columns.Add (L.T (c), 150);
			_runs.DoubleClick += (s, e) => { OpenRun (); };
			StaffUi.Spread (_runs, 26, 14, 10, 16, 16, 18);
			t.Controls.Add (_runs, 0, 1);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("hr_run_new", Ui.Green, (s, e) => { NewRun (); }),
				StaffUi.Btn ("hr_dk_open_run", Ui.Blue, (s, e) => { OpenRun (); }),
				StaffUi.Btn ("hr_loans_title", Ui.Gray, (s, e) =>
					{ using (var f = new HrLoansForm ()) f.ShowDialog (this); }),
				StaffUi.Btn ("hr_dk_tips", Ui.Gray, (s, e) =>
					{ using (var f = new HrTipsForm ()) f.ShowDialog (this); }),
				StaffUi.Btn ("hr_dk_commission", Ui.Gray, (s, e) =>
					{ using (var f = new HrCommForm ()) f.ShowDialog (this); }),
				StaffUi.Btn ("hr_settlement", Ui.Orange, (s, e) => { Settle (); })), 0, 2);
			p.Controls.Add (t);
			return p;
		}

		void FillRuns () {
			var runs = HrDesk.Runs ();
			// Newest first, by ordinal comparison of the From strings.
			runs.Sort ((a, b) => string.CompareOrdinal (b.From, a.From));
			_runs.BeginUpdate ();
			_runs.Items.Clear ();
			foreach (var r in runs) {
				var it = new ListViewItem (HrUi.Range (r.From, r.To)
					+ (r.IsSettlement ? "  (" + L.T ("hr_settlement") + ")" : ""));
				it.SubItems.Add (HrUi.RunState (r));
				it.SubItems.Add (r.Lines.Count.ToString (Fmt.Inv));
				it.SubItems.Add (HrUi.M (r.Gross));
				it.SubItems.Add (HrUi.M (r.Net));
				// Locked runs show who finalised them; unlocked runs show who created them and are
				// orange.
				it.SubItems.Add (r.Locked ? r.FinalBy : r.CreatedBy);
				if (!r.Locked) it.ForeColor = Ui.Orange;
				it.Tag = r;
				_runs.Items.Add (it);
			}
			if (runs.Count == 0) _runs.Items.Add (new ListViewItem (L.T ("hr_dk_no_runs")));
			_runs.EndUpdate ();
		}

		void NewRun () {
			var today = HrDesk.Today;
			// The proposed start is the first day of the month before the current one.
			var d = new DateTime (today.Year, today.Month, 1).AddMonths (-1);
			var from = DatePickForm.Ask (this, L.T ("hr_run_new") + " · " + L.T ("hr_from"), d, false);
			if (from == null) return;
			// The proposed end is one month after the chosen start, minus a day: starting on the
			// 1st ends on the last day of that month, and starting on the 15th ends on the 14th of
			// the next month.
			var to = DatePickForm.Ask (this, L.T ("hr_run_new") + " · " + L.T ("hr_to"),
				from.Value.AddMonths (1).AddDays (-1), false);
			if (to == null) return;
			HrRun made;
			// A non-empty key aborts with a message. Otherwise the list is refilled before the run
			// dialog opens, so the new run already appears behind it.
			var why = HrDesk.NewRun (from.Value, to.Value, out made);
			if (why.Length > 0) { BigMsg.Info (this, L.T (why)); return; }
			FillRuns ();
			using (var f = new HrRunForm (made)) f.ShowDialog (this);
			Reload ();
		}

		void Settle () {
			var s = SelPerson ();
			var f = s == null ? null : HrEmployee.Find (_files, s.Id);
			// The leaving day comes from the person's file when it is set, otherwise today. With
			// no person selected, the form gets an empty id.
			var left = f != null && f.LeftDay != DateTime.MinValue ? f.LeftDay : HrDesk.Today;
			using (var form = new HrSettleForm (s == null ? "" : s.Id, left)) {
				form.ShowDialog (this);
				// A non-null Made means the settlement created a run, and that run opens at once.
				if (form.Made != null)
					using (var run = new HrRunForm (form.Made)) run.ShowDialog (this);
			}
			Reload ();
		}

		void ExportPerson () {
			var s = SelPerson ();
			if (s == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			// The file is named "hr-<date>-<id>.json" and holds the export text as UTF-8.
			HrUi.SaveText (this, "hr-" + StaffUi.FileDate (HrDesk.Today) + "-" + s.Id + ".json",
				"JSON|*.json", Encoding.UTF8.GetBytes (HrDesk.ExportPerson (s)));
		}

		void ErasePerson () {
			var s = SelPerson ();
			if (s == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			var f = HrEmployee.Find (_files, s.Id);
			var settings = HrDesk.Settings ();
			// Refusal returns an empty string when erasing is allowed, or a key. The retention key
			// gets its own message showing the day erasing becomes possible; any other key stops
			// with its plain message.
			var no = HrErase.Refusal (s, f, settings, HrDesk.Today, s.Name);
			if (no == "hr_err_er_retention") {
				BigMsg.Info (this, L.T ("hr_er_not_yet",
					StaffUi.D (HrErase.DueDay (f, settings))));
				return;
			}
			if (no.Length > 0) { BigMsg.Info (this, L.T (no)); return; }
			HrEraseReport rep = null;
			var asking = new HrAskForm (L.T ("hr_er_title"), 820);
			asking.Note (L.T ("hr_er_help"), 84);
			var name = asking.Add<TextBox> ("hr_col_name", HrUi.Box ());
			asking.Note (L.T ("hr_er_confirm", s.Name), 30);
			// The erase runs from the form's finish action with the typed name. rep is read only
			// after Ask returns true.
			if (!asking.Finish ("hr_er_button", () => HrDesk.Erase (s, name.Text, out rep)).Ask (this)) return;
			var lines = new List<string> { L.T ("hr_er_done_title", rep.Alias), "",
				L.T ("hr_er_erased_title") + ":" };
			foreach (var key in rep.Erased) lines.Add ("• " + L.T (key));
			lines.Add ("");
			lines.Add (L.T ("hr_er_kept_title") + ":");
			// The audit entry is left out of the list of kept items shown to the user.
			foreach (var key in rep.Kept) if (key != "hr_er_k_audit") lines.Add ("• " + L.T (key));
			lines.Add ("");
			lines.Add (L.T ("hr_er_device_note"));
			BigMsg.Info (this, string.Join ("\n", lines.ToArray ()));
			Reload ();
		}

		void OpenRun () {
			var r = HrUi.Sel (_runs) as HrRun;
			if (r == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			using (var f = new HrRunForm (r)) f.ShowDialog (this);
			Reload ();
		}
	}
}
