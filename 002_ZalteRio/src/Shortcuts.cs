/*
 * Turns key values into readable labels and sort ranks, draws a shortcut-key hint on buttons,
 * builds the modal shortcut sheet, and runs the opening splash window. Hint stores a one-slot
 * placement array per button and hooks the button's events. Each layout change runs MakeRoom,
 * which uses LineWidths and HintSize to choose padding, a possibly smaller font and a placement.
 * DrawHint reads that placement at paint time. Splash.Start runs a SplashForm on its own STA
 * thread, sharing state with Close under one lock. The form polls every 15 ms and closes once the
 * calling thread shows a window or the splash is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace ZalteRio
{
    /// <summary>Shared shortcut rendering and help window for every POS app.</summary>
    public static class Shortcuts
    {
        /// <summary>Readable key label for `3`, `F5`, `Ctrl+B`, and numpad keys.</summary>
        public static string Name(Keys k)
        {
            // Modifier prefixes always come in the order Ctrl, Shift, Alt, so Keys.Control|Keys.B
            // becomes "Ctrl+B".
            string s = "";
            if ((k & Keys.Control) != 0) s += "Ctrl+";
            if ((k & Keys.Shift) != 0) s += "Shift+";
            if ((k & Keys.Alt) != 0) s += "Alt+";
            // Masking off the modifier bits leaves only the key code for the switch below.
            Keys code = k & Keys.KeyCode;
            string c;
            switch (code)
            {
                case Keys.Escape: c = "Esc"; break;
                case Keys.Return: c = "Enter"; break;
                case Keys.Delete: c = "Del"; break;
                case Keys.Back: c = "⌫"; break;
                case Keys.Space: c = "Space"; break;
                // The numpad and main-row plus keys share one label, and minus is shown with a
                // typographic minus sign.
                case Keys.Add: case Keys.Oemplus: c = "+"; break;
                case Keys.Subtract: case Keys.OemMinus: c = "−"; break;
                case Keys.Multiply: c = "*"; break;
                case Keys.Prior: c = "PgUp"; break;
                case Keys.Next: c = "PgDn"; break;
                case Keys.Up: c = "↑"; break;
                case Keys.Down: c = "↓"; break;
                case Keys.Left: c = "←"; break;
                case Keys.Right: c = "→"; break;
                default:
                    // Digits are rebuilt by offset, so D7 gives '0' + 7 = "7"; numpad digits get
                    // the same label as row digits, and any other key falls back to its enum name,
                    // such as "F5".
                    if (code >= Keys.D0 && code <= Keys.D9) c = ((char)('0' + (code - Keys.D0))).ToString();
                    else if (code >= Keys.NumPad0 && code <= Keys.NumPad9) c = ((char)('0' + (code - Keys.NumPad0))).ToString();
                    else c = code.ToString(); break;
            }
            return s + c;
        }

        /// <summary>Common order for every help window.</summary>
        public static int Rank(Keys k)
        {
            // Ranks fall in bands: an unmodified F-key gets 0 to 23, other unmodified keys get 100
            // plus the code, and any modified key gets 300 plus the code. F5 gives 4, Enter (13)
            // gives 113 and Ctrl+B (66) gives 366.
            Keys code = k & Keys.KeyCode;
            if ((k & Keys.Modifiers) != 0) return 300 + (int)code;
            if (code >= Keys.F1 && code <= Keys.F24) return (int)code - (int)Keys.F1;
            return 100 + (int)code;
        }

        // ----- hint on the control's own surface --------------------------------

        // The width of every wrapped line of the text, one entry per line, and the
        // line height.
        private static List<int> LineWidths(string text, Font font, int width, out int lineHeight)
        {
            // Greedy word wrap: each entry is the pixel width of one wrapped line.
            var lines = new List<int>();
            var none = new Size(int.MaxValue, int.MaxValue);
            // The line height is taken from a sample string measured with no size limit.
            lineHeight = System.Windows.Forms.TextRenderer.MeasureText("Ag", font, none, TextFormatFlags.NoPrefix).Height;
            // Hard line breaks are respected, and carriage returns are dropped so CRLF and LF text
            // wrap alike.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string cur = "";
                foreach (string w in raw.Split(' '))
                {
                    // Empty pieces from repeated spaces are skipped rather than counted as words.
                    if (w.Length == 0) continue;
                    string test = cur.Length == 0 ? w : cur + " " + w;
                    // A word breaks to a new line only when the current line already has text, so
                    // one over-wide word still takes a line of its own, unbroken.
                    if (cur.Length > 0 && System.Windows.Forms.TextRenderer.MeasureText(test, font, none, TextFormatFlags.NoPrefix).Width > width)
                    { lines.Add(System.Windows.Forms.TextRenderer.MeasureText(cur, font, none, TextFormatFlags.NoPrefix).Width); cur = w; }
                    else { cur = test; }
                }
                // Each hard line always ends with one entry, and a blank line adds 0, so empty
                // text yields the single entry [0].
                lines.Add(cur.Length == 0 ? 0 : System.Windows.Forms.TextRenderer.MeasureText(cur, font, none, TextFormatFlags.NoPrefix).Width);
            }
            return lines;
        }

        /// <summary>Makes room for the hint by padding the text away from it, trying
        /// slightly smaller faces when the padding alone is not enough. Returns where
        /// the hint goes: 0 top, 1 bottom, 2 on a plate over the text.</summary>
        private static int MakeRoom(Button b, string key, Padding own, Font ownFont)
        {
            // Any exception falls back to placement 0, leaving whatever font and padding were
            // already applied.
            try
            {
                // Buttons under 24 px either way, empty text or no font get the top placement with
                // nothing changed.
                if (b.Width < 24 || b.Height < 24 || string.IsNullOrEmpty(b.Text) || ownFont == null) return 0;
                var hint = HintSize(key);
                // Band height is the hint height plus 2 px above and 1 px below.
                int band = 2 + hint.Height + 1;          // hint band held clear above
                int hintWide = hint.Width + 7;           // hint width held clear beside
                // Text width inside the padding, less 4 px, never below 10.
                int innerW = Math.Max(10, b.Width - own.Horizontal - 4);
                // True when a centred line of width lw leaves less than hintWide at its side,
                // meaning it runs under the corner hint. For a 100 px button, a 70 px line leaves
                // 15 px, which is less than a hintWide of 27.
                Func<int, bool> hintRolling = lw => (b.Width - lw) / 2 < hintWide;

                // Tries up to four face sizes. Scale 1 reuses the caller's font, and the others
                // allocate a Font that must be disposed if it goes unused.
                foreach (float scale in new[] { 1f, 0.93f, 0.86f, 0.8f })
                {
                    Font face = scale == 1f ? ownFont
                        : new Font(ownFont.FontFamily, ownFont.Size * scale, ownFont.Style, ownFont.Unit);
                    int lineH;
                    List<int> lines = LineWidths(b.Text, face, innerW, out lineH);
                    // Takes the larger of the wrap estimate and TextRenderer's own word-break
                    // height, so either measure underestimating still leaves room.
                    int textH = Math.Max(lines.Count * lineH,
                        System.Windows.Forms.TextRenderer.MeasureText(b.Text, face, new Size(innerW, int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height);
                    // Text is assumed vertically centred inside the original padding.
                    int textTop = own.Top + (b.Height - own.Vertical - textH) / 2;
                    int textBottom = textTop + textH;
                    Padding pad = own;
                    bool top = false, fits = true;
                    // A conflict exists only when the text starts inside the top band and its
                    // first line reaches the hint's corner.
                    if (textTop < band && hintRolling(lines[0]))
                    {
                        // The bottom is free: the hint moves there.
                        if (textBottom <= b.Height - band || !hintRolling(lines[lines.Count - 1])) top = true;
                        // Otherwise push the text down below the band...
                        else if (textH <= b.Height - Math.Max(own.Top, band) - own.Bottom - 8)
                            pad = new Padding(own.Left, Math.Max(own.Top, band), own.Right, own.Bottom);
                        // ...or away from the hint's side.
                        else if (System.Windows.Forms.TextRenderer.MeasureText(b.Text, face,
                            new Size(Math.Max(10, innerW - hintWide), int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height
                            <= b.Height - own.Vertical - 8)
                            pad = b.RightToLeft == RightToLeft.Yes
                                ? new Padding(Math.Max(own.Left, hintWide), own.Top, own.Right, own.Bottom)
                                : new Padding(own.Left, own.Top, Math.Max(own.Right, hintWide), own.Bottom);
                        else fits = false;
                    }
                    // A face is accepted when it fits or when it is the smallest scale.
                    if (fits || scale <= 0.8f)
                    {
                        if (!fits)
                        {
                            // When even the smallest face fails, the shrunk face is dropped and
                            // the original font and padding are restored; the hint then gets a
                            // plate (mode 2).
                            face.Dispose(); face = ownFont; pad = own;
                        }
                        // Font and padding are assigned only when they differ, because assigning
                        // them raises change events that call back into the relay.
                        if (!ReferenceEquals(b.Font, face)) b.Font = face;
                        if (b.Padding != pad) b.Padding = pad;
                        return fits ? (top ? 1 : 0) : 2;
                    }
                    else if (!ReferenceEquals(face, ownFont)) face.Dispose();
                }
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>The size of the hint in the font it is drawn in.</summary>
        private static Size HintSize(string key)
        {
            // The hint is measured in the same bold 7.5 font that DrawHint uses, so the reserved
            // room matches what is painted.
            using (var f = Ui.F(7.5f, true))
                return System.Windows.Forms.TextRenderer.MeasureText(key, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        }

        /// <summary>The hint placement of every hinted button.</summary>
        internal static readonly ConditionalWeakTable<Button, int[]> Placements = new ConditionalWeakTable<Button, int[]>();

        // Detaches the handlers of a button's current hint and gives back its own font and padding.
        private static readonly ConditionalWeakTable<Button, Action> Unhooks = new ConditionalWeakTable<Button, Action>();

        /// <summary>Shows the shortcut key on the button and keeps its text clear of
        /// it whenever the button's size, text, font or direction changes.</summary>
        public static void Hint(Button b, string key)
        {
            // A null button or blank key leaves the button untouched.
            if (b == null || Fmt.IsBlank(key)) return;
            string k = key;
            // One-element arrays let all the closures below share and update the same placement
            // and re-entry flag.
            int[] mode = new int[1];   // 0 top right: 1 bottom: 2 on a plate over the text
            // The flag stops MakeRoom's own font and padding changes from re-running the relay
            // recursively.
            bool[] busy = new bool[1];
            // The old hint is removed and its unhook runs before the font is captured, so the
            // captured font is the restored original, not a shrunk one.
            Placements.Remove(b);   // a re-declared hint replaces the old one
            Action old;
            if (Unhooks.TryGetValue(b, out old)) { Unhooks.Remove(b); old(); }
            Placements.Add(b, mode);
            // Kept in an array so the track handler can replace it later.
            Font[] own = new Font[] { b.Font };   // ...and the size the designer set on it
            Padding ownPad = b.Padding;

            // Drawn after the button's own paint, using the latest placement.
            PaintEventHandler paint = (s, e) => DrawHint(b, e.Graphics, k, mode[0]);
            b.Paint += paint;

            EventHandler relay = (a, c) =>
            {
                if (busy[0]) return; busy[0] = true;
                try
                {
                    mode[0] = MakeRoom(b, k, ownPad, own[0]);
                    b.Invalidate();
                }
                finally { busy[0] = false; }
            };
            // A font set by the screen after this call becomes the button's own size.
            EventHandler track = (a, c) => { if (!busy[0]) own[0] = b.Font; };
            // Subscribed before the relay, so an outside font change is recorded as the button's
            // own before the relay recomputes room from it.
            b.FontChanged += track;
            // Each of these events can change whether the text and hint fit.
            b.Resize += relay; b.TextChanged += relay; b.FontChanged += relay;
            b.RightToLeftChanged += relay; b.HandleCreated += relay;
            // The stored unhook detaches every handler and restores the original font and padding.
            // A later Hint on the same button runs it.
            Unhooks.Add(b, () =>
            {
                b.Paint -= paint; b.FontChanged -= track;
                b.Resize -= relay; b.TextChanged -= relay; b.FontChanged -= relay;
                b.RightToLeftChanged -= relay; b.HandleCreated -= relay;
                if (!ReferenceEquals(b.Font, own[0])) b.Font = own[0];
                if (b.Padding != ownPad) b.Padding = ownPad;
            });

            // Runs once now, because a button that is already laid out may raise none of these
            // events again.
            relay(b, EventArgs.Empty);     // covers a control already laid out
        }

        /// <summary>Paints the hint itself.</summary>
        private static void DrawHint(Button b, Graphics g, string key, int mode)
        {
            try
            {
                using (var f = Ui.F(7.5f, true))
                {
                    var ts = TextRenderer.MeasureText(g, key, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
                    // In right-to-left layout the hint sits 4 px from the left; otherwise it sits
                    // 5 px in from the right edge.
                    int right = b.RightToLeft == RightToLeft.Yes ? 4 : b.Width - ts.Width - 5;
                    // Placement 1 sits 3 px above the bottom; the others sit 2 px from the top.
                    var box = new Rectangle(right,
                        mode == 1 ? b.Height - ts.Height - 3 : 2, ts.Width + 2, ts.Height + 1);
                    // When no room could be made the hint lands on the text, so it
                    // gets a plate in the button's colour behind it.
                    if (mode == 2)
                        using (var clr = new SolidBrush(b.BackColor))
                            g.FillRectangle(clr, box.X - 2, box.Y - 1, box.Width + 3, box.Height + 1);
                    // Blended from this button's own colours so it cannot clash with the face.
                    var ink = Mix(b.ForeColor, b.BackColor, 0.55f);
                    // Painting errors are swallowed so the button still draws.
                    TextRenderer.DrawText(g, key, f, box,
                        ink, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                }
            }
            catch { }
        }

        /// <summary>
        /// Linear blend per channel with alpha forced opaque. For t = 0.55, a red channel going
        /// from 0 to 255 gives 140.
        /// </summary>
        private static Color Mix(Color a, Color b, float t)
        {
            return Color.FromArgb(255,
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>The corner button shared by every POS window.</summary>
        public static Button HelpBtn(Form owner, string screen, KeyMap map)
        {
            // Clicking shows the sheet for this screen using the key map's help list.
            var h = Ui.Btn("?", 14, Ui.Gray, Color.White, delegate (object s, EventArgs e) { Show(owner, screen, map.Help); });
            h.Size = new Size(48, 48); h.Margin = new Padding(4);
            // Labels the button with F1.
            Hint(h, "F1");
            return h;
        }

        /// <summary>Shows a focused shortcut sheet. F1, Esc, or Enter closes it.</summary>
        public static void Show(IWin32Window owner, string screen, List<Shortcut> list)
        {
            // Shows the sheet modally and disposes it after it closes.
            using (var form = Build(screen, list)) form.ShowDialog(owner);
        }

        /// <summary>Builds the F1/? sheet without showing it.</summary>
        public static Form Build(string screen, List<Shortcut> list)
        {
            // Copied so the caller's list is neither sorted nor changed.
            var items = new List<Shortcut>(list);
            // Sorting indices with the index as tie-breaker keeps equal ranks in list order, since
            // Array.Sort alone is not stable.
            var order = new int[items.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, delegate (int a, int c)
            {
                int r = items[a].Rank.CompareTo(items[c].Rank);
                return r == 0 ? a.CompareTo(c) : r;
            });

            // Two key/action column pairs when the list is long.
            int total = items.Count;
            // More than 12 entries switch to two column pairs.
            int cols = total > 12 ? 2 : 1;
            // 13 entries give 7 rows and 5 entries give 5 rows; an empty list still gets 1 row.
            int rows = cols == 2 ? (total + 1) / 2 : Math.Max(1, total);

            const int rowH = 36;
            var f = new Form();
            Ui.Setup(f, false);
            f.FormBorderStyle = FormBorderStyle.None;
            f.BackColor = Ui.Panel;
            f.Padding = new Padding(16, 12, 16, 12);
            f.Text = L.T("shortcuts_title");

            // Title, shortcuts, hint line and close button.
            var root = Ui.Table(1, 4);
            Ui.Rows(root, 48, -100, 30, 60);

            string head = L.T("shortcuts_title") + (Fmt.IsBlank(screen) ? "" : "  —  " + screen);
            root.Controls.Add(Ui.Lbl(head, 16, true, ContentAlignment.MiddleCenter), 0, 0);

            var body = Ui.Table(cols * 2, rows);
            var cw = new float[cols * 2];
            // Key columns are a fixed 118; action columns share the rest.
            for (int i = 0; i < cw.Length; i++) cw[i] = i % 2 == 0 ? 118f : (-100f / cols);
            Ui.Cols(body, cw);
            var heights = new float[rows]; for (int i = 0; i < heights.Length; i++) heights[i] = rowH;
            Ui.Rows(body, heights);
            body.Margin = new Padding(0, 6, 0, 6);

            for (int p = 0; p < total; p++)
            {
                var it = items[order[p]];
                // Filled column by column. With 13 entries and 7 rows, entry 9 goes to column 2,
                // row 2.
                int col = (p / rows) * 2;
                int r = p % rows;
                var key = Ui.Lbl(it.Key, 11, true, ContentAlignment.MiddleCenter);
                // Key labels stay left-to-right so key names read the same in right-to-left
                // languages.
                key.BackColor = Ui.Bg; key.RightToLeft = RightToLeft.No;
                key.Margin = new Padding(4, 3, 4, 3);
                body.Controls.Add(key, col, r);
                // A long action ends in an ellipsis instead of being clipped.
                var act = Ui.Lbl(it.Action, 10.5f, false, ContentAlignment.MiddleLeft);
                act.AutoEllipsis = true;
                act.Margin = new Padding(6, 3, 10, 3);
                body.Controls.Add(act, col + 1, r);
            }
            root.Controls.Add(body, 0, 1);

            var hint = Ui.Lbl(L.T("shortcuts_hint"), 10, false, ContentAlignment.MiddleCenter);
            hint.ForeColor = Ui.Gray; root.Controls.Add(hint, 0, 2);

            // Captured for the click and key handlers, which set the dialog result to close the
            // sheet.
            Form owner = f;
            var close = Ui.Btn(L.T("close"), 14, Ui.Blue, Color.White, delegate (object sender, EventArgs args)
            { owner.DialogResult = DialogResult.OK; });
            close.Dock = DockStyle.Fill;
            // Centred close button, with wider margins on the two-column sheet.
            close.Margin = new Padding(cols == 2 ? 340 : 120, 8, cols == 2 ? 340 : 120, 0);
            root.Controls.Add(close, 0, 3);

            f.Controls.Add(root);
            // Enter and Esc press the close button, and the KeyDown handler below also accepts F1.
            f.CancelButton = close; f.AcceptButton = close;
            f.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F1 || e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)
                {
                    e.Handled = true; owner.DialogResult = DialogResult.OK;
                }
            };
            // Height is the fixed rows plus 36 plus one row height per row. 13 entries give 174 +
            // 7 × 36 = 426 at a width of 1000.
            f.ClientSize = new Size(cols == 2 ? 1000 : 560, 48 + 30 + 60 + 36 + rows * rowH);
            return f;
        }
    }

    /// <summary>The opening screen, run on its own thread until the POS window
    /// appears or <see cref="Close"/> is called.</summary>
    public static class Splash
    {
        /// <summary>
        /// Non-null from Start until Close clears it, including during a start delay and after the
        /// window closed by itself.
        /// </summary>
        private static Thread _thread;
        private static SplashForm _form;
        private static Stopwatch _shown;
        private static int _minimumMs;
        /// <summary>
        /// Volatile because the splash thread's timer reads it while Close sets it on another
        /// thread.
        /// </summary>
        private static volatile bool _cancelled;
        internal static int ShownCount;

        /// <summary>
        /// Guards _thread, _form, _shown and ShownCount across the caller and splash threads.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Wakes a delayed start early so it can quit without showing.
        /// </summary>
        private static readonly ManualResetEvent Cancel = new ManualResetEvent(false);

        private const int GWL_STYLE = -16;
        private const int WS_CHILD = 0x40000000;

        private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int threadId, EnumProc proc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

        /// <summary>
        /// Polled by SplashForm's timer on the splash thread.
        /// </summary>
        internal static bool Cancelled { get { return _cancelled; } }

        public static bool Showing
        {
            get { lock (Gate) return _thread != null; }
        }

        public static void Show(bool animate)
        {
            // Shown immediately, with a minimum display time of 800 ms.
            Start(animate, 0, 800);
        }

        public static void ShowLater(int delayMs, int minimumMs)
        {
            Start(false, delayMs, minimumMs);
        }

        private static void Start(bool animate, int delayMs, int minimumMs)
        {
            // Nothing is shown when the splash is disabled or POS_NO_SPLASH is "1".
            if (!SplashLook.Enabled || Environment.GetEnvironmentVariable("POS_NO_SPLASH") == "1") return;
            ManualResetEvent ready;
            lock (Gate)
            {
                // Only one splash runs at a time; a second start is ignored.
                if (_thread != null) return;
                string theme, locale;
                // Settings are read on the calling thread, before the splash thread exists.
                Peek(out theme, out locale);
                // The calling thread is watched; its first real window ends the splash.
                int main = GetCurrentThreadId();
                _cancelled = false;
                // Resets state left by an earlier Close so the splash can be started again.
                Cancel.Reset();
                _minimumMs = minimumMs;
                _shown = null;
                ready = new ManualResetEvent(false);
                var t = new Thread(() =>
                {
                    try
                    {
                        // A Close during the delay signals Cancel and ends the thread without
                        // creating a window.
                        if (delayMs > 0 && Cancel.WaitOne(delayMs)) return;
                        using (var painter = new SplashPainter(theme, locale))
                        using (var form = new SplashForm(painter, animate, main))
                        {
                            // Showing starts the minimum-time clock and releases the caller
                            // waiting in Start.
                            form.Shown += (s, e) =>
                            {
                                lock (Gate) { _shown = Stopwatch.StartNew(); ShownCount++; }
                                ready.Set();
                            };
                            lock (Gate)
                            {
                                // A Close that arrives before the form is registered ends the
                                // thread here, and the using blocks dispose the form unshown.
                                if (_cancelled) return;
                                _form = form;
                            }
                            // Runs its own message loop on this thread until the form closes.
                            Application.Run(form);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and never leave the thread, and a failing log is
                        // ignored too.
                        try { Store.Log("splash: " + ex.Message); } catch { }
                    }
                    finally
                    {
                        // Also releases the caller, so a failed thread does not hold Start for the
                        // full timeout.
                        lock (Gate) _form = null;
                        ready.Set();
                    }
                }) { Name = "splash", IsBackground = true };
                // Windows Forms needs a single-threaded apartment.
                t.SetApartmentState(ApartmentState.STA);
                _thread = t;
                t.Start();
            }
            // Without a delay the caller blocks until the window shows or 1500 ms pass; with a
            // delay it returns at once.
            if (delayMs <= 0) ready.WaitOne(1500);
        }

        /// <summary>Closes the opening screen, optionally after it has been up for
        /// its minimum time.</summary>
        public static void Close(bool waitMinimum)
        {
            Thread t;
            lock (Gate) t = _thread;
            if (t == null) return;
            if (waitMinimum && t.IsAlive)
            {
                Stopwatch shown;
                lock (Gate) shown = _shown;
                // Remaining minimum time, rounded up. With an 800 ms minimum and a window up for
                // 300 ms, it sleeps 500; if the window never showed, there is no wait.
                int wait = shown == null ? 0 : (int)Math.Max(0d, Math.Ceiling(_minimumMs - shown.Elapsed.TotalMilliseconds));
                if (wait > 0) Thread.Sleep(wait);
            }
            // The flag lets the form's timer close it, and the event ends a pending delay.
            lock (Gate) _cancelled = true;
            Cancel.Set();
            SplashForm f;
            lock (Gate) f = _form;
            if (f != null)
            {
                // Close is marshalled to the splash thread. It throws InvalidOperationException
                // once the form's handle is gone, which is ignored.
                try { f.BeginInvoke((MethodInvoker)(() => f.Close())); }
                catch (InvalidOperationException) { }
            }
            // Waits at most 2 s for the thread to end.
            t.Join(2000);
            lock (Gate)
            {
                // State is cleared only if no newer splash has replaced this thread meanwhile.
                if (ReferenceEquals(_thread, t)) { _thread = null; _form = null; _shown = null; }
            }
        }

        // Theme and language from the saved settings, read before the store opens.
        private static void Peek(out string theme, out string locale)
        {
            // Empty defaults are used when there is no settings file or it cannot be read.
            string savedTheme = "";
            string language = "";
            bool chosen = false;
            string path = Store.PeekSettingsPath();
            if (path != null)
            {
                try
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        // Lines with no '=' or with an empty name before it are skipped.
                        if (eq <= 0) continue;
                        string name = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        // A repeated name keeps its last value. The chosen flag counts "true" in
                        // any case or "1".
                        if (name == "ui_theme") savedTheme = value;
                        else if (name == "ui_theme_chosen") chosen = value.Trim().ToLowerInvariant() == "true" || value.Trim() == "1";
                        else if (name == "language") language = value;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The saved theme is resolved only when a theme choice exists; otherwise the default
            // theme is used.
            theme = BrandTheme.HasChoice ? BrandTheme.DesktopResolve(savedTheme, chosen) : BrandTheme.DefaultId;
            locale = L.Resolve(language);
        }

        /// <summary>True once the given thread shows a visible, non-empty top-level window.</summary>
        internal static bool MainThreadShowsAWindow(int threadId)
        {
            bool found = false;
            // Walks the thread's top-level windows and stops at the first that is visible, not a
            // child, and has a non-zero size.
            EnumThreadWindows(threadId, (h, l) =>
            {
                RECT r;
                if (IsWindowVisible(h) && (GetWindowLong(h, GWL_STYLE) & WS_CHILD) == 0
                    && GetWindowRect(h, out r) && r.Right - r.Left > 0 && r.Bottom - r.Top > 0)
                {
                    found = true;
                    // Returning false stops the enumeration early.
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }
    }

    /// <summary>The borderless opening window; it closes itself once the watched
    /// thread shows a window or the splash is cancelled.</summary>
    internal sealed class SplashForm : Form
    {
        private readonly SplashPainter _p;
        private readonly bool _animate;
        // The thread whose first window ends the splash.
        private readonly int _watch;
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 15 };

        public SplashForm(SplashPainter p, bool animate, int watchThread)
        {
            _p = p;
            // Animates only when asked and when the painter allows motion.
            _animate = animate && SplashPainter.MotionAllowed();
            _watch = watchThread;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = SplashPainter.Size;
            ShowInTaskbar = true;       // it IS the app for however long it is up
            Text = BrandPack.DesktopName;
            BackColor = p.Back;
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            // The painter covers the whole client area itself, so background erasing is skipped
            // and double buffering avoids flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // Every 15 ms tick either closes the form or repaints for the next animation frame. A
            // watch id of 0 disables the window check.
            _timer.Tick += (s, e) =>
            {
                if (Splash.Cancelled || (_watch != 0 && Splash.MainThreadShowsAWindow(_watch)))
                {
                    _timer.Stop();
                    Close();
                    return;
                }
                Invalidate();
            };
        }

        /// <summary>
        /// Shown without taking focus from whatever is active.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000;   // CS_DROPSHADOW
                return cp;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Animation time counts from the first display, not from construction.
            _clock.Start();
            _timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Without animation, the first time argument is a fixed 401 while the second keeps
            // advancing.
            _p.Paint(e.Graphics, ClientSize, _animate ? _clock.Elapsed.TotalMilliseconds : 401d,
                _clock.Elapsed.TotalMilliseconds);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stopped first so no tick runs against a closed form.
            _timer.Stop();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed together with the form.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }

}
