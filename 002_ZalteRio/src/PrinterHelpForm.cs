using System;
using System.Drawing;
using System.IO.Ports;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    /// <summary>
    /// The panel that sorts out the receipt printer.
    ///
    /// Views stacked under one heading, and ONE of them shown at a time:
    ///
    ///   • searching    — we are looking now
    ///   • picture      — nothing plugged in. Three pictures: printer, till drawer, card reader
    ///   • installing   — an installable printer was found; setting it up
    ///   • found        — done. Which printer, its picture, "your receipt will print now"
    ///   • failed       — the setup did not work this time
    ///
    /// While open it looks again on every poll tick and when a device is plugged in.
    /// Every string goes through L.
    /// </summary>
    public class PrinterHelpForm : Form
    {
        // ---- the views ------------------------------------------------------
        public const int ViewSearching  = 0;
        public const int ViewNone       = 1;     // nothing plugged in → pictures
        public const int ViewInstalling = 2;     // found one, installing the queue
        public const int ViewDone       = 3;     // found one, ready
        public const int ViewFailed     = 4;     // install failed this once

        public int View { get; private set; }

        // ---- fields ---------------------------------------------------------

        private readonly bool _printing;

        private readonly Label _head;            // the line that says where we are
        private readonly Label _msg;             // what is happening / what to do
        private readonly Label _sub;             // the finding, in plain words
        private readonly TableLayoutPanel _pics; // view 1: the three icons
        private readonly PictureBox _found;      // view 2/3: the found printer's icon
        private readonly Button _again;          // "look again"
        private readonly Button _noPrinter;      // "I don't have a printer" — says so, stops nagging
        private readonly Button _ok;             // close / "it's all right"
        private readonly System.Windows.Forms.Timer _poll_timer;  // asks "have you plugged it in yet?"

        private bool _busy;
        private bool _closed;
        private bool _userLook;                  // the shopkeeper asked to look again
        private IntPtr _notify;
        private PrinterPresence.State _last;

        /// <summary>The message line currently shown.</summary>
        public string Message { get { return _msg.Text; } }

        /// <summary>The shopkeeper asked to look again — let the setup rule install.</summary>
        public bool UserAsked { set { _userLook = value; } }

        public PrinterHelpForm(bool printing)
        {
            _printing = printing;

            Ui.Setup(this, false);
            Text = L.T("prn_title");
            BackColor = Ui.Panel;
            ClientSize = new Size(720, 520);
            Padding = new Padding(18);
            RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
            RightToLeftLayout = L.IsRtl;

            TableLayoutPanel root = Ui.Table(1, 6);
            // 0 the "it did not print" strip (only when we know it did not)
            // 1 the head line   2 the pictures / the found printer   3 the message
            // 4 the finding     5 the buttons
            Ui.Rows(root, printing ? 46f : 0f, 54f, 190f, -100f, 50f, 64f);

            // strip
            if (printing) {
                Label strip = Ui.Lbl("⚠  " + L.T("prn_print_title"), 14, true, ContentAlignment.MiddleCenter);
                strip.ForeColor = Ui.OrangeText;
                root.Controls.Add(strip, 0, 0);
            }

            // head
            _head = Ui.Lbl(L.T("prn_searching"), 18, true, ContentAlignment.MiddleCenter);
            _head.ForeColor = Ui.Dark;
            root.Controls.Add(_head, 0, 1);

            // the three pictures
            _pics = Ui.Table(3, 2);
            Ui.Cols(_pics, -33f, -34f, -33f);
            Ui.Rows(_pics, 146f, 44f);
            AddPic(0, "generic-receipt-printer", L.T("prn_pic_printer"));
            AddPic(1, "generic-drawer-closed",   L.T("prn_pic_drawer"));
            AddPic(2, "generic-scanner-handheld", L.T("prn_pic_scanner"));

            // the found printer, and only it
            _found = DevicePictures.Box("generic-receipt-printer", 170);
            _found.Visible = false;

            Panel holder = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            _pics.Dock = DockStyle.Fill;
            holder.Controls.Add(_pics);
            holder.Controls.Add(_found);
            root.Controls.Add(holder, 0, 2);

            // message
            _msg = Ui.Lbl(L.T("prn_searching_sub"), 14, false, ContentAlignment.MiddleCenter);
            root.Controls.Add(_msg, 0, 3);

            // the finding, in plain words
            _sub = Ui.Lbl("", 11, false, ContentAlignment.MiddleCenter);
            _sub.ForeColor = Ui.Gray;
            root.Controls.Add(_sub, 0, 4);

            // buttons: [look again] [I don't have a printer] [close]
            TableLayoutPanel b = Ui.Table(3, 1);
            Ui.Cols(b, -40f, -40f, -20f);

            _again = Ui.Btn(L.T("prn_again"), 14, Ui.Blue, Color.White, async delegate {
                _userLook = true;
                await Look(true);
            });
            _again.Dock = DockStyle.Fill;
            _again.Margin = new Padding(0, 6, 6, 0);

            _noPrinter = Ui.Btn(L.T("prn_no_printer"), 13, Ui.Gray, Color.White, delegate {
                NoPrinter();
            });
            _noPrinter.Dock = DockStyle.Fill;
            _noPrinter.Margin = new Padding(6, 6, 6, 0);

            _ok = Ui.Btn(L.T(""), 14, Ui.Green, Color.White, delegate { Close(); });
            _ok.Dock = DockStyle.Fill;
            _ok.Margin = new Padding(6, 6, 0, 0);

            b.Controls.Add(_again, 0, 0);
            b.Controls.Add(_noPrinter, 1, 0);
            b.Controls.Add(_ok, 2, 0);
            root.Controls.Add(b, 0, 5);

            Controls.Add(root);
            CancelButton = _ok;

            // look again on every tick, never more often than every 250 ms
            _poll_timer = new System.Windows.Forms.Timer();
            _poll_timer.Interval = Math.Max(250, PrinterHelp.PollMs);
            _poll_timer.Tick += async delegate {
                await Look(false);
            };

            ShowView(ViewSearching, null, "");
        }

        private void AddPic(int col, string key, string caption)
        {
            _pics.Controls.Add(DevicePictures.Box(key, 140), col, 0);
            Label l = Ui.WrapLbl(caption, 10.5f, false, ContentAlignment.TopCenter);
            l.Dock = DockStyle.Fill;
            l.ForeColor = Ui.Gray;
            _pics.Controls.Add(l, col, 1);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            PrinterHelp.PanelOpen = true;

            try {
                _notify = DeviceNotifications.Register(Handle);
            } catch (Exception ex) {
                Store.Log(ex);
            }

            _poll_timer.Start();

            // first look straight away
            BeginInvoke((MethodInvoker)async delegate {
                await Look(true);
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closed = true;
            _poll_timer.Stop();
            DeviceNotifications.Unregister(_notify);
            _notify = IntPtr.Zero;
            PrinterHelp.PanelOpen = false;
            base.OnFormClosed(e);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg != 0x0219) return;                         // WM_DEVICECHANGE

            long ev = m.WParam.ToInt64();
            if (ev != 0x8000 && ev != 0x0007) return;            // DBT_DEVICEARRIVAL, DBT_DEVNODES_CHANGED

            // Something was plugged in (or re-enumerated). Look again in a moment:
            // Windows can take a moment to have the queue and the driver in place.
            if (View == ViewDone || View == ViewInstalling) return;
            _poll_timer.Stop();
            _poll_timer.Interval = 1500;
            _poll_timer.Start();
        }

        /// <summary>
        /// Look, and decide. Called on open, on each poll tick, and by the button.
        /// </summary>
        public async Task Look(bool shout)
        {
            if (_busy || _closed) return;
            if (View == ViewDone || View == ViewInstalling) return;
            _busy = true;
            _poll_timer.Interval = Math.Max(250, PrinterHelp.PollMs);
            try {
                if (shout) ShowView(ViewSearching, null, "");

                DeviceReport report = null;
                try { report = await PrinterHelp.Detect(); }
                catch (Exception ex) { Store.Log("printer help: " + ex.Message); }

                if (_closed) return;

                PrinterPresence.State state = PrinterHelp.Current(report);
                bool arrived = PrinterPresence.Arrived(_last, state);
                _last = state;

                if (state.IsReady) {
                    PrinterHelp.Adopt(state);
                    ShowView(ViewDone, state, "");
                    return;
                }

                if (state.Kind == "installable") {
                    bool user = _userLook;
                    _userLook = false;
                    // Install only if the setup rule allows it for this model; the shopkeeper asking counts.
                    if (PrinterHelp.AutoSetup.May(state.Model, user)) {
                        await Install(state);
                        return;
                    }
                    // Nothing new to try — show it, and let the shopkeeper look again.
                    if (View != ViewFailed) ShowView(ViewFailed, state, _failedDetail);
                    return;
                }

                // nothing ready: show the pictures
                if (shout || arrived || View != ViewNone) ShowView(ViewNone, state, "");
            }
            finally {
                _busy = false;
            }
        }

        private async Task Install(PrinterPresence.State s)
        {
            ShowView(ViewInstalling, s, "");

            string result;
            try { result = await PrinterHelp.Setup(); }
            catch (Exception ex) { Store.Log(ex); result = ex.Message; }

            if (_closed) return;

            // Whatever the answer, look once more.
            DeviceReport after = null;
            try { after = await PrinterHelp.Detect(); } catch (Exception ex) { Store.Log(ex); }
            PrinterPresence.State st = PrinterHelp.Current(after);
            _last = st;

            if (st.IsReady) {
                // Keep the model we installed for when the new state has none.
                if (st.Model.Length == 0) st.Model = s.Model;
                PrinterHelp.Adopt(st);
                ShowView(ViewDone, st, "");
                return;
            }

            _failedDetail = result ?? "";
            ShowView(ViewFailed, s, result);
        }

        // ---- "I don't have a printer" --------------------------------------

        private void NoPrinter()
        {
            Store.Settings.Set("printer_help_off", true);
            Store.Settings.Save();
            Store.Log("printer help: «no printer now» — not asked again at start; the reminder comes when a receipt does not print");
            Close();
        }

        private string _failedDetail = "";

        private void ShowView(int view, PrinterPresence.State s, string detail)
        {
            View = view;

            bool found = view == ViewDone;
            _pics.Visible = !found && view != ViewInstalling;
            _found.Visible = found || view == ViewInstalling;

            _again.Visible = view == ViewNone || view == ViewFailed;
            _noPrinter.Visible = view != ViewDone && view != ViewInstalling;
            _ok.Visible = view != ViewInstalling;
            _ok.Text = L.T(found ? "prn_ok" : "close");
            _ok.BackColor = found ? Ui.Green : Ui.LightGray;
            _ok.ForeColor = found ? Color.White : Ui.Text;
            _head.ForeColor = found ? Ui.GreenText : Ui.Dark;

            string name = s == null ? "" : s.Label;

            switch (view)
            {
            case ViewSearching:
                _head.Text = L.T("prn_searching");
                _msg.Text = L.T("prn_searching_sub");
                _sub.Text = "";
                break;
            case ViewNone:
                _head.Text = L.T("prn_title");
                _msg.Text = L.T("prn_none");
                _sub.Text = L.T("prn_none_sub");
                break;
            case ViewInstalling:
                _head.Text = L.T("prn_searching");
                _msg.Text = L.T("prn_installing", name);
                _sub.Text = "";
                break;
            case ViewDone:
                _head.Text = L.T("prn_found_ok", name);
                _msg.Text = L.T("prn_found_sub");
                _sub.Text = s != null && s.Queue.Length > 0 && s.Queue != name ? s.Queue : "";
                break;
            default:
                _head.Text = L.T("prn_title");
                _msg.Text = L.T("prn_setup_failed", detail);
                _sub.Text = "";
                break;
            }

            if (found) { AcceptButton = _ok; _ok.Focus(); }
        }
    }
}
