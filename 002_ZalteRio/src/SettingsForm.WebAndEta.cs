/*
 * Builds two settings tabs on the form: a web-access tab and an ETA tab. The web tab has a
 * scrolling column of fields seeded from Store.Settings on the left. On the right it has a status
 * label, a panel of action buttons and a read-only output box. Most web buttons go through WebRun,
 * which shows a working message, runs the action on the UI thread, writes its text or exception
 * message through WebOut, and then refreshes the status through WebStatus. Actions that depend on
 * stored settings call Apply first, and usually Store.Settings.Save, so that values typed on
 * screen are in effect before the server, certificate, summary or ETA code runs. Feature gating
 * goes through FeatureLocked, which unlocks everything in cloud mode and otherwise asks License.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    public partial class SettingsForm : Form
    {
        // --- web & license ---------------------------------------------------------------

        private void BuildWeb()
        {
            // Every field below is seeded from the store with the default given in the call, so an
            // unset key shows, for example, port 8090 or 12 session hours.
            SettingsStore s = Store.Settings;
            TabPage tab = new TabPage(L.T("tab_web"));
            tab.BackColor = Ui.Panel;
            TableLayoutPanel root = Ui.Table(2, 1);
            Ui.Cols(root, -46f, -54f);
            root.Padding = new Padding(TabLicense);

            TableLayoutPanel left = Ui.Table(2, 1);
            Ui.Cols(left, -42f, -58f);
            left.Dock = DockStyle.Top;
            left.AutoSize = true;
            left.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            left.Padding = new Padding(0, 0, 0, 16);
            // The left table starts with no rows, and the Add* calls below fill it, so the order
            // of these calls is the order of the rows on screen.
            left.RowCount = 0;

            // The left table is top-docked and auto-sized inside a fill-docked auto-scroll panel,
            // so a form taller than the tab scrolls instead of being clipped.
            Panel leftScroll = new Panel();
            leftScroll.Dock = DockStyle.Fill;
            leftScroll.AutoScroll = true;
            leftScroll.Controls.Add(left);

            // Without the web license, only a red note naming the required tier is added at the
            // top; the fields below are still built.
            if (!License.Allows("web"))
            {
                Locked(left, License.NeedTier("web"));
            }
            AddGroup(left, "og_web");
            AddNote(left, L.T("web_intro"), 96);
            _webEnabled = AddCheck(left, Opt("web_enabled"), s.GetBool("web_enabled", false));
            AddRow(left, Opt("web_port"), _webPort = Num(s.GetInt("web_port", 8090)));
            AddRow(left, Opt("web_public_host"), _webPublicHost = Text_(s.Get("web_public_host", "")));
            // Host names, paths, IPs and tokens are forced left-to-right so they stay readable
            // when the interface language is right-to-left.
            _webPublicHost.RightToLeft = RightToLeft.No;

            AddGroup(left, "og_web_secure");
            _webHttps = AddCheck(left, Opt("web_https"), s.GetBool("web_https", false));
            AddNote(left, L.T("web_https_note"), 84);
            _webCertFile = Text_(s.Get("web_cert_file", ""));
            _webCertFile.RightToLeft = RightToLeft.No;
            AddRow(left, Opt("web_cert_file"), WithButton(_webCertFile, L.T("web_cert_choose"),
                delegate { ChooseCert(); }));
            // The password box is never filled from the store; its cue tells the user that a blank
            // box keeps the stored password.
            _webCertPass = Text_("");
            _webCertPass.UseSystemPasswordChar = true;
            _webCertPass.RightToLeft = RightToLeft.No;
            MainForm.SetCue(_webCertPass, L.T("leave_blank_keep"));
            AddRow(left, Opt("web_cert_pass"), _webCertPass);

            // The certificate can come from either a file or a store thumbprint. ChooseCert clears
            // the thumbprint and PickStoreCert clears the file, so each picker leaves only its own
            // source filled.
            _webCertThumb = Text_(s.Get("web_cert_thumbprint", ""));
            _webCertThumb.RightToLeft = RightToLeft.No;
            AddRow(left, Opt("web_cert_thumb"), WithButton(_webCertThumb, L.T("web_cert_store"),
                delegate { PickStoreCert(); }));

            AddGroup(left, "og_web_advanced");
            // The combo is editable: local IPs are offered as choices, and the stored text is set
            // after the items are added, so an address that is not in the list still shows.
            _webBind = Combo(true, "");
            foreach (string ip in NetInfo.LocalIPs())
            {
                _webBind.Items.Add(ip);
            }
            _webBind.Text = s.Get("web_bind", "");
            _webBind.RightToLeft = RightToLeft.No;
            AddRow(left, Opt("web_bind"), _webBind);
            _webLanOnly = AddCheck(left, Opt("web_lan_only"), s.GetBool("web_lan_only", false));
            AddRow(left, Opt("web_allow_ips"), _webAllowIps = Text_(s.Get("web_allow_ips", "")));
            _webAllowIps.RightToLeft = RightToLeft.No;
            AddRow(left, Opt("web_session_hours"), _webSession = Num(s.GetInt("web_session_hours", 12)));
            _webLog = AddCheck(left, Opt("web_log"), s.GetBool("web_log", false));

            AddGroup(left, "og_summary");
            AddNote(left, L.T("summary_note"), 84);
            AddRow(left, Opt("summary_time"), _sumTime = Text_(s.Get("summary_time", "")));
            _sumTime.RightToLeft = RightToLeft.No;
            AddRow(left, Opt("summary_telegram_token"), _sumToken = Text_(s.Get("summary_telegram_token", "")));
            _sumToken.RightToLeft = RightToLeft.No;
            _sumToken.UseSystemPasswordChar = true;
            AddRow(left, Opt("summary_telegram_chat"), WithButton(_sumChat = Text_(s.Get("summary_telegram_chat", "")),
                L.T("summary_fetch_chat"), delegate
                {
                    // The chat lookup reads the token straight from the text box, so it works
                    // without Apply. A null chat id gives the "none" message; otherwise the chat
                    // box is filled and both the id and err are reported.
                    WebRun(delegate
                    {
                        string err;
                        string chat = Summary.FetchChatId(_sumToken.Text, out err);
                        if (chat == null)
                        {
                            return L.T("summary_chat_none");
                        }
                        _sumChat.Text = chat;
                        return L.T("summary_chat_found", chat, err);
                    });
                }));
            _sumChat.RightToLeft = RightToLeft.No;
            AddNote(left, L.T("email_moved_note"), 44);

            Finish(left);
            root.Controls.Add(leftScroll, 0, 0);

            // The right column has three rows: the status label in a 96-pixel row, the buttons
            // sized to content, and the output box filling the rest.
            TableLayoutPanel right = Ui.Table(1, 3);
            Ui.Rows(right, 96f, 0f, -100f);
            right.Margin = new Padding(8, 0, 0, 0);

            _webStatus = Ui.Lbl("", 11.5f, false, ContentAlignment.TopLeft);
            _webStatus.BackColor = Ui.Bg;
            _webStatus.Padding = new Padding(TabLicense, 8, TabLicense, 8);
            right.Controls.Add(_webStatus, 0, 0);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.AutoSize = true;
            buttons.Margin = new Padding(0, 6, 0, 0);
            buttons.Controls.Add(TestBtn(L.T("web_apply"), Ui.Green, delegate { WebApply(); }));
            buttons.Controls.Add(TestBtn(L.T("web_open"), Ui.Blue, delegate
            {
                try
                {
                    // This handler is not wrapped in WebRun, so a failure to start the browser is
                    // caught here and only printed; the status is not refreshed.
                    Process.Start(WebServer.Url("127.0.0.1"));
                }
                catch (Exception ex) { WebOut(ex.Message); }
            }));
            buttons.Controls.Add(TestBtn(L.T("web_test_local"), Ui.Gray, delegate
            {
                // The test targets the port WebServer reports, not the number in the port box, so
                // an edited port is only tested after applying.
                WebRun(delegate { return Ping("http://127.0.0.1:" + WebServer.Port.ToString(Fmt.Inv) + "/"); });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_test_lan"), Ui.Gray, delegate
            {
                WebRun(delegate
                {
                    StringBuilder sb = new StringBuilder();
                    List<string> ips = NetInfo.LocalIPs();
                    // With no local addresses, the message is returned at once and nothing is
                    // pinged.
                    if (ips.Count == 0)
                    {
                        return L.T("web_d_noip");
                    }
                    foreach (string ip in ips)
                    {
                        // Ping catches its own errors, so one unreachable address adds a failure
                        // line and the loop still tries the rest.
                        sb.AppendLine(Ping("http://" + ip + ":" + WebServer.Port.ToString(Fmt.Inv) + "/"));
                    }
                    return sb.ToString();
                });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_test_fw"), Ui.Orange, delegate
            {
                WebRun(delegate
                {
                    return WebDiag.FirewallRuleExists()
                        ? L.T("web_fw_yes", WebDiag.RuleName)
                        : L.T("web_fw_no");
                });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_add_fw"), Ui.Orange, delegate
            {
                WebRun(delegate
                {
                    try
                    {
                        // The rule uses the typed port, falling back to 8090 when the box cannot
                        // be read.
                        WebDiag.AddFirewallRule(Int(_webPort, 8090));
                    }
                    catch (Exception ex)
                    {
                        return L.T("web_fw_failed", ex.Message);
                    }
                    // The rule is checked again after adding, so a call that returns without error
                    // but leaves no rule is still reported as failed, with an empty detail.
                    return WebDiag.FirewallRuleExists() ? L.T("web_fw_added")
                        : L.T("web_fw_failed", "");
                });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_cert_test"), Ui.Blue, delegate
            {
                WebRun(delegate
                {
                    // Apply runs first so the certificate file, password or thumbprint just typed
                    // are in effect when Certs.Load runs.
                    Apply();
                    string err;
                    X509Certificate2 c = Certs.Load(out err);
                    return c == null ? "✗ " + err : Certs.Describe(c);
                });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_test_ext"), Ui.Blue, delegate
            {
                WebRun(delegate
                {
                    string note;
                    bool? ok;
                    // Only the returned text is shown; the note and ok outputs are discarded here.
                    return WebDiag.ExternalCheck(Int(_webPort, 8090), out note, out ok);
                });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_diagnose"), Ui.Dark, delegate
            {
                WebRun(delegate { return string.Join("\r\n", WebDiag.Diagnose(Int(_webPort, 8090)).ToArray()); });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_router_help"), Ui.Gray, delegate
            {
                WebOut(L.T("web_router_text", Int(_webPort, 8090)));
            }));
            buttons.Controls.Add(TestBtn(L.T("summary_send_now"), Ui.Green, delegate
            {
                WebRun(delegate
                {
                    // Apply and Save run before sending so the summary uses the token and chat on
                    // screen. The output is the send result, a blank line, then the built summary
                    // text.
                    Apply();
                    Store.Settings.Save();
                    return Summary.SendNow() + "\r\n\r\n" + Summary.Build();
                });
            }));
            buttons.Controls.Add(TestBtn(L.T("web_refresh_log"), Ui.Gray, delegate
            {
                // This handler runs outside WebRun, so the list is shown reversed from the order
                // RecentLog returns and the status label is not refreshed.
                List<string> lines = WebServer.RecentLog();
                lines.Reverse();
                WebOut(string.Join("\r\n", lines.ToArray()));
            }));
            right.Controls.Add(buttons, 0, 1);
            buttons.AutoScroll = true;

            // Never let the buttons and the log squeeze each other off screen: the log keeps
            // a fixed share and the button panel scrolls if there are more of them than fit.
            right.SizeChanged += delegate
            {
                // For example, a 600-pixel-high column gives 600 − 96 − 120 = 384 pixels for the
                // buttons. A 300-pixel column would give 84, which is raised to the 124 minimum.
                // The 96 matches the status row above.
                int btnMax = Math.Max(124, right.ClientSize.Height - 96 - 120);
                // MaximumSize is only reassigned when the value changes, which avoids re-layout on
                // every resize event that lands on the same height.
                if (buttons.MaximumSize.Height != btnMax)
                {
                    buttons.MaximumSize = new Size(0, btnMax);
                }
            };

            _webOut = new TextBox();
            _webOut.Multiline = true;
            _webOut.ReadOnly = true;
            _webOut.ScrollBars = ScrollBars.Vertical;
            _webOut.Font = Ui.F(11f, false);
            _webOut.Dock = DockStyle.Fill;
            _webOut.BackColor = Ui.Bg;
            _webOut.Margin = new Padding(4, 8, 4, 4);
            right.Controls.Add(_webOut, 0, 2);

            root.Controls.Add(right, 1, 0);

            tab.Controls.Add(root);
            _tabs.TabPages.Add(tab);
            // The status label is filled once here from the current server state; after that,
            // WebRun and WebApply refresh it.
            WebStatus();
        }

        /// <summary>
        /// Returns a success or failure line for one URL and never throws, which lets the LAN test
        /// keep looping after a failed address.
        /// </summary>
        private static string Ping(string url)
        {
            try
            {
                return L.T("web_ping_ok", url, WebDiag.Ping(url));
            }
            catch (Exception ex)
            {
                return L.T("web_ping_fail", url, ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the status label: port, start time, request count and HTTPS state with a
        /// certificate warning while running; otherwise the stopped text and the last error.
        /// Runtime info is appended in both cases.
        /// </summary>
        private void WebStatus()
        {
            StringBuilder sb = new StringBuilder();
            if (WebServer.Running)
            {
                sb.AppendLine(L.T("web_running", WebServer.Port,
                    Fmt.Time(WebServer.StartedAt), WebServer.Requests) + (WebServer.Https ? "  🔒 HTTPS" : ""));
                if (WebServer.CertError.Length > 0)
                {
                    sb.AppendLine("⚠ " + L.T("web_d_https_off", WebServer.CertError));
                }
                sb.AppendLine(L.T("web_lan_url", WebServer.Url(null)));
                // The public host is read from the store, not from the text box, so an unapplied
                // edit does not show up in the public URL.
                string pub = Store.Settings.Get("web_public_host", "").Trim();
                if (pub.Length > 0)
                {
                    sb.AppendLine(L.T("web_public_url", WebServer.Url(pub)));
                }
            }
            else
            {
                sb.AppendLine(L.T("web_stopped"));
                if (WebServer.LastError.Length > 0)
                {
                    sb.AppendLine(WebServer.LastError);
                }
            }
            sb.AppendLine(WebDiag.RuntimeInfo());
            // TrimEnd removes the trailing newline that the last AppendLine leaves.
            _webStatus.Text = sb.ToString().TrimEnd();
        }

        private void ChooseCert()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Certificate (*.pfx;*.p12)|*.pfx;*.p12|All files|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _webCertFile.Text = dlg.FileName;
                    // Choosing a file clears the thumbprint so the two certificate sources are not
                    // both set.
                    _webCertThumb.Text = "";
                }
            }
        }

        private void PickStoreCert()
        {
            // An empty store only prints a message; no dialog is opened.
            List<X509Certificate2> all = Certs.StoreCerts();
            if (all.Count == 0)
            {
                WebOut(L.T("web_cert_store_empty"));
                return;
            }
            using (Form dlg = new Form())
            {
                Ui.Setup(dlg, false);
                dlg.Text = L.T("web_cert_pick_title");
                dlg.ClientSize = new Size(760, 420);
                ListView lv = Ui.BigList(11f, 30);
                lv.Columns.Add(L.T("name"), 260);
                // The issuer column header reuses the cert_issuer text with an empty argument,
                // with ": " stripped out.
                lv.Columns.Add(L.T("cert_issuer", "").Replace(": ", ""), 200);
                lv.Columns.Add(L.T("expiry_short"), 110, HorizontalAlignment.Center);
                lv.Columns.Add("Thumbprint", 170);
                foreach (X509Certificate2 c in all)
                {
                    // GetNameInfo with forIssuer false gives the subject name; the next call with
                    // true gives the issuer name.
                    ListViewItem it = new ListViewItem(c.GetNameInfo(X509NameType.SimpleName, false));
                    it.SubItems.Add(c.GetNameInfo(X509NameType.SimpleName, true));
                    it.SubItems.Add(Fmt.Date(c.NotAfter));
                    it.SubItems.Add(c.Thumbprint);
                    // The certificate object is kept in Tag, so the chosen row maps straight back
                    // to its certificate after the dialog closes.
                    it.Tag = c;
                    lv.Items.Add(it);
                }
                TableLayoutPanel root = Ui.Table(1, 2);
                Ui.Rows(root, -100f, 60f);
                root.Padding = new Padding(TabLicense);
                root.Controls.Add(lv, 0, 0);
                TableLayoutPanel bt = Ui.Table(2, 1);
                Ui.Cols(bt, -50f, -50f);
                // OK closes the modal dialog only when a row is selected; with no selection the
                // click does nothing.
                Button ok = Ui.Btn(L.T("ok"), 13f, Ui.Green, Color.White, delegate
                {
                    if (lv.SelectedItems.Count > 0)
                    {
                        dlg.DialogResult = DialogResult.OK;
                    }
                });
                ok.Dock = DockStyle.Fill;
                Button cancel = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White, delegate
                {
                    dlg.DialogResult = DialogResult.Cancel;
                });
                cancel.Dock = DockStyle.Fill;
                bt.Controls.Add(ok, 0, 0);
                bt.Controls.Add(cancel, 1, 0);
                root.Controls.Add(bt, 0, 1);
                dlg.Controls.Add(root);
                // A double-click follows the same rule as OK: it only closes the dialog when a row
                // is selected.
                lv.DoubleClick += delegate
                {
                    if (lv.SelectedItems.Count > 0)
                    {
                        dlg.DialogResult = DialogResult.OK;
                    }
                };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // A selected item exists here because OK is only set when one is; closing the
                    // window any other way does not return OK.
                    X509Certificate2 c = (X509Certificate2)lv.SelectedItems[0].Tag;
                    // Picking from the store clears the file path, mirroring ChooseCert.
                    _webCertThumb.Text = c.Thumbprint;
                    _webCertFile.Text = "";
                    WebOut(Certs.Describe(c));   // which one did we pick — the operator wants to know
                }
            }
        }

        private void WebOut(string text)
        {
            // The output box is replaced, not appended to: each message stands alone under the
            // current timestamp.
            _webOut.Text = Fmt.DateTime(DateTime.Now) + "\r\n" + text;
        }

        /// <summary>
        /// Shows "working" and a wait cursor, and pumps messages so both paint before the action
        /// blocks the UI thread. Action exceptions are logged and shown, and the finally block
        /// restores the cursor and refreshes the status on success and failure alike.
        /// </summary>
        private void WebRun(TestAction action)
        {
            _webOut.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            try
            {
                WebOut(action());
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                WebOut(ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
                WebStatus();
            }
        }

        private void WebApply()
        {
            // Settings are applied and saved before anything else; if saving fails, the method
            // stops before touching the server.
            Apply();
            try
            {
                Store.Settings.Save();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                WebOut(ex.Message);
                return;
            }
            // The port comes from the box, falling back to 8090 when it cannot be read.
            int port = Int(_webPort, 8090);
            // The busy check runs only when the server is enabled. A taken port stops
            // ApplySettings from being called, although the settings are already saved.
            if (_webEnabled.Checked && WebDiag.PortBusy(port))
            {
                WebOut(L.T("web_port_busy", port));
                WebStatus();
                return;
            }
            WebServer.ApplySettings();
            WebStatus();
            // There are three outcomes: disabled prints stopped; running prints the URL plus a
            // loopback ping; otherwise the server's last error is shown.
            if (!_webEnabled.Checked)
            {
                WebOut(L.T("web_stopped"));
            }
            else if (WebServer.Running)
            {
                WebOut(L.T("web_started", WebServer.Url(null)) + "\r\n"
                    + Ping("http://127.0.0.1:" + WebServer.Port.ToString(Fmt.Inv) + "/"));
            }
            else
            {
                WebOut(L.T("web_start_failed", WebServer.LastError));
            }
        }

        // --- ETA tab ---------------------------------------------------------------------

        private void BuildEta()
        {
            SettingsStore s = Store.Settings;
            TableLayoutPanel t = NewTab(L.T("tab_eta"));

            AddGroup(t, "og_eta");
            if (!License.Allows("eta"))
            {
                Locked(t, License.NeedTier("eta"));
            }
            AddNote(t, L.T("eta_intro"), 118);
            // The stored enabled flag is kept apart from the checkbox, so the value at load time
            // is still known after the user toggles the box.
            _etaWasEnabled = s.GetBool("eta_enabled", false);
            _etaEnabled = AddCheck(t, Opt("eta_enabled"), _etaWasEnabled);
            AddRow(t, Opt("eta_channel"), _etaChannel = Combo(false, L.T("eta_channel_erp"), L.T("eta_channel_pos")));
            // A stored "pos" selects the second entry; any other value, including a missing one,
            // falls back to the first (ERP).
            _etaChannel.SelectedIndex = s.Get("eta_channel", "erp") == "pos" ? 1 : 0;
            AddRow(t, Opt("eta_env"), _etaEnv = Combo(false, L.T("eta_prod"), L.T("eta_preprod")));
            _etaEnv.SelectedIndex = s.Get("eta_env", "prod") == "preprod" ? 1 : 0;

            AddRow(t, Opt("eta_client_id"), _etaClientId = Text_(s.Get("eta_client_id", "")));
            _etaClientId.RightToLeft = RightToLeft.No;
            // As with the certificate password, the secret and the preshared key are never shown
            // from the store; they start empty.
            _etaSecret = Text_("");
            _etaSecret.UseSystemPasswordChar = true;
            _etaSecret.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("eta_client_secret"), _etaSecret);
            AddRow(t, Opt("eta_pos_serial"), _etaSerial = Text_(s.Get("eta_pos_serial", "")));
            _etaSerial.RightToLeft = RightToLeft.No;
            _etaPsk = Text_("");
            _etaPsk.UseSystemPasswordChar = true;
            _etaPsk.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("eta_preshared_key"), _etaPsk);
            AddRow(t, Opt("eta_pos_framework"), _etaFramework = Text_(s.Get("eta_pos_framework", "")));
            _etaFramework.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("eta_receipt_type"), _etaType = Combo(false,
                L.T("eta_type_s"), L.T("eta_type_sr"), L.T("eta_type_sc"), L.T("eta_type_ss")));
            string ty = s.Get("eta_receipt_type", "S").ToUpperInvariant();
            // The stored type is upper-cased before matching, so "sr" selects index 1. SC gives 2,
            // SS gives 3, and anything else, such as an unset value, selects S at index 0.
            _etaType.SelectedIndex = ty == "SR" ? 1 : ty == "SC" ? 2 : ty == "SS" ? 3 : 0;
            AddRow(t, Opt("eta_service_code"), _etaServiceCode = Text_(s.Get("eta_service_code", "")));
            _etaServiceCode.RightToLeft = RightToLeft.No;
            // When the service code box is empty, its cue shows the value Eta.ServiceCode returns.
            MainForm.SetCue(_etaServiceCode, Eta.ServiceCode());

            AddGroup(t, "og_eta_company");
            // RIN falls back to the stored VAT number and the name falls back to the shop name, so
            // a first-time setup starts prefilled; the branch defaults to "0".
            AddRow(t, Opt("eta_rin"), _etaRin = Text_(s.Get("eta_rin", s.Get("vat_number", ""))));
            _etaRin.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("eta_name"), _etaName = Text_(s.Get("eta_name", s.Get("shop_name", ""))));
            AddRow(t, Opt("eta_branch"), _etaBranch = Text_(s.Get("eta_branch", "0")));
            _etaBranch.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("eta_activity"), _etaActivity = Text_(s.Get("eta_activity", "")));
            _etaActivity.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("eta_gov"), _etaGov = Text_(s.Get("eta_gov", "")));
            AddRow(t, Opt("eta_city"), _etaCity = Text_(s.Get("eta_city", "")));
            AddRow(t, Opt("eta_street"), _etaStreet = Text_(s.Get("eta_street", "")));
            AddRow(t, Opt("eta_building"), _etaBuilding = Text_(s.Get("eta_building", "")));
            AddNote(t, L.T("eta_codes_note"), 64);

            FlowLayoutPanel row = new FlowLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            // The missing-code count is read once while the tab is built. The button turns orange
            // when it is above zero, and neither the text nor the colour changes after
            // EtaCodesForm closes.
            int missing = Eta.MissingCodes().Count;
            row.Controls.Add(EtaBtn(L.T("eta_codes_btn", missing), missing > 0 ? Ui.Orange : Ui.Gray,
                delegate { EtaCodesForm.Run(this); }));
            row.Controls.Add(EtaBtn(L.T("eta_test"), Ui.Blue, delegate { EtaTest(); }));
            row.Controls.Add(EtaBtn(L.T("eta_send_now"), Ui.Green, delegate { EtaSendNow(); }));
            row.Controls.Add(EtaBtn(L.T("eta_open_folder"), Ui.Gray, delegate
            {
                try
                {
                    string p = Path.Combine(Store.DataDir, "eta");
                    // The folder is created first so Explorer always opens an existing path; any
                    // failure is only logged.
                    Directory.CreateDirectory(p);
                    Process.Start("explorer.exe", p);
                }
                catch (Exception ex) { Store.Log(ex); }
            }));
            // The row is added by hand: the post-increment returns the new row's index. The row
            // gets a fixed 60-pixel height and spans both columns.
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            row.Margin = new Padding(4, 8, 4, 4);
            t.Controls.Add(row, 0, r);
            t.SetColumnSpan(row, 2);

            // The status note is kept in a field so EtaSendNow can refresh its text after a send.
            _etaStatus = AddNote(t, Eta.Status(), 56);
            Finish(t);
        }

        // Feature checkboxes; when the license lacks the feature, the text names the tier
        // that enables it and the box is shown in gray.
        private CheckBox FeatCheckCap(TableLayoutPanel t, string settingKey, string labelKey, string cap)
        {
            // The setting key and the license capability key are passed separately here; FeatCheck
            // below uses one key for both. A locked box stays clickable, but it is greyed and its
            // text names the needed tier.
            CheckBox cb = AddCheck(t, Opt(labelKey), Store.Settings.GetBool(settingKey, false));
            if (FeatureLocked(cap))
            {
                cb.Text = L.T(labelKey) + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier(cap)));
                cb.ForeColor = Ui.Gray;
            }
            return cb;
        }

        private CheckBox FeatCheck(TableLayoutPanel t, string key)
        {
            CheckBox cb = AddCheck(t, Opt(key), Store.Settings.GetBool(key, false));
            if (FeatureLocked(key))
            {
                cb.Text = L.T(key) + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier(key)));
                cb.ForeColor = Ui.Gray;
            }
            return cb;
        }

        private static bool FeatureLocked(string key)
        {
            // In cloud mode every feature counts as unlocked, whatever the license says.
            if (Store.CloudMode)
            {
                return false;
            }
            return !License.Allows(key);
        }

        private static bool SomeFeatureLocked()
        {
            // Returns true at the first locked key in FeatureKeys and false when none are locked
            // or the list is empty.
            foreach (string key in FeatureKeys)
            {
                if (FeatureLocked(key))
                {
                    return true;
                }
            }
            return false;
        }

        private void Locked(TableLayoutPanel t, LicenseTier need)
        {
            // Adds a red, bold note naming the tier that unlocks the section; it adds a label and
            // nothing more.
            Label lbl = AddNote(t, L.T("tier_locked", License.TierName(need)), 40);
            lbl.ForeColor = Ui.Red;
            lbl.Font = Ui.F(12f, true);
        }

        // --- testers — report what happened in plain words, never silently ---------------

        private static Button EtaBtn(string text, Color c, EventHandler click)
        {
            // Buttons grow to fit their translated text but never shrink below 120×40, so short
            // labels still give a usable target.
            Button b = Ui.Btn(text, 10.5f, c, Color.White, click);
            b.AutoSize = true;
            b.Padding = new Padding(TabLicense, 4, TabLicense, 4);
            b.Margin = new Padding(0, 0, 8, 0);
            b.MinimumSize = new Size(120, 40);
            return b;
        }

        private void EtaTest()
        {
            // Apply runs outside the try. Any failure while saving or fetching the token is logged
            // and shown in an error dialog; success shows an info message.
            Apply();
            try
            {
                Store.Settings.Save();
                Eta.Token(true);
                BigMsg.Info(this, L.T("eta_token_ok"));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        private void EtaSendNow()
        {
            // A failed save stops the send so that pending items are not sent with settings that
            // were not stored.
            Apply();
            try
            {
                Store.Settings.Save();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return;
            }
            string result = Eta.SendPending();
            // The status note is refreshed before the result dialog opens, so it is already
            // current when the dialog closes.
            _etaStatus.Text = Eta.Status();
            BigMsg.Info(this, result);
        }
    }
}
