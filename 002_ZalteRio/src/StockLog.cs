using System;
using System.IO;
using System.Text;

namespace ZalteRio
{
    // The stock movement log: every stock change is appended to data/stock/YYYY-MM.tsv.
    // StockLog holds the append, the secondary-till guard, the opening rows, the
    // reconciliation and the stock check. The line format and the sums live in StockMoves.
    public static class StockLog
    {
        public const string Sale = "sale";
        public const string Void = "void";
        public const string Return = "return";
        public const string Receive = "receive";
        public const string StockTake = "stocktake";
        public const string Edit = "edit";
        public const string Import = "import";
        public const string Opening = "opening";
        public const string Delete = "delete";
        public const string Restore = "restore";
        public const string Failover = "failover";

        public static string Dir { get { return Path.Combine(Store.DataDir, "stock"); } }
        private static string OpeningMarker { get { return Path.Combine(Dir, "opening.txt"); } }
        public static readonly object Lock = new object();

        public static bool Enabled { get { return !Store.KitchenMode && !Store.CloudMode && !TillLink.IsSecondary; } }

        public static System.Collections.Generic.List<string> Files()
        {
            var list = new System.Collections.Generic.List<string>();
            if (!Directory.Exists(Dir)) return list;
            // Only names shaped like YYYY-MM.tsv are month files; opening.txt and role.txt are
            // left out. Sorted by name, they come out in date order.
            foreach (var f in Directory.GetFiles(Dir, "????-??.tsv")) list.Add(f);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        public static Movement Parse(string raw) { return StockMoves.Parse(raw); }
        public static System.Collections.Generic.List<Movement> All()
        {
            var list = new System.Collections.Generic.List<Movement>();
            foreach (var f in Files()) list.AddRange(StockMoves.ParseAll(ReadShared(f, long.MaxValue)));
            return list;
        }

        // Reads the non-empty lines of a month file, sharing it with writers. upTo caps the read
        // at a byte length so that lines written after a length snapshot are not picked up.
        // A leading UTF-8 BOM is dropped.
        private static System.Collections.Generic.List<string> ReadShared(string path, long upTo)
        {
            var list = new System.Collections.Generic.List<string>();
            // Writers and deleters share the file, so a read never blocks an append that is under
            // way.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // Reading stops at the snapshot length, so lines appended after the snapshot are
                // not counted.
                long len = Math.Min(upTo, fs.Length);
                var buf = new byte[len];
                int total = 0;
                while (total < len)
                {
                    int n = fs.Read(buf, total, (int)(len - total));
                    // Read returns 0 at the end of the file, so a file cut short after the length
                    // was taken ends the loop early.
                    if (n <= 0) break;
                    total += n;
                }
                // The bytes are cut at a length, so a multi-byte character split at the cut
                // decodes to a replacement character rather than failing.
                string text = new UTF8Encoding(false).GetString(buf, 0, total);
                if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1); // the BOM
                foreach (var raw in text.Split('\n'))
                {
                    string line = raw.TrimEnd('\r');
                    if (line.Length > 0) list.Add(line);
                }
            }
            return list;
        }
        // The byte length of each month file at this moment
        private static System.Collections.Generic.Dictionary<string, long> Lengths()
        {
            var map = new System.Collections.Generic.Dictionary<string, long>();
            foreach (var f in Files())
                try { map[f] = new FileInfo(f).Length; }
                catch { } // vanished between the scan and here: the sums will not see it either
            return map;
        }

        // The movements read up to the given lengths and added up per product
        private static System.Collections.Generic.Dictionary<string, decimal> Sums(System.Collections.Generic.Dictionary<string, long> lengths, out int movements)
        {
            var all = new System.Collections.Generic.List<Movement>();
            foreach (var kv in lengths) all.AddRange(StockMoves.ParseAll(ReadShared(kv.Key, kv.Value)));
            return StockMoves.Sums(all, out movements);
        }

        // The read-only stock check: the sums rebuilt from the movement history are compared to
        // each product's current stock, and mismatches are logged. The product stock and the
        // file lengths are snapshotted together under Lock.
        public static StockCheck Check()
        {
            var r = new StockCheck();
            NoteRole("noticed by the stock check");
            if (!Enabled) { r.Skipped = true; return r; }
            System.Collections.Generic.Dictionary<string, long> lengths;
            var snapshot = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Product, decimal>>();
            // The stock values and the file lengths are taken under the same lock that writers
            // hold, so both describe the same moment.
            lock (Lock)
            {
                foreach (var p in Store.Products.ToArray()) snapshot.Add(new System.Collections.Generic.KeyValuePair<Product, decimal>(p, p.Stock));
                lengths = Lengths();
            }
            // The files are parsed outside the lock, so tills that are writing are not held up by
            // the check.
            var sums = Sums(lengths, out r.Movements);
            r.Files = lengths.Count;
            r.Products = snapshot.Count;
            foreach (var m in StockMoves.Mismatches(snapshot, sums))
            {
                r.Mismatches.Add(m);
                Store.Log("stock check MISMATCH: " + m);
            }
            Store.Log(r.ToString());
            return r;
        }

        public static bool OpeningDone { get { return File.Exists(OpeningMarker); } }
        private static string RolePath { get { return Path.Combine(Dir, "role.txt"); } }

        // Notes whether this till writes movements. A secondary till writes a role marker;
        // when the till keeps the stock again, the missed movements are reconciled and the
        // marker is removed.
        private static int _role = -1;
        private static string _roleDir = "";
        public static void NoteRole(string reason)
        {
            if (Store.KitchenMode || Store.CloudMode) return;
            bool enabled = Enabled;
            int want = enabled ? 1 : 0;
            // Nothing changes unless the role or the data folder has changed since the last call;
            // the check is repeated under the lock so two threads cannot both act.
            if (want == _role && _roleDir == Store.DataDir) return;
            lock (Lock)
            {
                if (want == _role && _roleDir == Store.DataDir) return;
                _role = want;
                _roleDir = Store.DataDir;
                try
                {
                    string marked = File.Exists(RolePath) ? File.ReadAllText(RolePath).Trim() : "";
                    // The marker is written once, when the till first becomes a secondary.
                    if (!enabled && marked != "secondary")
                    {
                        Directory.CreateDirectory(Dir);
                        Events.WriteDurable(RolePath, "secondary");
                        Store.Log("stock movements: this till is a secondary - the stock lives on the primary, no movements are written here");
                    }
                    else if (enabled && marked == "secondary")
                    {
                        // The reconcile runs before the marker is deleted, so if it throws the
                        // marker stays and the next call tries again.
                        Reconcile(StockLog.Failover, "this till keeps the stock again (" + reason + ")");
                        File.Delete(RolePath);
                    }
                }
                catch (Exception ex) { Store.Log(ex); }
            }
        }

        // Writes the opening movement rows once, then the opening marker. The marker is written
        // even when no rows were owed.
        public static int EnsureOpening()
        {
            if (!Enabled || OpeningDone) return 0;
            int n = 0;
            lock (Lock)
            {
                // Checked again under the lock so a second caller that waited does not write the
                // opening rows twice.
                if (OpeningDone) return 0;
                var batch = new Batch();
                // Opening lines are worked out against the existing history, so products that
                // already have movements are not opened again.
                foreach (var d in StockMoves.OpeningLines(Store.Products, All()))
                {
                    batch.Line(d.ProductId, d.Delta, d.After, d.Kind, d.Ref, d.User);
                    n++;
                }
                // The rows are committed before the marker; a crash in between leaves no marker,
                // and the next run works the lines out again from the history.
                batch.Commit();
                Directory.CreateDirectory(Dir);
                Events.WriteDurable(OpeningMarker, "opening movements written " + Events.Iso(ZalteRio.Host.Clock.NowOffset) + " by till " + Events.TillId + " for " + n + " product(s)\r\n");
            }
            Store.Log("stock movements: opening written for " + n + " product(s)");
            return n;
        }

        // Writes the movements that bring the logged sums in line with the current stock, and
        // the opening marker if it is missing. Returns the number of lines written.
        public static int Reconcile(string kind, string reference)
        {
            if (!Enabled) return 0;
            int n = 0;
            lock (Lock)
            {
                int ignored;
                // Current lengths are read under the lock, so the sums and the stock agree at the
                // moment the fix-up lines are written.
                var sums = Sums(Lengths(), out ignored);
                var batch = new Batch();
                foreach (var d in StockMoves.ReconcileLines(Store.Products, sums, kind, reference, Session.Name))
                {
                    batch.Line(d.ProductId, d.Delta, d.After, d.Kind, d.Ref, d.User);
                    n++;
                }
                batch.Commit();
                if (!OpeningDone)
                {
                    Directory.CreateDirectory(Dir);
                    Events.WriteDurable(OpeningMarker, "movements reconciled (" + kind + ") " + Events.Iso(ZalteRio.Host.Clock.NowOffset) + " by till " + Events.TillId + "\r\n");
                }
            }
            if (n > 0)
                Store.Log("stock movements: " + n + " " + kind + " movement(s) (" + reference + ")");
            return n;
        }

        // Collects movement lines and appends them to the month file on Commit; the batch is
        // flushed early when a line falls in another month.
        public class Batch : IStockBatch
        {
            private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();
            private readonly bool _log;     // this till appends stock lines at all
            private string _month = "";
            public int Count;

            public Batch()
            {
                NoteRole("noticed at a stock change");
                // The role is fixed when the batch is created; a role change partway through does
                // not affect this batch.
                _log = StockLog.Enabled;
            }

            public void Move(Product p, decimal delta, string kind, string reference, string user) { Move(p, delta, kind, reference, user, ""); }
            public void Move(Product p, decimal delta, string kind, string reference, string user, string lot)
            {
                if (p == null || delta == 0) return;
                // Stock always changes in memory, even on a secondary till where no line is
                // written.
                p.Stock += delta;
                if (Store.CloudMode) CloudLink.NoteStockEdit(p.Id);
                var stamp = _log ? Line(p.Id, delta, p.Stock, kind, reference, user) : null; // a secondary till writes none
                // The lot book is only told about a move when a line was written and lots are on,
                // so it always gets a stamp.
                if (_log && Store.LotsOn) LotBook.OnMove(p, delta, kind, reference, user, lot, stamp);
            }

            public Stamp Line(string productId, decimal delta, decimal after, string kind, string reference, string user)
            {
                DateTimeOffset when;
                var stamp = Events.Take(out when);
                string month = StockMoves.Month(when);
                // Every file holds only its own month, so lines written either side of midnight at
                // a month's end go to two files.
                if (_month.Length > 0 && month != _month) Flush(); // the batch splits at the month boundary
                _month = month;
                _sb.Append(StockMoves.Line(stamp, productId, delta, after, kind, reference, user));
                Count++;
                return stamp;
            }

            public void Commit()
            {
                Flush();
            }

            private void Flush()
            {
                if (_sb.Length == 0) return;
                string path = Path.Combine(StockLog.Dir, _month + ".tsv");
                Directory.CreateDirectory(StockLog.Dir);
                DurableFiles.Append(path, _sb.ToString());
                // The buffer is emptied only after a successful append; if the append throws, the
                // lines stay in the buffer.
                _sb.Length = 0;
            }
        }
    }
}
