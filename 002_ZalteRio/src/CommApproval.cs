/*
 * Holds one approval record and turns it into and back from a JSON object, with Approved_ stored
 * under "approved" and PaidIn under "paid_in".
 */
namespace ZalteRio
{
    /// <summary>A manager's approval of one person's commission for one period: what was worked
    /// out and what is approved for payroll.</summary>
    public class CommApproval
    {
        public string Period = "";
        public string Staff = "";
        public long Computed;
        public long Approved_;
        /// <summary>
        /// A new record counts as approved, and FromJson falls back to the same value when "status"
        /// is absent.
        /// </summary>
        public string Status = "approved";
        public string Reason = "";
        public string By = "";
        public string At = "";
        /// <summary>The run that paid it, "" until paid.</summary>
        public string PaidIn = "";

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("period", Period).Set("staff", Staff).Set("computed", Computed).Set("approved", Approved_)
                .Set("status", Status).Set("reason", Reason).Set("by", By).Set("at", At).Set("paid_in", PaidIn);
        }

        public static CommApproval FromJson(object v)
        {
            if (v == null) return null;
            var a = new CommApproval
            {
                Period = JsonText.Str(v, "period"), Staff = JsonText.Str(v, "staff"), Computed = JsonText.Long(v, "computed"),
                Approved_ = JsonText.Long(v, "approved"), Status = JsonText.Str(v, "status", "approved"), Reason = JsonText.Str(v, "reason"),
                By = JsonText.Str(v, "by"), At = JsonText.Str(v, "at"), PaidIn = JsonText.Str(v, "paid_in")
            };
            // A record without a period or a staff id is dropped as null, just like a null input,
            // so callers must check for null.
            return a.Period.Length > 0 && a.Staff.Length > 0 ? a : null;
        }
    }
}
