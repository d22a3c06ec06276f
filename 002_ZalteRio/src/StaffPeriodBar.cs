/*
 * Offers three preset ranges and a two-step custom pick for a staff report period, and shows the
 * current range as text. Every change goes through Set, which orders the dates, drops the time,
 * refreshes the label and raises Changed. The constructor sets the initial range without raising
 * Changed, so the parent must do its own first load.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {

    /// <summary>
    /// Period bar for the staff reports: today, this week, this month or
    /// picked dates. With startWithMonth it starts on the first of the current
    /// month. The parent rebuilds its list when Changed fires.
    /// </summary>
    public class StaffPeriodBar : TableLayoutPanel {
        /// <summary>
        /// Whole dates with From not after To when set through Set; writing them directly neither
        /// refreshes the label nor raises Changed.
        /// </summary>
        public DateTime From;
        public DateTime To;
        public event EventHandler Changed;
        private readonly Label _shown;

        public StaffPeriodBar(bool startWithMonth) {
            From = Host.Clock.Now.Date;
            To = Host.Clock.Now.Date;
            Dock = DockStyle.Fill; Margin = new Padding(0);
            ColumnCount = 5; RowCount = 1;
            Ui.Cols(this, new float[] { -17F, -17F, -17F, -19F, -30F });
            Ui.Rows(this, new float[] { -100F });

            Controls.Add(StaffUi.Btn("today", Ui.Blue, (a, b) => Set(Host.Clock.Now.Date, Host.Clock.Now.Date)), 0, 0);
            Controls.Add(StaffUi.Btn("stf_this_week", Ui.Blue, (a, b) => {
                DateTime n = Host.Clock.Now.Date; Set(WeekStart(n), n);
            }), 1, 0);
            Controls.Add(StaffUi.Btn("tax_this_month", Ui.Blue, (a, b) => {
                DateTime n = Host.Clock.Now.Date; Set(new DateTime(n.Year, n.Month, 1), n);
            }), 2, 0);
            Controls.Add(StaffUi.Btn("tax_custom", Ui.Gray, (a, b) => Custom()), 3, 0);
            _shown = Ui.Lbl("", 11F, true, ContentAlignment.MiddleCenter);
            _shown.AutoEllipsis = true; Controls.Add(_shown, 4, 0);

            DateTime m = Host.Clock.Now.Date;
            if (startWithMonth) From = new DateTime(m.Year, m.Month, 1);
            Show_();
        }

        /// <summary>First day of the week that holds d — the current culture's week start.</summary>
        public static DateTime WeekStart(DateTime d) {
            int first = (int)System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            // Days to step back from d to the culture's first weekday; for example, with Monday
            // (1) first and d a Sunday (0), (0 - 1 + 7) % 7 = 6, so the week starts six days
            // earlier.
            int back = ((int)d.DayOfWeek - first + 7) % 7;
            return d.Date.AddDays(-back);
        }

        public void Set(DateTime from, DateTime to) {
            // Reversed input is swapped, so Set(5th, 2nd) gives the range from the 2nd to the 5th.
            if (to < from) { DateTime x = to; to = from; from = x; }
            From = from.Date; To = to.Date;
            Show_();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        private void Show_() {
            // A single day shows one date, and a range shows both dates joined by an arrow.
            _shown.Text = TaxExport.Ltr(StaffUi.D(From)
                + (To != From ? " → " + StaffUi.D(To) : ""));
        }

        private void Custom() {
            Form f = FindForm();
            DateTime? a = DatePickForm.Ask(f, L.T("stf_from"), From, false);
            if (a == null) return;
            // Cancelling either prompt leaves the range unchanged; the end prompt starts at the
            // current To, or at the chosen start if To is earlier.
            DateTime? b = DatePickForm.Ask(f, L.T(""), To < a.Value ? a.Value : To, false);
            if (b != null) Set(a.Value, b.Value);
        }
    }
}
