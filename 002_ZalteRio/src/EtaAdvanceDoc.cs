using System;

namespace ZalteRio
{
    /// <summary>
    /// An advance-payment e-receipt to file: a deposit taken (an advance with VAT), the part of it
    /// used in a sale or paid back (a return against it), or an instalment plan's mark-up and its
    /// undoing. Key is the document's own key in the uuid registry ("X:" + Key); a return names
    /// the document it goes back on in RefKey. Amounts in minor units, VAT included in Amount.
    /// </summary>
    public class EtaAdvanceDoc
    {
        public string Key = "";
        public string RefKey = "";
        /// <summary>The number printed on the document ("AV-000012", "D1042-0").</summary>
        public string Number = "";
        public bool IsReturn;
        public string Customer = "", Name = "", Phone = "";
        public long Amount, Vat, VatPctH;
        /// <summary>When it happened, ISO 8601 with the offset.</summary>
        public string Issued = "";
        public string Description = "";
        /// <summary>CASH, CARD or "" (money already held).</summary>
        public string Tender = "";
    }
}
