/*
 * Turns a product's modifier text into groups through ModifierRules and shows a modal picker whose
 * chosen option names and summed price delta come back through out parameters. ModifierForm keeps
 * a picked flag per option and, after every toggle, repaints that group's buttons and recomputes
 * the result text, the delta and the summary price. ChoiceForm and TablePickForm are small modal
 * prompts whose button handlers set a private result and close the form. The static helper reads
 * that result after ShowDialog returns, so closing without a choice gives -1 or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Thin wrapper; the logic lives in ModifierRules (testable).</summary>
    public static class Modifiers
    {
        public static List<ModGroup> Parse(string text) { return ModifierRules.Parse(text); }

        public static string Validate(string text) { return ModifierRules.Validate(text); }

        /// <summary>Shows the picker if the product has modifiers. Returns false if the cashier cancels; sets the chosen text and price delta.</summary>
        public static bool Pick(IWin32Window owner, Product p, out string text, out decimal delta)
        {
            // Out parameters must be set before any return, so a product without modifiers is
            // added with empty text and a zero delta.
            text = "";
            delta = 0;
            List<ModGroup> groups = Parse(p.Modifiers);
            // No groups means nothing to ask: the caller proceeds as if the cashier had confirmed,
            // and no form is shown.
            if (groups.Count == 0) return true;
            using (ModifierForm f = new ModifierForm(p, groups))
            {
                // Anything but OK, including Escape through CancelButton, returns false and leaves
                // the text empty and the delta zero.
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                text = f.ResultText;
                delta = f.ResultDelta;
                return true;
            }
        }
    }

    /// <summary>Full-screen picker with big buttons; single-choice groups start with their first option selected. ResultText is the joined choices; ResultDelta is the summed price delta of the chosen options.</summary>
    public class ModifierForm : Form
    {
        readonly List<ModGroup> _groups;
        readonly Dictionary<ModOption, Button> _buttons = new Dictionary<ModOption, Button>();
        /// <summary>
        /// An option missing from this map counts as not picked; only Toggle writes entries.
        /// </summary>
        readonly Dictionary<ModOption, bool> _picked = new Dictionary<ModOption, bool>();
        readonly Label _summary;
        readonly Product _p;
        public string ResultText = "";
        public decimal ResultDelta;

        public ModifierForm(Product p, List<ModGroup> groups)
        {
            _p = p;
            _groups = groups;
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);

            // One row for the title, two per group (caption and button flow), one for the summary
            // and one for the action buttons.
            TableLayoutPanel t = Ui.Table(1, groups.Count * 2 + 3);
            t.Controls.Add(Ui.Lbl(p.Name, 17f, true, ContentAlignment.MiddleCenter), 0, 0);
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            int r = 1;
            foreach (ModGroup g in groups)
            {
                Label gl = Ui.Lbl(g.Name + (g.Multi ? "  (" + L.T("mod_multi") + ")" : ""), 12f, true, ContentAlignment.MiddleLeft);
                gl.ForeColor = Ui.Gray;
                t.Controls.Add(gl, 0, r++);
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                FlowLayoutPanel fl = new FlowLayoutPanel();
                fl.Dock = DockStyle.Fill;
                fl.AutoSize = true;
                fl.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
                foreach (ModOption o in g.Options)
                {
                    // Fresh locals per iteration give each button's handler its own option and
                    // group.
                    ModOption opt = o;
                    ModGroup grp = g;
                    // The chip shows the option name and, when the delta is nonzero, a second line
                    // with the amount; positive amounts get an explicit plus sign.
                    Button b = Ui.Btn(o.Name + (o.Delta != 0 ? "\n" + (o.Delta > 0 ? "+" : "") + Fmt.Money(o.Delta) : ""), 12f, Ui.LightGray, Ui.Text,
                        (s, e) => Toggle(grp, opt));
                    b.Size = new Size(150, 60);
                    fl.Controls.Add(b);
                    _buttons[o] = b;
                }
                t.Controls.Add(fl, 0, r++);
                t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Single-choice groups start with their first option picked. This runs before
                // _summary is assigned, which is why Finish checks it for null.
                if (!g.Multi) Toggle(g, g.Options[0]);
            }
            _summary = Ui.Lbl("", 12f, false, ContentAlignment.MiddleCenter);
            _summary.ForeColor = Ui.Gray;
            t.Controls.Add(_summary, 0, r++);
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

            TableLayoutPanel act = Ui.Table(2, 1);
            Ui.Cols(act, -55f, -45f);
            Button ok = Ui.Btn(L.T("add"), 15f, Ui.Green, Color.White, (s, e) =>
            {
                // Finish runs before the dialog result is set, so the caller reads text and delta
                // matching the buttons as they stand.
                Finish();
                DialogResult = DialogResult.OK;
            });
            ok.Dock = DockStyle.Fill;
            Button cancel = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, Color.White, (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
            });
            cancel.Dock = DockStyle.Fill;
            act.Controls.Add(ok, 0, 0);
            act.Controls.Add(cancel, 1, 0);
            t.Controls.Add(act, 0, r);
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            Controls.Add(t);
            // Each group lays out in fixed-size chips, so its height follows from the option count alone;
            // the window is sized to that and capped to the screen.
            const int chipsPerRow = 3;  // the panel's content width over a chip's width
            const int chipH = 66;       // chip height plus its bottom margin
            int need = 186;             // the fixed rows and the footer
            // Rows per group round up: a group of 5 options needs (5 + 2) / 3 = 2 rows, so it adds
            // 34 + 2 × 66 + 6 = 172, giving 186 + 172 = 358 for one group.
            foreach (ModGroup g in groups) need += 34 + (g.Options.Count + chipsPerRow - 1) / chipsPerRow * chipH + 6;
            // The height is the smaller of that total and the screen's working height minus 40.
            ClientSize = new Size(560, Math.Min(Screen.PrimaryScreen.WorkingArea.Height - 40, need));
            CancelButton = cancel;
            AcceptButton = ok;
            // The summary shows the base price plus the defaults even when every group is
            // multi-choice and no Toggle has run.
            Finish();
        }

        void Toggle(ModGroup g, ModOption o)
        {
            // Multi-choice groups flip the option; an option never touched becomes picked.
            if (g.Multi)
                _picked[o] = !(_picked.ContainsKey(o) && _picked[o]);
            else
                foreach (ModOption x in g.Options) _picked[x] = x == o;
            // Only this group's buttons are repainted, because a toggle changes no other group.
            foreach (ModOption x in g.Options)
            {
                bool on = _picked.ContainsKey(x) && _picked[x];
                _buttons[x].BackColor = on ? Ui.Blue : Ui.LightGray;
                _buttons[x].ForeColor = on ? Color.White : Ui.Text;
            }
            Finish();
        }

        void Finish()
        {
            List<string> parts = new List<string>();
            decimal add = 0;
            foreach (ModGroup g in _groups)
                foreach (ModOption o in g.Options)
                    if (_picked.ContainsKey(o) && _picked[o])
                    {
                        // A name is left out only for a free option that is the sole choice of a
                        // single-choice group; its delta, zero, is still added.
                        if (o.Delta != 0 || g.Multi || g.Options.Count > 1) parts.Add(o.Name); // the group's default free choice is not a modifier
                        add += o.Delta;
                    }
            // The joining separator depends on the current locale.
            ResultText = string.Join(ModifierChoice.SeparatorFor(L.Locale), parts.ToArray());
            ResultDelta = add;
            // The summary is the product's sell price plus the delta, followed by the chosen names
            // after a dash when there are any.
            if (_summary != null) _summary.Text = Fmt.MoneyCur(_p.SellPrice + add) + (ResultText.Length > 0 ? "  —  " + ResultText : "");
        }
    }

    /// <summary>Two-choice prompt with big buttons.</summary>
    public class ChoiceForm : Form
    {
        /// <summary>
        /// Stays -1 when the form closes through the cancel button, Escape or any other way than
        /// the two choice buttons.
        /// </summary>
        int _result = -1;

        /// <summary>Returns 0 or 1 for the chosen side; -1 on cancel.</summary>
        public static int Ask(IWin32Window owner, string title, string a, string b)
        {
            using (ChoiceForm f = new ChoiceForm(title, a, b))
            {
                // The ShowDialog result is ignored; only _result, set by the handlers, tells the
                // choice.
                f.ShowDialog(owner);
                return f._result;
            }
        }

        private ChoiceForm(string title, string a, string b)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(520, 230);
            Padding = new Padding(16);
            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, 50, 70, 56);
            t.Controls.Add(Ui.Lbl(title, 16f, true, ContentAlignment.MiddleCenter), 0, 0);
            TableLayoutPanel row = Ui.Table(2, 1);
            Ui.Cols(row, -50, -50);
            Button b1 = Ui.Btn(a, 13f, Ui.Blue, Color.White, (s, e) => { _result = 0; Close(); });
            b1.Dock = DockStyle.Fill;
            Button b2 = Ui.Btn(b, 13f, Ui.Orange, Color.White, (s, e) => { _result = 1; Close(); });
            b2.Dock = DockStyle.Fill;
            row.Controls.Add(b1, 0, 0);
            row.Controls.Add(b2, 1, 0);
            t.Controls.Add(row, 0, 1);
            Button cnl = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White, (s, e) => Close());
            cnl.Dock = DockStyle.Fill;
            t.Controls.Add(cnl, 0, 2);
            Controls.Add(t);
            CancelButton = cnl;
        }
    }

    /// <summary>Table picker grid (1–60 from settings, tables with a held bill are marked) plus takeaway.</summary>
    public class TablePickForm : Form
    {
        /// <summary>
        /// Null unless a table or takeaway button was pressed.
        /// </summary>
        string _result;
        public static string Pick(IWin32Window owner, string current)
        {
            using (TablePickForm f = new TablePickForm(current))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }

        private TablePickForm(string current)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            Padding = new Padding(16);
            // The configured count is clamped to 1–60, with 12 when the setting is unset.
            int count = Math.Max(1, Math.Min(60, Store.Settings.GetInt("table_count", 12)));
            Dictionary<string, HeldOrder> held = new Dictionary<string, HeldOrder>();
            // Held bills are keyed by TableText.Key, so a later bill on the same key replaces an
            // earlier one here.
            foreach (HeldOrder h in Store.LoadHeld()) held[TableText.Key(h.Table)] = h;
            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, 50, -100, 60);
            t.Controls.Add(Ui.Lbl(L.T("pick_table"), 16f, true, ContentAlignment.MiddleCenter), 0, 0);
            FlowLayoutPanel grid = new FlowLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.AutoScroll = true;
            grid.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            for (int i = 1; i <= count; i++)
            {
                string name = L.T("table_n", i);
                // The generated name goes through the same key function, so it matches held bills
                // however their table text was written.
                string key = TableText.Key(name);
                bool busy = held.ContainsKey(key);
                bool mine = TableText.Same(name, current);
                // A held bill wins over the current table: a busy table shows orange with its
                // total, the current free one blue.
                Button b = Ui.Btn(name + (busy ? "\n" + Fmt.Money(held[key].Total) : ""), 12f,
                    busy ? Ui.Orange : (mine ? Ui.Blue : Ui.LightGray), (busy || mine) ? Color.White : Ui.Text,
                    (s, e) => { _result = name; Close(); });
                b.Size = new Size(110, 66);
                grid.Controls.Add(b);
            }
            // Takeaway returns its localized label, so callers compare against L.T("takeaway").
            Button take = Ui.Btn(L.T("takeaway"), 12f, Ui.Green, Color.White, (s, e) => { _result = L.T("takeaway"); Close(); });
            take.Size = new Size(230, 66);
            grid.Controls.Add(take);
            t.Controls.Add(grid, 0, 1);
            Button cnl = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White, (s, e) => Close());
            cnl.Dock = DockStyle.Fill;
            t.Controls.Add(cnl, 0, 2);
            Controls.Add(t);
            // Size the window to the table count: 4 chips a row plus a row for takeaway, 76 per row,
            // 150 for the caption and footer, capped at 700.
            int per = 4, rows = (count + per - 1) / per + 1;
            ClientSize = new Size(620, Math.Min(700, 150 + rows * 76));
            CancelButton = cnl;
        }
    }
}
