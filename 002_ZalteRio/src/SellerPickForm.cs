using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
    /// <summary>
    /// Who is selling this order. Optional and by name, never by password.
    ///
    /// Closing without choosing leaves the sale where it was; "No one" clears it.
    /// </summary>
    public class SellerPickForm : Form {
        /// <summary>True when the cashier chose (or cleared) a seller.</summary>
        public bool Done;
        /// <summary>The chosen seller, or null for "No one".</summary>
        public StaffMember Picked;

        public static bool Ask(IWin32Window owner, out StaffMember picked) {
            using (SellerPickForm f = new SellerPickForm()) {
                f.ShowDialog(owner);
                picked = f.Picked;
                return f.Done;
            }
        }

        public SellerPickForm() {
            Ui.Setup(this, false);
            Text = L.T("stf_seller_title");
            BackColor = Ui.Panel;
            ClientSize = new Size(720, 520);
            Padding = new Padding(12);

            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, new float[] { 44F, -100F, 60F });
            t.Controls.Add(Ui.Lbl(L.T("stf_seller_title"), 15F, true, ContentAlignment.MiddleLeft), 0, 0);

            FlowLayoutPanel tiles = StaffUi.Tiles();
            foreach (StaffMember m in StaffDesk.Load()) {
                if (!m.Active) continue;
                StaffMember mm = m;
                tiles.Controls.Add(StaffUi.Tile(m.Name,
                    m.Id == StaffDesk.PickId ? Ui.Green : Ui.Blue,
                    (a, b) => { Picked = mm; Done = true; Close(); }));
            }
            t.Controls.Add(tiles, 0, 1);

            TableLayoutPanel bot = StaffUi.Line(2);
            Ui.Cols(bot, new float[] { -55F, -45F });
            bot.Controls.Add(StaffUi.Btn("stf_seller_none", Ui.Orange,
                (a, b) => { Picked = null; Done = true; Close(); }), 0, 0);
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, (a, b) => Close());
            bot.Controls.Add(cancel, 1, 0);
            t.Controls.Add(bot, 0, 2);

            Controls.Add(t);
            CancelButton = cancel;
        }
    }
}
