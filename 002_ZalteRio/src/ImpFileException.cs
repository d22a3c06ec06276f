using System;

namespace ZalteRio
{
    /// <summary>A file the import cannot read (too big, not a sheet it knows, an old .xls, empty,
    /// damaged). It carries a text key and its arguments, so it can be shown in any language.</summary>
    public class ImpFileException : Exception
    {
        public readonly string Key;
        public readonly object[] Args;

        public ImpFileException(string key, params object[] args)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, L.GetIn(key, "en"), args ?? new object[0]))
        {
            Key = key ?? "";
            Args = args ?? new object[0];
        }

        /// <summary>The reason in the given language.</summary>
        public string Text(string locale)
        {
            string t = L.GetIn(Key, locale);
            try { return Args.Length == 0 ? t : string.Format(System.Globalization.CultureInfo.CurrentCulture, t, Args); }
            catch (FormatException) { return t; }
        }
    }
}
