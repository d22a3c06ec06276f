using System;

namespace ZalteRio.Devices
{
    /// <summary>A framed connection to a device (an attendance reader over TCP): Send writes one
    /// payload, Receive returns the next whole payload, or null when none came in time.</summary>
    public interface IDeviceLink : IDisposable
    {
        void Send(byte[] payload);
        byte[] Receive(int timeoutMs);
    }
}
