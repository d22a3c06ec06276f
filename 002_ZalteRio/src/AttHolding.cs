namespace ZalteRio
{
    /// <summary>A device code no one is mapped to yet: its punches wait here (counted) until the
    /// code is mapped to a person or dropped.</summary>
    public class AttHolding
    {
        public string Device = "";
        public string Code = "";
        public string Name = "";
        public int Count;
        public string LastSeen = "";

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("dev", Device).Set("code", Code).Set("name", Name).Set("count", Count).Set("seen", LastSeen);
        }

        public static AttHolding FromJson(object v)
        {
            if (v == null) return null;
            var h = new AttHolding
            {
                Device = JsonText.Str(v, "dev"), Code = JsonText.Str(v, "code"), Name = JsonText.Str(v, "name"),
                Count = JsonText.Int(v, "count"), LastSeen = JsonText.Str(v, "seen")
            };
            return h.Code.Length > 0 ? h : null;
        }
    }
}
