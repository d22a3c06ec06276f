using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The "money reports" right came after the "reports" right. Once, on the first
    /// start that knows it, every account that held Reports is given it too, so nobody loses
    /// what they could see before.</summary>
    public static class MoneyRight
    {
        public const string Flag = "money_right_migrated";

        /// <summary>Grants money_reports to each cashier that holds reports, sets the
        /// <c>money_right_migrated</c> flag (the caller saves the settings) and returns how
        /// many accounts were granted it.</summary>
        public static int Migrate(List<User> users, SettingsStore settings)
        {
            int granted = 0;
            if (users != null)
            {
                foreach (User u in users)
                {
                    // Administrators hold every right already.
                    if (u == null || u.IsAdmin) continue;
                    if (!Holds(u.Perms, "reports") || Holds(u.Perms, "money_reports")) continue;
                    u.Perms = Grant(u.Perms, "money_reports");
                    granted++;
                }
            }
            if (settings != null) settings.Set(Flag, true);
            return granted;
        }

        /// <summary>Whether a list of rights holds one: "+right" or "right" grants it,
        /// "-right" takes it away, and a right not named keeps its default.</summary>
        public static bool Holds(string perms, string right)
        {
            foreach (string raw in (perms ?? "").Split(','))
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;
                if (t == "-" + right) return false;
                if (t == "+" + right || t == right) return true;
            }
            return Perms.Default(right);
        }

        /// <summary>The list with the right granted: any "-right" is dropped, and "+right"
        /// is added unless the right is on by default.</summary>
        public static string Grant(string perms, string right)
        {
            List<string> keep = new List<string>();
            foreach (string raw in (perms ?? "").Split(','))
            {
                string t = raw.Trim();
                if (t.Length == 0 || t == "-" + right || t == "+" + right || t == right) continue;
                keep.Add(t);
            }
            if (!Perms.Default(right)) keep.Add("+" + right);
            return string.Join(",", keep.ToArray());
        }
    }
}
