using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A product that has not sold for the slow-stock window while stock sits on the
    /// shelf: what is tied up in it, when it last sold, and what could be done
    /// (action codes, see StockAlertText.ActionList).</summary>
    public sealed class SlowRow
    {
        public string Pid = "";
        public string Name = "";
        public decimal Stock;
        public decimal Cost;
        public decimal Price;
        /// <summary>The stock at cost (at the price without tax when it has no cost).</summary>
        public decimal Value;
        /// <summary>The last day it sold; DateTime.MinValue when not within the history read.</summary>
        public DateTime LastSale = DateTime.MinValue;
        public List<string> Actions = new List<string>();
    }
}
