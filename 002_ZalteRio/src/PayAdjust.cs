namespace ZalteRio
{
    /// <summary>Money added to or taken from one pay line by hand: a bonus, leave encashment,
    /// an addition or a deduction. The amount is positive; the kind says which way it goes.</summary>
    public class PayAdjust
    {
        public string Kind = "bonus";
        public string Label = "";
        public long Amount;
        public string Reason = "";
        public string By = "";
        public string At = "";

        public bool Deducts { get { return Kind == "deduct"; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("kind", Kind).Set("label", Label).Set("amount", Amount).Set("reason", Reason)
                .Set("by", By).Set("at", At);
        }

        public static PayAdjust FromJson(object v)
        {
            if (v == null) return null;
            var a = new PayAdjust
            {
                Kind = JsonText.Str(v, "kind", "bonus"), Label = JsonText.Str(v, "label"), Amount = JsonText.Long(v, "amount"),
                Reason = JsonText.Str(v, "reason"), By = JsonText.Str(v, "by"), At = JsonText.Str(v, "at")
            };
            return a.Amount > 0 ? a : null;
        }
    }
}
