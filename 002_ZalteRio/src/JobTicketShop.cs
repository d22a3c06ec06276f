using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The shop as a job ticket prints it: its name, the header lines, the currency,
    /// the country's date order and reading direction, and a tracking link ("" or null for none).</summary>
    public class JobTicketShop
    {
        public string Name = "";
        public string Currency = "";
        public string DateFormat = "dd/MM/yyyy";
        public bool Rtl;
        public CountryProfile Country;
        public string TrackUrl;
        public List<string> Header = new List<string>();
    }
}
