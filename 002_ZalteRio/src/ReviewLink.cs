using System;

namespace ZalteRio
{
    /// <summary>The shop's review page (setting review_link): checked when it is saved, added to
    /// shared receipts, and printed on the receipt as a QR code with a line asking for a review.</summary>
    public class ReviewLink
    {
        /// <summary>The address the QR code carries.</summary>
        public string Url = "";
        /// <summary>The line printed with it, in the receipt's language.</summary>
        public string Label = "";

        // A QR code on a receipt stays readable up to about this many characters.
        private const int MaxLength = 300;

        /// <summary>The address as it is kept: "" for none, an https address for a bare
        /// "g.page/r/…" or "www.…", null when it is not a web address at all.</summary>
        public static string Normalize(string raw)
        {
            string s = (raw ?? "").Trim();
            if (s.Length == 0) return "";
            if (s.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"', '<', '>' }) >= 0 || s.Length > MaxLength) return null;
            if (s.IndexOf("://", StringComparison.Ordinal) < 0) s = "https://" + s;
            Uri u;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
            string host = u.Host;
            if (host.Length < 3 || host.IndexOf('.') <= 0 || host.EndsWith(".", StringComparison.Ordinal)) return null;
            return s;
        }

        /// <summary>What the receipt prints for the saved address, in this language; null when the
        /// shop has no review page (or the saved one is not an address).</summary>
        public static ReviewLink ForReceipt(string raw, string locale)
        {
            string url = Normalize(raw);
            if (string.IsNullOrEmpty(url)) return null;
            string label = Fmt.IsBlank(locale) ? L.T("rvw_receipt") : L.For(locale)("rvw_receipt");
            return new ReviewLink { Url = url, Label = label ?? "" };
        }
    }
}
