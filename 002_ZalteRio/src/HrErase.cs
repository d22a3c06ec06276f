using System;

namespace ZalteRio
{
    /// <summary>When a former employee's personal data may be erased: only after they have left
    /// and the records have been kept for the retention period (two years after the last day).</summary>
    public static class HrErase
    {
        public const int RetentionYears = 2;

        /// <summary>The first day the person may be erased; MinValue while they have not left.</summary>
        public static DateTime DueDay(HrEmployee f, HrSettings s)
        {
            if (f == null || f.LeftDay == DateTime.MinValue) return DateTime.MinValue;
            return f.LeftDay.AddYears(RetentionYears).AddDays(1);
        }

        /// <summary>"" when the person may be erased now, else the text key of why not: still
        /// active, no leaving day, or inside the retention period.</summary>
        public static string Refusal(StaffMember m, HrEmployee f, HrSettings s, DateTime today, string name)
        {
            if (m == null) return "hr_err_unknown_staff";
            if (name != null && name.StartsWith("#", StringComparison.Ordinal)) return "hr_err_er_done";
            if (m.Active || f == null || f.Status != "left") return "hr_err_er_active";
            if (f.LeftDay == DateTime.MinValue) return "hr_err_er_no_left";
            if (today.Date < DueDay(f, s)) return "hr_err_er_retention";
            return "";
        }
    }
}
