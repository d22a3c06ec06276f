using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One week of the roster: the shifts placed, person by person and day by day (an
    /// empty staff id is an open shift nobody has taken), and whether it has been published.</summary>
    public class RosterWeek
    {
        public class Cell
        {
            public string Staff = "";
            public DateTime Day;
            /// <summary>The shift template, "" for times of its own.</summary>
            public string Shift = "";
            /// <summary>Own times in minutes after midnight; -1 takes the template's.</summary>
            public int Start = -1, End = -1;
            public int BreakMin = -1;
            public string Note = "";

            public int StartOf(ShiftTemplate t) { return Start >= 0 ? Start : t != null ? t.Start : 0; }
            public int EndOf(ShiftTemplate t) { return End >= 0 ? End : t != null ? t.End : 0; }
            /// <summary>Minutes from start to end, an end before the start running past midnight.</summary>
            public int LengthOf(ShiftTemplate t) { int l = EndOf(t) - StartOf(t); return l <= 0 ? l + 1440 : l; }
            /// <summary>Paid minutes: the length less the template's unpaid break.</summary>
            public int PaidOf(ShiftTemplate t)
            {
                int brk = BreakMin >= 0 ? BreakMin : t != null && !t.BreakPaid ? t.BreakMin : 0;
                return Math.Max(0, LengthOf(t) - brk);
            }

            public JsonObj ToJson()
            {
                return JsonText.Obj().Set("staff", Staff).Set("day", HrKeys.Day(Day)).Set("shift", Shift).Set("start", Start)
                    .Set("end", End).Set("break", BreakMin).Set("note", Note);
            }

            public static Cell FromJson(object v)
            {
                var c = new Cell
                {
                    Staff = JsonText.Str(v, "staff"), Day = HrKeys.ParseDay(JsonText.Str(v, "day")), Shift = JsonText.Str(v, "shift"),
                    Start = JsonText.Int(v, "start", -1), End = JsonText.Int(v, "end", -1), BreakMin = JsonText.Int(v, "break", -1),
                    Note = JsonText.Str(v, "note")
                };
                return c.Day != DateTime.MinValue ? c : null;
            }
        }

        public DateTime WeekStart;
        public List<Cell> Cells = new List<Cell>();
        public bool Published;
        public string PublishedBy = "";
        public string PublishedAt = "";

        public DateTime WeekEnd { get { return WeekStart.AddDays(6); } }

        public JsonObj ToJson()
        {
            var cells = new List<object>();
            foreach (Cell c in Cells) cells.Add(c.ToJson());
            return JsonText.Obj().Set("week", HrKeys.Day(WeekStart)).Set("cells", cells).Set("published", Published)
                .Set("published_by", PublishedBy).Set("published_at", PublishedAt);
        }

        public static RosterWeek FromJson(object v)
        {
            if (v == null) return null;
            var w = new RosterWeek
            {
                WeekStart = HrKeys.ParseDay(JsonText.Str(v, "week")), Published = JsonText.Bool(v, "published"),
                PublishedBy = JsonText.Str(v, "published_by"), PublishedAt = JsonText.Str(v, "published_at")
            };
            foreach (object x in JsonText.Arr(v, "cells"))
            {
                Cell c = Cell.FromJson(x);
                if (c != null) w.Cells.Add(c);
            }
            return w.WeekStart != DateTime.MinValue ? w : null;
        }
    }
}
