/*
 * Builds a fixed catalogue of store presets, each a key plus a dictionary of setting values, and
 * lets the seller pick one from a card grid and write its values into the shared settings. The
 * first call to All parses compact "name=value" profile strings into StoreType objects and caches
 * them in a static list. Find, the picker form and Apply all read that cached list. Weighing shops
 * have extra entries from WeighTemplates merged over their parsed values. Apply writes each
 * profile entry into Store.Settings, resolving "std" VAT through the selected country, then
 * records store_type and saves; Summary builds the text for the confirmation message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ZalteRio
{
	public static class StoreTypes
	{
		/// <summary>
		/// Lazily built cache, null until the first All call; after that the same list and the same
		/// StoreType instances are returned, so changes to them last for the process.
		/// </summary>
		private static List<StoreType> _all;

		/// <summary>
		/// Turns a space-separated profile into a StoreType. Each part is split at its first '='
		/// and the short name is mapped to its settings key, e.g. "vat=std" gives
		/// Profile["vat_percent"] = "std". Names not in the switch are stored as written, and a
		/// repeated name overwrites the earlier value.
		/// </summary>
		private static StoreType T(string key, string profile)
		{
			StoreType t = new StoreType();
			t.Key = key;
			// الملف المفسّر يستعمل مفاتيح مختصرة ثم يحوّلها إلى مفاتيح الإعدادات
			foreach (string part in profile.Split(' '))
			{
				int e = part.IndexOf('=');
				// IndexOf returns -1 when '=' is missing and 0 when the name is empty, so both
				// kinds of part are skipped.
				if (e <= 0) { continue; }
				string k = part.Substring(0, e), v = part.Substring(e + 1);
				switch (k)
				{
					case "kitchen": k = "kitchen_enabled"; break;
					case "parties": k = "parties_enabled"; break;
					case "discounts": k = "feat_discounts"; break;
					case "returns": k = "feat_returns"; break;
					case "shifts": k = "feat_shifts"; break;
					case "split": k = "feat_split"; break;
					case "vat": k = "vat_percent"; break;
					case "decimal": k = "feat_decimal_qty"; break;
					case "scale": k = "feat_scale_barcodes"; break;
					case "modifiers": k = "feat_modifiers"; break;
					case "tables": k = "feat_tables"; break;
					case "images": k = "feat_images"; break;
					case "payables": k = "feat_payables"; break;
					case "backup": k = "auto_backup"; break;
					case "hideoos": k = "hide_out_of_stock"; break;
					case "expiry": k = "expiry_warn_days"; break;
					case "maxdisc": k = "discount_max_percent"; break;
					case "askamount": k = "ask_amount"; break;
					case "variants": k = "feat_variants"; break;
					case "service": k = "feat_service"; break;
					case "invoice": k = "feat_invoice"; break;
				}
				t.Profile[k] = v;
			}
			return t;
		}

		public static List<StoreType> All()
		{
			if (_all != null) { return _all; }
			// _all is assigned before it is filled, so the Find("butcher") call further down gets
			// this partial list back from All instead of starting a new build.
			_all = new List<StoreType>();
			// Insertion order is the order the cards appear in the picker grid.
			_all.Add(T("grocery", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=1 scale=1 modifiers=0 tables=0 images=0 payables=1 backup=1 hideoos=0 expiry=14 maxdisc=10 askamount=1 variants=0 service=0 invoice=0"));
			_all.Add(T("cafe", "kitchen=1 parties=0 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=0 scale=0 modifiers=1 tables=1 images=1 payables=0 backup=1 hideoos=0 expiry=7 maxdisc=10 askamount=1 variants=0 service=0 invoice=0"));
			_all.Add(T("restaurant", "kitchen=1 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=0 scale=0 modifiers=1 tables=1 images=1 payables=1 backup=1 hideoos=0 expiry=7 maxdisc=10 askamount=1 variants=0 service=1 invoice=0"));
			_all.Add(T("canteen", "kitchen=1 parties=1 discounts=0 returns=1 shifts=1 split=0 vat=0 decimal=0 scale=0 modifiers=0 tables=0 images=1 payables=0 backup=1 hideoos=0 expiry=7 maxdisc=0 askamount=1 variants=0 service=0 invoice=0"));
			_all.Add(T("pharmacy", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=0 scale=0 modifiers=0 tables=0 images=0 payables=1 backup=1 hideoos=0 expiry=30 maxdisc=10 askamount=1 variants=0 service=0 invoice=0"));
			_all.Add(T("boutique", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=std decimal=0 scale=0 modifiers=0 tables=0 images=1 payables=1 backup=1 hideoos=1 expiry=0 maxdisc=20 askamount=1 variants=1 service=0 invoice=0"));
			_all.Add(T("electronics", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=std decimal=0 scale=0 modifiers=0 tables=0 images=1 payables=1 backup=1 hideoos=1 expiry=0 maxdisc=10 askamount=1 variants=1 service=0 invoice=1"));
			_all.Add(T("bakery", "kitchen=1 parties=0 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=1 scale=1 modifiers=0 tables=0 images=1 payables=1 backup=1 hideoos=0 expiry=3 maxdisc=10 askamount=1 variants=0 service=0 invoice=0"));
			_all.Add(T("butcher", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=0 vat=0 decimal=1 scale=1 modifiers=0 tables=0 images=0 payables=1 backup=1 hideoos=0 expiry=3 maxdisc=10 askamount=1 variants=0 service=0 invoice=0"));
			_all.Add(T("warehouse", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=std decimal=1 scale=0 modifiers=0 tables=0 images=0 payables=1 backup=1 hideoos=1 expiry=30 maxdisc=15 askamount=0 variants=0 service=0 invoice=1"));
			_all.Add(T("mobile-shop", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=std decimal=0 scale=0 modifiers=0 tables=0 images=1 payables=1 backup=1 hideoos=1 expiry=0 maxdisc=10 askamount=1 variants=1 service=0 invoice=1"));
			_all.Add(T("laundry", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=std decimal=0 scale=0 modifiers=1 tables=0 images=1 payables=1 backup=1 hideoos=0 expiry=0 maxdisc=10 askamount=1 variants=0 service=0 invoice=0"));
			_all.Add(T("tailor", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=std decimal=1 scale=0 modifiers=1 tables=0 images=1 payables=1 backup=1 hideoos=0 expiry=0 maxdisc=10 askamount=1 variants=1 service=0 invoice=1"));
			// حالات وزن أخرى
			_all.Add(Weigh(T("roastery", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=1 scale=1 modifiers=0 tables=0 images=1 payables=1 backup=1 hideoos=0 expiry=30 maxdisc=10 askamount=1 variants=0 service=0 invoice=0")));
			// Weigh runs after T, so entries from the weighing template replace any profile values
			// with the same key.
			_all.Add(Weigh(T("spices", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=1 scale=1 modifiers=0 tables=0 images=0 payables=1 backup=1 hideoos=0 expiry=30 maxdisc=10 askamount=1 variants=0 service=0 invoice=0")));
			_all.Add(Weigh(T("sweets", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=0 decimal=1 scale=1 modifiers=0 tables=0 images=1 payables=1 backup=1 hideoos=0 expiry=7 maxdisc=10 askamount=1 variants=0 service=0 invoice=0")));
			_all.Add(Weigh(T("perfume", "kitchen=0 parties=1 discounts=1 returns=1 shifts=1 split=1 vat=std decimal=1 scale=1 modifiers=0 tables=0 images=1 payables=1 backup=1 hideoos=0 expiry=0 maxdisc=10 askamount=1 variants=0 service=0 invoice=0")));
			// الجزار بالصيغة الجديدة أيضاً
			Weigh(Find("butcher"));
			// عام = إعدادات البيع القديمة دون تغيير
			_all.Add(T("general", "kitchen=0 parties=0 discounts=0 returns=1 shifts=0 split=0 vat=0 decimal=0 scale=0 modifiers=0 tables=0 images=0 payables=0 backup=1 hideoos=0 expiry=7 maxdisc=10 askamount=1 variants=0 service=0 invoice=0"));
			return _all;
		}

		/// <summary>
		/// Adds the WeighTemplates profile for the type's key to the same instance and returns it;
		/// a null input, such as a Find miss, passes through untouched.
		/// </summary>
		private static StoreType Weigh(StoreType t)
		{
			if (t == null) { return null; }
			foreach (KeyValuePair<string, string> kv in WeighTemplates.ShopTypeProfile(t.Key, null)) { t.Profile[kv.Key] = kv.Value; }
			return t;
		}

		// قيمة مرجعية تتبع الدولة المختارة عند التطبيق (مثلاً الضريبة القياسية)
		public static string Value(string key, string value)
		{
			// Only the literal "std" for vat_percent is resolved, and only when the value is
			// applied, to the current country's VAT text; every other value is returned as stored.
			if (key == "vat_percent" && value == "std") { return Host.Country.VatPercentText; }
			return value;
		}

		public static StoreType Find(string key)
		{
			// Linear scan with exact, case-sensitive key comparison; returns null when no preset
			// matches.
			foreach (StoreType t in All()) { if (t.Key == key) { return t; } }
			return null;
		}

		public static string CurrentKey
		{
			// Empty string until some preset has been applied.
			get { return Store.Settings.Get("store_type", ""); }
		}

		public static void Apply(StoreType t)
		{
			// Full apply: money keys are overwritten too.
			Apply(t, false);
		}

		public static void Apply(StoreType t, bool keepMoney)
		{
			foreach (KeyValuePair<string, string> kv in t.Profile)
			{
				// في التطبيق الصامت لا يُمسّ شيء مالي — قائمة البائع هي المرجع
				if (keepMoney && Array.IndexOf(MoneyKeys, kv.Key) >= 0) { continue; }
				Store.Settings.Set(kv.Key, Value(kv.Key, kv.Value));
			}
			// store_type is written after the profile values and before the single Save, so both
			// are persisted together; CurrentKey and Summary read it back.
			Store.Settings.Set("store_type", t.Key);
			Store.Settings.Save();
		}

		/// <summary>وصف نصي قصير لما فعّله النوع (لإظهاره في رسالة التأكيد)</summary>
		public static string Summary(StoreType t)
		{
			// Adds a label for each map entry whose preset value is exactly "1" and whose
			// capability, looked up through TierGaps, the license allows. Flags that are "0",
			// absent or unlicensed are left out, and the labels keep the map's order.
			List<string> items = new List<string>();
			string[][] map = new string[][]
			{
				new string[] { "kitchen_enabled", "kitchen" }, new string[] { "parties_enabled", "parties" },
				new string[] { "feat_discounts", "discount" }, new string[] { "feat_returns", "returns" },
				new string[] { "feat_shifts", "shift" }, new string[] { "feat_split", "split_pay" },
				new string[] { "feat_decimal_qty", "by_weight" }, new string[] { "feat_scale_barcodes", "scale_short" },
				new string[] { "feat_modifiers", "modifiers" }, new string[] { "feat_tables", "tables" },
				new string[] { "feat_images", "image" }, new string[] { "feat_payables", "expenses" },
				new string[] { "auto_backup", "backup_short" }, new string[] { "feat_variants", "variants" },
				new string[] { "feat_service", "service_total" }, new string[] { "feat_invoice", "invoice_a4" }
			};
			foreach (string[] m in map)
			{
				string v;
				if (t.Profile.TryGetValue(m[0], out v) && v == "1" && License.Allows(TierGaps.CapabilityOf(m[0]))) { items.Add(L.T(m[1])); }
			}
			string vat;
			// VAT is listed only when the preset's VAT value is not "0" and the store_type setting
			// is blank; "std" is turned into the country figure through Value before the "%" is
			// appended.
			if (t.Profile.TryGetValue("vat_percent", out vat) && vat != "0" && Fmt.IsBlank(Store.Settings.Get("store_type", "")))
			{
				items.Add(L.T("vat_total") + " " + Value("vat_percent", vat) + "%");
			}
			// Joined with the Arabic comma. The result is empty when nothing qualifies, and Run
			// then shows store_type_nothing instead.
			return string.Join("، ", items.ToArray());
		}

		/// <summary>الصورة التوضيحية للنوع من الموارد (store-&lt;key&gt;.png)</summary>
		public static Image Picture(string key)
		{
			try
			{
				// Looks for the embedded resource "store-<key>.png" first, then the Closest
				// substitute; returns null when neither exists or when loading throws.
				Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("store-" + key + ".png");
				// key ?? "" stops a null key from throwing in TryGetValue.
				if (s == null) { string alt; if (Closest.TryGetValue(key ?? "", out alt)) { s = Assembly.GetExecutingAssembly().GetManifestResourceStream("store-" + alt + ".png"); } }
				if (s == null) { return null; }
				return Image.FromStream(s);
			}
			catch { return null; }
		}

		private static readonly string[] Keys = new string[]
		{
			"kitchen_enabled", "parties_enabled", "feat_discounts", "feat_returns", "feat_shifts", "feat_split",
			"vat_percent", "feat_decimal_qty", "feat_scale_barcodes", "feat_modifiers", "feat_tables", "feat_images",
			"feat_payables", "auto_backup", "hide_out_of_stock", "expiry_warn_days", "discount_max_percent", "ask_amount",
			"feat_variants", "feat_service", "feat_invoice", "feat_weight", "wgt_template", "wgt_containers", "wgt_units", "wgt_blend_recipe"
		};

		// صورة موجودة أقرب لكل نوع للأنواع التي لا تملك صورتها بعد
		private static readonly Dictionary<string, string> Closest = new Dictionary<string, string>()
		{
			{ "laundry", "general" }, { "mobile-shop", "electronics" }, { "tailor", "boutique" },
			{ "roastery", "grocery" }, { "spices", "grocery" }, { "sweets", "bakery" }, { "perfume", "boutique" }
		};

		// مفاتيح مالية لا يمسّها التطبيق الصامت — الضريبة ورقم الضريبة والخدمة والحد الأقصى للخصم
		public static readonly string[] MoneyKeys = new string[] { "vat_percent", "vat_mode", "vat_number", "service_percent", "discount_max_percent" };
	}

	public class StoreTypePickForm : Form
	{
		/// <summary>
		/// Stays null when the seller skips or closes the window without clicking a card.
		/// </summary>
		private StoreType _result;

		/// <summary>يعرض الاختيار، ويطبقه إذا اختار البائع نوعاً</summary>
		public static StoreType Run(IWin32Window owner, bool apply)
		{
			using (StoreTypePickForm f = new StoreTypePickForm())
			{
				f.ShowDialog(owner);
				// The choice is applied and confirmed only when apply is true; the chosen preset,
				// or null, is returned either way.
				if (f._result != null && apply)
				{
					StoreTypes.Apply(f._result);
					string s = StoreTypes.Summary(f._result);
					// A non-empty preset note is appended after a blank line; an empty note adds
					// nothing.
					string tg = TierGapDesk.PresetNote(f._result);
					BigMsg.Info(owner, L.T("store_type_applied", f._result.Name, s.Length == 0 ? L.T("store_type_nothing") : s) + (tg.Length > 0 ? "\n\n" + tg : ""));
				}
				return f._result;
			}
		}

		private StoreTypePickForm()
		{
			// Four rows hold the title, a gray note, the scrolling card grid and the skip button.
			Ui.Setup(this, true);
			Text = L.T("store_type");
			TableLayoutPanel root = Ui.Table(1, 4);
			Ui.Rows(root, 70, 36, -100, 70);
			root.Padding = new Padding(16);

			root.Controls.Add(Ui.Lbl(L.T("store_type_title"), 22, true, ContentAlignment.MiddleCenter), 0, 0);
			Label note = Ui.Lbl(L.T("store_type_note"), 12, false, ContentAlignment.MiddleCenter);
			note.ForeColor = Ui.Gray;
			root.Controls.Add(note, 0, 1);

			FlowLayoutPanel grid = new FlowLayoutPanel();
			grid.Dock = DockStyle.Fill;
			grid.AutoScroll = true;
			grid.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
			grid.Padding = new Padding(8);
			// One card per preset, in All order.
			foreach (StoreType t in StoreTypes.All()) { grid.Controls.Add(Card(t)); }
			root.Controls.Add(grid, 0, 2);

			FlowLayoutPanel act = new FlowLayoutPanel();
			act.Dock = DockStyle.Fill;
			Button skip = Ui.Btn(L.T("store_type_skip"), 13, Ui.Gray, Color.White, delegate {
				_result = null;
				Close();
			});
			skip.Size = new Size(260, 52);
			act.Controls.Add(skip);
			root.Controls.Add(act, 0, 3);

			Controls.Add(root);
		}

		private Control Card(StoreType t)
		{
			StoreType pick = t;
			// The card of the preset already recorded in settings gets a shaded background.
			bool current = StoreTypes.CurrentKey == t.Key;
			TableLayoutPanel card = Ui.Table(1, 3);
			Ui.Rows(card, 150, 40, -100);
			card.Dock = DockStyle.None;
			card.Size = new Size(300, 290);
			card.Margin = new Padding(8);
			card.BackColor = current ? Ui.Shade(Ui.Panel, 0.94f) : Ui.Panel;
			card.Cursor = Cursors.Hand;

			PictureBox pic = new PictureBox();
			pic.Dock = DockStyle.Fill;
			pic.SizeMode = PictureBoxSizeMode.Zoom;
			pic.Margin = new Padding(10, 8, 10, 0);
			Image img = StoreTypes.Picture(t.Key);
			// Without a picture, the box is filled with the color Ui.CatColor gives for the key.
			if (img != null) { pic.Image = img; } else { pic.BackColor = Ui.Shade(Ui.CatColor(t.Key), 1f); }
			card.Controls.Add(pic, 0, 0);

			Label name = Ui.Lbl(t.Name, 14, true, ContentAlignment.MiddleCenter);
			card.Controls.Add(name, 0, 1);
			Label desc = Ui.Lbl(t.Desc, 9.5f, false, ContentAlignment.TopCenter);
			desc.ForeColor = Ui.Gray;
			desc.Margin = new Padding(8, 0, 8, 8);
			card.Controls.Add(desc, 0, 2);

			// The card and all three of its children share one handler, so clicking anywhere on
			// the card selects pick and closes the form.
			EventHandler choose = delegate { _result = pick; Close(); };
			card.Click += choose;
			pic.Click += choose;
			name.Click += choose;
			desc.Click += choose;
			return card;
		}
	}
}
