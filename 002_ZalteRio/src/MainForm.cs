using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// `BuildUi` disposes and recreates every child control, so each field that points at a control
    /// is reassigned on every rebuild, and references to old controls go stale after settings, user
    /// or shift changes.
    /// </summary>
    public class MainForm : Form, IScalesItself
    {
        /// <summary>
        /// Standard Win32 character message; `ProcessKeyPreview` inspects it so characters typed
        /// into non-editable children can be redirected to the search box.
        /// </summary>
        private const int WM_CHAR = 0x0102;
        /// <summary>
        /// Standard Win32 device-change message; together with the arrival code below it, `WndProc`
        /// uses it to start the debounced hotplug handling.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        /// <summary>
        /// Standard edit-control message that sets the grey placeholder text shown in an empty text
        /// box; `SetCue` sends it through the P/Invoke below.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Upper limit on product tiles. When more products match, `BuildGrid` shows the first 300
        /// plus one extra tile giving the count of the rest; for example, 450 matches give 300
        /// tiles and a tile reporting 150 more.
        /// </summary>
        internal const int MaxTiles = 300;
        private const int CartActionRow = 3;
        /// <summary>
        /// Height of one row of cart action buttons; `BuildCart` multiplies it by the number of
        /// action rows, and the quiet layout uses it as the height of the quick-button row when
        /// collapsed.
        /// </summary>
        private const int CartActionH = 54;
        /// <summary>
        /// Height of each extra-button row that the quiet layout adds to the cart action area when
        /// its More section is expanded.
        /// </summary>
        private const int CartMoreRowH = 50;
        /// <summary>
        /// Height of the More toggle bar in the quiet layout; it takes no space when there are no
        /// extra buttons to hide.
        /// </summary>
        private const int MoreBarH = 36;
        private const int QuickCount = 4;

        /// <summary>
        /// Sentinel stored in the `Tag` of the overflow tile. Product tiles carry a `Product` in
        /// `Tag`, so the shared click handler can tell the two kinds apart.
        /// </summary>
        private static readonly object MoreTag = new object();
        /// <summary>
        /// Static, so the expanded or collapsed state of the quiet-layout extra buttons survives
        /// each `BuildUi` rebuild, which recreates the toggle button.
        /// </summary>
        private static bool _cartMoreOpen;

        /// <summary>
        /// Set once the day's catalog-update check has run or been skipped;
        /// `ResetCatalogUpdatePrompt` clears it so the next tick checks again.
        /// </summary>
        private bool _catUpdChecked;
        /// <summary>
        /// True while the background suggestion computation runs, so later ticks do not start a
        /// second one.
        /// </summary>
        private bool _catUpdComputing;
        /// <summary>
        /// Suggestions already computed but not yet shown; the prompt waits until the cart is
        /// empty, no dialog is open and no update toast is showing.
        /// </summary>
        private List<CatalogUpdates.Suggestion> _catUpdPending;
        private NoticeToast _catUpdToast;
        private NoticeToast _etaToast;
        private FlowLayoutPanel _catPanel;
        private FlowLayoutPanel _grid;
        private TextBox _search;
        private System.Windows.Forms.Timer _searchTimer;
        private ListView _cart;
        private Label _totalLabel;
        private Label _status;
        private Label _clock;
        private System.Windows.Forms.Timer _clockTimer;
        private System.Windows.Forms.Timer _statusTimer;
        private System.Windows.Forms.Timer _licenseTimer;
        private System.Windows.Forms.Timer _linkTimer;
        /// <summary>
        /// When true, lines are priced at `Price2` where that is positive, and promotions get price
        /// level "W"; `ClearCart` turns it off again.
        /// </summary>
        private bool _wholesale;
        private Button _tierBtn;
        /// <summary>
        /// Selected category filter; null means the "All" button is selected.
        /// </summary>
        private string _category;
        /// <summary>
        /// Last committed sale; reprint, void, invoice and share all act on it, and a successful
        /// void sets it back to null.
        /// </summary>
        private Sale _last;
        /// <summary>
        /// `OnFormClosing` cancels user-initiated closes unless this is set; exit, licence failure
        /// and failed re-login set it before calling `Close`.
        /// </summary>
        private bool _allowClose;
        private Customer _client;
        /// <summary>
        /// Loyalty points the current customer chose to spend. It is reset when the customer
        /// changes or the cart is cleared, and `FitPoints` caps it to what the cart allows.
        /// </summary>
        private long _pointsRedeem;
        private Button _clientBtn;
        private bool _expiryAlertShown;
        /// <summary>
        /// Whole-receipt discount amount; `RefreshCart` keeps it between zero and the current
        /// subtotal.
        /// </summary>
        private decimal _receiptDiscount;
        /// <summary>
        /// Receipt number of the held order loaded into the cart, or 0 for a fresh cart. Re-holding
        /// or selling reuses it, so a table or parked order keeps its number.
        /// </summary>
        private int _heldNo;
        /// <summary>
        /// True when the resumed order was already sent to the kitchen; commit then sends only the
        /// lines added since, not a full ticket.
        /// </summary>
        private bool _heldSentToKitchen;
        /// <summary>
        /// Per-cart override of the print_on_sale setting, toggled by the copy button; null means
        /// follow the setting.
        /// </summary>
        private bool? _copyAsked;
        /// <summary>
        /// `ClearCart` moves `_copyAsked` here before resetting it. Because `CommitSaleUnder`
        /// clears the cart before printing, the choice made for the cart still applies to the sale
        /// just committed.
        /// </summary>
        private bool? _copyForSale;
        private Button _copyBtn;
        private int _heldGuests;
        private int _heldTicket;
        /// <summary>
        /// Snapshot of the lines of a resumed table order as they stood when loaded. Commit and
        /// hold compare against it to send the kitchen only what was added.
        /// </summary>
        private List<SaleLine> _heldSent;
        private Label _totalTitle;
        private Button _selCatBtn;
        private CloudBanner _cloudBanner;
        private System.Windows.Forms.Timer _summaryTimer;
        private System.Windows.Forms.Timer _externalTimer;
        private System.Windows.Forms.Timer _deviceArrivalTimer;
        /// <summary>
        /// Guards the async arrival handler so a timer tick does not start a second run while one
        /// is still awaiting.
        /// </summary>
        private bool _deviceArrivalRunning;
        private IntPtr _deviceNotification;
        private TableLayoutPanel _topBar;
        private Label _topName;
        private FlowLayoutPanel _topActions;
        private Button _topMore;
        private Button _topExit;
        /// <summary>
        /// Re-entrancy guard for `FitTopBar`; changing button visibility and child order inside it
        /// can resize the bar and raise `SizeChanged` again.
        /// </summary>
        private bool _fitting;
        /// <summary>
        /// Width of the quantity column the first time it is fitted; later fits never go below it.
        /// </summary>
        private int _qtyMin;
        /// <summary>
        /// Initial widths of the price and total columns, captured once; `FitMoneyColumns` shrinks
        /// them to their content but never widens them past these.
        /// </summary>
        private int[] _moneyMax;
        private Font _gridFont;
        private Font _gridFontSmall;
        private Font _gridFontAlt;
        private Button _holdBtn;
        private OrderInfo _order;
        /// <summary>
        /// Payment key shared by every card or QR attempt for the current cart, so journal entries
        /// for retries belong together. It is created lazily and cleared when the cart is cleared
        /// or a payment is put aside.
        /// </summary>
        private string _paySaleKey;
        /// <summary>
        /// The `Sale` object that already passed the expiry confirmation before a card charge;
        /// `CommitSaleUnder` skips asking again only for that exact object.
        /// </summary>
        private Sale _expiryCheckedSale;
        private Button _sellerBtn;
        private System.Windows.Forms.Timer _updateTimer;
        private UpdateToast _updateToast;

        /// <summary>
        /// Starts at `MinValue` so the first non-forced licence check is not throttled.
        /// </summary>
        private DateTime _lastLicenseCheck = DateTime.MinValue;
        /// <summary>
        /// The cart itself. `RefreshCart` adds one list-view row per line in the same order, so a
        /// row index in `_cart` is also an index into this list.
        /// </summary>
        private readonly List<SaleLine> _lines = new List<SaleLine>();
        private string _table = "";
        private string _heldNote = "";
        private string _splitFrom = "";
        /// <summary>
        /// Keyboard map of shortcuts; `BuildUi` clears it and each builder re-registers its
        /// bindings.
        /// </summary>
        private readonly KeyMap _km = new KeyMap();
        /// <summary>
        /// Controls that `UpdateWriteButtons` disables in cloud mode when the link is read-only or
        /// the user is waiter-only; it is refilled on every rebuild.
        /// </summary>
        private readonly List<Control> _writeButtons = new List<Control>();
        /// <summary>
        /// Every top-bar action button in display order, with Exit last; the More button is not
        /// included.
        /// </summary>
        private readonly List<Button> _topBtns = new List<Button>();
        /// <summary>
        /// Buttons that stay visible first when the top bar runs out of room, in priority order.
        /// </summary>
        private readonly List<Button> _topKeep = new List<Button>();
        /// <summary>
        /// Buttons currently moved into the top bar's More menu, in display order.
        /// </summary>
        private readonly List<Button> _topHidden = new List<Button>();
        /// <summary>
        /// Click handler of each top-bar button made by `FlowBtn`, so shortcuts and the More menu
        /// can run a hidden button's action directly.
        /// </summary>
        private readonly Dictionary<Button, EventHandler> _topClicks = new Dictionary<Button, EventHandler>();
        /// <summary>
        /// Promotion badge text by product id for the tiles now shown; the tile paint handler reads
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _tileBadges = new Dictionary<string, string>();
        private List<PromoHit> _promoHits = new List<PromoHit>();
        /// <summary>
        /// Promotion version reported by the last promotion pass; `BuildSale` copies it onto the
        /// sale only when there are hits.
        /// </summary>
        private string _promoVersion = "";
        /// <summary>
        /// Identifier of the last settings-move notice shown, so the same notice is not shown twice
        /// in a session.
        /// </summary>
        private string _settingsMoveShown = "";

        /// <summary>
        /// `SendMessageW` declared with a string last parameter, so the cue text is marshalled as a
        /// Unicode pointer for `EM_SETCUEBANNER`.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageCue(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        public MainForm()
        {
            // Shared form setup runs before anything reads fonts, colours or scale.
            Ui.Setup(this, true);
            Text = Brand.DesktopTitle;
            // In cloud mode the form subscribes to static events. The `FormClosed` handler below
            // unsubscribes them, because a static event keeps a reference to the form and would
            // keep calling it after it closes.
            if (Store.CloudMode)
            {
                CloudLink.Sync = this;
                CloudLink.StateChanged += OnCloudState;
                CloudLink.DataChanged += OnCloudData;
                CloudLink.SessionLost += OnCloudSessionLost;
                CloudLink.SessionChanged += OnCloudSessionChanged;
                CloudOffline.SyncFailed += OnCloudSyncFailed;
                FormClosed += (sender, args) =>
                {
                    CloudLink.StateChanged -= OnCloudState;
                    CloudLink.DataChanged -= OnCloudData;
                    CloudLink.SessionLost -= OnCloudSessionLost;
                    CloudLink.SessionChanged -= OnCloudSessionChanged;
                    CloudOffline.SyncFailed -= OnCloudSyncFailed;
                    // Clears the shared sync target only when it still points at this form, so
                    // another form that has taken over is not unhooked.
                    if (CloudLink.Sync == this)
                    {
                        CloudLink.Sync = null;
                    }
                };
            }
            // The UI must exist before the timers start, because their tick handlers write to
            // `_clock` and `_status`.
            BuildUi();

            _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _clockTimer.Tick += (sender, args) =>
            {
                // Ticks every second but shows only hours and minutes, using invariant formatting,
                // with the date on a second line.
                _clock.Text = DateTime.Now.ToString("HH:mm", Fmt.Inv) + "\n" + Fmt.DateShown(DateTime.Today);
            };
            _clockTimer.Start();

            // One-shot timer of 8 seconds: `SetStatus` restarts it, and the tick stops it and
            // blanks the status line, so each message fades 8 seconds after the latest one.
            _statusTimer = new System.Windows.Forms.Timer { Interval = 8000 };
            _statusTimer.Tick += (sender, args) =>
            {
                _statusTimer.Stop();
                _status.Text = "";
            };

            // Every 5 minutes the licence check is forced. The tier-gap notice is offered only
            // when the cart is empty and this form is the active window, so it never interrupts a
            // sale or another dialog.
            _licenseTimer = new System.Windows.Forms.Timer { Interval = 300000 };
            _licenseTimer.Tick += (sender, args) =>
            {
                CheckLicense(true);
                PhoneHome.Daily();
                if (_lines.Count == 0 && ActiveForm == this)
                {
                    TierGapDesk.NoticeOnce(this);
                }
            };
            _licenseTimer.Start();

            // The portal event is marshalled onto the UI thread with `BeginInvoke`, whatever
            // thread raises it. The empty catch covers the form having no handle or being
            // disposed.
            EventHandler onPortal = (sender, args) =>
            {
                try
                {
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        // The portal message is read and cleared at once, so each message appears
                        // on the status line only once.
                        string message = PortalLink.LastMessage;
                        PortalLink.LastMessage = "";
                        if (message.Length > 0 && _status != null)
                        {
                            _status.Text = message;
                            _statusTimer.Stop();
                            _statusTimer.Start();
                        }
                        // The licence timer is stopped while the blocked or activation dialogs are
                        // open, so this re-check runs only outside those dialogs.
                        if (_licenseTimer.Enabled)
                        {
                            CheckLicense(true);
                        }
                    }));
                }
                catch (Exception)
                {
                }
            };
            PortalLink.Changed += onPortal;
            FormClosed += (sender, args) => PortalLink.Changed -= onPortal;

            // Once a minute; the summary and menu work run on thread-pool threads, while the ETA
            // tick and its notice stay on the UI thread because the notice opens a toast.
            _summaryTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _summaryTimer.Tick += (sender, args) =>
            {
                ThreadPool.QueueUserWorkItem(state => Summary.Tick());
                Eta.Tick();
                EtaQuarantineNotice();
                ThreadPool.QueueUserWorkItem(state => MenuAuto.Tick());
            };
            _summaryTimer.Start();

            // Polls every second for product changes written from outside this form.
            _externalTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _externalTimer.Tick += (sender, args) =>
            {
                // An open window may hold the products being replaced; the reload waits until it closes.
                if (!Store.ExternalChange || UpdateWatch.DialogOpen(this))
                {
                    return;
                }
                // The flag is cleared before reloading, so a change that arrives during the reload
                // sets it again and is picked up on the next tick.
                Store.ExternalChange = false;
                try
                {
                    Store.LoadProducts();
                    BuildCategories();
                    BuildGrid();
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
            };
            _externalTimer.Start();

            AttachSupport();
            AttachSettingsMove();

            // Till-link polling every 20 seconds.
            _linkTimer = new System.Windows.Forms.Timer { Interval = 20000 };
            _linkTimer.Tick += (sender, args) => TillLink.Tick();
            _linkTimer.Start();

            try
            {
                // A failure to start the sync service is only logged; the sales screen still
                // opens.
                SyncService.Start(this);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
            FormClosed += (sender, args) => SyncService.Stop();

            MenuAuto.Kick();

            // Lets licence code open the settings on tab 10 with this form as owner. An admin
            // check comes first, and the rebuild after the dialog is queued with `BeginInvoke` so
            // it runs once the caller's stack has returned.
            License.OpenLicenseHook = owner =>
            {
                if (!Ui.RequireAdmin(owner))
                {
                    return;
                }
                using (SettingsForm form = new SettingsForm(10, false))
                {
                    form.ShowDialog(owner);
                }
                try
                {
                    BeginInvoke(new MethodInvoker(AfterSettings));
                }
                catch (Exception)
                {
                }
            };
            // The hook captures this form, so it is removed on close.
            FormClosed += (sender, args) => License.OpenLicenseHook = null;

            // Queued with `BeginInvoke` so the notice is considered after the form has finished
            // showing, and only when the cart is empty and this form is active.
            Shown += (sender, args) =>
            {
                try
                {
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        if (_lines.Count == 0 && ActiveForm == this)
                        {
                            TierGapDesk.NoticeOnce(this);
                        }
                    }));
                }
                catch (Exception)
                {
                }
            };
        }

        /// <summary>
        /// Runs a small state machine on each update tick. An open prompt stops it; pending
        /// suggestions are shown only in a quiet moment; otherwise a once-per-day asynchronous
        /// computation starts. The callback marshals back to the UI thread, marks the day checked,
        /// stores a list with new entries and calls this method again so the prompt can show at
        /// once.
        /// </summary>
        internal void CatalogUpdateTick()
        {
            try
            {
                if (_catUpdToast != null && !_catUpdToast.IsDisposed)
                {
                    return;
                }
                if (_catUpdPending != null)
                {
                    UpdateSchedule.Context context = UpdateContext();
                    // The cart must be empty, no dialog open and no update toast showing;
                    // otherwise the suggestions stay pending for a later tick.
                    if (!context.CartEmpty || context.DialogOpen || (_updateToast != null && !_updateToast.IsDisposed))
                    {
                        return;
                    }
                    ShowCatalogUpdatePrompt(_catUpdPending);
                    return;
                }
                if (_catUpdChecked || _catUpdComputing)
                {
                    return;
                }
                string today = Fmt.Date(DateTime.Today);
                // Any of these skip the check until `ResetCatalogUpdatePrompt` is called: no
                // product permission, a prompt already recorded for today's date, catalog sharing
                // off, or no cached catalog.
                if (!Perms.Can("products") || Store.Settings.Get("catupd_prompt_day", "") == today || !CatalogAccess.Sharing || !Catalog.Cached)
                {
                    _catUpdChecked = true;
                    return;
                }
                _catUpdComputing = true;
                CatalogUpdateDesk.ComputeAsync(new Action<List<CatalogUpdates.Suggestion>>(list =>
                {
                    try
                    {
                        // The computation can finish after the form is gone, so the handle is
                        // checked before marshalling back.
                        if (IsDisposed || !IsHandleCreated)
                        {
                            return;
                        }
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            _catUpdComputing = false;
                            _catUpdChecked = true;
                            if (list != null && CatalogUpdateDesk.NewCount(list) > 0)
                            {
                                _catUpdPending = list;
                                CatalogUpdateTick();
                            }
                        }));
                    }
                    catch (Exception inner)
                    {
                        Store.Log(inner);
                    }
                }));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Today's date and the seen marks are saved before the toast appears, so dismissing it
        /// with Later still counts as today's prompt and the same suggestions are not offered
        /// again.
        /// </summary>
        private void ShowCatalogUpdatePrompt(List<CatalogUpdates.Suggestion> list)
        {
            _catUpdPending = null;
            Store.Settings.Set("catupd_prompt_day", Fmt.Date(DateTime.Today));
            Store.Settings.Save();
            CatalogUpdateDesk.MarkSeen(list);
            Store.Log("catalog updates: prompt at start (" + list.Count.ToString() + " products)");
            _catUpdToast = new NoticeToast("✦  " + L.T("catupd_prompt_title"),
                L.T(CatalogIndex.HasPictures ? "catupd_prompt" : "catupd_prompt_nopic", list.Count),
                L.T("catupd_show"), L.T("catupd_later"), Ui.Orange);
            _catUpdToast.Primary += (sender, args) =>
            {
                _catUpdToast.Close();
                using (CatalogUpdatesForm form = new CatalogUpdatesForm(list))
                {
                    form.ShowDialog(this);
                }
                // The updates dialog can add or change products, so the grid is rebuilt after it
                // closes.
                BuildGrid();
            };
            _catUpdToast.Secondary += (sender, args) => _catUpdToast.Close();
            // Nulling the field lets `CatalogUpdateTick` know no prompt is open.
            _catUpdToast.FormClosed += (sender, args) => _catUpdToast = null;
            _catUpdToast.ShowNear(this);
        }

        /// <summary>
        /// The quarantine count is taken first in the condition, so it is consumed on every minute
        /// tick even when a toast is already open or the form is disposed. Only one notice toast is
        /// shown at a time, and closing it clears the field.
        /// </summary>
        private void EtaQuarantineNotice()
        {
            try
            {
                if (Eta.TakeNewQuarantined() <= 0 || _etaToast != null || IsDisposed)
                {
                    return;
                }
                _etaToast = new NoticeToast("⚠  " + L.T("eta_quarantined_title"),
                    L.T("eta_quarantined", Eta.Quarantined(), Eta.QuarantineDir),
                    L.T("ok"), L.T("close"), Ui.Orange);
                _etaToast.Primary += (sender, args) => _etaToast.Close();
                _etaToast.Secondary += (sender, args) => _etaToast.Close();
                _etaToast.FormClosed += (sender, args) => _etaToast = null;
                _etaToast.ShowNear(this);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Exposes the catalog-update toast, or null when none is open.
        /// </summary>
        internal NoticeToast CatalogUpdateNotice
        {
            get { return _catUpdToast; }
        }

        /// <summary>
        /// Clears the check, computation and pending state so the next tick recomputes; the
        /// once-per-day setting still applies.
        /// </summary>
        internal void ResetCatalogUpdatePrompt()
        {
            _catUpdChecked = false;
            _catUpdComputing = false;
            _catUpdPending = null;
        }

        /// <summary>
        /// The credit book button appears only when that feature is on and the user has the credit
        /// right.
        /// </summary>
        private void AddCreditBookButton(FlowLayoutPanel actions)
        {
            if (!CreditBookDesk.On || !Perms.Can("credit"))
            {
                return;
            }
            actions.Controls.Add(FlowBtn(L.T("rem_dk_book"), Ui.Orange, (sender, args) => CreditBookForm.Open(this)));
        }

        /// <summary>
        /// Returns false only when the form is about to close, and callers abort their action then.
        /// Cloud mode skips the check; non-forced calls run at most once per 60 seconds. A blocked
        /// licence shows the blocked dialog and an expired one the activation dialog, and the timer
        /// is paused while either is open.
        /// </summary>
        private bool CheckLicense(bool force)
        {
            if (Store.CloudMode)
            {
                return true;
            }
            if (!force && (DateTime.Now - _lastLicenseCheck).TotalSeconds < 60d)
            {
                return true;
            }
            _lastLicenseCheck = DateTime.Now;
            if (License.Blocked())
            {
                _licenseTimer.Stop();
                if (BlockedForm.Run(this))
                {
                    _licenseTimer.Start();
                    _lastLicenseCheck = DateTime.MinValue;
                    // After the block is lifted the check is repeated in full, and the second
                    // result is what the caller gets.
                    return CheckLicense(true);
                }
                _allowClose = true;
                Close();
                return false;
            }
            try
            {
                if (License.Current().Mode != LicenseMode.Expired)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                // A failure to read the licence is logged and treated as allowed, so selling
                // continues.
                return true;
            }
            _licenseTimer.Stop();
            if (ActivationForm.Run(this, true))
            {
                _licenseTimer.Start();
                return true;
            }
            _allowClose = true;
            Close();
            return false;
        }

        /// <summary>
        /// Rebuilds the whole screen from scratch: it disposes every child, clears the keymap and
        /// write-button list, lays out the top bar, an optional cloud banner row and a three-column
        /// body of categories, search with grid, and cart, re-registers shortcuts, then fills
        /// categories, grid and cart. Settings, user, shift and support changes all call it.
        /// </summary>
        private void BuildUi()
        {
            SuspendLayout();
            Ui.ClearAndDispose(this);
            _km.Clear();
            RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = L.IsRtl;
            Font = Ui.F(11f, false);

            TableLayoutPanel root = Ui.Table(1, 3);
            Ui.Rows(root, new float[] { Ui.Quiet ? 58 : 66, 0f, -100f });
            root.Controls.Add(BuildTopBar(), 0, 0);
            _writeButtons.Clear();
            if (Store.CloudMode)
            {
                _cloudBanner = new CloudBanner(this);
                root.Controls.Add(_cloudBanner, 0, 1);
            }

            TableLayoutPanel body = Ui.Table(3, 1);
            Ui.Cols(body, new float[] { 170f, -100f, 400f });
            body.Padding = new Padding(6);

            _catPanel = new FlowLayoutPanel();
            _catPanel.Dock = DockStyle.Fill;
            _catPanel.FlowDirection = FlowDirection.TopDown;
            _catPanel.WrapContents = false;
            _catPanel.AutoScroll = true;
            _catPanel.Margin = new Padding(0, 0, 6, 0);
            body.Controls.Add(_catPanel, 0, 0);
            // The category buttons shrink to fit only on scaled-down screens; refitting on resize
            // keeps them fitting.
            _catPanel.Resize += (sender, args) => FitCategoryHeights();

            TableLayoutPanel middle = Ui.Table(1, 2);
            Ui.Rows(middle, new float[] { 52f, -100f });

            _search = new TextBox();
            _search.Font = Ui.F(15f, false);
            _search.Dock = DockStyle.Fill;
            _search.Margin = new Padding(0, 0, 0, 6);
            SetCue(_search, L.T("search_or_scan"));
            // Debounces typing: each change restarts a 120 ms timer, so the grid is rebuilt once
            // the cashier or scanner pauses rather than on every character.
            _searchTimer = new System.Windows.Forms.Timer { Interval = 120 };
            _searchTimer.Tick += (sender, args) =>
            {
                _searchTimer.Stop();
                BuildGrid();
            };
            _search.TextChanged += (sender, args) =>
            {
                _searchTimer.Stop();
                _searchTimer.Start();
            };
            _search.KeyDown += (sender, args) =>
            {
                // Enter cancels the pending rebuild and treats the text as a scan; suppressing the
                // key stops the text box from acting on it.
                if (args.KeyCode == Keys.Return)
                {
                    args.SuppressKeyPress = true;
                    _searchTimer.Stop();
                    HandleScan();
                    return;
                }
                if (args.KeyCode == Keys.Escape)
                {
                    args.SuppressKeyPress = true;
                    _search.Clear();
                }
            };
            middle.Controls.Add(_search, 0, 0);

            // The fonts are created once per rebuild; `BuildGrid` compares tile fonts by reference
            // against these objects and reassigns only on a change.
            _gridFont = Ui.F(Ui.Quiet ? 15 : 13, true);
            _gridFontSmall = Ui.F(Ui.Quiet ? 12.5f : 11f, true);
            _gridFontAlt = Ui.F(9.5f, false);
            _grid = new FlowLayoutPanel();
            _grid.Dock = DockStyle.Fill;
            _grid.AutoScroll = true;
            _grid.BackColor = Ui.Panel;
            _grid.Padding = new Padding(6);
            _grid.Resize += (sender, args) => LayoutGrid();
            middle.Controls.Add(_grid, 0, 1);
            body.Controls.Add(middle, 1, 0);

            Control cart = BuildCart();
            body.Controls.Add(cart, 2, 0);
            root.Controls.Add(body, 0, 2);

            Ui.ScaleTree(root);
            // On scaled-down screens the cart column is kept at least 340 wide and the pay-button
            // row at least the touch-scaled 110, so the payment buttons stay usable.
            if (Ui.ScalePercent < 100 && body.ColumnStyles.Count > 2)
            {
                body.ColumnStyles[2].Width = Math.Max(body.ColumnStyles[2].Width, 340f);
            }
            TableLayoutPanel cartTable = cart as TableLayoutPanel;
            if (cartTable != null && cartTable.RowStyles.Count > 5)
            {
                cartTable.RowStyles[5].Height = Math.Max(cartTable.RowStyles[5].Height, (float)Ui.Touch(110));
            }
            // Shrinks the font of each fixed-size cart button until its longest word fits, so no
            // word is split across lines.
            FitButtonWords(cart);
            Controls.Add(root);
            // Applies the cloud read-only state to the write buttons just created.
            UpdateWriteButtons();

            _km.Add(Keys.F2, L.T("sc_search"), (sender, args) =>
            {
                if (_search != null)
                {
                    _search.Focus();
                    _search.SelectAll();
                }
            });
            _km.Add(Keys.Up, L.T("sc_cart_up"), (sender, args) => MoveSelection(-1));
            _km.Add(Keys.Down, L.T("sc_cart_down"), (sender, args) => MoveSelection(1));
            // Page Down and Page Up step through the categories, and Ctrl with Right or Left is
            // mapped to the same actions.
            _km.Add(Keys.Next, L.T("sc_cat_next"), (sender, args) => NextCategory(1));
            _km.Add(Keys.Prior, L.T("sc_cat_prev"), (sender, args) => NextCategory(-1));
            _km.Alias(Keys.Control | Keys.Right, Keys.Next);
            _km.Alias(Keys.Control | Keys.Left, Keys.Prior);
            // These entries only document Enter and F1 in the help list; `ProcessCmdKey` handles
            // those keys itself.
            _km.Note(Keys.Return, "Enter", L.T("sc_enter_pay"));
            _km.Note(Keys.F1, "F1", L.T("sc_help"));
            if (Store.Feature("feat_returns") && Perms.Can("reports"))
            {
                _km.Add(Keys.F8, L.T("sc_returns"), (sender, args) =>
                {
                    using (ReportsForm form = new ReportsForm(5))
                    {
                        form.ShowDialog(this);
                    }
                });
            }
            if (SerialScale.Enabled)
            {
                _km.Add(Keys.W | Keys.Control, L.T("sc_scale"), (sender, args) => WeighSelected());
            }

            // Categories are built first because `BuildCategories` resets `_category` to All when
            // it no longer exists, and the grid must use the corrected filter.
            BuildCategories();
            BuildGrid();
            RefreshCart();
            ResumeLayout();
            if (_search != null)
            {
                ActiveControl = _search;
            }
            ReturnToSearch();
            try
            {
                // Starts loading the shared catalog index in the background when a cached catalog
                // exists, so later scans of unknown codes can be looked up.
                if (CatalogAccess.Sharing && Catalog.Cached)
                {
                    CatalogIndex.EnsureAsync(null);
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Puts the caret at the end of the search box so scanner input lands there. It leaves
        /// focus alone when the search box is hidden or already focused, another editable control
        /// has focus, a menu is open, or another form is active. Most cart actions call it at their
        /// end.
        /// </summary>
        internal void ReturnToSearch()
        {
            try
            {
                if (_search == null || _search.IsDisposed || !_search.Visible || !_search.CanFocus || _search.Focused)
                {
                    return;
                }
                Control focused = ScanFocus.Focused();
                if (focused != null && focused != _search && ScanFocus.IsEditable(focused))
                {
                    return;
                }
                if (ScanFocus.MenuOpen())
                {
                    return;
                }
                Form active = ActiveForm;
                if (active != null && active != this)
                {
                    return;
                }
                _search.Focus();
                _search.Select(_search.TextLength, 0);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Redirects a typed character into the search box when focus is on a non-editable control,
        /// and returns true when it consumed the character. Backspace removes the last character,
        /// or clears the box when its whole text is selected. Any other search character first
        /// clears a fully selected text, so after a failed scan (text left selected) the next scan
        /// replaces "123" with the new code instead of appending.
        /// </summary>
        private bool RouteChar(char c, Control target)
        {
            if (_search == null || _search.IsDisposed || !_search.Visible || !_search.Enabled)
            {
                return false;
            }
            if (target == _search || ScanFocus.IsEditable(target))
            {
                return false;
            }
            // Only Alt without Ctrl is left alone; Ctrl+Alt combinations, which Windows uses for
            // AltGr characters on many keyboard layouts, still go to the search box.
            if ((ModifierKeys & (Keys.Control | Keys.Alt)) == Keys.Alt)
            {
                return false;
            }
            if (c == '\b')
            {
                if (_search.TextLength == 0)
                {
                    return false;
                }
                _search.Focus();
                if (_search.SelectionLength == _search.TextLength)
                {
                    _search.Clear();
                }
                else
                {
                    _search.Text = _search.Text.Substring(0, _search.TextLength - 1);
                }
                _search.Select(_search.TextLength, 0);
                return true;
            }
            if (!ScanFocus.IsSearchChar(c))
            {
                return false;
            }
            _search.Focus();
            if (_search.TextLength > 0 && _search.SelectionLength == _search.TextLength)
            {
                _search.Clear();
            }
            _search.Select(_search.TextLength, 0);
            _search.SelectedText = c.ToString();
            _search.Select(_search.TextLength, 0);
            return true;
        }

        /// <summary>
        /// When the search box itself has focus, the target is passed as null rather than the
        /// search box.
        /// </summary>
        protected override bool ProcessDialogChar(char charCode)
        {
            Control focused = ScanFocus.Focused();
            if (RouteChar(charCode, focused == _search ? null : focused))
            {
                return true;
            }
            return base.ProcessDialogChar(charCode);
        }

        /// <summary>
        /// Sees character messages before the focused child does; when `RouteChar` consumes the
        /// character, returning true keeps the child from receiving it.
        /// </summary>
        protected override bool ProcessKeyPreview(ref Message m)
        {
            if (m.Msg == WM_CHAR && RouteChar((char)m.WParam.ToInt64(), Control.FromChildHandle(m.HWnd)))
            {
                return true;
            }
            return base.ProcessKeyPreview(ref m);
        }

        private void ShowHelp()
        {
            Shortcuts.Show(this, L.T("sc_screen_sales"), _km.Help);
        }

        /// <summary>
        /// Builds the shortcut help form for the sales screen without showing it.
        /// </summary>
        public Form HelpForm()
        {
            return Shortcuts.Build(L.T("sc_screen_sales"), _km.Help);
        }

        /// <summary>
        /// Moves the cart selection by one and clamps at both ends. With nothing selected,
        /// `SelectedIndex` means the last line, so Up in a 3-line cart selects the second line.
        /// </summary>
        private void MoveSelection(int delta)
        {
            if (_lines.Count == 0)
            {
                return;
            }
            int index = SelectedIndex + delta;
            if (index < 0)
            {
                index = 0;
            }
            if (index >= _lines.Count)
            {
                index = _lines.Count - 1;
            }
            Select(index);
        }

        /// <summary>
        /// Positions run 0 for All, then 1 to n for the categories, and wrap modulo n + 1. With 3
        /// categories and the last one selected (position 3), +1 gives (3 + 1 + 4) % 4 = 0, which
        /// is All; −1 from All gives 3, the last category.
        /// </summary>
        private void NextCategory(int delta)
        {
            List<string> categories = Store.Categories();
            int count = categories.Count + 1;
            int position = _category == null ? 0 : categories.IndexOf(_category) + 1;
            position = (position + delta + count) % count;
            _category = position == 0 ? null : categories[position - 1];
            BuildCategories();
            BuildGrid();
            if (_selCatBtn != null)
            {
                _catPanel.ScrollControlIntoView(_selCatBtn);
            }
        }

        /// <summary>
        /// The confirmed clear used by the Escape shortcut. For a held order, the table label is
        /// read before `ClearCart` blanks it, no cart-cleared event is logged, and the status
        /// reports it as held, because clearing does not delete the stored held order.
        /// </summary>
        private void ClearCartConfirm()
        {
            if (_lines.Count == 0)
            {
                return;
            }
            if (!BigMsg.Confirm(this, L.T("confirm_clear")))
            {
                return;
            }
            string held = Store.HeldInCart > 0 ? _table : null;
            if (held == null)
            {
                TillEventsDesk.CartCleared(_lines);
            }
            ClearCart();
            if (held != null)
            {
                SetStatus(L.T("held_ok", held), false);
            }
        }

        /// <summary>
        /// Start-up work after the form appears: focus search, apply customer screens, recover card
        /// payments left in the journal, start update polling, sync a secondary till once, then
        /// show the expiry alert and users nudge.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_search != null)
            {
                _search.Focus();
            }
            CustomerScreens.Apply();
            RecoverPayments();
            StartUpdateWatch();
            if (TillLink.IsSecondary)
            {
                TillLink.Tick();
            }
            ShowExpiryAlert();
            ShowUsersNudge();
        }

        /// <summary>
        /// Registration needs a window handle, so it happens when the handle exists; a recreated
        /// handle registers again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (DeviceIntegration.HotplugEnabled)
            {
                _deviceNotification = DeviceNotifications.Register(Handle);
            }
        }

        /// <summary>
        /// Unregisters before the handle goes away and resets the stored handle so nothing refers
        /// to the old registration.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            DeviceNotifications.Unregister(_deviceNotification);
            _deviceNotification = IntPtr.Zero;
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// The base handler runs first. Each device arrival restarts a 1.5-second timer, so a burst
        /// of arrivals from one plugged-in device gives one `ArrivalAsync` call. The timer is
        /// created on first use and disposed with the form.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WM_DEVICECHANGE || m.WParam.ToInt64() != DBT_DEVICEARRIVAL || !DeviceIntegration.HotplugEnabled)
            {
                return;
            }
            if (_deviceArrivalTimer == null)
            {
                _deviceArrivalTimer = new System.Windows.Forms.Timer { Interval = 1500 };
                _deviceArrivalTimer.Tick += async (sender, args) =>
                {
                    _deviceArrivalTimer.Stop();
                    // A tick that comes while the previous arrival run is still awaiting is
                    // dropped; the `finally` resets the flag even when that run throws.
                    if (_deviceArrivalRunning)
                    {
                        return;
                    }
                    _deviceArrivalRunning = true;
                    try
                    {
                        await DeviceIntegration.ArrivalAsync(this);
                    }
                    finally
                    {
                        _deviceArrivalRunning = false;
                    }
                };
                Disposed += (sender, args) => _deviceArrivalTimer.Dispose();
            }
            _deviceArrivalTimer.Stop();
            _deviceArrivalTimer.Start();
        }

        /// <summary>
        /// Shows at most once per session (the flag is set before any early return) and once per
        /// day (the date setting is saved only when there is something to show). It lists six
        /// products; with 9 expiring it lists six and then a line for the other 3, while exactly 6
        /// get no extra line.
        /// </summary>
        private void ShowExpiryAlert()
        {
            if (_expiryAlertShown || !Perms.Can("inventory"))
            {
                return;
            }
            _expiryAlertShown = true;
            try
            {
                if (Store.Settings.Get("expiry_alert_day", "") == Fmt.Date(DateTime.Today))
                {
                    return;
                }
                List<Product> expiring = Store.Expiring(Store.ExpiryWarnDays());
                if (expiring.Count == 0)
                {
                    return;
                }
                Store.Settings.Set("expiry_alert_day", Fmt.Date(DateTime.Today));
                Store.Settings.Save();
                StringBuilder text = new StringBuilder();
                text.Append(L.T("expiry_alert_title")).Append("\n\n");
                int shown = 0;
                foreach (Product product in expiring)
                {
                    if (shown++ == 6)
                    {
                        text.Append(L.T("expiry_alert_more", expiring.Count - 6));
                        break;
                    }
                    text.Append("• ").Append(product.Name).Append(" — ").Append(InventoryForm.ExpiryText(product)).Append('\n');
                }
                BigMsg.Info(this, text.ToString().TrimEnd());
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Builds the dark or quiet top bar: logo, shop name, a user box with the cashier and
        /// Switch User, the clock, and the action buttons. Each action is added only when its
        /// feature, licence and permission allow it, and the display order is the order added. It
        /// also records which buttons to keep visible and sets up the More overflow button and Exit
        /// for `FitTopBar`.
        /// </summary>
        private Control BuildTopBar()
        {
            TableLayoutPanel bar = Ui.Table(5, 1);
            Ui.Cols(bar, new float[] { 0f, -100f, 0f, 0f, 0f });
            bar.BackColor = Ui.Dark;
            bar.Padding = new Padding(8, 6, 8, 6);
            if (Ui.Quiet)
            {
                bar.BackColor = Ui.Panel;
                Ui.BottomLine(bar);
                Ui.QuietArea(bar);
            }
            if (Ui.Logo != null)
            {
                PictureBox logo = new PictureBox();
                logo.Image = Ui.LogoOn(bar.BackColor);
                logo.SizeMode = PictureBoxSizeMode.Zoom;
                logo.Size = Ui.Quiet ? new Size(38, 38) : new Size(54, 54);
                logo.Margin = new Padding(0, 0, 10, 0);
                logo.Anchor = AnchorStyles.Left;
                logo.BackColor = Color.Transparent;
                bar.Controls.Add(logo, 0, 0);
            }

            Label shopName = Ui.Lbl(Store.Settings.Get("shop_name", ""), Ui.Quiet ? 14 : 18, true, ContentAlignment.MiddleLeft);
            shopName.ForeColor = Color.White;
            shopName.AutoEllipsis = true;
            bar.Controls.Add(shopName, 1, 0);

            TableLayoutPanel userBox = Ui.Table(2, 1);
            Ui.Cols(userBox, new float[] { 0f, 0f });
            userBox.AutoSize = true;
            userBox.Margin = new Padding(6, 0, 6, 0);
            Label cashier = Ui.Lbl(L.T("cashier") + ": " + Session.Name, 11f, true, ContentAlignment.MiddleCenter);
            cashier.ForeColor = Color.White;
            cashier.AutoSize = true;
            cashier.Margin = new Padding(6, 0, 8, 0);
            cashier.Anchor = AnchorStyles.None;
            userBox.Controls.Add(cashier, 0, 0);
            // Ctrl+L opens the sign-in dialog to switch user.
            userBox.Controls.Add(_km.Bind(Keys.L | Keys.Control, FlowBtn(L.T("switch_user"), Ui.Gray, (sender, args) => SwitchUser())), 1, 0);
            bar.Controls.Add(userBox, 2, 0);
            TillLinkStatus.Attach(userBox);
            CloudStatus.Attach(userBox);
            OnlineOrdersPill.Attach(userBox);
            SyncStatusPill.Attach(userBox);

            _clock = Ui.Lbl(DateTime.Now.ToString("HH:mm", Fmt.Inv) + "\n" + Fmt.DateShown(DateTime.Today), 10f, false, ContentAlignment.MiddleCenter);
            _clock.ForeColor = Color.White;
            _clock.AutoSize = true;
            _clock.Margin = new Padding(8, 0, 8, 0);
            _clock.RightToLeft = RightToLeft.No;
            bar.Controls.Add(_clock, 3, 0);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.AutoSize = true;
            actions.WrapContents = false;
            actions.Dock = DockStyle.Fill;
            actions.Margin = new Padding(0);
            actions.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;

            Button help = FlowBtn("?", Ui.Gray, (sender, args) => ShowHelpMenu(sender as Control));
            help.MinimumSize = Ui.Quiet ? new Size(44, 44) : new Size(50, 50);
            Shortcuts.Hint(help, "F1");
            actions.Controls.Add(help);

            if (Store.Feature("feat_shifts"))
            {
                // The button is green while a shift is open and orange otherwise; the rebuild
                // after the dialog refreshes that colour.
                actions.Controls.Add(FlowBtn(L.T("shift"), Shifts.Current() != null ? Ui.Green : Ui.Orange, (sender, args) =>
                {
                    using (ShiftForm form = new ShiftForm())
                    {
                        form.ShowDialog(this);
                    }
                    BuildUi();
                }));
            }
            AddStaffButtons(actions);
            if (OwnDesk.Allowed && (Session.IsAdmin || Store.Users.Count == 0))
            {
                actions.Controls.Add(FlowBtn(L.T("own_title"), Ui.Blue, (sender, args) => OwnDeskForm.Open(this)));
            }
            foreach (KeyValuePair<string, EventHandler> button in RstDesk.Buttons(this))
            {
                actions.Controls.Add(FlowBtn(button.Key, Ui.Blue, button.Value));
            }
            if (InsDesk.On && Perms.Can("credit"))
            {
                actions.Controls.Add(FlowBtn(L.T("ins_btn"), Ui.Blue, (sender, args) =>
                {
                    InstalmentsForm.Open(this);
                    BuildUi();
                }));
            }
            AddJobTopButton(actions);
            if (WeighDesk.On)
            {
                actions.Controls.Add(FlowBtn(L.T("wgt_d_title"), Ui.Blue, (sender, args) => OpenWeighTools()));
            }
            bool inventoryAllowed = License.Allows("inventory");
            if (Perms.Can("inventory") && inventoryAllowed)
            {
                // The expiring count is read on each top-bar build, so the red button appears and
                // disappears only with rebuilds.
                int expiringCount = Store.Expiring(Store.ExpiryWarnDays()).Count;
                if (expiringCount > 0)
                {
                    actions.Controls.Add(FlowBtn(L.T("expiry_alert_btn", expiringCount), Ui.Red, (sender, args) => OpenInventory(2)));
                }
            }
            // In cloud mode F9 opens the web reports; otherwise it opens the local reports dialog.
            if (Perms.Can("reports") && Store.CloudMode)
            {
                actions.Controls.Add(TopBind(Keys.F9, FlowBtn(CT.T("open_web_reports"), Ui.Blue, (sender, args) => CloudLink.OpenWeb(this, "reports"))));
            }
            else if (Perms.Can("reports"))
            {
                actions.Controls.Add(TopBind(Keys.F9, FlowBtn(L.T("reports"), Ui.Blue, (sender, args) =>
                {
                    using (ReportsForm form = new ReportsForm())
                    {
                        form.ShowDialog(this);
                    }
                })));
            }
            if (Perms.Can("reports"))
            {
                actions.Controls.Add(FlowBtn(L.T("receipts_btn"), Ui.Blue, (sender, args) =>
                {
                    using (ReportsForm form = new ReportsForm(5))
                    {
                        form.ShowDialog(this);
                    }
                }));
            }
            if (Perms.Can("inventory") && inventoryAllowed)
            {
                actions.Controls.Add(FlowBtn(L.T("inventory"), Ui.Green, (sender, args) => OpenInventory(0)));
            }
            // Purchase orders are not offered on a secondary till. Products are reloaded after the
            // dialog because receiving can change stock.
            if (Perms.Can("inventory") && inventoryAllowed && Store.PurchasingOn && !TillLink.IsSecondary)
            {
                actions.Controls.Add(FlowBtn(L.T("purchase_orders"), Ui.Orange, (sender, args) =>
                {
                    using (PurchaseOrdersForm form = new PurchaseOrdersForm())
                    {
                        form.ShowDialog(this);
                    }
                    Store.LoadProducts();
                    BuildUi();
                }));
            }
            if ((ProcDesk.On || ProcDesk.Online) && (ProcDesk.CanRequest || ProcDesk.CanApprove || ProcDesk.CanMatch))
            {
                actions.Controls.Add(FlowBtn(L.T("pcd_title"), Ui.Orange, (sender, args) =>
                {
                    ProcHomeForm.Open(this);
                    Store.LoadProducts();
                    BuildUi();
                }));
            }
            if (Store.PartiesEnabled && Perms.Can("parties"))
            {
                actions.Controls.Add(FlowBtn(L.T("parties"), Ui.Orange, (sender, args) =>
                {
                    using (PartiesForm form = new PartiesForm())
                    {
                        form.ShowDialog(this);
                    }
                    // If the selected customer was deleted in the parties dialog, the cart drops
                    // it.
                    if (_client != null && Store.FindCustomer(_client.Id) == null)
                    {
                        SetClient(null);
                    }
                }));
            }
            if (Perms.Can("credit") && License.Allows("credit"))
            {
                actions.Controls.Add(FlowBtn(L.T("credit_accounts_btn"), Ui.Orange, (sender, args) =>
                {
                    using (CreditForm form = new CreditForm())
                    {
                        form.ShowDialog(this);
                    }
                }));
            }
            AddCreditBookButton(actions);
            if (Store.Feature("feat_payables") && Perms.Can("expenses"))
            {
                actions.Controls.Add(FlowBtn(L.T("expenses"), Ui.Gray, (sender, args) =>
                {
                    using (ExpensesForm form = new ExpensesForm())
                    {
                        form.ShowDialog(this);
                    }
                }));
            }
            _topKeep.Clear();
            // The kitchen button is kept visible when space runs short.
            if (Store.KitchenEnabled && (Session.IsAdmin || Perms.Can("kitchen")))
            {
                Button kitchen = TopBind(Keys.K | Keys.Control, FlowBtn(L.T("kitchen"), Ui.Green, (sender, args) => OpenKitchen()));
                actions.Controls.Add(kitchen);
                _topKeep.Add(kitchen);
            }
            if (Perms.Can("products"))
            {
                Button products = FlowBtn(L.T("products"), Ui.Blue, (sender, args) => OpenSettings(3));
                actions.Controls.Add(products);
                // Inserted at the front, so Products has the highest keep priority; with Settings
                // and Kitchen also present, the keep order ends as Products, Settings, Kitchen.
                _topKeep.Insert(0, products);
            }
            if (Perms.Can("products") && !Store.CloudMode)
            {
                actions.Controls.Add(FlowBtn(L.T("promo_title"), Ui.Orange, (sender, args) =>
                {
                    using (PromotionsForm form = new PromotionsForm())
                    {
                        form.ShowDialog(this);
                    }
                    BuildGrid();
                    RefreshCart();
                }));
            }
            if (Session.IsAdmin && Store.CloudMode)
            {
                actions.Controls.Add(FlowBtn(L.T("users_btn"), Ui.Gray, (sender, args) => CloudLink.OpenWeb(this, "team")));
            }
            else if (Session.IsAdmin)
            {
                actions.Controls.Add(FlowBtn(L.T("users_btn"), Ui.Gray, (sender, args) => OpenSettings(4)));
            }
            if (Session.IsAdmin)
            {
                Button settings = TopBind(Keys.F10, FlowBtn(L.T("settings"), Ui.Gray, (sender, args) => OpenSettings(0)));
                actions.Controls.Add(settings);
                // Inserted at index 1, or at 0 when the list is empty, so it comes after Products
                // and before Kitchen.
                _topKeep.Insert(Math.Min(1, _topKeep.Count), settings);
            }
            if (Session.IsAdmin && !Store.CloudMode)
            {
                actions.Controls.Add(TopBind(Keys.B | Keys.Control, FlowBtn(L.T("tab_backup"), Ui.Orange, (sender, args) =>
                {
                    using (BackupForm form = new BackupForm())
                    {
                        form.ShowDialog(this);
                    }
                    BuildUi();
                })));
            }

            // `_topBtns` is collected before More and Exit are added, so More never appears in it;
            // Exit is appended separately below.
            _topBtns.Clear();
            foreach (Control control in actions.Controls)
            {
                Button button = control as Button;
                if (button != null)
                {
                    _topBtns.Add(button);
                }
            }
            _topMore = FlowBtn(L.T("top_more") + " ▾", Ui.Gray, (sender, args) => ShowTopMore());
            _topMore.Visible = false;
            actions.Controls.Add(_topMore);

            Button exit = null;
            if (Perms.Can("exit"))
            {
                exit = FlowBtn(L.T("exit"), Ui.Red, (sender, args) => TryExit());
                actions.Controls.Add(exit);
                _topBtns.Add(exit);
            }
            bar.Controls.Add(actions, 4, 0);

            _topBar = bar;
            _topName = shopName;
            _topActions = actions;
            _topExit = exit;
            // Refits the bar whenever its size changes, for example on window resize or scaling.
            bar.SizeChanged += (sender, args) => FitTopBar();
            return bar;
        }

        /// <summary>
        /// Binds the key to the button for the help list, and adds a silent handler that calls the
        /// stored click action directly when the button is enabled. The shortcut therefore still
        /// works while the button sits hidden in the More menu.
        /// </summary>
        private Button TopBind(Keys key, Button b)
        {
            _km.Bind(key, b);
            _km.Silent(key, (sender, args) =>
            {
                if (b.Enabled)
                {
                    RunTop(b);
                }
            });
            return b;
        }

        /// <summary>
        /// Runs the handler recorded by `FlowBtn`; buttons without a record do nothing.
        /// </summary>
        private void RunTop(Button b)
        {
            EventHandler click;
            if (_topClicks.TryGetValue(b, out click) && click != null)
            {
                click(b, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Width a control takes in the bar: preferred width (never below its minimum) for
        /// auto-sized controls, actual width otherwise, plus horizontal margins.
        /// </summary>
        private static int Width_(Control c)
        {
            return (c.AutoSize ? Math.Max(c.GetPreferredSize(Size.Empty).Width, c.MinimumSize.Width) : c.Width) + c.Margin.Horizontal;
        }

        /// <summary>
        /// Decides which top buttons fit. The room is the bar width minus padding, 160 reserved for
        /// the shop name, and the other bar controls. If all buttons need more than that, More and
        /// Exit are reserved first, then buttons are admitted in keep-priority order, then display
        /// order. The first one that does not fit hides it and every later one, so the cut is
        /// clean. Example: room 600, More 80 and Exit 90 leave 430; buttons of 120 and 150 fit
        /// (used 440), and a 200 button and all after it go to More.
        /// </summary>
        internal void FitTopBar()
        {
            if (_topBar == null || _topActions == null || _fitting || _topBar.Width <= 0)
            {
                return;
            }
            _fitting = true;
            try
            {
                int available = _topBar.ClientSize.Width - _topBar.Padding.Horizontal - 160 - _topActions.Margin.Horizontal;
                foreach (Control control in _topBar.Controls)
                {
                    if (control != _topActions && control != _topName)
                    {
                        available -= Width_(control);
                    }
                }
                int needed = 0;
                foreach (Button button in _topBtns)
                {
                    needed += Width_(button);
                }
                _topHidden.Clear();
                if (needed > available)
                {
                    int used = Width_(_topMore) + (_topExit != null ? Width_(_topExit) : 0);
                    bool full = false;
                    List<Button> order = new List<Button>();
                    foreach (Button button in _topKeep)
                    {
                        if (_topBtns.Contains(button) && button != _topExit)
                        {
                            order.Add(button);
                        }
                    }
                    foreach (Button button in _topBtns)
                    {
                        if (button != _topExit && !order.Contains(button))
                        {
                            order.Add(button);
                        }
                    }
                    foreach (Button button in order)
                    {
                        if (!full && used + Width_(button) <= available)
                        {
                            used += Width_(button);
                        }
                        else
                        {
                            full = true;
                            _topHidden.Add(button);
                        }
                    }
                    // The hidden list goes back to display order so the More menu lists items as
                    // they appear on the bar.
                    _topHidden.Sort((x, y) => _topBtns.IndexOf(x).CompareTo(_topBtns.IndexOf(y)));
                }
                _topActions.SuspendLayout();
                foreach (Button button in _topBtns)
                {
                    bool visible = !_topHidden.Contains(button);
                    if (button.Visible != visible)
                    {
                        button.Visible = visible;
                    }
                }
                bool showMore = _topHidden.Count > 0;
                if (_topMore.Visible != showMore)
                {
                    _topMore.Visible = showMore;
                }
                // Reorders the bar's children to display order with the More button placed just
                // before Exit, or at the end when there is no Exit button.
                int index = 0;
                foreach (Button button in _topBtns)
                {
                    if (button == _topExit)
                    {
                        _topActions.Controls.SetChildIndex(_topMore, index++);
                    }
                    _topActions.Controls.SetChildIndex(button, index++);
                }
                if (_topExit == null)
                {
                    _topActions.Controls.SetChildIndex(_topMore, index);
                }
                _topActions.ResumeLayout();
            }
            finally
            {
                _fitting = false;
            }
        }

        /// <summary>
        /// Builds a menu of the hidden buttons, with line breaks flattened and the enabled state
        /// copied, and runs each through `RunTop`. The menu is disposed with `BeginInvoke` after
        /// closing, so disposal waits until the menu's own close and click processing has finished.
        /// </summary>
        private void ShowTopMore()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            menu.Font = Ui.F(12f, true);
            foreach (Button hidden in _topHidden)
            {
                Button target = hidden;
                ToolStripMenuItem item = new ToolStripMenuItem(hidden.Text.Replace("\n", " "));
                item.Enabled = hidden.Enabled;
                item.Padding = new Padding(4, 6, 4, 6);
                item.Click += (sender, args) => RunTop(target);
                menu.Items.Add(item);
            }
            menu.Closed += (sender, args) => BeginInvoke(new MethodInvoker(() => menu.Dispose()));
            menu.Show(_topMore, new Point(L.IsRtl ? _topMore.Width : 0, _topMore.Height),
                L.IsRtl ? ToolStripDropDownDirection.BelowLeft : ToolStripDropDownDirection.BelowRight);
        }

        /// <summary>
        /// Texts of the buttons now in the More menu, in display order.
        /// </summary>
        public List<string> TopMoreTexts()
        {
            List<string> texts = new List<string>();
            foreach (Button button in _topHidden)
            {
                texts.Add(button.Text);
            }
            return texts;
        }

        /// <summary>
        /// Cancelling the sign-in keeps the current user; a new user gets a full rebuild so the
        /// buttons match that user's rights.
        /// </summary>
        private void SwitchUser()
        {
            User user = LoginForm.SignIn(this);
            if (user == null)
            {
                return;
            }
            Session.Current = user;
            BuildUi();
        }

        /// <summary>
        /// In cloud mode stock is managed on the web, and a secondary till only shows a read-only
        /// message. Otherwise the products are reloaded and the screen rebuilt after the dialog,
        /// since stock and products may have changed.
        /// </summary>
        private void OpenInventory(int tab)
        {
            if (Store.CloudMode)
            {
                CloudLink.OpenWeb(this, "stock");
                SetStatus(CT.T("web_only_stock"), false);
                return;
            }
            if (TillLink.IsSecondary)
            {
                BigMsg.Info(this, L.T("link_readonly"));
                return;
            }
            using (InventoryForm form = new InventoryForm(tab))
            {
                form.ShowDialog(this);
            }
            Store.LoadProducts();
            BuildUi();
        }

        /// <summary>
        /// Starts a second instance of this program with the "--kitchen" argument; a launch failure
        /// is logged and shown.
        /// </summary>
        private void OpenKitchen()
        {
            try
            {
                System.Diagnostics.Process.Start(Application.ExecutablePath, "--kitchen");
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        /// <summary>
        /// Every button made here has its click handler recorded in `_topClicks`, which `TopBind`
        /// and the More menu rely on.
        /// </summary>
        private Button FlowBtn(string text, Color back, EventHandler click)
        {
            Button button = Ui.Btn(text, 11f, back, Color.White, click);
            _topClicks[button] = click;
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Padding = new Padding(10, 6, 10, 6);
            button.MinimumSize = new Size(Ui.Quiet ? 72 : 84, Ui.Quiet ? 44 : 50);
            button.Margin = new Padding(3, 0, 3, 0);
            button.Anchor = AnchorStyles.None;
            return button;
        }

        /// <summary>
        /// Tab 3 is the product tab: a secondary till cannot open it, and a non-admin with the
        /// products right gets a products-only view without the admin prompt. Every other case
        /// needs admin confirmation.
        /// </summary>
        private void OpenSettings(int tab)
        {
            if (tab == 3 && TillLink.IsSecondary)
            {
                BigMsg.Info(this, L.T("link_readonly"));
                return;
            }
            bool productsOnly = tab == 3 && !Session.IsAdmin && Perms.Can("products");
            if (!productsOnly && !Ui.RequireAdmin(this))
            {
                return;
            }
            using (SettingsForm form = new SettingsForm(tab, productsOnly))
            {
                form.ShowDialog(this);
            }
            AfterSettings();
        }

        /// <summary>
        /// Reloads everything settings can change, in dependency order: licence tier cache,
        /// language, theme, scale, products and title, then rebuilds the screen.
        /// </summary>
        private void AfterSettings()
        {
            License.ForgetTier();
            L.Init();
            if (Ui.LoadTheme())
            {
                Ui.Retheme(this);
            }
            Ui.LoadScale();
            Store.LoadProducts();
            Text = Brand.DesktopTitle;
            BuildUi();
        }

        private Button TopBtn(string text, Color back, EventHandler click)
        {
            Button button = Ui.Btn(text, 11f, back, Color.White, click);
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Padding = new Padding(10, 6, 10, 6);
            button.MinimumSize = new Size(90, 50);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(3, 0, 3, 0);
            return button;
        }

        /// <summary>
        /// Builds the cart column as seven rows: customer, line list, quantity bar, action buttons,
        /// total, pay buttons and status. Optional feature buttons gather in `extra` and are laid
        /// out four per row. With 6 extras, (6 + 3) / 4 = 2 extra rows and 3 action rows in all, so
        /// that row gets 54 × 3 = 162 height.
        /// </summary>
        private Control BuildCart()
        {
            bool hasClientRow = Store.PartiesEnabled || Store.LoyaltyOn || Store.StampsOn;
            List<Button> extra = new List<Button>();

            if (Store.LoyaltyOn)
            {
                // Buttons that change the cart's payment go in `_writeButtons`, so a read-only
                // cloud link disables them.
                Button points = Fill(Ui.Btn(L.T("pts_pay"), 10f, Ui.Blue, Color.White, (sender, args) => PayWithPoints()));
                _writeButtons.Add(points);
                extra.Add(points);
            }
            if (Store.Feature("feat_discounts"))
            {
                extra.Add(_km.Bind(Keys.F7, Fill(Ui.Btn(L.T("discount"), 10f, Ui.Orange, Color.White, (sender, args) => GiveDiscount()))));
            }
            if (Store.Feature("feat_split"))
            {
                Button split = Fill(Ui.Btn(L.T("split_pay"), 10f, Ui.Blue, Color.White, (sender, args) => PaySplit()));
                _writeButtons.Add(split);
                extra.Add(split);
            }
            if (DeskPay.QrButton)
            {
                Button qr = Fill(Ui.Btn(L.T(""), 10f, Ui.Blue, Color.White, (sender, args) => PayByQr()));
                _writeButtons.Add(qr);
                extra.Add(qr);
            }
            if (Store.ParkOn)
            {
                _holdBtn = Fill(Ui.Btn(L.T("hold"), 10f, Ui.Dark, Color.White, (sender, args) => HoldOrList()));
                _km.Bind(Keys.F6, _holdBtn, L.T("sc_hold_park"), (sender, args) => HoldOrList());
                Shortcuts.Hint(_holdBtn, "F6");
                extra.Add(_holdBtn);
            }
            else
            {
                _holdBtn = null;
            }
            // With tables on, F6 holds the cart when it has lines and opens the tables view when
            // it is empty.
            if (Store.Feature("feat_tables"))
            {
                Button hold = Fill(Ui.Btn(L.T("hold"), 10f, Ui.Dark, Color.White, (sender, args) => HoldCart()));
                Button tables = Fill(Ui.Btn(L.T("tables"), 10f, Ui.Dark, Color.White, (sender, args) => OpenTables()));
                _km.Bind(Keys.F6, hold, L.T("sc_hold_tables"), (sender, args) =>
                {
                    if (_lines.Count > 0)
                    {
                        hold.PerformClick();
                        return;
                    }
                    tables.PerformClick();
                });
                Shortcuts.Hint(tables, "F6");
                extra.Add(hold);
                extra.Add(tables);
            }
            if (DeliveryStore.On)
            {
                Button phone = Fill(Ui.Btn(L.T(""), 10f, Ui.Blue, Color.White, (sender, args) => PhoneOrder()));
                extra.Add(phone);
                extra.Add(Fill(Ui.Btn(L.T("dlv_queue"), 10f, Ui.Dark, Color.White, (sender, args) => OpenDeliveryQueue())));
            }
            // The receipt-copy toggle exists only when the receipt_choice setting is on; otherwise
            // the print_on_sale setting decides alone.
            if (Store.Settings.GetBool("receipt_choice", false))
            {
                _copyBtn = Fill(Ui.Btn("", 10f, Ui.Dark, Ui.On(Ui.Dark), (sender, args) => ToggleCopy()));
                extra.Add(_copyBtn);
                ShowCopyChoice();
            }
            else
            {
                _copyBtn = null;
            }
            AddSellerButton(extra);
            AddJobButtons(extra);
            if (Store.Feature("feat_invoice"))
            {
                extra.Add(Fill(Ui.Btn(L.T(Invoice.Thermal ? "invoice_thermal" : "invoice_a4"), 10f, Ui.Gray, Color.White, (sender, args) => PrintInvoiceLast())));
            }
            if (Store.LotsOn)
            {
                extra.Add(Fill(Ui.Btn(L.T("lot_btn"), 10f, Ui.Dark, Color.White, (sender, args) => PickLotForLine())));
            }
            if (Store.Feature("feat_price_tiers"))
            {
                _tierBtn = Fill(Ui.Btn(L.T("price_retail"), 10f, Ui.Gray, Color.White, (sender, args) => ToggleTier()));
                extra.Add(_tierBtn);
                UpdateTierBtn();
            }

            // Rounds up to whole rows of four: 1 to 4 extras give 1 row, 5 to 8 give 2.
            int extraRows = (extra.Count + 3) / 4;
            int miscRows = 1 + extraRows;
            TableLayoutPanel cart = Ui.Table(1, 7);
            Ui.Rows(cart, new float[] { hasClientRow ? 46f : 0f, -100f, 72f, CartActionH * miscRows, 90f, 110f, 30f });
            cart.BackColor = Ui.Panel;
            cart.Margin = new Padding(6, 0, 0, 0);

            if (hasClientRow)
            {
                _clientBtn = Ui.Btn("", 12f, Ui.Gray, Color.White, (sender, args) => PickClient());
                _clientBtn.Dock = DockStyle.Fill;
                _clientBtn.Margin = new Padding(3, 3, 3, 0);
                _clientBtn.TextAlign = ContentAlignment.MiddleLeft;
                _clientBtn.AutoEllipsis = true;
                cart.Controls.Add(_clientBtn, 0, 0);
                SetClient(_client);
            }

            _cart = Ui.BigList(14f, 44);
            _cart.Columns.Add(L.T("cart_name"), 180);
            _cart.Columns.Add(L.T("cart_qty"), 60, HorizontalAlignment.Center);
            _cart.Columns.Add(L.T("cart_price"), 78, HorizontalAlignment.Center);
            _cart.Columns.Add(L.T("cart_total"), 100, HorizontalAlignment.Center);
            _cart.Resize += (sender, args) => FitCartColumns();
            Ui.WrapColumn(_cart, 0);
            cart.Controls.Add(_cart, 0, 1);

            // Decimal quantities add a fifth Qty button, and the column shares change to make room
            // for it.
            bool decimalQty = Store.Feature("feat_decimal_qty");
            TableLayoutPanel qtyBar = Ui.Table(decimalQty ? 5 : 4, 1);
            if (decimalQty)
            {
                Ui.Cols(qtyBar, new float[] { -19f, -19f, -19f, -24f, -19f });
            }
            else
            {
                Ui.Cols(qtyBar, new float[] { -25f, -25f, -25f, -25f });
            }
            int column = 0;
            qtyBar.Controls.Add(_km.Bind(Keys.Add, Fill(Ui.Btn("+", 22f, Ui.Green, Color.White, (sender, args) => ChangeQty(1))), L.T("sc_qty_plus")), column++, 0);
            _km.Alias(Keys.Oemplus, Keys.Add);
            _km.Alias(Keys.Shift | Keys.Oemplus, Keys.Add);
            qtyBar.Controls.Add(_km.Bind(Keys.Subtract, Fill(Ui.Btn("−", 22f, Ui.Orange, Color.White, (sender, args) => ChangeQty(-1))), L.T("sc_qty_minus")), column++, 0);
            Button qtyBtn = decimalQty ? Fill(Ui.Btn(L.T("qty_btn"), 12f, Ui.Blue, Color.White, (sender, args) => SetQty())) : null;
            // The keypad * key is bound to `SetQty` whether or not the Qty button exists, so
            // quantity entry by keyboard works with whole-number quantities too.
            _km.Bind(Keys.Multiply, qtyBtn, L.T("sc_qty_set"), (sender, args) => SetQty());
            _km.Alias(Keys.Shift | Keys.D8, Keys.Multiply);
            if (qtyBtn != null)
            {
                qtyBar.Controls.Add(qtyBtn, column++, 0);
            }
            qtyBar.Controls.Add(_km.Bind(Keys.Delete, Fill(Ui.Btn(L.T("remove"), 12f, Ui.Red, Color.White, (sender, args) => RemoveSelected())), L.T("sc_remove")), column++, 0);
            // The Clear button clears at once, while the Escape shortcut goes through the
            // confirmation; for a held order both skip the cart-cleared event.
            qtyBar.Controls.Add(_km.Bind(Keys.Escape, Fill(Ui.Btn(L.T("clear"), 12f, Ui.Gray, Color.White, (sender, args) =>
            {
                if (Store.HeldInCart == 0)
                {
                    TillEventsDesk.CartCleared(_lines);
                }
                ClearCart();
            })), L.T("sc_clear_cart"), (sender, args) => ClearCartConfirm()), column++, 0);
            Ui.QuietArea(qtyBar);
            cart.Controls.Add(qtyBar, 0, 2);

            TableLayoutPanel misc = Ui.Table(4, 1);
            Ui.Cols(misc, new float[] { -25f, -25f, -25f, -25f });
            misc.Controls.Add(_km.Bind(Keys.F12, Fill(Ui.Btn(L.T("open_drawer"), 10f, Ui.LightGray, Ui.Text, (sender, args) => OpenDrawer(true)))), 0, 0);
            misc.Controls.Add(_km.Bind(Keys.F11, Fill(Ui.Btn(L.T("reprint"), 10f, Ui.LightGray, Ui.Text, (sender, args) => ReprintLast()))), 1, 0);
            Button voidBtn = Fill(Ui.Btn(L.T("void_last"), 10f, Ui.LightGray, Ui.Text, (sender, args) => VoidLast()));
            _writeButtons.Add(voidBtn);
            misc.Controls.Add(voidBtn, 2, 0);
            misc.Controls.Add(Fill(Ui.Btn(L.T("whatsapp"), 10f, Ui.LightGray, Ui.Text, (sender, args) => WhatsAppLast())), 3, 0);

            Control actionArea = misc;
            // The quiet layout rebuilds the action area into quick buttons plus a collapsible More
            // section; the classic layout stacks the extras below the four fixed buttons.
            if (Ui.Quiet)
            {
                actionArea = QuietCartActions(cart, misc, extra, ref miscRows);
            }
            else if (extra.Count > 0)
            {
                int perRow = Math.Min(4, extra.Count);
                TableLayoutPanel extraTable = Ui.Table(perRow, extraRows);
                float[] cols = new float[perRow];
                for (int i = 0; i < perRow; i++)
                {
                    cols[i] = -100f / perRow;
                }
                Ui.Cols(extraTable, cols);
                float[] rows = new float[extraRows];
                for (int i = 0; i < extraRows; i++)
                {
                    rows[i] = -100f / extraRows;
                }
                Ui.Rows(extraTable, rows);
                for (int i = 0; i < extra.Count; i++)
                {
                    extraTable.Controls.Add(extra[i], i % perRow, i / perRow);
                }
                TableLayoutPanel stack = Ui.Table(1, 2);
                // The fixed buttons take 1 share of the action area and the extras the rest, in
                // proportion to their row counts; with 3 rows, one third and two thirds.
                Ui.Rows(stack, new float[] { -100f / miscRows, -100f * extraRows / miscRows });
                stack.Controls.Add(misc, 0, 0);
                stack.Controls.Add(extraTable, 0, 1);
                actionArea = stack;
            }
            cart.Controls.Add(actionArea, 0, 3);

            TableLayoutPanel totalBar = Ui.Table(2, 1);
            Ui.Cols(totalBar, new float[] { 0f, -100f });
            totalBar.BackColor = Ui.Fresh ? Ui.Dark : Ui.Bg;
            Label title = Ui.Lbl(L.T("total"), 14f, false, ContentAlignment.MiddleLeft);
            title.AutoSize = true;
            title.Margin = new Padding(10, 0, 10, 0);
            title.Anchor = AnchorStyles.Left;
            if (Ui.Fresh)
            {
                title.ForeColor = Color.White;
            }
            _totalTitle = title;
            totalBar.Controls.Add(title, 0, 0);
            _totalLabel = Ui.Lbl("0.00", 30f, true, ContentAlignment.MiddleRight);
            _totalLabel.Margin = new Padding(6);
            if (Ui.Fresh)
            {
                _totalLabel.ForeColor = Color.White;
            }
            totalBar.Controls.Add(_totalLabel, 1, 0);
            // The total's font size is refitted whenever the total bar resizes.
            totalBar.Resize += (sender, args) => FitTotalFont();
            cart.Controls.Add(totalBar, 0, 4);

            TableLayoutPanel payBar = Ui.Table(3, 1);
            Ui.Cols(payBar, new float[] { -54f, -23f, -23f });
            Ui.Rows(payBar, new float[] { -100f });
            // F3 pays cash, F4 card and F5 on credit; all three are write buttons.
            Button payCash = _km.Bind(Keys.F3, Ui.Btn(L.T("pay"), Ui.Quiet ? 20 : 26, Ui.Green, Color.White, (sender, args) => Pay()));
            Button payCard = _km.Bind(Keys.F4, Ui.Btn(L.T("pay_card"), 17f, Ui.Blue, Color.White, (sender, args) => PayCard()));
            Button payCredit = _km.Bind(Keys.F5, Ui.Btn(L.T("credit_pay_btn"), 17f, Ui.Orange, Color.White, (sender, args) => PayCredit()));
            foreach (Button button in new[] { payCash, payCard, payCredit })
            {
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(2, 0, 2, 0);
                button.AutoSize = false;
                _writeButtons.Add(button);
            }
            payBar.Controls.Add(payCash, 0, 0);
            payBar.Controls.Add(payCard, 1, 0);
            payBar.Controls.Add(payCredit, 2, 0);
            payBar.Margin = new Padding(6);
            cart.Controls.Add(payBar, 0, 5);

            _status = Ui.Lbl("", 9.5f, false, ContentAlignment.MiddleLeft);
            _status.ForeColor = Ui.Gray;
            _status.AutoEllipsis = true;
            _status.Margin = new Padding(8, 0, 8, 0);
            cart.Controls.Add(_status, 0, 6);
            return cart;
        }

        /// <summary>
        /// Loyalty or stamp cards use the member picker, otherwise the customer picker. Cancelling
        /// leaves the current customer, and explicitly clearing sets none. A note the member picker
        /// left is shown once and then cleared.
        /// </summary>
        private void PickClient()
        {
            bool cleared;
            Customer customer = Store.LoyaltyOn || Store.StampsOn
                ? MemberForm.Pick(this, _client, out cleared)
                : CustomerPickForm.PickClient(this, _client, out cleared);
            if (customer == null && !cleared)
            {
                return;
            }
            SetClient(customer);
            if (MemberForm.LastNote.Length > 0)
            {
                SetStatus(MemberForm.LastNote, false);
                MemberForm.LastNote = "";
            }
            if (_search != null)
            {
                _search.Focus();
            }
        }

        /// <summary>
        /// Changing to a different customer drops any points redemption, since the points belonged
        /// to the previous one. A wholesale customer switches the cart to wholesale prices when
        /// price tiers are on; this method never switches back, `ClearCart` does.
        /// </summary>
        private void SetClient(Customer c)
        {
            if (_client != c)
            {
                _pointsRedeem = 0L;
            }
            _client = c;
            if (_clientBtn == null)
            {
                return;
            }
            if (c != null && Store.LoyaltyOn)
            {
                _clientBtn.Text = L.T("pts_member_btn", Loyalty.Iso(c.Name), Loyalty.Iso(Loyalty.Pts(Store.PointsBalance(c.Id))));
            }
            else if (c != null && Store.StampsOn)
            {
                // The stamp progress shows how many stamps the customer has toward the number
                // needed.
                _clientBtn.Text = c.Name + "  ·  " + L.T("stp_till_have", Store.StampStateOf(c.Id).Progress, Store.StampStateOf(c.Id).Needed);
            }
            else
            {
                _clientBtn.Text = L.T("client") + ": " + (c != null ? c.Name : Store.LoyaltyOn || Store.StampsOn ? L.T("pts_member_none") : L.T("no_client"));
            }
            _clientBtn.BackColor = c != null ? Ui.Blue : Ui.Gray;
            if (c != null && c.Wholesale && Store.Feature("feat_price_tiers") && !_wholesale)
            {
                _wholesale = true;
                UpdateTierBtn();
                RepriceCart();
            }
        }

        /// <summary>
        /// Recurses into containers but treats auto-sized buttons as already fitting and does not
        /// descend into them.
        /// </summary>
        internal static void FitButtonWords(Control root)
        {
            foreach (Control child in root.Controls)
            {
                Button button = child as Button;
                if (button != null && !button.AutoSize)
                {
                    FitWords(button);
                }
                else if (child.HasChildren)
                {
                    FitButtonWords(child);
                }
            }
        }

        /// <summary>
        /// Fits the font of a fixed-size button. From the button's original size it steps down 0.5
        /// pt at a time until the longest word fits the width minus padding and 8. If nothing fits,
        /// it stops at 7.5 pt. The original size is captured once, so a wider button grows back;
        /// the check reruns on every resize and text change.
        /// </summary>
        internal static void FitWords(Button b)
        {
            float basePt = b.Font.SizeInPoints;
            bool bold = b.Font.Bold;
            EventHandler fit = (sender, args) =>
            {
                if (b.Width <= 0 || string.IsNullOrEmpty(b.Text))
                {
                    return;
                }
                int room = b.ClientSize.Width - b.Padding.Horizontal - 8;
                float size = basePt;
                for (; size > 7.5f; size -= 0.5f)
                {
                    using (Font font = Ui.FRaw(size, bold))
                    {
                        if (LongestWord(b.Text, font) <= room)
                        {
                            break;
                        }
                    }
                }
                // The font is replaced only when the size really changes, which avoids needless
                // relayout and repaint.
                if (Math.Abs(b.Font.SizeInPoints - size) > 0.01f)
                {
                    b.Font = Ui.FRaw(size, bold);
                }
            };
            b.Resize += fit;
            b.TextChanged += fit;
            fit(null, EventArgs.Empty);
        }

        /// <summary>
        /// Width of the widest single word in the text, split on spaces and line breaks; null or
        /// blank text gives 0.
        /// </summary>
        internal static int LongestWord(string text, Font f)
        {
            int longest = 0;
            foreach (string word in (text ?? "").Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                longest = Math.Max(longest, TextRenderer.MeasureText(word, f, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
            }
            return longest;
        }

        private static Button Fill(Button b)
        {
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(3);
            return b;
        }

        /// <summary>
        /// Widens the quantity column for long quantity texts. The width is the widest entry plus
        /// 16, at least the starting width and at most a third of the list width. For example, with
        /// a minimum of 60, a list 420 wide and a widest text of 90, the width is min(max(60, 106),
        /// max(60, 140)) = 106.
        /// </summary>
        private void FitQtyColumn()
        {
            if (_cart.Columns.Count < 4)
            {
                return;
            }
            if (_qtyMin == 0)
            {
                _qtyMin = _cart.Columns[1].Width;
            }
            int widest = 0;
            foreach (ListViewItem item in _cart.Items)
            {
                if (item.SubItems.Count > 1)
                {
                    widest = Math.Max(widest, TextRenderer.MeasureText(item.SubItems[1].Text, _cart.Font).Width);
                }
            }
            int width = Math.Min(Math.Max(_qtyMin, widest + 16), Math.Max(_qtyMin, _cart.ClientSize.Width / 3));
            if (_cart.Columns[1].Width != width)
            {
                _cart.Columns[1].Width = width;
                FitCartColumns();
            }
        }

        /// <summary>
        /// Sizes the price and total columns to their widest text (header included) plus 18, never
        /// beyond their starting widths, and gives the name column the remainder when that is more
        /// than 60. It returns early when both already match. All narrowing changes run before any
        /// widening, so the combined width never exceeds the larger of the starting and final
        /// totals.
        /// </summary>
        private void FitMoneyColumns()
        {
            if (_cart.Columns.Count < 4)
            {
                return;
            }
            if (_moneyMax == null)
            {
                _moneyMax = new[] { _cart.Columns[2].Width, _cart.Columns[3].Width };
            }
            int[] widths = new int[4];
            for (int col = 2; col <= 3; col++)
            {
                int widest = TextRenderer.MeasureText(_cart.Columns[col].Text, _cart.Font).Width;
                foreach (ListViewItem item in _cart.Items)
                {
                    if (item.SubItems.Count > col)
                    {
                        widest = Math.Max(widest, TextRenderer.MeasureText(item.SubItems[col].Text, _cart.Font).Width);
                    }
                }
                widths[col] = Math.Min(_moneyMax[col - 2], widest + 18);
            }
            if (widths[2] == _cart.Columns[2].Width && widths[3] == _cart.Columns[3].Width)
            {
                return;
            }
            widths[1] = _cart.Columns[1].Width;
            widths[0] = _cart.ClientSize.Width - widths[1] - widths[2] - widths[3] - 4;
            if (widths[0] <= 60)
            {
                widths[0] = _cart.Columns[0].Width;
            }
            for (int col = 0; col < 4; col++)
            {
                if (widths[col] < _cart.Columns[col].Width)
                {
                    _cart.Columns[col].Width = widths[col];
                }
            }
            for (int col = 0; col < 4; col++)
            {
                if (widths[col] > _cart.Columns[col].Width)
                {
                    _cart.Columns[col].Width = widths[col];
                }
            }
        }

        /// <summary>
        /// Gives the name column whatever width the other three leave, minus 4, but only when that
        /// is more than 60.
        /// </summary>
        private void FitCartColumns()
        {
            if (_cart.Columns.Count < 4)
            {
                return;
            }
            int others = _cart.Columns[1].Width + _cart.Columns[2].Width + _cart.Columns[3].Width;
            int name = _cart.ClientSize.Width - others - 4;
            if (name > 60)
            {
                _cart.Columns[0].Width = name;
            }
        }

        /// <summary>
        /// Drops a selected category that no longer exists back to All, then lists All first and
        /// each category in its own colour.
        /// </summary>
        private void BuildCategories()
        {
            Ui.ClearAndDispose(_catPanel);
            List<string> categories = Store.Categories();
            if (_category != null && !categories.Contains(_category))
            {
                _category = null;
            }
            AddCatButton(null, L.T("all"), Ui.Dark);
            foreach (string category in categories)
            {
                AddCatButton(category, L.Cat(category), Ui.Shade(Ui.CatColor(category), 0.85f));
            }
            FitCategoryHeights();
        }

        /// <summary>
        /// Runs only on scaled-down screens. Each button gets the panel height divided by the
        /// button count, minus the gap, between 34 and the normal height. A 500-high panel with 9
        /// buttons and a gap of 6 gives 500 / 9 − 6 = 49.
        /// </summary>
        private void FitCategoryHeights()
        {
            if (_catPanel == null || Ui.ScalePercent >= 100)
            {
                return;
            }
            int count = _catPanel.Controls.Count;
            int height = _catPanel.ClientSize.Height;
            if (count == 0 || height <= 0)
            {
                return;
            }
            int full = Ui.S(Ui.Quiet ? 58 : 74);
            int gap = Ui.S(6);
            int each = Math.Max(34, Math.Min(full, height / count - gap));
            foreach (Control control in _catPanel.Controls)
            {
                if (control.Height != each)
                {
                    control.Height = each;
                }
            }
        }

        /// <summary>
        /// The selected category is drawn differently in each style and remembered in `_selCatBtn`
        /// so keyboard paging can scroll it into view. A click selects it, rebuilds both panels and
        /// refocuses search.
        /// </summary>
        private void AddCatButton(string key, string text, Color color)
        {
            bool selected = key == _category;
            Button button = Ui.Btn(text, 13f, selected ? Ui.Dark : color, selected || key == null ? Color.White : Ui.Text, null);
            button.Size = new Size(Ui.S(158), Ui.Touch(Ui.Quiet ? 58 : 74));
            if (Ui.Quiet)
            {
                button.Font = Ui.F(12.5f, selected);
            }
            button.Margin = new Padding(0, 0, 0, Ui.S(6));
            Ui.Round(button);
            if (Ui.Quiet)
            {
                Ui.KeepColours(button);
                button.BackColor = selected ? Ui.Mix(Ui.Panel, Ui.Green, 0.12f) : Ui.ButtonFace;
                button.ForeColor = Ui.Text;
                button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.BorderColor = selected ? Ui.Mix(Ui.LightGray, Ui.Green, 0.5f) : Ui.LightGray;
                button.FlatAppearance.MouseOverBackColor = Ui.Mix(button.BackColor, Ui.Gray, 0.1f);
                button.FlatAppearance.MouseDownBackColor = Ui.Mix(button.BackColor, Ui.Gray, 0.2f);
                if (selected)
                {
                    _selCatBtn = button;
                    Ui.SideBar(button, Ui.Green);
                }
            }
            else if (selected)
            {
                _selCatBtn = button;
                if (Ui.Fresh)
                {
                    Ui.Underline(button, Ui.Blue);
                }
                else
                {
                    button.FlatAppearance.BorderSize = 3;
                    button.FlatAppearance.BorderColor = Ui.Blue;
                }
            }
            button.Click += (sender, args) =>
            {
                _category = key;
                BuildCategories();
                BuildGrid();
                ReturnToSearch();
            };
            _catPanel.Controls.Add(button);
        }

        private List<Product> VisibleProducts()
        {
            return VisibleProducts(new VariantIndex(Store.Products));
        }

        /// <summary>
        /// Filters products for the grid and for scans. Inactive products and recipe items hidden
        /// from the till are skipped, as are products outside the selected category. Variants
        /// appear only while searching with variants on, and not when their parent already matches
        /// the query: "red" matching "Red shirt" shows the parent only, while "xl" matching only a
        /// variant shows that variant. With hide_out_of_stock, a product with variants counts as
        /// out when its variants' stock is zero or less.
        /// </summary>
        private List<Product> VisibleProducts(VariantIndex vx)
        {
            bool hideOut = Store.Settings.GetBool("hide_out_of_stock", false);
            // The query is trimmed and lower-cased with invariant rules before matching.
            string query = _search != null ? _search.Text.Trim().ToLowerInvariant() : "";
            List<Product> result = new List<Product>();
            bool variants = Store.Feature("feat_variants");
            bool recipes = Store.Feature("feat_recipes");
            foreach (Product product in Store.Products)
            {
                if (!product.Active || Recipes.HiddenFromTill(product, recipes))
                {
                    continue;
                }
                if (_category != null && product.Category != _category)
                {
                    continue;
                }
                bool master = variants && vx.HasVariants(product);
                if (product.IsVariant)
                {
                    if (!variants || query.Length == 0)
                    {
                        continue;
                    }
                    Product parent = vx.FindById(product.Parent);
                    if (parent != null && parent.Active && AltNames.Matches(parent, query))
                    {
                        continue;
                    }
                }
                if (hideOut && (master ? vx.VariantStock(product) <= 0m : DishDesk.Out(product)))
                {
                    continue;
                }
                if (query.Length <= 0 || AltNames.Matches(product, query))
                {
                    result.Add(product);
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the grid from a pool of reusable tile buttons instead of recreating them. Tiles
        /// are added when too few exist and disposed only when more than 150 are surplus, down to
        /// 60 spare: with 400 tiles and 100 needed, tiles from index 399 down to 160 are disposed.
        /// Each tile then becomes a product tile, the overflow tile or hidden, and each property is
        /// written only when it differs, to limit relayout and repaint. The grid scrolls back to
        /// the top.
        /// </summary>
        private void BuildGrid()
        {
            if (_grid == null)
            {
                return;
            }
            bool images = Store.Feature("feat_images");
            bool variants = Store.Feature("feat_variants");
            int cellW, cellH;
            bool fixedSize = GridCell(images, out cellW, out cellH);
            VariantIndex index = new VariantIndex(Store.Products);
            List<Product> products = VisibleProducts(index);
            int hidden = products.Count > MaxTiles ? products.Count - MaxTiles : 0;
            if (hidden > 0)
            {
                products = products.GetRange(0, MaxTiles);
            }
            int needed = products.Count + (hidden > 0 ? 1 : 0);
            _grid.SuspendLayout();
            int have = _grid.Controls.Count;
            if (have < needed)
            {
                Control[] added = new Control[needed - have];
                for (int i = 0; i < added.Length; i++)
                {
                    // The handler reads `Tag` when clicked, so a reused tile always acts on the
                    // product it shows now; the overflow tile just returns focus to search.
                    Button tile = Ui.Btn("", 13f, Ui.Panel, Ui.Text, (sender, args) =>
                    {
                        Product tapped = ((Control)sender).Tag as Product;
                        if (tapped != null)
                        {
                            TapProduct(tapped);
                            return;
                        }
                        if (((Control)sender).Tag == MoreTag)
                        {
                            ReturnToSearch();
                        }
                    });
                    tile.Margin = new Padding(5);
                    tile.Visible = false;
                    tile.Paint += TileAltName;
                    tile.Paint += TilePromoBadge;
                    if (fixedSize)
                    {
                        tile.Size = new Size(cellW, cellH);
                    }
                    Ui.Round(tile);
                    Ui.CardTile(tile);
                    added[i] = tile;
                }
                _grid.Controls.AddRange(added);
            }
            else if (have > needed + 150)
            {
                for (int i = have - 1; i >= needed + 60; i--)
                {
                    _grid.Controls[i].Dispose();
                }
            }

            Font font = images ? _gridFontSmall : _gridFont;
            string altMode = AltNames.Mode((ISettings)Store.Settings);
            // Badges are recomputed for the visible products. Tiles are repainted if badges
            // existed before or exist now, so stale badges disappear.
            bool hadBadges = _tileBadges.Count > 0;
            _tileBadges.Clear();
            if (Store.PromotionsOn)
            {
                IList<Promotion> rules = Store.PromotionRules();
                DateTime now = Host.Clock.Now;
                // Uses the same price-level code that `ApplyPromotions` uses for the cart, so
                // badges match what the cart will apply.
                string level = _wholesale ? "W" : "";
                foreach (Product product in products)
                {
                    Promotion promo = Promotions.BadgeFor(rules, product, now, level, (IList<Product>)Store.Products);
                    if (promo != null)
                    {
                        _tileBadges[product.Id] = Promotions.Badge(promo);
                    }
                }
            }
            bool repaint = hadBadges || _tileBadges.Count > 0;
            Dictionary<string, Color> catColors = new Dictionary<string, Color>();

            for (int i = 0; i < _grid.Controls.Count; i++)
            {
                Button tile = (Button)_grid.Controls[i];
                // The overflow tile sits right after the last product tile and shows the count of
                // products not shown.
                if (i == products.Count && hidden > 0)
                {
                    string moreText = L.T("tiles_more", hidden.ToString("N0", Fmt.Inv));
                    if (tile.Font != _gridFontSmall)
                    {
                        tile.Font = _gridFontSmall;
                    }
                    if (tile.Text != moreText)
                    {
                        tile.Text = moreText;
                    }
                    if (tile.Image != null)
                    {
                        tile.Image = null;
                    }
                    tile.TextImageRelation = TextImageRelation.Overlay;
                    tile.AutoEllipsis = false;
                    if (tile.BackColor != Ui.Bg)
                    {
                        tile.BackColor = Ui.Bg;
                        tile.FlatAppearance.MouseOverBackColor = Ui.Shade(Ui.Bg, 0.92f);
                        tile.FlatAppearance.MouseDownBackColor = Ui.Shade(Ui.Bg, 0.8f);
                    }
                    tile.Tag = MoreTag;
                    if (fixedSize && (tile.Width != cellW || tile.Height != cellH))
                    {
                        tile.Size = new Size(cellW, cellH);
                    }
                    if (!tile.Visible)
                    {
                        tile.Visible = true;
                    }
                }
                else if (i >= products.Count)
                {
                    if (tile.Visible)
                    {
                        tile.Visible = false;
                    }
                    tile.Tag = null;
                }
                else
                {
                    Product product = products[i];
                    bool master = variants && index.HasVariants(product);
                    string second = AltNames.Second(product, altMode);
                    // The tile text is the name and price, then an optional was-price, a variant
                    // count for products with variants or the displayed quantity for tracked
                    // dishes, then the second name.
                    string text = AltNames.First(product, altMode) + "\n" + Fmt.Money(product.SellPrice);
                    if (product.OnSale)
                    {
                        text = text + " (" + L.T("was") + " " + Fmt.Money(product.Price) + ")";
                    }
                    if (master)
                    {
                        text = text + "   ▾ " + L.T("variants_n", index.Variants(product.Id).Count);
                    }
                    else if (DishDesk.Tracked(product))
                    {
                        text = text + "   (" + Fmt.Qty(DishDesk.Shown(product), product.Unit) + ")";
                    }
                    bool withImage = images && Ui.ProductImage(product.Image) != null;
                    if (second.Length > 0)
                    {
                        // Without a picture, the second name's line is only a non-breaking space;
                        // `TileAltName` paints the real second name there in the smaller font.
                        // With a picture it is part of the text.
                        text += withImage ? "\n" + second : "\n\u00A0";
                    }
                    // A product with variants shows as sold out only when its variants' stock is
                    // zero or less and at least one active variant is tracked, so untracked
                    // variants never make it look sold out.
                    bool soldOut = master ? index.VariantStock(product) <= 0m && AnyTracked(index, product) : DishDesk.Out(product);
                    Color catColor;
                    // Category colours are cached for this pass, so each category's colour is
                    // worked out once however many tiles share it.
                    if (!catColors.TryGetValue(product.Category, out catColor))
                    {
                        catColor = Ui.CatColor(product.Category);
                        catColors[product.Category] = catColor;
                    }
                    Color back = Ui.TileBack(catColor, soldOut);
                    if (tile.Font != font)
                    {
                        tile.Font = font;
                    }
                    if (tile.Text != text)
                    {
                        tile.Text = text;
                    }
                    if (tile.BackColor != back)
                    {
                        tile.BackColor = back;
                        tile.FlatAppearance.MouseOverBackColor = Ui.Shade(back, 0.92f);
                        tile.FlatAppearance.MouseDownBackColor = Ui.Shade(back, 0.8f);
                    }
                    tile.Tag = product;
                    if (withImage)
                    {
                        tile.ImageAlign = ContentAlignment.MiddleCenter;
                        tile.TextImageRelation = TextImageRelation.ImageAboveText;
                        tile.AutoEllipsis = true;
                    }
                    else
                    {
                        if (tile.Image != null)
                        {
                            tile.Image = null;
                        }
                        tile.TextImageRelation = TextImageRelation.Overlay;
                        tile.AutoEllipsis = false;
                    }
                    if (fixedSize)
                    {
                        if (tile.Width != cellW || tile.Height != cellH)
                        {
                            tile.Size = new Size(cellW, cellH);
                        }
                        if (images)
                        {
                            FitPicture(tile, cellW, cellH);
                        }
                    }
                    if (!tile.Visible)
                    {
                        tile.Visible = true;
                    }
                    if (repaint)
                    {
                        tile.Invalidate();
                    }
                }
            }
            if (!fixedSize)
            {
                LayoutGrid();
            }
            _grid.ResumeLayout();
            _grid.AutoScrollPosition = new Point(0, 0);
        }

        /// <summary>
        /// Paints the promotion badge in a green box at the top right corner (top left in
        /// right-to-left layouts), sized to the text plus 12 but never wider than the tile minus 8,
        /// with an ellipsis when cut.
        /// </summary>
        private void TilePromoBadge(object sender, PaintEventArgs e)
        {
            Button tile = sender as Button;
            Product product = tile == null ? null : tile.Tag as Product;
            string badge;
            if (product == null || !_tileBadges.TryGetValue(product.Id, out badge) || badge.Length == 0)
            {
                return;
            }
            Font font = _gridFontAlt ?? tile.Font;
            Size size = TextRenderer.MeasureText(e.Graphics, badge, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int width = Math.Min(tile.ClientSize.Width - 8, size.Width + 12);
            int height = size.Height + 4;
            Rectangle box = new Rectangle(L.IsRtl ? 4 : tile.ClientSize.Width - width - 4, 4, width, height);
            using (SolidBrush brush = new SolidBrush(Ui.Green))
            {
                e.Graphics.FillRectangle(brush, box);
            }
            TextRenderer.DrawText(e.Graphics, badge, font, box, Ui.On(Ui.Green),
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Paints the second name over the placeholder line of a tile without a picture. The
        /// wrapped text block is centred vertically, so its last line starts a font height above
        /// the block's bottom; the smaller font is centred in that line. For a tile 120 high with
        /// text 60 high, a 20-pixel font and a 15-pixel alternate font: 30 + 60 − 20 + 2 = 72, then
        /// kept inside the tile.
        /// </summary>
        private void TileAltName(object sender, PaintEventArgs e)
        {
            Button tile = sender as Button;
            Product product = tile == null ? null : tile.Tag as Product;
            if (product == null || !product.HasAltName || _gridFontAlt == null || tile.TextImageRelation != TextImageRelation.Overlay)
            {
                return;
            }
            string alt = AltNames.Second(product, AltNames.Mode((ISettings)Store.Settings));
            if (alt.Length == 0)
            {
                return;
            }
            int lineH = _gridFontAlt.Height;
            Size textSize = TextRenderer.MeasureText(e.Graphics, tile.Text, tile.Font, new Size(Math.Max(10, tile.ClientSize.Width - 6), int.MaxValue),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            int top = (tile.ClientSize.Height - textSize.Height) / 2 + textSize.Height - tile.Font.Height + (tile.Font.Height - lineH) / 2;
            top = Math.Max(2, Math.Min(top, tile.ClientSize.Height - lineH - 2));
            Rectangle box = new Rectangle(6, top, Math.Max(10, tile.ClientSize.Width - 12), lineH);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            if (L.IsRtl)
            {
                flags |= TextFormatFlags.RightToLeft;
            }
            // Drawn at alpha 210 of the tile's ink colour, so the second name is slightly fainter
            // than the main text.
            TextRenderer.DrawText(e.Graphics, alt, _gridFontAlt, box, Color.FromArgb(210, Ui.TileInk(tile)), flags);
        }

        /// <summary>
        /// Works out the tile size and returns false when the grid is under 100 wide. There are at
        /// least two columns, about 175 wide (190 in the quiet style) after scaling, and each tile
        /// loses 10 for margins. An 800-wide grid unscaled gives 4 columns of 190. Height aims at 4
        /// rows with pictures and 5 without, limited by minimum and maximum; when they conflict,
        /// the minimum wins.
        /// </summary>
        private bool GridCell(bool images, out int w, out int h)
        {
            w = h = 0;
            int width = _grid.ClientSize.Width - _grid.Padding.Horizontal - 4;
            if (width < 100)
            {
                return false;
            }
            int columns = Math.Max(2, width / Ui.S(Ui.Quiet ? 190 : 175));
            w = width / columns - 10;
            h = images
                ? Math.Max(Ui.Touch(130), Math.Min(Ui.S(180), (_grid.ClientSize.Height - 12) / 4 - 10))
                : Math.Max(Ui.Touch(80), Math.Min(Ui.S(Ui.Quiet ? 132 : 120), (_grid.ClientSize.Height - 12) / 5 - 10));
            return true;
        }

        /// <summary>
        /// Resizes every tile to the current cell size and refits pictures on tiles whose size
        /// changed.
        /// </summary>
        private void LayoutGrid()
        {
            bool images = Store.Feature("feat_images");
            int w, h;
            if (!GridCell(images, out w, out h))
            {
                return;
            }
            _grid.SuspendLayout();
            foreach (Control control in _grid.Controls)
            {
                if (control.Width != w || control.Height != h)
                {
                    control.Size = new Size(w, h);
                    if (images)
                    {
                        FitPicture(control as Button, w, h);
                    }
                }
            }
            _grid.ResumeLayout();
        }

        /// <summary>
        /// The picture gets the tile height left after the measured text and 16 padding, no wider
        /// than the tile minus 16. Below 36 the picture is removed rather than shown tiny.
        /// </summary>
        private static void FitPicture(Button b, int w, int h)
        {
            if (b == null)
            {
                return;
            }
            Product product = b.Tag as Product;
            if (product == null || Fmt.IsBlank(product.Image) || b.TextImageRelation != TextImageRelation.ImageAboveText)
            {
                return;
            }
            Size text = TextRenderer.MeasureText(b.Text, b.Font, new Size(w - 12, h), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            int side = Math.Min(h - text.Height - 16, w - 16);
            b.Image = side >= 36 ? Ui.ProductThumb(product.Image, w - 16, side) : null;
        }

        private void AddToCart(Product p)
        {
            AddToCart(p, 1m);
        }

        /// <summary>
        /// True when at least one active variant of the product tracks stock.
        /// </summary>
        private static bool AnyTracked(VariantIndex vx, Product master)
        {
            foreach (Product variant in vx.Variants(master.Id))
            {
                if (variant.Active && variant.Tracked)
                {
                    return true;
                }
            }
            return false;
        }

        private void AddToCart(Product p, decimal qty)
        {
            AddToCart(p, qty, 0m);
        }

        /// <summary>
        /// Returns the quantity added, or 0 when the variant or modifier picker is cancelled. The
        /// price is the tier base plus modifier surcharges. A price-embedded label converts to a
        /// quantity rounded to 3 places: a label of 4.50 at 3.00 gives 1.5. Identical
        /// non-fractional lines without a label (same product, modifiers and price) are merged;
        /// anything else becomes a new line.
        /// </summary>
        private decimal AddToCart(Product p, decimal qty, decimal label)
        {
            if (Store.Feature("feat_variants") && !p.IsVariant && Store.HasVariants(p))
            {
                Product variant = VariantPickForm.Pick(this, p);
                if (variant == null)
                {
                    return 0m;
                }
                p = variant;
            }
            string mods = "";
            decimal modsPrice = 0m;
            if (Store.Feature("feat_modifiers") && !Fmt.IsBlank(p.Modifiers) && !Modifiers.Pick(this, p, out mods, out modsPrice))
            {
                return 0m;
            }
            decimal basePrice = _wholesale && Store.Feature("feat_price_tiers") && p.Price2 > 0m ? p.Price2 : p.SellPrice;
            decimal price = basePrice + modsPrice;
            if (label > 0m && price > 0m)
            {
                qty = Math.Round(label / price, 3, MidpointRounding.AwayFromZero);
            }
            // A label amount that does not fit the resulting quantity and price is dropped, and
            // the computed quantity is kept.
            if (label > 0m && !SaleLine.LabelFits(label, qty, price))
            {
                label = 0m;
            }
            int index = p.Fractional || label > 0m
                ? -1
                : _lines.FindIndex(l => l.ProductId == p.Id && l.Modifiers == mods && l.Price == price);
            if (index >= 0)
            {
                _lines[index].Qty += qty;
            }
            else
            {
                SaleLine line = new SaleLine();
                line.ProductId = p.Id;
                line.Name = p.Name;
                line.Category = p.Category;
                line.Price = price;
                line.Cook = p.Cook;
                line.Qty = qty;
                // Recipe items get their cost from the recipe with these modifiers, unless they
                // are prepared ahead with a positive stored cost, in which case the stored cost is
                // used.
                line.Cost = Store.Feature("feat_recipes") && Recipes.HasRecipe(p) && (!p.PreparedAhead || !(p.Cost > 0m))
                    ? Recipes.LineCost((IList<Product>)Store.Products, p, mods)
                    : p.Cost;
                line.Modifiers = mods;
                // The unit is kept on the line only when decimal quantities are on; elsewhere an
                // empty unit means a whole-number line.
                line.Unit = Store.Feature("feat_decimal_qty") ? p.Unit : "";
                line.Label = label;
                _lines.Add(line);
                index = _lines.Count - 1;
            }
            RefreshCart();
            Select(index);
            if (p.Expired)
            {
                SetStatus(L.T("expired_item_warn", p.Name), true);
            }
            ReturnToSearch();
            return qty;
        }

        /// <summary>
        /// Sets the selected line's quantity from a number pad. Fractional products, or lines with
        /// a unit, keep decimals; others are truncated, so 2.7 becomes 2. A decrease is logged with
        /// the amount taken: a line of 5 set to 3 logs 2, while 0 or less logs all 5 and removes
        /// the line.
        /// </summary>
        private void SetQty()
        {
            int index = SelectedIndex;
            if (index < 0)
            {
                return;
            }
            SaleLine line = _lines[index];
            Product product = Store.FindById(line.ProductId);
            bool fractional = (product != null && product.Fractional) || !Fmt.IsBlank(line.Unit);
            decimal? entered = AskQtyPad(product, L.T("qty_of", line.Name), Fmt.Qty(line.Qty, line.Unit), fractional);
            if (!entered.HasValue)
            {
                return;
            }
            decimal qty = fractional ? entered.Value : Math.Truncate(entered.Value);
            if (qty < line.Qty)
            {
                TillEventsDesk.LineTaken(line, line.Qty - Math.Max(0m, qty), qty <= 0m, _heldNo);
            }
            if (qty <= 0m)
            {
                _lines.RemoveAt(index);
            }
            else
            {
                line.Qty = qty;
            }
            RefreshCart();
            Select(Math.Min(index, _lines.Count - 1));
        }

        /// <summary>
        /// Asks whether a discount goes on the selected line or the whole receipt, and goes
        /// straight to the receipt when no row is selected. A line's stored discount is the
        /// promotion part plus the manual amount: gross 20, promotion 3 and an entered 2 store 5.
        /// The receipt discount is bounded by the subtotal.
        /// </summary>
        private void GiveDiscount()
        {
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            // Uses the list's own selection rather than `SelectedIndex`, so no row selected means
            // a receipt discount, not the last line.
            int selected = _cart.SelectedIndices.Count > 0 ? _cart.SelectedIndices[0] : -1;
            int choice = selected >= 0 ? ChoiceForm.Ask(this, L.T("discount_where"), L.T("discount_line"), L.T("discount_receipt")) : 1;
            if (choice < 0)
            {
                return;
            }
            if (choice == 0)
            {
                SaleLine line = _lines[selected];
                decimal? discount = DiscountForm.Ask(this, line.Display, line.Gross - line.PromoOff, line.ManualDiscount);
                if (!discount.HasValue)
                {
                    return;
                }
                line.Discount = line.PromoOff + discount.Value;
            }
            else
            {
                decimal? discount = DiscountForm.Ask(this, L.T("discount_receipt"), Subtotal(), _receiptDiscount);
                if (!discount.HasValue)
                {
                    return;
                }
                _receiptDiscount = discount.Value;
            }
            RefreshCart();
            if (selected >= 0)
            {
                Select(selected);
            }
        }

        /// <summary>
        /// Resolves the search text in a fixed order: a repeat-order link, a weighing-layout
        /// barcode, a scale label (only when the text is not a known barcode), an exact barcode, a
        /// pack barcode, a search that leaves exactly one visible product, then the shared catalog.
        /// Whatever is left is reported as not found, with the text selected so the next scan
        /// replaces it.
        /// </summary>
        private void HandleScan()
        {
            string text = _search.Text.Trim();
            if (text.Length == 0)
            {
                return;
            }
            string link, token;
            if (SameAgain.TryParseLink(text, out link, out token))
            {
                SameAgainScan(token);
                return;
            }
            if (WeighScanText(text))
            {
                return;
            }
            ScaleLabel scale = Store.FindByBarcode(text) == null ? Store.ReadScaleLabel(text) : null;
            if (scale != null && scale.Error.Length > 0)
            {
                SetStatus(L.T("err_scale_not_weighed", scale.Product.Name), true);
                _search.SelectAll();
                return;
            }
            Product scaled = scale != null ? scale.Product : null;
            if (scaled != null)
            {
                decimal added = AddToCart(scaled, scale.Qty, scale.Amount);
                SetStatus(L.T("scale_added", scaled.Name, Fmt.Qty(added, scaled.Unit)), false);
                _search.Clear();
                _search.Focus();
                return;
            }
            Product product = Store.FindByBarcode(text);
            if (product == null)
            {
                Product packProduct;
                decimal packQty;
                if (Packs.Scan(Store.Products, text, out packProduct, out packQty))
                {
                    AddToCart(packProduct, packQty);
                    SetStatus(L.T("pack_added", packProduct.Name, Fmt.Qty(packQty)), false);
                    _search.Clear();
                    _search.Focus();
                    return;
                }
                List<Product> visible = VisibleProducts();
                // With exactly one product visible, typing part of a name and pressing Enter adds
                // it.
                if (visible.Count == 1)
                {
                    product = visible[0];
                }
            }
            if (product != null)
            {
                AddToCart(product);
                _search.Clear();
                _search.Focus();
                return;
            }
            if (!ScanFromCatalog(text))
            {
                SetStatus(L.T("scan_not_found", text), true);
                _search.SelectAll();
            }
        }

        /// <summary>
        /// Finds the referenced sale among the last 62 days of sales by receipt number, and by full
        /// number when there is a prefix, counting only SALE records. It adds every line that still
        /// matches a product. A load failure is logged and reported as not found, and the summary
        /// shows as an error when nothing matched.
        /// </summary>
        private void SameAgainScan(string token)
        {
            string kind, number, extra;
            SameAgain.TryParseToken(token, out kind, out number, out extra);
            string prefix;
            long receiptNo;
            ReceiptNumbers.TryParse(number, out prefix, out receiptNo);
            Sale found = null;
            try
            {
                foreach (Sale sale in Store.LoadSales(Host.Clock.Today.AddDays(-62d), Host.Clock.Today))
                {
                    if (sale.Kind == "SALE" && sale.ReceiptNo == receiptNo && (prefix.Length == 0 || sale.Number == number))
                    {
                        found = sale;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
            if (found == null)
            {
                SetStatus(L.T("again_not_found", number), true);
                _search.SelectAll();
                return;
            }
            AgainResult result = SameAgain.Match(found.Lines, (IList<Product>)Store.Products);
            foreach (AgainLine line in result.Lines)
            {
                Product product = Store.FindById(line.Pid);
                if (product != null)
                {
                    AddToCart(product, line.Qty);
                }
            }
            SetStatus(SameAgain.Summary(result, number, L.Locale), result.Lines.Count == 0);
            _search.Clear();
            _search.Focus();
        }

        /// <summary>
        /// Looks the code up in the shared catalog when sharing is on and this is not a secondary
        /// till. Returns false when nothing is found, so the caller shows its own not-found
        /// message; once an item is found it returns true whatever the cashier chooses. A miss with
        /// no loaded or cached index starts a background load for later scans.
        /// </summary>
        private bool ScanFromCatalog(string text)
        {
            if (!CatalogAccess.Sharing || TillLink.IsSecondary)
            {
                return false;
            }
            CatalogItem item = null;
            try
            {
                item = CatalogIndex.FindNow(text, 3000);
                if (item == null && !CatalogIndex.Loaded && !Catalog.Cached)
                {
                    CatalogIndex.EnsureAsync(null);
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
            if (item == null)
            {
                return false;
            }
            Product product;
            int choice = ScanAddForm.Ask(this, item, out product);
            if (product == null)
            {
                SetStatus(L.T("scan_not_found", text), true);
                if (_search != null)
                {
                    _search.SelectAll();
                    _search.Focus();
                }
                return true;
            }
            if (product.Image.Length > 0)
            {
                CatalogAccess.OfferPictures(this);
            }
            BuildCategories();
            // Choice 2 adds the new product to the cart as well; otherwise it is only created.
            // Categories and the grid are rebuilt because the product may bring a new category.
            if (choice == 2)
            {
                AddToCart(product);
            }
            SetStatus(L.T(choice == 2 ? "pack_scan_sold" : "pack_scan_added", product.Name), false);
            if (_search != null)
            {
                _search.Clear();
                _search.Focus();
            }
            BuildGrid();
            return true;
        }

        /// <summary>
        /// With no row selected this means the last line, so + and − act on the item just scanned;
        /// an empty cart gives −1.
        /// </summary>
        private int SelectedIndex
        {
            get
            {
                if (_cart.SelectedIndices.Count <= 0)
                {
                    return _lines.Count <= 0 ? -1 : _lines.Count - 1;
                }
                return _cart.SelectedIndices[0];
            }
        }

        /// <summary>
        /// A decrease logs the smaller of the step and the line's quantity, so a 0.4 line stepped
        /// down by 1 logs 0.4 taken and the line is removed.
        /// </summary>
        private void ChangeQty(int delta)
        {
            int index = SelectedIndex;
            if (index < 0)
            {
                return;
            }
            if (delta < 0)
            {
                TillEventsDesk.LineTaken(_lines[index], Math.Min(_lines[index].Qty, (decimal)(-delta)), _lines[index].Qty + delta <= 0m, _heldNo);
            }
            _lines[index].Qty += delta;
            if (_lines[index].Qty <= 0m)
            {
                _lines.RemoveAt(index);
            }
            RefreshCart();
            Select(Math.Min(index, _lines.Count - 1));
            ReturnToSearch();
        }

        /// <summary>
        /// Lets the cashier pick the stock lot for the selected line, and warns when that lot would
        /// sell expired stock.
        /// </summary>
        private void PickLotForLine()
        {
            int index = SelectedIndex;
            if (index < 0)
            {
                return;
            }
            Product product = Store.FindById(_lines[index].ProductId);
            if (product == null)
            {
                return;
            }
            if (Store.LotsOf(product).Count == 0)
            {
                SetStatus(L.T("lot_none_for", product.Name), true);
                return;
            }
            string lot = LotPickForm.Pick(this, product, _lines[index].Lot);
            if (lot == null)
            {
                return;
            }
            _lines[index].Lot = lot;
            RefreshCart();
            if (LotBook.SellsExpired(product, _lines[index].Qty, lot))
            {
                SetStatus(L.T("lot_expired_warn") + ": " + product.Name, true);
            }
            Select(index);
            ReturnToSearch();
        }

        /// <summary>
        /// Logs the whole quantity as taken before removing the line, then selects the same
        /// position or the new last line.
        /// </summary>
        private void RemoveSelected()
        {
            int index = SelectedIndex;
            if (index < 0)
            {
                return;
            }
            TillEventsDesk.LineTaken(_lines[index], _lines[index].Qty, true, _heldNo);
            _lines.RemoveAt(index);
            RefreshCart();
            Select(Math.Min(index, _lines.Count - 1));
            ReturnToSearch();
        }

        /// <summary>
        /// Resets every per-cart field: lines, discounts, points, table and held-order state,
        /// order, payment key and seller. The copy choice moves to `_copyForSale` for the sale
        /// being finished, wholesale pricing reverts to retail, and the customer is cleared after
        /// the cart is redrawn.
        /// </summary>
        private void ClearCart()
        {
            _lines.Clear();
            _receiptDiscount = 0m;
            _pointsRedeem = 0L;
            _table = "";
            _heldNo = 0;
            _heldSentToKitchen = false;
            _heldTicket = 0;
            _splitFrom = "";
            _heldSent = null;
            _heldGuests = 0;
            _heldNote = "";
            _copyForSale = _copyAsked;
            _copyAsked = null;
            ShowCopyChoice();
            _order = null;
            _paySaleKey = null;
            StaffCartCleared();
            Store.HeldInCart = 0;
            if (_wholesale)
            {
                _wholesale = false;
                UpdateTierBtn();
            }
            RefreshCart();
            if (_client != null)
            {
                SetClient(null);
            }
            ReturnToSearch();
        }

        /// <summary>
        /// Flips between retail and wholesale prices and reprices the lines already in the cart.
        /// </summary>
        private void ToggleTier()
        {
            _wholesale = !_wholesale;
            UpdateTierBtn();
            RepriceCart();
        }

        private void UpdateTierBtn()
        {
            if (_tierBtn == null)
            {
                return;
            }
            _tierBtn.Text = _wholesale ? L.T("price_wholesale") : L.T("price_retail");
            _tierBtn.BackColor = _wholesale ? Ui.Orange : Ui.Gray;
        }

        /// <summary>
        /// Only lines without modifiers are repriced, because a line with modifiers has the
        /// surcharge folded into its price, and the product price alone would lose it.
        /// </summary>
        private void RepriceCart()
        {
            foreach (SaleLine line in _lines)
            {
                if (Fmt.IsBlank(line.Modifiers))
                {
                    Product product = Store.FindById(line.ProductId);
                    if (product != null)
                    {
                        line.Price = _wholesale && product.Price2 > 0m ? product.Price2 : product.SellPrice;
                    }
                }
            }
            RefreshCart();
        }

        /// <summary>
        /// Shares the last sale through the messaging service; it needs the reprint right.
        /// </summary>
        private void WhatsAppLast()
        {
            if (_last == null)
            {
                SetStatus(L.T("no_last"), true);
                return;
            }
            if (!Ui.Require(this, "reprint"))
            {
                return;
            }
            Share.WhatsApp(this, _last);
        }

        /// <summary>
        /// Ignores indices out of range, so callers can pass -1 or an index past a removed line
        /// without checking.
        /// </summary>
        private void Select(int i)
        {
            if (i < 0 || i >= _cart.Items.Count)
            {
                return;
            }
            _cart.Items[i].Selected = true;
            _cart.Items[i].EnsureVisible();
        }

        /// <summary>
        /// Runs the promotion rules over the cart. The temporary sale wraps the live `_lines` list,
        /// not copies, so anything the engine sets on the lines stays on the cart lines. Lot data
        /// is passed only when lots are on.
        /// </summary>
        private List<PromoHit> ApplyPromotions()
        {
            Sale sale = new Sale();
            sale.Lines = _lines;
            sale.PriceLevel = _wholesale ? "W" : "";
            PromoContext context = new PromoContext();
            context.Now = Host.Clock.Now;
            context.Level = sale.PriceLevel;
            context.Customer = _client;
            context.Products = Store.Products;
            if (Store.LotsOn)
            {
                context.Lots = Store.Lots;
                context.Today = LotBook.Today;
            }
            List<PromoHit> hits = new List<PromoHit>(Promotions.Apply(Store.PromotionRules(), sale, context));
            _promoVersion = sale.PromoVersion ?? "";
            return hits;
        }

        /// <summary>
        /// Caps the "Total" title at 45% of the bar and gives the amount the rest. It tries bold
        /// sizes from 30 down until the amount fits, ending at 18 when nothing larger fits, and
        /// replaces the font only on a real change.
        /// </summary>
        private void FitTotalFont()
        {
            if (_totalLabel == null || _totalTitle == null || _totalLabel.IsDisposed)
            {
                return;
            }
            TableLayoutPanel bar = _totalLabel.Parent as TableLayoutPanel;
            if (bar == null || bar.ClientSize.Width <= 60)
            {
                return;
            }
            int titleMax = bar.ClientSize.Width * 45 / 100;
            if (_totalTitle.MaximumSize.Width != titleMax)
            {
                _totalTitle.MaximumSize = new Size(titleMax, 0);
            }
            int titleWidth = Math.Min(_totalTitle.GetPreferredSize(new Size(titleMax, 0)).Width, titleMax);
            int room = bar.ClientSize.Width - titleWidth - _totalTitle.Margin.Horizontal - _totalLabel.Margin.Horizontal - 10;
            float size = 30f;
            for (; size > 18f; size--)
            {
                bool fits;
                using (Font font = Ui.F(size, true))
                {
                    fits = TextRenderer.MeasureText(_totalLabel.Text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine).Width <= room;
                }
                if (fits)
                {
                    break;
                }
            }
            if (Math.Abs(_totalLabel.Font.Size - size) > 0.1f)
            {
                _totalLabel.Font = Ui.F(size, true);
            }
        }

        private string PromoNames(SaleLine l)
        {
            return Promotions.NamesOf(new Sale { Promos = _promoHits }, l);
        }

        /// <summary>
        /// The single refresh path after every cart change, and its order matters. Promotions come
        /// first, then line discounts are capped at line gross, then the list is rebuilt and
        /// columns refitted. The receipt discount is capped at the new subtotal and the points
        /// capped, then the total is read from `BuildSale` and the title extras and loyalty
        /// earnings preview are shown.
        /// </summary>
        private void RefreshCart()
        {
            _promoHits = ApplyPromotions();
            RefreshHoldCaption();
            foreach (SaleLine line in _lines)
            {
                if (line.Discount > line.Gross)
                {
                    line.Discount = Math.Max(0m, line.Gross);
                }
            }
            if (_receiptDiscount < 0m)
            {
                _receiptDiscount = 0m;
            }
            _cart.BeginUpdate();
            _cart.Items.Clear();
            string altMode = AltNames.Mode((ISettings)Store.Settings);
            foreach (SaleLine line in _lines)
            {
                Product product = Fmt.IsBlank(line.ProductId) ? null : Store.FindById(line.ProductId);
                string name = product != null && product.HasAltName
                    ? line.DisplayWith(AltNames.Line(line.Name, product.AltName, altMode), L.IsRtl)
                    : line.DisplayFor(L.IsRtl);
                if (!Fmt.IsBlank(line.Lot) && Store.LotsOn)
                {
                    Lot lot = Lots.Find(Store.Lots, line.Lot);
                    if (lot != null)
                    {
                        name = name + "  [" + lot.Label + "]";
                    }
                }
                if (product != null && Store.LotsOn && LotBook.SellsExpired(product, line.Qty, line.Lot))
                {
                    name = "⚠ " + name + "  (" + L.T("lot_expired_warn") + ")";
                }
                string notes = "";
                if (line.PromoOff > 0m)
                {
                    notes = notes + "  (" + L.T("cart_promo") + " " + PromoNames(line) + " -" + Fmt.Money(line.PromoOff) + ")";
                }
                if (line.ManualDiscount > 0m)
                {
                    notes = notes + "  (" + L.T("discount") + " " + Fmt.Money(line.ManualDiscount) + ")";
                }
                ListViewItem item = new ListViewItem(name + notes);
                item.SubItems.Add(Fmt.Qty(line.Qty, line.Unit));
                item.SubItems.Add(Fmt.Money(line.Price));
                item.SubItems.Add(Fmt.Money(line.Total));
                if (line.Discount > 0m)
                {
                    item.ForeColor = Ui.OrangeText;
                }
                _cart.Items.Add(item);
            }
            _cart.EndUpdate();
            FitQtyColumn();
            FitMoneyColumns();
            if (_receiptDiscount > Subtotal())
            {
                _receiptDiscount = Subtotal();
            }
            FitPoints();
            Sale sale = BuildSale();
            // Non-breaking spaces keep the currency and amount together on one line.
            _totalLabel.Text = Fmt.MoneyCur(sale.Due).Replace(' ', '\u00A0');
            CustomerScreens.ShowCart(sale, _lines.Count - 1);
            if (_totalTitle != null)
            {
                string title = L.T("total");
                if (sale.PromoSaving > 0m)
                {
                    title = title + "  (" + L.T("promos_total") + " -" + Fmt.Money(sale.PromoSaving) + ")";
                }
                if (_receiptDiscount > 0m)
                {
                    title = title + "  (" + L.T("discount") + " " + Fmt.Money(_receiptDiscount) + ")";
                }
                if (sale.Service != 0m)
                {
                    title = title + "  +" + L.T("service_short", Fmt.Qty(sale.ServicePercent)) + " " + Fmt.Money(sale.Service);
                }
                if (sale.VatAdded && sale.Vat != 0m)
                {
                    title = title + "  +" + L.T("vat_short", Fmt.Qty(sale.VatPercent)) + " " + Fmt.Money(sale.Vat);
                }
                if (!Fmt.IsBlank(_table))
                {
                    title = title + "  " + _table;
                }
                if (sale.PointsPaid > 0m)
                {
                    title = title + "  (" + L.T("pts_pay_short") + " " + Fmt.Money(sale.PointsPaid) + ")";
                }
                _totalTitle.Text = title;
            }
            FitTotalFont();
            if (_client != null && _clientBtn != null && Store.LoyaltyOn)
            {
                long earned = sale.Lines.Count > 0 ? Loyalty.Earned(Store.PointsRules(), sale) : 0L;
                long balance = Store.PointsBalance(_client.Id);
                _clientBtn.Text = earned > 0L
                    ? L.T("pts_member_btn_earn", Loyalty.Iso(_client.Name), Loyalty.Iso(Loyalty.Pts(balance)), Loyalty.Iso(Loyalty.Pts(earned)))
                    : L.T("pts_member_btn", Loyalty.Iso(_client.Name), Loyalty.Iso(Loyalty.Pts(balance)));
            }
        }

        /// <summary>
        /// Sum of line totals after line discounts, before the receipt discount, service charge and
        /// VAT.
        /// </summary>
        private decimal Subtotal()
        {
            decimal total = 0m;
            foreach (SaleLine line in _lines)
            {
                total += line.Total;
            }
            return total;
        }

        /// <summary>
        /// Each message restarts the 8-second fade, so the latest message always gets the full
        /// time.
        /// </summary>
        private void SetStatus(string text, bool error)
        {
            _status.Text = text;
            _status.ForeColor = error ? Ui.Red : Ui.GreenText;
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        /// <summary>
        /// The receipt total, never below zero.
        /// </summary>
        private decimal CartTotal()
        {
            decimal total = BuildSale().Total;
            return total < 0m ? 0m : total;
        }

        /// <summary>
        /// The amount due rounded to cents with midpoint values rounded up (10.005 becomes 10.01),
        /// never below zero.
        /// </summary>
        private decimal CartDue()
        {
            decimal due = Math.Round(BuildSale().Due, 2, MidpointRounding.AwayFromZero);
            return due < 0m ? 0m : due;
        }

        /// <summary>
        /// Builds a fresh `Sale` from the cart with copies of lines and promotion hits, so later
        /// changes to the sale do not touch the cart. The receipt number is the held order's
        /// number, or 0 to let commit assign one. The till name is set only outside single-till
        /// mode, and redeemed points only for a loyalty customer.
        /// </summary>
        private Sale BuildSale()
        {
            Sale sale = new Sale();
            sale.Time = DateTime.Now;
            if (_client != null)
            {
                sale.CustomerId = _client.Id;
                sale.CustomerName = _client.Name;
            }
            sale.Discount = _receiptDiscount;
            sale.VatPercent = Store.VatPercent();
            sale.VatAdded = sale.VatPercent > 0m && Store.VatAdded();
            sale.ServicePercent = Store.ServicePercent();
            sale.Table = _table;
            sale.PriceLevel = _wholesale ? "W" : "";
            sale.Till = Store.Settings.Get("till_mode", "single") == "single" ? "" : TillLink.TillName;
            sale.ReceiptNo = _heldNo;
            sale.SplitFrom = _splitFrom ?? "";
            sale.Order = DeliveryStore.ForSale(_order);
            foreach (SaleLine line in _lines)
            {
                SaleLine copy = new SaleLine();
                copy.ProductId = line.ProductId;
                copy.Name = line.Name;
                copy.Category = line.Category;
                copy.Price = line.Price;
                copy.Cost = line.Cost;
                copy.Cook = line.Cook;
                copy.Qty = line.Qty;
                copy.Label = line.Label;
                copy.Discount = line.Discount;
                copy.Modifiers = line.Modifiers;
                copy.Unit = line.Unit;
                copy.Promo = line.Promo;
                sale.Lines.Add(copy);
            }
            foreach (PromoHit hit in _promoHits)
            {
                PromoHit copy = new PromoHit();
                copy.Id = hit.Id;
                copy.Name = hit.Name;
                copy.Saving = hit.Saving;
                sale.Promos.Add(copy);
            }
            sale.PromoVersion = _promoHits.Count > 0 ? _promoVersion : "";
            if (_pointsRedeem > 0L && _client != null && Store.LoyaltyOn)
            {
                sale.PointsRedeemed = _pointsRedeem;
                sale.PointsPaid = Loyalty.ValueOf(Store.PointsRules(), _pointsRedeem);
            }
            return sale;
        }

        private bool CommitSale(Sale s, bool openDrawer)
        {
            return CommitSaleUnder(s, openDrawer, null);
        }

        /// <summary>
        /// Records the sale after the selling checks pass. The held and kitchen state is captured
        /// first because `ClearCart` wipes it. Cloud mode sends the sale with the payment key;
        /// local mode prepares points and stamps, assigns lots, confirms expired stock unless
        /// already confirmed for this sale, numbers and appends it. Then come kitchen tickets, cart
        /// reset, printing, invoice and drawer.
        /// </summary>
        private bool CommitSaleUnder(Sale s, bool openDrawer, string saleKey)
        {
            if (!CanSellNow())
            {
                return false;
            }
            s.Cashier = Session.Name;
            bool sentToKitchen = _heldSentToKitchen;
            int heldNo = Store.HeldInCart;
            List<SaleLine> heldSent = _heldSent;
            string warning = null;
            try
            {
                if (Store.CloudMode)
                {
                    CloudLink.Sell(s, saleKey);
                }
                else
                {
                    List<PointsEntry> points = Store.PrepareSalePoints(s);
                    StampEntry stamps = Store.PrepareSaleStamps(s);
                    if (Store.LotsOn)
                    {
                        LotBook.Assign(s);
                    }
                    if (_expiryCheckedSale != s && !RstDesk.SellExpiredOk(this, s))
                    {
                        return false;
                    }
                    if (s.ReceiptNo <= 0)
                    {
                        s.ReceiptNo = Store.NextReceiptNo();
                    }
                    Store.AppendSale(s);
                    // After the sale is stored, the credit charge, points, stamps and stock each
                    // run in their own try block. A failure does not undo the recorded sale;
                    // credit failures are shown at once, and the last message from the other three
                    // appears as a warning on the status line.
                    if (s.Tender == "CREDIT")
                    {
                        try
                        {
                            Store.ChargeCreditSale(s);
                        }
                        catch (Exception ex)
                        {
                            Store.Log(ex);
                            BigMsg.Error(this, L.T("credit_charge_later", ex.Message), ex);
                        }
                    }
                    try
                    {
                        Store.WriteSalePoints(s, points);
                    }
                    catch (Exception ex)
                    {
                        Store.Log(ex);
                        warning = ex.Message;
                    }
                    try
                    {
                        Store.WriteSaleStamps(s, stamps);
                    }
                    catch (Exception ex)
                    {
                        Store.Log(ex);
                        warning = ex.Message;
                    }
                    try
                    {
                        Store.ApplyStock(s, 1);
                    }
                    catch (Exception ex)
                    {
                        Store.Log(ex);
                        warning = ex.Message;
                    }
                }
            }
            catch (CloudException ex)
            {
                Store.Log("sale refused: " + ex.Code + " " + ex.Message);
                // When the cloud rejects the sale over a promotion mismatch, the promotion bundle
                // is reloaded and the cart recomputed, so the next attempt uses current
                // promotions.
                if (ex.Code == "promo_mismatch")
                {
                    try
                    {
                        CloudLink.LoadBundle();
                    }
                    catch (Exception inner)
                    {
                        Store.Log(inner);
                    }
                    RefreshCart();
                }
                BigMsg.Cloud(this, ex);
                return false;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return false;
            }
            _last = s;
            if (s.Order != null)
            {
                DeliveryDue.Record(s);
            }
            if (heldNo > 0)
            {
                try
                {
                    Store.DeleteHeld(heldNo);
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
            }
            // An order not yet sent to the kitchen gets a full ticket now. A resumed table order
            // gets a ticket only for the lines added since its snapshot, under the same receipt
            // number and table.
            if (Store.KitchenEnabled && !sentToKitchen)
            {
                Store.WriteKitchenOrder(s);
                PrintKitchenTicket(s);
            }
            else if (Store.KitchenEnabled && heldSent != null)
            {
                List<SaleLine> added = BillSplit.Added(heldSent, s.Lines);
                if (added.Count > 0)
                {
                    Sale round = new Sale();
                    round.ReceiptNo = s.ReceiptNo;
                    round.Table = s.Table;
                    round.Cashier = s.Cashier;
                    round.Time = s.Time;
                    round.Lines.AddRange(added);
                    Store.WriteKitchenOrder(round, true);
                    PrintKitchenTicket(round);
                }
            }
            ClearCart();
            // The grid is rebuilt because stock and sold-out state may have changed.
            BuildGrid();
            if (warning != null)
            {
                SetStatus(warning, true);
            }
            if (s.Offline && s.ReceiptNo <= 0)
            {
                SetStatus(CT.T("offline_saved", s.DisplayNo), false);
            }
            bool? copy = _copyForSale;
            // The per-cart copy choice wins; without one the print_on_sale setting decides, and
            // even then sales that need no receipt are not printed.
            if (copy ?? Store.Settings.GetBool("print_on_sale", false))
            {
                if (Store.SaleNeedsReceipt(s))
                {
                    PrintSale(s);
                }
                else
                {
                    SetStatus(L.T("noprint_status"), false);
                }
            }
            if (Store.Feature("feat_invoice") && Store.Settings.GetBool("invoice_auto_client", false) && !Fmt.IsBlank(s.CustomerId))
            {
                try
                {
                    Invoice.PrintAny(s);
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    SetStatus(L.T("print_error", ex.Message), true);
                }
            }
            // Only cash-type paths ask for the drawer, and the drawer_on_sale setting can still
            // turn it off.
            if (openDrawer && Store.Settings.GetBool("drawer_on_sale", true))
            {
                OpenDrawer(false);
            }
            return true;
        }

        /// <summary>
        /// Kitchen tickets print only when kitchen_print is on; failures are logged and shown but
        /// do not affect the sale.
        /// </summary>
        private void PrintKitchenTicket(Sale s)
        {
            if (!Store.Settings.GetBool("kitchen_print", false))
            {
                return;
            }
            try
            {
                Receipt.PrintKitchenTicket(s);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                SetStatus(L.T("print_error", ex.Message), true);
            }
        }

        private void PrintInvoiceLast()
        {
            if (_last == null)
            {
                SetStatus(L.T("no_last"), true);
                return;
            }
            if (!Ui.Require(this, "invoice"))
            {
                return;
            }
            try
            {
                Invoice.PrintAny(_last);
                SetStatus(L.T("invoice_printed", _last.ReceiptNo), false);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                SetStatus(L.T("print_error", ex.Message), true);
            }
        }

        /// <summary>
        /// Cash payment. Orders the delivery app collects go to credit instead. With ask_amount on,
        /// the number pad shows quick notes and is prefilled with the amount due. It repeats until
        /// at least the due amount is entered, and cancelling aborts. Due 37.50 and received 50
        /// give change of 12.50. A failed commit releases whatever hold was placed for the sale.
        /// </summary>
        private void Pay()
        {
            if (!PayRightOk())
            {
                return;
            }
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            if (_order != null && _order.AppCollects)
            {
                PayCredit();
                return;
            }
            decimal due = CartDue();
            decimal received = due;
            if (Store.Settings.GetBool("ask_amount", true))
            {
                decimal? entered;
                while (true)
                {
                    entered = NumPad.Ask(this, L.T("amount_received"), L.T("total") + ": " + Fmt.MoneyCur(due), true,
                        new[] { 5m, 10m, 20m, 50m, 100m, 200m }, due);
                    if (!entered.HasValue)
                    {
                        return;
                    }
                    if (!(entered.Value < due))
                    {
                        break;
                    }
                    BigMsg.Info(this, L.T("not_enough"));
                }
                received = entered.Value;
            }
            Sale sale = BuildSale();
            sale.Paid = received;
            if (!CommitSale(sale, true))
            {
                TillHoldDesk.Release(sale);
                return;
            }
            if (!sale.Offline || sale.ReceiptNo > 0)
            {
                SetStatus(L.T("receipt_saved", sale.DisplayNo) + PointsNote(sale), false);
            }
            CustomerScreens.ShowPaid(sale, received);
            ChangeForm.ShowChange(this, due, received);
        }

        /// <summary>
        /// Split payment. The card part is charged before commit, and recorded cash is capped at
        /// the due amount minus the card part, so change is not counted as cash taken: due 50, card
        /// 30, cash 40 records 20 cash and 70 paid, with 20 change. The drawer opens only when some
        /// cash was taken.
        /// </summary>
        private void PaySplit()
        {
            if (!PayRightOk())
            {
                return;
            }
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            decimal due = CartDue();
            decimal cash, card;
            if (!SplitPayForm.Ask(this, due, out cash, out card))
            {
                return;
            }
            if (card > 0m && !CanSellNow())
            {
                return;
            }
            Sale sale = BuildSale();
            if (card > 0m && !ExpiryOkBeforeCharge(sale))
            {
                return;
            }
            sale.Tender = "SPLIT";
            sale.PaidCash = Math.Min(cash, due - card);
            sale.PaidCard = card;
            sale.Paid = cash + card;
            PayTake take = card > 0m ? TakeCard(sale, card, false) : PayTake.Yes(null);
            if (!take.Ok)
            {
                TillHoldDesk.Release(sale);
                return;
            }
            if (!CommitPaid(sale, sale.PaidCash > 0m, take))
            {
                TillHoldDesk.Release(sale);
                return;
            }
            if (!sale.Offline || sale.ReceiptNo > 0)
            {
                SetStatus(L.T("split_paid", Fmt.MoneyCur(sale.PaidCash), Fmt.MoneyCur(card), sale.DisplayNo), false);
            }
            CustomerScreens.ShowPaid(sale, cash + card);
            if (cash + card > due)
            {
                ChangeForm.ShowChange(this, due, cash + card);
            }
        }

        /// <summary>
        /// With lines in the cart this parks them; with an empty cart it lists parked baskets to
        /// resume.
        /// </summary>
        private void HoldOrList()
        {
            if (_lines.Count > 0)
            {
                ParkCart();
                return;
            }
            if (Store.ParkedCount() == 0)
            {
                SetStatus(L.T("held_empty"), false);
                return;
            }
            bool payOff;
            HeldOrder held;
            try
            {
                held = TablesForm.Pick(this, 0, true, out payOff);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return;
            }
            if (held != null)
            {
                ResumeHeld(held, false);
            }
            RefreshHoldCaption();
        }

        /// <summary>
        /// The button shows the parked count only while the cart is empty, since it then means
        /// "open parked" rather than "hold".
        /// </summary>
        private void RefreshHoldCaption()
        {
            if (_holdBtn == null || _holdBtn.IsDisposed)
            {
                return;
            }
            int parked = _lines.Count == 0 ? Store.ParkedCount() : 0;
            string text = parked > 0 ? L.T("held_count", parked) : L.T("hold");
            if (_holdBtn.Text != text)
            {
                _holdBtn.Text = text;
            }
        }

        /// <summary>
        /// Parks the cart under its held number, or a new receipt number, without a table. Delivery
        /// orders go through `HoldOrder` instead, and the licence must still be valid.
        /// </summary>
        private void ParkCart()
        {
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            if (_order != null && DeliveryStore.On)
            {
                HoldOrder();
                return;
            }
            if (!CheckLicense(false))
            {
                return;
            }
            try
            {
                HeldOrder held = new HeldOrder();
                held.No = _heldNo > 0 ? _heldNo : Store.NextReceiptNo();
                held.Time = DateTime.Now;
                held.Table = "";
                held.Cashier = Session.Name;
                held.Discount = _receiptDiscount;
                if (_client != null)
                {
                    held.CustomerId = _client.Id;
                    held.CustomerName = _client.Name;
                }
                foreach (SaleLine line in _lines)
                {
                    held.Lines.Add(HeldCopy(line));
                }
                StaffHold(held);
                Store.SaveHeld(held);
                SetStatus(L.T("held_ok", "#" + held.No.ToString(Fmt.Inv)), false);
                _heldNo = 0;
                _heldSentToKitchen = false;
                ClearCart();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies a line for storage as held. Only the manual discount is kept, because the
        /// promotion part is recomputed by `RefreshCart` when the order is resumed.
        /// </summary>
        private static SaleLine HeldCopy(SaleLine line)
        {
            SaleLine copy = new SaleLine();
            copy.ProductId = line.ProductId;
            copy.Name = line.Name;
            copy.Category = line.Category;
            copy.Price = line.Price;
            copy.Cost = line.Cost;
            copy.Cook = line.Cook;
            copy.Qty = line.Qty;
            copy.Label = line.Label;
            copy.Modifiers = line.Modifiers;
            copy.Unit = line.Unit;
            copy.Discount = line.ManualDiscount;
            return copy;
        }

        /// <summary>
        /// Holds the cart on a table. A fresh cart on a table that already has an open order is
        /// merged into it: lines and discount are added, and guests are set when the existing order
        /// had none. The kitchen snapshot is taken before the merge, so the merged lines count as
        /// added.
        /// </summary>
        private void HoldCart()
        {
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            if (_order != null && DeliveryStore.On)
            {
                HoldOrder();
                return;
            }
            string table = TablePickForm.Pick(this, _table);
            if (table == null)
            {
                return;
            }
            if (!CheckLicense(false))
            {
                return;
            }
            try
            {
                HeldOrder held = new HeldOrder();
                held.No = _heldNo > 0 ? _heldNo : Store.NextReceiptNo();
                held.Time = DateTime.Now;
                held.Table = table;
                held.Cashier = Session.Name;
                held.Discount = _receiptDiscount;
                held.TicketNo = _heldTicket;
                held.SplitFrom = _splitFrom ?? "";
                held.Guests = _heldGuests;
                held.KitchenNote = _heldNote ?? "";
                if (_client != null)
                {
                    held.CustomerId = _client.Id;
                    held.CustomerName = _client.Name;
                }
                foreach (SaleLine line in _lines)
                {
                    held.Lines.Add(HeldCopy(line));
                }
                HeldOrder existing = _heldNo == 0 ? Store.FindHeldByTable(table) : null;
                bool alreadySent = existing != null || _heldSentToKitchen;
                List<SaleLine> sent = existing != null ? BillSplit.Snapshot(existing.Lines) : _heldSent;
                if (existing != null)
                {
                    existing.Lines.AddRange(held.Lines);
                    existing.Discount += held.Discount;
                    if (existing.Guests == 0)
                    {
                        existing.Guests = held.Guests;
                    }
                    held = existing;
                }
                StaffHold(held);
                Store.SaveHeld(held);
                // A full kitchen ticket goes out when the order has no ticket number and was not
                // sent or has no snapshot; otherwise, with a snapshot, only the newly added round
                // is sent.
                if (Store.KitchenEnabled && held.TicketNo == 0 && (!alreadySent || sent == null))
                {
                    if (existing != null)
                    {
                        Store.RemoveKitchenByNumber(held.No);
                    }
                    Sale ticket = held.ToSale();
                    ticket.Cashier = Session.Name;
                    Store.WriteKitchenOrder(ticket);
                    PrintKitchenTicket(ticket);
                }
                else if (Store.KitchenEnabled && sent != null)
                {
                    Sale round = BillSplit.KitchenRound(held, sent, Session.Name);
                    if (round != null)
                    {
                        Store.WriteKitchenOrder(round, true);
                        PrintKitchenTicket(round);
                    }
                }
                SetStatus(L.T("held_ok", table), false);
                _heldNo = 0;
                _heldSentToKitchen = false;
                ClearCart();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        /// <summary>
        /// The first toggle inverts the print_on_sale setting; later toggles invert the last
        /// choice.
        /// </summary>
        private void ToggleCopy()
        {
            _copyAsked = !(_copyAsked ?? Store.Settings.GetBool("print_on_sale", false));
            ShowCopyChoice();
        }

        private void ShowCopyChoice()
        {
            if (_copyBtn == null || _copyBtn.IsDisposed)
            {
                return;
            }
            _copyBtn.Text = L.T((_copyAsked ?? Store.Settings.GetBool("print_on_sale", false)) ? "rc_print" : "rc_none");
        }

        /// <summary>
        /// Opens the waiter table view; it can only resume into an empty cart, and a pay-off choice
        /// pays the order's recorded parts.
        /// </summary>
        private void OpenTables()
        {
            if (!CheckLicense(false))
            {
                return;
            }
            bool payOff;
            HeldOrder held;
            try
            {
                held = WaiterTablesForm.Pick(this, _lines.Count == 0, out payOff);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
                return;
            }
            if (held == null)
            {
                return;
            }
            ResumeHeld(held, payOff);
        }

        /// <summary>
        /// Opens the phone-order dialog for the current order. Existing delivery-fee lines are
        /// removed and, for a delivery with a positive fee, one fee line is added with the area
        /// name stored in its modifiers. Returned items go through `AddToCart`, and the status line
        /// notes the paying channel and any shortfall from the minimum order.
        /// </summary>
        private void PhoneOrder()
        {
            if (!DeliveryStore.On)
            {
                return;
            }
            List<SaleLine> items;
            Customer customer;
            OrderInfo order = PhoneOrderForm.Ask(this, _order, CartGoods(),
                _heldNo > 0 ? "#" + _heldNo.ToString(Fmt.Inv) : "new", out items, out customer);
            if (order == null)
            {
                return;
            }
            _order = order;
            if (order.AppCollects)
            {
                SetClient(DeliveryStore.AppAccount(order.Channel));
            }
            else if (customer != null)
            {
                SetClient(customer);
            }
            Product fee = DeliveryStore.FeeProduct(false);
            if (fee != null)
            {
                _lines.RemoveAll(l => l.ProductId == fee.Id);
            }
            if (order.IsDelivery && order.Fee > 0m)
            {
                fee = DeliveryStore.FeeProduct(true);
                SaleLine feeLine = new SaleLine();
                feeLine.ProductId = fee.Id;
                feeLine.Name = fee.Name;
                feeLine.Category = fee.Category;
                feeLine.Price = order.Fee;
                feeLine.Qty = 1m;
                feeLine.Cook = false;
                feeLine.Modifiers = order.AreaName ?? "";
                _lines.Add(feeLine);
            }
            if (items != null)
            {
                foreach (SaleLine item in items)
                {
                    Product product = Store.FindById(item.ProductId);
                    if (product != null && product.Active)
                    {
                        AddToCart(product, item.Qty);
                    }
                }
            }
            RefreshCart();
            string status = DeliveryStore.Head(order);
            if (order.AppCollects)
            {
                status = status + "  ·  " + L.T("dlv_paid_by",
                    OrderChannels.Find(DeliveryStore.Channels(), order.Channel) != null
                        ? OrderChannels.Find(DeliveryStore.Channels(), order.Channel).Shown(L.Locale)
                        : order.Channel);
            }
            if (DeliveryStore.BelowMinimum(order, CartGoods()))
            {
                status = status + "  ·  " + L.T("dlv_below_min", Fmt.Money(DeliveryStore.MinimumFor(order)));
            }
            SetStatus(status, false);
        }

        /// <summary>
        /// Goods total without delivery-fee lines; the minimum-order check and the phone-order
        /// dialog use it.
        /// </summary>
        private decimal CartGoods()
        {
            Product fee = DeliveryStore.FeeProduct(false);
            decimal total = 0m;
            foreach (SaleLine line in _lines)
            {
                if (fee == null || line.ProductId != fee.Id)
                {
                    total += line.Total;
                }
            }
            return total;
        }

        /// <summary>
        /// Holds a delivery order under its label and records it as due. A new order not yet sent
        /// gets a full kitchen ticket; a resumed one does not.
        /// </summary>
        private void HoldOrder()
        {
            if (!CheckLicense(false))
            {
                return;
            }
            try
            {
                HeldOrder held = new HeldOrder();
                held.No = _heldNo > 0 ? _heldNo : Store.NextReceiptNo();
                held.Time = DateTime.Now;
                held.Cashier = Session.Name;
                held.Discount = _receiptDiscount;
                held.Table = DeliveryStore.Label(_order);
                if (_client != null)
                {
                    held.CustomerId = _client.Id;
                    held.CustomerName = _client.Name;
                }
                held.Order = _order.Clone();
                // A blank status is tested as "new", so a blank that counts as open is not
                // replaced here; the next check fills it with "new".
                if (!OrderStatus.IsOpen(held.Order.Status.Length == 0 ? "new" : held.Order.Status))
                {
                    held.Order.Status = "new";
                }
                if (held.Order.Status.Length == 0)
                {
                    held.Order.Status = "new";
                }
                foreach (SaleLine line in _lines)
                {
                    held.Lines.Add(HeldCopy(line));
                }
                bool resumed = _heldNo > 0;
                StaffHold(held);
                Store.SaveHeld(held);
                DeliveryDue.Record(held);
                if (Store.KitchenEnabled && !resumed && !_heldSentToKitchen)
                {
                    Sale ticket = held.ToSale();
                    ticket.Cashier = Session.Name;
                    Store.WriteKitchenOrder(ticket);
                    PrintKitchenTicket(ticket);
                }
                SetStatus(L.T("held_ok", held.Table), false);
                _heldNo = 0;
                _heldSentToKitchen = false;
                ClearCart();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        /// <summary>
        /// Picks an order from the delivery queue, which can only be resumed into an empty cart.
        /// </summary>
        private void OpenDeliveryQueue()
        {
            HeldOrder held = DeliveryQueueForm.Pick(this);
            if (held == null)
            {
                return;
            }
            if (_lines.Count > 0)
            {
                BigMsg.Info(this, L.T("cart_not_empty"));
                return;
            }
            ResumeHeld(held, false);
        }

        /// <summary>
        /// Loads a held order into an empty cart, taking its lines as they are and restoring its
        /// discount, table, number and kitchen data. Parked baskets have no kitchen snapshot; table
        /// orders are treated as already sent when the kitchen is on. The customer and a copy of
        /// the order come back too, and the pay-off flag goes straight to paying the recorded
        /// parts.
        /// </summary>
        private void ResumeHeld(HeldOrder h, bool payOff)
        {
            if (_lines.Count > 0)
            {
                BigMsg.Info(this, L.T("cart_not_empty"));
                return;
            }
            Store.HeldInCart = h.No;
            _lines.Clear();
            foreach (SaleLine line in h.Lines)
            {
                _lines.Add(line);
            }
            _receiptDiscount = h.Discount;
            _table = h.Table;
            _heldNo = h.No;
            _heldTicket = h.TicketNo;
            _splitFrom = h.SplitFrom ?? "";
            _heldGuests = h.Guests;
            _heldNote = h.KitchenNote ?? "";
            bool parked = Store.IsParked(h);
            _heldSent = parked ? null : BillSplit.Snapshot(h.Lines);
            _heldSentToKitchen = Store.KitchenEnabled && !parked;
            if (!Fmt.IsBlank(h.CustomerId))
            {
                SetClient(Store.FindCustomer(h.CustomerId));
            }
            _order = h.Order == null ? null : h.Order.Clone();
            StaffResume(h);
            RefreshCart();
            Select(_lines.Count - 1);
            if (_order != null)
            {
                SetStatus(DeliveryStore.Head(_order), false);
            }
            if (parked)
            {
                SetStatus(L.T("held_basket") + " #" + h.No.ToString(Fmt.Inv), false);
            }
            if (payOff)
            {
                PayHeldParts(h);
                return;
            }
            if (!Fmt.IsBlank(h.SplitFrom))
            {
                SetStatus(L.T("tb_split_ok", Fmt.Money(h.Total), h.No, "", h.Table), false);
            }
        }

        /// <summary>
        /// Pays a held order whose parts were paid separately. Part amounts are summed by tender:
        /// both kinds give SPLIT, card only gives CARD for the amount due, and cash only gives CASH
        /// paid at the larger of cash and due. Journalled part payments are attached unless the
        /// payment check reports a problem. On refusal or failure the held order is saved back and
        /// the cart cleared.
        /// </summary>
        private void PayHeldParts(HeldOrder h)
        {
            if (!PayRightOk())
            {
                Store.SaveHeld(h);
                ClearCart();
                return;
            }
            decimal cash = 0m;
            decimal card = 0m;
            foreach (HeldPart part in h.Parts)
            {
                if (part.Tender == "CARD")
                {
                    card += part.Amount;
                }
                else
                {
                    cash += part.Amount;
                }
            }
            Sale sale = BuildSale();
            sale.PartNo = h.PartOf;
            sale.PartOf = h.PartOf;
            if (h.PartsTotal > 0m)
            {
                // Records how far the current total differs from what the parts add up to.
                sale.PartAdjust = sale.Total - h.PartsTotal;
            }
            if (cash > 0m && card > 0m)
            {
                sale.Tender = "SPLIT";
                sale.PaidCash = cash;
                sale.PaidCard = card;
                sale.Paid = cash + card;
            }
            else if (card > 0m)
            {
                sale.Tender = "CARD";
                sale.Paid = sale.Due;
            }
            else
            {
                sale.Tender = "CASH";
                sale.Paid = Math.Max(cash, sale.Due);
            }
            List<PaymentJournalEntry> payments = DeskPay.PartPayments(h.No);
            foreach (PaymentJournalEntry entry in payments)
            {
                SalePayment payment = PaymentEngine.FromJournal(entry).Record();
                if (payment != null)
                {
                    sale.Pay.Add(payment);
                }
            }
            if (SalePayments.Check(sale).Length > 0)
            {
                sale.Pay.Clear();
            }
            if (CommitSale(sale, cash > 0m))
            {
                DeskPay.CommitParts(payments, sale);
                SetStatus(L.T("tb_parts_done", sale.ReceiptNo), false);
                return;
            }
            Store.SaveHeld(h);
            ClearCart();
        }

        /// <summary>
        /// Card payment. The expiry confirmation and any points hold come before the charge, so the
        /// customer is not charged for a sale the till would then refuse; a failed charge or commit
        /// releases the hold.
        /// </summary>
        private void PayCard()
        {
            if (!PayRightOk())
            {
                return;
            }
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            decimal due = CartDue();
            if (!CanSellNow())
            {
                return;
            }
            Sale sale = BuildSale();
            if (!ExpiryOkBeforeCharge(sale))
            {
                return;
            }
            sale.Tender = "CARD";
            sale.Paid = due;
            PayTake take = TakeCard(sale, due, true);
            if (!take.Ok)
            {
                TillHoldDesk.Release(sale);
                return;
            }
            if (!CommitPaid(sale, false, take))
            {
                TillHoldDesk.Release(sale);
                return;
            }
            if (!sale.Offline || sale.ReceiptNo > 0)
            {
                SetStatus(L.T("card_paid", sale.DisplayNo) + PointsNote(sale), false);
            }
            CustomerScreens.ShowPaid(sale, due);
        }

        /// <summary>
        /// QR payment. Orders the delivery app collects go to credit. A live QR with a positive
        /// amount is tied to the cart's payment key and contents; otherwise it is taken without
        /// them.
        /// </summary>
        private void PayByQr()
        {
            if (!PayRightOk())
            {
                return;
            }
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            if (_order != null && _order.AppCollects)
            {
                PayCredit();
                return;
            }
            decimal due = CartDue();
            if (!CanSellNow())
            {
                return;
            }
            Sale sale = BuildSale();
            if (!ExpiryOkBeforeCharge(sale))
            {
                return;
            }
            sale.Tender = "CARD";
            sale.Paid = due;
            PayTake take = DeskPay.QrLive && due > 0m
                ? DeskPay.TakeQr(this, due, PaySaleKey(), DeskPay.CartOf(sale, Store.HeldInCart, _heldSentToKitchen))
                : DeskPay.TakeQr(this, due, "", "");
            if (!take.Ok)
            {
                TillHoldDesk.Release(sale);
                return;
            }
            if (!CommitPaid(sale, false, take))
            {
                TillHoldDesk.Release(sale);
                return;
            }
            if (!sale.Offline || sale.ReceiptNo > 0)
            {
                SetStatus(L.T("pdk_qr_paid", sale.DisplayNo) + PointsNote(sale), false);
            }
            CustomerScreens.ShowPaid(sale, due);
        }

        /// <summary>
        /// Creates the payment key on first use and reuses it for every retry on the same cart.
        /// </summary>
        private string PaySaleKey()
        {
            if (string.IsNullOrEmpty(_paySaleKey))
            {
                _paySaleKey = DeskPay.NewSaleKey();
            }
            return _paySaleKey;
        }

        /// <summary>
        /// Passes when nobody is signed in or the user may take payments; otherwise both the status
        /// line and a message box say so.
        /// </summary>
        private bool PayRightOk()
        {
            if (Session.Current == null || Perms.CanTakePayment(Session.Current))
            {
                return true;
            }
            SetStatus(L.T("pay_no_right"), true);
            BigMsg.Info(this, L.T("pay_no_right"));
            return false;
        }

        /// <summary>
        /// The gates before any sale, in order: payment right, licence, cloud permission to sell,
        /// and an open shift when shifts are on.
        /// </summary>
        private bool CanSellNow()
        {
            if (!PayRightOk())
            {
                return false;
            }
            if (!CheckLicense(false))
            {
                return false;
            }
            if (Store.CloudMode && !CloudLink.RequireCanSell(this))
            {
                return false;
            }
            if (Store.Feature("feat_shifts") && !Shifts.EnsureOpen(this))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the points check and, in local mode with lots and expiry checking, assigns lots and
        /// confirms expired stock before any card is charged. The confirmed sale is remembered, so
        /// `CommitSaleUnder` does not ask again for it.
        /// </summary>
        private bool ExpiryOkBeforeCharge(Sale s)
        {
            _expiryCheckedSale = null;
            if (!TillHoldDesk.PointsBeforeCharge(this, s))
            {
                return false;
            }
            if (Store.CloudMode || !Store.LotsOn || !RstDesk.ExpiryOn)
            {
                return true;
            }
            LotBook.Assign(s);
            if (!RstDesk.SellExpiredOk(this, s))
            {
                return false;
            }
            _expiryCheckedSale = s;
            return true;
        }

        /// <summary>
        /// With a card terminal and a positive amount, the charge is tied to the payment key and
        /// cart contents; otherwise it is taken without them.
        /// </summary>
        private PayTake TakeCard(Sale s, decimal amount, bool confirm)
        {
            if (DeskPay.Terminal() != null && amount > 0m)
            {
                return DeskPay.TakeCard(this, amount, PaySaleKey(), DeskPay.CartOf(s, Store.HeldInCart, _heldSentToKitchen), confirm);
            }
            return DeskPay.TakeCard(this, amount, "", "", confirm);
        }

        /// <summary>
        /// Attaches the taken payments and commits. When a journalled payment's sale cannot be
        /// stored, it asks whether to retry storing or set the payment aside. Choosing retry, or
        /// declining the set-aside confirmation, loops back to another commit. Setting aside clears
        /// the payment key, so the next attempt starts a new one.
        /// </summary>
        private bool CommitPaid(Sale s, bool openDrawer, PayTake take)
        {
            if (take != null)
            {
                s.Pay.AddRange(take.Pay);
            }
            do
            {
                if (CommitSaleUnder(s, openDrawer, take != null && take.Journalled ? take.SaleKey : null))
                {
                    DeskPay.Committed(take, s);
                    return true;
                }
                if (take == null || !take.Journalled)
                {
                    return false;
                }
            }
            while (PayAsk.Choose(this, L.T("pay_card_title"), L.T("pdk_not_saved", Fmt.MoneyCur(s.CardPart)), L.T("ptl_retry_store"), L.T("ptl_put_aside"))
                || !BigMsg.Confirm(this, L.T("ptl_put_aside_q", Fmt.MoneyCur(s.CardPart))));
            DeskPay.PutAside(take, Session.Name);
            _paySaleKey = null;
            return false;
        }

        /// <summary>
        /// Lets `DeskPay` settle payments left over from an earlier run at start-up and shows
        /// whatever it reports.
        /// </summary>
        private void RecoverPayments()
        {
            try
            {
                string message = DeskPay.RecoverAtStart(this);
                if (message.Length > 0)
                {
                    SetStatus(message, false);
                    BigMsg.Info(this, message);
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Credit sale. It needs the credit licence, is refused while points are being redeemed,
        /// and uses the cart's customer or asks for one. Picking instalments opens the plan form.
        /// The new balance is the current balance plus the total, adjusted by the plan fee, down
        /// payment and deposits: 100.00 + 300.00 + 12.00 fee − 50.00 down = 362.00. The credit
        /// limit check covers the increase but is skipped for app-collected orders.
        /// </summary>
        private void PayCredit()
        {
            if (!PayRightOk())
            {
                return;
            }
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            if (!License.Allows("credit"))
            {
                License.ShowLocked(this, "credit");
                return;
            }
            if (_pointsRedeem > 0L)
            {
                BigMsg.Info(this, L.T("pts_err_credit"));
                return;
            }
            decimal total = CartTotal();
            Customer customer = _client != null ? _client : CustomerPickForm.Pick(this);
            if (customer == null)
            {
                return;
            }
            InsDesk.SaleAsk plan = null;
            if (InsDesk.On && (_order == null || !_order.AppCollects))
            {
                if (!PayAsk.Choose(this, L.T("ins_on_instalments"), L.T("ins_pick_how", customer.Name), L.T("ins_plain_credit"), L.T("ins_on_instalments")))
                {
                    plan = InsPayForm.Ask(this, customer, total);
                    if (plan == null)
                    {
                        return;
                    }
                }
            }
            Sale sale = BuildSale();
            sale.Paid = 0m;
            sale.Tender = "CREDIT";
            sale.CustomerId = customer.Id;
            sale.CustomerName = customer.Name;
            sale.CreditBalance = Store.CustomerBalance(customer.Id) + total;
            if (plan != null)
            {
                long fee = plan.Ask.Count > 0
                    ? InsMath.Fee(plan.Total - plan.Ask.Down - plan.Ask.DepositTotal, plan.Ask.FeePct, plan.Ask.FeeFixed)
                    : 0L;
                sale.CreditBalance += Money.FromMinor(fee - plan.Ask.Down - plan.Ask.DepositTotal);
            }
            if (_order == null || !_order.AppCollects)
            {
                if (!TillHoldDesk.CreditOk(this, customer, sale, sale.CreditBalance - Store.CustomerBalance(customer.Id)))
                {
                    return;
                }
            }
            if (plan != null)
            {
                try
                {
                    InsDesk.NoteReceipt(sale, plan);
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
            }
            if (!CommitSale(sale, false))
            {
                TillHoldDesk.Release(sale);
                return;
            }
            // After the sale is stored, the instalment plan is created, the drawer opens for a
            // cash down payment and the plan slip is printed; failures here are shown but the sale
            // stands.
            if (plan != null)
            {
                try
                {
                    InsPlan insPlan = InsDesk.AfterSale(sale, plan);
                    if (plan.Ask.Down > 0L && plan.Ask.DownTender == "CASH" && Store.Settings.GetBool("drawer_on_sale", true))
                    {
                        try
                        {
                            Drawer.Open();
                        }
                        catch (Exception ex)
                        {
                            Store.Log(ex);
                        }
                    }
                    if (insPlan != null)
                    {
                        InsDesk.Print(this, InsText.PlanSlip(insPlan, InsDesk.Words, new Func<DateTime, string>(InsDesk.D)));
                    }
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    BigMsg.Error(this, ex.Message, ex);
                }
            }
            SetStatus(L.T("charged_to", customer.Name, Fmt.MoneyCur(sale.CreditBalance)), false);
            CustomerScreens.ShowPaid(sale, 0m);
        }

        /// <summary>
        /// Sets how many loyalty points to spend, asking for a customer when none is chosen.
        /// Entering 0 or less cancels the redemption, and any other amount must pass the rule check
        /// before it is stored.
        /// </summary>
        private void PayWithPoints()
        {
            if (!PayRightOk())
            {
                return;
            }
            if (_lines.Count == 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            if (!License.Allows("loyalty"))
            {
                License.ShowLocked(this, "loyalty");
                return;
            }
            if (_client == null)
            {
                PickClient();
                if (_client == null)
                {
                    return;
                }
            }
            LoyaltyRules rules = Store.PointsRules();
            long balance = Store.PointsBalance(_client.Id);
            decimal total = CartTotal();
            long max = Loyalty.MaxRedeem(rules, balance, total);
            if (max <= 0L)
            {
                BigMsg.Info(this, L.T("pts_pay_none", Loyalty.Pts(balance), rules.MinRedeem));
                return;
            }
            decimal? entered = NumPad.Ask(this, L.T("pts_pay"), L.T("pts_pay_ask", Loyalty.Pts(max), Fmt.MoneyCur(Loyalty.ValueOf(rules, max))), false, new decimal[0], max);
            if (!entered.HasValue)
            {
                return;
            }
            // Fractions of points are dropped: 12.9 becomes 12.
            long points = (long)Math.Floor(entered.Value);
            if (points <= 0L)
            {
                _pointsRedeem = 0L;
                RefreshCart();
                SetStatus(L.T("pts_pay_cleared"), false);
                return;
            }
            PointsCheck check = Loyalty.Check(rules, "CASH", true, balance, points, total);
            if (!check.Ok)
            {
                BigMsg.Info(this, Loyalty.Explain(check, rules));
                return;
            }
            _pointsRedeem = points;
            RefreshCart();
            SetStatus(L.T("pts_pay_set", Loyalty.Pts(points), Fmt.MoneyCur(Loyalty.ValueOf(rules, points)), Fmt.MoneyCur(CartDue())), false);
        }

        /// <summary>
        /// Keeps the redemption valid as the cart changes. It is dropped when the customer, loyalty
        /// or lines go away, and otherwise capped at what the balance and current total allow.
        /// </summary>
        private void FitPoints()
        {
            if (_pointsRedeem <= 0L)
            {
                return;
            }
            if (_client == null || !Store.LoyaltyOn || _lines.Count == 0)
            {
                _pointsRedeem = 0L;
                return;
            }
            long max = Loyalty.MaxRedeem(Store.PointsRules(), Store.PointsBalance(_client.Id), CartTotal());
            if (_pointsRedeem > max)
            {
                _pointsRedeem = max;
            }
        }

        /// <summary>
        /// Status suffix with points earned and balance plus any stamp note; sales without a
        /// customer or points get only the stamp note.
        /// </summary>
        private static string PointsNote(Sale s)
        {
            string stamps = Store.StampNote(s);
            if (Fmt.IsBlank(s.CustomerId) || (!s.HasPoints && s.PointsBalance <= 0L))
            {
                return stamps;
            }
            return "  —  " + (s.PointsEarned > 0L ? "+" + Loyalty.Pts(s.PointsEarned) + " · " : "")
                + L.T("pts_balance_n", Loyalty.Pts(s.PointsBalance)) + stamps;
        }

        /// <summary>
        /// In cloud mode the sale is resolved first, so an offline sale prints with its final
        /// number; print failures go to the printer help and the status line.
        /// </summary>
        private void PrintSale(Sale s)
        {
            try
            {
                if (Store.CloudMode)
                {
                    CloudOffline.Resolve(s);
                }
                Receipt.Print(s);
                SetStatus(L.T("receipt_printed", s.DisplayNo), false);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                PrinterHelp.ReceiptFailed(this, ex);
                SetStatus(PrinterHelp.ErrorText(ex), true);
            }
        }

        /// <summary>
        /// With no drawer configured, a manual open says so and an automatic one stays silent.
        /// Manual opens need the drawer right and are logged as no-sale events.
        /// </summary>
        private void OpenDrawer(bool manual)
        {
            if (Drawer.Mode == "none")
            {
                if (manual)
                {
                    SetStatus(L.T("drawer_none"), true);
                }
                return;
            }
            if (manual && !Ui.Require(this, "drawer"))
            {
                return;
            }
            try
            {
                Drawer.Open();
                if (manual)
                {
                    TillEventsDesk.NoSale();
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                SetStatus(L.T("drawer_error", ex.Message), true);
            }
        }

        private void ReprintLast()
        {
            if (_last == null)
            {
                SetStatus(L.T("no_last"), true);
                return;
            }
            if (!Ui.Require(this, "reprint"))
            {
                return;
            }
            PrintSale(_last);
        }

        /// <summary>
        /// Voids the last sale after permission, cloud and confirmation checks. `DeskPay` works out
        /// refunds first; cancelling there stops the void. The instalment amount is reset before
        /// the void so the note reflects only this sale.
        /// </summary>
        private void VoidLast()
        {
            if (_last == null)
            {
                SetStatus(L.T("no_last"), true);
                return;
            }
            if (Store.CloudMode && !CloudLink.RequireCanSell(this))
            {
                return;
            }
            if (!Ui.Require(this, "void"))
            {
                return;
            }
            if (Store.CloudMode)
            {
                CloudOffline.Resolve(_last);
            }
            if (!BigMsg.Confirm(this, L.T("confirm_void", _last.DisplayNo, Fmt.MoneyCur(_last.Total))))
            {
                return;
            }
            List<SalePayment> refunds;
            PayTake take;
            if (!DeskPay.ForVoid(this, _last, out refunds, out take))
            {
                return;
            }
            try
            {
                Store.LastVoidInsPaid = 0L;
                Store.VoidSale(_last, refunds);
                DeskPay.Committed(take, _last);
                SetStatus(L.T("voided", _last.DisplayNo), false);
                if (Store.LastVoidInsPaid > 0L)
                {
                    BigMsg.Info(this, L.T("ins_void_note", _last.DisplayNo, Fmt.MoneyCur(Money.FromMinor(Store.LastVoidInsPaid))));
                }
                _last = null;
                BuildGrid();
            }
            catch (CloudException ex)
            {
                Store.Log("void refused: " + ex.Code);
                BigMsg.Cloud(this, ex);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        /// <summary>
        /// Cloud mode only: the write buttons are disabled when the link is read-only or the user
        /// is waiter-only, and the banner is refreshed.
        /// </summary>
        private void UpdateWriteButtons()
        {
            if (!Store.CloudMode)
            {
                return;
            }
            bool canWrite = !CloudLink.ReadOnly;
            if (WaiterDesk.WaiterOnly)
            {
                canWrite = false;
            }
            foreach (Control control in _writeButtons)
            {
                if (control != null && !control.IsDisposed && control.Enabled != canWrite)
                {
                    control.Enabled = canWrite;
                }
            }
            if (_cloudBanner != null)
            {
                _cloudBanner.Refresh_();
            }
        }

        private void OnCloudState(object sender, EventArgs e)
        {
            try
            {
                UpdateWriteButtons();
                // "Back online" is shown only when the status line is empty, so it does not
                // overwrite a current message.
                if (CloudLink.Online && !CloudLink.ReadOnly && _status != null && _status.Text.Length == 0)
                {
                    SetStatus(CT.T("banner_back"), false);
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// After cloud data changes, categories and grid are rebuilt and the customer is refreshed,
        /// or dropped when it no longer exists.
        /// </summary>
        private void OnCloudData(object sender, EventArgs e)
        {
            try
            {
                BuildCategories();
                BuildGrid();
                if (_client != null && Store.FindCustomer(_client.Id) == null)
                {
                    SetClient(null);
                }
                else if (_client != null)
                {
                    SetClient(Store.FindCustomer(_client.Id));
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        private void OnCloudSyncFailed(object sender, EventArgs e)
        {
            try
            {
                SetStatus(CT.T("banner_sync_failed", CloudOffline.LastError), true);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// A lost cloud session needs a new sign-in; cancelling it closes the screen.
        /// </summary>
        private void OnCloudSessionLost(object sender, EventArgs e)
        {
            try
            {
                BigMsg.Info(this, CT.T("session_lost"));
                User user = LoginForm.SignIn(this);
                if (user == null)
                {
                    _allowClose = true;
                    Close();
                    return;
                }
                Session.Current = user;
                BuildUi();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Queued onto the UI thread; the rebuild shows the rights of the new session.
        /// </summary>
        private void OnCloudSessionChanged(object sender, EventArgs e)
        {
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    BuildUi();
                    SetStatus(CT.T("elevated_as", Session.Name), false);
                }));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        public bool BannerVisible
        {
            get { return _cloudBanner != null && _cloudBanner.Visible; }
        }

        /// <summary>
        /// Exit needs the exit right and a confirmation, then runs a due backup and the menu exit
        /// work, signs out of the cloud and allows the close.
        /// </summary>
        private void TryExit()
        {
            if (!Ui.Require(this, "exit"))
            {
                return;
            }
            if (!BigMsg.Confirm(this, L.T("confirm_exit")))
            {
                return;
            }
            AutoBackup.RunIfDue("exit");
            MenuAuto.AtExit();
            if (Store.CloudMode)
            {
                CloudLink.SignOut();
            }
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Only user-initiated closes are turned into the exit flow; closes from other reasons, or
        /// after `_allowClose` is set, go ahead.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                TryExit();
                return;
            }
            CustomerScreens.Close();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Sorts keys between typing and shortcuts. F1 always opens help. In the search box,
        /// ordinary keys type, while command keys, keypad + − * in an empty box, and Enter or
        /// Escape in an empty box act as shortcuts: Enter in an empty search pays. Other editable
        /// controls keep all keys but Ctrl combinations and function keys. On non-editable
        /// controls, Enter and Escape act on pending search text, and unbound typing keys pass on
        /// so `RouteChar` can redirect them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                ShowHelp();
                return true;
            }
            Keys code = keyData & Keys.KeyCode;
            bool functionKey = code >= Keys.F1 && code <= Keys.F24;
            bool commandKey = (keyData & Keys.Control) != 0 || functionKey
                || code == Keys.Up || code == Keys.Down || code == Keys.Prior || code == Keys.Next;
            Control target = msg.HWnd == IntPtr.Zero ? null : Control.FromChildHandle(msg.HWnd);
            if (_search != null && target == _search)
            {
                bool padKey = _search.TextLength == 0
                    && (keyData == Keys.Add || keyData == Keys.Subtract || keyData == Keys.Multiply);
                if (!commandKey && !padKey && ((code != Keys.Escape && code != Keys.Return) || _search.TextLength != 0))
                {
                    return base.ProcessCmdKey(ref msg, keyData);
                }
            }
            else if (target != null && ScanFocus.IsEditable(target))
            {
                if ((keyData & Keys.Control) == 0 && !functionKey)
                {
                    return base.ProcessCmdKey(ref msg, keyData);
                }
            }
            else if (_search != null && !commandKey)
            {
                if (_search.TextLength > 0 && keyData == Keys.Return)
                {
                    _searchTimer.Stop();
                    HandleScan();
                    return true;
                }
                if (_search.TextLength > 0 && keyData == Keys.Escape)
                {
                    _search.Clear();
                    ReturnToSearch();
                    return true;
                }
                if (ScanFocus.TypesText(keyData) && !_km.Has(keyData))
                {
                    return base.ProcessCmdKey(ref msg, keyData);
                }
            }
            // Enter that reaches this point pays in cash.
            if (keyData == Keys.Return)
            {
                Pay();
                return true;
            }
            if (_km.Handle(keyData))
            {
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sets the placeholder at once (reading `Handle` creates the handle) and again on each
        /// `HandleCreated`, since a recreated handle would lose it. A wParam of 1 keeps the cue
        /// visible while the box has focus.
        /// </summary>
        internal static void SetCue(TextBox box, string text)
        {
            try
            {
                SendMessageCue(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text);
            }
            catch
            {
            }
            box.HandleCreated += (sender, args) =>
            {
                try
                {
                    SendMessageCue(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text);
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// The jobs list can create or collect jobs, so the screen is rebuilt when it closes.
        /// </summary>
        private void AddJobTopButton(FlowLayoutPanel actions)
        {
            if (!JobDesk.On)
            {
                return;
            }
            actions.Controls.Add(FlowBtn(L.T("job_nav"), Ui.Blue, (sender, args) =>
            {
                JobsForm.Open(this, new Func<IWin32Window, string, bool>(CollectJob));
                BuildUi();
            }));
        }

        private void AddJobButtons(List<Button> extra)
        {
            if (!JobDesk.On)
            {
                return;
            }
            Button take = Fill(Ui.Btn(L.T("job_new"), 10f, Ui.Blue, Color.White, (sender, args) => TakeJob()));
            _writeButtons.Add(take);
            extra.Add(take);
            Button collect = Fill(Ui.Btn(L.T("job_collect_find"), 10f, Ui.Orange, Color.White, (sender, args) => FindJobToCollect()));
            _writeButtons.Add(collect);
            extra.Add(collect);
        }

        /// <summary>
        /// Takes in a job from the cart. An empty cart is allowed only for the repair and tailoring
        /// setups, and not while a delivery order is loaded. The intake form gets a copy of the
        /// lines, and the cart is cleared once the job is created.
        /// </summary>
        private void TakeJob()
        {
            JobSettings setup = JobDesk.Setup;
            if (_lines.Count == 0 && setup.Code != "repair" && setup.Code != "tailoring")
            {
                SetStatus(L.T("job_err_empty_cart"), true);
                return;
            }
            if (_order != null)
            {
                SetStatus(L.T("job_dk_cart_busy"), true);
                return;
            }
            Job job = JobIntakeForm.Ask(this, new List<SaleLine>(_lines), _client);
            if (job == null)
            {
                return;
            }
            ClearCart();
            SetStatus(L.T("job_taken", job.Shown), false);
        }

        /// <summary>
        /// Searches open jobs: none found reports it, one opens that job and several open the jobs
        /// list.
        /// </summary>
        private void FindJobToCollect()
        {
            string query = TextPrompt.Ask(this, L.T("job_collect_find"), "");
            if (Fmt.IsBlank(query))
            {
                return;
            }
            List<Job> jobs = JobDesk.Load().Search(query);
            jobs.RemoveAll(x => x.Closed);
            if (jobs.Count == 0)
            {
                SetStatus(L.T("job_not_found"), true);
                return;
            }
            if (jobs.Count > 1)
            {
                JobsForm.Open(this, new Func<IWin32Window, string, bool>(CollectJob));
                BuildUi();
                return;
            }
            JobForm.Open(this, jobs[0].Id, new Func<IWin32Window, string, bool>(CollectJob));
        }

        /// <summary>
        /// Checks before collecting a job: an empty cart with no held order, a job that exists and
        /// is open, the right to sell, and the credit right when a deposit is still outstanding.
        /// The collect form supplies the plan, tender and amount handed over in minor units.
        /// </summary>
        internal bool CollectJob(IWin32Window owner, string jobId)
        {
            if (_lines.Count > 0 || Store.HeldInCart > 0)
            {
                BigMsg.Info(owner, L.T("job_dk_cart_busy"));
                return false;
            }
            JobBook book = JobDesk.Load();
            Job job = book.Find(jobId);
            if (job == null)
            {
                BigMsg.Info(owner, L.T("job_not_found"));
                return false;
            }
            JobState state = JobDesk.StateOf(book, job);
            if (job.Closed)
            {
                BigMsg.Info(owner, L.T("job_err_closed"));
                return false;
            }
            if (!CanSellNow())
            {
                return false;
            }
            if (state.DepositLeft > 0L && !Ui.Require(owner, "credit"))
            {
                return false;
            }
            JobCollectPlan plan;
            string tender;
            long handed;
            using (JobCollectForm form = new JobCollectForm(state))
            {
                if (form.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }
                plan = form.Plan;
                tender = form.Tender;
                handed = form.Handed;
            }
            return CollectJobWith(owner, state, plan, tender, handed);
        }

        /// <summary>
        /// Turns a job collection plan into a sale and commits it. A deposit or instalment answer
        /// makes it a credit sale, card goes through the card path, and cash is recorded at the
        /// larger of the amount handed and the total. The job's seller is preselected and cleared
        /// again on failure. Change is shown when cash handed exceeds the amount to pay: 5000
        /// handed against 4500 shows 5.00 back in a two-decimal currency.
        /// </summary>
        internal bool CollectJobWith(IWin32Window owner, JobState st, JobCollectPlan p, string tender, long handed)
        {
            Job job = st.Job;
            if (p == null || p.Error.Length > 0 || p.Sale == null)
            {
                return false;
            }
            if (_lines.Count > 0 || Store.HeldInCart > 0)
            {
                BigMsg.Info(owner, L.T("job_dk_cart_busy"));
                return false;
            }
            Sale sale = JobDesk.SaleOf(st, p);
            sale.Till = Store.Settings.Get("till_mode", "single") == "single" ? "" : TillLink.TillName;
            StaffMember seller = JobSeller(job);
            if (seller != null)
            {
                StaffDesk.SetPick(seller);
            }
            InsDesk.SaleAsk deposit = JobDesk.DepositAsk(st, p, tender);
            decimal total = Money.FromMinor(p.Total);
            if (deposit != null)
            {
                sale.Tender = "CREDIT";
                sale.Paid = 0m;
                sale.CreditBalance = Store.CustomerBalance(job.Customer) + total - Money.FromMinor(deposit.Ask.Down) - Money.FromMinor(deposit.Ask.DepositTotal);
                try
                {
                    InsDesk.NoteReceipt(sale, deposit);
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
                if (!CommitSale(sale, false))
                {
                    StaffDesk.ClearPick();
                    return false;
                }
                try
                {
                    InsDesk.AfterSale(sale, deposit);
                    if (deposit.Ask.Down > 0L && deposit.Ask.DownTender == "CASH" && Store.Settings.GetBool("drawer_on_sale", true))
                    {
                        try
                        {
                            Drawer.Open();
                        }
                        catch (Exception ex)
                        {
                            Store.Log(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    BigMsg.Error(owner, ex.Message, ex);
                }
            }
            else if (tender == "CARD")
            {
                sale.Tender = "CARD";
                sale.Paid = total;
                PayTake take = TakeCard(sale, total, true);
                if (!take.Ok || !CommitPaid(sale, false, take))
                {
                    StaffDesk.ClearPick();
                    return false;
                }
            }
            else
            {
                sale.Tender = "CASH";
                sale.Paid = Money.FromMinor(Math.Max(handed, p.Total));
                if (!CommitSale(sale, true))
                {
                    StaffDesk.ClearPick();
                    return false;
                }
            }
            try
            {
                JobDesk.Collected(job.Id, sale, p);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(owner, ex.Message, ex);
            }
            SetStatus(L.T("job_dk_collected_on", job.Shown, sale.DisplayNo), false);
            CustomerScreens.ShowPaid(sale, sale.Paid);
            if (tender == "CASH" && handed > p.Pay)
            {
                ChangeForm.ShowChange(owner, Money.FromMinor(p.Pay), Money.FromMinor(handed));
            }
            return true;
        }

        /// <summary>
        /// Finds the active staff member assigned to the job when seller tracking is on; staff ids
        /// with the "u:" prefix are not looked up, and load errors give no seller.
        /// </summary>
        private static StaffMember JobSeller(Job j)
        {
            if (j == null || Fmt.IsBlank(j.Staff) || j.Staff.StartsWith("u:", StringComparison.Ordinal) || !StaffDesk.SellerOn)
            {
                return null;
            }
            try
            {
                foreach (StaffMember member in StaffDesk.Load())
                {
                    if (member.Id == j.Staff && member.Active)
                    {
                        return member;
                    }
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
            return null;
        }

        private Control QuietCartActions(TableLayoutPanel cart, TableLayoutPanel miscBase, List<Button> extra, ref int miscRows)
        {
            List<Button> all = new List<Button>();
            foreach (Control control in miscBase.Controls)
            {
                Button button = control as Button;
                if (button != null)
                {
                    all.Add(button);
                }
            }
            // The buttons are taken out of the base table so they can be placed in the new layout.
            miscBase.Controls.Clear();
            all.AddRange(extra);

            List<Button> quick = new List<Button>();
            string[] preferred = Store.Feature("feat_tables")
                ? new[] { "tables", "hold", "discount", "split_pay" }
                : new[] { "@hold", "discount", "void_last", "split_pay" };
            foreach (string key in preferred)
            {
                foreach (Button button in all)
                {
                    if (quick.Count < 4 && !quick.Contains(button)
                        && (key == "@hold" ? button == _holdBtn : button.Text == L.T(key)))
                    {
                        quick.Add(button);
                        break;
                    }
                }
            }
            foreach (Button button in all)
            {
                if (quick.Count >= 4)
                {
                    break;
                }
                if (!quick.Contains(button))
                {
                    quick.Add(button);
                }
            }
            List<Button> rest = new List<Button>();
            foreach (Button button in all)
            {
                if (!quick.Contains(button))
                {
                    rest.Add(button);
                }
            }

            int perRow = 4;
            int restRows = (rest.Count + perRow - 1) / perRow;
            int moreBar = rest.Count > 0 ? MoreBarH : 0;
            int closedH = CartActionH + moreBar;
            int openH = closedH + restRows * CartMoreRowH;

            TableLayoutPanel area = Ui.Table(1, 3);
            Ui.QuietArea(area);
            Ui.Rows(area, new float[] { 54f, moreBar, -100f });
            TableLayoutPanel quickRow = Ui.Table(4, 1);
            Ui.Cols(quickRow, new float[] { -25f, -25f, -25f, -25f });
            Ui.Rows(quickRow, new float[] { -100f });
            for (int i = 0; i < quick.Count; i++)
            {
                quickRow.Controls.Add(quick[i], i, 0);
            }

            Button more = null;
            more = Fill(Ui.Btn(MoreText(), 10f, Ui.Gray, Color.White, (sender, args) =>
            {
                _cartMoreOpen = !_cartMoreOpen;
                // The cart's action row is resized directly, since the quiet layout ignores the
                // row count `BuildCart` worked out.
                cart.RowStyles[3].Height = _cartMoreOpen ? openH : closedH;
                more.Text = MoreText();
            }));
            more.Name = "cart_more";
            more.Visible = rest.Count > 0;
            area.Controls.Add(quickRow, 0, 0);
            area.Controls.Add(more, 0, 1);

            if (rest.Count > 0)
            {
                TableLayoutPanel restTable = Ui.Table(perRow, restRows);
                restTable.Name = "cart_more_rows";
                float[] cols = new float[perRow];
                float[] rows = new float[restRows];
                for (int i = 0; i < perRow; i++)
                {
                    cols[i] = -100f / perRow;
                }
                for (int i = 0; i < restRows; i++)
                {
                    rows[i] = 50f;
                }
                Ui.Cols(restTable, cols);
                Ui.Rows(restTable, rows);
                for (int i = 0; i < rest.Count; i++)
                {
                    restTable.Controls.Add(rest[i], i % perRow, i / perRow);
                }
                area.Controls.Add(restTable, 0, 2);
            }
            miscRows = 1;
            cart.RowStyles[3].Height = _cartMoreOpen && rest.Count > 0 ? openH : closedH;
            return area;
        }

        private static string MoreText()
        {
            return L.T("top_more") + (_cartMoreOpen ? " ▴" : " ▾");
        }

        /// <summary>
        /// A weighing-desk tap takes priority; otherwise fractional products are weighed on the
        /// serial scale when present, and everything else adds one.
        /// </summary>
        private void TapProduct(Product p)
        {
            if (WeighTap(p))
            {
                return;
            }
            if (p.Fractional && SerialScale.Enabled)
            {
                WeighAndAdd(p);
                return;
            }
            AddToCart(p, 1m);
        }

        /// <summary>
        /// Falls back to typing the weight when the scale gives no reading; the unit label defaults
        /// to "kg" when the product has none.
        /// </summary>
        private void WeighAndAdd(Product p)
        {
            decimal? qty = ReadScaleQty(p);
            if (!qty.HasValue)
            {
                qty = AskQtyPad(p, L.T("qty_of", p.Name), L.T("unit") + ": " + (Fmt.IsBlank(p.Unit) ? "kg" : p.Unit), true);
                if (!qty.HasValue || qty.Value <= 0m)
                {
                    return;
                }
            }
            AddToCart(p, qty.Value);
        }

        /// <summary>
        /// Shows the wait cursor during the read and restores it even if the read throws; failed
        /// and zero readings are reported and give null.
        /// </summary>
        private decimal? ReadScaleQty(Product p)
        {
            Cursor = Cursors.WaitCursor;
            ScaleReading reading;
            try
            {
                reading = SerialScale.Read();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            if (!reading.Ok)
            {
                SetStatus(reading.Message, true);
                return null;
            }
            decimal qty = SerialScale.QtyFor(p, reading.Kg);
            if (qty <= 0m)
            {
                SetStatus(L.T("scale_err_zero"), true);
                return null;
            }
            SetStatus(L.T("scale_read_ok", p.Name, Fmt.Qty(qty, p.Unit)), false);
            return qty;
        }

        /// <summary>
        /// For fractional products with a serial scale, the number pad gets an extra button that
        /// fills in a live reading.
        /// </summary>
        private decimal? AskQtyPad(Product p, string title, string subtitle, bool fractional)
        {
            if (fractional && p != null && SerialScale.Enabled)
            {
                Product product = p;
                return NumPad.Ask(this, title, subtitle, true, null, 0m, L.T("scale_weigh_btn"), new NumPadExtra(() =>
                {
                    decimal? read = ReadScaleQty(product);
                    if (read.HasValue)
                    {
                        return Fmt.Qty(read.Value);
                    }
                    return null;
                }));
            }
            return NumPad.Ask(this, title, subtitle, fractional, null, 0m);
        }

        /// <summary>
        /// Replaces the selected line's quantity with a scale reading; it works only on fractional
        /// products and logs no removal.
        /// </summary>
        private void WeighSelected()
        {
            int index = SelectedIndex;
            if (index < 0)
            {
                SetStatus(L.T("empty_cart"), true);
                return;
            }
            SaleLine line = _lines[index];
            Product product = Store.FindById(line.ProductId);
            if (product == null || !product.Fractional)
            {
                SetStatus(L.T("scale_not_weighed"), true);
                return;
            }
            decimal? qty = ReadScaleQty(product);
            if (!qty.HasValue)
            {
                return;
            }
            line.Qty = qty.Value;
            RefreshCart();
            Select(index);
        }

        /// <summary>
        /// Shown once, to an admin who is the only user, at least three days after first run; the
        /// flag is saved before the message appears.
        /// </summary>
        private void ShowUsersNudge()
        {
            try
            {
                if (!Session.IsAdmin || Store.Users.Count != 1)
                {
                    return;
                }
                if (Store.Settings.GetBool("users_nudge_shown", false))
                {
                    return;
                }
                DateTime firstRun = License.Current().FirstRun;
                if (firstRun == DateTime.MinValue || (DateTime.Now - firstRun).TotalDays < 3d)
                {
                    return;
                }
                Store.Settings.Set("users_nudge_shown", true);
                Store.Settings.Save();
                BigMsg.Info(this, L.T("users_nudge"));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        private void AttachSettingsMove()
        {
            EventHandler onPortal = (sender, args) =>
            {
                try
                {
                    BeginInvoke(new MethodInvoker(() => ShowSettingsMoved(true)));
                }
                catch (Exception)
                {
                }
            };
            PortalLink.Changed += onPortal;
            FormClosed += (sender, args) => PortalLink.Changed -= onPortal;
            Shown += (sender, args) =>
            {
                try
                {
                    BeginInvoke(new MethodInvoker(() => ShowSettingsMoved(false)));
                }
                catch (Exception)
                {
                }
            };
        }

        /// <summary>
        /// Shows a due settings-move notice once per identifier, in local mode only. When triggered
        /// by a portal change the logo, customer screens and layout are refreshed first, and the
        /// screen is rebuilt again if the notice dialog reports a change.
        /// </summary>
        private void ShowSettingsMoved(bool refresh)
        {
            if (IsDisposed || Store.CloudMode)
            {
                return;
            }
            SettingsMoveLocal.Record notice;
            try
            {
                notice = SettingsMoveLocal.NoticeDue();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                return;
            }
            if (notice == null || notice.Nonce == _settingsMoveShown)
            {
                return;
            }
            _settingsMoveShown = notice.Nonce;
            if (refresh)
            {
                try
                {
                    Ui.ResetLogo();
                    CustomerScreens.Apply();
                    BuildUi();
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
            }
            if (SettingsMovedForm.Run(this, notice))
            {
                try
                {
                    BuildUi();
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
            }
        }

        /// <summary>
        /// The time-clock button shows when staff tracking is on; the staff button shows for staff
        /// admins, or for users who have their own staff record in local mode.
        /// </summary>
        private void AddStaffButtons(FlowLayoutPanel actions)
        {
            if (!StaffDesk.On)
            {
                return;
            }
            HrBridge.Ensure();
            actions.Controls.Add(FlowBtn(L.T(""), Ui.Green, (sender, args) => ClockForm.Open(this)));
            bool mine = false;
            if (!StaffDesk.Admin && !Store.CloudMode)
            {
                try
                {
                    mine = StaffDesk.Mine(StaffDesk.Load()) != null;
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
            }
            if (StaffDesk.Admin || mine)
            {
                actions.Controls.Add(FlowBtn(L.T(""), Ui.Gray, (sender, args) =>
                {
                    StaffForm.Open(this);
                    BuildUi();
                }));
            }
        }

        /// <summary>
        /// The seller button is green when a seller is picked and blue otherwise; it exists only
        /// when seller tracking is on.
        /// </summary>
        private void AddSellerButton(List<Button> extra)
        {
            _sellerBtn = null;
            if (!StaffDesk.SellerOn)
            {
                return;
            }
            _sellerBtn = Fill(Ui.Btn(SellerText(), 10f, StaffDesk.PickId.Length == 0 ? Ui.Blue : Ui.Green, Color.White, (sender, args) => PickSeller()));
            _sellerBtn.AutoEllipsis = true;
            extra.Add(_sellerBtn);
        }

        private static string SellerText()
        {
            if (StaffDesk.PickId.Length != 0)
            {
                return L.T("stf_seller_is", StaffDesk.PickName);
            }
            return L.T("stf_seller_btn");
        }

        private void UpdateSellerBtn()
        {
            if (_sellerBtn == null || _sellerBtn.IsDisposed)
            {
                return;
            }
            _sellerBtn.Text = SellerText();
            _sellerBtn.BackColor = StaffDesk.PickId.Length == 0 ? Ui.Blue : Ui.Green;
        }

        private void PickSeller()
        {
            StaffMember member;
            if (!SellerPickForm.Ask(this, out member))
            {
                return;
            }
            StaffDesk.SetPick(member);
            UpdateSellerBtn();
            ReturnToSearch();
        }

        /// <summary>
        /// The picked seller applies to one cart, so clearing the cart clears the pick.
        /// </summary>
        private void StaffCartCleared()
        {
            StaffDesk.ClearPick();
            UpdateSellerBtn();
        }

        private static void StaffHold(HeldOrder h)
        {
            StaffDesk.StampHeld(h);
        }

        private void StaffResume(HeldOrder h)
        {
            StaffDesk.Resume(h);
            UpdateSellerBtn();
        }

        /// <summary>
        /// Help menu with shortcuts, remote support (a dot shows when a session is active) and,
        /// when configured, a support chat link that does nothing while `HarnessGuard.Active` is
        /// true. Without an anchor it opens centred near the top of the form.
        /// </summary>
        private void ShowHelpMenu(Control anchor)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            menu.Font = Ui.F(12f, true);
            ToolStripMenuItem keys = new ToolStripMenuItem(SupportText.T("sup_menu_keys"));
            keys.Padding = new Padding(4, 6, 4, 6);
            keys.Click += (sender, args) => ShowHelp();
            menu.Items.Add(keys);
            ToolStripMenuItem support = new ToolStripMenuItem(SupportText.T("sup_menu") + (SupportSession.Active ? "  ●" : ""));
            support.Padding = new Padding(4, 6, 4, 6);
            support.Click += (sender, args) => SupportUi.Start(this);
            menu.Items.Add(support);
            if (BrandPack.HasSupportWhatsApp)
            {
                ToolStripMenuItem whatsApp = new ToolStripMenuItem(L.T(""));
                whatsApp.Padding = new Padding(4, 6, 4, 6);
                whatsApp.Click += (sender, args) =>
                {
                    if (HarnessGuard.Active)
                    {
                        return;
                    }
                    try
                    {
                        System.Diagnostics.Process.Start(BrandPack.WhatsAppLink(L.T("support_wa_text")));
                    }
                    catch (Exception ex)
                    {
                        Store.Log(ex);
                    }
                };
                menu.Items.Add(whatsApp);
            }
            menu.Closed += (sender, args) => BeginInvoke(new MethodInvoker(() => menu.Dispose()));
            if (anchor == null)
            {
                menu.Show(this, new Point(Width / 2, 60));
                return;
            }
            menu.Show(anchor, new Point(L.IsRtl ? anchor.Width : 0, anchor.Height),
                L.IsRtl ? ToolStripDropDownDirection.BelowLeft : ToolStripDropDownDirection.BelowRight);
        }

        /// <summary>
        /// Support edits raise a toast, and support changes to settings rebuild the screen. Both
        /// handlers come off on close, and an active support session is ended.
        /// </summary>
        private void AttachSupport()
        {
            Action<string> toast = text => SupportToast.Pop(text);
            Action redraw = () =>
            {
                try
                {
                    if (!IsDisposed)
                    {
                        BuildUi();
                    }
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                }
            };
            SupportSession.Edited += toast;
            SupportSession.SettingsEdited += redraw;
            FormClosed += (sender, args) =>
            {
                SupportSession.Edited -= toast;
                SupportSession.SettingsEdited -= redraw;
                if (SupportSession.Active)
                {
                    SupportSession.End("the program closed");
                }
            };
        }

        /// <summary>
        /// Pings once per start, then creates the 30-second update timer once, even if the form is
        /// shown again. On close it stops the timer and closes any open update toast, and the first
        /// check runs at once.
        /// </summary>
        private void StartUpdateWatch()
        {
            try
            {
                PhoneHome.Daily();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
            if (_updateTimer != null)
            {
                return;
            }
            _updateTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _updateTimer.Tick += (sender, args) => UpdateTick();
            _updateTimer.Start();
            FormClosed += (sender, args) =>
            {
                _updateTimer.Stop();
                if (_updateToast != null && !_updateToast.IsDisposed)
                {
                    _updateToast.Close();
                    UpdateWatch.State.Closed();
                }
            };
            UpdateTick();
        }

        /// <summary>
        /// Each update tick checks the program update notice first, then the catalog update prompt.
        /// </summary>
        internal void UpdateTick()
        {
            UpdateNoticeTick();
            CatalogUpdateTick();
        }

        /// <summary>
        /// Shows the program update toast only when no toast is open, a newer version is known and
        /// the schedule allows showing it now.
        /// </summary>
        private void UpdateNoticeTick()
        {
            try
            {
                UpdateWatch.LookIfDue(this);
                if (_updateToast != null && !_updateToast.IsDisposed)
                {
                    return;
                }
                UpdateCheck.Info latest = UpdateWatch.Latest;
                if (latest == null || !UpdateWatch.State.ShouldShow(UpdateWatch.Clock(), UpdateContext()))
                {
                    return;
                }
                ShowUpdateToast(latest);
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
        }

        /// <summary>
        /// Facts the update schedule uses to decide whether a prompt may interrupt: cart empty,
        /// dialog open, manager session, secondary till.
        /// </summary>
        internal UpdateSchedule.Context UpdateContext()
        {
            return new UpdateSchedule.Context
            {
                Enabled = UpdateWatch.Enabled,
                Mode = UpdateCheck.Mode(),
                Manager = Session.IsAdmin,
                CartEmpty = _lines.Count == 0,
                DialogOpen = UpdateWatch.DialogOpen(this),
                Secondary = TillLink.IsSecondary
            };
        }

        /// <summary>
        /// Records the showing, then wires Now (install), Later (postpone and note it) and close
        /// (mark closed and clear the field).
        /// </summary>
        private void ShowUpdateToast(UpdateCheck.Info info)
        {
            UpdateWatch.State.Shown();
            Store.Log("update " + info.Version + ": notice shown (" + UpdateWatch.State.ShownCount.ToString() + (TillLink.IsSecondary ? ", second till" : "") + ")");
            _updateToast = new UpdateToast(info);
            _updateToast.Now += (sender, args) =>
            {
                UpdateWatch.State.Closed();
                Store.Log("update " + info.Version + ": update now");
                _updateToast.Close();
                UpdateCheck.InstallFromNotice(this, info);
            };
            _updateToast.Later += (sender, args) =>
            {
                UpdateWatch.State.Later(UpdateWatch.Clock());
                Store.Log("update " + info.Version + ": later (4 hours)");
                _updateToast.Close();
                SetStatus(L.T("upd_later_note"), false);
            };
            _updateToast.FormClosed += (sender, args) =>
            {
                UpdateWatch.State.Closed();
                _updateToast = null;
            };
            _updateToast.ShowNear(this);
        }

        internal UpdateToast UpdateNotice
        {
            get { return _updateToast; }
        }

        /// <summary>
        /// Same tier rule as `AddToCart`: the wholesale price only when price tiers are on and it
        /// is positive.
        /// </summary>
        private decimal WeighPrice(Product p)
        {
            if (!_wholesale || !Store.Feature("feat_price_tiers") || !(p.Price2 > 0m))
            {
                return p.SellPrice;
            }
            return p.Price2;
        }

        /// <summary>
        /// Returns true whenever the weighing desk takes the tap, including cancels, so
        /// `TapProduct` does not add one unit as well.
        /// </summary>
        private bool WeighTap(Product p)
        {
            if (p == null || !p.Fractional || !WeighDesk.On)
            {
                return false;
            }
            string mods = "";
            decimal modsPrice = 0m;
            if (Store.Feature("feat_modifiers") && !Fmt.IsBlank(p.Modifiers) && !Modifiers.Pick(this, p, out mods, out modsPrice))
            {
                return true;
            }
            decimal price = WeighPrice(p) + modsPrice;
            WeighLine weighed = WeighEntryForm.Ask(this, p, price);
            if (weighed == null)
            {
                return true;
            }
            AddWeighLine(p, weighed.Qty, price, mods, weighed.Note, weighed.Label);
            SetStatus(L.T("scale_read_ok", p.Name, Fmt.Qty(weighed.Qty, p.Unit)), false);
            return true;
        }

        /// <summary>
        /// Weighed items always get a new line, never merged; a note is folded into the modifiers,
        /// and a label amount is kept only when it fits.
        /// </summary>
        private void AddWeighLine(Product p, decimal qty, decimal price, string mods, string note, decimal label)
        {
            SaleLine line = new SaleLine();
            line.ProductId = p.Id;
            line.Name = p.Name;
            line.Category = p.Category;
            line.Price = price;
            line.Cook = p.Cook;
            line.Qty = qty;
            line.Cost = Store.Feature("feat_recipes") && Recipes.HasRecipe(p) && (!p.PreparedAhead || !(p.Cost > 0m))
                ? Recipes.LineCost((IList<Product>)Store.Products, p, mods)
                : p.Cost;
            List<string> notes = !Fmt.IsBlank(note) ? new List<string> { note } : null;
            line.Modifiers = WeighEntry.WithNotes(mods, notes, L.Locale);
            line.Unit = Store.Feature("feat_decimal_qty") ? p.Unit : "";
            line.Label = label > 0m && SaleLine.LabelFits(label, qty, price) ? label : 0m;
            _lines.Add(line);
            RefreshCart();
            Select(_lines.Count - 1);
            ReturnToSearch();
        }

        /// <summary>
        /// Returns true whenever the text matches a weighing layout, even when reading it failed,
        /// so the scan goes no further.
        /// </summary>
        private bool WeighScanText(string text)
        {
            if (!WeighDesk.On)
            {
                return false;
            }
            WeighConfig config = WeighDesk.Cfg;
            ScaleLabel label = ScaleLayouts.Read((IList<Product>)Store.Products, text, config.Layouts, new Func<Product, decimal>(WeighPrice), config.Units);
            if (label == null)
            {
                return false;
            }
            if (label.Error.Length > 0)
            {
                SetStatus(label.Error == "scale_not_weighed" ? L.T("err_scale_not_weighed", label.Product.Name) : L.T(label.Error), true);
                _search.SelectAll();
                return true;
            }
            decimal added = AddToCart(label.Product, label.Qty, label.Amount);
            SetStatus(L.T("scale_added", label.Product.Name, Fmt.Qty(added, label.Product.Unit)), false);
            _search.Clear();
            _search.Focus();
            return true;
        }

        /// <summary>
        /// The blend builder's lines are added at the tier price with their notes as modifiers;
        /// products are reloaded after the tools close, since they can change them.
        /// </summary>
        private void OpenWeighTools()
        {
            WeighToolsForm.Open(this, () =>
            {
                List<string> notes = new List<string>();
                foreach (SaleLine line in _lines)
                {
                    notes.Add(line.Modifiers);
                }
                BlendBuilt blend = BlendDeskForm.Ask(this, _client, notes, new Func<Product, decimal>(WeighPrice));
                if (blend == null)
                {
                    return;
                }
                foreach (BlendLine part in blend.Lines)
                {
                    Product product = Store.FindById(part.Pid);
                    if (product != null)
                    {
                        SaleLine line = new SaleLine();
                        line.ProductId = product.Id;
                        line.Name = product.Name;
                        line.Category = product.Category;
                        line.Price = WeighPrice(product);
                        line.Cook = product.Cook;
                        line.Qty = part.Qty;
                        line.Cost = product.Cost;
                        line.Modifiers = part.Note;
                        line.Unit = Store.Feature("feat_decimal_qty") ? product.Unit : "";
                        _lines.Add(line);
                    }
                }
                RefreshCart();
                Select(_lines.Count - 1);
            });
            Store.LoadProducts();
        }
    }
}
