using System;

namespace ZalteRio.Devices
{
    /// <summary>Where the LAN bridge gets its connections to the devices from: the till's own
    /// sockets (DeskBridgeLinks), or a stand-in.</summary>
    public interface IBridgeLinks
    {
        /// <summary>A framed TCP link to host:port; throws when it cannot connect within timeoutMs.</summary>
        IDeviceLink Tcp(string host, int port, int timeoutMs);
        /// <summary>An HTTP link to host:port.</summary>
        IHttpLink Http(string host, int port, int timeoutMs);
    }
}
