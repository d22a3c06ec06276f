/*
 * Builds the attendance tab and holds the Open entry point for the form. FillDevices joins the
 * stored devices with the bridge's device list by Id. It shows an attendance and bridge status
 * line and puts counts of held and pending items on two buttons. Import and PollNow first check
 * that attendance is on; PollNow and TestDevice also need a device known to the bridge. Open runs
 * its access checks in a fixed order before showing the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		readonly ListView _devs = Ui.BigList (11, 32);
		readonly Label _attHead = new Label ();
		/// <summary>
		/// Created without a handler. The Click handlers are attached in AttTab, and the texts and
		/// colours change on each fill.
		/// </summary>
		readonly Button _holdBtn = StaffUi.Btn ("att_tab_map", Ui.Orange, null);
		readonly Button _waitBtn = StaffUi.Btn ("att_tab_pending", Ui.Orange, null);

		TabPage AttTab () {
			var p = Page ("att_nav");
			var t = Ui.Table (1, 4);
			Ui.Rows (t, HrUi.Tall ? 88 : 64, -100, 58, 58);
			_attHead.Dock = DockStyle.Fill;
			_attHead.Font = Ui.F (10, false);
			_attHead.ForeColor = Ui.Gray;
			_attHead.AutoEllipsis = true;
			_attHead.TextAlign = ContentAlignment.MiddleLeft;
			t.Controls.Add (_attHead, 0, 0);
			foreach (var c in new[] { "att_f_name", "att_f_brand", "att_f_route", "hr_col_status", "hr_dk_last_punch", "att_br_host" })
				_devs.Columns.Add (L.T (c), 150);
			_devs.DoubleClick += (s, e) => { EditDevice(); };
			StaffUi.Spread (_devs, 20, 14, 22, 14, 14, 16);
			t.Controls.Add (_devs, 0, 1);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("att_add_device", Ui.Green, (s, e) =>
					{ if (HrDeviceForm.Edit (this, null)) Reload (); }),
				StaffUi.Btn ("edit", Ui.Blue, (s, e) => { EditDevice (); }),
				StaffUi.Btn ("hr_dk_import", Ui.Blue, (s, e) => { Import (); }),
				StaffUi.Btn ("att_br_poll", Ui.Gray, (s, e) => { PollNow (); }),
				StaffUi.Btn ("att_br_test", Ui.Gray, (s, e) => { TestDevice (); })), 0, 2);
			_holdBtn.Click += (s, e) =>
				{ using (var f = new HrHoldingForm ()) f.ShowDialog (this); Reload (); };
			_waitBtn.Click += (s, e) =>
				{ using (var f = new HrApprovalsForm ()) f.ShowDialog (this); Reload (); };
			t.Controls.Add (HrUi.Buttons (_holdBtn, _waitBtn,
				StaffUi.Btn ("att_tab_raw", Ui.Gray, (s, e) =>
					{ using (var f = new HrRawForm ()) f.ShowDialog (this); }),
				StaffUi.Btn ("att_template", Ui.Gray, (s, e) =>
					HrUi.SaveText (this, "attendance-template.csv", "CSV|*.csv",
						AttFiles.Template (HrDesk.Locale))),
				StaffUi.Btn ("att_br_scan", Ui.Gray, (s, e) => { ScanNetwork (); })), 0, 3);
			p.Controls.Add (t);
			return p;
		}

		void FillDevices () {
			var s = HrDesk.Att ();
			var bridge = HrBridge.Devices ();
			var held = HrDesk.Holding ().Count;
			var wait = HrDesk.PendingApprovals ().Count;
			var bridges = 0;
			// Only enabled bridge devices count toward the status line.
			foreach (var b in bridge) if (b.Enabled) bridges++;
			_attHead.Text = (s.On ? L.T ("att_privacy_short") : "🔒 " + L.T ("hr_dk_att_off"))
				+ (bridges > 0 ? "\n" + L.T ("hr_dk_bridge_on", bridges) : "");
			_attHead.ForeColor = s.On ? Ui.Gray : Ui.Red;
			_holdBtn.Text = L.T ("att_tab_map") + (held > 0 ? " (" + held.ToString (Fmt.Inv) + ")" : "");
			_waitBtn.Text = L.T ("att_tab_pending") + (wait > 0 ? " (" + wait.ToString (Fmt.Inv) + ")" : "");
			// The buttons turn orange only when something is waiting.
			_holdBtn.BackColor = held > 0 ? Ui.Orange : Ui.Gray;
			_waitBtn.BackColor = wait > 0 ? Ui.Orange : Ui.Gray;
			_devs.BeginUpdate ();
			_devs.Items.Clear ();
			foreach (var d in HrDesk.Devices ()) {
				// The matching bridge entry, if any. Its last error replaces the status text, and
				// its host and port replace the serial; a port of 0 is left out.
				var live = bridge.Find (x => x.Id == d.Id);
				var it = new ListViewItem (d.Name);
				it.SubItems.Add (d.Brand + (d.Model.Length > 0 ? " " + d.Model : ""));
				it.SubItems.Add (L.T (d.Route == "bridge" ? "hr_dk_route_bridge" : "att_route_" + d.Route));
				it.SubItems.Add (live != null && live.LastError.Length > 0 ? "⚠ " + live.LastError : L.T ("att_status_" + d.Status));
				DateTimeOffset at;
				it.SubItems.Add (Stamps.TryParseIso (d.LastPunch, out at) ? Fmt.DateTimeShown (at.DateTime) : "");
				it.SubItems.Add (live != null ? live.Host + (live.Port > 0 ? ":" + live.Port.ToString (Fmt.Inv) : "") : d.Serial);
				// Red for a blocked device or a bridge error.
				if (d.Status == "blocked" || (live != null && live.LastError.Length > 0)) it.ForeColor = Ui.Red;
				it.Tag = d;
				_devs.Items.Add (it);
			}
			if (_devs.Items.Count == 0) _devs.Items.Add (new ListViewItem (L.T ("")));
			_devs.EndUpdate ();
		}

		AttDevice SelDevice () { return HrUi.Sel (_devs) as AttDevice; }

		void EditDevice () {
			var d = SelDevice ();
			if (d == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			if (HrDeviceForm.Edit (this, d)) Reload ();
		}

		bool AttOn () {
			if (HrDesk.Att ().On) return true;
			BigMsg.Info (this, L.T ("hr_dk_att_off"));
			return false;
		}

		void Import () {
			if (!AttOn ()) return;
			using (var f = new HrImportForm (SelDevice ())) f.ShowDialog (this);
			Reload ();
		}

		void PollNow () {
			if (!AttOn ()) return;
			var d = SelDevice ();
			// Polling needs a device on the bridge route that the bridge also knows.
			if (d == null || d.Route != "bridge" || HrBridge.Find (d.Id) == null) {
				BigMsg.Info (this, L.T ("hr_dk_pick_bridge")); return;
			}
			Cursor = Cursors.WaitCursor;
			List<KeyValuePair<ZalteRio.Devices.BridgeDevice, ZalteRio.Devices.BridgePoll>> all;
			// The cursor is restored in finally, even if polling throws.
			try { all = HrBridge.PollAll (true, d.Id); } finally { Cursor = Cursors.Default; }
			// An empty result gets the busy message; otherwise only the first result is reported.
			if (all.Count == 0) { BigMsg.Info (this, L.T ("hr_dk_busy")); return; }
			var p = all[0].Value;
			BigMsg.Info (this, p.Ok
				? L.T ("hr_dk_read_ok", p.Punches.Count)
				: L.T ("att_br_failed") + "\n" + p.Error);
			Reload ();
		}

		void TestDevice () {
			var d = SelDevice ();
			// Testing checks only that the bridge knows the device, not whether attendance is on.
			var b = d == null ? null : HrBridge.Find (d.Id);
			if (b == null) { BigMsg.Info (this, L.T ("hr_dk_pick_bridge")); return; }
			Cursor = Cursors.WaitCursor;
			ZalteRio.Devices.BridgePoll p;
			try { p = HrBridge.Test (b); } finally { Cursor = Cursors.Default; }
			BigMsg.Info (this, p.Ok
				? L.T ("att_br_test_ok", p.Serial, p.Clock, p.Users.Count)
				: L.T ("att_br_failed") + "\n" + p.Error);
		}

		void ScanNetwork () {
			if (!BigMsg.Confirm (this, L.T ("att_br_scan_help"))) return;
			var prefix = TextPrompt.Ask (this, L.T ("att_br_prefix"), DeskBridgeLinks.LocalPrefix ());
			// A null prefix means the prompt was cancelled. A null scan result gets the wait
			// message and an empty one the "none found" message.
			if (prefix == null) return;
			Cursor = Cursors.WaitCursor;
			List<KeyValuePair<string, string>> found;
			try { found = HrBridge.Scan (prefix); } finally { Cursor = Cursors.Default; }
			if (found == null) {
				BigMsg.Info (this, L.T ("hr_dk_scan_wait"));
				return;
			}
			if (found.Count == 0) {
				BigMsg.Info (this, L.T ("att_br_scan_none", prefix));
				return;
			}
			var rows = new List<string> ();
			foreach (var f in found)
				rows.Add (f.Key + "  —  " + L.T ("att_br_brand_" + f.Value));
			BigMsg.Info (this, L.T ("hr_dk_scan_found", string.Join ("\n", rows.ToArray ())));
		}

		/// <summary>
		/// Checks run in order: web hand-off, staff module on, licence, HR on, then user right or
		/// elevation. The form opens modally only if every check passes.
		/// </summary>
		public static void Open (IWin32Window owner) {
			if (StaffDesk.Web (owner, "hr")) return;
			if (!StaffDesk.On) { BigMsg.Info (owner, L.T ("hr_needs_staff")); return; }
			if (!License.Allows ("feat_hr")) { License.ShowLocked (owner, "feat_hr"); return; }
			if (!HrDesk.On) { BigMsg.Info (owner, L.T ("hr_dk_off")); return; }
			if (!HrDesk.UserRight && !LoginForm.Elevate (owner)) return;
			using (var f = new HrForm ()) f.ShowDialog (owner);
		}
	}
}
