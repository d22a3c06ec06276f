namespace ZalteRio
{
    /// <summary>Sends one cloud request to an API origin and returns the answer whatever its
    /// status; only a call with no answer throws (CloudTransportException).</summary>
    public interface ICloudTransport
    {
        CloudResponse Send(string apiBase, CloudRequest r);
    }
}
