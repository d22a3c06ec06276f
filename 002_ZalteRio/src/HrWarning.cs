namespace ZalteRio
{
    /// <summary>A disciplinary warning: verbal, written or final, on a day, with the facts; it
    /// may have a warning letter; a voided warning stays listed.</summary>
    public class HrWarning
    {
        public string Id = "";
        public string Staff = "";
        public string Name = "";
        public string Level = "written";
        public string Day = "";
        public string Text = "";
        /// <summary>The warning letter's id, "" until one is written.</summary>
        public string Letter = "";
        public string By = "";
        public string At = "";
        public bool Void;
        public string VoidBy = "";

        public bool IsVoid { get { return Void; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("name", Name).Set("level", Level).Set("day", Day)
                .Set("text", Text).Set("letter", Letter).Set("by", By).Set("at", At).Set("void", Void).Set("void_by", VoidBy);
        }

        public static HrWarning FromJson(object v)
        {
            if (v == null) return null;
            var w = new HrWarning
            {
                Id = JsonText.Str(v, "id"), Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"),
                Level = JsonText.Str(v, "level", "written"), Day = JsonText.Str(v, "day"), Text = JsonText.Str(v, "text"),
                Letter = JsonText.Str(v, "letter"), By = JsonText.Str(v, "by"), At = JsonText.Str(v, "at"),
                Void = JsonText.Bool(v, "void"), VoidBy = JsonText.Str(v, "void_by")
            };
            if (w.Level != "verbal" && w.Level != "final") w.Level = "written";
            return w.Id.Length > 0 ? w : null;
        }
    }
}
