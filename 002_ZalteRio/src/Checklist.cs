/*
 * Holds one person's checklist and converts it to and from the JSON form that ToJson writes, with
 * snake_case keys. FromJson reads the steps through ChecklistItem.FromJson.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>An onboarding or offboarding checklist for one person: its steps, the person's
    /// first or last day, and when it was finished (a finished list is no longer live).</summary>
    public class Checklist
    {
        public string Id = "";
        /// <summary>onboard or offboard.</summary>
        public string Kind = "onboard";
        public string Staff = "";
        public string Name = "";
        public string LastDay = "";
        public List<ChecklistItem> Items = new List<ChecklistItem>();
        public string At = "";
        public string By = "";
        public string DoneAt = "";
        public string DoneBy = "";

        /// <summary>
        /// A list counts as finished as soon as DoneAt holds any text.
        /// </summary>
        public bool Live { get { return DoneAt.Length == 0; } }
        /// <summary>
        /// Counts the ticked items by walking the list each time it is read.
        /// </summary>
        public int DoneCount { get { int n = 0; foreach (ChecklistItem i in Items) if (i.Done) n++; return n; } }

        public JsonObj ToJson()
        {
            var items = new List<object>();
            foreach (ChecklistItem i in Items) items.Add(i.ToJson());
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("staff", Staff).Set("name", Name).Set("last_day", LastDay)
                .Set("items", items).Set("at", At).Set("by", By).Set("done_at", DoneAt).Set("done_by", DoneBy);
        }

        public static Checklist FromJson(object v)
        {
            if (v == null) return null;
            // Any kind other than "offboard", including a missing one, reads as "onboard".
            var c = new Checklist
            {
                Id = JsonText.Str(v, "id"), Kind = JsonText.Str(v, "kind", "onboard") == "offboard" ? "offboard" : "onboard",
                Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"), LastDay = JsonText.Str(v, "last_day"),
                At = JsonText.Str(v, "at"), By = JsonText.Str(v, "by"), DoneAt = JsonText.Str(v, "done_at"), DoneBy = JsonText.Str(v, "done_by")
            };
            // Items that fail to read are dropped rather than stored as null.
            foreach (object x in JsonText.Arr(v, "items"))
            {
                ChecklistItem i = ChecklistItem.FromJson(x);
                if (i != null) c.Items.Add(i);
            }
            // A list with no id is rejected as null, the same as a null input.
            return c.Id.Length > 0 ? c : null;
        }
    }
}
