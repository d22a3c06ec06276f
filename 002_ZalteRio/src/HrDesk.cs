using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZalteRio.Hr.Ports;

namespace ZalteRio
{
    /// <summary>
    /// The HR engine of the desk: employee files, documents and their scans, leave, payroll,
    /// loans, tips and commission, attendance devices and their punches, the roster, timesheet
    /// evaluation and period locks, labour against sales, letters, checklists, assets, reviews
    /// and warnings. It keeps its records as JSON files in the data folder (hr-*.json) and
    /// reaches the rest of the till (staff, sales, money, logins) through the ports of
    /// HrDeskPorts.Host(). This part: switches and rights, storage, settings, the employee
    /// file, documents, scans, the day summary, export and erasure.
    /// </summary>
    public static partial class HrDesk
    {
        static readonly object Gate = new object();
        static HrHost _ports;

        /// <summary>The till's side of the HR ports (staff, branches, sales, money, notices, files).</summary>
        public static HrHost Ports
        {
            get { return _ports ?? (_ports = HrDeskPorts.Host()); }
            set { _ports = value; }
        }

        // ---- switches and rights ----------------------------------------------------------

        /// <summary>HR follows the feat_hr switch (and needs the staff desk).</summary>
        public static bool On { get { return Store.Settings != null && StaffDesk.On && Store.Feature("feat_hr"); } }

        public static readonly string[] DeskRights = { "hr_manage", "hr_payroll" };

        /// <summary>The signed-in login is an administrator.</summary>
        public static bool Admin { get { return Session.IsAdmin; } }

        /// <summary>The signed-in login may open HR: an administrator, or someone given an HR right.</summary>
        public static bool UserRight { get { return Session.IsAdmin || Perms.Can("hr_manage") || Perms.Can("hr_payroll"); } }

        /// <summary>Pay is licensed (staff_pay) and the login may see it.</summary>
        public static bool Pay { get { return License.Allows("staff_pay") && (Session.IsAdmin || Perms.Can("hr_payroll")); } }

        /// <summary>The label key of a user right: the HR rights as hr_r_*, the instalment rights
        /// as ins_*_right, everything else perm_*.</summary>
        public static string RightLabel(string key)
        {
            if (Array.IndexOf(DeskRights, key) >= 0) return "hr_r_" + key;
            if (key == "ins_plan" || key == "ins_edit" || key == "ins_refund") return key + "_right";
            return "perm_" + key;
        }

        /// <summary>The rights ticked for a user as User.Perms text.</summary>
        public static string EncodeRights(Dictionary<string, bool> chosen) { return Perms.Encode(chosen); }

        public static string Locale { get { return L.Locale; } }
        public static DateTime Today { get { return Host.Clock.Today; } }
        public static string NowIso { get { return Stamps.Iso(Host.Clock.NowOffset); } }
        /// <summary>The shop's country code (AE, SA, EG).</summary>
        public static string Country { get { CountryProfile c = Host.Country; return c == null ? "AE" : c.Code; } }

        static string Who { get { return StaffDesk.Who(); } }

        // ---- storage ----------------------------------------------------------------------

        const string FEmployees = "hr-employees.json", FDocs = "hr-docs.json", FLeave = "hr-leave.json",
            FShifts = "hr-shifts.json", FRoster = "hr-roster.json", FLetters = "hr-letters.json",
            FChecklists = "hr-checklists.json", FAssets = "hr-assets.json", FCycles = "hr-cycles.json",
            FReviews = "hr-reviews.json", FWarnings = "hr-warnings.json", FDevices = "hr-devices.json",
            FRuns = "hr-runs.json", FLoans = "hr-loans.json", FTips = "hr-tips.json", FComm = "hr-comm.json",
            FRaw = "hr-raw.json", FHolding = "hr-holding.json", FApprovals = "hr-approvals.json", FLocks = "hr-ts-locks.json",
            FBridge = "att-bridge.dat", ScanPrefix = "hr-scan-";

        /// <summary>A file of the HR module in the data folder.</summary>
        public static string PathOf(string name) { return Path.Combine(Store.DataDir, name); }

        static readonly string[] WithUsers = { FEmployees, FDocs, FLeave, FShifts, FRoster, FLetters, FChecklists, FAssets, FCycles, FReviews, FWarnings, FDevices, FBridge };
        static readonly string[] WithSales = { FRuns, FLoans, FTips, FComm, FRaw, FHolding, FApprovals, FLocks };

        static List<string> Scans()
        {
            var l = new List<string>();
            try
            {
                if (Directory.Exists(Store.DataDir))
                    foreach (string f in Directory.GetFiles(Store.DataDir, ScanPrefix + "*.dat")) l.Add(Path.GetFileName(f));
            }
            catch (Exception ex) { Store.Log(ex); }
            l.Sort(StringComparer.Ordinal);
            return l;
        }

        /// <summary>Every HR file, for a backup.</summary>
        public static string[] Files
        {
            get
            {
                var l = new List<string>(WithUsers);
                l.AddRange(WithSales);
                l.AddRange(Scans());
                return l.ToArray();
            }
        }

        /// <summary>The HR files about people, restored with the users.</summary>
        public static string[] FilesWithUsers
        {
            get { var l = new List<string>(WithUsers); l.AddRange(Scans()); return l.ToArray(); }
        }

        /// <summary>The HR files about money and time, restored with the sales.</summary>
        public static string[] FilesWithSales { get { return (string[])WithSales.Clone(); } }

        static List<T> LoadList<T>(string file, Func<object, T> from) where T : class
        {
            var list = new List<T>();
            string path = PathOf(file);
            lock (Gate)
            {
                if (!File.Exists(path)) return list;
                try
                {
                    string text = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
                    var arr = JsonText.Parse(text) as List<object>;
                    if (arr != null)
                        foreach (object o in arr)
                        {
                            T x = from(o);
                            if (x != null) list.Add(x);
                        }
                }
                // A failed read is rethrown, so no save writes a shorter list over the file.
                catch (Exception ex) { Store.Log("hr: " + file + ": " + ex.Message); if (ex is IOException) throw; }
            }
            return list;
        }

        static void SaveList<T>(string file, List<T> list, Func<T, object> to)
        {
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            var arr = new List<object>();
            foreach (T x in list) arr.Add(to(x));
            lock (Gate)
            {
                Directory.CreateDirectory(Store.DataDir);
                Store.WriteAtomic(PathOf(file), JsonText.Write(arr));
            }
        }

        /// <summary>Puts the record in its file in place of the one with its id, or at the end.</summary>
        static void Upsert<T>(string file, T item, Func<object, T> from, Func<T, string> id, Func<T, object> to) where T : class
        {
            lock (Gate)
            {
                List<T> all = LoadList(file, from);
                int at = all.FindIndex(x => id(x) == id(item));
                if (at >= 0) all[at] = item; else all.Add(item);
                SaveList(file, all, to);
            }
        }

        static string Short(string id) { return (id ?? "").Length > 8 ? id.Substring(0, 8) : id ?? ""; }

        // ---- settings -----------------------------------------------------------------------

        static string Get(string key, string def)
        {
            return Store.Settings == null ? def : Store.Settings.Get(key, def);
        }

        public static HrSettings Settings() { return HrSettings.Read(Get, Country, Today.Year); }

        public static AttSettings Att() { return AttSettings.Read(Get); }

        static readonly string[] DecKeys = { "hr_ot1", "hr_ot2", "hr_ot_day", "hr_var_pct", "hr_labour_pct" };
        static readonly string[] IntKeys = { "hr_day_basis", "att_dedupe_sec", "att_day_start", "att_future_min", "hr_splh" };

        // the label each setting has on the HR settings form, to say which value was refused
        static string LabelOf(string key)
        {
            switch (key)
            {
                case "hr_var_pct": return L.T("hr_var_pct_label");
                case "hr_labour_pct": return L.T("hr_labour_target");
                case "hr_splh": return L.T("hr_splh_target");
                case "att_dedupe_sec": return L.T("att_o_dedupe");
                case "att_day_start": return L.T("att_o_day_start");
                case "att_future_min": return L.T("att_o_future");
                default: return L.T(key);
            }
        }

        /// <summary>Stores the HR settings form's values after checking each; "" when saved, else
        /// the name of the first value out of range (nothing is stored then).</summary>
        public static string SaveMap(Dictionary<string, string> map)
        {
            foreach (var kv in map)
            {
                string v = (kv.Value ?? "").Trim();
                if (Array.IndexOf(DecKeys, kv.Key) >= 0)
                {
                    if (v.Length == 0 && kv.Key == "hr_labour_pct") continue;
                    decimal d;
                    if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return LabelOf(kv.Key);
                    if ((kv.Key == "hr_ot1" || kv.Key == "hr_ot2") && (d < 1m || d > 5m)) return LabelOf(kv.Key);
                    if (kv.Key == "hr_ot_day" && (d < 1m || d > 24m)) return LabelOf(kv.Key);
                    if ((kv.Key == "hr_var_pct" || kv.Key == "hr_labour_pct") && (d < 0m || d > 100m)) return LabelOf(kv.Key);
                }
                else if (Array.IndexOf(IntKeys, kv.Key) >= 0)
                {
                    long n;
                    if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return LabelOf(kv.Key);
                    if ((kv.Key == "hr_day_basis" && (n < 20 || n > 31)) || (kv.Key == "att_dedupe_sec" && (n < 0 || n > 3600))
                        || (kv.Key == "att_day_start" && (n < 0 || n > 23)) || (kv.Key == "att_future_min" && (n < 0 || n > 1440))
                        || (kv.Key == "hr_splh" && n < 0)) return LabelOf(kv.Key);
                }
                else if (kv.Key == "hr_rem_windows" && v.Length > 0 && HrSettings.Windows(v) == null) return LabelOf(kv.Key);
                else if (kv.Key == "hr_wps_employer" && v.Length > 0 && (v.Length != 13 || !AllDigits(v))) return LabelOf(kv.Key);
                else if (kv.Key == "hr_wps_routing" && v.Length > 0 && (v.Length != 9 || !AllDigits(v))) return LabelOf(kv.Key);
            }
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            foreach (var kv in map) Store.Settings.Set(kv.Key, (kv.Value ?? "").Trim());
            Store.Settings.Save();
            Store.Log("hr: settings saved by " + Who);
            HrBridge.Ensure();
            return "";
        }

        static bool AllDigits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>The tips role points as text: "waiter=2, chef=1".</summary>
        public static string PointsText(Dictionary<string, int> points)
        {
            var parts = new List<string>();
            if (points != null) foreach (var kv in points) parts.Add(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>"role=points, ..." as the stored JSON; null when a part is not role=number (0..100).</summary>
        public static string PointsJson(string text)
        {
            var o = JsonText.Obj();
            foreach (string part in (text ?? "").Split(',', ';', '\n'))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                int eq = p.IndexOf('=');
                if (eq <= 0) return null;
                string role = p.Substring(0, eq).Trim();
                int n;
                if (role.Length == 0 || !int.TryParse(p.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0 || n > 100) return null;
                o.Set(HrKeys.Cut(role, 40), n);
            }
            return JsonText.Write(o);
        }

        /// <summary>Stores the leave types (null puts the country's own back). "" when stored.</summary>
        public static string SaveLeaveTypes(List<LeaveType> list)
        {
            if (list != null)
            {
                if (list.Count == 0) return "hr_err_field";
                var codes = new HashSet<string>(StringComparer.Ordinal);
                foreach (LeaveType t in list)
                {
                    if (t.Code.Length == 0 || !codes.Add(t.Code)) return "hr_err_field";
                    if (t.Days < 0 || t.Days > 366 || t.Carry < 0 || t.Carry > 366) return "hr_err_field";
                }
            }
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            var arr = new List<object>();
            if (list != null) foreach (LeaveType t in list) arr.Add(t.ToJson());
            Store.Settings.Set("hr_leave_types", list == null ? "" : JsonText.Write(arr));
            Store.Settings.Save();
            Store.Log("hr: leave types " + (list == null ? "reset to the country's" : "saved") + " by " + Who);
            return "";
        }

        /// <summary>Stores the public holidays (null puts the country's own back). "" when stored.</summary>
        public static string SaveHolidays(List<Holiday> list)
        {
            if (list != null)
                foreach (Holiday h in list)
                    if (h.Date == DateTime.MinValue || (h.NameEn.Length == 0 && h.NameAr.Length == 0)) return "hr_err_label";
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            var arr = new List<object>();
            if (list != null)
            {
                var sorted = new List<Holiday>(list);
                sorted.Sort((a, b) => a.Date.CompareTo(b.Date));
                foreach (Holiday h in sorted) arr.Add(h.ToJson());
            }
            Store.Settings.Set("hr_holidays", list == null ? "" : JsonText.Write(arr));
            Store.Settings.Save();
            Store.Log("hr: holidays " + (list == null ? "reset to the country's" : "saved") + " by " + Who);
            return "";
        }

        /// <summary>A code for a new leave type from its name: lower-case letters and digits,
        /// made unique among the list's codes.</summary>
        public static string CodeFor(string name, List<LeaveType> list)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").ToLowerInvariant())
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if ((c == ' ' || c == '-' || c == '_') && sb.Length > 0 && sb[sb.Length - 1] != '_') sb.Append('_');
            }
            string b = sb.ToString().Trim('_');
            if (b.Length > 20) b = b.Substring(0, 20);
            if (b.Length == 0) b = "type";
            string code = b;
            for (int n = 2; list != null && list.Exists(t => t.Code == code); n++) code = b + n.ToString(CultureInfo.InvariantCulture);
            return code;
        }

        /// <summary>The work rules timesheets are read with (setting hr_rules over the country's defaults).</summary>
        public static WorkRules Rules() { return WorkRules.Read(Get("hr_rules", ""), Country); }

        /// <summary>Stores the work rules; "" when stored, else the name of the value out of range.</summary>
        public static string SaveRules(WorkRules r)
        {
            string bad = r.Check();
            if (bad.Length > 0) return L.T(bad);
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            Store.Settings.Set("hr_rules", JsonText.Write(r.ToJson()));
            Store.Settings.Save();
            Store.Log("hr: work rules saved by " + Who);
            return "";
        }

        // ---- the employee file --------------------------------------------------------------

        public static List<HrEmployee> Employees() { return LoadList(FEmployees, HrEmployee.FromJson); }

        /// <summary>The person's file, or a new empty one.</summary>
        public static HrEmployee FileOf(string staffId)
        {
            return HrEmployee.Find(Employees(), staffId) ?? new HrEmployee { StaffId = staffId ?? "" };
        }

        /// <summary>Stores a file. Without pay the stored pay and bank fields are kept as they
        /// were. "" when stored, else the text key of what is wrong.</summary>
        public static string PutEmployee(HrEmployee f, bool pay)
        {
            if (f == null || f.StaffId.Length == 0) return "hr_err_unknown_staff";
            if (StaffMember.Find(StaffDesk.Load(), f.StaffId) == null) return "hr_err_unknown_staff";
            DateTime joined = f.JoinedDay, left = f.LeftDay;
            if (joined != DateTime.MinValue && left != DateTime.MinValue && left < joined) return "hr_err_dates";
            if (f.Status == "left" && left == DateTime.MinValue) return "hr_err_left_day";
            if (f.Iban.Length > 0 && (f.Iban.Length < 15 || !char.IsLetter(f.Iban[0]) || !char.IsLetter(f.Iban[1]))) return "hr_err_iban";
            if (f.PayMethod == "mixed" && f.CashPart <= 0) return "hr_err_cash_part";
            lock (Gate)
            {
                List<HrEmployee> all = Employees();
                if (f.DeviceCode.Length > 0)
                    foreach (HrEmployee o in all)
                        if (o.StaffId != f.StaffId && o.DeviceCode.Length > 0 && RawPunch.CleanCode(o.DeviceCode) == RawPunch.CleanCode(f.DeviceCode))
                            return "att_err_code_taken";
                HrEmployee old = HrEmployee.Find(all, f.StaffId);
                if (!pay && old != null)
                {
                    f.PayMethod = old.PayMethod; f.PayBasisSet = old.PayBasisSet; f.BankName = old.BankName; f.Iban = old.Iban;
                    f.AccountNo = old.AccountNo; f.WpsPersonId = old.WpsPersonId; f.WpsRouting = old.WpsRouting;
                    f.Basic = old.Basic; f.Housing = old.Housing; f.Transport = old.Transport; f.Other = old.Other;
                    f.HourlyRate = old.HourlyRate; f.DailyRate = old.DailyRate; f.PieceRate = old.PieceRate; f.CashPart = old.CashPart;
                }
                int at = all.FindIndex(x => x.StaffId == f.StaffId);
                if (at >= 0) all[at] = f; else all.Add(f);
                SaveList(FEmployees, all, x => x.ToJson(true));
            }
            Store.Log("hr: file of " + f.StaffId + " saved by " + Who);
            return "";
        }

        // ---- documents and scans --------------------------------------------------------------

        public static List<HrDocument> Docs() { return LoadList(FDocs, HrDocument.FromJson); }

        /// <summary>The document types of an employee file, or of the shop.</summary>
        public static List<string> DocTypes(bool shop) { return new List<string>(shop ? HrDocTypes.Shop : HrDocTypes.Staff); }

        /// <summary>Stores a document (a new one gets its id). "" when stored, else the text key.</summary>
        public static string PutDoc(HrDocument d)
        {
            if (d == null) return "hr_dk_pick";
            if (d.Type.Length == 0) return "hr_err_doc_type";
            if (d.Owner != "shop" && StaffMember.Find(StaffDesk.Load(), d.Owner) == null) return "hr_err_unknown_staff";
            DateTime issued = HrKeys.ParseDay(d.Issued), expires = d.ExpiresDay;
            if (issued != DateTime.MinValue && expires != DateTime.MinValue && expires < issued) return "hr_err_doc_dates";
            if (d.Id.Length == 0) d.Id = Ids.New();
            Upsert(FDocs, d, HrDocument.FromJson, x => x.Id, x => x.ToJson());
            Store.Log("hr: document " + d.Type + " of " + d.Owner + " saved by " + Who);
            return "";
        }

        /// <summary>The content type of a scan by its extension; "" for a kind not taken.</summary>
        public static string ScanType(string fileName)
        {
            switch ((Path.GetExtension(fileName ?? "") ?? "").ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".webp": return "image/webp";
                case ".pdf": return "application/pdf";
                default: return "";
            }
        }

        static readonly byte[] ScanEntropy = Encoding.UTF8.GetBytes("SolsaTec desktop HR document scan v1");

        /// <summary>Keeps a document's scan, sealed to this machine; gives back the scan's id.</summary>
        public static string PutScan(string docId, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) throw new ArgumentException("empty scan");
            if (bytes.Length > 10 * 1024 * 1024) throw new ArgumentException(L.T("hr_err_scan_size"));
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            string id = Ids.New();
            byte[] sealedBytes = ProtectedData.Protect(bytes, Entropy(docId), DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(Store.DataDir);
            DurableFiles.Write(PathOf(ScanPrefix + Safe(docId) + "-" + id + ".dat"), sealedBytes);
            return id;
        }

        /// <summary>A document's scan; null when it is gone or cannot be opened on this machine.</summary>
        public static byte[] GetScan(string docId, string fileId)
        {
            if (string.IsNullOrEmpty(fileId)) return null;
            string path = PathOf(ScanPrefix + Safe(docId) + "-" + Safe(fileId) + ".dat");
            if (!File.Exists(path)) return null;
            try { return ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(docId), DataProtectionScope.LocalMachine); }
            catch (Exception ex) { Store.Log("hr: scan " + fileId + " cannot be opened: " + ex.Message); return null; }
        }

        static byte[] Entropy(string docId)
        {
            byte[] a = ScanEntropy, b = Encoding.UTF8.GetBytes(docId ?? "");
            var all = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, all, 0, a.Length);
            Buffer.BlockCopy(b, 0, all, a.Length, b.Length);
            return all;
        }

        static string Safe(string id)
        {
            var sb = new StringBuilder();
            foreach (char c in id ?? "") if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            return sb.ToString();
        }

        static void RemoveScans(string docId)
        {
            try
            {
                if (!Directory.Exists(Store.DataDir)) return;
                foreach (string f in Directory.GetFiles(Store.DataDir, ScanPrefix + Safe(docId) + "-*.dat")) File.Delete(f);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>Whose a document is: "the shop", or the person's name (their id when gone).</summary>
        public static string OwnerName(string owner, List<StaffMember> staff)
        {
            if (string.IsNullOrEmpty(owner) || owner == "shop") return L.T("hr_the_shop");
            StaffMember m = StaffMember.Find(staff, owner);
            return m != null ? m.Name : owner;
        }

        // ---- gratuity ------------------------------------------------------------------------

        /// <summary>End-of-service gratuity on the basic salary as of the leaving day (or today).
        /// UAE: none before one year; 21 days' basic a year for the first five years, 30 after,
        /// at most two years' wage. Saudi Arabia: half a month a year for five years, a month
        /// after. A day's wage is a thirtieth of the monthly basic.</summary>
        public static GratuityResult GratuityOf(StaffMember m, HrEmployee f)
        {
            var g = new GratuityResult();
            if (m == null || f == null) return g;
            DateTime joined = f.JoinedDay != DateTime.MinValue ? f.JoinedDay : HrKeys.ParseDay(m.Start);
            if (joined == DateTime.MinValue) return g;
            DateTime end = f.LeftDay != DateTime.MinValue ? f.LeftDay : Today;
            if (end < joined) return g;
            decimal years = Math.Round((decimal)((end - joined).TotalDays + 1) / 365m, 2);
            g.Years = years;
            long basic = f.Basic > 0 ? f.Basic : m.Salary;
            if (basic <= 0 || years < 1m) return g;
            g.Eligible = true;
            decimal day = basic / 30m, amount;
            string c = Country;
            if (c == "SA")
                amount = Math.Min(years, 5m) * basic / 2m + Math.Max(0m, years - 5m) * basic;
            else
            {
                amount = Math.Min(years, 5m) * 21m * day + Math.Max(0m, years - 5m) * 30m * day;
                decimal cap = basic * 24m;
                if (amount > cap) { amount = cap; g.Capped = true; }
            }
            g.Amount = (long)Math.Round(amount, MidpointRounding.AwayFromZero);
            return g;
        }

        // ---- the day summary -------------------------------------------------------------------

        /// <summary>HR's lines for the day summary: leave waiting for a decision, documents
        /// expired or due within 30 days, punches waiting, codes not mapped, people on leave
        /// today. "" when HR is off or nothing needs attention.</summary>
        public static string SummaryBlock()
        {
            try
            {
                if (!On || Store.CloudMode) return "";
                var lines = new List<string>();
                List<LeaveRequest> leave = Leave();
                int pending = 0, off = 0;
                foreach (LeaveRequest r in leave)
                {
                    if (r.Status == "pending") pending++;
                    if (r.Status == "approved" && r.Covers(Today)) off++;
                }
                if (pending > 0) lines.Add(L.T("hr_sum_leave_pending", pending));
                if (off > 0) lines.Add(L.T("hr_sum_off_today", off));
                int expired = 0, soon = 0;
                foreach (HrDocument d in Docs())
                {
                    if (d.Archived || d.ExpiresDay == DateTime.MinValue) continue;
                    double left = (d.ExpiresDay - Today).TotalDays;
                    if (left < 0) expired++; else if (left <= 30) soon++;
                }
                if (expired > 0) lines.Add(L.T("hr_sum_docs_expired", expired));
                if (soon > 0) lines.Add(L.T("hr_sum_docs_soon", soon));
                if (Att().On)
                {
                    int wait = PendingApprovals().Count, held = Holding().Count;
                    if (wait > 0) lines.Add(L.T("hr_sum_att_pending", wait));
                    if (held > 0) lines.Add(L.T("hr_sum_att_unmapped", held));
                }
                if (lines.Count == 0) return "";
                return "👥 " + L.T("hr_nav") + ": " + string.Join(" · ", lines.ToArray());
            }
            catch (Exception ex) { Store.Log(ex); return ""; }
        }

        // ---- export and erasure -------------------------------------------------------------

        /// <summary>Everything HR holds about one person, as JSON (the data-subject copy). Secrets
        /// (PIN and card hashes) and scans are left out.</summary>
        public static string ExportPerson(StaffMember s)
        {
            var o = JsonText.Obj();
            o.Set("exported", NowIso).Set("by", Who);
            o.Set("person", JsonText.Obj().Set("id", s.Id).Set("name", s.Name).Set("phone", s.Phone).Set("role", s.Role)
                .Set("start", s.Start).Set("active", s.Active).Set("salary", s.Salary).Set("has_pin", s.HasPin).Set("has_card", s.HasCard));
            HrEmployee f = HrEmployee.Find(Employees(), s.Id);
            if (f != null) o.Set("file", f.ToJson(true));
            o.Set("documents", Of(Docs(), d => d.Owner == s.Id, d => d.ToJson()));
            o.Set("leave", Of(Leave(), r => r.Staff == s.Id, r => r.ToJson()));
            var pay = new List<object>();
            foreach (HrRun r in Runs())
            {
                PayLine l = r.LineOf(s.Id);
                if (l != null) pay.Add(JsonText.Obj().Set("run", r.Id).Set("from", r.From).Set("to", r.To).Set("status", r.Status).Set("line", l.ToJson()));
            }
            o.Set("payroll", pay);
            o.Set("loans", Of(Loans(), l => l.Staff == s.Id, l => l.ToJson()));
            o.Set("ledger", Of(StaffDesk.Entries(), e => e.Staff == s.Id, e => (JsonObj)JsonText.Obj().Set("id", e.Id).Set("kind", e.Kind)
                .Set("amount", e.Amount).Set("note", e.Note).Set("at", e.At).Set("by", e.By)));
            o.Set("punches", Of(StaffDesk.Punches(), p => p.Staff == s.Id, p => p.ToJson()));
            o.Set("letters", Of(Letters(), l => l.Staff == s.Id, l => l.ToJson()));
            o.Set("warnings", Of(Warnings(), w => w.Staff == s.Id, w => w.ToJson()));
            o.Set("reviews", Of(ReviewEntries(), e => e.Staff == s.Id, e => e.ToJson()));
            o.Set("assets", Of(Assets(), a => a.Staff == s.Id, a => a.ToJson()));
            o.Set("checklists", Of(Checklists(), c => c.Staff == s.Id, c => c.ToJson()));
            Store.Log("hr: data of " + s.Name + " exported by " + Who);
            return JsonText.Write(o);
        }

        static List<object> Of<T>(List<T> list, Predicate<T> keep, Func<T, JsonObj> to)
        {
            var l = new List<object>();
            foreach (T x in list) if (keep(x)) l.Add(to(x));
            return l;
        }

        /// <summary>Erases a former employee's personal data once the law allows it: the typed
        /// name must match. The file, documents and scans, reviews, warnings, letters and
        /// checklists go; the person keeps an alias on the records the law keeps (payroll, the
        /// staff ledger, the clock log, the audit log). "" when done, else the text key.</summary>
        public static string Erase(StaffMember s, string typedName, out HrEraseReport rep)
        {
            rep = null;
            if (s == null) return "hr_err_unknown_staff";
            if (!Admin) return "hr_err_admin_only";
            if (!string.Equals((typedName ?? "").Trim(), s.Name.Trim(), StringComparison.CurrentCultureIgnoreCase)) return "hr_er_name_wrong";
            HrEmployee f = HrEmployee.Find(Employees(), s.Id);
            string no = HrErase.Refusal(s, f, Settings(), Today, s.Name);
            if (no.Length > 0) return no;
            string alias = "#" + Short(s.Id).ToUpperInvariant();
            var r = new HrEraseReport { Alias = alias };
            lock (Gate)
            {
                List<HrEmployee> files = Employees();
                files.RemoveAll(x => x.StaffId == s.Id);
                SaveList(FEmployees, files, x => x.ToJson(true));
                r.Erased.Add("hr_er_e_file");

                List<HrDocument> docs = Docs();
                foreach (HrDocument d in docs) if (d.Owner == s.Id) RemoveScans(d.Id);
                docs.RemoveAll(d => d.Owner == s.Id);
                SaveList(FDocs, docs, x => x.ToJson());
                r.Erased.Add("hr_er_e_docs");

                List<ReviewEntry> reviews = ReviewEntries();
                reviews.RemoveAll(e => e.Staff == s.Id);
                SaveList(FReviews, reviews, x => x.ToJson());
                List<HrWarning> warns = Warnings();
                warns.RemoveAll(w => w.Staff == s.Id);
                SaveList(FWarnings, warns, x => x.ToJson());
                List<HrLetterRecord> letters = Letters();
                letters.RemoveAll(l => l.Staff == s.Id);
                SaveList(FLetters, letters, x => x.ToJson());
                List<Checklist> lists = Checklists();
                lists.RemoveAll(c => c.Staff == s.Id);
                SaveList(FChecklists, lists, x => x.ToJson());
                r.Erased.Add("hr_er_e_records");

                List<LeaveRequest> leave = Leave();
                foreach (LeaveRequest l in leave) if (l.Staff == s.Id) { l.Name = alias; l.Reason = ""; }
                SaveList(FLeave, leave, x => x.ToJson());
                List<HrRun> runs = Runs();
                foreach (HrRun run in runs)
                {
                    PayLine l = run.LineOf(s.Id);
                    if (l != null) { l.Name = alias; l.Title = ""; }
                    if (run.Settle != null && run.Settle.Staff == s.Id) run.Settle.Name = alias;
                }
                SaveList(FRuns, runs, x => x.ToJson());
                List<HrAsset> assets = Assets();
                foreach (HrAsset a in assets) if (a.Staff == s.Id) a.Holder = alias;
                SaveList(FAssets, assets, x => x.ToJson());
            }
            s.Name = alias; s.Phone = ""; s.Role = ""; s.PinSalt = ""; s.PinHash = ""; s.CardHash = ""; s.UserId = "";
            s.DriverId = ""; s.Active = false; s.Schedule.Clear();
            StaffDesk.Put(s);
            r.Erased.Add("hr_er_e_name");
            r.Kept.Add("hr_er_k_payroll");
            r.Kept.Add("hr_er_k_ledger");
            r.Kept.Add("hr_er_k_attendance");
            r.Kept.Add("hr_er_k_audit");
            Store.Log("hr: personal data of " + alias + " erased by " + Who);
            rep = r;
            return "";
        }
    }
}
