/*
 * Holds one employee-file log entry and turns it into JSON and back, fixing the kind and cutting
 * text lengths as it reads.
 */
namespace ZalteRio
{
    /// <summary>One line of an employee file's log: a note or a warning, dated and signed.</summary>
    public class HrNote
    {
        public string Id = "";
        /// <summary>"note" or "warning".</summary>
        public string Kind = "note";
        public string At = "";
        public string By = "";
        public string Text = "";

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("at", At).Set("by", By).Set("text", Text);
        }

        public static HrNote FromJson(object v)
        {
            if (v == null) return null;
            // Any stored kind other than "warning" reads back as "note"; the signer is trimmed and
            // cut to 60 characters, the text to 2000.
            var n = new HrNote
            {
                Id = JsonText.Str(v, "id"), Kind = JsonText.Str(v, "kind", "note") == "warning" ? "warning" : "note",
                At = JsonText.Str(v, "at"), By = HrKeys.Cut(JsonText.Str(v, "by"), 60), Text = HrKeys.Cut(JsonText.Str(v, "text"), 2000)
            };
            // Text that is missing or only spaces returns null.
            return n.Text.Length > 0 ? n : null;
        }
    }
}
