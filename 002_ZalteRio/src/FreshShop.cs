using System;

namespace ZalteRio
{
    /// <summary>What a first start writes into the settings before the owner names the shop:
    /// a placeholder name, a footer and the country's currency symbol, in the brand's
    /// default language.</summary>
    public static class FreshShop
    {
        static bool Arabic
        {
            get
            {
                string lang = BrandPack.DefaultLanguage ?? "";
                return lang.StartsWith("ar", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>The placeholder shop name; a name still equal to it counts as not set.</summary>
        public static string ShopName { get { return Arabic ? "متجري" : "My Shop"; } }

        public static string ReceiptFooter { get { return Arabic ? "شكراً لزيارتكم" : "Thank you for your visit"; } }

        /// <summary>The currency symbol shown beside amounts: the country's own.</summary>
        public static string Currency
        {
            get { return Arabic ? Host.Country.CurrencySymbolAr : Host.Country.CurrencySymbolEn; }
        }
    }
}
