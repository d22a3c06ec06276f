/*
 * Holds one person's payroll figures in minor units, and the record of how they were changed. Get
 * and Set reach the seventeen worked figures by their keys in Fields. ApplyEdits lays hand edits
 * back over fresh figures, and Total derives the adjustment sums, gross, deductions and net.
 * ToJson writes only the inputs, and FromJson rebuilds them and calls Total, so the derived totals
 * are always recomputed and never read back.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One person's line of a payroll run, in minor units: the fixed pay, pay for hours, days
    /// and pieces, overtime, commission, tips, hand-made additions and retro pay; the
    /// deductions for unpaid leave, absence, lateness, advances, loans, social insurance and
    /// tax; and the totals. A figure edited by hand keeps its value through a recalculation.
    /// </summary>
    public class PayLine
    {
        /// <summary>A figure changed by hand: which, from what to what, why, who and when.</summary>
        public class Edit
        {
            /// <summary>
            /// The key of the changed figure, one of the names in Fields.
            /// </summary>
            public string Field = "";
            public long From, To;
            public string Reason = "";
            public string By = "";
            public string At = "";
        }

        /// <summary>
        /// The keys of every figure that Get and Set reach. Serialisation walks this list, so a
        /// figure added here also needs a case in Get and in Set.
        /// </summary>
        public static readonly string[] Fields = { "basic", "housing", "transport", "other", "hours_pay",
            "days_pay", "piece_pay", "overtime", "commission", "tips", "unpaid", "absent",
            "late", "advance", "loan", "si", "tax" };

        public string Staff = "";
        public string Name = "";
        public string Title = "";
        public string Basis = "monthly";
        /// <summary>
        /// The fixed pay parts. Total adds them, with the earned amounts below, into Gross.
        /// </summary>
        public long Basic, Housing, Transport, Other;
        public long HoursPay, DaysPay, PiecePay, Overtime, Commission, Tips;
        /// <summary>Bonuses and leave encashment added by hand.</summary>
        public long ItemAllowances;
        /// <summary>Other money added by hand.</summary>
        public long Additions;
        /// <summary>Retro pay from earlier runs (negative when it takes back).</summary>
        public long RetroPlus;
        /// <summary>
        /// Every deduction that Total adds into Deductions; DeductOther is added too.
        /// </summary>
        public long Unpaid, Absent, Late, Advance, Loan, Si, Tax;
        /// <summary>Deductions added by hand.</summary>
        public long DeductOther;
        /// <summary>
        /// These are always derived by Total, so any value set on them directly is overwritten on
        /// the next Total.
        /// </summary>
        public long Gross, Deductions, Net;
        /// <summary>Worked (rounded) and overtime minutes, days worked and pieces, as the figures came from.</summary>
        public int WorkedMin, OtMin, DaysWorked;
        public long Units;
        public List<string> Warnings = new List<string>();
        public List<Edit> Edits = new List<Edit>();
        public List<PayAdjust> Adjusts = new List<PayAdjust>();

        /// <summary>
        /// Reads a figure by its key from Fields. An unknown key gives 0 and not an error.
        /// </summary>
        public long Get(string field)
        {
            switch (field)
            {
                case "basic": return Basic;
                case "housing": return Housing;
                case "transport": return Transport;
                case "other": return Other;
                case "hours_pay": return HoursPay;
                case "days_pay": return DaysPay;
                case "piece_pay": return PiecePay;
                case "overtime": return Overtime;
                case "commission": return Commission;
                case "tips": return Tips;
                case "unpaid": return Unpaid;
                case "absent": return Absent;
                case "late": return Late;
                case "advance": return Advance;
                case "loan": return Loan;
                case "si": return Si;
                case "tax": return Tax;
                default: return 0;
            }
        }

        /// <summary>
        /// Writes a figure by its key. It returns false, and changes nothing, for an unknown key.
        /// </summary>
        public bool Set(string field, long v)
        {
            switch (field)
            {
                case "basic": Basic = v; break;
                case "housing": Housing = v; break;
                case "transport": Transport = v; break;
                case "other": Other = v; break;
                case "hours_pay": HoursPay = v; break;
                case "days_pay": DaysPay = v; break;
                case "piece_pay": PiecePay = v; break;
                case "overtime": Overtime = v; break;
                case "commission": Commission = v; break;
                case "tips": Tips = v; break;
                case "unpaid": Unpaid = v; break;
                case "absent": Absent = v; break;
                case "late": Late = v; break;
                case "advance": Advance = v; break;
                case "loan": Loan = v; break;
                case "si": Si = v; break;
                case "tax": Tax = v; break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// True when any edit has been recorded for the field, even one whose To equals its From.
        /// </summary>
        public bool Edited(string field) { return Edits.Exists(e => e.Field == field); }

        /// <summary>Puts the hand edits (the last of each field) back over freshly worked figures.</summary>
        public void ApplyEdits()
        {
            // Edits are replayed in list order, so when a field was edited twice the later value
            // wins. An edit for an unknown field is ignored by Set. Total must run afterwards for
            // the totals to reflect the edits.
            foreach (Edit e in Edits) Set(e.Field, e.To);
        }

        /// <summary>Adds up the line.</summary>
        public void Total()
        {
            // The three adjustment sums are reset first so that calling Total again does not count
            // the adjustments twice.
            ItemAllowances = Additions = DeductOther = 0;
            foreach (PayAdjust a in Adjusts)
            {
                // Bonus and encash adjustments go to ItemAllowances. Kinds other than the four
                // handled here are skipped.
                if (a.Kind == "bonus" || a.Kind == "encash") ItemAllowances += a.Amount;
                else if (a.Kind == "add") Additions += a.Amount;
                else if (a.Kind == "deduct") DeductOther += a.Amount;
            }
            // For example, Basic 500000, Housing 100000, Overtime 20000 and a 30000 bonus give
            // Gross 650000. Tax 40000 and Advance 50000 give Deductions 90000, so Net is 560000. A
            // negative RetroPlus lowers Gross.
            Gross = Basic + Housing + Transport + Other + HoursPay + DaysPay + PiecePay + Overtime + Commission + Tips
                + ItemAllowances + Additions + RetroPlus;
            Deductions = Unpaid + Absent + Late + Advance + Loan + Si + Tax + DeductOther;
            Net = Gross - Deductions;
        }

        public JsonObj ToJson()
        {
            // The adjustment sums and the totals are not written, because FromJson rebuilds them
            // with Total.
            var o = JsonText.Obj().Set("staff", Staff).Set("name", Name).Set("title", Title).Set("basis", Basis);
            // The seventeen figures are stored under their own keys from Fields.
            foreach (string f in Fields) o.Set(f, Get(f));
            o.Set("retro", RetroPlus).Set("worked", WorkedMin).Set("ot_min", OtMin).Set("days", DaysWorked).Set("units", Units);
            o.Set("warnings", new List<object>(Warnings.ConvertAll(w => (object)w)));
            var edits = new List<object>();
            foreach (Edit e in Edits)
                edits.Add(JsonText.Obj().Set("field", e.Field).Set("from", e.From).Set("to", e.To).Set("reason", e.Reason).Set("by", e.By).Set("at", e.At));
            o.Set("edits", edits);
            var adj = new List<object>();
            foreach (PayAdjust a in Adjusts) adj.Add(a.ToJson());
            o.Set("adjusts", adj);
            return o;
        }

        public static PayLine FromJson(object v)
        {
            if (v == null) return null;
            var l = new PayLine
            {
                Staff = JsonText.Str(v, "staff"), Name = JsonText.Str(v, "name"), Title = JsonText.Str(v, "title"),
                Basis = JsonText.Str(v, "basis", "monthly"), RetroPlus = JsonText.Long(v, "retro"),
                WorkedMin = JsonText.Int(v, "worked"), OtMin = JsonText.Int(v, "ot_min"), DaysWorked = JsonText.Int(v, "days"),
                Units = JsonText.Long(v, "units")
            };
            // Figures are read through Set by key, the mirror of ToJson's loop.
            foreach (string f in Fields) l.Set(f, JsonText.Long(v, f));
            // Only string entries are kept as warnings; anything else in the array is dropped.
            foreach (object w in JsonText.Arr(v, "warnings")) if (w is string) l.Warnings.Add((string)w);
            foreach (object e in JsonText.Arr(v, "edits"))
                l.Edits.Add(new Edit { Field = JsonText.Str(e, "field"), From = JsonText.Long(e, "from"), To = JsonText.Long(e, "to"),
                    Reason = JsonText.Str(e, "reason"), By = JsonText.Str(e, "by"), At = JsonText.Str(e, "at") });
            foreach (object a in JsonText.Arr(v, "adjusts"))
            {
                PayAdjust x = PayAdjust.FromJson(a);
                // An adjustment that PayAdjust cannot read is skipped rather than added as null.
                if (x != null) l.Adjusts.Add(x);
            }
            // Total rebuilds the derived sums from what was read.
            l.Total();
            // A line without a staff id is rejected as null.
            return l.Staff.Length > 0 ? l : null;
        }
    }
}
