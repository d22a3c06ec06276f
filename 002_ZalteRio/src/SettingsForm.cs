/*
 * Builds the cloud tab of the settings window and keeps its offline queue view current; the class
 * also declares fields and tab constants for the other tabs. BuildCloudTab reads the cloud flag
 * once and lays out the mode, pairing, subscription and offline sections to match it, so a mode
 * switch only takes effect after a restart. In cloud mode, BuildOfflineSection creates two list
 * views and fills them through FillOfflineLists. It refills them whenever
 * CloudOffline.QueueChanged or CloudLink.StateChanged fires, and drops both handlers when the form
 * is disposed. FitLastColumn stretches the failed list's reason column over the leftover width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using SolsaTec.Devices;

namespace ZalteRio {
	public partial class SettingsForm : Form {
        /// <summary>Settings, cloud tab constant.</summary>
        public const int TabCloud = -2;
        /// <summary>Settings, cloud tab field.</summary>
        TabPage _cloudPage;
        /// <summary>Settings, cloud tab field.</summary>
        TextBox _cloudApp;
        /// <summary>Settings, cloud tab field.</summary>
        Label _offlineStatus;
        /// <summary>Settings, cloud tab field.</summary>
        ListView _offlineQueue;
        /// <summary>Settings, cloud tab field.</summary>
        ListView _offlineFailed;
        /// <summary>Settings, checker tab constant.</summary>
        public const int TabChecker = -5;
        /// <summary>Settings, checker tab field.</summary>
        TabPage _checkerPage;
        /// <summary>Settings, checker tab field.</summary>
        TableLayoutPanel _checkerTable;
        /// <summary>Settings, checker tab field.</summary>
        Label _checkerStatus;
        /// <summary>Settings, checker tab field.</summary>
        ListView _checkerList;

        /// <summary>Settings, checker tab field.</summary>
        Timer _checkerTimer;

        /// <summary>Settings, static state.</summary>
        internal static bool MaskCheckerCode;

        /// <summary>Settings, cloud tab field.</summary>
        RadioButton _cloudOff, _cloudProducts, _cloudFull;
        /// <summary>Settings, cloud tab field.</summary>
        CheckBox _cloudConsent, _cloudAuto;
        /// <summary>Settings, cloud tab field.</summary>
        Label _cloudOut, _cloudLast;

        /// <summary>
        /// The non-negative tab numbers sit alongside the negative ones declared separately
        /// (TabCloud -2, TabDevices -3, TabSync -4, TabChecker -5), so every tab constant in the
        /// class has a distinct value.
        /// </summary>
        public const int TabGeneral = 0, TabPrinter = 1, TabDrawer = 2, TabProducts = 3, TabUsers = 4,
            TabFeatures = 5, TabWeb = 6, TabEta = 7, TabTests = 8, TabBackup = 9, TabLicense = 10;
        CheckBox _etaEnabled;
        ComboBox _etaEnv;
        TextBox _etaClientId, _etaSecret, _etaSerial,
            _etaRin, _etaName, _etaBranch, _etaActivity, _etaGov, _etaCity, _etaStreet, _etaBuilding,
            _etaPsk, _etaFramework, _etaServiceCode;
        ComboBox _etaType, _etaChannel;
        Label _etaStatus;
        readonly TabControl _tabs;

        TextBox _shop, _header, _footer, _currency,
            _brand, _review;
        ComboBox _lang, _look, _scale;
        CheckBox _askAmount, _hideOos, _kitchenEnabled, _partiesEnabled;
        TextBox _shopPhone, _shopAddress, _kitchenAllowIps;
        ComboBox _altNameShow;
        TextBox _kitchenPort;
        TextBox _expiryDays, _staRise, _staFloor, _staSlow;
        ComboBox _printer, _labelPrinter, _a4Printer, _paper, _fontScale,
            _copies;
        TextBox _printable, _feed, _logoMm, _shift, _top;
        Label _printerSees, _driverNote;
        CheckBox _printOnSale, _printDesc, _receiptAltName, _copyChoice;
        ComboBox _drawerMode, _drawerCmd, _drawerPin;
        ComboBox _port, _baud, _trigger;
        TextBox _onMs, _offMs, _pulseMs, _drawerHex, _drawerHost, _drawerTcpPort;
        CheckBox _drawerOnSale, _drawerWithPrint;
        Label _drawerHelp;
        CheckBox _fDiscounts, _fReturns, _fShifts, _fSplit, _fDecimal,
            _fScale, _fModifiers,
            _fRecipes, _fTables,
            _fImages, _fPayables, _fAutoBackup, _fLots, _fPurchasing, _fProc, _fDelivery, _fStaff, _fHr, _fIns,
            _fJobs, _fRemind, _fWeigh, _fCustDisplay;
        ComboBox _custScreen;
        TextBox _custMsg;
        ComboBox _custType;
        ComboBox _polePort, _poleBaud, _poleCmd;
        TextBox _poleCols, _poleRows, _poleWelcome;
        CheckBox _poleAscii;
        Label _poleOut;
        CheckBox _dmenuAuto, _kitchenPrint, _updateCheck;
        CheckBox _fPriceTiers, _fPayQr, _payQrReceipt, _tillHttps;
        ComboBox _kitchenPrinter;
        ComboBox _tillMode;
        TextBox _tillName, _tillPrimary, _tillPort, _tillUser, _tillPass;
        TextBox _payQrLabel;
        CheckBox _fService, _fVariants, _fInvoice, _invoiceAutoClient;
        TextBox _discountMax, _vatPercent, _vatNumber,
            _servicePercent, _scalePrefix, _tableCount, _autoBackupDir;
        ComboBox _scaleFormat, _vatMode, _invoiceFormat;
        bool _etaWasEnabled;
        TextBox _sumTime, _sumToken, _sumChat;
        CheckBox _webEnabled, _webLanOnly, _webLog, _webHttps;
        TextBox _webPort, _webAllowIps, _webSession, _webPublicHost;
        TextBox _webCertFile, _webCertPass, _webCertThumb;
        ComboBox _webBind;
        Label _webStatus;
        TextBox _webOut;
        TextBox _output, _log;
        PictureBox _preview;
        private readonly bool _productsOnly;
        private ProductsPanel _productsPanel;
        string _optKey;
        string _lastWhyKey;

        CheckBox _fCost, _fExpiry, _fStockFields;
        Label _licStatus, _licCode;
        IllustrationBox _licPic;
        TierStrip _licStrip;
        Label _lastBackupNote;

        ComboBox _deviceCatalogueRole, _deviceCatalogueModel;
        Label _deviceCatalogueGuide, _deviceScannerResult;
        TextBox _deviceScannerInput;
        List<DeviceDefinition> _deviceCatalogueChoices;
        FlowLayoutPanel _deviceCatalogueGrid;
        PictureBox _deviceCataloguePicture;
        public const int DevicePictureSize = 88;
        static DeviceCatalog _deviceArtCatalog;

public const int TabDevices = -3;
TableLayoutPanel _devicesTable;
Label _devicesMessage;
ComboBox _devicesNetwork;
TabPage _devicesPage;
bool _devicesLoaded;
bool _devicesWorking;
BluetoothFinder.Result _bt;
bool _btScanned;
bool _netSearched;
Label _devicesSummary;

CheckBox _emEnabled, _emSsl, _emOnClose, _emIncSummary, _emIncZ, _emIncLow, _emIncExp;
TextBox _emHost, _emPort, _emUser, _emPass, _emFrom, _emRecipients, _emTime;
Label _emResult;

TextBox _igDir, _igTime, _igStatus;
CheckBox _igProducts, _igSales, _igLines, _igStock;
TextBox _feedToken, _feedUrls;
CheckBox _feedEnabled;
CheckBox _linkEnabled;
TextBox _linkUrl;
PictureBox _linkQr;
Label _linkStatus;
Label _tillStatus;
Button _pairBtn, _unpairBtn, _promoteBtn, _restoreBtn;
Button _holdsBtn;
System.Windows.Forms.Timer _linkTimer;
bool _applyingLink;

CheckBox _ptsOn, _stpOn, _stpReceipt;
TextBox _ptsEarn, _ptsPer, _ptsValue, _ptsMin, _ptsMax, _ptsExpiry, _ptsWelcome,
    _stpNeeded, _stpMin, _stpReward, _stpExpiry;
ComboBox _stpEarn;
CheckedListBox _ptsExclude;
CheckedListBox _stpCats;
Label _ptsExample;

// Width of the left-hand tab list and of one tab's caption.
private const int NavW = 232, NavItemW = 186;

ComboBox _payDriver, _payQrMode, _payQrProvider;
CheckBox _payConfirm, _payAsk4, _payPrintRef;
TextBox _payExpiry;
Label _payTestOut;
System.Collections.Generic.Dictionary<string, string> _payLoaded;

CheckBox _scaleEnabled, _scaleStable;
ComboBox _scalePort, _scaleBaud, _scaleProto, _scaleUnit;
Label _scaleOut;

CheckBox _phoneHome;
ComboBox _updateMode;
TextBox _diagNote;
TextBox _supOut;
            /// <summary>Settings, sync tab constant.</summary>
            public const int TabSync = -4;
            /// <summary>Settings, sync tab field.</summary>
            TableLayoutPanel _syncTable;
            /// <summary>Settings, sync tab field.</summary>
            TabPage _syncPage;
            /// <summary>Settings, sync tab field.</summary>
            Label _syncStatus, _syncMsg, _syncPreview;
            /// <summary>Settings, sync tab field.</summary>
            LinkLabel _syncHelp;
            /// <summary>Settings, sync tab field.</summary>
            ProgressBar _syncBar;
            /// <summary>Settings, sync tab field.</summary>
            TextBox _syncCodeBox;
            /// <summary>Settings, sync tab field.</summary>
            Button _syncConfirm;
            /// <summary>Settings, sync tab field.</summary>
            ListView _syncMembers;
            object _syncCodeAnswer, _syncPreviewAnswer, _syncStatusAnswer;
            bool _syncWasIn, _syncWorking;
            /// <summary>Settings, sync tab field.</summary>
            Timer _syncTimer;

        /// <summary>
        /// The tab's content depends on Store.CloudMode at build time. The offline section, and
        /// with it _offlineQueue, exists only in cloud mode, which is why FillOfflineLists first
        /// checks for null.
        /// </summary>
        void BuildCloudTab() {
            TableLayoutPanel t = NewTab(CT.T("tab_cloud"));
            // The cast relies on NewTab placing the table two levels under a TabPage; it throws if
            // that nesting differs. The page is kept in _cloudPage for later reference.
            _cloudPage = (TabPage)t.Parent.Parent;
            // Read once, so flipping the mode later does not rebuild this tab; both switch actions
            // instead tell the user to restart and close the form.
            bool cloud = Store.CloudMode;

            CloudHead(t, CT.T("cloud_head_mode"));
            AddNote(t, CT.T("mode_current", cloud ? CT.T("mode_cloud") : CT.T("mode_local")), 40);
            AddNote(t, cloud ? CT.T("mode_cloud_note") : CT.T("mode_local_note"), 56);
            FlowLayoutPanel sw = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                WrapContents = true };
            // Cloud mode offers only the switch back to local. Local mode offers two buttons:
            // switching to cloud and the MoveToCloud flow, whose explanatory note is added just
            // below the row.
            if (cloud)
                sw.Controls.Add(TestBtn(CT.T("mode_switch_local"), Ui.Orange, delegate { SwitchToLocal(); }));
            else {
                sw.Controls.Add(TestBtn(CT.T("mode_switch_cloud"), Ui.Blue, delegate { SwitchToCloud(); }));
                sw.Controls.Add(TestBtn(L.T("move_btn"), Ui.Orange, delegate { MoveToCloud.Run(this); }));
            }
            AddButtonRow(t, sw);
            if (!cloud) {
                AddNote(t, L.T("move_cloud_note"), 44);
            }

            CloudHead(t, CT.T("cloud_head_link"));
            // When paired, the display name falls back to CloudLink.DeviceName if the identity
            // name is empty, followed by tenant and branch; otherwise a plain not-paired line is
            // shown.
            AddNote(t, CloudLink.Paired
                ? CT.T("pair_paired_as", CloudLink.Identity.Name.Length > 0 ? CloudLink.Identity.Name : CloudLink.DeviceName,
                    CloudLink.Identity.Tenant, CloudLink.Identity.Branch)
                : CT.T("pair_not_paired"), 40);
            // The saved cloud_app value defaults to an empty string. Right-to-left is switched off
            // so the URL keeps left-to-right order whatever direction the form uses.
            _cloudApp = Text_(Store.Settings.Get("cloud_app", ""));
            _cloudApp.RightToLeft = RightToLeft.No;
            AddRow(t, CT.T("cloud_app_url"), _cloudApp);
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            row.Controls.Add(TestBtn(CT.T("open_web"), Ui.Blue, delegate { CloudLink.OpenWeb(this, ""); }));
            if (cloud) {
                // Re-pairing only shows the restart notice when PairForm.Run returns true. Unlike
                // the mode switches, the form stays open.
                row.Controls.Add(TestBtn(CT.T("pair_again"), Ui.Gray,
                    delegate { if (PairForm.Run(this)) BigMsg.Info(this, CT.T("mode_restart")); }));
            }
            AddButtonRow(t, row);

            if (cloud) {
                CloudHead(t, CT.T("cloud_head_sub"));
                AddNote(t, CT.T("cloud_status_line",
                    CloudPlans.PlanName(CloudLink.Subscription.Plan, L.IsArabic),
                    CT.Status(CloudLink.Subscription.Status)), 40);
                // Describe also returns a colour through c, which this note does not use; the
                // connection text is shown together with CloudLink.ChangeId.
                Color c; AddNote(t, CT.T("cloud_conn", CloudStatus.Describe(out c), CloudLink.ChangeId), 40);
                FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                    WrapContents = true };
                p.Controls.Add(TestBtn(CT.T("banner_pay"), Ui.Green,
                    delegate { CloudLink.OpenWeb(this, "billing"); }));
                AddButtonRow(t, p);
                BuildOfflineSection(t);
            }
            Finish(t);
        }

        // Queued while not connected; visible and retryable here so nothing that
        // reached the shop is invisible just because the link had not come back.
        void BuildOfflineSection(TableLayoutPanel t) {
            CloudHead(t, CT.T("cloud_head_offline"));
            AddNote(t, CT.T("offline_queue_note", CloudOffline.Letter), 64);
            // Starts empty; FillOfflineLists writes the pending count, last sync time, failed
            // count and any last error into it.
            _offlineStatus = AddNote(t, "", 36);
            _offlineStatus.ForeColor = Ui.Text;

            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                WrapContents = true };
            row.Controls.Add(TestBtn(CT.T("sync_now"), Ui.Blue, delegate { CloudOffline.SyncNow(); }));
            AddButtonRow(t, row);

            // The pending list has four columns: time, kind, number and a centred amount. The
            // failed list below adds a fifth column for the reason.
            _offlineQueue = Ui.BigList(11F, 30);
            _offlineQueue.Columns.Add(CT.T("offline_col_time"), 110);
            _offlineQueue.Columns.Add(CT.T("offline_col_kind"), 120);
            _offlineQueue.Columns.Add(CT.T("offline_col_no"), 110);
            _offlineQueue.Columns.Add(CT.T("offline_col_amount"), 110, HorizontalAlignment.Center);
            AddTall(t, _offlineQueue, 190);

            AddNote(t, CT.T("offline_failed_head"), 36).ForeColor = Ui.Red;
            _offlineFailed = Ui.BigList(11F, 30);
            _offlineFailed.Columns.Add(CT.T("offline_col_time"), 110);
            _offlineFailed.Columns.Add(CT.T("offline_col_kind"), 120);
            _offlineFailed.Columns.Add(CT.T("offline_col_no"), 110);
            _offlineFailed.Columns.Add(CT.T("offline_col_amount"), 100, HorizontalAlignment.Center);
            _offlineFailed.Columns.Add(CT.T("offline_col_reason"), 320);
            AddTall(t, _offlineFailed, 150);
            // The reason column takes up the remaining width; a reason that does
            // not fit still shows whole on hover.
            _offlineFailed.ShowItemToolTips = true;
            // Each resize recomputes the reason column so it keeps filling whatever width the
            // other columns leave.
            _offlineFailed.Resize += delegate { FitLastColumn(_offlineFailed); };

            FlowLayoutPanel btns = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                WrapContents = true };
            // Only the first selected row is retried. Its Tag holds the command's Seq, set in
            // FillOfflineLists, and the unboxing cast to long requires Seq to be stored as a long.
            // With nothing selected the click does nothing.
            btns.Controls.Add(TestBtn(CT.T("offline_retry"), Ui.Blue, delegate {
                if (_offlineFailed.SelectedItems.Count == 0)
                    return;
                int taken = CloudOffline.Retry((long)_offlineFailed.SelectedItems[0].Tag);
                // A message appears only when Retry reports at least one command taken back; a
                // zero result stays silent.
                if (taken > 0)
                    BigMsg.Info(this, CT.T("offline_retried", taken));
            }));
            btns.Controls.Add(TestBtn(CT.T("offline_retry_all"), Ui.Gray, delegate {
                // This retry-all button passes 0 instead of a sequence number, and reports the
                // count the same way as a single retry.
                int taken = CloudOffline.Retry(0);
                if (taken > 0)
                    BigMsg.Info(this, CT.T("offline_retried", taken));
            }));
            AddButtonRow(t, btns);
            // The first fill happens before the handlers are attached, so the lists are populated
            // even if no event ever fires.
            FillOfflineLists();
            // Any exception during a refresh is logged and swallowed, so a failed refill does not
            // travel back into whoever raised the event.
            EventHandler onQueue = delegate { try { FillOfflineLists(); } catch (Exception ex) { Store.Log(ex); } };
            CloudOffline.QueueChanged += onQueue;
            // Linking/unlinking changes what is worth showing here.
            CloudLink.StateChanged += onQueue;
            // Both events live on static-looking types that outlive the form. Without this unhook
            // they would keep calling FillOfflineLists on disposed controls and keep the form
            // reachable.
            Disposed += delegate { CloudOffline.QueueChanged -= onQueue; CloudLink.StateChanged -= onQueue; };
        }

        /// <summary>Settings, internal behavior.</summary>
        internal static void FitLastColumn(ListView lv) {
            if (lv == null || lv.Columns.Count == 0 || lv.IsDisposed)
                return;
            int others = 0;
            for (int i = 0; i < lv.Columns.Count - 1; i++)
                others += lv.Columns[i].Width;
            int last = Math.Max(200, lv.ClientSize.Width - others - 4);
            if (lv.Columns[lv.Columns.Count - 1].Width != last)
                lv.Columns[lv.Columns.Count - 1].Width = last;
        }

        /// <summary>
        /// RowCount++ returns the old count, which becomes the new row's index. The row gets a
        /// fixed pixel height, and the control spans both columns, so this assumes a two-column
        /// table.
        /// </summary>
        void AddTall(TableLayoutPanel t, Control c, int height) {
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(4);
            t.Controls.Add(c, 0, r);
            t.SetColumnSpan(c, 2);
        }

        /// <summary>Settings, cloud tab method.</summary>
        public void FillOfflineLists() {
            // Returns early when the offline section was never built, which happens in local mode,
            // or when there is no queue to show.
            if (_offlineQueue == null || CloudOffline.Queue == null)
                return;
            List<OfflineCommand> pending = CloudOffline.Queue.Pending;
            List<OfflineFailed> failed = CloudOffline.Queue.Failed;
            // DateTime.MinValue marks a queue that has never synced and is shown as the "never"
            // text rather than a date.
            string last = CloudOffline.LastSync == DateTime.MinValue ? CT.T("offline_never")
                : CloudOffline.LastSync.ToString("yyyy-MM-dd HH:mm", Fmt.Inv);
            // Any non-empty last error is appended on its own line beneath the counts.
            _offlineStatus.Text = CT.T("offline_queue_status", pending.Count, last, failed.Count)
                + (CloudOffline.LastError.Length > 0 ? "\n" + CloudOffline.LastError : "");

            // Both lists are cleared and rebuilt completely inside BeginUpdate/EndUpdate, so a
            // refill does not repaint row by row.
            _offlineQueue.BeginUpdate();
            _offlineQueue.Items.Clear();
            foreach (OfflineCommand c in pending) {
                ListViewItem row = new ListViewItem(When(c.At));
                row.SubItems.Add(CT.Kind(c.Kind));
                // The number column shows the provisional number when there is one, except for
                // customer commands, which show their note instead.
                row.SubItems.Add(c.Provisional.Length > 0 && c.Kind != "customer"
                    ? c.Provisional : c.Note);
                // The amount is shown without sign, so -25 and 25 display alike; a zero amount
                // leaves the cell blank.
                row.SubItems.Add(c.Amount != 0 ? Fmt.Money(Math.Abs(c.Amount)) : "");
                _offlineQueue.Items.Add(row);
            }
            _offlineQueue.EndUpdate();

            _offlineFailed.BeginUpdate();
            _offlineFailed.Items.Clear();
            foreach (OfflineFailed f in failed) {
                ListViewItem row = new ListViewItem(When(f.Command.At));
                row.SubItems.Add(CT.Kind(f.Command.Kind));
                row.SubItems.Add(f.Command.Provisional.Length > 0 && f.Command.Kind != "customer"
                    ? f.Command.Provisional : f.Command.Note);
                row.SubItems.Add(f.Command.Amount != 0 ? Fmt.Money(Math.Abs(f.Command.Amount)) : "");
                // The reason cell combines the plain-language text with the code in brackets. The
                // tooltip set below adds the raw reason when it is not blank.
                row.SubItems.Add(f.Plain() + " (" + f.Code + ")");
                // The reason is kept whole where the row is pointed at.
                row.ToolTipText = f.Plain() + (Fmt.IsBlank(f.Reason) ? "" : "\n" + f.Reason);
                // The Retry button reads this Seq back from the first selected row.
                row.Tag = f.Command.Seq;
                row.ForeColor = Ui.Red;
                _offlineFailed.Items.Add(row);
            }
            _offlineFailed.EndUpdate();
            // Rows can be refilled after the column was last sized.
            FitLastColumn(_offlineFailed);
        }

        /// <summary>
        /// Turns an ISO stamp into local time as month-day hour:minute using invariant formatting.
        /// A stamp that fails to parse yields an empty string rather than an error.
        /// </summary>
        static string When(string iso) {
            DateTimeOffset d;
            return !Stamps.TryParseIso(iso, out d) ? ""
                : Stamps.Local(d).ToString("MM-dd HH:mm", Fmt.Inv);
        }

        /// <summary>
        /// A section heading is a 44-pixel note restyled with a larger bold font and the normal
        /// text colour.
        /// </summary>
        void CloudHead(TableLayoutPanel t, string text) {
            Label l = AddNote(t, text, 44);
            l.Font = Ui.F(13F, true);
            l.ForeColor = Ui.Text;
        }

        /// <summary>
        /// Builds a padded one-column table holding a wrapped label, capped at 760 pixels wide,
        /// above a button that opens the web app at the given page. Because the method is static,
        /// the open call passes null as its owner.
        /// </summary>
        static Control CloudNote(string text, string page) {
            TableLayoutPanel t = Ui.Table(1, 3);
            Ui.Rows(t, 0, 0, -100);
            t.Padding = new Padding(24);
            Label l = Ui.WrapLbl(text, 13F, false, ContentAlignment.TopLeft);
            l.ForeColor = Ui.Text; l.AutoSize = true; l.MaximumSize = new Size(760, 0);
            l.Margin = new Padding(0, 0, 0, 16);
            t.Controls.Add(l, 0, 0);
            Button b = Ui.Btn(CT.T("open_web"), 12F, Ui.Blue, Color.White,
                delegate { CloudLink.OpenWeb(null, page); });
            b.AutoSize = true; b.Padding = new Padding(16, 8, 16, 8);
            t.Controls.Add(b, 0, 1);
            return t;
        }

/// <summary>Settings, cloud action.</summary>
void SwitchToCloud() {
    // The mode is written only after both the confirmation and the pairing succeed. If saving
    // throws, the error is logged and shown and the form stays open; otherwise the user is told to
    // restart and the form closes.
    if (!BigMsg.Confirm(this, CT.T("mode_switch_confirm_cloud"))) return;
    if (!PairForm.Run(this)) return;
    Store.Settings.Set("mode", "cloud");
    try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
    BigMsg.Info(this, CT.T("mode_restart"));
    Close();
}

/// <summary>Settings, cloud action.</summary>
void SwitchToLocal() {
    // Both confirming and the switch itself are handed to ModeSwitch. On confirmation the same
    // restart notice is shown and the form closes.
    if (!ModeSwitch.ConfirmLocal(this)) return;
    ModeSwitch.ToLocal();
    BigMsg.Info(this, CT.T("mode_restart"));
    Close();
}
    }
}
