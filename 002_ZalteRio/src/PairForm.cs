/*
 * Builds the till's cloud pairing dialog and two widgets that report the cloud connection.
 * PairForm collects a pairing code, a till name and an optional server, and calls CloudLink.Pair
 * on the UI thread. On success it saves the returned API base and the name to Store.Settings and
 * hands the identity back through Result. AtStart loops that dialog with the mode picker for first
 * run. CloudStatus is a pill-shaped label and CloudBanner a full-width strip: each re-reads
 * CloudLink and CloudOffline on a timer and checks offline, maintenance, read-only and pending
 * sync, in that order, to choose text, colour and buttons. Both log refresh errors instead of
 * letting them escape the timer tick.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Pairs this till with a cloud account — full screen, no sidebar.
    /// Fields: pairing code and till name. The API server URL sits collapsed under
    /// "Advanced", defaulting to the saved or built-in server.
    /// </summary>
    public class PairForm : Form
    {
        /// <summary>
        /// _code's content is checked in Pair, _name is saved as till_name, and _server is passed
        /// to CloudLink.Pair; _server sits inside the collapsible _advanced panel.
        /// </summary>
        private readonly TextBox _code, _name, _server;
        private readonly Label _status;
        private readonly LinkLabel _help;
        private readonly Button _pair;
        private readonly Panel _advanced;

        /// <summary>
        /// Set only by a successful Pair just before the dialog closes with OK; callers check it
        /// against null along with the dialog result.
        /// </summary>
        public CloudIdentity Result;
        /// <summary>
        /// Set by UseLocal after the user confirms local mode, so AtStart can tell that Cancel from
        /// a plain Back.
        /// </summary>
        private bool _useLocal;

        public static bool Run(IWin32Window owner)
        {
            // True only when the dialog closed with OK and produced an identity; closing by Escape
            // or Cancel returns false.
            using (var f = new PairForm())
            return f.ShowDialog(owner) == DialogResult.OK && f.Result != null;
        }

        public enum StartAnswer { Paired, Local, Quit }

        /// <summary>
        /// The first-run pairing screen. Going back offers the mode choice; picking
        /// local mode runs the till without an account, anything else shows pairing again.
        /// </summary>
        public static StartAnswer AtStart()
        {
            // Each pass shows the pairing screen; only a successful pairing, local mode chosen on
            // that screen, a null pick or a "local" pick leaves the loop.
            while (true)
            {
                // _useLocal is read while the form still exists, before using disposes it;
                // UseLocal has already switched to local mode, so no second ToLocal call is made
                // on that path.
                using (var f = new PairForm(true))
                    if (f.ShowDialog() == DialogResult.OK && f.Result != null) return StartAnswer.Paired;
                    else if (f._useLocal) return StartAnswer.Local;
                // Reached when the user went Back or closed the dialog without pairing or choosing
                // local.
                var mode = ModePickForm.Run(null);
                if (mode == null) return StartAnswer.Quit;
                // Any other non-null answer falls through and the loop shows the pairing screen
                // again.
                if (mode == "local") { ModeSwitch.ToLocal(); return StartAnswer.Local; }
            }
        }

        /// <summary>
        /// The plain form used after first run: a Cancel button instead of Back and the local-mode
        /// button.
        /// </summary>
        public PairForm() : this(false) { }

        /// <summary>
        /// atStart adds the local-mode button, turns Cancel into Back, and forces the sign-up link
        /// to show even when CloudLink reports the till as paired.
        /// </summary>
        public PairForm(bool atStart)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(560, 692);
            StartPosition = FormStartPosition.CenterScreen;

            var root = Ui.Table(1, 11);
            // One height per each of the 11 rows: logo, title, note, sign-up link, code, name,
            // Advanced link, Advanced panel, Pair button, status, footer.
            Ui.Rows(root, new[] { 104f, 64f, 78f, 32f, 78f, 58f, 32f, 0f, 64f, 44f, -100f });
            root.Padding = new Padding(28, 14, 28, 14);

            var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill,
                Image = Ui.LogoOn(Ui.Panel) };
            root.Controls.Add(logo, 0, 0);
            root.Controls.Add(Ui.Lbl(CT.T("pair_title"), 17f, true, ContentAlignment.MiddleCenter), 0, 1);
            // Wrapped, smaller, mid-grey.
            var note = Ui.WrapLbl(CT.T("pair_note"), 11f, false, ContentAlignment.MiddleCenter);
            note.ForeColor = Ui.Gray;
            root.Controls.Add(note, 0, 2);

            // The sign-up link appears only on the first-run screen or when the till is not yet
            // paired; otherwise row 3 stays empty.
            if (atStart || !CloudLink.Paired)
            {
                var signUp = new LinkLabel();
                signUp.Text = CT.T("pair_no_account");
                signUp.Font = Ui.F(12f, true); signUp.AutoSize = false; signUp.Dock = DockStyle.Fill;
                signUp.TextAlign = ContentAlignment.MiddleCenter;
                signUp.LinkColor = Ui.Blue; signUp.ActiveLinkColor = Ui.Blue;
                signUp.LinkBehavior = LinkBehavior.HoverUnderline; signUp.UseMnemonic = false;
                signUp.Name = "pair_sign_up";
                signUp.LinkClicked += delegate
                {
                    // Opening the browser can throw; the error is logged and the dialog stays as
                    // it was.
                    try { Process.Start(BrandPack.OnlineRegisterUrl); }
                    catch (Exception ex) { Store.Log(ex); }
                };
                root.Controls.Add(signUp, 0, 3);
            }

            _code = new TextBox { Font = Ui.F(28f, true), TextAlign = HorizontalAlignment.Center,
                MaxLength = 64, Dock = DockStyle.Fill, Margin = new Padding(90, 8, 90, 8),
                RightToLeft = RightToLeft.No };
            // MaxLength allows 64 characters here, but Pair accepts only exactly 6 after trimming.
            CodeInput.Attach(_code, CodeFormat.PairingCode);
            _code.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                // Return is consumed here so the key press is not passed on to the text box, and
                // pairing starts just as if the button were clicked.
                e.SuppressKeyPress = true;
                Pair();
            };
            root.Controls.Add(_code, 0, 4);

            _name = new TextBox { Font = Ui.F(14f, false), Dock = DockStyle.Fill,
                Margin = new Padding(0, 6, 0, 6) };
            // A saved name is used only if it has non-blank text after trimming; null settings or
            // a blank value fall back to the localized default name.
            _name.Text = Store.Settings != null && Store.Settings.Get("till_name", "").Trim().Length > 0
                ? Store.Settings.Get("till_name", "") : L.T("till_default_name");
            MainForm.SetCue(_name, CT.T("pair_name"));
            root.Controls.Add(_name, 0, 5);

            var advancedLink = new LinkLabel { Text = CT.T("pair_advanced"), Font = Ui.F(10f, false),
                AutoSize = true, LinkColor = Ui.Gray, Margin = new Padding(2, 4, 2, 0) };
            // The delegate reads _advanced when clicked, by which time the field has been assigned
            // below, so the link toggles the server panel open and shut.
            advancedLink.LinkClicked += delegate { _advanced.Visible = !_advanced.Visible; };
            root.Controls.Add(advancedLink, 0, 6);

            _advanced = new Panel { AutoSize = true, Dock = DockStyle.Fill, Visible = false };
            _server = new TextBox { Font = Ui.F(11f, false), Dock = DockStyle.Top,
                RightToLeft = RightToLeft.No };
            // Without loaded settings, or without a saved cloud_api, the box starts on the
            // built-in server.
            _server.Text = Store.Settings != null
                ? Store.Settings.Get("cloud_api", CloudLink.DefaultApi) : CloudLink.DefaultApi;
            MainForm.SetCue(_server, CT.T("pair_server"));
            _advanced.Controls.Add(_server);
            root.Controls.Add(_advanced, 0, 7);

            _pair = Ui.Btn(CT.T("pair_btn"), 16f, Ui.Green, Color.White, delegate { Pair(); });
            _pair.Dock = DockStyle.Fill; _pair.Margin = new Padding(0, 8, 0, 4);
            root.Controls.Add(_pair, 0, 8);

            _status = Ui.WrapLbl("", 10.5f, false, ContentAlignment.MiddleCenter);
            _status.ForeColor = Ui.Gray;
            root.Controls.Add(_status, 0, 9);

            // At start the button is labelled Back on a light background; otherwise it is a grey
            // Cancel. Both only set DialogResult to Cancel, which closes the modal dialog.
            var cancel = Ui.Btn(atStart ? CT.T("pair_back") : L.T("cancel"), 12f,
                atStart ? Ui.LightGray : Ui.Gray, atStart ? Ui.Text : Color.White,
                delegate { DialogResult = DialogResult.Cancel; });
            var foot = new Panel { Dock = DockStyle.Fill };
            if (atStart)
            {
                // Confirming local mode sets _useLocal and closes the dialog through UseLocal.
                var cancelLocal = Ui.Btn(CT.T("pair_use_local"), 12f, Ui.Blue, Color.White,
                    delegate { UseLocal(); });
                cancelLocal.Dock = DockStyle.Fill; cancelLocal.Margin = new Padding(0, 0, 6, 0);
                cancel.Dock = DockStyle.Fill; cancel.Margin = new Padding(6, 0, 0, 0);
                // Two columns in a 60:40 split with 6-pixel inner margins: local mode on the left,
                // Back on the right.
                var duo = Ui.Table(2, 1);
                Ui.Cols(duo, new[] { -60f, -40f });
                duo.Dock = DockStyle.Bottom; duo.Height = 46; duo.Margin = new Padding(0);
                duo.Controls.Add(cancelLocal, 0, 0);
                duo.Controls.Add(cancel, 1, 0);
                foot.Controls.Add(duo);
            }
            else
            {
                cancel.Dock = DockStyle.Bottom; cancel.Height = 44;
                foot.Controls.Add(cancel);
            }
            // The help link shares the footer with the buttons; ShowStatus shows it only for
            // errors that carry a URL.
            _help = ErrorHelpUi.Link();
            foot.Controls.Add(_help);
            root.Controls.Add(foot, 0, 10);
            Controls.Add(root);
            // Lets Escape trigger the same Cancel or Back button.
            CancelButton = cancel;
        }

        /// <summary>Fills the server, pairing code and till name before showing this dialog;
        /// the Advanced section opens when the server is not the default one.</summary>
        public void Preset(string server, string code, string name)
        {
            // server must not be null, since its Length is read below.
            _server.Text = server;
            _code.Text = code;
            _name.Text = name;
            // Example: Preset("", code, name) leaves Advanced shut, while a non-empty address
            // other than CloudLink.DefaultApi opens it so the user sees the custom server.
            _advanced.Visible = server.Length > 0 && server != CloudLink.DefaultApi;
        }

        /// <summary>
        /// The null URL means the help link is hidden.
        /// </summary>
        public void ShowStatus(string text, bool error) { ShowStatus(text, error, (string)null); }

        /// <summary>Shows a status line; an error may carry a help link.</summary>
        public void ShowStatus(string text, bool error, string helpUrl)
        {
            _status.Text = text;
            _status.ForeColor = error ? Ui.Red : Ui.GreenText;
            // Non-error messages always clear the help link, whatever URL is passed.
            ErrorHelpUi.Show(_help, error ? helpUrl : null);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus is set in OnShown, after the form is visible, so the cursor lands in the code
            // box.
            _code.Focus();
        }

        private void UseLocal()
        {
            // If the user declines the confirmation, nothing changes and the dialog stays open.
            if (!ModeSwitch.ConfirmLocal(this)) return;
            ModeSwitch.ToLocal(); _useLocal = true;
            // Cancel closes the dialog; AtStart then reads _useLocal to return Local rather than
            // open the mode picker.
            DialogResult = DialogResult.Cancel;
        }

        private void Pair()
        {
            var code = _code.Text.Trim();
            // Only the trimmed length is checked: " 123456 " passes as "123456", while "12345"
            // shows the length error and returns focus to the box.
            if (code.Length != 6) { ShowStatus(CT.T("pair_code_len"), true); _code.Focus(); return; }
            // The button stays disabled while the call runs and is re-enabled only on failure.
            _pair.Enabled = false;
            ShowStatus(CT.T("pair_working"), false);
            // Lets the "working" status paint before CloudLink.Pair blocks the UI thread.
            Application.DoEvents();
            try
            {
                var id = CloudLink.Pair(_server.Text.Trim(), code, _name.Text.Trim());
                if (Store.Settings != null)
                {
                    // Stores id.ApiBase, the base returned by pairing, rather than the typed
                    // server text.
                    Store.Settings.Set("cloud_api", id.ApiBase);
                    Store.Settings.Set("till_name", _name.Text.Trim());
                    // A failed save is only logged; pairing still counts as successful and the
                    // dialog closes.
                    try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
                }
                Result = id;
                ShowStatus(CT.T("pair_ok", id.Device), false);
                // Setting DialogResult on a modal form closes it, so Run and AtStart see OK with
                // Result set.
                DialogResult = DialogResult.OK;
            }
            catch (CloudException ex)
            {
                Store.Log("pair: " + ex.Message);
                // Cloud errors get a readable explanation from CloudLink.Explain and may offer a
                // help link; other exceptions below show their raw message.
                ShowStatus(CloudLink.Explain(ex), true, ex.HelpUrl);
                _pair.Enabled = true;
            }
            catch (Exception ex) { Store.Log(ex); ShowStatus(ex.Message, true); _pair.Enabled = true; }
        }
    }

    /// <summary>
    /// Connection chip for a toolbar row: green = online, blue = catching up, amber = offline
    /// or maintenance, gray = read-only.
    /// </summary>
    public class CloudStatus : Label
    {
        private readonly Timer _timer;

        public static void Attach(TableLayoutPanel who)
        {
            try
            {
                // Outside cloud mode no chip is added and the table is left unchanged.
                if (!Store.CloudMode) return;
                var s = new CloudStatus();
                // Adds one auto-sized column at the end of the row and places the chip in row 0 of
                // it.
                who.ColumnCount++;
                who.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                who.Controls.Add(s, who.ColumnCount - 1, 0);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        public CloudStatus()
        {
            Font = Ui.F(10.5f, true); ForeColor = Color.White; BackColor = Ui.Gray;
            AutoSize = true; UseMnemonic = false; TextAlign = ContentAlignment.MiddleCenter;
            Padding = new Padding(10, 5, 10, 5); Margin = new Padding(6, 0, 6, 0);
            // The text is filled at once, then refreshed every 2 seconds and on each
            // CloudLink.StateChanged event.
            Anchor = AnchorStyles.None; Refresh_();
            _timer = new Timer { Interval = 2000 };
            _timer.Tick += delegate { Refresh_(); };
            _timer.Start();
            CloudLink.StateChanged += OnState;
        }

        private void OnState(object s, EventArgs e) { Refresh_(); }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            try { _timer.Stop(); } catch { }
            // StateChanged is a static event, so without this the chip would stay subscribed after
            // its handle is gone.
            CloudLink.StateChanged -= OnState;
            base.OnHandleDestroyed(e);
        }

        // Rounds the chip into a pill.
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            try
            {
                var p = new GraphicsPath();
                // Example: Height 30 gives r 15, so each arc is 30 pixels across and both ends
                // become full semicircles; heights under 8 keep the minimum radius of 4.
                int r = Math.Max(4, Height / 2);
                p.AddArc(0, 0, r * 2, r * 2, 180, 90);
                // The -1 keeps the right and bottom arcs inside the last pixel row and column of
                // the control.
                p.AddArc(Width - r * 2 - 1, 0, r * 2, r * 2, 270, 90);
                p.AddArc(Width - r * 2 - 1, Height - r * 2 - 1, r * 2, r * 2, 0, 90);
                p.AddArc(0, Height - r * 2 - 1, r * 2, r * 2, 90, 90);
                p.CloseFigure();
                Region = new Region(p);
            }
            catch { }
        }

        /// <summary>The chip's text and colour for the current connection state.</summary>
        public static string Describe(out Color color)
        {
            // Conditions are checked in order and the first match wins: offline, maintenance,
            // read-only, pending sync, then online.
            int waiting = CloudOffline.ReceiptsWaiting;
            if (CloudLink.State == CloudLink.ConnState.Offline)
            {
                color = Ui.Amber;
                // The waiting count is appended only when above zero, in invariant digits: offline
                // with 3 waiting shows the offline text followed by " · 3".
                return CT.T("pill_offline_selling") + (waiting > 0 ? " · " + waiting.ToString(Fmt.Inv) : "");
            }
            if (CloudLink.State == CloudLink.ConnState.Maintenance)
            {
                color = Ui.Amber;
                return CT.T("pill_maint") + (waiting > 0 ? " · " + waiting.ToString(Fmt.Inv) : "");
            }
            if (CloudLink.ReadOnly) { color = Ui.Gray; return CT.T("pill_readonly"); }
            // The syncing state uses the Pending count, not ReceiptsWaiting.
            if (CloudOffline.Pending > 0) { color = Ui.Blue; return CT.T("pill_syncing", CloudOffline.Pending); }
            color = Ui.Green;
            // Online shows DeviceName if it is non-empty, else the identity's name, else no
            // suffix.
            string name = CloudLink.DeviceName.Length > 0 ? CloudLink.DeviceName
                : (CloudLink.Identity != null ? CloudLink.Identity.Name : "");
            return CT.T("pill_online") + (name.Length > 0 ? " · " + name : "");
        }

        private void Refresh_()
        {
            try
            {
                Color col; string s = Describe(out col);
                // Errors are logged so the timer keeps ticking.
                Text = "● " + s; BackColor = col;
            }
            catch (Exception ex) { Store.Log(ex); }
        }
    }

    /// <summary>
    /// A strip between the top bar and the content, shown only when the till cannot sell
    /// normally — offline, maintenance or read-only — or while orders wait to sync.
    /// </summary>
    public class CloudBanner : Panel
    {
        private readonly Label _main, _sub;
        private readonly Button _pay, _sync;
        private readonly Timer _timer;
        /// <summary>
        /// Passed to CloudLink.OpenWeb when the pay button opens the billing page.
        /// </summary>
        private readonly Form _owner;

        public CloudBanner(Form owner)
        {
            _owner = owner;
            // Starts hidden; Refresh_ shows it only while Describe has something to say.
            Dock = DockStyle.Fill; Margin = new Padding(0); Height = 78; Visible = false;
            var row = Ui.Table(3, 2);
            // Column 0 holds the two text lines; columns 1 and 2 hold the sync and pay buttons,
            // each spanning both rows.
            Ui.Cols(row, new[] { -100f, 0f, 0f });
            Ui.Rows(row, new[] { -60f, -40f });
            row.Padding = new Padding(14, 6, 14, 6);
            _main = Ui.Lbl("", 15f, true, ContentAlignment.MiddleLeft);
            _main.ForeColor = Color.White; _main.AutoEllipsis = true;
            _sub = Ui.Lbl("", 10.5f, false, ContentAlignment.MiddleLeft);
            _sub.ForeColor = Color.White; _sub.AutoEllipsis = true;
            row.Controls.Add(_main, 0, 0);
            row.Controls.Add(_sub, 0, 1);
            _sync = Ui.Btn(CT.T("sync_now"), 11f, Color.White, Ui.Dark,
                delegate { CloudOffline.SyncNow(); });
            _sync.AutoSize = true; _sync.Anchor = AnchorStyles.None;
            _sync.Padding = new Padding(10, 4, 10, 4); _sync.Visible = false;
            _sync.Margin = new Padding(6, 0, 6, 0);
            row.Controls.Add(_sync, 1, 0); row.SetRowSpan(_sync, 2);
            _pay = Ui.Btn(CT.T("banner_pay"), 11f, Color.White, Ui.Dark,
                delegate
                {
                    CloudLink.OpenWeb(_owner, "billing");
                });
            _pay.AutoSize = true; _pay.Anchor = AnchorStyles.None;
            _pay.Padding = new Padding(10, 4, 10, 4); _pay.Visible = false;
            row.Controls.Add(_pay, 2, 0); row.SetRowSpan(_pay, 2);
            Controls.Add(row);
            // Checks the state every second and once right away; unlike CloudStatus, the banner
            // does not subscribe to StateChanged.
            _timer = new Timer { Interval = 1000 };
            _timer.Tick += delegate { Refresh_(); };
            _timer.Start(); Refresh_();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            try { _timer.Stop(); } catch { }
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Same as the full overload but drops the sync-button flag.
        /// </summary>
        public static bool Describe(out string main, out string sub, out Color back, out bool payButton)
        { bool sync; return Describe(out main, out sub, out back, out payButton, out sync); }

        /// <summary>
        /// The banner's text, colour and which buttons it offers; false when there is
        /// nothing to show.
        /// </summary>
        public static bool Describe(out string main, out string sub, out Color back,
                                    out bool payButton, out bool syncButton)
        {
            // Defaults cover the false case: empty text, red, no buttons.
            main = sub = "";
            back = Ui.Red; payButton = false; syncButton = false;
            int waiting = CloudOffline.ReceiptsWaiting;
            int pending = CloudOffline.Pending;
            // Computed on every call, although only the offline and maintenance texts use it.
            string downFor = CT.Elapsed(DateTime.Now - CloudLink.DownSince);

            if (CloudLink.State == CloudLink.ConnState.Offline)
            {
                // Offline picks one text when receipts are waiting and another when none are; the
                // sync button appears only while something is pending.
                main = waiting > 0 ? CT.T("banner_offline_selling", waiting) : CT.T("banner_offline_selling_none");
                sub = CT.T("banner_offline_elapsed", downFor);
                back = Ui.Amber; syncButton = pending > 0;
                return true;
            }
            if (CloudLink.State == CloudLink.ConnState.Maintenance)
            {
                main = CT.T("banner_maint_selling", waiting);
                sub = CT.T("banner_offline_elapsed", downFor)
                    + (CloudLink.LastError.Length > 0 ? " · " + CloudLink.LastError : "");
                back = Ui.Amber; syncButton = pending > 0;
                return true;
            }
            if (CloudLink.ReadOnly)
            {
                // A trial_over reason selects the trial-ended title; any other read-only reason
                // uses the generic read-only title.
                main = CloudLink.Subscription.Reason == "trial_over" ? CT.T("banner_trial_over") : CT.T("banner_readonly");
                // The plan name is localized through the Arabic flag, and the waiting note is
                // appended only when Pending is above zero.
                sub = CT.T("cloud_status_line", CloudPlans.PlanName(CloudLink.Subscription.Plan, L.IsArabic),
                        CT.Status(CloudLink.Subscription.Status))
                    + (pending > 0 ? " · " + CT.T("banner_waiting_paid", waiting) : "");
                // Read-only is the only state that shows the pay button.
                back = Ui.Gray; payButton = true;
                return true;
            }
            if (pending > 0)
            {
                main = CT.T("banner_syncing", waiting);
                // The last sync error, if any, replaces the pending count in the second line.
                sub = CloudOffline.LastError.Length > 0
                    ? CT.T("banner_sync_failed", CloudOffline.LastError) : CT.T("pill_syncing", pending);
                // The sync button is hidden while CloudOffline is already replaying.
                back = Ui.Blue; syncButton = !CloudOffline.Replaying;
                return true;
            }
            return false;
        }

        public void Refresh_()
        {
            try
            {
                string a, b; Color c; bool pay, sync;
                bool shown = Describe(out a, out b, out c, out pay, out sync);
                // Contents change only when shown, so a hidden banner keeps its last texts until
                // it is shown again.
                if (shown) { _main.Text = a; _sub.Text = b; BackColor = c; _pay.Visible = pay; _sync.Visible = sync; }
                // Visible is assigned only when it differs, so a steady state changes nothing on
                // each tick.
                if (Visible != shown) Visible = shown;
            }
            catch (Exception ex) { Store.Log(ex); }
        }
    }
}
