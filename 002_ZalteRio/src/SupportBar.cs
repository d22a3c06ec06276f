/*
 * Shows the support-session bar and the change notes on the till's screen. SupportBar subscribes
 * to SupportSession's Changed and Edited events and also polls the session once a second. Each
 * pass copies Display, MinutesLeft, State, Admin and LastError into its labels through Refill.
 * Once the session is no longer active, the bar shows the ended status and then closes itself a
 * few seconds later. SupportToast keeps one note in a static field, so each Pop either creates it
 * in a bottom corner or replaces the text of the open note and restarts its close timer. Both
 * forms use no-activate window styles and stay on top.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // The thin bar across the top of the screen while a support session is open. It keeps the
    // shop aware that someone is editing, without ever taking focus from the till. It cannot be
    // closed by the support person - only the shop can end it.
    public class SupportBar : Form
    {
        private readonly Label _title;
        private readonly Label _read;
        private readonly Label _code;
        private readonly Label _status;
        private readonly Label _left;
        private readonly Label _last;
        private readonly Button _end;
        private readonly Timer _timer;
        /// <summary>
        /// The time Refill first found the session inactive, with MinValue meaning not yet seen. It
        /// is never reset, so once it is set the bar is counting down to closing.
        /// </summary>
        private DateTime _endedAt = DateTime.MinValue;

        /// <summary>
        /// Show() leaves keyboard focus with whatever window already had it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_NOACTIVATE stops clicks on the bar from activating it. WS_EX_TOOLWINDOW
                // keeps it out of the Alt+Tab list.
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x00000080;  // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                return cp;
            }
        }

        public SupportBar()
        {
            Text = SupportText.T("sup_title");
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(0xFF, 0xF3, 0xE0);
            // When L.IsRtl is set, the whole layout is mirrored, including the table columns, so
            // the End button sits on the left.
            RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = L.IsRtl;
            Size = new Size(460, 176);
            Padding = new Padding(2);

            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            // The bar is centred horizontally, 6 pixels below the top of the primary screen's
            // working area. For example, a 1920-wide area gives a left edge of (1920 - 460) / 2 =
            // 730.
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + 6);

            TableLayoutPanel t = Ui.Table(2, 5);
            t.Dock = DockStyle.Fill;
            t.BackColor = BackColor;
            t.Padding = new Padding(12, 8, 12, 8);
            Ui.Cols(t, new float[] { -62, -38 });
            Ui.Rows(t, new float[] { 26, 24, 44, 24, -100 });

            _title = Ui.Lbl(SupportText.T("sup_title"), 11, true); _title.ForeColor = Color.FromArgb(0xE6, 0x51, 0x00);
            t.Controls.Add(_title, 0, 0);
            _left = Ui.Lbl("", 10, false, ContentAlignment.MiddleRight);
            _left.ForeColor = Ui.Gray;
            t.Controls.Add(_left, 1, 0);

            _read = Ui.Lbl(SupportText.T("sup_read"), 10.5f, false); _read.ForeColor = Ui.Text;
            t.Controls.Add(_read, 0, 1); t.SetColumnSpan(_read, 2);

            _code = Ui.Lbl("", 18, true);
            _code.ForeColor = Ui.Dark;
            // The session code keeps left-to-right order even when the rest of the bar is
            // mirrored.
            _code.RightToLeft = RightToLeft.No;
            t.Controls.Add(_code, 0, 2);

            // End raises Changed, which also reaches Refill through OnChanged. Refill then
            // switches the bar to the ended state and disables this button.
            _end = Ui.Btn(SupportText.T("sup_end"), 12, Ui.Red, Color.White, delegate { SupportSession.End("the shop ended it"); Refill(); });
            _end.Dock = DockStyle.Fill;
            _end.Margin = new Padding(6, 2, 0, 2);
            t.Controls.Add(_end, 1, 2);
            t.SetRowSpan(_end, 1);

            _status = Ui.Lbl("", 10, true);
            t.Controls.Add(_status, 0, 3); t.SetColumnSpan(_status, 2);

            _last = Ui.Lbl("", 9.5f, false, ContentAlignment.TopLeft); _last.ForeColor = Ui.Gray;
            _last.AutoEllipsis = true;
            t.Controls.Add(_last, 0, 4); t.SetColumnSpan(_last, 2);
            Controls.Add(t);

            // The events are static, so they hold on to this form until it unsubscribes. Without
            // the FormClosed handler, a closed bar would keep receiving Refill calls.
            SupportSession.Changed += OnChanged;
            SupportSession.Edited += OnEdited;
            FormClosed += delegate { SupportSession.Changed -= OnChanged; SupportSession.Edited -= OnEdited; };

            _timer = new Timer();
            // A Windows Forms timer ticks on the UI thread. The one-second poll keeps the
            // minutes-left label current and drives the delayed close after the session ends.
            _timer.Interval = 1000;
            _timer.Tick += delegate { Refill(); };
            _timer.Start();
            Disposed += delegate { _timer.Dispose(); };
            // The first fill runs before the bar is shown, so it never appears with empty labels.
            Refill();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The 2-pixel pen is drawn from (1,1) with width and height reduced by 3, so the whole
            // border stays inside the window.
            using (Pen p = new Pen(Color.FromArgb(0xEF, 0x6C, 0x00), 2))
                e.Graphics.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
        }

        private void OnChanged() { Refill(); }
        /// <summary>
        /// Record posts this to the UI thread, so the label can be set directly. The text carries
        /// no time prefix.
        /// </summary>
        private void OnEdited(string text) { _last.Text = SupportText.T("sup_last", text); }

        public void Refill()
        {
            // Active checks the expiry time as well as the flag. The bar therefore shows ended as
            // soon as the hour is up, even before the five-second clock calls End.
            bool on = SupportSession.Active;
            _code.Text = SupportSession.Display;
            _left.Text = on ? SupportText.T("sup_left", SupportSession.MinutesLeft) : "";
            string state = SupportSession.State;

            if (!on)
            {
                _status.Text = SupportText.T("sup_ended");
                _status.ForeColor = Ui.Gray;
                _end.Enabled = false;
                // Only the first inactive pass records the time.
                if (_endedAt == DateTime.MinValue) _endedAt = DateTime.Now;
                // Give the shop a few seconds to read that it ended, then it is gone.
                if ((DateTime.Now - _endedAt).TotalSeconds > 4 && Visible && !IsDisposed)
                    BeginInvoke((MethodInvoker)Close);
                // With one-second ticks, the close comes on the first tick more than 4 seconds
                // after _endedAt, about 5 seconds after the end. BeginInvoke queues Close so the
                // form is not closed inside the tick or event handler that called Refill.
                return;
            }
            // Any state other than claimed, waiting or offline, including the empty string, shows
            // the connecting text.
            if (state == "claimed") { _status.Text = SupportText.T("sup_claimed", SupportSession.Admin); _status.ForeColor = Ui.GreenText; }
            else if (state == "waiting") { _status.Text = SupportText.T("sup_waiting"); _status.ForeColor = Ui.BlueText; }
            else if (state == "offline") { _status.Text = SupportText.T("sup_offline") + (SupportSession.LastError.Length > 0 ? " (" + SupportSession.LastError + ")" : ""); _status.ForeColor = Ui.Red; }
            else { _status.Text = SupportText.T("sup_connecting"); _status.ForeColor = Ui.Gray; }

            // If no Edited event has filled the label yet, the latest stored change is used. That
            // entry already starts with its HH:mm time.
            if (_last.Text.Length == 0)
            {
                List<string> recent = SupportSession.RecentChanges();
                if (recent.Count > 0) _last.Text = SupportText.T("sup_last", recent[recent.Count - 1]);
            }
        }
    }

    // A small note in the corner telling the shop that something just changed.
    public class SupportToast : Form
    {
        /// <summary>
        /// The single open note, or null after it closes. FormClosed clears it so the next Pop
        /// builds a new one.
        /// </summary>
        private static SupportToast _open;
        private readonly Label _text;
        private readonly Timer _timer;

        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x00000080;
                return cp;
            }
        }

        /// <summary>
        /// The note must exist before it can be placed, because its width comes from SetText. A
        /// repeated Pop only replaces the text and restarts the timer, so notes never stack.
        /// </summary>
        public static void Pop(string text)
        {
            if (_open == null || _open.IsDisposed)
            {
                _open = new SupportToast();
                _open.FormClosed += delegate { _open = null; };
                _open.SetText(text);
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // The note sits 12 pixels in from the bottom-left corner of the working area, or
                // from the bottom-right corner when L.IsRtl is set.
                _open.Location = new Point(L.IsRtl ? wa.Right - _open.Width - 12 : wa.Left + 12, wa.Bottom - _open.Height - 12);
                _open.Show();
            }
            else
            {
                _open.SetText(text);
                // SetText may change the width while Left stays the same. A right-anchored note is
                // moved so its right edge stays 12 pixels from the screen edge.
                if (L.IsRtl) _open.Left = Screen.PrimaryScreen.WorkingArea.Right - _open.Width - 12;
            }
        }

        public SupportToast()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Ui.Dark;
            RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            Size = new Size(460, 64);

            _text = Ui.Lbl("", 12.5f, true, ContentAlignment.MiddleLeft);
            _text.ForeColor = Color.White;
            _text.Dock = DockStyle.Fill;
            _text.Padding = new Padding(14, 0, 14, 0);
            _text.AutoEllipsis = true;
            Controls.Add(_text);

            _timer = new Timer();
            // SetText starts this timer, so the note closes 7 seconds after its last text change.
            _timer.Interval = 7000;
            _timer.Tick += delegate { _timer.Stop(); Close(); };
            Disposed += delegate { _timer.Dispose(); };
            // A click on the text dismisses the note early.
            _text.Click += delegate { Close(); };
        }

        public void SetText(string text)
        {
            // A null text becomes an empty string.
            _text.Text = text ?? "";
            using (Graphics g = CreateGraphics())
            {
                // The width is the measured text plus 40, kept between 300 and 760 pixels. For
                // example, text 500 wide gives 540, text 900 wide is cut to 760, and longer text
                // is ellipsised.
                int w = (int)g.MeasureString(_text.Text, _text.Font).Width + 40;
                Width = Math.Max(300, Math.Min(760, w));
            }
            // Restarting the timer gives a replaced text its full 7 seconds.
            _timer.Stop();
            _timer.Start();
        }
    }
}
