/*
 * Builds the WinForms dialogs for HR records: onboarding and offboarding checklists, issued
 * assets, review cycles and entries, warnings, and a letter writer. Each static factory creates an
 * HrAskForm, adds labelled controls, and hands Finish a delegate that reads those controls and
 * returns the string from an HrDesk call; a non-empty string is treated as a message key, as the
 * asset form's own "hr_err_amount" shows. Staff are looked up again from StaffDesk.Load() by the
 * selected id at submit time, not when the form opens. HrLetterForm puts an editable template
 * beside a read-only preview, and both run the same WriteLetter call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Checklists, assets, reviews and warnings dialogs.
    /// </summary>
    public static class HrRecUi
    {
        // ---- V-Checklists (onboarding / offboarding) ------------------------

        public static HrAskForm ChecklistForm(string staff)
        {
            HrAskForm B = new HrAskForm(L.T("hr_cl_start"), 760);
            ComboBox kind = B.Add("hr_col_type", HrAskForm.Choice("onboard",
                "onboard", "hr_cl_onboard", "offboard", "hr_cl_offboard"));
            ComboBox who = B.Add("hr_col_name", HrAskForm.People(true, staff));
            DateTimePicker day = B.Add("hr_cl_day", HrUi.Date(true));
            B.Note(L.T("hr_cl_day_help"), 44);
            // An unchecked date picker is passed as DateTime.MinValue to mean no day chosen; the
            // created checklist from the out parameter is dropped, and only the returned code goes
            // back to the form.
            return B.Finish("hr_cl_start", delegate
            {
                Checklist l;
                return HrDesk.StartChecklist(HrItem.IdOf(kind),
                    StaffMember.Find(StaffDesk.Load(), HrItem.IdOf(who)),
                    day.Checked ? day.Value.Date : DateTime.MinValue, out l);
            });
        }

        // ---- V-Assets (hardware issued to staff) ----------------------------

        public static HrAskForm AssetForm(HrAsset a)
        {
            // A null argument means a new asset, and the title then has no name suffix; for an
            // existing asset the passed object itself is edited, so the caller's instance holds
            // the new values.
            HrAsset asset = a ?? new HrAsset();
            HrAskForm B = new HrAskForm(L.T("hr_as_title")
                + (a == null ? "" : " · " + a.Name), 760);
            ComboBox kind = HrUi.Combo();
            foreach (string k in HrAsset.Kinds) kind.Items.Add(new HrItem(k, L.T("hr_as_" + k)));
            HrItem.Pick(kind, asset.Kind);
            B.Add("hr_col_type", kind);
            TextBox name = B.Add("hr_as_name", HrUi.Box());
            TextBox tag = B.Add("hr_as_tag", HrUi.Num());
            TextBox value = B.Add("hr_as_value", HrUi.Num());
            TextBox notes = B.Add("hr_notes", HrUi.Box());
            name.Text = asset.Name; tag.Text = asset.Tag;
            // Value is kept in minor units and shown through Money formatting; zero or less shows
            // an empty box, so a zero-value asset reopens blank.
            value.Text = asset.Value > 0 ? Fmt.Money(Money.FromMinor(asset.Value)) : "";
            notes.Text = asset.Notes;
            return B.Finish("save", delegate
            {
                // A negative result from HrUi.Minor is rejected before any field is assigned, so a
                // bad amount leaves the asset as it was.
                long v = HrUi.Minor(value);
                if (v < 0L) return "hr_err_amount";
                // Text fields are trimmed and then cut to 80, 40 and 300 characters for name, tag
                // and notes.
                asset.Kind = HrItem.IdOf(kind); asset.Name = HrKeys.Cut(name.Text.Trim(), 80);
                asset.Tag = HrKeys.Cut(tag.Text.Trim(), 40);
                asset.Value = v; asset.Notes = HrKeys.Cut(notes.Text.Trim(), 300);
                return HrDesk.PutAsset(asset);
            });
        }

        /// <summary>
        /// The asset must not be null, since its name goes straight into the title.
        /// </summary>
        public static HrAskForm IssueForm(HrAsset a, string staff)
        {
            HrAskForm B = new HrAskForm(L.T("hr_as_issue_to") + " · " + a.Name, 760);
            ComboBox who = B.Add("hr_col_name", HrAskForm.People(true, staff));
            TextBox cond = B.Add("hr_as_condition", HrUi.Box());
            return B.Finish("hr_as_issue", delegate
            {
                return HrDesk.IssueAsset(a, StaffMember.Find(StaffDesk.Load(), HrItem.IdOf(who)),
                    cond.Text.Trim());
            });
        }

        /// <summary>
        /// The lost flag picks the title and is passed on to ReturnAsset; both cases use the same
        /// condition box.
        /// </summary>
        public static HrAskForm ReturnForm(HrAsset a, bool lost)
        {
            HrAskForm B = new HrAskForm(L.T(lost ? "hr_as_lost" : "hr_as_return")
                + " · " + a.Name, 760);
            TextBox cond = B.Add("hr_as_condition", HrUi.Box());
            return B.Finish("save", delegate
            {
                return HrDesk.ReturnAsset(a, lost, cond.Text.Trim());
            });
        }

        // ---- V-Reviews (performance cycles) ----------------------------------

        public static HrAskForm CycleForm()
        {
            HrAskForm B = new HrAskForm(L.T("hr_rv_new"), 760);
            TextBox name = B.Add("hr_rv_name", HrUi.Box());
            ComboBox kind = B.Add("hr_col_type", HrAskForm.Choice("cycle",
                "cycle", "hr_rv_cycle", "probation", "hr_rv_probation"));
            DateTimePicker from = B.Add("hr_rv_from", HrUi.Date(true));
            DateTimePicker to = B.Add("hr_rv_to", HrUi.Date(true));
            DateTimePicker due = B.Add("hr_rv_due", HrUi.Date(true));
            // Each unchecked date becomes DateTime.MinValue; the name is passed as typed,
            // untrimmed, and the new cycle from the out parameter is dropped.
            return B.Finish("save", delegate
            {
                ReviewCycle c;
                return HrDesk.NewCycle(name.Text, HrItem.IdOf(kind),
                    from.Checked ? from.Value.Date : DateTime.MinValue,
                    to.Checked ? to.Value.Date : DateTime.MinValue,
                    due.Checked ? due.Value.Date : DateTime.MinValue, out c);
            });
        }

        public static HrAskForm PeopleForm(ReviewCycle c)
        {
            HrAskForm B = new HrAskForm(L.T("hr_rv_add_all") + " · " + c.Name, 760);
            TextBox goals = B.Add("hr_rv_goals", HrUi.Box());
            B.Note(L.T("hr_rv_goals_hint"), 30);
            return B.Finish("hr_rv_add_all", delegate
            {
                int n;
                // Goals are split on semicolons, so "Ship A;Train B" gives two goals; empty pieces
                // are not removed here, and the count from the out parameter is dropped.
                return HrDesk.AddToCycle(c, null, new List<string>(goals.Text.Split(
                    new char[] { ';' })), out n);
            });
        }

        public static HrAskForm ReviewForm(ReviewEntry e)
        {
            HrAskForm B = new HrAskForm(L.T("hr_rv_title") + " · " + e.Name, 820);
            ComboBox rating = HrUi.Combo();
            // The leading blank item with id "" lets the manager leave the rating unset; Pick then
            // selects the item whose id matches the stored rating.
            rating.Items.Add(new HrItem("", "—"));
            foreach (string r in HrDesk.Settings().ReviewScale) rating.Items.Add(new HrItem(r, r));
            HrItem.Pick(rating, e.MgrRating);
            B.Add("hr_rv_rating", rating);
            // Goals as lines, one per line, prefixed "+" when done.
            List<string> lines = new List<string>();
            // A done goal "Ship A" is shown as "+ Ship A"; the save delegate reads this same
            // format back.
            foreach (ReviewGoal g in e.Goals) lines.Add((g.Done ? "+ " : "") + g.Text);
            TextBox goals = B.Multi("hr_rv_goals", HrUi.Tall ? 110 : 90);
            goals.Text = string.Join("\r\n", lines.ToArray());
            TextBox notes = B.Multi("hr_rv_notes", HrUi.Tall ? 110 : 90);
            notes.Text = e.MgrNotes;
            // The staff member's own words, shown read-only.
            if (e.SelfRating.Length > 0 || e.SelfNotes.Length > 0)
                B.Note(L.T("hr_rv_self_part") + ": " + e.SelfRating + "  " + e.SelfNotes, 44);
            B.Note(L.T("hr_rv_goals_hint") + "  " + L.T("hr_dk_goal_done_hint"), 44);
            // The tick starts checked only when the entry's status is exactly "done".
            CheckBox done = B.Tick("hr_rv_mark_done", e.Status == "done");
            return B.Finish("save", delegate
            {
                List<ReviewGoal> gl = new List<ReviewGoal>();
                // Carriage returns are removed before splitting on newlines, so pasted text with
                // either line ending parses alike; blank lines are skipped, and a leading "+" sets
                // Done and is stripped, so "+ Ship A" becomes Text "Ship A", Done true.
                foreach (string ln in goals.Text.Replace("\r", "").Split(new char[] { '\n' }))
                {
                    string t = ln.Trim();
                    if (t.Length == 0) continue;
                    bool d = t.StartsWith("+", StringComparison.Ordinal);
                    gl.Add(new ReviewGoal { Text = d ? t.Substring(1).Trim() : t, Done = d });
                }
                return HrDesk.SaveReview(e, gl, HrItem.IdOf(rating), notes.Text, done.Checked);
            });
        }

        // ---- V-Warnings ------------------------------------------------------

        public static HrAskForm WarningForm(string staff)
        {
            HrAskForm B = new HrAskForm(L.T("hr_warn_add"), 820);
            ComboBox who = B.Add("hr_col_name", HrAskForm.People(true, staff));
            ComboBox level = B.Add("hr_warn_level", HrAskForm.Choice("written",
                "verbal", "hr_warn_verbal", "written", "hr_warn_written",
                "final", "hr_warn_final"));
            // Unlike the other forms, this date picker has no check box test, so its date is
            // always sent.
            DateTimePicker day = B.Add("hr_col_date", HrUi.Date(false));
            TextBox text = B.Multi("hr_warn_text", HrUi.Tall ? 130 : 110);
            return B.Finish("save", delegate
            {
                HrWarning x;
                return HrDesk.AddWarning(StaffMember.Find(StaffDesk.Load(), HrItem.IdOf(who)),
                    HrItem.IdOf(level), day.Value.Date, text.Text, out x);
            });
        }
    }

    /// <summary>Write a letter: pick kind, language, person; see it drawn before it is saved.</summary>
    public class HrLetterForm : Form
    {
        private readonly ComboBox _kind = HrUi.Combo();
        private readonly ComboBox _lang = HrUi.Combo();
        /// <summary>
        /// The second language list starts with a "—" item whose id is "", meaning no second
        /// language.
        /// </summary>
        private readonly ComboBox _lang2 = HrUi.Combo();
        private readonly ComboBox _who;
        private readonly TextBox _to = HrUi.Box();
        private readonly TextBox _purpose = HrUi.Box();
        private readonly TextBox _position = HrUi.Box();
        private readonly TextBox _start = HrUi.Box();
        private readonly TextBox _text = new TextBox
        { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
          Font = Ui.F(10.5f, false), AcceptsReturn = true };
        private readonly TextBox _preview = new TextBox
        { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
          Font = Ui.F(10.5f, false), ReadOnly = true };
        private readonly Label _err = HrUi.Err();
        /// <summary>
        /// Set only after a successful write, so it stays null when the dialog is cancelled or
        /// every write attempt fails.
        /// </summary>
        public HrLetterRecord Written;

        public HrLetterForm(string staff, string kind)
        {
            HrUi.Dialog(this, L.T("hr_letter_title"), 1000, 690);
            TableLayoutPanel T = Ui.Table(4, 8);
            Ui.Cols(T, new float[] { -18, -32, -18, -32 });
            // Row 0 holds the title, rows 1 to 4 the field pairs, row 5 the editor and preview
            // side by side, row 6 the status line and row 7 the buttons.
            Ui.Rows(T, new float[] { 40, HrUi.HS(44), HrUi.HS(44), HrUi.HS(44), HrUi.HS(44), -100, 28, HrUi.BtnRow });
            Label title = Ui.Lbl(L.T("hr_letter_title"), 14, true, ContentAlignment.MiddleLeft);
            title.AutoEllipsis = true;
            T.Controls.Add(title, 0, 0); T.SetColumnSpan(title, 4);
            // The salary letter kind is offered only while HrDesk.Pay is true; every other kind is
            // always listed.
            foreach (string k in HrLetterKinds.All)
                if (k != "salary" || HrDesk.Pay)
                    _kind.Items.Add(new HrItem(k, L.T("hr_lk_" + k)));
            HrItem.Pick(_kind, kind);
            _who = HrAskForm.People(false, staff);
            HrUi.Pair(T, 1, "hr_letter_kind", _kind, "hr_col_name", _who);
            foreach (string l in BrandPack.Languages) _lang.Items.Add(new HrItem(l, L.NativeName(l)));
            _lang2.Items.Add(new HrItem("", "—"));
            foreach (string l in BrandPack.Languages) _lang2.Items.Add(new HrItem(l, L.NativeName(l)));
            // The main language starts at the current locale and the second at none.
            HrItem.Pick(_lang, L.Locale); HrItem.Pick(_lang2, "");
            HrUi.Pair(T, 2, "hr_letter_lang", _lang, "hr_letter_lang2", _lang2);
            HrUi.Pair(T, 3, "hr_letter_to", _to, "hr_letter_purpose", _purpose);
            HrUi.Pair(T, 4, "hr_letter_f_position", _position, "hr_letter_f_start", _start);
            TableLayoutPanel two = StaffUi.Line(2);
            Ui.Cols(two, new float[] { -50, -50 });
            two.Controls.Add(_text, 0, 0); two.Controls.Add(_preview, 1, 0);
            T.Controls.Add(two, 0, 5); T.SetColumnSpan(two, 4);
            T.Controls.Add(_err, 0, 6); T.SetColumnSpan(_err, 4);
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            T.Controls.Add(HrUi.Buttons(StaffUi.Btn("hr_letter_preview", Ui.Blue, delegate { Preview(); }),
                StaffUi.Btn("hr_letter_write", Ui.Green, delegate { Write(); }), cancel), 0, 7);
            T.SetColumnSpan(T.GetControlFromPosition(0, 7), 4);
            Controls.Add(T); CancelButton = cancel;
            // Changing kind or language refreshes the template text to edit.
            EventHandler fill = delegate
            {
                // The template for the chosen kind and main language is read from the settings
                // JSON, and its line endings are made into \r\n so the multiline box shows breaks;
                // this replaces any edits already made in the editor.
                _text.Text = LetterTemplates.Of(HrDesk.Settings().LetterTplJson,
                    HrItem.IdOf(_kind), HrItem.IdOf(_lang)).Replace("\r\n", "\n").Replace("\n", "\r\n");
                Preview();
            };
            _kind.SelectedIndexChanged += fill; _lang.SelectedIndexChanged += fill;
            // Changing the person only refreshes the preview and keeps the edited text, while the
            // typed fields refresh it only through the preview button or a later change.
            _who.SelectedIndexChanged += delegate { Preview(); };
            // Running the handler once fills the editor and preview before the dialog first shows.
            fill(null, EventArgs.Empty);
        }

        private Dictionary<string, string> Typed()
        {
            // The keys are matched ordinally, so they must keep this exact lower-case spelling.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            { { "to", _to.Text }, { "purpose", _purpose.Text },
              { "position", _position.Text }, { "start", _start.Text } };
        }

        /// <summary>
        /// Preview and Write share this call and differ only in the preview flag, so both see the
        /// same kind, person, languages, typed fields and edited text.
        /// </summary>
        private string Run(bool preview, out HrLetterRecord l)
        {
            return HrDesk.WriteLetter(HrItem.IdOf(_kind),
                StaffMember.Find(StaffDesk.Load(), HrItem.IdOf(_who)),
                HrItem.IdOf(_lang), HrItem.IdOf(_lang2), Typed(), _text.Text, "", "", preview, out l);
        }

        private void Preview()
        {
            HrLetterRecord l;
            string code = Run(true, out l);
            // An empty code shows the gray preview note; otherwise the translated code is shown in
            // red.
            _err.Text = code.Length > 0 ? L.T(code) : L.T("hr_letter_preview_note");
            _err.ForeColor = code.Length > 0 ? Ui.Red : Ui.Gray;
            // When there is a second-language body it follows the first after a blank line; with
            // no record the preview is cleared.
            _preview.Text = l == null ? "" : (l.Body + (l.Body2.Length > 0 ? "\n\n" + l.Body2 : ""))
                .Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private void Write()
        {
            HrLetterRecord l;
            string code = Run(false, out l);
            // On failure the dialog stays open with the red message so the user can correct and
            // retry.
            if (code.Length > 0) { _err.ForeColor = Ui.Red; _err.Text = L.T(code); return; }
            Written = l;
            // The user sees the saved letter's number before the dialog closes, and the caller
            // reads the record from Written.
            BigMsg.Info(this, L.T("hr_letter_written") + "  " + l.Number);
            Close();
        }
    }
}
