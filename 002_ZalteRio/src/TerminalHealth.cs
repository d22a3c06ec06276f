namespace ZalteRio
{
    /// <summary>A card terminal's answer to a probe.</summary>
    public sealed class TerminalHealth
    {
        public TerminalState State = TerminalState.Unreachable;
        /// <summary>What the terminal said, for the log.</summary>
        public string Detail = "";

        public bool Ready { get { return State == TerminalState.Ready; } }

        public static TerminalHealth Of(TerminalState state, string detail)
        {
            return new TerminalHealth { State = state, Detail = detail ?? "" };
        }
    }
}
