using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The Jobs desk: taking work in, moving it along, deciding the price, taking
    /// the rest, and handing it back.
    /// </summary>
    public static class JobDesk
    {
        /// <summary>Jobs are on: the owner's switch, on a main till that is not in cloud mode.</summary>
        public static bool On { get { return !Store.CloudMode && !TillLink.IsSecondary && Store.Feature("feat_jobs"); } }

        /// <summary>The jobs file in a data folder.</summary>
        public static string FilePath(string dir) { return Path.Combine(dir, "jobs.tsv"); }
        /// <summary>Where this branch's numbers are counted.</summary>
        public static string NumbersDir(string dir) { return Path.Combine(dir, "jobs"); }

        /// <summary>The setup as the owner chose it.</summary>
        public static JobSettings Setup { get { return JobSettings.Read(k => Store.Settings.Get(k)); } }
        public static Func<string, string> Words { get { return k => L.T(k); } }

        /// <summary>The VAT rate jobs are priced with - the same one sales use.</summary>
        public static decimal Vat { get { decimal r = Store.VatPercent(); return r > 0 && r < 100 ? r : 0; } }
        public static bool VatAdded { get { return Vat > 0 && Store.VatAdded(); } }

        /// <summary>Dates as this country reads them.</summary>
        public static Func<DateTime, string> DateText { get { return d => Fmt.Date(d); } }

        // ---- the whole book ------------------------------------------------

        /// <summary>The whole jobs file, parsed.</summary>
        public static JobBook Load() { return Load(Store.DataDir); }
        public static JobBook Load(string dir)
        {
            string file = FilePath(dir);
            // No file yet means an empty book, not an error.
            if (!File.Exists(file)) return new JobBook();
            return JobFile.Parse(DurableFiles.ReadAllLinesShared(file));
        }

        // ---- saving ---------------------------------------------------------

        private static void Append(string line)
        {
            // The folder is created on every append so a first save works in a fresh data folder.
            Directory.CreateDirectory(Store.DataDir);
            DurableFiles.Append(FilePath(Store.DataDir), line);
        }

        public static void Save(Job j) { Append(JobFile.JobLine(j)); }

        /// <summary>The balance left for the job's attached deposit, looked up in
        /// <paramref name="states"/> by its id. A deposit that is not found or has
        /// nothing left gives back zero.</summary>
        public static Func<Job, long> DepositLeft(List<DepositState> states)
        {
            return j =>
            {
                // A job without a deposit id, or a null job, has nothing left.
                if (j == null || j.DepId.Length == 0) return 0;
                DepositState d = Deposits.Find(states, j.DepId);
                // An overdrawn deposit is shown as zero left.
                return d == null ? 0 : Math.Max(0L, d.Left);
            };
        }

        public static JobState StateOf(JobBook b, Job j)
        {
            return b.State(j, Vat, VatAdded, DepositLeft(Deposits.States(InsDesk.DepositEvents())));
        }

        public static List<JobState> States(JobBook b)
        {
            return b.States(Vat, VatAdded, DepositLeft(Deposits.States(InsDesk.DepositEvents())));
        }

        /// <summary>Takes the next job number from this branch's counter.</summary>
        public static string NextNumber(JobBook b, out long seq)
        {
            string dir = NumbersDir(Store.DataDir);
            Directory.CreateDirectory(dir);
            // The counter is seeded from the highest "J" number already in the book, so numbers
            // keep climbing even if the counter folder is lost.
            TillSeries counter = TillSeries.Load(dir, "J", 4, b.HighestSeq("J"), msg => Store.Log(msg));
            counter.Next(out seq);
            return JobNumbers.Format("J", seq);
        }

        // ---- a fresh job from the cart ------------------------------------

        /// <summary>The lines a cart becomes. A product without a price is the labour.
        /// The express price is worked out from the list price and the shop's
        /// percentage, for a line still at its list price.</summary>
        public static List<JobLine> LinesOf(IEnumerable<SaleLine> cart, bool express, int expressPct)
        {
            return LinesOf(cart, express, expressPct, "laundry");
        }
        /// <summary>As above - and for the repair template every other line is a part.</summary>
        public static List<JobLine> LinesOf(IEnumerable<SaleLine> cart, bool express, int expressPct,
            string template)
        {
            var lines = new List<JobLine>();
            if (cart == null) return lines;
            foreach (SaleLine l in cart)
            {
                // Lines with no product or a quantity of zero or less are dropped, not rejected.
                if (l == null || l.Qty <= 0 || Fmt.IsBlank(l.ProductId)) continue;
                Product p = Store.FindById(l.ProductId);
                // the shop's list price, and the line's own price less its share of the discount
                long list = p != null ? Money.ToMinor(p.SellPrice) : Money.ToMinor(l.Price);
                decimal qty = l.Qty;
                // The discount is spread per unit. For example, a price of 10.00, a quantity of 2
                // and a discount of 3.00 give back 1.50 a unit, so the price is 8.50.
                decimal back = qty != 0 ? l.Discount / qty : 0m;
                // A discount larger than the price gives a price of zero, never a negative one.
                long price = Math.Max(0, Money.ToMinor(l.Price - back));
                {
                var ln = new JobLine
                {
                    Pid = l.ProductId, Name = Job.Cut(l.Name, 120), Cat = Job.Cut(l.Category, 60),
                    Qty = Money.ToThousandths(l.Qty),
                    Price = price,
                    ListPrice = list, Express = express
                };
                // a product without a price is labour
                if (p != null && p.Price == 0m) ln.Kind = "labour";
                else if (template == "repair") ln.Kind = "part";
                // The express price only replaces a price that is still the list price, so a
                // discounted or hand-set price is kept.
                if (express && ln.Price == list) ln.Price = JobMath.ExpressPrice(list, expressPct);
                lines.Add(ln);
                }
            }
            return lines;
        }

        /// <summary>An empty draft for the chosen template.</summary>
        public static Job New(JobSettings s)
        {
            // The token and branch start empty. Only repair jobs carry warranty days.
            var j = new Job { Id = Ids.New(), Token = "", Template = s.Code, Branch = "", Dev = "desktop" };
            if (j.Template == "repair") j.WarrantyDays = s.WarrantyDays;
            return j;
        }

        /// <summary>Takes the job in: numbers it, walks it to "received", takes the
        /// deposit if there is one.</summary>
        public static Job Take(Job j, Customer c, long deposit, string tender)
        {
            JobSettings setup = Setup;
            DateTimeOffset now = Host.Clock.NowOffset;

            // No PIN is kept on the ticket.
            j.Fields.Remove("passcode");
            if (c != null)
            {
                j.Customer = c.Id;
                // The customer's name and phone only fill blanks; anything already typed on the
                // job is kept.
                if (Fmt.IsBlank(j.Name)) j.Name = c.Name;
                if (Fmt.IsBlank(j.Phone)) j.Phone = c.Phone ?? "";
            }
            j.At = Stamps.Iso(now);
            j.By = Session.Name;
            j.StatusAt = j.At;
            j.Status = "received";
            j.History.Clear();
            j.History.Add(new JobEvent { Status = "received", At = j.At, By = Session.Name });

            string blocked = JobRules.Check(j, setup);
            // The rules are checked before a number is taken, so a blocked job never uses up a
            // number from the branch counter.
            if (blocked.Length > 0) throw new InvalidOperationException(L.T(blocked));

            long total = JobMath.TotalOf(j, Vat, VatAdded);
            if (deposit > 0)
            {
                // A deposit needs a customer to be held against; a walk-in job can only be taken
                // with no deposit.
                if (c == null) throw new InvalidOperationException(L.T("ins_err_customer"));
                j.Deposit = deposit;
                string dep = JobRules.CheckDeposit(j, total);
                if (dep.Length > 0) throw new InvalidOperationException(L.T(dep));
            }
            else j.Deposit = 0;

            // an estimate holds the job at the approval stage when the flow has one
            if (j.Estimate > 0)
            {
                j.Approval = "pending";
                if (setup.Flow.Contains("approval"))
                {
                    j.Status = "approval";
                    j.History.Add(new JobEvent { Status = "approval", At = j.At, By = Session.Name });
                }
            }

            // The number comes only after every check has passed. The deposit is taken after
            // numbering because its note carries the job number.
            JobBook book = Load();
            long seq;
            j.Number = NextNumber(book, out seq);
            j.Series = "J"; j.Seq = seq;
            // Piece numbers run on across lines rather than restarting. For example, lines of 2
            // and 3 pieces give pieces 1 to 5. No job gets more than 500 pieces in all.
            int piece = 0;
            foreach (JobLine l in j.Lines)
            {
                l.Pieces.Clear();
                for (int i = 0; i < l.PieceCount && piece < 500; i++)
                    l.Pieces.Add(JobNumbers.Piece(j.Number, ++piece));
            }
            // The deposit's id and tender are set on the job before it is saved, so the saved line
            // links back to the deposit.
            if (deposit > 0)
            {
                InsDeposit d = InsDesk.TakeDeposit(c, deposit, tender, j.Number, L.T("job_no") + " " + j.Number);
                j.DepId = d.Id; j.DepTender = d.Tender;
            }
            Save(j);
            Store.Log("jobs: job " + j.Number + " taken (" + j.Template + ", " + j.Lines.Count.ToString(Fmt.Inv) +
                " lines" + (deposit > 0 ? ", deposit " + Money.FromMinor(deposit).ToString("0.00", Fmt.Inv) : "") +
                ") by " + Session.Name);
            return j;
        }

        // ---- walking the line ---------------------------------------------

        /// <summary>Moves a job to the stage asked.</summary>
        public static string Move(string id, string to, string rack)
        {
            JobBook book = Load();
            Job j = book.Find(id);
            if (j == null) return "job_err_not_found";
            string err = JobRules.CanMove(StateOf(book, j), to, Setup);
            if (err.Length > 0) return err;
            JobRules.Move(j, to, Host.Clock.NowOffset, Session.Name, rack, "");
            Save(j);
            Store.Log("jobs: job " + j.Shown + " → " + to + " by " + Session.Name);
            return "";
        }

        /// <summary>What the "next" button does: the next stage in flow, skipping
        /// the approval stage when there is no estimate.</summary>
        public static string NextStep(Job j, JobSettings s)
        {
            List<string> flow = s.Flow;
            int i = flow.IndexOf(j.Status);
            // A declined repair goes straight to "ready" wherever it is in the flow.
            if (j.Template == "repair" && j.Approval == "no")
                return "ready"; // declined: the repair work is out
            // If the current stage is not in the flow, the index is -1 and this starts from the
            // first stage.
            for (int n = i + 1; n < flow.Count; n++)
            {
                // The approval stage is skipped when there is no estimate. An empty result means
                // there is no next stage.
                if (flow[n] == "approval" && j.Estimate <= 0) continue;
                return flow[n];
            }
            return "";
        }

        // ---- the estimate and the customer's yes or no --------------------

        public static string Estimate(string id, long amount)
        {
            JobBook book = Load();
            Job j = book.Find(id);
            if (j == null) return "job_err_not_found";
            string err = JobRules.Estimate(j, amount, Host.Clock.NowOffset, Session.Name, Setup);
            if (err.Length > 0) return err;
            Save(j);
            Store.Log("jobs: job " + j.Shown + " estimate " + Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " by " + Session.Name);
            return "";
        }

        public static string Approve(string id, bool yes, string how)
        {
            JobBook book = Load();
            Job j = book.Find(id);
            if (j == null) return "job_err_not_found";
            string err = JobRules.Approve(j, yes, Host.Clock.NowOffset, Session.Name, how, Setup);
            if (err.Length > 0) return err;
            Save(j);
            Store.Log("jobs: job " + j.Shown + " estimate " + (yes ? "approved" : "declined") + " by " + Session.Name);
            return "";
        }

        // ---- cancel ---------------------------------------------------------

        /// <summary>Cancels the job; <paramref name="refund"/> (the part of a deposit
        /// being paid back) is given out first and only then is the job walked.</summary>
        public static string Cancel(string id, string why, long refund, string tender)
        {
            JobBook book = Load();
            Job j = book.Find(id);
            if (j == null) return "job_err_not_found";
            if (j.Closed) return "job_err_closed";
            JobState st = StateOf(book, j);
            // The refund is paid before the job is cancelled. If the amount is more than the
            // deposit left, nothing is paid and the job stays open.
            if (refund > 0)
            {
                // The deposit left is taken from the same state the job is judged by, and it is
                // never below zero.
                if (refund > st.DepositLeft) return "job_err_deposit";
                InsDesk.RefundDeposit(j.DepId, refund, tender, L.T("job_no") + " " + j.Shown);
            }
            JobRules.Cancel(j, Host.Clock.NowOffset, Session.Name, why);
            Save(j);
            Store.Log("jobs: job " + j.Shown + " cancelled by " + Session.Name +
                (refund > 0 ? ", deposit paid back " + Money.FromMinor(refund).ToString("0.00", Fmt.Inv) : ""));
            return "";
        }

        /// <summary>The last of a deposit paid back while the job stays open, logged
        /// with the job's number on it.</summary>
        public static void PayBackRest(Job j, long amount, string tender)
        {
            InsDesk.RefundDeposit(j.DepId, amount, tender, L.T("job_no") + " " + j.Shown);
            Store.Log("jobs: job " + j.Shown + " rest of the deposit paid back " + Money.FromMinor(amount).ToString("0.00", Fmt.Inv) + " by " + Session.Name);
        }

        /// <summary>Records a change to the job itself (not its stage) under a new revision.</summary>
        public static void Change(Job j)
        {
            // The revision is raised before saving so the new line marks a newer change.
            j.Rev++;
            Save(j);
            Store.Log("jobs: job " + j.Shown + " changed by " + Session.Name);
        }

        /// <summary>Notes that the customer was told that the job is ready, stamped
        /// with the channel and the time.</summary>
        public static void Notified(Job j, string channel)
        {
            // Stamped on the record as saved in the book, falling back to the copy in hand.
            Job fresh = Load().Find(j.Id) ?? j;
            // The log of notices is capped at 50 entries. The revision is still bumped even when
            // the cap is reached.
            if (fresh.Notified.Count < 50)
                fresh.Notified.Add(channel + "@" + Stamps.Iso(Host.Clock.NowOffset));
            fresh.Rev++;
            Save(fresh);
        }

        // ---- collecting: one receipt -------------------------------------

        /// <summary>The sale a payment plan becomes: the plan's lines with the
        /// product's cost and unit copied so the margin is real, with the shop's VAT
        /// and the job's customer.</summary>
        public static Sale SaleOf(JobState st, JobCollectPlan p)
        {
            var s = new Sale();
            s.Time = Host.Clock.Now;
            s.VatPercent = Vat;
            s.VatAdded = VatAdded;
            s.CustomerId = st.Job.Customer;
            s.CustomerName = st.Job.Name;
            foreach (SaleLine l in p.Sale.Lines)
            {
                Product pr = Store.FindById(l.ProductId);
                var line = new SaleLine
                    { ProductId = l.ProductId, Name = l.Name, Category = l.Category, Qty = l.Qty, Price = l.Price, Cook = false };
                if (pr != null)
                {
                    // The product's cost and unit come from the current product record, not from
                    // the plan.
                    line.Cost = pr.Cost; line.Unit = pr.Unit ?? "";
                    if (Fmt.IsBlank(line.Category)) line.Category = pr.Category;
                }
                s.Lines.Add(line);
            }
            return s;
        }

        /// <summary>The sale's deposit part, as the shared sale payment
        /// <see cref="InsDesk.SaleMoney"/> takes it (what the customer still pays on top
        /// of the deposit). Null when there is nothing to take.</summary>
        public static InsDesk.SaleAsk DepositAsk(JobState st, JobCollectPlan p, string tender)
        {
            // No deposit is used, so there is no deposit part and the sale is paid as usual.
            if (p.DepositUse <= 0) return null;
            // Any tender other than "CARD" is recorded as cash.
            var ask = new InsAsk { PlanId = Ids.New(), Token = "pending", Down = p.Pay, DownTender = tender == "CARD" ? "CARD" : "CASH", Count = 0 };
            ask.Deposits.Add(new KeyValuePair<string, long>(st.Job.DepId, p.DepositUse));
            return new InsDesk.SaleAsk { Ask = ask, Total = p.Total };
        }

        /// <summary>Notes what the receipt held on the job, so "pick parts" only offers
        /// what was not taken yet. <paramref name="s"/> is the finished sale - its
        /// receipt number is the key a refund will be looked up by.</summary>
        public static void Collected(string jobId, Sale s, JobCollectPlan p)
        {
            JobBook book = Load();
            Job j = book.Find(jobId);
            // A sale without a positive receipt number cannot be looked up later, so it is not
            // recorded.
            if (j == null || s == null || s.ReceiptNo <= 0) return;
            var c = new JobCollection
            {
                Receipt = s.ReceiptNo.ToString(Fmt.Inv), Key = JobFile.KeyOf(s.ReceiptNo),
                At = Stamps.Iso(Host.Clock.NowOffset), By = Session.Name,
                Total = p.Total, Deposit = p.DepositUse
            };
            // The picks are copied into the collection line by line, so a later change to the plan
            // does not alter it.
            foreach (var kv in p.Picks) c.Lines[kv.Key] = kv.Value;
            // A retry of the same sale must not collect twice in the job's own
            // history, whatever else is written between.
            foreach (JobCollection old in book.CollectionsOf(j.Id))
                if (old.Key == c.Key) return;
            Append(JobFile.CollectionLine(j.Id, c));
            // close the job once there is nothing left to collect
            JobBook fresh = Load();
            JobState st = StateOf(fresh, fresh.Find(j.Id));
            Job live = st.Job;
            // The stage change is made on the freshly read job, not the older copy, and only when
            // the job is not already collected.
            if (st.AllCollected && live.Status != "collected")
            {
                JobRules.AfterCollect(live, st, Host.Clock.NowOffset, Session.Name);
                Save(live);
            }
            Store.Log("jobs: job " + j.Shown + " collected on receipt " + c.Receipt + " (" + Money.FromMinor(p.Total).ToString("0.00", Fmt.Inv) + ", deposit " + Money.FromMinor(p.DepositUse).ToString("0.00", Fmt.Inv) + ") by " + Session.Name);
        }

        /// <summary>"There is nothing to pay" - a job that owes nothing and holds no
        /// deposit goes straight to "collected".</summary>
        public static string HandOver(string id)
        {
            JobBook book = Load();
            Job j = book.Find(id);
            if (j == null) return "job_err_not_found";
            if (j.Closed) return "job_err_closed";
            JobState st = StateOf(book, j);
            // Handing over is only allowed when nothing is owed and no deposit is left over.
            // Otherwise the money has to go through collecting or a refund.
            if (st.LeftTotal > 0 || st.DepositLeft > 0) return "job_err_paid";
            JobRules.Move(j, "collected", Host.Clock.NowOffset, Session.Name, null, "");
            Save(j);
            Store.Log("jobs: job " + j.Shown + " handed over (nothing to pay) by " + Session.Name);
            return "";
        }

        /// <summary>A receipt came off: the job's pieces are back with it, a deposit
        /// the receipt used is given back, and a collected job returns to "ready".</summary>
        public static void OnVoid(Sale original)
        {
            // Cloud mode does nothing here, matching On, which keeps jobs off in cloud mode.
            if (original == null || original.ReceiptNo <= 0 || Store.CloudMode) return;
            if (!File.Exists(FilePath(Store.DataDir))) return;
            JobCollection col;
            Job j = Load().CollectedBy(original.ReceiptNo.ToString(Fmt.Inv), out col);
            if (j == null) return;
            // The void is written first, so the pieces count as back with the job even if giving
            // back the deposit fails below.
            Append(JobFile.VoidLine(j.Id, col.Receipt, Stamps.Iso(Host.Clock.NowOffset), Session.Name));
            long take = 0;
            // A failure to give back the deposit is logged but does not stop the job returning to
            // "ready".
            if (col.Deposit > 0)
                try { take = InsDesk.GiveBackUses(original); }
                catch (Exception ex) { Store.Log(ex); }
            // Only a job that reached "collected" is walked back. A part-collected job keeps its
            // stage and only gets its pieces back.
            if (j.Status == "collected")
            {
                JobRules.Move(j, "ready", Host.Clock.NowOffset, Session.Name, null, L.T("job_void"));
                Save(j);
            }
            Store.Log("jobs: receipt " + col.Receipt + " voided - job " + j.Shown + " has its pieces back" +
                (take > 0 ? " and its deposit " + Money.FromMinor(take).ToString("0.00", Fmt.Inv) : ""));
        }

        // ---- the customer's measurements ------------------------------------

        /// <summary>Keeps the measurements, against the customer, with who took them
        /// and when - rows appended to the same file.</summary>
        public static void SaveMeasures(string customerId, MeasureSet m)
        {
            if (Fmt.IsBlank(customerId) || m == null) return;
            if (m.Id.Length == 0) m.Id = Ids.New();
            m.At = Stamps.Iso(Host.Clock.NowOffset);
            m.By = Session.Name;
            Append(JobFile.MeasureLine(customerId, m));
        }

        // ---- tickets, tags, text and WhatsApp -------------------------------

        /// <summary>The shop's name and header as the job ticket carries them.</summary>
        public static JobTicketShop Shop()
        {
            var sh = new JobTicketShop
            {
                Name = Store.Settings.Get("shop_name"),
                Currency = Store.Settings.Get("currency"),
                DateFormat = Host.Country.DateFormat,
                Rtl = L.IsRtl,
                Country = Host.Country,
                TrackUrl = null
            };
            // Carriage returns are removed so Windows line ends split cleanly. Blank header lines
            // are dropped and the rest are trimmed.
            foreach (string raw in (Store.Settings.Get("receipt_header") ?? "").Replace("\r", "").Split('\n'))
                if (raw.Trim().Length > 0) sh.Header.Add(raw.Trim());
            return sh;
        }

        public static ReceiptModel Ticket(JobState st, bool shopCopy)
        {
            return JobText.Ticket(st, Setup, Shop(), Words, shopCopy);
        }

        public static void PrintTicket(IWin32Window owner, JobState st, bool shopCopy)
        {
            // Print failures are logged and shown to the user, never thrown to the caller.
            try { Receipt.PrintModel(Ticket(st, shopCopy), (shopCopy ? "Job copy " : "Job ") + st.Job.Shown, 1); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, L.T("print_error", ex.Message), ex); }
        }

        /// <summary>One tag per piece - the piece number, the customer's first name,
        /// the line's name and note, and the piece number as the code.</summary>
        public static List<Labels.LabelText> Tags(JobState st)
        {
            var tags = new List<Labels.LabelText>();
            Job j = st.Job;
            foreach (JobLine l in j.Lines)
                foreach (string piece in l.Pieces)
                    tags.Add(new Labels.LabelText
                    {
                        Name = piece + "  " + j.FirstName,
                        Line2 = l.Name + (l.Tags.Count > 0 ? " · " + JobText.LineNote(l, Words) : ""),
                        Code = piece
                    });
            return tags;
        }

        public static void PrintTags(IWin32Window owner, JobState st)
        {
            List<Labels.LabelText> tags = Tags(st);
            // A job with no pieces prints nothing and tells the user instead.
            if (tags.Count == 0) { BigMsg.Info(owner, L.T("job_dk_no_tags")); return; }
            try { Labels.PrintTexts(tags, LabelSize.Current(), "Job tags " + st.Job.Shown); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, L.T("print_error", ex.Message), ex); }
        }

        /// <summary>The ready message as a WhatsApp link carrying the customer's
        /// phone and the text.</summary>
        public static string WhatsAppLink(JobState st)
        {
            string text = JobText.ReadyMessage(st, Store.Settings.Get("shop_name"), null, Words);
            return JobText.WhatsAppLink(st.Job.Phone, text, Host.Country);
        }

        /// <summary>Opens a link out of the app - false when there is nothing to open
        /// or it could not be opened.</summary>
        public static bool OpenLink(IWin32Window owner, string url)
        {
            if (Fmt.IsBlank(url)) return false;
            // Under the test harness the link counts as opened without starting a browser.
            if (HarnessGuard.Active) return true;
            // Process.Start opens the link with the system's default handler. A failure is shown
            // and returns false.
            try { Process.Start(url); return true; }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); return false; }
        }

        // ---- reports ------------------------------------------------------------

        public static JobReport Report(JobBook b, DateTime from, DateTime to)
        {
            return JobReport.Of(States(b), from, to, Host.Clock.NowOffset);
        }

        /// <summary>The people jobs can be put against: the active staff when the
        /// staff desk is on, otherwise the till's users.</summary>
        public static List<KeyValuePair<string, string>> People()
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                if (StaffDesk.On)
                {
                    foreach (StaffMember m in StaffDesk.Load())
                        if (m.Active) list.Add(new KeyValuePair<string, string>(m.Id, m.Name));
                }
                else
                {
                    // User ids get a "u:" prefix so they cannot clash with staff ids in the same
                    // list.
                    foreach (User u in Store.Users)
                        list.Add(new KeyValuePair<string, string>("u:" + u.Id, u.Name));
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            return list;
        }

        // ---- formatting ----------------------------------------------------------

        public static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }
        public static string MC(long minor) { return Fmt.MoneyCur(Money.FromMinor(minor)); }
        public static string Q(long thousandths) { return JobText.Q(thousandths); }

        public static string When(DateTimeOffset m)
        {
            // The minimum value means no time, and shows as empty. The hour is written with the
            // invariant culture so it is always 24-hour digits.
            return m == DateTimeOffset.MinValue ? "" : Fmt.Date(m.DateTime) + " " + m.DateTime.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public static string When(DateTime d)
        {
            return d == DateTime.MinValue ? "" : Fmt.Date(d) + " " + d.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public static readonly string[] Files = { "jobs.tsv" };
    }
}
