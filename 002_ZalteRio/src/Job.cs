using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One job of the order desk (a repair, a laundry order, a garment to sew): who brought it,
    /// what it holds, where it stands and what money sits against it. Amounts are in minor units,
    /// quantities in thousandths. A job is saved as a whole line of jobs.tsv every time it changes
    /// (see <see cref="JobFile"/>); the line with the highest <see cref="Rev"/> (the later one on a
    /// tie) is the job.
    /// </summary>
    public class Job
    {
        public string Id = "";
        /// <summary>The job's public token (for a tracking link); "" when none was given.</summary>
        public string Token = "";
        /// <summary>The template it was taken in under: "laundry", "repair", "tailoring".</summary>
        public string Template = "laundry";
        public string Branch = "";
        /// <summary>Where it was taken in ("desktop").</summary>
        public string Dev = "";
        /// <summary>The job number ("J-0012"); "" until the job is taken in.</summary>
        public string Number = "";
        public string Series = "";
        public long Seq;
        /// <summary>Raised on every saved change.</summary>
        public int Rev;

        public string Customer = "";
        public string Name = "";
        public string Phone = "";

        /// <summary>When it was taken in (ISO stamp) and by whom.</summary>
        public string At = "";
        public string By = "";
        /// <summary>The stage it is at: one of the template's steps, "collected" or "cancelled".</summary>
        public string Status = "received";
        /// <summary>When it reached that stage (ISO stamp).</summary>
        public string StatusAt = "";
        public List<JobEvent> History = new List<JobEvent>();

        /// <summary>When it is promised ("yyyy-MM-dd HH:mm", see <see cref="JobRules.DueText"/>); "" for no date.</summary>
        public string Due = "";
        /// <summary>"normal", "high" or "urgent".</summary>
        public string Priority = "normal";
        /// <summary>The staff member it is put against ("u:" + user id when the staff desk is off).</summary>
        public string Staff = "";
        public string StaffName = "";
        public bool Express;
        public int ExpressPct;
        public string Note = "";
        /// <summary>Where the finished job waits (rack or shelf).</summary>
        public string Rack = "";
        public List<JobLine> Lines = new List<JobLine>();
        /// <summary>The template's own fields (device, brand, fault, garment, measures...).</summary>
        public Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The price given for a repair before the work (minor units); 0 for none.</summary>
        public long Estimate;
        /// <summary>"" (no estimate), "pending", "yes" or "no".</summary>
        public string Approval = "";
        /// <summary>How the customer answered the estimate.</summary>
        public string ApprovalNote = "";
        public int WarrantyDays;

        /// <summary>The deposit taken at intake (minor units), its deposit id and tender.</summary>
        public long Deposit;
        public string DepId = "";
        public string DepTender = "";

        /// <summary>Each time the customer was told the job is ready: "channel@stamp".</summary>
        public List<string> Notified = new List<string>();
        public string CancelWhy = "";

        /// <summary>Collected or cancelled: nothing more happens to it.</summary>
        public bool Closed { get { return Status == "collected" || Status == "cancelled"; } }

        /// <summary>The number as shown; a job not yet numbered shows the start of its id.</summary>
        public string Shown
        {
            get
            {
                if (!string.IsNullOrEmpty(Number)) return Number;
                string id = Id ?? "";
                return id.Length == 0 ? "" : "#" + (id.Length > 6 ? id.Substring(0, 6) : id);
            }
        }

        /// <summary>The first word of the customer's name, for tags.</summary>
        public string FirstName
        {
            get
            {
                string n = (Name ?? "").Trim();
                int sp = n.IndexOf(' ');
                return sp > 0 ? n.Substring(0, sp) : n;
            }
        }

        /// <summary>The promised time; DateTime.MinValue when there is none.</summary>
        public DateTime DueTime
        {
            get
            {
                if (string.IsNullOrEmpty(Due)) return DateTime.MinValue;
                DateTime d;
                if (DateTime.TryParseExact(Due.Trim(), new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
                return Fmt.ParseDate(Due);
            }
        }

        /// <summary>When it was taken in; DateTimeOffset.MinValue when unknown.</summary>
        public DateTimeOffset Moment
        {
            get { DateTimeOffset m; return Stamps.TryParseIso(At, out m) ? m : DateTimeOffset.MinValue; }
        }

        /// <summary>A full copy (its lines, fields and history copied too).</summary>
        public Job Copy()
        {
            return JobFile.ReadJob(JobFile.JobJson(this));
        }

        /// <summary>Typed text made safe for one field: on one line, trimmed, at most
        /// <paramref name="max"/> characters.</summary>
        public static string Cut(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Line breaks and tabs become spaces; other control characters go.
                if (c == '\r' || c == '\n' || c == '\t') sb.Append(' ');
                else if (!char.IsControl(c)) sb.Append(c);
            }
            string s = sb.ToString().Trim();
            if (max < 0) max = 0;
            if (s.Length <= max) return s;
            int n = max;
            // A surrogate pair is never split in two.
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n).TrimEnd();
        }
    }
}
