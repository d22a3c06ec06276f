/*
 * Shows a secondary till the entries sent after the last backup and lets a manager send them
 * again. Open checks the mode and the user's rights, builds a RestorePreview through
 * TillHoldDesk.Run and shows the form modally. The form has two states, held in _p and _rep. With
 * no report, Fill lists the preview and shows the send button. Send stores the report returned by
 * TillLink.SendAgain in _rep and calls Fill again, which then lists the result of each row and
 * hides the button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // شاشة «تكملة ما بين نسختين احتياطيتين».
    // تعرض ما أُرسل بعد نسخة الاحتياطي وتقطع الطريق على مزدوج الإدخال.
    // يُفتح من الطرف الثاني فقط، والمدير فقط.
    public class LinkRestoreForm : Form
    {
        readonly TillLink.RestorePreview _p;
        TillLink.RestoreReport _rep;
        readonly Label _head;
        readonly ListView _list;
        readonly Button _send, _close;

        // نقطة الدخول — يفتح للمدير فقط، ويرفض برسالة واضحة إن لم يكن
        // المعرض في وضع الطرف الثاني.
        public static void Open(IWin32Window owner)
        {
            try
            {
                if (!TillLink.IsSecondary)
                {
                    BigMsg.Info(owner, L.T("lr_not_secondary"));
                    return;
                }
                // Because of the short-circuit order, the rights check is skipped when no users
                // exist, and Elevate is reached only for a non-admin when users are present.
                if (!Session.IsAdmin && Store.Users.Count > 0 && !LoginForm.Elevate(owner))
                {
                    BigMsg.Info(owner, L.T("lr_managers_only"));
                    return;
                }
                var p = TillHoldDesk.Run(() => TillLink.CheckRestore());
                // A non-empty Error ends here with its message, so the form is never built from a
                // failed check.
                if (p.Error.Length > 0) { BigMsg.Info(owner, L.T("lr_failed", p.Error)); return; }
                using (var f = new LinkRestoreForm(p, null)) f.ShowDialog(owner);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); }
        }

        /// <summary>
        /// A non-null report opens the form straight in its result state, without the send button.
        /// </summary>
        public LinkRestoreForm(TillLink.RestorePreview p, TillLink.RestoreReport report)
        {
            _p = p; _rep = report;
            Ui.Setup(this, false);
            Text = L.T("lr_title");
            ClientSize = new Size(940, 620);
            StartPosition = FormStartPosition.CenterParent;

            var t = Ui.Table(1, 3);
            Ui.Rows(t, 150, -100, 72);
            t.Padding = new Padding(16);

            _head = Ui.WrapLbl("", 13f, true, L.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft);
            _head.Dock = DockStyle.Fill;
            t.Controls.Add(_head, 0, 0);

            _list = Ui.BigList(12f, 34);
            t.Controls.Add(_list, 0, 1);

            var actions = Ui.Table(2, 1);
            Ui.Cols(actions, -50, -50);
            _send = Ui.Btn(L.T("lr_send"), 14f, Ui.Green, Color.White, (a, e) => Send());
            _send.Dock = DockStyle.Fill;
            _close = Ui.Btn(L.T("lr_close"), 14f, Ui.Gray, Color.White, (a, e) => Close());
            _close.Dock = DockStyle.Fill;
            actions.Controls.Add(_send, 0, 0);
            actions.Controls.Add(_close, 1, 0);
            t.Controls.Add(actions, 0, 2);
            Controls.Add(t);
            CancelButton = _close;
            Fill();
        }

        /// <summary>
        /// DateTime.MinValue stands for no time and gives an empty cell. Other times use a fixed
        /// year-month-day 24-hour pattern with invariant culture, so the text does not follow the
        /// user's locale.
        /// </summary>
        static string When(DateTime t)
        { return t == DateTime.MinValue ? "" : t.ToString("yyyy-MM-dd HH:mm", Fmt.Inv); }

        string BackupText => _p.BackupTime > DateTime.MinValue ? When(_p.BackupTime) : L.T("lr_unknown_date");

        void Fill()
        {
            // Columns are cleared and rebuilt on every call because the preview uses four columns
            // and the report five. BeginUpdate holds repainting until the EndUpdate at the end.
            _list.BeginUpdate(); _list.Items.Clear(); _list.Columns.Clear();
            if (_rep == null)
            {
                _list.Columns.Add(L.T("lr_col_no"), 200);
                _list.Columns.Add(L.T("lr_col_time"), 220);
                _list.Columns.Add(L.T("lr_col_total"), 180);
                _list.Columns.Add(L.T("lr_col_what"), 290);
                foreach (var s in _p.Receipts)
                {
                    var it = new ListViewItem(s.DisplayNo);
                    it.SubItems.Add(When(s.Time));
                    it.SubItems.Add(Fmt.Money(s.Total));
                    it.SubItems.Add(L.T("lr_kind_receipt"));
                    _list.Items.Add(it);
                }
                // Credit amounts are held in minor units and go through Money.FromMinor before
                // formatting. A receipt number that is zero or negative shows as blank.
                foreach (var m in _p.Credit)
                    _list.Items.Add(Row(m.Receipt > 0 ? m.Receipt.ToString(Fmt.Inv) : "",
                        When(m.Queued), Fmt.Money(Money.FromMinor(m.Amount)),
                        L.T("lr_kind_credit") + " · " + m.Get("name")));
                // Points are cast to long and printed as a plain whole number, not as money.
                foreach (var m in _p.Points)
                    _list.Items.Add(Row(m.Receipt > 0 ? m.Receipt.ToString(Fmt.Inv) : "",
                        When(m.Queued), ((long)m.Amount).ToString(Fmt.Inv),
                        L.T("lr_kind_points") + " · " + m.Get("name")));
                foreach (var m in _p.Customers)
                    _list.Items.Add(Row("", When(m.Queued), "",
                        L.T("lr_kind_customer") + " · " + m.Get("name")));
                // ما يحتاج مراجعة يظهر مع سببه.
                foreach (var e in _p.Exceptions)
                {
                    var it = Row(e.No > 0 ? e.No.ToString(Fmt.Inv) : "", When(e.Time),
                        e.Total != 0 ? Fmt.Money(e.Total) : "",
                        (e.Kind == "legacy" ? L.T("lr_kind_legacy") : L.T("lr_res_check"))
                        + " · " + (e.Reason.Length > 0 ? e.Reason : e.What));
                    it.ForeColor = Ui.Orange;
                    _list.Items.Add(it);
                }
                // With nothing missing and no exceptions, the heading says there is nothing to
                // send. An empty Id switches the heading to the text built from From instead of
                // the backup time.
                _head.Text = _p.Missing == 0 && _p.Exceptions.Count == 0
                    ? L.T("lr_none", _p.Id.Length > 0 ? BackupText : When(_p.From))
                    : (_p.Id.Length > 0 ? L.T("lr_head", BackupText, _p.Receipts.Count)
                                        : L.T("lr_head_manual", When(_p.From), _p.Receipts.Count));
                if (_p.Credit.Count + _p.Points.Count + _p.Customers.Count > 0)
                    _head.Text += "\n" + L.T("lr_lines", _p.Credit.Count, _p.Points.Count, _p.Customers.Count);
                if (_p.LinesError.Length > 0) _head.Text += "\n" + _p.LinesError;
                if (_p.Exceptions.Count > 0) _head.Text += "\n" + L.T("lr_exceptions", _p.Exceptions.Count);
                // The button is labelled as an acknowledgement when only exceptions remain. It is
                // enabled only when something is missing or needs review.
                _send.Text = _p.Missing == 0 && _p.Exceptions.Count > 0 ? L.T("lr_ack") : L.T("lr_send");
                _send.Enabled = _p.Missing > 0 || _p.Exceptions.Count > 0;
                _send.Visible = true;
            }
            else
            {
                _list.Columns.Add(L.T("lr_col_no"), 110);
                _list.Columns.Add(L.T("lr_col_time"), 190);
                _list.Columns.Add(L.T("lr_col_total"), 120);
                _list.Columns.Add(L.T("lr_col_result"), 150);
                _list.Columns.Add(L.T("lr_col_reason"), 330);
                foreach (var r in _rep.Rows)
                {
                    // For receipts the number comes from What; for other kinds it comes from No,
                    // blank when not positive. Rows needing a check always show No.
                    string no = r.Kind == "receipt" ? r.What : (r.No > 0 ? r.No.ToString(Fmt.Inv) : "");
                    if (r.Result == "check") no = r.No > 0 ? r.No.ToString(Fmt.Inv) : "";
                    // Points totals print as whole numbers, and other zero totals as blank. Any
                    // result other than sent, there or check, including an unknown one, is shown
                    // as refused.
                    var it = Row(no, When(r.Time),
                        r.Kind == "points" ? r.Total.ToString("0", Fmt.Inv) : (r.Total != 0 ? Fmt.Money(r.Total) : ""),
                        L.T(r.Result == "sent" ? "lr_res_sent"
                            : r.Result == "there" ? "lr_res_there"
                            : r.Result == "check" ? "lr_res_check" : "lr_res_refused"));
                    // The conditional operator binds loosest, so receipt rows that are not checks
                    // get an empty description and every other row gets KindText plus What. The
                    // separator is added only when KindText is non-empty, and What is dropped for
                    // stop rows. Example: a stop row with reason R gives just R, while a credit
                    // row with What N and reason R gives the credit label · N · R.
                    var what = r.Kind == "receipt" && r.Result != "check" ? "" : KindText(r.Kind)
                        + (r.Kind != "stop" && r.What.Length > 0 ? (KindText(r.Kind).Length > 0 ? " · " : "") + r.What : "");
                    if (!string.IsNullOrEmpty(r.Reason)) what += (what.Length > 0 ? " · " : "") + r.Reason;
                    it.SubItems.Add(what);
                    if (r.Result == "refused") it.ForeColor = Ui.Red;
                    else if (r.Result == "check") it.ForeColor = Ui.Orange;
                    _list.Items.Add(it);
                }
                // The file part shows a dash when the report names no file. The verification line
                // is added only when Verify is present.
                _head.Text = L.T("lr_report_head", _rep.SentCount, _rep.ThereCount, _rep.RefusedCount, _rep.File.Length > 0 ? _rep.File : "-")
                    + (_rep.Stopped ? "\n" + L.T("lr_stopped") : "")
                    + (_rep.Verify != null ? "\n" + (_rep.Verify.Missing == 0 ? L.T("lr_verified") : L.T("lr_verify_missing", _rep.Verify.Missing)) : "")
                    + (_rep.Exceptions > 0 ? "\n" + L.T("lr_exceptions", _rep.Exceptions) : "");
                _send.Visible = false;
            }
            _list.EndUpdate();
        }

        /// <summary>
        /// Kinds not listed here, such as receipt and stop, give an empty label.
        /// </summary>
        static string KindText(string kind)
        {
            switch (kind)
            {
                case "credit": return L.T("lr_kind_credit");
                case "points": return L.T("lr_kind_points");
                case "customer": return L.T("lr_kind_customer");
                case "legacy": return L.T("lr_kind_legacy");
                default: return "";
            }
        }

        /// <summary>
        /// The first value becomes the item text and the rest become sub-items in order, so callers
        /// must pass at least one value.
        /// </summary>
        static ListViewItem Row(params string[] cols)
        {
            var it = new ListViewItem(cols[0]);
            for (int i = 1; i < cols.Length; i++) it.SubItems.Add(cols[i]);
            return it;
        }

        void Send()
        {
            try
            {
                // The button is disabled before the call so a second click cannot start another
                // send. On success it stays disabled and Fill hides it; on failure the catch
                // enables it again.
                _send.Enabled = false;
                _rep = TillHoldDesk.Run(() => TillLink.SendAgain(_p));
                Fill();
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); _send.Enabled = true; }
        }

        /// <summary>
        /// Shows the form without a modal loop at a location far to the left of the visible area.
        /// It then processes pending messages so the window is created and laid out before the
        /// caller goes on.
        /// </summary>
        internal void ShowOffScreen()
        {
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(-5000, 0);
            Show();
            Application.DoEvents();
        }
    }
}
