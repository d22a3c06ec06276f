/*
 * Holds a payroll run with its pay lines, retro items and optional settlement, and converts it to
 * and from JSON. Status decides what may happen: Editable holds only on draft and Locked only on
 * final. The gross, deduction and net totals are not written by ToJson. FromJson rebuilds lines,
 * retros and the settlement and then calls Total, so after loading the totals always come from the
 * lines.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A payroll run: the period (yyyy-MM-dd), its lines and totals, and where it stands:
    /// draft, reviewed, approved (the two-person steps) and final once paid, when it is locked.
    /// A settlement run holds one person's end-of-service settlement. Retro pay written against
    /// a final run is paid in the next run.
    /// </summary>
    public class HrRun
    {
        /// <summary>Pay owed (or taken back) for a closed run, paid in a later one.</summary>
        public class Retro
        {
            public string Id = "";
            public string Staff = "";
            public long Amount;
            public string Reason = "";
            public string By = "";
            public string At = "";
            /// <summary>The run it was paid in, "" until then.</summary>
            public string PaidIn = "";
        }

        public string Id = "";
        public string From = "";
        public string To = "";
        public string Status = "draft";
        public bool IsSettlement;
        public SettleResult Settle;
        public List<PayLine> Lines = new List<PayLine>();
        /// <summary>
        /// Run totals in minor units, filled in by Total. They are not serialised, so they only
        /// hold real figures after Total has run.
        /// </summary>
        public long Gross, Deductions, Net;
        public string CreatedBy = "";
        public string CreatedAt = "";
        public string ReviewedBy = "";
        public string ApprovedBy = "";
        public string FinalBy = "";
        public string FinalAt = "";
        public string PayDay = "";
        public List<Retro> Retros = new List<Retro>();

        /// <summary>
        /// Locked and Editable are not opposites. A reviewed or approved run is neither editable
        /// nor locked.
        /// </summary>
        public bool Locked { get { return Status == "final"; } }
        /// <summary>Figures can change only on a draft.</summary>
        public bool Editable { get { return Status == "draft"; } }
        public DateTime FromDay { get { return HrKeys.ParseDay(From); } }
        public DateTime ToDay { get { return HrKeys.ParseDay(To); } }

        /// <summary>
        /// Returns the first line for the staff id, or null if there is none. If one person has two
        /// lines, the later one is never found here.
        /// </summary>
        public PayLine LineOf(string staff)
        {
            foreach (PayLine l in Lines) if (l.Staff == staff) return l;
            return null;
        }

        /// <summary>
        /// Zeroes the totals first so that repeated calls don't double-count. It then has each line
        /// total itself before adding it in; for example, two lines with net 3000 and 4500 give Net
        /// 7500.
        /// </summary>
        public void Total()
        {
            Gross = Deductions = Net = 0;
            foreach (PayLine l in Lines) { l.Total(); Gross += l.Gross; Deductions += l.Deductions; Net += l.Net; }
        }

        public JsonObj ToJson()
        {
            var lines = new List<object>();
            foreach (PayLine l in Lines) lines.Add(l.ToJson());
            var retros = new List<object>();
            // Retros are written inline here and read back inline in FromJson, so the two sets of
            // keys must stay matched.
            foreach (Retro r in Retros)
                retros.Add(JsonText.Obj().Set("id", r.Id).Set("staff", r.Staff).Set("amount", r.Amount).Set("reason", r.Reason)
                    .Set("by", r.By).Set("at", r.At).Set("paid_in", r.PaidIn));
            var o = JsonText.Obj().Set("id", Id).Set("from", From).Set("to", To).Set("status", Status)
                .Set("settlement", IsSettlement).Set("lines", lines).Set("created_by", CreatedBy).Set("created_at", CreatedAt)
                .Set("reviewed_by", ReviewedBy).Set("approved_by", ApprovedBy).Set("final_by", FinalBy).Set("final_at", FinalAt)
                .Set("pay_day", PayDay).Set("retros", retros);
            // The settle key is written only when a settlement result exists, and FromJson reads
            // it only when present. Settle therefore stays null for an ordinary run.
            if (Settle != null) o.Set("settle", Settle.ToJson());
            return o;
        }

        public static HrRun FromJson(object v)
        {
            if (v == null) return null;
            var r = new HrRun
            {
                Id = JsonText.Str(v, "id"), From = JsonText.Str(v, "from"), To = JsonText.Str(v, "to"),
                Status = JsonText.Str(v, "status", "draft"), IsSettlement = JsonText.Bool(v, "settlement"),
                CreatedBy = JsonText.Str(v, "created_by"), CreatedAt = JsonText.Str(v, "created_at"),
                ReviewedBy = JsonText.Str(v, "reviewed_by"), ApprovedBy = JsonText.Str(v, "approved_by"),
                FinalBy = JsonText.Str(v, "final_by"), FinalAt = JsonText.Str(v, "final_at"), PayDay = JsonText.Str(v, "pay_day")
            };
            // Any status other than reviewed, approved or final, including an empty one, falls
            // back to draft, which makes the run editable again.
            if (r.Status != "reviewed" && r.Status != "approved" && r.Status != "final") r.Status = "draft";
            foreach (object x in JsonText.Arr(v, "lines"))
            {
                PayLine l = PayLine.FromJson(x);
                if (l != null) r.Lines.Add(l);
            }
            // Retro entries are taken as they come, with no id check. Lines, by contrast, pass
            // through PayLine.FromJson and are skipped when it returns null.
            foreach (object x in JsonText.Arr(v, "retros"))
                r.Retros.Add(new Retro { Id = JsonText.Str(x, "id"), Staff = JsonText.Str(x, "staff"), Amount = JsonText.Long(x, "amount"),
                    Reason = JsonText.Str(x, "reason"), By = JsonText.Str(x, "by"), At = JsonText.Str(x, "at"), PaidIn = JsonText.Str(x, "paid_in") });
            object s = JsonText.Get(v, "settle");
            if (s != null) r.Settle = SettleResult.FromJson(s);
            // Totals are recalculated here because ToJson never stores them.
            r.Total();
            // A run is kept only with an id and a From day that HrKeys.ParseDay turns into
            // something other than DateTime.MinValue. To is not checked.
            return r.Id.Length > 0 && r.FromDay != DateTime.MinValue ? r : null;
        }
    }
}
