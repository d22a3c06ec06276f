using System;

namespace ZalteRio.Devices
{
    /// <summary>An HTTP connection to a device: Send makes the request in the exchange and fills
    /// the exchange's answer (status, headers, body); it throws when the device cannot be reached.</summary>
    public interface IHttpLink : IDisposable
    {
        void Send(HttpExchange x, int timeoutMs);
    }
}
