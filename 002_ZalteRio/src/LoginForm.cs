/*
 * Signs a user in by choosing a name and typing a password, or by a card read, and also serves as
 * the manager-approval prompt. SignIn shows the form for all active users. Elevate shows it for
 * admins only and returns whether an admin was confirmed. The name combo and the _users list are
 * filled together, so a combo index picks the matching User. Each key character reaching the form
 * is fed to the card buffer, and ProcessCmdKey decides whether Enter ends a card read or is
 * handled otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // شاشة الدخول — اسم ثم كلمة مرور.
    public class LoginForm : Form
    {
        readonly ComboBox _user;
        readonly TextBox _pass;
        readonly bool _adminOnly;
        public User Result;
        // حقن اختباري — يترك الإنتاج بلا أثر.
        internal delegate bool ElevateFn(IWin32Window owner);
        internal static ElevateFn ElevateHook;

        /// <summary>
        /// Result is read only after an OK result; any other close gives null.
        /// </summary>
        public static User SignIn(IWin32Window owner)
        {
            using (var f = new LoginForm(false, null))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : null;
        }

        public static bool Elevate(IWin32Window owner) { return Elevate(owner, null); }
        // «ماذا»: ما طلب رفع الصلاحية. بلا معناه الشاشة تقول «لدخول المدير» وحده.
        // يُمرَّر نصاً مُترجَماً من المستدعين.
        public static bool Elevate(IWin32Window owner, string what)
        {
            // An admin session needs no prompt. When the hook is set, it replaces the dialog
            // entirely.
            if (Session.IsAdmin) return true;
            if (ElevateHook != null) return ElevateHook(owner);
            using (var f = new LoginForm(true, Fmt.IsBlank(what) ? L.T("admin_login") : L.T("approve_for", what)))
            {
                // OK alone is not enough: Result must be set and must be an admin. TryLogin and
                // CardLogin both set Result before OK.
                var ok = f.ShowDialog(owner) == DialogResult.OK && f.Result != null && f.Result.IsAdmin;
                // في السحابة تصبح هوية الموافق هي الجلسة الحالية.
                if (ok && Store.CloudMode)
                {
                    Session.Current = f.Result;
                    CloudLink.RaiseSessionChanged();
                }
                return ok;
            }
        }

        /// <summary>
        /// Kept in the same order as the combo items, so SelectedIndex indexes both.
        /// </summary>
        readonly List<User> _users = new List<User>();
        readonly CardSwipe _swipe = new CardSwipe();

        LoginForm(bool adminOnly, string subtitle)
        {
            _adminOnly = adminOnly;
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;   // بلا إطار استعادة/تصغير
            BackColor = Ui.Panel;
            ClientSize = new Size(440, 500);
            StartPosition = FormStartPosition.CenterScreen;

            var t = Ui.Table(1, 10);
            Ui.Rows(t, 76, 38, 26, 50, 24, 50, 58, 46, -100, 32);
            t.Padding = new Padding(32, 18, 32, 14);

            var logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Dock = DockStyle.Fill;
            logo.Image = Ui.LogoOn(Ui.Panel);
            t.Controls.Add(logo, 0, 0);

            var title = Ui.Lbl(Store.Settings.Get("shop_name", ""), 16f, true, ContentAlignment.MiddleCenter);
            t.Controls.Add(title, 0, 1);
            var sub = Ui.Lbl(Fmt.IsBlank(subtitle) ? L.T("login") : subtitle, 11f, false, ContentAlignment.MiddleCenter);
            sub.ForeColor = Ui.Gray;
            t.Controls.Add(sub, 0, 2);

            _user = new ComboBox();
            _user.DropDownStyle = ComboBoxStyle.DropDownList;
            _user.Font = Ui.F(13f);
            _user.Dock = DockStyle.Fill;
            _user.Margin = new Padding(0, 6, 0, 6);
            // In admin-only mode, non-admins are left out of both lists.
            foreach (var u in Store.ActiveUsers())
                if (!adminOnly || u.IsAdmin) { _users.Add(u); _user.Items.Add(u.Name); }
            var role = Ui.Lbl("", 10f, false, ContentAlignment.MiddleCenter);
            role.ForeColor = Ui.Gray;
            EventHandler showRole = (s, e) =>
            {
                int i = _user.SelectedIndex;
                role.Text = (i < 0 || i >= _users.Count) ? "" : L.T(_users[i].IsAdmin ? "role_admin" : "role_cashier");
            };
            // The first user is selected and the role text set before the handlers are attached.
            // This keeps the selection from moving focus to _pass, which is not created yet at
            // this point.
            if (_user.Items.Count > 0) _user.SelectedIndex = 0;
            showRole(null, EventArgs.Empty);
            _user.SelectedIndexChanged += showRole;
            _user.SelectedIndexChanged += (s, e) => _pass.Focus();   // إلى كلمة المرور بلا فأرة
            t.Controls.Add(_user, 0, 3);
            t.Controls.Add(role, 0, 4);

            _pass = new TextBox();
            _pass.Font = Ui.F(13f);
            _pass.Dock = DockStyle.Fill;
            _pass.UseSystemPasswordChar = true;
            _pass.RightToLeft = RightToLeft.No;
            _pass.Margin = new Padding(0, 6, 0, 6);
            MainForm.SetCue(_pass, L.T("password"));
            _pass.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; TryLogin(); } };
            var passRow = Ui.WithKeyboard(_pass);
            passRow.Margin = new Padding(0, 6, 0, 6);
            t.Controls.Add(passRow, 0, 5);

            var ok = Ui.Btn(L.T("login"), 17f, Ui.Green, Color.White, (s, e) => TryLogin());
            ok.Dock = DockStyle.Fill;
            ok.Margin = new Padding(0, 6, 0, 6);
            t.Controls.Add(ok, 0, 6);
            var cancel = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White, (s, e) => DialogResult = DialogResult.Cancel);
            cancel.Dock = DockStyle.Fill;
            cancel.Height = 44;
            t.Controls.Add(cancel, 0, 7);

            // The card hint appears only when Cards reports a registered card for this mode.
            if (Cards.AnyRegistered(adminOnly))
            {
                var swipe = Ui.Lbl(L.T("card_login_hint"), 11f, false, ContentAlignment.MiddleCenter);
                swipe.ForeColor = Ui.Gray;
                t.Controls.Add(swipe, 0, 8);
            }
            t.Controls.Add(Ui.PoweredBy(22, 9f), 0, 9);

            Controls.Add(t);
            CancelButton = cancel;
            AcceptButton = ok;
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); _pass.Focus(); }

        /// <summary>
        /// Each character reaching the form's KeyPress is fed to the card buffer before normal
        /// handling.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        { _swipe.Feed(e.KeyChar); base.OnKeyPress(e); }

        // الدخول بقارئ البطاقات: قبضةٌ سريعة يختم الرمز وتخلو الكلمة.
        void CardLogin(string code)
        {
            User u;
            // A cloud failure clears the password, shows the cloud message and keeps the dialog
            // open.
            try { u = Store.FindUserByCard(code); }
            catch (CloudException ex) { _pass.Clear(); BigMsg.Cloud(this, ex); _pass.Focus(); return; }
            // The password box is cleared on every path out of a card read.
            _pass.Clear();
            if (u == null) { BigMsg.Info(this, L.T("card_unknown")); _pass.Focus(); return; }
            // In admin-only mode a valid non-admin card is refused here, since the card lookup is
            // not filtered like the name list.
            if (_adminOnly && !u.IsAdmin) { BigMsg.Info(this, L.T("card_not_admin")); _pass.Focus(); return; }
            Result = u; DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                var sc = new KeyMap();
                sc.Note(Keys.Up, "↑ ↓", L.T("sc_login_user"));
                sc.Note(Keys.Return, "Enter", L.T("sc_login_enter"));
                sc.Note(Keys.Escape, "Esc", L.T("cancel"));
                if (Cards.AnyRegistered(_adminOnly))
                    sc.Note(Keys.Return, L.T("card_login"), L.T("sc_login_card"));
                Shortcuts.Show(this, L.T("login"), sc.Help);
                return true;
            }
            // This check comes before the focused-combo rule below, so a card read that ends while
            // the name list has focus still signs in.
            if (keyData == Keys.Return)            // ختم القبضة — ليست إدخال لوحة
            {
                string c = _swipe.Take();
                if (c != null) { CardLogin(c); return true; }
            }
            // أسهم ↑↓ تبدّل حسابات الدخول إن لم تكن قائمة الأسماء هي المركَّز عليها.
            if ((keyData == Keys.Up || keyData == Keys.Down) && !_user.Focused && _user.Items.Count > 0)
            {
                int i = _user.SelectedIndex + (keyData == Keys.Up ? -1 : 1);
                if (i >= 0 && i < _user.Items.Count) _user.SelectedIndex = i;
                return true;
            }
            // Enter in the name list moves to the password box instead of submitting.
            if (keyData == Keys.Return && _user.Focused) { _pass.Focus(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void TryLogin()
        {
            int i = _user.SelectedIndex;
            // No selection, as with an empty user list, does nothing.
            if (i < 0 || i >= _users.Count) return;
            var u = _users[i];
            bool ok;
            // A cloud error keeps the dialog open with focus on the password box.
            try { ok = Store.VerifyPassword(u, _pass.Text); }
            catch (CloudException ex) { BigMsg.Cloud(this, ex); _pass.Focus(); return; }
            if (!ok)
            {
                BigMsg.Info(this, L.T("wrong_password"));
                // Selecting the wrong password lets the next typing replace it.
                _pass.SelectAll(); _pass.Focus();
                return;
            }
            Result = u;
            DialogResult = DialogResult.OK;
        }
    }
}
