/*
 * Builds the price-checker page as one string and holds the script that runs on it. Html joins the
 * fixed Css, Body and Script texts with a CFG object and the T1/T2 text tables that Words fills
 * from Keys, while SecondLocale chooses the language for T2. In the browser the script moves
 * between pairing, scanning and menu. It keeps the token that the pair call returns in
 * localStorage, sends it on every request, and goes back to pairing whenever the server answers
 * 401. A shown price clears after CFG.idle seconds, a value the pair and hello answers may
 * replace.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ZalteRio
{
    /// <summary>The page a price checker (a phone or tablet's browser, in kiosk mode) opens at
    /// /checker/: one self-contained HTML file, its script and styles inline (the server's CSP
    /// allows nothing else), that pairs with the till's code, then shows the price of every code
    /// scanned into it, in the till's language with a second language under it.
    ///
    /// The page talks to /api/checker/pair (form code) → {ok, token, name, idle};
    /// /api/checker/hello and /api/checker/lookup (header x-checker-token, form code) →
    /// PriceCheck.Json; /api/checker/menu and /api/checker/unpair (form pin).</summary>
    public static class CheckerPage
    {
        /// <summary>The texts the page uses, by the name the script knows them by.</summary>
        static readonly string[][] Keys =
        {
            new[] { "scan", "chkp_scan" }, new[] { "scan_hint", "chkp_scan_hint" },
            new[] { "check", "chkp_check" }, new[] { "not_found", "chkp_not_found" },
            new[] { "pair_title", "chkp_pair_title" }, new[] { "pair_hint", "chkp_pair_hint" },
            new[] { "pair", "chkp_pair" }, new[] { "bad_code", "chkp_bad_code" },
            new[] { "expired", "chkp_expired" }, new[] { "slow", "chkp_slow" },
            new[] { "offline", "chkp_offline" }, new[] { "was", "chkp_was" },
            new[] { "pack", "chkp_pack" }, new[] { "per", "chkp_per" },
            new[] { "menu", "chkp_menu" }, new[] { "pin", "chkp_pin" },
            new[] { "bad_pin", "chkp_bad_pin" }, new[] { "no_pin", "chkp_no_pin" },
            new[] { "unpair", "chkp_unpair" }, new[] { "unpaired", "chkp_unpaired" },
            new[] { "close", "chkp_close" }, new[] { "open", "chkp_open" },
        };

        /// <summary>The page's second language for the setting checker_second_lang: "" (automatic)
        /// is English under Arabic and Arabic under anything else; "none" is none; a language the
        /// same as the first one is none too.</summary>
        public static string SecondLocale(string first, string setting)
        {
            // The setting is trimmed, and "none" in any letter case means no second language.
            string f = L.Canonical(first);
            string s = (setting ?? "").Trim();
            if (s.Equals("none", StringComparison.OrdinalIgnoreCase)) return "";
            // An empty setting gives "ar" under, say, "fr" and "en" under Arabic; any other
            // setting is canonicalised and used as given.
            string second = s.Length == 0 ? (Arabic(f) ? "en" : "ar") : L.Canonical(s);
            // Two Arabic variants count as the same language, so both this case and an exact match
            // return "", which Html treats as one language only.
            if (second == f || (Arabic(second) && Arabic(f))) return "";
            return second;
        }

        /// <summary>The whole page for the shop, in the first language with the second (may be
        /// "") under it; an answer stays on screen for idleSeconds.</summary>
        public static string Html(string shop, string first, string second, int idleSeconds)
        {
            // The second language is canonicalised only when given, and "" stays "" to mean one
            // language.
            string f = L.Canonical(first);
            string s = string.IsNullOrEmpty(second) ? "" : L.Canonical(second);
            // The idle time is held between 3 and 120 seconds: 0 becomes 3, and 300 becomes 120.
            int idle = Math.Max(3, Math.Min(120, idleSeconds));

            StringBuilder sb = new StringBuilder(12000);
            // The document's lang and dir follow the first language, and the shop name is
            // HTML-encoded wherever it appears.
            sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(Attr(f)).Append("\" dir=\"").Append(Dir(f)).Append("\">\n<head>\n");
            // The viewport is fixed at device width with zooming turned off.
            sb.Append("<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no\">\n");
            sb.Append("<title>").Append(Html(shop)).Append("</title>\n<style>\n").Append(Css).Append("</style>\n</head>\n<body>\n");
            // The gear opens the PIN menu, but the script ignores it until the page is paired.
            sb.Append("<header><span id=\"shop\">").Append(Html(shop)).Append("</span><button id=\"gear\" type=\"button\" aria-label=\"menu\">&#9881;</button></header>\n");
            sb.Append(Body);
            sb.Append("<script>\n\"use strict\";\n");
            // The script reads CFG at start: idle is a bare number, the locales are quoted by
            // Json.Q, and with no second language secondDir is just "ltr".
            sb.Append("var CFG={idle:").Append(idle).Append(",first:").Append(Json.Q(f)).Append(",second:").Append(Json.Q(s))
              .Append(",firstDir:").Append(Json.Q(Dir(f))).Append(",secondDir:").Append(Json.Q(s.Length == 0 ? "ltr" : Dir(s))).Append("};\n");
            // T2 set to null makes put() write only the first language's span.
            sb.Append("var T1=").Append(Words(f)).Append(";\nvar T2=").Append(s.Length == 0 ? "null" : Words(s)).Append(";\n");
            // The script runs at once, so it comes after Body, CFG, T1 and T2: it fills every
            // data-t element and looks elements up by id.
            sb.Append(Script);
            sb.Append("</script>\n</body>\n</html>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Matches "ar" itself and any code starting with "ar-".
        /// </summary>
        static bool Arabic(string code) { return code == "ar" || code.StartsWith("ar-", StringComparison.Ordinal); }

        /// <summary>
        /// Right to left for Arabic and "ur"; every other code is left to right.
        /// </summary>
        static string Dir(string code) { return Arabic(code) || code == "ur" ? "rtl" : "ltr"; }

        /// <summary>
        /// Html and Attr encode the same way, and null becomes an empty string.
        /// </summary>
        static string Html(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        static string Attr(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        /// <summary>The page's texts in one language as a JSON object (for the inline script:
        /// "&lt;/" is written so that no text can close the script element).</summary>
        static string Words(string locale)
        {
            JsonObj o = JsonText.Obj();
            // Each pair maps the name the script uses to the text L.GetIn gives for that key in
            // the locale.
            foreach (string[] k in Keys) o.Set(k[0], L.GetIn(k[1], locale));
            return JsonText.Write(o).Replace("</", "<\\/");
        }

        /// <summary>
        /// The price and the struck-out old price are forced left to right, so figures read the
        /// same on right-to-left pages. .t2 is the smaller second-language line under the first,
        /// and .hidden uses !important so toggling it wins over other display rules.
        /// </summary>
        const string Css = @"*{box-sizing:border-box}
html,body{margin:0;height:100%;background:#f4f6f8;color:#1d2733;font-family:Tahoma,'Segoe UI',Arial,sans-serif}
header{display:flex;align-items:center;justify-content:space-between;padding:10px 16px;background:#1d2733;color:#fff;font-size:20px;font-weight:bold}
#gear{background:none;border:0;color:#9fb0c2;font-size:26px;cursor:pointer}
main{display:flex;flex-direction:column;align-items:center;justify-content:center;min-height:calc(100% - 56px);padding:16px;text-align:center}
.hidden{display:none!important}
.big{font-size:34px;font-weight:bold;margin:8px 0}
.sub{font-size:20px;color:#5b6b7b;margin:4px 0}
.t2{display:block;font-size:70%;color:#7b8a99;font-weight:normal}
.name{font-size:32px;font-weight:bold;margin:6px 0}
.price{font-size:72px;font-weight:bold;color:#0b7a3e;margin:10px 0;direction:ltr}
.was{font-size:26px;color:#a33;text-decoration:line-through;direction:ltr}
.promo{font-size:22px;color:#b35c00;margin:6px 0}
.err{font-size:28px;color:#a33;font-weight:bold}
form{margin:16px 0;display:flex;gap:8px;justify-content:center;flex-wrap:wrap}
input{font-size:26px;padding:10px 12px;border:2px solid #c5d0da;border-radius:8px;width:260px;text-align:center;direction:ltr}
button.act{font-size:22px;padding:10px 20px;border:0;border-radius:8px;background:#1f6fd1;color:#fff;cursor:pointer}
button.warn{background:#c0392b}
button.plain{background:#8795a4}
";

        /// <summary>
        /// All three sections start hidden, and show() reveals one at a time. Elements with data-t
        /// are empty here and get their texts from texts() when the script starts. The pairing code
        /// field takes up to nine characters, and the script strips spaces before sending it.
        /// </summary>
        const string Body = @"<main>
<section id=""pairing"" class=""hidden"">
<div class=""big"" data-t=""pair_title""></div>
<div class=""sub"" data-t=""pair_hint""></div>
<form id=""pairForm""><input id=""pairCode"" inputmode=""numeric"" autocomplete=""off"" maxlength=""9""><button class=""act"" type=""submit"" data-t=""pair""></button></form>
<div id=""pairMsg"" class=""err""></div>
</section>
<section id=""scanning"" class=""hidden"">
<div id=""idle"">
<div class=""big"" data-t=""scan""></div>
<div class=""sub"" data-t=""scan_hint""></div>
</div>
<div id=""answer"" class=""hidden"">
<div id=""aName"" class=""name""></div>
<div id=""aAlt"" class=""sub""></div>
<div id=""aQty"" class=""sub""></div>
<div id=""aPrice"" class=""price""></div>
<div id=""aWas"" class=""was""></div>
<div id=""aPromo"" class=""promo""></div>
</div>
<div id=""scanMsg"" class=""err""></div>
<form id=""scanForm""><input id=""code"" autocomplete=""off"" autofocus><button class=""act"" type=""submit"" data-t=""check""></button></form>
</section>
<section id=""menu"" class=""hidden"">
<div class=""big"" data-t=""menu""></div>
<form id=""pinForm""><input id=""pin"" type=""password"" inputmode=""numeric"" maxlength=""8"" autocomplete=""off""><button class=""act"" type=""submit"" data-t=""open""></button></form>
<div id=""menuActs"" class=""hidden""><form><button id=""unpairBtn"" class=""act warn"" type=""button"" data-t=""unpair""></button></form></div>
<div id=""menuMsg"" class=""err""></div>
<form><button id=""closeMenu"" class=""act plain"" type=""button"" data-t=""close""></button></form>
</section>
</main>
";

        /// <summary>
        /// At start the script reads an eight-digit code from "#pair=" or "&amp;pair=" in the URL
        /// hash and resets the address to the bare path. With a stored token it shows scanning and
        /// calls hello; if hello answers 401 and a code came in the hash, it pairs again with that
        /// code. Without a token it shows pairing and pairs with the hash code if there is one.
        /// post() reports network errors and the ten-second timeout as status 0, which problem()
        /// shows as offline, like any 5xx, while 429 shows as slow. The menu PIN is kept only after
        /// the server accepts it, for the unpair call.
        /// </summary>
        const string Script = @"var KEY='priceChecker.token';
var token=null;try{token=localStorage.getItem(KEY);}catch(e){}
var idleTimer=null,menuPin='';
function $(id){return document.getElementById(id);}
function fmt(s,a){return String(s).replace(/\{0\}/g,a==null?'':a);}
function put(el,key,arg){
  el.textContent='';
  var a=document.createElement('span');a.textContent=fmt(T1[key],arg);a.dir=CFG.firstDir;el.appendChild(a);
  if(T2){var b=document.createElement('span');b.className='t2';b.textContent=fmt(T2[key],arg);b.dir=CFG.secondDir;el.appendChild(b);}
}
function say(el,key,arg){if(!key){el.textContent='';return;}put(el,key,arg);}
function texts(){var l=document.querySelectorAll('[data-t]');for(var i=0;i<l.length;i++)put(l[i],l[i].getAttribute('data-t'));}
function show(id){['pairing','scanning','menu'].forEach(function(s){$(s).classList.toggle('hidden',s!==id);});
  var f=id==='pairing'?$('pairCode'):id==='scanning'?$('code'):$('pin');if(f)f.focus();}
function post(path,fields,cb){
  var x=new XMLHttpRequest();x.open('POST','/api/checker/'+path,true);
  x.setRequestHeader('Content-Type','application/x-www-form-urlencoded');
  if(token)x.setRequestHeader('x-checker-token',token);
  x.timeout=10000;
  x.onload=function(){var j=null;try{j=JSON.parse(x.responseText);}catch(e){}cb(x.status,j||{});};
  x.onerror=x.ontimeout=function(){cb(0,{});};
  var b=[];for(var k in fields)b.push(encodeURIComponent(k)+'='+encodeURIComponent(fields[k]));
  x.send(b.join('&'));
}
function problem(st,j,el){
  if(st===401){forget();return true;}
  if(st===429){say(el,'slow');return true;}
  if(st===0||st>=500){say(el,'offline');return true;}
  return false;
}
function forget(){token=null;try{localStorage.removeItem(KEY);}catch(e){}say($('pairMsg'),'unpaired');show('pairing');}
function pair(code){
  say($('pairMsg'),null);
  post('pair',{code:code},function(st,j){
    if(st===200&&j.ok&&j.token){token=j.token;try{localStorage.setItem(KEY,token);}catch(e){}
      if(j.idle)CFG.idle=j.idle;$('pairCode').value='';back();show('scanning');return;}
    if(st===429){say($('pairMsg'),'slow');return;}
    if(st===0||st>=500){say($('pairMsg'),'offline');return;}
    say($('pairMsg'),j.error==='expired'?'expired':'bad_code');
  });
}
function back(){clearTimeout(idleTimer);$('answer').classList.add('hidden');$('idle').classList.remove('hidden');say($('scanMsg'),null);}
function later(){clearTimeout(idleTimer);idleTimer=setTimeout(back,CFG.idle*1000);}
function lookup(code){
  code=code.trim();if(!code)return;
  post('lookup',{code:code},function(st,j){
    $('code').value='';$('code').focus();
    if(problem(st,j,$('scanMsg'))){later();return;}
    say($('scanMsg'),null);
    if(!j.found){$('answer').classList.add('hidden');$('idle').classList.add('hidden');say($('scanMsg'),'not_found');later();return;}
    $('idle').classList.add('hidden');$('answer').classList.remove('hidden');
    $('aName').textContent=j.name||'';$('aAlt').textContent=j.alt||'';
    var cur=j.currency?' '+j.currency:'';
    if(j.qty&&j.qty!=='1')say($('aQty'),'pack',j.qty);else if(j.by_weight&&j.unit)say($('aQty'),'per',j.unit);else say($('aQty'),null);
    $('aPrice').textContent=j.price+cur;
    if(j.was)say($('aWas'),'was',j.was+cur);else say($('aWas'),null);
    $('aPromo').textContent=j.promo||'';
    later();
  });
}
$('pairForm').addEventListener('submit',function(e){e.preventDefault();pair($('pairCode').value.replace(/\s+/g,''));});
$('scanForm').addEventListener('submit',function(e){e.preventDefault();lookup($('code').value);});
$('gear').addEventListener('click',function(){if(!token)return;menuPin='';$('pin').value='';$('menuActs').classList.add('hidden');say($('menuMsg'),null);show('menu');});
$('closeMenu').addEventListener('click',function(){menuPin='';show(token?'scanning':'pairing');});
$('pinForm').addEventListener('submit',function(e){e.preventDefault();var p=$('pin').value;
  post('menu',{pin:p},function(st,j){
    if(problem(st,j,$('menuMsg')))return;
    if(st===200&&j.ok){menuPin=p;$('pin').value='';$('menuActs').classList.remove('hidden');say($('menuMsg'),null);return;}
    say($('menuMsg'),j.error==='no_pin'?'no_pin':'bad_pin');
  });
});
$('unpairBtn').addEventListener('click',function(){
  post('unpair',{pin:menuPin},function(st,j){
    if(st===200&&j.ok){menuPin='';forget();return;}
    if(problem(st,j,$('menuMsg')))return;
    say($('menuMsg'),j.error==='no_pin'?'no_pin':'bad_pin');
  });
});
document.addEventListener('click',function(e){if(!$('scanning').classList.contains('hidden')&&e.target.tagName!=='INPUT'&&e.target.tagName!=='BUTTON')$('code').focus();});
texts();
var m=/[#&]pair=(\d{8})/.exec(location.hash||'');
if(m){try{history.replaceState(null,'',location.pathname);}catch(e){}}
if(token){show('scanning');
  post('hello',{},function(st,j){if(st===200&&j.ok){if(j.shop)$('shop').textContent=j.shop;if(j.idle)CFG.idle=j.idle;}else if(st===401&&m){token=null;pair(m[1]);}else problem(st,j,$('scanMsg'));});
}else{show('pairing');if(m)pair(m[1]);}
";
    }
}
