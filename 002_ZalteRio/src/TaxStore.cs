/*
 * Keeps tax filings in one tab-separated file under the data folder and builds tax reports from
 * the sales in a date range. Add, Edit and Cancel each hold _lock. Each reloads the file with
 * LoadOrThrow, validates and changes one filing, and rewrites the whole file through
 * Store.WriteAtomic. Build loads sales, tags each one with its e-invoice state from EtaStatuses
 * when that feature is on, adds tax advances and finishes the report. Add uses Build to snapshot a
 * filing's figures, and Edit uses it when asked to refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    // The tax book: one file of every filed period. A period's figures are
    // rebuilt from the sales it covers.
    public static class TaxStore
    {
        public const string FileName = "tax_settlements.tsv";
        /// <summary>
        /// Serialises the load-change-save sequences in this process, so two edits cannot save over
        /// each other.
        /// </summary>
        private static readonly object _lock = new object();

        public static string FilePath { get { return Path.Combine(Store.DataDir, FileName); } }

        public static List<TaxSettlement> Load()
        {
            // Failures are logged and read as an empty book. Callers cannot tell that apart from
            // no filings, which is why the methods that save use LoadOrThrow.
            try { return LoadOrThrow(); }
            catch (Exception e) { Store.Log(e); return new List<TaxSettlement>(); }
        }

        private static List<TaxSettlement> LoadOrThrow()
        {
            List<TaxSettlement> list = new List<TaxSettlement>();
            if (!File.Exists(FilePath)) return list;
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                // Lines for which FromTsv returns null are dropped.
                TaxSettlement s = TaxSettlement.FromTsv(line);
                if (s != null) list.Add(s);
            }
            return list;
        }

        private static void Save(List<TaxSettlement> list)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(TaxSettlement.TsvHeader).Append("\r\n");
            foreach (TaxSettlement s in list) sb.Append(s.ToTsv()).Append("\r\n");
            // The whole file is rewritten on every change, header first, with CRLF line ends.
            Store.WriteAtomic(FilePath, sb.ToString());
        }

        // ---- the books -----------------------------------------------------

        public static TaxReport Build(DateTime from, DateTime to, bool withCategories)
        {
            // A reversed range is swapped, so from ≤ to from here on.
            if (to < from) { DateTime t = from; from = to; to = t; }
            List<Sale> sales = Store.LoadSales(from, to);
            // Looked up once per rebuild, not once per receipt.
            Dictionary<string, string> eta = Eta.Enabled ? EtaStatuses() : null;
            TaxReport r = new TaxReport(from, to, withCategories);
            r.EtaOn = eta != null;
            foreach (Sale s in sales)
            {
                TaxEntry e = TaxEntry.Of(s);
                if (eta != null)
                {
                    string state;
                    // The key format (invariant receipt number, '#', kind) must match the keys
                    // EtaStatuses builds; a receipt with no entry gets "".
                    e.Eta = eta.TryGetValue(s.ReceiptNo.ToString(Fmt.Inv) + "#" + s.Kind, out state) ? state : "";
                }
                r.Add(e);
            }
            // Tax advances are added before Finish, so they count in the finished report.
            DvtReport.AddTo(r, InsDesk.TaxAdvances());
            r.Finish();
            return r;
        }

        public static TaxStatus Status(TaxReport r, List<TaxSettlement> all)
        {
            TaxStatus s = TaxSettlements.Status(all, r, Host.Clock.Today);
            DateTime from, to;
            // If the status has an unsettled range, that range gets a fresh report without
            // categories.
            if (TaxSettlements.UnsettledRange(s, out from, out to)) TaxSettlements.SetUnsettled(s, Build(from, to, false));
            return s;
        }

        // The e-invoice state of each receipt, keyed "number#kind": queued,
        // rejected or accepted, read from the files under the eta folder.
        public static Dictionary<string, string> EtaStatuses()
        {
            // Keys are compared ordinally, exactly as built.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            string eta = Path.Combine(Store.DataDir, "eta");
            try
            {
                string uuids = Path.Combine(eta, "uuids.tsv");
                if (File.Exists(uuids))
                    foreach (string row in File.ReadAllLines(uuids, Encoding.UTF8))
                    {
                        string[] f = row.Split('\t');
                        // Every receipt listed in uuids.tsv with a non-empty first field starts as
                        // queued.
                        if (f.Length >= 2 && f[0].Length > 0) map[f[0] + "#" + f[1]] = "queued";
                    }
                // The order matters, because later folders overwrite earlier states. A receipt
                // found both in queue and sent ends up accepted.
                Mark(map, Path.Combine(eta, "queue"), "queued");
                Mark(map, Path.Combine(eta, "rejected"), "rejected");
                Mark(map, Path.Combine(eta, "sent"), "accepted");
            }
            catch (Exception e) { Store.Log(e); }
            return map;
        }

        private static void Mark(Dictionary<string, string> map, string dir, string status)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string path in Directory.GetFiles(dir, "*.json"))
            {
                // Names must have at least three '-'-separated parts: the second is the receipt
                // number and the third the kind. For example, "a-42-b.json" gives the key "42#b".
                string[] p = Path.GetFileNameWithoutExtension(path).Split('-');
                int no;
                if (p.Length < 3 || !int.TryParse(p[1], NumberStyles.Integer, Fmt.Inv, out no)) continue;
                map[no.ToString(Fmt.Inv) + "#" + p[2]] = status;
            }
        }

        private static string Now() { return Stamps.Iso(Host.Clock.NowOffset); }

        // ---- the book's own screens ----------------------------------------

        public static string Add(TaxSettlement s, out TaxSettlement clash)
        {
            lock (_lock)
            {
                List<TaxSettlement> all = LoadOrThrow();
                // The settlement is normalised before validation, so the check sees the stored
                // form.
                TaxSettlements.Normalize(s, Host.Clock.Today);
                string err = TaxSettlements.Validate(all, s, Host.Clock.Today, null, out clash);
                if (err.Length > 0) return err;
                // Id, author and timestamp are set only after validation passes. The figures come
                // from a report rebuilt for the filed range.
                s.Id = Ids.New();
                s.By = Session.Name;
                s.At = Now();
                s.TakeNumbers(Build(s.From, s.To, false));
                all.Add(s);
                Save(all);
                Store.Log("tax settlement " + s.Id + " " + Fmt.Date(s.From) + ".." + Fmt.Date(s.To) + " amount " + Fmt.Money(Money.FromPiastres(s.Amount)) + " by " + s.By);
                return "";
            }
        }

        // Refreshing, or moving the dates, rebuilds the figures from the sales
        // as they stand now.
        public static string Edit(string id, TaxSettlement changed, bool refresh, out TaxSettlement clash)
        {
            clash = null;
            lock (_lock)
            {
                List<TaxSettlement> all = LoadOrThrow();
                TaxSettlement s = all.Find(delegate (TaxSettlement x) { return x.Id == id; });
                if (s == null) return "tax_not_found";
                if (s.Cancelled) return "tax_cancelled";
                TaxSettlements.Normalize(changed, Host.Clock.Today);
                string err = TaxSettlements.Validate(all, changed, Host.Clock.Today, id, out clash);
                if (err.Length > 0) return err;
                // This is computed before the stored dates are overwritten, so it compares old
                // dates with new.
                bool moved = changed.From != s.From || changed.To != s.To;
                s.From = changed.From;
                s.To = changed.To;
                s.PaidOn = changed.PaidOn;
                s.Amount = changed.Amount;
                s.Reference = changed.Reference;
                s.Note = changed.Note;
                s.EditedBy = Session.Name;
                s.EditedAt = Now();
                // Without refresh and with unchanged dates, the stored figures are kept as they
                // are.
                if (refresh || moved) s.TakeNumbers(Build(s.From, s.To, false));
                Save(all);
                Store.Log("tax settlement " + id + " edited by " + s.EditedBy);
                return "";
            }
        }

        public static string Cancel(string id)
        {
            lock (_lock)
            {
                List<TaxSettlement> all = LoadOrThrow();
                TaxSettlement s = all.Find(delegate (TaxSettlement x) { return x.Id == id; });
                if (s == null) return "tax_not_found";
                if (s.Cancelled) return "tax_cancelled";
                // Cancelling marks the filing and keeps it in the file; it is not removed.
                s.Cancelled = true;
                s.CancelledBy = Session.Name;
                s.CancelledAt = Now();
                Save(all);
                Store.Log("tax settlement " + id + " undone by " + s.CancelledBy);
                return "";
            }
        }

        // Turns an error key into a message; an overlap also names the period it
        // clashes with.
        public static string Explain(string err, TaxSettlement clash)
        {
            // Only an overlap with a known clashing filing adds that filing's dates.
            if (err == "tax_overlap" && clash != null)
                return L.T(err) + " " + L.T("tax_overlap_with", TaxExport.Di(clash.From), TaxExport.Di(clash.To));
            return L.T(err);
        }
    }
}
