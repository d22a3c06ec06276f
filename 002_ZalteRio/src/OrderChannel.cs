using System;

namespace ZalteRio
{
    /// <summary>Where an order comes from: the shop's own phone/WhatsApp/website, or a food app that may
    /// collect the money itself and takes a commission (percent of the order).</summary>
    public class OrderChannel
    {
        public string Code = "";
        /// <summary>The shop's own name for it; blank shows the built-in name.</summary>
        public string Name = "";
        /// <summary>A food-ordering app (a third party), as opposed to the shop's own channel.</summary>
        public bool App;
        /// <summary>The app collects the customer's money and pays the shop later.</summary>
        public bool AppCollects;
        /// <summary>The app's commission, percent of the order.</summary>
        public decimal Commission;
        public bool Active = true;
        internal string NameEn = "", NameAr = "";

        /// <summary>The name to show: the shop's own, else the built-in one in that language, else the code.</summary>
        public string Shown(string locale)
        {
            if (!Fmt.IsBlank(Name)) return Name.Trim();
            bool ar = (locale ?? "").StartsWith("ar", StringComparison.OrdinalIgnoreCase);
            string n = ar && NameAr.Length > 0 ? NameAr : NameEn;
            return n.Length > 0 ? n : Code;
        }
    }
}
