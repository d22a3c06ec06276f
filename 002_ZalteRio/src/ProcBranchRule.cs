namespace ZalteRio
{
    /// <summary>The approval limits of a branch, in minor units: a request totalling less than
    /// AutoBelow is approved at once, one above TwoStepAbove needs two approvals; 0 switches a
    /// limit off.</summary>
    public class ProcBranchRule
    {
        public long AutoBelow;
        public long TwoStepAbove;
    }
}
