using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// A blend recipe kept for next time (weigh-formulas.json): its parts as percents of a size
    /// in a unit, the container it goes in, and whose it is: a customer's own, or the house's
    /// (no customer). A formula is sold again in any size (For), and made from what was mixed
    /// at the counter (FromAsk), amounts turned into percents.
    /// </summary>
    public sealed class BlendFormula
    {
        public string Id = "";
        public int No;
        public string Name = "";
        /// <summary>The customer it belongs to; "" for a house formula.</summary>
        public string ClientId = "";
        public decimal Size;
        public string Unit = "ml";
        public string Container = "";
        public bool Fee = true;
        public List<BlendPart> Parts = new List<BlendPart>();
        public DateTime Updated = DateTime.MinValue;
        public string By = "";
        /// <summary>Set by FromAsk when the amounts were in units that do not convert.</summary>
        private string _unitError = "";

        public bool House { get { return string.IsNullOrEmpty(ClientId); } }

        /// <summary>"" when the formula can be kept, else the text key of what is wrong
        /// ({0} = its name).</summary>
        public string Check()
        {
            if (Fmt.IsBlank(Name)) return "wgt_err_blend_name";
            if (_unitError.Length > 0) return "wgt_err_unit";
            if (Parts.Count == 0) return "wgt_err_blend_empty";
            if (Size <= 0m) return "wgt_err_blend_size";
            decimal sum = 0m;
            foreach (BlendPart p in Parts)
            {
                if (p == null || Fmt.IsBlank(p.Pid) || p.Percent <= 0m) return "wgt_err_blend_empty";
                sum += p.Percent;
            }
            if (Math.Abs(sum - 100m) > 0.5m) return "wgt_err_blend_pct";
            return "";
        }

        /// <summary>The blend to make from this formula in a size (the parts' percents as they
        /// are); null with the error's text key when the size or unit won't do.</summary>
        public BlendAsk For(decimal size, string unit, int no, IList<WeighUnit> units, out string error)
        {
            error = "";
            if (size <= 0m) { error = "wgt_err_blend_size"; return null; }
            string u = Fmt.IsBlank(unit) ? Unit : unit;
            if (!WeighUnits.Measured(u, units)) { error = "wgt_err_unit"; return null; }
            if (Parts.Count == 0) { error = "wgt_err_blend_empty"; return null; }
            BlendAsk a = new BlendAsk { No = no, Name = Name, Size = size, SizeUnit = u, Container = Container, Fee = Fee };
            foreach (BlendPart p in Parts)
                a.Parts.Add(new BlendPart { Pid = p.Pid, Percent = p.Percent });
            return a;
        }

        /// <summary>
        /// A formula from a blend made at the counter. Percent parts are kept with the blend's
        /// size; amount parts are brought into one unit (the first part's) and become percents of
        /// their sum, which is the formula's size.
        /// </summary>
        public static BlendFormula FromAsk(BlendAsk a, string name, string clientId, IList<Product> products, IList<WeighUnit> units)
        {
            BlendFormula f = new BlendFormula { Name = (name ?? "").Trim(), ClientId = clientId ?? "", Container = a.OwnBottle ? "" : (a.Container ?? ""), Fee = a.Fee };
            bool byPercent = false;
            foreach (BlendPart p in a.Parts) if (p != null && p.Percent > 0m) byPercent = true;
            if (byPercent)
            {
                f.Size = a.Size;
                f.Unit = a.SizeUnit ?? "";
                foreach (BlendPart p in a.Parts)
                    if (p != null && p.Percent > 0m) f.Parts.Add(new BlendPart { Pid = p.Pid, Percent = p.Percent });
                return f;
            }
            string common = "";
            List<KeyValuePair<string, decimal>> amounts = new List<KeyValuePair<string, decimal>>();
            foreach (BlendPart p in a.Parts)
            {
                if (p == null || p.Amount <= 0m) continue;
                string u = p.Unit;
                if (Fmt.IsBlank(u))
                {
                    Product prod = null;
                    if (products != null) foreach (Product x in products) if (x != null && x.Id == p.Pid) { prod = x; break; }
                    u = WeighEntry.ProductUnit(prod, units);
                }
                if (common.Length == 0) common = u;
                decimal q;
                if (!WeighUnits.Convert(p.Amount, u, common, units, out q)) { f._unitError = u; q = 0m; }
                amounts.Add(new KeyValuePair<string, decimal>(p.Pid, q));
            }
            decimal total = 0m;
            foreach (KeyValuePair<string, decimal> kv in amounts) total += kv.Value;
            f.Unit = common.Length > 0 ? common : "ml";
            f.Size = total;
            decimal left = 100m;
            for (int i = 0; i < amounts.Count; i++)
            {
                decimal pct = total <= 0m ? 0m
                    : i == amounts.Count - 1 ? left : Math.Round(amounts[i].Value * 100m / total, 2, MidpointRounding.AwayFromZero);
                left -= pct;
                f.Parts.Add(new BlendPart { Pid = amounts[i].Key, Percent = pct });
            }
            return f;
        }

        /// <summary>The formulas to offer: the customer's own first, then (when asked) the
        /// house's; each group by name. With no customer, the house's only.</summary>
        public static List<BlendFormula> Of(List<BlendFormula> all, string clientId, bool house)
        {
            List<BlendFormula> mine = new List<BlendFormula>(), shop = new List<BlendFormula>();
            foreach (BlendFormula f in all ?? new List<BlendFormula>())
            {
                if (f == null) continue;
                if (f.House) { if (house) shop.Add(f); }
                else if (!string.IsNullOrEmpty(clientId) && f.ClientId == clientId) mine.Add(f);
            }
            Comparison<BlendFormula> byName = delegate(BlendFormula x, BlendFormula y)
            { return string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase); };
            mine.Sort(byName);
            shop.Sort(byName);
            mine.AddRange(shop);
            return mine;
        }

        public JsonObj ToJson()
        {
            List<object> parts = new List<object>();
            foreach (BlendPart p in Parts)
                parts.Add(JsonText.Obj().Set("pid", p.Pid ?? "").Set("pct", Money.ToPctHundredths(p.Percent)));
            return JsonText.Obj()
                .Set("id", Id).Set("no", No).Set("name", Name).Set("client", ClientId)
                .Set("size", Money.ToThousandths(Size)).Set("unit", Unit ?? "").Set("container", Container ?? "").Set("fee", Fee)
                .Set("parts", parts)
                .Set("updated", Updated == DateTime.MinValue ? "" : Updated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Set("by", By ?? "");
        }

        /// <summary>A formula from its stored form; an unreadable one comes back with no id.</summary>
        public static BlendFormula FromJson(object o)
        {
            BlendFormula f = new BlendFormula();
            if (!(o is Dictionary<string, object>)) return f;
            f.Id = JsonText.Str(o, "id");
            f.No = JsonText.Int(o, "no", 0);
            f.Name = JsonText.Str(o, "name");
            f.ClientId = JsonText.Str(o, "client");
            f.Size = Money.FromThousandths(JsonText.Long(o, "size"));
            f.Unit = JsonText.Str(o, "unit");
            f.Container = JsonText.Str(o, "container");
            f.Fee = JsonText.Bool(o, "fee", true);
            foreach (object p in JsonText.Arr(o, "parts"))
            {
                string pid = JsonText.Str(p, "pid");
                if (pid.Length > 0) f.Parts.Add(new BlendPart { Pid = pid, Percent = Money.FromPctHundredths(JsonText.Long(p, "pct")) });
            }
            DateTime t;
            if (DateTime.TryParseExact(JsonText.Str(o, "updated"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) f.Updated = t;
            f.By = JsonText.Str(o, "by");
            return f;
        }
    }
}
