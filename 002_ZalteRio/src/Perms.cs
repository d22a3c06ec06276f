using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The rights a cashier account may hold, and the checks the screens make with them.
    /// An administrator holds every right. A cashier's rights are kept in <see cref="User.Perms"/>
    /// as comma-separated entries measured against the cashier defaults: "+key" adds a right,
    /// "-key" takes a default away. A plain "key" (a list the cloud sends) grants that right, and a
    /// list holding any plain key is taken as the whole list: what it does not name is not held.</summary>
    public static class Perms
    {
        // The desktop's own rights, in the order the users panel lists them (it groups them by label).
        private static readonly string[] Desktop =
        {
            "sell", "void", "waiter", "drawer", "kitchen", "reprint", "returns", "invoice",
            "discount_over", "price_change",
            "credit", "reports", "money_reports", "expenses", "shifts_any",
            "ins_plan", "ins_edit", "ins_refund",
            "proc_request", "proc_approve", "proc_match",
            "products", "inventory", "parties", "held_delete", "exit"
        };

        // What a new cashier may do before anyone changes it: sell and take the money, open the
        // drawer, reprint a receipt, print an invoice, and close the program.
        private static readonly string[] Defaults = { "sell", "drawer", "reprint", "invoice", "exit" };

        /// <summary>The rights the users panel offers, in its order.</summary>
        public static string[] DesktopRights
        {
            get { return (string[])Desktop.Clone(); }
        }

        /// <summary>Whether a cashier holds this right when nothing says otherwise.</summary>
        public static bool Default(string right)
        {
            return Array.IndexOf(Defaults, Key(right)) >= 0;
        }

        /// <summary>The only rights of a preset role ("waiter": orders at the tables without taking
        /// the money; "kitchen": the kitchen screen). Unknown: none.</summary>
        public static string[] PresetRights(string preset)
        {
            switch (Key(preset))
            {
                case "waiter": return new[] { "waiter" };
                case "kitchen": return new[] { "kitchen" };
                case "cashier": return (string[])Defaults.Clone();
                default: return new string[0];
            }
        }

        /// <summary>Whether the signed-in account holds the right. With no accounts at all there
        /// is nothing to guard, so everything is allowed; with accounts but no one signed in,
        /// nothing is.</summary>
        public static bool Can(string right)
        {
            User u = Session.Current;
            if (u == null) return Store.Users == null || Store.Users.Count == 0;
            return Can(u, right);
        }

        /// <summary>Whether this account holds the right.</summary>
        public static bool Can(User u, string right)
        {
            if (u == null || !u.Active) return false;
            if (u.IsAdmin) return true;
            string key = Key(right);
            if (key.Length == 0) return false;
            bool listed = false, plusOrPlain = false, minus = false;
            foreach (string token in Tokens(u.Perms))
            {
                char sign = token[0];
                string k = sign == '+' || sign == '-' ? Key(token.Substring(1)) : token;
                if (sign != '+' && sign != '-') listed = true;
                if (k != key) continue;
                if (sign == '-') minus = true; else plusOrPlain = true;
            }
            if (minus) return false;
            if (plusOrPlain) return true;
            // A plain list names everything it grants; the defaults are for the +/- form only.
            return !listed && Default(key);
        }

        /// <summary>Whether this account may take the money (a waiter only takes orders).</summary>
        public static bool CanTakePayment(User u)
        {
            if (u == null) return false;
            return u.IsAdmin || Can(u, "sell");
        }

        /// <summary>Carries over, into the rights the users panel chose, every right the account
        /// holds that the panel does not offer (set on the web or by an older version), so saving
        /// the panel never switches them back on or off. A new account (null) carries nothing.</summary>
        public static void KeepHidden(IDictionary<string, bool> chosen, User u)
        {
            if (chosen == null || u == null) return;
            foreach (string token in Tokens(u.Perms))
            {
                string k = token[0] == '+' || token[0] == '-' ? Key(token.Substring(1)) : token;
                if (k.Length > 0 && !chosen.ContainsKey(k)) chosen[k] = Can(u, k);
            }
            foreach (string k in Desktop)
                if (!chosen.ContainsKey(k)) chosen[k] = Can(u, k);
        }

        /// <summary>The User.Perms text for these rights: only what differs from the cashier
        /// defaults, "+key" for an added right and "-key" for a default taken away, in a fixed
        /// order so an unchanged account saves the same text.</summary>
        public static string Encode(IDictionary<string, bool> rights)
        {
            if (rights == null) return "";
            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, bool> kv in rights)
            {
                string k = Key(kv.Key);
                if (k.Length > 0 && !keys.Contains(k)) keys.Add(k);
            }
            keys.Sort(delegate(string a, string b)
            {
                int ia = Array.IndexOf(Desktop, a), ib = Array.IndexOf(Desktop, b);
                if (ia < 0) ia = int.MaxValue;
                if (ib < 0) ib = int.MaxValue;
                return ia != ib ? ia.CompareTo(ib) : string.CompareOrdinal(a, b);
            });
            List<string> parts = new List<string>();
            foreach (string k in keys)
            {
                bool on = false;
                foreach (KeyValuePair<string, bool> kv in rights)
                    if (Key(kv.Key) == k) on = kv.Value;
                if (on != Default(k)) parts.Add((on ? "+" : "-") + k);
            }
            return string.Join(",", parts.ToArray());
        }

        private static IEnumerable<string> Tokens(string perms)
        {
            if (string.IsNullOrEmpty(perms)) yield break;
            foreach (string raw in perms.Split(',', ';'))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t == "+" || t == "-") continue;
                yield return t[0] == '+' || t[0] == '-' ? t[0] + Key(t.Substring(1)) : Key(t);
            }
        }

        private static string Key(string s)
        {
            return (s ?? "").Trim().ToLowerInvariant();
        }
    }
}
