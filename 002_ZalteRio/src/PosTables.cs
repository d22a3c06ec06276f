/*
 * Works on held bills: prices them, splits, moves and merges them, and takes payment in parts,
 * with two dialogs that collect the input. Each change turns the HeldOrder into a Sale, lets
 * BillSplit work out the result, writes the held order back through Store.SaveHeld and logs an
 * audit line. SplitBillForm.Pick returns the SplitAsk list that Split needs. PartsForm.Ask returns
 * the part count, typed amounts, tender and amount paid that PayPart takes. The first PayPart call
 * fixes the part plan on the held order, later calls reuse it, and the last part takes whatever is
 * left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Operations on a held bill - move/merge/split, paying in parts.
    ///
    /// Figures are worked out on a per-line Sale snapshot (BillSplit), with the same
    /// VAT, service and promotions the till charges by.
    ///
    /// A moved or merged bill keeps the kitchen ticket it already had - nothing is
    /// re-sent. A split gives the new bill its own receipt number on the same ticket.</summary>
    public static class TableOps
    {
        /// <summary>The bill's reference: its table and number.</summary>
        public static string BillRef(HeldOrder h)
        {
            // Used in dialog titles, audit lines and SplitFrom, so every operation names a bill
            // the same way.
            return h.Table + " #" + h.No.ToString(Fmt.Inv);
        }

        /// <summary>What the held bill costs now - VAT/service from the store, promotions applied.
        /// ONE set of figures for every dialog and for the print, so nothing drifts.</summary>
        public static Sale Figures(HeldOrder h)
        {
            // Start from the held order's sale, then give it BillSplit's snapshot of the lines;
            // the promotions below act on those lines.
            Sale s = h.ToSale();
            s.Lines = BillSplit.Snapshot(h.Lines);
            s.VatPercent = Store.VatPercent();
            // With a zero VAT rate the added-VAT flag is forced false, whatever the store setting
            // says.
            s.VatAdded = s.VatPercent > 0 && Store.VatAdded();
            s.ServicePercent = Store.ServicePercent();
            // If promotions fail, the error is logged and the sale comes back with VAT and service
            // set but no promotions.
            try
            {
                PromoContext c = new PromoContext();
                c.Now = Host.Clock.Now;
                c.Level = "";
                c.Products = Store.Products;
                // Lots and Today are filled only when the store has lots switched on; otherwise
                // they keep their defaults.
                if (Store.LotsOn) { c.Lots = Store.Lots; c.Today = LotBook.Today; }
                // A customer is looked up only when the bill carries a non-blank customer id.
                if (!Fmt.IsBlank(h.CustomerId)) c.Customer = Store.FindCustomer(h.CustomerId);
                Promotions.Apply(Store.PromotionRules(), s, c);
            }
            catch (Exception ex) { Store.Log(ex); }
            return s;
        }

        /// <summary>Split the bill: the chosen amounts leave, the rest stays.
        /// Both bills keep the kitchen ticket of the original - the rest keeps its number,
        /// the part gets a new receipt number.
        /// Returns the new bill (parked held under its own No).</summary>
        public static HeldOrder Split(HeldOrder h, IList<SplitAsk> asks)
        {
            // ByItems divides the bill by the chosen line quantities into Rest, which stays, and
            // Part, which leaves.
            SplitResult r = BillSplit.ByItems(h.ToSale(), asks, BillRef(h));
            HeldOrder rest = Clone(h, r.Rest);
            // The remaining bill keeps the original number; only the part gets a new one.
            rest.No = h.No;
            HeldOrder part = Clone(h, r.Part);
            // Clone copied time, split source, guests and kitchen note from the original, so the
            // new part resets them here.
            part.No = Store.NextReceiptNo();      // its own running number
            part.Time = System.DateTime.Now;
            part.SplitFrom = BillRef(h);
            part.Guests = 0;
            part.KitchenNote = "";
            // Both halves carry the original kitchen number as their ticket, so the kitchen sees
            // one ticket for both.
            rest.TicketNo = h.KitchenNo;
            part.TicketNo = h.KitchenNo;
            Store.SaveHeld(rest);
            Store.SaveHeld(part);
            // The audit line records the net of the part that left.
            Store.Log("tables: " + BillSplit.Audit("split", BillRef(h), "#" + part.No, r.Part.Net,
                                                   Session.Name, System.DateTime.Now));
            return part;
        }

        /// <summary>Move a held bill to another table - its kitchen ticket follows it.</summary>
        public static void Move(HeldOrder h, string table)
        {
            // The old table is kept before Transfer changes it, so the audit line can show from
            // and to.
            string before = h.Table;
            Sale s = h.ToSale();
            BillSplit.Transfer(s, table);
            // The table is read back from the sale after Transfer rather than copied from the
            // argument.
            h.Table = s.Table;
            Store.SaveHeld(h);
            // The kitchen ticket is pointed at the new table so it follows the bill.
            Store.SetKitchenTable(h.KitchenNo, table);
            Store.Log("tables: " + BillSplit.Audit("move", before, table, s.Net, Session.Name,
                                                   System.DateTime.Now));
        }

        /// <summary>Merge bill <paramref name="from"/> into <paramref name="into"/>.
        /// Returns the combined bill, kept under <c>into</c>'s number.</summary>
        public static HeldOrder Merge(HeldOrder from, HeldOrder into)
        {
            // The sale of into comes first and from is added to it.
            Sale s = BillSplit.Merge(into.ToSale(), from.ToSale());
            // Clone takes time, guests and kitchen note from into; guests and note are then
            // recomputed from both bills.
            HeldOrder out2 = Clone(into, s);
            out2.No = into.No;
            // one bill now - keeps the kitchen ticket it already had
            out2.TicketNo = into.TicketNo;
            out2.Time = into.Time;
            // Guests are added, e.g. 2 at one table and 3 at the other give 5.
            out2.Guests = into.Guests + from.Guests;
            // A blank note takes the other bill's note; two notes are joined into's first, e.g.
            // "no salt / one child seat".
            out2.KitchenNote = Fmt.IsBlank(from.KitchenNote) ? into.KitchenNote
                              : Fmt.IsBlank(into.KitchenNote) ? from.KitchenNote
                              : into.KitchenNote + " / " + from.KitchenNote;
            Store.SaveHeld(out2);
            // The combined bill is saved before the old one is deleted, so its lines are stored
            // under into's number first.
            Store.DeleteHeld(from.No);
            // The merged bill's kitchen ticket is moved to the table it joined.
            Store.SetKitchenTable(from.KitchenNo, into.Table);
            // The audit amount is the net of the bill that was merged in.
            Store.Log("tables: " + BillSplit.Audit("merge", BillRef(from), BillRef(into),
                                                   from.ToSale().Net, Session.Name,
                                                   System.DateTime.Now));
            return out2;
        }

        /// <summary>How much the next part is right now; the last part takes what is left.</summary>
        public static decimal NextPartAmount(HeldOrder h, int of, IList<decimal> amounts,
                                             out int partNo)
        {
            // Works like PayPart but only looks: it picks the plan, finds the next part and its
            // amount, and saves nothing.
            decimal total = Figures(h).Total;
            List<decimal> paid = new List<decimal>();
            foreach (HeldPart p in h.Parts) paid.Add(p.Amount);
            if (h.Parts.Count == 0)
            {
                // Typed amounts ARE the plan: how many people, how much each - no second
                // "how many parts" question that disagrees with them.
                if (amounts != null && amounts.Count > 0)
                {
                    if (BillSplit.ValidateAmounts(total, amounts).Length > 0)
                        throw new ArgumentException(L.T("tb_parts_bad", Fmt.Money(total)));
                    // A typed list of amounts sets the count, e.g. three amounts mean three parts
                    // whatever of said.
                    of = amounts.Count;
                }
                // The count must be between 2 and 50; otherwise the call throws with the bill
                // total in the message.
                if (of < 2 || of > 50) throw new ArgumentException(L.T("tb_parts_bad",
                                                                        Fmt.Money(total)));
                // Without typed amounts the plan is BillSplit.EqualParts of the total over the
                // count.
                IList<decimal> plan = (amounts == null || amounts.Count <= 0)
                                        ? BillSplit.EqualParts(total, of) : amounts;
                decimal due;
                // A false result means every planned part is already paid, so there is nothing
                // left to take.
                if (!BillSplit.NextPart(total, plan, paid, out partNo, out due))
                    throw new ArgumentException(L.T("tb_parts_done", h.No));
                // The last part takes what is still due rather than its planned share, e.g. 100.00
                // in three parts with 66.66 paid leaves 33.34.
                if (partNo >= of) due = BillSplit.Due(total, paid);
                return due;
            }
            else
            {
                // Once parts exist, the count and plan come from the held order, and the of and
                // amounts arguments are ignored.
                of = h.PartOf;
                IList<decimal> plan = h.PartPlan.Count > 0 ? (IList<decimal>)h.PartPlan
                                       : BillSplit.EqualParts(total, of);
                decimal due;
                if (!BillSplit.NextPart(total, plan, paid, out partNo, out due))
                    throw new ArgumentException(L.T("tb_parts_done", h.No));
                if (partNo >= of) due = BillSplit.Due(total, paid);   // the last one takes the rest
                return due;
            }
        }

        /// <summary>Record ONE part of the bill and print its own form.
        /// Returns true when that was the last part (bill fully paid).</summary>
        public static bool PayPart(HeldOrder h, int of, IList<decimal> amounts,
                                   string tender, decimal paid, out int partNo, out decimal amount)
        {
            // The figures are worked out once: their Total drives the plan, and the same sale is
            // printed on the part receipt.
            Sale fig = Figures(h);
            decimal total = fig.Total;
            // The amounts paid before this part; they find the next part and go on the receipt as
            // paid before.
            List<decimal> have = new List<decimal>();
            foreach (HeldPart p in h.Parts) have.Add(p.Amount);
            if (h.Parts.Count == 0)
            {
                // A list of amounts is the plan: the parts are exactly those amounts
                // and nobody retypes "how many".
                if (amounts != null && amounts.Count > 0)
                {
                    if (BillSplit.ValidateAmounts(total, amounts).Length > 0)
                        throw new ArgumentException(L.T("tb_parts_bad", Fmt.Money(total)));
                    of = amounts.Count;
                }
                if (of < 2 || of > 50) throw new ArgumentException(L.T("tb_parts_bad",
                                                                        Fmt.Money(total)));
                // The first payment fixes the count, the total at that moment and any typed plan
                // on the held order; later calls read them back.
                h.PartOf = of;
                h.PartsTotal = total;       // the bill as it stood when split
                // The plan is cleared and refilled only with typed amounts; an empty plan means
                // equal parts of the total.
                h.PartPlan.Clear();
                if (amounts != null && amounts.Count > 0) h.PartPlan.AddRange(amounts);
            }
            else
            {
                of = h.PartOf;
            }
            // Chosen after both branches, so first and later payments read the plan the same way.
            IList<decimal> plan = h.PartPlan.Count > 0 ? (IList<decimal>)h.PartPlan
                                                       : BillSplit.EqualParts(total, of);
            decimal due;
            if (!BillSplit.NextPart(total, plan, have, out partNo, out due))
                throw new ArgumentException(L.T("tb_parts_done", h.No));
            // The last part absorbs rounding by taking whatever the earlier parts left unpaid.
            if (partNo >= of) due = BillSplit.Due(total, have);   // rounding absorbed in the last part

            // Cash below the part amount is rejected, e.g. 20 offered for a part of 25 throws; 30
            // is accepted and printed as paid.
            if (tender != "CARD" && paid > 0 && paid < due)
                throw new ArgumentException(L.T("not_enough"));
            // Card, or a cash amount of zero or less, counts as exactly the amount due.
            if (tender == "CARD" || paid <= 0) paid = due;
            HeldPart row = new HeldPart();
            row.Amount = due;
            // Any tender other than "CARD" is stored as cash.
            row.Tender = tender == "CARD" ? "CARD" : "CASH";
            row.Time = System.DateTime.Now;
            row.Cashier = Session.Name;
            h.Parts.Add(row);
            // The part is saved and logged before printing, and a print error is only logged, so
            // the payment stays recorded.
            Store.SaveHeld(h);
            Store.Log("tables: " + BillSplit.Audit("parts", BillRef(h),
                                                   partNo + "/" + of, due, Session.Name,
                                                   System.DateTime.Now));
            amount = due;
            // What is left is worked out again with this part included.
            decimal remaining = BillSplit.Due(total, Amounts(h));
            // A part form prints only while money is still due and print_on_sale is on; the
            // payment that settles the bill prints nothing here.
            if (remaining > 0 && Store.Settings.GetBool("print_on_sale", false))
            {
                ReceiptPart ri = new ReceiptPart();
                ri.No = partNo; ri.Of = of; ri.Amount = due;
                ri.PaidBefore = Sum(have); ri.Paid = paid; ri.Tender = row.Tender;
                fig.Cashier = Session.Name; fig.Time = System.DateTime.Now;
                try { Receipt.PrintPart(fig, ri); }
                catch (Exception ex) { Store.Log(ex); }
            }
            // True once nothing remains, which tells the caller the bill is fully paid.
            return remaining <= 0;
        }

        /// <summary>
        /// Part amounts in the order they were paid, including one just added.
        /// </summary>
        private static List<decimal> Amounts(HeldOrder h)
        {
            List<decimal> list = new List<decimal>();
            foreach (HeldPart p in h.Parts) list.Add(p.Amount);
            return list;
        }

        private static decimal Sum(IList<decimal> l)
        {
            decimal t = 0;
            foreach (decimal d in l) t += d;
            return t;
        }

        /// <summary>
        /// Builds a held order from a sale: table, customer, discount and lines come from the sale,
        /// and time, cashier, split source, guests and note come from like. No and TicketNo are
        /// left for the caller to set.
        /// </summary>
        private static HeldOrder Clone(HeldOrder like, Sale s)
        {
            HeldOrder h = new HeldOrder();
            h.Time = like.Time;
            h.Table = s.Table;
            h.Cashier = like.Cashier;
            h.CustomerId = s.CustomerId;
            h.CustomerName = s.CustomerName;
            h.Discount = s.Discount;
            h.SplitFrom = like.SplitFrom;
            h.Guests = like.Guests;
            h.KitchenNote = like.KitchenNote;
            foreach (SaleLine l in s.Lines) h.Lines.Add(l);
            return h;
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // SPLIT THE BILL - pick the lines that leave, the rest stays
    // ══════════════════════════════════════════════════════════════════════
    public class SplitBillForm : Form
    {
        private readonly HeldOrder _h;
        /// <summary>
        /// One box per bill line, in line order; each box's Tag holds its line index.
        /// </summary>
        private readonly List<TextBox> _boxes = new List<TextBox>();
        private readonly Label _err;
        /// <summary>
        /// Stays null unless Ok passes validation, so a cancelled dialog gives Pick null.
        /// </summary>
        private List<SplitAsk> _result;

        private SplitBillForm(HeldOrder h)
        {
            _h = h;
            Ui.Setup(this, false);
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Ui.Panel; this.Padding = new Padding(16);

            TableLayoutPanel M = Ui.Table(1, 5);
            Ui.Rows(M, 44f, 56f, -100f, 30f, 60f);
            M.Controls.Add(Ui.Lbl(L.T("tb_split_title", TableOps.BillRef(h)), 16f,
                                  true, ContentAlignment.MiddleCenter), 0, 0);
            Label hint = Ui.Lbl(L.T("tb_split_hint"), 10f, false, ContentAlignment.MiddleCenter);
            hint.ForeColor = Ui.Gray;
            M.Controls.Add(hint, 0, 1);

            // the lines of the bill, with how many of each leave
            TableLayoutPanel G = Ui.Table(3, Math.Max(1, h.Lines.Count));
            Ui.Cols(G, -100f, 110f, 110f);
            Panel scroll = new Panel();
            scroll.Dock = DockStyle.Fill; scroll.AutoScroll = true;
            G.Dock = DockStyle.Top; G.AutoSize = true;
            // Each line gets its name and total, a box for how many leave (starting at 0) and the
            // full quantity.
            for (int i = 0; i < h.Lines.Count; i++)
            {
                SaleLine l = h.Lines[i];
                G.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
                G.Controls.Add(Ui.Lbl(l.Display + "  (" + Fmt.Money(l.Total) + ")",
                                      12f, false, ContentAlignment.MiddleLeft), 0, i);
                TextBox box = new TextBox();
                box.Font = Ui.F(14f, false); box.Dock = DockStyle.Fill;
                box.RightToLeft = RightToLeft.No; box.Text = "0";
                box.TextAlign = HorizontalAlignment.Center; box.Tag = i;
                // Clicking selects the text, so typing replaces the 0.
                box.Click += delegate(object s, EventArgs e) { ((TextBox)s).SelectAll(); };
                _boxes.Add(box);
                G.Controls.Add(box, 1, i);
                G.Controls.Add(Ui.Lbl(L.T("tb_of_qty", Fmt.Qty(l.Qty, l.Unit)), 11f,
                                      false, ContentAlignment.MiddleLeft), 2, i);
            }
            scroll.Controls.Add(G);
            M.Controls.Add(scroll, 0, 2);

            _err = Ui.Lbl("", 10f, false, ContentAlignment.MiddleCenter);
            _err.ForeColor = Ui.Red;
            M.Controls.Add(_err, 0, 3);

            TableLayoutPanel F = Ui.Table(2, 1);
            Ui.Cols(F, -50f, -50f);
            Button ok = Ui.Btn(L.T("tb_split_btn"), 13f, Ui.Green, Color.White,
                               delegate(object s, EventArgs e) { Ok(); });
            ok.Dock = DockStyle.Fill;
            Button no = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White,
                               delegate(object s, EventArgs e) { Close(); });
            no.Dock = DockStyle.Fill;
            F.Controls.Add(ok, 0, 0);
            F.Controls.Add(no, 1, 0);
            M.Controls.Add(F, 0, 4);

            this.Controls.Add(M);
            // Height grows 48 per line from 246 up to 696, e.g. 5 lines give 486, while 10 lines
            // stop at 696 and the list scrolls.
            this.ClientSize = new Size(640, Math.Min(696, 246 + h.Lines.Count * 48));
            this.CancelButton = no; this.AcceptButton = ok;
        }

        private void Ok()
        {
            List<SplitAsk> asks = new List<SplitAsk>();
            foreach (TextBox b in _boxes)
            {
                // Text that does not parse gives the fallback 0, and only positive quantities
                // become requests, keyed by the box's line index.
                decimal q = Fmt.ParseQty(b.Text, 0);
                if (q > 0) asks.Add(new SplitAsk((int)b.Tag, q));
            }
            int bad;
            // Validate gives an empty reason when the split is acceptable; bad indexes into asks,
            // not into the bill's lines.
            string why = BillSplit.Validate(_h.ToSale(), asks, out bad);
            if (why.Length > 0)
            {
                _err.Text = why == "split_everything" ? L.T("tb_everything_chosen")
                          : why == "split_no_lines"   ? L.T("tb_nothing_chosen")
                          : L.T("tb_nothing_chosen");
                // A bad quantity names its line, reached through the ask's Line.
                if (why == "split_bad_qty" && bad >= 0 && bad < asks.Count)
                    _err.Text = L.T("tb_bad_qty_line", _h.Lines[asks[bad].Line].Display);
                return;
            }
            _result = asks;
            Close();
        }

        /// <summary>The lines of the new bill, or null.</summary>
        public static List<SplitAsk> Pick(IWin32Window owner, HeldOrder h)
        {
            // The result is read before the using block disposes the form.
            using (SplitBillForm f = new SplitBillForm(h))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // PAY IN PARTS - one part per guest, one tap each
    // ══════════════════════════════════════════════════════════════════════
    public class PartsForm : Form
    {
        private readonly HeldOrder _h;
        private readonly Sale _fig;
        private readonly TextBox _n;
        private readonly TextBox _amounts;
        private readonly TextBox _paid;
        private readonly Label _next;
        private readonly Label _err;
        /// <summary>
        /// Cash or card as chosen by the two buttons; Ok turns it into the Tender text.
        /// </summary>
        private int _tender;                 // 0 cash, 1 card
        /// <summary>
        /// Of, Amounts, Tender and Paid are filled by Ok and read by Ask after the dialog closes.
        /// </summary>
        public int Of;
        public List<decimal> Amounts;        // the typed parts, when there are any
        public string Tender = "CASH";
        public decimal Paid;
        private bool _ok;

        private PartsForm(HeldOrder h)
        {
            _h = h;
            // The dialog uses TableOps.Figures, so the total shown matches the one PayPart charges
            // against.
            _fig = TableOps.Figures(h);
            Ui.Setup(this, false);
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Ui.Panel; this.Padding = new Padding(16);

            // Once parts exist, the count and amounts rows collapse to zero height.
            bool existingParts = h.Parts.Count > 0;
            TableLayoutPanel M = Ui.Table(2, 9);
            Ui.Cols(M, 190f, -100f);
            // Once parts exist, the count and amounts rows get zero height because the plan is
            // already fixed.
            Ui.Rows(M, 44f, 52f, 36f, existingParts ? 0f : 52f, existingParts ? 0f : 70f,
                    52f, 52f, 30f, 60f);

            Label title = Ui.Lbl(L.T("tb_parts_title", TableOps.BillRef(h)), 16f, true,
                                 ContentAlignment.MiddleCenter);
            M.Controls.Add(title, 0, 0);
            M.SetColumnSpan(title, 2);

            // With parts paid, the status shows how many of how many, the amount paid so far and
            // what is left.
            Label status = Ui.Lbl(existingParts
                ? L.T("tb_parts_state", h.Parts.Count, h.PartOf,
                      Fmt.Money(h.PartsPaid), Fmt.Money(BillSplit.Due(_fig.Total, new decimal[] { h.PartsPaid })))
                : L.T("tb_parts_hint"), 10f, false, ContentAlignment.MiddleCenter);
            status.ForeColor = Ui.Gray;
            M.Controls.Add(status, 0, 1);
            M.SetColumnSpan(status, 2);

            Label total = Ui.Lbl(L.T("tb_bill_total", Fmt.MoneyCur(_fig.Total)), 13f, true,
                                 ContentAlignment.MiddleCenter);
            M.Controls.Add(total, 0, 2);
            M.SetColumnSpan(total, 2);

            _n = new TextBox();
            _n.Font = Ui.F(14f, false); _n.Dock = DockStyle.Fill;
            _n.RightToLeft = RightToLeft.No;
            // A new split suggests 2 parts; a running one shows its fixed count.
            _n.Text = existingParts ? h.PartOf.ToString(Fmt.Inv) : "2";
            _n.TextAlign = HorizontalAlignment.Center;
            _amounts = new TextBox();
            _amounts.Font = Ui.F(12f, false); _amounts.Dock = DockStyle.Fill;
            _amounts.Multiline = true; _amounts.RightToLeft = RightToLeft.No;
            _amounts.ScrollBars = ScrollBars.Vertical;
            if (!existingParts)
            {
                M.Controls.Add(Ui.Lbl(L.T("tb_parts_n"), 12f, false, ContentAlignment.MiddleLeft), 0, 3);
                M.Controls.Add(_n, 1, 3);
                M.Controls.Add(Ui.Lbl(L.T("tb_part_amounts"), 12f, false, ContentAlignment.MiddleLeft), 0, 4);
                M.Controls.Add(_amounts, 1, 4);
            }
            else
            {
                _n.Visible = false;
                _amounts.Visible = false;
            }

            _next = Ui.Lbl("", 13f, true, ContentAlignment.MiddleCenter);
            M.Controls.Add(_next, 0, 5);
            M.SetColumnSpan(_next, 2);

            TableLayoutPanel T = Ui.Table(3, 1);
            Ui.Cols(T, 130f, 130f, -100f);
            Button cash = Ui.Btn(L.T("cash_part"), 12f, Ui.Green, Color.White, null);
            Button card = Ui.Btn(L.T("card_part"), 12f, Ui.LightGray, Ui.Text, null);
            cash.Dock = DockStyle.Fill; card.Dock = DockStyle.Fill;
            _paid = new TextBox();
            _paid.Font = Ui.F(14f, false); _paid.Dock = DockStyle.Fill;
            _paid.RightToLeft = RightToLeft.No; _paid.TextAlign = HorizontalAlignment.Center;
            cash.Click += delegate(object s, EventArgs e)
            {
                _tender = 0; cash.BackColor = Ui.Green; cash.ForeColor = Color.White;
                card.BackColor = Ui.LightGray; card.ForeColor = Ui.Text; _paid.Enabled = true;
            };
            // Card disables the paid box, since a card part is always taken at exactly the amount
            // due.
            card.Click += delegate(object s, EventArgs e)
            {
                _tender = 1; card.BackColor = Ui.Blue; card.ForeColor = Color.White;
                cash.BackColor = Ui.LightGray; cash.ForeColor = Ui.Text; _paid.Enabled = false;
            };
            T.Controls.Add(cash, 0, 0); T.Controls.Add(card, 1, 0); T.Controls.Add(_paid, 2, 0);
            M.Controls.Add(Ui.Lbl(L.T("tb_part_tender"), 12f, false, ContentAlignment.MiddleLeft), 0, 6);
            M.Controls.Add(T, 1, 6);

            _err = Ui.Lbl("", 10f, false, ContentAlignment.MiddleCenter);
            _err.ForeColor = Ui.Red;
            M.Controls.Add(_err, 0, 7);
            M.SetColumnSpan(_err, 2);

            TableLayoutPanel F = Ui.Table(2, 1);
            Ui.Cols(F, -50f, -50f);
            Button ok = Ui.Btn(L.T("tb_parts_btn"), 13f, Ui.Green, Color.White,
                               delegate(object s, EventArgs e) { Ok(); });
            ok.Dock = DockStyle.Fill;
            Button no = Ui.Btn(L.T("cancel"), 13f, Ui.Gray, Color.White,
                               delegate(object s, EventArgs e) { Close(); });
            no.Dock = DockStyle.Fill;
            F.Controls.Add(ok, 0, 0); F.Controls.Add(no, 1, 0);
            M.Controls.Add(F, 0, 8);
            M.SetColumnSpan(F, 2);

            this.Controls.Add(M);
            // Any edit to the count or amounts refreshes the next-part line, and it is filled once
            // here.
            _n.TextChanged += delegate(object s, EventArgs e) { Preview(); };
            _amounts.TextChanged += delegate(object s, EventArgs e) { Preview(); };
            Preview();
            // The window is shorter when the count and amounts rows are hidden.
            this.ClientSize = new Size(620, existingParts ? 376 : 496);
            this.CancelButton = no; this.AcceptButton = ok;
        }

        private List<decimal> TypedAmounts()
        {
            List<decimal> l = new List<decimal>();
            // Amounts may be split by newlines, commas or Arabic commas; blank, unparsable or
            // non-positive entries are dropped, e.g. "30, 40" then "30" on the next line gives 30,
            // 40, 30.
            foreach (string t in _amounts.Text.Replace("\r", "").Split(new char[] { '\n', ',', '،' }))
            {
                decimal d = Fmt.ParseMoney(t.Trim(), 0);
                if (d > 0) l.Add(d);
            }
            return l;
        }

        private int Plan(out IList<decimal> plan)
        {
            List<decimal> typed = TypedAmounts();
            // The count is the fixed one, else the number of typed amounts if two or more, else
            // the typed count clamped to 2..50; a single typed amount is ignored.
            int of = _h.Parts.Count > 0 ? _h.PartOf
                   : typed.Count >= 2 ? typed.Count
                   : Math.Max(2, Math.Min(50, (int)Fmt.ParseQty(_n.Text, 2)));
            // Typed amounts are the plan only before any part is paid; after that the stored plan
            // or equal parts apply.
            plan = typed.Count >= 2 && _h.Parts.Count == 0 ? (IList<decimal>)typed
                 : (_h.PartPlan.Count > 0 ? (IList<decimal>)_h.PartPlan
                                          : BillSplit.EqualParts(_fig.Total, of));
            return of;
        }

        private void Preview()
        {
            IList<decimal> plan;
            int of = Plan(out plan);
            List<decimal> have = new List<decimal>();
            foreach (HeldPart p in _h.Parts) have.Add(p.Amount);
            int no; decimal due;
            // Same steps as TableOps.NextPartAmount, but a finished plan shows a message instead
            // of throwing.
            if (!BillSplit.NextPart(_fig.Total, plan, have, out no, out due))
            {
                _next.Text = L.T("tb_parts_done", _h.No);
                return;
            }
            if (no >= of) due = BillSplit.Due(_fig.Total, have);
            _next.Text = L.T("tb_next_part", no, of, Fmt.MoneyCur(due));
            // The paid box is reset to the amount due on every preview, replacing what was typed.
            _paid.Text = Fmt.Money(due);
        }

        private void Ok()
        {
            List<decimal> typed = TypedAmounts();
            // Two or more typed amounts must pass ValidateAmounts against the total, and their
            // number becomes the count.
            if (_h.Parts.Count == 0 && typed.Count >= 2)
            {
                if (BillSplit.ValidateAmounts(_fig.Total, typed).Length > 0)
                {
                    _err.Text = L.T("tb_parts_bad", Fmt.Money(_fig.Total));
                    return;
                }
                Amounts = typed; Of = typed.Count;
            }
            else
            {
                // Here a blank or unparsable count gives 0 and is rejected, while Preview clamps
                // it to show a figure.
                Of = _h.Parts.Count > 0 ? _h.PartOf : (int)Fmt.ParseQty(_n.Text, 0);
                if (Of < 2 || Of > 50)
                {
                    _err.Text = L.T("tb_parts_bad", Fmt.Money(_fig.Total));
                    return;
                }
            }
            this.Tender = _tender == 0 ? "CASH" : "CARD";
            // A card part sends 0, which PayPart treats as the exact amount due.
            this.Paid = _tender == 0 ? Fmt.ParseMoney(_paid.Text, 0) : 0;
            _ok = true;
            Close();
        }

        /// <summary>Number of parts + how this one is being paid.</summary>
        public static bool Ask(IWin32Window owner, HeldOrder h, out int of,
                               out List<decimal> amounts, out string tender, out decimal paid)
        {
            using (PartsForm f = new PartsForm(h))
            {
                f.ShowDialog(owner);
                // The outputs are copied even on cancel; the return value says whether Ok accepted
                // them.
                of = f.Of; amounts = f.Amounts; tender = f.Tender; paid = f.Paid;
                return f._ok;
            }
        }
    }
}
