/*
 * Lists the kinds an import can bring in and, for each, its fields with their type, whether they
 * are required, and the header words that name them in English and Arabic. ImpEngine matches
 * headers against these words through FieldFor, checks values by the field types in Readable, and
 * blocks a check when a required field has no column. Label gives a field's name in a language,
 * and BaseKey strips the ":values" mark that the engine adds to value-guessed columns.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What an import can bring in, and the fields of each: products, customers (with
    /// what each owes), suppliers (with what the shop owes each) and stock counts.</summary>
    public static class ImpKinds
    {
        /// <summary>
        /// The order matters: when no kind is given, a score tie on one sheet goes to the kind
        /// listed first.
        /// </summary>
        public static readonly string[] All = { "products", "customers", "suppliers", "stock" };

        /// <summary>
        /// Within a kind, the field order is the matching order, so an earlier field wins a word
        /// shared with a later one. The products "stock" field lists "balance" and "الرصيد", which
        /// go to stock there, not to any balance field. Stock has no required key field; Check
        /// instead demands a barcode or a name column.
        /// </summary>
        static readonly Dictionary<string, List<ImpField>> _fields = new Dictionary<string, List<ImpField>>
        {
            { "products", new List<ImpField> {
                new ImpField("name", "text", true, "name", "product", "product name", "item", "item name", "title", "description", "اسم", "الاسم", "اسم الصنف", "الصنف", "المنتج", "اسم المنتج", "البيان"),
                new ImpField("barcode", "code", false, "barcode", "bar code", "ean", "upc", "gtin", "code", "item code", "sku", "الباركود", "باركود", "كود", "الكود"),
                new ImpField("category", "text", false, "category", "group", "department", "family", "الفئة", "التصنيف", "القسم", "المجموعة"),
                new ImpField("price", "money", false, "price", "sell price", "selling price", "retail price", "unit price", "السعر", "سعر البيع", "سعر"),
                new ImpField("cost", "money", false, "cost", "cost price", "purchase price", "buy price", "التكلفة", "سعر الشراء", "سعر التكلفة"),
                new ImpField("stock", "qty", false, "stock", "qty", "quantity", "on hand", "balance", "الكمية", "المخزون", "الرصيد"),
                new ImpField("unit", "text", false, "unit", "uom", "الوحدة"),
                new ImpField("par", "qty", false, "par", "min stock", "minimum", "reorder level", "حد الطلب"),
                new ImpField("expiry", "date", false, "expiry", "expiry date", "expires", "best before", "تاريخ الانتهاء", "الصلاحية"),
                new ImpField("alt_name", "text", false, "english name", "name en", "name 2", "alt name", "الاسم الانجليزي"),
                new ImpField("sale_price", "money", false, "offer price", "promo price", "سعر العرض"),
                new ImpField("price2", "money", false, "wholesale", "wholesale price", "سعر الجملة"),
                new ImpField("by_weight", "bool", false, "by weight", "weighed", "بالوزن"),
                new ImpField("active", "bool", false, "active", "visible", "نشط"),
            } },
            { "customers", new List<ImpField> {
                new ImpField("name", "text", true, "name", "customer", "customer name", "client", "الاسم", "اسم العميل", "العميل"),
                new ImpField("phone", "phone", false, "phone", "mobile", "tel", "telephone", "whatsapp", "الهاتف", "الموبايل", "الجوال", "رقم الهاتف", "تليفون"),
                new ImpField("balance", "money", false, "balance", "owed", "due", "debt", "credit", "الرصيد", "المديونية", "مستحق", "عليه"),
                new ImpField("tax_no", "text", false, "tax no", "tax number", "vat number", "trn", "الرقم الضريبي"),
                new ImpField("address", "text", false, "address", "العنوان"),
                new ImpField("note", "text", false, "note", "notes", "ملاحظات"),
                new ImpField("wholesale", "bool", false, "wholesale", "جملة"),
            } },
            { "suppliers", new List<ImpField> {
                new ImpField("name", "text", true, "name", "supplier", "supplier name", "vendor", "company", "الاسم", "المورد", "اسم المورد", "الشركة"),
                new ImpField("phone", "phone", false, "phone", "mobile", "tel", "telephone", "الهاتف", "الموبايل", "الجوال"),
                new ImpField("balance", "money", false, "balance", "owed", "due", "payable", "الرصيد", "مستحق", "له"),
                new ImpField("note", "text", false, "note", "notes", "ملاحظات"),
            } },
            { "stock", new List<ImpField> {
                new ImpField("barcode", "code", false, "barcode", "bar code", "ean", "code", "item code", "sku", "الباركود", "باركود", "كود"),
                new ImpField("name", "text", false, "name", "product", "item", "اسم", "الاسم", "الصنف", "المنتج"),
                new ImpField("qty", "qty", true, "qty", "quantity", "count", "counted", "stock", "on hand", "الكمية", "العدد", "المخزون", "الجرد"),
                new ImpField("cost", "money", false, "cost", "unit cost", "التكلفة", "سعر الشراء"),
                new ImpField("expiry", "date", false, "expiry", "expiry date", "best before", "تاريخ الانتهاء", "الصلاحية"),
            } },
        };

        /// <summary>The fields of a kind, in the order the mapping lists them (empty for an unknown kind).</summary>
        public static List<ImpField> Fields(string kind)
        {
            List<ImpField> f;
            // A known kind returns the shared list itself; an unknown kind gets a fresh empty
            // list, so callers never see null.
            return kind != null && _fields.TryGetValue(kind, out f) ? f : new List<ImpField>();
        }

        public static ImpField Field(string kind, string key)
        {
            // Keys carrying a ":values" mark match their plain field.
            string k = BaseKey(key);
            foreach (ImpField f in Fields(kind)) if (f.Key == k) return f;
            return null;
        }

        /// <summary>A field's name in a language: "imp_f_&lt;kind&gt;_&lt;key&gt;" when the texts have it,
        /// else "imp_f_&lt;key&gt;".</summary>
        public static string Label(string kind, string key, string locale)
        {
            string k = BaseKey(key);
            string specific = "imp_f_" + kind + "_" + k;
            // The kind-specific label is used unless the lookup returns the key unchanged; then
            // the general "imp_f_<key>" text is used.
            string t = L.GetIn(specific, locale);
            return t != specific ? t : L.GetIn("imp_f_" + k, locale);
        }

        /// <summary>A column's field without the mark of how it was found ("barcode:values" is
        /// "barcode": a field read off the values, not the header).</summary>
        public static string BaseKey(string field)
        {
            // Null or empty gives "", which Check and ImpEngine treat as an unmapped column.
            if (string.IsNullOrEmpty(field)) return "";
            int c = field.IndexOf(':');
            return c < 0 ? field : field.Substring(0, c);
        }
    }
}
