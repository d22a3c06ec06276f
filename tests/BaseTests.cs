/*
 * Checks the text forms the shop's data rests on: money, quantity and date strings written and
 * read back, translated texts filled with their arguments, and the tab-separated lines that store
 * products, customers and sales. The number and text checks run with the thread's culture switched
 * to German, so any result that leaned on the machine's culture would show a comma decimal. The
 * round-trip checks write an object with Tsv, read it straight back and compare it field by field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading;
using ZalteRio;
using Xunit;

/// <summary>The formats, texts and line formats the screens and files rest on.</summary>
public class BaseTests
{
    [Fact]
    public void NumbersAreWrittenInvariantAndReadAsTyped()
    {
        OnAGermanWindows(NumbersAsWrittenAndRead);
    }

    static void NumbersAsWrittenAndRead()
    {
        // Money is written with two decimals and no grouping. 1250.5 gains a trailing zero and no
        // thousands mark, and under de-DE the point stays a point.
        Assert.Equal("1250.50", Fmt.Money(1250.5m));
        // -3.005 lies exactly halfway between two cents. The expected -3.01 means the half is
        // rounded away from zero, where Math.Round's default to-even rule would give -3.00.
        Assert.Equal("-3.01", Fmt.Money(-3.005m));
        // Quantities drop trailing zeros (1.5000 gives 1.5) and are cut to three decimals, so
        // 0.1254 becomes 0.125 before the unit is added after a space.
        Assert.Equal("1.5", Fmt.Qty(1.5000m));
        Assert.Equal("0.125 kg", Fmt.Qty(0.1254m, "kg"));
        // Arabic-Indic digits with the Arabic decimal mark, a comma as the decimal point, a comma
        // grouping thousands, a leading minus.
        Assert.Equal(12.5m, Fmt.ParseMoney("\u0661\u0662\u066B\u0665"));
        // 12,5 and 1,250 differ only in what follows the comma. One digit makes it a decimal point
        // (12.5), three make it a thousands mark (1250), and with a point also present, as in
        // 1,250.75, the comma is grouping.
        Assert.Equal(12.5m, Fmt.ParseMoney("12,5"));
        Assert.Equal(1250m, Fmt.ParseMoney("1,250"));
        Assert.Equal(1250.75m, Fmt.ParseMoney("1,250.75"));
        Assert.Equal(-4m, Fmt.ParseQty("-4"));
        // Not a number: the fallback.
        Assert.Equal(7m, Fmt.ParseMoney("abc", 7m));
        Assert.Equal(0m, Fmt.ParseMoney(""));
    }

    [Fact]
    public void DatesAreWrittenSortableAndReadInTheShopsForms()
    {
        // Single-digit month, hour, minute and second make every expected string check zero
        // padding.
        DateTime t = new DateTime(2024, 5, 31, 9, 5, 7);
        Assert.Equal("2024-05-31", Fmt.Date(t));
        Assert.Equal("2024-05-31 09:05:07", Fmt.DateTime(t));
        // DateTime.MinValue is the no-date value: it writes as empty text, and blank or unreadable
        // input reads back as MinValue, as the last two checks show.
        Assert.Equal("", Fmt.DateOrEmpty(DateTime.MinValue));
        Assert.Equal(t.Date, Fmt.ParseDate("2024-05-31"));
        // The slashed form is read day first, giving the same value as the sortable form.
        Assert.Equal(t.Date, Fmt.ParseDate("31/05/2024"));
        // With a time part the whole value comes back, seconds included, not just the day.
        Assert.Equal(t, Fmt.ParseDate("2024-05-31 09:05:07"));
        Assert.Equal(t.Date, Fmt.ParseDate("\u0662\u0660\u0662\u0664-\u0660\u0665-\u0663\u0661"));
        Assert.Equal(DateTime.MinValue, Fmt.ParseDate("  "));
        Assert.Equal(DateTime.MinValue, Fmt.ParseDate("31st of May"));
    }

    /// <summary>Runs the checks on a machine whose own culture writes 1,5 for one and a half.</summary>
    static void OnAGermanWindows(Action checks)
    {
        // The culture is saved before the swap and put back in finally, so a failing assert cannot
        // leave de-DE on the thread for a later test.
        CultureInfo was = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try { checks(); } finally { Thread.CurrentThread.CurrentCulture = was; }
    }

    [Fact]
    public void ATextTakesItsArgumentsTheSameWayOnEveryMachine()
    {
        TestShop.Fresh();
        OnAGermanWindows(() =>
        {
            // Under de-DE the 1.5 still fills the place as 1.5, so arguments are written in the
            // invariant culture, not the thread's.
            Assert.Equal("Quantity of 1.5", L.T("qty_of", 1.5m));
            Assert.Equal("Receipt 42 saved.", L.T("receipt_saved", 42));
        });
        // A call that passes fewer arguments than the text has places loses nothing it passed.
        Assert.Equal("Refund {0} for receipt {1}? (5.00 EGP)", L.T("return_confirm_msg", "5.00 EGP"));
    }

    [Fact]
    public void ProductsCustomersAndASaleComeBackFromTheirLines()
    {
        // Every field is set away from its default (inactive, by weight, an expiry, an order, a
        // second price), so the round trip shows each column is written and read. The non-ASCII
        // AltName checks that such text survives.
        var p = new Product
        {
            Id = "p1", Name = "Tea\tbox", Category = "Drinks", Price = 12.5m, Cost = 7.25m, Stock = 3.5m, Par = 10m,
            Unit = "kg", ByWeight = true, Barcode = "6221234567890", Active = false, Expiry = new DateTime(2025, 1, 31),
            Order = 4, SalePrice = 11m, Price2 = 10m, AltName = "شاي", Recipe = "p2=0.5",
        };
        // ProductsText gives the whole file text, and parsing its \n-split lines must yield
        // exactly one product, so nothing else it writes may read as a second one.
        Product back = Tsv.ParseProducts(Tsv.ProductsText(new[] { p }).Split('\n')).Single();
        Assert.Equal("Tea box", back.Name);   // a tab inside a value cannot break the line
        Assert.Equal(new object[] { "p1", "Drinks", 12.5m, 7.25m, 3.5m, 10m, "kg", true, "6221234567890", false,
                new DateTime(2025, 1, 31), 4, 11m, 10m, "شاي", "p2=0.5" },
            new object[] { back.Id, back.Category, back.Price, back.Cost, back.Stock, back.Par, back.Unit, back.ByWeight,
                back.Barcode, back.Active, back.Expiry, back.Order, back.SalePrice, back.Price2, back.AltName, back.Recipe });
        // An older, shorter line (no active column) is an active product in its file order.
        Product old = Tsv.ParseProductLine("p9\tBread\tBakery\t5", 7);
        // The second argument, 7, is the line's position. A four-column line takes it as its Order
        // and is active, since it has no columns for either.
        Assert.True(old.Active);
        Assert.Equal(7, old.Order);

        var c = new Customer { Id = "c1", Name = "Mona", Phone = "0100", TaxNo = "123", Wholesale = true };
        // The address holds ;, =, | and %, characters a flat line could use as separators, and it
        // must come back unchanged.
        c.Addresses.Add(new CustomerAddress { Id = "a1", Label = "home", Text = "5 Nile St; floor=2 | flat 3 %" });
        Customer cb = Tsv.ParseCustomerLine(Tsv.CustomerLine(c));
        Assert.Equal("Mona", cb.Name);
        Assert.True(cb.Wholesale);
        Assert.Equal("5 Nile St; floor=2 | flat 3 %", cb.Addresses.Single().Text);

        // A split tender of 40 cash and 60 card, a stamp, a line discount, a terminal payment and
        // a promotion exercise the sale's sub-rows as well as its header.
        var s = new Sale
        {
            ReceiptNo = 17, Time = new DateTime(2024, 5, 31, 13, 45, 10, 250), Cashier = "Owner", Tender = "SPLIT",
            Paid = 100m, PaidCash = 40m, PaidCard = 60m, Discount = 5m, VatPercent = 14m, CustomerId = "c1",
            CustomerName = "Mona", Stamp = new Stamp { Till = "T1", Seq = 9, At = "2024-05-31T13:45:10+03:00" },
        };
        s.Lines.Add(new SaleLine { ProductId = "p1", Name = "Tea", Qty = 1.5m, Price = 12.5m, Cost = 7.25m, Unit = "kg" });
        s.Lines.Add(new SaleLine { ProductId = "p2", Name = "Cup", Qty = 2m, Price = 40m, Discount = 4m });
        s.Pay.Add(new SalePayment { Kind = SalePayment.Terminal, Amount = 60m, AuthCode = "A1", Last4 = "4242" });
        s.Promos.Add(new PromoHit { Id = "pr1", Name = "Two cups", Saving = 4m });
        // SaleTsv gives the rows of one sale. The second sale's rows are appended right after, so
        // the reader must find where one sale ends.
        string rows = Tsv.SaleTsv(s);
        // Two sales in one day's file come back as two, each with its own rows.
        var other = new Sale { Kind = "VOID", ReceiptNo = 18, Time = s.Time.AddMinutes(1), Stamp = new Stamp { Till = "T1", Seq = 10 } };
        other.Lines.Add(new SaleLine { ProductId = "p2", Name = "Cup", Qty = -1m, Price = 40m });
        // The file starts with a # line and uses CRLF line ends, which the reader has to skip and
        // strip.
        List<Sale> read = Tsv.ParseSaleTsv("# sales\r\n" + rows + Tsv.SaleTsv(other));
        Assert.Equal(2, read.Count);
        Sale sb = read[0];
        Assert.Equal(new object[] { 17, s.Time, "SPLIT", 40m, 60m, 5m, 14m, "c1", "T1", 9L },
            new object[] { sb.ReceiptNo, sb.Time, sb.Tender, sb.PaidCash, sb.PaidCard, sb.Discount, sb.VatPercent,
                sb.CustomerId, sb.Stamp.Till, sb.Stamp.Seq });
        // Total is compared whole, so everything it is made from must come back alike.
        Assert.Equal(s.Total, sb.Total);
        Assert.Equal(new[] { 1.5m, 2m }, sb.Lines.Select(l => l.Qty));
        Assert.Equal("kg", sb.Lines[0].Unit);
        Assert.Equal(4m, sb.Lines[1].Discount);
        Assert.Equal("4242", sb.Pay.Single().Last4);
        Assert.True(sb.Pay.Single().IsTerminal);
        Assert.Equal(4m, sb.PromoSaving);
        Assert.Equal("VOID", read[1].Kind);
        // The void keeps its negative quantity; the sign is not dropped on the way through.
        Assert.Equal(-1m, read[1].Lines.Single().Qty);
    }
}
