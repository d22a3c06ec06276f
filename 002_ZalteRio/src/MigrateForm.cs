/*
 * Runs a two-step product migration dialog. The pick card offers several sources: a text or
 * workbook file, an Excel sheet read through OLE DB, a database dialog, a legacy import, and the
 * desk import wizard. Each source that yields a MigrateSource goes through Use. Use checks that
 * row 0 of the table is a header followed by at least one data row, then shows the map card.
 * BuildMapRows puts one combo per header column, and every combo change calls Recalc. Recalc
 * rebuilds the shared ProductIO.Plan, the preview and the status line. DoImport confirms, takes a
 * backup for large merges, applies the plan, remembers the mapping and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// One screen, two steps: pick the old app's file, then map its columns and preview the rows
    /// so the cashier can see which column really had the barcode before a single row is touched.
    /// </summary>
    public class MigrateForm : Form
    {
        /// <summary>
        /// Only one card is visible at a time. Use, the back button and the constructor's initial
        /// Visible values swap between them.
        /// </summary>
        readonly Panel _pickCard, _mapCard;
        readonly TableLayoutPanel _mapRows;
        readonly ListView _preview;
        readonly Label _srcLbl, _status;
        readonly Button _import;

        /// <summary>
        /// Stays null until Use accepts a source, and Recalc does nothing while it is null.
        /// </summary>
        MigrateSource _src;
        /// <summary>
        /// Rebuilt by every Recalc and set to null when building fails. DoImport reads it, so a
        /// failed Recalc leaves nothing to apply.
        /// </summary>
        ProductIO.Plan _plan;
        /// <summary>
        /// Starts empty so CurrentMap returns an empty map before any source is loaded. Entry i
        /// belongs to header column i of the current source.
        /// </summary>
        ComboBox[] _combos = new ComboBox[0];

        public MigrateForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true;
            Text = L.T("mig_title");
            ClientSize = new Size(1100, 760);
            MinimumSize = new Size(860, 620);

            _pickCard = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            _pickCard.Controls.Add(BuildPick());
            // Hidden at first, so the dialog opens on the pick step.
            _mapCard = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg, Visible = false };

            /* --- step 2: mapping + preview --- */
            TableLayoutPanel m = Ui.Table(1, 6);
            Ui.Rows(m, new float[] { 44, 34, -42, 26, -58, 100 });
            m.Padding = new Padding(14);

            TableLayoutPanel top = Ui.Table(2, 1); Ui.Cols(top, new float[] { -100, 200 });
            _srcLbl = Ui.Lbl("", 12.5f, true, ContentAlignment.MiddleLeft);
            top.Controls.Add(_srcLbl, 0, 0);
            // Only swaps visibility back. _src, _plan and the combos stay until the next accepted
            // source replaces them through Use.
            Button back = Ui.Btn(L.T("mig_change_source"), 11.5f, Ui.Gray, Color.White, delegate
            {
                _mapCard.Visible = false; _pickCard.Visible = true;
            });
            back.Dock = DockStyle.Fill; back.Margin = new Padding(2);
            top.Controls.Add(back, 1, 0);
            m.Controls.Add(top, 0, 0);

            /* mapping table: our column 55% | pick the header 45% */
            TableLayoutPanel head = Ui.Table(2, 1); Ui.Cols(head, new float[] { -55, -45 });
            head.Controls.Add(Ui.Lbl(L.T("mig_map_head"), 12f, true, ContentAlignment.MiddleLeft), 0, 0);
            head.Controls.Add(Ui.Lbl(L.T("mig_map_to"), 12f, true, ContentAlignment.MiddleLeft), 1, 0);
            m.Controls.Add(head, 0, 1);

            Panel mapHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Ui.Panel,
                                        Margin = new Padding(0, 0, 0, 8) };
            // The table grows with its rows and is docked to the top of a scrolling host, so a
            // source with many columns scrolls instead of squeezing the rows.
            _mapRows = Ui.Table(2, 0); _mapRows.AutoSize = true; _mapRows.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _mapRows.Dock = DockStyle.Top; Ui.Cols(_mapRows, new float[] { -55, -45 });
            mapHost.Controls.Add(_mapRows);
            m.Controls.Add(mapHost, 0, 2);

            // The figure 20 passed to the title matches FillPreview, which looks at no more than
            // 20 data rows.
            m.Controls.Add(Ui.Lbl(L.T("mig_preview", 20), 12f, true, ContentAlignment.MiddleLeft), 0, 3);
            _preview = Ui.BigList(11.5f, 28);
            ProductsPanel.DoubleBuffer(_preview);      // flicker-free while rows are being reshuffled
            m.Controls.Add(_preview, 0, 4);

            TableLayoutPanel foot = Ui.Table(1, 2); Ui.Rows(foot, new float[] { 40, 56 });
            _status = Ui.Lbl("", 12.5f, true, ContentAlignment.MiddleLeft);
            foot.Controls.Add(_status, 0, 0);

            TableLayoutPanel acts = Ui.Table(3, 1); Ui.Cols(acts, new float[] { -100, 240, 160 });
            _import = Ui.Btn(L.T("mig_import_btn"), 15f, Ui.Green, Color.White, delegate { DoImport(); });
            // Disabled until Recalc finds a name column and at least one plan row.
            _import.Dock = DockStyle.Fill; _import.Margin = new Padding(4); _import.Enabled = false;
            Button cancel = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; Close(); });
            cancel.Dock = DockStyle.Fill; cancel.Margin = new Padding(4);
            acts.Controls.Add(_import, 1, 0); acts.Controls.Add(cancel, 2, 0);
            foot.Controls.Add(acts, 0, 1);
            m.Controls.Add(foot, 0, 5);

            _mapCard.Controls.Add(m);

            // Both cards fill the client area, and their Visible flags alone decide which one
            // shows.
            Controls.Add(_mapCard);
            Controls.Add(_pickCard);
            CancelButton = cancel;
        }

        /* ---------------------------------------------------------------- steps 1 */
        Control BuildPick()
        {
            // The rows are the intro, four source rows (1 to 4), the desk wizard row (5), the note
            // (6) and the footer (7).
            TableLayoutPanel r = Ui.Table(1, 8);
            Ui.Rows(r, new float[] { 70, -20, -20, -20, -20, -20, 30, 56 });
            r.Padding = new Padding(18);

            Label intro = Ui.Lbl(L.T("mig_intro"), 12.5f, false, ContentAlignment.MiddleLeft);
            r.Controls.Add(intro, 0, 0);

            // Written first but placed in row 5, below the four migration sources. It opens the
            // wizard with this form as owner and does not close this dialog.
            r.Controls.Add(Source(L.T("imp_desk_button"), L.T("imp_desk_hint"), Ui.Green, "import-text-file",
                delegate { ImportWizardForm.Open(this); }), 0, 5);

            r.Controls.Add(Source(L.T("mig_src_file"), L.T("mig_src_file_hint"), Ui.Blue, "import-text-file", delegate { PickFile(); }), 0, 1);
            r.Controls.Add(Source(L.T("mig_src_sheet"), L.T("mig_src_sheet_hint"), Ui.Green, "src-sheet", delegate { PickSheet(); }), 0, 2);
            r.Controls.Add(Source(L.T("mig_src_db"), L.T("mig_src_db_hint"), Ui.Dark, "src-db", delegate { PickDb(); }), 0, 3);
            r.Controls.Add(Source(L.T("mig_src_legacy"), L.T("mig_src_legacy_hint"), Ui.Orange, "src-legacy", delegate { PickLegacy(); }), 0, 4);

            Label note = Ui.Lbl(L.T("mig_note"), 11f, false, ContentAlignment.MiddleLeft);
            note.ForeColor = Ui.Gray;
            r.Controls.Add(note, 0, 6);

            TableLayoutPanel foot = Ui.Table(2, 1); Ui.Cols(foot, new float[] { -100, 180 });
            Button cancel = Ui.Btn(L.T("cancel"), 14f, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; Close(); });
            cancel.Dock = DockStyle.Fill; cancel.Margin = new Padding(4, 6, 4, 4);
            foot.Controls.Add(cancel, 1, 0);
            r.Controls.Add(foot, 0, 7);
            return r;
        }

        /// <summary>
        /// One source row: a wide colour button on the left, the explanation on the right.
        /// </summary>
        static Control Source(string title, string hint, Color color, string illustration, EventHandler click)
        {
            TableLayoutPanel t = Ui.Table(3, 1);
            bool hasPic = Ui.Illustration(illustration) != null;
            // The button gets 330 and the hint takes the rest. The middle column is 112 wide only
            // when Ui.Illustration returns a picture for the name, and zero otherwise.
            Ui.Cols(t, new float[] { 330, hasPic ? 112 : 0, -100 });
            t.Margin = new Padding(0, 4, 0, 4);
            Button b = Ui.Btn(title, 13.5f, color, Color.White, click);
            b.Dock = DockStyle.Fill; b.Margin = new Padding(0, 6, 12, 6);
            t.Controls.Add(b, 0, 0);
            // Always created and added, but hidden when no picture was found, so the zero-width
            // column stays empty.
            IllustrationBox pic = new IllustrationBox(illustration);
            pic.Visible = hasPic; pic.Margin = new Padding(0, 2, 16, 2);
            t.Controls.Add(pic, 1, 0);
            Label l = Ui.Lbl(hint, 11.5f, false, ContentAlignment.MiddleLeft);
            l.ForeColor = Ui.Text;
            t.Controls.Add(l, 2, 0);
            return t;
        }

        void PickFile()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = L.T("mig_src_file");
                // Zip and pmbak files share this dialog with the text and xlsx types. All of them
                // go through Migrate.FromFile.
                d.Filter = "CSV / TSV / text / xlsx|*.csv;*.tsv;*.txt;*.xlsx;*.zip;*.pmbak|All files|*.*";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // A read failure is logged and reported with the file name and Migrate.Why text,
                // and the form stays on the pick card. A null or header-only result is handled
                // inside Use.
                try { Use(Migrate.FromFile(d.FileName)); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Info(this, L.T("mig_read_failed", Path.GetFileName(d.FileName), Migrate.Why(ex))); }
            }
        }

        void PickSheet()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = L.T("mig_src_sheet");
                d.Filter = "Excel|*.xlsx;*.xlsm;*.xls|All files|*.*";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string path = d.FileName;
                List<string> providers = Migrate.ProvidersFor(path);
                // An empty provider list means there is nothing to try, so the message is shown
                // without opening any connection.
                if (providers.Count == 0) { BigMsg.Info(this, L.T("mig_no_ole")); return; }

                string lastErr = "";
                Cursor = Cursors.WaitCursor;
                try
                {
                    // Providers are tried in order, and the first one that opens, lists sheets and
                    // reads rows wins. Any exception records lastErr and moves on to the next
                    // provider.
                    foreach (string provider in providers)
                    {
                        string cs = Migrate.FileConnString(provider, path);
                        try
                        {
                            List<string> sheets;
                            // Sheets are listed on one connection and rows are read on a second,
                            // so no connection stays open while the sheet picker is up.
                            using (OleDbConnection cnn = new OleDbConnection(cs))
                            { cnn.Open(); sheets = Migrate.Sheets(cnn); }
                            // A workbook with no sheets counts as a failure for this provider, and
                            // the next one is tried.
                            if (sheets.Count == 0) { lastErr = L.T("mig_sheet_none"); continue; }

                            string pick = sheets[0];
                            // The picker appears only for more than one sheet, with the wait
                            // cursor lifted while it is open.
                            if (sheets.Count > 1)
                            {
                                Cursor = Cursors.Default;
                                pick = MigratePick.Ask(this, L.T("mig_pick_sheet"), L.T("mig_sheet_col"), sheets);
                                Cursor = Cursors.WaitCursor;
                                // A cancelled pick leaves the whole method without an error
                                // message. The finally block still restores the cursor.
                                if (pick == null) return;
                            }

                            MigrateSource s = new MigrateSource();
                            using (OleDbConnection cnn = new OleDbConnection(cs))
                            { cnn.Open(); s.Table = Migrate.Read(cnn, pick, false, out bool trunc); s.Truncated = trunc; }
                            // The quotes and dollar signs around the sheet name are trimmed off,
                            // so the sheet "'Stock$'" gives the title "file.xlsx · Stock".
                            s.Title = Path.GetFileName(path) + " · " + pick.Trim('\'', '$');
                            // The key joins the lowercased path with the untrimmed sheet name, so
                            // RecallMap and RememberMap keep one mapping per file and sheet.
                            s.Key = "sheet:" + path.ToLowerInvariant() + "|" + pick;
                            Cursor = Cursors.Default;
                            Use(s);
                            return;
                        }
                        catch (Exception ex) { Store.Log("Migrate: " + provider + " - " + ex.Message); lastErr = Migrate.Why(ex); }
                    }
                }
                finally { Cursor = Cursors.Default; }
                // Reached only when every provider failed or found no sheets, and it shows the
                // last error recorded.
                BigMsg.Info(this, L.T("mig_conn_failed", lastErr) + "\n\n" + L.T("mig_no_ole"));
            }
        }

        void PickDb()
        {
            using (MigrateDbForm f = new MigrateDbForm())
                if (f.ShowDialog(this) == DialogResult.OK && f.Result != null) Use(f.Result);
        }

        void PickLegacy()
        {
            using (LegacyImportForm f = new LegacyImportForm())
                if (f.ShowDialog(this) == DialogResult.OK) { DialogResult = DialogResult.OK; Close(); }
        }

        void Use(MigrateSource s)
        {
            // A table with fewer than two rows has a header at most and no data, so it is rejected
            // before _src changes.
            if (s == null || s.Table.Count < 2) { BigMsg.Info(this, L.T("mig_empty_src")); return; }
            _src = s;
            // Row 0 is the header, so a table with 3 rows reports 2 rows read.
            _srcLbl.Text = L.T("mig_source_is", s.Title) + "  ·  " + L.T("mig_rows_read", s.Table.Count - 1);
            // Has to run before Recalc, which reads the combos this call creates.
            BuildMapRows();
            _pickCard.Visible = false; _mapCard.Visible = true;
            Recalc();
            // Shown after the map card is visible, with 20000 passed as the message's figure.
            if (s.Truncated) BigMsg.Info(this, L.T("mig_truncated", 20000));
        }

        /* ---------------------------------------------------------------- step 2 */
        void BuildMapRows()
        {
            string[] header = _src.Table[0];
            // GuessMap is indexed by column here, one suggested key or null per header entry.
            string[] guess = ProductIO.GuessMap(header);
            // Looked up by the ProductIO.Norm form of each header, and a remembered choice takes
            // priority over the guess.
            Dictionary<string, string> remembered = Migrate.RecallMap(_src.Key);

            _mapRows.SuspendLayout();
            // Controls from an earlier source are disposed and the row styles cleared, so
            // switching sources does not stack old rows.
            Ui.ClearAndDispose(_mapRows);
            _mapRows.RowStyles.Clear();
            _mapRows.RowCount = header.Length;
            _combos = new ComboBox[header.Length];

            for (int i = 0; i < header.Length; i++)
            {
                _mapRows.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));

                string name = Store.Clean(header[i]);
                // A blank header gets a 1-based placeholder, so the third column is labelled as
                // column 3.
                if (name.Length == 0) name = L.T("mig_col_n", i + 1);
                string sample = Sample(i);
                Label l = Ui.Lbl(sample.Length > 0 ? name + "   —   " + L.T("mig_sample", sample) : name, 11.5f, false, ContentAlignment.MiddleLeft);
                l.Margin = new Padding(8, 2, 8, 2);
                _mapRows.Controls.Add(l, 0, i);

                ComboBox cb = new ComboBox();
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
                cb.Font = Ui.F(11.5f, false);
                cb.Dock = DockStyle.Fill;
                cb.Margin = new Padding(4, 5, 8, 5);
                cb.Items.Add(L.T("mig_ignore"));                         // index 0 = skip this column
                // Combo index i+1 holds ProductIO.Keys[i], and CurrentMap relies on this layout.
                foreach (string k in ProductIO.Keys) cb.Items.Add(FieldLabel(k));

                string key;
                if (!remembered.TryGetValue(ProductIO.Norm(header[i]), out key)) key = guess[i];
                // KeyIndex returns -1 for a null key or one not in ProductIO.Keys, which selects
                // index 0, ignore. A key equal to Keys[2] selects index 3. The handler is attached
                // afterwards, so building the rows triggers no Recalc, and Use calls it once.
                cb.SelectedIndex = KeyIndex(key) + 1;
                // Re-plan on every change: cheap enough, and the cashier wants to see it move.
                cb.SelectedIndexChanged += delegate { Recalc(); };
                _mapRows.Controls.Add(cb, 1, i);
                _combos[i] = cb;
            }
            _mapRows.ResumeLayout(true);
        }

        string Sample(int col)
        {
            // Looks at data rows 1 to 11 only and returns the first non-blank cleaned value. Rows
            // too short to hold the column are skipped.
            for (int r = 1; r < _src.Table.Count && r < 12; r++)
            {
                string[] row = _src.Table[r];
                if (col < row.Length)
                {
                    string v = Store.Clean(row[col]);
                    // Long values are cut to 28 characters plus an ellipsis, so a 40-character
                    // name shows its first 28.
                    if (v.Length > 0) return v.Length > 28 ? v.Substring(0, 28) + "…" : v;
                }
            }
            return "";
        }

        /// <summary>Human label for a field, in the app's own language.</summary>
        public static string FieldLabel(string key)
        {
            // Each field's label comes from a text entry named after its key with the prefix
            // mig_f_.
            return L.T("mig_f_" + key);
        }

        static int KeyIndex(string key)
        {
            if (key == null) return -1;
            // A linear search with exact string comparison over the key list.
            for (int i = 0; i < ProductIO.Keys.Length; i++) if (ProductIO.Keys[i] == key) return i;
            return -1;
        }

        /// <summary>The mapping as ProductIO.Build reads it, null = ignore this column.</summary>
        string[] CurrentMap()
        {
            string[] map = new string[_combos.Length];
            for (int i = 0; i < _combos.Length; i++)
            {
                // Reverses the combo layout: index 3 gives Keys[2], and index 0 gives null. Two
                // columns may select the same key. The preview keeps only the first of them.
                int k = _combos[i].SelectedIndex - 1;   // 0 = ignore, then the keys in their own order
                map[i] = (k >= 0 && k < ProductIO.Keys.Length) ? ProductIO.Keys[k] : null;
            }
            return map;
        }

        void Recalc()
        {
            if (_src == null) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                string[] map = CurrentMap();
                // The whole table, header row included, goes to Build together with the column
                // map.
                _plan = ProductIO.Build(_src.Table, map);
                _plan.Source = "migrate:" + _src.Title;
                FillPreview(map);

                bool hasName = _plan.Columns.Contains("name");
                // Import needs a mapped name column and at least one plan row, and the status
                // messages below follow the same two checks.
                _import.Enabled = hasName && _plan.Rows.Count > 0;
                if (!hasName) { _status.Text = L.T("mig_need_name"); _status.ForeColor = Ui.Red; }
                else if (_plan.Rows.Count == 0) { _status.Text = L.T("mig_no_rows"); _status.ForeColor = Ui.Red; }
                else
                {
                    string msg = L.T("mig_ready", _plan.Rows.Count, _plan.ToAdd, _plan.ToUpdate);
                    if (_plan.Skipped > 0 || _plan.Errors.Count > 0) msg += " · " + L.T("import_skipped_rows", _plan.Errors.Count);
                    if (_plan.Unknown.Count > 0) msg += " · " + L.T("mig_ignored_cols", _plan.Unknown.Count);
                    _status.Text = msg; _status.ForeColor = Ui.BlueText;
                }
            }
            catch (Exception ex)
            {
                // Clearing the plan makes DoImport return early even if the button were clicked.
                Store.Log(ex); _plan = null; _import.Enabled = false;
                _status.Text = L.T("import_failed", Migrate.Why(ex)); _status.ForeColor = Ui.Red;
            }
            finally { Cursor = Cursors.Default; }
        }

        void FillPreview(string[] map)
        {
            // Every exit below, including the nothing-mapped branch, reaches EndUpdate.
            _preview.BeginUpdate();
            _preview.Items.Clear();
            _preview.Columns.Clear();

            /* Show the columns we will keep, in our order — that is the whole point of the preview. */
            List<int> src = new List<int>();
            List<string> keep = new List<string>();
            for (int i = 0; i < map.Length; i++)
                if (map[i] != null && !keep.Contains(map[i])) { keep.Add(map[i]); src.Add(i); }

            if (src.Count == 0)
            {
                _preview.Columns.Add(L.T("mig_map_to"), 400);
                _preview.Items.Add(new ListViewItem(L.T("mig_nothing_mapped")));
                _preview.EndUpdate();
                return;
            }

            foreach (string k in keep)
                _preview.Columns.Add(FieldLabel(k), (k == "name" || k == "description") ? 220 : 120);

            // Only table rows 1 to 20 are looked at, and fully blank ones are skipped, so the
            // preview can show fewer than 20 rows.
            for (int r = 1; r < _src.Table.Count && r <= 20; r++)
            {
                string[] row = _src.Table[r];
                bool empty = true;
                foreach (string v in row) if (v.Trim().Length > 0) { empty = false; break; }
                if (empty) continue;
                ListViewItem it = null;
                for (int k = 0; k < src.Count; k++)
                {
                    string v = src[k] < row.Length ? Store.Clean(row[src[k]]) : "";
                    // The first kept value becomes the item text and the rest become subitems. src
                    // is not empty here, so it is set on the first pass.
                    if (it == null) it = new ListViewItem(v); else it.SubItems.Add(v);
                }
                _preview.Items.Add(it);
            }
            _preview.EndUpdate();
        }

        /* ---------------------------------------------------------------- write */
        void DoImport()
        {
            // These guards repeat Recalc's enable rule, so DoImport applies nothing without a
            // plan, a source and a name column.
            if (_plan == null || _src == null) return;
            if (!_plan.Columns.Contains("name")) return;

            string msg = L.T("import_confirm", _plan.Rows.Count, _plan.ToAdd, _plan.ToUpdate);
            if (_plan.Unknown.Count > 0) msg += "\n" + L.T("import_unknown_cols", string.Join("، ", _plan.Unknown.ToArray()));
            if (_plan.Errors.Count > 0) msg += "\n" + L.T("import_skipped_rows", _plan.Errors.Count);
            if (!BigMsg.Confirm(this, msg)) return;

            /* A merge of this size is exactly the kind of thing a restore point exists for. */
            if (!BackupIfBig(_plan.ToAdd + _plan.ToUpdate)) return;

            try { ProductIO.Apply(_plan); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Info(this, L.T("import_failed", Migrate.Why(ex))); return; }

            // Saved only after Apply succeeds, under the source key with the header row, so the
            // next BuildMapRows for the same source restores these choices.
            Migrate.RememberMap(_src.Key, _src.Table[0], CurrentMap());

            string summary = L.T("import_done", _plan.Added, _plan.Updated, _plan.Skipped);
            if (_plan.Errors.Count > 0)
            {
                // No more than six errors are listed. With 9 errors the first 6 appear, followed
                // by an ellipsis line.
                int n = Math.Min(6, _plan.Errors.Count);
                summary += "\n\n" + string.Join("\n", _plan.Errors.GetRange(0, n).ToArray());
                if (_plan.Errors.Count > n) summary += "\n…";
            }
            BigMsg.Info(this, summary, "import-done");
            DialogResult = DialogResult.OK;
            Close();
        }

        bool BackupIfBig(int touched)
        {
            // Merges touching 200 rows or fewer skip the backup. 150 additions plus 60 updates
            // makes 210, which triggers one.
            if (touched <= 200) return true;
            BigMsg.Info(this, L.T("mig_backup_first", touched));
            Cursor = Cursors.WaitCursor;
            try
            {
                // The string Backup.Create returns is shown to the user in the next message.
                string z = Backup.Create(Store.BackupsDir);
                Cursor = Cursors.Default;
                BigMsg.Info(this, L.T("mig_backup_done", z));
                return true;
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                Store.Log(ex);
                // When the backup fails, the user's answer decides whether the import continues.
                return BigMsg.Confirm(this, L.T("mig_backup_failed", Migrate.Why(ex)));
            }
            finally { Cursor = Cursors.Default; }
        }
    }
}
