/*
 * Creates printer queues for detected devices through an IDeviceBackend. Run detects devices, then
 * for each eligible device either reuses a queue already bound to its port or creates a uniquely
 * named queue, and confirms it by re-reading the queue list. A failure marks only that device and
 * the loop continues. Helpers pick a role from configured ports, scan the local /24 for listeners
 * on TCP 9100, install a driver with a fallback, allow each automatic setup once, and parse the
 * support tool's command line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolsaTec.Devices
{
    public sealed class PrinterQueue
    {
        /// <summary>
        /// Port may hold several ports separated by commas; OnPort splits on them.
        /// </summary>
        public string Name = "";
        public string Port = "";
        public string Driver = "";
    }

    public static class QueueRules
    {
        public static string Name(string model, string port, IEnumerable<PrinterQueue> queues)
        {
            // Each disallowed character becomes a space, e.g. "Rcpt/80*mm" becomes "Rcpt 80 mm"; a
            // null model becomes "Printer".
            var safe = System.Text.RegularExpressions.Regex.Replace(model ?? "Printer", @"[^\p{L}\p{N} ._()-]", " ").Trim();
            if (safe.Length == 0) safe = "Printer";
            if (safe.Length > 70) safe = safe.Substring(0, 70);
            var name = DeviceBrand.PrinterPrefix + " " + safe;
            var names = new HashSet<string>(queues.Select(q => q.Name), StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(name)) return name;
            // Example: if the base name is taken and the port is "COM3:", the name becomes "<base>
            // (COM3)", then "<base> (COM3) 2", "<base> (COM3) 3" until free; comparison ignores
            // case.
            var root = name + " (" + System.Text.RegularExpressions.Regex.Replace(port ?? "", "[^A-Za-z0-9]", "") + ")";
            name = root;
            for (int n = 2; names.Contains(name); n++) name = root + " " + n;
            return name;
        }
        public static PrinterQueue OnPort(string port, IEnumerable<PrinterQueue> queues)
        { return queues.FirstOrDefault(q => (q.Port ?? "").Split(',').Any(p => string.Equals(p.Trim(), port, StringComparison.OrdinalIgnoreCase))); }
    }

    public static class DeviceSetup
    {
        public static DeviceReport Run(IDeviceBackend backend, Action<string> log)
        {
            var report = backend.Detect();
            foreach (var device in report.devices)
            {
                if (!device.CanCreateQueue) continue;
                try
                {
                    // The queue list is re-read for each device, so queues created for earlier
                    // devices are seen when naming and reusing.
                    var queues = backend.Queues();
                    var existing = QueueRules.OnPort(device.port, queues);
                    if (existing != null)
                    {
                        device.queueName = existing.Name; device.ready = true; device.status = "ready";
                        continue;
                    }
                    var name = QueueRules.Name(device.model, device.port, queues);
                    backend.CreateQueue(name, device.port);
                    // Confirmation needs an exact, case-sensitive match on both name and port.
                    var confirmed = backend.Queues().FirstOrDefault(q => q.Name == name && q.Port == device.port);
                    if (confirmed == null) throw new InvalidOperationException("Queue creation was not confirmed: " + name);
                    device.queueName = name; device.ready = true; device.status = "ready";
                    report.createdQueues.Add(name);
                    // Only the first newly created receipt queue is recorded; a reused queue never
                    // sets it.
                    if (device.role == "receipt_printer" && report.firstReceiptQueue.Length == 0)
                        report.firstReceiptQueue = name;
                    log("Created " + name + " on " + device.port);
                }
                catch (Exception error)
                {
                    // The error is stored on the device and in the report, and the remaining
                    // devices are still processed.
                    device.ready = false; device.status = "setup_failed"; device.error = error.Message;
                    report.errors.Add(device.model + ": " + error.Message);
                    log(device.model + ": " + error.Message);
                }
            }
            return report;
        }
    }

    public static class DeviceRoles
    {
        public static string ForPort(string port, Func<string, string> setting)
        {
            // Checks run in order, so a port configured for more than one role resolves to scale,
            // then display, then drawer; an empty port defaults to usb_serial.
            if (string.IsNullOrEmpty(port)) return "usb_serial";
            if (string.Equals(port, setting("scale_port"), StringComparison.OrdinalIgnoreCase)) return "scale";
            if (string.Equals(port, setting("cust_pole_port"), StringComparison.OrdinalIgnoreCase)) return "display";
            if (string.Equals(port, setting("drawer_port"), StringComparison.OrdinalIgnoreCase)) return "drawer";
            return "usb_serial";
        }
    }

    public static class NetworkDiscovery
    {
        public static List<string> LocalAddresses()
        {
            var result = new List<string>();
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Skips interfaces that are down, loopback or tunnel; only IPv4 unicast addresses
                // are kept.
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                foreach (var address in nic.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !System.Net.IPAddress.IsLoopback(address.Address)) result.Add(address.Address.ToString());
            }
            // Deduplicated and sorted as text.
            return result.Distinct().OrderBy(x => x).ToList();
        }
        public static IEnumerable<string> Hosts24(string localAddress)
        {
            System.Net.IPAddress ip;
            if (!System.Net.IPAddress.TryParse(localAddress, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                throw new ArgumentException("IPv4 address required.");
            var b = ip.GetAddressBytes();
            var prefix = b[0] + "." + b[1] + "." + b[2] + ".";
            for (int host = 1; host < 255; host++) if (host != b[3]) yield return prefix + host;
        }
        public static async Task<List<FoundDevice>> FindAsync(string localAddress, CancellationToken cancel)
        {
            // Only an address of a currently connected interface is accepted.
            if (!LocalAddresses().Contains(localAddress)) throw new ArgumentException("Select a connected local network.");
            var found = new List<FoundDevice>();
            // At most 24 probes run at once. found is locked because probes finish concurrently.
            // Cancellation throws from WaitAsync or Task.Run and surfaces through WhenAll.
            using (var workers = new SemaphoreSlim(24))
                await Task.WhenAll(Hosts24(localAddress).Select(async host => {
                    await workers.WaitAsync(cancel).ConfigureAwait(false);
                    try { if (await Task.Run(() => Probe(host, cancel), cancel).ConfigureAwait(false))
                        lock (found) found.Add(new FoundDevice { instanceId = "tcp://" + host + ":9100", port = host,
                            role = "network_printer", model = host, status = "network_candidate", transport = "network" }); }
                    finally { workers.Release(); }
                })).ConfigureAwait(false);
            return found.OrderBy(x => x.port).ToList();
        }
        static bool Probe(string host, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            using (var tcp = new System.Net.Sockets.TcpClient())
            {
                try
                {
                    var connect = tcp.BeginConnect(host, 9100, null, null);
                    using (connect.AsyncWaitHandle)
                    {
                        // A connect that does not finish within 200 ms counts as no device;
                        // disposing the client abandons the pending attempt.
                        if (!connect.AsyncWaitHandle.WaitOne(200)) return false;
                        tcp.EndConnect(connect);
                        return true;
                    }
                }
                catch (System.Net.Sockets.SocketException) { return false; }
                catch (ObjectDisposedException) { return false; }
            }
        }
    }

    public static class PrinterDriverInstall
    {
        /// <summary>
        /// A non-negative native result means success. A negative one is shown in hex, e.g. -1
        /// gives "package install 0xFFFFFFFF". Any native failure runs the fallback; null means
        /// success, otherwise both messages are returned.
        /// </summary>
        public static string Run(Func<int> native, Action fallback)
        {
            string failure;
            try
            {
                var result = native();
                if (result >= 0) return null;
                failure = "package install 0x" + result.ToString("X8");
            }
            catch (EntryPointNotFoundException error) { failure = error.Message; }
            catch (DllNotFoundException error) { failure = error.Message; }
            catch (Exception error) { failure = error.Message; }
            try { fallback(); return null; }
            catch (Exception error) { return failure + "; " + error.Message; }
        }
    }

    public sealed class AutoSetupGate
    {
        private readonly HashSet<string> tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The first call per key returns true; later calls pass only for a user action. Add still
        /// runs for user actions, so a manual run uses up the automatic attempt. A null key counts
        /// as "".
        /// </summary>
        public bool May(string key, bool userAction) { lock (tried) return tried.Add(key ?? "") || userAction; }
    }

    public sealed class SupportCommand
    {
        public string Action = "list", Queue = "";
        public bool Json, Quiet;
        /// <summary>
        /// Example: ["--test", "Front", "--json"] gives Action "test", Queue "Front", Json true.
        /// With no arguments the action is "list". A second action or a queue name starting with
        /// "--" throws.
        /// </summary>
        public static SupportCommand Parse(string[] args)
        {
            var c = new SupportCommand();
            bool action = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--json") c.Json = true; else if (a == "--quiet") c.Quiet = true;
                else if (a == "--list" || a == "--setup" || a == "--test")
                {
                    if (action) throw new ArgumentException("Choose --list, --setup, or --test <queue>.");
                    action = true; c.Action = a.Substring(2);
                    if (a == "--test") { if (++i >= args.Length || string.IsNullOrWhiteSpace(args[i]) || args[i].StartsWith("--")) throw new ArgumentException("--test requires a queue name."); c.Queue = args[i]; }
                }
                else throw new ArgumentException("Unknown option: " + a);
            }
            // --quiet is checked after the loop, so argument order does not matter.
            if (c.Quiet && c.Action != "setup") throw new ArgumentException("--quiet is only valid with --setup.");
            return c;
        }
    }
}
