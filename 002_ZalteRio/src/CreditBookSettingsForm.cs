/*
 * Edits the credit book settings in an admin-only modal dialog. The constructor reads the current
 * values from CreditBookDesk.Setup once and lays them out in two columns: terms, limit and payment
 * message on the left, reminder timing on the right. Save turns each control into a string keyed
 * by its setting name, rejects unreadable amounts, and checks every pair with RemSettings.Invalid.
 * Only when all pairs pass does it write them to Store.Settings and persist them. The dialog
 * closes with OK only after that succeeds; Cancel or Esc leaves the settings untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using BytesGlue.POS;

namespace ZalteRio
{
    // POS-40 — credit book settings: limits, reminders, and the polite message.
    public sealed class CreditBookSettingsForm : Form
    {
        /// <summary>
        /// Ranges are fixed in the constructor: terms 0–3650, days before 0–60, repeat interval
        /// 1–90 and reminder count 1–30.
        /// </summary>
        readonly NumericUpDown _days, _before, _every, _max;
        /// <summary>
        /// Amounts, the multi-line message and the quiet-hour times are held as text and are parsed
        /// or checked only in Save.
        /// </summary>
        readonly TextBox _limit, _min, _pay, _qFrom, _qTo;
        readonly ComboBox _mode;
        readonly CheckBox _auto, _onDue;

        public static void Open(IWin32Window owner)
        {
            // A non-admin gets no dialog at all, and the using block disposes the form whatever
            // the result.
            if (!Ui.RequireAdmin(owner)) return;
            using (var f = new CreditBookSettingsForm()) f.ShowDialog(owner);
        }

        static NumericUpDown Num(int min, int max, int v)
        {
            // The stored value is clamped before it is assigned, because NumericUpDown rejects a
            // Value outside Minimum..Maximum; for example, a stored term of 5000 days shows as
            // 3650 and is saved as 3650 on OK.
            return new NumericUpDown
            {
                Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, v)),
                Dock = DockStyle.Fill, Font = Ui.F(11), Margin = new Padding(3, 7, 3, 3)
            };
        }

        public CreditBookSettingsForm()
        {
            var c = CreditBookDesk.Setup;
            Ui.Setup(this, false);
            Text = L.T("rem_dk_settings");
            ClientSize = new Size(1000, 690);

            var t = Ui.Table(2, 3);
            Ui.Cols(t, -50, -50);
            Ui.Rows(t, -100, JobUi.Tall ? 70 : 56, JobUi.BtnRow);
            t.Padding = new Padding(8);

            // Left: terms, limit and the payment message.
            var left = JobUi.Fields(8);
            int r = 0;
            var h1 = JobUi.Lbl(L.T("rem_dk_terms_limits"));
            left.Controls.Add(h1, 0, r); left.SetColumnSpan(h1, 2); r++;
            _days = Num(0, 3650, c.Days);
            JobUi.AddRow(left, ref r, L.T("rem_dk_terms"), _days);
            // A negative limit shows as an empty box and zero shows as 0.00, whereas for the
            // minimum below both zero and negatives show empty; invariant formatting gives a dot
            // separator whatever the user's culture.
            _limit = JobUi.Num(c.Limit < 0
                ? ""
                : Money.FromMinor(c.Limit).ToString("0.00", CultureInfo.InvariantCulture));
            MainForm.SetCue(_limit, L.T("rem_dk_limit_shop_help"));
            JobUi.AddRow(left, ref r, L.T("rem_dk_limit"), _limit);
            _mode = JobUi.Combo();
            // Item order matters: index 1 is chosen here when c.Block is set, and Save maps index
            // 1 to block and anything else to warn.
            _mode.Items.Add(L.T("rem_dk_mode_warn"));
            _mode.Items.Add(L.T("rem_dk_mode_block"));
            _mode.SelectedIndex = c.Block ? 1 : 0;
            JobUi.AddRow(left, ref r, L.T("rem_dk_mode"), _mode);
            var h2 = JobUi.Lbl(L.T("rem_dk_pay") + " — " + L.T("rem_dk_pay_help"));
            left.Controls.Add(h2, 0, r); left.SetColumnSpan(h2, 2);
            // This header row gets a fixed height to fit the longer help text; the message box
            // below takes all remaining height, and the note after it gets a fixed height again.
            left.RowStyles[r] = new RowStyle(SizeType.Absolute, JobUi.Tall ? 74 : 58);
            r++;
            _pay = JobUi.Multi(c.Pay);
            left.Controls.Add(_pay, 0, r); left.SetColumnSpan(_pay, 2);
            left.RowStyles[r] = new RowStyle(SizeType.Percent, 100);
            r++;
            var words = Ui.Lbl(L.T("rem_dk_words_polite"),
                JobUi.Tall ? 8.5f : 9, false, ContentAlignment.TopLeft);
            words.ForeColor = Ui.Gray;
            left.Controls.Add(words, 0, r); left.SetColumnSpan(words, 2);
            left.RowStyles[r] = new RowStyle(SizeType.Absolute, JobUi.Tall ? 96 : 70);
            t.Controls.Add(left, 0, 0);

            // Right: reminders.
            var right = JobUi.Fields(9);
            Ui.Cols(right, -58, -42);
            r = 0;
            // Rows 0 to 7 get a fixed height and row 8 takes the leftover space, which keeps the
            // reminder fields packed at the top.
            for (int i = 0; i < 8; i++)
                right.RowStyles[i] = new RowStyle(SizeType.Absolute, JobUi.Tall ? 56 : 50);
            right.RowStyles[8] = new RowStyle(SizeType.Percent, 100);
            var h3 = JobUi.Lbl(L.T("rem_dk_reminders"));
            right.Controls.Add(h3, 0, r); right.SetColumnSpan(h3, 2); r++;
            _auto = new CheckBox { Text = L.T("rem_dk_auto"), Checked = c.Auto,
                Dock = DockStyle.Fill, Font = Ui.F(JobUi.Tall ? 9f : 10f) };
            right.Controls.Add(_auto, 0, r); right.SetColumnSpan(_auto, 2); r++;
            _before = Num(0, 60, c.Before);
            JobUi.AddRow(right, ref r, L.T("rem_dk_before"), _before);
            _onDue = new CheckBox { Text = L.T("rem_dk_on_due"), Checked = c.OnDue,
                Dock = DockStyle.Fill, Font = Ui.F(JobUi.Tall ? 9f : 10f) };
            right.Controls.Add(_onDue, 0, r); right.SetColumnSpan(_onDue, 2); r++;
            _every = Num(1, 90, c.Every);
            JobUi.AddRow(right, ref r, L.T("rem_dk_every"), _every);
            _max = Num(1, 30, c.Max);
            JobUi.AddRow(right, ref r, L.T("rem_dk_max"), _max);
            _min = JobUi.Num(c.Min > 0
                ? Money.FromMinor(c.Min).ToString("0.00", CultureInfo.InvariantCulture)
                : "");
            JobUi.AddRow(right, ref r, L.T("rem_dk_min"), _min);
            var quiet = Ui.Table(2, 1);
            Ui.Cols(quiet, -50, -50);
            // Quiet hours are shown through RemSettings.Hhmm but saved back as the trimmed typed
            // text, so only RemSettings.Invalid checks their format; the cues are example hints
            // shown while a box is empty.
            _qFrom = JobUi.Num(RemSettings.Hhmm(c.QuietFrom));
            MainForm.SetCue(_qFrom, "21:00");
            _qTo = JobUi.Num(RemSettings.Hhmm(c.QuietTo));
            MainForm.SetCue(_qTo, "09:00");
            quiet.Controls.Add(_qFrom, 0, 0);
            quiet.Controls.Add(_qTo, 1, 0);
            JobUi.AddRow(right, ref r, L.T("rem_dk_quiet"), quiet);
            t.Controls.Add(right, 1, 0);

            var help = Ui.Lbl(L.T("rem_dk_cloud_note"), JobUi.Tall ? 8.5f : 9.5f,
                false, ContentAlignment.MiddleLeft);
            help.ForeColor = Ui.Gray;
            t.Controls.Add(help, 0, 1);
            t.SetColumnSpan(help, 2);

            var bar = Ui.Table(2, 1);
            Ui.Cols(bar, -50, -50);
            bar.Controls.Add(JobUi.Btn(L.T("ok"), Ui.Green, delegate { Save(); }), 0, 0);
            var cancel = JobUi.Btn(L.T("cancel"), Ui.Gray,
                delegate { DialogResult = DialogResult.Cancel; });
            bar.Controls.Add(cancel, 1, 0);
            t.Controls.Add(bar, 0, 2);
            t.SetColumnSpan(bar, 2);

            Controls.Add(t);
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns the amount in minor units as invariant text. A blank box gives "" with bad left
        /// false, so blank is an accepted value; a negative result from JobUi.Minor sets bad and
        /// also returns "".
        /// </summary>
        static string MinorText(TextBox t, out bool bad)
        {
            bad = false;
            if ((t.Text ?? "").Trim().Length == 0) return "";
            long m = JobUi.Minor(t);
            if (m < 0) { bad = true; return ""; }
            return m.ToString(CultureInfo.InvariantCulture);
        }

        void Save()
        {
            bool a, b;
            var v = new Dictionary<string, string>();
            v["rem_days"] = ((int)_days.Value).ToString(CultureInfo.InvariantCulture);
            v["rem_limit"] = MinorText(_limit, out a);
            v["rem_min"] = MinorText(_min, out b);
            // Both amounts are parsed before this check so one message covers either bad field,
            // and nothing has been written yet when it returns.
            if (a || b)
            {
                BigMsg.Info(this, L.T("rem_dk_bad_amount"));
                return;
            }
            v["rem_limit_mode"] = _mode.SelectedIndex == 1 ? "block" : "warn";
            v["rem_pay"] = (_pay.Text ?? "").Trim();
            v["rem_auto"] = _auto.Checked ? "1" : "0";
            v["rem_before"] = ((int)_before.Value).ToString(CultureInfo.InvariantCulture);
            v["rem_on_due"] = _onDue.Checked ? "1" : "0";
            v["rem_every"] = ((int)_every.Value).ToString(CultureInfo.InvariantCulture);
            v["rem_max"] = ((int)_max.Value).ToString(CultureInfo.InvariantCulture);
            v["rem_quiet_from"] = (_qFrom.Text ?? "").Trim();
            v["rem_quiet_to"] = (_qTo.Text ?? "").Trim();

            // Every pair is validated before any is stored, so a single invalid value leaves all
            // settings as they were. The message names the quiet hours, the payment message or the
            // settings in general, depending on the failing key.
            foreach (var kv in v)
            {
                if (RemSettings.Invalid(kv.Key, kv.Value) != null)
                {
                    BigMsg.Info(this, L.T("rem_invalid") + " (" + L.T(
                        kv.Key == "rem_quiet_from" || kv.Key == "rem_quiet_to" ? "rem_dk_quiet"
                        : kv.Key == "rem_pay" ? "rem_dk_pay" : "rem_dk_settings") + ")");
                    return;
                }
            }
            foreach (var kv in v) Store.Settings.Set(kv.Key, kv.Value);
            // If persisting throws, the error is logged and shown and the dialog stays open with
            // DialogResult unset.
            try { Store.Settings.Save(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            Store.Log("credit book: settings saved (" + v["rem_limit_mode"] + ", reminders "
                + v["rem_auto"] + ") by " + Session.Name);
            // Setting OK ends the modal loop started in Open.
            DialogResult = DialogResult.OK;
        }
    }
}
