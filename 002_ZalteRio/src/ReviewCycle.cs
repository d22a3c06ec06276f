namespace ZalteRio
{
    /// <summary>A review round (a regular cycle or a probation review): its name, the period it
    /// looks back on, when it is due, and whether it is still open.</summary>
    public class ReviewCycle
    {
        public string Id = "";
        public string Name = "";
        public string Kind = "cycle";
        public string From = "";
        public string To = "";
        public string Due = "";
        public string ClosedAt = "";
        public string By = "";
        public string At = "";

        public bool Live { get { return ClosedAt.Length == 0; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("kind", Kind).Set("from", From).Set("to", To)
                .Set("due", Due).Set("closed", ClosedAt).Set("by", By).Set("at", At);
        }

        public static ReviewCycle FromJson(object v)
        {
            if (v == null) return null;
            var c = new ReviewCycle
            {
                Id = JsonText.Str(v, "id"), Name = JsonText.Str(v, "name"), Kind = JsonText.Str(v, "kind", "cycle") == "probation" ? "probation" : "cycle",
                From = JsonText.Str(v, "from"), To = JsonText.Str(v, "to"), Due = JsonText.Str(v, "due"),
                ClosedAt = JsonText.Str(v, "closed"), By = JsonText.Str(v, "by"), At = JsonText.Str(v, "at")
            };
            return c.Id.Length > 0 ? c : null;
        }
    }
}
