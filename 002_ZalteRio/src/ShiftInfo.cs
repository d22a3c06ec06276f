using System;

namespace ZalteRio
{
    /// <summary>An open shift: who opened it, when, and the float it started with.</summary>
    public class ShiftInfo
    {
        public string Cashier = "";
        public DateTime Start;
        public decimal Float;
    }
}
