using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>A hold the main till, or the till itself, refused - the reason is in the message.</summary>
    public sealed class LinkHoldRefused : InvalidOperationException
    {
        public readonly HoldReply Reply;

        public LinkHoldRefused(string message, HoldReply reply) : base(message)
        {
            Reply = reply;
        }
    }

    /// <summary>
    /// Holds of customer credit and points on linked tills. A secondary till asks the main till, a main till
    /// asks its own store; the sale goes on or stops on the verdict.
    ///
    /// A hold that was granted but whose sale was then abandoned goes in the asked book; the sweep gives it
    /// back to the main till unless a receipt with that id turns up here.
    /// </summary>
    public static class TillHoldDesk
    {
        /// <summary>On a linked secondary, or a main till: holds go through the link.</summary>
        public static bool Linked
        {
            // Cloud mode overrides the link even on a till set up as main or secondary.
            get { return Store.Settings != null && !Store.CloudMode && (TillLink.IsSecondary || TillLink.IsPrimary); }
        }

        /// <summary>
        /// Ids a hold has been granted for in this session and not yet released or committed.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _granted
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        private static int _sweeping;

        private static void Grant(string id)
        {
            lock (_granted)
            {
                // Clearing the whole set forgets holds still granted: a later Release for one of
                // them then finds nothing and gives nothing back.
                if (_granted.Count > 500) _granted.Clear();   // forget them all rather than grow without end
                _granted.Add(id);
            }
        }

        /// <summary>
        /// Set where the commit happens on the main till itself: the committed sale is then not noted here.
        /// </summary>
        internal static bool SkipCommitNote;

        public static void NoteCommitted(Sale s)
        {
            try
            {
                // On the main till, a commit that sets this flag leaves the asked book and
                // _granted as they are.
                if (SkipCommitNote) return;
                string id = LinkNumbers.SaleKey(s);
                // Only ids that have an entry in the asked book are cleared, so a sale with no
                // hold asked for touches nothing.
                if (Store.AskedBook.StateOf(id).Length == 0) return;   // never asked about: nothing to clear
                Store.AskedBook.Done(id);
                lock (_granted) _granted.Remove(id);      // paid: nothing left to hold
            }
            catch (Exception e) { Store.Log(e); }
        }

        /// <summary>
        /// Whether a sale with this id is among this till's sales, looking back from the day the question
        /// was asked (a day earlier), or the last two days when that is not known.
        /// </summary>
        public static bool ReceiptOnFile(string id)
        {
            LinkAskedBook.Item item = null;
            // The "drop" pass runs second, so when an id is in both states its drop entry wins.
            foreach (LinkAskedBook.Item i in Store.AskedBook.InState("ask")) if (i.Id == id) item = i;
            foreach (LinkAskedBook.Item i in Store.AskedBook.InState("drop")) if (i.Id == id) item = i;

            // Starting a day before the asked date covers a sale begun just before midnight and
            // finished after it.
            DateTime first = (item != null && item.AskedUtc > DateTime.MinValue)
                ? item.AskedUtc.ToLocalTime().Date.AddDays(-1) : DateTime.Today.AddDays(-2);
            foreach (Sale s in Store.LoadSales(first, DateTime.Today))
                if (LinkNumbers.SaleKey(s) == id) return true;
            return false;
        }

        /// <summary>
        /// On a secondary: settles the asked book. A hold with a receipt here is done, one without is dropped,
        /// and dropped holds are given back to the main till. One sweep at a time.
        /// </summary>
        public static void Sweep()
        {
            if (!TillLink.IsSecondary) return;
            // Interlocked.Exchange gives a single sweep at a time across threads; a second caller
            // returns straight away instead of waiting.
            if (Interlocked.Exchange(ref _sweeping, 1) == 1) return;
            try
            {
                foreach (LinkAskedBook.Item a in Store.AskedBook.InState("ask"))
                {
                    bool decided;
                    lock (_granted) decided = _granted.Contains(a.Id);
                    // A hold granted in this session still belongs to a live sale, so the sweep
                    // leaves it for Release or NoteCommitted to settle.
                    if (decided) continue;   // still held in this session

                    // Just asked: the sale may still be under way.
                    if ((DateTime.UtcNow - a.AskedUtc).TotalSeconds < SweepMinAgeSeconds) continue;

                    // A receipt means the sale went through even though no commit note cleared the
                    // book, so the hold is kept rather than given back.
                    if (ReceiptOnFile(a.Id)) { Store.AskedBook.Done(a.Id); continue; }

                    Store.AskedBook.Drop(a.Id);
                    Store.Log("till link: " + a.Kind + " hold " + a.Id + " - no receipt with that id here: given up");
                }
                // One by one; a release that fails stops the rest until the next sweep.
                foreach (LinkAskedBook.Item a in Store.AskedBook.InState("drop"))
                    if (!TillLink.ReleaseHold(a.Id)) break;
            }
            catch (Exception e) { Store.Log("till link hold sweep: " + e.Message); }
            finally { Interlocked.Exchange(ref _sweeping, 0); }
        }

        /// <summary>
        /// Asks for a credit hold for a sale - of the main till on a secondary, of the own store otherwise.
        /// </summary>
        public static HoldReply AskCredit(Sale s, Customer c, decimal adds, bool goOn)
        {
            Store.StampSale(s);
            string id = LinkNumbers.SaleKey(s);
            // A negative amount is clamped to zero before being turned into minor units, so a hold
            // is never asked for a minus sum.
            long amount = Money.ToMinor(Math.Max(0m, adds));
            HoldReply r = TillLink.IsSecondary
                ? Run(() => TillLink.AskHold("credit", id, c, amount, goOn, Session.Name))
                : Store.AskCreditHold(id, c.Id, c.Name, amount, TillLink.TillName, Session.Name, goOn);
            // Only an allowed hold is recorded; a refused one leaves nothing for Release to give
            // back.
            if (r.Allowed) Grant(id);
            return r;
        }

        /// <summary>
        /// The credit limit check for what a sale adds to the customer's account. True to go on.
        /// Unlinked, the local limit check decides; linked, the hold does, and a "warn" verdict may be
        /// passed by the operator.
        /// </summary>
        public static bool CreditOk(IWin32Window owner, Customer c, Sale s, decimal adds)
        {
            if (!Linked) return CreditBookDesk.LimitOk(owner, c, adds);
            // A sale that adds nothing to the account needs no hold, and neither does one with no
            // customer.
            if (c == null || Money.ToMinor(adds) <= 0) return true;
            HoldReply r = AskCredit(s, c, adds, false);
            if (!r.Allowed && r.Verdict == "warn")
            {
                string warn = RemText.F(CreditBookDesk.Words, "rem_limit_warn",
                    c.Name ?? "", Fmt.Money(Money.FromMinor(r.Used + r.Amount)), Fmt.Money(Money.FromMinor(r.Limit)));
                if (!BigMsg.Confirm(owner, warn + "\n\n" + L.T("rem_dk_limit_go_on"))) return false;
                // The second ask passes goOn true, so the holder lets the limit be passed on the
                // operator's say-so.
                r = AskCredit(s, c, adds, true);
                if (r.Allowed) Store.Log("credit book: credit limit passed for " + c.Name + " by " + Session.Name + " - authorised by the main till");
            }
            if (r.Allowed) return true;
            Store.Log("credit sale refused for " + c.Name + " (" + r.Verdict + (r.Error.Length > 0 ? ": " + r.Error : "") + ") by " + Session.Name);
            BigMsg.Info(owner, Explain(r, c.Name));
            return false;
        }

        /// <summary>The reason a refused hold is shown with, whichever hold turned it away.</summary>
        public static string Explain(HoldReply r, string name)
        {
            switch (r.Verdict)
            {
                case "old":    return L.T("hold_main_old");
                case "restore": return L.T("hold_restore_wait");
                case "down":   return L.T(r.Kind == "points" ? "hold_points_down" : "hold_credit_down");
                case "block":  return RemText.F(CreditBookDesk.Words, "rem_limit_block", name ?? "", Fmt.Money(Money.FromMinor(r.Used + r.Amount)), Fmt.Money(Money.FromMinor(r.Limit)));
                // A warn verdict reaching here has already been declined, so it gets the same
                // block text.
                case "warn":   return RemText.F(CreditBookDesk.Words, "rem_limit_block", name ?? "", Fmt.Money(Money.FromMinor(r.Used + r.Amount)), Fmt.Money(Money.FromMinor(r.Limit)));
                case "short":  return L.T("hold_points_short", name ?? "", r.Available);
                default:       return L.T("hold_refused", r.Verdict);
            }
        }

        /// <summary>
        /// Holds the points a sale redeems, once, ahead of the commit.
        /// </summary>
        /// <remarks>
        /// Only where points are redeemed and there is a customer.
        /// </remarks>
        /// <exception cref="LinkHoldRefused">The hold was refused - the reason is in the message.</exception>
        public static void PointsGate(Sale s)
        {
            if (!Linked || s == null || s.PointsRedeemed <= 0 || Fmt.IsBlank(s.CustomerId)) return;
            Store.StampSale(s);
            string id = LinkNumbers.SaleKey(s);
            // Already held this session and not committed: not asked again.
            lock (_granted) { if (_granted.Contains(id)) return; }
            Customer c = Store.FindCustomer(s.CustomerId);
            // A customer missing from the local store is rebuilt from the ids on the sale, so the
            // hold can still name who it is for.
            if (c == null) { c = new Customer(); c.Id = s.CustomerId; c.Name = s.CustomerName; }
            long pts = s.PointsRedeemed;
            HoldReply r = TillLink.IsSecondary
                ? Run(() => TillLink.AskHold("points", id, c, pts, false, Session.Name))
                : Store.AskPointsHold(id, c.Id, c.Name, pts, TillLink.TillName, Session.Name);
            if (!r.Allowed)
            {
                Store.Log("points redemption refused for " + c.Name + " (" + r.Verdict + (r.Error.Length > 0 ? ": " + r.Error : "") + ") by " + Session.Name);
                throw new LinkHoldRefused(Explain(r, c.Name), r);
            }
            Grant(id);
        }

        /// <summary>
        /// PointsGate with the refusal shown to the operator. True to go on with the charge.
        /// </summary>
        public static bool PointsBeforeCharge(IWin32Window owner, Sale s)
        {
            try { PointsGate(s); return true; }
            catch (LinkHoldRefused ex) { BigMsg.Info(owner, ex.Message); return false; }
        }

        /// <summary>
        /// A sale that ended without being committed. Only a hold granted in this session is given back.
        /// On a secondary, a receipt here settles the book; otherwise the id is dropped in the book and the
        /// hold is released on the main till in the background. On a main till the hold is released here.
        /// </summary>
        public static void Release(Sale s)
        {
            if (s == null || s.Stamp == null || !s.Stamp.IsSet) return;
            string id = LinkNumbers.SaleKey(s);
            // Remove both tests and clears the entry, so a second Release of the same sale does
            // nothing.
            lock (_granted) { if (!_granted.Remove(id)) return; }   // nothing granted: nothing to give back
            try
            {
                if (TillLink.IsSecondary)
                {
                    // A receipt here means the sale was committed after all, so the book is
                    // settled instead of the hold being dropped.
                    if (ReceiptOnFile(id)) { Store.AskedBook.Done(id); return; }

                    // The drop is written before the background release, so a release that fails
                    // leaves an entry the sweep will retry.
                    Store.AskedBook.Drop(id);
                    // A release that does not get through is tried again by the sweep.
                    ThreadPool.QueueUserWorkItem(delegate { TillLink.ReleaseHold(id); });
                }
                else Store.ReleaseHold(id, TillLink.TillName);
            }
            catch (Exception e) { Store.Log(e); }
        }

        /// <summary>How old a question has to be before the sweep settles it.</summary>
        internal static int SweepMinAgeSeconds = 30;


        /// <summary>
        /// Runs a call on a thread of its own while a message loop runs, showing a waiting box when it
        /// takes longer than 200ms.
        /// </summary>
        public static T Run<T>(Func<T> call)
        {
            // Without a message loop there is no screen to keep alive, so the call runs on the
            // caller's thread.
            if (!Application.MessageLoop) return call();
            T result = default(T);
            Exception err = null;
            Thread wire = new Thread(() => { try { result = call(); } catch (Exception e) { err = e; } });
            wire.IsBackground = true;
            wire.Name = "till hold";
            wire.Start();
            // The wait box shows only when the call takes more than 200ms, so quick answers never
            // flash a dialog.
            if (!wire.Join(200))
            {
                try
                {
                    using (Form box = WaitBox(wire))
                        box.ShowDialog(Form.ActiveForm);
                }
                catch (Exception e) { Store.Log(e); }
            }
            // The join after the box closes makes sure result and err are final even if the box
            // closed early or failed to show.
            wire.Join();
            // An exception from the worker thread is thrown again on the caller's thread.
            if (err != null) throw err;
            return result;
        }

        private static Form WaitBox(Thread th)
        {
            Form f = new Form();
            Ui.Setup(f, false);
            f.FormBorderStyle = FormBorderStyle.None;
            f.BackColor = Ui.Panel;
            f.ClientSize = new System.Drawing.Size(440, 120);
            f.StartPosition = FormStartPosition.CenterParent;
            Label l = Ui.Lbl(L.T("hold_asking"), 14, true, System.Drawing.ContentAlignment.MiddleCenter);
            l.Dock = DockStyle.Fill;
            f.Controls.Add(l);
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 50;
            // The timer checks the worker every 50ms and closes the box when it ends; setting
            // DialogResult is what ends ShowDialog.
            t.Tick += delegate { if (!th.IsAlive) { t.Stop(); f.DialogResult = DialogResult.OK; } };
            f.Shown += delegate { t.Start(); };
            f.FormClosed += delegate { t.Stop(); t.Dispose(); };
            return f;
        }
    }

    /// <summary>
    /// The link state as a pill on the till screen.
    /// </summary>
    public class TillLinkStatus : Label
    {
        private readonly System.Windows.Forms.Timer _timer;

        /// <summary>A till that is set up as a single till has nothing to say.</summary>
        public static void Attach(TableLayoutPanel who)
        {
            try
            {
                if (Store.Settings == null || Store.Settings.Get("till_mode", "single") == "single" || !License.Allows("link")) return;

                TillLinkStatus pill = new TillLinkStatus();
                // The pill takes a new auto-sized column at the end of the first row.
                who.ColumnCount = who.ColumnCount + 1;
                who.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                who.Controls.Add(pill, who.ColumnCount - 1, 0);
            }
            catch (Exception e) { Store.Log(e); }
        }

        public TillLinkStatus()
        {
            Font = Ui.F(10.5f, true);
            ForeColor = System.Drawing.Color.White;
            BackColor = Ui.Gray;                 // until the link state is known
            AutoSize = true;
            UseMnemonic = false;   // & is shown as it is
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            Padding = new Padding(10, 5, 10, 5);
            Margin = new Padding(6, 0, 6, 0);
            Anchor = AnchorStyles.None;          // centered in its cell, so the capsule closes around its own width

            Refresh_();

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 2000;
            _timer.Tick += delegate { Refresh_(); };
            _timer.Start();

            // Pairing codes are shown from here.
            TillLink.OnPairCode = ShowPairCode;

            // A click opens the restore window while a restore alert is up.
            Click += delegate { if (TillLink.RestoreAlert != null) LinkRestoreForm.Open(FindForm()); };
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            try { _timer.Stop(); } catch { }
            // The handler is cleared only if it is still this pill's, so a newer pill's handler is
            // left alone.
            if (TillLink.OnPairCode == (TillLink.PairCodeHandler)ShowPairCode) TillLink.OnPairCode = null;
            base.OnHandleDestroyed(e);
        }

        /// <summary>Rounds the pill into a capsule.</summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            try
            {
                // Half the height, so it is a capsule at every height it comes in at.
                GraphicsPath gp = new GraphicsPath();
                // The radius is never below 4 pixels, so a very short label still gets rounded
                // corners.
                int re = Math.Max(4, Height / 2);
                gp.AddArc(0, 0, re * 2, re * 2, 180, 90);
                // One pixel is taken off the right and bottom edges so the arcs sit inside the
                // control's bounds.
                gp.AddArc(Width - re * 2 - 1, 0, re * 2, re * 2, 270, 90);
                gp.AddArc(Width - re * 2 - 1, Height - re * 2 - 1, re * 2, re * 2, 0, 90);
                gp.AddArc(0, Height - re * 2 - 1, re * 2, re * 2, 90, 90);
                gp.CloseFigure();
                Region = new System.Drawing.Region(gp);
            }
            catch { }
        }


        private void Refresh_()
        {
            try
            {
                int level;
                string t = TillLink.PillText(out level);
                // An empty pill text hides the pill altogether.
                Visible = t.Length > 0;
                Text = "● " + t;
                // Level 2 shows red, 1 orange and 0 green; any other level shows gray.
                BackColor = level == 2 ? Ui.Red : (level == 1 ? Ui.Orange : (level == 0 ? Ui.Green : Ui.Gray));
                Cursor = TillLink.RestoreAlert != null ? Cursors.Hand : Cursors.Default;
            }
            catch (Exception e) { Store.Log(e); }
        }

        /// <summary>
        /// Shows a pairing code in a message box on the screen's thread.
        /// </summary>
        private void ShowPairCode(string code, string till)
        {
            try
            {
                // BeginInvoke needs a window handle, so a code that arrives before the pill has
                // one is not shown.
                if (!IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    try
                    {
                        BigMsg.Info(FindForm(), L.T("pair_code_msg", code,
                            till.Length > 0 ? till : "?", 2));
                    }
                    catch (Exception e) { Store.Log(e); }
                });
            }
            catch (Exception e) { Store.Log(e); }
        }
    }
}
