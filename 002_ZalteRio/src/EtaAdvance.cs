using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The e-receipts of advance payments. A deposit taken as an advance is a sale receipt of one
    /// line (the advance, filed under the shop's service code) with its VAT; the part of it used in
    /// a sale, or paid back, is a return receipt against it, so its VAT is not counted twice; a
    /// plan's mark-up with VAT is a sale receipt of its own, and cancelling the plan returns it.
    /// Deposits without VAT have no e-receipt (null).
    /// </summary>
    public static class EtaAdvance
    {
        private static string MarkupKey(InsPlan p) { return "F:" + p.Id; }

        public static EtaAdvanceDoc ForTake(DepositState s)
        {
            if (s == null || !s.Advance || s.Vat <= 0) return null;
            return new EtaAdvanceDoc
            {
                Key = s.Id, Number = Fmt.IsBlank(s.Doc) ? s.Id : s.Doc, Customer = s.Customer, Name = s.Name, Phone = s.Phone,
                Amount = s.Taken, Vat = s.Vat, VatPctH = s.VatPctH, Issued = s.At, Tender = s.Tender,
                Description = L.T("dvt_doc_advance") + (Fmt.IsBlank(s.Held) ? "" : " " + s.Held)
            };
        }

        /// <summary>The part of an advance used in a sale: a return against the advance.</summary>
        public static EtaAdvanceDoc ForUse(DepositState adv, string number, long amount, long vat, string at)
        {
            if (adv == null || !adv.Advance || amount <= 0) return null;
            return new EtaAdvanceDoc
            {
                Key = adv.Id + "/" + number, RefKey = adv.Id, Number = number, IsReturn = true,
                Customer = adv.Customer, Name = adv.Name, Phone = adv.Phone,
                Amount = amount, Vat = vat, VatPctH = adv.VatPctH, Issued = at, Tender = Deposits.DepTender,
                Description = L.T("dvt_rc_used_vat") + " " + (Fmt.IsBlank(adv.Doc) ? adv.Id : adv.Doc)
            };
        }

        /// <summary>A refund of an advance: a return against it. <paramref name="n"/> above zero
        /// tells apart several documents of one event.</summary>
        public static EtaAdvanceDoc ForEvent(DepositState s, InsDeposit e, int n)
        {
            if (s == null || e == null || !s.Advance || e.Kind != "refund") return null;
            return new EtaAdvanceDoc
            {
                Key = e.Id + (n > 0 ? "-" + n.ToString(Fmt.Inv) : ""), RefKey = s.Id, Number = Fmt.IsBlank(e.Doc) ? e.Id : e.Doc,
                IsReturn = true, Customer = s.Customer, Name = s.Name, Phone = s.Phone,
                Amount = e.Amount, Vat = e.Vat, VatPctH = s.VatPctH, Issued = e.At, Tender = e.Tender,
                Description = L.T("dvt_doc_credit") + " " + (Fmt.IsBlank(s.Doc) ? s.Id : s.Doc)
            };
        }

        public static EtaAdvanceDoc ForMarkup(InsPlan p)
        {
            if (p == null || p.Fee <= 0 || p.FeeVat <= 0) return null;
            return new EtaAdvanceDoc
            {
                Key = MarkupKey(p), Number = "M" + (p.Receipt.Length > 0 ? p.Receipt : p.ReceiptNo.ToString(Fmt.Inv)),
                Customer = p.Customer, Name = p.Name, Phone = p.Phone, Amount = p.Fee, Vat = p.FeeVat, VatPctH = p.FeeVatPctH,
                Issued = p.Made, Description = L.T("ins_markup") + " " + p.Receipt
            };
        }

        public static EtaAdvanceDoc ForMarkupVoid(InsPlan p)
        {
            if (p == null || p.Fee <= 0 || p.FeeVat <= 0) return null;
            return new EtaAdvanceDoc
            {
                Key = "FV:" + p.Id, RefKey = MarkupKey(p), Number = "MV" + (p.Receipt.Length > 0 ? p.Receipt : p.ReceiptNo.ToString(Fmt.Inv)),
                IsReturn = true, Customer = p.Customer, Name = p.Name, Phone = p.Phone, Amount = p.Fee, Vat = p.FeeVat,
                VatPctH = p.FeeVatPctH, Issued = p.At, Description = L.T("ins_markup") + " " + p.Receipt
            };
        }

        /// <summary>The e-receipt of an advance document, chained to the one filed before it and,
        /// for a return, naming the document it goes back on.</summary>
        public static EtaDocument Build(EtaAdvanceDoc a, SettingsStore st, Customer cu, string previous, string parent)
        {
            DateTimeOffset at;
            string issued = EtaReceipt.Issued(Stamps.TryParseIso(a.Issued, out at) ? at : Host.Clock.NowOffset);
            decimal gross = Money.FromMinor(Math.Abs(a.Amount)), vat = Money.FromMinor(Math.Abs(a.Vat));
            decimal net = EtaReceipt.N(gross - vat), rate = EtaReceipt.N(Money.FromPctHundredths(a.VatPctH));
            string code = EtaReceipt.ServiceCode(st);
            List<object> taxes = new List<object>
            {
                JsonText.Obj().Set("taxType", "T1").Set("amount", EtaReceipt.N(vat)).Set("subType", "V009").Set("rate", rate)
            };
            decimal total = EtaReceipt.N(net + vat);
            List<object> items = new List<object>
            {
                EtaReceipt.Item(a.Key, Fmt.IsBlank(a.Description) ? a.Number : a.Description, "EGS", code, "EA", 1m, net, net, total, taxes)
            };
            return EtaReceipt.Document(issued, a.Number, previous, a.IsReturn ? parent : "", a.IsReturn, st,
                EtaReceipt.Buyer(cu ?? new Customer { Name = a.Name, Phone = a.Phone }), items, net, total, vat, 0m, a.Tender);
        }
    }
}
