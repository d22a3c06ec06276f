using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    public static class UpdateWatch
    {
        public static readonly UpdateSchedule State = new UpdateSchedule();

        internal static Func<DateTime> Clock = delegate { return DateTime.Now; };

        private static readonly object _lock = new object();
        private static bool _looking;

        // the version to offer; null while checking or once handled
        private static UpdateCheck.Info _latest;

        public static UpdateCheck.Info Latest  { get { lock (_lock) return _latest; } }
        public static bool Looking             { get { lock (_lock) return _looking; } }

        // checks only when the setting allows it and the mode is not "never"
        public static bool Enabled
        {
            get
            {
                return Store.Settings != null
                    && Store.Settings.GetBool("update_check", true)
                    && UpdateCheck.Mode() != "never";
            }
        }

        // start a check on a worker when one is due
        public static void LookIfDue(Control owner)
        {
            DateTime now = Clock();
            lock (_lock)
            {
                // The check is marked as taken before the worker starts, so a failed or slow fetch
                // still waits out the schedule instead of retrying on every call.
                if (_looking || !State.CheckDue(now, Enabled)) return;
                _looking = true;
                State.Checked(now);
            }
            // Mode is read here on the calling thread so the answer acts on the mode that was in
            // force when the check began.
            string mode = UpdateCheck.Mode();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateCheck.Info info = null;
                try { info = UpdateCheck.Fetch(); }
                catch (Exception ex) { Store.Log("update check: " + ex.Message); }
                try
                {
                    // BeginInvoke needs a live window handle; without one the answer has nowhere
                    // to run.
                    if (owner.IsDisposed || !owner.IsHandleCreated)
                    {
                        // The form closed or was never shown: nothing to wake,
                        // but do not leave Looking true forever.
                        lock (_lock) { _looking = false; }
                        return;
                    }
                    owner.BeginInvoke((MethodInvoker)delegate { Answer(info, mode); });
                }
                catch (Exception)
                {
                    lock (_lock) { _looking = false; }
                }
            });
        }

        // runs on the form thread
        internal static void Answer(UpdateCheck.Info info, string mode)
        {
            // Cleared first so an early return below never leaves a check stuck as running.
            lock (_lock) { _looking = false; }
            if (info == null) return;    // unreachable, or an answer that did not fit
            try
            {
                // The last-check stamp is written only when an answer arrived, so an unreachable
                // server does not count as checked.
                Store.Settings.Set("update_last", Fmt.Date(DateTime.Today));
                Store.Settings.Set("update_last_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv));
                Store.Settings.Save();
            }
            catch (Exception ex) { Store.Log(ex); }

            bool newer = info.Newer;
            // A reply that is not newer clears the offer, so a notice for an older find is not
            // shown again.
            lock (_lock) { _latest = newer ? info : null; }
            State.Found(newer ? info.Version : "");
            if (!newer) return;

            Store.Log("update check: " + info.Version + " available (running " + WebServer.Version + "), mode " + mode);
            if (mode == "auto") UpdateCheck.AutoDownload(info);
            else UpdateCheck.HookExitOnce();
        }

        // another modal dialog or an open menu covers the main form
        internal static bool DialogOpen(Form main)
        {
            try
            {
                // The notice itself is skipped so it never blocks its own showing; any other
                // visible modal form counts as covering.
                foreach (Form f in Application.OpenForms)
                    if (!ReferenceEquals(f, main) && !(f is UpdateToast) && f.Visible && f.Modal) return true;
                return ScanFocus.MenuOpen();
            }
            catch (Exception) { return true; }
        }

        internal static void Reset()
        {
            lock (_lock) { _latest = null; _looking = false; }
            State.LastCheck = DateTime.MinValue;
            State.Available = "";
            State.SnoozedUntil = DateTime.MinValue;
            State.SnoozedVersion = "";
            State.ShownCount = 0;
            State.Showing = false;
        }
    }

    // Quiet notice with the actions underneath, shown without taking focus.
    public class UpdateToast : Form
    {
        public event EventHandler Now;
        public event EventHandler Later;
        private readonly Label _text;

        public UpdateToast(UpdateCheck.Info info)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Ui.Blue;
            Padding = new Padding(2);               // the frame
            RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = L.IsRtl;

            // the local language first, the other after it
            string first = L.IsArabic ? info.NotesAr : info.NotesEn;
            string rest = L.IsArabic ? info.NotesEn : info.NotesAr;
            // The plain notes are used only when both language notes are blank.
            if (Fmt.IsBlank(first) && Fmt.IsBlank(rest)) first = info.Notes;
            string body = UpdateSchedule.NoticeText(L.T("upd_notice"), L.T("upd_notice_plain"), info.Version, first, rest);

            // the body grows to what the notes need, inside a range
            Font bodyFont = Ui.F(12f, false);
            int need = TextRenderer.MeasureText(body, bodyFont, new Size(480, 1000),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
            // Clamped to 48..260 px; for example, notes measuring 300 px give 260, and 20 px gives
            // 48.
            int bodyPx = Math.Max(48, Math.Min(260, need + 8));

            var shell = Ui.Table(1, 3);
            shell.BackColor = Color.White;
            shell.Padding = new Padding(14, 10, 14, 10);
            Ui.Rows(shell, 34f, bodyPx, 56f);

            var title = Ui.Lbl("⬆  " + L.T("upd_title"), 14f, true, ContentAlignment.MiddleLeft);
            title.ForeColor = Ui.BlueText;
            shell.Controls.Add(title, 0, 0);

            _text = Ui.Lbl(body, 12f, false, ContentAlignment.TopLeft);
            _text.Font = bodyFont;
            shell.Controls.Add(_text, 0, 1);

            var buttons = Ui.Table(2, 1);
            Ui.Cols(buttons, -60f, -40f);           // 60% Update now, 40% Later, one row

            // the inner 6px margins make the gap between the buttons
            var now = Ui.Btn(L.T("upd_now"), 14f, Ui.Green, Color.White, delegate { if (Now != null) Now(this, EventArgs.Empty); });
            now.Dock = DockStyle.Fill;
            now.Margin = new Padding(0, 6, 6, 0);
            var later = Ui.Btn(L.T("upd_later"), 14f, Ui.Gray, Color.White, delegate { if (Later != null) Later(this, EventArgs.Empty); });
            later.Dock = DockStyle.Fill;
            later.Margin = new Padding(6, 6, 0, 0);

            buttons.Controls.Add(now, 0, 0);
            buttons.Controls.Add(later, 1, 0);
            shell.Controls.Add(buttons, 0, 2);
            Controls.Add(shell);

            // computed, then a touch more: +20 for the border, +4 of breathing room
            ClientSize = new Size(520, 34 + bodyPx + 56 + 20 + 4);
        }

        public string BodyText { get { return _text.Text; } }

        // Never take the keyboard off the sale just to show a notice.
        protected override bool ShowWithoutActivation { get { return true; } }

        public void ShowNear(Form owner)
        {
            Rectangle r = owner.Bounds;
            // Centred across the owner and placed 24 px above its bottom edge.
            Location = new Point(r.Left + (r.Width - Width) / 2, r.Bottom - Height - 24);
            Show(owner);
        }
    }
}
