namespace ZalteRio
{
    /// <summary>How a request stands against one monthly category budget when it was sent (all
    /// amounts in minor units): the budget, what other requests of the month already hold
    /// (Committed) and what this request adds. Cat "*" is the budget over every category.</summary>
    public class BudgetCheck
    {
        public string Cat = "";
        public long Budget;
        public long Committed;
        public long Adding;
        /// <summary>A firm budget: going over it needs a manager.</summary>
        public bool Hard;

        /// <summary>This request takes the month past the budget.</summary>
        public bool Over { get { return Adding > 0 && Committed + Adding > Budget; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("cat", Cat ?? "").Set("budget", Budget).Set("committed", Committed)
                .Set("adding", Adding).Set("hard", Hard);
        }

        public static BudgetCheck FromJson(object o)
        {
            return new BudgetCheck
            {
                Cat = JsonText.Str(o, "cat"), Budget = JsonText.Long(o, "budget"), Committed = JsonText.Long(o, "committed"),
                Adding = JsonText.Long(o, "adding"), Hard = JsonText.Bool(o, "hard")
            };
        }
    }
}
