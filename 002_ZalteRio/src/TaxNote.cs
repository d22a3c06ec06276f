using System;

namespace ZalteRio
{
    /// <summary>One line of the tax report's status panel. Kind says how it is shown:
    /// "unsettled", "all_settled", "none", "changed_title", "changed" or "info".</summary>
    public class TaxNote
    {
        public string Kind = "info";
        public string Text = "";

        public TaxNote() { }

        public TaxNote(string kind, string text)
        {
            Kind = kind ?? "info";
            Text = text ?? "";
        }
    }
}
