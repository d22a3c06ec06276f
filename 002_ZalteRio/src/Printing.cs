/*
 * Finds and checks receipt printer queues, labels COM ports for pickers, and sends raw byte
 * streams straight to a Windows print queue. Printers reads the installed queues through
 * PrinterSettings and asks WMI's Win32_Printer whether one is offline. Resolve takes the saved
 * "printer" setting, falls back to the Windows default, and throws when neither exists. ComPorts
 * merges SerialPort names with WMI Plug and Play names, so a port seen both ways keeps the richer
 * label. RawPrinter wraps the winspool sequence of open, start document, start page, write, end
 * page, end document and close, with each closing step in a finally so handles are released when a
 * write throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using SolsaTec.Devices;

namespace ZalteRio
{
    // ---------------------------------------------------------------
    // Printer source of truth — Windows print queues.
    // Priority: saved Setting "printer" → Windows default queue.
    // ---------------------------------------------------------------
    public static class Printers
    {
        /// <summary>All installed print queues.</summary>
        public static List<string> Installed()
        {
            List<string> list = new List<string>();
            // An enumeration failure is logged and returns whatever was collected so far, possibly
            // nothing, instead of throwing.
            try { foreach (String p in PrinterSettings.InstalledPrinters) list.Add(p); }
            catch (Exception ex) { Store.Log(ex); }
            return list;
        }

        /// <summary>The Windows default queue.</summary>
        public static String Default()
        {
            try
            {
                PrinterSettings ps = new PrinterSettings();
                // A fresh PrinterSettings points at the default printer; IsValid is false when
                // there is none, which gives the empty string Resolve tests for.
                return ps.IsValid ? ps.PrinterName : "";
            }
            catch { return ""; }
        }

        /// <summary>"online" / "offline" / "missing" for a queue.</summary>
        public static String StateOf(String queue)
        {
            // Blank names and names missing from the installed list, compared without case, come
            // back as "missing" before any WMI query is made.
            if (String.IsNullOrWhiteSpace(queue)) return "missing";
            bool known = false;
            foreach (String p in Installed())
                if (String.Equals(p, queue, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
            if (!known) return "missing";
            try
            {
                // The name goes inside a WQL string literal, so backslashes and single quotes are
                // escaped; a share name such as \\host\till is doubled to \\\\host\\till.
                String q = queue.Replace("\\", "\\\\").Replace("'", "\\'");
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT WorkOffline, PrinterStatus FROM Win32_Printer WHERE Name = '" + q + "'"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        object off = o["WorkOffline"]; // true = "use printer offline"
                        object st  = o["PrinterStatus"]; // 7 = Offline
                        // Either flag on any matching row is enough to report "offline".
                        if (off is bool && (bool)off) return "offline";
                        if (st != null && Convert.ToInt32(st) == 7) return "offline";
                    }
                }
            }
            catch (Exception ex) { Store.Log("printer state: " + ex.Message); }
            // An installed queue counts as online when WMI returns no row, shows neither flag, or
            // throws.
            return "online";
        }

        /// <summary>What Windows sees, in the shop's own language.</summary>
        public static String Sees(String chosenQueue, DeviceReport report)
        {
            // A chosen queue always wins: its state is reported even when it is missing, and the
            // device report is not consulted.
            if (!String.IsNullOrWhiteSpace(chosenQueue))
            {
                String state = StateOf(chosenQueue);
                return L.T(state == "online" ? "prn_sees_online" : state == "offline" ? "prn_sees_offline" : "prn_sees_missing", chosenQueue);
            }

            List<String> receipt = new List<String>();
            if (report != null)
                foreach (FoundDevice d in report.devices)
                    if (d.role == "receipt_printer")
                        receipt.Add((d.vendor + " " + d.model).Trim().Length > 0 ? (d.vendor + " " + d.model).Trim() : L.T("devices_role_receipt_printer"));

            if (receipt.Count > 0) return L.T("prn_sees_usb", String.Join(", ", receipt.ToArray()));
            return L.T("prn_sees_none");
        }

        public static String Resolve()
        {
            // The saved setting is trimmed, so a value of spaces falls through to the Windows
            // default.
            String chosen = Store.Settings.Get("printer", "").Trim();
            if (chosen.Length == 0) chosen = Default();
            if (chosen.Length == 0) throw new Exception(L.T("no_printer"));
            return chosen;
        }
    }

    /// <summary>COM ports Windows currently has — for the serial and customer-display pickers.</summary>
    public static class ComPorts
    {
        public static List<KeyValuePair<string, string>> List()
        {
            Dictionary<string, string> byPort = new Dictionary<string, string>();
            // Each port first maps to its own name, so ports that WMI does not describe still
            // appear with a plain label.
            try { foreach (String p in SerialPort.GetPortNames()) byPort[p] = p; }
            catch (Exception ex) { Store.Log(ex); }

            try
            {
                DeviceCatalog catalog = DeviceCatalog.Load();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                           "SELECT Name,PNPDeviceID FROM Win32_PnPEntity WHERE Present = TRUE AND Name LIKE '%(COM%'"))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        String name = o["Name"] as String;
                        if (name == null) continue;
                        // The port is taken from the bracketed part of the device name, as in "USB
                        // Serial Device (COM3)"; names without that pattern are skipped.
                        Match m = Regex.Match(name, "\\((COM\\d+)\\)");
                        if (!m.Success) continue;
                        String port = m.Groups[1].Value;
                        DeviceDefinition match = catalog.Match(o["PNPDeviceID"] as String);
                        // A WMI label replaces the plain one and is built from the role assigned
                        // to the port, the catalog model when the PNP ID matches (otherwise the
                        // raw WMI name), and the port itself.
                        byPort[port] = L.T("devices_port_label", L.T("devices_role_" + DeviceIntegration.AssignedRole(port)), match == null ? name : match.model, port);
                    }
                }
            }
            catch (Exception ex) { Store.Log("WMI port names: " + ex.Message); }

            List<String> ports = new List<String>(byPort.Keys);
            ports.Sort(delegate(String a, String b)
            {
                // Ports are ordered by the number after "COM", so COM9 comes before COM10; a
                // suffix that does not parse counts as 0 and sorts first.
                int ai, bi; int.TryParse(a.Substring(3), out ai); int.TryParse(b.Substring(3), out bi); return ai.CompareTo(bi);
            });

            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            foreach (String p in ports) list.Add(new KeyValuePair<string, string>(p, byPort[p]));
            return list;
        }
    }

    // ---------------------------------------------------------------
    // Raw spool output — Winspool calls, so the printer gets exactly
    // the bytes we build (drawer pulse included).
    // ---------------------------------------------------------------
    public static class RawPrinter
    {
        /// <summary>
        /// Sequential Unicode layout matches the Win32 DOC_INFO_1W structure; pOutputFile stays
        /// null so the job goes to the printer rather than a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFOW
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }

        /// <summary>
        /// ExactSpelling with the explicit W entry points binds the Unicode functions directly,
        /// matching the LPWStr strings passed in.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW", SetLastError = true, ExactSpelling = true)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "StartDocPrinterW", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOW di);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>Sends with the default DocName.</summary>
        public static void Send(string printerName, byte[] bytes)
        {
            Send(printerName, bytes, BrandPack.PrinterPrefix + " raw");
        }

        /// <summary>
        /// Send raw bytes to a print queue, labelling the spool job by purpose (receipt / kitchen /
        /// test). Windows shows this DocName on the queue, so the shopkeeper can tell jobs apart.
        /// </summary>
        public static void Send(string printerName, byte[] bytes, string docName)
        {
            IntPtr h;
            if (!OpenPrinter(printerName, out h, IntPtr.Zero))
                throw new Exception("OpenPrinter failed (" + Marshal.GetLastWin32Error() + ") for '" + printerName + "'");
            try
            {
                DOCINFOW di = new DOCINFOW();
                // A null or empty docName falls back to the same default label the short overload
                // uses.
                di.pDocName = string.IsNullOrEmpty(docName) ? BrandPack.PrinterPrefix + " raw" : docName;
                // The "RAW" data type makes the spooler pass the bytes through untouched, so
                // printer control codes reach the device as built.
                di.pDataType = "RAW";
                if (!StartDocPrinter(h, 1, di))
                    throw new Exception("StartDocPrinter failed (" + Marshal.GetLastWin32Error() + ")");
                try
                {
                    // The page bracket encloses the single write; EndPagePrinter is skipped when
                    // the write throws, but EndDocPrinter still runs.
                    StartPagePrinter(h);
                    // WritePrinter takes a pointer, so the managed array is copied into CoTaskMem,
                    // which the finally frees even when the write fails.
                    IntPtr unmanagedBytes = Marshal.AllocCoTaskMem(bytes.Length);
                    try
                    {
                        Marshal.Copy(bytes, 0, unmanagedBytes, bytes.Length);
                        int written;
                        if (!WritePrinter(h, unmanagedBytes, bytes.Length, out written))
                            throw new Exception("WritePrinter failed (" + Marshal.GetLastWin32Error() + ")");
                    }
                    finally { Marshal.FreeCoTaskMem(unmanagedBytes); }
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        public static void TestPage(string printerName)
        {
            List<byte> b = new List<byte>();
            // ESC @ resets the printer so earlier modes do not carry into the test.
            b.AddRange(new byte[] { 27, 64 });              // init
            // ESC a 1 centres the following lines.
            b.AddRange(new byte[] { 27, 97, 1 });           // center
            b.AddRange(Encoding.ASCII.GetBytes(BrandPack.Name + " RAW TEST\n"));
            // The timestamp uses a fixed pattern and the invariant format, so it reads the same in
            // every shop language; ASCII encoding turns any non-ASCII character into '?'.
            b.AddRange(Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv) + "\n"));
            b.AddRange(Encoding.ASCII.GetBytes("If you can read this, raw ESC/POS works.\n\n\n\n"));
            // GS V with mode 66 feeds the paper by the given amount, here 0, before the cut.
            b.AddRange(new byte[] { 29, 86, 66, 0 });       // partial cut
            Send(printerName, b.ToArray());
        }
    }
}
