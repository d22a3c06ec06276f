using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ValnoLix.POS.Core;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalteRio
{
    /// <summary>
    /// Trial and activation state of this copy. The trial clock is kept both in
    /// the license file and in a registry witness, so neither deleting one store
    /// nor turning the clock back gives more days. Keys are bound to this
    /// machine's identity. Trial extensions and portal commands are stored as well.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// Trial length in days. ExtendedEnd and the Extended flag both measure from FirstRun plus
        /// this many days.
        /// </summary>
        public const int TrialDays = 14;

        private const string RegHigh = "hw";
        private const string RegStart = "st";
        private const string RegExt = "xt";
        private const string RegCmd = "cm";
        internal static string RegPath { get { return BrandPack.RegistryPath; } }

        // Tests can replace the clock.
        internal delegate DateTime NowFn();
        /// <summary>
        /// When null, Now() falls back to Host.Clock.
        /// </summary>
        internal static NowFn Clock;

        internal static string IdentityDir;
        internal static IMachineSources Sources;
        private static MachineId _id;
        private static MachineIdentity.Inputs _inputs;
        private static IdentityBinding _binding;

        private static DateTime Now()
        {
            return Clock != null ? Clock() : Host.Clock.Now;
        }

        // ------------------------------------------------------------- status

        /// <summary>State and the answer for whether this copy may still be used.</summary>
        public static LicenseStatus Current()
        {
            // LoadOrCreate also writes the merged state back, so even asking for status moves the
            // high-water mark forward.
            LicenseKeys.State st = LoadOrCreate();

            LicenseStatus s = new LicenseStatus();
            s.RequestCode = RequestCode();
            s.FirstRun = st.FirstRun;

            LicenseTier tier;
            // A saved key is checked against this machine's request code on every call, so a file
            // copied from another till drops through to the binding and then to the trial.
            if (st.Activated && ValidateKey(st.Key, out tier))
            {
                s.Mode = LicenseMode.Activated;
                s.Tier = tier;
                return s;
            }

            // A key kept in this PC's binding but missing from the license file
            // is still the owner's, so it is put back.
            LicenseTier bt;
            IdentityBinding bound = Binding();
            // Covers a license file that was deleted or cannot be decrypted while the binding file
            // still holds a key valid for this request code.
            if (bound != null && bound.Key.Length > 0 && ValidateKey(bound.Key, out bt))
            {
                st.Activated = true;
                st.Key = LicenseKeys.Normalize(bound.Key);
                Save(st);
                Store.Log("license: the activation came back from this PC's binding ("
                    + Identity().Kind + ")");

                s.Mode = LicenseMode.Activated;
                s.Tier = bt;
                return s;
            }

            // Extended is true only when extension tokens push the end past FirstRun plus
            // TrialDays.
            DateTime end = ExtendedEnd(st);
            s.TrialEnd = LicenseKeys.TrialEnd(st.FirstRun, end);
            s.Extended = end > st.FirstRun.AddDays(TrialDays);
            s.SeenAt = st.HighWater;
            // Days left are counted from HighWater, not from the wall clock, so setting the clock
            // back does not give used days back.
            int left = LicenseKeys.TrialDaysLeft(st.FirstRun, st.HighWater, end);
            if (left <= 0)
            {
                s.Mode = LicenseMode.Expired;
                s.DaysLeft = 0;
            }
            else
            {
                s.Mode = LicenseMode.Trial;
                s.DaysLeft = left;
            }
            return s;
        }

        /// <summary>Writes the key if it fits this machine.</summary>
        public static bool Activate(string key)
        {
            // The key is checked before the gate is taken, so a wrong key writes nothing.
            if (!ValidateKey(key)) return false;

            LicenseKeys.State st;
            lock (StateGate)
            {
                st = LoadOrCreate();
                st.Activated = true;
                st.Key = LicenseKeys.Normalize(key);
                Save(st);
            }

            // The key also goes into this PC's binding.
            BindKey(st.Key);
            MenuAuto.Kick();

            return true;
        }

        public static string Release()
        {
            // One gate across the read, the sign and the write, so concurrent Activate and
            // Release calls cannot interleave.
            string code;
            lock (StateGate)
            {
                LicenseKeys.State st = LoadOrCreate();
                if (!st.Activated) return null;

                // The release code is made from the request code and the current time before the
                // key is cleared.
                code = ReleaseCode(RequestCode(), Now());
                st.Activated = false;
                st.Key = "";
                Save(st);
            }
            // The binding key must be cleared too, or Current would find it there and activate the
            // copy again.
            BindKey("");
            // Drops the cached tier so the release is seen at once rather than after up to 60
            // seconds.
            ForgetTier();
            return code;
        }

        // ----------------------------------------------------- trial extension

        /// <summary>How ApplyExtension ended, kept apart so the caller can say which of the three things
        /// happened rather than lumping a reused token in with a wrong one.</summary>
        public enum ExtensionApply { Applied, Already, Refused }

        /// <summary>Applies a trial-extension token issued for this machine. A token
        /// that was applied before is reported as Already and stored only once.</summary>
        public static ExtensionApply ApplyExtension(string token, out DateTime newEnd, out int days)
        {
            newEnd = DateTime.MinValue;
            days = 0;
            // Verified against this machine's request code before any state is read. A token that
            // fails gives Refused with days 0 and newEnd MinValue.
            TrialExtension.Payload ext = TrialExtension.VerifyFor(token, RequestCode());
            if (ext == null) return ExtensionApply.Refused;
            days = ext.Days;
            LicenseKeys.State st;
            bool again = false;
            lock (StateGate)
            {
                st = LoadOrCreate();
                // Duplicates are found by extension id, not by token text, so a differently
                // encoded copy of the same extension still counts as Already.
                foreach (string t in st.Extensions)
                    if (TrialExtension.IdOf(t) == ext.ExtensionId) again = true;
                if (!again)
                {
                    st.Extensions = TrialExtension.Union(
                        st.Extensions, new[] { TrialExtension.Record(token, st.HighWater) });
                    Save(st);
                    // An extension can turn an expired trial back into a trial, which changes the
                    // tier.
                    ForgetTier();
                }
            }
            // Computed outside the gate from the state just read. For Already it is the unchanged
            // end.
            newEnd = ExtendedEnd(st);
            if (!again)
                Store.Log("license: trial extension " + ext.ExtensionId + " applied (+"
                    + ext.Days + " days), the trial now ends "
                    + newEnd.ToString("yyyy-MM-dd HH:mm", Fmt.Inv));
            return again ? ExtensionApply.Already : ExtensionApply.Applied;
        }

        // --------------------------------------------------------- trial freeze

        /// <summary>True when the newest portal command stored for this machine is a block.</summary>
        public static bool Blocked()
        {
            string unused;
            return BlockState(out unused);
        }

        /// <summary>Same question, plus the nonce of the newest stored command.</summary>
        public static bool BlockState(out string nonce)
        {
            nonce = "";
            try
            {
                // Only commands for this machine's request code count; with none stored the till
                // is not blocked.
                TillCommand.Payload p = TillCommand.Newest(
                    LoadOrCreate().Commands, RequestCode());
                if (p == null) return false;
                nonce = p.Nonce;
                return p.IsBlock;
            }
            catch (Exception ex) { Store.Log("license block state: " + ex.Message); return false; }
        }

        /// <summary>A portal command token. It is stored only when Decide says Applied.</summary>
        public static TillCommand.Outcome ApplyCommand(string token, out TillCommand.Payload p)
        {
            TillCommand.Outcome r;
            lock (StateGate)
            {
                LicenseKeys.State st = LoadOrCreate();
                r = TillCommand.Decide(st.Commands, token, RequestCode(), out p);
                // Anything other than Applied is returned without storing the token.
                if (r != TillCommand.Outcome.Applied) return r;
                // Trimmed so the same token received with surrounding whitespace merges as one
                // entry.
                st.Commands = TillCommand.Union(st.Commands, new[] { token.Trim() });
                Save(st);
            }
            Store.Log("license: portal command " + p.Command + " applied (nonce "
                + p.Nonce.Substring(0, 8) + "…, issued " + p.IssuedAt + ")");
            return r;
        }

        /// <summary>End of the trial with every extension token for this machine applied.</summary>
        private static DateTime ExtendedEnd(LicenseKeys.State st)
        {
            return TrialExtension.ExtendedEnd(st.Extensions, RequestCode(),
                st.FirstRun.AddDays(TrialDays), d => d.ToLocalTime());
        }

        // ----------------------------------------------------------- setup

        public static string ReleaseCode(string requestCode, DateTime day)
        {
            return LicenseKeys.ReleaseCode(requestCode, day);
        }

        internal static byte[] CatalogMask(string machineCode, string version)
        {
            return LicenseKeys.CatalogMask(machineCode, version);
        }

        /// <summary>The request code for this machine.</summary>
        public static string RequestCode()
        {
            return Identity().Code;
        }

        /// <summary>Unlock code for a request code.</summary>
        public static string KeyFor(string requestCode)
        {
            // An empty tier string is passed through to LicenseKeys.KeyFor.
            return LicenseKeys.KeyFor(requestCode, "");
        }

        /// <summary>Like KeyFor(requestCode), for the given tier.</summary>
        public static string KeyFor(string requestCode, string tier)
        {
            return LicenseKeys.KeyFor(requestCode, tier);
        }

        public static bool ValidateKey(string key)
        {
            LicenseTier unused;
            return ValidateKey(key, out unused);
        }

        /// <summary>The activated key, grouped for display. Empty string when no
        /// valid key is saved.</summary>
        public static string ActivatedKey()
        {
            try
            {
                LicenseKeys.State st = LoadOrCreate();
                if (!st.Activated || !ValidateKey(st.Key)) return "";
                return LicenseKeys.Grouped(st.Key);
            }
            catch { return ""; }
        }

        public static bool ValidateKey(string key, out LicenseTier tier)
        {
            return LicenseKeys.ValidateKey(key, RequestCode(), out tier);
        }

        /// <summary>
        /// One line describing how this machine's identity was established.
        /// </summary>
        public static string IdentityInfo()
        {
            MachineId id = Identity();
            return id.Kind + " " + id.Source
                + (id.FromBinding ? ", bound" : "")
                + (id.Bindable ? "" : ", stand-in for this run")
                + (id.Ephemeral ? ", not stored" : "")
                + (id.Why.Length > 0 ? " — " + id.Why.Trim() : "");
        }

        public static LicenseTier CurrentTier()
        {
            // Cached for 60 seconds of DateTime.Now, not Clock. A call at 10:00:00 and another at
            // 10:00:59 get the same tier; ForgetTier sets MinValue to force a fresh read.
            if ((DateTime.Now - _tierCached).TotalSeconds < 60) return _tierCache;
            try
            {
                LicenseStatus s = Current();
                // Only a real key names a tier; the trial gets every capability.
                _tierCache = s.Mode == LicenseMode.Activated ? s.Tier : LicenseTier.Full;
            }
            catch { _tierCache = LicenseTier.Full; }
            _tierCached = DateTime.Now;
            return _tierCache;
        }

        /// <summary>Drops the cached tier so the next call reads it again.</summary>
        public static void ForgetTier()
        {
            _tierCached = DateTime.MinValue;
        }

        /// <summary>Whether the current tier allows the capability.</summary>
        public static bool Allows(string cap)
        {
            // A Cloud desktop gets what the account entitles it to, not what this
            // machine's (absent) local key names — its own gate, nothing else moves.
            if (Store.CloudMode) return Store.CloudAllows(cap);
            return LicenseKeys.Allows(CurrentTier(), cap);
        }

        public static LicenseTier NeedTier(string cap)
        {
            return LicenseKeys.MinTier(cap);
        }

        public static string LockedText(string cap)
        {
            return L.T("tier_locked", TierName(NeedTier(cap)));
        }

        public static void OpenLicenseTab(IWin32Window owner)
        {
            // A locked screen inside Settings (or with no hook) is just what it
            // says; the Settings tab exists for the hook-having case.
            if (owner is SettingsForm || OpenLicenseHook == null) return;
            try { OpenLicenseHook(owner); }
            catch (Exception ex) { Store.Log(ex); }
        }
        public static Action<IWin32Window> OpenLicenseHook;

        /// <summary>
        /// Tells the user the feature is locked and, outside Settings, offers to
        /// open the license tab.</summary>
        public static void ShowLocked(IWin32Window owner, string cap)
        {
            string msg = LockedText(cap);
            // Same test as OpenLicenseTab, so the user is never offered a button that would do
            // nothing.
            if (owner is SettingsForm || OpenLicenseHook == null)
            {
                BigMsg.Info(owner, msg);
                return;
            }
            if (BigMsg.Choice(owner, msg, L.T("tg_lock_open"), L.T("close")))
                OpenLicenseTab(owner);
        }

        public static string TierName(LicenseTier t)
        {
            return L.T(TierKey(t));
        }

        public static string TierShort(LicenseTier t)
        {
            return L.T(TierKey(t) + "_short");
        }

        public static string TierKey(LicenseTier t)
        {
            switch (t)
            {
                case LicenseTier.Bronze:   return "tier_bronze";
                case LicenseTier.Advanced: return "tier_advanced";
                case LicenseTier.Base:     return "tier_base";
                default:                   return "tier_full";
            }
        }

        // ------------------------------------------------------------ state

        private static string StatePath
        {
            get { return Path.Combine(Store.DataDir, "license.dat"); }
        }

        /// <summary>
        /// Guards the read, change and write of the license file and the registry witness.
        /// </summary>
        private static readonly object StateGate = new object();

        /// <summary>Guards the machine identity and its binding.</summary>
        private static readonly object IdGate = new object();

        private static LicenseTier _tierCache = LicenseTier.Full;
        private static DateTime _tierCached = DateTime.MinValue;

        /// <summary>
        /// The binding blob is protected with this entropy; changing it makes existing machine.bind
        /// files unreadable, and LoadBinding then returns null.
        /// </summary>
        private static readonly byte[] BindingEntropy = MachineVault.Entropy("binding", "");

        private static LicenseKeys.State LoadOrCreate()
        {
            // Monitor locks are reentrant, so callers already inside StateGate can call this.
            lock (StateGate) { return LoadOrCreateUnlocked(); }
        }

        private static LicenseKeys.State LoadOrCreateUnlocked()
        {
            DateTime now = Now();
            LicenseKeys.State st = TryLoad();

            DateTime regStart = ReadReg(RegStart);
            DateTime regHigh = ReadReg(RegHigh);

            // The three places can be any subset of "written", so the candidates
            // have to be combined rather than picked by whether the file exists:
            // otherwise deleting the file loses the witness and the license starts
            // over, which is the whole trick there is to a reinstallation.
            DateTime start;
            bool haveFile = st != null, haveReg = regStart != DateTime.MinValue;
            // The earlier start wins. If the file says the 10th and the registry the 3rd, the
            // trial counts from the 3rd.
            if (haveFile && haveReg) start = Min(st.FirstRun, regStart);
            else if (haveFile) start = st.FirstRun;
            else if (haveReg) start = regStart;
            else start = now;
            // The latest of every recorded time, so turning the clock back does
            // not give used days back.
            DateTime high = now;
            if (haveFile && st.HighWater > high) high = st.HighWater;
            if (regHigh > high) high = regHigh;
            // Keeps high at or after start, so the days used can never come out negative.
            if (start > high) high = start;

            if (st == null) st = new LicenseKeys.State();
            st.FirstRun = start;
            st.HighWater = high;

            // Trial-extension tokens and portal commands travel in the registry
            // too, so a reinstalled copy keeps them.
            st.Extensions = TrialExtension.Union(st.Extensions, ReadRegTokens());
            st.Commands = TillCommand.Union(st.Commands, ReadRegList(RegCmd));
            // Every load writes back, so the registry witness and the file are refreshed together.
            Save(st);
            return st;
        }

        private static LicenseKeys.State TryLoad()
        {
            try
            {
                if (!File.Exists(StatePath)) return null;
                // Decryption uses this machine's fingerprint; a file from another machine or a
                // corrupt file gives null and is treated as absent, so the registry witness
                // decides.
                return LicenseKeys.DecryptState(Fingerprint(), File.ReadAllBytes(StatePath));
            }
            catch { return null; }
        }

        private static void Save(LicenseKeys.State st)
        {
            // A read-only run writes nothing.
            if (ReadOnly) return;
            try
            {
                // The registry is written first, so the witness is kept even when the file write
                // below fails or is skipped.
                WriteReg(st.FirstRun, st.HighWater);
                WriteRegTokens(st.Extensions);
                WriteRegCommands(st.Commands);

                // Without a bindable identity an existing license file is left as it
                // is; the registry witness above is still kept.
                if (!Identity().Bindable && File.Exists(StatePath)) return;

                byte[] salt = new byte[16];
                // A fresh salt on every save, so the file bytes change each time.
                Host.Random.GetBytes(salt);
                byte[] blob = LicenseKeys.EncryptState(Fingerprint(), st, salt);
                Directory.CreateDirectory(Store.DataDir);
                File.WriteAllBytes(StatePath, blob);
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        private static DateTime ReadReg(string name)
        {
            if (NoRegistry) return DateTime.MinValue;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (k == null) return DateTime.MinValue;
                    object v = k.GetValue(name);
                    if (v == null) return DateTime.MinValue;
                    long ticks = LicenseKeys.Deobfuscate(v.ToString());
                    // A zero, negative or unreadable value counts as never written.
                    return ticks > 0 ? new DateTime(ticks) : DateTime.MinValue;
                }
            }
            catch { return DateTime.MinValue; }
        }

        private static void WriteReg(DateTime firstRun, DateTime highWater)
        {
            if (NoRegistry) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (k == null) return;
                    // The start only moves back, the high-water mark only forward.
                    DateTime start = ReadReg(RegStart);
                    if (start == DateTime.MinValue || firstRun < start)
                        k.SetValue(RegStart, LicenseKeys.Obfuscate(firstRun.Ticks), RegistryValueKind.String);
                    DateTime high = ReadReg(RegHigh);
                    if (highWater > high)
                        k.SetValue(RegHigh, LicenseKeys.Obfuscate(highWater.Ticks), RegistryValueKind.String);
                }
            }
            catch { }
        }

        private static string[] ReadRegTokens()
        {
            return ReadRegList(RegExt);
        }

        private static string[] ReadRegList(string name)
        {
            if (NoRegistry) return new string[0];
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    object v = k == null ? null : k.GetValue(name);
                    // Empty entries are dropped, so doubled spaces do not produce empty tokens.
                    return v == null ? new string[0] :
                        v.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Portal command tokens in their own registry value, merged with what is
        /// already stored there.
        /// </summary>
        private static void WriteRegCommands(System.Collections.Generic.List<string> tokens)
        {
            // An empty list returns early, so the stored value is only ever merged into, never
            // cleared here.
            if (NoRegistry || tokens == null || tokens.Count == 0) return;
            try
            {
                var merged = TillCommand.Union(ReadRegList(RegCmd), tokens);
                string text = string.Join(" ", merged.ToArray());
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                    if (k != null && (string)k.GetValue(RegCmd, "") != text)
                        k.SetValue(RegCmd, text, RegistryValueKind.String);
            }
            catch { }
        }

        /// <summary>
        /// Trial-extension tokens in their own registry value, merged with what is
        /// already stored there.
        /// </summary>
        private static void WriteRegTokens(List<string> tokens)
        {
            if (NoRegistry || tokens == null || tokens.Count == 0) return;
            try
            {
                List<string> merged = TrialExtension.Union(ReadRegTokens(), tokens);
                string text = string.Join(" ", merged.ToArray());
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegPath))
                    if (k != null && (string)k.GetValue(RegExt, "") != text)
                        k.SetValue(RegExt, text, RegistryValueKind.String);
            }
            catch { }
        }

        // ---------------------------------------------------------- identity

        private static string Fingerprint()
        {
            return Identity().Fingerprint;
        }

        private static string BindingPath
        {
            get { return Path.Combine(Store.DataDir, "machine.bind"); }
        }

        /// <summary>
        /// This till's identity, established once and held. When it cannot be
        /// resolved, a partial stand-in from the machine name is used for this run.
        /// </summary>
        internal static MachineId Identity()
        {
            lock (IdGate)
            {
                // Resolved once per process; only ResetIdentity clears it.
                if (_id != null) return _id;
                try
                {
                    _id = ResolveIdentity();
                }
                catch (Exception ex)
                {
                    Store.Log("license identity: " + ex);
                    string fp = MachineIdentity.V1Fingerprint(Environment.MachineName, "", "", "");
                    _id = new MachineId
                    {
                        Kind = "v1",
                        Source = "partial",
                        Fingerprint = fp,
                        Code = LicenseKeys.RequestCodeFor(fp),
                        Bindable = false,
                        Why = ex.Message
                    };
                }
                return _id;
            }
        }

        private static MachineId ResolveIdentity()
        {
            IMachineSources sources = Sources ?? new MachineSources();
            _inputs = MachineIdentity.Read(sources);
            _binding = LoadBinding();

            byte[] state = null;
            try
            {
                if (File.Exists(StatePath)) state = File.ReadAllBytes(StatePath);
            }
            catch (Exception) { }

            // Tells Resolve whether a candidate fingerprint opens the existing license file. With
            // no file it is always false.
            Func<string, bool> opens = fp => state != null && LicenseKeys.DecryptState(fp, state) != null;
            InstallIdStore installId = new InstallIdStore(MachineIdentity.Clean(_inputs.Guid));
            MachineId id = MachineIdentity.Resolve(_inputs, _binding, state != null, opens, installId);

            // The sources were incomplete while a license file exists: read them
            // again with a longer time budget before settling for a stand-in.
            MachineSources live = sources as MachineSources;
            // Retried only when a license file exists, the sources are the real MachineSources and
            // the v1 inputs were incomplete; injected test sources are never read twice.
            if (!id.Bindable && state != null && live != null && !_inputs.V1Complete)
            {
                live.BudgetMs = 15000;
                _inputs = MachineIdentity.Read(sources);
                id = MachineIdentity.Resolve(_inputs, _binding, true, opens, installId);
            }

            // Logged only when the identity did not come from the binding or carries a reason.
            if (!id.FromBinding || id.Why.Length > 0)
                Store.Log("license identity: " + id.Kind + " " + id.Source
                    + (id.FromBinding ? " (bound)" : "")
                    + (id.Why.Length > 0 ? " — " + id.Why : ""));

            if (id.Bindable && !ReadOnly)
            {
                // The binding is rewritten only when the fingerprint changed, so a stable machine
                // does not rewrite the file on every start.
                if (_binding == null || _binding.Fingerprint != id.Fingerprint)
                {
                    _binding = MachineIdentity.BindingFor(id, _inputs, _binding, DateTime.UtcNow.Ticks);
                    SaveBinding(_binding);
                }
            }
            return id;
        }

        private static IdentityBinding Binding()
        {
            // Makes sure ResolveIdentity has run, since that is what fills _binding.
            Identity();
            lock (IdGate) { return _binding; }
        }

        private static void BindKey(string key)
        {
            MachineId id = Identity();
            lock (IdGate)
            {
                if (ReadOnly || !id.Bindable) return;
                // The held binding is reused only when it belongs to this fingerprint; otherwise a
                // new one is built with no previous binding.
                IdentityBinding b = _binding != null && _binding.Fingerprint == id.Fingerprint
                    ? _binding
                    : MachineIdentity.BindingFor(id, _inputs, null, DateTime.UtcNow.Ticks);
                b.Key = key ?? "";
                _binding = b;
                SaveBinding(b);
            }
        }

        private static IdentityBinding LoadBinding()
        {
            try
            {
                if (!File.Exists(BindingPath)) return null;
                // A blob that cannot be unprotected yields null, the same as a missing file.
                byte[] plain = MachineVault.Unprotect(File.ReadAllBytes(BindingPath), BindingEntropy);
                return plain == null ? null : IdentityBinding.Parse(Encoding.UTF8.GetString(plain));
            }
            catch (Exception) { return null; }
        }

        private static void SaveBinding(IdentityBinding b)
        {
            if (ReadOnly) return;
            try
            {
                Directory.CreateDirectory(Store.DataDir);
                File.WriteAllBytes(BindingPath,
                    MachineVault.Protect(Encoding.UTF8.GetBytes(b.ToText()), BindingEntropy));
            }
            catch (Exception ex) { Store.Log("license binding: " + ex.Message); }
        }

        internal static void ResetIdentity()
        {
            // The next Identity() call resolves the identity and reloads the binding again.
            lock (IdGate) { _id = null; _inputs = null; _binding = null; }
            ForgetTier();
        }

        /// <summary>The earlier of two dates.</summary>
        private static DateTime Min(DateTime a, DateTime b)
        {
            return a <= b ? a : b;
        }

        /// <summary>Keeps the license out of the registry.</summary>
        internal static bool NoRegistry = false;

        /// <summary>When set, nothing is written: no registry value, license file
        /// or binding.</summary>
        internal static bool ReadOnly = false;
    }
}
