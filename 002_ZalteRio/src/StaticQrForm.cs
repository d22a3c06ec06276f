/*
 * Takes card and QR payments at the desk, reverses them for voids and returns, and brings back
 * approved payments after a crash. DeskPay is the static hub: it lazily builds a PaymentEngine
 * over a journal in the data folder and chooses the card terminal and QR provider from settings,
 * licence and overrides. Each take returns a PayTake, which the caller later passes to Committed
 * once the sale is stored, or to PutAside when the sale is dropped. Split bills journal each part
 * under its own key and commit them together. StaticQrForm, PayAsk and PayWaitForm are the dialogs
 * shown along the way, and RecoverAtStart walks unfinished journal entries when the desk starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    // Static QR: the amount is shown and the cashier confirms the payment here.
    public class StaticQrForm : Form
    {
        /// <summary>
        /// Shows the dialog modally and mirrors the amount and picture on the customer screens. It
        /// returns true only for DialogResult.Yes, so closing the window any other way counts as
        /// not paid. EndPayment sits in finally so the customer screens are cleared even when the
        /// dialog throws.
        /// </summary>
        public static bool Ask(IWin32Window owner, decimal amount, string note)
        {
            // The picture is read once so the dialog and the customer screen show the same image;
            // the label goes to the customer screen only when a picture exists.
            Image pic = PayQr.Image;
            using (StaticQrForm f = new StaticQrForm(amount, note, pic))
            {
                CustomerScreens.ShowPayment(L.T("ptl_amount_due"), amount, pic, PayQr.Image != null ? PayQr.Label : "");
                try { return f.ShowDialog(owner) == DialogResult.Yes; }
                finally { CustomerScreens.EndPayment(); }
            }
        }

        /// <summary>
        /// The window is 700 high with a picture and 470 without. The note row and the picture row
        /// collapse to zero height when empty, so the grid always has six rows and every control
        /// keeps a fixed row index.
        /// </summary>
        internal StaticQrForm(decimal amount, string note, Image pic)
        {
            PayUi.Setup(this, L.T("ptl_static_title"), 620, pic != null ? 700 : 470);
            TableLayoutPanel t = Ui.Table(2, 6);
            Ui.Cols(t, -50f, -50f);
            Ui.Rows(t, 70f, Fmt.IsBlank(note) ? 0f : 60f, pic != null ? -100f : 0f,
                       60f, 60f, 76f);

            Label amt = PayUi.Big(Fmt.MoneyCur(amount), 30f, Ui.Dark);
            t.Controls.Add(amt, 0, 0); t.SetColumnSpan(amt, 2);
            if (!Fmt.IsBlank(note))
            {
                Label noteLabel = PayUi.Wrap(note, 11f, false); noteLabel.ForeColor = Ui.Orange;
                t.Controls.Add(noteLabel, 0, 1); t.SetColumnSpan(noteLabel, 2);
            }
            if (pic != null)
            {
                QrBox box = new QrBox(); box.Image = pic; box.Dock = DockStyle.Fill;
                // The wide side margins keep the code narrower than the window.
                box.Margin = new Padding(60, 6, 60, 6);
                t.Controls.Add(box, 0, 2); t.SetColumnSpan(box, 2);
            }
            Label hint = PayUi.Wrap(L.T("ptl_static_hint"), 11f, false); hint.ForeColor = Ui.Gray;
            t.Controls.Add(hint, 0, 3); t.SetColumnSpan(hint, 2);
            Label ask = PayUi.Wrap(L.T("pay_qr_confirm_static", Fmt.MoneyCur(amount)), 15f, true);
            t.Controls.Add(ask, 0, 4); t.SetColumnSpan(ask, 2);

            // Setting DialogResult closes the modal form; AcceptButton and CancelButton make Enter
            // mean paid and Escape mean not paid.
            Button yes = PayUi.Btn(L.T("ptl_static_yes"), Ui.Green, delegate { DialogResult = DialogResult.Yes; });
            Button no = PayUi.Btn(L.T("ptl_static_no"), Ui.Gray, delegate { DialogResult = DialogResult.No; });
            t.Controls.Add(yes, 0, 5); t.Controls.Add(no, 1, 5);
            Controls.Add(t); AcceptButton = yes; CancelButton = no;
        }
    }

    // Yes/no question. When Answer is set it replies instead of the dialog.
    public static class PayAsk
    {
        /// <summary>
        /// When set, Choose returns Answer(text) without showing any window; only the question text
        /// reaches it, not the title or the button words.
        /// </summary>
        internal static Func<string, bool> Answer;

        public static bool Choose(IWin32Window owner, string title, string text,
            string yes, string no)
        {
            // The field is copied to a local, so a reset between the null check and the call
            // cannot cause a null call.
            Func<string, bool> a = Answer;
            if (a != null) return a(text);
            using (Form f = Make(title, text, yes, no))
                return f.ShowDialog(owner) == DialogResult.Yes;
        }

        /// <summary>
        /// The form is built but not shown, and the caller owns its disposal. Closing it with the
        /// close box gives a result other than Yes, which Choose treats as no.
        /// </summary>
        internal static Form Make(string title, string text, string yes, string no)
        {
            Form f = new Form();
            PayUi.Setup(f, title, 600, 300);
            TableLayoutPanel t = Ui.Table(2, 2);
            Ui.Cols(t, -50f, -50f);
            Ui.Rows(t, -100f, 76f);
            Label l = PayUi.Wrap(text, 15f, false);
            t.Controls.Add(l, 0, 0); t.SetColumnSpan(l, 2);
            Button y = PayUi.Btn(yes, Ui.Green, delegate { f.DialogResult = DialogResult.Yes; });
            Button n = PayUi.Btn(no, Ui.Gray, delegate { f.DialogResult = DialogResult.No; });
            t.Controls.Add(y, 0, 1); t.Controls.Add(n, 1, 1);
            f.Controls.Add(t); f.AcceptButton = y; f.CancelButton = n;
            return f;
        }
    }

    // A small window without a close box, shown while a call is running.
    public static class PayWaitForm
    {
        public static Form Make(string text)
        {
            Form f = new Form();
            PayUi.Setup(f, L.T("pay_card_title"), 480, 160);
            // Without a close box the operator cannot dismiss it, so code has to close it by
            // setting DialogResult, as RunWait does.
            f.ControlBox = false;
            Label l = PayUi.Wrap(text, 14f, true);
            f.Controls.Add(l);
            return f;
        }
    }

    /// <summary>
    /// Outcome of one payment step. Ok false means nothing was taken. Pay holds at most one record
    /// from the shown factories, and Yes(null) means accepted without a record, for example for a
    /// zero amount. An empty PayKey means nothing was journalled, so Committed and PutAside do
    /// nothing for it.
    /// </summary>
    public sealed class PayTake
    {
        public bool Ok;
        public bool Qr;
        public readonly List<SalePayment> Pay = new List<SalePayment>();
        public string PayKey = "";   // journal key the sale commits (or puts aside) for
        public string SaleKey = "";  // the key that sale acted under: the one a refund of it must carry

        public bool Journalled { get { return PayKey.Length > 0; } }

        /// <summary>
        /// Not taken: Ok is false and the list and keys are empty.
        /// </summary>
        public static PayTake No() { return new PayTake(); }
        public static PayTake Yes(SalePayment p)
        {
            PayTake t = new PayTake();
            t.Ok = true;
            if (p != null) t.Pay.Add(p);
            return t;
        }
    }

    public static class DeskPay
    {
        public const string ConfirmSetting = "pay_card_confirm";
        public const string StaticNote = "static QR";

        /// <summary>
        /// Guards the three cached fields below; _dir records the data folder the engine was built
        /// for.
        /// </summary>
        private static readonly object _lock = new object();
        private static PaymentEngine _engine;
        private static PaymentDrivers _drivers;
        private static string _dir;

        public const string SimTerminalFile = "sim-terminal.json";
        public const string SimQrFile = "sim-qr.json";
        public const string HeldPartPrefix = "held-";

        // Stand-ins that replace the configured terminal and QR provider.
        public static ICardTerminal TerminalOverride;
        public static IQrPayment QrOverride;
        // Engine stages, passed on to whoever listens.
        public static Action<string, PaymentJournalEntry> Probe;
        /// <summary>
        /// Replaceable pause used to pace the simulator terminal; the default blocks the calling
        /// thread.
        /// </summary>
        public static Action<int> Wait = delegate (int ms) { System.Threading.Thread.Sleep(ms); };
        public static int ResolveSec = 60;
        // How long the simulator pretends to talk to the bank. Zero skips the pause.
        public static int SimDelayMs = 1200;

        /// <summary>
        /// Each getter goes through Ensure, so the first use after a data folder change rebuilds
        /// both the engine and the drivers.
        /// </summary>
        public static PaymentEngine Engine { get { Ensure(); return _engine; } }
        public static PaymentDrivers Drivers { get { Ensure(); return _drivers; } }

        /// <summary>
        /// The engine is rebuilt when it is missing or when Store.DataDir differs from the folder
        /// it was built for. For example, after a move from folder A to folder B the engine over A
        /// is dropped and a new journal is opened in B.
        /// </summary>
        private static void Ensure()
        {
            lock (_lock)
            {
                if (_engine != null && _dir == Store.DataDir) return;
                _dir = Store.DataDir;
                _engine = new PaymentEngine(PaymentJournal.InFolder(_dir, Protector,
                    delegate (string m) { Store.Log(m); }));
                // The closure reads DeskPay.Probe on every stage, so a listener set after the
                // engine was built still receives stages without a rebuild.
                _engine.Probe = delegate (string stage, PaymentJournalEntry e)
                {
                    Action<string, PaymentJournalEntry> p = Probe;
                    if (p != null) p(stage, e);
                };
                // The simulator state is kept in two JSON files in the data folder, one for the
                // terminal and one for the QR provider.
                _drivers = PaymentDrivers.WithSimulator(
                    new FileSimStore(Path.Combine(_dir, SimTerminalFile)),
                    new FileSimStore(Path.Combine(_dir, SimQrFile)));
            }
        }

        // Drop the cached engine so the next use reads the journal again.
        public static void Restart()
        {
            // _dir is cleared as well, so the next Ensure rebuilds even when the data folder has
            // not changed.
            lock (_lock) { _engine = null; _drivers = null; _dir = null; }
        }

        /// <summary>
        /// Checks for the file directly without building the engine, so callers can skip all
        /// journal work when nothing was ever journalled.
        /// </summary>
        public static bool HasJournal { get { return File.Exists(Path.Combine(Store.DataDir, "payments.journal")); } }

        private static IQueueProtector Protector
        {
            // Chosen anew on each Ensure: plain files when CloudLink.PlainFiles is set, DPAPI
            // otherwise.
            get { return CloudLink.PlainFiles ? (IQueueProtector)new PlainProtector() : new Dpapi(); }
        }

        // The journal stays readable only on this machine (Windows DPAPI).
        private sealed class Dpapi : IQueueProtector
        {
            /// <summary>
            /// These bytes are mixed into every Protect and Unprotect call, so they must stay the
            /// same or an existing journal can no longer be read. LocalMachine scope ties the data
            /// to this machine rather than to one user.
            /// </summary>
            static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("solsatec-payments|journal");
            public byte[] Protect(byte[] plain)
            {
                return System.Security.Cryptography.ProtectedData.Protect(plain, Entropy,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine);
            }
            public byte[] Unprotect(byte[] data)
            {
                return System.Security.Cryptography.ProtectedData.Unprotect(data, Entropy,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine);
            }
        }

        // ------------------------------------------------------------ settings
        public static PaySetup Setup { get { return PaySetup.Read(Store.Settings, null); } }

        public static bool ConfirmStep
        {
            // Asking for the last four digits forces the confirm step even when the setting
            // (default on) is off.
            get { return Store.Settings.GetBool(ConfirmSetting, true) || Setup.CardAskLast4; }
        }

        public static bool SimulatorOffered
        {
            get { return HarnessGuard.Active || Store.CloudMode; }
        }

        /// <summary>
        /// Cloud devices go by their subscription, where a missing subscription means not allowed;
        /// other devices ask the local licence.
        /// </summary>
        public static bool Allowed(string key)
        {
            if (Store.CloudMode)
                return CloudLink.Subscription != null && CloudLink.Subscription.Has(key);
            return License.Allows(key);
        }

        // The driver actually used for a card charge: manual when disabled or unlicensed.
        public static string CardDriver
        {
            get
            {
                // The checks run in order. "manual" passes straight through, the simulator outside
                // the harness or cloud falls back to manual, and so does a code with no known
                // terminal or a missing terminal licence.
                string code = Setup.CardDriver;
                if (code == "manual") return code;
                if (code == "simulator" && !SimulatorOffered) return "manual";
                if (!Drivers.HasTerminal(code)) return "manual";
                if (!Allowed("pay_terminal")) return "manual";
                return code;
            }
        }
        public static ICardTerminal Terminal()
        {
            // An override wins regardless of settings; a null result means the charge is taken by
            // hand.
            if (TerminalOverride != null) return TerminalOverride;
            string code = CardDriver;
            return code == "manual" ? null : TerminalOf(code);
        }

        // The terminal for a given driver: the one a recovered entry names is not
        // necessarily the one the medium offers now, and a money movement must go
        // through the driver it was charged on or none at all.
        public static ICardTerminal TerminalOf(string code)
        {
            // The override also answers a blank code, so entries that name no driver go to it.
            if (TerminalOverride != null && (TerminalOverride.Id == code || Fmt.IsBlank(code)))
                return TerminalOverride;
            if (code == "simulator" && !SimulatorOffered) return null;
            ICardTerminal t = Drivers.Terminal(code, PayConfig.Read(code, Store.Settings, null, "", null));
            SimTerminal sim = t as SimTerminal;
            // The simulator paces itself so one button press feels like one charge.
            if (sim != null && sim.Wait == null && SimDelayMs > 0)
            { sim.DelayMs = SimDelayMs; sim.Wait = Wait; }
            return t;
        }

        // Whether the QR button is offered.
        public static bool QrButton
        {
            get
            {
                // Case and spaces are ignored, so " Live " counts as live; any other value hides
                // the button.
                string s = Store.Settings.Get("pay_qr_mode", "").Trim().ToLowerInvariant();
                return s == "static" || s == "live";
            }
        }

        // The provider that will actually be used: live needs a configured provider AND a licence.
        public static bool QrLive
        {
            get
            {
                // Cloud devices need the live QR licence. Other devices count as live only with
                // the simulator provider under the harness.
                PaySetup s = Setup;
                if (!s.QrIsLive) return false;
                if (Store.CloudMode) return Allowed("pay_qr_live");
                return s.QrProvider == "simulator" && HarnessGuard.Active;
            }
        }
        public static IQrPayment Qr()
        {
            if (QrOverride != null) return QrOverride;
            // Cloud devices go through the desk API to the configured provider; other devices
            // always get the simulator driver.
            return Store.CloudMode ? (IQrPayment)new DeskApiQr(Setup.QrProvider)
                                   : Drivers.Qr("simulator", new PayConfig("simulator", "", null));
        }

        // The QR provider a recorded payment went through, or null when it cannot be reached.
        public static IQrPayment QrOf(string provider)
        {
            if (QrOverride != null) return QrOverride;
            if (Store.CloudMode)
            {
                // An offline cloud device returns null, which Reverse and recovery treat as a
                // provider they cannot reach.
                if (!CloudLink.Online || CloudLink.Api == null) return null;
                return new DeskApiQr(provider);
            }
            if (provider == "simulator" && SimulatorOffered)
                return Drivers.Qr("simulator", new PayConfig("simulator", "", null));
            return null;
        }

        // The simulator QR provider in use, if any.
        public static SimQr SimQrInUse { get { return Store.CloudMode ? null : Qr() as SimQr; } }

        /// <summary>
        /// Outside the cloud the key is "D" followed by the first 16 hex digits of a new GUID in
        /// upper case, 17 characters in total.
        /// </summary>
        public static string NewSaleKey()
        {
            // Cloud devices use the sale's idempotency key.
            if (Store.CloudMode && CloudLink.Identity != null)
                return Idempotency.KeyFor(CloudLink.Identity.Device, Events.NextSeq());
            return "D" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
        }

        // ------------------------------------------------------------ entries
        // The whole cart that is about to be charged, frozen at the moment
        // money is taken, so recovery can rebuild the sale.
        public static string CartOf(Sale s, int held, bool kitchenSent)
        {
            // Sets the sale's time on the passed sale itself when it is still unset, so the frozen
            // cart and the sale agree. The JSON holds a version of 1, the sale as TSV, the
            // held-bill number and whether the kitchen was already sent the order.
            if (s.Time == DateTime.MinValue) s.Time = Host.Clock.Now;
            return JsonText.Write(JsonText.Obj()
                .Set("v", 1)
                .Set("tsv", Tsv.SaleTsv(s))
                .Set("held", held)
                .Set("kitchen", kitchenSent));
        }
        public static Sale SaleOfCart(string cart, out int held, out bool kitchenSent)
        {
            // The out values start at 0 and false, so a blank cart yields those with a null sale.
            // Parse errors, or TSV that does not give exactly one sale, also yield null.
            held = 0; kitchenSent = false;
            if (Fmt.IsBlank(cart)) return null;
            try
            {
                object o = JsonText.Parse(cart);
                held = JsonText.Int(o, "held", 0);
                kitchenSent = JsonText.Bool(o, "kitchen");
                List<Sale> rec = Tsv.ParseSaleTsv(JsonText.Str(o, "tsv"));
                return rec.Count == 1 ? rec[0] : null;
            }
            catch (Exception) { return null; }
        }

        // ------------------------------------------------------------ card
        public static PayTake TakeCard(IWin32Window owner, decimal amount, string saleKey, string cart, bool confirm)
        {
            // A zero or negative amount is accepted at once, with no record and no terminal.
            if (amount <= 0) return PayTake.Yes(null);
            ICardTerminal t = Terminal();
            // With no terminal the by-hand path runs, honouring the caller's confirm flag.
            if (t == null) return ByHand(owner, amount, confirm);

            CardRun r = CardTerminalForm.Run(owner, t, amount, saleKey, cart);
            // When the terminal gives up and offers hand entry, confirm is forced to true, so the
            // dialog appears whenever ConfirmStep is on.
            if (!r.Take.Ok && r.FallbackByHand) return ByHand(owner, amount, true);
            return r.Take;
        }

        private static PayTake ByHand(IWin32Window owner, decimal amount, bool confirm)
        {
            bool ask = Setup.CardAskLast4;
            // The dialog is skipped when the last four digits are not asked and either the caller
            // or the setting turns confirmation off.
            if (!ask && (!confirm || !ConfirmStep)) return PayTake.Yes(null);
            string auth, last4;
            if (!CardConfirmForm.Ask(owner, amount, ask, out last4, out auth)) return PayTake.No();
            // A record is kept only when the masked last four digits or the masked auth code is
            // non-empty; otherwise the take is accepted without one.
            return PayTake.Yes(CardMask.Last4(last4).Length > 0 || CardMask.Code(auth, 12).Length > 0
                ? SalePayment.ByHand(amount, last4, auth) : null);
        }

        // ---------------------------------------------------------------- QR
        public static PayTake TakeQr(IWin32Window owner, decimal amount, string saleKey, string cart)
        {
            if (amount <= 0) return PayTake.Yes(null);
            string note = "";
            // The live QR flow runs first. An offline cloud device goes straight to the static
            // code with an offline note.
            if (QrLive)
            {
                if (Store.CloudMode && !CloudLink.Online)
                    note = L.T("pay_qr_offline");
                else
                {
                    QrPayForm.Outcome r = QrPayForm.Run(owner, Qr(), amount, saleKey, cart);
                    // A live result is returned when it was taken or when no fallback is offered;
                    // otherwise its message becomes the note on the static form.
                    if (r.Take.Ok || !r.Fallback) return r.Take;
                    note = r.Message;
                }
            }
            return StaticQr(owner, amount, note);
        }

        public static PayTake StaticQr(IWin32Window owner, decimal amount, string note)
        {
            // A static QR payment is a by-hand record marked with StaticNote and the Qr flag. It
            // is never journalled, so its PayKey stays empty.
            if (!StaticQrForm.Ask(owner, amount, note)) return PayTake.No();
            SalePayment p = SalePayment.ByHand(amount, "", "");
            p.Note = StaticNote;
            PayTake t = PayTake.Yes(p);
            t.Qr = true;
            return t;
        }

        // ------------------------------------------------------------ lifecycle
        public static void Committed(PayTake t, Sale s)
        {
            if (t == null || !t.Journalled) return;
            // The sale is already stored at this point, so a failed commit is only logged and
            // never thrown to the caller.
            try { Engine.Commit(t.PayKey, SaleRef(s)); }
            catch (Exception ex) { Store.Log("pay: commit " + t.PayKey + ": " + ex.Message); }
        }

        public static string SaleRef(Sale s)
        {
            if (s == null) return "";
            // The receipt number is written in invariant culture, so 1234 gives "1234". Without
            // one the provisional number is used, and without that "queued"; a null sale gives "".
            if (s.ReceiptNo > 0) return s.ReceiptNo.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!Fmt.IsBlank(s.Provisional)) return s.Provisional;
            return "queued";
        }

        public static void PutAside(PayTake t, string who)
        {
            if (t == null || !t.Journalled) return;
            // The reason written to the journal names who put the payment aside.
            try { Engine.Abandon(t.PayKey, "the till put it aside (" + who + ")"); }
            catch (Exception ex) { Store.Log(ex); }
        }

        // --------------------------------------------------------- split bills
        // A bill split into parts is charged one part at a time, and every part
        // is its own journal key, "held-N-pM".
        public static string PartKey(int heldNo, int partIndex)
        {
            // PartKey(7, 2) gives "held-7-p2".
            return HeldPartPrefix + heldNo.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "-p" + partIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // The approved, uncommitted charges journalled under the parts of a held bill.
        public static List<PaymentJournalEntry> PartPayments(int heldNo)
        {
            List<PaymentJournalEntry> parts = new List<PaymentJournalEntry>();
            if (!HasJournal) return parts;
            // The prefix ends in "-p", so held bill 7 matches "held-7-p0" but not "held-70-p0".
            // Without a journal file the engine is never touched and the list stays empty.
            string prefix = HeldPartPrefix + heldNo.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-p";
            foreach (PaymentJournalEntry e in Engine.Pending())
                if (e.AwaitsCommit && e.Kind == PaymentKind.Charge && e.SaleKey.StartsWith(prefix, StringComparison.Ordinal)) parts.Add(e);
            return parts;
        }

        public static void CommitParts(List<PaymentJournalEntry> parts, Sale s)
        {
            if (parts == null) return;
            // Each part commits on its own, so one failure is logged and the remaining parts are
            // still committed.
            foreach (PaymentJournalEntry e in parts)
            {
                try { Engine.Commit(e.Key, SaleRef(s)); }
                catch (Exception ex) { Store.Log("pay: part " + e.Key + ": " + ex.Message); }
            }
        }

        // ---------------------------------------------------------------- void
        public static bool Reverse(IWin32Window owner, Sale original, decimal amount, bool isVoid,
            out List<SalePayment> records, out PayTake take)
        {
            // True means the void or return may go on; false means the operator backed out.
            // records and take are set only when money really came back through the medium.
            records = null; take = null;
            SalePayment p = SalePayments.Verified(original);
            if (p == null || amount <= 0) return true;        // nothing through the medium
            bool card = p.IsTerminal, qr = p.IsQr;
            // The amount sent back is capped at the original payment, so returning 50 against a 30
            // payment sends at most 30.
            decimal back = Math.Min(amount, Math.Abs(p.Amount));

            // What can really come back through the medium decides what is asked
            // and what may be promised.
            ICardTerminal t = null; IQrPayment q = null;
            bool refund = false, tvoid = false;
            if (card) { t = TerminalOf(p.Driver); if (t != null) { refund = t.Caps.Refund; tvoid = t.Caps.Void; } }
            else if (qr) { q = Store.CloudMode ? null : QrOf(p.Driver); if (q != null) refund = q.Caps.Refund; }
            ReversalPlan plan = ReversalPlan.For(original, back, isVoid, refund, tvoid);

            string through = PaymentLines.ProviderName(p.Driver, ReceiptWords.Locale(L.Locale));
            // When the plan does not go through the driver, the operator is told to hand the money
            // back and the reversal proceeds.
            if (!plan.ThroughDriver)
            {
                BigMsg.Info(owner, L.T("pay_refund_by_hand", Fmt.MoneyCur(amount)));
                return true;
            }
            // The amount is capped again by what the plan allows.
            decimal send = Math.Min(amount, plan.Max);
            if (!BigMsg.Confirm(owner, L.T("pay_refund_through", Fmt.MoneyCur(send), through)))
                return false;

            // The reversal gets a fresh sale key, and its journal key comes from the engine for
            // that key and the plan's kind.
            string saleKey = NewSaleKey();
            PaymentRequest req = PayMoney.Reversal(Engine.NextKey(saleKey, plan.Kind), plan.Kind, send,
                plan.OriginalRef, plan.OriginalKey, SaleRef(original));

            PaymentAttempt a;
            // The QR refund runs behind the wait window on a worker thread; a card reversal goes
            // through the terminal form.
            if (plan.Qr) a = RunWait(owner, delegate { return Engine.QrRefund(q, req, saleKey); });
            else a = CardTerminalForm.RunRequest(owner, t, req, saleKey).Attempt;

            // The take carries the journal key so the caller commits it once the return is stored.
            // The confirmation shows the provider reference, or the auth code when there is no
            // reference.
            if (a != null && a.Approved)
            {
                records = new List<SalePayment> { SalePayments.Reversal(a.Result, plan.Qr, send) };
                take = new PayTake();
                take.Ok = true;
                take.PayKey = a.Entry.Key;
                take.SaleKey = saleKey;
                BigMsg.Info(owner, L.T("pay_refund_done", Fmt.MoneyCur(send),
                    a.Result.Ref.Length > 0 ? a.Result.Ref : a.Result.AuthCode));
                return true;
            }

            // With no attempt the reason is empty. The operator's answer decides whether the
            // return goes on with money handed back by hand.
            string why = a == null ? "" : L.T(a.MessageKey.Length > 0 ? a.MessageKey : "pay_msg_declined");
            return BigMsg.Confirm(owner, L.T("pdk_refund_failed", through, why)
                + "\n\n" + L.T("pay_refund_by_hand", Fmt.MoneyCur(send)));
        }

        public static List<SalePayment> Negated(Sale original)
        {
            return NegatedOf(original);
        }

        private static List<SalePayment> NegatedOf(Sale original)
        {
            // Every non-null payment is copied with its sign flipped, so 12.50 becomes -12.50; a
            // null sale gives an empty list.
            List<SalePayment> rec = new List<SalePayment>();
            if (original == null) return rec;
            foreach (SalePayment p in original.Pay)
            {
                if (p == null) continue;
                SalePayment q = p.Copy(); q.Amount = -p.Amount;
                rec.Add(q);
            }
            return rec;
        }

        public static bool ForVoid(IWin32Window owner, Sale s, out List<SalePayment> pay, out PayTake take)
        {
            pay = null; take = null;
            // Nothing goes through the medium when there is no verified payment, or, outside the
            // cloud, when SaleChecks gives a non-empty reason against voiding.
            if (s == null || SalePayments.Verified(s) == null) return true;
            if (!Store.CloudMode && SaleChecks.CanVoid(s, Store.RecordsSince(s)) != "") return true;
            List<SalePayment> rec;
            // The card part is reversed as a positive amount, and pay keeps null unless Reverse
            // produced records.
            if (!Reverse(owner, s, Math.Abs(s.CardPart), true, out rec, out take)) return false;
            if (rec != null) pay = rec;
            return true;
        }

        // Run a QR refund (an API call or the simulator) behind a small
        // "follow it on the terminal" window. The call blocks, so it runs on
        // a thread that closes this window through BeginInvoke.
        private static PaymentAttempt RunWait(IWin32Window owner, Func<PaymentAttempt> call)
        {
            // The worker writes result and err, and they are read only after ShowDialog returns.
            // The thread starts in Shown, once the window has a handle that BeginInvoke can post
            // to.
            PaymentAttempt result = null;
            Exception err = null;
            using (Form f = PayWaitForm.Make(L.T("pay_follow_terminal")))
            {
                f.Shown += delegate
                {
                    new System.Threading.Thread(delegate ()
                    {
                        try { result = call(); }
                        catch (Exception ex) { err = ex; }
                        // A failed BeginInvoke is swallowed, so the worker thread ends quietly.
                        try { f.BeginInvoke((MethodInvoker)delegate { f.DialogResult = DialogResult.OK; }); }
                        catch (Exception) { }
                    }) { IsBackground = true }.Start();
                };
                f.ShowDialog(owner);
            }
            // An exception from the call is logged and reported as no attempt.
            if (err != null) { Store.Log(err); return null; }
            return result;
        }

        // ============================================================ recovery
        // Run once, before the desk opens: every payment that was approved but not
        // yet stored is either stored now or told about. Returns what the operator
        // should see, "" when there is nothing to say.
        public static string RecoverAtStart(IWin32Window owner)
        {
            if (!HasJournal) return "";
            List<string> notes = new List<string>();
            List<PaymentAttempt> recovered;
            try
            {
                // Each entry is reached through the terminal or QR provider that its journal entry
                // names.
                recovered = Engine.Recover(delegate (string id) { return TerminalOf(id); },
                                           delegate (string id) { return QrOf(id); });
            }
            catch (Exception ex) { Store.Log("pay: recovery: " + ex.Message); return ""; }

            foreach (PaymentAttempt joined in recovered)
            {
                PaymentAttempt a = joined;
                if (a.Entry == null) continue;
                Store.Log("pay: recovery " + a.Entry.Key + " → " + PayWire.StateName(a.State));
                // A QR payment still open is cancelled at the provider; only one
                // that turns out approved goes on.
                if (a.State == AttemptState.Running && a.Entry.IsQr)
                {
                    // When the provider cannot be reached the entry is skipped and left as it is.
                    IQrPayment q = QrOf(a.Entry.Provider); if (q == null) continue;
                    a = Engine.QrCancel(q, a.Entry.Key);
                    if (!a.Approved) continue;
                }
                // An ambiguous card read is a money movement the operator has to confirm.
                if (a.MustResolve)
                {
                    // The operator says whether the last slip for this amount was approved, and
                    // the engine records the answer with the session name.
                    bool yes = PayAsk.Choose(owner, L.T("pay_recover_title"),
                        L.T("pay_ask_last_slip", Fmt.MoneyCur(PayMoney.FromMinor(a.Entry.AmountMinor, a.Entry.Currency))),
                        L.T("pay_ask_yes"), L.T("pay_ask_no"));
                    a = Engine.Confirm(a.Entry.Key, yes, Session.Name);
                }
                // Only payments that end up approved go on to be stored.
                if (!a.Approved) continue;
                string note = StoreRecovered(a.Entry);
                if (note.Length > 0) notes.Add(note);
            }
            return string.Join("  ·  ", notes.ToArray());
        }

        private static string StoreRecovered(PaymentJournalEntry e)
        {
            // The refund already moved the money, so the entry is committed with a note and the
            // operator is told to record the return again without refunding.
            if (e.Kind != PaymentKind.Charge)
            {
                // The refund already moved the money; the record of the return /
                // void belongs to the operator, not to an automatic insert.
                Engine.Commit(e.Key, "refund given, its return was not saved");
                Store.Log("pay: refund " + e.Key + " was approved but its return / void was not saved: record the return again without refunding");
                return L.T("pdk_refund_unrecorded", Fmt.MoneyCur(PayMoney.FromMinor(e.AmountMinor, e.Currency)));
            }
            // A charge for a part of a held bill commits when that bill commits.
            if (e.SaleKey.StartsWith(HeldPartPrefix, StringComparison.Ordinal)) return "";

            SalePayment pay = PaymentEngine.FromJournal(e).Record();

            // A sale of this entry may already be on disk.
            Sale stored = FindStored(e);
            if (stored != null) { Engine.Commit(e.Key, SaleRef(stored)); return ""; }

            int heldNo; bool kitchen;
            Sale s = SaleOfCart(e.Cart, out heldNo, out kitchen);
            // Without a cart there is nothing to rebuild, so the entry is abandoned and no sale is
            // written.
            if (s == null) { Engine.Abandon(e.Key, "approved, the cart was not kept"); return ""; }

            s.ReceiptNo = 0;            // the number is taken at the moment it is stored
            s.Stamp = new Stamp();
            s.Time = Host.Clock.Now;
            // The restored sale keeps only the journalled payment record, not whatever payments
            // the cart held.
            s.Pay.Clear();
            if (pay != null) s.Pay.Add(pay);
            try
            {
                // Cloud devices send the sale under its original sale key. Other devices assign
                // lots, take a receipt number, append the sale and apply stock; a stock failure is
                // only logged.
                if (Store.CloudMode) CloudLink.Sell(s, e.SaleKey);
                else
                {
                    if (Store.LotsOn) LotBook.Assign(s);
                    s.ReceiptNo = Store.NextReceiptNo();
                    Store.AppendSale(s);
                    try { Store.ApplyStock(s, 1); } catch (Exception ex) { Store.Log(ex); }
                }
                // The commit follows a successful store. After it the held bill is deleted, and
                // the kitchen order is written only if it was not sent before.
                Engine.Commit(e.Key, SaleRef(s));
                if (heldNo > 0) { try { Store.DeleteHeld(heldNo); } catch (Exception ex) { Store.Log(ex); } }
                if (Store.KitchenEnabled && !kitchen)
                    try { Store.WriteKitchenOrder(s); } catch (Exception ex) { Store.Log(ex); }
                Store.Log("pay: " + e.Key + " restored and stored as " + s.DisplayNo);
                return L.T("pay_recovered", s.DisplayNo);
            }
            catch (Exception ex)
            {
                // Nothing is committed on failure, and the operator gets no note for it.
                Store.Log("pay: " + e.Key + " approved, the restored sale failed: " + ex.Message);
                return "";
            }
        }

        private static Sale FindStored(PaymentJournalEntry e)
        {
            try
            {
                if (Store.CloudMode)
                {
                    // Cloud devices look only in the offline queue, by sale key, and return a
                    // placeholder sale that carries the provisional number.
                    if (CloudOffline.Queue != null)
                        foreach (OfflineCommand c in CloudOffline.Queue.Pending)
                            if (c.Key == e.SaleKey) return new Sale { Provisional = c.Provisional ?? "queued" };
                    return null;
                }
                DateTime today = Host.Clock.Today;
                DateTimeOffset at;
                // The scan starts on the entry's creation date when that is earlier than today. An
                // entry created yesterday searches yesterday's and today's sales for a payment
                // with the entry's key.
                if (Stamps.TryParseIso(e.Created, out at) && at.LocalDateTime.Date < today)
                    today = at.LocalDateTime.Date;
                foreach (Sale s in Store.LoadSales(today, Host.Clock.Today))
                    foreach (SalePayment p in s.Pay)
                        if (p != null && p.Key == e.Key) return s;
            }
            catch (Exception ex) { Store.Log(ex); }
            return null;
        }

        /// <summary>
        /// Both counts are 0 when there is no journal file or the engine throws.
        /// </summary>
        public static int PendingCount { get { try { return HasJournal ? Engine.Pending().Count : 0; } catch (Exception) { return 0; } } }
        public static int UnmatchedCount { get { try { return HasJournal ? Engine.Unmatched().Count : 0; } catch (Exception) { return 0; } } }

        // ----------------------------------------------------------- the QR itself
        // The picture for a payload: a data:image URL is decoded as it is, any
        // other payload is encoded with a quiet zone of four modules.
        public static Bitmap QrPicture(string payload, int modulePx)
        {
            // A blank payload, or one with this provider scheme prefix, gives no picture.
            if (Fmt.IsBlank(payload) || payload.StartsWith("fawry-r2p:", StringComparison.Ordinal)) return null;
            try
            {
                if (payload.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the base64 text after the first comma is decoded; copying it into a new
                    // Bitmap lets the picture outlive the stream.
                    int comma = payload.IndexOf(',');
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(payload.Substring(comma + 1))))
                    using (Image src = Image.FromStream(ms))
                        return new Bitmap(src);
                }
                bool[,] m = QrEncoder.Encode(payload);
                // A module size below 1 is treated as 1. The side is (n + 8) × px, so 25 modules
                // at 4 px give a 132-pixel square.
                int n = m.GetLength(0), quiet = 4, px = Math.Max(1, modulePx);
                Bitmap bmp = new Bitmap((n + quiet * 2) * px, (n + quiet * 2) * px);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < n; y++)
                        for (int x = 0; x < m.GetLength(1); x++)
                            if (m[y, x]) g.FillRectangle(Brushes.Black, (x + quiet) * px, (y + quiet) * px, px, px);
                }
                return bmp;
            }
            catch (Exception ex)
            {
                Store.Log("pay: QR picture: " + ex.Message);
                return null;
            }
        }

        // The clock the QR dialog counts with, "8:59".
        public static string Countdown(long seconds)
        {
            // Negative values show "0:00"; minutes are not padded, so 539 gives "8:59" and 600
            // gives "10:00".
            if (seconds < 0) seconds = 0;
            return (seconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + (seconds % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
