using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// The desktop's backup on the portal: the catalogue ("products") or a whole backup ("full")
    /// is zipped and sent up, by hand or once a day when automatic; an activated till can take
    /// the last one back into a folder. The same upload of the products is what lets the shop
    /// take part in the shared catalogue (with the owner's consent).
    ///
    /// Settings: cloud_backup (off | products | full), cloud_auto, cloud_catalog_out (kept private, i.e. no consent),
    /// cloud_last (moment of the last attempt) and cloud_last_ok.
    /// </summary>
    public static class CloudBackup
    {
        /// <summary>Automatic upload is on unless the owner turns it off.</summary>
        public const bool DefaultAuto = true;
        /// <summary>Largest package sent or taken back.</summary>
        public const int MaxBytes = 200 << 20;

        internal static string ApiOverride;
        private static readonly object _gate = new object();
        private static volatile bool _running;
        private static DateTime _lastTick = DateTime.MinValue;

        /// <summary>The portal's address (with its query); each call adds "&amp;op=...".</summary>
        public static string Api { get { return ApiOverride ?? PhoneHome.ApiOverride ?? PhoneHome.ApiUrl; } }

        /// <summary>Only where the brand has a portal, and never on a cloud till (the cloud keeps
        /// its data).</summary>
        public static bool Available { get { return (BrandPack.HasPortal || ApiOverride != null || PhoneHome.ApiOverride != null) && !Store.CloudMode; } }

        public static string Mode()
        {
            string m = Store.Settings == null ? "off" : (Store.Settings.Get("cloud_backup", "off") ?? "").Trim().ToLowerInvariant();
            return m == "products" || m == "full" ? m : "off";
        }

        public static bool Auto { get { return Store.Settings != null && Store.Settings.GetBool("cloud_auto", DefaultAuto); } }

        /// <summary>The owner agreed that the catalogue goes into the shared one: cloud_catalog_out is the
        /// "keep my catalogue private" switch, which CatalogAccess.TurnOn clears to share.</summary>
        public static bool Consent { get { return Store.Settings != null && !Store.Settings.GetBool("cloud_catalog_out", false); } }

        /// <summary>A size for people: "850 KB", "12.4 MB".</summary>
        public static string Kb(long bytes)
        {
            if (bytes < 0) bytes = 0;
            if (bytes < 1024L * 1024L) return Math.Max(1L, (bytes + 1023) / 1024).ToString(Fmt.Inv) + " KB";
            return (bytes / (1024m * 1024m)).ToString("0.0", Fmt.Inv) + " MB";
        }

        /// <summary>The line under the buttons: when the last upload ran and whether it worked.</summary>
        public static string LastLine()
        {
            string at = Store.Settings == null ? "" : Store.Settings.Get("cloud_last", "");
            if (Fmt.IsBlank(at)) return L.T("cloud_last_never");
            bool ok = Store.Settings.GetBool("cloud_last_ok", false);
            return L.T(ok ? "cloud_last_ok" : "cloud_last_failed", at);
        }

        // ------------------------------------------------------------ what goes up

        /// <summary>
        /// The settings file as it may leave this machine: every line except the secrets
        /// (passwords, keys, tokens, pins, certificates, cluster and sync secrets) and the keys
        /// that only mean something on this computer's link (till_/link_ identity).
        /// </summary>
        public static string MaskedSettings()
        {
            StringBuilder sb = new StringBuilder();
            if (Store.Settings == null) return "";
            Dictionary<string, string> all = Store.Settings.Snapshot();
            foreach (KeyValuePair<string, string> kv in all)
            {
                if (IsSecret(kv.Key)) continue;
                sb.Append(kv.Key).Append('=').Append(SettingsStore.Line(kv.Value)).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>A key whose value must never leave the machine.</summary>
        public static bool IsSecret(string key)
        {
            string k = (key ?? "").ToLowerInvariant();
            if (k.Contains("pass") || k.Contains("secret") || k.Contains("token") || k.Contains("cert")
                || k.EndsWith("_key") || k.Contains("_key_") || k.EndsWith("_pin") || k == "admin_pin" || k.Contains("pwd"))
                return true;
            return k == "link_cluster_key" || k == "till_peer_fp" || k == "till_cert_thumb" || k == "receipt_block"
                || k == "link_epoch" || k == "till_peers" || k.StartsWith("phone_last") || k == "cloud_last" || k == "cloud_last_ok";
        }

        /// <summary>The package: a zip of products.txt (products), or of a fresh backup folder
        /// (full). The folder's own name travels in the zip so a restore recreates it.</summary>
        private static byte[] Package(string mode)
        {
            string temp = Path.Combine(Path.GetTempPath(), "cloudbk-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(temp);
            try
            {
                string dir;
                if (mode == "full") dir = Backup.Create(temp);
                else
                {
                    dir = Path.Combine(temp, "products-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", Fmt.Inv));
                    Directory.CreateDirectory(dir);
                    string products = Path.Combine(Store.DataDir, "products.txt");
                    if (File.Exists(products)) File.Copy(products, Path.Combine(dir, "products.txt"));
                    else File.WriteAllText(Path.Combine(dir, "products.txt"), "", new UTF8Encoding(false));
                }
                string zip = Path.Combine(temp, "backup.zip");
                ZipFile.CreateFromDirectory(dir, zip, CompressionLevel.Optimal, true);
                return File.ReadAllBytes(zip);
            }
            finally
            {
                try { Directory.Delete(temp, true); } catch (Exception ex) { Store.Log("cloud backup: " + ex.Message); }
            }
        }

        /// <summary>Sends the chosen backup now. Returns what went ("products, 850 KB");
        /// throws with the reason on failure.</summary>
        public static string Upload()
        {
            string mode = Mode();
            if (mode == "off") throw new InvalidOperationException(L.T("cloud_need_mode"));
            return Send(mode, Consent);
        }

        /// <summary>The catalogue upload the shared catalogue asks for before it answers.</summary>
        public static bool UploadForCatalog(out string error)
        {
            error = "";
            try
            {
                string mode = Mode() == "full" ? "full" : "products";
                Send(mode, true);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Store.Log("cloud backup (catalogue): " + ex.Message);
                return false;
            }
        }

        private static string Send(string mode, bool shareCatalogue)
        {
            lock (_gate)
            {
                byte[] pkg = Package(mode);
                if (pkg.Length > MaxBytes) throw new InvalidOperationException(L.T("cloud_too_large", Kb(pkg.Length)));
                string code = License.RequestCode();
                string id = TillSigning.Hex(TillSigning.RandomBytes(12));
                string boundary = "----SolsaTec" + DateTime.Now.Ticks.ToString("x", Fmt.Inv);
                MemoryStream ms = new MemoryStream();
                SettingsMoveLocal.Field(ms, boundary, "code", code);
                SettingsMoveLocal.Field(ms, boundary, "id", id);
                SettingsMoveLocal.Field(ms, boundary, "proof", LicenseKeys.PortalProof("backup-up", code, id));
                SettingsMoveLocal.Field(ms, boundary, "mode", mode);
                SettingsMoveLocal.Field(ms, boundary, "catalog", shareCatalogue ? "1" : "0");
                SettingsMoveLocal.Field(ms, boundary, "shop", Store.Settings.Get("shop_name", ""));
                SettingsMoveLocal.Field(ms, boundary, "version", WebServer.Version);
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"backup.zip\"\r\nContent-Type: application/zip\r\n\r\n");
                ms.Write(head, 0, head.Length);
                ms.Write(pkg, 0, pkg.Length);
                byte[] foot = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                ms.Write(foot, 0, foot.Length);
                int status;
                byte[] answer = SettingsMoveLocal.SendBytes(Api + "&op=backup_upload", "multipart/form-data; boundary=" + boundary, ms.ToArray(), 1 << 20, out status);
                string text = Encoding.UTF8.GetString(answer);
                if (status != 200 || text.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                    throw new InvalidOperationException("HTTP " + status.ToString(Fmt.Inv) + " " + CatalogNet.JsonError(text, text.Length > 80 ? text.Substring(0, 80) : text));
                string what = (mode == "full" ? L.T("cloud_full") : L.T("cloud_products")) + ", " + Kb(pkg.Length);
                Store.Log("cloud backup: sent " + mode + " (" + Kb(pkg.Length) + ")");
                return what;
            }
        }

        /// <summary>
        /// Takes the last backup back into a folder under <paramref name="pick"/> (an activated
        /// till only) and returns that folder. Nothing on this till changes: the copy is opened
        /// for checking and restoring like any backup.
        /// </summary>
        public static string Restore(string pick)
        {
            if (License.ActivatedKey().Length == 0) throw new InvalidOperationException(L.T("cloud_restore_trial"));
            string code = License.RequestCode();
            string id = TillSigning.Hex(TillSigning.RandomBytes(12));
            string req = "{\"code\":" + PhoneHome.Q(code) + ",\"id\":" + PhoneHome.Q(id)
                + ",\"proof\":" + PhoneHome.Q(LicenseKeys.PortalProof("backup-get", code, id)) + "}";
            int status;
            byte[] body = SettingsMoveLocal.SendBytes(Api + "&op=backup_get", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(req), MaxBytes, out status);
            if (status != 200)
            {
                string text = Encoding.UTF8.GetString(body);
                throw new InvalidOperationException("HTTP " + status.ToString(Fmt.Inv) + " " + CatalogNet.JsonError(text, ""));
            }
            Directory.CreateDirectory(pick);
            string zip = Path.Combine(pick, "cloud-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
            File.WriteAllBytes(zip, body);
            try
            {
                string root = null;
                using (ZipArchive a = ZipFile.OpenRead(zip))
                {
                    foreach (ZipArchiveEntry e in a.Entries)
                    {
                        string name = e.FullName.Replace('\\', '/');
                        if (name.StartsWith("/") || name.Contains("../")) throw new InvalidOperationException("bad entry " + name);
                        int slash = name.IndexOf('/');
                        string top = slash > 0 ? name.Substring(0, slash) : "";
                        if (root == null) root = top;
                        else if (root != top) root = "";
                    }
                }
                string target = Path.Combine(pick, string.IsNullOrEmpty(root) ? "cloud-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", Fmt.Inv) : root);
                if (Directory.Exists(target)) target += "-" + DateTime.Now.ToString("HHmmss", Fmt.Inv);
                if (string.IsNullOrEmpty(root)) ZipFile.ExtractToDirectory(zip, target);
                else
                {
                    string temp = target + ".partial";
                    ZipFile.ExtractToDirectory(zip, temp);
                    Directory.Move(Path.Combine(temp, root), target);
                    try { Directory.Delete(temp, true); } catch (Exception) { }
                }
                Store.Log("cloud backup: restored into " + target);
                return target;
            }
            finally { try { File.Delete(zip); } catch (Exception) { } }
        }

        // ------------------------------------------------------------ automatic

        /// <summary>Is an automatic upload due: switched on, and none worked today.</summary>
        private static bool Due()
        {
            if (!Available || Mode() == "off" || !Auto) return false;
            string last = Store.Settings.Get("cloud_last", "");
            DateTime t;
            if (Store.Settings.GetBool("cloud_last_ok", false)
                && DateTime.TryParse(last, Fmt.Inv, System.Globalization.DateTimeStyles.None, out t)
                && t.Date == DateTime.Today) return false;
            // A failed attempt waits an hour before the next.
            if (!Store.Settings.GetBool("cloud_last_ok", false)
                && DateTime.TryParse(last, Fmt.Inv, System.Globalization.DateTimeStyles.None, out t)
                && (DateTime.Now - t).TotalMinutes < 60 && t <= DateTime.Now) return false;
            return true;
        }

        /// <summary>Uploads in the background when one is due; a failure is logged and noted.</summary>
        public static void RunIfDueAsync(string why)
        {
            try
            {
                if (_running || !Due()) return;
                _running = true;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        Store.Settings.Set("cloud_last", Fmt.DateTime(DateTime.Now));
                        Store.Settings.Set("cloud_last_ok", false);
                        string got = Send(Mode(), Consent);
                        Store.Settings.Set("cloud_last_ok", true);
                        Store.Log("cloud backup (" + why + "): " + got);
                    }
                    catch (Exception ex) { Store.Log("cloud backup (" + why + "): " + ex.Message); }
                    finally
                    {
                        try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                        _running = false;
                    }
                });
            }
            catch (Exception ex) { _running = false; Store.Log(ex); }
        }

        /// <summary>The scheduler's tick: at most one look a minute, an upload when due.</summary>
        public static void Tick()
        {
            if ((DateTime.Now - _lastTick).TotalSeconds < 60) return;
            _lastTick = DateTime.Now;
            RunIfDueAsync("daily");
        }
    }
}
