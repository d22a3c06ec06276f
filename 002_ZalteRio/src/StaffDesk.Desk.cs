using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The staff store: the staff list (staff.txt), the clock log (attendance.tsv), the staff
    /// ledger (staff-ledger.tsv), the commission rules and the seller picked at the till. It keeps
    /// its data itself in the data folder; the HR module reaches it through HrDeskPorts, and it
    /// never calls back through those ports.
    /// </summary>
    public static class StaffDesk
    {
        static readonly object Gate = new object();

        static string StaffFile { get { return Path.Combine(Store.DataDir, "staff.txt"); } }
        static string PunchFile { get { return Path.Combine(Store.DataDir, "attendance.tsv"); } }
        public static string LedgerFile { get { return Path.Combine(Store.DataDir, "staff-ledger.tsv"); } }

        // ---- switches and rights ----------------------------------------------------------

        /// <summary>The staff feature: its setting on and the licence allowing it (the cloud
        /// decides in cloud mode).</summary>
        public static bool On { get { return Store.Settings != null && Store.Feature("feat_staff"); } }

        /// <summary>The signed-in login manages staff.</summary>
        public static bool Admin { get { return Session.IsAdmin; } }

        /// <summary>Pay, commission and the ledger need the staff_pay capability.</summary>
        public static bool Pay { get { return License.Allows("staff_pay"); } }

        /// <summary>The seller button at the till: staff on, the shop's switch on, and pay allowed.</summary>
        public static bool SellerOn { get { return On && Store.Settings.GetBool("stf_seller", false) && Pay; } }

        /// <summary>In cloud mode the web app has the staff pages: the page is opened there and
        /// true comes back, so no local screen opens.</summary>
        public static bool Web(IWin32Window owner, string page)
        {
            if (!Store.CloudMode) return false;
            CloudLink.OpenWeb(owner, page);
            return true;
        }

        /// <summary>Who is doing it: the signed-in login's name.</summary>
        public static string Who()
        {
            string n = Session.Name;
            return string.IsNullOrEmpty(n) ? "" : n;
        }

        /// <summary>The staff record linked to the signed-in login, or null.</summary>
        public static StaffMember Mine(List<StaffMember> all)
        {
            User u = Session.Current;
            if (u == null || all == null || string.IsNullOrEmpty(u.Id)) return null;
            return all.Find(m => m.UserId == u.Id);
        }

        // ---- the staff list ---------------------------------------------------------------

        static List<string> Lines(string path)
        {
            var list = new List<string>();
            if (!File.Exists(path)) return list;
            foreach (string l in DurableFiles.ReadAllLinesShared(path))
            {
                string s = l.TrimStart('\uFEFF');
                if (s.Trim().Length > 0) list.Add(s);
            }
            return list;
        }

        /// <summary>Everyone on the list, read fresh from staff.txt each time.</summary>
        public static List<StaffMember> Load()
        {
            var list = new List<StaffMember>();
            lock (Gate)
                foreach (string l in Lines(StaffFile))
                {
                    StaffMember m = StaffMember.FromLine(l);
                    if (m != null && StaffMember.Find(list, m.Id) == null) list.Add(m);
                }
            return list;
        }

        /// <summary>Adds the person, or replaces the record with the same id.</summary>
        public static void Put(StaffMember m)
        {
            if (m == null || m.Id.Length == 0) throw new ArgumentException("staff member without an id");
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            lock (Gate)
            {
                List<StaffMember> all = Load();
                int at = all.FindIndex(x => x.Id == m.Id);
                if (at >= 0) all[at] = m; else all.Add(m);
                var sb = new System.Text.StringBuilder();
                foreach (StaffMember x in all) sb.Append(x.ToLine()).Append("\r\n");
                Directory.CreateDirectory(Store.DataDir);
                Store.WriteAtomic(StaffFile, sb.ToString());
            }
            Store.Log("staff: " + m.Name + " saved by " + Who());
        }

        // ---- the clock ----------------------------------------------------------------------

        /// <summary>The clock log with every correction applied, oldest first.</summary>
        public static List<Punch> Punches()
        {
            var log = new List<Punch>();
            lock (Gate)
                foreach (string l in Lines(PunchFile))
                {
                    Punch p = Punch.FromLine(l);
                    if (p != null) log.Add(p);
                }
            return Punch.Effective(log);
        }

        /// <summary>Adds one punch to the end of the log; nothing in it is ever rewritten.</summary>
        public static void AppendPunch(Punch p)
        {
            if (p == null) return;
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            if (p.Id.Length == 0) p.Id = Ids.New();
            Directory.CreateDirectory(Store.DataDir);
            lock (Gate) DurableFiles.Append(PunchFile, p.ToLine() + "\r\n");
        }

        /// <summary>Where a person is now: "" off, "in" or "break", and since when (local time). A
        /// stretch left open longer than Attendance.OpenHours counts as off, so the person can
        /// clock in again the next day (the timesheet flags the missing clock-out).</summary>
        public static string StateOf(StaffMember m, List<Punch> punches, out DateTime since)
        {
            since = DateTime.MinValue;
            Punch last = null;
            if (punches != null)
                foreach (Punch p in punches)
                    if (p.Staff == m.Id && !p.Removed && (last == null || p.Moment >= last.Moment)) last = p;
            if (last == null) return "";
            string state = Attendance.StateAfter(last.Kind);
            if (state == "") return "";
            DateTime lastAt = Stamps.Local(TimeZoneInfo.ConvertTime(last.Moment, TimeZoneInfo.Local));
            since = lastAt;
            DateTime start = lastAt;
            foreach (Attendance.Session s in Attendance.Sessions(punches, m.Id))
                if (s.End == DateTime.MinValue && !s.NoIn) start = s.Start;
            if ((Host.Clock.Now - start).TotalHours >= Attendance.OpenHours) { since = DateTime.MinValue; return ""; }
            // "in" counts from the start of the stretch, not from the return from a break
            if (state == "in") since = start;
            return state;
        }

        /// <summary>The state in words: "off", "in since 09:02", "on a break since 13:10".</summary>
        public static string StateText(string state, DateTime since)
        {
            if (state != "in" && state != "break") return L.T("stf_state_off");
            string when = since == DateTime.MinValue ? ""
                : since.Date == Host.Clock.Now.Date ? Fmt.Time(since) : StaffUi.D(since) + " " + Fmt.Time(since);
            return L.T(state == "in" ? "stf_state_in" : "stf_state_break", when);
        }

        /// <summary>Clocks the person: the punch must follow their state (in, then break or out,
        /// and back or out after a break) and the day must not sit in a locked timesheet period.
        /// "" when done, else the text key of why not.</summary>
        public static string Clock(StaffMember m, string kind, string via)
        {
            if (m == null || !m.Active) return "stf_pick_person";
            if (!Punch.KnownKind(kind)) return "stf_err_punch";
            DateTime since;
            string state = StateOf(m, Punches(), out since);
            if (!Attendance.Allowed(state, kind)) return "stf_err_state";
            string locked = HrDesk.CheckLock(Host.Clock.Now.Date);
            if (locked.Length > 0) return locked;
            var p = new Punch
            {
                Id = Ids.New(), Staff = m.Id, Name = m.Name, Kind = kind, Moment = Host.Clock.NowOffset,
                Via = string.IsNullOrEmpty(via) ? "pin" : via, By = Who()
            };
            AppendPunch(p);
            Store.Log("staff: " + m.Name + " clocked " + kind + " by " + p.Via);
            return "";
        }

        // Wrong PINs per person: five in a row lock the person out for five minutes.
        const int Tries = 5, LockMinutes = 5;
        static readonly Dictionary<string, int> _wrong = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, DateTime> _lockedUntil = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>Whole minutes left on the person's lock-out, 0 when not locked.</summary>
        public static int LockedFor(string staffId)
        {
            lock (_wrong)
            {
                DateTime until;
                if (!_lockedUntil.TryGetValue(staffId ?? "", out until)) return 0;
                double left = (until - DateTime.UtcNow).TotalMinutes;
                if (left <= 0) { _lockedUntil.Remove(staffId); return 0; }
                return (int)Math.Ceiling(left);
            }
        }

        /// <summary>Counts a wrong PIN; true when this one locks the person out.</summary>
        public static bool WrongPin(string staffId)
        {
            lock (_wrong)
            {
                string id = staffId ?? "";
                int n;
                _wrong.TryGetValue(id, out n);
                n++;
                if (n >= Tries)
                {
                    _wrong.Remove(id);
                    _lockedUntil[id] = DateTime.UtcNow.AddMinutes(LockMinutes);
                    Store.Log("staff: clock locked for " + LockMinutes + " min after " + Tries + " wrong PINs (" + id + ")");
                    return true;
                }
                _wrong[id] = n;
                return false;
            }
        }

        /// <summary>A right PIN clears the count.</summary>
        public static void RightPin(string staffId)
        {
            lock (_wrong) { _wrong.Remove(staffId ?? ""); _lockedUntil.Remove(staffId ?? ""); }
        }

        /// <summary>One person's timesheet, read with the shop's overtime and grace settings.</summary>
        public static Timesheet Sheet(StaffMember m, List<Punch> punches, DateTime from, DateTime to)
        {
            var o = Attendance.Options.From((k, d) => Store.Settings.Get(k, d), true);
            return Attendance.Sheet(m, punches ?? Punches(), from, to, o, Host.Clock.Now);
        }

        // ---- the ledger ---------------------------------------------------------------------

        public static bool HasLedger { get { return File.Exists(LedgerFile); } }

        public static List<StaffEntry> Entries()
        {
            var list = new List<StaffEntry>();
            lock (Gate)
                foreach (string l in Lines(LedgerFile))
                {
                    StaffEntry e = StaffEntry.FromLine(l);
                    if (e != null) list.Add(e);
                }
            return list;
        }

        /// <summary>Writes the entry as it is to the end of the ledger (no checks, no cash).</summary>
        public static void AppendEntry(StaffEntry e)
        {
            if (e == null) return;
            if (Store.CloudMode) throw Store.CloudOnlyWeb("web_only");
            if (e.Id.Length == 0) e.Id = Ids.New();
            if (e.At.Length == 0) e.At = Stamps.Iso(Host.Clock.NowOffset);
            Directory.CreateDirectory(Store.DataDir);
            lock (Gate) DurableFiles.Append(LedgerFile, e.ToLine() + "\r\n");
        }

        /// <summary>A new ledger entry for the person, made now by the signed-in login.</summary>
        public static StaffEntry NewEntry(StaffMember m, string kind, long amount, string note, bool drawer)
        {
            return new StaffEntry
            {
                Id = Ids.New(), Staff = m.Id, Name = m.Name, Kind = kind, Amount = amount,
                Note = StaffMember.Cut(note, 200), By = Who(), At = Stamps.Iso(Host.Clock.NowOffset),
                Drawer = drawer && StaffEntry.MovesCash(kind)
            };
        }

        /// <summary>Posts the entry after the ledger's checks. Money that leaves the drawer goes
        /// out through the shift as a staff cash-out carrying the entry id, and the drawer opens.
        /// "" when posted, else the message to show.</summary>
        public static string Post(IWin32Window owner, StaffEntry e)
        {
            if (!Pay) return License.LockedText("staff_pay");
            string bad = StaffLedger.Check(e, Entries());
            if (bad.Length > 0) return L.T(bad);
            if (e.Drawer)
            {
                if (Store.Feature("feat_shifts") && Shifts.Current() == null) return L.T("shift_none");
                try
                {
                    Shifts.CashOutStaff(Money.FromMinor(e.Amount), L.T("stf_kind_" + e.Kind) + " · " + e.Name
                        + (e.Note.Length > 0 ? " - " + e.Note : ""), e.Id);
                }
                catch (Exception ex) { Store.Log(ex); return ex.Message; }
            }
            try { AppendEntry(e); }
            catch (Exception ex) { Store.Log(ex); return ex.Message; }
            Store.Log("staff: " + e.Kind + " " + e.Amount + " for " + e.Name + " by " + e.By + (e.Drawer ? " (drawer)" : ""));
            if (e.Drawer)
            {
                try { Drawer.Open(); } catch (Exception ex) { Store.Log(ex); }
            }
            return "";
        }

        // ---- commission -----------------------------------------------------------------------

        /// <summary>The commission rules (setting stf_comm).</summary>
        public static CommissionRules Rules()
        {
            return CommissionRules.FromJson(Store.Settings == null ? "" : Store.Settings.Get("stf_comm", ""));
        }

        /// <summary>The commission report for the days from..to, returns taking their commission back.</summary>
        public static CommissionReport CommissionFor(DateTime from, DateTime to)
        {
            return CommissionFor(from, to, true);
        }

        /// <summary>The commission report; the sales of the 90 days before are read too, to find
        /// the original of a void or a return.</summary>
        public static CommissionReport CommissionFor(DateTime from, DateTime to, bool clawback)
        {
            DateTime f = from.Date, t = to.Date;
            if (t < f) { DateTime x = f; f = t; t = x; }
            List<Sale> sales = Store.LoadSales(f, t);
            List<Sale> earlier = Store.LoadSales(f.AddDays(-90), f.AddDays(-1));
            return CommissionReport.Build(sales, earlier, Rules(), Load(), Store.Users, f, t, clawback);
        }

        // ---- the seller at the till -----------------------------------------------------------

        static string _pickId = "", _pickName = "";

        public static string PickId { get { return _pickId; } }
        public static string PickName { get { return _pickName; } }

        /// <summary>Puts the seller on the order being rung up; null clears it.</summary>
        public static void SetPick(StaffMember m)
        {
            _pickId = m == null ? "" : m.Id;
            _pickName = m == null ? "" : m.Name;
        }

        public static void ClearPick() { SetPick(null); }

        /// <summary>Writes the seller on a sale about to be stored. Only a sale takes the pick; a
        /// void or a return is credited through its original.</summary>
        public static void StampSeller(Sale s)
        {
            if (s == null || s.Kind != "SALE" || _pickId.Length == 0 || !SellerOn) return;
            s.Seller = _pickId;
            s.SellerName = _pickName;
        }

        /// <summary>A parked order keeps its seller.</summary>
        public static void StampHeld(HeldOrder h)
        {
            if (h == null) return;
            h.Seller = _pickId;
            h.SellerName = _pickName;
        }

        /// <summary>Resuming an order brings its seller back (or none).</summary>
        public static void Resume(HeldOrder h)
        {
            if (h == null || string.IsNullOrEmpty(h.Seller)) { ClearPick(); return; }
            _pickId = h.Seller;
            _pickName = string.IsNullOrEmpty(h.SellerName) ? h.Seller : h.SellerName;
        }
    }
}
