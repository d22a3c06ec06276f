/*
 * Adds a bottom strip with a help link to each form whose type has a context-help URL for the
 * current locale, and opens that URL from the link or with Ctrl+Shift+F1. Install registers the
 * key filter and an idle sweep that attaches the strip to visible forms. Prepare attaches it when
 * a form is first shown. A weak per-form record remembers that a form was already made taller, so
 * its height grows by one strip only.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace ZalteRio
{
    public static class ContextHelpUi
    {
        /// <summary>
        /// Attach looks for a control with this name and stops if it finds one. That makes the idle
        /// sweep, which runs often, a no-op after the first attach.
        /// </summary>
        const string StripName = "context_help_strip";
        static bool installed;
        /// <summary>
        /// A ConditionalWeakTable does not keep its forms alive, so closed forms can still be
        /// collected.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            Form, LayoutState> States
            = new System.Runtime.CompilerServices.ConditionalWeakTable<
                Form, LayoutState>();

        sealed class LayoutState { public bool Expanded; }
        sealed class GuideKeys : IMessageFilter
        {
            const int WmKeyDown = 0x0100;

            /// <summary>
            /// Acts only on a key-down of F1 with exactly Control and Shift held. It returns true,
            /// which swallows the key, only when Open finds a URL.
            /// </summary>
            public bool PreFilterMessage(ref Message message)
            {
                if (message.Msg != WmKeyDown
                    || (int)message.WParam != (int)Keys.F1
                    || Control.ModifierKeys != (Keys.Shift | Keys.Control)) return false;
                return Open(Form.ActiveForm);
            }
        }

        public static void Install()
        {
            // A second call would register a second filter and a second idle handler, so later
            // calls return at once.
            if (installed) return;
            installed = true;
            Application.AddMessageFilter(new GuideKeys());
            Application.Idle += delegate(object sender, EventArgs args)
            {
                // A safety net for windows constructed outside the seam.
                // Forms with their own height builder use Prepare below.
                foreach (Form form in Application.OpenForms)
                    if (form.Visible && form.IsHandleCreated) Attach(form);
            };
        }

        public static void Prepare(Form form)
        {
            form.Shown += delegate(object sender, EventArgs args) { Attach(form); };
        }

        public static void Attach(Form form)
        {
            if (form.IsDisposed || form.Controls.ContainsKey(StripName)) return;
            // If the screen has no help URL, no strip is added and the form keeps its size.
            if (ContextHelp.ForScreen("desktop", form.GetType().Name,
                    L.Locale).Length == 0) return;

            // The strip is at least 26 px high, or 1.8 times the font height rounded up. For
            // example, a 16 px font gives 28.8, which becomes 29.
            int stripHeight = Math.Max(26, (int)Math.Ceiling(
                form.Font.Height * 1.8));
            Panel strip = new Panel { Name = StripName,
                Dock = DockStyle.Bottom, Height = stripHeight, BackColor = Ui.Bg };
            LinkLabel link = new LinkLabel { Name = "context_help_link",
                Text = L.T(ContextHelp.UsesEnglish(L.Locale)
                    ? "context_help_english" : "context_help_screen"),
                Dock = DockStyle.Fill, TextAlign = L.IsRtl
                ? System.Drawing.ContentAlignment.MiddleRight
                : System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 10, 0),
                LinkColor = Ui.Blue, TabStop = true,
                AccessibleDescription = L.T("context_help_shortcut") };
            link.LinkClicked += delegate(object sender,
                LinkLabelLinkClickedEventArgs args) { Open(form); };
            strip.Controls.Add(link);

            form.SuspendLayout();
            LayoutState state = States.GetValue(form, delegate(Form owner) {
                return new LayoutState(); });
            // Only a normal-state form with a border is grown, and only once. The new height is
            // capped at the working area height minus 48. For example, 600 + 29 with a 700 px area
            // gives min(629, 652) = 629.
            if (!state.Expanded && form.WindowState
                    == FormWindowState.Normal
                && form.FormBorderStyle != FormBorderStyle.None)
                form.ClientSize = new Size(form.ClientSize.Width,
                    Math.Min(form.ClientSize.Height + stripHeight,
                        Ui.WorkingArea().Height - 48));
            state.Expanded = true;
            form.Controls.Add(strip);
            // Docking is laid out from the back of the z-order, so sending the strip to the back
            // lets it take the bottom edge before any fill-docked content.
            strip.SendToBack();
            form.ResumeLayout(true);
        }

        public static bool Open(Form form)
        {
            if (form == null) return false;
            string url = ContextHelp.ForScreen("desktop",
                form.GetType().Name, L.Locale);
            if (url.Length == 0) return false;
            // When HarnessGuard.Active is set, it reports success without starting a process.
            if (HarnessGuard.Active) return true;
            // On failure the exception is logged and false is returned, so the F1 key press is not
            // swallowed.
            try { System.Diagnostics.Process.Start(url); return true; }
            catch (Exception e) { Store.Log(e); return false; }
        }
    }
}
