using System;

namespace ZalteRio
{
    /// <summary>The time the logic reads.</summary>
    public interface IClock
    {
        DateTime Now { get; }
        DateTime Today { get; }
        DateTimeOffset NowOffset { get; }
    }
}
