/*
 * Builds three tabs of the settings form: feature switches with their options, backup actions, and
 * the license view. Each build method opens a tab with NewTab, appends rows whose controls are
 * kept in fields of the partial form, and closes it with Finish. Each stored value is read from
 * Store.Settings with a fallback written beside its key. RefreshLicense fills the license tab's
 * label, code, picture and tier strip from License.Current(), so the fields it writes must exist
 * before it runs. RefreshLastBackup rewrites the last-backup note and runs after the manual backup
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    public partial class SettingsForm : Form
    {
        private void BuildFeatures()
        {
            SettingsStore s = Store.Settings;
            var L_ = NewTab(L.T("tab_features"));
            // The number passed to AddNote is the note's row height; BuildLicense works that
            // height out from a note's line count.
            AddNote(L_, L.T("features_intro"), 56);
            // if some features are held back, the tab shouldn't pretend they all work ,  said up front, in red
            if (SomeFeatureLocked())
            {
                // The note is only added when at least one feature is held back, and it gets its
                // own colour and font so it stands apart from the plain notes.
                Label some = AddNote(L_, L.T("tier_some_locked"), 44);
                some.ForeColor = Ui.Red;
                some.Font = Ui.F(11.5f, true);
            }

            // ---- sales: everything about taking a money and keeping control of it
            AddGroup(L_, "og_discounts");
            _fDiscounts = FeatCheck(L_, "feat_discounts");
            // The field is assigned inside the call, so _discountMax is set when the row is added.
            // A missing stored value gives 10.
            AddRow(L_, Opt("discount_max_percent"), _discountMax = Num(s.GetInt("discount_max_percent", 10)));
            _fReturns = FeatCheck(L_, "feat_returns");
            _fShifts = FeatCheck(L_, "feat_shifts");
            _fSplit = FeatCheck(L_, "feat_split");

            // ---- tax
            AddGroup(L_, "og_tax");
            AddNote(L_, L.T("vat_intro"), 44);
            _vatPercent = Text_(s.Get("vat_percent", "0"));
            // Setting RightToLeft to No keeps the percentage left-to-right when the form is
            // mirrored for a right-to-left language.
            _vatPercent.RightToLeft = System.Windows.Forms.RightToLeft.No;
            // The button only copies the country's VAT text into the box. The user can still edit
            // it afterwards.
            AddRow(L_, Opt("vat_percent"), WithButton(_vatPercent, L.T("vat_egypt_btn"),
                delegate { _vatPercent.Text = Host.Country.VatPercentText; }));
            AddRow(L_, Opt("vat_mode"), _vatMode = Combo(false, new string[] { L.T("vat_included"), L.T("vat_added") }));
            // Only the stored string "added" selects index 1. Any other value, including a missing
            // or unknown one, falls back to index 0, which is the "included" entry.
            _vatMode.SelectedIndex = s.Get("vat_mode", "included") == "added" ? 1 : 0;
            AddRow(L_, Opt("vat_number"), _vatNumber = Text_(s.Get("vat_number", "")));
            _vatNumber.RightToLeft = System.Windows.Forms.RightToLeft.No;

            // ---- service charge
            AddGroup(L_, "og_service");
            _fService = FeatCheck(L_, "feat_service");
            // The fallback comes from Host.Country, so a setting that was never stored shows the
            // same value the country button would fill in.
            _servicePercent = Text_(s.Get("service_percent", Host.Country.ServicePercentText));
            _servicePercent.RightToLeft = System.Windows.Forms.RightToLeft.No;
            AddRow(L_, Opt("service_percent"), WithButton(_servicePercent, L.T("service_egypt_btn"),
                delegate { _servicePercent.Text = Host.Country.ServicePercentText; }));
            // service charge is a paid extra ,  say out loud when the active plan does not include it
            string te = TierGapDesk.ServiceNote();
            // An empty note means the plan has nothing to report for the service charge, and then
            // no red label is added.
            if (te.Length > 0)
            {
                Label svc = AddNote(L_, te, 56);
                svc.ForeColor = Ui.Red;
                svc.Font = Ui.F(11.5f, true);
            }
            AddNote(L_, L.T("service_note"), 30);

            // ---- tax invoice: A4 or thermal
            AddGroup(L_, "og_invoice");
            _fInvoice = FeatCheck(L_, "feat_invoice");
            AddRow(L_, Opt("invoice_format"), _invoiceFormat = Combo(false, new string[] { L.T("invoice_fmt_a4"), L.T("invoice_fmt_thermal") }));
            // The stored "thermal" selects the second item. Anything else, including a missing
            // key, selects A4.
            _invoiceFormat.SelectedIndex = s.Get("invoice_format", "a4") == "thermal" ? 1 : 0;
            _invoiceAutoClient = AddCheck(L_, Opt("invoice_auto_client"), s.GetBool("invoice_auto_client", false));

            // ---- the customer display: one feature switch, one display type
            AddGroup(L_, "og_custdisp");
            _fCustDisplay = FeatCheck(L_, "feat_cust_display");
            AddRow(L_, Opt("cust_display_type"), _custType = Combo(false, new string[] {
                L.T("cust_type_none"), L.T("cust_type_monitor"), L.T("cust_type_pole"), L.T("cust_type_led"),
                L.T("cust_type_monitor_pole"), L.T("cust_type_monitor_led") }));
            // The stored key is looked up in CustTypes and the index is used directly. The combo's
            // six items must therefore stay in the same order as CustTypes.
            _custType.SelectedIndex = Array.IndexOf(CustTypes, s.Get("cust_display_type", "monitor"));
            // An unknown stored key gives -1 from IndexOf. It is replaced by 1, the monitor entry,
            // which also matches the "monitor" fallback.
            if (_custType.SelectedIndex < 0) _custType.SelectedIndex = 1;
            // the monitor screen choice ,  has nothing to do with the pole or the LED board
            AddRow(L_, Opt("cust_screen"), _custScreen = Combo(false, CustomerDisplay.ScreenNames()));
            // The stored screen index is clamped into the list. With two screens, a stored 3
            // becomes Min(1, 3) = 1, and a stored -2 becomes Max(0, -2) = 0.
            _custScreen.SelectedIndex = Math.Max(0, Math.Min(_custScreen.Items.Count - 1, s.GetInt("cust_screen", 0)));
            AddRow(L_, Opt("cust_msg"), _custMsg = Text_(s.Get("cust_msg", "")));
            AddNote(L_, L.T("cust_note"), 44);

            // ---- the customer pole display
            AddGroup(L_, "og_pole");
            AddNote(L_, L.T("pole_note"), 84);
            _polePort = Combo(true, new string[0]);
            _polePort.RightToLeft = System.Windows.Forms.RightToLeft.No;
            // FillPortCombo fills the combo and the _polePortKeys list together, and the stored
            // port is passed as the entry to select.
            FillPortCombo(_polePort, _polePortKeys, s.Get("cust_pole_port", "COM1"));
            AddRow(L_, Opt("pole_port"), WithButton(_polePort, L.T("refresh"),
                delegate { FillPortCombo(_polePort, _polePortKeys, PortOf(_polePort, _polePortKeys)); }));
            _poleBaud = Combo(true, new string[] { "2400", "4800", "9600", "19200", "38400", "115200" });
            // The stored rate is written as text rather than picked by index. A baud rate that is
            // not in the list still shows.
            _poleBaud.Text = s.GetInt("cust_pole_baud", 9600).ToString(Fmt.Inv);
            _poleBaud.RightToLeft = System.Windows.Forms.RightToLeft.No;
            AddRow(L_, Opt("baud"), _poleBaud);
            _poleCmd = Combo(false, new string[] { L.T("pole_cmd_epson"), L.T("pole_cmd_aedex"), L.T("pole_cmd_plain"), L.T("pole_cmd_led") });
            // Max(0, …) turns an unknown stored command into the first entry, epson. The customer
            // display type falls back to index 1 instead.
            _poleCmd.SelectedIndex = Math.Max(0, Array.IndexOf(PoleCmds, s.Get("cust_pole_cmd", "epson")));
            AddRow(L_, Opt("pole_cmd"), _poleCmd);
            AddRow(L_, Opt("pole_cols"), _poleCols = Num(s.GetInt("cust_pole_cols", 20)));
            AddRow(L_, Opt("pole_rows"), _poleRows = Num(s.GetInt("cust_pole_rows", 2)));
            _poleWelcome = Text_(s.Get("cust_pole_welcome", ""));
            _poleWelcome.RightToLeft = System.Windows.Forms.RightToLeft.No;
            AddRow(L_, Opt("pole_welcome"), _poleWelcome);
            _poleAscii = AddCheck(L_, Opt("pole_ascii"), s.GetBool("cust_pole_ascii_names", true));
            AddRow(L_, "", Ui.Btn(L.T("pole_test"), 11, Ui.Orange, Color.White, delegate { PoleTest(); }));
            // The output note starts empty, and any text later put in it reads left-to-right.
            _poleOut = AddNote(L_, "", 110);
            _poleOut.RightToLeft = System.Windows.Forms.RightToLeft.No;

            // ---- payment by QR ,  the shop owner's own QR picture, shown to the customer at the moment of paying
            AddGroup(L_, "og_payqr");
            _fPayQr = FeatCheck(L_, "feat_pay_qr");
            // The box only says whether a QR file exists at PayQr.Path_ when the tab is built. It
            // is read-only, so its text changes only through ChoosePayQr, which receives the box.
            TextBox qrBox = Text_(System.IO.File.Exists(PayQr.Path_) ? L.T("pay_qr_set") : L.T("pay_qr_none"));
            qrBox.ReadOnly = true;
            AddRow(L_, Opt("pay_qr_image"),
                WithButton(qrBox, L.T("pay_qr_choose"), delegate { ChoosePayQr(qrBox); }));
            AddRow(L_, Opt("pay_qr_label"), _payQrLabel = Text_(s.Get("pay_qr_label", "")));
            _payQrReceipt = AddCheck(L_, Opt("pay_qr_receipt"), s.GetBool("pay_qr_receipt", false));

            // ---- pricing & unit options
            AddGroup(L_, "og_pricing");
            _fPriceTiers = FeatCheck(L_, "feat_price_tiers");
            AddNote(L_, L.T("price_tiers_note"), 44);
            _fVariants = FeatCheck(L_, "feat_variants");
            _fModifiers = FeatCheck(L_, "feat_modifiers");
            _fDecimal = FeatCheck(L_, "feat_decimal_qty");

            // ---- scale barcodes? say what the box is recognised by and what the number in it means
            AddGroup(L_, "og_scalebar");
            _fScale = FeatCheck(L_, "feat_scale_barcodes");
            AddRow(L_, Opt("scale_prefix"), _scalePrefix = Text_(s.Get("scale_prefix", "2")));
            _scalePrefix.RightToLeft = System.Windows.Forms.RightToLeft.No;
            // a different EAN format reads price or weight at different digits ,  pick which
            AddRow(L_, Opt("scale_format"), _scaleFormat = Combo(false, new string[] { L.T("scale_price"), L.T("scale_weight") }));
            _scaleFormat.SelectedIndex = s.Get("scale_format", "price") == "weight" ? 1 : 0;

            // ---- kitchen & tables
            AddGroup(L_, "og_kitchen");
            _fRecipes = FeatCheck(L_, "feat_recipes");
            _kitchenEnabled = FeatCheckCap(L_, "kitchen_enabled", "send_to_kitchen", "kitchen");
            AddRow(L_, Opt("kitchen_port_lbl"), _kitchenPort = Text_(s.GetInt("kitchen_port", 8077).ToString(Fmt.Inv)));
            _kitchenPort.RightToLeft = System.Windows.Forms.RightToLeft.No;
            List<string> kips = NetInfo.LocalIPs();
            // When no local address is found, "-" is shown instead of an empty join.
            AddNote(L_, L.T("kitchen_server_note", kips.Count > 0 ? string.Join(" , ", kips.ToArray()) : "-"), 46);
            AddRow(L_, Opt("kitchen_allow_lbl"), _kitchenAllowIps = Text_(s.Get("kitchen_allow_ips", "")));
            _kitchenAllowIps.RightToLeft = System.Windows.Forms.RightToLeft.No;
            AddCue(L_, L.T("kitchen_allow_note"));
            // kitchen slips on paper, on the till's printer or another one
            _kitchenPrint = AddCheck(L_, Opt("kitchen_print"), s.GetBool("kitchen_print", false));
            _kitchenPrinter = Combo(false, new string[0]);
            // Item 0 is the "same printer" entry, and the installed printers follow it.
            _kitchenPrinter.Items.Add(L.T("kitchen_printer_same"));
            foreach (string pn in Printers.Installed()) _kitchenPrinter.Items.Add(pn);
            int kpi = _kitchenPrinter.Items.IndexOf(s.Get("kitchen_printer", ""));
            // Only a match above 0 is kept. A stored printer that is no longer installed, or no
            // stored printer at all, gives -1, and that falls back to the same-printer entry.
            _kitchenPrinter.SelectedIndex = kpi > 0 ? kpi : 0;
            AddRow(L_, Opt("kitchen_printer"), _kitchenPrinter);
            AddGroup(L_, "og_tables");
            _fTables = FeatCheck(L_, "feat_tables");
            AddRow(L_, Opt("table_count"), _tableCount = Num(s.GetInt("table_count", 12)));
            AddRow(L_, "", Ui.Btn(L.T("dqr_open"), 10, Ui.Blue, Ui.On(Ui.Blue), delegate { TableQrForm.Open(this); }));
            _dmenuAuto = AddCheck(L_, Opt("dmenu_auto_setting"), s.GetBool("dmenu_auto", true));

            // ---- products form
            AddGroup(L_, "og_products");
            _fImages = FeatCheck(L_, "feat_images");
            // Ticking the box switches pictures in the open products panel at once. When that
            // panel has not been created, nothing happens.
            _fImages.CheckedChanged += delegate { if (_productsPanel != null) _productsPanel.ShowPictures(_fImages.Checked); };

            // ---- parties, payables, lots, purchasing & procurement
            AddGroup(L_, "og_buying");
            _partiesEnabled = FeatCheckCap(L_, "parties_enabled", "parties_enabled", "parties");
            _fPayables = FeatCheck(L_, "feat_payables"); AddNote(L_, L.T("feat_payables_note"), 30);
            // The tier sentence is appended to the note's own text, so both share one row height.
            _fLots = FeatCheck(L_, "feat_lots"); AddNote(L_, L.T("feat_lots_note") + TierGapDesk.NeedsSentence("feat_lots"), 44);
            _fPurchasing = FeatCheck(L_, "feat_purchasing"); AddNote(L_, L.T("feat_purchasing_note") + TierGapDesk.NeedsSentence("feat_purchasing"), 44);
            _fProc = FeatCheck(L_, "feat_proc"); AddNote(L_, L.T("feat_proc_note") + TierGapDesk.NeedsSentence("feat_proc"), 44);
            Button pcd = Ui.Btn(L.T("pcd_settings"), 11, Ui.Blue, Color.White, delegate { ProcSettingsForm.Open(this); });
            pcd.Size = new Size(260, 40);
            AddRow(L_, Opt("pcd_title"), pcd);

            // ---- advanced modules: one switch each, default OFF, most with their own settings button
            AddGroup(L_, "og_modules");
            // The advanced modules are plain checkboxes read straight from Store.Settings, each
            // defaulting to false.
            _fDelivery = AddCheck(L_, Opt("dlv_feat"), Store.Settings.GetBool("feat_delivery", false));
            // When the current plan lacks the module, the box text gains the name of the tier it
            // needs and turns gray. The box itself is still added.
            if (FeatureLocked("feat_delivery")) { _fDelivery.Text = L.T("dlv_feat") + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier("feat_delivery"))); _fDelivery.ForeColor = Ui.Gray; }
            AddCue(L_, L.T("dlv_feat_cue"));
            Button dbtn = Ui.Btn(L.T("dlv_setup"), 11, Ui.Blue, Color.White, delegate { DeliverySetupForm.Open(this); });
            dbtn.Size = new Size(260, 40);
            AddRow(L_, Opt("dlv_channels"), dbtn);
            _fStaff = AddCheck(L_, Opt("stf_feat"), Store.Settings.GetBool("feat_staff", false));
            if (FeatureLocked("feat_staff")) { _fStaff.Text = L.T("stf_feat") + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier("feat_staff"))); _fStaff.ForeColor = Ui.Gray; }
            AddCue(L_, L.T("stf_feat_cue"));
            Button sbtn = Ui.Btn(L.T("stf_setup"), 11, Ui.Blue, Color.White, delegate { StaffSetupForm.Open(this); });
            sbtn.Size = new Size(260, 40);
            AddRow(L_, Opt("stf_setup_row"), sbtn);
            _fHr = AddCheck(L_, Opt("hr_switch_label"), Store.Settings.GetBool("feat_hr", false));
            if (FeatureLocked("feat_hr")) { _fHr.Text = L.T("hr_switch_label") + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier("feat_hr"))); _fHr.ForeColor = Ui.Gray; }
            AddCue(L_, L.T("hr_dk_feat_cue"));
            _fIns = AddCheck(L_, Opt("ins_feature"), Store.Settings.GetBool("feat_instal", false));
            if (FeatureLocked("feat_instal")) { _fIns.Text = L.T("ins_feature") + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier("feat_instal"))); _fIns.ForeColor = Ui.Gray; }
            AddCue(L_, L.T("ins_feat_cue"));
            Button ibtn = Ui.Btn(L.T("ins_settings"), 11, Ui.Blue, Color.White, delegate { InsSettingsForm.Open(this); });
            ibtn.Size = new Size(260, 40);
            AddRow(L_, Opt("ins_feature"), ibtn);
            _fJobs = AddCheck(L_, Opt("job_feature"), Store.Settings.GetBool("feat_jobs", false));
            if (FeatureLocked("feat_jobs")) { _fJobs.Text = L.T("job_feature") + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier("feat_jobs"))); _fJobs.ForeColor = Ui.Gray; }
            AddCue(L_, L.T("job_dk_feat_cue"));
            Button jbtn = Ui.Btn(L.T("job_dk_settings"), 11, Ui.Blue, Color.White, delegate { JobSettingsForm.Open(this); });
            jbtn.Size = new Size(260, 40);
            AddRow(L_, Opt("job_feature"), jbtn);
            _fRemind = AddCheck(L_, Opt("rem_dk_feature"), Store.Settings.GetBool("feat_remind", false));
            if (FeatureLocked("feat_remind")) { _fRemind.Text = L.T("rem_dk_feature") + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier("feat_remind"))); _fRemind.ForeColor = Ui.Gray; }
            AddCue(L_, L.T("rem_dk_feat_cue"));
            Button rbtn = Ui.Btn(L.T("rem_dk_settings"), 11, Ui.Blue, Color.White, delegate { CreditBookSettingsForm.Open(this); });
            rbtn.Size = new Size(260, 40);
            AddRow(L_, Opt("rem_dk_feature"), rbtn);
            // The weight module follows the same pattern but has no cue line before its settings
            // button.
            _fWeigh = AddCheck(L_, Opt("wgt_d_feature"), Store.Settings.GetBool("feat_weight", false));
            if (FeatureLocked("feat_weight")) { _fWeigh.Text = L.T("wgt_d_feature") + "  —  " + L.T("tier_needs", License.TierName(License.NeedTier("feat_weight"))); _fWeigh.ForeColor = Ui.Gray; }
            Button wbtn = Ui.Btn(L.T("wgt_d_settings"), 11, Ui.Blue, Color.White, delegate { WeighSettingsForm.Open(this); });
            wbtn.Size = new Size(260, 40); AddRow(L_, Opt("wgt_d_feature"), wbtn);

            // ---- what the products dialog shows: none of it is needed, and fewer boxes means less to learn
            AddGroup(L_, "og_products_fields");
            AddNote(L_, L.T("feat_fields_note"), 44);
            // These three product-dialog fields default to true, so the products dialog shows all
            // of them until they are switched off here.
            _fCost = AddCheck(L_, Opt("feat_cost"), s.GetBool("feat_cost", true));
            _fExpiry = AddCheck(L_, Opt("feat_expiry"), s.GetBool("feat_expiry", true));
            _fStockFields = AddCheck(L_, Opt("feat_stock_fields"), s.GetBool("feat_stock_fields", true));

            // Finish closes the tab and is called after the last row.
            Finish(L_);
        }

        // ================= backup =================
        private void BuildBackup()
        {
            SettingsStore s = Store.Settings;
            var t = NewTab(L.T("tab_backup"));
            Label bk = Ui.Lbl(L.T("backup_intro"), 11.5f, false, ContentAlignment.MiddleLeft); bk.ForeColor = Ui.Text;
            AddBanner(t, "backup", bk, 136);
            FlowLayoutPanel brow = new FlowLayoutPanel(); brow.Dock = DockStyle.Fill; brow.WrapContents = true; brow.AutoSize = true;
            // After the backup dialog closes, RefreshLastBackup re-reads the last backup time so
            // the note shows a backup just made.
            brow.Controls.Add(TestBtn(L.T("backup_now"), Ui.Green, delegate
            {
                using (BackupForm f = new BackupForm()) f.ShowDialog(this);
                RefreshLastBackup();
            }));
            brow.Controls.Add(TestBtn(L.T("backup_restore"), Ui.Blue, delegate
            {
                // Restore uses the same dialog but does not refresh the last-backup note.
                using (BackupForm f = new BackupForm()) f.ShowDialog(this);
            }));
            brow.Controls.Add(TestBtn(L.T("backup_file_restore"), Ui.Blue, delegate
            {
                RestoreFile.Run(this);
            }));
            brow.Controls.Add(TestBtn(L.T("open_data"), Ui.Gray, delegate
            {
                // A failure to open the data folder is only logged and shows nothing to the user.
                try { System.Diagnostics.Process.Start("explorer.exe", Store.DataDir); } catch (Exception ex) { Store.Log(ex); }
            }));
            brow.Controls.Add(TestBtn(L.T("move_btn"), Ui.Orange, delegate
            {
                MoveToCloud.Run(this);
            }));
            // AddButtonRow gives this button strip an auto-sized row so wrapped buttons are not
            // cut off.
            AddButtonRow(t, brow);
            AddNote(t, L.T("backup_data_at", Store.DataDir), 44);
            AddGroup(t, "og_backup");
            _fAutoBackup = FeatCheck(t, "auto_backup");
            // _autoBackupDir is assigned while the row is built, before the button's delegate can
            // run. The delegate writes a path only when the folder dialog returns OK.
            AddRow(t, Opt("auto_backup_dir"), WithButton(_autoBackupDir = Text_(s.Get("auto_backup_dir", "")), L.T("choose_folder"),
                delegate
                {
                    using (FolderBrowserDialog fd = new FolderBrowserDialog())
                        if (fd.ShowDialog(this) == DialogResult.OK) _autoBackupDir.Text = fd.SelectedPath;
                }));
            _autoBackupDir.RightToLeft = System.Windows.Forms.RightToLeft.No;
            // The note is created empty and filled right away. It must exist first, because
            // RefreshLastBackup skips the update when the field is null.
            _lastBackupNote = AddNote(t, "", 30);
            RefreshLastBackup();
            // the cloud backup, only where it is available
            if (CloudBackup.Available) BuildCloud(t);
            Finish(t);
        }

        // ================= license =================
        private void BuildLicense()
        {
            var t = NewTab(L.T("tab_license"));
            // _licStatus is created before the cloud branch, so the field is never null for
            // RefreshLicense, even though the cloud tab does not place it.
            _licStatus = Ui.Lbl("", 14, true, ContentAlignment.MiddleLeft);
            // cloud: the license tab is one line ,  the code
            if (Store.CloudMode)
            {
                // In cloud mode the tab holds only the code note. It returns before the banner,
                // the buttons, the strip and the RefreshLicense call.
                _licCode = AddNote(t, "", 40);
                Finish(t);
                return;
            }
            // The banner's picture matches the status at build time. RefreshLicense replaces it
            // when the status changes.
            _licPic = AddBanner(t, ActivationForm.StatusIllustration(License.Current()), _licStatus, 136);
            AddNote(t, L.T("lic_tab_code_hint"), 44);
            _licCode = AddNote(t, "", 40);
            // The request code gets a large monospaced bold font and left-to-right order so it can
            // be read out or typed without confusion.
            _licCode.Font = new System.Drawing.Font("Consolas", 18, FontStyle.Bold);
            _licCode.RightToLeft = System.Windows.Forms.RightToLeft.No;
            FlowLayoutPanel row = new FlowLayoutPanel(); row.Dock = DockStyle.Fill; row.WrapContents = true; row.AutoSize = true;
            // After the activation dialog closes, RefreshLicense updates the tab to the new
            // status.
            row.Controls.Add(TestBtn(L.T("lic_tab_activate"), Ui.Green, delegate { ActivationForm.Run(this, false); RefreshLicense(); }));
            row.Controls.Add(TestBtn(L.T("lic_tab_copy"), Ui.Blue, delegate
            {
                // Clipboard access can fail when another process holds the clipboard. The failure
                // is logged instead of crashing the form.
                try { Clipboard.SetText(License.Current().RequestCode); } catch (Exception ex) { Store.Log(ex); }
            }));
            // a copy that is not licensed yet gets the button that opens the offline purchase site
            if (License.Current().Mode != LicenseMode.Licensed)
            {
                // This button is decided when the tab is built. It stays until the tab is rebuilt,
                // even after activating in the same session.
                row.Controls.Add(TestBtn(L.T("lic_buy_offline"), Ui.Green, delegate
                {
                    try { System.Diagnostics.Process.Start(BrandPack.OfflinePurchaseUrl); } catch (Exception ex) { Store.Log(ex); }
                }));
            }
            if (BrandPack.HasSupportWhatsApp)
                row.Controls.Add(TestBtn(L.T("lic_tab_whatsapp"), Ui.Orange, delegate
                {
                    // The request code is placed inside the message text passed to WhatsAppLink.
                    try { System.Diagnostics.Process.Start(BrandPack.WhatsAppLink(L.T("lic_tab_wa_text", License.Current().RequestCode))); } catch (Exception ex) { Store.Log(ex); }
                }));
            AddButtonRow(t, row);

            // the whole ladder, right here ,  which tier this copy holds, and what each one adds
            int tsrow = t.RowCount++;
            t.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 236));
            _licStrip = new TierStrip(true); _licStrip.Margin = new Padding(4, 6, 4, 4);
            t.Controls.Add(_licStrip, 0, tsrow); t.SetColumnSpan(_licStrip, 2);
            // the strip's row must be at least as tall as its content or the last package row is clipped
            _licStrip.SizeChanged += delegate
            {
                // The row height is the strip's needed height plus its vertical margin, with 236
                // as the floor. A needed height of 300 plus a 6+4 margin gives 310, while a needed
                // height of 200 stays at 236.
                int h = Math.Max(236, _licStrip.NeededHeight() + _licStrip.Margin.Vertical);
                // The style is replaced only when the height differs by more than a pixel.
                // Otherwise each layout pass would reset a row that already fits. The count check
                // skips a row index that no longer exists.
                if (tsrow < t.RowStyles.Count && Math.Abs(t.RowStyles[tsrow].Height - h) > 1) t.RowStyles[tsrow] = new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, h);
            };
            AddNote(t, L.T("lic_tab_packages"), 50);
            // what an unlicensed copy is allowed; the licensed copy says nothing, its switches say the rest
            string uses = License.Current().Mode == LicenseMode.Licensed ? "" : TierGapDesk.TrialUses();
            // The height allows one extra line: three lines give 20 + 22 × 4 = 108.
            if (uses.Length > 0) AddNote(t, uses, 20 + 22 * (uses.Split('\n').Length + 1));
            Finish(t);
            // RefreshLicense runs last because it writes to _licCode, _licPic and _licStrip, which
            // are created above.
            RefreshLicense();
        }

        private void RefreshLicense()
        {
            LicenseStatus st = License.Current();
            string s;
            // The three modes pick the status text: licensed names the tier, expired has a fixed
            // text, and any other mode shows the trial days left.
            if (st.Mode == LicenseMode.Licensed) s = L.T("lic_tab_licensed", License.TierName(st.Tier));
            else if (st.Mode == LicenseMode.Expired) s = L.T("lic_tab_expired");
            else s = L.T("lic_tab_trial", st.DaysLeft);
            // a licensed copy also shows when it was activated
            string stamp = st.Mode == LicenseMode.Licensed ? MasterActivation.StampText() : "";
            // The activation stamp is added on its own line, and only when it is non-empty.
            if (stamp.Length > 0) s += "\n" + stamp;
            _licStatus.Text = s;
            // The status colour follows the same three-way split: red for expired, green for
            // licensed, blue otherwise.
            _licStatus.ForeColor = st.Mode == LicenseMode.Expired ? Ui.Red : st.Mode == LicenseMode.Licensed ? Ui.GreenText : Ui.BlueText;
            _licCode.Text = st.RequestCode;
            // The picture and the strip are null when the tab was built in cloud mode, so each is
            // updated only if it exists.
            if (_licPic != null) _licPic.SetImage(ActivationForm.StatusIllustration(st));
            if (_licStrip != null) _licStrip.Mark(st);
        }

        /// <summary>A row that holds buttons: its own AutoSize row style, wrapping, and a real minimum height.</summary>
        private void AddButtonRow(System.Windows.Forms.TableLayoutPanel t, FlowLayoutPanel row)
        {
            // AddRow appends the row, and its style is then replaced through RowCount - 1, the row
            // just added.
            AddRow(t, "", row);
            // An AutoSize style lets the row grow to fit buttons that wrap onto a second line.
            t.RowStyles[t.RowCount - 1] = new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize);
            row.Margin = new Padding(4, 6, 4, 6);
            row.WrapContents = true;          // required for a correct preferred height
            // A 62-pixel minimum keeps one line of buttons fully visible even if the panel reports
            // a smaller preferred height.
            row.MinimumSize = new Size(0, 62);
        }

        private void RefreshLastBackup()
        {
            // AutoBackup.Last returns DateTime.MinValue when there is no backup, and the note then
            // shows the "never" text instead of a date.
            DateTime d = AutoBackup.Last();
            // The note is written only once it exists, since the last-backup note field is null
            // until BuildBackup creates it.
            if (_lastBackupNote != null) _lastBackupNote.Text = L.T("last_backup", d == DateTime.MinValue ? L.T("backup_never") : Fmt.Date(d));
        }
    }
}
