/*
 * Actions on the roster grid. Placing works with no row selected (null id), removing needs a row,
 * and laying a pattern needs a real person rather than the open row; each action refills the
 * roster after its dialog.
 */
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		StaffMember SelRow () {
			return HrUi.Sel (_grid) as StaffMember;
		}

		void PlaceCell () {
			var m = SelRow ();
			using (var f = new HrCellForm (_rw, m == null ? null : m.Id, false)) f.ShowDialog (this);
			FillRoster ();
		}

		void RemoveCell () {
			var m = SelRow ();
			if (m == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			using (var f = new HrCellForm (_rw, m.Id, true)) f.ShowDialog (this);
			FillRoster ();
		}

		void LayPattern () {
			var m = SelRow ();
			if (m == null || m.Id.Length == 0) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			using (var f = new HrPatternForm (_rw, m)) f.ShowDialog (this);
			FillRoster ();
		}
	}
}
