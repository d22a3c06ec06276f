using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The purchasing desk's settings (proc.json): approval limits per branch ("*" for every
    /// branch), the invoice match tolerances in hundredths of a percent, the payment terms and
    /// the days after which an order counts as late, the first and second approvers (login ids),
    /// the monthly category budgets and the payment terms of single suppliers (days by supplier
    /// id). Money in minor units.
    /// </summary>
    public class ProcSettings
    {
        public Dictionary<string, ProcBranchRule> Rules = new Dictionary<string, ProcBranchRule>(StringComparer.Ordinal);
        /// <summary>How far an invoice price may stand above the order's, in hundredths of a percent.</summary>
        public long PriceTol = 200;
        /// <summary>How far a billed quantity may pass what came in, in hundredths of a percent.</summary>
        public long QtyTol;
        /// <summary>Days to pay a supplier's invoice when the supplier has no terms of its own.</summary>
        public int TermsDays = 30;
        /// <summary>An order this many days past its expected date shows as late.</summary>
        public int LateDays = 3;
        public List<string> Approvers = new List<string>();
        public List<string> SecondApprovers = new List<string>();
        public List<ProcBudget> Budgets = new List<ProcBudget>();
        public Dictionary<string, int> SupplierTerms = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>The limits for a branch: its own rule, else the "*" rule, else no limits
        /// (every request takes one approval).</summary>
        public ProcBranchRule RuleFor(string branch)
        {
            ProcBranchRule r;
            if (!string.IsNullOrEmpty(branch) && Rules.TryGetValue(branch, out r) && r != null) return r;
            if (Rules.TryGetValue("*", out r) && r != null) return r;
            return new ProcBranchRule();
        }

        /// <summary>The days a supplier is paid within: its own terms, else the general ones.</summary>
        public int TermsFor(string supplierId)
        {
            int d;
            if (!string.IsNullOrEmpty(supplierId) && SupplierTerms.TryGetValue(supplierId, out d) && d >= 0) return d;
            return Math.Max(0, TermsDays);
        }

        /// <summary>"" when the settings can be saved, else the reason (a "pcd_err_" key's end).</summary>
        public string Check()
        {
            foreach (KeyValuePair<string, ProcBranchRule> kv in Rules)
            {
                if (kv.Value == null || kv.Value.AutoBelow < 0 || kv.Value.TwoStepAbove < 0) return "threshold";
                // Automatic approval above the two-step limit would skip both steps.
                if (kv.Value.TwoStepAbove > 0 && kv.Value.AutoBelow > kv.Value.TwoStepAbove) return "auto_over_two";
            }
            if (PriceTol < 0 || QtyTol < 0) return "tolerance";
            if (TermsDays < 0 || LateDays < 0) return "days";
            foreach (int d in SupplierTerms.Values) if (d < 0) return "days";
            var cats = new HashSet<string>(StringComparer.Ordinal);
            foreach (ProcBudget b in Budgets)
            {
                if (b == null || b.Amount < 0) return "budget";
                if (Fmt.IsBlank(b.Cat)) return "budget_cat";
                if (!cats.Add(b.Cat.Trim())) return "budget_twice";
            }
            return "";
        }

        public string ToJson()
        {
            var rules = JsonText.Obj();
            foreach (KeyValuePair<string, ProcBranchRule> kv in Rules)
                if (kv.Value != null)
                    rules.Set(kv.Key, JsonText.Obj().Set("auto_below", kv.Value.AutoBelow).Set("two_step_above", kv.Value.TwoStepAbove));
            var budgets = new List<object>();
            foreach (ProcBudget b in Budgets)
                if (b != null) budgets.Add(JsonText.Obj().Set("cat", b.Cat ?? "").Set("amount", b.Amount).Set("hard", b.Hard));
            var terms = JsonText.Obj();
            foreach (KeyValuePair<string, int> kv in SupplierTerms) terms.Set(kv.Key, kv.Value);
            return JsonText.Obj()
                .Set("rules", rules)
                .Set("price_tol", PriceTol)
                .Set("qty_tol", QtyTol)
                .Set("terms_days", TermsDays)
                .Set("late_days", LateDays)
                .Set("approvers", new List<string>(Approvers))
                .Set("second_approvers", new List<string>(SecondApprovers))
                .Set("budgets", budgets)
                .Set("supplier_terms", terms)
                .ToString();
        }

        /// <summary>Reads proc.json; members left out keep their defaults. Throws FormatException
        /// on text that is not a JSON object.</summary>
        public static ProcSettings FromJson(string text)
        {
            var o = JsonText.ParseObject(text);
            var s = new ProcSettings();
            var rules = JsonText.Obj(o, "rules");
            if (rules != null)
                foreach (KeyValuePair<string, object> kv in rules)
                    s.Rules[kv.Key] = new ProcBranchRule
                    {
                        AutoBelow = JsonText.Long(kv.Value, "auto_below"),
                        TwoStepAbove = JsonText.Long(kv.Value, "two_step_above")
                    };
            s.PriceTol = JsonText.Long(o, "price_tol", s.PriceTol);
            s.QtyTol = JsonText.Long(o, "qty_tol", s.QtyTol);
            s.TermsDays = JsonText.Int(o, "terms_days", s.TermsDays);
            s.LateDays = JsonText.Int(o, "late_days", s.LateDays);
            Ids(JsonText.Arr(o, "approvers"), s.Approvers);
            Ids(JsonText.Arr(o, "second_approvers"), s.SecondApprovers);
            foreach (object b in JsonText.Arr(o, "budgets"))
            {
                if (!(b is Dictionary<string, object>)) continue;
                s.Budgets.Add(new ProcBudget { Cat = JsonText.Str(b, "cat"), Amount = JsonText.Long(b, "amount"), Hard = JsonText.Bool(b, "hard") });
            }
            var terms = JsonText.Obj(o, "supplier_terms");
            if (terms != null)
                foreach (KeyValuePair<string, object> kv in terms)
                {
                    int d = JsonText.Int(terms, kv.Key, -1);
                    if (d >= 0) s.SupplierTerms[kv.Key] = d;
                }
            return s;
        }

        private static void Ids(List<object> from, List<string> to)
        {
            foreach (object x in from)
            {
                string id = x as string;
                if (!string.IsNullOrEmpty(id) && !to.Contains(id)) to.Add(id);
            }
        }
    }
}
