/*
 * Runs card-terminal and QR payments at the till and hands each outcome back to the caller after
 * the modal dialog returns. CardTerminalForm sends one PaymentRequest through DeskPay.Engine.Card
 * on a worker thread, waits through a resolve step when the answer is unresolved, and then either
 * closes with an approved PayTake, asks the operator to confirm the slip, or shows a message with
 * a possible manual path. QrPayForm starts a QR through DeskPay.Engine.QrStart, then a UI timer
 * refreshes the countdown and polls the provider until a final state, and a cancel waits for any
 * running poll first. Both forms return to the UI thread only through Post, and their busy or
 * pending flags decide whether a close is allowed. QrBox draws the QR picture crisp and centred.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// A card terminal at the till: the customer's amount is in the operator's box,
    /// the operator holds the terminal, this closes on the answer.
    /// </summary>
    public sealed class CardRun
    {
        /// <summary>What the authority answered.</summary>
        public PaymentAttempt Attempt;
        /// <summary>The store is using a till of its own (a payment terminal) — the manual path.</summary>
        public bool FallbackByHand;
        /// <summary>The payment that came of an approval (a Receipt Id, a stable key); nothing otherwise.</summary>
        public PayTake Take = PayTake.No();
    }

    /// <summary>
    /// A card terminal. The authority can answer before it has heard from the device:
    /// then the amount is not yet known and nothing is claimed — it is asked, or
    /// checked by receipt id. The customer watches the screen that has
    /// always been turned toward them; amounts are in the store's currency and words.
    /// </summary>
    public class CardTerminalForm : Form
    {
        /// <summary>
        /// Null only for the screenshot window, which leaves the provider line empty and the
        /// cancel-at-terminal button hidden.
        /// </summary>
        readonly ICardTerminal _t;
        readonly PaymentRequest _r;
        readonly string _saleKey;
        readonly string _cart;
        readonly decimal _amount;
        readonly Label _state;
        readonly Button _cancelAt, _yes, _no, _ok, _byHand;
        /// <summary>
        /// True from Start until the worker's posted callback runs; OnFormClosing refuses every
        /// close meanwhile.
        /// </summary>
        bool _running;

        /// <summary>
        /// Filled by Done, Answer and the manual-path button, and read by Show after ShowDialog
        /// returns.
        /// </summary>
        public readonly CardRun Result = new CardRun();

        /// <summary>Sends <paramref name="amount"/> to the terminal and closes on the answer.</summary>
        public static CardRun Run(IWin32Window owner, ICardTerminal t, decimal amount, string saleKey, string cart)
        {
            // The request's key comes from DeskPay.Engine.NextKey for this sale key and the Sale
            // kind; the amount is passed on as given.
            var req = PayMoney.Request(DeskPay.Engine.NextKey(saleKey, PaymentKind.Sale), amount, saleKey);
            return Show(owner, t, req, saleKey, cart);
        }

        /// <summary>Sends a request made elsewhere — a return's figure must be the one signed for.</summary>
        public static CardRun RunRequest(IWin32Window owner, ICardTerminal t, PaymentRequest r, string saleKey)
        {
            // No cart is sent here; the request's own kind decides the heading, the customer
            // screen and which buttons can appear.
            return Show(owner, t, r, saleKey, "");
        }

        static CardRun Show(IWin32Window owner, ICardTerminal t, PaymentRequest r, string saleKey, string cart)
        {
            using (var f = new CardTerminalForm(t, r, saleKey, cart, run: true))
            {
                // Only a sale is shown on the customer screen, and the finally repeats the same
                // test so EndPayment runs only when ShowPayment did.
                if (r.Kind == PaymentKind.Sale)
                    CustomerScreens.ShowPayment(L.T("ptl_amount_due"), PayMoney.FromMinor(r.AmountMinor, r.Currency),
                                                qr: null, note: L.T("pay_follow_terminal"));
                try { f.ShowDialog(owner); }
                finally { if (r.Kind == PaymentKind.Sale) CustomerScreens.EndPayment(); }
                // Result is taken before the using block disposes the form; the CardRun object
                // stays usable afterwards.
                return f.Result;
            }
        }

        /// <summary>The window on its own, for the screenshot set.</summary>
        internal static CardTerminalForm ForShot(decimal amount, string state)
        {
            var r = PayMoney.Request("SHOT#1:p1", amount, "");
            // With run false no Shown handler is attached, so Start never runs; the null terminal
            // also hides the provider name.
            var f = new CardTerminalForm(null, r, "SHOT#1", "", run: false);
            f.Show_(state);
            return f;
        }

        CardTerminalForm(ICardTerminal t, PaymentRequest r, string saleKey, string cart, bool run)
        {
            _t = t; _r = r; _saleKey = saleKey ?? ""; _cart = cart ?? "";
            // The heading and the ask question use the amount rebuilt from the request's minor
            // units and currency, so they match what is sent.
            _amount = PayMoney.FromMinor(r.AmountMinor, r.Currency);
            // Every kind other than Sale counts as a refund: red heading with a minus sign, no
            // cancel at the terminal and no manual path.
            bool refund = r.Kind != PaymentKind.Sale;
            PayUi.Setup(this, L.T(refund ? "refund" : "pay_card_title"), 620, 430);
            var root = Ui.Table(1, 5);
            Ui.Rows(root, 84f, 30f, -100f, 12f, 76f);

            var head = PayUi.Big(refund ? "− " + Fmt.MoneyCur(_amount) : L.T("pay_card_amount", Fmt.MoneyCur(_amount)), 30f,
                                 refund ? Ui.Red : Ui.Dark);
            root.Controls.Add(head, 0, 0);

            // The provider name is looked up from the terminal id in the receipt locale derived
            // from the screen's locale.
            var port = PayUi.Wrap(t == null ? "" : PaymentLines.ProviderName(t.Id, ReceiptWords.Locale(L.Locale)), 10f, false);
            port.ForeColor = Ui.Gray;
            root.Controls.Add(port, 0, 1);

            _state = PayUi.Wrap(L.T("pay_follow_terminal"), 16f, true);
            root.Controls.Add(_state, 0, 2);

            var acts = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, WrapContents = false };
            _cancelAt = Sized(PayUi.Btn(L.T("ptl_terminal_cancel"), Ui.Gray, (o, e) => CancelAtTerminal()));
            _yes = Sized(PayUi.Btn(L.T("pay_ask_yes"), Ui.Green, (o, e) => Answer(true)));
            _no = Sized(PayUi.Btn(L.T("pay_ask_no"), Ui.Red, (o, e) => Answer(false)));
            _byHand = Sized(PayUi.Btn(L.T("pdk_confirm_by_hand"), Ui.Blue, (o, e) => { Result.FallbackByHand = true; DialogResult = DialogResult.Cancel; }));
            _ok = Sized(PayUi.Btn(L.T("ok"), Ui.Gray, (o, e) => { DialogResult = DialogResult.Cancel; }));
            // All five buttons start hidden; Show_, Done and the line below decide which appear.
            foreach (var b in new[] { _yes, _no, _byHand, _cancelAt, _ok }) { b.Visible = false; acts.Controls.Add(b); }
            root.Controls.Add(acts, 0, 4);
            Controls.Add(root);

            // Cancel at the terminal is offered only while running, with a terminal whose Caps
            // report Cancel, and only on a sale.
            _cancelAt.Visible = run && t != null && t.Caps.Cancel && !refund;
            // Starting on Shown means the window handle exists before the worker posts back, which
            // Post requires.
            if (run) Shown += (o, e) => Start();
        }

        Button Sized(Button b)
        {
            // One fixed size keeps the buttons even in the flow panel; AutoEllipsis cuts
            // translated labels that are too long.
            b.Dock = DockStyle.None; b.Size = new Size(286, 68); b.AutoEllipsis = true; return b;
        }

        /// <summary>
        /// Hides every button first, then shows those for the state. "follow", "checking" and "ask"
        /// are screen states; any other string is taken as a message key shown in red with OK, e.g.
        /// "pay_msg_busy" also shows the manual path.
        /// </summary>
        void Show_(string state)
        {
            _cancelAt.Visible = false;
            _yes.Visible = _no.Visible = _ok.Visible = _byHand.Visible = false;
            switch (state)
            {
                case "follow":
                    _state.Text = L.T("pay_follow_terminal");
                    _cancelAt.Visible = true;
                    break;
                case "checking":
                    _state.Text = L.T("pay_checking");
                    _state.ForeColor = Ui.BlueText;
                    break;
                case "ask":
                    _state.Text = L.T("pay_ask_last_slip", Fmt.MoneyCur(_amount));
                    _yes.Visible = _no.Visible = true;
                    break;
                default:
                    _state.Text = L.T(state);
                    _state.ForeColor = Ui.Red;
                    _ok.Visible = true;
                    _byHand.Visible = state == "pay_msg_unreachable" || state == "pay_msg_busy";
                    break;
            }
        }

        void Post(MethodInvoker m)
        {
            // Exceptions from BeginInvoke are swallowed, so a callback that races the window's
            // teardown is dropped instead of failing the worker thread.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); } catch (Exception) { }
        }

        // The authority can take a while with the terminal (an inquiry); the window
        // keeps its pump, so it never looks frozen while that happens.
        void Start()
        {
            // Set before the thread starts so the window cannot be closed from the first moment
            // the request is out.
            _running = true;
            // A background thread, so a terminal call still running does not keep the process
            // alive on exit.
            new Thread(() =>
            {
                PaymentAttempt a = null; Exception err = null;
                try
                {
                    // When the engine answers Need_Resolve the amount is not yet known; the worker
                    // then waits up to DeskPay.ResolveSec on the request key for the final answer.
                    a = DeskPay.Engine.Card(_t, _r, _saleKey, _cart);
                    if (a.State == AttemptState.Need_Resolve)
                    {
                        // Posted because this code runs on the worker; controls are only touched
                        // on the UI thread.
                        Post(() => Show_("checking"));
                        a = DeskPay.Engine.ResolveWait(_t, _r.Key, DeskPay.ResolveSec, DeskPay.Wait);
                    }
                }
                catch (Exception ex) { err = ex; }
                // One posted callback clears _running and routes to Failed or Done, so closing is
                // unblocked only once the outcome is on screen.
                Post(() =>
                {
                    _running = false;
                    if (err != null) Failed(err);
                    else Done(a);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Result.Attempt stays null and Result.Take stays empty, so the caller sees no attempt;
        /// only OK remains, which closes with Cancel.
        /// </summary>
        void Failed(Exception ex)
        {
            Store.Log("pay: " + _r.Key + " stopped: " + ex.GetType().Name + ": " + ex.Message);
            _state.Text = ex.Message;
            _state.ForeColor = Ui.Red;
            _cancelAt.Visible = false;
            _ok.Visible = true;
        }

        void Done(PaymentAttempt a)
        {
            // The attempt is recorded for every answer, including declines and the ask state.
            Result.Attempt = a;
            // The message key is appended in parentheses only when it is non-empty.
            Store.Log("pay: " + _r.Key + " " + PayWire.StateName(a.State) + (a.MessageKey.Length > 0 ? " (" + a.MessageKey + ")" : ""));
            if (a.Approved)
            {
                // The approval becomes the caller's payment: the journal entry's key, the sale
                // key, and the record when a.Record() returns one.
                var take = new PayTake { Ok = true, PayKey = a.Entry.Key, SaleKey = _saleKey };
                var rec = a.Record();
                if (rec != null) take.Pay.Add(rec);
                Result.Take = take;
                DialogResult = DialogResult.OK;
                return;
            }
            // The operator is asked whether the last slip showed the amount; Answer sends the
            // reply to the engine.
            if (a.State == AttemptState.NeedsHumanConfirmation) { Show_("ask"); return; }
            // A plain decline can be re-keyed as a manual slip only on a real sale;
            // a refund's mistake is confirmed or declined, never keyed.
            var msg = a.MessageKey.Length > 0 ? a.MessageKey : "pay_msg_declined";
            Show_(msg);
            // Keeps the manual path if Show_ offered it (unreachable or busy) or the state is a
            // plain Declined, but only on a sale; a refund reporting "pay_msg_unreachable" has it
            // hidden again here.
            _byHand.Visible = (_byHand.Visible || a.State == AttemptState.Declined) && _r.Kind == PaymentKind.Sale;
        }

        void Answer(bool approved)
        {
            // Hidden at once so the question cannot be answered twice.
            _yes.Visible = _no.Visible = false;
            // Runs on the UI thread with the operator's name from Session.Name; the engine's
            // answer goes through Done like a terminal answer, so an approval closes with a
            // payment.
            var a = DeskPay.Engine.Confirm(_r.Key, approved, Session.Name);
            Store.Log("pay: " + _r.Key + " confirmed by " + Session.Name + ": " + (approved ? "approved" : "not approved"));
            Done(a);
        }

        void CancelAtTerminal()
        {
            // Copied to locals so the queued work reads no form fields; the button is only visible
            // when the terminal is non-null.
            var t = _t; var key = _r.Key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { t.Cancel(key); }
                // The answer the terminal keeps is the one recorded; nothing more to do.
                catch (Exception ex) { Store.Log("pay: cancel at the terminal: " + ex.Message); }
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The dialog's own close from Done happens after _running was cleared, so only closes
            // during the request are refused.
            if (_running) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }
    }

    /// <summary>Draws an image without scaling beyond its pixels; the owner draws the white panel.</summary>
    public class QrBox : Control
    {
        /// <summary>
        /// The picture belongs to whoever sets it; the box never disposes it.
        /// </summary>
        Image _img;
        public QrBox()
        {
            // ResizeRedraw repaints on every resize so the centred picture is scaled again; double
            // buffering avoids flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }
        /// <summary>
        /// Setting the picture invalidates the control so it is drawn at once.
        /// </summary>
        public Image Image { get { return _img; } set { _img = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing first means an empty box or a removed picture shows plain white.
            e.Graphics.Clear(BackColor);
            if (_img == null) return;
            // Leaves 4 pixels on each side: a 200×150 control with a 71×71 picture gives side 142,
            // scale 2, a 142×142 image drawn at (29, 4).
            var side = Math.Min(Width, Height) - 8;
            // A control 8 pixels or smaller on either side draws nothing.
            if (side <= 0) return;
            var f = Math.Min((float)side / _img.Width, (float)side / _img.Height);
            var w = (int)(_img.Width * f); var h = (int)(_img.Height * f);
            // Nearest-neighbour scaling keeps each QR module a sharp square, and the half pixel
            // offset aligns pixel centres so edge modules are not cut.
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            e.Graphics.DrawImage(_img, new Rectangle((Width - w) / 2, (Height - h) / 2, w, h));
        }
    }

    /// <summary>
    /// A QR payment screen. <see cref="Fallback"/> means it could not start at all
    /// and the store should offer to key it elsewhere; an expired or cancelled QR
    /// sale is never keyed again.
    /// </summary>
    public class QrPayForm : Form
    {
        /// <summary>
        /// Read by the caller after Run returns.
        /// </summary>
        public sealed class Outcome
        {
            public PaymentAttempt Attempt;
            /// <summary>It could not start at all (provider unreachable); <see cref="Message"/> says why.</summary>
            public bool Fallback;
            /// <summary>The payment that came of an approval (a Receipt Id, a stable key); nothing otherwise.</summary>
            public PayTake Take = PayTake.No();
            /// <summary>
            /// Set only by Fallback, from the exception message or the engine's message key.
            /// </summary>
            public string Message = "";
        }

        readonly IQrPayment _q;
        readonly decimal _amount;
        readonly string _saleKey;
        readonly string _cart;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so Tick may touch controls directly.
        /// </summary>
        readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer();
        readonly QrBox _box;
        readonly Label _state, _left, _scan;
        readonly Button _cancel, _ok;
        readonly Button[] _sim; // demo only: pay / decline / expire
        /// <summary>
        /// The request key at start, replaced by the journal entry's key once Started has one;
        /// polls, cancel and the demo actions all use it.
        /// </summary>
        string _key = "";
        /// <summary>
        /// MaxValue means the QR never expires, and Left_ returns an empty string then.
        /// </summary>
        DateTimeOffset _until = DateTimeOffset.MaxValue;
        /// <summary>
        /// Volatile because CancelQr's pool thread reads it while the UI thread clears it.
        /// </summary>
        volatile bool _busy;
        /// <summary>
        /// _closed marks a decided close and stops posts and ticks; _pending means a live QR at the
        /// provider; _cancelling blocks a second cancel.
        /// </summary>
        bool _closed, _pending, _cancelling;
        /// <summary>
        /// MaxValue until Started, so no poll is due before a QR exists.
        /// </summary>
        DateTime _nextPoll = DateTime.MaxValue;
        /// <summary>
        /// Owned by the form and disposed in Dispose.
        /// </summary>
        Bitmap _pic;
        public readonly Outcome Result = new Outcome();

        /// <summary>Shows the QR for <paramref name="amount"/> and closes on the answer.</summary>
        public static Outcome Run(IWin32Window owner, IQrPayment q, decimal amount, string saleKey, string cart)
        {
            using (var f = new QrPayForm(q, amount, saleKey, cart, run: true))
            {
                f.ShowDialog(owner);
                return f.Result;
            }
        }

        /// <summary>The screen frozen on one picture, for the screenshot set.</summary>
        internal static QrPayForm ForShot(decimal amount, string payload, long secondsLeft, string state)
        {
            var f = new QrPayForm(null, amount, "SHOT#1", "", run: false);
            // No Start runs and _pending stays false, so the timer never polls this frozen
            // picture.
            f._pic = DeskPay.QrPicture(payload, 8);
            f._box.Image = f._pic;
            f._left.Text = L.T("pay_qr_expires", DeskPay.Countdown(secondsLeft));
            // A non-null state key shows that message as a final screen, with OK in place of
            // cancel.
            if (state != null)
            {
                f._state.Text = L.T(state);
                f._state.ForeColor = Ui.Red;
                f._cancel.Visible = false;
                f._ok.Visible = true;
            }
            return f;
        }

        QrPayForm(IQrPayment q, decimal amount, string saleKey, string cart, bool run)
        {
            _q = q; _amount = amount; _saleKey = saleKey ?? ""; _cart = cart ?? "";
            PayUi.Setup(this, L.T("pay_qr_title"), 640, 720);
            var root = Ui.Table(1, 7);
            Ui.Rows(root, 70f, 36f, -100f, 40f, 44f, 50f, 76f);

            var head = PayUi.Big(Fmt.MoneyCur(amount), 30f, Ui.Dark);
            root.Controls.Add(head, 0, 0);

            _scan = PayUi.Wrap(L.T("pay_qr_scan", Fmt.MoneyCur(amount)), 13f);
            root.Controls.Add(_scan, 0, 1);

            _box = new QrBox { Dock = DockStyle.Fill, Margin = new Padding(40, 6, 40, 6) };
            root.Controls.Add(_box, 0, 2);

            _left = PayUi.Wrap("", 15f, true);
            _left.ForeColor = Ui.BlueText;
            root.Controls.Add(_left, 0, 3);

            _state = PayUi.Wrap(L.T("pay_qr_wait"), 12f);
            _state.ForeColor = Ui.Gray;
            root.Controls.Add(_state, 0, 4);

            var sim = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false,
                FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
            _sim = new Button[3];
            // The demo's own actions: pay it, refuse it, let the time run out.
            string[] names = { "pdk_sim_pay", "pdk_sim_decline", "pdk_sim_expire" };
            for (int i = 0; i < 3; i++)
            {
                int k = i;
                var b = Ui.Btn(L.T(names[i]), 10f, Ui.LightGray, Ui.Text, (o, e) => SimAct(k));
                b.Size = new Size(190, 42); b.AutoEllipsis = true; b.Margin = new Padding(3);
                _sim[i] = b; sim.Controls.Add(b);
            }
            sim.Visible = q is SimQr; // only the simulated provider has these shortcuts
            root.Controls.Add(sim, 0, 5);

            var acts = Ui.Table(2, 1);
            Ui.Cols(acts, -50f, -50f);
            _cancel = PayUi.Btn(L.T("pay_qr_cancel"), Ui.Red, (o, e) => CancelQr());
            // OK appears only after a final answer that is not an approval; setting _closed lets
            // OnFormClosing pass.
            _ok = PayUi.Btn(L.T("ok"), Ui.Gray, (o, e) => { _closed = true; DialogResult = DialogResult.Cancel; });
            _ok.Visible = false;
            acts.Controls.Add(_cancel, 0, 0);
            acts.Controls.Add(_ok, 1, 0);
            root.Controls.Add(acts, 0, 6);
            Controls.Add(root);

            // 500 ms ticks refresh the countdown twice a second; polling is paced separately
            // through _nextPoll.
            _tick.Interval = 500;
            _tick.Tick += (o, e) => Tick();
            if (run) Shown += (o, e) => Start();
        }

        // Nothing is posted back once the window has closed.
        void Post(MethodInvoker m)
        {
            try { if (!_closed && IsHandleCreated && !IsDisposed) BeginInvoke(m); } catch (Exception) { }
        }

        void Start()
        {
            // Set before the thread so Tick cannot poll and the window cannot close until QrStart
            // has answered; cancel is disabled for the same span.
            _busy = true;
            _cancel.Enabled = false;
            // The key is made on the UI thread and kept in _key before the worker starts.
            var r = PayMoney.Request(DeskPay.Engine.NextKey(_saleKey, PaymentKind.Sale), _amount, _saleKey);
            r.TimeoutSec = DeskPay.Setup.QrExpirySec; // the printed payload carries ITS timeout, not the poller's
            _key = r.Key;
            new System.Threading.Thread(() =>
            {
                PaymentAttempt a = null; Exception err = null;
                try { a = DeskPay.Engine.QrStart(_q, r, _saleKey, _cart); }
                catch (Exception ex) { err = ex; }
                Post(() =>
                {
                    _busy = false;
                    _cancel.Enabled = true;
                    // An exception from QrStart is logged and closes the window as a fallback with
                    // its message.
                    if (err != null) { Store.Log(err); Fallback(err.Message); }
                    else Started(a);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// QrPending shows the QR and starts polling; an immediate Declined or NotStarted becomes a
        /// fallback; any other state is treated as final.
        /// </summary>
        void Started(PaymentAttempt a)
        {
            Result.Attempt = a;
            // The journal entry's key is preferred whenever it is non-empty.
            if (a.Entry != null && a.Entry.Key.Length > 0) _key = a.Entry.Key;
            Store.Log("pay: QR " + Fmt.Money(_amount) + " → " + PayWire.StateName(a.State) + " (" + _key + ")");
            if (a.State == AttemptState.QrPending)
            {
                _pending = true;
                // The picture can be null when the payload cannot be drawn; the box then stays
                // white.
                _pic = DeskPay.QrPicture(a.Entry.QrPayload, 8);
                _box.Image = _pic;
                // A request-to-pay that cannot be drawn shows its note instead.
                if (_pic == null && (a.Entry.QrPayload ?? "").StartsWith("fawry-r2p:", StringComparison.Ordinal))
                    _scan.Text = L.T("pay_qr_note");
                // An entry without an expiry gives MaxValue, so no countdown is shown.
                _until = a.Entry.ExpiresAtOr(DateTimeOffset.MaxValue);
                // The first poll is due 2 seconds after the QR appears.
                _nextPoll = DateTime.UtcNow.AddMilliseconds(2000);
                CustomerScreens.ShowPayment(L.T("pay_qr_title"), _amount, _pic, Left_());
                // Called once now so the countdown shows before the first timer tick; no poll yet
                // since _nextPoll is in the future.
                Tick();
                _tick.Start();
                return;
            }
            // The provider refused the QR, or it declined, at once.
            if (a.State == AttemptState.Declined || a.State == AttemptState.NotStarted)
                Fallback(PayUi.Msg(a.MessageKey));
            else Finished(a);
        }

        /// <summary>
        /// _closed is set before DialogResult so OnFormClosing passes and no further posts run.
        /// </summary>
        void Fallback(string why)
        {
            Result.Fallback = true;
            Result.Message = why ?? "";
            _closed = true;
            DialogResult = DialogResult.Cancel;
        }

        // The time left on the QR, in words; empty when it never expires.
        string Left_()
        {
            if (_until == DateTimeOffset.MaxValue) return "";
            // Seconds are rounded up and clamped at zero: 61.2 s left shows 62, and a passed
            // expiry shows 0.
            var s = (long)Math.Max(0, Math.Ceiling((_until - Host.Clock.NowOffset).TotalSeconds));
            return L.T("pay_qr_expires", DeskPay.Countdown(s));
        }

        void Tick()
        {
            // Does nothing once the window is closing or no QR is live.
            if (_closed || !_pending) return;
            var left = Left_();
            _left.Text = left;
            CustomerScreens.PaymentNote(left);
            // Only one poll is in flight at a time; _busy is cleared in the posted callback.
            if (_busy || DateTime.UtcNow < _nextPoll) return;
            _busy = true;
            var key = _key; var q = _q;
            Polls++;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                PaymentAttempt a = null;
                // On an exception a stays null and the callback treats it like still pending, so
                // the next poll comes 2 seconds later.
                try { a = DeskPay.Engine.QrPoll(q, key); }
                catch (Exception ex) { Store.Log("pay: QR poll: " + ex.Message); }
                Post(delegate
                {
                    _busy = false;
                    // Timed from the answer, not the request, so a slow provider never gets
                    // overlapping polls.
                    _nextPoll = DateTime.UtcNow.AddMilliseconds(2000);
                    // QrPending and NeedsKeying keep waiting; every other state ends the QR
                    // through Finished.
                    if (a == null || a.State == AttemptState.QrPending || a.State == AttemptState.NeedsKeying) return;
                    Finished(a);
                });
            });
        }

        public int Polls;

        /// <summary>
        /// An approval closes with a payment marked Qr; any other final state stays on screen in
        /// red until OK.
        /// </summary>
        void Finished(PaymentAttempt a)
        {
            Result.Attempt = a;
            _pending = false;
            _tick.Stop();
            Store.Log("pay: QR " + _key + " " + PayWire.StateName(a.State));
            if (a.Approved)
            {
                var take = new PayTake { Ok = true, Qr = true, PayKey = a.Entry.Key, SaleKey = _saleKey };
                var rec = a.Record();
                if (rec != null) take.Pay.Add(rec);
                Result.Take = take;
                _closed = true;
                DialogResult = DialogResult.OK;
                return;
            }
            // Expired and cancelled are never keyed again.
            _state.Text = PayUi.Msg(a.MessageKey.Length > 0 ? a.MessageKey : "pay_msg_cancelled");
            _state.ForeColor = Ui.Red;
            _left.Text = "";
            _box.Image = null;
            // The customer screen is released now because the window stays open until OK.
            CustomerScreens.EndPayment();
            _cancel.Visible = false;
            _ok.Visible = true;
            foreach (var b in _sim) b.Enabled = false;
        }

        void CancelQr()
        {
            // With no live QR there is nothing to cancel at the provider, so the window closes at
            // once.
            if (!_pending) { _closed = true; DialogResult = DialogResult.Cancel; return; }
            // Further clicks, and the close attempts OnFormClosing turns into cancels, are ignored
            // while one cancel is in flight.
            if (_cancelling) return;
            _cancelling = true;
            _tick.Stop();
            _cancel.Enabled = false;
            var key = _key; var q = _q;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                // Waits at most 100 × 50 ms, about 5 seconds, for a running poll to finish so the
                // cancel does not overlap a poll on the same key.
                for (int i = 0; i < 100 && _busy; i++) System.Threading.Thread.Sleep(50);
                PaymentAttempt a = null;
                try { a = DeskPay.Engine.QrCancel(q, key); }
                catch (Exception ex) { Store.Log("pay: QR cancel: " + ex.Message); }
                Post(delegate
                {
                    _pending = false;
                    // A QR found already paid turns the cancel into an approval; any other answer,
                    // including null after an exception, closes as cancelled.
                    if (a != null && a.Approved) Finished(a);
                    else { Result.Attempt = a; _closed = true; DialogResult = DialogResult.Cancel; }
                });
            });
        }

        /// <summary>
        /// k 0 pays, 1 declines and 2 expires the journal entry's QR id; nothing happens without
        /// the simulated provider, an entry or a QR id.
        /// </summary>
        void SimAct(int k)
        {
            var s = _q as SimQr;
            var e = DeskPay.Engine.Journal.Find(_key);
            if (s == null || e == null || Fmt.IsBlank(e.QrId)) return;
            if (k == 0) s.Pay(e.QrId);
            else if (k == 1) s.Decline(e.QrId);
            else s.Expire(e.QrId);
            // Makes a poll due at once, so the next tick, within 500 ms, picks up the simulated
            // answer.
            _nextPoll = DateTime.UtcNow;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A pending QR is cancelled at the provider before the window goes;
            // the wait itself is bounded.
            if (_pending && !_closed) { e.Cancel = true; CancelQr(); return; }
            // While QrStart or a poll is still running, a close that was not decided is refused.
            if (_busy && !_closed) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Runs on every closing path, so the timer is always stopped and disposed and the customer
        /// screen always released.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closed = true;
            _pending = false;
            _tick.Stop();
            _tick.Dispose();
            CustomerScreens.EndPayment();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The form owns its picture; the box lets it go before it is disposed.
            if (disposing && _pic != null) { _box.Image = null; _pic.Dispose(); _pic = null; }
            base.Dispose(disposing);
        }
    }
}
