/*
 * A modal window for one credit customer. It shows the statement and history on the left, the
 * reminder preview, notes, promise, language and opt-out on the right, and payment and print
 * actions along the bottom. Fill reloads the credit book and repaints every panel. Each handler
 * writes through CreditBookDesk and then calls Fill, so the screen shows what was stored rather
 * than what was typed. TakePayment, Statement and PrintStatement are static, so other screens can
 * call them without this form; here the buttons pass them the customer found once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The shop's side of one credit profile: statement, promise, limits, contact,
    /// and the payment.
    /// </summary>
    public sealed class CreditCustomerForm : Form
    {
        /// <summary>
        /// Shows the form modally over owner and disposes it when the dialog closes; cid is the
        /// customer id that every later lookup uses.
        /// </summary>
        public static void Open(IWin32Window owner, string cid)
        {
            using (var f = new CreditCustomerForm(cid)) f.ShowDialog(owner);
        }

        /// <summary>
        /// Handlers keep only this id and reload the profile through it before each save, so they
        /// never write back a record loaded earlier.
        /// </summary>
        private readonly string _cid;
        private readonly Label _head;
        private readonly ListView _open;
        private readonly ListView _history;
        private readonly TextBox _message;
        private readonly TextBox _note;
        private readonly TextBox _limit;
        private readonly TextBox _terms;
        private readonly TextBox _promiseAmount;
        private readonly DateTimePicker _promiseDay;
        private readonly CheckBox _optOut;
        private readonly ComboBox _lang;
        private readonly Label _err;

        public CreditCustomerForm(string cid)
        {
            _cid = cid;
            Ui.Setup(this, false);
            // c is null when no customer has this id; the title then falls back to the raw id, and
            // the payment and print buttons do nothing.
            var c = Store.FindCustomer(cid);
            Text = L.T("rem_dk_customer") + " — " + (c == null ? cid : c.Name);
            ClientSize = new Size(1000, 690);

            var t = Ui.Table(2, 4);
            Ui.Cols(t, new float[] { -52f, -48f });
            Ui.Rows(t, new float[] { JobUi.Tall ? 60 : 48, -100f, 36f, JobUi.BtnRow });
            t.Padding = new Padding(8);

            _head = Ui.Lbl("", JobUi.Tall ? 10f : 11.5f, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(_head, 0, 0); t.SetColumnSpan(_head, 2);

            // Height for the input and button rows, a few pixels taller than JobUi.Row.
            var hh = JobUi.Row + 6;

            // Statement.
            var st = Ui.Table(3, 7);
            Ui.Cols(st, new float[] { -36f, -34f, -30f });
            Ui.Rows(st, new float[] { 28f, -55f, 28f, -45f, hh, hh, hh });
            st.Controls.Add(JobUi.Lbl(L.T("rem_dk_open_items")), 0, 0);
            // GetControlFromPosition fetches the label that was just added, so it can span all
            // three columns without a local variable.
            st.SetColumnSpan(st.GetControlFromPosition(0, 0), 3);
            _open = JobUi.List(L.T("rem_st_date"), L.T("rem_st_what"), L.T("rem_st_due"), L.T("rem_st_left"));
            st.Controls.Add(_open, 0, 1); st.SetColumnSpan(_open, 3);
            st.Controls.Add(JobUi.Lbl(L.T("rem_dk_history")), 0, 2);
            st.SetColumnSpan(st.GetControlFromPosition(0, 2), 3);
            _history = JobUi.List(L.T("job_dk_when"), L.T("rem_st_what"), L.T("job_dk_by"));
            st.Controls.Add(_history, 0, 3); st.SetColumnSpan(_history, 3);

            // Limits and terms.
            st.Controls.Add(JobUi.Lbl(L.T("rem_dk_limit")), 0, 4);
            // A blank box stands for no limit: SaveLimits stores -1 for it, and Fill blanks the
            // box again when the stored limit is negative.
            _limit = JobUi.Num(""); MainForm.SetCue(_limit, L.T("rem_dk_limit_help"));
            st.Controls.Add(_limit, 1, 4); st.SetColumnSpan(_limit, 2);
            st.Controls.Add(JobUi.Lbl(L.T("rem_dk_terms")), 0, 5);
            // The cue shows the shop-wide Setup.Days beside a blank box; SaveLimits stores -1 for
            // blank and Fill shows a negative Days as blank.
            _terms = JobUi.Num(""); MainForm.SetCue(_terms,
                RemText.F(CreditBookDesk.Words, "rem_dk_terms_help",
                          CreditBookDesk.Setup.Days));
            st.Controls.Add(_terms, 1, 5); st.SetColumnSpan(_terms, 2);
            var lim = JobUi.Btn(L.T("rem_dk_save_limits"), Ui.Orange, delegate { SaveLimits(); });
            st.Controls.Add(lim, 0, 6); st.SetColumnSpan(lim, 3);
            t.Controls.Add(st, 0, 1);

            // Contact and the promise.
            var ct = Ui.Table(3, 7);
            Ui.Cols(ct, new float[] { -36f, -36f, -28f });
            Ui.Rows(ct, new float[] { 28f, -100f, hh, hh, hh, hh, hh });
            ct.Controls.Add(JobUi.Lbl(L.T("rem_dk_message_preview")), 0, 0);
            ct.SetColumnSpan(ct.GetControlFromPosition(0, 0), 3);
            _message = JobUi.Multi("");
            // The text the customer gets — nobody edits it here.
            _message.ReadOnly = true;
            _message.BackColor = Color.White;
            ct.Controls.Add(_message, 0, 1); ct.SetColumnSpan(_message, 3);
            ct.Controls.Add(JobUi.Btn(L.T("rem_dk_send_wa"), Ui.Green,
                delegate { SendWhatsApp(); }), 0, 2);
            _note = JobUi.Box(""); MainForm.SetCue(_note, L.T("rem_dk_add_note"));
            ct.Controls.Add(_note, 1, 2);
            ct.Controls.Add(JobUi.Btn(L.T("rem_dk_save"), Ui.Blue,
                delegate { AddNote(); }), 2, 2);
            ct.Controls.Add(JobUi.Lbl(L.T("rem_dk_promise")), 0, 3);
            // Defaults to a week from today; the format and left-to-right layout are fixed so the
            // date reads the same under right-to-left languages.
            _promiseDay = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                RightToLeft = RightToLeft.No,
                RightToLeftLayout = false,
                Value = Host.Clock.Today.AddDays(7),
                Dock = DockStyle.Fill,
                Font = Ui.F(11f, false),
                Margin = new Padding(3, 7, 3, 3)
            };
            ct.Controls.Add(_promiseDay, 1, 3);
            _promiseAmount = JobUi.Num(""); MainForm.SetCue(_promiseAmount,
                L.T("rem_dk_amount") + " (" + L.T("rem_dk_optional") + ")");
            ct.Controls.Add(_promiseAmount, 2, 3);
            var sp = JobUi.Btn(L.T("rem_dk_save_promise"), Ui.Blue, delegate { Promise(); });
            ct.Controls.Add(sp, 1, 4); ct.SetColumnSpan(sp, 2);
            ct.Controls.Add(JobUi.Lbl(L.T("rem_dk_lang")), 0, 5);
            _lang = JobUi.Combo();
            // One item per Langs entry, in the same order, so the combo index equals the Langs
            // index that Fill and SaveContact rely on; "ar-EG" looks up "rem_dk_lang_ar_EG", and
            // the empty code gets the shop-language label.
            foreach (var code in Langs)
                _lang.Items.Add(code.Length == 0 ? L.T("rem_dk_lang_shop")
                                                 : L.T("rem_dk_lang_" + code.Replace('-', '_')));
            ct.Controls.Add(_lang, 1, 5); ct.SetColumnSpan(_lang, 2);
            _optOut = new CheckBox
            {
                Text = L.T("rem_dk_opt_out"),
                Dock = DockStyle.Fill,
                Font = Ui.F(JobUi.Tall ? 9f : 10f, false)
            };
            ct.Controls.Add(_optOut, 0, 6); ct.SetColumnSpan(_optOut, 2);
            ct.Controls.Add(JobUi.Btn(L.T("rem_dk_save"), Ui.Blue,
                delegate { SaveContact(); }), 2, 6);
            t.Controls.Add(ct, 1, 1);

            _err = Ui.Lbl("", 9.5f, true, ContentAlignment.MiddleLeft);
            _err.ForeColor = Ui.Red;
            t.Controls.Add(_err, 0, 2); t.SetColumnSpan(_err, 2);

            // Actions.
            var actions = Ui.Table(3, 1);
            Ui.Cols(actions, new float[] { -34f, -33f, -33f });
            actions.Controls.Add(JobUi.Btn(L.T("rem_dk_take_payment"), Ui.Green,
                delegate { if (c != null && TakePayment(this, c)) Fill(); }), 0, 0);
            actions.Controls.Add(JobUi.Btn(L.T("rem_dk_statement_print"), Ui.Dark,
                delegate { if (c != null) PrintStatement(this, c); }), 1, 0);
            var close = JobUi.Btn(L.T("close"), Ui.Gray, delegate { Close(); });
            actions.Controls.Add(close, 2, 0);
            t.Controls.Add(actions, 0, 3); t.SetColumnSpan(actions, 2);

            Controls.Add(t);
            // Pressing Escape closes the form through this button.
            CancelButton = close;
            Fill();
        }

        /// <summary>
        /// Order matters because it fixes the combo indexes; index 0, the empty code, is the shop
        /// language and the fallback for any stored code not in this list.
        /// </summary>
        static readonly string[] Langs = { "", "ar-EG", "ar", "en", "hi", "ur", "ml", "bn" };

        /// <summary>
        /// Rebuilds every panel from a freshly loaded book and profile: the header line, the open
        /// items, the history, the reminder preview and the contact and limit fields.
        /// </summary>
        void Fill()
        {
            var s = CreditBookDesk.Setup;
            var book = CreditBookDesk.Load();
            var rec = book.Profile(_cid);
            var acc = CreditBookDesk.AccountOf(_cid, rec, s);
            long limit = rec.LimitOf(s);
            // Overdue, promise and the days-late count appear only when they apply; a negative
            // limit shows the no-limit text instead of an amount.
            _head.Text = acc.Name + "  " + acc.Phone +
                "   ·   " + L.T("rem_col_owed") + " " + CreditBookDesk.MC(acc.Owed) +
                (acc.Overdue > 0 ? "   ·   " + L.T("rem_col_overdue") + " " +
                    CreditBookDesk.M(acc.Overdue) + " (" +
                    RemText.F(CreditBookDesk.Words, "rem_dk_days_late", acc.DaysOverdue) + ")" : "") +
                "   ·   " + (limit < 0 ? L.T("rem_dk_no_limit")
                    : L.T("rem_col_limit") + " " + CreditBookDesk.M(limit)) +
                "   ·   " + RemText.F(CreditBookDesk.Words, "rem_dk_terms_days", rec.DaysOf(s)) +
                (rec.HasPromise ? "   ·   " + L.T("rem_col_promise") + " " +
                    CreditBookDesk.D(Fmt.ParseDate(rec.PromiseDay)) : "");
            _head.ForeColor = acc.Overdue > 0 ? Ui.Red : Ui.Text;

            _open.BeginUpdate(); _open.Items.Clear();
            foreach (var i in acc.Open)
            {
                var it = new ListViewItem(CreditBookDesk.D(i.Dated));
                // Instalment rows show their number; otherwise a row with a plan is a down payment
                // and one without is a plain charge; a receipt number, when present, is appended
                // as " #n".
                it.SubItems.Add((i.Instalment > 0
                        ? RemText.F(CreditBookDesk.Words, "rem_st_instalment_n", i.Instalment)
                        : i.Plan.Length > 0 ? L.T("rem_st_down") : L.T("rem_st_charge")) +
                    (i.Receipt > 0 ? " #" + i.Receipt.ToString(CultureInfo.InvariantCulture) : ""));
                it.SubItems.Add(CreditBookDesk.D(i.Due));
                it.SubItems.Add(CreditBookDesk.M(i.Left));
                // Items already overdue as of today are drawn in red.
                if (i.Overdue(Host.Clock.Today)) it.ForeColor = Ui.Red;
                _open.Items.Add(it);
            }
            _open.EndUpdate();

            _history.BeginUpdate(); _history.Items.Clear();
            foreach (var n in book.NotesOf(_cid))
            {
                // Builds the label from the kind, then the day if set, then the amount except on
                // limit notes, then the text except on reminder notes; a promise note with a day
                // and an amount reads "label date · amount".
                string what = L.T("rem_dk_h_" + n.Kind) +
                    (n.Day.Length > 0 ? " " + CreditBookDesk.D(Fmt.ParseDate(n.Day)) : "") +
                    (n.Amount > 0 && n.Kind != "limit" ? " · " + CreditBookDesk.M(n.Amount) : "") +
                    (n.Text.Length > 0 && n.Kind != "reminder" ? " — " + n.Text : "");
                var it = new ListViewItem(CreditBookDesk.D(n.Moment));
                it.SubItems.Add(what);
                // Notes written by "auto" show a translated label; any other author is shown as
                // stored.
                it.SubItems.Add(n.By == "auto" ? L.T("rem_dk_by_auto") : n.By);
                _history.Items.Add(it);
            }
            _history.EndUpdate();

            // What the reminder would say — the same one the queue produces.
            RemQueueEntry entry = null;
            // Takes the first open queue entry for this customer; if there is none, entry stays
            // null and Message is built without one.
            foreach (var q in book.ToSend(Host.Clock.Today))
                if (q.Customer == _cid && q.State == "open") { entry = q; break; }
            // The preview is empty when nothing is owed, and SendWhatsApp then refuses to send.
            _message.Text = acc.Owed > 0 ? CreditBookDesk.Message(acc, rec, s, entry) : "";

            _optOut.Checked = rec.OptOut;
            // IndexOf returns -1 for a code not in Langs; Math.Max turns that into 0, the shop
            // language.
            _lang.SelectedIndex = Math.Max(0, Array.IndexOf(Langs, rec.Lang));
            // The limit is held in minor units and shown with two decimals and a dot, whatever the
            // machine's culture.
            _limit.Text = rec.Limit < 0 ? ""
                : Money.FromMinor(rec.Limit).ToString("0.00", CultureInfo.InvariantCulture);
            _terms.Text = rec.Days < 0 ? "" : rec.Days.ToString(CultureInfo.InvariantCulture);
        }

        void SendWhatsApp()
        {
            // During quiet time nothing is sent or recorded.
            if (CreditBookDesk.QuietNow) { BigMsg.Info(this, L.T("rem_quiet")); return; }
            var c = Store.FindCustomer(_cid);
            string url = CreditBookDesk.WhatsAppLink(c == null ? "" : c.Phone, _message.Text);
            // A missing phone gives an empty link; both that case and an empty message end here
            // with the same notice.
            if (url.Length == 0 || _message.Text.Length == 0)
            { BigMsg.Info(this, L.T("rem_dk_no_phone")); return; }
            // If the link cannot be opened, nothing is recorded.
            if (!JobDesk.OpenLink(this, url)) return;
            // Recorded as a sent reminder, like one the queue sent.
            var s = CreditBookDesk.Setup;
            var book = CreditBookDesk.Load();
            var rec = book.Profile(_cid);
            // Marks the profile as reminded today over WhatsApp and saves it, then logs a reminder
            // note with today's date and the amount owed at that moment.
            RemRules.Sent(rec, Host.Clock.Today, "whatsapp", null);
            CreditBookDesk.Save(rec);
            CreditBookDesk.Note(_cid, "reminder", "",
                Fmt.Date(Host.Clock.Today), CreditBookDesk.AccountOf(_cid, rec, s).Owed);
            Fill();
        }

        void AddNote()
        {
            // Text that is blank or only whitespace is ignored.
            string text = (_note.Text ?? "").Trim();
            if (text.Length == 0) return;
            CreditBookDesk.Note(_cid, "note", text, "", 0);
            _note.Text = "";
            Fill();
        }

        void Promise()
        {
            // A negative result is treated as bad input; the cue marks the amount as optional.
            long amount = JobUi.Minor(_promiseAmount);
            if (amount < 0) { _err.Text = L.T("rem_dk_bad_amount"); return; }
            // Returns null on success, or otherwise a text key shown translated in the error line;
            // the amount box is cleared only on success, so a rejected entry stays there to be
            // corrected.
            string why = CreditBookDesk.Promise(_cid, Fmt.Date(_promiseDay.Value.Date), amount);
            _err.Text = why == null ? "" : L.T(why);
            if (why == null)
            {
                _promiseAmount.Text = "";
                Fill();
            }
        }

        void SaveContact()
        {
            var book = CreditBookDesk.Load();
            var rec = book.Profile(_cid);
            // The old value is kept so an opt_out note ("1" or "0") is written only when the
            // setting actually changes.
            bool before = rec.OptOut;
            rec.OptOut = _optOut.Checked;
            // Math.Max guards against SelectedIndex being -1 when nothing is selected.
            rec.Lang = Langs[Math.Max(0, _lang.SelectedIndex)];
            CreditBookDesk.Save(rec);
            if (before != rec.OptOut)
                CreditBookDesk.Note(_cid, "opt_out", rec.OptOut ? "1" : "0", "", 0);
            _err.Text = "";
            Fill();
        }

        void SaveLimits()
        {
            // A shop's rule about how much it will lend is the shop's to set.
            if (!Ui.RequireAdmin(this)) return;
            string limitText = (_limit.Text ?? "").Trim();
            string termText = (_terms.Text ?? "").Trim();
            // A blank box saves -1 for no limit; a non-blank entry that JobUi.Minor rejects shows
            // the bad-amount message.
            long limit = limitText.Length == 0 ? -1L : JobUi.Minor(_limit);
            if (limitText.Length > 0 && limit < 0)
            { _err.Text = L.T("rem_dk_bad_amount"); return; }
            int days;
            if (termText.Length == 0) days = -1;
            else if (!int.TryParse(termText, NumberStyles.None, CultureInfo.InvariantCulture, out days)
                     || days > 3650)
            { _err.Text = L.T("rem_invalid"); return; }
            // Saves onto a freshly loaded profile, so changes stored elsewhere since Fill are not
            // overwritten with old values.
            CreditBookDesk.SaveLimits(CreditBookDesk.Load().Profile(_cid), limit, days);
            _err.Text = "";
            Fill();
        }

        /// <summary>
        /// Takes money this customer owes and prints the slip.
        /// </summary>
        public static bool TakePayment(IWin32Window owner, Customer c)
        {
            // Requires the "credit" permission; without it nothing is asked or recorded.
            if (!Ui.Require(owner, "credit")) return false;

            decimal balance = Store.CustomerBalance(c.Id);
            // The suggested amount is the current balance in minor units when it is positive,
            // otherwise 0.
            long? amount = InsUi.AskAmount(owner, L.T("rem_dk_take_payment") + " — " + c.Name,
                L.T("balance") + ": " + Fmt.MoneyCur(balance), balance > 0 ? Money.ToMinor(balance) : 0L);
            // A null amount or tender means the user cancelled, and the method returns false with
            // nothing recorded.
            if (amount == null) return false;
            string tender = InsUi.AskTender(owner, L.T("rem_dk_tender"));
            if (tender == null) return false;

            try
            {
                CreditBookDesk.TakePayment(c, amount.Value, tender, "");
                // The drawer opens only for cash and only when the setting allows it (default
                // true); a drawer error is logged and the slip still prints.
                if (tender == "CASH" && Store.Settings.GetBool("drawer_on_sale", true))
                    try { Drawer.Open(); } catch (Exception e) { Store.Log(e); }
                InsDesk.Print(owner, InsText.PaymentSlip(c.Name, amount.Value, tender,
                    Host.Clock.NowOffset, InsDesk.StateOf(c.Id), InsDesk.Words, InsDesk.D));
                return true;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(owner, ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// The statement as sections.
        /// </summary>
        public static List<TaxSection> Statement(Customer c)
        {
            // Builds from a freshly loaded profile, so the sections match what Fill would show at
            // this moment.
            var s = CreditBookDesk.Setup;
            var rec = CreditBookDesk.Load().Profile(c.Id);
            var acc = CreditBookDesk.AccountOf(c.Id, rec, s);
            return RemText.StatementSections(c.Name, acc, Store.CreditFor(c.Id),
                s.Pay, Host.Clock.Today, CreditBookDesk.Words, CreditBookDesk.DateText);
        }

        /// <summary>
        /// Prints a statement paper.
        /// </summary>
        public static void PrintStatement(IWin32Window owner, Customer c)
        {
            string title = L.T("rem_st_title") + " — " + c.Name;
            // Print errors are logged and shown to the user rather than thrown to the caller.
            try { Receipt.PrintDoc(title, InsDesk.Doc(title, Statement(c))); }
            catch (Exception e)
            {
                Store.Log(e);
                BigMsg.Error(owner, L.T("print_error", e.Message), e);
            }
        }
    }
}
