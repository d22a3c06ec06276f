using System;

namespace ZalteRio
{
    /// <summary>A markdown to have in force on one batch: percent off its product until it expires.</summary>
    public class XpMarkdown
    {
        public string LotId = "";
        public string Pid = "";
        public string Name = "";
        public decimal Pct;
        public decimal Price;
        public DateTime Until;
    }
}
