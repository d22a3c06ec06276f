/*
 * Run goes through the move in order, stopping at the first step that fails or that the user
 * declines: admin check, confirmation, backup, pairing, upload, then saving cloud mode and closing
 * the owner form. Upload copies products, customers and settings on the UI thread, then runs Work
 * on a thread-pool worker behind a modal progress window. Work sends each record through Try,
 * which counts results into one shared Tally. The worker writes the Tally while the window is
 * open, and Run reads it only after the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Moving a local shop to a cloud account: a safety backup of the data folder first,
    /// then pairing this PC with the account (when it is not yet), then the shop's products (with
    /// their pictures), customers and shop settings go up, and the till switches to cloud mode at
    /// the next start. Accounts are made on the web, so users do not move. Nothing local is
    /// deleted: the backup and the data folder stay as they were.</summary>
    public static class MoveToCloud
    {
        /// <summary>What went up.</summary>
        private sealed class Tally
        {
            /// <summary>
            /// Already counts records the account held before; they are counted apart from Failed
            /// and from the success counts.
            /// </summary>
            public int Products, Pictures, Customers, Settings, Already, Failed;
            public string LastError = "";
        }

        public static void Run(IWin32Window owner)
        {
            if (Store.CloudMode) { BigMsg.Info(owner, L.T("move_already_cloud")); return; }
            if (!Ui.RequireAdmin(owner)) return;
            if (!BigMsg.Confirm(owner, L.T("move_confirm", Store.Products.Count, Store.Customers.Count))) return;

            string backup;
            // The backup comes before pairing or any upload, so if it fails nothing has been
            // changed.
            try { backup = Backup.Create(Store.BackupsDir); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(owner, L.T("move_backup_failed", ex.Message), ex);
                return;
            }
            Store.Log("move to cloud: safety backup " + backup);

            // This continues when the PC is already paired, when CloudLink.Init succeeds, or when
            // the user pairs in PairForm; it stops only if all three fail.
            if (!CloudLink.Paired && !CloudLink.Init() && !PairForm.Run(owner)) return;
            if (CloudLink.Api == null) { BigMsg.Info(owner, L.T("move_not_paired")); return; }

            Tally t = Upload(owner);
            string report = L.T("move_report", t.Products, t.Pictures, t.Customers, t.Settings, t.Already, t.Failed)
                + (t.LastError.Length > 0 ? "\n" + t.LastError : "");
            Store.Log("move to cloud: " + report.Replace("\n", " | "));
            // When there were failures, the user must agree to switch; declining leaves the shop
            // in local mode.
            if (t.Failed > 0 && !BigMsg.Confirm(owner, report + "\n\n" + L.T("move_switch_anyway"))) return;

            Store.Settings.Set("mode", "cloud");
            try { Store.Settings.Save(); }
            catch (Exception ex) { Store.Log(ex); BigMsg.Error(owner, ex.Message, ex); return; }
            // The report is repeated here only when there were no failures, since the confirm
            // above has already shown it otherwise.
            BigMsg.Info(owner, (t.Failed > 0 ? "" : report + "\n\n") + L.T("move_done", backup) + "\n\n" + CT.T("mode_restart"));
            Form f = owner as Form;
            if (f != null) f.Close();
        }

        // The upload runs on a worker thread behind a small window that shows how far it got.
        private static Tally Upload(IWin32Window owner)
        {
            Tally t = new Tally();
            // Copies are taken so the worker never walks the live collections.
            List<Product> products = new List<Product>(Store.Products);
            List<Customer> customers = new List<Customer>(Store.Customers);
            Dictionary<string, string> settings = Store.Settings.Snapshot();
            // The extra step is the single settings upload.
            int total = products.Count + customers.Count + 1;

            using (Form f = new Form())
            {
                Ui.Setup(f, false);
                f.Text = L.T("move_btn");
                // With no close box, the window cannot be dismissed in the middle of the upload.
                f.ControlBox = false;
                f.ClientSize = new Size(480, 150);
                f.BackColor = Ui.Panel;
                TableLayoutPanel root = Ui.Table(1, 2);
                Ui.Rows(root, -100, 40);
                root.Padding = new Padding(16);
                Label what = Ui.WrapLbl(L.T("working"), 12f, false, ContentAlignment.MiddleLeft);
                ProgressBar bar = new ProgressBar { Dock = DockStyle.Fill, Maximum = Math.Max(1, total), Style = ProgressBarStyle.Continuous };
                root.Controls.Add(what, 0, 0);
                root.Controls.Add(bar, 0, 1);
                f.Controls.Add(root);

                int done = 0;
                Action<string> step = delegate(string text)
                {
                    // Interlocked is used because step runs on the worker thread.
                    int d = Interlocked.Increment(ref done);
                    try
                    {
                        // The update is sent to the UI thread. If the window is already gone, the
                        // InvalidOperationException is ignored.
                        f.BeginInvoke((MethodInvoker)delegate
                        {
                            bar.Value = Math.Min(bar.Maximum, d);
                            what.Text = text;
                        });
                    }
                    catch (InvalidOperationException) { }
                };
                // The worker starts only once the window is shown, so its handle exists before any
                // BeginInvoke.
                f.Shown += delegate
                {
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        // An exception escaping Work ends the rest of the upload; it is recorded
                        // in the tally and logged.
                        try { Work(t, products, customers, settings, step); }
                        catch (Exception ex) { t.Failed++; t.LastError = ex.Message; Store.Log(ex); }
                        // Setting DialogResult closes the window and lets ShowDialog return.
                        try { f.BeginInvoke((MethodInvoker)delegate { f.DialogResult = DialogResult.OK; }); }
                        catch (InvalidOperationException) { }
                    });
                };
                f.ShowDialog(owner);
            }
            return t;
        }

        private static void Work(Tally t, List<Product> products, List<Customer> customers,
            Dictionary<string, string> settings, Action<string> step)
        {
            CloudClient api = CloudLink.Api;
            foreach (Product p in products)
            {
                step(L.T("move_step_product", p.Name));
                // If the product is not created, or already exists, its picture is skipped.
                if (!Try(t, delegate { api.ProductCreate(CloudMap.ProductToJson(p, 0, true)); })) continue;
                t.Products++;
                // The stored picture path is relative to the images folder; both kinds of slash
                // become this system's separator.
                string pic = Fmt.IsBlank(p.Image) ? null
                    : Path.Combine(Path.Combine(Store.DataDir, "images"), p.Image.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
                if (pic != null && File.Exists(pic))
                {
                    byte[] bytes = File.ReadAllBytes(pic);
                    // Only .jpg and .jpeg are sent as JPEG; every other file is labelled PNG.
                    string mime = pic.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || pic.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
                        ? "image/jpeg" : "image/png";
                    if (Try(t, delegate { api.ProductPicture(p.Id, bytes, mime); })) t.Pictures++;
                }
            }
            foreach (Customer c in customers)
            {
                step(L.T("move_step_customer", c.Name));
                if (Try(t, delegate { api.CustomerCreate(c.Name, c.Phone, c.Note, c.TaxNo, c.Wholesale); })) t.Customers++;
            }
            step(L.T("move_step_settings"));
            Dictionary<string, object> shop = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> kv in settings)
                if (!CloudSettings.LocalOnly(kv.Key)) shop[kv.Key] = kv.Value;
            // All shop settings go in one call, so Settings counts keys sent rather than calls.
            if (shop.Count > 0 && Try(t, delegate { api.SettingsPatch(shop); })) t.Settings = shop.Count;
        }

        // One call to the cloud: true when it went through. A record the account already holds
        // counts as moved before; anything else is a failure noted for the report.
        private static bool Try(Tally t, Action call)
        {
            try
            {
                call();
                return true;
            }
            catch (CloudException ex)
            {
                // A conflict returns false, so callers neither count the record as uploaded nor
                // upload its picture.
                if (ex.Code == "conflict" || ex.Code == "exists" || ex.Status == 409) { t.Already++; return false; }
                t.Failed++;
                t.LastError = ex.Code + ": " + ex.Message;
                // A network error is counted first and then rethrown, which stops the whole of
                // Work instead of failing record after record.
                if (ex.Network) throw;
                return false;
            }
        }
    }
}
