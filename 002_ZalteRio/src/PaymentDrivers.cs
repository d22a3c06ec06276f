using System;

namespace ZalteRio
{
    /// <summary>The payment drivers this build carries, by provider code. The program itself
    /// carries the simulator only (a practice terminal and a practice QR provider, each with its
    /// state file); a provider without a driver here is reached through the cloud (DeskApiQr) or
    /// entered by hand.</summary>
    public sealed class PaymentDrivers
    {
        public const string Simulator = "simulator";

        readonly SimTerminal _terminal;
        readonly SimQr _qr;

        PaymentDrivers(SimTerminal terminal, SimQr qr)
        {
            _terminal = terminal;
            _qr = qr;
        }

        /// <summary>The drivers with the simulator keeping its state in these stores.</summary>
        public static PaymentDrivers WithSimulator(FileSimStore terminalStore, FileSimStore qrStore)
        {
            return new PaymentDrivers(new SimTerminal(terminalStore), new SimQr(qrStore));
        }

        /// <summary>Whether a card terminal driver is here for the code.</summary>
        public bool HasTerminal(string code)
        {
            return string.Equals((code ?? "").Trim(), Simulator, StringComparison.OrdinalIgnoreCase);
        }

        public bool HasQr(string code)
        {
            return string.Equals((code ?? "").Trim(), Simulator, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The terminal driver for the code, set up with cfg; null when there is none.</summary>
        public ICardTerminal Terminal(string code, PayConfig cfg)
        {
            // The simulator needs no settings of its own; one instance serves the till, so a
            // cancel pressed in one window reaches the request running in another.
            return HasTerminal(code) ? _terminal : null;
        }

        /// <summary>The QR driver for the code; null when there is none.</summary>
        public IQrPayment Qr(string code, PayConfig cfg)
        {
            return HasQr(code) ? _qr : null;
        }
    }
}
