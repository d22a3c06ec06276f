using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Asks whether this till should share another terminal's catalogue, or opens the
    // Backup settings where that is set up.
    public class CatalogShareForm : Form
    {
        private bool _on;
        private bool _openSettings;
        /// <summary>
        /// Returns true when sharing is on after the dialog, whichever way it was turned on. The
        /// settings tab is opened only after the dialog has been disposed, so the two never show at
        /// once.
        /// </summary>
        public static bool Ask(IWin32Window owner)
        {
            bool openSettings;
            using (CatalogShareForm f = new CatalogShareForm())
            {
                f.ShowDialog(owner);
                if (f._on) return true;
                openSettings = f._openSettings;
            }
            if (openSettings) CatalogAccess.OpenBackupTab(owner);
            // "Sharing" may have been turned on in the Backup tab while it was open.
            return CatalogAccess.Sharing;
        }

        public CatalogShareForm()
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(640, 300);
            Padding = new Padding(20);

            // One control per row, so the label and the button row each stretch to the panel.
            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, 48, -100, 64);
            t.Controls.Add(Ui.Lbl(L.T("catalog_title"), 16, true, ContentAlignment.MiddleCenter), 0, 0);
            Label why = Ui.Lbl(L.T("cat_share_why"), 13, false, ContentAlignment.MiddleCenter);
            t.Controls.Add(why, 0, 1);

            TableLayoutPanel btns = Ui.Table(3, 1);
            Ui.Cols(btns, -40, -35, -25);
            Button on = Ui.Btn(L.T("cat_share_on"), 13, Ui.Green, Color.White, delegate
            {
                // The answer counts only when the confirmation is accepted; otherwise the dialog
                // stays open.
                if (CatalogAccess.AskTurnOn(this)) { _on = true; DialogResult = DialogResult.OK; }
            });
            on.Dock = DockStyle.Fill;
            btns.Controls.Add(on, 0, 0);
            Button back = Ui.Btn(L.T("cat_open_backup"), 12, Ui.Blue, Color.White, delegate
            {
                _openSettings = true;
                DialogResult = DialogResult.Cancel;
            });
            back.Dock = DockStyle.Fill;
            btns.Controls.Add(back, 1, 0);
            Button no = Ui.Btn(L.T("cat_not_now"), 12, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            no.Dock = DockStyle.Fill;
            btns.Controls.Add(no, 2, 0);
            t.Controls.Add(btns, 0, 2);
            Controls.Add(t);
            // Escape acts as "not now" and Enter as turning sharing on.
            CancelButton = no;
            AcceptButton = on;
        }
    }
}
