namespace ZalteRio
{
    /// <summary>The kinds of document an employee file and the shop keep.</summary>
    public static class HrDocTypes
    {
        public static readonly string[] Staff =
            { "passport", "visa", "emirates_id", "labour_card", "contract", "health_card", "driving_licence", "certificate", "other" };
        public static readonly string[] Shop =
            { "trade_licence", "establishment_card", "tenancy", "insurance", "civil_defence", "municipality", "other" };

        /// <summary>The text key of a type's name.</summary>
        public static string NameKey(string type) { return "hr_dt_" + (string.IsNullOrEmpty(type) ? "other" : type); }
    }
}
