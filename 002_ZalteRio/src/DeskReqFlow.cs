using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The rules of a purchase request, on the request itself (ProcDesk keeps the file and the
    /// lock). A request is sent; under the branch's automatic limit it is approved at once,
    /// otherwise it waits for one approval, or two above the two-step limit. The first step is
    /// for the first approvers, the second for the second approvers (anyone holding the approve
    /// right when a list is empty), and one person never signs both steps. An approver may send
    /// it back to be edited or reject it; its author may withdraw it; an approved request becomes
    /// one or more purchase orders. Every change adds a history entry and raises the Version.
    /// The methods that change a request return "" when done, else the reason (the end of a
    /// "pcd_err_" key) and leave the request as it was.
    ///
    /// The two flags after the user id: isManager (a manager acts at any step, past a firm
    /// budget and on anyone's request) and mayOwn (the user may decide on a request they raised
    /// themselves).
    /// </summary>
    public static class DeskReqFlow
    {
        /// <summary>The requests of the file, the latest line per Id, newest number first.
        /// Lines that are not requests are skipped.</summary>
        public static List<DeskReq> Latest(string[] lines)
        {
            var byId = new Dictionary<string, DeskReq>(StringComparer.Ordinal);
            if (lines != null)
                foreach (string ln in lines)
                {
                    DeskReq r = DeskReq.FromJson(ln);
                    if (r != null) byId[r.Id] = r;
                }
            var list = new List<DeskReq>(byId.Values);
            list.Sort(delegate(DeskReq a, DeskReq b) { return b.No.CompareTo(a.No); });
            return list;
        }

        /// <summary>The number the next request takes: one above the highest so far.</summary>
        public static int NextNo(List<DeskReq> all)
        {
            int max = 0;
            if (all != null) foreach (DeskReq r in all) if (r.No > max) max = r.No;
            return max + 1;
        }

        /// <summary>Sends a new or sent-back request for approval: checks the lines, works out the
        /// budgets of the month and the steps it needs, approves it at once under the automatic
        /// limit. A firm budget passed stops the send unless the sender is a manager.</summary>
        public static string Submit(DeskReq r, ProcSettings s, List<DeskReq> all, string userId, string userName,
            bool isManager, string nowIso)
        {
            if (r == null) return "state";
            if (s == null) s = new ProcSettings();
            bool fresh = r.State.Length == 0;
            if (!fresh && r.State != "returned") return "state";
            if (!fresh && r.By != userId && !isManager) return "not_yours";
            if (r.Lines.Count == 0) return "no_lines";
            foreach (ReqLine l in r.Lines)
            {
                if (l == null || Fmt.IsBlank(l.Name)) return "no_lines";
                if (l.Qty <= 0) return "qty";
                if (l.Cost < 0) return "cost";
            }
            List<BudgetCheck> budgets = Budgets(r, s, all, nowIso);
            bool hardOver = false;
            foreach (BudgetCheck b in budgets) if (b.Hard && b.Over) hardOver = true;
            if (hardOver && !isManager) return "budget_hard";

            if (fresh) { r.By = userId ?? ""; r.ByName = userName ?? ""; r.At = nowIso ?? ""; }
            r.Budgets = budgets;
            r.ApprovedBy.Clear();
            r.History.Add(ProcEvent.Of(fresh ? "sent" : "resent", userId, userName, "", nowIso));
            ProcBranchRule rule = s.RuleFor("*");
            long total = r.Total;
            if (!hardOver && rule.AutoBelow > 0 && total < rule.AutoBelow)
            {
                r.Steps = 0;
                r.NextStep = 0;
                r.State = "approved";
                r.History.Add(ProcEvent.Of("auto", userId, userName, "", nowIso));
            }
            else
            {
                r.Steps = rule.TwoStepAbove > 0 && total > rule.TwoStepAbove ? 2 : 1;
                r.NextStep = 1;
                r.State = "pending";
            }
            r.Version++;
            return "";
        }

        /// <summary>The month's budgets the request touches: for each budget, the estimate of
        /// the request's lines in its category (every line for "*") and what the other live
        /// requests of the same month (pending, approved or ordered) already hold there.</summary>
        public static List<BudgetCheck> Budgets(DeskReq r, ProcSettings s, List<DeskReq> all, string nowIso)
        {
            var list = new List<BudgetCheck>();
            string month = MonthOf(nowIso);
            foreach (ProcBudget b in s.Budgets)
            {
                if (b == null) continue;
                long adding = InCat(r, b.Cat);
                if (adding <= 0) continue;
                long committed = 0;
                if (all != null)
                    foreach (DeskReq o in all)
                    {
                        if (o == null || o.Id == r.Id || MonthOf(o.At) != month) continue;
                        if (o.State != "pending" && o.State != "approved" && o.State != "ordered") continue;
                        committed += InCat(o, b.Cat);
                    }
                list.Add(new BudgetCheck { Cat = b.Cat, Budget = b.Amount, Committed = committed, Adding = adding, Hard = b.Hard });
            }
            return list;
        }

        private static long InCat(DeskReq r, string cat)
        {
            long t = 0;
            foreach (ReqLine l in r.Lines)
                if (l != null && (cat == "*" || (l.Cat ?? "") == (cat ?? ""))) t += l.Total;
            return t;
        }

        private static string MonthOf(string iso) { return iso != null && iso.Length >= 7 ? iso.Substring(0, 7) : ""; }

        /// <summary>Why this user cannot approve the request now; "" when they can.</summary>
        public static string CannotApprove(DeskReq r, ProcSettings s, string me, bool isManager, bool mayOwn, bool canApprove)
        {
            string why = Block(r, s, me, isManager, mayOwn, canApprove);
            if (why.Length > 0) return why;
            if (!isManager)
                foreach (BudgetCheck b in r.Budgets)
                    if (b.Hard && b.Over) return "budget_hard";
            return "";
        }

        /// <summary>Whether this user may send the request back or reject it.</summary>
        public static bool MayTurnDown(DeskReq r, ProcSettings s, string me, bool isManager, bool mayOwn, bool canApprove)
        {
            return Block(r, s, me, isManager, mayOwn, canApprove).Length == 0;
        }

        /// <summary>Whether the request is waiting for this user's approval.</summary>
        public static bool WaitingFor(DeskReq r, ProcSettings s, string me, bool isManager, bool mayOwn, bool canApprove)
        {
            return CannotApprove(r, s, me, isManager, mayOwn, canApprove).Length == 0;
        }

        /// <summary>Whether this user may edit the request and send it again: one sent back, by
        /// its author or a manager.</summary>
        public static bool MayEdit(DeskReq r, string me, bool isManager)
        {
            return r != null && r.State == "returned" && (r.By == me || isManager);
        }

        private static string Block(DeskReq r, ProcSettings s, string me, bool isManager, bool mayOwn, bool canApprove)
        {
            if (r == null || r.State != "pending") return "state";
            if (!canApprove && !isManager) return "rights";
            if (r.By == (me ?? "") && !mayOwn) return "own";
            if (isManager) return "";
            if (s == null) s = new ProcSettings();
            List<string> who = r.NextStep >= 2 ? s.SecondApprovers : s.Approvers;
            if (who.Count > 0 && !who.Contains(me ?? "")) return "not_approver";
            if (r.ApprovedBy.Contains(me ?? "")) return "twice";
            return "";
        }

        /// <summary>An approver's decision: "approve" (the step; the last step approves the
        /// request), "return" (sent back to be edited) or "reject". Sending back and rejecting
        /// need a note.</summary>
        public static string Decide(DeskReq r, ProcSettings s, string action, string userId, string userName,
            bool isManager, bool mayOwn, bool canApprove, string note, string nowIso)
        {
            note = (note ?? "").Trim();
            string why;
            switch (action)
            {
                case "approve":
                    why = CannotApprove(r, s, userId, isManager, mayOwn, canApprove);
                    if (why.Length > 0) return why;
                    r.ApprovedBy.Add(userId ?? "");
                    r.History.Add(ProcEvent.Of("approved", userId, userName, note, nowIso));
                    if (r.NextStep >= r.Steps) { r.State = "approved"; r.NextStep = 0; }
                    else r.NextStep++;
                    break;
                case "return":
                case "reject":
                    why = Block(r, s, userId, isManager, mayOwn, canApprove);
                    if (why.Length > 0) return why;
                    if (note.Length == 0) return "note";
                    r.State = action == "return" ? "returned" : "rejected";
                    r.NextStep = 0;
                    r.ApprovedBy.Clear();
                    r.History.Add(ProcEvent.Of(r.State, userId, userName, note, nowIso));
                    break;
                default:
                    return "action";
            }
            r.Version++;
            return "";
        }

        /// <summary>The author (or a manager) takes back a request still pending or sent back.</summary>
        public static string Withdraw(DeskReq r, string userId, string userName, bool isManager, string note, string nowIso)
        {
            if (r == null || (r.State != "pending" && r.State != "returned")) return "state";
            if (r.By != (userId ?? "") && !isManager) return "not_yours";
            r.State = "cancelled";
            r.NextStep = 0;
            r.History.Add(ProcEvent.Of("withdrawn", userId, userName, note, nowIso));
            r.Version++;
            return "";
        }

        /// <summary>Records the purchase orders made from an approved request; it is then ordered.</summary>
        public static string Ordered(DeskReq r, List<DeskReqOrder> orders, string userId, string userName, string nowIso)
        {
            if (r == null || (r.State != "approved" && r.State != "ordered")) return "state";
            if (orders == null || orders.Count == 0) return "no_orders";
            var nos = new List<string>();
            foreach (DeskReqOrder o in orders)
            {
                if (o == null || o.Id.Length == 0) continue;
                if (r.Orders.Exists(delegate(DeskReqOrder x) { return x.Id == o.Id; })) continue;
                r.Orders.Add(o);
                nos.Add(o.Number);
            }
            if (nos.Count == 0) return "no_orders";
            r.State = "ordered";
            r.History.Add(ProcEvent.Of("ordered", userId, userName, string.Join(", ", nos.ToArray()), nowIso));
            r.Version++;
            return "";
        }

        /// <summary>The request's product lines grouped into orders: by each line's supplier when
        /// split (lines without one share the "" group), else all under the given supplier.
        /// Typed lines, and lines whose product is gone, cannot go on an order and come back in
        /// text.</summary>
        public static Dictionary<string, List<ReqLine>> Groups(DeskReq r, bool split, string supplier, out List<ReqLine> text)
        {
            text = new List<ReqLine>();
            var groups = new Dictionary<string, List<ReqLine>>(StringComparer.Ordinal);
            foreach (ReqLine l in r.Lines)
            {
                if (l == null) continue;
                if (string.IsNullOrEmpty(l.Pid) || Store.FindById(l.Pid) == null) { text.Add(l); continue; }
                string key = split ? (l.Supplier ?? "") : (supplier ?? "");
                List<ReqLine> g;
                if (!groups.TryGetValue(key, out g)) { g = new List<ReqLine>(); groups[key] = g; }
                g.Add(l);
            }
            return groups;
        }
    }
}
