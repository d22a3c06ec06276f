using System;
using System.IO;
using System.Net;

namespace ZalteRio
{
    /// <summary>
    /// The guide page that explains an error: BrandPack.HelpBaseUrl + "/errors/" + the error's
    /// key. No page ("") when the brand has no guide. Error boxes open only addresses that
    /// BrandPack.IsHelpErrorUrl accepts, which these are.
    /// </summary>
    public static class ErrorHelp
    {
        /// <summary>The page for an error key ("lic_ext_offline", a server's error code...).</summary>
        public static string UrlOfKey(string key)
        {
            string b = BrandPack.HelpBaseUrl.TrimEnd('/');
            string k = Slug(key);
            if (b.Length == 0 || k.Length == 0) return "";
            return b + "/errors/" + k;
        }

        /// <summary>The page for an exception: the help address a cloud error carries, else its
        /// code, else the kind of failure; "" when there is none.</summary>
        public static string UrlOf(Exception ex)
        {
            if (ex == null) return "";
            var c = ex as CloudException;
            if (c != null)
            {
                if (BrandPack.IsHelpErrorUrl(c.HelpUrl)) return c.HelpUrl.Trim();
                if (!string.IsNullOrEmpty(c.Code)) return UrlOfKey("cloud_" + c.Code);
            }
            var w = ex as WebException;
            if (w != null)
            {
                switch (CatalogReach.Kind(w.Status))
                {
                    case NetFailure.NoConnection: return UrlOfKey("net_offline");
                    case NetFailure.Timeout: return UrlOfKey("net_timeout");
                    case NetFailure.SecureChannel: return UrlOfKey("net_tls");
                    case NetFailure.ConnectionLost: return UrlOfKey("net_lost");
                    default: return UrlOfKey("net_error");
                }
            }
            if (ex is UnauthorizedAccessException) return UrlOfKey("file_access");
            if (ex is IOException) return UrlOfKey("file_io");
            if (ex.InnerException != null) return UrlOf(ex.InnerException);
            return "";
        }

        /// <summary>A key as a path segment: lower-case letters, digits, "_" and "-".</summary>
        static string Slug(string key)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in (key ?? "").Trim().ToLowerInvariant())
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-') sb.Append(ch);
            return sb.ToString();
        }
    }
}
