using System;

namespace ZalteRio
{
    /// <summary>The numbers of the VAT documents: a series of letters, a dash and the number
    /// ("AV-000012" for an advance, "CN-000003" for a credit note), as TillSeries issues them.</summary>
    public static class DvtNumbers
    {
        public static bool TryParse(string doc, out string letters, out long number)
        {
            return TillSeries.TryParse(doc, out letters, out number);
        }
    }
}
