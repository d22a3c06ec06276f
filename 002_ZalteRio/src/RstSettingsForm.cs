/*
 * Builds a modal dialog that edits the replenishment settings: ten text fields, a sell-policy
 * dropdown, three mode checkboxes, a per-supplier grid and a grid of category and item overrides.
 * The constructor reads RstDesk.Settings() once and flattens it with ToMap to fill the controls.
 * Save reads the settings again and rebuilds one flat string map from the controls. It checks
 * every entry with RstSettings.Invalid and calls RstDesk.Save with RstSettings.From only after all
 * entries pass. The first failing entry puts a message in the label under the grids, and the
 * dialog stays open with nothing stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
namespace ZalteRio
{
    /// <summary>The replenishment settings screen.</summary>
    public sealed class RstSettingsForm : Form
    {
        /// <summary>
        /// Each pair is a settings-map key and the key of its label text. Save walks the same
        /// array, so the keys it reads back match the boxes created here. The order sets each
        /// field's cell, three fields per row, so the tenth pair lands alone in row 3, columns 0
        /// and 1.
        /// </summary>
        private static readonly string[][] Fields =
        {
            new[] { "rst_window", "rst_d_f_window" }, new[] { "rst_cover", "rst_d_f_cover" }, new[] { "rst_lead", "rst_d_f_lead" },
            new[] { "rst_cycle", "rst_d_f_cycle" }, new[] { "rst_safety", "rst_d_f_safety" }, new[] { "rst_dead", "rst_d_f_dead" },
            new[] { "rst_budget", "rst_d_f_budget" }, new[] { "rst_xp_watch", "rst_d_f_watch" }, new[] { "rst_xp_md", "rst_d_f_md" },
            new[] { "rst_xp_alert", "rst_d_f_alert" }
        };

        public static void Open(IWin32Window owner)
        {
            // The dialog is shown only when this check returns true, and the using block disposes
            // the form once ShowDialog returns.
            if (!Ui.RequireAdmin(owner)) return;
            using (RstSettingsForm f = new RstSettingsForm()) f.ShowDialog(owner);
        }

        /// <summary>
        /// Keyed by the settings key in Fields[i][0]; filled in the constructor and read back by
        /// Save.
        /// </summary>
        private readonly Dictionary<string, TextBox> _boxes = new Dictionary<string, TextBox>();
        private readonly CheckBox _auto, _left, _tg;
        private readonly ComboBox _sell;
        private readonly DataGridView _sups, _over;
        private readonly Label _err;

        private RstSettingsForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 780);
            Text = L.T("rst_d_settings");
            RstSettings s = RstDesk.Settings();
            // Every Fields key must be present in map, because the loop indexes it directly and a
            // missing key throws KeyNotFoundException.
            Dictionary<string, string> map = s.ToMap();

            TableLayoutPanel root = Ui.Table(1, 6);
            Ui.Cols(root, -100);
            Ui.Rows(root, 150, 40, -55, -45, 30, 52);
            root.Padding = new Padding(12);

            TableLayoutPanel fields = Ui.Table(6, 4);
            Ui.Cols(fields, -22, -11, -22, -11, -23, -11);
            fields.Dock = DockStyle.Fill;
            for (int i = 0; i < Fields.Length; i++)
            {
                // Each field takes a label cell and a box cell. For example, i = 4 gives x = 2 and
                // y = 1, so the label goes in column 2 and the box in column 3 of row 1.
                int x = (i % 3) * 2, y = i / 3;
                fields.Controls.Add(Ui.Lbl(L.T(Fields[i][1]), 10f, false, ContentAlignment.MiddleLeft), x, y);
                string v = map[Fields[i][0]];
                // The budget is shown from its minor-unit value formatted as money. Zero or less
                // shows blank, and Save turns a blank back into "0".
                if (Fields[i][0] == "rst_budget") v = s.Budget > 0 ? Fmt.Money(Money.FromMinor(s.Budget)) : "";
                TextBox box = new TextBox { Text = v, Font = Ui.F(11f, false), Width = 110, RightToLeft = RightToLeft.No };
                _boxes[Fields[i][0]] = box;
                fields.Controls.Add(box, x + 1, y);
            }
            fields.Controls.Add(Ui.Lbl(L.T("rst_d_sell"), 10f, false, ContentAlignment.MiddleLeft), 2, 3);
            _sell = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _sell.Items.AddRange(new object[] { L.T("rst_d_sell_block"), L.T("rst_d_sell_approve"), L.T("rst_d_sell_warn") });
            // Maps the stored word to a list index: "approve" is 1, "warn" is 2, and any other
            // value, including an unknown one, is 0. Save reverses this mapping.
            _sell.SelectedIndex = s.Sell == "approve" ? 1 : s.Sell == "warn" ? 2 : 0;
            fields.Controls.Add(_sell, 3, 3);
            root.Controls.Add(fields, 0, 0);

            FlowLayoutPanel modes = new FlowLayoutPanel { Dock = DockStyle.Fill };
            _auto = new CheckBox { Text = L.T("rst_d_auto"), Checked = s.Auto, AutoSize = true };
            _left = new CheckBox { Text = L.T("rst_d_left"), Checked = s.LeftOnly, AutoSize = true };
            _tg = new CheckBox { Text = L.T("rst_d_tg"), Checked = s.Telegram, AutoSize = true };
            modes.Controls.Add(_auto);
            modes.Controls.Add(_left);
            modes.Controls.Add(_tg);
            root.Controls.Add(modes, 0, 1);

            _sups = Grid(L.T("rst_col_supplier"), L.T("rst_d_f_lead"), L.T("rst_d_f_cycle"), L.T("rst_d_f_cover"),
                L.T("rst_d_f_minorder"), L.T("rst_d_f_lang"), L.T("rst_d_f_email"), L.T("rst_d_f_wa"), L.T("xp_f_retention"), L.T("rst_d_f_rmode"));
            // Supplier rows are matched by the id in Tag, not by name, so the name column cannot
            // be edited.
            _sups.Columns[0].ReadOnly = true;
            foreach (Supplier sp in Store.Suppliers)
            {
                RstSupplier v = s.Supplier(sp.Id);
                // Negative lead and retention values, and cycle or cover values below 1, display
                // as blank. Save reads a blank or unparsable cell as -1.
                int r = _sups.Rows.Add(sp.Name, N(v.Lead), v.Cycle >= 1 ? v.Cycle.ToString(CultureInfo.InvariantCulture) : "",
                    v.Cover >= 1 ? v.Cover.ToString(CultureInfo.InvariantCulture) : "",
                    v.MinOrder > 0 ? Fmt.Money(Money.FromMinor(v.MinOrder)) : "", v.Lang, v.Email, v.Wa,
                    N(v.Ret), v.RMode);
                // Save skips rows without a Tag and builds the "rst_s:" key from this id.
                _sups.Rows[r].Tag = sp.Id;
            }
            root.Controls.Add(_sups, 0, 2);

            _over = Grid(L.T("rst_d_over_kind"), L.T("rst_d_over_key"), L.T("rst_d_over_value"));
            // Only the overrides grid lets the user append rows, typing a kind, a key and a value.
            _over.AllowUserToAddRows = true;
            // Keys with the "rst_c:" prefix become "cat" rows and keys with "rst_p:" become "item"
            // rows. Every other key in the map is left out of this grid.
            foreach (KeyValuePair<string, string> kv in map)
            {
                if (kv.Key.StartsWith("rst_c:", StringComparison.Ordinal))
                    _over.Rows.Add("cat", kv.Key.Substring("rst_c:".Length), kv.Value);
                else if (kv.Key.StartsWith("rst_p:", StringComparison.Ordinal))
                {
                    string id = kv.Key.Substring("rst_p:".Length);
                    Product pr = Store.FindById(id);
                    // Shows the product name when the id still resolves, otherwise the raw id.
                    int r = _over.Rows.Add("item", pr != null ? pr.Name : id, kv.Value);
                    // Keeping the product in Tag lets Save keep this exact id when several
                    // products share the same name.
                    _over.Rows[r].Tag = pr;
                }
            }
            root.Controls.Add(_over, 0, 3);
            // Starts as help text, and Save overwrites it with the first validation error.
            _err = Ui.Lbl(L.T("rst_d_over_help"), 9f, false, ContentAlignment.MiddleLeft);
            _err.Dock = DockStyle.Fill;
            root.Controls.Add(_err, 0, 4);
            Button save = Ui.Btn(L.T("rst_d_save"), 11f, Ui.Green, Color.White, delegate { Save(); });
            save.Size = new Size(160, 44);
            root.Controls.Add(save, 0, 5);
            Controls.Add(root);
        }

        /// <summary>
        /// Negative numbers mean "not set" and display as blank: -1 gives "" and 7 gives "7".
        /// </summary>
        private static string N(int v) { return v < 0 ? "" : v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Column names are the header texts with spaces removed. Rows can be deleted, but adding
        /// rows is off unless the caller enables it.
        /// </summary>
        private static DataGridView Grid(params string[] cols)
        {
            DataGridView g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = true,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = Ui.F(10f, false)
            };
            for (int i = 0; i < cols.Length; i++) g.Columns.Add(cols[i].Replace(" ", ""), cols[i]);
            return g;
        }

        private static string Cell(DataGridViewRow r, int i)
        {
            object v = r.Cells[i].Value;
            // An empty cell gives "", and any other value is converted with the invariant culture
            // and trimmed.
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        private void Save()
        {
            RstSettings s = RstDesk.Settings();
            // The rebuilt map copies the reorder and expiry flags from the current settings,
            // because this dialog has no controls for them and they would otherwise be lost when
            // the map is rebuilt.
            Dictionary<string, string> o = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "rst_reorder", s.Reorder ? "1" : "0" }, { "rst_expiry", s.Expiry ? "1" : "0" }
            };
            foreach (string[] f in Fields)
            {
                string v = _boxes[f[0]].Text.Trim();
                // A blank budget saves as "0". Any other text is parsed as money and stored as a
                // minor-unit integer string.
                if (f[0] == "rst_budget") v = v.Length == 0 ? "0" : Money.ToMinor(Fmt.ParseMoney(v, -1)).ToString(CultureInfo.InvariantCulture);
                // A leading minus rejects the field, as does any non-null message from Invalid.
                // The first bad field stops the save and names that field's label.
                if (v.StartsWith("-", StringComparison.Ordinal) || RstSettings.Invalid(f[0], v) != null)
                { _err.Text = L.T("rst_d_invalid") + " " + L.T(f[1]); return; }
                o[f[0]] = v;
            }
            // The expiry windows are written back unchanged as a comma-joined list, for example
            // [7, 14, 30] becomes "7,14,30".
            o["rst_xp_windows"] = string.Join(",", s.Windows.ConvertAll(delegate(int x) { return x.ToString(CultureInfo.InvariantCulture); }).ToArray());
            // An unchecked box stores "approve", not an empty value.
            o["rst_xp_mode"] = _auto.Checked ? "auto" : "approve";
            o["rst_xp_left"] = _left.Checked ? "1" : "0";
            o["rst_tg"] = _tg.Checked ? "1" : "0";
            o["rst_xp_sell"] = _sell.SelectedIndex == 1 ? "approve" : _sell.SelectedIndex == 2 ? "warn" : "block";
            foreach (DataGridViewRow r in _sups.Rows)
            {
                // Skips rows that have no supplier id in Tag.
                if (r.Tag == null) continue;
                int n;
                // Blank or unparsable whole numbers become -1, the same "not set" marker that N
                // shows as blank, and a blank minimum order becomes 0.
                RstSupplier v = new RstSupplier
                {
                    Lead = int.TryParse(Cell(r, 1), out n) ? n : -1,
                    Cycle = int.TryParse(Cell(r, 2), out n) ? n : -1,
                    Cover = int.TryParse(Cell(r, 3), out n) ? n : -1,
                    MinOrder = Cell(r, 4).Length > 0 ? Money.ToMinor(Fmt.ParseMoney(Cell(r, 4), 0)) : 0,
                    Lang = Cell(r, 5), Email = Cell(r, 6), Wa = Cell(r, 7), Ret = int.TryParse(Cell(r, 8), out n) ? n : -1,
                    RMode = Cell(r, 9)
                };
                string text = RstSettings.SupplierText(v), k = "rst_s:" + r.Tag;
                if (RstSettings.Invalid(k, text) != null) { _err.Text = L.T("rst_d_invalid") + " " + Cell(r, 0) + ": " + RstSettings.Invalid(k, text); return; }
                // Empty supplier text means nothing is set, so the key is left out and no supplier
                // entry is stored.
                if (text.Length > 0) o[k] = text;
            }
            foreach (DataGridViewRow r in _over.Rows)
            {
                if (r.IsNewRow) continue;
                string kind = Cell(r, 0), key = Cell(r, 1), value = Cell(r, 2);
                // Rows without a key or a value are dropped without a message.
                if (key.Length == 0 || value.Length == 0) continue;
                string k;
                // Any kind other than "item", including a blank kind, is stored as a category
                // override.
                if (kind == "item")
                {
                    // The row's own product while it still shows that product's name; two may share a name.
                    Product pr = r.Tag is Product own && own.Name.Trim() == key ? own : Store.FindById(key);
                    // After the tagged product and the id lookup, the first product whose
                    // normalised name equals the typed key is used.
                    if (pr == null) foreach (Product p in Store.Products)
                            if (ProductRules.NormName(p.Name) == ProductRules.NormName(key)) { pr = p; break; }
                    // A name that matches no product aborts the whole save.
                    if (pr == null) { _err.Text = L.T("rst_d_unknown", key); return; }
                    k = "rst_p:" + pr.Id;
                }
                else k = "rst_c:" + key;
                if (RstSettings.Invalid(k, value) != null) { _err.Text = L.T("rst_d_invalid") + " " + key + ": " + RstSettings.Invalid(k, value); return; }
                // Two rows that resolve to the same key leave only the later value.
                o[k] = value;
            }
            // This is reached only after every field, supplier and override has passed, and the
            // form closes after saving.
            RstDesk.Save(RstSettings.From(o));
            Close();
        }
    }
}
