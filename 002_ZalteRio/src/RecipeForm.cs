/*
 * Three modal Windows Forms dialogs edit one product's recipe. RecipeForm parses the product's
 * Recipe and RecipeMods strings into two lists, shows them in two grids, and rebuilds both grids
 * and the cost figures through Fill after every change. RecipeLineForm and RecipeDeltaForm are
 * opened only through their static Ask methods, which return a new line or exception, or null.
 * RecipeForm copies that result into its own list entries and refills. The product itself is
 * untouched until Save formats both lists back to strings, validates them, assigns them, refreshes
 * costs, persists and notifies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // One finished good's formula editor: what one recipe unit of it consumes, and the
    // options that change it.
    public class RecipeForm : Form
    {
        /// <summary>
        /// The product being edited. Only Save writes to it; Draft works on a copy so previews
        /// never change it.
        /// </summary>
        private readonly Product _p;
        /// <summary>
        /// Parsed once in the constructor. The same objects become the grid rows' Tag values, so
        /// edits through a selected row change these entries in place.
        /// </summary>
        private readonly List<RecipeLine> _lines;
        private readonly List<RecipeDelta> _deltas;
        /// <summary>
        /// Filled by Recipes.Parse through ref, then kept at least 0.001 by the yield box handler.
        /// Fill divides every line's cost by it.
        /// </summary>
        private decimal _yield;
        private readonly ListView _lv;            // the formula ingredients
        private readonly ListView _lvMods;        // the option exceptions
        private readonly TextBox _yieldBox;
        private readonly Label _cost;

        public RecipeForm(Product p)
        {
            _p = p;
            // This must run before the yield box text is set, because that text is formatted from
            // the _yield value Parse writes here.
            _lines = Recipes.Parse(p.Recipe, ref _yield);
            _deltas = Recipes.ParseMods(p.RecipeMods);

            Ui.Setup(this);
            Text = L.T("recipe");
            BackColor = Ui.Panel;
            ClientSize = new Size(980, 640);
            Padding = new Padding(16);

            var table = Ui.Table(1, 5);
            Ui.Rows(table, 44F, -60F, 52F, -40F, 60F);

            table.Controls.Add(Ui.Lbl(L.T("recipe_form_title", p.Name), 16F, true, ContentAlignment.MiddleCenter), 0, 0);

            // The formula (ingredients) and the yield beside its add / edit / remove column.
            var body = Ui.Table(2, 1);
            Ui.Cols(body, -100F, 220F);
            _lv = Ui.BigList(13F, 38);
            _lv.Columns.Add(L.T("recipe_ingredient"), 300);
            _lv.Columns.Add(L.T("recipe_qty"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("recipe_unit"), 100, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("cost"), 120, HorizontalAlignment.Center);
            // Double-clicking a row does the same as the Edit button.
            _lv.DoubleClick += (a, b) => EditLine();
            body.Controls.Add(_lv, 0, 0);
            var side = Ui.Table(1, 4);
            Ui.Rows(side, 62F, 62F, 62F, -100F);
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(Side(L.T("recipe_add"), Ui.Green, (a, b) => AddLine()), 0, 0);
            side.Controls.Add(Side(L.T("edit"), Ui.Blue, (a, b) => EditLine()), 0, 1);
            side.Controls.Add(Side(L.T("remove"), Ui.Red, (a, b) => RemoveLine()), 0, 2);
            body.Controls.Add(side, 1, 0);
            table.Controls.Add(body, 0, 1);

            // Yield, and what one recipe unit then costs.
            var foot = Ui.Table(4, 1);
            Ui.Cols(foot, 220F, 110F, -100F, 320F);
            foot.Controls.Add(Ui.Lbl(L.T("recipe_yield"), 12F, false, ContentAlignment.MiddleLeft), 0, 0);
            _yieldBox = new TextBox();
            _yieldBox.Font = Ui.F(14F);
            _yieldBox.Dock = DockStyle.Fill;
            _yieldBox.RightToLeft = RightToLeft.No;
            // The text is set before the TextChanged handler is attached. Otherwise Fill would run
            // now, while _lvMods and _cost are still null, and dereference them.
            _yieldBox.Text = Fmt.Qty(_yield);
            // Whatever ParseQty returns is raised to at least 0.001, so typing 0 or a negative
            // number gives a yield of 0.001 instead of a zero divisor in Fill. Every keystroke
            // refills both grids.
            _yieldBox.TextChanged += (a, b) => { _yield = Math.Max(0.001m, Fmt.ParseQty(_yieldBox.Text, 1m)); Fill(-1); };
            foot.Controls.Add(_yieldBox, 1, 0);
            foot.Controls.Add(Ui.Lbl(L.T("recipe_yield_units"), 12F, false, ContentAlignment.MiddleLeft), 2, 0);
            _cost = Ui.Lbl("", 13F, true, ContentAlignment.MiddleRight);
            _cost.ForeColor = Ui.GreenText;
            foot.Controls.Add(_cost, 3, 0);
            table.Controls.Add(foot, 0, 2);

            // The exceptions: ice none -> pineapple +2 oz, dried pineapple ×3, and so on.
            var modBody = Ui.Table(2, 1);
            Ui.Cols(modBody, -100F, 220F);
            _lvMods = Ui.BigList(12F, 34);
            _lvMods.Columns.Add(L.T("recipe_mod_option"), 200);
            _lvMods.Columns.Add(L.T("recipe_ingredient"), 260);
            _lvMods.Columns.Add(L.T("recipe_mod_value"), 180, HorizontalAlignment.Center);
            _lvMods.DoubleClick += (a, b) => EditDelta();
            modBody.Controls.Add(_lvMods, 0, 0);
            var modSide = Ui.Table(1, 4);
            Ui.Rows(modSide, 52F, 56F, 56F, -100F);
            modSide.Margin = new Padding(8, 0, 0, 0);
            var modLbl = Ui.Lbl(L.T("recipe_mods_title"), 11F, true, ContentAlignment.MiddleLeft);
            modLbl.ForeColor = Ui.Gray;
            modSide.Controls.Add(modLbl, 0, 0);
            modSide.Controls.Add(Side(L.T("add"), Ui.Green, (a, b) => AddDelta()), 0, 1);
            modSide.Controls.Add(Side(L.T("remove"), Ui.Red, (a, b) => RemoveDelta()), 0, 2);
            modBody.Controls.Add(modSide, 1, 0);
            table.Controls.Add(modBody, 0, 3);

            var bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Fill;
            bar.FlowDirection = FlowDirection.RightToLeft;
            bar.Padding = new Padding(0, 8, 0, 0);
            var save = Ui.Btn(L.T("save"), 13F, Ui.Green, Color.White, (a, b) => Save());
            save.Size = new Size(200, 48);
            var cancel = Ui.Btn(L.T("cancel"), 13F, Ui.Gray, Color.White, (a, b) => Close());
            cancel.Size = new Size(160, 48);
            bar.Controls.Add(save);
            bar.Controls.Add(cancel);
            // Escape closes the form through Cancel without touching the product.
            CancelButton = cancel;
            table.Controls.Add(bar, 0, 4);

            Controls.Add(table);
            // The first fill can only run here, once every grid and label it writes to exists.
            Fill(-1);
        }

        /// <summary>
        /// A side-column button that stretches to fill its table cell.
        /// </summary>
        private static Button Side(string text, Color c, EventHandler click)
        {
            var b = Ui.Btn(text, 12F, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Looks the id up among all store products; the result can be null, and every caller
        /// handles that.
        /// </summary>
        private static Product Find(string id)
        {
            return ProductRules.FindById(Store.Products, id);
        }

        // What a line is called in the grid: its product, or the wildcard that means every line.
        private static string NameOf(string id)
        {
            // The wildcard "*" gets its own caption. An id with no matching product shows the raw
            // id, so lines whose stock is gone stay visible.
            if (id == "*") return L.T("recipe_mod_all");
            Product p = Find(id);
            return p == null ? id : p.Name;
        }

        // The formula and its exceptions, plus what one recipe unit costs.
        //
        // `select` highlights one row after a change.
        private void Fill(int select)
        {
            // Both grids are cleared and rebuilt from _lines and _deltas; a select of -1 selects
            // nothing. The draft is built once, before the loops, for the total at the end.
            _lv.BeginUpdate();
            _lv.Items.Clear();

            Product draft = Draft();

            foreach (var l in _lines)
            {
                Product p = Find(l.ProductId);
                var it = new ListViewItem(NameOf(l.ProductId));
                it.SubItems.Add(Fmt.Qty(l.Qty));
                // A blank line unit means the stock's own unit, so the stock's unit is shown in
                // its place.
                it.SubItems.Add(RecipeUnits.Label(Fmt.IsBlank(l.Unit) ? (p != null ? p.Unit : "") : l.Unit));
                decimal inBase = l.Qty;
                // Converts the line quantity into the stock's base unit so it can be multiplied by
                // a per-base-unit cost. This is skipped when the product is missing.
                if (p != null) RecipeUnits.Convert(l.Qty, l.Unit, p.Unit, p.UnitsPerPack, out inBase);

                // The grid shows what this line costs per recipe unit, through this stock.
                it.SubItems.Add(p == null ? "?"
                    : Fmt.Money(inBase * (Recipes.HasRecipe(p) ? Recipes.CostOf(Store.Products, p) : p.Cost) / _yield));
                // A missing ingredient shows "?" as its cost and is painted red.
                if (p == null) it.ForeColor = Ui.Red;
                // The row carries the list entry itself, which EditLine and RemoveLine read back.
                it.Tag = l;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            // The index is range-checked, so -1 or a stale index selects nothing.
            if (select >= 0 && select < _lv.Items.Count) _lv.Items[select].Selected = true;

            _lvMods.BeginUpdate();
            _lvMods.Items.Clear();
            foreach (var d in _deltas)
            {
                var it = new ListViewItem(d.Option);
                it.SubItems.Add(NameOf(d.ProductId));

                // ×1.25 for the grams, +2 OZ for the rest: one box, the unit beside what it
                // applies to, like everywhere else.
                it.SubItems.Add(d.Multiply ? "× " + Fmt.Qty(d.Value)
                    : (d.Value > 0 ? "+ " : "− ") + Fmt.Qty(Math.Abs(d.Value)) + (Fmt.IsBlank(d.Unit) ? "" : " " + d.Unit));
                // As with the formula grid, the row keeps the list entry, for EditDelta and
                // RemoveDelta.
                it.Tag = d;
                _lvMods.Items.Add(it);
            }
            _lvMods.EndUpdate();

            // The whole formula, shared with the sell price's cost.
            _cost.Text = _lines.Count == 0 ? ""
                : L.T("recipe_total_cost", Fmt.Money(Recipes.CostOf(Store.Products, draft)));
        }

        // What is being edited, with the screen's current numbers: cost reads from it.
        private Product Draft()
        {
            // Works on a copy, so Fill can cost unsaved edits without changing the stored product.
            Product d = CloudMap.CopyProduct(_p);
            // These strings come from the same Format calls Save uses, so the preview cost uses
            // the same text that would be stored.
            d.Recipe = Recipes.Format(_lines, _yield);
            d.RecipeMods = Recipes.FormatMods(_deltas);
            return d;
        }

        // What a recipe may be drawn from: every product except this one.
        private List<Product> Candidates()
        {
            // The product's own id is excluded, so a recipe cannot list itself directly.
            return Recipes.Candidates(Store.Products, _p.Id);
        }

        // ----- ingredients ------------------------------------------------

        // The formula: what one unit of the finished product took, how many ounces of vodka and
        // lime juice one tequila slammer took.
        private void AddLine()
        {
            // Ask returns null on cancel, when nothing is picked, or when the quantity is not
            // positive; all three leave the list as it was.
            RecipeLine l = RecipeLineForm.Ask(this, null, Candidates());
            if (l == null) return;

            // The same ingredient twice makes one line, not two.
            foreach (RecipeLine have in _lines)
                if (have.ProductId == l.ProductId)
                {
                    have.Qty = l.Qty;
                    have.Unit = l.Unit;
                    Fill(_lines.IndexOf(have));
                    return;
                }
            _lines.Add(l);
            Fill(_lines.Count - 1);
        }

        private void EditLine()
        {
            if (_lv.SelectedItems.Count == 0) return;
            // The selected row's Tag is the list entry, so the fields below change _lines
            // directly.
            var cur = (RecipeLine)_lv.SelectedItems[0].Tag;
            RecipeLine l = RecipeLineForm.Ask(this, cur, Candidates());
            if (l == null) return;
            // Only the fields are copied over; the entry keeps its place in _lines, so IndexOf
            // finds it for reselection.
            cur.ProductId = l.ProductId;
            cur.Qty = l.Qty;
            cur.Unit = l.Unit;
            Fill(_lines.IndexOf(cur));
        }

        // Removing an ingredient removes its exceptions too.
        private void RemoveLine()
        {
            if (_lv.SelectedItems.Count == 0) return;
            var cur = (RecipeLine)_lv.SelectedItems[0].Tag;
            // Exceptions are matched by product id. Wildcard "*" exceptions stay, since they name
            // no single line.
            _lines.Remove(cur);
            _deltas.RemoveAll(d => d.ProductId == cur.ProductId);
            Fill(-1);
        }

        // ----- exceptions -------------------------------------------------

        // An exception names an option and the ingredient it changes, so both must exist first.
        private void AddDelta()
        {
            // With no lines there is nothing for an exception to target, so the user is sent back
            // to adding an ingredient.
            if (_lines.Count == 0)
            {
                BigMsg.Info(this, L.T("recipe_add"));
                return;
            }
            var names = new List<string>();
            // Option names are gathered from every modifier group of the product as last saved. A
            // name used in two groups appears twice.
            foreach (var g in ModifierRules.Parse(_p.Modifiers))
                foreach (var o in g.Options) names.Add(o.Name);
            // With no modifier options there is nothing to key an exception on, so a cue is shown
            // instead of the dialog.
            if (names.Count == 0)
            {
                BigMsg.Info(this, L.T("modifiers_cue"));
                return;
            }
            // _lines is passed in its current order. The dialog maps its ingredient index back to
            // this list, with index 0 kept for the wildcard.
            RecipeDelta d = RecipeDeltaForm.Ask(this, null, names, _lines);
            if (d != null)
            {
                // A new exception is appended. Duplicates for the same option and ingredient are
                // not merged here.
                _deltas.Add(d);
                Fill(-1);
            }
        }

        private void EditDelta()
        {
            if (_lvMods.SelectedItems.Count == 0) return;
            // As with lines, the row's Tag is the list entry, and the dialog's answer is copied
            // into it field by field.
            var cur = (RecipeDelta)_lvMods.SelectedItems[0].Tag;
            var names = new List<string>();
            foreach (var g in ModifierRules.Parse(_p.Modifiers))
                foreach (var o in g.Options) names.Add(o.Name);
            RecipeDelta d = RecipeDeltaForm.Ask(this, cur, names, _lines);
            if (d == null) return;
            cur.Option = d.Option;
            cur.ProductId = d.ProductId;
            cur.Multiply = d.Multiply;
            cur.Value = d.Value;
            cur.Unit = d.Unit;
            Fill(-1);
        }

        private void RemoveDelta()
        {
            if (_lvMods.SelectedItems.Count == 0) return;
            // Removes by reference the exact entry shown in the selected row.
            _deltas.Remove((RecipeDelta)_lvMods.SelectedItems[0].Tag);
            Fill(-1);
        }

        // Validate, then persist, and refresh the costs that walk the recipes.
        private void Save()
        {
            // The lists are formatted into the same strings that will be stored, and validation
            // runs on those strings.
            string recipe = Recipes.Format(_lines, _yield);
            string mods = Recipes.FormatMods(_deltas);
            // The recipe is checked first. The exceptions are checked only if it passed, so at
            // most one message is shown.
            string error = Recipes.Validate(recipe, Store.Products, _p.Id)
                ?? Recipes.ValidateMods(mods, recipe, _p.Modifiers, Store.Products);
            if (error != null)
            {
                BigMsg.Info(this, error);
                return;
            }

            // The product is changed only after both checks pass; a failed check leaves it as
            // loaded.
            _p.Recipe = recipe;
            _p.RecipeMods = mods;

            // Costs are recomputed after assignment, so products built from this one see the new
            // recipe.
            Recipes.RefreshCosts(Store.Products);
            Recipes.HasRecipe(_p);

            // Persist, then ask the other tills to follow.
            Store.SaveProducts();
            Store.NotifyExternalChange();
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // One formula line: an ingredient, how much one unit uses, and the unit it is measured
    // in -- grams of vodka, ounces of juice.
    public class RecipeLineForm : Form
    {
        private readonly TextBox _search;
        private readonly TextBox _qty;
        private readonly ListBox _list;
        private readonly ComboBox _unit;
        /// <summary>
        /// The candidate products the search filters.
        /// </summary>
        private readonly List<Product> _all;
        /// <summary>
        /// The chosen product. It is set by list selection or by the constructor from the line
        /// being edited, and Ask reads it after the dialog closes.
        /// </summary>
        private Product _picked;

        // Null when cancelled.
        public static RecipeLine Ask(IWin32Window owner, RecipeLine current, List<Product> candidates)
        {
            // The form's controls are read after ShowDialog returns and before the using block
            // disposes the form.
            using (var f = new RecipeLineForm(current, candidates))
            {
                if (f.ShowDialog(owner) != DialogResult.OK || f._picked == null) return null;
                var l = new RecipeLine();
                l.ProductId = f._picked.Id;
                l.Qty = Fmt.ParseQty(f._qty.Text, 0);

                // The stock's own unit is stored blank: a stock changed later re-reads every
                // line that used it, and a stored "oz" would not re-read at all.
                l.Unit = f._unit.Text.Trim();
                // When the chosen unit is the stock's own unit after canonical comparison, it is
                // stored blank.
                if (RecipeUnits.Canon(l.Unit) == RecipeUnits.Canon(f._picked.Unit)) l.Unit = "";
                return l.Qty > 0 ? l : null;
            }
        }

        private RecipeLineForm(RecipeLine current, List<Product> candidates)
        {
            _all = candidates;
            Ui.Setup(this);
            Text = L.T("recipe_ingredient");
            BackColor = Ui.Panel;
            ClientSize = new Size(560, 520);
            Padding = new Padding(16);

            var table = Ui.Table(2, 5);
            Ui.Cols(table, 150F, -100F);
            Ui.Rows(table, 48F, -100F, 48F, 48F, 60F);
            _search = new TextBox();
            _search.Font = Ui.F(14F);
            _search.Dock = DockStyle.Fill;
            MainForm.SetCue(_search, L.T("recipe_search"));
            // Each keystroke refilters the list.
            _search.TextChanged += (a, b) => FillList();
            table.Controls.Add(_search, 0, 0);
            table.SetColumnSpan(_search, 2);
            _list = new ListBox();
            _list.Font = Ui.F(13F);
            _list.Dock = DockStyle.Fill;
            _list.IntegralHeight = false;
            // A cleared selection sets _picked to null. Any selection reloads the unit choices for
            // the picked product.
            _list.SelectedIndexChanged += (a, b) => { _picked = _list.SelectedItem as Product; FillUnits(); };
            // Product objects are listed by their Name property.
            _list.DisplayMember = "Name";
            table.Controls.Add(_list, 0, 1);
            table.SetColumnSpan(_list, 2);
            table.Controls.Add(Ui.Lbl(L.T("recipe_qty"), 13F, false, ContentAlignment.MiddleLeft), 0, 2);
            _qty = new TextBox();
            _qty.Font = Ui.F(14F);
            _qty.Dock = DockStyle.Fill;
            _qty.RightToLeft = RightToLeft.No; // typing back-to-front would garble a number
            table.Controls.Add(_qty, 1, 2);
            table.Controls.Add(Ui.Lbl(L.T("recipe_unit"), 13F, false, ContentAlignment.MiddleLeft), 0, 3);
            _unit = new ComboBox();
            _unit.Font = Ui.F(13F);
            _unit.Dock = DockStyle.Fill;
            // An editable combo, so a unit not in the list can be typed. The OK handler then
            // checks it with a trial conversion.
            _unit.DropDownStyle = ComboBoxStyle.DropDown;
            table.Controls.Add(_unit, 1, 3);
            var bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Fill;
            bar.FlowDirection = FlowDirection.RightToLeft;
            var ok = Ui.Btn(L.T("ok"), 13F, Ui.Green, Color.White, (a, b) =>
            {
                if (_picked == null)
                {
                    BigMsg.Info(this, L.T("recipe_pick_first"));
                    return;
                }
                if (Fmt.ParseQty(_qty.Text, 0) <= 0)
                {
                    BigMsg.Info(this, L.T("bad_number", _qty.Text.Trim()));
                    return;
                }

                // A quantity the stock cannot be measured in -- tequila has no pack -- would
                // pass now and fail at save, in words nobody wrote.
                decimal chk;
                // Converting a quantity of 1 only tests whether the typed unit can be turned into
                // the stock's unit; the converted value is not used.
                if (!RecipeUnits.Convert(1, _unit.Text.Trim(), _picked.Unit, _picked.UnitsPerPack, out chk))
                {
                    BigMsg.Info(this, L.T("recipe_bad_unit", _unit.Text.Trim(), _picked.Name));
                    return;
                }
                // Setting DialogResult on a modal form closes it, and Ask then reads the fields.
                DialogResult = DialogResult.OK;
            });
            ok.Size = new Size(160, 46);
            var cancel = Ui.Btn(L.T("cancel"), 13F, Ui.Gray, Color.White, (a, b) => DialogResult = DialogResult.Cancel);
            cancel.Size = new Size(140, 46);
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            table.Controls.Add(bar, 0, 4);
            table.SetColumnSpan(bar, 2);
            Controls.Add(table);

            // The list is filled before the current product is selected, so that product can be
            // found among its items.
            FillList();
            if (current != null)
            {
                _picked = ProductRules.FindById(Store.Products, current.ProductId);
                if (_picked != null) _list.SelectedItem = _picked;
                _qty.Text = Fmt.Qty(current.Qty);
                // Units are loaded for the picked product. A stored unit then replaces the first
                // choice; a blank stored unit keeps the stock's own unit.
                FillUnits();
                if (!Fmt.IsBlank(current.Unit)) _unit.Text = current.Unit;
            }
        }

        private void FillList()
        {
            // The query is lowercased before it reaches AltNames.Matches. An empty query lists
            // every candidate.
            string q = _search.Text.Trim().ToLowerInvariant();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var p in _all)
                if (q.Length == 0 || AltNames.Matches(p, q)) _list.Items.Add(p);
            _list.EndUpdate();
            // A single match is selected automatically, which sets _picked and the units through
            // the selection event.
            if (_list.Items.Count == 1) _list.SelectedIndex = 0;
        }

        private void FillUnits()
        {
            _unit.Items.Clear();
            if (_picked == null) return;
            // The choices are shown by label, and the label text is what Ask and the OK check read
            // back from _unit.Text.
            foreach (string u in RecipeUnits.Choices(_picked.Unit, _picked.UnitsPerPack))
                _unit.Items.Add(RecipeUnits.Label(u));
            _unit.SelectedIndex = 0; // the stock's own unit first: where the quantity came from
        }
    }

    // One exception: with *this* option, replace that ingredient -- or one product's whole
    // recipe -- with a quantity, or scale it.
    public class RecipeDeltaForm : Form
    {
        private readonly ComboBox _option;
        private readonly ComboBox _ingredient;
        private readonly ComboBox _kind;
        private readonly TextBox _value;
        private readonly TextBox _unit;
        private readonly List<RecipeLine> _lines;

        public static RecipeDelta Ask(IWin32Window owner, RecipeDelta current, List<string> options, List<RecipeLine> lines)
        {
            using (var f = new RecipeDeltaForm(current, options, lines))
            {
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                var d = new RecipeDelta();
                d.Option = f._option.Text.Trim();
                // Index 0 is the "all" entry and maps to "*"; index i maps to lines[i - 1], so
                // index 2 gives lines[1]. A typed entry with index -1 also becomes "*".
                d.ProductId = f._ingredient.SelectedIndex <= 0 ? "*"
                    : lines[f._ingredient.SelectedIndex - 1].ProductId;
                // Kind index 0 is multiply and index 1 is a flat change.
                d.Multiply = f._kind.SelectedIndex == 0;
                d.Value = Fmt.ParseQty(f._value.Text, 0);

                // A multiplier carries no unit; a flat change carries the unit shown.
                d.Unit = d.Multiply ? "" : f._unit.Text.Trim();
                // An empty option or a zero value gives null. Negative values pass, as a flat
                // decrease.
                return d.Option.Length == 0 || d.Value == 0 ? null : d;
            }
        }

        private RecipeDeltaForm(RecipeDelta current, List<string> options, List<RecipeLine> lines)
        {
            _lines = lines;
            Ui.Setup(this);
            Text = L.T("recipe_mods_title");
            BackColor = Ui.Panel;
            ClientSize = new Size(560, 400);
            Padding = new Padding(16);

            var table = Ui.Table(2, 7);
            Ui.Cols(table, 160F, -100F);
            Ui.Rows(table, 60F, 48F, 48F, 48F, 48F, 48F, 60F);
            var help = Ui.Lbl(L.T("recipe_mods_help"), 10F, false, ContentAlignment.MiddleLeft);
            help.ForeColor = Ui.Gray;
            table.Controls.Add(help, 0, 0);
            table.SetColumnSpan(help, 2);
            table.Controls.Add(Ui.Lbl(L.T("recipe_mod_option"), 13F, false, ContentAlignment.MiddleLeft), 0, 1);
            _option = Combo();
            // Known option names are offered, but the combo is editable, so another name can be
            // typed.
            foreach (string o in options) _option.Items.Add(o);
            table.Controls.Add(_option, 1, 1);
            table.Controls.Add(Ui.Lbl(L.T("recipe_ingredient"), 13F, false, ContentAlignment.MiddleLeft), 0, 2);
            _ingredient = Combo();
            // The wildcard must stay first, since Ask subtracts one from the index to reach lines.
            _ingredient.Items.Add(L.T("recipe_mod_all"));
            foreach (var l in lines)
            {
                Product p = ProductRules.FindById(Store.Products, l.ProductId);
                _ingredient.Items.Add(p == null ? l.ProductId : p.Name);
            }
            _ingredient.SelectedIndex = 0;
            table.Controls.Add(_ingredient, 1, 2);
            table.Controls.Add(Ui.Lbl(L.T("recipe_mod_value"), 13F, false, ContentAlignment.MiddleLeft), 0, 3);
            _kind = Combo();
            _kind.Items.Add(L.T("recipe_mod_multiply"));
            _kind.Items.Add(L.T("recipe_mod_add"));
            _kind.SelectedIndex = 0;
            // The unit box is enabled only for a flat change, matching Ask, which drops the unit
            // for a multiplier.
            _kind.SelectedIndexChanged += (a, b) => _unit.Enabled = _kind.SelectedIndex == 1;
            table.Controls.Add(_kind, 1, 3);
            table.Controls.Add(Ui.Lbl(L.T("recipe_qty"), 13F, false, ContentAlignment.MiddleLeft), 0, 4);
            _value = new TextBox();
            _value.Font = Ui.F(14F);
            _value.Dock = DockStyle.Fill;
            _value.RightToLeft = RightToLeft.No;
            table.Controls.Add(_value, 1, 4);
            table.Controls.Add(Ui.Lbl(L.T("recipe_unit"), 13F, false, ContentAlignment.MiddleLeft), 0, 5);
            _unit = new TextBox();
            _unit.Font = Ui.F(14F);
            _unit.Dock = DockStyle.Fill;
            _unit.RightToLeft = RightToLeft.No;
            _unit.Enabled = false;
            table.Controls.Add(_unit, 1, 5);
            var bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Fill;
            bar.FlowDirection = FlowDirection.RightToLeft;
            var ok = Ui.Btn(L.T("ok"), 13F, Ui.Green, Color.White, (a, b) =>
            {
                if (_option.Text.Trim().Length == 0)
                {
                    BigMsg.Info(this, L.T("recipe_mod_option"));
                    return;
                }
                // Only zero is rejected, so a negative flat change such as -2 passes.
                if (Fmt.ParseQty(_value.Text, 0) == 0)
                {
                    BigMsg.Info(this, L.T("bad_number", _value.Text.Trim()));
                    return;
                }
                DialogResult = DialogResult.OK;
            });
            ok.Size = new Size(160, 46);
            var cancel = Ui.Btn(L.T("cancel"), 13F, Ui.Gray, Color.White, (a, b) => DialogResult = DialogResult.Cancel);
            cancel.Size = new Size(140, 46);
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            table.Controls.Add(bar, 0, 6);
            table.SetColumnSpan(bar, 2);
            Controls.Add(table);

            if (current != null)
            {
                _option.Text = current.Option;
                // The ingredient box is restored by matching product id. If no line matches, it
                // stays on the first entry, which Ask reads back as the wildcard.
                if (current.ProductId != "*")
                    for (int i = 0; i < lines.Count; i++)
                        if (lines[i].ProductId == current.ProductId) _ingredient.SelectedIndex = i + 1;
                _kind.SelectedIndex = current.Multiply ? 0 : 1;
                _value.Text = Fmt.Qty(current.Value);
                _unit.Text = current.Unit;
                // The unit box's enabled state is set here because the kind change above may not
                // fire the handler.
                _unit.Enabled = !current.Multiply;
            }
        }

        /// <summary>
        /// The settings the option, ingredient and kind combos share: font, fill docking, and an
        /// editable drop-down.
        /// </summary>
        private static ComboBox Combo()
        {
            return new ComboBox
            {
                Font = Ui.F(13F),
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown
            };
        }
    }
}
