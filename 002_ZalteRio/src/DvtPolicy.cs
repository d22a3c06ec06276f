using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// How the shop taxes deposits and its instalment mark-up, from the dvt_* settings and the
    /// country's defaults. Where VAT is charged on advance payments (every country the till knows
    /// that has VAT), a deposit taken as an advance carries VAT and its VAT document; a security
    /// deposit carries none. The mark-up is part of the price ("vat"), an exempt finance charge
    /// ("exempt", with the shop's dated acknowledgement) or, in Egypt, exempt up to the central
    /// bank's rate with VAT on the rest ("cbe"). A shop that already holds deposits from before
    /// answers once whether to take up the country's defaults (<see cref="NeedsConfirm"/>,
    /// <see cref="Answer"/>); until then deposits are taken the old way, without VAT.
    /// </summary>
    public class DvtPolicy
    {
        /// <summary>VAT on advance payments is switched on (dvt_on, else the country's default).</summary>
        public bool On;
        /// <summary>The one-time question is still open.</summary>
        public bool NeedsConfirm;
        /// <summary>The mark-up's tax as set: "vat", "exempt", "cbe", or "" when unset.</summary>
        public string MarkupTax = "";
        public string CountryDefaultMarkup = "vat";
        public bool CountryDefaultOn;
        /// <summary>The shop's VAT rate and the central bank rate, in hundredths of a percent.</summary>
        public long VatPctH, CbeRateH;
        /// <summary>The acknowledgement of the exempt mark-up ("" when none).</summary>
        public string ExemptAck = "";
        public string Confirmed = "";

        /// <summary>Deposits taken now carry VAT: the switch is on, the shop charges VAT and the
        /// question is answered.</summary>
        public bool Charges { get { return On && VatPctH > 0 && !NeedsConfirm; } }

        /// <summary>The mark-up's tax in force: as set, else the country's default.</summary>
        public string MarkupTaxNow { get { return MarkupTax.Length > 0 ? MarkupTax : CountryDefaultMarkup; } }

        public static DvtPolicy Read(Func<string, string> get, CountryProfile country, bool featureOn, bool hadDeposits)
        {
            Func<string, string> g = k => ((get == null ? null : get(k)) ?? "").Trim();
            DvtPolicy p = new DvtPolicy();
            string code = country == null ? "" : country.Code;
            decimal countryVat = country == null ? 0m : Rates.Percent(country.VatPercentText);
            p.CountryDefaultOn = countryVat > 0m;
            p.CountryDefaultMarkup = code == "EG" ? "cbe" : "vat";
            p.VatPctH = Money.ToPctHundredths(Rates.Percent(g("vat_percent")));
            string cbe = g(DvtKeys.CbeRate);
            p.CbeRateH = cbe.Length > 0 && DvtKeys.Invalid(DvtKeys.CbeRate, cbe) == null
                ? Money.ToPctHundredths(Rates.Percent(cbe)) : 0;
            string mk = g(DvtKeys.MarkupTax);
            p.MarkupTax = mk == "vat" || mk == "exempt" || mk == "cbe" ? mk : "";
            p.ExemptAck = g(DvtKeys.ExemptAck);
            p.Confirmed = g(DvtKeys.Confirmed);
            p.NeedsConfirm = featureOn && hadDeposits && p.Confirmed.Length == 0;
            string on = g(DvtKeys.On).ToLowerInvariant();
            if (on == "1" || on == "true" || on == "yes" || on == "on") p.On = true;
            else if (on == "0" || on == "false" || on == "no" || on == "off") p.On = false;
            else p.On = !p.NeedsConfirm && p.CountryDefaultOn;
            return p;
        }

        /// <summary>The settings the one-time answer writes: yes takes the country's defaults,
        /// no keeps the old way (no VAT on deposits, the mark-up left as it was).</summary>
        public List<KeyValuePair<string, string>> Answer(bool advanced, DateTime today)
        {
            List<KeyValuePair<string, string>> s = new List<KeyValuePair<string, string>>();
            s.Add(new KeyValuePair<string, string>(DvtKeys.On, advanced && CountryDefaultOn ? "true" : "false"));
            if (advanced && MarkupTax.Length == 0 && CountryDefaultMarkup != "exempt")
                s.Add(new KeyValuePair<string, string>(DvtKeys.MarkupTax, CountryDefaultMarkup));
            s.Add(new KeyValuePair<string, string>(DvtKeys.Confirmed, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            return s;
        }
    }
}
