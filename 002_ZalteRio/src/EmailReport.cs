using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalteRio
{
    /// <summary>The reports e-mail: the day's summary at the time set (email_time, else the
    /// summary's time) and the Z report when a shift closes, sent to the addresses in
    /// summary_email through the shop's own mail server (smtp_host, smtp_port, smtp_ssl,
    /// smtp_user, smtp_pass kept protected, smtp_from).</summary>
    public static class EmailReport
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex Address = new Regex(@"^[^@\s,;]+@[^@\s,;]+\.[^@\s,;]+$");
        static int _sending;

        /// <summary>The addresses the reports go to (summary_email: separated by commas,
        /// semicolons or spaces; anything that is not an address is left out).</summary>
        public static List<string> Recipients()
        {
            List<string> list = new List<string>();
            if (Store.Settings == null) return list;
            foreach (string part in Store.Settings.Get("summary_email", "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string a = part.Trim();
                if (Address.IsMatch(a) && !list.Exists(x => string.Equals(x, a, StringComparison.OrdinalIgnoreCase))) list.Add(a);
            }
            return list;
        }

        static bool Enabled
        {
            get
            {
                SettingsStore s = Store.Settings;
                if (s == null) return false;
                return s.GetBool("email_enabled", Recipients().Count > 0) && Recipients().Count > 0
                    && s.Get("smtp_host", "").Trim().Length > 0;
            }
        }

        static string ShopName
        {
            get
            {
                string n = Store.Settings == null ? "" : Store.Settings.Get("shop_name", "").Trim();
                return n.Length > 0 ? n : Brand.Name;
            }
        }

        /// <summary>Called every minute: sends the day's summary once the time set has come,
        /// once a day (the day is marked before sending, so a failure is not repeated).</summary>
        public static void Tick()
        {
            try
            {
                if (!Enabled || !Due()) return;
                Store.Settings.Set("email_last_sent", Fmt.Date(DateTime.Today));
                Store.Settings.Save();
                string subject = L.T("email_subject_day", ShopName, Fmt.Date(DateTime.Today));
                string body = DayBody();
                SendInBackground(subject, body, "daily summary");
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        static bool Due()
        {
            SettingsStore s = Store.Settings;
            string t = s.Get("email_time", s.Get("summary_time", "")).Trim();
            if (t.Length < 4) return false;
            if (s.Get("email_last_sent", "") == Fmt.Date(DateTime.Today)) return false;
            string[] p = t.Split(':');
            int h, m;
            if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.Integer, Inv, out h) || !int.TryParse(p[1], NumberStyles.Integer, Inv, out m)) return false;
            if (h < 0 || h > 23 || m < 0 || m > 59) return false;
            return DateTime.Now >= DateTime.Today.AddHours(h).AddMinutes(m);
        }

        /// <summary>The day's mail: the summary, and the low-stock and expiring lists when the
        /// summary is not sent (it holds them already).</summary>
        static string DayBody()
        {
            SettingsStore s = Store.Settings;
            StringBuilder sb = new StringBuilder();
            bool summary = s.GetBool("email_inc_summary", true);
            if (summary) sb.AppendLine(Summary.Build()).AppendLine();
            if (!summary && s.GetBool("email_inc_low", true))
            {
                List<Product> low = Store.LowStock(Store.LowStockThreshold());
                if (low.Count > 0)
                {
                    sb.AppendLine(L.T("tab_low") + " (" + low.Count.ToString(Inv) + ")");
                    foreach (Product p in low) sb.AppendLine("  " + p.Name + "  " + Fmt.Qty(p.Stock, p.Unit));
                    sb.AppendLine();
                }
            }
            if (!summary && s.GetBool("email_inc_expiring", true))
            {
                List<Product> exp = Store.Expiring(Store.ExpiryWarnDays());
                if (exp.Count > 0)
                {
                    sb.AppendLine(L.T("tab_expiring") + " (" + exp.Count.ToString(Inv) + ")");
                    foreach (Product p in exp) sb.AppendLine("  " + p.Name + "  " + Fmt.Date(p.Expiry));
                    sb.AppendLine();
                }
            }
            if (sb.Length == 0) sb.AppendLine(L.T("email_nothing"));
            return sb.ToString().TrimEnd();
        }

        /// <summary>After a shift closed: the Z report goes out by mail when that is asked for
        /// (email_on_close and email_inc_z), in the background.</summary>
        public static void OnShiftClosed(ShiftSummary s, decimal counted)
        {
            try
            {
                if (s == null || !Enabled) return;
                if (!Store.Settings.GetBool("email_on_close", true) || !Store.Settings.GetBool("email_inc_z", true)) return;
                Receipt.DocModel doc = Shifts.Report(s, true, counted);
                string subject = L.T("email_subject_z", ShopName, s.Shift.Cashier, Fmt.DateTime(s.End));
                SendInBackground(subject, DocText(doc), "shift close");
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        /// <summary>A printed report as plain text: the title, then each row with its value
        /// after it, then the total.</summary>
        public static string DocText(Receipt.DocModel d)
        {
            StringBuilder sb = new StringBuilder();
            if (d == null) return "";
            sb.AppendLine(d.Title);
            if (!string.IsNullOrEmpty(d.Subtitle)) sb.AppendLine(d.Subtitle);
            sb.AppendLine(new string('-', 40));
            foreach (Receipt.DocRow r in d.Rows)
            {
                string left = r.Left ?? "", right = r.Right ?? "";
                if (left.Length == 0 && right.Length == 0) { sb.AppendLine(); continue; }
                int pad = Math.Max(1, 40 - left.Length - right.Length);
                sb.AppendLine(left + new string(r.Bold ? '.' : ' ', pad) + right);
            }
            sb.AppendLine(new string('-', 40));
            if (!string.IsNullOrEmpty(d.TotalLabel)) sb.AppendLine(d.TotalLabel + ": " + d.TotalValue);
            return sb.ToString().TrimEnd();
        }

        /// <summary>Sends a test mail with the settings as saved; returns what to show. Throws
        /// when the mail could not be sent.</summary>
        public static string SendTest()
        {
            List<string> to = Recipients();
            if (to.Count == 0) throw new InvalidOperationException(L.T("email_no_recipients"));
            if (Store.Settings.Get("smtp_host", "").Trim().Length == 0) throw new InvalidOperationException(L.T("email_no_server"));
            Send(L.T("email_subject_test", ShopName), L.T("email_test_body", ShopName, Fmt.DateTime(DateTime.Now)), to);
            return L.T("email_test_ok", string.Join(", ", to.ToArray()));
        }

        static void SendInBackground(string subject, string body, string what)
        {
            List<string> to = Recipients();
            if (to.Count == 0) return;
            // One mail at a time; a second one waits its turn on the worker.
            ThreadPool.QueueUserWorkItem(delegate
            {
                while (Interlocked.CompareExchange(ref _sending, 1, 0) != 0) Thread.Sleep(200);
                try
                {
                    Send(subject, body, to);
                    Store.Log("e-mail: " + what + " sent to " + string.Join(", ", to.ToArray()));
                }
                catch (Exception ex) { Store.Log("e-mail: " + what + " not sent - " + ex.Message); }
                finally { Interlocked.Exchange(ref _sending, 0); }
            });
        }

        /// <summary>One plain-text UTF-8 mail through the shop's server.</summary>
        static void Send(string subject, string body, List<string> to)
        {
            SettingsStore s = Store.Settings;
            string host = s.Get("smtp_host", "").Trim();
            int port = s.GetInt("smtp_port", 587);
            bool ssl = s.GetBool("smtp_ssl", true);
            string user = s.Get("smtp_user", "").Trim();
            string pass = Certs.Unprotect(s.Get("smtp_pass", ""));
            string from = s.Get("smtp_from", "").Trim();
            if (from.Length == 0) from = Address.IsMatch(user) ? user : "till@" + (host.Length > 0 ? host : "localhost");
            if (ssl) WebDiag.EnableTls12();
            using (MailMessage m = new MailMessage())
            {
                m.From = new MailAddress(from, ShopName, Encoding.UTF8);
                foreach (string a in to) m.To.Add(a);
                m.Subject = subject;
                m.SubjectEncoding = Encoding.UTF8;
                m.Body = body;
                m.BodyEncoding = Encoding.UTF8;
                m.IsBodyHtml = false;
                using (SmtpClient c = new SmtpClient(host, port))
                {
                    c.EnableSsl = ssl;
                    c.Timeout = 20000;
                    c.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (user.Length > 0) c.Credentials = new NetworkCredential(user, pass);
                    else c.UseDefaultCredentials = false;
                    c.Send(m);
                }
            }
        }
    }
}
