/*
 * A categories dialog that lists each category from Store with a no-print tick, its translated
 * name and its product count. Rename, merge, delete and reorder go through Store, then Save writes
 * the products and Fill rebuilds the list, reselecting the affected category. A tick change writes
 * the no-print setting and saves settings at once, while _filling mutes that during Fill. Changed
 * tells the caller a product save succeeded. PickCategory is a static picker that other screens
 * can reuse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The categories screen: rename, merge, reorder and "do not
    /// print" — select, then tap a button.</summary>
    public class CategoriesForm : Form
    {
        private readonly ListView _lv;
        private bool _filling;
        public bool Changed;

        public CategoriesForm()
        {
            Ui.Setup(this);
            Text = L.T("cats_title");
            BackColor = Ui.Panel;
            Padding = new Padding(12);
            string help = L.T("cats_help") + "\n" + L.T("cat_noprint_help");
            int helpH;
            // The help text is measured at a fixed wrap width and the result is clamped to 72–200.
            // The form grows by the excess over 72: a measured 130 gives a height of 618, and 300
            // is clamped to 200, giving 688.
            using (Font f = Ui.F(10.5f))
                helpH = TextRenderer.MeasureText(help, f,
                    new Size(668, int.MaxValue), TextFormatFlags.WordBreak).Height + 10;
            helpH = Math.Max(72, Math.Min(200, helpH));
            ClientSize = new Size(700, 560 + helpH - 72);

            TableLayoutPanel all = Ui.Table(2, 2);
            Ui.Cols(all, -100, 190);
            Ui.Rows(all, helpH, -100);
            Label hint = Ui.Lbl(help, 10.5f, false, ContentAlignment.MiddleLeft);
            hint.ForeColor = Ui.Gray;
            all.Controls.Add(hint, 0, 0);
            all.SetColumnSpan(hint, 2);

            _lv = Ui.BigList(13f, 40);
            _lv.CheckBoxes = true;
            _lv.Columns.Add(L.T("cat_noprint"), 175, HorizontalAlignment.Left);
            _lv.Columns.Add(L.T("category"), 200);
            _lv.Columns.Add(L.T("cats_col_products"), 100, HorizontalAlignment.Center);
            _lv.DoubleClick += delegate { Rename(); };
            // Fill sets Checked on every item, which fires this event; _filling stops each of
            // those from being saved as a user change.
            _lv.ItemChecked += delegate(object s, ItemCheckedEventArgs e) {
                if (!_filling) NoPrintChanged(e.Item);
            };
            all.Controls.Add(_lv, 0, 1);

            TableLayoutPanel a = Ui.Table(1, 8);
            Ui.Rows(a, 54, 54, 54, 54, 54, 80, -100, 54);
            a.Margin = new Padding(8, 0, 0, 0);
            a.Controls.Add(Btn(L.T("cats_rename"), Ui.Blue, delegate { Rename(); }), 0, 0);
            a.Controls.Add(Btn(L.T("cats_merge"), Ui.Orange, delegate { Merge(); }), 0, 1);
            a.Controls.Add(Btn(L.T("cats_delete"), Ui.Red, delegate { Delete(); }), 0, 2);
            a.Controls.Add(Btn(L.T("up"), Ui.Gray, delegate { Move(-1); }), 0, 3);
            a.Controls.Add(Btn(L.T("down"), Ui.Gray, delegate { Move(1); }), 0, 4);
            a.Controls.Add(Btn(L.T("cat_noprint"), Ui.Dark, delegate { ToggleNoPrint(); }), 0, 5);
            Button close = Btn(L.T("close"), Ui.Dark, delegate { Close(); });
            a.Controls.Add(close, 0, 7);
            all.Controls.Add(a, 1, 1);
            Controls.Add(all);
            CancelButton = close;
            Fill(null);
        }

        /// <summary>
        /// If saving settings fails, the error is logged and shown, but the in-memory setting and
        /// the tick stay changed.
        /// </summary>
        private void NoPrintChanged(ListViewItem it)
        {
            if (it == null || it.Tag == null) return;
            Store.SetCategoryNoPrint((string)it.Tag, it.Checked);
            it.SubItems[0].Text = it.Checked ? "✔" : "";
            try { Store.Settings.Save(); }
            catch (Exception e) { Store.Log(e); BigMsg.Error(this, e.Message, e); }
        }

        private void ToggleNoPrint()
        {
            if (_lv.SelectedItems.Count == 0) return;
            ListViewItem it = _lv.SelectedItems[0];
            it.Checked = !it.Checked; // routes through NoPrintChanged
        }

        private static Button Btn(string text, Color color, EventHandler click)
        {
            Button b = Ui.Btn(text, 12f, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Rebuilds the list in Store's category order. A null or unknown select leaves nothing
        /// selected.
        /// </summary>
        private void Fill(string select)
        {
            _filling = true;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (string key in Store.Categories())
            {
                bool nop = Store.CategoryNoPrint(key);
                ListViewItem it = new ListViewItem(nop ? "✔" : "");
                it.SubItems.Add(L.Cat(key));
                it.SubItems.Add(Store.CategoryCount(key).ToString(Fmt.Inv));
                it.Tag = key;
                it.Checked = nop;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            _filling = false;
            // _filling is cleared before selection, which doesn't tick anything and so saves
            // nothing.
            foreach (ListViewItem it in _lv.Items)
                if ((string)it.Tag == select)
                {
                    it.Selected = true;
                    it.EnsureVisible();
                }
        }

        /// <summary>
        /// The key of the first selected row, or null when nothing is selected.
        /// </summary>
        private string SelectedKey
        {
            get
            {
                return _lv.SelectedItems.Count > 0
                    ? (string)_lv.SelectedItems[0].Tag : null;
            }
        }

        /// <summary>
        /// Fill runs even when the save throws, so the list still shows Store's in-memory state;
        /// Changed is set only when the save succeeds.
        /// </summary>
        private void Save(string select)
        {
            try
            {
                Store.SaveProducts();
                Changed = true;
            }
            catch (Exception e)
            {
                Store.Log(e);
                BigMsg.Error(this, e.Message, e);
            }
            Fill(select);
        }

        /// <summary>Picks another category from a flat list.</summary>
        public static string PickCategory(IWin32Window owner, string title,
            string except, bool allowNew)
        {
            // Kept index-aligned so a picked label maps back to its key.
            List<string> keys = new List<string>();
            List<string> labels = new List<string>();
            foreach (string key in Store.Categories())
                if (key != except)
                {
                    keys.Add(key);
                    labels.Add(L.Cat(key));
                }
            // "General" is always offered unless it is the excluded category, so a target exists
            // even when only one category is left.
            if (!keys.Contains("General") && except != "General")
            {
                keys.Add("General");
                labels.Add(L.Cat("General"));
            }
            string pick = ListPick.Ask(owner, title, labels.ToArray());
            if (pick == null) return null;
            int i = labels.IndexOf(pick); // the built-in name displays translated
            if (i >= 0) return keys[i];
            // A label outside the list counts only as a new name, and only when allowNew is set; a
            // name whose key comes out empty gives null.
            if (!allowNew) return null;
            string key2 = ProductIO.CategoryKey(pick);
            return key2.Length != 0 ? key2 : null; // brand-new category
        }

        private void Rename()
        {
            string key = SelectedKey;
            if (key == null) return;
            string name = TextPrompt.Ask(this,
                L.T("cats_rename_prompt", L.Cat(key)), L.Cat(key));
            if (Fmt.IsBlank(name)) return;
            string key2 = ProductIO.CategoryKey(name);
            // A new name that maps to the same key needs no move.
            if (key2 == key) return;
            // Renaming onto an existing category merges the two, so it asks for confirmation
            // first.
            if (Store.Categories().Contains(key2)
                && !BigMsg.Confirm(this, L.T("cats_exists", L.Cat(key2))))
                return;
            int n = Store.MoveCategory(key, key2);
            Save(key2);
            BigMsg.Info(this, L.T("cats_done", n));
        }

        private void Merge()
        {
            string key = SelectedKey;
            if (key == null) return;
            string into = PickCategory(this,
                L.T("cats_merge_prompt", L.Cat(key)), key, true);
            // Also rejects a typed name that maps back to the same key.
            if (into == null || into == key) return;
            // Counted before the move for the confirmation text; the number MoveCategory returns
            // is what gets reported afterwards.
            int n = Store.CategoryCount(key);
            if (!BigMsg.Confirm(this, L.T("cats_merge_confirm",
                    n, L.Cat(key), L.Cat(into))))
                return;
            int moved = Store.MoveCategory(key, into);
            Save(into);
            BigMsg.Info(this, L.T("cats_done", moved));
        }

        /// <summary>
        /// Works as a merge: the products move to the picked category, so the confirmation reuses
        /// the merge wording.
        /// </summary>
        private void Delete()
        {
            string key = SelectedKey;
            if (key == null) return;
            int n = Store.CategoryCount(key);
            string into = PickCategory(this,
                L.T("cats_delete_prompt", L.Cat(key), n), key, true);
            if (into == null || into == key) return;
            if (!BigMsg.Confirm(this, L.T("cats_merge_confirm",
                    n, L.Cat(key), L.Cat(into))))
                return;
            int moved = Store.MoveCategory(key, into);
            Save(into);
            BigMsg.Info(this, L.T("cats_done", moved));
        }

        private void Move(int delta)
        {
            string key = SelectedKey;
            if (key == null) return;
            List<string> order = Store.Categories();
            // For [A,B,C] with B and delta -1: i=1 and j=0, which gives [B,A,C]. Moving the top
            // item up gives j=-1 and returns.
            int i = order.IndexOf(key), j = i + delta;
            if (i < 0 || j < 0 || j >= order.Count) return;
            order.RemoveAt(i);
            order.Insert(j, key);
            Store.ReorderCategories(order);
            Save(key);
        }
    }
}
