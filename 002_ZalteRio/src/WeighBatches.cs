using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// Batch yield for weighed goods: one product goes in (green coffee, a carcass, raw nuts)
    /// and up to a few come out (roasted coffee, cuts, salted nuts). The batch cost (the input
    /// at its cost plus any extra) is shared over the outputs by what they sell for (by
    /// quantity when none has a price); each output's cost becomes the average of its stock
    /// and the batch. The moves are written as kind "prep" under one reference.
    /// </summary>
    public static class WeighBatches
    {
        /// <summary>The reference a batch's moves share: "batch:&lt;input id&gt;#&lt;seq&gt;".</summary>
        public static string Reference(string inPid, Stamp stamp)
        {
            return "batch:" + (inPid ?? "") + (stamp != null && stamp.Seq > 0 ? "#" + stamp.Seq.ToString(Fmt.Inv) : "");
        }

        static Product Find(IList<Product> products, string id)
        {
            if (products == null || Fmt.IsBlank(id)) return null;
            foreach (Product p in products) if (p != null && p.Id == id) return p;
            return null;
        }

        /// <summary>Works the batch out without touching anything.</summary>
        public static YieldResult Plan(IList<Product> products, WeighConfig cfg, YieldAsk ask)
        {
            if (ask == null) return YieldResult.Fail("wgt_err_batch_in", "");
            Product inp = Find(products, ask.InPid);
            if (inp == null) return YieldResult.Fail("wgt_err_batch_in", "");
            if (ask.InQty <= 0m) return YieldResult.Fail("wgt_err_batch_qty", inp.Name);
            if (ask.ExtraCost < 0m) return YieldResult.Fail("wgt_err_batch_extra", inp.Name);
            List<WeighUnit> units = cfg != null ? cfg.Units : new List<WeighUnit>();

            // The outputs, one entry per product.
            List<YieldShare> outs = new List<YieldShare>();
            foreach (YieldOut o in ask.Outs)
            {
                if (o == null || Fmt.IsBlank(o.Pid)) continue;
                Product p = Find(products, o.Pid);
                if (p == null) return YieldResult.Fail("wgt_err_batch_product", o.Pid);
                if (p == inp) return YieldResult.Fail("wgt_err_batch_same", p.Name);
                if (o.Qty <= 0m) return YieldResult.Fail("wgt_err_batch_out_qty", p.Name);
                YieldShare have = outs.Find(delegate(YieldShare s) { return s.Product == p; });
                if (have != null) have.Qty += o.Qty;
                else outs.Add(new YieldShare { Product = p, Qty = o.Qty });
            }
            if (outs.Count == 0) return YieldResult.Fail("wgt_err_batch_out", inp.Name);

            YieldResult r = new YieldResult { Ok = true };
            r.BatchCost = Money.Round(ask.InQty * inp.Cost + ask.ExtraCost);

            // The loss, when every output is measured in the input's dimension.
            string inUnit = WeighEntry.ProductUnit(inp, units);
            if (WeighUnits.Measured(inUnit, units))
            {
                decimal made = 0m;
                bool comparable = true;
                foreach (YieldShare s in outs)
                {
                    decimal q;
                    if (!WeighUnits.Convert(s.Qty, WeighEntry.ProductUnit(s.Product, units), inUnit, units, out q)) { comparable = false; break; }
                    made += q;
                }
                if (comparable)
                {
                    if (made > ask.InQty) return YieldResult.Fail("wgt_err_batch_more", inp.Name);
                    r.LossUnit = inUnit;
                    r.LossQty = Math.Round(ask.InQty - made, 3, MidpointRounding.AwayFromZero);
                    r.LossPercent = Math.Round((ask.InQty - made) * 100m / ask.InQty, 1, MidpointRounding.AwayFromZero);
                }
            }

            // The cost shared by selling value, else by quantity.
            decimal total = 0m;
            foreach (YieldShare s in outs) total += s.Qty * s.Product.SellPrice;
            bool byValue = total > 0m;
            if (!byValue) foreach (YieldShare s in outs) total += s.Qty;
            decimal left = r.BatchCost;
            for (int i = 0; i < outs.Count; i++)
            {
                YieldShare s = outs[i];
                decimal weight = byValue ? s.Qty * s.Product.SellPrice : s.Qty;
                s.Share = i == outs.Count - 1 ? left : Money.Round(r.BatchCost * weight / total);
                left -= s.Share;
                s.UnitCost = Math.Round(s.Share / s.Qty, 4, MidpointRounding.AwayFromZero);
                decimal stock = Math.Max(0m, s.Product.Stock);
                s.NewCost = stock > 0m && s.Product.Cost > 0m
                    ? Math.Round((stock * s.Product.Cost + s.Share) / (stock + s.Qty), 4, MidpointRounding.AwayFromZero)
                    : s.UnitCost;
                r.Shares.Add(s);
            }
            return r;
        }

        /// <summary>Works the batch out and, when it holds, takes the input off, puts the
        /// outputs on at their new cost; the caller commits the batch and saves the products.</summary>
        public static YieldResult Apply(IList<Product> products, WeighConfig cfg, YieldAsk ask, IStockBatch batch, string reference, string user)
        {
            YieldResult r = Plan(products, cfg, ask);
            if (!r.Ok) return r;
            if (batch == null) throw new ArgumentNullException("batch");
            Product inp = Find(products, ask.InPid);
            batch.Move(inp, -ask.InQty, PrepBatches.Kind, reference, user);
            foreach (YieldShare s in r.Shares)
            {
                s.Product.Cost = s.NewCost;
                batch.Move(s.Product, s.Qty, PrepBatches.Kind, reference, user);
            }
            return r;
        }
    }
}
