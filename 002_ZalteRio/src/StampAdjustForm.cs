/*
 * A desk dialog that collects a signed stamp count and a reason for one customer. Ask builds the
 * form and shows it modally. Only on OK does it read the two text boxes back into its out
 * parameters. The OK button runs the same count parse and checks as Ask before it closes the
 * dialog, so Ask only ever sees input that has passed them.
 */
using System;
using System.Windows.Forms;

namespace ZalteRio
{
    // Desk dialog for adjusting a customer's stamp card by hand. It asks for a signed stamp
    // count and a reason. A zero count or an empty reason is refused with a message.
    public class StampAdjustForm : Form
    {
        /// <summary>
        /// Ask reads both boxes after ShowDialog returns, while the form is still inside its using
        /// block.
        /// </summary>
        private readonly TextBox _count, _reason;

        public static bool Ask(IWin32Window owner, Customer c, out int count, out string reason)
        {
            // The out parameters must be set on every path, so they get neutral values before the
            // early return on cancel.
            count = 0; reason = "";
            using (var f = new StampAdjustForm(c))
            {
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                // Stripping "+" lets "+5" parse like "5". The int cast truncates toward zero, so
                // an entry of 2.7 becomes 2.
                count = (int)Fmt.ParseMoney(f._count.Text.Replace("+", ""));
                reason = f._reason.Text.Trim();
                return true;
            }
        }

        public StampAdjustForm(Customer c)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new System.Drawing.Size(560, 330);
            Padding = new Padding(16);

            var t = Ui.Table(1, 6);
            Ui.Rows(t, 50f, 30f, 56f, 30f, 56f, -100f);

            t.Controls.Add(Ui.Lbl(L.T("stp_adjust") + " — " + c.Name, 16f, true, System.Drawing.ContentAlignment.MiddleCenter), 0, 0);
            t.Controls.Add(Ui.Lbl(L.T("stp_adjust_count"), 11f, false, System.Drawing.ContentAlignment.MiddleLeft), 0, 1);
            _count = new TextBox { Font = Ui.F(16f, false), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No };
            t.Controls.Add(_count, 0, 2);
            t.Controls.Add(Ui.Lbl(L.T("stp_adjust_reason"), 11f, false, System.Drawing.ContentAlignment.MiddleLeft), 0, 3);
            _reason = new TextBox { Font = Ui.F(15f, false), Dock = DockStyle.Fill };
            t.Controls.Add(_reason, 0, 4);

            var buttons = Ui.Table(2, 1);
            Ui.Cols(buttons, -55f, -45f);
            var ok = Ui.Btn(L.T("ok"), 15f, Ui.Green, System.Drawing.Color.White, delegate
            {
                // This is the same parse as Ask's, so an entry such as 0.4 truncates to 0 and is
                // refused here, not handed to the caller as zero.
                if ((int)Fmt.ParseMoney(_count.Text.Replace("+", "")) == 0) { BigMsg.Info(this, L.T("stp_desk_adjust_zero")); return; }
                if (_reason.Text.Trim().Length == 0) { BigMsg.Info(this, L.T("stp_err_reason")); return; }
                // Setting DialogResult closes the modal dialog. The early returns above leave it
                // open so the user can correct the input.
                DialogResult = DialogResult.OK;
            });
            var no = Ui.Btn(L.T("cancel"), 15f, Ui.Gray, System.Drawing.Color.White, delegate { DialogResult = DialogResult.Cancel; });
            ok.Dock = DockStyle.Fill; no.Dock = DockStyle.Fill;
            buttons.Controls.Add(ok, 0, 0);
            buttons.Controls.Add(no, 1, 0);
            t.Controls.Add(buttons, 0, 5);

            Controls.Add(t);
            CancelButton = no; AcceptButton = ok;
        }
    }
}
