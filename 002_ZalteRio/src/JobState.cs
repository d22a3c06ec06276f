using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Where a job stands in money and pieces (built by <see cref="JobBook.State"/>): the job, the
    /// receipts that collected from it, what the whole job costs, what is left to collect of each
    /// line and in money, the deposit still held, and the balance the customer still pays (the
    /// money left less the deposit; below zero when the deposit is more than what is left).
    /// </summary>
    public class JobState
    {
        public Job Job;
        /// <summary>Every receipt that collected from the job, voided ones marked.</summary>
        public List<JobCollection> Collections = new List<JobCollection>();
        /// <summary>The VAT the job is priced with.</summary>
        public decimal Vat;
        public bool VatAdded;
        /// <summary>The whole job's price (minor units, VAT as charged).</summary>
        public long Total;
        /// <summary>What receipts that were not voided charged.</summary>
        public long Collected;
        /// <summary>The deposit still held for the job (never below zero).</summary>
        public long DepositLeft;

        /// <summary>What a receipt for everything left would charge.</summary>
        public long LeftTotal;

        /// <summary>What the customer still pays on top of the deposit.</summary>
        public long Balance { get { return LeftTotal - DepositLeft; } }

        /// <summary>The pieces tagged at intake.</summary>
        public int Pieces
        {
            get
            {
                int n = 0;
                if (Job != null) foreach (JobLine l in Job.Lines) n += l.Pieces.Count;
                return n;
            }
        }

        /// <summary>What is still to collect of line <paramref name="index"/> (thousandths);
        /// index -1 is the estimate's rest (1000 while it is not charged, else 0).</summary>
        public long Left(int index)
        {
            if (Job == null) return 0;
            if (index == -1) return EstimateLeft > 0 ? 1000 : 0;
            if (index < 0 || index >= Job.Lines.Count) return 0;
            long taken = 0;
            foreach (JobCollection c in Collections) if (!c.Void) taken += c.Of(index);
            return Math.Max(0, Job.Lines[index].Qty - taken);
        }

        /// <summary>The estimate's rest still to charge (0 once a receipt charged it).</summary>
        public long EstimateLeft
        {
            get
            {
                if (Job == null) return 0;
                foreach (JobCollection c in Collections) if (!c.Void && c.Of(-1) > 0) return 0;
                return JobMath.EstimateRest(Job);
            }
        }

        /// <summary>Any receipt (not voided) collected from the job.</summary>
        public bool AnyCollected
        {
            get { foreach (JobCollection c in Collections) if (!c.Void) return true; return false; }
        }

        /// <summary>Nothing is left to collect: every line is taken and the estimate charged.</summary>
        public bool AllCollected
        {
            get
            {
                if (Job == null) return false;
                for (int i = 0; i < Job.Lines.Count; i++) if (Left(i) > 0) return false;
                return EstimateLeft == 0;
            }
        }
    }
}
