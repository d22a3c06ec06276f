/*
 * Builds the roster tab for one week at a time. The grid has a row for each active staff member
 * plus an extra "open" row with an empty Id, and seven day columns. Each cell lists the shifts
 * from the week's RosterWeek for that person and day. The header buttons move _week by seven days
 * and refill. The bottom buttons place, remove, lay a pattern, copy the last week or publish.
 * Under the grid, a label summarises the conflicts HrDesk.Conflicts finds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		RosterWeek _rw;
		/// <summary>
		/// MinValue means no week chosen yet; the first FillRoster sets it to the week of today.
		/// </summary>
		DateTime _week = DateTime.MinValue;
		readonly Label _weekLbl = new Label ();
		readonly Label _conflicts = new Label ();
		readonly ListView _grid = Ui.BigList (10.5f, 34);

		TabPage RosterTab () {
			var p = Page ("hr_roster_title");
			var t = Ui.Table (1, 4);
			Ui.Rows (t, 50, -100, 48, 58);
			var head = StaffUi.Line (4);
			Ui.Cols (head, -18, -46, -18, -18);
			head.Controls.Add (StaffUi.Btn ("hr_dk_prev_week", Ui.Gray, (s, e) =>
				{ _week = _week.AddDays (-7); FillRoster (); }), 0, 0);
			_weekLbl.Dock = DockStyle.Fill;
			_weekLbl.Font = Ui.F (12.5f, true);
			_weekLbl.TextAlign = ContentAlignment.MiddleCenter;
			_weekLbl.AutoEllipsis = true;
			head.Controls.Add (_weekLbl, 1, 0);
			head.Controls.Add (StaffUi.Btn ("hr_dk_next_week", Ui.Gray, (s, e) =>
				{ _week = _week.AddDays (7); FillRoster (); }), 2, 0);
			head.Controls.Add (StaffUi.Btn ("hr_shift_title", Ui.Blue, (s, e) =>
				{ using (var f = new HrShiftsForm ()) f.ShowDialog (this); FillRoster (); }), 3, 0);
			t.Controls.Add (head, 0, 0);
			_grid.DoubleClick += (s, e) => { PlaceCell (); };
			t.Controls.Add (_grid, 0, 1);
			_conflicts.Dock = DockStyle.Fill;
			_conflicts.Font = Ui.F (10, false);
			_conflicts.AutoEllipsis = true;
			t.Controls.Add (_conflicts, 0, 2);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("hr_roster_place", Ui.Green, (s, e) => { PlaceCell (); }),
				StaffUi.Btn ("hr_roster_remove", Ui.Orange, (s, e) => { RemoveCell (); }),
				StaffUi.Btn ("hr_roster_pattern", Ui.Blue, (s, e) => { LayPattern (); }),
				StaffUi.Btn ("hr_roster_copy", Ui.Gray, (s, e) => { _rw = HrDesk.CopyLastWeek (_rw); FillRoster (); }),
				StaffUi.Btn ("hr_dk_publish", Ui.Blue, (s, e) => { HrDesk.Publish (_rw); FillRoster (); })), 0, 3);
			p.Controls.Add (t);
			return p;
		}

		void FillRoster () {
			if (_week == DateTime.MinValue) _week = HrDesk.WeekOf (HrDesk.Today);
			_rw = HrDesk.Week (_week);
			var shifts = HrDesk.Shifts ();
			_weekLbl.Text = L.T ("hr_roster_week", StaffUi.D (_week)) + "  ·  "
				+ L.T (_rw.Published ? "hr_roster_published" : "hr_roster_draft");
			_grid.BeginUpdate ();
			// Columns are rebuilt on each fill because their headers carry the dates of the shown
			// week.
			_grid.Columns.Clear ();
			_grid.Items.Clear ();
			_grid.Columns.Add (L.T ("hr_col_name"), 180);
			for (int i = 0; i < 7; i++) {
				var d = _week.AddDays (i);
				_grid.Columns.Add (StaffEditForm.DayName ((int)d.DayOfWeek) + " " + d.Day.ToString (Fmt.Inv), 110);
			}
			var rows = _staff.FindAll (m => m.Active);
			// The extra row has an empty Id, so it collects cells whose Staff is empty, which are
			// shifts without a person.
			rows.Add (new StaffMember { Id = "", Name = L.T ("hr_roster_open") });
			foreach (var m in rows) {
				var it = new ListViewItem (m.Name);
				int minutes = 0;
				for (int d2 = 0; d2 < 7; d2++) {
					var day = _week.AddDays (d2);
					var parts = new List<string> ();
					foreach (var cell in _rw.Cells) {
						// Cells match by staff Id and exact day. A cell whose shift template is
						// not found shows no name, and null is passed to StartOf, EndOf and
						// PaidOf.
						if (cell.Staff != m.Id || cell.Day != day) continue;
						var sh = ShiftTemplate.Find (shifts, cell.Shift);
						parts.Add ((sh != null ? sh.Name + " " : "")
							+ ScheduleDay.Hm (cell.StartOf (sh)) + "–" + ScheduleDay.Hm (cell.EndOf (sh)));
						minutes += cell.PaidOf (sh);
					}
					it.SubItems.Add (string.Join (" / ", parts.ToArray ()));
				}
				// Weekly paid minutes are shown as hours with one decimal, for example 450 minutes
				// as "7.5". The open row never shows a total.
				if (m.Id.Length > 0 && minutes > 0)
					it.Text = m.Name + "  (" + L.T ("hr_roster_hours",
						((decimal)minutes / 60).ToString ("0.#", System.Globalization.CultureInfo.InvariantCulture)) + ")";
				it.Tag = m;
				_grid.Items.Add (it);
			}
			_grid.EndUpdate ();
			// Widths are set after the rebuild because the columns are new: one value for the name
			// and seven for the days.
			StaffUi.Spread (_grid, 22, 11, 11, 11, 11, 11, 11, 11);
			var conflicts = HrDesk.Conflicts (_rw);
			var lines = new List<string> ();
			foreach (var c in conflicts) {
				// At most four conflicts are listed, followed by "…" when there are more.
				if (lines.Count >= 4) { lines.Add ("…"); break; }
				lines.Add (StaffUi.D (c.Day) + ": " + L.T (c.Key, c.Name, c.Minutes));
			}
			_conflicts.Text = conflicts.Count == 0 ? L.T ("hr_roster_no_conflicts")
				: L.T ("hr_roster_conflicts") + " — " + string.Join (" · ", lines.ToArray ());
			_conflicts.ForeColor = conflicts.Count == 0 ? Ui.Gray : Ui.Orange;
		}
	}
}
