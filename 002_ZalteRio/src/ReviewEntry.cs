/*
 * Keeps one person's review for a cycle and converts it to and from a JSON object. ToJson writes
 * every field, with the goals as text and done pairs. FromJson reads those fields back, turns any
 * unknown status into open, drops goals that have no text, and gives null for a record with no id.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One person's review in a cycle: the goals, the person's own rating and words,
    /// the manager's rating and notes, and where it stands (open, self_done, done).</summary>
    public class ReviewEntry
    {
        public string Id = "";
        public string Cycle = "";
        public string Staff = "";
        public string Name = "";
        public List<ReviewGoal> Goals = new List<ReviewGoal>();
        public string SelfRating = "";
        public string SelfNotes = "";
        public string MgrRating = "";
        public string MgrNotes = "";
        public string Status = "open";
        public string By = "";
        public string DoneAt = "";

        public JsonObj ToJson()
        {
            var goals = new List<object>();
            foreach (ReviewGoal g in Goals) goals.Add(JsonText.Obj().Set("text", g.Text).Set("done", g.Done));
            return JsonText.Obj().Set("id", Id).Set("cycle", Cycle).Set("staff", Staff).Set("name", Name).Set("goals", goals)
                .Set("self_rating", SelfRating).Set("self_notes", SelfNotes).Set("mgr_rating", MgrRating).Set("mgr_notes", MgrNotes)
                .Set("status", Status).Set("by", By).Set("done_at", DoneAt);
        }

        public static ReviewEntry FromJson(object v)
        {
            if (v == null) return null;
            var e = new ReviewEntry
            {
                Id = JsonText.Str(v, "id"), Cycle = JsonText.Str(v, "cycle"), Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"),
                SelfRating = JsonText.Str(v, "self_rating"), SelfNotes = JsonText.Str(v, "self_notes"), MgrRating = JsonText.Str(v, "mgr_rating"),
                MgrNotes = JsonText.Str(v, "mgr_notes"), Status = JsonText.Str(v, "status", "open"), By = JsonText.Str(v, "by"),
                DoneAt = JsonText.Str(v, "done_at")
            };
            // Any other value becomes open, including a missing one or one spelled with different
            // case such as "Done", so later code only ever sees open, self_done or done.
            if (e.Status != "self_done" && e.Status != "done") e.Status = "open";
            foreach (object g in JsonText.Arr(v, "goals"))
            {
                string t = JsonText.Str(g, "text");
                // A goal with empty text is skipped, so a round trip can return fewer goals than
                // were written.
                if (t.Length > 0) e.Goals.Add(new ReviewGoal { Text = t, Done = JsonText.Bool(g, "done") });
            }
            // A record with an empty id gives null, so callers only get entries they can find
            // again by id.
            return e.Id.Length > 0 ? e : null;
        }
    }
}
