using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace ZalteRio
{
    // =====================================================================
    //  PAYMENT QR - a static code the customer scans with their banking
    //  app. It is NOT automatic payment confirmation: the sale is still
    //  completed by the same Cash / Card / Credit buttons. We store only
    //  the image.
    // =====================================================================
    public static class PayQr
    {
        /// <summary>
        /// The image is loaded once and cached; _tried stays true even when the file is missing or
        /// fails to load, so the disk is not probed again until Reset.
        /// </summary>
        private static Image _img;
        private static bool _tried;

        public static string Path_
        {
            get { return System.IO.Path.Combine(Store.DataDir, "payqr.png"); }
        }

        public static Image Image
        {
            get
            {
                // Not locked: two threads reading this at once could both load the file, and one
                // of the bitmaps would be dropped without being disposed.
                if (!_tried)
                {
                    _tried = true;
                    try
                    {
                        if (File.Exists(Path_))
                        {
                            using (Image src = Image.FromFile(Path_))
                            {
                                // Copy, so the file is not locked while the
                                // idle screen is up.
                                _img = new Bitmap(src);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Store.Log(ex);
                        // A failed load leaves the image null, so Enabled reports false rather
                        // than throwing.
                        _img = null;
                    }
                }
                return _img;
            }
        }

        /// <summary>True when turned on AND an image exists.</summary>
        public static bool Enabled
        {
            // Reading Image here triggers the one-time load, so checking Enabled can touch the
            // disk the first time it runs.
            get { return Store.Feature("feat_pay_qr") && Image != null; }
        }

        /// <summary>The tenant's caption, or the default.</summary>
        public static string Label
        {
            get
            {
                string s = Store.Settings.Get("pay_qr_label", "").Trim();
                // A blank or whitespace-only caption falls back to the translated default text.
                return s.Length > 0 ? s : L.T("pay_qr_default");
            }
        }

        public static void Reset()
        {
            _tried = false;
            // The cached bitmap is disposed here, so any caller still holding the old Image must
            // not draw it after a Reset.
            if (_img != null) { _img.Dispose(); _img = null; }
        }

        public static void SetFrom(string file)
        {
            // Keep a PNG copy in the data folder (same pattern as the logo).
            using (Image src = Image.FromFile(file))
            using (Bitmap copy = new Bitmap(src))
            {
                // Image.Save overwrites any existing file at this path; saving as PNG is what
                // keeps the file at the fixed payqr.png name.
                copy.Save(Path_, System.Drawing.Imaging.ImageFormat.Png);
            }
            // Reset after saving so the next read of Image loads the new file rather than
            // returning the old cached bitmap.
            Reset();
        }

        public static void Remove()
        {
            // Reset comes before the delete so the cached bitmap is disposed and the data-folder
            // copy can be removed.
            Reset();
            try { if (File.Exists(Path_)) File.Delete(Path_); }
            catch (Exception ex) { Store.Log(ex); }
        }
    }

    // =====================================================================
    //  SHIFTS / Z-REPORT
    // =====================================================================
    public static class Shifts
    {
        /// <summary>
        /// This prefix marks an instalment line's extra trailing field in the shift file.
        /// </summary>
        public const string InsTag = "ins:";

        private static string PathFile
        {
            get { return System.IO.Path.Combine(Store.DataDir, "shifts.tsv"); }
        }

        private static void Append(string type, decimal amount, string note, decimal expected)
        {
            Append(type, amount, note, expected, "");
        }

        private static void Append(string type, decimal amount, string note, decimal expected,
                                  string staffEntry)
        {
            DateTimeOffset at;
            // Events.Take gives the line both its timestamp and the stamp written with it, so the
            // two always come from the same call.
            Stamp st = Events.Take(out at);
            string line = Tsv.ShiftLine(Events.Local(at), type, Session.Name, amount, note,
                expected, st, staffEntry);
            // Every shift event is appended and never rewritten; the current shift and its totals
            // are rebuilt by reading the whole file back.
            DurableFiles.Append(PathFile, line);
        }

        /// <summary>The cash-OUT path for a staff advance; the line carries
        /// the staff entry id.
        ///
        /// Cloud: refused. Staff advances are handled by the web app.</summary>
        public static void CashOutStaff(decimal amount, string note, string entryId)
        {
            if (Store.CloudMode)
                throw new InvalidOperationException(
                    "cloud mode: staff advances are the web app's");
            // The expected field is written as zero because only CLOSE lines carry an expected
            // figure.
            Append("OUT", amount, note, 0m, entryId);
        }

        /// <summary>A cash-IN or cash-OUT tagged as instalment money
        /// (<c>ins:…</c>). The tag is the specific kind of money.</summary>
        public static void CashMoveIns(bool cashIn, decimal amount, string note, string tag)
        {
            if (Store.CloudMode)
                throw new InvalidOperationException("cloud mode: instalments are the web app's");
            DateTimeOffset at;
            Stamp st = Events.Take(out at);
            string line = Tsv.ShiftLine(Events.Local(at), cashIn ? "IN" : "OUT", Session.Name,
                amount, note, 0m, st);
            // Drop the line end and append the tag as an extra field.
            string body = line.Substring(0, line.Length - 2) + "\t" + InsTag + Tsv.Clean(tag) + "\r\n";
            DurableFiles.Append(PathFile, body);
        }

        private static List<string[]> Rows()
        {
            // With no shift file yet, the result is an empty list, so there is no current shift.
            if (!File.Exists(PathFile)) return new List<string[]>();
            return ShiftMath.Rows(File.ReadAllLines(PathFile, Encoding.UTF8));
        }

        public static ShiftInfo Current()
        {
            if (Store.CloudMode)
                return CloudLink.Shift != null && !CloudLink.Shift.IsClosed
                    ? CloudLink.Shift.Info()
                    : null;
            return ShiftMath.Current(Rows());
        }

        public static void Open(decimal floatAmount)
        {
            if (Store.CloudMode)
            {
                if (CloudLink.ReadOnly)
                    throw new CloudException(409, "readonly", CT.T("need_paid"), CT.T("need_paid"), null);
                // When offline, the open is queued without a request and CloudLink.Shift is not
                // set, so Current() still returns null until the queue is replayed.
                if (CloudOffline.MustQueue)   // no network - queue before the first attempt
                { CloudOffline.QueueShiftOpen(floatAmount, null); return; }
                try { CloudLink.Shift = CloudLink.Call(() => CloudLink.Api.ShiftOpen(floatAmount)); }
                catch (CloudException ex)
                {
                    // Network and server-side failures are queued with the request that was
                    // already sent; any other error, such as a validation refusal, reaches the
                    // caller.
                    if (ex.Network || ex.ServerSide)
                        CloudOffline.QueueShiftOpen(floatAmount, CloudLink.Api.LastRequest);
                    else throw;
                }
                return;
            }
            // The float is stored as the OPEN line's amount; expected is zero on OPEN.
            Append("OPEN", floatAmount, "", 0m);
        }
        public static void CashIn(decimal amount, string note)
        {
            // Added/removed by hand, so this IS cash in the drawer.
            if (Store.CloudMode) { CloudMove(true, amount, note); return; }
            Append("IN", amount, note, 0m);
        }
        public static void CashOut(decimal amount, string note)
        {
            if (Store.CloudMode) { CloudMove(false, amount, note); return; }
            Append("OUT", amount, note, 0m);
        }

        /// <summary>Cloud: cash IN/OUT is added on the shift's own server row.
        /// Offline: queued (deferred server call); any other refusal is
        /// thrown to the caller.</summary>
        private static void CloudMove(bool cashIn, decimal amount, string note)
        {
            CloudShift cs = CloudLink.Shift;
            // A cash move needs an open cloud shift, because it is posted against that shift's id.
            if (cs == null) throw new InvalidOperationException(L.T("shift_none"));
            if (CloudLink.ReadOnly)
                throw new CloudException(409, "readonly", CT.T("need_paid"), CT.T("need_paid"), null);
            if (CloudOffline.MustQueue)   // no network - queue before the first attempt
            { CloudOffline.QueueCash(cashIn, amount, note, null); return; }
            try { CloudLink.Call(() => (Dictionary<string, object>)CloudLink.Api.ShiftCash(cs.Id, cashIn, amount, note)); }
            catch (CloudException ex)
            {
                if (ex.Network || ex.ServerSide)
                { CloudOffline.QueueCash(cashIn, amount, note, CloudLink.Api.LastRequest); return; }
                throw;
            }
            // Refresh the shift from the server so the shift screen's own
            // summary (and the X/Z) carry the updated totals.
            // Best-effort: the money already landed server-side.
            try { CloudLink.Shift = CloudLink.Call(() => CloudLink.Api.ShiftGet(cs.Id)); }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void Close(decimal counted, decimal expected)
        {
            if (Store.CloudMode)
            {
                CloudShift cs = CloudLink.Shift;
                if (cs == null) throw new InvalidOperationException(L.T("shift_none"));
                if (CloudLink.ReadOnly)
                    throw new CloudException(409, "readonly", CT.T("need_paid"), CT.T("need_paid"), null);
                // The flag is cleared first so that a successful close, or a refused one, never
                // leaves a stale provisional mark from an earlier close.
                LastCloseOffline = false;
                if (CloudOffline.MustQueue)   // no network - queue before the first attempt
                { CloudOffline.QueueShiftClose(counted, null); LastCloseOffline = true; return; }
                try { CloudLink.Call(() => CloudLink.Api.ShiftClose(cs.Id, counted)); }
                catch (CloudException ex)
                {
                    if (ex.Network || ex.ServerSide)
                    { CloudOffline.QueueShiftClose(counted, CloudLink.Api.LastRequest); LastCloseOffline = true; return; }
                    throw;
                }
                // The cached shift is cleared only after the server accepts the close; a queued
                // close keeps it.
                _closedShift = cs;
                CloudLink.Shift = null;
                return;
            }
            // Locally, the counted cash goes in the amount field and the caller's expected figure
            // is stored next to it, so the difference can be worked out later.
            Append("CLOSE", counted, "", expected);
        }

        /// <summary>Set when the last cloud close was only queued (no network at close time) -
        /// the Z-report then marks itself provisional.</summary>
        public static bool LastCloseOffline;

        /// <summary>The cloud shift as cached just before its online close, for the closing Z.</summary>
        private static CloudShift _closedShift;

        /// <summary>
        /// Make sure somebody can be sold to: if no shift is open, ask for the
        /// starting float. Returns false if the cashier walked away.
        /// </summary>
        public static bool EnsureOpen(IWin32Window owner)
        {
            if (Current() != null) return true;
            var f = NumPad.Ask(owner, L.T("shift_open_float"), L.T("shift_open_hint"),
                               true, new decimal[] { 50m, 100m, 200m, 500m }, 0m);
            // A null result means the cashier cancelled the pad, so nothing is opened.
            if (f == null) return false;
            try { Open(f.Value); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(owner, ex.Message, ex);
                return false;
            }
            return true;
        }

        public static ShiftSummary Summarize(ShiftInfo shift)
        {
            return Summarize(shift, true);
        }

        /// <summary>
        /// <c>thisTillOnly</c> limits the drawer figures to this till's own
        /// sales when several tills are in use.
        /// </summary>
        public static ShiftSummary Summarize(ShiftInfo shift, bool thisTillOnly)
        {
            DateTime now = Host.Clock.Now;

            // ---- Cloud: the drawer is the cloud shift already aggregated
            // on the server. The summary is built from those totals; local
            // files are NOT read.
            if (Store.CloudMode)
            {
                CloudShift cs = CloudLink.Shift;
                // With no cloud shift there is an empty summary; if no shift was passed either, a
                // blank ShiftInfo is used, so the report still has a Shift to read.
                if (cs == null) return new ShiftSummary { Shift = shift ?? new ShiftInfo(), End = now };
                // Offline: keep the last online totals.
                if (CloudOffline.MustQueue) return cs.Summary(now);
                // Refresh (a network failure keeps the last totals).
                try
                {
                    CloudShift fresh = CloudLink.Call(() => CloudLink.Api.ShiftGet(cs.Id));
                    if (fresh != null)
                    {
                        // A closed shift is still summarised, but it is not cached as the live
                        // shift.
                        if (!fresh.IsClosed) CloudLink.Shift = fresh;
                        cs = fresh;
                    }
                }
                catch (CloudException ex) { if (!ex.Network && !ex.ServerSide) throw; }
                return cs.Summary(now);
            }

            // Without a shift, the day starts at midnight today.
            DateTime from = shift != null ? shift.Start : now.Date;
            bool multi = Store.Settings.Get("till_mode", "single") != "single";
            // Per-till Z: with several tills, MY total counts only lines THIS
            // till rang; single-till mode keeps every line.
            string tillName = thisTillOnly && multi ? TillLink.TillName : null;
            string myId = null;
            if (tillName != null)
                try { myId = Events.TillId; } catch (Exception ex) { Store.Log(ex); }

            // Delivery: a driver's handed-over money counts in the drawer.
            // Unreadable file = blank, never a wrong number.
            List<DriverSettlement> sdone = null;
            try
            {
                if (File.Exists(DeliveryStore.SettlementsPath))
                    sdone = DeliveryStore.LoadSettlements();
            }
            catch (Exception ex) { Store.Log(ex); }

            return ShiftMath.Summarize(shift,
                Store.LoadSales(from.Date, now.Date),
                Store.LoadCredit(), Rows(), now, Session.Name, tillName, myId, sdone);
        }

        public static Receipt.DocModel Report(ShiftSummary s, bool closing, decimal counted)
        {
            Receipt.DocModel d = new Receipt.DocModel();
            d.Title = closing ? L.T("z_report") : L.T("x_report");
            d.Subtitle = L.T("shift_of", s.Shift.Cashier) + "  " +
                Fmt.Ltr(Fmt.DateTimeShown(s.Shift.Start) + " → " +
                        s.End.ToString("HH:mm", Fmt.Inv));
            // Offline in cloud mode, the report marks itself provisional. For a Z this also
            // happens when the last close was only queued.
            if (Store.CloudMode && (CloudOffline.MustQueue || (closing && LastCloseOffline)))
                d.Subtitle += "\n" + CT.T(closing ? "z_provisional" : "x_provisional");
            d.HeaderLeft = L.T("st_desc");
            d.HeaderRight = L.T("amount");

            Row(d, L.T("receipts"), s.Receipts.ToString(Fmt.Inv), false);
            Row(d, L.T("items_sold"), Fmt.Qty(s.Items), false);
            Row(d, L.T("sales_total"), Fmt.Money(s.Sales), true);
            Row(d, "  " + L.T("cash_part"), Fmt.Money(s.CashSales), false);
            Row(d, "  " + L.T("card_part"), Fmt.Money(s.CardSales), false);
            // The electronic side, split by kind. This block only appears
            // when there is something to split.
            if (s.CardTerminal != 0m || s.CardQr != 0m || s.CardTerminalCount != 0 || s.CardQrCount != 0)
                foreach (string[] pr in ShiftMath.CardRows(s))
                    Row(d, "      " + L.T(pr[0]) + " · " + L.T("z_card_count", pr[2]), pr[1], false);
            Row(d, "  " + L.T("credit"), Fmt.Money(s.CreditSales), false);
            if (s.Discounts != 0m) Row(d, L.T("discounts"), Fmt.Money(s.Discounts), false);
            // Refunds are printed with a leading minus, next to the count of returns.
            if (s.Returns > 0) Row(d, L.T("returns") + ": " + s.Returns.ToString(Fmt.Inv), "- " + Fmt.Money(s.Refunds), false);
            if (s.Voids > 0) Row(d, L.T("voids"), s.Voids.ToString(Fmt.Inv), false);
            if (s.Service != 0m) Row(d, L.T("service_total"), Fmt.Money(s.Service), false);
            if (s.Vat != 0m) Row(d, L.T("vat_total"), Fmt.Money(s.Vat), false);
            if (s.CreditPayments != 0m) Row(d, L.T("credit_payments"), Fmt.Money(s.CreditPayments), false);

            // Instalments this shift. In cloud mode the figures are the
            // shift's own server totals; local mode reads the local files.
            CloudShift cloudShift = CloudLink.Shift ?? (closing ? _closedShift : null);
            if (!Store.CloudMode)
            {
                // Amounts are held in minor units and turned back into money for printing.
                foreach (var kv in InsDesk.ShiftTotals(s.Shift.Start, s.End).Rows())
                    Row(d, L.T(kv.Key), Fmt.Money(Money.FromMinor(kv.Value)), false);
            }
            else if (cloudShift != null)
                foreach (var kv in cloudShift.Ins.Rows())
                    Row(d, L.T(kv.Key), Fmt.Money(Money.FromMinor(kv.Value)), false);

            // The drawer maths.
            Row(d, L.T("shift_float"), Fmt.Money(s.Shift.Float), false);
            // Each movement is read by position: 0 is the time, 1 is IN or OUT, 2 is the amount
            // already formatted, and 3 is the note, which may be empty.
            foreach (string[] mv in s.Movements)
                Row(d, mv[0] + "  " + (mv[1] == "IN" ? L.T("cash_in") : L.T("cash_out"))
                    + (mv[3].Length > 0 ? " - " + mv[3] : ""),
                    (mv[1] == "IN" ? "+ " : "- ") + mv[2], false);
            // Delivery handover counts in the drawer itself:
            // driver pay leaves it, handed-over cash joins it.
            if (s.DriverCash != 0m) Row(d, L.T("dlv_z_drivers"), "- " + Fmt.Money(s.DriverCash), false);
            if (s.DriverIn != 0m) Row(d, L.T("dlv_z_handed"), "+ " + Fmt.Money(s.DriverIn), false);
            Row(d, L.T("cash_expected"), Fmt.Money(s.Expected), true);

            if (closing)
            {
                Row(d, L.T("cash_counted"), Fmt.Money(counted), true);
                // A positive diff means more cash was counted than expected; for example, 105
                // counted against 100 expected gives +5.
                decimal diff = counted - s.Expected;
                d.TotalLabel = L.T("cash_diff");
                // The plus sign is added only for a surplus; a shortfall takes its minus sign from
                // the formatter.
                d.TotalValue = (diff > 0 ? "+" : "") + Fmt.MoneyCur(diff);
                // The cashier's signature prints on the closing Z only.
                d.Signature = true;
            }
            else
            {
                d.TotalLabel = L.T("cash_expected");
                d.TotalValue = Fmt.MoneyCur(s.Expected);
            }

            // ---- per-till Z: every known till's day total. The DRAWER above
            // stays this cashier's; "All tills" is the whole day's selling.
            if (s.OtherTills)
            {
                Row(d, "", "", false);
                Row(d, L.T("z_all_tills"), "", true);
                foreach (TillTotal t in s.Tills)
                {
                    // An empty till name stands for this till.
                    string nm = t.Name.Length == 0 ? L.T("z_this_till")
                        : L.T("z_till", t.Name);
                    Row(d, L.T("z_till_line", nm, t.Receipts), Fmt.Money(t.Sales), true);
                    Row(d, "  " + L.T("cash_part") + " / " + L.T("card_part") + " / "
                        + L.T("credit"), Fmt.Money(t.Cash) + " / " + Fmt.Money(t.Card)
                        + " / " + Fmt.Money(t.Credit), false);
                }
                decimal allSales = 0m;
                foreach (TillTotal t in s.Tills) allSales += t.Sales;
                Row(d, L.T("z_all_total"), Fmt.Money(allSales), true);
                // The drawer figures above cover only this till's cash.
                Row(d, L.T("z_other_drawers"), "", false);
            }
            return d;
        }

        private static void Row(Receipt.DocModel d, string left, string right, bool bold)
        {
            Receipt.DocRow r = new Receipt.DocRow();
            r.Left = left; r.Right = right; r.Bold = bold;
            d.Rows.Add(r);
        }
    }

    // =====================================================================
    //  SHIFT SCREEN - open, cash in/out, X report, close with Z report.
    // =====================================================================
    public class ShiftForm : Form
    {
        private readonly ListView _out;
        private readonly Label _status;
        private readonly Button _openBtn, _closeBtn;
        public ShiftForm()
        {
            Ui.Setup(this, false);
            Text = L.T("shift");
            BackColor = Ui.Panel;
            ClientSize = new Size(720, 560);
            Padding = new Padding(14);

            TableLayoutPanel root = Ui.Table(1, 3);
            Ui.Rows(root, 90f, 0f, -100f);

            _status = Ui.Lbl("", 13f, true, ContentAlignment.MiddleLeft);
            _status.BackColor = Ui.Bg;
            _status.Padding = new Padding(12, 6, 12, 6);
            root.Controls.Add(_status, 0, 0);

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Fill;
            bar.AutoSize = true;
            bar.Margin = new Padding(0, 8, 0, 8);
            bar.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            _openBtn = Btn(L.T("shift_open"), Ui.Green, delegate
            {
                // The screen is refreshed only when a shift is actually open afterwards.
                if (Shifts.EnsureOpen(this)) Refresh_();
            });
            bar.Controls.Add(_openBtn);
            bar.Controls.Add(Btn(L.T("cash_in"), Ui.Blue, delegate { Move(true); }));
            bar.Controls.Add(Btn(L.T("cash_out"), Ui.Orange, delegate { Move(false); }));
            bar.Controls.Add(Btn(L.T("x_report"), Ui.Gray, delegate { PrintX(); }));
            _closeBtn = Btn(L.T("shift_close"), Ui.Red, delegate { CloseShift(); });
            bar.Controls.Add(_closeBtn);
            bar.Controls.Add(Btn(L.T("close"), Ui.Dark, delegate { Close(); }));
            root.Controls.Add(bar, 0, 1);

            _out = Ui.BigList(12f, 30);
            _out.Columns.Add(L.T("st_desc"), 420);
            _out.Columns.Add(L.T("amount"), 180, HorizontalAlignment.Center);
            root.Controls.Add(_out, 0, 2);

            Controls.Add(root);
            Refresh_();
        }

        private Button Btn(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, 12f, c, Color.White, click);
            b.Size = new Size(160, 54);
            return b;
        }

        private void Refresh_()
        {
            ShiftInfo sh = Shifts.Current();
            _openBtn.Enabled = sh == null;
            _closeBtn.Enabled = sh != null;
            if (sh == null)
            {
                _status.Text = L.T("shift_none");
                _out.Items.Clear();
                return;
            }
            ShiftSummary s = Shifts.Summarize(sh);
            _status.Text = L.T("shift_open_since", sh.Cashier,
                Fmt.Ltr(Fmt.DateTimeShown(sh.Start)), Fmt.MoneyCur(sh.Float));
            _out.BeginUpdate();
            _out.Items.Clear();
            foreach (Receipt.DocRow r in Shifts.Report(s, false, 0m).Rows)
            {
                ListViewItem li = new ListViewItem(r.Left.Trim());
                li.SubItems.Add(r.Right);
                if (r.Bold)
                {
                    li.Font = Ui.F(12f, true);
                    li.BackColor = Ui.Bg;
                }
                _out.Items.Add(li);
            }
            _out.EndUpdate();
        }

        private void Move(bool cashIn)
        {
            if (!Shifts.EnsureOpen(this)) return;
            var amt = NumPad.Ask(this, cashIn ? L.T("cash_in") : L.T("cash_out"), "",
                true, new decimal[] { 20m, 50m, 100m, 200m, 500m }, 0m);
            // Zero, negative and cancelled amounts are all ignored without a message.
            if (amt == null || amt.Value <= 0m) return;
            string note = TextPrompt.Ask(this, L.T("note"), "");
            // Cancelling the note cancels the move, while an empty note is accepted.
            if (note == null) return;
            try
            {
                if (cashIn) Shifts.CashIn(amt.Value, note); else Shifts.CashOut(amt.Value, note);
                // A drawer failure is ignored, so it never hides that the move itself was
                // recorded.
                if (Store.Settings.GetBool("drawer_on_sale", true)) { try { Drawer.Open(); } catch { } }
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            Refresh_();
        }

        private void PrintX()
        {
            ShiftInfo sh = Shifts.Current();
            if (sh == null) { BigMsg.Info(this, L.T("shift_none")); return; }
            try { Receipt.PrintDoc("X report", Shifts.Report(Shifts.Summarize(sh), false, 0m)); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
        }

        private void CloseShift()
        {
            ShiftInfo sh = Shifts.Current();
            if (sh == null) return;
            // Closing another cashier's shift needs the shifts_any permission.
            if (sh.Cashier != Session.Name && !Ui.Require(this, "shifts_any")) return;
            // The summary is taken before the close, so the Z shows the same expected figure that
            // the cashier confirmed.
            ShiftSummary s = Shifts.Summarize(sh);
            var counted = NumPad.Ask(this, L.T("cash_counted"), L.T("shift_count_hint"),
                           true, null, s.Expected);
            if (counted == null) return;
            decimal diff = counted.Value - s.Expected;
            if (!BigMsg.Confirm(this, L.T("shift_close_confirm", Fmt.MoneyCur(s.Expected),
                Fmt.MoneyCur(counted.Value), (diff > 0 ? "+" : "") + Fmt.MoneyCur(diff)))) return;
            try
            {
                // If Close throws, nothing after it runs: no Z, no backups and no email.
                Shifts.Close(counted.Value, s.Expected);
                // The Z-report prints once the close has landed.
                try { Receipt.PrintDoc("Z report", Shifts.Report(s, true, counted.Value)); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
                // End of shift is a natural point to snapshot the day -
                // best-effort, at most once a day.
                AutoBackup.RunIfDue("shift close");
                // Send the shift's figures.
                EmailReport.OnShiftClosed(s, counted.Value);
                // Cloud snapshot, in the background.
                CloudBackup.RunIfDueAsync("shift close");
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            // The form refreshes and closes even when the close failed and the error was shown.
            Refresh_();
            Close();
        }
    }

    /// <summary>A one-line typed note. Enter accepts, Escape cancels.</summary>
    public class TextPrompt : Form
    {
        private readonly TextBox _box;
        public static string Ask(IWin32Window owner, string title, string initial)
        {
            using (TextPrompt f = new TextPrompt(title, initial))
                return f.ShowDialog(owner) == DialogResult.OK ? f._box.Text.Trim() : null;
        }
        private TextPrompt(string title, string initial)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Ui.Panel;
            ClientSize = new Size(520, 210);
            Padding = new Padding(16);
            TableLayoutPanel root = Ui.Table(1, 3);
            Ui.Rows(root, 50f, 60f, -100f);
            root.Controls.Add(Ui.Lbl(title, 16f, true, ContentAlignment.MiddleCenter), 0, 0);
            _box = new TextBox();
            _box.Font = Ui.F(15f, false);
            _box.Dock = DockStyle.Fill;
            _box.Text = initial;
            root.Controls.Add(_box, 0, 1);
            TableLayoutPanel tb = Ui.Table(2, 1);
            Ui.Cols(tb, -55f, -45f);
            Button ok = Ui.Btn(L.T("ok"), 14f, Ui.Green, Color.White, delegate { DialogResult = DialogResult.OK; });
            ok.Dock = DockStyle.Fill;
            Button x = Ui.Btn(L.T("cancel"), 14f, Ui.Gray, Color.White, delegate { DialogResult = DialogResult.Cancel; });
            x.Dock = DockStyle.Fill;
            tb.Controls.Add(ok, 0, 0);
            tb.Controls.Add(x, 1, 0);
            root.Controls.Add(tb, 0, 2);
            Controls.Add(root);
            // Enter and Escape map to the two buttons through AcceptButton and CancelButton.
            AcceptButton = ok;
            CancelButton = x;
        }
    }
}
