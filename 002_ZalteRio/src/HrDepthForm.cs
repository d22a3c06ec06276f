/*
 * Three Windows Forms dialogs work on one payroll run: the run window, a box for editing one
 * figure on a staff line, and a box for adding a bonus, encashment, extra money or a deduction to
 * a line. The run window shows each line as a row of money columns with a total row, and passes
 * every change, step, recalculation and finalisation to HrDesk. After a change succeeds, the run
 * window calls Do, which reloads the run by Id from HrDesk.Runs() and redraws it. The two child
 * boxes report success through their public Saved flag, and the run window reads it only after the
 * modal dialog closes. Fill recomputes which buttons are enabled each time, from the run's Locked,
 * Editable, Status and IsSettlement values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    // ═══════════════════════════ the run (draft → closed) ═════════════════
    public class HrRunForm : Form
    {
        /// <summary>
        /// Not readonly, because Do swaps in the stored copy of the same run; the handlers read _r
        /// when clicked instead of capturing the constructor argument.
        /// </summary>
        HrRun _r;
        readonly ListView _lines = Ui.BigList(10.5f, 30);
        readonly Label _head = new Label();
        readonly Label _note = new Label();
        Button _review, _approve, _back, _finalise, _change, _addLine, _recalc, _retro;
        /// <summary>
        /// Read once at construction, so the WPS button below appears only if the settings pack had
        /// Wps set when the window opened.
        /// </summary>
        readonly bool _wps = HrDesk.Settings().Pack.Wps;

        public HrRunForm(HrRun r)
        {
            _r = r; Ui.Setup(this, true); Text = L.T("hr_run");
            var t = Ui.Table(1, 5);
            Ui.Rows(t, new[] { 44f, 46f, -100f, HrUi.BtnRow, HrUi.BtnRow });
            t.Padding = new Padding(8);

            _head.Dock = DockStyle.Fill; _head.Font = Ui.F(14, true); _head.AutoEllipsis = true;
            _head.TextAlign = ContentAlignment.MiddleLeft; t.Controls.Add(_head, 0, 0);
            _note.Dock = DockStyle.Fill; _note.Font = Ui.F(10, false); _note.ForeColor = Ui.Gray;
            _note.AutoEllipsis = true; t.Controls.Add(_note, 0, 1);

            // These ten headers line up with the ten widths given to Spread and with what Fill
            // adds per row: the name, eight money columns and the warnings text.
            foreach (string h in new[] { "hr_col_name", "hr_f_fixed", "hr_f_hours_pay", "hr_f_overtime",
                "hr_f_commission", "hr_f_additions", "hr_f_gross", "hr_f_deductions", "hr_f_net",
                "hr_dk_warnings" })
                _lines.Columns.Add(L.T(h), 110);

            _lines.DoubleClick += delegate { Change(); };
            // The ten shares add up to 100.
            StaffUi.Spread(_lines, new[] { 18f, 10f, 9f, 8f, 9f, 8f, 10f, 10f, 10f, 8f });
            t.Controls.Add(_lines, 0, 2);

            _change = StaffUi.Btn("hr_edit", Ui.Blue, delegate { Change(); });
            _addLine = StaffUi.Btn("hr_adj_add_btn", Ui.Green, delegate { AddLine(); });
            _recalc = StaffUi.Btn("hr_recalc", Ui.Gray, delegate { Do(HrDesk.Recalc(_r)); });
            _review = StaffUi.Btn("hr_step_review", Ui.Blue, delegate { Do(HrDesk.Step(_r, "review")); });
            _approve = StaffUi.Btn("hr_step_approve", Ui.Blue, delegate { Do(HrDesk.Step(_r, "approve")); });
            _back = StaffUi.Btn("hr_step_back", Ui.Gray, delegate { Do(HrDesk.Step(_r, "back")); });
            _finalise = StaffUi.Btn("hr_finalise", Ui.Orange, delegate { Finalise(); });
            _retro = StaffUi.Btn("hr_retro_btn", Ui.Gray, delegate { Retro(); });
            // Without TwoPerson, the review and approve buttons are never placed, but Fill still
            // sets their Enabled flag, so they must always be created.
            t.Controls.Add(HrDesk.Settings().TwoPerson
                ? HrUi.Buttons(_change, _addLine, _recalc, _review, _approve, _back, _finalise, _retro)
                : HrUi.Buttons(_change, _addLine, _recalc, _back, _finalise, _retro), 0, 3);

            var row = new List<Button> {
                StaffUi.Btn("hr_payslip", Ui.Blue, delegate { Payslip(); }),
                StaffUi.Btn("stf_excel", Ui.Green, delegate { Summary(true); }),
                StaffUi.Btn("stf_csv", Ui.Gray, delegate { Summary(false); })
            };
            // Settlement runs get a statement button in place of the bank sheet.
            row.Add(r.IsSettlement   // a settlement has its own statement, not the line worksheet
                ? StaffUi.Btn("hr_se_statement", Ui.Gray, delegate {
                    // If Settle is null, the button does nothing.
                    if (_r.Settle != null) StaffUi.Print(this, HrDesk.SettlementStatement(_r.Settle),
                        StaffUi.Title(L.T("hr_se_statement") + " · " + _r.Settle.Name));
                })
                : StaffUi.Btn("hr_bank_sheet", Ui.Gray, delegate { Bank(); }));
            if (_wps) row.Add(StaffUi.Btn("hr_wps_file", Ui.Gray, delegate { Sif(); }));
            Button close = StaffUi.Btn("close", Ui.Red, delegate { Close(); });
            // Setting CancelButton lets Esc close the window.
            row.Add(close); CancelButton = close;
            t.Controls.Add(HrUi.Buttons(row.ToArray()), 0, 4);

            Controls.Add(t); Fill();
        }

        /// <summary>
        /// why is a translation key: empty means say nothing, otherwise it is shown as it is,
        /// whether it reports an error or a result, and the run is reloaded either way.
        /// </summary>
        private void Do(string why)
        {
            if (why.Length > 0) BigMsg.Info(this, L.T(why));
            // If no stored run has this Id, the window keeps its current object.
            HrRun fresh = HrDesk.Runs().Find(delegate(HrRun x) { return x.Id == _r.Id; });
            if (fresh != null) _r = fresh;
            Fill();
        }

        private void Fill()
        {
            HrSettings s = HrDesk.Settings();
            _head.Text = L.T("hr_payroll") + "  ·  " + HrUi.Range(_r.From, _r.To) + "  ·  "
                + HrUi.RunState(_r) + "  ·  " + L.T("hr_f_net") + ": " + HrUi.M(_r.Net);

            var note = new System.Text.StringBuilder();
            // A locked run names who finalised it; when FinalAt does not parse as ISO, the raw
            // string is shown instead of a date.
            if (_r.Locked)
            {
                DateTimeOffset when;
                note.Append(L.T("hr_finalised_by", _r.FinalBy,
                    Stamps.TryParseIso(_r.FinalAt, out when) ? StaffUi.D(when.Date) : _r.FinalAt));
            }
            else note.Append(L.T("hr_draft_help"));
            // Settlement runs skip the variance check; other runs are compared with
            // HrDesk.Previous using the VarPct threshold.
            var variance = _r.IsSettlement ? new List<HrPayroll.VarianceRow>()
                                           : HrPayroll.Variance(_r, HrDesk.Previous(_r), s.VarPct);
            if (variance.Count > 0)
            {
                var names = new List<string>();
                // Math.Round uses banker's rounding, so a Pct of 12.6 shows as "13%" and 12.5 as
                // "12%".
                foreach (var v in variance) names.Add(v.Name + " " + Math.Round(v.Pct, 0).ToString(Fmt.Inv) + "%");
                note.Append("\n" + L.T("hr_variance_help", s.VarPct) + " " + string.Join(", ", names.ToArray()));
            }
            _note.Text = note.ToString();

            _lines.BeginUpdate(); _lines.Items.Clear();
            foreach (PayLine l in _r.Lines)
            {
                // The title is added only when it is not empty, for example "Name · Title".
                var row = new ListViewItem(l.Name + (l.Title.Length > 0 ? " · " + l.Title : ""));
                // one money column per earning and deduction kind — worksheet layout
                foreach (long m in new[] { l.Basic + l.Housing + l.Transport + l.Other,
                    l.HoursPay + l.DaysPay + l.PiecePay, l.Overtime, l.Commission,
                    l.Additions + l.ItemAllowances + l.Tips + l.RetroPlus, l.Gross, l.Deductions, l.Net })
                    row.SubItems.Add(HrUi.M(m));
                // Each warning key is translated, and manual edits add a pencil with their count,
                // such as "✎ 2", all joined with "; ".
                var notes = new List<string>();
                foreach (string w in l.Warnings) notes.Add(L.T(w));
                if (l.Edits.Count > 0) notes.Add("✎ " + l.Edits.Count.ToString(Fmt.Inv));
                row.SubItems.Add(string.Join("; ", notes.ToArray()));
                // Red is set after orange, so a negative net overrides the warning colour.
                if (l.Warnings.Count > 0) row.ForeColor = Ui.Orange;
                if (l.Net < 0) row.ForeColor = Ui.Red;
                // Tag carries the PayLine so Sel can cast it back; the total row gets no Tag.
                row.Tag = l; _lines.Items.Add(row);
            }
            // the company total row
            var tot = new ListViewItem(L.T("hr_total"));
            // The first five totals are summed from the lines, while gross, deductions and net
            // come from the run's own fields.
            long basic = 0, hours = 0, ot = 0, com = 0, adds = 0;
            foreach (PayLine l in _r.Lines)
            { basic += l.Basic + l.Housing + l.Transport + l.Other; hours += l.HoursPay + l.DaysPay + l.PiecePay;
              ot += l.Overtime; com += l.Commission; adds += l.Additions + l.ItemAllowances + l.Tips + l.RetroPlus; }
            foreach (long m in new[] { basic, hours, ot, com, adds, _r.Gross, _r.Deductions, _r.Net })
                tot.SubItems.Add(HrUi.M(m));
            // The empty cell fills the warnings column so the total row has as many cells as the
            // other rows.
            tot.SubItems.Add(""); tot.Font = Ui.F(10.5f, true); _lines.Items.Add(tot);
            _lines.EndUpdate();

            // Editing needs a run that is both unlocked and marked Editable; recalculation is also
            // barred for settlements.
            bool editable = !_r.Locked && _r.Editable;
            _change.Enabled = _addLine.Enabled = editable;
            _recalc.Enabled = editable && !_r.IsSettlement;
            // The steps follow the status: review from draft, approve from reviewed, and back from
            // reviewed or approved while unlocked.
            _review.Enabled = _r.Status == "draft";
            _approve.Enabled = _r.Status == "reviewed";
            _back.Enabled = !_r.Locked && (_r.Status == "reviewed" || _r.Status == "approved");
            _finalise.Enabled = !_r.Locked;
            // Retro amounts apply only to locked, non-settlement runs.
            _retro.Enabled = _r.Locked && !_r.IsSettlement;
        }

        private void Retro()
        {
            // Retro amounts go to the selected line's Staff, with the amount and reason given in
            // the amount form.
            PayLine l = Sel();
            if (l == null) { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            if (HrDepthUi.AmountForm(L.T("hr_retro_title") + " · " + l.Name, "", 0, true, true,
                    delegate(long a, string why) { return HrDesk.Retro(_r, l.Staff, a, why); }).Ask(this))
                BigMsg.Info(this, L.T("hr_retro_saved"));
        }

        private PayLine Sel() { return HrUi.Sel(_lines) as PayLine; }

        // a settlement's one line is the whole arithmetic, so it edits through the
        // settlement sheet; every other line edits through the figure box
        private void Change()
        {
            PayLine l = Sel();
            if (l == null) { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            // The locked check comes before the settlement branch, so a locked settlement cannot
            // be edited either.
            if (_r.Locked) { BigMsg.Info(this, L.T("hr_err_locked")); return; }
            // For a settlement, the settlement sheet edits the whole run, not the selected line.
            if (_r.IsSettlement) { if (HrDepthUi.SettleLineForm(_r).Ask(this)) Do(""); return; }
            // The using block disposes the modal form; Saved is read after ShowDialog returns, and
            // the run reloads only when it is true.
            using (var f = new HrFigureForm(_r, l))
            { f.ShowDialog(this); if (f.Saved) Do(""); }
        }

        private void AddLine()
        {
            PayLine l = Sel();
            if (l == null) { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            // The adjustment belongs to the selected line's staff, so a row must be picked first.
            using (var f = new HrAdjustForm(_r, l)) { f.ShowDialog(this); if (f.Saved) Do(""); }
        }

        /// <summary>Approve = pay: one date asked, the run posted and locked, and the
        /// number of postings and the withholding shown afterwards.</summary>
        private void Finalise()
        {
            // Cancelling the confirmation or the date picker, which returns null, leaves the run
            // untouched.
            if (!BigMsg.Confirm(this, L.T("hr_finalise_help"))) return;
            DateTime? when = DatePickForm.Ask(this, L.T("hr_dk_pay_date"), HrDesk.Today, false);
            if (when == null) return;
            int moves; long wh;
            // An empty error key means success; moves and wh then hold the posting count and the
            // withholding shown to the user.
            string err = HrDesk.Finalise(_r, when.Value, out moves, out wh);
            if (err.Length > 0) { BigMsg.Info(this, L.T(err)); return; }
            BigMsg.Info(this, L.T("hr_run_finalised") + "\n" + L.T("hr_dk_posted", moves, HrUi.M(wh)));
            Do("");
        }

        private void Payslip()
        {
            PayLine l = Sel();
            if (l == null) { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            // The print is logged with the period and the user before the payslip is produced.
            Store.Log("hr: payslip of " + l.Name + " (" + _r.From + ".." + _r.To + ") printed by " + StaffDesk.Who());
            StaffUi.Print(this, HrDesk.PayslipSections(_r, l), StaffUi.Title(L.T("hr_payslip") + " · " + l.Name));
        }

        private void Summary(bool excel)
        {
            Store.Log("hr: payroll summary " + _r.Id + " saved by " + StaffDesk.Who());
            var sec = new List<TaxSection> { HrText.Summary(_r, HrDesk.Locale, Money.FromMinor) };
            // The file name is "payroll-" followed by the run's From and To, and excel picks
            // spreadsheet or CSV.
            StaffUi.Export(this, sec, StaffUi.Title(L.T("hr_payroll")), "payroll-" + _r.From + "-" + _r.To, excel);
        }

        /// <summary>The bank list of the run, saved as a spreadsheet.</summary>
        private void Bank()
        {
            Store.Log("hr: bank sheet " + _r.Id + " saved by " + StaffDesk.Who());
            // The bank sheet gets a delegate for translating keys and is always saved as a
            // spreadsheet.
            StaffUi.Export(this, new List<TaxSection> { Wps.BankSheet(_r, delegate(string k) { return L.T(k); }, Money.FromMinor) },
                StaffUi.Title(L.T("hr_bank_sheet")), "bank-" + _r.From + "-" + _r.To, true);
        }

        /// <summary>The WPS file. A nonempty problem list is the whole answer and
        /// nothing is saved.</summary>
        private void Sif()
        {
            // When the result is not Ok, its problems are listed and nothing is saved.
            SifResult r = HrDesk.Sif(_r);
            if (!r.Ok)
            {
                var msgs = new List<string>();
                foreach (SifProblem p in r.Problems)
                    msgs.Add((p.Name.Length > 0 ? p.Name + ": " : "") + L.T(p.Key)
                        + (p.Value.Length > 0 ? " (" + p.Value + ")" : ""));
                BigMsg.Info(this, string.Join("\n", msgs.ToArray()));
                return;
            }
            Store.Log("hr: WPS file " + r.FileName + " saved by " + StaffDesk.Who());
            // The save filter is built from the file's own extension; Encoding.ASCII turns any
            // non-ASCII character into '?'.
            HrUi.SaveText(this, r.FileName, "SIF|*" + Path.GetExtension(r.FileName),
                System.Text.Encoding.ASCII.GetBytes(r.Content));
            BigMsg.Info(this, L.T("hr_check_bank_sif"));
        }
    }

    // ═══════════════════════════ the line figure box ══════════════════════
    public class HrFigureForm : Form
    {
        /// <summary>
        /// The run and line are fixed for the dialog's lifetime; Saved is set only when an edit
        /// succeeds.
        /// </summary>
        readonly HrRun _r; readonly PayLine _l;
        public bool Saved;
        // the figures a line can be edited for
        static readonly string[] Fields = { "basic", "housing", "transport", "other", "hours_pay",
            "days_pay", "piece_pay", "overtime", "commission", "tips", "unpaid", "absent",
            "late", "advance", "loan", "si", "tax" };
        /// <summary>
        /// Maps a field id to its label key: "si" becomes "hr_f_si_emp", "units" becomes
        /// "hr_units", and for example "overtime" becomes "hr_f_overtime".
        /// </summary>
        public static string FieldKey(string f) { return f == "si" ? "hr_f_si_emp" : f == "units" ? "hr_units" : "hr_f_" + f; }

        readonly ComboBox _field = HrUi.Combo();
        readonly TextBox _value = HrUi.Num(), _reason = HrUi.Box();
        readonly Label _was = new Label();
        readonly Label _err = HrUi.Err();

        public HrFigureForm(HrRun r, PayLine l)
        {
            _r = r; _l = l;
            HrUi.Dialog(this, L.T("hr_edit") + " · " + l.Name, 700, 400);
            var t = Ui.Table(2, 7);
            Ui.Cols(t, new[] { -30f, -70f });
            Ui.Rows(t, new[] { 38f, 46f, 34f, 46f, 46f, -100f, 60f });

            Label head = Ui.Lbl(L.T("hr_edit") + "  ·  " + l.Name, 14, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true; t.Controls.Add(head, 0, 0); t.SetColumnSpan(head, 2);
            // Each item pairs the field id with its translated label, and HrItem.IdOf reads the id
            // back.
            foreach (string f in Fields) _field.Items.Add(new HrItem(f, L.T(FieldKey(f))));
            // Picking a field shows its current value and fills it into the amount box, so saving
            // unchanged writes back the same figure.
            _field.SelectedIndexChanged += delegate
            {
                _was.Text = L.T("hr_dk_now", HrUi.M(_l.Get(HrItem.IdOf(_field))));
                _value.Text = Fmt.Money(Money.FromMinor(_l.Get(HrItem.IdOf(_field))));
            };
            t.Controls.Add(StaffUi.Lbl("hr_edit_field"), 0, 1); t.Controls.Add(_field, 1, 1);
            _was.Dock = DockStyle.Fill; _was.ForeColor = Ui.Gray; _was.AutoEllipsis = true;
            _was.TextAlign = ContentAlignment.MiddleLeft; t.Controls.Add(_was, 1, 2);
            t.Controls.Add(StaffUi.Lbl("hr_col_amount"), 0, 3); t.Controls.Add(_value, 1, 3);
            t.Controls.Add(StaffUi.Lbl("hr_reason"), 0, 4); t.Controls.Add(_reason, 1, 4);
            t.Controls.Add(_err, 0, 5); t.SetColumnSpan(_err, 2);

            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            Control row = HrUi.Buttons(StaffUi.Btn("save", Ui.Green, delegate { Save(); }), cancel);
            t.Controls.Add(row, 0, 6); t.SetColumnSpan(row, 2);
            // The index is set last, after the handler is attached, so the handler runs at once
            // and shows the first field, "basic".
            Controls.Add(t); CancelButton = cancel; _field.SelectedIndex = 0;
        }

        private void Save()
        {
            // Only negative amounts are rejected here, so zero reaches EditLine; any other error
            // key comes back from HrDesk and stays on the form.
            long v = HrUi.Minor(_value);
            string err = v < 0 ? "hr_err_amount"
                : HrDesk.EditLine(_r, _l.Staff, HrItem.IdOf(_field), v, _reason.Text);
            if (err.Length > 0) { _err.Text = L.T(err); return; }
            Saved = true; Close();
        }
    }

    // ═══════════════════════════ bonus / encashment / extra money ═════════
    public class HrAdjustForm : Form
    {
        readonly HrRun _r; readonly PayLine _l;
        public bool Saved;
        readonly ComboBox _kind = HrUi.Combo();
        readonly TextBox _label = HrUi.Box(), _amount = HrUi.Num(), _reason = HrUi.Box();
        readonly Label _err = HrUi.Err();

        public HrAdjustForm(HrRun r, PayLine l)
        {
            _r = r; _l = l;
            HrUi.Dialog(this, L.T("hr_adj_add_btn") + " · " + l.Name, 700, 420);
            var t = Ui.Table(2, 7);
            Ui.Cols(t, new[] { -30f, -70f });
            Ui.Rows(t, new[] { 38f, 46f, 46f, 46f, 46f, -100f, 60f });

            Label head = Ui.Lbl(L.T("hr_adj_add_btn") + "  ·  " + l.Name, 14, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true; t.Controls.Add(head, 0, 0); t.SetColumnSpan(head, 2);
            // Four kinds are offered, and each one's label key is "hr_adj_" plus its id.
            foreach (string k in new[] { "bonus", "encash", "add", "deduct" })
                _kind.Items.Add(new HrItem(k, L.T("hr_adj_" + k)));
            // Bonus is preselected, so a kind is always chosen.
            _kind.SelectedIndex = 0;
            t.Controls.Add(StaffUi.Lbl("hr_col_type"), 0, 1); t.Controls.Add(_kind, 1, 1);
            t.Controls.Add(StaffUi.Lbl("hr_adj_label"), 0, 2); t.Controls.Add(_label, 1, 2);
            t.Controls.Add(StaffUi.Lbl("hr_col_amount"), 0, 3); t.Controls.Add(_amount, 1, 3);
            t.Controls.Add(StaffUi.Lbl("hr_reason"), 0, 4); t.Controls.Add(_reason, 1, 4);
            Label hint = HrUi.Note(L.T("hr_adj_label_hint"));
            // The hint and the error label share one spanning cell, with the hint docked to the
            // top and the error to the bottom.
            Panel stack = new Panel { Dock = DockStyle.Fill };
            hint.Dock = DockStyle.Top; hint.Height = 26;
            _err.Dock = DockStyle.Bottom; _err.Height = 26;
            stack.Controls.Add(hint); stack.Controls.Add(_err);
            t.Controls.Add(stack, 0, 5); t.SetColumnSpan(stack, 2);

            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            Control row = HrUi.Buttons(StaffUi.Btn("hr_adj_add_btn", Ui.Green, delegate { Save(); }), cancel);
            t.Controls.Add(row, 0, 6); t.SetColumnSpan(row, 2);
            Controls.Add(t); CancelButton = cancel;
        }

        private void Save()
        {
            // bonus / encashment / add money / deduction, all with a positive amount
            long amt = HrUi.Minor(_amount);
            // Zero or a negative amount is refused, because the kind alone decides whether money
            // is added or taken away.
            if (amt <= 0) { _err.Text = L.T("hr_err_amount"); return; }
            // Label and reason are trimmed and then cut to 60 and 200 characters.
            var a = new PayAdjust
            {
                Kind = HrItem.IdOf(_kind), Label = HrKeys.Cut(_label.Text.Trim(), 60),
                Amount = amt, Reason = HrKeys.Cut(_reason.Text.Trim(), 200)
            };
            // An error key keeps the form open with the message; success sets Saved so the run
            // window reloads.
            string err = HrDesk.Adjust(_r, _l.Staff, a, null);
            if (err.Length > 0) { _err.Text = L.T(err); return; }
            Saved = true; Close();
        }
    }
}
