namespace ZalteRio
{
    /// <summary>A card terminal's condition, as a probe found it.</summary>
    public enum TerminalState
    {
        Ready,
        Busy,
        Unreachable,
    }
}
