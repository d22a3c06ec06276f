using System;

namespace ZalteRio
{
    /// <summary>A recipe exception: with this option chosen, an ingredient (or every line, "*") is multiplied by
    /// Value, or Value is added to it in Unit ("" = the line's own unit).</summary>
    public class RecipeDelta
    {
        public string Option = "";
        public string ProductId = "";
        public bool Multiply;
        public decimal Value;
        public string Unit = "";
    }
}
