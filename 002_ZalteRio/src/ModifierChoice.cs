using System;

namespace ZalteRio
{
    /// <summary>How the chosen options of a line are written one after another.</summary>
    public static class ModifierChoice
    {
        /// <summary>", " - or the Arabic comma "، " for Arabic - between the chosen options (and the note).</summary>
        public static string SeparatorFor(string locale)
        {
            return (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase) ? "، " : ", ";
        }
    }
}
