/*
 * Turns a job and the money figures of its JobState into what the desk prints and sends: a
 * ReceiptModel ticket, a ready message with an optional WhatsApp link, and TaxSection tables for
 * the report, the job list and uncollected jobs. Totals, deposits, balances and waiting days are
 * not worked out here; they are read from JobState and JobRules. Every label goes through the
 * caller's words lookup, and list keys go through JobSettings.Word, so a key with no text is shown
 * as the key itself. Money is kept in minor units and quantities in thousandths until they are
 * formatted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The order desk's words on paper and in messages: the job ticket (the customer's and the
    /// shop's copy), the note a line carries, the template's fields as label/value pairs, the
    /// "ready" message and its WhatsApp link, and the report, list and uncollected sections the
    /// desk prints and exports. Every text goes through <c>words</c> (a text key in, the text out).
    /// </summary>
    public static class JobText
    {
        /// <summary>The template fields in the order they are shown, and the text prefix their
        /// keyed values are named with ("" for free text).</summary>
        static readonly string[][] FieldOrder =
        {
            new[] { "device", "" }, new[] { "brand", "" }, new[] { "model", "" }, new[] { "serial", "" },
            new[] { "fault", "" }, new[] { "condition", "job_tag_" }, new[] { "accessories", "job_acc_" },
            new[] { "garment", "job_g_" }, new[] { "fabric", "job_fabric_" }, new[] { "fitting", "" },
            new[] { "measures", "" }, new[] { "mset", "" }, new[] { "style", "" },
        };

        /// <summary>A quantity in thousandths as written ("2", "1.5").</summary>
        public static string Q(long thousandths) { return Fmt.Qty(Money.FromThousandths(thousandths)); }

        /// <summary>
        /// Formats minor units with Fmt.Money and no currency code; Ticket wraps this in its own
        /// money formatter to add the shop's currency.
        /// </summary>
        static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        /// <summary>The template's name (job_tpl_&lt;code&gt;).</summary>
        public static string TemplateName(string code, Func<string, string> words)
        {
            // With no text for job_tpl_<code>, the template code itself comes back.
            return JobSettings.Word("job_tpl_", code, words);
        }

        /// <summary>A line's tags and note on one line: "Stain, Torn — no starch"; "" for none.</summary>
        public static string LineNote(JobLine l, Func<string, string> words)
        {
            // A null line gives "" so callers can always use the result as a description.
            if (l == null) return "";
            var tags = new List<string>();
            // Blank tags are skipped; each other tag is shown through job_tag_<tag>, falling back
            // to the raw tag.
            foreach (string t in l.Tags) if (!string.IsNullOrEmpty(t)) tags.Add(JobSettings.Word("job_tag_", t, words));
            string note = (l.Note ?? "").Trim();
            string s = string.Join(", ", tags.ToArray());
            // The note follows the tags after a dash, or stands alone when there are no tags; for
            // example tags "stain" and "torn" with the note "no starch" give "Stain, Torn — no
            // starch" when those tag texts exist.
            if (note.Length > 0) s = s.Length > 0 ? s + " — " + note : note;
            return s;
        }

        /// <summary>The template's fields as {label, value} pairs, in a fixed order; with
        /// <paramref name="all"/> false the shop's own notes (the measurement set's name and fields
        /// the desk does not know) are left out.</summary>
        public static List<string[]> Details(Job j, Func<string, string> words, bool all)
        {
            var list = new List<string[]>();
            if (j == null) return list;
            // Every key in FieldOrder is recorded here even when the job leaves it blank, so the
            // second loop below never lists a known field again as an unknown one.
            var done = new HashSet<string>(StringComparer.Ordinal);
            foreach (string[] f in FieldOrder)
            {
                string key = f[0], prefix = f[1], v;
                done.Add(key);
                if (!j.Fields.TryGetValue(key, out v) || Fmt.IsBlank(v)) continue;
                // The measurement set's name only shows when all is true.
                if (key == "mset" && !all) continue;
                if (prefix.Length > 0)
                {
                    var parts = new List<string>();
                    // Keyed values hold several keys joined by '|'; empty pieces are dropped and
                    // each key gets its own text, so condition "stain|torn" becomes "Stain, Torn".
                    foreach (string k in v.Split('|')) if (k.Length > 0) parts.Add(JobSettings.Word(prefix, k, words));
                    v = string.Join(", ", parts.ToArray());
                }
                list.Add(new[] { JobSettings.Word("job_f_", key, words), v });
            }
            // Fields outside FieldOrder are added after the known ones, in the dictionary's own
            // order, and only when all is true; "passcode" is never listed.
            if (all)
                foreach (var kv in j.Fields)
                    if (!done.Contains(kv.Key) && !Fmt.IsBlank(kv.Value) && kv.Key != "passcode")
                        list.Add(new[] { JobSettings.Word("job_f_", kv.Key, words), kv.Value });
            return list;
        }

        // ---- the ticket ---------------------------------------------------------------

        /// <summary>
        /// The job ticket: the shop, the job number and time, the customer, the promised time, the
        /// job's fields, its lines with their notes (and piece numbers), the total, the deposit
        /// and what is left to pay, and the terms. The shop's copy also carries the rack, the
        /// staff member and a line for the customer's signature.
        /// </summary>
        public static ReceiptModel Ticket(JobState st, JobSettings s, JobTicketShop shop, Func<string, string> words, bool shopCopy)
        {
            var m = new ReceiptModel();
            if (st == null || st.Job == null) return m;
            Job j = st.Job;
            shop = shop ?? new JobTicketShop();
            // A blank date format falls back to day/month/year, and times are always written with
            // a 24-hour HH:mm after the date.
            string dateFormat = Fmt.IsBlank(shop.DateFormat) ? "dd/MM/yyyy" : shop.DateFormat;
            Func<DateTime, string> when = d => d == DateTime.MinValue ? "" : d.ToString(dateFormat + " HH:mm", CultureInfo.InvariantCulture);
            string cur = (shop.Currency ?? "").Trim();
            // Money on the ticket gets the currency code after the amount only when the shop has
            // one, for example "12.50 EUR".
            Func<long, string> money = v => M(v) + (cur.Length > 0 ? " " + cur : "");

            m.Rtl = shop.Rtl;
            // The logo and the shop's header lines appear only on the customer's copy; the shop's
            // copy has its own title instead of the template's name.
            m.Header.Logo = !shopCopy;
            m.Header.Shop = shop.Name ?? "";
            if (!shopCopy) m.Header.Lines.AddRange(shop.Header);
            m.Header.Title = shopCopy ? words("job_t_shop_copy") : words("job_t_title") + " · " + TemplateName(j.Template, words);

            m.Meta.Add(ReceiptRow.Pair("number", words("job_no"), j.Shown).LeftToRight());
            DateTimeOffset at = j.Moment;
            // A job with no intake moment gets an empty time value instead of a formatted
            // MinValue.
            m.Meta.Add(ReceiptRow.Pair("time", "", at == DateTimeOffset.MinValue ? "" : when(Stamps.Local(at))).LeftToRight());
            m.Meta.Add(ReceiptRow.Pair("customer", words("job_customer"), j.Name ?? ""));
            if (!Fmt.IsBlank(j.Phone)) m.Meta.Add(ReceiptRow.Pair("phone", words("job_phone"), j.Phone).LeftToRight());
            if (j.DueTime != DateTime.MinValue) m.Meta.Add(ReceiptRow.Pair("due", words("job_dk_due_time"), when(j.DueTime)).LeftToRight());
            // A priority row is added only for a non-blank priority other than "normal", labelled
            // through job_prio_<priority>.
            if (j.Priority != "normal" && !Fmt.IsBlank(j.Priority))
                m.Meta.Add(ReceiptRow.Pair("priority", words("job_priority"), words("job_prio_" + j.Priority)));
            if (j.Express)
                m.Meta.Add(ReceiptRow.Pair("express", words("job_express"), "+" + j.ExpressPct.ToString(CultureInfo.InvariantCulture) + "%"));
            if (shopCopy)
            {
                if (!Fmt.IsBlank(j.StaffName)) m.Meta.Add(ReceiptRow.Pair("staff", words("job_staff"), j.StaffName));
                if (!Fmt.IsBlank(j.Rack)) m.Meta.Add(ReceiptRow.Pair("rack", words("job_rack"), j.Rack));
            }
            // The shop's copy passes all as true, so only it carries the measurement set's name
            // and the fields the desk does not know.
            foreach (string[] d in Details(j, words, shopCopy)) m.Meta.Add(ReceiptRow.Pair("field", d[0], d[1]));
            if (j.Estimate > 0)
                m.Meta.Add(ReceiptRow.Pair("estimate", words("job_estimate"), money(j.Estimate) + " · "
                    + words(j.Approval == "yes" ? "job_approval_yes" : j.Approval == "no" ? "job_approval_no" : "job_approval_pending")));
            if (j.WarrantyDays > 0)
                m.Meta.Add(ReceiptRow.Pair("warranty", words("job_warranty"),
                    string.Format(CultureInfo.InvariantCulture, words("job_days_n"), j.WarrantyDays)));
            if (!Fmt.IsBlank(j.Note)) m.Meta.Add(ReceiptRow.Pair("note", words("job_note"), j.Note));

            m.Columns.Item = words("job_col_item");
            m.Columns.Qty = words("job_col_qty");
            m.Columns.Price = words("job_col_price");
            m.Columns.Total = words("job_col_total");
            foreach (JobLine l in j.Lines)
            {
                var it = new ReceiptItem
                {
                    Name = l.Name ?? "", Qty = Q(l.Qty), Price = M(l.Price), Total = M(l.Total),
                    Description = LineNote(l, words)
                };
                // Piece numbers are listed under a line only on the shop's copy.
                if (shopCopy && l.Pieces.Count > 0) it.Modifiers = string.Join(" ", l.Pieces.ToArray());
                m.Lines.Add(it);
            }
            // This reads the estimate's rest straight from JobMath.EstimateRest, not from
            // JobState.EstimateLeft, so the line appears even after a receipt has charged it.
            long rest = JobMath.EstimateRest(j);
            if (rest > 0)
                m.Lines.Add(new ReceiptItem { Name = words("job_estimate"), Qty = "1", Price = M(rest), Total = M(rest) });

            m.Totals.Add(ReceiptRow.Pair("total", words("job_total"), money(st.Total)).Big().LeftToRight());
            if (st.Pieces > 0)
                m.Totals.Add(ReceiptRow.Pair("pieces", words("job_pieces"), st.Pieces.ToString(CultureInfo.InvariantCulture)).LeftToRight());
            // Once the deposit is used up, DepositLeft is 0 and the job's original deposit is
            // shown instead; a 500 deposit that has been fully used still prints as 500.
            if (st.DepositLeft > 0 || j.Deposit > 0)
                m.Totals.Add(ReceiptRow.Pair("deposit", words("job_deposit_held"), money(st.DepositLeft > 0 ? st.DepositLeft : j.Deposit)).LeftToRight());
            if (st.Collected > 0)
                m.Totals.Add(ReceiptRow.Pair("collected", words("job_t_collected"), money(st.Collected)).LeftToRight());
            // Balance goes below zero when the deposit held is more than what is left, so it is
            // floored here; 300 left against a 500 deposit gives −200 and prints as 0.
            m.Totals.Add(ReceiptRow.Pair("balance", words("job_balance"), money(Math.Max(0, st.Balance))).Big().LeftToRight());

            // Terms print only on the customer's copy, one footer line per non-blank line of text.
            if (!shopCopy && s != null && !Fmt.IsBlank(s.Terms))
                foreach (string line in s.Terms.Replace("\r", "").Split('\n'))
                    if (line.Trim().Length > 0) m.Footer.Lines.Add(line.Trim());
            if (!Fmt.IsBlank(shop.TrackUrl)) m.Footer.Lines.Add(words("job_t_track") + " " + shop.TrackUrl);
            // The shop's copy ends with a signature line, the customer's copy with the
            // keep-this-ticket line.
            if (shopCopy) m.Footer.Signature = words("job_t_signature");
            else m.Footer.Lines.Add(words("job_t_keep"));
            return m;
        }

        // ---- telling the customer -----------------------------------------------------

        /// <summary>"Your job is ready" in the shop's words: the number, the shop, what is left to
        /// pay, and the tracking link when there is one.</summary>
        public static string ReadyMessage(JobState st, string shopName, string trackUrl, Func<string, string> words)
        {
            if (st == null || st.Job == null) return "";
            Job j = st.Job;
            // The shop name decides the text key: with a name job_msg_ready is used, else
            // job_msg_ready_plain; both get the first name, the job number and the shop as
            // arguments 0 to 2.
            string shop = Fmt.IsBlank(shopName) ? "" : shopName.Trim();
            var sb = new StringBuilder();
            sb.Append(F(words, shop.Length > 0 ? "job_msg_ready" : "job_msg_ready_plain", j.FirstName, j.Shown, shop));
            // The amount to pay is added only for a positive balance, so a job covered by its
            // deposit gets no payment line.
            if (st.Balance > 0) sb.Append("\n").Append(F(words, "job_msg_to_pay", Fmt.MoneyCur(Money.FromMinor(st.Balance))));
            if (!Fmt.IsBlank(trackUrl)) sb.Append("\n").Append(trackUrl.Trim());
            sb.Append("\n").Append(words("job_msg_thanks"));
            return sb.ToString();
        }

        /// <summary>A wa.me link to the phone (read in the shop's country) with the text filled in;
        /// "" when the phone is not a number WhatsApp can use.</summary>
        public static string WhatsAppLink(string phone, string text, CountryProfile country)
        {
            string raw = (phone ?? "").Trim();
            // Everything below works on the digits alone; a phone with no digits gives no link.
            string d = PhoneRules.Digits(raw);
            if (d.Length == 0) return "";
            string intl;
            // A leading "+" or "00" already marks an international number, so the digits are used
            // as they are, less the "00".
            if (raw.StartsWith("+", StringComparison.Ordinal)) intl = d;
            else if (d.StartsWith("00", StringComparison.Ordinal)) intl = d.Substring(2);
            else if (country != null && !Fmt.IsBlank(country.DialCode))
            {
                string dial = country.DialCode;
                // A number that already begins with the dial code and has exactly that many extra
                // national digits is kept as it is; with dial code "33" and 9 national digits,
                // "33612345678" stays.
                if (d.StartsWith(dial, StringComparison.Ordinal) && d.Length == dial.Length + country.NationalDigits) intl = d;
                else if (d.StartsWith("0", StringComparison.Ordinal)) intl = dial + d.TrimStart('0');
                else if (d.Length == country.NationalDigits) intl = dial + d;
                else intl = d;
            }
            else intl = PhoneRules.International(raw);
            // Fewer than eight digits is treated as no usable number, and the text is escaped with
            // Uri.EscapeDataString before it goes into the query.
            if (intl.Length < 8) return "";
            return "https://wa.me/" + intl + "?text=" + Uri.EscapeDataString(text ?? "");
        }

        // ---- the desk's paper -----------------------------------------------------------

        /// <summary>The period report: a summary, the staff and the open jobs by step.</summary>
        public static List<TaxSection> ReportSections(JobReport r, Func<string, string> words, DateTime from, DateTime to, Func<DateTime, string> date)
        {
            var list = new List<TaxSection>();
            // A Pairs section holds label and value rows with no column headings.
            var sum = new TaxSection { Key = "summary", Title = words("job_r_summary"), Pairs = true, Columns = new string[0] };
            sum.Rows.Add(new object[] { words("job_r_period"), date(from.Date) + " – " + date(to.Date) });
            // Counts and their money are joined into one text cell, such as "12 · 340.00", while
            // pure money rows carry a decimal value for the export to format.
            sum.Rows.Add(new object[] { words("job_r_taken"), r.Taken.ToString(CultureInfo.InvariantCulture) + " · " + M(r.TakenValue) });
            sum.Rows.Add(new object[] { words("job_r_deposits_taken"), Money.FromMinor(r.DepositsTaken) });
            sum.Rows.Add(new object[] { words("job_r_receipts"), r.Receipts.ToString(CultureInfo.InvariantCulture) + " · " + M(r.CollectedValue) });
            sum.Rows.Add(new object[] { words("job_r_deposit_used"), Money.FromMinor(r.DepositUsed) });
            // The voided row appears only when some receipt was voided, and the average row only
            // when AverageDays is zero or more.
            if (r.Voided > 0) sum.Rows.Add(new object[] { words("job_r_voided"), r.Voided.ToString(CultureInfo.InvariantCulture) });
            sum.Rows.Add(new object[] { words("job_r_finished"), r.Finished.ToString(CultureInfo.InvariantCulture) });
            sum.Rows.Add(new object[] { words("job_r_cancelled"), r.Cancelled.ToString(CultureInfo.InvariantCulture) });
            if (r.AverageDays >= 0)
                sum.Rows.Add(new object[] { words("job_r_avg_days"), r.AverageDays.ToString("0.0", CultureInfo.InvariantCulture) });
            list.Add(sum);

            var now = new TaxSection { Key = "now", Title = words("job_r_now"), Pairs = true, Columns = new string[0] };
            now.Rows.Add(new object[] { words("job_r_open"), r.Open.ToString(CultureInfo.InvariantCulture) + " · " + M(r.OpenValue) });
            now.Rows.Add(new object[] { words("job_f_overdue"), r.Overdue.ToString(CultureInfo.InvariantCulture) });
            now.Rows.Add(new object[] { words("job_f_waiting"), r.Waiting.ToString(CultureInfo.InvariantCulture) + " · " + M(r.WaitingValue) });
            foreach (var kv in r.ByStatus)
                now.Rows.Add(new object[] { "  " + JobSettings.Word("job_s_", kv.Key, words), kv.Value.ToString(CultureInfo.InvariantCulture) });
            list.Add(now);

            var staff = new TaxSection
            {
                Key = "staff", Title = words("job_r_staff"),
                Columns = new[] { words("job_staff"), words("job_r_taken"), words("job_r_finished"), words("job_r_collected_value") }
            };
            long val = 0; int taken = 0, fin = 0;
            foreach (JobReport.StaffRow sr in r.Staff)
            {
                // A staff row with an empty name is labelled job_staff_none.
                staff.Rows.Add(new object[] { sr.Name.Length > 0 ? sr.Name : words("job_staff_none"),
                    sr.Taken.ToString(CultureInfo.InvariantCulture), sr.Finished.ToString(CultureInfo.InvariantCulture), Money.FromMinor(sr.CollectedValue) });
                val += sr.CollectedValue; taken += sr.Taken; fin += sr.Finished;
            }
            // The total row is summed from the staff rows above, not read from the report's own
            // totals.
            staff.TotalRow = new object[] { words("job_total"), taken.ToString(CultureInfo.InvariantCulture), fin.ToString(CultureInfo.InvariantCulture), Money.FromMinor(val) };
            list.Add(staff);
            return list;
        }

        /// <summary>The ready jobs still waiting for their customers, the longest waiting first.</summary>
        public static TaxSection UncollectedSection(List<JobState> states, JobSettings s, Func<string, string> words, Func<DateTime, string> date, DateTimeOffset now)
        {
            var sec = new TaxSection
            {
                Key = "uncollected", Title = words("job_r_uncollected"),
                Columns = new[] { words("job_no"), words("job_customer"), words("job_phone"), words("job_rack"), words("job_r_days_waiting"), words("job_balance") }
            };
            var rows = new List<KeyValuePair<int, JobState>>();
            foreach (JobState st in states ?? new List<JobState>())
            {
                // WaitingDays gives −1 for anything not ready and still open, so only waiting jobs
                // get a row.
                int days = JobRules.WaitingDays(st, now);
                if (days >= 0) rows.Add(new KeyValuePair<int, JobState>(days, st));
            }
            // The longest wait comes first; equal waits are ordered by job number with an ordinal
            // compare, so waits of 5, 2 and 5 days list both fives by number and then the two.
            rows.Sort((a, b) => b.Key != a.Key ? b.Key.CompareTo(a.Key) : string.CompareOrdinal(a.Value.Job.Shown, b.Value.Job.Shown));
            long bal = 0;
            foreach (var kv in rows)
            {
                Job j = kv.Value.Job;
                sec.Rows.Add(new object[] { j.Shown, j.Name, j.Phone, j.Rack, kv.Key.ToString(CultureInfo.InvariantCulture), Money.FromMinor(kv.Value.Balance) });
                bal += kv.Value.Balance;
            }
            // The label carries the row count, and the balances are summed as they are, with no
            // floor at zero as on the ticket.
            sec.TotalRow = new object[] { words("job_total") + " (" + rows.Count.ToString(CultureInfo.InvariantCulture) + ")", "", "", "", "", Money.FromMinor(bal) };
            return sec;
        }

        /// <summary>The jobs as listed: number, customer, phone, step, promised time, staff, total,
        /// deposit held and balance.</summary>
        public static TaxSection ListSection(List<JobState> states, JobSettings s, Func<string, string> words, Func<DateTime, string> date, DateTimeOffset now)
        {
            var sec = new TaxSection
            {
                Key = "jobs", Title = words("job_list_title"),
                Columns = new[] { words("job_no"), words("job_customer"), words("job_phone"), words("job_status"), words("job_due"),
                    words("job_staff"), words("job_total"), words("job_deposit_held"), words("job_balance") }
            };
            // Now is turned into local time once, because Overdue compares it with the job's local
            // DueTime.
            DateTime nowLocal = Stamps.Local(now);
            long total = 0, dep = 0, bal = 0;
            foreach (JobState st in states ?? new List<JobState>())
            {
                Job j = st.Job;
                // Without settings the shop's own step names are not known, so the text
                // job_s_<step> is used.
                string step = s != null ? s.StatusName(j.Status, words) : JobSettings.Word("job_s_", j.Status, words);
                if (JobRules.Overdue(j, nowLocal)) step += " (" + words("job_overdue") + ")";
                DateTime due = j.DueTime;
                sec.Rows.Add(new object[] { j.Shown, j.Name, j.Phone, step,
                    due == DateTime.MinValue ? "" : date(due) + " " + due.ToString("HH:mm", CultureInfo.InvariantCulture),
                    j.StaffName, Money.FromMinor(st.Total), Money.FromMinor(st.DepositLeft), Money.FromMinor(st.Balance) });
                // The three totals add up every row, using the same figures the row shows.
                total += st.Total; dep += st.DepositLeft; bal += st.Balance;
            }
            sec.TotalRow = new object[] { words("job_total"), "", "", "", "", "", Money.FromMinor(total), Money.FromMinor(dep), Money.FromMinor(bal) };
            return sec;
        }

        /// <summary>
        /// Fills a text with arguments in the invariant culture; a text whose placeholders do not
        /// fit makes string.Format throw FormatException, and the unformatted text is given back
        /// instead of failing the whole message.
        /// </summary>
        static string F(Func<string, string> words, string key, params object[] args)
        {
            string t = words(key);
            try { return string.Format(CultureInfo.InvariantCulture, t, args); }
            catch (FormatException) { return t; }
        }
    }
}
