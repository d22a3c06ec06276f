/*
 * Shows a dialog where a customer collects part or all of what is left on each job line and pays
 * what is due, for jobs collected over several visits. The constructor builds one quantity spinner
 * for each line that still has something left. Each spinner change calls Quote, which turns the
 * picks into a JobCollectPlan through JobRules.Plan and shows either its error or its totals. Go
 * checks the plan and the payment again and stores Plan, Tender and Handed for the caller. It
 * closes with OK only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Pick an amount of each item (all or part) → pay what's due —
    /// for customers who collect in several visits.</summary>
    public sealed class JobCollectForm : Form
    {
        /// <summary>
        /// Plan, Tender and Handed are the dialog's results. Go sets all three only just before it
        /// returns OK, so after Cancel Plan stays null and Tender keeps "CASH".
        /// </summary>
        public JobCollectPlan Plan;
        public string Tender = "CASH";
        public long Handed;
        private readonly JobState _st;
        private readonly Label _sum;
        private readonly Label _err;
        private readonly ComboBox _tender;
        private readonly TextBox _handed;
        /// <summary>
        /// _take and _index are parallel lists: entry i of _take is the spinner for job line
        /// _index[i]. The map is needed because lines with nothing left get no row, so row numbers
        /// and line numbers differ.
        /// </summary>
        private readonly List<NumericUpDown> _take = new List<NumericUpDown>();
        private readonly List<int> _index = new List<int>();

        public JobCollectForm(JobState st)
        {
            _st = st;
            Ui.Setup(this, false);
            Text = L.T("job_collect") + " — " + st.Job.Shown + " · " + st.Job.Name;
            ClientSize = new Size(820, 600);
            TableLayoutPanel root = Ui.Table(1, 5);
            Ui.Rows(root, 36, -100, 64, JobUi.Row * 2, JobUi.BtnRow);
            root.Padding = new Padding(10);
            root.Controls.Add(JobUi.Lbl(st.Job.Template == "repair" ? L.T("job_err_part_repair") : L.T("job_collect_some")), 0, 0);
            // Row 0 holds the headers. RowCount is set again after the loop, once fully collected
            // lines have been skipped.
            TableLayoutPanel t = Ui.Table(3, Math.Max(1, st.Job.Lines.Count) + 1);
            t.AutoScroll = true;
            Ui.Cols(t, -60, -20, -20);
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, JobUi.Tall ? 44 : 34));
            t.Controls.Add(JobUi.Lbl(L.T("job_col_item")), 0, 0);
            t.Controls.Add(JobUi.Lbl(L.T("job_left")), 1, 0);
            t.Controls.Add(JobUi.Lbl(L.T("job_dk_take")), 2, 0);
            int row = 1;
            for (int i = 0; i < st.Job.Lines.Count; i++)
            {
                long left = st.Left(i);
                // A line with zero or less left gets no row and never reaches Picks.
                if (left <= 0) continue;
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, JobUi.Row));
                t.Controls.Add(JobUi.Lbl(st.Job.Lines[i].Name), 0, row);
                t.Controls.Add(JobUi.Lbl(JobDesk.Q(left)), 1, row);
                // st.Left is in thousandths and the spinner shows whole units. Left 2500 gives a
                // maximum of 2.5 with three decimals, and left 3000 gives 3 with none. The spinner
                // starts at the full remainder. For a repair job it is disabled, so everything
                // left is always taken.
                var take = new NumericUpDown
                {
                    Minimum = 0, Maximum = Money.FromThousandths(left), DecimalPlaces = left % 1000 == 0 ? 0 : 3,
                    Value = Money.FromThousandths(left), Dock = DockStyle.Fill, Font = Ui.F(11f),
                    Enabled = st.Job.Template != "repair", Margin = new Padding(3, 7, 3, 3)
                };
                take.ValueChanged += (s, e) => Quote();
                t.Controls.Add(take, 2, row);
                _take.Add(take);
                _index.Add(i);
                row++;
            }
            // The trailing 100% row takes up the spare height, so item rows keep their fixed
            // height.
            t.RowCount = row + 1;
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(t, 0, 1);
            _sum = Ui.Lbl("", 12.5f, true);
            root.Controls.Add(_sum, 0, 2);
            TableLayoutPanel pay = JobUi.Fields(2);
            int r = 0;
            _tender = JobUi.Combo();
            _tender.Items.Add(L.T("ins_tender_cash"));
            _tender.Items.Add(L.T("ins_tender_card"));
            _tender.SelectedIndex = 0;
            // The handed amount only applies to cash, which is index 0, so the box is disabled for
            // card.
            _tender.SelectedIndexChanged += (s, e) => { _handed.Enabled = _tender.SelectedIndex == 0; };
            JobUi.AddRow(pay, ref r, L.T("ins_paid_by"), _tender);
            _handed = JobUi.Num("");
            JobUi.AddRow(pay, ref r, L.T("job_handed"), _handed);
            root.Controls.Add(pay, 0, 3);
            TableLayoutPanel bot = Ui.Table(3, 1);
            Ui.Cols(bot, -45, -30, -25);
            bot.Controls.Add(JobUi.Btn(L.T("job_collect_go"), Ui.Green, (s, e) => Go()), 0, 0);
            _err = Ui.Lbl("", 9.5f, true);
            _err.ForeColor = Ui.Red;
            bot.Controls.Add(_err, 1, 0);
            Button cancel = JobUi.Btn(L.T("cancel"), Ui.Gray, (s, e) => { DialogResult = DialogResult.Cancel; });
            bot.Controls.Add(cancel, 2, 0);
            root.Controls.Add(bot, 0, 4);
            Controls.Add(root);
            CancelButton = cancel;
            // The first Quote fills the summary before the user changes anything.
            Quote();
        }

        /// <summary>
        /// Converts the spinner values back to thousandths, keyed by the real line index. Zero
        /// picks are left out, so the plan only sees lines that are being taken.
        /// </summary>
        private Dictionary<int, long> Picks()
        {
            var d = new Dictionary<int, long>();
            for (int i = 0; i < _take.Count; i++)
            {
                long th = Money.ToThousandths(_take[i].Value);
                if (th > 0) d[_index[i]] = th;
            }
            return d;
        }

        /// <summary>
        /// An Error key from JobRules.Plan is shown translated and blanks the summary. The plan is
        /// returned either way, so Go can check the same result the user saw.
        /// </summary>
        private JobCollectPlan Quote()
        {
            JobCollectPlan p = JobRules.Plan(_st, Picks());
            if (p.Error.Length > 0) { _sum.Text = ""; _err.Text = L.T(p.Error); return p; }
            _err.Text = "";
            _sum.Text = L.T("job_total") + " " + JobDesk.M(p.Total) + "   ·   " + L.T("job_deposit_used")
                + " " + JobDesk.M(p.DepositUse) + "   ·   " + L.T("job_pay_now") + " " + JobDesk.MC(p.Pay);
            return p;
        }

        private void Go()
        {
            JobCollectPlan p = Quote();
            if (p.Error.Length > 0) return;
            Tender = _tender.SelectedIndex == 1 ? "CARD" : "CASH";
            // JobUi.Minor returns 0 for an empty box and -1 for text that is not a money amount.
            long handed = JobUi.Minor(_handed);
            if (handed < 0) { _err.Text = L.T("not_enough"); return; }
            // A card is charged exactly what's due; cash handed must cover the due.
            if (Tender == "CASH" && handed > 0 && handed < p.Pay) { _err.Text = L.T("not_enough"); return; }
            // An empty cash box counts as exact payment: with Pay 25000 and nothing typed, Handed
            // becomes 25000. If 30000 is typed, Handed becomes 30000.
            Handed = Tender == "CASH" ? Math.Max(handed, p.Pay) : p.Pay;
            Plan = p;
            DialogResult = DialogResult.OK;
        }
    }
}
