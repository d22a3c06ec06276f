/*
 * Lays out and prints a shop's roll-paper documents: sale receipts and invoices, per-station bill
 * parts, kitchen tickets, customer statements, balance lists and a width-test strip. Each layout
 * is a render function taking a Graphics, a width in mm and a draw flag. It is first run with draw
 * off on a tiny bitmap to measure the height, then run again to draw, so the page length, preview
 * bitmap size and raster row count all come from that measured height. Horizontal placement comes
 * from ReceiptPlacement.Compute, fed from Store.Settings and, for driver jobs, from the job's page
 * settings. Per printer, RasterOn chooses between a normal PrintDocument job and an ESC/POS raster
 * image sent raw to the queue, where LastRaster keeps the last slip and RasterDryRun skips
 * sending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using SolsaTec.Devices;
using System.IO;
using BytesGlue.POS.Core;

namespace ZalteRio
{
    /// <summary>
    /// Static and stateless apart from LastRaster and RasterDryRun; every setting is re-read from
    /// Store.Settings on each call, so a settings change takes effect on the next print or preview.
    /// </summary>
    public static class Receipt
    {
        /// <summary>
        /// Caps the drawn logo height in both renderers, and Render also uses it as the shop-name
        /// font size in points and as the total-column width on wide paper, so changing it moves
        /// all three.
        /// </summary>
        internal const float MaxLogoHeightMm = 15f;
        /// <summary>
        /// Every font in both renderers and the width test uses this family.
        /// </summary>
        const string FontName = "Tahoma";

        // Paper dimensions come from the shop's settings.
        public static int PaperMm { get { return Math.Max(30, Store.Settings.GetInt("paper_mm", 80)); } }

        // The configured printable width, or a fallback by paper size.
        public static float PrintableMm
        {
            get
            {
                // A stored width is used only when it is positive and no wider than the paper, so
                // 90 on 80 mm paper is ignored; otherwise the fallback applies: 58 mm paper gives
                // min(48, 50) = 48, 80 mm gives 72, 110 mm gives 102, and the 30 mm minimum gives
                // 22.
                int s = Store.Settings.GetInt("printable_mm", 0);
                if (s > 0 && s <= PaperMm) return s;
                int p = PaperMm;
                if (p <= 58) return Math.Min(48f, p - 8);
                if (p <= 80) return 72f;
                return p - 8;
            }
        }

        // The configured printable width.
        // 0 means “unknown, follow the driver”.
        public static float WantedMm
        {
            get
            {
                // Same acceptance rule as PrintableMm but with no fallback, so an out-of-range
                // value such as 90 on 80 mm paper yields 0 for ReceiptPlacement.Compute.
                int s = Store.Settings.GetInt("printable_mm", 0);
                return s > 0 && s <= PaperMm ? s : 0f;
            }
        }

        // Nudge the content left (−) or right (+) by a few mm when the
        // printer margins do not match the paper exactly.
        public static float ShiftMm
        {
            // A stored 15 becomes 10 and −12 becomes −10.
            get { return Math.Max(-10, Math.Min(10, Store.Settings.GetInt("shift_mm", 0))); }
        }

        // Extra space above the content, 0–30 mm.
        public static float TopMm
        {
            // The gap is added to the measured height when sizing the page and to the vertical
            // translation when drawing, so the paper grows by exactly this amount.
            get { return Math.Max(0, Math.Min(30, Store.Settings.GetInt("top_mm", 0))); }
        }

        // Where the content goes on the page a print job gets.
        internal static ReceiptPlacement.Result PlaceFor(PageSettings ps)
        {
            // Both stay 0 when no page settings are given or reading them throws; PlaceFor(null)
            // is how callers ask for placement without any driver measurement.
            double measured = 0, driverMargin = 0;
            if (ps != null)
            {
                try
                {
                    // PrintableArea and HardMarginX are in hundredths of an inch, so /100 × 25.4
                    // gives mm: a printable width of 283 becomes 71.88 mm and a hard margin of 16
                    // about 4.06 mm.
                    measured = ps.PrintableArea.Width / 100.0 * 25.4;
                    driverMargin = ps.HardMarginX / 100.0 * 25.4;
                }
                catch (Exception ex) { Store.Log("printable area: " + ex.Message); measured = 0; driverMargin = 0; }
            }
            // The result supplies the OffsetMm, WidthMm, PrintableMm and Measured values the
            // callers below read.
            return ReceiptPlacement.Compute(PaperMm, WantedMm, measured, driverMargin, ShiftMm);
        }

        // Ask the driver what a job would get, without printing anything.
        internal static ReceiptPlacement.Result Probe(string printer)
        {
            // The raster printer decides its own page — see RasterPlace.
            if (RasterOn(printer)) return RasterPlace();
            // Failures inside this block, including an invalid printer name, are logged or
            // silently fall back to PlaceFor(null), which places the content without a driver
            // measurement.
            try
            {
                PrintDocument pd = new PrintDocument();
                pd.PrinterSettings.PrinterName = printer;
                if (!pd.PrinterSettings.IsValid) return PlaceFor(null);

                // Zero margins and a paper-width page with a 200 mm placeholder length mirror the
                // page a real job asks for, so the driver reports the printable area such a job
                // would get.
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt",
                    MmToHundredths(PaperMm), MmToHundredths(200));
                return PlaceFor(pd.DefaultPageSettings);
            }
            catch (Exception ex) { Store.Log("printer probe: " + ex.Message); return PlaceFor(null); }
        }

        // The driver's printable area in mm — can differ from the paper width.
        public static double DriverPrintableMm(string printer)
        {
            ReceiptPlacement.Result r = Probe(printer);
            // Returns 0 when the probe could not measure the driver, letting a caller tell "no
            // measurement" apart from a real width.
            return r.Measured ? r.PrintableMm : 0;
        }

        public static void Print(Sale sale) { Print(sale, false); }
        public static void PrintInvoice(Sale sale) { Print(sale, true); }

        private static void Print(Sale sale, bool invoice)
        {
            // Receipts print 1–5 copies as configured, so a stored 8 prints 5 and 0 prints 1; an
            // invoice prints one copy whatever the setting.
            int copies = invoice ? 1 : Math.Max(1, Math.Min(5, Store.Settings.GetInt("copies", 1)));
            // The spooler shows the job as, for example, "Receipt 42" or "Invoice 42".
            PrintModel(Model(sale, invoice), (invoice ? "Invoice " : "Receipt ") + sale.ReceiptNo, copies);
        }

        // Print one station's share of a bill as its own slip — the same
        // receipt layout, carrying only that part. A part is never an invoice.
        public static void PrintPart(Sale bill, ReceiptPart part)
        {
            // One copy, built as a receipt with the part attached; the document name adds the part
            // number after the receipt number.
            PrintModel(Model(bill, false, part), "Receipt " + bill.ReceiptNo + " part " + part.No, 1);
        }

        public static void PrintModel(ReceiptModel model, string docName, int copies)
        {
            // The printer is resolved once; on the raster path the same Render call is handed over
            // as a delegate and the method returns before any PrintDocument is made.
            string printer = Printers.Resolve();
            if (RasterOn(printer))
            {
                SendRaster(printer, docName, copies, (g, w, d) => Render(g, model, w, d));
                return;
            }
            int paper = PaperMm;
            // The measuring pass uses the width the probe predicts, while each page re-places
            // itself from its real page settings inside PrintPage.
            float measured = (float)Probe(printer).WidthMm;
            float topMm = TopMm;

            float height;
            // A throwaway 8×8 bitmap supplies a Graphics for measuring in mm; with draw off Render
            // only returns the height (content plus feed), and the top gap is added here.
            using (Bitmap bmp = new Bitmap(8, 8))
            using (Graphics g0 = Graphics.FromImage(bmp))
            {
                g0.PageUnit = GraphicsUnit.Millimeter;
                height = Render(g0, model, measured, false) + topMm;
            }

            // Each copy is its own PrintDocument and spool job, and each page handler re-reads the
            // placement from that job's page settings.
            for (int copy = 0; copy < copies; copy++)
            {
                PrintDocument pd = new PrintDocument { PrinterSettings = { PrinterName = printer } };
                // The printer name is the same on every pass, so an unknown printer fails on the
                // first copy before anything is spooled.
                if (!pd.PrinterSettings.IsValid) throw new Exception("Printer not found: " + printer);
                pd.DocumentName = docName;
                // StandardPrintController spools without the progress dialog that the default
                // controller shows.
                pd.PrintController = new StandardPrintController();
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // The page is the measured height plus 4 mm; 120 mm of content with a 5 mm top gap
                // gives 129 mm, so 80 mm paper becomes 315 × 508 hundredths of an inch.
                pd.DefaultPageSettings.PaperSize = new PaperSize("Receipt", MmToHundredths(paper), MmToHundredths(height + 4));

                // Align the content to the printer's printable area — many
                // receipt printers have hard margins the driver accounts for.
                pd.PrintPage += (s, e) =>
                {
                    // With mm units and the origin moved by the offset and top gap, Render draws
                    // from x = 0 at the placed left edge, at the width the placement allows.
                    e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                    ReceiptPlacement.Result placed = PlaceFor(e.PageSettings);
                    e.Graphics.TranslateTransform((float)placed.OffsetMm, topMm);
                    Render(e.Graphics, model, (float)placed.WidthMm, true);
                    // The paper length already holds the whole slip, so one page is enough.
                    e.HasMorePages = false;
                };
                pd.Print();
            }
        }

        // Bitmap of the receipt, rendered at the given pixel density.
        public static Bitmap Preview(Sale sale, float pixelsPerMm)
        {
            // The plain overload previews a receipt, not an invoice.
            return Preview(sale, pixelsPerMm, false);
        }

        public static Bitmap PreviewModel(ReceiptModel model, float pixelsPerMm)
        {
            // Previews never ask a driver: the width is PrintableMm and placement is computed with
            // zero measured width and zero hard margin.
            int paper = PaperMm; float printMm = PrintableMm;
            // At 96 dpi one millimetre is about 3.78 px, so this scale makes a drawn mm span
            // pixelsPerMm pixels; 8 px/mm gives 8 × 25.4 / 96 ≈ 2.117.
            float zoom = pixelsPerMm * 25.4f / 96f;

            float height;
            // The probe graphics uses the same unit and scale as the final one, so line breaks and
            // heights agree between the passes.
            using (Bitmap probe = new Bitmap(8, 8))
            using (Graphics g = Graphics.FromImage(probe))
            {
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = zoom;
                height = Render(g, model, printMm, false);
            }

            // The bitmap spans the full paper width, not the printable width; 80 mm at 8 px/mm is
            // 640 px wide, and 100 mm of content with no top gap is (100 + 4) × 8 = 832 px tall.
            Bitmap bmp = new Bitmap((int)(paper * pixelsPerMm), (int)((height + 4 + TopMm) * pixelsPerMm));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = zoom;
                // Content starts 2 mm down plus the top gap, which the 4 mm and TopMm added to the
                // bitmap height allow for.
                g.TranslateTransform(
                    (float)ReceiptPlacement.Compute(paper, WantedMm, 0, 0, ShiftMm).OffsetMm,
                    2 + TopMm);
                Render(g, model, printMm, true);
            }
            return bmp;
        }

        /// <summary>
        /// Same two-pass flow as PreviewModel, but each pass goes through the sale overload of
        /// Render, so Model is built twice per preview.
        /// </summary>
        public static Bitmap Preview(Sale sale, float pixelsPerMm, bool invoice)
        {
            int paper = PaperMm; float printMm = PrintableMm;
            float zoom = pixelsPerMm * 25.4f / 96f;

            float height;
            using (Bitmap probe = new Bitmap(8, 8))
            using (Graphics g = Graphics.FromImage(probe))
            {
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = zoom;
                height = Render(g, sale, printMm, false, invoice);
            }

            Bitmap bmp = new Bitmap((int)(paper * pixelsPerMm), (int)((height + 4 + TopMm) * pixelsPerMm));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = zoom;
                g.TranslateTransform(
                    (float)ReceiptPlacement.Compute(paper, WantedMm, 0, 0, ShiftMm).OffsetMm,
                    2 + TopMm);
                Render(g, sale, printMm, true, invoice);
            }
            return bmp;
        }

        public static Sale SampleSale()
        {
            // A sale with receipt number 0 and the current time, filled from the catalogue.
            Sale s = new Sale { ReceiptNo = 0, Time = DateTime.Now };
            int i = 0;
            foreach (Product p in Store.Products)
            {
                if (!p.Active) continue;
                // Takes the first three active products in catalogue order, with quantities 1, 2
                // and 3; inactive products are skipped without advancing the count.
                s.Lines.Add(new SaleLine { ProductId = p.Id, Name = p.Name, Category = p.Category, Price = p.Price, Qty = 1 + (i % 3) });
                if (++i >= 3) break;
            }
            // Paid rounds the total up to the next 50.
            s.Paid = Math.Ceiling(s.Total / 50m) * 50m;
            // A total of 137 gives ceiling(2.74) × 50 = 150 and exactly 150 stays 150; with no
            // active products the total is 0, so Paid falls back to 100.
            if (s.Paid <= 0) s.Paid = 100;
            return s;
        }

        /// <summary>
        /// Hundredths of an inch, rounded: 80 mm → 314.96 → 315, 58 mm → 228.
        /// </summary>
        static int MmToHundredths(float mm) { return (int)Math.Round(mm / 25.4f * 100f); }

        // ---- Statements -------------------------------------------------

        public static void PrintStatement(Customer c, List<CreditEntry> entries, decimal balance)
        {
            // Statements and balance lists go to the resolved printer as one page through the
            // shared document renderer.
            PrintRendered("Statement " + c.Name, (g, w, d)
                => RenderDoc(g, BuildStatement(c, entries, balance), w, d));
        }

        public static void PrintBalances(List<Customer> owing, decimal total)
        {
            PrintRendered("Credit balances", (g, w, d)
                => RenderDoc(g, BuildBalances(owing, total), w, d));
        }

        public static Bitmap PreviewStatement(Customer c, List<CreditEntry> entries, decimal balance, float pxPerMm)
        {
            return PreviewDoc(BuildStatement(c, entries, balance), pxPerMm);
        }

        // ---- Documents --------------------------------------------------
        // One layout for every single-page ticket — kitchen, statements,
        // balance lists — built from each feature's own data.

        public class DocModel
        {
            /// <summary>
            /// Every text field starts empty, so an unset field measures and draws as nothing;
            /// RenderDoc skips only a blank Subtitle, while the header and total pairs still take a
            /// line.
            /// </summary>
            public string Title = "", Subtitle = "",
                          HeaderLeft = "", HeaderRight = "";
            public List<DocRow> Rows = new List<DocRow>();
            public string TotalLabel = "", TotalValue = "";
            /// <summary>
            /// When set, RenderDoc adds a signature line and caption after the total.
            /// </summary>
            public bool Signature;
        }

        /// <summary>
        /// Left goes on the reading side and Right on the opposite side through DrawPair; Bold
        /// switches the row to the large bold font.
        /// </summary>
        public class DocRow { public string Left = "", Right = ""; public bool Bold; }

        public static void PrintDoc(string name, DocModel doc)
        {
            PrintRendered(name, (g, w, d) => RenderDoc(g, doc, w, d));
        }

        // The kitchen ticket: the lines to cook, with the table, the time,
        // the cashier, the order details, the guest count and the note.
        public static DocModel BuildKitchenTicket(Sale s)
        {
            // The subtitle reads table, then HH:mm time, then cashier, joined by " · ", with the
            // table and cashier left out when blank.
            var doc = new DocModel
            {
                Title = L.T("kt_title", s.ReceiptNo.ToString(Fmt.Inv)),
                Subtitle = (Fmt.IsBlank(s.Table) ? "" : s.Table + "  ·  ")
                         + s.Time.ToString("HH:mm", Fmt.Inv)
                         + (Fmt.IsBlank(s.Cashier) ? "" : "  ·  " + s.Cashier),
            };
            // For an order, its type and channel, kitchen note and due time join with " · " in
            // front of the subtitle; if none of them yields text, the subtitle is unchanged.
            if (s.Order != null)
            {
                // Type + channel, the kitchen note and the due time, one line.
                string info = DeliveryMath.TypeAndChannel(s.Order,
                    DeliveryStore.Channels(), L.Locale);
                if (!Fmt.IsBlank(s.Order.KitchenNote))
                    info += (info.Length > 0 ? "  ·  " : "") + s.Order.KitchenNote;
                if (s.Order.Due != null)
                    info += (info.Length > 0 ? "  ·  " : "") + L.T("dlv_due") + ": "
                        + DeliveryDue.Shown(s.Order.Due);
                if (info.Length > 0)
                    doc.Subtitle = info + "  ·  " + doc.Subtitle;
            }
            doc.HeaderLeft = L.T("kt_item");
            doc.HeaderRight = L.T("kt_qty");
            int n = 0;
            foreach (SaleLine l in s.Lines)
            {
                // Only lines with a positive quantity and Cook set become rows, and n counts them.
                if (l.Qty <= 0 || !l.Cook) continue;
                doc.Rows.Add(new DocRow { Left = l.DisplayFor(L.IsRtl),
                                          Right = Fmt.Qty(l.Qty, l.Unit), Bold = true });
                n++;
            }
            // The guest count is prepended after the order info, so it ends up first, for example
            // guests · order info · table · time · cashier.
            if (s.Guests > 0)
                doc.Subtitle = L.T("wo_guests_n", s.Guests) + "  ·  " + doc.Subtitle;
            // The note row is added only when at least one line is cooked, so a ticket holding
            // just a note still has zero rows and is not printed; n, shown as the item count,
            // leaves the note row out.
            if (n > 0 && !Fmt.IsBlank(s.KitchenNote))
                doc.Rows.Insert(0, new DocRow { Left = L.T("wo_note_on_ticket", s.KitchenNote), Bold = true });
            doc.TotalLabel = L.T("kt_items");
            doc.TotalValue = n.ToString(Fmt.Inv);
            return doc;
        }

        // A kitchen ticket goes to the kitchen printer. If none is set it
        // falls back to the selected printer. A ticket with no lines is not
        // printed.
        public static void PrintKitchenTicket(Sale s)
        {
            DocModel doc = BuildKitchenTicket(s);
            // Zero rows means BuildKitchenTicket found nothing to cook.
            if (doc.Rows.Count == 0) return;

            // Trimmed, so a whitespace-only setting counts as unset; the raster or drawn choice is
            // then made for whichever printer results.
            string printer = Store.Settings.Get("kitchen_printer", "").Trim();
            if (printer.Length == 0) printer = Printers.Resolve();
            PrintRenderedOn(printer, "Kitchen " + s.ReceiptNo.ToString(Fmt.Inv), (g, w, d) => RenderDoc(g, doc, w, d));
        }

        // Same page as printed.
        public static Bitmap PreviewKitchenTicket(Sale s, float pxPerMm)
        {
            return PreviewDoc(BuildKitchenTicket(s), pxPerMm);
        }

        public static Bitmap PreviewAny(DocModel doc, float pxPerMm)
        { return PreviewDoc(doc, pxPerMm); }

        public static Bitmap PreviewBalances(List<Customer> owing, decimal total, float pxPerMm)
        {
            return PreviewDoc(BuildBalances(owing, total), pxPerMm);
        }

        // A customer's statement — who owes what and when it was paid.
        static DocModel BuildStatement(Customer c, List<CreditEntry> entries, decimal balance)
        {
            // The phone follows the name after " - " only when it is present.
            var doc = new DocModel { Title = L.T("st_title"), Subtitle = c.Name + (Fmt.IsBlank(c.Phone) ? "" : "  -  " + c.Phone) };
            doc.HeaderLeft = L.T("st_date") + " / " + L.T("st_desc");
            doc.HeaderRight = L.T("st_amount") + " / " + L.T("st_paid");
            foreach (CreditEntry e in entries)
            {
                // Entries print in list order, one row each, and an entry that reduces the balance
                // gets "- " before its amount.
                doc.Rows.Add(new DocRow
                {
                    Left = Fmt.Ltr(Fmt.DateShown(e.Time)) + "  " + Ledgers.Describe(e),
                    Right = (e.Reduces ? "- " : "") + Fmt.Money(e.Amount),
                });
            }
            doc.TotalLabel = L.T("st_balance");
            doc.TotalValue = Fmt.MoneyCur(balance);
            // Only statements ask for the signature block.
            doc.Signature = true;
            return doc;
        }

        // Every customer who still owes, plus the grand total.
        // One row per customer.
        static DocModel BuildBalances(List<Customer> owing, decimal total)
        {
            var doc = new DocModel { Title = L.T("st_all_title"), Subtitle = Fmt.DateTimeShown(DateTime.Now),
                                     HeaderLeft = L.T("customer"), HeaderRight = L.T("balance") };
            // An empty list still gets one row with the nothing-owed text, so the table between
            // the header and total rules is never empty.
            if (owing.Count == 0) doc.Rows.Add(new DocRow { Left = L.T("st_nothing") });
            foreach (Customer c in owing)
                doc.Rows.Add(new DocRow { Left = c.Name, Right = Fmt.Money(c.Balance) });
            doc.TotalLabel = L.T("total_owed");
            doc.TotalValue = Fmt.MoneyCur(total);
            return doc;
        }

        // Renderer for a document without a bill behind it.
        static float RenderDoc(Graphics g, DocModel doc, float width, bool draw)
        {
            // Direction here follows L.IsArabic, since a document has no receipt model to carry
            // it.
            bool rtl = L.IsArabic;
            // Font size as a percentage, 50–200.
            float scale = Math.Max(50, Math.Min(200, Store.Settings.GetInt("font_scale", 100))) / 100f;
            using (Font fLogo = new Font(FontName, 13f * scale, FontStyle.Bold, GraphicsUnit.Point))
            using (Font fTitle = new Font(FontName, 12f * scale, FontStyle.Bold, GraphicsUnit.Point))
            using (Font fSmall = new Font(FontName, 8.5f * scale, FontStyle.Regular, GraphicsUnit.Point))
            using (Font fBody = new Font(FontName, 9.5f * scale, FontStyle.Regular, GraphicsUnit.Point))
            using (Font fBig = new Font(FontName, 13f * scale, FontStyle.Bold, GraphicsUnit.Point))
            using (Pen pen = new Pen(Color.Black, 0.3f))
            {
                StringFormat center = new StringFormat { Alignment = StringAlignment.Center };
                if (rtl) center.FormatFlags |= StringFormatFlags.DirectionRightToLeft;

                // y is the running top edge in mm; each block adds its measured height plus a gap,
                // and the same arithmetic runs in both passes, so the returned height matches what
                // is drawn.
                float y = 2f;
                const float gap = 1.1f;

                // Logo width is 0–40 mm here, and 0 turns the logo off.
                int logoMm = Math.Max(0, Math.Min(40, Store.Settings.GetInt("logo_mm", 28)));
                Image logo = Ui.Logo;
                if (logoMm > 0 && logo != null)
                {
                    // A 28 mm width on a 400×200 logo gives 14 mm height, which fits; a square
                    // logo would be 28 mm tall, over the 15 mm cap, so it is scaled to 15 × 15.
                    float lw = Math.Min(logoMm, width), lh = lw * logo.Height / logo.Width;
                    if (lh > MaxLogoHeightMm) { lw = lw * MaxLogoHeightMm / lh; lh = MaxLogoHeightMm; }
                    if (draw) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(logo, new RectangleF((width - lw) / 2f, y, lw, lh)); }
                    y += lh + 2f;
                }

                y += DrawText(g, Store.Settings.Get("shop_name", ""), fLogo, 0, y, width, center, draw) + gap;
                y += DrawText(g, doc.Title, fTitle, 0, y, width, center, draw) + gap;
                if (!Fmt.IsBlank(doc.Subtitle))
                    y += DrawText(g, doc.Subtitle, fSmall, 0, y, width, center, draw) + gap;

                // The printed-on time is read from the clock on each pass.
                y += DrawPair(g, L.T("st_printed_on"), Fmt.DateTimeShown(DateTime.Now), fSmall, y, width, rtl, draw) + gap;

                // A full-width rule sits above and below the header pair, with 1 mm before and 1.5
                // mm after.
                y += 1;
                if (draw) g.DrawLine(pen, 0, y, width, y);
                y += 1.5f;
                y += DrawPair(g, doc.HeaderLeft, doc.HeaderRight, fSmall, y, width, rtl, draw) + 1;
                if (draw) g.DrawLine(pen, 0, y, width, y);
                y += 1.5f;

                // Bold rows use the 13 pt bold font and others the 9.5 pt body font, both times
                // the font scale.
                foreach (DocRow r in doc.Rows)
                    y += DrawPair(g, r.Left, r.Right, r.Bold ? fBig : fBody, y, width, rtl, draw) + gap;

                y += 0.5f;
                if (draw) g.DrawLine(pen, 0, y, width, y);
                y += 1.5f;
                y += DrawPair(g, doc.TotalLabel, doc.TotalValue, fBig, y, width, rtl, draw) + gap;

                if (doc.Signature)
                {
                    // Leaves 8 mm of blank space for the signature, then draws a line across the
                    // middle 70% of the width.
                    y += 8;
                    if (draw) g.DrawLine(pen, width * 0.15f, y, width * 0.85f, y);
                    y += 1;
                    y += DrawText(g, L.T("st_signature"), fSmall, 0, y, width, center, draw);
                }

                string footer = Store.Settings.Get("receipt_footer", "");
                if (!Fmt.IsBlank(footer))
                {
                    y += 2;
                    y += DrawText(g, footer, fSmall, 0, y, width, center, draw);
                }

                center.Dispose();
                // The feed setting is clamped to 0–60 mm (default 8) and added to the height, so
                // the page carries that much blank paper after the content.
                return y + Math.Max(0, Math.Min(60, Store.Settings.GetInt("feed_mm", 8)));
            }
        }

        // ---- Width test --------------------------------------------------
        // A strip that shows this slip's usable width, so the printable area
        // can be measured in seconds instead of by trial and error.

        public static void PrintWidthTest()
        {
            // Goes through PrintRendered, so the strip is rasterised or driver-printed by the same
            // rule as every other document.
            PrintRendered("Width test", RenderWidthTest);
        }

        static float RenderWidthTest(Graphics g, float width, bool draw)
        {
            float y = 0f;
            using (Font f = new Font(FontName, 8f, FontStyle.Regular, GraphicsUnit.Point))
            using (Font fs = new Font(FontName, 6.5f, FontStyle.Regular, GraphicsUnit.Point))
            using (Font fb = new Font(FontName, 11f, FontStyle.Bold, GraphicsUnit.Point))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
            using (StringFormat left = new StringFormat { Alignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap })
            using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap })
            using (Pen pen = new Pen(Color.Black, 0.3f))
            {
                // The info text gets the paper size, the width rounded to one decimal ("72" for
                // 72.0, "71.9" for 71.88) and the shift as a whole number.
                y += DrawText(g, L.T("width_test_info",
                        PaperMm.ToString(Fmt.Inv), Math.Round(width, 1).ToString("0.#", Fmt.Inv),
                        ((int)ShiftMm).ToString(Fmt.Inv)), f, 0, y, width, center, draw) + 2;

                // 5 mm ticks, 10 mm ticks longer and numbered.
                float ty = y + 6;
                if (draw)
                {
                    g.DrawLine(pen, 0, ty, width, ty);
                    // Ticks rise from the baseline ty, 3.5 mm every 10 mm and 2 mm in between; at
                    // width 72 they fall at 0–70, and labels appear only at 10–60 because 0 is
                    // skipped and 70 is not below 72 − 3 = 69.
                    for (int x = 0; x <= (int)width; x += 5)
                    {
                        bool ten = x % 10 == 0;
                        g.DrawLine(pen, x, ty, x, ty - (ten ? 3.5f : 2f));
                        if (ten && x > 0 && x < (int)width - 3)
                            g.DrawString(x.ToString(Fmt.Inv), fs, Brushes.Black,
                                         new RectangleF(x - 4f, ty + 0.3f, 8f, 4f), center);
                    }
                }
                // Advances past the baseline and labels whether or not anything is drawn, so both
                // passes agree on the height.
                y = ty + 5.5f;

                // Edge box: a 0.15 mm inset so the right line is not clipped.
                float bh = 12f;
                if (draw)
                {
                    // With the 0.3 mm pen centred on the path, the 0.15 mm inset keeps both side
                    // strokes within 0…width.
                    g.DrawRectangle(pen, 0.15f, y, width - 0.3f, bh);
                    // Each side is labelled where it stands.
                    g.DrawString("<- " + L.T("width_test_left"), fb, Brushes.Black,
                                 new RectangleF(1.5f, y + 3.5f, width / 2f, 6f), left);
                    // The right label's box ends at width − 1.5 mm and is far-aligned, matching
                    // the left label's 1.5 mm start, so each arrow sits against its own edge.
                    g.DrawString(L.T("width_test_right") + " ->", fb, Brushes.Black,
                                 new RectangleF(width / 2f - 1.5f, y + 3.5f, width / 2f, 6f), right);
                }
                y += bh + 2;

                y += DrawText(g, L.T("width_test_help"), f, 0, y, width, center, draw);
                return y + Math.Max(0, Math.Min(60, Store.Settings.GetInt("feed_mm", 8)));
            }
        }

        // ------------------------------------------------------------------
        // Print a drawn single page.
        // ------------------------------------------------------------------
        static void PrintRendered(string docName, RenderFn fn)
        { PrintRenderedOn(Printers.Resolve(), docName, fn); }

        /// <summary>
        /// Same measure-then-print flow as PrintModel, for one copy of any render function.
        /// </summary>
        static void PrintRenderedOn(string printer, string docName, RenderFn fn)
        {
            if (RasterOn(printer)) { SendRaster(printer, docName, 1, fn); return; }
            int paper = PaperMm;
            float measured = (float)Probe(printer).WidthMm;
            float topMm = TopMm;

            float height;
            using (Bitmap bmp = new Bitmap(8, 8))
            using (Graphics g0 = Graphics.FromImage(bmp))
            {
                g0.PageUnit = GraphicsUnit.Millimeter;
                height = fn(g0, measured, false) + topMm;
            }

            PrintDocument pd = new PrintDocument { PrinterSettings = { PrinterName = printer } };
            if (!pd.PrinterSettings.IsValid) throw new Exception("Printer not found: " + printer);
            pd.DocumentName = docName;
            pd.PrintController = new StandardPrintController();
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // The page is the paper width by the measured height plus 4 mm.
            pd.DefaultPageSettings.PaperSize = new PaperSize("Doc", MmToHundredths(paper), MmToHundredths(height + 4));

            pd.PrintPage += (s, e) =>
            {
                e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                ReceiptPlacement.Result placed = PlaceFor(e.PageSettings);
                e.Graphics.TranslateTransform((float)placed.OffsetMm, topMm);
                fn(e.Graphics, (float)placed.WidthMm, true);
                e.HasMorePages = false;
            };
            pd.Print();
        }

        public static Bitmap PreviewDocModel(DocModel model, float pxPerMm)
        { return PreviewDoc(model, pxPerMm); }

        /// <summary>
        /// Mirrors PreviewModel for documents: two passes at PrintableMm with placement computed
        /// without a driver measurement.
        /// </summary>
        static Bitmap PreviewDoc(DocModel model, float pxPerMm)
        {
            int paper = PaperMm; float printMm = PrintableMm;
            float zoom = pxPerMm * 25.4f / 96f;
            float height;
            using (Bitmap probe = new Bitmap(8, 8))
            using (Graphics g = Graphics.FromImage(probe))
            {
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = zoom;
                height = RenderDoc(g, model, printMm, false);
            }
            Bitmap bmp = new Bitmap((int)(paper * pxPerMm), (int)((height + 4 + TopMm) * pxPerMm));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White); g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.PageUnit = GraphicsUnit.Millimeter; g.PageScale = zoom;
                g.TranslateTransform(
                    (float)ReceiptPlacement.Compute(paper, WantedMm, 0, 0, ShiftMm).OffsetMm,
                    2 + TopMm);
                RenderDoc(g, model, printMm, true);
            }
            return bmp;
        }

        public static ReceiptModel Model(Sale sale, bool invoice)
        { return Model(sale, invoice, null); }

        /// <summary>
        /// Collects shop data and options from the settings and the sale; ReceiptModel.Build turns
        /// them into the header, meta rows, items, totals and footer that Render draws.
        /// </summary>
        public static ReceiptModel Model(Sale sale, bool invoice, ReceiptPart part)
        {
            // The logo prints when a logo width is set and a logo exists.
            ReceiptShop shop = new ReceiptShop
            {
                Name = Store.Settings.Get("shop_name", ""),
                Header = Store.Settings.Get("receipt_header", ""),
                Footer = Store.Settings.Get("receipt_footer", ""),
                TaxNumber = Store.Settings.Get("vat_number", ""),
                Currency = Store.Settings.Get("currency", ""),
                Logo = Math.Max(0, Math.Min(60, Store.Settings.GetInt("logo_mm", 28))) > 0 && Ui.Logo != null,
            };

            // Descriptions are keyed by product id and kept only when non-blank; with print_desc
            // off this step is skipped.
            if (Store.Settings.GetBool("print_desc", true))
            {
                shop.Descriptions = new Dictionary<string, string>();
                foreach (Product p in Store.Products)
                    if (!Fmt.IsBlank(p.Description)) shop.Descriptions[p.Id] = p.Description;
            }
            // The printable name, where one is kept.
            if (AltNames.OnReceipt(Store.Settings)) shop.AltNames = AltNames.Map(Store.Products);
            // The weighed-line marker for the drawn slip.
            shop.Weigh = WeighConfig.FromHost();
            // The payment QR caption, when enabled.
            if (Store.Settings.GetBool("pay_qr_receipt", false) && PayQr.Enabled) shop.PayQrLabel = PayQr.Label;
            // ON by default; a shop that would rather not print the
            // reference switches it off in Settings.
            shop.PayRef = Store.Settings.GetBool("pay_qr_print_ref", true);

            // The profile is fixed; the language, invoice flag, part, date format and country
            // rules come from the current settings.
            ReceiptOptions opts = new ReceiptOptions
            {
                Profile = ReceiptProfile.EnglishPos,
                Arabic = L.IsArabic,
                Invoice = invoice,
                Part = part,
                DateFormat = Fmt.ReceiptDateFormat(),
                Country = ReceiptCountryRules.For(Host.Country),
            };
            // An order bill carries its delivery details.
            if (sale.Order != null)
            {
                // When the channel is not among the configured channels, its raw value is shown as
                // the name.
                var ch = OrderChannels.Find(DeliveryStore.Channels(), sale.Order.Channel);
                opts.ChannelName = ch != null ? ch.Shown(L.Locale) : sale.Order.Channel;
                opts.Slip = DeliveryStore.SlipPrinting;
                if (sale.Order.Due != null) opts.DueText = DeliveryDue.Shown(sale.Order.Due);
            }
            opts.TaxNotes = InsDesk.TaxNotesOf(sale);
            opts.Review = ReviewLink.ForReceipt(Store.Settings.Get("review_link", ""), L.Locale);
            if (invoice)
            {
                // Buyer's details come from the customer record they named.
                Customer who = Fmt.IsBlank(sale.CustomerId) ? null : Store.FindCustomer(sale.CustomerId);
                // Only invoices look up the buyer; a blank id or unknown customer leaves these
                // options untouched, and a null phone or tax number becomes "".
                if (who != null) { opts.CustomerPhone = who.Phone ?? ""; opts.CustomerTaxNo = who.TaxNo ?? ""; }
            }

            // The e-invoice verification link and its id, when e-invoicing is on.
            if (Eta.Enabled)
            {
                string link = Eta.ShareLink(sale);
                // The link is set only when ShareLink returns one; the id is the third field of
                // the looked-up row, or null when the lookup finds none.
                if (link != null) { opts.EtaLink = link; string[] row = Eta.Lookup(sale.ReceiptNo, sale.Kind); opts.EtaId = row != null ? row[2] : null; }
            }

            // Stamp lines on receipts only; a failure there never stops the print.
            if (!invoice)
            {
                // On failure the exception is logged and Stamps is left as it was.
                try { opts.Stamps = Store.StampLinesOf(sale); }
                catch (Exception ex) { Store.Log(ex); }
            }

            return ReceiptModel.Build(sale, shop, opts);
        }

        /// <summary>
        /// Builds a fresh model on every call, so a preview builds it once per pass.
        /// </summary>
        static float Render(Graphics g, Sale sale, float width, bool draw, bool invoice)
        { return Render(g, Model(sale, invoice), width, draw); }

        static float Render(Graphics g, ReceiptModel m, float width, bool draw)
        {
            // Direction comes from the model, not from the current language.
            bool rtl = m.Rtl;
            // Font size as a percentage, 50–200.
            float scale = Math.Max(50, Math.Min(200, Store.Settings.GetInt("font_scale", 100))) / 100f;
            // The shop name uses MaxLogoHeightMm as its point size, so 15 pt times the font scale.
            using (Font fLogo = new Font(FontName, MaxLogoHeightMm * scale, FontStyle.Bold, GraphicsUnit.Point))
            using (Font fSmall = new Font(FontName, 8.5f * scale, FontStyle.Regular, GraphicsUnit.Point))
            using (Font fBody = new Font(FontName, 10f * scale, FontStyle.Bold, GraphicsUnit.Point))
            using (Font fBig = new Font(FontName, 13f * scale, FontStyle.Bold, GraphicsUnit.Point))
            using (Pen pen = new Pen(Color.Black, 0.3f))
            {
                // Qty, price and total use no-wrap formats, so DrawText shrinks an over-wide
                // number rather than wrapping it; only the item name wraps.
                StringFormat center = new StringFormat { Alignment = StringAlignment.Center };
                if (rtl) center.FormatFlags |= StringFormatFlags.DirectionRightToLeft;

                // The total column, flush with the outer edge; flipped for Arabic.
                StringFormat right = new StringFormat { Alignment = rtl ? StringAlignment.Near : StringAlignment.Far };
                right.FormatFlags |= StringFormatFlags.NoWrap;
                // Qty and price are centred in their cells.
                StringFormat centerCell = new StringFormat { Alignment = StringAlignment.Center };
                centerCell.FormatFlags |= StringFormatFlags.NoWrap;
                // Item names, flush with the reading edge; they may wrap.
                StringFormat left = new StringFormat { Alignment = rtl ? StringAlignment.Far : StringAlignment.Near };

                float y = 2f;
                const float gap = 1.2f;

                // The logo cap here is 0–60 mm, and it is drawn only when the model's header asks
                // for it as well.
                int logoMm = Math.Max(0, Math.Min(60, Store.Settings.GetInt("logo_mm", 28)));
                Image logo = Ui.Logo;
                if (m.Header.Logo && logoMm > 0 && logo != null)
                {
                    float lw = Math.Min(logoMm, width), lh = lw * logo.Height / logo.Width;
                    if (lh > MaxLogoHeightMm) { lw = lw * MaxLogoHeightMm / lh; lh = MaxLogoHeightMm; }
                    if (draw) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(logo, new RectangleF((width - lw) / 2f, y, lw, lh)); }
                    y += lh + 2f;
                }

                y += DrawText(g, m.Header.Shop, fLogo, 0, y, width, center, draw) + gap;

                // The lines under the shop name are drawn as one small block.
                string header = string.Join("\n", m.Header.Lines.ToArray());
                // Joined header lines go into one centred call; if the joined text is blank the
                // block and its gap are skipped.
                if (!Fmt.IsBlank(header)) y += DrawText(g, header, fSmall, 0, y, width, center, draw) + gap;

                if (!Fmt.IsBlank(m.Header.Title)) y += DrawText(g, m.Header.Title, fBig, 0, y, width, center, draw) + gap;

                // The number sits beside its time, on a row of their own.
                ReceiptRow head = m.Find("number"), time = m.Find("time");
                // The label and value of the "number" row are joined with a space; a missing row
                // gives empty text, but the pair still takes a line.
                string headText = head == null ? "" : head.Label + (head.Value.Length > 0 ? " " + head.Value : "");
                y += DrawPair(g, headText, time == null ? "" : time.Value,
                    fSmall, y, width, rtl, draw) + gap;

                foreach (ReceiptRow r in m.Meta)
                {
                    // These two rows were already drawn together above.
                    if (r.Key == "number" || r.Key == "time") continue;
                    y += DrawRow(g, r, y, width, rtl, draw, gap,
                        fSmall, fBody, fBig, center, pen);
                }

                y += 1;
                if (draw) g.DrawLine(pen, 0, y, width, y);
                y += 1.5f;

                // One fixed geometry for every row of every receipt. Columns
                // flow in reading order.
                float wTotal = (width >= 60 ? MaxLogoHeightMm : 12f) * scale;
                // From 60 mm upward the total and price cells are 15 and 13 mm, and on narrower
                // paper 12 and 10; qty is 8 mm; all are times the font scale.
                float wPrice = (width >= 60 ? 13f : 10f) * scale;
                float wQty = 8f * scale;

                // Scale the three cells down on a very narrow paper so the
                // name keeps its room.
                float scaleDown = Math.Min(1f, width * 0.62f / (wTotal + wPrice + wQty));
                // The cells shrink only when they exceed 62% of the width: at 72 mm and scale 1
                // they sum to 36 ≤ 44.64 and stay, leaving the name 36 mm; at scale 2 they sum to
                // 72, so the factor 0.62 gives 18.6, 16.12 and 9.92, leaving 27.36.
                wTotal *= scaleDown; wPrice *= scaleDown; wQty *= scaleDown;
                float wName = width - wTotal - wPrice - wQty;
                float gName, gQty, gPrice, gTotal;
                // Left to right runs name, qty, price, total (at 72 mm and scale 1: 0, 36, 44,
                // 57); right to left reverses it, putting the total at x = 0 and the name at the
                // right.
                if (rtl) { gTotal = 0f; gPrice = wTotal; gQty = wTotal + wPrice; gName = wTotal + wPrice + wQty; }
                else { gName = 0f; gQty = wName; gPrice = wName + wQty; gTotal = wName + wQty + wPrice; }

                // The header row's height is taken from the item heading, the only column that can
                // wrap.
                float headH = DrawText(g, m.Columns.Item, fSmall, gName, y, wName, left, draw);
                DrawText(g, m.Columns.Qty, fSmall, gQty, y, wQty, centerCell, draw);
                DrawText(g, m.Columns.Price, fSmall, gPrice, y, wPrice, centerCell, draw);
                DrawText(g, m.Columns.Total, fSmall, gTotal, y, wTotal, right, draw);
                y += headH + 1;
                if (draw) g.DrawLine(pen, 0, y, width, y);
                y += 1.5f;

                // A wrapping item name pushes the row down; the price, qty
                // and total are each drawn at the column this cell owns.
                foreach (ReceiptItem l in m.Lines)
                {
                    // Row height comes from the name alone, since the no-wrap cells stay on one
                    // line; the alternative name, modifiers, description, promotion and discount
                    // then stack under the name in the small font, each only when non-empty.
                    float nameH = DrawText(g, l.Name, fBody, gName, y, wName, left, draw);

                    // Quantity and unit are joined with a space when a unit is present.
                    DrawText(g, l.Unit.Length > 0 ? l.Qty + " " + l.Unit : l.Qty, fBody, gQty, y, wQty, centerCell, draw);
                    DrawText(g, l.Price, fBody, gPrice, y, wPrice, centerCell, draw);
                    DrawText(g, l.Total, fBody, gTotal, y, wTotal, right, draw);

                    y += nameH;
                    if (l.Alt.Length > 0) y += DrawText(g, l.Alt, fSmall, gName, y, wName, left, draw);
                    if (l.Modifiers.Length > 0) y += DrawText(g, l.Modifiers, fSmall, gName, y, wName, left, draw);
                    if (l.Description.Length > 0) y += DrawText(g, l.Description, fSmall, gName, y, wName, left, draw);
                    if (l.Promo.Length > 0) y += DrawText(g, l.Promo, fSmall, gName, y, wName, left, draw);
                    if (l.Discount.Length > 0) y += DrawText(g, l.DiscountLabel + " -" + l.Discount, fSmall, gName, y, wName, left, draw);
                    y += gap;
                }

                y += 0.5f;
                if (draw) g.DrawLine(pen, 0, y, width, y);
                y += 1.5f;

                foreach (ReceiptRow r in m.Totals)
                    y += DrawRow(g, r, y, width, rtl, draw, gap,
                        fSmall, fBody, fBig, center, pen);

                // E-invoice verification QR, its label and the invoice id.
                if (m.Footer.EtaLink != null)
                {
                    bool[,] qr = QrCode.Encode(m.Footer.EtaLink);
                    // The e-invoice QR is min(34 mm, 60% of width): 34 mm on 72 mm paper, 28.8 mm
                    // on 48 mm.
                    float q = Math.Min(34, width * 0.6f);
                    y += 1.5f;
                    if (draw) QrCode.Draw(g, qr, (width - q) / 2f, y, q);
                    y += q + 0.5f;
                    y += DrawText(g, m.Footer.EtaLabel, fSmall, 0, y, width, center, draw) + gap;
                    if (m.Footer.EtaId != null) y += DrawText(g, m.Footer.EtaId, fSmall, 0, y, width, center, draw) + gap;
                }

                // The payment QR, when the model carries its label.
                Image payQr = m.Footer.PayQrLabel != null ? PayQr.Image : null;
                // Drawn only when the model carries a label and PayQr supplies an image; the size
                // is min(30 mm, half the width).
                if (payQr != null)
                {
                    float q = Math.Min(30, width * 0.5f);
                    y += 1.5f;
                    if (draw) g.DrawImage(payQr, new RectangleF((width - q) / 2f, y, q, q));
                    y += q + 0.5f;
                    y += DrawText(g, m.Footer.PayQrLabel, fSmall, 0, y, width, center, draw) + gap;
                }

                if (m.Footer.Signature != null)
                {
                    // Leaves 7 mm for signing, then a line across the middle 60% with the prompt
                    // under it.
                    y += 7;
                    // A signature line, with a prompt under it.
                    if (draw) g.DrawLine(pen, width * 0.2f, y, width * 0.8f, y);
                    y += 0.8f;
                    y += DrawText(g, m.Footer.Signature, fSmall, 0, y, width, center, draw) + gap;
                }

                string footer = string.Join("\n", m.Footer.Lines.ToArray());
                if (!Fmt.IsBlank(footer))
                {
                    y += 2;
                    y += DrawText(g, footer, fSmall, 0, y, width, center, draw) + gap;
                }

                // The review QR, always last.
                if (m.Footer.ReviewLink != null)
                {
                    // The review QR is min(28 mm, half the width), with its label above the code
                    // when one is set.
                    bool[,] rq = QrCode.Encode(m.Footer.ReviewLink);
                    float rs = Math.Min(28, width * 0.5f);
                    y += 2;
                    if (!Fmt.IsBlank(m.Footer.ReviewLabel))
                        y += DrawText(g, m.Footer.ReviewLabel, fSmall, 0, y, width, center, draw) + gap;
                    if (draw) QrCode.Draw(g, rq, (width - rs) / 2f, y, rs);
                    y += rs + 1f;
                }

                // The formats are disposed here at the end, after both QR blocks and the footer
                // have used them.
                center.Dispose(); left.Dispose(); centerCell.Dispose(); right.Dispose();
                return y + Math.Max(0, Math.Min(60, Store.Settings.GetInt("feed_mm", 8)));
            }
        }

        // One model row: a short rule, a centred text or a label/value pair.
        static float DrawRow(Graphics g, ReceiptRow r, float y, float width, bool rtl, bool draw, float lineGap,
                             Font fSmall, Font fBody, Font fBig, StringFormat center, Pen pen)
        {
            // A rule is a short line across the middle half, 1 mm down, and takes a fixed 2 mm.
            if (r.Type == "rule")
            {
                if (draw) g.DrawLine(pen, width * 0.25f, y + 1, width * 0.75f, y + 1);
                return 2f;
            }
            // "small" and "big" pick those fonts; any other style uses the body font.
            Font f = r.Style == "small" ? fSmall : (r.Style == "big" ? fBig : fBody);
            // Text rows are centred, the rest are pairs; in right-to-left receipts the value runs
            // right to left for "stamps", and for the delivery address or note when the value
            // holds Arabic. Rows marked NoGap add no gap.
            return (r.Type == "text"
                ? DrawText(g, r.Label, f, 0, y, width, center, draw)
                : DrawPair(g, r.Label, r.Value, f, y, width, rtl, draw, rtl && (r.Key == "stamps" || ((r.Key == "dlv_address" || r.Key == "dlv_note") && AltNames.HasArabic(r.Value))))) + (r.NoGap ? 0f : lineGap);
        }

        // A label and a value — kept on ONE line whenever both fit,
        // otherwise the value goes on the line below.
        static float DrawPair(Graphics g, string label, string value, Font f, float y, float width, bool rtl, bool draw)
        {
            return DrawPair(g, label, value, f, y, width, rtl, draw, false);
        }

        static float DrawPair(Graphics g, string label, string value, Font f, float y, float width, bool rtl, bool draw, bool rtlValue)
        {
            // Label on the reading side, value on the other; both are no-wrap, so DrawText shrinks
            // either one that is wider than the whole width.
            StringFormat rF = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Alignment = rtl ? StringAlignment.Far : StringAlignment.Near };
            StringFormat vF = new StringFormat { FormatFlags = StringFormatFlags.NoWrap, Alignment = rtl ? StringAlignment.Near : StringAlignment.Far };
            // A right-to-left value is drawn as such.
            if (rtlValue) { vF.FormatFlags |= StringFormatFlags.DirectionRightToLeft; vF.Alignment = StringAlignment.Far; }
            // Measured widths, not a per-glyph guess.
            bool onTwo = g.MeasureString(label, f).Width + g.MeasureString(value, f).Width + 2f > width;
            float lh = DrawText(g, label, f, 0, y, width, rF, draw);
            float vh = DrawText(g, value, f, 0, onTwo ? y + lh : y, width, vF, draw);
            rF.Dispose(); vF.Dispose();
            return onTwo ? lh + vh : Math.Max(lh, vh);
        }

        // Draws (or only measures) a text and returns its height. The same
        // call serves the measuring pass and the drawing pass, so both agree.
        static float DrawText(Graphics g, string text, Font f, float x, float y, float w, StringFormat fmt, bool draw)
        {
            // A null text is measured and drawn as empty.
            if (text == null) text = "";
            // A no-wrap text wider than its cell is drawn in a smaller font
            // so that it fits.
            if ((fmt.FormatFlags & StringFormatFlags.NoWrap) != 0 && text.Length > 0)
            {
                // The font is scaled by cell width over text width: a 20 mm text in a 15 mm cell
                // at 10 pt is redrawn at 7.5 pt.
                float base100 = g.MeasureString(text, f).Width;
                if (base100 > w)
                    using (Font f2 = new Font(f.FontFamily, f.Size * w / base100, f.Style, f.Unit))
                    {
                        var sz2 = g.MeasureString(text, f2, new SizeF(w, 1000f), fmt);
                        // The draw uses the same width the measurement used, so line breaks in the
                        // drawing pass match the measuring pass.
                        if (draw) g.DrawString(text, f2, Brushes.Black, new RectangleF(x, y, w, sz2.Height + 1), fmt);
                        return sz2.Height;
                    }
            }
            // Wrapping text is measured at the cell width with up to 1000 units of height.
            SizeF sz = g.MeasureString(text, f, new SizeF(w, 1000), fmt);
            if (draw) g.DrawString(text, f, Brushes.Black, new RectangleF(x, y, w, sz.Height + 1), fmt);
            return sz.Height;
        }
        // ---- Raster printing (ESC/POS GS v 0) --------------------------------
        // A text-only printer has no graphical driver, but it does understand
        // a raster image: 1-bits packed 8 to a byte and sent with GS v 0. So
        // the page this file already draws is rendered at 203 dpi, packed and
        // sent raw to the queue.
        //
        // The "print_mode" setting picks the path: "drawn", "raster", or
        // "auto" (the default), which follows the printer selected at print
        // time.
        internal const int RasterBandRows = 256;      // rows per band
        /// <summary>
        /// The threshold and feed line count are passed to EscRaster, which turns the grey image
        /// into bits and builds the job.
        /// </summary>
        internal const int RasterThreshold = 128;
        internal const int RasterFeedLines = 2;

        /// <summary>
        /// Set on every SendRaster, dry run or not; the RasterOf… helpers return their slip without
        /// storing it.
        /// </summary>
        public static RasterSlip LastRaster;          // the last raster rendered
        /// <summary>
        /// When set, SendRaster still renders and stores the slip but sends nothing to the printer.
        /// </summary>
        public static bool RasterDryRun;

        public static string PrintMode
        {
            get
            {
                string mode = Store.Settings.Get("print_mode", "auto");
                // Any other stored value, including an unknown word, counts as "auto".
                return mode == "raster" || mode == "drawn" ? mode : "auto";
            }
        }

        internal static bool RasterOn(string printer)
        {
            string mode = PrintMode;
            if (mode == "drawn") return false;
            if (mode == "raster") return true;
            // In auto mode the choice is made per printer from its driver or its device-setup
            // origin.
            return TextOnlyQueue(printer);
        }

        // A queue whose driver is text-only, or one device setup created.
        internal static bool TextOnlyQueue(string printer)
        {
            // A blank printer name is never treated as text-only.
            if (string.IsNullOrWhiteSpace(printer)) return false;
            try
            {
                // When the queue is found, its driver's verdict decides and the device-setup lists
                // are not checked; a missing queue or a spooler error falls through to them.
                foreach (PrinterQueue q in WindowsSpooler.Queues())
                    if (string.Equals(q.Name, printer, StringComparison.OrdinalIgnoreCase))
                        return EscRaster.IsTextOnlyDriver(q.Driver);
            }
            catch (Exception ex) { Store.Log("printer driver: " + ex.Message); }
            return CreatedByDeviceSetup(printer);
        }

        static bool CreatedByDeviceSetup(string printer)
        {
            try
            {
                // The in-memory snapshot is checked first, then the saved report in the data
                // directory; a read or parse error is logged and gives false.
                foreach (string name in DeviceIntegration.Snapshot.createdQueues)
                    if (string.Equals(name, printer, StringComparison.OrdinalIgnoreCase)) return true;

                string path = Path.Combine(Store.DataDir, "device-setup.json");
                if (File.Exists(path))
                {
                    foreach (string name in DeviceJson.Read<DeviceReport>(File.ReadAllText(path)).createdQueues)
                        if (string.Equals(name, printer, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception ex) { Store.Log("device report: " + ex.Message); }
            return false;
        }

        /// <summary>
        /// The print-head width in dots for the configured paper, which is also the raster bitmap
        /// width.
        /// </summary>
        public static int RasterDots { get { return EscRaster.HeadDots(PaperMm); } }

        internal static ReceiptPlacement.Result RasterPlace()
        {
            // Raster placement uses the head width converted to mm as the measured width, with no
            // hard margin.
            return ReceiptPlacement.Compute(PaperMm, WantedMm, EscRaster.DotsToMm(RasterDots), 0, ShiftMm);
        }

        static void RasterHints(Graphics g)
        {
            // Single-bit grid-fitted text with no smoothing keeps edges solid black or white
            // before thresholding.
            g.PageUnit = GraphicsUnit.Millimeter;
            g.PageScale = 1f;
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            g.SmoothingMode = SmoothingMode.None;
            g.PixelOffsetMode = PixelOffsetMode.Half;
        }

        static RasterSlip RenderRaster(RenderFn fn, byte[] lead)
        {
            int dots = RasterDots;
            ReceiptPlacement.Result placed = RasterPlace();
            float topMm = TopMm;
            float widthMm = (float)placed.WidthMm;

            float height;
            using (Bitmap probe = new Bitmap(8, 8))
            {
                // At 203 dpi the mm page unit maps to printer dots (about 8 per mm), and the
                // measuring pass uses the same resolution so heights agree.
                probe.SetResolution(203f, 203f);
                using (Graphics g0 = Graphics.FromImage(probe))
                {
                    RasterHints(g0);
                    height = fn(g0, widthMm, false) + topMm;
                }
            }

            // A height of 100 mm gives ceil(100 × 203 / 25.4) = ceil(799.2) = 800 rows; the
            // minimum is 8.
            int rows = Math.Max(8, (int)Math.Ceiling(height * 203f / 25.4));
            byte[] gray = new byte[dots * rows];
            using (Bitmap bmp = new Bitmap(dots, rows, PixelFormat.Format24bppRgb))
            {
                bmp.SetResolution(203f, 203f);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    RasterHints(g);
                    g.TranslateTransform((float)placed.OffsetMm, topMm);
                    fn(g, widthMm, true);
                }
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, dots, rows), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    byte[] line = new byte[dots * 3];
                    for (int r = 0; r < rows; r++)
                    {
                        // Rows are copied one at a time using Stride, because a 24-bit bitmap row
                        // can be padded beyond width × 3 bytes.
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)r * data.Stride), line, 0, line.Length);
                        for (int x = 0; x < dots; x++)
                            gray[r * dots + x] = (byte)((line[x * 3] * 29 + line[x * 3 + 1] * 150 + line[x * 3 + 2] * 77) >> 8);
                    }
                }
                finally { bmp.UnlockBits(data); }
            }

            // Each slip asks for a cut after its feed lines.
            RasterSlip slip = new RasterSlip
            {
                Width = dots, Height = rows, FeedLines = RasterFeedLines, Cut = true,
                Bits = EscRaster.ToBits(gray, dots, rows, RasterThreshold),
                Bands = EscRaster.BandCount(rows, RasterBandRows),
            };
            // The lead bytes are null from every caller here.
            slip.Job = EscRaster.Job(slip.Bits, dots, rows, RasterBandRows, RasterFeedLines, true, lead);
            return slip;
        }

        static void SendRaster(string printer, string docName, int copies, RenderFn fn)
        {
            RasterSlip slip = RenderRaster(fn, null);
            LastRaster = slip;
            if (RasterDryRun) return;
            // At least one send is made even when copies is 0 or less.
            for (int copy = 0; copy < Math.Max(1, copies); copy++)
                RawPrinter.Send(printer, slip.Job, docName);
        }

        public static RasterSlip RasterOfModel(ReceiptModel model)
        {
            return RenderRaster((g, w, d) => Render(g, model, w, d), null);
        }

        public static RasterSlip RasterOfDoc(DocModel doc)
        {
            return RenderRaster((g, w, d) => RenderDoc(g, doc, w, d), null);
        }

        public static RasterSlip RasterOfWidthTest()
        {
            return RenderRaster(RenderWidthTest, null);
        }

        /// <summary>
        /// Returns the total height in mm, feed included; with draw off it only measures, and width
        /// is the usable width in mm.
        /// </summary>
        delegate float RenderFn(Graphics g, float width, bool draw);
    }
}
