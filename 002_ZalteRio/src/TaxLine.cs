using System;

namespace ZalteRio
{
    /// <summary>One line of the 80 mm tax summary: a label and its value, or a rule.</summary>
    public class TaxLine
    {
        public bool Rule;
        public string Left = "", Right = "";

        public static TaxLine Of(string left, string right) { return new TaxLine { Left = left ?? "", Right = right ?? "" }; }

        public static TaxLine Line() { return new TaxLine { Rule = true }; }
    }
}
