using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ZalteRio
{
    public static class AutoBackup
    {
        public static DateTime Last()
        {
            return Fmt.ParseDate(Store.Settings.Get("last_backup", ""));
        }

        public static int DaysSince()
        {
            DateTime l = Last();
            // A missing or unreadable date counts as 9999 days, so the first run always backs up.
            return l == DateTime.MinValue ? 9999 : (int)(DateTime.Today - l.Date).TotalDays;
        }

        /// <summary>Snapshot if enabled and due. Never throws to the caller.</summary>
        public static void RunIfDue(string reason)
        {
            try
            {
                if (!Store.Feature("auto_backup")) return;
                // Only one backup per calendar day; a backup taken earlier today skips this one.
                if (DaysSince() == 0) return;
                string dir = Store.Settings.Get("auto_backup_dir", "").Trim();
                if (dir.Length == 0) dir = Store.BackupsDir;
                Backup.Create(dir);
                // The date is saved only after Backup.Create succeeds, so a failed backup is
                // retried on the next call.
                Store.Settings.Set("last_backup", Fmt.Date(DateTime.Today));
                Store.Settings.Save();
                Store.Log("auto backup (" + reason + ") -> " + dir);
            }
            catch (Exception ex) { Store.Log("auto backup failed: " + ex.Message); }
        }
    }

    // =====================================================================
    //  SHORTCUTS - one map of everything the keyboard can do, which the
    //  Help panel lists for the cashier.
    // =====================================================================
    public class Shortcut
    {
        public string Key, Action;
        // Sort order of the entry in the Help list.
        public int Rank;
    }

    /// <summary>
    /// Key to action, with a registry of everything the keyboard can do.
    /// Bind() records the action and marks the key on a button. Add() is
    /// for keys that act without a button.
    /// </summary>
    public class KeyMap
    {
        /// <summary>
        /// One action per key: binding the same key again replaces its action, but the old Help
        /// entry stays listed.
        /// </summary>
        private readonly Dictionary<Keys, EventHandler> _actions =
            new Dictionary<Keys, EventHandler>();
        public readonly List<Shortcut> Help = new List<Shortcut>();

        public void Clear() { _actions.Clear(); Help.Clear(); }

        /// <summary>Bind a button to its key and mark the key on the button.
        /// The action is the button's own text, on one line.</summary>
        public Button Bind(Keys key, Button b)
        {
            return Bind(key, b, b.Text.Replace("\n", " "));
        }

        /// <summary>Same, with the action named explicitly - for buttons
        /// whose text is not what the cashier is being offered. The key
        /// only clicks the button while it is visible and enabled.</summary>
        public Button Bind(Keys key, Button b, string action)
        {
            Button target = b;
            Add(key, action, delegate
            {
                // The button is checked at press time, so a key for a hidden or disabled button
                // does nothing.
                if (target.Visible && target.Enabled) target.PerformClick();
            });
            Shortcuts.Hint(b, Shortcuts.Name(key));
            return b;
        }

        /// <summary>Bind a key to its own handler, and mark the key on a
        /// button if one is given.</summary>
        public Button Bind(Keys key, Button b, string action, EventHandler run)
        {
            Add(key, action, run);
            if (b != null) Shortcuts.Hint(b, Shortcuts.Name(key));
            return b;
        }

        /// <summary>An action for a key, listed under Help.</summary>
        public void Add(Keys key, string action, EventHandler run)
        {
            // Help gets a new entry every time, even when the key was bound before.
            _actions[key] = run;
            Note(key, Shortcuts.Name(key), action);
        }

        /// <summary>The key acts, but nothing is listed.</summary>
        public void Silent(Keys key, EventHandler run)
        {
            _actions[key] = run;
        }

        /// <summary>A second key for an action already bound; nothing new
        /// is listed for it.</summary>
        public void Alias(Keys extra, Keys main)
        {
            EventHandler run;
            // If the main key is not yet bound, the alias is silently skipped, so Alias must come
            // after the main binding.
            if (_actions.TryGetValue(main, out run)) _actions[extra] = run;
        }

        /// <summary>List a shortcut under the Help button only, ranked as
        /// the given key.</summary>
        public void Note(Keys rankAs, string key, string action)
        {
            Shortcut s = new Shortcut();
            s.Key = key; s.Action = action; s.Rank = Shortcuts.Rank(rankAs);
            Help.Add(s);
        }

        /// <summary>Does this key do something here.</summary>
        public bool Has(Keys keyData) { return _actions.ContainsKey(keyData); }

        /// <summary>Run the key's action, if it has one.</summary>
        public bool Handle(Keys keyData)
        {
            EventHandler run;
            if (!_actions.TryGetValue(keyData, out run)) return false;
            // The handler receives a null sender; handlers must not rely on it.
            run(null, EventArgs.Empty);
            return true;
        }
    }
}
