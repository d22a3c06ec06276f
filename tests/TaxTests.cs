using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>Tax: the tax report for a period and its papers and files, settlements,
/// and the ETA e-receipts the till queues for each sale.</summary>
public class TaxTests
{
    static void Shop()
    {
        ShopPrintingDry();
        Store.Settings.Set("country", "EG");
        Store.Settings.Set("vat_percent", "14");
        Store.Settings.Save();
        Store.Products.Add(new Product { Id = "p-tea", Name = "Tea", Category = "Drinks", Price = 57m, Barcode = "6221234567891" });
        Store.SaveProducts();
    }

    // A cash sale saved as the till saves one.
    static Sale Sell(decimal price, decimal qty, decimal vat)
    {
        var s = new Sale { Time = Host.Clock.Now, Tender = "CASH", VatPercent = vat, VatAdded = false };
        s.Lines.Add(new SaleLine { ProductId = "p-tea", Name = "Tea", Category = "Drinks", Qty = qty, Price = price });
        s.Paid = s.Total;
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
        return s;
    }

    [Fact]
    public void TaxReportForAPeriodWithSalesReturnsAndVatByRate()
    {
        Shop();
        Sale a = Sell(57m, 2, 14m);                        // 114.00 with 14.00 VAT inside
        Sell(50m, 1, 0m);                                  // a zero-rated 50.00
        Store.ReturnSale(a, new List<SaleLine> { new SaleLine { ProductId = "p-tea", Name = "Tea", Category = "Drinks", Qty = 1, Price = 57m } }, "CASH");
        Store.VoidSale(Sell(22.8m, 1, 14m));               // voided: nets to nothing

        using (var f = new TaxReportForm())
        {
            f.SetCategories(true);
            f.SetRange(Host.Clock.Today, Host.Clock.Today);
            TaxReport r = f.Report;
            Assert.Equal(700, r.Total.NetVat);             // 14.00 - 7.00 back on the return
            Assert.Equal(10000 - 5000 + 5000, r.Total.NetBase);
            Assert.Equal(1, r.Total.Returns);
            Assert.Equal(1, r.Total.Voids);
            Assert.Equal(new long[] { 0, 1400 }, r.Rates.Keys.ToArray());
            Assert.Equal(700, r.Rates[1400].NetVat);
            Assert.Equal(5000, r.Rates[0].NetBase);
            Assert.Equal(700, r.Categories["Drinks"].NetVat);

            // 80 mm, A4 and the files, from the same figures.
            Receipt.LastRaster = null;
            Receipt.PrintDoc("Tax", TaxReportForm.ThermalDoc(r, f.Status));
            Assert.NotNull(Receipt.LastRaster);
            using (var page = TaxA4.Preview(TaxExport.Sections(r, f.Status, f.Settlements, false, false), TaxA4.PageTitle(), 2f, 0))
                Assert.Equal(420, page.Width);
            List<TaxSection> doc = TaxExport.Sections(r, f.Status, f.Settlements, false, true);
            string csv = Encoding.UTF8.GetString(TaxExport.Csv(doc, "Tax"));
            Assert.Contains("14", csv);
            Assert.Contains("7.00", csv);
            string json = Encoding.UTF8.GetString(CsvFormatExport.Convert(TaxExport.Csv(doc, "Tax"), "tax.json", "json", false));
            Assert.StartsWith("{", json.TrimStart('\uFEFF').Trim());
            Assert.Contains("7.00", json);
            using (var zip = new ZipArchive(new MemoryStream(TaxExport.Excel(doc, "Tax", false))))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "xl/workbook.xml");
                string all = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
                Assert.Contains("7.00", all);
            }
        }
    }

    [Fact]
    public void SettlementFiledAndListedAndAnOverlapRefused()
    {
        Shop();
        Sell(57m, 2, 14m);
        string refused = "";
        using (var f = new TaxReportForm())
        {
            f.Show();
            f.SetRange(Host.Clock.Today, Host.Clock.Today);
            Button settle = All(f).OfType<Button>().First(b => b.Text == L.T("tax_settle"));
            using (new Dialogs(
                d =>
                {
                    if (!(d is TaxSettleForm)) return false;
                    Boxes(d)[1].Text = "ETA-2024-1";                               // amount, reference, note
                    return ClickLater(d, L.T("tax_settle_btn"));
                },
                d => { d.DialogResult = DialogResult.OK; return true; }))      // "saved"
                settle.PerformClick();

            TaxSettlement s = f.Settlements.Single();
            Assert.Equal(Host.Clock.Today, s.From);
            Assert.Equal(1400, s.Amount);                                      // the period's net VAT offered
            Assert.Equal(1400, s.Vat);
            Assert.Equal("ETA-2024-1", s.Reference);
            Assert.Single(TaxStore.Load());

            // The same days again: the screen names the filing it clashes with and saves nothing.
            using (new Dialogs(
                d => d is TaxSettleForm && ClickLater(d, L.T("tax_settle_btn")),
                d =>
                {
                    refused = TextOf(d);
                    d.DialogResult = DialogResult.OK;
                    return true;
                },
                d => d is TaxSettleForm && ClickLater(d, L.T("cancel"))))
                settle.PerformClick();
            Assert.Single(f.Settlements);
            f.Close();
        }
        Assert.Contains(L.T("tax_overlap"), refused);
        Assert.Single(TaxStore.Load());

        // Filing a future period or a reversed one is refused by the book itself.
        TaxSettlement clash;
        Assert.Equal("tax_future", TaxStore.Add(new TaxSettlement { From = Host.Clock.Today.AddDays(3), To = Host.Clock.Today.AddDays(4) }, out clash));
        Assert.Equal("tax_bad_period", TaxStore.Add(new TaxSettlement { From = Host.Clock.Today.AddDays(-1), To = Host.Clock.Today.AddDays(-3) }, out clash));
        Assert.Equal("", TaxStore.Cancel(TaxStore.Load()[0].Id));
        Assert.Equal("", TaxStore.Add(new TaxSettlement { From = Host.Clock.Today, To = Host.Clock.Today, Amount = 1400 }, out clash));
    }

    static void EtaShop()
    {
        Shop();
        Store.Settings.Set("eta_enabled", true);
        Store.Settings.Set("eta_rin", "123456789");
        Store.Settings.Set("eta_pos_serial", "SN-1");
        Store.Settings.Save();
        // A fresh till holds no token and no count of new quarantined files: forget what an earlier test
        // left (they live for the process). The minute timers of earlier tests' main windows still tick
        // here: the send they would start waits its two minutes, as just after a send.
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        typeof(Eta).GetField("_token", flags).SetValue(null, "");
        typeof(Eta).GetField("_newQuarantined", flags).SetValue(null, 0);
        typeof(Eta).GetField("_lastSend", flags).SetValue(null, DateTime.Now);
        Assert.True(Eta.Enabled);
    }

    static string[] Queue()
    {
        string[] files = Directory.GetFiles(Path.Combine(Store.DataDir, "eta", "queue"), "*.json");
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }

    static Dictionary<string, object> Doc(string file) { return JsonText.ParseObject(File.ReadAllText(file)); }

    [Fact]
    public void EachSavedSaleIsQueuedChainedToTheOneBeforeWithItsQrLink()
    {
        EtaShop();
        Sale a = Sell(57m, 2, 14m);
        Sale b = Sell(57m, 1, 14m);
        Store.VoidSale(a);

        // The registry keeps the filing order: receipt, kind, uuid, issued, total.
        string[][] rows = File.ReadAllLines(Path.Combine(Store.DataDir, "eta", "uuids.tsv")).Select(l => l.Split('\t')).ToArray();
        Assert.Equal(new[] { "1 SALE", "2 SALE", "1 VOID" }, rows.Select(f => f[0] + " " + f[1]).ToArray());
        string[] uuids = rows.Select(f => f[2]).ToArray();
        string[] q = Queue();
        Assert.Equal(3, q.Length);
        var byUuid = q.ToDictionary(f => JsonText.Str(JsonText.Obj(Doc(f), "header"), "uuid"), f => f);
        var docs = uuids.Select(u => Doc(byUuid[u])).ToList();
        for (int i = 0; i < 3; i++)
        {
            Assert.Null(EtaQueueCheck.Problem(File.ReadAllText(byUuid[uuids[i]])));
            Assert.Equal(uuids[i], EtaReceipt.UuidOf(docs[i]));
        }
        Assert.Equal("", JsonText.Str(JsonText.Obj(docs[0], "header"), "previousUUID"));
        Assert.Equal(uuids[0], JsonText.Str(JsonText.Obj(docs[1], "header"), "previousUUID"));
        Assert.Equal(uuids[1], JsonText.Str(JsonText.Obj(docs[2], "header"), "previousUUID"));
        // The void is a return receipt naming the sale it takes back.
        Assert.Equal("R", JsonText.Str(JsonText.Obj(docs[2], "documentType"), "receiptType"));
        Assert.Equal(uuids[0], JsonText.Str(JsonText.Obj(docs[2], "header"), "referenceUUID"));
        Assert.Equal(uuids[2], Store.Settings.Get("eta_last_uuid", ""));
        // 114.00 with 14.00 VAT; the barcode is a GS1 code, so it is the item's code.
        Assert.Equal("114", JsonText.Str(docs[0], "totalAmount"));
        var item = (Dictionary<string, object>)JsonText.Arr(docs[0], "itemData")[0];
        Assert.Equal("6221234567891", JsonText.Str(item, "itemCode"));
        Assert.Equal("GS1", JsonText.Str(item, "itemType"));

        // The printed receipt carries the link to the receipt's public page.
        ReceiptModel m = Receipt.Model(b, false);
        Assert.Equal(uuids[1], m.Footer.EtaId);
        Assert.StartsWith("https://invoicing.eta.gov.eg/receipts/search/" + uuids[1] + "/share/", m.Footer.EtaLink);
        Assert.EndsWith("#Total:57,IssuerRIN:123456789", m.Footer.EtaLink);

        // The tax report counts them as waiting to be sent.
        TaxReport r = TaxStore.Build(Host.Clock.Today, Host.Clock.Today, false);
        Assert.True(r.EtaOn);
        Assert.Equal(0, r.EtaAccepted);
    }

    [Fact]
    public void BadQueueFilesAreSetAsideBeforeAnythingIsSent()
    {
        EtaShop();
        Sell(57m, 1, 14m);
        Sell(57m, 2, 14m);
        Sell(57m, 3, 14m);
        string[] q = Queue();
        // One changed by hand (its total no longer the items'), one cut short.
        File.WriteAllText(q[1], File.ReadAllText(q[1]).Replace("\"totalAmount\":114", "\"totalAmount\":14"));
        File.WriteAllText(q[2], File.ReadAllText(q[2]).Substring(0, 200));
        Assert.Equal("the items do not add up to the total", EtaQueueCheck.Problem(File.ReadAllText(q[1])));
        Assert.StartsWith("not JSON", EtaQueueCheck.Problem(File.ReadAllText(q[2])));

        // Without credentials nothing leaves the till: the good receipt stays queued.
        string result = Eta.SendPending();
        Assert.Contains(L.T("eta_missing_creds"), result);
        Assert.Equal(1, Eta.Pending());
        Assert.Equal(2, Eta.Quarantined());
        Assert.Equal(2, Eta.TakeNewQuarantined());
        Assert.Contains("QUARANTINED", Eta.RecentLog(5));

        // A return must name the receipt it returns, and a document needs the shop's number.
        var doc = Doc(Queue()[0]);
        Assert.Null(EtaQueueCheck.Problem(JsonText.Write(doc)));
        JsonText.Obj(doc, "documentType")["receiptType"] = "R";
        Assert.Equal("a return without the receipt it returns", EtaQueueCheck.Problem(JsonText.Write(doc)));
        JsonText.Obj(doc, "documentType")["receiptType"] = "S";
        JsonText.Obj(doc, "seller")["rin"] = "";
        Assert.Equal("no seller registration number", EtaQueueCheck.Problem(JsonText.Write(doc)));
    }

    // The stand-in authority, and the till pointed at it with the client it knows.
    static EtaService Authority()
    {
        EtaShop();
        var eta = new EtaService("till-1", "s3cret", "123456789");
        Store.Settings.Set("eta_id_url", eta.IdUrl);
        Store.Settings.Set("eta_api_url", eta.ApiUrl);
        Store.Settings.Set("eta_client_id", "till-1");
        Store.Settings.Set("eta_client_secret", Certs.Protect("s3cret"));
        Store.Settings.Save();
        return eta;
    }

    [Fact]
    public void SendNowFilesTheQueueAcceptedToSentRejectedWithItsErrorBadFileAside()
    {
        using (var eta = Authority())
        {
            Sell(57m, 1, 14m);
            Sell(57m, 2, 14m);
            Sell(57m, 3, 14m);
            Sale d = Sell(57m, 4, 14m);
            // The second is cut short: set aside, so the third names a receipt the authority never had.
            File.WriteAllText(Queue()[1], File.ReadAllText(Queue()[1]).Substring(0, 200));

            string said = "";
            using (var f = new SettingsForm(SettingsForm.TabEta))
            {
                f.Show();
                Application.DoEvents();
                using (new Dialogs(m => { said = TextOf(m); m.DialogResult = DialogResult.OK; return true; }))
                    All(All(f).OfType<TabControl>().First().SelectedTab).OfType<Button>().First(b => b.Text == L.T("eta_send_now")).PerformClick();
                f.Close();
            }
            Assert.Contains(L.T("eta_sent_result", 2, 1, 0), said);
            Assert.Equal(new[] { 0, 2, 1, 1 }, new[] { Eta.Pending(), Eta.Sent(), Eta.Rejected(), Eta.Quarantined() });
            Assert.Equal(1, Eta.TakeNewQuarantined());                 // what the main screen warns of
            Assert.Equal(3, eta.Received.Count);
            string error = File.ReadAllText(Directory.GetFiles(Path.Combine(Store.DataDir, "eta", "rejected"), "*.error.txt").Single());
            Assert.Contains("was never received", error);
            Assert.Contains("REJECTED", Eta.RecentLog(5));
            // A sent receipt's QR still opens its page at the authority.
            Assert.StartsWith("https://invoicing.eta.gov.eg/receipts/search/" + Eta.LookupUuid(d.ReceiptNo, "SALE") + "/share/", Receipt.Model(d, false).Footer.EtaLink);
        }
    }

    [Fact]
    public void AnEndedTokenIsRenewedOnceAndAWrongSecretGetsNone()
    {
        using (var eta = Authority())
        {
            Sell(57m, 1, 14m);
            Assert.Equal(L.T("eta_sent_result", 1, 0, 0), Eta.SendPending());
            eta.Revoke();                                        // the authority ends the token early
            Sell(57m, 2, 14m);
            Assert.Equal(L.T("eta_sent_result", 1, 0, 0), Eta.SendPending());
            Assert.Equal(2, eta.Received.Count);
            Store.Settings.Set("eta_client_secret", Certs.Protect("wrong"));
            Assert.Contains("invalid_client", Assert.ThrowsAny<Exception>(() => Eta.Token(true)).Message);
        }
    }
}
