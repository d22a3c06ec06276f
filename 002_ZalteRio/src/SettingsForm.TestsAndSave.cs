/*
 * Builds the settings window's tests tab and writes every on-screen setting back into
 * Store.Settings. The tests tab holds buttons that print, open or probe the cash drawer, plus an
 * output box, a receipt preview and a log reader. Every test goes through Run, which calls Apply
 * first, so the tests use the values currently typed rather than the last saved ones. Apply only
 * copies the form into the settings store in memory. Save calls Apply, persists the store, then
 * restarts or rebuilds the parts that depend on changed values before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    public partial class SettingsForm : Form
    {
        // ---------------------------------------------------------------- the preview / drawer test / log
        private void BuildTests()
        {
            TabPage page = new TabPage(L.T("tab_tests"));
            page.BackColor = Ui.Panel;

            TableLayoutPanel root = Ui.Table(2, 2);
            Ui.Cols(root, -55f, -45f);
            Ui.Rows(root, -100f, 0f);
            root.Padding = new Padding(TabLicense);

            // Left column — the test buttons and the console output.
            TableLayoutPanel left = Ui.Table(1, 2);
            Ui.Rows(left, 0f, -100f);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.AutoSize = true;
            // Each test returns the text for the output box, and Run catches any exception.
            // Printers.Resolve() is called after the print so the message names the printer the
            // job was sent to.
            buttons.Controls.Add(TestBtn(L.T("test_print"), Ui.Blue, delegate(object a, EventArgs b) { Run(delegate() { Receipt.Print(Receipt.SampleSale()); return L.T("sent_to", Printers.Resolve()); }); }));
            buttons.Controls.Add(TestBtn(L.T("test_width"), Ui.Blue, delegate(object a, EventArgs b) { Run(delegate() { Receipt.PrintWidthTest(); return L.T("sent_to", Printers.Resolve()); }); }));
            buttons.Controls.Add(TestBtn(L.T("test_raw"), Ui.Blue, delegate(object a, EventArgs b) { Run(delegate() { RawPrinter.TestPage(Printers.Resolve()); return L.T("sent_to", Printers.Resolve()); }); }));
            buttons.Controls.Add(TestBtn(L.T("test_drawer"), Ui.Orange, delegate(object a, EventArgs b)
            {
                Run(delegate()
                {
                    // When the drawer mode is "none" the test returns a notice and never calls
                    // Drawer.Open.
                    if (Drawer.Mode == "none") return L.T("drawer_none");
                    Drawer.Open();
                    return L.T("test_ok") + "\r\n" + Drawer.Describe();
                });
            }));
            buttons.Controls.Add(TestBtn(L.T("diagnose_drawer"), Ui.Orange, delegate(object a, EventArgs b) { Run(delegate() { return String.Join("\r\n", Drawer.DiagnoseDrawer().ToArray()); }); }));
            buttons.Controls.Add(TestBtn(L.T("detect_drawer"), Ui.Orange, delegate(object a, EventArgs b)
            {
                // Detection uses the baud, trigger and pulse length currently on the form; the
                // pulse falls back to 300 ms when its box does not parse.
                Run(delegate() { List<string> found = Drawer.Detect(BaudValue(), TriggerValue(), Int(_pulseMs, 300)); return String.Join("\r\n", found.ToArray()) + "\r\n\r\n" + L.T("detect_hint"); });
            }));
            buttons.Controls.Add(TestBtn(L.T("read_status"), Ui.Gray, delegate(object a, EventArgs b) { Run(delegate() { return SelectedPort() + ": " + Drawer.ReadLines(SelectedPort(), BaudValue()); }); }));
            buttons.Controls.Add(TestBtn(L.T("refresh_preview"), Ui.Green, delegate(object a, EventArgs b) { RefreshPreview(); }));
            buttons.Controls.Add(TestBtn(L.T("open_data"), Ui.Gray, delegate(object a, EventArgs b)
            {
                // The exception is only logged, so a failed Explorer launch shows nothing to the
                // operator.
                try { System.Diagnostics.Process.Start("explorer.exe", Store.DataDir); }
                catch (Exception ex) { Store.Log(ex); }
            }));
            buttons.Controls.Add(TestBtn(L.T("backup_restore"), Ui.Green, delegate(object a, EventArgs b)
            {
                using (BackupForm form = new BackupForm()) form.ShowDialog(this);
            }));
            buttons.Controls.Add(TestBtn(L.T("lic_status"), Ui.Blue, delegate(object a, EventArgs b) { ActivationForm.Run(this, false); }));
            left.Controls.Add(buttons, 0, 0);

            // Run writes the result of each test here, prefixed with the time it finished.
            _output = new TextBox();
            _output.Multiline = true;
            _output.ReadOnly = true;
            _output.ScrollBars = ScrollBars.Vertical;
            _output.Font = Ui.F(11f, false);
            _output.Dock = DockStyle.Fill;
            _output.BackColor = Ui.Bg;
            _output.Margin = new Padding(4, 8, 4, 4);
            left.Controls.Add(_output, 0, 1);
            root.Controls.Add(left, 0, 0);

            // Right column — the receipt preview.
            TableLayoutPanel right = Ui.Table(1, 2);
            Ui.Rows(right, 30f, -100f);
            Label pl = Ui.Lbl(L.T("preview"), 11f, true, ContentAlignment.MiddleLeft);
            right.Controls.Add(pl, 0, 0);
            Panel holder = new Panel();
            holder.Dock = DockStyle.Fill;
            holder.AutoScroll = true;
            holder.BackColor = Ui.LightGray;
            _preview = new PictureBox();
            // AutoSize makes the picture box take the image's own size, and AutoScroll on the
            // holder lets a long receipt be scrolled.
            _preview.SizeMode = PictureBoxSizeMode.AutoSize;
            _preview.Location = new Point(12, 12);
            _preview.BackColor = Color.White;
            holder.Controls.Add(_preview);
            right.Controls.Add(holder, 0, 1);
            root.Controls.Add(right, 1, 0);

            // The log.
            TableLayoutPanel logPart = Ui.Table(1, 2);
            Ui.Rows(logPart, 26f, -100f);
            logPart.Controls.Add(Ui.Lbl(L.T("log"), 10.5f, true, ContentAlignment.MiddleLeft), 0, 0);
            _log = new TextBox();
            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.Font = new Font("Consolas", 9f);
            _log.Dock = DockStyle.Fill;
            _log.RightToLeft = RightToLeft.No;
            _log.WordWrap = false;
            logPart.Controls.Add(_log, 0, 1);

            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill;
            scroll.AutoScroll = true;
            // With a minimum height of 720 px, the page scrolls instead of squeezing the layout
            // when the window is shorter than that.
            scroll.AutoScrollMinSize = new Size(0, 720);
            scroll.Controls.Add(root);
            page.Controls.Add(scroll);

            _tabs.TabPages.Add(page);
            // The preview and log are rebuilt each time this tab is entered, so they reflect edits
            // made on other tabs.
            _tabs.SelectedIndexChanged += delegate(object a, EventArgs b)
            {
                if (_tabs.SelectedTab == page) { RefreshPreview(); LoadLog(); }
            };
        }

        /// <summary>
        /// Auto-sizes to the text but never shrinks below 180×50, so short labels still give large
        /// touch targets.
        /// </summary>
        private Button TestBtn(string text, Color color, EventHandler click)
        {
            Button b = Ui.Btn(text, 11f, color, Color.White, click);
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.MinimumSize = new Size(180, 50);
            b.Padding = new Padding(TabLicense, 4, TabLicense, 4);
            return b;
        }

        private delegate string TestAction();

        /// <summary>
        /// Apply runs first so the test sees unsaved edits. DoEvents lets the "working" text and
        /// wait cursor paint before a slow action blocks the UI thread. The finally block restores
        /// the cursor and reloads the log whether the action succeeded or threw, so an error just
        /// logged shows up at once.
        /// </summary>
        private void Run(TestAction action)
        {
            Apply();
            _output.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            try { _output.Text = Fmt.DateTime(DateTime.Now) + "\r\n" + action(); }
            catch (Exception ex) { Store.Log(ex); _output.Text = Fmt.DateTime(DateTime.Now) + "\r\n" + ex.Message; }
            finally { Cursor = Cursors.Default; LoadLog(); }
        }

        private void RefreshPreview()
        {
            Apply();
            try
            {
                float dpi;
                // Converts dots per inch to dots per millimetre: at 96 DPI this is 96 / 25.4 ≈
                // 3.78 pixels per mm, the scale Receipt.Preview is given.
                using (Graphics g = this.CreateGraphics()) dpi = g.DpiX / 25.4f;
                // The new image is set before the old one is disposed, so the picture box never
                // points at a disposed image.
                Image old = _preview.Image;
                _preview.Image = Receipt.Preview(Receipt.SampleSale(), dpi);
                if (old != null) old.Dispose();
            }
            catch (Exception ex) { Store.Log(ex); _output.Text = ex.Message; }
        }

        /// <summary>
        /// A missing log file clears the box. A read failure shows the exception message in place
        /// of the log.
        /// </summary>
        private void LoadLog()
        {
            try
            {
                string path = Path.Combine(Store.DataDir, "log.txt");
                if (!File.Exists(path)) { _log.Text = ""; return; }
                // The newest 60 lines, newest first.
                string[] all = File.ReadAllLines(path, Encoding.UTF8);
                // With 100 lines, start is 40 and the loop walks from index 99 down to 40, giving
                // 60 lines. With fewer than 60 lines, start is 0 and every line is shown.
                int start = Math.Max(0, all.Length - 60);
                StringBuilder sb = new StringBuilder();
                for (int i = all.Length - 1; i >= start; i--) sb.AppendLine(all[i]);
                _log.Text = sb.ToString();
            }
            catch (Exception ex) { _log.Text = ex.Message; }
        }

        // ---------------------------------------------------------------- save
        private int BaudValue()
        {
            int b;
            // Empty, non-numeric, zero or negative input falls back to 9600.
            return (int.TryParse(_baud.Text.Trim(), out b) && b > 0) ? b : 9600;
        }

        private string TriggerValue()
        {
            // Index 3 and an empty selection (-1) both map to "all".
            switch (_trigger.SelectedIndex)
            {
                case 0: return "escpos";
                case 1: return "dtr";
                case 2: return "rts";
                default: return "all";
            }
        }

        /// <summary>
        /// Copies every control into Store.Settings without saving to disk; Run, RefreshPreview and
        /// Save all call it. Numeric boxes are read through Int with a fallback and then clamped.
        /// For example, expiry_warn_days of 500 becomes 365, and -3 becomes 0.
        /// </summary>
        private void Apply()
        {
            SettingsStore s = Store.Settings;
            s.Set("shop_name", _shop.Text.Trim());
            s.Set("shop_phone", _shopPhone.Text.Trim());
            s.Set("shop_address", _shopAddress.Text.Trim());
            s.Set("brand", _brand.Text.Trim());
            s.Set("receipt_header", _header.Text.Trim());
            s.Set("receipt_footer", _footer.Text.Trim());
            // Normalize returning null marks an invalid link. The operator is told, and an empty
            // link is stored in its place.
            string review = ReviewLink.Normalize(_review.Text);
            if (review == null) { BigMsg.Info(this, L.T("review_link_bad")); review = ""; }
            s.Set("review_link", review);
            s.Set("currency", _currency.Text.Trim());
            // The selected index is clamped into the Languages array, so no selection (-1) stores
            // the first language.
            s.Set("language", L.SettingValue(BrandPack.Languages[Math.Max(0, Math.Min(BrandPack.Languages.Length - 1, _lang.SelectedIndex))]));
            // The theme is written only when the operator changed it.
            if (_look != null && _look.SelectedIndex != _lookAtOpen)
            {
                // Recording _lookAtOpen after the write means a second Apply in the same session,
                // from a test and then Save, does not write the theme again.
                s.Set("ui_theme", BrandTheme.Ids[Math.Max(0, Math.Min(BrandTheme.Ids.Length - 1, _look.SelectedIndex))]);
                s.Set("ui_theme_chosen", true);
                _lookAtOpen = _look.SelectedIndex;
            }
            // Only when the operator actually changed the SIZE.
            if (_scale != null && _scale.SelectedIndex >= 0 && _scale.SelectedIndex != _scaleAtOpen)
            {
                // A manual size choice turns automatic scaling off.
                s.Set("ui_scale", ScreenScale.Steps[_scale.SelectedIndex]);
                s.Set("ui_scale_auto", false);
                _scaleAtOpen = _scale.SelectedIndex;
            }
            s.Set("ask_amount", _askAmount.Checked);
            s.Set("hide_out_of_stock", _hideOos.Checked);
            // Where the alternative name is shown.
            if (_altNameShow != null) s.Set("alt_name_show", AltNames.Modes[Math.Max(0, Math.Min(AltNames.Modes.Length - 1, _altNameShow.SelectedIndex))]);
            s.Set("expiry_warn_days", Math.Max(0, Math.Min(365, Int(_expiryDays, 7))));
            // Safety lines — how big a cost jump counts as suspicious,
            // the gross margin that must be protected, and the slow-stock window.
            if (_staRise != null) s.Set("cost_rise_pct", Math.Max(0, Math.Min(500, Int(_staRise, TabLicense))));
            if (_staFloor != null) s.Set("margin_floor_pct", Math.Max(0, Math.Min(95, Int(_staFloor, 0))));
            if (_staSlow != null) s.Set("slow_days", Math.Max(7, Math.Min(365, Int(_staSlow, 45))));
            s.Set("parties_enabled", _partiesEnabled.Checked);
            s.Set("kitchen_enabled", _kitchenEnabled.Checked);
            s.Set("kitchen_allow_ips", _kitchenAllowIps.Text.Trim());
            s.Set("kitchen_print", _kitchenPrint.Checked);
            s.Set("kitchen_printer", _kitchenPrinter.SelectedIndex > 0 ? _kitchenPrinter.Text : "");
            s.Set("update_check", _updateCheck.Checked);
            // Index 1 maps to "primary", 2 to "secondary", and anything else, including no
            // selection, to "single".
            s.Set("till_mode", _tillMode.SelectedIndex == 1 ? "primary" : (_tillMode.SelectedIndex == 2 ? "secondary" : "single"));
            s.Set("till_name", _tillName.Text.Trim());
            s.Set("till_primary", _tillPrimary.Text.Trim());
            s.Set("till_primary_port", Math.Max(1, Math.Min(65535, Int(_tillPort, 8090))));
            s.Set("till_primary_https", _tillHttps.Checked);
            s.Set("till_user", _tillUser.Text.Trim());
            // Empty password boxes leave the stored value untouched, so a secret is replaced only
            // when something is typed. Typed values are passed through Certs.Protect before
            // storing.
            if (_tillPass.Text.Length > 0) s.Set("till_pass", Certs.Protect(_tillPass.Text));
            // A primary till needs the web server for the others to connect to,
            // so choosing that mode turns it on and saves it with the rest.
            if (_tillMode.SelectedIndex == 1 && !_webEnabled.Checked) _webEnabled.Checked = true;
            // Only one locked-feature message is shown per Apply, and parties takes precedence
            // over kitchen. The checked values are still stored below.
            if (_partiesEnabled.Checked && !License.Allows("parties")) License.ShowLocked(this, "parties");
            else if (_kitchenEnabled.Checked && !License.Allows("kitchen")) License.ShowLocked(this, "kitchen");
            s.Set("web_enabled", _webEnabled.Checked);
            int port = Int(_webPort, 8090);
            // A port outside 1–65535 falls back to 8090 rather than being clamped, so 70000
            // becomes 8090, not 65535.
            if (port < 1 || port > 65535) port = 8090;
            s.Set("web_port", port);
            s.Set("web_bind", _webBind.Text.Trim());
            s.Set("web_lan_only", _webLanOnly.Checked);
            s.Set("web_allow_ips", _webAllowIps.Text.Trim());
            // Session length is kept between 1 hour and 30 days (720 hours).
            s.Set("web_session_hours", Math.Max(1, Math.Min(30 * 24, Int(_webSession, 12))));
            s.Set("web_public_host", _webPublicHost.Text.Trim());
            s.Set("web_log", _webLog.Checked);
            s.Set("feat_discounts", _fDiscounts.Checked);
            s.Set("discount_max_percent", Math.Max(0, Math.Min(100, Int(_discountMax, TabLicense))));
            s.Set("feat_returns", _fReturns.Checked);
            s.Set("feat_shifts", _fShifts.Checked);
            s.Set("feat_split", _fSplit.Checked);
            // If the text does not parse, the currently stored VAT percent is passed as the
            // fallback. The result is written with at most two decimals in invariant form: 14 is
            // stored as "14" and 14.5 as "14.5".
            s.Set("vat_percent", Percent(_vatPercent.Text, s.Get("vat_percent", "0")).ToString("0.##", Fmt.Inv));
            s.Set("vat_mode", _vatMode.SelectedIndex == 1 ? "added" : "included");
            s.Set("vat_number", _vatNumber.Text.Trim());
            s.Set("feat_service", _fService.Checked);
            s.Set("service_percent", Percent(_servicePercent.Text, s.Get("service_percent", Host.Country.ServicePercentText)).ToString("0.##", Fmt.Inv));
            s.Set("feat_variants", _fVariants.Checked);
            s.Set("feat_invoice", _fInvoice.Checked);
            s.Set("invoice_auto_client", _invoiceAutoClient.Checked);
            s.Set("invoice_format", _invoiceFormat.SelectedIndex == 1 ? "thermal" : "a4");
            s.Set("a4_printer", _a4Printer.SelectedIndex > 0 ? _a4Printer.Text : "");
            s.Set("feat_cust_display", _fCustDisplay.Checked);
            s.Set("cust_screen", Math.Max(0, _custScreen.SelectedIndex));
            s.Set("cust_msg", _custMsg.Text.Trim());
            // The screen type, and everything the POS-pole needs.
            s.Set("cust_display_type", CustTypes[Math.Max(0, _custType.SelectedIndex)]);
            s.Set("cust_pole_port", PortOf(_polePort, _polePortKeys));
            s.Set("cust_pole_baud", PoleBaud());
            s.Set("cust_pole_cmd", PoleCmds[Math.Max(0, _poleCmd.SelectedIndex)]);
            s.Set("cust_pole_cols", Math.Max(8, Math.Min(40, Int(_poleCols, 20))));
            s.Set("cust_pole_rows", Math.Max(1, Math.Min(4, Int(_poleRows, 2))));
            s.Set("cust_pole_welcome", _poleWelcome.Text.Trim());
            s.Set("cust_pole_ascii_names", _poleAscii.Checked);
            s.Set("feat_pay_qr", _fPayQr.Checked);
            s.Set("pay_qr_label", _payQrLabel.Text.Trim());
            s.Set("pay_qr_receipt", _payQrReceipt.Checked);
            s.Set("dmenu_auto", _dmenuAuto.Checked);
            s.Set("feat_price_tiers", _fPriceTiers.Checked);
            // ETA — the Egyptian Tax Authority's POS link.
            if (_etaEnabled != null)
            {
                s.Set("eta_enabled", _etaEnabled.Checked);
                s.Set("eta_env", _etaEnv.SelectedIndex == 1 ? "preprod" : "prod");
                s.Set("eta_channel", _etaChannel.SelectedIndex == 1 ? "pos" : "erp");
                s.Set("eta_client_id", _etaClientId.Text.Trim());
                if (_etaSecret.Text.Length > 0) s.Set("eta_client_secret", Certs.Protect(_etaSecret.Text));
                s.Set("eta_pos_serial", _etaSerial.Text.Trim());
                if (_etaPsk.Text.Length > 0) s.Set("eta_preshared_key", Certs.Protect(_etaPsk.Text));
                s.Set("eta_pos_framework", _etaFramework.Text.Trim());
                s.Set("eta_receipt_type", _etaType.SelectedIndex == 1 ? "SR" : (_etaType.SelectedIndex == 2 ? "SC" : (_etaType.SelectedIndex == 3 ? "SS" : "S")));
                s.Set("eta_service_code", _etaServiceCode.Text.Trim());
                s.Set("eta_rin", _etaRin.Text.Trim());
                s.Set("eta_name", _etaName.Text.Trim());
                // A blank branch is stored as "0".
                s.Set("eta_branch", _etaBranch.Text.Trim().Length > 0 ? _etaBranch.Text.Trim() : "0");
                s.Set("eta_activity", _etaActivity.Text.Trim());
                s.Set("eta_gov", _etaGov.Text.Trim());
                s.Set("eta_city", _etaCity.Text.Trim());
                s.Set("eta_street", _etaStreet.Text.Trim());
                s.Set("eta_building", _etaBuilding.Text.Trim());
            }
            s.Set("feat_decimal_qty", _fDecimal.Checked);
            s.Set("feat_scale_barcodes", _fScale.Checked);
            // Scale barcodes force decimal quantities on. The checkbox is updated as well, so the
            // form matches what was stored.
            if (_fScale.Checked) { s.Set("feat_decimal_qty", true); _fDecimal.Checked = true; }
            s.Set("scale_prefix", _scalePrefix.Text.Trim().Length > 0 ? _scalePrefix.Text.Trim() : "2");
            s.Set("scale_format", _scaleFormat.SelectedIndex == 1 ? "weight" : "price");
            s.Set("feat_modifiers", _fModifiers.Checked);
            s.Set("feat_recipes", _fRecipes.Checked);
            s.Set("feat_tables", _fTables.Checked);
            s.Set("table_count", Math.Max(1, Math.Min(60, Int(_tableCount, 12))));
            s.Set("feat_images", _fImages.Checked);
            s.Set("feat_payables", _fPayables.Checked);
            // These cascades run in order. Processing turns purchasing on first, and purchasing
            // then turns parties on, so a single proc tick enables all three.
            if (_fPayables.Checked) { s.Set("parties_enabled", true); _partiesEnabled.Checked = true; }
            s.Set("feat_lots", _fLots.Checked);
            s.Set("feat_purchasing", _fPurchasing.Checked);
            s.Set("feat_delivery", _fDelivery.Checked);
            s.Set("feat_staff", _fStaff.Checked);
            s.Set("feat_hr", _fHr.Checked);
            s.Set("feat_instal", _fIns.Checked);
            s.Set("feat_jobs", _fJobs.Checked);
            s.Set("feat_remind", _fRemind.Checked);
            s.Set("feat_weight", _fWeigh.Checked);
            s.Set("feat_proc", _fProc.Checked);
            if (_fProc.Checked) { s.Set("feat_purchasing", true); _fPurchasing.Checked = true; }
            if (_fPurchasing.Checked) { s.Set("parties_enabled", true); _partiesEnabled.Checked = true; }
            s.Set("feat_cost", _fCost.Checked);
            s.Set("feat_expiry", _fExpiry.Checked);
            s.Set("feat_stock_fields", _fStockFields.Checked);
            s.Set("auto_backup", _fAutoBackup.Checked);
            s.Set("auto_backup_dir", _autoBackupDir.Text.Trim());
            s.Set("summary_time", _sumTime.Text.Trim());
            s.Set("summary_telegram_token", _sumToken.Text.Trim());
            s.Set("summary_telegram_chat", _sumChat.Text.Trim());
            s.Set("web_https", _webHttps.Checked);
            s.Set("web_cert_file", _webCertFile.Text.Trim());
            // Spaces are stripped from the thumbprint, so "AB CD" is stored as "ABCD".
            s.Set("web_cert_thumbprint", _webCertThumb.Text.Trim().Replace(" ", ""));
            if (_webCertPass.Text.Length > 0) s.Set("web_cert_pass", Certs.Protect(_webCertPass.Text));
            int kp;
            // An invalid or out-of-range kitchen port is not written, so the previously stored
            // port is kept.
            if (int.TryParse(_kitchenPort.Text.Trim(), out kp) && kp > 0 && kp < 65536) s.Set("kitchen_port", kp);
            s.Set("printer", _printer.SelectedIndex > 0 ? _printer.Text : "");
            s.Set("label_printer", _labelPrinter.SelectedIndex > 0 ? _labelPrinter.Text : "");
            int paper;
            // "58mm" and "58" both parse to 58. A value below 30 or unreadable text falls back to
            // 80.
            if (!int.TryParse(_paper.Text.Trim().Replace("mm", "").Trim(), out paper) || paper < 30) paper = 80;
            s.Set("paper_mm", paper);
            s.Set("printable_mm", Int(_printable, 0));
            int fontScale;
            // The percent sign is removed before parsing. Text that does not parse stores 100, and
            // the parsed value is not clamped.
            if (!int.TryParse(_fontScale.Text.Replace("%", ""), out fontScale)) fontScale = 100;
            s.Set("font_scale", fontScale);
            // The index is zero-based, so the first entry means one copy.
            s.Set("copies", _copies.SelectedIndex + 1);
            s.Set("feed_mm", Int(_feed, 8));
            s.Set("shift_mm", Math.Max(-10, Math.Min(TabLicense, Int(_shift, 0))));
            s.Set("top_mm", Math.Max(0, Math.Min(30, Int(_top, 0))));
            s.Set("logo_mm", Int(_logoMm, 28));
            s.Set("print_on_sale", _printOnSale.Checked);
            s.Set("receipt_choice", _copyChoice.Checked);
            s.Set("print_desc", _printDesc.Checked);
            // The alternative name printed on the receipt.
            if (_receiptAltName != null) s.Set("receipt_alt_name", _receiptAltName.Checked);
            // Index 1 maps to printer, 2 to serial, 3 to net, and anything else to none.
            s.Set("drawer_mode", _drawerMode.SelectedIndex == 1 ? "printer" : (_drawerMode.SelectedIndex == 2 ? "serial" : (_drawerMode.SelectedIndex == 3 ? "net" : "none")));
            s.Set("drawer_host", _drawerHost.Text.Trim());
            s.Set("drawer_tcp_port", Int(_drawerTcpPort, 9100));
            SaveScale(s);
            SaveEmail(s);
            SaveSupport(s);
            SaveIntegrate(s);
            SaveLinkExtras(s);
            SaveCloud(s);
            SaveLoyalty(s);
            SavePayments(s);
            s.Set("drawer_on_sale", _drawerOnSale.Checked);
            s.Set("drawer_cmd", _drawerCmd.SelectedIndex == 1 ? "dle_dc4" : (_drawerCmd.SelectedIndex == 2 ? "bel" : (_drawerCmd.SelectedIndex == 3 ? "custom" : "esc_p")));
            s.Set("drawer_custom_hex", _drawerHex.Text.Trim());
            s.Set("drawer_with_print", _drawerWithPrint.Checked);
            // Index 0 maps to pin2, 1 to pin5, and anything else, including no selection, to both.
            s.Set("drawer_pin", _drawerPin.SelectedIndex == 0 ? "pin2" : (_drawerPin.SelectedIndex == 1 ? "pin5" : "both"));
            s.Set("drawer_on_ms", Int(_onMs, 50));
            s.Set("drawer_off_ms", Int(_offMs, 500));
            s.Set("drawer_port", SelectedPort());
            s.Set("drawer_baud", BaudValue());
            s.Set("drawer_trigger", TriggerValue());
            s.Set("drawer_pulse_ms", Int(_pulseMs, 300));
        }

        private void Save()
        {
            // The PRODUCTS window has no settings to keep — closing it must not rewrite
            // settings it never loaded.
            if (_productsOnly) { Close(); return; }
            // If Apply's license or link messages appear, the save continues afterwards.
            Apply();
            if (_cloudApp != null) Store.Settings.Set("cloud_app", _cloudApp.Text.Trim());
            // After a failed save, return keeps the window open so the operator can retry. A
            // "forbidden" code or HTTP 401 gets a fixed message, and other cloud errors go through
            // CloudLink.Explain.
            try { Store.Settings.Save(); }
            catch (CloudException cx)
            {
                Store.Log("settings: " + cx.Code);
                BigMsg.Error(this, cx.Code == "forbidden" || cx.Status == 401
                    ? CT.T("cloud_settings_manager") : CloudLink.Explain(cx), cx);
                return;
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            // The web server is reapplied when its enabled setting differs from whether it is
            // running. While it runs, it is also reapplied when the port, bind address or HTTPS
            // flag differs from the live values, or when a certificate password was typed.
            if (Store.Settings.GetBool("web_enabled", false) != WebServer.Running ||
                ((WebServer.Running) && (Store.Settings.GetInt("web_port", 8090) != WebServer.Port || Store.Settings.Get("web_bind", "") != WebServer.BindIp ||
                 Store.Settings.GetBool("web_https", false) != WebServer.Https || _webCertPass.Text.Length > 0)))
            {
                WebServer.ApplySettings();
            }
            // Rebuild the customer display so a change takes effect now.
            CustomerScreens.Apply();
            // ETA just switched on — offer the code editor for any input codes still missing.
            if (_etaEnabled != null && _etaEnabled.Checked && !_etaWasEnabled)
            {
                // The prompt appears only when ETA was off when the form opened and is on now, and
                // only if codes are still missing.
                int missing = Eta.MissingCodes().Count;
                if (missing > 0 && BigMsg.Confirm(this, L.T("eta_codes_missing", missing)))
                    EtaCodesForm.Run(this);
            }
            // Close is reached only after a successful save.
            Close();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Covers opening the form with Page(8) already selected, where no tab change happens
            // to trigger the preview and log refresh.
            if (!_productsOnly && _tabs.SelectedTab != null && _tabs.SelectedTab == Page(8)) { RefreshPreview(); LoadLog(); }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes without calling Save, so nothing is written to disk by this path.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private static string DefaultGuide(string role)
        {
            // Unknown roles fall back to "serial_adapter".
            switch (role)
            {
                case "receipt_printer": return "receipt";
                case "label_printer": return "label";
                case "scanner": return "keyboard";
                case "drawer": return "printer_drawer";
                default: return "serial_adapter";
            }
        }
    }
}
