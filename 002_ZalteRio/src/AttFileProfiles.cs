/*
 * Lists the attendance export layouts the import recognises, each with an id, a display name, and
 * either fixed column positions or heading words that identify it.
 */
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The attendance export layouts the import knows.</summary>
    public static class AttFileProfiles
    {
        /// <summary>
        /// Order matters: detection takes the first profile in this list whose heading marks match.
        /// Profiles without marks are only chosen directly.
        /// </summary>
        public static readonly List<AttFileProfile> All = new List<AttFileProfile>
        {
            // ZKTeco attlog.dat / .txt: code, date time, verify, status, ... tab separated, no header
            new AttFileProfile { Id = "zk_attlog", Name = "ZKTeco attlog", ExcerptOnly = true, Code = 0, When = 1, Verify = 2, Status = 3 },
            new AttFileProfile { Id = "zk_excel", Name = "ZKTeco / eSSL", Marks = new[] { "ac-no.", "date/time", "verifycode", "c/in" } },
            new AttFileProfile { Id = "hik_excel", Name = "Hikvision", ExcerptOnly = true, Marks = new[] { "employee id", "attendance status", "authentication result" } },
            new AttFileProfile { Id = "anviz_excel", Name = "Anviz", ExcerptOnly = true, Marks = new[] { "user id", "record time", "check type" } },
            new AttFileProfile { Id = "template", Name = "{brand} CSV template", Marks = new[] { "code", "date", "time", "status" } },
            new AttFileProfile { Id = "generic", Name = "{brand} (columns found by their headings)" },
        };

        public static AttFileProfile Get(string id)
        {
            // Ids are matched exactly; an unknown id gives null.
            foreach (AttFileProfile p in All) if (p.Id == id) return p;
            return null;
        }
    }
}
