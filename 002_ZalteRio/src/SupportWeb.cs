/*
 * Serves the remote support dashboard. Handle splits the request into method, path and query, and
 * refuses everything once SupportSession is no longer active. It then routes to the page, a read
 * or a write, and turns any exception into a logged 500. Reading settings and products, and every
 * write, runs through SupportSession.OnUi. A write first has to pass CsrfOk and a whitelist, and
 * each real change is then recorded through SupportSession.Record. The page carries the session
 * token in its script, which sends it back on every POST.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The small dashboard a support person uses through the relay while a session is open:
    /// the till's information, a whitelist of shop settings and the products (name, category,
    /// barcode, prices, stock, active) to read and correct, and the session's log. Every change
    /// is made on the till's own thread, logged in support-log.tsv and shown at the till as a
    /// toast. Writes need the session's CSRF token (header x-csrf).
    ///
    ///   GET  /                      the page
    ///   GET  /api/info              {shop, version, machine, licence, admin, minutes_left, changes[]}
    ///   GET  /api/settings          {items:[{key, label, value}]}
    ///   POST /api/settings          {key, value}                  → {ok, value}
    ///   GET  /api/products?q=&amp;skip= {items:[{id, name, category, barcode, price, cost, price2,
    ///                                sale_price, stock, par, active}], total}
    ///   POST /api/product           {id, field, value}            → {ok, item}
    ///   GET  /api/log               {lines:[...]} (the last 200)
    /// </summary>
    public static class SupportWeb
    {
        /// <summary>The settings support may change: key → label text key.</summary>
        private static readonly string[] SettingKeys =
        {
            "shop_name", "receipt_header", "receipt_footer", "currency", "vat_percent", "vat_mode", "vat_number",
            "service_percent", "discount_max_percent", "print_on_sale", "drawer_on_sale", "low_stock_threshold",
            "hide_out_of_stock", "language", "printer", "paper_mm", "copies", "font_scale", "logo_mm",
            "kitchen_enabled", "kitchen_print", "table_count", "expiry_warn_days", "alt_name_show",
        };

        /// <summary>The product fields support may change.</summary>
        private static readonly string[] ProductFields =
        {
            "name", "category", "barcode", "price", "cost", "price2", "sale_price", "stock", "par", "active",
        };

        public static WebServer.LinkResponse Handle(string method, string path, Dictionary<string, string> headers, byte[] body)
        {
            // A missing method counts as GET, and method names are compared in upper case.
            string m = (method ?? "GET").ToUpperInvariant();
            string p = path ?? "/";
            string query = "";
            int q = p.IndexOf('?');
            // The query is cut off before routing and read later through Query.
            if (q >= 0) { query = p.Substring(q + 1); p = p.Substring(0, q); }
            // Trailing slashes are dropped, except on the root path, so "/api/log/" routes like
            // "/api/log".
            if (p.Length > 1) p = p.TrimEnd('/');
            try
            {
                // The session check comes before every route, so once the session ends even the
                // page gets a 403.
                if (!SupportSession.Active) return Json(403, "{\"error\":\"ended\"}");
                if (m == "GET" && (p == "/" || p == "" || p == "/index.html")) return Page();
                if (m == "GET" && p == "/api/info") return Json(200, Info());
                if (m == "GET" && p == "/api/settings") return Json(200, SettingsJson());
                if (m == "GET" && p == "/api/products") return Json(200, ProductsJson(Query(query, "q"), Query(query, "skip")));
                if (m == "GET" && p == "/api/log") return Json(200, LogJson());
                if (m == "POST" && (p == "/api/settings" || p == "/api/product"))
                {
                    // Only the two POST routes check the token; the GET routes answer without it.
                    if (!CsrfOk(headers)) return Json(403, "{\"error\":\"csrf\"}");
                    // An empty body is parsed as "{}", so the setters still receive an object.
                    object req = JsonText.Parse(body == null || body.Length == 0 ? "{}" : Encoding.UTF8.GetString(body));
                    return p == "/api/settings" ? SetSetting(req) : SetProduct(req);
                }
                // The favicon request gets a bare text 404 instead of the JSON not_found error.
                if (m == "GET" && p == "/favicon.ico") return Text(404, "");
                return Json(404, "{\"error\":\"not_found\"}");
            }
            catch (Exception e)
            {
                Store.Log("support web " + m + " " + p + ": " + e.Message);
                // The exception message is JSON-quoted through Json_ before it goes into the
                // reply.
                return Json(500, "{\"error\":" + Json_(e.Message) + "}");
            }
        }

        // ------------------------------------------------------------ answers

        private static WebServer.LinkResponse Json(int status, string json) { return Reply(status, "application/json", json ?? "{}"); }

        private static WebServer.LinkResponse Text(int status, string text) { return Reply(status, "text/plain", text ?? ""); }

        /// <summary>
        /// The charset is always added to the content type, and the body is the UTF-8 bytes of the
        /// text.
        /// </summary>
        private static WebServer.LinkResponse Reply(int status, string type, string text)
        {
            WebServer.LinkResponse r = new WebServer.LinkResponse();
            r.Status = status;
            r.ContentType = type + "; charset=utf-8";
            r.Body = Encoding.UTF8.GetBytes(text);
            return r;
        }

        /// <summary>
        /// The full name is needed because, inside this class, Json refers to the method above.
        /// </summary>
        private static string Json_(string s) { return ZalteRio.Json.Q(s); }

        private static bool CsrfOk(Dictionary<string, string> headers)
        {
            string got = "";
            if (headers != null) headers.TryGetValue("x-csrf", out got);
            string want = SupportSession.Csrf;
            // A missing header, an empty session token or a length mismatch fails at once.
            if (string.IsNullOrEmpty(want) || string.IsNullOrEmpty(got) || got.Length != want.Length) return false;
            int diff = 0;
            // Differences are ORed over every character, so the loop never stops at the first
            // mismatch and the result is zero only for an exact match.
            for (int i = 0; i < want.Length; i++) diff |= want[i] ^ got[i];
            return diff == 0;
        }

        private static string Query(string query, string key)
        {
            // Keys and values are URL-decoded, with '+' read as a space, and the first matching
            // key wins. For example, "q=milk+tea&skip=100" gives "milk tea" for q. A key without
            // '=' gives "", and a missing key also gives "".
            foreach (string part in (query ?? "").Split('&'))
            {
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq);
                if (Uri.UnescapeDataString(k.Replace('+', ' ')) == key)
                    return eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return "";
        }

        private static string Label(string key, bool arabic)
        {
            string k = "sup_f_" + key;
            string t = null;
            try { t = L.Get(k, arabic); } catch (Exception) { }
            // When the lookup throws, returns nothing or echoes its own key, the raw setting or
            // field name is used instead, such as "vat_percent".
            return string.IsNullOrEmpty(t) || t == k ? key : t;
        }

        // ------------------------------------------------------------ reading

        private static string Info()
        {
            List<object> changes = new List<object>();
            foreach (string c in SupportSession.RecentChanges()) changes.Add(c);
            string inner = SupportSession.InfoJson();
            object o = JsonText.Parse(inner);
            // A result that isn't a JSON object becomes an empty one, so the added fields are
            // always present.
            JsonObj r = new JsonObj(o as Dictionary<string, object> ?? new Dictionary<string, object>());
            // The "type" field is removed, then the admin flag, minutes left, the display code and
            // the recent changes are added.
            r.Remove("type");
            r.Set("admin", SupportSession.Admin).Set("minutes_left", SupportSession.MinutesLeft)
             .Set("code", SupportSession.Display).Set("changes", changes);
            return JsonText.Write(r);
        }

        private static string SettingsJson()
        {
            return SupportSession.OnUi(delegate
            {
                List<object> items = new List<object>();
                foreach (string k in SettingKeys)
                    items.Add(JsonText.Obj().Set("key", k).Set("label", Label(k, L.IsArabic)).Set("value", Store.Settings.Get(k, "")));
                return JsonText.Write(JsonText.Obj().Set("items", items));
            });
        }

        private static JsonObj Row(Product p)
        {
            // Prices and quantities are sent as formatted text rather than numbers, and null text
            // fields are sent as "".
            return JsonText.Obj().Set("id", p.Id).Set("name", p.Name ?? "").Set("category", p.Category ?? "")
                .Set("barcode", p.Barcode ?? "").Set("price", Fmt.Money(p.Price)).Set("cost", Fmt.Money(p.Cost))
                .Set("price2", Fmt.Money(p.Price2)).Set("sale_price", Fmt.Money(p.SalePrice))
                .Set("stock", Fmt.Qty(p.Stock)).Set("par", Fmt.Qty(p.Par)).Set("active", p.Active);
        }

        private static string ProductsJson(string q, string skipText)
        {
            int skip;
            // A missing or non-numeric skip parses to 0, and a negative one is treated as 0 below.
            int.TryParse(skipText, NumberStyles.Integer, CultureInfo.InvariantCulture, out skip);
            return SupportSession.OnUi(delegate
            {
                string needle = (q ?? "").Trim();
                List<object> items = new List<object>();
                int total = 0;
                foreach (Product p in Store.Products)
                {
                    // With a search, only products whose name, barcode or category contains it,
                    // ignoring case, are kept.
                    if (needle.Length > 0
                        && (p.Name ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0
                        && (p.Barcode ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0
                        && (p.Category ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // total counts every match, while items takes at most 100 after the first skip
                    // matches. With skip at 100 and 250 matches, the 101st to 200th are sent, with
                    // total 250.
                    total++;
                    if (total <= Math.Max(0, skip) || items.Count >= 100) continue;
                    items.Add(Row(p));
                }
                return JsonText.Write(JsonText.Obj().Set("items", items).Set("total", total));
            });
        }

        private static string LogJson()
        {
            List<object> lines = new List<object>();
            string path = SupportSession.LogPath;
            // A missing log file gives an empty list. The file is read on the request thread, not
            // through OnUi.
            if (File.Exists(path))
            {
                string[] all = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = Math.Max(0, all.Length - 200); i < all.Length; i++) lines.Add(all[i]);
            }
            return JsonText.Write(JsonText.Obj().Set("lines", lines));
        }

        // ------------------------------------------------------------ changing

        private static WebServer.LinkResponse SetSetting(object req)
        {
            string key = JsonText.Str(req, "key");
            string value = JsonText.Str(req, "value");
            // Keys outside SettingKeys are refused with a 400 before anything is read.
            if (Array.IndexOf(SettingKeys, key) < 0) return Json(400, "{\"error\":\"not_allowed\"}");
            string before = SupportSession.OnUi(delegate
            {
                string was = Store.Settings.Get(key, "");
                // An unchanged value is neither set nor saved. Returning the old value lets the
                // check below skip the record.
                if (was == value) return was;
                Store.Settings.Set(key, value);
                Store.Settings.Save();
                return was;
            });
            if (before != value)
            {
                // The change is recorded with both the non-Arabic and the Arabic label, and then
                // NotifySettings is called.
                SupportSession.Record(SupportSession.Admin, "setting", key, "", Label(key, false), Label(key, true), before, value, true);
                SupportSession.NotifySettings();
            }
            // The reply echoes the value as it was sent.
            return Json(200, JsonText.Write(JsonText.Obj().Set("ok", true).Set("value", value)));
        }

        private static WebServer.LinkResponse SetProduct(object req)
        {
            string id = JsonText.Str(req, "id");
            string field = JsonText.Str(req, "field");
            // The value is trimmed, and a missing one becomes "".
            string value = (JsonText.Str(req, "value") ?? "").Trim();
            if (Array.IndexOf(ProductFields, field) < 0) return Json(400, "{\"error\":\"not_allowed\"}");
            // These locals are filled inside the OnUi delegate and read after it returns. The
            // delegate's own return value is not used; error carries the outcome.
            string error = null, before = "", after = "", name = "";
            JsonObj row = null;
            SupportSession.OnUi(delegate
            {
                Product p = Store.FindById(id);
                if (p == null) { error = "not_found"; return false; }
                name = p.Name;
                // The field change and the save both happen under Store.WriteLock.
                lock (Store.WriteLock)
                {
                    switch (field)
                    {
                        case "name":
                            // A name may not become empty; the other text fields may be cleared.
                            if (value.Length == 0) { error = "empty"; return false; }
                            before = p.Name; p.Name = value; after = value; break;
                        case "category": before = p.Category; p.Category = value; after = value; break;
                        case "barcode": before = p.Barcode; p.Barcode = value; after = value; break;
                        case "active":
                        {
                            // "true", "1" and "on" switch the product on; any other value,
                            // including "", switches it off.
                            bool on = value == "true" || value == "1" || value == "on";
                            before = p.Active ? "true" : "false"; p.Active = on; after = on ? "true" : "false"; break;
                        }
                        case "stock":
                        {
                            // decimal.MinValue marks a parse failure. Unlike par and the prices,
                            // stock may be set negative.
                            decimal v = Fmt.ParseQty(value, decimal.MinValue);
                            if (v == decimal.MinValue) { error = "bad_number"; return false; }
                            before = Fmt.Qty(p.Stock);
                            // Stock is changed through Store.SetStock with "edit", "support" and
                            // the admin's actor, and before and after are read from p.Stock around
                            // that call.
                            Store.SetStock(p, v, "edit", "support", SupportSession.Actor(SupportSession.Admin));
                            after = Fmt.Qty(p.Stock);
                            break;
                        }
                        case "par":
                        {
                            decimal v = Fmt.ParseQty(value, decimal.MinValue);
                            if (v == decimal.MinValue || v < 0) { error = "bad_number"; return false; }
                            before = Fmt.Qty(p.Par); p.Par = v; after = Fmt.Qty(v); break;
                        }
                        // The whitelist leaves only price, cost, price2 and sale_price for this
                        // branch, all parsed as money; the final else is sale_price.
                        default:
                        {
                            decimal v = Fmt.ParseMoney(value, decimal.MinValue);
                            if (v == decimal.MinValue || v < 0) { error = "bad_number"; return false; }
                            if (field == "price") { before = Fmt.Money(p.Price); p.Price = v; }
                            else if (field == "cost") { before = Fmt.Money(p.Cost); p.Cost = v; }
                            else if (field == "price2") { before = Fmt.Money(p.Price2); p.Price2 = v; }
                            else { before = Fmt.Money(p.SalePrice); p.SalePrice = v; }
                            after = Fmt.Money(v);
                            break;
                        }
                    }
                    // SaveProducts is skipped for stock, which went through Store.SetStock
                    // instead.
                    if (field != "stock") Store.SaveProducts();
                }
                Store.NotifyExternalChange();
                row = Row(p);
                return true;
            });
            // not_found gives a 404; empty and bad_number give a 400.
            if (error != null) return Json(error == "not_found" ? 404 : 400, "{\"error\":" + Json_(error) + "}");
            // Only a real change is recorded; setting a field to its current value answers ok and
            // records nothing.
            if (before != after)
                SupportSession.Record(SupportSession.Admin, "product", id, name, Label(field, false), Label(field, true), before, after, true);
            return Json(200, JsonText.Write(JsonText.Obj().Set("ok", true).Set("item", row)));
        }

        // ------------------------------------------------------------ the page

        private static WebServer.LinkResponse Page()
        {
            // The title is HTML-escaped, while the CSRF token and the text direction are inserted
            // as they are.
            string html = PageHtml
                .Replace("__TITLE__", Html(BrandPack.Name + " · " + SupportText.T("sup_title")))
                .Replace("__CSRF__", SupportSession.Csrf)
                .Replace("__DIR__", L.IsRtl ? "rtl" : "ltr");
            return Reply(200, "text/html", html);
        }

        private static string Html(string s)
        {
            // "&" is replaced first so the entities added after it are not escaped again; "A<B"
            // becomes "A&lt;B".
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// The script loads each section from the API through relative URLs. When an input changes,
        /// it posts the new value with the x-csrf token, shows any error and reloads the log. Only
        /// the fields listed in F get product inputs. The search waits 300 ms after the last
        /// keystroke, the header info refreshes every 30 seconds, and the log shows the last 60 of
        /// the lines it receives.
        /// </summary>
        private const string PageHtml = @"<!doctype html>
<html dir=""__DIR__""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>__TITLE__</title>
<style>
body{font-family:Segoe UI,Tahoma,sans-serif;margin:0;background:#f5f6f8;color:#222}
header{background:#e65100;color:#fff;padding:10px 16px}header h1{font-size:18px;margin:0}
main{padding:12px 16px;display:grid;gap:14px}section{background:#fff;border-radius:8px;padding:12px}
h2{font-size:15px;margin:0 0 8px}table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid #eee;padding:4px 6px;text-align:start;font-size:13px}
input{font-size:13px;padding:3px 5px;width:100%;box-sizing:border-box}#msg{color:#c62828;min-height:18px}
pre{white-space:pre-wrap;font-size:12px;max-height:240px;overflow:auto}
</style></head><body>
<header><h1>__TITLE__</h1><div id=""info""></div></header>
<main>
<div id=""msg""></div>
<section><h2>Settings</h2><table id=""settings""></table></section>
<section><h2>Products</h2><input id=""q"" placeholder=""search""><table id=""products""></table></section>
<section><h2>Log</h2><pre id=""log""></pre></section>
</main>
<script>
var CSRF='__CSRF__';
function esc(s){return String(s==null?'':s).replace(/[&<>""]/g,function(c){return {'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;'}[c];});}
function get(u){return fetch(u,{credentials:'same-origin'}).then(function(r){return r.json();});}
function post(u,o){return fetch(u,{method:'POST',headers:{'content-type':'application/json','x-csrf':CSRF},body:JSON.stringify(o)}).then(function(r){return r.json();});}
function say(t){document.getElementById('msg').textContent=t||'';}
function info(){get('api/info').then(function(i){document.getElementById('info').textContent=(i.shop||'')+' · '+(i.version||'')+' · '+(i.code||'')+' · '+i.minutes_left+' min';});}
function settings(){get('api/settings').then(function(d){var h='';d.items.forEach(function(s){h+='<tr><td>'+esc(s.label)+'</td><td><input data-k=""'+esc(s.key)+'"" value=""'+esc(s.value)+'""></td></tr>';});
var t=document.getElementById('settings');t.innerHTML=h;t.querySelectorAll('input').forEach(function(i){i.onchange=function(){post('api/settings',{key:i.dataset.k,value:i.value}).then(function(r){say(r.error||'');log();});};});});}
var F=['name','category','barcode','price','cost','stock','active'];
function products(){get('api/products?q='+encodeURIComponent(document.getElementById('q').value)).then(function(d){var h='<tr>'+F.map(function(f){return '<th>'+f+'</th>';}).join('')+'</tr>';
d.items.forEach(function(p){h+='<tr>'+F.map(function(f){return '<td><input data-id=""'+esc(p.id)+'"" data-f=""'+f+'"" value=""'+esc(p[f])+'""></td>';}).join('')+'</tr>';});
var t=document.getElementById('products');t.innerHTML=h;t.querySelectorAll('input').forEach(function(i){i.onchange=function(){post('api/product',{id:i.dataset.id,field:i.dataset.f,value:i.value}).then(function(r){say(r.error||'');log();});};});});}
function log(){get('api/log').then(function(d){document.getElementById('log').textContent=d.lines.slice(-60).join('\n');});}
document.getElementById('q').oninput=function(){clearTimeout(window.qt);window.qt=setTimeout(products,300);};
info();settings();products();log();setInterval(info,30000);
</script></body></html>";
    }
}
