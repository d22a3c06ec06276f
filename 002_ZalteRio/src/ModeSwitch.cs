using System;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Switching a cloud till back to local mode: the till keeps its own data on this computer
    /// from the next start. The pairing and anything still queued stay on disk (nothing is
    /// deleted), so switching back to the cloud later picks them up again.
    /// </summary>
    public static class ModeSwitch
    {
        /// <summary>Asks before switching; says how many documents still wait to go up, which
        /// stay queued and go up once the till is in cloud mode again.</summary>
        public static bool ConfirmLocal(IWin32Window owner)
        {
            string text = CT.T("mode_switch_confirm_local");
            int waiting = CloudOffline.Pending;
            if (waiting > 0) text += "\n\n" + CT.T("mode_local_pending", waiting);
            return BigMsg.Confirm(owner, text);
        }

        /// <summary>Sets and saves mode=local. It takes effect at the next start: the running
        /// session stays a cloud one until then (its link and cache close with it).</summary>
        public static void ToLocal()
        {
            if (Store.Settings == null) return;
            Store.Settings.Set(CloudLink.ModeKey, "local");
            try { Store.Settings.Save(); }
            catch (CloudException ex)
            {
                // The local file is written before any cloud push, so the mode is already saved;
                // only queued shop settings failed to go up, and they stay queued.
                Store.Log("mode switch: " + ex.Code);
            }
            Store.Log("mode: switched to local" + (CloudOffline.Pending > 0
                ? " (" + CloudOffline.Pending + " cloud command(s) stay queued in queue.tsv)" : ""));
        }
    }
}
