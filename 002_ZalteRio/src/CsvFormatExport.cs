/*
 * Converts a delimited text document into JSON or an xlsx workbook through one pipeline. Convert
 * normalises the format name, Decode turns the bytes into a string, and Rows splits it into cells
 * using the separator that Delimiter picks from the first line that has one. Json then groups the
 * rows into titled sections, while Xlsx writes all of them as a single worksheet. The xlsx side is
 * assembled from Workbook, SheetStart, Text and Column, and every package part is written as a zip
 * entry through Put. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>
    /// Turns a delimited text document (a report's CSV, or the products.txt list) into another
    /// file format with the same rows and columns: "json" (sections of named rows) or "xlsx" (one
    /// worksheet, right to left for an Arabic interface). Any other format gives the text back.
    /// The delimiter is found from the text: tab, semicolon or comma. A blank line ends a
    /// section; in each section the lines with one cell before the first wider row are its
    /// title, that row names the columns and the rows after it are the data.
    /// </summary>
    public static class CsvFormatExport
    {
        public static byte[] Convert(byte[] text, string fileName, string format, bool rtl)
        {
            // The format name is trimmed, loses a leading dot and is lower-cased, so ".XLSX " and
            // "xlsx" choose the same branch; a null format becomes "" and falls through to
            // returning the text.
            string f = (format ?? "").Trim().TrimStart('.').ToLowerInvariant();
            // The text is decoded and split before the format is checked, so an unknown format
            // still pays for the parse but returns the original bytes, not a re-encoded copy.
            string s = Decode(text);
            List<List<string>> rows = Rows(s);
            // JSON output is encoded as UTF-8 without a byte order mark.
            if (f == "json") return new UTF8Encoding(false).GetBytes(Json(rows, fileName));
            if (f == "xlsx") return Xlsx(rows, rtl);
            // Null input gives an empty array here rather than null.
            return text ?? new byte[0];
        }

        static string Decode(byte[] b)
        {
            if (b == null || b.Length == 0) return "";
            // Byte order mark detection is on, so a UTF-16 or UTF-8 mark selects its encoding and
            // is not left in the string; bytes without a mark are read as UTF-8.
            using (var r = new StreamReader(new MemoryStream(b), Encoding.UTF8, true)) return r.ReadToEnd();
        }

        // ---- reading ----

        static char Delimiter(string s)
        {
            // Only the first line that has a separator outside quotes decides; a line with none,
            // such as a one-column title, is passed over and the next line is tried.
            foreach (string line in s.Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                int tabs = 0, semis = 0, commas = 0;
                bool q = false;
                foreach (char c in line)
                {
                    // Each double quote flips the in-quotes state, so separators inside a quoted
                    // cell are not counted; a doubled quote flips twice and leaves the state as it
                    // was.
                    if (c == '"') q = !q;
                    else if (!q && c == '\t') tabs++;
                    else if (!q && c == ';') semis++;
                    else if (!q && c == ',') commas++;
                }
                // A tab wins whenever there is one; otherwise semicolons must outnumber commas, so
                // "a;b;c,d" gives ';' but "a;b,c,d" gives ','.
                if (tabs > 0) return '\t';
                if (semis > commas) return ';';
                if (commas > 0) return ',';
            }
            // Text with no separator on any line is read as comma separated, which yields one cell
            // per line.
            return ',';
        }

        /// <summary>The rows of the text, quotes honoured; a blank line is an empty row.</summary>
        static List<List<string>> Rows(string s)
        {
            var rows = new List<List<string>>();
            if (s.Length == 0) return rows;
            char d = Delimiter(s);
            var row = new List<string>();
            var cell = new StringBuilder();
            // q means inside a quoted cell; any records that the current line has produced a cell
            // or opened a quote, so a line holding only "" still gives one empty cell while a
            // truly empty line gives an empty row.
            bool q = false, any = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (q)
                {
                    if (c == '"')
                    {
                        // Inside quotes a doubled quote stands for one literal quote and a single
                        // quote closes quoting; separators, carriage returns and newlines are kept
                        // as text, so a quoted cell can span lines.
                        if (i + 1 < s.Length && s[i + 1] == '"') { cell.Append('"'); i++; }
                        else q = false;
                    }
                    else cell.Append(c);
                    continue;
                }
                // A quote opens quoting only at the start of a cell; a quote after other
                // characters is kept literally, so ab"c stays ab"c.
                if (c == '"' && cell.Length == 0) { q = true; any = true; continue; }
                if (c == d) { row.Add(cell.ToString()); cell.Clear(); any = true; continue; }
                // Carriage returns outside quotes are dropped, so CRLF and LF line ends read
                // alike.
                if (c == '\r') continue;
                if (c == '\n')
                {
                    // A blank line adds an empty row, which Json treats as a section break and
                    // Sheet writes as an empty sheet row.
                    if (any || cell.Length > 0) row.Add(cell.ToString());
                    rows.Add(row);
                    row = new List<string>(); cell.Clear(); any = false;
                    continue;
                }
                cell.Append(c);
            }
            // The last line is added only if it has content, so a trailing newline does not create
            // an extra empty row.
            if (any || cell.Length > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }

        static bool Blank(List<string> r)
        {
            // A row whose cells are all whitespace counts as blank, and so does a row with no
            // cells.
            foreach (string c in r) if (c.Trim().Length > 0) return false;
            return true;
        }

        // ---- json ----

        static string Json(List<List<string>> rows, string fileName)
        {
            var sections = new List<object>();
            int i = 0;
            // Each pass builds one section: blank rows are skipped, the one-cell rows that follow
            // become the title, the next row is the header, and the rows up to the next blank row
            // are data.
            while (i < rows.Count)
            {
                while (i < rows.Count && Blank(rows[i])) i++;
                if (i >= rows.Count) break;
                var title = new List<string>();
                // Title lines are joined with single spaces, so the lines "Sales" and "March" give
                // "Sales March"; a section that begins with a wide row gets an empty title.
                while (i < rows.Count && !Blank(rows[i]) && rows[i].Count <= 1) { title.Add(rows[i].Count == 1 ? rows[i][0] : ""); i++; }
                var sec = new JsonObj();
                sec.Set("title", string.Join(" ", title.ToArray()).Trim());
                var cols = new List<object>();
                var data = new List<object>();
                if (i < rows.Count && !Blank(rows[i]))
                {
                    var names = new List<string>();
                    foreach (string h in rows[i])
                    {
                        string n = h.Trim();
                        // Unnamed headers get their one-based position and repeats get _2, _3 and
                        // so on, so the headers Name, blank, Name become Name, col2, Name_2.
                        if (n.Length == 0) n = "col" + (names.Count + 1).ToString(CultureInfo.InvariantCulture);
                        string u = n; int k = 2;
                        while (names.Contains(u)) u = n + "_" + (k++).ToString(CultureInfo.InvariantCulture);
                        names.Add(u);
                        cols.Add(u);
                    }
                    i++;
                    while (i < rows.Count && !Blank(rows[i]))
                    {
                        var o = new JsonObj();
                        List<string> r = rows[i];
                        for (int c = 0; c < r.Count; c++)
                        {
                            // A data row may be shorter or longer than the header: missing cells
                            // simply have no key, and extra cells are keyed colN by their
                            // one-based position.
                            string key = c < names.Count ? names[c] : "col" + (c + 1).ToString(CultureInfo.InvariantCulture);
                            o[key] = r[c];
                        }
                        data.Add(o);
                        i++;
                    }
                }
                // A section whose title rows are followed directly by a blank row or the end still
                // appears, with empty columns and rows.
                sec.Set("columns", cols).Set("rows", data);
                sections.Add(sec);
            }
            // The file field is the given name without folder or extension; a null name gives an
            // empty string.
            var doc = JsonText.Obj().Set("file", Path.GetFileNameWithoutExtension(fileName ?? "")).Set("sections", sections);
            return JsonText.Write(doc);
        }

        // ---- xlsx ----

        static readonly Regex Number = new Regex(@"^-?(0|[1-9][0-9]{0,10})(\.[0-9]+)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The converted text becomes the single worksheet Sheet1, with no styles part.
        /// </summary>
        static byte[] Xlsx(List<List<string>> rows, bool rtl) { return Workbook("Sheet1", null, Sheet(rows, rtl)); }

        /// <summary>An xlsx workbook of one worksheet (its xml given) under this name, with the cell
        /// styles given (null: none).</summary>
        internal static byte[] Workbook(string sheetName, string styles, string sheet)
        {
            using (var ms = new MemoryStream())
            {
                // The archive is opened with leaveOpen so that disposing it, which writes the end
                // of the zip, leaves the memory stream readable for ToArray; reading the stream
                // before that dispose would give an incomplete zip.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // The content types part lists the workbook and the worksheet, and lists the
                    // styles part only when styles were given, so the package never names a part
                    // it does not contain.
                    Put(zip, "[Content_Types].xml",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                        "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                        "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                        "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                        (styles == null ? "" : "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>") +
                        "</Types>");
                    // The package relationship points at the workbook; the workbook's own
                    // relationships then reach sheet1 as rId1 and, with styles, styles.xml as
                    // rId2.
                    Put(zip, "_rels/.rels",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                        "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                        "</Relationships>");
                    // The sheet name is XML-escaped because it is placed inside an attribute.
                    Put(zip, "xl/workbook.xml",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                        "<sheets><sheet name=\"" + SecurityElement.Escape(sheetName) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                    Put(zip, "xl/_rels/workbook.xml.rels",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                        "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                        (styles == null ? "" : "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>") +
                        "</Relationships>");
                    if (styles != null) Put(zip, "xl/styles.xml", styles);
                    Put(zip, "xl/worksheets/sheet1.xml", sheet);
                }
                // By this point the inner using block has finished the zip.
                return ms.ToArray();
            }
        }

        /// <summary>The start of a worksheet's xml, right to left when asked.</summary>
        internal static StringBuilder SheetStart(bool rtl)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            sb.Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            // The sheetView element is always written; rightToLeft is added only when rtl is set,
            // which shows the columns running from the right in the spreadsheet view.
            sb.Append("<sheetViews><sheetView workbookViewId=\"0\"").Append(rtl ? " rightToLeft=\"1\"" : "").Append("/></sheetViews>");
            // The builder is returned open, so the caller appends the sheetData and closes the
            // worksheet element.
            return sb;
        }

        static string Sheet(List<List<string>> rows, bool rtl)
        {
            StringBuilder sb = SheetStart(rtl);
            sb.Append("<sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                // Every parsed row gets a row element numbered from 1, blank rows included, so
                // sheet rows follow the text's lines and section breaks stay as empty rows.
                sb.Append("<row r=\"").Append((r + 1).ToString(CultureInfo.InvariantCulture)).Append("\">");
                for (int c = 0; c < rows[r].Count; c++)
                {
                    string v = rows[r][c];
                    // Empty cells are left out, but c still advances, so the next cell keeps its
                    // column letter.
                    if (v.Length == 0) continue;
                    string refName = Column(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                    // A cell is written as a number only when its trimmed text matches Number: an
                    // optional minus, then 0 or a 1 to 11 digit integer without a leading zero,
                    // then an optional decimal part. "-12.50" becomes a number, while "007", "1e5"
                    // and "1,000" stay text, which keeps codes with leading zeros intact.
                    if (Number.IsMatch(v.Trim()))
                        sb.Append("<c r=\"").Append(refName).Append("\"><v>").Append(v.Trim()).Append("</v></c>");
                    else
                        Text(sb, refName, v, 0);
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        /// <summary>A text cell (style 0: plain); an empty text gives none.</summary>
        internal static void Text(StringBuilder sb, string at, string text, int style)
        {
            // Null or empty text writes no cell, but whitespace-only text still writes one.
            if (string.IsNullOrEmpty(text)) return;
            // Style 0 leaves out the s attribute and so uses the default style; xml:space preserve
            // keeps leading and trailing spaces; characters XML cannot carry are removed before
            // escaping.
            sb.Append("<c r=\"").Append(at).Append("\" t=\"inlineStr\"").Append(style != 0 ? " s=\"" + style.ToString(CultureInfo.InvariantCulture) + "\"" : "")
              .Append("><is><t xml:space=\"preserve\">").Append(SecurityElement.Escape(XmlSafe(text))).Append("</t></is></c>");
        }

        /// <summary>Characters XML 1.0 cannot carry are dropped.</summary>
        static string XmlSafe(string v)
        {
            var sb = new StringBuilder(v.Length);
            // Tab, newline and carriage return are the only control characters kept, and U+FFFE
            // and U+FFFF are dropped too; surrogate halves are kept, so characters outside the
            // basic plane survive as pairs.
            foreach (char ch in v) if (ch == '\t' || ch == '\n' || ch == '\r' || (ch >= 0x20 && ch != '\uFFFE' && ch != '\uFFFF')) sb.Append(ch);
            return sb.ToString();
        }

        internal static string Column(int i)
        {
            string s = "";
            // The zero-based index is made one-based for a base-26 count with no zero digit: 0
            // gives A and 25 gives Z, while 26 becomes 27, which gives A with 1 left over and then
            // another A, so AA.
            i++;
            while (i > 0) { int m = (i - 1) % 26; s = (char)('A' + m) + s; i = (i - 1) / 26; }
            return s;
        }

        static void Put(ZipArchive zip, string name, string xml)
        {
            ZipArchiveEntry e = zip.CreateEntry(name, CompressionLevel.Optimal);
            // Entries are written as UTF-8 without a byte order mark, matching the encoding stated
            // in the XML declarations.
            using (var w = new StreamWriter(e.Open(), new UTF8Encoding(false))) w.Write(xml);
        }
    }
}
