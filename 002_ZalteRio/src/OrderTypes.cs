using System;

namespace ZalteRio
{
    /// <summary>The kinds of order the phone/desk order form takes; the text of each is "dlv_type_" + code.</summary>
    public static class OrderTypes
    {
        /// <summary>Dine-in, takeaway, delivery. Index 2 (delivery) is the form's default.</summary>
        public static readonly string[] All = { "dinein", "takeaway", "delivery" };
    }
}
