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
        /// many accounts were granted it. Administrators hold every right already.</summary>
        public static int Migrate(List<User> users, SettingsStore settings)
        {
            int granted = 0;
            if (users != null)
            {
                foreach (User u in users)
                {
                    if (u == null || u.IsAdmin) continue;
                    if (!Perms.Can(u, "reports") || Perms.Can(u, "money_reports")) continue;
                    Dictionary<string, bool> d = new Dictionary<string, bool>(StringComparer.Ordinal);
                    foreach (string key in Perms.DesktopRights) d[key] = Perms.Can(u, key);
                    // Rights this till does not list are carried over as the account holds them.
                    Perms.KeepHidden(d, u);
                    d["money_reports"] = true;
                    u.Perms = Perms.Encode(d);
                    granted++;
                }
            }
            if (settings != null) settings.Set(Flag, true);
            return granted;
        }
    }
}
