using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A saved shift: a name, start and end (minutes after midnight; an end before the
    /// start runs past midnight), a break that may be paid, and a role. A retired template
    /// stays (rosters name it) but is no longer offered.</summary>
    public class ShiftTemplate
    {
        public string Id = "";
        public string Name = "";
        public int Start = 9 * 60;
        public int End = 17 * 60;
        public int BreakMin;
        public bool BreakPaid;
        public string Role = "";
        public bool Active = true;

        /// <summary>Minutes from start to end.</summary>
        public int Length { get { int l = End - Start; return l <= 0 ? l + 1440 : l; } }
        /// <summary>Paid minutes: the length, less the break unless it is paid.</summary>
        public int Paid { get { int p = Length - (BreakPaid ? 0 : BreakMin); return p < 0 ? 0 : p; } }
        /// <summary>"09:00–17:00".</summary>
        public string Times { get { return ScheduleDay.Hm(Start) + "–" + ScheduleDay.Hm(End); } }

        public static ShiftTemplate Find(List<ShiftTemplate> all, string id)
        {
            if (all == null || string.IsNullOrEmpty(id)) return null;
            foreach (ShiftTemplate s in all) if (s.Id == id) return s;
            return null;
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("start", Start).Set("end", End)
                .Set("break", BreakMin).Set("break_paid", BreakPaid).Set("role", Role).Set("active", Active);
        }

        public static ShiftTemplate FromJson(object v)
        {
            if (v == null) return null;
            var s = new ShiftTemplate
            {
                Id = JsonText.Str(v, "id"), Name = JsonText.Str(v, "name"), Start = JsonText.Int(v, "start", 540),
                End = JsonText.Int(v, "end", 1020), BreakMin = JsonText.Int(v, "break"), BreakPaid = JsonText.Bool(v, "break_paid"),
                Role = JsonText.Str(v, "role"), Active = JsonText.Bool(v, "active", true)
            };
            return s.Id.Length > 0 ? s : null;
        }
    }
}
