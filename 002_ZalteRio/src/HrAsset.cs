/*
 * Records one item issued to staff, with its issue and return details, and converts it to and from
 * JSON. Status is held to three values: FromJson turns any other or missing status into "store".
 * Outstanding treats issued and lost items as still owed back, and a record without an id is
 * rejected on load.
 */
namespace ZalteRio
{
    /// <summary>Something the shop issues to staff (a laptop, a phone, a uniform, keys...): in
    /// store, issued to someone, or lost while issued.</summary>
    public class HrAsset
    {
        /// <summary>
        /// These are the kinds offered. FromJson does not check Kind against this list; it only
        /// defaults a missing kind to "other".
        /// </summary>
        public static readonly string[] Kinds = { "laptop", "phone", "tablet", "uniform", "key", "card", "tool", "vehicle", "other" };

        public string Id = "";
        public string Kind = "other";
        public string Name = "";
        public string Tag = "";
        /// <summary>Minor units.</summary>
        public long Value;
        public string Notes = "";
        /// <summary>store, issued or lost.</summary>
        public string Status = "store";
        public string Staff = "";
        public string Holder = "";
        public string IssuedOn = "";
        public string Condition = "";
        public string ReturnedOn = "";

        /// <summary>Still owed back by the holder: issued, or lost while issued.</summary>
        public bool Outstanding { get { return Status == "issued" || Status == "lost"; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("name", Name).Set("tag", Tag).Set("value", Value)
                .Set("notes", Notes).Set("status", Status).Set("staff", Staff).Set("holder", Holder).Set("issued", IssuedOn)
                .Set("condition", Condition).Set("returned", ReturnedOn);
        }

        public static HrAsset FromJson(object v)
        {
            if (v == null) return null;
            var a = new HrAsset
            {
                Id = JsonText.Str(v, "id"), Kind = JsonText.Str(v, "kind", "other"), Name = JsonText.Str(v, "name"), Tag = JsonText.Str(v, "tag"),
                Value = JsonText.Long(v, "value"), Notes = JsonText.Str(v, "notes"), Status = JsonText.Str(v, "status", "store"),
                Staff = JsonText.Str(v, "staff"), Holder = JsonText.Str(v, "holder"), IssuedOn = JsonText.Str(v, "issued"),
                Condition = JsonText.Str(v, "condition"), ReturnedOn = JsonText.Str(v, "returned")
            };
            // Normalises the status, so Outstanding and any other status check only ever see
            // store, issued or lost.
            if (a.Status != "issued" && a.Status != "lost") a.Status = "store";
            // A record with an empty id could not be matched again later, so it is returned as
            // null instead.
            return a.Id.Length > 0 ? a : null;
        }
    }
}
