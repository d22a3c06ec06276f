using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The figures of an X or Z report (ShiftMath.Summarize, or the cloud shift's
    /// totals): what was sold and how it was paid, the drawer movements, and the cash the
    /// drawer should hold.</summary>
    public class ShiftSummary
    {
        public ShiftInfo Shift = new ShiftInfo();
        /// <summary>When the figures were taken.</summary>
        public DateTime End;
        /// <summary>Receipts rung (voided ones included; Voids says how many were voided).</summary>
        public int Receipts;
        public int Voids;
        public int Returns;
        public decimal Items;
        public decimal Sales;
        public decimal CashSales;
        public decimal CardSales;
        public decimal CreditSales;
        /// <summary>The card part split by how it was taken: a terminal or a QR payment.</summary>
        public decimal CardTerminal;
        public decimal CardQr;
        public int CardTerminalCount;
        public int CardQrCount;
        public decimal Discounts;
        /// <summary>Refunded on returns, as a positive amount.</summary>
        public decimal Refunds;
        public decimal Service;
        public decimal Vat;
        /// <summary>Payments taken on credit accounts.</summary>
        public decimal CreditPayments;
        public decimal CashIn;
        public decimal CashOut;
        /// <summary>Drivers' pay taken from the drawer, and the cash drivers handed in.</summary>
        public decimal DriverCash;
        public decimal DriverIn;
        /// <summary>The cash the drawer should hold.</summary>
        public decimal Expected;
        /// <summary>The cash moves: time, "IN" or "OUT", the amount as shown, the note.</summary>
        public List<string[]> Movements = new List<string[]>();
        /// <summary>Other tills sold in the same period: <see cref="Tills"/> lists each till's day.</summary>
        public bool OtherTills;
        public List<TillTotal> Tills = new List<TillTotal>();
    }
}
