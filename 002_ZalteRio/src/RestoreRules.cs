using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>What a restore keeps of the till it lands on.</summary>
    public static class RestoreRules
    {
        /// <summary>The receipt counter after a restore: the higher of this till's and the
        /// backup's, so a receipt number already printed here is never given out again. Text that
        /// does not read as a number counts as 0.</summary>
        public static int Counter(string local, string backup)
        {
            return Math.Max(Math.Max(ReceiptCounter.Parse(local), ReceiptCounter.Parse(backup)), 0);
        }

        /// <summary>
        /// The settings file a restore writes: the backup's settings, except the ones that belong
        /// to this machine (printer, scale, till identity, cloud link... CloudSettings.LocalOnly),
        /// which keep this till's values when it has them; this till's machine settings the backup
        /// lacks are kept too. Comments and blank lines of the backup stay where they are.
        /// </summary>
        public static string SettingsText(IEnumerable<string> backupLines, Dictionary<string, string> keep)
        {
            Dictionary<string, string> mine = keep ?? new Dictionary<string, string>();
            HashSet<string> written = new HashSet<string>(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder();
            if (backupLines != null)
                foreach (string raw in backupLines)
                {
                    string line = (raw ?? "").TrimStart('\uFEFF').TrimEnd('\r', '\n');
                    int eq = line.IndexOf('=');
                    if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || eq <= 0)
                    {
                        sb.Append(line).Append("\r\n");
                        continue;
                    }
                    string key = line.Substring(0, eq).Trim();
                    // A key the file names twice is taken once, as the settings file itself reads it.
                    if (key.Length == 0 || !written.Add(key)) continue;
                    string v;
                    if (CloudSettings.LocalOnly(key) && mine.TryGetValue(key, out v))
                        sb.Append(key).Append('=').Append(SettingsStore.Line(v)).Append("\r\n");
                    else sb.Append(key).Append('=').Append(line.Substring(eq + 1)).Append("\r\n");
                }
            foreach (KeyValuePair<string, string> kv in mine)
                if (CloudSettings.LocalOnly(kv.Key) && written.Add(kv.Key))
                    sb.Append(kv.Key).Append('=').Append(SettingsStore.Line(kv.Value)).Append("\r\n");
            return sb.ToString();
        }
    }
}
