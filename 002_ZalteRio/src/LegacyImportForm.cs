/*
 * Finds candidate legacy product data sets, lists them, and turns the selected one plus four
 * option boxes into an import plan. Sources are gathered first from an optional preset path and
 * then from automatic detection, skipping any file already listed. Every change of selection or
 * option runs Recalc, which rebuilds the cached plan and enables Import only when the plan adds or
 * updates something. Browse probes a file the owner picks and puts it at the top of the list
 * unless it is already there. DoImport applies the cached plan after the owner confirms, then
 * closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {

    // One screen, because the whole operation is one decision. Find, show what
    // would change, let the owner switch a part off, and then import.
    public class LegacyImportForm : Form {
        /// <summary>
        /// Rows line up with _sources by index. When there are no sources the list holds a single
        /// placeholder row, which Selected rejects because its index equals the source count.
        /// </summary>
        private readonly ListView _list;
        private readonly CheckBox _prices;
        private readonly CheckBox _add;
        private readonly CheckBox _stock;
        private readonly CheckBox _hidden;
        private readonly Label _summary;
        private readonly Button _import;
        /// <summary>
        /// Rebuilt by every Recalc, and null when nothing is selected or analysis failed; DoImport
        /// applies exactly this object.
        /// </summary>
        private LegacyPlan _plan;
        /// <summary>
        /// Its order is the row order of the list, and Has and Browse keep out a second entry for
        /// the same file path.
        /// </summary>
        private readonly List<LegacySource> _sources = new List<LegacySource>();

        /// <summary>
        /// With no preset, only automatically detected sources are listed.
        /// </summary>
        public LegacyImportForm() : this(null) { }
        public LegacyImportForm(string preset) {
            Ui.Setup(this, false);
            Text = L.T("legacy_title");
            ClientSize = new System.Drawing.Size(960, 640);
            MinimumSize = new Size(760, 560);

            TableLayoutPanel root = Ui.Table(1, 6);
            Ui.Rows(root, new float[] { 58, 34, -100, 150, 44, 64 });
            root.Padding = new Padding(14);

            Label intro = Ui.Lbl(L.T("legacy_intro"), 12f, false, ContentAlignment.MiddleLeft);
            intro.Dock = DockStyle.Fill;
            root.Controls.Add(intro, 0, 0);

            // Every candidate data set is listed with where it came from, and the
            // first one is selected.
            TableLayoutPanel bar = Ui.Table(2, 1);
            Ui.Cols(bar, new float[] { -100, 180 });
            bar.Controls.Add(Ui.Lbl(L.T("legacy_found"), 12.5f, true, ContentAlignment.MiddleLeft), 0, 0);
            Button browse = Ui.Btn(L.T("legacy_browse"), 11.5f, Ui.Gray, Color.White, delegate { Browse(); });
            browse.Dock = DockStyle.Fill; browse.Margin = new Padding(2);
            bar.Controls.Add(browse, 1, 0);
            root.Controls.Add(bar, 0, 1);

            _list = Ui.BigList(11.5f, 34);
            _list.Columns.Add(L.T("legacy_col_path"), 560);
            _list.Columns.Add(L.T("legacy_col_count"), 110, HorizontalAlignment.Center);
            _list.Columns.Add(L.T("legacy_col_modified"), 190, HorizontalAlignment.Center);
            _list.SelectedIndexChanged += delegate { Recalc(); };
            _list.Resize += delegate {
                // Gives the path column whatever width the other two columns leave: a list 900
                // wide gives 900 - 110 - 190 - 4 = 596. A result of 200 or less leaves the width
                // unchanged.
                int w = _list.ClientSize.Width - _list.Columns[1].Width - _list.Columns[2].Width - 4;
                if (w > 200) _list.Columns[0].Width = w;
            };
            root.Controls.Add(_list, 0, 2);

            TableLayoutPanel opts = Ui.Table(1, 4);
            Ui.Rows(opts, new float[] { -25, -25, -25, -25 });
            // Prices and adding start switched on, stock and hidden start switched off; Opt makes
            // each box rerun Recalc.
            _prices = Opt(L.T("legacy_opt_prices"), true);
            _add = Opt(L.T("legacy_opt_add"), true);
            _stock = Opt(L.T("legacy_opt_stock"), false);
            _hidden = Opt(L.T("legacy_opt_hidden"), false);
            opts.Controls.Add(_prices, 0, 0); opts.Controls.Add(_add, 0, 1);
            opts.Controls.Add(_stock, 0, 2); opts.Controls.Add(_hidden, 0, 3);
            root.Controls.Add(opts, 0, 3);

            _summary = Ui.Lbl("", 12.5f, true, ContentAlignment.MiddleLeft);
            _summary.Dock = DockStyle.Fill; _summary.ForeColor = Ui.BlueText;
            root.Controls.Add(_summary, 0, 4);

            TableLayoutPanel act = Ui.Table(3, 1);
            Ui.Cols(act, new float[] { -100, 220, 180 });
            _import = Ui.Btn(L.T("legacy_import_btn"), 15f, Ui.Green, Color.White, delegate { DoImport(); });
            // Starts disabled and is switched on only by Recalc when there is work to do.
            _import.Dock = DockStyle.Fill; _import.Margin = new Padding(4, 8, 4, 4); _import.Enabled = false;
            Button cancel = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; Close(); });
            cancel.Dock = DockStyle.Fill; cancel.Margin = new Padding(4, 8, 4, 4);
            act.Controls.Add(_import, 1, 0); act.Controls.Add(cancel, 2, 0);
            root.Controls.Add(act, 0, 5);

            Controls.Add(root);

            // A source the owner asked for by path is proven first and shown first; automatic discovery comes after.
            if (!Fmt.IsBlank(preset)) {
                LegacySource ps = LegacyImport.Probe(preset);
                // A preset that Probe cannot read (null) adds nothing, and detection still runs.
                if (ps != null) _sources.Add(ps);
            }
            foreach (LegacySource s in LegacyImport.Detect()) {
                // Because the preset goes in first, a detected source with the same file is
                // dropped and the preset's entry stays on top.
                if (!Has(s)) _sources.Add(s);
            }
            // Selects the first row when any source exists; -1 leaves the placeholder row
            // unselected.
            FillList(_sources.Count > 0 ? 0 : -1);
        }

        private CheckBox Opt(string text, bool on) {
            CheckBox c = new CheckBox();
            c.Text = text; c.Checked = on; c.Font = Ui.F(11.5f, false);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(6, 0, 6, 0);
            c.CheckedChanged += delegate { Recalc(); };
            return c;
        }

        private bool Has(LegacySource s) {
            for (int i = 0; i < _sources.Count; i++)
                if (string.Equals(_sources[i].File, s.File, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private void FillList(int select) {
            _list.BeginUpdate(); _list.Items.Clear();
            foreach (LegacySource s in _sources) {
                // Shows the file when Products is set and the folder otherwise.
                ListViewItem it = new ListViewItem(s.Products != null ? s.File : s.Folder);
                it.SubItems.Add(s.Count.ToString(Fmt.Inv));
                // The leading left-to-right mark keeps the date and time in order under a
                // right-to-left layout.
                it.SubItems.Add("\u200E" + s.Modified.ToString("yyyy-MM-dd HH:mm"));
                _list.Items.Add(it);
            }
            if (_sources.Count == 0) {
                ListViewItem none = new ListViewItem(L.T("legacy_none"));
                none.ForeColor = Color.Gray;
                _list.Items.Add(none);
            }
            _list.EndUpdate();
            // Recalc is called here as well, so the summary and button are refreshed even when no
            // selection event fires, for example when nothing is selected.
            if (select >= 0 && select < _list.Items.Count) { _list.Items[select].Selected = true; _list.Items[select].Focused = true; }
            Recalc();
        }

        private LegacySource Selected {
            get {
                // Returns null for no selection, more than one selection, or the placeholder row.
                if (_list.SelectedIndices.Count != 1 || _list.SelectedIndices[0] >= _sources.Count) return null;
                return _sources[_list.SelectedIndices[0]];
            }
        }

        private void Recalc() {
            LegacySource s = Selected;
            // Cleared before analysis, so a failed analysis cannot leave an older plan for
            // DoImport to apply.
            _plan = null;
            if (s == null) { _summary.Text = ""; _import.Enabled = false; return; }
            try {
                _plan = LegacyImport.Analyze(s, _prices.Checked, _add.Checked, _stock.Checked, _hidden.Checked);
                // Shows the old count and the counts to add, to update and unchanged; the skipped
                // count is appended only when it is above zero.
                _summary.Text = L.T("legacy_summary", _plan.Old.Count, _plan.ToAdd, _plan.ToUpdate, _plan.Same)
                    + (_plan.Skipped > 0 ? " \u00b7 " + L.T("legacy_skipped", _plan.Skipped) : "");
                // A plan with nothing to add or update, for example 0 to add, 0 to update and 40
                // the same, leaves Import disabled.
                _import.Enabled = _plan.ToAdd + _plan.ToUpdate > 0;
            } catch (Exception err) {
                // A file that cannot be analysed is reported and leaves the import disabled.
                Store.Log(err);
                _summary.Text = L.T("legacy_bad_file");
                _import.Enabled = false;
            }
        }

        private void Browse() {
            using (OpenFileDialog d = new OpenFileDialog()) {
                d.Title = L.T("legacy_browse");
                // Only the file shapes the importer reads.
                d.Filter = "products.txt / backup|products.txt;*.pmbak;*.txt;*.zip|All files|*.*";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;

                LegacySource s = LegacyImport.Probe(d.FileName);
                // A file that cannot be read, or that yields no products, gets an explanation and
                // leaves the list unchanged.
                if (s == null || s.Count == 0) {
                    BigMsg.Info(this, LegacyImport.WhyNot(d.FileName));
                    return;
                }
                int at = -1;
                for (int i = 0; i < _sources.Count; i++)
                    if (string.Equals(_sources[i].File, s.File, StringComparison.OrdinalIgnoreCase)) at = i;
                // A new file goes in at the top and is selected by FillList.
                if (at < 0) { _sources.Insert(0, s); at = 0; }
                FillList(at);
            }
        }

        private void DoImport() {
            if (_plan == null) return;
            if (!BigMsg.Confirm(this, L.T("legacy_confirm", _plan.ToAdd, _plan.ToUpdate))) return;
            try {
                // On failure the error is logged and shown, and the dialog stays open with its
                // plan.
                LegacyImport.Apply(_plan);
            } catch (Exception err) {
                Store.Log(err);
                BigMsg.Error(this, L.T("import_failed", err.Message), err);
                return;
            }
            // The added and updated counts are read from the plan after Apply has run.
            BigMsg.Info(this, L.T("legacy_done", _plan.Added, _plan.Updated)
                + (_plan.Skipped > 0 ? "\n" + L.T("legacy_skipped", _plan.Skipped) : ""));
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
