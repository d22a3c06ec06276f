/*
 * Validates a JSON table of device definitions and indexes them by USB vendor and product ID, so
 * that a device instance ID can be mapped to a definition. Definitions come from an embedded
 * resource or a string. Any bad entry rejects the whole table. Entries that share an ID are merged
 * into one generic definition, but only when their role and driver agree. The file also maps
 * scanner flags to a status, picks the data directory from marker files, and writes the setup
 * report through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace SolsaTec.Devices
{
    public sealed class DeviceCatalog
    {
        /// <summary>
        /// Keyed by "vid:pid" as written in the table and compared case-insensitively, so upper-
        /// and lower-case hex meet on the same slot.
        /// </summary>
        private readonly Dictionary<string, DeviceDefinition> entries;
        /// <summary>
        /// Every validated entry, including identity-less ones that never reach the index.
        /// </summary>
        private readonly List<DeviceDefinition> all;

        public IEnumerable<DeviceDefinition> Entries { get { return all; } }

        private DeviceCatalog(IEnumerable<DeviceDefinition> definitions)
        {
            entries = new Dictionary<string, DeviceDefinition>(StringComparer.OrdinalIgnoreCase);
            all = new List<DeviceDefinition>();
            foreach (var entry in definitions)
            {
                // One failing field throws for the whole table; no partial catalog is built.
                if (entry == null || string.IsNullOrWhiteSpace(entry.model) || string.IsNullOrWhiteSpace(entry.vendor) ||
                    string.IsNullOrWhiteSpace(entry.source) || string.IsNullOrWhiteSpace(entry.verified) ||
                    !new[] { "receipt_printer", "label_printer", "usb_serial", "display", "scale", "scanner", "drawer" }.Contains(entry.role) ||
                    !new[] { "generic_text", "inbox_serial", "ch341", "none" }.Contains(entry.driver) ||
                    !new[] { "high", "low", "unverified" }.Contains(entry.confidence))
                    throw new InvalidDataException("Invalid or unverified device-table entry.");
                // Added before the identity checks, so entries skipped below still appear in
                // Entries.
                all.Add(entry);
                // A kick-driven drawer must have no VID/PID and no auto setup. It then passes only
                // if its confidence is "unverified": otherwise it falls through to the hex check
                // with empty IDs and throws.
                if (entry.connection == "printer_kick" && (entry.role != "drawer" || entry.vid != null ||
                    entry.pid != null || entry.autoSetup))
                    throw new InvalidDataException("A printer-driven drawer has no independent USB identity.");
                // Only unverified entries without any IDs or auto setup may skip indexing; every
                // other entry must carry both IDs.
                if (entry.vid == null && entry.pid == null && !entry.autoSetup && entry.confidence == "unverified")
                    continue;
                if (!Regex.IsMatch(entry.vid ?? "", "^[0-9A-Fa-f]{4}$") || !Regex.IsMatch(entry.pid ?? "", "^[0-9A-Fa-f]{4}$"))
                    throw new InvalidDataException("USB IDs require four hex digits.");
                // Auto setup is allowed only for high-confidence generic_text receipt or label
                // printers.
                if (entry.autoSetup && (entry.confidence != "high" || entry.driver != "generic_text" ||
                    (entry.role != "receipt_printer" && entry.role != "label_printer")))
                    throw new InvalidDataException("Automatic setup requires a high-confidence printer identity.");
                var id = entry.vid + ":" + entry.pid;
                if (entries.ContainsKey(id))
                {
                    var other = entries[id];
                    if (other.role != entry.role || other.driver != entry.driver)
                        throw new InvalidDataException("Conflicting roles for shared USB ID: " + id);
                    // Example: two receipt_printer entries with key "1a2b:3c4d" and different
                    // vendors merge to vendor "USB" and model "USB receipt printer (1A2B:3C4D)".
                    // The sources are joined by a newline, confidence is high if either entry is
                    // high, and the flags are ORed. The verified value and driverUrl come from the
                    // later entry.
                    entries[id] = new DeviceDefinition
                    {
                        vid = entry.vid, pid = entry.pid,
                        vendor = other.vendor == entry.vendor ? entry.vendor : "USB",
                        model = "USB " + entry.role.Replace('_', ' ') + " (" + id.ToUpperInvariant() + ")",
                        role = entry.role, driver = entry.driver, source = other.source + "\n" + entry.source,
                        verified = entry.verified, confidence = other.confidence == "high" || entry.confidence == "high" ? "high" : "low",
                        autoSetup = other.autoSetup || entry.autoSetup, driverUrl = entry.driverUrl,
                        matchPrinterClassOnly = other.matchPrinterClassOnly || entry.matchPrinterClassOnly
                    };
                }
                else entries.Add(id, entry);
            }
        }
        public static DeviceCatalog Parse(string json) { return new DeviceCatalog(DeviceJson.Read<List<DeviceDefinition>>(json)); }
        public static DeviceCatalog Load()
        {
            // If the resource name is not found, the stream is null and the StreamReader
            // constructor throws.
            using (var stream = typeof(DeviceCatalog).Assembly.GetManifestResourceStream("SolsaTec.Devices.devices.json"))
            using (var reader = new StreamReader(stream)) return Parse(reader.ReadToEnd());
        }
        public static string UsbId(string instanceId)
        {
            // Example: "USB\VID_1A2B&PID_3C4D\XYZ" gives "1A2B:3C4D". The lookahead rejects a
            // longer PID such as "PID_3C4D5", and non-USB IDs give "", which matches no key.
            var m = Regex.Match(instanceId ?? "", @"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?=&|\\|$)", RegexOptions.IgnoreCase);
            return m.Success ? (m.Groups[1].Value + ":" + m.Groups[2].Value).ToUpperInvariant() : "";
        }
        public DeviceDefinition Match(string instanceId)
        {
            DeviceDefinition d;
            return entries.TryGetValue(UsbId(instanceId), out d) ? d : null;
        }
        public DeviceDefinition Match(string instanceId, bool printerClass)
        {
            var d = Match(instanceId);
            // Entries flagged matchPrinterClassOnly are returned only when the caller reports a
            // printer-class device.
            return d != null && d.matchPrinterClassOnly && !printerClass ? null : d;
        }
    }

    public static class ScannerStatus
    {
        /// <summary>
        /// A device error outranks the keyboard class check.
        /// </summary>
        public static string Resolve(bool keyboardClass, bool deviceError)
        { return deviceError ? "needs_driver" : (keyboardClass ? "keyboard_ready" : "scanner_mode"); }
    }

    public static class DeviceFiles
    {
        public const string ResultName = "device-setup.json";
        /// <summary>
        /// A portable data folder wins if it holds settings.txt or .here. Otherwise
        /// devices-installed.txt beside the app selects the shared per-machine folder, and the
        /// local folder is the fallback.
        /// </summary>
        public static string DataDirectory(string appDirectory)
        {
            var local = Path.Combine(appDirectory, "data");
            if (File.Exists(Path.Combine(local, "settings.txt")) || File.Exists(Path.Combine(local, ".here"))) return local;
            return File.Exists(Path.Combine(appDirectory, "devices-installed.txt"))
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DeviceBrand.DataFolder, "data")
                : local;
        }
        public static void WriteReport(string directory, DeviceReport report)
        {
            Directory.CreateDirectory(directory);
            // The temp file sits in the same directory, so the replace or move stays on one volume
            // and readers see either the old report or the new one.
            string path = Path.Combine(directory, ResultName), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, DeviceJson.Write(report), new UTF8Encoding(false));
                // After a successful move or replace the temp file is gone; if writing or
                // replacing fails, the finally block deletes it.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
