/*
 * Records till events (lines removed or reduced, a cleared cart, a no-sale) in a local log and, in
 * cloud mode, uploads the rows not yet sent. Each recorder builds its event through New, which
 * stamps clock, till, cashier and shift, then Write appends it and queues Flush on the thread
 * pool. Flush uploads batches and moves the log's sent mark forward after each one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace ZalteRio
{
    /// <summary>
    /// The till-events desk: removed or reduced lines, a cleared cart and "no sale", appended to a
    /// local log and pushed up when in cloud mode.
    /// </summary>
    public static class TillEventsDesk
    {
        public const string FileName = "till-events.tsv";

        private static TillEventLog _log;
        private static string _logPath;
        /// <summary>
        /// 0 while idle and 1 while a Flush runs, set through Interlocked so overlapping flushes
        /// skip instead of posting the same rows.
        /// </summary>
        private static int _sending;

        public static string FilePath { get { return Path.Combine(Store.DataDir, FileName); } }

        public static TillEventLog Log
        {
            get
            {
                string path = FilePath;
                // Rebuilt whenever Store.DataDir gives a different path, so events go to the
                // current data folder.
                if (_log == null || _logPath != path) { _log = new TillEventLog(path); _logPath = path; }
                return _log;
            }
        }

        public static List<TillEvent> All()
        {
            // A read failure is logged and gives an empty list instead of throwing.
            try { return Log.All(); }
            catch (Exception ex) { Store.Log(ex); return new List<TillEvent>(); }
        }

        /// <summary>New event with the shared stamps: our own clock + zone, the signed-in identity,
        /// and the current shift (blank when none). Without a cloud identity the till id is "d" + the
        /// till name.</summary>
        private static TillEvent New(string kind)
        {
            DateTimeOffset now = OwnLocal.At(DateTime.Now);
            // With a cloud identity the till is its Name (blank if null); otherwise it is
            // TillLink.TillName.
            string till = Store.CloudMode && (CloudLink.Identity != null) ? (CloudLink.Identity.Name ?? "") : TillLink.TillName;
            ShiftInfo shift = null;
            // A failed shift lookup leaves shift null, so the event still goes out with a blank
            // Shift.
            try { shift = Shifts.Current(); } catch (Exception) { }
            return new TillEvent
            {
                Id = TillEvent.NewId(Store.CloudMode && (CloudLink.Identity != null) ? CloudLink.Identity.Device : "d" + till, now),
                Kind = kind, At = Stamps.Iso(now),
                Cashier = Session.Name, CashierId = Session.Current != null ? Session.Current.Id ?? "" : "",
                Till = till,
                Shift = shift != null ? shift.Start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : ""
            };
        }

        public static void LineTaken(SaleLine l, decimal qty, bool removed, long heldNo)
        {
            try
            {
                // A null line or a quantity of zero or less records nothing.
                if (l == null || qty <= 0) return;
                TillEvent e = New(removed ? "line_removed" : "line_reduced");
                e.Pid = l.ProductId ?? ""; e.Name = l.Name ?? "";
                e.Qty = Money.ToThousandths(qty); e.HeldNo = Math.Max(0L, heldNo);
                // Share of the line taken, capped at 1: taking 2 of a line with Qty 4 and Total 10
                // gives 0.5 and an Amount of 5.00; a line with Qty 0 counts in full.
                decimal part = l.Qty > 0 ? Math.Min(1m, qty / l.Qty) : 1m;
                e.Amount = Math.Max(0L, Money.ToPiastres(Money.Round(l.Total * part)));
                Write(e);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void CartCleared(IList<SaleLine> lines)
        {
            try
            {
                if (lines == null || lines.Count == 0) return;
                TillEvent e = New("cart_cleared");
                // Amount is the sum of every line Total, floored at zero.
                decimal sum = 0; foreach (SaleLine l in lines) sum += l.Total;
                e.Lines = lines.Count; e.Amount = Math.Max(0L, Money.ToPiastres(sum));
                Write(e);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void NoSale() { try { Write(New("no_sale")); } catch (Exception ex) { Store.Log(ex); } }

        private static void Write(TillEvent e)
        {
            Log.Append(e);
            // Runs in the background so the till does not wait on the network.
            if (Store.CloudMode) ThreadPool.QueueUserWorkItem(delegate { Flush(); });
        }

        /// <summary>Push the unsent rows up, in batches of up to 100; returns how many were sent.</summary>
        public static int Flush()
        {
            if (!Store.CloudMode || CloudLink.Api == null || !CloudLink.Online) return 0;
            // Claims the gate; if another flush holds it, this call sends nothing.
            if (Interlocked.CompareExchange(ref _sending, 1, 0) != 0) return 0;
            int sent = 0;
            try
            {
                // At most 20 batches of 100, so one call sends at most 2000 rows.
                for (int guard = 0; guard < 20; guard++)
                {
                    int upTo;
                    List<TillEvent> batch = Log.Unsent(100, out upTo);
                    // Stops once the read position upTo is no further than what is already marked
                    // sent.
                    if (upTo <= Log.SentCount()) break;
                    if (batch.Count > 0)
                    {
                        List<object> rows = new List<object>();
                        foreach (TillEvent e in batch) rows.Add(e.ToJson());
                        try { CloudLink.Api.Post("/v1/till/events", JsonText.Obj().Set("events", rows)); }
                        catch (CloudException cx)
                        {
                            // Network, server-side, 404 and 405 failures stay silent; others log
                            // their code. Either way the batch stays unsent for a later flush.
                            if (!cx.Network && !cx.ServerSide && cx.Status != (int)HttpStatusCode.NotFound && cx.Status != (int)HttpStatusCode.MethodNotAllowed)
                                Store.Log("till events: " + cx.Code);
                            return sent;
                        }
                        sent += batch.Count;
                    }
                    // Runs even for an empty batch, so the sent mark still advances to upTo.
                    Log.MarkSent(upTo);
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            finally { Interlocked.Exchange(ref _sending, 0); }
            return sent;
        }
    }
}
