using System;

namespace ZalteRio
{
    /// <summary>One e-receipt as filed: its uuid (the SHA-256 of its canonical form), its JSON,
    /// its total amount and when it was issued ("yyyy-MM-ddTHH:mm:ssZ").</summary>
    public class EtaDocument
    {
        public string Uuid = "";
        public string Json = "";
        public decimal Total;
        public string Issued = "";
    }
}
