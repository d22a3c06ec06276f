/*
 * Lays out tax sections as an A4 report measured in millimetres, either sent to a printer or drawn
 * to a bitmap for preview. Paginate turns each section into a flat list of Blocks: report title,
 * section title, optional header, rows and optional total. It calls Measure to size each row from
 * its wrapped text, then fills pages one block at a time. Print and Preview both paginate first on
 * a scratch 8×8 bitmap whose Graphics uses millimetre units, so the page count is known before
 * drawing. Draw then renders one page's blocks plus a footer with the date and page number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;

namespace ZalteRio
{
    // The printable A4 tax sheet. Sections are measured into blocks of rows,
    // and the blocks are split across pages.
    public static class TaxA4
    {
        /// <summary>
        /// A4 size in mm; the 14 mm margin on each side leaves a usable width of 210 − 28 = 182 mm,
        /// which Paginate and Draw both use.
        /// </summary>
        private const float PageW = 210f, PageH = 297f, Margin = 14f;

        public static string PageTitle()
        {
            string shop = Store.Settings.Get("shop_name", "");
            // The shop name and separator are prefixed only when the setting is non-empty;
            // otherwise the title stands alone.
            return (shop.Length > 0 ? shop + " · " : "") + L.T("tax_title");
        }

        public static void Print(List<TaxSection> sections, string title)
        {
            // The configured A4 printer wins; the system default is the fallback, and with neither
            // the print is refused before any layout work.
            string printer = Store.Settings.Get("a4_printer", "").Trim();
            if (printer.Length == 0) printer = Printers.Default();
            if (printer.Length == 0) throw new Exception(L.T("no_printer"));

            List<List<Block>> pages;
            // Blocks are measured on a throwaway bitmap because PrintPage needs the full page list
            // and page count from its first call.
            using (Bitmap probe = new Bitmap(8, 8))
            using (Graphics pg = Graphics.FromImage(probe))
            {
                pg.PageUnit = GraphicsUnit.Millimeter;
                pages = Paginate(pg, sections, title);
            }

            PrintDocument doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printer;
            if (!doc.PrinterSettings.IsValid) throw new Exception("Printer not found: " + printer);
            doc.DocumentName = "Tax report";
            // Prints without a progress dialog.
            doc.PrintController = new StandardPrintController();
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            // PaperSize is in hundredths of an inch: 827 × 1169 is about 210 × 297 mm.
            doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
            // The handler captures index, which advances once per PrintPage so each call draws the
            // next page of the fixed list.
            int index = 0;
            doc.PrintPage += delegate (object sender, PrintPageEventArgs e)
            {
                e.Graphics.PageUnit = GraphicsUnit.Millimeter;
                // Hard margins are in hundredths of an inch; /100 × 25.4 converts them to mm. For
                // example, 25 becomes 6.35 mm. Shifting back by them puts the origin at the paper
                // corner, so Margin is measured from the sheet edge.
                e.Graphics.TranslateTransform(-(e.PageSettings.HardMarginX / 100f * 25.4f), -(e.PageSettings.HardMarginY / 100f * 25.4f));
                Draw(e.Graphics, pages[index], index, pages.Count);
                // HasMorePages turns false once the last page has been drawn, which ends the job.
                e.HasMorePages = ++index < pages.Count;
            };
            doc.Print();
        }

        // The same page drawn to a bitmap, for the on-screen preview.
        public static Bitmap Preview(List<TaxSection> sections, string title, float pxPerMm, int page)
        {
            // At 96 dpi a millimetre unit is 96/25.4 px, so this PageScale makes one unit equal
            // pxPerMm pixels. For example, pxPerMm 4 gives a scale of about 1.058.
            float scale = pxPerMm * 25.4f / 96f;
            List<List<Block>> pages;
            using (Bitmap probe = new Bitmap(8, 8))
            using (Graphics pg = Graphics.FromImage(probe))
            {
                pg.PageUnit = GraphicsUnit.Millimeter;
                // The probe uses the same unit and scale as the preview bitmap, so text is
                // measured under the same transform it is drawn with.
                pg.PageScale = scale;
                pages = Paginate(pg, sections, title);
            }
            Bitmap bmp = new Bitmap((int)(PageW * pxPerMm), (int)(PageH * pxPerMm));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = scale;
                // A page number past the end shows the last page's blocks; Paginate always returns
                // at least one page, because the report title block is always added.
                Draw(g, pages[Math.Min(page, pages.Count - 1)], page, pages.Count);
            }
            return bmp;
        }

        private static Font Body(bool bold)
        {
            // The caller owns the returned Font and must dispose it, as Measure and Draw do with
            // using.
            return new Font("Tahoma", 9f, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }

        private static List<List<Block>> Paginate(Graphics g, List<TaxSection> sections, string title)
        {
            List<Block> all = new List<Block>();
            // Title blocks get fixed heights, 12 mm for the report and 9 mm per section, and are
            // never measured.
            all.Add(new Block { Cells = new string[] { title }, Title = true, H = 12 });
            const float width = PageW - Margin * 2;
            foreach (TaxSection s in sections)
            {
                all.Add(new Block { Cells = new string[] { s.Title }, Title = true, H = 9 });
                // A section without column headers is laid out as two columns.
                int n = s.Columns.Length > 0 ? s.Columns.Length : 2;
                float[] w = new float[n];
                // Label/value layouts split 72/28: 131.04 mm and 50.96 mm. Otherwise the first
                // column takes 24% and the rest share the remainder evenly; with 4 columns that is
                // 43.68 mm plus three of 46.11 mm.
                if (s.Pairs || n == 2)
                {
                    w[0] = width * 0.72f;
                    w[1] = width - w[0];
                }
                else
                {
                    w[0] = width * 0.24f;
                    for (int i = 1; i < n; i++) w[i] = (width - w[0]) / (n - 1);
                }
                if (s.Columns.Length > 0) all.Add(Measure(g, new Block { Cells = s.Columns, Head = true, Pairs = s.Pairs, Widths = w }));
                for (int i = 0; i < s.Rows.Count; i++)
                {
                    string[] cells = new string[s.Rows[i].Length];
                    for (int c = 0; c < cells.Length; c++) cells[c] = TaxExport.Cell(s.Rows[i][c]);
                    // BoldRows holds row positions within s.Rows, so a row is bold when its index
                    // is listed.
                    all.Add(Measure(g, new Block { Cells = cells, Bold = s.BoldRows.Contains(i), Pairs = s.Pairs, Widths = w }));
                }
                if (s.TotalRow != null)
                {
                    string[] cells = new string[s.TotalRow.Length];
                    for (int c = 0; c < cells.Length; c++) cells[c] = TaxExport.Cell(s.TotalRow[c]);
                    // The total row is always bold and banded, and is built without the section's
                    // Pairs flag.
                    all.Add(Measure(g, new Block { Cells = cells, Bold = true, Total = true, Widths = w }));
                }
            }

            List<List<Block>> pages = new List<List<Block>>();
            List<Block> cur = new List<Block>();
            float y = Margin;
            // 8 mm above the bottom margin stays free for the footer: rows end by 275 mm, and the
            // footer sits at 297 − 14 − 5 = 278 mm.
            const float bottom = PageH - Margin - 8f;
            foreach (Block b in all)
            {
                // A new page starts only when the block would cross the bottom and the current
                // page already holds something. A block taller than a page still goes onto its own
                // page, so no page is empty and the loop always advances.
                if (y + b.H > bottom && cur.Count > 0)
                {
                    pages.Add(cur);
                    cur = new List<Block>();
                    y = Margin;
                }
                cur.Add(b);
                y += b.H;
            }
            if (cur.Count > 0) pages.Add(cur);
            return pages;
        }

        private static Block Measure(Graphics g, Block b)
        {
            // Rows are at least 6.2 mm tall; otherwise a row takes its tallest cell plus 2.4 mm of
            // padding.
            float h = 6.2f;
            using (Font f = Body(b.Bold || b.Head))
            {
                // Cells beyond the section's column count get no width and are neither measured
                // nor drawn.
                for (int c = 0; c < b.Cells.Length && c < b.Widths.Length; c++)
                {
                    // The text goes through the same ForGdi call as Draw, and the width is reduced
                    // by 2 mm to match Draw's 1 mm inset per side. The 1000 mm height lets text
                    // wrap freely.
                    SizeF s = g.MeasureString(TaxExport.ForGdi(b.Cells[c], L.IsArabic), f, new SizeF(b.Widths[c] - 2f, 1000f));
                    if (s.Height + 2.4f > h) h = s.Height + 2.4f;
                }
            }
            b.H = h;
            return b;
        }

        private static void Draw(Graphics g, List<Block> page, int index, int count)
        {
            bool rtl = L.IsRtl;
            float y = Margin;
            const float width = PageW - Margin * 2;
            using (Font title = new Font("Tahoma", 12f, FontStyle.Bold, GraphicsUnit.Point))
            using (Font foot = new Font("Tahoma", 7.5f, FontStyle.Regular, GraphicsUnit.Point))
            using (Pen rule = new Pen(Color.FromArgb(200, 200, 200), 0.2f))
            using (SolidBrush band = new SolidBrush(Color.FromArgb(236, 239, 241)))
            {
                foreach (Block b in page)
                {
                    if (b.Title)
                    {
                        StringFormat sf = new StringFormat();
                        sf.Alignment = StringAlignment.Near;
                        if (rtl) sf.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                        g.DrawString(TaxExport.ForGdi(b.Cells[0], L.IsArabic), title, Brushes.Black, new RectangleF(Margin, y + 2, width, b.H), sf);
                        y += b.H;
                        continue;
                    }
                    // Header and total rows get a light grey band behind their text.
                    if (b.Head || b.Total) g.FillRectangle(band, Margin, y, width, b.H);
                    // In right-to-left mode columns are placed from the right margin leftwards, so
                    // the first column sits at the right.
                    float left = rtl ? PageW - Margin : Margin;
                    using (Font f = Body(b.Bold || b.Head))
                    {
                        for (int c = 0; c < b.Cells.Length && c < b.Widths.Length; c++)
                        {
                            float w = b.Widths[c];
                            RectangleF rect = rtl ? new RectangleF(left - w + 1, y + 1.2f, w - 2, b.H - 1.2f)
                                                  : new RectangleF(left + 1, y + 1.2f, w - 2, b.H - 1.2f);
                            StringFormat sf = new StringFormat();
                            // A cell after the first that starts with a digit or '-' counts as a
                            // number. It is right-aligned in left-to-right layout and left-aligned
                            // without the RTL flag in right-to-left layout, so its digit order
                            // stays unchanged.
                            bool digits = c > 0 && b.Cells[c] != null && b.Cells[c].Length > 0 && (char.IsDigit(b.Cells[c][0]) || b.Cells[c][0] == '-');
                            sf.Alignment = digits ? (rtl ? StringAlignment.Near : StringAlignment.Far) : StringAlignment.Near;
                            if (rtl && !digits) sf.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                            g.DrawString(TaxExport.ForGdi(b.Cells[c], L.IsArabic), f, Brushes.Black, rect, sf);
                            left += rtl ? -w : w;
                        }
                    }
                    // Each non-title row is underlined by a thin grey rule across the full width.
                    g.DrawLine(rule, Margin, y + b.H, Margin + width, y + b.H);
                    y += b.H;
                }
                StringFormat cf = new StringFormat();
                cf.Alignment = StringAlignment.Center;
                // The footer shows the time of drawing, not a date from the report, in invariant
                // format.
                string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Fmt.Inv);
                string pg = (index + 1).ToString(Fmt.Inv) + " / " + count.ToString(Fmt.Inv);
                // In right-to-left mode the footer parts are joined in reverse order.
                string line = rtl ? pg + "   ·   " + date + "  " + L.T("tax_printed_on") : L.T("tax_printed_on") + " " + date + "   ·   " + pg;
                g.DrawString(line, foot, Brushes.Gray, new RectangleF(Margin, PageH - Margin - 5, width, 5), cf);
            }
        }

        /// <summary>
        /// One printed row. H is its height in mm, and Widths is the column-width array shared by
        /// every row of a section.
        /// </summary>
        private sealed class Block
        {
            public string[] Cells;
            public bool Bold, Head, Title, Pairs, Total;
            public float H;
            public float[] Widths;
        }
    }
}
