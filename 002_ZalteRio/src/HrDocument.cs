/*
 * Holds one HR document record and converts it to and from a JSON object, one snake_case key per
 * field. ToJson writes every field, and FromJson reads the same keys back. FromJson rejects any
 * object whose id comes back empty, so only records with an id survive a reload.
 */
using System;

namespace ZalteRio
{
    /// <summary>One document: an employee's (passport, visa, contract...) or the shop's (trade
    /// licence...), with its number, dates and an optional scan kept by HrDesk.</summary>
    public class HrDocument
    {
        public string Id = "";
        /// <summary>The staff id, or "shop".</summary>
        public string Owner = "shop";
        public string Type = "";
        public string Name = "";
        public string Number = "";
        public string Issued = "";
        public string Expires = "";
        public string Notes = "";
        public bool Archived;
        /// <summary>The stored scan's id, "" when none.</summary>
        public string File = "";
        public string FileType = "";
        public string FileName = "";
        public long FileSize;

        /// <summary>
        /// Parses Expires through HrKeys.ParseDay on every read. Nothing is cached, so a change to
        /// Expires shows here at once.
        /// </summary>
        public DateTime ExpiresDay { get { return HrKeys.ParseDay(Expires); } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("owner", Owner).Set("type", Type).Set("name", Name)
                .Set("number", Number).Set("issued", Issued).Set("expires", Expires).Set("notes", Notes)
                .Set("archived", Archived).Set("file", File).Set("file_type", FileType).Set("file_name", FileName)
                .Set("file_size", FileSize);
        }

        /// <summary>
        /// Returns null for a null value and also for an object with no id. Callers must check for
        /// null before use.
        /// </summary>
        public static HrDocument FromJson(object v)
        {
            if (v == null) return null;
            // Owner falls back to "shop", which is passed to JsonText.Str, so an older record
            // without an owner key is read as a shop document rather than a staff one.
            var d = new HrDocument
            {
                Id = JsonText.Str(v, "id"), Owner = JsonText.Str(v, "owner", "shop"), Type = JsonText.Str(v, "type"),
                Name = JsonText.Str(v, "name"), Number = JsonText.Str(v, "number"), Issued = JsonText.Str(v, "issued"),
                Expires = JsonText.Str(v, "expires"), Notes = JsonText.Str(v, "notes"), Archived = JsonText.Bool(v, "archived"),
                File = JsonText.Str(v, "file"), FileType = JsonText.Str(v, "file_type"), FileName = JsonText.Str(v, "file_name"),
                FileSize = JsonText.Long(v, "file_size")
            };
            return d.Id.Length > 0 ? d : null;
        }
    }
}
