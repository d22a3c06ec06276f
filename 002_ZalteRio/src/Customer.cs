using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A customer (a party, a loyalty member, a credit account). Id, name, phone, note,
    /// tax number, the wholesale mark and the saved delivery addresses live in customers.txt;
    /// the balance, the points and the last activity are worked out from the ledgers (or come
    /// from the service in cloud mode).</summary>
    public class Customer
    {
        public string Id = "";
        public string Name = "";
        public string Phone = "";
        public string Note = "";
        public string TaxNo = "";
        /// <summary>Sold to at the wholesale tier.</summary>
        public bool Wholesale;
        /// <summary>What the customer owes.</summary>
        public decimal Balance;
        /// <summary>The loyalty points balance.</summary>
        public long Points;
        /// <summary>The last sale or ledger line; DateTime.MinValue for none.</summary>
        public DateTime LastActivity = DateTime.MinValue;
        /// <summary>Saved delivery addresses, newest first.</summary>
        public List<CustomerAddress> Addresses = new List<CustomerAddress>();
    }
}
