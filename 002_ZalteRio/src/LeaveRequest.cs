/*
 * Holds one time-off request as plain fields, converts it to and from JSON, and answers which days
 * it covers and whether it still counts. FromJson returns null for a record without an id, a staff
 * value or a readable start day, so callers get either a usable request or nothing. A missing or
 * unreadable end day makes the request end on its start day.
 */
using System;

namespace ZalteRio
{
    /// <summary>A request for time off: who, which type, the days (yyyy-MM-dd), a half day, what
    /// it costs in days, and where it stands (pending, approved, rejected, cancelled).</summary>
    public class LeaveRequest
    {
        public string Id = "";
        public string Staff = "";
        public string Name = "";
        public string Type = "";
        public string From = "";
        public string To = "";
        public bool Half;
        /// <summary>
        /// Written to JSON through HrKeys.Dec and read back from the JSON string through HrKeys.Dec
        /// again.
        /// </summary>
        public decimal Days;
        /// <summary>
        /// Also the value FromJson uses when the JSON has no status.
        /// </summary>
        public string Status = "pending";
        public string Reason = "";
        public string By = "";
        public string At = "";
        public string DecidedBy = "";
        public string DecidedAt = "";
        public string Note = "";

        /// <summary>Pending or approved: it still counts.</summary>
        public bool Live { get { return Status == "pending" || Status == "approved"; } }
        public DateTime FromDay { get { return HrKeys.ParseDay(From); } }
        /// <summary>
        /// When To does not parse, ParseDay's DateTime.MinValue is replaced by FromDay, so a
        /// request with a blank end covers one day.
        /// </summary>
        public DateTime ToDay { get { DateTime t = HrKeys.ParseDay(To); return t == DateTime.MinValue ? FromDay : t; } }

        /// <summary>
        /// Both ends count: a request from day 3 to day 5 covers day 5 but not day 6.
        /// </summary>
        public bool Covers(DateTime day) { return day.Date >= FromDay && day.Date <= ToDay; }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("name", Name).Set("type", Type)
                .Set("from", From).Set("to", To).Set("half", Half).Set("days", HrKeys.Dec(Days)).Set("status", Status)
                .Set("reason", Reason).Set("by", By).Set("at", At).Set("decided_by", DecidedBy).Set("decided_at", DecidedAt)
                .Set("note", Note);
        }

        public static LeaveRequest FromJson(object v)
        {
            if (v == null) return null;
            var r = new LeaveRequest
            {
                Id = JsonText.Str(v, "id"), Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"),
                Type = JsonText.Str(v, "type"), From = JsonText.Str(v, "from"), To = JsonText.Str(v, "to"),
                Half = JsonText.Bool(v, "half"), Days = HrKeys.Dec(JsonText.Str(v, "days")), Status = JsonText.Str(v, "status", "pending"),
                Reason = JsonText.Str(v, "reason"), By = JsonText.Str(v, "by"), At = JsonText.Str(v, "at"),
                DecidedBy = JsonText.Str(v, "decided_by"), DecidedAt = JsonText.Str(v, "decided_at"), Note = JsonText.Str(v, "note")
            };
            // Id and Staff must be non-empty and From must parse; anything else yields null rather
            // than a partial request.
            return r.Id.Length > 0 && r.Staff.Length > 0 && r.FromDay != DateTime.MinValue ? r : null;
        }
    }
}
