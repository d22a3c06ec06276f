namespace ZalteRio
{
    /// <summary>Why a request to a server did not get an answer.</summary>
    public enum NetFailure { None, NoConnection, Timeout, ConnectionLost, SecureChannel, Unknown }
}
