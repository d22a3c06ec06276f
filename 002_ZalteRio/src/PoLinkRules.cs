using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Purchase orders kept in the cloud: the path that sends one to its supplier and the order
    /// read from the server's JSON (money in minor units, quantities in thousandths, moments ISO
    /// 8601, dates "yyyy-MM-dd", as on the rest of the wire).
    /// </summary>
    public static class PoLinkRules
    {
        /// <summary>The API path that sends order number no to its supplier (POST, with the
        /// channel: "whatsapp" answers the link to open as "wa", "link" the order's page as "url").</summary>
        public static string SendPath(int no)
        {
            return "/v1/purchase-orders/" + no.ToString(Fmt.Inv) + "/send";
        }

        /// <summary>An order from one item of the server's list; an empty order for anything
        /// that is not an object.</summary>
        public static PurchaseOrder OrderFromJson(object o)
        {
            var po = new PurchaseOrder();
            if (!(o is Dictionary<string, object>)) return po;
            po.Id = JsonText.Str(o, "id");
            po.No = JsonText.Int(o, "no", JsonText.Int(o, "number"));
            DateTimeOffset at;
            if (Stamps.TryParseIso(JsonText.Str(o, "time"), out at) || Stamps.TryParseIso(JsonText.Str(o, "created_at"), out at))
                po.Time = Stamps.Local(at);
            po.SupplierId = JsonText.Str(o, "supplier_id");
            po.SupplierName = JsonText.Str(o, "supplier_name");
            object sup = JsonText.Get(o, "supplier");
            if (sup is Dictionary<string, object>)
            {
                if (po.SupplierId.Length == 0) po.SupplierId = JsonText.Str(sup, "id");
                if (po.SupplierName.Length == 0) po.SupplierName = JsonText.Str(sup, "name");
            }
            else if (sup is string && po.SupplierName.Length == 0) po.SupplierName = (string)sup;
            po.Note = JsonText.Str(o, "note");
            po.Cashier = JsonText.Str(o, "cashier", JsonText.Str(o, "by"));
            po.Expected = Fmt.ParseDate(JsonText.Str(o, "expected"));
            string status = JsonText.Str(o, "status").Trim().ToUpperInvariant();
            po.Status = status.Length > 0 ? status : "OPEN";
            foreach (object x in JsonText.Arr(o, "lines"))
            {
                if (!(x is Dictionary<string, object>)) continue;
                po.Lines.Add(new PoLine
                {
                    ProductId = JsonText.Str(x, "pid", JsonText.Str(x, "product_id")),
                    ProductName = JsonText.Str(x, "name"),
                    Barcode = JsonText.Str(x, "barcode"),
                    Qty = Money.FromThousandths(JsonText.Long(x, "qty")),
                    Packs = JsonText.Int(x, "packs"),
                    UnitsPerPack = Money.FromThousandths(JsonText.Long(x, "units_per_pack")),
                    UnitCost = Money.FromMinor(JsonText.Long(x, "unit_cost", JsonText.Long(x, "cost"))),
                    Received = Money.FromThousandths(JsonText.Long(x, "received"))
                });
            }
            return po;
        }
    }
}
