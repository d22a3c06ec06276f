using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// An attendance device the desk takes punches from: polled over the LAN ("bridge") or read
    /// from its export files ("file"). What its status numbers mean, whether its punches are
    /// applied straight away (trusted) or wait for approval, and what it last reported.
    /// </summary>
    public class AttDevice
    {
        public string Id = "";
        public string Name = "";
        public string Brand = "";
        public string Model = "";
        /// <summary>bridge or file.</summary>
        public string Route = "bridge";
        /// <summary>ok or blocked (a blocked device's punches are refused).</summary>
        public string Status = "ok";
        /// <summary>How a punch's kind is read (AttKeys.Meanings).</summary>
        public string Meaning = "status";
        public bool Trusted = true;
        /// <summary>Punches from before this day are refused as old.</summary>
        public string Since = "";
        public string Note = "";
        public string Serial = "";
        public string Firmware = "";
        public int DriftSec;
        public string DeviceClock = "";
        public string LastSeen = "";
        public string LastPunch = "";
        public int Users;

        public static AttDevice Find(List<AttDevice> all, string id)
        {
            if (all == null || string.IsNullOrEmpty(id)) return null;
            foreach (AttDevice d in all) if (d.Id == id) return d;
            return null;
        }

        /// <summary>A serial as stored: letters and digits, upper case, at most 40.</summary>
        public static string CleanSerial(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").Trim().ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-') sb.Append(c);
            return sb.Length > 40 ? sb.ToString(0, 40) : sb.ToString();
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("name", Name).Set("brand", Brand).Set("model", Model).Set("route", Route)
                .Set("status", Status).Set("meaning", Meaning).Set("trusted", Trusted).Set("since", Since).Set("note", Note)
                .Set("serial", Serial).Set("firmware", Firmware).Set("drift", DriftSec).Set("clock", DeviceClock)
                .Set("seen", LastSeen).Set("last_punch", LastPunch).Set("users", Users);
        }

        public static AttDevice FromJson(object v)
        {
            if (v == null) return null;
            var d = new AttDevice
            {
                Id = JsonText.Str(v, "id"), Name = JsonText.Str(v, "name"), Brand = JsonText.Str(v, "brand"), Model = JsonText.Str(v, "model"),
                Route = JsonText.Str(v, "route", "bridge") == "file" ? "file" : "bridge",
                Status = JsonText.Str(v, "status", "ok") == "blocked" ? "blocked" : "ok",
                Meaning = JsonText.Str(v, "meaning", "status"), Trusted = JsonText.Bool(v, "trusted", true),
                Since = JsonText.Str(v, "since"), Note = JsonText.Str(v, "note"), Serial = JsonText.Str(v, "serial"),
                Firmware = JsonText.Str(v, "firmware"), DriftSec = JsonText.Int(v, "drift"), DeviceClock = JsonText.Str(v, "clock"),
                LastSeen = JsonText.Str(v, "seen"), LastPunch = JsonText.Str(v, "last_punch"), Users = JsonText.Int(v, "users")
            };
            if (System.Array.IndexOf(AttKeys.Meanings, d.Meaning) < 0) d.Meaning = "status";
            return d.Id.Length > 0 ? d : null;
        }
    }
}
