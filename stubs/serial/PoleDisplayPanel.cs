// Stand-in for a serial pole (customer) display on the far end of a pseudo-terminal pair: it
// keeps every byte the till sends it, as the panel would act on them.
using System.Collections.Generic;

public sealed class PoleDisplayPanel : PtyPort
{
    readonly List<byte> _bytes = new List<byte>();

    protected override void Received(byte[] data) { lock (_bytes) _bytes.AddRange(data); }

    /// <summary>All the bytes received so far.</summary>
    public byte[] Bytes { get { lock (_bytes) return _bytes.ToArray(); } }

    /// <summary>The received bytes read as text (ASCII; control codes as they are).</summary>
    public string Text { get { return System.Text.Encoding.ASCII.GetString(Bytes); } }

    public bool WaitFor(string text, int ms = 5000) { return Until(() => Text.Contains(text), ms); }
}
