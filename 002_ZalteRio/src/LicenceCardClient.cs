using System;
using System.Net.NetworkInformation;
using System.Windows.Forms;

namespace ZalteRio {
    // The result of redeeming a licence card, ready to be shown to the owner.
    public sealed class CardOutcome {
        public bool Ok;
        public bool Offline;
        public LicenseTier Tier;
        public string Message = "";
        // The payment's serial, kept whatever the outcome: a refusal names it.
        public string Serial = "";
    }

    public static class LicenceCardClient {
        // When set, used instead of the trial-extension API base.
        internal static string BaseUrl;

        // The vendor's site host, shown without its scheme.
        public static string HelpHost {
            get { string u = BrandPack.AppUrl.TrimEnd('/'); int i = u.IndexOf("://", StringComparison.Ordinal); return i < 0 ? u : u.Substring(i + 3); }
        }

        // Checks the typed card locally, so common mistypes are reported without a network call.
        public static string LocalProblem(string typed) {
            LicenceCard.Problem why;
            // Null means the card parsed; any other problem falls through to the generic mistype
            // message.
            if (LicenceCard.Parse(typed, out why) != null) return null;
            switch (why) {
                case LicenceCard.Problem.Empty: return L.T("lic_card_empty");
                case LicenceCard.Problem.TooShort: return L.T("lic_card_short");
                case LicenceCard.Problem.TooLong: return L.T("lic_card_long");
                case LicenceCard.Problem.NotBase32: return L.T("lic_card_badchar");
                default: return L.T("lic_card_typo");
            }
        }

        // Every failure, offline included, ends as a message for the owner; nothing is
        // activated unless the returned key validates.
        public static CardOutcome Redeem(string typed) {
            CardOutcome r = new CardOutcome();
            string check = LocalProblem(typed);
            // A card that fails the local check never reaches the network or the machine's request
            // code.
            if (check != null) { r.Message = check; return r; }
            string card = LicenceCard.Parse(typed);

            bool online = true;
            // If the availability check throws, the call is attempted anyway and the outcome
            // decides.
            try { online = NetworkInterface.GetIsNetworkAvailable(); } catch (Exception) { }
            if (!online) { r.Offline = true; r.Message = L.T("lic_card_offline", "+1 555 555 0100", HelpHost); return r; }

            string body = "{\"request_code\":" + PhoneHome.Q(License.RequestCode())
                + ",\"card\":" + PhoneHome.Q(LicenceCard.Format(card))
                + ",\"version\":" + PhoneHome.Q(WebServer.Version) + "}";
            // The parsed card is dropped once it is in the request body; the body is dropped in
            // the finally, whatever the outcome.
            card = null;

            int status; string text;
            try {
                text = TrialExtensionClient.Post((BaseUrl ?? TrialExtension.ApiBase).TrimEnd('/') + "/v1/desktop/licence-card/redeem", body, out status);
            } catch (System.Net.WebException we) {
                // Offline is expected and ordinary, so it is not logged as a fault.
                Store.Log("licence card: " + we.Status + " " + we.Message);
                // Only offline statuses are marked Offline; other web errors read as a server
                // problem.
                r.Offline = TrialExtensionClient.IsOffline(we.Status);
                r.Message = r.Offline ? L.T("lic_card_offline", "+1 555 555 0100", HelpHost) : L.T("lic_card_server", "+1 555 555 0100");
                return r;
            } catch (Exception ex) { Store.Log("licence card: " + ex.Message); r.Message = L.T("lic_card_server", "+1 555 555 0100"); return r; }
            finally { body = null; }

            object obj = null;
            // A body that is not JSON leaves obj null, which reads as empty strings below.
            try { obj = JsonText.Parse(text); } catch (Exception) { }
            // The server's own message is preferred in the owner's language; without one, the
            // generic server text is shown.
            if (status != 200) {
                object err = JsonText.Get(obj, "error");
                string why = JsonText.Str(err, L.IsArabic ? "message_ar" : "message_en");
                Store.Log("licence card refused: " + status + " " + JsonText.Str(err, "code"));
                r.Message = why.Length > 0 ? why : L.T("lic_card_server", "+1 555 555 0100");
                return r;
            }

            string key = JsonText.Str(obj, "key");
            r.Serial = JsonText.Str(obj, "serial");
            // An empty key is refused before activation is tried.
            if (key.Length == 0 || !License.Activate(key)) {
                // The answer did not convert into a key, so nothing here has changed; the serial is all the owner gets for the call.
                Store.Log("licence card: the answer's key did not validate (" + r.Serial + ")");
                r.Message = L.T("lic_card_bad_key", "+1 555 555 0100");
                return r;
            }

            Store.Log("license: activated with licence card " + r.Serial);
            // The tier is read back from the licence just activated, not from the answer.
            r.Ok = true; r.Tier = License.Current().Tier; r.Message = L.T("lic_card_done", License.TierName(r.Tier));
            return r;
        }
    }
}
