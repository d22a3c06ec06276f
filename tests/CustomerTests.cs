/*
 * End-to-end checks of the shop's customer features, driven through the real forms rather than the
 * store alone. Each test starts from TestShop.Fresh and Owner, sets only the settings it needs,
 * and stocks products with Put. It then drives the till and back-office windows by clicking
 * buttons found by their localized text. Handlers passed to Answer are listed in the order their
 * windows are expected to open, and each one fills or closes its window. Results are read back
 * from Store, the static state every window shares. Where saved state matters, TestShop.Restart
 * comes first, so the assertions read what was stored rather than what was held in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

public class CustomerTests
{
    /// <summary>A barcode scanned at the till: its digits in the scan box, then Enter.</summary>
    static void Scan(MainForm till, string code)
    {
        // The first visible text box on the till is taken as the scan box, so a new visible box
        // placed earlier in the control order would take the scan instead.
        All(till).OfType<TextBox>().First(b => b.Visible).Text = code;
        // 0x0100 is the Win32 WM_KEYDOWN message, carrying Return as its key, so the form reacts
        // as if Enter had been typed rather than a button clicked.
        var enter = System.Windows.Forms.Message.Create(till.Handle, 0x0100, (IntPtr)(int)Keys.Return, IntPtr.Zero);
        // PreProcessMessage lets the form's own key handling see the Enter, and DoEvents then runs
        // whatever that queued before the next step reads the cart.
        till.PreProcessMessage(ref enter);
        Application.DoEvents();
    }

    /// <summary>
    /// The range runs from yesterday to tomorrow, so every sale made during the test falls inside
    /// it, whatever the time of day.
    /// </summary>
    static List<Sale> Sales() { return Store.LoadSales(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)); }

    [Fact]
    public void ASaleOnAccountThenAPaymentShowInTheBalanceAndTheStatement()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // One product at 10, scanned twice, gives the 20 later expected as the balance.
        Put("Tea", "6221000000011", 10m);
        using (MainForm till = Till())
        {
            Scan(till, "6221000000011");
            Scan(till, "6221000000011");
            // On account: no client yet, so the till asks who; a new name and phone make the customer.
            Answer(() => Btn(till, "credit_pay_btn").PerformClick(), f =>
            {
                // The first combo box is the client name and the first text box is the phone; a
                // name that no customer has yet makes the till create one.
                All(f).OfType<ComboBox>().First().Text = "Ahmed Ali";
                All(f).OfType<TextBox>().First().Text = "01001234567";
                Btn(f, "ok").PerformClick();
            });
        }
        Customer ahmed = Store.Customers.Single();
        Assert.Equal("01001234567", ahmed.Phone);
        Sale sale = Sales().Single();
        Assert.Equal("CREDIT", sale.Tender);
        // Sales().Single() works because the shop was fresh, so this credit sale is the only one.
        Assert.Equal(ahmed.Id, sale.CustomerId);
        Assert.Equal(20m, Store.CustomerBalance(ahmed.Id));
        using (var f = new CreditForm())
        {
            f.Show();
            ListView owed = All(f).OfType<ListView>().First();
            // Sub-item 2 of the debtor row is the amount owed, formatted with Fmt.Money as the
            // form shows it.
            Assert.Equal(Fmt.Money(20m), owed.Items[0].SubItems[2].Text);
            // The row is selected again before each action because the list is rebuilt after the
            // payment and the earlier selection may be lost.
            owed.Items[0].Selected = true;
            // A payment of 5 against the 20 owed leaves 15, checked both in the store and in the
            // refreshed row.
            Answer(() => Btn(f, "record_payment").PerformClick(), Pad("5"));
            Assert.Equal(15m, Store.CustomerBalance(ahmed.Id));
            Assert.Equal(Fmt.Money(15m), owed.Items[0].SubItems[2].Text);
            owed.Items[0].Selected = true;
            string[][] lines = null;
            Answer(() => Btn(f, "statement").PerformClick(), s =>
            {
                lines = All(s).OfType<ListView>().First().Items.Cast<ListViewItem>()
                    .Select(it => it.SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(2).Select(x => x.Text).ToArray()).ToArray();
                s.Close();
            });
            // The statement reads 20 charged with a balance of 20, then 5 paid with a balance of
            // 15: each line's balance is the previous one plus the charge, less the payment.
            Assert.Equal(new[] { new[] { Fmt.Money(20m), "", Fmt.Money(20m) }, new[] { "", Fmt.Money(5m), Fmt.Money(15m) } }, lines);
        }
    }

    /// <summary>The cart's client button while no client is on the bill.</summary>
    static Button ClientButton(MainForm till)
    {
        // The match is on the localized "client" label followed by ": ", which the button carries
        // while no client is on the bill.
        return All(till).OfType<Button>().First(b => b.Text.StartsWith(L.T("client") + ": "));
    }

    /// <summary>The member finder: a phone typed and looked up (the button beside the box).</summary>
    static void FindPhone(Form f, string phone)
    {
        TextBox box = All(f).OfType<TextBox>().First(b => b.Visible);
        box.Text = phone;
        // The look-up button is expected at column 1, row 0 of the same table as the phone box; if
        // the layout changes, this cast or the position look-up breaks.
        var row = (TableLayoutPanel)box.Parent;
        ((Button)row.GetControlFromPosition(1, 0)).PerformClick();
    }

    [Fact]
    public void AMemberFoundByPhoneEarnsPointsPaysWithThemAndTheirHistoryTakesAnAdjustment()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // With ask_amount off, Pay goes straight to the OK confirmation; the display test below
        // leaves it on and answers an amount pad first.
        Store.Settings.Set("ask_amount", false);
        Store.Settings.Set("loyalty_enabled", true);
        // One point per 10 spent, each point worth 0.05, at least 100 points per redemption, and
        // points may cover at most 50 percent of a bill.
        Store.Settings.Set("loyalty_earn_points", 1);
        Store.Settings.Set("loyalty_earn_per", "10");
        Store.Settings.Set("loyalty_point_value", "0.05");
        Store.Settings.Set("loyalty_min_redeem", 100);
        Store.Settings.Set("loyalty_max_pct", 50);
        Put("Rice 5kg", "6221000000035", 500m);
        using (MainForm till = Till())
        {
            // A new member: the phone finds no one, so a name is given and the member added.
            Answer(() => ClientButton(till).PerformClick(), f =>
            {
                FindPhone(f, "01001234567");
                // The last visible text box is the name field, shown after the phone look-up finds
                // no one.
                All(f).OfType<TextBox>().Last(b => b.Visible).Text = "Mona Said";
                Btn(f, "pts_find_add").PerformClick();
            });
            foreach (int n in new[] { 1, 2, 3 }) Scan(till, "6221000000035");
            Answer(() => Btn(till, "pay").PerformClick(), Click("ok"));
            Customer mona = Store.Customers.Single();
            // Three bags at 500 make 1500, and one point per 10 gives 150, enough to pass the
            // 100-point minimum on the next visit.
            Assert.Equal(150, Store.PointsBalance(mona.Id));

            // The next visit: found by her phone, she pays 120 points (6.00) of a 500 bill.
            Scan(till, "6221000000035");
            // Spaces in the typed phone still find the same member, since Store.Customers stays a
            // single entry throughout.
            Answer(() => ClientButton(till).PerformClick(), f => { FindPhone(f, "0100 123 4567"); Btn(f, "pts_find_use").PerformClick(); });
            Answer(() => Btn(till, "pts_pay").PerformClick(), Pad("120"));
            Answer(() => Btn(till, "pay").PerformClick(), Click("ok"));
            // Receipt numbers rise with each sale, so the highest one is the second visit.
            Sale second = Sales().OrderBy(x => x.ReceiptNo).Last();
            Assert.Equal(120, second.PointsRedeemed);
            Assert.Equal(6m, second.PointsPaid);
            // 120 points at 0.05 pay 6.00, leaving 494 of the 500 bill; one point per 10 on that
            // gives 49, so 150 - 120 + 49 = 79.
            Assert.Equal(49, second.PointsEarned);
            Assert.Equal(79, Store.PointsBalance(mona.Id));

            // Her history, with an owner's correction that needs a reason.
            string[] points = null;
            Answer(() => ClientButton(till).PerformClick(),
                f => { FindPhone(f, "01001234567"); Btn(f, "pts_history").PerformClick(); f.Close(); },
                h => { Btn(h, "pts_adjust").PerformClick(); points = All(h).OfType<ListView>().First().Items.Cast<ListViewItem>().Select(it => it.SubItems[3].Text).ToArray(); h.Close(); },
                a =>
                {
                    // Without a reason the correction is refused.
                    All(a).OfType<TextBox>().First().Text = "+25";
                    // This first OK, with the reason box still empty, is expected to be refused;
                    // the adjustment counts only after the reason is filled in.
                    Btn(a, "ok").PerformClick();
                    All(a).OfType<TextBox>().Last().Text = "Birthday gift";
                    Btn(a, "ok").PerformClick();
                },
                Click("ok"));
            Assert.Equal(new[] { "+150", "-120", "+49", "+25" }, points);
            // 79 plus the 25 added by hand gives 104.
            Assert.Equal(104, Store.PointsBalance(mona.Id));
        }
    }

    [Fact]
    public void AStampPerQualifyingVisitFillsTheCardWhichIsRedeemedAndAdjusted()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("ask_amount", false);
        Store.Settings.Set("stamp_enabled", true);
        Store.Settings.Set("stamp_needed", 3);
        // A visit earns a stamp only with at least 20 spent in the Coffee category; three stamps
        // fill a card.
        Store.Settings.Set("stamp_min", "20");
        Store.Settings.Set("stamp_cats", "Coffee");
        Store.Settings.Set("stamp_reward", "Free latte");
        Put("Latte", "6221000000103", 25m, "Coffee");
        Put("Water", "6221000000110", 5m, "Drinks");
        // The member is created directly in the store, so the till only has to find her by phone.
        Customer omar = Store.GetOrCreateCustomer("Omar", "01112223334");
        using (MainForm till = Till())
        {
            // Four visits; the one for water alone does not qualify.
            foreach (string code in new[] { "6221000000103", "6221000000110", "6221000000103", "6221000000103" })
            {
                Scan(till, code);
                Answer(() => ClientButton(till).PerformClick(), f => { FindPhone(f, "01112223334"); Btn(f, "pts_find_use").PerformClick(); });
                Answer(() => Btn(till, "pay").PerformClick(), Click("ok"));
            }
            StampState full = Store.StampStateOf(omar.Id);
            Assert.Equal(3, full.Have);
            // Three stamps at three per card give one reward ready.
            Assert.Equal(1, full.Ready);
            // From the member's card: the reward is given, then one stamp added by hand with its reason.
            string said = "";
            Answer(() => ClientButton(till).PerformClick(),
                f => { FindPhone(f, "01112223334"); Btn(f, "pts_history").PerformClick(); f.Close(); },
                h => { Btn(h, "stp_card_title").PerformClick(); h.Close(); },
                c =>
                {
                    Btn(c, "stp_till_redeem").PerformClick();
                    // After the single ready reward is given, the redeem button must turn off.
                    Assert.False(Btn(c, "stp_till_redeem").Enabled);
                    Btn(c, "stp_adjust").PerformClick();
                    c.Close();
                },
                m => { said = TextOf(m); Click("ok")(m); },
                a =>
                {
                    All(a).OfType<TextBox>().First().Text = "1";
                    All(a).OfType<TextBox>().Last().Text = "Card lost, stamp seen on the old one";
                    Btn(a, "ok").PerformClick();
                });
            Assert.Contains("Free latte", said);
        }
        StampState now = Store.StampStateOf(omar.Id);
        // The three stamps used for the reward are gone and the one added by hand remains, so one
        // is held and one reward counts as redeemed.
        Assert.Equal(1, now.Have);
        Assert.Equal(1, now.Redeemed);
        // The history keeps each event in order, the manual stamp recorded as an ADJUST of its
        // own.
        Assert.Equal(new[] { "EARN", "EARN", "EARN", "REDEEM", "ADJUST" }, Store.StampHistory(omar.Id).Select(e => e.Kind));
    }

    [Fact]
    public void APromotionMadeInTheEditorShowsInThePreviewAndAppliesAtTheTill()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("ask_amount", false);
        Put("Cola", "6221000000202", 10m, "Drinks");
        Put("Chips", "6221000000219", 8m, "Snacks");
        string[] preview = null;
        using (var f = new PromotionsForm())
        {
            f.Show();
            Field<TextBox>(f, "promo_name").Text = "Cola 3 for 2";
            ComboBox kind = Field<ComboBox>(f, "promo_kind");
            // The kind is chosen by its localized display text, so the item whose ToString matches
            // the buy-get label is selected.
            kind.SelectedItem = kind.Items.Cast<object>().Single(o => o.ToString() == L.T("promo_kind_buy_get"));
            CheckedListBox products = Field<CheckedListBox>(f, "promo_products");
            // FindIndex returns -1 if no product shows as Cola, and SetItemChecked would then
            // throw.
            products.SetItemChecked(products.Items.Cast<object>().ToList().FindIndex(o => o.ToString() == "Cola"), true);
            // Buy 2, get 1 free: of three colas, one is not charged.
            Field<TextBox>(f, "promo_buy").Text = "2";
            Field<TextBox>(f, "promo_get").Text = "1";
            Btn(f, "save").PerformClick();
            Assert.Equal("Cola 3 for 2", All(f).OfType<ListView>().First().Items[0].Text);
            // The sandbox prices a basket with the till's rules: three colas and chips.
            Answer(() => Btn(f, "promo_preview").PerformClick(), w =>
            {
                ComboBox pick = All(w).OfType<ComboBox>().First();
                foreach (var item in new[] { "Cola", "Chips" })
                {
                    pick.SelectedItem = pick.Items.Cast<Product>().Single(p => p.Name == item);
                    // The first text box in the preview window is the quantity: 3 for the cola, 1
                    // for the chips.
                    All(w).OfType<TextBox>().First().Text = item == "Cola" ? "3" : "1";
                    Btn(w, "promo_basket_pick").PerformClick();
                }
                ListView hits = All(w).OfType<ListView>().Last();
                // The last list holds the offers that apply; its first row gives the name and the
                // saving.
                preview = new[] { hits.Items[0].Text, hits.Items[0].SubItems[1].Text };
                w.Close();
            });
        }
        // One free cola at 10 shows as a saving of -10.
        Assert.Equal(new[] { "Cola 3 for 2", "-" + Fmt.Money(10m) }, preview);
        // Saved with the shop: the till started again sells under it.
        TestShop.Restart();
        Store.Settings.Set("ask_amount", false);
        using (MainForm till = Till())
        {
            foreach (int n in new[] { 1, 2, 3 }) Scan(till, "6221000000202");
            Scan(till, "6221000000219");
            Answer(() => Btn(till, "pay").PerformClick(), Click("ok"));
        }
        Sale sale = Sales().Single();
        // Three colas at 10 plus chips at 8 make 38, less the 10 saved, giving 28.
        Assert.Equal(28m, sale.Total);
        Assert.Equal(10m, sale.PromoSaving);
        Assert.Equal("Cola 3 for 2", sale.Promos.Single().Name);
    }

    [Fact]
    public void TheDebtDeskListsWhatIsOwedRecordsAPromiseAndWordsTheReminder()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_remind", true);
        Store.Settings.Set("shop_name", "Nile Grocery");
        // Opening balances brought in from the old book: Karim's is forty days old, Sara's from today.
        var ctx = new ImpContext { Country = Host.Country, Locale = L.Locale, Today = Host.Clock.Today };
        foreach (var row in new[] { new { Name = "Karim", Phone = "01001112223", Owes = "300", Days = 40 }, new { Name = "Sara", Phone = "01004445556", Owes = "80", Days = 0 } })
        {
            // Each debtor is imported from an in-memory CSV of their own, so each can be given a
            // separate opening date.
            ImpBook book = ImpReader.Read(System.Text.Encoding.UTF8.GetBytes("Name,Phone,Balance\r\n" + row.Name + "," + row.Phone + "," + row.Owes + "\r\n"), row.Name + ".csv", null);
            ImpSession s = ImpEngine.Start(book, "customers", ctx);
            // Backdating by Days makes the 40-day-old balance overdue, while the balance from
            // today is not.
            s.Options.OpeningDate = Host.Clock.Today.AddDays(-row.Days);
            // Check compares the rows with the existing records before Run applies them; the last
            // argument is an empty callback.
            ImpApply.Run(s, ImpEngine.Check(book, s, Store.ImportExisting(), ctx), Store.ImportStore(), Session.Name, book.FileName, book.Hash, L.Locale, (d, t) => { });
        }
        Customer karim = Store.Customers.Single(c => c.Name == "Karim");
        string[][] owes = null, promised = null;
        string preview = "", history = "";
        Answer(() => CreditBookForm.Open(null),
            f =>
            {
                ListView list = All(f).OfType<ListView>().First();
                // Sub-item 2 is the balance and sub-item 3 the overdue part: 300 for the old debt
                // and blank for the new one.
                owes = list.Items.Cast<ListViewItem>().Select(it => new[] { it.Text, it.SubItems[2].Text, it.SubItems[3].Text }).ToArray();
                // Today's follow-ups hold Karim's overdue money; his promise is recorded against it.
                All(f).OfType<TabControl>().First().SelectedIndex = CreditBookForm.TabQueue;
                // The second list on the desk is the follow-up queue shown on that tab.
                ListView queue = All(f).OfType<ListView>().ElementAt(1);
                queue.Items.Cast<ListViewItem>().Single(it => it.Text == "Karim").Selected = true;
                Btn(f, "rem_dk_promised_on").PerformClick();
                // The promise date is read from sub-item 8 of the main list, which only the debtor
                // with the promise fills.
                promised = list.Items.Cast<ListViewItem>().Select(it => new[] { it.Text, it.SubItems[8].Text }).ToArray();
                All(f).OfType<TabControl>().First().SelectedIndex = CreditBookForm.TabOwes;
                list.Items.Cast<ListViewItem>().Single(it => it.Text == "Karim").Selected = true;
                Btn(f, "rem_dk_customer").PerformClick();
                f.Close();
            },
            d => Btn(d, "ok").PerformClick(),
            Pad("100"),
            c =>
            {
                // The wording of the reminder is the only multi-line, read-only text box on the
                // customer window.
                preview = All(c).OfType<TextBox>().Single(b => b.Multiline && b.ReadOnly).Text;
                history = string.Join("|", All(c).OfType<ListView>().ElementAt(1).Items.Cast<ListViewItem>().Select(it => it.SubItems[1].Text));
                c.Close();
            });
        Assert.Equal(new[] { new[] { "Karim", Fmt.Money(300m), Fmt.Money(300m) }, new[] { "Sara", Fmt.Money(80m), "" } }, owes);
        // The asserts show the accepted date lands three days ahead of the host's clock.
        string day = Fmt.Date(Host.Clock.Today.AddDays(3));
        Assert.Equal(new[] { new[] { "Karim", day }, new[] { "Sara", "" } }, promised);
        // The promise is also checked in the desk's saved profile, parsed back from its stored
        // text.
        Assert.Equal(Host.Clock.Today.AddDays(3), Fmt.ParseDate(CreditBookDesk.Load().Profile(karim.Id).PromiseDay));
        Assert.Contains("Karim", preview);
        Assert.Contains(Fmt.MoneyCur(300m), preview);
        Assert.Contains("Nile Grocery", preview);
        // The link the send button hands to the system: the chat with his number, the words filled in.
        string link = CreditBookDesk.WhatsAppLink(karim.Phone, preview);
        Assert.StartsWith("https://wa.me/201001112223?text=", link);
        // The phone's local leading zero gives way to the country code, and the text after the
        // first '=' must unescape back to the preview exactly.
        Assert.Equal(preview, Uri.UnescapeDataString(link.Substring(link.IndexOf('=') + 1)));
        Assert.Contains(day, history);
        Assert.Contains(Fmt.Money(100m), history);
    }

    /// <summary>A button on the tab page now showing.</summary>
    static Button TabBtn(Form f, string key)
    {
        TabControl tabs = All(f).OfType<TabControl>().First();
        // Only the tab on show is searched, so the same button label on the other tab is not
        // clicked by mistake.
        return All(tabs.SelectedTab).OfType<Button>().First(b => b.Text == L.T(key));
    }

    static Action<Form> Party(string name, string phone, string note)
    {
        return d =>
        {
            // A null name or note leaves that field as it is, which the edit step uses to change
            // the phone alone.
            if (name != null) Field<TextBox>(d, "customer_name").Text = name;
            Field<TextBox>(d, "phone").Text = phone;
            if (note != null) Field<TextBox>(d, "note").Text = note;
            Btn(d, "save").PerformClick();
        };
    }

    [Fact]
    public void TheCustomersAndSuppliersBookAddsEditsAndShowsAStatement()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("parties_enabled", true);
        using (var f = new PartiesForm(PartiesForm.TabClients))
        {
            f.Show();
            Answer(() => TabBtn(f, "add").PerformClick(), Party("Hoda", "01005556667", "Pays on Thursdays"));
            Customer hoda = Store.Customers.Single();
            Assert.Equal("Pays on Thursdays", hoda.Note);
            ListView clients = All(All(f).OfType<TabControl>().First().SelectedTab).OfType<ListView>().First();
            clients.Items[0].Selected = true;
            Answer(() => TabBtn(f, "edit").PerformClick(), Party(null, "01009998887", null));
            Assert.Equal("01009998887", Store.Customers.Single().Phone);
            // Another Hoda with another phone is someone else: the book asks, and she is kept apart by her digits.
            Answer(() => TabBtn(f, "add").PerformClick(), Party("Hoda", "01112227778", null), Click("cust_add_other"),
                p => Btn(p, "ok").PerformClick());
            // A second customer with the same name but another phone is stored under that name
            // plus the last four digits of her phone.
            Assert.Equal(new[] { "Hoda", "Hoda 7778" }, Store.Customers.Select(c => c.Name));
            // Only the second entry is selected, so the delete removes her alone.
            foreach (ListViewItem it in clients.Items) it.Selected = it.Text == "Hoda 7778";
            Answer(() => TabBtn(f, "delete").PerformClick(), Click("yes"));
            Assert.Single(Store.Customers);
            // Her account: a charge and a payment, in the statement with the running balance; while she owes she stays.
            Store.AppendCredit("CHARGE", hoda, 120m, 7, "");
            Store.AppendCredit("PAYMENT", hoda, 20m, 0, "");
            clients.Items[0].Selected = true;
            string[] balances = null;
            Answer(() => TabBtn(f, "statement").PerformClick(), st =>
            {
                balances = All(st).OfType<ListView>().First().Items.Cast<ListViewItem>().Select(it => it.SubItems[4].Text).ToArray();
                st.Close();
            });
            // Sub-item 4 is the running balance: 120 after the charge, 100 after the payment of
            // 20.
            Assert.Equal(new[] { Fmt.Money(120m), Fmt.Money(100m) }, balances);
            clients.Items[0].Selected = true;
            string refused = "";
            // Delete is refused while 100 is still owed, and the message names that amount.
            Answer(() => TabBtn(f, "delete").PerformClick(), m => { refused = TextOf(m); Click("ok")(m); });
            Assert.Contains(Fmt.MoneyCur(100m), refused);
            Assert.Single(Store.Customers);
            // The suppliers' tab keeps its own book.
            All(f).OfType<TabControl>().First().SelectedIndex = PartiesForm.TabSuppliers;
            Answer(() => TabBtn(f, "add").PerformClick(), d =>
            {
                Field<TextBox>(d, "supplier_name").Text = "Delta Foods";
                Field<TextBox>(d, "phone").Text = "0233334444";
                Btn(d, "save").PerformClick();
            });
        }
        // After the restart, the supplier, the edited phone and the balance are all read back from
        // storage.
        TestShop.Restart();
        Assert.Equal("0233334444", Store.Suppliers.Single(x => x.Name == "Delta Foods").Phone);
        Assert.Equal("01009998887", Store.Customers.Single().Phone);
        Assert.Equal(100m, Store.CustomerBalance(Store.Customers.Single().Id));
    }

    [Fact]
    public void TheCustomerDisplayShowsTheCartTheTotalAndTheChange()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_cust_display", true);
        Put("Cola", "6221000000202", 10m, "Drinks");
        Put("Chips", "6221000000219", 8m, "Snacks");
        // "Automatic" wants a second monitor; with one screen there is no window.
        using (MainForm till = Till())
            Assert.False(CustomerDisplay.Showing);
        // Screen 1 named: the window opens beside the till on the main screen.
        Store.Settings.Set("cust_screen", 1);
        using (MainForm till = Till())
        {
            Assert.True(CustomerDisplay.Showing);
            // The display window is found among the open forms by its localized title.
            Form shown = Application.OpenForms.Cast<Form>().Single(x => x.Text == L.T("cust_display_type"));
            Assert.Equal("idle", CustomerDisplay.Mode);
            Scan(till, "6221000000202");
            Scan(till, "6221000000202");
            Scan(till, "6221000000219");
            Assert.Equal("cart", CustomerDisplay.Mode);
            ListView lines = All(shown).OfType<ListView>().Single();
            // Two colas make 20 and one bag of chips makes 8; sub-items 1 and 3 are quantity and
            // line total.
            Assert.Equal(new[] { "Cola|2|" + Fmt.Money(20m), "Chips|1|" + Fmt.Money(8m) },
                lines.Items.Cast<ListViewItem>().Select(it => it.Text + "|" + it.SubItems[1].Text + "|" + it.SubItems[3].Text));
            Assert.Contains(All(shown).OfType<Label>(), l => l.Visible && l.Text == Fmt.MoneyCur(28m));
            // The amount pad takes 50 against the 28 due, so the display must show change of 22.
            Answer(() => Btn(till, "pay").PerformClick(), Pad("50"), Click("ok"));
            Assert.Equal("paid", CustomerDisplay.Mode);
            string paid = string.Join("\n", All(shown).OfType<Label>().Where(l => l.Visible).Select(l => l.Text));
            Assert.Contains(L.T("cust_d_change") + ": " + Fmt.MoneyCur(22m), paid);
            // Leaving the till takes its customer window with it.
            Answer(() => Btn(till, "exit").PerformClick(), Click("yes"));
            // Exiting after the yes confirmation disposes of the till, and the display window must
            // close with it.
            Assert.True(till.IsDisposed);
            Assert.False(CustomerDisplay.Showing);
        }
    }
}
