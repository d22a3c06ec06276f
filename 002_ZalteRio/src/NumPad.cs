/*
 * Builds the touch-style modal dialogs and one painted chart used by the point-of-sale screens.
 * NumPad collects an amount or a masked code: every on-screen key, quick-amount button and
 * keyboard shortcut edits one text value through Press, or ends the dialog through Accept, and
 * Refresh redraws the display after each change. BigMsg routes all its message, confirmation,
 * choice and error entries into one Build method that lays out the text, optional illustration and
 * button row. ErrorHelpUi checks BrandPack.IsHelpErrorUrl both when it shows a help address and
 * again when it opens one. ChangeForm shows the change due and closes itself after six seconds,
 * and BarChart paints bars from the lists last given to SetData using ChartScale.Money for its
 * axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Keypad dialog whose constructors are private, so it is created only through the static Ask
    /// and AskText entries, which show it modally and read Result after OK.
    /// </summary>
    public class NumPad : Form
    {
        /// <summary>
        /// Shows the typed text, or one dot per character when masking is on.
        /// </summary>
        readonly Label _display;
        /// <summary>
        /// _decimals enables a single '.' key. _mask hides the digits and also changes what an
        /// empty entry returns.
        /// </summary>
        readonly bool _decimals, _mask;
        /// <summary>
        /// Callback run by the extra button or Ctrl+W. A non-null string it returns becomes the
        /// value and is accepted at once.
        /// </summary>
        readonly NumPadExtra _extra;
        /// <summary>
        /// Set only when the extra button is actually created. The key handler tests it to gate
        /// Ctrl+W and the help entry.
        /// </summary>
        Button _extraBtn;
        /// <summary>
        /// Written only by Accept, and read by AskText after the dialog returns OK.
        /// </summary>
        public string Result;

        // Shows on owner's screen; returns null if cancelled, otherwise amount in major units.
        public static decimal? Ask(IWin32Window owner, string title, string subtitle, bool decimals, decimal[] quick = null, decimal exact = 0)
        {
            // Cancel yields null. Otherwise the text is parsed by Fmt.ParseMoney. With masking
            // off, an empty entry has already become "0" in Accept.
            string txt = AskText(owner, title, subtitle, decimals, quick, false, exact);
            return txt == null ? (decimal?)null : Fmt.ParseMoney(txt, 0);
        }
        public static string AskText(IWin32Window owner, string title, string subtitle, bool decimals, decimal[] quick, bool mask) => AskText(owner, title, subtitle, decimals, quick, mask, 0);
        public static string AskText(IWin32Window owner, string title, string subtitle, bool decimals, decimal[] quick, bool mask, decimal exact)
        {
            // Chains to the full overload with no extra button.
            return AskText(owner, title, subtitle, decimals, quick, mask, exact, null, null);
        }
        public static decimal? Ask(IWin32Window owner, string title, string subtitle, bool decimals, decimal[] quick, decimal exact, string extraLabel, NumPadExtra extra)
        {
            // Same as Ask, but passes the label and callback that add the extra button.
            string txt = AskText(owner, title, subtitle, decimals, quick, false, exact, extraLabel, extra);
            return txt == null ? (decimal?)null : Fmt.ParseMoney(txt, 0);
        }
        public static string AskText(IWin32Window owner, string title, string subtitle, bool decimals, decimal[] quick, bool mask, decimal exact, string extraLabel, NumPadExtra extra)
        {
            // Any close other than OK, including the Cancel button and Escape, returns null. The
            // using block disposes the form after Result is read.
            using (var f = new NumPad(title, subtitle, decimals, quick, mask, exact, extraLabel, extra))
                return f.ShowDialog(owner) == DialogResult.OK ? f.Result : null;
        }

        NumPad(string title, string subtitle, bool decimals, decimal[] quick, bool mask, decimal exact) : this(title, subtitle, decimals, quick, mask, exact, null, null) { }

        /// <summary>
        /// Raw entry text. It starts empty so the constructor's first Refresh has a string to show.
        /// </summary>
        string _value = "";

        NumPad(string title, string subtitle, bool decimals, decimal[] quick, bool mask, decimal exact, string extraLabel, NumPadExtra extra)
        {
            // Assigned before any layout because the key handlers and Refresh read these fields.
            _decimals = decimals; _mask = mask; _extra = extra;
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            Text = title;
            BackColor = Ui.Panel;
            Padding = new Padding(10);
            // The extra 120 pixels make room for the quick-amount column.
            int w = 420 + (quick != null ? 120 : 0);
            ClientSize = new Size(w, 600);

            var main = Ui.Table(1, 4);
            Ui.Rows(main, 0f, 0f, 70f, -100f);

            main.Controls.Add(Ui.Lbl(title, 16, true, ContentAlignment.MiddleCenter), 0, 0);
            var sub = Ui.Lbl(subtitle, 12, false, ContentAlignment.MiddleCenter);
            sub.ForeColor = Ui.Gray;
            // The subtitle row stays in the layout but is hidden when the subtitle is blank.
            sub.Visible = !Fmt.IsBlank(subtitle);
            main.Controls.Add(sub, 0, 1);

            _display = Ui.Lbl("", 26, true, ContentAlignment.MiddleRight);
            _display.BackColor = Ui.Bg;
            // Forced left-to-right so the digits keep their order even if the form layout is
            // mirrored.
            _display.RightToLeft = RightToLeft.No;
            main.Controls.Add(_display, 0, 2);

            var body = Ui.Table(quick != null ? 2 : 1, 1);
            if (quick != null) Ui.Cols(body, -70f, -30f); else Ui.Cols(body, -100f);

            // The extra button needs both a callback and a label. Without it, the keypad table has
            // five rows instead of six.
            bool extraBtn = extra != null && !Fmt.IsBlank(extraLabel);
            var keys = Ui.Table(3, extraBtn ? 6 : 5);
            Ui.Cols(keys, -33.3f, -33.3f, -33.4f);
            if (extraBtn) Ui.Rows(keys, -16.6f, -16.6f, -16.6f, -16.6f, -16.6f, -17f);
            else Ui.Rows(keys, -20f, -20f, -20f, -20f, -20f);

            // Grid cell is column i % 3 and row i / 3. For example, "0" at index 10 lands in
            // column 1 of row 3, and backspace at index 11 lands in column 2. The empty entry used
            // when decimals are off leaves cell 0,3 blank.
            string[] d = { "7", "8", "9", "4", "5", "6", "1", "2", "3", (decimals ? "." : ""), "0", "\u232B" };
            for (int i = 0; i < d.Length; i++)
            {
                // k is declared inside the loop body, so each button's handler presses its own
                // key.
                string k = d[i]; if (k.Length == 0) continue;
                var b = Ui.Btn(k, 20, Ui.Bg, Ui.Text, (s, e) => Press(k));
                b.Dock = DockStyle.Fill;
                keys.Controls.Add(b, i % 3, i / 3);
            }
            // Setting DialogResult on a modal form closes it, so AskText returns null.
            var cancel = Ui.Btn(L.T("cancel"), 14, Ui.Red, Color.White, (s, e) => DialogResult = DialogResult.Cancel);
            cancel.Dock = DockStyle.Fill;
            keys.Controls.Add(cancel, 0, 4);
            // C discards the whole entry, while backspace removes only the last character.
            var clear = Ui.Btn("C", 18, Ui.Gray, Color.White, (s, e) => { _value = ""; Refresh(); });
            clear.Dock = DockStyle.Fill;
            keys.Controls.Add(clear, 1, 4);
            var ok = Ui.Btn(L.T("ok"), 14, Ui.Green, Color.White, (s, e) => Accept());
            ok.Dock = DockStyle.Fill;
            keys.Controls.Add(ok, 2, 4);
            if (extraBtn)
            {
                _extraBtn = Ui.Btn(extraLabel, 14, Ui.Orange, Color.White, (s, e) => RunExtra());
                _extraBtn.Dock = DockStyle.Fill;
                // The extra button spans all three columns of the added bottom row.
                keys.Controls.Add(_extraBtn, 0, 5); keys.SetColumnSpan(_extraBtn, 3);
                Shortcuts.Hint(_extraBtn, "Ctrl+W");
            }

            body.Controls.Add(keys, 0, 0);

            if (quick != null)
            {
                // One row per quick amount, plus an "exact" row on top when exact > 0. Rows share
                // the height equally, so three amounts plus exact give four rows of 25 each.
                var side = Ui.Table(1, quick.Length + (exact > 0 ? 1 : 0));
                float[] qr = new float[side.RowCount]; for (int j = 0; j < qr.Length; j++) qr[j] = -100f / qr.Length;
                Ui.Rows(side, qr);
                int r = 0;
                if (exact > 0)
                {
                    // Fills in the exact amount formatted by Fmt.Money and accepts immediately,
                    // bypassing the digit limit.
                    var e = Ui.Btn(L.T("exact"), 11, Ui.Blue, Color.White, (s, x) => { _value = Fmt.Money(exact); Accept(); });
                    e.Dock = DockStyle.Fill;
                    side.Controls.Add(e, 0, r++);
                }
                foreach (var qv in quick)
                {
                    // Copied per iteration so each button's handler adds its own amount.
                    decimal v = qv;
                    var b = Ui.Btn("+" + v.ToString("0", Fmt.Inv), 15, Ui.LightGray, Ui.Text, (s, e) =>
                    {
                        // Adds to what is already typed. Typing 50 and pressing +100 gives 150,
                        // shown as "150". Only a fractional sum is formatted through Fmt.Money.
                        decimal cur = Fmt.ParseMoney(_value, 0) + v;
                        _value = (cur == Math.Floor(cur) ? cur.ToString("0", Fmt.Inv) : Fmt.Money(cur));
                        Refresh();
                    });
                    b.Dock = DockStyle.Fill;
                    side.Controls.Add(b, 0, r++);
                }
                body.Controls.Add(side, 1, 0);
            }

            main.Controls.Add(body, 0, 3);
            Controls.Add(main);
            Refresh();
        }

        /// <summary>
        /// Keys are handled here, ahead of the focused button, so Enter always accepts instead of
        /// clicking whichever keypad button has focus. Returning true consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // D0 through D9 are consecutive, so D7 minus D0 gives 7 and maps to '7'. A modifier
            // such as Shift changes keyData, so that combination does not match.
            if (keyData >= Keys.D0 && keyData <= Keys.D9) { Press(((char)('0' + (keyData - Keys.D0))).ToString()); return true; }
            if (keyData >= Keys.NumPad0 && keyData <= Keys.NumPad9) { Press(((char)('0' + (keyData - Keys.NumPad0))).ToString()); return true; }
            // The period is consumed even when decimals are off, so it never reaches another
            // control.
            if (keyData == Keys.Decimal || keyData == Keys.OemPeriod) { if (_decimals) Press("."); return true; }
            if (keyData == Keys.Back) { Press("\u232B"); return true; }
            if (keyData == Keys.Return) { Accept(); return true; }
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            if (keyData == (Keys.Control | Keys.W) && _extraBtn != null) { RunExtra(); return true; }
            // F1 lists this dialog's shortcuts, including Ctrl+W only when the extra button
            // exists.
            if (keyData == Keys.F1)
            {
                var km = new KeyMap();
                km.Note(Keys.D0, "0\u20269" + (_decimals ? " ." : ""), L.T("sc_numpad_digits"));
                km.Note(Keys.Back, "⌫", L.T("sc_numpad_back"));
                km.Note(Keys.Return, "Enter", L.T("ok")); km.Note(Keys.Escape, "Esc", L.T("cancel"));
                if (_extraBtn != null) km.Note(Keys.Control | Keys.W, "Ctrl+W", _extraBtn.Text);
                Shortcuts.Show(this, Text, km.Help);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void RunExtra()
        {
            if (_extra == null) return;
            Cursor = Cursors.WaitCursor;
            // A thrown exception is logged and treated as no result. The wait cursor is restored
            // in every case by finally.
            string v; try { v = _extra(); } catch (Exception ex) { Store.Log(ex); v = null; } finally { Cursor = Cursors.Default; }
            // A null result leaves the dialog open with the entry unchanged.
            if (v == null) return;
            _value = v; Refresh(); Accept();
        }

        void Press(string k)
        {
            // Backspace on empty does nothing. The first '.' on an empty entry gives "0.", and
            // later dots are ignored. Digits stop once the text is 12 characters long, dot
            // included, so 11 digits plus a dot accept no more.
            if (k == "\u232B") { if (_value.Length > 0) _value = _value.Substring(0, _value.Length - 1); }
            else if (k == ".") { if (_value.IndexOf('.') < 0) _value = (_value.Length == 0 ? "0" : _value) + "."; }
            else { if (_value.Length < 12) _value += k; }
            Refresh();
        }

        void Accept()
        {
            // Unmasked, an empty entry returns "0" so Ask parses it as zero. When masked, the next
            // line makes an empty entry return an empty string.
            Result = _value.Length == 0 ? "0" : _value;
            if (_mask) Result = _value;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Overrides Control.Refresh on this form to set the display text from _value. With masking
        /// on, each character becomes a dot.
        /// </summary>
        public override void Refresh()
        {
            _display.Text = _mask ? new string('●', _value.Length) : _value;
        }
    }

    // Centered modal message, shows on owner screen.
    public static class BigMsg
    {
        /// <summary>
        /// Info offers only OK. Confirm returns true only when Yes is chosen.
        /// </summary>
        public static void Info(IWin32Window owner, string text) { Show(owner, text, false); }
        public static bool Confirm(IWin32Window owner, string text) { return Show(owner, text, true); }

        // Two meaningful answers instead of the generic Yes/No pair.
        public static bool Choice(IWin32Window owner, string text, string firstCaption, string secondCaption)
        {
            // Returns true when the first caption is chosen. The second caption, Escape, or any
            // other close returns false.
            using (var f = Build(text, true, null, null, firstCaption, secondCaption))
                return f.ShowDialog(owner) == DialogResult.Yes;
        }

        public static void Info(IWin32Window owner, string text, string illustration)
        {
            using (var f = Build(text, false, illustration))
                f.ShowDialog(owner);
        }

        /// <summary>
        /// The help address comes from the exception through ErrorHelp.UrlOf.
        /// </summary>
        public static void Error(IWin32Window owner, string text, Exception cause) { ErrorUrl(owner, text, ErrorHelp.UrlOf(cause)); }
        public static void Cloud(IWin32Window owner, CloudException ex) { Error(owner, CloudLink.Explain(ex), ex); }
        public static void ErrorUrl(IWin32Window owner, string text, string helpUrl)
        {
            // The help button is added only when BrandPack.IsHelpErrorUrl accepts the address.
            // Otherwise helpUrl is null and OK spans the row.
            using (var f = Build(text, false, null, BrandPack.IsHelpErrorUrl(helpUrl) ? helpUrl : null))
                f.ShowDialog(owner);
        }

        static bool Show(IWin32Window owner, string text, bool yesNo)
        {
            using (var f = Build(text, yesNo, null))
                return f.ShowDialog(owner) == DialogResult.Yes;
        }

        // Buttons always respond (AcceptButton/CancelButton or Dock.Fill), so the
        // form can never look stuck. Long texts grow the form instead of
        // clipping through the button row.
        static Form Build(string text, bool yesNo, string illustration) { return Build(text, yesNo, illustration, null); }
        static Form Build(string text, bool yesNo, string illustration, string helpUrl)
        {
            // Null captions keep the generic Yes/No labels.
            return Build(text, yesNo, illustration, helpUrl, null, null);
        }
        // Per-text button captions replace the generic Yes/No pair for confirmations
        // that resolve into two concrete cashier choices. Null keeps the generic ones.
        static Form Build(string text, bool yesNo, string illustration, string helpUrl, string yesCaption, string noCaption)
        {
            var f = new Form();
            Ui.Setup(f, false);
            f.FormBorderStyle = FormBorderStyle.None;
            f.BackColor = Ui.Panel;
            var art = Ui.Illustration(illustration);
            // Reserves the illustration height plus 16 pixels of margin. The first row is zero
            // height when there is no illustration.
            int artSpace = art != null ? art.Height + 16 : 0;
            // Ui.Quiet selects the compact layout: 460 wide, base height 190 and buttons 58 high,
            // against 520, 260 and 80 otherwise.
            bool big = Ui.Quiet;
            int width = big ? 460 : 520, baseH = big ? 190 : 260, btnH = big ? 58 : 80;
            f.ClientSize = new Size(width, baseH + artSpace);
            f.Padding = new Padding(big ? 18 : 12);

            var main = Ui.Table(2, 3);
            Ui.Cols(main, -50f, -50f);
            Ui.Rows(main, artSpace, -100f, btnH);
            if (art != null) { var box = new IllustrationBox(illustration); box.Margin = new Padding(0, 8, 0, 8); main.Controls.Add(box, 0, 0); main.SetColumnSpan(box, 2); }
            var body = Ui.Lbl(text, big ? 12.5f : 15, false, ContentAlignment.MiddleCenter);
            main.Controls.Add(body, 0, 1);
            main.SetColumnSpan(body, 2);

            // availH is the height left for the text once the base layout's button row, padding
            // and label margins are taken out. The illustration space is not included.
            int availH = baseH - btnH - f.Padding.Vertical - body.Margin.Vertical;
            // Measures the wrapped text at the label's usable width with unlimited height, so the
            // result is the height the text really needs.
            int needH = TextRenderer.MeasureText(text ?? "", body.Font, new Size(f.ClientSize.Width - f.Padding.Horizontal - body.Margin.Horizontal, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
            // Grows the form by the shortfall plus 12 pixels, capped at the larger of 300 and the
            // screen working height minus 60. If needH is 250 and availH is 150, the height rises
            // by 112 unless the cap is reached.
            if (needH > availH) f.ClientSize = new Size(f.ClientSize.Width, Math.Min(f.ClientSize.Height + needH - availH + 12, Math.Max(300, Screen.PrimaryScreen.WorkingArea.Height - 60)));
            if (yesNo)
            {
                // Custom captions use a 13-point font instead of 15, so longer wording fits.
                var y = Ui.Btn(yesCaption ?? L.T("yes"), yesCaption != null ? 13f : 15, Ui.Green, Color.White, (s, e) => f.DialogResult = DialogResult.Yes); y.Dock = DockStyle.Fill;
                var n = Ui.Btn(noCaption ?? L.T("no"), noCaption != null ? 13f : 15, Ui.Gray, Color.White, (s, e) => f.DialogResult = DialogResult.No); n.Dock = DockStyle.Fill;
                main.Controls.Add(y, 0, 2); main.Controls.Add(n, 1, 2);
                // Escape answers No and Enter answers Yes.
                f.CancelButton = n; f.AcceptButton = y;
            }
            else
            {
                var b = Ui.Btn(L.T("ok"), 15, Ui.Blue, Color.White, (s, e) => f.DialogResult = DialogResult.OK); b.Dock = DockStyle.Fill;
                main.Controls.Add(b, 0, 2);
                // With a help address, the help button takes the second column. Without one, OK
                // spans both columns.
                if (helpUrl != null)
                {
                    // Named "err_help", the same name Link gives its label.
                    var h = Ui.Btn(L.T("err_help_link"), 13, Ui.Gray, Color.White, (s, e) => ErrorHelpUi.Open(helpUrl)); h.Dock = DockStyle.Fill; h.Name = "err_help";
                    main.Controls.Add(h, 1, 2);
                }
                else main.SetColumnSpan(b, 2);
                // Enter and Escape both close with OK.
                f.CancelButton = b; f.AcceptButton = b;
            }
            f.Controls.Add(main);
            return f;
        }
    }

    // Clickable, translated help link for error dialogs. It is only shown and
    // opened when the address is the brand's own help page (BrandPack.IsHelpErrorUrl).
    public static class ErrorHelpUi
    {
        /// <summary>
        /// Re-checks the address before opening it, so a refused or failing address is logged and
        /// returns false instead of starting a process.
        /// </summary>
        public static bool Open(string url)
        {
            if (!BrandPack.IsHelpErrorUrl(url)) { Store.Log("help link refused: not the guide's address"); return false; }
            try { System.Diagnostics.Process.Start(url.Trim()); return true; }
            catch (Exception x) { Store.Log(x); return false; }
        }

        /// <summary>
        /// The link starts hidden and opens whatever address Show last stored in its Tag.
        /// </summary>
        public static LinkLabel Link()
        {
            var l = new LinkLabel();
            l.Text = L.T("err_help_link");
            l.Font = Ui.F(10, false);
            l.AutoSize = true;
            l.Visible = false;
            l.Dock = DockStyle.Top;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Name = "err_help";
            // Tag is read at click time, so a later Show call changes the target without rewiring
            // the handler.
            l.LinkClicked += (s, e) => Open(l.Tag as string);
            return l;
        }

        public static void Show(LinkLabel l, string url)
        {
            // A null label is ignored. A rejected address clears the Tag and hides the link.
            if (l == null) return;
            bool ok = BrandPack.IsHelpErrorUrl(url);
            l.Tag = ok ? url.Trim() : null;
            l.Visible = ok;
        }
    }

    // Post-payment banner shows the cashier the change due. Auto-closes after 6s or on key/click.
    public class ChangeForm : Form
    {
        public static void ShowChange(IWin32Window owner, decimal total, decimal paid)
        {
            using (var f = new ChangeForm(total, paid))
                f.ShowDialog(owner);
        }

        ChangeForm(decimal total, decimal paid)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            // Ui.Fresh switches the background from green to the dark colour.
            BackColor = Ui.Fresh ? Ui.Dark : Ui.Green;
            ClientSize = new Size(560, 340);

            var main = Ui.Table(1, 4);
            Ui.Rows(main, -22f, -22f, -40f, -16f);

            var l1 = Ui.Lbl(L.T("total") + ": " + Fmt.MoneyCur(total), 16, false, ContentAlignment.MiddleCenter); l1.ForeColor = Color.White;
            var l2 = Ui.Lbl(L.T("paid_exact") + ": " + Fmt.MoneyCur(paid), 16, false, ContentAlignment.MiddleCenter); l2.ForeColor = Color.White;
            // The change is paid minus total, so total 37.50 with paid 50 shows 12.50. An
            // underpayment would show a negative amount.
            var l3 = Ui.Lbl(L.T("change") + "  " + Fmt.MoneyCur(paid - total), 34, true, ContentAlignment.MiddleCenter); l3.ForeColor = Color.White;
            var ok = Ui.Btn(L.T("ok"), 14, Color.White, Ui.GreenText, (s, e) => Close()); ok.Dock = DockStyle.Fill;

            main.Controls.Add(l1, 0, 0); main.Controls.Add(l2, 0, 1); main.Controls.Add(l3, 0, 2); main.Controls.Add(ok, 0, 3);
            Controls.Add(main);

            // Clicks on the labels and the table close the banner. The OK button closes it through
            // its own handler.
            foreach (Control c in new Control[] { l1, l2, l3, main })
                c.Click += (s, e) => Close();

            var t = new Timer { Interval = 6000 };
            // The timer is stopped before Close, so the tick closes the form only once.
            t.Tick += (s, e) => { t.Stop(); Close(); };
            t.Start();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter, Escape and Space all dismiss the banner early.
            if (keyData == Keys.Return || keyData == Keys.Escape || keyData == Keys.Space) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // Display-only bar chart. Horizontal draws the bars left to right.
    public class BarChart : Control
    {
        /// <summary>
        /// Labels and values are parallel lists. Painting indexes _labels by each value's position,
        /// so labels must be at least as many as values.
        /// </summary>
        List<string> _labels = new List<string>();
        List<decimal> _values = new List<decimal>();
        /// <summary>
        /// Changing BarColor or Horizontal does not repaint by itself. The next paint, for example
        /// after SetData, uses the new values.
        /// </summary>
        public Color BarColor = Ui.Blue;
        public bool Horizontal;

        // Axis ink follows the visible theme; single cached static brush.
        static System.Drawing.SolidBrush _ink;
        static System.Drawing.Brush Ink
        {
            get
            {
                // The light theme uses the shared black brush. The dark theme keeps one cached
                // brush and recreates it when Ui.Text changes.
                if (!Ui.DarkTheme) return System.Drawing.Brushes.Black;
                if (_ink == null || _ink.Color != Ui.Text) _ink = new System.Drawing.SolidBrush(Ui.Text);
                return _ink;
            }
        }

        public BarChart()
        {
            // Double-buffered custom painting, redrawn on every resize.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Ui.Panel;
            Dock = DockStyle.Fill;
        }

        public void SetData(List<string> labels, List<decimal> values)
        {
            // Stores the given lists themselves, then Invalidate schedules a repaint.
            _labels = labels; _values = values;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // With no values, only a centered "no data" message is drawn.
            if (_values.Count == 0)
            {
                using (var f = Ui.F(14, false)) using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(L.T("no_data"), f, System.Drawing.Brushes.Gray, ClientRectangle, sf);
                return;
            }

            // The axis crosses zero whenever amounts straddle it (returns, refunds);
            // the unit label names the currency.
            var scale = ChartScale.Money(_values);
            using (var small = Ui.F(9, false)) using (var brush = new SolidBrush(BarColor)) using (var grid = new Pen(Ui.LightGray))
            using (var axis = new Pen(Ui.Text)) using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The currency setting falls back to the country's symbol for the current
                // language. An empty symbol leaves the unit label without brackets.
                var cur = Host.Settings.Get("currency", L.IsArabic ? Host.Country.CurrencySymbolAr : Host.Country.CurrencySymbolEn);
                string unit = L.T("amount") + (cur.Length > 0 ? " (" + cur + ")" : "");
                if (Horizontal)
                {
                    // The label column is at least 70 pixels or 30% of the width. Right and bottom
                    // are kept at least one pixel past left and top, so the plot never has zero
                    // size.
                    int left = Math.Max(70, (int)(Width * 0.3)), right = Math.Max(left + 1, Width - 20);
                    int top = 30, bottom = Math.Max(top + 1, Height - 46);
                    // Linear map from value to x. With Min -100, Span 400, left 100 and right 500,
                    // the value 100 maps to 100 + 0.5 × 400 = 300.
                    Func<decimal, float> X = v => left + (float)((v - scale.Min) / scale.Span) * (right - left);
                    foreach (var v in scale.Ticks)
                    {
                        float x = X(v);
                        g.DrawLine(grid, x, top, x, bottom);
                        g.DrawString(Fmt.Money(v), small, Ink, new RectangleF(x - 38, bottom + 2, 76, 18), sf);
                    }
                    // The vertical zero line is the baseline that every bar grows from.
                    float zero = X(0);
                    g.DrawLine(axis, zero, top, zero, bottom);
                    g.DrawLine(axis, left, bottom, right, bottom);
                    g.DrawString(unit, small, Ink, new RectangleF(left, Height - 24, right - left, 20), sf);
                    // Row height is the plot height shared among the values, clamped to 14–40. For
                    // example, 200 pixels for 10 values gives 20.
                    int rowH = Math.Max(14, Math.Min(40, (bottom - top) / _values.Count));
                    for (int i = 0; i < _values.Count; i++)
                    {
                        // Drawing stops at the first row that would pass the bottom, so the
                        // remaining values are not shown.
                        int y = top + i * rowH; if (top + (i + 1) * rowH > bottom) break;
                        float x = X(_values[i]);
                        g.DrawString(_labels[i], small, Ink, new RectangleF(4, y, left - 10, rowH), sf);
                        // Bars extend from zero toward x in either direction, so negative values
                        // draw left of the zero line.
                        g.FillRectangle(brush, Math.Min(zero, x), y + 3, Math.Abs(x - zero), Math.Max(1, rowH - 6));
                    }
                }
                else
                {
                    // A fixed 82-pixel left margin holds the right-aligned tick labels.
                    int left = 82, right = Math.Max(left + 1, Width - 12);
                    int top = 34, bottom = Math.Max(top + 1, Height - 34);
                    // Screen y grows downward, so larger values are subtracted from bottom to rise
                    // on the chart.
                    Func<decimal, float> Y = v => bottom - (float)((v - scale.Min) / scale.Span) * (bottom - top);
                    using (var rsf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                    {
                        foreach (var v in scale.Ticks)
                        {
                            float y = Y(v);
                            g.DrawLine(grid, left, y, right, y);
                            g.DrawString(Fmt.Money(v), small, Ink, new RectangleF(0, y - 10, left - 8, 20), rsf);
                        }
                    }
                    g.DrawString(unit, small, Ink, new RectangleF(left, 3, right - left, 22), sf);
                    g.DrawLine(axis, left, top, left, bottom);
                    float zeroY = Y(0);
                    g.DrawLine(axis, left, zeroY, right, zeroY);
                    // Each value gets an equal slot. The bar fills the middle 76% of it, leaving
                    // 12% on each side.
                    int n = _values.Count; float slot = (float)(right - left) / n;
                    // Labels are thinned when slots are narrower than 28 pixels. A 10-pixel slot
                    // gives ceil(2.8) = 3, so every third label is drawn.
                    int stepLbl = slot < 28 ? (int)Math.Ceiling(28f / slot) : 1;
                    for (int i = 0; i < n; i++)
                    {
                        float cx = left + i * slot;
                        float y = Y(_values[i]);
                        g.FillRectangle(brush, cx + slot * 0.12f, Math.Min(zeroY, y), slot * 0.76f, Math.Abs(y - zeroY));
                        if (i % stepLbl != 0) continue;
                        g.DrawString(_labels[i], small, Ink, new RectangleF(cx - slot / 2, bottom + 4, slot * 2, 22), sf);
                        // Values are printed only when slots are at least 46 pixels wide: above
                        // positive bars and just below negative ones.
                        if (slot >= 46) g.DrawString(Fmt.Money(_values[i]), small, Ink, new RectangleF(cx - slot / 2, y + (_values[i] >= 0 ? -20 : 1), slot * 2, 18), sf);
                    }
                }
            }
        }
    }
}
