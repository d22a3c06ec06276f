using System;

namespace ZalteRio
{
    /// <summary>A field a column can be read as: its key, how its values read ("text", "money",
    /// "qty", "date", "bool", "phone", "code"), whether the import cannot go without it, and the
    /// words a header may use for it (besides its label in English, Arabic and the till's language).</summary>
    public class ImpField
    {
        public string Key = "";
        public string Type = "text";
        public bool Required;
        public string[] Words = new string[0];

        public ImpField() { }

        public ImpField(string key, string type, bool required, params string[] words)
        {
            Key = key; Type = type; Required = required; Words = words ?? new string[0];
        }
    }
}
