using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using static TestUi;

/// <summary>What the till sends out. The shift-close Z report goes by e-mail through the
/// shop's mail server (the SMTP stand-in) and the day's summary goes to the owner's Telegram chat
/// (the Bot API stand-in), each started on 127.0.0.1 with the program's setting pointed at it.</summary>
public class SendTests
{
    static void Shop()
    {
        TestShop.Fresh();
        TestShop.Owner();
        Store.Settings.Set("users_nudge_shown", true);
        Store.Settings.Set("shop_name", "Corner shop");
    }

    static void SellTea(decimal price)
    {
        var s = new Sale { Time = DateTime.Now, Cashier = "Owner", Tender = "CASH", Paid = price };
        s.Lines.Add(new SaleLine { ProductId = "x", Name = "Tea", Price = price, Qty = 1m });
        s.ReceiptNo = Store.NextReceiptNo();
        Store.AppendSale(s);
    }

    [Fact]
    public void ClosingTheShiftOnTheMainWindowMailsTheZReportToTheOwner()
    {
        Shop();
        Store.Settings.Set("feat_shifts", true);
        using (var smtp = new SmtpServer())
        using (var printer = new RawTcpPrinter())
        {
            // The receipt printer, where the Z report's slip goes.
            string table = System.IO.Path.Combine(Store.DataDir, "queues.tsv");
            System.IO.File.WriteAllText(table, "Shop receipt\tGeneric / Text Only\t127.0.0.1:" + printer.Port + "\n");
            Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", table);
            Store.Settings.Set("printer", "Shop receipt");
            Store.Settings.Set("summary_email", "owner@shop.test; not-an-address");
            Store.Settings.Set("smtp_host", "127.0.0.1");
            Store.Settings.Set("smtp_port", smtp.Port);
            Store.Settings.Set("smtp_ssl", false);
            Store.Settings.Save();
            try
            {
                using (var main = Track(new MainForm()))
                {
                    main.Show();
                    Application.DoEvents();
                    Drive(() => Btn(main, "shift").PerformClick(),
                        On(f => f is ShiftForm, f => { Btn(f, "shift_open").PerformClick(); Btn(f, "close").PerformClick(); }),
                        On(f => f is NumPad, Pad("100")));
                    SellTea(20m);
                    // The drawer should hold 120; 115 is counted.
                    Assert.Equal(new[] { "ShiftForm", "NumPad", "Form" }, Drive(() => Btn(main, "shift").PerformClick(),
                        On(f => f is ShiftForm, f => Btn(f, "shift_close").PerformClick()),
                        On(f => f is NumPad, Pad("115")),
                        On(f => Texts(f).Contains(L.T("shift_close_confirm", Fmt.MoneyCur(120m), Fmt.MoneyCur(115m), Fmt.MoneyCur(-5m))), f => Btn(f, "yes").PerformClick())));
                }
            }
            finally { Environment.SetEnvironmentVariable("WINSPOOL_QUEUES", null); }
            Assert.Null(Shifts.Current());
            Assert.True(printer.WaitFor(1));
            Assert.True(smtp.WaitFor(1));
            SmtpServer.Mail mail = smtp.Mails.Single();
            Assert.Equal(new[] { "owner@shop.test" }, mail.To);
            Assert.Equal("till@127.0.0.1", mail.From);
            Assert.StartsWith(L.T("email_subject_z", "Corner shop", "Owner", "").Trim(), mail.Subject);
            Assert.StartsWith(L.T("z_report"), mail.Body);
            Assert.Contains(Fmt.MoneyCur(-5m), mail.Body);   // five short
        }
    }

    [Fact]
    public void TheDailySummaryReachesTheOwnersTelegramChatOnceTheTimeHasCome()
    {
        Shop();
        using (var bot = new TelegramBot("42:shop-bot"))
        {
            Store.Settings.Set("telegram_api", bot.BaseUrl);
            Store.Settings.Set("summary_telegram_token", "42:shop-bot");
            // The owner writes to the bot; Settings → Summary fetches the chat from that message.
            bot.Write(7001, "Amal", "/start");
            string who;
            Assert.Equal("7001", Summary.FetchChatId("42:shop-bot", out who));
            Assert.Equal("Amal", who);
            Store.Settings.Set("summary_telegram_chat", "7001");
            Store.Settings.Set("summary_time", "23:59");
            SellTea(20m);

            Summary.Tick();   // the main window's minute timer: not time yet
            if (DateTime.Now.TimeOfDay < new TimeSpan(23, 59, 0)) Assert.Empty(bot.Calls);
            Store.Settings.Set("summary_time", "00:00");
            Summary.Tick();
            Summary.Tick();   // once a day
            TelegramBot.Sent sent = bot.Calls.Last();
            Assert.Single(bot.Calls);
            Assert.Equal("7001", sent.ChatId);
            Assert.Equal(Summary.Build(), sent.Text);
            Assert.Contains(L.T("sales_total") + ": " + Fmt.MoneyCur(20m), sent.Text);
            Assert.Equal(Fmt.Date(DateTime.Today), Store.Settings.Get("summary_last_sent", ""));

            // A chat that never wrote to the bot is refused: the send reports the failure.
            Store.Settings.Set("summary_telegram_chat", "9999");
            Assert.StartsWith(L.T("summary_failed", "Telegram: ").Trim(), Summary.SendNow());
        }
    }
}
