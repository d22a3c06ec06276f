/*
 * Builds the records tab, a nested TabControl with five pages: letters, checklists, assets,
 * reviews and warnings. ListPage gives pages a shared layout. Picked shows the "pick one" message
 * when the selection is not of the wanted type. Act shows an optional message key and refills all
 * five pages. The checklist and review pages are master-detail pairs: their fill methods keep the
 * selected row by Id across a refill, select the first row when none matches, and then refill the
 * detail list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio {
	public partial class HrForm : Form {
		readonly TabControl _rec = new TabControl { Dock = DockStyle.Fill };

		/// <summary>
		/// Selects the outer tab whose page holds the records control, then the inner page if the
		/// index is in range.
		/// </summary>
		public void ShowRecords (int i) {
			for (int k = 0; k < _tabs.TabCount; k++)
				if (_tabs.TabPages[k].Controls.Contains (_rec)) _tabs.SelectedIndex = k;
			if (i >= 0 && i < _rec.TabCount) _rec.SelectedIndex = i;
		}

		public int RecordsCount { get { return _rec.TabCount; } }

		TabPage RecordsTab () {
			var p = Page ("hr_dk_records");
			_rec.Font = Ui.F (11, true);
			_rec.RightToLeftLayout = L.IsRtl;
			_rec.Padding = new Point (10, 4);
			_rec.TabPages.Add (LettersPage ());
			_rec.TabPages.Add (ChecklistsPage ());
			_rec.TabPages.Add (AssetsPage ());
			_rec.TabPages.Add (ReviewsPage ());
			_rec.TabPages.Add (WarningsPage ());
			p.Controls.Add (_rec);
			return p;
		}

		void FillRecords () {
			FillLetters ();
			FillLists ();
			FillAssets ();
			FillCycles ();
			FillWarns ();
		}

		/// <summary>Shared shape: a note on top, one or two lists below it,
		/// and a button strip at the bottom.</summary>
		static TableLayoutPanel ListPage (ListView top, ListView second, string help, Control buttons) {
			// Three rows with one list, or four with two, which keeps the button strip last.
			var t = Ui.Table (1, second == null ? 3 : 4);
			if (second == null) Ui.Rows (t, HrUi.Tall ? 58 : 42, -100, HrUi.BtnRow);
			else Ui.Rows (t, HrUi.Tall ? 58 : 42, -55, -45, HrUi.BtnRow);
			var note = HrUi.Note (help);
			note.Dock = DockStyle.Fill;
			t.Controls.Add (note, 0, 0);
			t.Controls.Add (top, 0, 1);
			if (second != null) t.Controls.Add (second, 0, 2);
			t.Controls.Add (buttons, 0, second == null ? 2 : 3);
			return t;
		}

		/// <summary>
		/// A null or empty key shows no message. All record pages are refilled either way.
		/// </summary>
		void Act (string why) {
			if (!string.IsNullOrEmpty (why)) BigMsg.Info (this, L.T (why));
			FillRecords ();
		}

		/// <summary>
		/// Yields null and shows the pick message when nothing is selected or the selected row is a
		/// placeholder without a matching Tag.
		/// </summary>
		T Picked<T> (ListView lv) where T : class {
			var x = HrUi.Sel (lv) as T;
			if (x == null) BigMsg.Info (this, L.T ("hr_dk_pick"));
			return x;
		}

		// ───── letters ────────────────────────────────────────────────
		readonly ListView _letters = Ui.BigList (10.5f, 30);

		TabPage LettersPage () {
			var p = Page ("hr_letters_title");
			foreach (var c in new[] { "hr_letter_number", "hr_letter_kind", "hr_col_name",
				"hr_col_date", "hr_letter_by", "hr_col_state" })
				_letters.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_letters, 14, 22, 24, 12, 16, 12);
			_letters.DoubleClick += (s, e) => { PrintLetter (); };
			p.Controls.Add (ListPage (_letters, null,
				L.T ("hr_letters_help") + "  " + L.T ("hr_letter_not_advice"),
				HrUi.Buttons (
					StaffUi.Btn ("hr_letter_write", Ui.Green, (s, e) => {
						// A new letter starts as the "employment" kind for the person selected on
						// the people tab. A non-null Written means a letter was saved; the list is
						// refilled and the letter printed at once.
						using (var f = new HrLetterForm (SelPersonId (), "employment")) {
							f.ShowDialog (this);
							if (f.Written != null) {
								FillLetters ();
								StaffUi.Print (this, HrDesk.LetterSections (f.Written),
									StaffUi.Title (L.T ("hr_lk_" + f.Written.Kind)));
							}
						}
					}),
					StaffUi.Btn ("hr_letter_open", Ui.Blue, (s, e) => { PrintLetter (); }),
					StaffUi.Btn ("hr_letter_void", Ui.Gray, (s, e) => {
						// Voiding needs a confirmation; Act then shows any refusal and refreshes.
						var r = Picked<HrLetterRecord> (_letters);
						if (r != null && BigMsg.Confirm (this, L.T ("hr_letter_void_confirm")))
							Act (HrDesk.VoidLetter (r));
					})
				)));
			return p;
		}

		void FillLetters () {
			_letters.BeginUpdate ();
			_letters.Items.Clear ();
			foreach (var r in HrDesk.Letters ()) {
				var it = new ListViewItem (r.Number);
				it.SubItems.Add (L.T ("hr_lk_" + r.Kind));
				it.SubItems.Add (r.Name);
				DateTimeOffset at;
				// An At value that cannot be parsed leaves the date cell blank.
				it.SubItems.Add (Stamps.TryParseIso (r.At, out at) ? StaffUi.D (at.Date) : "");
				it.SubItems.Add (r.By);
				it.SubItems.Add (r.IsVoid ? L.T ("hr_letter_voided") : "");
				if (r.IsVoid) it.ForeColor = Ui.Gray;
				it.Tag = r;
				_letters.Items.Add (it);
			}
			if (_letters.Items.Count == 0)
				_letters.Items.Add (new ListViewItem (L.T ("hr_letters_none")));
			_letters.EndUpdate ();
		}

		void PrintLetter () {
			var r = Picked<HrLetterRecord> (_letters);
			if (r == null) return;
			// Printing is logged before the print dialog opens.
			Store.Log ("hr: letter " + r.Number + " printed by " + StaffDesk.Who ());
			StaffUi.Print (this, HrDesk.LetterSections (r),
				StaffUi.Title (L.T ("hr_lk_" + r.Kind) + " · " + r.Number));
		}

		// ───── onboarding and handover ────────────────────────────────
		readonly ListView _lists = Ui.BigList (10.5f, 30);
		readonly ListView _items = Ui.BigList (10.5f, 28);

		TabPage ChecklistsPage () {
			var p = Page ("hr_cl_title");
			foreach (var c in new[] { "hr_col_name", "hr_col_type", "hr_dk_progress", "hr_cl_day", "hr_col_state" })
				_lists.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_lists, 30, 18, 14, 18, 20);
			_lists.SelectedIndexChanged += (s, e) => { FillItems (); };
			foreach (var c in new[] { "hr_cl_title", "hr_cl_assignee", "hr_rv_due", "hr_col_state" })
				_items.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_items, 52, 16, 14, 18);
			_items.DoubleClick += (s, e) => { Tick (); };
			p.Controls.Add (ListPage (_lists, _items, L.T ("hr_cl_help"),
				HrUi.Buttons (
					StaffUi.Btn ("hr_cl_start", Ui.Green, (s, e) => {
						if (HrRecUi.ChecklistForm (SelPersonId ()).Ask (this)) FillLists ();
					}),
					StaffUi.Btn ("hr_dk_tick", Ui.Blue, (s, e) => { Tick (); }),
					StaffUi.Btn ("hr_cl_add_item", Ui.Gray, (s, e) => { AddItem (); }),
					StaffUi.Btn ("hr_cl_finish", Ui.Orange, (s, e) => { Finish (); })
				)));
			return p;
		}

		void FillLists () {
			// The Id of the selected checklist, or an empty string, so the same list can be
			// selected again after the rebuild.
			var keep = _lists.SelectedItems.Count > 0 && _lists.SelectedItems[0].Tag is Checklist
				? ((Checklist)_lists.SelectedItems[0].Tag).Id : "";
			_lists.BeginUpdate ();
			_lists.Items.Clear ();
			foreach (var c in HrDesk.Checklists ()) {
				var it = new ListViewItem (c.Name);
				it.SubItems.Add (L.T ("hr_cl_" + c.Kind));
				it.SubItems.Add (c.DoneCount.ToString (Fmt.Inv) + " / " + c.Items.Count.ToString (Fmt.Inv));
				// Shows the last day when set, else the first item's due day, else blank.
				it.SubItems.Add (HrUi.Day (c.LastDay.Length > 0 ? c.LastDay
					: c.Items.Count > 0 ? c.Items[0].Due : ""));
				DateTimeOffset at;
				it.SubItems.Add (c.Live ? L.T ("hr_dk_open")
					: L.T ("hr_cl_done_at", Stamps.TryParseIso (c.DoneAt, out at) ? StaffUi.D (at.Date) : ""));
				if (!c.Live) it.ForeColor = Ui.Gray;
				it.Tag = c;
				_lists.Items.Add (it);
				if (c.Id == keep) it.Selected = true;
			}
			// The placeholder row is never selected. If no list matched the kept Id, the first
			// list is selected.
			if (_lists.Items.Count == 0) _lists.Items.Add (new ListViewItem (L.T ("hr_cl_none")));
			else if (_lists.SelectedItems.Count == 0) _lists.Items[0].Selected = true;
			_lists.EndUpdate ();
			// Items are refilled for whichever list ended up selected.
			FillItems ();
		}

		void FillItems () {
			var c = _lists.SelectedItems.Count > 0 ? _lists.SelectedItems[0].Tag as Checklist : null;
			_items.BeginUpdate ();
			_items.Items.Clear ();
			if (c != null)
				foreach (var it0 in c.Items) {
					var it = new ListViewItem ((it0.Done ? "✓ " : "☐ ") + it0.Text);
					it.SubItems.Add (it0.Assignee);
					it.SubItems.Add (HrUi.Day (it0.Due));
					DateTimeOffset at;
					it.SubItems.Add (it0.Done ? it0.DoneBy + " · "
						+ (Stamps.TryParseIso (it0.DoneAt, out at) ? StaffUi.D (at.Date) : "") : "");
					if (it0.Done) it.ForeColor = Ui.Gray;
					it.Tag = it0;
					_items.Items.Add (it);
				}
			_items.EndUpdate ();
		}

		void Tick () {
			var c = Picked<Checklist> (_lists);
			if (c == null) return;
			var it = Picked<ChecklistItem> (_items);
			if (it == null) return;
			// Toggles the item's done state. The null text marks this as a tick rather than an
			// addition.
			Act (HrDesk.TickItem (c, it, !it.Done, null));
		}

		void AddItem () {
			var c = Picked<Checklist> (_lists);
			if (c == null) return;
			var form = new HrAskForm (L.T ("hr_cl_add_item"), 760);
			var title = form.Add<TextBox> ("hr_cl_title", HrUi.Box ());
			// Adding reuses TickItem with no item and the typed title.
			if (form.Finish ("add", () => HrDesk.TickItem (c, null, false, title.Text)).Ask (this))
				FillRecords ();
		}

		void Finish () {
			var c = Picked<Checklist> (_lists);
			if (c == null) return;
			if (!BigMsg.Confirm (this,
				L.T (c.Kind == "offboard" ? "hr_cl_finish_off_confirm" : "hr_cl_finish_confirm"))) return;
			List<string> revoked;
			List<HrAsset> out_;
			// On success the out lists name the revoked accesses and the assets still out. On
			// failure the key is shown through Act and nothing else happens.
			var why = HrDesk.FinishChecklist (c, out revoked, out out_);
			if (why.Length > 0) { Act (why); return; }
			var lines = new List<string> { L.T ("hr_cl_finished") };
			if (revoked.Count > 0) lines.Add (L.T ("hr_cl_revoked", string.Join (", ", revoked.ToArray ())));
			if (out_.Count > 0) {
				var names = new List<string> ();
				foreach (var a in out_) names.Add (a.Name);
				lines.Add (L.T ("hr_cl_assets_out", string.Join (", ", names.ToArray ())));
			}
			BigMsg.Info (this, string.Join ("\n", lines.ToArray ()));
			Reload ();
			// Only an offboarding checklist, with pay on, offers a settlement. The leaving day is
			// parsed from LastDay, or today when it cannot be parsed. The form reloads again after
			// the settlement so any new run shows up.
			if (c.Kind == "offboard" && _pay && BigMsg.Confirm (this, L.T ("hr_cl_settle_ask"))) {
				using (var f = new HrSettleForm (c.Staff,
					HrKeys.ParseDay (c.LastDay) == DateTime.MinValue ? HrDesk.Today : HrKeys.ParseDay (c.LastDay))) {
					f.ShowDialog (this);
					if (f.Made != null)
						using (var run = new HrRunForm (f.Made)) run.ShowDialog (this);
				}
			}
			Reload ();
		}

		// ───── assets ─────────────────────────────────────────────────
		readonly ListView _assets = Ui.BigList (10.5f, 30);
		readonly Label _assetsNote = new Label ();

		TabPage AssetsPage () {
			var p = Page ("hr_as_title");
			foreach (var c in new[] { "hr_as_name", "hr_col_type", "hr_as_tag", "hr_as_value",
				"hr_col_state", "hr_as_holder", "hr_col_issued" })
				_assets.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_assets, 22, 13, 13, 12, 12, 16, 12);
			_assets.DoubleClick += (s, e) => {
				var a = Picked<HrAsset> (_assets);
				if (a != null && HrRecUi.AssetForm (a).Ask (this)) FillAssets ();
			};
			_assetsNote.Dock = DockStyle.Fill;
			_assetsNote.Font = Ui.F (10.5f, true);
			_assetsNote.ForeColor = Ui.Orange;
			_assetsNote.AutoEllipsis = true;
			_assetsNote.TextAlign = ContentAlignment.MiddleLeft;
			var t = Ui.Table (1, 4);
			Ui.Rows (t, HrUi.Tall ? 58 : 42, -100, 28, HrUi.BtnRow);
			var note = HrUi.Note (L.T ("hr_as_help"));
			note.Dock = DockStyle.Fill;
			t.Controls.Add (note, 0, 0);
			t.Controls.Add (_assets, 0, 1);
			t.Controls.Add (_assetsNote, 0, 2);
			t.Controls.Add (HrUi.Buttons (
				StaffUi.Btn ("add", Ui.Green, (s, e) => {
					if (HrRecUi.AssetForm (null).Ask (this)) FillAssets ();
				}),
				StaffUi.Btn ("hr_as_issue", Ui.Blue, (s, e) => {
					var a = Picked<HrAsset> (_assets);
					if (a != null && HrRecUi.IssueForm (a, SelPersonId ()).Ask (this)) FillAssets ();
				}),
				StaffUi.Btn ("hr_as_return", Ui.Gray, (s, e) => {
					var a = Picked<HrAsset> (_assets);
					if (a != null && HrRecUi.ReturnForm (a, false).Ask (this)) FillAssets ();
				}),
				StaffUi.Btn ("hr_as_lost", Ui.Orange, (s, e) => {
					var a = Picked<HrAsset> (_assets);
					if (a != null && HrRecUi.ReturnForm (a, true).Ask (this)) FillAssets ();
				}),
				StaffUi.Btn ("delete", Ui.Gray, (s, e) => {
					var a = Picked<HrAsset> (_assets);
					if (a != null && BigMsg.Confirm (this, L.T ("hr_as_delete_confirm")))
						Act (HrDesk.DeleteAsset (a));
				})), 0, 3);
			p.Controls.Add (t);
			return p;
		}

		void FillAssets () {
			_assets.BeginUpdate ();
			_assets.Items.Clear ();
			// Adds up the value of outstanding assets held by a staff member; the note appears
			// only when the sum is above zero.
			long out_ = 0;
			foreach (var a in HrDesk.Assets ()) {
				var it = new ListViewItem (a.Name);
				it.SubItems.Add (L.T ("hr_as_" + a.Kind));
				it.SubItems.Add (a.Tag);
				it.SubItems.Add (HrUi.M (a.Value));
				it.SubItems.Add (L.T ("hr_as_st_" + a.Status));
				it.SubItems.Add (a.Holder);
				it.SubItems.Add (HrUi.Day (a.IssuedOn));
				// Lost assets are red and issued ones blue; other statuses keep the default
				// colour.
				if (a.Status == "lost") it.ForeColor = Ui.Red;
				else if (a.Status == "issued") it.ForeColor = Ui.Blue;
				if (a.Outstanding && a.Staff.Length > 0) out_ += a.Value;
				it.Tag = a;
				_assets.Items.Add (it);
			}
			if (_assets.Items.Count == 0) _assets.Items.Add (new ListViewItem (L.T ("hr_as_none")));
			_assets.EndUpdate ();
			_assetsNote.Text = out_ > 0 ? L.T ("hr_as_outstanding", HrUi.M (out_)) : "";
		}

		// ───── reviews ────────────────────────────────────────────────
		readonly ListView _cycles = Ui.BigList (10.5f, 30);
		readonly ListView _entries = Ui.BigList (10.5f, 28);

		TabPage ReviewsPage () {
			var p = Page ("hr_rv_title");
			foreach (var c in new[] { "hr_rv_name", "hr_col_type", "hr_col_from_to", "hr_rv_due",
				"hr_col_people", "hr_col_state" })
				_cycles.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_cycles, 26, 16, 20, 12, 12, 14);
			_cycles.SelectedIndexChanged += (s, e) => { FillEntries (); };
			foreach (var c in new[] { "hr_col_name", "hr_rv_goals", "hr_rv_rating", "hr_col_state" })
				_entries.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_entries, 26, 34, 14, 26);
			_entries.DoubleClick += (s, e) => { Review (); };
			p.Controls.Add (ListPage (_cycles, _entries, L.T ("hr_rv_help"),
				HrUi.Buttons (
					StaffUi.Btn ("hr_rv_new", Ui.Green, (s, e) => {
						if (HrRecUi.CycleForm ().Ask (this)) FillCycles ();
					}),
					StaffUi.Btn ("hr_rv_add_all", Ui.Blue, (s, e) => {
						var c = Picked<ReviewCycle> (_cycles);
						if (c != null && HrRecUi.PeopleForm (c).Ask (this)) FillCycles ();
					}),
					StaffUi.Btn ("hr_rv_one", Ui.Blue, (s, e) => { Review (); }),
					StaffUi.Btn ("hr_rv_close", Ui.Gray, (s, e) => {
						var c = Picked<ReviewCycle> (_cycles);
						if (c != null && BigMsg.Confirm (this, L.T ("hr_rv_close_confirm")))
							Act (HrDesk.CloseCycle (c));
					})
				)));
			return p;
		}

		void FillCycles () {
			// The selected cycle's Id is kept so the same cycle is selected again after the
			// rebuild.
			var keep = HrUi.Sel (_cycles) is ReviewCycle ? ((ReviewCycle)HrUi.Sel (_cycles)).Id : "";
			var all = HrDesk.ReviewEntries ();
			_cycles.BeginUpdate ();
			_cycles.Items.Clear ();
			foreach (var c in HrDesk.Cycles ()) {
				int total = 0, done = 0;
				// Each cycle scans all review entries to count its own entries and the ones done.
				foreach (var e in all)
					if (e.Cycle == c.Id) { total++; if (e.Status == "done") done++; }
				var it = new ListViewItem (c.Name);
				it.SubItems.Add (L.T (c.Kind == "probation" ? "hr_rv_probation" : "hr_rv_cycle"));
				it.SubItems.Add (HrUi.Range (c.From, c.To));
				it.SubItems.Add (HrUi.Day (c.Due));
				it.SubItems.Add (done.ToString (Fmt.Inv) + " / " + total.ToString (Fmt.Inv));
				it.SubItems.Add (L.T (c.Live ? "hr_dk_open" : "hr_dk_closed"));
				if (!c.Live) it.ForeColor = Ui.Gray;
				it.Tag = c;
				_cycles.Items.Add (it);
				if (c.Id == keep) it.Selected = true;
			}
			if (_cycles.Items.Count == 0) _cycles.Items.Add (new ListViewItem (L.T ("hr_rv_none")));
			else if (_cycles.SelectedItems.Count == 0) _cycles.Items[0].Selected = true;
			_cycles.EndUpdate ();
			FillEntries ();
		}

		void FillEntries () {
			var c = HrUi.Sel (_cycles) as ReviewCycle;
			_entries.BeginUpdate ();
			_entries.Items.Clear ();
			if (c != null) {
				foreach (var e in HrDesk.ReviewEntries ()) {
					if (e.Cycle != c.Id) continue;
					var goals = new List<string> ();
					foreach (var g in e.Goals) goals.Add ((g.Done ? "✓ " : "") + g.Text);
					var it = new ListViewItem (e.Name);
					it.SubItems.Add (string.Join ("; ", goals.ToArray ()));
					it.SubItems.Add (e.MgrRating);
					// "done" and "self_done" get their own labels; any other status shows as open.
					it.SubItems.Add (L.T (e.Status == "done" ? "hr_rv_st_done"
						: e.Status == "self_done" ? "hr_rv_st_self_done" : "hr_rv_st_open"));
					if (e.Status == "done") it.ForeColor = Ui.Gray;
					it.Tag = e;
					_entries.Items.Add (it);
				}
			}
			// The "no people" row appears only when a cycle is selected but has no entries.
			if (c != null && _entries.Items.Count == 0)
				_entries.Items.Add (new ListViewItem (L.T ("hr_rv_no_people")));
			_entries.EndUpdate ();
		}

		void Review () {
			var e = Picked<ReviewEntry> (_entries);
			if (e == null) return;
			// FillCycles refreshes the done counts and, through FillEntries, the entry list.
			if (HrRecUi.ReviewForm (e).Ask (this)) FillCycles ();
		}

		// ───── warnings ───────────────────────────────────────────────
		readonly ListView _warns = Ui.BigList (10.5f, 30);

		TabPage WarningsPage () {
			var p = Page ("hr_warn_title");
			foreach (var c in new[] { "hr_col_name", "hr_warn_level", "hr_col_date",
				"hr_warn_text", "hr_letter_number", "hr_col_state" })
				_warns.Columns.Add (L.T (c), 120);
			StaffUi.Spread (_warns, 20, 14, 11, 31, 12, 12);
			p.Controls.Add (ListPage (_warns, null, L.T ("hr_warn_help_dk"),
				HrUi.Buttons (
					StaffUi.Btn ("hr_warn_add", Ui.Green, (s, e) => {
						// Adding a warning reloads the whole form, not only the record pages.
						if (HrRecUi.WarningForm (SelPersonId ()).Ask (this)) Reload ();
					}),
					StaffUi.Btn ("hr_warn_letter", Ui.Blue, (s, e) => {
						var w = Picked<HrWarning> (_warns);
						if (w == null) return;
						HrLetterRecord letter;
						// A refusal or a missing letter goes to Act. Otherwise the pages are
						// refilled and the new letter printed.
						var why = HrDesk.WarningLetter (w, out letter);
						if (why.Length > 0 || letter == null) { Act (why); return; }
						FillRecords ();
						StaffUi.Print (this, HrDesk.LetterSections (letter),
							StaffUi.Title (L.T ("hr_lk_warning") + " · " + letter.Number));
					}),
					StaffUi.Btn ("hr_warn_void", Ui.Gray, (s, e) => {
						var w = Picked<HrWarning> (_warns);
						if (w != null && BigMsg.Confirm (this, L.T ("hr_warn_void_confirm")))
							Act (HrDesk.VoidWarning (w));
					})
				)));
			return p;
		}

		void FillWarns () {
			var letters = HrDesk.Letters ();
			_warns.BeginUpdate ();
			_warns.Items.Clear ();
			foreach (var w in HrDesk.Warnings ()) {
				var it = new ListViewItem (w.Name);
				it.SubItems.Add (L.T ("hr_warn_" + w.Level));
				it.SubItems.Add (HrUi.Day (w.Day));
				// Line breaks become spaces so the text fits on one row.
				it.SubItems.Add (w.Text.Replace ("\r", " ").Replace ("\n", " "));
				// The letter number is looked up by Id in the letters loaded once for this fill.
				var letter = w.Letter.Length > 0
					? letters.Find (x => x.Id == w.Letter) : null;
				it.SubItems.Add (letter == null ? "" : letter.Number);
				it.SubItems.Add (w.IsVoid ? L.T ("hr_warn_voided") : "");
				// Voided warnings are gray whatever their level; live final warnings are red.
				if (w.IsVoid) it.ForeColor = Ui.Gray;
				else if (w.Level == "final") it.ForeColor = Ui.Red;
				it.Tag = w;
				_warns.Items.Add (it);
			}
			if (_warns.Items.Count == 0) _warns.Items.Add (new ListViewItem (L.T ("hr_dk_no_warnings")));
			_warns.EndUpdate ();
		}
	}
}
