// Stand-in for a cash drawer (or its kick interface) on a serial port, at the far end of a
// pseudo-terminal pair: it keeps the pulse bytes the till sends down the line.
using System.Collections.Generic;

public sealed class DrawerPort : PtyPort
{
    readonly List<byte> _bytes = new List<byte>();

    protected override void Received(byte[] data) { lock (_bytes) _bytes.AddRange(data); }

    public byte[] Bytes { get { lock (_bytes) return _bytes.ToArray(); } }

    /// <summary>Waits until at least <paramref name="count"/> bytes have come.</summary>
    public bool WaitFor(int count, int ms = 5000) { return Until(() => Bytes.Length >= count, ms); }
}
