using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// What the check of an import found: the findings, what stops the import altogether (the
    /// blocker, a text key "imp_b_&lt;blocker&gt;" with its arguments), how many records it adds
    /// and updates, how many other records it makes on the way (opening balances, new
    /// categories: the "masters"), how many rows it leaves out, and the planned records the run
    /// carries out.
    /// </summary>
    public class ImpResult
    {
        /// <summary>One row the run will carry out.</summary>
        public class Record
        {
            public int Row;
            /// <summary>"add" or "update".</summary>
            public string Action = "add";
            public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);
            public Product Product;
            public Customer Customer;
            public Supplier Supplier;
            /// <summary>The balance to book for it: the opening balance of a new customer or
            /// supplier, the difference to the file's balance for one already here.</summary>
            public decimal Balance;

            public string Get(string key)
            {
                string v;
                return Values.TryGetValue(key, out v) ? v : "";
            }

            public bool Has(string key) { return Get(key).Length > 0; }
        }

        public List<ImpIssue> Issues = new List<ImpIssue>();
        public string Blocker = "";
        public object[] BlockerArgs = new object[0];
        public int Add;
        public int Update;
        public int Masters;
        public int Skipped;
        public int Balances;
        public decimal Owed;
        public List<Record> Records = new List<Record>();

        public bool CanRun { get { return Blocker.Length == 0 && Records.Count > 0; } }

        public int Errors
        {
            get { int n = 0; foreach (ImpIssue i in Issues) if (i.Severity == "error") n++; return n; }
        }

        /// <summary>The check in one line: what goes in, what is left out, what to look at.</summary>
        public string Summary(string kind, string locale)
        {
            string s = Say(locale, kind == "stock" ? "imp_sum_stock" : "imp_sum", Add, Update, Skipped);
            if (Balances > 0) s += " · " + Say(locale, "imp_done_balances", Balances, Owed.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture));
            int warn = 0;
            foreach (ImpIssue i in Issues) if (i.Severity == "warn") warn++;
            if (warn > 0) s += " · " + Say(locale, "imp_sum_warn", warn);
            return s;
        }

        static string Say(string locale, string key, params object[] args)
        {
            string t = L.GetIn(key, locale);
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, t, args); }
            catch (FormatException) { return t; }
        }
    }
}
