using System;

namespace ZalteRio
{
    /// <summary>
    /// The tax of a plan's mark-up. The fee stays what the customer agreed to (VAT included);
    /// this sets how much of it is VAT (FeeVat at FeeVatPctH) and on which ground (FeeTax): all of
    /// it taxed ("vat"), none ("exempt", or "none" when the shop charges no VAT on it), or the part
    /// above the central bank's rate over the plan's life ("cbe").
    /// </summary>
    public static class DvtMarkup
    {
        public static void Apply(InsPlan plan, DvtPolicy pol)
        {
            if (plan == null) return;
            plan.FeeVat = 0;
            plan.FeeVatPctH = pol == null ? 0 : pol.VatPctH;
            if (plan.Fee <= 0) { plan.FeeTax = ""; return; }
            if (pol == null || !pol.Charges) { plan.FeeTax = "none"; return; }
            string tax = pol.MarkupTaxNow;
            plan.FeeTax = tax;
            if (tax == "exempt") return;
            long exempt = tax == "cbe" ? Allowed(plan, pol.CbeRateH) : 0;
            plan.FeeVat = DvtMath.TakeVat(plan.Fee, pol.VatPctH, Math.Min(plan.Fee, exempt), 0);
        }

        /// <summary>The interest the central bank's rate allows on what the plan lends, from the
        /// sale to the last instalment.</summary>
        public static long Allowed(InsPlan plan, long cbeRateH)
        {
            if (cbeRateH <= 0 || plan.Items.Count == 0) return 0;
            DateTimeOffset made;
            DateTime start = Stamps.TryParseIso(plan.Made, out made) ? made.Date : plan.Items[0].DueDate;
            DateTime end = plan.Items[plan.Items.Count - 1].DueDate;
            int days = Math.Max(0, (end - start).Days);
            return (long)Math.Round((decimal)plan.Principal * cbeRateH / 10000m * days / 365m, 0, MidpointRounding.AwayFromZero);
        }
    }
}
