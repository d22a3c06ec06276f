/*
 * Works out why the built-in web service cannot be reached, and holds small shared helpers for the
 * weigh-out desk. WebDiag.Diagnose runs its checks in order: server state, HTTPS state, a loopback
 * ping, a ping to each LAN address, the netsh firewall rule, then an outside port check. Each
 * check adds one marked line, and a stopped server or a failed loopback ping ends the list early.
 * HTTPS pings share one process-wide certificate callback, installed once. WeighDesk reads and
 * writes blend formulas as a JSON file under the data directory and builds combo boxes.
 * WeighEntryForm uses those helpers to collect one weighed line and validates it through WeighWire
 * before returning it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    // Diagnostics. The service already works when other machines cannot reach
    // it, which means the gap is between here and them: Windows Firewall drops
    // the SYN, or the modem has no port map. This module makes that gap visible
    // instead of leaving the user to guess. It also enables TLS 1.2 for .NET
    // 4.0/4.5.
    public static class WebDiag
    {
        /// <summary>
        /// Set before the callback is assigned, so the second and every later InstallTrust call
        /// returns at once.
        /// </summary>
        private static bool _trustInstalled;
        public static string RuleName { get { return BrandPack.FirewallRule; } }
        public static string CheckPage { get { return BrandPack.PortCheckPage; } }
        public static string CheckApi { get { return BrandPack.PortCheckApi; } }

        // .NET 4.0/4.5 do not negotiate TLS 1.2 by default. Every https:// call
        // this app makes needs it.
        public static bool EnableTls12()
        {
            try
            {
                // Assignment replaces the protocol set rather than adding to it, so new
                // connections anywhere in the process offer only TLS 1.2 after this.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                return true;
            }
            catch { return false; }
        }

        // The service's own self-signed certificate fails validation when a
        // client connects to it by IP (name mismatch). Every https:// caller
        // calls this, so every one trusts exactly our own certificate. Public
        // CAs still validate normally.
        private static void TrustOwnCert() { InstallTrust(); }

        public static void InstallTrust()
        {
            if (_trustInstalled) return;
            _trustInstalled = true;
            ServicePointManager.ServerCertificateValidationCallback =
                delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                {
                    // The host stays empty when the sender is not an HttpWebRequest or reading its
                    // URI throws.
                    string host = "";
                    try { var req = sender as HttpWebRequest; if (req != null) host = req.RequestUri.Host; }
                    catch { }
                    // Peer hosts of the till link are judged by the link itself.
                    if (TillLink.IsPeerHost(host)) return TillLink.TrustPeer(host, cert);
                    // Till-link peers are decided above this line, so a peer holding a CA-valid
                    // certificate is still judged by TillLink.
                    if (errors == SslPolicyErrors.None) return true;   // public CA: normal validation still works
                    if (cert == null) return false;
                    // The plain certificate is wrapped to get its thumbprint hex string. It is
                    // compared by exact string equality with the server's current and link
                    // certificates, so a name or chain error is accepted only for those two exact
                    // certificates.
                    string want = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert).Thumbprint;
                    var current = WebServer.CurrentCert;
                    if (current != null && current.Thumbprint == want) return true;
                    var link = WebServer.LinkCert;
                    if (link != null && link.Thumbprint == want) return true;       // the friend link cert — it is ours too
                    return false;
                };
        }

        public static string RuntimeInfo()
        {
            string ver = Environment.Version.ToString();   // same machine, so the in-process value is the host's truth
            // Called for its side effect as well; the yes/no in the report is whether the runtime
            // accepted TLS 1.2.
            bool tls12 = EnableTls12();
            return L.T("web_runtime", ver, tls12 ? L.T("yes") : L.T("no"));
        }

        // Ping through the given URL — the things the device touches are the
        // things we are measuring.
        public static int Ping(string baseUrl)
        {
            var req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/ping");
            req.Timeout = 4000; req.ReadWriteTimeout = 4000;
            // No proxy, so the request goes straight to the given address rather than measuring a
            // system proxy's path.
            req.Proxy = null;
            // This setup still applies because the connection opens only in GetResponse below.
            if (baseUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase)) { EnableTls12(); TrustOwnCert(); }
            // Timing starts after setup and covers connect, send and the full body read. Timeouts,
            // HTTP error statuses and a wrong body all throw to the caller.
            var sw = Stopwatch.StartNew();
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
            {
                string body = sr.ReadToEnd();
                if (!body.StartsWith("pong")) throw new Exception("unexpected reply: " + body);
            }
            return (int)sw.ElapsedMilliseconds;
        }

        public static bool PortBusy(int port)
        {
            // Ourselves are not "busy" — the running server already has it.
            if (WebServer.Running && WebServer.Port == port) return false;
            // A listener on any address is started and stopped at once. Any failure to bind, not
            // only an address already in use, counts as busy.
            try { var l = new TcpListener(HarnessGuard.AnyAddress, port); l.Start(); l.Stop(); return false; }
            catch { return true; }
        }

        // ---- firewall (netsh) ----

        private static string Netsh(string args, out int exit)
        {
            var psi = new ProcessStartInfo("netsh", args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                // ReadToEnd blocks until netsh closes its output, so the 8 s wait applies only
                // after that. Stdout and stderr come back joined.
                string outp = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(8000);
                // -1 marks a process still running after the wait.
                exit = p.HasExited ? p.ExitCode : -1;
                return outp;
            }
        }

        public static bool FirewallRuleExists()
        {
            // The quotes keep a rule name with spaces as one argument. The rule counts as present
            // only when netsh exits 0 and its output repeats the name.
            try { int exit; string outp = Netsh("advfirewall firewall show rule name=\"" + RuleName + "\"", out exit);
                return exit == 0 && outp.IndexOf(RuleName, StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        // Adding a rule needs elevation. We only ever write our own named rule.
        public static void AddFirewallRule(int port)
        {
            if (HarnessGuard.Active) return;   // never touch a real firewall
            // cmd joins the two commands with &, so the add runs whether or not the delete found a
            // rule. This leaves one rule carrying the current port, e.g. localport=8080 for port
            // 8080.
            string args = "/c netsh advfirewall firewall delete rule name=\"" + RuleName + "\" >nul 2>&1 & "
                        + "netsh advfirewall firewall add rule name=\"" + RuleName + "\" dir=in action=allow protocol=TCP localport=" + port.ToString(Fmt.Inv) + " profile=any";
            var psi = new ProcessStartInfo("cmd.exe", args);
            // The runas verb needs UseShellExecute, which brings up the elevation prompt. Output
            // cannot be redirected this way, so success is not read back; FirewallRuleExists is
            // the check.
            psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden;
            // Process.Start may return null here; the wait is capped at 30 s.
            using (var p = Process.Start(psi)) { if (p != null) p.WaitForExit(30000); }
        }

        // ---- external reachability ----

        // An outside service checks the port from the internet. It is reached
        // over HTTPS, so this needs TLS 1.2 on a .NET 4.0 host.
        public static string ExternalCheck(int port, out string publicIp, out bool? open)
        {
            // Both out values are set before the try, so every path, exceptions included, leaves
            // them defined. Open stays null for unknown.
            publicIp = "";
            open = null;
            try
            {
                if (!EnableTls12()) throw new Exception(L.T("web_no_tls12"));
                var req = (HttpWebRequest)WebRequest.Create(CheckApi + "?port=" + port.ToString(Fmt.Inv));
                req.Timeout = 12000; req.ReadWriteTimeout = 12000;
                req.UserAgent = BrandPack.UserAgent(WebServer.Version);
                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();
                // tiny fixed-shape json — string match beats pulling in a serializer
                int ip = body.IndexOf("\"ip\":\"");
                // The offset 6 is the length of the quoted ip key plus colon and opening quote.
                // The value runs to the next quote; if there is none, publicIp stays empty.
                if (ip >= 0) { int e = body.IndexOf('"', ip + 6); if (e > 0) publicIp = body.Substring(ip + 6, e - ip - 6); }
                // Matches exact text with no whitespace, so a reply written with a space after the
                // colon leaves open null.
                if (body.IndexOf("\"open\":true") >= 0) open = true;
                else if (body.IndexOf("\"open\":false") >= 0) open = false;
                // Unknown replies are cut to their first 120 characters for the message.
                if (open == null) return L.T("web_ext_unknown", body.Length > 120 ? body.Substring(0, 120) : body);
                return open.Value ? L.T("web_ext_open", publicIp, port) : L.T("web_ext_closed", publicIp, port);
            }
            catch (Exception ex)
            {
                // Any failure, including TLS being refused, returns the error plus a manual check
                // URL; open stays null.
                return L.T("web_ext_failed", ex.Message) + "\r\n" + L.T("web_ext_manual", CheckPage + "?port=" + port.ToString(Fmt.Inv));
            }
        }

        public static List<string> Diagnose(int port)
        {
            var lines = new List<string>();
            // With the server stopped nothing else can be tested, so only the last error and the
            // fix hint are returned.
            if (!WebServer.Running)
            {
                lines.Add("✗ " + L.T("web_d_notrunning"));
                if (WebServer.LastError.Length > 0) lines.Add("   " + WebServer.LastError);
                lines.Add("   → " + L.T("web_fix_enable"));
                return lines;
            }
            lines.Add("✓ " + L.T("web_d_running", WebServer.Port));
            string scheme = WebServer.Https ? "https://" : "http://";
            // Three states: HTTPS running; HTTPS requested in settings but not running, which
            // points to a certificate fix; or plain HTTP by choice.
            if (WebServer.Https) lines.Add("✓ " + L.T("web_d_https_on", WebServer.CertError));
            else if (Store.Settings.GetBool("web_https", false)) { lines.Add("✗ " + L.T("web_d_https_off", WebServer.CertError)); lines.Add("   → " + L.T("web_fix_cert")); }
            else lines.Add("• " + L.T("web_d_http_only"));

            // Does the process answer on loopback at all?
            string localPing = "";
            // A loopback failure returns early, since the LAN and outside checks would fail the
            // same way.
            try { localPing = Ping(scheme + "127.0.0.1:" + WebServer.Port.ToString(Fmt.Inv)).ToString(); }
            catch (Exception ex) { lines.Add("✗ " + L.T("web_d_local_fail", ex.Message)); lines.Add("   → " + L.T("web_fix_local")); return lines; }
            lines.Add("✓ " + L.T("web_d_local_ok", localPing));

            // Do the LAN addresses answer? This is what other machines see.
            var ips = NetInfo.LocalIPs();
            // Having no address is reported, but the firewall and outside checks still run.
            if (ips.Count == 0) lines.Add("✗ " + L.T("web_d_noip"));
            foreach (string ip in ips)
            {
                // Each address is pinged on its own, so one failure neither hides nor stops the
                // others.
                try { lines.Add("✓ " + L.T("web_d_lan_ok", scheme + ip + ":" + WebServer.Port.ToString(Fmt.Inv) + "/", Ping(scheme + ip + ":" + WebServer.Port.ToString(Fmt.Inv)))); }
                catch (Exception ex) { lines.Add("✗ " + L.T("web_d_lan_fail", ip, ex.Message)); lines.Add("   → " + L.T("web_fix_bind")); }
            }

            if (FirewallRuleExists()) lines.Add("✓ " + L.T("web_d_fw_ok"));
            else { lines.Add("✗ " + L.T("web_d_fw_missing")); lines.Add("   → " + L.T("web_fix_fw")); }

            string pub; bool? open;
            string ext = ExternalCheck(WebServer.Port, out pub, out open);
            // Open maps to ✓, closed to ✗, unknown to ?.
            lines.Add((open == true ? "✓ " : (open == false ? "✗ " : "? ")) + ext);
            if (open == false)
                lines.Add("   → " + L.T("web_fix_router", pub, ips.Count > 0 ? ips[0] : "?", WebServer.Port));
            if (open == true)
            {
                string host = Store.Settings.Get("web_public_host", "").Trim();
                // A configured public host name is shown in preference to the detected IP.
                lines.Add("   " + L.T("web_d_public_url", scheme + (host.Length > 0 ? host : pub) + ":" + WebServer.Port.ToString(Fmt.Inv) + "/"));
            }
            return lines;
        }
    }

    // -----------------------------------------------------------------------
    // Weigh-out desk: stored blend formulas and the UI bits shared by the
    // weighing screens.
    // -----------------------------------------------------------------------
    public static class WeighDesk
    {
        public const string FormulasFile = "weigh-formulas.json";

        public static bool On { get { return Store.Feature("feat_weight"); } }
        /// <summary>
        /// Rebuilt from the host on every read; callers that need one consistent config keep the
        /// result, as WeighEntryForm does in _cfg.
        /// </summary>
        public static WeighConfig Cfg { get { return WeighConfig.FromHost(); } }
        public static string FormulasPath { get { return Path.Combine(Store.DataDir, FormulasFile); } }

        public static List<BlendFormula> Formulas(bool forSave = false)
        {
            var list = new List<BlendFormula>();
            try
            {
                if (!File.Exists(FormulasPath)) return list;
                // A missing file or a root that is not an array gives an empty list.
                var arr = JsonText.Parse(File.ReadAllText(FormulasPath, System.Text.Encoding.UTF8)) as List<object>;
                foreach (object o in (arr == null ? new List<object>() : arr))
                {
                    BlendFormula f = BlendFormula.FromJson(o);
                    // Entries without an id are skipped; the number comes from "no", with a
                    // default of 0.
                    if (f.Id.Length == 0) continue;
                    f.No = JsonText.Int(o, "no", 0);
                    list.Add(f);
                }
            }
            // A file that cannot be read now is not written over by a save.
            catch (Exception ex) { Store.Log(ex); if (forSave && ex is IOException) throw; }
            // After a read error the list holds whatever parsed before it. Only an IOException
            // during a save is rethrown, so Save never rewrites the file from a list it could not
            // read.
            return list;
        }

        // Returns "" or a translated error

        public static string Save(BlendFormula f)
        {
            string bad = f.Check();
            // A failed check returns its message and writes nothing.
            if (bad.Length > 0) return bad;
            List<BlendFormula> all = Formulas(true);
            // New ids are "F" followed by the first 16 hex digits of a GUID.
            if (Fmt.IsBlank(f.Id)) f.Id = "F" + Guid.NewGuid().ToString("N").Substring(0, 16);
            var old = all.Find(delegate(BlendFormula x) { return x.Id == f.Id; });
            // A replaced formula keeps its number and moves to the end of the list. A new one gets
            // the highest number plus one, e.g. numbers 1, 2 and 5 give 6, and an empty file gives
            // 1.
            if (old != null) { f.No = old.No; all.Remove(old); }
            else { int max = 0; foreach (BlendFormula x in all) if (x.No > max) max = x.No; f.No = max + 1; }
            f.Updated = DateTime.Now; f.By = Session.Name;
            all.Add(f);
            var list = new List<object>();
            foreach (BlendFormula x in all) list.Add(x.ToJson());
            // The whole list is written back through WriteAtomic.
            Store.WriteAtomic(FormulasPath, JsonText.Write(list));
            return "";
        }
        // One place for a translated error that carries its argument.
        public static string Err(string code, string arg)
        {
            string raw = L.T(code);
            // A null argument becomes empty. A translation whose placeholders do not fit the
            // single argument is returned raw instead of throwing.
            try { return String.Format(Fmt.Inv, raw, arg ?? ""); } catch (FormatException) { return raw; }
        }

        /// <summary>
        /// Keeps products that are active, sold by weight and in a measured unit. The ones flagged
        /// Blend are preferred, and if none is flagged, every eligible product is returned.
        /// </summary>
        public static List<Product> Blendables(WeighConfig cfg)
        {
            var all = new List<Product>();
            var sellable = new List<Product>();
            foreach (Product p in Store.Products)
            {
                if (!p.Active || !p.ByWeight) continue;
                if (!WeighUnits.Measured(WeighEntry.ProductUnit(p, cfg.Units), cfg.Units)) continue;
                sellable.Add(p);
                if (cfg.Item(p.Id).Blend) all.Add(p);
            }
            return all.Count > 0 ? all : sellable;
        }

        // -- shared UI bits ----------------------------------------------

        internal sealed class Item
        {
            public readonly string Value, Text;
            public Item(string v, string t) { Value = v; Text = t; }
            public override string ToString() { return Text; }
        }
        internal static ComboBox Combo(float pt) { return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(pt), Dock = DockStyle.Fill }; }
        internal static TextBox Text(float pt) { return new TextBox { Font = Ui.F(pt), Dock = DockStyle.Fill }; }
        /// <summary>
        /// Returns an empty string when nothing is selected.
        /// </summary>
        internal static string Picked(ComboBox c) { Item it = c.SelectedItem as Item; return it == null ? "" : it.Value; }
        internal static void Fill(ComboBox c, IEnumerable<Item> items, string selected)
        {
            c.Items.Clear();
            // If several items share the selected value, the last one wins.
            foreach (Item it in items) { c.Items.Add(it); if (it.Value == selected) c.SelectedItem = it; }
            // When nothing matched, the first item is chosen, so a non-empty list always has a
            // selection.
            if (c.SelectedIndex < 0 && c.Items.Count > 0) c.SelectedIndex = 0;
        }
        internal static List<Item> ContainerItems(WeighConfig cfg)
        {
            // The empty-value first item means "no container" and is also what Fill falls back to
            // for an unknown id.
            var list = new List<Item> { new Item("", L.T("wgt_d_no_container")) };
            foreach (Container c in cfg.Containers) list.Add(new Item(c.Id, c.Name + " (" + Fmt.Qty(c.TareGrams) + " g)"));
            return list;
        }
    }

    // -- one weighed line. Built from the scale or the keypad, then run
    //    through the WeighWire validation.
    public sealed class WeighEntryForm : Form
    {
        public static WeighLine Ask(IWin32Window owner, Product p, decimal price)
        {
            // The result is null unless Done succeeded, since only Done sets it; cancel and the
            // close box leave it unset.
            using (var f = new WeighEntryForm(p, price)) { f.ShowDialog(owner); return f._result; }
        }

        private readonly Product _p;
        /// <summary>
        /// The config is taken once here, so the header, container list and validation all use the
        /// same values.
        /// </summary>
        private readonly WeighConfig _cfg = WeighDesk.Cfg;
        private readonly decimal _price;
        private readonly TextBox _text = WeighDesk.Text(16f);
        private readonly TextBox _tare = WeighDesk.Text(14f);
        private readonly ComboBox _box = WeighDesk.Combo(13f);
        private readonly Label _msg;
        private WeighLine _result;

        private WeighEntryForm(Product p, decimal price)
        {
            _p = p;
            _price = price;

            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 330);
            Text = L.T("wgt_d_weigh_title", p.Name);

            var table = Ui.Table(2, 6);
            Ui.Cols(table, -45, -55);
            Ui.Rows(table, 44, 50, 46, 46, 40, -100);
            table.Padding = new Padding(12);

            Label head = Ui.Lbl(L.T("wgt_d_weigh_title", p.Name) + " — " + Fmt.Money(price) + "/" + WeighUnits.Label(WeighEntry.ProductUnit(p, _cfg.Units), null, _cfg.Units), 13f, true);
            table.Controls.Add(head, 0, 0); table.SetColumnSpan(head, 2);

            table.Controls.Add(Ui.Lbl(L.T("wgt_d_entry"), 12f), 0, 1); table.Controls.Add(_text, 1, 1);
            table.Controls.Add(Ui.Lbl(L.T("wgt_d_container"), 12f), 0, 2); table.Controls.Add(_box, 1, 2);
            // Preselects the product's configured container id.
            WeighDesk.Fill(_box, WeighDesk.ContainerItems(_cfg), _cfg.Item(p.Id).Tare);

            table.Controls.Add(Ui.Lbl(L.T("wgt_tare"), 12f), 0, 3); table.Controls.Add(_tare, 1, 3);

            _msg = Ui.Lbl(L.T(""), 10f); _msg.ForeColor = Ui.Gray;
            table.Controls.Add(_msg, 0, 4); table.SetColumnSpan(_msg, 2);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button ok = Ui.Btn(L.T("wgt_d_ok"), 13f, Ui.Green, Color.White, delegate { Done(); });
            ok.Size = new Size(170, 46);
            Button read = Ui.Btn(L.T("wgt_d_read"), 12f, Ui.Blue, Color.White, delegate { ReadScale(); });
            // The read button is usable only when the serial scale is enabled.
            read.Size = new Size(170, 46); read.Enabled = SerialScale.Enabled;
            Button cancel = Ui.Btn(L.T("cancel"), 12f, Ui.Gray, Color.White, delegate { Close(); });
            cancel.Size = new Size(140, 46);
            buttons.Controls.Add(ok); buttons.Controls.Add(read); buttons.Controls.Add(cancel);
            table.Controls.Add(buttons, 0, 5); table.SetColumnSpan(buttons, 2);

            Controls.Add(table);
            // Enter runs Done through the OK button.
            AcceptButton = ok;
            // When the form first shows, it focuses the entry box and takes a scale reading
            // automatically if a scale is enabled.
            Shown += delegate { _text.Focus(); if (SerialScale.Enabled) ReadScale(); };
        }

        private void ReadScale()
        {
            Cursor = Cursors.WaitCursor;
            ScaleReading r;
            // The finally restores the cursor, but an exception from Read still reaches the
            // caller.
            try { r = SerialScale.Read(); } finally { Cursor = Cursors.Default; }
            // Only a positive weight fills the box, written as "<qty> kg" and parsed later by
            // WeighWire just like typed input. A zero or a failed read shows the scale's message
            // in red.
            if (r.Ok && r.Kg > 0M)
            {
                _text.Text = Fmt.Qty(r.Kg) + " kg"; _msg.Text = L.T(""); _msg.ForeColor = Ui.GreenText;
            }
            else { _msg.Text = r.Message; _msg.ForeColor = Ui.Red; }
        }

        private void Done()
        {
            // A blank or unreadable tare counts as 0.
            decimal tare = Fmt.ParseQty(_tare.Text, 0M);
            string locale = L.Locale;
            WeighLine line = WeighWire.Line(_p, _cfg, Host.Country, _text.Text, WeighDesk.Picked(_box), tare, _price, locale);
            // On an error the dialog stays open and shows the translated message with the product
            // name.
            if (!line.Ok) { _msg.Text = WeighDesk.Err(line.Error, _p.Name); _msg.ForeColor = Ui.Red; return; }
            _result = line;
            Close();
        }
    }
}
