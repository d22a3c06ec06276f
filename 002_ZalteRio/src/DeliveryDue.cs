/*
 * Edits, shows and audits a delivery promise on an order, and exports promise lists, by wrapping
 * the DeliveryPromises rules with the store's settings, the signed-in user, the clock and the UI.
 * PromiseForm loads an order's promise into a PromisePicker. On save it reads the picker back,
 * applies the change to a cloned order through DeliveryDue.Change, saves the held order and then
 * calls Record. Record appends the order's pending promise changes to the audit file before
 * draining them into the log. The store zone comes from the "store_tz" setting, which PinZone
 * fills once from the computer's zone if it is still blank.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    // Shell side of the delivery promise: the store's time zone, changing a promise on an order,
    // the promise audit file and the list export.
    public static class DeliveryDue
    {
        public static TimeZoneInfo Zone()
        {
            // When there are no settings an empty id is passed, so the choice of zone rests wholly
            // on StoreZone.
            return DeliveryPromises.StoreZone(Store.Settings == null ? "" : Store.Settings.Get("store_tz", ""));
        }

        // First use: where the shop stands only becomes the store's zone if nobody picked one.
        public static void PinZone()
        {
            // Returns at once when there are no settings or a zone id is already stored, so a
            // chosen zone is never overwritten here.
            if (Store.Settings == null || !string.IsNullOrEmpty(Store.Settings.Get("store_tz", "").Trim())) return;
            Store.Settings.Set("store_tz", TimeZoneInfo.Local.Id);
            // A failed save is only logged; the zone stays set in memory for the rest of the
            // session.
            try { Store.Settings.Save(); }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static string Shown(DeliveryPromise p)
        {
            // Formats the promise in the store zone and the UI locale, using the translated words
            // for an all-day promise and for "until".
            return DeliveryPromises.Shown(p, Zone(), L.Locale, L.T("dlv_due_all_day"), L.T("dlv_due_until"));
        }

        // A change that needs a right asks for the level that may already take an order off the books.
        public static bool Change(IWin32Window owner, OrderInfo o, DeliveryPromise next)
        {
            if (o == null) return false;
            // Asks for a right only when NeedsRight says this change on this order needs one; if
            // the user lacks it, the order is left untouched.
            if (DeliveryPromises.NeedsRight(o, next) && !Ui.Require(owner, "held_delete")) return false;
            // The change is stamped with the session user and the current time taken from the host
            // clock.
            DeliveryPromise done = DeliveryPromises.Apply(o, next, Session.Name, Host.Clock.NowOffset);
            // The zone is pinned only when a promise was set, not when one was removed, and only
            // if Apply returned a result.
            if (done != null && next != null) PinZone();
            // True only means the right check passed; it does not say the promise actually
            // changed, which is why PromiseForm.Save compares the old and new Due itself.
            return true;
        }

        // ---------- audit log ----------

        public static string AuditPath { get { return Path.Combine(Store.DataDir, "delivery-audit.txt"); } }

        // Writes the order's pending promise changes to the audit file, then drains them into the log.
        public static void Record(OrderInfo o, string number)
        {
            // Nothing to do for a null order or an empty or missing pending list.
            if (o == null || o.DuePending == null || o.DuePending.Count == 0) return;
            try
            {
                string till = TillLink.TillName ?? "";
                string tillId = "";
                // The till id is read in its own try, so a failure there leaves it empty instead
                // of skipping the audit.
                try { tillId = Events.TillId ?? ""; }
                catch (Exception) { }
                List<PromiseAuditEntry> entries = new List<PromiseAuditEntry>();
                // Each pending change becomes one entry carrying the order number, the order's
                // time and the till name and id.
                foreach (PromiseChange c in o.DuePending) entries.Add(PromiseAuditEntry.Of(c, number, o.At, till, tillId));
                PromiseAuditFile.Append(AuditPath, entries);
                // This drain runs only after Append returns, so if the file write throws, the
                // pending changes stay on the order and the outer catch logs the failure.
                foreach (PromiseChange c in DeliveryPromises.TakePending(o)) Store.Log(DeliveryPromises.AuditLine("#" + number, c));
            }
            catch (Exception ex) { Store.Log("delivery: the promise audit could not be written for order #" + number + ": " + ex.Message); }
        }

        /// <summary>
        /// Held orders are audited under their held number, written with invariant digits.
        /// </summary>
        public static void Record(HeldOrder h) { if (h != null) Record(h.Order, h.No.ToString(Fmt.Inv)); }

        public static void Record(Sale s)
        {
            if (s == null || s.Order == null) return;
            // A sale uses its own number, or its receipt number when that number is blank.
            Record(s.Order, Fmt.IsBlank(s.Number) ? s.ReceiptNo.ToString(Fmt.Inv) : s.Number);
        }

        public static List<PromiseAuditEntry> AuditAll()
        {
            // Entries come back in the order Sorted gives; any read failure is logged and yields
            // an empty list, not an exception.
            try { return PromiseAuditFile.Sorted(PromiseAuditFile.Read(AuditPath)); }
            catch (Exception ex) { Store.Log(ex); return new List<PromiseAuditEntry>(); }
        }

        public static void WriteAuditCsv(string path, IEnumerable<PromiseAuditEntry> list)
        {
            // Written with a UTF-8 byte order mark, the same encoding the list export uses.
            File.WriteAllText(path, PromiseAuditFile.Csv(list), new UTF8Encoding(true));
        }

        // ---------- list (screen and export) ----------

        public static string Csv(IEnumerable<HeldOrder> held)
        {
            // Builds a header row from CsvColumns, then one row per entry from Rows, using CRLF
            // line ends.
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Join(",", DeliveryPromises.CsvColumns)).Append("\r\n");
            // Rows gets the current time, the store zone and the locale, so the same orders can
            // export differently as time passes.
            foreach (string[] r in DeliveryPromises.Rows(held, Host.Clock.NowOffset, Zone(), L.Locale, L.T("dlv_due_all_day")))
            {
                List<string> cells = new List<string>();
                foreach (string c in r) cells.Add(Quote(c));
                sb.Append(string.Join(",", cells.ToArray())).Append("\r\n");
            }
            return sb.ToString();
        }

        internal static string Quote(string s)
        {
            s = SalesExport.Cell(s);
            // A cell is quoted only if it holds a comma, a quote or a line break, and inner quotes
            // are doubled: say "hi", ok becomes "say ""hi"", ok", while abc stays abc.
            return s.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        public static void WriteCsv(string path, IEnumerable<HeldOrder> held)
        {
            File.WriteAllText(path, Csv(held), new UTF8Encoding(true)); // bom -> Excel opens arabic
        }
    }

    // Day, from and until picker for a delivery promise; an unchecked day means no promise.
    public class PromisePicker : TableLayoutPanel
    {
        private readonly DateTimePicker _day = new DateTimePicker();
        private readonly DateTimePicker _from = new DateTimePicker();
        private readonly DateTimePicker _until = new DateTimePicker();
        private readonly Label _info = new Label();
        /// <summary>
        /// Set while Load changes several pickers, so their ValueChanged events don't revalidate
        /// half-loaded values.
        /// </summary>
        private bool _loading;

        public PromisePicker()
        {
            // Six columns: day, a label, from, a label, until, and a last percent column; the
            // second row is the status line spanning all six.
            ColumnCount = 6;
            RowCount = 2;
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _day.Format = DateTimePickerFormat.Custom;
            _day.CustomFormat = "dd/MM/yyyy";
            _day.ShowCheckBox = true;
            _day.Checked = false;
            // Both time pickers show hours and minutes with spin buttons and start unchecked, so a
            // fresh picker means no promise.
            foreach (DateTimePicker p in new DateTimePicker[] { _from, _until })
            {
                p.Format = DateTimePickerFormat.Custom;
                p.CustomFormat = "HH:mm";
                p.ShowUpDown = true;
                p.ShowCheckBox = true;
                p.Checked = false;
            }
            foreach (DateTimePicker p in new DateTimePicker[] { _day, _from, _until })
            {
                p.Dock = DockStyle.Fill;
                p.Font = Ui.F(12);
                // Dates and times stay left to right even when the form is laid out right to left.
                p.RightToLeft = RightToLeft.No;
                p.RightToLeftLayout = false;
                p.ValueChanged += delegate { Changed(); };
            }
            // Default values of today from 13:00 to 15:00 only appear once the user ticks a box;
            // all three start unchecked.
            DateTime today = Host.Clock.Now.Date;
            _day.Value = today;
            _from.Value = today.AddHours(13);
            _until.Value = today.AddHours(15);

            Controls.Add(_day, 0, 0);
            Controls.Add(Ui.Lbl(L.T("dlv_due_time"), 10.5f, true, ContentAlignment.MiddleCenter), 1, 0);
            Controls.Add(_from, 2, 0);
            Controls.Add(Ui.Lbl(L.T("dlv_due_until"), 10.5f, true, ContentAlignment.MiddleCenter), 3, 0);
            Controls.Add(_until, 4, 0);
            _info.Dock = DockStyle.Fill;
            _info.Font = Ui.F(10, true);
            _info.ForeColor = Ui.Gray;
            _info.TextAlign = ContentAlignment.MiddleLeft;
            _info.AutoEllipsis = true;
            Controls.Add(_info, 0, 1);
            SetColumnSpan(_info, 6);
            // Fills the status line once for the starting state.
            Changed();
        }

        public void Load(DeliveryPromise p)
        {
            _loading = true;
            try
            {
                DateTime day;
                // A missing promise or a day that TryDay can't read clears all three boxes.
                if (p == null || !DeliveryPromises.TryDay(p.Day, out day))
                {
                    _day.Checked = false;
                    _from.Checked = false;
                    _until.Checked = false;
                }
                else
                {
                    _day.Value = day;
                    _day.Checked = true;
                    int m;
                    // TryHm gives minutes after midnight, so a result of 810 puts the from picker
                    // at 13:30 on the promise day.
                    if (DeliveryPromises.TryHm(p.Time, out m)) { _from.Value = day.AddMinutes(m); _from.Checked = true; }
                    else _from.Checked = false;
                    if (DeliveryPromises.TryHm(p.Until, out m)) { _until.Value = day.AddMinutes(m); _until.Checked = true; }
                    else _until.Checked = false;
                }
            }
            finally { _loading = false; }
            // Runs once after loading to refresh the enabled states and the status text.
            Changed();
        }

        // No date at all reads as "do not say" and is happy to remove an existing promise.
        public bool TryGet(out DeliveryPromise p, out string error)
        {
            p = null;
            error = "";
            // With no day checked it returns success and a null promise, whatever the time boxes
            // hold.
            if (!_day.Checked) return true;
            string f = _from.Checked ? _from.Value.ToString("HH:mm", Fmt.Inv) : "";
            // An until time counts only when a from time is also set.
            string u = _from.Checked && _until.Checked ? _until.Value.ToString("HH:mm", Fmt.Inv) : "";
            string code, detail;
            p = DeliveryPromises.Make(_day.Value.Date, f, u, DeliveryDue.Zone(), out code, out detail);
            // On failure the error is the translated text for the code Make returned, filled with
            // its detail.
            if (p == null) { error = L.T(code, detail); return false; }
            return true;
        }

        private void Changed()
        {
            // Skipped while Load is running; Load calls it once at the end.
            if (_loading) return;
            _from.Enabled = _day.Checked;
            // These enabled rules match TryGet: times need a day, and until needs a from time.
            _until.Enabled = _day.Checked && _from.Checked;
            DeliveryPromise p;
            string err;
            if (!TryGet(out p, out err)) { _info.ForeColor = Ui.Red; _info.Text = "⚠ " + err; return; }
            _info.ForeColor = Ui.Gray;
            if (p == null) { _info.Text = L.T("dlv_due_none"); return; }
            string text = DeliveryDue.Shown(p);
            // A repeated promise adds a note built from p.Off.
            if (p.Repeated) text += "  ·  " + L.T("dlv_due_note_repeated", p.Off);
            _info.ForeColor = Ui.GreenText; // colour and word: colour alone carries nothing for green/red-blind hands
            _info.Text = "✓ " + text + "  ·  " + L.T("dlv_due_hint");
        }
    }

    // Edits the delivery promise of a held order.
    public class PromiseForm : Form
    {
        private readonly HeldOrder _h;
        /// <summary>
        /// Set only after the held order was saved successfully, so Edit returns true only then.
        /// </summary>
        public bool Saved;

        public static bool Edit(IWin32Window owner, HeldOrder h)
        {
            if (h == null || h.Order == null) return false;
            // The dialog is disposed when Edit returns, and the result is read before that.
            using (PromiseForm f = new PromiseForm(h))
            {
                f.ShowDialog(owner);
                return f.Saved;
            }
        }

        private readonly PromisePicker _pick = new PromisePicker();
        private readonly Label _err = new Label();

        public PromiseForm(HeldOrder h)
        {
            _h = h;
            Ui.Setup(this, false);
            Text = L.T("dlv_due");
            BackColor = Ui.Panel;
            ClientSize = new Size(760, 300);
            Padding = new Padding(12);

            TableLayoutPanel panel = Ui.Table(1, 5);
            Ui.Rows(panel, 40, 40, 84, 32, 60);
            OrderInfo o = h.Order;
            // The header shows the held number, the order's name or, if that is empty, the held
            // customer name, and the phone only when there is one.
            panel.Controls.Add(Ui.Lbl("#" + h.No.ToString(Fmt.Inv) + "  ·  " + (o.Name.Length > 0 ? o.Name : h.CustomerName) + (o.Phone.Length > 0 ? "  ·  " + o.Phone : ""), 13, true, ContentAlignment.MiddleLeft), 0, 0);
            Label now = Ui.Lbl(L.T("dlv_due") + ": " + (o.Due == null ? L.T("dlv_due_none") : DeliveryDue.Shown(o.Due)), 11, false, ContentAlignment.MiddleLeft);
            now.ForeColor = Ui.Gray;
            panel.Controls.Add(now, 0, 1);
            panel.Controls.Add(_pick, 0, 2);
            // Loads the current promise so the picker starts from it.
            _pick.Load(o.Due);
            _err.Dock = DockStyle.Fill;
            _err.ForeColor = Ui.Red;
            _err.Font = Ui.F(10, true);
            panel.Controls.Add(_err, 0, 3);

            TableLayoutPanel bar = Ui.Table(3, 1);
            Ui.Cols(bar, -40, -30, -30);
            Button save = Ui.Btn(L.T("save"), 13, Ui.Green, Color.White, delegate { Save(); });
            save.Dock = DockStyle.Fill;
            bar.Controls.Add(save, 0, 0);
            Button hist = Ui.Btn(L.T("dlv_due_history"), 12, Ui.Blue, Color.White, delegate { PromiseHistoryForm.Open(this, _h); });
            hist.Dock = DockStyle.Fill;
            bar.Controls.Add(hist, 1, 0);
            Button cancel = Ui.Btn(L.T("cancel"), 13, Ui.Gray, Color.White, delegate { Close(); });
            cancel.Dock = DockStyle.Fill;
            bar.Controls.Add(cancel, 2, 0);
            CancelButton = cancel;
            panel.Controls.Add(bar, 0, 4);
            Controls.Add(panel);
            Ui.FitToScreen(this);
        }

        public PromisePicker Picker { get { return _pick; } }

        public void Save()
        {
            DeliveryPromise p;
            string err;
            // An invalid entry shows the picker's error and keeps the form open.
            if (!_pick.TryGet(out p, out err)) { _err.Text = err; return; }
            OrderInfo draft = _h.Order.Clone(); // changed on a copy, so a refused change leaves the held order as it was
            if (!DeliveryDue.Change(this, draft, p)) { _err.Text = L.T("dlv_due_no_right"); return; }
            // An unchanged promise closes the form without saving or auditing.
            if (DeliveryPromises.Same(_h.Order.Due, draft.Due)) { Close(); return; }
            _h.Order = draft;
            try { Store.SaveHeld(_h); Saved = true; }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); return; }
            // Audited only after the save succeeded; Record writes whatever changes the new order
            // has pending.
            DeliveryDue.Record(_h);
            Close();
        }
    }
}
