namespace ZalteRio
{
    /// <summary>One line of an end-of-service settlement: a key (salary, leave, gratuity,
    /// notice, loans, advances, assets, other), its label, how it was worked out, and the amount
    /// (negative when it is taken from the person).</summary>
    public class SettleLine
    {
        public string Key = "";
        public string Label = "";
        public string Detail = "";
        public long Amount;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("key", Key).Set("label", Label).Set("detail", Detail).Set("amount", Amount);
        }

        public static SettleLine FromJson(object v)
        {
            if (v == null) return null;
            var l = new SettleLine { Key = JsonText.Str(v, "key"), Label = JsonText.Str(v, "label"), Detail = JsonText.Str(v, "detail"), Amount = JsonText.Long(v, "amount") };
            return l.Key.Length > 0 ? l : null;
        }
    }
}
