/*
 * Small helpers for the instalment screens: a two-button cash or card picker, amount entry through
 * NumPad returned in minor units, and a list view whose columns share its width equally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    internal static class InsUi
    {
        /// <summary>
        /// Returns "CASH" or "CARD", or null when the window is closed without a pick.
        /// </summary>
        public static string AskTender(IWin32Window owner, string title)
        {
            string pick = null;
            using (Form f = new Form())
            {
                Ui.Setup(f); f.FormBorderStyle = FormBorderStyle.FixedDialog; f.ClientSize = new Size(420, 170); f.Text = title; f.StartPosition = FormStartPosition.CenterParent;
                TableLayoutPanel t = Ui.Table(2, 2);
                Ui.Rows(t, 50, -100);
                Ui.Cols(t, -50, -50);
                t.Padding = new Padding(10);
                Label l = Ui.Lbl(title, 13, true, ContentAlignment.MiddleCenter);
                t.Controls.Add(l, 0, 0); t.SetColumnSpan(l, 2);
                Button c = Ui.Btn(L.T("ins_tender_cash"), 15, Ui.Green, Color.White, delegate { pick = "CASH"; f.DialogResult = DialogResult.OK; }); c.Dock = DockStyle.Fill;
                Button b = Ui.Btn(L.T("ins_tender_card"), 15, Ui.Blue, Color.White, delegate { pick = "CARD"; f.DialogResult = DialogResult.OK; }); b.Dock = DockStyle.Fill;
                t.Controls.Add(c, 0, 1); t.Controls.Add(b, 1, 1);
                f.Controls.Add(t);
                return f.ShowDialog(owner) == DialogResult.OK ? pick : null;
            }
        }

        public static long? AskAmount(IWin32Window owner, string title, string sub, long suggested)
        {
            // A suggestion of zero or less shows 0; a cancel or any amount of zero or less returns
            // null.
            decimal? v = NumPad.Ask(owner, title, sub, true, new decimal[] { 50, 100, 200, 500 }, suggested > 0 ? Money.FromMinor(suggested) : 0);
            if (!v.HasValue || v.Value <= 0) return null;
            return Money.ToMinor(v.Value);
        }

        public static ListView List(params string[] cols)
        {
            ListView lv = Ui.BigList(12, 30);
            foreach (string c in cols) lv.Columns.Add(c, 140);
            lv.Dock = DockStyle.Fill;
            // On resize every column gets an equal share: a client width of 424 with 3 columns
            // gives (424-4)/3 = 140 each. Widths never go below 100, and Max(1, …) keeps a list
            // with no columns from dividing by zero.
            lv.Resize += delegate { int w = Math.Max(100, (lv.ClientSize.Width - 4) / Math.Max(1, lv.Columns.Count)); foreach (ColumnHeader h in lv.Columns) h.Width = w; };
            return lv;
        }
    }
}
