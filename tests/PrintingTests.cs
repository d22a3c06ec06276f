using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>Printing through PrintDocument to a real queue, the printer-help panel and the
/// Devices tab. The host's CUPS with a cups-pdf queue named "Receipt" (added by .ci/run) stands in for
/// the shop's receipt printer, so each job comes out as a PDF file that can be looked at.</summary>
public class PrintingTests
{
    const string Queue = "Receipt";

    /// <summary>Where cups-pdf writes its PDFs: the Out line of its configuration.</summary>
    static string PdfFolder()
    {
        string line = File.ReadAllLines("/etc/cups/cups-pdf.conf").Select(l => l.Trim()).Last(l => l.StartsWith("Out "));
        return line.Substring(4).Trim().Replace("${HOME}", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>Runs a print and waits for the PDF it makes (left in the folder, to be looked at):
    /// its page width in points and its page count.</summary>
    static string Printed(string folder, Action print)
    {
        Func<string[]> pdfs = () => Directory.Exists(folder) ? Directory.GetFiles(folder, "*.pdf") : new string[0];
        string[] before = pdfs();
        print();
        for (int i = 0; i < 300; i++, System.Threading.Thread.Sleep(100))
        {
            string made = pdfs().Except(before).FirstOrDefault();
            if (made == null || new FileInfo(made).Length == 0) continue;
            System.Threading.Thread.Sleep(300);
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(made));
            return Regex.Match(pdf, @"/MediaBox \[0 0 (\d+) \d+\]").Groups[1].Value + " wide, "
                + Regex.Match(pdf, @"/Count (\d+)").Groups[1].Value + " page(s)";
        }
        throw new Exception("no PDF came out in " + folder);
    }

    [Fact]
    public void ReceiptShiftReportsAndA4InvoiceComeOutOfTheReceiptQueue()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Assert.Contains(Queue, Printers.Installed());
        string folder = PdfFolder();
        Store.Settings.Set("shop_name", "Corner Shop");
        Store.Settings.Set("printer", Queue);
        Store.Settings.Set("a4_printer", Queue);
        Store.Settings.Set("paper_mm", 80);
        Product tea = Add("Tea", 12.50m, 0);
        Shifts.Open(100m);
        var s = new Sale { Time = DateTime.Now, Cashier = Session.Name, Paid = 50m };
        s.Lines.Add(new SaleLine { ProductId = tea.Id, Name = tea.Name, Category = tea.Category, Price = tea.Price, Qty = 2 });
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);

        // The sale's receipt as the till prints it (MainForm.PrintSale), 80 mm wide, and the A4 invoice.
        Assert.Equal("226 wide, 1 page(s)", Printed(folder, () => Receipt.Print(s)));
        Assert.Equal("595 wide, 1 page(s)", Printed(folder, () => Invoice.PrintAny(s)));

        // The X and Z reports from the shift window's own buttons; the Z once the count is confirmed.
        using (var shift = new ShiftForm())
        {
            shift.Show();
            Assert.Equal("226 wide, 1 page(s)", Printed(folder, () => Btn(shift, "x_report").PerformClick()));
            Assert.Equal("226 wide, 1 page(s)", Printed(folder, () => Answer(() => Btn(shift, "shift_close").PerformClick(), Ok, Yes)));
        }
        Assert.Null(Shifts.Current());
    }

    static T Private<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void PrinterHelpFromThePrinterTabFindsTheReceiptPrinterAndAdoptsIt()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("printer", "Gone");
        using (var f = new SettingsForm(SettingsForm.TabPrinter))
        {
            f.Show();
            Application.DoEvents();
            var shown = new List<string>();
            Answer(() => Btn(f, "prn_title").PerformClick(), panel =>
            {
                Until(() => ((PrinterHelpForm)panel).View == PrinterHelpForm.ViewDone);
                shown.AddRange(All(panel).OfType<Label>().Select(l => l.Text));
                Btn(panel, "prn_ok").PerformClick();
            });
            Assert.Contains(L.T("prn_found_ok", Queue), shown);
        }
        // The printer the till was set to is not installed: the panel made the one it found the receipt printer.
        Assert.Equal(Queue, Store.Settings.Get("printer", ""));
        Assert.Equal("printer", Store.Settings.Get("drawer_mode", ""));
    }

    [Fact]
    public void DevicesTabListsTheCatalogueAndRunsTheHelpersSetup()
    {
        TestShop.Fresh();
        TestShop.Owner();
        using (var f = new SettingsForm(SettingsForm.TabDevices))
        {
            f.Show();
            Until(() => Private<bool>(f, "_devicesLoaded"));
            // The first category's models come from the device library's catalogue.
            Assert.Equal(SolsaTec.Devices.DeviceCatalog.Load().Entries.Where(d => d.role == "receipt_printer")
                .OrderBy(d => d.vendor).ThenBy(d => d.model).Select(d => d.vendor + " " + d.model),
                Private<ComboBox>(f, "_deviceCatalogueModel").Items.Cast<string>());

            // The setup button starts the helper beside the program (not under the test harness, which refuses it).
            Environment.SetEnvironmentVariable(HarnessGuard.Variable, null);
            try
            {
                Btn(f, "devices_setup").PerformClick();
                Until(() => !Private<bool>(f, "_devicesWorking"));
            }
            finally { Environment.SetEnvironmentVariable(HarnessGuard.Variable, "1"); }
            // Windows' device APIs are absent here: the helper ran, wrote its report and ended with errors.
            Assert.Equal(L.T("devices_setup_errors"), Private<Label>(f, "_devicesMessage").Text);
        }
        Assert.True(File.Exists(Path.Combine(Store.DataDir, "device-setup.json")));
    }
}
