/*
 * A modal date dialog where the calendar, four quick-pick buttons and a text box all feed one
 * date, kept in step through SetDate and the _syncing flag. Ask shows the form and returns Result
 * on OK or null on cancel. OK takes the date from the text box, while "No expiry" returns
 * DateTime.MinValue, so callers can tell clearing apart from cancelling.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    ///<summary>Expiry-date dialog: a calendar, quick picks a number of months ahead, and the day typed by hand.
    ///Parsing is Fmt.ParseDate.</summary>
    public class DatePickForm : Form
    {
        private readonly MonthCalendar _cal;
        private readonly TextBox _text;
        /// <summary>
        /// True while one control is being updated from the other, so the calendar and text
        /// handlers don't bounce the change back and forth.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Read after OK, and holds DateTime.MinValue when "No expiry" was chosen.
        /// </summary>
        public DateTime Result;

        ///<summary>Null on cancel. allowClear shows "No expiry" for dialogs where a date is optional.</summary>
        public static DateTime? Ask(IWin32Window owner, string title, DateTime current, bool allowClear)
        {
            using (var f = new DatePickForm(title, current, allowClear))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : (DateTime?)null;
        }

        private DatePickForm(string title, DateTime current, bool allowClear)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(560, 520);
            Padding = new Padding(16);

            var table = Ui.Table(1, 6);
            Ui.Rows(table, 50, 56, 52, -100, 34, 62);
            table.Controls.Add(Ui.Lbl(title, 16, true, ContentAlignment.MiddleCenter), 0, 0);

            var quick = new FlowLayoutPanel();
            quick.Dock = DockStyle.Fill; quick.WrapContents = false; quick.FlowDirection = FlowDirection.LeftToRight;
            quick.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            foreach (int months in new[] { 1, 3, 6, 12 })
            {
                // Each button adds its month count to today at click time, so +3 pressed on 31
                // January gives 30 April, because AddMonths clamps to the month's last day.
                int m = months;
                var b = Ui.Btn("+" + months.ToString(Fmt.Inv) + " " + L.T(months == 1 ? "month" : "months"), 11,
                    Ui.LightGray, Ui.Text, (s, e) => SetDate(DateTime.Today.AddMonths(m)));
                b.Size = new Size(118, 46); b.Margin = new Padding(3);
                quick.Controls.Add(b);
            }
            table.Controls.Add(quick, 0, 1);

            _text = new TextBox();
            _text.Font = Ui.F(16, false);
            _text.Dock = DockStyle.Fill;
            _text.RightToLeft = RightToLeft.No;
            _text.TextAlign = HorizontalAlignment.Center;
            _text.Margin = new Padding(0, 3, 0, 3);
            _text.TextChanged += (s, e) =>
            {
                if (_syncing) return;
                var d = Fmt.ParseDate(_text.Text);
                // Only text that parses to a real date moves the calendar, so half-typed text
                // leaves it where it was, and a date the calendar refuses is ignored.
                if (d > DateTime.MinValue) { _syncing = true; try { _cal.SetDate(d); } catch { } _syncing = false; }
            };
            table.Controls.Add(_text, 0, 2);

            _cal = new MonthCalendar();
            _cal.Font = Ui.F(12, false);
            _cal.MaxSelectionCount = 1;
            _cal.ShowToday = true;
            _cal.Anchor = AnchorStyles.None;
            _cal.RightToLeft = RightToLeft.No;
            // Clicks and keyboard moves on the calendar both go through SetDate to rewrite the
            // text, and the guard skips changes that SetDate itself caused.
            _cal.DateSelected += (s, e) => { if (!_syncing) SetDate(_cal.SelectionStart.Date); };
            _cal.DateChanged += (s, e) => { if (!_syncing) SetDate(_cal.SelectionStart.Date); };
            table.Controls.Add(_cal, 0, 3);

            var hint = Ui.Lbl(L.T("expiry_hint"), 9.5f, false, ContentAlignment.MiddleCenter);
            hint.ForeColor = Ui.Gray;
            table.Controls.Add(hint, 0, 4);

            var actions = Ui.Table(3, 1);
            Ui.Cols(actions, -40, -30, -30);
            var ok = Ui.Btn(L.T("ok"), 15, Ui.Green, Color.White, (s, e) => Accept());
            ok.Dock = DockStyle.Fill; actions.Controls.Add(ok, 0, 0);
            // Skips Accept's parsing, so the dialog closes as OK whatever the text box holds.
            var clear = Ui.Btn(L.T("no_expiry"), 12, Ui.Orange, Color.White, (s, e) => { Result = DateTime.MinValue; DialogResult = DialogResult.OK; });
            clear.Dock = DockStyle.Fill; clear.Visible = allowClear;
            actions.Controls.Add(clear, 1, 0);
            var cancel = Ui.Btn(L.T("cancel"), 15, Ui.Gray, Color.White, (s, e) => { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill; actions.Controls.Add(cancel, 2, 0);
            table.Controls.Add(actions, 0, 5);
            Controls.Add(table);
            CancelButton = cancel;
            AcceptButton = ok;
            // The starting date has its time dropped and falls back to today when no date was
            // given.
            SetDate(current > DateTime.MinValue ? current.Date : DateTime.Today);
        }

        private void SetDate(DateTime d)
        {
            _syncing = true;
            // The text box still shows the date even when the calendar rejects it as out of range.
            try { _cal.SetDate(d); } catch { }
            _text.Text = Fmt.Date(d);
            _syncing = false;
        }

        private void Accept()
        {
            var d = Fmt.ParseDate(_text.Text);
            // Checks the text rather than the calendar, so a typed date wins, and text that won't
            // parse keeps the dialog open.
            if (d == DateTime.MinValue) { BigMsg.Info(this, L.T("bad_date")); return; }
            Result = d;
            DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the dialog as cancelled before any focused control can act on the key.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
