/*
 * Stores one punch held for a human decision, with its JSON round trip. ToJson writes the optional
 * fields only when they are set. FromJson caps text lengths and normalizes status, so a stored
 * record reads back in a known shape.
 */
namespace ZalteRio
{
    /// <summary>Una marcada que quedó esperando decisión humana: aquí queda, con su
    /// marcada ya armada, hasta que alguien la aprueba o la descarta.</summary>
    public sealed class HrApproval
    {
        public const string Pending = "pending";
        public const string Approved = "approved";
        public const string Dropped = "dropped";

        public string Id = "";
        public string Kind = "punch";
        public string Device = "";
        public string Raw = "";
        public string Why = "";
        public string Status = Pending;   // Pending | Approved | Dropped
        public string By = "";
        public string At = "";
        public Punch Punch;              // la marcada, ya armada

        public JsonObj ToJson()
        {
            var o = JsonText.Obj()
                .Set("id", Id).Set("kind", Kind).Set("dev", Device).Set("raw", Raw)
                .Set("status", Status);
            // why is written only when non-empty, and by and at are written together only when By
            // is set.
            if (Why.Length > 0) o.Set("why", Why);
            if (By.Length > 0) o.Set("by", By).Set("at", At);
            if (Punch != null) o.Set("punch", Punch.ToJson());
            return o;
        }

        public static HrApproval FromJson(object v)
        {
            if (v == null) return null;
            // HrKeys.Cut caps the text fields at 40, 60 or 120 characters; At is kept as stored.
            var n = new HrApproval
            {
                Id = HrKeys.Cut(JsonText.Str(v, "id"), 40),
                Kind = JsonText.Str(v, "kind", "punch"),
                Device = HrKeys.Cut(JsonText.Str(v, "dev"), 40),
                Raw = HrKeys.Cut(JsonText.Str(v, "raw"), 120),
                Why = HrKeys.Cut(JsonText.Str(v, "why"), 60),
                By = HrKeys.Cut(JsonText.Str(v, "by"), 60),
                At = JsonText.Str(v, "at"),
            };
            string s = JsonText.Str(v, "status");
            // Any other status, including a missing one, reads back as pending.
            n.Status = s == Approved || s == Dropped ? s : Pending;
            var p = JsonText.Obj(v, "punch");
            if (p != null) n.Punch = Punch.FromJson(p);
            // A record with no id or no readable punch is discarded as null.
            return n.Id.Length > 0 && n.Punch != null ? n : null;
        }
    }
}
