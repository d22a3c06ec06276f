using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalteRio
{
    // The catalogue the whole till reads. It is opened once, on a background thread, and
    // after that every lookup is a dictionary read; a picture is read from the pack only
    // when one is asked for.
    public static class CatalogIndex
    {
        /// <summary>
        /// The open pack; null until the first successful open and after Reset. Only a successful
        /// open replaces it, so a failed load leaves the previous one in place.
        /// </summary>
        private static CatalogPack _pack;
        private static bool _busy;
        private static readonly object _lock = new object();
        private static string _error = "";
        private static readonly List<EventHandler> _waiters = new List<EventHandler>();
        /// <summary>
        /// Signalled whenever no background load runs; reset under the lock together with _busy so
        /// FindNow and WaitIdle never see a load as finished before it starts.
        /// </summary>
        private static readonly ManualResetEvent _idle = new ManualResetEvent(true);

        /// <summary>
        /// Time and managed-memory growth of the last successful open; written without the lock, so
        /// they are for logging and display only.
        /// </summary>
        public static long LoadMs, LoadBytes;
        public static bool Loaded { get { lock (_lock) { return _pack != null; } } }
        public static bool Busy { get { lock (_lock) { return _busy; } } }
        public static string LastError { get { lock (_lock) { return _error; } } }
        public static CatalogPack Pack { get { lock (_lock) { return _pack; } } }

        /// <summary>Whether any product has a catalogue picture -- until the pack is open
        /// the catalogue info decides.</summary>
        public static bool HasPictures
        {
            get
            {
                try
                {
                    CatalogPack pk = Pack;
                    if (pk != null) return pk.PictureCount > 0;
                    CatalogInfo info = Catalog.Info;
                    // Before the pack is open the picture count comes from the card when
                    // there is one; a card that still has none to count is not treated as one that has nothing.
                    return info.IsNone || info.Pictures > 0;
                }
                catch (Exception ex) { Store.Log(ex); return true; }
            }
        }

        public static List<CatalogItem> Items { get { lock (_lock) { return _pack == null ? null : _pack.Items; } } }

        public static CatalogItem Find(string barcode)
        {
            if (Fmt.IsBlank(barcode)) return null;
            lock (_lock)
            {
                if (_pack == null) return null;
                CatalogItem it;
                return _pack.ByBarcode.TryGetValue(barcode.Trim(), out it) ? it : null;
            }
        }

        /// <summary>
        /// Like Find, but gives a catalogue that is not yet open a chance first. Returns null when
        /// the wait runs out, so a caller must still handle a miss.
        /// </summary>
        public static CatalogItem FindNow(string barcode, int waitMs)
        {
            if (!Loaded)
            {
                // A cached pack is opened right here; otherwise a running background
                // load is waited for, up to the given time.
                if (Catalog.Cached) LoadNow();
                else if (Busy) _idle.WaitOne(waitMs);
            }
            return Find(barcode);
        }

        public static byte[] Picture(CatalogItem it)
        {
            CatalogPack pk = Pack;
            if (pk == null || it == null || !it.HasImage) return null;
            try { return pk.Picture(it); }
            catch (Exception ex) { Store.Log("catalog picture " + it.Barcode + ": " + ex.Message); return null; }
        }

        /// <summary>Forget the open pack; the next open reads the file again.</summary>
        public static void Reset() { lock (_lock) { _pack = null; } }

        /// <summary>Open the catalogue now -- and, for a till that shares one, refresh it
        /// first if it was not checked today or is missing -- on a background thread, calling
        /// 'done' when it is ready. Calling it again while it is already running just waits
        /// for the same answer.</summary>
        public static void EnsureAsync(EventHandler done)
        {
            bool start = false, already = false;
            lock (_lock)
            {
                // A terminal that shares another one's catalogue re-reads it when it was
                // not checked today. The still-loaded catalogue is not thrown away: if the
                // refresh finds the same version, we keep it.
                if (_pack != null && (!CatalogAccess.Sharing || Catalog.CheckedToday()))
                {
                    already = true;
                }
                else
                {
                    // Every caller that arrives while a load is running is queued here and called
                    // once when it ends, so only one Work runs at a time.
                    if (done != null) _waiters.Add(done);
                    if (!_busy) { _busy = true; _idle.Reset(); start = true; }
                }
            }
            // Called outside the lock so a handler that calls back into this class cannot
            // deadlock.
            if (already) { if (done != null) done(null, EventArgs.Empty); return; }
            if (start) System.Threading.ThreadPool.QueueUserWorkItem(delegate { Work(); });
        }

        public static bool LoadNow()
        {
            string error;
            CatalogPack pk = Open(out error);
            lock (_lock)
            {
                // A failed open keeps any pack already loaded; only the error text is replaced.
                if (pk != null) _pack = pk;
                _error = error;
            }
            return pk != null;
        }

        private static CatalogPack Open(out string error)
        {
            error = "";
            string ver = Catalog.PackVersion();
            if (ver.Length == 0) { error = L.T("pack_err_none"); return null; }
            byte[] key = CatalogKey.Load(ver);
            if (key == null) { error = L.T("pack_err_nokey"); return null; }
            try
            {
                // GC.GetTotalMemory(false) does not collect, so the difference is rough and may go
                // negative when a collection runs in between; it is clamped to zero.
                long before = GC.GetTotalMemory(false);
                DateTime t0 = DateTime.Now;
                CatalogPack pk = CatalogPack.Open(Catalog.PackPath, key);
                LoadMs = (long)(DateTime.Now - t0).TotalMilliseconds;
                LoadBytes = Math.Max(0L, GC.GetTotalMemory(false) - before);
                Store.Log("catalog: pack " + pk.Version + " opened, " + pk.Items.Count.ToString(Fmt.Inv) + " products, "
                    + pk.PictureCount.ToString(Fmt.Inv) + " pictures, " + LoadMs.ToString(Fmt.Inv) + " ms");
                return pk;
            }
            catch (CatalogPack.Refused rf)
            {
                Store.Log("catalog: pack refused (" + rf.Reason + "): " + rf.Message);
                error = L.T(rf.Reason == "key" ? "pack_err_key" : "pack_err_damaged");
                // A refused key is deleted so the next attempt fetches a new one; a damaged or
                // badly formatted pack is dropped instead. Any other reason only reports the
                // error.
                if (rf.Reason == "key") CatalogKey.Delete();
                else if (rf.Reason == "damaged" || rf.Reason == "format") Catalog.DropIfDamaged(key);
                return null;
            }
            catch (Exception ex) { Store.Log(ex); error = ex.Message; return null; }
        }

        private static void Work()
        {
            string error = "";
            CatalogPack pk = null;
            try
            {
                if (CatalogAccess.Sharing && (!Catalog.Cached || !Catalog.CheckedToday()))
                {
                    int r = Catalog.Refresh(false, null, out error);
                    // Results 0, 1 and 2 count as success here and clear the error; any other
                    // value is logged and its message kept for LastError.
                    if (r == 0 || r == 1 || r == 2) error = "";
                    else Store.Log("catalog (background): " + error);
                }
                if (Catalog.Cached)
                {
                    bool same;
                    // Reopening is skipped when the file on disk holds the version already open,
                    // so a refresh that changes nothing costs no reload.
                    lock (_lock) { same = _pack != null && _pack.Version == Catalog.PackVersion(); }
                    if (!same)
                    {
                        string err2;
                        pk = Open(out err2);
                        error = pk != null ? "" : err2;
                    }
                    else error = "";
                }
            }
            catch (Exception ex) { Store.Log(ex); error = ex.Message; }
            EventHandler[] done;
            lock (_lock)
            {
                // A failed refresh keeps the pack already open rather than taking it away.
                if (pk != null) _pack = pk;
                _error = error;
                _busy = false;
                // Handlers are copied and cleared inside the lock, then run outside it, so a
                // handler that calls EnsureAsync again queues for a fresh load instead of changing
                // this list as it is walked.
                done = _waiters.ToArray();
                _waiters.Clear();
                // Set only after _busy is cleared, so a thread woken here sees the load as
                // finished.
                _idle.Set();
            }
            foreach (EventHandler h in done)
                try { h(null, EventArgs.Empty); }
                catch (Exception ex) { Store.Log(ex); }
        }

        public static bool WaitIdle(int ms) { return _idle.WaitOne(ms); }
    }
}
