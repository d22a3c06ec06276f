using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    // The program's texts. Every text has a key; the tables are data files beside the program,
    // lang/<locale>.txt, UTF-8, one "key<TAB>text" line per key. lang/en.txt holds every key the
    // code uses; a table for another language may hold only some keys, and any key it lacks is
    // taken from its base language (ar-EG from ar) and then from English. In a text, \n stands for
    // a line break, \t for a tab and \\ for a backslash. A key found in no table shows as the key
    // itself, so a missing text is seen and fixed in the table.
    public static class L
    {
        // The locale codes the program knows, with their names as their speakers write them.
        static readonly string[] Codes = { "ar", "ar-EG", "en", "hi", "ur", "ml", "bn" };
        static readonly string[] Natives =
        {
            "العربية", "العربية (مصر)", "English", "हिन्दी", "اردو", "മലയാളം", "বাংলা"
        };

        // The category keys the program itself creates; a shop's own categories are kept as typed.
        static readonly string[] CatKeys = { "Food", "Beverages", "Snacks", "Sweets", "Essentials", "General" };
        const string CatPrefix = "catname_";

        static readonly object Gate = new object();
        // Loaded tables by locale code; a locale without a file maps to an empty table.
        static Dictionary<string, Dictionary<string, string>> _tables = new Dictionary<string, Dictionary<string, string>>();
        static string _locale;

        /// <summary>The folder the tables are read from: lang beside the program.</summary>
        public static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang"); }
        }

        /// <summary>Reads the language setting and (re)loads the tables, so texts follow a changed
        /// setting. Called after the store opens and again whenever the settings are replaced.</summary>
        public static void Init()
        {
            string setting = "";
            try { if (Store.Settings != null) setting = Store.Settings.Get("language", ""); }
            catch (Exception ex) { Store.Log("texts: the language setting could not be read: " + ex.Message); }
            string locale = Resolve(setting);
            var tables = new Dictionary<string, Dictionary<string, string>>();
            lock (Gate)
            {
                foreach (string code in Chain(locale)) Table(tables, code);
                _tables = tables;
                _locale = locale;
            }
            if (tables["en"].Count == 0)
                Store.Log("texts: " + Path.Combine(Folder, "en.txt") + " is missing or empty; texts show as their keys");
        }

        /// <summary>The locale in force ("ar", "ar-EG", "en", "hi", "ur", "ml", "bn"). Before Init it
        /// is the brand's default language.</summary>
        public static string Locale
        {
            get
            {
                string l = _locale;
                if (l == null) { l = Resolve(""); _locale = l; }
                return l;
            }
        }

        /// <summary>True for the Arabic locales.</summary>
        public static bool IsArabic { get { return IsArabicCode(Locale); } }

        /// <summary>True when the locale is written right to left (Arabic and Urdu).</summary>
        public static bool IsRtl { get { return IsArabic || Locale == "ur"; } }

        /// <summary>The Arabic locale to use: the one in force when it is Arabic, else plain "ar".</summary>
        public static string ArabicLocale { get { return IsArabic ? Locale : "ar"; } }

        /// <summary>The text for key in the current language; an unknown key shows as the key.</summary>
        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            return Find(key, Locale) ?? key;
        }

        /// <summary>The text with {0}, {1}... filled from args (string.Format, invariant culture so
        /// numbers read the same whatever the Windows locale).</summary>
        public static string T(string key, params object[] args)
        {
            return Format(T(key), args);
        }

        /// <summary>The text in Arabic (arabic true) or English; null when neither table has it.</summary>
        public static string Get(string key, bool arabic)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return Find(key, arabic ? ArabicLocale : "en");
        }

        /// <summary>The text in the given language whatever the till's own; an unknown key shows as the key.</summary>
        public static string GetIn(string key, string locale)
        {
            if (string.IsNullOrEmpty(key)) return "";
            return Find(key, Canonical(locale)) ?? key;
        }

        /// <summary>True when the tables hold a text for key in the current language (or English).</summary>
        public static bool Has(string key)
        {
            return !string.IsNullOrEmpty(key) && Find(key, Locale) != null;
        }

        /// <summary>The texts of one language as a lookup: key in, text out (the key when unknown).</summary>
        public static Func<string, string> For(string locale)
        {
            string code = Canonical(locale);
            return delegate(string key)
            {
                if (string.IsNullOrEmpty(key)) return "";
                return Find(key, code) ?? key;
            };
        }

        /// <summary>A category as shown: the program's own categories in the current language,
        /// any other category as it was typed.</summary>
        public static string Cat(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            string k = KnownCat(key.Trim());
            if (k == null) return key;
            return Find(CatPrefix + k.ToLowerInvariant(), Locale) ?? k;
        }

        /// <summary>The stored key of one of the program's categories from its name in any
        /// language (or the key itself in any case); null when the word names none of them.</summary>
        public static string CatWord(string word)
        {
            if (string.IsNullOrEmpty(word)) return null;
            string w = word.Trim();
            string k = KnownCat(w);
            if (k != null) return k;
            foreach (string code in Codes)
            {
                foreach (string c in CatKeys)
                {
                    string shown = Find(CatPrefix + c.ToLowerInvariant(), code);
                    if (shown != null && string.Equals(shown.Trim(), w, StringComparison.CurrentCultureIgnoreCase)) return c;
                }
            }
            return null;
        }

        /// <summary>A language's own name ("English", "العربية"...); an unknown code shows as given.</summary>
        public static string NativeName(string code)
        {
            string k = Known(code);
            if (k == null) return code ?? "";
            return Natives[Array.IndexOf(Codes, k)];
        }

        /// <summary>The locale a stored language setting means: one of BrandPack.Languages. A blank
        /// or unknown value gives the brand's default language; a regional Arabic that the brand
        /// does not offer gives plain Arabic.</summary>
        public static string Resolve(string setting)
        {
            string[] offered = BrandPack.Languages ?? new string[0];
            string k = Known(setting);
            if (k != null)
            {
                foreach (string o in offered) if (Known(o) == k) return k;
                if (IsArabicCode(k)) foreach (string o in offered) if (Known(o) == "ar") return "ar";
            }
            string d = Known(BrandPack.DefaultLanguage);
            if (d != null) return d;
            return offered.Length > 0 && Known(offered[0]) != null ? Known(offered[0]) : "en";
        }

        /// <summary>The value the "language" setting stores for a locale (its canonical code), so
        /// Resolve(SettingValue(x)) gives x back.</summary>
        public static string SettingValue(string locale)
        {
            return Known(locale) ?? Resolve(locale);
        }

        /// <summary>The canonical code of a language written any way ("AR_eg" → "ar-EG",
        /// "english" → "en", "ur-PK" → "ur"); anything unknown reads as English.</summary>
        public static string Canonical(string lang)
        {
            return Known(lang) ?? "en";
        }

        // ---- inside ----

        static bool IsArabicCode(string code)
        {
            return code != null && (code == "ar" || code.StartsWith("ar-", StringComparison.Ordinal));
        }

        // The known code a language value names, or null.
        static string Known(string lang)
        {
            if (lang == null) return null;
            string v = lang.Trim().Replace('_', '-').ToLowerInvariant();
            if (v.Length == 0) return null;
            switch (v)
            {
                case "arabic": case "عربي": case "العربية": return "ar";
                case "egyptian": case "ar-eg": case "العربية (مصر)": return "ar-EG";
                case "english": return "en";
                case "hindi": case "हिन्दी": return "hi";
                case "urdu": case "اردو": return "ur";
                case "malayalam": case "മലയാളം": return "ml";
                case "bengali": case "bangla": case "বাংলা": return "bn";
            }
            int dash = v.IndexOf('-');
            string lang2 = dash > 0 ? v.Substring(0, dash) : v;
            switch (lang2)
            {
                case "ar": return "ar";
                case "en": return "en";
                case "hi": return "hi";
                case "ur": return "ur";
                case "ml": return "ml";
                case "bn": return "bn";
            }
            return null;
        }

        // One of the program's own categories, whatever its case; null for a shop's own.
        static string KnownCat(string key)
        {
            foreach (string c in CatKeys)
                if (string.Equals(c, key, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        // The tables to look in for a locale, nearest first: ar-EG, ar, en.
        static List<string> Chain(string locale)
        {
            var chain = new List<string>();
            string k = Known(locale) ?? "en";
            chain.Add(k);
            if (k == "ar-EG") chain.Add("ar");
            if (k != "en") chain.Add("en");
            return chain;
        }

        static string Find(string key, string locale)
        {
            var tables = _tables;
            foreach (string code in Chain(locale))
            {
                Dictionary<string, string> t;
                if (!tables.TryGetValue(code, out t))
                {
                    lock (Gate)
                    {
                        // Another language is read the first time it is asked for, into a copy, so
                        // readers never see a table that is being filled.
                        tables = new Dictionary<string, Dictionary<string, string>>(_tables);
                        t = Table(tables, code);
                        _tables = tables;
                    }
                }
                string text;
                if (t.TryGetValue(key, out text)) return text;
            }
            return null;
        }

        // The table of one locale, read from its file into tables when it is not there yet.
        static Dictionary<string, string> Table(Dictionary<string, Dictionary<string, string>> tables, string code)
        {
            Dictionary<string, string> t;
            if (tables.TryGetValue(code, out t)) return t;
            t = Read(Path.Combine(Folder, code + ".txt"));
            tables[code] = t;
            return t;
        }

        /// <summary>Reads one table file: "key<TAB>text" lines; blank lines and lines without a tab
        /// are skipped, and a later line for the same key wins. A missing file is an empty table.</summary>
        public static Dictionary<string, string> Read(string path)
        {
            var t = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path)) return t;
            try
            {
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int tab = line.IndexOf('\t');
                    if (tab <= 0) continue;
                    t[line.Substring(0, tab)] = Unescape(line.Substring(tab + 1).TrimEnd('\r'));
                }
            }
            catch (IOException ex) { Store.Log("texts: " + path + " could not be read: " + ex.Message); }
            catch (UnauthorizedAccessException ex) { Store.Log("texts: " + path + " could not be read: " + ex.Message); }
            return t;
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'n') { b.Append('\n'); i++; continue; }
                    if (n == 't') { b.Append('\t'); i++; continue; }
                    if (n == '\\') { b.Append('\\'); i++; continue; }
                }
                b.Append(c);
            }
            return b.ToString();
        }

        static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0 || text.IndexOf('{') < 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException)
            {
                // A text whose placeholders don't fit the call is a table defect: it shows with its
                // arguments after it, so nothing the caller passed is lost.
                return text + " (" + string.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.InvariantCulture))) + ")";
            }
        }
    }
}
