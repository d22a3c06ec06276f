/*
 * Holds a worked-out end-of-service settlement and converts it to and from a JSON object. ToJson
 * does not write Total. FromJson rebuilds Total with Sum from the lines it could read, so the
 * total always matches those lines.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>An end-of-service settlement: whose, the last day, the lines and their total, and
    /// the assumptions it was worked out on (text keys).</summary>
    public class SettleResult
    {
        public string Staff = "";
        public string Name = "";
        public string LastDay = "";
        public List<SettleLine> Lines = new List<SettleLine>();
        public List<string> Assumptions = new List<string>();
        /// <summary>
        /// Total is the plain sum of the lines' Amount values, and it goes stale if Lines changes
        /// without another call to Sum.
        /// </summary>
        public long Total;

        public SettleLine Line(string key)
        {
            // When keys repeat, the first line with the key wins, and null means no line has that
            // key.
            foreach (SettleLine l in Lines) if (l.Key == key) return l;
            return null;
        }

        public void Sum()
        {
            Total = 0;
            foreach (SettleLine l in Lines) Total += l.Amount;
        }

        public JsonObj ToJson()
        {
            var lines = new List<object>();
            foreach (SettleLine l in Lines) lines.Add(l.ToJson());
            return JsonText.Obj().Set("staff", Staff).Set("name", Name).Set("last", LastDay).Set("lines", lines)
                .Set("assume", new List<object>(Assumptions.ConvertAll(a => (object)a)));
        }

        public static SettleResult FromJson(object v)
        {
            if (v == null) return null;
            var r = new SettleResult { Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"), LastDay = JsonText.Str(v, "last") };
            foreach (object x in JsonText.Arr(v, "lines"))
            {
                SettleLine l = SettleLine.FromJson(x);
                if (l != null) r.Lines.Add(l);
            }
            // Entries in "assume" that are not strings are dropped.
            foreach (object a in JsonText.Arr(v, "assume")) if (a is string) r.Assumptions.Add((string)a);
            r.Sum();
            // A settlement with no staff id gives null rather than a result.
            return r.Staff.Length > 0 ? r : null;
        }
    }
}
