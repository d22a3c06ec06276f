using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>The hand-over to other software: once a day at integrate_time (and on demand) the
    /// till writes CSV files into integrate_dir: products.csv, stock.csv, and the day's
    /// sales-yyyy-MM-dd.csv and lines-yyyy-MM-dd.csv, as chosen. The same tables are what the
    /// data feed serves (<see cref="DataFeed"/>).</summary>
    public static class Integrate
    {
        /// <summary>What one run did.</summary>
        public sealed class Report
        {
            public bool Ok;
            public string Folder = "";
            public string Error = "";
            public DateTime At;
            public readonly List<string> Files = new List<string>();

            /// <summary>The run in one or two lines for the settings page.</summary>
            public string Text()
            {
                if (!Ok) return L.T("integrate_failed", Fmt.DateTimeShown(At), Error);
                if (Files.Count == 0) return L.T("integrate_nothing", Fmt.DateTimeShown(At));
                return L.T("integrate_done", Fmt.DateTimeShown(At), Files.Count, Folder) + "\r\n" + string.Join(", ", Files.ToArray());
            }
        }

        public static bool WantProducts { get { return Store.Settings.GetBool("integrate_products", true); } }
        public static bool WantSales { get { return Store.Settings.GetBool("integrate_sales", true); } }
        public static bool WantLines { get { return Store.Settings.GetBool("integrate_lines", false); } }
        public static bool WantStock { get { return Store.Settings.GetBool("integrate_stock", true); } }

        /// <summary>True once a run has been made on this till.</summary>
        public static bool LastRan
        {
            get { return Store.Settings.Get("integrate_last_at", "").Length > 0; }
        }

        /// <summary>Whether the last run wrote its files.</summary>
        public static bool LastWasOk
        {
            get { return Store.Settings.GetBool("integrate_last_ok", false); }
        }

        /// <summary>The last run in words, or that there has been none.</summary>
        public static string LastLine()
        {
            if (!LastRan) return L.T("integrate_never");
            string line = Store.Settings.Get("integrate_last_line", "");
            return line.Length > 0 ? line.Replace(" | ", "\r\n") : L.T("integrate_never");
        }

        /// <summary>Writes the chosen files now, for today, and records the outcome.</summary>
        public static Report RunNow()
        {
            return Run(DateTime.Today);
        }

        /// <summary>Called by the till's minute timer: runs once a day, when integrate_time has
        /// passed and a folder is set. The day is marked before the run, so a failing run is not
        /// repeated every minute; the failure stays on the settings page and in the log.</summary>
        public static void Tick()
        {
            try
            {
                if (Store.CloudMode || TillLink.IsSecondary) return;
                string dir = Store.Settings.Get("integrate_dir", "").Trim();
                string at = Store.Settings.Get("integrate_time", "").Trim();
                if (dir.Length == 0 || at.Length == 0) return;
                TimeSpan when;
                if (!TimeSpan.TryParse(at, Fmt.Inv, out when) || when < TimeSpan.Zero || when >= TimeSpan.FromDays(1)) return;
                DateTime now = DateTime.Now;
                string today = Fmt.Date(now.Date);
                if (now.TimeOfDay < when || Store.Settings.Get("integrate_last_day", "") == today) return;
                Store.Settings.Set("integrate_last_day", today);
                Store.Settings.Save();
                Report r = Run(now.Date);
                Store.Log("integrate: " + r.Text().Replace("\r\n", " | "));
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        private static Report Run(DateTime day)
        {
            Report r = new Report { At = DateTime.Now };
            string dir = Store.Settings.Get("integrate_dir", "").Trim();
            r.Folder = dir;
            try
            {
                if (dir.Length == 0) throw new InvalidOperationException(L.T("integrate_no_dir"));
                Directory.CreateDirectory(dir);
                string stamp = day.ToString("yyyy-MM-dd", Fmt.Inv);
                if (WantProducts) Write(r, Path.Combine(dir, "products.csv"), Table("products", day, day));
                if (WantStock) Write(r, Path.Combine(dir, "stock.csv"), Table("stock", day, day));
                if (WantSales) Write(r, Path.Combine(dir, "sales-" + stamp + ".csv"), Table("sales", day, day));
                if (WantLines) Write(r, Path.Combine(dir, "lines-" + stamp + ".csv"), Table("lines", day, day));
                r.Ok = true;
            }
            catch (Exception ex)
            {
                r.Ok = false;
                r.Error = ex.Message;
                Store.Log(ex);
            }
            try
            {
                Store.Settings.Set("integrate_last_at", Fmt.DateTime(r.At));
                Store.Settings.Set("integrate_last_ok", r.Ok);
                Store.Settings.Set("integrate_last_line", r.Text().Replace("\r\n", " | "));
                Store.Settings.Save();
            }
            catch (Exception ex) { Store.Log(ex); }
            return r;
        }

        // Written whole (UTF-8 with its mark) and swapped in, so a reader never sees half a file.
        private static void Write(Report r, string path, string csv)
        {
            Store.WriteAtomic(path, csv);
            r.Files.Add(Path.GetFileName(path));
        }

        // ------------------------------------------------------------ the tables

        /// <summary>One table as CSV (UTF-8 text, a header row, comma-separated, CRLF): "products",
        /// "stock", or the sales / "lines" of the days from..to; null for an unknown table.</summary>
        public static string Table(string kind, DateTime from, DateTime to)
        {
            StringBuilder sb = new StringBuilder();
            switch (kind)
            {
                case "products":
                    Row(sb, "id", "barcode", "name", "alt_name", "category", "unit", "price", "sale_price", "cost", "stock", "active");
                    foreach (Product p in Store.Products)
                        Row(sb, p.Id, p.Barcode, p.Name, p.AltName, p.Category, p.Unit, Num(p.Price), Num(p.SalePrice), Num(p.Cost),
                            Qty(p.Stock), p.Active ? "1" : "0");
                    return sb.ToString();
                case "stock":
                    Row(sb, "id", "barcode", "name", "unit", "stock", "cost", "value");
                    foreach (Product p in Store.Products)
                    {
                        if (p.Ingredient && !p.Active) continue;
                        Row(sb, p.Id, p.Barcode, p.Name, p.Unit, Qty(p.Stock), Num(p.Cost), Num(Math.Round(p.Stock * p.Cost, 2, MidpointRounding.AwayFromZero)));
                    }
                    return sb.ToString();
                case "sales":
                    Row(sb, "receipt", "time", "kind", "cashier", "customer", "items", "discount", "vat", "service", "total", "paid_cash", "paid_card", "tender");
                    foreach (Sale s in Store.LoadSales(from.Date, to.Date))
                        Row(sb, s.DisplayNo, Fmt.DateTime(s.Time), s.Kind, s.Cashier, s.CustomerName, Qty(s.ItemCount), Num(s.TotalDiscount),
                            Num(s.Vat), Num(s.Service), Num(s.Total), Num(s.CashPart), Num(s.CardPart), s.Tender);
                    return sb.ToString();
                case "lines":
                    Row(sb, "receipt", "time", "kind", "product_id", "name", "category", "qty", "unit", "price", "discount", "total", "cost");
                    foreach (Sale s in Store.LoadSales(from.Date, to.Date))
                        foreach (SaleLine l in s.Lines)
                            Row(sb, s.DisplayNo, Fmt.DateTime(s.Time), s.Kind, l.ProductId, l.Name, l.Category, Qty(l.Qty), l.Unit,
                                Num(l.Price), Num(l.Discount), Num(l.Total), Num(l.CostTotal));
                    return sb.ToString();
                default:
                    return null;
            }
        }

        private static string Num(decimal v) { return v.ToString("0.00", Fmt.Inv); }

        private static string Qty(decimal v) { return Fmt.Qty(v); }

        private static void Row(StringBuilder sb, params string[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append(',');
                string c = cells[i] ?? "";
                // A cell that a spreadsheet would read as a formula is kept as text.
                if (c.Length > 0 && "=+-@".IndexOf(c[0]) >= 0 && !IsNumber(c)) c = "'" + c;
                if (c.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0) sb.Append('"').Append(c.Replace("\"", "\"\"")).Append('"');
                else sb.Append(c);
            }
            sb.Append("\r\n");
        }

        private static bool IsNumber(string c)
        {
            decimal d;
            return decimal.TryParse(c, System.Globalization.NumberStyles.Number, Fmt.Inv, out d);
        }
    }
}
