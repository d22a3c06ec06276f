using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Management;
using System.IO;

namespace ZalteRio
{
    // The machine's identity sources: two WMI reads, the SMBIOS firmware table, the registry's machine guid and the system volume serial.
    public sealed class MachineSources : IMachineSources
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, byte[] buffer, uint bufferSize);

        // The time the two WMI reads get together, counted from when they were started.
        public int BudgetMs = 3000;

        private static readonly object Gate = new object();
        private static Thread _cpuThread;
        private static Thread _boardThread;
        private static Reading? _cpu;
        private static Reading? _board;
        private static long _started;

        // Starts the two WMI reads once, each on its own background thread.
        public static void Warm()
        {
            lock (Gate)
            {
                // Only the first call starts the threads; later calls reuse their results, even
                // failed ones.
                if (_cpuThread != null) return;
                _started = Environment.TickCount;
                _cpuThread = Start("Win32_Processor", "ProcessorId", r => { _cpu = r; });
                _boardThread = Start("Win32_BaseBoard", "SerialNumber", r => { _board = r; });
            }
        }

        private static Thread Start(string cls, string prop, Action<Reading> done)
        {
            var t = new Thread(delegate ()
            {
                Reading r = Wmi(cls, prop);
                // The result is stored under the same lock that Await reads it under.
                lock (Gate) { done(r); }
            });
            t.IsBackground = true;
            t.Name = "wmi " + cls;
            try { t.Start(); }
            catch (Exception ex) { done(Reading.Failed("thread: " + ex.Message)); }
            return t;
        }

        // Waits only for what is left of the budget since the reads were started.
        private static Reading Await(Thread t, Func<Reading?> result, int budgetMs)
        {
            // TickCount wraps around; the unchecked subtraction still gives the elapsed time
            // across a wrap. With the reads started 1200 ms ago and a 3000 ms budget, it waits
            // 1800 ms.
            int left = budgetMs - unchecked(Environment.TickCount - (int)_started);
            if (left > 0 && t != null && t.IsAlive)
            {
                try { t.Join(left); }
                catch (Exception) { /* an interrupted wait is just a read that did not finish in time */ }
            }
            lock (Gate)
            {
                Reading? r = result();
                // A read still running when the budget ends is reported as failed; its thread
                // keeps running and may fill in the value for a later call.
                return r.HasValue ? r.Value : Reading.Failed("timeout after " + budgetMs + " ms");
            }
        }

        public string MachineName()
        {
            try { return Environment.MachineName; }
            catch (Exception) { return ""; }
        }

        public Reading ProcessorId() { Warm(); return Await(_cpuThread, () => _cpu, BudgetMs); }
        public Reading BaseboardSerial() { Warm(); return Await(_boardThread, () => _board, BudgetMs); }

        // Volume serial of the disk Windows is installed on, found from the root of the system folder.
        public Reading VolumeSerial()
        {
            try
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                // Falls back to C:\ when the system folder gives no root.
                if (string.IsNullOrEmpty(root)) root = "C:\\";
                uint serial, maxLen, flags;
                var name = new StringBuilder(261);
                var fsName = new StringBuilder(261);
                if (GetVolumeInformation(root, name, name.Capacity, out serial, out maxLen, out flags, fsName, fsName.Capacity))
                    return Reading.Of(serial.ToString("X8"));
                return Reading.Failed("GetVolumeInformation " + Marshal.GetLastWin32Error());
            }
            catch (Exception ex) { return Reading.Failed(ex.GetType().Name + ": " + ex.Message); }
        }

        // The registry's machine guid, read from the 64-bit view on a 64-bit OS so that a 32-bit process is not redirected.
        public Reading MachineGuid()
        {
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey k = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    object v = k == null ? null : k.GetValue("MachineGuid");
                    return v == null ? Reading.Failed("MachineGuid missing") : Reading.Of(v.ToString());
                }
            }
            catch (Exception ex) { return Reading.Failed(ex.GetType().Name + ": " + ex.Message); }
        }

        // The system UUID from the SMBIOS firmware table.
        public Reading SmbiosUuid()
        {
            try
            {
                const uint RsmbSignature = 0x52534D42; // 'RSMB'
                uint need = GetSystemFirmwareTable(RsmbSignature, 0, null, 0);
                // A first call with no buffer asks for the size; a table of zero or over 1 MB is
                // treated as failed.
                if (need == 0 || need > 1024 * 1024) return Reading.Failed("GetSystemFirmwareTable " + Marshal.GetLastWin32Error());
                var buffer = new byte[need];
                uint got = GetSystemFirmwareTable(RsmbSignature, 0, buffer, need);
                if (got == 0 || got > need) return Reading.Failed("GetSystemFirmwareTable " + Marshal.GetLastWin32Error());
                string u = Smbios.SystemUuid(buffer);
                return u == null ? Reading.Failed("no SMBIOS type 1") : Reading.Of(u);
            }
            catch (Exception ex) { return Reading.Failed(ex.GetType().Name + ": " + ex.Message); }
        }

        // One property of one class on the local machine, with timeouts on the connection and the enumeration.
        private static Reading Wmi(string cls, string prop)
        {
            try
            {
                // Each WMI call has its own 3000 ms limits on connecting and enumerating, apart
                // from the shared budget.
                var co = new ConnectionOptions { Timeout = TimeSpan.FromMilliseconds(3000) };
                var scope = new ManagementScope(@"\\.\root\cimv2", co);
                EnumerationOptions enumOptions = new EnumerationOptions();
                enumOptions.Timeout = TimeSpan.FromMilliseconds(3000);
                enumOptions.ReturnImmediately = true;
                enumOptions.Rewindable = false;
                using (var search = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT " + prop + " FROM " + cls), enumOptions))
                using (ManagementObjectCollection rows = search.Get())
                {
                    foreach (ManagementBaseObject row in rows)
                    {
                        object v = row[prop];
                        if (v != null) return Reading.Of(v.ToString());
                    }
                }
                // A class with no rows, or only null values, counts as a successful read with an
                // empty value rather than a failure.
                return Reading.Of("");
            }
            catch (Exception ex) { return Reading.Failed(ex.GetType().Name + ": " + ex.Message); }
        }
    }
}
