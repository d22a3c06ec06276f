/*
 * Keeps the HR records of letters, on- and offboarding checklists, assets, review cycles and
 * entries, and warnings, each as a list loaded with LoadList and written back with SaveList or
 * Upsert. Every action returns "" on success or a text key naming the failure, and hands any
 * record it made back through an out parameter. Changes that read a whole list, alter it and save
 * it again do so while holding Gate. Warnings feed letters: AddWarning stores the warning and a
 * note in the person's file, and WarningLetter writes a linked "warning" letter whose id goes back
 * onto the warning. Finishing an offboarding list revokes access, deactivates the person, marks
 * the file as left and reports what they still hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    public static partial class HrDesk
    {
        // ==== letters ================================================================================

        public static List<HrLetterRecord> Letters()
        {
            List<HrLetterRecord> l = LoadList(FLetters, HrLetterRecord.FromJson);
            // Compares b to a, so letters run in descending ordinal order of their At stamp,
            // largest first.
            l.Sort((a, b) => string.CompareOrdinal(b.At, a.At));
            return l;
        }

        /// <summary>
        /// Numbers run per year as prefix plus a four-digit counter. Only numbers with this year's
        /// prefix count, so each year starts again at 0001. Voided letters are still in the list
        /// and keep their numbers taken. Example: with L-&lt;year&gt;-0007 and L-&lt;year&gt;-0012
        /// stored, max ends at 12 and the result is L-&lt;year&gt;-0013.
        /// </summary>
        static string NextLetterNumber(List<HrLetterRecord> all)
        {
            string prefix = "L-" + Today.Year.ToString(CultureInfo.InvariantCulture) + "-";
            int max = 0;
            foreach (HrLetterRecord r in all)
            {
                int n;
                // NumberStyles.None skips suffixes with a sign, spaces or separators, so they
                // never raise the maximum. A suffix above 9999 still parses, and "0000" only sets
                // a minimum width.
                if (r.Number.StartsWith(prefix, StringComparison.Ordinal)
                    && int.TryParse(r.Number.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > max) max = n;
            }
            return prefix + (max + 1).ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A day that HrKeys.ParseDay cannot read (MinValue) comes back as given, or as "" for
        /// null. Otherwise it is written as day, month name and year. The month name is in ar-AE
        /// for any language starting "ar" and in en-GB for every other language. lang must not be
        /// null.
        /// </summary>
        static string DayIn(string day, string lang)
        {
            DateTime d = HrKeys.ParseDay(day);
            if (d == DateTime.MinValue) return day ?? "";
            return d.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo(lang.StartsWith("ar", StringComparison.Ordinal) ? "ar-AE" : "en-GB"));
        }

        /// <summary>The letter's fields for a person in a language; what was typed wins.</summary>
        static Dictionary<string, string> LetterFields(StaffMember m, string lang, Dictionary<string, string> typed, string facts)
        {
            // Fills each template placeholder from the HR file, with the staff record as fallback.
            // Values from typed replace the defaults or add new keys.
            Func<string, string> t = L.For(lang);
            HrSettings s = Settings();
            HrEmployee f = FileOf(m.Id);
            // A positive Fixed or Basic in the file wins; zero or less falls back to the staff
            // salary. Example: Fixed 0, Basic 350000, Salary 400000 gives salary 400000 and basic
            // 350000. All are minor units.
            long fixedPay = f.Fixed > 0 ? f.Fixed : m.Salary, basic = f.Basic > 0 ? f.Basic : m.Salary;
            // "department" carries its own leading space and brackets, so a template can put
            // {department} right after {position} and nothing is left behind when it is empty.
            // "start" is the leaving day when set, else today.
            var d = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "name", m.Name },
                { "position", f.JobTitle.Length > 0 ? f.JobTitle : m.Role },
                { "department", f.Department.Length > 0 ? " (" + f.Department + ")" : "" },
                { "joined", DayIn(f.Joined.Length > 0 ? f.Joined : m.Start, lang) },
                { "start", DayIn(f.LeftOn.Length > 0 ? f.LeftOn : HrKeys.Day(Today), lang) },
                { "nationality", f.Nationality },
                { "salary", Fmt.Money(Money.FromMinor(fixedPay)) },
                { "basic", Fmt.Money(Money.FromMinor(basic)) },
                { "allowances", Fmt.Money(Money.FromMinor(f.Housing + f.Transport + f.Other)) },
                { "to", t("hr_letter_to_whom") },
                { "purpose", t("hr_letter_purpose_any") },
                { "today", DayIn(HrKeys.Day(Today), lang) },
                { "company", s.Letterhead.Company },
                { "signer", s.Letterhead.Signer },
                { "signer_title", s.Letterhead.SignerTitle },
                { "facts", facts ?? "" },
            };
            // Blank typed values are skipped, so the defaults stay. "level" is shown as the
            // hr_warn_ text for that level, "day" is formatted like the other dates, and every
            // other value is trimmed.
            if (typed != null)
                foreach (var kv in typed)
                    if (!string.IsNullOrWhiteSpace(kv.Value))
                        d[kv.Key] = kv.Key == "level" ? t("hr_warn_" + kv.Value) : kv.Key == "day" ? DayIn(kv.Value, lang) : kv.Value.Trim();
            return d;
        }

        /// <summary>Writes a letter from its text (the template of the first language, as edited),
        /// with the same letter in the second language when one is picked. facts fills a warning
        /// letter's {facts}; link ties it to its warning. A preview is made but not kept and has no
        /// number. "" when written, else the text key.</summary>
        public static string WriteLetter(string kind, StaffMember m, string lang, string lang2, Dictionary<string, string> typed,
            string text, string link, string facts, bool preview, out HrLetterRecord letter)
        {
            // Cleared first, so every early return leaves letter null.
            letter = null;
            if (m == null) return "hr_err_unknown_staff";
            if (Array.IndexOf(HrLetterKinds.All, kind) < 0) return "hr_err_field";
            // Salary letters are refused while Pay is false, before any text is filled.
            if (kind == "salary" && !Pay) return "hr_err_locked";
            if (string.IsNullOrWhiteSpace(text)) return "hr_err_letter_empty";
            // An empty lang falls back to L.Locale, and that choice is stored as Lang.
            string l1 = string.IsNullOrEmpty(lang) ? L.Locale : lang;
            // Only the first language uses the edited text, with CRLF turned to LF. Placeholders
            // are filled in the first language.
            var r = new HrLetterRecord
            {
                Id = Ids.New(), Kind = kind, Staff = m.Id, Name = m.Name, Lang = l1, Lang2 = lang2 ?? "", Link = link ?? "",
                Body = LetterTemplates.Fill(text.Replace("\r\n", "\n"), LetterFields(m, l1, typed, facts)),
                At = NowIso, By = Who
            };
            // The second body uses the stored template of this kind in lang2, not the edited text,
            // so edits to the first text do not carry over. It is only made when lang2 differs
            // from the first language.
            if (!string.IsNullOrEmpty(lang2) && lang2 != l1)
                r.Body2 = LetterTemplates.Fill(LetterTemplates.Of(Settings().LetterTplJson, kind, lang2), LetterFields(m, lang2, typed, facts));
            // A preview returns here, before any number is given, so nothing is saved or logged.
            if (preview) { letter = r; return ""; }
            // The number comes from the list as loaded under Gate, and the new letter is saved in
            // the same step. Two writers holding the lock in turn therefore get successive
            // numbers.
            lock (Gate)
            {
                List<HrLetterRecord> all = LoadList(FLetters, HrLetterRecord.FromJson);
                r.Number = NextLetterNumber(all);
                all.Add(r);
                SaveList(FLetters, all, x => x.ToJson());
            }
            Store.Log("hr: letter " + r.Number + " (" + kind + ") for " + m.Name + " written by " + Who);
            letter = r;
            return "";
        }

        /// <summary>
        /// Adds one single-cell row per line of the body. CRLF is treated as one break, and a null
        /// body gives one empty row.
        /// </summary>
        static void BodyRows(TaxSection s, string body)
        {
            foreach (string line in (body ?? "").Replace("\r\n", "\n").Split('\n')) s.Rows.Add(new object[] { line });
        }

        /// <summary>The letter as printable sections: the letterhead, the text (and the second
        /// language's), and the footer.</summary>
        public static List<TaxSection> LetterSections(HrLetterRecord r)
        {
            // Sections come in a fixed order with keys letterhead, letter, letter2 (optional) and
            // footer, all without columns.
            Letterhead h = Settings().Letterhead;
            var list = new List<TaxSection>();
            var head = new TaxSection { Key = "letterhead", Title = h.Company, Columns = new string[0] };
            // Empty address, phone or email lines are left out of the letterhead.
            foreach (string x in new[] { h.Address, h.Phone, h.Email }) if (x.Length > 0) head.Rows.Add(new object[] { x });
            list.Add(head);
            // A voided letter still prints, with the voided text after its number in the title.
            var body = new TaxSection { Key = "letter", Title = r.Number + (r.IsVoid ? "  (" + L.T("hr_letter_voided") + ")" : ""), Columns = new string[0] };
            BodyRows(body, r.Body);
            list.Add(body);
            // The second-language section appears only when a second body was written.
            if (r.Body2.Length > 0)
            {
                var b2 = new TaxSection { Key = "letter2", Title = r.Number, Columns = new string[0] };
                BodyRows(b2, r.Body2);
                list.Add(b2);
            }
            if (h.Footer.Length > 0)
            {
                var foot = new TaxSection { Key = "footer", Title = "", Columns = new string[0] };
                foot.Rows.Add(new object[] { h.Footer });
                list.Add(foot);
            }
            return list;
        }

        /// <summary>
        /// Voiding marks the stored letter and keeps it, so its number stays used. The record is
        /// looked up by Id in a fresh load.
        /// </summary>
        public static string VoidLetter(HrLetterRecord r)
        {
            lock (Gate)
            {
                List<HrLetterRecord> all = LoadList(FLetters, HrLetterRecord.FromJson);
                HrLetterRecord x = all.Find(y => y.Id == r.Id);
                if (x == null) return "hr_dk_pick";
                // An already voided letter returns this key, and its void stamp is not
                // overwritten.
                if (x.Void) return "hr_letter_voided";
                x.Void = true; x.VoidBy = Who; x.VoidAt = NowIso;
                SaveList(FLetters, all, y => y.ToJson());
            }
            Store.Log("hr: letter " + r.Number + " voided by " + Who);
            return "";
        }

        // ==== on- and offboarding ====================================================================

        public static List<Checklist> Checklists()
        {
            List<Checklist> l = LoadList(FChecklists, Checklist.FromJson);
            // Live lists come first: b.Live compared to a.Live puts true before false. Within each
            // group the largest At comes first.
            l.Sort((a, b) => a.Live != b.Live ? b.Live.CompareTo(a.Live) : string.CompareOrdinal(b.At, a.At));
            return l;
        }

        /// <summary>
        /// Default step keys. Each new item stores the text L.T gives for the key when the list
        /// starts, not the key itself.
        /// </summary>
        static readonly string[] OnboardSteps = { "hr_cl_i_contract", "hr_cl_i_documents", "hr_cl_i_bank", "hr_cl_i_pin", "hr_cl_i_uniform", "hr_cl_i_training", "hr_cl_i_rules" };
        static readonly string[] OffboardSteps = { "hr_cl_i_notice", "hr_cl_i_assets", "hr_cl_i_access", "hr_cl_i_ledger", "hr_cl_i_settlement", "hr_cl_i_exit" };

        static void SaveChecklist(Checklist c)
        {
            Upsert(FChecklists, c, Checklist.FromJson, x => x.Id, x => x.ToJson());
        }

        /// <summary>Starts an onboarding or offboarding list for the person with the usual steps,
        /// due on the first (or last) day. "" when started.</summary>
        public static string StartChecklist(string kind, StaffMember m, DateTime day, out Checklist list)
        {
            list = null;
            if (m == null) return "hr_err_unknown_staff";
            if (kind != "onboard" && kind != "offboard") return "hr_err_field";
            // Only one live list of each kind per person. Finished lists do not block a new one.
            if (Checklists().Exists(x => x.Live && x.Kind == kind && x.Staff == m.Id)) return "hr_cl_exists";
            // MinValue means no day, so the list and all its items get an empty due date.
            string due = day == DateTime.MinValue ? "" : HrKeys.Day(day);
            var c = new Checklist { Id = Ids.New(), Kind = kind, Staff = m.Id, Name = m.Name, LastDay = due, At = NowIso, By = Who };
            foreach (string k in kind == "onboard" ? OnboardSteps : OffboardSteps)
                c.Items.Add(new ChecklistItem { Id = Ids.New(), Text = L.T(k), Due = due });
            SaveChecklist(c);
            Store.Log("hr: " + kind + " list for " + m.Name + " started by " + Who);
            list = c;
            return "";
        }

        /// <summary>Ticks (or unticks) a step; with no step, adds one with the title. "" when done.</summary>
        public static string TickItem(Checklist c, ChecklistItem item, bool done, string newTitle)
        {
            // Works on the stored copy found by Id, not on the caller's object.
            Checklist x = Checklists().Find(y => y.Id == c.Id);
            if (x == null) return "hr_dk_pick";
            if (!x.Live) return "hr_cl_closed";
            if (item == null)
            {
                // A new step's title is cut to 200 characters, and it is rejected if nothing
                // remains. The step is due on the list's last day.
                string t = HrKeys.Cut(newTitle, 200);
                if (t.Length == 0) return "hr_err_label";
                x.Items.Add(new ChecklistItem { Id = Ids.New(), Text = t, Due = x.LastDay });
            }
            else
            {
                ChecklistItem i = x.Items.Find(y => y.Id == item.Id);
                if (i == null) return "hr_dk_pick";
                // Unticking clears who and when, so only done steps carry a stamp.
                i.Done = done;
                i.DoneBy = done ? Who : "";
                i.DoneAt = done ? NowIso : "";
            }
            SaveChecklist(x);
            // Copies the saved items back so the caller's list shows the change.
            c.Items = x.Items;
            return "";
        }

        /// <summary>Finishes a list. Finishing an offboarding takes the person's clock code and
        /// login away, marks them inactive and their file as left on the last day, and lists what
        /// they still hold. "" when finished.</summary>
        public static string FinishChecklist(Checklist c, out List<string> revoked, out List<HrAsset> stillOut)
        {
            // Both out lists are made before any check, so callers get empty lists, never null,
            // even on failure.
            revoked = new List<string>();
            stillOut = new List<HrAsset>();
            Checklist x = Checklists().Find(y => y.Id == c.Id);
            if (x == null) return "hr_dk_pick";
            if (!x.Live) return "hr_cl_closed";
            if (x.Kind == "offboard")
            {
                // Blocks on the revoke task. Each returned name becomes the hr_cl_rv_ text for it.
                foreach (string what in Ports.People.Revoke(x.Staff, "all").Result) revoked.Add(L.T("hr_cl_rv_" + what));
                StaffMember m = StaffMember.Find(StaffDesk.Load(), x.Staff);
                // Only an active person is changed and saved again.
                if (m != null && m.Active) { m.Active = false; StaffDesk.Put(m); }
                HrEmployee f = FileOf(x.Staff);
                // The file is only rewritten when it is not already "left" with a leaving day. An
                // existing LeftOn is kept; otherwise the list's last day is used, or today if it
                // has none.
                if (f.Status != "left" || f.LeftOn.Length == 0)
                {
                    f.Status = "left";
                    if (f.LeftOn.Length == 0) f.LeftOn = x.LastDay.Length > 0 ? x.LastDay : HrKeys.Day(Today);
                    PutEmployee(f, true);
                }
                // Outstanding assets are only reported here; they stay with the person.
                foreach (HrAsset a in Assets()) if (a.Staff == x.Staff && a.Outstanding) stillOut.Add(a);
            }
            // The offboarding steps above run before the list is stamped and saved. If any of them
            // throws, the list is left unfinished.
            x.DoneAt = NowIso;
            x.DoneBy = Who;
            SaveChecklist(x);
            // Copies the finish stamp onto the caller's object.
            c.DoneAt = x.DoneAt; c.DoneBy = x.DoneBy;
            Store.Log("hr: " + x.Kind + " list for " + x.Name + " finished by " + Who);
            return "";
        }

        // ==== assets ==================================================================================

        public static List<HrAsset> Assets() { return LoadList(FAssets, HrAsset.FromJson); }

        static void SaveAsset(HrAsset a)
        {
            Upsert(FAssets, a, HrAsset.FromJson, x => x.Id, x => x.ToJson());
        }

        public static string PutAsset(HrAsset a)
        {
            // The name, cut to 80 characters, must not be empty, and a negative value is refused.
            if (HrKeys.Cut(a.Name, 80).Length == 0) return "hr_err_label";
            if (a.Value < 0) return "hr_err_amount";
            // An unknown kind is quietly set to "other" instead of failing.
            if (Array.IndexOf(HrAsset.Kinds, a.Kind) < 0) a.Kind = "other";
            // An empty Id marks a new asset and gets a fresh id. Upsert then saves it under that
            // Id.
            if (a.Id.Length == 0) a.Id = Ids.New();
            SaveAsset(a);
            return "";
        }

        public static string IssueAsset(HrAsset a, StaffMember m, string condition)
        {
            if (m == null) return "hr_err_unknown_staff";
            // Only an asset in store can be issued. An issued or lost asset must be returned
            // first.
            if (a.Status != "store") return "hr_as_err_issued";
            a.Status = "issued"; a.Staff = m.Id; a.Holder = m.Name; a.IssuedOn = HrKeys.Day(Today);
            // ReturnedOn is cleared so the record holds only the current issue.
            a.Condition = HrKeys.Cut(condition, 200); a.ReturnedOn = "";
            SaveAsset(a);
            Store.Log("hr: asset " + a.Name + " issued to " + m.Name + " by " + Who);
            return "";
        }

        /// <summary>Takes an issued asset back into store, or marks it lost (still owed by the holder).</summary>
        public static string ReturnAsset(HrAsset a, bool lost, string condition)
        {
            // Any status other than "store", issued or lost, can come back.
            if (a.Status == "store") return "hr_as_err_not_issued";
            // Lost keeps Staff and Holder set, so the asset stays tied to that person.
            if (lost) a.Status = "lost";
            else
            {
                // Only a real return clears the holder and records the return day.
                a.Status = "store"; a.Staff = ""; a.Holder = ""; a.ReturnedOn = HrKeys.Day(Today);
            }
            a.Condition = HrKeys.Cut(condition, 200);
            SaveAsset(a);
            Store.Log("hr: asset " + a.Name + (lost ? " lost" : " returned") + ", by " + Who);
            return "";
        }

        public static string DeleteAsset(HrAsset a)
        {
            // Refused while the asset is Outstanding. The list is still saved when the Id is not
            // found.
            if (a.Outstanding) return "hr_as_err_issued";
            lock (Gate)
            {
                List<HrAsset> all = Assets();
                all.RemoveAll(x => x.Id == a.Id);
                SaveList(FAssets, all, x => x.ToJson());
            }
            return "";
        }

        // ==== reviews =================================================================================

        public static List<ReviewCycle> Cycles()
        {
            List<ReviewCycle> l = LoadList(FCycles, ReviewCycle.FromJson);
            // Cycles are ordered newest At first.
            l.Sort((a, b) => string.CompareOrdinal(b.At, a.At));
            return l;
        }

        public static List<ReviewEntry> ReviewEntries() { return LoadList(FReviews, ReviewEntry.FromJson); }

        public static string NewCycle(string name, string kind, DateTime from, DateTime to, DateTime due, out ReviewCycle cycle)
        {
            cycle = null;
            string n = HrKeys.Cut(name, 80);
            if (n.Length == 0) return "hr_err_label";
            // The date order is only checked when both ends are set; MinValue dates are stored as
            // "".
            if (from != DateTime.MinValue && to != DateTime.MinValue && to < from) return "hr_err_dates";
            var c = new ReviewCycle
            {
                Id = Ids.New(), Name = n, Kind = kind == "probation" ? "probation" : "cycle",
                From = from == DateTime.MinValue ? "" : HrKeys.Day(from), To = to == DateTime.MinValue ? "" : HrKeys.Day(to),
                Due = due == DateTime.MinValue ? "" : HrKeys.Day(due), By = Who, At = NowIso
            };
            lock (Gate)
            {
                List<ReviewCycle> all = LoadList(FCycles, ReviewCycle.FromJson);
                all.Add(c);
                SaveList(FCycles, all, x => x.ToJson());
            }
            cycle = c;
            return "";
        }

        /// <summary>Adds people (null: everyone active) to an open cycle, each with the goals
        /// given. added is how many were new to it. "" when done.</summary>
        public static string AddToCycle(ReviewCycle c, List<string> staffIds, List<string> goals, out int added)
        {
            added = 0;
            // The cycle is checked against a fresh load. The caller's copy may be stale.
            ReviewCycle x = LoadList(FCycles, ReviewCycle.FromJson).Find(y => y.Id == c.Id);
            if (x == null) return "hr_dk_pick";
            if (!x.Live) return "hr_rv_closed";
            lock (Gate)
            {
                List<ReviewEntry> all = ReviewEntries();
                foreach (StaffMember m in StaffDesk.Load())
                {
                    // A null staffIds takes every active person. A given list takes exactly those
                    // ids, active or not.
                    if (staffIds == null ? !m.Active : !staffIds.Contains(m.Id)) continue;
                    // People already in this cycle are skipped, so calling again adds no one twice
                    // and "added" counts only new entries.
                    if (all.Exists(e => e.Cycle == x.Id && e.Staff == m.Id)) continue;
                    var e2 = new ReviewEntry { Id = Ids.New(), Cycle = x.Id, Staff = m.Id, Name = m.Name, By = Who };
                    if (goals != null)
                        foreach (string g in goals)
                            if (HrKeys.Cut(g, 200).Length > 0) e2.Goals.Add(new ReviewGoal { Text = HrKeys.Cut(g, 200) });
                    all.Add(e2);
                    added++;
                }
                // When nobody was new, nothing is saved and this key comes back.
                if (added == 0) return "hr_rv_none_added";
                SaveList(FReviews, all, y => y.ToJson());
            }
            return "";
        }

        public static string CloseCycle(ReviewCycle c)
        {
            lock (Gate)
            {
                List<ReviewCycle> all = LoadList(FCycles, ReviewCycle.FromJson);
                ReviewCycle x = all.Find(y => y.Id == c.Id);
                if (x == null) return "hr_dk_pick";
                if (!x.Live) return "hr_rv_closed";
                // Closing only stamps ClosedAt, and the entries are kept.
                x.ClosedAt = NowIso;
                SaveList(FCycles, all, y => y.ToJson());
            }
            Store.Log("hr: review cycle " + c.Name + " closed by " + Who);
            return "";
        }

        /// <summary>The manager's part of a review: goals, rating (from the scale), notes, done. "" when saved.</summary>
        public static string SaveReview(ReviewEntry e, List<ReviewGoal> goals, string rating, string notes, bool done)
        {
            ReviewCycle c = LoadList(FCycles, ReviewCycle.FromJson).Find(y => y.Id == e.Cycle);
            // A cycle that cannot be found does not block saving; only a closed one does.
            if (c != null && !c.Live) return "hr_rv_closed";
            string r = (rating ?? "").Trim();
            // A given rating must be one of the scale's values. Marking done needs a rating.
            if (r.Length > 0 && !Settings().ReviewScale.Contains(r)) return "hr_err_field";
            if (done && r.Length == 0) return "hr_rv_need_rating";
            lock (Gate)
            {
                List<ReviewEntry> all = ReviewEntries();
                ReviewEntry x = all.Find(y => y.Id == e.Id);
                if (x == null) return "hr_dk_pick";
                // Goals are replaced as a whole, and null clears them.
                x.Goals = goals ?? new List<ReviewGoal>();
                x.MgrRating = r;
                x.MgrNotes = HrKeys.Cut(notes, 2000);
                // If not done, the status falls back to self_done when the person has written a
                // rating or notes, and to open otherwise. DoneAt is cleared, so saving again
                // without done reopens a finished review.
                x.Status = done ? "done" : x.SelfRating.Length > 0 || x.SelfNotes.Length > 0 ? "self_done" : "open";
                x.DoneAt = done ? NowIso : "";
                x.By = Who;
                SaveList(FReviews, all, y => y.ToJson());
            }
            return "";
        }

        // ==== warnings ================================================================================

        public static List<HrWarning> Warnings()
        {
            List<HrWarning> l = LoadList(FWarnings, HrWarning.FromJson);
            // Sorts on Day and At joined, descending, so the warning day decides first and the
            // stamp breaks ties within a day.
            l.Sort((a, b) => string.CompareOrdinal(b.Day + b.At, a.Day + a.At));
            return l;
        }

        /// <summary>Records a warning and notes it in the person's file. "" when recorded.</summary>
        public static string AddWarning(StaffMember m, string level, DateTime day, string text, out HrWarning warning)
        {
            warning = null;
            if (m == null) return "hr_err_unknown_staff";
            string t = HrKeys.Cut(text, 2000);
            if (t.Length == 0) return "hr_err_label";
            // Only verbal, written and final are accepted levels.
            if (level != "verbal" && level != "written" && level != "final") return "hr_err_field";
            var w = new HrWarning { Id = Ids.New(), Staff = m.Id, Name = m.Name, Level = level, Day = HrKeys.Day(day), Text = t, By = Who, At = NowIso };
            // The warning and the note in the person's file are saved under one hold of Gate.
            lock (Gate)
            {
                List<HrWarning> all = LoadList(FWarnings, HrWarning.FromJson);
                all.Add(w);
                SaveList(FWarnings, all, x => x.ToJson());
                List<HrEmployee> files = Employees();
                HrEmployee f = HrEmployee.Find(files, m.Id);
                // A person without a file gets one here, joined on their staff start day.
                if (f == null) { f = new HrEmployee { StaffId = m.Id, Joined = m.Start }; files.Add(f); }
                // The file note repeats the level text and warning. It is cut to 1000 characters,
                // while the warning keeps up to 2000.
                f.Log.Add(new HrNote { Id = Ids.New(), Kind = "warning", At = NowIso, By = Who,
                    Text = HrKeys.Cut(L.T("hr_warn_" + level) + ": " + t, 1000) });
                SaveList(FEmployees, files, x => x.ToJson(true));
            }
            Store.Log("hr: " + level + " warning for " + m.Name + " by " + Who);
            warning = w;
            return "";
        }

        /// <summary>Writes the warning letter of a warning (in the till's language) and ties it to
        /// the warning. "" when written.</summary>
        public static string WarningLetter(HrWarning w, out HrLetterRecord letter)
        {
            letter = null;
            // A voided warning gets no letter.
            if (w.IsVoid) return "hr_warn_voided";
            StaffMember m = StaffMember.Find(StaffDesk.Load(), w.Staff);
            if (m == null) return "hr_err_unknown_staff";
            string lang = L.Locale;
            // "level" and "day" feed LetterFields, which turns them into the level's text and a
            // formatted day. The warning text fills {facts}, and the warning id becomes the
            // letter's Link.
            var typed = new Dictionary<string, string>(StringComparer.Ordinal) { { "level", w.Level }, { "day", w.Day } };
            // Uses the stored warning template in the current locale, with no second language and
            // no preview.
            string err = WriteLetter("warning", m, lang, "", typed, LetterTemplates.Of(Settings().LetterTplJson, "warning", lang),
                w.Id, w.Text, false, out letter);
            // The letter is saved before the link is written back. If the warning is gone by then,
            // the letter stays without a link, but the caller's w still gets the id.
            if (err.Length > 0) return err;
            lock (Gate)
            {
                List<HrWarning> all = LoadList(FWarnings, HrWarning.FromJson);
                HrWarning x = all.Find(y => y.Id == w.Id);
                if (x != null) { x.Letter = letter.Id; SaveList(FWarnings, all, y => y.ToJson()); }
                w.Letter = letter.Id;
            }
            return "";
        }

        /// <summary>
        /// Voiding keeps the warning and sets Void and VoidBy. Any letter already written for it is
        /// left unchanged.
        /// </summary>
        public static string VoidWarning(HrWarning w)
        {
            lock (Gate)
            {
                List<HrWarning> all = LoadList(FWarnings, HrWarning.FromJson);
                HrWarning x = all.Find(y => y.Id == w.Id);
                if (x == null) return "hr_dk_pick";
                // A warning that is already void returns this key, and VoidBy is not overwritten.
                if (x.Void) return "hr_warn_voided";
                x.Void = true; x.VoidBy = Who;
                SaveList(FWarnings, all, y => y.ToJson());
            }
            Store.Log("hr: warning of " + w.Name + " voided by " + Who);
            return "";
        }
    }
}
