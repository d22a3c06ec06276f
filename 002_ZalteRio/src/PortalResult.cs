namespace ZalteRio
{
    /// <summary>What became of one portal command: applied, already, refused, failed, skipped or
    /// stale, with a short detail. Kept until the portal acknowledges it.</summary>
    public sealed class PortalResult
    {
        public string Id = "";
        public string Type = "";
        public string State = "";
        public string Detail = "";
    }
}
