/*
 * Turns a workbook into an import session, then into a checked result. Start, or Restart after the
 * owner changes the sheet, header row or kind, scores rows with FindHeader, and Build then lays
 * out one column per cell position. Build maps each column from its header through FieldFor, else
 * from its values, and puts back a saved mapping for a known layout. Check walks DataRows and
 * copies each mapped cell into a record. It drops unreadable rows and passes the rest to the
 * checker for the kind; the checkers share hash sets, so a later row can spot a repeat of an
 * earlier one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The import's reading and checking. Start finds the sheet and the header row (the row of
    /// the first thirty whose cells name the most fields), what the file holds when the owner
    /// left that to it, and the field of each column (from its header in English, Arabic or the
    /// till's language, else from its values: a column of 8-14 digit codes is a barcode, of phone
    /// numbers a phone); a layout imported before comes back as it was mapped. Check reads every
    /// row against the shop's records and lists what it finds.
    /// </summary>
    public static class ImpEngine
    {
        public static ImpSession Start(ImpBook book, string kind, ImpContext ctx)
        {
            // A null book or one with no sheets fails with the same error as a book whose sheets
            // are all empty.
            if (book == null || book.Sheets.Count == 0) throw new ImpFileException("imp_e_empty");
            int bestSheet = -1, bestRow = -1, bestScore = 0;
            // With no kind given, every kind in ImpKinds.All is scored on every sheet; "products"
            // stands only if nothing scores above zero.
            string bestKind = Fmt.IsBlank(kind) ? "products" : kind;
            for (int s = 0; s < book.Sheets.Count; s++)
            {
                foreach (string k in Fmt.IsBlank(kind) ? ImpKinds.All : new[] { kind })
                {
                    int score;
                    // FindHeader gives the best row of this sheet for kind k and its score; for
                    // example, a products row of Name, Barcode and Price scores 3+2+2 = 7.
                    int row = FindHeader(book.Sheets[s].Rows, k, ctx, out score);
                    // A tie keeps the earlier sheet and, for the same sheet, the earlier kind.
                    if (score > bestScore) { bestScore = score; bestSheet = s; bestRow = row; bestKind = k; }
                }
            }
            // bestScore starts at 0, so bestSheet stays -1 only when no row of any sheet named a
            // single field; the first sheet holding any rows is then used.
            if (bestSheet < 0)
                for (int s = 0; s < book.Sheets.Count; s++) if (book.Sheets[s].Rows.Count > 0) { bestSheet = s; break; }
            if (bestSheet < 0) throw new ImpFileException("imp_e_empty");
            // A sheet whose headers say nothing known is read with its first row as the header.
            return Build(book, bestSheet, Math.Max(0, bestRow), bestKind, ctx);
        }

        /// <summary>The session again after the owner changed the sheet, the header row (-1: find
        /// it again) or the kind.</summary>
        public static ImpSession Restart(ImpBook book, int sheet, int headerRow, string kind, ImpContext ctx)
        {
            if (book == null || book.Sheets.Count == 0) throw new ImpFileException("imp_e_empty");
            // An out-of-range sheet is clamped rather than rejected: asking for sheet 5 of a
            // two-sheet book gives sheet 1, and -3 gives sheet 0.
            sheet = Math.Max(0, Math.Min(sheet, book.Sheets.Count - 1));
            // A kind not in ImpKinds.All falls back to "products" instead of failing.
            string k = Array.IndexOf(ImpKinds.All, kind) >= 0 ? kind : "products";
            if (headerRow < 0)
            {
                int score;
                // FindHeader returns -1 when no row names a field; Math.Max turns that into row 0,
                // the same fallback Start uses.
                headerRow = Math.Max(0, FindHeader(book.Sheets[sheet].Rows, k, ctx, out score));
            }
            else if (headerRow >= book.Sheets[sheet].Rows.Count) headerRow = Math.Max(0, book.Sheets[sheet].Rows.Count - 1);
            return Build(book, sheet, headerRow, k, ctx);
        }

        /// <summary>The rows under the header, each with its row number in the file (1-based).</summary>
        public static IEnumerable<KeyValuePair<int, string[]>> DataRows(ImpBook book, ImpSession s)
        {
            // A session that points at a missing sheet yields no rows, so Check reports "no_rows"
            // instead of throwing.
            if (book == null || s == null || s.Sheet < 0 || s.Sheet >= book.Sheets.Count) yield break;
            List<string[]> rows = book.Sheets[s.Sheet].Rows;
            // Row numbers are 1-based: with the header at index 0, data starts at index 1 and is
            // reported as row 2. A null row comes back as an empty array.
            for (int r = Math.Max(0, s.HeaderRow + 1); r < rows.Count; r++)
                yield return new KeyValuePair<int, string[]>(r + 1, rows[r] ?? new string[0]);
        }

        // ------------------------------------------------------------ layout

        static string HeaderKey(string h)
        {
            // Every character that is not a letter, digit or space becomes a space, so
            // "Sell-Price" and "Sell Price" give the same string before ProductIO.Norm. Headers
            // and candidate labels both pass through this, so they compare alike.
            StringBuilder sb = new StringBuilder();
            foreach (char c in ImpText.Tidy(h))
                sb.Append(char.IsLetterOrDigit(c) || c == ' ' ? c : ' ');
            return ProductIO.Norm(sb.ToString());
        }

        /// <summary>The field a header names for the kind; null for none.</summary>
        static ImpField FieldFor(string header, string kind, ImpContext ctx, HashSet<string> taken)
        {
            string h = HeaderKey(header);
            if (h.Length == 0) return null;
            // Without a context, the till's language is taken as English, so only the key, English
            // and Arabic labels and the word lists can match.
            string locale = ctx != null ? ctx.Locale : "en";
            foreach (ImpField f in ImpKinds.Fields(kind))
            {
                // Fields already claimed by an earlier column are passed over, so a field maps to
                // at most one column; the leftmost column naming it wins.
                if (taken != null && taken.Contains(f.Key)) continue;
                // Fields are tried in ImpKinds order and the first match returns, so a header
                // matching words of two fields goes to the one listed first.
                if (h == HeaderKey(f.Key) || h == HeaderKey(ImpKinds.Label(kind, f.Key, "en")) || h == HeaderKey(ImpKinds.Label(kind, f.Key, "ar"))
                    || h == HeaderKey(ImpKinds.Label(kind, f.Key, locale))) return f;
                foreach (string w in f.Words) if (h == HeaderKey(w)) return f;
            }
            return null;
        }

        static int FindHeader(List<string[]> rows, string kind, ImpContext ctx, out int score)
        {
            score = 0;
            int best = -1;
            // Only the first 30 rows are scored, and null or empty rows are passed over.
            for (int r = 0; r < rows.Count && r < 30; r++)
            {
                string[] row = rows[r];
                if (row == null || row.Length == 0) continue;
                HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
                int s = 0;
                foreach (string c in row)
                {
                    ImpField f = FieldFor(c, kind, ctx, taken);
                    if (f == null) continue;
                    taken.Add(f.Key);
                    // A required field weighs 3 and any other 2, so a row naming the required
                    // field beats an equally long row that misses it.
                    s += f.Required ? 3 : 2;
                }
                // Strictly greater, so on a tie the earlier row stays the header.
                if (s > score) { score = s; best = r; }
            }
            return best;
        }

        static ImpSession Build(ImpBook book, int sheet, int headerRow, string kind, ImpContext ctx)
        {
            List<string[]> rows = book.Sheets[sheet].Rows;
            ImpSession s = new ImpSession { Kind = kind, Sheet = sheet, HeaderRow = headerRow };
            // The opening date defaults to the context's day, or to the machine's day when no
            // context is given.
            s.Options.OpeningDate = ctx != null ? ctx.Today.Date : DateTime.Today;
            int width = 0;
            // Width is the longest row among the header and the 200 rows below it; cells past that
            // width in later rows get no column.
            for (int r = Math.Max(0, headerRow); r < rows.Count && r < headerRow + 201; r++)
                if (rows[r] != null) width = Math.Max(width, rows[r].Length);
            // A header row shorter than the width leaves the extra columns with an empty header,
            // and FieldFor maps nothing from those.
            string[] head = headerRow >= 0 && headerRow < rows.Count ? rows[headerRow] ?? new string[0] : new string[0];
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            List<string> headers = new List<string>();
            for (int i = 0; i < width; i++)
            {
                ImpColumn c = new ImpColumn { Index = i, Header = i < head.Length ? ImpText.Tidy(head[i]) : "" };
                headers.Add(c.Header);
                // Samples are the first three non-blank values under the header, each cut to 24
                // characters plus an ellipsis.
                for (int r = headerRow + 1; r < rows.Count && c.Samples.Count < 3; r++)
                {
                    string[] row = rows[r];
                    if (row != null && i < row.Length && ImpText.Tidy(row[i]).Length > 0)
                    {
                        string v = ImpText.Tidy(row[i]);
                        c.Samples.Add(v.Length > 24 ? v.Substring(0, 24) + "…" : v);
                    }
                }
                // The taken set is shared across columns, so a second column with the same header
                // as an earlier one stays unmapped.
                ImpField f = FieldFor(c.Header, kind, ctx, taken);
                if (f != null) { c.Field = f.Key; taken.Add(f.Key); }
                s.Columns.Add(c);
            }
            // Columns no header named: a column of product codes or of phone numbers says what it is.
            foreach (ImpColumn c in s.Columns)
            {
                // Only columns that their header left unmapped are guessed from their values.
                if (c.Field.Length > 0) continue;
                string byValues = FromValues(rows, headerRow, c.Index, kind, ctx);
                // taken.Add fails when the field is already mapped, whether by a header or by an
                // earlier value guess, so no field is mapped twice. The ":values" suffix records
                // how it was found, and BaseKey removes it.
                if (byValues != null && taken.Add(byValues)) c.Field = byValues + ":values";
            }
            // The profile id depends on the kind and the tidied header texts, so the same layout
            // imported again finds its stored mapping.
            s.ProfileId = ImpProfiles.IdOf(kind, headers);
            ImpProfiles.Profile saved = ImpProfiles.Get(s.ProfileId);
            // A stored mapping applies only when its length equals the current column count;
            // otherwise the automatic mapping stays.
            if (saved != null && saved.Map.Length == s.Columns.Count) s.SetMapping(saved.Map);
            return s;
        }

        static string FromValues(List<string[]> rows, int headerRow, int col, string kind, ImpContext ctx)
        {
            // seen counts non-blank values; codes and phones count those that pass each test.
            int seen = 0, codes = 0, phones = 0;
            // At most 30 non-blank values below the header are examined; blank cells and short
            // rows are not counted.
            for (int r = headerRow + 1; r < rows.Count && seen < 30; r++)
            {
                string[] row = rows[r];
                if (row == null || col >= row.Length) continue;
                string v = ImpText.Digits(ImpText.Tidy(row[col]));
                if (v.Length == 0) continue;
                seen++;
                // Only 8 digits or 12 to 14 digits count as a code; a 10-digit value does not.
                if (AllDigits(v) && (v.Length == 8 || (v.Length >= 12 && v.Length <= 14))) codes++;
                if (IsPhone(v, ctx)) phones++;
            }
            // Fewer than two values is too little to guess from.
            if (seen < 2) return null;
            // Every examined value must qualify, so one stray value keeps the column unmapped.
            // Barcodes are guessed only for products and stock, phones only for customers and
            // suppliers.
            if ((kind == "products" || kind == "stock") && codes == seen) return "barcode";
            if ((kind == "customers" || kind == "suppliers") && phones == seen) return "phone";
            return null;
        }

        static bool AllDigits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        static bool IsPhone(string v, ImpContext ctx)
        {
            string d = PhoneRules.Digits(v);
            // Between 7 and 15 digits are needed.
            if (d.Length < 7 || d.Length > 15) return false;
            // Only digits, plus, space, hyphen and parentheses may appear.
            foreach (char c in v) if (!(char.IsDigit(c) || c == '+' || c == ' ' || c == '-' || c == '(' || c == ')')) return false;
            return true;
        }

        // ------------------------------------------------------------ the check

        public static ImpResult Check(ImpBook book, ImpSession s, ImpExisting existing, ImpContext ctx)
        {
            ImpResult r = new ImpResult();
            // Null input gives a result blocked as "no_rows" rather than an exception.
            if (book == null || s == null) { r.Blocker = "no_rows"; return r; }
            existing = existing ?? new ImpExisting();
            ctx = ctx ?? new ImpContext();
            // The first required field, in ImpKinds order, that has no column blocks the whole
            // check; its label is given in the till's language.
            foreach (ImpField f in ImpKinds.Fields(s.Kind))
                if (f.Required && s.ColumnOf(f.Key) < 0)
                {
                    r.Blocker = "need_field";
                    r.BlockerArgs = new object[] { ImpKinds.Label(s.Kind, f.Key, ctx.Locale) };
                    return r;
                }
            // A stock row can only be matched to a product by barcode or name, so at least one of
            // the two must be mapped.
            if (s.Kind == "stock" && s.ColumnOf("barcode") < 0 && s.ColumnOf("name") < 0)
            {
                r.Blocker = "need_key";
                r.BlockerArgs = new object[] { ImpKinds.Label("stock", "barcode", ctx.Locale), ImpKinds.Label("stock", "name", ctx.Locale) };
                return r;
            }
            // A file already imported before gets one warning at row 0, which stands for the file
            // as a whole.
            if (!Fmt.IsBlank(ctx.DuplicateOf)) r.Issues.Add(new ImpIssue(0, "", "warn", "imp_w_again", ctx.DuplicateOf));

            // seenKeys holds barcodes, phones and supplier names from earlier rows, without regard
            // to case. Each is prefixed ("b:", "p:", "n:") so different key types never collide.
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // seenRecords holds existing records already matched by an earlier row, so two rows
            // cannot both update one record.
            HashSet<object> seenRecords = new HashSet<object>();
            HashSet<string> newCats = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> cats = new HashSet<string>(StringComparer.Ordinal);
            // Categories the shop already uses; a product row adding any other category counts
            // toward Masters.
            foreach (Product p in existing.Products) if (p != null && !Fmt.IsBlank(p.Category)) cats.Add(p.Category);
            int rows = 0;
            foreach (KeyValuePair<int, string[]> kv in DataRows(book, s))
            {
                // Blank rows are not counted, so a sheet of only blank rows is blocked as
                // "no_rows".
                if (ImpReader.IsBlank(kv.Value)) continue;
                rows++;
                ImpResult.Record rec = new ImpResult.Record { Row = kv.Key };
                foreach (ImpColumn c in s.Columns)
                {
                    string k = ImpKinds.BaseKey(c.Field);
                    // The first column mapped to a key fills it; unmapped columns have an empty
                    // base key and are passed over.
                    if (k.Length == 0 || rec.Values.ContainsKey(k)) continue;
                    // A row shorter than the column gives an empty value, which the checkers treat
                    // as absent.
                    rec.Values[k] = c.Index < kv.Value.Length ? ImpText.Tidy(kv.Value[c.Index]) : "";
                }
                // A row with any unreadable value is counted as skipped and never reaches the
                // checker for its kind.
                if (!Readable(rec, s, r, ctx)) { r.Skipped++; continue; }
                bool keep;
                switch (s.Kind)
                {
                    case "customers": keep = CheckCustomer(rec, s, existing, r, ctx, seenKeys, seenRecords); break;
                    case "suppliers": keep = CheckSupplier(rec, s, existing, r, seenKeys, seenRecords); break;
                    case "stock": keep = CheckStock(rec, s, existing, r, seenRecords); break;
                    // The default branch handles products and any kind not named above.
                    default: keep = CheckProduct(rec, s, existing, r, ctx, seenKeys, seenRecords, cats, newCats); break;
                }
                if (!keep) { r.Skipped++; continue; }
                r.Records.Add(rec);
                // Any kept record whose action is not "add" is counted as an update.
                if (rec.Action == "add") r.Add++; else r.Update++;
            }
            // Masters counts records that will also create a balance entry or a new category: 2
            // balance moves and 3 new categories give 5.
            r.Masters = r.Balances + newCats.Count;
            // "no_rows" means there was nothing to read; "nothing" means every row was skipped,
            // and carries the skipped count.
            if (rows == 0) r.Blocker = "no_rows";
            else if (r.Records.Count == 0) { r.Blocker = "nothing"; r.BlockerArgs = new object[] { r.Skipped }; }
            return r;
        }

        /// <summary>Every value of the row reads as its field's type; else an error per cell and false.</summary>
        static bool Readable(ImpResult.Record rec, ImpSession s, ImpResult r, ImpContext ctx)
        {
            bool ok = true;
            foreach (ImpColumn c in s.Columns)
            {
                // ImpKinds.Field strips the ":values" mark; unmapped columns give null.
                ImpField f = ImpKinds.Field(s.Kind, c.Field);
                if (f == null) continue;
                string v = rec.Get(f.Key);
                // Empty values pass here; whether a required value may be missing is decided by
                // each checker.
                if (v.Length == 0) continue;
                // Issues name the column by its header, else by its 1-based position, such as "#3"
                // for the third column.
                string col = c.Header.Length > 0 ? c.Header : "#" + (c.Index + 1);
                decimal d;
                DateTime t;
                switch (f.Type)
                {
                    case "money":
                    case "qty":
                        // Money and quantity values must parse as numbers. Negative money is an
                        // error except for balance, which may be negative; a negative quantity
                        // passes here.
                        if (!ImpText.Number(v, out d)) { r.Issues.Add(new ImpIssue(rec.Row, col, "error", "imp_e_number", v)); ok = false; }
                        else if (d < 0m && f.Type == "money" && f.Key != "balance") { r.Issues.Add(new ImpIssue(rec.Row, col, "error", "imp_e_negative", v)); ok = false; }
                        break;
                    case "date":
                        if (!ImpText.Date(v, false, out t)) { r.Issues.Add(new ImpIssue(rec.Row, col, "error", "imp_e_date", v)); ok = false; }
                        break;
                    case "bool":
                        // Bool and phone doubts only warn and leave ok true, so the row is still
                        // kept.
                        if (!ImpText.YesNo(v).HasValue) r.Issues.Add(new ImpIssue(rec.Row, col, "warn", "imp_w_yes_no", v));
                        break;
                    case "phone":
                        if (PhoneRules.Digits(v).Length < 6) r.Issues.Add(new ImpIssue(rec.Row, col, "warn", "imp_w_phone", v));
                        break;
                }
            }
            return ok;
        }

        static decimal Num(ImpResult.Record rec, string key)
        {
            decimal d;
            // Blank or unparseable values count as 0. Rows reach the checkers only after Readable,
            // so an unparseable value here is always blank.
            return ImpText.Number(rec.Get(key), out d) ? d : 0m;
        }

        static string Head(ImpSession s, string key)
        {
            // The header of the first column mapped to the key, or "" when no column is.
            foreach (ImpColumn c in s.Columns)
                if (ImpKinds.BaseKey(c.Field) == key) return c.Header.Length > 0 ? c.Header : "#" + (c.Index + 1);
            return "";
        }

        static bool CheckProduct(ImpResult.Record rec, ImpSession s, ImpExisting x, ImpResult r, ImpContext ctx,
            HashSet<string> seenKeys, HashSet<object> seenRecords, HashSet<string> cats, HashSet<string> newCats)
        {
            string code = rec.Get("barcode");
            if (code.Length > 0)
            {
                // A barcode repeated in the file rejects the later row; the first stays.
                if (!seenKeys.Add("b:" + code)) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "barcode"), "error", "imp_e_dup_barcode", code)); return false; }
                // A 13-digit code whose last digit differs from BarcodeGen.CheckDigit only warns,
                // and the row is kept.
                if (AllDigits(code) && code.Length == 13 && BarcodeGen.CheckDigit(code) != code[12] - '0')
                    r.Issues.Add(new ImpIssue(rec.Row, Head(s, "barcode"), "warn", "imp_w_check_digit", code));
            }
            // Lookup is by barcode first, then by name. A row whose barcode matches nothing but
            // whose name does updates that product.
            Product p = x.ProductByBarcode(code);
            if (p == null && rec.Has("name")) p = x.ProductByName(rec.Get("name"));
            // With no match and no name there is nothing to create the product from.
            if (p == null && !rec.Has("name")) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "name"), "error", "imp_e_no_name")); return false; }
            // Two rows resolving to the same existing product, by barcode or by name, reject the
            // later one.
            if (p != null && !seenRecords.Add(p)) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "name"), "error", "imp_e_dup_row", p.Name)); return false; }
            if (code.Length > 0 && ctx.Catalog != null && rec.Has("name"))
            {
                CatalogItem it = null;
                // A catalog lookup that throws is logged and treated as no catalog entry; a name
                // that differs from the catalog only adds an info issue.
                try { it = ctx.Catalog(code); } catch (Exception e) { Store.Log(e); }
                if (it != null && !ProductIO.Same(it.Name, rec.Get("name")) && !ProductIO.Same(it.NameEn, rec.Get("name")))
                    r.Issues.Add(new ImpIssue(rec.Row, Head(s, "barcode"), "info", "imp_i_catalog", code, it.Name));
            }
            if (p != null)
            {
                // In "skip" mode an existing product is left alone; the row counts as skipped and
                // gets an info note.
                if (s.Options.Mode == "skip") { r.Issues.Add(new ImpIssue(rec.Row, "", "info", "imp_i_exists", p.Name)); return false; }
                rec.Action = "update";
                rec.Product = p;
            }
            else
            {
                rec.Action = "add";
                // A new product with no price, or a price of zero or less, is still added but
                // warned about.
                if (!rec.Has("price") || Num(rec, "price") <= 0m) r.Issues.Add(new ImpIssue(rec.Row, Head(s, "price"), "warn", "imp_w_no_price", rec.Get("name")));
                if (rec.Has("category"))
                {
                    string key = ProductIO.CategoryKey(rec.Get("category"));
                    // newCats is a set, so a new category used by many rows counts once.
                    if (key.Length > 0 && !cats.Contains(key)) newCats.Add(key);
                }
            }
            // The cost-above-price warning needs a positive price, so rows with no price do not
            // trigger it.
            if (rec.Has("cost") && rec.Has("price") && Num(rec, "cost") > Num(rec, "price") && Num(rec, "price") > 0m)
                r.Issues.Add(new ImpIssue(rec.Row, Head(s, "cost"), "warn", "imp_w_cost_above", rec.Get("cost"), rec.Get("price")));
            return true;
        }

        static bool CheckCustomer(ImpResult.Record rec, ImpSession s, ImpExisting x, ImpResult r, ImpContext ctx,
            HashSet<string> seenKeys, HashSet<object> seenRecords)
        {
            string phone = rec.Get("phone");
            string pk = ImpExisting.PhoneKey(phone);
            // Phone keys under 6 digits are not checked for repeats, so short or missing phones
            // never collide.
            if (pk.Length >= 6 && !seenKeys.Add("p:" + pk)) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "phone"), "error", "imp_e_dup_phone", phone)); return false; }
            // Lookup is by phone first, then by name.
            Customer c = x.CustomerByPhone(phone) ?? x.CustomerByName(rec.Get("name"));
            if (c == null && !rec.Has("name")) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "name"), "error", "imp_e_no_name")); return false; }
            if (c != null && !seenRecords.Add(c)) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "name"), "error", "imp_e_dup_row", c.Name)); return false; }
            decimal bal = Num(rec, "balance");
            if (c != null)
            {
                if (s.Options.Mode == "skip") { r.Issues.Add(new ImpIssue(rec.Row, "", "info", "imp_i_exists", c.Name)); return false; }
                rec.Action = "update";
                rec.Customer = c;
                // For an existing customer the record carries the change, not the new figure: a
                // file balance of 150 against a current 100 gives 50. With no balance column,
                // nothing moves.
                decimal diff = rec.Has("balance") ? bal - x.CustomerBalance(c.Id) : 0m;
                rec.Balance = diff;
                if (diff != 0m) { r.Balances++; r.Owed += diff; r.Issues.Add(new ImpIssue(rec.Row, Head(s, "balance"), "info", "imp_i_balance_moves", c.Name, x.CustomerBalance(c.Id).ToString("0.00", Fmt.Inv), bal.ToString("0.00", Fmt.Inv))); }
            }
            else
            {
                rec.Action = "add";
                // A new customer carries its full file balance; a zero balance is not counted as a
                // balance move.
                rec.Balance = bal;
                if (bal != 0m) { r.Balances++; r.Owed += bal; }
            }
            return true;
        }

        static bool CheckSupplier(ImpResult.Record rec, ImpSession s, ImpExisting x, ImpResult r,
            HashSet<string> seenKeys, HashSet<object> seenRecords)
        {
            // Supplier repeats are found by normalised name, so " Corner  Shop" and "corner shop"
            // collide.
            if (rec.Has("name") && !seenKeys.Add("n:" + ImpExisting.Norm(rec.Get("name"))))
            { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "name"), "error", "imp_e_dup_row", rec.Get("name"))); return false; }
            Supplier sup = x.SupplierByName(rec.Get("name"));
            if (sup == null && !rec.Has("name")) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "name"), "error", "imp_e_no_name")); return false; }
            decimal bal = Num(rec, "balance");
            if (sup != null)
            {
                if (s.Options.Mode == "skip") { r.Issues.Add(new ImpIssue(rec.Row, "", "info", "imp_i_exists", sup.Name)); return false; }
                if (!seenRecords.Add(sup)) return false;
                rec.Action = "update";
                rec.Supplier = sup;
                // As for customers, an existing supplier's record carries the difference from the
                // current balance.
                decimal diff = rec.Has("balance") ? bal - x.SupplierBalance(sup.Id) : 0m;
                rec.Balance = diff;
                if (diff != 0m) { r.Balances++; r.Owed += diff; }
            }
            else
            {
                rec.Action = "add";
                rec.Balance = bal;
                if (bal != 0m) { r.Balances++; r.Owed += bal; }
            }
            return true;
        }

        static bool CheckStock(ImpResult.Record rec, ImpSession s, ImpExisting x, ImpResult r, HashSet<object> seenRecords)
        {
            // Stock rows only update products the shop already has; an unmatched row is an error
            // and is never added.
            Product p = x.ProductByBarcode(rec.Get("barcode"));
            if (p == null && rec.Has("name")) p = x.ProductByName(rec.Get("name"));
            if (p == null)
            {
                // The error names the barcode when the row has one, else the name.
                string what = rec.Has("barcode") ? rec.Get("barcode") : rec.Get("name");
                r.Issues.Add(new ImpIssue(rec.Row, Head(s, rec.Has("barcode") ? "barcode" : "name"), "error", "imp_e_unknown_product", what));
                return false;
            }
            if (!rec.Has("qty")) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "qty"), "error", "imp_e_no_qty", p.Name)); return false; }
            if (!seenRecords.Add(p)) { r.Issues.Add(new ImpIssue(rec.Row, Head(s, "qty"), "error", "imp_e_dup_row", p.Name)); return false; }
            // A negative counted quantity only warns, and the row is kept.
            if (Num(rec, "qty") < 0m) r.Issues.Add(new ImpIssue(rec.Row, Head(s, "qty"), "warn", "imp_w_negative_stock", p.Name));
            // A stock record is always an update of the product it matched.
            rec.Action = "update";
            rec.Product = p;
            return true;
        }
    }
}
