/*
 * Lists the credit and points holds that Store.HoldExceptions returns and lets a manager release
 * one or resume a frozen restore. Open is the entry point: it checks that the holds are kept on
 * this till and that the user is a manager, then shows the form modally. Fill rebuilds the
 * columns, rows and heading from the store. Both actions ask for a typed reason and then call Fill
 * again, so the view shows the state after the change. _rows stays in the same order as the list
 * items, which is how a selected index is mapped back to its hold.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// Manager view of the credit and points holds this till cannot settle by itself.
    /// A hold is released with a recorded reason; after a restore the frozen state
    /// can be resumed from here.
    /// </summary>
    public class LinkHoldsForm : Form
    {
        private readonly Label _head;
        private readonly ListView _list;
        private readonly Button _release, _resume, _close;
        /// <summary>
        /// Index i here is list item i; Selected depends on this, so Fill must add items in _rows
        /// order.
        /// </summary>
        private List<LinkHold> _rows = new List<LinkHold>();

        public LinkHoldsForm()
        {
            Ui.Setup(this, false);
            Text = L.T("hw_title");
            ClientSize = new System.Drawing.Size(980, 620);
            StartPosition = FormStartPosition.CenterParent;

            TableLayoutPanel root = Ui.Table(1, 3);
            Ui.Rows(root, 150f, -100f, 72f);
            root.Padding = new Padding(16);
            _head = Ui.WrapLbl("", 12f, false,
                L.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft);
            _head.Dock = DockStyle.Fill;
            root.Controls.Add(_head, 0, 0);
            _list = Ui.BigList(12f, 34);
            _list.MultiSelect = false;
            root.Controls.Add(_list, 0, 1);

            TableLayoutPanel buttons = Ui.Table(3, 1);
            Ui.Cols(buttons, -34f, -33f, -33f);
            _release = Ui.Btn(L.T("hw_release"), 14f, Ui.Orange, Color.White,
                (s, e) => Release());
            _resume = Ui.Btn(L.T("hw_resume"), 14f, Ui.Blue, Color.White,
                (s, e) => Resume());
            _close = Ui.Btn(L.T("lr_close"), 14f, Ui.Gray, Color.White, (s, e) => Close());
            foreach (Button b in new[] { _release, _resume, _close }) b.Dock = DockStyle.Fill;
            buttons.Controls.Add(_release, 0, 0);
            buttons.Controls.Add(_resume, 1, 0);
            buttons.Controls.Add(_close, 2, 0);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);
            CancelButton = _close;

            // Release is enabled only for a single selected hold whose state is exactly "open";
            // Fill disables it again after each rebuild.
            _list.SelectedIndexChanged += (s, e) =>
                _release.Enabled = Selected() != null && Selected().State == "open";
            Fill();
        }

        /// <summary>Opens only on the till that keeps the holds, and only for a manager
        /// (elevating when users are set up).</summary>
        public static void Open(IWin32Window owner)
        {
            try
            {
                if (!Store.HoldsHere)
                {
                    BigMsg.Info(owner, L.T("hw_main_only"));
                    return;
                }
                // Elevation is asked for only in a non-admin session when users exist; with no
                // users set up, anyone gets in.
                if (!Session.IsAdmin && Store.Users.Count > 0
                    && !LoginForm.Elevate(owner))
                {
                    BigMsg.Info(owner, L.T("hw_managers_only"));
                    return;
                }
                using (LinkHoldsForm f = new LinkHoldsForm()) f.ShowDialog(owner);
            }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); }
        }

        /// <summary>Number of holds waiting for a decision; 0 when they cannot be read.</summary>
        public static int Waiting()
        {
            try { return Store.HoldExceptions().Count; }
            catch { return 0; }
        }

        private LinkHold Selected()
        {
            // MultiSelect is off, so this gives either the one selected hold or null.
            return _list.SelectedIndices.Count == 1 ? _rows[_list.SelectedIndices[0]] : null;
        }

        private static string Amount(LinkHold h)
        {
            // Credit is held in minor units and shown as money; a points hold of 1250 is shown as
            // the plain invariant number "1250".
            return h.Kind == "credit"
                ? Fmt.Money(Money.FromMinor(h.Amount))
                : h.Amount.ToString(Fmt.Inv);
        }

        private static string State(LinkHold h)
        {
            // Lateness is checked first; otherwise a rearmed hold reads as this till's own when
            // its stamp matches this till's id, and as rearmed by another till when it doesn't;
            // anything else is overdue.
            if (h.Late > 0) return L.T("hw_state_late", h.Late);
            if (h.Rearmed) return h.StampTill == ZalteRio.Events.TillId
                ? L.T("hw_state_own") : L.T("hw_state_rearmed");
            return L.T("hw_state_overdue");
        }

        private void Fill()
        {
            _rows = Store.HoldExceptions();
            _list.BeginUpdate();
            _list.Items.Clear();
            // The columns are cleared and added again on every Fill, so repeated refreshes do not
            // stack duplicate columns.
            _list.Columns.Clear();
            _list.Columns.Add(L.T("hw_col_customer"), 200);
            _list.Columns.Add(L.T("hw_col_kind"), 90);
            _list.Columns.Add(L.T("hw_col_amount"), 120);
            _list.Columns.Add(L.T("hw_col_till"), 120);
            _list.Columns.Add(L.T("hw_col_since"), 160);
            _list.Columns.Add(L.T("hw_col_state"), 270);
            foreach (LinkHold h in _rows)
            {
                Customer c = Store.FindCustomer(h.Customer);
                ListViewItem it = new ListViewItem(c != null ? c.Name : h.Customer);
                it.SubItems.Add(L.T(h.Kind == "credit" ? "hw_kind_credit" : "hw_kind_points"));
                it.SubItems.Add(Amount(h));
                it.SubItems.Add(h.From);
                // The creation time is stored in UTC and shown in local time.
                it.SubItems.Add(h.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
                it.SubItems.Add(State(h));
                if (h.Late > 0) it.ForeColor = Ui.Red;
                _list.Items.Add(it);
            }
            _list.EndUpdate();
            // While a restore is frozen, the head shows how many peers came back clean.
            string frozen = Store.HoldBook.Frozen;
            string head = L.T("hw_head");
            if (frozen.Length > 0)
            {
                var res = TillLink.RestoreResults(frozen);
                System.Collections.Generic.List<string> peers = TillLink.PeerNames();
                int done = 0;
                // Only peers whose result is exactly "clean" count as done; peers with no result
                // yet do not. With three peers and results "clean" and "failed", the heading shows
                // 1 of 3.
                foreach (string p in peers) { string r; if (res.TryGetValue(p, out r) && r == "clean") done++; }
                head = L.T("hw_frozen", frozen, done, peers.Count) + "\n" + head;
            }
            if (_rows.Count == 0) head += "\n" + L.T("hw_none");
            _head.Text = head;
            // Resume is offered only while a restore is frozen.
            _resume.Visible = frozen.Length > 0;
            _release.Enabled = false;
        }

        /// <summary>Asks the operator for a reason; null when declined or shorter than
        /// three characters.</summary>
        private static string Reason(IWin32Window owner, string ask)
        {
            string reason = NumPad.AskText(owner, ask, "", false, new decimal[0], false);
            // The text is trimmed before its length is checked, so "  ab " counts as two
            // characters and cancels the action.
            return reason != null && reason.Trim().Length >= 3 ? reason.Trim() : null;
        }

        private void Release()
        {
            LinkHold h = Selected();
            if (h == null) return;
            string reason = Reason(this, L.T("hw_release_ask"));
            if (reason == null) return;
            // Only a "receipt" result gets an extra message; any other result just refreshes the
            // list.
            if (Store.ManagerReleaseHold(h.Id, reason) == "receipt")
                BigMsg.Info(this, L.T("hw_release_receipt"));
            Fill();
        }

        private void Resume()
        {
            string reason = Reason(this, L.T("hw_resume_ask"));
            if (reason == null) return;
            // The frozen state is not checked again here; Fill hides this button when nothing is
            // frozen.
            TillLink.ResumeAfterRestore(reason);
            Fill();
        }
    }
}
