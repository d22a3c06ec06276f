/*
 * Opens a cash drawer through one of three transports chosen by the "drawer_mode" setting: a
 * printer queue, a serial port, or a TCP socket. KickBytes builds the kick byte sequence from
 * settings. WithPrint can wrap it in a printer reset and a line feed, and RawPrinter, SendTcp or
 * Fire then delivers it. In serial mode the drawer can also be pulsed through the DTR and RTS
 * lines, instead of or as well as sending bytes. DiagnoseDrawer and Detect try many command
 * variants, or every listed COM port, in turn and record one result line per attempt instead of
 * stopping at the first failure. Every method reads its settings fresh on each call.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;

namespace ZalteRio {
    public static class Drawer {
        /// <summary>
        /// Defaults to "none". Open does nothing for values other than printer, serial and net, and
        /// Describe reports them as none, but DiagnoseDrawer treats any value other than none,
        /// printer and net as serial.
        /// </summary>
        public static string Mode { get { return Store.Settings.Get("drawer_mode", "none"); } }

        public static byte[] KickBytes(string cmd, string pin, int onMs, int offMs, string customHex) {
            // ESC p pulse times are sent in 2 ms units and clamped to 1..255. For example, onMs 50
            // gives 25, offMs 500 gives 250, offMs 1000 gives 500 and is clamped to 255, and onMs
            // 1 gives 0 and is raised to 1.
            byte on = (byte)Math.Max(1, Math.Min(255, onMs / 2));
            byte off = (byte)Math.Max(1, Math.Min(255, offMs / 2));
            var b = new List<byte>();
            if (cmd == "dle_dc4") {
                // The DLE DC4 pulse length is in 100 ms units, clamped to 1..8. For example, onMs
                // 50 gives 0 and is raised to 1, onMs 200 gives 2, and onMs 1500 is capped at 8.
                byte ms = (byte)Math.Max(1, Math.Min(8, (onMs / 100) < 1 ? 1 : onMs / 100));
                // The fourth byte selects the connector pin: 0 for pin 2, 1 for pin 5. "both"
                // emits two commands back to back, and any other pin value adds nothing here.
                if (pin == "pin2" || pin == "both") b.AddRange(new byte[] { 0x10, 0x14, 0x01, 0, ms });
                if (pin == "pin5" || pin == "both") b.AddRange(new byte[] { 0x10, 0x14, 0x01, 1, ms });
            } else if (cmd == "bel") {
                b.Add(0x07);
            } else if (cmd == "custom") {
                // Raw user-supplied bytes are passed through unchanged; the pin and timing
                // arguments are ignored.
                b.AddRange(ParseHex(customHex));
            } else {
                // Any cmd other than dle_dc4, bel or custom falls through to ESC p. With an
                // unrecognised pin this returns an empty array.
                if (pin == "pin2" || pin == "both") b.AddRange(new byte[] { 0x1B, 0x70, 0x00, on, off });
                if (pin == "pin5" || pin == "both") b.AddRange(new byte[] { 0x1B, 0x70, 0x01, on, off });
            }
            return b.ToArray();
        }

        /// <summary>
        /// Commas, spaces and 0x/0X prefixes all act as separators, and each remaining token is
        /// parsed as base 16. For example, "0x1B,0x70 00 19 FA" yields 1B 70 00 19 FA. Tokens that
        /// fail to parse or exceed FF, such as "1B70" or "GG", are silently dropped. Null input
        /// yields an empty array.
        /// </summary>
        public static byte[] ParseHex(string s) {
            var b = new List<byte>();
            if (s == null) return b.ToArray();
            foreach (var t in s.Replace(",", " ").Replace("0x", " ").Replace("0X", " ").Split(' ')) {
                var x = t.Trim();
                if (x.Length == 0) continue;
                try { b.Add(Convert.ToByte(x, 16)); } catch { }
            }
            return b.ToArray();
        }

        /// <summary>
        /// Defaults give ESC p on both pins with 50 ms on and 500 ms off, which is two 5-byte
        /// commands.
        /// </summary>
        static byte[] ConfiguredKick() {
            return KickBytes(Store.Settings.Get("drawer_cmd", "esc_p"), Store.Settings.Get("drawer_pin", "both"),
                Store.Settings.GetInt("drawer_on_ms", 50), Store.Settings.GetInt("drawer_off_ms", 500),
                Store.Settings.Get("drawer_custom_hex", ""));
        }

        /// <summary>
        /// ESC @ resets the printer before the kick, and the trailing line feed follows it.
        /// </summary>
        static byte[] WithPrint(byte[] kick) {
            var b = new List<byte>();
            b.AddRange(new byte[] { 0x1B, 0x40 });
            b.AddRange(kick);
            b.AddRange(new byte[] { 0x0A });
            return b.ToArray();
        }

        /// <summary>
        /// Fires the drawer for real before describing it. An exception from Open propagates, so
        /// "test_ok" is returned only after a send that did not throw. In printer mode the byte
        /// count and printer name are appended, with a message chosen by whether the queue is
        /// text-only.
        /// </summary>
        public static string TestReport() {
            var mode = Mode;
            if (mode == "none") return L.T("drawer_none");
            Open();
            var d = Describe();
            if (mode == "printer") {
                var pr = Printers.Resolve();
                var k = ConfiguredKick();
                if (Store.Settings.GetBool("drawer_with_print", false)) k = WithPrint(k);
                d += "\r\n" + L.T(Receipt.TextOnlyQueue(pr) ? "drawer_test_raw_text" : "drawer_test_raw", k.Length, pr);
            }
            return L.T("test_ok") + "\r\n" + d;
        }

        public static void Open() {
            var mode = Mode;
            if (mode == "printer") {
                var kick = ConfiguredKick();
                if (Store.Settings.GetBool("drawer_with_print", false)) kick = WithPrint(kick);
                // Printer and net modes honour drawer_with_print. Serial mode builds its own bytes
                // inside Fire and never wraps them.
                RawPrinter.Send(Printers.Resolve(), kick);
            } else if (mode == "serial") {
                Fire(Store.Settings.Get("drawer_port", "COM1"), Store.Settings.GetInt("drawer_baud", 9600),
                     Store.Settings.Get("drawer_trigger", "all"), Store.Settings.GetInt("drawer_pulse_ms", 300));
            } else if (mode == "net") {
                var kick = ConfiguredKick();
                if (Store.Settings.GetBool("drawer_with_print", false)) kick = WithPrint(kick);
                SendTcp(Store.Settings.Get("drawer_host", ""), Store.Settings.GetInt("drawer_tcp_port", 9100), kick);
            }
        }

        /// <summary>
        /// Connects asynchronously and waits at most 3 s, so an unreachable host fails quickly
        /// instead of blocking for the socket's own timeout. An empty or null host throws before
        /// any connection attempt.
        /// </summary>
        public static void SendTcp(string host, int port, byte[] data) {
            if (string.IsNullOrEmpty(host)) throw new Exception(L.T("drawer_host_missing"));
            using (var c = new TcpClient()) {
                var r = c.BeginConnect(host.Trim(), port, null, null);
                if (!r.AsyncWaitHandle.WaitOne(3000)) throw new Exception("connect timeout " + host + ":" + port);
                c.EndConnect(r);
                c.SendTimeout = 3000;
                using (var ns = c.GetStream()) { ns.Write(data, 0, data.Length); ns.Flush(); }
            }
        }

        /// <summary>
        /// With trigger "escpos" only the kick bytes are written, with no pause. "dtr" or "rts"
        /// raises that line for the pulse. "all" writes the bytes and then raises both lines. The
        /// pulse lasts at least 50 ms, and both lines are always dropped afterwards.
        /// </summary>
        public static void Fire(string port, int baud, string trigger, int pulseMs) {
            using (var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One)) {
                sp.WriteTimeout = 1000;
                sp.Open();
                if (trigger == "escpos" || trigger == "all") {
                    var cmd = ConfiguredKick();
                    try { sp.Write(cmd, 0, cmd.Length); }
                    catch (Exception ex) {
                        // When bytes are the only trigger, a write failure is rethrown. Under
                        // "all" it is only logged, so the line pulse still happens.
                        if (trigger == "escpos") throw;
                        Store.Log("serial write: " + ex.Message);
                    }
                }
                if (trigger == "dtr" || trigger == "all") sp.DtrEnable = true;
                if (trigger == "rts" || trigger == "all") sp.RtsEnable = true;
                if (trigger != "escpos") System.Threading.Thread.Sleep(Math.Max(50, pulseMs));
                sp.DtrEnable = false;
                sp.RtsEnable = false;
                sp.Close();
            }
        }

        public static string Describe() {
            var mode = Mode;
            if (mode == "printer") {
                string pr;
                try { pr = Printers.Resolve(); } catch (Exception ex) { pr = "?(" + ex.Message + ")"; }
                return L.T("drawer_printer") + " -> " + pr + "  [" + Store.Settings.Get("drawer_cmd", "esc_p") + "]";
            }
            if (mode == "serial") {
                return L.T("drawer_serial") + " -> " + Store.Settings.Get("drawer_port", "COM1") + " @ " +
                       Store.Settings.GetInt("drawer_baud", 9600);
            }
            if (mode == "net") {
                return L.T("drawer_net") + " -> " + Store.Settings.Get("drawer_host", "?") + ":" +
                       Store.Settings.GetInt("drawer_tcp_port", 9100) + "  [" + Store.Settings.Get("drawer_cmd", "esc_p") + "]";
            }
            return L.T("drawer_none");
        }

        /// <summary>
        /// Sends nine preset variants one after another, then a wrapped ESC p, so the user can see
        /// which variant opens the drawer. The call blocks for roughly ten seconds or more because
        /// of the pauses between attempts.
        /// </summary>
        public static List<string> DiagnoseDrawer() {
            var r = new List<string>();
            var mode = Mode;
            if (mode == "none") { r.Add(L.T("drawer_none")); return r; }
            var pin = Store.Settings.Get("drawer_pin", "both");
            var on = Store.Settings.GetInt("drawer_on_ms", 50);
            var off = Store.Settings.GetInt("drawer_off_ms", 500);
            var custom = Store.Settings.Get("drawer_custom_hex", "");
            // Each row holds the command, a display label, the pin, and the on-time in ms.
            var sets = new[] {
                new[]{"esc_p","ESC p (pin 2, 50 ms)","pin2","50"},   new[]{"esc_p","ESC p (pin 5, 50 ms)","pin5","50"},
                new[]{"esc_p","ESC p (pin 2, 120 ms)","pin2","120"}, new[]{"esc_p","ESC p (pin 5, 120 ms)","pin5","120"},
                new[]{"esc_p","ESC p (pin 2, 250 ms)","pin2","250"}, new[]{"esc_p","ESC p (pin 5, 250 ms)","pin5","250"},
                new[]{"dle_dc4","DLE DC4 (pin 2)","pin2","200"},     new[]{"dle_dc4","DLE DC4 (pin 5)","pin5","200"},
                new[]{"bel","BEL 0x07","both","50"}
            };
            if (mode == "printer" || mode == "net") {
                string pr = null;
                var host = Store.Settings.Get("drawer_host", "");
                var tport = Store.Settings.GetInt("drawer_tcp_port", 9100);
                if (mode == "printer") {
                    // If no printer can be resolved, the whole diagnosis ends with a single error
                    // line.
                    try { pr = Printers.Resolve(); } catch (Exception ex) { r.Add("PRINTER ERROR: " + ex.Message); return r; }
                    r.Add(L.T("drawer_printer") + " -> " + pr);
                } else r.Add(L.T("drawer_net") + " -> " + host + ":" + tport);
                foreach (var s in sets) {
                    var t = int.Parse(s[3]);
                    // The off-time is at least four times the on-time. For example, 250 ms on with
                    // 500 ms configured gives 1000 ms, which KickBytes clamps to 255.
                    var kick = KickBytes(s[0], s[2], t, Math.Max(off, t * 4), custom);
                    try {
                        if (mode == "printer") RawPrinter.Send(pr, kick); else SendTcp(host, tport, kick);
                        r.Add(s[1] + ": " + L.T("sent") + " (" + Hex(kick) + ")");
                    } catch (Exception ex) { r.Add(s[1] + ": " + ex.Message); }
                    System.Threading.Thread.Sleep(1100);
                }
                try {
                    // The last attempt uses the configured pin with at least 120 ms on and 480 ms
                    // off, wrapped in a reset and a line feed.
                    var kick = WithPrint(KickBytes("esc_p", pin, Math.Max(on, 120), Math.Max(off, 480), custom));
                    if (mode == "printer") RawPrinter.Send(pr, kick); else SendTcp(host, tport, kick);
                    r.Add("ESC p + " + L.T("drawer_with_print") + ": " + L.T("sent"));
                } catch (Exception ex) { r.Add("ESC p + print: " + ex.Message); }
            } else {
                var port = Store.Settings.Get("drawer_port", "COM1");
                var baud = Store.Settings.GetInt("drawer_baud", 9600);
                r.Add(L.T("drawer_serial") + " -> " + port + " @ " + baud);
                foreach (var s in sets) {
                    try {
                        // The port is opened and closed for each attempt, so one failure does not
                        // affect the next.
                        using (var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One)) {
                            sp.WriteTimeout = 800;
                            sp.Open();
                            // Serial attempts take their command and pin from the preset but use
                            // the configured on and off times.
                            var kick = KickBytes(s[0], s[2], on, off, custom);
                            sp.Write(kick, 0, kick.Length);
                            sp.Close();
                        }
                        r.Add(s[1] + ": " + L.T("sent"));
                    } catch (Exception ex) { r.Add(s[1] + ": " + ex.Message); }
                    System.Threading.Thread.Sleep(900);
                }
                // Afterwards each modem control line is pulsed on its own for 300 ms through Fire.
                foreach (var t in new[] { "dtr", "rts" }) {
                    try { Fire(port, baud, t, 300); r.Add(t.ToUpperInvariant() + " line: " + L.T("sent")); }
                    catch (Exception ex) { r.Add(t.ToUpperInvariant() + " line: " + ex.Message); }
                    System.Threading.Thread.Sleep(600);
                }
            }
            r.Add("");
            r.Add(L.T("diagnose_hint"));
            return r;
        }

        /// <summary>
        /// Formats bytes as space-separated uppercase hex; for example, { 0x1B, 0x70 } becomes "1B
        /// 70".
        /// </summary>
        static string Hex(byte[] b) {
            var s = new System.Text.StringBuilder();
            foreach (var x in b) { s.Append(x.ToString("X2")); s.Append(' '); }
            return s.ToString().Trim();
        }

        /// <summary>
        /// Opens the port only long enough to read the state of the CTS, DSR and CD input lines.
        /// </summary>
        public static string ReadLines(string port, int baud) {
            using (var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One)) {
                sp.Open();
                var s = Lines(sp);
                sp.Close();
                return s;
            }
        }

        static string Lines(SerialPort sp) {
            return "CTS=" + (sp.CtsHolding ? "1" : "0") + " DSR=" + (sp.DsrHolding ? "1" : "0") +
                   " CD=" + (sp.CDHolding ? "1" : "0");
        }

        /// <summary>
        /// For each listed port, reads the input lines, fires the trigger, waits, and reads them
        /// again. The "after" state appears only when it differs from the "before" state. Kick
        /// write failures are ignored, but failures to open a port are recorded as that port's
        /// line.
        /// </summary>
        public static List<string> Detect(int baud, string trigger, int pulseMs) {
            var r = new List<string>();
            foreach (var kv in ComPorts.List()) {
                var port = kv.Key;
                // Shows the port's friendly name when the list provides a different one.
                var label = kv.Value == port ? port : kv.Value;
                try {
                    using (var sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One)) {
                        sp.WriteTimeout = 500;
                        sp.Open();
                        var before = Lines(sp);
                        if (trigger == "escpos" || trigger == "all") {
                            var cmd = ConfiguredKick();
                            try { sp.Write(cmd, 0, cmd.Length); } catch { }
                        }
                        if (trigger == "dtr" || trigger == "all") sp.DtrEnable = true;
                        if (trigger == "rts" || trigger == "all") sp.RtsEnable = true;
                        System.Threading.Thread.Sleep(Math.Max(50, pulseMs));
                        var after = Lines(sp);
                        sp.DtrEnable = false;
                        sp.RtsEnable = false;
                        sp.Close();
                        r.Add(label + ": OK  " + before + (before == after ? "" : "  ->  " + after));
                    }
                } catch (Exception ex) { r.Add(label + ": " + ex.Message); }
            }
            // An empty port list yields a single "detect_none" line instead of an empty result.
            if (r.Count == 0) r.Add(L.T("detect_none"));
            return r;
        }
    }
}
