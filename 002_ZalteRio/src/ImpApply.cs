/*
 * Applies a checked import in two phases and keeps one ImpBatch as the shared record. Run gives
 * each record to the handler for the kind; customers, suppliers and stock have their own, and
 * anything else is treated as products. The handlers edit the store's in-memory lists and fill the
 * batch with snapshots, new ids and counts, while stock moves and balances wait in local lists. If
 * that phase throws, Revert restores the lists from the snapshots. Otherwise Run saves the changed
 * list, then applies the moves and balances. Undo later reads the same batch fields to reverse the
 * records that have not been used since.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Carries a checked import out as one batch that can be undone, and undoes it. The run
    /// changes the records in memory first and saves each list once; only then does it move the
    /// stock (through the stock log, as an "import") and book the opening balances (credit
    /// lines for customers, invoices for suppliers, dated on the owner's opening date and noted
    /// "import:&lt;batch&gt;"). The batch records what an undo needs: the records added, every changed
    /// record as it stood before, the stock moved, the balances booked. An undo takes all of it
    /// back, except the records used since the import (sold, received, on a sale), which are
    /// kept and named.
    /// </summary>
    public static class ImpApply
    {
        public static ImpBatch Run(ImpSession s, ImpResult r, IImpStore store, string user, string fileName, string hash,
            string locale, Action<int, int> progress)
        {
            // The exception names whichever of the three arguments is null first.
            if (s == null || r == null || store == null) throw new ArgumentNullException(s == null ? "s" : r == null ? "r" : "store");
            DateTime now = Host.Clock.Now;
            // The id is the start time plus six characters of a new id, for example
            // "20240101-093000-ab12cd". UndoUntil is start plus the configured undo days.
            ImpBatch b = new ImpBatch
            {
                Id = now.ToString("yyyyMMdd-HHmmss", Fmt.Inv) + "-" + Ids.New().Substring(0, 6),
                Kind = s.Kind, At = now, By = user ?? "", FileName = fileName ?? "", FileHash = hash ?? "",
                Status = "running", UndoUntil = now.AddDays(ImpLimits.Default.UndoDays), Skipped = r.Skipped,
            };
            // The batch is saved as "running" before any change, so an interrupted import still
            // leaves a batch record.
            store.SaveBatch(b);
            string note = "import:" + b.Id;
            // Balances are dated on the configured opening date; without one they take today.
            DateTime opening = s.Options.OpeningDate > DateTime.MinValue ? s.Options.OpeningDate.Date : now.Date;
            // When the opening date is today, the current time is used instead of midnight.
            if (opening.Date == now.Date) opening = now;
            List<KeyValuePair<Product, decimal>> moves = new List<KeyValuePair<Product, decimal>>();
            List<KeyValuePair<Customer, decimal>> credit = new List<KeyValuePair<Customer, decimal>>();
            List<KeyValuePair<Supplier, decimal>> payable = new List<KeyValuePair<Supplier, decimal>>();
            int done = 0, total = r.Records.Count;
            try
            {
                foreach (ImpResult.Record rec in r.Records)
                {
                    switch (s.Kind)
                    {
                        case "customers": DoCustomer(rec, s, store, b, credit); break;
                        case "suppliers": DoSupplier(rec, s, store, b, payable); break;
                        case "stock": DoStock(rec, b, moves); break;
                        default: DoProduct(rec, s, store, b, moves); break;
                    }
                    done++;
                    // Progress is reported every 25 records and once at the last, for example 25,
                    // 50 and 60 of 60.
                    if (progress != null && (done % 25 == 0 || done == total)) progress(done, total);
                }
            }
            catch (Exception e)
            {
                // Nothing reached a file yet: the lists go back to how they were.
                Revert(b, store);
                // A first-phase failure returns here after the lists are restored, with no save,
                // stock move or balance.
                b.Status = "failed";
                b.Error = e.Message;
                store.SaveBatch(b);
                store.Log("import " + b.Id + " failed before saving: " + e);
                return b;
            }
            try
            {
                // Only the list for the batch kind is saved, once, after all records are applied.
                if (s.Kind == "customers") store.SaveCustomers();
                else if (s.Kind == "suppliers") store.SaveSuppliers();
                else store.SaveProducts();
                foreach (KeyValuePair<Product, decimal> m in moves)
                {
                    store.MoveStock(m.Key, m.Value, StockLog.Import, note, user);
                    decimal had;
                    b.Stock.TryGetValue(m.Key.Id, out had);
                    // Net stock moved per product id is added up, so two rows moving +5 and -2 for
                    // one product record 3. Undo reverses this sum.
                    b.Stock[m.Key.Id] = had + m.Value;
                }
                // The moves change the products' stock figures: those are saved too.
                if (moves.Count > 0) store.SaveProducts();
                foreach (KeyValuePair<Customer, decimal> c in credit)
                {
                    store.AppendCredit(c.Key, c.Value, note, opening);
                    // Every booked balance is recorded by id, counted, and added to Owed;
                    // BalanceIds may repeat an id.
                    b.BalanceIds.Add(c.Key.Id); b.Balances++; b.Owed += c.Value;
                }
                foreach (KeyValuePair<Supplier, decimal> p in payable)
                {
                    store.AppendPayable(p.Key, p.Value, note, opening);
                    b.BalanceIds.Add(p.Key.Id); b.Balances++; b.Owed += p.Value;
                }
                b.Status = "done";
                // The mapping profile is remembered only when every step succeeded.
                ImpProfiles.Remember(s, fileName, now);
            }
            catch (Exception e)
            {
                // A failure here keeps whatever was already saved, moved or booked, and marks the
                // batch failed with the message.
                b.Status = "failed";
                b.Error = e.Message;
                store.Log("import " + b.Id + " failed: " + e);
            }
            store.SaveBatch(b);
            store.Log("import " + b.Id + " (" + b.Kind + ", " + b.FileName + "): " + b.Added + " added, " + b.Updated + " updated, "
                + b.Skipped + " skipped, " + b.Balances + " balances - " + b.Status);
            return b;
        }

        static decimal Num(ImpResult.Record rec, string key)
        {
            decimal d;
            // A missing or unreadable number counts as 0.
            return ImpText.Number(rec.Get(key), out d) ? d : 0m;
        }

        static void DoProduct(ImpResult.Record rec, ImpSession s, IImpStore store, ImpBatch b, List<KeyValuePair<Product, decimal>> moves)
        {
            Product p = rec.Product;
            bool all = s.Options.Mode == "all";
            // A record is added when marked "add" or when it matched no product.
            if (rec.Action == "add" || p == null)
            {
                p = new Product { Id = Ids.New(), Name = rec.Get("name"), Active = true };
                // The category comes from the column's key, or "General" when the column is absent
                // or its key is empty.
                p.Category = rec.Has("category") ? ProductIO.CategoryKey(rec.Get("category")) : "General";
                if (p.Category.Length == 0) p.Category = "General";
                Fields(p, rec, store.Products, true);
                // The cooking setting is derived from the final category, after the fallbacks
                // above.
                p.Cook = Store.InferCook(p.Category);
                ProductRules.AddInCategory(store.Products, p);
                b.AddedIds.Add(p.Id);
                b.Added++;
                // A new product's non-zero stock column is queued as a move of that amount, not
                // written to Stock, so it goes through the stock log.
                if (rec.Has("stock") && Num(rec, "stock") != 0m) moves.Add(new KeyValuePair<Product, decimal>(p, Num(rec, "stock")));
                return;
            }
            // The snapshot is taken before any field changes; Revert and Undo restore from it.
            b.Before.Add(Tsv.ProductLine(p).TrimEnd('\r', '\n'));
            // Prices are updated whenever their columns are present, whatever the mode. Other
            // fields change only in mode "all".
            if (rec.Has("price")) p.Price = Num(rec, "price");
            if (rec.Has("cost")) p.Cost = Num(rec, "cost");
            if (rec.Has("sale_price")) p.SalePrice = Num(rec, "sale_price");
            if (rec.Has("price2")) p.Price2 = Num(rec, "price2");
            if (all)
            {
                if (rec.Has("name")) p.Name = rec.Get("name");
                if (rec.Has("category")) { string k = ProductIO.CategoryKey(rec.Get("category")); if (k.Length > 0) p.Category = k; }
                Fields(p, rec, store.Products, false);
                // Stock is moved by the difference: file 12 against current 8 queues +4, and equal
                // figures queue nothing.
                if (rec.Has("stock") && Num(rec, "stock") != p.Stock) moves.Add(new KeyValuePair<Product, decimal>(p, Num(rec, "stock") - p.Stock));
            }
            b.Updated++;
        }

        /// <summary>The values every product import may set (name, category and prices aside).</summary>
        static void Fields(Product p, ImpResult.Record rec, List<Product> all, bool isNew)
        {
            if (isNew)
            {
                // New products take all four prices, with 0 for missing columns; for existing
                // products DoProduct has already set the present ones.
                p.Price = Num(rec, "price"); p.Cost = Num(rec, "cost");
                p.SalePrice = Num(rec, "sale_price"); p.Price2 = Num(rec, "price2");
            }
            // The barcode is applied only when BarcodeOwner returns null for it.
            if (rec.Has("barcode") && ProductIO.BarcodeOwner(rec.Get("barcode"), all, p) == null) p.Barcode = rec.Get("barcode");
            if (rec.Has("unit")) p.Unit = rec.Get("unit");
            if (rec.Has("par")) p.Par = Num(rec, "par");
            if (rec.Has("alt_name")) p.AltName = rec.Get("alt_name");
            DateTime d;
            // An expiry that does not parse as a date leaves the old value.
            if (rec.Has("expiry") && ImpText.Date(rec.Get("expiry"), false, out d)) p.Expiry = d.Date;
            bool? yn;
            // A blank or unrecognised yes/no value leaves the flag unchanged.
            if ((yn = ImpText.YesNo(rec.Get("by_weight"))).HasValue) p.ByWeight = yn.Value;
            if ((yn = ImpText.YesNo(rec.Get("active"))).HasValue) p.Active = yn.Value;
        }

        static void DoStock(ImpResult.Record rec, ImpBatch b, List<KeyValuePair<Product, decimal>> moves)
        {
            Product p = rec.Product;
            // Stock rows that matched no product are skipped and not counted.
            if (p == null) return;
            b.Before.Add(Tsv.ProductLine(p).TrimEnd('\r', '\n'));
            if (rec.Has("cost")) p.Cost = Num(rec, "cost");
            DateTime d;
            if (rec.Has("expiry") && ImpText.Date(rec.Get("expiry"), false, out d)) p.Expiry = d.Date;
            // The qty column is the new count, so the move is the difference; a qty that does not
            // read as a number counts as 0 and queues minus the current stock.
            decimal delta = Num(rec, "qty") - p.Stock;
            if (delta != 0m) moves.Add(new KeyValuePair<Product, decimal>(p, delta));
            b.Updated++;
        }

        static void DoCustomer(ImpResult.Record rec, ImpSession s, IImpStore store, ImpBatch b, List<KeyValuePair<Customer, decimal>> credit)
        {
            Customer c = rec.Customer;
            decimal bal = rec.Balance;
            // A customer is added when the row is marked "add" or matched no customer.
            if (rec.Action == "add" || c == null)
            {
                c = new Customer { Id = Ids.New(), Name = rec.Get("name"), Phone = rec.Get("phone"), Note = rec.Get("note"), TaxNo = rec.Get("tax_no") };
                bool? w = ImpText.YesNo(rec.Get("wholesale"));
                if (w.HasValue) c.Wholesale = w.Value;
                if (rec.Has("address")) c.Addresses.Add(new CustomerAddress { Id = Ids.New(), Text = rec.Get("address") });
                store.Customers.Add(c);
                b.AddedIds.Add(c.Id);
                b.Added++;
                // Balances are queued for new and existing customers alike, whatever the mode;
                // zero books nothing.
                if (bal != 0m) credit.Add(new KeyValuePair<Customer, decimal>(c, bal));
                return;
            }
            b.Before.Add(Tsv.CustomerLine(c).TrimEnd('\r', '\n'));
            if (s.Options.Mode == "all")
            {
                if (rec.Has("name")) c.Name = rec.Get("name");
                if (rec.Has("phone")) c.Phone = rec.Get("phone");
                if (rec.Has("note")) c.Note = rec.Get("note");
                if (rec.Has("tax_no")) c.TaxNo = rec.Get("tax_no");
                bool? w = ImpText.YesNo(rec.Get("wholesale"));
                if (w.HasValue) c.Wholesale = w.Value;
                // An address is added only when no existing address counts as the same under
                // ProductIO.Same.
                if (rec.Has("address") && !HasAddress(c, rec.Get("address"))) c.Addresses.Add(new CustomerAddress { Id = Ids.New(), Text = rec.Get("address") });
            }
            if (bal != 0m) credit.Add(new KeyValuePair<Customer, decimal>(c, bal));
            b.Updated++;
        }

        static bool HasAddress(Customer c, string text)
        {
            foreach (CustomerAddress a in c.Addresses) if (a != null && ProductIO.Same(a.Text, text)) return true;
            return false;
        }

        static void DoSupplier(ImpResult.Record rec, ImpSession s, IImpStore store, ImpBatch b, List<KeyValuePair<Supplier, decimal>> payable)
        {
            Supplier sup = rec.Supplier;
            decimal bal = rec.Balance;
            if (rec.Action == "add" || sup == null)
            {
                sup = new Supplier { Id = Ids.New(), Name = rec.Get("name"), Phone = rec.Get("phone"), Note = rec.Get("note") };
                store.Suppliers.Add(sup);
                b.AddedIds.Add(sup.Id);
                b.Added++;
                if (bal != 0m) payable.Add(new KeyValuePair<Supplier, decimal>(sup, bal));
                return;
            }
            // Suppliers are snapshotted through the suppliers text writer, because only that
            // format is used here for them.
            b.Before.Add(SupplierLine(sup));
            if (s.Options.Mode == "all")
            {
                if (rec.Has("name")) sup.Name = rec.Get("name");
                if (rec.Has("phone")) sup.Phone = rec.Get("phone");
                if (rec.Has("note")) sup.Note = rec.Get("note");
            }
            // As with customers, a non-zero balance is queued in either mode.
            if (bal != 0m) payable.Add(new KeyValuePair<Supplier, decimal>(sup, bal));
            b.Updated++;
        }

        static string SupplierLine(Supplier s)
        {
            // The single supplier is written as text, and the first CRLF-separated line not
            // starting with "#" is its record line. Returns "" if there is none.
            foreach (string line in Tsv.SuppliersText(new List<Supplier> { s }).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (!line.StartsWith("#", StringComparison.Ordinal)) return line;
            return "";
        }

        /// <summary>Puts the lists back as the batch found them (before anything was saved).</summary>
        static void Revert(ImpBatch b, IImpStore store)
        {
            // The added ids go into a set so RemoveAll checks each record in constant time.
            HashSet<string> added = new HashSet<string>(b.AddedIds, StringComparer.Ordinal);
            switch (b.Kind)
            {
                case "customers":
                    store.Customers.RemoveAll(delegate(Customer c) { return added.Contains(c.Id); });
                    foreach (string line in b.Before) Restore(Tsv.ParseCustomerLine(line), store);
                    break;
                case "suppliers":
                    store.Suppliers.RemoveAll(delegate(Supplier s) { return added.Contains(s.Id); });
                    foreach (string line in b.Before) Restore(Tsv.ParseSupplierLine(line), store);
                    break;
                default:
                    store.Products.RemoveAll(delegate(Product p) { return added.Contains(p.Id); });
                    // The product snapshots are restored with their saved stock.
                    foreach (string line in b.Before) Restore(Tsv.ParseProductLine(line, 0), store, false);
                    break;
            }
            // Emptying the lists and counts leaves the failed batch with nothing for Undo to take
            // back.
            b.AddedIds.Clear();
            b.Before.Clear();
            b.Added = b.Updated = 0;
        }

        static bool Restore(Product old, IImpStore store, bool keepStock)
        {
            if (old == null) return false;
            // Fields are copied onto the live object rather than replacing it, so references to
            // the product stay valid. The current list position is kept.
            Product cur = ProductRules.FindById(store.Products, old.Id);
            if (cur == null) return false;
            decimal stock = cur.Stock;
            int order = cur.Order;
            cur.Name = old.Name; cur.AltName = old.AltName; cur.Category = old.Category; cur.Description = old.Description;
            cur.Barcode = old.Barcode; cur.PackBarcode = old.PackBarcode; cur.UnitsPerPack = old.UnitsPerPack;
            cur.Price = old.Price; cur.SalePrice = old.SalePrice; cur.Price2 = old.Price2; cur.Cost = old.Cost;
            cur.Par = old.Par; cur.Unit = old.Unit; cur.ByWeight = old.ByWeight; cur.Active = old.Active; cur.Cook = old.Cook;
            cur.Expiry = old.Expiry; cur.Image = old.Image; cur.Modifiers = old.Modifiers; cur.EtaCode = old.EtaCode;
            cur.Parent = old.Parent; cur.Variant = old.Variant; cur.Ingredient = old.Ingredient; cur.PreparedAhead = old.PreparedAhead;
            cur.Recipe = old.Recipe; cur.RecipeMods = old.RecipeMods;
            // The stock goes back through the stock log (the moves are reversed), never by hand.
            cur.Stock = keepStock ? stock : old.Stock;
            cur.Order = order;
            return true;
        }

        static bool Restore(Customer old, IImpStore store)
        {
            if (old == null) return false;
            // A snapshot whose customer is no longer in the list returns false and is not counted
            // as undone.
            Customer cur = store.Customers.Find(delegate(Customer c) { return c.Id == old.Id; });
            if (cur == null) return false;
            cur.Name = old.Name; cur.Phone = old.Phone; cur.Note = old.Note; cur.TaxNo = old.TaxNo; cur.Wholesale = old.Wholesale;
            // The snapshot's address list replaces the current one, so addresses added by the
            // import disappear.
            cur.Addresses = old.Addresses;
            return true;
        }

        static bool Restore(Supplier old, IImpStore store)
        {
            if (old == null) return false;
            Supplier cur = store.Suppliers.Find(delegate(Supplier s) { return s.Id == old.Id; });
            if (cur == null) return false;
            cur.Name = old.Name; cur.Phone = old.Phone; cur.Note = old.Note;
            return true;
        }

        /// <summary>Takes a finished batch back (see the class).</summary>
        public static void Undo(ImpBatch b, IImpStore store, string user, string locale)
        {
            if (b == null || store == null) throw new ArgumentNullException(b == null ? "b" : "store");
            // A batch that CanUndo rejects at the current time throws with the localized text of
            // its status.
            if (!b.CanUndo(Host.Clock.Now)) throw new InvalidOperationException(L.GetIn("imp_st_" + b.Status, locale));
            // note matches the balance entries Run booked; reference labels the reversing stock
            // moves.
            string note = "import:" + b.Id;
            string reference = "undo import:" + b.Id;
            List<string> kept = new List<string>();
            HashSet<string> undone = new HashSet<string>(StringComparer.Ordinal);
            int count = 0;
            switch (b.Kind)
            {
                case "customers":
                    foreach (string id in b.AddedIds)
                    {
                        Customer c = store.Customers.Find(delegate(Customer q) { return q.Id == id; });
                        if (c == null) continue;
                        // A customer on a sale since the import is kept and named instead of
                        // removed.
                        if (store.CustomerOnSaleSince(id, b.At)) { kept.Add(c.Name); continue; }
                        store.Customers.Remove(c); undone.Add(id); count++;
                    }
                    foreach (string line in b.Before)
                    {
                        Customer old = Tsv.ParseCustomerLine(line);
                        if (old == null) continue;
                        if (store.CustomerOnSaleSince(old.Id, b.At)) { kept.Add(old.Name); continue; }
                        if (Restore(old, store)) { undone.Add(old.Id); count++; }
                    }
                    store.SaveCustomers();
                    // Only balances of customers actually taken back are dropped; a kept customer
                    // keeps its opening balance.
                    store.DropCredit(delegate(CreditEntry e) { return e.Note == note && undone.Contains(e.CustomerId); });
                    break;
                case "suppliers":
                    foreach (string id in b.AddedIds)
                    {
                        Supplier s = store.Suppliers.Find(delegate(Supplier q) { return q.Id == id; });
                        if (s == null) continue;
                        if (store.SupplierDeliveredSince(id, b.At)) { kept.Add(s.Name); continue; }
                        store.Suppliers.Remove(s); undone.Add(id); count++;
                    }
                    foreach (string line in b.Before)
                    {
                        Supplier old = Tsv.ParseSupplierLine(line);
                        if (old == null) continue;
                        if (store.SupplierDeliveredSince(old.Id, b.At)) { kept.Add(old.Name); continue; }
                        if (Restore(old, store)) { undone.Add(old.Id); count++; }
                    }
                    store.SaveSuppliers();
                    store.DropPayables(delegate(PayableEntry e) { return e.Note == note && undone.Contains(e.SupplierId); });
                    break;
                default:
                    List<KeyValuePair<Product, decimal>> back = new List<KeyValuePair<Product, decimal>>();
                    List<Product> gone = new List<Product>();
                    foreach (string id in b.AddedIds)
                    {
                        Product p = ProductRules.FindById(store.Products, id);
                        if (p == null) continue;
                        if (store.ProductUsedSince(id, b.At)) { kept.Add(p.Name); continue; }
                        // Removal waits until the reversing moves below have run, so those
                        // products are still in the list for MoveStock.
                        gone.Add(p); undone.Add(id); count++;
                    }
                    foreach (string line in b.Before)
                    {
                        Product old = Tsv.ParseProductLine(line, 0);
                        if (old == null) continue;
                        if (store.ProductUsedSince(old.Id, b.At)) { kept.Add(old.Name); continue; }
                        // Stock is kept as it is now and corrected only through the reversing
                        // moves.
                        if (Restore(old, store, true)) { undone.Add(old.Id); count++; }
                    }
                    foreach (KeyValuePair<string, decimal> m in b.Stock)
                    {
                        // Only products taken back with a non-zero net move are reversed: a
                        // recorded +4 becomes a -4 move.
                        if (!undone.Contains(m.Key) || m.Value == 0m) continue;
                        Product p = ProductRules.FindById(store.Products, m.Key);
                        if (p != null) back.Add(new KeyValuePair<Product, decimal>(p, -m.Value));
                    }
                    foreach (KeyValuePair<Product, decimal> m in back) store.MoveStock(m.Key, m.Value, StockLog.Import, reference, user);
                    foreach (Product p in gone) store.Products.Remove(p);
                    // One save covers the restored fields, the reversing moves and the removals.
                    store.SaveProducts();
                    break;
            }
            // Kept names and the count go on the batch, which is saved as "undone".
            b.Kept = kept;
            b.UndoneCount = count;
            b.Status = "undone";
            store.SaveBatch(b);
            store.Log("import " + b.Id + " undone by " + (user ?? "") + ": " + count + " taken back, " + kept.Count + " kept");
        }
    }
}
