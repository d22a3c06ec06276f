/*
 * Collects a name and a password typed twice on first start, and creates an administrator account
 * from them. Run shows the borderless form modally. The OK button, which is also the accept
 * button, calls Create; Create validates the fields, stores the user, makes it the current session
 * and closes the dialog with OK. Run then returns Session.Current, or null when the dialog ends
 * any other way.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // التشغيل الأول بلا مستخدم: ينشئ حساب المدير.
    public class FirstRunForm : Form
    {
        readonly TextBox _name, _pass, _confirm;

        /// <summary>
        /// Reads Session.Current rather than a field of the form, because Create puts the new user
        /// there just before setting the OK result.
        /// </summary>
        public static User Run(IWin32Window owner)
        {
            using (var f = new FirstRunForm())
                return f.ShowDialog(owner) == DialogResult.OK ? Session.Current : null;
        }

        FirstRunForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;   // بلا إطار استعادة/تصغير
            BackColor = Ui.Panel;
            ClientSize = new Size(500, 620);
            StartPosition = FormStartPosition.CenterScreen;

            var t = Ui.Table(1, 9);
            Ui.Rows(t, 170, 40, 60, 56, 56, 56, 72, 48, -100);
            t.Padding = new Padding(28, 18, 28, 18);

            var logo = new PictureBox();
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Dock = DockStyle.Fill;
            logo.Image = Ui.LogoOn(Ui.Panel);
            t.Controls.Add(logo, 0, 0);

            t.Controls.Add(Ui.Lbl(L.T("welcome_admin"), 18f, true, ContentAlignment.MiddleCenter), 0, 1);
            var sub = Ui.Lbl(L.T("first_run_note"), 11f, false, ContentAlignment.MiddleCenter);
            sub.ForeColor = Ui.Gray;
            t.Controls.Add(sub, 0, 2);

            _name = Field(t, 3, L.T("name"), false);
            _pass = Field(t, 4, L.T("password"), true);
            _confirm = Field(t, 5, L.T("confirm_password"), true);

            var ok = Ui.Btn(L.T("ok"), 17f, Ui.Green, Color.White, (s, e) => Create());
            ok.Dock = DockStyle.Fill;
            ok.Margin = new Padding(0, 8, 0, 6);
            t.Controls.Add(ok, 0, 6);

            Controls.Add(t);
            AcceptButton = ok;
        }

        /// <summary>
        /// Password fields go into the table inside the row returned by Ui.WithKeyboard and are
        /// forced left-to-right; the name box is added directly. In both cases the TextBox itself
        /// is returned, so Create can read its Text.
        /// </summary>
        TextBox Field(TableLayoutPanel t, int row, string cue, bool pass)
        {
            var b = new TextBox();
            b.Font = Ui.F(15f);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(0, 6, 0, 6);
            if (pass) { b.UseSystemPasswordChar = true; b.RightToLeft = RightToLeft.No; }
            MainForm.SetCue(b, cue);
            if (pass)
            {
                var row2 = Ui.WithKeyboard(b);
                row2.Margin = new Padding(0, 6, 0, 6);
                t.Controls.Add(row2, 0, row);
            }
            else t.Controls.Add(b, 0, row);
            return b;
        }

        void Create()
        {
            if (Fmt.IsBlank(_name.Text)) { BigMsg.Info(this, L.T("name_needed")); return; }
            // Only equality is checked here, so two matching empty passwords pass.
            if (_pass.Text != _confirm.Text) { BigMsg.Info(this, L.T("passwords_differ")); return; }
            // A failure is logged and shown, and the form stays open with its inputs for another
            // try.
            try
            {
                // The name is trimmed but the password is stored as typed, and the account gets
                // the role string admin.
                Session.Current = Store.CreateUser(_name.Text.Trim(), "admin", _pass.Text);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); _name.Focus(); }
    }
}
