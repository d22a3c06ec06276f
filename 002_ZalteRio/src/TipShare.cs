/*
 * Holds one person's part of a shared tips pool and converts it to and from a JSON object with
 * matching keys.
 */
namespace ZalteRio
{
    /// <summary>One person's share of a tips pool: the minutes worked and the role points it was shared by.</summary>
    public class TipShare
    {
        public string Staff = "";
        public string Name = "";
        public string Role = "";
        public int Minutes;
        public int Points;
        public long Amount;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("staff", Staff).Set("name", Name).Set("role", Role).Set("minutes", Minutes)
                .Set("points", Points).Set("amount", Amount);
        }

        public static TipShare FromJson(object v)
        {
            if (v == null) return null;
            var s = new TipShare
            {
                Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"), Role = JsonText.Str(v, "role"),
                Minutes = JsonText.Int(v, "minutes"), Points = JsonText.Int(v, "points"), Amount = JsonText.Long(v, "amount")
            };
            // An entry with an empty staff value is dropped and returns null, just like a null
            // input.
            return s.Staff.Length > 0 ? s : null;
        }
    }
}
