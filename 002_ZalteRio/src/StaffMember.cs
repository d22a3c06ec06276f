using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// One person on the staff list (staff.txt): the card, the login links, the PIN and card
    /// hashes, the pay figures and the weekly schedule. One tab-separated line per person.
    /// </summary>
    public class StaffMember
    {
        public string Id = "";
        public string Name = "";
        public string Phone = "";
        public string Role = "";
        /// <summary>The start day, yyyy-MM-dd, or "".</summary>
        public string Start = "";
        /// <summary>The linked till login, or "".</summary>
        public string UserId = "";
        /// <summary>The linked delivery driver, or "".</summary>
        public string DriverId = "";
        public bool Active = true;
        public string PinSalt = "";
        public string PinHash = "";
        public string CardHash = "";
        /// <summary>Monthly salary in minor units; 0 when none is set.</summary>
        public long Salary;
        /// <summary>The person's own commission percent; null means the shop's rules apply.</summary>
        public decimal? Commission;
        public List<ScheduleDay> Schedule = new List<ScheduleDay>();

        const int PinRounds = 10000;

        public bool HasPin { get { return PinHash.Length > 0 && PinSalt.Length > 0; } }
        public bool HasCard { get { return CardHash.Length > 0; } }

        /// <summary>A PIN is 4 to 8 digits.</summary>
        public static bool ValidPin(string pin)
        {
            if (pin == null || pin.Length < 4 || pin.Length > 8) return false;
            foreach (char c in pin) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>Stores a salted hash of the PIN; the PIN itself is never kept.</summary>
        public void SetPin(string pin)
        {
            byte[] salt = TillSigning.RandomBytes(16);
            PinSalt = TillSigning.Hex(salt);
            PinHash = HashPin(pin ?? "", salt);
        }

        public bool CheckPin(string pin)
        {
            if (!HasPin || pin == null) return false;
            byte[] salt;
            try { salt = TillSigning.FromHex(PinSalt); } catch (FormatException) { return false; }
            return TillSigning.SameHex(HashPin(pin, salt), PinHash);
        }

        static string HashPin(string pin, byte[] salt)
        {
            using (var k = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pin), salt, PinRounds))
                return TillSigning.Hex(k.GetBytes(32));
        }

        /// <summary>The hash a card is kept under: the scope ("desk") in front of the normalized
        /// code, so the same card hashes differently elsewhere. "" for a code too short to be a card.</summary>
        public static string CardHashOf(string scope, string code)
        {
            string c = Cards.Normalize(code ?? "");
            if (c.Length < 6) return "";
            return TillSigning.Sha256Hex(Encoding.UTF8.GetBytes((scope ?? "") + "|" + c));
        }

        /// <summary>The active person holding this card hash, or null.</summary>
        public static StaffMember OfCard(List<StaffMember> all, string hash)
        {
            if (all == null || string.IsNullOrEmpty(hash)) return null;
            foreach (StaffMember m in all)
                if (m.Active && m.CardHash.Length > 0 && TillSigning.SameHex(m.CardHash, hash)) return m;
            return null;
        }

        public static StaffMember Find(List<StaffMember> all, string id)
        {
            if (all == null || string.IsNullOrEmpty(id)) return null;
            foreach (StaffMember m in all) if (m.Id == id) return m;
            return null;
        }

        /// <summary>Trimmed, one line, at most max characters.</summary>
        public static string Cut(string s, int max)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(c < ' ' ? ' ' : c);
            string t = sb.ToString().Trim();
            return t.Length > max ? t.Substring(0, max).TrimEnd() : t;
        }

        // ---- staff.txt -------------------------------------------------------------------

        /// <summary>id, name, phone, role, start, user, driver, active, salt, pin hash, card hash,
        /// salary, own %, schedule ("d=from-to;...").</summary>
        public string ToLine()
        {
            var sched = new List<string>();
            foreach (ScheduleDay d in Schedule)
                sched.Add(d.Day.ToString(CultureInfo.InvariantCulture) + "=" + d.From.ToString(CultureInfo.InvariantCulture)
                    + "-" + d.To.ToString(CultureInfo.InvariantCulture));
            return string.Join("\t", new[] {
                Id, Cut(Name, 60), Cut(Phone, 32), Cut(Role, 40), Start, UserId, DriverId, Active ? "1" : "0",
                PinSalt, PinHash, CardHash, Salary.ToString(CultureInfo.InvariantCulture),
                Commission.HasValue ? Commission.Value.ToString(CultureInfo.InvariantCulture) : "",
                string.Join(";", sched.ToArray()) });
        }

        public static StaffMember FromLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 2 || f[0].Trim().Length == 0) return null;
            Func<int, string> at = i => i < f.Length ? f[i] : "";
            var m = new StaffMember
            {
                Id = f[0].Trim(), Name = at(1), Phone = at(2), Role = at(3), Start = at(4),
                UserId = at(5), DriverId = at(6), Active = at(7) != "0",
                PinSalt = at(8), PinHash = at(9), CardHash = at(10)
            };
            long sal;
            if (long.TryParse(at(11), NumberStyles.Integer, CultureInfo.InvariantCulture, out sal) && sal > 0) m.Salary = sal;
            decimal pct;
            if (at(12).Length > 0 && decimal.TryParse(at(12), NumberStyles.Number, CultureInfo.InvariantCulture, out pct)) m.Commission = pct;
            foreach (string part in at(13).Split(';'))
            {
                int eq = part.IndexOf('='), dash = part.IndexOf('-', eq + 1);
                if (eq <= 0 || dash < 0) continue;
                int day, from, to;
                if (int.TryParse(part.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out day)
                    && int.TryParse(part.Substring(eq + 1, dash - eq - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out from)
                    && int.TryParse(part.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out to)
                    && day >= 0 && day < 7 && from >= 0 && from < 1440 && to >= 0 && to < 1440)
                    m.Schedule.Add(new ScheduleDay { Day = day, From = from, To = to });
            }
            return m;
        }

        /// <summary>The schedule entry for a weekday, or null on a day off.</summary>
        public ScheduleDay ScheduleOn(DayOfWeek d)
        {
            foreach (ScheduleDay s in Schedule) if (s.Day == (int)d) return s;
            return null;
        }
    }
}
