/*
 * Claims a menu code and republishes the menu from a timer, a queued worker or application exit.
 * Each of these routes ends in one private Tick, which an interlocked flag guards so passes never
 * overlap. A pass first asks MenuAutoPlan whether a claim attempt is due. Once a code exists, it
 * decides whether to publish from a dirty flag, a snapshot of the settings the menu depends on,
 * the per-day publish count and the last publish time. It publishes only when the stored menu hash
 * differs from the current signature.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalteRio
{
    // claims the menu code and publishes the menu automatically from the
    // keep-alive schedule, only when something it depends on changed
    public static class MenuAuto
    {
        // the last refusal message from the menu server, empty after a success
        public static string LastMessage { get { return Store.Settings.Get("dmenu_auto_msg", ""); } }
        private static readonly object Gate = new object();
        /// <summary>
        /// The flag starts true so the first pass after start-up considers publishing; it is
        /// volatile because MarkDirty can be called from any thread while Tick runs on a worker.
        /// </summary>
        private static volatile bool _dirty = true;
        /// <summary>
        /// Holds the last SettingsLook snapshot; because it starts empty, the first pass always
        /// sees a change and sets _dirty.
        /// </summary>
        private static string _seenSettings = "";
        /// <summary>
        /// Is 0 or 1 and is switched only through Interlocked, so it works as a non-blocking guard:
        /// a second caller skips its pass instead of waiting.
        /// </summary>
        private static int _running;

        public static bool Enabled { get { return Store.Settings.GetBool("dmenu_auto", true); } }

        // something the published menu depends on changed
        public static void MarkDirty() { _dirty = true; }

        // runs one pass on a worker thread
        public static void Kick()
        {
            try { ThreadPool.QueueUserWorkItem(delegate { Tick(false); }); }
            catch (Exception ex) { Store.Log(ex); }
        }

        // driven from the keep-alive timer
        public static void Tick() { Tick(false); }

        // the app is closing: one last pass, waited for at most eight seconds
        public static void AtExit()
        {
            try
            {
                if (!Enabled || Store.CloudMode) return;
                // Wait(8000) returns after eight seconds even if the pass is still running, so a
                // slow server cannot hold up closing.
                Task.Factory.StartNew(delegate { Tick(true); }).Wait(8000);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        private static DateTime ReadTime(string key)
        {
            DateTime d;
            // A missing or malformed value reads as DateTime.MinValue, the earliest possible time.
            if (!DateTime.TryParseExact(Store.Settings.Get(key, ""), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.MinValue;
            return d;
        }

        private static void WriteTime(string key, DateTime d)
        {
            Store.Settings.Set(key, d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        // the PC says whether any network is up; on any doubt, go on
        private static bool Online()
        {
            // If the check itself throws, the network is treated as up and the request is left to
            // fail on its own.
            try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
            catch (Exception) { return true; }
        }

        // the settings the published menu depends on; a change marks it dirty
        private static string SettingsLook()
        {
            // The parts are joined with "|"; for example, name "A", phone "1" and 10 tables start
            // the string as "A|1|10|", followed by the two feature values.
            return Store.Settings.Get("shop_name", "") + "|" + Store.Settings.Get("shop_phone", "") + "|"
                + Store.Settings.Get("table_count", "") + "|" + Store.Feature("feat_images").ToString() + "|"
                + Store.Feature("feat_discounts").ToString();
        }

        private static void Remember(string message)
        {
            Store.Settings.Set("dmenu_auto_msg", message ?? "");
            Store.Settings.Save();
        }

        private static void Tick(bool atExit)
        {
            // CompareExchange sets the flag to 1 only when it was 0, and the finally block puts it
            // back to 0 on every exit.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;   // one pass at a time
            try
            {
                if (Store.CloudMode || Store.Settings == null) return;

                bool master = License.Current().Mode == LicenseMode.Trial;
                bool enabled = Enabled;
                DateTime now = DateTime.Now;

                if (MenuAutoPlan.ClaimDue(enabled, master, MenuPublish.Code.Length > 0 && MenuPublish.Url.Length > 0,
                        Online(), ReadTime("dmenu_claim_try"), now))
                {
                    // The attempt time is saved before the claim, so a claim that fails still
                    // counts as a try for the next ClaimDue check.
                    WriteTime("dmenu_claim_try", now);
                    Store.Settings.Save();
                    try
                    {
                        MenuPublish.EnsureClaimed();
                        // A fresh claim forces the publish decision below to run in this same
                        // pass.
                        _dirty = true;
                        Remember("");
                    }
                    catch (Exception ex) { Failed(ex); return; }
                }

                // Without a claimed code there is nothing to publish to.
                if (MenuPublish.Code.Length == 0) return;

                string look = SettingsLook();
                if (look != _seenSettings) { _seenSettings = look; _dirty = true; }
                // A menu that was never published is due even when nothing is marked dirty.
                bool due = _dirty || MenuPublish.LastPublished.Length == 0;

                // Today's count comes from the stored day key and the stored count, both passed to
                // MenuAutoPlan.CountToday with the current time.
                int count = MenuAutoPlan.CountToday(Store.Settings.Get("dmenu_auto_day", ""),
                    Store.Settings.GetInt("dmenu_auto_n", 0), now);
                MenuAutoPlan.Verdict verdict = MenuAutoPlan.Decide(enabled, master, due,
                    ReadTime("dmenu_auto_last"), now, count, atExit);
                if (verdict != MenuAutoPlan.Verdict.Go) return;
                if (!Online()) return;
                // When the stored hash equals the current signature, the dirty flag is cleared
                // without recording an attempt or using up one of today's publishes.
                if (!MenuAutoPlan.Changed(Store.Settings.Get("dmenu_hash", ""), MenuPublish.CurrentSignature()))
                {
                    _dirty = false;
                    return;
                }

                // The attempt time, day and count are saved before publishing, so a publish that
                // fails still counts against today's number.
                _dirty = false;
                WriteTime("dmenu_auto_last", now);
                Store.Settings.Set("dmenu_auto_day", MenuAutoPlan.DayKey(now));
                Store.Settings.Set("dmenu_auto_n", count + 1);
                Store.Settings.Save();

                try
                {
                    int count2 = MenuPublish.Publish();
                    Remember("");
                    Store.Log("menu: published automatically (" + count2 + " products)");
                }
                catch (Exception ex) { _dirty = true; Failed(ex); }
                return;
            }
            catch (Exception ex) { Store.Log(ex); return; }
            finally { Interlocked.Exchange(ref _running, 0); }
        }

        // a refusal from the server is remembered for the settings form;
        // any other error is only logged
        private static void Failed(Exception ex)
        {
            try
            {
                // A server refusal stores its message for LastMessage; any other error clears the
                // stored message so an old refusal is not shown again.
                var refusal = ex as MenuPublish.MenuServerRefusal;
                if (refusal != null)
                {
                    Store.Log("menu auto: refused " + refusal.Status + " " + refusal.Code);
                    Remember(refusal.Message);
                }
                else
                {
                    Store.Log("menu auto: " + ex.GetType().Name + " " + ex.Message);
                    Remember("");
                }
            }
            catch (Exception) { }
        }
    }

    public class MigrateSource
    {
        public bool Truncated;
        public string Title = "";
        public string Key = "";
        public System.Collections.Generic.List<string[]> Table = new System.Collections.Generic.List<string[]>();
    }
}
