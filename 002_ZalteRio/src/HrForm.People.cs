/*
 * Holds the form's shared state, the constructor and the people and documents tabs. The
 * constructor builds the header and adds tabs in a fixed order: people, documents, leave, payroll,
 * then attendance, roster, timesheets, records and labour. ShowTab and TabText indices follow that
 * order. Reload reloads the staff list and HR files into _staff and _files and then refills every
 * tab, so the fill methods elsewhere rely on those two caches being current. The documents tab
 * shows an expiry board and can attach or view a scan for a document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
		/// <summary>
		/// Read once when the form is built. Columns and tabs built from it do not change if the
		/// setting changes while the form is open.
		/// </summary>
		readonly bool _pay = HrDesk.Pay;
		/// <summary>
		/// Replaced on each Reload; every tab reads people from here.
		/// </summary>
		List<StaffMember> _staff = new List<StaffMember> ();
		/// <summary>
		/// HR files matched to staff by id, also replaced on each Reload.
		/// </summary>
		List<HrEmployee> _files = new List<HrEmployee> ();
		readonly ListView _people = Ui.BigList (11, 32);
		readonly ListView _docs = Ui.BigList (11, 30);
		readonly ListView _leave = Ui.BigList (11, 30);
		readonly ListView _bal = Ui.BigList (10.5f, 28);
		readonly ListView _runs = Ui.BigList (11, 32);
		readonly CheckBox _docsAll = new CheckBox ();
		readonly Label _balHead = new Label ();
		readonly Label _leaveNote = new Label ();

		public HrForm () {
			Ui.Setup (this, true);
			Text = L.T ("hr_nav");
			var t = Ui.Table (1, 2);
			Ui.Rows (t, 52, -100);
			t.Padding = new Padding (8);
			var head = StaffUi.Line (3);
			Ui.Cols (head, -64, -18, -18);
			var title = Ui.Lbl (L.T ("hr_nav") + "  ·  " + L.T ("hr_dk_subtitle"), 16, true, ContentAlignment.MiddleLeft);
			title.AutoEllipsis = true;
			head.Controls.Add (title, 0, 0);
			head.Controls.Add (StaffUi.Btn ("hr_settings", Ui.Blue, (s, e) =>
				{ if (HrSetupForm.Edit (this)) Reload (); }), 1, 0);
			var close = StaffUi.Btn ("close", Ui.Red, (s, e) => { Close (); });
			head.Controls.Add (close, 2, 0);
			// Setting CancelButton lets the Escape key close the form.
			CancelButton = close;
			t.Controls.Add (head, 0, 0);
			_tabs.Font = Ui.F (11.5f, true);
			_tabs.RightToLeftLayout = L.IsRtl;
			_tabs.Padding = new Point (14, 6);
			_tabs.TabPages.Add (PeopleTab ());
			_tabs.TabPages.Add (DocsTab ());
			_tabs.TabPages.Add (LeaveTab ());
			_tabs.TabPages.Add (PayTab ());
			AddMoreTabs (_tabs);
			t.Controls.Add (_tabs, 0, 1);
			Controls.Add (t);
			// Reload runs last because the fill methods write into lists that the tab builders
			// above create and give columns.
			Reload ();
		}

		void MoreTabs (TabControl tabs) {
			tabs.TabPages.Add (AttTab ());
			tabs.TabPages.Add (RosterTab ());
			tabs.TabPages.Add (EvalTab ());
			tabs.TabPages.Add (RecordsTab ());
			tabs.TabPages.Add (LabourTab ());
		}

		void MoreReload () {
			FillDevices ();
			FillRoster ();
			FillEvalPeople ();
			FillEval ();
			FillRecords ();
			FillLabour ();
		}

		void AddMoreTabs (TabControl tabs) {
			MoreTabs (tabs);
		}

		/// <summary>
		/// Out-of-range indices are ignored instead of throwing.
		/// </summary>
		public void ShowTab (int i) {
			if (i >= 0 && i < _tabs.TabCount) _tabs.SelectedIndex = i;
		}

		public int TabCount { get { return _tabs.TabCount; } }

		/// <summary>
		/// Returns an empty string for an index outside the tab range.
		/// </summary>
		public string TabText (int i) {
			if (i < 0 || i >= _tabs.TabCount) return "";
			return _tabs.TabPages[i].Text;
		}

		internal static TabPage Page (string key) {
			return new TabPage (L.T (key)) { BackColor = Ui.Bg, Padding = new Padding (6) };
		}

		static Label Locked (string cap) {
			var l = Ui.Lbl ("🔒 " + License.LockedText (cap), 11, true, ContentAlignment.MiddleLeft);
			l.ForeColor = Ui.Red;
			l.AutoEllipsis = true;
			return l;
		}

		/// <summary>
		/// Staff and files load first because FillPeople, FillLeave, FillRoster and the other fills
		/// read them.
		/// </summary>
		void Reload () {
			_staff = StaffDesk.Load ();
			_files = HrDesk.Employees ();
			FillPeople ();
			FillDocs ();
			FillLeave ();
			if (_pay) FillRuns ();
			MoreReload ();
		}

		StaffMember Person (string id) {
			return StaffMember.Find (_staff, id);
		}

		TabPage PeopleTab () {
			var p = Page ("hr_people");
			var t = Ui.Table (1, 2);
			Ui.Rows (t, -100, HrUi.BtnRow);
			foreach (var c in new[] { "hr_col_name", "hr_f_title", "hr_f_dept", "hr_f_status", "hr_f_joined", "hr_documents" })
				_people.Columns.Add (L.T (c), 160);
			_people.DoubleClick += (s, e) => { OpenFile (); };
			StaffUi.Spread (_people, 28, 18, 14, 12, 12, 16);
			t.Controls.Add (_people, 0, 0);
			var buttons = new List<Button> {
				StaffUi.Btn ("hr_open_file", Ui.Blue, (s, e) => { OpenFile (); })
			};
			// The gratuity button appears only with pay and the gratuity pack option; the erase
			// button only for admins.
			if (_pay && HrDesk.Settings ().Pack.Gratuity)
				buttons.Add (StaffUi.Btn ("hr_gr_amount", Ui.Orange, (s, e) => { GratuityOf (); }));
			buttons.Add (StaffUi.Btn ("hr_org_list", Ui.Gray, (s, e) => { OrgList (true); }));
			buttons.Add (StaffUi.Btn ("hr_dk_export", Ui.Gray, (s, e) => { ExportPerson (); }));
			if (HrDesk.Admin) buttons.Add (StaffUi.Btn ("hr_er_button", Ui.Red, (s, e) => { ErasePerson (); }));
			t.Controls.Add (HrUi.Buttons (buttons.ToArray ()), 0, 1);
			p.Controls.Add (t);
			return p;
		}

		void FillPeople () {
			var docs = HrDesk.Docs ();
			_people.BeginUpdate ();
			_people.Items.Clear ();
			foreach (var s in _staff) {
				var f = HrEmployee.Find (_files, s.Id);
				// A missing HR file is replaced by a blank one for display only.
				if (f == null) { f = new HrEmployee (); f.StaffId = s.Id; }
				int count = 0, soon = 0;
				// Counts the person's non-archived documents. "soon" counts those whose expiry is
				// 30 days away or less, which includes ones already expired: a document due in 12
				// days counts, and so does one that expired 5 days ago. Documents without an
				// expiry day never count as soon.
				foreach (var d in docs) {
					if (d.Owner != s.Id || d.Archived) continue;
					count++;
					var left = d.ExpiresDay;
					if (left != DateTime.MinValue && (left - HrDesk.Today).TotalDays <= 30) soon++;
				}
				var it = new ListViewItem (s.Name + (s.Active ? "" : "  (" + L.T ("stf_inactive") + ")"));
				// The job title falls back to the staff role, and the joined day falls back to the
				// staff start.
				it.SubItems.Add (f.JobTitle.Length > 0 ? f.JobTitle : s.Role);
				it.SubItems.Add (f.Department);
				it.SubItems.Add (HrUi.Status (f.Status));
				it.SubItems.Add (HrUi.Day (f.Joined.Length > 0 ? f.Joined : s.Start));
				it.SubItems.Add (count == 0 ? "" : count.ToString (Fmt.Inv) + (soon > 0 ? "  ⚠ " + soon.ToString (Fmt.Inv) : ""));
				if (!s.Active || f.HasLeft) it.ForeColor = Ui.Gray;
				// Orange is applied after gray, so a warning about expiring documents shows even
				// for inactive or departed people.
				if (soon > 0) it.ForeColor = Ui.Orange;
				it.Tag = s;
				_people.Items.Add (it);
			}
			if (_staff.Count == 0) _people.Items.Add (new ListViewItem (L.T ("hr_none_yet")));
			_people.EndUpdate ();
		}

		StaffMember SelPerson () {
			return HrUi.Sel (_people) as StaffMember;
		}

		void OpenFile () {
			var s = SelPerson ();
			if (s == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			if (HrFileForm.Edit (this, s)) Reload ();
		}

		void GratuityOf () {
			var s = SelPerson ();
			if (s == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			BigMsg.Info (this, HrFileForm.GratuityText (s, HrDesk.FileOf (s.Id)));
		}

		void OrgList (bool excel) {
			// Copied into a local so the lookup lambda keeps the list it started with, even if
			// Reload replaces _files.
			var files = _files;
			var s = HrText.OrgList (_staff,
				id => HrEmployee.Find (files, id), HrDesk.Locale, x => x);
			StaffUi.Export (this, new List<TaxSection> { s }, StaffUi.Title (L.T ("hr_org_list")),
				"org-list-" + StaffUi.FileDate (HrDesk.Today), excel);
		}

		TabPage DocsTab () {
			var p = Page ("hr_documents");
			var t = Ui.Table (1, 3);
			Ui.Rows (t, 38, -100, 60);
			_docsAll.Text = L.T ("hr_dk_docs_all");
			_docsAll.Font = Ui.F (11, false);
			_docsAll.Dock = DockStyle.Fill;
			_docsAll.AutoEllipsis = true;
			_docsAll.CheckedChanged += (s, e) => { FillDocs (); };
			var head = StaffUi.Line (2);
			Ui.Cols (head, -55, -45);
			var board = Ui.Lbl (L.T ("hr_expiry_board"), 12, true, ContentAlignment.MiddleLeft);
			board.AutoEllipsis = true;
			head.Controls.Add (board, 0, 0);
			head.Controls.Add (_docsAll, 1, 0);
			t.Controls.Add (head, 0, 0);
			foreach (var c in new[] { "hr_col_owner", "hr_col_doc", "hr_col_number", "hr_col_expires", "hr_col_days_left", "hr_scan" })
				_docs.Columns.Add (L.T (c), 150);
			_docs.DoubleClick += (s, e) => { EditDoc (); };
			StaffUi.Spread (_docs, 24, 22, 16, 13, 15, 10);
			t.Controls.Add (_docs, 0, 1);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("hr_doc_add", Ui.Green, (s, e) =>
					{ if (HrDocForm.Edit (this, null, SelPersonId ())) Reload (); }),
				StaffUi.Btn ("edit", Ui.Blue, (s, e) => { EditDoc (); }),
				StaffUi.Btn ("hr_dk_attach", Ui.Orange, (s, e) => { Attach (); }),
				StaffUi.Btn ("hr_view_scan", Ui.Gray, (s, e) => { ViewScan (); }),
				StaffUi.Btn ("stf_excel", Ui.Green, (s, e) => { DocsOut (true); })), 0, 2);
			p.Controls.Add (t);
			return p;
		}

		string SelPersonId () {
			var s = SelPerson ();
			return s != null ? s.Id : "";
		}

		/// <summary>
		/// Board rows come from HrExpiry.Board using the reminder windows and the show-all flag.
		/// When show-all is on, documents without an expiry day are added after them as undated
		/// rows.
		/// </summary>
		void FillDocs () {
			var s = HrDesk.Settings ();
			var all = HrDesk.Docs ();
			var staff = _staff;
			var rows = HrExpiry.Board (all,
				x => HrDesk.OwnerName (x, staff), HrDesk.Today, s.RemWindows, _docsAll.Checked);
			_docs.BeginUpdate ();
			_docs.Items.Clear ();
			foreach (var r in rows)
				_docs.Items.Add (DocItem (r.Doc, r.OwnerName, r.DaysLeft, true));
			if (_docsAll.Checked)
				foreach (var d in all)
					if (!d.Archived && d.ExpiresDay == DateTime.MinValue)
						_docs.Items.Add (DocItem (d, HrDesk.OwnerName (d.Owner, staff), 0, false));
			if (_docs.Items.Count == 0)
				_docs.Items.Add (new ListViewItem (L.T ("hr_dk_no_docs")));
			_docs.EndUpdate ();
		}

		/// <summary>
		/// Days-left text: a negative value reads as expired that many days ago, zero as expiring
		/// today, and a positive value as days left. Dated rows turn red when expired and orange
		/// within 30 days: -3 is red and 10 is orange. Undated rows get no text and no colour.
		/// </summary>
		static ListViewItem DocItem (HrDocument d, string owner, int left, bool dated) {
			var it = new ListViewItem (owner);
			it.SubItems.Add (HrText.DocName (d, HrDesk.Locale));
			it.SubItems.Add (d.Number);
			it.SubItems.Add (HrUi.Day (d.Expires));
			it.SubItems.Add (!dated ? "" : left < 0 ? L.T ("hr_expired_ago", -left)
				: left == 0 ? L.T ("hr_expires_today") : L.T ("hr_days_left", left));
			it.SubItems.Add (d.File.Length > 0 ? "✓" : "");
			if (dated && left < 0) it.ForeColor = Ui.Red;
			else if (dated && left <= 30) it.ForeColor = Ui.Orange;
			it.Tag = d;
			return it;
		}

		HrDocument SelDoc () {
			return HrUi.Sel (_docs) as HrDocument;
		}

		void EditDoc () {
			var d = SelDoc ();
			if (d == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			if (HrDocForm.Edit (this, d, d.Owner)) Reload ();
		}

		/// <summary>
		/// Checks the file type and a limit of 10 × 1024 × 1024 = 10,485,760 bytes. It then stores
		/// the scan, records type, name (cut to 120 characters) and size on the document, and saves
		/// the document. Cancelling the dialog or any refusal returns before Reload. The success
		/// path and exceptions, which are logged and shown, reach Reload.
		/// </summary>
		void Attach () {
			var d = SelDoc ();
			if (d == null) { BigMsg.Info (this, L.T ("hr_dk_pick")); return; }
			using (var f = new OpenFileDialog ()) {
				f.Filter = "JPEG, PNG, WebP, PDF|*.jpg;*.jpeg;*.png;*.webp;*.pdf";
				if (f.ShowDialog (this) != DialogResult.OK) return;
				try {
					var type = HrDesk.ScanType (f.FileName);
					if (type.Length == 0) { BigMsg.Info (this, L.T ("hr_err_scan_type")); return; }
					var info = new FileInfo (f.FileName);
					if (info.Length > 10 * 1024 * 1024) {
						BigMsg.Info (this, L.T ("hr_err_scan_size")); return;
					}
					var bytes = File.ReadAllBytes (f.FileName);
					d.File = HrDesk.PutScan (d.Id, bytes);
					d.FileType = type;
					d.FileName = HrKeys.Cut (Path.GetFileName (f.FileName), 120);
					d.FileSize = bytes.Length;
					var why = HrDesk.PutDoc (d);
					if (why.Length > 0) { BigMsg.Info (this, L.T (why)); return; }
					Store.Log ("hr: scan attached to document " + d.Id + " by " + StaffDesk.Who ());
				} catch (Exception ex) {
					Store.Log (ex);
					BigMsg.Info (this, ex.Message);
				}
			}
			Reload ();
		}

		void ViewScan () {
			var d = SelDoc ();
			if (d == null || d.File.Length == 0) { BigMsg.Info (this, L.T ("hr_dk_no_scan")); return; }
			var bytes = HrDesk.GetScan (d.Id, d.File);
			// Null bytes mean the scan could not be read back, which gets its own message.
			if (bytes == null) { BigMsg.Info (this, L.T ("hr_dk_scan_closed")); return; }
			// The viewing is logged before the scan is shown or saved.
			Store.Log ("hr: scan of document " + d.Id + " viewed by " + StaffDesk.Who ());
			// PDF and WebP scans are offered as a file to save instead of being shown in
			// HrScanForm. "scan.pdf" is the default name when none is stored.
			if (d.FileType == "application/pdf" || d.FileType == "image/webp") {
				HrUi.SaveText (this, d.FileName.Length > 0 ? d.FileName : "scan.pdf", "*|*.*", bytes);
				return;
			}
			using (var v = new HrScanForm (HrText.DocName (d, HrDesk.Locale) + "  ·  "
				+ HrDesk.OwnerName (d.Owner, _staff), bytes))
				v.ShowDialog (this);
		}

		/// <summary>
		/// Exports five columns, leaving out the scan mark, and only rows tagged with a document,
		/// so the "no documents" placeholder is skipped.
		/// </summary>
		void DocsOut (bool excel) {
			var s = new TaxSection {
				Key = "documents",
				Title = L.T ("hr_expiry_board"),
				Columns = new[] {
					L.T ("hr_col_owner"), L.T ("hr_col_doc"), L.T ("hr_col_number"),
					L.T ("hr_col_expires"), L.T ("hr_col_days_left")
				}
			};
			foreach (ListViewItem it in _docs.Items)
				if (it.Tag is HrDocument)
					s.Rows.Add (new object[] { it.Text, it.SubItems[1].Text, it.SubItems[2].Text,
						it.SubItems[3].Text, it.SubItems[4].Text });
			StaffUi.Export (this, new List<TaxSection> { s }, StaffUi.Title (L.T ("hr_documents")),
				"documents-" + StaffUi.FileDate (HrDesk.Today), excel);
		}
	}
}
