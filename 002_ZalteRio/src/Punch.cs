using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One clock event (attendance.tsv). The log is only appended to: a manager's correction is
    /// a new punch that names the one it replaces (or removes), and the earlier line stays.
    /// </summary>
    public class Punch
    {
        /// <summary>The kinds in the order a shift runs: in, break, back from the break, out.</summary>
        public static readonly string[] Kinds = { "in", "break", "back", "out" };

        public string Id = "";
        public string Staff = "";
        public string Name = "";
        public string Kind = "in";
        public DateTimeOffset Moment = DateTimeOffset.MinValue;
        /// <summary>pin, card, device, file, manual.</summary>
        public string Via = "";
        public string By = "";
        public string Reason = "";
        /// <summary>The punch this correction replaces, or "" for a new one.</summary>
        public string Replaces = "";
        /// <summary>A correction that takes the replaced punch away.</summary>
        public bool Removed;
        /// <summary>Set on a manager's correction (a fix, a removal or a missed punch added).</summary>
        public bool Correction;
        /// <summary>The attendance device a device punch came from.</summary>
        public string Device = "";
        /// <summary>When a correction was written (the moment it sets may be days earlier).</summary>
        public DateTimeOffset Made = DateTimeOffset.MinValue;

        public bool IsCorrection { get { return Correction || Replaces.Length > 0; } }

        public static bool KnownKind(string k) { return Array.IndexOf(Kinds, k) >= 0; }

        public JsonObj ToJson()
        {
            var o = JsonText.Obj()
                .Set("id", Id).Set("staff", Staff).Set("name", Name).Set("kind", Kind)
                .Set("at", Moment == DateTimeOffset.MinValue ? "" : Stamps.Iso(Moment)).Set("via", Via);
            if (By.Length > 0) o.Set("by", By);
            if (Reason.Length > 0) o.Set("reason", Reason);
            if (Replaces.Length > 0) o.Set("replaces", Replaces);
            if (Removed) o.Set("removed", true);
            if (Correction) o.Set("fix", true);
            if (Device.Length > 0) o.Set("dev", Device);
            if (Made != DateTimeOffset.MinValue) o.Set("made", Stamps.Iso(Made));
            return o;
        }

        /// <summary>Null when the record has no staff or no known kind.</summary>
        public static Punch FromJson(object v)
        {
            if (v == null) return null;
            var p = new Punch
            {
                Id = JsonText.Str(v, "id"),
                Staff = JsonText.Str(v, "staff"),
                Name = StaffMember.Cut(JsonText.Str(v, "name"), 60),
                Kind = JsonText.Str(v, "kind"),
                Via = JsonText.Str(v, "via"),
                By = StaffMember.Cut(JsonText.Str(v, "by"), 60),
                Reason = StaffMember.Cut(JsonText.Str(v, "reason"), 200),
                Replaces = JsonText.Str(v, "replaces"),
                Removed = JsonText.Bool(v, "removed"),
                Correction = JsonText.Bool(v, "fix"),
                Device = JsonText.Str(v, "dev")
            };
            DateTimeOffset at;
            if (Stamps.TryParseIso(JsonText.Str(v, "at"), out at)) p.Moment = at;
            if (Stamps.TryParseIso(JsonText.Str(v, "made"), out at)) p.Made = at;
            if (p.Id.Length == 0) p.Id = Ids.New();
            return p.Staff.Length > 0 && KnownKind(p.Kind) ? p : null;
        }

        // ---- attendance.tsv ----------------------------------------------------------------
        // id, staff, name, kind, moment (ISO with offset), via, by, reason, replaces, removed,
        // correction, device, made

        public string ToLine()
        {
            return string.Join("\t", new[] {
                Id, Staff, StaffMember.Cut(Name, 60), Kind, Stamps.Iso(Moment), Via, StaffMember.Cut(By, 60),
                StaffMember.Cut(Reason, 200), Replaces, Removed ? "1" : "0", Correction ? "1" : "0", Device,
                Made == DateTimeOffset.MinValue ? "" : Stamps.Iso(Made) });
        }

        public static Punch FromLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 5) return null;
            Func<int, string> at = i => i < f.Length ? f[i] : "";
            DateTimeOffset when;
            if (!Stamps.TryParseIso(f[4], out when)) return null;
            var p = new Punch
            {
                Id = f[0], Staff = f[1], Name = f[2], Kind = f[3], Moment = when, Via = at(5), By = at(6),
                Reason = at(7), Replaces = at(8), Removed = at(9) == "1", Correction = at(10) == "1", Device = at(11)
            };
            if (Stamps.TryParseIso(at(12), out when)) p.Made = when;
            return p.Id.Length > 0 && p.Staff.Length > 0 && KnownKind(p.Kind) ? p : null;
        }

        /// <summary>The punches that stand once every correction is applied: a replaced punch is
        /// left out, and so is a removal together with what it removed. Ordered by moment.</summary>
        public static List<Punch> Effective(List<Punch> log)
        {
            var gone = new HashSet<string>(StringComparer.Ordinal);
            foreach (Punch p in log) if (p.Replaces.Length > 0) gone.Add(p.Replaces);
            var list = new List<Punch>();
            foreach (Punch p in log)
            {
                if (gone.Contains(p.Id) || p.Removed) continue;
                list.Add(p);
            }
            list.Sort((a, b) => a.Moment.CompareTo(b.Moment));
            return list;
        }
    }
}
