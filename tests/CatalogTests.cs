/*
 * Drives the product screens the way the owner would: it clicks buttons on real forms, answers the
 * dialogs they open in turn, then checks the products in memory. It covers adding, importing,
 * exporting, barcodes, categories, catalogue packs and variants. Most tests then call
 * TestShop.Restart and look again, so a change that never reached the data files fails there. The
 * catalogue tests run a local CatalogServer whose URL replaces brand_portal_url, and they reset
 * CatalogIndex before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

public class CatalogTests
{
    [Fact]
    public void ProductAddedInTheEditorIsFoundByBarcode()
    {
        TestShop.Fresh();
        TestShop.Owner();
        var panel = new ProductsPanel();
        using (Form host = Shown(panel))
        {
            Answer(() => Btn(panel, "add").PerformClick(), f =>
            {
                Field<TextBox>(f, "name").Text = "Tea 100g";
                Field<TextBox>(f, "price").Text = "12.50";
                Field<TextBox>(f, "barcode").Text = "6221234567890";
                Btn(f, "save").PerformClick();
            });
        }
        Product p = Store.FindByBarcode("6221234567890");
        Assert.NotNull(p);
        Assert.Equal("Tea 100g", p.Name);
        Assert.Equal(12.50m, p.Price);
        // After the restart the lookup must still find the product, so saving the dialog also
        // wrote it to storage.
        TestShop.Restart();
        Assert.Equal("Tea 100g", Store.FindByBarcode("6221234567890").Name);
    }

    [Fact]
    public void CsvImportedThroughTheWizardEngineIsUndone()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // Tea already exists at price 9 with the barcode used in the CSV, so its row is an update,
        // not an add. The 9 is what undo must bring back.
        Put("Tea", "6221000000011", 9m, "Drinks");
        // Row 1 is the header, so Milk's unreadable price "abc" is row 3, the error checked below.
        // Sugar has no barcode and no cost and is still a new product.
        string csv = "Name,Barcode,Price,Cost,Category\r\n"
            + "Tea,6221000000011,10,7,Drinks\r\n"
            + "Milk,6221000000028,abc,5,Dairy\r\n"
            + "Sugar,,8,,Food\r\n";
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(csv);
        // The wizard's own steps: read the file, start a session, check it against the shop, run it.
        var ctx = new ImpContext { Country = Host.Country, Locale = L.Locale, Today = Host.Clock.Today, Catalog = code => CatalogIndex.Find(code) };
        ImpBook book = ImpReader.Read(bytes, "list.csv", null);
        // An empty kind leaves the choice to the engine, and the headers make it a products
        // import. The stock test below names its kind instead.
        ImpSession s = ImpEngine.Start(book, "", ctx);
        Assert.Equal("products", s.Kind);
        s.Options.Mode = "all";
        ImpResult r = ImpEngine.Check(book, s, Store.ImportExisting(), ctx);
        // CanRun stays true despite the error row. Add 1 (Sugar) plus Update 1 (Tea) leaves Milk
        // out of both counts, so the error is reported and the row is not imported.
        Assert.True(r.CanRun);
        Assert.Equal(1, r.Add);
        Assert.Equal(1, r.Update);
        Assert.Contains(r.Issues, i => i.Row == 3 && i.Severity == "error");
        // The last argument is a callback that this test leaves empty.
        ImpBatch b = ImpApply.Run(s, r, Store.ImportStore(), Session.Name, book.FileName, book.Hash, L.Locale, (d, t) => { });
        Assert.Equal("done", b.Status);
        Assert.Equal(10m, Store.FindByBarcode("6221000000011").Price);
        Assert.Contains(Store.Products, p => p.Name == "Sugar" && p.Price == 8m && p.Category == "Food");
        Assert.DoesNotContain(Store.Products, p => p.Name == "Milk");
        // Undone from the wizard's history (after a restart): the shop is back as it was.
        TestShop.Restart();
        // The batch history is read back from storage after the restart, so Undo works on what was
        // saved, not on the batch object from before.
        ImpBatch back = Store.ImportStore().LoadBatches().Single();
        Assert.True(back.CanUndo(Host.Clock.Now));
        // Undo removes the added Sugar and puts Tea back to 9, its price before the import, and
        // the stored batch then reads undone.
        ImpApply.Undo(back, Store.ImportStore(), Session.Name, L.Locale);
        Assert.DoesNotContain(Store.Products, p => p.Name == "Sugar");
        Assert.Equal(9m, Store.FindByBarcode("6221000000011").Price);
        Assert.Equal("undone", Store.ImportStore().LoadBatches().Single().Status);
    }

    [Fact]
    public void StockCountsImportedThroughTheWizardEngineAreSaved()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Product beans = Shelf("Beans", 5m, 12m);
        beans.Barcode = "6221000000035";
        // Saved so that the barcode set after Shelf is part of the stored products the import and
        // the later restart see.
        Store.SaveProducts();
        // The first counted row matches Beans. The second code belongs to no product, which gives
        // the Updated 1, Skipped 1 checked below.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes("Barcode,Counted\r\n6221000000035,9\r\n6229999999995,4\r\n");
        var ctx = new ImpContext { Country = Host.Country, Locale = L.Locale, Today = Host.Clock.Today, Catalog = code => CatalogIndex.Find(code) };
        ImpBook book = ImpReader.Read(bytes, "count.csv", null);
        // The kind is named as stock here instead of being left to the engine.
        ImpSession s = ImpEngine.Start(book, "stock", ctx);
        ImpResult r = ImpEngine.Check(book, s, Store.ImportExisting(), ctx);
        ImpBatch b = ImpApply.Run(s, r, Store.ImportStore(), Session.Name, book.FileName, book.Hash, L.Locale, (d, t) => { });
        Assert.Equal(new object[] { "done", 1, 1 }, new object[] { b.Status, b.Updated, b.Skipped });
        // A new start reads the count from the products file.
        TestShop.Restart();
        Assert.Equal(9m, Store.FindByBarcode("6221000000035").Stock);
    }

    static string TempFile(string name)
    {
        return System.IO.Path.Combine(TempDir(), name);
    }

    [Fact]
    public void ExportedListImportsBackAndAForeignFileIsRefused()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Product tea = Put("Tea", "6221000000011", 10m, "Drinks");
        Put("Sugar", "", 8m, "Food");
        // Each format runs the same cycle: export, then move away from the file by deleting Sugar
        // and setting Tea to 11, then import. The import restores both, so the xlsx pass starts
        // from the same shop as the csv pass.
        foreach (string ext in new[] { "csv", "xlsx" })
        {
            string path = TempFile("products." + ext);
            ProductFiles.Export(path);
            Store.DeleteProducts(Store.Products.Where(p => p.Name == "Sugar").ToList(), "test");
            // Only the object changes, which is enough for the plan to count Tea as an update back
            // to 10.
            tea.Price = 11m;
            // What the Products tab's import does with the file it is given.
            ImportFile file = ProductFiles.Inspect(path);
            // ext is the assert's message, naming the format that failed.
            Assert.True(file.CanImport, ext);
            ProductIO.Plan plan = file.Plan();
            Assert.Equal(1, plan.ToAdd);
            Assert.Equal(1, plan.ToUpdate);
            ProductFiles.SavePictures(plan);
            ProductIO.Apply(plan);
            Assert.Equal(10m, Store.FindByBarcode("6221000000011").Price);
            Assert.Equal("Food", Store.Products.Single(p => p.Name == "Sugar").Category);
        }
        // A file with none of the product columns is refused, and Message must give a reason, not
        // empty text.
        string other = TempFile("colours.csv");
        System.IO.File.WriteAllText(other, "Colour,Size\r\nred,L\r\n");
        ImportFile no = ProductFiles.Inspect(other);
        Assert.False(no.CanImport);
        Assert.NotEqual("", no.Message(false));
    }

    [Fact]
    public void ProductEditedHiddenAndFoundBySearchAndFilter()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // The three features are switched on before the panel is built, because the edit below
        // uses the weight box and the modifier and picture buttons.
        foreach (string f in new[] { "feat_decimal_qty", "feat_modifiers", "feat_images" }) Store.Settings.Set(f, true);
        Product tea = Put("Tea", "6221000000011", 10m, "Drinks");
        Put("Sugar", "", 8m, "Food");
        string png = TempFile("tea.png");
        // A picture 480 wide and 240 high. The check below expects a width of 240, so the chosen
        // image is stored smaller rather than copied as it is.
        using (var bmp = new System.Drawing.Bitmap(480, 240)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var panel = new ProductsPanel();
        using (Shown(panel))
        {
            ListView lv = All(panel).OfType<ListView>().First();
            // Only Tea matches "tea", so the panel shows one row for the edit to pick.
            panel.SetFilter("tea", ProductsPanel.FAll, null);
            Assert.Single(lv.Items);
            lv.Items[0].Selected = true;
            // The handlers take the forms in turn: first the editor, whose buttons open the
            // category, modifier and picture dialogs, then each of those in that click order.
            Answer(() => Btn(panel, "edit").PerformClick(),
                f =>
                {
                    Field<TextBox>(f, "price").Text = "12.75";
                    Field<TextBox>(f, "cost").Text = "7.5";
                    Field<TextBox>(f, "barcode").Text = "6221000000035";
                    Field<TextBox>(f, "unit").Text = "kg";
                    All(f).OfType<CheckBox>().First(c => c.Text == L.T("by_weight")).Checked = true;
                    Btn(f, "cat_new_btn").PerformClick();
                    Btn(f, "mod_edit_btn").PerformClick();
                    Btn(f, "choose_image").PerformClick();
                    Btn(f, "save").PerformClick();
                },
                f => { All(f).OfType<TextBox>().First().Text = "Hot drinks"; Btn(f, "ok").PerformClick(); },
                f =>
                {
                    // The modifier row is Size, a false flag, Large and 2.5, which the product
                    // stores as Size:Large=+2.5.
                    All(f).OfType<DataGridView>().First().Rows.Add("Size", false, "Large", "2.5");
                    Btn(f, "ok").PerformClick();
                },
                f => FileAt(f, png));
            Assert.Equal(12.75m, tea.Price);
            Assert.Equal(7.5m, tea.Cost);
            Assert.Equal("kg", tea.Unit);
            Assert.True(tea.ByWeight);
            Assert.Equal("Hot drinks", tea.Category);
            Assert.Equal("Size:Large=+2.5", tea.Modifiers);
            // The picture is copied into the data folder's images directory under the product's
            // id.
            Assert.Equal(tea.Id + ".png", tea.Image);
            using (var pic = System.Drawing.Image.FromFile(System.IO.Path.Combine(Store.DataDir, "images", tea.Image)))
                Assert.Equal(240, pic.Width);
            // Hidden with the active switch, it leaves the visible filter for the hidden one.
            lv.Items[0].Selected = true;
            // The toggle is found by its label, the active and inactive texts joined by a slash.
            All(panel).OfType<Button>().First(b => b.Text == L.T("active") + " / " + L.T("inactive")).PerformClick();
            Assert.False(tea.Active);
            // FHidden now lists only the inactive Tea, the Food category under FAll lists Sugar,
            // and the barcode typed in the editor is searchable.
            panel.SetFilter("", ProductsPanel.FHidden, null);
            Assert.Equal(new[] { "Tea" }, lv.Items.Cast<ListViewItem>().Select(it => ((Product)it.Tag).Name));
            panel.SetFilter("", ProductsPanel.FAll, "Food");
            Assert.Equal(new[] { "Sugar" }, lv.Items.Cast<ListViewItem>().Select(it => ((Product)it.Tag).Name));
            panel.SetFilter("6221000000035", ProductsPanel.FAll, null);
            Assert.Single(lv.Items);
        }
        TestShop.Restart();
        Product back = Store.FindByBarcode("6221000000035");
        Assert.False(back.Active);
        Assert.Equal(12.75m, back.Price);
    }

    [Fact]
    public void BulkGivesFreeBarcodesOffTheScalePrefixAndEditsASelection()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // Scale labels start with 29 here, so the till's own codes move to 28; one 28 code is taken.
        Store.Settings.Set("feat_scale_barcodes", true);
        Store.Settings.Set("scale_prefix", "29");
        // Tea holds the first 28 code, running number 1, so generated codes must step past it.
        Put("Tea", "2800000000011", 10m, "Drinks");
        Product sugar = Put("Sugar", "", 8m, "Food");
        Product rice = Put("Rice", "", 20m, "Food");
        var panel = new ProductsPanel();
        using (Shown(panel))
        {
            ListView lv = All(panel).OfType<ListView>().First();
            lv.Items.Cast<ListViewItem>().First(it => it.Tag == sugar).Selected = true;
            Answer(() => Btn(panel, "bulk_btn").PerformClick(),
                Click("bcgen_bulk_n", 2), Click("yes"), Click("ok"), Click("no"));
            // Each code is 28, a running number and an EAN-13 check digit. For 280000000002 the
            // weighted sum 2 + 8×3 + 2×3 = 32 gives 8. Number 3 gives 5, which is Rice's code.
            Assert.Equal("2800000000028", sugar.Barcode);
            Assert.Equal("2800000000035", rice.Barcode);
            // Seq gives 3, the running number in Rice's code.
            Assert.Equal(3, BarcodeTools.Seq());
            // Both selected: one edit sets the price on each and leaves their names alone.
            foreach (ListViewItem it in lv.Items) it.Selected = it.Tag == sugar || it.Tag == rice;
            // Both rows are selected. The price 5 typed into the bulk edit form goes to each of
            // them, and after the restart the names are still theirs.
            Answer(() => Btn(panel, "bulk_btn").PerformClick(),
                Click("bulk_edit"),
                f => { Field<TextBox>(f, "price").Text = "5"; Btn(f, "save").PerformClick(); },
                Click("ok"));
        }
        TestShop.Restart();
        // Only Sugar and Rice cost 5, in store order, and Tea keeps 10.
        Assert.Equal(new[] { "Sugar", "Rice" }, Store.Products.Where(p => p.Price == 5m).Select(p => p.Name));
        Assert.Equal("2800000000028", Store.FindByBarcode("2800000000028").Barcode);
    }

    [Fact]
    public void CategoriesRenamedMergedAndReordered()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Put("Tea", "", 10m, "Drinks");
        Put("Sugar", "", 8m, "Food");
        Put("Rice", "", 20m, "Grains");
        using (var f = new CategoriesForm())
        {
            f.Show();
            ListView lv = All(f).OfType<ListView>().First();
            Action<string> select = key => { foreach (ListViewItem it in lv.Items) it.Selected = (string)it.Tag == key; };
            select("Drinks");
            Answer(() => Btn(f, "cats_rename").PerformClick(),
                d => { All(d).OfType<TextBox>().First().Text = "Hot drinks"; Btn(d, "ok").PerformClick(); },
                Click("ok"));
            // Renaming onto a name in use asks, then merges.
            select("Grains");
            // Grains renamed to Food hits a name in use. Answering yes merges them, so Rice joins
            // Sugar and CategoryCount reads 2 after the restart.
            Answer(() => Btn(f, "cats_rename").PerformClick(),
                d => { All(d).OfType<TextBox>().First().Text = "Food"; Btn(d, "ok").PerformClick(); },
                Click("yes"), Click("ok"));
            select("Hot drinks");
            // With two categories left, down moves Hot drinks below Food, the order checked at the
            // end.
            Btn(f, "down").PerformClick();
            select("Food");
            // Only Food is marked; Hot drinks is checked to stay unmarked.
            Btn(f, "cat_noprint").PerformClick();
            Assert.True(f.Changed);
        }
        TestShop.Restart();
        Assert.Equal(new[] { "Food", "Hot drinks" }, Store.Categories());
        Assert.Equal(2, Store.CategoryCount("Food"));
        Assert.True(Store.CategoryNoPrint("Food"));
        Assert.False(Store.CategoryNoPrint("Hot drinks"));
    }

    /// <summary>
    /// A one-colour 60 by 60 JPEG, used as picture bytes for a published pack.
    /// </summary>
    static byte[] Jpeg(System.Drawing.Color c)
    {
        using (var bmp = new System.Drawing.Bitmap(60, 60))
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        using (var ms = new System.IO.MemoryStream())
        {
            g.Clear(c);
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Only the tea points at picture 0, the first bytes passed to Publish. The tea's name is the
    /// only part a caller varies, so two packs built from this differ in that one field.
    /// </summary>
    static List<CatalogItem> Sample(string teaName)
    {
        return new List<CatalogItem>
        {
            new CatalogItem { Barcode = "6221000000011", Name = teaName, NameEn = "Tea 100g", Brand = "Lipton", Category = "Drinks", Picture = 0 },
            new CatalogItem { Barcode = "6221000000028", Name = "Milk 1L", NameEn = "Milk 1L", Category = "Dairy" },
            new CatalogItem { Barcode = "6221000000035", Name = "Rice 1kg", NameEn = "Rice 1kg", Category = "Grains" },
        };
    }

    [Fact]
    public void CatalogueProductsArePickedFromTheServedPackAndItsUpdatesApplied()
    {
        TestShop.Fresh();
        TestShop.Owner();
        // Reset at both ends, so this test neither sees nor leaves a loaded catalogue.
        CatalogIndex.Reset();
        using (var server = new CatalogServer())
        {
            server.Publish("2025.01.15", Sample("Lipton tea 100g"), new List<byte[]> { Jpeg(System.Drawing.Color.Red) }, Host.Country.Code);
            Store.Settings.Set("brand_portal_url", server.Url);
            var panel = new ProductsPanel();
            using (Form host = Shown(panel))
            {
                // Sharing is off: the catalogue asks to turn it on, downloads the pack, and the owner ticks two.
                Answer(() => Btn(panel, "catalog_btn").PerformClick(),
                    Click("cat_share_on"), Click("yes"),
                    f =>
                    {
                        foreach (ListViewItem it in All(f).OfType<ListView>().First().Items)
                            it.Checked = ((CatalogItem)it.Tag).Barcode != "6221000000035";
                        Btn(f, "catalog_add").PerformClick();
                    },
                    Click("ok"), Click("no"));
                Assert.True(CatalogAccess.Sharing);
                Product tea = Store.FindByBarcode("6221000000011");
                Assert.Equal("Lipton tea 100g", tea.Name);
                Assert.Equal("Drinks", tea.Category);
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Store.DataDir, "images", tea.Image)));
                Assert.NotNull(Store.FindByBarcode("6221000000028"));
                Assert.Null(Store.FindByBarcode("6221000000035"));
                // One pack sent so far: the download that turning sharing on set off.
                Assert.Equal(1, server.PacksSent);

                // The next day the server has a newer pack that names the tea otherwise: the updates screen
                // fetches it and the owner accepts the change.
                server.Publish("2025.02.01", Sample("Lipton Yellow Label tea 100g"), new List<byte[]> { Jpeg(System.Drawing.Color.Red) }, Host.Country.Code);
                // The key's time is set a day back before the updates screen runs. PacksSent
                // rising to 2 below shows the newer pack was fetched then.
                CatalogKey.TouchAt(DateTime.Now.AddDays(-1));
                bool changed = false;
                Answer(() => changed = CatalogUpdatesForm.Run(host),
                    f =>
                    {
                        var form = (CatalogUpdatesForm)f;
                        // Until waits for the load. One card is expected, since the new pack
                        // changes only the tea's name.
                        Until(() => !form.Loading && form.CardCount > 0);
                        Assert.Equal(1, form.CardCount);
                        Btn(f, "catupd_select_all").PerformClick();
                        Btn(f, "catupd_accept").PerformClick();
                        f.Close();
                    },
                    Click("yes"));
                // The Product object held since the first step now carries the accepted name.
                Assert.True(changed);
                Assert.Equal("Lipton Yellow Label tea 100g", tea.Name);
                Assert.Equal(2, server.PacksSent);
            }
        }
        CatalogIndex.Reset();
    }

    [Fact]
    public void AnUnknownScanOpensScanToAddAndTheNewProductSells()
    {
        TestShop.Fresh();
        TestShop.Owner();
        CatalogIndex.Reset();
        Store.Settings.Set("ask_amount", false);
        using (var server = new CatalogServer())
        {
            server.Publish("2025.01.15", Sample("Lipton tea 100g"), new List<byte[]> { Jpeg(System.Drawing.Color.Red) }, Host.Country.Code);
            Store.Settings.Set("brand_portal_url", server.Url);
            CatalogAccess.TurnOn();
            using (var till = Track(new MainForm()))
            {
                // The till opens maximised; with no window manager here it is given the screen.
                till.Show();
                till.Bounds = Screen.PrimaryScreen.WorkingArea;
                Application.DoEvents();
                // The first visible text box is taken as the scan box.
                TextBox scan = All(till).OfType<TextBox>().First(b => b.Visible);
                scan.Text = "6221000000028";
                // The scanner's Enter reaching the till window. The first scan finds no catalogue on this
                // till yet: it says not found and fetches it; the same scan again offers the product.
                var enter = Message.Create(till.Handle, 0x0100, (IntPtr)(int)Keys.Return, IntPtr.Zero);
                till.PreProcessMessage(ref enter);
                // WaitIdle allows 20000 ms for the fetch, and Loaded confirms the catalogue
                // arrived before the second scan.
                Assert.True(CatalogIndex.WaitIdle(20000));
                Assert.True(CatalogIndex.Loaded);
                scan.Text = "6221000000028";
                // The second scan opens ScanAddForm. A price of 25 and the sell button add Milk
                // from the pack and put it on the sale.
                Answer(() => till.PreProcessMessage(ref enter),
                    f => { Assert.IsType<ScanAddForm>(f); ((ScanAddForm)f).PriceText = "25"; Btn(f, "pack_scan_add_sell").PerformClick(); });
                Product milk = Store.FindByBarcode("6221000000028");
                Assert.Equal("Milk 1L", milk.Name);
                Assert.Equal(25m, milk.Price);
                // Paying with ok completes the one sale that is read back below.
                Answer(() => Btn(till, "pay").PerformClick(), f => Btn(f, "ok").PerformClick());
            }
        }
        CatalogIndex.Reset();
        // Today's sales are read back from storage: exactly one, whose single line is the new
        // Milk, for 25.
        Sale sold = Store.LoadSales(Host.Clock.Today, Host.Clock.Today).Single();
        Assert.Equal("6221000000028", Store.FindById(sold.Lines.Single().ProductId).Barcode);
        Assert.Equal(25m, sold.Total);
    }

    [Fact]
    public void VariantsAreMadeFromTheEditorAndListedUnderTheirProduct()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("feat_variants", true);
        Product shirt = Put("Shirt", "", 150m, "Clothes");
        var panel = new ProductsPanel();
        using (Shown(panel))
        {
            ListView lv = All(panel).OfType<ListView>().First();
            lv.Items[0].Selected = true;
            string made = "";
            Answer(() => Btn(panel, "edit").PerformClick(),
                f =>
                {
                    // The editor's variants panel holds a single button, which is clicked before
                    // the edit is saved.
                    All(Field<TableLayoutPanel>(f, "variants")).OfType<Button>().Single().PerformClick();
                    Btn(f, "save").PerformClick();
                },
                v =>
                {
                    // A size dimension is added and generated. S, M, L typed into the next dialog
                    // make three, and the closing message must contain variant_generated with 3.
                    All(v).OfType<Button>().First(b => b.Text == "+ " + L.T("variant_size")).PerformClick();
                    Btn(v, "variant_generate").PerformClick();
                    v.Close();
                },
                g =>
                {
                    All(g).OfType<TextBox>().Single().Text = "S, M, L";
                    Btn(g, "ok").PerformClick();
                },
                m => { made = Texts(m); Click("ok")(m); });
            Assert.Contains(L.T("variant_generated", 3), made);
            panel.SetFilter("", ProductsPanel.FVariants, null);
            Assert.Equal(3, lv.Items.Count);
        }
        TestShop.Restart();
        Product master = Store.FindById(shirt.Id);
        // The master keeps the dimension's name. Each size inherits the 150 price and the name
        // VariantName builds from the master and the size.
        Assert.Equal(L.T("variant_size"), master.Variant);
        List<Product> sizes = Store.Variants(shirt.Id);
        Assert.Equal(new[] { "S", "M", "L" }, sizes.Select(v => v.Variant));
        Assert.All(sizes, v => Assert.Equal(150m, v.Price));
        Assert.Equal(Store.VariantName(master, "M"), sizes[1].Name);
        // Each size gets its own code when the missing ones are given; the master, which sells through them, does not.
        Assert.Equal(3, BarcodeTools.MissingCount());
    }
}
