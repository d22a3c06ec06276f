/*
 * Shows a customer's account statement: the movements come from the store once and are listed with
 * a running balance, and the same movements and final balance feed both the on-screen preview and
 * the printout. CustomerAdd.Run adds a customer with a name-clash check. It calls SamePhone to
 * decide whether a same-named customer is the same person. Otherwise it asks the seller through
 * SameNameForm and retries with a new name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // كشف حساب عميل: الحركات مع الرصيد التراكمي، ومعاينة الكشف بجانبها
    // والطباعة بنفس بيانات المعاينة
    public class StatementForm : Form
    {
        private readonly Customer _c;
        public StatementForm(Customer c)
        {
            _c = c;
            Ui.Setup(this, true);
            Text = L.T("statement") + " - " + c.Name;

            // العمود الأول: قائمة حركات الحساب، والثاني: المعاينة
            var root = Ui.Table(2, 2);
            Ui.Cols(root, -60, -40);
            Ui.Rows(root, -100, 70);
            root.Padding = new Padding(8);

            var list = Ui.BigList(13, 34);
            list.Columns.Add(L.T("st_date"), 150);
            list.Columns.Add(L.T("st_desc"), 220);
            list.Columns.Add(L.T("st_amount"), 120, HorizontalAlignment.Center);
            list.Columns.Add(L.T("st_paid"), 120, HorizontalAlignment.Center);
            list.Columns.Add(L.T("st_balance"), 140, HorizontalAlignment.Center);
            // This one list is reused for the preview and for printing, so all three views show
            // the same movements.
            var entries = Store.CreditFor(c.Id);
            decimal bal = 0;
            list.BeginUpdate();
            foreach (var t in entries)
            {
                // The balance adds each movement's signed value in list order, so every row shows
                // the balance up to and including that movement. After the loop, bal holds the
                // final balance.
                bal += t.Signed;
                var it = new ListViewItem(t.Time.ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
                it.SubItems.Add(Ledgers.Describe(t));
                // A reducing movement puts its amount in the paid column, leaves the amount column
                // empty and is drawn in green. Any other movement fills only the amount column.
                it.SubItems.Add(t.Reduces ? "" : Fmt.Money(t.Amount));
                it.SubItems.Add(t.Reduces ? Fmt.Money(t.Amount) : "");
                it.SubItems.Add(Fmt.Money(bal));
                if (t.Reduces) it.ForeColor = Ui.GreenText;
                list.Items.Add(it);
            }
            list.EndUpdate();
            root.Controls.Add(list, 0, 0);

            // معاينة الكشف
            var wrap = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Ui.LightGray, Margin = new Padding(8, 0, 0, 0) };
            var pic = new PictureBox { SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(10, 10), BackColor = Color.White };
            try
            {
                float dpmm;
                // Converts screen dots per inch to dots per millimetre for the preview image; at
                // 96 DPI this is 96 / 25.4 ≈ 3.78.
                using (var g = CreateGraphics()) dpmm = g.DpiX / 25.4f;
                pic.Image = Receipt.PreviewStatement(c, entries, bal, dpmm);
            }
            catch (Exception ex) { Store.Log(ex); }
            wrap.Controls.Add(pic);
            root.Controls.Add(wrap, 1, 0);

            var row = Ui.Table(2, 1);
            Ui.Cols(row, -50, -50);
            decimal balance = bal; // لمطابقة معاينة الشاشة قبل الطباعة
            var print = Ui.Btn(L.T("print_statement"), 14, Ui.Blue, Color.White, (s, e) =>
            {
                // Printing errors are logged and shown to the seller, and the form stays open.
                try { Receipt.PrintStatement(c, entries, balance); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, L.T("print_error", ex.Message), ex); }
            });
            print.Dock = DockStyle.Fill;
            var close = Ui.Btn(L.T("close"), 14, Ui.Gray, Color.White, (s, e) => Close());
            close.Dock = DockStyle.Fill;
            row.Controls.Add(print, 0, 0);
            row.Controls.Add(close, 1, 0);
            root.Controls.Add(row, 0, 1);
            root.SetColumnSpan(row, 2);
            Controls.Add(root);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the statement without passing the key to the focused control.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // إضافة عميل مع التحقق من تكرار الاسم:
    // نفس الاسم + نفس الرقم = نفس العميل، وغير ذلك يُسأل البائع
    public static class CustomerAdd
    {
        // نفس الرقم اذا تطابقت الأرقام أو الصيغة المحلية
        public static bool SamePhone(string a, string b)
        {
            a = (a ?? "").Trim(); b = (b ?? "").Trim();
            // A blank phone never matches, not even another blank phone.
            if (a.Length == 0 || b.Length == 0) return false;
            return PhoneRules.Digits(a) == PhoneRules.Digits(b) || PhoneRules.Local(a) == PhoneRules.Local(b);
        }

        public static Customer Run(IWin32Window owner, string name, string phone)
        {
            name = (name ?? "").Trim(); phone = (phone ?? "").Trim();
            // Stops after six rename rounds, or at once if the name is blank, and then returns
            // null.
            for (var tries = 0; tries < 6 && name.Length > 0; tries++)
            {
                // البحث محلياً عن عميل بنفس الاسم
                var taken = Store.FindCustomerByName(name);
                string tphone = taken == null ? "" : (taken.Phone ?? "").Trim();
                // Creates or fetches directly when the name is free, when either phone is unknown,
                // or when the phones match. The dialog is shown only for a real clash.
                if (taken == null || tphone.Length == 0 || phone.Length == 0 || SamePhone(tphone, phone))
                {
                    try { return Store.GetOrCreateCustomer(name, phone); }
                    catch (CloudException ex)
                    {
                        // Any other cloud error propagates. A clash reported by the cloud is
                        // rebuilt from its details, so taken is never null when the dialog opens.
                        if (ex.Code != "customer_exists") throw;
                        taken = new Customer { Id = ex.DetailStr("id"), Name = ex.DetailStr("name"), Phone = ex.DetailStr("phone") };
                        tphone = taken.Phone;
                    }
                }
                switch (SameNameForm.Ask(owner, taken.Name, tphone))
                {
                    case SameNameForm.UseExisting:
                        var local = Fmt.IsBlank(taken.Id) ? null : Store.FindCustomer(taken.Id);
                        // A customer known only through the cloud report is added to the local
                        // list, but only if it has an id. One without an id is returned as is.
                        if (local == null && !Fmt.IsBlank(taken.Id)) { Store.Customers.Add(taken); local = taken; }
                        return local ?? taken;
                    case SameNameForm.OtherName:
                        var d = PhoneRules.Digits(phone);
                        // Suggests the name plus the last four digits of the phone, e.g. "Ali"
                        // with 0551234567 gives "Ali 4567", or "Ali 2" if there are fewer than
                        // four digits.
                        var other = TextPrompt.Ask(owner, L.T("cust_add_other"), name + (d.Length >= 4 ? " " + d.Substring(d.Length - 4) : " 2"));
                        if (Fmt.IsBlank(other)) return null;
                        name = other.Trim();
                        break; // نعيد المحاولة بالاسم الجديد
                    default:
                        return null; // إلغاء
                }
            }
            return null;
        }
    }

    // إذا كان الاسم مسجلاً لعميل آخر برقم مختلف، يعرض للبائع خياراً لاختيار العميل الموجود او تسجيل العميل بإسم مختلف.
    public class SameNameForm : Form
    {
        public const string UseExisting = "use", OtherName = "other";
        private string _result;
        public static string Ask(IWin32Window owner, string name, string phone)
        {
            // Returns null when the dialog is cancelled or closed without a choice, because
            // _result starts as null.
            using (var f = new SameNameForm(name, phone)) { f.ShowDialog(owner); return f._result; }
        }
        private SameNameForm(string name, string phone)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None; BackColor = Ui.Panel;
            ClientSize = new Size(620, 260); Padding = new Padding(16);
            var root = Ui.Table(1, 3);
            Ui.Rows(root, 50, -100, 64);
            root.Controls.Add(Ui.Lbl(L.T("cust_exists_title"), 16, true, ContentAlignment.MiddleCenter), 0, 0);
            root.Controls.Add(Ui.Lbl(L.T("cust_exists_text", name ?? "", phone ?? ""), 13, false, ContentAlignment.MiddleCenter), 0, 1);
            var row = Ui.Table(3, 1);
            Ui.Cols(row, -36, -40, -24);
            var use = Ui.Btn(L.T("cust_use_existing"), 12, Ui.Green, Color.White, (s, e) => { _result = UseExisting; Close(); });
            use.Dock = DockStyle.Fill;
            var other = Ui.Btn(L.T("cust_add_other"), 12, Ui.Blue, Color.White, (s, e) => { _result = OtherName; Close(); });
            other.Dock = DockStyle.Fill;
            var cancel = Ui.Btn(L.T("cancel"), 12, Ui.Gray, Color.White, (s, e) => { _result = null; Close(); });
            cancel.Dock = DockStyle.Fill;
            row.Controls.Add(use, 0, 0); row.Controls.Add(other, 1, 0); row.Controls.Add(cancel, 2, 0);
            root.Controls.Add(row, 0, 2);
            Controls.Add(root);
            // Escape presses Cancel, which leaves the result null.
            CancelButton = cancel;
        }
    }
}
