/*
 * Turns instalment states, plans, deposit events and report figures into printable slips and table
 * sections. Every label is fetched by key through w and every date is formatted through d, so the
 * same data prints in whatever language those callbacks serve. Amounts stay long minor units until
 * M formats them as money text for slip rows, or D turns them into decimals for table cells. The
 * builders only arrange figures that InsBook and the deposit states already hold, apart from
 * running balances and column totals.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The words of the instalments desk: the slips it prints (a payment, a plan with its
    /// schedule, a deposit event), an instalment's state, and the report, statement, deposits and
    /// due-list sections its screens print and save. Texts come from <c>w</c> (text key → text)
    /// and dates from <c>d</c>, so a slip speaks the language it is asked in.
    /// </summary>
    public static class InsText
    {
        /// <summary>
        /// Slip rows take formatted money text. Section cells take decimals from D instead, leaving
        /// the formatting to the table.
        /// </summary>
        private static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        private static decimal D(long minor) { return Money.FromMinor(minor); }

        /// <summary>
        /// Fills a pattern fetched from w using invariant formatting, so numbers inside it do not
        /// follow the machine's culture. The pattern's placeholders must match args.
        /// </summary>
        private static string F(Func<string, string> w, string key, params object[] args)
        {
            return string.Format(Fmt.Inv, w(key), args);
        }

        private static string Tender(string t, Func<string, string> w)
        {
            // CARD and DEP have their own labels. Any other tender, null included, reads as cash.
            return t == "CARD" ? w("ins_tender_card") : t == "DEP" ? w("ins_tender_dep") : w("ins_tender_cash");
        }

        public static string State(InsItemState s, Func<string, string> w)
        {
            if (s == null) return "";
            // The key is ins_st_ plus the state word that InsBook.Of sets (paid, overdue, today or
            // open), so each of those words needs a text.
            string t = w("ins_st_" + s.State);
            // An instalment with some paid and some left gets the part-paid text after a middle
            // dot.
            return s.Paid > 0 && s.Left > 0 ? t + " · " + w("ins_st_part") : t;
        }

        /// <summary>
        /// The amount paid is the slip's total. now, the customer's state after the payment, adds
        /// balance, overdue and next-instalment rows when it is given.
        /// </summary>
        public static InsSlip PaymentSlip(string name, long amount, string tender, DateTimeOffset at, InsCustomerState now,
                                          Func<string, string> w, Func<DateTime, string> d)
        {
            // at.DateTime keeps the stamp's own clock time; it is not converted to local time.
            InsSlip s = new InsSlip { Title = w("ins_slip_payment"), Subtitle = d(at.DateTime.Date) + " " + Fmt.Time(at.DateTime) };
            s.Row(w("ins_customer"), name);
            s.Row(w("ins_paid_by"), Tender(tender, w));
            if (now != null)
            {
                s.Bold(w("ins_balance"), M(now.Balance));
                if (now.Overdue > 0) s.Row(w("ins_overdue"), M(now.Overdue));
                if (now.Next != null) s.Row(w("ins_next_due") + " " + d(now.Next.Item.DueDate), M(now.Next.Left));
                // A negative balance is money paid beyond what is owed, and the note shows that
                // credit as a positive amount.
                if (now.Balance < 0) s.Notes.Add(F(w, "ins_slip_credit", M(-now.Balance)));
            }
            s.TotalLabel = w("ins_slip_paid");
            s.TotalValue = M(amount);
            return s;
        }

        /// <summary>
        /// A void plan still prints its full schedule, headed by a bold row with the void reason.
        /// </summary>
        public static InsSlip PlanSlip(InsPlan p, Func<string, string> w, Func<DateTime, string> d)
        {
            InsSlip s = new InsSlip
            {
                Title = w("ins_slip_plan"),
                Subtitle = p.Name + (p.Receipt.Length > 0 ? "  ·  " + w("ins_receipt") + " " + p.Receipt : "")
            };
            if (p.IsVoid) s.Bold(w("ins_slip_void"), p.VoidWhy);
            s.Row(w("ins_total"), M(p.Total));
            if (p.Down > 0) s.Row(w("ins_down"), M(p.Down));
            if (p.Deposits > 0) s.Row(w("ins_slip_deposits"), M(p.Deposits));
            if (p.Fee > 0)
            {
                s.Row(w("ins_markup"), M(p.Fee));
                // The rate returned by Money.FromPctHundredths prints with at most two decimals
                // and no trailing zeros.
                if (p.FeeVat > 0) s.Row("  " + F(w, "ins_slip_fee_vat", Money.FromPctHundredths(p.FeeVatPctH).ToString("0.##", Fmt.Inv)), M(p.FeeVat));
            }
            // Any Every other than week reads as monthly.
            s.Bold(F(w, "ins_slip_schedule", p.Items.Count, w(p.Every == "week" ? "ins_weekly" : "ins_monthly")), "");
            foreach (InsItem it in p.Items) s.Row(it.No.ToString(Fmt.Inv) + ".  " + d(it.DueDate), M(it.Amount));
            s.Notes.Add(w("ins_slip_plan_note"));
            s.TotalLabel = w("ins_slip_on_plan");
            // The total is the plan's Scheduled figure, not a sum of the rows printed above.
            s.TotalValue = M(p.Scheduled);
            return s;
        }

        /// <summary>
        /// whole, the deposit's state across all its events, replaces the event's own held order
        /// when given. For refunds and forfeits it also adds the taken and still-held amounts.
        /// </summary>
        public static InsSlip DepositSlip(InsDeposit e, DepositState whole, Func<string, string> w, Func<DateTime, string> d)
        {
            // Any kind other than refund or forfeit prints as a take.
            string title = e.Kind == "refund" ? "ins_slip_dep_refund" : e.Kind == "forfeit" ? "ins_slip_dep_forfeit" : "ins_slip_dep_take";
            DateTimeOffset at = e.Moment;
            // A Moment of MinValue leaves the subtitle empty.
            InsSlip s = new InsSlip { Title = w(title), Subtitle = at == DateTimeOffset.MinValue ? "" : d(at.DateTime.Date) + " " + Fmt.Time(at.DateTime) };
            s.Row(w("ins_customer"), e.Name);
            if (!Fmt.IsBlank(e.Phone)) s.Row(w("ins_phone"), e.Phone);
            string held = whole != null ? whole.Held : e.Held;
            if (!Fmt.IsBlank(held)) s.Row(w("ins_held_order"), held);
            // Forfeits print no tender row.
            if (e.Kind != "forfeit") s.Row(w("ins_paid_by"), Tender(e.Tender, w));
            if (whole != null && e.Kind != "take")
            {
                s.Row(w("ins_slip_dep_taken"), M(whole.Taken));
                s.Bold(w("ins_dep_held"), M(whole.Left));
            }
            if (!Fmt.IsBlank(e.Note)) s.Notes.Add(e.Note);
            if (e.Kind == "take") s.Notes.Add(w("ins_slip_dep_note"));
            s.TotalLabel = w("ins_amount");
            s.TotalValue = M(e.Amount);
            return s;
        }

        /// <summary>
        /// Builds two pair sections: the period's figures from r, then where plans and deposits
        /// stand today. liability and openDeposits are passed in separately rather than read from
        /// r.
        /// </summary>
        public static List<TaxSection> ReportSections(InsReport r, long liability, int openDeposits, Func<string, string> w, Func<DateTime, string> d)
        {
            TaxSection p = new TaxSection { Key = "period", Title = w("ins_report") + "  " + d(r.From) + " – " + d(r.To), Pairs = true };
            p.Rows.Add(new object[] { w("ins_rp_plans"), r.PlansMade });
            p.Rows.Add(new object[] { w("ins_rp_sales"), D(r.Sales) });
            p.Rows.Add(new object[] { w("ins_down"), D(r.Down) });
            p.Rows.Add(new object[] { w("ins_slip_deposits"), D(r.DepositsUsed) });
            p.Rows.Add(new object[] { w("ins_rp_financed"), D(r.Financed) });
            p.Rows.Add(new object[] { w("ins_markup"), D(r.Fees) });
            if (r.FeeVat > 0) p.Rows.Add(new object[] { w("ins_rp_fee_vat"), D(r.FeeVat) });
            p.Rows.Add(new object[] { w("ins_rp_voided"), r.PlansVoided });
            p.Rows.Add(new object[] { w("ins_rp_collected") + " · " + w("ins_tender_cash"), D(r.CollectedCash) });
            p.Rows.Add(new object[] { w("ins_rp_collected") + " · " + w("ins_tender_card"), D(r.CollectedCard) });
            // BoldRows holds the index the next row will get, so it is added just before the row
            // it makes bold, here the collected total.
            p.BoldRows.Add(p.Rows.Count);
            p.Rows.Add(new object[] { w("ins_rp_collected"), D(r.Collected) });

            TaxSection t = new TaxSection { Key = "today", Title = w("ins_rp_today"), Pairs = true };
            t.Rows.Add(new object[] { w("ins_rp_customers"), r.Customers });
            t.Rows.Add(new object[] { w("ins_plans_left"), D(r.Outstanding) });
            t.Rows.Add(new object[] { w("ins_rp_overdue_customers"), r.OverdueCustomers });
            // Same index trick: this makes the overdue amount row bold.
            t.BoldRows.Add(t.Rows.Count);
            t.Rows.Add(new object[] { w("ins_overdue"), D(r.Overdue) });
            t.Rows.Add(new object[] { w("ins_rp_open_deposits"), openDeposits });
            t.Rows.Add(new object[] { w("ins_dep_liability"), D(liability) });
            return new List<TaxSection> { p, t };
        }

        /// <summary>
        /// Builds a statement from sections: a header with the customer's position, the ledger with
        /// a running balance, every instalment, and held deposits. The last two appear only when
        /// there is something to show.
        /// </summary>
        public static List<TaxSection> Statement(string name, string phone, List<CreditEntry> ledger, InsCustomerState state,
                                                 List<DepositState> held, Func<string, string> w, Func<DateTime, string> d,
                                                 Func<CreditEntry, string> describe)
        {
            List<TaxSection> list = new List<TaxSection>();
            TaxSection head = new TaxSection { Key = "customer", Title = name, Pairs = true };
            if (!Fmt.IsBlank(phone)) head.Rows.Add(new object[] { w("ins_phone"), phone });
            if (state != null)
            {
                // Marks the balance row bold by its index before the row is added.
                head.BoldRows.Add(head.Rows.Count);
                head.Rows.Add(new object[] { w("ins_balance"), D(state.Balance) });
                head.Rows.Add(new object[] { w("ins_plans_left"), D(state.PlansLeft) });
                if (state.Overdue > 0) head.Rows.Add(new object[] { w("ins_overdue"), D(state.Overdue) });
                if (state.Next != null) head.Rows.Add(new object[] { w("ins_next_due"), d(state.Next.Item.DueDate) + "  " + M(state.Next.Left) });
            }
            list.Add(head);

            TaxSection lines = new TaxSection
            {
                Key = "ledger", Title = w("ins_st_ledger"),
                Columns = new[] { w("ins_date"), w("ins_st_entry"), w("ins_st_charge"), w("ins_st_payment"), w("ins_balance") }
            };
            // Null entries are dropped. Entries are ordered by time, and the running balance
            // starts at zero and reads only the entries passed in.
            List<CreditEntry> sorted = new List<CreditEntry>();
            if (ledger != null) foreach (CreditEntry e in ledger) if (e != null) sorted.Add(e);
            sorted.Sort((a, b) => a.Time.CompareTo(b.Time));
            long bal = 0;
            foreach (CreditEntry e in sorted)
            {
                long amt = Money.ToMinor(e.Amount);
                bal += e.Reduces ? -amt : amt;
                // A charge fills the charge column and a reduction fills the payment column,
                // leaving the other blank. describe, when given, names the entry; otherwise its
                // Type shows.
                lines.Rows.Add(new object[] { d(e.Time.Date), describe != null ? describe(e) : e.Type,
                    e.Reduces ? (object)"" : D(amt), e.Reduces ? (object)D(amt) : "", D(bal) });
            }
            lines.TotalRow = new object[] { w("ins_balance"), "", "", "", D(bal) };
            list.Add(lines);

            if (state != null && state.Plans.Count > 0)
            {
                TaxSection plans = new TaxSection
                {
                    Key = "plans", Title = w("ins_tab_plans"),
                    Columns = new[] { w("ins_receipt"), w("ins_no"), w("ins_due"), w("ins_amount"), w("ins_left"), w("ins_state") }
                };
                // One row per instalment across all plans, with Amount as scheduled and Left after
                // the payout. The total row repeats the customer's PlansLeft.
                foreach (InsPlanState ps in state.Plans)
                    foreach (InsItemState its in ps.Items)
                        plans.Rows.Add(new object[] { ps.Plan.Receipt, its.Item.No, d(its.Item.DueDate), D(its.Item.Amount), D(its.Left), State(its, w) });
                plans.TotalRow = new object[] { w("ins_total"), "", "", "", D(state.PlansLeft), "" };
                list.Add(plans);
            }

            if (held != null && held.Count > 0)
            {
                TaxSection deps = new TaxSection
                {
                    Key = "deposits", Title = w("ins_tab_deposits"),
                    Columns = new[] { w("ins_date"), w("ins_held_order"), w("ins_dep_amount"), w("ins_dep_held") }
                };
                // Only the amount still held is totalled; the taken amounts are listed but not
                // summed.
                long left = 0;
                foreach (DepositState s in held)
                {
                    deps.Rows.Add(new object[] { d(s.Moment.DateTime.Date), s.Held, D(s.Taken), D(s.Left) });
                    left += s.Left;
                }
                deps.TotalRow = new object[] { w("ins_total"), "", "", D(left) };
                list.Add(deps);
            }
            return list;
        }

        /// <summary>The open deposits with what the shop holds of them.</summary>
        public static TaxSection DepositSection(List<DepositState> states, Func<string, string> w, Func<DateTime, string> d)
        {
            TaxSection s = new TaxSection
            {
                Key = "deposits", Title = w("ins_dep_liability"),
                Columns = new[] { w("ins_date"), w("ins_customer"), w("ins_held_order"), w("ins_dvt_doc"), w("ins_dep_amount"), w("ins_dep_held") }
            };
            long taken = 0, left = 0;
            if (states != null)
                foreach (DepositState x in states)
                {
                    // Closed deposits are skipped, so both totals cover only open ones.
                    if (!x.Open) continue;
                    s.Rows.Add(new object[] { d(x.Moment.DateTime.Date), x.Name, x.Held, x.Doc, D(x.Taken), D(x.Left) });
                    taken += x.Taken; left += x.Left;
                }
            s.TotalRow = new object[] { w("ins_total"), "", "", "", D(taken), D(left) };
            return s;
        }

        /// <summary>The instalments due soon or overdue.</summary>
        public static TaxSection DueSection(List<InsDueRow> rows, Func<string, string> w, Func<DateTime, string> d)
        {
            TaxSection s = new TaxSection
            {
                Key = "due", Title = w("ins_due_list"),
                Columns = new[] { w("ins_customer"), w("ins_phone"), w("ins_receipt"), w("ins_no"), w("ins_due"), w("ins_left"), w("ins_state") }
            };
            long left = 0;
            if (rows != null)
                foreach (InsDueRow r in rows)
                {
                    s.Rows.Add(new object[] { r.Name, r.Phone, r.Receipt, r.Item.Item.No, d(r.Item.Item.DueDate), D(r.Left), State(r.Item, w) });
                    // Makes the overdue instalment just added bold, using its row index.
                    if (r.Item.State == "overdue") s.BoldRows.Add(s.Rows.Count - 1);
                    left += r.Left;
                }
            s.TotalRow = new object[] { w("ins_total"), "", "", "", "", D(left), "" };
            return s;
        }
    }
}
