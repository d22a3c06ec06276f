/*
 * MachineVault seals data with DPAPI under machine scope, and its entropy is a SHA-256 hash of a
 * fixed prefix, a purpose and a guid. Unprotect turns an empty blob or any failure into null.
 * InstallIdStore seals a 32-character ASCII id with that entropy and keeps it in a file under Dir.
 * Unless registry use is switched off, it also keeps it as Base64 in a current-user registry
 * value. Load tries the file first and then the registry, and copies an id found only in the
 * registry back to the file when writing is allowed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    // DPAPI under the local machine's scope: what was sealed here opens on this machine only. The entropy is the purpose and the machine guid, so a blob
    // sealed for one purpose will not open under another. A null answer means the seal did not open.
    public static class MachineVault
    {
        public static byte[] Protect(byte[] data, byte[] entropy)
        {
            // Unlike Unprotect, this does not catch failures; they reach the caller.
            return ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine);
        }

        public static byte[] Unprotect(byte[] blob, byte[] entropy)
        {
            // A null or empty blob returns null without calling DPAPI, and any exception from a
            // wrong machine, wrong entropy or damaged data also becomes null.
            try { return blob == null || blob.Length == 0 ? null : ProtectedData.Unprotect(blob, entropy, DataProtectionScope.LocalMachine); }
            catch (Exception) { return null; }
        }

        public static byte[] Entropy(string purpose, string guid)
        {
            // The parts are joined with '|', so a different purpose or guid gives a different
            // 32-byte hash.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("SolsaTec|" + purpose + "|" + guid));
        }
    }

    // The id of this installation, sealed to the machine and kept in a file, with a copy in the registry.
    public sealed class InstallIdStore : IInstallIdStore
    {
        private readonly string _guid;
        private const string RegValue = "iid";

        /// <summary>
        /// A null guid is kept as an empty string, so the entropy and Length checks never see null.
        /// </summary>
        public InstallIdStore(string cleanedMachineGuid) { _guid = cleanedMachineGuid ?? ""; }

        /// <summary>
        /// An IdentityDir set on License takes precedence over the common application data folder.
        /// </summary>
        public static string Dir { get { return License.IdentityDir ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), BrandPack.DataFolder); } }
        private static string FilePath { get { return System.IO.Path.Combine(Dir, "machine.id"); } }

        public string Load()
        {
            string id = Open(ReadFile());
            if (id != null) return id;
            id = Open(ReadReg());
            // Only the file is rewritten (file true, registry false), and not in read-only mode;
            // if that write fails, the id is still returned.
            if (id != null && !License.ReadOnly)
            {
                try { Write(id, true, false); }
                catch (Exception) { /* could not be kept in the file: it still works from the registry */ }
            }
            // Null when neither the file nor the registry holds a blob that opens.
            return id;
        }

        public bool Save(string id)
        {
            if (License.ReadOnly) return false;
            // True if at least one of the file or the registry was written.
            return Write(id, true, true);
        }

        private string Open(byte[] blob)
        {
            if (blob == null) return null;
            byte[] plain = MachineVault.Unprotect(blob, MachineVault.Entropy("install-id", _guid));
            // When the guid is not empty, a blob that fails with it is tried again with entropy
            // built from an empty guid.
            if (plain == null && _guid.Length > 0) plain = MachineVault.Unprotect(blob, MachineVault.Entropy("install-id", ""));
            if (plain == null) return null;
            string id = Encoding.ASCII.GetString(plain);
            // Any text that is not exactly 32 characters long counts as a seal that did not open.
            return id.Length == 32 ? id : null;
        }

        private bool Write(string id, bool file, bool reg)
        {
            // New writes always use entropy from the current guid, even when the id was opened
            // through the empty-guid fallback.
            byte[] blob = MachineVault.Protect(Encoding.ASCII.GetBytes(id), MachineVault.Entropy("install-id", _guid));
            bool ok = false;
            if (file)
            {
                try { System.IO.Directory.CreateDirectory(Dir); System.IO.File.WriteAllBytes(FilePath, blob); ok = true; }
                catch (Exception ex) { Store.Log("install id file: " + ex.Message); }
            }
            // The registry copy is skipped entirely when License.NoRegistry is set; the result
            // then depends only on the file write.
            if (reg && !License.NoRegistry)
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(License.RegPath))
                        if (k != null) { k.SetValue(RegValue, Convert.ToBase64String(blob), Microsoft.Win32.RegistryValueKind.String); ok = true; }
                }
                catch (Exception ex) { Store.Log("install id registry: " + ex.Message); }
            }
            return ok;
        }

        private static byte[] ReadFile()
        {
            try { return System.IO.File.Exists(FilePath) ? System.IO.File.ReadAllBytes(FilePath) : null; }
            catch (Exception) { return null; }
        }

        private static byte[] ReadReg()
        {
            if (License.NoRegistry) return null;
            // Invalid Base64 or a registry error is caught and treated as a missing value.
            try { using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(License.RegPath)) { object v = k == null ? null : k.GetValue(RegValue); return v == null ? null : Convert.FromBase64String(v.ToString()); } }
            catch (Exception) { return null; }
        }
    }
}
