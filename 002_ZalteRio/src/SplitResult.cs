using System;

namespace ZalteRio
{
    /// <summary>A bill split in two: the part that leaves and the rest that stays.</summary>
    public class SplitResult
    {
        public Sale Part;
        public Sale Rest;
    }
}
