namespace ZalteRio
{
    /// <summary>One kind of leave: its code, the days a year it gives (0 = no yearly
    /// allowance), how it is paid (full, half, unpaid), whether it builds up month by month
    /// and how many days may be carried into the next year.</summary>
    public class LeaveType
    {
        public string Code = "";
        /// <summary>The name typed for it; "" keeps the built-in name of the code.</summary>
        public string Name = "";
        public decimal Days;
        public decimal Carry;
        public string Paid = "full";
        public bool Accrues;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("code", Code).Set("name", Name).Set("days", HrKeys.Dec(Days))
                .Set("carry", HrKeys.Dec(Carry)).Set("paid", Paid).Set("accrues", Accrues);
        }

        public static LeaveType FromJson(object v)
        {
            if (v == null) return null;
            var t = new LeaveType
            {
                Code = JsonText.Str(v, "code"), Name = JsonText.Str(v, "name"), Days = HrKeys.Dec(JsonText.Str(v, "days")),
                Carry = HrKeys.Dec(JsonText.Str(v, "carry")), Paid = JsonText.Str(v, "paid", "full"), Accrues = JsonText.Bool(v, "accrues")
            };
            if (t.Paid != "half" && t.Paid != "unpaid") t.Paid = "full";
            return t.Code.Length > 0 ? t : null;
        }
    }
}
