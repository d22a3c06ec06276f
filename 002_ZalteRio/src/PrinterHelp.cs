using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    /// <summary>
    /// The "is my printer connected?" feature. When the application opens, and again when a
    /// receipt fails because there is no printer, a plain panel names the printer and offers a fix.
    /// A till whose printer is fine gets no panel.
    ///
    /// When to speak is decided in PrinterPresence; this part talks to the OS (detection,
    /// installed queues) and opens the panel.
    /// </summary>
    public static class PrinterHelp
    {
        /// <summary>The per-till opt-out key.</summary>
        public const string OptOutKey = "printer_help_off";

        /// <summary>Whether a panel is on screen right now. A receipt that fails while the panel is
        /// open must NOT open a second one on top of it.</summary>
        public static bool PanelOpen;

        /// <summary>Whether a failed receipt has already raised the panel in this run, so that
        /// every further failed receipt does not raise it again.</summary>
        private static bool _shownForPrint;

        /// <summary>Whether the clerk turned the panel off for good.</summary>
        public static bool OptedOut { get { return Store.Settings != null && Store.Settings.GetBool(OptOutKey, false); } }

        /// <summary>What the till looks like right now, for the panel and for deciding what to
        /// print to, assembled in one place so the two cannot disagree.</summary>
        public static PrinterPresence.State Current(DeviceReport report)
        {
            List<PrinterPresence.Device> devices = new List<PrinterPresence.Device>();
            if (report != null)
                foreach (FoundDevice d in report.devices)
                    devices.Add(new PrinterPresence.Device { Role = d.role, Vendor = d.vendor, Model = d.model, Queue = d.queueName, Ready = d.ready, CanCreateQueue = d.CanCreateQueue });
            List<string> queues;
            try { queues = Installed(); }
            catch (Exception ex) { Store.Log(ex); queues = new List<string>(); }
            return PrinterPresence.Decide(Store.Settings.Get("printer", ""), queues, devices);
        }

        /// <summary>Makes a ready printer the receipt printer, unless the till already prints to a
        /// real printer that is installed.</summary>
        public static bool Adopt(PrinterPresence.State s)
        {
            if (s == null || !s.IsReady || s.Queue.Length == 0) return false;
            string cur = Store.Settings.Get("printer", "").Trim();
            if (string.Equals(cur, s.Queue, StringComparison.OrdinalIgnoreCase)) return false;
            List<string> queues;
            try { queues = Installed(); }
            catch (Exception) { queues = new List<string>(); }
            if (cur.Length > 0 && !PrinterPresence.IsVirtual(cur)
                && queues.Exists(delegate(string q) { return string.Equals(q, cur, StringComparison.OrdinalIgnoreCase); })) return false;
            Store.Settings.Set("printer", s.Queue);
            if (Store.Settings.Get("drawer_mode", "none") == "none") Store.Settings.Set("drawer_mode", "printer");
            Store.Settings.Save();
            Store.Log("printer help: the receipt printer is now " + s.Queue);
            return true;
        }

        /// <summary>At start: either quietly adopts what was found, or shows the panel.</summary>
        public static void OfferOnFirstRun(IWin32Window owner)
        {
            try
            {
                if (Store.KitchenMode) return;
                PrinterPresence.State state = Current(null);
                if (!PrinterPresence.AskAtStart(true, OptedOut, state)) { Adopt(state); return; }
                using (PrinterHelpForm f = new PrinterHelpForm(false)) f.ShowDialog(owner);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>The panel the clerk opened on purpose.</summary>
        public static void OpenByUser(IWin32Window owner)
        {
            try
            {
                using (PrinterHelpForm f = new PrinterHelpForm(false))
                {
                    f.UserAsked = true;
                    f.ShowDialog(owner);
                }
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>The sentence a failed print shows.</summary>
        public static string ErrorText(Exception ex)
        {
            string message = ex == null ? "" : ex.Message;
            if (!PrinterPresence.IsNoPrinter(message, L.T("no_printer"))) return L.T("print_error", message);
            return L.T("prn_print_status");
        }

        /// <summary>Called when a receipt failed; returns true when the failure was a missing
        /// printer, and raises the panel once for it.</summary>
        public static bool ReceiptFailed(Form owner, Exception ex)
        {
            if (ex == null || !PrinterPresence.IsNoPrinter(ex.Message, L.T("no_printer"))) return false;
            if (_shownForPrint || PanelOpen || owner == null || owner.IsDisposed || !owner.IsHandleCreated) return true;
            _shownForPrint = true;
            owner.BeginInvoke((MethodInvoker)delegate {
                try { using (PrinterHelpForm f = new PrinterHelpForm(true)) f.ShowDialog(owner); }
                catch (Exception e) { Store.Log(e); }
            });
            return true;
        }

        internal static void ResetRun()
        {
            _shownForPrint = false;
        }

        /// <summary>How often the panel looks for a printer, in milliseconds.</summary>
        internal static int PollMs = 4000;

        /// <summary>The gate automatic printer setup goes through.</summary>
        internal static readonly AutoSetupGate AutoSetup = new AutoSetupGate();

        // the OS calls, replaceable by the tests
        internal static Func<Task<DeviceReport>> Detect =
            delegate { return DeviceIntegration.RefreshAsync(); };
        internal static Func<Task<string>> Setup =
            delegate { return DeviceIntegration.SetupAsync(); };
        internal static Func<List<string>> Installed =
            delegate { return Printers.Installed(); };
    }
}
