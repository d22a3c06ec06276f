/*
 * Builds several settings tabs and the controls around them: a picker for a found primary till,
 * the link status text, the loyalty points and stamps tab, the searchable navigator down the left,
 * and the payments tab. Each Build method reads the current rules from Store or DeskPay into form
 * fields, and the FromForm methods turn those fields back into rules objects; SaveLoyalty writes
 * the loyalty and stamp rules through ToSettings into a SettingsStore. BuildNav groups whatever
 * pages are already in _tabs when it runs, so tabs added later get no navigator button.
 * AddNavGroup records every button in _navItems, which FilterNav and the tab-change repaint both
 * walk. The payments tab fills code lists in the same order as its combo items, so a combo index
 * maps straight to a driver, mode or provider code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio {
    public partial class SettingsForm : Form {
        // Lets the cashier pick one of the primaries found. Null when the pick is cancelled.
        private TillLink.Found PickTill(List<TillLink.Found> found) {
            // The dialog is disposed by the using block once ShowDialog returns. Each row's Tag
            // holds its Found entry, so the chosen row maps straight back to a result.
            using (Form box = new Form()) {
                Ui.Setup(box, false);
                box.Text = L.T("pair_pick_title");
                box.ClientSize = new Size(640, 360);
                ListView list = Ui.BigList(12, 40);
                list.Columns.Add(L.T("shop_name"), 260);
                list.Columns.Add("IP", 160);
                list.Columns.Add(L.T("till_primary_port"), 90);
                list.Columns.Add("v", 80);
                foreach (TillLink.Found f in found) {
                    var it = new ListViewItem(f.Name);
                    it.SubItems.Add(f.Ip);
                    it.SubItems.Add(f.Port.ToString(Fmt.Inv));
                    it.SubItems.Add(f.Version);
                    it.Tag = f;
                    list.Items.Add(it);
                }
                var root = Ui.Table(1, 2); Ui.Rows(root, -100, 60);
                root.Padding = new Padding(TabLicense);
                root.Controls.Add(list, 0, 0);
                var btns = Ui.Table(2, 1); Ui.Cols(btns, -50, -50);
                // OK sets DialogResult only when a row is selected, so with nothing picked the
                // modal box stays open instead of closing.
                Button ok = Ui.Btn(L.T("ok"), 13, Ui.Green, Color.White, (sender, e) => { if (list.SelectedItems.Count > 0) box.DialogResult = DialogResult.OK; });
                ok.Dock = DockStyle.Fill;
                Button cx = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, (sender, e) => { box.DialogResult = DialogResult.Cancel; });
                cx.Dock = DockStyle.Fill;
                btns.Controls.Add(ok, 0, 0); btns.Controls.Add(cx, 1, 0);
                root.Controls.Add(btns, 0, 1);
                box.Controls.Add(root);
                list.DoubleClick += (sender, e) => { if (list.SelectedItems.Count > 0) box.DialogResult = DialogResult.OK; };
                // The first row is preselected, so OK works at once. With an empty list, OK does
                // nothing and only Cancel or closing the window ends the dialog.
                if (list.Items.Count > 0) list.Items[0].Selected = true;
                // DialogResult.OK is only ever set while a row is selected, so SelectedItems[0]
                // exists on that branch. Any other close returns null.
                return box.ShowDialog(this) == DialogResult.OK ? (TillLink.Found)list.SelectedItems[0].Tag : null;
            }
        }

        /// <summary>
        /// Every control touched here may be null when its tab was not built, so each is checked
        /// before use. Any exception is logged rather than shown to the user.
        /// </summary>
        private void RefreshLinkStatus() {
            try {
            if (_linkStatus != null) _linkStatus.Text = Relay.Status();
            if (_tillStatus == null) return;
            string mode = Store.Settings.Get("till_mode", "single");
            bool paired = TillLink.Paired;
            // A single-mode till that has never paired shows only the short single-till text;
            // every other case shows the full link state.
            if (mode == "single" && !paired) {
                _tillStatus.Text = L.T("pair_status_single");
            } else {
                int age;
                string state = TillLink.PillText(out age);
                string key = Store.Settings.Get("link_cluster_key", "");
                // When paired, only the first six characters of the cluster key are shown,
                // followed by an ellipsis; otherwise a dash is shown.
                _tillStatus.Text = L.T("pair_status", state, paired ? key.Substring(0, 6) + "…" : "-",
                    TillLink.Epoch, TillLink.TillNo)
                    + (TillLink.LastError.Length > 0 ? "\n" + TillLink.LastError : "")
                    // The primary's listener is the other path the link can be down on.
                    + (mode == "primary" && WebServer.LinkError.Length > 0 ? "\n" + WebServer.LinkError : "");
            }
            // Pairing is offered on any till except a primary. Unpairing needs an existing pair,
            // and promoting needs a paired secondary.
            if (_pairBtn != null) _pairBtn.Enabled = mode != "primary";
            if (_unpairBtn != null) _unpairBtn.Enabled = paired;
            if (_promoteBtn != null) _promoteBtn.Enabled = paired && mode == "secondary";
            // Restore is offered to a secondary that is either paired or still has a primary
            // address stored, for example after unpairing.
            if (_restoreBtn != null) _restoreBtn.Enabled = mode == "secondary" && (paired || Store.Settings.Get("till_primary", "").Trim().Length > 0);
            // The holds button works only on a primary that holds here. Its caption shows the
            // waiting count, or 0 while it is disabled.
            if (_holdsBtn != null) { _holdsBtn.Enabled = mode == "primary" && Store.HoldsHere; _holdsBtn.Text = L.T("hw_btn", _holdsBtn.Enabled ? LinkHoldsForm.Waiting() : 0); }
            } catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>Point values, how points are earned, and which categories never
        /// earn or burn.</summary>
        private void BuildLoyalty() {
            // Every field on this tab starts from the stored points rules; nothing is written back
            // until SaveLoyalty runs.
            var r = Store.PointsRules();
            TableLayoutPanel t = NewTab(L.T("pts_title"));
            AddGroup(t, "og_points");
            AddNote(t, L.T("pts_set_on_note"), 44);
            // The lock note is only a warning; all the controls below are still built and stay
            // editable.
            if (FeatureLocked("loyalty")) {
                Label lockNote = AddNote(t, L.T("pts_set_needs", License.TierName(License.NeedTier("loyalty"))), 36);
                lockNote.ForeColor = Ui.Red; lockNote.Font = Ui.F(12, true);
            }
            _ptsOn = AddCheck(t, Opt("pts_set_on"), r.On);
            _ptsEarn = Num(r.EarnPoints);
            // "0.##" with invariant culture trims trailing zeros and rounds to two decimals: 10
            // shows as "10", 2.5 as "2.5" and 1.234 as "1.23".
            _ptsPer = Text_(r.EarnPer.ToString("0.##", Fmt.Inv));
            // Two numbers (points per amount) in two labelled boxes, left to right.
            _ptsPer.RightToLeft = RightToLeft.No;
            TableLayoutPanel earnRow = Ui.Table(4, 1);
            Ui.Cols(earnRow, -22, 0, -22, 0);
            _ptsEarn.Dock = DockStyle.Fill;
            _ptsPer.Dock = DockStyle.Fill;
            Label gainL = Ui.Lbl(L.T("pts_set_earn_points"), 12, false, ContentAlignment.MiddleLeft);
            gainL.AutoSize = true; gainL.Dock = DockStyle.None; gainL.Anchor = AnchorStyles.Left;
            gainL.Margin = new Padding(6, 0, 12, 0);
            Label perL = Ui.Lbl(L.T("pts_set_earn_per"), 12, false, ContentAlignment.MiddleLeft);
            perL.AutoSize = true; perL.Dock = DockStyle.None; perL.Anchor = AnchorStyles.Left;
            perL.Margin = new Padding(6, 0, 0, 0);
            earnRow.Controls.Add(_ptsEarn, 0, 0);
            earnRow.Controls.Add(gainL, 1, 0);
            earnRow.Controls.Add(_ptsPer, 2, 0);
            earnRow.Controls.Add(perL, 3, 0);
            AddRow(t, Opt("pts_set_earn"), earnRow);
            AddNote(t, L.T("pts_set_earn_note"), 30);
            // "0.00##" keeps at least two decimals and up to four: 1 shows as "1.00", 0.05 as
            // "0.05" and 0.0125 as "0.0125".
            AddRow(t, Opt("pts_set_value"), _ptsValue = Text_(r.PointValue.ToString("0.00##", Fmt.Inv)));
            _ptsValue.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("pts_set_min"), _ptsMin = Num(r.MinRedeem));
            AddRow(t, Opt("pts_set_max"), _ptsMax = Num(r.MaxPercent));
            AddRow(t, Opt("pts_set_expiry"), _ptsExpiry = Num(r.ExpiryMonths));
            AddRow(t, Opt("pts_set_welcome"), _ptsWelcome = Num(r.WelcomePoints));
            _ptsExample = AddNote(t, "", 34);
            _ptsExample.ForeColor = Ui.BlueText;
            // Only the fields the worked example depends on redraw it. Expiry and welcome points
            // do not affect the example.
            foreach (TextBox tb in new[] { _ptsEarn, _ptsPer, _ptsValue, _ptsMin, _ptsMax })
                tb.TextChanged += (sender, e) => ShowLoyaltyExample();

            // RowCount++ yields the old count as the new row's index and then grows the table by
            // one row, which is then given a fixed 180 px height.
            int erow = t.RowCount++; t.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
            Label exL = Ui.WrapLbl(L.T("pts_set_exclude"), 12.5f, false);
            exL.Margin = new Padding(2, 12, 2, 2);
            t.Controls.Add(exL, 0, erow);
            _ptsExclude = new CheckedListBox(); _ptsExclude.Font = Ui.F(12); _ptsExclude.CheckOnClick = true;
            _ptsExclude.Dock = DockStyle.Fill; _ptsExclude.Margin = new Padding(4, 9, 4, 9); _ptsExclude.IntegralHeight = false;
            var cats = Store.Categories();
            // Categories that are excluded in the rules but no longer exist in the store are
            // appended, so their checks are shown and survive the next save.
            foreach (string c in r.Excluded) if (!cats.Contains(c)) cats.Add(c);
            // Each entry is a CatItem holding the category key, and it starts checked when the
            // rules exclude that category.
            foreach (string c in cats) _ptsExclude.Items.Add(new CatItem(c), r.Excludes(c));
            t.Controls.Add(_ptsExclude, 1, erow);
            // This call fills the example after every field exists. Earlier calls return at once,
            // because the guard waits for _ptsExclude, which LoyaltyFromForm reads.
            ShowLoyaltyExample();

            // Stamps share the loyalty tab, with their own switch and rows.
            BuildStamps(t, cats);
            Finish(t);
        }

        // Stamps: buy N of the chosen items, get something free. Kept apart from the
        // points rules, each with its own switch.
        private void BuildStamps(TableLayoutPanel t, List<string> cats) {
            StampRules sr = Store.StampRulesOf();
            AddGroup(t, "og_stamps");
            AddNote(t, L.T("stp_set_intro"), 58);
            if (FeatureLocked("stamps")) {
                Label lockS = AddNote(t, License.LockedText("stamps"), 36);
                lockS.ForeColor = Ui.Red; lockS.Font = Ui.F(12, true);
            }
            _stpOn = AddCheck(t, Opt("stp_set_on"), sr.On);
            AddRow(t, Opt("stp_set_needed"), _stpNeeded = Num(sr.Needed));
            // What earns a tick. Per shop: a warehouse club ticks per item, a
            // cafe per visit — say so rather than make the owner guess which.
            _stpEarn = Combo(false, L.T("stp_set_earn_visit"), L.T("stp_set_earn_item"));
            // Index 1 means per item and index 0 means per visit; StampsFromForm maps the index
            // back to "item" or "visit" the same way.
            _stpEarn.SelectedIndex = sr.ItemMode ? 1 : 0;
            AddRow(t, Opt("stp_set_earn"), _stpEarn);
            // The minimum uses the same "0.##" invariant format as the points-per amount.
            AddRow(t, Opt("stp_set_min"), _stpMin = Text_(sr.Min.ToString("0.##", Fmt.Inv)));
            _stpMin.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("stp_set_reward"), _stpReward = Text_(sr.Reward));
            AddRow(t, Opt("stp_set_expiry"), _stpExpiry = Num(sr.ExpiryDays));
            _stpReceipt = AddCheck(t, Opt("stp_set_receipt"), sr.Receipt);
            // Eligible categories in a checked list, like loyalty's excluded categories:
            // every category plus any chosen that don't exist yet.
            int srow = t.RowCount++; t.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            Label itL = Ui.WrapLbl(L.T("stp_set_items"), 12.5f, false);
            itL.Margin = new Padding(2, 12, 2, 2);
            t.Controls.Add(itL, 0, srow);
            _stpCats = new CheckedListBox(); _stpCats.Font = Ui.F(12); _stpCats.CheckOnClick = true;
            _stpCats.Dock = DockStyle.Fill; _stpCats.Margin = new Padding(4, 9, 4, 9); _stpCats.IntegralHeight = false;
            var all = new List<string>(cats);
            // all is a fresh copy of cats, so stamp-only categories added here do not change the
            // list the loyalty tab already used.
            foreach (string c in sr.Categories) if (!all.Contains(c)) all.Add(c);
            foreach (string c in all) _stpCats.Items.Add(new CatItem(c), sr.Categories.Contains(c));
            t.Controls.Add(_stpCats, 1, srow);
        }

        // Stamps as typed. The eligible products and the maximum are not edited here,
        // so they are carried over untouched.
        private StampRules StampsFromForm() {
            // The dictionary uses the stored settings keys, so the typed values pass through
            // StampRules.From just as stored ones do.
            var v = new Dictionary<string, string>();
            v["stamp_enabled"] = _stpOn.Checked ? "1" : "0";
            v["stamp_needed"] = _stpNeeded.Text.Trim();
            v["stamp_earn"] = _stpEarn.SelectedIndex == 1 ? "item" : "visit";
            v["stamp_min"] = _stpMin.Text.Trim();
            v["stamp_reward"] = _stpReward.Text.Trim();
            v["stamp_expiry_days"] = _stpExpiry.Text.Trim();
            v["stamp_receipt"] = _stpReceipt.Checked ? "1" : "0";
            var cs = new List<string>();
            foreach (object it in _stpCats.CheckedItems) cs.Add(((CatItem)it).Key);
            v["stamp_cats"] = LoyaltyRules.JoinList(cs);
            // Products and the maximum are read again from the stored rules, so saving this form
            // leaves them exactly as they were.
            var keep = Store.StampRulesOf();
            v["stamp_pids"] = LoyaltyRules.JoinList(keep.Products);
            v["stamp_max"] = keep.Max.ToString(Fmt.Inv);
            return StampRules.From(v);
        }

        private LoyaltyRules LoyaltyFromForm() {
            // Same approach as the stamps: the typed text goes into settings keys and is parsed by
            // LoyaltyRules.From.
            var v = new Dictionary<string, string>();
            v["loyalty_enabled"] = _ptsOn.Checked ? "1" : "0";
            v["loyalty_earn_points"] = _ptsEarn.Text.Trim();
            v["loyalty_earn_per"] = _ptsPer.Text.Trim();
            v["loyalty_point_value"] = _ptsValue.Text.Trim();
            v["loyalty_min_redeem"] = _ptsMin.Text.Trim();
            v["loyalty_max_pct"] = _ptsMax.Text.Trim();
            v["loyalty_expiry_months"] = _ptsExpiry.Text.Trim();
            v["loyalty_welcome"] = _ptsWelcome.Text.Trim();
            var ex = new List<string>();
            // The checked categories are read by their CatItem key, not by their displayed text.
            foreach (object it in _ptsExclude.CheckedItems) ex.Add(((CatItem)it).Key);
            v["loyalty_exclude_cats"] = LoyaltyRules.JoinList(ex);
            return LoyaltyRules.From(v);
        }

        // An example for 100 in money, worked out from the values AS TYPED, before saving.
        private void ShowLoyaltyExample() {
            if (_ptsExample == null || _ptsExclude == null) return;
            // The rules come from the text as typed. On is set to true so the example reflects the
            // typed numbers whatever the on switch says.
            LoyaltyRules r = LoyaltyFromForm();
            r.On = true;
            long earned = Loyalty.EarnOn(r, 100m);
            // A minimum of zero or less falls back to 100 points for the example. For instance,
            // with MinRedeem 0 the note shows what 100 points are worth.
            long min = r.MinRedeem > 0 ? r.MinRedeem : 100;
            _ptsExample.Text = L.T("pts_set_example", Fmt.MoneyCur(100m), Loyalty.Pts(earned),
                Loyalty.Pts(min), Fmt.MoneyCur(Loyalty.ValueOf(r, min)));
        }

        // Writes points and, when built, stamps into the given settings store.
        private void SaveLoyalty(SettingsStore s) {
            // Nothing is written when the loyalty tab was never built. Stamps are written only
            // when their controls exist too.
            if (_ptsOn == null) return;
            foreach (var kv in LoyaltyFromForm().ToSettings()) s.Set(kv.Key, kv.Value);
            if (_stpOn != null) foreach (var kv in StampsFromForm().ToSettings()) s.Set(kv.Key, kv.Value);
        }

        // The navigator down the left, with a search box, and the tabs beside it.
        private Control BuildNav() {
            // Two columns: the navigator at a fixed 232 width on the left and the tab control
            // filling the rest.
            var root = Ui.Table(2, 1); Ui.Cols(root, 232, -100); Ui.Rows(root, -100);
            var left = Ui.Table(1, 2); Ui.Rows(left, 46, -100);
            left.BackColor = Ui.Panel; left.Margin = new Padding(0, 0, 8, 0); left.Padding = new Padding(8);
            TextBox search = new TextBox(); search.Font = Ui.F(11); search.Dock = DockStyle.Fill;
            search.Margin = new Padding(0, 0, 0, 6);
            MainForm.SetCue(search, L.T("set_search"));
            left.Controls.Add(search, 0, 0);
            var list = new FlowLayoutPanel(); list.Dock = DockStyle.Fill; list.FlowDirection = FlowDirection.TopDown;
            list.WrapContents = false; list.AutoScroll = true; list.Margin = new Padding(0);
            // Starts with every page. Each group takes out the pages it claims, and whatever
            // remains is shown last under the "more" heading.
            var left_ = new List<TabPage>(); // tabs with no group land under OTHER at the end
            foreach (TabPage p in _tabs.TabPages) left_.Add(p);
            // The first entry of each group is its title key and the rest are tab title keys.
            // Pages are matched by displayed text, so these lookups must produce the same titles
            // the tabs were created with.
            foreach (string[] g in NavGroups) {
                var tabs = new List<TabPage>();
                for (int i = 1; i < g.Length; i++) {
                    // The cloud tab's title comes from CT rather than L, so it is looked up the
                    // same way here.
                    string title = g[i] == "tab_cloud" ? CT.T("tab_cloud") : L.T(g[i]);
                    // Find returns the first page with that title. A key that matches no page is
                    // simply skipped, and a page claimed once cannot be claimed again.
                    TabPage p = left_.Find((x) => x.Text == title);
                    if (p != null) { tabs.Add(p); left_.Remove(p); }
                }
                AddNavGroup(list, L.T(g[0]), tabs);
            }
            AddNavGroup(list, L.T("top_more"), left_);
            left.Controls.Add(list, 0, 1);
            // The filter reruns on every keystroke, using the trimmed search text.
            search.TextChanged += (sender, e) => FilterNav(list, search.Text.Trim());
            root.Controls.Add(left, 0, 0);
            root.Controls.Add(_tabs, 1, 0);
            // Repaint the nav buttons when the tab changes, so the selection bar follows.
            _tabs.SelectedIndexChanged += (sender, e) => { foreach (var x in _navItems) x.Key.Invalidate(); };
            return root;
        }

        private void AddNavGroup(FlowLayoutPanel list, string title, List<TabPage> pages) {
            // Empty groups are skipped, so no heading appears without buttons under it.
            if (pages.Count == 0) return;
            Label hdr = Ui.Lbl(title, 9.5f, true, ContentAlignment.MiddleLeft);
            hdr.ForeColor = Ui.Gray; hdr.Dock = DockStyle.None; hdr.Size = new Size(NavItemW, 28);
            // The first control in the list gets no top margin; later headings are spaced 8 from
            // the buttons above them.
            hdr.Margin = new Padding(0, list.Controls.Count == 0 ? 0 : 8, 0, 2);
            // The header's Tag holds its pages; FilterNav uses that Tag both to tell headers from
            // buttons and to decide whether a header stays visible.
            hdr.Tag = pages; list.Controls.Add(hdr);
            foreach (TabPage p in pages) {
                // target is captured by the click, paint and tab-change handlers below, so each
                // button stays tied to its own page.
                TabPage target = p;
                Button b = Ui.Btn(p.Text, 11.5f, Ui.Panel, Ui.Text, (sender, e) => _tabs.SelectedTab = target);
                Ui.KeepColours(b);
                b.Font = Ui.F(11.5f); b.BackColor = Ui.Panel; b.ForeColor = Ui.Text;
                b.Size = new Size(NavItemW, 38); b.Margin = new Padding(0, 0, 0, 2);
                // TabLicense is used here as a left padding value, as it is for the dialog padding
                // in PickTill.
                b.Padding = new Padding(TabLicense, 0, 8, 0); b.TextAlign = ContentAlignment.MiddleLeft;
                b.AutoEllipsis = true;
                b.FlatAppearance.MouseOverBackColor = Ui.Mix(Ui.Panel, Ui.Gray, 0.10f);
                b.FlatAppearance.MouseDownBackColor = Ui.Mix(Ui.Panel, Ui.Gray, 0.20f);
                // The selected tab gets a green bar on its leading edge.
                b.Paint += (sender, e) => {
                    if (_tabs.SelectedTab != target) return;
                    int bar = 4;
                    // The bar is 4 px wide and inset 6 px top and bottom, so a 38 px button gets a
                    // 26 px bar. It sits on the right edge in right-to-left layouts.
                    using (var bk = new SolidBrush(Ui.Green)) e.Graphics.FillRectangle(bk, L.IsRtl ? b.Width - bar : 0, 6, bar, b.Height - 12);
                };
                // Each button has its own handler that tints it green while its page is selected
                // and resets it otherwise. The colour is only assigned when it changes.
                _tabs.SelectedIndexChanged += (sender, e) => {
                    Color want = _tabs.SelectedTab == target ? Ui.Mix(Ui.Panel, Ui.Green, 0.10f) : Ui.Panel;
                    if (b.BackColor != want) b.BackColor = want;
                };
                // Applies the selected tint to a button whose page is already selected when the
                // navigator is built, before any tab change happens.
                if (_tabs.SelectedTab == target) b.BackColor = Ui.Mix(Ui.Panel, Ui.Green, 0.10f);
                _navItems.Add(new KeyValuePair<Button, TabPage>(b, target));
                list.Controls.Add(b);
            }
        }

        private void FilterNav(FlowLayoutPanel list, string q) {
            // Layout is suspended while many Visible flags change, so the list lays out once at
            // ResumeLayout.
            list.SuspendLayout();
            // A button stays visible when the query is empty or any text on its page matches, not
            // only the tab title.
            foreach (var kv in _navItems) kv.Key.Visible = q.Length == 0 || Mentions(kv.Value, q);
            // Headers are the controls with a page list in Tag. Each stays visible only while at
            // least one of its pages' buttons is visible.
            foreach (Control c in list.Controls) {
                var pages = c.Tag as List<TabPage>; if (pages == null) continue; // headers
                bool any = false;
                foreach (var kv in _navItems) if (pages.Contains(kv.Value) && kv.Key.Visible) { any = true; break; }
                c.Visible = any;
            }
            list.ResumeLayout();
        }

        /// <summary>
        /// Walks the control tree depth-first and stops at the first match. Only Label, ButtonBase
        /// (buttons and check boxes) and TabPage texts are compared, case-insensitively, so text
        /// typed in boxes or combos is never matched.
        /// </summary>
        private static bool Mentions(Control c, string q) {
            if (c is Label || c is ButtonBase || c is TabPage)
                if (!string.IsNullOrEmpty(c.Text) && c.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (Control k in c.Controls) if (Mentions(k, q)) return true;
            return false;
        }

        // Cards and QR codes, and none of the secrets that go with them.
        private void BuildPayments() {
            var s = Store.Settings;
            var keep = DeskPay.Setup;
            TableLayoutPanel t = NewTab(L.T("pay_tab"));
            // In cloud mode the tab is read-only and the method returns early, so the editable
            // payment fields stay unset and _payLoaded is not taken.
            if (Store.CloudMode) { BuildPaymentsCloud(t, keep); Finish(t); return; }
            if (FeatureLocked("pay_terminal")) {
                Label lockNote = AddNote(t, L.T("pdk_set_needs", License.TierName(License.NeedTier("pay_terminal"))), 36);
                lockNote.ForeColor = Ui.Red; lockNote.Font = Ui.F(12, true);
            }

            AddGroup(t, "og_pay_card");
            // Only providers that are built in or have a driver loaded go here,
            // so the list never advertises drivers that are not there.
            var cards = PaymentProviders.TerminalFor(Host.Country, DeskPay.SimulatorOffered);
            var shown = new List<string>();
            foreach (PaymentProvider p in cards)
                if (p.BuiltIn || DeskPay.Drivers.HasTerminal(p.Code)) {
                    _payDriverCodes.Add(p.Code); shown.Add(p.Name(L.Locale));
                }
            _payDriver = Combo(false, shown.ToArray());
            int di = _payDriverCodes.IndexOf(keep.CardDriver);
            // A stored driver that is no longer listed falls back to the first entry.
            _payDriver.SelectedIndex = di >= 0 ? di : 0;
            _payTestOut = Ui.Lbl("", 11, false, ContentAlignment.MiddleLeft);
            AddRow(t, Opt("pay_set_card"),
                WithButton(_payDriver, L.T("pay_set_test"), (sender, e) => TestTerminal()));

            // The manual note appears with more than one driver to choose from; otherwise the note
            // saying no terminal is available appears.
            AddNote(t, L.T(_payDriverCodes.Count > 1 ? "pay_set_card_manual_note"
                : "pdk_set_terminal_none"), 44);
            // When the simulator is offered, say so before the cashier presses anything.
            if (_payDriverCodes.Contains("simulator"))
                AddNote(t, L.T("pay_sim_note"), 44).ForeColor = Ui.Orange;
            _payConfirm = AddCheck(t, Opt("ptl_set_confirm"), s.GetBool("pay_card_confirm", true));
            _payAsk4 = AddCheck(t, Opt("pay_set_ask_last4"), keep.CardAskLast4);
            // The test result label gets its own fixed 36 px row in the value column, below the
            // card options.
            int orow = t.RowCount++; t.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            _payTestOut.Dock = DockStyle.Fill;
            t.Controls.Add(_payTestOut, 1, orow);

            AddGroup(t, "og_pay_qr");
            // The stored mode is trimmed and lower-cased before it is matched against the mode
            // codes.
            string qrStored = s.Get("pay_qr_mode", "").Trim().ToLowerInvariant();
            bool sim = DeskPay.SimulatorOffered;
            // _payQrModes lists codes in the same order as qrLabels, and "live" is added to both
            // only when the simulator is offered.
            _payQrModes.Add("off"); _payQrModes.Add("static");
            if (sim) _payQrModes.Add("live");
            var qrLabels = new List<string> { L.T("pay_set_qr_off"), L.T("pay_set_qr_static") };
            if (sim) qrLabels.Add(L.T("pay_set_qr_live"));
            _payQrMode = Combo(false, qrLabels.ToArray());
            // A stored live mode without the simulator shows as static; nothing stored
            // shows as off.
            int qi = _payQrModes.IndexOf(qrStored == "live" && !sim ? "static"
                : (qrStored.Length == 0 ? "off" : qrStored));
            _payQrMode.SelectedIndex = qi >= 0 ? qi : 0;
            AddRow(t, Opt("pay_set_qr"), _payQrMode);
            AddNote(t, L.T("pdk_set_local_no_live"), 60).ForeColor = Ui.BlueText;

            // The provider row only appears when there is a provider to pick.
            var qrShown = new List<string>();
            foreach (PaymentProvider p in PaymentProviders.QrFor(Host.Country, sim))
                if (p.Simulator) { _payQrCodes.Add(p.Code); qrShown.Add(p.Name(L.Locale)); }
            // Without any provider the row is not added and _payQrProvider stays unset.
            if (_payQrCodes.Count > 0) {
                _payQrProvider = Combo(false, qrShown.ToArray());
                int qpi = _payQrCodes.IndexOf(keep.QrProvider);
                _payQrProvider.SelectedIndex = qpi >= 0 ? qpi : 0;
                AddRow(t, Opt("pay_set_qr_provider"), _payQrProvider);
            }

            // The box only reports whether a QR image file exists at PayQr.Path_. It is read-only,
            // and the choose button passes the box to ChoosePayQr.
            TextBox qrBox = Text_(File.Exists(PayQr.Path_) ? L.T("pay_qr_set") : L.T("pay_qr_none"));
            qrBox.ReadOnly = true;
            AddRow(t, Opt("pay_qr_image"),
                WithButton(qrBox, L.T("pay_qr_choose"), (sender, e) => ChoosePayQr(qrBox)));

            // Expiry is stored in seconds but edited in whole minutes, with integer division, so
            // 90 seconds shows as 1.
            AddRow(t, Opt("pay_set_qr_expiry"), _payExpiry = Num(keep.QrExpirySec / 60));
            _payPrintRef = AddCheck(t, Opt("pay_set_qr_print_ref"), keep.QrPrintRef);

            int pending = DeskPay.PendingCount;
            int unmatched = DeskPay.UnmatchedCount;
            if (pending > 0) { AddNote(t, L.T("ptl_pending_badge", pending), 32).ForeColor = Ui.Red; }
            if (unmatched > 0) AddNote(t, L.T("pdk_unmatched_count", unmatched), 32).ForeColor = Ui.Red;
            AddNote(t, L.T("pdk_set_no_secrets"), 44);

            Finish(t);
            // Snapshot of the payment values as first shown, taken after every field on the tab
            // has been filled.
            _payLoaded = PaymentsFromForm();
        }

        // In cloud mode payments are set up on the web; here they are only shown.
        private void BuildPaymentsCloud(TableLayoutPanel t, PaySetup setup) {
            AddNote(t, L.T("pdk_set_cloud_note"), 60);
            // The driver's display name is shown when the provider is known; otherwise the raw
            // driver code is shown.
            string driver = DeskPay.CardDriver;
            PaymentProvider p = PaymentProviders.Get(driver);
            AddRow(t, Opt("pay_set_card"), ReadOnlyText(p != null ? p.Name(L.Locale) : driver));
            AddRow(t, Opt("ptl_set_confirm"), ReadOnlyText(L.T(DeskPay.ConfirmStep ? "yes" : "no")));
            // Live takes precedence over the static QR button; if neither is set, the mode shows
            // as off.
            string qr = DeskPay.QrLive ? L.T("pay_set_qr_live") : (DeskPay.QrButton ? L.T("pay_set_qr_static") : L.T("pay_set_qr_off"));
            PaymentProvider qp = PaymentProviders.Get(setup.QrProvider);
            // The provider name is appended only in live mode and only when that provider is
            // known.
            if (DeskPay.QrLive && qp != null) qr += " — " + qp.Name(L.Locale);
            AddRow(t, Opt("pay_set_qr"), ReadOnlyText(qr));
            Button web = Ui.Btn(L.T("pdk_set_open_web"), 11, Ui.Blue, Color.White,
                (sender, e) => CloudLink.OpenWeb(this, "settings/payments"));
            web.Size = new Size(320, 42);
            // The button goes in a row with an empty label, so it sits in the value column.
            AddRow(t, "", web);
            int pending = DeskPay.PendingCount;
            if (pending > 0) AddNote(t, L.T("ptl_pending_badge", pending), 32).ForeColor = Ui.Red;
        }

        /// <summary>
        /// The same text box as Text_ builds, made read-only so the cloud values can be shown but
        /// not edited.
        /// </summary>
        private static TextBox ReadOnlyText(string v) {
            var t = Text_(v);
            t.ReadOnly = true;
            return t;
        }
    }
}
