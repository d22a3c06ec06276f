using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A staff loan repaid by payroll instalments from a start day. It may be made from
    /// an advance already in the staff ledger. Paused loans take no instalment; a settled one is done.</summary>
    public class HrLoan
    {
        public string Id = "";
        public string Staff = "";
        public long Amount;
        public long Instalment;
        public string Start = "";
        public string Note = "";
        public bool Paused;
        public bool Settled;
        /// <summary>The ledger advance it was made from, "" for a new loan.</summary>
        public string Advance = "";
        public string By = "";
        public string At = "";

        /// <summary>The loan made from this advance, or null.</summary>
        public static HrLoan OfAdvance(List<HrLoan> all, string entryId)
        {
            if (all == null || string.IsNullOrEmpty(entryId)) return null;
            foreach (HrLoan l in all) if (l.Advance == entryId) return l;
            return null;
        }

        /// <summary>The period key of the ledger lines that repay this loan.</summary>
        public string RepayKey { get { return "loan:" + Id; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("amount", Amount).Set("instalment", Instalment)
                .Set("start", Start).Set("note", Note).Set("paused", Paused).Set("settled", Settled).Set("advance", Advance)
                .Set("by", By).Set("at", At);
        }

        public static HrLoan FromJson(object v)
        {
            if (v == null) return null;
            var l = new HrLoan
            {
                Id = JsonText.Str(v, "id"), Staff = JsonText.Str(v, "staff"), Amount = JsonText.Long(v, "amount"),
                Instalment = JsonText.Long(v, "instalment"), Start = JsonText.Str(v, "start"), Note = JsonText.Str(v, "note"),
                Paused = JsonText.Bool(v, "paused"), Settled = JsonText.Bool(v, "settled"), Advance = JsonText.Str(v, "advance"),
                By = JsonText.Str(v, "by"), At = JsonText.Str(v, "at")
            };
            return l.Id.Length > 0 && l.Staff.Length > 0 ? l : null;
        }
    }
}
