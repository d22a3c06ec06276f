using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZalteRio.Devices;

namespace ZalteRio
{
    // ==========================================================
    // The LAN bridge ("bridge" route). It holds a registry of attendance
    // devices on the branch LAN, kept in an encrypted file, and polls
    // each one on a timer.
    public static class HrBridge
    {
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
            "SolsaTec desktop HR LAN bridge v1");

        public static IBridgeLinks Links = new DeskBridgeLinks();

        public static int PollMs = 60000;
        public static int TimeoutMs = 4000;

        static Timer _timer;
        static int _polls;
        static readonly object _lock = new object();

        // ---- The device registry (att-bridge.dat) -----
        public static List<BridgeDevice> Devices()
        {
            var list = new List<BridgeDevice>();
            var f = HrDesk.PathOf("att-bridge.dat");
            if (!File.Exists(f)) return list;
            try
            {
                // The file can only be decrypted on this machine with the same entropy bytes; if
                // decrypting or parsing fails, an empty list comes back and the failure is logged,
                // so the next save replaces the file. A failed read is rethrown, so no caller
                // writes an empty list over a file that reads again next time.
                var doc = JsonText.Parse(Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(f), Entropy,
                        DataProtectionScope.LocalMachine)));
                foreach (var d in JsonText.Arr(doc, "devices"))
                {
                    var b = BridgeDevice.FromJson(d);
                    // Entries that FromJson rejects are skipped, and the next SaveDevices drops
                    // them.
                    if (b != null) list.Add(b);
                }
            }
            catch (Exception ex) { Store.Log("hr bridge: att-bridge.dat: " + ex.Message); if (ex is IOException) throw; }
            return list;
        }

        public static void SaveDevices(List<BridgeDevice> list)
        {
            var items = new List<object>();
            foreach (var d in list) items.Add(d.ToJson());
            var json = JsonText.Write(JsonText.Obj().Set("devices", items).Set("saved", HrDesk.NowIso));
            Directory.CreateDirectory(Store.DataDir);
            lock (_lock)
                DurableFiles.Write(HrDesk.PathOf("att-bridge.dat"),
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy,
                        DataProtectionScope.LocalMachine));
        }

        public static BridgeDevice Find(string id)
        {
            return Devices().Find(d => d.Id == id);
        }

        // Add or update one device. The key, the account and the password
        // survive a save that leaves them out, so re-saving the form does
        // not have to retype them.
        //
        // A device at a new host starts its cursor over.
        public static string Save(BridgeDevice given)
        {
            var bad = given.Check();
            if (bad.Length > 0) return bad;
            // The read, merge and write happen under one lock, so two saves cannot each load the
            // list and overwrite the other's change.
            lock (_lock)
            {
                var list = Devices();
                var hit = list.Find(x => x.Id == given.Id);
                if (hit == null)
                    list.Add(given);
                else
                {
                    // Changing the host clears the cursor, so the new device is read from its
                    // start and not from the old device's last position.
                    if (hit.Host != given.Host)
                    {
                        hit.LastTime = "";
                        hit.LastSerial = 0;
                    }
                    hit.Name = given.Name;
                    hit.Brand = given.Brand;
                    hit.Host = given.Host;
                    hit.Port = given.Port;
                    hit.DeviceNo = given.DeviceNo;
                    hit.Enabled = given.Enabled;
                    // An empty key, account or password means "keep the stored one", so none of
                    // them can be blanked through this path.
                    if (given.Key.Length > 0) hit.Key = given.Key;
                    if (given.User.Length > 0) hit.User = given.User;
                    if (given.Password.Length > 0) hit.Password = given.Password;
                }
                SaveDevices(list);
            }
            Store.Log("hr bridge: device " + given.Name + " (" + given.Brand + " "
                + given.Host + ") saved by " + StaffDesk.Who());
            // Runs outside the lock, and after the save, so it sees the new device when it checks
            // AnyEnabled.
            Ensure();
            return "";
        }

        public static bool Remove(string id)
        {
            bool gone;
            lock (_lock)
            {
                var list = Devices();
                gone = list.RemoveAll(x => x.Id == id) > 0;
                if (gone) SaveDevices(list);
            }
            return gone;
        }

        public static bool AnyEnabled
        {
            get
            {
                foreach (var d in Devices()) if (d.Enabled) return true;
                return false;
            }
        }

        // Called at startup and whenever a device is saved. Starts no
        // timer unless there is something to poll. Never throws: a bridge
        // that has not been configured must never be what stops the app
        // starting.
        public static void Ensure()
        {
            try
            {
                if (HarnessGuard.Active || Store.CloudMode ||
                    !HrDesk.On || !HrDesk.Att().On ||
                    !AnyEnabled)
                    return; // the next Save() call re-evaluates this

                lock (_lock)
                {
                    if (_timer == null)
                        _timer = new Timer(_ => Tick(), null, 15 * 1000, PollMs);
                }
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        public static void Stop()
        {
            lock (_lock)
                if (_timer != null) { _timer.Dispose(); _timer = null; }
        }

        // A timer has no exception path, so whatever the poll throws is
        // logged here rather than lost.
        static void Tick()
        {
            try
            {
                if (HrDesk.On && HrDesk.Att().On) PollAll(false, null);
            }
            catch (Exception ex) { Store.Log("hr bridge: " + ex.Message); }
        }

        // The desk's device for this bridge device; claimed if it is new.
        public static AttDevice RegistryOf(BridgeDevice b)
        {
            AttDevice d = AttDevice.Find(HrDesk.Devices(), b.Id);
            if (d != null) return d;
            d = new AttDevice {
                Id = b.Id,
                Name = b.Name.Length > 0 ? b.Name : b.Host,
                Brand = b.Brand == "hik"   ? "Hikvision"
                      : b.Brand == "anviz" ? "Anviz" : "ZKTeco",
                Route = "bridge", Status = "ok", Meaning = "status"
            };
            HrDesk.PutDevice(d);
            return d;
        }

        public static List<KeyValuePair<BridgeDevice, BridgePoll>> PollAll(bool force, string onlyId)
        {
            var results = new List<KeyValuePair<BridgeDevice, BridgePoll>>();
            // Gives up after 100 ms rather than queueing behind a save, scan or another poll; the
            // caller then gets an empty list, so a skipped tick and a busy manual poll look the
            // same as no devices.
            if (!Monitor.TryEnter(_lock, 100)) return results;
            try
            {
                var n = Interlocked.Increment(ref _polls);
                var list = Devices();
                foreach (var b in list)
                {
                    if (onlyId != null && b.Id != onlyId) continue;
                    if (!b.Enabled && onlyId == null) continue;
                    // The kind is dropped so the device time is read as wall-clock time in no
                    // particular zone; Raws attaches the zone afterwards through HrDesk.ZoneOf.
                    var now = DateTime.SpecifyKind(Host.Clock.Now, DateTimeKind.Unspecified);
                    // The user list is read when forced, when none has been counted yet, or on
                    // every tenth poll counted across all callers, e.g. polls 10, 20 and 30; the
                    // other polls read punches only.
                    var p = LanBridge.Poll(b, Links, now, TimeoutMs, force || b.Users == 0 || n % 10 == 0);
                    if (p.Ok)
                    {
                        var dev = RegistryOf(b);
                        // A blocked device is still polled and its status recorded, but none of
                        // its punches reach the ledger.
                        if (dev.Status == "blocked") p.Punches.Clear();
                        // A new serial resets the status to "ok", so a device that is replaced or
                        // re-identified clears a block set on the old serial.
                        if (p.Serial.Length > 0 && dev.Serial != AttDevice.CleanSerial(p.Serial))
                        { dev.Serial = AttDevice.CleanSerial(p.Serial); dev.Status = "ok"; }
                        dev.Firmware = HrKeys.Cut(p.Firmware, 60);
                        dev.DriftSec = p.DriftSec;
                        dev.DeviceClock = p.Clock;
                        dev.LastSeen = HrDesk.NowIso;
                        if (p.Users.Count > 0) dev.Users = p.Users.Count;
                        HrDesk.PutDevice(dev);

                        // The punches go through the desk's OWN ledger.
                        HrDesk.ApplyRaws(dev, Raws(dev, p));
                        HrDesk.SeenUsers(dev, p.Users);
                    }
                    // The cursor moves whether or not the poll succeeded, and before the save
                    // below, so the advanced position is what gets stored for the next tick.
                    LanBridge.Advance(b, p, now);
                    results.Add(new KeyValuePair<BridgeDevice, BridgePoll>(b, p));
                    Store.Log("hr bridge: " + b.Name + " (" + b.Host + "): "
                        + (p.Ok ? p.Punches.Count + " punch(es)"
                            + (p.DriftSec != 0 ? ", clock off by "
                                + p.DriftSec + " s" : "")
                            : "failed: " + p.Error));
                }
                // The whole list is written back even when onlyId picked one device, because the
                // devices were advanced in place on this list.
                SaveDevices(list);
            }
            finally { Monitor.Exit(_lock); }
            return results;
        }

        // Every punch the poll read, as an app record the domain admits.
        public static List<RawPunch> Raws(AttDevice dev, BridgePoll p)
        {
            var raws = new List<RawPunch>();
            var tz = HrDesk.ZoneOf(dev);
            var now = HrDesk.NowIso;
            // Records from a device that has reported no serial are filed under "BRIDGE", so they
            // still share a serial.
            var serial = dev.Serial.Length > 0 ? dev.Serial : "BRIDGE";
            DateTimeOffset when = default(DateTimeOffset);
            foreach (var x in p.Punches)
            {
                var code = RawPunch.CleanCode(x.Code);
                if (code.Length == 0) continue;
                // Punches with no usable code or with a time that cannot be placed in the zone are
                // dropped one by one; they never fail the whole batch.
                if (!RawPunch.Instant(x.Time, tz, ref when)) continue;
                raws.Add(new RawPunch {
                    Device = dev.Id, Serial = serial, Code = code,
                    DeviceTime = Stamps.Local(
                        TimeZoneInfo.ConvertTime(when, tz)).ToString(
                        "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Zone = tz.Id,
                    At = Stamps.Iso(when),
                    Status = (x.Status >= 0 && x.Status <= 5) ? x.Status : -1,
                    Via = PunchRules.Via(x.Verify),
                    Source = "bridge",
                    Received = now,
                    Name = HrKeys.Cut(x.Name, 60)
                });
            }
            return raws;
        }

        // ---- Test: one on-demand poll, cursor untouched ------------------

        public static BridgePoll Test(BridgeDevice d)
        {
            // Through JSON, so the copy's cursor can be set without touching
            // the device the caller holds.
            var b = BridgeDevice.FromJson(JsonText.Parse(JsonText.Write(d.ToJson())));
            var now = DateTime.SpecifyKind(Host.Clock.Now, DateTimeKind.Unspecified);
            // Setting the copy's cursor to now keeps the test poll from fetching the backlog, and
            // the stored device keeps its own cursor.
            b.LastTime = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return LanBridge.Poll(b, Links, now, TimeoutMs, true);
        }

        static DateTime _lastScan = DateTime.MinValue;

        // ---- Sweep a network prefix for open device ports ----------------
        // At most one scan a minute; a scan asked for sooner returns null.
        // Blank `prefix` means this desk's own network.
        public static List<KeyValuePair<string, string>> Scan(string prefix)
        {
            lock (_lock)
            {
                // Uses UTC so a change to the local clock cannot block scanning or let scans run
                // back to back. Starting the window before the scan runs means a scan that fails
                // still uses up the minute.
                if ((DateTime.UtcNow - _lastScan).TotalSeconds < 60)
                    return null; // caller keeps its last result
                _lastScan = DateTime.UtcNow;
            }
            var pre = (prefix ?? "").Trim();
            if (pre.Length == 0) pre = DeskBridgeLinks.LocalPrefix();
            return LanBridge.Scan(pre, DeskBridgeLinks.PortOpen, 254);
        }
    }
}
