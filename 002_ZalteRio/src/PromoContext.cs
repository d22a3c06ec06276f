using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>What a promotion is judged against besides the cart: the moment, the price
    /// level ("W" wholesale, else retail), the customer on the sale, the catalogue (a
    /// variant's product is its parent's for the rules), and the lots with the day they are
    /// judged on (for promotions tied to a lot).</summary>
    public sealed class PromoContext
    {
        public DateTime Now = DateTime.Now;
        public string Level = "";
        public Customer Customer;
        public IList<Product> Products;
        public IList<Lot> Lots;
        public DateTime Today = DateTime.Today;
    }
}
