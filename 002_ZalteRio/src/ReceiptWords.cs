using System;

namespace ZalteRio
{
    /// <summary>The words a printed document uses, in one language whatever the screens show:
    /// a receipt prints in Arabic or English, an A4 invoice in the till's language.</summary>
    public sealed class ReceiptWords
    {
        /// <summary>The canonical locale the words are in ("ar", "en"...).</summary>
        public readonly string Lang;
        readonly Func<string, string> _words;

        ReceiptWords(string locale)
        {
            Lang = L.Canonical(locale);
            _words = L.For(Lang);
        }

        /// <summary>The words in this locale (an unknown one reads as English).</summary>
        public static ReceiptWords Locale(string locale) { return new ReceiptWords(locale); }

        /// <summary>Arabic words (the till's own Arabic when it speaks Arabic) or English ones.</summary>
        public static ReceiptWords Of(bool arabic) { return new ReceiptWords(arabic ? L.ArabicLocale : "en"); }

        public bool Arabic { get { return Lang == "ar" || Lang.StartsWith("ar-", StringComparison.Ordinal); } }

        public bool Rtl { get { return Arabic || Lang == "ur"; } }

        /// <summary>The text of key in this language ({0}... filled from args, invariant).</summary>
        public string T(string key, params object[] args)
        {
            string t = _words(key);
            if (args == null || args.Length == 0) return t;
            try { return string.Format(Fmt.Inv, t, args); }
            catch (FormatException) { return t; }
        }
    }
}
