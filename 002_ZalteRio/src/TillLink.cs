/*
 * Joins tills on one network into a cluster where one primary keeps the masters and the receipt
 * numbers and the other tills are secondaries. The primary broadcasts a UDP beacon signed with the
 * shared cluster key. Each secondary runs a watcher thread that checks these beacons, adopts a
 * newer primary, sends a heartbeat every five seconds and promotes itself after enough silence,
 * and the epoch counter decides between rival primaries. A secondary signs every HTTP request with
 * an HMAC over the method, target, time, nonce and body hash, and the primary checks it in Verify.
 * Sales and ledger lines go into files in a queue folder that SendQueue uploads in name order,
 * while masters come back through Pull, either all at once or only the files whose version the
 * fast-sync loop sees change. After the primary is restored from a backup, each secondary compares
 * its journal of delivered items with what the primary now holds and can send the missing items
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZalteRio
{
    // Tills on the same network.
    //
    // One till design, two roles that change at run time: the till in the
    // `primary` role keeps the masters (products, customers, credit and points
    // ledgers) and the one receipt-number source; a `secondary` bills locally
    // at once, queues its sales and ledger lines, and uploads the queue when
    // the primary answers.
    public static class TillLink
    {
        /// <summary>
        /// Guards the pairing code state, the login cookie and role changes. Promote, Demote and
        /// Test hold it for their whole run, so a role switch never overlaps a pairing answer or a
        /// link test.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Taken with Monitor.TryEnter in SendQueue, so a second upload started while one runs
        /// returns at once instead of waiting.
        /// </summary>
        static readonly object _sendGate = new object();
        /// <summary>
        /// Taken with Monitor.TryEnter in Pull: a pull started while another runs reports `busy`
        /// and fetches nothing.
        /// </summary>
        static readonly object _syncGate = new object();
        /// <summary>
        /// The "pm=..." session cookie, used only while the till is not paired. It is emptied
        /// whenever the primary or the cluster changes, so the next unpaired Api call logs in
        /// again.
        /// </summary>
        static string _cookie = "";

        /// <summary>
        /// Per-thread timeout for the next request, in milliseconds. NextNo, FastStep and the hold
        /// calls set it before Api and reset it to 0 in `finally`. Because it is ThreadStatic, a
        /// short timeout on one thread never shortens another thread's request. At 0, Make falls
        /// back to 8000 ms.
        /// </summary>
        [ThreadStatic] static int _timeoutMs;

        /// <summary>
        /// The reason shown when the link is down. Failed sets it, and every successful call sets
        /// it back to empty.
        /// </summary>
        public static string LastError = "";
        public static DateTime LastOk = DateTime.MinValue;   // primary answered
        public static DateTime LastSync = DateTime.MinValue;
        public static DateTime LastFail = DateTime.MinValue; // last failed link try

        public const int SkewSeconds = 120;                  // signed requests further off than this are refused
        /// <summary>
        /// How long an accepted nonce is kept before it may be pruned. A pruned nonce can no longer
        /// pass the skew check anyway: it was accepted within 120 s of its timestamp, so 300 s
        /// later that timestamp is at least 180 s old.
        /// </summary>
        public const int NonceWindowSeconds = 300;
        /// <summary>
        /// Maps each accepted nonce to the unix time at which Verify first accepted it. This is the
        /// primary's replay table.
        /// </summary>
        static readonly Dictionary<string, int> _nonces = new Dictionary<string, int>();
        /// <summary>
        /// Maps a till name to the last time a signed request from it was verified or it paired.
        /// PillText counts a peer as online within OnlineSeconds of this time. Lock the dictionary
        /// itself before use.
        /// </summary>
        public static readonly Dictionary<string, DateTime> Peers = new Dictionary<string, DateTime>();

        // ---------- links ----------
        public static bool IsSecondary
        {
            // Unlike IsPrimary, this also needs the license to allow "link". A till set to
            // secondary without that package therefore skips the queue, the heartbeat, the sync
            // and the failover.
            get { return Store.Settings != null && Store.Settings.Get("till_mode", "single") == "secondary" && License.Allows("link"); }
        }
        public static bool IsPrimary { get { return Store.Settings != null && Store.Settings.Get("till_mode", "single") == "primary"; } }
        // the name this till goes by, or, when none is set, 1 for the primary
        // and 2 for a secondary
        public static string TillName
        {
            get
            {
                // A name set by hand wins. Without one, the till's role decides.
                string n = Store.Settings.Get("till_name", "").Trim();
                if (n.Length > 0) return n;
                return IsSecondary ? "2" : "1";
            }
        }
        // one place records why the link is down, so every screen shows the
        // same
        static void Failed(string message)
        {
            // Null becomes an empty message. LastFail is what NextNo's local-range decision
            // receives, so each failure here pushes receipt numbering toward the offline range.
            LastError = message ?? "";
            LastFail = DateTime.Now;
        }
        /// <summary>
        /// The upload queue lives here. It also holds the subfolder "failed" for parked files and
        /// one "promoted-N" folder per epoch in which this till was promoted.
        /// </summary>
        static string QueueDir { get { return System.IO.Path.Combine(Store.DataDir, "link"); } }

        static string BaseUrl
        {
            get
            {
                string host = Store.Settings.Get("till_primary", "").Trim();
                int port = Store.Settings.GetInt("till_primary_port", 8090);
                bool https = Store.Settings.GetBool("till_primary_https", false);
                return (https ? "https://" : "http://") + host + ":" + port.ToString(Fmt.Inv);
            }
        }

        /// <summary>
        /// A 32-byte key in base64 is 44 characters, so the length test of at least 40 accepts the
        /// key that PairRequest makes. Only the text length is checked, not the decoded bytes.
        /// </summary>
        public static bool Paired { get { return Store.Settings != null && Store.Settings.Get("link_cluster_key", "").Length >= 40; } }
        /// <summary>
        /// Never below 1. Promote raises it by one, and OnBeacon lets the higher epoch win between
        /// two primaries.
        /// </summary>
        public static int Epoch { get { return Math.Max(1, Store.Settings.GetInt("link_epoch", 1)); } }
        /// <summary>
        /// Clamped to 1..9. Without till_index it is 1 on a primary and 2 otherwise. It sets the
        /// offline receipt range (TillNo × 1,000,000) and the failover delay.
        /// </summary>
        public static int TillNo { get { return Math.Max(1, Math.Min(9, Store.Settings.GetInt("till_index", IsPrimary ? 1 : 2))); } }
        static byte[] ClusterKey()
        {
            // Text that is not valid base64 gives an empty array. Callers treat any key shorter
            // than 16 bytes as "no key".
            try { return Convert.FromBase64String(Store.Settings.Get("link_cluster_key", "")); }
            catch { return new byte[0]; }
        }
        static string Hex(byte[] b)
        {
            // Two lowercase hex digits per byte, so a SHA-256 hash or an HMAC becomes 64
            // characters. BeaconVerified, TrustPeer and the signature check all rely on that
            // length.
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        static string Sha256Hex(byte[] data)
        {
            // A null body hashes as an empty one, so a GET and an empty POST sign the same body
            // field.
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data ?? new byte[0]));
        }
        static string HmacHex(byte[] key, string msg)
        {
            // The message is hashed as UTF-8, so both sides must build the same string character
            // for character.
            using (var h = new HMACSHA256(key)) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(msg)));
        }
        static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            // Uses the cryptographic generator. It supplies the request nonces, the six-digit pair
            // codes and the 32-byte cluster key.
            using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return b;
        }
        /// <summary>
        /// Whole seconds since 1970 in UTC, truncated to int. Signatures, nonces and the skew check
        /// all use this scale.
        /// </summary>
        public static int UnixNow() { return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
        // one place that turns a request into the four signature headers;
        // `target` is path+query as sent, `body` the raw bytes (may be empty)
        public static Dictionary<string, string> SignHeaders(byte[] key, string tillId, string method,
            string target, byte[] body, int ts, string nonce)
        {
            // The signed text is the method in upper case, the target, the timestamp, the nonce
            // and the body hash, one per line. Verify rebuilds it with this same method, so a
            // change to the field order or format changes both sides at once. The till id travels
            // in a header but is not part of this text.
            string payload = method.ToUpperInvariant() + "\n" + target + "\n" + ts.ToString(Fmt.Inv) + "\n" + nonce + "\n" + Sha256Hex(body);
            var h = new Dictionary<string, string>();
            h["X-Till-Id"] = tillId;
            h["X-Till-Ts"] = ts.ToString(Fmt.Inv);
            h["X-Till-Nonce"] = nonce;
            // The header names are mixed case here, while Verify looks them up in lower case, so
            // the caller on the primary must pass the headers with lower-case keys.
            h["X-Till-Sig"] = HmacHex(key, payload);
            return h;
        }
        // returns the till that signed (never empty on success), or null with `error`
        public static string Verify(string method, string target,
            Dictionary<string, string> headers, byte[] body, out string error)
        {
            // Checks run from cheapest to dearest. Missing headers, the time and the field lengths
            // are tested before any HMAC is computed, and the nonce table is touched only after
            // the signature matches.
            error = "";
            string id, tsStr, nonce, sig;
            if (!headers.TryGetValue("x-till-id", out id) || !headers.TryGetValue("x-till-ts", out tsStr)
                || !headers.TryGetValue("x-till-nonce", out nonce) || !headers.TryGetValue("x-till-sig", out sig))
            { error = "unsigned"; return null; }
            int ts;
            if (!int.TryParse(tsStr, NumberStyles.Integer, Fmt.Inv, out ts)) { error = "bad ts"; return null; }
            int now = UnixNow();
            // With SkewSeconds at 120, a request stamped 121 s early or late is refused.
            // LearnFromRefusal on the secondary looks for this "clock skew" text in a 401 body to
            // take over the primary's time.
            if (Math.Abs(now - ts) > SkewSeconds) { error = "clock skew"; return null; }
            // Make sends 32 hex characters (16 random bytes), which sits inside the 16..64 range.
            // The 20-character limit on the id matches the limit PairRequest puts on till names.
            if (nonce.Length < 16 || nonce.Length > 64 || id.Length == 0 || id.Length > 20)
            { error = "bad nonce"; return null; }
            byte[] key = ClusterKey();
            if (key.Length < 16) { error = "no key"; return null; }
            // The expected signature is rebuilt from what the request itself claims: method,
            // target, body, timestamp and nonce, under this cluster's key.
            string want = SignHeaders(key, id, method, target, body, ts, nonce)["X-Till-Sig"];
            if (want.Length != sig.Length) { error = "bad signature"; return null; }
            int diff = 0;
            // Every character difference is ORed together instead of stopping at the first
            // mismatch, so the time taken does not depend on where the strings differ. The sent
            // signature is lowered first, so upper-case hex also matches.
            for (int i = 0; i < want.Length; i++) diff |= want[i] ^ char.ToLowerInvariant(sig[i]);
            if (diff != 0) { error = "bad signature"; return null; }
            lock (_nonces)
            {
                // A nonce already in the table means the same signed request was sent again.
                if (_nonces.ContainsKey(nonce)) { error = "replay"; return null; }
                // Pruning runs only once the table passes 2000 entries, and only entries older
                // than NonceWindowSeconds go. If every entry is fresh, the table keeps growing
                // past 2000.
                if (_nonces.Count > 2000)
                {
                    var stale = new List<string>();
                    foreach (var kv in _nonces) if (now - kv.Value > NonceWindowSeconds) stale.Add(kv.Key);
                    foreach (string k in stale) _nonces.Remove(k);
                }
                _nonces[nonce] = now;
            }
            // A verified request counts as a sign of life for the pill. A signer missing from
            // till_peers is added there without a number.
            lock (Peers) Peers[id] = DateTime.Now;
            if (PeerNames().IndexOf(id) < 0) AddPeer(id, 0);
            return id;
        }
        /// <summary>
        /// Reads the names from till_peers. For example, "a=2, b ,a" gives [a, b]: a number after
        /// '=' is dropped, blanks are trimmed and duplicates are kept once.
        /// </summary>
        public static List<string> PeerNames()
        {
            var list = new List<string>();
            string raw = Store.Settings.Get("till_peers", "");
            foreach (var part in raw.Split(','))
            {
                string p = part.Trim();
                int eq = p.IndexOf('=');
                if (eq > 0) p = p.Substring(0, eq);
                if (p.Length > 0 && !list.Contains(p)) list.Add(p);
            }
            return list;
        }
        // the number we gave a joined till (0 when unknown); "name=no" pairs
        // in till_peers
        static int PeerNo(string name)
        {
            // Example: with till_peers "a=2,b", PeerNo("a") is 2, while PeerNo("b") and any
            // unknown name give 0.
            string raw = Store.Settings.Get("till_peers", "");
            foreach (var part in raw.Split(','))
            {
                string p = part.Trim();
                int eq = p.IndexOf('=');
                int no;
                if (eq > 0 && p.Substring(0, eq) == name && int.TryParse(p.Substring(eq + 1), out no)) return no;
            }
            return 0;
        }
        /// <summary>
        /// Drops every entry for the name, with or without a number, then appends the new one. For
        /// example, "a=2,b" with AddPeer("a", 4) becomes "b,a=4". A failed save is only logged, and
        /// the change stays in memory.
        /// </summary>
        static void AddPeer(string name, int no)
        {
            var list = new List<string>();
            string raw = Store.Settings.Get("till_peers", "");
            foreach (var part in raw.Split(','))
            {
                string p = part.Trim();
                if (p.Length > 0 && !p.StartsWith(name + "=") && p != name) list.Add(p);
            }
            list.Add(no > 0 ? name + "=" + no.ToString(Fmt.Inv) : name);
            Store.Settings.Set("till_peers", string.Join(",", list.ToArray()));
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
        }
        // the till number for a joiner that named none: the first of 2..9 the
        // cluster does not already carry (this till included)
        static int FreeTillNo()
        {
            // Example: this till is 1 and the peers are a=2 and b=3, so the result is 4. When 2..9
            // are all taken, 9 is handed out again.
            for (int n = 2; n <= 9; n++)
            {
                bool taken = n == TillNo;
                foreach (string p in PeerNames()) if (PeerNo(p) == n) taken = true;
                if (!taken) return n;
            }
            return 9;
        }
        // pairing: a secondary asks for a code; the primary shows one (or the
        // same one again while one is already shown), the secondary types it
        // back.
        static string _pairCode = "";
        /// <summary>
        /// When the shown code stops being valid. MinValue means no code is shown.
        /// </summary>
        static DateTime _pairUntil = DateTime.MinValue;

        /// <summary>
        /// Empty once the code has expired, even though the code text itself is cleared only by a
        /// wrong-code limit, a successful pairing or a new round.
        /// </summary>
        public static string CurrentPairCode { get { return _pairUntil > DateTime.Now ? _pairCode : ""; } }
        public static DateTime PairCodeUntil { get { return _pairUntil; } }

        public const int PairMinutes = 2;
        public const int PairTries = 5;           // wrong codes before the code expires

        // called with each new code and the till that asked for it
        public delegate void PairCodeHandler(string code, string till);
        /// <summary>
        /// Called inside _lock with each new code. An exception from the handler is logged and the
        /// pairing goes on.
        /// </summary>
        public static PairCodeHandler OnPairCode;
        /// <summary>
        /// The number of wrong codes typed against the code now shown. It resets to 0 with each new
        /// code.
        /// </summary>
        static int _pairTries = 0;

        // At most PairRoundsPerHour codes are shown an hour, and after PairTries
        // wrong codes no new one for PairCooldownMinutes.
        public const int PairRoundsPerHour = 6;
        public const int PairCooldownMinutes = 10;
        static readonly List<DateTime> _pairRounds = new List<DateTime>();   // codes actually shown, last hour
        /// <summary>
        /// Until this time no new code is shown, after PairTries wrong guesses.
        /// </summary>
        static DateTime _pairCooldownUntil = DateTime.MinValue;

        /// <summary>
        /// The primary's side of the two-step pairing. A call with an empty code shows a code or
        /// reuses the one already shown; a call with a code checks it and, on a match, hands out
        /// the cluster key, the epoch, the till number and the certificate fingerprint. `code` must
        /// not be null. Every answer is a small JSON text.
        /// </summary>
        public static string PairRequest(string till, string code, bool secure, string ip)
        {
            // Plain http is refused before anything else. The successful reply carries the cluster
            // key, so that reply only ever goes out over https.
            if (!secure) return "{\"ok\":false,\"error\":\"https\"}";
            if (!License.Allows("link")) return "{\"ok\":false,\"error\":\"package\"}";
            if (!IsPrimary) return "{\"ok\":false,\"error\":\"not primary\"}";
            // Commas and '=' separate entries in till_peers, so they become spaces. For example,
            // "till,3" turns into "till 3".
            till = (till ?? "").Trim().Replace(',', ' ').Replace('=', ' ');
            if (till.Length > 20) till = "";   // a held till_peers list can't be poisoned from the LAN
            lock (_lock)
            {
                if (code.Length == 0)
                {
                    // A new code and a new round are made only when no valid code exists. A
                    // repeated request while a code is shown answers "pending" again and does not
                    // count against the hourly limit.
                    if (_pairUntil < DateTime.Now || _pairCode.Length == 0)
                    {
                        // Rounds older than 60 minutes no longer count. With six rounds in the
                        // last hour, or during a cooldown, the request answers "busy" and shows
                        // nothing.
                        _pairRounds.RemoveAll(delegate(DateTime t) { return (DateTime.Now - t).TotalMinutes >= 60; });
                        if (DateTime.Now < _pairCooldownUntil || _pairRounds.Count >= PairRoundsPerHour)
                        {
                            Store.Log("till link: pairing request from " + ip + " refused (too many rounds; no code shown)");
                            return "{\"ok\":false,\"error\":\"busy\"}";
                        }
                        _pairRounds.Add(DateTime.Now);
                        // A random 32-bit value mod 900000, plus 100000, always gives six digits,
                        // from 100000 to 999999.
                        _pairCode = ((BitConverter.ToUInt32(RandomBytes(4), 0) % 900000) + 100000).ToString(Fmt.Inv);
                        _pairUntil = DateTime.Now.AddMinutes(PairMinutes);
                        _pairTries = 0;
                        Store.Log("till link: pairing requested by till '" + till + "' from " + ip + " - code shown");
                        PairCodeHandler handler = OnPairCode;
                        if (handler != null) try { handler(_pairCode, till); } catch (Exception ex) { Store.Log(ex); }
                    }
                    return "{\"ok\":true,\"pending\":true,\"name\":" + Dashboard.Q(Store.Settings.Get("shop_name", "")) + "}";
                }
                if (_pairUntil < DateTime.Now || _pairCode.Length == 0) return "{\"ok\":false,\"error\":\"expired\"}";
                // Example with PairTries at 5: the first four wrong codes answer "code" after a
                // 600 ms pause, and the fifth clears the code, starts the 10-minute cooldown and
                // answers "expired". The pause runs while _lock is held, so other pairing calls
                // wait too.
                if (code != _pairCode)
                {
                    _pairTries++;
                    if (_pairTries >= PairTries)
                    {
                        _pairCode = ""; _pairUntil = DateTime.MinValue;
                        _pairCooldownUntil = DateTime.Now.AddMinutes(PairCooldownMinutes);
                        Store.Log("till link: pairing cancelled after " + PairTries + " wrong codes");
                        return "{\"ok\":false,\"error\":\"expired\"}";
                    }
                    System.Threading.Thread.Sleep(600);
                    return "{\"ok\":false,\"error\":\"code\"}";
                }
                // The code is used up at once, so the same code cannot pair a second till.
                _pairCode = ""; _pairUntil = DateTime.MinValue;
                if (!Paired)
                {
                    // Only the first pairing makes the cluster key: 32 random bytes in base64.
                    // Later pairings hand out the same key, and the epoch is set to at least 1.
                    Store.Settings.Set("link_cluster_key", Convert.ToBase64String(RandomBytes(32)));
                    if (Store.Settings.GetInt("link_epoch", 0) < 1) Store.Settings.Set("link_epoch", 1);
                    // the first primary of a new cluster is till 1
                    if (Store.Settings.GetInt("till_index", 2) == 2 && PeerNames().Count == 0)
                        Store.Settings.Set("till_index", 1);
                }
                // A name already in till_peers with a number keeps that number. Any other till,
                // including one that sent no name, gets FreeTillNo. For example, an unnamed joiner
                // given 2 is named "2".
                int no = till.Length > 0 && PeerNo(till) > 0 ? PeerNo(till) : FreeTillNo();
                if (till.Length == 0) till = no.ToString(Fmt.Inv);   // a till may join without naming itself
                AddPeer(till, no);
                lock (Peers) Peers[till] = DateTime.Now;
                // The fingerprint of the link certificate. The secondary checks that it equals the
                // one from the beacon and then pins it.
                string fp = WebServer.LinkCert != null ? TillCert.Fingerprint(WebServer.LinkCert) : "";
                Store.Log("till link: paired with till '" + till + "' (#" + no.ToString() + ", " + ip + ")");
                return "{\"ok\":true,\"cluster\":" + Dashboard.Q(Store.Settings.Get("link_cluster_key", ""))
                    + ",\"epoch\":" + Epoch.ToString(Fmt.Inv) + ",\"no\":" + no.ToString(Fmt.Inv)
                    + ",\"fp\":" + Dashboard.Q(fp) + ",\"port\":" + WebServer.LinkPort.ToString(Fmt.Inv)
                    + ",\"name\":" + Dashboard.Q(Store.Settings.Get("shop_name", ""))
                    + ",\"till\":" + Dashboard.Q(till) + "}";
            }
        }
        /// <summary>
        /// Removes the till from till_peers and from the online table. When no peer is left, the
        /// cluster key is cleared, so Paired becomes false and the next pairing makes a new key.
        /// The epoch stays as it is.
        /// </summary>
        public static void PeerUnpaired(string till)
        {
            var list = new List<string>();
            string raw = Store.Settings.Get("till_peers", "");
            foreach (var part in raw.Split(','))
            {
                string p = part.Trim();
                if (p.Length > 0 && !p.StartsWith(till + "=") && p != till) list.Add(p);
            }
            Store.Settings.Set("till_peers", string.Join(",", list.ToArray()));
            // the last peer gone: the cluster key goes with it
            if (list.Count == 0) Store.Settings.Set("link_cluster_key", "");
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            lock (Peers) Peers.Remove(till);
            Store.Log("till link: till '" + till + "' unpaired");
        }

        public const int BeaconPort = 8078;               // primary announces; secondaries listen
        public const int DefaultLinkPort = 8079;
        public const int FailoverSeconds = 90;            // secondary takes over after this much silence
        public const int FailoverStepSeconds = 10;        // extra wait per later-numbered till (no twin elections)
        public const int OnlineSeconds = 15;              // "primary online" for the pill/status
        public const int MaxRefusals = 5;                 // one poison file must not stop the queue
        internal static volatile bool QueueHeld;          // holds the upload (tests)

        /// <summary>
        /// The beacon thread. StopBeacon drops the reference, and the thread ends on its own once
        /// _beaconRun is false.
        /// </summary>
        static Thread _beacon;
        static volatile bool _beaconRun;
        static Thread _watcher;
        /// <summary>
        /// Cleared to stop the watcher. WatchLoop also ends when _watcher points to a newer thread.
        /// </summary>
        static volatile bool _watchRun;
        static DateTime _watchStart = DateTime.MinValue;  // no failover in our own first seconds
        /// <summary>
        /// True while a heartbeat is in flight, so the watcher's five-second beat never stacks up
        /// requests against a slow primary.
        /// </summary>
        static bool _beating;
        /// <summary>
        /// Raised for each queued file. Its last six digits keep two files queued in the same
        /// millisecond apart and in order.
        /// </summary>
        static long _enqueueSeq;

        /// <summary>
        /// The last verified beacon from the stored primary at this epoch or a newer one.
        /// CheckFailover counts silence from the later of this and LastOk.
        /// </summary>
        public static DateTime LastBeacon = DateTime.MinValue;
        /// <summary>
        /// A short message about a role change. PillText shows it for three minutes after NoticeAt.
        /// </summary>
        public static string Notice = "";
        public static DateTime NoticeAt = DateTime.MinValue;
        /// <summary>
        /// Set only while Pair runs. IsPeerHost and TrustPeer then accept this host's certificate
        /// by the fingerprint from its beacon, before anything is saved.
        /// </summary>
        static string _pendingHost = "";
        static string _pendingFp = "";
        /// <summary>
        /// The primary's clock as learned from a refusal or a ping. SignNow stamps requests with
        /// it, so a secondary whose clock is off still passes the skew check.
        /// </summary>
        public static readonly PeerClock PrimaryClock = new PeerClock();

        // ---------- beacon (primary side) ----------
        // TAG<TAB>name<TAB>ip<TAB>port<TAB>version<TAB>sha256fp<TAB>epoch<TAB>tillno<TAB>sig
        public static string BeaconTag
        {
            // The first field of every beacon line. ParseBeacon ignores lines that carry another
            // tag.
            get { return BrandPack.Code.ToUpperInvariant(); }
        }
        public static string BeaconLine(string ip)
        {
            // The fingerprint is empty while no link certificate is loaded. Such a beacon has no
            // 64-character fingerprint and fails BeaconVerified.
            string fp = WebServer.LinkCert != null ? TillCert.Fingerprint(WebServer.LinkCert) : "";
            int port = WebServer.LinkPort;
            int epoch = Epoch, tillNo = TillNo;
            // The shop name loses its tabs because fields are separated by tabs. `ip` is the local
            // address that this line is sent from.
            return BeaconTag + "\t" + Store.Settings.Get("shop_name", "").Replace('\t', ' ') + "\t" + ip + "\t" + port.ToString(Fmt.Inv)
                + "\t" + WebServer.Version + "\t" + fp + "\t" + epoch.ToString(Fmt.Inv) + "\t" + tillNo.ToString(Fmt.Inv)
                + "\t" + BeaconSig(ClusterKey(), epoch, tillNo, ip, port, fp);
        }
        // signed with the cluster key, so a box outside the cluster cannot
        // pose as one of its tills
        static string BeaconSig(byte[] key, int epoch, int tillNo, string ip, int port, string fp)
        {
            // With no usable key the signature is empty. BeaconVerified then refuses the beacon,
            // but Discover still lists it, so an unpaired primary can be found for pairing.
            if (key.Length < 16) return "";
            // The signature covers epoch, till number, address, port and fingerprint, but not the
            // shop name or the version, which are shown only.
            return HmacHex(key, "BEACON|" + epoch.ToString(Fmt.Inv) + "|" + tillNo.ToString(Fmt.Inv)
                + "|" + ip + "|" + port.ToString(Fmt.Inv) + "|" + fp);
        }
        public static Found ParseBeacon(string line, string fromIp)
        {
            // At least five fields (tag, name, address, port, version) are needed. A shorter line
            // from an older till still parses, and its missing fingerprint, epoch, till number and
            // signature keep their defaults.
            string[] p = line.Trim().Split('\t');
            if (p.Length < 5 || p[0] != BeaconTag) return null;
            var f = new Found();
            // An empty address field falls back to the sender's address.
            f.Name = p[1]; f.Ip = p[2].Length > 0 ? p[2] : fromIp;
            if (!int.TryParse(p[3], NumberStyles.Integer, Fmt.Inv, out f.Port) || f.Port < 1) return null;
            f.Version = p[4];
            if (p.Length > 5) f.Fp = p[5].ToLowerInvariant();
            // A number that does not parse leaves 0, and that fails BeaconVerified only if it
            // breaks the signature.
            if (p.Length > 6) int.TryParse(p[6], NumberStyles.Integer, Fmt.Inv, out f.Epoch);
            if (p.Length > 7) int.TryParse(p[7], NumberStyles.Integer, Fmt.Inv, out f.TillNo);
            if (p.Length > 8) f.Sig = p[8].ToLowerInvariant();
            if (f.Name.Length == 0) f.Name = f.Ip;
            return f;
        }
        // an unsigned or foreign beacon is never trusted for address, port,
        // epoch or till number
        public static bool BeaconVerified(Found f)
        {
            // Needs a usable key, a 64-character signature and a 64-character fingerprint. The
            // signature is then rebuilt from the beacon's own fields and compared as text.
            byte[] key = ClusterKey();
            if (key.Length < 16 || f.Sig.Length != 64 || f.Fp.Length != 64) return false;
            return BeaconSig(key, f.Epoch, f.TillNo, f.Ip, f.Port, f.Fp) == f.Sig;
        }
        public static void ApplyBeacon()
        {
            // Any running beacon is stopped first, so calling this again after a role or port
            // change leaves at most the new loop sending.
            StopBeacon();
            try
            {
                // Only a primary whose link server runs announces itself.
                if (!IsPrimary || !WebServer.LinkRunning) return;
                _beaconRun = true;
                _beacon = new Thread(BeaconLoop);
                _beacon.IsBackground = true;
                _beacon.Name = BrandPack.Name + " beacon";
                _beacon.Start();
            }
            catch (Exception ex) { Store.Log("till beacon: " + ex.Message); }
        }
        public static void StopBeacon()
        {
            _beaconRun = false;
            _beacon = null;
        }
        /// <summary>
        /// Every three seconds, sends one line per local address as a broadcast to BeaconPort. Each
        /// socket is bound to that address, so the line leaves through its own interface and names
        /// the address that a secondary should reach. While HarnessGuard.Active is set, nothing is
        /// sent.
        /// </summary>
        static void BeaconLoop()
        {
            while (_beaconRun)
            {
                try
                {
                    if (!HarnessGuard.Active)
                    {
                        foreach (string ip in NetInfo.LocalIPs())
                        {
                            try
                            {
                                byte[] data = Encoding.UTF8.GetBytes(BeaconLine(ip));
                                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 0)))
                                {
                                    udp.EnableBroadcast = true;
                                    udp.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, BeaconPort));
                                }
                            }
                            catch { }   // one address that fails must not stop the others
                        }
                    }
                }
                catch { }
                // Sleeps in 100 ms slices, so StopBeacon ends the loop within about a tenth of a
                // second instead of three.
                for (int z = 0; z < 30 && _beaconRun; z++) Thread.Sleep(100);
            }
        }

        // ---------- discovery and the watcher (secondary side) ----------
        static UdpClient OpenBeaconSocket()
        {
            // ReuseAddress lets Discover and the watcher bind BeaconPort at the same time. The
            // one-second receive timeout makes Receive throw a SocketException, so the loops can
            // check their flags and deadlines.
            var udp = new UdpClient { ExclusiveAddressUse = false };
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(HarnessGuard.AnyAddress, BeaconPort));
            udp.Client.ReceiveTimeout = 1000;
            return udp;
        }
        /// <summary>
        /// Collects beacons for `seconds` and lists each address:port once, in arrival order.
        /// Signatures are not checked here, since an unpaired till has no key yet. If the socket
        /// cannot be opened, the error goes to LastError and the list comes back empty.
        /// </summary>
        public static List<Found> Discover(int seconds)
        {
            var found = new List<Found>();
            var seen = new Dictionary<string, bool>();
            UdpClient udp = null;
            try
            {
                udp = OpenBeaconSocket();
                List<string> own = NetInfo.LocalIPs();
                DateTime until = DateTime.Now.AddSeconds(seconds);
                while (DateTime.Now < until)
                {
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref from);
                        Found f = ParseBeacon(Encoding.UTF8.GetString(data), from.Address.ToString());
                        if (f == null) continue;
                        // our own beacon
                        if (IsPrimary && WebServer.LinkRunning && own.Contains(f.Ip) && f.Port == WebServer.LinkPort) continue;
                        // A primary that answers on two addresses shows up twice, once per
                        // address.
                        string key = f.Ip + ":" + f.Port.ToString(Fmt.Inv);
                        if (seen.ContainsKey(key)) continue;
                        seen[key] = true;
                        found.Add(f);
                    }
                    catch (SocketException) { }   // receive timeout
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Store.Log("till discover: " + ex.Message);
            }
            finally
            {
                try { if (udp != null) udp.Close(); } catch { }
            }
            return found;
        }
        public static void ApplyCluster()
        {
            // Stops any running watcher by clearing the flag. The new thread replaces _watcher, so
            // an old loop also stops at its next pass through the `_watcher == me` test, even
            // though the flag is set again.
            _watchRun = false;
            try
            {
                if (Store.Settings.Get("till_mode", "single") == "single" || !License.Allows("link")) return;
                _watchRun = true;
                // The start of the watch counts as "heard from the primary", so a till that has
                // just started does not fail over before a beacon could reach it.
                _watchStart = DateTime.Now;
                _watcher = new Thread(WatchLoop);
                _watcher.IsBackground = true;
                _watcher.Name = BrandPack.Name + " cluster";
                _watcher.Start();
                StartFast();
            }
            catch (Exception ex) { Store.Log("till watcher: " + ex.Message); }
        }
        /// <summary>
        /// Each pass waits up to one second for a beacon. Then, on a paired secondary, it sends a
        /// heartbeat every five seconds and checks for failover. After a socket error the socket is
        /// closed and reopened after three seconds.
        /// </summary>
        static void WatchLoop()
        {
            UdpClient udp = null;
            DateTime lastBeat = DateTime.MinValue;
            Thread me = Thread.CurrentThread;
            while (_watchRun && _watcher == me)
            {
                try
                {
                    // Opened here and reopened after an error, so a network change does not end
                    // the loop.
                    if (udp == null) udp = OpenBeaconSocket();
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data;
                    try { data = udp.Receive(ref from); }
                    catch (SocketException) { data = null; }
                    if (data != null)
                    {
                        Found f = ParseBeacon(Encoding.UTF8.GetString(data), from.Address.ToString());
                        if (f != null) OnBeacon(f);
                    }
                }
                catch (Exception ex)
                {
                    Store.Log("till watcher: " + ex.Message);
                    try { if (udp != null) udp.Close(); } catch { }
                    udp = null;
                    Thread.Sleep(3000);
                }
                try
                {
                    if (IsSecondary && Paired)
                    {
                        // A heartbeat every five seconds. Heartbeat itself returns at once while
                        // one is still in flight.
                        if ((DateTime.Now - lastBeat).TotalSeconds >= 5)
                        {
                            lastBeat = DateTime.Now;
                            Heartbeat();
                        }
                        CheckFailover();
                    }
                }
                catch (Exception ex) { Store.Log("till failover: " + ex.Message); }
            }
            try { if (udp != null) udp.Close(); } catch { }
        }
        static void OnBeacon(Found f)
        {
            // Only beacons signed with this cluster's key count, so a till outside the cluster
            // cannot move this till's primary.
            if (!Paired || !BeaconVerified(f)) return;
            // A primary hears its own broadcast, and a beacon with its own number and epoch is
            // skipped.
            if (f.TillNo == TillNo && f.Epoch == Epoch && IsPrimary) return;   // our own
            string mode = Store.Settings.Get("till_mode", "single");
            if (mode == "primary")
            {
                // two primaries: the newer epoch wins, then the lower till number
                if (f.Epoch > Epoch || (f.Epoch == Epoch && f.TillNo < TillNo)) Demote(f);
                return;
            }
            if (mode != "secondary") return;
            // A secondary follows a beacon of a newer epoch, or one of the same epoch that gives
            // another address or certificate. Beacons of an older epoch are ignored.
            if (f.Epoch > Epoch || (f.Epoch == Epoch && (f.Ip != Store.Settings.Get("till_primary", "").Trim() || f.Fp != Store.Settings.Get("till_peer_fp", ""))))
                Adopt(f);
            // Only the stored primary's beacon resets the failover clock. A beacon from another
            // till at this epoch does not.
            if (f.Epoch >= Epoch && f.Ip == Store.Settings.Get("till_primary", "").Trim()) LastBeacon = DateTime.Now;
        }
        /// <summary>
        /// Points this secondary at the primary named by the beacon: https with the pinned
        /// fingerprint, a new epoch and a new login. LastSync goes back to MinValue, so the next
        /// Tick pulls every master from the new primary.
        /// </summary>
        static void Adopt(Found f)
        {
            SettingsStore s = Store.Settings;
            // A notice is shown only when the address or the epoch changes. A new fingerprint
            // alone is stored quietly.
            bool changed = f.Ip != s.Get("till_primary", "").Trim() || f.Epoch != Epoch;
            s.Set("till_primary", f.Ip);
            s.Set("till_primary_port", f.Port);
            s.Set("till_primary_https", true);
            s.Set("till_peer_fp", f.Fp);
            s.Set("link_epoch", f.Epoch);
            try { s.Save(); } catch (Exception ex) { Store.Log(ex); }
            lock (_lock) _cookie = "";
            LastBeacon = DateTime.Now;
            LastOk = DateTime.Now;
            LastError = "";
            LastSync = DateTime.MinValue;
            if (changed)
            {
                Notice = L.T("pill_new_primary", new object[] { f.TillNo });
                NoticeAt = DateTime.Now;
                Store.Log("till link: epoch " + f.Epoch.ToString() + " - the primary is now till " + f.TillNo.ToString() + " at " + f.Ip + ":" + f.Port.ToString());
            }
        }
        static void CheckFailover()
        {
            // Silence counts from the latest of LastOk, LastBeacon and the watch start. The wait
            // grows with the till number: till 2 waits 90 s, till 3 waits 100 s and till 9 waits
            // 160 s, so the lowest-numbered secondary promotes first and the others adopt its
            // beacon at the newer epoch before their own wait runs out.
            DateTime heard = LastOk > LastBeacon ? LastOk : LastBeacon;
            if (_watchStart > heard) heard = _watchStart;
            double silent = (DateTime.Now - heard).TotalSeconds;
            int wait = FailoverSeconds + (TillNo - 2) * FailoverStepSeconds;
            if (silent < wait) return;
            if (NetInfo.LocalIPs().Count == 0) return;   // our own network is gone, not the primary
            Promote("the primary was silent for " + ((int)silent).ToString(Fmt.Inv) + " s");
        }
        /// <summary>
        /// Makes this secondary the primary of a new epoch. It raises the epoch, switches the mode,
        /// forgets the old primary's address and fingerprint and turns the web server on. It also
        /// starts a fresh receipt block, moves the pending uploads aside and restarts the server
        /// outside the lock. It does nothing if the till is unpaired or already primary.
        /// </summary>
        public static void Promote(string reason)
        {
            lock (_lock)
            {
                if (!Paired || IsPrimary) return;
                SettingsStore s = Store.Settings;
                int epoch = Epoch + 1;
                s.Set("link_epoch", epoch);
                s.Set("till_mode", "primary");
                s.Set("till_primary", "");
                s.Set("till_peer_fp", "");
                s.Set("web_enabled", true);
                try { s.Save(); } catch (Exception ex) { Store.Log(ex); }
                Store.Log("till link: EPOCH " + epoch.ToString() + " - this till (#" + TillNo.ToString() + ") is now the PRIMARY (" + reason + ")");
                try
                {
                    // receipt numbers from a block of this epoch and till
                    int start = LinkNumbers.BlockStart(epoch, TillNo);
                    // receipt_block records the block's first number. The counter file is set one
                    // below it, so the next receipt here is the block's first.
                    s.Set("receipt_block", start);
                    try { s.Save(); } catch (Exception ex) { Store.Log(ex); }
                    lock (Store.WriteLock)
                        Store.WriteAtomic(Path.Combine(Store.DataDir, "counter.txt"), (start - 1).ToString(Fmt.Inv));
                    Store.Log("till link: EPOCH " + epoch.ToString() + " - receipt numbers from the block " + start.ToString(Fmt.Inv)
                        + " … " + (start + 1000000 - 1).ToString(Fmt.Inv) + " (never used by another till)");
                }
                catch (Exception ex) { Store.Log(ex); }
                try { StockLog.NoteRole("epoch " + epoch.ToString(Fmt.Inv) + ": this till became the primary"); }
                catch (Exception ex) { Store.Log(ex); }
                try
                {
                    // uploads queued for the old primary are set aside
                    if (Directory.Exists(QueueDir))
                    {
                        // Example: promoted to epoch 5, each top-level *.txt in the queue moves to
                        // link\promoted-5. The folder is made only when a file exists, and parked
                        // files in link\failed stay where they are.
                        string aside = Path.Combine(QueueDir, "promoted-" + epoch.ToString(Fmt.Inv));
                        foreach (string file in Directory.GetFiles(QueueDir, "*.txt"))
                        {
                            Directory.CreateDirectory(aside);
                            File.Move(file, Path.Combine(aside, Path.GetFileName(file)));
                        }
                    }
                }
                catch (Exception ex) { Store.Log(ex); }
                // Online times seen under the old primary do not carry over. Peers appear again as
                // their signed requests arrive.
                lock (Peers) Peers.Clear();
                Notice = L.T("pill_i_am_primary");
                NoticeAt = DateTime.Now;
                _cookie = "";
            }
            // Restarted outside _lock, so the web server's settings apply to the new role.
            WebServer.ApplySettings();
        }
        /// <summary>
        /// Steps this primary down in favour of the beacon's till and points it there as a
        /// secondary. It does nothing if the till is no longer primary.
        /// </summary>
        static void Demote(Found f)
        {
            lock (_lock)
            {
                if (!IsPrimary) return;
                SettingsStore s = Store.Settings;
                s.Set("till_mode", "secondary");
                s.Set("till_primary", f.Ip);
                s.Set("till_primary_port", f.Port);
                s.Set("till_primary_https", true);
                s.Set("till_peer_fp", f.Fp);
                s.Set("link_epoch", f.Epoch);
                // Without till_index, TillNo's default becomes 2 once the mode is secondary. A
                // till 1 therefore writes 1 down before switching, so it keeps its number and its
                // receipt range.
                if (TillNo == 1 && s.GetInt("till_index", 0) != 1) s.Set("till_index", 1);
                try { s.Save(); } catch (Exception ex) { Store.Log(ex); }
                _cookie = "";
                LastBeacon = DateTime.Now;
                LastOk = DateTime.Now;
                LastError = "";
                Notice = L.T("pill_new_primary", new object[] { f.TillNo });
                NoticeAt = DateTime.Now;
                Store.Log("till link: EPOCH " + f.Epoch.ToString() + " - till " + f.TillNo.ToString() + " at " + f.Ip
                    + " is the primary now; this till (#" + TillNo.ToString() + ") steps down");
            }
            WebServer.ApplySettings();
            // On a pool thread, Reconcile pushes the receipts the new primary lacks. Sync then
            // pulls its masters whether or not Reconcile succeeded.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Reconcile(); }
                catch (Exception ex) { Store.Log("till reconcile: " + ex.Message); }
                Sync();
            });
        }
        // sends the new primary the receipts of yesterday and today it does not have
        public static int Reconcile()
        {
            // Works on yesterday first, then today. For each day it asks the primary for its
            // receipt keys and posts every local sale it lacks. A 4xx other than 401 puts that one
            // sale in the queue and moves on; any other failure throws and ends the whole run.
            int pushed = 0;
            for (int back = 1; back >= 0; back--)
            {
                DateTime day = DateTime.Today.AddDays(-back);
                string reply = Api("GET", "/api/link/have?date=" + Fmt.Date(day), null);
                var obj = MiniJson.Parse(reply) as Dictionary<string, object>;
                var keys = obj != null && obj.ContainsKey("keys") ? obj["keys"] as List<object> : null;
                // A reply without a keys list stops here and shows at most its first 80
                // characters.
                if (keys == null) throw new Exception("bad reply: " + (reply.Length > 80 ? reply.Substring(0, 80) : reply));
                var have = new List<string>();
                foreach (object k in keys) if (k != null) have.Add(k.ToString());
                foreach (Sale s in LinkNumbers.Missing(Store.LoadSales(day, day), have))
                {
                    // A sale keeps the till it was rung on, and only a sale with no till is sent
                    // as this till's.
                    string till = s.Till.Length > 0 ? s.Till : TillName;
                    string tsv = Store.SaleTsv(s);
                    string r;
                    try { r = Api("POST", "/api/link/sale", Form("till", till, "tsv", tsv)); }
                    catch (Exception ex) when (ex.Message.StartsWith("HTTP 4", StringComparison.Ordinal) && ex.Message != "HTTP 401")
                    {
                        Store.Log("till reconcile: receipt " + s.DisplayNo + " refused (" + ex.Message + ") - queued, the rest goes on");
                        PushSale(tsv);
                        continue;
                    }
                    // Anything but "ok":true from the primary stops the reconcile with the reply's
                    // first 120 characters.
                    if (r.IndexOf("\"ok\":true") < 0) throw new Exception(r.Length > 120 ? r.Substring(0, 120) : r);
                    pushed++;
                }
            }
            if (pushed > 0) Store.Log("till link: pushed " + pushed.ToString() + " receipt(s) the new primary did not have");
            LastOk = DateTime.Now;
            LastError = "";
            return pushed;
        }
        public static string SaleKey(Sale s) { return LinkNumbers.SaleKey(s); }
        public static string HaveJson(DateTime day) { return HaveJson(day, false); }
        /// <summary>
        /// The primary's answer to /api/link/have for one day. It has the key of each sale and,
        /// with `sums`, also "key|fingerprint" pairs, for example
        /// {"date":…,"keys":["k1"],"sums":["k1|f1"]}. CheckRestore compares these with its own
        /// sales.
        /// </summary>
        public static string HaveJson(DateTime day, bool sums)
        {
            List<Sale> sales = Store.LoadSales(day, day);
            var sb = new StringBuilder("{\"date\":" + Dashboard.Q(Fmt.Date(day)) + ",\"keys\":[");
            bool first = true;
            foreach (Sale s in sales)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Dashboard.Q(SaleKey(s)));
            }
            sb.Append(']');
            if (sums)
            {
                sb.Append(",\"sums\":[");
                first = true;
                foreach (Sale s in sales)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Dashboard.Q(SaleKey(s) + "|" + LinkReconcile.Fingerprint(s)));
                }
                sb.Append(']');
            }
            return sb.Append('}').ToString();
        }

        // ---------- certificates and pairing (secondary side) ----------
        public static bool IsPeerHost(string host)
        {
            // True for the host now being paired, or for the stored primary of a paired secondary.
            // TrustPeer then decides on its certificate.
            if (host == null || host.Length == 0) return false;
            if (host == _pendingHost) return true;
            return Paired && Store.Settings.Get("till_mode", "single") == "secondary" && host == Store.Settings.Get("till_primary", "").Trim();
        }
        // the primary's certificate is pinned to its fingerprint: the one from
        // the beacon while pairing, the stored one afterwards
        public static bool TrustPeer(string host, X509Certificate cert)
        {
            // Compares the SHA fingerprint of the presented certificate with the pin. While
            // pairing, the pin is the one from the beacon, and afterwards it is the stored one. An
            // empty or short pin never matches, so nothing is trusted without a 64-character pin.
            if (cert == null) return false;
            string fp = TillCert.Fingerprint(new X509Certificate2(cert));
            if (host == _pendingHost && _pendingFp.Length == 64) return fp == _pendingFp;
            string pinned = Store.Settings.Get("till_peer_fp", "").Trim().ToLowerInvariant();
            return pinned.Length == 64 && fp == pinned;
        }
        public delegate string CodeAsker();
        /// <summary>
        /// The secondary's side of pairing. It asks the primary for a code, lets the user type the
        /// code in through `askCode`, sends it back and, on success, stores the primary's address,
        /// port, key, epoch, fingerprint, name and number. It returns text for the user, and every
        /// failure comes back as text rather than an exception.
        /// </summary>
        public static string Pair(Found f, CodeAsker askCode)
        {
            string url = "https://" + f.Ip + ":" + f.Port.ToString(Fmt.Inv) + "/api/link/pair";
            try
            {
                // A beacon without a 64-character fingerprint cannot be pinned, and pairing stops
                // before any request is sent.
                if (f.Fp.Length != 64) throw new Exception(L.T("pair_old_version"));
                WebDiag.EnableTls12();
                WebDiag.InstallTrust();
                // These fields let TrustPeer accept the primary's certificate by the beacon's
                // fingerprint. The `finally` below clears them whatever the outcome.
                _pendingHost = f.Ip;
                _pendingFp = f.Fp;
                string name = Store.Settings.Get("till_name", "").Trim();
                string first = PostPlain(url, "till=" + Uri.EscapeDataString(name));
                if (first.IndexOf("\"pending\":true") < 0) throw new Exception(PairError(first));
                // A null from `askCode` means the user gave up. The primary's code stays shown
                // until it expires.
                string code = askCode();
                if (code == null) return L.T("pair_cancelled");
                string reply = PostPlain(url, "till=" + Uri.EscapeDataString(name) + "&code=" + Uri.EscapeDataString(code.Trim()));
                var obj = MiniJson.Parse(reply) as Dictionary<string, object>;
                // Expects MiniJson.Str to render a JSON true as "True". An error reply is turned
                // into user text by PairError.
                if (obj == null || MiniJson.Str(obj, "ok") != "True") throw new Exception(PairError(reply));
                string cluster = MiniJson.Str(obj, "cluster");
                string fp = MiniJson.Str(obj, "fp").ToLowerInvariant();
                // The fingerprint in the reply must equal the beacon's, so the key is stored only
                // if the till that answered is the one the beacon described.
                if (cluster.Length < 40 || fp != f.Fp) throw new Exception("bad reply");
                int port = int.Parse(MiniJson.Num(obj, "port"), Fmt.Inv);
                int no = int.Parse(MiniJson.Num(obj, "no"), Fmt.Inv);
                int epoch = int.Parse(MiniJson.Num(obj, "epoch"), Fmt.Inv);
                SettingsStore s = Store.Settings;
                s.Set("till_mode", "secondary");
                s.Set("till_primary", f.Ip);
                // A port of 0 in the reply keeps the beacon's port.
                s.Set("till_primary_port", port > 0 ? port : f.Port);
                s.Set("till_primary_https", true);
                s.Set("link_cluster_key", cluster);
                s.Set("link_epoch", Math.Max(1, epoch));
                s.Set("till_peer_fp", fp);
                // The primary may have named an unnamed joiner after its number, and that name is
                // kept.
                s.Set("till_name", MiniJson.Str(obj, "till"));
                if (no >= 2 && no <= 9) s.Set("till_index", no);
                // Unlike most saves in this code, a failure here is not caught on the spot: it
                // ends the pairing with a failure message.
                s.Save();
                lock (_lock) _cookie = "";
                LastOk = DateTime.Now;
                LastBeacon = DateTime.Now;
                LastError = "";
                LastSync = DateTime.MinValue;
                Store.Log("till link: paired with the primary at " + f.Ip + " as till #" + no.ToString() + " (epoch " + epoch.ToString() + ")");
                return L.T("pair_done", new object[] { MiniJson.Str(obj, "name"), f.Ip, no });
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return L.T("pair_failed", new object[] { ex.Message });
            }
            finally
            {
                _pendingHost = "";
                _pendingFp = "";
            }
        }
        static string PairError(string json)
        {
            // Maps the primary's error codes to user text. Any other reply is shown cut to 120
            // characters.
            if (json.IndexOf("\"error\":\"code\"") >= 0) return L.T("pair_wrong_code");
            if (json.IndexOf("\"error\":\"expired\"") >= 0) return L.T("pair_expired");
            if (json.IndexOf("\"error\":\"package\"") >= 0) return License.LockedText("link");
            if (json.IndexOf("\"error\":\"not primary\"") >= 0) return L.T("pair_not_primary");
            if (json.IndexOf("\"error\":\"busy\"") >= 0) return L.T("pair_busy", new object[] { PairCooldownMinutes });
            return json.Length > 120 ? json.Substring(0, 120) : json;
        }
        /// <summary>
        /// An unsigned POST with no cookie and an 8-second timeout, used only for pairing. An HTTP
        /// error that carries a body is still read and returned, so PairError sees the primary's
        /// JSON. A request with no response at all throws.
        /// </summary>
        static string PostPlain(string url, string body)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = 8000;
            req.ReadWriteTimeout = 8000;
            req.AllowAutoRedirect = false;
            req.Proxy = null;
            req.UserAgent = BrandPack.Name + "-till/" + WebServer.Version;
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
        /// <summary>
        /// Leaves the cluster. A secondary first tells the primary, where a failure is only logged,
        /// and then goes back to single mode. A primary forgets all its peers. Both drop the key
        /// and the pin, set the epoch back to 1 and restart the web server.
        /// </summary>
        public static void Unpair()
        {
            SettingsStore s = Store.Settings;
            if (s.Get("till_mode", "single") == "secondary")
            {
                try { if (Paired) Api("POST", "/api/link/unpair", Form("till", TillName)); }
                catch (Exception ex) { Store.Log("till unpair: " + ex.Message); }
                s.Set("till_primary", "");
                s.Set("till_primary_https", false);
                s.Set("till_mode", "single");
            }
            else
            {
                s.Set("till_peers", "");
                lock (Peers) Peers.Clear();
            }
            s.Set("link_cluster_key", "");
            s.Set("till_peer_fp", "");
            s.Set("link_epoch", 1);
            try { s.Save(); } catch (Exception ex) { Store.Log(ex); }
            lock (_lock) _cookie = "";
            LastOk = DateTime.MinValue;
            LastBeacon = DateTime.MinValue;
            LastError = "";
            Notice = "";
            Store.Log("till link: unpaired");
            WebServer.ApplySettings();
        }

        // ---------- requests to the primary ----------
        // signs with the primary's clock once a refusal told us ours is off
        public static int SignNow() { return (int)PrimaryClock.Now(UnixNow()); }
        /// <summary>
        /// Acts only on a refusal whose body contains "clock skew" and a "time": number. It hands
        /// that time to PrimaryClock together with the local time and returns true, so the caller
        /// can sign again.
        /// </summary>
        public static bool LearnFromRefusal(string body)
        {
            if (body == null || body.IndexOf("clock skew", StringComparison.Ordinal) < 0) return false;
            Match m = Regex.Match(body, "\"time\"\\s*:\\s*(\\d+)");
            long time;
            if (!m.Success || !long.TryParse(m.Groups[1].Value, NumberStyles.Integer, Fmt.Inv, out time)) return false;
            PrimaryClock.Learn(time, UnixNow());
            Store.Log("till link: this PC's clock is " + PrimaryClock.OffsetSeconds.ToString(Fmt.Inv) + " s away from the primary's - signing with the primary's time");
            return true;
        }
        static HttpWebRequest Make(string method, string path) { return Make(method, path, null); }
        /// <summary>
        /// Builds a request to the primary with TLS set up, no proxy, no redirects and the
        /// per-thread timeout. Paired, it signs `path` exactly as given, query included, so the
        /// primary must check against the same path text. Unpaired, it sends the login cookie if
        /// there is one.
        /// </summary>
        static HttpWebRequest Make(string method, string path, byte[] body)
        {
            WebDiag.EnableTls12();
            WebDiag.InstallTrust();
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            // Example: NextNo sets 2500, so both the connect and the read time out after 2.5 s.
            // With nothing set, each times out after 8 s.
            int timeout = _timeoutMs > 0 ? _timeoutMs : 8000;
            req.Method = method;
            req.Timeout = timeout;
            req.ReadWriteTimeout = timeout;
            req.AllowAutoRedirect = false;
            req.Proxy = null;
            req.UserAgent = BrandPack.Name + "-till/" + WebServer.Version;
            if (Paired)
            {
                // Each request gets a new nonce of 16 random bytes, written as 32 hex characters,
                // and the body bytes signed here must be the ones Read writes.
                foreach (KeyValuePair<string, string> kv in SignHeaders(ClusterKey(), TillName, method, path, body ?? new byte[0], SignNow(), Hex(RandomBytes(16))))
                    req.Headers[kv.Key] = kv.Value;
            }
            else if (_cookie.Length > 0) req.Headers["Cookie"] = _cookie;
            return req;
        }
        /// <summary>
        /// Sends the body and reads the answer, and turns the status into the exceptions the
        /// callers match on. A 401 that reports clock skew becomes SkewException, any other 401 or
        /// a 302 becomes AuthException, and 400 and above become "HTTP nnn". For example, "HTTP
        /// 404" is taken to mean an older primary, and "HTTP 4xx" other than 401 means this item
        /// was refused.
        /// </summary>
        static string Read(HttpWebRequest req, string body)
        {
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = data.Length;
                using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            }
            else if (req.Method == "POST") req.ContentLength = 0;
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            {
                int status = (int)resp.StatusCode;
                if (status == 401)
                {
                    string text = "";
                    try
                    {
                        using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
                    }
                    catch { }
                    // A clock refusal is read before the status check below, because after it the
                    // request should be retried rather than reported as unpaired.
                    if (LearnFromRefusal(text)) throw new SkewException();
                }
                // Redirects are not followed, so a 302 arrives here, and like a 401 it means a new
                // login is needed.
                if (status == 401 || status == 302) throw new AuthException();
                if (status >= 400) throw new Exception("HTTP " + status.ToString(Fmt.Inv));
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
            }
        }
        // an unpaired link logs in with the till user and keeps the cookie
        static void Login()
        {
            // Posts the till user's name and password as a form and keeps the "pm" cookie from the
            // reply. Missing credentials, or a reply without a cookie value of at least four
            // characters, throw with a message for the user.
            string user = Store.Settings.Get("till_user", "").Trim();
            string pass = Certs.Unprotect(Store.Settings.Get("till_pass", ""));
            if (user.Length == 0 || pass.Length == 0) throw new Exception(L.T("link_no_creds"));
            _cookie = "";
            // Emptied first, so Make does not send the old cookie along with the login.
            HttpWebRequest req = Make("POST", "/login");
            byte[] data = Encoding.UTF8.GetBytes("user=" + Uri.EscapeDataString(user) + "&pass=" + Uri.EscapeDataString(pass));
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            {
                Match m = Regex.Match(resp.Headers["Set-Cookie"] ?? "", "pm=([^;]+)");
                if (!m.Success || m.Groups[1].Value.Length < 4) throw new Exception(L.T("link_bad_login"));
                _cookie = "pm=" + m.Groups[1].Value;
            }
        }
        /// <summary>
        /// Every call to the primary goes through here. Paired, it signs the request, retries once
        /// after learning the primary's clock, and turns an auth refusal into "unpaired" text.
        /// Unpaired, it logs in if there is no cookie, and on an auth refusal logs in again and
        /// retries once.
        /// </summary>
        static string Api(string method, string path, string body)
        {
            if (Paired)
            {
                // The same UTF-8 bytes are hashed into the signature and written by Read, so the
                // body hash matches on the primary.
                byte[] raw = body != null ? Encoding.UTF8.GetBytes(body) : new byte[0];
                try { return Read(Make(method, path, raw), body); }
                catch (SkewException)
                {
                    // the primary's time was learnt from the refusal: once more
                    try { return Read(Make(method, path, raw), body); }
                    catch (AuthException) { throw new Exception(L.T("link_unpaired")); }
                }
                catch (AuthException) { throw new Exception(L.T("link_unpaired")); }
            }
            try
            {
                if (_cookie.Length == 0) Login();
                return Read(Make(method, path), body);
            }
            catch (AuthException)
            {
                Login();
                return Read(Make(method, path), body);
            }
        }
        static string Form(params string[] kv)
        {
            var sb = new StringBuilder();
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv[i])).Append('=').Append(Uri.EscapeDataString(kv[i + 1] ?? ""));
            }
            return sb.ToString();
        }
        public static string Test()
        {
            try
            {
                // Runs under _lock with a fresh login, so the test shows whether the stored
                // credentials or key work right now. The "next" call only peeks at the next
                // number.
                lock (_lock)
                {
                    _cookie = "";
                    if (!Paired) Login();
                    string ping = Read(Make("GET", "/ping"), null);
                    string next = Api("GET", "/api/link/next?peek=1", null);
                    LastOk = DateTime.Now;
                    LastError = "";
                    return L.T("link_ok", new object[] { ping.Trim(), next.Trim() });
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return L.T("link_failed", new object[] { ex.Message });
            }
        }
        // the next receipt number: the primary's, or this till's own offline range
        public static int NextNo()
        {
            // Uses the offline range when the link was seen failing. Example: till 3 with a local
            // offline counter of 42 gives 3000042, a number no other till's range contains.
            if (LinkNumbers.UseLocalRange(DateTime.Now, LastOk, LastFail))
                return TillNo * 1000000 + Store.LocalNextOfflineNo(TillNo);
            try
            {
                // Each request of this call waits at most 2.5 s, so a slow primary delays a sale
                // only briefly before the local range takes over.
                _timeoutMs = 2500;
                string reply = Api("GET", "/api/link/next", null);
                Match m = Regex.Match(reply, "\"no\"\\s*:\\s*(\\d+)");
                if (m.Success)
                {
                    LastOk = DateTime.Now;
                    LastError = "";
                    return int.Parse(m.Groups[1].Value, Fmt.Inv);
                }
                // A reply without a "no" field counts as a failure and falls through to the local
                // range.
                throw new Exception(reply.Length > 80 ? reply.Substring(0, 80) : reply);
            }
            catch (Exception ex)
            {
                // Sets LastFail, which the next NextNo hands to UseLocalRange.
                Failed(ex.Message);
                Store.Log("till link: number from the primary failed (" + ex.Message + "); using the local range");
                return TillNo * 1000000 + Store.LocalNextOfflineNo(TillNo);
            }
            finally { _timeoutMs = 0; }
        }
        /// <summary>
        /// Pings the primary on a pool thread, at most one ping at a time. A good answer refreshes
        /// LastOk, updates the primary's clock from its "time" field and starts an upload if
        /// anything is queued.
        /// </summary>
        public static void Heartbeat()
        {
            if (!IsSecondary || !Paired || _beating) return;
            _beating = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string reply = Api("GET", "/api/link/ping", null);
                    if (reply.IndexOf("\"ok\":true") < 0) throw new Exception(reply.Length > 80 ? reply.Substring(0, 80) : reply);
                    LastOk = DateTime.Now;
                    LastError = "";
                    Match m = Regex.Match(reply, "\"time\"\\s*:\\s*(\\d+)");
                    long time;
                    if (m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, Fmt.Inv, out time)) PrimaryClock.Learn(time, UnixNow());
                    if (Pending() > 0) SendQueue();
                }
                catch (Exception ex) { Failed(ex.Message); }
                finally { _beating = false; }
            });
        }
        /// <summary>
        /// The primary counts as online for 15 s after the last successful call of any kind.
        /// </summary>
        public static bool PrimaryOnline { get { return (DateTime.Now - LastOk).TotalSeconds < OnlineSeconds; } }

        // ---------- the upload queue ----------
        static void Enqueue(string kind, string body)
        {
            // Writes one queue file holding "KIND\nbody" in UTF-8 without a byte-order mark, then
            // starts an upload in the background. A write failure is logged and the item is not
            // queued.
            try
            {
                Directory.CreateDirectory(QueueDir);
                byte[] data = new UTF8Encoding(false).GetBytes(kind + "\n" + body);
                for (int tries = 0; ; tries++)
                {
                    long seq = Interlocked.Increment(ref _enqueueSeq);
                    // Example name pattern: yyyyMMddHHmmssfff-000042-SALE.txt. Sorted as text, the
                    // names follow the time and then the counter, which is the order SendQueue
                    // sends them in.
                    string name = DateTime.Now.ToString("yyyyMMddHHmmssfff", Fmt.Inv) + "-" + (seq % 1000000).ToString("D6", Fmt.Inv) + "-" + kind + ".txt";
                    try
                    {
                        // CreateNew never overwrites an existing file, and Flush(true) pushes the
                        // data to disk before the call returns.
                        using (var fs = new FileStream(Path.Combine(QueueDir, name), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            fs.Write(data, 0, data.Length);
                            fs.Flush(true);
                        }
                        // Written: the retry loop ends. On a name clash, up to 20 more names are
                        // tried, and another error leaves the loop through the outer catch.
                        break;
                    }
                    catch (IOException) when (tries < 20 && File.Exists(Path.Combine(QueueDir, name))) { }   // name taken: the next one
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            // The upload starts right away. If one is already running, SendQueue returns at once
            // and the running one picks this file up on its next pass.
            ThreadPool.QueueUserWorkItem(delegate { SendQueue(); });
        }
        public static void PushSale(string tsv) { Enqueue("SALE", tsv); }
        public static void PushCredit(string type, Customer c, decimal amount, int receiptNo, string note, Stamp st)
        {
            if (st == null) st = new Stamp();
            // Any type other than CHARGE goes to the ledger as PAYMENT, while the original type
            // travels in "kind". SentItem.Type reads "kind" first when comparing.
            string ledgerType = type == "CHARGE" ? "CHARGE" : "PAYMENT";
            Enqueue("CREDIT", Form("type", ledgerType, "kind", type, "id", c.Id, "name", c.Name, "phone", c.Phone,
                "amount", Fmt.Money(amount), "receipt", receiptNo.ToString(Fmt.Inv), "note", note ?? "",
                "ev_till", st.Till, "ev_seq", st.Seq > 0 ? st.Seq.ToString(Fmt.Inv) : "", "ev_at", st.At));
        }
        public static void PushPoints(PointsEntry e)
        {
            Stamp st = e.Stamp ?? new Stamp();
            Enqueue("POINTS", Form("time", Fmt.DateTime(e.Time), "type", e.Type, "id", e.CustomerId, "name", e.CustomerName,
                "points", e.Points.ToString(Fmt.Inv), "receipt", e.ReceiptNo.ToString(Fmt.Inv), "note", e.Note ?? "", "by", e.By ?? "",
                "ev_till", st.Till, "ev_seq", st.Seq > 0 ? st.Seq.ToString(Fmt.Inv) : "", "ev_at", st.At));
        }
        public static void PushCustomer(Customer c)
        {
            Enqueue("CUSTOMER", Form("id", c.Id, "name", c.Name, "phone", c.Phone, "note", c.Note ?? "",
                "taxno", c.TaxNo ?? "", "wholesale", c.Wholesale ? "1" : "0"));
        }
        /// <summary>
        /// Holds the files refused MaxRefusals times. They stay there, and SendQueue tries them
        /// again each run.
        /// </summary>
        static string ParkedDir { get { return Path.Combine(QueueDir, "failed"); } }
        /// <summary>
        /// Counts queued and parked files together. An error reading the folders counts as 0.
        /// </summary>
        public static int Pending()
        {
            try
            {
                int n = Directory.Exists(QueueDir) ? Directory.GetFiles(QueueDir, "*.txt").Length : 0;
                if (Directory.Exists(ParkedDir)) n += Directory.GetFiles(ParkedDir, "*.txt").Length;
                return n;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Counts, per queue file path, how often the primary refused it. The counts live in memory
        /// only, so they start over when the program restarts. Names compare without case.
        /// </summary>
        static readonly Dictionary<string, int> _refusals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // null when the primary took the file, else why not
        static string SendOne(string file)
        {
            // Posts one queue file by its kind and returns null when the primary answers
            // "ok":true, or else the reason cut to 160 characters. CREDIT and POINTS get this
            // till's name added. A 4xx other than 401 becomes the reason, while other errors
            // propagate to SendQueue.
            string text = File.ReadAllText(file, Encoding.UTF8);
            int nl = text.IndexOf('\n');
            string kind = nl < 0 ? text : text.Substring(0, nl);
            string body = nl < 0 ? "" : text.Substring(nl + 1);
            string reply;
            string sent = "";
            try
            {
                if (kind == "SALE") reply = Api("POST", "/api/link/sale", sent = Form("till", TillName, "tsv", body));
                else if (kind == "CREDIT") reply = Api("POST", "/api/link/credit", sent = body + "&till=" + Uri.EscapeDataString(TillName));
                else if (kind == "CUSTOMER") reply = Api("POST", "/api/link/customer", sent = body);
                else if (kind == "POINTS") reply = Api("POST", "/api/link/points", sent = body + "&till=" + Uri.EscapeDataString(TillName));
                else reply = "{\"ok\":true}";   // unknown kind: dropped
            }
            catch (Exception ex) when (ex.Message.StartsWith("HTTP 4", StringComparison.Ordinal) && ex.Message != "HTTP 401")
            {
                reply = ex.Message;
                int bytes = Encoding.UTF8.GetByteCount(sent);
                // Example: a 9000-byte form refused with 400 or 413 is reported as too big at 9
                // KB, since (9000 + 1023) / 1024 = 9.
                if (ex.Message == "HTTP 413" || (ex.Message == "HTTP 400" && bytes > 8192))
                    reply = L.T("link_too_big", new object[] { Math.Max(1, (bytes + 1023) / 1024) });
            }
            if (reply.IndexOf("\"ok\":true") < 0) return reply.Length > 160 ? reply.Substring(0, 160) : reply;
            return null;
        }
        // Only one upload runs at a time; files go in name (= arrival) order.
        public static void SendQueue()
        {
            // Only a secondary uploads, and only one upload runs at a time. A second caller
            // returns without waiting.
            if (!IsSecondary || QueueHeld) return;
            if (!Monitor.TryEnter(_sendGate)) return;
            try
            {
                if (!Directory.Exists(QueueDir)) return;
                // Up to 20 passes, each listing the folder again, so files queued during an upload
                // still go out in the same call.
                for (int round = 0; round < 20; round++)
                {
                    string[] files = Directory.GetFiles(QueueDir, "*.txt");
                    if (files.Length == 0) break;
                    // Ordinal sorting keeps the exact name order, which is the order the files
                    // were queued in.
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (string file in files)
                    {
                        string why = SendOne(file);
                        if (why != null)
                        {
                            int n;
                            _refusals.TryGetValue(file, out n);
                            _refusals[file] = ++n;
                            // Below MaxRefusals, a refusal throws and ends this run, so the files
                            // behind it wait and the order holds. The fifth refusal moves the file
                            // to link\failed and the run goes on. A request with no answer throws
                            // from SendOne directly and is not counted.
                            if (n < MaxRefusals) throw new Exception(why);
                            Directory.CreateDirectory(ParkedDir);
                            File.Move(file, Path.Combine(ParkedDir, Path.GetFileName(file)));
                            _refusals.Remove(file);
                            Failed(L.T("link_parked", new object[] { Path.GetFileName(file), why }));
                            Store.Log("till link: " + Path.GetFileName(file) + " refused " + n.ToString() + " times (" + why + ") - set aside in link\\failed, the rest goes on");
                        }
                        else
                        {
                            _refusals.Remove(file);
                            // Journalled before the file is deleted, so the journal records every
                            // item the primary took.
                            JournalSent(file);
                            File.Delete(file);
                            LastOk = DateTime.Now;
                            LastError = "";
                        }
                    }
                }
                // Parked files get one more try on each run. A refusal here leaves the file parked
                // without counting.
                if (Directory.Exists(ParkedDir))
                {
                    string[] parked = Directory.GetFiles(ParkedDir, "*.txt");
                    Array.Sort(parked, StringComparer.Ordinal);
                    foreach (string file in parked)
                    {
                        if (SendOne(file) != null) continue;
                        JournalSent(file);
                        File.Delete(file);
                        Store.Log("till link: " + Path.GetFileName(file) + " (set aside) taken by the primary");
                    }
                }
            }
            catch (Exception ex)
            {
                Failed(ex.Message);
                Store.Log("till link: " + ex.Message);
            }
            finally { Monitor.Exit(_sendGate); }
        }

        // ---------- masters from the primary ----------
        static readonly string[] Masters = { "products.txt", "customers.txt", "suppliers.txt", "credit.tsv", "points.tsv", "lots.tsv" };
        /// <summary>
        /// The last time a pull actually changed a master file.
        /// </summary>
        public static DateTime PulledAt = DateTime.MinValue;

        /// <summary>
        /// A full pull of every master, with all of them reloaded afterwards. Returns false on
        /// failure, and also when not a secondary.
        /// </summary>
        public static bool Sync()
        {
            bool busy;
            return Pull(Masters, true, out busy) != null;
        }
        // the names taken (null on failure; empty and `busy` while another pull runs)
        static List<string> Pull(IList<string> names, bool all, out bool busy)
        {
            // Downloads every named file before writing any, so a failure partway leaves the local
            // files untouched and returns null. Under Store.WriteLock it then writes only the
            // files whose text differs and reloads what is needed. While another pull runs, it
            // returns an empty list with `busy` set.
            busy = false;
            if (!IsSecondary) return null;
            if (!Monitor.TryEnter(_syncGate)) { busy = true; return new List<string>(); }
            try
            {
                var got = new Dictionary<string, string>();
                foreach (string name in names) got[name] = Api("GET", "/api/link/file?name=" + name, null);
                // a ledger with own lines still queued is not overwritten
                bool creditQueued = Queued("CREDIT");
                // Checked after the download, so lines queued during it still protect their
                // ledger.
                bool pointsQueued = Queued("POINTS");
                var taken = new List<string>();
                var changed = new List<string>();
                lock (Store.WriteLock)
                {
                    foreach (KeyValuePair<string, string> kv in got)
                    {
                        if ((kv.Key == "credit.tsv" && creditQueued) || (kv.Key == "points.tsv" && pointsQueued)) continue;
                        taken.Add(kv.Key);
                        string path = Path.Combine(Store.DataDir, kv.Key);
                        string old = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
                        // Compared as whole text, so an unchanged file is never rewritten and its
                        // time stamp does not move.
                        if (old != kv.Value)
                        {
                            Store.WriteAtomic(path, kv.Value);
                            changed.Add(kv.Key);
                        }
                    }
                    // A full pull reloads every master even if none changed. A partial pull
                    // reloads only the changed ones.
                    if (all)
                    {
                        Store.LoadProducts();
                        Store.LoadCustomers();
                        Store.LoadSuppliers();
                        Store.LoadLots();
                    }
                    else
                    {
                        if (changed.Contains("products.txt")) Store.LoadProducts();
                        if (changed.Contains("customers.txt")) Store.LoadCustomers();
                        if (changed.Contains("suppliers.txt")) Store.LoadSuppliers();
                        if (changed.Contains("lots.tsv")) Store.LoadLots();
                    }
                }
                // Products and lots are the files that touch the screens, so only they, or a full
                // pull, trigger the external-change notice.
                if (all || changed.Contains("products.txt") || changed.Contains("lots.tsv")) Store.NotifyExternalChange();
                if (all) LastSync = DateTime.Now;
                LastOk = DateTime.Now;
                LastError = "";
                if (changed.Count > 0) PulledAt = DateTime.Now;
                return taken;
            }
            catch (Exception ex)
            {
                Failed(ex.Message);
                Store.Log("till link sync: " + ex.Message);
                return null;
            }
            finally { Monitor.Exit(_syncGate); }
        }
        /// <summary>
        /// Looks for queue files of this kind by the name ending "-KIND.txt" in the queue folder
        /// itself, not in link\failed.
        /// </summary>
        static bool Queued(string kind)
        {
            try
            {
                if (Directory.Exists(QueueDir) && Directory.GetFiles(QueueDir, "*-" + kind + ".txt").Length != 0) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// The secondary's periodic work on a pool thread: upload, sweep the holds, send a pending
        /// restore report, and pull all masters when the last full pull is 60 s or more old.
        /// </summary>
        public static void Tick()
        {
            if (!IsSecondary) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                SendQueue();
                TillHoldDesk.Sweep();
                SendRestoreReport();
                if ((DateTime.Now - LastSync).TotalSeconds >= 60) Sync();
            });
        }
        public static string Status()
        {
            if (!IsSecondary) return "";
            int pending = Pending();
            // "-" until the primary has answered once.
            string last = LastOk == DateTime.MinValue ? "-" : LastOk.ToString("HH:mm", Fmt.Inv);
            return L.T("link_status", new object[] { last, pending }) + (LastError.Length > 0 ? "  —  " + LastError : "");
        }
        // the link's state for the status pill; level 0 good, 1 busy, 2 down, 3 none
        public static string PillText(out int level)
        {
            // Example for a secondary: primary online and 3 files queued gives level 1 and the
            // queue text. With the primary offline it is level 2. Unpaired with no primary set, it
            // is level 3 with the unpaired text.
            level = 3;
            string mode = Store.Settings.Get("till_mode", "single");
            // A role-change notice leads the text for three minutes.
            string notice = Notice.Length > 0 && (DateTime.Now - NoticeAt).TotalMinutes < 3 ? Notice + " · " : "";
            if (mode == "secondary")
            {
                int pending = Pending();
                if (!Paired && Store.Settings.Get("till_primary", "").Trim().Length == 0) return L.T("pill_unpaired");
                RestorePreview restore = RestoreAlert;
                if (restore != null && restore.Missing > 0) notice = L.T("lr_pill", new object[] { restore.Missing }) + " · " + notice;
                if (PrimaryOnline)
                {
                    // A pending restore alert keeps the pill at "busy" even with nothing queued
                    // and nothing missing.
                    level = pending > 0 || restore != null ? 1 : 0;
                    return notice + (pending > 0 ? L.T("pill_primary_queue", new object[] { pending }) : L.T("pill_primary_on"));
                }
                level = 2;
                return notice + (pending > 0 ? L.T("pill_primary_off_queue", new object[] { pending }) : L.T("pill_primary_off"));
            }
            if (mode == "primary")
            {
                // A primary with no peers shows the no-peer text at level 3. Each peer counts as
                // on within 15 s of its last signed request, and one peer off makes the level 2.
                List<string> peers = PeerNames();
                if (peers.Count == 0) return notice + L.T("pill_no_peer");
                var sb = new StringBuilder(notice);
                level = 0;
                foreach (string name in peers)
                {
                    bool on;
                    lock (Peers)
                    {
                        DateTime seen;
                        on = Peers.TryGetValue(name, out seen) && (DateTime.Now - seen).TotalSeconds < OnlineSeconds;
                    }
                    if (!on) level = 2;
                    if (sb.Length > notice.Length) sb.Append(" · ");
                    sb.Append(on ? L.T("pill_peer_on", new object[] { name }) : L.T("pill_peer_off", new object[] { name }));
                }
                return sb.ToString();
            }
            return "";
        }

        // ---------- change check (fast sync) ----------
        public const int FastDefaultMs = 2000;
        public const int FastMinMs = 1000;
        public const int FastMaxMs = 30000;
        /// <summary>
        /// The longest wait after repeated failed checks.
        /// </summary>
        public const int FastBackoffMaxMs = 30000;
        /// <summary>
        /// The timeout of one version check, so a dead primary holds the fast loop for about 3 s.
        /// </summary>
        public const int FastCheckTimeoutMs = 3000;
        public const int VersionRestMinutes = 10;       // an older primary without the check is asked again after this
        /// <summary>
        /// Counts the version checks answered, for diagnostics.
        /// </summary>
        public static long FastChecks;
        /// <summary>
        /// Counts the checks that led to a pull that was not skipped as busy.
        /// </summary>
        public static long FastPulls;
        static Thread _fast;
        /// <summary>
        /// The primary's version counter. It rises each time VersionJson sees a master's state
        /// change, and it starts over at 0 with the process.
        /// </summary>
        static long _ver;
        /// <summary>
        /// Random per run of the program. A secondary that sees it change forgets its versions,
        /// because the counter has started over.
        /// </summary>
        public static readonly string BootId = Guid.NewGuid().ToString("N").Substring(0, 12);
        static readonly object _verGate = new object();
        /// <summary>
        /// The primary's last state string seen per master.
        /// </summary>
        static readonly Dictionary<string, string> _verSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The value of _ver at which each master last changed. This is what the secondaries
        /// compare.
        /// </summary>
        static readonly Dictionary<string, long> _verOf = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This program's own writes of each master, counted by NoteWrite.
        /// </summary>
        static readonly Dictionary<string, long> _writes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        public static DateTime LastVersionOk = DateTime.MinValue;
        /// <summary>
        /// Set after a 404 from the version route. Until then FastLoop does not ask, and Tick's
        /// full pulls carry the sync alone.
        /// </summary>
        public static DateTime VersionRestUntil = DateTime.MinValue;
        /// <summary>
        /// Wakes FastLoop before its wait ends. StartFast also locks on it, so two starters never
        /// make two threads.
        /// </summary>
        static readonly AutoResetEvent _fastWake = new AutoResetEvent(false);
        /// <summary>
        /// The primary's boot id that _seenVer belongs to.
        /// </summary>
        static string _seenBoot = "";
        /// <summary>
        /// The version of each master that this secondary last pulled.
        /// </summary>
        static readonly Dictionary<string, string> _seenVer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // counts this program's own writes of a master, so two writes within the
        // file time's resolution still make a new version
        public static void NoteWrite(string path)
        {
            // Only the six master names directly in the data folder count. Example: two writes of
            // products.txt with the same length inside one file-time tick leave size and time
            // equal, but the count goes from 1 to 2, so VersionJson still reports a change.
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                string name = Path.GetFileName(path);
                if (Array.IndexOf(Masters, name) < 0) return;
                string dir = (Path.GetDirectoryName(Path.GetFullPath(path)) ?? "").TrimEnd('\\', '/');
                if (!string.Equals(dir, Path.GetFullPath(Store.DataDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
                lock (_verGate)
                {
                    long n;
                    _writes.TryGetValue(name, out n);
                    _writes[name] = n + 1;
                }
            }
            catch { }
        }
        /// <summary>
        /// The primary's answer to the version route. Each master's state is "length:ticks:writes",
        /// or "-" or "?" in place of length and ticks when the file is missing or unreadable. A
        /// state that differs from the last one seen gets the next _ver. Example: the first call
        /// numbers the six files 1..6, and if only products.txt then changes, it gets 7.
        /// </summary>
        public static string VersionJson()
        {
            var sb = new StringBuilder(256);
            lock (_verGate)
            {
                foreach (string name in Masters)
                {
                    string state = "-";
                    try
                    {
                        var info = new FileInfo(Path.Combine(Store.DataDir, name));
                        if (info.Exists) state = info.Length.ToString(Fmt.Inv) + ":" + info.LastWriteTimeUtc.Ticks.ToString(Fmt.Inv);
                    }
                    catch (Exception) { state = "?"; }
                    long writes;
                    _writes.TryGetValue(name, out writes);
                    state = state + ":" + writes.ToString(Fmt.Inv);
                    string seen;
                    if (!_verSeen.TryGetValue(name, out seen) || seen != state)
                    {
                        _verSeen[name] = state;
                        _verOf[name] = ++_ver;
                    }
                }
                sb.Append("{\"ok\":true,\"boot\":").Append(Dashboard.Q(BootId)).Append(",\"v\":\"").Append(_ver.ToString(Fmt.Inv)).Append("\",\"files\":{");
                bool first = true;
                foreach (string name in Masters)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Present for every name, since the loop above numbers each file the first
                    // time it is seen.
                    sb.Append(Dashboard.Q(name)).Append(":\"").Append(_verOf[name].ToString(Fmt.Inv)).Append('"');
                }
                sb.Append('}');
            }
            // Adds the last restore's id and backup time, if any. This is how secondaries notice a
            // restore.
            sb.Append(RestoreVersionFields());
            return sb.Append('}').ToString();
        }
        public static int FastMs
        {
            get
            {
                // Example: 500 becomes 1000, 60000 becomes 30000 and -1 stays off.
                int ms = Store.Settings != null ? Store.Settings.GetInt("till_fast_ms", FastDefaultMs) : FastDefaultMs;
                if (ms <= 0) return 0;   // switched off
                return Math.Max(FastMinMs, Math.Min(FastMaxMs, ms));
            }
        }
        public static void StartFast()
        {
            lock (_fastWake)
            {
                // A running loop is only woken, so a repeated start makes it check at once rather
                // than adding a thread.
                if (_fast != null && _fast.IsAlive) { _fastWake.Set(); return; }
                _fast = new Thread(FastLoop);
                _fast.IsBackground = true;
                _fast.Name = BrandPack.Name + " till fast sync";
                _fast.Start();
            }
        }
        public static void WakeFast() { _fastWake.Set(); }
        /// <summary>
        /// Runs forever on a background thread. It checks only on a secondary that has a primary
        /// set, the check switched on and no rest after a 404, and otherwise looks again each
        /// second. After a failure it backs off: with 2000 ms the waits are 4000, 8000, 16000 and
        /// then 30000 ms. A success goes back to the set interval.
        /// </summary>
        static void FastLoop()
        {
            int backoff = 0;
            DateTime failedAt = DateTime.MinValue;
            while (true)
            {
                int wait = FastMinMs;
                try
                {
                    int ms = FastMs;
                    if (IsSecondary && ms > 0 && DateTime.Now >= VersionRestUntil && Store.Settings.Get("till_primary", "").Trim().Length > 0)
                    {
                        if (FastStep())
                        {
                            backoff = 0;
                            wait = ms;
                        }
                        else
                        {
                            backoff = backoff == 0 ? Math.Max(4000, ms * 2) : Math.Min(FastBackoffMaxMs, backoff * 2);
                            failedAt = DateTime.Now;
                            wait = backoff;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Store.Log("till fast sync: " + ex.Message);
                    // An unexpected error waits five seconds instead of ending the loop.
                    wait = 5000;
                }
                DateTime until = DateTime.Now.AddMilliseconds(wait);
                while (DateTime.Now < until)
                {
                    // Waits in slices of at most 250 ms, so WakeFast or a success by another path
                    // ends the wait early.
                    int slice = (int)Math.Min(250, Math.Max(1, (until - DateTime.Now).TotalMilliseconds));
                    if (_fastWake.WaitOne(slice)) break;
                    // another path reached the primary: no more backing off
                    if (backoff > 0 && LastOk > failedAt)
                    {
                        // Another caller reached the primary after this loop's failure, so the
                        // next check runs at once without backing off.
                        backoff = 0;
                        break;
                    }
                }
            }
        }
        // asks the primary which masters changed and pulls only those
        public static bool FastStep()
        {
            // Returns false only when the primary could not be reached or gave a bad answer, which
            // makes FastLoop back off. Not a secondary, an older primary and a pull already
            // running all count as fine.
            if (!IsSecondary) return true;
            // Own lines go out first, because Pull skips a ledger while lines of its kind are
            // still queued.
            if (Pending() > 0) SendQueue();
            string reply;
            try
            {
                _timeoutMs = FastCheckTimeoutMs;
                reply = Api("GET", "/api/link/version", null);
            }
            catch (Exception ex)
            {
                // An older primary without this route rests the check for ten minutes, and it is
                // not counted as a link failure.
                if (ex.Message == "HTTP 404")
                {
                    VersionRestUntil = DateTime.Now.AddMinutes(VersionRestMinutes);
                    Store.Log("till fast sync: the primary has no change check (an older version) - the 20 s / 60 s cycle only, asked again in " + VersionRestMinutes.ToString() + " min");
                    return true;
                }
                Failed(ex.Message);
                return false;
            }
            finally { _timeoutMs = 0; }
            Interlocked.Increment(ref FastChecks);
            var obj = MiniJson.Parse(reply) as Dictionary<string, object>;
            var files = obj != null && obj.ContainsKey("files") ? obj["files"] as Dictionary<string, object> : null;
            if (files == null)
            {
                Failed("bad reply: " + (reply.Length > 80 ? reply.Substring(0, 80) : reply));
                return false;
            }
            LastOk = DateTime.Now;
            LastError = "";
            LastVersionOk = DateTime.Now;
            // A restore id the secondary has not handled yet starts its check in the background.
            RestoreSighted(MiniJson.Str(obj, "restore"));
            string boot = MiniJson.Str(obj, "boot");
            var changed = new List<string>();
            lock (_seenVer)
            {
                // a restarted primary counts anew
                if (boot != _seenBoot)
                {
                    // Versions from the primary's previous run mean nothing now, so every master
                    // counts as changed once.
                    _seenVer.Clear();
                    _seenBoot = boot;
                }
                foreach (string name in Masters)
                {
                    string v = MiniJson.Str(files, name);
                    string seen;
                    // Example: products.txt was pulled at 7 and the primary now says 8, so it is
                    // pulled again. A name missing from the reply, or never pulled, also counts as
                    // changed.
                    if (v.Length == 0 || !_seenVer.TryGetValue(name, out seen) || seen != v) changed.Add(name);
                }
            }
            if (changed.Count == 0) return true;
            bool busy;
            List<string> pulled = Pull(changed, false, out busy);
            if (pulled == null) return false;
            // Another pull is running: nothing is recorded, so the same files come up again on the
            // next check.
            if (busy) return true;
            Interlocked.Increment(ref FastPulls);
            lock (_seenVer)
            {
                // Versions are recorded only if the primary has not restarted meanwhile, and only
                // for files actually taken. A ledger skipped for queued lines stays "changed" and
                // is asked about again.
                if (boot == _seenBoot)
                {
                    foreach (string name in pulled)
                    {
                        string v = MiniJson.Str(files, name);
                        if (v.Length > 0) _seenVer[name] = v;
                    }
                }
            }
            return true;
        }

        // ---------- credit and points approvals ----------
        public const int HoldTimeoutMs = 3000;
        internal static bool HoldRoutesOff;      // tests: an older primary without these routes
        internal static bool LoseHoldAnswer;     // tests: the answer is lost on the way back
        /// <summary>
        /// One lock object per approval id. Each is removed when its last user leaves, so the
        /// dictionary holds only ids in use.
        /// </summary>
        static readonly Dictionary<string, AskGate> _askGates = new Dictionary<string, AskGate>(StringComparer.Ordinal);

        // primary side; null when the path is not one of these routes
        public static string HoldRoute(string path, Func<string, string> form, string tillId)
        {
            // Serves the three approval routes on the primary. The verified signer's name wins
            // over the "till" form field. An amount that does not parse counts as 0, and only the
            // credit route reads "go".
            if (path != "/api/link/credit/hold" && path != "/api/link/points/hold" && path != "/api/link/hold/release") return null;
            if (HoldRoutesOff) return null;
            if (!IsPrimary) return "{\"ok\":false,\"error\":\"not primary\"}";
            string id = form("id");
            if (path == "/api/link/hold/release")
            {
                string result = Store.ReleaseHold(id, !string.IsNullOrEmpty(tillId) ? tillId : form("till"));
                return "{\"ok\":true,\"released\":" + (result == "released" ? "true" : "false") + ",\"result\":" + Dashboard.Q(result) + "}";
            }
            long amount;
            long.TryParse(form("amount"), NumberStyles.Integer, Fmt.Inv, out amount);
            string till = !string.IsNullOrEmpty(tillId) ? tillId : form("till");
            return (path == "/api/link/credit/hold"
                ? Store.AskCreditHold(id, form("customer"), form("name"), amount, till, form("by"), form("go") == "1")
                : Store.AskPointsHold(id, form("customer"), form("name"), amount, till, form("by"))).ToJson();
        }
        // one ask or release at a time per approval id
        static AskGate EnterAskGate(string id)
        {
            // The user count is raised under the dictionary lock before waiting on the gate. A
            // leaving user therefore never removes a gate that another thread is about to enter.
            AskGate gate;
            lock (_askGates)
            {
                if (!_askGates.TryGetValue(id ?? "", out gate))
                {
                    gate = new AskGate();
                    _askGates[id ?? ""] = gate;
                }
                gate.Users++;
            }
            Monitor.Enter(gate);
            return gate;
        }
        /// <summary>
        /// The user count falls under the same dictionary lock, and the last user out removes the
        /// gate.
        /// </summary>
        static void ExitAskGate(string id, AskGate gate)
        {
            Monitor.Exit(gate);
            lock (_askGates)
            {
                if (--gate.Users == 0) _askGates.Remove(id ?? "");
            }
        }
        /// <summary>
        /// Asks the primary for a credit or points approval, one request at a time per id. A valid
        /// id is written to AskedBook before the request goes out. When the answer is not
        /// "allowed", the id is dropped, and it is acknowledged unless the verdict is "down". An id
        /// left dropped but unacknowledged is what ReleaseHold acts on later.
        /// </summary>
        public static HoldReply AskHold(string kind, string id, Customer c, long amount, bool goOn, string by)
        {
            bool valid = LinkHoldBook.ValidId(id);
            AskGate gate = EnterAskGate(id);
            try
            {
                if (valid) Store.AskedBook.Ask(id, kind, amount, DateTime.UtcNow);
                HoldReply reply = AskHoldOnce(kind, id, c, amount, goOn, by);
                if (valid && !reply.Allowed)
                {
                    Store.AskedBook.Drop(id);
                    if (reply.Verdict != "down") Store.AskedBook.Ack(id);
                }
                return reply;
            }
            finally { ExitAskGate(id, gate); }
        }
        /// <summary>
        /// Posts one approval request with a three-second timeout. An answer that cannot be parsed,
        /// or no answer at all, gives a Failed reply carrying the reason. A 404 from an older
        /// primary does not mark the link down.
        /// </summary>
        static HoldReply AskHoldOnce(string kind, string id, Customer c, long amount, bool goOn, string by)
        {
            string path = kind == "credit" ? "/api/link/credit/hold" : "/api/link/points/hold";
            try
            {
                _timeoutMs = HoldTimeoutMs;
                string reply = Api("POST", path, Form("id", id, "customer", c != null ? c.Id : "", "name", c != null ? c.Name : "",
                    "amount", amount.ToString(Fmt.Inv), "by", by ?? "", "go", goOn ? "1" : "0", "till", TillName));
                if (LoseHoldAnswer) throw new Exception("test: the answer was lost on the way back");
                HoldReply parsed = HoldReply.Parse(reply);
                if (parsed == null)
                {
                    string shown = reply.Length > 80 ? reply.Substring(0, 80) : reply;
                    Store.Log("till link: " + kind + " hold " + id + " - the main till answered " + shown);
                    return HoldReply.Failed(kind, id, amount, shown);
                }
                LastOk = DateTime.Now;
                LastError = "";
                return parsed;
            }
            catch (Exception ex)
            {
                if (ex.Message != "HTTP 404") Failed(ex.Message);
                Store.Log("till link: " + kind + " hold " + id + " not answered by the main till (" + ex.Message + ")");
                return HoldReply.Failed(kind, id, amount, ex.Message);
            }
            finally { _timeoutMs = 0; }
        }
        /// <summary>
        /// Gives up an approval on the primary when it was dropped here, and returns true when
        /// there is nothing more to do. If this till has the receipt, the id is done locally
        /// without asking. A refused or unreached primary returns false, so the release is tried
        /// again later. A 404 counts as done, since an older primary holds nothing to release.
        /// </summary>
        public static bool ReleaseHold(string id)
        {
            AskGate gate = EnterAskGate(id);
            try
            {
                if (Store.AskedBook.StateOf(id) != "drop") return true;
                if (TillHoldDesk.ReceiptOnFile(id))
                {
                    Store.AskedBook.Done(id);
                    return true;
                }
                try
                {
                    _timeoutMs = HoldTimeoutMs;
                    string reply = Api("POST", "/api/link/hold/release", Form("id", id, "till", TillName));
                    if (reply.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                    {
                        Store.Log("till link: hold " + id + " - the main till answered " + (reply.Length > 80 ? reply.Substring(0, 80) : reply));
                        return false;
                    }
                    Store.AskedBook.Ack(id);
                    Store.Log("till link: hold " + id + " given up on the main till ("
                        + (reply.IndexOf("\"released\":true", StringComparison.Ordinal) >= 0 ? "released"
                            : reply.IndexOf("receipt", StringComparison.Ordinal) >= 0 ? "it has the receipt" : "nothing open there") + ")");
                    return true;
                }
                catch (Exception ex)
                {
                    if (ex.Message == "HTTP 404")
                    {
                        Store.AskedBook.Ack(id);
                        return true;
                    }
                    Store.Log("till link: hold " + id + " not given up yet (" + ex.Message + ") - it keeps counting on the main till; tried again when it answers");
                    return false;
                }
                finally { _timeoutMs = 0; }
            }
            finally { ExitAskGate(id, gate); }
        }

        // ---------- restore of the main till ----------
        public const string RestoresFile = "link-restores.tsv";
        /// <summary>
        /// The secondary's journal of what the primary took, one file per month as "yyyy-MM.txt".
        /// </summary>
        public const string SentDir = "link-sent";
        public const string ReportsDir = "link-restore-reports";
        public const int RestoreDefaultDays = 31;
        /// <summary>
        /// Each till's report on a restore, one line each: id, till, result, time and detail.
        /// </summary>
        public const string RestoreDoneFile = "link-restore-done.tsv";
        public const string JournalSinceFile = "since.txt";
        /// <summary>
        /// The last unclean restore check on this secondary, for the pill. Volatile, because a pool
        /// thread sets it.
        /// </summary>
        public static volatile RestorePreview RestoreAlert;
        /// <summary>
        /// A report not yet taken by the primary, kept as "id\tresult\tdetail" so it survives a
        /// restart.
        /// </summary>
        internal const string RestoreReportKey = "link_restore_report";
        internal static DateTime RestoreTimeOverride = DateTime.MinValue;   // tests
        internal static int SendAgainStopAfter = -1;                        // tests
        static readonly object _doneGate = new object();
        static readonly object _restoreGate = new object();
        /// <summary>
        /// The file stamp that _restoreLast was read under. While path, length and write time stay
        /// the same, LastRestore skips reading the file.
        /// </summary>
        static string _restoreStamp = "";
        static string[] _restoreLast = { "", "", "", "" };
        /// <summary>
        /// The restore id whose check this run already started, so FastStep starts one check per
        /// id.
        /// </summary>
        static string _restoreAuto = "";
        static readonly object _reportGate = new object();

        public static void NoteRestore(DateTime backupTime) { NoteRestore(backupTime, true, ""); }
        /// <summary>
        /// Records a restore on the primary and prepares for the secondaries' checks. Only a
        /// primary does this. The line is appended to RestoresFile, which the version answer then
        /// reports, and AfterRestore re-arms approvals, pauses credit and points while peers exist,
        /// and writes the report.
        /// </summary>
        public static void NoteRestore(DateTime backupTime, bool products, string salesAside)
        {
            try
            {
                if (!IsPrimary) return;
                if (RestoreTimeOverride > DateTime.MinValue) backupTime = RestoreTimeOverride;
                string id = Guid.NewGuid().ToString("N").Substring(0, 12);
                string line = id + "\t" + Fmt.DateTime(DateTime.Now) + "\t" + (backupTime == DateTime.MinValue ? "" : Fmt.DateTime(backupTime))
                    + "\t" + (products ? "products" : "") + "\r\n";
                DurableFiles.Append(Path.Combine(Store.DataDir, RestoresFile), line);
                Store.Log("till link: restore " + id + " noted (backup of " + (backupTime == DateTime.MinValue ? "unknown date" : Fmt.DateTime(backupTime))
                    + (products ? ", products too" : ", the stock kept") + ") - each second till will offer a manager to send what this till lacks");
                AfterRestore(id, backupTime, products, salesAside);
            }
            catch (Exception ex) { Store.Log(ex); }
        }
        static void AfterRestore(string id, DateTime backupTime, bool products, string salesAside)
        {
            // approvals whose ledger line survived the restore stay settled
            var booked = new HashSet<string>(StringComparer.Ordinal);
            // Builds keys such as "credit|T2|2000017" for credit charges and points redemptions
            // whose stamped ledger line survived the restore.
            foreach (CreditEntry e in Store.LoadCredit())
                if (e.Type == "CHARGE" && e.Stamp != null && e.Stamp.IsSet)
                    booked.Add("credit|" + e.Stamp.Till + "|" + e.ReceiptNo.ToString(Fmt.Inv));
            foreach (PointsEntry e in Store.LoadPoints())
                if (e.Type == "REDEEM" && e.Stamp != null && e.Stamp.IsSet)
                    booked.Add("points|" + e.Stamp.Till + "|" + e.ReceiptNo.ToString(Fmt.Inv));
            // Rearm checks each approval against those keys. Those without a surviving ledger line
            // count again and are listed in the report.
            List<LinkHold> rearmed = Store.HoldBook.Rearm((kind, till, receipt) => booked.Contains(kind + "|" + till + "|" + receipt.ToString(Fmt.Inv)), Store.HoldNow);
            List<string> peers = PeerNames();
            // With no peers there is nobody to reconcile, so credit and points are not paused.
            if (peers.Count > 0) Store.HoldBook.Freeze(id, Store.HoldNow);
            List<Sale> own = OwnAfterBackup(salesAside, backupTime);
            Store.Log("till link: restore " + id + ": " + rearmed.Count.ToString() + " settled credit / points approval(s) count again (their ledger lines are not in the backup)"
                + (peers.Count > 0 ? "; new credit sales and points payments wait until " + peers.Count.ToString() + " till(s) have reconciled" : "")
                + (own.Count > 0 ? "; " + own.Count.ToString() + " receipt(s) of this till after the backup are not in it (kept in " + Path.GetFileName(salesAside) + ")" : ""));
            try
            {
                string dir = Path.Combine(Store.DataDir, ReportsDir);
                Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                sb.Append("main till restore\t").Append(id).Append("\r\n");
                sb.Append("at\t").Append(Fmt.DateTime(DateTime.Now)).Append("\r\n");
                // Example: a backup five and a half days old shows "(5 days old)", since the days
                // are cut, not rounded.
                sb.Append("backup\t").Append(backupTime > DateTime.MinValue
                    ? Fmt.DateTime(backupTime) + " (" + ((int)(DateTime.Now - backupTime).TotalDays).ToString(Fmt.Inv) + " days old)"
                    : "unknown date").Append("\r\n");
                sb.Append("products restored\t").Append(products
                    ? "yes: a receipt sent again moves the stock again"
                    : "no: the stock was kept, a receipt sent again does not move it").Append("\r\n");
                sb.Append("tills to reconcile\t").Append(peers.Count > 0
                    ? string.Join(", ", peers.ToArray()) + " (credit and points paused until each reports clean, or a manager resumes them)"
                    : "none").Append("\r\n");
                sb.Append("approvals counting again\t").Append(rearmed.Count.ToString(Fmt.Inv)).Append("\r\n");
                foreach (LinkHold h in rearmed)
                {
                    sb.Append("  ").Append(h.Kind).Append('\t').Append(h.Id).Append("\treceipt ").Append(h.Receipt.ToString(Fmt.Inv))
                        .Append("\tcustomer ").Append(h.Customer).Append('\t')
                        .Append(h.Kind == "credit" ? Money.FromMinor(h.Amount).ToString("0.00", Fmt.Inv) : h.Amount.ToString(Fmt.Inv))
                        .Append("\tfrom ").Append(h.From)
                        .Append(h.StampTill == Events.TillId
                            ? "\tTHIS TILL'S OWN receipt: lost by the restore, re-enter it or release the approval (a manager)"
                            : "\twaits for that till to send it again").Append("\r\n");
                }
                sb.Append("receipts of this till after the backup, not in it\t").Append(own.Count.ToString(Fmt.Inv))
                    .Append(own.Count > 0 ? " (kept in " + salesAside + "; never replayed by themselves)" : "").Append("\r\n");
                decimal total = 0m;
                foreach (Sale s in own)
                {
                    total += s.Total;
                    sb.Append("  ").Append(s.Kind).Append('\t').Append(s.DisplayNo).Append('\t').Append(Fmt.DateTime(s.Time)).Append('\t')
                        .Append(s.Total.ToString("0.00", Fmt.Inv)).Append('\t').Append(s.Tender)
                        .Append(Fmt.IsBlank(s.CustomerId) ? "" : "\tcustomer " + s.CustomerName).Append("\r\n");
                }
                if (own.Count > 0) sb.Append("  total\t").Append(total.ToString("0.00", Fmt.Inv)).Append("\r\n");
                sb.Append("\r\nThis report does not say that everything was restored: the second tills each check and report; this till's own receipts above need a manager.\r\n");
                // One report file per restore, named by its id.
                DurableFiles.Write(Path.Combine(dir, "main-" + id + ".txt"), new UTF8Encoding(false).GetBytes(sb.ToString()));
            }
            catch (Exception ex) { Store.Log(ex); }
        }
        // this till's own receipts set aside by the restore that the restored data lacks
        static List<Sale> OwnAfterBackup(string aside, DateTime backupTime)
        {
            // Reads the sales files set aside by the restore, only those named yyyy-MM-dd and not
            // before the backup day. It keeps this till's own stamped sales after the backup time
            // that match no sale now on file for their day, and returns them oldest first. Any
            // error is logged and yields what was found so far.
            var own = new List<Sale>();
            try
            {
                if (string.IsNullOrEmpty(aside) || !Directory.Exists(aside)) return own;
                var sales = new List<Sale>();
                var byNo = new Dictionary<string, Sale>();
                foreach (string file in Directory.GetFiles(aside, "*.tsv", SearchOption.AllDirectories))
                {
                    DateTime day;
                    if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", Fmt.Inv, DateTimeStyles.None, out day)) continue;
                    if (backupTime > DateTime.MinValue && day < backupTime.Date) continue;
                    foreach (string line in DurableFiles.ReadAllLinesShared(file)) Tsv.ParseSaleRow(line, byNo, sales);
                }
                string me = Events.TillId;
                foreach (Sale s in sales)
                {
                    if (backupTime > DateTime.MinValue && s.Time < backupTime) continue;
                    if (s.Stamp == null || !s.Stamp.IsSet || s.Stamp.Till != me) continue;
                    bool there = false;
                    // The day's sales are loaded again for each candidate sale.
                    foreach (Sale r in Store.LoadSales(s.Time.Date, s.Time.Date))
                    {
                        if (LinkNumbers.SameSale(r, s))
                        {
                            there = true;
                            break;
                        }
                    }
                    if (!there) own.Add(s);
                }
                own.Sort((x, y) => x.Time.CompareTo(y.Time));
            }
            catch (Exception ex) { Store.Log(ex); }
            return own;
        }
        // primary side: a till reports how its reconciliation went
        public static string RestoreDone(string id, string till, string result, string detail)
        {
            // Stores one till's result on the primary. The fields lose tabs and line breaks, so
            // each report stays one line of the file. Under _doneGate, if the frozen restore is
            // this one and every peer's last result is "clean", credit and points go on again.
            if (!IsPrimary) return "{\"ok\":false,\"error\":\"not primary\"}";
            string line = (NoTabs(id) + "\t" + NoTabs(till) + "\t" + NoTabs(result) + "\t" + Fmt.DateTime(DateTime.Now) + "\t" + NoTabs(detail))
                .Replace("\r", " ").Replace("\n", " ");
            bool thawed = false;
            lock (_doneGate)
            {
                DurableFiles.Append(Path.Combine(Store.DataDir, RestoreDoneFile), line + "\r\n");
                Store.Log("till link: till " + till + " reconciled restore " + id + ": " + result + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
                if (Store.HoldBook.Frozen == id && AllClean(id))
                {
                    thawed = Store.HoldBook.Thaw(id, "all tills", "every paired till reported its reconciliation clean", Store.HoldNow);
                    if (thawed) Store.Log("till link: restore " + id + " - every till reconciled clean: credit sales and points payments go on again");
                }
            }
            return "{\"ok\":true,\"thawed\":" + (thawed ? "true" : "false") + "}";
        }
        static string NoTabs(string v) { return (v ?? "").Replace('\t', ' '); }
        // till -> result of its last report for this restore
        public static Dictionary<string, string> RestoreResults(string id)
        {
            // Reads the file in order, so a till's later report for the same restore replaces its
            // earlier one.
            var results = new Dictionary<string, string>(StringComparer.Ordinal);
            string path = Path.Combine(Store.DataDir, RestoreDoneFile);
            if (!File.Exists(path)) return results;
            foreach (string line in DurableFiles.ReadAllLinesShared(path))
            {
                string[] p = line.Split('\t');
                if (p.Length >= 3 && p[0] == id) results[p[1]] = p[2];
            }
            return results;
        }
        /// <summary>
        /// Every paired till's latest result must be "clean". Example: peers a and b, with a clean
        /// and b missing, gives false. No peers at all gives true.
        /// </summary>
        static bool AllClean(string id)
        {
            Dictionary<string, string> results = RestoreResults(id);
            List<string> peers = PeerNames();
            if (peers.Count == 0) return true;
            foreach (string peer in peers)
            {
                string result;
                if (!results.TryGetValue(peer, out result) || result != "clean") return false;
            }
            return true;
        }
        /// <summary>
        /// A manager lifts the pause before every till has reported clean. The manager's name and
        /// the reason go into the hold book and the log.
        /// </summary>
        public static bool ResumeAfterRestore(string reason)
        {
            string id = Store.HoldBook.Frozen;
            if (id.Length == 0) return false;
            bool thawed = Store.HoldBook.Thaw(id, Session.Name, reason, Store.HoldNow);
            if (thawed) Store.Log("till link: restore " + id + " - credit sales and points payments resumed by manager " + Session.Name + " (" + reason + ") before every till reconciled");
            return thawed;
        }
        // id, noted at, backup time, "products" or "" of the last restore; empty strings when none
        public static string[] LastRestore()
        {
            // Takes the last line with an id and at least three fields. A line without the fourth
            // field counts as "products". The result is cached until the file's length or write
            // time changes.
            string[] none = { "", "", "", "" };
            try
            {
                string path = Path.Combine(Store.DataDir, RestoresFile);
                var info = new FileInfo(path);
                if (!info.Exists) return none;
                string stamp = path + "|" + info.Length.ToString(Fmt.Inv) + "|" + info.LastWriteTimeUtc.Ticks.ToString(Fmt.Inv);
                lock (_restoreGate)
                {
                    if (stamp == _restoreStamp) return _restoreLast;
                }
                string[] lines = DurableFiles.ReadAllLinesShared(path);
                string[] last = none;
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    string[] p = lines[i].Split('\t');
                    if (p.Length >= 3 && p[0].Trim().Length > 0)
                    {
                        last = new string[] { p[0].Trim(), p[1].Trim(), p[2].Trim(), p.Length > 3 ? p[3].Trim() : "products" };
                        break;
                    }
                }
                lock (_restoreGate)
                {
                    _restoreStamp = stamp;
                    _restoreLast = last;
                }
                return last;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                return none;
            }
        }
        /// <summary>
        /// An unknown id, a missing file or a line without the fourth field counts as "products
        /// restored".
        /// </summary>
        public static bool RestoreMovesStock(string id)
        {
            try
            {
                string path = Path.Combine(Store.DataDir, RestoresFile);
                if (string.IsNullOrEmpty(id) || !File.Exists(path)) return true;
                foreach (string line in DurableFiles.ReadAllLinesShared(path))
                {
                    string[] p = line.Split('\t');
                    if (p.Length >= 3 && p[0].Trim() == id) return p.Length < 4 || p[3].Trim() == "products";
                }
            }
            catch (Exception ex) { Store.Log(ex); }
            return true;
        }
        /// <summary>
        /// Empty when no restore was ever noted, so the version answer then carries no restore
        /// fields.
        /// </summary>
        internal static string RestoreVersionFields()
        {
            string[] last = LastRestore();
            if (last[0].Length == 0) return "";
            var sb = new StringBuilder(",\"restore\":");
            JsonText.WriteString(sb, last[0]);
            sb.Append(",\"restore_backup\":");
            JsonText.WriteString(sb, last[2]);
            return sb.ToString();
        }
        // primary side; null when the path is not one of these routes
        public static string RestoreRoute(string path, Dictionary<string, string> args)
        {
            // Serves the last restore and the lines lists on the primary. Customers come as
            // "id|name". Credit and points lines come only for the given till's stamp, from the
            // given date on, in LineKey form. An unknown kind answers "kind".
            if (path != "/api/link/restore" && path != "/api/link/lines") return null;
            if (!IsPrimary) return "{\"ok\":false,\"error\":\"not primary\"}";
            var sb = new StringBuilder();
            if (path == "/api/link/restore")
            {
                string[] last = LastRestore();
                sb.Append("{\"ok\":true,\"id\":");
                JsonText.WriteString(sb, last[0]);
                sb.Append(",\"at\":");
                JsonText.WriteString(sb, last[1]);
                sb.Append(",\"backup\":");
                JsonText.WriteString(sb, last[2]);
                return sb.Append('}').ToString();
            }
            string kind = Arg(args, "kind");
            string till = Arg(args, "till");
            DateTime from = Fmt.ParseDate(Arg(args, "from"));
            sb.Append("{\"ok\":true,\"kind\":");
            JsonText.WriteString(sb, kind);
            sb.Append(",\"lines\":[");
            bool first = true;
            if (kind == "customers")
            {
                foreach (Customer c in Store.Customers)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    JsonText.WriteString(sb, (c.Id ?? "").Replace('|', ' ') + "|" + c.Name);
                }
            }
            else if (kind == "credit")
            {
                foreach (CreditEntry e in Store.LoadCredit())
                {
                    if (e.Stamp == null || e.Stamp.Till != till) continue;
                    if (from > DateTime.MinValue && e.Time.Date < from.Date) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    JsonText.WriteString(sb, LineKey(e.Stamp.Seq, e.Type, e.ReceiptNo, e.CustomerId, Money.ToMinor(e.Amount)));
                }
            }
            else if (kind == "points")
            {
                foreach (PointsEntry e in Store.LoadPoints())
                {
                    if (e.Stamp == null || e.Stamp.Till != till) continue;
                    if (from > DateTime.MinValue && e.Time.Date < from.Date) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    JsonText.WriteString(sb, LineKey(e.Stamp.Seq, e.Type, e.ReceiptNo, e.CustomerId, e.Points));
                }
            }
            else return "{\"ok\":false,\"error\":\"kind\"}";
            return sb.Append("]}").ToString();
        }
        /// <summary>
        /// A missing key and a null value both give an empty, trimmed text.
        /// </summary>
        static string Arg(Dictionary<string, string> args, string key)
        {
            string v;
            if (args == null || !args.TryGetValue(key, out v)) return "";
            return (v ?? "").Trim();
        }
        /// <summary>
        /// Example: sequence 12, CHARGE, receipt 2000017, customer C5 and 1500 minor units give
        /// "12|CHARGE|2000017|C5|1500". A '|' in the customer id becomes a space, so OnMain can
        /// split on '|' and read fields 0, 1, 2 and 4.
        /// </summary>
        static string LineKey(long seq, string type, int receipt, string customer, long amount)
        {
            return seq.ToString(Fmt.Inv) + "|" + type + "|" + receipt.ToString(Fmt.Inv) + "|" + (customer ?? "").Replace('|', ' ') + "|" + amount.ToString(Fmt.Inv);
        }

        // ---------- the journal of what the primary took ----------
        static void JournalSent(string queueFile)
        {
            // Records an item the primary took in link-sent\yyyy-MM.txt as name, kind, body and
            // delivery time. Only SALE, CREDIT, POINTS and CUSTOMER files are journalled. A
            // journal failure is only logged, so the upload still counts.
            try
            {
                string name = Path.GetFileName(queueFile);
                bool sale = name.EndsWith("-SALE.txt", StringComparison.Ordinal);
                if (!sale && !name.EndsWith("-CREDIT.txt", StringComparison.Ordinal) && !name.EndsWith("-POINTS.txt", StringComparison.Ordinal)
                    && !name.EndsWith("-CUSTOMER.txt", StringComparison.Ordinal)) return;
                EnsureJournalSince();
                string text = File.ReadAllText(queueFile, Encoding.UTF8);
                int nl = text.IndexOf('\n');
                if (nl < 0) return;
                string kind = text.Substring(0, nl).Trim();
                // Line breaks are removed, so each journal entry stays a single line.
                string body = text.Substring(nl + 1).Replace("\r", "").Replace("\n", "");
                if (sale)
                {
                    if (kind != "SALE") return;
                    // a sale is journalled by its keys and days, not its rows
                    var sales = new List<Sale>();
                    var byNo = new Dictionary<string, Sale>();
                    // Queue file rows may end in CR LF, and the CR is cut before a row is parsed.
                    foreach (string row in text.Substring(nl + 1).Split('\n'))
                        if (row.Trim().Length > 0) Tsv.ParseSaleRow(row.TrimEnd('\r'), byNo, sales);
                    var sb = new StringBuilder();
                    // Example body: "key1@day1;key2@day2". CheckRestore reads the day after the
                    // last '@' of each part.
                    foreach (Sale s in sales) sb.Append(sb.Length > 0 ? ";" : "").Append(LinkNumbers.SaleKey(s)).Append('@').Append(Fmt.Date(s.Time));
                    body = sb.ToString();
                }
                string dir = Path.Combine(Store.DataDir, SentDir);
                Directory.CreateDirectory(dir);
                // The month comes from the queue file name's first six characters (yyyyMM), so an
                // item goes into the file of the month it was queued, not the month it was
                // delivered.
                string month = name.Length >= 6 ? name.Substring(0, 4) + "-" + name.Substring(4, 2) : DateTime.Now.ToString("yyyy-MM", Fmt.Inv);
                DurableFiles.Append(Path.Combine(dir, month + ".txt"), name + "\t" + kind + "\t" + body + "\t" + DateTime.Now.ToString("yyyyMMddHHmmss", Fmt.Inv) + "\r\n");
            }
            catch (Exception ex) { Store.Log("till link journal: " + ex.Message); }
        }
        // when this till began its journal (MinValue when it has none)
        public static DateTime JournalSince()
        {
            // MinValue when the file is missing or holds no "yyyy-MM-dd HH:mm:ss" time. LegacyGap
            // then treats all earlier ledger lines as unchecked.
            try
            {
                string path = Path.Combine(Path.Combine(Store.DataDir, SentDir), JournalSinceFile);
                if (!File.Exists(path)) return DateTime.MinValue;
                DateTime since;
                return DateTime.TryParseExact(File.ReadAllText(path, Encoding.UTF8).Trim(), "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out since)
                    ? since : DateTime.MinValue;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Written once, the first time a journal entry or a restore check needs it. Later calls
        /// leave the first date as it is.
        /// </summary>
        internal static void EnsureJournalSince()
        {
            string dir = Path.Combine(Store.DataDir, SentDir);
            string path = Path.Combine(dir, JournalSinceFile);
            if (File.Exists(path)) return;
            Directory.CreateDirectory(dir);
            DurableFiles.Write(path, new UTF8Encoding(false).GetBytes(Fmt.DateTime(DateTime.Now)));
        }
        /// <summary>
        /// Decodes a form body. '+' turns into a space, a part without '=' gets an empty value, and
        /// a later duplicate name wins.
        /// </summary>
        static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in (body ?? "").Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                string key = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                string value = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                form[key] = value;
            }
            return form;
        }
        public static List<SentItem> Journal(DateTime from) { return Journal(from, DateTime.MaxValue); }
        // items queued from `from` on, and older ones delivered from `deliveredFrom` on
        public static List<SentItem> Journal(DateTime from, DateTime deliveredFrom)
        {
            // Reads every month file in name order. An entry is kept when it was queued on or
            // after `from`'s day, or delivered at or after `deliveredFrom`. Example: from day 10
            // with the backup on day 10 at 12:00, an item queued on day 8 and delivered on day 11
            // is kept. Forms are parsed for every kind except SALE.
            var items = new List<SentItem>();
            string dir = Path.Combine(Store.DataDir, SentDir);
            if (!Directory.Exists(dir)) return items;
            string[] files = Directory.GetFiles(dir, "*.txt");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                DateTime month;
                if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM", Fmt.Inv, DateTimeStyles.None, out month)) continue;
                foreach (string line in DurableFiles.ReadAllLinesShared(file))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 3) continue;
                    var it = new SentItem();
                    it.Name = p[0];
                    it.Kind = p[1];
                    it.Body = p[2];
                    // The queue time is read from the first 17 characters of the queue file name.
                    // A name too short for that leaves MinValue.
                    DateTime.TryParseExact(p[0].Length >= 17 ? p[0].Substring(0, 17) : "", "yyyyMMddHHmmssfff", Fmt.Inv, DateTimeStyles.None, out it.Queued);
                    if (p.Length > 3) DateTime.TryParseExact(p[3], "yyyyMMddHHmmss", Fmt.Inv, DateTimeStyles.None, out it.Delivered);
                    if (it.Queued.Date < from.Date && !(it.Delivered > DateTime.MinValue && it.Delivered >= deliveredFrom)) continue;
                    if (it.Kind != "SALE") it.F = ParseForm(it.Body);
                    items.Add(it);
                }
            }
            return items;
        }

        // ---------- a secondary's check after a restore ----------
        static void RestoreSighted(string id)
        {
            // Starts one background check for each new restore id. An id the till already marked
            // as seen, or whose check is running, is skipped. A check that ends in an error clears
            // _restoreAuto, so the next version answer starts it again.
            if (string.IsNullOrEmpty(id) || !IsSecondary) return;
            if (id == Store.Settings.Get("link_restore_seen", "") || id == _restoreAuto) return;
            _restoreAuto = id;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Waits a moment before checking.
                    Thread.Sleep(1500);
                    RestorePreview p = CheckRestore();
                    if (p.Error.Length > 0)
                    {
                        _restoreAuto = "";
                        return;
                    }
                    if (p.Clean)
                    {
                        MarkRestoreSeen(p.Id);
                        RestoreAlert = null;
                        // Clean: the restore is marked seen, the alert goes away and the primary
                        // hears "clean".
                        ReportDone(p.Id, "clean", "nothing missing since " + Fmt.Date(p.From));
                        return;
                    }
                    RestoreAlert = p;
                    // Not clean: the alert stays for a manager, and the primary hears "missing" or
                    // "exceptions", which keeps credit and points paused there.
                    ReportDone(p.Id, p.Missing > 0 ? "missing" : "exceptions", p.Missing.ToString() + " missing, " + p.Exceptions.Count.ToString() + " to check by hand");
                    Store.Log("till link: the main till was restored (" + p.Id + ", backup " + (p.Backup.Length > 0 ? p.Backup : "?") + "): "
                        + p.Receipts.Count.ToString() + " receipt(s), " + p.Credit.Count.ToString() + " credit line(s), " + p.Points.Count.ToString() + " points line(s), "
                        + p.Customers.Count.ToString() + " customer(s) of this till are missing there, " + p.Exceptions.Count.ToString()
                        + " thing(s) to check by hand - a manager can send them again");
                }
                catch (Exception ex)
                {
                    _restoreAuto = "";
                    Store.Log("till link restore check: " + ex.Message);
                }
            });
        }
        // the report is kept until the primary took it
        static void ReportDone(string id, string result, string detail)
        {
            // Stored first, so the report survives a restart and is retried by Tick until the
            // primary takes it.
            if (string.IsNullOrEmpty(id)) return;
            Store.Settings.Set(RestoreReportKey, NoTabs(id) + "\t" + NoTabs(result) + "\t" + NoTabs(detail).Replace("\r", " ").Replace("\n", " "));
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            SendRestoreReport();
        }
        /// <summary>
        /// Sends a stored restore report and clears it once taken. A 404 from an older primary
        /// counts as taken, and a stored text with fewer than three fields is cleared without
        /// sending. Returns false when the report stays for the next try.
        /// </summary>
        internal static bool SendRestoreReport()
        {
            if (!IsSecondary) return true;
            string pending = Store.Settings.Get(RestoreReportKey, "");
            if (pending.Length == 0) return true;
            string[] p = pending.Split('\t');
            if (p.Length >= 3)
            {
                try
                {
                    string reply = Api("POST", "/api/link/restore/done", Form("id", p[0], "result", p[1], "detail", p[2], "till", TillName));
                    if (reply.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                    {
                        Store.Log("till link: restore " + p[0] + " - the main till did not take this till's report (" + (reply.Length > 80 ? reply.Substring(0, 80) : reply) + "); sent again at the next link check");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message != "HTTP 404")
                    {
                        Store.Log("till link: restore " + p[0] + " - could not tell the main till (" + ex.Message + "); sent again at the next link check");
                        return false;
                    }
                }
            }
            lock (_reportGate)
            {
                // a newer report came in meanwhile: it goes at the next check
                if (Store.Settings.Get(RestoreReportKey, "") != pending) return false;
                // Cleared only if the stored report is still the one just sent, so a newer one
                // written meanwhile is kept for the next check.
                Store.Settings.Set(RestoreReportKey, "");
                try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            }
            return true;
        }
        static void MarkRestoreSeen(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            Store.Settings.Set("link_restore_seen", id);
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
        }
        /// <summary>
        /// Reads a JSON array of texts. A reply without the key throws with its first 80
        /// characters, and null entries are skipped.
        /// </summary>
        static List<string> Strings(string json, string key)
        {
            Dictionary<string, object> obj = JsonText.ParseObject(json);
            if (!JsonText.Has(obj, key)) throw new Exception("bad reply: " + (json.Length > 80 ? json.Substring(0, 80) : json));
            var list = new List<string>();
            foreach (object o in (List<object>)JsonText.Arr(obj, key)) if (o != null) list.Add(o.ToString());
            return list;
        }
        // what of this till the restored primary lacks, and what needs a manager
        public static RestorePreview CheckRestore()
        {
            // Finds what of this till the restored primary lacks, and what a manager must look at.
            // It checks receipts day by day against the primary's keys and fingerprints, ledger
            // lines by sequence or content, and customers by id or name. Errors go into p.Error
            // instead of being thrown. An older primary without the restore route gives an empty
            // id.
            var p = new RestorePreview();
            if (!IsSecondary)
            {
                p.Error = L.T("lr_not_secondary");
                return p;
            }
            try
            {
                try
                {
                    Dictionary<string, object> r = JsonText.ParseObject(Api("GET", "/api/link/restore", null));
                    p.Id = JsonText.Str(r, "id");
                    p.Backup = JsonText.Str(r, "backup");
                }
                catch (Exception ex) when (ex.Message == "HTTP 404") { p.Id = ""; }   // an older primary
                DateTime today = DateTime.Today;
                DateTime backup = p.BackupTime;
                p.From = LinkReconcile.From(backup, today);
                EnsureJournalSince();
                // Queued items go out first, and whatever still waits is excluded below, since it
                // is queued rather than lost.
                if (Pending() > 0) SendQueue();
                HashSet<string> queued = QueuedSaleKeys();
                string me = Events.TillId;
                var days = new SortedDictionary<DateTime, bool>();
                // Every day from From through today is checked. Example: From on the 3rd and today
                // the 5th gives three days.
                for (DateTime d = p.From; d <= today; d = d.AddDays(1)) days[d] = true;
                // With a known backup time, items delivered after it are included even if they
                // were queued earlier.
                DateTime deliveredFrom = backup > DateTime.MinValue ? backup : p.From;
                List<SentItem> sent = Journal(p.From, deliveredFrom);
                // older receipts delivered after the backup are checked on their own days
                foreach (SentItem it in sent)
                {
                    // Only SALE entries are used here. Each part is "key@day", and a day before
                    // From is added to the days to check.
                    if (it.Kind != "SALE") continue;
                    foreach (string part in it.Body.Split(';'))
                    {
                        int at = part.LastIndexOf('@');
                        DateTime day = at > 0 ? Fmt.ParseDate(part.Substring(at + 1)) : DateTime.MinValue;
                        if (day > DateTime.MinValue && day < p.From) days[day.Date] = true;
                    }
                }
                // Days are checked in date order. A day without sales here is skipped with no
                // request.
                foreach (DateTime day in days.Keys)
                {
                    List<Sale> mine = Store.LoadSales(day, day);
                    if (mine.Count == 0) continue;
                    Dictionary<string, object> have = JsonText.ParseObject(Api("GET", "/api/link/have?date=" + Fmt.Date(day) + "&sums=1", null));
                    if (!JsonText.Has(have, "keys")) throw new Exception("bad reply to /api/link/have");
                    var keys = new List<string>();
                    foreach (object o in (List<object>)JsonText.Arr(have, "keys")) if (o != null) keys.Add(o.ToString());
                    var sums = new List<string>();
                    if (JsonText.Has(have, "sums"))
                        foreach (object o in (List<object>)JsonText.Arr(have, "sums")) if (o != null) sums.Add(o.ToString());
                    p.Checked += mine.Count;
                    // A sale the primary lacks counts as missing unless it still waits in the
                    // queue or in link\failed.
                    foreach (Sale s in LinkNumbers.Missing(mine, keys))
                        if (!queued.Contains(LinkNumbers.SaleKey(s))) p.Receipts.Add(s);
                    if (sums.Count == 0) continue;
                    var prints = new Dictionary<string, string>(StringComparer.Ordinal);
                    var byKey = new Dictionary<string, Sale>(StringComparer.Ordinal);
                    foreach (Sale s in mine)
                    {
                        string key = LinkNumbers.SaleKey(s);
                        prints[key] = LinkReconcile.Fingerprint(s);
                        byKey[key] = s;
                    }
                    // With fingerprints from the primary, Twice marks a key the primary holds more
                    // than once, and Differs marks a key whose content differs. Both go to the
                    // manager.
                    LinkReconcile.Compared cmp = LinkReconcile.Compare(prints, sums);
                    foreach (KeyValuePair<string, int> kv in cmp.Twice)
                        p.Exceptions.Add(ExceptionRow(byKey[kv.Key], L.T("lr_exc_twice", new object[] { kv.Value })));
                    foreach (string key in cmp.Differs)
                        p.Exceptions.Add(ExceptionRow(byKey[key], L.T("lr_exc_differs")));
                }
                p.Receipts.Sort((x, y) => x.Time.CompareTo(y.Time));
                DateTime since = JournalSince();
                if (LinkReconcile.LegacyGap(backup, since, p.From))
                {
                    // before the journal began, ledger lines cannot be checked: credit
                    // and points receipts of that time go to the manager
                    p.LegacyUntil = since > DateTime.MinValue ? since : today;
                    // One row notes the time before which ledger lines cannot be checked, because
                    // the journal starts then.
                    var row = new RestoreRow();
                    row.Kind = "legacy";
                    row.Result = "check";
                    row.What = L.T("lr_legacy", new object[] { Fmt.DateTime(p.LegacyUntil) });
                    row.Time = p.LegacyUntil;
                    p.Exceptions.Add(row);
                    foreach (Sale s in Store.LoadSales(p.From, p.LegacyUntil.Date))
                    {
                        if (s.Time >= p.LegacyUntil) continue;
                        // Sales more than two days before the backup are not flagged.
                        if (backup > DateTime.MinValue && s.Time < backup.AddDays(-2)) continue;
                        if (s.Stamp != null && s.Stamp.IsSet && s.Stamp.Till != me) continue;
                        // Only credit sales and sales with points go to the manager, since only
                        // they have ledger lines.
                        if (s.Tender == "CREDIT" || s.HasPoints)
                            p.Exceptions.Add(ExceptionRow(s, L.T("lr_exc_legacy", new object[] { s.CustomerName ?? "" })));
                    }
                }
                // The primary's ledger and customer lists are fetched only if the journal holds at
                // least one non-sale item.
                bool ledger = false;
                foreach (SentItem it in sent)
                {
                    if (it.Kind != "SALE")
                    {
                        ledger = true;
                        break;
                    }
                }
                if (ledger)
                {
                    try
                    {
                        List<string> credit = Strings(Api("GET", "/api/link/lines?kind=credit&till=" + Uri.EscapeDataString(me) + "&from=" + Fmt.Date(p.From), null), "lines");
                        List<string> points = Strings(Api("GET", "/api/link/lines?kind=points&till=" + Uri.EscapeDataString(me) + "&from=" + Fmt.Date(p.From), null), "lines");
                        var ids = new HashSet<string>(StringComparer.Ordinal);
                        var names = new HashSet<string>(StringComparer.Ordinal);
                        // A customer counts as present on the primary by id, or by its normalized
                        // name.
                        foreach (string line in Strings(Api("GET", "/api/link/lines?kind=customers", null), "lines"))
                        {
                            int bar = line.IndexOf('|');
                            ids.Add(bar < 0 ? line : line.Substring(0, bar));
                            if (bar >= 0) names.Add(ProductRules.NormName(line.Substring(bar + 1)));
                        }
                        var customers = new Dictionary<string, SentItem>(StringComparer.Ordinal);
                        foreach (SentItem it in sent)
                        {
                            if (it.Kind == "SALE") continue;
                            if (it.Kind == "CUSTOMER")
                            {
                                string id = it.Get("id");
                                string name = ProductRules.NormName(it.Get("name"));
                                // Example: this till created customer C9 "Ana", and the primary
                                // knows neither the id C9 nor the name "ana" after normalizing, so
                                // C9 is listed. A later journal entry for C9 that the primary does
                                // know removes it again.
                                if (id.Length > 0 && !ids.Contains(id) && (name.Length == 0 || !names.Contains(name)))
                                {
                                    customers[id] = it;
                                    continue;
                                }
                                customers.Remove(id);
                            }
                            else if (it.Get("ev_till") == me && it.Seq > 0)
                            {
                                // Only stamped lines of this till with a sequence number are
                                // checked. Unstamped ones cannot be matched.
                                if (it.Kind == "CREDIT" && !OnMain(it, credit)) p.Credit.Add(it);
                                else if (it.Kind == "POINTS" && !OnMain(it, points)) p.Points.Add(it);
                            }
                        }
                        p.Customers.AddRange(customers.Values);
                    }
                    catch (Exception ex) when (ex.Message == "HTTP 404") { p.LinesError = L.T("lr_lines_old"); }
                }
            }
            catch (Exception ex)
            {
                p.Error = ex.Message;
                Failed(ex.Message);
            }
            return p;
        }
        /// <summary>
        /// A row for a receipt a manager must check by hand: kind and tender, customer name when
        /// one is set, number, time and total.
        /// </summary>
        static RestoreRow ExceptionRow(Sale s, string why)
        {
            return new RestoreRow
            {
                Kind = "receipt",
                What = s.Kind + " " + s.Tender + (Fmt.IsBlank(s.CustomerName) ? "" : " " + s.CustomerName),
                No = s.ReceiptNo,
                Time = s.Time,
                Total = s.Total,
                Result = "check",
                Reason = why
            };
        }
        // receipts still waiting in the queue are not missing on the primary
        static HashSet<string> QueuedSaleKeys()
        {
            // Keys of every sale waiting in the queue or parked in link\failed. A folder that
            // cannot be read is logged and skipped, and the keys found so far still count.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string dir in new string[] { QueueDir, ParkedDir })
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string file in Directory.GetFiles(dir, "*.txt"))
                    {
                        string text = File.ReadAllText(file, Encoding.UTF8);
                        int nl = text.IndexOf('\n');
                        if (nl < 0 || text.Substring(0, nl).Trim() != "SALE") continue;
                        var sales = new List<Sale>();
                        var byNo = new Dictionary<string, Sale>();
                        foreach (string row in text.Substring(nl + 1).Split('\n'))
                            if (row.Trim().Length > 0) Tsv.ParseSaleRow(row.TrimEnd('\r'), byNo, sales);
                        foreach (Sale s in sales) keys.Add(LinkNumbers.SaleKey(s));
                    }
                }
                catch (Exception ex) { Store.Log("till link restore check: the queue - " + ex.Message); }
            }
            return keys;
        }
        // a ledger line is on the primary by its sequence number, or by type, receipt and amount
        static bool OnMain(SentItem it, List<string> lines)
        {
            // A journal item counts as on the primary if any line has its sequence number. If it
            // has a receipt number, a line with the same type, receipt and amount also counts.
            // Example: "12|CHARGE|2000017|C5|1500" matches sequence 12, or a CHARGE on receipt
            // 2000017 for 1500 whatever its customer.
            string seq = it.Seq.ToString(Fmt.Inv);
            string type = it.Type;
            string receipt = it.Receipt.ToString(Fmt.Inv);
            string amount = it.Amount.ToString(Fmt.Inv);
            foreach (string line in lines)
            {
                string[] p = line.Split('|');
                if (p.Length < 5) continue;
                if (p[0] == seq) return true;
                if (it.Receipt > 0 && p[1] == type && p[2] == receipt && p[4] == amount) return true;
            }
            return false;
        }
        /// <summary>
        /// Sends everything the preview lists: customers first, so receipts and ledger lines find
        /// them, then receipts, credit lines and points lines. The report on disk is rewritten
        /// after each item. The first request with no answer stops the send, while a refusal only
        /// marks its row. Without a stop, a new check verifies the result, and the restore counts
        /// as seen only if nothing was refused and nothing is still missing.
        /// </summary>
        public static RestoreReport SendAgain(RestorePreview p)
        {
            var rep = new RestoreReport();
            rep.Id = p.Id;
            // Example: 50 receipts checked with 3 missing gives 47 already there before anything
            // is sent.
            rep.ThereCount = Math.Max(0, p.Checked - p.Receipts.Count);
            rep.File = ReportPath(p);
            // Receipts carry the restore id as "again", which tells the primary this receipt is
            // being sent again for that restore.
            string again = p.Id.Length > 0 ? "&again=" + Uri.EscapeDataString(p.Id) : "";
            int posted = 0;
            // the report on disk follows every item, so a stop leaves it current
            Action step = delegate
            {
                SaveReport(p, rep, "in progress");
                // SendAgainStopAfter stops the send on purpose after that many items. It stays -1
                // outside the tests.
                if (SendAgainStopAfter >= 0 && ++posted >= SendAgainStopAfter)
                    throw new Exception("test stop after " + posted.ToString(Fmt.Inv) + " item(s)");
            };
            try
            {
                foreach (SentItem it in p.Customers)
                {
                    Post(rep, "customer", it.Get("name"), 0, DateTime.MinValue, 0m, "/api/link/customer", it.Body);
                    step();
                }
                foreach (Sale s in p.Receipts)
                {
                    string till = s.Till.Length > 0 ? s.Till : TillName;
                    Post(rep, "receipt", s.DisplayNo, s.ReceiptNo, s.Time, s.Total, "/api/link/sale", Form("till", till, "tsv", Store.SaleTsv(s)) + again);
                    step();
                }
                foreach (SentItem it in p.Credit)
                {
                    Post(rep, "credit", it.Type + " " + it.Get("name") + " " + Fmt.Money(Money.FromMinor(it.Amount)), it.Receipt, it.Queued,
                        Money.FromMinor(it.Amount), "/api/link/credit", it.Body + "&till=" + Uri.EscapeDataString(TillName));
                    step();
                }
                foreach (SentItem it in p.Points)
                {
                    Post(rep, "points", it.Type + " " + it.Get("name") + " " + it.Amount.ToString(Fmt.Inv), it.Receipt, it.Queued,
                        it.Amount, "/api/link/points", it.Body + "&till=" + Uri.EscapeDataString(TillName));
                    step();
                }
            }
            catch (Exception ex)
            {
                rep.Stopped = true;
                Failed(ex.Message);
                var stop = new RestoreRow();
                stop.Kind = "stop";
                stop.Result = "refused";
                stop.Reason = L.T("lr_not_reached", new object[] { ex.Message });
                rep.Rows.Add(stop);
            }
            if (!rep.Stopped)
            {
                RestorePreview check = CheckRestore();
                if (check.Error.Length == 0) rep.Verify = check;
            }
            var exceptions = new List<RestoreRow>(p.Exceptions);
            if (rep.Verify != null)
            {
                // Exceptions found again after the send are added only if they match none already
                // listed by kind, number, reason and text.
                foreach (RestoreRow r in rep.Verify.Exceptions)
                {
                    bool dup = false;
                    foreach (RestoreRow o in exceptions)
                        if (o.Kind == r.Kind && o.No == r.No && o.Reason == r.Reason && o.What == r.What) dup = true;
                    if (!dup) exceptions.Add(r);
                }
            }
            foreach (RestoreRow r in exceptions) rep.Rows.Add(r);
            rep.Exceptions = exceptions.Count;
            // Without a verifying check, for example after a stop, the send never counts as
            // verified.
            bool verified = rep.Verify != null && rep.Verify.Missing == 0;
            if (!rep.Stopped && rep.RefusedCount == 0 && verified)
            {
                MarkRestoreSeen(p.Id);
                RestoreAlert = null;
            }
            SaveReport(p, rep, rep.Stopped ? "stopped: run the check again"
                : !verified ? "sent, but the check after it still finds " + (rep.Verify != null ? rep.Verify.Missing.ToString(Fmt.Inv) : "?") + " missing: run it again"
                : exceptions.Count > 0 ? "complete, with " + exceptions.Count.ToString(Fmt.Inv) + " thing(s) to check by hand - this report does not say everything was restored"
                : "complete: the check after the send finds nothing of this till missing on the main till");
            // Example: 4 sent, 0 refused, nothing still missing and 1 exception report
            // "exceptions", so credit and points on the primary stay paused until a manager
            // resumes them.
            ReportDone(p.Id, rep.Stopped || !verified || rep.RefusedCount > 0 ? "missing" : exceptions.Count > 0 ? "exceptions" : "clean",
                rep.SentCount.ToString() + " sent, " + rep.RefusedCount.ToString() + " refused, " + exceptions.Count.ToString() + " to check by hand"
                + (rep.Verify != null ? ", " + rep.Verify.Missing.ToString() + " still missing" : ""));
            Store.Log("till link: sent again after the main till's restore " + (p.Id.Length > 0 ? p.Id : "(manual check)") + ": "
                + rep.SentCount.ToString() + " sent, " + rep.ThereCount.ToString() + " already there, " + rep.RefusedCount.ToString() + " refused, "
                + exceptions.Count.ToString() + " to check by hand"
                + (rep.Verify != null ? ", verified " + rep.Verify.Missing.ToString() + " still missing" : ", not verified")
                + (rep.Stopped ? ", stopped (the main till did not answer)" : "") + " - " + rep.File);
            return rep;
        }
        // a refusal is noted and the rest goes on; no answer at all stops the send
        static void Post(RestoreReport rep, string kind, string what, int no, DateTime time, decimal total, string path, string body)
        {
            // Posts one item and records its row before sending, so even a stop leaves it in the
            // report. A 4xx other than 401 or a reply without "ok":true counts as refused and the
            // send goes on. No answer counts as refused and rethrows, which stops the send. A
            // receipt the primary already had ("added":0) counts as there.
            var row = new RestoreRow();
            row.Kind = kind;
            row.What = what ?? "";
            row.No = no;
            row.Time = time;
            row.Total = total;
            rep.Rows.Add(row);
            string reply;
            try { reply = Api("POST", path, body); }
            catch (Exception ex) when (ex.Message.StartsWith("HTTP 4", StringComparison.Ordinal) && ex.Message != "HTTP 401")
            {
                row.Result = "refused";
                row.Reason = ex.Message;
                rep.RefusedCount++;
                return;
            }
            catch (Exception)
            {
                row.Result = "refused";
                row.Reason = L.T("lr_not_reached", new object[] { "" });
                rep.RefusedCount++;
                throw;
            }
            if (reply.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
            {
                row.Result = "refused";
                row.Reason = reply.Length > 120 ? reply.Substring(0, 120) : reply;
                rep.RefusedCount++;
                return;
            }
            if (kind == "receipt" && reply.IndexOf("\"added\":0", StringComparison.Ordinal) >= 0)
            {
                row.Result = "there";
                rep.ThereCount++;
                return;
            }
            row.Result = "sent";
            rep.SentCount++;
            LastOk = DateTime.Now;
            LastError = "";
        }
        static string ReportPath(RestorePreview p)
        {
            string dir = Path.Combine(Store.DataDir, ReportsDir);
            Directory.CreateDirectory(dir);
            // Each send writes its own file, named by the restore id, or "manual" with no id, plus
            // the time down to the millisecond.
            return Path.Combine(dir, "restore-" + (p.Id.Length > 0 ? p.Id : "manual") + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", Fmt.Inv) + ".txt");
        }
        /// <summary>
        /// Overwrites the same report file each time, so the newest status and rows replace the
        /// last ones. Returns the path, or empty if writing failed.
        /// </summary>
        static string SaveReport(RestorePreview p, RestoreReport rep, string status)
        {
            try
            {
                string path = rep.File.Length > 0 ? rep.File : ReportPath(p);
                var sb = new StringBuilder();
                sb.Append("status\t").Append(status).Append("\r\n");
                sb.Append("restore\t").Append(p.Id.Length > 0 ? p.Id : "-").Append("\r\n");
                sb.Append("backup\t").Append(p.Backup.Length > 0 ? p.Backup : "-").Append("\r\n");
                sb.Append("checked from\t").Append(Fmt.Date(p.From)).Append("\r\n");
                sb.Append("till\t").Append(TillName).Append(" (").Append(Events.TillId).Append(")\r\n");
                sb.Append("at\t").Append(Fmt.DateTime(DateTime.Now)).Append("\r\n");
                sb.Append("receipts checked\t").Append(p.Checked.ToString(Fmt.Inv)).Append("\r\n");
                sb.Append("sent\t").Append(rep.SentCount.ToString(Fmt.Inv)).Append("\r\n");
                sb.Append("already there\t").Append(rep.ThereCount.ToString(Fmt.Inv)).Append("\r\n");
                sb.Append("refused\t").Append(rep.RefusedCount.ToString(Fmt.Inv)).Append("\r\n");
                if (rep.Stopped) sb.Append("stopped\tthe main till did not answer; run the check again\r\n");
                if (p.LinesError.Length > 0) sb.Append("ledger lines\t").Append(p.LinesError).Append("\r\n");
                if (p.LegacyUntil > DateTime.MinValue)
                    sb.Append("ledger lines not checkable before\t").Append(Fmt.DateTime(p.LegacyUntil)).Append(" (this till's journal starts then)\r\n");
                sb.Append("to check by hand\t").Append(rep.Exceptions.ToString(Fmt.Inv)).Append("\r\n");
                if (rep.Verify != null)
                    sb.Append("checked again after the send\t").Append(rep.Verify.Missing.ToString(Fmt.Inv)).Append(" still missing\r\n");
                sb.Append("receipt identity\tsent with its own stamp and number; the main till keeps them as they are\r\n");
                sb.Append("\r\nkind\tnumber\ttime\ttotal\twhat\tresult\treason\r\n");
                foreach (RestoreRow r in rep.Rows)
                {
                    sb.Append(r.Kind).Append('\t')
                        .Append(r.No > 0 ? r.No.ToString(Fmt.Inv) : "").Append('\t')
                        .Append(r.Time > DateTime.MinValue ? Fmt.DateTime(r.Time) : "").Append('\t')
                        .Append(r.Total != 0m ? r.Total.ToString("0.##", Fmt.Inv) : "").Append('\t')
                        .Append((r.What ?? "").Replace('\t', ' ')).Append('\t')
                        .Append(r.Result).Append('\t')
                        .Append((r.Reason ?? "").Replace('\t', ' ')).Append("\r\n");
                }
                DurableFiles.Write(path, new UTF8Encoding(false).GetBytes(sb.ToString()));
                return path;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                return "";
            }
        }

        // ---------- types ----------
        public class Found
        {
            /// <summary>
            /// A till seen through its beacon. Fp8 is the first eight fingerprint characters, for
            /// showing to the user.
            /// </summary>
            public string Name = "";
            public string Ip = "";
            public int Port;
            public string Version = "";
            public string Fp = "";
            public int Epoch;
            public int TillNo;
            public string Sig = "";
            public string Fp8 { get { return Fp.Length < 8 ? Fp : Fp.Substring(0, 8); } }
            public override string ToString()
            {
                return Name + " — " + Ip + ":" + Port.ToString(Fmt.Inv) + " (v" + Version + ")";
            }
        }
        /// <summary>
        /// Thrown by Read for a 401 or a 302. Api turns it into a new login, or into "unpaired"
        /// text when paired.
        /// </summary>
        class AuthException : Exception { }
        /// <summary>
        /// A 401 caused by clock skew. It derives from AuthException, so Api catches it first to
        /// retry once, and a second refusal of either kind ends as "unpaired".
        /// </summary>
        sealed class SkewException : AuthException { }
        /// <summary>
        /// The lock object of one approval id. Users counts the threads inside or waiting, so the
        /// gate is removed only when that count reaches 0.
        /// </summary>
        sealed class AskGate
        {
            public int Users;
        }
        /// <summary>
        /// One journal entry read back for a restore check. For items other than SALE, F holds the
        /// parsed form, and the properties below read from it, with 0 or empty when a field is
        /// missing.
        /// </summary>
        public sealed class SentItem
        {
            public string Name = "";
            public string Kind = "";
            public string Body = "";
            public DateTime Queued;
            public DateTime Delivered;
            public Dictionary<string, string> F = new Dictionary<string, string>(StringComparer.Ordinal);
            public string Get(string k)
            {
                string v;
                return F.TryGetValue(k, out v) ? v : "";
            }
            public long Seq
            {
                get
                {
                    long n;
                    long.TryParse(Get("ev_seq"), NumberStyles.Integer, Fmt.Inv, out n);
                    return n;
                }
            }
            public int Receipt
            {
                get
                {
                    int n;
                    int.TryParse(Get("receipt"), NumberStyles.Integer, Fmt.Inv, out n);
                    return n;
                }
            }
            public string Type
            {
                get
                {
                    // A credit line's original type from "kind" wins over the ledger type. A type
                    // that was mapped to PAYMENT is therefore compared as it was given.
                    if (Kind == "CREDIT" && Get("kind").Length > 0) return Get("kind");
                    return Get("type");
                }
            }
            // points, or the amount in minor units
            public long Amount
            {
                // Points are read as a whole number, and a minus sign is allowed. Money goes
                // through ParseMoney and ToMinor, and unreadable text gives 0.
                get
                {
                    if (Kind == "POINTS")
                    {
                        long n;
                        long.TryParse(Get("points"), NumberStyles.AllowLeadingSign, Fmt.Inv, out n);
                        return n;
                    }
                    return Money.ToMinor(Fmt.ParseMoney(Get("amount"), 0m));
                }
            }
        }
        /// <summary>
        /// The result of CheckRestore. Missing counts receipts, credit lines, points lines and
        /// customers together. Clean also needs no error, no ledger-lines error and no exceptions.
        /// </summary>
        public sealed class RestorePreview
        {
            public string Id = "";
            public string Backup = "";
            public string Error = "";
            public string LinesError = "";
            public DateTime From;
            public int Checked;
            public DateTime LegacyUntil;
            public List<Sale> Receipts = new List<Sale>();
            public List<SentItem> Credit = new List<SentItem>();
            public List<SentItem> Points = new List<SentItem>();
            public List<SentItem> Customers = new List<SentItem>();
            public List<RestoreRow> Exceptions = new List<RestoreRow>();
            public int Missing { get { return Receipts.Count + Credit.Count + Points.Count + Customers.Count; } }
            public bool Clean { get { return Error.Length == 0 && LinesError.Length == 0 && Missing == 0 && Exceptions.Count == 0; } }
            public DateTime BackupTime
            {
                get
                {
                    DateTime t;
                    // The backup time as the primary wrote it in "yyyy-MM-dd HH:mm:ss". Anything
                    // else, including empty, gives MinValue, and the check then works without a
                    // backup time.
                    return DateTime.TryParseExact(Backup, "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out t) ? t : DateTime.MinValue;
                }
            }
        }
        /// <summary>
        /// One line of a restore report: what was sent or flagged, and the result with its reason.
        /// </summary>
        public sealed class RestoreRow
        {
            public string Kind = "";
            public string What = "";
            public int No;
            public DateTime Time;
            public decimal Total;
            public string Result = "";
            public string Reason = "";
        }
        /// <summary>
        /// The outcome of SendAgain. The constants are the Result texts that Post and the exception
        /// rows set.
        /// </summary>
        public sealed class RestoreReport
        {
            public const string Sent = "sent";
            public const string There = "there";
            public const string Refused = "refused";
            public const string Check = "check";
            public string Id = "";
            public string File = "";
            public int SentCount;
            public int ThereCount;
            public int RefusedCount;
            public bool Stopped;
            public RestorePreview Verify;
            public int Exceptions;
            public List<RestoreRow> Rows = new List<RestoreRow>();
        }
    }
}
