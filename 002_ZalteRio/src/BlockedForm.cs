using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The full screen a locked install shows: the licence is there but the vendor has blocked it.
    /// It says how to reach support so that the block can be lifted, and it offers a backup of the
    /// records first.
    ///
    /// Escape is swallowed, so the only way out is the Exit button. While the screen is showing it
    /// polls the portal, and once the block is lifted the screen closes on its own.
    /// </summary>
    public class BlockedForm : Form
    {
        public static string Phone { get { return BrandPack.SupportWhatsAppShown; } }

        private readonly Label _status;
        private readonly Timer _poll;
        private bool _lifted;

        /// <summary>Shows the screen over <paramref name="owner"/> and returns true once the block has been lifted.</summary>
        public static bool Run(IWin32Window owner)
        {
            using (BlockedForm f = new BlockedForm())
            {
                f.ShowDialog(owner);
                return f._lifted;
            }
        }

        public BlockedForm()
        {
            Ui.Setup(this, true);
            Text = L.T("blk_title");

            TableLayoutPanel page = Ui.Table(3, 3);
            Ui.Cols(page, -100, 640, -100);
            Ui.Rows(page, -100, 0, -100);
            page.BackColor = Ui.Bg;
            string code = License.RequestCode();

            TableLayoutPanel box = Ui.Table(1, 10);
            Ui.Rows(box, 150, 52, 34, 44, 84, 34, 62, 58, 44, 56);
            box.AutoSize = true;
            box.BackColor = Ui.Panel;
            box.Padding = new Padding(26, 18, 26, 20);
            box.Margin = new Padding(0);

            if (Ui.Illustration("support") != null)
            {
                var art = new IllustrationBox("support");
                art.Margin = new Padding(0, 0, 0, 6);
                box.Controls.Add(art, 0, 0);
            }
            Label title = Ui.Lbl(L.T("blk_title"), 22, true, ContentAlignment.MiddleCenter);
            title.ForeColor = Ui.Red;
            box.Controls.Add(title, 0, 1);

            Label wa1 = Ui.Lbl(L.T("blk_wa_on"), 14, false, ContentAlignment.MiddleCenter);
            box.Controls.Add(wa1, 0, 2);
            Label wa2 = Ui.Lbl(Phone, 20, true, ContentAlignment.MiddleCenter);
            wa2.RightToLeft = RightToLeft.No;
            box.Controls.Add(wa2, 0, 3);
            wa1.Visible = wa2.Visible = BrandPack.HasSupportWhatsApp;
            // The body row grows when the support hours are shown under it.
            string hours = BrandPack.SupportHours(L.Locale);
            if (hours.Length > 0) box.RowStyles[4] = new RowStyle(SizeType.Absolute, 112);
            var body = Ui.WrapLbl(L.T("blk_body") + (hours.Length > 0 ? "\n" + L.T("support_contact_hours", hours) : ""), 11.5f, false, ContentAlignment.MiddleCenter);
            body.ForeColor = Ui.Gray;
            box.Controls.Add(body, 0, 4);
            Label machine = Ui.Lbl(L.T("blk_machine", "‎" + code + "‎"), 11, false, ContentAlignment.MiddleCenter);
            box.Controls.Add(machine, 0, 5);

            Button chat = Ui.Btn(L.T("blk_write"), 15, Color.FromArgb(37, 211, 102), Color.White, delegate {
                try { System.Diagnostics.Process.Start(BrandPack.WhatsAppLink(L.T("blk_wa_text", code))); } catch (Exception ex) { Store.Log(ex); }
            });
            chat.Dock = DockStyle.Fill;
            chat.Margin = new Padding(0, 6, 0, 6);
            chat.Visible = BrandPack.HasSupportWhatsApp;
            box.Controls.Add(chat, 0, 6);

            Button backup = Ui.Btn(L.T("blk_backup"), 13, Ui.LightGray, Ui.Blue, delegate { DoBackup(); });
            backup.Dock = DockStyle.Fill;
            backup.Margin = new Padding(60, 4, 60, 6);
            box.Controls.Add(backup, 0, 7);

            _status = Ui.Lbl(L.T("blk_checking"), 10, false, ContentAlignment.MiddleCenter);
            _status.ForeColor = Ui.Gray;
            box.Controls.Add(_status, 0, 8);

            Button exit = Ui.Btn(L.T("exit"), 13, Ui.Red, Color.White, delegate { Close(); });
            exit.Dock = DockStyle.Fill;
            exit.Margin = new Padding(170, 4, 170, 4);
            box.Controls.Add(exit, 0, 9);

            page.Controls.Add(box, 1, 1);
            Controls.Add(page);

            // The portal event is static, so the handler is released again when the window closes.
            EventHandler onChanged = delegate {
                try { BeginInvoke((MethodInvoker)CheckLifted); } catch (Exception) { } // the handle is gone
            };
            PortalLink.Changed += onChanged;
            FormClosed += delegate { PortalLink.Changed -= onChanged; };

            _poll = new Timer();
            _poll.Interval = 60000;
            _poll.Tick += delegate { PhoneHome.Poll(); CheckLifted(); };
            Shown += delegate { _poll.Start(); PhoneHome.Poll(); };
            FormClosed += delegate { _poll.Stop(); _poll.Dispose(); };
        }

        private void CheckLifted()
        {
            if (IsDisposed || _lifted) return;
            if (License.Blocked()) return;
            _lifted = true;
            _status.ForeColor = Ui.GreenText;
            _status.Text = L.T("blk_lifted");
            BigMsg.Info(this, L.T("blk_lifted"), "support");
            Close();
        }

        private void DoBackup()
        {
            if (Store.HasUsers() && !LoginForm.Elevate(this)) return;
            using (BackupForm f = new BackupForm()) f.ShowDialog(this);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // No way out but the button: Escape has nothing to close here.
            if (keyData == Keys.Escape) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
