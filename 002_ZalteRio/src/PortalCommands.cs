using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The portal's command protocol on the phone-home: the reply {"ok":true,"ack":[result ids],
    /// "commands":[{"id","type","wrapped","code","token","products"}]}, the results the till keeps
    /// until acknowledged ([{"id","type","state","detail"}]), and the trial figures the ping
    /// reports.
    /// </summary>
    public static class PortalCommands
    {
        /// <summary>Results kept at most; the oldest go first.</summary>
        public const int MaxResults = 50;

        public sealed class Reply
        {
            public bool Ok;
            public List<string> Ack = new List<string>();
            public List<PortalCommand> Commands = new List<PortalCommand>();
        }

        /// <summary>Reads a reply; throws FormatException on a body that is not a JSON object.
        /// Commands without an id or a type are left out.</summary>
        public static Reply ParseReply(string body)
        {
            object o = JsonText.Parse(body ?? "");
            if (!(o is Dictionary<string, object>)) throw new FormatException("the portal's answer is not an object");
            Reply r = new Reply();
            r.Ok = JsonText.Bool(o, "ok");
            foreach (object a in JsonText.Arr(o, "ack"))
            {
                string id = Convert.ToString(a, CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(id)) r.Ack.Add(id);
            }
            foreach (object c in JsonText.Arr(o, "commands"))
            {
                PortalCommand cmd = new PortalCommand();
                cmd.Id = JsonText.Str(c, "id");
                cmd.Type = JsonText.Str(c, "type");
                cmd.Wrapped = JsonText.Str(c, "wrapped");
                cmd.Code = JsonText.Str(c, "code");
                cmd.Token = JsonText.Str(c, "token");
                cmd.Products = JsonText.Bool(c, "products");
                if (cmd.Id.Length > 0 && cmd.Type.Length > 0) r.Commands.Add(cmd);
            }
            return r;
        }

        public static List<PortalResult> ParseResults(string text)
        {
            List<PortalResult> list = new List<PortalResult>();
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return list;
            object o = JsonText.Parse(text);
            List<object> arr = o as List<object>;
            if (arr == null) return list;
            foreach (object x in arr)
            {
                PortalResult r = new PortalResult();
                r.Id = JsonText.Str(x, "id");
                r.Type = JsonText.Str(x, "type");
                r.State = JsonText.Str(x, "state");
                r.Detail = JsonText.Str(x, "detail");
                if (r.Id.Length > 0) list.Add(r);
            }
            return list;
        }

        public static string ResultsJson(List<PortalResult> list)
        {
            StringBuilder sb = new StringBuilder("[");
            bool first = true;
            if (list != null)
                foreach (PortalResult r in list)
                {
                    if (r == null) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"id\":").Append(PhoneHome.Q(r.Id)).Append(",\"type\":").Append(PhoneHome.Q(r.Type))
                      .Append(",\"state\":").Append(PhoneHome.Q(r.State)).Append(",\"detail\":").Append(PhoneHome.Q(r.Detail)).Append('}');
                }
            return sb.Append(']').ToString();
        }

        /// <summary>The results without those the portal acknowledged.</summary>
        public static List<PortalResult> DropAcked(List<PortalResult> list, List<string> ack)
        {
            List<PortalResult> kept = new List<PortalResult>();
            HashSet<string> gone = new HashSet<string>(ack ?? new List<string>(), StringComparer.Ordinal);
            foreach (PortalResult r in list ?? new List<PortalResult>()) if (!gone.Contains(r.Id)) kept.Add(r);
            return kept;
        }

        /// <summary>Adds a result; an earlier one for the same command is replaced. At most
        /// MaxResults are kept.</summary>
        public static List<PortalResult> AddResult(List<PortalResult> list, PortalResult r)
        {
            List<PortalResult> l = new List<PortalResult>(list ?? new List<PortalResult>());
            if (r == null) return l;
            l.RemoveAll(delegate(PortalResult x) { return x.Id == r.Id; });
            l.Add(r);
            while (l.Count > MaxResults) l.RemoveAt(0);
            return l;
        }

        /// <summary>The trial's end in UTC ("yyyy-MM-ddTHH:mm:ssZ"); empty for an activated copy
        /// or no known end.</summary>
        public static string TrialUntilUtc(LicenseStatus st)
        {
            if (st == null || st.Mode == LicenseMode.Activated || st.TrialEnd == DateTime.MinValue) return "";
            DateTime end = st.TrialEnd.Kind == DateTimeKind.Utc ? st.TrialEnd : st.TrialEnd.ToUniversalTime();
            return end.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Whole trial days left as seen at a moment (0 once it ended); null for an
        /// activated copy.</summary>
        public static int? TrialDaysLeft(LicenseStatus st, DateTime at)
        {
            if (st == null || st.Mode == LicenseMode.Activated) return null;
            if (st.Mode == LicenseMode.Expired) return 0;
            if (st.TrialEnd == DateTime.MinValue) return st.DaysLeft;
            double days = (st.TrialEnd - at).TotalDays;
            return days <= 0 ? 0 : (int)Math.Ceiling(days);
        }
    }
}
