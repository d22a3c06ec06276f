using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The payment providers the till knows, by kind and by country. Whether one can be
    /// picked also depends on a driver for it being there (DeskPay.Drivers); the list itself never
    /// claims a driver.</summary>
    public static class PaymentProviders
    {
        private static readonly PaymentProvider[] Terminals =
        {
            new PaymentProvider { Code = "manual", BuiltIn = true, NameKey = "pay_prov_manual" },
            new PaymentProvider { Code = "simulator", Simulator = true, NameKey = "pay_prov_simulator" },
            new PaymentProvider { Code = "geidea", Countries = "EG,SA", NameAr = "جيديا", NameEn = "Geidea" },
            new PaymentProvider { Code = "paymob", Countries = "EG,SA,AE", NameAr = "باي موب", NameEn = "Paymob" },
            new PaymentProvider { Code = "nearpay", Countries = "SA", NameAr = "نيرباي", NameEn = "NearPay" },
            new PaymentProvider { Code = "network", Countries = "AE", NameAr = "نتورك إنترناشيونال", NameEn = "Network International" }
        };

        private static readonly PaymentProvider[] QrProviders =
        {
            new PaymentProvider { Code = "simulator", Simulator = true, NameKey = "pay_prov_simulator" },
            new PaymentProvider { Code = "instapay", Countries = "EG", NameAr = "إنستاباي", NameEn = "InstaPay" },
            new PaymentProvider { Code = "fawry", Countries = "EG", NameAr = "فوري", NameEn = "Fawry" },
            new PaymentProvider { Code = "paymob", Countries = "EG,SA,AE", NameAr = "باي موب", NameEn = "Paymob" },
            new PaymentProvider { Code = "stcpay", Countries = "SA", NameAr = "إس تي سي باي", NameEn = "STC Pay" }
        };

        /// <summary>The card terminals for this country: the hand-entered one first, the simulator
        /// only when it is offered.</summary>
        public static List<PaymentProvider> TerminalFor(CountryProfile country, bool simulator)
        {
            return Pick(Terminals, country, simulator);
        }

        /// <summary>The QR payment providers for this country, the simulator only when offered.</summary>
        public static List<PaymentProvider> QrFor(CountryProfile country, bool simulator)
        {
            return Pick(QrProviders, country, simulator);
        }

        /// <summary>The provider with this code (terminals first), or null.</summary>
        public static PaymentProvider Get(string code)
        {
            if (Fmt.IsBlank(code)) return null;
            foreach (PaymentProvider p in Terminals) if (p.Code == code) return p;
            foreach (PaymentProvider p in QrProviders) if (p.Code == code) return p;
            return null;
        }

        private static List<PaymentProvider> Pick(PaymentProvider[] all, CountryProfile country, bool simulator)
        {
            string code = country == null ? "" : country.Code;
            List<PaymentProvider> list = new List<PaymentProvider>();
            foreach (PaymentProvider p in all)
            {
                if (p.Simulator && !simulator) continue;
                if (!p.ServesCountry(code)) continue;
                list.Add(p);
            }
            return list;
        }
    }
}
