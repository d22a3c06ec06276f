using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The cloud's answer to a sale, return or void: the number (0 while only provisional), the
    /// receipt as stored, stock after the document per product, the customer's credit balance
    /// after it (when the document touched credit), the change id it made, whether the key had
    /// already been stored (Replay), and the totals.
    /// </summary>
    public sealed class CloudSaleResult
    {
        public long No;
        public string Kind = "";
        public Sale Receipt;
        public List<CloudStockDelta> Stock = new List<CloudStockDelta>();
        public bool HasCreditAfter;
        public decimal CreditAfter;
        public long ChangeId;
        /// <summary>The idempotency key had been stored already: this is the first answer again.</summary>
        public bool Replay;
        public decimal Total, Net, Vat, Service, Change;

        /// <summary>
        /// Reads {"no","kind","receipt":{sale},"stock":[{"pid","after"}],"credit_after","change_id",
        /// "_replay","total","net","vat","service","change"} (money in minor units).
        /// </summary>
        public static CloudSaleResult Parse(object a)
        {
            CloudSaleResult r = new CloudSaleResult();
            if (a == null) return r;
            r.No = JsonText.Long(a, "no");
            r.Kind = JsonText.Str(a, "kind");
            object rec = JsonText.Get(a, "receipt");
            if (rec != null) r.Receipt = CloudMap.SaleFromJson(rec);
            if (r.Receipt != null)
            {
                if (r.No == 0) r.No = r.Receipt.ReceiptNo;
                else if (r.Receipt.ReceiptNo == 0) r.Receipt.ReceiptNo = (int)r.No;
                if (r.Kind.Length == 0) r.Kind = r.Receipt.Kind;
            }
            foreach (object row in JsonText.Arr(a, "stock")) r.Stock.Add(CloudStockDelta.Parse(row));
            r.HasCreditAfter = JsonText.Has(a, "credit_after") && JsonText.Get(a, "credit_after") != null;
            if (r.HasCreditAfter) r.CreditAfter = Money.FromPiastres(JsonText.Long(a, "credit_after"));
            r.ChangeId = JsonText.Long(a, "change_id");
            r.Replay = JsonText.Bool(a, "_replay");
            r.Total = Money.FromPiastres(JsonText.Long(a, "total"));
            r.Net = Money.FromPiastres(JsonText.Long(a, "net"));
            r.Vat = Money.FromPiastres(JsonText.Long(a, "vat"));
            r.Service = Money.FromPiastres(JsonText.Long(a, "service"));
            r.Change = Money.FromPiastres(JsonText.Long(a, "change"));
            if (r.Receipt != null && r.HasCreditAfter) r.Receipt.CreditBalance = r.CreditAfter;
            return r;
        }
    }
}
