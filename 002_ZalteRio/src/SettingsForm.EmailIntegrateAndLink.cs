/*
 * Handles the device, e-mail, integration and link parts of the settings window: assigning a found
 * USB port to one role, testing devices, and building, saving and refreshing the e-mail,
 * integration, feed, internet-link and pairing blocks. Each Build method creates controls and
 * stores them in form fields. The matching Save method reads those fields into a SettingsStore,
 * and the Refresh methods repaint status text from Relay, Integrate, DataFeed and TillLink. The
 * test buttons call Apply and then Store.Settings.Save before running, so they use the values
 * currently in the form. BuildRelayBlock and BuildPairBlock attach to panels that already hold
 * _webEnabled and _tillPrimary, so those fields must exist first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Role 0 is the scale, role 1 the pole display, and any other value the serial drawer. The
        /// first three checks release the port from every role except the chosen one, and then the
        /// chosen role takes it. For example, if COM3 is saved as scale_port and role 1 is picked,
        /// the scale is switched off and the pole display is set to COM3.
        /// </summary>
        void AssignDevice(FoundDevice d, int role)
        {
            // One machine, one chair. A USB port stops being spent on the thing it was
            // first guessed to be, the moment it is the thing the user picks.
            if (role != 0 && Store.Settings.Get("scale_port", "") == d.port)
            {
                // The control and the stored setting are changed together, so the open form and
                // the saved file agree without waiting for Save.
                _scaleEnabled.Checked = false;
                Store.Settings.Set("scale_enabled", false);
            }
            if (role != 1 && Store.Settings.Get("cust_pole_port", "") == d.port)
            {
                // PoleDisplay.Shutdown is called before the display type drops to "none" at index
                // 0, so the display code is stopped before the port moves to another role.
                PoleDisplay.Shutdown();
                _custType.SelectedIndex = 0;
                Store.Settings.Set("cust_display_type", "none");
            }
            if (role != 2 && Store.Settings.Get("drawer_port", "") == d.port)
            {
                _drawerMode.SelectedIndex = 0;
                Store.Settings.Set("drawer_mode", "none");
            }

            if (role == 0)
            {
                _scaleEnabled.Checked = true;
                // FillPortCombo is given the port so the combo shows the newly assigned device.
                FillPortCombo(_scalePort, _scalePortKeys, d.port);
                Store.Settings.Set("scale_port", d.port);
                Store.Settings.Set("scale_enabled", true);
            }
            else if (role == 1)
            {
                // Index 2 of _custType goes with the stored value "pole", and index 0 with "none".
                _custType.SelectedIndex = 2;
                FillPortCombo(_polePort, _polePortKeys, d.port);
                Store.Settings.Set("cust_pole_port", d.port);
                Store.Settings.Set("cust_display_type", "pole");
            }
            else
            {
                // Serial drawer.
                _drawerMode.SelectedIndex = 2;
                // Index 2 of _drawerMode goes with "serial", and index 0 with "none".
                FillPortCombo(_port, _portKeys, d.port);
                Store.Settings.Set("drawer_port", d.port);
                Store.Settings.Set("drawer_mode", "serial");
            }

            // The assignment is saved at once, not at the window's Save. The device list is then
            // redrawn from the current snapshot so the new role shows.
            Store.Settings.Save();
            RenderDevices(DeviceIntegration.Snapshot);
            _devicesMessage.Text = L.T("devices_assigned");
        }

        /// <summary>
        /// The blocking I/O runs inside Task.Run. The await then resumes on the UI thread, where
        /// the message box text is set. A role that matches no branch sends nothing and reports
        /// devices_sent.
        /// </summary>
        async Task TestDevice(FoundDevice d)
        {
            // A click while a test is still running is ignored. The flag is set only after this
            // check.
            if (_devicesWorking) return;
            _devicesWorking = true;
            // A generic USB serial device takes the role of whichever setting currently names its
            // port. For example, a port saved as scale_port is tested as a scale.
            string role = d.role == "usb_serial" ? DeviceIntegration.AssignedRole(d.port) : d.role;
            // For a scale, the instruction shows before the read starts and is repeated at the top
            // of the result.
            _devicesMessage.Text = L.T(role == "scale" ? "devices_scale_instruction" : "devices_testing");
            try
            {
                // The lambda must not touch controls because it runs on a thread-pool thread. It
                // only returns text.
                string result = await Task.Run(() =>
                {
                    if (role == "receipt_printer")
                    {
                        RawPrinter.TestPage(d.queueName);
                        // After the test page, a drawer kick is sent through the same printer
                        // queue. It is built from the drawer settings, which default to esc_p,
                        // both pins, 50 ms on and 500 ms off.
                        RawPrinter.Send(d.queueName, Drawer.KickBytes(
                            Store.Settings.Get("drawer_cmd", "esc_p"),
                            Store.Settings.Get("drawer_pin", "both"),
                            Store.Settings.GetInt("drawer_on_ms", 50),
                            Store.Settings.GetInt("drawer_off_ms", 500),
                            Store.Settings.Get("drawer_custom_hex", "")));
                    }
                    else if (role == "scale")
                    {
                        // The reply message is appended under the instruction, so the user sees
                        // what was read.
                        var r = SerialScale.Read(d.port, Store.Settings.GetInt("scale_baud", 9600),
                            Store.Settings.Get("scale_protocol", "auto"), true,
                            Store.Settings.Get("scale_unit", "kg"));
                        return L.T("devices_scale_instruction") + "\r\n" + r.Message;
                    }
                    else if (role == "display")
                    {
                        // PoleDisplay.Apply runs whether or not Test throws. Any exception still
                        // reaches the outer catch.
                        try
                        {
                            return string.Join("\r\n", PoleDisplay.Test(d.port,
                                Store.Settings.GetInt("cust_pole_baud", 9600),
                                Store.Settings.Get("cust_pole_cmd", "epson"),
                                Store.Settings.GetInt("cust_pole_cols", 20),
                                Store.Settings.GetInt("cust_pole_rows", 2), "SolsaTec"));
                        }
                        finally { PoleDisplay.Apply(); }
                    }
                    else if (role == "drawer")
                    {
                        Drawer.Open();
                    }
                    else if (role == "network_printer")
                    {
                        // ESC @ (reset), one line of text and a few blank lines.
                        using (var tcp = new TcpClient())
                        {
                            // For a network printer, d.port holds the host. TCP 9100 is the raw
                            // printing port, and the wait handle limits the connect to 2000 ms.
                            var start = tcp.BeginConnect(d.port, 9100, null, null);
                            using (var wait = start.AsyncWaitHandle)
                            {
                                // A timeout throws, so the outer catch reports devices_failed
                                // instead of the test hanging.
                                if (!wait.WaitOne(2000)) throw new TimeoutException();
                                tcp.EndConnect(start);
                            }
                            // Writes are also limited to 2 seconds.
                            tcp.SendTimeout = 2000;
                            // Encoding.ASCII turns any non-ASCII character of the brand name into
                            // '?'.
                            var bytes = Encoding.ASCII.GetBytes("\x1b@" + BrandPack.Name + " network printer test\n\n\n");
                            tcp.GetStream().Write(bytes, 0, bytes.Length);
                        }
                    }
                    return L.T("devices_sent");
                });
                // The form may have closed during the await. Writing to a disposed control would
                // throw.
                if (!IsDisposed) _devicesMessage.Text = result;
            }
            catch (Exception ex)
            {
                // The catch covers failures from every branch, including the connect timeout, and
                // shows the exception message in devices_failed.
                Store.Log(ex);
                if (!IsDisposed) _devicesMessage.Text = L.T("devices_failed", ex.Message);
            }
            finally
            {
                // The flag is cleared in finally, so a failed test does not block later ones.
                _devicesWorking = false;
            }
        }

        // ------- reports e-mail ------- 
        void BuildEmail()
        {
        // Builds the e-mail tab. Each control is kept in an _em field that SaveEmail reads back.
        var s = Store.Settings;
        var t = NewTab(L.T("tab_email"));

        AddGroup(t, "og_email");
        AddNote(t, L.T("email_note"), 100);
        // When email_enabled was never saved, it defaults to on if EmailReport already has at
        // least one recipient.
        _emEnabled = AddCheck(t, Opt("email_enabled"),
            s.GetBool("email_enabled", EmailReport.Recipients().Count > 0));
        // A list of addresses is never translated, and the Semitic layout mirrors the commas around it.
        AddRow(t, Opt("email_recipients"), _emRecipients = Text_(s.Get("summary_email", "")));
        _emRecipients.RightToLeft = RightToLeft.No;
        // When email_time is unset, summary_time is used. SaveEmail writes only email_time.
        AddRow(t, Opt("email_time"), _emTime = Text_(s.Get("email_time", s.Get("summary_time", ""))));
        _emTime.RightToLeft = RightToLeft.No;
        _emOnClose = AddCheck(t, Opt("email_on_close"), s.GetBool("email_on_close", true));

        AddGroup(t, "og_email_server");
        AddRow(t, Opt("smtp_host"), _emHost = Text_(s.Get("smtp_host", "")));
        _emHost.RightToLeft = RightToLeft.No;
        MainForm.SetCue(_emHost, "smtp.gmail.com");
        AddRow(t, Opt("smtp_port"), _emPort = Num(s.GetInt("smtp_port", 587)));
        _emSsl = AddCheck(t, Opt("smtp_ssl"), s.GetBool("smtp_ssl", true));
        AddRow(t, Opt("smtp_user"), _emUser = Text_(s.Get("smtp_user", "")));
        _emUser.RightToLeft = RightToLeft.No;
        // The stored password is never loaded into the box. SaveEmail writes smtp_pass only when
        // something is typed, so a blank box keeps the saved one.
        AddRow(t, Opt("smtp_pass"), _emPass = Text_(""));
        _emPass.RightToLeft = RightToLeft.No;
        _emPass.UseSystemPasswordChar = true;
        MainForm.SetCue(_emPass, L.T("leave_blank_keep"));
        AddRow(t, Opt("smtp_from"), _emFrom = Text_(s.Get("smtp_from", "")));
        _emFrom.RightToLeft = RightToLeft.No;

        AddGroup(t, "og_email_content");
        _emIncSummary = AddCheck(t, Opt("email_inc_summary"), s.GetBool("email_inc_summary", true));
        _emIncZ = AddCheck(t, Opt("email_inc_z"), s.GetBool("email_inc_z", true));
        _emIncLow = AddCheck(t, Opt("email_inc_low"), s.GetBool("email_inc_low", true));
        _emIncExp = AddCheck(t, Opt("email_inc_expiring"), s.GetBool("email_inc_expiring", true));

        var buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Fill;
        buttons.WrapContents = true;
        buttons.AutoSize = true;
        buttons.Controls.Add(TestBtn(L.T("email_test"), Ui.Green, (x, y) => EmailTest()));
        AddButtonRow(t, buttons);
        // Starts empty. EmailTest later fills it in green, red or normal text.
        _emResult = AddNote(t, "", 110);
        // Never a red ribbon before anything has even been tried.
        _emResult.ForeColor = Ui.Text;
        Finish(t);
        }

        // “Test now” must prove the exact form that is open. Users often test before Save,
        // so the computer must not silently test the previously-saved account.
        void EmailTest()
        {
            // A failed save shows in red and stops the test before anything is sent.
            Apply();
            try { Store.Settings.Save(); }
            catch (Exception ex) { Store.Log(ex); _emResult.ForeColor = Ui.Red; _emResult.Text = ex.Message; return; }

            _emResult.ForeColor = Ui.Text;
            _emResult.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            // SendTest runs on the UI thread, so DoEvents lets the "working" text and wait cursor
            // paint first.
            Application.DoEvents();
            try
            {
                // The colour is set to green before the call. If SendTest throws, the catch
                // replaces it with red.
                _emResult.ForeColor = Ui.GreenText;
                _emResult.Text = EmailReport.SendTest();
            }
            catch (Exception ex)
            {
                Store.Log("email test: " + ex.Message);
                _emResult.ForeColor = Ui.Red;
                _emResult.Text = L.T("email_test_fail", ex.Message);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Text fields are trimmed. A port that cannot be read falls back to 587. The password is
        /// encrypted with Certs.Protect before storing and written only when non-empty.
        /// </summary>
        void SaveEmail(SettingsStore s)
        {
        s.Set("email_enabled", _emEnabled.Checked);
        s.Set("summary_email", _emRecipients.Text.Trim());
        s.Set("smtp_host", _emHost.Text.Trim());
        s.Set("smtp_port", Int(_emPort, 587));
        s.Set("smtp_ssl", _emSsl.Checked);
        s.Set("smtp_user", _emUser.Text.Trim());
        if (_emPass.Text.Length > 0) s.Set("smtp_pass", Certs.Protect(_emPass.Text));
        s.Set("smtp_from", _emFrom.Text.Trim());
        s.Set("email_time", _emTime.Text.Trim());
        s.Set("email_on_close", _emOnClose.Checked);
        s.Set("email_inc_summary", _emIncSummary.Checked);
        s.Set("email_inc_z", _emIncZ.Checked);
        s.Set("email_inc_low", _emIncLow.Checked);
        s.Set("email_inc_expiring", _emIncExp.Checked);
        }

        /// <summary>
        /// Builds the integration tab in two groups. The first is the file export: folder, time,
        /// which data, and a run-now button. The second is the data feed: a switch, a read-only
        /// token and the URL text. The four export checkboxes start from the Integrate.Want
        /// properties, not straight from settings.
        /// </summary>
        void BuildIntegrate()
        {
        var s = Store.Settings;
        var t = NewTab(L.T("tab_integrate"));
        AddGroup(t, "og_integrate");
        AddNote(t, L.T("integrate_note"), 122);

        _igDir = Text_(s.Get("integrate_dir", ""));
        _igDir.RightToLeft = RightToLeft.No;
        MainForm.SetCue(_igDir, @"D:\" + BrandPack.Name.ToLowerInvariant() + "-export");
        AddRow(t, Opt("integrate_dir"), WithButton(_igDir, L.T("integrate_browse"),
            (x, y) => PickIntegrateDir()));
        _igTime = Text_(s.Get("integrate_time", ""));
        _igTime.RightToLeft = RightToLeft.No;
        MainForm.SetCue(_igTime, "23:30");
        AddRow(t, Opt("integrate_time"), _igTime);
        AddNote(t, L.T("integrate_time_note"), 32);

        _igProducts = AddCheck(t, Opt("integrate_products"), Integrate.WantProducts);
        _igSales = AddCheck(t, Opt("integrate_sales"), Integrate.WantSales);
        _igLines = AddCheck(t, Opt("integrate_lines"), Integrate.WantLines);
        _igStock = AddCheck(t, Opt("integrate_stock"), Integrate.WantStock);

        var buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Fill;
        buttons.WrapContents = true;
        buttons.AutoSize = true;
        buttons.Controls.Add(TestBtn(L.T("integrate_now"), Ui.Green, (x, y) => IntegrateNow()));
        AddButtonRow(t, buttons);
        // Shows the last export line from RefreshIntegrate and the result of IntegrateNow.
        _igStatus = ReadOnlyBox(t, 92);

        AddGroup(t, "og_feed");
        AddNote(t, L.T("feed_note"), 122);
        _feedEnabled = AddCheck(t, Opt("feed_enabled"), s.GetBool("feed_enabled", false));
        // Toggling the switch only repaints the URL text. The setting is written in SaveIntegrate.
        _feedEnabled.CheckedChanged += (x, y) => RefreshIntegrate();
        AddNote(t, L.T("feed_needs_web"), 44);

        // The box is read-only, so the token only changes through RegenFeedToken.
        _feedToken = Text_(DataFeed.TokenOrNew());
        _feedToken.ReadOnly = true;
        _feedToken.RightToLeft = RightToLeft.No;
        _feedToken.Font = new Font("Consolas", 12f, FontStyle.Bold);
        AddRow(t, Opt("feed_token"), WithButton(_feedToken, L.T("feed_copy"),
            (x, y) => CopyFeedToken()));
        var feedButtons = new FlowLayoutPanel();
        feedButtons.Dock = DockStyle.Fill;
        feedButtons.WrapContents = true;
        feedButtons.AutoSize = true;
        feedButtons.Controls.Add(TestBtn(L.T("feed_regen"), Ui.Orange, (x, y) => RegenFeedToken()));
        AddButtonRow(t, feedButtons);
        _feedUrls = ReadOnlyBox(t, 168);
        _feedUrls.Font = new Font("Consolas", 10.5f, FontStyle.Regular);
        Finish(t);
        // Runs after Finish, so every button added to the page gets a tab stop.
        Reachable(t);
        // Runs last because it reads _feedUrls, _feedEnabled and _feedToken, which all exist only
        // at this point.
        RefreshIntegrate();
        }

        // A read-only box still wants the shared field feel, not the default menu look.
        TextBox ReadOnlyBox(TableLayoutPanel t, int height)
        {
            // Appends a fixed-height row to the panel and places the box across two columns.
            // RowCount++ returns the old count, which is the index of the new row.
            var box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.Font = Ui.F(11f, false);
            box.BackColor = Ui.Bg;
            box.ForeColor = Ui.Text;
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(4, 8, 4, 4);
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            t.Controls.Add(box, 0, r);
            t.SetColumnSpan(box, 2);
            return box;
        }

        // Every button on the page can be reached with Tab.
        static void Reachable(Control parent)
        {
            // Recurses into containers, so buttons inside the FlowLayoutPanel button rows are
            // reached too.
            foreach (Control c in parent.Controls)
            {
                var b = c as Button;
                if (b != null) b.TabStop = true;
                if (c.HasChildren) Reachable(c);
            }
        }

        void PickIntegrateDir()
        {
            // The dialog is disposed on return. Cancel leaves the typed folder unchanged.
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = L.T("integrate_dir_pick");
                dlg.ShowNewFolderButton = true;
                // The dialog throws on a path typed into the box that does not exist.
                if (_igDir.Text.Trim().Length > 0)
                    try { dlg.SelectedPath = _igDir.Text.Trim(); } catch { }
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Only the text box changes here. The folder is stored by SaveIntegrate.
                _igDir.Text = dlg.SelectedPath;
            }
        }

        void IntegrateNow()
        {
            // Follows the same Apply-then-Save order as EmailTest, so the export uses the folder
            // and options on screen. A failed save is shown in red and stops the run.
            Apply();
            try { Store.Settings.Save(); }
            catch (Exception ex) { Store.Log(ex); IntegrateStatus(false, ex.Message); return; }
            IntegrateStatus(true, L.T("working"));
            Cursor = Cursors.WaitCursor;
            // Integrate.RunNow runs on the UI thread, so DoEvents lets the "working" status paint
            // first.
            Application.DoEvents();
            try
            {
                var r = Integrate.RunNow();
                IntegrateStatus(true, r.Text());
            }
            catch (Exception ex) { IntegrateStatus(false, ex.Message); }
            finally { Cursor = Cursors.Default; }
        }

        void IntegrateStatus(bool ok, string text)
        {
            // Calls can arrive before the integration tab has created its status box. They are
            // dropped instead of throwing.
            if (_igStatus == null) return;
            _igStatus.ForeColor = ok ? Ui.Text : Ui.Red;
            _igStatus.Text = text;
        }

        void CopyFeedToken()
        {
            try
            {
                // Clipboard.SetText can throw when the clipboard is busy. The failure is logged
                // and no status is shown.
                Clipboard.SetText(_feedToken.Text);
                IntegrateStatus(true, L.T("feed_copied"));
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        void RegenFeedToken()
        {
            // Nothing changes unless the owner confirms. The new token is then shown in the box,
            // in the URL text and in the message.
            if (!BigMsg.Confirm(this, L.T("feed_regen_confirm"))) return;
            try
            {
                string fresh = DataFeed.Regenerate();
                _feedToken.Text = fresh;
                RefreshIntegrate();
                BigMsg.Info(this, L.T("feed_regen_done", fresh));
            }
            catch (Exception ex) { Store.Log(ex); IntegrateStatus(false, ex.Message); }
        }

        void RefreshIntegrate()
        {
            if (_igStatus != null)
            {
                // Red only when a run has happened and failed. A till that has never exported
                // shows normal text.
                _igStatus.ForeColor = (Integrate.LastRan && !Integrate.LastWasOk) ? Ui.Red : Ui.Text;
                _igStatus.Text = Integrate.LastLine();
            }
            // _feedUrls is null until BuildIntegrate reaches the feed group.
            if (_feedUrls == null) return;
            string csv = DataFeed.Url("", false);
            // The text is built from the feed URL, the header name and the token in the box.
            string text = L.T("feed_urls", csv, DataFeed.HeaderName, _feedToken.Text.Trim());
            // When the feed is off, a note is put above the URLs and the text is greyed, but the
            // URLs still show.
            if (!_feedEnabled.Checked) text = L.T("feed_off_note") + "\r\n\r\n" + text;
            _feedUrls.ForeColor = _feedEnabled.Checked ? Ui.Text : Ui.Gray;
            _feedUrls.Text = text;
        }

        /// <summary>
        /// Only the switch is saved for the feed. The token is handled by DataFeed itself.
        /// </summary>
        void SaveIntegrate(SettingsStore s)
        {
            s.Set("integrate_dir", _igDir.Text.Trim());
            s.Set("integrate_time", _igTime.Text.Trim());
            s.Set("integrate_products", _igProducts.Checked);
            s.Set("integrate_sales", _igSales.Checked);
            s.Set("integrate_lines", _igLines.Checked);
            s.Set("integrate_stock", _igStock.Checked);
            // The token itself is never created here.
            s.Set("feed_enabled", _feedEnabled.Checked);
        }

        /// <summary>
        /// Adds the internet link block and the pairing block, then keeps their status
        /// lines fresh while the window is open.
        /// </summary>
        void BuildLinkExtras()
        {
            // The two blocks are independent. A failure in either one must never take the
            // whole settings window down with it, so neither call depends on the other.
            try { BuildRelayBlock(); }
            catch (Exception ex) { Store.Log(ex); }
            // Each block returns early when its host panel is missing, so one block can appear
            // without the other.
            try { BuildPairBlock(); }
            catch (Exception ex) { Store.Log(ex); }

            // The WinForms timer ticks on the UI thread, so RefreshLinkStatus can update controls
            // directly. The timer is stopped when the form closes.
            _linkTimer = new System.Windows.Forms.Timer();
            _linkTimer.Interval = 2000;
            _linkTimer.Tick += (s, e) => RefreshLinkStatus();
            _linkTimer.Start();
            FormClosed += (s, e) => { try { _linkTimer.Stop(); } catch { } };
            // The first refresh runs now, so the status does not stay empty for the first 2
            // seconds.
            RefreshLinkStatus();
        }

        // Reopen the panel row Finish() closed, so another block or buttons
        // can be added to the same panel at their own height.
        static void Reopen(TableLayoutPanel t)
        {
            // The last row is removed only when the style and row counts match and that row is the
            // percent filler. For example, 12 rows whose last style is Percent become 11, and
            // later rows are added after row 10. Otherwise the panel is left unchanged.
            if (t.RowCount > 0 && t.RowStyles.Count == t.RowCount
                && t.RowStyles[t.RowCount - 1].SizeType == SizeType.Percent)
            {
                t.RowStyles.RemoveAt(t.RowCount - 1);
                t.RowCount--;
            }
        }

        /// <summary>
        /// The internet addition: a switch, the address to type or scan, and what to
        /// do when it is off. Sits under the web block.
        /// </summary>
        void BuildRelayBlock()
        {
            // The block goes into the same panel as the web switch, after that panel is reopened.
            var t = _webEnabled != null ? _webEnabled.Parent as TableLayoutPanel : null;
            if (t == null) return; // no web block to sit under, so nothing sensible to attach to
            var s = Store.Settings;
            Reopen(t);

            AddGroup(t, "og_link");
            AddNote(t, L.T("link_intro_relay"), 112);

            _linkEnabled = AddCheck(t, Opt("link_enable"), s.GetBool("link_enabled", false));

            // The address comes from Relay.PublicUrl. It is read-only here and is only changed by
            // the regenerate button.
            _linkUrl = Text_(Relay.PublicUrl);
            _linkUrl.ReadOnly = true;
            _linkUrl.RightToLeft = RightToLeft.No;
            _linkUrl.Font = new Font("Consolas", 12f, FontStyle.Bold);
            AddRow(t, Opt("link_url"), WithButton(_linkUrl, L.T("link_copy"), (x, y) =>
            {
                try { Clipboard.SetText(_linkUrl.Text); }
                catch (Exception ex) { Store.Log(ex); }
            }));

            // _linkQr is set before RenderLinkQr, which reads it.
            var qr = new PictureBox();
            _linkQr = qr;
            qr.SizeMode = PictureBoxSizeMode.Zoom;
            qr.Size = new Size(156, 156);
            qr.BackColor = Color.White;
            AddRow(t, "", qr);
            // 172 is the 156-pixel picture plus the top and bottom margins of 8 each.
            t.RowStyles[t.RowCount - 1] = new RowStyle(SizeType.Absolute, 172f);
            // These settings override what AddRow gave the picture, so it stays 156 by 156 at the
            // top left of its cell instead of stretching.
            qr.Dock = DockStyle.None;
            qr.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            qr.Margin = new Padding(4, 8, 4, 8);
            RenderLinkQr();

            _linkStatus = AddNote(t, "", 44);
            _linkStatus.ForeColor = Ui.Text;

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.WrapContents = true;
            buttons.AutoSize = true;
            // After a confirmed regenerate, the text box, the QR picture and the status are all
            // refreshed from the new Relay.PublicUrl.
            buttons.Controls.Add(TestBtn(L.T("link_regen"), Ui.Orange, (x, y) =>
            {
                if (!BigMsg.Confirm(this, L.T("link_regen_confirm"))) return;
                Relay.Regenerate();
                _linkUrl.Text = Relay.PublicUrl;
                RenderLinkQr();
                RefreshLinkStatus();
                BigMsg.Info(this, L.T("link_regen_done", Relay.PublicUrl));
            }));
            AddButtonRow(t, buttons);

            AddNote(t, L.T("link_same_login"), 76);
            Finish(t);
        }

        void RenderLinkQr()
        {
            try
            {
                // The URL is encoded to a module matrix and drawn at 4 pixels per module. The old
                // image is disposed only after the new one is set. If encoding fails, the error is
                // logged and the previous picture stays.
                bool[,] m = QrCode.Encode(Relay.PublicUrl);
                Image old = _linkQr.Image;
                _linkQr.Image = QrCode.ToBitmap(m, 4);
                if (old != null) old.Dispose();
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        void SaveLinkExtras(SettingsStore s)
        {
            // _linkEnabled is null when the relay block was not built, and then link_enabled is
            // left as it is.
            if (_linkEnabled != null) s.Set("link_enabled", _linkEnabled.Checked);
            Relay.ApplySettings();
            // The link listener should run only in primary mode with a licence that allows "link".
            // For example, primary plus licence while not running means WebServer.ApplySettings is
            // called.
            bool shouldHear = s.Get("till_mode", "single") == "primary" && License.Allows("link");
            // _applyingLink stops a nested call from re-entering WebServer.ApplySettings while one
            // is already in progress.
            if (shouldHear != WebServer.LinkRunning && !_applyingLink)
            {
                _applyingLink = true;
                try { WebServer.ApplySettings(); }
                finally { _applyingLink = false; }
            }
            else TillLink.ApplyCluster();
        }

        /// <summary>
        /// The pairing block, on the Till page, under the till settings.
        /// </summary>
        void BuildPairBlock()
        {
            // Sits in the panel that holds the till address box. The handlers below reload that
            // page's controls from settings after each action.
            var t = _tillPrimary != null ? _tillPrimary.Parent as TableLayoutPanel : null;
            if (t == null) return; // no till block to sit under; never fake a pairing control
            Reopen(t);

            var head = AddNote(t, L.T("pair_section"), 40);
            head.Font = Ui.F(12f, true);
            head.ForeColor = Ui.Text;
            AddNote(t, L.T("pair_intro"), 132);

            var buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.WrapContents = true;
            buttons.AutoSize = true;
            buttons.Controls.Add(_pairBtn = TestBtn(L.T("pair_find"), Ui.Green, (x, y) => FindAndPair(false)));
            buttons.Controls.Add(_unpairBtn = TestBtn(L.T("pair_unpair"), Ui.Red, (x, y) =>
            {
                if (!BigMsg.Confirm(this, L.T("pair_unpair_confirm"))) return;
                Cursor = Cursors.WaitCursor;
                try { TillLink.Unpair(); }
                finally { Cursor = Cursors.Default; }
                // After unpairing, the mode box shows 1 for primary and 0 for anything else. The
                // address and https boxes are reloaded from what TillLink saved.
                _tillMode.SelectedIndex = Store.Settings.Get("till_mode", "single") == "primary" ? 1 : 0;
                _tillPrimary.Text = Store.Settings.Get("till_primary", "");
                _tillHttps.Checked = Store.Settings.GetBool("till_primary_https", false);
                RefreshLinkStatus();
                BigMsg.Info(this, L.T("pair_unpaired_msg"));
            }));
            buttons.Controls.Add(_promoteBtn = TestBtn(L.T("pair_promote"), Ui.Orange, (x, y) =>
            {
                if (!BigMsg.Confirm(this, L.T("pair_promote_confirm"))) return;
                Cursor = Cursors.WaitCursor;
                try { TillLink.Promote("the owner pressed the button"); }
                finally { Cursor = Cursors.Default; }
                // Promoting makes this till the primary. The primary address is cleared and the
                // web switch turned on. These are form values that Save still has to store.
                _tillMode.SelectedIndex = 1;
                _tillPrimary.Text = "";
                if (_webEnabled != null) _webEnabled.Checked = true;
                RefreshLinkStatus();
                BigMsg.Info(this, L.T("pair_promoted_msg"));
            }));
            buttons.Controls.Add(_restoreBtn = TestBtn(L.T("lr_check_btn"),
                Ui.Blue, (x, y) =>
            {
                LinkRestoreForm.Open(this);
                RefreshLinkStatus();
            }));
            buttons.Controls.Add(_holdsBtn = TestBtn(L.T("hw_btn", 0),
                Ui.Orange, (x, y) => { LinkHoldsForm.Open(this); RefreshLinkStatus(); }));
            AddButtonRow(t, buttons);

            _tillStatus = AddNote(t, "", 48);
            _tillStatus.ForeColor = Ui.Text;
            Finish(t);

            // Choosing secondary by hand on a till that is not paired yet is treated as the
            // owner's consent to search. A secondary that is already paired never re-searches here.
            _tillMode.SelectedIndexChanged += (s, e) =>
            {
                // Index 2 is secondary. The Focused check limits the search to changes the user
                // makes in the combo, so code that sets SelectedIndex elsewhere does not start a
                // search.
                if (_tillMode.SelectedIndex == 2 && !TillLink.Paired && _tillMode.Focused) FindAndPair(true);
                RefreshLinkStatus();
            };
        }

        /// <summary>
        /// Search once, apply the answer, and keep the owner in the loop.
        ///
        /// One till found pairs after a confirmation. Several give a list to pick from.
        /// </summary>
        void FindAndPair(bool auto)
        {
            // TillLink.Discover(4) runs on a background thread. This thread keeps pumping messages
            // every 50 ms, so the window stays responsive. found is read only after that thread
            // has ended.
            List<TillLink.Found> found = null;
            Cursor = Cursors.WaitCursor;
            if (_tillStatus != null) _tillStatus.Text = L.T("pair_searching");
            Application.DoEvents();
            try
            {
                var go = new Thread(() => { found = TillLink.Discover(4); });
                go.IsBackground = true;
                go.Start();
                while (go.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }
            }
            finally { Cursor = Cursors.Default; }

            // With nothing found, an automatic search stays silent and a button press shows
            // pair_none.
            if (found == null || found.Count == 0)
            {
                RefreshLinkStatus();
                if (!auto) BigMsg.Info(this, L.T("pair_none"));
                return;
            }

            // One result is taken directly. Several results go to PickTill, where a null answer
            // means the owner cancelled.
            TillLink.Found pick = found.Count == 1 ? found[0] : PickTill(found);
            if (pick == null) { RefreshLinkStatus(); return; }

            // Only the single-result case asks for confirmation, because a choice from the list is
            // already a confirmation.
            if (found.Count == 1 && !BigMsg.Confirm(this, L.T("pair_auto_offer", pick.Name, pick.Ip)))
            { RefreshLinkStatus(); return; }

            // Pair calls this delegate when it needs the code. The text is cleaned to the
            // pairing-code format, and empty or cancelled input becomes null.
            string done = TillLink.Pair(pick, delegate
            {
                string code = NumPad.AskText(this, L.T("pair_enter_code"),
                    L.T("pair_enter_code_sub"), false, new decimal[0], false);
                code = code == null ? "" : CodeMask.Clean(code, CodeFormat.PairingCode);
                return code.Length == 0 ? null : code;
            });

            // The Till page boxes now show what the pairing saved; the owner still presses Save.
            var s = Store.Settings;
            // Maps till_mode back to the combo: "secondary" is 2, "primary" is 1 and anything else
            // is 0. The port defaults to 8090 and is written in invariant format.
            _tillMode.SelectedIndex = s.Get("till_mode", "single") == "secondary" ? 2
                : s.Get("till_mode", "single") == "primary" ? 1 : 0;
            _tillPrimary.Text = s.Get("till_primary", "");
            _tillPort.Text = s.GetInt("till_primary_port", 8090).ToString(Fmt.Inv);
            _tillHttps.Checked = s.GetBool("till_primary_https", false);
            _tillName.Text = s.Get("till_name", "");
            // Cluster settings are applied only when the pairing actually took effect.
            if (TillLink.Paired) TillLink.ApplyCluster();

            RefreshLinkStatus();
            BigMsg.Info(this, done);
        }
    }
}
