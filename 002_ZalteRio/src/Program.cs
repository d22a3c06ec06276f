using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Start reading machine identifiers in the background now, so the value is usually ready by the time it is needed.
            MachineSources.Warm();

            // --selftest: a quick self-check that doesn't open any form.
            if (args != null && args.Length > 0 && (args[0] == "--selftest" || args[0] == "/selftest"))
            {
                // The self-test result becomes the process exit code; return only satisfies the
                // compiler, since Exit does not come back.
                Environment.Exit(SelfTest.Run());
                return;
            }

            // --kitchen: a second instance dedicated to the kitchen (KDS), with its own single-instance lock.
            bool kitchenBoot = args != null && args.Length > 0 && (args[0] == "--kitchen" || args[0] == "/kitchen" || args[0] == "kitchen");
            string mutexPrefix = BrandPack.MutexPrefix;
            bool createdNew2;
            // The mutex is created already owned and stays held until the using block ends, which
            // covers the whole run of the application.
            using (Mutex mutex = new Mutex(true, mutexPrefix + (kitchenBoot ? "-kitchen-instance" : "-single-instance"), out createdNew2))
            {
                // Another instance of the same kind already holds the lock, so this one quits
                // without showing anything. The till and kitchen names differ, so one of each can
                // run at once.
                if (!createdNew2) return;
                // The invariant culture keeps number and date formatting the same on every machine
                // locale.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                WebServer.EnableStrongCrypto();
                // Device hotplug watching: only the main till — the kitchen instance doesn't need it.
                DeviceIntegration.HotplugEnabled = !kitchenBoot;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                ContextHelpUi.Install();
                // UI-thread exceptions are logged and shown but do not end the program.
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
                {
                    // The splash is on top and would hide the error message, so it is closed first.
                    Splash.Close(false);
                    Store.Log(e.Exception);
                    MessageBox.Show(e.Exception.Message, Brand.DesktopTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                // Exceptions from other threads are only logged here; the runtime still ends the
                // process after this handler.
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
                {
                    Store.Log(e.ExceptionObject as Exception);
                };
            if (kitchenBoot)
            {
                Store.KitchenMode = true;
                Splash.Show(true);
                try { Store.Init(); L.Init(); Ui.LoadTheme(); Ui.LoadScale(); }
                catch (Exception ex) { Splash.Close(false); MessageBox.Show(ex.ToString(), Brand.DesktopTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                KitchenForm kds = new KitchenForm();
                Splash.Close(true);
                Application.Run(kds);
                return;
            }

            // Warn when running from a temporary folder (probably launched from inside the zip): data would be lost when it closes.
            if (Store.RunningFromTempFolder() && MessageBox.Show(
                "يبدو أن البرنامج يعمل من مجلد مؤقت (غالباً من داخل الملف المضغوط zip).\n" +
                "لن يتم حفظ المبيعات أو الإعدادات، وستُفقد عند إغلاق البرنامج.\n\n" +
                "من فضلك: فك ضغط المجلد أولاً إلى مكان ثابت مثل C:\\" + BrandPack.Name + " ثم شغّل " + BrandPack.Name + ".exe من هناك.\n\n" +
                "This program is running from a temporary folder (probably launched from inside the zip).\n" +
                "Sales and settings will NOT be saved and are lost when it closes.\n" +
                "Extract the folder to a permanent place (e.g. C:\\" + BrandPack.Name + ") first, then run " + BrandPack.Name + ".exe.\n\n" +
                "المتابعة رغم ذلك؟ / Continue anyway?",
                Brand.DesktopTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            Splash.Show(true);
            try
            {
                Store.Init();
                L.Init();
                Ui.LoadTheme();
                Ui.LoadScale();
            }
            catch (Exception ex)
            {
                Splash.Close(false);
                MessageBox.Show(ex.ToString(), Brand.DesktopTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A brand-new installation (no users and no mode chosen yet) asks which mode fits: local only, or cloud.
            if (!Store.CloudMode && !Store.HasUsers() && Store.Settings.Get("mode", "") == "")
            {
                Splash.Close(true);
                string picked = ModePickForm.Run(null);
                if (picked == null) return; // Cancel
                Store.Settings.Set("mode", picked);
                Store.Settings.Save();
                if (picked == "cloud")
                {
                    // Store and language are loaded again because the settings now say cloud,
                    // which changes what Init loads.
                    try { Store.Init(); L.Init(); }
                    catch (Exception ex) { MessageBox.Show(ex.ToString(), Brand.DesktopTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                }
            }

            // CLOUD mode: pair if needed, load the bundle, sign in and run the same UI.
            if (Store.CloudMode)
            {
                // RunCloud runs the main window itself, so a false result ends Main here and the
                // local start below never runs after a cloud session.
                if (!RunCloud()) return;
                // Reached only when the user chose local mode during pairing, so the local data is
                // loaded again before the local start.
                try { Store.Init(); L.Init(); Ui.LoadTheme(); Ui.LoadScale(); }
                catch (Exception ex) { Store.Log(ex); MessageBox.Show(ex.ToString(), Brand.DesktopTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            }
            // The stock check runs on a pool thread so it doesn't hold up start-up; its errors are
            // only logged.
            ThreadPool.QueueUserWorkItem(delegate { try { StockLog.Check(); } catch (Exception ex) { Store.Log(ex); } });
            // Finishes a pending update.
            if (UpdateCheck.InstallPending(false)) { Splash.Close(false); return; }
            // A blocked license opens its dialog before the login window.
            if (License.Blocked())
            {
                Splash.Close(false);
                if (!BlockedForm.Run(null)) return;
            }
            // A reverted trial must enter an activation key now.
            if (License.Current().Mode == LicenseMode.RevertedTrial)
            {
                Splash.Close(false);
                if (!ActivationForm.Run(null, true)) return;
            }
            // From here on the splash must be gone, because the next windows need input from the
            // user.
            Splash.Close(true);
            if (!Store.HasUsers())
            {
                // First run: enter the store data and the owner's account before anything else.
                if (FirstRunForm.Run(null) == null) return; // Cancel — the program closes
                // Then the store type, if none is set yet.
                if (Fmt.IsBlank(Store.Settings.Get("store_type", ""))) StoreTypePickForm.Run(null, true);
                PrinterHelp.OfferOnFirstRun(null);
                CatalogPicker.OfferOnFirstRun(null);
            }
            else
            {
                // Every later start: the login window.
                User u = LoginForm.SignIn(null);
                if (u == null) return; // Cancel — closes
                Session.Current = u;
            }

            // A kitchen server that fails to start is only logged, so the till still opens without
            // it.
            KitchenServer kitchen = null;
            if (Store.KitchenEnabled)
            {
                try
                {
                    kitchen = new KitchenServer();
                    // Port 8077 is used when the kitchen_port setting is absent.
                    kitchen.Start(Store.Settings.GetInt("kitchen_port", 8077));
                }
                catch (Exception ex) { Store.Log("kitchen server start: " + ex.Message); }
            }
            WebServer.ApplySettings();
            try { Store.RepairCredit(); } catch (Exception ex) { Store.Log(ex); }
            // The splash comes back only if building MainForm is slow (250 and 500 are passed as
            // its timings), and it is closed right after construction.
            Splash.ShowLater(250, 500);
            MainForm form = new MainForm();
            Splash.Close(true);
            Application.Run(form);
            // These servers are stopped only once the main window closes, so they live exactly as
            // long as the sales session.
            if (kitchen != null) kitchen.Stop();
            WebServer.Stop();
            }
        }

        // CLOUD start: pair if needed, load the bundle (falling back to the local cache when the network or server fails), sign in and run the main window. Returns false when the user cancels or when the app has finished running.
        private static bool RunCloud()
        {
            if (!CloudLink.Init())
            {
                Splash.Close(true);
                PairForm.StartAnswer a = PairForm.AtStart();
                // Choosing local mode returns true so Main carries on; with CloudMode presumably
                // still set, any other answer but a pairing ends the program.
                if (a != PairForm.StartAnswer.Paired) return a == PairForm.StartAnswer.Local;
            }
            while (true)
            {
                try
                {
                    CloudLink.LoadBundle();
                }
                catch (CloudException ex)
                {
                    Store.Log("cloud start: " + ex.Code + " " + ex.Message);
                    // A 401 or "revoked" means this computer is no longer accepted, so retrying
                    // the same identity would fail forever; the identity is dropped and pairing
                    // starts over.
                    if (ex.Status == 401 || ex.Code == "revoked")
                    {
                        // The computer itself is blocked/unlinked: forget the pairing and pair again.
                        Splash.Close(false);
                        BigMsg.Error(null, ex.Text, ex);
                        CloudLink.DeleteIdentity();
                        PairForm.StartAnswer a = PairForm.AtStart();
                        if (a != PairForm.StartAnswer.Paired) return a == PairForm.StartAnswer.Local;
                        // After a fresh pairing the loop tries the bundle again with the new
                        // identity.
                        continue;
                    }
                    // Network or server failure: start from the cached copy if there is one.
                    if ((ex.Network || ex.ServerSide) && CloudLink.LoadBundleFromCache())
                    {
                        Splash.Close(false);
                        // CachedAt is cut to its first 16 characters with 'T' replaced by a space,
                        // so "2024-05-01T09:30:12" shows as "2024-05-01 09:30"; shorter values are
                        // shown as they are.
                        BigMsg.Info((IWin32Window)null, CT.T("start_from_cache", CloudOffline.CachedAt.Length >= 16 ? CloudOffline.CachedAt.Substring(0, 16).Replace('T', ' ') : CloudOffline.CachedAt));
                        break;
                    }
                    Splash.Close(false);
                    // Each failed attempt asks the user; only a refusal leaves the loop, so a
                    // persistent failure keeps offering to retry.
                    if (!BigMsg.Confirm(null, CT.T("connect_failed", CloudLink.Explain(ex)))) return false;
                    continue;
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    Splash.Close(false);
                    if (!BigMsg.Confirm(null, CT.T("connect_failed", ex.Message))) return false;
                    continue;
                }
                break;
            }
            Ui.LoadTheme();
            Ui.LoadScale();
            Splash.Close(true);
            User cu = LoginForm.SignIn(null);
            if (cu == null) { CloudLink.Stop(); return false; }
            Session.Current = cu;
            KitchenServer kit = null;
            if (Store.KitchenEnabled)
            {
                try { kit = new KitchenServer(); kit.Start(Store.Settings.GetInt("kitchen_port", 8077)); }
                catch (Exception ex) { Store.Log("kitchen server start: " + ex.Message); }
            }
            Splash.ShowLater(250, 500);
            MainForm cform = new MainForm();
            Splash.Close(true);
            Application.Run(cform);
            if (kit != null) kit.Stop();
            CloudLink.Stop();
            // The main window has already run and closed here, so false also tells Main to exit
            // instead of starting a second main window.
            return false;
        }
    }
}
