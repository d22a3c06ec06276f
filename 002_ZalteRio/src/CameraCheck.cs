/*
 * Looks for a working camera once, with a WMI query on a thread-pool thread, and reports the
 * result on a label. _name holds null while the query is unfinished or failed, "" when no camera
 * was found, or the first device name. _asked stops a second query from starting.
 */
using System;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio {
    internal static class CameraCheck {
        private static string _name; // null = not checked, "" = none found
        private static bool _asked;

        internal static bool KnownNone { get { return _name != null && _name.Length == 0; } }

        /// <summary>Checks once in the background; note gets the result.</summary>
        internal static void Start(Control host, Label note) {
            // Once a result is cached, later calls only refresh the label.
            if (_name != null) { Show(note); return; }
            // A query is running or has failed; a failure leaves _name null, so it is not retried.
            if (_asked) return;
            _asked = true;
            ThreadPool.QueueUserWorkItem(delegate {
                _name = Detect();
                try {
                    // Marshals to the UI thread. If host can't take the call, the exception is
                    // swallowed and the label keeps its text.
                    host.BeginInvoke((MethodInvoker)delegate {
                        if (!note.IsDisposed) Show(note);
                    });
                }
                catch (Exception) {
                }
            });
        }

        private static void Show(Label note) {
            if (_name == null) { note.Text = ""; return; }
            note.Text = _name.Length == 0 ? L.T("cam_not_found") : L.T("cam_found", _name);
            note.ForeColor = _name.Length == 0 ? Ui.OrangeText : Ui.Gray;
        }

        private static string Detect() {
            // An empty result must come from a successful query; "" means no camera.
            try {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(
                           "SELECT Name, Status FROM Win32_PnPEntity "
                           + "WHERE PNPClass = 'Camera' OR PNPClass = 'Image'")) {
                    foreach (ManagementObject o in q.Get()) {
                        string st = Convert.ToString(o["Status"]);
                        string nm = Convert.ToString(o["Name"]);
                        // Takes the first device whose status is empty or "OK" and has a name.
                        if (st.Length == 0 || st == "OK")
                            if (!String.IsNullOrEmpty(nm)) return nm;
                    }
                }
                return "";
            }
            catch (Exception) {
                return null;
            }
        }
    }
}
