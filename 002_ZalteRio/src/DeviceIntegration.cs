/*
 * Finds and sets up POS devices. RefreshAsync takes an inventory off the UI thread, keeps it as
 * Snapshot, logs its errors and raises Changed. SetupAsync starts the devices helper elevated with
 * "--setup", then ApplyPending adopts the receipt queue the helper wrote to device-setup.json as
 * the printer, and a refresh follows. ArrivalAsync handles a hotplug event: it retries the
 * inventory while drivers install, offers setup once per new device instance and keeps a status
 * dialog open while that single setup runs. AssignedRole reports which stored port setting a port
 * serves, hiding devices that are paired but switched off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolsaTec.Devices;

namespace ZalteRio
{
    public static class DeviceIntegration
    {
        public static event EventHandler Changed;
        // Actual POS hardware arriving while the app runs may create missing queues.
        // The consent prompt makes that explicit.
        public static bool HotplugEnabled;
        /// <summary>
        /// Replaceable inventory source; RefreshAsync runs it on a pool thread.
        /// </summary>
        internal static Func<DeviceReport> Inventory = () => new WindowsBackend().Detect();
        /// <summary>
        /// The last inventory taken, replaced whole on each refresh.
        /// </summary>
        internal static DeviceReport Snapshot = new DeviceReport();
        /// <summary>
        /// Instance IDs already offered setup, compared case-insensitively; entries are only ever
        /// added, so each device instance is offered at most once while the process runs.
        /// </summary>
        private static readonly HashSet<string> prompted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set for the whole of SetupAsync and cleared in its finally; it blocks a second setup and
        /// makes ArrivalAsync skip while one runs.
        /// </summary>
        private static bool setupRunning;

        /// <summary>
        /// DeviceRoles.ForPort supplies each setting key; the lambda returns that key's stored
        /// port, or an empty result when the device it names is inactive.
        /// </summary>
        public static string AssignedRole(string port)
        {
            return DeviceRoles.ForPort(port, key =>
            {
                if (Store.Settings == null) return "";
                // A paired device that is not in active use is not assigned.
                // Keep the assignment stored, but do not show it as a role.
                if (key == "scale_port" && !Store.Settings.GetBool("scale_enabled", false)) return "";
                // Only drawer_mode "serial" counts, so the "printer" mode that ApplyPending can
                // set leaves drawer_port without a role.
                if (key == "drawer_port" && Store.Settings.Get("drawer_mode", "") != "serial") return "";
                // An inactive pole display shows no role.
                string disp = Store.Settings.Get("cust_display_type", "");
                // Ordinal and case-sensitive: a type such as "led-2x20" keeps the role, while
                // "Pole" matches neither substring.
                if (key == "cust_pole_port" && disp.IndexOf("pole", StringComparison.Ordinal) < 0
                    && disp.IndexOf("led", StringComparison.Ordinal) < 0) return "";
                return Store.Settings.Get(key, "");
            });
        }
        /// <summary>
        /// All failures are logged and swallowed. With fresh true, drawer_mode becomes "printer"
        /// unconditionally; otherwise only when it is blank.
        /// </summary>
        public static void ApplyPending(bool fresh)
        {
            try
            {
                string file = Path.Combine(Store.DataDir, "device-setup.json");
                if (!File.Exists(file)) return;
                string queue = DeviceJson.Read<DeviceReport>(File.ReadAllText(file)).firstReceiptQueue;
                // An existing printer choice is never overwritten, and a report without a queue
                // changes nothing.
                if (string.IsNullOrEmpty(queue) || !string.IsNullOrWhiteSpace(Store.Settings.Get("printer", ""))) return;
                // A queue named in a stale file but no longer installed on this machine is
                // ignored.
                if (!Printers.Installed().Contains(queue)) return;
                Store.Settings.Set("printer", queue);
                if (fresh || string.IsNullOrWhiteSpace(Store.Settings.Get("drawer_mode", ""))) Store.Settings.Set("drawer_mode", "printer");
                Store.Settings.Save();
            }
            catch (Exception e) { Store.Log("devices defaults: " + e.Message); }
        }
        internal static async Task<DeviceReport> RefreshAsync()
        {
            // When awaited from the UI thread, the lines after this resume on it, so Changed
            // handlers can touch controls.
            DeviceReport report = await Task.Run(Inventory);
            Snapshot = report;
            foreach (string error in report.errors) Store.Log("devices: " + error);
            if (Changed != null) Changed(null, EventArgs.Empty);
            return report;
        }
        internal static async Task<string> SetupAsync()
        {
            // A call made while a setup runs gets the busy text at once and starts no second
            // helper.
            if (setupRunning) return L.T("devices_busy");
            // The harness refuses the elevated setup.
            if (HarnessGuard.Active) return "harness: the elevated devices setup is not started";
            setupRunning = true;
            try
            {
                string exe = Path.Combine(Store.AppDir, BrandPack.DevicesExe);
                if (!File.Exists(exe)) return L.T("devices_helper_missing");
                // WaitForExit blocks a pool thread here, not the UI thread.
                int exit = await Task.Run(delegate
                {
                    // The "runas" verb needs UseShellExecute and asks Windows to run the helper
                    // elevated, which shows the elevation prompt.
                    var start = new ProcessStartInfo(exe, "--setup")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WorkingDirectory = Store.AppDir,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (Process p = Process.Start(start))
                    {
                        p.WaitForExit();
                        return p.ExitCode;
                    }
                });
                // Runs even when the helper exits non-zero; fresh false keeps a drawer mode the
                // user already chose.
                ApplyPending(false);
                await RefreshAsync();
                return L.T(exit == 0 ? "devices_setup_done" : "devices_setup_errors");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Store.Log("devices helper: " + e.Message);
                // Process.Start throws this when elevation is refused; the code treats 1223 as a
                // cancel and any other code as a failure.
                return L.T(e.NativeErrorCode == 1223 ? "devices_cancelled" : "devices_failed", e.Message);
            }
            catch (Exception e)
            {
                Store.Log(e);
                return L.T("devices_failed", e.Message);
            }
            finally { setupRunning = false; }
        }
        internal static async Task ArrivalAsync(MainForm owner)
        {
            // Hotplug must be enabled by consent, no setup may be running and the owner form must
            // still be alive.
            if (!HotplugEnabled || setupRunning || owner.IsDisposed) return;
            // A printer that needs attention must not raise a device dialog.
            if (PrinterHelp.PanelOpen) return;
            try
            {
                DeviceReport report = null;
                // At most four inventories and three one-second waits; the loop stops early once a
                // device that can get a queue and was not yet offered shows up.
                for (int retry = 0; retry < 4 && !owner.IsDisposed; retry++)
                {
                    report = await RefreshAsync();
                    if (report.devices.Any(d => d.CanCreateQueue && !prompted.Contains(d.instanceId))) break;
                    // Plug-and-play advertises before its driver finishes installing,
                    // so the inventory is taken again a second later.
                    if (retry < 3) await Task.Delay(1000);
                }
                if (owner.IsDisposed || report == null) return;
                // Recomputed from the last report, which may still have nothing new after all
                // retries.
                var ready = report.devices.Where(d => d.CanCreateQueue && !prompted.Contains(d.instanceId)).ToList();
                if (ready.Count == 0) return;
                // Marked before setup runs, so a cancelled or failed setup does not prompt again
                // for these devices.
                foreach (FoundDevice device in ready) prompted.Add(device.instanceId);
                // One elevation per batch; the dialog is shown modeless while one setup runs, then closed.
                using (var dlg = new Form())
                {
                    dlg.Text = L.T("devices_title");
                    dlg.Size = new System.Drawing.Size(550, 200);
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.ShowInTaskbar = false;
                    var reason = Ui.WrapLbl(L.T("devices_uac_bilingual"), 12, false, System.Drawing.ContentAlignment.MiddleCenter);
                    reason.Dock = DockStyle.Fill;
                    reason.Padding = new Padding(16);
                    dlg.Controls.Add(reason);
                    // Modeless, so the await below can run while the dialog is up.
                    dlg.Show(owner);
                    // Gives the message loop a turn so the dialog can paint before the elevation
                    // prompt appears.
                    await Task.Yield();
                    // The returned status text is not shown here; SetupAsync's own busy and
                    // harness checks still apply.
                    await SetupAsync();
                    dlg.Close();
                }
            }
            catch (Exception e) { Store.Log("device arrival: " + e.Message); }
        }
    }
}
