/*
 * Assembles what a receipt will print from a Sale, a ReceiptShop and ReceiptOptions, without
 * drawing anything. Build fills the header, then the meta rows (OrderRows adds delivery details),
 * then the columns and item lines through Item and UnitOf. Totals are appended next by Money,
 * Tender, the payment lines, Points, stamps, tax notes and the item count, in that fixed order,
 * and the footer comes last. A VOID or RETURN sets one reversal flag that Item, Money and Tender
 * each consult. Rows carry string keys so Find can look them up afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>A printed receipt as rows of text, before any drawing: the header (logo, shop,
    /// header lines, title), the meta rows (number, time, cashier, customer, order...), the column
    /// headings, the item lines, the totals (money, payments, points, notes) and the footer
    /// (e-invoice QR, payment QR, signature, footer lines, review QR). Receipt.Render draws it;
    /// Build makes it from a sale, so what a receipt says is decided here and can be tested
    /// without a printer.</summary>
    public class ReceiptModel
    {
        /// <summary>
        /// The top of the receipt. Build fills Lines from the shop header, plus a tax-number line
        /// when the shop has one.
        /// </summary>
        public sealed class HeaderPart
        {
            public bool Logo;
            public string Shop = "";
            public List<string> Lines = new List<string>();
            /// <summary>"" for none.</summary>
            public string Title = "";
        }

        public sealed class FooterPart
        {
            /// <summary>The e-invoice verification link (printed as a QR); null for none.</summary>
            public string EtaLink;
            public string EtaLabel = "";
            public string EtaId;
            /// <summary>The caption under the shop's payment QR; null when none prints.</summary>
            public string PayQrLabel;
            /// <summary>The prompt under a signature line; null when nobody signs.</summary>
            public string Signature;
            public List<string> Lines = new List<string>();
            /// <summary>The review page (printed as a QR, always last); null for none.</summary>
            public string ReviewLink;
            public string ReviewLabel = "";
        }

        public sealed class ColumnHeads
        {
            public string Item = "", Qty = "", Price = "", Total = "";
        }

        public HeaderPart Header = new HeaderPart();
        public List<ReceiptRow> Meta = new List<ReceiptRow>();
        public ColumnHeads Columns = new ColumnHeads();
        public List<ReceiptItem> Lines = new List<ReceiptItem>();
        public List<ReceiptRow> Totals = new List<ReceiptRow>();
        public FooterPart Footer = new FooterPart();
        /// <summary>Right-to-left layout.</summary>
        public bool Rtl;

        /// <summary>The first meta or totals row with this key; null when there is none.</summary>
        public ReceiptRow Find(string key)
        {
            // Meta is searched before Totals, and the first match wins. Keys such as "tender",
            // "change", "part" or "tax_note" can occur more than once, so later rows with the same
            // key are unreachable here.
            foreach (ReceiptRow r in Meta) if (r.Key == key) return r;
            foreach (ReceiptRow r in Totals) if (r.Key == key) return r;
            return null;
        }

        // ------------------------------------------------------------------ building

        /// <summary>The receipt (or thermal invoice, part slip, order slip) of a sale. A VOID or a
        /// RETURN prints its figures as positive amounts under its own title; the total then
        /// reads "Refunded".</summary>
        public static ReceiptModel Build(Sale sale, ReceiptShop shop, ReceiptOptions opts)
        {
            // Only the sale is required. A missing shop or options object is replaced by a default
            // instance, and a missing profile or country by the named defaults.
            if (sale == null) throw new ArgumentNullException("sale");
            if (shop == null) shop = new ReceiptShop();
            if (opts == null) opts = new ReceiptOptions();
            ReceiptProfile profile = opts.Profile ?? ReceiptProfile.EnglishPos;
            ReceiptWords w = ReceiptWords.Of(opts.Arabic);
            ReceiptCountryRules country = opts.Country ?? ReceiptCountryRules.Egypt;
            // Only these two kinds count as reversals. Every other kind, including "SALE", prints
            // signed figures as they are.
            bool reversal = sale.Kind == "VOID" || sale.Kind == "RETURN";
            string cur = Currency(shop, w);

            ReceiptModel m = new ReceiptModel();
            m.Rtl = w.Rtl;

            // ---- header
            m.Header.Logo = shop.Logo;
            m.Header.Shop = shop.Name ?? "";
            m.Header.Lines.AddRange(LinesOf(shop.Header));
            // Uses the country's own tax-id label when it defines one, and the generic word
            // otherwise. The number is wrapped by Ltr so it keeps left-to-right order in Arabic.
            if (!Fmt.IsBlank(shop.TaxNumber))
                m.Header.Lines.Add((country.TaxId != null ? country.TaxId.Get(w.Arabic) : w.T("inv_vat_no")) + ": " + Ltr(shop.TaxNumber.Trim(), w));
            m.Header.Title = Title(sale, shop, opts, country, w);

            // ---- meta
            string no = sale.DisplayNo;
            // A slip for a sale with no receipt number and no Number shows the order's external
            // reference instead, or nothing when there is none.
            if (opts.Slip && sale.ReceiptNo <= 0 && Fmt.IsBlank(sale.Number))
                no = sale.Order != null && !Fmt.IsBlank(sale.Order.Ext) ? sale.Order.Ext : "";
            m.Meta.Add(ReceiptRow.Pair("number", w.T(opts.Slip ? "rcp_order_no" : (opts.Invoice ? "inv_no" : "r_receipt")), no).LeftToRight());
            // Formatted with the invariant culture, so digits and separators do not follow the
            // machine's regional settings.
            m.Meta.Add(ReceiptRow.Pair("time", "", Ltr(sale.Time.ToString(Fmt.IsBlank(opts.DateFormat) ? "yyyy-MM-dd HH:mm" : opts.DateFormat, CultureInfo.InvariantCulture), w)).LeftToRight());
            // The offline notice prints only while the sale still has no receipt number.
            if (sale.Offline && sale.ReceiptNo <= 0)
                m.Meta.Add(ReceiptRow.Text("offline", w.T("rcp_offline")).Small());
            if (!Fmt.IsBlank(sale.Cashier)) m.Meta.Add(ReceiptRow.Pair("cashier", w.T("inv_cashier"), sale.Cashier).Small());
            if (!Fmt.IsBlank(sale.SellerName)) m.Meta.Add(ReceiptRow.Pair("seller", w.T("rcp_seller"), sale.SellerName).Small());
            if (!Fmt.IsBlank(sale.Till)) m.Meta.Add(ReceiptRow.Pair("till", w.T("rcp_till"), sale.Till).Small());
            if (!Fmt.IsBlank(sale.Table))
                m.Meta.Add(ReceiptRow.Pair("table", w.T("r_table"), sale.Table + (sale.Guests > 0 ? "  ·  " + w.T("wo_guests_n", sale.Guests) : "")));
            if (sale.RefNo > 0) m.Meta.Add(ReceiptRow.Text("return_of", w.T("r_return_of", sale.RefNo)).Small());
            if (!Fmt.IsBlank(sale.SplitFrom)) m.Meta.Add(ReceiptRow.Text("split_from", w.T("r_split_from", sale.SplitFrom)).Small());
            // A part given in the options prints big and wins over the sale's own part fields.
            // Those fields print only when the bill is split into more than one part.
            if (opts.Part != null)
                m.Meta.Add(ReceiptRow.Text("part", w.T("rcp_part", opts.Part.No, opts.Part.Of)).Big());
            else if (sale.PartOf > 1 && sale.PartNo > 0)
                m.Meta.Add(ReceiptRow.Text("part", w.T("rcp_part", sale.PartNo, sale.PartOf)));
            if (!Fmt.IsBlank(sale.CustomerName)) m.Meta.Add(ReceiptRow.Pair("customer", w.T("inv_customer"), sale.CustomerName));
            if (!Fmt.IsBlank(opts.CustomerPhone)) m.Meta.Add(ReceiptRow.Pair("customer_phone", w.T("inv_phone"), opts.CustomerPhone).Small().LeftToRight());
            if (!Fmt.IsBlank(opts.CustomerTaxNo)) m.Meta.Add(ReceiptRow.Pair("customer_tax_no", w.T("client_tax_no"), opts.CustomerTaxNo).Small().LeftToRight());
            if (sale.Order != null) OrderRows(m, sale.Order, opts, w);

            // ---- columns and lines
            m.Columns.Item = w.T(profile.ItemKey);
            m.Columns.Qty = w.T(profile.QtyKey);
            m.Columns.Price = w.T(profile.PriceKey);
            m.Columns.Total = w.T(profile.TotalKey);
            // One ReceiptItem per sale line, kept in the sale's own order.
            foreach (SaleLine l in sale.Lines) m.Lines.Add(Item(l, shop, reversal, w));

            // ---- totals
            Money(m, sale, opts, reversal, cur, w);
            // Slips and VOIDs carry no tender or payment rows. Points, stamps, tax notes and the
            // item count still follow for every kind.
            if (!opts.Slip && sale.Kind != "VOID") Tender(m, sale, opts, reversal, w);
            if (!opts.Slip && sale.Kind != "VOID" && sale.Pay.Count > 0)
                m.Totals.AddRange(PaymentLines.Rows(sale, w, shop.PayRef));
            Points(m, sale, w);
            if (opts.Stamps != null && !Fmt.IsBlank(opts.Stamps.Label))
            {
                m.Totals.Add(ReceiptRow.Pair("stamps", opts.Stamps.Label, opts.Stamps.Value ?? ""));
                if (!Fmt.IsBlank(opts.Stamps.Note)) m.Totals.Add(ReceiptRow.Text("stamps_note", opts.Stamps.Note).Small());
            }
            // Null or empty entries are skipped. An entry with no second element or an empty value
            // prints as a plain text row, otherwise as a label–value pair.
            if (opts.TaxNotes != null && opts.TaxNotes.Count > 0)
            {
                m.Totals.Add(ReceiptRow.Rule());
                foreach (string[] n in opts.TaxNotes)
                {
                    if (n == null || n.Length == 0) continue;
                    string label = n[0] ?? "", value = n.Length > 1 ? (n[1] ?? "") : "";
                    m.Totals.Add(value.Length > 0 ? ReceiptRow.Pair("tax_note", label, value).Small().LeftToRight()
                                                  : ReceiptRow.Text("tax_note", label).Small());
                }
            }
            // Counts absolute quantities, so lines of 2 and −1 give 3.
            if (profile.ItemCount && sale.Lines.Count > 0)
            {
                decimal count = 0m;
                foreach (SaleLine l in sale.Lines) count += Math.Abs(l.Qty);
                m.Totals.Add(ReceiptRow.Pair("items", w.T("rcp_items"), Fmt.Qty(count)).Small().LeftToRight());
            }

            // ---- footer
            if (!Fmt.IsBlank(opts.EtaLink))
            {
                // The ETA fields are set only when a link is given. EtaId stays null for a blank
                // id.
                m.Footer.EtaLink = opts.EtaLink;
                m.Footer.EtaLabel = w.T("r_eta");
                m.Footer.EtaId = Fmt.IsBlank(opts.EtaId) ? null : opts.EtaId;
            }
            // The payment QR caption is kept only on plain sales, never on returns, voids or other
            // kinds.
            if (shop.PayQrLabel != null && sale.Kind == "SALE") m.Footer.PayQrLabel = shop.PayQrLabel;
            // A signature line is requested only for credit sales that are not slips.
            if (sale.Kind == "SALE" && sale.Tender == "CREDIT" && !opts.Slip) m.Footer.Signature = w.T("rcp_signature");
            m.Footer.Lines.AddRange(LinesOf(shop.Footer));
            // The review QR needs a URL. A missing label becomes empty text.
            if (opts.Review != null && !Fmt.IsBlank(opts.Review.Url))
            {
                m.Footer.ReviewLink = opts.Review.Url;
                m.Footer.ReviewLabel = opts.Review.Label ?? "";
            }
            return m;
        }

        static string Title(Sale sale, ReceiptShop shop, ReceiptOptions opts, ReceiptCountryRules country, ReceiptWords w)
        {
            // The country's VAT title applies only when the shop has a tax number, the sale
            // carries VAT and the country defines such a title.
            bool vat = !Fmt.IsBlank(shop.TaxNumber) && sale.VatPercent > 0m;
            string title;
            // Precedence: a slip title, then the return titles, then the invoice title, then a
            // plain receipt, which has no title unless the VAT title applies.
            if (opts.Slip) title = w.T("rcp_slip");
            else if (sale.Kind == "RETURN")
                title = opts.Invoice ? w.T("inv_title_return") : w.T("rcp_return");
            else if (opts.Invoice)
                title = vat && country.VatReceiptTitle != null ? country.VatReceiptTitle.Get(w.Arabic) : w.T("inv_title");
            else
                title = vat && country.VatReceiptTitle != null ? country.VatReceiptTitle.Get(w.Arabic) : "";
            // A void keeps any title and adds the void word after two spaces. A plain receipt with
            // no title shows only the void word.
            if (sale.Kind == "VOID") title = (title.Length > 0 ? title + "  " : "") + w.T("r_void");
            return title;
        }

        static void OrderRows(ReceiptModel m, OrderInfo o, ReceiptOptions opts, ReceiptWords w)
        {
            // The word key is built from the order type, so an unknown type looks up a key of that
            // name. A blank type falls back to takeaway.
            string type = w.T("dlv_type_" + (Fmt.IsBlank(o.Type) ? "takeaway" : o.Type.Trim()));
            // A channel name in the options overrides the order's own channel. With no channel,
            // only the type prints.
            string channel = !Fmt.IsBlank(opts.ChannelName) ? opts.ChannelName : (o.Channel ?? "");
            m.Meta.Add(ReceiptRow.Pair("dlv_type", w.T("dlv_type"), channel.Length > 0 ? type + " · " + channel : type));
            if (!Fmt.IsBlank(o.Ext)) m.Meta.Add(ReceiptRow.Pair("dlv_ext", w.T("dlv_ext"), o.Ext).LeftToRight());
            if (!Fmt.IsBlank(opts.DueText)) m.Meta.Add(ReceiptRow.Pair("dlv_due", w.T("dlv_due"), opts.DueText).Big());
            if (!Fmt.IsBlank(o.Name)) m.Meta.Add(ReceiptRow.Pair("dlv_customer", w.T("dlv_customer"), o.Name));
            if (!Fmt.IsBlank(o.Phone)) m.Meta.Add(ReceiptRow.Pair("dlv_phone", w.T("dlv_phone"), o.Phone).LeftToRight());
            // Address, area, landmark, driver note and driver name print only for delivery orders.
            // The address parts are joined by " · " in that order.
            if (o.IsDelivery)
            {
                List<string> addr = new List<string>();
                if (!Fmt.IsBlank(o.Address)) addr.Add(o.Address.Trim());
                if (!Fmt.IsBlank(o.AreaName)) addr.Add(o.AreaName.Trim());
                if (!Fmt.IsBlank(o.Landmark)) addr.Add(o.Landmark.Trim());
                if (addr.Count > 0) m.Meta.Add(ReceiptRow.Pair("dlv_address", w.T("dlv_address"), string.Join(" · ", addr.ToArray())));
                if (!Fmt.IsBlank(o.DriverNote)) m.Meta.Add(ReceiptRow.Pair("dlv_note", w.T("dlv_note"), o.DriverNote.Trim()));
                if (!Fmt.IsBlank(o.DriverName)) m.Meta.Add(ReceiptRow.Pair("dlv_driver", w.T("dlv_driver"), o.DriverName));
            }
        }

        static ReceiptItem Item(SaleLine l, ReceiptShop shop, bool reversal, ReceiptWords w)
        {
            ReceiptItem it = new ReceiptItem();
            it.Name = l.Name ?? "";
            // Reversal lines print quantity and total as absolute values, while the unit price
            // prints as stored.
            it.Qty = Fmt.Qty(reversal ? Math.Abs(l.Qty) : l.Qty);
            it.Unit = UnitOf(l, shop, w);
            it.Price = Fmt.Money(l.Price);
            it.Total = Fmt.Money(reversal ? Math.Abs(l.Total) : l.Total);
            string alt;
            // The alternative name is shown only when it differs from the line's name after
            // trimming, compared ordinally.
            if (shop.AltNames != null && !Fmt.IsBlank(l.ProductId) && shop.AltNames.TryGetValue(l.ProductId, out alt)
                && !Fmt.IsBlank(alt) && !string.Equals(alt.Trim(), it.Name.Trim(), StringComparison.Ordinal))
                it.Alt = alt.Trim();
            if (!Fmt.IsBlank(l.Modifiers)) it.Modifiers = "+ " + l.Modifiers.Trim();
            string desc;
            if (shop.Descriptions != null && !Fmt.IsBlank(l.ProductId) && shop.Descriptions.TryGetValue(l.ProductId, out desc) && !Fmt.IsBlank(desc))
                it.Description = desc.Trim();
            if (!Fmt.IsBlank(l.Promo)) it.Promo = l.Promo.Trim();
            // Any non-zero line discount prints as its absolute value under the discount label.
            if (l.Discount != 0m)
            {
                it.Discount = Fmt.Money(Math.Abs(l.Discount));
                it.DiscountLabel = w.T("inv_discount");
            }
            return it;
        }

        /// <summary>The unit beside a line's quantity: a weighed unit as the weighing setup names
        /// it in the receipt's language, any other unit as it is.</summary>
        static string UnitOf(SaleLine l, ReceiptShop shop, ReceiptWords w)
        {
            // A blank or missing unit prints nothing.
            string u = (l.Unit ?? "").Trim();
            if (u.Length == 0) return "";
            if (shop.Weigh != null)
            {
                try
                {
                    // The weighing setup's label is tried first. If the lookup throws, the failure
                    // is logged and the raw unit is used instead, so one bad unit never stops the
                    // receipt.
                    string label = WeighUnits.Label(u, w.Lang, shop.Weigh.Units);
                    if (!Fmt.IsBlank(label)) return label.Trim();
                }
                catch (Exception ex) { Store.Log("receipt: unit " + u + ": " + ex.Message); }
            }
            return u;
        }

        static void Money(ReceiptModel m, Sale sale, ReceiptOptions opts, bool reversal, string cur, ReceiptWords w)
        {
            // Multiplying by −1 turns a reversal's stored figures into positive amounts. For
            // example, a total of −50.00 prints as 50.00 under "Refunded".
            decimal sign = reversal ? -1m : 1m;
            // The subtotal appears only when something stands between it and the total: a
            // discount, a service charge or VAT added on top.
            bool between = sale.Discount != 0m || sale.Service != 0m || (sale.VatAdded && sale.Vat != 0m);
            if (between)
                m.Totals.Add(ReceiptRow.Pair("subtotal", w.T("inv_subtotal"), Fmt.Money(sign * sale.Subtotal)).LeftToRight());
            // The discount always prints as minus its absolute value, whatever the sign flag is.
            if (sale.Discount != 0m)
                m.Totals.Add(ReceiptRow.Pair("discount", w.T("inv_discount"), "-" + Fmt.Money(Math.Abs(sale.Discount))).LeftToRight());
            if (sale.Service != 0m)
                m.Totals.Add(ReceiptRow.Pair("service", w.T("r_service", Fmt.Qty(sale.ServicePercent)), Fmt.Money(sign * sale.Service)).LeftToRight());
            // VAT added on top prints above the total. VAT already included prints below it.
            if (sale.VatAdded && sale.VatPercent > 0m)
                m.Totals.Add(ReceiptRow.Pair("vat", w.T("r_vat", Fmt.Qty(sale.VatPercent)), Fmt.Money(sign * sale.Vat)).LeftToRight());

            m.Totals.Add(ReceiptRow.Pair("total", w.T(reversal ? "r_refunded" : "inv_total"), Cur(Fmt.Money(sign * sale.Total), cur)).Big().LeftToRight());

            // Included VAT is a small row glued to the note that follows it, through NoGap, and is
            // not part of the sum.
            if (!sale.VatAdded && sale.VatPercent > 0m)
            {
                m.Totals.Add(ReceiptRow.Pair("vat_included", w.T("r_vat", Fmt.Qty(sale.VatPercent)), Fmt.Money(sign * sale.Vat)).Small().LeftToRight());
                m.Totals[m.Totals.Count - 1].NoGap = true;
                m.Totals.Add(ReceiptRow.Text("vat_note", w.T("r_vat_incl")).Small());
            }
            decimal saved = sale.PromoSaving;
            // Promo savings and points payments are left off reversals.
            if (!reversal && saved > 0m)
                m.Totals.Add(ReceiptRow.Pair("promo_saving", w.T("rcp_saved"), Fmt.Money(saved)).Small().LeftToRight());
            // After points pay part of the bill, the remaining due prints big as the amount
            // actually owed.
            if (sale.PointsPaid != 0m && !reversal)
            {
                m.Totals.Add(ReceiptRow.Pair("points_paid", w.T("rcp_points_paid", sale.PointsRedeemed), "-" + Fmt.Money(Math.Abs(sale.PointsPaid))).LeftToRight());
                m.Totals.Add(ReceiptRow.Pair("due", w.T("rcp_due"), Cur(Fmt.Money(sale.Due), cur)).Big().LeftToRight());
            }
        }

        static void Tender(ReceiptModel m, Sale sale, ReceiptOptions opts, bool reversal, ReceiptWords w)
        {
            ReceiptPart part = opts.Part;
            // A split-bill part prints only its own figures and returns before the normal tender
            // rows.
            if (part != null)
            {
                // A part of a split bill: what this part came to, how it was paid, and what the
                // bill still wants.
                m.Totals.Add(ReceiptRow.Rule());
                m.Totals.Add(ReceiptRow.Pair("part_amount", w.T("rcp_part", part.No, part.Of), Fmt.Money(part.Amount)).Big().LeftToRight());
                // The tendered amount falls back to the part's amount when nothing paid is
                // recorded, so change appears only when Paid exceeds Amount.
                m.Totals.Add(ReceiptRow.Pair("tender", TenderWord(part.Tender, w), Fmt.Money(part.Paid > 0m ? part.Paid : part.Amount)).LeftToRight());
                if (part.Paid > part.Amount)
                    m.Totals.Add(ReceiptRow.Pair("change", w.T("r_change"), Fmt.Money(part.Paid - part.Amount)).LeftToRight());
                if (part.PaidBefore != 0m)
                    m.Totals.Add(ReceiptRow.Pair("part_before", w.T("rcp_paid_before"), Fmt.Money(part.PaidBefore)).Small().LeftToRight());
                // What the bill still wants after this part. For example, Due 300, PaidBefore 100
                // and Amount 120 leave 80. A result of zero or less prints no row.
                decimal left = sale.Due - part.PaidBefore - part.Amount;
                if (left > 0m)
                    m.Totals.Add(ReceiptRow.Pair("part_left", w.T("rcp_left"), Fmt.Money(left)).LeftToRight());
                return;
            }
            // Reversals add no tender rows here. Build adds the payment lines afterwards unless
            // the reversal is a VOID.
            if (reversal)
            {
                // A return pays back the way the records say; the payment lines follow.
                return;
            }
            decimal due = sale.Due;
            // Card and credit show the due amount as tendered. Any unlisted tender is treated as
            // cash.
            switch (sale.Tender)
            {
                case "CARD":
                    m.Totals.Add(ReceiptRow.Pair("tender", w.T("tender_card"), Fmt.Money(due)).LeftToRight());
                    break;
                case "CREDIT":
                    m.Totals.Add(ReceiptRow.Pair("tender", w.T("credit_pay"), Fmt.Money(due)).LeftToRight());
                    if (sale.CreditBalance != 0m)
                        m.Totals.Add(ReceiptRow.Pair("balance", w.T("inv_balance"), Fmt.Money(sale.CreditBalance)).LeftToRight());
                    break;
                case "SPLIT":
                    if (sale.PaidCash != 0m) m.Totals.Add(ReceiptRow.Pair("tender_cash", w.T("cash_part"), Fmt.Money(sale.PaidCash)).LeftToRight());
                    if (sale.PaidCard != 0m) m.Totals.Add(ReceiptRow.Pair("tender_card", w.T("tender_card"), Fmt.Money(sale.PaidCard)).LeftToRight());
                    decimal splitPaid = sale.PaidCash + sale.PaidCard;
                    // Change prints only when the recorded Paid exceeds both the cash-plus-card
                    // split and the due, and it is then computed against the due.
                    if (sale.Paid > splitPaid && sale.Paid > due)
                        m.Totals.Add(ReceiptRow.Pair("change", w.T("r_change"), Fmt.Money(sale.Paid - due)).LeftToRight());
                    break;
                default:
                    // With no recorded payment the cash tendered equals the due. For example, due
                    // 95 and paid 100 print 100 with change 5.
                    decimal paid = sale.Paid > 0m ? sale.Paid : due;
                    m.Totals.Add(ReceiptRow.Pair("tender", w.T("cash_part"), Fmt.Money(paid)).LeftToRight());
                    if (paid > due) m.Totals.Add(ReceiptRow.Pair("change", w.T("r_change"), Fmt.Money(paid - due)).Big().LeftToRight());
                    break;
            }
        }

        static string TenderWord(string tender, ReceiptWords w)
        {
            // Any tender other than "CARD" gets the cash word.
            return tender == "CARD" ? w.T("tender_card") : w.T("cash_part");
        }

        static void Points(ReceiptModel m, Sale sale, ReceiptWords w)
        {
            // Points earned print whenever non-zero. The balance prints only for a sale with a
            // customer and points.
            if (sale.PointsEarned != 0)
                m.Totals.Add(ReceiptRow.Pair("points_earned", w.T("rcp_points_earned"), sale.PointsEarned.ToString(CultureInfo.InvariantCulture)).Small().LeftToRight());
            if (sale.HasPoints && !Fmt.IsBlank(sale.CustomerId))
                m.Totals.Add(ReceiptRow.Pair("points_balance", w.T("rcp_points_balance"), sale.PointsBalance.ToString(CultureInfo.InvariantCulture)).Small().LeftToRight());
        }

        static string Currency(ReceiptShop shop, ReceiptWords w)
        {
            // The shop's own currency wins. Otherwise the host country's symbol in the receipt
            // language is used, and any failure there yields an empty currency.
            string c = (shop.Currency ?? "").Trim();
            if (c.Length > 0) return c;
            try { if (Host.Country != null) return Host.Country.CurrencySymbolIn(w.Lang) ?? ""; }
            catch (Exception) { }
            return "";
        }

        static string Cur(string amount, string cur)
        {
            // With no currency the amount stands alone. Otherwise the symbol follows the amount
            // after one space.
            return cur.Length == 0 ? amount : amount + " " + cur;
        }

        /// <summary>A number or code held left to right inside Arabic text.</summary>
        static string Ltr(string s, ReceiptWords w)
        {
            // Wrapping happens only in right-to-left receipts. Left-to-right text is returned
            // unchanged.
            return w.Rtl ? Fmt.Ltr(s) : s;
        }

        static List<string> LinesOf(string text)
        {
            List<string> lines = new List<string>();
            // Carriage returns are dropped before splitting on line feeds, and every line is
            // trimmed with blank lines removed. For example, "a\r\n\n b " gives "a" and "b".
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
                if (raw.Trim().Length > 0) lines.Add(raw.Trim());
            return lines;
        }
    }
}
