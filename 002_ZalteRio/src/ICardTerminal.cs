namespace ZalteRio
{
    /// <summary>A card terminal driver. Send hands a request to the terminal and waits for the
    /// customer (a charge, a refund or a void, by the request's kind); Status asks the terminal
    /// what became of a request it was sent (the inquiry after a lost answer); Cancel stops the
    /// request open on the terminal; Probe checks the terminal is there. Id is the driver's code.</summary>
    public interface ICardTerminal
    {
        string Id { get; }
        TerminalCaps Caps { get; }
        PaymentResult Send(PaymentRequest r);
        PaymentResult Status(string key);
        void Cancel(string key);
        TerminalHealth Probe();
    }

    /// <summary>What a card terminal can do besides charging.</summary>
    public sealed class TerminalCaps
    {
        /// <summary>Stop a request while the terminal waits for the card.</summary>
        public bool Cancel;
        /// <summary>Give money back against an earlier payment.</summary>
        public bool Refund;
        /// <summary>Cancel an earlier payment of the same day in full.</summary>
        public bool Void;
    }
}
