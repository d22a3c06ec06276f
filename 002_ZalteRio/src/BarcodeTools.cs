/*
 * Gives products generated barcodes in one of two ways: in cloud mode it calls server endpoints
 * that reserve or generate codes, otherwise it picks a prefix with BarcodeGen and numbers codes
 * from a counter kept in settings under SeqKey. ForEditor, MakeFor and GiveMissing each call
 * Refused first, which blocks a secondary till when not in cloud mode. On the local path the
 * counter is read with Seq, advanced by BarcodeGen through ref, and written back by SaveSeq only
 * when it grew, before products are saved. When codes go under a prefix other than "29" because
 * another prefix blocked it, a notice explains this once per process.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BytesGlue.POS.Core;

namespace ZalteRio
{
    /// <summary>
    /// The places the till gives a product its own barcode, without reusing a code
    /// that is already on another product.
    /// </summary>
    public static class BarcodeTools
    {
        public const string SeqKey = "barcode_seq";

        /// <summary>
        /// Static, so after ForEditor or MakeFor has shown the moved notice once, neither shows it
        /// again while the process runs; GiveMissing puts that text in its own summary instead.
        /// </summary>
        static bool _toldMoved;

        /// <summary>
        /// The scale-label prefix this till recognises at the counter, or empty when
        /// scale barcodes are turned off.
        /// </summary>
        public static string LocalScalePrefix()
        {
            // Empty when the feature is off; otherwise the stored prefix, default "2", is passed
            // through CleanPrefix.
            if (!Store.Feature("feat_scale_barcodes")) return "";
            return BarcodeGen.CleanPrefix(Store.Settings.Get("scale_prefix", "2"));
        }

        public static List<string> ScalePrefixes()
        {
            // Holds at most one prefix; it is empty when the feature is off or the cleaned prefix
            // is empty.
            var list = new List<string>();
            string p = LocalScalePrefix();
            if (p.Length > 0) list.Add(p);
            return list;
        }

        // The last number used for a generated code.
        public static long Seq()
        {
            long v;
            // Missing, unparsable or non-positive values all give 0: "abc" and "-5" both read as
            // 0, and "120" reads as 120.
            if (!long.TryParse(Store.Settings.Get(SeqKey, "0"), System.Globalization.NumberStyles.Integer,
                Fmt.Inv, out v) || v <= 0) v = 0;
            return v;
        }

        // Remembers how high the codes went, so the cache cannot grow stale and
        // undercount the next time a product is made.
        static void SaveSeq(long seq)
        {
            // The stored counter only grows: with 120 stored, saving 100 or 120 writes nothing.
            if (seq <= Seq()) return;
            Store.Settings.Set(SeqKey, seq.ToString(Fmt.Inv));
            Store.Settings.Save();
        }

        static bool Refused(IWin32Window owner)
        {
            // Only a local secondary till is refused; cloud mode always passes this check.
            if (!Store.CloudMode && TillLink.IsSecondary)
            {
                BigMsg.Info(owner, L.T("bcgen_secondary"));
                return true;
            }
            return false;
        }

        static void TellMoved(IWin32Window owner, bool moved, string blockedBy, string prefix)
        {
            // Shown only for a moved code that names what blocked it, and only the first time.
            if (!moved || _toldMoved || string.IsNullOrEmpty(blockedBy)) return;
            _toldMoved = true;
            BigMsg.Info(owner, L.T("bcgen_moved", blockedBy, prefix));
        }

        /// <summary>A single product's barcode, for the editor. Returns the code, or null if
        /// it could not be made today.</summary>
        public static string ForEditor(IWin32Window owner, Product p, bool isNew)
        {
            if (Refused(owner)) return null;
            // New products only reserve a code, while existing ones ask the server to generate
            // one, replacing a barcode they already have, and the result is adopted with its
            // version "v".
            if (Store.CloudMode)
            {
                try
                {
                    JsonObj body = JsonText.Obj().Set("scale_prefix", LocalScalePrefix());
                    object resp;
                    string code;
                    if (isNew)
                    {
                        body.Set("count", 1);
                        resp = CloudLink.Call<object>(() => CloudLink.Api.Post("/v1/products/barcodes/reserve", body));
                        List<object> made = JsonText.Arr(resp, "codes");
                        // An empty codes array gives "", which makes the method return null.
                        code = made.Count > 0 ? Convert.ToString(made[0], Fmt.Inv) : "";
                    }
                    else
                    {
                        body.Set("replace", !Fmt.IsBlank(p.Barcode));
                        resp = CloudLink.Call<object>(
                            () => CloudLink.Api.Post("/v1/products/" + Uri.EscapeDataString(p.Id) + "/barcode/generate", body));
                        code = JsonText.Str(resp, "barcode");
                        if (code.Length > 0) CloudLink.AdoptBarcode(p, code, JsonText.Long(resp, "v"));
                    }
                    if (code.Length == 0) return null;
                    List<object> blocked = JsonText.Arr(resp, "blocked_by");
                    TellMoved(owner, JsonText.Bool(resp, "moved"),
                        blocked.Count > 0 ? Convert.ToString(blocked[0], Fmt.Inv) : "",
                        JsonText.Str(resp, "prefix"));
                    return code;
                }
                catch (Exception ex) when (ex is CloudException || ex is InvalidOperationException)
                {
                    Store.Log(ex);
                    BigMsg.Error(owner, L.T("bcgen_failed", ex.Message), ex);
                    return null;
                }
            }
            else
            {
                List<string> blockedBy;
                // A null prefix means none could be used; blockedBy then lists what is named in
                // the message.
                string prefix = BarcodeGen.Pick(ScalePrefixes(), out blockedBy);
                if (prefix == null)
                {
                    BigMsg.Info(owner, L.T("bcgen_no_prefix", string.Join(", ", blockedBy.ToArray())));
                    return null;
                }
                long seq = Seq();
                HashSet<string> taken = BarcodeGen.Codes(Store.Products);
                // Next skips any code already on a product and advances seq past the codes it
                // tried.
                string code = BarcodeGen.Next(prefix, ref seq, taken.Contains);
                SaveSeq(seq);
                // Any prefix other than "29" counts as moved.
                TellMoved(owner, prefix != "29", blockedBy.Count > 0 ? blockedBy[0] : "", prefix);
                return code;
            }
        }

        /// <summary>Give a new code to every product named that does not already have one.
        /// Returns the products to save, or null if nothing could be made today.</summary>
        public static List<Product> MakeFor(IWin32Window owner, List<Product> targets)
        {
            if (Refused(owner)) return null;
            var needs = new List<Product>();
            var index = new VariantIndex(Store.Products);
            foreach (Product p in targets)
                if (Fmt.IsBlank(p.Barcode) && !index.HasVariants(p)) needs.Add(p);
            // When nothing needs a code, the same list comes back unchanged and nothing is saved.
            if (needs.Count == 0) return targets;

            if (Store.CloudMode)
            {
                foreach (Product p in needs)
                    if (ForEditor(owner, p, false) == null) return null;
                return targets;
            }
            else
            {
                List<string> blockedBy;
                string prefix = BarcodeGen.Pick(ScalePrefixes(), out blockedBy);
                if (prefix == null)
                {
                    BigMsg.Info(owner, L.T("bcgen_no_prefix", string.Join(", ", blockedBy.ToArray())));
                    return null;
                }
                long seq = Seq();
                // Codes are assigned against all products, so they are checked against every
                // existing barcode and not only the ones in needs.
                BarcodeGen.Assign(Store.Products, needs, prefix, ref seq);
                SaveSeq(seq);
                // Saved before returning, so the codes survive a restart.
                try { Store.SaveProducts(); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, L.T("bcgen_failed", ex.Message), ex); return null; }
                TellMoved(owner, prefix != "29", blockedBy.Count > 0 ? blockedBy[0] : "", prefix);
            }
            return targets;
        }

        /// <summary>How many products still need a barcode.</summary>
        public static int MissingCount()
        {
            // Counts the products BarcodeGen.Missing returns for the whole product list.
            return BarcodeGen.Missing(Store.Products).Count;
        }

        /// <summary>
        /// Give a code to every product that is missing one, after asking once.
        /// Returns how many were given codes, so the caller can offer to reload.
        /// </summary>
        public static int GiveMissing(IWin32Window owner)
        {
            if (Refused(owner)) return 0;
            List<Product> missing = BarcodeGen.Missing(Store.Products);
            if (missing.Count == 0)
            {
                BigMsg.Info(owner, L.T("bcgen_bulk_none"));
                return 0;
            }
            List<string> blockedBy;
            string prefix = BarcodeGen.Pick(ScalePrefixes(), out blockedBy);
            if (prefix == null)
            {
                BigMsg.Info(owner, L.T("bcgen_no_prefix", string.Join(", ", blockedBy.ToArray())));
                return 0;
            }
            // The confirmation quotes the locally picked prefix even in cloud mode, where the
            // server's reply later replaces it.
            if (!BigMsg.Confirm(owner, L.T("bcgen_bulk_confirm", missing.Count, prefix))) return 0;

            var done = new List<Product>();
            bool moved = prefix != "29";
            string blocked = blockedBy.Count > 0 ? blockedBy[0] : "";
            if (Store.CloudMode)
            {
                try
                {
                    JsonObj body = JsonText.Obj().Set("scale_prefix", LocalScalePrefix());
                    object resp = CloudLink.Call<object>(
                        () => CloudLink.Api.Post("/v1/products/barcodes/generate-missing", body));
                    // Products are refreshed before lookup so the returned ids find products
                    // carrying the new codes; ids not found locally are skipped.
                    CloudLink.RefreshProducts();
                    foreach (object item in JsonText.Arr(resp, "items"))
                    {
                        Product p = Store.FindById(JsonText.Str(item, "id"));
                        if (p != null) done.Add(p);
                    }
                    // What was applied, not what was asked for.
                    prefix = JsonText.Str(resp, "prefix");
                    moved = JsonText.Bool(resp, "moved");
                    List<object> apiBlocked = JsonText.Arr(resp, "blocked_by");
                    blocked = apiBlocked.Count > 0 ? Convert.ToString(apiBlocked[0], Fmt.Inv) : "";
                }
                catch (Exception ex) when (ex is CloudException || ex is InvalidOperationException)
                {
                    Store.Log(ex);
                    BigMsg.Error(owner, L.T("bcgen_failed", ex.Message), ex);
                    return 0;
                }
            }
            else
            {
                long seq = Seq();
                BarcodeGen.Assign(Store.Products, missing, prefix, ref seq);
                SaveSeq(seq);
                try { Store.SaveProducts(); }
                catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, L.T("bcgen_failed", ex.Message), ex); return 0; }
                // Locally, every missing product counts as done once the save succeeds.
                done = missing;
            }
            string msg = L.T("bcgen_bulk_done", done.Count);
            // The moved note is added only when a blocking prefix is named.
            if (moved && !string.IsNullOrEmpty(blocked)) msg += "\n" + L.T("bcgen_moved", blocked, prefix);
            BigMsg.Info(owner, msg);
            // Label printing is offered for all products that got codes, starting with the first.
            if (done.Count > 0 && BigMsg.Confirm(owner, L.T("bcgen_print_q", done.Count)))
                using (var f = new LabelForm(done[0], done)) f.ShowDialog(owner);
            return done.Count;
        }
    }
}
