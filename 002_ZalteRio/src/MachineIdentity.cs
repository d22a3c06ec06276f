using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// Turns what the machine tells about itself into the licence identity (a fingerprint and
    /// the request code made from it). In order of preference:
    /// v2 = the firmware's system uuid with Windows' machine guid; v1 = the computer name,
    /// processor id, board serial and system volume serial; install = a random id made once for
    /// this installation and sealed to the machine (what is left where the hardware cannot be
    /// read, e.g. without WMI). A binding from an earlier run keeps its fingerprint while at least
    /// two of its parts still match, and an existing licence file keeps the fingerprint that
    /// opens it, so a changed part or a lost source never moves the licence.
    /// </summary>
    public static class MachineIdentity
    {
        /// <summary>What was read from the machine.</summary>
        public sealed class Inputs
        {
            public string Name = "";
            public Reading Cpu, Board, Volume, GuidRead, SmbiosRead;

            /// <summary>The raw Windows machine guid ("" when it could not be read).</summary>
            public string Guid { get { return GuidRead.Ok ? GuidRead.Text ?? "" : ""; } }

            /// <summary>True when every v1 source gave a value.</summary>
            public bool V1Complete { get { return Name.Length > 0 && Cpu.Usable && Board.Usable && Volume.Usable; } }

            public bool V2Complete { get { return SmbiosRead.Usable && Clean(Guid).Length > 0; } }

            /// <summary>The sources that failed, for the log.</summary>
            public string Failures()
            {
                var l = new List<string>();
                if (!Cpu.Usable) l.Add("cpu: " + Why(Cpu));
                if (!Board.Usable) l.Add("board: " + Why(Board));
                if (!Volume.Usable) l.Add("volume: " + Why(Volume));
                if (!GuidRead.Usable) l.Add("guid: " + Why(GuidRead));
                if (!SmbiosRead.Usable) l.Add("smbios: " + Why(SmbiosRead));
                return string.Join("; ", l.ToArray());
            }

            static string Why(Reading r) { return r.Ok ? "empty" : (r.Error ?? ""); }
        }

        public static Inputs Read(IMachineSources s)
        {
            var i = new Inputs();
            try { i.Name = (s.MachineName() ?? "").Trim(); } catch (Exception) { i.Name = ""; }
            i.Cpu = Safe(s.ProcessorId);
            i.Board = Safe(s.BaseboardSerial);
            i.Volume = Safe(s.VolumeSerial);
            i.GuidRead = Safe(s.MachineGuid);
            i.SmbiosRead = Safe(s.SmbiosUuid);
            return i;
        }

        static Reading Safe(Func<Reading> f)
        {
            try { return f(); }
            catch (Exception ex) { return Reading.Failed(ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>A guid in lower case without braces; "" when it is not a guid or all zeros.</summary>
        public static string Clean(string guid)
        {
            Guid g;
            if (string.IsNullOrWhiteSpace(guid) || !System.Guid.TryParse(guid.Trim(), out g) || g == System.Guid.Empty) return "";
            return g.ToString("D");
        }

        public static string V1Fingerprint(string name, string cpu, string board, string volume)
        {
            return Hash("v1|" + Norm(name) + "|" + Norm(cpu) + "|" + Norm(board) + "|" + Norm(volume));
        }

        static string V2Fingerprint(string smbios, string guid) { return Hash("v2|" + Norm(smbios) + "|" + Clean(guid)); }

        static string InstallFingerprint(string id) { return Hash("install|" + Norm(id)); }

        static string Norm(string s) { return (s ?? "").Trim().ToUpperInvariant(); }

        static string Hash(string s)
        {
            return TillSigning.Sha256Hex(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>The short hash of one part, as a binding keeps it.</summary>
        static string Part(string name, string value) { return Hash("part|" + name + "|" + Norm(value)).Substring(0, 16); }

        static Dictionary<string, string> Parts(Inputs i, string installFingerprint)
        {
            var p = new Dictionary<string, string>(StringComparer.Ordinal);
            if (i.Name.Length > 0) p["name"] = Part("name", i.Name);
            if (i.Cpu.Usable) p["cpu"] = Part("cpu", i.Cpu.Text);
            if (i.Board.Usable) p["board"] = Part("board", i.Board.Text);
            if (i.Volume.Usable) p["volume"] = Part("volume", i.Volume.Text);
            if (Clean(i.Guid).Length > 0) p["guid"] = Part("guid", Clean(i.Guid));
            if (i.SmbiosRead.Usable) p["smbios"] = Part("smbios", i.SmbiosRead.Text);
            if (!string.IsNullOrEmpty(installFingerprint)) p["iid"] = Part("iid", installFingerprint);
            return p;
        }

        static MachineId Make(string kind, string source, string fp, bool bindable, string why)
        {
            return new MachineId
            {
                Kind = kind, Source = source, Fingerprint = fp, Code = LicenseKeys.RequestCodeFor(fp),
                Bindable = bindable, Why = why ?? ""
            };
        }

        /// <summary>Decides this machine's identity (see the class summary).</summary>
        public static MachineId Resolve(Inputs i, IdentityBinding binding, bool haveState, Func<string, bool> opens, IInstallIdStore ids)
        {
            string iid = null;
            try { iid = ids == null ? null : ids.Load(); } catch (Exception) { iid = null; }

            var found = new List<KeyValuePair<string, string>>();   // kind, fingerprint
            if (i.V2Complete) found.Add(new KeyValuePair<string, string>("v2", V2Fingerprint(i.SmbiosRead.Text, i.Guid)));
            if (i.V1Complete) found.Add(new KeyValuePair<string, string>("v1", V1Fingerprint(i.Name, i.Cpu.Text, i.Board.Text, i.Volume.Text)));
            if (!string.IsNullOrEmpty(iid)) found.Add(new KeyValuePair<string, string>("install", InstallFingerprint(iid)));

            // 1. The binding, while this is still the machine it was made on.
            if (binding != null && binding.Fingerprint.Length == 64)
            {
                bool same = false;
                foreach (var f in found) if (f.Value == binding.Fingerprint) same = true;
                int match = 0;
                if (!same)
                {
                    Dictionary<string, string> now = Parts(i, string.IsNullOrEmpty(iid) ? null : InstallFingerprint(iid));
                    foreach (KeyValuePair<string, string> p in binding.Parts)
                    {
                        string v;
                        if (now.TryGetValue(p.Key, out v) && v == p.Value) match++;
                    }
                }
                if (same || match >= 2)
                {
                    MachineId b = Make(binding.Kind.Length > 0 ? binding.Kind : "v1", "binding", binding.Fingerprint, true,
                        same ? "" : "some parts changed since the binding was made");
                    b.FromBinding = true;
                    return b;
                }
            }

            // 2. The fingerprint that opens the licence file already here.
            if (haveState && opens != null)
                foreach (var f in found)
                    if (opens(f.Value)) return Make(f.Key, "state", f.Value, true, "");

            // 3. The best source there is now.
            foreach (var f in found)
                if (f.Key != "install") return Make(f.Key, "full", f.Value, true, "");
            if (!string.IsNullOrEmpty(iid)) return Make("install", "install id", InstallFingerprint(iid), true, i.Failures());

            // 4. No hardware source: a new installation id, kept if it can be stored.
            string made = Ids.New();
            bool kept = false;
            try { kept = ids != null && ids.Save(made); } catch (Exception) { kept = false; }
            if (kept) return Make("install", "install id", InstallFingerprint(made), true, i.Failures());

            // 5. Nothing to keep: the computer name, for this run, not to bind a licence to.
            MachineId m = Make("v1", "partial", V1Fingerprint(i.Name, "", "", ""), false,
                "no machine source and the install id could not be stored; " + i.Failures());
            m.Ephemeral = true;
            return m;
        }

        /// <summary>A binding for the identity, carrying over the key of the previous one.</summary>
        public static IdentityBinding BindingFor(MachineId id, Inputs i, IdentityBinding previous, long ticks)
        {
            return new IdentityBinding
            {
                Fingerprint = id.Fingerprint,
                Kind = id.Kind,
                Key = previous != null ? previous.Key ?? "" : "",
                MadeTicks = ticks,
                Parts = Parts(i ?? new Inputs(), id.Kind == "install" ? id.Fingerprint : null),
            };
        }
    }
}
