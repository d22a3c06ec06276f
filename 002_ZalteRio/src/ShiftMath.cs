/*
 * Reads the shift book into rows and works out a shift's figures from them together with the
 * sales, credit entries and driver settlements. Rows filters and pads the raw lines, and Current
 * finds the shift that is still open from the same rows. Summarize adds up everything from that
 * shift's start until now, optionally splitting it by till, and works out the cash the drawer
 * should hold. CardRows then breaks the summary's card takings down by how they were taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>The shift book (shifts.tsv: OPEN with the float, IN and OUT cash moves, CLOSE
    /// with the cash counted) and the X / Z figures of a shift: the receipts, how they were
    /// paid, voids, returns, discounts, service, VAT, credit payments, the drawer's moves and
    /// the cash it should hold.</summary>
    public static class ShiftMath
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Only lines of these four types are kept by Rows.
        /// </summary>
        static readonly string[] Types = { "OPEN", "IN", "OUT", "CLOSE" };
        /// <summary>
        /// The forms are tried in order, and a line with only a date reads as midnight of that day.
        /// </summary>
        static readonly string[] TimeForms = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };

        /// <summary>The book's lines as fields: [0] time, [1] type, [2] cashier, [3] amount,
        /// [4] note, [5] expected, then the stamp and an optional tag. Other lines are left out.</summary>
        public static List<string[]> Rows(IEnumerable<string> lines)
        {
            List<string[]> rows = new List<string[]>();
            if (lines == null) return rows;
            foreach (string raw in lines)
            {
                // A byte-order mark is stripped so that the first line of such a file is not
                // dropped for having an unreadable time.
                string ln = (raw ?? "").TrimStart('\uFEFF').TrimEnd('\r', '\n');
                if (ln.Trim().Length == 0 || ln.StartsWith("#")) continue;
                string[] f = ln.Split('\t');
                // Lines with fewer than four fields or an unknown type are skipped.
                if (f.Length < 4 || Array.IndexOf(Types, f[1].Trim()) < 0) continue;
                // Lines whose time cannot be read are dropped here, so later uses of Time on these
                // rows always get a real time.
                if (Time(f) == DateTime.MinValue) continue;
                // Short rows are padded to six fields so indexes 4 and 5 are always safe to read.
                // Longer rows are kept as they are.
                if (f.Length < 6)
                {
                    string[] g = new string[6];
                    for (int i = 0; i < 6; i++) g[i] = i < f.Length ? f[i] : "";
                    f = g;
                }
                rows.Add(f);
            }
            return rows;
        }

        static DateTime Time(string[] f)
        {
            DateTime t;
            // DateTime.MinValue is the marker Rows uses to reject a line.
            return DateTime.TryParseExact(f[0].Trim(), TimeForms, Inv, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
        }

        static decimal Amount(string[] f)
        {
            decimal v;
            // A missing or unreadable amount counts as 0.
            return f.Length > 3 && decimal.TryParse(f[3].Trim(), NumberStyles.Number, Inv, out v) ? v : 0m;
        }

        /// <summary>The open shift: the last OPEN with no CLOSE after it; null when none is open.</summary>
        public static ShiftInfo Current(List<string[]> rows)
        {
            // Rows are taken in file order, not time order. Each OPEN replaces the one before, and
            // a CLOSE clears it, so OPEN, CLOSE, OPEN gives the second shift and OPEN, CLOSE gives
            // null.
            ShiftInfo open = null;
            if (rows == null) return null;
            foreach (string[] f in rows)
            {
                string type = f[1].Trim();
                if (type == "OPEN") open = new ShiftInfo { Start = Time(f), Cashier = f[2], Float = Amount(f) };
                else if (type == "CLOSE") open = null;
            }
            return open;
        }

        /// <summary>
        /// With no till name, there is a single till and every sale counts. A set stamp with a
        /// known id is compared against myId. Otherwise the sale's till name decides, and a sale
        /// with no till name counts as this till's.
        /// </summary>
        static bool Mine(Sale s, string tillName, string myId)
        {
            if (tillName == null) return true;
            if (s.Stamp != null && s.Stamp.IsSet && !string.IsNullOrEmpty(myId)) return s.Stamp.Till == myId;
            return string.IsNullOrEmpty(s.Till) || s.Till == tillName;
        }

        /// <summary>The figures from the shift's start to now. With <paramref name="tillName"/>
        /// set (several tills), the drawer counts only this till's receipts (its stamps carry
        /// <paramref name="myId"/>) and every till's day is listed beside it.</summary>
        public static ShiftSummary Summarize(ShiftInfo shift, IEnumerable<Sale> sales, IEnumerable<CreditEntry> credit,
                                             List<string[]> rows, DateTime now, string user, string tillName, string myId,
                                             List<DriverSettlement> settlements)
        {
            ShiftSummary s = new ShiftSummary();
            // When no shift is open, the figures run from midnight of today.
            DateTime from = shift != null ? shift.Start : now.Date;
            s.Shift = shift ?? new ShiftInfo { Cashier = user ?? "", Start = from };
            s.End = now;
            decimal refundCash = 0m;
            Dictionary<string, TillTotal> tills = new Dictionary<string, TillTotal>(StringComparer.Ordinal);
            List<TillTotal> tillOrder = new List<TillTotal>();

            if (sales != null)
                foreach (Sale x in sales)
                {
                    // The window includes both ends, and sales outside it or null are ignored.
                    if (x == null || x.Time < from || x.Time > now) continue;
                    bool mine = Mine(x, tillName, myId);
                    if (tillName != null)
                    {
                        // This till's sales go under the empty key and other tills' under their
                        // names. The list keeps the order in which each till first appeared.
                        string key = mine ? "" : (x.Till ?? "");
                        TillTotal t;
                        if (!tills.TryGetValue(key, out t))
                        {
                            t = new TillTotal { Name = key };
                            tills[key] = t;
                            tillOrder.Add(t);
                        }
                        // For the per-till list, a void takes back one receipt, and returns are
                        // left out of its money figures altogether.
                        if (x.Kind == "SALE") t.Receipts++;
                        else if (x.Kind == "VOID") t.Receipts--;
                        if (x.Kind != "RETURN")
                        {
                            t.Sales += x.Total;
                            t.Cash += x.CashPart;
                            t.Card += x.CardPart;
                            if (x.Tender == "CREDIT") t.Credit += x.Due;
                        }
                        // Another till's sale only feeds the per-till list and never this drawer's
                        // figures.
                        if (!mine) { s.OtherTills = true; continue; }
                    }
                    // The refund and its cash part are added negated, while service and VAT are
                    // added as the return carries them.
                    if (x.Kind == "RETURN")
                    {
                        s.Returns++;
                        s.Refunds += -x.Total;
                        refundCash += -x.CashPart;
                        s.Service += x.Service;
                        s.Vat += x.Vat;
                        continue;
                    }
                    // A void carries the original's figures with their signs flipped, so adding
                    // it takes the voided receipt back out.
                    if (x.Kind == "SALE") s.Receipts++;
                    else if (x.Kind == "VOID") { s.Voids++; s.Receipts--; }
                    s.Items += x.ItemCount;
                    s.Sales += x.Total;
                    s.CashSales += x.CashPart;
                    s.CardSales += x.CardPart;
                    if (x.Tender == "CREDIT") s.CreditSales += x.Due;
                    s.Discounts += x.TotalDiscount;
                    s.Service += x.Service;
                    s.Vat += x.Vat;
                    if (x.Pay != null)
                        foreach (SalePayment p in x.Pay)
                        {
                            if (p == null || p.Amount == 0m) continue;
                            // A negative payment lowers the count, so a voided terminal or QR
                            // payment cancels out the original's count.
                            int n = p.Amount > 0m ? 1 : -1;
                            if (p.IsTerminal) { s.CardTerminal += p.Amount; s.CardTerminalCount += n; }
                            else if (p.IsQr) { s.CardQr += p.Amount; s.CardQrCount += n; }
                        }
                }
            // The per-till list is only attached when a sale from another till was seen.
            if (s.OtherTills) s.Tills = tillOrder;

            decimal creditCash = 0m;
            if (credit != null)
                foreach (CreditEntry e in credit)
                {
                    // Only credit payments inside the window count. A card payment raises
                    // CreditPayments but adds nothing to the drawer's cash.
                    if (e == null || e.Type != "PAYMENT" || e.Time < from || e.Time > now) continue;
                    // A stamped payment from another till is skipped, while an unstamped one still
                    // counts here.
                    if (tillName != null && e.Stamp != null && e.Stamp.IsSet && !string.IsNullOrEmpty(myId) && e.Stamp.Till != myId) continue;
                    s.CreditPayments += e.Amount;
                    if (e.Tender != "CARD") creditCash += e.Amount;
                }

            if (rows != null)
                foreach (string[] f in rows)
                {
                    string type = f[1].Trim();
                    if (type != "IN" && type != "OUT") continue;
                    DateTime t = Time(f);
                    if (t < from || t > now) continue;
                    decimal a = Amount(f);
                    if (type == "IN") s.CashIn += a; else s.CashOut += a;
                    // Each movement is listed as time, type, formatted amount and note.
                    s.Movements.Add(new[] { t.ToString("HH:mm", Inv), type, Fmt.Money(a), f.Length > 4 ? (f[4] ?? "").Trim() : "" });
                }

            if (settlements != null)
                foreach (DriverSettlement d in settlements)
                {
                    if (d == null) continue;
                    // The settlement time is converted to local time before it is compared with
                    // the window.
                    DateTime at = d.At.LocalDateTime;
                    if (at < from || at > now) continue;
                    // Cash that went out with drivers (collected plus their float) leaves the
                    // drawer, and what was counted back in returns to it.
                    s.DriverCash += d.Collected + d.Float;
                    s.DriverIn += d.Counted;
                }

            // For example, float 200 + cash sales 500 − refund cash 30 + credit cash 50 + in 20 −
            // out 40 − driver cash 100 + driver in 90 gives 690.
            s.Expected = s.Shift.Float + s.CashSales - refundCash + creditCash + s.CashIn - s.CashOut - s.DriverCash + s.DriverIn;
            return s;
        }

        /// <summary>The electronic part by how it was taken: [text key, amount, count] for the
        /// terminal, QR, and what was keyed by hand (a card slip).</summary>
        public static List<string[]> CardRows(ShiftSummary s)
        {
            List<string[]> rows = new List<string[]>();
            if (s == null) return rows;
            // A row only appears when its amount or its count is not zero.
            if (s.CardTerminal != 0m || s.CardTerminalCount != 0)
                rows.Add(new[] { "z_card_terminal", Fmt.Money(s.CardTerminal), s.CardTerminalCount.ToString(Inv) });
            if (s.CardQr != 0m || s.CardQrCount != 0)
                rows.Add(new[] { "z_card_qr", Fmt.Money(s.CardQr), s.CardQrCount.ToString(Inv) });
            // The hand-keyed part is whatever card sales remain after terminal and QR, so card
            // 300, terminal 200 and QR 80 leave 20. Its count is unknown, so it shows as "-".
            decimal other = s.CardSales - s.CardTerminal - s.CardQr;
            if (other != 0m)
                rows.Add(new[] { "z_card_hand", Fmt.Money(other), "-" });
            return rows;
        }
    }
}
