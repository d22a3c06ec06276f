using System;

namespace ZalteRio
{
    /// <summary>
    /// The rules a timesheet is read with: grace minutes for late and early, clock rounding,
    /// daily and weekly overtime thresholds and the daily overtime ceiling, the pay multiples
    /// for overtime, night overtime, rest days and holidays, the night window, the minimum
    /// break and after how long it is due, and whether overtime is banked as time off (TOIL).
    /// All times are minutes.
    /// </summary>
    public class WorkRules
    {
        public int Grace = 10;
        public int EarlyGrace = 10;
        public int RoundTo = 15;
        public int DailyOtAfterMin = 480;
        public int WeeklyOtAfterMin = 2880;
        public int MaxOtDailyMin = 120;
        public decimal OtRate = 1.25m;
        public decimal OtNightRate = 1.5m;
        public decimal RestDayRate = 1.5m;
        public decimal HolidayRate = 2.5m;
        public int NightFrom = 22 * 60;
        public int NightTo = 4 * 60;
        public int MinBreakMin = 60;
        public int MinBreakAfterMin = 300;
        public bool Toil;

        /// <summary>The labour-law starting point of a country (AE, SA, EG; others as AE).</summary>
        public static WorkRules Defaults(string country)
        {
            var r = new WorkRules();
            switch (country)
            {
                case "SA":
                    r.OtRate = 1.5m; r.OtNightRate = 1.5m; r.RestDayRate = 1.5m; r.HolidayRate = 1.5m;
                    r.MaxOtDailyMin = 180; r.MinBreakMin = 30; r.MinBreakAfterMin = 300;
                    break;
                case "EG":
                    r.OtRate = 1.35m; r.OtNightRate = 1.7m; r.RestDayRate = 2m; r.HolidayRate = 3m;
                    r.NightFrom = 19 * 60; r.NightTo = 7 * 60; r.MaxOtDailyMin = 120;
                    r.MinBreakMin = 60; r.MinBreakAfterMin = 300;
                    break;
            }
            return r;
        }

        /// <summary>"" when the rules can be used, else the name of the first value out of range.</summary>
        public string Check()
        {
            if (Grace > 120) return "hr_r_grace";
            if (EarlyGrace > 120) return "hr_r_early";
            if (RoundTo > 60 || (RoundTo > 0 && 60 % RoundTo != 0)) return "hr_r_round";
            if (DailyOtAfterMin < 60 || DailyOtAfterMin > 1440) return "hr_r_ot_daily";
            if (WeeklyOtAfterMin != 0 && (WeeklyOtAfterMin < 600 || WeeklyOtAfterMin > 10080)) return "hr_r_ot_weekly";
            if (MaxOtDailyMin > 1440) return "hr_r_ot_max";
            if (OtRate < 1m || OtRate > 5m) return "hr_r_ot_rate";
            if (OtNightRate < 1m || OtNightRate > 5m) return "hr_r_ot_night_rate";
            if (RestDayRate < 1m || RestDayRate > 5m) return "hr_r_rest_rate";
            if (HolidayRate < 1m || HolidayRate > 5m) return "hr_r_holiday_rate";
            if (NightFrom < 0 || NightFrom >= 1440 || NightTo < 0 || NightTo >= 1440) return "hr_dk_night_from";
            if (MinBreakMin > 240) return "hr_dk_min_break";
            if (MinBreakAfterMin > 1440) return "hr_dk_break_after";
            return "";
        }

        /// <summary>Minutes of the stretch start..end (minutes from the day's midnight, end may pass
        /// 1440) that fall in the night window.</summary>
        public int NightMinutes(int start, int end)
        {
            int n = 0;
            for (int dayOff = -1440; dayOff <= 1440; dayOff += 1440)
            {
                // the window as one or two stretches of the day
                int a = NightFrom + dayOff, b = NightTo + dayOff;
                if (b <= a) b += 1440;
                n += Math.Max(0, Math.Min(end, b) - Math.Max(start, a));
            }
            return Math.Min(n, Math.Max(0, end - start));
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("grace", Grace).Set("early", EarlyGrace).Set("round", RoundTo)
                .Set("ot_daily", DailyOtAfterMin).Set("ot_weekly", WeeklyOtAfterMin).Set("ot_max", MaxOtDailyMin)
                .Set("ot_rate", HrKeys.Dec(OtRate)).Set("ot_night_rate", HrKeys.Dec(OtNightRate))
                .Set("rest_rate", HrKeys.Dec(RestDayRate)).Set("holiday_rate", HrKeys.Dec(HolidayRate))
                .Set("night_from", NightFrom).Set("night_to", NightTo).Set("min_break", MinBreakMin)
                .Set("break_after", MinBreakAfterMin).Set("toil", Toil);
        }

        /// <summary>The stored rules over the country's defaults; blank or unreadable text gives the defaults.</summary>
        public static WorkRules Read(string json, string country)
        {
            var r = Defaults(country);
            if (string.IsNullOrWhiteSpace(json)) return r;
            object o;
            try { o = JsonText.Parse(json); } catch (Exception) { return r; }
            if (o == null) return r;
            r.Grace = JsonText.Int(o, "grace", r.Grace);
            r.EarlyGrace = JsonText.Int(o, "early", r.EarlyGrace);
            r.RoundTo = JsonText.Int(o, "round", r.RoundTo);
            r.DailyOtAfterMin = JsonText.Int(o, "ot_daily", r.DailyOtAfterMin);
            r.WeeklyOtAfterMin = JsonText.Int(o, "ot_weekly", r.WeeklyOtAfterMin);
            r.MaxOtDailyMin = JsonText.Int(o, "ot_max", r.MaxOtDailyMin);
            if (JsonText.Has(o, "ot_rate")) r.OtRate = HrKeys.Dec(JsonText.Str(o, "ot_rate"));
            if (JsonText.Has(o, "ot_night_rate")) r.OtNightRate = HrKeys.Dec(JsonText.Str(o, "ot_night_rate"));
            if (JsonText.Has(o, "rest_rate")) r.RestDayRate = HrKeys.Dec(JsonText.Str(o, "rest_rate"));
            if (JsonText.Has(o, "holiday_rate")) r.HolidayRate = HrKeys.Dec(JsonText.Str(o, "holiday_rate"));
            r.NightFrom = JsonText.Int(o, "night_from", r.NightFrom);
            r.NightTo = JsonText.Int(o, "night_to", r.NightTo);
            r.MinBreakMin = JsonText.Int(o, "min_break", r.MinBreakMin);
            r.MinBreakAfterMin = JsonText.Int(o, "break_after", r.MinBreakAfterMin);
            r.Toil = JsonText.Bool(o, "toil");
            return r.Check().Length == 0 ? r : Defaults(country);
        }
    }
}
