/*
 * Dialog that turns a product's modifier text into a grid of option rows and back again. The
 * constructor spreads ModifierRules.Parse output into one row per option. Save reads the rows into
 * string arrays, Compose rebuilds the text, and ModifierRules.Validate must accept it before the
 * dialog closes with OK. Ask opens the dialog and returns the saved text. Summary is a separate
 * read-only rendering of the same text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The product's modifiers edited as a table: one line per option, with its group, whether
    /// the group takes several choices, the option's name and its price change. Lines with the
    /// same group name make one group, in the order they first appear. The answer is the text
    /// ModifierRules reads ("Size:Small|Large=+10;Extras*:Cheese=+7"), checked by it first.
    /// </summary>
    public class ModifierEditorForm : Form
    {
        readonly DataGridView _grid;
        readonly Label _error;
        /// <summary>
        /// Set only by a Save that passes validation; Ask reads it only after OK.
        /// </summary>
        string _result;

        /// <summary>The edited modifiers text, or null when the owner cancelled.</summary>
        public static string Ask(IWin32Window owner, string text)
        {
            using (ModifierEditorForm f = new ModifierEditorForm(text))
                return f.ShowDialog(owner) == DialogResult.OK ? f._result : null;
        }

        /// <summary>The modifiers as words, one group a line: "Size: Small, Large (+10.00)".</summary>
        public static string Summary(string text)
        {
            List<ModGroup> groups = ModifierRules.Parse(text);
            if (groups.Count == 0) return L.T("mod_sum_none");
            StringBuilder sb = new StringBuilder();
            foreach (ModGroup g in groups)
            {
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append(g.Name).Append(": ");
                for (int i = 0; i < g.Options.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    ModOption o = g.Options[i];
                    sb.Append(o.Name);
                    // A zero price change is left out. Only positive values get an added "+".
                    if (o.Delta != 0m) sb.Append(" (").Append(o.Delta > 0m ? "+" : "").Append(Fmt.Money(o.Delta)).Append(')');
                }
                if (g.Multi) sb.Append("  · ").Append(L.T("mod_multi"));
            }
            return sb.ToString();
        }

        ModifierEditorForm(string text)
        {
            Ui.Setup(this, false);
            Text = L.T("modifiers");
            ClientSize = new Size(760, 520);
            Padding = new Padding(12);

            TableLayoutPanel root = Ui.Table(1, 4);
            Ui.Rows(root, 40, -100, 34, 60);
            root.Controls.Add(Ui.WrapLbl(L.T("mod_ed_intro"), 11f), 0, 0);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, RowHeadersWidth = 28,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, Font = Ui.F(11.5f), BackgroundColor = Color.White,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "group", HeaderText = L.T("mod_ed_group"), FillWeight = 30 });
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "multi", HeaderText = L.T("mod_multi"), FillWeight = 14 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "option", HeaderText = L.T("mod_ed_option"), FillWeight = 36 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "price", HeaderText = L.T("mod_ed_price"), FillWeight = 20 });
            foreach (ModGroup g in ModifierRules.Parse(text))
                foreach (ModOption o in g.Options)
                    _grid.Rows.Add(g.Name, g.Multi, o.Name, o.Delta == 0m ? "" : o.Delta.ToString("0.##", CultureInfo.InvariantCulture));
            root.Controls.Add(_grid, 0, 1);

            _error = Ui.Lbl("", 11f, true);
            _error.ForeColor = Ui.Red;
            root.Controls.Add(_error, 0, 2);

            TableLayoutPanel bar = Ui.Table(4, 1);
            Ui.Cols(bar, 160, -100, 160, 140);
            Button del = Ui.Btn(L.T("delete"), 12f, Ui.Gray, Color.White, delegate { DeleteRows(); });
            del.Dock = DockStyle.Fill; del.Margin = new Padding(4, 8, 4, 4);
            Button ok = Ui.Btn(L.T("ok"), 13f, Ui.Green, Color.White, delegate { Save(); });
            ok.Dock = DockStyle.Fill; ok.Margin = new Padding(4, 8, 4, 4);
            Button cancel = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; Close(); });
            cancel.Dock = DockStyle.Fill; cancel.Margin = new Padding(4, 8, 4, 4);
            bar.Controls.Add(del, 0, 0);
            bar.Controls.Add(ok, 2, 0);
            bar.Controls.Add(cancel, 3, 0);
            root.Controls.Add(bar, 0, 3);
            Controls.Add(root);
            // This lets Esc cancel the dialog.
            CancelButton = cancel;
        }

        void DeleteRows()
        {
            List<int> rows = new List<int>();
            foreach (DataGridViewCell c in _grid.SelectedCells)
                if (!rows.Contains(c.RowIndex) && !_grid.Rows[c.RowIndex].IsNewRow) rows.Add(c.RowIndex);
            rows.Sort();
            // Rows are removed from the highest index down, so each removal leaves the remaining
            // indexes valid.
            for (int i = rows.Count - 1; i >= 0; i--) _grid.Rows.RemoveAt(rows[i]);
        }

        static string Cell(DataGridViewRow r, string col)
        {
            object v = r.Cells[col].Value;
            // An empty cell reads as "".
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>The lines as ModifierRules' text, groups in the order they first appear.</summary>
        internal static string Compose(List<string[]> lines)
        {
            List<string> order = new List<string>();
            // Group names match without regard to case, so "Size" and "size" merge under the
            // spelling seen first.
            Dictionary<string, List<string>> options = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, bool> multi = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] l in lines)
            {
                string g = Clean(l[0]), o = Clean(l[2]), price = (l[3] ?? "").Trim();
                // Rows with neither a group nor an option are skipped. A row with an option but no
                // group still forms a group with an empty name.
                if (g.Length == 0 && o.Length == 0) continue;
                if (!options.ContainsKey(g)) { order.Add(g); options[g] = new List<string>(); multi[g] = false; }
                // A tick on any row of a group makes the whole group multi-choice.
                if (l[1] == "1") multi[g] = true;
                decimal d;
                string part = o;
                if (price.Length > 0)
                {
                    // When ImpText.Number reads the price, it is written signed; for example,
                    // option Large with price 10 becomes "Large=+10", and a zero price adds
                    // nothing. Text it cannot read is kept with separators stripped, so Validate
                    // sees it.
                    if (ImpText.Number(price, out d)) { if (d != 0m) part += "=" + (d > 0m ? "+" : "") + d.ToString("0.##", CultureInfo.InvariantCulture); }
                    else part += "=" + price.Replace(";", "").Replace("|", "");
                }
                options[g].Add(part);
            }
            StringBuilder sb = new StringBuilder();
            foreach (string g in order)
            {
                if (sb.Length > 0) sb.Append(';');
                // For example, rows (Size, Small) and (Size, Large, 10) give
                // "Size:Small|Large=+10"; a multi-choice group gets "*" after its name.
                sb.Append(g).Append(multi[g] ? "*" : "").Append(':').Append(string.Join("|", options[g].ToArray()));
            }
            return sb.ToString();
        }

        /// <summary>A name as the text can carry it: none of ; : | = * in it.</summary>
        static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            // These characters are the text's own separators, so they are dropped; ImpText.Tidy
            // then finishes the result.
            foreach (char c in s ?? "") if (c != ';' && c != ':' && c != '|' && c != '=' && c != '*') sb.Append(c);
            return ImpText.Tidy(sb.ToString());
        }

        void Save()
        {
            // This commits the cell being edited, so its value is read below.
            _grid.EndEdit();
            List<string[]> lines = new List<string[]>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.IsNewRow) continue;
                object m = r.Cells["multi"].Value;
                // The multi tick is carried as "1" or "0", the form Compose checks.
                lines.Add(new[] { Cell(r, "group"), m is bool && (bool)m ? "1" : "0", Cell(r, "option"), Cell(r, "price") });
            }
            string text = Compose(lines);
            string why = ModifierRules.Validate(text);
            // On a validation error the message is shown and the dialog stays open for correction.
            if (why != null) { _error.Text = why; return; }
            _result = text;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
