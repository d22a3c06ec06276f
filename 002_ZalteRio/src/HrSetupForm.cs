/*
 * Edits HR and attendance settings in a modal dialog. The constructor reads both settings objects
 * from HrDesk once, then builds a single four-column scrolling table row by row through small
 * helpers that each add one row and record its height. Save gathers the controls into a map of
 * string keys and values, checks the commission, _splh and tip-points inputs itself, and hands the
 * map to HrDesk.SaveMap, which returns the name of a bad setting or an empty string. Only when
 * nothing is reported is Saved set and the form closed, and Edit passes that flag back to its
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    // HR System settings, ONE table: payroll rules, pay scheme, deductions, reminders,
    // taxes and mandate, dashboard thresholds, attendance. Also leave types and
    // holidays (two pickers).
    public class HrSetupForm : Form
    {
        /// <summary>
        /// Both settings objects are read once, as field initialisers run before the constructor
        /// body. Save edits the commission scheme inside _s directly rather than a copy.
        /// </summary>
        private readonly HrSettings _s = HrDesk.Settings();
        private readonly AttSettings _a = HrDesk.Att();
        private readonly TextBox _ot1 = HrUi.Num();
        private readonly TextBox _ot2 = HrUi.Num();
        private readonly TextBox _otDay = HrUi.Num();
        private readonly TextBox _basis = HrUi.Num();
        private readonly TextBox _windows = HrUi.Num();
        private readonly TextBox _wpsEmployer = HrUi.Num();
        private readonly TextBox _wpsRouting = HrUi.Num();
        private readonly TextBox _wpsRef = HrUi.Num();
        private readonly TextBox _dedupe = HrUi.Num();
        private readonly TextBox _dayStart = HrUi.Num();
        private readonly TextBox _future = HrUi.Num();
        private readonly TextBox _varPct = HrUi.Num();
        private readonly TextBox _teamTarget = HrUi.Num();
        private readonly TextBox _teamPct = HrUi.Num();
        private readonly TextBox _points = HrUi.Num();
        private readonly TextBox _lhCompany = HrUi.Box();
        private readonly TextBox _lhAddress = HrUi.Box();
        private readonly TextBox _lhPhone = HrUi.Num();
        private readonly TextBox _lhEmail = HrUi.Num();
        private readonly TextBox _lhSigner = HrUi.Box();
        private readonly TextBox _lhSignerTitle = HrUi.Box();
        private readonly TextBox _lhFooter = HrUi.Box();
        private readonly TextBox _scale = HrUi.Box();
        private readonly TextBox _labourPct = HrUi.Num();
        private readonly TextBox _splh = HrUi.Num();
        private readonly CheckBox _dedUnpaid = new CheckBox();
        private readonly CheckBox _dedAbsent = new CheckBox();
        private readonly CheckBox _dedLate = new CheckBox();
        private readonly CheckBox _comm = new CheckBox();
        private readonly CheckBox _expense = new CheckBox();
        private readonly CheckBox _attOn = new CheckBox();
        private readonly CheckBox _twoPerson = new CheckBox();
        private readonly CheckBox _holidayOt = new CheckBox();
        private readonly CheckBox _commApprove = new CheckBox();
        private readonly CheckBox _clawback = new CheckBox();
        private readonly ComboBox _adv = HrUi.Combo();
        private readonly ComboBox _wpsBank = HrUi.Combo();
        private readonly ComboBox _prorata = HrUi.Combo();
        private readonly ComboBox _tipSource = HrUi.Combo();
        private readonly ComboBox _tipRule = HrUi.Combo();
        private readonly Label _err = HrUi.Err();
        /// <summary>
        /// Set only after HrDesk.SaveMap reports no bad setting; Cancel, closing the window or any
        /// failed check leave it false.
        /// </summary>
        public bool Saved;

        public HrSetupForm()
        {
            // Fixed dialog size of 1000 by 690; the settings table scrolls inside it rather than
            // growing the window.
            HrUi.Dialog(this, L.T("hr_settings"), 1000, 690);
            TableLayoutPanel root = Ui.Table(1, 4);
            // Four root rows: title, scrolling settings body, error label, button bar.
            Ui.Rows(root, 38, -100, 28, 60);
            Label ti = Ui.Lbl(L.T("hr_settings"), 14, true, ContentAlignment.MiddleLeft);
            ti.AutoEllipsis = true; root.Controls.Add(ti, 0, 0);

            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel t = Ui.Table(4, 1);
            Ui.Cols(t, -28, -22, -28, -22);

            // rows holds each table row's height in the order added, and r is the index of the
            // next free row. Every helper and every inline note adds exactly one height and
            // advances r by one, which keeps the two in step for the sizing pass at the end.
            List<int> rows = new List<int>();
            int r = 0;
            Action<string> head = key =>
            {
                Label b = HrUi.Head(L.T(key));
                t.Controls.Add(b, 0, r); t.SetColumnSpan(b, 4);
                rows.Add(34); r++;
            };
            // Passing null for the second label and control leaves the right half of the row
            // empty, as for the variable-pay percentage.
            Action<string, Control, string, Control> pair = (l1, c1, l2, c2) =>
            {
                HrUi.Pair(t, r, l1, c1, l2, c2);
                rows.Add(HrUi.HS(46)); r++;
            };
            Action<CheckBox> put = c =>
            { t.Controls.Add(c, 0, r); t.SetColumnSpan(c, 4); rows.Add(HrUi.Tall ? 46 : 36); r++; };

            head("hr_payroll_rules");
            _ot1.Text = Dec(_s.Ot1);
            _ot2.Text = Dec(_s.Ot2);
            _otDay.Text = Dec(_s.OtDayHours);
            // Whole-number settings use Fmt.Inv, while the overtime decimals go through Dec so
            // they lose trailing zeros.
            _basis.Text = _s.DayBasis.ToString(Fmt.Inv);
            _varPct.Text = _s.VarPct.ToString(Fmt.Inv);
            pair("hr_ot1", _ot1, "hr_ot2", _ot2);
            pair("hr_ot_day", _otDay, "hr_day_basis", _basis);
            _adv.Items.Add(new HrItem("full", L.T("hr_adv_full")));
            _adv.Items.Add(new HrItem("none", L.T("hr_adv_none")));
            // HrItem.Pick selects the combo entry whose id matches the stored value.
            HrItem.Pick(_adv, _s.AdvDefault);
            _prorata.Items.Add(new HrItem("calendar", L.T("hr_prorata_calendar")));
            _prorata.Items.Add(new HrItem("working", L.T("hr_prorata_working")));
            HrItem.Pick(_prorata, _s.Prorata);
            pair("hr_adv_default", _adv, "hr_prorata_label", _prorata);
            pair("hr_var_pct_label", _varPct, null, null);
            put(Check(_holidayOt, "hr_holiday_ot", _s.HolidayOt));
            put(Check(_comm, "hr_comm_in_pay", _s.Commission));
            put(Check(_expense, "hr_expense_label", _s.Expense));
            put(Check(_twoPerson, "hr_two_person_label", _s.TwoPerson));

            head("hr_comm_scheme_title");
            CommScheme sc = _s.Scheme;
            put(Check(_commApprove, "hr_comm_approve_label", sc.Approve));
            put(Check(_clawback, "hr_comm_clawback_label", sc.Clawback));
            // Only the team with branch "main" is shown here; if it is missing, both fields start
            // blank.
            CommScheme.Team tm = sc.TeamOf("main");
            // The target is stored in minor currency units and shown as a formatted money amount;
            // Save converts it back with HrUi.Minor.
            _teamTarget.Text = tm == null ? "" : Fmt.Money(Money.FromMinor(tm.Target));
            _teamPct.Text = tm == null ? "" : tm.Pct.ToString("0.##", CultureInfo.InvariantCulture);
            pair("hr_comm_target", _teamTarget, "hr_comm_bonus_pct", _teamPct);
            Label cnote = HrUi.Note(L.T("hr_comm_team_help"));
            t.Controls.Add(cnote, 0, r); t.SetColumnSpan(cnote, 4);
            // A taller row is used when HrUi.Tall is set, so the wrapped help text has room.
            rows.Add(HrUi.Tall ? 60 : 44); r++;

            head("hr_tips_title");
            _tipSource.Items.Add(new HrItem("service", L.T("hr_tip_source_service")));
            _tipSource.Items.Add(new HrItem("manual", L.T("hr_tip_source_manual")));
            HrItem.Pick(_tipSource, _s.TipSource);
            _tipRule.Items.Add(new HrItem("equal", L.T("hr_tips_rule_equal")));
            _tipRule.Items.Add(new HrItem("hours", L.T("hr_tips_rule_hours")));
            _tipRule.Items.Add(new HrItem("points", L.T("hr_tips_rule_points")));
            HrItem.Pick(_tipRule, _s.TipRule);
            pair("hr_tip_source_label", _tipSource, "hr_tips_rule", _tipRule);
            // The tip points are shown through HrDesk.PointsText, and Save turns the edited text
            // back into JSON with HrDesk.PointsJson.
            _points.Text = HrDesk.PointsText(_s.TipPoints);
            pair("hr_tip_points_label", _points, null, null);
            Label pnote = HrUi.Note(L.T("hr_tip_points_help") + "  " + L.T("hr_dk_points_hint"));
            t.Controls.Add(pnote, 0, r); t.SetColumnSpan(pnote, 4);
            rows.Add(HrUi.Tall ? 60 : 44); r++;

            head("hr_deductions_title");
            put(Check(_dedUnpaid, "hr_ded_unpaid", _s.DedUnpaid));
            put(Check(_dedAbsent, "hr_ded_absent", _s.DedAbsent));
            put(Check(_dedLate, "hr_ded_late", _s.DedLate));

            head("hr_reminders_title");
            List<string> wn = new List<string>();
            foreach (int w in _s.RemWindows) wn.Add(w.ToString(Fmt.Inv));
            // Reminder windows are edited as one comma-separated list of integers, for example
            // "30,14,7".
            _windows.Text = string.Join(",", wn.ToArray());
            pair("hr_rem_windows", _windows, null, null);

            // The WPS section exists only when the pack enables it. Save uses the same test, so
            // the WPS keys are not put in the map otherwise.
            if (_s.Pack.Wps)
            {
                head("hr_wps_title");
                _wpsEmployer.Text = _s.WpsEmployer;
                _wpsRouting.Text = _s.WpsRouting;
                _wpsRef.Text = _s.WpsRef;
                pair("hr_wps_employer", _wpsEmployer, "hr_wps_routing", _wpsRouting);
                foreach (WpsPreset p2 in WpsPresets.All) _wpsBank.Items.Add(new HrItem(p2.Id, p2.Name));
                HrItem.Pick(_wpsBank, _s.WpsBank);
                pair("hr_wps_bank", _wpsBank, "hr_wps_ref", _wpsRef);
            }

            head("hr_letters_settings");
            Letterhead lh = _s.Letterhead;
            _lhCompany.Text = lh.Company;
            _lhAddress.Text = lh.Address;
            _lhPhone.Text = lh.Phone;
            _lhEmail.Text = lh.Email;
            _lhSigner.Text = lh.Signer;
            _lhSignerTitle.Text = lh.SignerTitle;
            _lhFooter.Text = lh.Footer;
            pair("hr_dk_lh_company", _lhCompany, "hr_dk_lh_address", _lhAddress);
            pair("hr_dk_lh_phone", _lhPhone, "hr_dk_lh_email", _lhEmail);
            pair("hr_dk_lh_signer", _lhSigner, "hr_dk_lh_signer_title", _lhSignerTitle);
            pair("hr_dk_lh_footer", _lhFooter, null, null);

            head("hr_rv_settings");
            _scale.Text = _s.ReviewScaleText;
            pair("hr_rv_scale", _scale, null, null);
            Label scaleNote = HrUi.Note(L.T("hr_rv_scale_default_help"));
            t.Controls.Add(scaleNote, 0, r); t.SetColumnSpan(scaleNote, 4);
            rows.Add(HrUi.Tall ? 46 : 30); r++;

            head("hr_labour_title");
            // A zero or negative labour percentage or SPLH shows as blank. The percentage keeps at
            // most one decimal, so 28.25 displays as 28.3.
            _labourPct.Text = _s.LabourPct > 0 ? _s.LabourPct.ToString("0.#", CultureInfo.InvariantCulture) : "";
            _splh.Text = _s.Splh > 0 ? Fmt.Money(Money.FromMinor(_s.Splh)) : "";
            pair("hr_labour_target", _labourPct, "hr_splh_target", _splh);

            head("hr_leave_types");
            // Leave types and holidays are edited in their own dialogs, opened with this form as
            // owner, and nothing from them goes into this form's map.
            Button bw = StaffUi.Btn("hr_leave_types", Ui.Blue, delegate { HrLeaveTypesForm.Edit(this); });
            Button bh = StaffUi.Btn("hr_holidays", Ui.Blue, delegate { HrHolidaysForm.Edit(this); });
            Control bRow = HrUi.Buttons(bw, bh);
            t.Controls.Add(bRow, 0, r); t.SetColumnSpan(bRow, 4);
            rows.Add(60); r++;

            head("att_options");
            put(Check(_attOn, "att_switch_label", _a.On));
            _dedupe.Text = _a.DedupeSec.ToString(Fmt.Inv);
            _dayStart.Text = _a.DayStart.ToString(Fmt.Inv);
            _future.Text = _a.FutureMin.ToString(Fmt.Inv);
            pair("att_o_dedupe", _dedupe, "att_o_future", _future);
            pair("att_o_day_start", _dayStart, null, null);
            Label note = HrUi.Note(L.T("hr_dk_pack_note"));
            t.Controls.Add(note, 0, r); t.SetColumnSpan(note, 4);
            rows.Add(44); r++;

            // Once every row exists, the recorded heights become the row sizes. The table is
            // docked to the top with its height set to their sum plus 4, so the scroll panel
            // scrolls once the table is taller than the visible area. For example, rows of 34, 46
            // and 36 give a height of 120.
            t.RowCount = rows.Count;
            float[] sizes = new float[rows.Count];
            int total = 0;
            for (int i = 0; i < rows.Count; i++) { sizes[i] = rows[i]; total += rows[i]; }
            Ui.Rows(t, sizes);
            t.Dock = DockStyle.Top; t.Height = total + 4;
            scroll.Controls.Add(t);
            root.Controls.Add(scroll, 0, 1);
            root.Controls.Add(_err, 0, 2);

            Button save = StaffUi.Btn("save", Ui.Green, delegate { Save(); });
            Button cancel = StaffUi.Btn("cancel", Ui.Gray, delegate { Close(); });
            root.Controls.Add(HrUi.Buttons(save, cancel), 0, 3);
            Controls.Add(root);
            // Escape triggers the cancel button, which closes without saving.
            CancelButton = cancel;
        }

        /// <summary>
        /// Formats a decimal with up to three decimals and no trailing zeros, so 1.5 gives "1.5"
        /// and 2.00 gives "2".
        /// </summary>
        private static string Dec(decimal d) { return d.ToString("0.###", CultureInfo.InvariantCulture); }

        private void Save()
        {
            // Checkboxes are stored as the strings "1" and "0".
            Func<CheckBox, string> onOf = c => c.Checked ? "1" : "0";
            // Keys are matched with ordinal comparison. "hr_on" is always written as "1" whenever
            // this form saves.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "hr_on", "1" },
                { "hr_ot1", _ot1.Text.Trim() },
                { "hr_ot2", _ot2.Text.Trim() },
                { "hr_ot_day", _otDay.Text.Trim() },
                { "hr_day_basis", _basis.Text.Trim() },
                { "hr_adv_default", HrItem.IdOf(_adv) },
                { "hr_prorata", HrItem.IdOf(_prorata) },
                { "hr_var_pct", _varPct.Text.Trim() },
                { "hr_holiday_ot", onOf(_holidayOt) },
                { "hr_comm", onOf(_comm) },
                { "hr_expense", onOf(_expense) },
                { "hr_two_person", onOf(_twoPerson) },
                { "hr_ded_unpaid", onOf(_dedUnpaid) },
                { "hr_ded_absent", onOf(_dedAbsent) },
                { "hr_ded_late", onOf(_dedLate) },
                { "hr_rem_windows", _windows.Text.Trim() },
                { "att_on", onOf(_attOn) },
                { "att_dedupe_sec", _dedupe.Text.Trim() },
                { "att_day_start", _dayStart.Text.Trim() },
                { "att_future_min", _future.Text.Trim() }
            };
            // A negative result from HrUi.Minor for the team target or _splh is rejected. A blank
            // bonus percentage is allowed and leaves tpct at 0, while any other text must parse
            // with invariant culture and lie from 0 to 100, so "150" fails. Each failed check
            // returns early, leaving the form open with the error shown.
            long tgt = HrUi.Minor(_teamTarget);
            long splh0 = HrUi.Minor(_splh);
            decimal tpct = 0;
            if (tgt < 0 || splh0 < 0 || (_teamPct.Text.Trim().Length > 0
                && (!decimal.TryParse(_teamPct.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out tpct)
                    || tpct < 0 || tpct > 100)))
            { _err.Text = L.T("hr_err_amount"); return; }
            CommScheme sc = _s.Scheme;
            sc.Approve = _commApprove.Checked;
            sc.Clawback = _clawback.Checked;
            // Every team on "main" or on an empty branch is removed first, so the form never
            // leaves duplicates. A fresh "main" team is added back only when both the target and
            // the percentage are above zero, so blanking either field drops the team.
            sc.Teams.RemoveAll(delegate(CommScheme.Team x) { return x.Branch == "main" || x.Branch.Length == 0; });
            if (tgt > 0 && tpct > 0) sc.Teams.Add(new CommScheme.Team { Branch = "main", Target = tgt, Pct = tpct });
            map["hr_comm_scheme"] = sc.ToJson();
            map["hr_tip_source"] = HrItem.IdOf(_tipSource);
            map["hr_tip_rule"] = HrItem.IdOf(_tipRule);
            // PointsJson returns null for text it cannot read. The form then stops before anything
            // is sent to SaveMap, although the scheme object above has already been edited.
            string pj = HrDesk.PointsJson(_points.Text);
            if (pj == null) { _err.Text = L.T("hr_bad_setting") + " " + L.T("hr_tip_points_label"); return; }
            map["hr_tip_points"] = pj;
            // Each letterhead field is trimmed and cut to its own length limit (120, 200, 40, 120,
            // 80, 80 and 300 characters) before the whole letterhead is written as one value.
            map["hr_letterhead"] = new Letterhead
            {
                Company = HrKeys.Cut(_lhCompany.Text.Trim(), 120),
                Address = HrKeys.Cut(_lhAddress.Text.Trim(), 200),
                Phone = HrKeys.Cut(_lhPhone.Text.Trim(), 40),
                Email = HrKeys.Cut(_lhEmail.Text.Trim(), 120),
                Signer = HrKeys.Cut(_lhSigner.Text.Trim(), 80),
                SignerTitle = HrKeys.Cut(_lhSignerTitle.Text.Trim(), 80),
                Footer = HrKeys.Cut(_lhFooter.Text.Trim(), 300)
            }.Write();
            map["hr_review_scale"] = _scale.Text.Trim();
            map["hr_labour_pct"] = _labourPct.Text.Trim();
            // _splh is saved in minor units as an invariant integer string, matching how it is
            // loaded.
            map["hr_splh"] = splh0.ToString(CultureInfo.InvariantCulture);
            if (_s.Pack.Wps)
            {
                map["hr_wps_employer"] = _wpsEmployer.Text.Trim();
                map["hr_wps_routing"] = _wpsRouting.Text.Trim();
                map["hr_wps_ref"] = _wpsRef.Text.Trim();
                map["hr_wps_bank"] = HrItem.IdOf(_wpsBank);
            }
            // A non-empty result names the setting HrDesk rejected. It is shown under the table
            // and the form stays open so the user can correct it.
            string bad = HrDesk.SaveMap(map);
            if (bad.Length > 0) { _err.Text = L.T("hr_bad_setting") + " " + bad; return; }
            Saved = true; Close();
        }

        /// <summary>
        /// Sets the label, state, font and docking on a checkbox and returns it, so it can be
        /// passed straight to put.
        /// </summary>
        private CheckBox Check(CheckBox c, string key, bool on)
        {
            c.Text = L.T(key); c.Checked = on; c.Font = Ui.F(11, false);
            c.Dock = DockStyle.Fill; c.AutoEllipsis = true;
            return c;
        }

        /// <summary>
        /// Shows the form modally and disposes of it afterwards. Returns true only when Save
        /// finished without error.
        /// </summary>
        public static bool Edit(IWin32Window owner)
        {
            using (HrSetupForm f = new HrSetupForm()) { f.ShowDialog(owner); return f.Saved; }
        }
    }
}
