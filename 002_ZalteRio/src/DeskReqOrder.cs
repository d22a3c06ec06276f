namespace ZalteRio
{
    /// <summary>A purchase order a request became: its id (the po\&lt;id&gt;.tsv file) and its
    /// number as shown ("PO-0012").</summary>
    public class DeskReqOrder
    {
        public string Id = "";
        public string Number = "";

        public JsonObj ToJson() { return JsonText.Obj().Set("id", Id ?? "").Set("number", Number ?? ""); }

        public static DeskReqOrder FromJson(object o)
        {
            return new DeskReqOrder { Id = JsonText.Str(o, "id"), Number = JsonText.Str(o, "number") };
        }
    }
}
