/*
 * Runs a fixed list of named checks on made-up data and reports each one as ok or FAIL. Checks
 * builds the list, and each check's body builds its own input and throws through Expect or Same at
 * the first mismatch. Run calls the checks in order and counts passes and failures. It then prints
 * the log to the console and writes it to selftest.txt, first in the program's folder and, if that
 * write fails, in the temp folder. A throwing check only ends that check, and the remaining checks
 * still run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>"--selftest": checks the program's own rules on made-up data, without a window
    /// and without touching the shop's files: the money of a sale, its line in the sales
    /// file, promotions, points, receipt numbers, scale barcodes, passwords, JSON and the
    /// safe file writes. Each check is printed (and kept in selftest.txt); the exit code is
    /// 0 when every check passed, 1 when one failed.</summary>
    public static class SelfTest
    {
        /// <summary>
        /// The invariant culture makes logged numbers and dates look the same whatever culture the
        /// machine is set to.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The name goes into the log line, and the body fails the check by throwing.
        /// </summary>
        sealed class Check
        {
            public string Name;
            public Action Body;
        }

        /// <summary>
        /// Throwing is how a check fails, and the message becomes the text after the check's name
        /// on its FAIL line.
        /// </summary>
        static void Expect(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Decimal equality compares values rather than scale, so 9.24 and 9.240 count as the same.
        /// On a mismatch, both numbers go into the message.
        /// </summary>
        static void Same(decimal want, decimal got, string what)
        {
            if (want != got) throw new Exception(what + ": expected " + want.ToString(Inv) + ", got " + got.ToString(Inv));
        }

        /// <summary>
        /// The figures the sale money check expects come from this sale. The lines are 2 × 15 = 30
        /// and 1 × 40 − 4 = 36, giving a subtotal of 66. Net is 66 − 6 = 60, service is 10% of 60 =
        /// 6, and VAT is 14% of 66 = 9.24, so it falls on net plus service. The total is 60 + 6 +
        /// 9.24 = 75.24.
        /// </summary>
        static Sale SampleSale()
        {
            Sale s = new Sale();
            s.Kind = "SALE";
            s.ReceiptNo = 7;
            s.Time = new DateTime(2024, 5, 6, 10, 30, 0);
            s.Cashier = "test";
            s.Tender = "CASH";
            s.VatPercent = 14m;
            s.VatAdded = true;
            s.ServicePercent = 10m;
            s.Lines.Add(new SaleLine { ProductId = "a", Name = "Tea", Category = "Drinks", Qty = 2m, Price = 15m, Cost = 5m });
            s.Lines.Add(new SaleLine { ProductId = "b", Name = "Cake", Category = "Food", Qty = 1m, Price = 40m, Cost = 20m, Discount = 4m });
            s.Discount = 6m;
            s.Paid = 100m;
            return s;
        }

        static List<Check> Checks()
        {
            List<Check> c = new List<Check>();
            c.Add(new Check { Name = "sale money", Body = delegate
            {
                Sale s = SampleSale();
                Same(66m, s.Subtotal, "subtotal");
                Same(60m, s.Net, "net");
                Same(6m, s.Service, "service");
                Same(9.24m, s.Vat, "vat");
                Same(75.24m, s.Total, "total");
                // The per-line nets must add back up to the sale's net, so sharing out the sale
                // discount across lines loses nothing.
                decimal[] nets = s.LineNets();
                Same(s.Net, nets[0] + nets[1], "line nets");
            } });
            c.Add(new Check { Name = "sales file line", Body = delegate
            {
                Sale s = SampleSale();
                // A stamp is set so that the till, sequence and time also pass through both the
                // writer and the parser.
                s.Stamp = new Stamp { Till = "T1", Seq = 5, At = "2024-05-06T10:30:00+03:00" };
                List<Sale> back = Tsv.ParseSaleTsv(Tsv.SaleTsv(s));
                Expect(back.Count == 1, "one sale read back");
                Same(s.Total, back[0].Total, "total read back");
                Expect(back[0].Lines.Count == 2 && back[0].ReceiptNo == 7, "lines and number read back");
            } });
            c.Add(new Check { Name = "promotions", Body = delegate
            {
                // Rule p takes 10% off the two teas (30 → 3 off), and rule q makes one of three
                // buns at 5 free (5 off), for a saving of 8. The cake line's own discount of 4
                // must stay as the cashier's discount and not be replaced by a promotion.
                Promotion p = new Promotion { Id = "p1", Name = "Tea 10%", Kind = "percent", Scope = "products", Value = 10m };
                p.Products.Add("a");
                Promotion q = new Promotion { Id = "p2", Name = "2+1", Kind = "buy_get", Scope = "products", BuyQty = 2, GetQty = 1 };
                q.Products.Add("c");
                List<Promotion> rules = new List<Promotion> { p, q };
                Expect(Promotions.Check(p) == "" && Promotions.Check(q) == "", "rules valid");
                Sale s = SampleSale();
                s.Lines.Add(new SaleLine { ProductId = "c", Name = "Bun", Qty = 3m, Price = 5m });
                Promotions.Apply(rules, s, new PromoContext { Now = s.Time });
                Same(3m, s.Lines[0].PromoOff, "10% of 30");
                Same(5m, s.Lines[2].PromoOff, "one bun of three free");
                Same(8m, s.PromoSaving, "saving");
                Same(4m, s.Lines[1].ManualDiscount, "the cashier's own discount kept");
                // The rules are written out as promotions.json text and read back, and their
                // fields must survive the trip.
                List<Promotion> read = Promotions.ParseList(Promotions.WriteList(rules));
                Expect(read.Count == 2 && read[1].BuyQty == 2 && read[0].Products.Contains("a"), "promotions.json round trip");
            } });
            c.Add(new Check { Name = "loyalty points", Body = delegate
            {
                // At 1 point per 10 spent, 95 earns 9, so the part below a full 10 earns nothing.
                // At a point value of 0.10, 25 points are worth 2.5.
                LoyaltyRules r = new LoyaltyRules { On = true, EarnPoints = 1, EarnPer = 10m, PointValue = 0.1m, MinRedeem = 10, MaxPercent = 50, ExpiryMonths = 12 };
                Expect(Loyalty.EarnOn(r, 95m) == 9, "1 point per 10");
                Same(2.5m, Loyalty.ValueOf(r, 25), "25 points at 0.10");
                DateTime t0 = new DateTime(2023, 1, 10);
                // 100 points are earned at t0, 30 are redeemed six months later, and 50 more are
                // earned at eight months. At thirteen months with a twelve-month life, the first
                // 100 have lapsed less the 30 already spent, so 70 expire. The later 50 remain as
                // the balance.
                List<PointsEntry> book = new List<PointsEntry>
                {
                    new PointsEntry { Time = t0, Type = "EARN", CustomerId = "c", Points = 100 },
                    new PointsEntry { Time = t0.AddMonths(6), Type = "REDEEM", CustomerId = "c", Points = -30 },
                    new PointsEntry { Time = t0.AddMonths(8), Type = "EARN", CustomerId = "c", Points = 50 }
                };
                List<PointsEntry> due = Loyalty.DueExpiries(book, t0.AddMonths(13), 12);
                Expect(due.Count == 1 && due[0].Points == -70, "the first 70 points lapse after 12 months");
                Expect(Loyalty.BalanceAt(book, t0.AddMonths(13), 12) == 50, "balance after the lapse");
                Expect(Loyalty.Parse(Loyalty.Line(book[0])).Points == 100, "points line round trip");
            } });
            c.Add(new Check { Name = "receipt numbers", Body = delegate
            {
                bool lost;
                // A trailing line break is ignored, and text that is not a number reads as −1.
                Expect(ReceiptCounter.Parse("41\r\n") == 41 && ReceiptCounter.Parse("x") == -1, "counter file read");
                // When the counter file says 12 but the sales already reach 30, the last number
                // taken is 30 and lost is set.
                Expect(ReceiptCounter.LastTaken("12", 30, out lost) == 30 && lost, "a counter behind the sales moves up");
                // The check expects 2000003 to be excluded as part of the offline range, leaving 9
                // as the highest of the rest.
                Expect(ReceiptCounter.HighestNormal(new[] { 5, 2000003, 9 }) == 9, "offline range left out");
                string prefix; long no;
                // The printed number splits at the slash into prefix B1 and number 123, without
                // the leading zeros.
                Expect(ReceiptNumbers.TryParse("B1/000123", out prefix, out no) && prefix == "B1" && no == 123, "printed number split");
            } });
            c.Add(new Check { Name = "scale barcode", Body = delegate
            {
                Product p = new Product { Id = "w", Name = "Cheese", Barcode = "123456", Price = 80m };
                // The label is prefix 2, the product's code 123456, and the five-digit field
                // 01250. The loop weights the twelve digits alternately 1 and 3 and appends the
                // digit that brings the sum up to a multiple of 10. Read in price mode, 01250
                // gives an amount of 12.5, and 12.5 / 80 = 0.15625 is expected as a quantity of
                // 0.156.
                string body = "2123456" + "01250";
                int sum = 0;
                for (int i = 0; i < 12; i++) sum += (body[i] - '0') * (i % 2 == 0 ? 1 : 3);
                string code = body + ((10 - sum % 10) % 10).ToString(Inv);
                ScaleLabel l = ProductRules.ReadScaleLabel(new List<Product> { p }, code, "2", "price", -1m);
                Expect(l != null && l.Product == p, "product found by its code");
                Same(12.5m, l.Amount, "label amount");
                Same(0.156m, l.Qty, "quantity from price");
            } });
            c.Add(new Check { Name = "passwords", Body = delegate
            {
                User u = new User { Id = "u", Name = "test" };
                // Set must store something other than the plain password, and Verify must accept
                // the right password and reject a wrong one.
                Passwords.Set(u, "s3cret!");
                Expect(!string.IsNullOrEmpty(u.Hash) && u.Hash != "s3cret!", "stored as a hash");
                Expect(Passwords.Verify(u, "s3cret!") && !Passwords.Verify(u, "wrong"), "verify");
            } });
            c.Add(new Check { Name = "json", Body = delegate
            {
                object o = JsonText.Parse("{\"a\":\"ش\\u0041\",\"n\":12.5,\"l\":[1,2]}");
                Expect(JsonText.Str(o, "a") == "شA" && JsonText.Arr(o, "l").Count == 2, "parse");
                Expect(JsonText.Str(JsonText.Parse(JsonText.Write(o)), "n") == "12.5", "write and read back");
            } });
            c.Add(new Check { Name = "safe file writes", Body = delegate
            {
                // A fresh folder name per run keeps this check away from any real files. The
                // folder is deleted in the finally block, and any delete error is swallowed.
                string dir = Path.Combine(Path.GetTempPath(), "selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(dir);
                try
                {
                    string f = Path.Combine(dir, "a.txt");
                    // "one" is written with no line ending, so the next append has to start a line
                    // of its own for the read to give exactly two lines.
                    DurableFiles.Write(f, "one");
                    // An append after a line left open starts on a line of its own.
                    DurableFiles.Append(f, "two\r\n");
                    string[] lines = DurableFiles.ReadAllLinesShared(f);
                    Expect(lines.Length == 2 && lines[1] == "two", "write, append, read");
                }
                finally { try { Directory.Delete(dir, true); } catch { } }
            } });
            return c;
        }

        /// <summary>Runs every check; 0 when all passed, 1 when one failed.</summary>
        public static int Run()
        {
            // The log is built in memory so the same text can go to both the console and the file.
            StringBuilder log = new StringBuilder();
            int failed = 0, passed = 0;
            log.AppendLine("self test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv));
            List<Check> checks;
            // If building the list throws, that counts as one failure labelled setup, and no check
            // runs, so the exit code becomes 1.
            try { checks = Checks(); }
            catch (Exception ex) { checks = new List<Check>(); log.AppendLine("FAIL setup: " + ex.Message); failed++; }
            foreach (Check c in checks)
            {
                try
                {
                    c.Body();
                    passed++;
                    log.AppendLine("ok    " + c.Name);
                }
                catch (Exception ex)
                {
                    failed++;
                    log.AppendLine("FAIL  " + c.Name + ": " + ex.Message);
                }
            }
            log.AppendLine(passed.ToString(Inv) + " passed, " + failed.ToString(Inv) + " failed");
            string text = log.ToString();
            // A failing console write is ignored so that the file is still written.
            try { Console.Write(text); } catch { }
            // The program's folder is tried first and the temp folder second, stopping at the
            // first write that succeeds. If both fail, the log exists only on the console.
            foreach (string dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetTempPath() })
            {
                try { File.WriteAllText(Path.Combine(dir, "selftest.txt"), text, new UTF8Encoding(false)); break; }
                catch { }
            }
            // The exit code is 0 only when no check and no setup step failed.
            return failed == 0 ? 0 : 1;
        }
    }
}
