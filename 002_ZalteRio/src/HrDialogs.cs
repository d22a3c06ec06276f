/*
 * Holds two reusable dialog shells. HrAskForm is built row by row: each of Add, Multi, Tick and
 * Note places a control at the next row index r and appends that row's height to rows. Finish is
 * called once, after all rows, to add the error line and buttons, apply every height and size the
 * window. Ask then shows the dialog and reports whether the save callback succeeded. HrListForm
 * lays out a title, a help note, a main list, an optional detail list and a button row, which
 * subclasses fill and finish with SetButtons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
    /// <summary>Asks for a few values in one window.</summary>
    public class HrAskForm : Form {
        readonly TableLayoutPanel _t = Ui.Table(2, 1);
        /// <summary>
        /// One height per table row, in the order the rows were added, so index i is the height of
        /// row i.
        /// </summary>
        readonly List<float> rows = new List<float>();
        readonly Label Err = HrUi.Err();
        /// <summary>
        /// Next free row; the title takes row 0.
        /// </summary>
        int r;
        /// <summary>
        /// Returns an error key, with null or empty meaning success.
        /// </summary>
        Func<string> save;
        public bool Ok;

        public HrAskForm(string title, int width) {
            HrUi.Dialog(this, title, width, 400);
            Ui.Cols(_t, -32, -68);
            Label head = HrUi.Tall ? Ui.WrapLbl(title, 12f, true, ContentAlignment.MiddleLeft)
                : Ui.Lbl(title, 14f, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true;
            head.Dock = DockStyle.Fill;
            _t.Controls.Add(head, 0, 0); _t.SetColumnSpan(head, 2);
            // Height of the title row; tall layouts get more room for the wrapping label.
            rows.Add(HrUi.Tall ? 60 : 40);
            r = 1;
        }

        /// <summary>
        /// Puts the label in column 0 and the control in column 1, then returns the same control so
        /// the caller can keep it.
        /// </summary>
        public T Add<T>(string labelKey, T c) where T : Control {
            _t.Controls.Add(HrUi.Lbl(labelKey), 0, r);
            c.Dock = DockStyle.Fill;
            _t.Controls.Add(c, 1, r);
            rows.Add(HrUi.Tall ? 66 : 46);
            r++;
            return c;
        }

        /// <summary>A multi-line box, optionally with its own line label.</summary>
        public TextBox Multi(string labelKey, int height) {
            TextBox box = new TextBox {
                Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Ui.F(11),
                Dock = DockStyle.Fill, Margin = new Padding(3, 6, 3, 4), AcceptsReturn = true
            };
            // Without a label key, the box spans both columns.
            if (labelKey != null) _t.Controls.Add(HrUi.Lbl(labelKey), 0, r);
            _t.Controls.Add(box, labelKey != null ? 1 : 0, r);
            if (labelKey == null) _t.SetColumnSpan(box, 2);
            rows.Add(height); r++;
            return box;
        }

        public CheckBox Tick(string key, bool on) {
            CheckBox c = new CheckBox {
                Text = L.T(key), Checked = on, Font = Ui.F(11), Dock = DockStyle.Fill, AutoEllipsis = true
            };
            _t.Controls.Add(c, 0, r); _t.SetColumnSpan(c, 2);
            rows.Add(HrUi.Tall ? 46 : 36); r++;
            return c;
        }

        public Label Note(string text, int height) {
            Label l = HrUi.Note(text);
            l.Dock = DockStyle.Fill;
            _t.Controls.Add(l, 0, r); _t.SetColumnSpan(l, 2);
            // In tall layouts the height is scaled by 1.4 and rounded, so 50 becomes 70.
            rows.Add(HrUi.Tall ? (int)Math.Round(height * 1.4) : height); r++;
            return l;
        }

        /// <summary>
        /// An empty key clears the message instead of translating it.
        /// </summary>
        public void Error(string key) { Err.Text = key.Length == 0 ? "" : L.T(key); }

        /// <summary>
        /// Must be the last builder call: only rows recorded so far get their heights applied here.
        /// Returns the form so Ask can follow in one chain.
        /// </summary>
        public HrAskForm Finish(string okKey, Func<string> save) {
            this.save = save;
            _t.Controls.Add(Err, 0, r); _t.SetColumnSpan(Err, 2);
            rows.Add(30); r++;
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            TableLayoutPanel buttons = HrUi.Buttons(StaffUi.Btn(okKey, Ui.Green, delegate { Save(); }), cancel);
            _t.Controls.Add(buttons, 0, r); _t.SetColumnSpan(buttons, 2);
            rows.Add(HrUi.BtnRow); r++;
            _t.RowCount = rows.Count;
            Ui.Rows(_t, rows.ToArray());
            // The window height is the row sum plus 28, capped at 690. For example, rows summing
            // to 500 give 528, and rows summing to 700 give 690.
            int height = 24; foreach (float h in rows) height += (int)h;
            ClientSize = new Size(ClientSize.Width, Math.Min(height + 4, 690));
            Controls.Add(_t);
            CancelButton = cancel;
            return this;
        }

        void Save() {
            string bad;
            // An exception from the callback is logged and its message shown, and the dialog stays
            // open with Ok still false.
            try { bad = save == null ? "" : save(); }
            catch (Exception ex) { Store.Log(ex); Err.Text = ex.Message; return; }
            if (!string.IsNullOrEmpty(bad)) { Err.Text = L.T(bad); return; }
            Ok = true;
            Close();
        }

        /// <summary>
        /// Ok is read before Dispose, so the form cannot be shown again after Ask.
        /// </summary>
        public bool Ask(IWin32Window owner) {
            ShowDialog(owner);
            bool ok = Ok;
            Dispose();
            return ok;
        }

        /// <summary>
        /// Inactive people are listed only when they are the one already picked, so an existing
        /// choice still shows.
        /// </summary>
        public static ComboBox People(bool activeOnly, string pick) {
            ComboBox c = HrUi.Combo();
            foreach (StaffMember m in StaffDesk.Load())
                if (!activeOnly || m.Active || m.Id == pick) c.Items.Add(new HrItem(m.Id, m.Name));
            HrItem.Pick(c, pick);
            return c;
        }

        /// <summary>
        /// Takes pairs of id and text key. A trailing unpaired item is skipped, so ("a", "k1", "b")
        /// adds only "a".
        /// </summary>
        public static ComboBox Choice(string pick, params string[] idAndKey) {
            ComboBox c = HrUi.Combo();
            for (int i = 0; i + 1 < idAndKey.Length; i += 2) c.Items.Add(new HrItem(idAndKey[i], L.T(idAndKey[i + 1])));
            HrItem.Pick(c, pick);
            return c;
        }
    }

    /// <summary>A window with a list, an optional detail list and a row of buttons.</summary>
    public class HrListForm : Form {
        protected readonly ListView List;
        protected readonly ListView Detail;
        protected readonly Label Head;
        protected readonly Label Help;
        readonly TableLayoutPanel root;

        public HrListForm(string title, string help, bool detail, string[] cols, float[] widths) {
            HrUi.Dialog(this, title, 1000, 690);
            // With a detail list there are five rows, and the list and detail share the middle
            // space as -60 and -40. Without one, the list takes -100.
            root = Ui.Table(1, detail ? 5 : 4);
            if (detail) Ui.Rows(root, 40, HrUi.Tall ? 64 : 48, -60, -40, HrUi.BtnRow);
            else Ui.Rows(root, 40, HrUi.Tall ? 64 : 48, -100, HrUi.BtnRow);
            Head = new Label { Text = title, Font = Ui.F(14, true), Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
            root.Controls.Add(Head, 0, 0);
            Help = HrUi.Note(help); Help.Dock = DockStyle.Fill;
            root.Controls.Add(Help, 0, 1);
            List = Ui.BigList(10.5f, 30);
            foreach (string c in cols) List.Columns.Add(L.T(c), 120);
            StaffUi.Spread(List, widths);
            root.Controls.Add(List, 0, 2);
            if (detail) {
                Detail = Ui.BigList(10.5f, 28);
                root.Controls.Add(Detail, 0, 3);
            }
            Controls.Add(root);
        }

        /// <summary>
        /// Moves Head into a two-column line with c on the right. pct is c's share, so 30 gives
        /// columns -70 and -30. Row 0 is raised to 52 to fit the line.
        /// </summary>
        protected void TopRight(Control c, float pct) {
            root.Controls.Remove(Head);
            TableLayoutPanel line = StaffUi.Line(2);
            Ui.Cols(line, -(100 - pct), -pct);
            line.Controls.Add(Head, 0, 0);
            c.Dock = DockStyle.Fill;
            line.Controls.Add(c, 1, 0);
            root.Controls.Add(line, 0, 0);
            root.RowStyles[0].Height = 52;
        }

        protected void SetButtons(params Button[] bs) {
            Button close = StaffUi.Btn("close", Ui.Red, delegate { Close(); });
            List<Button> all = new List<Button>(bs);
            all.Add(close);
            // Buttons go in the last row: 4 with a detail list, 3 without. Close is always
            // appended after the subclass buttons and answers Escape.
            root.Controls.Add(HrUi.Buttons(all.ToArray()), 0, Detail != null ? 4 : 3);
            CancelButton = close;
        }

        protected object Sel() { return HrUi.Sel(List); }

        /// <summary>
        /// Shows a prompt and returns false when nothing is selected, so callers can simply return.
        /// </summary>
        protected bool Pick(out object tag) {
            tag = Sel();
            if (tag == null) { BigMsg.Info(this, L.T("hr_dk_pick")); return false; }
            return true;
        }

        /// <summary>
        /// Does nothing for a null or empty key.
        /// </summary>
        protected void Say(string why) {
            if (!string.IsNullOrEmpty(why)) BigMsg.Info(this, L.T(why));
        }
    }
}
