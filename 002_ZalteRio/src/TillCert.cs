using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The till certificate. Each till has its own, made self-signed on first use and remembered by its
    /// thumbprint in settings.
    ///
    /// The certificate is made through the CertEnroll COM objects, late-bound: no reference to a COM
    /// library is needed.
    ///
    /// It goes in the per-user store, not the machine one.
    /// </summary>
    public static class TillCert
    {
        private static X509Certificate2 _cached;

        /// <summary>The thumbprint - SHA-256 of the DER, 64 lower-case hex characters.</summary>
        public static string Fingerprint(X509Certificate2 c)
        {
            // The hash is taken over the whole DER, so it differs from
            // X509Certificate2.Thumbprint, which Load stores and which is SHA-1 upper-case hex.
            using (SHA256 h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(c.RawData);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in d) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>This till's own certificate, making one on first use or when it is within 30 days of expiry.</summary>
        public static X509Certificate2 Load(out string error)
        {
            error = "";
            try
            {
                // The 30-day margin matches the check below, so a cached certificate is dropped at
                // the same moment a stored one would be replaced.
                if (_cached != null && _cached.NotAfter > DateTime.Now.AddDays(30)) return _cached;
                string thumb = Store.Settings.Get("till_cert_thumb", "").Trim();
                // An empty setting means no certificate yet; FromStore is not asked with an empty
                // thumbprint.
                X509Certificate2 c = thumb.Length > 0 ? Certs.FromStore(thumb) : null;
                // A certificate without its private key is no use for the link, so it is replaced
                // just like one near expiry.
                if (c == null || !c.HasPrivateKey || c.NotAfter < DateTime.Now.AddDays(30))
                {
                    // A new one, valid for ten years.
                    c = Create();
                    Store.Settings.Set("till_cert_thumb", c.Thumbprint);
                    // A failed save is only logged: the new certificate is still used this
                    // session, but a later start may not find the thumbprint and make another.
                    try { Store.Settings.Save(); } catch (Exception e) { Store.Log(e); }
                    Store.Log("till link: made a new certificate " + c.Thumbprint);
                }
                _cached = c;
                return c;
            }
            catch (Exception ex)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                error = ex.Message;
                Store.Log("till cert: " + ex.Message);
                return null;
            }
        }

        // ---------------------------------------------------------------------------------------
        // The COM objects, late-bound.
        // ---------------------------------------------------------------------------------------
        private static object Com(string progId)
        {
            // The second argument makes a missing ProgID throw here rather than pass a null type
            // on.
            return Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
        }

        private static void Set(object o, string prop, object value)
        {
            o.GetType().InvokeMember(prop, System.Reflection.BindingFlags.SetProperty, null, o, new[] { value });
        }

        private static object Call(object o, string method, params object[] args)
        {
            return o.GetType().InvokeMember(method, System.Reflection.BindingFlags.InvokeMethod, null, o, args);
        }

        private static X509Certificate2 Create()
        {
            object key = Com("X509Enrollment.CX509PrivateKey");
            Set(key, "ProviderName", "Microsoft Enhanced RSA and AES Cryptographic Provider");
            // Key spec 1 lets the key be used for key exchange as well as signing, which the
            // enhanced RSA and AES provider needs for TLS.
            Set(key, "KeySpec", 1);          // AT_KEYEXCHANGE
            Set(key, "Length", 2048);
            // False keeps the key in the current user's profile, matching the per-user store the
            // certificate goes in.
            Set(key, "MachineContext", false);
            Set(key, "ExportPolicy", 1);
            Call(key, "Create");

            object name = Com("X509Enrollment.CX500DistinguishedName");
            // Commas are replaced because a comma in the machine name would start a new element of
            // the distinguished name.
            Call(name, "Encode", "CN=" + BrandPack.Name + " Till " + Environment.MachineName.Replace(',', ' '), 0);

            object req = Com("X509Enrollment.CX509CertificateRequestCertificate");
            // The final empty string is the optional template name: none is used for a self-signed
            // request.
            Call(req, "InitializeFromPrivateKey", 1, key, "");   // 1 = user context
            Set(req, "Subject", name);
            Set(req, "Issuer", name);                      // self-signed
            // A start one day back keeps the certificate valid on a peer whose clock runs a little
            // behind.
            Set(req, "NotBefore", DateTime.Now.AddDays(-1));
            Set(req, "NotAfter", DateTime.Now.AddYears(10));

            object alg = Com("X509Enrollment.CObjectId");
            Call(alg, "InitializeFromValue", "2.16.840.1.101.3.4.2.1");   // sha256
            Set(req, "HashAlgorithm", alg);
            Call(req, "Encode");

            object enroll = Com("X509Enrollment.CX509Enrollment");
            Call(enroll, "InitializeFromRequest", req);
            Set(enroll, "CertificateFriendlyName", BrandPack.Name + " Till");
            // Argument 1 asks for base64 output, which InstallResponse and the Convert call below
            // both read.
            string b64 = (string)Call(enroll, "CreateRequest", 1);
            // Argument 2 lets an untrusted, self-signed response be installed; 1 again says the
            // data is base64 and the empty string is a blank password.
            Call(enroll, "InstallResponse", 2, b64, 1, "");

            // The installed copy is read back from the store, where it carries its private key.
            X509Certificate2 made = new X509Certificate2(Convert.FromBase64String(b64));
            // The certificate parsed from b64 has no private key attached, so the copy installed
            // in the store is the one returned.
            X509Certificate2 got = Certs.FromStore(made.Thumbprint);
            if (got == null || !got.HasPrivateKey) throw new Exception("certificate not in the store after enrollment");
            return got;
        }
    }
}
