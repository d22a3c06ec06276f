using System;
using System.Net;

namespace ZalteRio
{
    /// <summary>
    /// Turns what happened to a catalogue request into a CatalogAnswer, and runs a request
    /// with the one retry the server may ask for: when it answers that this shop's own list is
    /// not shared yet and the owner allows sharing, the list is sent once and the request asked
    /// again.
    /// </summary>
    public static class CatalogReach
    {
        /// <summary>Sends this shop's list to the server once; false with the reason when it failed.</summary>
        public delegate bool UploadFn(out string error);

        /// <summary>The address of the short reachability check; "" when no server is set.</summary>
        public static string CheckUrl(string apiUrl)
        {
            string a = (apiUrl ?? "").Trim();
            if (a.Length == 0) return "";
            return a + (a.IndexOf('?') >= 0 ? "&" : "?") + "op=catalog_check";
        }

        /// <summary>The kind of failure a WebException status names.</summary>
        public static NetFailure Kind(WebExceptionStatus s)
        {
            switch (s)
            {
                case WebExceptionStatus.Success:
                case WebExceptionStatus.ProtocolError:
                    return NetFailure.None;
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                    return NetFailure.NoConnection;
                case WebExceptionStatus.Timeout:
                    return NetFailure.Timeout;
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.PipelineFailure:
                    return NetFailure.ConnectionLost;
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return NetFailure.SecureChannel;
                default:
                    return NetFailure.Unknown;
            }
        }

        /// <summary>
        /// A request that got no answer. <paramref name="up"/> is whether this PC has a network,
        /// <paramref name="osInternet"/> what Windows says about the internet (null: cannot say).
        /// </summary>
        public static CatalogAnswer FromFailure(NetFailure kind, bool up, bool? osInternet)
        {
            string code;
            if (!up || kind == NetFailure.NoConnection || osInternet == false) code = "offline";
            else if (kind == NetFailure.Timeout) code = "timeout";
            else if (kind == NetFailure.ConnectionLost) code = "lost";
            else if (kind == NetFailure.SecureChannel) code = "tls";
            else code = "network";
            return new CatalogAnswer { State = CatalogState.Failed, Code = code, Retry = true };
        }

        /// <summary>The reachability check's answer: any HTTP status below 500 shows the server is there.</summary>
        public static CatalogAnswer FromCheck(int status, NetFailure failure, bool up, bool? osInternet)
        {
            if (failure != NetFailure.None || status <= 0) return FromFailure(failure == NetFailure.None ? NetFailure.Unknown : failure, up, osInternet);
            if (status >= 500) return new CatalogAnswer { State = CatalogState.Failed, Code = status == 503 ? "busy" : "server", Retry = true };
            return CatalogAnswer.Of(CatalogState.Ok);
        }

        /// <summary>
        /// A download the server answered with another status than 200: the error it names
        /// ({"error":"not_shared"|"share_stopped"|"share_off"|...}) decides, else the status.
        /// </summary>
        public static CatalogAnswer FromHttp(int status, string body, int retryAfterSeconds)
        {
            if (status == 200) return CatalogAnswer.Of(CatalogState.Ok);
            string err = CatalogNet.JsonError(body, "");
            if (err == "not_shared") return CatalogAnswer.Of(CatalogState.NotShared);
            if (err == "share_stopped") return CatalogAnswer.Of(CatalogState.ShareStopped);
            if (err == "share_off") return CatalogAnswer.Of(CatalogState.ShareOff);
            var a = new CatalogAnswer { State = CatalogState.Failed, RetryAfter = Math.Max(0, retryAfterSeconds) };
            if (status == 429 || status == 503) { a.Code = "busy"; a.Retry = true; }
            else if (status >= 500) { a.Code = "server"; a.Retry = true; }
            else if (status == 401 || status == 403) a.Code = "refused";
            else if (status == 404) a.Code = "missing";
            else a.Code = "bad";
            return a;
        }

        /// <summary>
        /// Runs the request; when the server answers NotShared and sharing is allowed, sends this
        /// shop's list once (stage "uploading") and asks again (stage "downloading"). A cancel
        /// between the steps ends with Cancelled.
        /// </summary>
        public static CatalogAnswer GetWithRetry(Func<CatalogAnswer> get, bool sharing, UploadFn upload, Func<bool> cancelled, Action<string> stage)
        {
            if (cancelled != null && cancelled()) return CatalogAnswer.Of(CatalogState.Cancelled);
            CatalogAnswer a = get();
            if (a == null || a.State != CatalogState.NotShared || !sharing || upload == null) return a ?? CatalogAnswer.Of(CatalogState.Error);
            if (cancelled != null && cancelled()) return CatalogAnswer.Of(CatalogState.Cancelled);
            if (stage != null) stage("uploading");
            string error;
            bool sent;
            try { sent = upload(out error); }
            catch (Exception ex) { sent = false; error = ex.Message; }
            if (!sent)
            {
                Store.Log("catalog: sending this shop's list failed: " + error);
                return new CatalogAnswer { State = CatalogState.Failed, Code = "upload", Retry = true };
            }
            if (cancelled != null && cancelled()) return CatalogAnswer.Of(CatalogState.Cancelled);
            if (stage != null) stage("downloading");
            return get() ?? CatalogAnswer.Of(CatalogState.Error);
        }
    }
}
