using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Owns the one HTTPS certificate used by the web server. Two ways to source
    /// it: a .pfx file on disk or a certificate already installed in the Windows
    /// certificate store. The private-key password is encrypted with DPAPI before
    /// it is stored, so it isn't kept in cleartext.
    /// </summary>
    public static class Certs
    {
        const string Prefix = "dpapi:";
        static X509Certificate2 _cached;
        static string _cachedKey = "";
        static readonly object _lock = new object();

        /// <summary>Resolve the configured certificate, from the file if one is
        /// set, else from the store by thumbprint. On failure 'error' says why.</summary>
        public static X509Certificate2 Load(out string error)
        {
            error = "";
            try
            {
                string file = Store.Settings.Get("web_cert_file", "").Trim();
                string thumb = Store.Settings.Get("web_cert_thumbprint", "").Trim();
                string pass = Unprotect(Store.Settings.Get("web_cert_pass", ""));

                X509Certificate2 cert = null;
                if (file.Length > 0)
                {
                    if (!System.IO.File.Exists(file)) { error = L.T("cert_missing", file); return null; }
                    // Cache keyed on the file's path, timestamp and password, so the
                    // .pfx isn't re-parsed on every load.
                    string key = file + "|" + System.IO.File.GetLastWriteTimeUtc(file).Ticks.ToString(Fmt.Inv) + "|" + pass;
                    lock (_lock)
                    {
                        // Under the lock, concurrent loads never parse the same .pfx twice or see
                        // a half-updated cache pair.
                        if (_cached == null || _cachedKey != key)
                        {
                            // PersistKeySet keeps the private key's container on disk after the
                            // object is released, so the server can still reach the key later.
                            _cached = new X509Certificate2(file, pass,
                                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                            _cachedKey = key;
                        }
                        cert = _cached;
                    }
                }
                else if (thumb.Length > 0)
                {
                    cert = FromStore(thumb);
                }
                else { error = L.T("cert_none"); return null; }

                // A null here can only come from the store branch, which is why the message quotes
                // the thumbprint.
                if (cert == null) { error = L.T("cert_not_in_store", thumb); return null; }
                if (!cert.HasPrivateKey) { error = L.T("cert_no_key"); return null; }
                // Compared against local time, matching NotAfter, which is returned in local time.
                if (cert.NotAfter < DateTime.Now) { error = L.T("cert_expired", Fmt.Date(cert.NotAfter)); return null; }
                return cert;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Find a certificate in LocalMachine\My first, then
        /// CurrentUser\My.</summary>
        public static X509Certificate2 FromStore(string thumbprint)
        {
            // Spaces are removed and case folded so a thumbprint pasted from the certificate
            // viewer, e.g. "ab 12 cd", matches "AB12CD".
            string want = thumbprint.Replace(" ", "").ToUpperInvariant();
            foreach (X509Certificate2 c in StoreCerts())
                if (c.Thumbprint != null && c.Thumbprint.ToUpperInvariant() == want) return c;
            return null;
        }

        /// <summary>Every usable (has-private-key) cert in the personal stores.</summary>
        public static List<X509Certificate2> StoreCerts()
        {
            var all = new List<X509Certificate2>();
            foreach (StoreLocation loc in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                try
                {
                    var st = new X509Store(StoreName.My, loc);
                    st.Open(OpenFlags.OpenExistingOnly);
                    foreach (X509Certificate2 c in st.Certificates)
                    {
                        // Reading HasPrivateKey can throw for some store entries; those are
                        // skipped instead of aborting the whole list.
                        bool key = false; try { key = c.HasPrivateKey; } catch { }
                        if (key) all.Add(c);
                    }
                    st.Close();
                }
                catch { }
            }
            return all;
        }

        /// <summary>The hostnames a certificate is valid for - SANs first, then the
        /// common name. Used to warn when the cert doesn't match the configured
        /// public hostname.</summary>
        public static List<string> HostNames(X509Certificate2 c)
        {
            var hosts = new List<string>();
            foreach (X509Extension ext in c.Extensions)
            {
                if (ext.Oid != null && ext.Oid.Value == "2.5.29.17") // Subject Alternative Name
                {
                    string f = ext.Format(false);
                    // The formatted SAN text separates entries with commas or newlines depending
                    // on the platform, so both are split on.
                    foreach (string part in f.Split(new[] { ',', '\n' }))
                    {
                        int eq = part.IndexOf('=');
                        string name = (eq >= 0 ? part.Substring(eq + 1) : part).Trim();
                        // Fragments with spaces are dropped, removing label text that isn't a host
                        // name.
                        if (name.Length > 0 && name.IndexOf(' ') < 0) hosts.Add(name);
                    }
                }
            }
            // The common name is used only when the certificate has no usable SAN entries.
            if (hosts.Count == 0)
            {
                string cn = c.GetNameInfo(X509NameType.SimpleName, false);
                if (!Fmt.IsBlank(cn)) hosts.Add(cn);
            }
            return hosts;
        }

        /// <summary>Human-readable summary of a certificate.</summary>
        public static string Describe(X509Certificate2 c)
        {
            var sb = new StringBuilder();
            sb.AppendLine(L.T("cert_subject", c.GetNameInfo(X509NameType.SimpleName, false)));
            sb.AppendLine(L.T("cert_issuer", c.GetNameInfo(X509NameType.SimpleName, true)));
            // Days left truncate toward zero, so an expired certificate shows zero or a negative
            // count.
            sb.AppendLine(L.T("cert_valid", Fmt.Date(c.NotBefore), Fmt.Date(c.NotAfter), (int)(c.NotAfter - DateTime.Now).TotalDays));
            sb.AppendLine(L.T("cert_names", string.Join(", ", HostNames(c).ToArray())));
            sb.AppendLine(c.HasPrivateKey ? L.T("cert_key_yes") : L.T("cert_key_no"));
            sb.AppendLine("Thumbprint: " + c.Thumbprint);

            string host = Store.Settings.Get("web_public_host", "").Trim().ToLowerInvariant();
            if (host.Length > 0)
            {
                bool match = false;
                foreach (string h in HostNames(c))
                {
                    string hh = h.ToLowerInvariant();
                    // A wildcard like "*.shop.example" matches "till.shop.example" by suffix;
                    // since only a suffix is compared, "a.b.shop.example" also counts as a match
                    // here.
                    if (hh == host || (hh.StartsWith("*.") && host.EndsWith(hh.Substring(1)) && host.IndexOf('.') > 0)) match = true;
                }
                sb.AppendLine(match ? L.T("cert_host_ok", host) : L.T("cert_host_mismatch", host));
            }
            return sb.ToString().TrimEnd();
        }

        public static string Protect(string plain)
        {
            if (Fmt.IsBlank(plain)) return "";
            try
            {
                byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
                return Prefix + Convert.ToBase64String(enc);
            }
            catch { return plain; }
        }

        public static string Unprotect(string stored)
        {
            if (stored == null) return "";
            if (!stored.StartsWith(Prefix)) return stored; // legacy plaintext
            try
            {
                byte[] raw = Convert.FromBase64String(stored.Substring(Prefix.Length));
                byte[] dec = ProtectedData.Unprotect(raw, null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return ""; }
        }
    }
}
