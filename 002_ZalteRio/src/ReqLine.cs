using System;

namespace ZalteRio
{
    /// <summary>One line of a purchase request: a product (Pid) or a typed line (Pid ""), the
    /// pieces wanted in thousandths and the estimated cost of one piece in minor units (0 for no
    /// estimate), with the product's category (for the budgets) and the supplier it should come
    /// from ("" for none).</summary>
    public class ReqLine
    {
        public string Pid = "";
        public string Name = "";
        public string Cat = "";
        public string Supplier = "";
        public string Note = "";
        /// <summary>Pieces, in thousandths (1.5 pieces = 1500).</summary>
        public long Qty;
        /// <summary>Estimated cost of one piece, in minor units.</summary>
        public long Cost;

        /// <summary>The line's estimate in minor units.</summary>
        public long Total { get { return LineTotal(Qty, Cost); } }

        /// <summary>A quantity in thousandths times a price in minor units, in minor units,
        /// rounded half away from zero (1.5 × 12.50 = 18.75).</summary>
        public static long LineTotal(long qtyThousandths, long priceMinor)
        {
            return (long)Math.Round((decimal)qtyThousandths * priceMinor / 1000m, 0, MidpointRounding.AwayFromZero);
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("pid", Pid ?? "").Set("name", Name ?? "").Set("cat", Cat ?? "")
                .Set("supplier", Supplier ?? "").Set("note", Note ?? "").Set("qty", Qty).Set("cost", Cost);
        }

        public static ReqLine FromJson(object o)
        {
            return new ReqLine
            {
                Pid = JsonText.Str(o, "pid"), Name = JsonText.Str(o, "name"), Cat = JsonText.Str(o, "cat"),
                Supplier = JsonText.Str(o, "supplier"), Note = JsonText.Str(o, "note"),
                Qty = JsonText.Long(o, "qty"), Cost = JsonText.Long(o, "cost")
            };
        }
    }
}
