using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// How a request to the shared catalogue ended, and what to tell the owner: the state, a
    /// short code for the reason ("offline", "timeout", "lost", "tls", "network", "server",
    /// "busy", "refused", "missing", "bad", "upload", "not_shared", "share_stopped", "share_off",
    /// "error"), whether trying again later can help, and how long the server asked to wait.
    /// </summary>
    public sealed class CatalogAnswer
    {
        public CatalogState State = CatalogState.Unset;
        public string Code = "";
        public bool Retry;
        /// <summary>Seconds the server asked to wait (Retry-After); 0 when it did not say.</summary>
        public int RetryAfter;

        public static CatalogAnswer Of(CatalogState state)
        {
            return new CatalogAnswer { State = state, Code = DefaultCode(state) };
        }

        static string DefaultCode(CatalogState s)
        {
            switch (s)
            {
                case CatalogState.NotShared: return "not_shared";
                case CatalogState.ShareStopped: return "share_stopped";
                case CatalogState.ShareOff: return "share_off";
                case CatalogState.Error: return "error";
                case CatalogState.Failed: return "bad";
                default: return "";
            }
        }

        public bool Ok { get { return State == CatalogState.Ok; } }

        /// <summary>True when the same request may work later (no network, a busy or failing server).</summary>
        public bool CanRetry { get { return Retry || (State == CatalogState.Failed && Code != "bad" && Code != "refused" && Code != "missing"); } }

        /// <summary>The reason in the owner's words; the support number and this machine's
        /// request code go in for the reasons support has to look at.</summary>
        public string Message(string supportPhone, string requestCode)
        {
            if (State == CatalogState.Ok) return "";
            if (State == CatalogState.Cancelled) return L.T("catalog_ans_cancelled");
            string code = Code.Length > 0 ? Code : "error";
            string text = L.T("catalog_ans_" + code, supportPhone ?? "", requestCode ?? "");
            if (RetryAfter > 0) text += " " + L.T("catalog_ans_wait", (RetryAfter + 59) / 60);
            return text;
        }

        public override string ToString()
        {
            return State + (Code.Length > 0 ? " (" + Code + ")" : "") + (RetryAfter > 0 ? " retry after " + RetryAfter.ToString(CultureInfo.InvariantCulture) + " s" : "");
        }
    }
}
