/*
 * Collects a new job for the items in a sale cart, records it with an optional deposit, and prints
 * its tickets. The constructor builds a shared left column (customer, due time, priority, staff,
 * express, note, deposit) and a right panel chosen by the template code: repair fields, tailoring
 * garment and measurements, or an editable list of cart lines with tags and notes. Each edit that
 * affects money calls Totals, which builds a throwaway Job through Build to show the total and any
 * deposit problem. Take runs Build again, validates, resolves the customer, hands the job to
 * JobDesk.Take, then saves measurements, opens the drawer and prints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    public sealed class JobIntakeForm : Form
    {
        /// <summary>
        /// Set only by Take after JobDesk.Take succeeds; stays null if the dialog is cancelled or
        /// any step before that fails.
        /// </summary>
        public Job Result;

        readonly JobSettings _s;
        /// <summary>
        /// Line objects for the cart; Build adds these same objects to each Job, and line edits and
        /// repricing change them in place.
        /// </summary>
        readonly List<JobLine> _lines;
        readonly Customer _client;

        readonly TextBox _name, _phone, _note, _deposit;
        readonly ComboBox _prio, _staff, _tender;
        readonly CheckBox _express;
        readonly DateTimePicker _due;
        readonly Label _total, _err;
        /// <summary>
        /// Staff key and display name pairs; the staff combo lists the names after one leading
        /// "none" entry, so combo index i maps to _people[i - 1].
        /// </summary>
        readonly List<KeyValuePair<string, string>> _people;

        /// <summary>
        /// Template controls are created only by the matching panel method and stay null otherwise;
        /// Build and Take read them only under the same template code check.
        /// </summary>
        TextBox _device, _brand, _model, _serial, _fault, _estimate;
        CheckedListBox _condition, _accessories;
        ComboBox _garment, _fabric, _sets;
        DateTimePicker _fitting;
        TextBox _style;
        CheckBox _keepSet;
        TableLayoutPanel _measureGrid;
        ListView _lineList;
        CheckedListBox _lineTags;
        TextBox _lineNote;
        /// <summary>
        /// True while LineChosen loads a line into the tag and note controls.
        /// </summary>
        bool _filling;

        /// <summary>
        /// Measurement key and its input box for the selected garment, rebuilt by MeasureFields on
        /// each garment change.
        /// </summary>
        readonly List<KeyValuePair<string, TextBox>> _measures = new List<KeyValuePair<string, TextBox>>();
        /// <summary>
        /// Saved measurement sets of the customer; the sets combo shows them after a leading "new
        /// set" entry, so combo index n + 1 is _known[n].
        /// </summary>
        List<MeasureSet> _known = new List<MeasureSet>();

        /// <summary>Opens the intake form over the sale cart. Returns the taken job or null.</summary>
        public static Job Ask(IWin32Window owner, List<SaleLine> cart, Customer client)
        {
            // Only an OK close returns the job; any other close returns null.
            using (var f = new JobIntakeForm(cart, client))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : null;
        }

        public JobIntakeForm(List<SaleLine> cart, Customer client)
        {
            _s = JobDesk.Setup;
            _client = client;
            // Lines exist before any control is built, so LinesPanel and the first Totals can use
            // them.
            _lines = JobDesk.LinesOf(cart, false, _s.ExpressPct, _s.Code);

            Ui.Setup(this, false);
            Text = L.T("job_new") + " — " + JobText.TemplateName(_s.Code, JobDesk.Words);
            ClientSize = new Size(1000, 690);

            var root = Ui.Table(2, 3);
            Ui.Cols(root, -48f, -52f);
            Ui.Rows(root, -100f, 44f, JobUi.BtnRow);
            root.Padding = new Padding(8);

            // Left column: who and when.
            var left = JobUi.Fields(10);
            int r = 0;
            _name = JobUi.Box(client == null ? "" : client.Name);
            JobUi.AddRow(left, ref r, L.T("job_customer"), _name);
            _phone = JobUi.Num(client == null ? "" : client.Phone);
            JobUi.AddRow(left, ref r, L.T("job_phone"), _phone);
            // Due time defaults from the current clock time and the setup's day count.
            _due = JobUi.When(JobRules.DefaultDue(Host.Clock.Now, _s.Days));
            JobUi.AddRow(left, ref r, L.T("job_dk_due_time"), _due);
            _prio = JobUi.Combo();
            foreach (var p in new[] { "normal", "high", "urgent" })
                _prio.Items.Add(L.T("job_prio_" + p));
            _prio.SelectedIndex = 0;
            JobUi.AddRow(left, ref r, L.T("job_priority"), _prio);
            _people = JobDesk.People();
            _staff = JobUi.Combo();
            _staff.Items.Add(L.T("job_staff_none"));
            foreach (var pe in _people) _staff.Items.Add(pe.Value);
            _staff.SelectedIndex = 0;
            JobUi.AddRow(left, ref r, L.T("job_staff"), _staff);
            // The percentage suffix appears only when express has a positive surcharge; toggling
            // the box reprices the lines.
            _express = new CheckBox { Text = L.T("job_express") + (_s.ExpressPct > 0 ? " +" + _s.ExpressPct.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%" : ""), Dock = DockStyle.Fill, Font = Ui.F(10.5f, false) };
            _express.CheckedChanged += delegate { Reprice(); };
            left.Controls.Add(_express, 1, r); r++;
            _note = JobUi.Box("");
            JobUi.AddRow(left, ref r, L.T("job_note"), _note);
            _deposit = JobUi.Num("");
            JobUi.AddRow(left, ref r, L.T("job_deposit"), _deposit);
            _deposit.TextChanged += delegate { Totals(); };
            _tender = JobUi.Combo();
            _tender.Items.Add(L.T("ins_tender_cash"));
            _tender.Items.Add(L.T("ins_tender_card"));
            _tender.SelectedIndex = 0;
            JobUi.AddRow(left, ref r, L.T("job_deposit_by"), _tender);
            var hint = Ui.Lbl(_s.Code == "repair" ? L.T("job_passcode_note") : "", JobUi.Tall ? 8.5f : 9f, false, ContentAlignment.TopLeft);
            hint.ForeColor = Ui.Orange;
            left.Controls.Add(hint, 0, r); left.SetColumnSpan(hint, 2);
            // The last row takes the remaining height so the hint label fills the bottom of the
            // column.
            left.RowStyles[r] = new RowStyle(SizeType.Percent, 100);
            root.Controls.Add(left, 0, 0);

            // Right column: the job itself.
            Control right;
            // Any template code other than "repair" or "tailoring" gets the line list panel.
            if (_s.Code == "repair") right = RepairPanel();
            else if (_s.Code == "tailoring") right = TailoringPanel();
            else right = LinesPanel();
            root.Controls.Add(right, 1, 0);

            _total = Ui.Lbl("", 12f, true, ContentAlignment.MiddleLeft);
            root.Controls.Add(_total, 0, 1);
            _err = Ui.Lbl("", 10f, true, ContentAlignment.MiddleLeft);
            _err.ForeColor = Ui.Red;
            root.Controls.Add(_err, 1, 1);

            var bar = Ui.Table(2, 1);
            Ui.Cols(bar, -60f, -40f);
            var save = JobUi.Btn(L.T("job_take_print"), Ui.Green, delegate { Take(); });
            var cancel = JobUi.Btn(L.T("cancel"), Ui.Gray, delegate { DialogResult = DialogResult.Cancel; });
            bar.Controls.Add(save, 0, 0);
            bar.Controls.Add(cancel, 1, 0);
            root.Controls.Add(bar, 0, 2);
            root.SetColumnSpan(bar, 2);

            Controls.Add(root);
            CancelButton = cancel;
            // Called last because Build reads every field control and Totals writes the total and
            // error labels, all of which exist only from here on.
            Totals();
        }

        // ------------------------------------------------------------
        // The three template bodies
        // ------------------------------------------------------------

        Control RepairPanel()
        {
            var t = JobUi.Fields(9);
            int r = 0;
            _device = JobUi.Box("");
            JobUi.AddRow(t, ref r, L.T("job_f_device"), _device);
            _brand = JobUi.Box("");
            JobUi.AddRow(t, ref r, L.T("job_f_brand"), _brand);
            _model = JobUi.Box("");
            JobUi.AddRow(t, ref r, L.T("job_f_model"), _model);
            _serial = JobUi.Num("");
            JobUi.AddRow(t, ref r, L.T("job_f_serial"), _serial);
            _fault = JobUi.Box("");
            JobUi.AddRow(t, ref r, L.T("job_f_fault"), _fault);
            _estimate = JobUi.Num("");
            JobUi.AddRow(t, ref r, L.T("job_estimate"), _estimate);
            _estimate.TextChanged += delegate { Totals(); };

            t.Controls.Add(JobUi.Lbl(L.T("job_f_condition")), 0, r);
            t.Controls.Add(JobUi.Lbl(L.T("job_f_accessories")), 1, r); r++;
            _condition = Checks(_s.Tags, "job_tag_");
            _accessories = Checks(_s.Accessories, "job_acc_");
            t.Controls.Add(_condition, 0, r);
            t.Controls.Add(_accessories, 1, r);
            // Condition and accessory lists share one row that takes the remaining height; the row
            // after it is collapsed to zero.
            t.RowStyles[r] = new RowStyle(SizeType.Percent, 100); r++;
            t.RowStyles[r] = new RowStyle(SizeType.Absolute, 0);
            return t;
        }

        /// <summary>
        /// Each item is a Word that keeps the stored key and shows the word looked up for prefix
        /// plus key.
        /// </summary>
        static CheckedListBox Checks(IEnumerable<string> keys, string prefix)
        {
            var b = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                Font = Ui.F(10.5f, false),
                IntegralHeight = false,
                Margin = new Padding(3),
            };
            foreach (var k in keys)
                b.Items.Add(new Word(k, JobSettings.Word(prefix, k, JobDesk.Words)));
            return b;
        }

        /// <summary>
        /// Joins the checked keys with "|" in list order; a null list or nothing checked gives an
        /// empty string, which Put then leaves out of the job.
        /// </summary>
        static string KeysOf(CheckedListBox c)
        {
            var keys = new List<string>();
            if (c != null) foreach (var it in c.CheckedItems) keys.Add(((Word)it).Key);
            return string.Join("|", keys.ToArray());
        }

        Control TailoringPanel()
        {
            var t = Ui.Table(2, 7);
            Ui.Cols(t, -42f, -58f);
            // The fifth row holds the measurement grid and takes the leftover height; the others
            // are fixed rows.
            Ui.Rows(t, JobUi.Row, JobUi.Row, JobUi.Row, JobUi.Row, -100f, JobUi.Row, JobUi.Row);
            int r = 0;
            _garment = JobUi.Combo();
            foreach (var g in _s.Garments)
                _garment.Items.Add(new Word(g.Key, JobSettings.Word("job_g_", g.Key, JobDesk.Words)));
            JobUi.AddRow(t, ref r, L.T("job_f_garment"), _garment);
            _fabric = JobUi.Combo();
            _fabric.Items.Add(L.T("job_fabric_own"));
            _fabric.Items.Add(L.T("job_fabric_stock"));
            _fabric.SelectedIndex = 0;
            JobUi.AddRow(t, ref r, L.T("job_f_fabric"), _fabric);
            // The fitting date is optional: unchecked by default, and Build stores it only when
            // checked.
            _fitting = JobUi.When(DateTime.MinValue);
            _fitting.ShowCheckBox = true;
            _fitting.Checked = false;
            JobUi.AddRow(t, ref r, L.T("job_f_fitting"), _fitting);

            _sets = JobUi.Combo();
            _sets.Items.Add(L.T("job_measure_new"));
            if (_client != null)
            {
                // Saved sets are loaded only for a known customer; without one the combo offers
                // just the new set entry.
                _known = JobDesk.Load().MeasuresOf(_client.Id);
                foreach (var m in _known)
                    _sets.Items.Add(m.Name + " · " + JobSettings.Word("job_g_", m.Garment, JobDesk.Words));
            }
            _sets.SelectedIndex = 0;
            // Hooked after the initial selection, and UseSet ignores index 0, so choosing the new
            // set entry leaves typed values as they are.
            _sets.SelectedIndexChanged += delegate { UseSet(); };
            JobUi.AddRow(t, ref r, L.T("job_pick_set"), _sets);

            _measureGrid = Ui.Table(4, 1);
            _measureGrid.AutoScroll = true;
            _measureGrid.Dock = DockStyle.Fill;
            t.Controls.Add(_measureGrid, 0, r); t.SetColumnSpan(_measureGrid, 2); r++;

            _style = JobUi.Box("");
            JobUi.AddRow(t, ref r, L.T("job_f_style"), _style);
            _keepSet = new CheckBox { Text = L.T("job_dk_keep_set"), Dock = DockStyle.Fill, Font = Ui.F(10f, false), Checked = true };
            t.Controls.Add(_keepSet, 0, r); t.SetColumnSpan(_keepSet, 2);

            // Attached before the first garment is selected so that this selection builds the
            // measurement grid; with no garments configured the grid stays empty.
            _garment.SelectedIndexChanged += delegate { MeasureFields(); };
            if (_garment.Items.Count > 0) _garment.SelectedIndex = 0;
            return t;
        }

        string GarmentKey
        {
            // Empty string when the garment combo does not exist or has no selection.
            get { var w = _garment == null ? null : _garment.SelectedItem as Word; return w == null ? "" : w.Key; }
        }

        /// <summary>
        /// Rebuilds both the grid and _measures for the selected garment, so values typed for the
        /// previous garment are discarded.
        /// </summary>
        void MeasureFields()
        {
            _measureGrid.SuspendLayout();
            _measureGrid.Controls.Clear();
            _measures.Clear();
            var keys = new string[0];
            // Takes the keys of the matching garment entry; an unknown garment leaves the list
            // empty.
            foreach (var g in _s.Garments) if (g.Key == GarmentKey) keys = g.Value;
            // Two measurements per row.
            int rows = (keys.Length + 1) / 2;
            _measureGrid.ColumnStyles.Clear();
            Ui.Cols(_measureGrid, -30f, -20f, -30f, -20f);
            _measureGrid.RowStyles.Clear();
            // At least one row, so the table keeps a valid row count when the garment has no
            // measurements.
            _measureGrid.RowCount = Math.Max(1, rows);
            for (int i = 0; i < rows; i++) _measureGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, JobUi.Row));
            for (int i = 0; i < keys.Length; i++)
            {
                var box = JobUi.Num("");
                _measures.Add(new KeyValuePair<string, TextBox>(keys[i], box));
                // Item i goes to row i / 2 with its label in column 0 or 2 and its box just right
                // of it: i = 3 lands in row 1, columns 2 and 3.
                _measureGrid.Controls.Add(JobUi.Lbl(JobSettings.Word("job_m_", keys[i], JobDesk.Words)
                    + " (" + L.T(_s.Unit == "in" ? "job_dk_unit_in" : "job_dk_unit_cm") + ")"), (i % 2) * 2, i / 2);
                _measureGrid.Controls.Add(box, (i % 2) * 2 + 1, i / 2);
            }
            _measureGrid.ResumeLayout();
        }

        void UseSet()
        {
            // Index 0 is the new set entry, so n indexes _known; anything out of range does
            // nothing.
            int n = _sets.SelectedIndex - 1;
            if (n < 0 || n >= _known.Count) return;
            var m = _known[n];
            // Selecting a different garment raises its change event and rebuilds the boxes before
            // they are filled below; the same garment keeps the existing boxes.
            for (int i = 0; i < _garment.Items.Count; i++)
                if (((Word)_garment.Items[i]).Key == m.Garment) { _garment.SelectedIndex = i; break; }
            foreach (var f in _measures) f.Value.Text = m.Get(f.Key);
            // Unticks keep, so a loaded set is not saved again unless the operator ticks it.
            _keepSet.Checked = false;
        }

        Control LinesPanel()
        {
            var t = Ui.Table(1, 4);
            Ui.Rows(t, -55f, JobUi.Row, -45f, JobUi.Row);
            _lineList = JobUi.List(new[] { L.T("job_col_item"), L.T("job_col_qty"), L.T("job_col_price"), L.T("job_dk_col_notes") });
            _lineList.SelectedIndexChanged += delegate { LineChosen(); };
            t.Controls.Add(_lineList, 0, 0);
            t.Controls.Add(JobUi.Lbl(L.T("job_dk_line_tags")), 0, 1);

            var under = Ui.Table(2, 1);
            Ui.Cols(under, -55f, -45f);
            _lineTags = Checks(_s.Tags, "job_tag_");
            // ItemCheck fires before the item's checked state changes, so LineEdited is deferred
            // until CheckedItems reflects the click.
            _lineTags.ItemCheck += delegate { BeginInvokeSafe(() => LineEdited()); };
            _lineNote = JobUi.Multi("");
            _lineNote.TextChanged += delegate { LineEdited(); };
            under.Controls.Add(_lineTags, 0, 0);
            under.Controls.Add(_lineNote, 1, 0);
            t.Controls.Add(under, 0, 2);

            var hint = JobUi.Lbl(_lines.Count == 0 ? L.T("job_err_empty_cart") : L.T("job_dk_line_hint"));
            hint.ForeColor = Ui.Gray;
            t.Controls.Add(hint, 0, 3);
            FillLines();
            return t;
        }

        void BeginInvokeSafe(Action a)
        {
            // Without a window handle BeginInvoke cannot be used, so the action runs at once.
            if (IsHandleCreated) BeginInvoke((Delegate)a);
            else a();
        }

        void FillLines()
        {
            if (_lineList == null) return;
            // Remembers the selected row so refilling keeps it selected; the index is clamped if
            // the list got shorter, and the selection raises LineChosen.
            int keep = _lineList.SelectedIndices.Count > 0 ? _lineList.SelectedIndices[0] : 0;
            _lineList.BeginUpdate();
            _lineList.Items.Clear();
            foreach (var l in _lines)
            {
                var row = new ListViewItem(l.Name);
                row.SubItems.Add(JobDesk.Q(l.Qty));
                row.SubItems.Add(JobDesk.M(l.Price));
                row.SubItems.Add(JobText.LineNote(l, JobDesk.Words));
                _lineList.Items.Add(row);
            }
            _lineList.EndUpdate();
            if (_lineList.Items.Count > 0)
                _lineList.Items[Math.Min(keep, _lineList.Items.Count - 1)].Selected = true;
        }

        JobLine CurrentLine
        {
            get
            {
                if (_lineList == null || _lineList.SelectedIndices.Count == 0) return null;
                int i = _lineList.SelectedIndices[0];
                // Rows are added in _lines order, so the row index is the line index.
                return i < _lines.Count ? _lines[i] : null;
            }
        }

        void LineChosen()
        {
            var l = CurrentLine;
            // The note box's TextChanged, raised synchronously while loading, sees _filling and
            // returns early in LineEdited instead of writing back.
            _filling = true;
            try
            {
                for (int i = 0; i < _lineTags.Items.Count; i++)
                    _lineTags.SetItemChecked(i, l != null && l.Tags.Contains(((Word)_lineTags.Items[i]).Key));
                _lineNote.Text = l == null ? "" : l.Note;
            }
            finally { _filling = false; }
        }

        void LineEdited()
        {
            if (_filling) return;
            var l = CurrentLine;
            if (l == null) return;
            // Replaces the line's tags wholly with the checked keys, and its note with the note
            // box text cut to 300 characters.
            l.Tags.Clear();
            foreach (var it in _lineTags.CheckedItems) l.Tags.Add(((Word)it).Key);
            l.Note = Job.Cut(_lineNote.Text, 300);
            // Only the notes cell of the selected row is refreshed, leaving the list and its
            // selection as they are.
            if (_lineList.SelectedItems.Count > 0)
                _lineList.SelectedItems[0].SubItems[3].Text = JobText.LineNote(l, JobDesk.Words);
        }

        // Re-price on express toggle, leaving alone any price the operator typed in.
        void Reprice()
        {
            foreach (var l in _lines)
            {
                bool was = l.Express;
                l.Express = _express.Checked;
                // Turning express on raises only lines still at list price; turning it off
                // restores list price only for lines still at the express price computed from it.
                // A price typed in between is kept either way, and lines already in the new state
                // are skipped because was equals the new flag.
                if (l.Express && !was && l.Price == l.ListPrice) l.Price = JobMath.ExpressPrice(l.ListPrice, _s.ExpressPct);
                else if (!l.Express && was && l.Price == JobMath.ExpressPrice(l.ListPrice, _s.ExpressPct)) l.Price = l.ListPrice;
            }
            FillLines();
            Totals();
        }

        // ------------------------------------------------------------
        // Building and taking the job
        // ------------------------------------------------------------

        Job Build()
        {
            // A fresh job each call, so the preview from Totals and the job taken by Take are
            // separate objects, though both hold the line objects of _lines.
            var j = JobDesk.New(_s);
            j.Name = Job.Cut(_name.Text, 80);
            j.Phone = Job.Cut(_phone.Text, 40);
            j.Due = JobRules.DueText(_due.Value);
            // No selection (-1) falls back to normal.
            j.Priority = new[] { "normal", "high", "urgent" }[Math.Max(0, _prio.SelectedIndex)];
            // Combo index 0 is none; the bounds check keeps the offset index inside _people.
            if (_staff.SelectedIndex > 0 && _staff.SelectedIndex - 1 < _people.Count)
            {
                j.Staff = _people[_staff.SelectedIndex - 1].Key;
                j.StaffName = _people[_staff.SelectedIndex - 1].Value;
            }
            j.Express = _express.Checked;
            // The surcharge percentage is stored only for express jobs.
            j.ExpressPct = j.Express ? _s.ExpressPct : 0;
            j.Note = Job.Cut(_note.Text, 300);
            foreach (var l in _lines) j.Lines.Add(l);

            if (_s.Code == "repair")
            {
                Put(j, "device", _device.Text); Put(j, "brand", _brand.Text); Put(j, "model", _model.Text);
                Put(j, "serial", _serial.Text); Put(j, "fault", _fault.Text);
                Put(j, "condition", KeysOf(_condition)); Put(j, "accessories", KeysOf(_accessories));
                long e = JobUi.Minor(_estimate);
                // Values at or below zero are stored as an estimate of 0.
                j.Estimate = e > 0 ? e : 0;
            }
            else if (_s.Code == "tailoring")
            {
                Put(j, "garment", GarmentKey);
                // Index 1 is the stock fabric entry; any other selection records own.
                Put(j, "fabric", _fabric.SelectedIndex == 1 ? "stock" : "own");
                if (_fitting.Checked) Put(j, "fitting", JobRules.DueText(_fitting.Value));
                var m = Measures();
                // Measurements and the set name are stored only when at least one value was typed;
                // mset is empty, and so left out by Put, for a new set.
                if (m.Values.Count > 0)
                {
                    Put(j, "measures", m.Line(k => JobSettings.Word("job_m_", k, JobDesk.Words)));
                    Put(j, "mset", _sets.SelectedIndex > 0 ? _known[_sets.SelectedIndex - 1].Name : "");
                }
                Put(j, "style", _style.Text);
            }
            return j;
        }

        // A garment's measurement string can be long, the rest are short words.
        static void Put(Job j, string key, string value)
        {
            // Limits: 600 characters for measurements, 300 for fault and style, 120 for the rest.
            // A value empty after cutting is not added, so Fields holds only filled keys.
            string v = Job.Cut(value, key == "measures" ? 600 : key == "fault" || key == "style" ? 300 : 120);
            if (v.Length > 0) j.Fields[key] = v;
        }

        /// <summary>The measurement set typed for the chosen garment.</summary>
        MeasureSet Measures()
        {
            // The set name joins the first 30 characters of the customer name, the garment word
            // and the current year.
            var m = new MeasureSet
            {
                Name = Job.Cut(_name.Text, 30) + " " + JobSettings.Word("job_g_", GarmentKey, JobDesk.Words) + " " + Host.Clock.Today.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Garment = GarmentKey,
                Unit = _s.Unit,
            };
            foreach (var f in _measures)
            {
                // Boxes whose cleaned text is empty are skipped, so the set holds only usable
                // values.
                string v = MeasureSet.Clean(f.Value.Text);
                if (v.Length > 0) m.Values.Add(new KeyValuePair<string, string>(f.Key, v));
            }
            return m;
        }

        void Totals()
        {
            // Preview only: the job built here is dropped after showing its total.
            var j = Build();
            long due = JobMath.TotalOf(j, JobDesk.Vat, JobDesk.VatAdded);
            int pieces = 0;
            foreach (var l in j.Lines) pieces += l.PieceCount;
            _total.Text = L.T("job_total") + ": " + JobDesk.MC(due) + "   " + L.T("job_pieces") + ": " + pieces.ToString(System.Globalization.CultureInfo.InvariantCulture);
            long dep = JobUi.Minor(_deposit);
            // A negative deposit value shows the deposit error and skips the deposit rule check.
            if (dep < 0) { _err.Text = L.T("job_err_deposit"); return; }
            j.Deposit = dep;
            // An empty reason clears the error label; otherwise the reason key is translated.
            string why = JobRules.CheckDeposit(j, due);
            _err.Text = why.Length > 0 ? L.T(why) : "";
        }

        void Take()
        {
            var j = Build();
            long dep = JobUi.Minor(_deposit);
            if (dep < 0) { _err.Text = L.T("job_err_deposit"); return; }

            // A measurement box whose text cleans to nothing blocks taking the job and gets focus,
            // instead of being skipped without notice by Measures.
            if (_s.Code == "tailoring")
                foreach (var m in _measures)
                    if (m.Value.Text.Trim().Length > 0 && MeasureSet.Clean(m.Value.Text).Length == 0)
                    {
                        _err.Text = L.T("job_err_measure");
                        m.Value.Focus();
                        return;
                    }
            string why = JobRules.Check(j, _s);
            if (why.Length > 0) { _err.Text = L.T(why); return; }
            // A deposit needs the credit permission; when Ui.Require refuses, the dialog stays
            // open without taking the job.
            if (dep > 0 && !Ui.Require(this, "credit")) return;

            // A brand-new name becomes a customer.
            var client = _client;
            // Names are compared trimmed and case-insensitively in the current culture; any
            // difference, or no customer at all, creates a customer from the typed name and phone.
            if (client == null || !string.Equals(client.Name.Trim(), _name.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))
            {
                try { client = CustomerAdd.Run(this, _name.Text.Trim(), _phone.Text.Trim()); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
                // A null result stops here with nothing taken.
                if (client == null) return;
            }
            // A customer without a phone gets the typed one; a failed save is only logged.
            if (client != null && Fmt.IsBlank(client.Phone) && !Fmt.IsBlank(_phone.Text))
            {
                client.Phone = _phone.Text.Trim();
                try { Store.SaveCustomers(); } catch (Exception ex) { Store.Log(ex); }
            }

            try
            {
                // Tender index 1 is card, otherwise cash. A failure is shown and leaves Result
                // null and the dialog open.
                Result = JobDesk.Take(j, client, dep, _tender.SelectedIndex == 1 ? "CARD" : "CASH");
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return;
            }

            // From here the job is already taken, so failures below are logged and do not stop the
            // dialog from closing with OK.
            if (_s.Code == "tailoring" && _keepSet.Checked && client != null)
            {
                var m = Measures();
                if (m.Values.Count > 0)
                    try { JobDesk.SaveMeasures(client.Id, m); } catch (Exception ex) { Store.Log(ex); }
            }
            // The drawer opens only for a cash deposit and when drawer_on_sale is on, which it is
            // by default.
            if (dep > 0 && _tender.SelectedIndex == 0 && Store.Settings.GetBool("drawer_on_sale", true))
                try { Drawer.Open(); } catch (Exception ex) { Store.Log(ex); }

            var book = JobDesk.Load();
            // Reloads the book and prints from the stored copy of the job when found, falling back
            // to Result.
            var state = JobDesk.StateOf(book, book.Find(Result.Id) ?? Result);
            JobDesk.PrintTicket(this, state, false);
            // With ShopCopy a second ticket is printed with the shop flag set.
            if (_s.ShopCopy) JobDesk.PrintTicket(this, state, true);
            if (_s.PieceTags && state.Pieces > 0) JobDesk.PrintTags(this, state);
            // The receipt printed is the deposit event whose Id equals the job's DepId; at most
            // one is printed.
            if (dep > 0)
                foreach (var d in InsDesk.DepositEvents())
                    if (d.Id == Result.DepId) { InsDesk.Print(this, InsDesk.Document(d)); break; }

            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Pairs a stored key with its display word; ToString returns the word so combos and check
        /// lists show it while code reads Key.
        /// </summary>
        sealed class Word
        {
            public readonly string Key, Name;
            public Word(string key, string name) { Key = key; Name = name; }
            public override string ToString() { return Name; }
        }
    }
}
