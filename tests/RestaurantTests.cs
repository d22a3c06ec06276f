/*
 * Restaurant and delivery flows, driven through the till's forms and the table, kitchen and
 * delivery stores. These flows cover table orders sent in rounds to the kitchen, split and paid in
 * parts, and bills moved and merged with their kitchen tickets. They also cover the kitchen screen
 * over the till's TCP server, waiter limits, phone delivery with driver settlement, recipes taking
 * ingredients from stock, the accounting export and the trial's refusal to publish a menu. Forms
 * are driven by queued Answer steps from TestUi, each pairing a window type with what to do in it,
 * listed in the order the windows are expected to open. Results are read back from the stores,
 * sometimes after TestShop.Restart, so they show what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalteRio;
using System.Windows.Forms;
using Xunit;
using static TestUi;

public class RestaurantTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one.
    /// </summary>
    public RestaurantTests() { StopAnswers(); }

    static Product Dish(string name, decimal price)
    {
        // Cook is set so the dish's lines go to the kitchen when sent.
        Product p = new Product { Id = Store.NewProductId(), Name = name, Category = "Mains", Price = price, Cook = true };
        Store.Products.Add(p);
        Store.SaveProducts();
        return p;
    }

    static void Kitchen()
    {
        // Turns on the kitchen and the tables features and saves them, so forms opened afterwards
        // see both.
        Store.Settings.Set("kitchen_enabled", true);
        Store.Settings.Set("feat_tables", true);
        Store.Settings.Save();
    }

    static int FreePort() { return StandInHttp.FreePort(); }

    static Button WaitFor(Control root, string text)
    {
        // Polls up to 200 times, 25 ms apart (about five seconds), pumping messages each time so a
        // window that builds its buttons later gets to show them. On timeout it returns null, and
        // callers assert on that.
        for (int i = 0; i < 200; i++)
        {
            Application.DoEvents();
            Button b = Find(root, text);
            if (b != null) return b;
            System.Threading.Thread.Sleep(25);
        }
        return null;
    }

    static MainForm Till()
    {
        MainForm till = Track(new MainForm());
        // The size is set after Show, and DoEvents lets the layout run before tests look for
        // buttons.
        till.Show(); till.Size = new System.Drawing.Size(1366, 768);
        Application.DoEvents();
        return till;
    }

    /// <summary>A handler of the till that no button names: the phone-order button is labelled L.T("") in the
    /// first commit, so it can not be found by its text (the till keeps its handlers private).</summary>
    static void Handler(MainForm till, string name, params object[] args)
    {
        // GetMethod without argument types throws if the name is overloaded, and the args must
        // match the private method's parameters.
        typeof(MainForm).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(till, args);
    }

    static void Set<T>(Form f, string field, Action<T> how)
    {
        // Hands a private instance field of the form to the action, so a test can fill a box or
        // pick an entry the form does not expose.
        how((T)f.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f));
    }

    static (Type, Action<Form>) PickTable(string label)
    {
        // A table button's text is either the label alone or the label followed by a newline and
        // more text, so both shapes are matched.
        return (typeof(TablePickForm), f => Find(f, b => b.Text == label || b.Text.StartsWith(label + "\n")).PerformClick());
    }

    /// <summary>
    /// A step keyed on the base Form type that only closes the window, for notices that need no
    /// answer.
    /// </summary>
    static readonly (Type, Action<Form>) Dismiss = (typeof(Form), f => f.Close());

    [Fact]
    public void TableOrderHeldSecondRoundGoesToKitchenThenSplitAndPaidInParts()
    {
        TestShop.Fresh(); TestShop.Owner(); Kitchen();
        Product soup = Dish("Soup", 10m), fish = Dish("Fish", 30m);
        // The third spot on the floor, so the test does not depend on how tables are named.
        string t3 = WaiterDesk.Spots()[2].Label;

        // Two guests, soup x 2 with a note, as the first kitchen round. The second Send adds fish
        // as a second round to the same bill.
        HeldOrder o = WaiterDesk.Send(t3, 2, new List<WaiterLine> { new WaiterLine { P = soup, Qty = 2 } }, "no salt");
        WaiterDesk.Send(t3, 0, new List<WaiterLine> { new WaiterLine { P = fish } }, "");
        WaiterSpot spot = WaiterDesk.Spot(t3);
        Assert.True(spot.Busy);
        Assert.Equal(2, spot.Held.Lines.Count);
        // 2 x 10 soup + 30 fish = 50 on the one held bill.
        Assert.Equal(50m, spot.Held.Total);

        List<KitchenOrder> tickets = Store.LoadKitchenOrders();
        Assert.Equal(2, tickets.Count);
        // Both rounds carry the bill's number. The second round's key contains "-2" and holds only
        // the fish.
        Assert.All(tickets, k => Assert.Equal(o.No, k.OrderNo));
        KitchenOrder round2 = tickets.Single(k => k.Key.Contains("-2"));
        Assert.Single(round2.Lines);
        Assert.Contains(round2.Lines[0], x => x.Contains("Fish"));

        HeldOrder part = TableOps.Split(spot.Held, new List<SplitAsk> { new SplitAsk(1, 1) });
        Assert.Equal(30m, part.Total);
        Assert.Equal(o.No, part.KitchenNo);
        HeldOrder rest = Store.LoadHeld().Single(h => h.No == o.No);
        Assert.Equal(20m, rest.Total);

        // At the till: the table, pay, its two bills on the held board, the rest paid in two parts (cash, then card).
        using (MainForm till = Till())
        {
            // The waiter tables screen picks the table and opens payment. The board then shows its
            // bills with the original selected, and the parts window is answered twice: once paid
            // in cash, then after a notice is closed, the card part.
            Answer((typeof(WaiterTablesForm), f =>
                {
                    Find(f, x => x.Text.StartsWith(t3 + "\n")).PerformClick();
                    Find(f, L.T("wo_pay_open")).PerformClick();
                }),
                (typeof(TablesForm), f =>
                {
                    ListView held = All<ListView>(f).Single();
                    Assert.Equal(o.No, ((HeldOrder)held.SelectedItems[0].Tag).No);
                    Find(f, L.T("tb_parts_btn")).PerformClick();
                    held.Items.Cast<ListViewItem>().Single(i => ((HeldOrder)i.Tag).No == o.No).Selected = true;
                    Find(f, L.T("tb_parts_btn")).PerformClick();
                }),
                (typeof(PartsForm), f => Find(f, L.T("tb_parts_btn")).PerformClick()),
                Dismiss,
                (typeof(PartsForm), f => { Find(f, L.T("card_part")).PerformClick(); Find(f, L.T("tb_parts_btn")).PerformClick(); }));
            Find(till, L.T("tables")).PerformClick();
        }
        // Only the split-off bill is left held. The remaining 20 was paid as one sale of 10 cash
        // and 10 card, tendered as SPLIT.
        Assert.Equal(part.No, Store.LoadHeld().Single().No);
        Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today.AddDays(1)).Single();
        Assert.Equal((20m, "SPLIT", 10m, 10m), (sale.Total, sale.Tender, sale.PaidCash, sale.PaidCard));
    }

    [Fact]
    public void KitchenDisplayOverTheTillsServerSeesPausesAndBumpsATicket()
    {
        TestShop.Fresh(); TestShop.Owner(); Kitchen();
        Product soup = Dish("Soup", 10m);
        HeldOrder o = WaiterDesk.Send(WaiterDesk.Spots()[0].Label, 2, new List<WaiterLine> { new WaiterLine { P = soup } }, "fast");
        KitchenServer server = new KitchenServer();
        // The till's server is started on a free port, and the finally block stops it even when an
        // assertion fails.
        server.Start(FreePort());
        try
        {
            // The kitchen screen on "another PC": network mode pointed at the till's server.
            Store.Settings.Set("kitchen_connect", "network");
            Store.Settings.Set("kitchen_server_ip", "127.0.0.1");
            Store.Settings.Set("kitchen_port", server.Port);
            // The kitchen screen is built after the network settings are set, so it connects to
            // the server rather than reading the store directly.
            using (KitchenForm kds = new KitchenForm())
            {
                kds.Show();
                Button start = WaitFor(kds, L.T("kds_start"));
                Assert.NotNull(start);
                start.PerformClick();
                // The start press is seen on the till's side as the ticket's status turning to
                // PREP.
                Assert.NotNull(WaitFor(kds, L.T("kds_ready")));
            }
            Assert.Equal("PREP", Store.LoadKitchenOrders().Single().Status);

            // A separate network source talks to the same server. Pausing, marking done and
            // clearing are each checked against the till's stored tickets.
            IKitchenSource net = new NetworkKitchenSource("127.0.0.1", server.Port);
            KitchenOrder seen = net.Load().Single();
            Assert.Equal(o.No, seen.OrderNo);
            // A ticket's key is the order number with .txt, and it carries the note given when the
            // order was sent.
            Assert.Equal(o.No + ".txt", seen.Key);
            Assert.Equal("fast", seen.Note);
            net.SetPaused(seen, true);
            Assert.True(Store.LoadKitchenOrders().Single().Paused);
            net.SetStatus(seen, "DONE");
            Assert.Equal("DONE", Store.LoadKitchenOrders().Single().Status);
            net.ClearDone();
            Assert.Empty(Store.LoadKitchenOrders());
            Assert.Empty(net.Load());
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void WaiterOrdersOnATabletScreenButMayNotTakeTheMoney()
    {
        TestShop.Fresh(); TestShop.Owner(); Kitchen();
        Product soup = Dish("Soup", 10m);
        User waiter = Store.CreateUser("Sam", "cashier", "secret12");
        // The waiter preset replaces the cashier role's rights, and Session.Current makes this
        // user the one signed in.
        waiter.Perms = string.Join(",", Perms.PresetRights("waiter"));
        Store.SaveUsers();
        Session.Current = waiter;
        Assert.True(WaiterDesk.WaiterOnly);
        string t2 = WaiterDesk.Spots()[1].Label;

        // Starts true, so the assertion fails if the tables screen never ran the step that sets
        // it.
        bool payShown = true;
        Answer((typeof(WaiterTablesForm), f =>
            {
                // A tablet-sized window. The pay button must be absent at this size for a waiter.
                f.ClientSize = new System.Drawing.Size(1024, 600);
                payShown = Find(f, L.T("wo_pay_open")) != null;
                Find(f, b => b.Text.StartsWith(t2 + "\n")).PerformClick();
                Find(f, L.T("wo_add_order")).PerformClick();
            }),
            (typeof(WaiterOrderForm), f =>
            {
                Application.DoEvents();
                Find(f, b => b.Text.StartsWith("Soup")).PerformClick();
                Find(f, L.T("wo_review")).PerformClick();
            }),
            (typeof(WaiterReviewForm), f => Find(f, L.T("wo_send")).PerformClick()),
            (typeof(WaiterTablesForm), f => f.Close()));
        bool payOff;
        // Pick opens the tables screen that the queued steps drive; it returns null because the
        // screen is closed without resuming a bill.
        HeldOrder resumed = WaiterTablesForm.Pick(null, true, out payOff);

        Assert.Null(resumed);
        Assert.False(payShown);
        HeldOrder held = WaiterDesk.Spot(t2).Held;
        // The held bill is under the waiter's name, with one soup at 10 and one kitchen ticket.
        Assert.Equal("Sam", held.Cashier);
        Assert.Equal(10m, held.Total);
        Assert.Single(Store.LoadKitchenOrders());
    }

    [Fact]
    public void PhoneDeliveryOrderGoesOutWithADriverIsPaidAndTheDriverSettles()
    {
        TestShop.Fresh(); TestShop.Owner();
        Store.Settings.Set("feat_delivery", true);
        Store.Settings.Set("ask_amount", false);
        // One area with a fee of 5 and one driver with a float of 50, both as JSON in the
        // settings.
        Store.Settings.Set("dlv_areas", "[{\"id\":\"n\",\"name\":\"North\",\"fee\":5}]");
        Store.Settings.Set("dlv_drivers", "[{\"id\":\"d1\",\"name\":\"Ali\",\"float\":50}]");
        Store.Settings.Save();
        Dish("Pizza", 40m);

        using (MainForm till = Till())
        {
            Answer((typeof(PhoneOrderForm), f =>
            {
                Set<TextBox>(f, "_phone", x => x.Text = "0100 555 1234");
                Set<TextBox>(f, "_name", x => x.Text = "Mona");
                Set<TextBox>(f, "_text", x => x.Text = "12 Nile St");
                // Index 1 of each list is used to pick the area and the driver.
                Set<ComboBox>(f, "_area", x => x.SelectedIndex = 1);
                Set<ComboBox>(f, "_drv", x => x.SelectedIndex = 1);
                Find(f, L.T("ok")).PerformClick();
            }));
            // The phone-order handler is private and reached by reflection; the queued step fills
            // the customer and confirms.
            Handler(till, "PhoneOrder");
            // Opened again and confirmed as it stands, the order adds neither Mona nor her address twice.
            Answer((typeof(PhoneOrderForm), f => Find(f, L.T("ok")).PerformClick()));
            Handler(till, "PhoneOrder");
            // One pizza is rung up and held, which puts it in the delivery store as an open order.
            Find(till, b => b.Text.StartsWith("Pizza")).PerformClick();
            Find(till, L.T("hold")).PerformClick();

            HeldOrder held = DeliveryStore.Open().Single();
            Assert.Equal("Ali", held.Order.DriverName);
            Assert.Equal("North", held.Order.AreaName);
            // 40 for the pizza + 5 area fee = 45.
            Assert.Equal(45m, held.Total);
            // The phone number typed with spaces is looked up by its digits only, and the address
            // was stored once despite the second confirm.
            Customer mona = DeliveryStore.ByPhone("01005551234").Single();
            Assert.Equal("12 Nile St", mona.Addresses.Single().Text);

            // The queue moves it on (new, preparing, out) and hands it back to the till to be paid.
            Answer((typeof(DeliveryQueueForm), f =>
            {
                ListView lv = ((DeliveryQueueForm)f).List;
                lv.Items[0].Selected = true;
                // Each dlv_next moves the selected order one status on, and the selection is set
                // again before each press. Two presses reach "out".
                Find(f, L.T("dlv_next")).PerformClick();
                lv.Items[0].Selected = true;
                Find(f, L.T("dlv_next")).PerformClick();
                Assert.Equal("out", DeliveryStore.Open().Single().Order.Status);
                lv.Items[0].Selected = true;
                Find(f, L.T("dlv_deliver")).PerformClick();
            }));
            Find(till, L.T("dlv_queue")).PerformClick();
            // Delivering hands the order back to the till, where pay closes it as a sale.
            Find(till, L.T("pay")).PerformClick();
        }
        Assert.Empty(DeliveryStore.Open());
        Sale sale = Store.LoadSales(DateTime.Today, DateTime.Today).Single();
        Assert.Equal("delivered", sale.Order.Status);
        Assert.Equal(45m, sale.Total);

        // The driver brings back the float and the cash; 5 short.
        using (DriverSettleForm settle = new DriverSettleForm())
        {
            settle.Show();
            ListView rows = All<ListView>(settle).Single();
            Assert.Single(rows.Items);
            rows.Items[0].Selected = true;
            // The driver went out with a 50 float and collected 45, so 95 was due; 90 returned
            // gives a variance of -5.
            All<TextBox>(settle).Last().Text = "90";
            // Closes whatever notice the settle button brings up.
            Answer((typeof(Form), f => f.Close()));
            Find(settle, L.T("dlv_settle_btn")).PerformClick();
        }
        DriverSettlement done = DeliveryStore.LoadSettlements().Single();
        Assert.Equal(45m, done.Collected);
        Assert.Equal(-5m, done.Variance);
        // After settling, the driver has no unsettled orders left.
        Assert.Empty(DeliveryStore.DriverRows(out _).Single().Unsettled);

        using (DeliveryReportForm report = new DeliveryReportForm())
        {
            ListView[] lists = All<ListView>(report).ToArray();
            // The first list is by channel and the third by driver. The channel row holds 1 order
            // worth 45, and the driver row shows the 5 shortfall.
            ListViewItem byChannel = lists[0].Items[0], driver = lists[2].Items[0];
            Assert.Equal(new[] { "1", Fmt.Money(45m) }, new[] { byChannel.SubItems[1].Text, byChannel.SubItems[2].Text });
            Assert.Equal("Ali", driver.Text);
            Assert.Equal(Fmt.Money(5m), driver.SubItems[4].Text);
        }

        // A channel the shop added, deleted in the delivery setup, is gone once saved.
        Store.Settings.Set("dlv_channels", "[{\"code\":\"myapp\",\"name\":\"My App\",\"app\":true}]");
        using (DeliverySetupForm setup = new DeliverySetupForm())
        {
            setup.Show();
            DataGridView channels = All<DataGridView>(setup).First();
            channels.Rows.Remove(channels.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == "myapp"));
            Find(setup, L.T("save")).PerformClick();
        }
        // Saving the grid drops the removed channel from the stored list.
        Assert.Null(OrderChannels.Find(DeliveryStore.Channels(), "myapp"));
    }

    [Fact]
    public void RecipeMadeOnItsScreenTakesTheIngredientsFromStockWhenTheDishSells()
    {
        TestShop.Fresh(); TestShop.Owner();
        Store.Settings.Set("feat_recipes", true);
        Store.Settings.Set("ask_amount", false);
        Store.Settings.Save();
        // Ingredients with stock, par and a cost per kg. They are added to the list, and the
        // dish's save stores them with it.
        Product flour = new Product { Id = Store.NewProductId(), Name = "Flour", Unit = "kg", Ingredient = true, Stock = 5, Par = 10, Cost = 2 };
        Product cheese = new Product { Id = Store.NewProductId(), Name = "Cheese", Unit = "kg", Ingredient = true, Stock = 2, Par = 4, Cost = 10 };
        Store.Products.Add(flour); Store.Products.Add(cheese);
        Product pizza = Dish("Pizza", 40m);

        using (RecipeForm recipe = new RecipeForm(pizza))
        {
            recipe.Show();
            // Each recipe line is typed in grams though the stock is kept in kg.
            foreach (var (name, grams) in new[] { ("Flour", "250"), ("Cheese", "100") })
            {
                Answer((typeof(RecipeLineForm), f =>
                {
                    TextBox[] boxes = All<TextBox>(f).ToArray();
                    boxes[0].Text = name;
                    boxes[1].Text = grams;
                    All<ComboBox>(f).Single().Text = "g";
                    Find(f, L.T("ok")).PerformClick();
                }));
                Find(recipe, L.T("recipe_add")).PerformClick();
            }
            Find(recipe, L.T("save")).PerformClick();
        }
        // Cost from the recipe: 0.25 kg x 2 + 0.1 kg x 10 = 0.5 + 1.0 = 1.5.
        Assert.Equal(1.5m, Store.FindById(pizza.Id).Cost);

        using (MainForm till = Till())
        {
            // Ingredients get no tile on the till.
            Assert.Null(Find(till, b => b.Text.StartsWith("Flour")));
            Button tile = Find(till, b => b.Text.StartsWith("Pizza"));
            // Two pizzas sold take 0.5 kg of flour and 0.2 kg of cheese.
            tile.PerformClick(); tile.PerformClick();
            Find(till, L.T("pay")).PerformClick();
        }
        // Restart reloads from disk, so 5 - 0.5 = 4.5 and 2 - 0.2 = 1.8 prove the stock change was
        // saved.
        TestShop.Restart();
        Assert.Equal(4.5m, Store.FindById(flour.Id).Stock);
        Assert.Equal(1.8m, Store.FindById(cheese.Id).Stock);
    }

    [Fact]
    public void ADishOfUntrackedIngredientsIsSavedFromTheEditor()
    {
        TestShop.Fresh(); TestShop.Owner();
        Store.Settings.Set("feat_recipes", true);
        Store.Settings.Save();
        Product salt = new Product { Id = Store.NewProductId(), Name = "Salt", Unit = "kg", Ingredient = true };   // no par: not stock-tracked
        Store.Products.Add(salt);
        Product soup = Dish("Soup", 10m);
        // The recipe is held as product id, amount and unit separated by colons.
        soup.Recipe = salt.Id + ":0.01:kg";
        Store.SaveProducts();
        // The stock box shows "-" for such a dish; saving it is not refused as a bad number.
        bool saved = false;
        // Edit returns whether the dish was saved, and the step changes only the price.
        Answer(() => saved = ProductEditForm.Edit(null, soup), f =>
        {
            Field<TextBox>(f, "price").Text = "12";
            Btn(f, "save").PerformClick();
        });
        Assert.True(saved);
        Assert.Equal(12m, soup.Price);
    }

    [Fact]
    public void ADishGivenItsRecipeInTheProductsWindowIsSavedWithItsEditsAfterTheTillLooksForChanges()
    {
        TestShop.Fresh(); TestShop.Owner();
        Store.Settings.Set("feat_recipes", true);
        Store.Settings.Save();
        Store.Products.Add(new Product { Id = Store.NewProductId(), Name = "Onion", Ingredient = true, Stock = 10, Par = 5 });
        Product fish = Dish("Fish", 30m);
        Product rice = Dish("Rice bowl", 20m);
        using (MainForm till = Till())
        {
            Answer(() => Find(till, L.T("products")).PerformClick(), settings =>
            {
                // Select and Btn are TestUi helpers, picking the fish row in the products window
                // and pressing its edit button.
                Select(settings, o => o == Store.FindById(fish.Id));
                // A duplicate-name question would be a window no step answers, and fail the test.
                Answer(() => Btn(settings, "edit").PerformClick(), edit =>
                {
                    Field<TextBox>(edit, "price").Text = "33";
                    // The recipe screen opened from the editor adds one onion and saves while the
                    // editor is still open.
                    Answer(() => Btn(edit, "manage").PerformClick(), recipe =>
                    {
                        Answer(() => Find(recipe, L.T("recipe_add")).PerformClick(), line =>
                        {
                            All<TextBox>(line)[0].Text = "Onion";
                            All<TextBox>(line)[1].Text = "1";
                            Find(line, L.T("ok")).PerformClick();
                        });
                        Find(recipe, L.T("save")).PerformClick();
                    });
                    // The main window's look for changes comes while the editor is open.
                    Set<Timer>(till, "_externalTimer", t => typeof(Timer).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(t, new object[] { EventArgs.Empty }));
                    Btn(edit, "save").PerformClick();
                });
                Select(settings, o => o == Store.FindById(rice.Id));
                // A second dish is then opened for editing, and its window title must be the edit
                // title.
                Answer(() => Btn(settings, "edit").PerformClick(), edit => { Assert.Equal(L.T("edit"), edit.Text); edit.Close(); });
                settings.Close();
            });
        }
        // After a restart, the fish keeps both the price typed in the editor and the recipe added
        // from it.
        TestShop.Restart();
        Assert.Equal(33m, Store.FindById(fish.Id).Price);
        Assert.True(Recipes.HasRecipe(Store.FindById(fish.Id)));
    }

    [Fact]
    public void AccountingExportWritesABalancedJournalOfTheDaysSales()
    {
        TestShop.Fresh(); TestShop.Owner();
        Store.Settings.Set("ask_amount", false);
        Store.Settings.Save();
        Dish("Pizza", 40m);
        using (MainForm till = Till())
        {
            Button tile = Find(till, b => b.Text.StartsWith("Pizza"));
            // Two pizzas at 40 are paid: one sale of 80.
            tile.PerformClick(); tile.PerformClick();
            Find(till, L.T("pay")).PerformClick();
        }

        string file = Path.Combine(Store.DataDir, "journal.csv");
        using (AccountingForm acc = new AccountingForm())
        {
            acc.Show();
            // SetDay limits the view to today's sales before the rows are read.
            acc.SetDay();
            ListView rows = All<ListView>(acc).Single();
            Assert.Contains(rows.Items.Cast<ListViewItem>(), r => r.SubItems[6].Text == Fmt.Money(80m));
            // Debit and credit both come to 80, shown on the balanced label.
            Assert.Contains(All<Label>(acc), l => l.Text.StartsWith(L.T("acc_balanced", Fmt.Money(80m), Fmt.Money(80m))));

            // The export format is chosen by its position in AccExport.Formats.
            All<ComboBox>(acc).Single().SelectedIndex = Array.IndexOf(AccExport.Formats, "csv");
            // A null type lets the step take the save dialog, whatever its class. The path is
            // typed into the visible editable box and the button whose text reads Save, ignoring
            // the ampersand, is pressed. The window after it is closed.
            Answer((null, f =>
            {
                All<ComboBox>(f).First(c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                Find(f, b => b.Text.Replace("&", "") == "Save").PerformClick();
            }), (typeof(Form), f => f.Close()));
            Find(acc, L.T("acc_save")).PerformClick();
        }
        string csv = File.ReadAllText(file);
        // The file must hold the day's 80 written with two decimals.
        Assert.Contains("80.00", csv);
    }

    [Fact]
    public void HeldBillsMovedAndMergedOnTheBoardTakeTheirKitchenTicketsAlong()
    {
        TestShop.Fresh(); TestShop.Owner(); Kitchen();
        Product soup = Dish("Soup", 10m), fish = Dish("Fish", 30m);
        List<WaiterSpot> floor = WaiterDesk.Spots();
        string t1 = floor[0].Label, t2 = floor[1].Label, t3 = floor[2].Label;
        HeldOrder a = WaiterDesk.Send(t1, 2, new List<WaiterLine> { new WaiterLine { P = soup } }, "a");
        // Bill a has 2 guests on the first table with soup; bill b has 3 guests on the second with
        // fish.
        HeldOrder b = WaiterDesk.Send(t2, 3, new List<WaiterLine> { new WaiterLine { P = fish } }, "b");
        string moved = null;

        Answer((typeof(TablesForm), f =>
            {
                ListView held = All<ListView>(f).Single();
                // Each move press opens a table picker that a PickTable step answers: the busy
                // second table is refused, then the free third is chosen and the message it shows
                // is kept.
                Find(f, L.T("tb_move")).PerformClick();                     // onto a busy table: refused
                Find(f, L.T("tb_move")).PerformClick();                     // onto a free one
                held.Items.Cast<ListViewItem>().Single(i => ((HeldOrder)i.Tag).No == a.No).Selected = true;
                // The merge picks the second table and is confirmed with yes, folding bill a into
                // bill b there.
                Find(f, L.T("tb_merge_btn")).PerformClick();
                f.Close();
            }),
            PickTable(t2), Dismiss,
            PickTable(t3), (typeof(Form), f => { moved = TextOf(f); f.Close(); }),
            PickTable(t2), (typeof(Form), f => Find(f, L.T("yes")).PerformClick()), Dismiss);
        bool payOff;
        // Opened with bill a's number; it returns null because the board is closed from the step.
        Assert.Null(TablesForm.Pick(null, a.No, out payOff));
        // The message names the table the bill left, not the one it was first sent to.
        Assert.Contains(L.T("tb_moved_ok", a.No, t1, t3), moved);   // from the table it was on

        HeldOrder one = Store.LoadHeld().Single();
        // One bill remains: b's number on the second table, guests 2 + 3 = 5, notes joined as "b /
        // a", total 10 + 30 = 40.
        Assert.Equal((b.No, t2, 5, "b / a", 40m), (one.No, one.Table, one.Guests, one.KitchenNote, one.Total));
        // Every kitchen ticket now points at the second table, and the first and third tables are
        // free.
        Assert.All(Store.LoadKitchenOrders(), k => Assert.Equal(t2, k.Table));
        Assert.False(WaiterDesk.Spot(t1).Busy || WaiterDesk.Spot(t3).Busy);
    }

    [Fact]
    public void SplitAndPartRulesAndATablePaidInPartsTakesNoNewRound()
    {
        TestShop.Fresh(); TestShop.Owner(); Kitchen();
        Product soup = Dish("Soup", 10m), fish = Dish("Fish", 30m);
        string t1 = WaiterDesk.Spots()[0].Label;
        HeldOrder h = WaiterDesk.Send(t1, 2, new List<WaiterLine> { new WaiterLine { P = soup, Qty = 2 }, new WaiterLine { P = fish } }, "");

        // Asking for every unit of every line is refused, and so is taking 3 from a line of 2.
        Assert.Throws<ArgumentException>(() => TableOps.Split(h, new List<SplitAsk> { new SplitAsk(0, 2), new SplitAsk(1, 1) }));
        Assert.Throws<ArgumentException>(() => TableOps.Split(h, new List<SplitAsk> { new SplitAsk(0, 3) }));
        int no; decimal amount;
        // Parts of 20 + 20 do not make the 50 total, and part index 1 without a list of parts is
        // refused.
        Assert.Throws<ArgumentException>(() => TableOps.PayPart(h, 0, new List<decimal> { 20m, 20m }, "CASH", 0, out no, out amount));
        Assert.Throws<ArgumentException>(() => TableOps.PayPart(h, 1, null, "CASH", 0, out no, out amount));
        // Parts 15 + 35 make 50, but 10 tendered against the first part of 15 is refused.
        Assert.Throws<ArgumentException>(() => TableOps.PayPart(h, 0, new List<decimal> { 15m, 35m }, "CASH", 10m, out no, out amount));
        // None of the refused calls left any part recorded on the stored bill.
        Assert.Empty(Store.LoadHeld().Single().Parts);

        // With 20 tendered the first part of 15 is paid. It returns false because the bill is not
        // yet fully paid, and reports part 1 of 15.
        Assert.False(TableOps.PayPart(h, 0, new List<decimal> { 15m, 35m }, "CASH", 20m, out no, out amount));
        Assert.Equal((1, 15m), (no, amount));
        WaiterSpot spot = WaiterDesk.Spot(t1);
        Assert.True(spot.InParts);
        // Once a table is being paid in parts, a new round is refused with tb_parts_locked and no
        // kitchen ticket is added.
        Assert.Equal(L.T("tb_parts_locked"),
            Assert.Throws<InvalidOperationException>(() => WaiterDesk.Send(t1, 0, new List<WaiterLine> { new WaiterLine { P = soup } }, "")).Message);
        Assert.Single(Store.LoadKitchenOrders());
    }

    [Fact]
    public void OnTheTrialTheOnlineMenuIsNeitherClaimedNorPublished()
    {
        TestShop.Fresh(); TestShop.Owner();
        Dish("Soup", 10m);
        // A local listener on a free port counts any connection, so any call to the menu service
        // would show up in calls.
        var menuService = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        menuService.Start();
        int calls = 0;
        menuService.BeginAcceptTcpClient(delegate { System.Threading.Interlocked.Increment(ref calls); }, null);
        try
        {
            Store.Settings.Set("brand_api_url", "http://127.0.0.1:" + ((System.Net.IPEndPoint)menuService.LocalEndpoint).Port);
            Store.Settings.Save();
            // The fresh shop runs on the trial licence.
            Assert.Equal(LicenseMode.Trial, License.Current().Mode);

            MenuAuto.Tick();
            string refusal = null;
            // The publish button is pressed on the QR window, the refusal text is read from the
            // first non-empty label of the notice, and then the QR window is closed.
            Answer((typeof(TableQrForm), f => Find(f, L.T("dqr_publish")).PerformClick()),
                (typeof(Form), f => { refusal = All<Label>(f).First(l => l.Text.Length > 0).Text; f.Close(); }),
                (typeof(TableQrForm), f => f.Close()));
            TableQrForm.Open(null);

            Assert.Equal(L.T("dqr_err_license_required"), refusal);
            Assert.Equal("", MenuPublish.Code);
            Assert.Equal("", Store.Settings.Get("dmenu_claim_try", ""));
            // Neither the automatic tick nor the publish button produced a code, a claim attempt
            // or any connection.
            Assert.Equal(0, calls);
        }
        finally { menuService.Stop(); }
    }

    /// <summary>The program's clock stood at an earlier time.</summary>
    sealed class Earlier : IClock
    {
        /// <summary>
        /// The clock's whole reading comes from At: Now and Today in local time, NowOffset
        /// unchanged.
        /// </summary>
        public DateTimeOffset At;
        public DateTime Now { get { return At.LocalDateTime; } }
        public DateTime Today { get { return At.LocalDateTime.Date; } }
        public DateTimeOffset NowOffset { get { return At; } }
    }

    [Fact]
    public void CtrlKStartsTheKitchenInstanceWhichTalksToTheTillsServer()
    {
        TestShop.Fresh(); TestShop.Owner(); Kitchen();
        Product soup = Dish("Soup", 10m);
        HeldOrder served = WaiterDesk.Send(WaiterDesk.Spots()[0].Label, 2, new List<WaiterLine> { new WaiterLine { P = soup } }, "");
        HeldOrder cooking = WaiterDesk.Send(WaiterDesk.Spots()[1].Label, 2, new List<WaiterLine> { new WaiterLine { P = soup } }, "");
        // The first ticket was done a quarter of an hour ago: a kitchen screen clears it from the list.
        Host.Clock = new Earlier { At = DateTimeOffset.Now.AddMinutes(-15) };
        Store.SetKitchenStatus(Store.LoadKitchenOrders().Single(k => k.OrderNo == served.No), "DONE");
        Host.Clock = new SystemClock();
        KitchenServer server = new KitchenServer();
        server.Start(FreePort());
        Store.Settings.Set("kitchen_connect", "network");
        Store.Settings.Set("kitchen_server_ip", "127.0.0.1");
        Store.Settings.Set("kitchen_port", server.Port);
        // The settings are saved because the kitchen instance is a separate process that reads
        // them from disk.
        Store.Settings.Save();
        // As MainForm.OpenKitchen (Ctrl+K) starts it: the program's own exe with --kitchen (Mono runs it here).
        System.Diagnostics.Process kds = System.Diagnostics.Process.Start(Path.Combine(Store.AppDir, "ZalteRio.exe"), "--kitchen");
        try
        {
            // It lists the till's tickets over TCP and asks the till to remove the one long done.
            for (int i = 0; i < 120 && Store.LoadKitchenOrders().Count > 1; i++) System.Threading.Thread.Sleep(500);
            Assert.Equal(cooking.No, Store.LoadKitchenOrders().Single().OrderNo);
            // The kitchen process must still be running, not have exited after its first pass.
            Assert.False(kds.HasExited);
        }
        finally { if (!kds.HasExited) kds.Kill(); kds.WaitForExit(5000); server.Stop(); }
    }
}
