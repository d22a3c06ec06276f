/*
 * Serves the personnel module's ports from this point of sale's local data: staff records and POS
 * users, one fixed branch, sales totals, ledger and expense posting, and scan files. Every method
 * does its work synchronously and returns an already completed task through Done, so awaiting one
 * never yields. Sales figures are recomputed from Store.LoadSales on each call, and amounts are
 * turned into minor units with Money.ToMinor before they are summed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalteRio.Hr.Ports;

namespace ZalteRio
{
    /// <summary>Los puertos del módulo de personal servidos con los datos locales del POS.</summary>
    public static class HrDeskPorts
    {
        /// <summary>El host del POS, con un puerto de cada tipo.</summary>
        public static HrHost Host()
        {
            return new HrHost
            {
                People = new PeoplePort(),
                Branches = new BranchesPort(),
                Sales = new SalesPort(),
                Money = new MoneyPort(),
                Notify = new NotifyPort(),
                Files = new FilesPort(),
                Product = "pos"
            };
        }

        /// <summary>
        /// Wraps a value in a completed task so that synchronous code fits the task-based port
        /// interfaces.
        /// </summary>
        static Task<T> Done<T>(T v) { return Task.FromResult(v); }

        /// <summary>Los expedientes del personal y los usuarios del POS.</summary>
        sealed class PeoplePort : IHrPeople
        {
            public Task<List<StaffMember>> People() { return Done(StaffDesk.Load()); }

            public Task<Dictionary<string, HrLogin>> Logins()
            {
                // Keyed by user id, so a later user with the same id replaces an earlier one.
                var m = new Dictionary<string, HrLogin>(StringComparer.Ordinal);
                foreach (var u in Store.Users)
                    m[u.Id] = new HrLogin { UserId = u.Id, Name = u.Name, Role = u.Role, Active = u.Active };
                return Done(m);
            }

            /// <summary>No destruye nada: quita el PIN/tarjeta y/o el usuario del expediente
            /// y devuelve lo que quitó.</summary>
            public Task<List<string>> Revoke(string staffId, string what)
            {
                var cleared = new List<string>();
                var m = StaffMember.Find(StaffDesk.Load(), staffId);
                if (m == null) return Done(cleared);
                // Any value of what other than code, login or all changes nothing and returns an
                // empty list.
                if (what == "code" || what == "all")
                {
                    if (m.HasPin || m.HasCard) cleared.Add("code");
                    // The hashes are blanked even when none was set, but the record is saved only
                    // when something was reported as cleared.
                    m.PinSalt = ""; m.PinHash = ""; m.CardHash = "";
                }
                if (what == "login" || what == "all")
                {
                    if (m.UserId.Length > 0) cleared.Add("login");
                    m.UserId = "";
                }
                if (cleared.Count > 0) StaffDesk.Put(m);
                return Done(cleared);
            }
        }

        /// <summary>Una sola sucursal, la del POS, con la zona horaria local y sin
        /// horario de apertura ni cierre fijo (-1).</summary>
        sealed class BranchesPort : IHrBranches
        {
            /// <summary>
            /// The single key main matches the Branch that the sales methods stamp on every row.
            /// </summary>
            public Task<Dictionary<string, string>> Branches()
            { return Done(new Dictionary<string, string>(StringComparer.Ordinal) { { "main", "" } }); }
            public TimeZoneInfo Zone { get { return TimeZoneInfo.Local; } }
            public int OpenMinute { get { return -1; } }
            public int CloseMinute { get { return -1; } }
        }

        /// <summary>
        /// Las ventas locales del POS, agrupadas por hora, por día y por cajero.
        /// </summary>
        public sealed class SalesPort : IHrSales
        {
            /// <summary>
            /// Each key is the sale time cut to day and hour, so every sale from 14:00 to 14:59 on
            /// one day shares a row. Every kind adds its total to Sales, but only SALE adds a
            /// receipt.
            /// </summary>
            public Task<List<HrSalesHour>> ByHour(string branch, DateTime from, DateTime to)
            {
                var m = new Dictionary<string, HrSalesHour>(StringComparer.Ordinal);
                foreach (var s in Store.LoadSales(from.Date, to.Date))
                {
                    var key = s.Time.ToString("yyyy-MM-dd HH", Fmt.Inv);
                    HrSalesHour h;
                    if (!m.TryGetValue(key, out h))
                    {
                        h = new HrSalesHour { Branch = "main", Day = s.Time.Date, Hour = s.Time.Hour };
                        m[key] = h;
                    }
                    h.Sales += Money.ToMinor(s.Total);
                    if (s.Kind == "SALE") h.Receipts++;
                }
                var list = new List<HrSalesHour>(m.Values);
                // Sorted by day, then hour, because dictionary order is not defined.
                list.Sort((a, b) =>
                { int c = a.Day.CompareTo(b.Day); return c != 0 ? c : a.Hour.CompareTo(b.Hour); });
                return Done(list);
            }

            public Task<Dictionary<DateTime, HrSalesHour>> ByDay(string branch, DateTime from, DateTime to)
            {
                var d = new Dictionary<DateTime, HrSalesHour>();
                // Reading Result does not block, since ByHour returns a completed task.
                foreach (var h in ByHour(branch, from, to).Result)
                {
                    HrSalesHour x;
                    if (!d.TryGetValue(h.Day, out x))
                    {
                        // Hour -1 marks a whole-day total.
                        x = new HrSalesHour { Branch = "main", Day = h.Day, Hour = -1 };
                        d[h.Day] = x;
                    }
                    x.Sales += h.Sales;
                    x.Receipts += h.Receipts;
                }
                return Done(d);
            }

            public Task<Dictionary<string, HrSalesCashier>> ByCashier(string branch, DateTime from, DateTime to)
            {
                var m = new Dictionary<string, HrSalesCashier>(StringComparer.Ordinal);
                foreach (var s in Store.LoadSales(from.Date, to.Date))
                {
                    var uid = UserIdOf(s.Cashier);
                    HrSalesCashier c;
                    if (!m.TryGetValue(uid, out c))
                    { c = new HrSalesCashier { UserId = uid, Name = s.Cashier ?? "" }; m[uid] = c; }
                    long v = Money.ToMinor(s.Total);
                    // Only SALE rows count items and discounts. VOID counts as a void, and any
                    // other kind counts as a refund. All kinds add their total to Sales.
                    if (s.Kind == "SALE")
                    {
                        c.Sales += v; c.Receipts++;
                        // Each line is rounded before summing, with Math.Round's default to-even
                        // rule, so a quantity of 2.5 adds 2.
                        foreach (var l in s.Lines) c.Items += (long)Math.Round(l.Qty);
                        c.Discounts += Money.ToMinor(s.Discount);
                    }
                    else if (s.Kind == "VOID") { c.Voids++; c.Sales += v; }
                    else { c.Refunds++; c.Sales += v; }
                }
                return Done(m);
            }

            public Task<HashSet<string>> SellingToday(string branch, DateTime day)
            {
                var ids = new HashSet<string>(StringComparer.Ordinal);
                // Only SALE rows count, so a cashier with only voids or refunds that day is left
                // out.
                foreach (var s in Store.LoadSales(day.Date, day.Date))
                    if (s.Kind == "SALE") ids.Add(UserIdOf(s.Cashier));
                return Done(ids);
            }

            static string UserIdOf(string name)
            {
                // Names are compared exactly and the first match wins; an unknown name becomes
                // name: plus the name, so it still gets a stable key.
                var u = Store.Users.Find(x => x.Name == name);
                return u != null ? u.Id : "name:" + name;
            }
        }

        /// <summary>`PostLedger` escribe el StaffEntry ya armado en el diario del personal;
        /// PostExpense va al diario de gastos. Un Id ya guardado no se guarda dos veces.</summary>
        sealed class MoneyPort : IHrMoney
        {
            /// <summary>
            /// Returns the entry's id whether it is newly written or already stored; By takes
            /// byName only when it is empty.
            /// </summary>
            public Task<string> PostLedger(StaffEntry e, string byUser, string byName)
            {
                // Revisar antes de escribir, para que llamar dos veces no duplique.
                if (e.Id.Length == 0) e.Id = Ids.New();
                foreach (var x in StaffDesk.Entries())
                    if (x.Id == e.Id) return Done(e.Id);
                if (e.By.Length == 0) e.By = byName ?? "";
                StaffDesk.AppendEntry(e);
                return Done(e.Id);
            }

            public Task<string> PostExpense(string branch, DateTime day, long amount,
                                            string category, string note, string byUser, string byName)
            {
                // A null category becomes salaries, and a null byName falls back to
                // StaffDesk.Who(); the amount is converted back from minor units.
                Store.AppendExpense(category ?? "salaries", Money.FromMinor(amount),
                    note ?? "", byName ?? StaffDesk.Who(), day);
                // The returned id is freshly made and is not passed to Store.AppendExpense.
                return Done(Ids.New());
            }
        }

        /// <summary>El POS no envía avisos: Send devuelve false y Raise no hace nada.</summary>
        sealed class NotifyPort : IHrNotify
        {
            public Task<bool> Send(string channel, string to, string subject, string text, string locale)
            { return Done(false); }

            public Task Raise(OwnEvent e)
            { return Task.FromResult(0); }
        }

        /// <summary>
        /// Los escaneos se guardan con HrDesk; borrar no está disponible.
        /// </summary>
        sealed class FilesPort : IHrFiles
        {
            public Task<string> Put(string doc, byte[] plain, string contentType)
            { return Done(HrDesk.PutScan(doc, plain)); }

            public Task<byte[]> Get(string doc, string id)
            { return Done(HrDesk.GetScan(doc, id)); }

            public Task<bool> Remove(string doc, string id)
            { return Done(false); }

            /// <summary>
            /// 10 MiB, the size limit exposed to callers.
            /// </summary>
            public long MaxBytes { get { return 10L * 1024 * 1024; } }
        }
    }
}
