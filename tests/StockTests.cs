/*
 * Checks stock bookkeeping: the movement log kept in one file per month, the start-up check and
 * its reconcile, stock takes, expiry lots, label layout and printing, and reading scale barcodes.
 * Sell repeats the steps of a till sale, so every test changes stock along the same path a sale
 * does. Where the month matters, Host.Clock is replaced by a FixedClock and reset in finally, so
 * later tests see the system clock again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ZalteRio;
using Xunit;
using static TestUi;

public class StockTests
{
    // A sale stored the way MainForm.CommitSaleUnder stores it.
    static Sale Sell(Product p, decimal qty, decimal label = 0m)
    {
        // The time comes from Host.Clock, so a fixed clock decides which month's file the sale
        // movement goes to.
        var s = new Sale { Time = Host.Clock.Now, Cashier = Session.Name };
        s.Lines.Add(new SaleLine { ProductId = p.Id, Name = p.Name, Price = p.SellPrice, Qty = qty, Unit = p.Unit, Label = label });
        // With lots on, Assign may split the line over lots before the receipt number is taken and
        // the sale is stored.
        if (Store.LotsOn) LotBook.Assign(s);
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
        // ApplyStock runs after the sale is stored, and the 1 takes the sold quantities off stock.
        Store.ApplyStock(s, 1);
        return s;
    }

    [Fact]
    public void StockMovesGoToTheirMonthsFileAndTheStartCheckFindsADrift()
    {
        TestShop.Fresh();
        TestShop.Owner();
        var clock = new FixedClock { At = new DateTimeOffset(2024, 1, 31, 23, 58, 0, TimeSpan.FromHours(2)) };
        Host.Clock = clock;
        try
        {
            Product rice = Add("Rice", 30m, 10);
            Store.ReceiveDelivery(rice, 24, 20m, null, DateTime.MinValue, "", "", "Owner");
            Sell(rice, 5);
            clock.At = clock.At.AddMinutes(4);
            // Setting 17 against the 19 on hand logs an edit of -2.
            Store.SetStock(rice, 17, StockLog.Edit, "count at the shelf");

            Assert.Equal(17m, rice.Stock);
            Assert.Equal(new[] { "2024-01.tsv", "2024-02.tsv" }, StockLog.Files().Select(Path.GetFileName));
            var moves = StockLog.All().Where(m => m.ProductId == rice.Id).ToList();
            Assert.Equal(new[] { "receive", "sale", "edit" }, moves.Select(m => m.Kind));
            // The first delta equals the first after value, so the rice had no stock before the
            // delivery.
            Assert.Equal(new[] { 24m, -5m, -2m }, moves.Select(m => m.Delta));
            Assert.Equal(new[] { 24m, 19m, 17m }, moves.Select(m => m.After));
            StockCheck ok = StockLog.Check();
            Assert.Empty(ok.Mismatches);
            // Files counts the month files read, here two.
            Assert.Equal(2, ok.Files);

            // The products file is changed behind the till's back: the check at the next start
            // names the product and by how much it is off.
            rice.Stock = 20;
            Store.SaveProducts();
            TestShop.Restart();
            string drift = Assert.Single(StockLog.Check().Mismatches);
            Assert.Contains("Rice", drift);
            Assert.Contains("off by 3", drift);
            // Reconciling writes the missing movement; the check is clean again.
            Assert.Equal(1, StockLog.Reconcile(StockLog.Restore, "test"));
            Assert.Empty(StockLog.Check().Mismatches);
        }
        finally { Host.Clock = new SystemClock(); }
    }

    [Fact]
    public void StockTakeIsKeptUntilAppliedThenSetsEveryCountedProduct()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // Each product starts with no stock, so after the deliveries beans are at 10, oil at 6 and
        // salt at 0.
        Product beans = Add("Beans", 12m, 5), salt = Add("Salt", 4m, 0), oil = Add("Oil", 50m, 5);
        beans.Cost = 8m;
        Store.ReceiveDelivery(beans, 10, 8m, null, DateTime.MinValue, "", "", "Owner");
        Store.ReceiveDelivery(oil, 6, 40m, null, DateTime.MinValue, "", "", "Owner");

        StockTake take = StockTake.Load("Owner");
        take.Add(beans, 1);
        // Add sums the counts, so 1 + 6 gives 7 beans.
        take.Add(beans, 6);
        take.Count(salt, 3.7m);
        take.Save();
        Assert.True(StockTake.IsOpen);

        // The count is picked up again later.
        StockTake again = StockTake.Load("Owner");
        Assert.Equal(7m, again.Counts[beans.Id]);
        Assert.Equal(3m, again.Counts[salt.Id]);
        // Beans are counted at 7 against 10 on hand, so the difference is -3.
        StockTake.Line b = again.Compare(Store.Products, true).Single(l => l.Product == beans);
        Assert.Equal(-3m, b.Diff);
        // The beans' shortfall of 3 at a cost of 8 gives -24.
        Assert.Equal(-24m, again.DiffValue(Store.Products));

        // Apply returns the number of products it set, only the two counted ones, and closes the
        // stock take. Oil was not counted and keeps 6.
        Assert.Equal(2, again.Apply(Store.Products, Host.Stock, "Owner"));
        // Apply changes the product objects, so saving them keeps the products file in line with
        // the log that the last Check compares against.
        Store.SaveProducts();
        Assert.False(StockTake.IsOpen);
        Assert.Equal(7m, beans.Stock);
        Assert.Equal(3m, salt.Stock);
        Assert.True(salt.Tracked);
        Assert.Equal(6m, oil.Stock);
        var counted = StockLog.All().Where(m => m.Kind == StockLog.StockTake).ToList();
        Assert.Equal(2, counted.Count);
        // All the stock-take movements carry one shared Ref.
        Assert.Single(counted.Select(m => m.Ref).Distinct());
        Assert.Empty(StockLog.Check().Mismatches);
    }

    [Fact]
    public void LotsAreReceivedAndSoldFirstToExpireFirst()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // The feat_lots setting is what LotsOn reads.
        Store.Settings.Set("feat_lots", true);
        Assert.True(Store.LotsOn);
        Product milk = Add("Milk", 20m, 5);
        DateTime today = Host.Clock.Today;
        Lot late = Store.ReceiveDelivery(milk, 6, 12m, null, today.AddDays(30), "L-30", "", "Owner");
        Lot soon = Store.ReceiveDelivery(milk, 4, 13m, null, today.AddDays(10), "L-10", "", "Owner");
        Assert.Equal(10m, milk.Stock);
        // The product's expiry is the earliest among its lots that still hold stock: here 10 days,
        // and after the sale 30 days.
        Assert.Equal(today.AddDays(10), milk.Expiry);

        Sale s = Sell(milk, 7);
        // The line is split over the lots: the one that expires first is emptied first.
        Assert.Equal(new[] { soon.Id, late.Id }, s.Lines.Select(l => l.Lot));
        // The line for 7 splits into 4 from the lot that expires first and 3 from the later one.
        // The total is 7 × 20 = 140.
        Assert.Equal(new[] { 4m, 3m }, s.Lines.Select(l => l.Qty));
        Assert.Equal(140m, s.Total);
        Assert.Equal(0m, soon.Qty);
        Assert.Equal(3m, late.Qty);
        Assert.Equal(3m, milk.Stock);
        Assert.Equal(today.AddDays(30), milk.Expiry);

        // The lots and their movements are on disk for the next start.
        TestShop.Restart();
        // LotsOf returns only the lot that still holds stock, so the emptied lot is not listed.
        Assert.Equal(3m, Store.LotsOf(Store.FindById(milk.Id)).Single().Qty);
        Assert.Equal(new[] { "receive", "sale" }, Store.LoadLotMoves().Where(m => m.LotId == soon.Id).Select(m => m.Kind));
    }

    [Fact]
    public void ProductLabelIsLaidOutWithScannableBars()
    {
        TestShop.Fresh();
        Store.Settings.Set("label_size", "50x30");
        Product p = Add("Olive oil 1L", 95m, 0, "4006381333931");
        LabelSize size = LabelSize.Current();
        Assert.Equal("50x30", size.Key);

        LabelSpec spec = size.Spec();
        LabelCalibration cal = LabelProfiles.Get(spec);
        RectMm label = LabelLayout.LabelRect(spec, cal, 0, 0);
        LabelSymbol sym = LabelSymbol.For(p.Barcode);
        Assert.Equal("ean13", sym.Kind);
        // EAN-13 spans 95 modules, guards included.
        Assert.Equal(95, sym.Modules);
        // The 203 given here is the print head's dots per inch, the same value passed to
        // RenderPage.
        LabelBoxes box = LabelLayout.Arrange(spec, cal, label, sym, 203);
        // Name, price, bars and digits stack inside the label, the bars a whole number of dots
        // a module with their quiet zones.
        Assert.True(box.Name.Bottom <= box.Price.Y + 1e-9 && box.Price.Bottom <= box.Bars.Y + 1e-9 && box.Bars.Bottom <= box.Digits.Y + 1e-9);
        Assert.True(box.Digits.Bottom <= label.Bottom + 1e-9);
        Assert.True(box.Fit.DotsPerModule >= 1 && box.Fit.Comfortable);
        Assert.True(box.Fit.X >= box.Bars.X && box.Fit.X + box.Fit.WidthMm <= box.Bars.Right + 1e-9);

        // The page as the label printer's PrintPage draws it (millimetres on a 203 dpi head):
        // 30 bars across the middle of the bar box, each module three dots.
        using (var bmp = new Bitmap(400, 240))
        {
            // 203 dpi makes one page millimetre about 8 pixels.
            bmp.SetResolution(203, 203);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = 1f;
                Labels.RenderPage(g, spec, cal, new[] { p }, 0, 203, false, false);
            }
            // The scan row is the middle of the bar box, converted from mm to pixels as mm × 203 /
            // 25.4. A dark run starts wherever a pixel of brightness under 0.5 follows a light
            // one.
            int y = (int)((box.Bars.Y + box.Bars.H / 2) * 203 / 25.4), bars = 0, first = -1, last = 0;
            bool dark = false;
            for (int x = 0; x < bmp.Width; x++)
            {
                bool d = bmp.GetPixel(x, y).GetBrightness() < 0.5f;
                if (d && !dark) { bars++; if (first < 0) first = x; }
                if (d) last = x;
                dark = d;
            }
            // An EAN-13 symbol has 30 bars: 6 in its guards and 2 for each of its 12 coded digits.
            Assert.Equal(30, bars);
            // The 95 modules at three dots each are about 285 pixels wide, with 2 pixels allowed
            // either way.
            Assert.InRange(last - first + 1, 95 * 3 - 2, 95 * 3 + 2);
        }
    }

    [Fact]
    public void WeighedItemFromAScaleBarcodeSellsItsWeight()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_scale_barcodes", true);
        // The product is found by its 001234 barcode, and the label's item field carries that
        // code.
        Product cheese = Add("Cheese", 80m, 5, "001234");
        cheese.ByWeight = true;
        cheese.Unit = "kg";
        Store.ReceiveDelivery(cheese, 5, 50m, null, DateTime.MinValue, "", "", "Owner");

        // A price label: 2 001234 02000 + check digit = 20.00 of cheese.
        ScaleLabel price = Store.ReadScaleLabel("2001234020008");
        Assert.Same(cheese, price.Product);
        Assert.Equal(20m, price.Amount);
        // The quantity is the label amount over the kilo price: 20 / 80 = 0.25 kg.
        Assert.Equal(0.25m, price.Qty);
        // The amount goes in as the line's Label, so the total is the 20 printed on the label.
        Sale s = Sell(cheese, price.Qty, price.Amount);
        Assert.Equal(20m, s.Total);
        Assert.Equal(4.75m, cheese.Stock);

        // A weight label: 750 g.
        Store.Settings.Set("scale_format", "weight");
        ScaleLabel weight = Store.ReadScaleLabel("2001234007504");
        // In weight format, the same field reads as grams: 750 g is 0.75 kg, and 0.75 × 80 = 60.
        Assert.Equal(0.75m, weight.Qty);
        Assert.Equal(60m, Sell(cheese, weight.Qty).Total);
        Assert.Equal(4m, cheese.Stock);

        // A label the scale printed with no weight, a bad check digit, another prefix.
        Assert.Equal("not_weighed", Store.ReadScaleLabel("2001234000000").Error);
        Assert.Null(Store.ReadScaleLabel("2001234007505"));
        Assert.Null(Store.ReadScaleLabel("9001234007507"));
        // Off when the shop does not use scale labels.
        Store.Settings.Set("feat_scale_barcodes", false);
        Assert.Null(Store.ReadScaleLabel("2001234007504"));
    }
}
