using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>How a receipt is printed: its layout profile and language, whether it is a
    /// (thermal) invoice, a part of a split bill or an order slip, and the extras that come from
    /// other parts of the till (delivery, deposits and instalments, e-invoicing, the review
    /// link, the stamp card).</summary>
    public class ReceiptOptions
    {
        public ReceiptProfile Profile = ReceiptProfile.EnglishPos;
        /// <summary>Arabic words and right-to-left layout; else English.</summary>
        public bool Arabic;
        public bool Invoice;
        /// <summary>The part of a split bill this slip is for; null for the whole bill.</summary>
        public ReceiptPart Part;
        /// <summary>The date and time format ("dd/MM/yyyy HH:mm").</summary>
        public string DateFormat = "yyyy-MM-dd HH:mm";
        public ReceiptCountryRules Country;
        /// <summary>An order's channel as shown ("Phone", an app's name).</summary>
        public string ChannelName = "";
        /// <summary>An order slip printed before payment: no payment rows.</summary>
        public bool Slip;
        /// <summary>The order's promised time as shown; "" for none.</summary>
        public string DueText = "";
        /// <summary>The deposit and instalment notes: each a label and (maybe) a value.</summary>
        public List<string[]> TaxNotes;
        public ReviewLink Review;
        public string CustomerPhone = "";
        public string CustomerTaxNo = "";
        /// <summary>The e-invoice's shown id and its verification link; null when none.</summary>
        public string EtaId;
        public string EtaLink;
        public ReceiptStamps Stamps;
    }
}
