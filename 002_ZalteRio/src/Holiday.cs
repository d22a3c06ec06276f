/*
 * Holds a public holiday with an English and an Arabic name and an estimate flag. It converts a
 * holiday to and from JSON through JsonText, with the date written as HrKeys' day string. It also
 * builds a country's default list from two static tables. CountryDefaults adds each fixed
 * month-day row for the requested year and the next. It expands each lunar row into consecutive
 * days marked Approx when the row's first day falls in those two years, then sorts everything by
 * date.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>A public holiday; Approx marks a date that is only an estimate (a lunar date).</summary>
    public class Holiday
    {
        public DateTime Date;
        public string NameEn = "";
        public string NameAr = "";
        public bool Approx;

        /// <summary>The name in the language: Arabic for the Arabic locales, English otherwise.</summary>
        public string NameIn(string locale)
        {
            // This is an ordinal prefix test, so any locale starting with "ar", such as "ar-AE",
            // picks Arabic, and a null locale picks English.
            bool ar = locale != null && locale.StartsWith("ar", StringComparison.Ordinal);
            string n = ar ? NameAr : NameEn;
            // When the chosen name is empty, the other language's name is used, so a holiday named
            // in only one language still shows a name. When both are empty, the result is empty.
            return n.Length > 0 ? n : (ar ? NameEn : NameAr);
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("date", HrKeys.Day(Date)).Set("en", NameEn).Set("ar", NameAr).Set("approx", Approx);
        }

        public static Holiday FromJson(object v)
        {
            if (v == null) return null;
            var h = new Holiday
            {
                Date = HrKeys.ParseDay(JsonText.Str(v, "date")), NameEn = JsonText.Str(v, "en"),
                NameAr = JsonText.Str(v, "ar"), Approx = JsonText.Bool(v, "approx")
            };
            // A missing or unparseable date is left as MinValue, and such a record is dropped as
            // null rather than kept without a date.
            return h.Date != DateTime.MinValue ? h : null;
        }

        // Fixed-date holidays by country: month-day, English, Arabic.
        static readonly string[][] Fixed =
        {
            new[] { "AE", "01-01", "New Year's Day", "رأس السنة الميلادية" },
            new[] { "AE", "12-01", "Commemoration Day", "يوم الشهيد" },
            new[] { "AE", "12-02", "National Day", "اليوم الوطني" },
            new[] { "AE", "12-03", "National Day", "اليوم الوطني" },
            new[] { "SA", "02-22", "Founding Day", "يوم التأسيس" },
            new[] { "SA", "09-23", "National Day", "اليوم الوطني" },
            new[] { "EG", "01-07", "Coptic Christmas", "عيد الميلاد المجيد" },
            new[] { "EG", "01-25", "Revolution Day", "عيد ثورة 25 يناير" },
            new[] { "EG", "04-25", "Sinai Liberation Day", "عيد تحرير سيناء" },
            new[] { "EG", "05-01", "Labour Day", "عيد العمال" },
            new[] { "EG", "06-30", "June 30 Revolution", "ثورة 30 يونيو" },
            new[] { "EG", "07-23", "Revolution Day", "عيد ثورة 23 يوليو" },
            new[] { "EG", "10-06", "Armed Forces Day", "عيد القوات المسلحة" },
        };

        // Lunar holidays: first day, number of days, which countries, English, Arabic. The dates
        // are the expected ones; the moon decides, so they are marked as estimates.
        static readonly string[][] Lunar =
        {
            new[] { "2025-03-30", "3", "AE SA EG", "Eid al-Fitr", "عيد الفطر" },
            new[] { "2025-06-05", "1", "AE SA EG", "Arafat Day", "يوم عرفة" },
            new[] { "2025-06-06", "3", "AE SA", "Eid al-Adha", "عيد الأضحى" },
            new[] { "2025-06-06", "2", "EG", "Eid al-Adha", "عيد الأضحى" },
            new[] { "2025-06-26", "1", "AE EG", "Islamic New Year", "رأس السنة الهجرية" },
            new[] { "2025-09-04", "1", "AE EG", "Prophet's Birthday", "المولد النبوي" },
            new[] { "2026-03-20", "3", "AE SA EG", "Eid al-Fitr", "عيد الفطر" },
            new[] { "2026-05-26", "1", "AE SA EG", "Arafat Day", "يوم عرفة" },
            new[] { "2026-05-27", "3", "AE SA", "Eid al-Adha", "عيد الأضحى" },
            new[] { "2026-05-27", "2", "EG", "Eid al-Adha", "عيد الأضحى" },
            new[] { "2026-06-16", "1", "AE EG", "Islamic New Year", "رأس السنة الهجرية" },
            new[] { "2026-08-25", "1", "AE EG", "Prophet's Birthday", "المولد النبوي" },
            new[] { "2027-03-09", "3", "AE SA EG", "Eid al-Fitr", "عيد الفطر" },
            new[] { "2027-05-15", "1", "AE SA EG", "Arafat Day", "يوم عرفة" },
            new[] { "2027-05-16", "3", "AE SA", "Eid al-Adha", "عيد الأضحى" },
            new[] { "2027-05-16", "2", "EG", "Eid al-Adha", "عيد الأضحى" },
            new[] { "2027-06-06", "1", "AE EG", "Islamic New Year", "رأس السنة الهجرية" },
            new[] { "2027-08-14", "1", "AE EG", "Prophet's Birthday", "المولد النبوي" },
        };

        /// <summary>The public holidays of a country (AE, SA or EG; anything else reads as AE) for
        /// the given year and the next: the fixed dates for both years, and the lunar ones the
        /// table knows, marked as estimates.</summary>
        public static System.Collections.Generic.List<Holiday> CountryDefaults(string country, int year)
        {
            // Any other code, including null, is read as AE, so the tables are always read for one
            // of the three countries.
            string c = country == "SA" || country == "EG" ? country : "AE";
            var l = new System.Collections.Generic.List<Holiday>();
            // Fixed dates recur each year, so each matching row is added twice. A "12-02" row
            // gives the 2nd of December in year and again in year + 1.
            for (int y = year; y <= year + 1; y++)
                foreach (string[] f in Fixed)
                    if (f[0] == c)
                        l.Add(new Holiday { Date = DateTime.ParseExact(y.ToString("0000", CultureInfo.InvariantCulture) + "-" + f[1], "yyyy-MM-dd", CultureInfo.InvariantCulture), NameEn = f[2], NameAr = f[3] });
            foreach (string[] f in Lunar)
            {
                // The country column is a space-separated list, so a row applies only when the
                // code equals one of its entries exactly.
                if (Array.IndexOf(f[2].Split(' '), c) < 0) continue;
                DateTime first = DateTime.ParseExact(f[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Only the first day is tested against the two-year window. A multi-day holiday
                // starting late in year + 1 still adds all its days, even those falling in the
                // year after.
                if (first.Year < year || first.Year > year + 1) continue;
                int n = int.Parse(f[1], CultureInfo.InvariantCulture);
                // Expands the row into n consecutive days. A row with 3 days yields its first day
                // and the two after it, each with the same names and Approx set.
                for (int i = 0; i < n; i++) l.Add(new Holiday { Date = first.AddDays(i), NameEn = f[3], NameAr = f[4], Approx = true });
            }
            // Fixed and lunar entries are sorted together by date. List.Sort is not stable, so two
            // holidays on the same day may come out in either order.
            l.Sort((a, b) => a.Date.CompareTo(b.Date));
            return l;
        }
    }
}
