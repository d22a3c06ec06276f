/*
 * Exercises the data Store keeps, used the way the main window uses it. Shop seeds two products,
 * Cart builds a Sale as the cart does, Commit runs the local commit steps in order, and Today
 * reads back today's sales. Most tests make their changes, call TestShop.Restart and then assert
 * on the reloaded state, so each value checked has gone through the data folder. Shift and credit
 * totals are read from Shifts.Summarize and the customer balance calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalteRio;
using Xunit;

/// <summary>The shop's data kept through Store, driven as the main window drives it,
/// each test on a fresh data folder.</summary>
public class StoreTests
{
    /// <summary>
    /// Shop assigns these. After a restart the objects are out of date, so tests read stock through
    /// Store.FindById(Tea.Id).
    /// </summary>
    static Product Tea, Cup;

    static void Shop()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // Tea sells at 20 with a cost of 12 and 10 in stock. Cup sells at 35 with a cost of 20 and
        // 4 in stock. The numbers in the comments below start from these.
        Tea = new Product { Id = Store.NewProductId(), Name = "Tea", Category = "Drinks", Price = 20m, Cost = 12m, Stock = 10m, Par = 5m };
        Cup = new Product { Id = Store.NewProductId(), Name = "Cup", Category = "Kitchen", Price = 35m, Cost = 20m, Stock = 4m, Par = 2m };
        Store.AddInCategory(Tea);
        Store.AddInCategory(Cup);
        Store.SaveProducts();
    }

    /// <summary>The cart as MainForm.BuildSale makes it.</summary>
    static Sale Cart(decimal discount, params object[] productQty)
    {
        // VatAdded is set only when a VAT percent above zero is configured.
        var s = new Sale { Time = DateTime.Now, Discount = discount, VatPercent = Store.VatPercent(), ServicePercent = Store.ServicePercent() };
        s.VatAdded = s.VatPercent > 0m && Store.VatAdded();
        // The arguments come in pairs of product and quantity. Convert.ToDecimal lets plain ints
        // pass as quantities, and an odd count ends with an index out of range.
        for (int i = 0; i < productQty.Length; i += 2)
        {
            var p = (Product)productQty[i];
            s.Lines.Add(new SaleLine { ProductId = p.Id, Name = p.Name, Category = p.Category, Price = p.SellPrice, Cost = p.Cost, Qty = Convert.ToDecimal(productQty[i + 1]) });
        }
        return s;
    }

    /// <summary>The local steps of MainForm.CommitSaleUnder.</summary>
    static Sale Commit(Sale s)
    {
        s.Cashier = Session.Name;
        // Points and stamps are worked out before the sale is stored, and they are written only
        // after AppendSale.
        List<PointsEntry> points = Store.PrepareSalePoints(s);
        StampEntry stamps = Store.PrepareSaleStamps(s);
        // A receipt number already set, as for a resumed held order, is kept.
        if (s.ReceiptNo <= 0) s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
        if (s.Tender == "CREDIT") Store.ChargeCreditSale(s);
        Store.WriteSalePoints(s, points);
        Store.WriteSaleStamps(s, stamps);
        // Stock is changed last, after everything else has been written.
        Store.ApplyStock(s, 1);
        return s;
    }

    static List<Sale> Today() { return Store.LoadSales(DateTime.Today, DateTime.Today); }

    [Fact]
    public void AFreshFolderGetsTheDefaultsAndTheOwnerSignsInByPassword()
    {
        TestShop.Fresh();
        // A fresh folder writes settings.txt at once with the defaults read below.
        Assert.True(File.Exists(Path.Combine(Store.DataDir, "settings.txt")));
        Assert.Equal("single", Store.Settings.Get("till_mode", ""));
        Assert.True(Store.Settings.GetBool("ask_amount", false));
        Assert.Equal(80, Store.Settings.GetInt("paper_mm", 0));
        Assert.True(Store.Settings.GetBool("money_right_migrated", false));   // the migration ran once
        Assert.False(Store.HasUsers());

        // The first-run form: the owner account, then a second start signs in by password.
        Store.CreateUser(" Owner ", "admin", "secret12");
        Store.CreateUser("Sam", "boss", "pass1234");
        TestShop.Restart();
        User owner = Store.FindUserByName("Owner");
        Assert.True(owner.IsAdmin);
        Assert.False(Store.FindUserByName("Sam").IsAdmin);   // only "admin" makes an owner
        Assert.Equal(2, Store.ActiveUsers().Count);
        Assert.True(Store.VerifyPassword(owner, "secret12"));
        Assert.False(Store.VerifyPassword(owner, "secret13"));
        Assert.False(Store.VerifyPassword(Store.FindUserByName("Sam"), "secret12"));
        // The password text does not appear anywhere in users.txt.
        Assert.DoesNotContain("secret12", File.ReadAllText(Path.Combine(Store.DataDir, "users.txt")));
    }

    [Fact]
    public void ProductsCustomersAndSuppliersComeBackAfterARestart()
    {
        Shop();
        // Matching ignores case and spaces around the name. The second call's empty phone leaves
        // "0100 200" as it was.
        Customer mona = Store.GetOrCreateCustomer(" Mona ", "0100 200");
        Assert.Same(mona, Store.GetOrCreateCustomer("mona", ""));   // the same name is the same customer
        // EnsureCustomer fills in the note, the tax number and the wholesale flag on the existing
        // customer.
        Store.EnsureCustomer(mona.Id, "", "", "pays monthly", "TX-9", true);
        Supplier nile = Store.GetOrCreateSupplier("Nile Foods", "0222");
        TestShop.Restart();

        Assert.Equal(new[] { "Tea", "Cup" }, Store.Products.Select(p => p.Name));
        Product tea = Store.FindById(Tea.Id);
        Assert.Equal(new object[] { 20m, 12m, 10m, "Drinks" }, new object[] { tea.Price, tea.Cost, tea.Stock, tea.Category });
        Customer c = Store.FindCustomer(mona.Id);
        Assert.Equal(new object[] { "Mona", "0100 200", "pays monthly", "TX-9", true },
            new object[] { c.Name, c.Phone, c.Note, c.TaxNo, c.Wholesale });
        Assert.Equal("0222", Store.FindSupplier(nile.Id).Phone);
        Assert.Single(Store.Customers);
        Assert.Contains("Drinks", Store.Categories());
    }

    [Fact]
    public void ASaleWithADiscountAndTwoPaymentsIsKeptAndTotalled()
    {
        Shop();
        Shifts.Open(100m);
        Sale s = Cart(5m, Tea, 2, Cup, 1);   // 40 + 35 - 5 = 70
        s.Tender = "SPLIT";
        s.PaidCash = 30m;
        s.PaidCard = 40m;
        s.Paid = 70m;
        // The card part is recorded with its last four digits and a reference.
        s.Pay.Add(SalePayment.ByHand(40m, "4242", "A77"));
        Commit(s);
        Sale next = Commit(Cart(0m, Tea, 1));

        // Receipt numbers are counted from 1 in a fresh folder.
        Assert.Equal(1, s.ReceiptNo);
        Assert.Equal(2, next.ReceiptNo);
        TestShop.Restart();
        Sale kept = Today().Single(x => x.ReceiptNo == 1);
        Assert.Equal(70m, kept.Total);
        Assert.Equal(new object[] { "SPLIT", 30m, 40m, 2 }, new object[] { kept.Tender, kept.CashPart, kept.CardPart, kept.Lines.Count });
        Assert.Equal("4242", kept.Pay.Single().Last4);
        Assert.Equal("Owner", kept.Cashier);
        Assert.True(kept.Stamp.IsSet);
        Assert.Equal(7m, Store.FindById(Tea.Id).Stock);   // 10 - 2 - 1
        // Peek shows the next number, 3, without using it up.
        Assert.Equal(3, Store.PeekReceiptNo());

        ShiftSummary day = Shifts.Summarize(null, false);
        // Two receipts total 70 + 20 = 90. Cash is 30 + 20 = 50, with the second sale paid in
        // cash. Card is 40, the discount is 5, and items are 2 + 1 + 1 = 4.
        Assert.Equal(new object[] { 2, 90m, 50m, 40m, 5m, 4m }, new object[] { day.Receipts, day.Sales, day.CashSales, day.CardSales, day.Discounts, day.Items });
        ShiftSummary shift = Shifts.Summarize(Shifts.Current());
        Assert.Equal(100m, shift.Shift.Float);
        Assert.Equal(150m, shift.Expected);   // the float and the cash parts
    }

    [Fact]
    public void AReturnAgainstASaleAndAVoid()
    {
        Shop();
        Sale s = Commit(Cart(10m, Tea, 2, Cup, 2));   // 40 + 70 - 10 = 100
        Sale other = Commit(Cart(0m, Cup, 1));

        // One of the two cups is returned and paid back in cash. The return gets receipt number 3
        // and points back to the sale by RefNo.
        Sale back = Store.ReturnSale(s, new List<SaleLine> { new SaleLine { ProductId = Cup.Id, Name = "Cup", Price = 35m, Cost = 20m, Qty = 1m } }, "CASH");
        Assert.Equal(new object[] { "RETURN", s.ReceiptNo, 3 }, new object[] { back.Kind, back.RefNo, back.ReceiptNo });
        Assert.Equal(-31.82m, back.Total);   // 35 less its share of the receipt discount (35 × 10 / 110)
        Assert.Equal(2m, Store.FindById(Cup.Id).Stock);   // 4 - 2 - 1 + 1
        // No more than is left can come back, and a sale with returns can't be voided.
        Assert.Throws<InvalidOperationException>(() => Store.CheckReturn(s, new List<SaleLine> { new SaleLine { ProductId = Cup.Id, Qty = 2m } }));
        Assert.Throws<InvalidOperationException>(() => Store.VoidSale(s));

        Store.VoidSale(other);
        Assert.True(Store.IsVoided(other));
        // The void reuses the voided receipt's number and carries the negative of its total.
        Sale v = Today().Single(x => x.Kind == "VOID");
        Assert.Equal(other.ReceiptNo, v.ReceiptNo);
        Assert.Equal(-35m, v.Total);
        Assert.Equal(3m, Store.FindById(Cup.Id).Stock);   // the void put its cup back
        // A receipt can be voided only once.
        Assert.Throws<InvalidOperationException>(() => Store.VoidSale(other));

        ShiftSummary day = Shifts.Summarize(null, false);
        // The voided receipt is no longer counted, as the reports count it.
        Assert.Equal(new object[] { 1, 1, 1, 100m, 31.82m }, new object[] { day.Receipts, day.Voids, day.Returns, day.Sales, day.Refunds });
        // Cash taken less refunds: 100 - 31.82 = 68.18.
        Assert.Equal(68.18m, day.CashSales - day.Refunds);
    }

    [Fact]
    public void AHeldOrderIsSavedAndResumed()
    {
        Shop();
        // MainForm.ParkCart
        var held = new HeldOrder { No = Store.NextReceiptNo(), Time = DateTime.Now, Cashier = Session.Name, Discount = 2m };
        held.Lines.Add(new SaleLine { ProductId = Tea.Id, Name = "Tea", Price = 20m, Cost = 12m, Qty = 3m });
        Store.SaveHeld(held);
        TestShop.Restart();
        Assert.Equal(1, Store.ParkedCount());

        // MainForm.ResumeHeld, then the cart is paid under the held number and the hold goes.
        HeldOrder h = Store.LoadHeld().Single();
        // HeldInCart marks the order as being in the cart, so it is no longer counted as parked.
        Store.HeldInCart = h.No;
        Assert.Equal(0, Store.ParkedCount());
        // 3 × 20 - 2 = 58.
        Assert.Equal(58m, h.Total);
        Sale s = Cart(h.Discount, Tea, 3);
        // Because the number is already set, Commit keeps it and takes no new one.
        s.ReceiptNo = h.No;
        Commit(s);
        // The hold is deleted and the cart mark cleared only after the sale is stored.
        Store.DeleteHeld(h.No);
        Store.HeldInCart = 0;
        Assert.Empty(Store.LoadHeld());
        Assert.Equal(58m, Today().Single().Total);
        Assert.Equal(1, Today().Single().ReceiptNo);
    }

    [Fact]
    public void ACustomersCreditSaleOnAccountPaymentAndBalance()
    {
        Shop();
        Customer c = Store.GetOrCreateCustomer("Mona", "0100");
        Shifts.Open(0m);
        Sale onAccount = Cart(0m, Cup, 2);
        onAccount.Tender = "CREDIT";
        onAccount.CustomerId = c.Id;
        onAccount.CustomerName = c.Name;
        Commit(onAccount);
        // 2 × 35 = 70 charged to the customer's account.
        Assert.Equal(70m, Store.CustomerBalance(c.Id));

        Store.AppendCredit("PAYMENT", c, 30m, 0, "");   // CreditForm.RecordPayment
        TestShop.Restart();
        Assert.Equal(40m, Store.CustomerBalance(c.Id));
        Assert.Equal(40m, Store.CustomersWithBalances().Single(x => x.Id == c.Id).Balance);
        Assert.Equal(new[] { "CHARGE", "PAYMENT" }, Store.CreditFor(c.Id).Select(e => e.Type));
        ShiftSummary shift = Shifts.Summarize(Shifts.Current());
        // Expected cash is the float of 0 plus the 30 paid on account. The 70 on credit brought no
        // cash in.
        Assert.Equal(new object[] { 70m, 0m, 30m, 30m }, new object[] { shift.CreditSales, shift.CashSales, shift.CreditPayments, shift.Expected });

        // A second sale on account voided: its charge is taken back.
        Sale more = Cart(0m, Tea, 1);
        more.Tender = "CREDIT";
        more.CustomerId = c.Id;
        more.CustomerName = c.Name;
        Commit(more);
        // 40 + 20 = 60. The void then takes the 20 charge back.
        Assert.Equal(60m, Store.CustomerBalance(c.Id));
        Store.VoidSale(more);
        Assert.Equal(40m, Store.CustomerBalance(c.Id));
        // A charge lost between the sale and the ledger is booked once at the next start.
        Sale lost = Cart(0m, Tea, 1);
        lost.Tender = "CREDIT";
        lost.CustomerId = c.Id;
        lost.CustomerName = c.Name;
        // The sale is stored without ChargeCreditSale, as if the charge had been lost before
        // reaching the ledger.
        lost.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(lost);
        // RepairCredit books the one missing charge. A second run finds nothing to book, and the
        // balance is 40 + 20 = 60.
        Assert.Equal(1, Store.RepairCredit());
        Assert.Equal(0, Store.RepairCredit());
        Assert.Equal(60m, Store.CustomerBalance(c.Id));
    }
}
