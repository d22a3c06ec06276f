/*
 * Provides the attendance dialogs. A holding list shows device codes that are waiting for a
 * decision; each can be mapped to an active staff member or dropped. An approvals list lets
 * pending punches be approved or dropped one at a time, or all approved at once. There is also a
 * read-only view of the newest raw punches and an image viewer. Each list dialog rebuilds its rows
 * from HrDesk in Fill and stores the record in each row's Tag; actions read the selection back
 * through HrUi.Sel and call Fill again after changing data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    // ----- the holding list: strange codes, waiting for a decision ------------
    public class HrHoldingForm : Form
    {
        /// <summary>
        /// Each real row carries its AttHolding in Tag; the placeholder row added when the list is
        /// empty has no Tag.
        /// </summary>
        readonly ListView _codes = Ui.BigList(11.0f, 30);
        /// <summary>
        /// Holds one HrItem per active staff member, filled once in the constructor and not
        /// reloaded after mapping.
        /// </summary>
        readonly ComboBox _who = HrUi.Combo();
        /// <summary>
        /// Shows the name of the suggested match, prefixed with "≈", or stays blank when there is
        /// no match.
        /// </summary>
        readonly Label _info = new Label();

        public HrHoldingForm()
        {
            HrUi.Dialog(this, L.T("att_holding_title"), 960, 640);
            var root = Ui.Table(1, 5);
            Ui.Rows(root, new float[] { 38, 44, -100, 50, 60 });
            var head = Ui.Lbl(L.T("att_holding_title"), 14, true, ContentAlignment.MiddleLeft); head.AutoEllipsis = true;
            root.Controls.Add(head, 0, 0);
            var help = HrUi.Note(L.T("att_holding_help")); help.Dock = DockStyle.Fill; help.AutoEllipsis = true;
            root.Controls.Add(help, 0, 1);

            foreach (string k in new[] { "att_col_device", "att_col_code", "att_col_name",
                "att_col_count", "att_col_last" })
                _codes.Columns.Add(L.T(k), 150);
            // Changing the selected code may move the _who selection through Suggest before the
            // user picks anyone.
            _codes.SelectedIndexChanged += delegate { Suggest(); };
            StaffUi.Spread(_codes, new float[] { 22, 14, 28, 12, 24 });
            root.Controls.Add(_codes, 0, 2);

            var line = StaffUi.Line(3);
            Ui.Cols(line, new float[] { -18, -52, -30 });
            line.Controls.Add(StaffUi.Lbl("att_map_to"), 0, 0);
            line.Controls.Add(_who, 1, 0);
            _info.Dock = DockStyle.Fill; _info.ForeColor = Ui.Gray; _info.AutoEllipsis = true;
            _info.TextAlign = ContentAlignment.MiddleLeft; _info.Font = Ui.F(10, false);
            line.Controls.Add(_info, 2, 0);
            root.Controls.Add(line, 0, 3);

            var close = StaffUi.Btn("close", Ui.Gray, delegate { Close(); });
            root.Controls.Add(HrUi.Buttons(
                StaffUi.Btn("att_map", Ui.Green, delegate { Map(); }),
                StaffUi.Btn("att_drop", Ui.Orange, delegate { Drop(); }),
                close), 0, 4);
            Controls.Add(root);
            CancelButton = close;

            // Only active members are offered, so a suggestion for an inactive member cannot be
            // selected and Pick falls back to the first entry.
            foreach (var m in StaffDesk.Load())
                if (m.Active) _who.Items.Add(new HrItem(m.Id, m.Name));
            // Preselecting the first person means IdOf returns an id even before any row is
            // chosen.
            if (_who.Items.Count > 0) _who.SelectedIndex = 0;
            Fill();
        }

        void Fill()
        {
            // The device list is loaded once per refresh and reused for every row's name lookup.
            List<AttDevice> devices = HrDesk.Devices();
            _codes.BeginUpdate();
            _codes.Items.Clear();
            foreach (AttHolding h in HrDesk.Holding())
            {
                AttDevice dev = AttDevice.Find(devices, h.Device);
                // When no device matches, the raw device key is shown instead of a name.
                var item = new ListViewItem(dev != null ? dev.Name : h.Device);
                item.SubItems.Add(h.Code);
                item.SubItems.Add(h.Name);
                item.SubItems.Add(h.Count.ToString(Fmt.Inv));
                DateTimeOffset when;
                // If LastSeen does not parse as an ISO stamp, the cell is left blank rather than
                // failing.
                item.SubItems.Add(Stamps.TryParseIso(h.LastSeen, out when)
                    ? Fmt.DateTimeShown(when.DateTime) : "");
                item.Tag = h;
                _codes.Items.Add(item);
            }
            // This row has no Tag, so selecting it makes Sel return null and the actions ask the
            // user to pick a row.
            if (_codes.Items.Count == 0) _codes.Items.Add(new ListViewItem(L.T("att_holding_none")));
            _codes.EndUpdate();
        }

        /// <summary>
        /// Returns null both when nothing is selected and when the placeholder row is selected.
        /// </summary>
        AttHolding Sel() { return HrUi.Sel(_codes) as AttHolding; }

        void Suggest()
        {
            // Offered, never applied — the suggestion only appears selected.
            AttHolding h = Sel();
            // On no usable selection, _info keeps whatever it showed before.
            if (h == null) return;
            List<StaffMember> match = AttMapping.Suggest(h.Name,
                StaffDesk.Load(), HrDesk.Employees());
            // Only the first match is used; it is selected in the box but nothing is saved until
            // Map runs.
            if (match.Count > 0) HrItem.Pick(_who, match[0].Id);
            _info.Text = match.Count > 0 ? "≈ " + match[0].Name : "";
        }

        void Map()
        {
            AttHolding h = Sel();
            // The staff list is reloaded here, so the member is resolved from current data rather
            // than the list loaded in the constructor.
            StaffMember who = StaffMember.Find(StaffDesk.Load(), HrItem.IdOf(_who));
            AttDevice dev = h == null ? null
                : AttDevice.Find(HrDesk.Devices(), h.Device);
            // The code, the person and the device must all resolve; if any one is missing, the
            // same pick-a-row message is shown.
            if (h == null || who == null || dev == null)
            { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            string why;
            // A null result means the mapping was refused, and why then holds a translation key
            // for the reason.
            HrApplyResult r = HrDesk.Map(dev, h.Code, who, out why);
            if (r == null) { BigMsg.Info(this, L.T(why)); return; }
            BigMsg.Info(this, L.T("att_mapped") + "\n" + r.Text());
            // Reloading from HrDesk makes the list show the holdings as they stand after the
            // mapping.
            Fill();
        }

        void Drop()
        {
            AttHolding h = Sel();
            if (h == null) { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            // The entry is removed by its device and code pair, with no confirmation step.
            HrDesk.DropHolding(h.Device, h.Code);
            Fill();
        }
    }

    // ----- approve / reject -----------------------------------------------------
    public class HrApprovalsForm : Form
    {
        /// <summary>
        /// Real rows carry an HrApproval in Tag; the empty-list placeholder does not.
        /// </summary>
        readonly ListView _list = Ui.BigList(11.0f, 30);

        public HrApprovalsForm()
        {
            HrUi.Dialog(this, L.T("att_pending_title"), 960, 640);
            var root = Ui.Table(1, 4);
            Ui.Rows(root, new float[] { 38, 44, -100, 60 });
            var head = Ui.Lbl(L.T("att_pending_title"), 14, true, ContentAlignment.MiddleLeft); head.AutoEllipsis = true;
            root.Controls.Add(head, 0, 0);
            var help = HrUi.Note(L.T("att_pending_help")); help.Dock = DockStyle.Fill; help.AutoEllipsis = true;
            root.Controls.Add(help, 0, 1);

            foreach (string k in new[] { "att_col_name", "att_col_kind", "att_col_when",
                "att_col_device", "att_col_outcome" })
                _list.Columns.Add(L.T(k), 150);
            StaffUi.Spread(_list, new float[] { 26, 12, 22, 18, 22 });
            root.Controls.Add(_list, 0, 2);

            var close = StaffUi.Btn("close", Ui.Gray, delegate { Close(); });
            // Approve and drop act on the selected row, and approve-all acts on every listed row;
            // there is no drop-all button.
            root.Controls.Add(HrUi.Buttons(
                StaffUi.Btn("hr_approve", Ui.Green, delegate { Decide(true, false); }),
                StaffUi.Btn("att_drop", Ui.Orange, delegate { Decide(false, false); }),
                StaffUi.Btn("att_approve_all", Ui.Blue, delegate { Decide(true, true); }),
                close), 0, 3);
            Controls.Add(root);
            CancelButton = close;
            Fill();
        }

        void Fill()
        {
            List<AttDevice> devices = HrDesk.Devices();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (HrApproval a in HrDesk.PendingApprovals())
            {
                AttDevice dev = AttDevice.Find(devices, a.Device);
                var item = new ListViewItem(a.Punch.Name);
                // The translation key is formed by appending the punch kind to a fixed prefix, so
                // each kind needs its own key.
                item.SubItems.Add(L.T("stf_kind_p_" + a.Punch.Kind));
                DateTimeOffset m = a.Punch.Moment;
                // DateTimeOffset.MinValue stands for "no moment" and is shown blank; other moments
                // are converted to local time before formatting.
                item.SubItems.Add(m == DateTimeOffset.MinValue ? ""
                    : Fmt.DateTimeShown(TimeZoneInfo.ConvertTime(m, TimeZoneInfo.Local).DateTime));
                item.SubItems.Add(dev != null ? dev.Name : a.Device);
                // Why holds a translation key; an empty value leaves the outcome cell blank.
                item.SubItems.Add(a.Why.Length > 0 ? L.T(a.Why) : "");
                item.Tag = a;
                _list.Items.Add(item);
            }
            if (_list.Items.Count == 0) _list.Items.Add(new ListViewItem(L.T("att_pending_none")));
            _list.EndUpdate();
        }

        void Decide(bool approve, bool all)
        {
            List<HrApproval> rows = new List<HrApproval>();
            if (all)
            {
                // "All" means the rows as loaded by the last Fill, not a fresh query; the type
                // check skips the placeholder row.
                foreach (ListViewItem item in _list.Items)
                    if (item.Tag is HrApproval) rows.Add((HrApproval)item.Tag);
            }
            else
            {
                HrApproval one = HrUi.Sel(_list) as HrApproval;
                if (one != null) rows.Add(one);
            }
            if (rows.Count == 0) { BigMsg.Info(this, L.T("hr_dk_pick")); return; }
            // Each approval is decided separately by id, and the list is refreshed once after the
            // loop.
            foreach (HrApproval a in rows)
                HrDesk.DecideApproval(a.Id, approve);
            Fill();
        }
    }

    // ----- the raw punch log ----------------------------------------------------
    public class HrRawForm : Form
    {
        public HrRawForm()
        {
            HrUi.Dialog(this, L.T("att_raw_title"), 980, 660);
            var root = Ui.Table(1, 3);
            Ui.Rows(root, new float[] { 38, -100, 60 });
            var head = Ui.Lbl(L.T("att_raw_title"), 14, true, ContentAlignment.MiddleLeft); head.AutoEllipsis = true;
            root.Controls.Add(head, 0, 0);

            var list = Ui.BigList(10.5f, 26);
            foreach (string k in new[] { "att_col_device", "att_col_code", "att_col_when",
                "att_col_status", "att_col_verify", "att_col_outcome" })
                list.Columns.Add(L.T(k), 140);
            StaffUi.Spread(list, new float[] { 18, 12, 22, 14, 14, 20 });

            List<AttDevice> devices = HrDesk.Devices();
            var rows = HrDesk.Raws();
            // Comparing y to x sorts descending, so the newest punches come first.
            rows.Sort(delegate(RawPunch x, RawPunch y)
            { return y.Moment.CompareTo(x.Moment); });
            list.BeginUpdate();
            foreach (RawPunch r in rows)
            {
                // At most 500 rows are shown; because of the sort, these are the 500 newest.
                if (list.Items.Count >= 500) break;
                AttDevice dev = AttDevice.Find(devices, r.Device);
                var item = new ListViewItem(dev != null ? dev.Name : r.Device);
                item.SubItems.Add(r.Code);
                // The device's own time text is shown as stored, without parsing or reformatting.
                item.SubItems.Add(r.DeviceTime);
                string stKey = RawPunch.StatusKey(r.Status);
                // An empty status key leaves the cell blank rather than showing an untranslated
                // key.
                item.SubItems.Add(stKey.Length > 0 ? L.T(stKey) : "");
                item.SubItems.Add(r.Via);
                // The "hold:" prefix is checked first, then the exact words. For example, "dup"
                // gives att_ap_dup. Any other non-empty value counts as applied, and an empty
                // value gives att_ap_none.
                string apKey = r.Applied.StartsWith("hold:", StringComparison.Ordinal) ? "att_ap_hold"
                    : r.Applied == "unmapped" ? "att_ap_unmapped"
                    : r.Applied == "dup" ? "att_ap_dup"
                    : r.Applied == "future" ? "att_ap_future"
                    : r.Applied == "old" ? "att_ap_old"
                    : r.Applied.Length > 0 ? "att_ap_applied" : "att_ap_none";
                item.SubItems.Add(L.T(apKey));
                // Every row whose outcome is not "applied" is greyed out.
                if (apKey != "att_ap_applied") item.ForeColor = Ui.Gray;
                list.Items.Add(item);
            }
            if (list.Items.Count == 0) list.Items.Add(new ListViewItem(L.T("hr_dk_nothing")));
            list.EndUpdate();
            root.Controls.Add(list, 0, 1);

            var close = StaffUi.Btn("close", Ui.Gray, delegate { Close(); });
            root.Controls.Add(close, 0, 2);
            Controls.Add(root);
            CancelButton = close;
        }
    }

    // ----- small pieces shared by this file -------------------------------------

    // An id/label pair for person boxes.
    public sealed class HrItem
    {
        /// <summary>
        /// Neither field is ever null, because the constructor replaces null with an empty string.
        /// </summary>
        public readonly string Id, Text;
        public HrItem(string id, string text) { Id = id ?? ""; Text = text ?? ""; }
        /// <summary>
        /// ComboBox displays items through ToString, so the box shows Text while Id stays hidden.
        /// </summary>
        public override string ToString() { return Text; }

        /// <summary>
        /// Selects the first item whose Id equals id, with a null id matched as "". If nothing
        /// matches, it falls back to the first item; an empty box is left unchanged.
        /// </summary>
        public static void Pick(ComboBox c, string id)
        {
            for (int i = 0; i < c.Items.Count; i++)
            {
                HrItem h = c.Items[i] as HrItem;
                if (h != null && h.Id == (id ?? "")) { c.SelectedIndex = i; return; }
            }
            if (c.Items.Count > 0) c.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns "" when nothing is selected or the selected item is not an HrItem.
        /// </summary>
        public static string IdOf(ComboBox c)
        {
            HrItem h = c.SelectedItem as HrItem;
            return h != null ? h.Id : "";
        }
    }

    // Window-local helpers: rows get taller in Malayalam where the script
    // needs the height.
    internal static class HrUi
    {
        /// <summary>
        /// True only when the locale is exactly "ml".
        /// </summary>
        public static bool Tall { get { return L.Locale == "ml"; } }
        /// <summary>
        /// Scales only positive heights by 1.3 and rounds, so 44 becomes 57 and 38 becomes 49; zero
        /// and negative values pass through unchanged.
        /// </summary>
        public static float H(float h) { return Tall && h > 0 ? (float)Math.Round(h * 1.3f) : h; }
        /// <summary>
        /// Unlike H, this scales every value, with no sign check; for example, 20 becomes 33.
        /// </summary>
        public static int HS(int h) { return Tall ? (int)Math.Round(h * 1.65f) : h; }
        public static int BtnRow { get { return Tall ? 76 : 60; } }

        public static Label Lbl(string key)
        {
            Label l = StaffUi.Lbl(key);
            // In the tall layout, labels switch to a bold 9.5 font.
            if (Tall) l.Font = Ui.F(9.5f, true);
            return l;
        }

        public static ComboBox Combo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
                Font = Ui.F(11.5f, false), Margin = new Padding(3, 8, 3, 4) };
        }

        public static TextBox Box()
        {
            return new TextBox { Dock = DockStyle.Fill, Font = Ui.F(11.5f, false),
                Margin = new Padding(3, 8, 3, 4) };
        }

        public static TextBox Num()
        {
            TextBox t = Box();
            // Set explicitly so the box does not take right-to-left from its parent form, keeping
            // numbers in left-to-right order.
            t.RightToLeft = RightToLeft.No;
            return t;
        }

        public static DateTimePicker Date(bool optional)
        {
            // Uses a fixed yyyy-MM-dd display in left-to-right order; when optional is set, the
            // checkbox lets the field be left empty.
            return new DateTimePicker {
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                ShowCheckBox = optional, RightToLeft = RightToLeft.No, RightToLeftLayout = false,
                Dock = DockStyle.Fill, Font = Ui.F(11.5f, false), Margin = new Padding(3, 8, 3, 4) };
        }

        public static string DayOf(DateTimePicker p)
        {
            // Returns "" for an optional picker that is unchecked; otherwise it returns the day
            // key of the date part only.
            return p.ShowCheckBox && !p.Checked ? "" : HrKeys.Day(p.Value.Date);
        }

        public static void SetDay(DateTimePicker p, string day)
        {
            // A day that does not parse comes back as MinValue. The picker is then set to today
            // and, if optional, unchecked, so DayOf reads it back as "".
            DateTime d = HrKeys.ParseDay(day);
            if (d == DateTime.MinValue)
            {
                p.Value = HrDesk.Today;
                if (p.ShowCheckBox) p.Checked = false;
            }
            else { p.Value = d; if (p.ShowCheckBox) p.Checked = true; }
        }

        public static string M(long minor) { return StaffUi.M(minor); }
        /// <summary>
        /// Zero shows as an empty string, so a blank field and a zero amount look the same.
        /// </summary>
        public static string MoneyText(long minor) { return minor == 0 ? "" : Fmt.Money(Money.FromMinor(minor)); }

        // -1 on garbage, so the editor can refuse a field it cannot read.
        public static long Minor(TextBox t)
        {
            string s = t.Text.Trim();
            // A blank field gives 0, so blank and zero cannot be told apart here.
            if (s.Length == 0) return 0;
            decimal d = Fmt.ParseMoney(s, -1);
            // A negative amount also returns -1, so it is refused the same way as unreadable text.
            return d < 0 ? -1 : Money.ToMinor(d);
        }

        public static string Day(string iso)
        {
            DateTime d = HrKeys.ParseDay(iso);
            return d == DateTime.MinValue ? "" : StaffUi.D(d);
        }

        public static string Range(string from, string to)
        {
            // Shows a single day when to is empty or equal to from, compared as raw strings;
            // otherwise it shows "from – to".
            return Day(from) + (!string.IsNullOrEmpty(to) && to != from ? " – " + Day(to) : "");
        }

        public static Label Err()
        {
            return new Label { Dock = DockStyle.Fill, ForeColor = Ui.Red,
                Font = Ui.F(10.5f, true), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        }

        public static Label Head(string text)
        {
            Label l = Ui.Lbl(text, 12, true, ContentAlignment.BottomLeft);
            l.AutoEllipsis = true; l.ForeColor = Ui.Blue; return l;
        }

        public static Label Note(string text)
        {
            Label l = Ui.WrapLbl(text, 10, false, ContentAlignment.TopLeft);
            l.ForeColor = Ui.Gray; return l;
        }

        public static TableLayoutPanel Buttons(params Button[] bs)
        {
            TableLayoutPanel t = StaffUi.Line(bs.Length);
            float[] w = new float[bs.Length];
            // Every button gets an equal share: with four buttons, each column value is -25.
            for (int i = 0; i < w.Length; i++) w[i] = -100f / bs.Length;
            Ui.Cols(t, w);
            for (int i = 0; i < bs.Length; i++) t.Controls.Add(bs[i], i, 0);
            return t;
        }

        // Adds a small label then a field on the same row of a form grid.
        public static void Pair(TableLayoutPanel t, int row, string l1, Control c1,
            string l2, Control c2)
        {
            // Labels go in columns 0 and 2 and fields in columns 1 and 3; any null argument leaves
            // its cell empty.
            if (l1 != null) t.Controls.Add(Lbl(l1), 0, row);
            if (c1 != null) { c1.Dock = DockStyle.Fill; t.Controls.Add(c1, 1, row); }
            if (l2 != null) t.Controls.Add(Lbl(l2), 2, row);
            if (c2 != null) { c2.Dock = DockStyle.Fill; t.Controls.Add(c2, 3, row); }
        }

        public static void Dialog(Form f, string title, int w, int h)
        {
            Ui.Setup(f, false);
            f.Text = title;
            f.BackColor = Ui.Panel;
            // The requested client size is clamped to at most 1000 by 690; for example, 980 by 660
            // stays as asked.
            f.ClientSize = new Size(Math.Min(w, 1000), Math.Min(h, 690));
            f.Padding = new Padding(12);
        }

        public static object Sel(ListView lv)
        {
            // Returns the Tag of the first selected item, or null when nothing is selected.
            return lv.SelectedItems.Count == 0 ? null : lv.SelectedItems[0].Tag;
        }

        public static string Status(string st)
        {
            // Any status other than "left" or "leave", including null, shows as active.
            return L.T(st == "left" ? "hr_status_left" : st == "leave" ? "hr_status_leave" : "hr_status_active");
        }

        public static string LeaveState(string st)
        {
            // Any state not listed, including null, shows as pending.
            return L.T(st == "approved" ? "hr_ls_approved" : st == "rejected" ? "hr_ls_rejected"
                : st == "cancelled" ? "hr_ls_cancelled" : "hr_ls_pending");
        }

        public static string RunState(HrRun r)
        {
            // Locked takes precedence, so a locked run shows as final whatever its Status is.
            return L.T(r.Locked ? "hr_run_final" : r.Status == "approved" ? "hr_run_approved"
                : r.Status == "reviewed" ? "hr_run_reviewed" : "hr_run_draft");
        }

        public static void SaveText(IWin32Window owner, string fileName, string filter, byte[] bytes)
        {
            using (var d = new SaveFileDialog())
            {
                d.Filter = filter;
                d.FileName = fileName;
                // Cancelling the dialog writes nothing and shows no message.
                if (d.ShowDialog(owner) != DialogResult.OK) return;
                // On success the chosen path is reported; on a write failure the error is logged
                // and its message shown.
                try { File.WriteAllBytes(d.FileName, bytes); BigMsg.Info(owner, L.T("stf_exported", d.FileName)); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Info(owner, ex.Message); }
            }
        }
    }

    // Shows an image in a dialog.
    public class HrScanForm : Form
    {
        /// <summary>
        /// The form owns this copy and disposes it in Dispose; it stays null if decoding failed.
        /// </summary>
        readonly Image _img;

        public HrScanForm(string title, byte[] bytes)
        {
            HrUi.Dialog(this, title, 900, 680);
            var root = Ui.Table(1, 3);
            Ui.Rows(root, new float[] { 36, -100, 60 });
            var head = Ui.Lbl(title, 13, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true;
            root.Controls.Add(head, 0, 0);

            var box = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White };
            // If the bytes cannot be read as an image, the error is logged and the dialog opens
            // with an empty picture box.
            try
            {
                // Copying into a new Bitmap lets the picture stay usable after the stream is
                // closed; GDI+ images loaded from a stream otherwise need that stream kept open.
                using (var s = new MemoryStream(bytes)) _img = new Bitmap(Image.FromStream(s));
                box.Image = _img;
            }
            catch (Exception ex) { Store.Log(ex); }
            root.Controls.Add(box, 0, 1);

            var close = StaffUi.Btn("close", Ui.Gray, delegate { Close(); });
            root.Controls.Add(close, 0, 2);
            Controls.Add(root);
            CancelButton = close;
        }

        protected override void Dispose(bool disposing)
        {
            // Only the owned copy is disposed; the PictureBox merely references it.
            if (disposing && _img != null) _img.Dispose();
            base.Dispose(disposing);
        }
    }
}
