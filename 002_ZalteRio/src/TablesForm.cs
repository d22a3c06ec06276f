using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The restaurant's held-orders screen: who is still seated, since when, what — and resume
    /// to take the order or make the bill. Exists so a table never needs a bill parked in the
    /// cart for the evening.
    /// </summary>
    public class TablesForm : Form
    {
        ListView _lv;
        HeldOrder _result;
        /// <summary>True when the picked bill was settled here by its last instalment and should be paid off.</summary>
        bool _payOff;
        readonly bool _park;
        readonly EmptyView _empty;
        public static HeldOrder Pick(IWin32Window owner)
        {
            bool unused;
            return Pick(owner, out unused);
        }
        /// <summary>As above, with one held bill selected on open — a procedure jumping here to a row it has already written to.</summary>
        public static HeldOrder Pick(IWin32Window owner, int select, out bool payOff)
        {
            using (TablesForm f = new TablesForm(false))
            {
                f.SelectOrder(select); f.ShowDialog(owner); payOff = f._payOff;
                return f._result;
            }
        }
        /// <summary>As above, and the kind: <paramref name="parkedList"/> opens the parked-baskets list.</summary>
        public static HeldOrder Pick(IWin32Window owner, int select, bool parkedList, out bool payOff)
        {
            using (TablesForm f = new TablesForm(parkedList))
            {
                f.SelectOrder(select); f.ShowDialog(owner); payOff = f._payOff;
                return f._result;
            }
        }
        void SelectOrder(int no)
        {
            if (no <= 0) return;
            foreach (ListViewItem it in _lv.Items)
            {
                HeldOrder h = it.Tag as HeldOrder;
                if (h == null || h.No != no) continue;
                it.Selected = true; it.Focused = true; it.EnsureVisible();
                return;
            }
        }
        /// <summary>As above, and tells the caller whether the cashier asked to pay the picked bill off now.</summary>
        public static HeldOrder Pick(IWin32Window owner, out bool payOff)
        {
            using (TablesForm f = new TablesForm(false))
            {
                f.ShowDialog(owner);
                payOff = f._payOff;
                return f._result;
            }
        }

        private TablesForm() : this(false) { }

        /// <param name="parkedList">True for the parked-baskets list instead of the tables board.</param>
        private TablesForm(bool parkedList)
        {
            _park = parkedList;
            Ui.Setup(this, false);
            Text = L.T("held_orders");
            BackColor = Ui.Panel;
            ClientSize = new Size(820, 520);
            Padding = new Padding(12);

            TableLayoutPanel root = Ui.Table(2, 1);
            Ui.Cols(root, -100, 200);
            _lv = Ui.BigList(13f, 40);
            _lv.Columns.Add(_park ? L.T("held_basket") : L.T("r_table"), 140);
            _lv.Columns.Add("#", 70, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("time"), 110, HorizontalAlignment.Center);
            _lv.Columns.Add(L.T("cart_name"), 240);
            _lv.Columns.Add(L.T("total"), 110, HorizontalAlignment.Center);
            _lv.DoubleClick += (s, e) => Resume();
            _empty = new EmptyView(_lv, "empty-held", 150, L.T("vis_empty_held"), L.T("vis_empty_held_hint"));
            root.Controls.Add(_empty.Host, 0, 0);

            TableLayoutPanel side = Ui.Table(1, 8);
            Ui.Rows(side, 60, 52, 52, 52, 52, 52, -100, 52);
            side.Margin = new Padding(8, 0, 0, 0);
            Button resume = Ui.Btn(L.T("resume"), 13f, Ui.Green, Color.White, (s, e) => Resume());
            resume.Dock = DockStyle.Fill;
            Button split = Ui.Btn(L.T("tb_split_btn"), 12f, Ui.Blue, Color.White, (s, e) => Split());
            split.Dock = DockStyle.Fill;
            Button parts = Ui.Btn(L.T("tb_parts_btn"), 12f, Ui.Blue, Color.White, (s, e) => PayPart());
            parts.Dock = DockStyle.Fill;
            Button move = Ui.Btn(L.T("tb_move"), 12f, Ui.Dark, Color.White, (s, e) => Move());
            move.Dock = DockStyle.Fill;
            Button merge = Ui.Btn(L.T("tb_merge_btn"), 12f, Ui.Dark, Color.White, (s, e) => Merge());
            merge.Dock = DockStyle.Fill;
            Button del = Ui.Btn(L.T("delete_held"), 12f, Ui.Red, Color.White, (s, e) => DeleteHeld());
            del.Dock = DockStyle.Fill;
            Button close = Ui.Btn(L.T("close"), 13f, Ui.Gray, Color.White, (s, e) => Close());
            close.Dock = DockStyle.Fill;
            if (_park)
            {
                // Parked baskets: nothing to move, to split, or to merge.
                side.Controls.Add(resume, 0, 0);
                side.Controls.Add(del, 0, 1);
                side.Controls.Add(close, 0, 7);
            }
            else
            {
                side.Controls.Add(resume, 0, 0);
                side.Controls.Add(split, 0, 1);
                side.Controls.Add(parts, 0, 2);
                side.Controls.Add(move, 0, 3);
                side.Controls.Add(merge, 0, 4);
                side.Controls.Add(del, 0, 5);
                side.Controls.Add(close, 0, 7);
            }
            root.Controls.Add(side, 1, 0);
            Controls.Add(root);
            Fill();
        }

        void Fill()
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (HeldOrder h in Store.LoadHeld())
            {
                if (h.No == Store.HeldInCart) continue; // the one in the cart is active, not held
                ListViewItem it = new ListViewItem(Store.IsParked(h) ? L.T("held_basket") : TableText.Display(h.Table));
                it.SubItems.Add(h.No.ToString(Fmt.Inv));
                it.SubItems.Add(Fmt.Time(h.Time) + "  (" + L.T("held_since", (int)(DateTime.Now - h.Time).TotalMinutes) + ")");
                List<string> parts = new List<string>();
                foreach (SaleLine l in h.Lines) parts.Add(Fmt.Qty(l.Qty) + "× " + l.Display);
                string cartLine = String.Join("، ", parts.ToArray());
                if (h.PartOf > 0)
                    cartLine = L.T("tb_parts_state", h.Parts.Count, h.PartOf,
                        Fmt.Money(h.PartsPaid), Fmt.Money(BillSplit.Due(TableOps.Figures(h).Total, new decimal[] { h.PartsPaid }))) + " — " + cartLine; // instalments: how far along, what is owed now
                else if (!Fmt.IsBlank(h.SplitFrom))
                    cartLine = L.T("r_split_from", h.SplitFrom) + " — " + cartLine; // a leftover of a split: where the items came from
                it.SubItems.Add(cartLine);
                it.SubItems.Add(Fmt.Money(h.Total));
                it.Tag = h;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            _empty.Show(_lv.Items.Count == 0);
        }

        HeldOrder Selected
        {
            get { return _lv.SelectedItems.Count > 0 ? _lv.SelectedItems[0].Tag as HeldOrder : null; }
        }

        void Resume()
        {
            HeldOrder h = Selected;
            if (h == null) return;
            if (h.PartOf > 0) { BigMsg.Info(this, L.T("tb_parts_locked")); return; } // no loading an instalment bill onto this till
            _result = h;
            Close();
        }

        /// <summary>An instalment bill waits at the desk until its last part is paid: no splitting, moving or merging it.</summary>
        bool Locked(HeldOrder h)
        {
            if (h.PartOf <= 0) return false;
            BigMsg.Info(this, L.T("tb_parts_cant_split"));
            return true;
        }

        void Split()
        {
            HeldOrder h = Selected;
            if (h == null || Locked(h)) return;
            List<SplitAsk> asks = SplitBillForm.Pick(this, h);
            if (asks == null) return;
            try
            {
                HeldOrder seat = TableOps.Split(h, asks);
                _result = seat;
                Close();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        /// <summary>One instalment for this bill: how many people at how many, how it is paid, and the cash handed over.</summary>
        void PayPart()
        {
            HeldOrder h = Selected;
            if (h == null) return;
            int ways; List<decimal> shares; string how; decimal tendered;
            if (!PartsForm.Ask(this, h, out ways, out shares, out how, out tendered)) return;
            try
            {
                int part; decimal change;
                if (how == "CARD" && DeskPay.Terminal() != null)
                {
                    decimal due = TableOps.NextPartAmount(h, ways, shares, out part); // the exact instalment, remainder absorbed
                    // The part's own number is the payment key.
                    if (!DeskPay.TakeCard(this, due, DeskPay.PartKey(h.No, h.Parts.Count + 1), "", false).Ok) return;
                }
                if (TableOps.PayPart(h, ways, shares, how, tendered, out part, out change))
                {
                    _result = h; _payOff = true;
                    Close(); // settled: the caller prints the bill and closes it
                    return;
                }
                BigMsg.Info(this, L.T("tb_part_paid", part, h.PartOf, Fmt.MoneyCur(change),
                    Fmt.MoneyCur(BillSplit.Due(TableOps.Figures(h).Total, new decimal[] { h.PartsPaid })))); // what this part settles, what is left
                Fill();
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
        }

        void Move()
        {
            HeldOrder h = Selected;
            if (h == null || Locked(h)) return;
            string pick = TablePickForm.Pick(this, h.Table);
            if (pick == null) return;
            TableBoard.MoveCheck why = TableBoard.CheckMove(h, pick, Store.LoadHeld());
            if (why == TableBoard.MoveCheck.Same) { BigMsg.Info(this, L.T("tb_same_table")); return; }
            if (why == TableBoard.MoveCheck.Taken) { BigMsg.Info(this, L.T("tb_target_busy")); return; }
            try
            {
                string from = h.Table;
                TableOps.Move(h, pick);
                BigMsg.Info(this, L.T("tb_moved_ok", h.No, from, pick));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
            Fill();
        }

        void Merge()
        {
            HeldOrder cur = Selected;
            if (cur == null || Locked(cur)) return;
            string pick = TablePickForm.Pick(this, cur.Table);
            if (pick == null) return;
            HeldOrder target;
            TableBoard.MergeCheck why = TableBoard.CheckMerge(cur, pick, Store.LoadHeld(), out target);
            if (why == TableBoard.MergeCheck.Same) { BigMsg.Info(this, L.T("tb_same_table")); return; }
            if (why == TableBoard.MergeCheck.Empty) { BigMsg.Info(this, L.T("tb_target_free")); return; }
            if (Locked(target)) return;
            if (!BigMsg.Confirm(this, L.T("tb_merge_q", cur.Table, Fmt.Money(cur.Total), target.Table, Fmt.Money(target.Total)))) return;
            try
            {
                TableOps.Merge(cur, target);
                BigMsg.Info(this, L.T("tb_merged_ok", cur.Table, target.Table, target.No));
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, ex.Message, ex);
            }
            Fill();
        }

        void DeleteHeld()
        {
            HeldOrder h = Selected;
            if (h == null) return;
            if (!Ui.Require(this, "held_delete")) return;
            if (!BigMsg.Confirm(this, L.T("confirm_delete", h.Table + " #" + h.No.ToString()))) return;
            try { Store.DeleteHeld(h.No); Store.RemoveKitchenByNumber(h.No); } catch (Exception e) { Store.Log(e); }
            Fill();
        }
    }
}
