using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The first question of a brand-new installation: does this till keep its data on this
    /// computer (local mode), or does it sell from a cloud account shared by several tills
    /// (cloud mode)? Also shown again when the first-run pairing screen goes back.
    /// </summary>
    public class ModePickForm : Form
    {
        private string _result;

        /// <summary>
        /// Shows the choice and returns "local" or "cloud", or null when the window was closed
        /// without a choice (Escape, the close box or the quit button).
        /// </summary>
        public static string Run(IWin32Window owner)
        {
            using (ModePickForm f = new ModePickForm())
            {
                if (owner != null) f.ShowDialog(owner); else f.ShowDialog();
                return f._result;
            }
        }

        private ModePickForm()
        {
            Ui.Setup(this, false);
            Text = CT.T("mode_pick_title");
            BackColor = Ui.Panel;
            ClientSize = new Size(820, 520);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            TableLayoutPanel root = Ui.Table(1, 4);
            Ui.Rows(root, 64, 56, -100, 64);
            root.Padding = new Padding(24, 16, 24, 16);

            root.Controls.Add(Ui.Lbl(CT.T("mode_pick_title"), 20, true, ContentAlignment.MiddleCenter), 0, 0);
            Label note = Ui.WrapLbl(CT.T("mode_pick_note"), 11.5f, false, ContentAlignment.MiddleCenter);
            note.ForeColor = Ui.Gray;
            root.Controls.Add(note, 0, 1);

            TableLayoutPanel cards = Ui.Table(2, 1);
            Ui.Cols(cards, -50, -50);
            cards.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            cards.Controls.Add(Card("local", CT.T("mode_pick_local"), CT.T("mode_pick_local_desc"), Ui.Green), 0, 0);
            cards.Controls.Add(Card("cloud", CT.T("mode_pick_cloud"), CT.T("mode_pick_cloud_desc"), Ui.Blue), 1, 0);
            root.Controls.Add(cards, 0, 2);

            Button quit = Ui.Btn(L.T("cancel"), 12, Ui.LightGray, Ui.Text, delegate { _result = null; Close(); });
            quit.Dock = DockStyle.None;
            quit.Size = new Size(220, 48);
            quit.Anchor = AnchorStyles.None;
            root.Controls.Add(quit, 0, 3);

            Controls.Add(root);
            CancelButton = quit;
        }

        /// <summary>One big clickable card: a coloured button with the mode's name and a line
        /// saying what it means. A click anywhere on the card picks the mode.</summary>
        private Control Card(string mode, string title, string desc, Color color)
        {
            string pick = mode;
            TableLayoutPanel card = Ui.Table(1, 2);
            Ui.Rows(card, 84, -100);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(10);
            card.BackColor = Color.White;
            card.Cursor = Cursors.Hand;
            card.Name = "mode_" + mode;

            Button b = Ui.Btn(title, 16, color, Color.White, delegate { Choose(pick); });
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(12, 12, 12, 6);
            b.Name = "mode_pick_" + mode;
            card.Controls.Add(b, 0, 0);

            Label d = Ui.WrapLbl(desc, 11.5f, false, ContentAlignment.TopCenter);
            d.ForeColor = Ui.Text;
            d.Margin = new Padding(14, 6, 14, 12);
            card.Controls.Add(d, 0, 1);

            EventHandler choose = delegate { Choose(pick); };
            card.Click += choose;
            d.Click += choose;
            return card;
        }

        private void Choose(string mode)
        {
            _result = mode;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // 1 and 2 pick the cards from the keyboard, left to right as drawn.
            if (keyData == Keys.D1 || keyData == Keys.NumPad1) { Choose("local"); return true; }
            if (keyData == Keys.D2 || keyData == Keys.NumPad2) { Choose("cloud"); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
