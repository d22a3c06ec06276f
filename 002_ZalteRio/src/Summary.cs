/*
 * Composes a plain-text daily report for the owner and sends it automatically to Telegram once a
 * day. Build combines the shift or day totals from Shifts.Summarize with today's profit, optional
 * expenses and supplier debt, drawer cash, customer debts, low-stock and expiring items, backup
 * age and blocks from the other desks. Tick runs the other scheduled jobs first; then, if licensed
 * and Due, it stamps today's date and calls SendNow to post the text. FetchChatId finds a chat id
 * in getUpdates for setup. SupportUi asks for confirmation and admin rights, starts a support
 * session and keeps a single SupportBar open.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ZalteRio
{
	/// <summary>ملخص اليوم المرسل للصاحب والإرسال التلقائي (تلغرام + بريد)</summary>
	public static class Summary
	{
		/// <summary>نص ملخص اليوم</summary>
		public static string Build()
		{
			// ضمن الوردية إن وُجدت، وإلا يوم كامل
			ShiftSummary s = Shifts.Summarize(null, false);
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("📊 " + L.T("summary_title", Fmt.Date(DateTime.Today), Store.Settings.Get("shop_name", Brand.Name)));
			sb.AppendLine(L.T("sales_total") + ": " + Fmt.MoneyCur(s.Sales));
			// Voided receipts are subtracted, e.g. 42 receipts with 2 voids shows 40.
			sb.AppendLine(L.T("receipts") + ": " + (s.Receipts - s.Voids).ToString(Fmt.Inv) + "   " + L.T("items_sold") + ": " + Fmt.Qty(s.Items));
			sb.AppendLine(L.T("cash_part") + " " + Fmt.Money(s.CashSales) + " · " + L.T("card_part") + " " + Fmt.Money(s.CardSales) + " · " + L.T("credit") + " " + Fmt.Money(s.CreditSales));
			// Lines for zero discounts, service, VAT or promotions are left out.
			if (s.Discounts != 0) { sb.AppendLine(L.T("discounts") + ": " + Fmt.Money(s.Discounts)); }
			if (s.Returns > 0) { sb.AppendLine(L.T("returns") + ": " + s.Returns.ToString(Fmt.Inv) + " (" + Fmt.Money(s.Refunds) + ")"); }
			if (s.Service != 0) { sb.AppendLine(L.T("service_total") + ": " + Fmt.Money(s.Service)); }
			if (s.Vat != 0) { sb.AppendLine(L.T("vat_total") + ": " + Fmt.Money(s.Vat)); }
			// الربح يُحسب من الأصناف كما في التقرير المفصل
			decimal profit = 0, promos = 0;
			// Profit and promotion savings are summed over all of today's loaded sales, not taken
			// from the shift summary s.
			foreach (Sale sl in Store.LoadSales(DateTime.Today, DateTime.Today)) { profit += sl.Profit; promos += sl.PromoSaving; }
			if (promos != 0) { sb.AppendLine(L.T("promos_total") + ": " + Fmt.Money(promos)); }
			sb.AppendLine(L.T("profit") + ": " + Fmt.MoneyCur(profit));
			// مصاريف الفترة والربح الصافي — لمن يفعّل الدفعات والمصاريف
			if (Store.Feature("feat_payables"))
			{
				decimal exp = Store.ExpensesBetween(DateTime.Today, DateTime.Today);
				// Net profit is profit minus expenses, e.g. 500 profit and 120 expenses prints
				// 380.
				if (exp != 0) { sb.AppendLine(L.T("expenses") + ": " + Fmt.Money(exp) + "   " + L.T("net_profit") + ": " + Fmt.Money(profit - exp)); }
				decimal owed = Store.TotalOwedToSuppliers();
				if (owed != 0) { sb.AppendLine(L.T("owed_suppliers") + ": " + Fmt.Money(owed)); }
			}
			if (Store.Feature("feat_shifts"))
			{
				ShiftInfo cur = Shifts.Current();
				// Shows the open shift's expected drawer cash and cashier; no line is added when
				// no shift is open.
				if (cur != null) { sb.AppendLine(L.T("drawer_cash") + ": " + Fmt.MoneyCur(Shifts.Summarize(cur).Expected) + " (" + cur.Cashier + ")"); }
			}
			decimal owe = 0; int owners = 0;
			// Only positive balances are summed and counted, e.g. balances 50, -20 and 30 give 80
			// from 2 customers.
			foreach (Customer c in Store.CustomersWithBalances()) { if (c.Balance > 0) { owe += c.Balance; owners++; } }
			if (owe > 0) { sb.AppendLine(L.T("total_owed") + ": " + Fmt.Money(owe) + " (" + owners.ToString(Fmt.Inv) + ")"); }
			List<Product> low = Store.LowStock(Store.LowStockThreshold());
			if (low.Count > 0)
			{
				sb.Append("⚠ " + L.T("tab_low") + " (" + low.Count.ToString(Fmt.Inv) + "): ");
				// At most eight names are listed, while the count in brackets covers the whole
				// list.
				for (int i = 0; i < low.Count && i < 8; i++) { sb.Append((i > 0 ? "، " : "") + low[i].Name); }
				sb.AppendLine();
			}
			List<Product> exps = Store.Expiring(Store.ExpiryWarnDays());
			if (exps.Count > 0)
			{
				sb.Append("⏳ " + L.T("tab_expiring") + " (" + exps.Count.ToString(Fmt.Inv) + "): ");
				for (int i = 0; i < exps.Count && i < 8; i++) { sb.Append((i > 0 ? "، " : "") + exps[i].Name); }
				sb.AppendLine();
			}
			if (Store.Feature("auto_backup"))
			{
				int staleDays = AutoBackup.DaysSince();
				// Warns only when the last backup is more than 3 days old; 9999 or more is printed
				// as ∞.
				if (staleDays > 3) { sb.AppendLine(L.T("backup_old", staleDays >= 9999 ? "∞" : staleDays.ToString(Fmt.Inv))); }
			}
			{
				// Desk blocks are appended in fixed order, and each is skipped when its text is
				// empty.
				string oWho = OwnDesk.SummaryBlock();
				if (oWho.Length > 0) { sb.AppendLine(oWho); }
				{
					string oTbl = RstDesk.SummaryBlock();
					if (oTbl.Length > 0) { sb.AppendLine(oTbl); }
					{
						string oBal = StockAlertsDesk.SummaryBlock();
						if (oBal.Length > 0) { sb.AppendLine(oBal); }
						{
							string oHr = HrDesk.SummaryBlock();
							if (oHr.Length > 0) { sb.AppendLine(oHr); }
						}
					}
				}
			}
			// TrimEnd removes the newline left by the last AppendLine.
			return sb.ToString().TrimEnd();
		}

		/// <summary>هل حان الوقت لإرسال ملخص اليوم تلقائياً؟</summary>
		public static bool Due()
		{
			// A setting shorter than four characters turns automatic sending off.
			string t = Store.Settings.Get("summary_time", "").Trim();
			if (t.Length < 4) { return false; }
			// Once per day: a stamp equal to today's formatted date blocks another send.
			if (Store.Settings.Get("summary_last_sent", "") == Fmt.Date(DateTime.Today)) { return false; }
			int h, m;
			string[] p = t.Split(':');
			if (p.Length != 2 || !int.TryParse(p[0], out h) || !int.TryParse(p[1], out m)) { return false; }
			// Due from the configured time until midnight, e.g. "21:30" is due at 21:30 or later.
			return DateTime.Now >= DateTime.Today.AddHours(h).AddMinutes(m);
		}

		/// <summary>يرسل الملخص وفق المسارات المفعّلة. يعيد ملخص الإرسال</summary>
		public static string SendNow()
		{
// TLS 1.2 is enabled before any network call.
WebDiag.EnableTls12();
			string text = Build();
			List<string> results = new List<string>();
			string tgToken = Store.Settings.Get("summary_telegram_token", "").Trim();
			string tgChat = Store.Settings.Get("summary_telegram_chat", "").Trim();
			// An empty token returns summary_nothing without sending; a token without a chat
			// returns an empty string.
			if (tgToken.Length == 0) { return L.T("summary_nothing"); }
			if (tgToken.Length > 0 && tgChat.Length > 0)
			{
				// A failure is logged and reported in the result text rather than thrown.
				try { SendTelegram(tgToken, tgChat, text); results.Add(L.T("summary_sent", "Telegram")); }
				catch (Exception ex) { Store.Log("telegram: " + ex.Message); results.Add(L.T("summary_failed", "Telegram: " + ex.Message)); }
			}
			return string.Join("\r\n", results.ToArray());
		}

		/// <summary>الإرسال التلقائي عند حلول وقت الملخص + النسخة السحابية المجدولة</summary>
		public static void Tick()
		{
			// These schedulers run on every tick, before the license and time checks.
			EmailReport.Tick();
			CloudBackup.Tick();
			Integrate.Tick();
			if (!License.Allows("summary")) { return; }
			try
			{
				if (!Due()) { return; }
				// The date is saved before sending, so Tick does not retry a failed send on the
				// same day.
				Store.Settings.Set("summary_last_sent", Fmt.Date(DateTime.Today));
				Store.Settings.Save();
				// The CRLF-separated results are joined with " | " so they fit in one log entry.
				Store.Log("daily summary: " + SendNow().Replace("\r\n", " | "));
			}
			catch (Exception ex) { Store.Log(ex); }
		}

		/// <summary>إرسال رسالة تلغرام عبر واجهة Bot API (نموذج URL-encoded — دعم عربي تام)</summary>
		private static void SendTelegram(string token, string chat, string text)
		{
			// The API base can be overridden with the telegram_api setting.
			string url = Store.Settings.Get("telegram_api", "https://api.telegram.org") + "/bot" + token + "/sendMessage";
			// Both fields are percent-encoded as UTF-8, so Arabic text survives form encoding.
			string body = "chat_id=" + Uri.EscapeDataString(chat) + "&text=" + Uri.EscapeDataString(text);
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			req.Timeout = 15000;
			byte[] data = Encoding.UTF8.GetBytes(body);
			req.ContentLength = data.Length;
			using (System.IO.Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
			using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
			using (System.IO.StreamReader r = new System.IO.StreamReader(resp.GetResponseStream()))
			{
				string reply = r.ReadToEnd();
				// Success is judged by the substring "\"ok\":true" in the raw reply; otherwise the
				// reply, cut to 160 characters, becomes the exception message.
				if (reply.IndexOf("\"ok\":true") < 0) { throw new Exception(reply.Length > 160 ? reply.Substring(0, 160) : reply); }
			}
		}

		/// <summary>جلب معرّف المحادثة من آخر رسالة أرسلها المستخدم للبوت (getUpdates). يعيد null إن لم توجد رسالة</summary>
		public static string FetchChatId(string token, out string who)
		{
			who = "";
WebDiag.EnableTls12();
			string url = Store.Settings.Get("telegram_api", "https://api.telegram.org") + "/bot" + token.Trim() + "/getUpdates?limit=5";
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
			req.Timeout = 15000;
			string reply;
			using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
			using (System.IO.StreamReader r = new System.IO.StreamReader(resp.GetResponseStream())) { reply = r.ReadToEnd(); }
			// استخراج أحدث chat.id من الرد بنص خام — نأخذ آخر موضع (أحدث رسالة في المصفوفة)
			int at = reply.LastIndexOf("\"chat\":{\"id\":");
			// The last occurrence in the reply is taken as the newest chat.
			if (at < 0) { return null; }
			int s = at + "\"chat\":{\"id\":".Length, e = s;
			// Minus signs are kept so negative group ids stay whole, e.g.
			// "\"chat\":{\"id\":-100123," yields "-100123".
			while (e < reply.Length && (char.IsDigit(reply[e]) || reply[e] == '-')) { e++; }
			string id = reply.Substring(s, e - s);
			// اسم المرسل (اختياري، للعرض فقط)
			int fi = reply.IndexOf("\"first_name\":\"", at);
			// 14 is the length of "\"first_name\":\"". The name is searched only after the chat
			// id's position and read up to the next quote.
			if (fi > 0) { int fe = reply.IndexOf('"', fi + 14); if (fe > 0) { who = reply.Substring(fi + 14, fe - fi - 14); } }
			// An id with no digits returns null, just as when no chat is found.
			return id.Length > 0 ? id : null;
		}
	}
	// دخول الدعم عن بُعد للكاشير — نقطة واحدة
	public static class SupportUi
	{
		/// <summary>
		/// The one support bar window; its FormClosed handler clears it so ShowBar can create a new
		/// one.
		/// </summary>
		private static SupportBar _bar;

		public static void Start(System.Windows.Forms.IWin32Window owner)
		{
			// With a session already running, the bar is shown again without asking for
			// confirmation.
			if (SupportSession.Active) { ShowBar(); return; }
			if (!BigMsg.Confirm(owner, SupportText.T("sup_confirm"))) { return; }
			if (!Ui.RequireAdmin(owner)) { return; }
			string path;
			// On failure, path holds the message shown to the user.
			if (!SupportSession.Start(out path)) { BigMsg.Info(owner, path); return; }
			ShowBar();
		}

		public static void ShowBar()
		{
			// A new bar is created when none exists or the old one was disposed; otherwise the
			// existing bar is brought to the front.
			if (_bar == null || _bar.IsDisposed)
			{
				_bar = new SupportBar();
				_bar.FormClosed += delegate { _bar = null; };
				_bar.Show();
				return;
			}
			_bar.BringToFront();
		}
	}
}
