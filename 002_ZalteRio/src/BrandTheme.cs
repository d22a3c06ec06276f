using System;

namespace ZalteRio
{
    /// <summary>The looks the desktop offers and the one it opens with. The saved look counts only
    /// once the operator picked it (ui_theme_chosen): until then the default look is used, so a new
    /// default reaches a till whose look nobody chose.</summary>
    public static class BrandTheme
    {
        private static readonly string[] All = { "quiet", "classic", "fresh", "night" };

        /// <summary>The looks, in the order the settings list shows them.</summary>
        public static string[] Ids
        {
            get { return (string[])All.Clone(); }
        }

        /// <summary>The look a till opens with until the operator picks one.</summary>
        public static string DefaultId
        {
            get { return All[0]; }
        }

        /// <summary>Whether there is more than one look to pick from.</summary>
        public static bool HasChoice
        {
            get { return All.Length > 1; }
        }

        /// <summary>The look in force for a saved value: the saved look when the operator chose it
        /// and it is still offered, the default otherwise.</summary>
        public static string DesktopResolve(string saved, bool chosen)
        {
            string id = (saved ?? "").Trim().ToLowerInvariant();
            return chosen && Array.IndexOf(All, id) >= 0 ? id : DefaultId;
        }
    }
}
