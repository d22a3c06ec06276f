using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A letter written to or about a person: its number, kind, languages, the text as
    /// written (and in the second language), who wrote it and when; a voided letter stays listed.</summary>
    public class HrLetterRecord
    {
        public string Id = "";
        public string Number = "";
        public string Kind = "";
        public string Staff = "";
        public string Name = "";
        public string Lang = "";
        public string Lang2 = "";
        public string Body = "";
        public string Body2 = "";
        /// <summary>The record it belongs to (a warning's id), "" for none.</summary>
        public string Link = "";
        public string At = "";
        public string By = "";
        public bool Void;
        public string VoidBy = "";
        public string VoidAt = "";

        public bool IsVoid { get { return Void; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("number", Number).Set("kind", Kind).Set("staff", Staff).Set("name", Name)
                .Set("lang", Lang).Set("lang2", Lang2).Set("body", Body).Set("body2", Body2).Set("link", Link)
                .Set("at", At).Set("by", By).Set("void", Void).Set("void_by", VoidBy).Set("void_at", VoidAt);
        }

        public static HrLetterRecord FromJson(object v)
        {
            if (v == null) return null;
            var r = new HrLetterRecord
            {
                Id = JsonText.Str(v, "id"), Number = JsonText.Str(v, "number"), Kind = JsonText.Str(v, "kind"),
                Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"), Lang = JsonText.Str(v, "lang"),
                Lang2 = JsonText.Str(v, "lang2"), Body = JsonText.Str(v, "body"), Body2 = JsonText.Str(v, "body2"),
                Link = JsonText.Str(v, "link"), At = JsonText.Str(v, "at"), By = JsonText.Str(v, "by"), Void = JsonText.Bool(v, "void"),
                VoidBy = JsonText.Str(v, "void_by"), VoidAt = JsonText.Str(v, "void_at")
            };
            return r.Id.Length > 0 ? r : null;
        }
    }
}
