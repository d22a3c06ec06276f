/*
 * Builds the labour tab and fills it. A period bar picks a date range, and FillLabour asks
 * HrDesk.LabourDays for per-day figures and a per-person load. From those it fills a day list with
 * a total row, a one-line summary and a people list. The cost, labour-percentage and rate columns
 * exist only when _pay is set, so the column lists, their widths and the row cells are all built
 * under the same condition and in the same order. LabourOut exports whatever the day list shows at
 * that moment, so an export reflects the last fill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		readonly Label _lsum = new Label ();
		readonly ListView _ldays = Ui.BigList (10.5f, 28);
		readonly ListView _lpeople = Ui.BigList (10.5f, 28);
		readonly StaffPeriodBar _lperiod = new StaffPeriodBar (false);
		/// <summary>
		/// Days returned by the last FillLabour call; each fill replaces the whole list.
		/// </summary>
		List<LabourDay> _labour = new List<LabourDay> ();

		TabPage LabourTab () {
			var p = Page ("hr_labour_title");
			var t = Ui.Table (1, 6);
			// Six row sizes, one for each control placed at rows 0 to 5 below: head, day list,
			// summary, people list, note, buttons.
			Ui.Rows (t, 52, -58, 34, -42, HrUi.Tall ? 76 : 50, HrUi.BtnRow);
			var head = StaffUi.Line (2);
			Ui.Cols (head, -26, -74);
			var h = Ui.Lbl (L.T ("hr_labour_title"), 12, true, ContentAlignment.MiddleLeft);
			h.AutoEllipsis = true;
			h.ForeColor = Ui.Blue;
			head.Controls.Add (h, 0, 0);
			var how = HrUi.Note (L.T ("hr_labour_how") + (_pay ? "" : "  " + L.T ("hr_labour_no_cost")));
			how.Dock = DockStyle.Fill;
			var today = HrDesk.Today;
			var yesterday = today.AddDays (-1);
			// The default period is the seven days ending yesterday: if today is the 15th, the
			// range is the 8th to the 14th. The Changed handler is attached after this Set, so
			// this first Set cannot reach FillLabour through it.
			_lperiod.Set (yesterday.AddDays (-6), yesterday);
			_lperiod.Changed += (s, e) => { FillLabour (); };
			_lperiod.Dock = DockStyle.Fill;
			head.Controls.Add (_lperiod, 1, 0);
			t.Controls.Add (head, 0, 0);
			// This column order must match the sub-item order in DayRow: day, scheduled, worked,
			// [cost], sales, receipts, [percent], sales per hour.
			var days = new List<string> { "stf_day", "hr_labour_scheduled", "hr_labour_worked" };
			if (_pay) days.Add ("hr_labour_cost");
			days.AddRange (new[] { "hr_labour_sales", "receipts" });
			if (_pay) days.Add ("hr_labour_pct");
			days.Add ("hr_labour_splh");
			foreach (var c in days) _ldays.Columns.Add (L.T (c), 110);
			// There is one width per column: eight values with pay and six without.
			if (_pay) StaffUi.Spread (_ldays, 18, 11, 11, 12, 14, 10, 10, 14);
			else StaffUi.Spread (_ldays, 22, 14, 14, 18, 14, 18);
			t.Controls.Add (_ldays, 0, 1);
			_lsum.Dock = DockStyle.Fill;
			_lsum.Font = Ui.F (11, true);
			_lsum.AutoEllipsis = true;
			_lsum.TextAlign = ContentAlignment.MiddleLeft;
			t.Controls.Add (_lsum, 0, 2);
			var people = new List<string> { "hr_labour_people", "hr_labour_scheduled", "hr_labour_worked" };
			if (_pay) { people.Add ("hr_labour_rate"); people.Add ("hr_labour_cost"); }
			foreach (var c in people) _lpeople.Columns.Add (L.T (c), 110);
			if (_pay) StaffUi.Spread (_lpeople, 34, 16, 16, 16, 18);
			else StaffUi.Spread (_lpeople, 50, 25, 25);
			t.Controls.Add (_lpeople, 0, 3);
			t.Controls.Add (how, 0, 4);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("hr_labour_tab_staffing", Ui.Blue, (s, e) =>
					{ using (var f = new HrStaffingForm ()) f.ShowDialog (this); }),
				StaffUi.Btn ("stf_excel", Ui.Green, (s, e) => { LabourOut (true); }),
				StaffUi.Btn ("stf_csv", Ui.Gray, (s, e) => { LabourOut (false); })), 0, 5);
			p.Controls.Add (t);
			return p;
		}

		/// <summary>
		/// Zero or negative minutes show as a blank cell instead of a zero duration.
		/// </summary>
		static string H (int min) { return min > 0 ? Attendance.Hours (min) : ""; }

		void FillLabour () {
			HrDesk.LabourLoad load;
			_labour = HrDesk.LabourDays (_lperiod.From, _lperiod.To, _pay, out load);
			_ldays.BeginUpdate ();
			_ldays.Items.Clear ();
			// The total row is a fresh LabourDay that only adds up the five additive fields. Its
			// percentage and sales-per-hour are not summed here; DayRow reads them from this total
			// object.
			var total = new LabourDay { Day = _lperiod.From };
			foreach (var d in _labour) {
				_ldays.Items.Add (DayRow (StaffEditForm.DayName ((int)d.Day.DayOfWeek) + " "
					+ StaffUi.D (d.Day), d));
				total.ScheduledMin += d.ScheduledMin;
				total.WorkedMin += d.WorkedMin;
				total.Cost += d.Cost;
				total.Sales += d.Sales;
				total.Receipts += d.Receipts;
			}
			var sum = DayRow (L.T ("hr_total"), total);
			sum.Font = Ui.F (10.5f, true);
			_ldays.Items.Add (sum);
			_ldays.EndUpdate ();
			var s = HrDesk.Settings ();
			// Worked hours and sales always appear. With pay, the labour percentage follows, and
			// the target is added in brackets when one above zero is set. "0.#" gives one decimal
			// at most, so 23.46 shows as "23.5" and 20 shows as "20".
			_lsum.Text = L.T ("hr_labour_worked") + ": " + Attendance.Hours (total.WorkedMin)
				+ "   ·   " + L.T ("hr_labour_sales") + ": " + HrUi.M (total.Sales)
				+ (_pay ? "   ·   " + L.T ("hr_labour_pct") + ": "
					+ total.LabourPct.ToString ("0.#", CultureInfo.InvariantCulture) + "%"
					+ (s.LabourPct > 0 ? " (" + L.T ("hr_dk_target") + " "
						+ s.LabourPct.ToString ("0.#", CultureInfo.InvariantCulture) + "%)" : "") : "");
			// The summary turns red only when pay is on, a target is set and the total is strictly
			// above it; a total equal to the target stays blue.
			_lsum.ForeColor = _pay && s.LabourPct > 0 && total.LabourPct > s.LabourPct ? Ui.Red : Ui.Blue;
			_lpeople.BeginUpdate ();
			_lpeople.Items.Clear ();
			foreach (var lp in load.People) {
				var it = new ListViewItem (lp.Name);
				it.SubItems.Add (H (lp.ScheduledMin));
				it.SubItems.Add (H (lp.WorkedMin));
				if (_pay) {
					// The per-minute rate times 60, rounded, is shown as an hourly rate: 0.25 per
					// minute shows as 15.
					it.SubItems.Add (HrUi.M ((long)Math.Round (lp.RatePerMinute * 60)));
					it.SubItems.Add (HrUi.M (lp.Cost));
				}
				_lpeople.Items.Add (it);
			}
			// A placeholder row with no Tag stands in when nobody has any load in the period.
			if (load.People.Count == 0)
				_lpeople.Items.Add (new ListViewItem (L.T ("hr_ts_none")));
			_lpeople.EndUpdate ();
		}

		/// <summary>
		/// Builds one row in the same cell order as the columns added in LabourTab. It is used for
		/// each day and for the total row.
		/// </summary>
		ListViewItem DayRow (string label, LabourDay d) {
			var it = new ListViewItem (label);
			it.SubItems.Add (H (d.ScheduledMin));
			it.SubItems.Add (H (d.WorkedMin));
			if (_pay) it.SubItems.Add (HrUi.M (d.Cost));
			it.SubItems.Add (HrUi.M (d.Sales));
			it.SubItems.Add (d.Receipts.ToString (Fmt.Inv));
			// The percentage cell is left blank on days without sales, so no percentage is shown
			// against zero sales.
			if (_pay) it.SubItems.Add (d.Sales > 0 ? d.LabourPct.ToString ("0.#", CultureInfo.InvariantCulture) + "%" : "");
			it.SubItems.Add (d.Splh > 0 ? HrUi.M (d.Splh) : "");
			var s = HrDesk.Settings ();
			// This uses the same red rule as the summary, but also needs sales on that day.
			if (_pay && s.LabourPct > 0 && d.Sales > 0 && d.LabourPct > s.LabourPct) it.ForeColor = Ui.Red;
			return it;
		}

		/// <summary>
		/// Copies every column header and every row's displayed text, including the total row, into
		/// one TaxSection, so the export holds the shown strings rather than raw numbers. The
		/// period and the current user are logged before the export dialog opens.
		/// </summary>
		void LabourOut (bool excel) {
			var s = new TaxSection { Key = "labour", Title = L.T ("hr_labour_title"),
				Columns = new string[_ldays.Columns.Count] };
			for (int i = 0; i < _ldays.Columns.Count; i++) s.Columns[i] = _ldays.Columns[i].Text;
			foreach (ListViewItem it in _ldays.Items) {
				var row = new object[it.SubItems.Count];
				for (int i = 0; i < row.Length; i++) row[i] = it.SubItems[i].Text;
				s.Rows.Add (row);
			}
			Store.Log ("hr: labour " + HrKeys.Day (_lperiod.From) + ".." + HrKeys.Day (_lperiod.To)
				+ " saved by " + StaffDesk.Who ());
			StaffUi.Export (this, new List<TaxSection> { s }, StaffUi.Title (L.T ("hr_labour_title")),
				"labour-" + StaffUi.FileDate (_lperiod.From) + "-" + StaffUi.FileDate (_lperiod.To), excel);
		}
	}
}
