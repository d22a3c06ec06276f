/*
 * Manages user accounts: a list of every stored user with side buttons to add, edit, toggle active
 * and delete, plus a modal dialog that edits one account. Panel actions change Store.Users and
 * then go through Save, which persists the whole list and rebuilds the rows from it. The rows keep
 * the store's order, so a list index doubles as a store index. The dialog writes into the User
 * object only after its own checks pass in SaveClicked; a new user is appended to the store only
 * when the dialog returns OK. The panel and the dialog both refuse changes that would leave no
 * active administrator.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // ------------------------------------------------------------------
    // Users.  Admins are listed too, so they can be edited, turned into a
    // cashier or deactivated like any other account.
    // ------------------------------------------------------------------
    public class UsersPanel : UserControl
    {
        /// <summary>
        /// Each item's Tag holds its User, and rows are added in Store.Users order, which is what
        /// lets Edit and Add pass a list index where a store index is needed.
        /// </summary>
        private readonly ListView _lv;

        public UsersPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Ui.Bg;

            TableLayoutPanel root = Ui.Table(2, 1);
            Ui.Cols(root, -100, 220); root.Padding = new Padding(8);

            _lv = Ui.BigList(14F, 40);
            _lv.Columns.Add(L.T("name"), 300);
            _lv.Columns.Add(L.T("role"), 260);
            _lv.Columns.Add(L.T("active"), 120, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("card_login"), 170, HorizontalAlignment.Center);
            // Double-click and the reset-password button both open the full edit dialog; a blank
            // password there keeps the old one.
            _lv.DoubleClick += delegate { Edit(); };
            root.Controls.Add(_lv, 0, 0);

            TableLayoutPanel side = Ui.Table(1, 5);
            Ui.Rows(side, 66, 66, 66, 66, -100);
            side.Margin = new Padding(8, 0, 0, 0);
            side.Controls.Add(SideBtn(L.T("add_user"), Ui.Green, delegate { Add(); }), 0, 0);
            side.Controls.Add(SideBtn(L.T("reset_password"), Ui.Blue, delegate { Edit(); }), 0, 1);
            side.Controls.Add(SideBtn(L.T("active") + " / " + L.T("inactive"), Ui.Orange, delegate { ToggleActive(); }), 0, 2);
            side.Controls.Add(SideBtn(L.T("delete"), Ui.Red, delegate { Delete(); }), 0, 3);

            root.Controls.Add(side, 1, 0);
            Controls.Add(root);

            // -1 fills the list without selecting any row.
            Fill(-1);
            // Shows a note once, to an admin, when the panel becomes visible and the setting is
            // set. The flag is cleared in memory before saving, so a failed save is only logged
            // and the note still won't repeat while the program runs.
            VisibleChanged += delegate
            {
                if (!Visible || !Store.Settings.GetBool("money_right_note_due", false) || !Session.IsAdmin)
                    return;
                Store.Settings.Set("money_right_note_due", false);
                try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                BigMsg.Info(this, L.T("money_right_note"));
            };
        }

        // Dock it so it takes its whole cell; anchored to one edge it keeps
        // the width it was created with and overflows.
        private Button SideBtn(string text, Color color, EventHandler click)
        {
            Button b = Ui.Btn(text, 12F, color, Color.White, click);
            b.Dock = DockStyle.Fill;
            return b;
        }

        /// <summary>
        /// Rebuilds every row from Store.Users. An index outside the rebuilt list, such as -1 after
        /// a delete, leaves nothing selected.
        /// </summary>
        private void Fill(int select)
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (User u in Store.Users)
            {
                ListViewItem li = new ListViewItem(u.Name);
                string role = u.IsAdmin ? L.T("role_admin") : L.T("role_cashier");
                // For cashiers the role cell counts permission entries that start with "+"; with
                // Perms "a, +b,+c" the trimmed entries give lost = 2 and the cell reads "Cashier
                // +2". Admins never get the suffix.
                if (!u.IsAdmin && !Fmt.IsBlank(u.Perms))
                {
                    int lost = 0;
                    foreach (string rt in u.Perms.Split(','))
                        if (rt.Trim().StartsWith("+")) lost++;
                    if (lost > 0)
                        role += "  +" + lost.ToString(Fmt.Inv);
                }
                li.SubItems.Add(role);
                li.SubItems.Add(u.Active ? L.T("active") : L.T("inactive"));
                // A user without a card shows a dash; otherwise only the masked code appears in
                // the list.
                li.SubItems.Add(Fmt.IsBlank(u.Card) ? "—" : Cards.Mask(u.Card));
                if (!u.Active) li.ForeColor = Ui.Gray;
                li.Tag = u;
                _lv.Items.Add(li);
            }
            _lv.EndUpdate();
            if (select >= 0 && select < _lv.Items.Count)
            {
                _lv.Items[select].Selected = true;
                _lv.Items[select].EnsureVisible();
            }
        }

        /// <summary>
        /// First selected user, or null when nothing is selected.
        /// </summary>
        private User Selected
        {
            get { return _lv.SelectedItems.Count > 0 ? (User)_lv.SelectedItems[0].Tag : null; }
        }

        private int SelectedIndex
        {
            get { return _lv.SelectedIndices.Count > 0 ? _lv.SelectedIndices[0] : -1; }
        }

        /// <summary>
        /// Counts admins that are both admin and active; an inactive admin does not count toward
        /// the last-admin guard.
        /// </summary>
        private int AdminCount()
        {
            int n = 0;
            foreach (User u in Store.Users)
                if (u.IsAdmin && u.Active) n++;
            return n;
        }

        private void Add()
        {
            // The very first user can always be added; any further user needs the "users" license,
            // otherwise the locked notice is shown.
            if (Store.Users.Count > 0 && !License.Allows("users"))
            {
                License.ShowLocked(this, "users");
                return;
            }
            // The id is taken before the dialog opens; if it is cancelled, the object is simply
            // dropped and never reaches the store.
            User u = new User();
            u.Id = Store.NewUserId();
            if (UserEditForm.Edit(this, u, true))
            {
                Store.Users.Add(u);
                // The new user was appended, so the last index selects it after the refill.
                Save(Store.Users.Count - 1);
            }
        }

        private void Edit()
        {
            int i = SelectedIndex;
            if (i < 0) return;
            // Indexes Store.Users directly, relying on rows matching the store order.
            if (UserEditForm.Edit(this, Store.Users[i], false))
                Save(i);
        }

        private void ToggleActive()
        {
            User u = Selected;
            if (u == null) return;
            // Deactivating the only active admin is refused: with AdminCount() == 1 and u being
            // that admin, 1 <= 1 blocks it. Reactivating is never blocked.
            if (u.Active && u.IsAdmin && AdminCount() <= 1)
            {
                BigMsg.Info(this, L.T("cant_delete_last_admin"));
                return;
            }
            u.Active = !u.Active;
            // Passing the current index keeps the same row selected after the refill.
            Save(SelectedIndex);
        }

        private void Delete()
        {
            User u = Selected;
            if (u == null) return;
            // The signed-in account can't delete itself; the check is skipped when no one is
            // signed in.
            if (Session.Current != null && u.Id == Session.Current.Id)
            {
                BigMsg.Info(this, L.T("cant_delete_self"));
                return;
            }
            // Same last-admin rule as ToggleActive; an inactive admin can always be deleted.
            if (u.IsAdmin && u.Active && AdminCount() <= 1)
            {
                BigMsg.Info(this, L.T("cant_delete_last_admin"));
                return;
            }
            if (!BigMsg.Confirm(this, L.T("confirm_delete", u.Name))) return;
            Store.Users.Remove(u);
            // -1 because the deleted row no longer exists.
            Save(-1);
        }

        private void Save(int select)
        {
            // A failed save is logged and shown, but the in-memory change stays and the list is
            // still rebuilt from it.
            try { Store.SaveUsers(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Fill(select);
        }
    }

    // ------------------------------------------------------------------
    // One user, kept on a single page.
    // ------------------------------------------------------------------
    public class UserEditForm : Form
    {
        /// <summary>
        /// Control fields are filled in the constructor and read back only in SaveClicked.
        /// </summary>
        private readonly TextBox _name;
        private readonly TextBox _pass;
        private readonly TextBox _confirm;
        private readonly ComboBox _role;
        private readonly User _u;
        private readonly bool _isNew;
        private readonly Control _permBox;
        private readonly Label _cardLbl;
        /// <summary>
        /// Pending card code; it changes with scan or clear and is written to the user only on
        /// save.
        /// </summary>
        private string _card;
        /// <summary>
        /// Maps each right key to its check box; SaveClicked and the preset buttons walk this map.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, CheckBox> _perms
            = new System.Collections.Generic.Dictionary<string, CheckBox>();

        /// <summary>
        /// Shows the dialog modally and disposes it afterwards. It returns true only when
        /// SaveClicked set OK; cancel or closing the window returns false.
        /// </summary>
        public static bool Edit(IWin32Window owner, User u, bool isNew)
        {
            using (UserEditForm f = new UserEditForm(u, isNew))
                return f.ShowDialog(owner) == DialogResult.OK;
        }

        private UserEditForm(User u, bool isNew)
        {
            _u = u; _isNew = isNew;
            Ui.Setup(this, false);
            Text = isNew ? L.T("add_user") : L.T("edit");
            BackColor = Ui.Panel;
            ClientSize = new Size(760, 730);
            Padding = new Padding(16);

            TableLayoutPanel root = Ui.Table(2, 8);
            Ui.Cols(root, 160, -100);
            Ui.Rows(root, 56, 56, 56, 56, 30, 56, -100, 64);

            root.Controls.Add(Ui.Lbl(L.T("name"), 13F, false, ContentAlignment.MiddleLeft), 0, 0);
            _name = new TextBox(); _name.Font = Ui.F(14F); _name.Dock = DockStyle.Fill; _name.Text = u.Name;
            root.Controls.Add(_name, 1, 0);

            root.Controls.Add(Ui.Lbl(L.T("role"), 13F, false, ContentAlignment.MiddleLeft), 0, 1);
            _role = new ComboBox();
            _role.DropDownStyle = ComboBoxStyle.DropDownList;
            _role.Font = Ui.F(13F); _role.Dock = DockStyle.Fill;
            _role.Items.Add(L.T("role_cashier"));
            _role.Items.Add(L.T("role_admin"));
            // Index 0 is cashier and 1 is admin; SaveClicked and the permission box's visibility
            // use the same mapping.
            _role.SelectedIndex = u.IsAdmin ? 1 : 0;
            root.Controls.Add(_role, 1, 1);

            root.Controls.Add(Ui.Lbl(L.T("password"), 13F, false, ContentAlignment.MiddleLeft), 0, 2);
            _pass = Pass();
            root.Controls.Add(Ui.WithKeyboard(_pass), 1, 2);

            root.Controls.Add(Ui.Lbl(L.T("confirm_password"), 13F, false, ContentAlignment.MiddleLeft), 0, 3);
            _confirm = Pass();
            root.Controls.Add(Ui.WithKeyboard(_confirm), 1, 3);

            // The keep-password hint appears only for existing users, because a new user always
            // gets a password set on save.
            if (!isNew)
            {
                Label hint = Ui.Lbl(L.T("leave_blank_keep"), 10F, false, ContentAlignment.MiddleLeft);
                hint.ForeColor = Ui.Gray;
                root.Controls.Add(hint, 1, 4);
            }

            // Starts from the user's stored card in normalized form, so saving without scanning
            // keeps the current card.
            _card = Cards.Normalize(u.Card);
            root.Controls.Add(Ui.Lbl(L.T("card_login"), 13F, false, ContentAlignment.MiddleLeft), 0, 5);
            TableLayoutPanel cardRow = Ui.Table(3, 1);
            Ui.Cols(cardRow, -100, 230, 150);
            _cardLbl = Ui.Lbl("", 13F, true, ContentAlignment.MiddleLeft);
            cardRow.Controls.Add(_cardLbl, 0, 0);
            Button scan = Ui.Btn(L.T("card_scan_now"), 12F, Ui.Blue, Color.White,
                delegate { CaptureCard(); });
            scan.Dock = DockStyle.Fill;
            scan.Margin = new Padding(4, 6, 4, 6);
            cardRow.Controls.Add(scan, 1, 0);
            Button clear = Ui.Btn(L.T("card_clear"), 12F, Ui.Gray, Color.White,
                delegate { _card = ""; ShowCard(); });
            clear.Dock = DockStyle.Fill;
            clear.Margin = new Padding(4, 6, 0, 6);
            cardRow.Controls.Add(clear, 2, 0);
            root.Controls.Add(cardRow, 1, 5);
            ShowCard();

            _permBox = BuildPerms(u);
            root.Controls.Add(_permBox, 0, 6); root.SetColumnSpan(_permBox, 2);
            // Permissions show only for the cashier role, because saving an admin discards them.
            _role.SelectedIndexChanged += delegate { _permBox.Visible = _role.SelectedIndex == 0; };
            _permBox.Visible = _role.SelectedIndex == 0;

            TableLayoutPanel btns = Ui.Table(2, 1);
            Ui.Cols(btns, -50, -50);
            Button save = Ui.Btn(L.T("save"), 14F, Ui.Green, Color.White, delegate { SaveClicked(); });
            save.Dock = DockStyle.Fill;
            // Cancel closes the dialog with Cancel and writes nothing; CancelButton lets Esc do
            // the same.
            Button cancel = Ui.Btn(L.T("cancel"), 14F, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            cancel.Dock = DockStyle.Fill;
            btns.Controls.Add(save, 0, 0);
            btns.Controls.Add(cancel, 1, 0);
            root.Controls.Add(btns, 0, 7); root.SetColumnSpan(btns, 2);
            Controls.Add(root);

            CancelButton = cancel;
        }

        private void ShowCard()
        {
            // Blank shows the "none" text in gray; otherwise the masked code is shown in green.
            _cardLbl.Text = Fmt.IsBlank(_card) ? L.T("card_none") : Cards.Mask(_card);
            _cardLbl.ForeColor = Fmt.IsBlank(_card) ? Ui.Gray : Ui.GreenText;
        }

        // The account holding it, if any, so the login screen is unambiguous.
        private User CardOwner(string code)
        {
            if (Fmt.IsBlank(code)) return null;
            foreach (User o in Store.Users)
                if (!ReferenceEquals(o, _u) && o.Card == code) return o;
            return null;
        }

        /// <summary>
        /// A null from the capture dialog means nothing was read, and the pending card stays as it
        /// was. A card held by someone else is refused here and checked again on save, because the
        /// pending card may come from the stored value rather than a scan.
        /// </summary>
        private void CaptureCard()
        {
            string code = CardCaptureForm.Capture(this);
            if (code == null) return;
            User owner = CardOwner(code);
            if (owner != null)
            {
                BigMsg.Info(this, L.T("card_in_use", owner.Name));
                return;
            }
            _card = code;
            ShowCard();
            BigMsg.Info(this, L.T("card_saved", Cards.Mask(code)));
        }

        /// <summary>
        /// Builds the permission page: a title row, a row of preset buttons and a scrolling list of
        /// grouped check boxes. Without the "users" license the title shows the locked text in red
        /// and every box and preset is disabled.
        /// </summary>
        private Control BuildPerms(User u)
        {
            TableLayoutPanel wrap = Ui.Table(1, 3);
            Ui.Rows(wrap, 34, 46, -100);
            bool can = License.Allows("users");
            Label title = Ui.Lbl(can ? L.T("perms_title") : License.LockedText("users"),
                11F, true, ContentAlignment.MiddleLeft);
            title.ForeColor = can ? Ui.Gray : Ui.Red;
            wrap.Controls.Add(title, 0, 0);

            // Grouped, so the page is read the way it is used instead of as
            // one flat list.  The HR group sits with its own module, not
            // inside Stock.
            System.Collections.Generic.List<string> ordered =
                new System.Collections.Generic.List<string>(Perms.DesktopRights);
            ordered.AddRange(HrDesk.DeskRights);
            TableLayoutPanel top = Ui.Table(1, 1);
            top.Dock = DockStyle.Fill; top.AutoScroll = true; top.RowCount = 0;
            RowFitter.Attach(top);
            string lastGroup = null;

            // A group header row is added where a new group starts.
            string[] order = { "og_rights_sell", "og_rights_money", "og_rights_stock", "og_rights_proc", "og_rights_hr" };
            System.Collections.Generic.List<string> arranged = new System.Collections.Generic.List<string>();
            // Orders keys by group, following the order array; inside a group they keep their
            // place in the combined list. RightGroup only ever returns these five names, so every
            // key lands in exactly one group.
            foreach (string g in order)
            {
                foreach (string key in ordered)
                    if (RightGroup(HrDesk.RightLabel(key)) == g) arranged.Add(key);
            }
            foreach (string key in arranged)
            {
                string label = HrDesk.RightLabel(key);
                string group = RightGroup(label);
                if (group != lastGroup)
                {
                    lastGroup = group;
                    // Each header takes a new row; the first is 40 high and later ones are 50,
                    // leaving a gap above each new group.
                    int first = top.RowCount; top.RowCount += 1;
                    top.RowStyles.Add(new RowStyle(SizeType.Absolute, first == 0 ? 40 : 50));
                    GroupHeader head = new GroupHeader(L.T(group), OptionHelp.GroupIcon(group));
                    if (first == 0) head.Margin = new Padding(0, 0, 0, 4);
                    top.Controls.Add(head, 0, first);
                }
                int row = top.RowCount; top.RowCount += 1;
                top.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                CheckBox cb = new OptionCheck(OptionHelp.IconOf(label));
                cb.Text = L.T(label);
                cb.UseMnemonic = false;
                cb.Font = Ui.F(11.5F);
                // An admin's boxes show the defaults, so switching the role to cashier starts from
                // the default set rather than from everything on.
                cb.Checked = u.IsAdmin ? Perms.Default(key) : Perms.Can(u, key);
                cb.Dock = DockStyle.Fill;
                cb.Margin = new Padding(4, 2, 4, 0);
                // Disabled boxes are still read on save, so without the license a cashier keeps
                // whatever values were loaded.
                cb.Enabled = can;
                // Indexer assignment: if a key appears twice, the map keeps the last box.
                _perms[key] = cb;
                top.Controls.Add(cb, 0, row);
                // A short explanation row of 22 follows a check box only when help text exists for
                // its label.
                string why = OptionHelp.Why(label);
                if (why != null)
                {
                    int r = top.RowCount; top.RowCount += 1;
                    top.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
                    top.Controls.Add(new OptionWhy(why), 0, r);
                }
            }
            // Breathing room under the last row so the scrollbar is clear of
            // the final tick.
            top.RowCount += 1;
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));

            wrap.Controls.Add(top, 0, 2);

            FlowLayoutPanel presets = new FlowLayoutPanel();
            presets.Dock = DockStyle.Fill;
            presets.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            // The cashier preset passes null, which resets every box to its default; the other
            // presets tick exactly the keys they list.
            presets.Controls.Add(Preset("wo_preset_cashier", can, null));
            presets.Controls.Add(Preset("wo_preset_waiter", can, Perms.PresetRights("waiter")));
            presets.Controls.Add(Preset("wo_preset_kitchen", can, Perms.PresetRights("kitchen")));
            wrap.Controls.Add(presets, 0, 1);
            return wrap;
        }

        // The group a right's label belongs to.
        private static string RightGroup(string label)
        {
            switch (label)
            {
                case "perm_sell":
                case "perm_void":
                case "perm_waiter":
                case "perm_drawer":
                case "perm_kitchen":
                case "perm_reprint":
                case "perm_returns":
                case "perm_invoice":
                case "perm_discount_over":
                case "perm_price_change":
                    return "og_rights_sell";
                case "perm_credit":
                case "perm_reports":
                case "perm_money_reports":
                case "perm_expenses":
                case "perm_shifts_any":
                case "ins_plan_right":
                case "ins_edit_right":
                case "ins_refund_right":
                    return "og_rights_money";
                case "perm_proc_request":
                case "perm_proc_approve":
                case "perm_proc_match":
                    return "og_rights_proc";
                case "hr_r_hr_payroll":
                case "hr_r_hr_manage":
                    return "og_rights_hr";
                default:
                    return "og_rights_stock";
            }
        }

        /// <summary>
        /// For example, the waiter preset checks a box only when Array.IndexOf finds its key in the
        /// waiter array, and unchecks every other box.
        /// </summary>
        private Button Preset(string label, bool enabled, string[] only)
        {
            Button b = Ui.Btn(L.T(label), 11F, Ui.LightGray, Ui.Text, delegate
            {
                foreach (System.Collections.Generic.KeyValuePair<string, CheckBox> kv in _perms)
                    kv.Value.Checked = only == null ? Perms.Default(kv.Key)
                        : Array.IndexOf(only, kv.Key) >= 0;
            });
            b.Size = new Size(150, 40);
            b.Enabled = enabled;
            return b;
        }

        /// <summary>
        /// Same count as the panel's AdminCount: admins that are active.
        /// </summary>
        private static int ActiveAdmins()
        {
            int n = 0;
            foreach (User x in Store.Users)
                if (x.IsAdmin && x.Active) n++;
            return n;
        }

        private static TextBox Pass()
        {
            // LTR explicitly, so a password in an RTL form is typed and shown
            // left to right.
            return new TextBox { Font = Ui.F(14F), Dock = DockStyle.Fill,
                UseSystemPasswordChar = true, RightToLeft = RightToLeft.No };
        }

        /// <summary>
        /// Checks run in order, and the first failure shows a message and keeps the dialog open
        /// with nothing written. Two blank password boxes count as matching.
        /// </summary>
        private void SaveClicked()
        {
            if (Fmt.IsBlank(_name.Text))
            {
                BigMsg.Info(this, L.T("name_needed"));
                return;
            }
            if (_pass.Text != _confirm.Text)
            {
                BigMsg.Info(this, L.T("passwords_differ"));
                return;
            }
            // The card is checked again here, since the pending value may be the stored card
            // rather than a fresh scan.
            User clash = CardOwner(_card);
            if (clash != null)
            {
                BigMsg.Info(this, L.T("card_in_use", clash.Name));
                return;
            }
            // Refuses to turn the only active admin into a cashier. It applies only to existing
            // active admins whose role box now says cashier.
            if (!_isNew && _u.IsAdmin && _u.Active && _role.SelectedIndex != 1 && ActiveAdmins() <= 1)
            {
                BigMsg.Info(this, L.T("cant_demote_last_admin"));
                return;
            }
            _u.Name = _name.Text.Trim();
            // A null pending card is stored as empty.
            _u.Card = _card ?? "";
            _u.Role = _role.SelectedIndex == 1 ? "admin" : "cashier";
            if (_u.IsAdmin)
                _u.Perms = ""; // administrators have every right
            else
            {
                System.Collections.Generic.Dictionary<string, bool> chosen =
                    new System.Collections.Generic.Dictionary<string, bool>();
                foreach (System.Collections.Generic.KeyValuePair<string, CheckBox> kv in _perms)
                    chosen[kv.Key] = kv.Value.Checked;
                // Rights this screen does not offer, switched off elsewhere,
                // are carried over instead of switched back on.
                Perms.KeepHidden(chosen, _isNew ? null : _u);
                _u.Perms = HrDesk.EncodeRights(chosen);
            }
            // New users always get a password from the box; existing users only when something was
            // typed, so a blank box keeps the old password.
            if (_isNew || !Fmt.IsBlank(_pass.Text))
                Store.SetPassword(_u, _pass.Text);
            // Setting OK closes the dialog and makes Edit return true, which is the caller's cue
            // to add and save.
            DialogResult = DialogResult.OK;
        }
    }
}
