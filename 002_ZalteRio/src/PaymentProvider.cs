using System;

namespace ZalteRio
{
    /// <summary>A card-terminal or QR payment provider the payments settings can offer: its
    /// driver code, its name in Arabic and English (or a text key), the countries it works in
    /// ("" = everywhere), whether the program carries it itself and whether it is the simulator.</summary>
    public class PaymentProvider
    {
        public string Code = "";
        /// <summary>True for what needs no driver of its own (the separate terminal entered by hand).</summary>
        public bool BuiltIn;
        /// <summary>True for the practice provider that moves no money.</summary>
        public bool Simulator;
        /// <summary>Country codes it works in, comma-separated; "" for every country.</summary>
        public string Countries = "";
        /// <summary>When set, the name is this text key in the reader's language.</summary>
        public string NameKey = "";
        public string NameAr = "";
        public string NameEn = "";

        /// <summary>The name in this language.</summary>
        public string Name(string locale)
        {
            if (NameKey.Length > 0) return L.GetIn(NameKey, Fmt.IsBlank(locale) ? L.Locale : locale);
            bool ar = (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase);
            return ar && NameAr.Length > 0 ? NameAr : NameEn;
        }

        /// <summary>Whether it works in this country (by its code, "EG").</summary>
        public bool ServesCountry(string code)
        {
            if (Countries.Length == 0) return true;
            foreach (string c in Countries.Split(','))
                if (string.Equals(c.Trim(), code ?? "", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
