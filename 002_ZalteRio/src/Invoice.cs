/*
 * Lays out and prints an A4 invoice for a sale, or passes the sale to the thermal receipt printer
 * when the settings select that format. Print and Preview both run Paginate first, on a throwaway
 * 8×8 bitmap graphics set to millimetres, to split the sale lines into pages. They then call
 * RenderPage for each page, so measured and drawn heights come from the same code. Every layout
 * helper takes a draw flag: with false it only measures and returns heights, which is how Paginate
 * sizes the header and totals without drawing. Positions are millimetres from the page's top-left
 * and are mirrored horizontally when the UI language is right-to-left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace ZalteRio
{
public static class Invoice
{
	const string FontName = "Tahoma";
	/// <summary>
	/// A4 page size and outer margin in millimetres; all layout coordinates below use this unit.
	/// </summary>
	const float PageW     = 210;
	const float PageH     = 297;
	const float Margin    = 14;

	/// <summary>
	/// Any setting value other than exactly "thermal", including the "a4" default, selects the A4
	/// path.
	/// </summary>
	public static bool Thermal { get { return Store.Settings.Get("invoice_format", "a4") == "thermal"; } }

	public static void PrintAny(Sale sale) { if (Thermal) Receipt.PrintInvoice(sale); else Print(sale); }

	public static void Print(Sale sale)
	{
		// The configured printer wins; if it is blank, the system default is tried, and an empty
		// result from both raises an error.
		string printer = Store.Settings.Get("a4_printer", "").Trim();
		if (printer.Length == 0) printer = Printers.Default();
		if (printer.Length == 0) throw new Exception(L.T("no_printer"));

		List<Page> pages;
		// Pagination happens before printing so the page count is known for the footer's page
		// number and for HasMorePages.
		using (Bitmap probe = new Bitmap(8, 8))
		using (Graphics pg = Graphics.FromImage(probe))
		{
			pg.PageUnit = GraphicsUnit.Millimeter;
			pages = Paginate(pg, sale);
		}

		PrintDocument doc = new PrintDocument();
		doc.PrinterSettings.PrinterName = printer;
		if (!doc.PrinterSettings.IsValid) throw new Exception("Printer not found: " + printer);
		doc.DocumentName = "Invoice " + sale.ReceiptNo;
		doc.PrintController = new StandardPrintController();
		doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
		// PaperSize is given in hundredths of an inch: 827×1169 is about 210×297 mm.
		doc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
		// Captured by the handler below and advanced once per PrintPage event, so each event
		// renders the next Page.
		int pageIdx = 0;
		doc.PrintPage += delegate(object s, PrintPageEventArgs e)
		{
			e.Graphics.PageUnit = GraphicsUnit.Millimeter;
			/* Compensate the driver's own margin clamp. PrintPageEventArgs does not
			   expose the printer's raw hardware margin directly, so use the documented
			   PageSettings.HardMarginX/Y values to establish true physical (0,0). */
			e.Graphics.TranslateTransform(
				-(e.PageSettings.HardMarginX / 100f * 25.4f),
				-(e.PageSettings.HardMarginY / 100f * 25.4f));
			// Converting the hard margin from hundredths of an inch to millimetres (25 → 6.35 mm)
			// and shifting by it keeps RenderPage's coordinates measured from the paper edge.
			RenderPage(e.Graphics, sale, pages, pageIdx, true);
			// With 3 pages, the counter reaches 1 and 2 (more pages), then 3, which stops the job.
			e.HasMorePages = (++pageIdx) < pages.Count;
		};
		doc.Print();
	}

	/// <summary>Bitmap preview of exactly one A4 page (1 mm = pxPerMm px) using the same renderer.</summary>
	public static Bitmap Preview(Sale sale, float pxPerMm)
	{
		// At 96 DPI one millimetre is 96/25.4 ≈ 3.78 px, so this factor turns it into pxPerMm px;
		// for pxPerMm 4 the scale is ≈1.058 and 3.78 × 1.058 ≈ 4.
		float scale = pxPerMm * 25.4f / 96f;
		List<Page> pages;
		using (Bitmap probe = new Bitmap(8, 8))
		using (Graphics pg = Graphics.FromImage(probe))
		{
			pg.PageUnit = GraphicsUnit.Millimeter;
			pg.PageScale = scale;
			// Paginating with the same scale keeps measured heights consistent with the preview
			// drawing; only page 0 is rendered afterwards.
			pages = Paginate(pg, sale);
		}
		Bitmap bmp = new Bitmap((int)(PageW * pxPerMm), (int)(PageH * pxPerMm));
		using (Graphics g = Graphics.FromImage(bmp))
		{
			g.Clear(Color.White);
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
			g.PageUnit = GraphicsUnit.Millimeter;
			g.PageScale = scale;
			RenderPage(g, sale, pages, 0, true);
		}
		return bmp;
	}

	/// <summary>
	/// A half-open range [From, To) of sale line indexes, plus whether the totals block is drawn on
	/// that page.
	/// </summary>
	class Page { public int From; public int To; public bool Totals; }

	static float Left  { get { return Margin; } }
	static float Width { get { return PageW - Margin * 2; } }
	/// <summary>
	/// Lowest usable y, leaving 8 mm above the bottom margin for the footer: 297 − 14 − 8 = 275 mm.
	/// </summary>
	static float Bottom { get { return PageH - Margin - 8; } }

	/// <summary>
	/// Walks the lines and accumulates their heights below the header, starting a new page whenever
	/// the next line would cross the limit. It then decides whether the totals block fits after the
	/// last line.
	/// </summary>
	static List<Page> Paginate(Graphics g, Sale sale)
	{
		List<Page> pages = new List<Page>();
		using (Fonts f = new Fonts())
		{
			float mheadH = DrawHeader(g, sale, f, false);
			float mtotalsH = DrawTotals(g, sale, f, 0, false);

			// The first line starts below the header, the column heading row and a 2 mm allowance;
			// every page repeats this same header.
			float y = Margin + mheadH + RowHeight(g, f.Head) + 2;
			int from = 0;
			for (int i = 0; i < sale.Lines.Count; i++)
			{
				float h = LineHeight(g, sale.Lines[i], f);
				// The i > from test means a page always takes at least one line, so an oversize
				// line is still placed instead of producing empty pages.
				if (y + h > Bottom - 4 && i > from) { Page p = new Page(); p.From = from; p.To = i; pages.Add(p); from = i; y = Margin + mheadH + RowHeight(g, f.Head) + 2; }
				y += h;
			}
			Page last = new Page(); last.From = from; last.To = sale.Lines.Count;
			// The totals need a 4 mm gap plus their measured height above Bottom. If they do not
			// fit, a totals-only page with From = To = Count is appended. A sale with no lines
			// gives one page with From = To = 0.
			if (y + 4 + mtotalsH <= Bottom) last.Totals = true;
			pages.Add(last);
			if (!last.Totals) { Page p = new Page(); p.From = p.To = sale.Lines.Count; p.Totals = true; pages.Add(p); }
		}
		return pages;
	}

	/// <summary>
	/// Measuring a Latin and an Arabic letter together gives a height that covers both scripts,
	/// plus 2.2 mm padding.
	/// </summary>
	static float RowHeight(Graphics g, Font f) { return g.MeasureString("Xج", f).Height + 2.2f; }
	static float LineHeight(Graphics g, SaleLine l, Fonts f)
	{
		float h = RowHeight(g, f.Body);
		// Lines with modifiers get one extra small-font row, matching the row RenderPage draws
		// under the item name.
		if (!Fmt.IsBlank(l.Modifiers)) h += g.MeasureString("X", f.Small).Height;
		return h;
	}

	static void RenderPage(Graphics g, Sale sale, List<Page> pages, int index, bool draw)
	{
		bool rtl = L.IsRtl;
		Page pg = pages[index];
		using (Fonts f = new Fonts())
		using (Pen thin = new Pen(Color.Black, 0.25f))
		using (Brush shade = new SolidBrush(Color.FromArgb(232, 236, 239)))
		{
			float y = Margin + DrawHeader(g, sale, f, draw);

			// Column widths in millimetres. The discount column drops to zero width when no line
			// has a discount, and its space goes to the item column: 182 − 111 = 71 mm with
			// discounts, 93 mm without.
			float hN = 9, hQty = 20, hPrice = 28, hDisc = 22, hTotal = 32;
			bool anyDiscount = false;
			foreach (SaleLine l in sale.Lines) if (l.Discount != 0) anyDiscount = true;
			if (!anyDiscount) hDisc = 0;
			float hItem = Width - hN - hQty - hPrice - hDisc - hTotal;
			float[] w = new float[] { hN, hItem, hQty, hPrice, hDisc, hTotal };
			float[] x = new float[6];
			float acc = Left;
			// Columns are laid out left to right; in RTL each one is mirrored about the printable
			// area, so column 0 at x 14 and width 9 moves to 196 − 0 − 9 = 187.
			for (int i = 0; i < 6; i++) { x[i] = acc; acc += w[i]; }
			if (rtl) for (int i = 0; i < 6; i++) x[i] = (Left + Width) - (x[i] - Left) - w[i];

			StringFormat center = Fmt_(StringAlignment.Center, false);
			StringFormat wrap   = Fmt_(rtl ? StringAlignment.Far : StringAlignment.Near, false);
			// Without the RTL direction flag, Far is right and Near is left, so amounts align
			// toward the page edge their column sits against.
			StringFormat num    = Fmt_(rtl ? StringAlignment.Near : StringAlignment.Far, false);

			float headRow = RowHeight(g, f.Head);
			if (draw) g.FillRectangle(shade, Left, y, Width, headRow);
			string[] cols = new string[] { L.T("inv_col_n"), L.T("inv_col_item"), L.T("inv_col_qty"), L.T("inv_col_price"), L.T("inv_col_disc"), L.T("inv_col_total") };
			for (int i = 0; i < cols.Length; i++)
				if (w[i] > 0) Text(g, cols[i], f.Head, x[i] + 1, y + 1, w[i] - 2, i == 1 ? wrap : center, draw);
			y += headRow;
			if (draw) g.DrawLine(thin, Left, y, Left + Width, y);
			y += 1;

			// For returns, quantities and totals are printed without sign; discounts are printed
			// without sign for every kind.
			bool ret = sale.Kind == "RETURN";
			for (int i = pg.From; i < pg.To; i++)
			{
				SaleLine l = sale.Lines[i];
				decimal qty   = ret ? System.Math.Abs(l.Qty) : l.Qty;
				decimal disc  = System.Math.Abs(l.Discount);
				decimal total = ret ? System.Math.Abs(l.Total) : l.Total;
				float rh = RowHeight(g, f.Body);
				Text(g, (i + 1).ToString(Fmt.Inv), f.Body, x[0], y + 1, w[0], center, draw);
				Text(g, l.Name, f.Body, x[1] + 1, y + 1, w[1] - 2, wrap, draw);
				Text(g, Fmt.Qty(qty, l.Unit), f.Body, x[2], y + 1, w[2], center, draw);
				Text(g, Fmt.Money(l.Price), f.Body, x[3], y + 1, w[3], center, draw);
				// A line without a discount shows "-" so the column never has blanks.
				if (anyDiscount) Text(g, disc != 0 ? Fmt.Money(disc) : "-", f.Body, x[4], y + 1, w[4], center, draw);
				Text(g, Fmt.Money(total), f.Body, x[5] + 1, y + 1, w[5] - 2, num, draw);
				y += rh;
				if (!Fmt.IsBlank(l.Modifiers))
				{
					float mh = g.MeasureString("X", f.Small).Height;
					// Modifiers are indented and drawn 1 mm higher to tuck them under the item
					// name.
					Text(g, "   " + l.Modifiers, f.Small, x[1] + 1, y - 1, w[1] - 2, wrap, draw);
					y += mh;
				}
				if (draw) using (Pen rule = new Pen(Color.FromArgb(200, 200, 200), 0.15f)) g.DrawLine(rule, Left, y, Left + Width, y);
			}

			if (pg.Totals)
			{
				y += 4;
				DrawTotals(g, sale, f, y, draw);

				// The QR code is drawn only on the page carrying the totals, and only when a share
				// link exists. It sits at a fixed spot, its top at 273 − 30 − 6 = 237 mm, whatever
				// y has reached.
				if (Eta.Enabled && draw)
				{
					string el = Eta.ShareLink(sale);
					if (el != null)
					{
						float s = 30f;
						float bx = rtl ? Left + Width - s : Left;
						float by = 273f - s - 6;
						QrCode.Draw(g, QrCode.Encode(el), bx, by, s);
						Text(g, L.T("r_eta"), f.Small, bx - 20, by + s, s + 40, Fmt_(StringAlignment.Center, true), true);
					}
				}
			}

			if (draw)
			{
				// The footer is fixed at 279 mm, with a rule at 277.5 mm. The footer text gets
				// Width − 40 = 142 mm, and the page number gets a 40 mm box on the opposite side.
				float footerY = 279f;
				g.DrawLine(thin, Left, footerY - 1.5f, Left + Width, footerY - 1.5f);

				string footer = Store.Settings.Get("receipt_footer", "");
				Text(g, footer, f.Small, rtl ? Left + 40 : Left, footerY, Width - 40, Fmt_(StringAlignment.Near, true), true);
				Text(g, L.T("inv_page", index + 1, pages.Count), f.Small, rtl ? Left : Left + Width - 40, footerY, 40,
					Fmt_(rtl ? StringAlignment.Near : StringAlignment.Far, false), true);
			}
			center.Dispose(); wrap.Dispose(); num.Dispose();
		}
	}

	/// <summary>
	/// Builds two columns that both start at Margin: shop details in one (lx) and the title block
	/// in the other (ry). The taller of the two, plus the optional customer block, gives the header
	/// height.
	/// </summary>
	static float DrawHeader(Graphics g, Sale sale, Fonts f, bool draw)
	{
		bool rtl = L.IsRtl;
		float y = Margin;
		float col = Width / 2 - 4;
		float side = 78;
		float leftC = rtl ? Left + Width - col : Left;
		float rightC = rtl ? Left : Left + Width - side;
		StringFormat a = Fmt_(StringAlignment.Near, true);
		StringFormat b = Fmt_(StringAlignment.Far, true);

		float lx = y;
		Image logo = Ui.Logo;
		// The setting is clamped to 0–35 and then capped at 30 mm. The height keeps the aspect
		// ratio, so a 400×200 logo at 30 mm is 15 mm tall.
		int logoMm = System.Math.Max(0, System.Math.Min(35, Store.Settings.GetInt("logo_mm", 28)));
		if (logo != null && logoMm > 0)
		{
			float bw = System.Math.Min(logoMm, 30);
			float bh = bw * logo.Height / logo.Width;
			if (draw)
			{
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.DrawImage(logo, new RectangleF(rtl ? Left + Width - bw : Left, lx, bw, bh));
			}
			lx += bh + 2;
		}
		lx += Text(g, Store.Settings.Get("shop_name", ""), f.Shop, leftC, lx, col, a, draw);
		string hdr = Store.Settings.Get("receipt_header", "");
		if (!Fmt.IsBlank(hdr)) lx += Text(g, hdr, f.Small, leftC, lx, col, a, draw);
		string vat = Store.Settings.Get("vat_number", "");
		ReceiptCountryRules _cr = ReceiptCountryRules.For(Host.Country);
		// Egypt uses its own label key for the VAT number; other countries use their rule's tax-id
		// label.
		bool _eg = _cr == ReceiptCountryRules.Egypt;
		if (!Fmt.IsBlank(vat)) lx += LabelValue(g, _eg ? L.T("inv_vat_no") : _cr.TaxId.Get(L.IsArabic), vat, f.Small, leftC, lx, col, a, draw);

		float ry = Margin;
		string title = sale.Kind == "RETURN" ? L.T("inv_title_return") : L.T("inv_title");
		// Country-specific titles apply only when the shop has a VAT number. Sales take the VAT
		// receipt title, and returns take the country's credit note title if it is non-empty.
		if (!Fmt.IsBlank(vat) && _cr.VatReceiptTitle != null)
		{
			if (sale.Kind == "SALE") title = _cr.VatReceiptTitle.Get(L.IsArabic);
			else if (sale.Kind == "RETURN")
			{
				string cn = Host.Country != null ? Host.Country.Text("credit_note_title_vat", L.IsArabic) : null;
				if (!string.IsNullOrEmpty(cn)) title = cn;
			}
		}
		if (sale.Kind == "VOID") title += "  " + L.T("r_void");
		ry += Text(g, title, f.Title, rightC, ry, side, b, draw) + 2;
		// A receipt number of zero or less is shown as "-".
		ry += Pair(g, L.T("inv_no"), sale.ReceiptNo > 0 ? sale.ReceiptNo.ToString(Fmt.Inv) : "-", f, rightC, ry, side, draw);
		ry += Pair(g, L.T("inv_date"), Fmt.DateTimeShown(sale.Time), f, rightC, ry, side, draw);
		if (!Fmt.IsBlank(sale.Cashier)) ry += Pair(g, L.T("inv_cashier"), sale.Cashier, f, rightC, ry, side, draw);
		if (sale.RefNo > 0) ry += Pair(g, L.T("r_return_of", sale.RefNo), "", f, rightC, ry, side, draw);
		if (!Fmt.IsBlank(sale.Table)) ry += Pair(g, L.T("r_table"), sale.Table, f, rightC, ry, side, draw);

		// A 4 mm gap separates the columns from the rule, and a further 3 mm precedes the customer
		// block.
		y = Math.Max(lx, ry) + 4;
		if (draw) using (Pen rule = new Pen(Color.Black, 0.25f)) g.DrawLine(rule, Left, y, Left + Width, y);
		y += 3;
		if (!Fmt.IsBlank(sale.CustomerName))
		{
			// Phone, tax number and note appear only when a customer id is present and the record
			// is found.
			Customer cust = Fmt.IsBlank(sale.CustomerId) ? null : Store.FindCustomer(sale.CustomerId);
			y += Text(g, L.T("inv_customer") + ": " + sale.CustomerName, f.BodyBold, Left, y, Width, a, draw);
			if (cust != null && !Fmt.IsBlank(cust.Phone)) y += LabelValue(g, L.T("inv_phone"), cust.Phone, f.Body, Left, y, Width, a, draw);
			if (cust != null && !Fmt.IsBlank(cust.TaxNo)) y += LabelValue(g, L.T("client_tax_no"), cust.TaxNo, f.Body, Left, y, Width, a, draw);
			if (cust != null && !Fmt.IsBlank(cust.Note)) y += Text(g, cust.Note, f.Small, Left, y, Width, a, draw);
			y += 3;
		}
		a.Dispose(); b.Dispose();
		// The height is returned relative to Margin, so callers add Margin back.
		return y - Margin;
	}

	/// <summary>
	/// Draws an 86 mm totals block against one side, and signature lines against the other side
	/// starting at the same top. The returned height is the taller of the two, with the signature
	/// area at least 40 mm.
	/// </summary>
	static float DrawTotals(Graphics g, Sale sale, Fonts f, float y, bool draw)
	{
		bool rtl = L.IsRtl;
		float tw = 86;
		float lx = rtl ? Left : Left + Width - tw;
		float top = y;

		bool ret = sale.Kind == "RETURN";
		decimal gross = 0;
		foreach (SaleLine l in sale.Lines) gross += l.Gross;
		if (ret) gross = Math.Abs(gross);
		decimal discount = Math.Abs(sale.TotalDiscount);
		decimal net      = Math.Abs(sale.Net);
		decimal total    = Math.Abs(sale.Total);

		y += Row(g, L.T("inv_subtotal"), Fmt.Money(gross), f.Body, lx, y, tw, draw);
		if (discount != 0)
		{
			y += Row(g, L.T("inv_discount"), "-" + Fmt.Money(discount), f.Body, lx, y, tw, draw);
			y += Row(g, L.T("inv_net"), Fmt.Money(net), f.Body, lx, y, tw, draw);
		}
		if (sale.Service != 0)
			y += Row(g, L.T("r_service", Fmt.Qty(sale.ServicePercent)), Fmt.Money(Math.Abs(sale.Service)), f.Body, lx, y, tw, draw);
		// When VAT is added, its row appears above the total; otherwise it is listed after the
		// total as an included amount.
		if (sale.VatPercent > 0 && sale.VatAdded)
			y += Row(g, L.T("r_vat", Fmt.Qty(sale.VatPercent)), Fmt.Money(Math.Abs(sale.Vat)), f.Body, lx, y, tw, draw);

		if (draw) using (Pen groove = new Pen(Color.Black, 0.3f)) g.DrawLine(groove, lx, y + 0.5f, lx + tw, y + 0.5f);
		y += 1.5f;
		y += Row(g, ret ? L.T("r_refunded") : L.T("inv_total"), Fmt.MoneyCur(total), f.Big, lx, y, tw, draw);
		if (sale.VatPercent > 0 && !sale.VatAdded)
		{
			y += Row(g, L.T("r_vat", Fmt.Qty(sale.VatPercent)), Fmt.Money(Math.Abs(sale.Vat)), f.Small, lx, y, tw, draw);
			y += Text(g, L.T("r_vat_incl"), f.Small, lx, y, tw, Fmt_(StringAlignment.Near, true), draw);
		}
		
		// Voids and returns have no tender or paid rows; an unrecognised tender is labelled as
		// cash.
		if (sale.Kind != "VOID" && !ret)
{
string tender = sale.Tender == "CARD"   ? L.T("tender_card")
              : sale.Tender == "CREDIT" ? L.T("credit_pay")
              : sale.Tender == "SPLIT"  ? L.T("tender_split")
              : L.T("cash_part");
y += Row(g, L.T("inv_tender"), tender, f.Body, lx, y, tw, draw);
if (sale.Tender == "CREDIT")
{
y += Row(g, L.T("inv_paid"), Fmt.Money(0), f.Body, lx, y, tw, draw);
y += Row(g, L.T("inv_balance"), Fmt.MoneyCur(sale.CreditBalance), f.BodyBold, lx, y, tw, draw);
}
else
{
// A Paid of zero or less shows the total as paid. Change appears only on overpayment, e.g. paid
// 200 on 175.50 gives 24.50.
y += Row(g, L.T("inv_paid"), Fmt.Money(sale.Paid > 0 ? sale.Paid : total), f.Body, lx, y, tw, draw);
if (sale.Paid > total) y += Row(g, L.T("r_change"), Fmt.Money(sale.Paid - total), f.Body, lx, y, tw, draw);
}
}
if (sale.Kind != "VOID" && sale.Pay.Count > 0)
    foreach (ReceiptRow pr in PaymentLines.Rows(sale, ReceiptWords.Locale(L.Locale), Store.Settings.GetBool("pay_qr_print_ref", true)))
        y += Row(g, pr.Label, pr.Ltr ? Fmt.Ltr(pr.Value) : pr.Value, f.Small, lx, y, tw, draw);
		float sigX = rtl ? Left + Width - 70 : Left;
		float signY = top + 6;
		if (draw)
			using (Pen thin = new Pen(Color.Black, 0.2f))
			{
				// The seller line is at signY + 14 with its caption at +15; the buyer line is at
				// +32 with its caption at +33.
				g.DrawLine(thin, sigX, signY + Margin, sigX + 60, signY + Margin);
				g.DrawLine(thin, sigX, signY + 32, sigX + 60, signY + 32);
			}
		StringFormat c2 = Fmt_(StringAlignment.Center, true);
		Text(g, L.T("inv_sign_seller"), f.Small, sigX, signY + 15, 60, c2, draw);
		Text(g, L.T("inv_sign_buyer"), f.Small, sigX, signY + 33, 60, c2, draw);
		c2.Dispose();
		// If the totals end at top + 30, the 40 mm signature block wins and 40 is returned.
		return Math.Max(y, signY + 40) - top;
	}

	/// <summary>
	/// Every format is single-line; right-to-left direction is added only when requested and the UI
	/// language is RTL.
	/// </summary>
	static StringFormat Fmt_(StringAlignment align, bool rtlText)
	{
		StringFormat s = new StringFormat();
		s.Alignment = align;
		s.FormatFlags = StringFormatFlags.NoWrap;
		if (rtlText && L.IsRtl) s.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
		return s;
	}

	/// <summary>
	/// In RTL with a value present, the label is drawn first. The value is then right-aligned in
	/// the width left over after the label, so it sits beside the label in its own left-to-right
	/// order.
	/// </summary>
	static float LabelValue(Graphics g, string label, string value, Font f, float x, float y, float w, StringFormat sf, bool draw)
	{
		if (!L.IsRtl || string.IsNullOrEmpty(value))
			return Text(g, label + ": " + value, f, x, y, w, sf, draw);
		string lab = label + ": ";
		float labW = g.MeasureString(lab, f).Width;
		float h = Text(g, lab, f, x, y, w, sf, draw);
		if (draw)
		using (StringFormat lsf = new StringFormat(StringFormatFlags.NoWrap))
		{
			lsf.Alignment = StringAlignment.Far;
			g.DrawString(value, f, Brushes.Black, new RectangleF(x, y, Math.Max(1, w - labW), h + 1), lsf);
		}
		return h;
	}

	/// <summary>
	/// Text wider than its box is drawn in a proportionally smaller font, with a 5 pt floor: 120 mm
	/// of 10 pt text in a 60 mm box becomes 5 pt. The returned height comes from the font actually
	/// used, so shrunken text takes a shorter row.
	/// </summary>
	static float Text(Graphics g, string text, Font f, float x, float y, float w, StringFormat sf, bool draw)
	{
		if (text == null) text = "";
		SizeF sz = g.MeasureString(text, f);
		Font use = f;
		if (sz.Width > w && w > 0) use = new Font(f.FontFamily, Math.Max(5f, f.Size * w / sz.Width), f.Style, f.Unit);
		float h = g.MeasureString("Xج", use).Height;
		if (draw) g.DrawString(text, use, Brushes.Black, new RectangleF(x, y, w, h + 1), sf);
		if (!ReferenceEquals(use, f)) use.Dispose();
		return h;
	}

	/// <summary>
	/// Label and value each get 55% of the width, so their boxes overlap in the middle 10%; the
	/// sides swap in RTL.
	/// </summary>
	static float Pair(Graphics g, string label, string value, Fonts f, float x, float y, float w, bool draw)
	{
		bool rtl = L.IsRtl;
		StringFormat ls = Fmt_(StringAlignment.Near, true);
		StringFormat vs = Fmt_(rtl ? StringAlignment.Near : StringAlignment.Far, false);
		float h = Text(g, label, f.Body, rtl ? x + w * 0.45f : x, y, w * 0.55f, ls, draw);
		Text(g, value, f.Body, rtl ? x : x + w * 0.45f, y, w * 0.55f, vs, draw);
		ls.Dispose(); vs.Dispose();
		return h;
	}

	/// <summary>
	/// Label 60% and value 60% of the width, mirrored in RTL, with 0.8 mm added between rows.
	/// </summary>
	static float Row(Graphics g, string label, string value, Font f, float x, float y, float w, bool draw)
	{
		bool rtl = L.IsRtl;
		StringFormat ls = Fmt_(StringAlignment.Near, true);
		StringFormat vs = Fmt_(rtl ? StringAlignment.Near : StringAlignment.Far, false);
		float h = Text(g, label, f, rtl ? x + w * 0.40f : x, y, w * 0.6f, ls, draw);
		Text(g, value, f, rtl ? x : x + w * 0.40f, y, w * 0.6f, vs, draw);
		ls.Dispose(); vs.Dispose();
		return h + 0.8f;
	}

	/// <summary>
	/// Owns the seven point-sized fonts used for one layout pass and disposes all of them together.
	/// </summary>
	class Fonts : System.IDisposable
	{
		public Font Shop, Title, Body, BodyBold, Small, Big, Head;
		public Fonts()
		{
			Shop     = new Font(FontName, 17, FontStyle.Bold,    GraphicsUnit.Point);
			Title    = new Font(FontName, 15, FontStyle.Bold,    GraphicsUnit.Point);
			Body     = new Font(FontName, 10, FontStyle.Regular, GraphicsUnit.Point);
			BodyBold = new Font(FontName, 10, FontStyle.Bold,    GraphicsUnit.Point);
			Small    = new Font(FontName, 8.5f, FontStyle.Regular, GraphicsUnit.Point);
			Big      = new Font(FontName, 12.5f, FontStyle.Bold, GraphicsUnit.Point);
			Head     = new Font(FontName, 9.5f, FontStyle.Bold, GraphicsUnit.Point);
		}
		public void Dispose()
		{
			Shop.Dispose(); Title.Dispose(); Body.Dispose(); BodyBold.Dispose();
			Small.Dispose(); Big.Dispose(); Head.Dispose();
		}
	}
}
}
