using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SolsaTec.Devices
{
    /// <summary>
    /// Finds Bluetooth receipt printers.
    ///
    /// Paired devices come from the adapter's own records. With `nearby` an inquiry also finds the
    /// unpaired devices in radio range; of all of them, those whose class or name says printer are
    /// reported and the rest are only counted.
    ///
    /// A missing adapter answers as zero devices exactly as an empty neighbourhood does, so whether
    /// there is one is asked separately (BluetoothFindFirstRadio).
    /// </summary>
    public static class BluetoothFinder
    {
        /// <summary>
        /// Outcome of one search: the printers found, how many other devices were seen, and why the
        /// search stopped short when it did.
        /// </summary>
        public sealed class Result
        {
            public List<FoundDevice> Printers = new List<FoundDevice>();
            public int Others;
            /// <summary>
            /// Set to "none" only when no device was seen at all; finding devices that are not
            /// printers still leaves "ok".
            /// </summary>
            public string State = "ok";   // ok | no_adapter | none | failed
            public string Error = "";
        }

        public static Result Find(bool nearby)
        {
            Result r = new Result();
            try
            {
                if (!HasRadio()) { r.State = "no_adapter"; return r; }

                // Bonded ones first so the record's full name survives; an inquiry then adds the
                // rest in range, whose advertised name may be all there is to work with.
                Dictionary<string, Seen> seen = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
                Enumerate(seen, false);
                if (nearby) Enumerate(seen, true);

                Dictionary<string, string> ports = BluetoothPorts();
                List<PrinterQueue> queues = WindowsSpooler.Queues();

                // Keyed by MAC, so a device that turns up in both passes is merged into one entry
                // and reported once.
                foreach (Seen d in seen.Values.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    string port;
                    // The keys hold upper-case hex, which matches Enumerate's "X12" form; the
                    // comparer also ignores case.
                    ports.TryGetValue(d.Mac, out port);
                    port = port ?? "";

                    // Everything else in radio range — headphones, tags, watches — is counted and
                    // never reported.
                    if (!LooksLikePrinter(d.Name, d.Cod, port.Length > 0)) { r.Others++; continue; }

                    FoundDevice f = new FoundDevice
                    {
                        instanceId = "bth://" + d.Mac,
                        transport  = "bluetooth",
                        role       = "receipt_printer",
                        model      = d.Name,
                        port       = port,
                        printerClass = true,
                        known      = false
                    };
                    if (!d.Paired)
                    {
                        // A printer that was never paired cannot be used until someone pairs it.
                        f.status = "bt_not_paired";
                    }
                    else if (port.Length == 0)
                    {
                        // A paired printer with no Bluetooth COM port in WMI has nothing to print
                        // through yet.
                        f.status = "bt_no_port";
                    }
                    else
                    {
                        // A queue is matched on the COM port only, so it still matches if the
                        // printer's name changes.
                        PrinterQueue q = QueueRules.OnPort(port, queues);
                        if (q != null)
                        { f.queueName = q.Name; f.ready = true; f.status = "bt_ready"; }
                        else
                        { f.status = "bt_needs_queue"; }
                    }
                    r.Printers.Add(f);
                }

                // Tests the whole seen set and not Printers, so "none" means the radio saw
                // nothing, not that no printer was among what it saw.
                if (seen.Count == 0) r.State = "none";
            }
            catch (Exception ex) { r.State = "failed"; r.Error = ex.Message; }
            return r;
        }

        static bool HasRadio()
        {
            FIND_RADIO_PARAMS p = new FIND_RADIO_PARAMS();
            p.dwSize = (uint)Marshal.SizeOf(typeof(FIND_RADIO_PARAMS));
            IntPtr h;
            // Only answers whether an adapter is present; both handles it opens are closed again
            // at once.
            IntPtr found = BluetoothFindFirstRadio(ref p, out h);
            if (found == IntPtr.Zero) return false;
            if (h != IntPtr.Zero) CloseHandle(h);
            BluetoothFindRadioClose(found);
            return true;
        }

        sealed class Seen
        {
            public string Name, Mac;
            public uint   Cod;
            public bool   Paired, Connected;
        }

        static void Enumerate(Dictionary<string, Seen> into, bool inquiry)
        {
            SEARCH_PARAMS sp = new SEARCH_PARAMS();
            sp.dwSize = (uint)Marshal.SizeOf(typeof(SEARCH_PARAMS));
            sp.fReturnAuthenticated = 1;
            sp.fReturnRemembered    = 1;
            sp.fReturnConnected     = 1;
            sp.fReturnUnknown       = inquiry ? 1 : 0;
            sp.fIssueInquiry        = inquiry ? 1 : 0;
            // Four units, roughly 5.1 s of inquiry, added to the call only when an inquiry is
            // issued.
            sp.cTimeoutMultiplier   = 4;   // an inquiry is 1.28 s a unit

            DEVICE_INFO info = new DEVICE_INFO();
            info.dwSize = (uint)Marshal.SizeOf(typeof(DEVICE_INFO));

            IntPtr h = BluetoothFindFirstDevice(ref sp, ref info);
            if (h == IntPtr.Zero) return;
            try
            {
                do
                {
                    // Masked to the low 48 bits, the size of a Bluetooth address, so "X12" always
                    // gives exactly twelve digits.
                    string mac = (info.Address & 0xFFFFFFFFFFFFul).ToString("X12");
                    Seen d;
                    if (!into.TryGetValue(mac, out d)) { d = new Seen { Mac = mac }; into[mac] = d; }

                    // An inquiry can come back with no name where the pairing record has one — keep the best.
                    if (!string.IsNullOrEmpty(info.szName)) d.Name = info.szName;
                    if (string.IsNullOrEmpty(d.Name)) d.Name = mac;   // just not to be blank in a report

                    // The last pass to see a device sets its class, so with an inquiry the value
                    // it reports wins.
                    d.Cod       = info.ulClassofDevice;
                    // Flags are OR-ed across the passes, so an inquiry that reports a bonded
                    // device as unknown cannot clear Paired.
                    d.Paired   |= info.fAuthenticated != 0 || info.fRemembered != 0;
                    d.Connected |= info.fConnected != 0;
                    // dwSize is set again before each next call, which needs it to describe the
                    // struct.
                    info.dwSize = (uint)Marshal.SizeOf(typeof(DEVICE_INFO));
                } while (BluetoothFindNextDevice(h, ref info));
            }
            finally { BluetoothFindDeviceClose(h); }
        }

        /// <summary>
        /// Bluetooth MAC -> COM port, read from the friendly names of the present Bluetooth devices
        /// in WMI. A port whose device ID carries no address (all zeros) belongs to the host adapter
        /// and is never listed.
        /// </summary>
        static Dictionary<string, string> BluetoothPorts()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher(
                    "SELECT Name,PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'BTHENUM%' AND Present = TRUE"))
                using (System.Management.ManagementObjectCollection all = s.Get())
                    foreach (System.Management.ManagementObject o in all)
                        using (o)
                {
                    string pnp  = Convert.ToString(o["PNPDeviceID"]) ?? "";
                    Match  com  = Regex.Match(Convert.ToString(o["Name"]) ?? "", @"\((COM\d+)\)", RegexOptions.IgnoreCase);
                    // The trailing 12 hex digits of ...BTHENUM\{service}_VID..&PID...\a&MAC_C0000000
                    // are the address; anything not ending in _C<something> is a service or a host,
                    // not a device, and has no MAC to match against.
                    Match  mac  = Regex.Match(pnp, @"&([0-9A-Fa-f]{12})_C[0-9A-Fa-f]{8}$");
                    if (!com.Success || !mac.Success) continue;
                    // An all-zero address belongs to the local adapter's own services.
                    if (mac.Groups[1].Value == "000000000000") continue;   // the host adapter itself
                    // Upper-cased so keys match the "X12" MACs whatever case WMI used.
                    map[mac.Groups[1].Value.ToUpperInvariant()] = com.Groups[1].Value.ToUpperInvariant();
                }
            }
            catch (Exception) { /* WMI busy or without Bluetooth — the name test still answers the main question */ }
            return map;
        }

        /// <summary>
        /// A printer by its class of device (major class imaging with the printing bit set), or
        /// else by a name that says printer.
        /// </summary>
        internal static bool LooksLikePrinter(string name, uint cod, bool hasSerialPort)
        {
            // Major device class sits in bits 8 to 12; 6 is imaging, and bit 7 of the minor field
            // marks a printer.
            if (((cod >> 8) & 0x1Fu) == 6u && ((cod & 0x80u) != 0u))
                return true;   // major = imaging, printing bit

            // Falls back to the name only when the class gives no printer, so a printer that
            // advertises a wrong class is still caught by its name.
            return !string.IsNullOrEmpty(name) && PrinterName.IsMatch(name);
        }

        static readonly Regex PrinterName = new Regex(
            @"printer|receipt|thermal|\bpos\b|pos[-_ ]?\d|rpp|mpt|mtp|\bpt[-_ ]?\d|\bbt[-_ ]?\d|zj[-_ ]?\d" +
            @"|hoin|goojprt|xprinter|\bxp[-_ ]|\btm[-_ ]|bixolon|citizen|munbyn|sunmi|rongta|sewoo|epson|\bstar\b|\bsp\d{3}|\brw\d|\bpr\d{2}",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // ----- Win32 ----------------------------------------------------------

        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern IntPtr BluetoothFindFirstDevice(ref SEARCH_PARAMS p, ref DEVICE_INFO info);
        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindNextDevice(IntPtr h, ref DEVICE_INFO info);
        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindDeviceClose(IntPtr h);
        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern IntPtr BluetoothFindFirstRadio(ref FIND_RADIO_PARAMS p, out IntPtr hRadio);
        [DllImport("bthprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindRadioClose(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);

        [StructLayout(LayoutKind.Sequential)]
        struct SYSTEMTIME { public ushort year, month, dayOfWeek, day, hour, minute, second, ms; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVICE_INFO
        {
            public uint dwSize;
            /// <summary>
            /// The 64-bit address holds the 48-bit MAC in its low bits.
            /// </summary>
            public ulong Address;
            public uint ulClassofDevice;
            public int fConnected, fRemembered, fAuthenticated;
            public SYSTEMTIME stLastSeen, stLastUsed;
            /// <summary>
            /// 248 UTF-16 characters, the size of the Win32 name buffer; this sets the struct size
            /// sent as dwSize.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SEARCH_PARAMS
        {
            public uint dwSize;
            public int fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
            /// <summary>
            /// One byte, as in the Win32 struct; larger values would not fit.
            /// </summary>
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct FIND_RADIO_PARAMS { public uint dwSize; }
    }
}
