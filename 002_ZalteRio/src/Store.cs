/*
 * Keeps the till's data as static state: in-memory lists of products, customers, suppliers, users,
 * promotions and lots, and append-only text ledgers under DataDir for sales, credit, payables,
 * expenses, receiving, points and stamps. Init must run first: it picks DataDir, puts back
 * cut-short writes, writes default settings on a first start and loads the lists. Most operations
 * test CloudMode first and then hand off to CloudLink, return an empty result or throw through
 * CloudOnlyWeb. Appends share the private _lock, stock moves take StockLog.Lock, and whole-file
 * saves go through WriteAtomic. Secondary tills push their own lines on through TillLink; the
 * primary files linked receipts and answers holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>Shared, file-backed data. Single source of truth for the whole app.</summary>
    public static class Store
    {
        /// <summary>
        /// The program's own folder; ResolveDataDir builds its candidate data folders from it, and
        /// RunningFromTempFolder inspects it.
        /// </summary>
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Starts beside the program, but SetDataDir replaces it and SalesDir together during Init,
        /// so every path below follows whichever folder was chosen.
        /// </summary>
        public static string DataDir = Path.Combine(AppDir, "data");
        public static string SalesDir = Path.Combine(DataDir, "sales");

        /// <summary>True when the till works through CloudLink instead of the files here.</summary>
        public static bool CloudMode;
        /// <summary>
        /// Replaced on each Reload and Init, and a CloudSettings object in cloud mode; several
        /// members below treat a null value as every switch being off.
        /// </summary>
        public static SettingsStore Settings;
        public static List<Product> Products = new List<Product>();
        /// <summary>
        /// Filled on first read by the Lots getter; null means not loaded yet, and SaveLots writes
        /// nothing while it stays null.
        /// </summary>
        private static List<Lot> _lots;
        public static List<Customer> Customers = new List<Customer>();
        /// <summary>Saved promotions; loaded from <c>PromotionsPath</c>.</summary>
        public static List<Promotion> Promotions = new List<Promotion>();
        public static List<User> Users = new List<User>();
        /// <summary>
        /// Guards the append-only ledgers, the receipt counters, the hold asks and purchase order
        /// writes; C# locks are re-entrant on one thread, so methods called under it may take it
        /// again.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Taken by LoadProducts and ImportLinkedSale; unlike _lock it is public.
        /// </summary>
        public static readonly object WriteLock = new object();
        /// <summary>
        /// When set, RepairCredit does nothing, lots and purchasing read as off, and Init skips
        /// Events.Init and the stock log start.
        /// </summary>
        public static bool KitchenMode;

        /// <summary>Set when the files were changed from outside this till's own screens
        /// (receipts brought in from a linked till).</summary>
        public static volatile bool ExternalChange;
        /// <summary>
        /// Only ever sets the flag to true; nothing in this class clears it.
        /// </summary>
        public static void NotifyExternalChange() { ExternalChange = true; }

        public static List<Supplier> Suppliers = new List<Supplier>();

        /// <summary>
        /// Guards the lazy creation of the two hold books below; each Dir field remembers the data
        /// folder its book was opened for.
        /// </summary>
        private static readonly object _holdInit = new object();
        private static LinkHoldBook _holdBook;
        private static string _holdBookDir;
        private static LinkAskedBook _askedBook;
        private static string _askedBookDir;

        static Store()
        {
            // Runs before any static member is first used; Init calls DesktopHost.Wire again at
            // start.
            DesktopHost.Wire();
        }

        // ---------------------------------------------------------------- back office

        public static List<User> ActiveUsers()
        {
            // A new list on each call, so a caller can change it without touching Users.
            List<User> list = new List<User>();
            foreach (User u in Users)
                if (u.Active) list.Add(u);
            return list;
        }

        public static string NewUserId() { return Ids.New(); }

        public static void SetPassword(User u, string password)
        {
            // User accounts are managed on the web in cloud mode, so this refuses before any local
            // password is set.
            if (CloudMode) throw CloudOnlyWeb("web_only_users");
            Passwords.Set(u, password);
        }

        public static bool VerifyPassword(User u, string password)
        {
            // Locally the stored password is checked; in cloud mode the check is a sign-in through
            // CloudLink.
            if (!CloudMode) return Passwords.Verify(u, password);
            try { return CloudLink.SignIn(u, password, "") != null; }
            catch (CloudException ex) { if (ex.Code == "bad_login") return false; throw; }
        }

        public static User CreateUser(string name, string role, string password)
        {
            // The cloud check comes first so nothing is added to Users before the refusal.
            if (CloudMode) throw CloudOnlyWeb("web_only_users");
            User u = new User();
            u.Id = NewUserId();
            u.Name = name.Trim();
            // Any role other than exactly "admin" becomes "cashier", so "Admin" or a blank role
            // both give a cashier account.
            u.Role = role == "admin" ? "admin" : "cashier";
            u.Active = true;
            // The password is set before the user joins Users, and the list is saved at once so
            // the new account survives a restart.
            SetPassword(u, password);
            Users.Add(u);
            SaveUsers();
            return u;
        }

        /// <summary>
        /// The data folder for which the offline counter was last checked against the records; a
        /// change of folder forces the check to run again.
        /// </summary>
        private static string _offlineCheckedIn;
        /// <summary>The number for an offline sale: the till's own counter, checked once per
        /// data folder against the shared counter and the sales on disk, so an offline sale
        /// does not take a number already on record.</summary>
        public static int LocalNextOfflineNo(int tillNo)
        {
            // The read, the reconcile and the write of the counter happen under one lock, so two
            // callers in this process cannot take the same number.
            lock (_lock)
            {
                // counter-till.txt is this till's own offline counter; counter.txt is the shared
                // receipt counter that LastReceiptNo keeps.
                string path = Path.Combine(DataDir, "counter-till.txt");
                string legacy = Path.Combine(DataDir, "counter.txt");
                string own = null, shared = null;
                try
                {
                    if (File.Exists(path)) own = File.ReadAllText(path);
                    if (File.Exists(legacy)) shared = File.ReadAllText(legacy);
                }
                catch (IOException ex) { Store.Log(ex); }

                int last = ReceiptCounter.Parse(own);
                // The scan runs when the own counter is missing or unreadable, or on the first
                // call for this data folder; after that the file's value is trusted.
                if (last < 0 || _offlineCheckedIn != DataDir)
                {
                    List<int> taken = new List<int>();
                    try
                    {
                        // Only the last 62 days of sales files, today included, are scanned for
                        // numbers already on record.
                        foreach (Sale s in LoadSales(DateTime.Today.AddDays(-62), DateTime.Today))
                            taken.Add(s.ReceiptNo);
                    }
                    catch (Exception ex) { Store.Log(ex); }
                    // LinkNumbers.OfflineLastTaken weighs the own counter, the shared counter and
                    // the numbers on record against this till's number to find the last one taken.
                    last = LinkNumbers.OfflineLastTaken(own, shared, taken, tillNo);
                    _offlineCheckedIn = DataDir;
                }
                int next = last + 1;
                // The number is written to disk before it is returned, so the next call continues
                // after it even if the sale that uses it is never saved.
                WriteAtomic(path, next.ToString(Fmt.Inv));
                return next;
            }
        }

        /// <summary>
        /// The data folder for which the shared counter was last checked; while it matches, a clean
        /// counter file is trusted without scanning the sales.
        /// </summary>
        private static string _counterCheckedIn;
        /// <summary>The last receipt number taken, never less than the highest one on record:
        /// if counter.txt is missing or damaged, numbering does not start again from 1 and
        /// collide with existing sales.</summary>
        private static int LastReceiptNo()
        {
            string ctr = Path.Combine(DataDir, "counter.txt");
            string fileText = null;
            try { if (File.Exists(ctr)) fileText = File.ReadAllText(ctr); }
            catch (IOException ex) { Store.Log(ex); }
            int fromFile = ReceiptCounter.Parse(fileText);    // -1 when missing or unreadable
            // Receipt blocks apply only on the primary till; a block of 0, the default, means
            // plain sequential numbering.
            int block = TillLink.IsPrimary ? Settings.GetInt("receipt_block", 0) : 0;

            if (block > 0)
            {
                // Fast path: the counter read clean, was already checked for this folder, and the
                // next number still falls inside the block.
                if (fromFile >= 0 && _counterCheckedIn == DataDir && LinkNumbers.InBlock(fromFile + 1, block))
                    return fromFile;
                List<int> onBlock = new List<int>();
                try
                {
                    foreach (Sale s in LoadSales(DateTime.Today.AddDays(-62), DateTime.Today))
                        onBlock.Add(s.ReceiptNo);
                }
                catch (Exception ex) { Store.Log(ex); }
                bool damaged;
                // LinkNumbers.LastTakenInBlock works out the last number used in this till's block
                // from the file text and the receipts on record, and reports whether the file
                // disagreed.
                int block2 = LinkNumbers.LastTakenInBlock(fileText, onBlock, block, out damaged);
                if (damaged)
                {
                    Store.Log("receipt counter: " + (fromFile < 0 ? "missing or unreadable" : fromFile.ToString(Fmt.Inv)) +
                        " - numbering continues in this till's block after " + block2.ToString(Fmt.Inv));
                    // A damaged counter is rewritten with the corrected value; if that write
                    // fails, the value is still returned and the check runs again on a later call.
                    try { WriteAtomic(ctr, block2.ToString(Fmt.Inv)); }
                    catch (Exception ex) { Store.Log(ex); }
                }
                _counterCheckedIn = DataDir;
                return block2;
            }

            // Once a counter file has read clean for this data folder it already sits above
            // every receipt on record, so the scan of the sales files is skipped.
            if (fromFile >= 0 && _counterCheckedIn == DataDir) return fromFile;

            // Stays 0 when the scan fails, so the counter file alone then decides the result.
            int highest = 0;
            try
            {
                List<int> taken = new List<int>();
                foreach (Sale s in LoadSales(DateTime.Today.AddDays(-62), DateTime.Today))
                    taken.Add(s.ReceiptNo);
                // ReceiptCounter.HighestNormal picks the highest number from the receipts on
                // record in the last 62 days.
                highest = ReceiptCounter.HighestNormal(taken);
            }
            catch (Exception ex) { Store.Log(ex); }

            bool lost;
            // When lost is set, the counter was missing, unreadable or behind a receipt on file,
            // so the log line is written and the counter is rewritten with the returned value.
            int last = ReceiptCounter.LastTaken(fileText, highest, out lost);
            if (lost)
            {
                Store.Log("receipt counter: " + (fromFile < 0 ? "missing or unreadable" : fromFile.ToString(Fmt.Inv)) +
                    " but receipt " + highest.ToString(Fmt.Inv) + " is in the sales files - numbering continues after it");
                try { WriteAtomic(ctr, last.ToString(Fmt.Inv)); }
                catch (Exception ex) { Store.Log(ex); }
            }
            // Marks the folder as checked even when nothing had to be corrected, so the next call
            // takes the fast path above.
            _counterCheckedIn = DataDir;
            return last;
        }

        public static int NextReceiptNo()
        {
            // Receipt numbers come from the service in cloud mode; a secondary till asks the
            // primary through TillLink.NextNo; only a single or primary till counts locally.
            if (CloudMode) throw CloudOnlyWeb("web_only_next");
            if (TillLink.IsSecondary) return TillLink.NextNo();
            return LocalNextReceiptNo();
        }

        public static int PeekReceiptNo()
        {
            // Does not write the new number, but LastReceiptNo may still rewrite a damaged counter
            // file while it looks.
            lock (_lock) { return LastReceiptNo() + 1; }
        }

        public static int LocalNextReceiptNo()
        {
            lock (_lock)
            {
                // Example: counter.txt holds 41; this returns 42 and leaves 42 in the file, so the
                // next call gives 43.
                int next = LastReceiptNo() + 1;
                WriteAtomic(Path.Combine(DataDir, "counter.txt"), next.ToString(Fmt.Inv));
                return next;
            }
        }

        public static string DataFolderName { get { return BrandPack.DataFolder; } }

        #region Credit
        static string CreditPath { get { return Path.Combine(DataDir, "credit.tsv"); } }

        public static decimal VatPercent() { return Rates.VatPercent(Settings); }
        public static bool VatAdded() { return Rates.VatAdded(Settings); }
        /// <summary>0 when the service-fee feature is off.</summary>
        public static decimal ServicePercent() { return Rates.ServicePercent(Settings, Feature("feat_service")); }

        public static int LowStockThreshold() { return Rates.LowStockThreshold(Settings); }

        /// <summary>
        /// ProductRules.LowStock filters by the threshold percent; when DishDesk is on, the
        /// products it counts as dishes are then removed from the result.
        /// </summary>
        public static List<Product> LowStock(int thresholdPercent)
        {
            List<Product> list = ProductRules.LowStock(Products, thresholdPercent);
            if (DishDesk.On) list.RemoveAll(DishDesk.IsDish);
            return list;
        }

        public static int ExpiryWarnDays() { return Rates.ExpiryWarnDays(Settings); }

        public static List<Product> Expiring(int days) { return ProductRules.Expiring(Products, days); }

        /// <summary>A credit line with a fresh stamp.</summary>
        public static void AppendCredit(string type, Customer c, decimal amount, int receiptNo, string note)
        { AppendCredit(type, c, amount, receiptNo, note, null); }

        public static void AppendCredit(string type, Customer c, decimal amount, int receiptNo, string note, Stamp stamp)
        { AppendCredit(type, c, amount, receiptNo, note, stamp, "", ""); }

        /// <summary>The payment line with its tender. The cloud branch takes the tender
        /// at the API call (CloudLink.RecordPayment) and ignores this overload's extras.</summary>
        public static void AppendCredit(string type, Customer c, decimal amount, int receiptNo, string note, Stamp stamp, string tender, string link)
        {
            // In cloud mode only a PAYMENT reaches CloudLink; any other line type returns here
            // without writing anything.
            if (CloudMode) { if (type == "PAYMENT") CloudLink.RecordPayment(c, amount, note); return; }
            Stamp st = stamp;
            // The line's time: a new stamp's own moment when no stamp is given, the given stamp's
            // moment when it has one, or else the local clock.
            DateTime time = Host.Clock.Now;
            System.DateTimeOffset at;
            if (st == null)
            {
                st = Events.Take(out at);
                time = Events.Local(at);
            }
            else if (st.TryAt(out at)) time = Events.Local(at);

            lock (_lock)
            {
                // A line the ledger has already is not booked again.
                if (stamp != null && stamp.IsSet && LinkIdempotency.AlreadyBooked(StampsOf(LoadCredit()), stamp))
                {
                    Store.Log("till link: credit line " + stamp.Till + "#" + stamp.Seq.ToString(Fmt.Inv) +
                        " already booked - not booked again");
                    return;
                }
                // Written under the lock so the duplicate check and the append cannot interleave
                // with another append.
                DurableFiles.Append(CreditPath, Tsv.CreditLine(time, type, c, amount, receiptNo, note, st, tender, link));
                // A booked charge settles any credit hold that stands for the same till and
                // receipt.
                if (type == "CHARGE") HoldSettle("credit", st, receiptNo);
            }
            // Only a line made here, without a given stamp, is sent on from a secondary till; a
            // line that came in from the link is never pushed back.
            if (stamp == null && TillLink.IsSecondary) TillLink.PushCredit(type, c, amount, receiptNo, note, st);
        }

        /// <summary>The stamps already booked.</summary>
        private static IEnumerable<Stamp> StampsOf(List<CreditEntry> list)
        {
            // Yields lazily, so the duplicate check can stop reading as soon as it finds a match.
            foreach (CreditEntry e in list) yield return e.Stamp;
        }

        /// <summary>Every line of the credit book, parsed.</summary>
        public static List<CreditEntry> LoadCredit()
        {
            var list = new List<CreditEntry>();
            // Cloud mode keeps no local credit book, so every reader of it sees an empty list.
            if (CloudMode) return list;
            if (!File.Exists(CreditPath)) return list;
            foreach (var ln in DurableFiles.ReadAllLinesShared(CreditPath))
            {
                CreditEntry e = Tsv.ParseCreditLine(ln);
                // Lines that Tsv.ParseCreditLine cannot read come back as null and are skipped.
                if (e != null) list.Add(e);
            }
            return list;
        }

        /// <summary>One customer's ledger.</summary>
        public static List<CreditEntry> CreditFor(string customerId)
        {
            // In cloud mode the statement comes from the service rather than from a local file.
            if (CloudMode) return CloudLink.Statement(customerId);
            return Ledgers.CreditFor(LoadCredit(), customerId);
        }

        /// <summary>Who owes, and how much.</summary>
        public static List<Customer> CustomersWithBalances()
        {
            // In cloud mode the customers are returned with whatever balances they already carry,
            // as a new list.
            if (CloudMode) return new List<Customer>(Customers);
            return Ledgers.CustomersWithBalances(Customers, LoadCredit());
        }

        /// <summary>How much one customer owes.</summary>
        public static decimal CustomerBalance(string customerId)
        {
            if (CloudMode)
            {
                Customer cr = FindCustomer(customerId);
                // An id not in Customers counts as owing nothing.
                return cr == null ? 0 : cr.Balance;
            }
            return Ledgers.CustomerBalance(LoadCredit(), customerId);
        }
        #endregion

        #region Debt + expenses
        static string PayablesPath { get { return Path.Combine(DataDir, "payables.tsv"); } }
        static string ExpensesPath { get { return Path.Combine(DataDir, "expenses.tsv"); } }

        public static void AppendPayable(string type, Supplier s, decimal amount, string note)
        {
            // The signed-in session's name is recorded as the person who booked it.
            AppendPayable(type, s, amount, note, Session.Name);
        }

        /// <summary>A supplier invoice or payment, booked by <paramref name="who"/>.</summary>
        public static void AppendPayable(string type, Supplier s, decimal amount, string note, string who)
        {
            // Supplier debt is kept on the web in cloud mode, so no local line is written.
            if (CloudMode) throw CloudOnlyWeb("web_only");
            System.DateTimeOffset at;
            // The stamp is taken outside the lock; only building and appending the line runs under
            // it.
            Stamp st = Events.Take(out at);
            lock (_lock)
            {
                string line = Tsv.PayableLine(Events.Local(at), type, s, amount, note, who, st);
                DurableFiles.Append(PayablesPath, line);
            }
        }

        public static List<PayableEntry> LoadPayables()
        {
            var list = new List<PayableEntry>();
            // A missing file simply means nothing has been booked yet.
            if (!File.Exists(PayablesPath)) return list;
            foreach (var ln in DurableFiles.ReadAllLinesShared(PayablesPath))
            {
                PayableEntry e = Tsv.ParsePayableLine(ln);
                if (e != null) list.Add(e);
            }
            return list;
        }

        /// <summary>How much this shop owes each supplier, keyed by supplier id.</summary>
        public static Dictionary<string, decimal> SupplierBalances()
        {
            // Balances are worked out from every line in payables.tsv on each call.
            return Ledgers.SupplierBalances(LoadPayables());
        }

        public static decimal TotalOwedToSuppliers()
        {
            return Ledgers.TotalOwedToSuppliers(LoadPayables());
        }

        public static void AppendExpense(string category, decimal amount, string note)
        {
            AppendExpense(category, amount, note, Session.Name);
        }

        /// <summary>An expense line, paid by <paramref name="who"/>, booked on <paramref name="day"/> (today when none).</summary>
        public static void AppendExpense(string category, decimal amount, string note, string who, DateTime? day = null)
        {
            if (CloudMode) throw CloudOnlyWeb("web_only");
            System.DateTimeOffset at;
            Stamp st = Events.Take(out at);
            lock (_lock)
            {
                // With a day given, its date is joined to the stamp's time of day; for example, a
                // day three days back is booked on that date at the current time.
                string line = Tsv.ExpenseLine(day.HasValue ? day.Value.Date + Events.Local(at).TimeOfDay : Events.Local(at), category, amount, note, who, st);
                DurableFiles.Append(ExpensesPath, line);
            }
        }

        public static List<Expense> LoadExpenses()
        {
            var list = new List<Expense>();
            // A missing file means no expenses yet; unreadable lines are skipped below.
            if (!File.Exists(ExpensesPath)) return list;
            foreach (var ln in DurableFiles.ReadAllLinesShared(ExpensesPath))
            {
                Expense e = Tsv.ParseExpenseLine(ln);
                if (e != null) list.Add(e);
            }
            return list;
        }

        /// <summary>The expenses booked in a range, for the profit report.</summary>
        public static decimal ExpensesBetween(DateTime from, DateTime to)
        {
            // The whole expense file is read and Ledgers.ExpensesBetween sums the range.
            return Ledgers.ExpensesBetween(LoadExpenses(), from, to);
        }
        #endregion

        #region Held receipts
        static string HeldDir { get { return Path.Combine(DataDir, "held"); } }

        public static void SaveHeld(HeldOrder h)
        {
            // Held receipts are not kept locally in cloud mode.
            if (CloudMode) throw CloudOnlyWeb("web_only_next");
            Directory.CreateDirectory(HeldDir);
            // One file per held order, named by its number: order 7 becomes held/7.txt, and saving
            // it again replaces that file whole.
            WriteAtomic(Path.Combine(HeldDir, h.No.ToString(Fmt.Inv) + ".txt"), Tsv.HeldText(h));
        }

        public static List<HeldOrder> LoadHeld()
        {
            var list = new List<HeldOrder>();
            // A missing folder means nothing is held.
            if (!Directory.Exists(HeldDir)) return list;
            foreach (var f in Directory.GetFiles(HeldDir, "*.txt"))
            {
                try
                {
                    // A file that cannot be read or parsed is logged and skipped, so one bad file
                    // does not hide the others.
                    HeldOrder h = Tsv.ParseHeld(File.ReadAllLines(f, Encoding.UTF8));
                    // An order whose number parsed as 0 or less is dropped.
                    if (h.No > 0) list.Add(h);
                }
                catch (Exception ex) { Store.Log(ex); }
            }
            // Sorted oldest first by the time on each held order.
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            return list;
        }

        public static HeldOrder FindHeldByTable(string table)
        {
            // Every held file is read again and TableBoard.Find picks the one for the table.
            return TableBoard.Find(LoadHeld(), table);
        }

        public static void DeleteHeld(int no)
        {
            string f = Path.Combine(HeldDir, no.ToString(Fmt.Inv) + ".txt");
            // A number with no file is ignored; there is no cloud check here.
            if (File.Exists(f)) File.Delete(f);
        }

        /// <summary>Whether plain parks are listed on their own.</summary>
        public static bool ParkOn { get { return !CloudMode && Settings != null && TierGaps.ParkOn(Feature("feat_tables")); } }

        /// <summary>The held order that has been recalled into the cart and not finished yet;
        /// it is not counted as parked.</summary>
        public static int HeldInCart;

        /// <summary>What InsDesk reported for the last voided credit sale.</summary>
        public static long LastVoidInsPaid;

        /// <summary>A plain park: no order and no table on it.</summary>
        public static bool IsParked(HeldOrder h) { return h != null && h.Order == null && Fmt.IsBlank(h.Table); }

        /// <summary>Plain parks waiting for a sale.</summary>
        public static int ParkedCount()
        {
            // Example: three plain parks on disk with one of them recalled into the cart gives 2.
            int n = 0;
            foreach (HeldOrder h in LoadHeld())
                if (IsParked(h) && h.No != HeldInCart) n++;
            return n;
        }
        #endregion

        /// <summary>
        /// Both the owner's setting and the licence must allow the kitchen; a null Settings reads
        /// as off.
        /// </summary>
        public static bool KitchenEnabled { get { return Settings != null && Settings.GetBool("kitchen_enabled", false) && License.Allows("kitchen"); } }

        #region Kitchen orders
        public static string KitchenDir
        {
            get
            {
                // A custom folder is used as given after trimming; a blank one falls back to the
                // kitchen folder inside DataDir.
                string custom = Settings.Get("kitchen_path", "").Trim();
                if (!Fmt.IsBlank(custom)) return custom;
                return Path.Combine(DataDir, "kitchen");
            }
        }

        public static string SerializeOrder(KitchenOrder o) { return Tsv.SerializeOrder(o); }
        public static KitchenOrder ParseOrder(IEnumerable<string> lines) { return Tsv.ParseOrder(lines); }

        static void WriteOrderFile(KitchenOrder o)
        {
            // o.File must already be set; the whole order is written as one file through
            // WriteAtomic.
            WriteAtomic(o.File, SerializeOrder(o));
        }

        /// <summary>Writes the receipt's kitchen order to its file. With <paramref name="round"/>
        /// a name that is already taken gets -2, -3... so a new order cannot replace a file
        /// still waiting to be picked up.</summary>
        public static void WriteKitchenOrder(Sale s) { WriteKitchenOrder(s, false); }
        public static void WriteKitchenOrder(Sale s, bool round)
        {
            try
            {
                // Reading KitchenDir once keeps the folder fixed for the rest of this write.
                string dir = KitchenDir;
                Directory.CreateDirectory(dir);
                KitchenOrder o = Tsv.OrderOf(s, Host.Clock.Now);
                // Tsv.OrderOf may return null for a sale, and then no file is written.
                if (o == null) return;
                string keyBase = s.ReceiptNo.ToString(Fmt.Inv);
                o.File = Path.Combine(dir, keyBase + ".txt");
                // Example with round on: for receipt 15, when 15.txt and 15-2.txt exist the order
                // goes to 15-3.txt; without round, 15.txt is written over.
                for (int i = 2; round && File.Exists(o.File) && i < 1000; i++)
                    o.File = Path.Combine(dir, keyBase + "-" + i.ToString(Fmt.Inv) + ".txt");
                WriteOrderFile(o);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static List<KitchenOrder> LoadKitchenOrders()
        {
            var list = new List<KitchenOrder>();
            string dir = KitchenDir;
            if (!Directory.Exists(dir)) return list;
            string[] files;
            // A folder that cannot be listed gives an empty list rather than an error.
            try { files = Directory.GetFiles(dir, "*.txt"); }
            catch { return list; }
            foreach (var f in files)
            {
                try
                {
                    // A file that cannot be read or parsed is skipped without a log line.
                    KitchenOrder o = ParseOrder(File.ReadAllLines(f, Encoding.UTF8));
                    o.File = f;
                    // The file name, extension included, is the key FindKitchenByKey matches
                    // against.
                    o.Key = Path.GetFileName(f);
                    list.Add(o);
                }
                catch { }
            }
            // Listed by order number, lowest first.
            list.Sort((a, b) => a.OrderNo.CompareTo(b.OrderNo));
            return list;
        }

        public static void SetKitchenStatus(KitchenOrder o, string status)
        {
            o.Status = status;
            // The status time comes from Host.Clock, the same clock the orders are written with.
            o.StatusTime = Host.Clock.Now;
            try { WriteOrderFile(o); }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void SetKitchenPaused(KitchenOrder o, bool paused)
        {
            o.Paused = paused;
            try { WriteOrderFile(o); }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void RemoveKitchenOrder(KitchenOrder o)
        {
            try { if (File.Exists(o.File)) File.Delete(o.File); }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void ClearKitchenDone()
        {
            // Only orders whose status is exactly "DONE" are removed.
            foreach (KitchenOrder o in LoadKitchenOrders())
                if (o.Status == "DONE") RemoveKitchenOrder(o);
        }

        public static KitchenOrder FindKitchenByKey(string key)
        {
            foreach (KitchenOrder o in LoadKitchenOrders())
                if (string.Equals(o.Key, key, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        public static void SetKitchenStatusByNumber(int orderNo, string status)
        {
            foreach (KitchenOrder o in LoadKitchenOrders())
                if (o.OrderNo == orderNo) { SetKitchenStatus(o, status); return; }
        }

        public static void SetKitchenTable(int orderNo, string table)
        {
            foreach (KitchenOrder o in LoadKitchenOrders())
            {
                if (o.OrderNo != orderNo) continue;
                // A null table is stored as an empty string.
                o.Table = table ?? "";
                try { WriteOrderFile(o); }
                catch (Exception ex) { Store.Log(ex); }
                return;
            }
        }

        public static void RemoveKitchenByNumber(int orderNo)
        {
            foreach (KitchenOrder o in LoadKitchenOrders())
                if (o.OrderNo == orderNo) { RemoveKitchenOrder(o); return; }
        }
        #endregion

        #region Parties

        /// <summary>On only when the owner's switch is on <i>and</i> the licence allows parties.</summary>
        public static bool PartiesEnabled { get { return Settings != null && Settings.GetBool("parties_enabled", false) && License.Allows("parties"); } }

        #endregion
        #region Logging
        /// <summary>Write a line to the log without failing when the log cannot be written.</summary>
        public static void Log(string msg)
        {
            // Each line is the clock's time, two spaces and the message, in UTF-8 without a byte
            // order mark, ended with CR LF.
            try
            {
                File.AppendAllText(Path.Combine(DataDir, "log.txt"),
                    Fmt.DateTime(Host.Clock.Now) + "  " + msg + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }
        /// <summary>
        /// The exception's full text, stack trace included, goes into the log.
        /// </summary>
        public static void Log(Exception ex) { Log(ex.ToString()); }
        #endregion

        /// <summary>
        /// Lets only one whole-file write run at a time, whatever the path.
        /// </summary>
        static readonly object _atomicLock = new object();

        /// <summary>Write the file as UTF-8 with a byte order mark through DurableFiles.Write,
        /// under the atomic lock, and tell the till link about the write.</summary>
        public static void WriteAtomic(string path, string content)
        {
            UTF8Encoding bom = new UTF8Encoding(true);
            // Null content is written as an empty body, so the file then holds only the byte order
            // mark.
            byte[] body = bom.GetBytes(content == null ? "" : content);
            byte[] payload = new byte[body.Length + bom.GetPreamble().Length];
            // The first three bytes are filled with the UTF-8 byte order mark, the same bytes that
            // GetPreamble returns, and the body is copied in after them.
            payload[0] = 0xEF; payload[1] = 0xBB; payload[2] = 0xBF;
            Buffer.BlockCopy(body, 0, payload, bom.GetPreamble().Length, body.Length);
            // Only the disk write is under the lock; TillLink.NoteWrite is told afterwards,
            // outside it.
            lock (_atomicLock) DurableFiles.Write(path, payload);
            TillLink.NoteWrite(path);
        }
        #region Sales files

        /// <summary>The day's sales file, in a folder per month.</summary>
        private static string SalesFile(DateTime day, bool create)
        {
            // One folder per month, named yyyy-MM in the invariant culture so the name does not
            // change with the machine's culture settings.
            string dir = Path.Combine(SalesDir, day.ToString("yyyy-MM", Fmt.Inv));
            // The folder is created only when writing; readers pass false and skip days that have
            // no file.
            if (create) Directory.CreateDirectory(dir);
            return Path.Combine(dir, day.ToString("yyyy-MM-dd", Fmt.Inv) + ".tsv");
        }

        public static void AppendSale(Sale s)
        {
            // Cloud sales go through the service; this throws rather than write a local file.
            if (CloudMode) throw new InvalidOperationException("cloud mode: a sale is POST /sales (CloudLink.Sell), never a file");
            // The seller is stamped, then the sale stamp is given, then the line is written;
            // AppendSaleAsIs expects both already set.
            StaffDesk.StampSeller(s);
            StampSale(s);
            AppendSaleAsIs(s);
        }

        /// <summary>One sale as its line in the sales file.</summary>
        public static string SaleTsv(Sale s)
        {
            return Tsv.SaleTsv(s);
        }

        /// <summary>Gives a sale its stamp once. A sale time close to the stamp's moment is
        /// replaced by it; a time further off is kept and written into the stamp.</summary>
        public static void StampSale(Sale s)
        {
            // A sale that already carries a stamp keeps it, so stamping twice changes nothing.
            if (s.Stamp.IsSet) return;
            System.DateTimeOffset received;
            Stamp st = Events.Take(out received);
            // Example: a sale timed 3 minutes before the stamp takes the stamp's moment; one timed
            // two hours earlier keeps its time, and that time is written into the stamp's At.
            if (s.Time == DateTime.MinValue || Math.Abs((s.Time - received.DateTime).TotalMinutes) < 10)
                s.Time = Events.Local(received);
            else
                st.At = Stamps.IsoAt(s.Time, TimeZoneInfo.Local);
            s.Stamp = st;
        }

        /// <summary>Record a sale that already has its number, its time and its stamp.</summary>
        private static void AppendSaleAsIs(Sale s)
        {
            // The line is built before the lock; only the append and the hold note run under it.
            string line = SaleTsv(s);
            // The day's file is picked from the sale's own time, so a sale timed on an earlier day
            // is written into that day's file.
            lock (_lock) { DurableFiles.Append(SalesFile(s.Time, true), line); HoldNoteReceipt(s); }
            // Eta.Enqueue and the push to the primary run after the file write, outside the lock.
            if (Eta.Enabled) Eta.Enqueue(s);
            if (TillLink.IsSecondary) TillLink.PushSale(line);
        }

        /// <summary>Receipts brought in from a linked till; a receipt already on file is skipped.</summary>
        public static string ImportLinkedSale(string tsv, string till) { return ImportLinkedSale(tsv, till, true); }

        /// <summary>Each incoming sale is checked against that day's file and appended only
        /// when it is not there yet; the stock moves only when <paramref name="applyStock"/>.</summary>
        public static string ImportLinkedSale(string tsv, string till, bool applyStock)
        {
            // Null text is read as an empty document, which adds nothing.
            List<Sale> incoming = ParseSaleTsv(tsv ?? "");
            int n = 0;
            lock (WriteLock)
            {
                foreach (Sale s in incoming)
                {
                    // A blank till name is recorded as till "2".
                    s.Till = Fmt.IsBlank(till) ? "2" : till;
                    bool dup = false;
                    // The day's file is read again for each incoming sale, so a sale already
                    // appended from this same batch is caught as a duplicate too.
                    foreach (Sale t in LoadSales(s.Time.Date, s.Time.Date))
                        if (LinkNumbers.SameSale(t, s)) { dup = true; break; }
                    // With applyStock off the sale is still filed and counted, but the stock is
                    // left as it is and a log line says so.
                    if (!dup) { AppendSaleAsIs(s); if (applyStock) ApplyStock(s, 1); else Log("till link: receipt " + s.ReceiptNo.ToString(Fmt.Inv) + " from till " + till + " filed again after a restore that kept the stock - the stock is not moved again"); n++; }
                }
            }
            if (n > 0) { NotifyExternalChange(); Log("till link: " + n + " receipt(s) from till " + till); }
            // Returns a small JSON reply with the count, for example {"ok":true,"added":3}.
            return "{\"ok\":true,\"added\":" + n.ToString(Fmt.Inv) + "}";
        }

        /// <summary>Parse a document of sale lines.</summary>
        public static List<Sale> ParseSaleTsv(string text)
        {
            return Tsv.ParseSaleTsv(text);
        }


        /// <summary>Every day's file in a range, read with DurableFiles.ReadAllLinesShared.</summary>
        public static List<Sale> LoadSales(DateTime from, DateTime to)
        {
            // Cloud sales come from the service for the same range.
            if (CloudMode) return CloudLink.Sales(from, to);
            var list = new List<Sale>();
            // Handed to Tsv.ParseSaleRow for every day, so rows from different days share one
            // lookup.
            var byNo = new Dictionary<string, Sale>();
            // Both ends are inclusive by date; a from later than to gives an empty list.
            for (DateTime d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                string f = SalesFile(d, false);
                if (!File.Exists(f)) continue;
                foreach (var ln in DurableFiles.ReadAllLinesShared(f)) Tsv.ParseSaleRow(ln, byNo, list);
            }
            // The result is sorted by sale time across all days.
            list.Sort((a, b) => a.Time.CompareTo(b.Time));
            return list;
        }

        public static void ClearSales()
        {
            // Clearing sales is done on the web in cloud mode.
            if (CloudMode) throw CloudOnlyWeb("web_only");
            lock (_lock)
            {
                // The whole sales folder is deleted and made again empty, and counter.txt is
                // removed, all under the lock.
                if (Directory.Exists(SalesDir)) Directory.Delete(SalesDir, true);
                Directory.CreateDirectory(SalesDir);
                string ctr = Path.Combine(DataDir, "counter.txt");
                if (File.Exists(ctr)) File.Delete(ctr);
            }
        }
        #endregion

        #region Sales

        public static bool RunningFromTempFolder()
        {
            try
            {
                // Both paths are trimmed of trailing separators and lower-cased before they are
                // compared.
                string dir = AppDir.TrimEnd('\\', '/').ToLowerInvariant();
                string temp = Path.GetTempPath().TrimEnd('\\', '/').ToLowerInvariant();
                // Running from inside the user's temp folder counts as running from a temp folder.
                if (dir.StartsWith(temp)) return true;
                if (dir.Contains("\\temp\\") && dir.Contains(".zip")) return true;
                // Also matches paths with temp\temp, rar$ or a .zip folder in them; any error
                // while checking gives false.
                return dir.Contains("\\temp\\temp") || dir.Contains("\\rar$") || dir.Contains(".zip\\");
            }
            catch { return false; }
        }

        /// <summary>The sales from the sale's own day up to today.</summary>
        public static List<Sale> RecordsSince(Sale s)
        {
            DateTime to = Host.Clock.Today;
            // A sale dated after today still has its own day included in the range.
            if (s.Time.Date > to) to = s.Time.Date;
            return LoadSales(s.Time.Date, to);
        }

        public static void CheckReturn(Sale original, List<SaleLine> returned)
        {
            var lines = new List<ReturnLine>();
            if (returned != null)
                foreach (SaleLine l in returned)
                    lines.Add(new ReturnLine { ProductId = l.ProductId, Qty = Math.Abs(l.Qty) });
            decimal left;
            string bad, kind = SaleChecks.CanReturn(original, RecordsSince(original), lines, out bad, out left);
            // An empty kind means the return is allowed.
            if (kind == "") return;
            if (kind == "already_void")
                throw new InvalidOperationException(L.T("return_voided", original.ReceiptNo));
            if (kind == "return_exceeds")
            {
                string nm = bad;
                string unit = "";
                // The product's name and unit come from the original sale's line; when no line
                // matches, the product id is shown instead.
                foreach (SaleLine l in original.Lines)
                    if (l.ProductId == bad) { nm = l.Name; unit = l.Unit; break; }
                // The quantity still returnable is shown clamped at 0.
                throw new InvalidOperationException(L.T("return_exceeds_left", nm, Fmt.Qty(Math.Max(0, left), unit)));
            }
            if (kind == "no_lines" || kind == "bad_qty")
                throw new InvalidOperationException(L.T("return_nothing"));
            // Any other kind is reported as the receipt not being a sale that can be returned.
            throw new InvalidOperationException(L.T("void_not_sale", original.ReceiptNo));
        }

        public static bool IsVoided(Sale s)
        {
            DateTime to = Host.Clock.Today;
            if (s.Time.Date > to) to = s.Time.Date;
            // Scans from the sale's day to today for a VOID that carries the same receipt number.
            foreach (Sale t in LoadSales(s.Time.Date, to))
                if (t.Kind == "VOID" && t.ReceiptNo == s.ReceiptNo) return true;
            return false;
        }

        public static void VoidSale(Sale original) { VoidSale(original, null); }

        /// <summary>Records the void under the original's number, then reverses credit, points,
        /// stamps and stock; a failure after the void is saved is reported once all ran.</summary>
        public static void VoidSale(Sale original, List<SalePayment> pay)
        {
            // In cloud mode the service records the void and this method does nothing more.
            if (CloudMode) { CloudLink.VoidSale(original); return; }
            // SaleChecks.CanVoid reads the records from the sale's day onwards; an already voided
            // sale or one with returns is refused.
            string why = SaleChecks.CanVoid(original, RecordsSince(original));
            if (why == "already_void")
                throw new InvalidOperationException(L.T("already_voided", original.ReceiptNo));
            if (why == "has_returns")
                throw new InvalidOperationException(L.T("void_has_returns", original.ReceiptNo));
            if (why != "")
                throw new InvalidOperationException(L.T("void_not_sale", original.ReceiptNo));

            Sale v = new Sale();
            // The void keeps the original's receipt number; amounts are negated and the rates are
            // copied so the reversal mirrors the sale.
            v.ReceiptNo = original.ReceiptNo;
            v.Time = Host.Clock.Now;
            v.Kind = "VOID";
            v.Paid = -original.Paid;
            v.Tender = original.Tender;
            v.Discount = -original.Discount;
            v.PaidCash = -original.PaidCash;
            v.PaidCard = -original.PaidCard;
            v.VatPercent = original.VatPercent;
            v.VatAdded = original.VatAdded;
            v.ServicePercent = original.ServicePercent;
            v.CustomerId = original.CustomerId;
            v.CustomerName = original.CustomerName;
            // The void is recorded under the cashier now signed in, not the original seller.
            v.Cashier = Session.Name;
            foreach (SaleLine l in original.Lines)
            {
                SaleLine r = new SaleLine();
                r.ProductId = l.ProductId;
                r.Name = l.Name;
                r.Category = l.Category;
                r.Price = l.Price;
                r.Cost = l.Cost;
                // Each line is copied with its quantity and discount negated; a missing lot
                // becomes an empty string.
                r.Qty = -l.Qty;
                r.Discount = -l.Discount;
                r.Modifiers = l.Modifiers;
                r.Unit = l.Unit;
                r.Lot = l.Lot ?? "";
                v.Lines.Add(r);
            }
            // Promotions.Negate mirrors the original's promotion effects onto the void.
            ZalteRio.Promotions.Negate(original, v);
            if (original.Order != null) v.Order = original.Order.ForReversal();
            // Payments given by the caller are used as they are; otherwise DeskPay.Negated builds
            // them from the original's payments.
            v.Pay.AddRange(pay ?? DeskPay.Negated(original));
            // Points and stamps to take back are worked out before the void line is written.
            List<PointsEntry> points = PrepareReversalPoints(original, v);
            StampEntry stamps = PrepareReversalStamps(original, v);
            // From here the void is on file; the steps below cannot undo it.
            AppendSale(v);
            try { JobDesk.OnVoid(original); }
            catch (Exception ex) { Log(ex); }

            // Keeps the first failure; every later step still runs, and only then is the failure
            // thrown wrapped.
            Exception failed = null;
            if (original.Tender == "CREDIT")
            {
                try
                {
                    // Ledgers.VoidReversal works out, from the credit book, the line that reverses
                    // this receipt's charge, or null when there is nothing to reverse.
                    CreditEntry back = Ledgers.VoidReversal(LoadCredit(), original.ReceiptNo, original.CustomerId, Host.Clock.Now);
                    if (back != null) AppendCredit(back.Type, CustomerOf(back), back.Amount, back.ReceiptNo, back.Note);
                    // LastVoidInsPaid holds what InsDesk.OnVoid returns for the voided sale.
                    LastVoidInsPaid = InsDesk.OnVoid(original);
                }
                catch (Exception ex) { Log(ex); failed = ex; }
            }
            try { WriteSalePoints(v, points); }
            catch (Exception ex) { Log(ex); if (failed == null) failed = ex; }
            try { WriteSaleStamps(v, stamps); }
            catch (Exception ex) { Log(ex); if (failed == null) failed = ex; }
            // The void's lines carry negated quantities, so sign 1 moves stock back in: a line of
            // 2 sold becomes -2 and puts 2 back.
            try { ApplyStock(v, 1); }
            catch (Exception ex) { Log(ex); if (failed == null) failed = ex; }
            // The message says the void was saved, with the first failure's text, and that failure
            // is kept as the inner exception.
            if (failed != null)
                throw new InvalidOperationException(L.T("void_saved_but", original.ReceiptNo, failed.Message), failed);
        }

        /// <summary>Charges a credit sale to its customer's account.</summary>
        public static void ChargeCreditSale(Sale s)
        {
            // Only a local CREDIT sale with a customer id is charged; everything else returns
            // without a line.
            if (CloudMode || s == null || s.Tender != "CREDIT" || Fmt.IsBlank(s.CustomerId)) return;
            // A negative total is charged as 0.
            decimal amount = s.Total < 0 ? 0 : s.Total;
            Customer c = FindCustomer(s.CustomerId);
            if (c == null)
            {
                // An id not in Customers gets a Customer built from the sale's id and name, only
                // for this line; it is not added to Customers.
                c = new Customer();
                c.Id = s.CustomerId;
                c.Name = s.CustomerName;
            }
            AppendCredit("CHARGE", c, amount, s.ReceiptNo, "");
        }

        /// <summary>Books the credit charges and void reversals the last 62 days of sales
        /// call for but the ledger lacks; returns how many were booked.</summary>
        public static int RepairCredit()
        {
            // Does nothing in cloud or kitchen mode.
            if (CloudMode || KitchenMode) return 0;
            List<Sale> sales = LoadSales(Host.Clock.Today.AddDays(-62), Host.Clock.Today);
            List<CreditEntry> book = LoadCredit();
            string till = Events.TillId;
            // Charges and void reversals the last 62 days of sales call for but the book lacks are
            // found by comparing the sales with the credit book.
            List<CreditEntry> missing = Ledgers.MissingCharges(sales, book, till, Host.Clock.Now);
            missing.AddRange(Ledgers.MissingVoidReversals(sales, book, till, Host.Clock.Now));
            foreach (CreditEntry e in missing)
            {
                // Each missing line is appended with a fresh stamp and logged, so a second run
                // finds nothing left to book.
                AppendCredit(e.Type, CustomerOf(e), e.Amount, e.ReceiptNo, e.Note);
                Log("credit repair: " + e.Type + " " + Fmt.Money(e.Amount) + " for receipt " + e.ReceiptNo.ToString(Fmt.Inv) +
                    " (" + e.CustomerName + ") was missing from the ledger");
            }
            return missing.Count;
        }

        private static Customer CustomerOf(CreditEntry e)
        {
            // When the id is not in Customers, a Customer is built from the entry's id and name
            // and not added to the list.
            Customer c = FindCustomer(e.CustomerId);
            if (c != null) return c;
            c = new Customer();
            c.Id = e.CustomerId;
            c.Name = e.CustomerName;
            return c;
        }

        public static Sale ReturnSale(Sale original, List<SaleLine> returned, string tender)
        {
            return ReturnSale(original, returned, tender, null);
        }

        public static Sale ReturnSale(Sale original, List<SaleLine> returned, string tender, List<SalePayment> pay)
        {
            // In cloud mode the service records the return and its result is returned.
            if (CloudMode) return CloudLink.ReturnSale(original, returned, tender, pay);
            // CheckReturn throws when the return is not allowed, before anything is written.
            CheckReturn(original, returned);
            Sale r = ReturnSaleRecord(original, returned, tender, pay);
            if (tender == "CREDIT" && !Fmt.IsBlank(original.CustomerId))
            {
                // The credit line gets the refund as a positive amount: the return's total is
                // negative, so -r.Total flips it.
                CreditEntry e = Ledgers.ReturnCredit(LoadCredit(), r.ReceiptNo, original.ReceiptNo,
                    original.CustomerId, original.CustomerName, -r.Total, Host.Clock.Now);
                if (e != null) AppendCredit(e.Type, CustomerOf(e), e.Amount, e.ReceiptNo, e.Note);
            }
            return r;
        }

        private static Sale ReturnSaleRecord(Sale original, List<SaleLine> returned, string tender, List<SalePayment> pay)
        {
            Sale r = new Sale();
            // A RETURN carries a new receipt number of its own and points back to the original
            // through RefNo.
            r.Kind = "RETURN";
            r.Time = Host.Clock.Now;
            r.RefNo = original.ReceiptNo;
            r.Tender = tender;
            r.VatPercent = original.VatPercent;
            r.VatAdded = original.VatAdded;
            r.ServicePercent = original.ServicePercent;
            r.CustomerId = original.CustomerId;
            r.CustomerName = original.CustomerName;
            r.Cashier = Session.Name;
            foreach (SaleLine l in returned)
            {
                SaleLine n = new SaleLine();
                n.ProductId = l.ProductId;
                n.Name = l.Name;
                n.Category = l.Category;
                n.Price = l.Price;
                n.Cost = l.Cost;
                // Quantities and discounts are forced negative, whatever sign the caller gave
                // them.
                n.Qty = -Math.Abs(l.Qty);
                n.Discount = -Math.Abs(l.Discount);
                n.Modifiers = l.Modifiers;
                n.Unit = l.Unit;
                n.Lot = l.Lot ?? "";
                // A line without a lot takes the lot of the first original line for the same
                // product that has one.
                if (n.Lot.Length == 0)
                {
                    foreach (SaleLine o in original.Lines)
                        if (o.ProductId == l.ProductId && !string.IsNullOrEmpty(o.Lot)) { n.Lot = o.Lot; break; }
                }
                r.Lines.Add(n);
            }
            // What was returned and refunded before is read once, and the discounts, promotions
            // and charges are shared out so repeated returns do not take them back twice.
            List<Sale> since = RecordsSince(original);
            Dictionary<string, decimal> soFar = SaleChecks.ReturnedSoFar(original, since);
            Returns.ShareDiscounts(original, r, soFar);
            ZalteRio.Promotions.ShareOnReturn(original, r, soFar);
            Returns.ShareCharges(original, r, soFar, SaleChecks.RefundedSoFar(original, since));
            // Paid equals the total, which is negative for a return.
            r.Paid = r.Total;
            // A split return is refunded all in cash.
            if (tender == "SPLIT")
            {
                r.PaidCash = r.Total;
                r.Tender = "CASH";
            }
            if (pay != null && pay.Count > 0)
            {
                r.Pay.AddRange(pay);
                // Payments the caller gave are dropped when SalePayments.Check finds anything
                // wrong with them, leaving the return without a payment list.
                if (SalePayments.Check(r).Length > 0) r.Pay.Clear();
            }
            List<PointsEntry> points = PrepareReversalPoints(original, r);
            StampEntry stamps = PrepareReversalStamps(original, r);
            // The number is taken first; the sale is then written with it under _lock.
            int no = NextReceiptNo();
            lock (_lock)
            {
                r.ReceiptNo = no;
                AppendSale(r);
            }
            // Points failures propagate to the caller after the return is already on file; a
            // stamps failure is only logged.
            WriteSalePoints(r, points);
            try { WriteSaleStamps(r, stamps); }
            catch (Exception ex) { Log(ex); }
            // The return's lines are negative, so sign 1 moves the returned quantity back into
            // stock.
            ApplyStock(r, 1);
            return r;
        }
        #endregion

        #region Back-office users
        static string UsersPath { get { return Path.Combine(DataDir, "users.txt"); } }

        public static void LoadUsers()
        {
            // In cloud mode the user list is not loaded from file.
            if (CloudMode) return;
            // A missing users.txt leaves an empty list rather than keeping the old one.
            Users = new List<User>();
            if (!File.Exists(UsersPath)) return;
            foreach (string raw in File.ReadAllLines(UsersPath, Encoding.UTF8))
            {
                // Lines that do not parse come back null and are skipped.
                User u = Tsv.ParseUserLine(raw);
                if (u != null) Users.Add(u);
            }
            // A user saved without an Id is given one and the file is saved again.
            bool gave = false;
            foreach (User u in Users)
                if (Fmt.IsBlank(u.Id)) { u.Id = NewUserId(); gave = true; }
            // The save that stores the new ids may fail; the failure is only logged and the ids
            // are given again on the next load.
            if (gave) { try { SaveUsers(); Log("users: gave an id to the account(s) saved without one"); } catch (Exception ex) { Log(ex); } }
        }

        public static void SaveUsers()
        {
            // Users are managed on the web in cloud mode.
            if (CloudMode) throw CloudOnlyWeb("web_only_users");
            WriteAtomic(UsersPath, Tsv.UsersText(Users));
        }

        public static bool HasUsers()
        {
            // Inactive accounts do not count, so a file holding only disabled users reads as
            // having none.
            foreach (User u in Users)
                if (u.Active) return true;
            return false;
        }

        /// <summary>The account with this id; null when none carries it.</summary>
        public static User FindUser(string id)
        {
            // The id must match exactly, including case.
            foreach (User u in Users)
                if (u.Id == id) return u;
            return null;
        }

        public static User FindUserByName(string name) { return ProductRules.FindUserByName(Users, name); }

        /// <summary>The account whose card was swiped. The code goes through
        /// <see cref="Cards.Normalize"/> first; in cloud mode the service signs the card in.</summary>
        public static User FindUserByCard(string code)
        {
            // The swiped code is normalised by Cards.Normalize first; an empty result finds no
            // one.
            string c = Cards.Normalize(code);
            if (c.Length == 0) return null;
            // In cloud mode the service signs the card in; a bad login gives null and any other
            // cloud error is rethrown.
            if (CloudMode) { try { return CloudLink.SignIn(null, "", c); } catch (CloudException ex) { if (ex.Code == "bad_login") return null; throw; } }
            // Locally only an active account whose stored card equals the normalised code is
            // found.
            foreach (User u in Users) if (u.Active && u.Card == c) return u;
            return null;
        }

        public static bool CloudAllows(string cap) { return CloudLink.Allows(cap); }

        /// <summary>The refusal for something that is done on the web in cloud mode.</summary>
        public static InvalidOperationException CloudOnlyWeb(string key)
        {
            // The key passed in picks the message the exception carries.
            return new InvalidOperationException(CT.T(key));
        }
        #endregion

        #region Products
        static string ProductsPath { get { return Path.Combine(DataDir, "products.txt"); } }

        public static void Reload()
        {
            // In cloud mode the settings are opened as CloudSettings and the rest comes from
            // CloudLink.LoadBundle instead of the local files.
            if (CloudMode)
            {
                Settings = new CloudSettings(Path.Combine(DataDir, "settings.txt"));
                CloudLink.LoadBundle();
                return;
            }
            Settings = new SettingsStore(Path.Combine(DataDir, "settings.txt"));
            // Lots are loaded last; each loader replaces its list.
            LoadProducts(); LoadPromotions(); LoadCustomers(); LoadSuppliers(); LoadUsers(); LoadLots();
        }

        public static void LoadProducts()
        {
            if (CloudMode) return;
            // Held across the file check, the read and the recipe cost refresh, so the list is
            // replaced in one step.
            lock (WriteLock)
            {
                // With no products file, an empty catalogue is saved at once, which creates the
                // file.
                if (!File.Exists(ProductsPath)) { Products = new List<Product>(); SaveProducts(); return; }
                Products = ReadProductsFile(ProductsPath);
                // Recipe costs are refreshed only when the catalogue uses recipe columns.
                if (Tsv.UsesRecipeColumns(Products)) Recipes.RefreshCosts(Products);
            }
        }

        public static List<Product> ReadProductsFile(string path)
        {
            // The file is read as UTF-8 and parsed in one pass.
            return Tsv.ParseProducts(File.ReadAllLines(path, Encoding.UTF8));
        }

        /// <summary>One catalogue row, exactly as the till reads it off disk.</summary>
        public static Product ParseProductLine(string raw, int fallbackOrder)
        {
            return Tsv.ParseProductLine(raw, fallbackOrder);
        }

        public static void SaveProducts()
        {
            // Marked dirty first, in both cloud and local mode.
            MenuAuto.MarkDirty();
            // In cloud mode the products go to the service and no local file is written.
            if (CloudMode) { CloudLink.PushProducts(); return; }
            WriteAtomic(ProductsPath, Tsv.ProductsText(Products));
        }

        public static List<Product> Variants(string parentId) { return ProductRules.Variants(Products, parentId); }

        public static bool HasVariants(Product p) { return ProductRules.HasVariants(Products, p); }

        public static string VariantName(Product parent, string label) { return ProductRules.VariantName(parent, label); }

        public static void SyncVariants(Product parent) { ProductRules.SyncVariants(Products, parent); }

        /// <summary>Removes the product with its variants, their stock moved out first.</summary>
        public static void RemoveProduct(Product p)
        {
            // The variants and then the parent are removed together, their stock moved out under
            // the reference "deleted"; nothing is saved here.
            List<Product> gone = Variants(p.Id);
            gone.Add(p);
            DeleteProducts(gone, "deleted");
        }

        public static decimal VariantStock(Product parent) { return ProductRules.VariantStock(Products, parent); }

        public static string NewProductId() { return Ids.New(); }

        public static List<string> Categories() { return ProductRules.Categories(Products); }

        public static void AddInCategory(Product p) { ProductRules.AddInCategory(Products, p); }

        public static Product FindById(string id) { return ProductRules.FindById(Products, id); }

        public static int CategoryCount(string category) { return ProductRules.CategoryCount(Products, category); }

        /// <summary>Moves every product of one category to another; the no-print mark goes
        /// with it when the target category is new.</summary>
        public static int MoveCategory(string from, string to)
        {
            // Whether the target category existed is read before the move, since the move itself
            // may create it.
            bool existed = Categories().Contains(to);
            int moved = ProductRules.MoveCategory(Products, from, to);
            // Example: moving a no-print "Drinks" into a new category carries the mark over; into
            // an existing one, the mark is dropped from "Drinks" and the target keeps its own.
            if (CategoryNoPrint(from))
            {
                SetCategoryNoPrint(from, false);
                if (!existed) SetCategoryNoPrint(to, true);
                // A failed settings save is only logged; the products have already moved.
                try { Settings.Save(); }
                catch (Exception ex) { Log(ex); }
            }
            return moved;
        }

        public static List<string> NoPrintCategories() { return ProductRules.NoPrintCategories(Settings); }

        public static bool CategoryNoPrint(string key) { return ProductRules.CategoryNoPrint(Settings, key); }

        public static void SetCategoryNoPrint(string key, bool on) { ProductRules.SetCategoryNoPrint(Settings, key, on); }

        public static bool SaleNeedsReceipt(Sale s) { return ProductRules.SaleNeedsReceipt(s, NoPrintCategories()); }

        public static void ReorderCategories(List<string> order) { ProductRules.ReorderCategories(Products, order); }

        public static bool InferCook(string category) { return ProductRules.InferCook(category); }

        public static Product FindByBarcode(string code) { return ProductRules.FindByBarcode(Products, code); }

        public static Product ParseScaleBarcode(string code, out decimal qty)
        {
            qty = 0;
            // With the feature off or a blank code, null is returned and qty stays 0.
            if (!Feature("feat_scale_barcodes") || Fmt.IsBlank(code)) return null;
            // The scale prefix defaults to "2" and the format to "price" when the settings are not
            // set.
            return ProductRules.ParseScaleBarcode(Products, code, Settings.Get("scale_prefix", "2"),
                Settings.Get("scale_format", "price"), ref qty);
        }

        public static ScaleLabel ReadScaleLabel(string code)
        {
            // Off or blank gives null, as in ParseScaleBarcode.
            if (!Feature("feat_scale_barcodes") || Fmt.IsBlank(code)) return null;
            return ProductRules.ReadScaleLabel(Products, code, Settings.Get("scale_prefix", "2"),
                Settings.Get("scale_format", "price"), -1m);
        }

        /// <summary>A feature is on when its setting is on and the licence allows it; in cloud
        /// mode the service decides.</summary>
        public static bool Feature(string key)
        {
            // In cloud mode the service decides and the local settings are not read.
            if (CloudMode) return CloudLink.Feature(key);
            // A null Settings or a switch that is off gives false before the licence is asked.
            if (Settings == null || !Settings.GetBool(key, false)) return false;
            return License.Allows(key);
        }

        /// <summary>
        /// Unlike Feature, a missing setting, or a null Settings, counts as on.
        /// </summary>
        public static bool FieldOn(string key) { return Settings == null || Settings.GetBool(key, true); }
        #endregion

        #region Receiving + stock moves
        static string ReceivingPath { get { return Path.Combine(DataDir, "receiving.tsv"); } }

        public static Stamp AppendReceiving(Product p, decimal qty, Supplier sup, DateTime expiry)
        {
            return AppendReceiving(p, qty, sup, expiry, Session.Name);
        }

        public static Stamp AppendReceiving(Product p, decimal qty, Supplier sup, DateTime expiry, string who)
        {
            // Stock is managed on the web in cloud mode.
            if (CloudMode) throw CloudOnlyWeb("web_only_stock");
            System.DateTimeOffset at;
            // The returned stamp lets the caller tie the stock move to this receiving line.
            Stamp st = Events.Take(out at);
            lock (_lock)
            {
                string line = Tsv.ReceivingLine(Events.Local(at), p, qty, sup, expiry, who, st);
                DurableFiles.Append(ReceivingPath, line);
            }
            return st;
        }

        public static void ReceiveStock(Product p, decimal qty, Supplier sup, DateTime expiry, string who)
        {
            if (CloudMode) throw CloudOnlyWeb("web_only_stock");
            Stamp st = null;
            // A failure to write the receiving line is only logged; the stock is still moved.
            try { st = AppendReceiving(p, qty, sup, expiry, who); }
            catch (Exception ex) { Log(ex); }
            // The reference reads like "receiving#12 supplier:<id>"; without a line the #number is
            // left out, and without a supplier the supplier part.
            MoveStock(p, qty, "receive", "receiving" + (st != null ? "#" + st.Seq.ToString(Fmt.Inv) : "") +
                (sup != null ? " supplier:" + sup.Id : ""), who);
        }

        public static List<Receiving> LoadReceiving()
        {
            var list = new List<Receiving>();
            // A missing file means nothing has been received yet.
            if (!File.Exists(ReceivingPath)) return list;
            foreach (var ln in DurableFiles.ReadAllLinesShared(ReceivingPath))
            {
                Receiving r = Tsv.ParseReceivingLine(ln);
                if (r != null) list.Add(r);
            }
            return list;
        }

        public static List<Receiving> ReceivingFor(string supplierId)
        {
            var list = new List<Receiving>();
            // Reads the whole receiving file and keeps the lines for one supplier id.
            foreach (Receiving r in LoadReceiving())
                if (r.SupplierId == supplierId) list.Add(r);
            return list;
        }

        public static void MoveStock(Product p, decimal delta, string kind, string reference)
        {
            MoveStock(p, delta, kind, reference, Session.Name);
        }

        public static void MoveStock(Product p, decimal delta, string kind, string reference, string user)
        {
            // A null product or a zero change writes nothing.
            if (p == null || delta == 0) return;
            lock (StockLog.Lock)
            {
                // One batch holding a single move, committed under StockLog.Lock.
                StockLog.Batch batch = new StockLog.Batch();
                batch.Move(p, delta, kind, reference, user);
                batch.Commit();
            }
        }

        public static void SetStock(Product p, decimal value, string kind, string reference)
        {
            SetStock(p, value, kind, reference, Session.Name);
        }

        public static void SetStock(Product p, decimal value, string kind, string reference, string user)
        {
            if (p == null) return;
            // Example: stock 8 set to 5 moves -3; setting it to 8 again moves 0, which MoveStock
            // ignores.
            lock (StockLog.Lock) { MoveStock(p, value - p.Stock, kind, reference, user); }
        }

        /// <summary>Moves the products' stock out in one batch, then drops them from the list.</summary>
        public static void DeleteProducts(IEnumerable<Product> list, string reference)
        {
            // Copied first, so a live list such as Products can be passed while products are
            // removed below.
            List<Product> gone = new List<Product>(list);
            lock (StockLog.Lock)
            {
                StockLog.Batch batch = new StockLog.Batch();
                foreach (Product p in gone)
                    batch.Move(p, -p.Stock, "delete", reference, Session.Name);
                batch.Commit();
            }
            // Products leave the list only after the batch is committed; the catalogue is not
            // saved here.
            foreach (Product p in gone) Products.Remove(p);
        }

        /// <summary>Moves the stock of every tracked product a sale uses (through its recipe
        /// when recipes are on), <paramref name="sign"/> 1 for a sale.</summary>
        public static void ApplyStock(Sale s, int sign)
        {
            // Stock is not kept locally in cloud mode.
            if (CloudMode) return;
            bool moved = false;
            string kind = StockMoves.SaleKind(s, sign);
            string reference = StockMoves.SaleReference(s);
            bool recipes = Feature("feat_recipes");
            lock (StockLog.Lock)
            {
                StockLog.Batch batch = new StockLog.Batch();
                foreach (SaleLine l in s.Lines)
                {
                    // A line whose product is no longer in the catalogue is skipped.
                    Product p = FindById(l.ProductId);
                    if (p == null) continue;
                    // Recipes.Effect gives the quantities each line takes, through the product's
                    // recipe when recipes are on.
                    foreach (RecipeNeed need in Recipes.Effect(Products, p, l.Qty, l.Modifiers, recipes))
                    {
                        if (!need.Product.Tracked) continue;
                        // Example: a line of 2 with sign 1 moves -2; a return line of -1 moves +1.
                        // The lot applies only to the sold product itself, not to recipe
                        // ingredients.
                        batch.Move(need.Product, -sign * need.Qty, kind, reference, s.Cashier, need.Product == p ? l.Lot : "");
                        moved = true;
                    }
                }
                batch.Commit();
            }
            // The catalogue is saved only when at least one tracked product moved.
            if (moved) SaveProducts();
        }

        public static bool OnTill(Product p) { return !Recipes.HiddenFromTill(p, Feature("feat_recipes")); }
        #endregion

        #region Customers + suppliers
        static string CustomersPath { get { return Path.Combine(DataDir, "customers.txt"); } }
        static string SuppliersPath { get { return Path.Combine(DataDir, "suppliers.txt"); } }

        public static void LoadCustomers()
        {
            // Customers are not loaded from file in cloud mode.
            if (CloudMode) return;
            var list = new List<Customer>();
            if (File.Exists(CustomersPath))
                foreach (string raw in File.ReadAllLines(CustomersPath, Encoding.UTF8))
                {
                    Customer c = Tsv.ParseCustomerLine(raw);
                    if (c != null) list.Add(c);
                }
            // The list is built first and then swapped in, so Customers is never seen half filled.
            Customers = list;
        }

        public static void SaveCustomers()
        {
            // In cloud mode the customers are pushed to the service.
            if (CloudMode) { CloudLink.PushCustomers(); return; }
            WriteAtomic(CustomersPath, Tsv.CustomersText(Customers));
        }

        public static Customer FindCustomer(string id)
        {
            // The id must match exactly.
            foreach (Customer c in Customers)
                if (c.Id == id) return c;
            return null;
        }

        public static void LoadSuppliers()
        {
            if (CloudMode) return;
            var list = new List<Supplier>();
            if (File.Exists(SuppliersPath))
                foreach (string raw in File.ReadAllLines(SuppliersPath, Encoding.UTF8))
                {
                    Supplier s = Tsv.ParseSupplierLine(raw);
                    if (s != null) list.Add(s);
                }
            // Like LoadCustomers, the new list replaces Suppliers only once it is complete.
            Suppliers = list;
        }

        public static void SaveSuppliers()
        {
            // Suppliers are managed on the web in cloud mode.
            if (CloudMode) throw CloudOnlyWeb("web_only");
            WriteAtomic(SuppliersPath, Tsv.SuppliersText(Suppliers));
        }

        public static Supplier FindSupplier(string id)
        {
            foreach (Supplier s in Suppliers)
                if (s.Id == id) return s;
            return null;
        }

        public static Supplier FindSupplierByName(string name) { return ProductRules.FindSupplierByName(Suppliers, name); }

        public static Supplier GetOrCreateSupplier(string name, string phone)
        {
            // An existing supplier found by name is returned as it is, and its phone is not
            // changed.
            Supplier s = FindSupplierByName(name);
            if (s != null) return s;
            s = new Supplier();
            s.Id = NewSupplierId();
            s.Name = name.Trim();
            s.Phone = (phone ?? "").Trim();
            Suppliers.Add(s);
            SaveSuppliers();
            return s;
        }

        public static Customer FindCustomerByName(string name) { return ProductRules.FindCustomerByName(Customers, name); }

        public static Customer GetOrCreateCustomer(string name, string phone)
        {
            // A customer found by name is returned even in cloud mode.
            Customer c = FindCustomerByName(name);
            if (c != null) return c;
            // In cloud mode the new customer is made by the service.
            if (CloudMode) return CloudLink.CreateCustomer(name, phone);
            c = new Customer();
            c.Id = NewCustomerId();
            c.Name = name.Trim();
            c.Phone = (phone ?? "").Trim();
            Customers.Add(c);
            SaveCustomers();
            // A secondary till pushes the new customer on to the primary, and welcome points are
            // given when loyalty is on.
            if (TillLink.IsSecondary) TillLink.PushCustomer(c);
            GiveWelcome(c);
            return c;
        }

        public static string NewCustomerId() { return Ids.New(); }

        public static string NewSupplierId() { return Ids.New(); }

        /// <summary>The customer by id, else by name, else a new one; the given fields that
        /// are not blank are written over it and the list is saved.</summary>
        public static Customer EnsureCustomer(string id, string name, string phone, string note, string taxNo, bool wholesale)
        {
            // The search goes by id first, then by name.
            Customer c = Fmt.IsBlank(id) ? null : FindCustomer(id);
            if (c == null && !Fmt.IsBlank(name)) c = FindCustomerByName(name);
            if (c == null)
            {
                c = new Customer();
                // A new customer keeps the given id, trimmed, or gets a fresh one when it is
                // blank.
                c.Id = Fmt.IsBlank(id) ? NewCustomerId() : id.Trim();
                Customers.Add(c);
            }
            // Blank fields leave the existing values alone; wholesale can be turned on here but
            // never turned off.
            if (!Fmt.IsBlank(name)) c.Name = name.Trim();
            if (!Fmt.IsBlank(phone)) c.Phone = phone.Trim();
            if (!Fmt.IsBlank(note)) c.Note = note.Trim();
            if (!Fmt.IsBlank(taxNo)) c.TaxNo = taxNo.Trim();
            if (wholesale) c.Wholesale = true;
            SaveCustomers();
            return c;
        }
        #endregion

        #region Lots + purchase orders
        static string LotsPath { get { return Path.Combine(DataDir, "lots.tsv"); } }
        static string LotMovesPath { get { return Path.Combine(DataDir, "lots-moves.tsv"); } }
        static string PoDir { get { return Path.Combine(DataDir, "po"); } }

        /// <summary>
        /// Lots and purchasing are both off in cloud and kitchen mode, whatever the setting.
        /// </summary>
        public static bool LotsOn { get { return !CloudMode && !KitchenMode && Feature("feat_lots"); } }

        public static bool PurchasingOn { get { return !CloudMode && !KitchenMode && Feature("feat_purchasing"); } }

        public static List<Lot> Lots
        {
            get
            {
                // Loaded on first use.
                if (_lots == null) LoadLots();
                return _lots;
            }
        }

        public static void LoadLots()
        {
            List<Lot> list = new List<Lot>();
            try
            {
                // Any read or parse error leaves an empty list and is logged.
                if (!CloudMode && File.Exists(LotsPath))
                    list = ZalteRio.Lots.Parse(File.ReadAllLines(LotsPath, Encoding.UTF8));
            }
            catch (Exception ex) { Log(ex); }
            _lots = list;
        }

        public static void SaveLots()
        {
            // Only a local single or primary till writes lots.tsv; nothing is written before the
            // lots were loaded.
            if (CloudMode || TillLink.IsSecondary || _lots == null) return;
            lock (_lock) WriteAtomic(LotsPath, ZalteRio.Lots.Text(_lots));
        }

        public static void AppendLotMove(LotMove m)
        {
            // Lot moves are recorded only on a local single or primary till.
            if (CloudMode || TillLink.IsSecondary || m == null) return;
            lock (_lock)
                DurableFiles.Append(LotMovesPath, ZalteRio.Lots.MoveLine(m.Stamp, m.LotId, m.ProductId, m.Delta, m.After, m.Kind, m.Ref, m.User));
        }

        public static List<LotMove> LoadLotMoves()
        {
            // A missing file gives an empty list.
            if (CloudMode || !File.Exists(LotMovesPath)) return new List<LotMove>();
            return ZalteRio.Lots.ParseMoves(File.ReadAllLines(LotMovesPath, Encoding.UTF8));
        }

        public static List<Lot> LotsOf(Product p)
        {
            // A null product gives an empty list.
            if (p != null) return ZalteRio.Lots.Of(Lots, p.Id, true);
            return new List<Lot>();
        }

        /// <summary>A delivery received: the cost taken over when given (a negative cost keeps
        /// the product's), a lot opened when lots are on, the receiving line written and the
        /// stock moved in. Returns the lot, or null.</summary>
        public static Lot ReceiveDelivery(Product p, decimal qty, decimal unitCost, Supplier sup, DateTime expiry, string lotRef, string poId, string who)
        {
            if (CloudMode) throw CloudOnlyWeb("web_only_stock");
            // A null product or a quantity of 0 or less receives nothing and returns null.
            if (p == null || qty <= 0) return null;
            bool hasCost = unitCost >= 0;
            // Example: a unitCost of -1 keeps the product's cost; 3.50 becomes its new cost and is
            // used for the lot and the line.
            if (hasCost && unitCost != p.Cost) p.Cost = unitCost;
            decimal cost = hasCost ? unitCost : p.Cost;
            System.DateTimeOffset at;
            Stamp st = Events.Take(out at);
            DateTime time = Events.Local(at);
            Lot lot = null;
            // With lots off, the expiry is written on the product itself when one is given.
            if (LotsOn) lot = LotBook.Receive(p, qty, cost, expiry, sup, lotRef, poId, time, st, who);
            else if (expiry > DateTime.MinValue) p.Expiry = expiry;
            try
            {
                lock (_lock)
                {
                    string line = Tsv.ReceivingLine(time, p, qty, cost, sup, expiry, who, st,
                        lot != null ? lot.Id : "", lotRef ?? "", poId ?? "");
                    DurableFiles.Append(ReceivingPath, line);
                }
            }
            catch (Exception ex) { Log(ex); }
            // The reference carries the line's number, the supplier and the purchase order when
            // there is one.
            MoveStock(p, qty, "receive", "receiving#" + st.Seq.ToString(Fmt.Inv) +
                (sup != null ? " supplier:" + sup.Id : "") + (Fmt.IsBlank(poId) ? "" : " po:" + poId), who);
            return lot;
        }

        public static List<PurchaseOrder> LoadPurchaseOrders()
        {
            var list = new List<PurchaseOrder>();
            // Nothing is loaded in cloud mode or when no purchase orders have been saved.
            if (CloudMode || !Directory.Exists(PoDir)) return list;
            foreach (string f in Directory.GetFiles(PoDir, "*.tsv"))
            {
                try
                {
                    PurchaseOrder po = PurchaseOrders.Parse(File.ReadAllLines(f, Encoding.UTF8));
                    // An order that parses without an id is dropped; an unreadable file is logged
                    // and skipped.
                    if (po != null && po.Id.Length > 0) list.Add(po);
                }
                catch (Exception ex) { Log(ex); }
            }
            PurchaseOrders.SortNewestFirst(list);
            return list;
        }

        public static PurchaseOrder LoadPurchaseOrder(string id)
        {
            // The id goes through SafeFileName, so the lookup finds the same file name that
            // SavePurchaseOrder wrote.
            string f = Path.Combine(PoDir, SafeFileName(id) + ".tsv");
            if (!File.Exists(f)) return null;
            return PurchaseOrders.Parse(File.ReadAllLines(f, Encoding.UTF8));
        }

        public static void SavePurchaseOrder(PurchaseOrder po)
        {
            if (CloudMode) throw CloudOnlyWeb("web_only_stock");
            Directory.CreateDirectory(PoDir);
            // One file per order, replaced whole on each save.
            lock (_lock) WriteAtomic(Path.Combine(PoDir, SafeFileName(po.Id) + ".tsv"), PurchaseOrders.Text(po));
        }

        /// <summary>The id with everything but letters, digits, '-' and '_' replaced by '_';
        /// "po" when nothing is left.</summary>
        private static string SafeFileName(string id)
        {
            StringBuilder sb = new StringBuilder();
            string s = id ?? "";
            // Example: "PO 12/a" becomes "PO_12_a"; letters outside ASCII pass, since
            // char.IsLetterOrDigit accepts them.
            foreach (char ch in s)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            // A null or empty id gives "po".
            return sb.Length != 0 ? sb.ToString() : "po";
        }

        public static int NextPoNo()
        {
            int max = 0;
            // Reads every order file; with none saved the first number is 1.
            foreach (PurchaseOrder po in LoadPurchaseOrders())
                if (po.No > max) max = po.No;
            return max + 1;
        }

        public static PurchaseOrder NewPurchaseOrder(Supplier sup, List<PoLine> lines, string note, DateTime expected, string who)
        {
            // An order needs a supplier and at least one line.
            if (sup == null) throw new InvalidOperationException(L.T("po_supplier_required"));
            if (lines == null || lines.Count == 0) throw new InvalidOperationException(L.T("po_no_lines"));
            System.DateTimeOffset at;
            Stamp st = Events.Take(out at);
            PurchaseOrder po = new PurchaseOrder();
            po.Id = Ids.New();
            po.No = NextPoNo();
            po.Time = Events.Local(at);
            po.Stamp = st;
            po.SupplierId = sup.Id;
            po.SupplierName = sup.Name;
            po.Note = note ?? "";
            po.Cashier = who ?? "";
            po.Expected = expected;
            po.Lines.AddRange(lines);
            // Saved at once, with a log line giving its number, supplier, line count and total.
            SavePurchaseOrder(po);
            Log("purchase order " + po.Number + " to " + sup.Name + ": " + lines.Count.ToString() + " line(s), " + Fmt.Money(po.Total));
            return po;
        }

        /// <summary>Receives the delivered lines of an order into stock and books their value
        /// as a supplier invoice when payables are on; returns that value.</summary>
        public static decimal ReceivePurchaseOrder(PurchaseOrder po, List<PoDelivery> lines, string who)
        {
            if (CloudMode) throw CloudOnlyWeb("web_only_stock");
            string detail;
            // An error key from the validation becomes the message key with "po_err_" in front.
            string err = PurchaseOrders.Validate(po, lines, out detail);
            if (err.Length > 0) throw new InvalidOperationException(L.T("po_err_" + err));
            Supplier sup = FindSupplier(po.SupplierId);
            // A supplier no longer in the list is built from the order's saved id and name, for
            // the receiving lines only.
            if (sup == null && po.SupplierName.Length > 0)
            {
                sup = new Supplier();
                sup.Id = po.SupplierId;
                sup.Name = po.SupplierName;
            }
            foreach (PoDelivery d in lines)
            {
                // Lines with nothing delivered, or whose order line or product is unknown, are
                // skipped.
                if (d.Qty <= 0) continue;
                PoLine line = po.Line(d.ProductId);
                Product p = FindById(d.ProductId);
                if (line == null || p == null) continue;
                // A product without a par level takes the delivered quantity as its par.
                if (p.Par <= 0) p.Par = d.Qty;
                ReceiveDelivery(p, d.Qty, PurchaseOrders.CostOf(line, d), sup, d.Expiry, d.LotRef, po.Id, who);
            }
            // PurchaseOrders.Receive records the delivery on the order and returns the value
            // received.
            decimal value = PurchaseOrders.Receive(po, lines, Host.Clock.Now, who);
            SaveProducts();
            SavePurchaseOrder(po);
            // A supplier invoice is booked only for a positive value, with payables on and a
            // supplier still in the list; a failure there is only logged.
            if (value > 0 && sup != null && Feature("feat_payables") && FindSupplier(sup.Id) != null)
            {
                try { AppendPayable("INVOICE", sup, value, po.Number, who); }
                catch (Exception ex) { Log(ex); }
            }
            Log("purchase order " + po.Number + " received: " + Fmt.Money(value) + " -> " + po.Status);
            return value;
        }
        #endregion

        #region Loyalty points
        static string PointsPath { get { return Path.Combine(DataDir, "points.tsv"); } }

        public static LoyaltyRules PointsRules() { return LoyaltyRules.From(Settings); }

        /// <summary>
        /// Both the owner's switch and the licence must allow loyalty.
        /// </summary>
        public static bool LoyaltyOn { get { return Settings != null && Settings.GetBool("loyalty_enabled", false) && License.Allows("loyalty"); } }

        public static List<PointsEntry> LoadPoints()
        {
            var list = new List<PointsEntry>();
            // Cloud mode and a missing file both give an empty list.
            if (CloudMode || !File.Exists(PointsPath)) return list;
            foreach (string ln in DurableFiles.ReadAllLinesShared(PointsPath))
            {
                PointsEntry e = Loyalty.Parse(ln);
                if (e != null) list.Add(e);
            }
            return list;
        }

        public static List<PointsEntry> PointsHistory(string cid)
        {
            if (CloudMode) return CloudLink.PointsHistory(cid);
            return Loyalty.For(LoadPoints(), cid);
        }

        public static long PointsBalance(string cid)
        {
            // A blank customer id has no points.
            if (Fmt.IsBlank(cid)) return 0;
            if (CloudMode)
            {
                Customer c = FindCustomer(cid);
                // In cloud mode the balance carried on the customer is used.
                return c == null ? 0 : c.Points;
            }
            // Locally the balance is worked out from the customer's lines as of now, with the
            // expiry months.
            return Loyalty.BalanceAt(Loyalty.For(LoadPoints(), cid), Host.Clock.Now, PointsRules().ExpiryMonths);
        }

        /// <summary>Books the expiries that have fallen due for one customer.</summary>
        public static void ExpirePoints(string cid)
        {
            if (CloudMode || Fmt.IsBlank(cid)) return;
            int months = PointsRules().ExpiryMonths;
            // An expiry of 0 or fewer months means points never expire.
            if (months <= 0) return;
            // Each expiry now due is booked as its own line with a fresh stamp.
            foreach (PointsEntry e in Loyalty.DueExpiries(Loyalty.For(LoadPoints(), cid), Host.Clock.Now, months))
                AppendPoints(e, null);
        }

        /// <summary>One points line. A line brought in with its stamp is not booked twice;
        /// a line of this till's own goes on to the main till when this is a secondary one.</summary>
        public static void AppendPoints(PointsEntry e, Stamp stamp)
        {
            if (CloudMode || e == null) return;
            Stamp st = stamp;
            // A line of this till's own gets a fresh stamp, and its time is filled from that stamp
            // only when it was unset.
            if (st == null)
            {
                System.DateTimeOffset at;
                st = Events.Take(out at);
                if (e.Time == DateTime.MinValue) e.Time = Events.Local(at);
            }
            e.Stamp = st;
            lock (_lock)
            {
                // Only a line brought in with a set stamp is checked against the stamps already in
                // the file.
                if (stamp != null && stamp.IsSet)
                {
                    List<Stamp> booked = new List<Stamp>();
                    foreach (PointsEntry p in LoadPoints()) booked.Add(p.Stamp);
                    if (LinkIdempotency.AlreadyBooked(booked, stamp))
                    {
                        Log("till link: points line " + stamp.Till + "#" + stamp.Seq.ToString(Fmt.Inv) + " already booked - not booked again");
                        return;
                    }
                }
                bool fresh = !File.Exists(PointsPath);
                // The first write to a new file puts a header comment line in front of the entry.
                DurableFiles.Append(PointsPath, (fresh ? "# time\ttype\tcustomerId\tcustomerName\tpoints\treceiptNo\tnote\tby\ttill\tseq\tat   - loyalty points, append only, UTF-8\r\n" : "") + Loyalty.Line(e));
                // A booked redemption settles any points hold for the same till and receipt.
                if (e.Type == "REDEEM") HoldSettle("points", st, e.ReceiptNo);
            }
            // Only a line made here is pushed on from a secondary till.
            if (stamp == null && TillLink.IsSecondary) TillLink.PushPoints(e);
        }

        /// <summary>The points lines a sale will book, checked before the sale is written;
        /// an impossible redemption throws.</summary>
        public static List<PointsEntry> PrepareSalePoints(Sale s)
        {
            var none = new List<PointsEntry>();
            if (s == null || Fmt.IsBlank(s.CustomerId) || !LoyaltyOn)
            {
                // Without a customer or with loyalty off, any redemption on the sale is cleared.
                if (s != null)
                {
                    s.PointsRedeemed = 0;
                    s.PointsPaid = 0;
                }
                return none;
            }
            if (CloudMode) return none;
            LoyaltyRules rules = PointsRules();
            // Due expiries are booked first, so the balance checked below is current.
            ExpirePoints(s.CustomerId);
            long balance = PointsBalance(s.CustomerId);
            if (s.PointsRedeemed > 0)
            {
                PointsCheck check = Loyalty.Check(rules, s.Tender, true, balance, s.PointsRedeemed, s.Total);
                // An impossible redemption throws here, before the sale is written.
                if (!check.Ok) throw new InvalidOperationException(Loyalty.Explain(check, rules));
                TillHoldDesk.PointsGate(s);
                s.PointsPaid = Loyalty.ValueOf(rules, s.PointsRedeemed);
            }
            s.PointsEarned = Loyalty.Earned(rules, s);
            List<PointsEntry> entries = Loyalty.EntriesOf(s, balance, Host.Clock.Now, s.Cashier);
            // The sale carries the balance as it will stand once these lines are booked.
            s.PointsBalance = balance + Loyalty.Balance(entries);
            return entries;
        }

        public static void WriteSalePoints(Sale s, List<PointsEntry> entries)
        {
            if (entries == null) return;
            foreach (PointsEntry e in entries)
            {
                // The lines are prepared before the sale has its number, so the receipt number is
                // filled in here.
                e.ReceiptNo = s.ReceiptNo;
                AppendPoints(e, null);
            }
        }

        /// <summary>What has been returned of a sale so far, as a positive amount.</summary>
        public static decimal ReturnedBefore(Sale original)
        {
            decimal back = 0;
            // A sale with no receipt number has nothing returned against it.
            if (original == null || original.ReceiptNo <= 0) return 0;
            DateTime to = Host.Clock.Today;
            if (original.Time.Date > to) to = original.Time.Date;
            foreach (Sale s in LoadSales(original.Time.Date, to))
                if (s.Kind == "RETURN" && s.RefNo == original.ReceiptNo) back += Math.Abs(s.Total);
            return back;
        }

        public static List<PointsEntry> PrepareReversalPoints(Sale original, Sale rev)
        {
            var none = new List<PointsEntry>();
            // Nothing is taken back without a customer or when the original had no points.
            if (CloudMode || original == null || rev == null || Fmt.IsBlank(original.CustomerId) || !original.HasPoints) return none;
            decimal returned = ReturnedBefore(original);
            // The reversal is worked out on rev from the original and what was returned before.
            if (rev.Kind == "VOID") Loyalty.ApplyVoid(original, rev, returned);
            else Loyalty.ApplyReturn(original, rev, returned);
            // Due expiries are booked before the balance is read.
            ExpirePoints(original.CustomerId);
            long balance = PointsBalance(original.CustomerId);
            List<PointsEntry> entries = Loyalty.EntriesOf(rev, balance, Host.Clock.Now, rev.Cashier);
            rev.PointsBalance = balance + Loyalty.Balance(entries);
            return entries;
        }

        public static void GiveWelcome(Customer c)
        {
            if (c == null || CloudMode || !LoyaltyOn) return;
            // Loyalty.WelcomeEntry may return null, and then nothing is booked.
            PointsEntry e = Loyalty.WelcomeEntry(PointsRules(), c.Id, c.Name, Session.Name, Host.Clock.Now);
            if (e != null) AppendPoints(e, null);
        }

        public static PointsEntry AdjustPoints(Customer c, long points, string reason)
        {
            if (c == null) throw new ArgumentNullException("c");
            // In cloud mode the service books the adjustment.
            if (CloudMode) return CloudLink.AdjustPoints(c, points, reason);
            ExpirePoints(c.Id);
            long balance = PointsBalance(c.Id);
            // A missing reason, a zero change or a balance that would drop below zero is refused
            // with its own message.
            string err = Loyalty.CheckAdjust(balance, points, reason);
            if (err == "reason") throw new InvalidOperationException(L.T("pts_adjust_reason_needed"));
            if (err == "points_zero") throw new InvalidOperationException(L.T("pts_adjust_zero"));
            if (err.Length > 0) throw new InvalidOperationException(L.T("pts_adjust_below", balance));
            PointsEntry e = Loyalty.AdjustEntry(c.Id, c.Name, points, reason, Session.Name, Host.Clock.Now);
            AppendPoints(e, null);
            // The customer object is updated in memory to the new balance; it is not saved here.
            c.Points = balance + points;
            return e;
        }

        public static List<Customer> CustomersWithPoints()
        {
            if (CloudMode) return new List<Customer>(Customers);
            // Customers without any points lines are set to 0.
            Dictionary<string, long> balances = EffectiveBalances();
            foreach (Customer c in Customers)
            {
                long pts;
                balances.TryGetValue(c.Id, out pts);
                // Points is written onto each Customer object in place, and a copy of the list is
                // returned.
                c.Points = pts;
            }
            return new List<Customer>(Customers);
        }

        /// <summary>Every points line with the expiries that are due but not yet booked.</summary>
        public static List<PointsEntry> EffectivePoints()
        {
            List<PointsEntry> all = LoadPoints();
            int months = PointsRules().ExpiryMonths;
            // With no expiry, the lines are returned as read.
            if (months <= 0) return all;
            var byCustomer = new Dictionary<string, List<PointsEntry>>();
            foreach (PointsEntry e in all)
            {
                List<PointsEntry> list;
                if (!byCustomer.TryGetValue(e.CustomerId, out list))
                {
                    list = new List<PointsEntry>();
                    byCustomer[e.CustomerId] = list;
                }
                list.Add(e);
            }
            DateTime now = Host.Clock.Now;
            foreach (List<PointsEntry> list in byCustomer.Values)
                all.AddRange(Loyalty.DueExpiries(list, now, months));
            return all;
        }

        public static Dictionary<string, long> EffectiveBalances() { return Loyalty.Balances(EffectivePoints()); }

        public static List<Loyalty.Member> PointsMembers()
        {
            if (CloudMode) return CloudLink.PointsMembers();
            return Loyalty.Members(EffectivePoints(), Customers);
        }

        public static List<Loyalty.Member> TopCustomers(DateTime from, DateTime to, int limit)
        {
            // In cloud mode the balances come from the customer objects.
            Dictionary<string, long> balances = CloudMode ? new Dictionary<string, long>() : EffectiveBalances();
            if (CloudMode)
                foreach (Customer c in Customers) balances[c.Id] = c.Points;
            List<Loyalty.Member> top = Loyalty.TopCustomers(LoadSales(from, to), balances, limit);
            foreach (Loyalty.Member m in top)
            {
                Customer c = FindCustomer(m.Id);
                if (c == null) continue;
                // Each member's phone, and its name when not blank, are refreshed from the
                // customer list.
                m.Phone = c.Phone ?? "";
                if (!Fmt.IsBlank(c.Name)) m.Name = c.Name;
            }
            return top;
        }
        #endregion

        #region Promotions

        static string PromotionsPath { get { return Path.Combine(DataDir, "promotions.json"); } }

        /// <summary>Whether the shop has any promotions and the licence allows them.</summary>
        public static bool PromotionsOn { get { return Promotions.Count > 0 && License.Allows("promotions"); } }

        /// <summary>The rules a sale is checked against; an empty list when promotions are
        /// off, the saved ones left as they are.</summary>
        public static IList<Promotion> PromotionRules()
        {
            // When on, the live Promotions list is returned, not a copy.
            return PromotionsOn ? Promotions : new List<Promotion>();
        }

        public static void LoadPromotions()
        {
            if (CloudMode) return;
            try
            {
                // A missing file gives an empty list.
                Promotions = File.Exists(PromotionsPath)
                    ? ZalteRio.Promotions.ParseList(File.ReadAllText(PromotionsPath, Encoding.UTF8))
                    : new List<Promotion>();
            }
            catch (Exception ex)
            {
                Log(ex);
                // An unreadable file leaves an empty list.
                Promotions = new List<Promotion>();
                // An unreadable promotions.json would be overwritten by the next save, so a
                // copy of it is kept first.
                try
                {
                    // The copy is named from the machine clock, and an existing file of that name
                    // is not overwritten.
                    string kept = Path.Combine(DataDir, "promotions-unreadable-" +
                        DateTime.Now.ToString("yyyyMMdd-HHmmss", Fmt.Inv) + ".json");
                    if (!File.Exists(kept)) File.Copy(PromotionsPath, kept, false);
                    Log("promotions.json could not be read - a copy is kept in " + Path.GetFileName(kept));
                }
                catch (Exception ex2) { Log(ex2); }
            }
        }

        /// <summary>Written through <see cref="DurableFiles.Write"/>.</summary>
        public static void SavePromotions()
        {
            if (CloudMode) return;
            // Written as UTF-8 without a byte order mark, and not through WriteAtomic, so TillLink
            // is not told about this write.
            DurableFiles.Write(PromotionsPath, new UTF8Encoding(false).GetBytes(
                ZalteRio.Promotions.WriteList(Promotions)));
        }

        public static void PutPromotion(Promotion p)
        {
            if (p == null) return;
            // A promotion without an id gets one; an existing id is replaced in place, a new one
            // is appended, and the list is saved.
            if (Fmt.IsBlank(p.Id)) p.Id = Ids.New();
            int i = Promotions.FindIndex(x => x.Id == p.Id);
            if (i >= 0) Promotions[i] = p; else Promotions.Add(p);
            SavePromotions();
        }

        public static void DeletePromotion(string id)
        {
            // Every promotion with that id is removed before saving.
            Promotions.RemoveAll(x => x.Id == id);
            SavePromotions();
        }
        #endregion

        #region Stamp cards
        static string StampsPath { get { return Path.Combine(DataDir, "stamps.tsv"); } }

        public static StampRules StampRulesOf()
        {
            // A null Settings reads every key as empty.
            return StampRules.Read(k => Settings == null ? "" : Settings.Get(k, ""));
        }

        /// <summary>
        /// Off in cloud mode, and both the owner's switch and the licence must allow stamps.
        /// </summary>
        public static bool StampsOn { get { return !CloudMode && Settings != null && Settings.GetBool("stamp_enabled", false) && License.Allows("stamps"); } }

        public static List<StampEntry> LoadStamps()
        {
            var list = new List<StampEntry>();
            // Cloud mode and a missing file both give an empty list.
            if (CloudMode || !File.Exists(StampsPath)) return list;
            foreach (string ln in DurableFiles.ReadAllLinesShared(StampsPath))
            {
                StampEntry e = StampCard.Parse(ln);
                if (e != null) list.Add(e);
            }
            return list;
        }

        public static List<StampEntry> StampHistory(string cid) { return StampCard.For(LoadStamps(), cid); }

        public static StampState StampStateOf(string cid)
        {
            StampRules rules = StampRulesOf();
            // A blank customer id gets the state of an empty history.
            return StampCard.State(Fmt.IsBlank(cid) ? new List<StampEntry>() : StampHistory(cid),
                rules.Needed, rules.ExpiryDays, Host.Clock.Now);
        }

        public static void AppendStamp(StampEntry e)
        {
            if (CloudMode || e == null) return;
            System.DateTimeOffset at;
            // Every stamp line gets a fresh stamp here; unlike points, there is no duplicate check
            // and nothing is pushed between tills.
            Stamp st = Events.Take(out at);
            if (e.Time == DateTime.MinValue) e.Time = Events.Local(at);
            e.Stamp = st;
            lock (_lock)
            {
                bool fresh = !File.Exists(StampsPath);
                // As with points, a new file starts with a header comment line.
                DurableFiles.Append(StampsPath, (fresh ? "# time\tkind\tcustomerId\tcustomerName\tcount\treceipt\tref\tnote\tby\ttill\tseq\tat   - stamp card, append only, UTF-8\r\n" : "") + StampCard.Line(e));
            }
        }

        public static StampEntry PrepareSaleStamps(Sale s)
        {
            // Without a customer, with stamps off, or when the sale earns nothing, there is no
            // line to write.
            if (s == null || Fmt.IsBlank(s.CustomerId) || !StampsOn) return null;
            int earned = StampCard.Earned(StampRulesOf(), s);
            if (earned <= 0) return null;
            return new StampEntry
            {
                Kind = "EARN", Count = earned, Time = Host.Clock.Now,
                CustomerId = s.CustomerId, CustomerName = s.CustomerName ?? "", By = s.Cashier ?? ""
            };
        }

        public static void WriteSaleStamps(Sale s, StampEntry e)
        {
            if (e == null || s == null) return;
            // Ref holds the receipt number in the invariant culture, which PrepareReversalStamps
            // matches on.
            e.Receipt = s.DisplayNo;
            e.Ref = s.ReceiptNo.ToString(CultureInfo.InvariantCulture);
            AppendStamp(e);
        }

        /// <summary>The stamps a void or return takes back from what the original earned.</summary>
        public static StampEntry PrepareReversalStamps(Sale original, Sale rev)
        {
            // Nothing is taken back without a customer or a receipt number.
            if (CloudMode || original == null || rev == null || Fmt.IsBlank(original.CustomerId) || original.ReceiptNo <= 0) return null;
            string reference = original.ReceiptNo.ToString(CultureInfo.InvariantCulture);
            int earned = 0;
            int takenBack = 0;
            foreach (StampEntry e in StampHistory(original.CustomerId))
            {
                if (e.Kind == "EARN" && e.Ref == reference) earned += e.Count;
                else if (e.Kind == "BACK" && e.Ref == reference) takenBack += -e.Count;
            }
            if (earned <= 0) return null;
            bool isVoid = rev.Kind == "VOID";
            // Example: total 100, 60 returned before and 40 now gives 100, at least 99.995, so the
            // return counts as whole.
            bool whole = isVoid || ReturnedBefore(original) + Math.Abs(rev.Total) >= original.Total - 0.005m;
            int take = StampCard.TakeBack(StampRulesOf(), rev, isVoid, whole, earned, takenBack);
            // StampCard.TakeBack decides how many to take; 0 or fewer writes nothing.
            if (take <= 0) return null;
            return new StampEntry
            {
                Kind = "BACK", Count = -take, Time = Host.Clock.Now,
                CustomerId = original.CustomerId, CustomerName = original.CustomerName ?? "",
                By = rev.Cashier ?? "", Ref = reference, Receipt = original.DisplayNo
            };
        }

        /// <summary>Redeems one full card; returns the redemption number, or 0 with the reason in <paramref name="err"/>.</summary>
        public static int RedeemStamps(Customer c, out string err)
        {
            err = "";
            if (c == null) throw new ArgumentNullException("c");
            // Each refusal sets err to its message key and returns 0.
            if (!StampsOn) { err = "stp_err_off"; return 0; }
            StampRules rules = StampRulesOf();
            List<StampEntry> history = StampHistory(c.Id);
            StampState state = StampCard.State(history, rules.Needed, rules.ExpiryDays, Host.Clock.Now);
            err = StampCard.CheckRedeem(state);
            if (err.Length > 0) return 0;
            // The redemption number is the next one for this customer, written into Ref.
            int no = StampCard.NextRedemption(history);
            AppendStamp(new StampEntry
            {
                Kind = "REDEEM", Count = -rules.Needed, Time = Host.Clock.Now,
                CustomerId = c.Id, CustomerName = c.Name ?? "", By = Session.Name,
                Ref = no.ToString(CultureInfo.InvariantCulture)
            });
            return no;
        }

        public static void AdjustStamps(Customer c, int count, string reason)
        {
            if (c == null) throw new ArgumentNullException("c");
            string why = (reason ?? "").Trim();
            // A change of 0 and one larger than 500 either way are refused, and a reason is
            // required.
            if (count == 0) throw new InvalidOperationException(L.T("stp_desk_adjust_zero"));
            if (Math.Abs(count) > 500) throw new InvalidOperationException(L.T("stp_desk_adjust_zero"));
            if (why.Length == 0) throw new InvalidOperationException(L.T("stp_err_reason"));
            StampState state = StampStateOf(c.Id);
            // The change may not leave the card below zero stamps.
            if (state.Have + count < 0) throw new InvalidOperationException(L.T("pts_adjust_below", state.Have));
            AppendStamp(new StampEntry
            {
                Kind = "ADJUST", Count = count, Time = Host.Clock.Now,
                CustomerId = c.Id, CustomerName = c.Name ?? "", By = Session.Name,
                Note = why.Length > 120 ? why.Substring(0, 120) : why
            });
        }

        public static ReceiptStamps StampLinesOf(Sale s)
        {
            // Only SALE receipts with a customer get stamp lines, and only when the rules ask for
            // them on the receipt.
            if (s == null || s.Kind != "SALE" || Fmt.IsBlank(s.CustomerId) || !StampsOn) return null;
            StampRules rules = StampRulesOf();
            if (!rules.Receipt) return null;
            return StampCard.ForReceipt(StampStateOf(s.CustomerId), rules.Reward, "", L.IsArabic ? L.ArabicLocale : "en");
        }

        public static string StampNote(Sale s)
        {
            if (s == null || Fmt.IsBlank(s.CustomerId) || !StampsOn) return "";
            StampState state = StampStateOf(s.CustomerId);
            // The note starts with a spaced dash so it can follow other text, then shows the
            // progress toward a full card.
            string note = "  —  " + L.T("stp_till_have", state.Progress, state.Needed);
            if (state.Ready > 0)
            {
                StampRules rules = StampRulesOf();
                // When a card is ready, the reward is named, or a default text is used when none
                // is set.
                note = note + " · " + L.T("stp_till_ready", Fmt.IsBlank(rules.Reward) ? L.T("stp_reward_default") : rules.Reward);
            }
            return note;
        }
        #endregion

        #region Start-up
        /// <summary>Finds the data folder, puts back interrupted writes, writes the default
        /// settings on a first start and loads everything.</summary>
        public static void Init()
        {
            // Wired again here before the data folder is chosen.
            DesktopHost.Wire();
            ResolveDataDir();
            Directory.CreateDirectory(DataDir);
            // Interrupted saves are put back before any file is read.
            RecoverInterruptedWrites();
            string settingsPath = Path.Combine(DataDir, "settings.txt");
            // Whether this is a first start is decided before SettingsStore opens the file.
            bool fresh = !File.Exists(settingsPath);
            Settings = new SettingsStore(settingsPath);
            if (fresh)
            {
                Settings.Set("language", L.SettingValue(BrandPack.DefaultLanguage));
                Settings.Set("brand", BrandPack.Name);
                Settings.Set("shop_name", FreshShop.ShopName);
                Settings.Set("receipt_header", "");
                Settings.Set("receipt_footer", FreshShop.ReceiptFooter);
                Settings.Set("currency", FreshShop.Currency);
                Settings.Set("printer", "");
                Settings.Set("paper_mm", 80);
                Settings.Set("printable_mm", 0);
                Settings.Set("font_scale", 100);
                Settings.Set("copies", 1);
                Settings.Set("logo_mm", 28);
                Settings.Set("feed_mm", 8);
                // Printing on sale starts off when HarnessGuard is active.
                Settings.Set("print_on_sale", !HarnessGuard.Active);
                Settings.Set("print_desc", true);
                Settings.Set("label_printer", "");
                Settings.Set("drawer_mode", "none");
                Settings.Set("drawer_cmd", "esc_p");
                Settings.Set("drawer_custom_hex", "1B 70 00 19 FA");
                Settings.Set("drawer_with_print", false);
                Settings.Set("drawer_pin", "both");
                Settings.Set("drawer_on_ms", 50);
                Settings.Set("drawer_off_ms", 500);
                Settings.Set("drawer_port", "COM1");
                Settings.Set("drawer_baud", 9600);
                Settings.Set("drawer_trigger", "all");
                Settings.Set("drawer_pulse_ms", 300);
                Settings.Set("drawer_on_sale", true);
                Settings.Set("ask_amount", true);
                Settings.Set("admin_pin", "");
                Settings.Set("hide_out_of_stock", false);
                Settings.Set("alt_name_show", "both");
                Settings.Set("receipt_alt_name", false);
                Settings.Set("low_stock_threshold", 25);
                Settings.Set("cost_rise_pct", 10);
                Settings.Set("slow_days", 45);
                Settings.Set("kitchen_enabled", false);
                Settings.Set("kitchen_path", "");
                Settings.Set("kitchen_autohide_min", 10);
                Settings.Set("kitchen_server", false);
                Settings.Set("kitchen_port", 8077);
                Settings.Set("kitchen_connect", "local");
                Settings.Set("kitchen_server_ip", "");
                Settings.Set("expiry_warn_days", 7);
                Settings.Set("parties_enabled", false);
                Settings.Set("web_enabled", false);
                Settings.Set("web_port", 8090);
                Settings.Set("web_bind", "");
                Settings.Set("web_lan_only", false);
                Settings.Set("web_allow_ips", "");
                Settings.Set("web_session_hours", 12);
                Settings.Set("web_public_host", "");
                Settings.Set("web_log", false);
                Settings.Set("web_https", false);
                Settings.Set("web_cert_file", "");
                Settings.Set("web_cert_pass", "");
                Settings.Set("web_cert_thumbprint", "");
                Settings.Set("feat_discounts", false);
                Settings.Set("discount_max_percent", 10);
                Settings.Set("feat_returns", false);
                Settings.Set("feat_shifts", false);
                Settings.Set("feat_split", false);
                // VAT and service defaults come from Host.Country.
                Settings.Set("vat_percent", Host.Country.VatOnByDefault ? Host.Country.VatPercentText : "0");
                Settings.Set("vat_mode", Host.Country.DefaultVatMode);
                Settings.Set("vat_number", "");
                Settings.Set("feat_service", false);
                Settings.Set("service_percent", Host.Country.ServicePercentText);
                Settings.Set("feat_variants", false);
                Settings.Set("feat_invoice", false);
                Settings.Set("a4_printer", "");
                Settings.Set("invoice_auto_client", false);
                Settings.Set("feat_cust_display", false);
                Settings.Set("cust_screen", 0);
                Settings.Set("cust_msg", "");
                Settings.Set("cust_display_type", "monitor");
                Settings.Set("cust_pole_port", "COM1");
                Settings.Set("cust_pole_baud", 9600);
                Settings.Set("cust_pole_cmd", "epson");
                Settings.Set("cust_pole_cols", 20);
                Settings.Set("cust_pole_rows", 2);
                Settings.Set("cust_pole_welcome", "");
                Settings.Set("cust_pole_ascii_names", true);
                Settings.Set("feat_price_tiers", false);
                Settings.Set("feat_pay_qr", false);
                Settings.Set("pay_qr_label", "");
                Settings.Set("pay_qr_receipt", false);
                Settings.Set("kitchen_print", false);
                Settings.Set("kitchen_printer", "");
                Settings.Set("update_check", true);
                Settings.Set("till_mode", "single");
                Settings.Set("till_name", "");
                Settings.Set("till_index", 2);
                Settings.Set("till_primary", "");
                Settings.Set("till_primary_port", 8090);
                Settings.Set("till_primary_https", false);
                Settings.Set("till_user", "");
                Settings.Set("till_pass", "");
                Settings.Set("eta_enabled", false);
                Settings.Set("eta_env", "prod");
                Settings.Set("eta_receipt_type", "S");
                Settings.Set("eta_channel", "erp");
                Settings.Set("invoice_format", "a4");
                Settings.Set("feat_decimal_qty", false);
                Settings.Set("feat_scale_barcodes", false);
                Settings.Set("scale_prefix", "2");
                Settings.Set("scale_format", "price");
                Settings.Set("feat_modifiers", false);
                Settings.Set("feat_tables", false);
                Settings.Set("table_count", 12);
                Settings.Set("feat_images", false);
                Settings.Set("feat_payables", false);
                Settings.Set("feat_lots", false);
                Settings.Set("feat_purchasing", false);
                Settings.Set("feat_cost", true);
                Settings.Set("feat_expiry", true);
                Settings.Set("feat_stock_fields", true);
                Settings.Set("auto_backup", false);
                Settings.Set("auto_backup_dir", "");
                Settings.Set("summary_time", "");
                Settings.Set("summary_telegram_token", "");
                Settings.Set("summary_telegram_chat", "");
                Settings.Set("summary_email", "");
                Settings.Set("smtp_host", "");
                Settings.Set("smtp_port", 587);
                Settings.Set("smtp_user", "");
                Settings.Set("smtp_pass", "");
                Settings.Set("smtp_ssl", true);
                // The defaults are saved once, so this block runs only on the first start.
                Settings.Save();
            }
            // DeviceIntegration.ApplyPending is told whether this was a first start.
            DeviceIntegration.ApplyPending(fresh);
            // The mode is read after the defaults are written; cloud mode swaps in CloudSettings,
            // and only local mode makes the sales folder.
            CloudMode = Settings.Get("mode", "") == "cloud";
            if (CloudMode) Settings = new CloudSettings(settingsPath);
            else Directory.CreateDirectory(SalesDir);
            // Each loader returns at once in cloud mode.
            LoadProducts();
            LoadPromotions();
            LoadCustomers();
            LoadSuppliers();
            LoadUsers();
            try
            {
                // The money reports migration runs once; it is skipped after money_right_migrated
                // reads true, and users are saved only when an account was granted the right.
                if (!CloudMode && !Settings.GetBool("money_right_migrated", false))
                {
                    int granted = MoneyRight.Migrate(Users, Settings);
                    if (granted > 0) SaveUsers();
                    Settings.Save();
                    Log("money reports right: granted once to " + granted.ToString() + " account(s) that held Reports");
                }
            }
            catch (Exception ex) { Log(ex); }
            if (!KitchenMode)
            {
                // Kitchen mode skips the event stamps and the stock log; cloud mode skips the
                // stock log only.
                Events.Init(MachineCode());
                if (!CloudMode)
                {
                    StockLog.NoteRole("start");
                    StockLog.EnsureOpening();
                }
            }
        }

        public static string MachineCode()
        {
            // A failure to read the code is logged and gives "?".
            try { return License.RequestCode(); }
            catch (Exception ex) { Log(ex); return "?"; }
        }

        /// <summary>The data folder beside the program when it is already in use or can be
        /// written (and the program was not installed with its devices), else the common
        /// application data folder.</summary>
        private static void ResolveDataDir()
        {
            string local = Path.Combine(AppDir, "data");
            // A data folder beside the program is kept when it already holds settings.txt or a
            // .here marker.
            if (Directory.Exists(local) &&
                (File.Exists(Path.Combine(local, "settings.txt")) || File.Exists(Path.Combine(local, ".here"))))
            {
                SetDataDir(local);
                return;
            }
            // Otherwise it is used when writable, unless devices-installed.txt sits beside the
            // program.
            if (!File.Exists(Path.Combine(AppDir, "devices-installed.txt")) && CanWriteDir(local))
            {
                SetDataDir(local);
                return;
            }
            // Else the common application data folder under DataFolderName, when it can be
            // written.
            string common = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataFolderName), "data");
            if (CanWriteDir(common))
            {
                SetDataDir(common);
                return;
            }
            // When nothing could be written, the folder beside the program is used anyway.
            SetDataDir(local);
        }

        public static string BackupsDir
        {
            get
            {
                // Example: with DataDir at <app>\data, backups go to <app>\Backups; with no parent
                // folder they go beside the program.
                string parent = Path.GetDirectoryName(DataDir.TrimEnd('\\', '/'));
                if (!Fmt.IsBlank(parent)) return Path.Combine(parent, "Backups");
                return Path.Combine(AppDir, "Backups");
            }
        }

        /// <summary>The settings file a start would use, or null when there is none yet.</summary>
        public static string PeekSettingsPath()
        {
            try
            {
                // Checks the same two places as ResolveDataDir without creating anything, and any
                // error gives null.
                string local = Path.Combine(Path.Combine(AppDir, "data"), "settings.txt");
                if (File.Exists(local)) return local;
                string common = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataFolderName), "data"), "settings.txt");
                return File.Exists(common) ? common : null;
            }
            catch { return null; }
        }

        private static void SetDataDir(string dir)
        {
            // SalesDir is always set together with DataDir.
            DataDir = dir;
            SalesDir = Path.Combine(dir, "sales");
        }

        private static bool CanWriteDir(string dir)
        {
            try
            {
                // The folder is created as a side effect of the check.
                Directory.CreateDirectory(dir);
                // A probe file with a random eight-character name is written and deleted; any
                // failure means the folder cannot be written.
                string probe = Path.Combine(dir, ".w" + Guid.NewGuid().ToString("N").Substring(0, 8));
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        private static void RecoverInterruptedWrites()
        {
            // Both the data folder and the held folder are checked for saves that were cut short.
            foreach (string dir in new[] { DataDir, Path.Combine(DataDir, "held") })
            {
                try
                {
                    foreach (string f in DurableFiles.RecoverInterrupted(dir))
                        Log("start: " + f + " was put back from its .tmp (a save was cut short)");
                }
                catch (Exception ex) { Log(ex); }
            }
        }

        public static string Clean(string s) { return Tsv.Clean(s); }
        #endregion

        #region Holds between linked tills

        /// <summary>
        /// Internal, and added to UTC now when the hold books read the clock.
        /// </summary>
        internal static System.TimeSpan HoldClockShift = System.TimeSpan.Zero;
        /// <summary>The clock the hold books are read against.</summary>
        public static DateTime HoldNow { get { return DateTime.UtcNow + HoldClockShift; } }

        public static LinkAskedBook AskedBook
        {
            // Opened again when DataDir changes, so the book always points into the current data
            // folder.
            get { lock (_holdInit) { if (_askedBook == null || _askedBookDir != DataDir) { _askedBook = new LinkAskedBook(Path.Combine(DataDir, "link-asked.tsv")); _askedBookDir = DataDir; } return _askedBook; } }
        }

        /// <summary>The register of holds, opened again when the data folder changes.</summary>
        public static LinkHoldBook HoldBook
        {
            // Created under _holdInit and opened again when DataDir changes.
            get { lock (_holdInit) { if (_holdBook == null || _holdBookDir != DataDir) { _holdBook = new LinkHoldBook(Path.Combine(DataDir, "link-holds.tsv")); _holdBookDir = DataDir; } return _holdBook; } }
        }

        /// <summary>Holds are answered only on the main till, against its own books.</summary>
        public static bool HoldsHere { get { return !CloudMode && TillLink.IsPrimary; } }

        /// <summary>The account an ask names: by id, else by name; when neither is known here
        /// the id as sent.</summary>
        public static string HoldCustomerId(string id, string name)
        {
            // Example: an unknown id with a known name gives that customer's id; with neither
            // known, the id is returned trimmed, or "" when null.
            Customer c = Fmt.IsBlank(id) ? null : FindCustomer(id.Trim());
            if (c == null && !Fmt.IsBlank(name)) c = FindCustomerByName(name);
            return c == null ? (id == null ? "" : id.Trim()) : c.Id;
        }

        /// <summary>One credit ask from a till, settled under the lock against the debt and
        /// the holds that stand against it.</summary>
        public static HoldReply AskCreditHold(string id, string customerId, string name, long amount,
                                              string from, string by, bool goOn)
        {
            // Asks run one at a time under _lock, the same lock the credit book appends take.
            lock (_lock)
            {
                string cid = HoldCustomerId(customerId, name);
                RemSettings cr = CreditBookDesk.On ? CreditBookDesk.Setup : null;
                // The limit is -1 when the credit book is off or no customer is known.
                long limit = cr != null && Fmt.IsBlank(cid) == false
                    ? CreditBookDesk.Load().Profile(cid).Limit : -1;
                // The balance is converted to minor units so it can be compared with the amount.
                long balance = Fmt.IsBlank(cid) ? 0 : Money.ToMinor(Store.CustomerBalance(cid));
                // HoldBook.Ask passes the amount already held to HoldRules.Credit, which decides
                // against the limit, the debt and whether the cashier chose to go on.
                HoldReply r = Store.HoldBook.Ask("credit", id, cid, amount, from, by, goOn, HoldNow,
                    held => HoldRules.Credit(cr, limit, balance, held, amount, goOn));
                // A repeated ask is answered without a log line of its own.
                if (!r.Repeat) Store.Log("till link: credit hold " + id + " for " + cid + " " +
                    Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " from till " + from + " by " + by + ": " +
                    (r.Allowed ? (r.Override ? "allowed over the limit (the cashier went on)" : "allowed")
                               : "refused (" + r.Verdict + ")") +
                    (r.Limit >= 0 ? ", owed + held " + Money.FromMinor(r.Used).ToString("0.00", Fmt.Inv) +
                                  " of " + Money.FromMinor(r.Limit).ToString("0.00", Fmt.Inv) : ""));
                return r;
            }
        }

        public static HoldReply AskPointsHold(string id, string customerId, string name, long points,
                                              string from, string by)
        {
            lock (_lock)
            {
                string cid = HoldCustomerId(customerId, name);
                // Due expiries are booked first, so the balance is current.
                if (!Fmt.IsBlank(cid)) ExpirePoints(cid);     // the balance is measured after due expiries
                long balance = PointsBalance(cid);
                // HoldRules.Points decides against the balance and the points already held.
                HoldReply r = Store.HoldBook.Ask("points", id, cid, points, from, by, false, HoldNow,
                    held => HoldRules.Points(balance, held, points));
                if (!r.Repeat) Store.Log("till link: points hold " + id + " for " + cid + " " + points.ToString(Fmt.Inv) +
                    " from till " + from + " by " + by + ": " + (r.Allowed ? "allowed" : "refused (" + r.Verdict + ")") +
                    ", balance " + balance.ToString(Fmt.Inv) + ", free " + r.Available.ToString(Fmt.Inv));
                return r;
            }
        }

        /// <summary>A till gives up a hold whose receipt was never written.</summary>
        public static string ReleaseHold(string id, string from)
        {
            // Only the main till keeps holds; elsewhere this answers "none".
            if (!HoldsHere) return "none";
            string r = HoldBook.Release(id, HoldNow, "", "", false, from);
            // A hold whose receipt is already here is kept until its ledger line is booked.
            if (r == "released") Store.Log("till link: hold " + id + " given up by till " + from + " (no receipt with that id was written there)");
            else if (r == "receipt") Store.Log("till link: till " + from + " asked to give up hold " + id + " but its receipt is here already - kept until its ledger line is booked");
            return r;
        }

        /// <summary>A manager ending a listed hold.</summary>
        public static string ManagerReleaseHold(string id, string reason)
        {
            if (!HoldsHere) return "none";
            string by = Session.Name;
            // The manager's session name and reason are recorded and logged with the result.
            string r = HoldBook.Release(id, HoldNow, by, reason, true, "");
            Store.Log("till link: hold " + id + " - release by manager " + by + " (" + reason + "): " + r);
            return r;
        }

        /// <summary>What the exceptions list shows.</summary>
        public static List<LinkHold> HoldExceptions()
        {
            // Empty on any till that does not keep holds.
            if (!HoldsHere) return new List<LinkHold>();
            return HoldBook.Exceptions(HoldNow);
        }

        /// <summary>Notes a written receipt against its hold.</summary>
        private static void HoldNoteReceipt(Sale s)
        {
            // Called under _lock from AppendSaleAsIs; a sale without a set stamp has no hold to
            // note.
            if (s == null || s.Stamp == null || !s.Stamp.IsSet) return;
            // A secondary till notes the commit through TillHoldDesk and stops here.
            if (TillLink.IsSecondary) { TillHoldDesk.NoteCommitted(s); return; }
            if (!HoldsHere || s.ReceiptNo <= 0) return;
            try
            {
                string key = LinkNumbers.SaleKey(s);
                LinkHold hit = HoldBook.Find(key);          // the ask that left the hold, if any
                // The hold is looked up before the receipt is noted, so its earlier state is still
                // known.
                HoldBook.NoteReceipt(key, s.ReceiptNo);
                // A receipt arriving after its hold was released is still booked and is logged for
                // a manager.
                if (hit != null && hit.State == "released")
                    Log("till link: receipt " + s.ReceiptNo.ToString(Fmt.Inv) + " (" + key + ") arrived after its " +
                        hit.Kind + " hold was released" + (hit.ReleasedBy.Length > 0 ? " by " + hit.ReleasedBy : "") +
                        " - booked, and listed for a manager");
            }
            catch (Exception ex) { Log(ex); }
        }

        /// <summary>A booked charge or redemption settles its hold.</summary>
        private static void HoldSettle(string kind, Stamp st, int receipt)
        {
            // Only the main till settles holds, and only for a set stamp and a positive receipt
            // number.
            if (!HoldsHere || st == null || !st.IsSet || receipt <= 0) return;
            // Settled against UTC now; a failure is only logged.
            try { HoldBook.Settle(kind, st.Till, receipt, DateTime.UtcNow); }
            catch (Exception ex) { Log(ex); }
        }
        #endregion

        #region Imports
        public static string ImportsDir { get { return Path.Combine(DataDir, "imports"); } }

        /// <summary>Why imports are refused on this till; empty when they are allowed.</summary>
        public static string ImportRefusal()
        {
            // Refused in cloud mode and on a secondary till; an empty string means allowed.
            if (CloudMode) return "imp_cloud_mode";
            if (TillLink.IsSecondary) return "imp_secondary";
            return "";
        }

        public static IImpStore ImportStore() { return new DeskImpStore(); }

        /// <summary>The import's door into the shop's own files.</summary>
        private sealed class DeskImpStore : IImpStore
        {
            /// <summary>
            /// Products and stock go through Host.Data and Host.Stock; customers and suppliers use
            /// Store's lists directly.
            /// </summary>
            public List<Product> Products { get { return Host.Data.Products; } }
            public List<Customer> Customers { get { return Store.Customers; } }
            public List<Supplier> Suppliers { get { return Store.Suppliers; } }
            public void SaveProducts() { Host.Data.SaveProducts(); }
            public void SaveCustomers() { Store.SaveCustomers(); }
            public void SaveSuppliers() { Store.SaveSuppliers(); }
            public void MoveStock(Product p, decimal delta, string kind,
                                  string reference, string user)
            { Host.Stock.MoveStock(p, delta, kind, reference, user); }
            public void AppendCredit(Customer c, decimal amount, string note, DateTime time)
            {
                // The stamp is taken at the given time; the line is a CHARGE with receipt 0,
                // written straight to the file without a duplicate check or a push to the primary.
                Stamp st = Events.TakeAt(time);
                lock (Store._lock) DurableFiles.Append(Store.CreditPath,
                    Tsv.CreditLine(time, "CHARGE", c, amount, 0, note, st));
            }
            public void AppendPayable(Supplier s, decimal amount, string note, DateTime time)
            {
                // A supplier INVOICE at the given time, booked under the current session's name.
                Stamp st = Events.TakeAt(time);
                lock (Store._lock) DurableFiles.Append(Store.PayablesPath,
                    Tsv.PayableLine(time, "INVOICE", s, amount, note, Session.Name, st));
            }
            public List<CreditEntry> LoadCredit() { return Store.LoadCredit(); }
            public List<PayableEntry> LoadPayables() { return Store.LoadPayables(); }
            public void DropCredit(Predicate<CreditEntry> drop)
            {
                // Drops the credit lines whose parsed entry matches; lines that do not parse are
                // kept.
                Rewrite(Store.CreditPath, raw =>
                {
                    CreditEntry e = Tsv.ParseCreditLine(raw);
                    return e != null && drop(e);
                });
            }
            public void DropPayables(Predicate<PayableEntry> drop)
            {
                // The same for payables lines.
                Rewrite(Store.PayablesPath, raw =>
                {
                    PayableEntry e = Tsv.ParsePayableLine(raw);
                    return e != null && drop(e);
                });
            }
            static void Rewrite(string path, Predicate<string> drop)
            {
                // Reads and rewrites under _lock, so no append can land between them.
                lock (Store._lock)
                {
                    if (!File.Exists(path)) return;
                    StringBuilder text = new StringBuilder();
                    int removed = 0;
                    foreach (string raw in DurableFiles.ReadAllLinesShared(path))
                    {
                        // Empty lines are always kept; every kept line is written back with CR LF.
                        if (raw.Length > 0 && drop(raw)) { removed++; continue; }
                        text.Append(raw).Append("\r\n");
                    }
                    // Written only when a line was dropped.
                    if (removed > 0) Store.WriteAtomic(path, text.ToString());
                }
            }
            /// <summary>Whether the product was sold or received since the time given.</summary>
            public bool ProductUsedSince(string productId, DateTime since)
            {
                // The sales files are read from the day of since, and sales earlier on that day
                // are skipped.
                foreach (Sale s in Store.LoadSales(since.Date, Host.Clock.Today))
                {
                    if (s.Time < since) continue;
                    foreach (SaleLine l in s.Lines)
                        if (l.ProductId == productId) return true;
                }
                // A receiving line at or after since also counts as use.
                foreach (Receiving r in Store.LoadReceiving())
                    if (r.ProductId == productId && r.Time >= since) return true;
                return false;
            }
            /// <summary>Whether the customer is on a sale since the time given.</summary>
            public bool CustomerOnSaleSince(string customerId, DateTime since)
            {
                foreach (Sale s in Store.LoadSales(since.Date, Host.Clock.Today))
                    if (s.Time >= since && s.CustomerId == customerId) return true;
                return false;
            }
            public bool SupplierDeliveredSince(string supplierId, DateTime since)
            {
                foreach (Receiving r in Store.LoadReceiving())
                    if (r.SupplierId == supplierId && r.Time >= since) return true;
                return false;
            }
            public void SaveBatch(ImpBatch b)
            {
                Directory.CreateDirectory(ImportsDir);
                // One JSON file per batch, named by its id.
                Store.WriteAtomic(Path.Combine(ImportsDir, b.Id + ".json"), b.ToJson());
            }
            public List<ImpBatch> LoadBatches()
            {
                List<ImpBatch> all = new List<ImpBatch>();
                if (!Directory.Exists(ImportsDir)) return all;
                foreach (string p in Directory.GetFiles(ImportsDir, "*.json"))
                    try { all.Add(ImpBatch.FromJson(File.ReadAllText(p, Encoding.UTF8))); }
                    catch (Exception ex) { Store.Log("imports: " + Path.GetFileName(p) + " unreadable - " + ex.Message); }
                // Newest first.
                all.Sort((a, b) => b.At.CompareTo(a.At));
                return all;
            }
            public void Log(string line) { Store.Log(line); }
        }

        /// <summary>What the shop already holds, for an import to compare against: the lists
        /// and each customer's and supplier's balance.</summary>
        public static ImpExisting ImportExisting()
        {
            var bal = new Dictionary<string, decimal>();
            foreach (CreditEntry e in LoadCredit())
            {
                // Each customer's balance is the sum of the signed amounts of their credit lines.
                decimal b; bal.TryGetValue(e.CustomerId, out b);
                bal[e.CustomerId] = b + e.Signed;
            }
            return ImpExisting.FromLists(Host.Data.Products, Customers, Suppliers,
                bal, Ledgers.SupplierBalances(LoadPayables()));
        }
        #endregion
    }
}
