using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio
{
    /// <summary>
    /// Applies the commands the portal sends with a phone-home reply, left to right, and
    /// keeps the results the server has not acknowledged yet in a file until an answer
    /// acknowledges them. In cloud mode every command is answered "skipped".
    /// </summary>
    public static class PortalLink
    {
        /// <summary>Raised after a pass that applied at least one command.</summary>
        public static event EventHandler Changed;

        /// <summary>
        /// The path is rebuilt on each use from the current data directory.
        /// </summary>
        private static string PendingPath { get { return Path.Combine(Store.DataDir, "portal-results.json"); } }

        private static readonly object Gate = new object();

        /// <summary>The human line about the last activation or trial extension applied
        /// from the portal (not stored).</summary>
        public static string LastMessage = "";

        /// <summary>Tests: suppresses the follow-up phone home.</summary>
        internal static bool NoFollowUp;

        /// <summary>The results the server has not acknowledged yet (absent file = none).</summary>
        public static List<PortalResult> Pending()
        {
            lock (Gate)
            {
                try
                {
                    // An unreadable or corrupt file reads as no pending results rather than
                    // throwing.
                    return File.Exists(PendingPath)
                        ? PortalCommands.ParseResults(File.ReadAllText(PendingPath))
                        : new List<PortalResult>();
                }
                catch (Exception) { return new List<PortalResult>(); }
            }
        }

        /// <summary>An empty list turns an existing file into "[]" and creates none.</summary>
        private static void SavePending(List<PortalResult> list)
        {
            try
            {
                // An empty list never creates the file; one that exists is emptied to "[]".
                if (list.Count == 0)
                {
                    if (File.Exists(PendingPath)) File.WriteAllText(PendingPath, "[]");
                    return;
                }
                File.WriteAllText(PendingPath, PortalCommands.ResultsJson(list));
            }
            catch (Exception x) { Store.Log("portal results: " + x.Message); }
        }

        /// <summary>
        /// Apply a fetched command file with a follow-up phone home. Returns how many
        /// commands were applied.
        /// </summary>
        public static int Handle(string body)
        {
            return Handle(body, true);
        }

        /// <summary>
        /// Apply one fetched command file. Returns how many commands were applied (0 on an
        /// unreadable or not-ok body, or when none applied).
        ///
        /// <para><paramref name="followUp"/> = send the new results with a follow-up phone
        /// home right away.</para>
        /// </summary>
        public static int Handle(string body, bool followUp)
        {
            PortalCommands.Reply r;
            try { r = PortalCommands.ParseReply(body); }
            catch (Exception) { return 0; } // protocol drift — the ordinary phone home still happens, say nothing local
            // A reply that is not ok changes nothing, not even the acknowledgements.
            if (!r.Ok) return 0;

            // Every command is applied here, left to right; the results are written after them.
            List<PortalResult> fresh = new List<PortalResult>();
            int applied = 0;
            bool unlocked = false;
            foreach (PortalCommand c in r.Commands)
            {
                PortalResult res;
                try { res = Apply(c); }
                catch (Exception x) { Store.Log("portal command " + c.Type + ": " + x.Message); res = new PortalResult { Id = c.Id, Type = c.Type, State = "failed", Detail = x.GetType().Name }; }
                if (res != null)
                {
                    if (res.State == "applied")
                    {
                        applied++;
                        // Only an applied key turns the follow-up into an "activated" phone home.
                        if (c.Type == "key") unlocked = true;
                    }
                    fresh.Add(res);
                }
            }

            // Drop what the server acknowledged, then add the new results.
            lock (Gate)
            {
                // Re-reading inside the gate and saving in one step keeps a concurrent pass from
                // losing results.
                List<PortalResult> stored = PortalCommands.DropAcked(Pending(), r.Ack);
                foreach (PortalResult f in fresh) stored = PortalCommands.AddResult(stored, f);
                SavePending(stored);
            }

            if (applied > 0)
            {
                // The cached tier is forgotten after anything applied, since a key, extension or
                // block can change it.
                License.ForgetTier();
                EventHandler ev = Changed;
                if (ev != null) { try { ev(null, EventArgs.Empty); } catch (Exception x) { Store.Log(x); } }
            }

            // One follow-up phone home carries the new results.
            if (fresh.Count > 0 & followUp && !NoFollowUp)
                PhoneHome.SendAsync(unlocked ? "activated" : "ping", false);
            return applied;
        }

        /// <summary>
        /// Apply one command and return its result, or null when nothing should be answered
        /// (an unknown command, or the trial extension server could not be reached).
        /// </summary>
        internal static PortalResult Apply(PortalCommand c)
        {
            PortalResult res = new PortalResult { Id = c.Id, Type = c.Type };
            if (Store.CloudMode) { res.State = "skipped"; res.Detail = "cloud mode"; return res; }
            // The request code is taken once and used to unwrap the key for this machine.
            string code = License.RequestCode();
            if (c.Type == "key")
            {
                string key = LicenseKeys.UnwrapCommandKey(code, c.Id, c.Wrapped);
                LicenseTier tier;
                if (key.Length == 0 || !License.ValidateKey(key, out tier))
                {
                    res.State = "refused"; res.Detail = "not a key for this machine"; return res;
                }
                // A key already active is answered "already", not applied again, so a re-sent
                // command stays idempotent.
                if (License.ActivatedKey() == LicenseKeys.Grouped(key)) // replay after an ack the server lost
                {
                    res.State = "already"; res.Detail = LicenseKeys.TierCode(tier); return res;
                }
                if (!License.Activate(key))
                {
                    res.State = "refused"; res.Detail = "not a key for this machine"; return res;
                }
                Store.Log("portal: activated from the portal (" + LicenseKeys.TierCode(tier) + ")");
                res.State = "applied"; res.Detail = LicenseKeys.TierCode(tier);
                LastMessage = L.T("portal_activated", License.TierName(tier));
                return res;
            }
            if (c.Type == "ext")
            {
                // A licensed till skips trial extensions.
                if (License.Current().Mode == LicenseMode.Licensed) { res.State = "skipped"; res.Detail = "licensed"; return res; }
                ExtensionOutcome e = TrialExtensionClient.Activate(c.Code);
                // Returning null leaves nothing stored for this command, so the server can send it
                // again.
                if (e.Offline) return null; // nothing was answered — the server re-sends next round
                if (!e.Ok) { res.State = "failed"; res.Detail = e.Message; return res; }
                res.State = e.Applied == License.ExtensionApply.Already ? "already" : "applied";
                res.Detail = PortalCommands.TrialUntilUtc(License.Current());
                if (res.State == "applied") LastMessage = L.T("portal_extended", e.Message);
                return res;
            }
            if (c.Type == "block" || c.Type == "unblock")
            {
                TillCommand.Payload payload;
                TillCommand.Outcome outcome = License.ApplyCommand(c.Token, out payload);
                res.State = outcome == TillCommand.Outcome.Applied ? "applied"
                          : outcome == TillCommand.Outcome.AlreadyApplied ? "already"
                          : outcome == TillCommand.Outcome.Stale ? "stale"
                          : "refused";
                res.Detail = payload != null ? payload.Nonce : "";
                return res;
            }
            if (c.Type == "upload_settings") return SettingsMoveLocal.Upload(c);
            if (c.Type == "settings") return SettingsMoveLocal.Apply(c);
            // An unknown type gets no result and is not stored.
            return null; // a command this build does not know — not answered
        }
    }
}
