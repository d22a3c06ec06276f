/*
 * Turns a tax report and its filing status into printable lines, status notes and report sections,
 * then writes those sections out as CSV or as one xlsx worksheet. Sections assembles the summary,
 * rate, day, category, settlement and note sections, and the note section reuses Notes. Csv and
 * Excel both flatten the sections through Lines into rows of cells, where a Head carries a line
 * style and the shared Bold object, placed as the first cell, marks a bold row. CSV drops that
 * marker and every direction mark. The workbook reads the marker to pick cell styles. All visible
 * text comes through W, so one call site serves both languages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The tax report as text and files, and the report sections every other screen prints or
    /// saves: the report's sections (summary, rates, days, categories, filings, notes), its status
    /// notes, its 80 mm lines; a list of <see cref="TaxSection"/> as CSV (UTF-8 with a byte order
    /// mark; CsvFormatExport turns it into JSON) or as an xlsx workbook (a zip of XML: money as
    /// numbers with two decimals, titles, heads and totals bold, right to left for an Arabic
    /// screen); and the small formatters the screens share (numbers, money and dates kept left to
    /// right inside Arabic text, and the same text made plain for a printer or a file).
    /// </summary>
    public static class TaxExport
    {
        /// <summary>
        /// Every number and format string goes through the invariant culture, so file output never
        /// depends on the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---- formatters ---------------------------------------------------

        /// <summary>A cell as text: money (decimal) with two decimals, a date as the shop's date,
        /// any other value in invariant form; null is empty.</summary>
        public static string Cell(object o)
        {
            // Checked in order: strings pass through unchanged, decimals are treated as money,
            // dates use the shop's format, and anything else falls to the invariant conversion
            // below.
            if (o == null) return "";
            if (o is string) return (string)o;
            if (o is decimal) return Fmt.Money((decimal)o);
            if (o is DateTime) return Fmt.Date((DateTime)o);
            // A DateTimeOffset keeps its own wall-clock time and is not converted to local time
            // before formatting.
            if (o is DateTimeOffset) return Fmt.Date(((DateTimeOffset)o).DateTime);
            // "0.##" keeps at most two decimals and drops trailing zeros: 2.50 becomes "2.5", and
            // 3.0 becomes "3".
            if (o is double || o is float) return Convert.ToDouble(o, Inv).ToString("0.##", Inv);
            return Convert.ToString(o, Inv) ?? "";
        }

        /// <summary>Text kept left to right inside a right-to-left line.</summary>
        public static string Ltr(string s) { return Fmt.Ltr(s); }

        /// <summary>A count, left to right.</summary>
        public static string Ni(long n) { return Ltr(n.ToString(Inv)); }

        /// <summary>An amount in minor units as money, left to right.</summary>
        public static string Mi(long minor) { return Ltr(Fmt.Money(Money.FromMinor(minor))); }

        /// <summary>A date, left to right.</summary>
        public static string Di(DateTime d) { return Ltr(Fmt.Date(d)); }

        private static bool IsMark(char c)
        {
            // Matches the left-to-right and right-to-left marks, the Arabic letter mark, the
            // embedding and override range, and the isolate range: every direction control that
            // Plain strips.
            return c == '\u200E' || c == '\u200F' || c == '\u061C' || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069');
        }

        /// <summary>The text without direction marks: for a receipt printer or a file.</summary>
        public static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            // Only direction marks are removed; every other character, including Arabic letters,
            // is copied in order.
            foreach (char c in s) if (!IsMark(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Text ready for GDI+ DrawString. Left-to-right text loses its direction marks. In Arabic
        /// the marks stay, but the isolates of Unicode 6.3 (which GDI does not know and draws as
        /// boxes) become the embeddings it does know, and the Arabic letter mark becomes RLM.
        /// </summary>
        public static string ForGdi(string s, bool arabic)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Left-to-right output needs no direction controls, so the result is the same as
            // Plain.
            if (!arabic) return Plain(s);
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    // The first-strong isolate has no embedding of its own, so it maps to the
                    // left-to-right embedding, just like the left-to-right isolate.
                    case '\u2066': case '\u2068': sb.Append('\u202A'); break;
                    case '\u2067': sb.Append('\u202B'); break;
                    // The pop-isolate becomes pop-directional-formatting, so each isolate that was
                    // opened still gets closed after the mapping.
                    case '\u2069': sb.Append('\u202C'); break;
                    case '\u061C': sb.Append('\u200F'); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Looks up the text for the chosen language; when that lookup gives null, L.T(key)
        /// supplies the text instead.
        /// </summary>
        private static string W(string key, bool arabic) { return L.Get(key, arabic) ?? L.T(key); }

        private static string W(string key, bool arabic, params object[] args)
        {
            // The arguments are formatted with the invariant culture. Callers pass values already
            // wrapped by Ltr, Mi or Di, so numbers stay left to right inside Arabic templates.
            return string.Format(Inv, W(key, arabic), args);
        }

        private static decimal M(long minor) { return Money.FromMinor(minor); }

        private static string Ms(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        public static string PeriodText(TaxReport r)
        {
            if (r == null) return "";
            // A one-day report shows a single date; otherwise it shows "from – to" with an en
            // dash.
            return r.From == r.To ? Di(r.From) : Di(r.From) + " – " + Di(r.To);
        }

        /// <summary>A VAT rate (hundredths of a percent) as shown: "VAT 14%", or the zero-rate text.</summary>
        public static string RateLabel(long rateH, bool arabic)
        {
            // A zero rate gets its own wording rather than "0%".
            if (rateH == 0) return W("tax_rate_zero", arabic);
            // The rate is in hundredths of a percent: 1400 shows as 14% and 1250 as 12.5%, because
            // "0.##" drops the trailing zeros.
            return W("tax_rate_label", arabic, Ltr(Money.FromPctHundredths(rateH).ToString("0.##", Inv) + "%"));
        }

        public static string CategoryName(string key, bool arabic)
        {
            // A blank category key gets the "no category" text instead of an empty label.
            if (Fmt.IsBlank(key)) return W("tax_no_category", arabic);
            return L.Cat(key);
        }

        public static string FileName(TaxReport r, string ext)
        {
            // The extension is accepted with or without a leading dot: ".csv" and "csv" both give
            // "tax-<from>_<to>.csv". An empty extension leaves no dot. The report must not be
            // null.
            string e = (ext ?? "").Trim().TrimStart('.');
            return "tax-" + TaxReport.DayKey(r.From) + "_" + TaxReport.DayKey(r.To) + (e.Length > 0 ? "." + e : "");
        }

        // ---- the report as notes, lines and sections ----------------------

        /// <summary>The status panel's notes: whether anything was settled, what is not settled
        /// yet (with its VAT), or that all is, and each settled day changed since it was filed.</summary>
        public static List<TaxNote> Notes(TaxReport r, TaxStatus st, bool arabic)
        {
            List<TaxNote> list = new List<TaxNote>();
            // With no status there is nothing to report, so the list is empty rather than null.
            if (st == null) return list;
            if (!st.AnySettled) list.Add(new TaxNote("none", W("tax_none_settled", arabic)));
            // The unsettled note and the all-settled note exclude each other: "all settled"
            // appears only when some period was settled and nothing is open.
            if (st.HasUnsettled && st.Unsettled != null)
                list.Add(new TaxNote("unsettled", W("tax_unsettled", arabic, Di(st.UnsettledFrom), Di(st.UnsettledTo),
                    Mi(st.Unsettled.Total.NetVat), Ni(st.Unsettled.Total.Receipts))));
            else if (st.AnySettled)
                list.Add(new TaxNote("all_settled", W("tax_all_settled", arabic, Di(st.SettledTo))));
            if (st.Changes.Count > 0)
            {
                // The count line comes before one note per changed day. Sections looks for the
                // "changed_title" and "unsettled" kinds to bold those rows, so the kind strings
                // must stay in step with it.
                list.Add(new TaxNote("changed_title", W("tax_changed_title", arabic, Ni(st.Changes.Count))));
                foreach (TaxDayChange c in st.Changes)
                    list.Add(new TaxNote("changed", W("tax_changed_day", arabic, Ltr(c.Day), Mi(c.WasVat), Mi(c.NowVat))));
            }
            if (st.InRange.Count > 0)
                list.Add(new TaxNote("info", W("tax_settled_in_range", arabic, Ni(st.InRange.Count))));
            return list;
        }

        /// <summary>The lines of the 80 mm summary (the form adds the net VAT as its total).</summary>
        public static List<TaxLine> Thermal(TaxReport r, TaxStatus st, bool arabic)
        {
            List<TaxLine> l = new List<TaxLine>();
            // The report must not be null; its totals feed the header counts and the closing
            // block.
            TaxTotals t = r.Total;
            l.Add(TaxLine.Of(W("tax_receipts", arabic), t.Receipts.ToString(Inv)));
            l.Add(TaxLine.Of(W("tax_voids_count", arabic), t.Voids.ToString(Inv)));
            l.Add(TaxLine.Of(W("tax_returns_count", arabic), t.Returns.ToString(Inv)));
            l.Add(TaxLine.Line());
            foreach (KeyValuePair<long, TaxTotals> kv in r.Rates)
            {
                TaxTotals x = kv.Value;
                l.Add(TaxLine.Of(RateLabel(kv.Key, arabic), x.Receipts.ToString(Inv)));
                l.Add(TaxLine.Of("  " + W("tax_sales_before", arabic), Ms(x.NetBase)));
                l.Add(TaxLine.Of("  " + W("tax_vat_collected", arabic), Ms(x.SalesVat)));
                // Inside each rate block, a returned-VAT line appears only when that rate has
                // some; the overall block below always shows it.
                if (x.BackVat != 0) l.Add(TaxLine.Of("  " + W("tax_back_vat_short", arabic), Ms(x.BackVat)));
                l.Add(TaxLine.Of("  " + W("tax_net_vat", arabic), Ms(x.NetVat)));
            }
            // The separator after the rate blocks is added only when at least one rate block was
            // printed.
            if (r.Rates.Count > 0) l.Add(TaxLine.Line());
            l.Add(TaxLine.Of(W("tax_net_base", arabic), Ms(t.NetBase)));
            l.Add(TaxLine.Of(W("tax_vat_collected", arabic), Ms(t.SalesVat)));
            l.Add(TaxLine.Of(W("tax_back_vat_short", arabic), Ms(t.BackVat)));
            l.Add(TaxLine.Of(W("tax_net_service", arabic), Ms(t.NetService)));
            if (r.BackOfEarlier > 0)
                l.Add(TaxLine.Of(W("tax_back_earlier_short", arabic), r.BackOfEarlier.ToString(Inv)));
            if (st != null)
            {
                l.Add(TaxLine.Line());
                if (st.HasUnsettled && st.Unsettled != null)
                {
                    // The printer lines use Fmt.Date without Ltr wrapping, so no direction marks
                    // reach the printer text.
                    l.Add(TaxLine.Of(W("tax_unsettled_short", arabic), Fmt.Date(st.UnsettledFrom) + " – " + Fmt.Date(st.UnsettledTo)));
                    l.Add(TaxLine.Of("  " + W("tax_net_vat", arabic), Ms(st.Unsettled.Total.NetVat)));
                }
                else if (st.AnySettled)
                    l.Add(TaxLine.Of(W("tax_settled_to", arabic), Fmt.Date(st.SettledTo)));
                if (st.Changes.Count > 0)
                    l.Add(TaxLine.Of(W("tax_st_changed", arabic), st.Changes.Count.ToString(Inv)));
            }
            return l;
        }

        /// <summary>The report as sections, for the A4 sheet (<paramref name="forFile"/> false:
        /// days without receipts are left out) or a file (every day listed).</summary>
        public static List<TaxSection> Sections(TaxReport r, TaxStatus st, List<TaxSettlement> all, bool arabic, bool forFile)
        {
            List<TaxSection> list = new List<TaxSection>();
            TaxTotals t = r.Total;

            // Pairs marks the summary as label/value rows with no column heads; Lines then gives
            // it the generic item and value heads.
            TaxSection sum = new TaxSection { Key = "summary", Title = W("tax_summary", arabic), Pairs = true };
            sum.Rows.Add(new object[] { W("tax_period", arabic), Plain(PeriodText(r)) });
            sum.Rows.Add(new object[] { W("tax_receipts", arabic), t.Receipts });
            sum.Rows.Add(new object[] { W("tax_voids_count", arabic), t.Voids });
            sum.Rows.Add(new object[] { W("tax_returns_count", arabic), t.Returns });
            // Amounts become decimals through M, so the workbook writes them as numbers with the
            // money style and CSV formats them with Fmt.Money.
            sum.Rows.Add(new object[] { W("tax_net_base", arabic), M(t.NetBase) });
            sum.Rows.Add(new object[] { W("tax_vat_collected", arabic), M(t.SalesVat) });
            sum.Rows.Add(new object[] { W("tax_back_vat_short", arabic), M(t.BackVat) });
            // The index is taken before the next row is added, so it points at the net VAT row
            // that follows and makes that row bold.
            sum.BoldRows.Add(sum.Rows.Count);
            sum.Rows.Add(new object[] { W("tax_net_vat", arabic), M(t.NetVat) });
            sum.Rows.Add(new object[] { W("tax_net_service", arabic), M(t.NetService) });
            if (r.BackOfEarlier > 0)
                sum.Rows.Add(new object[] { W("tax_back_earlier_short", arabic), Plain(W("tax_back_earlier", arabic, r.BackOfEarlier, Ms(r.BackOfEarlierVat))) });
            if (r.EtaOn)
                sum.Rows.Add(new object[] { W("tax_eta", arabic), W("tax_eta_sent", arabic) + " " + r.EtaAccepted.ToString(Inv)
                    + " · " + W("tax_eta_pending", arabic) + " " + r.EtaPending.ToString(Inv)
                    + " · " + W("tax_eta_rejected", arabic) + " " + r.EtaRejected.ToString(Inv)
                    + " · " + W("tax_eta_not", arabic) + " " + r.EtaNotSent.ToString(Inv) });
            list.Add(sum);

            TaxSection rates = new TaxSection
            {
                Key = "rates", Title = W("tax_by_rate", arabic),
                Columns = new[] { W("tax_rate", arabic), W("tax_receipts", arabic), W("tax_sales_before", arabic), W("tax_vat_collected", arabic),
                                  W("tax_back_vat_short", arabic), W("tax_net_vat", arabic), W("tax_net_service", arabic) }
            };
            foreach (KeyValuePair<long, TaxTotals> kv in r.Rates)
            {
                TaxTotals x = kv.Value;
                rates.Rows.Add(new object[] { Plain(RateLabel(kv.Key, arabic)), x.Receipts, M(x.NetBase), M(x.SalesVat), M(x.BackVat), M(x.NetVat), M(x.NetService) });
            }
            // The total row repeats the report's overall totals rather than summing the rate rows,
            // and Lines always renders a total row in bold.
            rates.TotalRow = new object[] { W("tax_total_row", arabic), t.Receipts, M(t.NetBase), M(t.SalesVat), M(t.BackVat), M(t.NetVat), M(t.NetService) };
            list.Add(rates);

            Dictionary<string, bool> changed = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Collects the days whose filed VAT has since changed, so the day table below can flag
            // them.
            if (st != null) foreach (TaxDayChange c in st.Changes) changed[c.Day] = true;
            TaxSection days = new TaxSection
            {
                Key = "days", Title = W("tax_by_day", arabic),
                Columns = new[] { W("tax_day_col", arabic), W("tax_receipts", arabic), W("tax_back_short", arabic), W("tax_net_base", arabic),
                                  W("tax_net_vat", arabic), W("tax_net_service", arabic) }
            };
            foreach (KeyValuePair<string, TaxTotals> kv in r.Days)
            {
                TaxTotals d = kv.Value;
                // On the A4 sheet, a day with no records and no net VAT is skipped; files list
                // every day, even empty ones.
                if (!forFile && d.Records == 0 && d.NetVat == 0) continue;
                // The row index is recorded before the add, so it matches the changed day's row.
                // That row is bold and its day gets a " *" suffix.
                if (changed.ContainsKey(kv.Key)) days.BoldRows.Add(days.Rows.Count);
                // Voids and returns share one column, as their sum.
                days.Rows.Add(new object[] { kv.Key + (changed.ContainsKey(kv.Key) ? " *" : ""), d.Receipts, d.Voids + d.Returns, M(d.NetBase), M(d.NetVat), M(d.NetService) });
            }
            days.TotalRow = new object[] { W("tax_total_row", arabic), t.Receipts, t.Voids + t.Returns, M(t.NetBase), M(t.NetVat), M(t.NetService) };
            list.Add(days);

            if (r.WithCategories && r.Categories.Count > 0)
            {
                TaxSection cats = new TaxSection
                {
                    Key = "categories", Title = W("tax_by_category", arabic),
                    Columns = new[] { W("tax_category", arabic), W("tax_net_base", arabic), W("tax_net_vat", arabic), W("tax_net_service", arabic) }
                };
                List<KeyValuePair<string, TaxTotals>> sorted = new List<KeyValuePair<string, TaxTotals>>(r.Categories);
                // Categories are ordered by net sales, largest first, with ties broken by ordinal
                // key so the order is repeatable between runs.
                sorted.Sort((a, b) => b.Value.NetBase != a.Value.NetBase ? b.Value.NetBase.CompareTo(a.Value.NetBase) : string.CompareOrdinal(a.Key, b.Key));
                foreach (KeyValuePair<string, TaxTotals> kv in sorted)
                    cats.Rows.Add(new object[] { CategoryName(kv.Key, arabic), M(kv.Value.NetBase), M(kv.Value.NetVat), M(kv.Value.NetService) });
                cats.TotalRow = new object[] { W("tax_total_row", arabic), M(t.NetBase), M(t.NetVat), M(t.NetService) };
                list.Add(cats);
            }

            List<TaxSettlement> filed = new List<TaxSettlement>();
            // Only settlements that overlap the report's period are listed, and null entries are
            // skipped.
            if (all != null) foreach (TaxSettlement s in all) if (s != null && s.Overlaps(r.From, r.To)) filed.Add(s);
            if (filed.Count > 0)
            {
                filed.Sort((a, b) => a.From.CompareTo(b.From));
                TaxSection set = new TaxSection
                {
                    Key = "settlements", Title = W("tax_settlements", arabic),
                    Columns = new[] { W("tax_from", arabic), W("tax_to", arabic), W("tax_paid_on", arabic), W("tax_amount", arabic),
                                      W("tax_reference", arabic), W("tax_status", arabic) }
                };
                foreach (TaxSettlement s in filed)
                {
                    bool ch = false;
                    // A settlement counts as changed when any day change names its id.
                    if (st != null) foreach (TaxDayChange c in st.Changes) if (c.SettlementId == s.Id) { ch = true; break; }
                    // An unset PaidOn (DateTime.MinValue) is written as an empty cell rather than
                    // as a date.
                    set.Rows.Add(new object[] { s.From, s.To, s.PaidOn == DateTime.MinValue ? (object)"" : s.PaidOn, M(s.Amount), s.Reference,
                        W(s.Cancelled ? "tax_st_cancelled" : ch ? "tax_st_changed" : "tax_st_paid", arabic) });
                }
                list.Add(set);
            }

            List<TaxNote> notes = Notes(r, st, arabic);
            if (notes.Count > 0)
            {
                TaxSection n = new TaxSection { Key = "notes", Title = W("tax_status", arabic) };
                foreach (TaxNote x in notes)
                {
                    if (x.Kind == "unsettled" || x.Kind == "changed_title") n.BoldRows.Add(n.Rows.Count);
                    // Note text carries Ltr marks from Notes, so it is stripped to plain text
                    // before going into a cell.
                    n.Rows.Add(new object[] { Plain(x.Text) });
                }
                list.Add(n);
            }
            return list;
        }

        // ---- CSV ----------------------------------------------------------

        /// <summary>The sections as CSV: the title, a blank line, then per section its title, its
        /// heads (label and value heads for a section without any), its rows and its total, and a
        /// blank line. UTF-8 with a byte order mark, so Excel reads Arabic right.</summary>
        public static byte[] Csv(List<TaxSection> sections, string title)
        {
            StringBuilder sb = new StringBuilder();
            // Lines runs unstyled here, so no bold marker is left in the rows.
            foreach (List<object> row in Lines(sections, title, false))
            {
                for (int i = 0; i < row.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    // A Head contributes its text, a null contributes an empty cell, and any other
                    // value goes through Cell. Everything is stripped of direction marks and then
                    // quoted by CsvCell when needed.
                    sb.Append(CsvCell(Plain(row[i] == null ? "" : row[i] is Head ? ((Head)row[i]).Text : Cell(row[i]))));
                }
                // Lines end with CRLF, as CSV readers expect.
                sb.Append("\r\n");
            }
            // Writes the UTF-8 preamble once, then the text encoded by an encoder set not to emit
            // one, so the mark appears exactly once at the start.
            return Join(new UTF8Encoding(true).GetPreamble(), new UTF8Encoding(false).GetBytes(sb.ToString()));
        }

        private static byte[] Join(byte[] a, byte[] b)
        {
            byte[] r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }

        private static string CsvCell(string s)
        {
            // A cell is quoted when it contains a comma, quote, line break, semicolon or tab, or
            // when it has leading or trailing spaces that a reader might trim.
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n', ';', '\t' }) < 0 && s.Trim().Length == s.Length) return s;
            // Inner quotes are doubled: a"b becomes "a""b".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // The kinds of line a document is laid out in, for the writers.
        private sealed class Head { public string Text; public int Style; }
        /// <summary>
        /// These values are the indexes into the cellXfs list of Styles; SBold and SNormal are also
        /// used for text cells.
        /// </summary>
        private const int SNormal = 0, SBold = 1, STitle = 4, SHead = 5;

        /// <summary>The document as lines of cells. A cell is a value, or a Head (text with the
        /// style the whole line takes). Blank lines are empty lists.</summary>
        private static List<List<object>> Lines(List<TaxSection> sections, string title, bool styled)
        {
            List<List<object>> rows = new List<List<object>>();
            // When a title is given, it becomes a title-styled line followed by one blank line.
            if (!Fmt.IsBlank(title))
            {
                rows.Add(new List<object> { new Head { Text = title, Style = STitle } });
                rows.Add(new List<object>());
            }
            if (sections == null) return rows;
            foreach (TaxSection s in sections)
            {
                // Null sections are skipped without adding their trailing blank line.
                if (s == null) continue;
                if (!Fmt.IsBlank(s.Title)) rows.Add(new List<object> { new Head { Text = s.Title, Style = SBold } });
                int width = s.Width;
                if (s.Columns != null && s.Columns.Length > 0)
                {
                    List<object> h = new List<object>();
                    foreach (string c in s.Columns) h.Add(new Head { Text = c ?? "", Style = SHead });
                    rows.Add(h);
                }
                else if (width >= 2)
                {
                    List<object> h = new List<object>();
                    for (int i = 0; i < width; i++) h.Add(new Head { Text = L.T(i == 0 ? "exp_col_item" : "exp_col_value"), Style = SHead });
                    rows.Add(h);
                }
                for (int i = 0; i < s.Rows.Count; i++)
                {
                    // A null row becomes an empty line, so the row numbering stays aligned with
                    // BoldRows.
                    object[] r = s.Rows[i] ?? new object[0];
                    List<object> line = new List<object>(r);
                    // BoldRows holds row indexes within the section, so marking row i with the
                    // Bold sentinel keeps the section's own cells unchanged after it.
                    if (s.BoldRows.Contains(i)) line.Insert(0, Bold);
                    rows.Add(line);
                }
                if (s.TotalRow != null)
                {
                    List<object> line = new List<object>(s.TotalRow);
                    line.Insert(0, Bold);
                    rows.Add(line);
                }
                rows.Add(new List<object>());
            }
            // The bold marker is a first cell only the workbook reads; CSV lines drop it.
            if (!styled)
                foreach (List<object> r in rows) if (r.Count > 0 && ReferenceEquals(r[0], Bold)) r.RemoveAt(0);
            return rows;
        }

        /// <summary>
        /// The sentinel is compared by reference only, so no real cell value can be mistaken for
        /// it.
        /// </summary>
        private static readonly object Bold = new object();

        // ---- xlsx ---------------------------------------------------------

        /// <summary>The sections as one worksheet of an xlsx workbook.</summary>
        public static byte[] Excel(List<TaxSection> sections, string title, bool rtl)
        {
            List<List<object>> rows = Lines(sections, title, true);
            // The width is the widest line with the bold marker left out, and at least one column.
            int cols = 1;
            foreach (List<object> r in rows)
            {
                int n = r.Count - (r.Count > 0 && ReferenceEquals(r[0], Bold) ? 1 : 0);
                if (n > cols) cols = n;
            }
            // The finished sheet needs the sheet name, the shared style sheet and the sheet XML,
            // and the workbook packaging is done by CsvFormatExport.
            return CsvFormatExport.Workbook(SheetName(title), Styles, Sheet(rows, cols, rtl));
        }

        // Cell styles: 0 plain, 1 bold, 2 money, 3 bold money, 4 title, 5 column head.
        private const string Styles =
            "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.00\"/></numFmts>" +
            "<fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font>" +
            "<font><b/><sz val=\"14\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"3\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>" +
            "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFECEFF1\"/><bgColor indexed=\"64\"/></patternFill></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"6\">" +
            "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"164\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"0\" fontId=\"2\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\"/>" +
            "</cellXfs>" +
            "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
            "</styleSheet>";

        private static string Sheet(List<List<object>> rows, int cols, bool rtl)
        {
            StringBuilder sb = CsvFormatExport.SheetStart(rtl);
            // The first column, which holds labels, is 30 wide; every further column up to the
            // widest line is 16.
            sb.Append("<cols><col min=\"1\" max=\"1\" width=\"30\" customWidth=\"1\"/>");
            if (cols > 1) sb.Append("<col min=\"2\" max=\"").Append(cols.ToString(Inv)).Append("\" width=\"16\" customWidth=\"1\"/>");
            sb.Append("</cols><sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                List<object> row = rows[r];
                // Spreadsheet rows are numbered from 1, so line r is row r+1.
                string rn = (r + 1).ToString(Inv);
                sb.Append("<row r=\"").Append(rn).Append("\">");
                bool bold = row.Count > 0 && ReferenceEquals(row[0], Bold);
                // i walks the list, skipping the marker, while c counts real columns from 0. The
                // two can differ by one, and cell addresses use c.
                for (int i = bold ? 1 : 0, c = 0; i < row.Count; i++, c++)
                {
                    object v = row[i];
                    string at = CsvFormatExport.Column(c) + rn;
                    Head h = v as Head;
                    if (h != null) { CsvFormatExport.Text(sb, at, h.Text, h.Style); continue; }
                    // A null cell writes nothing, but c still advances, so later cells keep their
                    // columns.
                    if (v == null) continue;
                    // Money goes out as a number with the two-decimal format: style 3 when the row
                    // is bold, style 2 otherwise.
                    if (v is decimal)
                        sb.Append("<c r=\"").Append(at).Append("\" s=\"").Append(bold ? 3 : 2).Append("\"><v>")
                          .Append(((decimal)v).ToString(Inv)).Append("</v></c>");
                    else if (v is int || v is long || v is short || v is byte || v is uint || v is ulong)
                        sb.Append("<c r=\"").Append(at).Append("\"").Append(bold ? " s=\"1\"" : "").Append("><v>")
                          .Append(Convert.ToString(v, Inv)).Append("</v></c>");
                    else if ((v is double || v is float) && !double.IsNaN(Convert.ToDouble(v, Inv)) && !double.IsInfinity(Convert.ToDouble(v, Inv)))
                        sb.Append("<c r=\"").Append(at).Append("\"").Append(bold ? " s=\"1\"" : "").Append("><v>")
                          .Append(Convert.ToDouble(v, Inv).ToString("R", Inv)).Append("</v></c>");
                    else
                        CsvFormatExport.Text(sb, at, Plain(Cell(v)), bold ? SBold : SNormal);
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        /// <summary>A worksheet name Excel accepts: no []:*?/\ characters, at most 31 long.</summary>
        private static string SheetName(string title)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in Plain(title ?? ""))
                if ("[]:*?/\\".IndexOf(c) < 0 && c >= 0x20) sb.Append(c);
            // Apostrophes are trimmed from both ends because a sheet name may not begin or end
            // with one.
            string s = sb.ToString().Trim().Trim('\'').Trim();
            // Names are cut to 31 characters and trimmed again in case the cut leaves a trailing
            // space.
            if (s.Length > 31) s = s.Substring(0, 31).Trim();
            // If nothing is left, the sheet falls back to the name "Report".
            return s.Length == 0 ? "Report" : s;
        }
    }
}
