namespace ZalteRio
{
    /// <summary>A command the cloud refused while the till replayed its offline queue: set aside
    /// in queue-failed.tsv with the server's code and reason, so the rest could go on, until it is
    /// retried from the settings.</summary>
    public class OfflineFailed
    {
        public OfflineCommand Command;
        /// <summary>The server's error code ("validation", "not_found", "conflict", "forbidden"…),
        /// or "server" after repeated server-side failures.</summary>
        public string Code = "";
        /// <summary>The server's own words, kept whole for the tooltip.</summary>
        public string Reason = "";
        /// <summary>When it was set aside (ISO time).</summary>
        public string At = "";

        /// <summary>What went wrong in plain words: the text for the code (offline_fail_&lt;code&gt;),
        /// else the server's reason, else the general sentence.</summary>
        public string Plain()
        {
            string code = (Code ?? "").Trim().ToLowerInvariant();
            if (code.Length > 0 && L.Has("offline_fail_" + code)) return CT.T("offline_fail_" + code);
            if (!Fmt.IsBlank(Reason)) return Reason.Trim();
            return CT.T("offline_fail_other");
        }
    }
}
