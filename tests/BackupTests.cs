using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

public class BackupTests
{
    /// <summary>A fresh shop with no backups left from another test.</summary>
    static void FreshShop()
    {
        TestShop.Fresh();
        if (Directory.Exists(Store.BackupsDir)) Directory.Delete(Store.BackupsDir, true);
        TestShop.Owner();
    }

    static void Sell(Product p, decimal qty)
    {
        var s = new Sale { ReceiptNo = Store.NextReceiptNo(), Paid = p.Price * qty };
        s.Lines.Add(new SaleLine { ProductId = p.Id, Name = p.Name, Qty = qty, Price = p.Price });
        Store.AppendSale(s);
    }

    [Fact]
    public void BackupToAFolderIsVerifiedListedAndTheAutomaticOneRunsWhenDue()
    {
        FreshShop();
        Product tea = Put("Tea", "6221000000011", 10m);
        Sell(tea, 2);
        using (var f = new BackupForm())
        {
            f.Show();
            Btn(f, "bk_backup_now").PerformClick();
            string made = Directory.GetDirectories(Store.BackupsDir).Single();
            Assert.Matches(@"^\S+-Backup-\d{4}-\d\d-\d\d_\d{6}$", Path.GetFileName(made));
            Assert.StartsWith(Brand.Name.Replace(' ', '-') + "-Backup-", Path.GetFileName(made));
            Assert.Equal("", BackupManifest.Check(made, true));
            List<BackupManifest.Entry> listed = BackupManifest.Parse(File.ReadAllText(Path.Combine(made, "backup.manifest")));
            Assert.Contains(listed, e => e.Path == "products.txt");
            Assert.Contains(listed, e => e.Path.StartsWith("sales/") && e.Path.EndsWith(".tsv"));
            Assert.Contains("PRODUCTS\t1", File.ReadAllText(Path.Combine(made, "backup.info")));
            // The restore side lists it at once, complete, with its counts.
            ListViewItem row = All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
            BackupInfo b = (BackupInfo)row.Tag;
            Assert.True(b.Complete);
            Assert.Equal(1, b.Receipts);
            Assert.Equal(1, b.Products);
            Assert.True(row.Selected);
        }
        // The automatic backup runs once a day when it is on, at shift close or exit.
        AutoBackup.RunIfDue("shift close");
        Assert.Single(Directory.GetDirectories(Store.BackupsDir));
        Store.Settings.Set("auto_backup", true);
        AutoBackup.RunIfDue("shift close");
        Assert.Equal(2, Directory.GetDirectories(Store.BackupsDir).Length);
        Assert.Equal(0, AutoBackup.DaysSince());
        AutoBackup.RunIfDue("exit");
        Assert.Equal(2, Directory.GetDirectories(Store.BackupsDir).Length);
    }

    /// <summary>A shop with one product and one sale, its settings named, backed up; returns the backup folder.</summary>
    static string ShopBackedUp()
    {
        FreshShop();
        Sell(Put("Tea", "6221000000011", 10m), 2);
        Store.Settings.Set("shop_name", "Corner shop");
        Store.Settings.Set("printer", "Front printer");
        Store.Settings.Save();
        return Backup.Create(Store.BackupsDir);
    }

    [Fact]
    public void RestoreFromAFolderKeepsASafetyCopyMovesTheSalesAsideAndKeepsThisTillsSettings()
    {
        string backup = ShopBackedUp();
        // Since the backup: another product, another sale, a new shop name and this till's own printer.
        Sell(Put("Milk", "6221000000028", 25m), 1);
        Store.Settings.Set("shop_name", "Renamed shop");
        Store.Settings.Set("printer", "Till 2 printer");
        Store.Settings.Save();
        using (var f = new BackupForm(backup))
        {
            f.Show();
            ListView list = All(f).OfType<ListView>().Single();
            list.Items.Cast<ListViewItem>().Single(it => ((BackupInfo)it.Tag).Path == backup).Selected = true;
            Answer(() => Btn(f, "bk_restore").PerformClick(), Click("yes"));
            Assert.Equal(L.T("bk_restored"), All(f).OfType<Label>().Single(l => l.Text.StartsWith(L.T("bk_restored"))).Text);
        }
        Assert.Equal(new[] { "Tea" }, Store.Products.Select(p => p.Name));
        Assert.Equal("Corner shop", Store.Settings.Get("shop_name", ""));
        Assert.Equal("Till 2 printer", Store.Settings.Get("printer", ""));
        Assert.Single(Store.LoadSales(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));
        // The sales made since are kept beside, and this till's data before the restore is a backup of its own.
        Assert.True(Directory.Exists(Backup.LastSalesAside));
        Assert.Equal(2, Directory.GetFiles(Backup.LastSalesAside, "*.tsv", SearchOption.AllDirectories)
            .Sum(t => Store.ParseSaleTsv(File.ReadAllText(t)).Count));
        Assert.Contains("Milk", File.ReadAllText(Path.Combine(Backup.SafetyCopy, "products.txt")));
        Assert.Equal("", BackupManifest.Check(Backup.SafetyCopy, true));
        // The receipt counter never goes back below a number this till has handed out.
        Assert.True(Store.NextReceiptNo() > 2);
    }

    [Fact]
    public void RestoreFromTheTopBarShowsTheRestoredShopOnTheTill()
    {
        string backup = ShopBackedUp();
        Store.Settings.Set("users_nudge_shown", true);
        Put("Milk", "6221000000028", 25m);
        Func<MainForm, bool> milkTile = m => All(m).OfType<Button>().Any(b => b.Visible && (b.Tag as Product)?.Name == "Milk");
        using (MainForm main = Till())
        {
            Assert.True(milkTile(main));
            // Ctrl+B, the top bar's Backup: the backup made before the milk is restored, the window closed.
            var m = new Message();
            Answer(() => typeof(MainForm).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(main, new object[] { m, Keys.Control | Keys.B }), f =>
            {
                All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(it => ((BackupInfo)it.Tag).Path == backup).Selected = true;
                Answer(() => Btn(f, "bk_restore").PerformClick(), Click("yes"));
                f.Close();
            });
            Assert.False(milkTile(main));   // the tiles are those of the restored shop
        }
    }

    [Fact]
    public void ABackupFileIsUnpackedAndRestoredAndADamagedOneRefused()
    {
        string backup = ShopBackedUp();
        string file = Path.Combine(TempDir(), "shop.pmbak");
        ZipFile.CreateFromDirectory(backup, file, CompressionLevel.Optimal, true);
        Put("Milk", "6221000000028", 25m);
        // Settings > Backup > restore from a file: picked, unpacked beside the backups, opened in the backup window.
        string said = "";
        Answer(() => RestoreFile.Run(null),
            f => FileAt(f, file),
            f =>
            {
                Assert.IsType<BackupForm>(f);
                said = TextOf(f);
                Btn(f, "bk_restore").PerformClick();
                f.Close();
            },
            Click("yes"));
        Assert.Contains(L.T("rf_opened", "\u202Ashop.pmbak\u202C", "", 1, 0, 1), said);
        Assert.Equal(new[] { "Tea" }, Store.Products.Select(p => p.Name));
        string opened = Directory.GetDirectories(Store.BackupsDir, "*-File-*").Single();
        Assert.Equal("", BackupManifest.Check(opened, true));

        // A changed product list no longer matches the manifest: the file is refused and leaves nothing behind.
        string bad = Path.Combine(TempDir(), "bad.pmbak");
        File.Copy(file, bad);
        using (ZipArchive z = ZipFile.Open(bad, ZipArchiveMode.Update))
        {
            ZipArchiveEntry e = z.Entries.Single(x => x.Name == "products.txt");
            string name = e.FullName;
            e.Delete();
            using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write("tampered");
        }
        // So is an archive that names a file outside its folder.
        string evil = Path.Combine(TempDir(), "evil.zip");
        using (ZipArchive z = ZipFile.Open(evil, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("products.txt").Open())) w.Write("x");
            using (var w = new StreamWriter(z.CreateEntry("../settings.txt").Open())) w.Write("x");
        }
        foreach (string refused in new[] { bad, evil })
        {
            string error = "";
            Answer(() => RestoreFile.Run(null), f => FileAt(f, refused), f => { error = TextOf(f); Click("ok")(f); });
            Assert.Contains(Path.GetFileName(refused), error);
            Assert.Single(Directory.GetDirectories(Store.BackupsDir, "*-File-*"));
        }
        Assert.Empty(Directory.GetDirectories(Store.BackupsDir, "*.partial"));
        // A damaged backup folder is listed as incomplete and its restore refused.
        File.AppendAllText(Path.Combine(backup, "products.txt"), "x");
        Assert.False(Backup.Find(Store.BackupsDir).Single(b => b.Path == backup).Complete);
        Assert.Throws<InvalidOperationException>(() => Backup.Restore(backup, true, true, true, true, true));
        Assert.Equal(new[] { "Tea" }, Store.Products.Select(p => p.Name));
    }

    [Fact]
    public void MigrationTakesProductsFromAnExcelTextExportAndRemembersTheMapping()
    {
        FreshShop();
        Put("Tea", "6221000000011", 9m);
        // Excel's "Unicode text": UTF-16 with its mark, tab between the cells; "Tarif" is a header no guess knows.
        string file = Path.Combine(TempDir(), "old-app.txt");
        File.WriteAllText(file, "Item name\tTarif\tEAN\r\nTea\t10.50\t6221000000011\r\nBread\t4\t\r\nSoap\tfree\t6221000000042\r\n",
            new System.Text.UnicodeEncoding(false, true));
        Action<Form> map = f =>
        {
            ComboBox tarif = MapBox(f, "Tarif");
            if (tarif.SelectedIndex != Array.IndexOf(ProductIO.Keys, "price") + 1)
                tarif.SelectedIndex = Array.IndexOf(ProductIO.Keys, "price") + 1;
        };
        using (var f = new MigrateForm())
        {
            f.Show();
            Answer(() => Btn(f, "mig_src_file").PerformClick(), d => FileAt(d, file));
            Assert.Equal(0, MapBox(f, "Tarif").SelectedIndex);
            Assert.Equal(L.T("mig_f_name"), MapBox(f, "Item name").Text);
            map(f);
            Answer(() => Btn(f, "mig_import_btn").PerformClick(), Click("yes"), d => { Assert.Contains(L.T("pio_bad_number", 4, L.T("mig_f_price"), "free"), TextOf(d)); Click("ok")(d); });
        }
        Assert.Equal(10.50m, Store.FindByBarcode("6221000000011").Price);
        Assert.Equal(4m, Store.Products.Single(p => p.Name == "Bread").Price);
        Assert.DoesNotContain(Store.Products, p => p.Name == "Soap");
        // The same file again arrives mapped as it was left.
        TestShop.Restart();
        using (var f = new MigrateForm())
        {
            f.Show();
            Answer(() => Btn(f, "mig_src_file").PerformClick(), d => FileAt(d, file));
            Assert.Equal(L.T("mig_f_price"), MapBox(f, "Tarif").Text);
        }
        // A workbook through the OLE DB route: there is no Excel driver here, and the screen says so.
        string xlsx = Path.Combine(TempDir(), "book.xlsx");
        ProductFiles.Export(xlsx);
        using (var f = new MigrateForm())
        {
            f.Show();
            string said = "";
            Answer(() => Btn(f, "mig_src_sheet").PerformClick(), d => FileAt(d, xlsx), d => { said = TextOf(d); Click("ok")(d); });
            Assert.Equal(L.T("mig_no_ole"), said.Trim());
            // A database through ODBC: no driver is installed here, and the database screen says so.
            Answer(() => Btn(f, "mig_src_db").PerformClick(), d =>
            {
                All(d).OfType<RadioButton>().Single(r => r.Text == L.T("mig_db_kind_odbc")).Checked = true;
                Btn(d, "mig_db_connect").PerformClick();
                said = TextOf(d);
                d.Close();
            });
            Assert.Contains(L.T("mig_db_no_drivers"), said);
        }
    }

    /// <summary>The migration screen's field box for one of the file's columns.</summary>
    static ComboBox MapBox(Form f, string header)
    {
        Label l = All(f).OfType<Label>().First(x => x.Text == header || x.Text.StartsWith(header + "   "));
        var t = (TableLayoutPanel)l.Parent;
        return (ComboBox)t.GetControlFromPosition(1, t.GetPositionFromControl(l).Row);
    }

    [Fact]
    public void CustomersComeInFromACsvWithTheirBalancesAndTheLayoutIsRemembered()
    {
        FreshShop();
        byte[] csv = System.Text.Encoding.UTF8.GetBytes("Client,Mobile,Account\r\nAhmed Ali,01001234567,150\r\nMona,01007654321,abc\r\n");
        var ctx = new ImpContext { Country = Host.Country, Locale = L.Locale, Today = Host.Clock.Today };
        // The import wizard's steps, from the migration screen's tile: read, map the unknown column, check, run.
        ImpBook book = ImpReader.Read(csv, "clients.csv", null);
        ImpSession s = ImpEngine.Start(book, "customers", ctx);
        Assert.Equal("phone", s.Columns[1].Field);
        Assert.Equal("", s.Columns[2].Field);
        s.SetMapping(new[] { "name", "phone", "balance" });
        ImpResult r = ImpEngine.Check(book, s, Store.ImportExisting(), ctx);
        Assert.Contains(r.Issues, i => i.Row == 3 && i.Severity == "error");
        Assert.Equal(1, r.Add);
        ImpBatch b = ImpApply.Run(s, r, Store.ImportStore(), Session.Name, book.FileName, book.Hash, L.Locale, (d, t) => { });
        Assert.Equal("done", b.Status);
        Customer ahmed = Store.Customers.Single(c => c.Name == "Ahmed Ali");
        Assert.Equal("01001234567", ahmed.Phone);
        Assert.Equal(150m, Store.CustomerBalance(ahmed.Id));
        // The next file with the same columns arrives mapped the way this one was left.
        ImpSession again = ImpEngine.Start(ImpReader.Read(csv, "clients-may.csv", null), "", ctx);
        Assert.Equal("customers", again.Kind);
        Assert.Equal(new[] { "name", "phone", "balance" }, again.Columns.Select(c => ImpKinds.BaseKey(c.Field)));
    }

    static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (string d in Directory.GetDirectories(from)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }

    [Fact]
    public void AnOlderInstallationIsFoundInItsUsualFolderAndItsProductsBroughtOver()
    {
        // An older till beside this program, in a "POS" folder, with a picture and a backup of an older list.
        string old = Path.Combine(Store.AppDir, "POS");
        if (Directory.Exists(old)) Directory.Delete(old, true);
        try
        {
            FreshShop();
            Put("Tea", "6221000000011", 11m);
            Product soap = Put("Soap", "6221000000042", 6m);
            soap.Image = soap.Id + ".png";
            Directory.CreateDirectory(Path.Combine(Store.DataDir, "images"));
            using (var bmp = new System.Drawing.Bitmap(8, 8)) bmp.Save(Path.Combine(Store.DataDir, "images", soap.Image));
            Put("Old stock", "", 1m).Active = false;
            Store.SaveProducts();
            CopyTree(Store.DataDir, Path.Combine(old, "data"));
            File.SetLastWriteTime(Path.Combine(old, "data", "products.txt"), DateTime.Now.AddMinutes(-1));
            Directory.CreateDirectory(Path.Combine(old, "data", "backups", "2024-01-01"));
            File.WriteAllLines(Path.Combine(old, "data", "backups", "2024-01-01", "products.txt"),
                File.ReadAllLines(Path.Combine(old, "data", "products.txt")).Take(2));
            File.SetLastWriteTime(Path.Combine(old, "data", "backups", "2024-01-01", "products.txt"), DateTime.Now.AddDays(-30));

            // This till has the tea at another price, and no soap.
            FreshShop();
            Put("Tea", "6221000000011", 10m);
            using (var f = new LegacyImportForm())
            {
                f.Show();
                ListView found = All(f).OfType<ListView>().Single();
                string[] folders = found.Items.Cast<ListViewItem>().Select(it => it.Text).ToArray();
                int mine = Array.IndexOf(folders, Path.GetFullPath(Path.Combine(old, "data")));
                Assert.True(mine >= 0, string.Join(", ", folders));
                Assert.Contains(Path.GetFullPath(Path.Combine(old, "data", "backups", "2024-01-01")), folders);
                Assert.True(mine < Array.IndexOf(folders, Path.GetFullPath(Path.Combine(old, "data", "backups", "2024-01-01"))));
                foreach (ListViewItem it in found.Items) it.Selected = it.Index == mine;
                Assert.Equal("3", found.Items[mine].SubItems[1].Text);
                Answer(() => Btn(f, "legacy_import_btn").PerformClick(), Click("yes"),
                    d => { Assert.Contains(L.T("legacy_done", 1, 1), TextOf(d)); Click("ok")(d); });
            }
            Assert.Equal(11m, Store.FindByBarcode("6221000000011").Price);
            Product came = Store.FindByBarcode("6221000000042");
            Assert.True(File.Exists(Path.Combine(Store.DataDir, "images", came.Image)));
            Assert.DoesNotContain(Store.Products, p => p.Name == "Old stock");
        }
        finally { Directory.Delete(old, true); }
    }
}
