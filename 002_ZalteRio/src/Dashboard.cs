/*
 * Serves a manager's dashboard as one self-contained HTML page and the JSON that page polls. Page
 * builds the document with the inlined stylesheet, a translated label table and the script. Json
 * builds the data the script fetches from api/dashboard on load, every 30 seconds, on Refresh and
 * on each date change. Build reads sales, stock, expiry, credit, kitchen, shift, payables and
 * backup state and writes a single JSON object by hand. The script's render function reads the
 * fields by those same key names, so a key renamed on one side must be renamed on the other.
 * LoginPage renders the sign-in form with the same stylesheet, and Arabic chooses right-to-left
 * Arabic or English for both pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalteRio
{
    // The manager's dashboard: one self-contained page that polls api/dashboard.
    public static class Dashboard
    {
        // ------------------------------------------------------------------ the page

        const string Css = @"
*{box-sizing:border-box}
body{margin:0;font-family:Segoe UI,Tahoma,Arial,sans-serif;background:#eceff1;color:#212121}
header{background:#263238;color:#fff;padding:12px 16px;display:flex;align-items:center;justify-content:space-between;gap:8px;position:sticky;top:0;z-index:2}
header h1{font-size:18px;margin:0}
header small{opacity:.8;display:block;font-size:12px}
header a{color:#fff;text-decoration:none;font-size:13px;background:rgba(255,255,255,.15);padding:6px 10px;border-radius:6px}
main{padding:12px;max-width:1100px;margin:0 auto}
.datebar{display:flex;align-items:center;justify-content:center;gap:8px;margin:4px 0 12px}
.datebar button,.datebar input{font:inherit;font-size:15px;padding:8px 12px;border:1px solid #cfd8dc;border-radius:8px;background:#fff}
.cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px}
.card{background:#fff;border-radius:12px;padding:12px 14px;box-shadow:0 1px 3px rgba(0,0,0,.08)}
.card{overflow:hidden;min-width:0}
.card .k{font-size:12px;color:#78909c}.card .v{font-size:24px;font-weight:700;margin-top:4px;direction:ltr;text-align:inherit;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.card .v small{font-size:55%;font-weight:400;color:#78909c}.card.big .v{font-size:30px;color:#388e3c}.card .s{font-size:12px;color:#78909c;margin-top:4px}.card.warn .v{color:#d32f2f}
h2{font-size:15px;margin:18px 0 8px;color:#37474f}
.bars{display:flex;align-items:flex-end;gap:2px;height:120px;background:#fff;border-radius:12px;padding:10px 8px 22px;position:relative}
.bars div{flex:1;background:#1976d2;border-radius:3px 3px 0 0;position:relative;min-height:1px}
.bars div span{position:absolute;bottom:-18px;left:0;right:0;text-align:center;font-size:9px;color:#78909c;direction:ltr}
table{width:100%;border-collapse:collapse;background:#fff;border-radius:12px;overflow:hidden;font-size:14px}
td,th{padding:9px 10px;border-bottom:1px solid #eceff1;text-align:start}
th{font-size:12px;color:#78909c;font-weight:600}
td.n{direction:ltr;text-align:end;white-space:nowrap}
.tag{font-size:11px;padding:2px 7px;border-radius:10px;background:#eceff1;color:#455a64}
.tag.CARD{background:#e3f2fd;color:#1565c0}.tag.CREDIT{background:#fff3e0;color:#ef6c00}
.void{color:#d32f2f;text-decoration:line-through}.red{color:#d32f2f}.orange{color:#ef6c00}.muted{color:#78909c;font-size:12px}
.items{color:#546e7a;font-size:12px}
.grid2{display:grid;grid-template-columns:repeat(auto-fit,minmax(300px,1fr));gap:12px}
#msg{display:none;background:#ffcdd2;color:#b71c1c;padding:8px 12px;border-radius:8px;margin-bottom:10px}
footer{text-align:center;color:#90a4ae;font-size:12px;padding:20px}
.login{max-width:360px;margin:60px auto;background:#fff;border-radius:14px;padding:24px;box-shadow:0 2px 8px rgba(0,0,0,.1)}
.login input{width:100%;font:inherit;font-size:17px;padding:12px;border:1px solid #cfd8dc;border-radius:8px;margin:6px 0 14px}
.login button{width:100%;font:inherit;font-size:18px;padding:12px;border:0;border-radius:8px;background:#388e3c;color:#fff}
.login .err{background:#ffcdd2;color:#b71c1c;padding:8px;border-radius:8px;margin-bottom:10px}";

        /// <summary>
        /// The script reads window.T and window.CUR, which Page writes in an earlier script tag, so
        /// that tag must come first. The date comes from ?date= in the URL. shift moves from noon
        /// local time so that the UTC date given by toISOString stays on the local date in zones
        /// within twelve hours of UTC. A 401 sends the browser to login, and any other non-200
        /// status or render exception shows the #msg banner. Bars cover hours 6 to 23 but scale to
        /// the peak of all 24, so 50 against a peak of 200 gives 25%, with a floor of 1%. Names and
        /// item text pass through e() before innerHTML.
        /// </summary>
        const string Js = @"
var T=window.T,CUR=window.CUR,date=(location.search.match(/date=([\d-]+)/)||[])[1]||'';
function m(v){return (Math.round(v*100)/100).toLocaleString(undefined,{minimumFractionDigits:2,maximumFractionDigits:2})+(CUR?' <small>'+e(CUR)+'</small>':'');}
function e(s){return String(s==null?'':s).replace(/[&<>""]/g,function(c){return {'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;'}[c];});}
function card(k,v,s,cls){return '<div class=""card '+(cls||'')+'""><div class=""k"">'+e(k)+'</div><div class=""v"">'+v+'</div>'+(s?'<div class=""s"">'+s+'</div>':'')+'</div>';}
function shift(n){var d=new Date((document.getElementById('date').value||new Date().toISOString().slice(0,10))+'T12:00:00');d.setDate(d.getDate()+n);go(d.toISOString().slice(0,10));}
function go(d){date=d;history.replaceState(null,'','?date='+d);load();}
function load(){var x=new XMLHttpRequest();x.open('GET','api/dashboard'+(date?'?date='+date:''),true);
 x.onload=function(){if(x.status==401){location.href='login';return;}if(x.status!=200){err(true);return;}
  try{render(JSON.parse(x.responseText));err(false);}catch(z){err(true);}};
 x.onerror=function(){err(true);};x.send();}
function err(on){document.getElementById('msg').style.display=on?'block':'none';}
function render(d){
 document.getElementById('date').value=d.date;document.getElementById('shop').textContent=d.shop||d.brand;
 document.getElementById('sub').textContent=T.cashier+': '+(d.cashier||'-')+' · '+T.updated+' '+d.now.slice(11,16);
 var t=d.day,h='';
 h+=card(T.sales,m(t.sales),T.cash+' '+m(t.cash)+' · '+T.card+' '+m(t.card)+' · '+T.credit+' '+m(t.credit),'big');
 h+=card(T.receipts,t.receipts,t.voids?T.voids+': '+t.voids:'');
 h+=card(T.items,t.items);h+=card(T.avg,m(t.avg));h+=card(T.profit,m(t.profit));
 h+=card(T.week,m(d.week.sales),T.receipts+': '+d.week.receipts);
 h+=card(T.month,m(d.month.sales),T.receipts+': '+d.month.receipts);
 if(d.kitchen.enabled)h+=card(T.kitchen,d.kitchen['new']+' / '+d.kitchen.prep+' / '+d.kitchen.done,T.knew+' / '+T.kprep+' / '+T.kdone);
 h+=card(T.owed,m(d.credit.total),d.credit.count+' '+T.clients);
 if(t.discounts>0||t.returns>0||t.vat>0||t.service>0)h+=card(T.discounts,m(t.discounts),(t.returns>0?T.returns+' '+m(t.refunds)+'  ':'')+(t.service>0?T.service+' '+m(t.service)+'  ':'')+(t.vat>0?T.vat+' '+m(t.vat):''));
 if(d.shift)h+=card(T.drawer,m(d.shift.expected),T.shiftof+' '+e(d.shift.cashier)+' · '+d.shift.since);
 if(d.payables)h+=card(T.owedsup,m(d.payables.owed),T.expenses+' '+m(d.payables.expensesMonth));
 if(d.backup)h+=card(T.backup,d.backup.days>=9999?T.backupnever:(d.backup.days==0?T.today2:T.daysago.replace('{0}',d.backup.days)),'',d.backup.days>3?'warn':'');
 document.getElementById('cards').innerHTML=h;
 var mx=0,i;for(i=0;i<24;i++)if(d.hours[i]>mx)mx=d.hours[i];
 var b='';for(i=6;i<24;i++)b+='<div style=""height:'+(mx?Math.max(1,Math.round(d.hours[i]/mx*100)):1)+'%"" title=""'+m(d.hours[i])+'""><span>'+i+'</span></div>';
 document.getElementById('bars').innerHTML=b;
 var r='';d.receipts.forEach(function(s){
  r+='<tr'+(s['void']?' class=""void""':'')+'><td>'+s.no+'<br><span class=""muted"">'+s.time+'</span></td><td><div class=""items"">'+e(s.items)+'</div>'+(s.client?'<span class=""muted"">👤 '+e(s.client)+'</span> ':'')+'<span class=""muted"">'+e(s.cashier)+'</span></td><td><span class=""tag '+s.tender+'"">'+(s.tender=='CARD'?T.card:s.tender=='CREDIT'?T.credit:s.tender=='SPLIT'?T.split:T.cash)+'</span>'+(s.kind=='RETURN'?' <span class=""tag"" style=""background:#ffebee;color:#c62828"">'+T.returns+'</span>':'')+'</td><td class=""n"">'+m(s.total)+'</td></tr>';});
 document.getElementById('rec').innerHTML=d.receipts.length?('<tr><th>#</th><th></th><th></th><th></th></tr>'+r):'<tr><td class=""muted"">'+T.none+'</td></tr>';
 var tp='';d.top.forEach(function(p){tp+='<tr><td>'+e(p.name)+'</td><td class=""n"">'+Math.round(p.qty)+'</td><td class=""n"">'+m(p.sales)+'</td></tr>';});
 document.getElementById('top').innerHTML=tp||'<tr><td class=""muted"">'+T.none+'</td></tr>';
 var lo='';d.low.forEach(function(p){lo+='<tr><td class=""'+(p.stock<=0?'red':'orange')+'"">'+e(p.name)+'</td><td class=""n"">'+p.stock+' '+T.of+' '+p.par+'</td></tr>';});
 document.getElementById('low').innerHTML=lo||'<tr><td class=""muted"">'+T.none+'</td></tr>';
 var ex='';d.expiring.forEach(function(p){ex+='<tr><td class=""'+(p.days<0?'red':'orange')+'"">'+e(p.name)+'</td><td class=""n"">'+p.date+'</td><td>'+(p.days<0?T.expired:p.days+' '+T.days)+'</td></tr>';});
 document.getElementById('exp').innerHTML=ex||'<tr><td class=""muted"">'+T.none+'</td></tr>';
 var cr='';d.credit.top.forEach(function(c){cr+='<tr><td>'+e(c.name)+'</td><td class=""n"">'+m(c.balance)+'</td></tr>';});
 document.getElementById('cred').innerHTML=cr||'<tr><td class=""muted"">'+T.none+'</td></tr>';
 document.getElementById('foot').textContent=d.brand+' '+d.version+' · '+T.uptime+' '+d.uptime+' '+T.min;
}
load();setInterval(load,30000);";

        // ------------------------------------------------------------------ the data

        public static string Json(DateTime date, User who)
        {
            // Up to three attempts before the error goes back as JSON.
            for (int attempt = 0; ; attempt++)
            {
                // Each attempt reruns Build from scratch, so a builder left half-written by a
                // failed attempt is simply dropped.
                try { return Build(date, who); }
                catch (Exception ex)
                {
                    // Attempts 0 and 1 wait and retry, and a failure on attempt 2 returns the
                    // exception message as {"error":...}. render reads d.now.slice, which such an
                    // object lacks, so the throw inside the script's try shows the error banner.
                    if (attempt >= 2)
                        return "{\"error\":" + Q(ex.Message) + "}";
                    // Three calls at most with two 150 ms pauses, so a failing request is held for
                    // about 300 ms beyond the work itself.
                    System.Threading.Thread.Sleep(150);
                }
            }
        }

        /// <summary>
        /// Writes the keys in a fixed order, and each section appends its own trailing comma. The
        /// last section, backup, writes none, so the closing brace follows it directly.
        /// </summary>
        static string Build(DateTime date, User who)
        {
            // 8192 is only the starting capacity, and the builder grows past it as needed.
            var sb = new StringBuilder(8192);
            // Read once here for the currency field, while Page reads the same setting again for
            // window.CUR.
            string cur = Store.Settings.Get("currency", "");

            // The keys from shop through uptime carry no data from the selected day, only
            // settings, versions and the server clock.
            sb.Append('{');
            sb.Append("\"shop\":").Append(Q(Store.Settings.Get("shop_name", ""))).Append(',');
            sb.Append("\"brand\":").Append(Q(Brand.Name)).Append(',');
            sb.Append("\"version\":").Append(Q(WebServer.Version)).Append(',');
            sb.Append("\"currency\":").Append(Q(cur)).Append(',');
            // Server local time. The script shows characters 11 to 15 of this string as the update
            // time.
            sb.Append("\"now\":").Append(Q(Fmt.DateTime(DateTime.Now))).Append(',');
            // The date is echoed back so the page's date input shows the date the server actually
            // used.
            sb.Append("\"date\":").Append(Q(Fmt.Date(date))).Append(',');
            sb.Append("\"cashier\":").Append(Q(Session.Name)).Append(',');
            // Whole minutes since start. StartedAt at DateTime.MinValue is reported as 0 rather
            // than as minutes counted from year one.
            sb.Append("\"uptime\":").Append((WebServer.StartedAt == DateTime.MinValue ? 0 : (int)(DateTime.Now - WebServer.StartedAt).TotalMinutes).ToString(Fmt.Inv)).Append(',');

            // A one-day range. This list is reused for the day totals, the hour bars, the receipts
            // list and the top products.
            var day = Store.LoadSales(date, date);
            sb.Append("\"day\":").Append(Totals(day)).Append(',');

            // Sales by hour for the selected day.
            var byHour = new decimal[24];
            // Every row adds its Total, including VOID and RETURN rows, as Totals also does. The
            // hour check cannot fail, because DateTime.Hour is always 0 to 23.
            foreach (var s in day) if (s.Time.Hour >= 0 && s.Time.Hour < 24) byHour[s.Time.Hour] += s.Total;
            sb.Append("\"hours\":[");
            // Always exactly 24 values, indexed by hour, which is the shape the script's loops
            // expect.
            for (int h = 0; h < 24; h++) { if (h > 0) sb.Append(','); sb.Append(N(byHour[h])); }
            sb.Append("],");

            // This week / this month totals.
            sb.Append("\"week\":").Append(Totals(Store.LoadSales(LocalDay.WeekStart(date), date))).Append(',');
            // Runs from the first of the selected month to the selected date, so a past date gives
            // month-to-that-day. The week range above likewise ends at the selected date.
            sb.Append("\"month\":").Append(Totals(Store.LoadSales(new DateTime(date.Year, date.Month, 1), date))).Append(',');

            // Recent receipts - the day's own, newest first, voided ones marked.
            var voids = new Dictionary<int, bool>();
            // A set of receipt numbers that have a VOID row. Duplicates simply overwrite.
            foreach (var s in day) if (s.Kind == "VOID") voids[s.ReceiptNo] = true;
            var list = new List<Sale>();
            // VOID rows themselves are left out, while the sale they cancel stays and is flagged
            // void below.
            foreach (var s in day) if (s.Kind != "VOID") list.Add(s);
            // Reverses the order LoadSales returned, and the list is shown newest first on that
            // basis.
            list.Reverse();
            sb.Append("\"receipts\":[");
            int shown = 0;
            foreach (var s in list)
            {
                // shown is incremented before the test, so iterations 1 to 60 pass and the 61st
                // sees 60 and stops: at most 60 receipts.
                if (shown++ >= 60) break;
                // After the increment, shown is 1 for the first entry, so commas go only before
                // the second entry onward.
                if (shown > 1) sb.Append(',');
                var items = new StringBuilder();
                // Math.Abs makes return lines with negative quantities read as positive counts.
                // Lines are joined with an Arabic comma.
                foreach (var l in s.Lines)
                { if (items.Length > 0) items.Append("، "); items.Append(Fmt.Qty(Math.Abs(l.Qty), l.Unit)).Append("× ").Append(l.Display); }
                // void comes from the set built above, and kind lets the script add a return tag
                // beside the tender.
                sb.Append("{\"no\":").Append(s.ReceiptNo.ToString(Fmt.Inv))
                  .Append(",\"time\":").Append(Q(Fmt.Time(s.Time)))
                  .Append(",\"total\":").Append(N(s.Total))
                  .Append(",\"tender\":").Append(Q(s.Tender))
                  .Append(",\"cashier\":").Append(Q(s.Cashier))
                  .Append(",\"client\":").Append(Q(s.CustomerName))
                  .Append(",\"void\":").Append(voids.ContainsKey(s.ReceiptNo) ? "true" : "false")
                  .Append(",\"kind\":").Append(Q(s.Kind))
                  .Append(",\"items\":").Append(Q(items.ToString())).Append('}');
            }
            // The array always closes, even when the day had no receipts and the script shows its
            // "none" row.
            sb.Append("],");

            // What sold most on the day.
            var sold = new Dictionary<string, decimal[]>(); // name -> [qty, sales]
            // Covers every row of the day, including VOID and RETURN rows. Negative quantities or
            // nets, where present, reduce a product's totals.
            foreach (var s in day)
            {
                // LineNets is read by the same index as Lines, so the two are taken to be the same
                // length.
                var nets = s.LineNets();
                for (int i = 0; i < s.Lines.Count; i++)
                {
                    var l = s.Lines[i];
                    decimal[] b;
                    // Keyed by Name, not by Display, so lines sharing a name merge into one entry.
                    if (!sold.TryGetValue(l.Name, out b)) { b = new decimal[2]; sold[l.Name] = b; }
                    // b[0] holds quantity and b[1] holds net sales. Both values are mutated in
                    // place through the dictionary's array.
                    b[0] += l.Qty; b[1] += nets[i];
                }
            }
            var ranked = new List<KeyValuePair<string, decimal[]>>(sold);
            // Sorted by net sales, highest first. Quantity plays no part in the order.
            ranked.Sort(delegate (KeyValuePair<string, decimal[]> a, KeyValuePair<string, decimal[]> b) { return b.Value[1].CompareTo(a.Value[1]); });
            sb.Append("\"top\":[");
            // Sends at most 10 products. The script rounds the quantity for display.
            for (int i = 0; i < ranked.Count && i < 10; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(Q(ranked[i].Key)).Append(",\"qty\":").Append(N(ranked[i].Value[0])).Append(",\"sales\":").Append(N(ranked[i].Value[1])).Append('}');
            }
            sb.Append("],");

            // Stock on the shelf
            var low = Store.LowStock(Store.LowStockThreshold());
            // At most 15 items go out, in the order Store returns them. lowCount below still
            // reports the full count.
            sb.Append("\"low\":[");
            for (int i = 0; i < low.Count && i < 15; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(Q(low[i].Name)).Append(",\"stock\":").Append(Fmt.Qty(low[i].Stock))
                  .Append(",\"par\":").Append(Fmt.Qty(low[i].Par)).Append('}');
            }
            // Counts close the array. For example, 22 low items send 15 rows and lowCount 22.
            sb.Append("],\"lowCount\":").Append(low.Count.ToString(Fmt.Inv)).Append(',');

            // The window comes from ExpiryWarnDays. The script shows negative days in red as
            // expired and the others in orange.
            var exp = Store.Expiring(Store.ExpiryWarnDays());
            sb.Append("\"expiring\":[");
            for (int i = 0; i < exp.Count && i < 15; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(Q(exp[i].Name)).Append(",\"date\":").Append(Q(Fmt.Date(exp[i].Expiry)))
                  .Append(",\"days\":").Append(exp[i].DaysToExpiry.ToString(Fmt.Inv)).Append('}');
            }
            // expiringCount is the full list size, even when only 15 rows are sent.
            sb.Append("],\"expiringCount\":").Append(exp.Count.ToString(Fmt.Inv)).Append(',');

            // Who owes what
            var owed = new List<Customer>();
            // Only positive balances count, so customers at zero or in credit are left out of both
            // total and count.
            decimal owedTotal = 0m;
            foreach (var c in Store.CustomersWithBalances())
            {
                if (c.Balance > 0) { owed.Add(c); owedTotal += c.Balance; }
            }
            // Highest balance first. Only the top 8 rows are sent, but total and count cover every
            // owing customer.
            owed.Sort(delegate (Customer a, Customer b) { return b.Balance.CompareTo(a.Balance); });
            sb.Append("\"credit\":{\"total\":").Append(N(owedTotal)).Append(",\"count\":").Append(owed.Count.ToString(Fmt.Inv)).Append(",\"top\":[");
            for (int i = 0; i < owed.Count && i < 8; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(Q(owed[i].Name)).Append(",\"balance\":").Append(N(owed[i].Balance)).Append('}');
            }
            sb.Append("]},");

            // The kitchen - open tickets by state, only when the kitchen is enabled.
            int kNew = 0, kPrep = 0, kDone = 0; bool kOn = Store.KitchenEnabled;
            // Orders load only when the kitchen is enabled. Any status other than NEW or PREP is
            // counted as done.
            if (kOn)
            {
                foreach (var k in Store.LoadKitchenOrders())
                {
                    if (k.Status == "NEW") kNew++;
                    else if (k.Status == "PREP") kPrep++;
                    else kDone++;
                }
            }
            // The counts are written even when the kitchen is off, as zeros. The script checks
            // enabled before showing the card.
            sb.Append("\"kitchen\":{\"enabled\":").Append(kOn ? "true" : "false")
              .Append(",\"new\":").Append(kNew.ToString(Fmt.Inv))
              .Append(",\"prep\":").Append(kPrep.ToString(Fmt.Inv))
              .Append(",\"done\":").Append(kDone.ToString(Fmt.Inv)).Append("},");

            // The drawer right now, if a shift is open on the till.
            var cur_shift = Store.Feature("feat_shifts") ? Shifts.Current() : null;
            // Null when the shift feature is off or no shift is open. The script skips the drawer
            // card on null.
            sb.Append("\"shift\":");
            if (cur_shift == null) sb.Append("null");
            else
            {
                // Summarize supplies the expected drawer cash and the cash moved in and out, next
                // to the opening float.
                var sm = Shifts.Summarize(cur_shift);
                sb.Append("{\"cashier\":").Append(Q(cur_shift.Cashier))
                  .Append(",\"since\":").Append(Q(cur_shift.Start.ToString("HH:mm", Fmt.Inv)))
                  .Append(",\"float\":").Append(N(cur_shift.Float))
                  .Append(",\"expected\":").Append(N(sm.Expected))
                  .Append(",\"cashIn\":").Append(N(sm.CashIn))
                  .Append(",\"cashOut\":").Append(N(sm.CashOut)).Append('}');
            }
            // Written after either branch, so the comma is present whether shift is null or an
            // object.
            sb.Append(',');

            // What the shop owes its suppliers, and what has left the till as expenses.
            bool payOn = Store.Feature("feat_payables");
            // expensesToday uses the machine's today, not the selected date. expensesMonth runs
            // from the first of the selected month to the selected date.
            sb.Append("\"payables\":").Append(payOn ? "{" +
                "\"owed\":" + N(Store.TotalOwedToSuppliers()) +
                ",\"expensesToday\":" + N(Store.ExpensesBetween(DateTime.Today, DateTime.Today)) +
                ",\"expensesMonth\":" + N(Store.ExpensesBetween(new DateTime(date.Year, date.Month, 1), date)) + "}" : "null").Append(',');

            // Days since the last automatic backup.
            sb.Append("\"backup\":").Append(Store.Feature("auto_backup")
                ? "{\"days\":" + Math.Min(9999, AutoBackup.DaysSince()).ToString(Fmt.Inv)
                   + ",\"last\":" + Q(Fmt.DateOrEmpty(AutoBackup.Last())) + "}"
                : "null");
            // Days are capped at 9999, which the script shows as never backed up. More than 3 days
            // marks the card as a warning.
            sb.Append('}');
            return sb.ToString();
        }

        // Totals over a set of sales.
        static string Totals(List<Sale> list)
        {
            // Every amount is a decimal, and each is formatted to two places by N on output.
            decimal sales = 0, profit = 0, cash = 0, card = 0, credit = 0, refunds = 0;
            decimal discounts = 0, vat = 0, service = 0, items = 0;
            // receipts, voids and returns are counted apart, so no row lands in more than one of
            // them.
            int receipts = 0, voids = 0, returns = 0;
            var voided = new Dictionary<int, bool>();
            // A first pass collects voided numbers, so the second pass can skip the cancelled sale
            // whether its VOID row comes before or after it.
            foreach (var s in list) if (s.Kind == "VOID") voided[s.ReceiptNo] = true;
            foreach (var s in list)
            {
                // Every row adds to these sums, including VOID and RETURN rows.
                sales += s.Total; profit += s.Profit; items += s.ItemCount;
                discounts += s.TotalDiscount; vat += s.Vat; service += s.Service;
                // A CREDIT sale's whole total goes to credit. Other tenders split into CashPart
                // and CardPart, so a SPLIT sale adds to both.
                if (s.Tender == "CREDIT") credit += s.Total;
                else { cash += s.CashPart; card += s.CardPart; }
                // Sales #5 and #6, a VOID of #5 and one RETURN give receipts 1, voids 1 and
                // returns 1. refunds negates the return's Total.
                if (s.Kind == "VOID") voids++;
                else if (s.Kind == "RETURN") { returns++; refunds += -s.Total; }
                else if (!voided.ContainsKey(s.ReceiptNo)) receipts++;
            }
            // avg divides the sum over all rows by receipts, so 300.00 over 3 receipts gives
            // 100.00. Zero receipts gives 0 rather than a division error.
            return "{\"sales\":" + N(sales) + ",\"receipts\":" + receipts.ToString(Fmt.Inv)
                 + ",\"items\":" + Fmt.Qty(items) + ",\"avg\":" + N(receipts > 0 ? sales / receipts : 0)
                 + ",\"profit\":" + N(profit) + ",\"cash\":" + N(cash) + ",\"card\":" + N(card)
                 + ",\"credit\":" + N(credit) + ",\"voids\":" + voids.ToString(Fmt.Inv)
                 + ",\"returns\":" + returns.ToString(Fmt.Inv) + ",\"refunds\":" + N(refunds)
                 + ",\"discounts\":" + N(discounts) + ",\"vat\":" + N(vat) + ",\"service\":" + N(service) + "}";
        }

        /// <summary>
        /// Invariant culture, so 12.5 becomes "12.50" with a dot on any machine, which keeps the
        /// JSON numbers valid.
        /// </summary>
        static string N(decimal d) { return d.ToString("0.00", Fmt.Inv); }

        // Delegates to the shared JSON writer.
        public static string Q(string s) { return ZalteRio.Json.Q(s); }

        /// <summary>
        /// &amp; is replaced first so the entities added by the later replaces are not escaped
        /// twice. Null gives an empty string. Single quotes stay as they are, so use this only in
        /// text or double-quoted attributes.
        /// </summary>
        public static string H(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// An explicit "en" or "ar" wins. Anything else, null included, falls back to L.IsArabic.
        /// </summary>
        public static bool Arabic(string lang)
        {
            if (lang == "en") return false;
            if (lang == "ar") return true;
            return L.IsArabic;
        }

        /// <summary>
        /// Each row holds a key, the Arabic text and the English text. The keys must match the
        /// T.name lookups in the script, or those labels show as undefined.
        /// </summary>
        static string Strings(bool ar)
        {
            string[][] t = new string[][]
            {
                new[]{"title","لوحة المتابعة","Dashboard"},
                new[]{"today","اليوم","Today"},new[]{"sales","المبيعات","Sales"},
                new[]{"receipts","الفواتير","Receipts"},new[]{"items","الأصناف المباعة","Items sold"},
                new[]{"avg","متوسط الفاتورة","Avg receipt"},new[]{"profit","الربح","Profit"},
                new[]{"cash","نقدي","Cash"},new[]{"card","بطاقة","Card"},new[]{"credit","أجل","Credit"},
                new[]{"voids","ملغاة","Voided"},new[]{"week","الأسبوع","This week"},new[]{"month","الشهر","This month"},
                new[]{"byhour","المبيعات بالساعة","Sales by hour"},new[]{"top","الأكثر مبيعاً","Top products"},
                new[]{"last","آخر الفواتير","Latest receipts"},new[]{"low","أصناف على وشك النفاد","Running low"},
                new[]{"expiring","أصناف قربت تنتهي","Expiring soon"},new[]{"owed","المستحقات (أجل)","Credit owed"},
                new[]{"kitchen","المطبخ","Kitchen"},new[]{"knew","جديد","New"},new[]{"kprep","جاري التحضير","Preparing"},new[]{"kdone","جاهز","Ready"},
                new[]{"cashier","الكاشير","Cashier"},new[]{"updated","آخر تحديث","Updated"},
                new[]{"refresh","تحديث","Refresh"},new[]{"logout","خروج","Log out"},
                new[]{"none","لا يوجد","Nothing"},
                new[]{"days","يوم","days"},new[]{"expired","منتهي","expired"},
                new[]{"stock","الرصيد","Stock"},new[]{"of","من","of"},new[]{"qty","العدد","Qty"},
                new[]{"offline","تعذّر الاتصال بالكاشير — سيعاد المحاولة","Cannot reach the till — retrying"},
                new[]{"prev","اليوم السابق","Previous day"},new[]{"next","اليوم التالي","Next day"},
                new[]{"void","ملغاة","VOID"},new[]{"uptime","الخادم يعمل منذ","Server up for"},new[]{"min","دقيقة","min"},
                new[]{"clients","عميل","clients"},
                new[]{"drawer","في الدرج (تقديري)","In the drawer"},new[]{"shiftof","وردية","Shift of"},
                new[]{"discounts","الخصومات","Discounts"},new[]{"returns","المرتجعات","Returns"},
                new[]{"vat","الضريبة","VAT"},new[]{"service","الخدمة","Service"},
                new[]{"owedsup","مستحق للموردين","Owed to suppliers"},new[]{"expenses","مصروفات الشهر","Expenses (month)"},
                new[]{"backup","آخر نسخة احتياطية","Last backup"},new[]{"backupnever","لم تُؤخذ بعد","never"},new[]{"daysago","منذ {0} يوم","{0} days ago"},new[]{"today2","اليوم","today"},
                new[]{"split","نقدي+بطاقة","Cash+card"}
            };
            // Builds a flat JSON object of key to label for the chosen language, written into
            // window.T by Page.
            var sb = new StringBuilder("{");
            for (int i = 0; i < t.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Both key and text pass through Q, so quotes in a label cannot break the object.
                sb.Append(Q(t[i][0])).Append(':').Append(Q(ar ? t[i][1] : t[i][2]));
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Exposes the same stylesheet the two pages inline.
        /// </summary>
        public static string CssText { get { return Css; } }

        /// <summary>
        /// The header shop name is rendered here and then replaced by render on the first
        /// successful load. Every element id here is one the script writes into.
        /// </summary>
        public static string Page(string lang)
        {
            bool ar = Arabic(lang);
            // The switch link points to the other language, so reloading with it flips both text
            // and direction.
            string other = ar ? "?lang=en" : "?lang=ar";
            var sb = new StringBuilder(16 * 1024);
            // lang and dir follow the chosen language, and the stylesheet's start and end
            // alignments follow dir.
            sb.Append("<!doctype html><html lang=\"").Append(ar ? "ar" : "en").Append("\" dir=\"").Append(ar ? "rtl" : "ltr").Append("\"><head>")
              .Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">")
              .Append("<title>").Append(H(Brand.Name)).Append("</title>")
              .Append("<link rel=\"manifest\" href=\"manifest.webmanifest\"><meta name=\"theme-color\" content=\"#263238\"><link rel=\"icon\" href=\"icon.png\"><link rel=\"apple-touch-icon\" href=\"icon.png\"><meta name=\"apple-mobile-web-app-capable\" content=\"yes\"><meta name=\"mobile-web-app-capable\" content=\"yes\">")
              .Append("<style>").Append(Css).Append("</style></head><body>")
              .Append("<header><div><h1 id=\"shop\">").Append(H(Store.Settings.Get("shop_name", ""))).Append("</h1><small id=\"sub\"></small></div>")
              .Append("<div><a href=\"inventory\">").Append(ar ? "المخزون" : "Inventory").Append("</a> <a href=\"manage\">").Append(ar ? "الإدارة" : "Manage").Append("</a> <a href=\"").Append(other).Append("\">").Append(ar ? "EN" : "ع").Append("</a> <a href=\"#\" onclick=\"load();return false\">").Append(ar ? "تحديث" : "Refresh").Append("</a> <a href=\"logout\">").Append(ar ? "خروج" : "Log out").Append("</a></div></header>")
              .Append("<main>")
              .Append("<div id=\"msg\">").Append(ar ? "تعذّر الاتصال بالكاشير — سيعاد المحاولة" : "Cannot reach the till — retrying").Append("</div>")
              .Append("<div class=\"datebar\"><button onclick=\"shift(-1)\">").Append(ar ? "‹ السابق" : "‹ Prev").Append("</button><input type=\"date\" id=\"date\" onchange=\"go(this.value)\"><button onclick=\"shift(1)\">").Append(ar ? "التالي ›" : "Next ›").Append("</button></div>")
              .Append("<div class=\"cards\" id=\"cards\"></div>")
              .Append("<h2>").Append(ar ? "المبيعات بالساعة" : "Sales by hour").Append("</h2><div class=\"bars\" id=\"bars\"></div>")
              .Append("<div class=\"grid2\"><div><h2>").Append(ar ? "آخر الفواتير" : "Latest receipts").Append("</h2><table id=\"rec\"></table></div>")
              .Append("<div><h2>").Append(ar ? "الأكثر مبيعاً" : "Top products").Append("</h2><table id=\"top\"></table>")
              .Append("<h2>").Append(ar ? "أصناف على وشك النفاد" : "Running low").Append("</h2><table id=\"low\"></table>")
              .Append("<h2>").Append(ar ? "أصناف قربت تنتهي" : "Expiring soon").Append("</h2><table id=\"exp\"></table>")
              .Append("<h2>").Append(ar ? "المستحقات (أجل)" : "Credit owed").Append("</h2><table id=\"cred\"></table></div></div>")
              .Append("</main><footer id=\"foot\"></footer>")
              .Append("<script>window.T=").Append(Strings(ar)).Append(";window.CUR=").Append(Q(Store.Settings.Get("currency", ""))).Append(";</script>")
              .Append("<script>").Append(Js).Append("</script></body></html>");
            // Returns the whole page. It carries no data, since all figures arrive later through
            // the script's first load.
            return sb.ToString();
        }

        /// <summary>
        /// error must not be null, because its Length is read. Pass an empty string when there is
        /// no message.
        /// </summary>
        public static string LoginPage(string error, string lang)
        {
            // Same choice of language as Page, so a ?lang value carries over between the two
            // pages.
            bool ar = Arabic(lang);
            var sb = new StringBuilder(4 * 1024);
            sb.Append("<!doctype html><html lang=\"").Append(ar ? "ar" : "en").Append("\" dir=\"").Append(ar ? "rtl" : "ltr").Append("\"><head>")
              .Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">")
              .Append("<title>").Append(H(Brand.Name)).Append("</title>")
              .Append("<style>").Append(Css).Append("</style></head><body>")
              .Append("<div class=\"login\"><h1 style=\"margin:0 0 4px;font-size:22px\">").Append(H(Store.Settings.Get("shop_name", ""))).Append("</h1>")
              .Append("<div class=\"muted\" style=\"margin-bottom:16px\">").Append(H(Brand.Name)).Append(" · ").Append(ar ? "لوحة المتابعة" : "Dashboard").Append("</div>");
            // The message is HTML-escaped and shown only when it is non-empty.
            if (error.Length > 0) sb.Append("<div class=\"err\">").Append(H(error)).Append("</div>");
            // Posts the fields user and pass to login. The language link below keeps the form on
            // the login page.
            sb.Append("<form method=\"post\" action=\"login\">")
              .Append("<label>").Append(ar ? "اسم المدير" : "Manager name").Append("<input name=\"user\" autocomplete=\"username\" autofocus></label>")
              .Append("<label>").Append(ar ? "كلمة السر" : "Password").Append("<input name=\"pass\" type=\"password\" autocomplete=\"current-password\"></label>")
              .Append("<button type=\"submit\">").Append(ar ? "دخول" : "Log in").Append("</button></form>")
              .Append("<p style=\"text-align:center;margin:12px 0 0\"><a href=\"login?lang=").Append(ar ? "en\">English" : "ar\">العربية").Append("</a></p>")
              .Append("<p class=\"muted\" style=\"margin-top:14px\">").Append(ar ? "نفس حساب المدير المستخدم على الكاشير." : "Same manager account as on the till.").Append("</p></div>")
              .Append("</body></html>");
            // Returns the complete login document. It has no script, so it works without
            // JavaScript.
            return sb.ToString();
        }
    }
}
