using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

public class StockScreensTests
{
    static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static void Call(object o, string name)
    {
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(o, null);
    }

    static void Select(InventoryForm f, Product p)
    {
        ListView lv = Field<ListView>(f, "_lv");
        foreach (ListViewItem it in lv.Items) it.Selected = it.Tag == p;
    }

    // Runs a desk button whose screen opens modal, and reads the first column set of its list once it is up.
    static List<string> ListOf<TForm>(EventHandler click, int col) where TForm : Form
    {
        List<string> seen = null;
        var t = new Timer { Interval = 50 };
        t.Tick += delegate
        {
            TForm f = Application.OpenForms.OfType<TForm>().FirstOrDefault();
            if (f == null) return;
            t.Stop();
            seen = Field<ListView>(f, "_list").Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text).ToList();
            f.Close();
        };
        t.Start();
        click(null, EventArgs.Empty);
        t.Dispose();
        return seen;
    }

    [Fact]
    public void InventoryShowsStockAndLowStockAndReceivesAScannedItem()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Product rice = Add("Rice", 30m, 10, "111"), beans = Add("Beans", 12m, 4, "222");
        rice.Cost = 20m;
        Store.ReceiveDelivery(rice, 2, 20m, null, DateTime.MinValue, "", "", "Owner");
        Store.ReceiveDelivery(beans, 10, 8m, null, DateTime.MinValue, "", "", "Owner");

        using (var f = new InventoryForm(InventoryForm.TabLow))
        {
            // Stock tab: each product with its stock and par.
            ListViewItem r = Field<ListView>(f, "_lv").Items.Cast<ListViewItem>().Single(i => i.Tag == rice);
            Assert.Equal(Fmt.Qty(2m), r.SubItems[2].Text);
            Assert.Equal(Fmt.Qty(10m), r.SubItems[3].Text);
            // Low tab: only the product at or under 25 % of its par, with what to order and its cost.
            ListViewItem low = Field<ListView>(f, "_lvLow").Items.Cast<ListViewItem>().Single();
            Assert.Equal("Rice", low.Text);
            Assert.Equal(Fmt.Qty(8m), low.SubItems[4].Text);
            Assert.Equal(Fmt.Money(160m), low.SubItems[5].Text);

            // A barcode scanned into the search box receives one piece.
            TextBox search = Field<TextBox>(f, "_search");
            search.Text = "111";
            Call(f, "ScanReceive");
            Assert.Equal(3m, rice.Stock);
            Assert.Equal("", search.Text);
            // An unknown barcode receives nothing.
            search.Text = "999";
            Call(f, "ScanReceive");
            Assert.Equal(3m, rice.Stock);
            Assert.Equal(10m, beans.Stock);
        }
        TestShop.Restart();
        Assert.Equal(3m, Store.FindById(rice.Id).Stock);
        Assert.Equal(new[] { "receive", "receive" }, StockLog.All().Where(m => m.ProductId == rice.Id).Select(m => m.Kind));
        Assert.Empty(StockLog.Check().Mismatches);
    }

    [Fact]
    public void WasteTypedOnTheWasteScreenLeavesStockWithItsReason()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_recipes", true);
        Product milk = Add("Milk", 20m, 10);
        Store.ReceiveDelivery(milk, 8, 12m, null, DateTime.MinValue, "", "", "Owner");

        using (var f = new InventoryForm(InventoryForm.TabStock))
        {
            f.Show();
            Select(f, milk);
            // The waste screen opens modal: fill it in as a person would, once it is up.
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                WasteForm w = Application.OpenForms.OfType<WasteForm>().FirstOrDefault();
                if (w == null) return;
                t.Stop();
                var all = new List<Control>();
                var todo = new Stack<Control>(new Control[] { w });
                while (todo.Count > 0) { Control c = todo.Pop(); all.Add(c); foreach (Control k in c.Controls) todo.Push(k); }
                Field<TextBox>(w, "_qty").Text = "3";
                Field<TextBox>(w, "_note").Text = "dropped\tcrate";
                all.OfType<Button>().Single(b => (b.Tag as string) == "damaged").PerformClick();
                all.OfType<Button>().Single(b => b.Text == L.T("waste")).PerformClick();
            };
            t.Start();
            Call(f, "WasteSelected");
            t.Dispose();
        }
        Assert.Equal(5m, milk.Stock);
        var m = StockLog.All().Single(x => x.ProductId == milk.Id && x.Kind == Waste.Kind);
        Assert.Equal(-3m, m.Delta);
        Assert.Equal("waste:damaged dropped crate", m.Ref);
        TestShop.Restart();
        Assert.Equal(5m, Store.FindById(milk.Id).Stock);
        // The reason as stored: a code of its own letters, "other" when there are none.
        Assert.Equal("waste:expired", Waste.Reference(" Expired! ", ""));
        Assert.Equal("waste:other x", Waste.Reference("??", " x "));
    }

    [Fact]
    public void StockAlertsListTheProductsUnderTheMarginFloor()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Assert.True(StockAlertsDesk.Allowed);
        Product thin = Add("Thin", 10m, 0), thinner = Add("Thinner", 10m, 0), fat = Add("Fat", 10m, 0), off = Add("Off", 10m, 0);
        thin.Cost = 7m; thinner.Cost = 9m; fat.Cost = 2m; off.Cost = 9.5m; off.Active = false;
        // No floor set: nothing is listed.
        Assert.Empty(StockAlertsDesk.Squeezed());
        Store.Settings.Set("margin_floor_pct", 40);
        List<SqueezedLine> rows = StockAlertsDesk.Squeezed();
        Assert.Equal(new[] { "Thinner", "Thin" }, rows.Select(r => r.Name));
        Assert.All(rows, r => Assert.True(r.SuggestedPrice > 10m && r.MarginPct < 40));
        // The inventory screen's stock-alerts tab lists them the same.
        // (With expiry dates on and no recipes, as a fresh shop has it, it is the fourth tab.)
        using (var f = new InventoryForm(3))
        {
            Assert.Equal(3, Field<int>(f, "_staTab"));
            object tab = Field<object>(f, "_sta");
            ListView sqz = (ListView)tab.GetType().GetField("_sqz", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tab);
            Assert.Equal(new[] { "Thinner", "Thin" }, sqz.Items.Cast<ListViewItem>().Select(i => i.Text));
        }
    }

    [Fact]
    public void RestockSuggestsWhatIsShortAndListsDeadStockAndExpiringLots()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_lots", true);
        var clock = new FixedClock { At = new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero) };
        Host.Clock = clock;
        try
        {
            Product old = Add("Old jam", 9m, 0);
            Store.ReceiveDelivery(old, 5, 4m, null, DateTime.MinValue, "", "", "Owner");
            clock.At = clock.At.AddDays(92);
            DateTime today = Host.Clock.Today;
            Product rice = Add("Rice", 30m, 10), packs = Add("Oil", 50m, 10), full = Add("Salt", 4m, 5);
            packs.UnitsPerPack = 6;
            Store.ReceiveDelivery(rice, 3, 20m, null, today.AddDays(5), "R-5", "", "Owner");
            Store.ReceiveDelivery(rice, 1, 20m, null, today.AddDays(-1), "R-old", "", "Owner");
            Store.ReceiveDelivery(packs, 2, 40m, null, today.AddDays(60), "O-60", "", "Owner");
            Store.ReceiveDelivery(full, 9, 2m, null, DateTime.MinValue, "", "", "Owner");

            // Nothing sold: an order brings each short product up to its par, in whole packs.
            RstPlan plan = RstDesk.Plan();
            List<RstLine> lines = plan.Groups.SelectMany(g => g.Lines).OrderBy(l => l.Name).ToList();
            Assert.Equal(new[] { "Oil", "Rice" }, lines.Select(l => l.Name));
            Assert.Equal(2, lines[0].Packs);
            Assert.Equal(12m, lines[0].Qty);
            Assert.Equal(6m, lines[1].Qty);
            // What has not sold for the dead-stock days is listed at cost; the fresh deliveries are not.
            RstDead dead = Assert.Single(plan.Dead);
            Assert.Equal("Old jam", dead.Name);
            Assert.Equal(20m, dead.Value);

            // The expiry list: soonest first, the expired lot marked; lots far off only on the full list.
            List<XpRow> board = RstDesk.Board(false);
            Assert.Equal(new[] { "R-old", "R-5" }, board.Select(r => r.Ref));
            Assert.True(board[0].Expired);
            Assert.Equal(5, board[1].DaysLeft);
            Assert.Equal(3, RstDesk.Board(true).Count);

            // The desk's two screens show the same, once purchasing and the two switches are on.
            Store.Settings.Set("feat_purchasing", true);
            RstSettings set = RstDesk.Settings();
            set.Reorder = true; set.Expiry = true;
            RstDesk.Save(set);
            var buttons = RstDesk.Buttons(null).ToDictionary(b => b.Key, b => b.Value);
            Assert.Equal(new[] { "Oil", "Rice" }, ListOf<RstReorderForm>(buttons[L.T("rst_d_reorder")], 1).OrderBy(n => n));
            Assert.Equal(new[] { "R-old", "R-5" }, ListOf<RstExpiryForm>(buttons[L.T("rst_d_expiry")], 1));

            // An item's own rule stays with its product when another product has the same name.
            Product milk = Add("Milk", 5m, 1), milk2 = Add("Milk", 5m, 1);
            Dictionary<string, string> map = RstDesk.Settings().ToMap();
            map["rst_p:" + milk2.Id] = "cover=21";
            RstDesk.Save(RstSettings.From(map));
            Answer(() => RstSettingsForm.Open(null), f => Click(f, L.T("rst_d_save")));
            Assert.Equal(21, RstDesk.Settings().Product(milk2.Id).Cover);
            Assert.False(RstDesk.Settings().ToMap().ContainsKey("rst_p:" + milk.Id));
        }
        finally { Host.Clock = new SystemClock(); }
    }
}
