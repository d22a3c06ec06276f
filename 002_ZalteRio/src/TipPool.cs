using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Tips collected over some days and shared out equally, by hours or by role
    /// points; paid through payroll or in cash. Draft, approved, then paid.</summary>
    public class TipPool
    {
        public string Id = "";
        public string From = "";
        public string To = "";
        public long Amount;
        /// <summary>equal, hours or points.</summary>
        public string Rule = "hours";
        /// <summary>payroll or cash.</summary>
        public string Payout = "payroll";
        public string Status = "draft";
        public string Note = "";
        public string By = "";
        public string At = "";
        /// <summary>The run (or "cash") it was paid in.</summary>
        public string PaidIn = "";
        public List<TipShare> Shares = new List<TipShare>();

        public JsonObj ToJson()
        {
            var shares = new List<object>();
            foreach (TipShare s in Shares) shares.Add(s.ToJson());
            return JsonText.Obj().Set("id", Id).Set("from", From).Set("to", To).Set("amount", Amount).Set("rule", Rule)
                .Set("payout", Payout).Set("status", Status).Set("note", Note).Set("by", By).Set("at", At)
                .Set("paid_in", PaidIn).Set("shares", shares);
        }

        public static TipPool FromJson(object v)
        {
            if (v == null) return null;
            var p = new TipPool
            {
                Id = JsonText.Str(v, "id"), From = JsonText.Str(v, "from"), To = JsonText.Str(v, "to"), Amount = JsonText.Long(v, "amount"),
                Rule = JsonText.Str(v, "rule", "hours"), Payout = JsonText.Str(v, "payout", "payroll"), Status = JsonText.Str(v, "status", "draft"),
                Note = JsonText.Str(v, "note"), By = JsonText.Str(v, "by"), At = JsonText.Str(v, "at"), PaidIn = JsonText.Str(v, "paid_in")
            };
            foreach (object x in JsonText.Arr(v, "shares"))
            {
                TipShare s = TipShare.FromJson(x);
                if (s != null) p.Shares.Add(s);
            }
            return p.Id.Length > 0 ? p : null;
        }
    }
}
