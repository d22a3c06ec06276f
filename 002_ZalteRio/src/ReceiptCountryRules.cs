using System;

namespace ZalteRio
{
    /// <summary>What a country's law puts on a receipt or an invoice: the name of the shop's
    /// tax number and the title of a receipt issued with VAT (null where the country
    /// prescribes none, and the generic title stays).</summary>
    public sealed class ReceiptCountryRules
    {
        /// <summary>A text in Arabic and English.</summary>
        public sealed class Words
        {
            public readonly string Ar;
            public readonly string En;

            public Words(string ar, string en)
            {
                Ar = ar ?? "";
                En = en ?? "";
            }

            public string Get(bool arabic) { return arabic ? Ar : En; }

            public override string ToString() { return En; }
        }

        public string Code = "";
        /// <summary>The label of the shop's tax number.</summary>
        public Words TaxId;
        /// <summary>The title of a sale receipt when the shop charges VAT; null for none.</summary>
        public Words VatReceiptTitle;

        /// <summary>Egypt: the tax registration number; a VAT receipt is a "tax receipt".</summary>
        public static readonly ReceiptCountryRules Egypt = new ReceiptCountryRules
        {
            Code = "EG",
            TaxId = new Words("رقم التسجيل الضريبي", "Tax registration no."),
            VatReceiptTitle = new Words("إيصال ضريبي", "Tax receipt")
        };

        /// <summary>Saudi Arabia: the VAT number; a till receipt is a simplified tax invoice.</summary>
        public static readonly ReceiptCountryRules SaudiArabia = new ReceiptCountryRules
        {
            Code = "SA",
            TaxId = new Words("الرقم الضريبي", "VAT no."),
            VatReceiptTitle = new Words("فاتورة ضريبية مبسطة", "Simplified tax invoice")
        };

        /// <summary>The Emirates: the TRN; a VAT receipt is a tax invoice.</summary>
        public static readonly ReceiptCountryRules Emirates = new ReceiptCountryRules
        {
            Code = "AE",
            TaxId = new Words("رقم التسجيل الضريبي", "TRN"),
            VatReceiptTitle = new Words("فاتورة ضريبية", "Tax invoice")
        };

        /// <summary>The rules for the shop's country; a country without rules of its own gets
        /// its tax-number label and no special title.</summary>
        public static ReceiptCountryRules For(CountryProfile country)
        {
            string code = country == null ? "EG" : (country.Code ?? "").Trim().ToUpperInvariant();
            switch (code)
            {
                case "":
                case "EG": return Egypt;
                case "SA": return SaudiArabia;
                case "AE": return Emirates;
                default:
                    return new ReceiptCountryRules
                    {
                        Code = code,
                        TaxId = new Words(country.TaxIdLabel(true), country.TaxIdLabel(false)),
                        VatReceiptTitle = null
                    };
            }
        }
    }
}
