using System;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A punch as a device (or its export file) gave it, kept in the raw log whatever became of
    /// it: the device, the person's code on it, the device's wall-clock time and zone, the
    /// moment that makes, the status and verify mode, and the outcome (Applied: the punch id,
    /// or unmapped, dup, future, old, blocked, hold:approval).
    /// </summary>
    public class RawPunch
    {
        public string Device = "";
        public string Serial = "";
        public string Code = "";
        /// <summary>yyyy-MM-dd HH:mm:ss on the device's clock.</summary>
        public string DeviceTime = "";
        public string Zone = "";
        /// <summary>The moment, ISO with offset.</summary>
        public string At = "";
        /// <summary>0..5 as the device numbers them, -1 for none.</summary>
        public int Status = -1;
        public string Via = "";
        /// <summary>bridge or file.</summary>
        public string Source = "";
        public string Received = "";
        public string Name = "";
        public string Applied = "";

        public DateTimeOffset Moment
        {
            get
            {
                DateTimeOffset t;
                return Stamps.TryParseIso(At, out t) ? t : DateTimeOffset.MinValue;
            }
        }

        /// <summary>A person's code as the devices and files give it: no spaces, upper case, and
        /// a number without its leading zeros ("0012" is "12").</summary>
        public static string CleanCode(string code)
        {
            var sb = new StringBuilder();
            foreach (char c in (code ?? "").Trim().ToUpperInvariant())
                if (c > ' ' && c != '\t') sb.Append(c);
            string s = sb.ToString();
            bool digits = s.Length > 0;
            foreach (char c in s) if (c < '0' || c > '9') { digits = false; break; }
            if (digits) { s = s.TrimStart('0'); if (s.Length == 0) s = "0"; }
            return s.Length > 24 ? s.Substring(0, 24) : s;
        }

        /// <summary>A device's wall-clock time placed in its zone. False (and when untouched) for
        /// no time, or a time the zone skips at a clock change.</summary>
        public static bool Instant(DateTime wall, TimeZoneInfo tz, ref DateTimeOffset when)
        {
            if (wall == DateTime.MinValue || wall.Year < 2000) return false;
            DateTime w = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
            TimeZoneInfo z = tz ?? TimeZoneInfo.Local;
            if (z.IsInvalidTime(w)) return false;
            when = new DateTimeOffset(w, z.GetUtcOffset(w));
            return true;
        }

        /// <summary>The text key of a device status, "" for none.</summary>
        public static string StatusKey(int status)
        {
            return status >= 0 && status <= 5 ? "att_st_" + status.ToString(Fmt.Inv) : "";
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("dev", Device).Set("serial", Serial).Set("code", Code).Set("time", DeviceTime)
                .Set("zone", Zone).Set("at", At).Set("status", Status).Set("via", Via).Set("src", Source)
                .Set("recv", Received).Set("name", Name).Set("applied", Applied);
        }

        public static RawPunch FromJson(object v)
        {
            if (v == null) return null;
            var r = new RawPunch
            {
                Device = JsonText.Str(v, "dev"), Serial = JsonText.Str(v, "serial"), Code = JsonText.Str(v, "code"),
                DeviceTime = JsonText.Str(v, "time"), Zone = JsonText.Str(v, "zone"), At = JsonText.Str(v, "at"),
                Status = JsonText.Int(v, "status", -1), Via = JsonText.Str(v, "via"), Source = JsonText.Str(v, "src"),
                Received = JsonText.Str(v, "recv"), Name = JsonText.Str(v, "name"), Applied = JsonText.Str(v, "applied")
            };
            return r.Code.Length > 0 && r.At.Length > 0 ? r : null;
        }
    }
}
