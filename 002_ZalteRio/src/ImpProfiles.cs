using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The layouts the shop has imported before: per kind and set of headers (the profile id),
    /// the field each column was read as, the file it came from and when. A file with the same
    /// headers arrives already mapped. Kept in imports\profiles.tsv (id, kind, file, date, the
    /// fields joined by '|').
    /// </summary>
    public static class ImpProfiles
    {
        public class Profile
        {
            public string Id = "";
            public string Kind = "";
            public string FileName = "";
            public DateTime At;
            public string[] Map = new string[0];

            /// <summary>The layout as the owner knows it: the file it came from, what it held and when.</summary>
            public string Shown(Func<string, string> text)
            {
                string kind = text != null ? text("imp_kind_" + Kind) : Kind;
                return FileName + " (" + kind + ", " + Fmt.DateShown(At) + ")";
            }
        }

        static readonly object _lock = new object();

        static string FilePath { get { return Path.Combine(Store.ImportsDir, "profiles.tsv"); } }

        /// <summary>The id of a layout: the kind and the headers as they compare.</summary>
        public static string IdOf(string kind, IEnumerable<string> headers)
        {
            StringBuilder sb = new StringBuilder(kind ?? "");
            foreach (string h in headers) sb.Append('\u001F').Append(ProductIO.Norm(ImpText.Tidy(h)));
            return kind + ":" + CatalogUpdateDesk.Sha(Encoding.UTF8.GetBytes(sb.ToString())).Substring(0, 16);
        }

        public static Profile Get(string id)
        {
            if (Fmt.IsBlank(id)) return null;
            foreach (Profile p in All()) if (p.Id == id) return p;
            return null;
        }

        static List<Profile> All()
        {
            List<Profile> list = new List<Profile>();
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(FilePath)) return list;
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        if (f.Length < 5 || f[0].Length == 0) continue;
                        DateTime at;
                        DateTime.TryParseExact(f[3], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, System.Globalization.DateTimeStyles.None, out at);
                        list.Add(new Profile { Id = f[0], Kind = f[1], FileName = f[2], At = at, Map = f[4].Split('|') });
                    }
                }
                catch (Exception e) { Store.Log(e); }
            }
            return list;
        }

        /// <summary>Remembers the session's layout (the newest one per id wins).</summary>
        public static void Remember(ImpSession s, string fileName, DateTime at)
        {
            if (s == null || Fmt.IsBlank(s.ProfileId)) return;
            List<string> map = new List<string>();
            foreach (ImpColumn c in s.Columns) map.Add(ImpKinds.BaseKey(c.Field));
            lock (_lock)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Profile p in All())
                        if (p.Id != s.ProfileId)
                            sb.Append(p.Id).Append('\t').Append(p.Kind).Append('\t').Append(Tsv.Clean(p.FileName)).Append('\t')
                              .Append(p.At.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv)).Append('\t').Append(string.Join("|", p.Map)).Append("\r\n");
                    sb.Append(s.ProfileId).Append('\t').Append(s.Kind).Append('\t').Append(Tsv.Clean(fileName ?? "")).Append('\t')
                      .Append(at.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv)).Append('\t').Append(string.Join("|", map.ToArray())).Append("\r\n");
                    Store.WriteAtomic(FilePath, sb.ToString());
                }
                catch (Exception e) { Store.Log(e); }
            }
        }
    }
}
