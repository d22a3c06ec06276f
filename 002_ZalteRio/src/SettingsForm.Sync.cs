using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using SolsaTec.Devices;
using SolsaTec.Devices.Hal.Drawer;
using SolsaTec.Devices.Hal.Printer;

namespace ZalteRio
{
    // Full in-app administration: Shop · Products · Invoice · Users · Printer · Drawer · Scale · Account.
    public partial class SettingsForm : Form
    {
        // ---------------------------------------------------------------------
        // Small reusable bits
        // ---------------------------------------------------------------------

        /// <summary>A single-column row whose control must be allowed to shrink, so a long message wraps instead of pushing the button off the tab.</summary>
        private void AddFlow(FlowLayoutPanel f)
        {
            // The row index is taken before RowCount is raised, so the panel goes into the newly
            // added row.
            int r = _syncTable.RowCount++;
            _syncTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            f.Dock = DockStyle.Fill;
            f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            f.Margin = new Padding(0, 4, 0, 4);
            _syncTable.Controls.Add(f, 1, r);
        }

        /// <summary>A failure that is about the NETWORK reads the same whether the cloud refused or never answered.</summary>
        private static string CloudText(string problem)
        {
            // Only the "not_available" answer is replaced by the offline text; any other problem
            // is shown as it came.
            return problem == "not_available" ? L.T("ds_offline") : problem;
        }

        /// <summary>The code as a number anyone can read, the order-link under it, a QR of that link beside it.</summary>
        private void AddCode(object a)
        {
            string code = JsonText.Str(a, "code"), link = JsonText.Str(a, "link");
            int r = _syncTable.RowCount++;
            // A fixed 230 row height holds the QR picture, whose column is 220 wide.
            _syncTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 230));

            TableLayoutPanel row = Ui.Table(2, 1);
            // The code and its help text take the rest of the width; the picture column is held at
            // 220.
            Ui.Cols(row, new float[] { -100, 220 });

            TableLayoutPanel left = Ui.Table(1, 2);
            Ui.Rows(left, new float[] { 70, -100 });
            Label big = Ui.Lbl(code, 30, true, ContentAlignment.MiddleCenter);
            big.RightToLeft = RightToLeft.No; // a code read left to right on an Arabic line
            big.ForeColor = Ui.Dark;
            big.Font = new Font("Consolas", 30, FontStyle.Bold);
            big.Name = "syncCode";
            left.Controls.Add(big, 0, 0);
            // When the answer has no positive "minutes" value, the help text says 15.
            Label rest = Ui.WrapLbl(L.T("ds_code_help", new object[] { JsonText.Long(a, "minutes") > 0 ? JsonText.Long(a, "minutes") : 15 }) + "\r\n" + link, 11);
            rest.ForeColor = Ui.Gray;
            left.Controls.Add(rest, 0, 1);
            row.Controls.Add(left, 0, 0);

            PictureBox box = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, BackColor = Color.White };
            // No picture is made when there is no link; the box stays white and empty.
            try { if (link.Length > 0) box.Image = QrCode.ToBitmap(QrCode.Encode(link), 5); }
            catch (Exception ex) { Store.Log(ex); } // the code and the link are there if the picture cannot be made
            row.Controls.Add(box, 1, 0);

            row.Dock = DockStyle.Fill;
            row.Margin = new Padding(4, 4, 4, 10);
            _syncTable.Controls.Add(row, 0, r);
            // The code row spans both table columns; AddFlow puts its panel in column 1 only.
            _syncTable.SetColumnSpan(row, 2);
        }

        private string ReportText(SyncClient c)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string[]> kv in c.Report)
            {
                // Conflicts the master won are left out of the summary lines.
                string key = kv.Key == "conflict_master_won" ? null : L.T("dsr_" + kv.Key);
                // When no translation exists, L.T hands the key back, so the raw report key is
                // shown in its place. A note in brackets is added only when the second value is
                // not empty.
                if (key != null) lines.Add(L.T("ds_report_line", new object[] { key.StartsWith("dsr_") ? kv.Key : key, kv.Value[0] }) + (kv.Value[1].Length > 0 ? "  (" + kv.Value[1] + ")" : ""));
            }
            List<string[]> confs = c.Conflicts();
            // At most the newest 30 conflicts are listed, newest first. With 50 conflicts this
            // covers indexes 49 down to 20.
            for (int i = confs.Count - 1; i >= 0 && i >= confs.Count - 30; i--)
            {
                string[] x = confs[i];
                // A field with no translated name is shown by its raw name.
                string f = L.T("dsf_" + x[2]); if (f.StartsWith("dsf_")) f = x[2];
                lines.Add(L.T("ds_conflict_line", new object[] { x[1], f, Value(x[2], x[3]), Value(x[2], x[4]) }));
            }
            return lines.Count == 0 ? L.T("ds_report_empty") : string.Join("\r\n", lines.ToArray());
        }

        private static string Value(string field, string v)
        {
            // Money fields and the par quantity are formatted for display; any other empty value
            // shows as a dash.
            if (field == "price" || field == "price2" || field == "cost" || field == "sale_price") return Fmt.Money(SyncFields.ToMoney(v));
            if (field == "par") return Fmt.Qty(SyncFields.ToQty(v));
            return v.Length == 0 ? "—" : v;
        }

        private void FillMembers()
        {
            if (_syncMembers == null) return;
            _syncMembers.Items.Clear();
            object a = _syncStatusAnswer;
            if (a == null) return;
            foreach (object m in JsonText.Arr(a, "members"))
            {
                string kind = JsonText.Str(m, "kind") == "desktop" ? L.T("ds_kind_desktop") : L.T("ds_kind_online");
                string role = JsonText.Str(m, "role") == "master" ? L.T("ds_role_master") : L.T("ds_role_member");
                long t = JsonText.Long(m, "last_sync");
                // A member that has never synced is given DateTime.MinValue for Ago to show.
                string ago = SyncService.Ago(t > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(t).UtcDateTime : DateTime.MinValue);
                ListViewItem li = new ListViewItem(L.T("ds_member_line", new object[] { JsonText.Str(m, "name"), kind + " · " + role, ago }));
                // The member's own data is kept on the item, so removal can read its id and role.
                li.Tag = m;
                _syncMembers.Items.Add(li);
            }
        }

        private void LoadSyncStatus()
        {
            // Nothing is loaded while an action runs; SyncAct asks again when it ends, if the till
            // is still in a group.
            if (_syncWorking) return;
            // A failed status request is logged and stored as null, which FillMembers shows as an
            // empty list.
            Task.Run(() => { try { return SyncService.Status(); } catch (Exception e) { Store.Log("sync status: " + e.Message); return (object)null; } })
                .ContinueWith(t =>
                {
                    if (IsDisposed) return;
                    // The answer comes back on a pool thread, so it is handed to the UI thread.
                    // BeginInvoke can still throw if the form closes between the check above and
                    // this call, and that is ignored.
                    try { BeginInvoke(new MethodInvoker(() => { _syncStatusAnswer = t.Result; FillMembers(); })); } catch { }
                });
        }

        private async Task RemoveSelectedMember()
        {
            if (_syncMembers == null || _syncMembers.SelectedItems.Count == 0) return;
            object m = _syncMembers.SelectedItems[0].Tag;
            // The master is never removed from here; the action stops quietly without asking.
            if (JsonText.Str(m, "role") == "master") return;
            if (!BigMsg.Confirm(this, L.T("ds_remove_confirm", new object[] { JsonText.Str(m, "name") }))) return;
            string id = JsonText.Str(m, "id");
            await SyncAct(() => { SyncService.Remove(id); return null; }, _ => { _syncStatusAnswer = null; }); // the list now holds only the owner until it is asked again
            // The list is asked for again even when the removal failed, because SyncAct catches
            // the error itself and the await ends normally.
            LoadSyncStatus();
        }

        // an action that can fail or take a while: lock, say what happened, and get back out
        private async Task SyncAct(Func<object> work, Action<object> done)
        {
            if (_syncWorking) return;
            _syncWorking = true;
            _syncMsg.ForeColor = Ui.Gray;
            _syncMsg.Text = L.T("ds_working");
            ErrorHelpUi.Show(_syncHelp, null);
            Cursor = Cursors.WaitCursor;
            string code = _syncCodeBox != null && !_syncCodeBox.IsDisposed ? _syncCodeBox.Text : "";
            try
            {
                object r = await Task.Run(work);
                Dictionary<string, object> mm = r as Dictionary<string, object>;
                // The code is added only when the answer is a dictionary and the box held text;
                // any other result reaches done unchanged.
                if (mm != null && code.Length > 0) mm["_code"] = code; // the tab remembers this code, so a second PC does not have to retype it
                done(r);
                // This is cleared before RenderSync, so the view rebuilt there sees the action as
                // finished.
                _syncWorking = false; // the view asks NOW whether the buttons should be usable, and still believes us busy
                RenderSync();
                if (SyncService.InGroup) LoadSyncStatus();
            }
            catch (CloudException ce) { _syncWorking = false; _syncMsg.ForeColor = Ui.Red; _syncMsg.Text = ce.Network ? L.T("ds_offline") : ce.Text; ErrorHelpUi.Show(_syncHelp, ce.HelpUrl); }
            catch (Exception e) { _syncWorking = false; Store.Log(e); _syncMsg.ForeColor = Ui.Red; _syncMsg.Text = e.Message; ErrorHelpUi.Show(_syncHelp, ErrorHelp.UrlOf(e)); }
            finally { _syncWorking = false; Cursor = Cursors.Default; }
        }

        /// <summary>Once per second on the open tab: the progress bar, the paused line, and the catch-up counter.</summary>
        private void SyncTick()
        {
            if (_syncTable == null || IsDisposed) return;
            // The tab counts as in a group only when Why() gives no reason and the client reports
            // membership.
            bool now = SyncService.Why().Length == 0 && SyncService.Client.InGroup;
            // When group membership changes, the whole tab is redrawn and nothing else runs this
            // tick. This is held off while an action is running so the redraw does not cut into
            // it.
            if (now != _syncWasIn && !_syncWorking) { _syncWasIn = now; RenderSync(); if (now) LoadSyncStatus(); return; }
            if (_syncStatus == null || _syncBar == null) return;
            SyncProgress pr = SyncService.Progress;
            SyncClient c = SyncService.Client;
            if (SyncService.Busy && pr != null)
            {
                // An unknown stage shows its raw name, because a missing translation comes back as
                // the key.
                string stage = L.T("ds_stage_" + pr.Stage);
                if (stage.StartsWith("ds_stage_")) stage = pr.Stage;
                _syncStatus.Text = (pr.First ? L.T("ds_first_title") + " — " : "") + (pr.Total > 0 ? L.T("ds_stage_line", new object[] { stage, pr.Done, pr.Total }) : stage);
                // Maximum is clamped to at least 1, so a zero or negative total never leaves the
                // bar with an empty range, and to int.MaxValue so a long total cannot overflow the
                // cast.
                _syncBar.Maximum = (int)Math.Max(1, Math.Min(int.MaxValue, pr.Total));
                // Value is kept between 0 and Maximum, because a ProgressBar throws when Value
                // falls outside its range; a Done of 120 against a Total of 100 shows a full bar.
                _syncBar.Value = (int)Math.Max(0, Math.Min(_syncBar.Maximum, pr.Done));
                _syncBar.Visible = true;
                _syncStatus.ForeColor = Ui.BlueText;
                return;
            }
            else
            {
                _syncStatus.Text = SyncService.Busy ? L.T("ds_working")
                    : c.Restored ? L.T("ds_restored_wait")
                    : c.Paused.Length > 0 ? L.T("ds_paused")
                    : SyncService.Error.Length > 0 ? (c.Get("last_error") == "network" || c.Get("last_error") == "timeout" ? L.T("ds_offline") : SyncService.Error)
                    : L.T("ds_last", new object[] { SyncService.Ago(c.LastSync) });
                _syncStatus.ForeColor = c.Paused.Length > 0 || SyncService.Error.Length > 0 ? Ui.OrangeText : Ui.GreenText;
                _syncBar.Visible = false;
            }
            // A leftover "working" line is cleared once the service is no longer busy.
            if (_syncMsg != null && _syncMsg.Text == L.T("ds_working") && !SyncService.Busy) _syncMsg.Text = "";
        }

        private static readonly string[] PoleCmds = { "epson", "aedex", "plain", "led" };

        // A code reader types the code and ends it with Enter; the box keeps that key for itself
        private sealed class ScannerInputBox : TextBox
        {
            protected override bool IsInputKey(Keys keyData)
            {
                // Enter is taken as input, so the scanner's closing Enter reaches the box and does
                // not press the form's default button.
                return (keyData & Keys.KeyCode) == Keys.Return || base.IsInputKey(keyData);
            }
        }

        private static readonly string[] CustTypes = { "none", "monitor", "pole", "led", "monitor_pole", "monitor_led" };
        private sealed class CatItem
        {
            public readonly string Key;
            public CatItem(string key) { Key = key; }
            public override string ToString() { return L.Cat(Key); }
        }
        // One switch per screen; stored as feat_* txt keys so nothing new needs a column in the database
        private static readonly string[] FeatureKeys = { "feat_discounts", "feat_returns", "feat_shifts", "feat_split", "feat_service", "feat_variants", "feat_invoice", "feat_cust_display", "feat_pay_qr", "feat_price_tiers", "feat_decimal_qty", "feat_scale_barcodes", "feat_modifiers", "kitchen", "parties", "feat_recipes", "feat_tables", "feat_images", "feat_payables", "feat_lots", "feat_purchasing", "feat_proc", "feat_delivery", "feat_staff", "feat_instal", "feat_weight", "feat_hr", "feat_jobs", "feat_remind" };
        // These are the paper devices; a till printer is one choice among several, not the standing assumption
        private static readonly string[] DeviceCatalogueRoles = { "receipt_printer", "label_printer", "scanner", "drawer", "usb_serial" };
        // Left column of the settings window, grouped the way the work runs: the shop first, money second, then
        // everything that talks to a device, then the outside clouds, and last the seller's own affairs
        private static readonly string[][] NavGroups = {
            new[]{"set_g_shop","tab_general","tab_products","tab_users","tab_features","pts_title"},
            new[]{"set_g_money","pay_tab","tab_eta"},
            new[]{"set_g_devices","tab_printer","tab_drawer","tab_scale","devices_title","chk_tab"},
            new[]{"set_g_online","tab_cloud","ds_tab","tab_web","tab_email","tab_integrate"},
            new[]{"set_g_support","tab_backup","tab_license","tab_support","tab_tests"}
        };
    }
}
