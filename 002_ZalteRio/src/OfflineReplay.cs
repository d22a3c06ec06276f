using System;

namespace ZalteRio
{
    /// <summary>
    /// Sends the offline queue up, oldest first, each command with its own key and its exact
    /// bytes, so a command that had reached the server before is answered with the stored
    /// result and never booked twice. The pass stops at the first trouble that concerns the
    /// whole line (no answer, read-only, the till refused, asked to wait); a command the server
    /// refuses for good is set aside and the pass ends so the caller can go again.
    /// </summary>
    public static class OfflineReplay
    {
        /// <summary>Server-side failures of one command before it is set aside.</summary>
        public const int MaxServerFailures = 5;

        public static ReplayResult Run(OfflineQueue queue, CloudClient api, DateTimeOffset now, Action<OfflineCommand, object> done)
        {
            ReplayResult r = new ReplayResult();
            if (queue == null || api == null) return r;
            while (true)
            {
                OfflineCommand cmd = queue.First();
                if (cmd == null) { r.Stop = ReplayStop.Done; return r; }
                object answer;
                try
                {
                    answer = api.CallWithKey("POST", cmd.Path, cmd.Body, cmd.Key);
                }
                catch (CloudException ex)
                {
                    r.Error = ex;
                    if (ex.Network)
                    {
                        // The bytes may have left: the command stays first, marked, and goes again
                        // under the same key.
                        queue.MarkUnanswered(cmd);
                        r.Stop = ReplayStop.Network;
                        return r;
                    }
                    if (ex.ServerSide)
                    {
                        if (queue.NoteServerFailure(cmd) >= MaxServerFailures)
                        {
                            queue.SetAside(cmd, "server", ex.Text, Stamps.Iso(now));
                            r.SetAside.Add(cmd);
                            continue;
                        }
                        r.Stop = ReplayStop.Network;
                        return r;
                    }
                    switch (Classify(ex))
                    {
                        case ReplayStop.ReadOnly: r.Stop = ReplayStop.ReadOnly; return r;
                        case ReplayStop.Authentication: r.Stop = ReplayStop.Authentication; return r;
                        case ReplayStop.Pause: r.Stop = ReplayStop.Pause; return r;
                    }
                    queue.SetAside(cmd, ex.Code, ex.Text, Stamps.Iso(now));
                    r.Failed = cmd;
                    r.Stop = ReplayStop.Rejected;
                    return r;
                }
                queue.MarkDone(cmd, JsonText.Long(answer, "no"), Stamps.Iso(now));
                r.Done++;
                if (done != null)
                {
                    try { done(cmd, answer); }
                    catch (Exception e) { Store.Log("offline replay: " + e.Message); }
                }
            }
        }

        /// <summary>
        /// What a refusal means for the queue: read-only (the subscription), the till itself
        /// refused (401, or a 403 about the device), a wait (408, 423, 425, 429, busy), or — for
        /// anything else — a refusal of this one command (Rejected).
        /// </summary>
        public static ReplayStop Classify(CloudException ex)
        {
            if (ex.Code == "readonly") return ReplayStop.ReadOnly;
            if (ex.Status == 401 || ex.Code == "revoked" || ex.Code == "bad_signature" || ex.Code == "clock_skew"
                || ex.Code == "unknown_device") return ReplayStop.Authentication;
            if (ex.Status == 408 || ex.Status == 423 || ex.Status == 425 || ex.Status == 429
                || ex.Code == "busy" || ex.Code == "try_later" || ex.Code == "rate_limited") return ReplayStop.Pause;
            return ReplayStop.Rejected;
        }
    }
}
