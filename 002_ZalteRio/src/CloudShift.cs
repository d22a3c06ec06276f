using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// A cashier's shift as the cloud keeps it: who opened it, when, with what float, and the
    /// totals the server has summed for it. While the till sells offline, the documents it
    /// queues are added here too (AddLocal), so the X/Z of a cut-off till still adds up; the
    /// next read from the server replaces the whole object.
    /// </summary>
    public sealed class CloudShift
    {
        public string Id = "";
        public string Device = "";
        public string CashierId = "";
        public string CashierName = "";
        /// <summary>ISO 8601 moment the shift was opened.</summary>
        public string Opened = "";
        public string Closed = "";
        public decimal Float;
        public decimal Expected;

        public int Receipts, Returns, Voids;
        public decimal Items, Sales, CashSales, CardSales, CreditSales, Discounts, Refunds, Service, Vat;
        public decimal CreditPayments, CashIn, CashOut, CardTerminal, CardQr;
        public int CardTerminalCount, CardQrCount;
        /// <summary>Cash in/out: {time "HH:mm", "IN"/"OUT", amount as text, note}.</summary>
        public List<string[]> Movements = new List<string[]>();
        /// <summary>The instalment and deposit totals of the shift.</summary>
        public InsShiftTotals Ins = new InsShiftTotals();
        private object _insJson;

        public bool IsClosed { get { return Closed.Length > 0; } }

        /// <summary>The shift as the shift screen shows it.</summary>
        public ShiftInfo Info()
        {
            ShiftInfo i = new ShiftInfo();
            i.Cashier = CashierName;
            DateTimeOffset at;
            i.Start = Stamps.TryParseIso(Opened, out at) ? Stamps.Local(at) : DateTime.MinValue;
            i.Float = Float;
            return i;
        }

        /// <summary>The X/Z figures of this shift up to a moment.</summary>
        public ShiftSummary Summary(DateTime now)
        {
            ShiftSummary s = new ShiftSummary();
            s.Shift = Info();
            s.End = now;
            s.Receipts = Receipts;
            s.Items = Items;
            s.Sales = Sales;
            s.CashSales = CashSales;
            s.CardSales = CardSales;
            s.CreditSales = CreditSales;
            s.Discounts = Discounts;
            s.Returns = Returns;
            s.Refunds = Refunds;
            s.Voids = Voids;
            s.Service = Service;
            s.Vat = Vat;
            s.CreditPayments = CreditPayments;
            s.CashIn = CashIn;
            s.CashOut = CashOut;
            s.CardTerminal = CardTerminal;
            s.CardQr = CardQr;
            s.CardTerminalCount = CardTerminalCount;
            s.CardQrCount = CardQrCount;
            s.Expected = Expected;
            foreach (string[] m in Movements) s.Movements.Add((string[])m.Clone());
            return s;
        }

        /// <summary>A document taken at this till while offline joins the shift's totals.</summary>
        public void AddLocal(Sale s) { Add(s, 1); }

        /// <summary>A queued document taken back before it went up leaves the totals again.</summary>
        public void RemoveLocal(Sale s) { Add(s, -1); }

        private void Add(Sale s, int sign)
        {
            if (s == null) return;
            decimal k = sign;
            // Every row adds its signed figures, so a VOID or a RETURN nets against its sale.
            Sales += k * s.Total;
            Items += k * s.ItemCount;
            Discounts += k * s.TotalDiscount;
            Vat += k * s.Vat;
            Service += k * s.Service;
            if (s.Tender == "CREDIT") CreditSales += k * s.Total;
            else
            {
                CashSales += k * s.CashPart;
                CardSales += k * s.CardPart;
                // Only cash moves the drawer.
                Expected += k * s.CashPart;
            }
            if (s.Kind == "VOID") Voids += sign;
            else if (s.Kind == "RETURN") { Returns += sign; Refunds += k * -s.Total; }
            else Receipts += sign;
        }

        /// <summary>Cash put in or taken out of the drawer while offline.</summary>
        public void AddLocalMove(bool cashIn, decimal amount, string note, DateTimeOffset at)
        {
            if (cashIn) { CashIn += amount; Expected += amount; }
            else { CashOut += amount; Expected -= amount; }
            Movements.Add(new string[] { Stamps.Local(at).ToString("HH:mm", CultureInfo.InvariantCulture),
                cashIn ? "IN" : "OUT", Fmt.Money(amount), note ?? "" });
        }

        /// <summary>
        /// A shift row: {"id","device","cashier_id","cashier","opened","closed","float","expected",
        /// "totals":{...},"movements":[{"at","kind","amount","note"}],"ins":{...}} with money in minor
        /// units. Null for no row.
        /// </summary>
        public static CloudShift Parse(object row)
        {
            if (!(row is Dictionary<string, object>)) return null;
            CloudShift s = new CloudShift();
            s.Id = JsonText.Str(row, "id");
            if (s.Id.Length == 0) return null;
            s.Device = JsonText.Str(row, "device");
            s.CashierId = JsonText.Str(row, "cashier_id");
            s.CashierName = JsonText.Str(row, "cashier");
            s.Opened = JsonText.Str(row, "opened");
            s.Closed = JsonText.Str(row, "closed");
            if (s.Closed.Length == 0 && JsonText.Str(row, "status") == "closed") s.Closed = s.Opened.Length > 0 ? s.Opened : "closed";
            s.Float = M(row, "float");
            s.Expected = JsonText.Has(row, "expected") ? M(row, "expected") : s.Float;
            object t = JsonText.Get(row, "totals") ?? row;
            s.Receipts = (int)JsonText.Long(t, "receipts");
            s.Returns = (int)JsonText.Long(t, "returns");
            s.Voids = (int)JsonText.Long(t, "voids");
            s.Items = Money.FromThousandths(JsonText.Long(t, "items"));
            s.Sales = M(t, "sales");
            s.CashSales = M(t, "cash_sales");
            s.CardSales = M(t, "card_sales");
            s.CreditSales = M(t, "credit_sales");
            s.Discounts = M(t, "discounts");
            s.Refunds = M(t, "refunds");
            s.Service = M(t, "service");
            s.Vat = M(t, "vat");
            s.CreditPayments = M(t, "credit_payments");
            s.CashIn = M(t, "cash_in");
            s.CashOut = M(t, "cash_out");
            s.CardTerminal = M(t, "card_terminal");
            s.CardQr = M(t, "card_qr");
            s.CardTerminalCount = (int)JsonText.Long(t, "card_terminal_count");
            s.CardQrCount = (int)JsonText.Long(t, "card_qr_count");
            foreach (object mv in JsonText.Arr(row, "movements"))
            {
                DateTimeOffset at;
                string time = Stamps.TryParseIso(JsonText.Str(mv, "at"), out at) ? Stamps.Local(at).ToString("HH:mm", CultureInfo.InvariantCulture) : JsonText.Str(mv, "time");
                string kind = JsonText.Str(mv, "kind") == "OUT" ? "OUT" : "IN";
                s.Movements.Add(new string[] { time, kind, Fmt.Money(M(mv, "amount")), JsonText.Str(mv, "note") });
            }
            s._insJson = JsonText.Get(row, "ins");
            if (s._insJson != null) s.Ins = InsShiftTotals.FromJson(s._insJson);
            return s;
        }

        private static decimal M(object o, string key) { return Money.FromPiastres(JsonText.Long(o, key)); }
        private static long P(decimal v) { return Money.ToPiastres(v); }

        /// <summary>The row form Parse reads, for the offline cache.</summary>
        public JsonObj ToJson()
        {
            List<object> moves = new List<object>();
            foreach (string[] m in Movements)
                moves.Add(JsonText.Obj().Set("time", m[0]).Set("kind", m[1])
                    .Set("amount", P(Fmt.ParseMoney(m[2], 0m))).Set("note", m.Length > 3 ? m[3] : ""));
            JsonObj totals = JsonText.Obj()
                .Set("receipts", Receipts).Set("returns", Returns).Set("voids", Voids)
                .Set("items", Money.ToThousandths(Items)).Set("sales", P(Sales)).Set("cash_sales", P(CashSales))
                .Set("card_sales", P(CardSales)).Set("credit_sales", P(CreditSales)).Set("discounts", P(Discounts))
                .Set("refunds", P(Refunds)).Set("service", P(Service)).Set("vat", P(Vat))
                .Set("credit_payments", P(CreditPayments)).Set("cash_in", P(CashIn)).Set("cash_out", P(CashOut))
                .Set("card_terminal", P(CardTerminal)).Set("card_qr", P(CardQr))
                .Set("card_terminal_count", CardTerminalCount).Set("card_qr_count", CardQrCount);
            JsonObj o = JsonText.Obj().Set("id", Id).Set("device", Device).Set("cashier_id", CashierId)
                .Set("cashier", CashierName).Set("opened", Opened).Set("closed", Closed)
                .Set("float", P(Float)).Set("expected", P(Expected)).Set("totals", totals).Set("movements", moves);
            if (_insJson != null) o.Set("ins", _insJson);
            return o;
        }
    }
}
