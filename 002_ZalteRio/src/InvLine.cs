namespace ZalteRio
{
    /// <summary>One line of a supplier's invoice as keyed: the product (Pid "" for a charge such
    /// as delivery), the quantity billed in thousandths and the price of one piece in minor units
    /// as the invoice states it (with or without VAT per the invoice's VAT mode).</summary>
    public class InvLine
    {
        public string Pid = "";
        public string Name = "";
        public long Qty;
        public long Price;

        public long Total { get { return ReqLine.LineTotal(Qty, Price); } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("pid", Pid ?? "").Set("name", Name ?? "").Set("qty", Qty).Set("price", Price);
        }

        public static InvLine FromJson(object o)
        {
            return new InvLine { Pid = JsonText.Str(o, "pid"), Name = JsonText.Str(o, "name"),
                Qty = JsonText.Long(o, "qty"), Price = JsonText.Long(o, "price") };
        }
    }
}
