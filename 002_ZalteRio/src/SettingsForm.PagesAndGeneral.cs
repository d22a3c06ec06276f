using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    /// <summary>Settings form — tabs: General, Printer, Cash drawer, Features, Web, ETA, Tests, Backup.</summary>
    public partial class SettingsForm : Form
    {
        // Checker-code state for THIS open of the form: the code is re-rolled only
        // on opening or on the dealer's re-roll button, never on a tab switch.
        private string _checkerCode = "";
        /// <summary>
        /// Held beside _checkerCode so a code made for one dealer is not taken as valid for
        /// another; _checkerCodeUntil bounds how long it stands.
        /// </summary>
        private string _checkerCodeFor = "";       // the dealer the code was made for
        private DateTime _checkerCodeUntil = DateTime.MinValue;
        /// <summary>
        /// -1 until BuildGeneral runs; when the look row is not shown (no theme choice) it stays
        /// -1, so a comparison against it must allow for that.
        /// </summary>
        private int _lookAtOpen = -1;
        /// <summary>
        /// Index of the scale step selected when the page opened, kept so a save can tell whether
        /// the scale actually changed.
        /// </summary>
        private int _scaleAtOpen = -1;

        // Ports seen at the last detection, parallel to the Printer combo's items.
        private List<string> _portKeys = new List<string>();
        private List<string> _polePortKeys = new List<string>();
        private readonly List<int> _deviceCatalogueTiles = new List<int>();
        /// <summary>
        /// Created up front so it exists whenever the device pages are built.
        /// </summary>
        private CancellationTokenSource _devicesCancel = new CancellationTokenSource();
        private List<FoundDevice> _networkDevices = new List<FoundDevice>();
        private readonly List<KeyValuePair<Button, TabPage>> _navItems = new List<KeyValuePair<Button, TabPage>>();
        private readonly List<string> _payDriverCodes = new List<string>();
        private readonly List<string> _payQrModes = new List<string>();
        private readonly List<string> _payQrCodes = new List<string>();
        private readonly List<string> _scalePortKeys = new List<string>();
        private string _syncNote = "";

        public SettingsForm(int tab, bool productsOnly)
        {
            _productsOnly = productsOnly;
            Ui.Setup(this, true);       // apply the selected look before any control exists
            Text = productsOnly ? L.T("products") : L.T("settings");
            var root = Ui.Table(1, 2);
            Ui.Rows(root, -100f, 74f);
            root.Padding = new Padding(10);
            var quiet = Ui.Quiet && !productsOnly;
            _tabs = quiet ? new Ui.StriplessTabs() : new TabControl();
            _tabs.Dock = DockStyle.Fill;
            if (quiet) _tabs.Multiline = true;
            _tabs.Font = Ui.F(12, true);
            _tabs.ItemSize = new Size(138, 44);
            _tabs.SizeMode = TabSizeMode.Fixed;
            _tabs.RightToLeftLayout = L.IsRtl;

            if (!productsOnly) { Keyed(0, BuildGeneral); Keyed(1, BuildPrinter); Keyed(2, BuildDrawer); }
            var tProducts = new TabPage(L.T("tab_products"));
            _productsPanel = new ProductsPanel();
            tProducts.Controls.Add(_productsPanel);
            _tabs.TabPages.Add(tProducts);
            _keyed[3] = tProducts;
            // Keeps the pictures checkbox in step when pictures are switched from elsewhere while
            // this form is open; null-checked because a products-only open never builds that
            // checkbox.
            EventHandler picSync = delegate { if (_fImages != null) _fImages.Checked = Store.Settings.GetBool("feat_images", false); };
            CatalogAccess.PicturesSwitched += picSync;                 // follows checkers and the cloud switch
            // CatalogAccess.PicturesSwitched is a static event, so without this unhook it would
            // keep the disposed form alive and call into it.
            Disposed += delegate { CatalogAccess.PicturesSwitched -= picSync; };
            if (!productsOnly)
            {
                var tUsers = new TabPage(L.T("tab_users"));
                tUsers.Controls.Add(new UsersPanel());
                _tabs.TabPages.Add(tUsers);
                _keyed[4] = tUsers;
                Keyed(5, BuildFeatures); Keyed(6, BuildWeb);
                // The ETA page exists only under that invoicing scheme, so Page(7) returns null
                // everywhere else.
                if (EInvoice.Current is EtaScheme) Keyed(7, BuildEta);
                // Each page is keyed as it is added, so the TabXxx constants keep working even
                // when a conditional page such as ETA is missing and the positions shift.
                Keyed(8, BuildTests); Keyed(9, BuildBackup); Keyed(TabLicense, BuildLicense);
                BuildScale(); BuildEmail(); BuildSupport(); BuildIntegrate(); BuildLinkExtras(); BuildCloudTab(); BuildDevices(); BuildLoyalty(); BuildPayments(); BuildSync();
                BuildChecker();
                // Cloud mode: these pages are managed from the web, so each shows a note instead.
                if (Store.CloudMode)
                {
                    // Runs after every build so it replaces their content; ReplaceTab skips keys
                    // whose page was not built.
                    ReplaceTab(4, CloudNote(CT.T("web_only_users"), "team"));
                    ReplaceTab(6, CloudNote(CT.T("cloud_no_web"), ""));
                    ReplaceTab(9, CloudNote(CT.T("cloud_no_backup"), ""));
                    ReplaceTab(TabLicense, CloudNote(CT.T("cloud_no_license", CloudPlans.PlanName(CloudLink.Subscription.Plan, L.IsArabic), CT.Status(CloudLink.Subscription.Status)), "billing"));
                }
            }
            // Some locales have wider tab labels than the Arabic the sizes were measured
            // for; step down a half point at a time until every label fits a button.
            for (float sz = 12f; sz >= 9f; sz -= 0.5f)
            {
                // The loop tries 12, 11.5, ... down to 9 points and stops at the first size whose
                // widest label fits within ItemSize.Width less 10 pixels; at 9 it stops whatever
                // the width.
                var widest = 0;
                using (var test = Ui.F(sz, true))
                    foreach (TabPage t in _tabs.TabPages) widest = Math.Max(widest, TextRenderer.MeasureText(t.Text, test).Width);
                // With the 138-pixel items that leaves 128 pixels for a label; the "sz <= 9f" test
                // ensures the loop always settles on a font.
                if (widest <= _tabs.ItemSize.Width - 10 || sz <= 9f)
                {
                    // At 12 the font set above is left as it is, so no second font object is made.
                    if (sz < 12f) _tabs.Font = Ui.F(sz, true);
                    break;
                }
            }
            // In quiet mode the tabs have no strip of their own and are reached through the side
            // navigation, so that control goes into the grid in place of the tab control.
            root.Controls.Add(quiet ? (Control)BuildNav() : _tabs, 0, 0);

            var bar = Ui.Table(3, 1);
            Ui.Cols(bar, 220, 220, -100);
            if (productsOnly)
                bar.Controls.Add(Fill(Ui.Btn(L.T("close"), 14, Ui.Gray, Color.White, delegate { Close(); })), 0, 0);
            else
            {
                bar.Controls.Add(Fill(Ui.Btn(L.T("save"), 14, Ui.Green, Color.White, delegate { Save(); })), 0, 0);
                bar.Controls.Add(Fill(Ui.Btn(L.T("cancel"), 14, Ui.Gray, Color.White, delegate { Close(); })), 1, 0);
            }
            var path = Ui.Lbl(L.T("settings_file", Path.Combine(Store.DataDir, "settings.txt")), 9.5f, false, ContentAlignment.MiddleLeft);
            path.ForeColor = Ui.Gray;
            path.AutoEllipsis = true;
            path.Margin = new Padding(16, 0, 0, 0);
            // The settings-file path is left off in quiet mode; the bar's third column then stays
            // empty.
            if (!Ui.Quiet) bar.Controls.Add(path, 2, 0);
            root.Controls.Add(bar, 0, 1);
            Controls.Add(root);

            // Products-only opens ignore the requested tab; an unknown or hidden key gives null
            // and leaves the first page selected.
            var startPage = productsOnly ? null : Page(tab);
            if (startPage != null) _tabs.SelectedTab = startPage;
        }

        private readonly System.Collections.Generic.Dictionary<int, TabPage> _keyed = new System.Collections.Generic.Dictionary<int, TabPage>();

        /// <summary>Run a page's build and remember the page it added, keyed by the
        /// constant callers use to ask for it — so no caller depends on where a tab
        /// happens to sit in the order.</summary>
        private void Keyed(int key, MethodInvoker build)
        {
            var before = _tabs.TabCount;
            build();
            // Records a page only when the build really added one, so a build that returns early,
            // for a role that cannot see it, leaves no key. The page is assumed to be the first
            // one the build added.
            if (_tabs.TabCount > before) _keyed[key] = _tabs.TabPages[before];
        }

        /// <summary>The page to open for a TabXxx constant — the fixed pages for the
        /// negative keys, the recorded one for the keyed ones. Null if the
        /// page is not being shown (products-only, or a role that cannot see it).</summary>
        internal TabPage Page(int key)
        {
            if (key == -2) return _cloudPage;
            if (key == -3) return _devicesPage;
            if (key == -4) return _syncPage;
            if (key == -5) return _checkerPage;
            TabPage p;
            // The Contains check catches a page that was recorded but later taken out of the tab
            // control.
            if (!_keyed.TryGetValue(key, out p) || p == null || !_tabs.TabPages.Contains(p)) return null;
            return p;
        }

        /// <summary>Put one note on a tab, replacing what the build put there.</summary>
        private void ReplaceTab(int key, Control content)
        {
            var page = Page(key);
            if (page == null) return;
            // Clearing the controls removes them without disposing them.
            page.Controls.Clear();
            page.BackColor = Ui.Panel;
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
        }

        /// <summary>A button cell that fills its table cell with an even inset.</summary>
        private static Button Fill(Button b)
        {
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(0, 12, 12, 0);
            return b;
        }

        private TableLayoutPanel NewTab(string title)
        {
            var page = new TabPage(title);
            // The scroll panel is coloured too, since it fills the page and would otherwise show
            // its own background.
            page.BackColor = Ui.Panel;                 // tab pages default to a different grey
            var scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            scroll.BackColor = Ui.Panel;
            var t = Ui.Table(2, 1);
            Ui.Cols(t, -40, -60);
            // Docked to the top and auto-sized so the grid grows with its rows and the panel
            // scrolls, not the rows stretching.
            t.Dock = DockStyle.Top;
            t.AutoSize = true;
            t.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            t.Padding = new Padding(12, 12, 12, 24);
            // Set to zero so rows are counted only as the Add* helpers append them; each helper
            // takes the current RowCount as its own index.
            t.RowCount = 0;
            scroll.Controls.Add(t);
            page.Controls.Add(scroll);
            _tabs.TabPages.Add(page);
            return t;
        }

        /// <summary>Close a page's grid with an open row after its last content row, so
        /// the spare height is extra blank space rather than stretched content rows.</summary>
        private static void Finish(TableLayoutPanel t)
        {
            t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        }

        /// <summary>The help key of the next Add* control. Set first, because the
        /// control already added to the table must not be used to find it again
        /// (BUILD.md §102: a checkbox's own caption can be arbitrary text).</summary>
        private string Opt(string labelKey)
        {
            _optKey = labelKey;
            return L.T(labelKey);
        }

        private string TakeOpt()
        {
            var k = _optKey;
            _optKey = null;
            return k;
        }

        /// <summary>The plain-words 'why' sentence under a known setting — a whole span
        /// in its own grid row, so it wraps across the form instead of squeezing into
        /// the column beside it. Suppressed when the previous why had the same key.</summary>
        private void AddWhy(TableLayoutPanel t, string key)
        {
            var text = OptionHelp.Why(key);
            // Also skips a row whose key matches the last shown 'why', so two rows in a row that
            // share a key show one line; a null key gives no line.
            if (text == null || key == _lastWhyKey) return;
            _lastWhyKey = key;
            var row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            var w = new OptionWhy(text);
            RowFitter.Attach(t);
            t.Controls.Add(w, 0, row);
            t.SetColumnSpan(w, 2);
        }

        /// <summary>A row-supplied 'why' line for the Add*Row methods, which do not
        /// take an option key because their labels are computed per state.</summary>
        private void AddCue(TableLayoutPanel t, string text)
        {
            // Clears the last key so a keyed 'why' straight after a cue is still shown.
            _lastWhyKey = null;
            var row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            var w = new OptionWhy(text);
            RowFitter.Attach(t);
            t.Controls.Add(w, 0, row);
            t.SetColumnSpan(w, 2);
        }

        /// <summary>The row holding the most recently added field for a second line
        /// (the Password one) — stepping back over a 'why' row.</summary>
        private static int FieldRow(TableLayoutPanel t)
        {
            var last = t.RowCount > 0 ? t.GetControlFromPosition(0, t.RowCount - 1) : null;
            // Needs the 'why' row to carry the Tag "why"; with a single row there is nothing to
            // step back over.
            if (last == null || !"why".Equals(last.Tag) || t.RowCount <= 1) return t.RowCount - 1;
            return t.RowCount - 2;
        }

        /// <summary>A group heading above a set of rows.</summary>
        private void AddGroup(TableLayoutPanel t, string groupId)
        {
            var row = t.RowCount++;
            // The first row on a page is 46 pixels against 56 for later groups, as no rows sit
            // above it to keep apart.
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, row == 0 ? 46f : 56f));
            var g = new GroupHeader(L.T(groupId), OptionHelp.GroupIcon(groupId));
            if (row == 0) g.Margin = new Padding(0, 0, 0, 4);
            t.Controls.Add(g, 0, row);
            t.SetColumnSpan(g, 2);
            _lastWhyKey = null;          // a new group is new grounds for its own first 'why'
        }

        private void AddRow(TableLayoutPanel t, string label, Control c)
        {
            var key = TakeOpt();
            // A blank label gets no icon, and then no 'why' line either, because AddWhy is called
            // with a null key.
            var iconId = Fmt.IsBlank(label) ? null : OptionHelp.IconOf(key);
            var row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            // UseMnemonic is off below so an & in a shop or language name shows as itself.
            Label l = iconId != null ? (Label)new OptionLabel(iconId) : new WrapLabel();
            l.Text = label;
            l.Font = Ui.F(12.5f, false);
            l.ForeColor = Ui.Text;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.UseMnemonic = false;
            l.Dock = DockStyle.Fill;
            l.Margin = new Padding(2);
            RowFitter.Attach(t);
            t.Controls.Add(l, 0, row);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(4, 9, 4, 9);
            t.Controls.Add(c, 1, row);
            // TakeOpt has already cleared the key, so each Opt call applies to one Add* row only.
            AddWhy(t, iconId != null ? key : null);
        }

        private CheckBox AddCheck(TableLayoutPanel t, string label, bool value)
        {
            var key = TakeOpt();
            var iconId = OptionHelp.IconOf(key);
            var row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            RowFitter.Attach(t);
            var cb = new OptionCheck(iconId);
            cb.UseMnemonic = false;                      // a literal & in the caption is not a mnemonic
            cb.Font = Ui.F(12.5f, false);
            cb.Text = label;
            cb.Checked = value;
            cb.Dock = DockStyle.Fill;
            cb.Margin = new Padding(4, 4, 4, 0);
            t.Controls.Add(cb, 0, row);
            t.SetColumnSpan(cb, 2);
            AddWhy(t, iconId != null ? key : null);
            return cb;
        }

        /// <summary>A wrapping note row.</summary>
        private Label AddNote(TableLayoutPanel t, string text, int height)
        {
            var row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            var l = Ui.WrapLbl(text, 11f, false, ContentAlignment.MiddleLeft);
            l.ForeColor = Ui.Gray;
            l.Margin = new Padding(4);
            RowFitter.Attach(t);
            t.Controls.Add(l, 0, row);
            t.SetColumnSpan(l, 2);
            return l;
        }

        /// <summary>A wide banner row: a picture beside the given text control, in one
        /// place so the same explanation looks the same everywhere.</summary>
        private IllustrationBox AddBanner(TableLayoutPanel t, string illustration, Control text, int height)
        {
            var row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            IllustrationBox pic;
            var grid = IllustrationBox.Beside(illustration, 120, text, out pic);
            grid.Margin = new Padding(4, 4, 4, 10);
            t.Controls.Add(grid, 0, row);
            t.SetColumnSpan(grid, 2);
            return pic;
        }

        private static TextBox Text_(string value)
        {
            return new TextBox { Font = Ui.F(13f, false), Text = value };
        }

        /// <summary>A whole number shown on the page in the invariant format.
        /// RightToLeft.No because int formatting is invariant and a port must not
        /// end up mirrored.</summary>
        private static TextBox Num(int value)
        {
            var t = Text_(value.ToString(Fmt.Inv));
            t.RightToLeft = RightToLeft.No;
            return t;
        }

        private static ComboBox Combo(bool editable, params string[] items)
        {
            var c = new ComboBox();
            c.Font = Ui.F(13f, false);
            c.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            foreach (var i in items) c.Items.Add(i);
            return c;
        }

        /// <summary>A text box paired with a button in a cell. The button's width is
        /// measured from its own text rather than taken from a fixed number, so a
        /// longer translation is not clipped.</summary>
        private static Control WithButton(Control c, string text, EventHandler click)
        {
            var t = Ui.Table(2, 1);
            var b = Ui.Btn(text, 10f, Ui.LightGray, Ui.Text, click);
            // 130 is both the fallback if measuring throws and the least width; for instance a
            // text 150 pixels wide gives 178.
            var w = 130;
            try
            {
                // Measured with this button's own font, then padded for the button's
                // internal inset. Never wider than 260 either, so long text cannot
                // push the text box off the form.
                w = Math.Max(130, Math.Min(260, TextRenderer.MeasureText(text ?? "", b.Font).Width + 28));
            }
            catch { }
            Ui.Cols(t, -100, w);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(0, 0, 6, 0);          // breathing room between the text box and its button
            t.Controls.Add(c, 0, 0);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(0);
            t.Controls.Add(b, 1, 0);
            return t;
        }

        private static int Int(TextBox tb, int def)
        {
            int v;
            // Quick path for plain ASCII digits; anything else is tried as a quantity before the
            // default is used.
            if (int.TryParse(tb.Text.Trim(), out v)) return v;
            // Entered in another language or containing dots or spaces — accepted by
            // digits alone rather than silently reset to the default.
            var parsed = Fmt.ParseQty(tb.Text, decimal.MinValue);
            // Rounds to the nearest whole number; values outside the int range fall back to def
            // and do not overflow the cast.
            if (parsed != decimal.MinValue && parsed <= int.MaxValue && parsed >= int.MinValue) return (int)Math.Round(parsed);
            return def;
        }

        /// <summary>A percentage typed by a shopkeeper: on the page it is still a
        /// percentage, never "0.05". Accepts a trailing "%" or "٪", any digits, and
        /// falls back to the saved value so a slip is not a silent reset to zero.</summary>
        private static decimal Percent(string typed, string saved)
        {
            // -1 is the sign of a failed parse, since any real percentage is 0 or more.
            var v = Fmt.ParseMoney((typed ?? "").Replace("%", "").Replace("٪", ""), -1M);
            // Out of range or unreadable input falls back to the saved value, clamped to 0-100:
            // typing 150 with 12 saved gives 12, and an unreadable saved value gives 0.
            return v >= 0 && v <= 100 ? v : Math.Max(0M, Math.Min(100M, Fmt.ParseMoney(saved, 0M)));
        }

        private void BuildGeneral()
        {
            var s = Store.Settings;
            var t = NewTab(L.T("tab_general"));

            AddGroup(t, "og_shop");
            AddRow(t, Opt("shop_name"), _shop = Text_(s.Get("shop_name", "")));
            AddRow(t, Opt("set_shop_phone"), _shopPhone = Text_(s.Get("shop_phone", "")));
            _shopPhone.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("set_shop_address"), _shopAddress = Text_(s.Get("shop_address", "")));
            AddRow(t, Opt("brand"), WithButton(_brand = Text_(s.Get("brand", BrandPack.Name)), L.T("choose_logo"),
                delegate { ChooseLogo(); }));
            AddRow(t, Opt("receipt_header"), _header = Text_(s.Get("receipt_header", "")));
            AddRow(t, Opt("receipt_footer"), _footer = Text_(s.Get("receipt_footer", "")));
            AddRow(t, Opt("review_link"), _review = Text_(s.Get("review_link", "")));
            AddRow(t, Opt("currency"), _currency = Text_(s.Get("currency", "")));

            AddGroup(t, "og_lang_look");
            var langs = BrandPack.Languages;
            var names = new string[langs.Length];
            for (var i = 0; i < langs.Length; i++) names[i] = L.NativeName(langs[i]);
            AddRow(t, Opt("language"), _lang = Combo(false, names));
            // An unknown or missing language resolves to index -1, which Math.Max turns into the
            // first language in the list.
            _lang.SelectedIndex = Math.Max(0, Array.IndexOf(langs, L.Resolve(s.Get("language", ""))));
            if (BrandTheme.HasChoice)
            {
                var ids = BrandTheme.Ids;
                var names2 = new string[ids.Length];
                for (var i = 0; i < ids.Length; i++) names2[i] = Ui.ThemeName(ids[i]);
                AddRow(t, Opt("look"), _look = Combo(false, names2));
                _look.SelectedIndex = Math.Max(0, Array.IndexOf(ids, Ui.ThemeInForceId()));
                _lookAtOpen = _look.SelectedIndex;
            }
            var scaleNames = new string[ScreenScale.Steps.Length];
            for (var i = 0; i < scaleNames.Length; i++)
                scaleNames[i] = ScreenScale.Steps[i].ToString(Fmt.Inv) + " %";
            AddRow(t, Opt("scale_title"), _scale = Combo(false, scaleNames));
            _scale.RightToLeft = RightToLeft.No;
            // A saved scale that is not one of the steps goes to the first step in the same way.
            _scale.SelectedIndex = Math.Max(0, Array.IndexOf(ScreenScale.Steps, ScreenScale.Parse(s.Get("ui_scale", ""))));
            _scaleAtOpen = _scale.SelectedIndex;
            AddNote(t, L.T("scale_hint") + (s.GetBool("ui_scale_auto", false) ? " " + L.T("scale_auto") : ""), 46);
            var shop = StoreTypes.Find(s.Get("store_type", ""));
            var curShop = new TextBox { Font = Ui.F(13f, false), Text = shop != null ? shop.Name : L.T("store_type_none"), ReadOnly = true };
            AddRow(t, Opt("store_type"), WithButton(curShop, L.T("store_type_change"), delegate
            {
                var chosen = StoreTypePickForm.Run(this, false);
                if (chosen == null) return;
                var gap = TierGapDesk.PresetNote(chosen);
                if (!BigMsg.Confirm(this, StoreTypeChangeDesk.ConfirmText(chosen))) return;
                var theirs = StoreTypeChangeDesk.AskOthers(this, chosen);
                if (theirs == null) return;
                // The edits already on the form are applied and saved before the store type is
                // applied, so the preset is laid on top of them and not overwritten by a later
                // Save; a failure is logged and the change still goes ahead.
                try { Apply(); Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                StoreTypes.Apply(chosen, true);
                // The settings the user chose to switch off are written after the preset, so the
                // preset cannot turn them back on.
                foreach (var id in theirs) Store.Settings.Set(id, false);
                if (theirs.Count > 0) Store.Settings.Save();
                var summary = StoreTypes.Summary(chosen);
                BigMsg.Info(this, L.T("store_type_applied", chosen.Name,
                    summary.Length == 0 ? L.T("store_type_nothing") : summary) +
                    (gap.Length > 0 ? "\n\n" + gap : "") + StoreTypeChangeDesk.AlsoOffText(theirs));
                // The form closes because its controls still show the settings from before the
                // preset.
                Close();
            }));

            AddGroup(t, "og_selling");
            _askAmount = AddCheck(t, Opt("ask_amount"), s.GetBool("ask_amount", true));
            _hideOos = AddCheck(t, Opt("hide_out_of_stock"), s.GetBool("hide_out_of_stock", false));
            if (AltNamesInUse())
            {
                AddRow(t, Opt("alt_name_show"), _altNameShow = Combo(false,
                    L.T("alt_name_main"), L.T("alt_name_alt"), L.T("alt_name_both")));
                // If the saved mode is not in AltNames.Modes this gives -1, which leaves nothing
                // selected.
                _altNameShow.SelectedIndex = Array.IndexOf(AltNames.Modes, AltNames.Mode(s));
            }

            AddGroup(t, "og_alerts");
            // Three numbers a stock manager sets once: how long before a date badge turns
            // amber, and when the low-stock / rising-loss alerts fire. The two stock
            // figures only exist for a manager.
            AddRow(t, Opt("expiry_warn_days"), _expiryDays = Num(Store.ExpiryWarnDays()));
            if (StockAlertsDesk.Allowed)
            {
                AddRow(t, Opt("sta_s_rise"), _staRise = Num(StockAlertsDesk.RisePct));
                AddRow(t, Opt("sta_s_floor"), _staFloor = Num(StockAlertsDesk.FloorPct));
                AddRow(t, Opt("sta_s_slow_days"), _staSlow = Num(StockAlertsDesk.SlowDays));
            }

            AddGroup(t, "og_updates");
            _updateCheck = AddCheck(t, Opt("update_check"), s.GetBool("update_check", true));

            AddGroup(t, "og_tills");
            AddNote(t, L.T("link_intro"), 112);
            // The rows below are still added when the licence does not allow linking; Locked only
            // marks the group.
            if (!License.Allows("link")) Locked(t, License.NeedTier("link"));
            AddRow(t, Opt("till_mode"), _tillMode = Combo(false, L.T("till_single"), L.T("till_primary_mode"), L.T("till_secondary_mode")));
            var mode = s.Get("till_mode", "single");
            // Any saved value other than "primary" or "secondary" shows as single.
            _tillMode.SelectedIndex = mode == "primary" ? 1 : mode == "secondary" ? 2 : 0;
            AddRow(t, Opt("till_name"), _tillName = Text_(s.Get("till_name", "")));
            AddRow(t, Opt("till_primary"), _tillPrimary = Text_(s.Get("till_primary", "")));
            _tillPrimary.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("till_primary_port"), _tillPort = Text_(s.GetInt("till_primary_port", 8090).ToString(Fmt.Inv)));
            _tillPort.RightToLeft = RightToLeft.No;
            _tillHttps = AddCheck(t, Opt("till_primary_https"), s.GetBool("till_primary_https", false));
            AddRow(t, Opt("till_user"), _tillUser = Text_(s.Get("till_user", "")));
            // UseSystemPasswordChar is the built-in hide setting on a TextBox; the saved
            // password is never put into the box. SetCue, not a bullet string, because a
            // literal is not re-applied on a language change.
            _tillPass = Text_("");
            _tillPass.UseSystemPasswordChar = true;
            _tillPass.RightToLeft = RightToLeft.No;
            // The cue only signals that a password is kept; an empty box is taken to mean the kept
            // one, not a cleared one.
            MainForm.SetCue(_tillPass, s.Get("till_pass", "").Length > 0 ? L.T("till_pass_kept") : "");
            AddRow(t, Opt("till_pass"), WithButton(_tillPass, L.T("till_test"), delegate
            {
                // The test reads the saved settings, so the current form values are applied and
                // saved first.
                Apply();
                try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                BigMsg.Info(this, TillLink.Test());
            }));
            AddNote(t, L.T("link_note") + (TillLink.IsSecondary ? "\n" + TillLink.Status() : ""), 58);
            Finish(t);
        }

        private void ChoosePayQr(TextBox box)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try { PayQr.SetFrom(dlg.FileName); box.Text = L.T("pay_qr_set"); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            }
        }

        private void ChooseLogo()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The image is copied into a new Bitmap and that is saved, because
                    // Image.FromFile keeps the source file locked until disposed; saving a copy as
                    // PNG stores the same format whatever file was picked.
                    using (var img = Image.FromFile(dlg.FileName))
                    using (var bmp = new Bitmap(img))
                        bmp.Save(Path.Combine(Store.DataDir, "logo.png"), System.Drawing.Imaging.ImageFormat.Png);
                    // Clears the cached logo so the new file is read on next use.
                    Ui.ResetLogo();
                    BigMsg.Info(this, L.T("logo_set"));
                }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            }
        }
    }
}
