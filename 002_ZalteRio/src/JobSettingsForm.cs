/*
 * Edits the order-desk settings and writes them to Store.Settings. Open first requires an admin,
 * then shows the dialog modally and reports whether the business template changed. The constructor
 * fills every control from JobDesk.Setup. On the left are general fields, and on the right are the
 * template's stages and the tag, accessory and garment lists. Save works one of two ways. If the
 * template is the same, it edits that settings object in place. If the template changed, it builds
 * fresh settings for the new template and drops edits made to per-template values. Either way it
 * then writes every key, saves the store and logs the change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Every knob for the order desk: business template, what the board calls its stages,
    /// the number of days notes state, and the house lists. One screen, Settings-style.</summary>
    public sealed class JobSettingsForm : Form
    {
        private readonly JobSettings _s;
        private readonly ComboBox _tpl;
        private readonly ComboBox _unit;
        private readonly NumericUpDown _days;
        private readonly NumericUpDown _express;
        private readonly NumericUpDown _warranty;
        private readonly TextBox _terms;
        private readonly TextBox _tags;
        private readonly TextBox _acc;
        private readonly TextBox _garments;
        private readonly CheckBox _copy;
        private readonly CheckBox _pieceTags;
        /// <summary>
        /// Holds one entry per template step: the step key, its on/off checkbox and its name box.
        /// Save reads these back to rebuild Off and Names.
        /// </summary>
        private readonly List<KeyValuePair<string, KeyValuePair<CheckBox, TextBox>>> _steps
            = new List<KeyValuePair<string, KeyValuePair<CheckBox, TextBox>>>();

        /// <summary>
        /// Returns true only when the dialog closes with OK and the template code differs from
        /// before. A missing admin, a cancel or a save that keeps the same template all return
        /// false.
        /// </summary>
        public static bool Open(IWin32Window owner)
        {
            if (!Ui.RequireAdmin(owner)) return false;
            string before = JobDesk.Setup.Code;
            using (var f = new JobSettingsForm()) if (f.ShowDialog(owner) != DialogResult.OK) return false;
            return JobDesk.Setup.Code != before;
        }
        public JobSettingsForm()
        {
            _s = JobDesk.Setup;
            Ui.Setup(this, false);
            Text = L.T("job_dk_settings");
            ClientSize = new Size(1000, 690);
            TableLayoutPanel root = Ui.Table(2, 3);
            Ui.Cols(root, -50, -50);
            Ui.Rows(root, -100, 44, JobUi.BtnRow);
            root.Padding = new Padding(8);
            TableLayoutPanel f = JobUi.Fields(10);
            int r = 0;
            _tpl = JobUi.Combo();
            foreach (string k in JobKeys.Templates) _tpl.Items.Add(JobText.TemplateName(k, JobDesk.Words));
            // A stored code that is not in JobKeys.Templates selects the first template.
            _tpl.SelectedIndex = Math.Max(0, Array.IndexOf(JobKeys.Templates, _s.Code));
            JobUi.AddRow(f, ref r, L.T("job_set_template"), _tpl);
            _days = new NumericUpDown { Minimum = 0, Maximum = 90, Value = _s.Days, Dock = DockStyle.Fill, Font = Ui.F(11f), Margin = new Padding(3, 7, 3, 3) };
            JobUi.AddRow(f, ref r, L.T("job_set_days"), _days);
            _express = new NumericUpDown { Minimum = 0, Maximum = 300, Value = _s.ExpressPct, Dock = DockStyle.Fill, Font = Ui.F(11f), Margin = new Padding(3, 7, 3, 3) };
            JobUi.AddRow(f, ref r, L.T("job_set_express"), _express);
            _warranty = new NumericUpDown { Minimum = 0, Maximum = 730, Value = _s.WarrantyDays, Dock = DockStyle.Fill, Font = Ui.F(11f), Margin = new Padding(3, 7, 3, 3) };
            JobUi.AddRow(f, ref r, L.T("job_set_warranty"), _warranty);
            _unit = JobUi.Combo();
            _unit.Items.Add(L.T("job_dk_unit_cm"));
            _unit.Items.Add(L.T("job_dk_unit_in"));
            _unit.SelectedIndex = _s.Unit == "in" ? 1 : 0;
            JobUi.AddRow(f, ref r, L.T("job_set_unit"), _unit);
            _copy = new CheckBox { Text = L.T("job_set_shop_copy"), Checked = _s.ShopCopy, Dock = DockStyle.Fill, Font = Ui.F(10f) };
            // Each checkbox spans both columns, and r advances by hand because AddRow is not used
            // here.
            f.Controls.Add(_copy, 0, r); f.SetColumnSpan(_copy, 2); r++;
            _pieceTags = new CheckBox { Text = L.T("job_set_piece_tags"), Checked = _s.PieceTags, Dock = DockStyle.Fill, Font = Ui.F(10f) };
            f.Controls.Add(_pieceTags, 0, r); f.SetColumnSpan(_pieceTags, 2); r++;
            Label tl = JobUi.Lbl(L.T("job_set_terms"));
            f.Controls.Add(tl, 0, r); f.SetColumnSpan(tl, 2); r++;
            _terms = JobUi.Multi(_s.Terms);
            f.Controls.Add(_terms, 0, r); f.SetColumnSpan(_terms, 2);
            // Only the terms box stretches; the other rows keep the fixed height that Fields gave
            // them.
            f.RowStyles[r] = new RowStyle(SizeType.Percent, 100);
            r++;
            Label note = Ui.Lbl(L.T("job_dk_cloud_note"), JobUi.Tall ? 8.5f : 9f, false, ContentAlignment.TopLeft);
            note.ForeColor = Ui.Gray;
            f.Controls.Add(note, 0, r); f.SetColumnSpan(note, 2);
            f.RowStyles[r] = new RowStyle(SizeType.Absolute, JobUi.Tall ? 74 : 56);
            root.Controls.Add(f, 0, 0);
            TableLayoutPanel right = Ui.Table(2, 6);
            Ui.Cols(right, -50, -50);
            // The stage list comes from the template in force when the form opens. Picking another
            // template in the combo does not rebuild it, and Save ignores these boxes in that
            // case.
            int stepN = _s.Template.Steps.Length;
            TableLayoutPanel steps = Ui.Table(2, stepN + 1);
            Ui.Cols(steps, -40, -60);
            steps.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            Label sl = JobUi.Lbl(L.T("job_set_steps"));
            steps.Controls.Add(sl, 0, 0); steps.SetColumnSpan(sl, 2);
            for (int i = 0; i < stepN; i++)
            {
                string k = _s.Template.Steps[i];
                // Only steps listed in the template's Optional array can be toggled; the other
                // checkboxes are disabled.
                bool opt = Array.IndexOf(_s.Template.Optional, k) >= 0;
                steps.RowStyles.Add(new RowStyle(SizeType.Absolute, JobUi.Row));
                var on = new CheckBox { Text = L.T("job_set_step_on"), Checked = !_s.Off.Contains(k), Enabled = opt,
                    Dock = DockStyle.Fill, Font = Ui.F(9f) };
                string custom;
                _s.Names.TryGetValue(k, out custom);
                // With no custom name stored, the box shows the translated default name for the
                // step.
                var name = JobUi.Box(string.IsNullOrEmpty(custom) ? L.T("job_s_" + k) : custom);
                steps.Controls.Add(on, 0, i + 1);
                steps.Controls.Add(name, 1, i + 1);
                _steps.Add(new KeyValuePair<string, KeyValuePair<CheckBox, TextBox>>(k,
                    new KeyValuePair<CheckBox, TextBox>(on, name)));
            }
            // Row 0 is sized to fit the steps table: a 30-pixel header, one Row per step and 4
            // pixels spare. With 5 steps and Row 42 that is 244.
            Ui.Rows(right, 30 + JobUi.Row * stepN + 4, JobUi.Tall ? 56 : 44, -50, 30, -50, 0);
            right.Controls.Add(steps, 0, 0); right.SetColumnSpan(steps, 2);
            right.Controls.Add(JobUi.Lbl(L.T("job_set_tags")), 0, 1);
            right.Controls.Add(JobUi.Lbl(L.T("job_set_accessories")), 1, 1);
            _tags = JobUi.Multi(string.Join("\r\n", _s.Tags.ToArray()));
            _acc = JobUi.Multi(string.Join("\r\n", _s.Accessories.ToArray()));
            right.Controls.Add(_tags, 0, 2);
            right.Controls.Add(_acc, 1, 2);
            Label gl = JobUi.Lbl(L.T("job_set_garments") + " — " + L.T("job_set_garments_note"));
            right.Controls.Add(gl, 0, 3); right.SetColumnSpan(gl, 2);
            right.RowStyles[3] = new RowStyle(SizeType.Absolute, JobUi.Tall ? 56 : 44);
            var gls = new List<string>();
            // Garments are shown one per line as "key: a, b". ParseGarments reads them back from
            // this layout.
            foreach (var kv in _s.Garments) gls.Add(kv.Key + ": " + string.Join(", ", kv.Value));
            _garments = JobUi.Multi(string.Join("\r\n", gls.ToArray()));
            right.Controls.Add(_garments, 0, 4); right.SetColumnSpan(_garments, 2);
            root.Controls.Add(right, 1, 0);
            Label changeNote = Ui.Lbl(L.T("job_set_template_note"),
                JobUi.Tall ? 8.5f : 9.5f, false, ContentAlignment.MiddleLeft);
            changeNote.ForeColor = Ui.Gray;
            root.Controls.Add(changeNote, 0, 1); root.SetColumnSpan(changeNote, 2);
            TableLayoutPanel bot = Ui.Table(2, 1);
            Ui.Cols(bot, -50, -50);
            bot.Controls.Add(JobUi.Btn(L.T("ok"), Ui.Green, (s, e) => Save()), 0, 0);
            Button cancel = JobUi.Btn(L.T("cancel"), Ui.Gray, (s, e) => { DialogResult = DialogResult.Cancel; });
            bot.Controls.Add(cancel, 1, 0);
            root.Controls.Add(bot, 0, 2); root.SetColumnSpan(bot, 2);
            Controls.Add(root);
            CancelButton = cancel;
        }

        /// <summary>
        /// Splits a box into list entries. It drops \r, replaces '|' with a space and trims each
        /// line. It keeps lines of 1 to 60 characters that are not already in the list, compared
        /// case-sensitively. For example, "Hem|Cuff " becomes "Hem Cuff", and a second "Hem Cuff"
        /// is dropped.
        /// </summary>
        private static List<string> Lines(TextBox t)
        {
            var list = new List<string>();
            foreach (string raw in (t.Text ?? "").Replace("\r", "").Split('\n'))
            {
                string n = raw.Replace("|", " ").Trim();
                if (n.Length > 0 && n.Length <= 60 && !list.Contains(n)) list.Add(n);
            }
            return list;
        }

        private void Save()
        {
            // Max(0, …) covers a combo with no selection.
            string tpl = JobKeys.Templates[Math.Max(0, _tpl.SelectedIndex)];
            // When the template is unchanged, o is the same object as _s, so the edits below land
            // on it directly.
            JobSettings o = _s;
            if (tpl != _s.Code)
            {
                // The lookup feeds Read the new template code and "" for every per-template key.
                // All other keys come from the stored settings. The new settings therefore keep
                // the shared values but take nothing from the old template's lists, stages, days
                // or tag option.
                o = JobSettings.Read(k => k == "job_template" ? tpl
                    : (k == "job_tags" || k == "job_accessories" || k == "job_steps"
                       || k == "job_names" || k == "job_garments" || k == "job_warranty_days"
                       || k == "job_days" || k == "job_piece_tags") ? "" : Store.Settings.Get(k, ""));
                // For a repair template, the warranty keeps the larger of Read's value and the
                // value on the form.
                if (tpl == "repair") o.WarrantyDays = Math.Max(o.WarrantyDays, (int)_warranty.Value);
            }
            else
            {
                o.Tags = Lines(_tags);
                o.Accessories = Lines(_acc);
                // ParseGarments reads the lines as typed: a garment with many measurements is
                // longer than the 60 characters that Lines keeps.
                o.Garments = JobSettings.ParseGarments(_garments.Text);
                o.Off.Clear();
                o.Names.Clear();
                foreach (KeyValuePair<string, KeyValuePair<CheckBox, TextBox>> st in _steps)
                {
                    if (!st.Value.Key.Checked) o.Off.Add(st.Key);
                    string nm = st.Value.Value.Text.Trim();
                    // A name is stored only if it is 1 to 40 characters long and differs from the
                    // translated default. Otherwise the step has no entry in Names, and the form
                    // shows the default again next time.
                    if (nm.Length > 0 && nm.Length <= 40 && nm != L.T("job_s_" + st.Key)) o.Names[st.Key] = nm;
                }
                o.Days = (int)_days.Value;
                o.WarrantyDays = (int)_warranty.Value;
                o.PieceTags = _pieceTags.Checked;
            }
            // These shared fields apply whether or not the template changed.
            o.ExpressPct = (int)_express.Value;
            o.Unit = _unit.SelectedIndex == 1 ? "in" : "cm";
            o.Terms = (_terms.Text ?? "").Trim();
            // Terms are trimmed and cut to their first 600 characters.
            if (o.Terms.Length > 600) o.Terms = o.Terms.Substring(0, 600);
            o.ShopCopy = _copy.Checked;
            foreach (KeyValuePair<string, string> kv in o.ToSettings()) Store.Settings.Set(kv.Key, kv.Value);
            // After a template change, these keys are blanked after the ToSettings write, so their
            // new values are overwritten. job_warranty_days is not in the list, so the warranty
            // worked out for repair is kept.
            if (tpl != _s.Code)
                foreach (string k in new[] { "job_tags", "job_accessories", "job_garments",
                    "job_steps", "job_names", "job_days", "job_piece_tags" }) Store.Settings.Set(k, "");
            // If saving fails, the error is logged and shown and the form stays open. The values
            // have already been Set on Store.Settings in memory.
            try { Store.Settings.Save(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            Store.Log("jobs: settings saved (" + tpl + ") by " + Session.Name);
            DialogResult = DialogResult.OK;
        }
    }
}
