/*
 * Holds one checklist step and converts it to and from JSON, using the same snake_case keys in
 * both directions.
 */
namespace ZalteRio
{
    /// <summary>One step of an on- or offboarding checklist: what, who does it, by when, and when it was ticked.</summary>
    public class ChecklistItem
    {
        public string Id = "";
        public string Text = "";
        public string Assignee = "";
        public string Due = "";
        /// <summary>
        /// Read back with JsonText.Bool, the only field that is not text.
        /// </summary>
        public bool Done;
        public string DoneBy = "";
        public string DoneAt = "";

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("text", Text).Set("assignee", Assignee).Set("due", Due)
                .Set("done", Done).Set("done_by", DoneBy).Set("done_at", DoneAt);
        }

        public static ChecklistItem FromJson(object v)
        {
            if (v == null) return null;
            var i = new ChecklistItem
            {
                Id = JsonText.Str(v, "id"), Text = JsonText.Str(v, "text"), Assignee = JsonText.Str(v, "assignee"),
                Due = JsonText.Str(v, "due"), Done = JsonText.Bool(v, "done"), DoneBy = JsonText.Str(v, "done_by"), DoneAt = JsonText.Str(v, "done_at")
            };
            // A step with no id reads as null, which Checklist.FromJson then leaves out of the
            // list.
            return i.Id.Length > 0 ? i : null;
        }
    }
}
