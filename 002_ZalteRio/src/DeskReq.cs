using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A purchase request (one JSON line of proc-requests.txt; the latest line per Id wins).
    /// State: "" before it is first sent, "pending" (waiting for approval NextStep of Steps),
    /// "returned" (sent back to be edited), "approved", "rejected", "cancelled" (withdrawn) or
    /// "ordered" (purchase orders were made from it). Version grows with every change, so a
    /// decision taken on an old copy is refused. Quantities in thousandths, money in minor units.
    /// </summary>
    public class DeskReq
    {
        public string Id = "";
        public int No;
        public int Version;
        public string State = "";
        /// <summary>Who raised it (login id and name) and when it was first sent (ISO).</summary>
        public string By = "";
        public string ByName = "";
        public string At = "";
        /// <summary>"yyyy-mm-dd" as typed, "" for none.</summary>
        public string NeededBy = "";
        public string Note = "";
        public string Supplier = "";
        public string SupplierName = "";
        /// <summary>Approvals the request needs (0 = approved at once) and the one it waits for.</summary>
        public int Steps;
        public int NextStep;
        /// <summary>Who approved each step so far, in order.</summary>
        public List<string> ApprovedBy = new List<string>();
        public List<ReqLine> Lines = new List<ReqLine>();
        public List<BudgetCheck> Budgets = new List<BudgetCheck>();
        public List<ProcEvent> History = new List<ProcEvent>();
        public List<DeskReqOrder> Orders = new List<DeskReqOrder>();

        /// <summary>"PR-0007"; blank before it is numbered.</summary>
        public string Number { get { return No > 0 ? "PR-" + No.ToString("0000", Fmt.Inv) : ""; } }

        /// <summary>The estimate of every line, in minor units.</summary>
        public long Total
        {
            get
            {
                long t = 0;
                foreach (ReqLine l in Lines) if (l != null) t += l.Total;
                return t;
            }
        }

        public string ToJson()
        {
            var lines = new List<object>();
            foreach (ReqLine l in Lines) if (l != null) lines.Add(l.ToJson());
            var budgets = new List<object>();
            foreach (BudgetCheck b in Budgets) if (b != null) budgets.Add(b.ToJson());
            var history = new List<object>();
            foreach (ProcEvent e in History) if (e != null) history.Add(e.ToJson());
            var orders = new List<object>();
            foreach (DeskReqOrder o in Orders) if (o != null) orders.Add(o.ToJson());
            return JsonText.Obj()
                .Set("id", Id).Set("no", No).Set("v", Version).Set("state", State)
                .Set("by", By).Set("by_name", ByName).Set("at", At)
                .Set("needed_by", NeededBy).Set("note", Note)
                .Set("supplier", Supplier).Set("supplier_name", SupplierName)
                .Set("steps", Steps).Set("next_step", NextStep)
                .Set("approved_by", new List<string>(ApprovedBy))
                .Set("lines", lines).Set("budgets", budgets).Set("history", history).Set("orders", orders)
                .ToString();
        }

        /// <summary>A request from one line of the file; null when the line is not one.</summary>
        public static DeskReq FromJson(string line)
        {
            if (Fmt.IsBlank(line)) return null;
            Dictionary<string, object> o;
            try { o = JsonText.ParseObject(line.Trim()); }
            catch (FormatException) { return null; }
            var r = new DeskReq
            {
                Id = JsonText.Str(o, "id"), No = JsonText.Int(o, "no"), Version = JsonText.Int(o, "v"),
                State = JsonText.Str(o, "state"), By = JsonText.Str(o, "by"), ByName = JsonText.Str(o, "by_name"),
                At = JsonText.Str(o, "at"), NeededBy = JsonText.Str(o, "needed_by"), Note = JsonText.Str(o, "note"),
                Supplier = JsonText.Str(o, "supplier"), SupplierName = JsonText.Str(o, "supplier_name"),
                Steps = JsonText.Int(o, "steps"), NextStep = JsonText.Int(o, "next_step")
            };
            if (r.Id.Length == 0) return null;
            foreach (object x in JsonText.Arr(o, "approved_by")) if (x is string) r.ApprovedBy.Add((string)x);
            foreach (object x in JsonText.Arr(o, "lines")) r.Lines.Add(ReqLine.FromJson(x));
            foreach (object x in JsonText.Arr(o, "budgets")) r.Budgets.Add(BudgetCheck.FromJson(x));
            foreach (object x in JsonText.Arr(o, "history")) r.History.Add(ProcEvent.FromJson(x));
            foreach (object x in JsonText.Arr(o, "orders")) r.Orders.Add(DeskReqOrder.FromJson(x));
            return r;
        }
    }
}
