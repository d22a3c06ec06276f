using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace ZalteRio
{
    // Label printing for thermal sticker printers:
    //   products: name, price and barcode
    //   free text: name, second line and code
    // Each label = its own "page" so a roll keeps labels from overlapping or wasting stock.
    // Printing uses the standard driver path (not raw direct-COM).
    public static class Labels
    {
        // The printer is chosen once in Settings, not at every print. Blank = the resolved default printer.
        public static string LabelPrinter() { var v = Store.Settings.Get("label_printer", "").Trim(); return v.Length > 0 ? v : Printers.Resolve(); }

        public const int MaxPerProduct = 999;

        public static readonly string TestCode = BarcodeGen.Make("29", 1L);

        public static void Print(Product p, LabelSize size, int count)
        {
            // The count is clamped to 1..MaxPerProduct, so zero or a negative count still prints
            // one label and 5000 prints 999.
            var one = new List<Product>(); for (int i = 0; i < Math.Max(1, Math.Min(MaxPerProduct, count)); i++) one.Add(p);
            PrintItems(one, size, "Labels " + p.Name, false);
        }
        public static void PrintAll(List<Product> products, LabelSize size, int perItem)
        {
            var all = new List<Product>();
            // perItem is clamped to 1..MaxPerProduct; an empty product list ends up with no rows
            // and nothing is sent to the printer.
            perItem = Math.Max(1, Math.Min(MaxPerProduct, perItem));
            foreach (var p in products) for (int i = 0; i < perItem; i++) all.Add(p);
            if (all.Count == 0) return;
            PrintItems(all, size, "Labels (all)", false);
        }

        public static void PrintTest(LabelSize size) =>
            PrintItems(new List<Product> { TestProduct() }, size, "Label test", true);

        // A fixed sample product for test prints and previews.
        static Product TestProduct() => new Product { Id = "TEST", Name = L.T("label_test_name"),
            Price = 12.5m, Barcode = TestCode };

        // One row of label text, shared by product and free-text printing.
        sealed class Row { public string Name = "", Price = "", Code = ""; }
        static Row RowOf(Product p) => p == null ? null : new Row
        {
            Name = p.Name ?? "",
            Price = Fmt.MoneyCur(p.SellPrice),
            Code = Fmt.IsBlank(p.Barcode) ? "" : p.Barcode.Trim()
        };
        // Text mode has no product row, so its second line must not enter RowOf's price formatter.
        public sealed class LabelText { public string Name = "", Line2 = "", Code = ""; }   // pre-rendered price text
        static Row RowOf(LabelText t) => t == null ? null
            : new Row { Name = t.Name ?? "", Price = t.Line2 ?? "", Code = (t.Code ?? "").Trim() };
        public static void PrintTexts(List<LabelText> items, LabelSize size, string name)
        {
            var rows = new List<Row>();
            // Null entries are dropped here, so every row reaching PrintRows is non-null.
            foreach (var t in items) if (t != null) rows.Add(RowOf(t));
            if (rows.Count == 0) return;
            PrintRows(rows, size, name, false);
        }
        public static Bitmap PreviewText(LabelText t, LabelSize size, float pxPerMm) =>
            RenderRow(size, pxPerMm, RowOf(t), false, false, LabelProfiles.Dpi, null);

        static void PrintItems(List<Product> items, LabelSize size, string name, bool test)
        {
            var rows = new List<Row>();
            foreach (var p in items) rows.Add(RowOf(p));
            PrintRows(rows, size, name, test);
        }
        static void PrintRows(List<Row> items, LabelSize size, string name, bool test)
        {
            var spec = size.Spec();
            var cal = LabelProfiles.Get(spec);
            var pd = new PrintDocument();
            string printer = LabelPrinter();
            pd.PrinterSettings.PrinterName = printer;
            // The check fails early with the printer name, before any page is laid out.
            if (!pd.PrinterSettings.IsValid) throw new Exception("Printer not found: " + printer);
            pd.DocumentName = name;
            // OriginAtMargins=false: graphics origin is the printable-area corner so a zero-margin sticker
            // printer aligns the page top, and no Windows invalid-margin warning appears. A true-zero roll
            // whose left edge is not at the driver origin needs driver/hardware centring, not invented software margins.
            pd.PrintController = new StandardPrintController();
            pd.OriginAtMargins = false;
            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // Page height comes from the calibration, so a calibrated gap changes the paper size
            // requested from the driver.
            pd.DefaultPageSettings.PaperSize = PaperFor(pd.PrinterSettings, spec.PageWidthMm, spec.PageHeightMm(cal));
            // A test print ignores the items and draws one page with a slot per row (two at most);
            // a zero slot index picks items[0], the single test product.
            var pages = test ? new List<int[]> { new int[spec.RowsPerPage > 1 ? 2 : 1] } : LabelLayout.Paginate(items.Count, spec);
            int page = 0;
            pd.PrintPage += (s, e) =>
            {
                e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                e.Graphics.PageScale = 1f;
                int dpi = (int)Math.Round(e.Graphics.DpiX);
                var view = new Row[pages[page].Length];
                // A negative slot index leaves that row empty, and RenderRows skips empty rows.
                for (int k = 0; k < view.Length; k++) view[k] = pages[page][k] >= 0 ? items[pages[page][k]] : null;
                RenderRows(e.Graphics, spec, cal, view, page, dpi, false, test);
                // The page counter lives outside the handler, so every PrintPage call moves
                // forward one page until the list runs out.
                e.HasMorePages = ++page < pages.Count;
            };
            pd.Print();
        }

        // Smallest driver-advertised paper that still covers the label; a sticker roll printer is not
        // obliged to offer the exact declared size, so forcing an unlisted one throws.
        static PaperSize PaperFor(PrinterSettings ps, double wMm, double hMm)
        {
            // Driver paper sizes are in hundredths of an inch; a 50 mm width gives 50 / 25.4 * 100
            // = 196.85, which rounds to 197.
            int w = Hundredths(wMm), h = Hundredths(hMm);
            try
            {
                foreach (PaperSize ps0 in ps.PaperSizes) if (ps0.Width == w && ps0.Height == h) return ps0;
                // Second pass accepts a 1/100-inch difference, which covers rounding between the
                // driver's millimetre and inch tables.
                foreach (PaperSize ps0 in ps.PaperSizes)
                    if (Math.Abs(ps0.Width - w) <= 1 && Math.Abs(ps0.Height - h) <= 1) return ps0;
            }
            catch (Exception ex) { Store.Log(ex); }
            // When nothing matches or the size list throws, a custom size is built from the label
            // dimensions, e.g. "Label 50x30".
            return new PaperSize("Label " + wMm.ToString("0.#", Fmt.Inv) + "x" + hMm.ToString("0.#", Fmt.Inv), w, h);
        }
        static int Hundredths(double mm) => (int)Math.Round(mm / 25.4 * 100);

        public static Bitmap Preview(Product p, LabelSize size, float pxPerMm) => RenderImage(size, pxPerMm, p, false, false, LabelProfiles.Dpi, null);

        // Public compatibility entry. Resolve first; the row renderer receives a resolved product or test row.
        public static Bitmap RenderImage(LabelSize size, float pxPerMm, Product p, bool test, bool guides, int dpi, LabelCalibration cal)
        {
            // A null product falls back to the sample product, so the preview never renders a null
            // row.
            if (test || p == null) p = TestProduct();
            return RenderRow(size, pxPerMm, RowOf(p), test, guides, dpi, cal);
        }

        // Alignment guides (Labels-calibration form) ride the same geometry as printing, so what the
        // owner sees while nudging offsets is exactly what the printer does. Without guides this is
        // the plain white product preview.
        static Bitmap RenderRow(
            LabelSize size, float pxPerMm, Row p, bool test, bool guides, int dpi, LabelCalibration cal)
        {
            var spec = size.Spec();
            if (cal == null) cal = LabelProfiles.Get(spec);
            double pageW = spec.PageWidthMm, pageH = spec.PageHeightMm(cal);
            float bleed = guides ? 3f : 0f;    // a few mm of paper beyond the label shows what offsets do
            // Bitmap size in pixels includes bleed on both sides; a 50 mm page at 8 px/mm with 3
            // mm bleed gives (50 + 6) * 8 = 448 px.
            int w = Math.Max(1, (int)Math.Ceiling((pageW + 2 * bleed) * pxPerMm)),
                h = Math.Max(1, (int)Math.Ceiling((pageH + 2 * bleed) * pxPerMm));
            var bmp = new Bitmap(w, h);
            // The resolution is fixed at 96 dpi because the PageScale below assumes it.
            bmp.SetResolution(96f, 96f);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(guides ? Color.FromArgb(236, 239, 242) : Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.PageUnit = GraphicsUnit.Millimeter;
                // At 96 dpi one millimetre is 96/25.4 px, so this scale maps one millimetre to pxPerMm pixels.
                g.PageScale = pxPerMm * 25.4f / 96f;
                g.TranslateTransform(bleed, bleed);
                if (guides)
                {
                    g.FillRectangle(Brushes.White, 0, 0, (float)pageW, (float)pageH);   // on media, on white
                    // Grid rectangles use a calibration with only the pair gap, so the dashes mark
                    // the nominal cells and the printed content shows how far the offsets move it.
                    var noOffset = new LabelCalibration { PairGap = cal.PairGap };      // dashes show the grid
                    using (var dash = new Pen(Color.FromArgb(150, 160, 170), 0.15f) { DashStyle = DashStyle.Dash })
                        for (int r = 0; r < spec.RowsPerPage; r++)
                            for (int c = 0; c < spec.Columns; c++)
                            {   // the same local-cell origin that print/preview use, not raw catalogue geometry
                                var rc = LabelLayout.LabelRect(spec, noOffset, c, r);
                                g.DrawRectangle(dash, (float)rc.X, (float)rc.Y, (float)rc.W, (float)rc.H);
                            }
                }
                var rows = new Row[spec.RowsPerPage];
                // Every row of the preview page shows the same label.
                for (int k = 0; k < rows.Length; k++) rows[k] = p;
                RenderRows(g, spec, cal, rows, 0, dpi, guides, test);
            }
            return bmp;
        }

        // One page of products onto any surface, in millimetres.
        public static void RenderPage(
            Graphics g, LabelSpec spec, LabelCalibration cal, Product[] rows, int pageIndex, int dpi, bool guides, bool test)
        {
            var view = new Row[rows == null ? 0 : rows.Length];
            for (int i = 0; i < view.Length; i++) view[i] = RowOf(rows[i]);
            RenderRows(g, spec, cal, view, pageIndex, dpi, guides, test);
        }
        static void RenderRows(
            Graphics g, LabelSpec spec, LabelCalibration cal, Row[] rows, int pageIndex, int dpi, bool guides, bool test)
        {
            using (var sep = new Pen(Color.FromArgb(150, 150, 150), 0.2f) { DashStyle = DashStyle.Dash })
                for (int k = 0; k < rows.Length; k++)
                {
                    var p = rows[k];
                    if (p == null) continue;
                    // The band is worked out from the page index and the slot, so the layout
                    // decides which physical row a slot lands on.
                    int band = LabelLayout.RowOf(spec, pageIndex, k);
                    for (int column = 0; column < spec.Columns; column++)
                    {
                        var l = LabelLayout.LabelRect(spec, cal, column, band);
                        RenderLabel(g, spec, cal, l, p, dpi, test);
                        // Columns without a gap get a dashed separator.
                        if (!test && spec.ColumnGapMm <= 0 && column > 0) g.DrawLine(sep, (float)l.X, (float)l.Y, (float)l.X, (float)l.Bottom);
                    }
                }
        }

        // Rotated sizes: content is composed un-rotated and turned a quarter-turn clockwise.
        static void RenderLabel(Graphics g, LabelSpec spec, LabelCalibration cal, RectMm label, Row p, int dpi, bool test)
        {
            string code = p.Code ?? "";
            // Test marks are drawn in page orientation before any rotation, so they frame the real
            // label.
            if (test) DrawTestMarks(g, label, LabelLayout.ContentRect(label, cal));
            if (spec.Rotate)
            {
                var c = LabelLayout.ContentRect(label, cal);
                var gs = g.Save();
                // Moving to the content's top-right corner and then turning 90° clockwise makes
                // the rotated x-axis run down the label; width and height are swapped below to
                // match.
                g.TranslateTransform((float)c.Right, (float)c.Y);
                g.RotateTransform(90);
                var unrotated = spec.Copy();
                unrotated.WidthMm = c.H;
                unrotated.HeightMm = c.W;
                unrotated.Rotate = false;
                // Offsets were already applied through ContentRect, so they are dropped here to
                // avoid applying them twice; only the line gap is kept.
                var noOffsets = new LabelCalibration { LineGap = cal.LineGap };   // gaps stay, offsets do not
                DrawContent(g, unrotated, noOffsets, new RectMm(0, 0, c.H, c.W), p, code, dpi);
                g.Restore(gs);
                return;
            }
            DrawContent(g, spec, cal, label, p, code, dpi);
        }

        // The Print-test guide: a hairline rectangle around the whole label, short black L-bracket
        // corner ticks, the dashed content boundary, and a small cross at the label centre.
        // White + black only, so it prints on every stock.
        static void DrawTestMarks(Graphics g, RectMm l, RectMm content)
        {
            float x = (float)l.X, y = (float)l.Y, w = (float)l.W, h = (float)l.H;
            // Bracket arms are 30% of the shorter side, capped at 3 mm; a 6 mm tall label gets 1.8
            // mm arms.
            float arm = (float)Math.Min(3.0, Math.Min(l.W, l.H) * 0.3);
            using (var thin = new Pen(Color.Black, 0.25f))
            using (var bracket = new Pen(Color.Black, 0.5f))
            using (var dash = new Pen(Color.Black, 0.12f) { DashStyle = DashStyle.Dash })
            {
                g.DrawRectangle(thin, x, y, w, h);
                float m = 0.6f;                       // bracket inset from the edge
                g.DrawLines(bracket, new[] { new PointF(x + m, y + m + arm), new PointF(x + m, y + m), new PointF(x + m + arm, y + m) });
                g.DrawLines(bracket, new[] { new PointF(x + w - m - arm, y + m), new PointF(x + w - m, y + m), new PointF(x + w - m, y + m + arm) });
                g.DrawLines(bracket, new[] { new PointF(x + m, y + h - m - arm), new PointF(x + m, y + h - m), new PointF(x + m + arm, y + h - m) });
                g.DrawLines(bracket, new[] { new PointF(x + w - m - arm, y + h - m), new PointF(x + w - m, y + h - m), new PointF(x + w - m, y + h - m - arm) });
                g.DrawRectangle(dash, (float)content.X, (float)content.Y, (float)content.W, (float)content.H);
                float cx = x + w / 2, cy = y + h / 2;   // centre cross
                float k = (float)Math.Min(1.2, arm / 2);
                g.DrawLine(dash, cx - k, cy, cx + k, cy);
                g.DrawLine(dash, cx, cy - k, cx, cy + k);
            }
        }

        // Upright full-resolution render of one label: lines as laid out and barcode horizontal always.
        static void DrawContent(Graphics g, LabelSpec spec, LabelCalibration cal, RectMm label, Row p, string code, int dpi)
        {
            // No symbol is built for text-only labels or an empty code, and that skips the bar and
            // digit drawing below.
            var sym = (spec.TextOnly || code.Length == 0) ? null : LabelSymbol.For(code);   // Text mode: text only
            var box = LabelLayout.Arrange(spec, cal, label, sym, dpi);
            string price = p.Price ?? "";
            if (spec.TextOnly)                        // two stacked text lines
            {
                DrawFitted(g, p.Name, "Arial", true, box.Line1Pt, box.Line1, TextAlign.Start);
                // The price gets at most 48% of the line width, and the code takes the remainder
                // less a 1 mm gap.
                using (var f = FitFont(g, "Arial", false, box.Line2Pt, price, box.Line2.W * .48))
                {
                    DrawIn(g, price, f, box.Line2, StringAlignment.Near, false);                 // price left
                    var fit = new RectMm(box.Line2.X + MeasureMm(g, price, f) + 1, box.Line2.Y, Math.Max(1, box.Line2.W - MeasureMm(g, price, f) - 1), box.Line2.H);
                    using (var c = FitFont(g, "Arial", false, box.Line2Pt, code, fit.W))        // code right
                        DrawIn(g, code, c, fit, StringAlignment.Far, false);
                }
                return;
            }
            bool rtl = L.IsRtl;
            const string bookFont = "Tahoma";
            const bool bookBold = true;
            if (box.Wide)
            {
                using (var pf = FitFont(g, bookFont, bookBold, PtForHeight(box.Price.H), price, box.Price.W * .45))
                {   // one consistent price treatment; the name takes the rest of the line
                    double pw = MeasureMm(g, price, pf);
                    DrawIn(g, price, pf, box.Price, rtl ? StringAlignment.Near : StringAlignment.Far, false);
                    // Under right-to-left the price sits on the left, so the name box starts after
                    // the price and a 0.8 mm gap.
                    var nr = new RectMm(rtl ? box.Name.X + pw + .8 : box.Name.X, box.Name.Y, Math.Max(1, box.Name.W - pw - .8), box.Name.H);
                    DrawFitted(g, p.Name, bookFont, bookBold, PtForHeight(box.Name.H), nr, TextAlign.Start);
                }
            }
            else { DrawFitted(g, p.Name, bookFont, bookBold, PtForHeight(box.Name.H), box.Name, TextAlign.Center);
                DrawFitted(g, price, bookFont, bookBold, PtForHeight(box.Price.H), box.Price, TextAlign.Center); }
            if (sym == null) return;
            DrawBars(g, sym, box.Fit, box.Bars);
            // The digit line lines up with the fitted barcode's x and width, not the whole label.
            if (box.Digits.H > 0) { var dr = new RectMm(box.Fit.X, box.Digits.Y, box.Fit.WidthMm, box.Digits.H);
                using (var f = FitFont(g, "Tahoma", false, PtForHeight(box.Digits.H), code, dr.W))
                    DrawIn(g, code, f, dr, StringAlignment.Center, false); }
        }
        // Bars in world units: every module width is the symbol's width times the fitted module size.
        static void DrawBars(Graphics g, LabelSymbol sym, BarcodeFit f, RectMm bars)
        {
            var oldSmooth = g.SmoothingMode; var oldOffset = g.PixelOffsetMode;
            g.SmoothingMode = SmoothingMode.None;
            // Anti-aliasing is turned off and pixels are offset by half so bar edges land on whole
            // pixels; the old modes are restored afterwards because the Graphics is shared.
            g.PixelOffsetMode = PixelOffsetMode.Half;            // no phantom gray-edge pixels
            double x = f.X;
            using (var br = new SolidBrush(Color.Black))
                for (int k = 0; k < sym.Widths.Count; k++)
                {
                    double wmm = sym.Widths[k] * f.ModuleMm;
                    if (sym.IsBar[k]) g.FillRectangle(br, (float)x, (float)bars.Y, (float)wmm, (float)bars.H);
                    x += wmm;
                }
            g.SmoothingMode = oldSmooth; g.PixelOffsetMode = oldOffset;
        }
        /// <summary>
        /// 0.40572 mm of box height per point, clamped to 3.5..18 pt; a 4 mm box gives about 9.9
        /// pt.
        /// </summary>
        static float PtForHeight(double mm) => (float)Math.Max(3.5, Math.Min(18, mm / 0.40572));
        static double MeasureMm(Graphics g, string text, Font f)
        {
            using (var sf = new StringFormat(StringFormat.GenericTypographic))
            {
                sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;   // keep separators/spaces
                var s = g.MeasureString(text ?? "", f, new PointF(0, 0), sf); return s.Width;
            }
        }
        static Font FitFont(Graphics g, string family, bool bold, double pt, string text, double maxWidthMm)
        {
            float size = (float)Math.Max(4.5, pt);
            while (true)
            {
                // The font is in World units (mm here), so points are converted: 10 pt = 10 * 25.4
                // / 72 ≈ 3.53 mm.
                var f = new Font(family, size * 25.4f / 72f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World);
                // Steps down 0.25 pt until the text fits, stopping at 4.5 pt even if it is still
                // too wide, so the loop always ends.
                if (size <= 4.5 || MeasureMm(g, text, f) <= maxWidthMm) return f;
                f.Dispose(); size -= .25f;
            }
        }
        enum TextAlign { Start, Center }
        static void DrawFitted(Graphics g, string text, string family, bool bold, double pt, RectMm r, TextAlign align)
        {
            using (var f = FitFont(g, family, bold, pt, text, r.W))
                DrawIn(g, text, f, r, align == TextAlign.Center ? StringAlignment.Center : (L.IsRtl ? StringAlignment.Far : StringAlignment.Near), true);
        }
        static void DrawIn(Graphics g, string text, Font f, RectMm r, StringAlignment h, bool ellipsis)
        {
            if (Fmt.IsBlank(text)) return;
            using (var sf = new StringFormat(StringFormat.GenericTypographic))
            {
                sf.Alignment = h; sf.LineAlignment = StringAlignment.Center;
                // LineLimit is cleared so a line taller than the box still draws instead of being
                // dropped.
                sf.FormatFlags = (sf.FormatFlags | StringFormatFlags.NoWrap) & ~StringFormatFlags.LineLimit;
                if (ellipsis) sf.Trimming = StringTrimming.EllipsisCharacter;   // "..." if still too long
                g.DrawString(text, f, Brushes.Black, new RectangleF((float)r.X, (float)r.Y, (float)r.W, (float)r.H), sf);
            }
        }
    }
}
