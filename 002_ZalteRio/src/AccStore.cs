/*
 * Builds the accounting data for export from the shop's stored records. It covers the account map
 * read from and written to settings, and a journal for a date range made from sales plus expense,
 * credit, payable, shift, staff and tax-advance events. It also supplies the shop header and the
 * categories, rates and expense keys in use. Most secondary loaders run through Safe or ShiftRows,
 * so an exception is logged and that source adds nothing instead of aborting the journal. The
 * accounting formats licence decides whether own account names reach an export map.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio
{
    public static class AccStore
    {
        public static AccMap LoadMap()
        {
            // The settings getter yields an empty string for any missing key; the host country
            // code and current locale are passed alongside it.
            return AccMap.Load(
                delegate(string k) { return Store.Settings.Get(k, ""); },
                Host.Country.Code, L.Locale);
        }

        /// <summary>
        /// The saved map; without the accounting formats licence the own
        /// account names are dropped.
        /// </summary>
        public static AccMap MapForExport()
        {
            AccMap map = LoadMap();

            if (!License.Allows("acc_formats"))
                map.Own.Clear();

            return map;
        }

        public static void SaveMap(AccMap m)
        {
            // Every pair from the map is written before the single Save, so settings are persisted
            // once per call.
            foreach (KeyValuePair<string, string> kv in m.ToSettings())
                Store.Settings.Set(kv.Key, kv.Value);
            Store.Settings.Save();
            Store.Log("accounting: account names saved by " + Session.Name);
        }

        public static AccJournal Journal(DateTime from, DateTime to, AccOptions o)
        {
            // Sales and the tax advances are loaded without Safe, so an exception from either
            // reaches the caller, unlike the wrapped sources.
            var sales = Store.LoadSales(from, to);

            var events = new List<AccEvent>();
            AccSources.AddExpenses(events, Safe<Expense>(Store.LoadExpenses), from, to);
            AccSources.AddCredit(events, Safe<CreditEntry>(Store.LoadCredit), from, to);
            AccSources.AddPayables(events, Safe<PayableEntry>(Store.LoadPayables), from, to);
            AccSources.AddShifts(events, ShiftRows(), from, to);
            // Staff entries are read only when the ledger file exists, and they alone are given
            // the local time zone.
            if (System.IO.File.Exists(StaffDesk.LedgerFile))
                AccSources.AddStaff(events, Safe<StaffEntry>(StaffDesk.Entries),
                                    System.TimeZoneInfo.Local, from, to);

            var adv = new List<TaxAdvance>();
            // Advances are filtered by calendar date, inclusive at both ends; because only .Date
            // is compared, an advance timed earlier on the from day is still kept.
            foreach (TaxAdvance t in InsDesk.TaxAdvances())
                if (t.Day.Date >= from.Date && t.Day.Date <= to.Date) adv.Add(t);
            events.AddRange(DvtReport.AccEvents(adv));

            AccJournal j = AccBuilder.Build(from, to, AccSources.Receipts(sales), events, o);

            // The received stock sits beside the journal and never feeds it.
            j.StockReceived = AccSources.StockReceived(
                Safe<Receiving>(Store.LoadReceiving), from, to);

            return j;
        }

        /// <summary>
        /// Turns any exception from the loader into a logged empty list, so one broken source drops
        /// out instead of failing the journal.
        /// </summary>
        private static List<T> Safe<T>(Func<List<T>> load)
        {
            try { return load(); }
            catch (Exception ex) { Store.Log(ex); return new List<T>(); }
        }

        private static List<string[]> ShiftRows()
        {
            string f = Path.Combine(Store.DataDir, "shifts.tsv");
            // A missing shifts file and a read or parse error both give an empty row list.
            try { return System.IO.File.Exists(f) ? ShiftMath.Rows(System.IO.File.ReadAllLines(f, System.Text.Encoding.UTF8))
                                        : new List<string[]>(); }
            catch (Exception ex) { Store.Log(ex); return new List<string[]>(); }
        }

        public static AccShop Shop()
        {
            return new AccShop {
                Name      = Store.Settings.Get("shop_name", ""),
                TaxNumber = Store.Settings.Get("vat_number", ""),
                TaxLabel  = Host.Country.TaxIdLabel(L.IsArabic),
                Currency  = Host.Country.CurrencyCode,
            };
        }

        public static AccFile File(string format, AccJournal j, AccMap map)
        {
            // With the licence the caller's map is used as given; without it the caller's map is
            // set aside and the saved map is reloaded with its own names cleared.
            AccMap route = License.Allows("acc_formats") ? map : MapForExport();
            return AccExport.File(format, j, route, Shop(), L.Locale);
        }

        public static void InUse(AccJournal j,
            out List<string> cats, out List<long> rates, out List<string> expenses)
        {
            // The lists are filled in order: configured categories and the current rate, then the
            // journal's buckets, then the standard expense keys; Contains checks keep each list
            // free of duplicates.
            cats = new List<string>();
            rates = new List<long>();
            expenses = new List<string>();

            try { foreach (string c in Store.Categories()) if (!cats.Contains(c)) cats.Add(c); }
            catch (Exception ex) { Store.Log(ex); }
            decimal vatNow = 0;
            try { vatNow = Store.VatPercent(); }
            catch (Exception ex) { Store.Log(ex); }
            // A read error leaves vatNow at zero, and only a positive rate is added.
            if (vatNow > 0) rates.Add(Money.ToPctHundredths(vatNow));

            if (j != null)
                foreach (string k in j.Buckets())
                {
                    string fam = AccBucket.Family(k), tail = AccBucket.Tail(k);
                    if (fam == "vat:" || fam == "sales_rate:")
                    {
                        long h;
                        // A tail that does not parse as a long is skipped.
                        if (long.TryParse(tail, out h) && !rates.Contains(h)) rates.Add(h);
                    }
                    else if (fam == "sales:") { if (!cats.Contains(tail)) cats.Add(tail); }
                    else if (fam == "exp:")   { if (!expenses.Contains(tail)) expenses.Add(tail); }
                }

            // A standard key is appended only when no listed expense maps to it through
            // AccMap.ExpenseKey, so an existing name mapping to rent keeps rent from appearing
            // twice.
            foreach (string key in new[] { "rent", "salaries", "electricity", "other" })
                if (!expenses.Exists(delegate(string x) { return AccMap.ExpenseKey(x) == key; }))
                    expenses.Add(key);
        }
    }
}
