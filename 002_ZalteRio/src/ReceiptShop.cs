using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What a receipt takes from the shop besides the sale: its name, header and
    /// footer texts (several lines each), tax number, currency, whether the logo prints, the
    /// product descriptions and second names to print (null when not printed), the weighing
    /// setup (for the units of weighed lines) and the payment QR's caption (null when the
    /// receipt carries no payment QR).</summary>
    public class ReceiptShop
    {
        public string Name = "";
        public string Header = "";
        public string Footer = "";
        public string TaxNumber = "";
        /// <summary>The currency printed after the total; "" for the country's symbol.</summary>
        public string Currency = "";
        public bool Logo;
        /// <summary>Product id to description; null when descriptions do not print.</summary>
        public Dictionary<string, string> Descriptions;
        /// <summary>Product id to second name; null when second names do not print.</summary>
        public Dictionary<string, string> AltNames;
        public WeighConfig Weigh;
        public string PayQrLabel;
        /// <summary>Print the payment provider's reference under a payment.</summary>
        public bool PayRef = true;
    }
}
