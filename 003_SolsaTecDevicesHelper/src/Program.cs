/*
 * Runs one device action picked by the parsed command: setup, a test receipt followed by
 * detection, or plain detection. Setup holds a machine-wide named mutex. It installs the bundled
 * CH341 driver with pnputil unless a stamp file shows this exact INF was already installed, then
 * runs DeviceSetup and merges the earlier errors into its report. Errors from every path are
 * appended to log.txt in the data directory. Output is JSON, a tab-separated device table, or
 * nothing when quiet.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using SolsaTec.Devices;

namespace SolsaTec.Devices.Helper
{
    static class Program
    {
        /// <summary>
        /// Folder for log.txt, the driver stamp and the setup report; it is assigned in Main right
        /// after argument parsing.
        /// </summary>
        private static string data;

        private static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(data);
                // Carriage returns and line feeds become spaces so each message stays on one log
                // line.
                File.AppendAllText(Path.Combine(data, "log.txt"), DateTime.Now.ToString("s") + " devices: " + message.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine, Encoding.UTF8);
            }
            catch { /* logging is optional */ }
        }

        public static int Main(string[] args)
        {
            SupportCommand command;
            // A parse failure prints only its message and exits with 2 before the data directory
            // is resolved or anything is logged.
            try { command = SupportCommand.Parse(args); }
            catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 2; }
            data = DeviceFiles.DataDirectory(AppDomain.CurrentDomain.BaseDirectory);
            DeviceReport report = new DeviceReport();
            try
            {
                WindowsBackend backend = new WindowsBackend();
                if (command.Action == "setup")
                {
                    using (Mutex setup = new Mutex(false, @"Global\" + DeviceBrand.MutexPrefix + "-DeviceSetup"))
                    {
                        bool owned = false;
                        try
                        {
                            // A zero timeout means a second setup fails at once instead of
                            // waiting; an abandoned mutex still grants ownership, so it is treated
                            // as owned.
                            try { owned = setup.WaitOne(0); }
                            catch (AbandonedMutexException) { owned = true; }
                            if (!owned) throw new InvalidOperationException("Device setup is already running.");
                            string inf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"drivers\ch341\CH341SER.INF");
                            string stamp = Path.Combine(data, "ch341-driver.ok");
                            // The signature is the INF's byte length and UTC write ticks joined by
                            // a colon, for example "4096:" followed by the tick count; it is empty
                            // when the INF is absent, which forces installed to false below.
                            string signature = File.Exists(inf) ? new FileInfo(inf).Length + ":" + File.GetLastWriteTimeUtc(inf).Ticks : "";
                            bool installed = false;
                            // Any read failure leaves installed false, so pnputil is simply run
                            // again.
                            try { installed = signature.Length > 0 && File.Exists(stamp) && File.ReadAllText(stamp).Trim() == signature; } catch { }
                            if (installed) Log("CH341 driver already installed (not run again)");
                            else if (File.Exists(inf))
                            {
                                try
                                {
                                    // pnputil gets at most 60000 ms.
                                    int code = WindowsSpooler.RunSystem("pnputil.exe", "/add-driver " + WindowsSpooler.Quote(inf) + " /install", 60000);
                                    Log("CH341 driver exit " + code);
                                    // Only exit code 0 writes the stamp, so a 3010 result is not
                                    // stamped and the next setup runs pnputil again.
                                    if (code == 0) { try { File.WriteAllText(stamp, signature); } catch { } }
                                    if (code == 3010)
                                    {
                                        report.errors.Add("CH341 driver reports a pending restart; SolsaTec did not request a reboot.");
                                    }
                                }
                                catch (Exception exception) { report.errors.Add("CH341: " + exception.Message); Log(exception.Message); }
                            }
                            else { report.errors.Add("CH341 driver package is not included in this build."); Log(report.errors[report.errors.Count - 1]); }
                            // Preserve driver-install diagnostics recorded above.
                            var priorErrors = report.errors;
                            // DeviceSetup.Run returns a new report, which is why the driver errors
                            // were saved first; they end up after setup's own errors.
                            report = DeviceSetup.Run(backend, Log);
                            // Preserve diagnostics recorded before this call.
                            report.errors.AddRange(priorErrors);
                            string priorPath = Path.Combine(data, "device-setup.json");
                            // When setup picked no first receipt queue, the earlier report's queue
                            // is reused, but only if that queue is still a ready receipt printer
                            // in the new device list.
                            if (report.firstReceiptQueue.Length == 0 && File.Exists(priorPath))
                            {
                                try
                                {
                                    string queue = DeviceJson.Read<DeviceReport>(File.ReadAllText(priorPath)).firstReceiptQueue;
                                    if (System.Linq.Enumerable.Any(report.devices, d => d.role == "receipt_printer" && d.queueName == queue && d.ready))
                                        report.firstReceiptQueue = queue;
                                }
                                catch (Exception exception) { Log("Previous result: " + exception.Message); }
                            }
                            // The report is written while the mutex is still held, so concurrent
                            // setups cannot interleave writes.
                            DeviceFiles.WriteReport(data, report);
                        }
                        finally { if (owned) setup.ReleaseMutex(); }
                    }
                }
                else if (command.Action == "test")
                {
                    // The test print runs first, so a failure here skips detection and the
                    // exception message becomes the only error.
                    WindowsSpooler.TestReceipt(command.Queue);
                    report = backend.Detect();
                }
                else
                {
                    report = backend.Detect();
                }
            }
            catch (Exception exception) { report.errors.Add(exception.Message); Log(exception.Message); }
            foreach (string error in report.errors) Log(error);
            if (command.Json)
            {
                Console.WriteLine(DeviceJson.Write(report));
            }
            else if (!command.Quiet)
            {
                foreach (FoundDevice device in report.devices)
                {
                    Console.WriteLine(device.role + "\t" + device.vendor + " " + device.model + "\t" + device.port + "\t" + device.queueName + "\t" + device.status);
                }
                foreach (string error in report.errors) Console.Error.WriteLine(error);
            }
            // Quiet mode always exits 0, even with errors; otherwise any error gives 1.
            return command.Quiet ? 0 : (report.errors.Count == 0 ? 0 : 1);
        }
    }
}
