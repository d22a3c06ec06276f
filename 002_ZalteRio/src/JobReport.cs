using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The order desk over a period: jobs taken in and their value, receipts that collected and
    /// what they took (and of that the deposits used), jobs finished and cancelled, the average
    /// days from intake to collection, by staff member; and, as of now, the open jobs by step,
    /// the overdue ones and the ready ones still waiting. Money in minor units.
    /// </summary>
    public class JobReport
    {
        /// <summary>One staff member's line (Staff "" = nobody).</summary>
        public class StaffRow
        {
            public string Staff = "";
            public string Name = "";
            public int Taken;
            public long TakenValue;
            public int Finished;
            public long CollectedValue;
        }

        public DateTime From, To;
        public int Taken;
        public long TakenValue;
        public long DepositsTaken;
        public int Receipts;
        public long CollectedValue;
        public long DepositUsed;
        public int Voided;
        public int Finished;
        public int Cancelled;
        /// <summary>Average days from intake to collection of the jobs finished in the period; -1 when none.</summary>
        public decimal AverageDays = -1;
        public List<StaffRow> Staff = new List<StaffRow>();

        // As of now.
        public int Open;
        public long OpenValue;
        public int Overdue;
        public int Waiting;
        public long WaitingValue;
        /// <summary>Open jobs per step, in the order steps were first met.</summary>
        public List<KeyValuePair<string, int>> ByStatus = new List<KeyValuePair<string, int>>();

        public static JobReport Of(List<JobState> states, DateTime from, DateTime to, DateTimeOffset now)
        {
            var r = new JobReport { From = from.Date, To = to.Date };
            if (r.To < r.From) { DateTime t = r.From; r.From = r.To; r.To = t; }
            var staff = new Dictionary<string, StaffRow>(StringComparer.Ordinal);
            var status = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            DateTime nowLocal = Stamps.Local(now);
            decimal daysSum = 0; int daysCount = 0;
            foreach (JobState st in states ?? new List<JobState>())
            {
                Job j = st.Job;
                if (j == null) continue;
                StaffRow sr = RowOf(staff, j);
                DateTimeOffset m = j.Moment;
                if (m != DateTimeOffset.MinValue && In(r, Stamps.Local(m)))
                {
                    r.Taken++; r.TakenValue += st.Total; r.DepositsTaken += j.Deposit;
                    sr.Taken++; sr.TakenValue += st.Total;
                }
                foreach (JobCollection c in st.Collections)
                {
                    DateTimeOffset cm = c.Moment;
                    if (cm == DateTimeOffset.MinValue || !In(r, Stamps.Local(cm))) continue;
                    if (c.Void) { r.Voided++; continue; }
                    r.Receipts++; r.CollectedValue += c.Total; r.DepositUsed += c.Deposit;
                    sr.CollectedValue += c.Total;
                }
                // The step a job ended on, and when.
                if (j.Closed)
                {
                    DateTimeOffset end = DateTimeOffset.MinValue;
                    Stamps.TryParseIso(j.StatusAt, out end);
                    if (end != DateTimeOffset.MinValue && In(r, Stamps.Local(end)))
                    {
                        if (j.Status == "cancelled") r.Cancelled++;
                        else
                        {
                            r.Finished++; sr.Finished++;
                            if (m != DateTimeOffset.MinValue)
                            {
                                daysSum += (decimal)(end - m).TotalDays;
                                daysCount++;
                            }
                        }
                    }
                }
                else
                {
                    r.Open++; r.OpenValue += st.LeftTotal;
                    if (JobRules.Overdue(j, nowLocal)) r.Overdue++;
                    if (JobRules.WaitingDays(st, now) >= 0) { r.Waiting++; r.WaitingValue += st.LeftTotal; }
                    if (!status.ContainsKey(j.Status)) { status[j.Status] = 0; order.Add(j.Status); }
                    status[j.Status]++;
                }
            }
            if (daysCount > 0) r.AverageDays = Math.Round(daysSum / daysCount, 1, MidpointRounding.AwayFromZero);
            foreach (StaffRow sr in staff.Values)
                if (sr.Taken > 0 || sr.Finished > 0 || sr.CollectedValue != 0) r.Staff.Add(sr);
            r.Staff.Sort((a, b) => b.CollectedValue != a.CollectedValue ? b.CollectedValue.CompareTo(a.CollectedValue)
                                                                       : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            foreach (string s in order) r.ByStatus.Add(new KeyValuePair<string, int>(s, status[s]));
            return r;
        }

        static bool In(JobReport r, DateTime local) { return local.Date >= r.From && local.Date <= r.To; }

        static StaffRow RowOf(Dictionary<string, StaffRow> staff, Job j)
        {
            string key = j.Staff ?? "";
            StaffRow sr;
            if (!staff.TryGetValue(key, out sr)) staff[key] = sr = new StaffRow { Staff = key, Name = j.StaffName ?? "" };
            if (sr.Name.Length == 0 && !string.IsNullOrEmpty(j.StaffName)) sr.Name = j.StaffName;
            return sr;
        }
    }
}
