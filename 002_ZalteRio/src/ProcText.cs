using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The purchasing desk's words that are built from codes.</summary>
    public static class ProcText
    {
        /// <summary>The match issue kinds ("price,qty") in words, in the given language, joined
        /// by ", "; each kind's text is "pcd_k_" + kind. "" for none.</summary>
        public static string Kinds(string kinds, string locale)
        {
            if (string.IsNullOrEmpty(kinds)) return "";
            var words = new List<string>();
            foreach (string k in kinds.Split(','))
            {
                string kind = k.Trim();
                if (kind.Length == 0) continue;
                string w = L.GetIn("pcd_k_" + kind, locale);
                if (!words.Contains(w)) words.Add(w);
            }
            return string.Join(", ", words.ToArray());
        }
    }
}
