/*
 * Checks the device helper from its command line down to queue creation: argument parsing, the
 * helper executable's exit codes, the device catalogue's loading, matching and row validation, the
 * printer-queue naming rules, and a setup run. FakeBackend takes the place of detection and queue
 * creation, so DeviceSetup.Run can be checked without real printers. Its Made list records every
 * queue the run asked to create, and the setup test counts those entries.
 */
using System;
using System.IO;
using System.Linq;
using SolsaTec.Devices;
using Xunit;

public class DevicesTests
{
    [Fact]
    public void HelperCommandsParseAndRefuse()
    {
        // --test takes the next argument as the queue name, and a --json after it still sets the
        // Json flag.
        var test = SupportCommand.Parse(new[] { "--test", "Shop printer", "--json" });
        Assert.Equal("test", test.Action);
        Assert.Equal("Shop printer", test.Queue);
        Assert.True(test.Json);
        // With no arguments at all, the action falls back to list.
        Assert.Equal("list", SupportCommand.Parse(new string[0]).Action);
        Assert.True(SupportCommand.Parse(new[] { "--setup", "--quiet" }).Quiet);
        // Two actions in one call are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => SupportCommand.Parse(new[] { "--list", "--setup" }));
        // Here the queue name is missing because the token after --test is an option, so parsing
        // fails instead of taking "--json" as the name.
        Assert.Throws<ArgumentException>(() => SupportCommand.Parse(new[] { "--test", "--json" }));
        // --quiet is accepted with --setup above but refused with --list.
        Assert.Throws<ArgumentException>(() => SupportCommand.Parse(new[] { "--list", "--quiet" }));
        // An unknown option throws the same ArgumentException.
        Assert.Throws<ArgumentException>(() => SupportCommand.Parse(new[] { "--what" }));
    }

    /// <summary>
    /// Runs the helper executable that sits beside the test assembly through TestUi.Exec and
    /// returns its exit code. Standard output is thrown away, and only standard error is passed
    /// back to the caller.
    /// </summary>
    static int RunHelper(string args, out string stderr)
    {
        string output;
        return TestUi.Exec(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolsaTecDevicesHelper.exe"), args, 60, out output, out stderr);
    }

    [Fact]
    public void HelperExitsTwoOnWrongArgumentAndOneWhenDetectionFails()
    {
        string error;
        // An unknown option gives exit code 2 and an "Unknown option" message on standard error,
        // whatever the platform.
        Assert.Equal(2, RunHelper("--bogus", out error));
        Assert.Contains("Unknown option", error);
        // Windows' device APIs are absent here: the list starts, loads its catalogue and reports the failure.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // Off Windows the list action gets past argument parsing but fails, so it must exit
            // with 1 and write a non-empty error. On Windows this check is skipped.
            Assert.Equal(1, RunHelper("--list", out error));
            Assert.False(string.IsNullOrWhiteSpace(error));
        }
    }

    [Fact]
    public void CatalogueLoadsAndMatchesADevice()
    {
        var catalog = DeviceCatalog.Load();
        // Match takes a device instance path. The full USB path with a trailing instance part
        // matches the receipt-printer row, but the same VID and PID under an HID prefix match
        // nothing, so the bus prefix counts in matching.
        var printer = catalog.Match(@"USB\VID_04B8&PID_0E15\5&1A2B", true);
        Assert.Equal("receipt_printer", printer.role);
        Assert.Null(catalog.Match(@"HID\VID_04B8&PID_0E15"));
        // The bundled catalogue must contain at least one scanner row and one usb_serial row that
        // uses the ch341 driver.
        Assert.Contains(catalog.Entries, d => d.role == "scanner");
        Assert.Contains(catalog.Entries, d => d.role == "usb_serial" && d.driver == "ch341");
        // DeviceArt maps a catalogue row to an art key and the key to a file. The picture for
        // unknown devices must open.
        Assert.Equal(DeviceArt.ReceiptPrinter, DeviceArt.FileFor(DeviceArt.For(printer)));
        Assert.NotNull(DeviceArt.Open(DeviceArt.Unknown));
    }

    [Fact]
    public void CatalogueRefusesUnsafeRowsAndMergesSharedIds()
    {
        // A JSON row template with a fixed vid and pid. The doubled braces are string.Format
        // escapes for literal JSON braces, and the placeholders fill vendor, role, confidence and
        // autoSetup, so every row built from it shares one id.
        const string row = "{{\"vid\":\"0416\",\"pid\":\"5011\",\"vendor\":\"{0}\",\"model\":\"m\",\"role\":\"{1}\",\"driver\":\"generic_text\",\"notes\":\"\",\"source\":\"s\",\"verified\":\"v\",\"confidence\":\"{2}\",\"autoSetup\":{3}}}";
        // Two receipt_printer rows for the same id are merged into one entry. Its vendor reads
        // USB, not A or B, and autoSetup stays true even though the second row says false.
        var merged = DeviceCatalog.Parse("[" + string.Format(row, "A", "receipt_printer", "high", "true") + "," + string.Format(row, "B", "receipt_printer", "low", "false") + "]");
        var d = merged.Match(@"USB\VID_0416&PID_5011");
        Assert.Equal("USB", d.vendor);
        Assert.True(d.autoSetup);
        // A single scanner row with high confidence and autoSetup true is refused with
        // InvalidDataException. So are two rows that give the same id different roles.
        Assert.Throws<InvalidDataException>(() => DeviceCatalog.Parse("[" + string.Format(row, "A", "scanner", "high", "true") + "]"));
        Assert.Throws<InvalidDataException>(() => DeviceCatalog.Parse("[" + string.Format(row, "A", "receipt_printer", "high", "false") + "," + string.Format(row, "A", "label_printer", "high", "false") + "]"));
    }

    [Fact]
    public void QueueNamesNeverClash()
    {
        // One existing queue already holds the bare "TM-T20" name, on port USB002.
        var queues = new[] { new PrinterQueue { Name = DeviceBrand.PrinterPrefix + " TM-T20", Port = "USB002" } }.ToList();
        // A slash in the model becomes a space. With no queues yet, the name is just the prefix
        // plus the model.
        Assert.Equal(DeviceBrand.PrinterPrefix + " TM T20", QueueRules.Name("TM/T20", "USB001", new PrinterQueue[0]));
        // When the plain name is taken, the port is added in brackets with its hyphen removed, so
        // USB-001 becomes USB001.
        Assert.Equal(DeviceBrand.PrinterPrefix + " TM-T20 (USB001)", QueueRules.Name("TM-T20", "USB-001", queues));
        queues.Add(new PrinterQueue { Name = DeviceBrand.PrinterPrefix + " TM-T20 (USB001)" });
        // When the bracketed name is taken too, the number 2 is appended.
        Assert.Equal(DeviceBrand.PrinterPrefix + " TM-T20 (USB001) 2", QueueRules.Name("TM-T20", "USB001", queues));
        // Port lookup ignores case: "usb002" finds the queue on USB002 and returns that same
        // object.
        Assert.Same(queues[0], QueueRules.OnPort("usb002", queues));
    }

    [Fact]
    public void SetupCreatesQueuesOnlyForSafeUsbPrinters()
    {
        var backend = new FakeBackend();
        // Of the two detected receipt printers, only the one on USB001 gets a queue. The COM4 one
        // is reported with status unknown, and Made ends up with exactly one queue.
        var report = DeviceSetup.Run(backend, m => { });
        Assert.Equal(new[] { DeviceBrand.PrinterPrefix + " TM-T20" }, report.createdQueues);
        // The queue created first is also reported as the first receipt queue.
        Assert.Equal(report.createdQueues[0], report.firstReceiptQueue);
        Assert.Equal("unknown", report.devices[1].status);
        Assert.Single(backend.Made);
    }

    /// <summary>
    /// Detect always returns the same two receipt printers, identical except for model and port
    /// (USB001 against COM4). CreateQueue only records the name and port in Made.
    /// </summary>
    sealed class FakeBackend : IDeviceBackend
    {
        public System.Collections.Generic.List<PrinterQueue> Made = new System.Collections.Generic.List<PrinterQueue>();
        public DeviceReport Detect()
        {
            var r = new DeviceReport();
            r.devices.Add(new FoundDevice { role = "receipt_printer", model = "TM-T20", port = "USB001", known = true, autoSetup = true, confidence = "high", printerClass = true, driver = "generic_text" });
            r.devices.Add(new FoundDevice { role = "receipt_printer", model = "BT", port = "COM4", known = true, autoSetup = true, confidence = "high", printerClass = true, driver = "generic_text" });
            return r;
        }
        /// <summary>
        /// ToList hands back a new list, so a caller that adds to the result leaves Made unchanged.
        /// </summary>
        public System.Collections.Generic.List<PrinterQueue> Queues() { return Made.ToList(); }
        public void CreateQueue(string name, string port) { Made.Add(new PrinterQueue { Name = name, Port = port }); }
    }
}
