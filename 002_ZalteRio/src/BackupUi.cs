using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio {

    /// <summary>Opens a backup file: it is unpacked into a new folder beside the other backups and shown in the backup
    /// window.</summary>
    public static class RestoreFile {

        public static Func<string> PickHook;
        public static Action<BackupForm> ShowHook;
        public static Action<string> MessageHook;

        /// <summary>Where a picked file is unpacked: the same folder the other backups go to.</summary>
        public static string DestRoot() { return Store.BackupsDir; }

        /// <summary>Unpacks a file into a folder of its own and notes its counts.</summary>
        public static string Unpack(string file, string destRoot, out BackupFileInfo info) {
            var root = Path.Combine(destRoot, Backup.SafeBrand() + "-File-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss", Fmt.Inv));
            var dir = root;
            var suffix = 2;
            // The folder name carries the time to the second, so a second file opened within the
            // same second gets "-2", "-3" and so on; a plain file of that name also counts as
            // taken, since a folder could not be made over it.
            while (Directory.Exists(dir) || File.Exists(dir)) { dir = root + "-" + suffix.ToString(Fmt.Inv); suffix++; }
            info = BackupFile.UnpackFile(file, dir);
            // Counts are noted only after the unpack returns, so a file that fails to open leaves
            // no counts behind.
            Backup.NoteCounts(dir);
            Store.Log("restore from a file: " + file + " -> " + dir + " (" + info.Files.ToString(Fmt.Inv) + " files, " + info.Pictures.ToString(Fmt.Inv) + " pictures, version " + info.Version + ")");
            return dir;
        }

        /// <summary>The one line the opened backup's window shows. <paramref name="dir"/> is the unpacked folder, which the
        /// product count is read from.</summary>
        public static string Note(string file, string dir, BackupFileInfo info) {
            var shop = info.FromCloud ? L.T("rf_from_cloud", info.Shop.Length > 0 ? info.Shop : info.Get("code")) : "";
            var n = new System.Text.StringBuilder();
            n.Append(L.T("rf_opened", FileLabel(file), shop, Backup.CountProducts(dir), info.Pictures, info.SalesDays));
            if (info.FromCloud && info.HasUsers) n.Append(' ').Append(L.T("rf_cloud_users"));
            return n.ToString();
        }

        /// <summary>Pick a file, unpack it, and open it in the backup window.</summary>
        public static void Run(IWin32Window owner) {
            // A non-null hook replaces the dialog entirely; an empty or null result from either
            // means the user backed out and nothing happens.
            var file = PickHook != null ? PickHook() : Pick(owner);
            if (string.IsNullOrEmpty(file)) return;
            string dir; BackupFileInfo info;
            var cur = Cursor.Current; Cursor.Current = Cursors.WaitCursor;
            try { dir = Unpack(file, DestRoot(), out info); }
            catch (Exception ex) {
                // A file that will not open: the ordinary sentence and the technical cause are shown together.
                if (!(ex is BackupFileException)) Store.Log(ex); else Store.Log("restore from a file: " + file + " refused: " + ex.Message);
                // The return inside the catch leaves dir and info unassigned on every path that
                // reaches the form, which the compiler accepts only because of it.
                Say(owner, L.T("rf_failed", FileLabel(file), ex.Message), ex); return;
            }
            finally { Cursor.Current = cur; }
            var form = new BackupForm(dir, Note(file, dir, info));
            // With the hook set, the form is handed over and not disposed here; whoever receives
            // it owns it.
            if (ShowHook != null) { ShowHook(form); return; }
            using (form) form.ShowDialog(owner);
        }

        private static string Pick(IWin32Window owner) {
            using (var dlg = new OpenFileDialog()) {
                dlg.Title = L.T("rf_pick_title");
                dlg.Filter = L.T("rf_filter");
                dlg.CheckFileExists = true; dlg.Multiselect = false;
                // A folder that cannot be resolved or set only loses the starting place; the
                // dialog still opens.
                try { dlg.InitialDirectory = KnownFolder(); } catch (Exception) { }
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.FileName : null;
            }
        }

        /// <summary>A folder where a backup is likely to be: the user's Downloads folder if it exists, else the desktop.</summary>
        private static string KnownFolder() {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // An empty profile path would otherwise combine to a bare relative "Downloads".
            var downloads = home.Length > 0 ? Path.Combine(home, "Downloads") : "";
            if (downloads.Length > 0 && Directory.Exists(downloads)) return downloads;
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>The file name, isolated so a name written in Arabic or Hebrew does not turn its own extension's
        /// punctuation around.</summary>
        private static string FileLabel(string path) { return "\u202A" + Path.GetFileName(path) + "\u202C"; }

        /// <summary>Shows a failure: the sentence, and the cause behind it.</summary>
        private static void Say(IWin32Window owner, string text, Exception cause) {
            if (MessageHook != null) { MessageHook(text); return; }
            BigMsg.Error(owner, text, cause);
        }
    }

    /// <summary>The two stock rules the shop can switch: reorder suggestions and expiry control, kept in one settings
    /// file.</summary>
    public static class RstDesk {

        public static string FilePath { get { return Path.Combine(Store.DataDir, "rst.json"); } }

        /// <summary>Cached by the file's write time.</summary>
        private static RstSettings _cache;
        private static DateTime _cacheStamp = DateTime.MinValue;

        public static RstSettings Settings() {
            try {
                // A missing file is stamped MinValue, which also selects the default settings, so
                // deleting the file takes effect on the next call.
                var stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
                // The cache is reused only while the write time is unchanged; an edit made by hand
                // outside the program is picked up on the next read.
                if (_cache != null && stamp == _cacheStamp) return _cache;
                _cache = stamp == DateTime.MinValue ? new RstSettings() : RstSettings.FromJsonText(File.ReadAllText(FilePath, System.Text.Encoding.UTF8));
                _cacheStamp = stamp;
                return _cache;
            } catch (Exception ex) { Store.Log(ex); return new RstSettings(); }
        }

        public static void Save(RstSettings s) {
            DurableFiles.Write(FilePath, new System.Text.UTF8Encoding(false).GetBytes(s.ToJsonText()));
            // Clearing the cache forces a reread even when the new write time matches the old one
            // to the clock's resolution.
            _cache = null;
            Store.Log("reorder / expiry settings saved: reorder " + (s.Reorder ? "on" : "off") + ", expiry " + (s.Expiry ? "on" : "off") + ", expired lots " + s.Sell);
        }

        /// <summary>Here only: a visitor does neither job, and a kitchen has no stock to keep and no shelf dates of its own.</summary>
        private static bool Here { get { return !Store.CloudMode && !Store.KitchenMode; } }

        /// <summary>Whether reorder may be used, on this computer, right now.</summary>
        public static bool ReorderAllowed { get { return Here && License.Allows("feat_purchasing"); } }

        public static bool ExpiryAllowed { get { return Here && License.Allows("feat_lots"); } }

        /// <summary>The suggestion screen's verdict: allowed here, the packs module on, and the shop's own switch on.</summary>
        public static bool ReorderOn { get { return ReorderAllowed && Packs.Enabled && Settings().Reorder; } }

        public static bool ExpiryOn { get { return ExpiryAllowed && Store.LotsOn && Settings().Expiry; } }

        // ------------------------------------------------------------ the two numbers
        /// <summary>Everything the screens need, read off what the shop already keeps: the live stock, the movement
        /// history, the sales, the purchase orders and receivings, the suppliers, and every open batch.</summary>
        public static RstInput Input(RstSettings s) {
            var today = Host.Clock.Today;
            var x = new RstInput { Today = today, Settings = s };
            // A dish never has stock, so it has no rate and would be suggested zero of a thing that cannot run out.
            x.Products.AddRange(DishDesk.On ? Store.Products.FindAll(delegate(Product p) { return !DishDesk.IsDish(p); }) : Store.Products);

            // The movement history, every kind, over the longer of the two windows.
            var window = Math.Max(s.Window, s.Dead) + 1;
            var since = today.AddDays(-window);
            var raw = new List<RstMove>();
            try {
                DateTimeOffset at;
                foreach (var m in StockLog.All())
                    if (m.Stamp.TryAt(out at)) { var d = at.LocalDateTime.Date; if (d >= since) raw.Add(new RstMove(m.ProductId, d, m.Delta, m.Kind)); }
            } catch (Exception ex) { Store.Log(ex); }
            var now = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var tracked = new List<string>();
            // Live stock is taken for every product, dishes included, so the history can walk back
            // from today's figure for any id a move names.
            foreach (var p in Store.Products) { now[p.Id] = p.Stock; if (p.Tracked) tracked.Add(p.Id); }
            x.History = ReorderMath.History(raw, now, tracked, since, today);

            try {
                // Sales are read over the rate window only, not the longer span used for moves.
                foreach (var s1 in Store.LoadSales(today.AddDays(-s.Window), today))
                    foreach (var l in s1.Lines)
                        if (!Fmt.IsBlank(l.ProductId)) { decimal t; x.Revenue.TryGetValue(l.ProductId, out t); x.Revenue[l.ProductId] = t + l.Total; }
            } catch (Exception ex) { Store.Log(ex); }

            var orders = Store.LoadPurchaseOrders();
            x.OnOrder = ReorderMath.OnOrder(orders);
            foreach (var pu in orders) {
                // A cancelled order still counts toward OnOrder above only if ReorderMath.OnOrder
                // itself keeps it; here it is left out of the deliveries that suggest a usual
                // supplier.
                if (pu.Status == "CANCELLED") continue;                       // a cancelled PO delivered nothing
                foreach (var line in pu.Lines) x.Deliveries.Add(new RstDelivery(line.ProductId, pu.SupplierId, pu.SupplierName, pu.Time));
            }
            try {
                foreach (var r in Store.LoadReceiving())
                    if (!Fmt.IsBlank(r.SupplierId)) x.Deliveries.Add(new RstDelivery(r.ProductId, r.SupplierId, r.SupplierName, r.Time));
            } catch (Exception ex) { Store.Log(ex); }

            x.Suppliers.AddRange(Store.Suppliers);
            // Batches are listed only while lots are on and only while they are still open.
            if (Store.LotsOn) foreach (var l in Store.Lots) if (l.Open) x.Lots.Add(l);
            return x;
        }

        /// <summary>What to suggest, off the saved settings and today.</summary>
        public static RstPlan Plan() { return ReorderMath.Plan(Input(Settings())); }

        /// <summary>Per-day rates only, for the expiry screen, which never needs the cover days or a budget.</summary>
        public static Dictionary<string, decimal> Rates(RstInput x) {
            var d = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Products with no history have no entry, so a lookup must allow for a missing rate.
            foreach (var e in x.History) d[e.Key] = ReorderMath.Rate(e.Value, x.Today, x.Settings.Window).PerDay;
            return d;
        }

        // --------------------------------------------------------- the expiry control
        /// <summary>The promotions that are this switch's own markdowns, known by their marker.</summary>
        public static List<Promotion> Markdowns() {
            var all = new List<Promotion>();
            foreach (var p in Store.Promotions) if (ExpiryMath.IsMarkdown(p)) all.Add(p);
            return all;
        }

        public static List<XpRow> Board(bool all) {
            var x = Input(Settings());
            return ExpiryMath.Board(x.Lots, x.Products, Rates(x), Markdowns(), x.Settings, x.Today, all);
        }

        /// <summary>Brings this switch's own markdowns in line with <paramref name="apply"/> and returns how many are in
        /// force. Errors surface to the caller.</summary>
        public static int Sync(IEnumerable<XpMarkdown> apply) {
            var open = new HashSet<string>(StringComparer.Ordinal);
            // Markdowns whose batch is no longer open are for Sync to end.
            foreach (var l in Store.Lots) if (l.Open) open.Add(l.Id);
            // The name is built in the current locale at the moment a markdown is written.
            var s = ExpiryMath.Sync(Markdowns(), apply, open, Host.Clock.Today, delegate(decimal pct) { return RstText.MarkdownName(pct, L.Locale); });
            foreach (var p in s.Put) Store.PutPromotion(p);
            foreach (var id in s.Delete) Store.DeletePromotion(id);
            // Nothing is logged on a pass that changed nothing, so the daily run stays quiet.
            if (s.Any) Store.Log("expiry control: " + s.Put.Count + " markdown(s) in force, " + s.Delete.Count + " ended (" + (Session.Current != null ? Session.Name : "auto") + ")");
            return s.Put.Count;
        }

        private static DateTime _autoDay = DateTime.MinValue;

        /// <summary>Quietly, once a day; <c>force</c> runs it again regardless, for the screens.</summary>
        public static void AutoSync(bool force) {
            try {
                if (!ExpiryOn || !License.Allows("promotions")) return;
                // The day is marked before the pass runs, so a pass that throws is not retried
                // until tomorrow unless forced.
                if (!force && _autoDay == Host.Clock.Today) return;
                _autoDay = Host.Clock.Today;
                // With automatic markdowns off, a null list is passed, which is how the shop's own
                // markdowns get ended.
                Sync(Settings().Auto ? ExpiryMath.Wanted(Board(true)) : null);
            } catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>Whether a sale holding expired stock may go ahead: always when the switch is off; otherwise the setting
        /// either blocks it or asks for a manager's approval. False stops the sale.</summary>
        public static bool SellExpiredOk(IWin32Window owner, Sale s) {
            if (!ExpiryOn) return true;
            var how = ExpiryMath.ExpiredVerdict(true, Settings().Sell, s);
            // An empty verdict means nothing in the sale is held back.
            if (how.Length == 0) return true;
            var names = string.Join(", ", ExpiryMath.ExpiredNames(s).ToArray());
            if (how == "block") { BigMsg.Info(owner, L.T("rst_err_expired", names)); return false; }
            // A user who already holds the stock right goes ahead without being asked and without
            // a log line.
            if (Perms.Can("inventory")) return true;
            BigMsg.Info(owner, L.T("rst_err_expired_approve", names));
            var ok = LoginForm.Elevate(owner, L.T("approve_expired", names));
            // Only the approval is logged; a refusal just stops the sale.
            if (ok) Store.Log("expired stock sold with a manager's approval: " + names);
            return ok;
        }

        /// <summary>The lines the day's Telegram summary leads with; empty when the shop does not want them or both rules
        /// are off.</summary>
        public static string SummaryBlock() {
            try {
                var s = Settings();
                // The settings are read once and reused, but ReorderOn and ExpiryOn read them
                // again through the cache.
                if (!s.Telegram || (!ReorderOn && !ExpiryOn)) return "";
                return RstText.DailyLines(ReorderOn ? Plan() : null, ExpiryOn ? Board(true) : null, s, L.Locale, Fmt.MoneyCur);
            } catch (Exception ex) { Store.Log(ex); return ""; }
        }

        // ---------------------------------------------------------- the desk's wiring
        /// <summary>The desk's buttons and what they do; also runs the day's automatic markdown pass.</summary>
        public static List<KeyValuePair<string, EventHandler>> Buttons(IWin32Window owner) {
            var b = new List<KeyValuePair<string, EventHandler>>();
            // Only someone with the stock right, an admin, or a shop with no users at all sees these.
            if (!Perms.Can("inventory") && !Session.IsAdmin && Store.Users.Count != 0) return b;
            if (ReorderAllowed && Packs.Enabled) b.Add(new KeyValuePair<string, EventHandler>(L.T("rst_d_reorder"), delegate { RstReorderForm.Open(owner); }));
            if (ExpiryAllowed && Store.LotsOn) b.Add(new KeyValuePair<string, EventHandler>(L.T("rst_d_expiry"), delegate { RstExpiryForm.Open(owner); }));
            // Drawing the desk is what triggers the day's automatic markdowns; it runs even when
            // no button was added, and AutoSync checks the switch itself.
            AutoSync(false);
            return b;
        }

        /// <summary>Saves a report as an Excel workbook, or as CSV or JSON.</summary>
        public static void SaveFile(IWin32Window owner, string title, string name, List<TaxSection> sections, bool excel = true) {
            using (var dlg = new SaveFileDialog()) {
                dlg.FileName = name + (excel ? ".xlsx" : ".csv");
                dlg.Filter = excel ? "Excel|*.xlsx" : "CSV|*.csv|JSON|*.json";
                if (dlg.ShowDialog(owner) != DialogResult.OK) return;
                try {
                    // The JSON choice is the second filter, offered only for CSV; the name is
                    // forced to .json since the dialog kept whatever extension was typed.
                    if (!excel && dlg.FilterIndex == 2) {
                        dlg.FileName = Path.ChangeExtension(dlg.FileName, ".json");
                        // JSON is made by converting the CSV text, so both carry the same columns.
                        File.WriteAllBytes(dlg.FileName, CsvFormatExport.Convert(TaxExport.Csv(sections, title), dlg.FileName, "json", L.IsRtl));
                    } else {
                        File.WriteAllBytes(dlg.FileName, excel ? TaxExport.Excel(sections, title, L.IsRtl) : TaxExport.Csv(sections, title));
                    }
                } catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); }
            }
        }

        /// <summary>A purchase order as a printable document.</summary>
        public static Receipt.DocModel OrderDoc(PurchaseOrder po, string lang) {
            var d = new Receipt.DocModel();
            // The number is shown only once the order has one.
            d.Title = RstText.T(lang, "rst_doc_title") + (po.No > 0 ? " " + po.Number : "");
            // An order with no time yet is dated today.
            d.Subtitle = RstText.T(lang, "rst_doc_to", po.SupplierName) + " · " + Fmt.Date(po.Time > DateTime.MinValue ? po.Time : Host.Clock.Today);
            d.HeaderLeft = RstText.T(lang, "rst_col_product"); d.HeaderRight = RstText.T(lang, "rst_col_qty");
            foreach (var l in po.Lines) {
                // Lines with no positive quantity are left off the document but still count in the
                // total below.
                if (l.Qty <= 0) continue;
                d.Rows.Add(new Receipt.DocRow { Left = l.ProductName, Right = RstText.Num(l.Qty) + (l.Packs > 0 ? " (" + RstText.Cases(lang, l.Packs) + ")" : "") });
            }
            d.TotalLabel = RstText.T(lang, "rst_doc_total_col"); d.TotalValue = Fmt.MoneyCur(po.Total);
            return d;
        }

        /// <summary>The batch references a return is taken against, at most eight.</summary>
        public static string ReturnNote(List<XpRow> rows) {
            var refs = new List<string>();
            foreach (var o in rows) {
                var l = Lots.Find(Store.Lots, o.LotId);
                var r = l != null ? l.Ref : "";
                // Duplicates and blanks are skipped; after eight references the rest are dropped
                // quietly.
                if (!Fmt.IsBlank(r) && !refs.Contains(r) && refs.Count < 8) refs.Add(r);
            }
            return string.Join(", ", refs.ToArray());
        }

        /// <summary>The report, off the movement record: every staff-marked writing-off the shop has made, in the range.</summary>
        public static XpWaste Waste(DateTime from, DateTime to) {
            var s = Settings();
            // The usual supplier is judged over the past year of deliveries.
            var usual = ReorderMath.UsualSuppliers(Input(s).Deliveries, Host.Clock.Today, 365);
            // A supplier set on the product wins; otherwise the usual one, else empty.
            Func<string, string> supOf = delegate(string pid) { var sup = s.Product(pid).Sup; return sup.Length > 0 ? sup : (string)(usual.TryGetValue(pid, out sup) ? sup : ""); };
            Func<string, string> supName = delegate(string sid) { var su = Store.FindSupplier(sid); return su != null ? su.Name : ""; };
            var lines = new List<XpWasteLine>();
            DateTimeOffset at;
            foreach (var m in StockLog.All()) {
                if (m.Kind != "waste" || !m.Stamp.TryAt(out at)) continue;
                var on = at.LocalDateTime.Date;
                // Both ends are whole days and included, whatever time the range carries.
                if (on < from.Date || on > to.Date) continue;
                var l = ExpiryMath.WasteLine(m.ProductId, on, m.Delta, m.Kind, m.Ref, Store.Products, supOf, supName);
                // A line ExpiryMath declines, given as null, is left out of the report.
                if (l != null) lines.Add(l);
            }
            return ExpiryMath.Report(lines);
        }
    }
}
