/*
 * Turns a built journal into a file for the owner's bookkeeping software. File first expands the
 * journal with Rows, which maps each voucher line's bucket through the AccMap to an account and
 * picks the ledger name and contact shown. A per-format writer (Plain, Zoho, Qbo, Xero or Tally)
 * then renders the rows as text, encoded as UTF-8 with a byte order mark except for Tally's XML.
 * The xlsx path builds the plain table with a title row and converts those CSV bytes to a
 * workbook. NeedsFormats and Capability tell callers which licence capability gates each format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;

namespace ZalteRio
{
    /// <summary>The journal as the owner's books take it in: a spreadsheet (xlsx), a plain CSV journal, or the
    /// import file of Tally (XML vouchers), Zoho Books, QuickBooks Online or Xero (manual journal CSVs).
    /// The spreadsheet and the CSV come with the accounting export; the others need the formats licence.</summary>
    public static class AccExport
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static readonly string[] Formats = { "xlsx", "csv", "tally", "zoho", "qbo", "xero" };

        /// <summary>A format only the accounting-formats licence opens.</summary>
        public static bool NeedsFormats(string format)
        {
            // Anything but these two, including null or an unknown name, reports as needing
            // acc_formats, while File writes such a name through its xlsx branch.
            return format != "xlsx" && format != "csv";
        }

        /// <summary>The licence capability that opens a format.</summary>
        public static string Capability(string format)
        {
            return NeedsFormats(format) ? "acc_formats" : "acc_export";
        }

        /// <summary>A voucher kind as shown ("acc_kind_" + kind, the kind itself when there is no text for it).</summary>
        public static string KindName(string kind, string locale)
        {
            // A lookup that comes back equal to its own key is taken as having no text, so the raw
            // kind is shown instead.
            string key = "acc_kind_" + (kind ?? "");
            string t = L.GetIn(key, locale);
            return t == key ? (kind ?? "") : t;
        }

        /// <summary>
        /// The buckets whose lines name a customer, supplier or staff member, so Tally can book
        /// them to that party's own ledger.
        /// </summary>
        static bool PartyLedger(string bucket)
        {
            return bucket == "receivable" || bucket == "payable" || bucket == "staff" || bucket == "deposits";
        }

        /// <summary>Every line of the journal with the account it goes to. With parties named, the line carries its
        /// customer/supplier/staff as the contact (in Tally, which keeps a ledger per party, as the ledger).</summary>
        public static List<AccRow> Rows(AccJournal j, AccMap map)
        {
            List<AccRow> rows = new List<AccRow>();
            if (j == null) return rows;
            // A null map behaves as a default map, so every bucket still gets an account from
            // map.Account.
            map = map ?? new AccMap();
            foreach (AccVoucher v in j.Vouchers)
                foreach (AccVoucher.Entry e in v.Lines)
                {
                    AccRow r = new AccRow();
                    r.Voucher = v;
                    r.Line = e;
                    r.Account = map.Account(e.Bucket);
                    r.Contact = map.Parties ? (e.Party ?? "") : "";
                    // In Tally a party line goes to the party's ledger unless the owner set an
                    // account of their own for that bucket. For example, a receivable line for
                    // customer X goes to ledger X, but if Own holds "receivable" it goes to the
                    // mapped account's name.
                    r.Ledger = map.Software == "tally" && r.Contact.Length > 0 && PartyLedger(e.Bucket) && !map.Own.ContainsKey(e.Bucket)
                        ? r.Contact : r.Account.Name;
                    rows.Add(r);
                }
            return rows;
        }

        static string M(long minor)
        {
            // Formats in invariant culture with at least two and at most four decimals, so a dot
            // always separates the fraction.
            return Money.FromMinor(minor).ToString("0.00##", Inv);
        }

        static void Line(StringBuilder sb, params string[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Every cell goes through DeliveryDue.Quote, and each row ends with CRLF.
                sb.Append(DeliveryDue.Quote(cells[i]));
            }
            sb.Append("\r\n");
        }

        /// <summary>UTF-8 with a byte order mark, so a spreadsheet opens Arabic text right.</summary>
        static byte[] Utf8Bom(string s)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(s ?? "");
            byte[] all = new byte[body.Length + 3];
            // EF BB BF is the UTF-8 byte order mark, written ahead of the body.
            all[0] = 0xEF; all[1] = 0xBB; all[2] = 0xBF;
            Buffer.BlockCopy(body, 0, all, 3, body.Length);
            return all;
        }

        /// <summary>The file for a format: the journal, mapped, with the shop's name, tax number and currency where
        /// the format has room for them.</summary>
        public static AccFile File(string format, AccJournal j, AccMap map, AccShop shop, string locale)
        {
            // Unlike Rows, which returns an empty list for a null journal, a file needs a journal.
            if (j == null) throw new ArgumentNullException("j");
            map = map ?? new AccMap();
            shop = shop ?? new AccShop();
            // Both ends of the range go into the file name as yyyyMMdd joined by a dash.
            string range = j.From.ToString("yyyyMMdd", Inv) + "-" + j.To.ToString("yyyyMMdd", Inv);
            List<AccRow> rows = Rows(j, map);
            AccFile f = new AccFile();
            switch (format)
            {
                case "csv":
                    f.Name = "journal-" + range + ".csv";
                    f.Bytes = Utf8Bom(Plain(rows, locale, null));
                    break;
                case "tally":
                    f.Name = "journal-tally-" + range + ".xml";
                    // Tally's XML is written as UTF-8 without a byte order mark.
                    f.Bytes = new UTF8Encoding(false).GetBytes(Tally(j, rows, map, shop));
                    break;
                case "zoho":
                    f.Name = "journal-zoho-" + range + ".csv";
                    f.Bytes = Utf8Bom(Zoho(rows, shop));
                    break;
                case "qbo":
                    f.Name = "journal-quickbooks-" + range + ".csv";
                    f.Bytes = Utf8Bom(Qbo(rows));
                    break;
                case "xero":
                    f.Name = "journal-xero-" + range + ".csv";
                    f.Bytes = Utf8Bom(Xero(rows, map));
                    break;
                // Reached for "xlsx" and also for any format not named above.
                default:
                    f.Name = "journal-" + range + ".xlsx";
                    // The title is the shop name, then the tax label and number when a number is
                    // set, the date range, and the currency when one is set.
                    string head = (shop.Name ?? "") + (Fmt.IsBlank(shop.TaxNumber) ? "" : " - " + shop.TaxLabel + " " + shop.TaxNumber)
                                + " - " + Fmt.Date(j.From) + " .. " + Fmt.Date(j.To) + (Fmt.IsBlank(shop.Currency) ? "" : " - " + shop.Currency);
                    // The final flag is true when the locale starts with "ar", compared without
                    // regard to case.
                    f.Bytes = CsvFormatExport.Convert(Utf8Bom(Plain(rows, locale, head)), f.Name, "xlsx",
                                                      (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase));
                    break;
            }
            return f;
        }

        /// <summary>The journal as a plain table: date, voucher, type, account code, account, contact, debit, credit, note.</summary>
        static string Plain(List<AccRow> rows, string locale, string title)
        {
            StringBuilder sb = new StringBuilder();
            // Only the xlsx path passes a title, so the CSV journal starts straight at the header
            // row.
            if (!Fmt.IsBlank(title)) Line(sb, title);
            Line(sb, "Date", "Voucher", "Type", "Account code", "Account", "Contact", "Debit", "Credit", "Note");
            foreach (AccRow r in rows)
                Line(sb, r.Voucher.Day.ToString("yyyy-MM-dd", Inv), r.Voucher.Number, KindName(r.Voucher.Kind, locale),
                     r.Account.Code, r.Ledger, r.Contact, r.Line.Debit == 0 ? "" : M(r.Line.Debit),
                     r.Line.Credit == 0 ? "" : M(r.Line.Credit), r.Voucher.Memo);
            return sb.ToString();
        }

        /// <summary>Zoho Books manual journals import.</summary>
        static string Zoho(List<AccRow> rows, AccShop shop)
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "Journal Date", "Reference Number", "Notes", "Account", "Description", "Contact Name", "Debit", "Credit", "Currency");
            foreach (AccRow r in rows)
                Line(sb, r.Voucher.Day.ToString("yyyy-MM-dd", Inv), r.Voucher.Number, r.Voucher.Kind, r.Ledger, r.Voucher.Memo,
                     r.Contact, r.Line.Debit == 0 ? "" : M(r.Line.Debit), r.Line.Credit == 0 ? "" : M(r.Line.Credit), shop.Currency);
            return sb.ToString();
        }

        /// <summary>QuickBooks Online journal entries import.</summary>
        static string Qbo(List<AccRow> rows)
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "JournalNo", "JournalDate", "AccountName", "Debits", "Credits", "Description", "Name");
            foreach (AccRow r in rows)
                Line(sb, r.Voucher.Number, r.Voucher.Day.ToString("yyyy-MM-dd", Inv), r.Ledger,
                     r.Line.Debit == 0 ? "" : M(r.Line.Debit), r.Line.Credit == 0 ? "" : M(r.Line.Credit),
                     Fmt.IsBlank(r.Voucher.Memo) ? r.Voucher.Kind : r.Voucher.Memo, r.Contact);
            return sb.ToString();
        }

        /// <summary>Xero manual journal import: a debit is a positive amount, a credit a negative one; lines go by
        /// account code (the name when the account has no code).</summary>
        static string Xero(List<AccRow> rows, AccMap map)
        {
            StringBuilder sb = new StringBuilder();
            Line(sb, "*Narration", "*Date", "Description", "*AccountCode", "*TaxRate", "*Amount");
            foreach (AccRow r in rows)
            {
                // Nets each line to one signed amount: a debit of 500 gives 500 and a credit of
                // 300 gives -300. A line whose net is zero is skipped.
                long amount = r.Line.Debit - r.Line.Credit;
                if (amount == 0) continue;
                Line(sb, r.Voucher.Number + " " + r.Voucher.Kind, r.Voucher.Day.ToString("dd/MM/yyyy", Inv),
                     ((r.Contact.Length > 0 ? r.Contact + " " : "") + r.Voucher.Memo).Trim(),
                     r.Account.Code.Length > 0 ? r.Account.Code : r.Account.Name, map.XeroTax, M(amount));
            }
            return sb.ToString();
        }

        static string X(string s)
        {
            // Escapes text for XML elements and attributes, and turns null into an empty string.
            return SecurityElement.Escape(s ?? "") ?? "";
        }

        static string TallyType(string kind, bool journal)
        {
            // With the map's TallyJournal set, every voucher is imported as a Journal, whatever
            // its kind.
            if (journal) return "Journal";
            switch (kind)
            {
                case "sale": return "Sales";
                case "return": case "void": return "Credit Note";
                case "credit_pay": return "Receipt";
                case "expense": case "supplier_pay": case "staff": return "Payment";
                case "payable": return "Purchase";
                case "supplier_credit": return "Debit Note";
                default: return "Journal";
            }
        }

        /// <summary>Tally's XML import: one voucher each, debits as negative deemed-positive amounts.</summary>
        static string Tally(AccJournal j, List<AccRow> rows, AccMap map, AccShop shop)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<ENVELOPE>\r\n<HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER>\r\n<BODY>\r\n<IMPORTDATA>\r\n");
            sb.Append("<REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME>");
            if (!Fmt.IsBlank(shop.Name)) sb.Append("<STATICVARIABLES><SVCURRENTCOMPANY>").Append(X(shop.Name)).Append("</SVCURRENTCOMPANY></STATICVARIABLES>");
            sb.Append("</REQUESTDESC>\r\n<REQUESTDATA>\r\n");
            // Rows lists each voucher's lines together, so a change of voucher reference marks
            // where one voucher ends and the next begins.
            AccVoucher current = null;
            foreach (AccRow r in rows)
            {
                if (r.Voucher != current)
                {
                    // Closes the previous voucher before opening the next one.
                    if (current != null) sb.Append("</VOUCHER>\r\n</TALLYMESSAGE>\r\n");
                    current = r.Voucher;
                    string type = TallyType(current.Kind, map.TallyJournal);
                    sb.Append("<TALLYMESSAGE xmlns:UDF=\"TallyUDF\">\r\n<VOUCHER VCHTYPE=\"").Append(X(type)).Append("\" ACTION=\"Create\">\r\n");
                    sb.Append("<DATE>").Append(current.Day.ToString("yyyyMMdd", Inv)).Append("</DATE>\r\n");
                    sb.Append("<VOUCHERTYPENAME>").Append(X(type)).Append("</VOUCHERTYPENAME>\r\n");
                    sb.Append("<VOUCHERNUMBER>").Append(X(current.Number)).Append("</VOUCHERNUMBER>\r\n");
                    if (!Fmt.IsBlank(current.Party)) sb.Append("<PARTYLEDGERNAME>").Append(X(current.Party)).Append("</PARTYLEDGERNAME>\r\n");
                    // Without a memo, the narration falls back to the kind.
                    sb.Append("<NARRATION>").Append(X(Fmt.IsBlank(current.Memo) ? current.Kind : current.Memo)).Append("</NARRATION>\r\n");
                }
                // A line counts as a debit whenever its debit is nonzero; only then is its credit
                // used.
                bool debit = r.Line.Debit != 0;
                long amount = debit ? r.Line.Debit : r.Line.Credit;
                // A debit of 12.50 is written as ISDEEMEDPOSITIVE Yes with AMOUNT -12.50, and a
                // credit of 12.50 as No with 12.50.
                sb.Append("<ALLLEDGERENTRIES.LIST><LEDGERNAME>").Append(X(r.Ledger)).Append("</LEDGERNAME><ISDEEMEDPOSITIVE>")
                  .Append(debit ? "Yes" : "No").Append("</ISDEEMEDPOSITIVE><AMOUNT>").Append(debit ? "-" + M(amount) : M(amount))
                  .Append("</AMOUNT></ALLLEDGERENTRIES.LIST>\r\n");
            }
            // Closes the last voucher. An empty journal still yields a complete envelope, just
            // with no vouchers in it.
            if (current != null) sb.Append("</VOUCHER>\r\n</TALLYMESSAGE>\r\n");
            sb.Append("</REQUESTDATA>\r\n</IMPORTDATA>\r\n</BODY>\r\n</ENVELOPE>\r\n");
            return sb.ToString();
        }
    }
}
