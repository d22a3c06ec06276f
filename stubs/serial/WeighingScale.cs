// Stand-in for a retail weighing scale on an RS-232 line, at the far end of a pseudo-terminal
// pair. It holds what lies on the platter (Kg, Stable) and reports it in one of the message
// formats such scales use:
//   cas     — answers a "W" request with "ST,GS,  +1.234kg" (US when the weight moves);
//   sics    — answers "S" with "S S      1.234 kg" (D when dynamic), anything else with "ES";
//   digi    — sends "   1.234 kg" lines by itself, a few times a second, and takes no requests;
//   toledo  — continuous output: STX, status bytes A B C, six weight and six tare digits, CR;
//   generic — answers "W" with the bare number "1.234".
// Requests are lines ended by CR or LF; every request received is kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

public sealed class WeighingScale : PtyPort
{
    public readonly string Protocol;
    public decimal Kg;
    public bool Stable = true;
    readonly List<string> _requests = new List<string>();
    readonly StringBuilder _line = new StringBuilder();
    volatile bool _off;

    public WeighingScale(string protocol, decimal kg)
    {
        Protocol = protocol;
        Kg = kg;
        if (Streams) new Thread(Stream) { IsBackground = true, Name = "scale " + Path }.Start();
    }

    void Stream()
    {
        try { while (!_off) { Send(Frame()); Thread.Sleep(150); } }
        catch (Exception) { }   // put away while sending
    }

    bool Streams { get { return Protocol == "digi" || Protocol == "toledo"; } }

    public string[] Requests { get { lock (_requests) return _requests.ToArray(); } }

    protected override void Received(byte[] data)
    {
        foreach (byte b in data)
        {
            if (b != 13 && b != 10) { _line.Append((char)b); continue; }
            if (_line.Length == 0) continue;
            string req = _line.ToString();
            _line.Clear();
            lock (_requests) _requests.Add(req);
            if (Protocol == "sics") Send(Encoding.ASCII.GetBytes(req == "S" ? Text() : "ES\r\n"));
            else if (!Streams && req == "W") Send(Frame());
        }
    }

    string Text()
    {
        string w = Math.Abs(Kg).ToString("0.000", CultureInfo.InvariantCulture), sign = Kg < 0 ? "-" : "+";
        switch (Protocol)
        {
            case "cas": return (Stable ? "ST" : "US") + ",GS," + (sign + w).PadLeft(8) + "kg\r\n";
            case "sics": return "S " + (Stable ? "S" : "D") + " " + (Kg < 0 ? "-" + w : w).PadLeft(10) + " kg\r\n";
            case "digi": return (Kg < 0 ? "-" + w : w).PadLeft(8) + " kg" + (Stable ? "" : " MOTION") + "\r\n";
            default: return (Kg < 0 ? "-" + w : w) + "\r\n";
        }
    }

    byte[] Frame()
    {
        if (Protocol != "toledo") return Encoding.ASCII.GetBytes(Text());
        var f = new List<byte> { 2, 0x20 | 5 };                                   // A: always-set bit, 3 decimals
        f.Add((byte)(0x20 | 0x10 | (Kg < 0 ? 0x02 : 0) | (Stable ? 0 : 0x08)));  // B: kg, sign, motion
        f.Add(0x20);                                                              // C
        long m = (long)Math.Round(Math.Abs(Kg) * 1000m);
        f.AddRange(Encoding.ASCII.GetBytes(m.ToString("000000") + "000000"));      // weight, tare
        f.Add(13);
        return f.ToArray();
    }

    public override void Dispose() { _off = true; base.Dispose(); }
}
