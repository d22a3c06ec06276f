namespace ZalteRio
{
    /// <summary>One entry of a request's or an invoice's history: what happened (the key of
    /// its text is "pcd_ev_" + What), when (ISO stamp), who (login id and name) and a note. For
    /// "recorded" and "rematched" the note holds the issue kinds found, comma-separated.</summary>
    public class ProcEvent
    {
        public string What = "";
        public string At = "";
        public string By = "";
        public string Name = "";
        public string Note = "";

        public static ProcEvent Of(string what, string by, string name, string note, string at)
        {
            return new ProcEvent { What = what ?? "", By = by ?? "", Name = name ?? "", Note = note ?? "", At = at ?? "" };
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("what", What).Set("at", At).Set("by", By).Set("name", Name).Set("note", Note);
        }

        public static ProcEvent FromJson(object o)
        {
            return Of(JsonText.Str(o, "what"), JsonText.Str(o, "by"), JsonText.Str(o, "name"),
                JsonText.Str(o, "note"), JsonText.Str(o, "at"));
        }
    }
}
