/*
 * Lets the owner type a licence card and redeem it, and Run reports whether this machine was
 * activated. Go first checks the typed text locally, then locks the input and calls
 * LicenceCardClient.Redeem on a background thread. Finish runs back on the UI thread through
 * BeginInvoke, unlocks the input and shows the message in a colour that depends on the outcome. On
 * success it sets _done, wipes the field and closes. However the form closes, the attached
 * CodeInput is cleared.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio {
    // Lets the owner type a licence card and activate this machine with it.
    public class LicenceCardForm : Form {
        private readonly TextBox _code;
        private readonly Label _status;
        private readonly Button _go;
        /// <summary>
        /// Set only by Finish after a successful redemption; Run returns it.
        /// </summary>
        private bool _done;
        private CodeInput _codeInput;
        private static readonly Font CodeFont = new Font("Consolas", 18f, FontStyle.Bold);

        public static bool Run(IWin32Window owner) {
            using (LicenceCardForm f = new LicenceCardForm()) { f.ShowDialog(owner); return f._done; }
        }

        public LicenceCardForm() {
            Ui.Setup(this, false);
            Text = L.T("lic_card_title");
            ClientSize = new Size(600, 480);

            TableLayoutPanel p = Ui.Table(1, 8);
            Ui.Rows(p, new float[] { 44f, 70f, 30f, 62f, 58f, 62f, -100f, 52f });
            p.Padding = new Padding(22, 14, 22, 14);
            p.BackColor = Ui.Panel;

            p.Controls.Add(Ui.Lbl(L.T("lic_card_title"), 16f, true, ContentAlignment.MiddleCenter), 0, 0);
            Label intro = Ui.Lbl(L.T("lic_card_intro"), 10.5f, false, ContentAlignment.MiddleCenter);
            intro.ForeColor = Ui.Gray;
            p.Controls.Add(intro, 0, 1);
            // Marked left-to-right so the code does not read backwards under a right-to-left layout.
            p.Controls.Add(Ui.Lbl(L.T("lic_card_machine", "\u200E" + License.RequestCode() + "\u200E"), 10.5f, false, ContentAlignment.MiddleCenter), 0, 2);

            _code = new TextBox();
            _code.TextAlign = HorizontalAlignment.Center;
            _code.Font = CodeFont;
            _code.Dock = DockStyle.Fill;
            _code.RightToLeft = RightToLeft.No;     // the card is written left to right
            _code.MaxLength = 400;
            _code.BackColor = Color.White;
            _code.Margin = new Padding(0, 8, 0, 8);
            // Kept in a field so the FormClosed handler can clear it.
            _codeInput = CodeInput.Attach(_code, CodeFormat.LicenceCardCode);
            p.Controls.Add(_code, 0, 3);

            _go = Ui.Btn(L.T("lic_card_activate"), 14f, Ui.Green, Color.White, delegate { Go(); });
            _go.Dock = DockStyle.Fill;
            _go.Margin = new Padding(0, 6, 0, 4);
            p.Controls.Add(_go, 0, 4);

            Label phone = Ui.Lbl(L.T("lic_card_phone", LicenceCardClient.HelpHost), 9.5f, false, ContentAlignment.MiddleCenter);
            phone.ForeColor = Ui.Gray;
            p.Controls.Add(phone, 0, 5);

            _status = Ui.Lbl("", 11f, true, ContentAlignment.MiddleCenter);
            p.Controls.Add(_status, 0, 6);

            Button x = Ui.Btn(L.T("close"), 12f, Ui.LightGray, Ui.Text, delegate { Close(); });
            x.Dock = DockStyle.Fill;
            x.Margin = new Padding(160, 4, 160, 4);
            p.Controls.Add(x, 0, 7);
            Controls.Add(p);
            // Pressing Enter triggers Go, which repeats the local check before any network call.
            AcceptButton = _go;
            FormClosed += delegate { _codeInput.Clear(); };
        }

        internal void ShowOutcome(string text, bool ok, bool offline) {
            // Green means success, orange means offline, and red means any other failure.
            _status.ForeColor = ok ? Ui.GreenText : offline ? Ui.OrangeText : Ui.Red;
            _status.Text = text;
        }

        internal string CodeText { get { return _code.Text; } set { _code.Text = value; } }

        private void Go() {
            // The text is read on the UI thread; the worker thread gets only this string and never
            // touches the controls.
            string typed = _code.Text;
            string why = LicenceCardClient.LocalProblem(typed);
            if (why != null) { ShowOutcome(why, false, false); _code.Focus(); return; }
            // Locked so a second redemption cannot start while one is running; Finish unlocks
            // both.
            _go.Enabled = false; _code.Enabled = false;
            ShowOutcome(L.T("lic_card_working"), false, false);
            // Replaces the red colour set by ShowOutcome with blue for the in-progress message.
            _status.ForeColor = Ui.BlueText;

            Thread t = new Thread(delegate () {
                CardOutcome r;
                // Any exception becomes a generic server message, so Finish always has an outcome
                // to show.
                try { r = LicenceCardClient.Redeem(typed); }
                catch (Exception ex) { Store.Log(ex); r = new CardOutcome(); r.Message = L.T("lic_card_server", "+1 555 555 0100"); }
                // If the form has already closed, BeginInvoke can throw; the catch lets the thread
                // end quietly.
                try { BeginInvoke(new MethodInvoker(delegate () { Finish(r); })); } catch (Exception) { }
            });
            // A background thread does not keep the process alive after the windows close.
            t.IsBackground = true;
            t.Start();
        }

        private void Finish(CardOutcome r) {
            _go.Enabled = true; _code.Enabled = true;
            ShowOutcome(r.Message, r.Ok, r.Offline);
            // After a failure the typed text stays in the field so the owner can correct it.
            if (!r.Ok) return;
            // A redeemed card is cleared from the field and its undo buffer.
            _done = true; _code.Clear(); _code.ClearUndo(); Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Escape closes the dialog, and Run then returns false unless a redemption has already
            // succeeded.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
