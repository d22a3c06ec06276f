/*
 * Loads an attendance file for a chosen device, previews its punches and applies them. Choose
 * reads the file and passes its bytes to LoadFile, where HrDesk.ReadFile returns the parse result
 * together with the workbook and session it used. Those are kept, so switching device or the
 * month-first option re-parses through HrDesk.Reparse without reading the file again. Show_
 * renders a summary and up to 300 punch rows from the latest result. Run hands every parsed punch
 * to HrDesk.ApplyRaws and logs the outcome.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZalteRio.Devices;

namespace ZalteRio {
    /// <summary>Imports an attendance file for a device and applies its punches.</summary>
    public class HrImportForm : Form {
        readonly ComboBox _dev = HrUi.Combo();
        readonly CheckBox _monthFirst = new CheckBox();
        readonly Label _what = new Label();
        readonly Label _err = HrUi.Err();
        readonly ListView _rows = Ui.BigList(10.5f, 26);
        readonly Button _run;
        /// <summary>
        /// The workbook and session from the last read are what Preview re-parses; _res holds the
        /// latest result, which Run applies.
        /// </summary>
        ImpBook _book;
        AttFileSession _session;
        AttFileResult _res;
        string _file = "";

        public HrImportForm(AttDevice selected) {
            HrUi.Dialog(this, L.T("att_file_title"), 1000, 680);
            TableLayoutPanel t = Ui.Table(1, 7);
            Ui.Rows(t, 38, 50, 36, 72, -100, 28, 60);
            Label head = Ui.Lbl(L.T("att_file_title"), 14, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true;
            t.Controls.Add(head, 0, 0);
            TableLayoutPanel line = StaffUi.Line(3);
            Ui.Cols(line, -18, -52, -30);
            line.Controls.Add(StaffUi.Lbl("att_col_device"), 0, 0);
            System.Collections.Generic.List<AttDevice> devs = HrDesk.Devices();
            foreach (AttDevice d in devs) _dev.Items.Add(new HrItem(d.Id, d.Name));
            // With no devices, one entry with an empty id keeps the box from being empty.
            if (devs.Count == 0) _dev.Items.Add(new HrItem("", L.T("")));
            HrItem.Pick(_dev, selected != null ? selected.Id : "");
            _dev.SelectedIndexChanged += delegate { Preview(); };
            line.Controls.Add(_dev, 1, 0);
            line.Controls.Add(StaffUi.Btn("hr_dk_choose_file", Ui.Blue, delegate { Choose(); }), 2, 0);
            t.Controls.Add(line, 0, 1);

            _monthFirst.Text = L.T("att_month_first");
            _monthFirst.Font = Ui.F(10.5f); _monthFirst.Dock = DockStyle.Fill; _monthFirst.AutoEllipsis = true;
            // Acts only once a file is loaded: the flag is copied into the session, then the file
            // is re-parsed. LoadFile setting this box also fires the handler whenever the value
            // changes.
            _monthFirst.CheckedChanged += delegate { if (_session != null) { _session.MonthFirst = _monthFirst.Checked; Preview(); } };
            t.Controls.Add(_monthFirst, 0, 2);
            _what.Dock = DockStyle.Fill; _what.Font = Ui.F(10.5f); _what.AutoEllipsis = true;
            _what.Text = L.T("att_files_help");
            t.Controls.Add(_what, 0, 3);

            foreach (string c in new string[] { "att_col_code", "att_col_name", "att_col_when", "att_col_status", "att_col_verify" })
                _rows.Columns.Add(L.T(c), 150);
            StaffUi.Spread(_rows, new float[] { 14, 30, 24, 16, 16 });
            t.Controls.Add(_rows, 0, 4);
            t.Controls.Add(_err, 0, 5);
            _run = StaffUi.Btn("hr_dk_apply", Ui.Green, delegate { Run(); });
            _run.Enabled = false;
            Button close = StaffUi.Btn("close", Ui.Gray, delegate { Close(); });
            t.Controls.Add(HrUi.Buttons(_run, close), 0, 6);
            Controls.Add(t);
            CancelButton = close;
        }

        /// <summary>
        /// Looked up again from HrDesk.Devices by the selected id on every call.
        /// </summary>
        AttDevice Device() { return AttDevice.Find(HrDesk.Devices(), HrItem.IdOf(_dev)); }

        void Choose() {
            // A device is required before the file dialog opens.
            if (Device() == null) { _err.Text = L.T("att_err_device"); return; }
            using (OpenFileDialog o = new OpenFileDialog()) {
                o.Filter = "Excel, CSV, TXT, DAT|*.xlsx;*.xls;*.csv;*.txt;*.dat|" + "*|*.*";
                if (o.ShowDialog(this) != DialogResult.OK) return;
                // Read or parse errors are logged and shown, and the previous preview stays as it
                // was.
                try { LoadFile(File.ReadAllBytes(o.FileName), Path.GetFileName(o.FileName)); }
                catch (Exception ex) { Store.Log(ex); _err.Text = ex.Message; }
            }
        }

        /// <summary>Reads a workbook or table already in memory.</summary>
        public void LoadFile(byte[] bytes, string name) {
            AttDevice dev = Device();
            if (dev == null) { _err.Text = L.T("att_err_device"); return; }
            _file = name;
            // Besides the result, ReadFile fills _book and _session through out parameters, and
            // Preview later reuses them.
            _res = HrDesk.ReadFile(bytes, name, dev, out _book, out _session);
            _monthFirst.Checked = _session.MonthFirst;
            Show_();
        }

        void Preview() {
            AttDevice dev = Device();
            // Does nothing until a file has been read.
            if (dev == null || _book == null) return;
            _res = HrDesk.Reparse(_book, _session, dev);
            Show_();
        }

        void Show_() {
            // With no matched profile, the summary says so. Otherwise it shows the profile name
            // with "{brand}" replaced by Brand.Name, plus an unconfirmed note when ExcerptOnly is
            // set.
            AttFileProfile p = AttFileProfiles.Get(_session.ProfileId);
            string kind = p == null ? L.T("att_profile_none")
                : L.T("att_profile_found", p.Name.Replace("{brand}", Brand.Name)) + (p.ExcerptOnly ? "  " + L.T("att_profile_unconfirmed") : "");
            // When First is DateTime.MinValue, the date range part is left out.
            string range = _res.First == DateTime.MinValue ? "" : "   ·   " + HrUi.Range(HrKeys.Day(_res.First), HrKeys.Day(_res.Last));
            _what.Text = _file + "\n" + kind + "\n" + L.T("att_rows") + ": " + _res.Rows.ToString(Fmt.Inv)
                + "   ·   " + L.T("att_punches") + ": " + _res.Punches.Count.ToString(Fmt.Inv)
                + "   ·   " + L.T("att_rows_skipped") + ": " + _res.Issues.Count.ToString(Fmt.Inv) + range;

            System.Collections.Generic.List<StaffMember> staff = StaffDesk.Load();
            System.Collections.Generic.List<HrEmployee> map = HrDesk.Employees();
            _rows.BeginUpdate();
            _rows.Items.Clear();
            foreach (RawPunch r in _res.Punches) {
                // Only the first 300 punches are listed; the counts and the Run button still use
                // the full total.
                if (_rows.Items.Count >= 300) break;
                StaffMember m = AttMapping.Resolve(r.Code, staff, map);
                System.Windows.Forms.ListViewItem i = new System.Windows.Forms.ListViewItem(r.Code);
                // Punches whose code maps to no staff member show a warning with the raw name, if
                // any, and are coloured orange.
                i.SubItems.Add(m != null ? m.Name : "⚠ " + L.T("att_ap_unmapped") + (r.Name.Length > 0 ? " (" + r.Name + ")" : ""));
                i.SubItems.Add(r.DeviceTime);
                string sk = RawPunch.StatusKey(r.Status);
                i.SubItems.Add(sk.Length > 0 ? L.T(sk) : "");
                i.SubItems.Add(r.Via);
                if (m == null) i.ForeColor = Ui.Orange;
                _rows.Items.Add(i);
            }
            _rows.EndUpdate();
            _run.Text = L.T("att_run", _res.Punches.Count);
            // Run is enabled only when there is at least one punch; a later load or preview
            // enables it again.
            _run.Enabled = _res.Punches.Count > 0;
            _err.Text = "";
        }

        public HrApplyResult Run() {
            AttDevice dev = Device();
            // Returns null when there is no device, no result or no punch to apply.
            if (dev == null || _res == null || _res.Punches.Count == 0) return null;
            HrApplyResult r = HrDesk.ApplyRaws(dev, _res.Punches);
            Store.Log("hr: attendance file " + _file + " (" + dev.Name + ") applied by " + StaffDesk.Who() + ": " + r.Text());
            _what.Text = L.T("att_file_ran") + "\n" + r.Text();
            // Disabled after applying, until a new load or preview refreshes the result.
            _run.Enabled = false;
            return r;
        }
    }
}
