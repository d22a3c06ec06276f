/*
 * Tests of the receipt and device output: the receipt model of a VAT-added cash sale, the ESC/POS
 * raster job sent to a text-only queue, cash-drawer kicks over the network and through the receipt
 * queue, the raster encoder on a tiny image, and the pole display's frame builders. Each test
 * starts from TestShop.Fresh and an owner session. Products come from Add, and Sell builds,
 * numbers, stores and takes stock for a sale. The queue table written by Queue and the TCP
 * listener of RawTcpPrinter catch the bytes that printing and the drawer send, so the tests
 * compare them byte by byte.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ZalteRio;
using Xunit;

public class ReceiptTests
{
    /// <summary>
    /// Adds and saves a product in the Drinks category. Par is 5 only when opening stock is given
    /// and 0 otherwise.
    /// </summary>
    static Product Add(string name, decimal price, decimal stock)
    {
        var p = new Product { Id = Store.NewProductId(), Name = name, Category = "Drinks", Price = price, Stock = stock, Par = stock > 0 ? 5 : 0 };
        Store.Products.Add(p);
        Store.SaveProducts();
        return p;
    }

    // The sale the cart builds (MainForm.BuildSale) and stores (CommitSale), paid in cash.
    static Sale Sell(params object[] lines)
    {
        // The VAT and service rates are copied from the settings at the time of the sale, so
        // settings must be saved before Sell is called.
        var s = new Sale { Time = DateTime.Now, VatPercent = Store.VatPercent(), ServicePercent = Store.ServicePercent() };
        // VatAdded is set only when the rate is above zero and the shop adds VAT on top, so a zero
        // rate never marks a sale as VAT-added.
        s.VatAdded = s.VatPercent > 0m && Store.VatAdded();
        // Arguments come in pairs of product then quantity. An odd count makes lines[i + 1] run
        // past the end, and Convert.ToDecimal accepts int or decimal quantities alike.
        for (int i = 0; i < lines.Length; i += 2)
        {
            var p = (Product)lines[i];
            s.Lines.Add(new SaleLine { ProductId = p.Id, Name = p.Name, Category = p.Category, Price = p.Price, Qty = Convert.ToDecimal(lines[i + 1]) });
        }
        s.Cashier = Session.Name;
        // The receipt number is taken before AppendSale so the stored sale carries it.
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
        // ApplyStock with 1 takes the sold quantities off stock. In the first test tea goes from
        // 20 to 18.
        Store.ApplyStock(s, 1);
        return s;
    }

    [Fact]
    public void SaleReceiptHasLinesTotalsVatAndCash()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("shop_name", "Corner Shop");
        Store.Settings.Set("vat_number", "100-200-300");
        Store.Settings.Set("vat_percent", "14");
        Store.Settings.Set("vat_mode", "added");
        Store.Settings.Set("currency", "EGP");
        // Saved before Sell so that Store.VatPercent reads 14 and Store.VatAdded reads the added
        // mode when the sale is built.
        Store.Settings.Save();
        Product tea = Add("Tea", 12.50m, 20), cake = Add("Cake", 30m, 0);
        Sale s = Sell(tea, 2, cake, 1);
        // Paid is set on the in-memory sale after it was stored, and the model below is built from
        // this object.
        s.Paid = 100m;

        // Worked through: 2 x 12.50 + 30 = 55 subtotal, 14% added gives 7.70, the total is 62.70,
        // and 100 tendered leaves 37.30 change.
        ReceiptModel m = Receipt.Model(s, false);

        Assert.Equal("Corner Shop", m.Header.Shop);
        Assert.Contains(m.Header.Lines, l => l.Contains("100-200-300"));
        Assert.Equal(s.ReceiptNo.ToString(), m.Find("number").Value);
        Assert.Equal(new[] { "Tea", "Cake" }, m.Lines.Select(l => l.Name));
        Assert.Equal("2", m.Lines[0].Qty);
        Assert.Equal(Fmt.Money(25m), m.Lines[0].Total);
        Assert.Equal(Fmt.Money(55m), m.Find("subtotal").Value);
        Assert.Equal("VAT 14%", m.Find("vat").Label);
        Assert.Equal(Fmt.Money(7.70m), m.Find("vat").Value);
        Assert.Equal(Fmt.Money(62.70m) + " EGP", m.Find("total").Value);
        Assert.Equal(Fmt.Money(100m), m.Find("tender").Value);
        Assert.Equal(Fmt.Money(37.30m), m.Find("change").Value);
        // Tracked stock went out with the sale.
        Assert.Equal(18m, tea.Stock);
    }

    // The spooler stand-in's queue table: one queue whose port is the TCP printer stand-in.
    static void Queue(string name, string driver, RawTcpPrinter printer)
    {
        string table = Path.Combine(Store.DataDir, "queues.tsv");
        // One queue per line, tab-separated: name, driver, then host and port on loopback where
        // the TCP listener waits.
        File.WriteAllText(table, name + "\t" + driver + "\t127.0.0.1:" + printer.Port + "\n");
        // The variable stays set for the rest of the process, so later prints in the same run also
        // use this table.
        Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", table);
    }

    [Fact]
    public void ReceiptGoesToATextOnlyQueueAsEscPosRaster()
    {
        TestShop.Fresh();
        TestShop.Owner();
        using (var printer = new RawTcpPrinter())
        {
            Queue("Shop receipt", "Generic / Text Only", printer);
            Store.Settings.Set("printer", "Shop receipt");
            // 58 mm paper gives 384 dots a row (see HeadDots), which is the 48 bytes per row the
            // band loop below steps by.
            Store.Settings.Set("paper_mm", 58);
            // Two copies must arrive as two separate, identical jobs.
            Store.Settings.Set("copies", 2);
            Sale s = Sell(Add("Tea", 12.50m, 0), 2);
            s.Paid = 50m;

            Receipt.Print(s);

            Assert.True(printer.WaitFor(2));
            byte[] job = printer.Jobs[0];
            Assert.Equal(Receipt.LastRaster.Job, job);
            Assert.Equal(job, printer.Jobs[1]);
            // ESC @, then bands of GS v 0 48 rows wide 384 dots (48 bytes) on 58 mm paper.
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, 48, 0 }, job.Take(8).ToArray());
            // at starts at 2 to skip ESC @. Each band header is 8 bytes, with the row count
            // little-endian at offsets 6 and 7, followed by 48 bytes per row. The loop stops at
            // the first byte that does not open a band.
            int at = 2, rows = 0;
            while (job[at] == 0x1D && job[at + 1] == 0x76)
            {
                int n = job[at + 6] | job[at + 7] << 8;
                Assert.InRange(n, 1, 256);
                rows += n;
                at += 8 + 48 * n;
            }
            // The bands together cover exactly the raster's height, so no rows are dropped or
            // repeated across bands.
            Assert.Equal(Receipt.LastRaster.Height, rows);
            // Feed two lines and cut.
            Assert.Equal(new byte[] { 0x1B, 0x64, 2, 0x1D, 0x56, 66, 0 }, job.Skip(at).ToArray());
            // At least one dot is dark, so the receipt image is not blank.
            Assert.Contains(Receipt.LastRaster.Bits, b => b != 0);
        }
    }

    [Fact]
    public void DrawerKicksThroughTheNetworkBoxAndTheReceiptQueue()
    {
        TestShop.Fresh();
        TestShop.Owner();
        using (var box = new RawTcpPrinter())
        using (var printer = new RawTcpPrinter())
        {
            // In net mode the kick goes straight to the configured host and port, not through a
            // print queue.
            Store.Settings.Set("drawer_mode", "net");
            Store.Settings.Set("drawer_host", "127.0.0.1");
            Store.Settings.Set("drawer_tcp_port", box.Port);
            Drawer.Open();
            Assert.True(box.WaitFor(1));
            // ESC p on pin 2 and pin 5, 50 ms on (25 x 2 ms), 500 ms off (250 x 2 ms).
            Assert.Equal(new byte[] { 0x1B, 0x70, 0, 25, 250, 0x1B, 0x70, 1, 25, 250 }, box.Jobs[0]);

            Queue("Shop receipt", "Generic / Text Only", printer);
            Store.Settings.Set("printer", "Shop receipt");
            Store.Settings.Set("drawer_mode", "printer");
            Store.Settings.Set("drawer_cmd", "dle_dc4");
            Store.Settings.Set("drawer_pin", "pin2");
            Store.Settings.Set("drawer_with_print", true);
            Drawer.Open();
            Assert.True(printer.WaitFor(1));
            // In printer mode the kick travels as its own job through the receipt queue, wrapped
            // between the init bytes and a trailing line feed.
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x10, 0x14, 1, 0, 1, 0x0A }, printer.Jobs[0]);

            // A box that is not there is an error the till shows, not a hang.
            Store.Settings.Set("drawer_mode", "net");
            // Nothing listens on port 1 on loopback, so opening the drawer must fail with an
            // exception instead of waiting.
            Store.Settings.Set("drawer_tcp_port", 1);
            Assert.ThrowsAny<Exception>(() => Drawer.Open());
            // With no host set, the error carries the translated drawer_host_missing text.
            Store.Settings.Set("drawer_host", "");
            Assert.Equal(L.T("drawer_host_missing"), Assert.ThrowsAny<Exception>(() => Drawer.Open()).Message);
        }
    }

    [Fact]
    public void RasterEncoderPacksDotsAndBandsAJob()
    {
        // 10 dots wide (2 bytes a row), 3 rows: a dark diagonal and a light grey that stays white.
        byte[] gray = new byte[30];
        for (int i = 0; i < gray.Length; i++) gray[i] = 200;
        // Row 0 is indices 0-9, row 1 is 10-19 and row 2 is 20-29. The threshold is 128: 0 and 127
        // come out dark, while 128 and 200 stay white.
        gray[0] = 0; gray[11] = 0; gray[29] = 127; gray[28] = 128;
        byte[] bits = EscRaster.ToBits(gray, 10, 3, 128);
        // Traced: index 0 is row 0 dot 0, giving 0x80. Index 11 is row 1 dot 1, giving 0x40. Index
        // 29 is row 2 dot 9, the second dot of the second byte, giving 0x40. Index 28 at exactly
        // 128 stays white.
        Assert.Equal(new byte[] { 0x80, 0x00, 0x40, 0x00, 0x00, 0x40 }, bits);
        // 3 rows in bands of at most 2 rows need 2 bands.
        Assert.Equal(2, EscRaster.BandCount(3, 2));
        byte[] job = EscRaster.Job(bits, 10, 3, 2, 2, true, new byte[] { 0x1B, 0x70, 0, 25, 250 });
        // The kick bytes follow the init directly. Then come a 2-row band and a 1-row band, each
        // header giving 2 bytes per row, and finally the feed and cut.
        Assert.Equal(new byte[] {
            0x1B, 0x40, 0x1B, 0x70, 0, 25, 250,
            0x1D, 0x76, 0x30, 0, 2, 0, 2, 0, 0x80, 0x00, 0x40, 0x00,
            0x1D, 0x76, 0x30, 0, 2, 0, 1, 0, 0x00, 0x40,
            0x1B, 0x64, 2, 0x1D, 0x56, 66, 0 }, job);
        // 384 / 8 = 48 bytes a row on 58 mm, and 576 / 8 = 72 on 80 mm.
        Assert.Equal(384, EscRaster.HeadDots(58));
        Assert.Equal(576, EscRaster.HeadDots(80));
        // Only a text-only driver name sends receipts down the raster path; a named printer driver
        // does not.
        Assert.True(EscRaster.IsTextOnlyDriver("Generic / Text Only"));
        Assert.False(EscRaster.IsTextOnlyDriver("EPSON TM-T20II Receipt"));
    }

    // The pole display is a serial device, and Mono's SerialPort cannot open a pseudo-terminal
    // (it asks for the modem lines, which a pty refuses), so the frames the worker would write
    // are read from the display's own frame builders.
    static object Pole(string name, params object[] args)
    {
        // Reaches a non-public static builder by name. GetMethod returns null if the method is
        // renamed or made public, and throws if the name is overloaded.
        return typeof(PoleDisplay).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    [Fact]
    public void PoleDisplayLinesInEachCommandSet()
    {
        TestShop.Fresh();
        // At 20 columns the name is left-aligned and the quantity and price are right-aligned: 9
        // letters, 5 spaces, then "2x6.25".
        string item = (string)Pole("ItemLine", "Green tea", 2m, 6.25m, 20);
        // The amount is right-aligned with two decimals to fill the 20 columns.
        string total = (string)Pole("TotalLine", "TOTAL", 12.5m, 20);
        Assert.Equal("Green tea     2x6.25", item);
        Assert.Equal("TOTAL          12.50", total);
        // A narrow panel keeps the quantity and drops the price rather than cut it.
        Assert.Equal("Green t x2", (string)Pole("ItemLine", "Green tea", 2m, 6.25m, 10));

        byte[] epson = (byte[])Pole("TextFrame", "epson", item, total, 20, 2, true);
        Assert.Equal(new byte[] { 12, 27, 108, 1, 1 }.Concat(Encoding.ASCII.GetBytes(item))
            .Concat(new byte[] { 27, 108, 1, 2 }).Concat(Encoding.ASCII.GetBytes(total)).Concat(new byte[] { 11 }), epson);
        byte[] aedex = (byte[])Pole("TextFrame", "aedex", item, total, 20, 2, true);
        Assert.Equal("!#1" + item + "\r!#2" + total + "\r", Encoding.ASCII.GetString(aedex));
        // A display with one row gets the form feed and the item line only; the total line is
        // dropped.
        byte[] oneRow = (byte[])Pole("TextFrame", "plain", item, total, 20, 1, true);
        Assert.Equal("\f" + item, Encoding.ASCII.GetString(oneRow));
        // The LED pole: lamp, write, the amount, execute; the change lamp on payment.
        Assert.Equal(new byte[] { 27, 115, 4, 27, 81, 65 }.Concat(Encoding.ASCII.GetBytes("7.50")).Concat(new byte[] { 13 }),
            (byte[])Pole("LedFrame", 7.5m, 4));
        // Idle: the shop's name centred.
        Store.Settings.Set("shop_name", "Corner Shop");
        // The 11-letter name is centred in 20 columns: (20 - 11) / 2 = 4 spaces before it and 5
        // after.
        Assert.Equal("\f" + "    Corner Shop     ", Encoding.ASCII.GetString((byte[])Pole("IdleFrame", "plain", "", 20, 1)));
    }
}
