using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    public class ProductEditForm : Form
    {
        // MULTI - when the grid passes the whole selection, the COMMON
        // values are loaded, and save writes the same value to every
        // product. If a field differs between the products, it opens EMPTY
        // with a 'leave empty to keep as it is' cue, and only a typed value
        // changes it - so editing the prices of 10 products never flattens
        // their names, stocks and pictures.
        private readonly List<Product> _many;
        private readonly bool _multi;
        private CheckBox _priceVariants;
        private string _imageSrc;   // the picture the cashier picked, to copy to each
        private int _multiCount;    // how many were saved - what the grid reports

        public static bool Edit(IWin32Window owner, Product p)
        {
            Product open;
            return Edit(owner, p, out open);
        }

        public static bool Edit(IWin32Window owner, Product p, out Product openInstead)
        {
            bool addAnother;
            return Edit(owner, p, out openInstead, out addAnother);
        }

        // dialling a brand-new code's price offers "save & next"
        public static bool EditOrNext(IWin32Window owner, Product p, out Product openInstead, out bool goNext)
        {
            // The flag is static and read only inside the constructor, so it is raised just for
            // this one construction. The finally lowers it even when the constructor throws, so
            // the next editor opened from anywhere else does not offer "save & next".
            _offerNextOnce = true;
            ProductEditForm dlg;
            try { dlg = new ProductEditForm(p, null); }
            finally { _offerNextOnce = false; }
            using (dlg)
            {
                bool ok = dlg.ShowDialog(owner) == DialogResult.OK;
                // A duplicate to open instead only means something when the cashier cancelled; on
                // a save it is always null.
                openInstead = ok ? null : dlg._openInstead;
                // goNext can be true only after a save made through the "save & next" button or
                // Ctrl+Enter.
                goNext = ok && dlg._goNext;
                return ok;
            }
        }

        public static bool Edit(IWin32Window owner, Product p, out Product openInstead, out bool addAnother)
        {
            using (var dlg = new ProductEditForm(p, null))
            {
                bool ok = dlg.ShowDialog(owner) == DialogResult.OK;
                openInstead = ok ? null : dlg._openInstead;
                // addAnother is true only when the form was in add mode and the cashier used the
                // second button or Ctrl+Enter.
                addAnother = ok && dlg._again;
                return ok;
            }
        }
        public static int EditMany(IWin32Window owner, List<Product> products)
        {
            // -1 tells the caller nothing was saved, the same answer a cancel gives. 0 is a real
            // result: the dialog was confirmed but no field changed.
            if (products == null || products.Count == 0) return -1;
            // Common is called here with a null list, so it only builds the shown values. The
            // constructor calls it again to collect the differing keys.
            using (var dlg = new ProductEditForm(Common(products, null), products))
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg._multiCount : -1;
        }

        // the same editor for a whole selection, without showing it
        public static ProductEditForm ForMany(List<Product> products)
        {
            // Common reads list[0], so the list must hold at least one product.
            return new ProductEditForm(Common(products, null), products);
        }

        // the same editor, one product - for pickers that change a
        // single product's details without leaving the screen they are on
        public static ProductEditForm ForOne(Product p)
        {
            return new ProductEditForm(p, null);
        }

        // The combined form's state
        private ProductEditForm(Product p, List<Product> many)
        {
            _p = p;
            // remembered as shown, so an untouched field is not
            // saved back as a "change"
            _shown = _p != null && many == null ? CloudMap.CopyProduct(p) : null;
            _many = many;
            _multi = many != null;
            // Fills _mixedKeys with every field that differs across the selection. SetupMulti
            // needs this list before it blanks those boxes.
            if (_multi) Common(many, _mixedKeys);
            // ADD - a product no one has saved yet - it opens on an empty form;
            // EVERYTHING else keeps being an EDIT
            _addMode = !_multi && !Store.Products.Contains(p);
            // a NEW CODE's price offers "save & next" as well as
            // Save. Only when the price screen itself opened this editor.
            _offerNext = _offerNextOnce && !_addMode && !_multi;

            bool useCost = Store.FieldOn("feat_cost");
            bool useStock = Store.FieldOn("feat_stock_fields");
            bool useExpiry = Store.FieldOn("feat_expiry");

            Ui.Setup(this, false);
            Text = _multi
                ? L.T("multi_title", many.Count)
                : (_addMode ? L.T("add") : L.T("edit"));
            BackColor = Ui.Panel;
            Padding = new Padding(16);

            _t = Ui.Table(2, 1);
            // A fixed 160 px label column. The negative width is the Ui helper's share of the
            // remaining space.
            Ui.Cols(_t, new float[] { 160, -100 });
            // Starts at zero because every Row call appends its own row and style. FitHeight sums
            // those styles to size the window.
            _t.RowCount = 0;
            _t.AutoScroll = true;
            RowFitter.Attach(_t);

            _cat = new ComboBox();
            _cat.DropDownStyle = ComboBoxStyle.DropDown;
            _cat.Font = Ui.F(14);
            _catKeys = Store.Categories();
            // The combo lists translated names, while _catKeys keeps the stored keys in the same
            // order. SaveClicked maps the text back to a key.
            foreach (string k in _catKeys) _cat.Items.Add(L.Cat(k));   // the TRANSLATED name shows - the stored key does not change
            _cat.Text = L.Cat(p.Category);
            Control catRow = WithButtons(_cat, new string[] { L.T("cat_new_btn") }, new float[] { 150 },
                new EventHandler[] { new EventHandler(delegate { NewCategory(); }) });
            // WithButtons puts the field in column 0 and the first button in column 1.
            Button catPlus = (Button)((TableLayoutPanel)catRow).GetControlFromPosition(1, 0);
            OptionIcons.OnButton(catPlus, "plus");
            new ToolTip().SetToolTip(catPlus, L.T("cat_new_tip"));
            Row(L.T("category"), catRow);
            _name = Box(p.Name, 14); Row(L.T("name"), _name);
            _altName = Box(p.AltName, 13); MainForm.SetCue(_altName, L.T("alt_name_cue"));
            Row(L.T("alt_name"), _altName);
            _desc = Box(p.Description, 13); Row(L.T("description"), _desc);
            _price = Num(Fmt.Money(p.Price)); Row(L.T("price"), WithPad(_price, true, L.T("price")));
            if (Store.Feature("feat_discounts"))
            {
                // A sale price of zero or less opens blank, so the cue is shown instead of "0".
                _salePrice = Num(p.SalePrice > 0 ? Fmt.Money(p.SalePrice) : "");
                MainForm.SetCue(_salePrice, L.T("sale_price_cue"));   // nothing typed means no sale
                Row(L.T("sale_price"), WithPad(_salePrice, true, L.T("sale_price")));
            }
            if (Store.Feature("feat_price_tiers"))
            {
                // As with the sale price, a second price of zero or less opens blank.
                _price2 = Num(p.Price2 > 0 ? Fmt.Money(p.Price2) : "");
                MainForm.SetCue(_price2, L.T("price2_cue"));
                Row(L.T("price2"), WithPad(_price2, true, L.T("price2")));
            }
            _barcode = Num(p.Barcode);
            // A selection gets no generator button. SetupMulti then makes this box read-only and
            // shows a dash.
            if (_multi) Row(L.T("barcode"), _barcode);
            else
            {
                // ONE PRODUCT gets the app's own code right beside
                // the barcode - the cashier no longer has to scan an existing
                // code to give this product one
                Control bcRow = WithButton(_barcode, L.T("bcgen_btn"),
                    new EventHandler(delegate { GenerateBarcode(); }));
                // WithButton adds the field first and the button second, so index 1 is the button.
                _genButton = (Button)bcRow.Controls[1];
                new ToolTip().SetToolTip(_genButton, L.T("bcgen_tip"));
                Row(L.T("barcode"), bcRow);
            }
            // the catalogue panel right under the barcode: scan a
            // barcode that is not on this device and it turns into a product
            // while you are still looking at your own row
            if (!_multi) BuildCatalogStrip();
            // a product that the shared catalogue has lately
            // changed gets a panel of its own
            if (!_multi && !_addMode) BuildUpdatesRow();
            if (useCost)
            {
                _cost = Num(Fmt.Money(p.Cost)); Row(L.T("cost"), WithPad(_cost, true, L.T("cost")));

                // a kitchen dish COSTS what it needs
                if (_recipesOn && !_multi && Recipes.HasRecipe(p)) ShowRecipeCost();
            }

            // THREE box kinds, only one at a time:
            //   1. a sold product made of ingredients - a DISH
            //   2. an ingredient
            //   3. the product, sold as it is        - NOT an ingredient
            if (_recipesOn && !_multi)
            {
                bool saved = Store.Products.Contains(p);
                // Recipes are keyed to a saved product, so an unsaved one only shows the hint to
                // save first.
                _recipeBox = Box(saved ? RecipeSummary(p) : L.T("recipe_save_first"), 10);
                _recipeBox.ReadOnly = true;
                // each kind carries what choosing it means as its tooltip
                FlowLayoutPanel kind = new FlowLayoutPanel();
                kind.FlowDirection = FlowDirection.TopDown;
                kind.WrapContents = false;
                _kindDish = KindRadio(L.T("kind_dish"), L.T("kind_dish_help"));
                _kindIng = KindRadio(L.T("ingredient"), L.T("ingredient_cue"));
                _kindNormal = KindRadio(L.T("kind_normal"), L.T("kind_normal_help"));
                // Ingredient wins over dish: a product marked as an ingredient opens on that radio
                // even when it has a recipe.
                if (p.Ingredient) _kindIng.Checked = true;
                else if (Recipes.HasRecipe(p)) _kindDish.Checked = true;
                else _kindNormal.Checked = true;   // a NEW product opens on SOLD AS IT IS
                kind.Controls.Add(_kindDish); kind.Controls.Add(_kindIng); kind.Controls.Add(_kindNormal);
                Row(L.T("product_kind"), kind);
                // The kind row replaces the default 48 px height with room for three stacked
                // radios. Each radio takes its font height plus 10, with 6 px to spare.
                _t.RowStyles[_t.RowCount - 1] = new RowStyle(SizeType.Absolute,
                    3 * (Ui.F(11).Height + 10) + 6);
                Row(L.T("dish_ingredients"), WithButton(_recipeBox, L.T("manage"), new EventHandler(delegate
                {
                    // Checked against _p at click time, not the captured "saved" flag, although
                    // the form cannot save and stay open, so the answer matches.
                    if (!Store.Products.Contains(_p)) { BigMsg.Info(this, L.T("recipe_save_first")); return; }
                    using (RecipeForm f = new RecipeForm(_p)) f.ShowDialog(this);
                    _recipeBox.Text = RecipeSummary(_p);
                    // THE RECIPE drives the COST the instant it is saved - the
                    // field already on this screen shows that figure, locked,
                    // instead of waiting for SAVE
                    if (_cost != null)
                    {
                        // The cost field exists only with the cost feature on. A recipe that was
                        // just removed unlocks it for typing again.
                        if (Recipes.HasRecipe(_p)) ShowRecipeCost();
                        else { _cost.ReadOnly = false; _cost.ForeColor = Ui.Text; }
                    }
                    // a dish, once it has a recipe - unless it is an ingredient
                    if (Recipes.HasRecipe(_p) && !_kindIng.Checked) _kindDish.Checked = true;
                    ShowDish();
                }))); // no window resize - the box uses the existing rows
                // the dish line - the kind of the box and, once there is a
                // recipe, the stock the ingredients can make
                _dishLine = Ui.Lbl("", 11, true, ContentAlignment.MiddleLeft);
                _dishLine.AutoEllipsis = true;
                Row("", _dishLine);
                RadioButton[] group = new RadioButton[] { _kindDish, _kindIng, _kindNormal };
                // Each radio change, including the one a cancelled question reverts, runs
                // KindChanged.
                for (int i = 0; i < group.Length; i++)
                    group[i].CheckedChanged += delegate { KindChanged(); };
                // PREPARED AHEAD - the kitchen has its finished dishes standing
                // before the lunch rush
                _preparedAhead = new CheckBox();
                _preparedAhead.Text = L.T("prepared_ahead") + "  —  " + L.T("prepared_ahead_help");
                _preparedAhead.Font = Ui.F(11);
                _preparedAhead.Checked = p.PreparedAhead;
                _preparedAhead.Dock = DockStyle.Fill;
                Row("", _preparedAhead);
                // with purchasing on, the stock units show further
                // down, beside the pack code
                if (!Store.PurchasingOn || _multi)
                {
                    _unitsPerPack = Num(p.UnitsPerPack > 0 ? Fmt.Qty(p.UnitsPerPack) : "");
                    Row(L.T("units_per_pack"), WithPad(_unitsPerPack, false, L.T("units_per_pack")));
                }
            }
            // with purchasing on, the stock units and the pack's
            // own code sit here - for ONE product only
            if (Store.PurchasingOn && !_multi)
            { _unitsPerPack = Num(p.UnitsPerPack > 0 ? Fmt.Qty(p.UnitsPerPack) : "");
              MainForm.SetCue(_unitsPerPack, L.T("units_per_pack_cue"));
              Row(L.T("units_per_pack"), WithPad(_unitsPerPack, false, L.T("units_per_pack")));
              _packBarcode = Num(p.PackBarcode);
              MainForm.SetCue(_packBarcode, L.T("pack_barcode_cue"));
              Row(L.T("pack_barcode"), _packBarcode); }
            bool useByWeight = Store.Feature("feat_decimal_qty");
            if (useByWeight)
            {
                TableLayoutPanel ur = Ui.Table(2, 1);
                Ui.Cols(ur, new float[] { -50, -50 });
                Ui.Rows(ur, new float[] { -100 });
                _unit = Num(p.Unit);
                // The unit is a word, so it follows the language's direction, unlike the numeric
                // boxes Num makes left-to-right.
                _unit.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
                MainForm.SetCue(_unit, L.T("unit_cue"));
                _unit.Margin = new Padding(0, 0, 6, 0);
                ur.Controls.Add(_unit, 0, 0);
                _byWeight = new CheckBox();
                _byWeight.Text = L.T("by_weight");
                _byWeight.Font = Ui.F(12);
                _byWeight.Checked = p.ByWeight;
                _byWeight.Dock = DockStyle.Fill;
                ur.Controls.Add(_byWeight, 1, 0);
                Row(L.T("unit"), ur);
            }
            if (useStock)
            {
                _stock = Num(Fmt.Qty(p.Stock));
                // The stock text as shown. A save compares against it, so an untouched box writes
                // no stock movement.
                _stockShown = _stock.Text.Trim();
                // The numpad offers decimals only for a product sold by weight.
                Row(L.T("stock"), WithPad(_stock, useByWeight && p.ByWeight, L.T("stock")));
                // while the box is a DISH the stock is what the
                // ingredients make: a note under it says so
                if (_recipesOn && !_multi)
                {
                    _dishStockNote = Ui.Lbl("", 10, false, ContentAlignment.MiddleLeft);
                    _dishStockNote.ForeColor = Ui.Gray;
                    _dishStockNote.AutoEllipsis = true;
                    Row("", _dishStockNote);
                }
                // The numpad here follows the same by-weight rule as the stock.
                _par = Num(Fmt.Qty(p.Par)); Row(L.T("par"), WithPad(_par, useByWeight && p.ByWeight, L.T("par")));
            }
            // computed AFTER the stock BOXES exist, so a box that
            // is a DISH is made read-only the moment the editor opens.
            ShowDish();
            if (useExpiry)
            {
                // the date can still be typed; the button beside
                // the box opens a date picker
                TableLayoutPanel er = Ui.Table(2, 1);
                Ui.Cols(er, new float[] { -100, 150 });
                _expiry = Num(Fmt.DateOrEmpty(p.Expiry));
                MainForm.SetCue(_expiry, L.T("no_expiry"));   // blank = no expiry date, and that is fine
                er.Controls.Add(_expiry, 0, 0);
                Button pick = Ui.Btn("📅", 12, Ui.LightGray, Ui.Text, delegate
                {
                    // The current text is parsed as the picker's starting date. A null answer
                    // leaves the box untouched.
                    DateTime? d = DatePickForm.Ask(this, L.T("expiry"), Fmt.ParseDate(_expiry.Text), true);
                    if (d != null) _expiry.Text = Fmt.DateOrEmpty(d.Value);
                });
                pick.Dock = DockStyle.Fill;
                er.Controls.Add(pick, 1, 0);
                Row(L.T("expiry"), er);
            }
            // MODIFIERS - the rules travel with the product in _modifiers
            if (Store.Feature("feat_modifiers"))
            {
                _modifiers = Box(p.Modifiers, 12);
                // The hidden box still carries the rule text that saves read, and that SetupMulti
                // tracks for a selection.
                _modifiers.Visible = false;   // value only - the editor writes it back
                // the form shows the RULES, as words, in one read-only box,
                // edited in a proper window
                _modSummary = Box("", 11.5f);
                _modSummary.ReadOnly = true;
                _modSummary.Multiline = true;
                _modSummary.TabStop = false;
                _modSummary.BackColor = Ui.Panel;
                Control modRow = WithButtons(_modSummary, new string[] { L.T("mod_edit_btn") }, new float[] { 150 },
                    new EventHandler[] { new EventHandler(delegate
                    {
                        string n = ModifierEditorForm.Ask(this, _modifiers.Text);
                        // Only a real change rewrites the text, so an unchanged answer never
                        // counts as an edit.
                        if (n != null && n != _modifiers.Text.Trim()) { _modifiers.Text = n; ShowModSummary(); }
                    }) });
                ((TableLayoutPanel)modRow).Controls.Add(_modifiers, 0, 0);
                OptionIcons.OnButton((Button)((TableLayoutPanel)modRow).GetControlFromPosition(1, 0), "sliders-horizontal");
                Row(L.T("modifiers"), modRow);
                // room for the summary
                _t.RowStyles[_t.RowCount - 1] = new RowStyle(SizeType.Absolute, 84);
                ShowModSummary();
            }
            if (Store.Feature("feat_images"))
            {
                _image = Box(p.Image, 12);
                // the box is READ-ONLY: the picture is CHOSEN with the
                // button - a typed name with no file behind it certified nothing.
                _image.ReadOnly = true;
                Control imRow = WithButton(_image, L.T("choose_image"), new EventHandler(delegate { ChooseImage(); }));
                OptionIcons.OnButton((Button)((TableLayoutPanel)imRow).GetControlFromPosition(1, 0), "image");
                Row(L.T("image"), imRow);
                // TAKE A PHOTO - and the note SAYS whether the
                // device has a camera at all
                _camNote = Ui.Lbl(L.T("cam_checking"), 10.5f, false, ContentAlignment.MiddleLeft);
                _camNote.ForeColor = Ui.Gray;
                _camNote.AutoEllipsis = true;
                Control camRow = WithButton(_camNote, L.T("take_photo_btn"), new EventHandler(delegate { TakePhoto(); }));
                OptionIcons.OnButton((Button)((TableLayoutPanel)camRow).GetControlFromPosition(1, 0), "camera");
                Row("", camRow);
                // The check runs on its own and fills _camNote when it finishes. TakePhoto reads
                // its answer.
                CameraCheck.Start(this, _camNote);
            }
            // ETA: the code the electronic receipt carries for the
            // line - shown ONLY while ETA is on
            if (Eta.Enabled)
            {
                _etaCode = Box(p.EtaCode, 12);
                // The ETA code box is forced left-to-right even in a right-to-left language.
                _etaCode.RightToLeft = RightToLeft.No;   // digits are read the same way round in every language
                MainForm.SetCue(_etaCode, L.T("eta_code_cue"));
                Row(L.T("eta_code"), _etaCode);
            }
            if (_multi)
            {
                Label note = Ui.Lbl(L.T("multi_help"), 10, false, ContentAlignment.MiddleLeft);
                note.ForeColor = Ui.Gray;
                Row("", note);
                // The "price variants too" tick appears only when the selection has variants
                // outside itself. Otherwise it has nothing to reach.
                if (Store.Feature("feat_variants") && VariantsOf(many).Count > 0)
                {
                    // ONLY WHEN the selection owns variants: the price goes to them too when ticked.
                    _priceVariants = new CheckBox(); _priceVariants.Text = L.T("multi_price_variants");
                    _priceVariants.Font = Ui.F(12); _priceVariants.Dock = DockStyle.Fill;
                    Row("", _priceVariants);
                }
            }
            // LOOKS - a product can own several BOXES that all sell it: each
            // keeps its own barcode and price
            if (Store.Feature("feat_variants") && !p.IsVariant && !_multi)
            {
                bool saved = Store.Products.Contains(p);
                int n = Store.Variants(p.Id).Count;
                TextBox vbox = Box(saved
                    ? (n > 0 ? L.T("variants_n", n) + (Fmt.IsBlank(p.Variant) ? "" : "  -  " + p.Variant)
                             : L.T("variants_none"))
                    : L.T("variants_save_first"), 12);
                vbox.ReadOnly = true;
                Row(L.T("variants"), WithButton(vbox, L.T("manage"), new EventHandler(delegate
                {
                    if (!Store.Products.Contains(_p))
                    {
                        BigMsg.Info(this, L.T("variants_save_first"));
                        return;
                    }
                    // the name as typed counts as the parent's name while the
                    // variants screen is open
                    _p.Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : _p.Name;
                    using (VariantsForm f = new VariantsForm(_p)) f.ShowDialog(this);
                    int after = Store.Variants(_p.Id).Count;
                    vbox.Text = after > 0 ? L.T("variants_n", after) + (Fmt.IsBlank(_p.Variant) ? "" : "  -  " + _p.Variant) : L.T("variants_none");
                })));
                // The note is shown only for a saved parent that already has variants.
                if (saved && n > 0)
                {
                    // stock lives on the boxes - the field on this screen is
                    // the parent box's own, so saying so here stops surprises
                    Label note = Ui.Lbl(L.T("variants_stock_note"), 10, false, ContentAlignment.MiddleLeft);
                    note.ForeColor = Ui.Gray;
                    Row("", note);
                }
            }
            _active = new CheckBox();
            _active.Text = L.T("show_on_screen");
            _active.Font = Ui.F(12);
            _active.Checked = p.Active;
            _active.Dock = DockStyle.Fill;
            Row("", _active);
            _cook = new CheckBox();
            _cook.Text = L.T("needs_cooking");
            _cook.Font = Ui.F(12);
            _cook.Checked = p.Cook;
            _cook.Dock = DockStyle.Fill;
            Row("", _cook);

            ToolTip tips = new ToolTip();

            // 'SAVE & ADD ANOTHER': a NEW product gets a second
            // button beside Save - it saves, and the caller opens a new
            // product with the same category. The '#code' price screen gets
            // 'save & next' there instead. Three buttons split the row in
            // thirds, two in halves.
            bool three = _addMode || _offerNext;
            // Three columns exist only when there is a second save button. Their shares are 30, 42
            // and 28, with the wider middle for its longer label.
            TableLayoutPanel bar = Ui.Table(three ? 3 : 2, 1);
            if (three) Ui.Cols(bar, new float[] { -30, -42, -28 });
            else Ui.Cols(bar, new float[] { -50, -50 });
            bar.Margin = new Padding(0, 8, 0, 0);
            Button ok = Ui.Btn(L.T("save"), 14, Ui.Green, Color.White, new EventHandler(delegate { SaveClicked(false); }));
            ok.Dock = DockStyle.Fill;
            Shortcuts.Hint(ok, Shortcuts.Name(Keys.Enter));
            tips.SetToolTip(ok, L.T("save_tip"));
            Button cancel = Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White,
                new EventHandler(delegate { DialogResult = DialogResult.Cancel; }));
            cancel.Dock = DockStyle.Fill;
            bar.Controls.Add(ok, 0, 0);
            if (_addMode)
            {
                Button again = Ui.Btn(L.T("save_add_another"), 12, Ui.Blue, Color.White,
                    new EventHandler(delegate { SaveClicked(true); }));
                again.Dock = DockStyle.Fill;
                Shortcuts.Hint(again, Shortcuts.Name(Keys.Control | Keys.Enter));
                tips.SetToolTip(again, L.T("save_add_another_tip"));
                bar.Controls.Add(again, 1, 0);
                bar.Controls.Add(cancel, 2, 0);
            }
            else if (_offerNext)
            {
                // 'save & next' - the cashier dialled a CODE that was not on
                // the shelves, typed its price, and is about to open the next
                // box - so the button SAYS it leads somewhere, where plain
                // Save on the same screen puts the product away and closes
                Button next = Ui.Btn(L.T("save_next"), 12, Ui.Blue, Color.White,
                    new EventHandler(delegate { SaveClicked(true); }));
                next.Dock = DockStyle.Fill;
                Shortcuts.Hint(next, Shortcuts.Name(Keys.Control | Keys.Enter));
                tips.SetToolTip(next, L.T("save_next_tip"));
                bar.Controls.Add(next, 1, 0);
                bar.Controls.Add(cancel, 2, 0);
            }
            else bar.Controls.Add(cancel, 1, 0);
            // The button bar takes the last row at a fixed 64 px and spans both columns.
            int br = _t.RowCount++;
            _t.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            _t.Controls.Add(bar, 0, br);
            _t.SetColumnSpan(bar, 2);

            FitHeight();
            Controls.Add(_t);
            // Escape maps to cancel. Enter maps to Save, unless ProcessCmdKey takes it first in
            // the barcode box.
            CancelButton = cancel;
            AcceptButton = ok;
            // SetupMulti runs last, so it can overwrite and track boxes that are all built by now.
            if (_multi) SetupMulti(many.Count);
        }

        private readonly Product _p;
        private readonly Product _shown;   // the product as it opened - see SaveClicked
        private Product _openInstead;      // a duplicate the cashier chose to open instead
        // THE CATALOGUE UPDATES, inline: a panel of its own, and ONE
        // row the table grows while there are any - a product no change has
        // reached keeps the form exactly as it was.
        private TableLayoutPanel _updPanel;
        /// <summary>
        /// -1 means no updates row was built. _updPanel is then null, which is what the methods
        /// test.
        /// </summary>
        private int _updRow = -1;
        private CatalogUpdates.Suggestion _upd;
        private readonly Dictionary<string, CheckBox> _updBoxes = new Dictionary<string, CheckBox>();
        private Label _updNote;
        private readonly List<string> _catKeys;
        private readonly TableLayoutPanel _t;
        private readonly ComboBox _cat;
        private readonly TextBox _name;
        private readonly TextBox _desc, _altName;
        private readonly TextBox _price;
        private readonly TextBox _barcode;
        private readonly TextBox _cost;   // may be null
        private readonly TextBox _stock;  // may be null
        private readonly TextBox _par;    // may be null
        private readonly TextBox _expiry;
        private readonly CheckBox _active;
        private readonly CheckBox _cook;
        private string _stockShown;       // the stock as shown - an untouched box is not saved
        // feature fields
        private TextBox _salePrice;       // discounts
        private TextBox _unit;            // decimal quantity
        private TextBox _modifiers;       // modifiers
        private TextBox _image;           // images
        private TextBox _etaCode;         // ETA electronic tax
        private TextBox _price2;          // price tiers
        private TextBox _modSummary;      // modifiers - the rules as words, read-only
        private Label _camNote;           // does the device have a camera
        private TextBox _packBarcode;     // purchasing - the pack's own code
        private CheckBox _byWeight;
        private TextBox _unitsPerPack;    // purchasing tab
        private TextBox _recipeBox;       // the ingredient list, read-only
        private CheckBox _ingredient;     // the ingredient tick
        private bool _kindNormalAsked;    // the 'remove the recipe?' question - once per KIND change
        private CheckBox _preparedAhead;  // a dish the kitchen makes before the rush
        // THE BOX KIND - THREE radios make the wrong combinations unreachable,
        // and the line under them says what the dish's stock now shows.
        private RadioButton _kindIng, _kindDish, _kindNormal;
        private Label _dishLine;           // the calculated COOKED stock
        private Label _dishStockNote;      // 'a DISH's stock comes from its ingredients'
        // the barcode generator button - exposed so a caller can press it
        // from code instead of a mouse click
        private Button _genButton;
        public Button GenerateButton { get { return _genButton; } }
        // the app's own BARCODE - shown for ONE product only, so a product
        // with NO code at all gets one without scanning
        public void GenerateBarcode()
        {
            string have = _barcode.Text.Trim();
            if (have.Length > 0 && !BigMsg.Confirm(this, L.T("bcgen_replace_q", have))) return;
            string code = BarcodeTools.ForEditor(this, _p, _addMode);
            if (code == null) return;   // cancelled
            _barcode.Text = code;
            _barcode.Focus();
            _barcode.SelectAll();
        }
        private readonly bool _recipesOn = Store.Feature("feat_recipes");
        private readonly bool _addMode;
        private readonly bool _offerNext;
        /// <summary>
        /// Static, so shared by every editor. Only EditOrNext raises it, and only around one
        /// constructor call.
        /// </summary>
        private static bool _offerNextOnce;   // set only while the '#code' price screen is the one dialling
        // multi
        private readonly List<string> _mixedKeys = new List<string>();
        private readonly List<Control> _mixed = new List<Control>();
        private readonly Dictionary<Control, string> _initial = new Dictionary<Control, string>();
        private readonly Dictionary<CheckBox, CheckState> _initialCheck = new Dictionary<CheckBox, CheckState>();

        // single
        private byte[] _catPic;        // a picture the catalogue supplied, applied on save

        // THE CATALOGUE PANEL, under the barcode box
        private CatalogStrip _catStrip;
        private int _catRow = -1;
        private Timer _catTimer;
        private string _catLooked;
        private int _catWhy;
        // the catalogue index was already waited for once for this code
        private bool _catWaited;
        private byte[] _catStripPic;   // the catalogue's picture, kept off screen until the cashier asks
        /// <summary>
        /// These are the three values of CatalogLookup's why argument.
        /// </summary>
        private const int WhyTyped = 0, WhyScanned = 1, WhyOpened = 2;
        private bool _catPicWanted, _catPicForce;
        /// <summary>
        /// While set, CatalogLookup and ShowUpdatesInline return at once. Nothing in the shown code
        /// lowers it again.
        /// </summary>
        private bool _catPreview;     // a preview's panel is not overwritten by
        // the search that follows as the cashier leaves the box
        private const int Slot = 150;

        // the row for the catalogue's updates to this product,
        // empty until there are any
        private void BuildUpdatesRow()
        {
            _updRow = _t.RowCount++;
            // A zero height hides the row without removing it. ShowUpdates sets its real height.
            _t.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));   // none visible
            _updPanel = Ui.Table(1, 1);
            _updPanel.Visible = false;   // the FIRST Show FILLS it before it appears, so the row is
                                        // never showing an empty yellow panel
            _updPanel.BackColor = Color.FromArgb(255, 248, 225);
            _updPanel.Margin = new Padding(0, 4, 0, 4);
            _updPanel.Padding = new Padding(8, 4, 8, 4);
            _t.Controls.Add(_updPanel, 0, _updRow);
            _t.SetColumnSpan(_updPanel, 2);
        }

        // the updates need the catalogue index: one that is not
        // loaded yet loads from the cached file and shows the panel when it
        // is done; a computer that never downloaded the catalogue has no
        // suggestions at all.
        private bool ShowUpdatesInline()
        {
            // A receipt preview owns the area under the barcode, so updates are not shown over it.
            if (_updPanel == null || _catPreview) return false;
            try
            {
                // With catalogue sharing off, no updates are offered.
                if (!CatalogAccess.Sharing) return false;
                if (!CatalogIndex.Loaded)
                {
                    // An index that is not loaded is loaded only from a file already on disk. This
                    // path never starts a download.
                    if (!Catalog.Cached) return false;
                    CatalogIndex.EnsureAsync(delegate
                    {
                        try
                        {
                            // The callback may arrive after the window closed, or before it has a
                            // handle. BeginInvoke needs a live handle.
                            if (IsDisposed || !IsHandleCreated) return;
                            BeginInvoke(new MethodInvoker(delegate
                            {
                                // Checked again on the UI thread, since the form can close between
                                // BeginInvoke and the delegate running.
                                if (!IsDisposed) ShowUpdates(CatalogUpdateDesk.For(_p));
                            }));
                        }
                        catch (Exception ex) { Store.Log(ex); }
                    });
                    // False now means the panel may still appear later, so OnShown goes on to its
                    // own lookup.
                    return false;
                }
                return ShowUpdates(CatalogUpdateDesk.For(_p));
            }
            catch (Exception ex) { Store.Log(ex); return false; }
        }

        // THE PANEL from a suggestion (null or change-less = hidden, with
        // the row back to nothing). Returns whether it is showing - the
        // showing makes the window taller by its own height.
        public bool ShowUpdates(CatalogUpdates.Suggestion s)
        {
            if (_updPanel == null) return false;
            _upd = s;
            _updBoxes.Clear();
            _updPanel.SuspendLayout();
            while (_updPanel.Controls.Count > 0) _updPanel.Controls[0].Dispose();
            _updPanel.RowStyles.Clear();
            if (s == null || s.Changes.Count == 0)
            {
                _updPanel.Visible = false;
                // Setting the row back to zero makes FitHeight give the window its height without
                // the panel.
                _t.RowStyles[_updRow].Height = 0;
                _updPanel.ResumeLayout();
                FitHeight();   // put the window back to the same height it had WITHOUT the catalogue panel
                return false;
            }
            _updPanel.ColumnCount = 1;
            _updPanel.RowCount = 0;
            AddUpd(Ui.Lbl("✦ " + L.T("catupd_inline"), 11.5f, true, ContentAlignment.MiddleLeft), 28);
            List<string> pre = CatalogUpdates.Recommended(s);
            foreach (string field in CatalogUpdates.Fields)
            {
                CatalogUpdates.Change c = s.Get(field);
                if (c == null) continue;
                CheckBox box = new CheckBox();
                box.UseMnemonic = false;   // a name may carry '&'
                // A line that needs the cashier's attention (Ask) is drawn bold and orange.
                box.Font = Ui.F(10.5f, c.Ask);
                box.AutoEllipsis = true;
                // Only the recommended fields start ticked. The cashier can still tick the others.
                box.Checked = pre.Contains(field);
                box.Text = UpdLine(field, c);
                if (c.Ask) box.ForeColor = Ui.OrangeText;
                box.Dock = DockStyle.Fill;
                _updBoxes[field] = box;
                AddUpd(box, 28);
                // The tooltip repeats the full line, since AutoEllipsis may cut it. Changes marked
                // "inhouse" get an extra line.
                new ToolTip().SetToolTip(box, box.Text + (c.Note == "inhouse" ? "\n" + L.T("catupd_inhouse") : ""));
            }
            TableLayoutPanel actions = Ui.Table(3, 1);
            Ui.Cols(actions, new float[] { 150, 110, -100 });
            Button apply = Ui.Btn(L.T("catupd_inline_apply"), 11, Ui.Green, Color.White,
                delegate { FillUpdates(); });
            apply.Dock = DockStyle.Fill; apply.Margin = new Padding(0, 2, 6, 2);
            Button ignore = Ui.Btn(L.T("catupd_ignore"), 11, Ui.Orange, Color.White,
                delegate { IgnoreUpdates(); });
            ignore.Dock = DockStyle.Fill; ignore.Margin = new Padding(0, 2, 6, 2);
            _updNote = Ui.Lbl("", 10, false, ContentAlignment.MiddleLeft);
            _updNote.ForeColor = Ui.Gray;
            _updNote.AutoEllipsis = true;
            actions.Controls.Add(apply, 0, 0);
            actions.Controls.Add(ignore, 1, 0);
            actions.Controls.Add(_updNote, 2, 0);
            AddUpd(actions, 36);
            int height = 0;
            // Every row style in the panel is absolute, so the panel's height is their sum.
            // Example: a header of 28, two fields of 28 each and the actions at 36 give 120.
            foreach (RowStyle r in _updPanel.RowStyles) height += (int)r.Height;
            _updPanel.ResumeLayout();
            _updPanel.Visible = true;
            // The table row also takes the panel's padding and margin. Example: 120 + 8 + 8 = 136.
            _t.RowStyles[_updRow].Height = height + _updPanel.Padding.Vertical + _updPanel.Margin.Vertical;
            FitHeight();
            return true;
        }

        private void AddUpd(Control c, int height)
        {
            int r = _updPanel.RowCount++;
            _updPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            c.Dock = DockStyle.Fill;
            _updPanel.Controls.Add(c, 0, r);
        }

        // one tickbox line: what it would write, said out
        private static string UpdLine(string field, CatalogUpdates.Change c)
        {
            // In a right-to-left language the arrow points left, so it still runs from old value
            // to new.
            string arrow = L.IsRtl ? " ← " : " → ";
            string head = L.T("catupd_field_" + field) + ": ";
            switch (field)
            {
                case "size":
                    return head + L.T("catupd_size_add", c.New);
                case "picture":
                    return head + (c.Note == "newer" ? L.T("catupd_pic_old") : L.T("catupd_pic_none")) + arrow + L.T("cat_pic_label");
                case "category":
                    return head + L.Cat(c.Old) + arrow + L.Cat(c.New);
                default:
                    // A blank old value shows a word instead of nothing before the arrow.
                    return head + (Fmt.IsBlank(c.Old) ? L.T("catupd_empty_value") : c.Old) + arrow + c.New;
            }
        }

        private List<string> UpdTicked()
        {
            List<string> on = new List<string>();
            foreach (KeyValuePair<string, CheckBox> kv in _updBoxes)
                if (kv.Value.Checked) on.Add(kv.Key);
            return on;
        }

        // the panel's Apply button: the ticked lines go into the boxes
        public void FillUpdates()
        {
            if (_upd == null) return;
            List<string> ticked = UpdTicked();
            if (ticked.Count == 0) { _updNote.Text = L.T("catupd_nothing_selected"); return; }
            // The category passed in is the product's stored key, not the combo text, which may be
            // translated or freshly typed.
            CatalogUpdates.Result r = CatalogUpdates.Resolve(new CatalogUpdates.Mine
                {
                    Id = _p.Id, Name = _name.Text.Trim(), Description = _desc.Text,
                    Barcode = _barcode.Text.Trim(), Category = _p.Category
                }, _upd, ticked);
            // A size change is resolved into a new name, so it writes the name box too.
            if (r.Applied.Contains("name") || r.Applied.Contains("size")) _name.Text = r.Name;
            if (r.Applied.Contains("description")) _desc.Text = r.Description;
            // _catLooked is set before the text, so the lookup the TextChanged timer starts sees
            // the same code and does nothing.
            if (r.Applied.Contains("barcode"))  { _catLooked = r.Barcode; _barcode.Text = r.Barcode; }
            if (r.Applied.Contains("category")) _cat.Text = L.Cat(r.Category);
            // the picture is taken only through the cashier's own ticked line
            if (r.Picture)
            {
                byte[] pic = CatalogIndex.Picture(_upd.Item);
                // A catalogue picture clears the hand-picked mark, so the save stores this
                // picture.
                if (pic != null) { _catPic = pic; _handPicked = false; if (_image != null) _image.Text = L.T("cat_pic_label"); }
            }
            _updNote.ForeColor = Ui.GreenText;
            _updNote.Text = L.T("catupd_inline_applied");
        }

        public void IgnoreUpdates()
        {
            if (_upd == null) return;
            List<string> ticked = UpdTicked();
            if (ticked.Count == 0) { _updNote.Text = L.T("catupd_nothing_selected"); return; }
            CatalogUpdateDesk.Pick pick = new CatalogUpdateDesk.Pick { Suggestion = _upd };
            pick.Fields.AddRange(ticked);
            // n is the count Dismiss returns. It is shown in the note after the rebuild.
            int n = CatalogUpdateDesk.Dismiss(new List<CatalogUpdateDesk.Pick> { pick });
            // rebuilt from what is still on offer, so the fields
            // that were not ignored stay and can be ignored in turn
            ShowUpdates(CatalogUpdateDesk.Available ? CatalogUpdateDesk.For(_p) : null);
            if (_updNote != null && !_updNote.IsDisposed) { _updNote.ForeColor = Ui.Gray; _updNote.Text = L.T("catupd_ignored", n); }
        }

        public bool UpdatesShown { get { return _updPanel != null && _updPanel.Visible; } }

        public CatalogStrip CatalogStripControl { get { return _catStrip; } }

        // a catalogue search NOW, as if the code had just been scanned
        public void LookupCatalog()
        {
            // Clearing the last code makes the same barcode search again.
            _catLooked = null;
            CatalogLookup(WhyScanned, false);
        }

        // the strip's apply, pressed from code
        public bool ApplyCatalogNow()
        {
            if (_catStrip == null || !_catStrip.ApplyShown) return false;
            ApplyCatalog();
            return true;
        }

        // A PREVIEW from the receipt: the same 'filled from the catalogue'
        // panel the barcode scan leaves - for a NEW product the receipt's
        // values land now (what a scan of it would have done)
        public void PreviewCatalog(CatalogItem it, byte[] pictureFile)
        {
            if (_catStrip == null || it == null) return;
            _catPreview = true;
            // Marking the preview's code as already looked up keeps the typing timer and Enter
            // from replacing the preview.
            _catLooked = _barcode.Text.Trim();   // the preview's own code: no search for it behind the panel
            _catStripPic = pictureFile;
            if (_addMode)
            {
                // A new product takes the preview's values at once. An existing one only gets the
                // apply button.
                FillFromCatalog(it, false);
                _catStrip.ShowFound(it, L.T("cat_lookup_filled"), false, null);
            }
            else
            {
                _catStrip.ShowFound(it, CatalogSub(it), true, delegate { ApplyCatalog(); });
            }
            _catStrip.SetPicture(pictureFile);
            StripVisible(true);
        }

        private void BuildCatalogStrip()
        {
            _catStrip = new CatalogStrip();
            _catRow = _t.RowCount++;
            _t.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));   // none visible
            _t.Controls.Add(_catStrip, 0, _catRow);
            _t.SetColumnSpan(_catStrip, 2);
            _catStrip.Visible = false;
            _catTimer = new Timer();
            // The settle delay is 700 ms. Each keystroke restarts it, so one lookup runs after
            // typing stops.
            _catTimer.Interval = 700;   // a scanner ends with Enter; this is for typing
            _catTimer.Tick += delegate { _catTimer.Stop(); CatalogLookup(WhyTyped, false); };
            _barcode.TextChanged += delegate
            {
                // _catTimer is null after the form closed. A late TextChanged then does nothing.
                if (_catTimer != null) { _catTimer.Stop(); _catTimer.Start(); }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // THE SUGGESTIONS FIRST: the search would replace the
            // panel the suggestions left
            if (_catStrip != null && !_addMode && !ShowUpdatesInline() && _barcode.Text.Trim().Length > 0)
                CatalogLookup(WhyOpened, false);
            // arriving from the '#code' price screen, the cursor
            // starts on the price. Only when the price is still blank - an
            // EXISTING product must keep showing what it was saved with.
            if (_offerNext && _p.Price <= 0 && _price != null && _price.Visible)
            {
                _price.Focus();
                _price.SelectAll();
            }
        }

        private void StripVisible(bool on)
        {
            if (_catStrip == null) return;
            int h = on ? 66 : 0;
            // Returns early when nothing changes, so FitHeight does not resize the window for
            // every lookup.
            if ((int)_t.RowStyles[_catRow].Height == h && _catStrip.Visible == on) return;
            _t.RowStyles[_catRow].Height = h;
            _catStrip.Visible = on;
            FitHeight();
        }

        private void ClearStrip()
        {
            if (_catStrip == null) return;
            _catStrip.Clear();
            _catPicWanted = false;
            StripVisible(false);
        }

        // the window as tall as its rows, up to 700
        private void FitHeight()
        {
            int needed = 0;
            foreach (RowStyle r in _t.RowStyles) needed += (int)r.Height;
            // The width is fixed at 660, and the height is the rows plus 40, capped at 700.
            // Example: twelve 48 px rows plus the 64 px bar make 640, giving 680. A taller form is
            // capped and scrolls, since AutoScroll is on.
            ClientSize = new Size(660, Math.Min(700, needed + 40));
        }

        // the strip's button and F2: the catalogue's values into this window
        private void ApplyCatalog()
        {
            // Found is the strip state that carries an Item. Any other state has nothing to
            // apply.
            if (_catStrip == null || _catStrip.Mode != CatalogStrip.Found || _catStrip.Item == null) return;
            CatalogItem it = _catStrip.Item;
            // apply=true lets the catalogue picture replace a picture the cashier picked by hand.
            FillFromCatalog(it, true);
            _catStrip.ShowFound(it, L.T("cat_applied"), false, null);
        }

        // ONE lookup, three triggers: 0 = barcode typed (with a settle), 1 =
        // Enter (search NOW), 2 = the box opened with the barcode in it.
        private void CatalogLookup(int why, bool again)
        {
            if (_catStrip == null || IsDisposed || _catPreview) return;
            if (_catTimer != null) _catTimer.Stop();
            string now = _barcode.Text.Trim();
            if (again)
            {
                // A late result is used only if the box still holds the code it was started for.
                if (now != _catLooked) return;   // the cashier kept typing - that result is old
                // The retry keeps the first call's trigger, so an opened box stays quiet.
                why = _catWhy;
            }
            else
            {
                // A repeated code is skipped, except for WhyScanned, which always searches again.
                // Enter, the preview and the turn-on buttons rely on that.
                if (now == _catLooked && why != WhyScanned) return;   // the same code - nothing new to show
                _catLooked = now;
                _catWhy = why;
                _catWaited = false;
            }
            bool quiet = why == WhyOpened;   // a box that opens shows the strip only when the catalogue has something for it

            // Codes under 3 characters, and restricted ranges, are never looked up.
            if (now.Length < 3 || BarcodeGen.IsRestricted(now)) { ClearStrip(); return; }
            // a code another product already owns is that product's door, not a
            // new product for the catalogue to fill in
            if (ProductIO.BarcodeOwner(now, Store.Products, _p) != null) { ClearStrip(); return; }

            // THE CATALOGUE-NOT-SHARING SIGN: the shop owner's word, never the software's own guess
            if (!CatalogAccess.Sharing)
            {
                // Runs on every lookup while sharing is off, even a quiet one.
                CatalogAccess.Enforce();
                if (quiet) { ClearStrip(); return; }
                _catStrip.ShowNotSharing(delegate
                {
                    if (CatalogAccess.AskTurnOn(this)) { _catLooked = null; CatalogLookup(WhyScanned, false); }
                }, delegate
                {
                    CatalogAccess.OpenBackupTab(this);
                    if (CatalogAccess.Sharing) { _catLooked = null; CatalogLookup(WhyScanned, false); }
                });
                StripVisible(true);
                return;
            }

            CatalogItem it;
            if (!CatalogIndex.Loaded)
            {
                // Set only by the callback below. Reaching here with the index still not loaded
                // means the load failed.
                if (_catWaited)   // already waited for: the index failed to load
                {
                    if (quiet) { ClearStrip(); return; }
                    string failed = CatalogIndex.LastError;
                    // An empty LastError falls back to a generic message, so the line is never
                    // blank.
                    _catStrip.ShowStatus(L.T("cat_lookup_failed", failed.Length > 0 ? failed : L.T("catalog_err_bad")), Ui.Red);
                    StripVisible(true);
                    return;
                }
                // a box that opened stays quiet while there is no cached catalogue
                if (quiet && !Catalog.Cached) { ClearStrip(); return; }
                if (!quiet) { _catStrip.ShowStatus(L.T(Catalog.Cached ? "cat_lookup_loading" : "cat_lookup_downloading"), Ui.Gray); StripVisible(true); }
                // The code is captured now. The callback compares it, because the box may hold
                // another code by then.
                string waitFor = now;
                CatalogIndex.EnsureAsync(delegate
                {
                    try
                    {
                        if (IsDisposed || !IsHandleCreated) return;
                        BeginInvoke(new MethodInvoker(delegate
                        {
                            if (_barcode.Text.Trim() != waitFor) return;   // the cashier moved on
                            // Marks the wait as done, so a second unloaded index shows the failure
                            // instead of waiting again.
                            _catWaited = true;
                            // again=true keeps _catLooked as it is, which lets the stale-code test
                            // above work.
                            CatalogLookup(quiet ? WhyOpened : WhyScanned, true);
                        }));
                    }
                    catch (Exception ex) { Store.Log(ex); }
                });
                return;
            }
            // The index is loaded, so this call only refreshes it in the background. Find uses the
            // copy already loaded.
            CatalogIndex.EnsureAsync(null);   // an index read earlier is refreshed in the background
            it = CatalogIndex.Find(now);
            if (it == null)
            {
                if (quiet) { ClearStrip(); return; }
                _catStrip.ShowStatus(L.T("cat_lookup_none"), Ui.Gray);
                StripVisible(true);
                return;
            }
            // a box that opened on a product the catalogue has nothing more for gets no strip
            if (quiet && !CatalogDiffers(it)) { ClearStrip(); return; }
            _catPicWanted = false;
            _catPicForce = false;
            // Any picture from an earlier code is dropped, so it cannot be applied to this item.
            _catStripPic = null;
            // Only a new product whose name is blank, or still the name the catalogue filled in,
            // is filled automatically. An existing product or a typed name gets the apply button
            // instead.
            if (!_addMode ? false : Fmt.IsBlank(_name.Text) || _name.Text.Trim() == _catAutoName)
            {
                FillFromCatalog(it, false);
                _catStrip.ShowFound(it, L.T("cat_lookup_filled"), false, null);
            }
            else
            {
                _catStrip.ShowFound(it, CatalogSub(it), true,
                    delegate { ApplyCatalog(); });
            }
            _catStrip.SetPicture(null);
            StripVisible(true);
            // The picture is fetched after the strip shows. CatalogPictureArrived checks the
            // item's barcode again.
            if (it.HasImage) CatalogPictureArrived(it.Barcode, CatalogIndex.Picture(it));
        }

        // the small grey line under a found catalogue item's name
        private static string CatalogSub(CatalogItem it)
        {
            string eng = it.EnglishLine;
            // The catalogue's category passes through CategoryKey, so the translated label matches
            // the app's categories.
            string cat = it.Category.Length > 0 ? L.Cat(ProductIO.CategoryKey(it.Category)) : "";
            if (eng.Length > 0 && cat.Length > 0) return eng + "  ·  " + cat;
            return eng + cat;
        }

        // whether the catalogue has something this product lacks:
        // another name, an alternative name, a picture or a description
        private bool CatalogDiffers(CatalogItem it)
        {
            string name, alt;
            CatalogNames(it, out name, out alt);
            // Compares with ProductIO.Same rather than !=, so the name box counts as differing
            // only by that rule.
            if (!ProductIO.Same(name, _name.Text)) return true;
            if (alt.Length > 0 && Fmt.IsBlank(_altName.Text)) return true;
            // Reads the stored image, not the box, so a picture chosen in this session is not
            // counted.
            if (it.HasImage && Fmt.IsBlank(_p.Image)) return true;
            return Fmt.IsBlank(_desc.Text) && it.EnglishLine.Length > 0;
        }

        private static void CatalogNames(CatalogItem it, out string name, out string alt)
        {
            // An item with no Arabic name uses the plain name and alternative name. An item with
            // one uses locale-aware names.
            if (it.NameAr.Trim().Length == 0)
            {
                name = it.Name; alt = it.NameAlt;
                return;
            }
            name = it.NameIn(L.Locale);
            alt = it.OtherName(L.Locale);
            if (name.Length == 0) name = it.Name;
            // An alternative name equal to the main name is dropped, so it is not shown twice.
            if (alt == name) alt = "";
        }

        // the catalogue's values into the boxes the cashier sees.
        // For a NEW product the category is the best guess a typed name
        // ever gets, so it follows the catalogue (and the flagged kitchen
        // lines turn their own switch on).
        private void FillFromCatalog(CatalogItem it, bool apply)
        {
            string name, alt;
            CatalogNames(it, out name, out alt);
            _name.Text = name;
            // The alternative name fills only an empty box. The main name is always replaced.
            if (alt.Length > 0 && Fmt.IsBlank(_altName.Text)) _altName.Text = alt;
            // Remembering the filled name lets a later scan replace it, while a name the cashier
            // typed is kept.
            if (_addMode) _catAutoName = name;   // this text is OURS - a new lookup may still replace it
            if (it.Category.Length > 0)
            {
                string k = ProductIO.CategoryKey(it.Category);
                _cat.Text = L.Cat(k);
                // Only a new product takes the cook flag the category implies. An existing product
                // keeps its own.
                if (_addMode) _cook.Checked = Store.InferCook(k);
            }
            // The description, too, fills only an empty box.
            if (Fmt.IsBlank(_desc.Text) && it.EnglishLine.Length > 0) _desc.Text = it.EnglishLine;
            if (it.HasImage)
            {
                _catPicForce = apply;   // an apply replaces even a hand-picked picture
                // A picture that already arrived is taken now. Otherwise the flag makes
                // CatalogPictureArrived take it when it comes.
                if (_catStripPic != null) TakeCatalogPicture(_catStripPic);
                else _catPicWanted = true;
            }
        }

        private void CatalogPictureArrived(string barcode, byte[] path)
        {
            // The picture is ignored unless the strip still shows the item it was fetched for.
            if (_catStrip == null || _catStrip.Item == null || _catStrip.Item.Barcode != barcode || path == null) return;
            _catStripPic = path;
            _catStrip.SetPicture(path);   // the CHOICE waits for the cashier
            if (_catPicWanted) TakeCatalogPicture(path);
        }

        // the catalogue's own picture: it replaces a hand-picked one only
        // when the cashier pressed apply
        private bool _handPicked;   // ChooseImage / camera - the cashier's own picture
        private void TakeCatalogPicture(byte[] path)
        {
            _catPicWanted = false;
            // A picture the cashier chose by hand survives an automatic fill. Only an explicit
            // apply (_catPicForce) replaces it.
            if (_handPicked && !_catPicForce) return;
            _catPic = path;
            if (_image != null) _image.Text = L.T("cat_pic_label");
        }

        private string _catAutoName = "";   // the name the CATALOGUE filled in

        // The common values of a selection - a value every product shares
        // opens as it is; one that differs opens BLANK, because that is
        // what 'leave empty to keep' has to look like on a box.
        private static Product Common(List<Product> list, List<string> mixed)
        {
            // The first product is the reference, and every field is compared against it. The list
            // must not be empty.
            Product a = list[0];
            Product c = new Product();
            // The Id is copied so the form has one, but the form's Save path for a selection
            // writes only to the listed products.
            c.Id = a.Id;                 // never saved from here
            c.Category = a.Category;
            c.Description = a.Description;
            c.Price = a.Price;
            c.SalePrice = a.SalePrice;
            c.Price2 = a.Price2;
            c.Cost = a.Cost;
            c.Unit = a.Unit;
            c.ByWeight = a.ByWeight;
            c.Stock = a.Stock;
            c.Par = a.Par;
            c.Expiry = a.Expiry;
            c.Modifiers = a.Modifiers;
            c.Image = a.Image;
            c.EtaCode = a.EtaCode;
            c.Active = a.Active;
            c.Cook = a.Cook;
            foreach (Product p in list)
            {
                // With no list to fill, the loop stops at once. Only the reference values are
                // returned.
                if (mixed == null) break;
                // Each key is recorded once, the first time any product differs from the first
                // one. Comparing the first product with itself never marks a key.
                Mark(mixed, "cat", p.Category != a.Category);
                Mark(mixed, "desc", p.Description != a.Description);
                Mark(mixed, "price", p.Price != a.Price);
                Mark(mixed, "sale", p.SalePrice != a.SalePrice);
                Mark(mixed, "price2", p.Price2 != a.Price2);
                Mark(mixed, "cost", p.Cost != a.Cost);
                Mark(mixed, "unit", p.Unit != a.Unit);
                Mark(mixed, "byweight", p.ByWeight != a.ByWeight);
                Mark(mixed, "stock", p.Stock != a.Stock);
                Mark(mixed, "par", p.Par != a.Par);
                Mark(mixed, "expiry", p.Expiry != a.Expiry);
                Mark(mixed, "modifiers", p.Modifiers != a.Modifiers);
                Mark(mixed, "image", p.Image != a.Image);
                Mark(mixed, "eta", p.EtaCode != a.EtaCode);
                Mark(mixed, "active", p.Active != a.Active);
                Mark(mixed, "cook", p.Cook != a.Cook);
            }
            return c;
        }
        private static void Mark(List<string> mixed, string key, bool differs)
        { if (differs && !mixed.Contains(key)) mixed.Add(key); }

        // The extra boxes a selected product owns - they are saved with
        // the same values whenever the field is given
        private static List<Product> VariantsOf(List<Product> list)
        {
            List<Product> v = new List<Product>();
            foreach (Product p in list)
            {
                if (p.IsVariant) continue;
                // Only the variants of parents in the selection are collected. Ones already
                // selected, or already collected through another parent, are skipped.
                foreach (Product c in Store.Variants(p.Id))
                    if (!list.Contains(c) && !v.Contains(c)) v.Add(c);
            }
            return v;
        }

        private void SetupMulti(int n)
        {
            // Name, barcode and alternative name are shared by no selection. They are locked and
            // never tracked, so a save never writes them.
            _name.Text = L.T("multi_title", n);
            _name.ReadOnly = true; _name.ForeColor = Ui.Gray;
            _barcode.Text = "—";
            _barcode.ReadOnly = true; _barcode.ForeColor = Ui.Gray;
            _altName.Text = "—";
            _altName.ReadOnly = true; _altName.ForeColor = Ui.Gray;
            Track("cat", _cat, false);
            Track("desc", _desc, false);
            Track("price", _price, true);
            Track("sale", _salePrice, true);
            Track("price2", _price2, true);
            Track("cost", _cost, true);
            Track("unit", _unit, false);
            Track("stock", _stock, false);
            Track("par", _par, false);
            Track("expiry", _expiry, false);
            Track("modifiers", _modifiers, false);
            if (_modSummary != null) ShowModSummary();
            Track("image", _image, false);
            Track("eta", _etaCode, false);
            TrackCheck("byweight", _byWeight);
            TrackCheck("active", _active);
            TrackCheck("cook", _cook);
        }

        private void Track(string key, Control c, bool price)
        {
            if (c == null) return;
            if (_mixedKeys.Contains(key))
            {
                // A differing field opens blank. Its starting value is recorded after the
                // clearing, so only a typed value counts as a change.
                c.Text = "";
                _mixed.Add(c);
                // A BOX SAYS 'SEVERAL VALUES', 'PRICES' ONLY
                // FOR A PRICE
                string cue = L.T(price ? "multi_prices" : "multi_values");
                if (c is TextBox) MainForm.SetCue((TextBox)c, cue); else SetComboCue(c, cue);
            }
            // Every tracked box is remembered as shown. Changed compares against this and never
            // against the products.
            _initial[c] = c.Text.Trim();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr SendMessageCue(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private void TrackCheck(string key, CheckBox c)
        {
            if (c == null) return;
            if (_mixedKeys.Contains(key))
            {
                // A differing tick opens half-checked. Leaving it that way keeps each product's
                // own value.
                c.ThreeState = true;
                c.CheckState = CheckState.Indeterminate;
                _mixed.Add(c);
            }
            // A checkbox counts as changed only when its state moves away from the one shown,
            // including away from the half-checked state.
            _initialCheck[c] = c.CheckState;
        }

        private bool Changed(Control c)
        {
            if (c == null || !_initial.ContainsKey(c)) return false;
            string now = c.Text.Trim();
            // A box that opened blank for differing values is a change as soon as it holds any
            // text.
            if (_mixed.Contains(c)) return now.Length > 0;
            return now != _initial[c];
        }
        private bool Changed(CheckBox c)
        {
            if (c == null || !_initialCheck.ContainsKey(c)) return false;
            return c.CheckState != _initialCheck[c];
        }

        // The editor's own text cue for a dropdown (the ComboBox CueBanner),
        // since a ComboBox has no SetCue of its own
        private static void SetComboCue(Control combo, string text)
        {
            // 0x1703 is the combo box cue-banner message. The handle is read now, and the message
            // is sent again whenever a new handle is created, since a recreated handle would lose
            // the cue.
            try { SendMessageCue(combo.Handle, 0x1703, IntPtr.Zero, text); } catch { }
            combo.HandleCreated += delegate
            { try { SendMessageCue(combo.Handle, 0x1703, IntPtr.Zero, text); } catch { } };
        }

        private void SaveMany()
        {
            List<Product> list = _many;
            List<Product> vars = VariantsOf(list);
            List<Product> price = new List<Product>(list);   // the selection and its variants
            price.AddRange(vars);
            // Fields reach different groups. Category, unit, by-weight, modifiers, active and cook
            // always go to the variants too. The four prices reach them only when ticked.
            // Description, par, expiry, ETA code, picture and stock stay with the selection.
            List<Product> prices = _priceVariants != null && _priceVariants.Checked ? price : list;   // the price reaches the VARIANTS only when the cashier asked for it
            List<Product> touched = new List<Product>();
            DateTime exp = DateTime.MinValue;
            // The date is checked before any product is written, so a bad date leaves the whole
            // selection untouched.
            if (Changed(_expiry))
            {
                exp = Fmt.ParseDate(_expiry.Text);
                if (!Fmt.IsBlank(_expiry.Text) && exp == DateTime.MinValue)
                { BigMsg.Info(this, L.T("bad_date")); return; }
            }
            if (Changed(_modifiers))
            {
                string bad = Modifiers.Validate(_modifiers.Text);
                if (bad != null) { BigMsg.Info(this, bad); return; }
            }
            // Each changed numeric box is checked before any write. A bad one is focused and
            // selected, and nothing is saved.
            foreach (TextBox b in new TextBox[] { _price, _salePrice, _price2, _cost, _stock, _par })
            {
                if (b != null && Changed(b) && !Fmt.IsBlank(b.Text) && Fmt.ParseMoney(b.Text, decimal.MinValue) == decimal.MinValue)
                { BigMsg.Info(this, L.T("bad_number", b.Text.Trim())); b.Focus(); b.SelectAll(); return; }
            }
            string key = null;
            if (Changed(_cat))
            {
                key = _cat.Text.Trim();
                // A blank category saves as "General".
                if (key.Length == 0) key = "General";
                foreach (string ck in _catKeys)
                    if (L.Cat(ck) == key) { key = ck; break; }
                // A category typed in the current language is saved under its stored key, so it
                // keeps translating.
                foreach (string catKey in new string[] { "Food", "Beverages", "Snacks", "Sweets", "Essentials", "General" })
                    if (key == L.Cat(catKey)) { key = catKey; break; }   // typed in any language - saved as the one word
                if (!_catKeys.Contains(key))
                    key = L.CatWord(key) ?? key;
            }
            if (key != null)
                foreach (Product p in price) { p.Category = key; Touch(touched, p); }
            if (Changed(_desc))
                foreach (Product p in list) { p.Description = _desc.Text.Trim(); Touch(touched, p); }
            if (Changed(_price))
            {
                decimal v = Fmt.ParseMoney(_price.Text, 0);
                foreach (Product p in prices) { p.Price = v; Touch(touched, p); }
            }
            if (Changed(_salePrice))
            {
                decimal v = Fmt.ParseMoney(_salePrice.Text, 0);
                foreach (Product p in prices) { p.SalePrice = v; Touch(touched, p); }
            }
            if (Changed(_price2))
            {
                decimal v = Fmt.ParseMoney(_price2.Text, 0);
                foreach (Product p in prices) { p.Price2 = v; Touch(touched, p); }
            }
            if (Changed(_cost))
            {
                decimal v = Fmt.ParseMoney(_cost.Text, 0);
                foreach (Product p in prices) { p.Cost = v; Touch(touched, p); }
            }
            if (Changed(_unit))
                foreach (Product p in price) { p.Unit = _unit.Text.Trim(); Touch(touched, p); }
            if (Changed(_byWeight))
                foreach (Product p in price) { p.ByWeight = _byWeight.Checked; Touch(touched, p); }
            bool stockNow = Changed(_stock);
            // Text that does not parse gives a stock of 0.
            decimal newStock = stockNow ? Fmt.ParseQty(_stock.Text, 0) : 0;
            // Stock products are marked touched now, before the other fields. The stock itself is
            // written last, through SetStock.
            if (stockNow) foreach (Product p in list) Touch(touched, p);   // the stock itself is set per product below
            if (Changed(_par))
            {
                decimal v = Fmt.ParseQty(_par.Text, 0);
                // Par is truncated for a product not sold by weight. Example: 2.7 becomes 2, while
                // a weighed product keeps 2.7.
                foreach (Product p in list) { p.Par = p.ByWeight ? v : Math.Truncate(v); Touch(touched, p); }
            }
            if (Changed(_expiry))
                foreach (Product p in list) { p.Expiry = exp; Touch(touched, p); }
            if (Changed(_modifiers))
                foreach (Product p in price) { p.Modifiers = _modifiers.Text.Trim(); Touch(touched, p); }
            if (Changed(_etaCode))
                foreach (Product p in list) { p.EtaCode = _etaCode.Text.Trim(); Touch(touched, p); }
            if (Changed(_active))
                foreach (Product p in price) { p.Active = _active.Checked; Touch(touched, p); }
            if (Changed(_cook))
                foreach (Product p in price) { p.Cook = _cook.Checked; Touch(touched, p); }
            // the same picture to every chosen product - a COPY each, so one
            // deleted later never takes the others with it
            if (_imageSrc != null)
            {
                foreach (Product p in list)
                {
                    try { p.Image = SaveProductImage(_imageSrc, p.Id); Touch(touched, p); CloudLink.NotePicture(p.Id); }
                    catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
                }
            }
            else if (Changed(_image))
                foreach (Product p in list) { p.Image = _image.Text.Trim(); Touch(touched, p); }
            if (stockNow)
                foreach (Product p in list)
                    if (!DishDesk.IsDish(p))   // a DISH keeps the INGREDIENTS' stock - one number never holds both
                    Store.SetStock(p, p.ByWeight ? newStock : Math.Truncate(newStock), "edit", "editor: several products");
            foreach (Product p in list)
                if (!p.IsVariant && touched.Contains(p)) Store.SyncVariants(p);
            // Counts the selected products changed plus any variants a field reached.
            _multiCount = touched.Count;   // only what actually changed - the grid speaks to the cashier from this
            DialogResult = DialogResult.OK;   // the caller reloads
        }
        private static void Touch(List<Product> touched, Product p)
        { if (!touched.Contains(p)) touched.Add(p); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Enter - save & add another / save & next
            if (keyData == (Keys.Control | Keys.Enter)
                && (_addMode || _offerNext)) { SaveClicked(true); return true; }
            if (_catStrip != null)
            {
                // F2 applies the catalogue's values
                if (keyData == Keys.F2 && _catStrip.ApplyShown) { ApplyCatalog(); return true; }
                // Enter in the barcode box searches NOW, not after the settle
                if (keyData == Keys.Enter && _barcode.Focused)
                {
                    string code = _barcode.Text.Trim();
                    // Enter is taken only for a code not yet looked up. A second Enter on the same
                    // code falls through to the accept button and saves.
                    if (code.Length > 0 && code != _catLooked)
                    {
                        CatalogLookup(WhyScanned, false);
                        // The strip filled a new product itself and offers no apply, so the
                        // cashier moves straight on to the price.
                        if (_addMode && _catStrip.Mode == CatalogStrip.Found && !_catStrip.ApplyShown)
                        {
                            // the catalogue filled the product in - the cursor
                            // goes to the price he still has to put next to it
                            _price.Focus();
                            _price.SelectAll();
                        }
                        return true;
                    }
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // the window's own lookup timer goes with it
            if (_catTimer != null) { _catTimer.Stop(); _catTimer.Dispose(); _catTimer = null; }
        }

        // The cost field shows what the recipe says and cannot be typed away
        // from a recipe that is still there - the cashier edits the recipe.
        private void ShowRecipeCost()
        {
            // The cost is recomputed from every product's current cost.
            _cost.Text = Fmt.Money(Recipes.CostOf(Store.Products, _p));
            _cost.ReadOnly = true;
            _cost.ForeColor = Ui.Gray;
            MainForm.SetCue(_cost, L.T("recipe_from"));
        }

        // one kind: its word on the radio, what it means as the tooltip
        private static RadioButton KindRadio(string text, string help)
        {
            RadioButton r = new RadioButton();
            r.Text = text;
            r.Font = Ui.F(11);
            r.AutoSize = true;
            r.Margin = new Padding(0, 3, 18, 3);
            new ToolTip().SetToolTip(r, help);
            return r;
        }

        // THE KIND CHANGE - 'sold as it is' on a product with a recipe asks
        // first, since saving it removes the recipe; a cancel goes back to
        // the kind that was shown.
        private void KindChanged()
        {
            if (_kindNormal == null) return;
            // The question is asked once per move onto "sold as it is". The flag keeps it from
            // being asked again while the radio stays there.
            if (_kindNormal.Checked && Recipes.HasRecipe(_p) && !_kindNormalAsked)
            {
                _kindNormalAsked = true;
                if (!BigMsg.Confirm(this, L.T("kind_normal_clears")))
                {
                    // The flag is cleared before the radio is reset. The reset fires KindChanged
                    // again, and that call takes the non-normal path.
                    _kindNormalAsked = false;
                    // back to what was on screen
                    if (_p.Ingredient) _kindIng.Checked = true; else _kindDish.Checked = true;
                    return;
                }
            }
            // Leaving "sold as it is" lowers the flag, so coming back asks again.
            if (!_kindNormal.Checked) _kindNormalAsked = false;
            ShowDish();
        }

        // the DISH: the kind of the box and, WITH A RECIPE, the
        // stock the ingredients can make.
        // WHILE the box IS A DISH the stock field shows that calculated
        // number and is LOCKED - one value with two copies would have no
        // clear winner.
        private void ShowDish()
        {
            if (_dishLine == null) return;
            bool dish = _kindDish != null && _kindDish.Checked;
            // A figure exists only for a dish with a recipe, the dish feature on, and not prepared
            // ahead. A prepared-ahead dish keeps its own stock.
            DishFigure fig = dish && DishDesk.On && !_p.PreparedAhead && Recipes.HasRecipe(_p) ? DishStock.Of(Store.Products, _p) : null;
            _dishLine.Text = fig != null ? DishStock.Line(fig) : (dish ? L.T("dish_add_ingredients") : "");
            _dishLine.ForeColor = fig != null && fig.Out ? Ui.Red : Ui.Text;
            if (_stock == null) return;
            if (fig != null)
            {
                // "-" is shown when the ingredients are not stock-tracked.
                _stock.Text = fig.Tracked ? Fmt.Qty(fig.CanMake) : "-";   // the line above says how many get made
                // The shown text is updated too, but DishNow keeps it from being saved in any
                // case.
                _stockShown = _stock.Text.Trim();
                _stock.ReadOnly = true;
                _stock.ForeColor = Ui.Gray;
                MainForm.SetCue(_stock, L.T("dish_from_ingredients"));
                if (_dishStockNote != null)
                {
                    string old = DishStock.OldLine(fig);
                    _dishStockNote.Text = DishStock.Refusal() + (old.Length > 0 ? "  ·  " + old : "");
                }
            }
            else if (_stock.ReadOnly)
            {
                // When the box stops being a dish, it returns to the product's stored stock, not
                // the calculated figure it showed.
                _stock.ReadOnly = false; _stock.ForeColor = Ui.Text; _stock.Text = Fmt.Qty(_p.Stock);
                // Reset, so returning to editable does not count as a stock edit.
                _stockShown = _stock.Text.Trim();   // back to EDITABLE, showing the product's own stock
                if (_dishStockNote != null) _dishStockNote.Text = "";
            }
        }

        // while the box is a DISH the stock field is LOCKED - its text is the
        // calculated figure, so the product's own stored stock never gets it.
        private bool DishNow { get { return _stock != null && _stock.ReadOnly; } }

        private static string RecipeSummary(Product p)
        {
            if (!Recipes.HasRecipe(p)) return L.T("recipe_none");
            return L.T("recipe_summary", Recipes.Parse(p.Recipe).Count, Fmt.Money(Recipes.CostOf(Store.Products, p)));
        }

        // The rules as words in the read-only summary box - an empty text
        // shows grey
        private void ShowModSummary()
        {
            if (_modSummary == null || _modifiers == null) return;
            string text = _modifiers.Text.Trim();
            // A box that opened blank for differing values shows the "several values" word instead
            // of an empty summary.
            bool mixed = text.Length == 0 && _mixed.Contains(_modifiers);   // the selection has its own cue
            _modSummary.Text = mixed ? L.T("multi_values") : ModifierEditorForm.Summary(text);
            _modSummary.ForeColor = text.Length == 0 ? Ui.Gray : Ui.Text;
        }
        private void Row(string label, Control c)
        {
            int r = _t.RowCount++;
            // Every row is 48 px unless the caller overwrites its style afterwards.
            _t.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            _t.Controls.Add(Ui.Lbl(label, 13, false, ContentAlignment.MiddleLeft), 0, r);
            c.Dock = DockStyle.Fill;
            _t.Controls.Add(c, 1, r);
        }
        private static TextBox Box(string value, float pt)
        {
            return new TextBox { Font = Ui.F(pt), Dock = DockStyle.Fill, Text = value };
        }
        private static TextBox Num(string value)
        {
            TextBox b = Box(value, 14);
            // Numbers read left to right even in a right-to-left language.
            b.RightToLeft = RightToLeft.No;
            return b;
        }
        // the field's own plus a touchscreen numpad button next to it
        private Control WithPad(TextBox box, bool decimals, string title)
        {
            TableLayoutPanel t = Ui.Table(2, 1);
            Ui.Cols(t, new float[] { -100, 150 });
            t.Controls.Add(box, 0, 0);
            Button pad = Ui.Btn("123", 11, Ui.LightGray, Ui.Text, delegate
                {
                    // The pad starts empty each time. A null answer leaves the box as it was.
                    decimal? v = NumPad.Ask(this, title, "", decimals, null, 0);
                    // Without decimals, the value is truncated to whole units. The three money
                    // boxes show in money format, and the others show as a quantity.
                    if (v != null) box.Text = decimals
                        ? (box == _price || box == _cost || box == _salePrice ? Fmt.Money(v.Value) : Fmt.Qty(v.Value))
                        : Fmt.Qty(Math.Truncate(v.Value));
                });
            pad.Dock = DockStyle.Fill;
            t.Controls.Add(pad, 1, 0);
            return t;
        }
        // the field's own plus any number of side buttons
        private static Control WithButtons(Control c, string[] texts, float[] widths, EventHandler[] clicks)
        {
            TableLayoutPanel t = Ui.Table(texts.Length + 1, 1);
            float[] cols = new float[texts.Length + 1];
            cols[0] = -100;
            for (int i = 0; i < texts.Length; i++) cols[i + 1] = widths[i];
            Ui.Cols(t, cols);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(3, 3, 6, 3);
            t.Controls.Add(c, 0, 0);
            for (int i = 0; i < texts.Length; i++)
            {
                Button b = Ui.Btn(texts[i], 11, Ui.LightGray, Ui.Text, clicks[i]);
                b.Dock = DockStyle.Fill;
                // Every button but the last keeps a right gap.
                if (i < texts.Length - 1) b.Margin = new Padding(0, 3, 6, 3);
                t.Controls.Add(b, i + 1, 0);
            }
            return t;
        }

        // A new category, typed now and usable right away - it is written
        // into the settings only when the cashier saves this product with it.
        private void NewCategory()
        {
            string name = TextPrompt.Ask(this, L.T("cat_new_title"), "");
            if (name == null) return;
            name = name.Trim();
            if (name.Length == 0) return;
            foreach (object o in _cat.Items)
                if (string.Equals(o.ToString(), name, StringComparison.CurrentCultureIgnoreCase))
                { _cat.Text = o.ToString(); _cat.Focus(); return; }
            // The new name is added only to this combo. SaveClicked maps it to a key, or keeps it
            // as typed.
            _cat.Items.Add(name);
            _cat.Text = name;
            _cat.Focus();
        }
        private static Control WithButton(Control c, string text, EventHandler click)
        {
            TableLayoutPanel t = Ui.Table(2, 1);
            Ui.Cols(t, new float[] { -100, 150 });
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(3, 3, 6, 3);
            t.Controls.Add(c, 0, 0);
            Button b = Ui.Btn(text, 11, Ui.LightGray, Ui.Text, click);
            b.Dock = DockStyle.Fill;
            t.Controls.Add(b, 1, 0);
            return t;
        }
        private void ChooseImage()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                UseImageFile(ofd.FileName);
            }
        }

        // One picture, wherever it came from - a file or the camera
        private void UseImageFile(string file)
        {
            // For a selection, only the source path is kept. SaveMany copies it to each product.
            // The box shows the bare file name.
            if (_multi) { _imageSrc = file; _image.Text = Path.GetFileName(file); return; }
            try
            {
                _imageSrc = file; _image.Text = Path.GetFileName(file);
                // A chosen picture marks the product hand-picked and drops any pending catalogue
                // picture, so one arriving late cannot take its place.
                _handPicked = true;   // OUR picture, not the catalogue's
                _catPic = null;    // a chosen picture replaces any catalogue one
                _catPicWanted = false;   // a late catalogue picture must not come back and replace this one
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
        }

        // take a picture with the device's own camera: the Windows
        // Camera app is opened, and the LATEST PHOTO IT SAVED is what the
        // product takes.
        private void TakePhoto()
        {
            // Only a known absence of a camera stops here. A check still running lets the camera
            // app open.
            if (CameraCheck.KnownNone) { BigMsg.Info(this, L.T("cam_not_found")); return; }
            // what is NEW from here on - a ONE-second backdate so a file saved
            // in the very same second is never missed
            DateTime since = DateTime.UtcNow.AddSeconds(-1);
            // The camera is opened through its protocol. Failing to start it shows a message
            // instead of the waiting window.
            try { Process.Start("microsoft.windows.camera:"); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Info(this, L.T("cam_no_app")); return; }

            // a small window that waits while the cashier takes the photo
            bool done;
            using (Form wait = new Form())
            {
                Ui.Setup(wait, false);
                wait.Text = L.T("cam_title");
                wait.BackColor = Ui.Panel;
                wait.ClientSize = new Size(520, 200);
                wait.Padding = new Padding(16);
                wait.ShowInTaskbar = false;
                TableLayoutPanel rows = Ui.Table(1, 2);
                Ui.Rows(rows, new float[] { -100, 60f });
                rows.Controls.Add(Ui.Lbl(L.T("cam_prompt"), 13, false, ContentAlignment.MiddleCenter), 0, 0);
                TableLayoutPanel bar = Ui.Table(2, 1);
                Ui.Cols(bar, new float[] { -62, -38 });
                Button use = Ui.Btn(L.T("cam_use"), 13, Ui.Green, Color.White,
                    new EventHandler(delegate { wait.DialogResult = DialogResult.OK; }));
                use.Dock = DockStyle.Fill;
                Button cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White,
                    new EventHandler(delegate { wait.DialogResult = DialogResult.Cancel; }));
                cancel.Dock = DockStyle.Fill;
                bar.Controls.Add(use, 0, 0);
                bar.Controls.Add(cancel, 1, 0);
                rows.Controls.Add(bar, 0, 1);
                wait.Controls.Add(rows);
                wait.CancelButton = cancel;
                // Only "use" goes on to look for a photo. Cancel or closing the window does
                // nothing.
                done = wait.ShowDialog(this) == DialogResult.OK;
            }
            if (!done) return;

            // No new photo since the moment above means nothing is used. An older photo never is.
            string photo = NewestCameraPhoto(since);
            if (photo == null) { BigMsg.Info(this, L.T("cam_no_photo")); return; }
            UseImageFile(photo);
        }

        // The latest image the Windows Camera app saved since a moment. The
        // app saves into the user's photo folder, and it says so nowhere the
        // software can read - so the common folders are looked through. No
        // folder means no camera pictures on this device at all.
        private static string NewestCameraPhoto(DateTime sinceUtc)
        {
            List<string> dirs = new List<string>();
            // Both the usual Pictures folder and one under the profile are tried. They may be the
            // same folder, and that does no harm.
            try { dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Camera Roll")); }
            catch { }
            try { dirs.Add(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures"), "Camera Roll")); }
            catch { }
            string best = null;
            DateTime bestTime = DateTime.MinValue;
            foreach (string dir in dirs)
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in Directory.GetFiles(dir))
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Only jpg, jpeg and png count. The check is case-insensitive.
                        if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") continue;
                        DateTime t = File.GetLastWriteTimeUtc(f);
                        // Files older than the start are skipped. An equal time keeps the file
                        // found first.
                        if (t < sinceUtc || t <= bestTime) continue;
                        best = f; bestTime = t;
                    }
                }
                catch (Exception ex) { Store.Log(ex); }
            }
            return best;
        }

        public static string SaveProductImage(string source, string id)
        {
            // The source is opened, resized and released. The product then uses its own png copy.
            using (Image img = Image.FromFile(source))
                return SaveProductImage(img, id);
        }

        // Shrunk to a thumbnail, stored next to the data under the
        // product's own id.
        public static string SaveProductImage(Image img, string id)
        {
            string dir = Path.Combine(Store.DataDir, "images");
            Directory.CreateDirectory(dir);
            // One file per product id, so a new picture overwrites that product's previous one.
            string file = id + ".png";
            // max 240px on the long side
            const int MaxSide = 240;
            // Only shrinks. Example: 960×480 gives scale 0.25, so 240×120, while a 200×100 image
            // stays at scale 1.
            float scale = Math.Min(1f, (float)MaxSide / Math.Max(img.Width, img.Height));
            using (Bitmap bmp = new Bitmap((int)(img.Width * scale), (int)(img.Height * scale)))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, 0, 0, bmp.Width, bmp.Height);
                }
                bmp.Save(Path.Combine(dir, file), System.Drawing.Imaging.ImageFormat.Png);
            }
            // The tile cache is told to forget the file, so it does not keep showing the old
            // picture under the same name.
            Ui.ForgetProductImage(file);   // overwriting a file the tile cache may still be holding
            return file;
        }

        private void SaveClicked(bool addAnother)
        {
            if (_multi) { SaveMany(); return; }
            if (Fmt.IsBlank(_name.Text))
            { BigMsg.Info(this, L.T("name_required")); return; }
            // With the expiry box hidden, the stored date is kept. A blank box parses to
            // DateTime.MinValue, meaning no expiry.
            DateTime exp = _expiry == null ? _p.Expiry : Fmt.ParseDate(_expiry.Text);
            if (_expiry != null && !Fmt.IsBlank(_expiry.Text) && exp == DateTime.MinValue)
            { BigMsg.Info(this, L.T("bad_date")); return; }
            string cat = _cat.Text.Trim(); if (cat.Length == 0) cat = "General";
            // a translated name saves as its key, so it goes on translating
            foreach (string k in _catKeys)
                if (L.Cat(k) == cat) { cat = k; break; }
            foreach (string k in new string[] { "Food", "Beverages", "Snacks", "Sweets", "Essentials", "General" })
                if (cat == L.Cat(k)) { cat = k; break; }
            if (!_catKeys.Contains(cat))
                cat = L.CatWord(cat) ?? cat;

            string code = _barcode.Text.Trim();
            // A barcode another product owns is never saved twice. Confirming cancels this edit
            // and hands that product back to the caller.
            Product dupCode = ProductIO.BarcodeOwner(code, Store.Products, _p);
            if (dupCode != null)
            {
                if (BigMsg.Confirm(this, L.T("dup_barcode", code, dupCode.Name)))
                { _openInstead = dupCode; DialogResult = DialogResult.Cancel; }
                return;
            }
            // Names are checked for duplicates under the same parent, and the same choice is
            // offered.
            Product dupName = ProductIO.NameOwner(_name.Text.Trim(), _p.Parent, _p);
            if (dupName != null)
            {
                if (BigMsg.Confirm(this, L.T("dup_name", dupName.Name, L.Cat(dupName.Category))))
                { _openInstead = dupName; DialogResult = DialogResult.Cancel; }
                return;
            }
            // THE PACK CODE: empty is fine; another product's pack
            // code or barcode is not, and neither is this product's own barcode
            string pc = _packBarcode != null ? _packBarcode.Text.Trim() : "";
            if (pc.Length > 0)
            {
                // A pack code must be free among the other products' pack codes and among all
                // barcodes. The barcode check passes no product to skip, so this product's own
                // barcode is caught too.
                Product pcDup = Packs.PackBarcodeOwner(Store.Products, pc, _p) ?? ProductIO.BarcodeOwner(pc, Store.Products, null);
                if (pcDup != null)
                {
                    BigMsg.Info(this, L.T("dup_pack_barcode", pc, pcDup.Name));
                    return;
                }
                if (pc == code)
                { BigMsg.Info(this, L.T("pack_barcode_same")); return; }
            }
            // the units per pack only when the box was filled in:
            // text that does NOT read as a number is refused
            if (_unitsPerPack != null && !Fmt.IsBlank(_unitsPerPack.Text)
                && Fmt.ParseQty(_unitsPerPack.Text, -1) < 0)
            { BigMsg.Info(this, L.T("bad_number", _unitsPerPack.Text.Trim())); return; }
            string variant = _modifiers != null ? Modifiers.Validate(_modifiers.Text) : null;
            if (variant != null) { BigMsg.Info(this, variant); return; }
            // the ETA CODE: typed, OR taken from a GS1 barcode when
            // left blank; only while the box is on the screen - with ETA off
            // the saved code is kept
            string eta = null;
            if (_etaCode != null)
            {
                eta = _etaCode.Text.Trim();
                // A blank ETA code is taken from a GS1 barcode outside the restricted ranges.
                if (eta.Length == 0 && Eta.CodeType(_barcode.Text.Trim()) == "GS1" && !BarcodeGen.IsRestricted(_barcode.Text)) eta = _barcode.Text.Trim();
                bool etaVariant = Store.Feature("feat_variants") && Store.HasVariants(_p);
                // Only a product with variants may save without an ETA code.
                if (eta.Length == 0 && !etaVariant)
                { BigMsg.Info(this, L.T("eta_code_required")); return; }
            }
            // Quantities go through the money parser too. This step only rejects text that does
            // not read as a number.
            foreach (TextBox b in new TextBox[] { _price, _cost, DishNow ? null : _stock, _par, _salePrice, _price2, _unitsPerPack })
                if (b != null && !Fmt.IsBlank(b.Text) && Fmt.ParseMoney(b.Text, decimal.MinValue) == decimal.MinValue)
                { BigMsg.Info(this, L.T("bad_number", b.Text.Trim())); b.Focus(); b.SelectAll(); return; }
            // the product as it stood before this save - see KeepUntouched below
            Product before = _addMode || _shown == null ? null : CloudMap.CopyProduct(_p);
            _p.Category = cat;
            _p.Name = _name.Text.Trim();
            _p.AltName = _altName.Text.Trim();
            _p.Description = _desc.Text.Trim();
            _p.Price = Fmt.ParseMoney(_price.Text, 0);
            _p.Barcode = _barcode.Text.Trim();
            // A product with a recipe always saves its recipe cost, whatever the box says.
            if (_cost != null) _p.Cost = _recipesOn && Recipes.HasRecipe(_p) ? Recipes.CostOf(Store.Products, _p) : Fmt.ParseMoney(_cost.Text, 0);
            // THE BOX KIND: 'ingredient' marks an ingredient,
            // and 'sold as it is' removes the recipe - the question for that
            // was already asked when the radio was pressed
            if (_ingredient != null) _p.Ingredient = _ingredient.Checked;
            if (_kindIng != null)
            {
                _p.Ingredient = _kindIng.Checked;
                // "Sold as it is" removes the recipe and the prepared-ahead mark. The tick is
                // cleared as well, so the line after it does not set the mark again.
                if (_kindNormal.Checked && Recipes.HasRecipe(_p))
                {
                    // 'sold as it is' = NOT a dish: no recipe, and not
                    // prepared ahead
                    _p.Recipe = "";
                    _p.RecipeMods = "";
                    _p.PreparedAhead = false;
                    if (_preparedAhead != null) _preparedAhead.Checked = false;
                }
            }
            // PREPARED AHEAD, as ticked
            if (_preparedAhead != null) _p.PreparedAhead = _preparedAhead.Checked;
            // blank and '0' both mean NO pack
            if (_unitsPerPack != null)
                _p.UnitsPerPack = Math.Max(0, Fmt.ParseQty(_unitsPerPack.Text, 0));
            // the pack's OWN code - only with a pack measure
            if (_packBarcode != null) _p.PackBarcode = _p.UnitsPerPack > 0 ? pc : "";
            bool byWeight = _byWeight != null && _byWeight.Checked;
            // the stock is written only when it was touched - and never for a
            // DISH, whose box shows the calculated figure
            bool stockTouched = _stock != null && !DishNow && (_addMode || _stockShown == null || _stock.Text.Trim() != _stockShown);
            decimal newStock = stockTouched
                ? (byWeight ? Fmt.ParseQty(_stock.Text, 0) : Math.Truncate(Fmt.ParseQty(_stock.Text, 0)))
                : 0;
            // stock and par are whole units - a weighed product keeps decimals
            if (_par != null) _p.Par = byWeight ? Fmt.ParseQty(_par.Text, 0) : Math.Truncate(Fmt.ParseQty(_par.Text, 0));
            _p.Active = _active.Checked;
            _p.Cook = _cook.Checked;
            _p.Expiry = exp;
            if (_salePrice != null) _p.SalePrice = Fmt.ParseMoney(_salePrice.Text, 0);
            if (_price2 != null) _p.Price2 = Fmt.ParseMoney(_price2.Text, 0);
            if (_unit != null)
            {
                _p.Unit = _unit.Text.Trim();
                _p.ByWeight = _byWeight.Checked;
            }
            if (_modifiers != null) _p.Modifiers = _modifiers.Text.Trim();
            // a catalogue picture, when there is one, is saved below instead
            if (_image != null && _catPic == null && _imageSrc == null) _p.Image = _image.Text.Trim();
            else if (_image != null && _catPic == null)
            {
                try { _p.Image = SaveProductImage(_imageSrc, _p.Id); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            }
            // a picture chosen here is noted, so the shop's copy of
            // the catalogue does not put another back over it
            if (_handPicked) CloudLink.NotePicture(_p.Id);
            if (eta != null) _p.EtaCode = eta;
            // the catalogue's picture, when it was taken
            if (_catPic != null)
            {
                try
                {
                    // A failed catalogue picture is logged, and the save still goes ahead.
                    _p.Image = CatalogNet.Keep(_catPic, _p.Id);
                    _catPic = null;
                    CloudLink.NotePicture(_p.Id);
                    CatalogAccess.OfferPictures(this);
                }
                catch (Exception ex) { Store.Log(ex); }
            }
            // fields left as they were shown are not saved back as a change
            if (before != null) CloudMap.KeepUntouched(_p, _shown, before);
            // The stock goes through SetStock last, so its movement is recorded with its reason.
            if (stockTouched) Store.SetStock(_p, newStock, "edit", _addMode ? "editor: new product" : "editor");
            _again = addAnother && _addMode;   // save & add another - the category stays
            _goNext = addAnother && _offerNext;   // save & next, ONLY on the '#code' price screen
            DialogResult = DialogResult.OK;   // the caller reloads the grid
        }
        private bool _again;
        private bool _goNext;
    }
}
