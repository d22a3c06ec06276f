using System;

namespace ZalteRio
{
    /// <summary>A finding of the check: the file row it is on (0 for the whole file), the column,
    /// how bad it is ("error": the row is left out, "warn": it goes in but should be looked at,
    /// "info"), and its text key and arguments.</summary>
    public class ImpIssue
    {
        public int Row;
        public string Column = "";
        public string Severity = "info";
        public string Key = "";
        public object[] Args = new object[0];

        public ImpIssue() { }

        public ImpIssue(int row, string column, string severity, string key, params object[] args)
        {
            Row = row; Column = column ?? ""; Severity = severity; Key = key; Args = args ?? new object[0];
        }

        public string Text(string locale)
        {
            string t = L.GetIn(Key, locale);
            try { return Args.Length == 0 ? t : string.Format(Fmt.Inv, t, Args); }
            catch (FormatException) { return t; }
        }
    }
}
