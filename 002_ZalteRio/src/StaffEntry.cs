using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// One line of the staff ledger (staff-ledger.tsv). Amounts are minor units and positive,
    /// except an adjustment, whose sign says which way it goes. The balance is what the shop
    /// owes the person: commission and adjustments add to it; advances, deductions and
    /// settlements (money paid out) take from it.
    /// </summary>
    public class StaffEntry
    {
        public static readonly string[] Kinds = { "advance", "deduction", "commission", "adjustment", "settle" };

        public string Id = "";
        public string Staff = "";
        public string Name = "";
        public string Kind = "advance";
        public long Amount;
        public string Note = "";
        public string By = "";
        /// <summary>ISO moment with offset.</summary>
        public string At = "";
        /// <summary>Cash left the drawer for it.</summary>
        public bool Drawer;
        /// <summary>For commission: the period key it was posted for (Commission.PeriodKey).</summary>
        public string Period = "";

        public static bool KnownKind(string kind) { return Array.IndexOf(Kinds, kind) >= 0; }

        /// <summary>Only an advance or a settlement can be paid out of the drawer.</summary>
        public static bool MovesCash(string kind) { return kind == "advance" || kind == "settle"; }

        public DateTimeOffset Moment
        {
            get
            {
                DateTimeOffset t;
                return Stamps.TryParseIso(At, out t) ? t : DateTimeOffset.MinValue;
            }
        }

        /// <summary>The entry's effect on the balance.</summary>
        public long Signed
        {
            get
            {
                switch (Kind)
                {
                    case "commission": return Amount;
                    case "adjustment": return Amount;
                    default: return -Amount;
                }
            }
        }

        // id, staff, name, kind, amount, note, by, at, drawer, period
        public string ToLine()
        {
            return string.Join("\t", new[] {
                Id, Staff, StaffMember.Cut(Name, 60), Kind, Amount.ToString(CultureInfo.InvariantCulture),
                StaffMember.Cut(Note, 200), StaffMember.Cut(By, 60), At, Drawer ? "1" : "0", Period });
        }

        public static StaffEntry FromLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 8) return null;
            long amount;
            if (!long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) return null;
            var e = new StaffEntry
            {
                Id = f[0], Staff = f[1], Name = f[2], Kind = f[3], Amount = amount, Note = f[5], By = f[6], At = f[7],
                Drawer = f.Length > 8 && f[8] == "1", Period = f.Length > 9 ? f[9] : ""
            };
            return e.Id.Length > 0 && e.Staff.Length > 0 && KnownKind(e.Kind) ? e : null;
        }
    }
}
