/*
 * Shows a modal dialog where the user types or pastes a trial extension code, submits it on a
 * worker thread and reports the reply. Run opens the form and returns whether an extension
 * succeeded. Go locks the inputs and passes the text to TrialExtensionClient.Submit off the UI
 * thread, then hands the outcome back through BeginInvoke to Finish. Finish unlocks the inputs and
 * colours the message by outcome. On success it sets _done, calls License.ForgetTier and closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    public class TrialExtensionForm : Form
    {
        readonly TextBox _code;
        readonly Label _status;
        readonly LinkLabel _help;
        readonly Button _go;
        /// <summary>
        /// Set only by Finish on a successful outcome, so closing with the button or Escape leaves
        /// it false.
        /// </summary>
        bool _done;

        // Large font for short typed codes, small one for long pasted tokens.
        static readonly Font CodeFont = new Font("Consolas", 20f, FontStyle.Bold);
        static readonly Font TokenFont = new Font("Consolas", 8.5f);

        public static bool Run(IWin32Window owner)
        {
            using (TrialExtensionForm f = new TrialExtensionForm())
            {
                f.ShowDialog(owner);
                // Read inside the using block, after ShowDialog returns and before the form is
                // disposed.
                return f._done;
            }
        }

        public TrialExtensionForm()
        {
            Ui.Setup(this, false);
            Text = L.T("lic_ext_title");
            ClientSize = new Size(560, 436);

            TableLayoutPanel root = Ui.Table(1, 8);
            Ui.Rows(root, new float[] { 44, 70, 30, 74, 58, -100, 26, 52 });
            root.Padding = new Padding(22, 14, 22, 14);
            root.BackColor = Ui.Panel;

            root.Controls.Add(Ui.Lbl(L.T("lic_ext_title"), 16f, true, ContentAlignment.MiddleCenter), 0, 0);
            Label stepSub = Ui.Lbl(L.T("lic_ext_intro_paste"), 10.5f, false, ContentAlignment.MiddleCenter);
            stepSub.ForeColor = Ui.Gray;
            root.Controls.Add(stepSub, 0, 1);
            // Left-to-right marks around the request code keep its characters in order when the
            // translated sentence is right-to-left.
            Label machine = Ui.Lbl(L.T("lic_ext_machine", "\u200E" + License.RequestCode() + "\u200E"),
                10.5f, false, ContentAlignment.MiddleCenter);
            root.Controls.Add(machine, 0, 2);

            // Paste is allowed here: a full token is accepted as it is.
            _code = new TextBox();
            _code.Multiline = true;
            _code.WordWrap = true;
            _code.AcceptsReturn = false;
            _code.TextAlign = HorizontalAlignment.Center;
            _code.Font = CodeFont;
            _code.Dock = DockStyle.Fill;
            _code.RightToLeft = RightToLeft.No;
            _code.MaxLength = 8000;
            // The predicate is true for anything that looks like a full token, or for text over 14
            // characters from which no extension code can be extracted.
            CodeInput.Attach(_code, CodeFormat.ExtensionCode,
                raw => TrialExtension.LooksLikeToken(raw)
                    || (raw.Length > 14 && CodeMask.Extract(raw, CodeFormat.ExtensionCode) == null));
            _code.BackColor = Color.White;
            // Switch to the small font once the text is longer than a short code.
            _code.TextChanged += delegate
            {
                // Over 24 characters the small font applies, and deleting back to 24 restores the
                // large one; the reference check skips reassigning the same shared font.
                Font want = _code.TextLength > 24 ? TokenFont : CodeFont;
                if (!ReferenceEquals(_code.Font, want)) _code.Font = want;
            };
            root.Controls.Add(_code, 0, 3);

            _go = Ui.Btn(L.T("lic_ext_activate"), 14f, Ui.Green, Color.White, delegate { Go(); });
            _go.Dock = DockStyle.Fill;
            _go.Margin = new Padding(0, 6, 0, 4);
            root.Controls.Add(_go, 0, 4);

            _status = Ui.Lbl("", 11.5f, true, ContentAlignment.MiddleCenter);
            root.Controls.Add(_status, 0, 5);

            _help = ErrorHelpUi.Link();
            _help.Dock = DockStyle.Fill;
            root.Controls.Add(_help, 0, 6);

            Button close = Ui.Btn(L.T("close"), 12f, Ui.LightGray, Ui.Text, delegate { Close(); });
            close.Dock = DockStyle.Fill;
            close.Margin = new Padding(140, 4, 140, 4);
            root.Controls.Add(close, 0, 7);

            Controls.Add(root);
            // Enter runs Go, and because AcceptsReturn is false the multiline box does not take
            // Enter as a newline.
            AcceptButton = _go;
        }

        /// <summary>
        /// The server's reply, and the troubleshooting link only when it failed.
        /// </summary>
        internal void ShowOutcome(string text, bool ok, bool offline)
        {
            ShowOutcome(text, ok, offline, null);
        }

        internal void ShowOutcome(string text, bool ok, bool offline, string help)
        {
            ErrorHelpUi.Show(_help, ok ? null : help);
            // Success is green, an offline failure orange and any other failure red.
            _status.ForeColor = ok ? Ui.GreenText : (offline ? Ui.OrangeText : Ui.Red);
            _status.Text = text;
        }

        internal string CodeText
        {
            get { return _code.Text; }
            set { _code.Text = value; }
        }

        void Go()
        {
            // The text is read on the UI thread because the worker must not touch controls.
            string typed = _code.Text;
            _go.Enabled = false;
            _code.Enabled = false;
            ShowOutcome(L.T("lic_ext_working"), false, false);
            // ShowOutcome paints the failure colour, which is replaced here so the working message
            // is blue.
            _status.ForeColor = Ui.BlueText;
            Thread t = new Thread(delegate()
            {
                ExtensionOutcome o;
                // Any exception becomes a generic server-error outcome with its help link, so
                // Finish always runs and re-enables the inputs.
                try { o = TrialExtensionClient.Submit(typed); }
                catch (Exception x)
                {
                    Store.Log(x);
                    o = new ExtensionOutcome { Message = L.T("lic_ext_server"), Help = ErrorHelp.UrlOfKey("lic_ext_server") };
                }
                try
                {
                    // If the form was closed meanwhile, BeginInvoke throws and the result is
                    // dropped by the empty catch.
                    BeginInvoke(new MethodInvoker(delegate { Finish(o); }));
                }
                catch { }
            });
            // A background thread does not keep the process alive while a request is still
            // pending.
            t.IsBackground = true;
            t.Start();
        }

        void Finish(ExtensionOutcome o)
        {
            _go.Enabled = true;
            _code.Enabled = true;
            ShowOutcome(o.Message, o.Ok, o.Offline, o.Help);
            // On failure the dialog stays open with the inputs re-enabled for another try.
            if (!o.Ok) return;
            _done = true;
            License.ForgetTier();
            BigMsg.Info(this, o.Message, "trial");
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes even during a request; the worker's later BeginInvoke then falls into
            // its empty catch.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
