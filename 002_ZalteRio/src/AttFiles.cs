/*
 * Reads attendance exports into raw punches. Detect looks at the first non-empty sheet and settles
 * on either the fixed attlog columns or a heading row with a column index per field, plus the date
 * order. Parse then walks the rows after that heading and turns each into a RawPunch through When,
 * Status and Verify, collecting row-numbered issues. Template writes a sample CSV whose headings
 * Detect finds by exact match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Attendance export files: the CSV template the shop can fill in by hand, finding the
    /// layout of a device's export (attlog.dat, Excel or CSV exports, or the template), and
    /// reading its rows into raw punches in the device's zone.
    /// </summary>
    public static class AttFiles
    {
        /// <summary>The CSV template: the headings the import reads, and one example row.</summary>
        public static byte[] Template(string locale)
        {
            Func<string, string> t = L.For(locale);
            var sb = new StringBuilder();
            // These headings are exact entries of the word lists below, so a filled-in template
            // scores as a heading row and matches the template profile's marks.
            sb.Append("code,name,date,time,status\r\n");
            string example = t("att_tpl_example");
            // A missing translation comes back as its key, so a fixed sample name is used. Commas
            // are replaced to keep each row at five columns.
            if (example == "att_tpl_example") example = "Sample Person";
            sb.Append("1001,").Append(example.Replace(",", " ")).Append(',')
              .Append(HrKeys.Day(HrDesk.Today)).Append(",08:58,in\r\n");
            sb.Append("1001,").Append(example.Replace(",", " ")).Append(',')
              .Append(HrKeys.Day(HrDesk.Today)).Append(",17:04,out\r\n");
            // The UTF-8 byte order mark is put in front of the body so the file declares its
            // encoding.
            var enc = new UTF8Encoding(true);
            byte[] pre = enc.GetPreamble(), body = enc.GetBytes(sb.ToString());
            var all = new byte[pre.Length + body.Length];
            Buffer.BlockCopy(pre, 0, all, 0, pre.Length);
            Buffer.BlockCopy(body, 0, all, pre.Length, body.Length);
            return all;
        }

        /// <summary>
        /// Exact matches are tried first. In the loose pass only words of four or more characters
        /// may match inside a heading, so "id" or "pin" never match as part of a longer heading.
        /// </summary>
        static readonly string[] CodeWords = { "code", "ac-no.", "ac-no", "no.", "user id", "userid", "employee id", "emp id", "emp no", "enroll no", "enrollnumber", "person id", "pin", "id", "badge", "الرقم", "كود" };
        static readonly string[] NameWords = { "name", "employee name", "person name", "user name", "الاسم" };
        static readonly string[] WhenWords = { "date/time", "datetime", "date time", "time stamp", "timestamp", "record time", "punch time", "check time", "attendance time", "clock time" };
        static readonly string[] DateWords = { "date", "day", "التاريخ" };
        static readonly string[] TimeWords = { "time", "الوقت" };
        static readonly string[] StatusWords = { "status", "state", "check type", "attendance status", "in/out", "punch type", "event", "الحالة" };
        static readonly string[] VerifyWords = { "verify", "verifycode", "verify code", "verify mode", "verification", "authentication result", "authentication mode" };

        static string Norm(string s) { return (s ?? "").Trim().Trim('"').Trim().ToLowerInvariant(); }

        /// <summary>
        /// Finds the first free column matching a word: an exact pass over all columns, then a
        /// contains pass. It marks the column taken so that one column never answers two fields.
        /// </summary>
        static int Col(string[] row, string[] words, HashSet<int> taken)
        {
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < row.Length; i++)
                {
                    if (taken.Contains(i)) continue;
                    string c = Norm(row[i]);
                    if (c.Length == 0) continue;
                    foreach (string w in words)
                        if (pass == 0 ? c == w : (w.Length >= 4 && c.Contains(w))) { taken.Add(i); return i; }
                }
            return -1;
        }

        /// <summary>Finds the layout of the book: a headerless attlog, or the heading row and the
        /// column of each field; and whether its dates are month-first.</summary>
        public static AttFileSession Detect(ImpBook book)
        {
            var s = new AttFileSession();
            if (book == null || book.Sheets.Count == 0) return s;
            int sheet = 0;
            // The first sheet with any rows is read; if every sheet is empty, sheet 0 is used.
            for (int i = 0; i < book.Sheets.Count; i++) if (book.Sheets[i].Rows.Count > 0) { sheet = i; break; }
            s.Sheet = sheet;
            List<string[]> rows = book.Sheets[sheet].Rows;
            // a headerless attlog: the first row is a code and a moment
            if (rows.Count > 0 && rows[0].Length >= 2 && RawPunch.CleanCode(rows[0][0]).Length > 0)
            {
                DateTime w;
                if (When(rows[0][1], "", false, out w))
                {
                    AttFileProfile p = AttFileProfiles.Get("zk_attlog");
                    // HeaderRow -1 makes the later loops start at row 0, since an attlog has no
                    // heading.
                    s.ProfileId = p.Id; s.HeaderRow = -1;
                    s.Code = p.Code; s.When = p.When; s.Verify = p.Verify; s.Status = p.Status;
                    s.MonthFirst = GuessMonthFirst(rows, s);
                    return s;
                }
            }
            int best = -1, bestScore = 0;
            // Only the first 12 rows are scored, each with a fresh taken set. A code and a date or
            // moment count 2 each, and time, name and status count 1 each. A row needs at least 4,
            // and on a tie the earliest row wins.
            for (int r = 0; r < Math.Min(rows.Count, 12); r++)
            {
                var taken = new HashSet<int>();
                int score = 0;
                if (Col(rows[r], CodeWords, taken) >= 0) score += 2;
                if (Col(rows[r], WhenWords, taken) >= 0 || Col(rows[r], DateWords, taken) >= 0) score += 2;
                if (Col(rows[r], TimeWords, taken) >= 0) score++;
                if (Col(rows[r], NameWords, taken) >= 0) score++;
                if (Col(rows[r], StatusWords, taken) >= 0) score++;
                if (score > bestScore) { bestScore = score; best = r; }
            }
            // Without a plausible heading row, the profile id is blanked and no columns are set.
            if (best < 0 || bestScore < 4) { s.ProfileId = ""; return s; }
            s.HeaderRow = best;
            var used = new HashSet<int>();
            string[] head = rows[best];
            // Fields claim columns in this order, and a claimed column is not offered to later
            // fields, so the order decides which field gets a heading that more than one word list
            // matches.
            s.When = Col(head, WhenWords, used);
            s.Code = Col(head, CodeWords, used);
            s.Name = Col(head, NameWords, used);
            s.Status = Col(head, StatusWords, used);
            s.Verify = Col(head, VerifyWords, used);
            // Separate date and time columns are looked up only when no combined moment column was
            // found.
            if (s.When < 0) { s.Date = Col(head, DateWords, used); s.Time = Col(head, TimeWords, used); }
            // A time column with no date column is read as the moment on its own.
            if (s.When < 0 && s.Date < 0 && s.Time >= 0) { s.When = s.Time; s.Time = -1; }
            s.ProfileId = "generic";
            foreach (AttFileProfile p in AttFileProfiles.All)
            {
                if (p.Marks.Length == 0) continue;
                int hits = 0;
                // Marks are compared with whole normalised headings. A profile needs two hits, or
                // all of its marks if it has fewer than two, and the first such profile in the
                // list wins.
                foreach (string m in p.Marks) foreach (string c in head) if (Norm(c) == m) hits++;
                if (hits >= Math.Min(2, p.Marks.Length)) { s.ProfileId = p.Id; break; }
            }
            s.MonthFirst = GuessMonthFirst(rows, s);
            return s;
        }

        static bool GuessMonthFirst(List<string[]> rows, AttFileSession s)
        {
            int col = s.When >= 0 ? s.When : s.Date;
            if (col < 0) return false;
            // Scans data rows for the first that settles the order. A first part over 12 can only
            // be a day, so that means day-first; a second part over 12 means month-first.
            // Year-first and ambiguous dates are skipped, and if no row settles it, day-first is
            // assumed.
            for (int r = s.HeaderRow + 1; r < rows.Count; r++)
            {
                if (col >= rows[r].Length) continue;
                // Only the text before a space or T is read, split on slash, dash or dot.
                string[] p = Trim(rows[r][col]).Split(' ', 'T')[0].Split('/', '-', '.');
                if (p.Length != 3 || p[0].Length == 4) continue;
                int a, b;
                if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out a)
                    || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out b)) continue;
                if (a > 12) return false;
                if (b > 12) return true;
            }
            return false;
        }

        static string Trim(string s) { return (s ?? "").Trim().Trim('"').Trim(); }

        /// <summary>A date and a time (or one cell with both) as a wall-clock moment. Dates may be
        /// year-first, or day- or month-first as the file says; times 24-hour or with AM/PM;
        /// an Excel serial number is read as such.</summary>
        public static bool When(string dateCell, string timeCell, bool monthFirst, out DateTime at)
        {
            at = DateTime.MinValue;
            string d = Trim(dateCell), t = Trim(timeCell);
            if (d.Length == 0) return false;
            double serial;
            // A lone number between 30000 and 80000 with no time cell is read as an OLE Automation
            // date, the serial form spreadsheets use, whose fraction is the time of day.
            if (t.Length == 0 && double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) && serial > 30000 && serial < 80000)
            {
                try { at = DateTime.FromOADate(serial); return true; } catch (ArgumentException) { return false; }
            }
            string datePart = d, timePart = t;
            int sp = d.IndexOfAny(new[] { ' ', 'T' });
            // With no separate time cell, a date cell holding both is split at its first space or
            // T.
            if (sp > 0 && timePart.Length == 0) { datePart = d.Substring(0, sp); timePart = d.Substring(sp + 1).Trim(); }
            string[] p = datePart.Split('/', '-', '.');
            if (p.Length != 3) return false;
            int y, m, day;
            int[] n = new int[3];
            for (int i = 0; i < 3; i++)
                if (!int.TryParse(p[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
            // A four-digit first part means year, month, day. Otherwise the year is last and
            // monthFirst decides the order of the first two parts.
            if (p[0].Length == 4) { y = n[0]; m = n[1]; day = n[2]; }
            else { y = n[2]; if (monthFirst) { m = n[0]; day = n[1]; } else { day = n[0]; m = n[1]; } }
            // Two-digit years are taken as 20xx. A year outside 2000 to 2100, a bad month, or a
            // day past the month's end rejects the cell.
            if (y < 100) y += 2000;
            if (y < 2000 || y > 2100 || m < 1 || m > 12 || day < 1 || day > DateTime.DaysInMonth(y, m)) return false;
            int seconds = 0;
            if (timePart.Length > 0)
            {
                double tserial;
                // A time with no colon that lies between 0 and 1 is a fraction of a day, so 0.5
                // gives 43200 seconds, which is 12:00.
                if (timePart.IndexOf(':') < 0 && double.TryParse(timePart, NumberStyles.Float, CultureInfo.InvariantCulture, out tserial) && tserial >= 0 && tserial < 1)
                    seconds = (int)Math.Round(tserial * 86400);
                else
                {
                    string tp = timePart.ToUpperInvariant();
                    // AM and PM are read from the end after upper-casing: 12 AM becomes hour 0 and
                    // 1 PM becomes 13, while 12 PM stays 12.
                    bool pm = tp.EndsWith("PM", StringComparison.Ordinal), am = tp.EndsWith("AM", StringComparison.Ordinal);
                    if (pm || am) tp = tp.Substring(0, tp.Length - 2).Trim();
                    string[] q = tp.Split(':');
                    int h, mi = 0, se = 0;
                    // Hours and minutes are required, seconds are optional, and any fractional
                    // seconds are dropped.
                    if (q.Length < 2 || !int.TryParse(q[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)
                        || !int.TryParse(q[1], NumberStyles.None, CultureInfo.InvariantCulture, out mi)
                        || (q.Length > 2 && !int.TryParse(q[2].Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out se))) return false;
                    if (pm && h < 12) h += 12;
                    if (am && h == 12) h = 0;
                    // Out-of-range parts reject the cell rather than rolling over into the next
                    // minute, hour or day.
                    if (h > 23 || mi > 59 || se > 59) return false;
                    seconds = h * 3600 + mi * 60 + se;
                }
            }
            // The result is a wall-clock time with no zone; Parse places it in the device's zone.
            at = new DateTime(y, m, day).AddSeconds(seconds);
            return true;
        }

        /// <summary>A status cell as the device's number (0 in, 1 out, 2 break, 3 back, 4 and 5
        /// overtime in and out); -1 when it says nothing known.</summary>
        public static int Status(string cell)
        {
            // Spaces are removed and underscores become hyphens before matching, so "Check In"
            // reads as checkin (0) and "OT_In" as ot-in (4).
            string c = Norm(cell).Replace(" ", "").Replace("_", "-");
            int n;
            // Numeric statuses outside 0 to 5 give -1 rather than the number.
            if (int.TryParse(c, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return n >= 0 && n <= 5 ? n : -1;
            switch (c)
            {
                case "c/in": case "checkin": case "check-in": case "in": case "clockin": case "onduty": case "i": case "دخول": return 0;
                case "c/out": case "checkout": case "check-out": case "out": case "clockout": case "offduty": case "o": case "خروج": return 1;
                case "breakout": case "break-out": case "break": return 2;
                case "breakin": case "break-in": case "back": return 3;
                case "ot-in": case "otin": case "overtimein": return 4;
                case "ot-out": case "otout": case "overtimeout": return 5;
                default: return -1;
            }
        }

        static int Verify(string cell)
        {
            string c = Norm(cell);
            int n;
            // Any whole number is kept as the device's own verify code. Words map to finger 1,
            // card 2, face 15, palm 25 and password or PIN 0, and anything else gives -1.
            if (int.TryParse(c, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return n;
            if (c.Contains("finger") || c == "fp") return 1;
            if (c.Contains("card") || c == "rf") return 2;
            if (c.Contains("face")) return 15;
            if (c.Contains("palm")) return 25;
            if (c.Contains("pass") || c == "pwd" || c == "pin") return 0;
            return -1;
        }

        /// <summary>
        /// A negative column or a short row gives an empty cell rather than an error.
        /// </summary>
        static string Cell(string[] row, int col) { return col >= 0 && col < row.Length ? Trim(row[col]) : ""; }

        /// <summary>Reads the data rows of the book as raw punches of the device, in its zone. Rows
        /// with no code or no readable time are counted as issues.</summary>
        public static AttFileResult Parse(ImpBook book, AttFileSession s, AttDevice dev, TimeZoneInfo zone, string received)
        {
            var res = new AttFileResult();
            // Nothing is read without a valid sheet, a code column, and either a moment column or
            // a date column.
            if (book == null || s.Sheet < 0 || s.Sheet >= book.Sheets.Count || s.Code < 0 || (s.When < 0 && s.Date < 0)) return res;
            List<string[]> rows = book.Sheets[s.Sheet].Rows;
            for (int r = s.HeaderRow + 1; r < rows.Count; r++)
            {
                string[] row = rows[r];
                bool blank = true;
                // Wholly blank rows are skipped without counting. Every other row counts toward
                // Rows even if it then fails.
                foreach (string c in row) if (Trim(c).Length > 0) { blank = false; break; }
                if (blank) continue;
                res.Rows++;
                string code = RawPunch.CleanCode(Cell(row, s.Code));
                // Issues cite r + 1, the 1-based row number within the sheet.
                if (code.Length == 0) { res.Issues.Add(L.T("att_issue_code", r + 1)); continue; }
                DateTime wall;
                bool ok = s.When >= 0 ? When(Cell(row, s.When), "", s.MonthFirst, out wall)
                                      : When(Cell(row, s.Date), Cell(row, s.Time), s.MonthFirst, out wall);
                DateTimeOffset when = DateTimeOffset.MinValue;
                // A row becomes a time issue both when its cells do not parse and when
                // RawPunch.Instant cannot place the wall time in the zone.
                if (!ok || !RawPunch.Instant(wall, zone, ref when)) { res.Issues.Add(L.T("att_issue_time", r + 1)); continue; }
                int v = s.Verify >= 0 ? Verify(Cell(row, s.Verify)) : -1;
                // A device with no serial gets FILE as the punch serial. Status and name columns
                // are optional; when absent, the punch gets status -1 and an empty name.
                res.Punches.Add(new RawPunch
                {
                    Device = dev.Id, Serial = dev.Serial.Length > 0 ? dev.Serial : "FILE", Code = code,
                    DeviceTime = wall.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Zone = zone.Id, At = Stamps.Iso(when), Status = s.Status >= 0 ? Status(Cell(row, s.Status)) : -1,
                    Via = PunchRules.Via(v), Source = "file", Received = received, Name = HrKeys.Cut(Cell(row, s.Name), 60)
                });
                // First and Last track the span of wall-clock dates read. Both start at the
                // minimum value, so the first good row sets both.
                if (res.First == DateTime.MinValue || wall.Date < res.First) res.First = wall.Date;
                if (wall.Date > res.Last) res.Last = wall.Date;
            }
            return res;
        }
    }
}
