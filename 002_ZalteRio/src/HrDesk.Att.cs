/*
 * Attendance devices and their punches: a device's raw punches are sorted, checked and then either
 * added to the staff clock log or parked in one of two side lists, the holding list for codes no
 * one has and the approval list for punches from untrusted devices. ApplyRaws is the hub, and Map
 * feeds the punches that waited under a code back through it once the code is given to a person.
 * DecideApproval finishes a held punch and rewrites the raw log entry that points at it. The list
 * edits load a whole hr-*.json file, change it and save it under Gate, so one read and its write
 * are a single step.
 */
using System;
using System.Collections.Generic;
using ZalteRio.Devices;

namespace ZalteRio
{
    public static partial class HrDesk
    {
        // ==== attendance devices ====================================================================

        public static List<AttDevice> Devices() { return LoadList(FDevices, AttDevice.FromJson); }

        /// <summary>Adds or updates a device. "" when stored, else the text key.</summary>
        public static string PutDevice(AttDevice d)
        {
            if (d == null) return "hr_dk_pick";
            if (HrKeys.Cut(d.Name, 60).Length == 0) return "att_err_name";
            // A new device gets its id here, so Upsert appends it; an existing id replaces that
            // record in place.
            if (d.Id.Length == 0) d.Id = Ids.New();
            Upsert(FDevices, d, AttDevice.FromJson, x => x.Id, x => x.ToJson());
            return "";
        }

        public static void RemoveDevice(string id)
        {
            lock (Gate)
            {
                List<AttDevice> all = Devices();
                // An unknown id writes no file and logs nothing.
                if (all.RemoveAll(x => x.Id == id) == 0) return;
                SaveList(FDevices, all, x => x.ToJson());
                // The device's holding entries go with it, while its raw punches stay in the raw
                // log.
                List<AttHolding> held = Holding();
                if (held.RemoveAll(h => h.Device == id) > 0) SaveList(FHolding, held, x => x.ToJson());
            }
            Store.Log("hr: attendance device " + id + " removed by " + Who);
        }

        /// <summary>The zone a device's clock runs in: the branch's.</summary>
        public static TimeZoneInfo ZoneOf(AttDevice dev)
        {
            // The device is not read: every device gets the branch's zone, or the machine's local
            // zone when none is set or the lookup throws.
            try { return Ports.Branches.Zone ?? TimeZoneInfo.Local; } catch (Exception) { return TimeZoneInfo.Local; }
        }

        /// <summary>The raw punch log, as received.</summary>
        public static List<RawPunch> Raws() { return LoadList(FRaw, RawPunch.FromJson); }

        /// <summary>Device codes waiting to be mapped to a person.</summary>
        public static List<AttHolding> Holding() { return LoadList(FHolding, AttHolding.FromJson); }

        static List<HrApproval> Approvals() { return LoadList(FApprovals, HrApproval.FromJson); }

        /// <summary>Punches from untrusted devices waiting for a decision.</summary>
        public static List<HrApproval> PendingApprovals()
        {
            // Approved and dropped entries stay in the file; only pending ones are listed here.
            return Approvals().FindAll(a => a.Status == HrApproval.Pending);
        }

        /// <summary>
        /// Cap on the raw log; ApplyRaws drops the oldest entries beyond it before saving.
        /// </summary>
        const int RawKeep = 20000;

        /// <summary>
        /// The identity used for the "again" check, so the same punch received twice is taken once.
        /// </summary>
        static string RawKey(RawPunch r) { return r.Device + "|" + r.Code + "|" + r.At; }

        /// <summary>The attendance day of a moment: the local day, a punch before the day-start
        /// hour counting to the day before.</summary>
        static DateTime AttDay(DateTimeOffset moment, AttSettings a)
        {
            DateTime local = Stamps.Local(TimeZoneInfo.ConvertTime(moment, TimeZoneInfo.Local));
            // The moment moves back by DayStart hours before the date is taken: with DayStart 4, a
            // punch at 02:30 on the 10th becomes 22:30 on the 9th, so it counts to the 9th.
            return local.AddHours(-a.DayStart).Date;
        }

        /// <summary>The kind a device punch stands for: by its status number, or alternating with
        /// the person's last punch, or always in or always out, as the device is set.</summary>
        static string KindOf(AttDevice dev, RawPunch r, StaffMember m, List<Punch> punches)
        {
            string kind = "";
            if (dev.Meaning == "in") kind = "in";
            else if (dev.Meaning == "out") kind = "out";
            else if (dev.Meaning == "status") kind = AttKeys.KindOfStatus(r.Status);
            // Only when the device's setting yields no kind, including a status number that maps
            // to "", does the alternating rule below decide.
            if (kind.Length > 0) return kind;
            DateTimeOffset at = r.Moment;
            Punch last = null;
            // The person's latest punch at or before this moment; among equal moments the later
            // one in the list wins.
            foreach (Punch p in punches)
                if (p.Staff == m.Id && p.Moment <= at && (last == null || p.Moment >= last.Moment)) last = p;
            // "in" when there is no earlier punch, when the last one leaves no open state, or when
            // it is at least OpenHours old; otherwise "out".
            return last == null || Attendance.StateAfter(last.Kind) == "" || (at - last.Moment).TotalHours >= Attendance.OpenHours ? "in" : "out";
        }

        /// <summary>Takes raw punches from a device into the clock log. Each is kept in the raw
        /// log with its outcome: applied (a punch added), held for approval (an untrusted device),
        /// unmapped (no one has the code: it waits in the holding list), a duplicate of a punch
        /// within the dedupe seconds, in the future, old (before the device's start day or in a
        /// locked period), or blocked (the device is blocked; not kept). A raw punch already
        /// received is counted as again and not taken twice.</summary>
        public static HrApplyResult ApplyRaws(AttDevice dev, List<RawPunch> raws)
        {
            var res = new HrApplyResult();
            // Null or empty input gives an all-zero result and writes nothing.
            if (dev == null || raws == null || raws.Count == 0) return res;
            AttSettings att = Att();
            DateTimeOffset now = Host.Clock.NowOffset;
            DateTime since = HrKeys.ParseDay(dev.Since);
            lock (Gate)
            {
                List<StaffMember> staff = StaffDesk.Load();
                List<HrEmployee> files = Employees();
                List<RawPunch> log = Raws();
                // Holds the keys of the whole log plus those taken in this call, so a duplicate
                // inside one batch also counts as again.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (RawPunch r in log) seen.Add(RawKey(r));
                List<AttHolding> holding = Holding();
                List<HrApproval> approvals = Approvals();
                List<Punch> punches = StaffDesk.Punches();
                // Lock state per attendance day, so CheckLock runs once per day in a batch.
                var locks = new Dictionary<DateTime, bool>();
                var list = new List<RawPunch>(raws);
                // Sorted by moment on a copy of the list, so punches applied earlier in the batch
                // are seen by the dedupe check and KindOf for later ones.
                list.Sort((a, b) => a.Moment.CompareTo(b.Moment));
                DateTimeOffset lastAt = DateTimeOffset.MinValue;
                bool holdChanged = false, apprChanged = false;
                foreach (RawPunch r in list)
                {
                    // The caller's RawPunch objects are changed in place: device, cleaned code,
                    // Received and Applied.
                    r.Device = dev.Id;
                    r.Code = RawPunch.CleanCode(r.Code);
                    DateTimeOffset moment = r.Moment;
                    // A raw with no code or no moment is skipped without being counted or logged.
                    if (r.Code.Length == 0 || moment == DateTimeOffset.MinValue) continue;
                    string key = RawKey(r);
                    // Checked before the blocked test, so a known raw from a blocked device counts
                    // as again.
                    if (seen.Contains(key)) { res.Again++; continue; }
                    // A blocked raw is neither kept nor marked seen, so sending it again after the
                    // device is unblocked takes it.
                    if (dev.Status == "blocked") { res.Blocked++; continue; }
                    seen.Add(key);
                    if (r.Received.Length == 0) r.Received = NowIso;
                    DateTime day = AttDay(moment, att);
                    bool locked;
                    if (!locks.TryGetValue(day, out locked)) { locked = CheckLock(day).Length > 0; locks[day] = locked; }
                    // The future test comes first: a punch more than FutureMin minutes ahead is
                    // future even on a locked day.
                    if (moment > now.AddMinutes(att.FutureMin)) { r.Applied = "future"; res.Future++; }
                    else if ((since != DateTime.MinValue && day < since) || locked) { r.Applied = "old"; res.Old++; }
                    else
                    {
                        StaffMember m = AttMapping.Resolve(r.Code, staff, files);
                        if (m == null)
                        {
                            // One holding entry per device and code, counting arrivals and keeping
                            // the latest name and time.
                            AttHolding h = holding.Find(x => x.Device == dev.Id && x.Code == r.Code);
                            if (h == null) { h = new AttHolding { Device = dev.Id, Code = r.Code }; holding.Add(h); }
                            h.Count++;
                            if (r.Name.Length > 0) h.Name = r.Name;
                            h.LastSeen = r.At;
                            holdChanged = true;
                            r.Applied = "unmapped";
                            res.Unmapped++;
                        }
                        else if (punches.Exists(p => p.Staff == m.Id && Math.Abs((p.Moment - moment).TotalSeconds) <= att.DedupeSec))
                        {
                            r.Applied = "dup";
                            res.Duplicate++;
                        }
                        else
                        {
                            // The kind is chosen now, so a held punch is approved later with the
                            // kind it got on receipt.
                            var p = new Punch
                            {
                                Id = Ids.New(), Staff = m.Id, Name = m.Name, Kind = KindOf(dev, r, m, punches), Moment = moment,
                                Via = "device", By = HrKeys.Cut(dev.Name, 60), Device = dev.Id
                            };
                            // Applied points to the approval id, which is how DecideApproval finds
                            // this raw later.
                            if (!dev.Trusted)
                            {
                                var a = new HrApproval
                                {
                                    Id = Ids.New(), Kind = "punch", Device = dev.Id, Raw = HrKeys.Cut(r.Code + " " + r.DeviceTime, 120),
                                    Why = "att_why_untrusted", Punch = p
                                };
                                approvals.Add(a);
                                apprChanged = true;
                                r.Applied = "hold:" + a.Id;
                                res.Held++;
                            }
                            else
                            {
                                StaffDesk.AppendPunch(p);
                                // Added to the local list so later raws in the batch dedupe and
                                // alternate against it.
                                punches.Add(p);
                                r.Applied = p.Id;
                                res.Applied++;
                            }
                        }
                    }
                    // Every raw that passed the again and blocked checks is logged with its
                    // outcome, future, old and dup included.
                    log.Add(r);
                    if (moment > lastAt) lastAt = moment;
                }
                // The log is in arrival order, so the oldest entries are cut.
                if (log.Count > RawKeep) log.RemoveRange(0, log.Count - RawKeep);
                SaveList(FRaw, log, x => x.ToJson());
                if (holdChanged) SaveList(FHolding, holding, x => x.ToJson());
                if (apprChanged) SaveList(FApprovals, approvals, x => x.ToJson());
                if (lastAt != DateTimeOffset.MinValue)
                {
                    // The device is reloaded from its file, and its LastPunch only moves forward;
                    // the caller's object gets the same value.
                    List<AttDevice> devs = Devices();
                    AttDevice d = AttDevice.Find(devs, dev.Id);
                    DateTimeOffset had;
                    if (d != null && (!Stamps.TryParseIso(d.LastPunch, out had) || lastAt > had))
                    {
                        d.LastPunch = Stamps.Iso(lastAt);
                        dev.LastPunch = d.LastPunch;
                        SaveList(FDevices, devs, x => x.ToJson());
                    }
                }
            }
            // No log line when res.Total is zero.
            if (res.Total > 0) Store.Log("hr: device " + dev.Name + ": " + res.Applied + " applied, " + res.Held + " held, "
                + res.Unmapped + " unmapped, " + res.Duplicate + " dup, " + res.Again + " again, " + res.Future + " future, " + res.Old + " old, " + res.Blocked + " blocked");
            return res;
        }

        /// <summary>Gives a device code to a person (on their HR file) and takes the punches that
        /// waited under it. Null with why set when refused.</summary>
        public static HrApplyResult Map(AttDevice dev, string code, StaffMember who, out string why)
        {
            why = "";
            string c = RawPunch.CleanCode(code);
            if (dev == null || who == null || c.Length == 0) { why = "hr_dk_pick"; return null; }
            List<HrEmployee> files = Employees();
            // A code held by someone else is refused before anything is written.
            foreach (HrEmployee o in files)
                if (o.StaffId != who.Id && RawPunch.CleanCode(o.DeviceCode) == c) { why = "att_err_code_taken"; return null; }
            // A person with no file gets a new one, joined on their start day.
            HrEmployee f = HrEmployee.Find(files, who.Id) ?? new HrEmployee { StaffId = who.Id, Joined = who.Start };
            // A person holds one code only; mapping the same code again is allowed.
            if (f.DeviceCode.Length > 0 && RawPunch.CleanCode(f.DeviceCode) != c) { why = "att_err_has_code"; return null; }
            f.DeviceCode = c;
            // Stored with pay true, so the pay fields go as they are in f; PutEmployee checks the
            // code again under Gate.
            string bad = PutEmployee(f, true);
            if (bad.Length > 0) { why = bad; return null; }
            List<RawPunch> waiting;
            lock (Gate)
            {
                List<RawPunch> log = Raws();
                // The waiting raws leave the log, so ApplyRaws does not count them as again when
                // they come back.
                waiting = log.FindAll(r => r.Device == dev.Id && r.Code == c && r.Applied == "unmapped");
                log.RemoveAll(r => r.Device == dev.Id && r.Code == c && r.Applied == "unmapped");
                SaveList(FRaw, log, x => x.ToJson());
                List<AttHolding> held = Holding();
                held.RemoveAll(h => h.Device == dev.Id && h.Code == c);
                SaveList(FHolding, held, x => x.ToJson());
            }
            // Cleared so ApplyRaws sets a new outcome; the raws are logged again with it.
            foreach (RawPunch r in waiting) r.Applied = "";
            Store.Log("hr: device code " + c + " of " + dev.Name + " mapped to " + who.Name + " by " + Who);
            return ApplyRaws(dev, waiting);
        }

        /// <summary>Forgets a code in the holding list (its raw punches stay in the log).</summary>
        public static void DropHolding(string device, string code)
        {
            lock (Gate)
            {
                List<AttHolding> held = Holding();
                if (held.RemoveAll(h => h.Device == device && h.Code == code) > 0) SaveList(FHolding, held, x => x.ToJson());
            }
            Store.Log("hr: device code " + code + " dropped by " + Who);
        }

        /// <summary>Approves a held punch (it goes into the clock log) or drops it.</summary>
        public static void DecideApproval(string id, bool approve)
        {
            lock (Gate)
            {
                List<HrApproval> all = Approvals();
                HrApproval a = all.Find(x => x.Id == id);
                // An unknown or already decided id changes nothing and writes no log line.
                if (a == null || a.Status != HrApproval.Pending) return;
                a.Status = approve ? HrApproval.Approved : HrApproval.Dropped;
                a.By = Who;
                a.At = NowIso;
                if (approve && a.Punch != null)
                {
                    if (a.Punch.Id.Length == 0) a.Punch.Id = Ids.New();
                    StaffDesk.AppendPunch(a.Punch);
                    List<RawPunch> log = Raws();
                    bool changed = false;
                    // Raws pointing at this hold get the punch id; on a drop they keep the hold
                    // marker.
                    foreach (RawPunch r in log) if (r.Applied == "hold:" + a.Id) { r.Applied = a.Punch.Id; changed = true; }
                    if (changed) SaveList(FRaw, log, x => x.ToJson());
                }
                SaveList(FApprovals, all, x => x.ToJson());
            }
            Store.Log("hr: held punch " + id + (approve ? " approved" : " dropped") + " by " + Who);
        }

        /// <summary>The people a device holds: the names fill in codes waiting to be mapped.</summary>
        public static void SeenUsers(AttDevice dev, List<BridgePoll.DeviceUser> users)
        {
            if (dev == null || users == null || users.Count == 0) return;
            lock (Gate)
            {
                List<AttHolding> held = Holding();
                bool changed = false;
                foreach (BridgePoll.DeviceUser u in users)
                {
                    string c = RawPunch.CleanCode(u.Code);
                    AttHolding h = held.Find(x => x.Device == dev.Id && x.Code == c);
                    // Only an empty name on a code already in holding is filled; ApplyRaws may
                    // still overwrite it with a name a punch carries.
                    if (h != null && h.Name.Length == 0 && u.Name.Length > 0) { h.Name = HrKeys.Cut(u.Name, 60); changed = true; }
                }
                if (changed) SaveList(FHolding, held, x => x.ToJson());
            }
        }

        /// <summary>Reads a device's export file: the workbook, the layout found and the punches.</summary>
        public static AttFileResult ReadFile(byte[] bytes, string name, AttDevice dev, out ImpBook book, out AttFileSession session)
        {
            book = ImpReader.Read(bytes, name, null);
            // Detect picks the layout, then parsing goes through Reparse, so both paths parse
            // alike.
            session = AttFiles.Detect(book);
            return Reparse(book, session, dev);
        }

        /// <summary>Reads the workbook again with the session as it is now (after month-first changed).</summary>
        public static AttFileResult Reparse(ImpBook book, AttFileSession session, AttDevice dev)
        {
            // Parsing gets the device's zone and the current time as text.
            return AttFiles.Parse(book, session, dev, ZoneOf(dev), NowIso);
        }
    }
}
