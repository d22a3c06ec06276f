using System;

namespace ZalteRio
{
    /// <summary>
    /// The e-invoicing scheme of the shop's country. Egypt's tax authority (ETA) takes each
    /// receipt as an e-receipt (<see cref="EtaScheme"/>); the other countries the till knows have
    /// no e-receipt link here, so their scheme is the plain one and the ETA tab is not built.
    /// </summary>
    public class EInvoice
    {
        private static readonly EInvoice None = new EInvoice();
        private static readonly EInvoice Egypt = new EtaScheme();

        /// <summary>The country's code the scheme is for ("" for none).</summary>
        public virtual string Country { get { return ""; } }

        /// <summary>The scheme for the shop's country now (it follows the country setting).</summary>
        public static EInvoice Current
        {
            get
            {
                CountryProfile c = Host.Country;
                return c != null && c.Code == Egypt.Country ? Egypt : None;
            }
        }
    }
}
