/*
 * Holds one staff member's HR file and converts it to and from JSON. Pay basis, fixed pay, the
 * join and leave days and the has-left test are worked out from the stored strings and amounts on
 * each read, so they always follow the latest field values. ToJson can leave out the whole pay and
 * bank block. A record saved that way comes back from FromJson with those fields at their
 * defaults. FromJson also folds unknown employment types and statuses into full and active, and
 * Find looks a person up by staff id in a list.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The HR file of one person on the staff list: the job, the person, the pay and bank
    /// details, the device code and the log. Money is in minor units; days are yyyy-MM-dd.
    /// </summary>
    public class HrEmployee
    {
        public string StaffId = "";
        public string JobTitle = "";
        public string Department = "";
        /// <summary>full, part or hourly.</summary>
        public string EmpType = "full";
        /// <summary>active, leave or left.</summary>
        public string Status = "active";
        public string Joined = "";
        public string ProbationEnd = "";
        public string LeftOn = "";
        public string LeftReason = "";
        public string Dob = "";
        /// <summary>The code the person has on the attendance devices.</summary>
        public string DeviceCode = "";
        public string Nationality = "";
        public string Phone = "";
        public string Email = "";
        public string EmergencyName = "";
        public string EmergencyPhone = "";
        public string Notes = "";
        /// <summary>bank, cash or mixed.</summary>
        public string PayMethod = "bank";
        /// <summary>The pay basis chosen on the file; "" follows the employment type.</summary>
        public string PayBasisSet = "";
        public string BankName = "";
        public string Iban = "";
        public string AccountNo = "";
        public string WpsPersonId = "";
        public string WpsRouting = "";
        public long Basic, Housing, Transport, Other;
        public long HourlyRate, DailyRate, PieceRate;
        /// <summary>With the mixed method: the part paid in cash.</summary>
        public long CashPart;
        public List<HrNote> Log = new List<HrNote>();

        /// <summary>monthly, weekly, daily, hourly or piece.</summary>
        public string PayBasis { get { return PayBasisSet.Length > 0 ? PayBasisSet : EmpType == "hourly" ? "hourly" : "monthly"; } }
        /// <summary>
        /// Sums the four fixed parts in minor units: Basic 500000 + Housing 200000 + Transport
        /// 50000 + Other 0 gives 750000. The hourly, daily and piece rates and CashPart are not
        /// part of it.
        /// </summary>
        public long Fixed { get { return Basic + Housing + Transport + Other; } }
        public DateTime LeftDay { get { return HrKeys.ParseDay(LeftOn); } }
        public DateTime JoinedDay { get { return HrKeys.ParseDay(Joined); } }
        /// <summary>
        /// True when Status is left, or when LeftOn parses to a day other than DateTime.MinValue
        /// that falls strictly before HrDesk.Today. Someone whose leaving day is today still counts
        /// as not left.
        /// </summary>
        public bool HasLeft { get { return Status == "left" || (LeftDay != DateTime.MinValue && LeftDay < HrDesk.Today); } }

        /// <summary>
        /// Linear search that returns the first match. It returns null for a null list, an empty id
        /// or no match, and with duplicate staff ids the earlier entry wins.
        /// </summary>
        public static HrEmployee Find(List<HrEmployee> all, string staffId)
        {
            if (all == null || string.IsNullOrEmpty(staffId)) return null;
            foreach (HrEmployee e in all) if (e.StaffId == staffId) return e;
            return null;
        }

        /// <summary>The record as JSON; without pay, the pay and bank fields are left out.</summary>
        public JsonObj ToJson(bool pay)
        {
            // Log notes are written in list order. FromJson adds them back in array order, so the
            // order survives a round trip.
            var log = new List<object>();
            foreach (HrNote n in Log) log.Add(n.ToJson());
            var o = JsonText.Obj()
                .Set("staff", StaffId).Set("title", JobTitle).Set("dept", Department).Set("type", EmpType)
                .Set("status", Status).Set("joined", Joined).Set("probation", ProbationEnd).Set("left", LeftOn)
                .Set("left_reason", LeftReason).Set("dob", Dob).Set("code", DeviceCode).Set("nat", Nationality)
                .Set("phone", Phone).Set("email", Email).Set("em_name", EmergencyName).Set("em_phone", EmergencyPhone)
                .Set("notes", Notes).Set("log", log);
            // The pay block is added only when pay is true. PayBasisSet is written as stored, not
            // the derived PayBasis, so an empty choice stays empty after reload and keeps
            // following EmpType.
            if (pay)
                o.Set("method", PayMethod).Set("basis", PayBasisSet).Set("bank", BankName).Set("iban", Iban)
                 .Set("account", AccountNo).Set("wps_id", WpsPersonId).Set("wps_routing", WpsRouting)
                 .Set("basic", Basic).Set("housing", Housing).Set("transport", Transport).Set("other", Other)
                 .Set("hourly", HourlyRate).Set("daily", DailyRate).Set("piece", PieceRate).Set("cash_part", CashPart);
            return o;
        }

        public static HrEmployee FromJson(object v)
        {
            if (v == null) return null;
            var e = new HrEmployee
            {
                StaffId = JsonText.Str(v, "staff"),
                JobTitle = JsonText.Str(v, "title"), Department = JsonText.Str(v, "dept"),
                EmpType = JsonText.Str(v, "type", "full"), Status = JsonText.Str(v, "status", "active"),
                Joined = JsonText.Str(v, "joined"), ProbationEnd = JsonText.Str(v, "probation"), LeftOn = JsonText.Str(v, "left"),
                LeftReason = JsonText.Str(v, "left_reason"), Dob = JsonText.Str(v, "dob"), DeviceCode = JsonText.Str(v, "code"),
                Nationality = JsonText.Str(v, "nat"), Phone = JsonText.Str(v, "phone"), Email = JsonText.Str(v, "email"),
                EmergencyName = JsonText.Str(v, "em_name"), EmergencyPhone = JsonText.Str(v, "em_phone"), Notes = JsonText.Str(v, "notes"),
                PayMethod = JsonText.Str(v, "method", "bank"), PayBasisSet = JsonText.Str(v, "basis"), BankName = JsonText.Str(v, "bank"),
                Iban = JsonText.Str(v, "iban"), AccountNo = JsonText.Str(v, "account"), WpsPersonId = JsonText.Str(v, "wps_id"),
                WpsRouting = JsonText.Str(v, "wps_routing"),
                Basic = JsonText.Long(v, "basic"), Housing = JsonText.Long(v, "housing"), Transport = JsonText.Long(v, "transport"),
                Other = JsonText.Long(v, "other"), HourlyRate = JsonText.Long(v, "hourly"), DailyRate = JsonText.Long(v, "daily"),
                PieceRate = JsonText.Long(v, "piece"), CashPart = JsonText.Long(v, "cash_part")
            };
            // Empty or unknown employment types become full, and unknown statuses become active.
            // The derived properties and callers therefore only ever see the listed values.
            if (e.EmpType != "part" && e.EmpType != "hourly") e.EmpType = "full";
            if (e.Status != "leave" && e.Status != "left") e.Status = "active";
            // Log entries that HrNote.FromJson turns into null are dropped, one by one, instead of
            // failing the whole record.
            foreach (object n in JsonText.Arr(v, "log"))
            {
                HrNote x = HrNote.FromJson(n);
                if (x != null) e.Log.Add(x);
            }
            // A record without a staff id is rejected as null, even when every other field was
            // read.
            return e.StaffId.Length > 0 ? e : null;
        }
    }
}
