using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SolsaTec.Devices
{
    /// <summary>
    /// The artwork the shopkeeper sees, and the rule that puts every device onto it.
    ///
    /// A device gets its own product picture when one is embedded in this assembly; otherwise it
    /// gets the picture of its family — receipt printer, scanner, drawer, scale and so on.
    /// </summary>
    public static class DeviceArt
    {
        // Keys are vendor-model slugs for exact photos; everything else is a family.
        public const string ReceiptPrinter     = "generic-receipt-printer";
        public const string ReceiptPrinter58   = "generic-receipt-printer-58";
        public const string ReceiptPrinterRear = "generic-receipt-printer-rear";
        public const string LabelPrinter       = "generic-label-printer";
        public const string KitchenPrinter     = "generic-kitchen-printer";
        public const string ScannerHandheld    = "generic-scanner-handheld";
        public const string ScannerStand       = "generic-scanner-stand";
        public const string DrawerClosed       = "generic-drawer-closed";
        public const string DrawerOpen         = "generic-drawer-open";
        public const string UsbSerial          = "generic-usb-serial";
        public const string ScaleSerial        = "generic-scale-serial";
        public const string ScaleLabel         = "generic-scale-label";
        public const string PoleDisplay        = "generic-pole-display";
        public const string CustomerMonitor    = "generic-customer-monitor";
        public const string AllInOne           = "generic-all-in-one";
        public const string CardTerminal       = "generic-card-terminal";
        public const string UsbDrive           = "generic-usb-drive";
        public const string LanRouter          = "generic-lan-router";
        public const string Unknown            = "generic-unknown";

        private const string Prefix = "SolsaTec.Devices.art.";

        static Dictionary<string, string> _files;
        static readonly object Gate = new object();

        // Every embedded PNG is a key; aliases.tsv adds alternative names for the same file.
        // Read once.
        static Dictionary<string, string> Files
        {
            get
            {
                // Locked so two threads cannot build the table at once; the first caller builds it
                // and all later callers reuse the result.
                lock (Gate)
                {
                    if (_files != null) return _files;
                    var d = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (string n in typeof(DeviceArt).Assembly.GetManifestResourceNames())
                        if (n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(".png", StringComparison.Ordinal))
                        {
                            // Drops the prefix and the 4 characters of ".png":
                            // "SolsaTec.Devices.art.x.png" becomes "x".
                            string name = n.Substring(Prefix.Length, n.Length - Prefix.Length - 4);
                            d[name] = name;
                        }
                    using (var s = typeof(DeviceArt).Assembly.GetManifestResourceStream("SolsaTec.Devices.art.aliases.tsv"))
                    {
                        if (s != null) using (var r = new StreamReader(s, Encoding.UTF8))
                        {
                            string line;
                            while ((line = r.ReadLine()) != null)
                            {
                                var p = line.Split('\t');
                                // An alias is kept only when it points at an embedded file, so a
                                // stale alias line is ignored; a later line overwrites an earlier
                                // one with the same alias.
                                if (p.Length == 2 && d.ContainsKey(p[1].Trim())) d[p[0].Trim()] = p[1].Trim();
                            }
                        }
                    }
                    return _files = d;
                }
            }
        }

        // Ordinal, so the order is the same on every machine.
        public static IEnumerable<string> Keys { get { return Files.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); } }

        /// <summary>Files a bundle actually carries (two keys may share one picture).</summary>
        public static IEnumerable<string> StoredFiles
        { get { return Files.Values.Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList(); } }
        public static bool     Has(string key) { return key != null && Files.ContainsKey(key); }
        public static string   FileFor(string key) { string f; return key != null && Files.TryGetValue(key, out f) ? f : ""; }

        /// <summary>The PNG's bytes, or null when the key has no picture.</summary>
        public static Stream Open(string key)
        { string f = FileFor(key); return f.Length == 0 ? null : typeof(DeviceArt).Assembly.GetManifestResourceStream(Prefix + f + ".png"); }

        /// <summary>Lower-case a-z0-9 and single hyphens — but never leading or trailing, which would break URLs made from it.</summary>
        public static string Slug(string vendor, string model)
        {
            // "Star Micronics" + "TSP-100" gives "star-micronics-tsp-100", and runs of other
            // characters collapse into one hyphen.
            return Regex.Replace((vendor + "-" + model).ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        }

        // ----- the family rule ------------------------------------------------

        /// <summary>
        /// The family picture for a role. The hint — a model name or notes — tells 58 mm receipt
        /// printers from 80 mm ones, stand scanners from handheld ones, label scales from serial
        /// ones and customer monitors from pole displays.
        /// </summary>
        public static string Family(string role, string hint)
        {
            string h = (hint ?? "").ToUpperInvariant();
            switch (role ?? "")
            {
                // Matches 58 on its own or as "58MM", but not inside a longer number: "POS-58" and
                // "58MM" match, "5890" does not.
                case "receipt_printer": return Regex.IsMatch(h, @"(^|[^0-9])58([^0-9]|MM|$)") ? ReceiptPrinter58 : ReceiptPrinter;
                case "label_printer":   return LabelPrinter;
                case "kitchen_printer": return KitchenPrinter;
                case "network_printer": return ReceiptPrinterRear;   // a network printer is bought as a receipt printer first
                case "scanner":         return Regex.IsMatch(h, @"PRESENTATION|COUNTERTOP|ON A STAND|STAND-MOUNTED|OMNIDIRECTIONAL") ? ScannerStand : ScannerHandheld;
                case "hid":             return ScannerHandheld;   // a keyboard-class device that is not confirmed reading is most often this
                case "drawer":          return DrawerClosed;
                case "usb_serial":      return UsbSerial;
                case "scale":           return Regex.IsMatch(h, @"LABEL") ? ScaleLabel : ScaleSerial;
                case "display":         return Regex.IsMatch(h, @"MONITOR|SCREEN|HDMI") ? CustomerMonitor : PoleDisplay;
                case "card_terminal":   return CardTerminal;
                // Storage has no artwork and must not pretend to be a receipt printer.
                default:                return Unknown;
            }
        }

        /// <summary>The picture a device gets: its own if one is bundled, else its family.</summary>
        public static string For(DeviceDefinition d)
        {
            if (d == null) return Unknown;
            string k = Slug(d.vendor, d.model);
            // The notes are added to the model so that a word such as "stand" or "label" in the
            // notes can still choose the family picture.
            return Has(k) ? k : Family(d.role, d.model + " " + d.notes);
        }

        /// <summary>
        /// Same rule for a live device, including one never seen before. A USB serial adapter says
        /// nothing about what is on the end of it, so once a scale, display or drawer is assigned to
        /// it, it gets that family's picture.
        /// </summary>
        public static string For(FoundDevice d, string assignedRole)
        {
            if (d == null) return Unknown;
            if (d.role == "usb_serial")
            {
                // For other assigned roles the adapter keeps the generic USB serial picture.
                if (assignedRole == "scale" || assignedRole == "display" || assignedRole == "drawer")
                    return Family(assignedRole, "");
            }
            // Only catalogued devices try a product photo; an unknown one's vendor and model may
            // be guesses.
            if (d.known)
            {
                string k = Slug(d.vendor, d.model);
                if (Has(k)) return k;
            }
            return Family(d.role, d.model);
        }

        // ----- matching a queue name to a catalogued model --------------------

        /// <summary>
        /// The distinctive parts of a model name, normalised for comparison against a Windows queue
        /// name: every alternative (split at '/', ',' and parentheses), or each of its words, that
        /// has at least four characters with both a letter and a digit. Ordered as written.
        /// </summary>
        public static string[] MatchKeys(string model)
        {
            var keys = new List<string>();
            foreach (string alternative in (model ?? "").Split(new[] { '/', ',', '(', ')' }))
            {
                string part = alternative.Trim();
                if (part.Length == 0) continue;
                // A catalogue entry's words are often the maker's marketing, and qualify the model
                // rather than name it: "mP-300 POS Printer" would never match as a whole. So each
                // word stands on its own.
                var toks = part.Contains(" ") ? part.Split(' ') : new[] { part };
                foreach (string t in toks)
                {
                    string norm = Normalize(t);
                    // Four or more characters with both a letter and a digit: "MP300" stays, "POS"
                    // and "2024"-style pure numbers do not; repeats are kept once.
                    if (norm.Length >= 4 && Regex.IsMatch(norm, "[A-Z]") && Regex.IsMatch(norm, "[0-9]") && !keys.Contains(norm)) keys.Add(norm);
                }
            }
            return keys.ToArray();
        }

        public static string Normalize(string s)
        {
            return Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        }

        /// <summary>The family rule for a printer queue name.</summary>
        public static string FamilyForPrinterName(string name)
        {
            string n = Normalize(name);
            // Virtual queues such as PDF, XPS or fax are checked first, so they never count as
            // receipt printers even when the name contains 58.
            if (n.Length == 0 || Regex.IsMatch(n, @"PDF|XPS|ONENOTE|FAX|SENDTO|DOCUMENTWRITER")) return Unknown;
            if (Regex.IsMatch(n, @"LABEL|BARCODE|ZDESIGNER|ZEBRA|TSC|GODEX|GX430|ZD2")) return LabelPrinter;
            if (Regex.IsMatch(n, @"KITCHEN")) return KitchenPrinter;
            return Regex.IsMatch(n, @"58") ? ReceiptPrinter58 : ReceiptPrinter;
        }

        /// <summary>Every family picture.</summary>
        public static readonly string[] Generics = {
            ReceiptPrinter, ReceiptPrinterRear, ReceiptPrinter58, LabelPrinter,
            ScannerHandheld, ScannerStand, DrawerClosed, DrawerOpen, UsbSerial, ScaleSerial, ScaleLabel,
            PoleDisplay, CustomerMonitor, AllInOne, KitchenPrinter, CardTerminal, UsbDrive, LanRouter, Unknown
        };

        /// <summary>
        /// The picture of a catalogued receipt or label printer whose model the queue name mentions,
        /// otherwise the family picture from the name.
        /// </summary>
        public static string ForPrinterName(DeviceCatalog catalog, string name)
        {
            return ForPrinterName(catalog, name, null);
        }

        /// <summary>
        /// As above, but constrained to a queue's role when we know it: only catalogue entries of
        /// that role are matched (a kitchen queue matches receipt printers), and a recognised
        /// printer name gets the family of that role.
        /// </summary>
        public static string ForPrinterName(DeviceCatalog catalog, string name, string role)
        {
            string n = Normalize(name);
            if (n.Length == 0) return Unknown;

            string want = role == "kitchen_printer" ? "receipt_printer" : role;
            DeviceDefinition best = null;
            int bestLen = 0;
            if (catalog != null)
                foreach (var e in catalog.Entries)
                {
                    if (want != null ? e.role != want : (e.role != "receipt_printer" && e.role != "label_printer")) continue;
                    // Skips entries whose slug points at a family picture through an alias, since
                    // these have no photo of their own.
                    if (FileFor(Slug(e.vendor, e.model)).StartsWith("generic-", StringComparison.Ordinal)) continue;
                    foreach (string k in MatchKeys(e.model))
                        if (k.Length > bestLen && n.Contains(k)) { best = e; bestLen = k.Length; }
                }
            if (best != null) return For(best);

            string fam = FamilyForPrinterName(name);
            // With a known role, only names the filter above accepts take that role's family;
            // virtual queues stay Unknown.
            if (role != null && fam != Unknown)
                return Family(role, name);
            return fam;
        }
    }
}
