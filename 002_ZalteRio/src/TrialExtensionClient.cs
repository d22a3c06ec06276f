using System;
using System.IO;
using System.Net;
using System.Text;

namespace ZalteRio
{
    /// <summary>What came back from an attempt to extend the trial - see TrialExtensionClient.Activate.</summary>
    public sealed class ExtensionOutcome
    {
        public bool Ok;
        public string Message = "";
        public bool Offline;
        public string Help;
        public DateTime NewEnd;
        public License.ExtensionApply Applied;   // what the token actually did to the device when one was given
    }

    /// <summary>
    /// Extends this device's trial, in two ways, both ending in a token applied to the license.
    ///
    /// ONLINE: the code is sent to the server and a token comes back. No token = no extension.
    /// </summary>
    /// <remarks>
    /// OFFLINE: a signed token is pasted in and applied - ApplyToken.
    ///
    /// The reply is read with JsonText.
    /// </remarks>
    public static class TrialExtensionClient
    {
        /// <summary>Used instead of TrialExtension.ApiBase when set.</summary>
        internal static string BaseUrl;

        /// <summary>One box, both forms: a code to activate online or a token to apply.</summary>
        public static ExtensionOutcome Submit(string typed)
        {
            // A token is applied and never falls through to the online way.
            if (TrialExtension.LooksLikeToken(typed)) return ApplyToken(typed);
            ExtensionOutcome r = Activate(typed);
            // Both a lost network and a general server failure add a pointer to the offline way.
            if (!r.Ok && (r.Offline || r.Message == L.T("lic_ext_server")))
                r.Message = r.Message + " " + L.T("lic_ext_ask_offline");   // point to the offline way too
            return r;
        }

        /// <summary>A pasted token, the offline way.</summary>
        internal static ExtensionOutcome ApplyToken(string pasted)
        {
            ExtensionOutcome r = new ExtensionOutcome();
            if (!TrialExtension.Configured) { r.Message = L.T("lic_ext_not_ready"); return r; }
            DateTime end; int days;
            License.ExtensionApply how = License.ApplyExtension(TrialExtension.CleanToken(pasted), out end, out days);
            r.Applied = how;
            // A refused token stops here, before the license mode is checked.
            if (how == License.ExtensionApply.Refused) { r.Message = L.T("lic_ext_token_bad"); return r; }
            // A token that was accepted but leaves the license expired is reported as too old, not
            // as a success.
            if (License.Current().Mode == LicenseMode.Expired) { r.Message = L.T("lic_ext_token_old"); return r; }
            r.Ok = true; r.NewEnd = end;
            r.Message = how == License.ExtensionApply.Already
                ? L.T("lic_ext_already", Ltr(Day(end)))
                : L.T("lic_ext_done", days, Ltr(Day(end)));
            return r;
        }

        public static ExtensionOutcome Activate(string typedCode)
        {
            ExtensionOutcome r = new ExtensionOutcome();
            string digits = TrialExtension.ParseCode(typedCode);
            if (digits == null) { r.Message = L.T("lic_ext_bad_format"); r.Help = ErrorHelp.UrlOfKey("lic_ext_bad_format"); return r; }
            if (!TrialExtension.Configured) { r.Message = L.T("lic_ext_not_ready"); r.Help = ErrorHelp.UrlOfKey("lic_ext_not_ready"); return r; }

            bool avail = true;
            try { avail = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); } catch { }
            // The check for a network runs before anything is posted; if the check itself throws,
            // the post is tried anyway.
            if (!avail) { r.Offline = true; r.Message = L.T("lic_ext_offline"); r.Help = ErrorHelp.UrlOfKey("lic_ext_offline"); return r; }

            string body = "{\"request_code\":" + PhoneHome.Q(License.RequestCode()) +
                          ",\"code\":" + PhoneHome.Q(TrialExtension.FormatCode(digits)) +
                          ",\"version\":" + PhoneHome.Q(WebServer.Version) + "}";
            int status; string resp;
            try { resp = Post((BaseUrl ?? TrialExtension.ApiBase).TrimEnd('/') + "/v1/desktop/trial-extension/activate", body, out status); }
            catch (WebException ex)
            {
                Store.Log("trial extension: " + ex.Status + " " + ex.Message);
                // Only failures to reach the server count as offline; other failures are shown as
                // server errors.
                r.Offline = IsOffline(ex.Status);
                r.Message = L.T(r.Offline ? "lic_ext_offline" : "lic_ext_server");
                r.Help = ErrorHelp.UrlOfKey(r.Offline ? "lic_ext_offline" : "lic_ext_server");
                return r;
            }
            catch (Exception ex) { Store.Log("trial extension: " + ex.Message); r.Message = L.T("lic_ext_server"); r.Help = ErrorHelp.UrlOfKey("lic_ext_server"); return r; }

            object top = null;
            // A body that is not JSON leaves top null; the getters below then give empty strings
            // and the generic message is used.
            try { top = JsonText.Parse(resp); } catch { }
            if (status != 200)
            {
                // The server's own message, in the screen's language.
                object er = JsonText.Get(top, "error");
                string msg = JsonText.Str(er, L.IsArabic ? "message_ar" : "message_en");
                Store.Log("trial extension refused: " + status + " " + JsonText.Str(er, "code"));
                r.Message = msg.Length > 0 ? msg : L.T("lic_ext_server");
                // An offered help page is taken only when it is a help URL of ours; otherwise the code's own page.
                string help = JsonText.Str(er, "help");
                string code = JsonText.Str(er, "code");
                // A help link from the server is used only if BrandPack approves it; otherwise the
                // page for the error code is used, or the generic server page.
                r.Help = BrandPack.IsHelpErrorUrl(help) ? help
                    : ErrorHelp.UrlOfKey(code.Length > 0 ? code : "lic_ext_server");
                return r;
            }

            DateTime end; int days;
            License.ExtensionApply how = License.ApplyExtension(JsonText.Str(top, "token"), out end, out days);
            r.Applied = how;
            if (how == License.ExtensionApply.Refused) { r.Message = L.T("lic_ext_refused"); r.Help = ErrorHelp.UrlOfKey("lic_ext_refused"); return r; }

            r.Ok = true; r.NewEnd = end;
            r.Message = how == License.ExtensionApply.Already
                ? L.T("lic_ext_already", Ltr(Day(end)))
                : L.T("lic_ext_done", days, Ltr(Day(end)));
            return r;
        }

        /// <summary>Wraps text as a left-to-right embedding.</summary>
        public static string Ltr(string s) { return "\u202A" + s + "\u202C"; }

        /// <summary>
        /// The end day of a trial, as shown on screen.
        /// </summary>
        public static string Day(DateTime end)
        {
            // The plain hyphen is swapped for U+2011 so a line never breaks inside the date.
            return Fmt.DateTimeShown(end).Replace('-', '‑');   // a non-breaking dash: the line never breaks inside the day
        }

        public static bool IsOffline(WebExceptionStatus s)
        {
            return s == WebExceptionStatus.NameResolutionFailure || s == WebExceptionStatus.ConnectFailure
                || s == WebExceptionStatus.Timeout || s == WebExceptionStatus.ProxyNameResolutionFailure
                || s == WebExceptionStatus.SendFailure || s == WebExceptionStatus.ConnectionClosed
                || s == WebExceptionStatus.KeepAliveFailure || s == WebExceptionStatus.RequestCanceled
                || s == WebExceptionStatus.PipelineFailure;
        }

        internal static string Post(string url, string json, out int status)
        {
            WebDiag.EnableTls12();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json; charset=utf-8"; req.Accept = "application/json";
            req.Timeout = 15000; req.ReadWriteTimeout = 15000; req.UserAgent = BrandPack.UserAgent(WebServer.Version);
            byte[] b = Encoding.UTF8.GetBytes(json); req.ContentLength = b.Length;
            HttpWebResponse resp;
            try
            {
                using (Stream o = req.GetRequestStream()) o.Write(b, 0, b.Length);
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            { status = (int)resp.StatusCode; return sr.ReadToEnd(); }
        }
    }
}
