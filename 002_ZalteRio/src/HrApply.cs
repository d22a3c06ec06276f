/*
 * Holds the tallies from applying punches to attendance and the record of a closed timesheet
 * period with its JSON form. HrApplyResult counts outcomes and renders the non-zero ones as
 * localized text. HrTsApproval keys a period by its two days, so the same period always maps to
 * the same id.
 */
using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>Cuántas marcadas quedaron en cada resultado al aplicarlas a la asistencia.</summary>
    public sealed class HrApplyResult
    {
        public int Applied, Held, Unmapped, Duplicate, Again, Future, Old, Blocked;
        /// <summary>
        /// The sum of all eight counters, Blocked included.
        /// </summary>
        public int Total
        { get { return Applied + Held + Unmapped + Duplicate + Again + Future + Old + Blocked; } }
        /// <summary>
        /// Builds text such as 3 followed by the applied label, then · and 1 with the held label.
        /// Zero counters are left out, and Blocked is not shown. If nothing is shown, the localized
        /// hr_dk_nothing text is returned.
        /// </summary>
        public string Text()
        {
            var sb = new StringBuilder();
            Action<int, string> add = (n, key) =>
            { if (n > 0) { sb.Append(sb.Length > 0 ? " · " : "").Append(n.ToString(Fmt.Inv)).Append(' ').Append(L.T(key)); } };
            add(Applied, "att_ap_applied");
            add(Held, "att_ap_hold");
            add(Unmapped, "att_ap_unmapped");
            add(Duplicate, "att_ap_dup");
            add(Again, "att_ap_again");
            add(Future, "att_ap_future");
            add(Old, "att_ap_old");
            return sb.Length > 0 ? sb.ToString() : L.T("hr_dk_nothing");
        }
    }

    /// <summary>Un periodo cerrado. Las fechas del periodo van en la clave, así dos
    /// aprobaciones del mismo periodo tienen la misma.</summary>
    public sealed class HrTsApproval
    {
        public string Id = "";
        public string From = "";
        public string To = "";
        public string Status = "approved";
        public string By = "";
        public string At = "";
        public string Reason = "";

        /// <summary>
        /// Only approved is live; FromJson maps any status other than reopened to approved.
        /// </summary>
        public bool Live
        { get { return Status == "approved"; } }
        public DateTime FromDay
        { get { return HrKeys.ParseDay(From); } }
        public DateTime ToDay
        { get { return HrKeys.ParseDay(To); } }

        /// <summary>
        /// The fixed prefix main is joined with the two HrKeys.Day strings by #, so approving the
        /// same period again yields the same id.
        /// </summary>
        public static string IdOf(DateTime from, DateTime to)
        { return "main" + '#' + HrKeys.Day(from) + '#' + HrKeys.Day(to); }

        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("id", Id).Set("from", From).Set("to", To).Set("status", Status)
                .Set("by", By).Set("at", At).Set("reason", Reason);
        }

        public static HrTsApproval FromJson(object v)
        {
            if (v == null) return null;
            var n = new HrTsApproval
            {
                Id = JsonText.Str(v, "id"),
                From = JsonText.Str(v, "from"),
                To = JsonText.Str(v, "to"),
                Status = JsonText.Str(v, "status") == "reopened" ? "reopened" : "approved",
                By = JsonText.Str(v, "by"),
                At = JsonText.Str(v, "at"),
                Reason = JsonText.Str(v, "reason"),
            };
            // Returns null when the id is empty or either day parses to DateTime.MinValue.
            return n.Id.Length > 0 && n.FromDay != DateTime.MinValue && n.ToDay != DateTime.MinValue ? n : null;
        }
    }
}
