using System;

namespace ZalteRio
{
    /// <summary>
    /// The rules of the shop's country that the program needs: the currency and its symbols,
    /// the minor digits, the usual VAT and service rates and how prices carry VAT, the tax-id
    /// label, the printed date order, the step prices round to, and a few legal titles.
    /// </summary>
    public sealed class CountryProfile
    {
        public string Code = "";
        public string CurrencyCode = "";
        /// <summary>The international dialling code, digits only ("20").</summary>
        public string DialCode = "";
        /// <summary>Digits of a national number without its leading 0 (10 for Egypt's mobiles).</summary>
        public int NationalDigits = 10;
        public string CurrencySymbolAr = "";
        public string CurrencySymbolEn = "";
        public int MinorDigits = 2;
        /// <summary>The standard VAT rate in the settings' text form ("14").</summary>
        public string VatPercentText = "0";
        public bool VatOnByDefault;
        /// <summary>"included" (prices include VAT) or "added" (VAT on top).</summary>
        public string DefaultVatMode = "included";
        public string ServicePercentText = "0";
        public string DateFormat = "dd/MM/yyyy";
        /// <summary>The step a suggested price rounds up to.</summary>
        public decimal PriceStep = 0.5m;
        string _taxIdAr = "الرقم الضريبي", _taxIdEn = "Tax ID";
        string _creditNoteAr = "", _creditNoteEn = "";

        /// <summary>Egypt: the brand's home country and the default.</summary>
        public static readonly CountryProfile Egypt = new CountryProfile
        {
            Code = "EG", CurrencyCode = "EGP", DialCode = "20", NationalDigits = 10, CurrencySymbolAr = "ج.م", CurrencySymbolEn = "EGP", MinorDigits = 2,
            VatPercentText = "14", VatOnByDefault = false, DefaultVatMode = "included", ServicePercentText = "12",
            DateFormat = "dd/MM/yyyy", PriceStep = 0.5m,
            _taxIdAr = "رقم التسجيل الضريبي", _taxIdEn = "Tax registration no.",
            _creditNoteAr = "إشعار دائن", _creditNoteEn = "Credit note",
        };

        public static readonly CountryProfile SaudiArabia = new CountryProfile
        {
            Code = "SA", CurrencyCode = "SAR", DialCode = "966", NationalDigits = 9, CurrencySymbolAr = "ر.س", CurrencySymbolEn = "SAR", MinorDigits = 2,
            VatPercentText = "15", VatOnByDefault = true, DefaultVatMode = "included", ServicePercentText = "0",
            DateFormat = "dd/MM/yyyy", PriceStep = 0.25m,
            _taxIdAr = "الرقم الضريبي", _taxIdEn = "VAT no.",
            _creditNoteAr = "إشعار دائن ضريبي", _creditNoteEn = "Tax credit note",
        };

        public static readonly CountryProfile Emirates = new CountryProfile
        {
            Code = "AE", CurrencyCode = "AED", DialCode = "971", NationalDigits = 9, CurrencySymbolAr = "د.إ", CurrencySymbolEn = "AED", MinorDigits = 2,
            VatPercentText = "5", VatOnByDefault = true, DefaultVatMode = "included", ServicePercentText = "0",
            DateFormat = "dd/MM/yyyy", PriceStep = 0.25m,
            _taxIdAr = "رقم التسجيل الضريبي", _taxIdEn = "TRN",
            _creditNoteAr = "إشعار دائن ضريبي", _creditNoteEn = "Tax credit note",
        };

        /// <summary>The profile for a two-letter country code; blank or unknown gives Egypt.</summary>
        public static CountryProfile For(string code)
        {
            switch ((code ?? "").Trim().ToUpperInvariant())
            {
                case "SA": return SaudiArabia;
                case "AE": return Emirates;
                default: return Egypt;
            }
        }

        /// <summary>What the country calls the shop's tax number.</summary>
        public string TaxIdLabel(bool arabic) { return arabic ? _taxIdAr : _taxIdEn; }

        /// <summary>The currency symbol for an interface language: Arabic for any Arabic locale.</summary>
        public string CurrencySymbolIn(string locale)
        {
            return (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase) ? CurrencySymbolAr : CurrencySymbolEn;
        }

        /// <summary>A legal text the country prescribes, or null when it has none for the key
        /// ("credit_note_title_vat": the title of a VAT credit note).</summary>
        public string Text(string key, bool arabic)
        {
            switch (key)
            {
                case "credit_note_title_vat":
                    string t = arabic ? _creditNoteAr : _creditNoteEn;
                    return t.Length == 0 ? null : t;
                default: return null;
            }
        }
    }
}
