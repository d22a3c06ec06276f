/*
 * Finds present USB, FTDI and HID devices through WMI and the configuration manager, matches each
 * against a device catalog, and reports role, port, queue and readiness for each candidate. It
 * also lists, creates and test-prints Windows spooler queues. Detect collects every node with its
 * COM port and ancestor chain, drops duplicates whose port lives on a child or whose interfaces
 * sit under a composite parent, then derives a status from the catalog role. CreateQueue and
 * TestReceipt both re-run detection first, so they act only on a device the current scan still
 * reports as eligible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SolsaTec.Devices {
    /// <summary>
    /// Detect builds a fresh report on each call, Queues lists installed spooler queues, and
    /// CreateQueue adds a queue for a port.
    /// </summary>
    public interface IDeviceBackend {
        DeviceReport Detect();
        List<PrinterQueue> Queues();
        void CreateQueue(string name, string port);
    }
    public sealed class WindowsBackend : IDeviceBackend {
        private readonly DeviceCatalog catalog;
        /// <summary>
        /// The catalog is loaded once per backend; TestReceipt builds a new backend per call, so it
        /// reloads the catalog each time.
        /// </summary>
        public WindowsBackend() { catalog = DeviceCatalog.Load(); }
        public List<PrinterQueue> Queues() { return WindowsSpooler.Queues(); }
        public void CreateQueue(string name, string port) {
            // Re-running detection costs a full WMI scan, but a port string held from an older
            // report throws here unless a current device on that port still reports
            // CanCreateQueue.
            if (!Detect().devices.Any(d => d.CanCreateQueue && d.port == port)) throw new InvalidOperationException("The detected printer changed. Refresh devices before setup.");
            WindowsSpooler.Create(name, port);
        }
        /// <summary>
        /// Snapshot of one Win32_PnPEntity row plus its ancestor instance IDs, nearest parent
        /// first.
        /// </summary>
        private sealed class Node {
            public string Id, Name, Service, Port, Class;
            public string[] Compatible;
            public int Error;
            public List<string> Ancestors;
            /// <summary>
            /// A null CompatibleID array is treated as empty, so a device with only a usbprint
            /// service still counts as a printer.
            /// </summary>
            public bool Printer { get { return Service == "usbprint" || (Compatible ?? new string[0]).Any(x => x.StartsWith(@"USB\Class_07", StringComparison.OrdinalIgnoreCase)); } }
            public bool Keyboard { get { return Service == "kbdhid" || Class == "Keyboard" || (Compatible ?? new string[0]).Any(x => x.Equals(@"USB\Class_03&SubClass_01&Prot_01", StringComparison.OrdinalIgnoreCase)); } }
        }
        public DeviceReport Detect() {
            var report = new DeviceReport();
            try {
                var nodes = new List<Node>();
                // Only present devices are queried; each ManagementObject is disposed after its
                // row is copied into a Node.
                using (var searcher = new ManagementObjectSearcher("SELECT Name,PNPDeviceID,Service,PNPClass,CompatibleID,ConfigManagerErrorCode FROM Win32_PnPEntity WHERE Present = TRUE")) using (var all = searcher.Get()) foreach (ManagementObject d in all) using (d) {
                    string id = Convert.ToString(d["PNPDeviceID"]);
                    // Entities outside the USB, FTDIBUS and HID enumerators are ignored entirely
                    // and never appear as ancestors checked below.
                    if (!id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) && !id.StartsWith(@"FTDIBUS\", StringComparison.OrdinalIgnoreCase) && !id.StartsWith(@"HID\", StringComparison.OrdinalIgnoreCase)) continue;
                    string caption = Convert.ToString(d["Name"]);
                    var caption_port = Regex.Match(caption, @"\((COM\d+)\)", RegexOptions.IgnoreCase);
                    // A caption such as "USB Serial Port (com5)" yields "COM5"; without a port in
                    // the caption, the registry PortName is tried, and "" means no port.
                    string port = caption_port.Success ? caption_port.Groups[1].Value.ToUpperInvariant() : ReadPort(id);
                    // Convert.ToString turns a missing property into "", so later Length and
                    // equality checks need no null test; a missing error code converts to 0.
                    nodes.Add(new Node { Id = id, Name = caption, Service = Convert.ToString(d["Service"]).ToLowerInvariant(), Class = Convert.ToString(d["PNPClass"]), Compatible = d["CompatibleID"] as string[], Error = Convert.ToInt32(d["ConfigManagerErrorCode"]), Port = port, Ancestors = Ancestors(id) });
                }
                var queues = Queues();
                var usbPorts = UsbPorts();
                foreach (var node in nodes) {
                    // HID nodes stay in the nodes list so they can still mark their USB parent as
                    // a keyboard at the keyboardClass test.
                    if (node.Id.StartsWith(@"HID\", StringComparison.OrdinalIgnoreCase)) continue; // Keep only hardware USB instances as candidates.
                    DeviceDefinition known = catalog.Match(node.Id, node.Printer);
                    // When the device itself is unknown, the nearest catalog match up its ancestor
                    // chain is used.
                    if (known == null) { foreach (var parent in node.Ancestors) { known = catalog.Match(parent, node.Printer); if (known != null) break; } }
                    // Unknown nodes are kept only when DeviceCatalog.UsbId extracts a non-empty ID
                    // from the instance ID.
                    if (known == null && DeviceCatalog.UsbId(node.Id).Length == 0) continue;
                    // A portless node is dropped when any node below it has a port; for example an
                    // FTDI bridge with a child FTDIBUS node showing COM5 is reported once, through
                    // the child.
                    if (node.Port.Length == 0 && nodes.Any(n => n.Port.Length > 0 && n.Ancestors.Contains(node.Id, StringComparer.OrdinalIgnoreCase))) continue;
                    // A composite parent is dropped when some node names it as its immediate
                    // parent, so only its interfaces are reported.
                    if (node.Service == "usbccgp" && nodes.Any(n => n.Ancestors.FirstOrDefault() == node.Id)) continue;
                    // A USB device counts as a keyboard if it is one itself or if any error-free
                    // keyboard node lies beneath it.
                    var found = new FoundDevice { instanceId = node.Id, model = node.Name, port = node.Port, printerClass = node.Printer,
                        keyboardClass = node.Keyboard || nodes.Any(n => n.Keyboard && n.Error == 0 && n.Ancestors.Contains(node.Id, StringComparer.OrdinalIgnoreCase)),
                        error = node.Error == 0 ? "" : "PnP " + node.Error };
                    if (known != null) {
                        found.known = true; found.vendor = known.vendor; found.model = known.model; found.role = known.role; found.driver = known.driver;
                        found.driverUrl = known.driverUrl ?? ""; found.autoSetup = known.autoSetup; found.confidence = known.confidence;
                    } else if (node.Service == "hidusb" || node.Class == "HIDClass") { found.role = "hid"; found.status = "hid"; found.ready = node.Error == 0; }
                    if (known != null && known.role == "scanner") {
                        found.status = ScannerStatus.Resolve(found.keyboardClass, node.Error != 0);
                        found.ready = found.status == "keyboard_ready";
                    } else if (known != null && known.driver == "generic_text") {
                        // USB monitor ports are matched against the node and its ancestors; a port
                        // is used only when exactly one matches, otherwise the COM port or ""
                        // stays.
                        var usb = usbPorts.Where(p => p.Value.Any(id => SameInstance(id, node.Id) || node.Ancestors.Any(a => SameInstance(id, a)))).Select(p => p.Key).ToList();
                        if (usb.Count == 1) found.port = usb[0];
                        // Without a port there can be no queue, so ready stays false.
                        var queue = found.port.Length == 0 ? null : QueueRules.OnPort(found.port, queues);
                        if (queue != null) found.queueName = queue.Name;
                        found.ready = queue != null && node.Error == 0;
                        // Status priority: ready, then low_confidence for any confidence other
                        // than "high", then needs_setup when CanCreateQueue holds, else
                        // needs_port.
                        found.status = found.ready ? "ready" : (known.confidence != "high" ? "low_confidence" : found.CanCreateQueue ? "needs_setup" : "needs_port");
                    } else if (known != null) {
                        // Vendor-integration devices are never ready; displays may be ready
                        // without a port, all other known roles need one.
                        found.ready = known.support != "vendor_integration" && node.Error == 0 && (known.role == "display" || found.port.Length > 0);
                        found.status = known.support == "vendor_integration" ? "unsupported_interface" : (found.ready ? "ready" : "needs_driver");
                    }
                    report.devices.Add(found);
                }
                // Sorting by role, then port ignoring case, then instance ID gives a stable order
                // across scans.
                report.devices = report.devices.OrderBy(d => d.role).ThenBy(d => d.port, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.instanceId).ToList();
            } catch (Exception ex) { report.errors.Add("Detection: " + ex.Message); }
            return report;
        }
        /// <summary>
        /// Registry strings can carry trailing NUL characters, which are trimmed from the first
        /// argument before a case-insensitive compare; an empty first argument never matches.
        /// </summary>
        internal static bool SameInstance(string a, string b) { return !string.IsNullOrEmpty(a) && string.Equals(a.TrimEnd('\0'), b, StringComparison.OrdinalIgnoreCase); }
        private static string ReadPort(string id) {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + id + @"\Device Parameters")) {
                string v = key == null ? "" : Convert.ToString(key.GetValue("PortName"));
                // Only a value of the form COMn is accepted and returned upper-cased; anything
                // else, including a missing key, gives "".
                return Regex.IsMatch(v, @"^COM[0-9]+$", RegexOptions.IgnoreCase) ? v.ToUpperInvariant() : "";
            }
        }
        private static Dictionary<string, List<string>> UsbPorts() {
            var ports = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            using (var ports_key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports")) {
                if (ports_key == null) return ports;
                foreach (string port_name in ports_key.GetSubKeyNames()) {
                    // Only subkeys like USB001 qualify, with at least three digits after USB.
                    if (!Regex.IsMatch(port_name, @"^USB[0-9]{3,}$")) continue;
                    using (var port = ports_key.OpenSubKey(port_name)) {
                        var ids = new List<string>();
                        // Several value names are read because any of them may hold the linked
                        // instance ID; empty ones are skipped, so a port can map to an empty list.
                        foreach (string value in new[] { "DeviceInstance", "Device Instance", "Device Id", "Parent Device Id" }) {
                            string identifier = Convert.ToString(port.GetValue(value));
                            if (identifier.Length > 0) ids.Add(identifier);
                        }
                        ports[port_name] = ids;
                    }
                }
            }
            return ports;
        }
        private static List<string> Ancestors(string id) {
            var result = new List<string>();
            // Configuration manager calls return 0 on success; an unknown instance ID yields no
            // ancestors.
            uint node; if (CM_Locate_DevNodeW(out node, id, 0) != 0) return result;
            // PnP cannot create an ancestor cycle in a valid device tree; this only bounds corrupt state.
            for (int depth = 0; depth < 12; depth++) {
                // The ID buffer holds 512 characters; a failing parent or ID lookup ends the chain
                // with what was gathered so far.
                uint parent; if (CM_Get_Parent(out parent, node, 0) != 0) break; var text = new StringBuilder(512);
                if (CM_Get_Device_IDW(parent, text, text.Capacity, 0) != 0) break;
                result.Add(text.ToString()); node = parent;
            }
            return result;
        }
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Locate_DevNodeW(out uint devInst, string id, uint flags);
        [DllImport("cfgmgr32.dll")] private static extern uint CM_Get_Parent(out uint parent, uint devInst, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] private static extern uint CM_Get_Device_IDW(uint devInst, StringBuilder buffer, int length, uint flags);
    }

    public static class WindowsSpooler {
        public const string DriverName = "Generic / Text Only";
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2 { public string Server; public string Name; public string Share; public string Port; public string Driver; public string Comment; public string Location; public IntPtr DevMode; public string Separator; public string Processor; public string DataType; public string Parameters; public IntPtr Security; public uint Attributes; public uint Priority; public uint DefaultPriority; public uint StartTime; public uint UntilTime; public uint Status; public uint Jobs; public uint AveragePPM; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOC_INFO { public string Name; public string File; public string Type; }
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool EnumPrintersW(uint flags, string name, uint level, IntPtr buffer, uint size, out uint needed, out uint returned);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr AddPrinterW(string server, uint level, ref PRINTER_INFO_2 info);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinterW(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint StartDocPrinterW(IntPtr printer, uint level, ref DOC_INFO info);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr printer);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
        [DllImport("winspool.drv", SetLastError = true)] private static extern bool AbortPrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int InstallPrinterDriverFromPackageW(string server, string infPath, string driver, string environment, uint flags);

        public static List<PrinterQueue> Queues() {
            // The first call passes no buffer and only reports the required size in needed.
            uint needed, count; EnumPrintersW(0x2, null, 2, IntPtr.Zero, 0, out needed, out count);
            // With nothing to enumerate, needed stays 0 and the listed error codes mean an empty
            // result; any other error is thrown.
            if (needed == 0) { int error = Marshal.GetLastWin32Error(); if (error == 0 || error == 122) return new List<PrinterQueue>(); throw new System.ComponentModel.Win32Exception(error); }
            // The checked cast throws OverflowException rather than allocating a wrapped size.
            IntPtr buffer = Marshal.AllocHGlobal(checked((int)needed));
            try {
                if (!EnumPrintersW(0x2, null, 2, buffer, needed, out needed, out count)) throw new System.ComponentModel.Win32Exception();
                var result = new List<PrinterQueue>(); int size = Marshal.SizeOf(typeof(PRINTER_INFO_2));
                // Entries sit back to back at the start of the buffer; each is read before the
                // finally block frees it.
                for (int i = 0; i < count; i++) { var info = (PRINTER_INFO_2)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(PRINTER_INFO_2)); result.Add(new PrinterQueue { Name = info.Name, Port = info.Port, Driver = info.Driver }); }
                return result;
            } finally { Marshal.FreeHGlobal(buffer); }
        }
        public static void Create(string name, string port) {
            // Queue names must start with the brand prefix and a space, and ports must look like
            // USB001, the same shape UsbPorts accepts.
            if (!name.StartsWith(DeviceBrand.PrinterPrefix + " ", StringComparison.Ordinal) || !Regex.IsMatch(port, @"^USB[0-9]{3,}$")) throw new ArgumentException("Only " + DeviceBrand.PrinterPrefix + " USB queues may be created.");
            // The driver install result is kept as text and reported only if adding the queue
            // later fails.
            string driverError = PrinterDriverInstall.Run(
                () => { return InstallPrinterDriverFromPackageW(null, null, DriverName, null, 0); },
                () => {
                    string key = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "inf", "ntprint.inf");
                    // The fallback installs the driver from the system ntprint.inf through
                    // printui, with a 60-second limit.
                    RunSystem("rundll32.exe", "printui.dll,PrintUIEntry /ia /f " + Quote(key) + " /m " + Quote(DriverName) + " /q", 60000);
                });
            var queues = Queues();
            // Driver installation can take up to a minute, so the port and name are checked again
            // immediately before adding the queue.
            if (QueueRules.OnPort(port, queues) != null || queues.Any(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("A queue appeared during setup; refresh devices.");
            // The RAW data type lets the winprint processor pass job bytes to the port unchanged.
            var info = new PRINTER_INFO_2 { Name = name, Port = port, Driver = DriverName, Processor = "winprint", DataType = "RAW", Comment = "Created by " + DeviceBrand.Name + " device setup", Attributes = 0x1040, Priority = 1, DefaultPriority = 1 };
            IntPtr handle = AddPrinterW(null, 2, ref info);
            // Win32Exception is built right after AddPrinterW so it captures that call's last
            // error.
            if (handle == IntPtr.Zero) { var queueError = new System.ComponentModel.Win32Exception(); throw new InvalidOperationException("The printer queue could not be added (" + queueError.Message + ")" + (driverError == null ? "" : "; the \"Generic / Text Only\" driver install also failed: " + driverError)); }
            ClosePrinter(handle);
        }
        /// <summary>
        /// Backslashes before a quote are doubled and the quote escaped, and trailing backslashes
        /// are doubled so they cannot escape the closing quote: C:\dir\ becomes "C:\dir\\", and a"b
        /// becomes "a\"b".
        /// </summary>
        public static string Quote(string value) { return "\"" + Regex.Replace(value ?? "", @"(\\*)""", "$1$1\\\"").ReplaceTrailingSlashes() + "\""; }
        private static string ReplaceTrailingSlashes(this string value) { return Regex.Replace(value, @"(\\+)$", "$1$1"); }
        public static int RunSystem(string file, string arguments, int timeoutMs) {
            // The executable is always resolved inside the system directory rather than through
            // PATH.
            var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), file), arguments) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = System.Diagnostics.Process.Start(start)) {
                var diagnostic = new StringBuilder();
                var collect = new System.Diagnostics.DataReceivedEventHandler(delegate(object sender, System.Diagnostics.DataReceivedEventArgs e) {
                    // Output and error lines arrive on separate threads, hence the lock;
                    // collection stops once about 2000 characters are buffered.
                    if (e.Data != null) { lock (diagnostic) { if (diagnostic.Length < 2000) diagnostic.AppendLine(e.Data); } }
                });
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // On timeout the process is killed, ignoring any failure to kill it, and the
                // timeout is thrown.
                if (!process.WaitForExit(timeoutMs)) { try { process.Kill(); } catch { } throw new TimeoutException(file + " timed out"); }
                // The parameterless wait lets the asynchronous output handlers finish before the
                // diagnostic text is read.
                process.WaitForExit();
                int exit = process.ExitCode;
                // Exit codes 0 and 3010 both count as success and are returned; others throw with
                // the collected output.
                if (exit != 0 && exit != 3010) throw new InvalidOperationException(file + " exit " + exit + ": " + diagnostic.ToString().Trim());
                return exit;
            }
        }
        public static void TestReceipt(string queue) {
            // Only a known, ready receipt printer whose detected queue name equals the argument
            // may be written to.
            if (!new WindowsBackend().Detect().devices.Any(d => d.known && d.role == "receipt_printer" && d.ready && d.queueName == queue)) throw new InvalidOperationException("The queue is not a detected, ready receipt printer.");
            // The fixed control bytes and the ASCII text are joined into one payload and sent as a
            // single RAW document.
            var payload = new List<byte> { 0x1b, 0x40 };
            payload.AddRange(Encoding.ASCII.GetBytes(DeviceBrand.Name + " DEVICE TEST\nReceipt and cash drawer test\n\n\n"));
            payload.AddRange(new byte[] { 0x1b, 0x70, 0, 25, 250, 0x1d, 0x56, 0x42, 0 });
            IntPtr h; if (!OpenPrinterW(queue, out h, IntPtr.Zero)) throw new System.ComponentModel.Win32Exception();
            try {
                var doc = new DOC_INFO { Name = DeviceBrand.Name + " device test", Type = "RAW" }; if (StartDocPrinterW(h, 1, ref doc) == 0) throw new System.ComponentModel.Win32Exception();
                // A short write counts as failure; any failure aborts the document and rethrows,
                // and the printer handle is closed in every case.
                try { int written; byte[] bytes = payload.ToArray(); if (!WritePrinter(h, bytes, bytes.Length, out written) || written != bytes.Length) throw new System.IO.IOException("Incomplete printer write."); if (!EndDocPrinter(h)) throw new System.ComponentModel.Win32Exception(); }
                catch { AbortPrinter(h); throw; }
            } finally { ClosePrinter(h); }
        }
    }
}
