using System;
using System.Security.Cryptography;

namespace ZalteRio
{
    /// <summary>
    /// What the program's logic reads from the machine it runs on, in one place so a test can
    /// put its own in: the clock, the country's rules, the settings, the data lists, the stock
    /// writer and a cryptographic random source. DesktopHost.Wire joins them to Store at start.
    /// </summary>
    public static class Host
    {
        static IClock _clock = new SystemClock();
        static CountryProfile _country;

        /// <summary>Gives the settings in force (Store.Settings on the desktop).</summary>
        public static Func<ISettings> SettingsProvider;

        /// <summary>The settings in force; null before the provider is set.</summary>
        public static ISettings Settings
        {
            get { Func<ISettings> p = SettingsProvider; return p == null ? null : p(); }
        }

        public static IDataStore Data;
        public static IFeatureGate Features;
        public static IStockWriter Stock;
        public static ILotStore Lots;

        /// <summary>Now and today; the system clock unless a test sets its own.</summary>
        public static IClock Clock
        {
            get { return _clock; }
            set { _clock = value ?? new SystemClock(); }
        }

        /// <summary>The shop's country rules: the one set here, else the one the "country"
        /// setting names, else the brand's home country.</summary>
        public static CountryProfile Country
        {
            get
            {
                if (_country != null) return _country;
                string code = "";
                try { ISettings s = Settings; if (s != null) code = s.Get("country", ""); } catch (Exception) { }
                return CountryProfile.For(code);
            }
            set { _country = value; }
        }

        public static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();
    }
}
