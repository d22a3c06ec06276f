using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>The decisions behind "is my printer connected?": what the till has (the printer
    /// setting, the installed queues, the devices detection found) boiled down to one state, and
    /// when the panel should speak. No OS calls here: PrinterHelp gathers the facts.</summary>
    public static class PrinterPresence
    {
        /// <summary>A device as detection reported it.</summary>
        public sealed class Device
        {
            public string Role = "";
            public string Vendor = "";
            public string Model = "";
            /// <summary>The print queue it is installed as; "" for none.</summary>
            public string Queue = "";
            public bool Ready;
            /// <summary>Device setup can install a queue for it.</summary>
            public bool CanCreateQueue;
        }

        /// <summary>The till's printer situation.</summary>
        public sealed class State
        {
            /// <summary>"ready" (a real printer to print to), "installable" (a printer device
            /// setup can install), "unready" (a receipt printer is plugged in but cannot be set up
            /// here) or "none".</summary>
            public string Kind = "none";
            public bool IsReady { get { return Kind == "ready"; } }
            /// <summary>The queue to print to (ready only).</summary>
            public string Queue = "";
            /// <summary>The printer as the panel names it.</summary>
            public string Label = "";
            public string Model = "";
            /// <summary>What was seen (receipt printers and queues), to tell when something new arrived.</summary>
            public List<string> Seen = new List<string>();
        }

        static readonly Regex VirtualName = new Regex(
            "pdf|xps|onenote|fax|send to|print to|document writer|image writer|snagit|adobe|cutepdf|bullzip|nitro",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        static readonly Regex ReceiptName = new Regex(
            @"\b(pos|receipt|thermal|tm-?[a-z]?\d+|xp-?\d+|rp-?\d+|80\s?mm|58\s?mm)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Whether a queue only makes files or faxes (PDF, XPS, OneNote...): never a
        /// receipt printer.</summary>
        public static bool IsVirtual(string queue)
        {
            return !string.IsNullOrWhiteSpace(queue) && VirtualName.IsMatch(queue);
        }

        public static State Decide(string printerSetting, List<string> queues, List<Device> devices)
        {
            string chosen = (printerSetting ?? "").Trim();
            List<string> q = queues ?? new List<string>();
            List<Device> d = devices ?? new List<Device>();
            State s = new State();

            foreach (Device x in d)
                if (x != null && x.Role == "receipt_printer")
                    s.Seen.Add(("dev|" + x.Vendor + "|" + x.Model + "|" + x.Queue + "|" + x.Ready).ToLowerInvariant());
            foreach (string name in q) if (!IsVirtual(name)) s.Seen.Add(("queue|" + name).ToLowerInvariant());

            // 1. The printer the till is set to, installed and real.
            if (chosen.Length > 0 && !IsVirtual(chosen) && Has(q, chosen))
            {
                Device own = null;
                foreach (Device x in d) if (x != null && Same(x.Queue, chosen)) { own = x; break; }
                return Ready(s, chosen, own);
            }
            // 2. A receipt printer detection found, installed and ready.
            foreach (Device x in d)
                if (x != null && x.Role == "receipt_printer" && x.Ready && !Fmt.IsBlank(x.Queue) && (q.Count == 0 || Has(q, x.Queue)))
                    return Ready(s, x.Queue.Trim(), x);
            // 3. A receipt printer device setup can install.
            foreach (Device x in d)
                if (x != null && x.CanCreateQueue)
                {
                    s.Kind = "installable";
                    s.Model = x.Model ?? "";
                    s.Label = Name(x);
                    return s;
                }
            // 4. An installed queue that is a receipt printer by its name (or that device setup made).
            string prefix = "";
            try { prefix = BrandPack.PrinterPrefix ?? ""; } catch (Exception) { }
            foreach (string name in q)
                if (!IsVirtual(name) && (ReceiptName.IsMatch(name) || (prefix.Length > 0 && name.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))))
                    return Ready(s, name, null);
            // 5. A receipt printer is plugged in but is neither ready nor installable here.
            foreach (Device x in d)
                if (x != null && x.Role == "receipt_printer")
                {
                    s.Kind = "unready";
                    s.Model = x.Model ?? "";
                    s.Label = Name(x);
                    return s;
                }
            return s;
        }

        /// <summary>Whether the panel opens at start: on the first run, unless the clerk said
        /// there is no printer or a printer is ready (then it is adopted quietly).</summary>
        public static bool AskAtStart(bool firstRun, bool optedOut, State state)
        {
            if (!firstRun || optedOut) return false;
            return state == null || !state.IsReady;
        }

        /// <summary>Whether something was plugged in (or installed) since the last look.</summary>
        public static bool Arrived(State last, State now)
        {
            if (now == null) return false;
            if (last == null) return now.Kind != "none";
            foreach (string x in now.Seen) if (!last.Seen.Contains(x)) return true;
            return now.Kind != last.Kind && now.Kind != "none";
        }

        /// <summary>Whether a print error means there is no printer to print to (rather than a
        /// printer that failed): the till's own "no printer" text, a queue that does not exist,
        /// or Windows having no printers at all.</summary>
        public static bool IsNoPrinter(string message, string noPrinterText)
        {
            string m = (message ?? "").Trim();
            if (m.Length == 0) return false;
            if (!Fmt.IsBlank(noPrinterText) && m.IndexOf(noPrinterText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (m.StartsWith("Printer not found", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.IndexOf("No printers are installed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (m.IndexOf("Settings to access printer", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // OpenPrinter's ERROR_INVALID_PRINTER_NAME.
            if (m.StartsWith("OpenPrinter failed (1801)", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static State Ready(State s, string queue, Device d)
        {
            s.Kind = "ready";
            s.Queue = queue;
            s.Model = d == null ? "" : (d.Model ?? "");
            s.Label = d == null || Name(d).Length == 0 ? queue : Name(d);
            return s;
        }

        static string Name(Device d)
        {
            return ((d.Vendor ?? "") + " " + (d.Model ?? "")).Trim();
        }

        static bool Has(List<string> list, string name)
        {
            foreach (string x in list) if (Same(x, name)) return true;
            return false;
        }

        static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
