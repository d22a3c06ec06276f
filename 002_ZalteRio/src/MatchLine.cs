using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One product of the three-way match: what the order asked for (Ordered, at
    /// PoCost), what came in and is not billed by another invoice (Received), and what this
    /// invoice bills (Invoiced, at Price). Quantities in thousandths, money in minor units;
    /// PricePct is how far the invoice's price stands from the order's, in hundredths of a
    /// percent (1250 = +12.5 %). Issues are the kinds found (see <see cref="ProcText.Kinds"/>).</summary>
    public class MatchLine
    {
        public string Pid = "";
        public string Name = "";
        public bool OnPo;
        public long Ordered;
        public long Received;
        public long Invoiced;
        public long PoCost;
        public long Price;
        public long PricePct;
        public List<string> Issues = new List<string>();

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("pid", Pid ?? "").Set("name", Name ?? "").Set("on_po", OnPo)
                .Set("ordered", Ordered).Set("received", Received).Set("invoiced", Invoiced)
                .Set("po_cost", PoCost).Set("price", Price).Set("price_pct", PricePct)
                .Set("issues", new List<string>(Issues));
        }

        public static MatchLine FromJson(object o)
        {
            var m = new MatchLine
            {
                Pid = JsonText.Str(o, "pid"), Name = JsonText.Str(o, "name"), OnPo = JsonText.Bool(o, "on_po"),
                Ordered = JsonText.Long(o, "ordered"), Received = JsonText.Long(o, "received"),
                Invoiced = JsonText.Long(o, "invoiced"), PoCost = JsonText.Long(o, "po_cost"),
                Price = JsonText.Long(o, "price"), PricePct = JsonText.Long(o, "price_pct")
            };
            foreach (object k in JsonText.Arr(o, "issues"))
                if (k is string && ((string)k).Length > 0) m.Issues.Add((string)k);
            return m;
        }
    }
}
