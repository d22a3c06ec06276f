using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The manual-card confirmation: the store using a card machine of their own
    /// still records the sale, only with the last four digits and the approval
    /// number — no card number is ever stored.
    /// </summary>
    public class CardConfirmForm : Form
    {
        readonly TextBox _last4;
        readonly TextBox _auth;

        /// <summary>
        /// Shows the question. <paramref name="askDigits"/> is false for an exchange,
        /// whose new slip never carries digits of its own. Returns false on cancel;
        /// <paramref name="last4"/> and <paramref name="auth"/> are empty then and
        /// after an <b>Approved</b> with digits left blank.
        /// </summary>
        public static bool Ask(IWin32Window owner, decimal amount, bool askDigits,
                               out string last4, out string auth)
        {
            last4 = ""; auth = "";
            using (var f = new CardConfirmForm(amount, askDigits))
            {
                CustomerScreens.ShowPayment(L.T("ptl_amount_due"), amount, qr: null,
                                            note: L.T("ptl_note_take_card"));
                try
                {
                    if (f.ShowDialog(owner) != DialogResult.Yes) return false;
                    last4 = f.Last4; auth = f.Auth; return true;
                }
                finally { CustomerScreens.EndPayment(); }
            }
        }

        /// <summary>The last four digits of the card; empty when not entered.</summary>
        public string Last4 = "";
        /// <summary>The approval number; empty when not entered.</summary>
        public string Auth = "";

        internal CardConfirmForm(decimal amount, bool askDigits)
        {
            PayUi.Setup(this, L.T("pay_card_title"), 600, askDigits ? 420 : 320);
            var root = Ui.Table(2, askDigits ? 7 : 5);
            Ui.Cols(root, -50f, -50f);
            if (askDigits) Ui.Rows(root, 84f, 40f, 64f, 56f, 56f, 12f, 76f);
            else Ui.Rows(root, 84f, 40f, 76f, 12f, 76f);

            var head = PayUi.Big(L.T("pay_card_amount", Fmt.MoneyCur(amount)), 30f, Ui.Dark);
            root.Controls.Add(head, 0, 0); root.SetColumnSpan(head, 2);

            var keyIn = PayUi.Wrap(L.T("pay_card_key_in"), 12f);
            keyIn.ForeColor = Ui.Gray;
            root.Controls.Add(keyIn, 0, 1); root.SetColumnSpan(keyIn, 2);

            var ask = PayUi.Wrap(L.T("pay_card_question", Fmt.MoneyCur(amount)), 15f, true);
            root.Controls.Add(ask, 0, 2); root.SetColumnSpan(ask, 2);

            int row = 3;
            if (askDigits)
            {
                _last4 = Digits(4);
                root.Controls.Add(Ui.WrapLbl(L.T("pay_card_last4"), 12f, false, ContentAlignment.MiddleLeft), 0, row);
                root.Controls.Add(_last4, 1, row);
                row++;
                _auth = Digits(12);
                root.Controls.Add(Ui.WrapLbl(L.T("pay_card_auth"), 12f, false, ContentAlignment.MiddleLeft), 0, row);
                root.Controls.Add(_auth, 1, row);
                row++;
            }
            row++; // the rows kept free above
            var no = PayUi.Btn(L.T("pay_card_approved_btn"), Ui.Green, (o, e) => Accept());
            var back = PayUi.Btn(L.T("pay_card_declined_btn"), Ui.Gray,
                                 (o, e) => { DialogResult = DialogResult.No; });
            no.Font = Ui.F(15f, true);
            back.Font = Ui.F(12f, true);
            root.Controls.Add(no, 0, row);
            root.Controls.Add(back, 1, row);
            Controls.Add(root);
            AcceptButton = no;
            CancelButton = back;
        }

        static TextBox Digits(int max)
        {
            // Digits are read left to right, whatever the language of the screen.
            return new TextBox
            {
                Font = Ui.F(16f), Dock = DockStyle.Fill, RightToLeft = RightToLeft.No,
                MaxLength = max, Margin = new Padding(4, 8, 4, 8)
            };
        }

        void Accept()
        {
            if (_last4 != null) Last4 = CardMask.Last4(_last4.Text);
            if (_auth != null) Auth = CardMask.Code(_auth.Text, 12);
            DialogResult = DialogResult.Yes;
        }
    }
}
