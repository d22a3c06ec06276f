using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Management;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using BytesGlue.POS.Core;
using SolsaTec.Devices;

namespace ZalteRio
{
    // The whole history of one card, on screen.
    //
    // It takes one held order, or none. With none, every audit entry is listed.
    public class PromiseHistoryForm : Form
    {
        private readonly ListView _lv;
        private readonly Label _note;
        private readonly List<PromiseAuditEntry> _rows = new List<PromiseAuditEntry>();
        public static void Open(IWin32Window owner, HeldOrder h)
        {
            using (var f = new PromiseHistoryForm(h)) f.ShowDialog(owner);
        }
        public PromiseHistoryForm(HeldOrder h)
        {
            bool every = h == null || h.Order == null;
            Ui.Setup(this);
            Text = every ? L.T("dlv_due_history_all") : L.T("dlv_due_history_title", h.No.ToString(Fmt.Inv));
            BackColor = Ui.Panel;
            ClientSize = new Size(1180, 560);
            Padding = new Padding(12);

            var tl = Ui.Table(1, 4);
            Ui.Rows(tl, 40, -100, 52, 60);
            // One line for what this is about; the note about rows taken from the card's own record lives on its own line, further down.
            var head = Ui.Lbl(every ? L.T("dlv_due_history_all")
                                    : "#" + h.No.ToString(Fmt.Inv) + "  ·  "
                                      + (h.Order.Name.Length > 0 ? h.Order.Name : h.CustomerName) + "  ·  "
                                      + L.T("dlv_due") + ": "
                                      + (h.Order.Due == null ? L.T("dlv_due_unscheduled") : DeliveryDue.Shown(h.Order.Due)),
                                    13, true, ContentAlignment.MiddleLeft);
            head.AutoEllipsis = true;
            tl.Controls.Add(head, 0, 0);

            // The list always names which order each row belongs to.
            _lv = Ui.BigList(11);
            _lv.Columns.Add(L.T("dlv_due_h_order"), 80);
            _lv.Columns.Add(L.T("dlv_due_h_when"), 150);
            _lv.Columns.Add(L.T("dlv_due_h_who"), 160);
            _lv.Columns.Add(L.T("dlv_due_h_what"), 110);
            _lv.Columns.Add(L.T("dlv_due_h_from"), 285);
            _lv.Columns.Add(L.T("dlv_due_h_to"), 285);
            _lv.Columns.Add(L.T("dlv_due_h_till"), 80);
            _lv.Dock = DockStyle.Fill;
            tl.Controls.Add(_lv, 0, 1);

            _note = Ui.Lbl("", 10, false); _note.ForeColor = Ui.Gray; _note.AutoEllipsis = true;
            tl.Controls.Add(_note, 0, 2);

            var br = Ui.Table(2, 1);
            Ui.Cols(br, -50, -50);
            var export = Ui.Btn(L.T("dlv_due_export"), 12, Ui.Blue, Color.White, (s, e) => Export());
            export.Dock = DockStyle.Fill; br.Controls.Add(export, 0, 0);
            var closeB = Ui.Btn(L.T("close"), 12, Ui.Gray, Color.White, (s, e) => Close());
            closeB.Dock = DockStyle.Fill; br.Controls.Add(closeB, 1, 0);
            CancelButton = closeB;
            tl.Controls.Add(br, 0, 3);
            Controls.Add(tl);
            Fill(h);
            Ui.FitToScreen(this);
        }
        // What the list actually drew.
        public ListView List { get { return _lv; } }
        // One entry per row, exactly in the order they were drawn: the list above and the CSV below are this, not two re-countings of it.
        public List<PromiseAuditEntry> Rows { get { return _rows; } }
        // The one line of text under the list.
        public string Note { get { return _note.Text; } }
        private void Fill(HeldOrder h)
        {
            var all = DeliveryDue.AuditAll();
            bool inherited = false;
            if (h == null || h.Order == null) _rows.AddRange(all);
            else
            {
                _rows.AddRange(PromiseAuditFile.For(all, h.No.ToString(Fmt.Inv), h.Order.At));
                // A card with no audit line at all still carries its own record of changes; for such a card
                // those changes are what goes here, with nothing to put in the last two fields.
                if (_rows.Count == 0 && h.Order.DueLog != null && h.Order.DueLog.Count > 0)
                {
                    inherited = true;
                    foreach (PromiseChange ch in h.Order.DueLog)
                        _rows.Add(PromiseAuditEntry.Of(ch, h.No.ToString(Fmt.Inv), h.Order.At, "", ""));
                }
            }
            var zone = DeliveryDue.Zone();
            string allDay = L.T("dlv_due_all_day"), until = L.T("dlv_due_until");
            _lv.BeginUpdate(); _lv.Items.Clear();
            foreach (PromiseAuditEntry a in _rows)
            {
                DateTimeOffset w = a.When;
                string when = w == DateTimeOffset.MinValue ? a.At : TimeZoneInfo.ConvertTime(w, zone).ToString("dd/MM/yyyy HH:mm", Fmt.Inv);
                var li = new ListViewItem("#" + a.Order);
                li.SubItems.Add(when);
                li.SubItems.Add(a.By);
                li.SubItems.Add(L.T("dlv_due_act_" + a.Action));
                li.SubItems.Add(a.From.Length == 0 ? "—" : DeliveryPromises.KeyShown(a.From, L.Locale, allDay, until));
                li.SubItems.Add(a.To.Length == 0 ? "—" : DeliveryPromises.KeyShown(a.To, L.Locale, allDay, until));
                li.SubItems.Add(a.Till);
                li.Tag = a;
                _lv.Items.Add(li);
            }
            if (_rows.Count == 0) _lv.Items.Add(new ListViewItem(L.T("dlv_due_h_empty")));
            _lv.EndUpdate();
            _note.Text = (inherited ? L.T("dlv_due_h_from_record", 5) + "  ·  " : "")
                       + L.T("dlv_due_h_note", L.T("dlv_due_h_count", _rows.Count));
        }
        // The same rows the list shows, written to a CSV file.
        private void Export()
        {
            using (var sd = new SaveFileDialog())
            {
                sd.Filter = "CSV|*.csv";
                sd.FileName = "delivery-audit-" + Host.Clock.Now.ToString("yyyy-MM-dd", Fmt.Inv) + ".csv";
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                try { DeliveryDue.WriteAuditCsv(sd.FileName, _rows); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(this, ex.Message, ex); }
            }
        }
    }
}
