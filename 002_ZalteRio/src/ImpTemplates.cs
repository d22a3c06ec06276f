/*
 * Builds a fill-in import file for one kind: a header row of the kind's field labels in the given
 * locale, then one example row, joined as CSV text. An unknown kind falls back to products, both
 * in the file name and in the fields written. The text is turned into UTF-8 bytes with a byte
 * order mark in front. Those bytes are returned as they are, or handed to CsvFormatExport.Convert
 * when the extension asks for xlsx.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>A blank file to fill in for an import: the fields of the kind as its header, in
    /// the owner's language (the import reads those headers back), and one example row, as CSV
    /// (UTF-8) or as an Excel workbook.</summary>
    public static class ImpTemplates
    {
        public static string FileName(string kind, string ext)
        {
            string k = Array.IndexOf(ImpKinds.All, kind) >= 0 ? kind : "products";
            // A blank extension gives csv; otherwise a leading dot is dropped and the extension is
            // lowercased, so kind "x" with " .XLSX" gives "import-products.xlsx".
            return "import-" + k + "." + (Fmt.IsBlank(ext) ? "csv" : ext.Trim().TrimStart('.').ToLowerInvariant());
        }

        static string Example(string kind, string key, CountryProfile country)
        {
            // The case label is kind and field key joined by ':'; any field with no case gets an
            // empty example cell.
            switch (kind + ":" + key)
            {
                case "products:name": return "Cola 330 ml";
                case "products:barcode": return "5449000000996";
                case "products:category": return "Beverages";
                case "products:price": return "15.00";
                case "products:cost": return "11.50";
                case "products:stock": return "24";
                case "products:unit": return "can";
                case "products:par": return "12";
                case "products:expiry": return DateTime.Today.AddMonths(6).ToString("yyyy-MM-dd", Fmt.Inv);
                case "products:alt_name": return "Cola";
                case "products:active": return "1";
                case "products:by_weight": return "0";
                case "customers:name": case "suppliers:name": return kind == "customers" ? "Ahmed Ali" : "Nile Trading";
                case "customers:phone": case "suppliers:phone":
                    // Any '+' already on the dial code is stripped before one is added, so "20"
                    // and "+20" both give "+20 100 000 0000".
                    return country != null && !Fmt.IsBlank(country.DialCode) ? "+" + country.DialCode.TrimStart('+') + " 100 000 0000" : "0100 000 0000";
                case "customers:balance": case "suppliers:balance": return "250.00";
                case "customers:wholesale": return "0";
                case "stock:barcode": return "5449000000996";
                case "stock:name": return "Cola 330 ml";
                case "stock:qty": return "24";
                case "stock:cost": return "11.50";
                default: return "";
            }
        }

        public static byte[] Build(string kind, string locale, string ext, CountryProfile country)
        {
            string k = Array.IndexOf(ImpKinds.All, kind) >= 0 ? kind : "products";
            List<ImpField> fields = ImpKinds.Fields(k);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Count; i++) sb.Append(i > 0 ? "," : "").Append(Csv(ImpKinds.Label(k, fields[i].Key, locale)));
            sb.Append("\r\n");
            // Both rows walk the same field list, so each example sits under its own label.
            for (int i = 0; i < fields.Count; i++) sb.Append(i > 0 ? "," : "").Append(Csv(Example(k, fields[i].Key, country)));
            sb.Append("\r\n");
            // Encoding.UTF8.GetBytes writes no byte order mark, so the preamble is copied in front
            // of the body by hand.
            byte[] text = new UTF8Encoding(true).GetPreamble();
            byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] csv = new byte[text.Length + body.Length];
            Buffer.BlockCopy(text, 0, csv, 0, text.Length);
            Buffer.BlockCopy(body, 0, csv, text.Length, body.Length);
            string x = (ext ?? "").Trim().TrimStart('.').ToLowerInvariant();
            // Any extension other than xlsx, blank and "csv" included, gets the CSV bytes.
            if (x != "xlsx") return csv;
            // Arabic and Urdu locales set the workbook to right-to-left.
            bool rtl = (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase) || (locale ?? "").StartsWith("ur", StringComparison.OrdinalIgnoreCase);
            return CsvFormatExport.Convert(csv, FileName(k, "xlsx"), "xlsx", rtl);
        }

        static string Csv(string v)
        {
            string s = v ?? "";
            // A value with a comma, quote or line break is wrapped in quotes with inner quotes
            // doubled: a"b becomes "a""b".
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
