using System;

namespace ZalteRio
{
    /// <summary>The Egyptian Tax Authority's e-receipt scheme: receipts are filed through
    /// <see cref="Eta"/>, built by <see cref="EtaReceipt"/>.</summary>
    public class EtaScheme : EInvoice
    {
        public override string Country { get { return "EG"; } }
    }
}
