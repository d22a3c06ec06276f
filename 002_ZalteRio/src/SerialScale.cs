/*
 * Reads one weight from a serial scale and decodes it into kilograms. Read allows one read at a
 * time through the _busy flag, runs ReadWorker on a background thread and waits for it with a time
 * limit. ReadWorkerCollect opens the port, sends request strings while the line is silent, and
 * re-parses all received bytes after each read until a stable weight settles or the deadline
 * passes. Parse cuts the bytes into messages, and ParseSegment tries the protocol decoders in a
 * fixed order, each converting to kilograms through ToKg. ReadWorker picks the newest stable frame
 * or sets a reason code, and ScaleReading turns the outcome into a message and a hex dump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalteRio
{
    /// <summary>One weight message decoded from the scale.</summary>
    public class ScaleFrame
    {
        /// <summary>
        /// Always in kilograms after ToKg, rounded by the decoder that built the frame.
        /// </summary>
        public decimal Kg;
        public bool Stable;
        /// <summary>
        /// The name of the decoder that matched ("toledo", "sics", "cas", "digi" or "generic"). It
        /// can differ from the configured protocol: a "toledo" setting can yield "sics".
        /// </summary>
        public string Protocol = "";
    }

    /// <summary>Outcome of one standing-weight read, carrying enough to build the message or the diagnostic.</summary>
    public class ScaleReading
    {
        public bool Ok;
        public decimal Kg;
        public bool Stable;
        public string Protocol = "";
        /// <summary>
        /// Set in this code to "busy", "port", "no_data", "unknown" or "unstable", and left empty
        /// when Ok is true.
        /// </summary>
        public string Reason = "";
        public string Error = "";
        public byte[] Raw = new byte[0];
        public int Frames;
        public string Message
        {
            get
            {
                // A successful read reports the weight and its stability. A "port" reason passes
                // the exception text, and every other reason looks up the text keyed "scale_err_"
                // plus the reason.
                return Ok
                    ? L.T("scale_test_result", Fmt.Qty(Kg) + " kg", L.T(Stable ? "scale_stable" : "scale_moving") + ", " + Protocol)
                    : Reason == "port" ? L.T("scale_err_port", Error)
                    : L.T("scale_err_" + Reason);
            }
        }
        public string RawText
        {
            get
            {
                if (Raw == null || Raw.Length == 0) return "(0 bytes)";
                StringBuilder hex = new StringBuilder(), txt = new StringBuilder();
                // At most 96 bytes are listed, and longer captures add the total byte count.
                int n = Math.Min(Raw.Length, 96);
                for (int i = 0; i < n; i++)
                {
                    hex.Append(Raw[i].ToString("X2")).Append(' ');
                    // Printable ASCII from 32 to 126 appears as itself. CR, LF and STX appear as
                    // Unicode control pictures, and other bytes as a middle dot. For example,
                    // bytes 02 53 0D give "02 53 0D" and "␂S␍".
                    txt.Append(Raw[i] < 32 || Raw[i] >= 127 ? (Raw[i] == 13 ? '\u240D' : Raw[i] == 10 ? '\u240A' : Raw[i] == 2 ? '\u2402' : '\u00B7') : (char)Raw[i]);
                }
                string more = Raw.Length > n ? " … (" + Raw.Length.ToString(Fmt.Inv) + " bytes)" : "";
                return hex.ToString().Trim() + more + "\r\n" + txt;
            }
        }
    }

    /// <summary>Reads a standing weight from an RS-232 or USB-to-serial scale.</summary>
    public static class SerialScale
    {
        /// <summary>
        /// TimeoutMs bounds the whole collection loop. RequestAfterMs is the silence before the
        /// first request (600 ms) and the second (1200 ms). SettleMs is the silence that confirms a
        /// stable frame.
        /// </summary>
        public const int TimeoutMs = 2500, RequestAfterMs = 600, SettleMs = 300;
        /// <summary>
        /// The protocol values that Request and ParseSegment compare against. Blank and "auto" both
        /// try every decoder.
        /// </summary>
        public static readonly string[] Protocols = { "auto", "cas", "toledo", "digi", "generic" };

        /// <summary>
        /// Captures a signed number with a dot or comma decimal and a weight unit, for example
        /// "12,50 kg" gives "12,50" and "kg". BareNum matches the same number without a unit.
        /// </summary>
        private static readonly Regex NumUnit = new Regex(@"([-+]?\d+(?:[.,]\d+)?)\s*(kg|kgs|g|gr|gm|lb|lbs)\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex BareNum = new Regex(@"[-+]?\d+(?:[.,]\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// Holds 0 when idle and 1 while a read runs, and is changed only through Interlocked.
        /// </summary>
        private static int _busy;

        public static bool Enabled
        {
            // True only when settings are loaded, scale_enabled is on and the feat_decimal_qty
            // feature is present.
            get { return Store.Settings != null && Store.Settings.GetBool("scale_enabled", false) && Store.Feature("feat_decimal_qty"); }
        }

        /// <summary>One read from the scale described by the settings.</summary>
        public static ScaleReading Read()
        {
            SettingsStore s = Store.Settings;
            // Defaults used when a setting is absent: COM1, 9600 baud, auto protocol, stable
            // weights only, kilograms.
            return Read(s.Get("scale_port", "COM1"), s.GetInt("scale_baud", 9600), s.Get("scale_protocol", "auto"),
                s.GetBool("scale_stable_only", true), s.Get("scale_unit", "kg"));
        }

        public static ScaleReading Read(string port, int baud, string protocol, bool stableOnly, string unit)
        {
            // A second caller during a running read gets a "busy" reading at once instead of
            // waiting.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return new ScaleReading { Reason = "busy" };
            ScaleReading result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            string p = port, pr = protocol, u = unit;
            int bd = baud;
            bool so = stableOnly;
            try
            {
                new Thread(delegate()
                {
                    // A worker exception becomes a "port" reading, and the finally block always
                    // signals the waiting caller when the worker ends.
                    try { result = ReadWorker(p, bd, pr, so, u); }
                    catch (Exception ex) { result = new ScaleReading { Reason = "port", Error = ex.Message }; }
                    finally { done.Set(); }
                }) { IsBackground = true, Name = "scale" }.Start();
                // The caller waits at most 3500 ms. No signal or no result gives a "port" timeout
                // reading, and _busy is cleared in every case.
                if (!done.WaitOne(TimeoutMs + 1000, false) || result == null)
                    result = new ScaleReading { Reason = "port", Error = "timeout " + port };
            }
            catch (Exception ex) { result = new ScaleReading { Reason = "port", Error = ex.Message }; }
            finally { Interlocked.Exchange(ref _busy, 0); }
            return result;
        }

        private class ReadingCollector
        {
            public List<byte> Raw = new List<byte>();
            public List<ScaleFrame> Frames = new List<ScaleFrame>();
        }

        private static ReadingCollector ReadWorkerCollect(string port, int baud, string protocol, string unit)
        {
            ReadingCollector col = new ReadingCollector();
            using (SerialPort com = new SerialPort(port, baud, Parity.None, 8, StopBits.One))
            {
                // The short read timeout makes the loop wake about every 80 ms to check the
                // deadline and the silence, and a TimeoutException counts as zero bytes.
                com.ReadTimeout = 80;
                com.WriteTimeout = 500;
                com.DtrEnable = true;
                com.RtsEnable = true;
                com.Open();
                // Drops stale bytes received before this read, and a failure here is ignored.
                try { com.DiscardInBuffer(); } catch { }
                DateTime start = DateTime.Now, deadline = start.AddMilliseconds(TimeoutMs), lastByte = start;
                int asked = 0;
                byte[] buf = new byte[512];
                while (DateTime.Now < deadline)
                {
                    int n = 0;
                    try { n = com.Read(buf, 0, buf.Length); }
                    catch (TimeoutException) { n = 0; }
                    if (n > 0) { for (int i = 0; i < n; i++) col.Raw.Add(buf[i]); lastByte = DateTime.Now; }
                    double quiet = (DateTime.Now - lastByte).TotalMilliseconds;
                    // Requests go out only while nothing has arrived, at 600 ms and then 1200 ms
                    // of silence, two attempts at most. The attempt counts even when Request
                    // returns null.
                    if (col.Raw.Count == 0 && asked < 2 && quiet >= RequestAfterMs * (asked + 1))
                    {
                        string req = Request(protocol, asked);
                        if (req != null) try { com.Write(req); } catch (Exception ex) { Store.Log("scale request: " + ex.Message); }
                        asked++;
                    }
                    if (col.Raw.Count == 0) continue;
                    // All bytes are parsed again on every pass. The unterminated tail is included
                    // once the line has been quiet for at least 150 ms.
                    List<ScaleFrame> frames = Parse(col.Raw.ToArray(), protocol, unit, quiet >= SettleMs / 2);
                    col.Frames = frames;
                    ScaleFrame last = frames.Count > 0 ? frames[frames.Count - 1] : null;
                    if (last != null && last.Stable)
                    {
                        // The loop stops when the last two frames are stable with equal weight, or
                        // when the last frame is stable and the line has been quiet for 300 ms. An
                        // unstable last frame stops the loop only after 300 ms of silence and more
                        // than 1250 ms of elapsed time.
                        if (frames.Count >= 2 && frames[frames.Count - 2].Stable && frames[frames.Count - 2].Kg == last.Kg) break;
                        if (quiet >= SettleMs) break;
                    }
                    else if (last != null && quiet >= SettleMs && (DateTime.Now - start).TotalMilliseconds > TimeoutMs / 2) break;
                }
                // DTR and RTS are lowered again before closing, and a failure here is ignored.
                try { com.DtrEnable = false; com.RtsEnable = false; } catch { }
                com.Close();
            }
            return col;
        }

        private static ScaleReading ReadWorker(string port, int baud, string protocol, bool stableOnly, string unit)
        {
            ScaleReading r = new ScaleReading();
            ReadingCollector col;
            try { col = ReadWorkerCollect(port, baud, protocol, unit); }
            catch (Exception ex) { r.Reason = "port"; r.Error = ex.Message; return r; }
            r.Raw = col.Raw.ToArray();
            List<ScaleFrame> frames = col.Frames;
            // If the loop ended before any frame decoded, all bytes are parsed once more with the
            // tail included.
            if (frames.Count == 0 && r.Raw.Length > 0) frames = Parse(r.Raw, protocol, unit, true);
            r.Frames = frames.Count;
            // No bytes at all gives "no_data", while bytes that decode to no frame give "unknown".
            if (r.Raw.Length == 0) { r.Reason = "no_data"; return r; }
            if (frames.Count == 0) { r.Reason = "unknown"; return r; }
            ScaleFrame best = null;
            // Takes the newest stable frame. When stableOnly is false and no frame is stable, the
            // newest frame of any kind is used.
            for (int i = frames.Count - 1; i >= 0; i--) if (frames[i].Stable) { best = frames[i]; break; }
            if (best == null && !stableOnly) best = frames[frames.Count - 1];
            if (best == null)
            {
                ScaleFrame last = frames[frames.Count - 1];
                // The last weight is still filled in for diagnostics, but Ok stays false.
                r.Kg = last.Kg; r.Protocol = last.Protocol; r.Stable = false; r.Reason = "unstable";
                return r;
            }
            r.Ok = true;
            r.Kg = best.Kg;
            r.Stable = best.Stable;
            r.Protocol = best.Protocol;
            return r;
        }

        private static string Request(string protocol, int attempt)
        {
            // CAS and generic send "W" on the first attempt only, Toledo sends "S", and DIGI sends
            // nothing. Auto or any other value sends "W" first and then "S".
            if (protocol == "cas") return attempt == 0 ? "W\r\n" : null;
            if (protocol == "toledo") return attempt == 0 ? "S\r\n" : null;
            if (protocol == "digi") return null;
            if (protocol == "generic") return attempt == 0 ? "W\r\n" : null;
            return attempt == 0 ? "W\r\n" : "S\r\n";
        }

        /// <summary>Splits the received bytes into messages and matches the protocol, newest frame last.</summary>
        public static List<ScaleFrame> Parse(byte[] data, string protocol, string unit, bool includeTail)
        {
            List<ScaleFrame> frames = new List<ScaleFrame>();
            if (data == null || data.Length == 0) return frames;
            // A message starts at an STX and ends at CR, LF or ETX; an unterminated tail counts only when asked for.
            List<byte[]> segs = new List<byte[]>();
            List<byte> cur = new List<byte>();
            bool justEnded = false;
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                // STX stays as the first byte of its segment, which ParseToledoContinuous checks,
                // while terminators are dropped. For example, 02 41 0D 42 gives the segment [02
                // 41], and the trailing 42 is kept only when includeTail is true.
                if (b == 2) { if (cur.Count > 0) segs.Add(cur.ToArray()); cur.Clear(); cur.Add(b); justEnded = false; }
                else if (b == 13 || b == 10 || b == 3) { if (cur.Count > 0) segs.Add(cur.ToArray()); cur.Clear(); justEnded = true; }
                else { cur.Add(b); justEnded = false; }
            }
            if (cur.Count > 0 && (includeTail || justEnded)) segs.Add(cur.ToArray());
            foreach (byte[] s in segs)
            {
                ScaleFrame f = ParseSegment(s, protocol, unit);
                if (f != null) frames.Add(f);
            }
            return frames;
        }

        private static ScaleFrame ParseSegment(byte[] seg, string protocol, string unit)
        {
            // Tries decoders in this order: STX-led binary Toledo, SICS text, CAS, a number with a
            // unit, and for "generic" only a bare number. The first non-null frame wins.
            bool auto = protocol == "auto" || Fmt.IsBlank(protocol);
            if (auto || protocol == "toledo")
                if (seg.Length > 0 && seg[0] == 2)
                {
                    ScaleFrame t = ParseToledoContinuous(seg);
                    if (t != null) return t;
                }
            string text = Ascii(seg).Trim();
            if (text.Length == 0) return null;
            if (auto || protocol == "toledo") { ScaleFrame s = ParseSics(text); if (s != null) return s; }
            if (auto || protocol == "cas") { ScaleFrame c = ParseCas(text); if (c != null) return c; }
            if (auto || protocol == "digi" || protocol == "generic")
            {
                ScaleFrame d = ParseUnitLine(text, protocol == "generic" ? "generic" : "digi");
                if (d != null) return d;
            }
            if (protocol == "generic") { ScaleFrame g = ParseBare(text, unit); if (g != null) return g; }
            return null;
        }

        private static string Ascii(byte[] seg)
        {
            StringBuilder sb = new StringBuilder(seg.Length);
            foreach (byte b in seg) sb.Append(b < 32 || b > 126 ? ' ' : (char)b);
            return sb.ToString();
        }

        /// <summary>
        /// Reads bytes 4 to 9 as six weight digits, with spaces counted as zeros. The low three
        /// bits of seg[1] place the decimal point: with value 4, digits " 01234" become 1234 / 100
        /// = 12.34. Bytes 1 and 2 must both have bit 5 set, and the frame is stable only when bits
        /// 2 and 3 of seg[2] are clear.
        /// </summary>
        private static ScaleFrame ParseToledoContinuous(byte[] seg)
        {
            if (seg.Length < 10) return null;
            int st = seg[1], unitFlags = seg[2];
            if ((st & 0x20) == 0 || (unitFlags & 0x20) == 0) return null;       // bits that must always be set
            string dig = "";
            for (int i = 4; i < 10; i++) { char c = (char)seg[i]; if (c == ' ') c = '0'; if (c < '0' || c > '9') return null; dig += c; }
            long mantissa = long.Parse(dig, Fmt.Inv);
            decimal val;
            switch (st & 0x07)
            {
                case 0: val = mantissa * 100m; break;
                case 1: val = mantissa * 10m; break;
                case 2: val = mantissa; break;
                case 3: val = mantissa / 10m; break;
                case 4: val = mantissa / 100m; break;
                case 5: val = mantissa / 1000m; break;
                case 6: val = mantissa / 10000m; break;
                default: val = mantissa / 100000m; break;
            }
            if ((unitFlags & 0x02) != 0) val = -val;                            // bit 1: negative
            if ((unitFlags & 0x10) == 0) val = ToKg(val, "lb");                 // bit 4 clear: pounds
            return new ScaleFrame { Kg = Math.Round(val, 4), Stable = (unitFlags & 0x08) == 0 && (unitFlags & 0x04) == 0, Protocol = "toledo" };
        }

        private static ScaleFrame ParseSics(string text)
        {
            // Accepts only "S S" (stable) or "S D" (dynamic) openings. For example, "S S     1.250
            // kg" gives 1.25 kg, stable.
            if (text.Length < 3 || text[0] != 'S' || text[1] != ' ') return null;
            char status = text[2];
            if (status != 'S' && status != 'D') return null;
            Match m = NumUnit.Match(text.Substring(3));
            if (!m.Success) return null;
            return new ScaleFrame { Kg = ToKg(Num(m.Groups[1].Value), m.Groups[2].Value), Stable = status == 'S', Protocol = "sics" };
        }

        private static ScaleFrame ParseCas(string text)
        {
            string t = text.TrimStart();
            if (t.Length < 3) return null;
            string st2 = t.Substring(0, 2).ToUpperInvariant();
            // Needs a two-letter status of ST, US or OL followed by a comma or a space. OL yields
            // a zero-weight, unstable frame.
            if (st2 != "ST" && st2 != "US" && st2 != "OL") return null;
            if (t[2] != ',' && t[2] != ' ') return null;
            if (st2 == "OL") return new ScaleFrame { Kg = 0, Stable = false, Protocol = "cas" };
            // For example, "ST,GS,+001.230kg" gives 1.23 kg, stable. Without a unit, the last bare
            // number after the status is taken as kilograms without conversion.
            Match m = NumUnit.Match(t);
            decimal val;
            if (m.Success) val = ToKg(Num(m.Groups[1].Value), m.Groups[2].Value);
            else
            {
                MatchCollection nums = BareNum.Matches(t.Substring(2));
                if (nums.Count == 0) return null;
                val = Num(nums[nums.Count - 1].Value);
            }
            return new ScaleFrame { Kg = val, Stable = st2 == "ST", Protocol = "cas" };
        }

        private static ScaleFrame ParseUnitLine(string text, string proto)
        {
            MatchCollection nums = NumUnit.Matches(text);
            if (nums.Count == 0) return null;
            // Uses the last number with a unit on the line, and the stability comes from the
            // Unstable text check.
            Match last = nums[nums.Count - 1];
            return new ScaleFrame { Kg = ToKg(Num(last.Groups[1].Value), last.Groups[2].Value), Stable = !Unstable(text), Protocol = proto };
        }

        private static ScaleFrame ParseBare(string text, string unit)
        {
            MatchCollection nums = BareNum.Matches(text);
            if (nums.Count == 0) return null;
            // With no unit on the line, the configured scale unit decides the conversion.
            return new ScaleFrame { Kg = ToKg(Num(nums[nums.Count - 1].Value), unit), Stable = !Unstable(text), Protocol = "generic" };
        }

        private static bool Unstable(string text)
        {
            string up = text.ToUpperInvariant();
            // A case-insensitive match of "US", "?", "UNSTABLE" or "MOTION" anywhere in the line
            // marks it as moving.
            return up.IndexOf("US") >= 0 || up.IndexOf('?') >= 0 || up.IndexOf("UNSTABLE") >= 0 || up.IndexOf("MOTION") >= 0;
        }

        private static decimal Num(string s)
        {
            // A comma decimal is read as a dot, and text that fails to parse yields 0.
            decimal d; decimal.TryParse(s.Replace(',', '.'), NumberStyles.Float, Fmt.Inv, out d); return d;
        }

        private static decimal ToKg(decimal v, string unit)
        {
            // A null unit counts as kilograms. Gram spellings divide by 1000 and pounds multiply
            // by 0.45359237, both rounded to 4 places; any other unit is returned unchanged. For
            // example, 500 g gives 0.5 and 2 lb gives 0.9072.
            string u = (unit ?? "kg").Trim().ToLowerInvariant();
            if (u == "g" || u == "gr" || u == "gm" || u == "جم") return Math.Round(v / 1000m, 4);
            if (u == "lb" || u == "lbs") return Math.Round(v * 0.45359237m, 4);
            return v;
        }

        /// <summary>What a line quantity ends up as: grams for gram-sold goods, otherwise kilograms.</summary>
        public static decimal QtyFor(Product p, decimal kg)
        {
            // Products with one of the listed gram units get whole grams, for example 0.2504 kg
            // becomes 250. All others get kilograms rounded to 3 places.
            string u = p == null || p.Unit == null ? "" : p.Unit.Trim().ToLowerInvariant();
            bool g = u == "جم" || u == "جرام" || u == "g" || u == "gm" || u == "gr" || u == "gram" || u == "grams";
            return g ? Math.Round(kg * 1000m, 0) : Math.Round(kg, 3);
        }
    }
}
