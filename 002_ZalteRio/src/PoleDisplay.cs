using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// Serial pole customer displays: a 7-segment LED or a character panel. The command
    /// sets in use:
    ///
    ///   led    — ESC s n = lamp (2 normal, 4 change), ESC Q A = write the amount, CR =
    ///            execute; idle is lamp 0 + CLEAR.
    ///   aedex  — "!#1" + line + CR redraws line 1, "!#2" + line + CR line 2.
    ///   epson  — init ESC @, then per frame CLEAR, ESC l 1 1 + line 1, ESC l 1 2 + line 2,
    ///            VT (home).
    ///   plain  — CLEAR followed by the lines, each padded to the panel width.
    ///
    /// The command setting has to match the device; a wrong one puts garbage on the panel.
    /// Text goes out as ASCII, or CP1256 when a line is not ASCII and ASCII is not forced.
    /// </summary>
    public static class PoleDisplay
    {
        // ---- settings & mode ----------------------------------------------------------
        public static bool Enabled { get { return CustomerScreens.PoleOn; } }
        /// <summary>
        /// These getters read the settings on every access, so a changed setting is used by the
        /// next frame or the next port open.
        /// </summary>
        public static string Port { get { return Store.Settings.Get("cust_pole_port", "COM1"); } }
        public static int Baud { get { return Store.Settings.GetInt("cust_pole_baud", 9600); } }
        public static string Cmd
        {
            // Device model wins: an LED type always speaks the LED command set no matter
            // what the saved command says.
            get { return CustomerScreens.LedType ? "led" : Store.Settings.Get("cust_pole_cmd", "epson"); }
        }

        /// <summary>Columns/rows of a character panel (8×1 .. 40×4). Default 20×2; cols/rows
        /// only apply to the character commands.</summary>
        public static int Cols { get { return Clamp(Store.Settings.GetInt("cust_pole_cols", 20), 8, 40); } }
        /// <summary>
        /// Example: a saved row count of 6 gives 4 and a saved 0 gives 1.
        /// </summary>
        public static int Rows { get { return Clamp(Store.Settings.GetInt("cust_pole_rows", 2), 1, 4); } }
        /// <summary>Send ASCII instead of the CP1256 codes Arabic needs. Default on: many
        /// poles cannot show Arabic glyphs at all.</summary>
        public static bool AsciiNames { get { return Store.Settings.GetBool("cust_pole_ascii_names", true); } }
        /// <summary>Idle text on character panels; empty = the shop name (ASCII) or "WELCOME".</summary>
        public static string Welcome { get { return Store.Settings.Get("cust_pole_welcome", ""); } }

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

        // ---- state machine -------------------------------------------------------------
        // Written by the UI thread, drained by the worker ~1/s. The serial port is owned by
        // the worker ONLY; Apply/Shutdown close it from the UI thread only while the worker
        // does not exist. A failed write drops the port and retries at most every 5 s — a
        // pole that is off or missing must never stall the cashier's screen.
        private static readonly object _lock = new object();
        private static readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private static Thread _thread;
        private static SerialPort _sp;
        private static byte[] _pending;
        private static bool _stop;
        private static DateTime _retryAt = DateTime.MinValue;
        private static bool _errorLogged;
        private static System.Threading.Timer _idle;
        /// <summary>
        /// This is written from the UI and timer threads without the lock; it only holds a deadline
        /// that CartCleared compares against.
        /// </summary>
        private static DateTime _paidUntil = DateTime.MinValue; // end of the PAID showing — CartCleared leaves the panel alone until then

        /// <summary>Apply the saved port/baud/command: close the old port, start a new worker
        /// and show the idle frame when the pole is enabled.</summary>
        public static void Apply()
        {
            try
            {
                // Shutdown runs first so the old port is released before a worker opens the new
                // settings.
                Shutdown();
                if (!Enabled) return;
                StartWorker();
                ShowIdle();
            }
            catch (Exception x) { Store.Log(x); }
        }

        /// <summary>Stop the worker and release the port. Cheap no-op when never enabled.</summary>
        public static void Shutdown()
        {
            Thread t;
            // Clearing _thread makes the old worker break out at its next check even if the join
            // below times out.
            lock (_lock) { _stop = true; _pending = null; t = _thread; _thread = null; }
            _wake.Set();
            CancelIdle();
            if (t != null)
            {
                // One in-flight write can still hold the port for its WriteTimeout — the UI
                // must not block for it, and a worker that outlives the join is Background.
                try { t.Join(2000); } catch { }
            }
            // The port is closed from here only after the worker was asked to stop; a worker still
            // inside a write may close it too, and ClosePort tolerates that.
            ClosePort();
            // _stop has to be reset, or Post would never start a worker again after a shutdown.
            lock (_lock) _stop = false; // a later frame may start a worker again
        }

        // ---- feeding the display (every call safe anytime after construction) -----------

        /// <summary>Line 1 = the item with quantity and price, line 2 = total. On an LED: the
        /// running total, lamp "normal". Any item activity cancels a pending idle switch-over.</summary>
        public static void ShowItem(string name, decimal qty, decimal price, decimal total)
        {
            if (!Enabled) return;
            try
            {
                CancelIdle();
                // Any item activity ends the PAID dwell.
                _paidUntil = DateTime.MinValue; // a PAID showing is over — the next cart-cleared may switch straight to idle
                string cmd = Cmd;
                if (cmd == "led") { Post(LedFrame(total, 2)); return; }
                int cols = Cols;
                Post(TextFrame(cmd, ItemLine(name, qty, price, cols), TotalLine("TOTAL", total, cols), cols, Rows, AsciiNames));
            }
            catch (Exception x) { LogOnce(x.Message); }
        }

        /// <summary>Redraws the total only — on a character panel line 1 is blanked.</summary>
        public static void ShowTotal(decimal total)
        {
            if (!Enabled) return;
            try
            {
                CancelIdle();
                string cmd = Cmd;
                if (cmd == "led") { Post(LedFrame(total, 2)); return; }
                int cols = Cols;
                // Passing true forces ASCII, since this frame only holds "TOTAL" and digits.
                Post(TextFrame(cmd, Center("", cols), TotalLine("TOTAL", total, cols), cols, Rows, true));
            }
            catch (Exception x) { LogOnce(x.Message); }
        }

        /// <summary>PAID / PAID BY CARD / ON ACCOUNT for <see cref="PaidSeconds"/>, then back
        /// to idle — <see cref="CartCleared"/> does not cut that showing short.</summary>
        public static void ShowPaid(decimal total, decimal paid, decimal change) { ShowPaid(total, paid, change, "CASH"); }
        public static void ShowPaid(decimal total, decimal paid, decimal change, string tender)
        {
            if (!Enabled) return;
            try
            {
                string cmd = Cmd;
                int cols = Cols;
                // A negative change is shown as 0.
                if (change < 0) change = 0;
                byte[] frame;
                if (tender == "CARD")
                    frame = cmd == "led" ? LedFrame(total, 2)
                        : TextFrame(cmd, TotalLine("TOTAL", total, cols), Center("PAID BY CARD", cols), cols, Rows, true);
                else if (tender == "CREDIT")
                    frame = cmd == "led" ? LedFrame(total, 2)
                        : TextFrame(cmd, TotalLine("TOTAL", total, cols), Center("ON ACCOUNT", cols), cols, Rows, true);
                else
                    frame = cmd == "led" ? LedFrame(change, 4)
                        : TextFrame(cmd, TotalLine("PAID", paid, cols), TotalLine("CHANGE", change, cols), cols, Rows, true);
                Post(frame);
                // The dwell deadline and the idle timer both use PaidSeconds, so CartCleared and
                // the timer agree on when the dwell ends.
                _paidUntil = DateTime.Now.AddSeconds(PaidSeconds);
                StartIdle(PaidSeconds * 1000);
            }
            catch (Exception x) { LogOnce(x.Message); }
        }

        /// <summary>Shop name (ASCII) or the configured welcome; LED is cleared.</summary>
        public static void ShowIdle()
        {
            if (!Enabled) return;
            try
            {
                CancelIdle();
                _paidUntil = DateTime.MinValue;
                Post(IdleFrame(Cmd, Welcome, Cols, Rows));
            }
            catch (Exception x) { LogOnce(x.Message); }
        }

        /// <summary>Back to idle — unless a PAID/Change showing is still up.</summary>
        public static void CartCleared() { if (DateTime.Now < _paidUntil) return; ShowIdle(); }

        // ---- ASCII names for the panel -----------------------------------------------------

        /// <summary>What to put ON THE PANEL for a line: the name, unless the operator wants
        /// ASCII and the name is not — then the item's barcode when that is ASCII, else "ITEM".
        /// <paramref name="productId"/> "" for bare items. Always safe to call; always returns
        /// something printable.</summary>
        public static string AsciiName(string name, string productId)
        {
            if (name == null) name = "";
            if (!AsciiNames || IsAscii(name)) return name;
            try
            {
                // The product lookup is best-effort; a failed lookup falls through to "ITEM".
                Product p = Fmt.IsBlank(productId) ? null : Store.FindById(productId);
                if (p != null && !Fmt.IsBlank(p.Barcode) && IsAscii(p.Barcode)) return p.Barcode.Trim();
            }
            catch { }
            return "ITEM";
        }

        // ---- the tester ----------------------------------------------------------------------
        /// <summary>Port open → init → one sample frame → 3 s later the idle frame → close.
        /// Returns lines for the operator's window, with the bytes sent in hex. Stops the
        /// worker first and blocks the caller for ~3 s.</summary>
        public static List<string> Test(string port, int baud, string cmd, int cols, int rows, string welcome)
        {
            List<string> lines = new List<string>();
            // The live worker is stopped first so that the tester can open the port itself.
            Shutdown();
            cols = Clamp(cols, 8, 40);
            rows = Clamp(rows, 1, 4);
            // An unknown command set is tested as epson, the same default the saved setting uses.
            if (cmd != "epson" && cmd != "aedex" && cmd != "plain" && cmd != "led") cmd = "epson";
            lines.Add(port + " @ " + baud + "  [" + cmd + "]  " + (cmd == "led" ? "8 digits" : cols + "×" + rows));
            using (SerialPort sp = new SerialPort(port, baud, Parity.None, 8, StopBits.One))
            {
                sp.WriteTimeout = 1000;
                sp.Open();
                byte[] init = InitBytes(cmd);
                if (init.Length > 0) { sp.Write(init, 0, init.Length); lines.Add("init: " + Hex(init)); }
                byte[] frame = cmd == "led"
                    ? LedFrame(12.50m, 2)
                    : TextFrame(cmd, ItemLine("COLA 330ML", 2, 6.25m, cols), TotalLine("TOTAL", 12.50m, cols), cols, rows, true);
                sp.Write(frame, 0, frame.Length);
                lines.Add(L.T("pole_test_sent") + ": " + Hex(frame));
                System.Threading.Thread.Sleep(3000);
                byte[] idle = IdleFrame(cmd, welcome, cols, rows);
                sp.Write(idle, 0, idle.Length);
                lines.Add(L.T("pole_test_idle") + ": " + Hex(idle));
                sp.Close();
            }
            lines.Add(L.T("pole_test_hint"));
            return lines;
        }

        /// <summary>Test with the saved size and welcome text.</summary>
        public static List<string> Test(string port, int baud, string cmd) { return Test(port, baud, cmd, Cols, Rows, Welcome); }

        private static byte[] InitBytes(string cmd)
        {
            // The Epson init resets the panel, sends 31 1, then clears the screen.
            if (cmd == "epson") return new byte[] { 27, 64, 31, 1, 12 }; // ESC @ ; 31 1 ; CLEAR
            return new byte[] { 12 }; // CLEAR
        }

        /// <summary>Build one redraw: Epson = CLEAR + ESC l 1 1 + line 1 + ESC l 1 2 + line 2 +
        /// VT (home); Aedex = !#1 / !#2 lines ended by CR; plain = CLEAR + line 1 (+ line 2 if
        /// the panel has one). Lines are fitted to the panel width first.</summary>
        private static byte[] TextFrame(string cmd, string l1, string l2, int cols, int rows, bool ascii)
        {
            List<byte> f = new List<byte>();
            l1 = Fit(l1, cols);
            // A one-row panel drops line 2 entirely.
            l2 = rows >= 2 ? Fit(l2, cols) : "";
            if (cmd == "aedex")
            {
                // Aedex lines are trimmed before CR, since each command redraws its line on its
                // own.
                f.AddRange(Bytes("!#1" + l1.TrimEnd() + "\r", ascii));
                if (rows >= 2) f.AddRange(Bytes("!#2" + l2.TrimEnd() + "\r", ascii));
            }
            else if (cmd == "plain")
            {
                f.Add(12);
                f.AddRange(Bytes(l1, ascii));
                if (rows >= 2) f.AddRange(Bytes(l2, ascii));
            }
            else
            {
                f.Add(12); // CLEAR
                f.AddRange(new byte[] { 27, 108, 1, 1 });
                f.AddRange(Bytes(l1, ascii));
                if (rows >= 2)
                {
                    f.AddRange(new byte[] { 27, 108, 1, 2 });
                    f.AddRange(Bytes(l2, ascii));
                }
                f.Add(11); // VT = home
            }
            return f.ToArray();
        }

        /// <summary>LED frame: lamp + "write string" + amount + execute (CR). Eight digits max
        /// — longer amounts drop the decimals first, then the leading digits.</summary>
        private static byte[] LedFrame(decimal amount, int lamp)
        {
            List<byte> f = new List<byte>();
            f.AddRange(new byte[] { 27, 115, (byte)lamp }); // ESC s n — 2 normal / 4 change
            f.AddRange(new byte[] { 27, 81, 65 });          // ESC Q A — write string
            f.AddRange(Encoding.ASCII.GetBytes(LedDigits(amount)));
            f.Add(13);
            return f.ToArray();
        }

        private static string LedDigits(decimal v)
        {
            if (v < 0) v = -v; // no minus sign on the LED
            // Example: 1234567.89 gives "1234567.89" (10 characters), which becomes "1234567", and
            // 123456789 becomes "23456789".
            string s = v.ToString("0.00", Fmt.Inv);
            if (s.Length > 8) s = Math.Truncate(v).ToString("0", Fmt.Inv);
            if (s.Length > 8) s = s.Substring(s.Length - 8);
            return s;
        }

        /// <summary>Idle: LED = lamp 0 + CLEAR. Character panel = the welcome text centred:
        /// all of it on line 1 if it fits, else wrapped over two lines. A blank or non-ASCII
        /// welcome falls back to the shop name when that is ASCII, else "WELCOME".</summary>
        private static byte[] IdleFrame(string cmd, string welcome, int cols, int rows)
        {
            // The LED idle frame is lamp 0 followed by CLEAR.
            if (cmd == "led") return new byte[] { 27, 115, 0, 12 };
            string w = welcome == null ? "" : welcome.Trim();
            if (w.Length == 0 || !IsAscii(w))
            {
                string sn = Store.Settings.Get("shop_name", "");
                w = !Fmt.IsBlank(sn) && IsAscii(sn) ? sn.Trim() : "WELCOME";
            }
            string l1 = w, l2 = "";
            if (w.Length > cols)
            {
                // Wrap at the last space that fits; break hard when there is none.
                int cut = w.LastIndexOf(' ', Math.Min(cols, w.Length - 1));
                // No space, or a space only at index 0, gives a hard break at cols; text past the
                // second line is cut off by Fit.
                if (cut <= 0) cut = cols;
                l1 = w.Substring(0, cut).Trim();
                l2 = w.Substring(cut).Trim();
            }
            return TextFrame(cmd, Center(l1, cols), Center(l2, cols), cols, rows, true);
        }

        /// <summary>"NAME    3x6.25" — the name takes the room the quantity clause leaves,
        /// truncated by <see cref="Right"/>. On narrow panels the clause drops to "x&lt;qty&gt;"
        /// so a cut-off price is never misread.</summary>
        private static string ItemLine(string name, decimal qty, decimal price, int cols)
        {
            string right = Fmt.Qty(qty) + "x" + Fmt.Money(price);
            // Example: at 8 columns "3x6.25" needs 6+5=11, which is more than 8, so the clause
            // becomes "x3".
            if (right.Length + 5 > cols) right = "x" + Fmt.Qty(qty); // 5 = the shortest name gap
            return Right(name, right, cols);
        }

        private static string TotalLine(string label, decimal amount, int cols)
        {
            return Right(label, Fmt.Money(amount), cols);
        }

        private static string Right(string left, string right, int cols)
        {
            if (left == null) left = "";
            // A right side as wide as the panel fills the line and drops the label.
            if (right.Length >= cols) return right.Substring(0, cols);
            // Keeps at least one space between the label and the value.
            int max = cols - right.Length - 1;
            if (left.Length > max) left = left.Substring(0, Math.Max(0, max));
            return left + new string(' ', cols - left.Length - right.Length) + right;
        }

        private static string Center(string s, int cols)
        {
            if (s == null) s = "";
            if (s.Length >= cols) return s.Substring(0, cols);
            int pad = (cols - s.Length) / 2;
            return new string(' ', pad) + s + new string(' ', cols - s.Length - pad);
        }

        /// <summary>Line fitted to the panel width: line breaks become spaces, truncated to
        /// ≤ cols, space-padded to exactly cols so no characters of an older frame remain.</summary>
        private static string Fit(string s, int cols)
        {
            if (s == null) s = "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            // Padding to the full width overwrites whatever the previous frame left on the line.
            return s.Length <= cols ? s.PadRight(cols) : s.Substring(0, cols);
        }

        private static bool IsAscii(string s)
        {
            // Tab counts as ASCII; every other control character and anything above '~' does not.
            foreach (char c in s) if (c > 126 || (c < 32 && c != 9)) return false;
            return true; // printable ASCII and tab
        }

        /// <summary>String → panel bytes: ASCII when flagged or when the text is ASCII, else
        /// CP1256; a host without that encoding degrades to ASCII.</summary>
        private static byte[] Bytes(string s, bool ascii)
        {
            if (ascii || IsAscii(s)) return Encoding.ASCII.GetBytes(s);
            // 1256 is the CP1256 code page; a host that cannot provide it sends ASCII instead,
            // with '?' in place of unmapped characters.
            try { return Encoding.GetEncoding(1256).GetBytes(s); }
            catch { return Encoding.ASCII.GetBytes(s); }
        }

        private static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte x in b) { sb.Append(x.ToString("X2")); sb.Append(' '); }
            return sb.ToString().Trim();
        }

        // ---- the worker ------------------------------------------------------------------

        private static void Post(byte[] frame)
        {
            lock (_lock)
            {
                // Posting starts a worker lazily, but never while a shutdown is in progress.
                if (_thread == null && !_stop) StartWorkerLocked();
                _pending = frame; // newest redraw wins
            }
            _wake.Set();
        }

        private static void StartWorker() { lock (_lock) StartWorkerLocked(); }

        private static void StartWorkerLocked()
        {
            if (_thread != null) return;
            _stop = false;
            _retryAt = DateTime.MinValue;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = "pole-display";
            _thread.Start();
        }

        private static void Loop()
        {
            while (true)
            {
                // The one-second timeout lets the worker retry a failed frame once the backoff has
                // ended, even with no new post.
                _wake.WaitOne(1000);
                byte[] frame;
                lock (_lock)
                {
                    if (_stop || _thread != Thread.CurrentThread) break; // stopped or replaced by a newer worker
                    frame = _pending;
                }
                if (frame == null) continue;
                // During the 5 s backoff the frame stays pending, and any newer post replaces it.
                if (DateTime.Now < _retryAt) continue;
                try
                {
                    EnsureOpen();
                    _sp.Write(frame, 0, frame.Length);
                    // The pending frame is cleared only if no newer frame arrived during the
                    // write.
                    lock (_lock) { if (_pending == frame) _pending = null; }
                    if (_errorLogged) { Store.Log("pole display: " + Port + " works again"); _errorLogged = false; }
                }
                catch (Exception x)
                {
                    ClosePort();
                    _retryAt = DateTime.Now.AddSeconds(5);
                    LogOnce(Port + " @ " + Baud + ": " + x.Message);
                }
            }
            // The worker closes the port it owned when it leaves the loop.
            ClosePort();
        }

        /// <summary>Open the configured port and send the init bytes, so a freshly plugged
        /// panel starts from a clean screen.</summary>
        private static void EnsureOpen()
        {
            if (_sp != null && _sp.IsOpen) return;
            ClosePort();
            SerialPort sp = new SerialPort(Port, Baud, Parity.None, 8, StopBits.One);
            // The write timeout bounds how long a dead port can hold the worker and delay a
            // shutdown's join.
            sp.WriteTimeout = 800;
            sp.Open();
            _sp = sp;
            byte[] init = InitBytes(Cmd);
            if (init.Length > 0) sp.Write(init, 0, init.Length);
        }

        private static void ClosePort()
        {
            SerialPort sp = _sp;
            _sp = null;
            if (sp == null) return;
            try { if (sp.IsOpen) sp.Close(); } catch { }
            try { sp.Dispose(); } catch { }
        }

        /// <summary>One log line per failure run — the worker retries every 5 s and a
        /// persistently absent port must never flood the log.</summary>
        private static void LogOnce(string msg)
        {
            // The flag is cleared only after a successful write, so each failure run logs one
            // line.
            if (_errorLogged) return;
            _errorLogged = true;
            Store.Log("pole display " + msg);
        }

        // ---- idle timer (PAID / Change dwell) ---------------------------------------------

        private const int PaidSeconds = 8;

        private static void StartIdle(int ms)
        {
            lock (_lock)
            {
                // The timer is created once and re-armed each time; it fires on a pool thread and
                // only posts a frame.
                if (_idle == null) _idle = new System.Threading.Timer(delegate (object ignored)
                {
                    try { ShowIdle(); }
                    catch (Exception x) { LogOnce(x.Message); }
                }, null, Timeout.Infinite, Timeout.Infinite);
                _idle.Change(ms, Timeout.Infinite);
            }
        }

        private static void CancelIdle()
        {
            lock (_lock) { if (_idle != null) _idle.Change(Timeout.Infinite, Timeout.Infinite); }
        }
    }
}
