using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalteRio.Hr.Ports
{
    /// <summary>The host's branches (id → name), its time zone and opening hours (-1 = none fixed).</summary>
    public interface IHrBranches
    {
        Task<Dictionary<string, string>> Branches();
        TimeZoneInfo Zone { get; }
        int OpenMinute { get; }
        int CloseMinute { get; }
    }
}
