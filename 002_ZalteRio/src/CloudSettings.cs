using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // The store's settings, kept in two layers.
    //
    //   SHOP state -- names, currency, tax, which functions the till shows,
    //   kitchen rules, the receipt -- lives in the cloud copy: a change is
    //   kept there at once and queued, and Save pushes the queue to the
    //   store. A push that fails puts its edits back in the queue.
    //
    //   LOCAL keys (the till's own machine) never enter the cloud copy; they
    //   are read from and written to the local file only.
    public class CloudSettings : SettingsStore
    {
        // The till's own machine — printer, paper, number pad, kitchen pc.
        // Prefix match, so every logo_/scanner_/scale_ key is local too.
        static readonly string[] LocalPrefixes = new string[] {
            "printer", "paper_mm", "printable_mm", "shift_mm", "top_mm",
            "font_scale", "copies", "logo_mm", "feed_mm", "print_desc",
            "label_", "drawer_", "cust_", "kitchen_path", "kitchen_port",
            "kitchen_server", "kitchen_connect", "kitchen_autohide", "web_",
            "scale_", "till_", "link_", "cloud_", "mode", "language",
            "a4_printer", "smtp_", "summary_", "eta_", "update_", "integrate_",
            "feed_", "card_gap_ms", "last_backup", "auto_backup",
            "expiry_alert_day", "store_type", "feat_cust_display",
            "invoice_format",
            "pay_qr_", "brand",
            "shortcuts_", "admin_pin", "users_nudge", "relay_", "diag_",
            "email_", "win_", "ui_scale",
        };

        /// <summary>
        /// Keys written to the cloud copy even before the cloud has sent a value for them; feat_
        /// keys are added by prefix in IsShopKey.
        /// </summary>
        static readonly HashSet<string> ShopKeys = new HashSet<string> {
            "shop_name", "receipt_header", "receipt_footer", "currency",
            "print_on_sale", "ask_amount", "hide_out_of_stock",
            "low_stock_threshold", "expiry_warn_days", "cost_rise_pct",
            "margin_floor_pct", "slow_days", "slow_mail",
            "parties_enabled", "kitchen_enabled", "kitchen_print", "vat_percent",
            "vat_mode", "vat_number", "service_percent", "discount_max_percent",
            "table_count", "cat_noprint", "drawer_on_sale", "alt_name_show",
            "receipt_alt_name", "review_link",
        };

        Dictionary<string, string> _cloud = new Dictionary<string, string>();
        Dictionary<string, object> _pending = new Dictionary<string, object>();

        public CloudSettings(string path) : base(path) { }

        // A null key or one matching a local prefix stays on this machine.
        public static bool LocalOnly(string key)
        {
            // A null key is treated as local, so it never reaches the cloud dictionary, which
            // would throw on it.
            if (key == null) return true;
            foreach (string p in LocalPrefixes)
                if (key == p || key.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        static bool IsShopKey(string key)
        {
            return ShopKeys.Contains(key) || key.StartsWith("feat_", StringComparison.Ordinal);
        }

        // Replaces the whole cloud copy; cat_noprint survives a bootstrap
        // that doesn't carry it.
        public void ReplaceCloud(
            Dictionary<string, string> kv, List<string> noPrint)
        {
            lock (this)
            {
                if (kv != null)
                {
                    string keep;
                    // Read before the dictionary is replaced, since the new copy may not carry it;
                    // otherwise the no-print categories would vanish.
                    _cloud.TryGetValue("cat_noprint", out keep);
                    _cloud = new Dictionary<string, string>(kv);
                    if (keep != null && !_cloud.ContainsKey("cat_noprint"))
                        _cloud["cat_noprint"] = keep;
                    // Edits still queued for Save stay on top of the new copy.
                    foreach (KeyValuePair<string, object> p in _pending)
                        _cloud[p.Key] = (string)p.Value;
                }
                if (noPrint != null)
                    _cloud["cat_noprint"] = string.Join(";", noPrint.ToArray());
            }
        }

        public Dictionary<string, string> CloudCopy
        {
            get { lock (this) { return new Dictionary<string, string>(_cloud); } }
        }

        // Cloud value wins when the row has one; otherwise the local file.
        public override string Get(string key, string def)
        {
            if (!LocalOnly(key))
            {
                lock (this)
                {
                    string v;
                    if (_cloud.TryGetValue(key, out v)) return v;
                }
            }
            return base.Get(key, def);
        }

        public override void Set(string key, string value)
        {
            bool shop;
            lock (this)
            {
                // A key already in the cloud copy is shop state too, so values the cloud sent stay
                // cloud-side even if they're not listed here.
                shop = !LocalOnly(key) && (IsShopKey(key) || _cloud.ContainsKey(key));
            }
            if (!shop)
            {
                base.Set(key, value);
                return;
            }
            string v = value ?? "";
            lock (this)
            {
                string old;
                // An unchanged value queues nothing, so Save doesn't push edits that change
                // nothing.
                if (_cloud.TryGetValue(key, out old) && old == v) return;
                _cloud[key] = v;
                _pending[key] = v;
            }
        }

        public override void Save()
        {
            // The local file is written first, so a failing push never loses machine settings.
            base.Save();
            Dictionary<string, object> batch;
            lock (this)
            {
                if (_pending.Count == 0) return;
                batch = _pending;
                // Swapped under the lock so edits made during the push go into a fresh queue and
                // are not lost or sent twice.
                _pending = new Dictionary<string, object>();
            }
            try
            {
                CloudLink.PushSettings(batch);
            }
            catch (Exception)
            {
                // Put the edits back unless a newer one for the same key
                // arrived meanwhile.
                lock (this)
                {
                    foreach (KeyValuePair<string, object> kv in batch)
                        if (!_pending.ContainsKey(kv.Key)) _pending[kv.Key] = kv.Value;
                }
                // Rethrown after requeueing so the caller sees the failure; the edits go out with
                // the next Save.
                throw;
            }
        }
    }
}
