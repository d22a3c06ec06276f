/*
 * Builds a two-panel window that writes a backup to a chosen target on the left and restores
 * chosen parts of a found backup on the right. Backup.Targets feeds both sides: the target box
 * shows each pair's key, and the source box holds each pair's value as a folder path. Any change
 * to the source box re-runs ListBackups, which fills the list with BackupInfo rows that DoRestore
 * reads back from each row's Tag. A successful backup calls RefreshSource so the new backup can be
 * picked for restore at once. When a settings move can still be undone and the till is not in
 * cloud mode, the footer adds an undo button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BytesGlue.POS.Core;

namespace ZalteRio
{
    /// <summary>Back up now, or restore from any place a backup lives (USB, Drive, Dropbox...).</summary>
    public class BackupForm : Form
    {
        /// <summary>
        /// Folder to put in the restore source box when that box is empty; never null after the
        /// constructor.
        /// </summary>
        readonly string _initialSource;

        /// <summary>The note box at the top of Restore: where the files live now, and what undo needs.</summary>
        readonly string _note;

        public BackupForm() : this("") { }

        public BackupForm(string initialSource) : this(initialSource, "") { }

        public BackupForm(string initialSource, string note)
        {
            // Null arguments become empty strings, so the later Length checks in RefreshSource and
            // BuildRestore cannot throw.
            _initialSource = initialSource ?? "";
            _note = note ?? "";
            Ui.Setup(this, true);
            Text = L.T("bk_title");

            var bodyTable = Ui.Table(2, 2);
            Ui.Cols(bodyTable, -42f, -58f);
            Ui.Rows(bodyTable, -100f, 64f);
            bodyTable.Padding = new Padding(10);
            bodyTable.Controls.Add(BuildBackup(), 0, 0);
            bodyTable.Controls.Add(BuildRestore(), 1, 0);
            Button close = Ui.Btn(L.T("close"), 14f, Ui.Red, Color.White, delegate { Close(); });
            close.Size = new Size(200, 52);
            var footer = new FlowLayoutPanel { Dock = DockStyle.Fill };
            footer.Controls.Add(close);

            // A failure while checking for an undoable move is logged and treated as nothing to
            // undo, so the form still opens.
            SettingsMoveLocal.Record moved = null;
            try { moved = SettingsMoveLocal.Undoable(); }
            catch (Exception ex) { Store.Log(ex); }
            if (moved != null && !Store.CloudMode)
            {
                Button undoMove = Ui.Btn(L.T("sm_undo") + " — " + L.T("sm_notice_short", moved.SourceName),
                    12f, Ui.LightGray, Ui.Red, null);
                undoMove.Size = new Size(460, 52);
                undoMove.Click += delegate
                {
                    // The button is disabled only when Run returns true, so a cancelled or failed
                    // undo leaves it clickable.
                    if (SettingsMovedForm.Run(this, moved)) undoMove.Enabled = false;
                };
                footer.Controls.Add(undoMove);
            }
            bodyTable.Controls.Add(footer, 0, 1);
            bodyTable.SetColumnSpan(footer, 2);
            Controls.Add(bodyTable);
            // Runs last because it uses _source and _list, which exist only after BuildRestore.
            RefreshSource();
        }

        ComboBox _target;
        /// <summary>
        /// Same pairs as the combo items, in the same order, so the combo's SelectedIndex indexes
        /// this list; the key is shown and the value goes to Backup.Create.
        /// </summary>
        List<KeyValuePair<string, string>> _targets;
        Label _bkStatus;

        Control BuildBackup()
        {
            var t = Ui.Table(1, 7);
            Ui.Rows(t, 44f, 40f, 60f, 70f, 60f, 84f, -100f);
            t.BackColor = Ui.Panel;
            t.Padding = new Padding(12);
            t.Margin = new Padding(0, 0, 6, 0);

            t.Controls.Add(Ui.Lbl(L.T("bk_backup"), 17f, true, ContentAlignment.MiddleLeft), 0, 0);
            t.Controls.Add(Ui.Lbl(L.T("bk_target"), 12f, false, ContentAlignment.MiddleLeft), 0, 1);
            _target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(13f),
                Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 8) };
            _targets = Backup.Targets();
            foreach (var kv in _targets) _target.Items.Add(kv.Key);
            if (_target.Items.Count > 0) _target.SelectedIndex = 0;
            t.Controls.Add(_target, 0, 2);

            Button go = Ui.Btn(L.T("bk_backup_now"), 15f, Ui.Green, Color.White, delegate { DoBackup(); });
            go.Dock = DockStyle.Fill; go.Margin = new Padding(0, 4, 0, 8);
            t.Controls.Add(go, 0, 3);
            Button again = Ui.Btn(L.T("refresh"), 11f, Ui.LightGray, Ui.Text, delegate { RefreshTargets(); });
            again.Dock = DockStyle.Fill; again.Height = 40;
            t.Controls.Add(again, 0, 4);

            _bkStatus = Ui.Lbl("", 11f, true, ContentAlignment.TopLeft);
            _bkStatus.ForeColor = Ui.GreenText;
            _bkStatus.RightToLeft = RightToLeft.No;
            t.Controls.Add(_bkStatus, 0, 5);

            var half = Ui.Table(1, 4);
            // When the image is missing, its row gets height 0 so the tip sits directly under the
            // upper spacer.
            bool hasTarget = Ui.Illustration("backup-pocket") != null;
            Ui.Rows(half, -50f, hasTarget ? 212f : 0f, 72f, -50f);
            _bkPic = new IllustrationBox("backup-pocket");
            _bkPic.Visible = hasTarget;
            _bkPic.Margin = new Padding(0, 0, 0, 8);
            half.Controls.Add(_bkPic, 0, 1);
            _bkTip = Ui.Lbl(L.T("vis_backup_tip"), 12f, false, ContentAlignment.TopCenter);
            _bkTip.ForeColor = Ui.Gray;
            half.Controls.Add(_bkTip, 0, 2);
            t.Controls.Add(half, 0, 6);
            return t;
        }

        IllustrationBox _bkPic;
        Label _bkTip;

        void ShowSaved()
        {
            // Uses the saved-to-USB picture only if it exists; otherwise it falls back to the
            // pocket picture.
            if (_bkPic != null)
                _bkPic.SetImage(Ui.Illustration("backup-saved-usb") != null
                    ? "backup-saved-usb" : "backup-pocket");
            if (_bkTip != null)
            {
                _bkTip.Text = L.T("vis_backup_saved");
                _bkTip.ForeColor = Ui.GreenText;
            }
        }

        void RefreshTargets()
        {
            // The list and the combo items are rebuilt together to keep their indexes aligned; the
            // selection goes back to the first target.
            _targets = Backup.Targets();
            _target.Items.Clear();
            foreach (var kv in _targets) _target.Items.Add(kv.Key);
            if (_target.Items.Count > 0) _target.SelectedIndex = 0;
        }

        void DoBackup()
        {
            int i = _target.SelectedIndex;
            // Nothing selected (-1) or an index past the list just returns, with no message.
            if (i < 0 || i >= _targets.Count) return;
            try
            {
                string folder = Backup.Create(_targets[i].Value);
                _bkStatus.ForeColor = Ui.GreenText;
                _bkStatus.Text = L.T("bk_done", folder);
                ShowSaved();
                // The source list is reloaded so the backup just written shows up in the restore
                // list.
                RefreshSource();
            }
            catch (Exception ex) { Store.Log(ex); _bkStatus.ForeColor = Ui.Red; _bkStatus.Text = ex.Message; }
        }

        ComboBox _source;
        ListView _list;
        /// <summary>
        /// One box per part of the data to restore; Chk creates each one already checked.
        /// </summary>
        CheckBox _pSettings, _pProducts, _pCustomers, _pUsers, _pSales;
        Label _rsStatus;

        Control BuildRestore()
        {
            var t = Ui.Table(2, 7);
            Ui.Cols(t, -100f, 150f);
            bool hasNote = _note.Length > 0;
            // The note row gets height 0 when there is no note, so the source row moves up.
            Ui.Rows(t, 44f, hasNote ? 96f : 0f, 44f, -100f, 150f, 56f, 30f);
            t.BackColor = Ui.Panel;
            t.Padding = new Padding(12);

            Label head = Ui.Lbl(L.T("bk_restore_h"), 17f, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(head, 0, 0);
            t.SetColumnSpan(head, 2);

            // Where this folder lives, and what was done to get it there.
            Label note = Ui.WrapLbl(_note, 11f, false, ContentAlignment.TopLeft);
            note.ForeColor = Ui.BlueText;
            note.Visible = hasNote;
            note.Margin = new Padding(0, 2, 0, 4);
            t.Controls.Add(note, 0, 1);
            t.SetColumnSpan(note, 2);

            // DropDown style lets a path be typed as well as picked.
            _source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Font = Ui.F(12f),
                Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, Margin = new Padding(0, 4, 6, 4) };
            _source.SelectedIndexChanged += delegate { ListBackups(); };
            // Fires on each typed change, so the list is searched again after every keystroke.
            _source.TextUpdate += delegate { ListBackups(); };
            t.Controls.Add(_source, 0, 2);
            Button browse = Ui.Btn(L.T("bk_browse"), 11f, Ui.LightGray, Ui.Text, delegate { Browse(); });
            browse.Dock = DockStyle.Fill; browse.Margin = new Padding(0, 4, 0, 4);
            t.Controls.Add(browse, 1, 2);

            _list = Ui.BigList(13f, 34);
            _list.Columns.Add(L.T("bk_cols_when"), 200);
            _list.Columns.Add(L.T("bk_cols_receipts"), 110, HorizontalAlignment.Center);
            _list.Columns.Add(L.T("bk_cols_products"), 110, HorizontalAlignment.Center);
            t.Controls.Add(_list, 0, 3);
            t.SetColumnSpan(_list, 2);

            var parts = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true };
            var restoreLbl = Ui.Lbl(L.T("bk_restore_parts") + ":", 12f, true, ContentAlignment.MiddleLeft);
            restoreLbl.AutoSize = true;
            restoreLbl.Margin = new Padding(0, 6, 12, 0);
            parts.Controls.Add(restoreLbl);
            _pSettings = Chk(parts, L.T("bk_settings"));
            _pProducts = Chk(parts, L.T("bk_products"));
            _pCustomers = Chk(parts, L.T("bk_customers"));
            _pUsers = Chk(parts, L.T("bk_users"));
            _pSales = Chk(parts, L.T("bk_sales"));
            t.Controls.Add(parts, 0, 4);
            t.SetColumnSpan(parts, 2);

            Button go = Ui.Btn(L.T("bk_restore"), 15f, Ui.Blue, Color.White, delegate { DoRestore(); });
            go.Dock = DockStyle.Fill; go.Margin = new Padding(0, 4, 0, 4);
            t.Controls.Add(go, 0, 5);
            t.SetColumnSpan(go, 2);

            _rsStatus = Ui.Lbl("", 11f, true, ContentAlignment.MiddleLeft);
            t.Controls.Add(_rsStatus, 0, 6);
            t.SetColumnSpan(_rsStatus, 2);
            return t;
        }

        CheckBox Chk(FlowLayoutPanel p, string text)
        {
            // Every part starts checked, so a plain restore brings back all five parts unless
            // boxes are cleared.
            var c = new CheckBox { Text = text, Font = Ui.F(12f), Checked = true, AutoSize = true,
                UseMnemonic = false, Margin = new Padding(4, 6, 12, 0) };
            p.Controls.Add(c);
            return c;
        }

        void RefreshSource()
        {
            // The text already in the box is kept across reloads, falling back to _initialSource
            // when the box is empty.
            string keep = _source != null ? _source.Text : "";
            if (keep.Length == 0 && _initialSource.Length > 0) keep = _initialSource;
            _source.Items.Clear();
            foreach (var kv in Backup.Targets()) _source.Items.Add(kv.Value);
            // A kept path that is not one of the targets is added as an extra item, so it survives
            // the reload; for example, a typed folder that is not a target ends up as the last
            // item and is selected.
            if (keep.Length > 0 && _source.Items.IndexOf(keep) < 0) _source.Items.Add(keep);
            if (_source.Items.Count > 0) _source.SelectedIndex = keep.Length > 0 && _source.Items.IndexOf(keep) >= 0 ? _source.Items.IndexOf(keep) : 0;
            // Called directly so the list is also refreshed when there are no items and nothing
            // can be selected.
            ListBackups();
        }

        void Browse()
        {
            using (var fb = new FolderBrowserDialog())
            {
                if (fb.ShowDialog(this) == DialogResult.OK)
                {
                    // A path that is already listed is reused rather than added twice.
                    int i = _source.Items.IndexOf(fb.SelectedPath);
                    if (i < 0) i = _source.Items.Add(fb.SelectedPath);
                    _source.SelectedIndex = i;
                    ListBackups();
                }
            }
        }

        void ListBackups()
        {
            _list.Items.Clear();
            // Trimmed text is searched; blank text leaves the list empty and the status label
            // untouched.
            string folder = _source.Text.Trim();
            if (folder.Length == 0) return;
            var found = Backup.Find(folder);
            foreach (var b in found)
            {
                // Incomplete backups are still listed, marked and shown in red; counts of zero are
                // shown as "-".
                var item = new ListViewItem(b.Complete ? b.Display : b.Display + "  " + L.T("bk_incomplete"));
                if (!b.Complete) item.ForeColor = Ui.Red;
                item.SubItems.Add(b.Receipts > 0 ? b.Receipts.ToString(Fmt.Inv) : "-");
                item.SubItems.Add(b.Products > 0 ? b.Products.ToString(Fmt.Inv) : "-");
                item.Tag = b;
                _list.Items.Add(item);
            }
            if (found.Count == 0) { _rsStatus.ForeColor = Ui.Gray; _rsStatus.Text = L.T("bk_none"); }
            else { _rsStatus.Text = ""; if (found[0].Complete) _list.Items[0].Selected = true; }
        }

        void DoRestore()
        {
            // Without a selected row the restore stops and asks in red for a backup to be picked.
            if (_list.SelectedItems.Count == 0) { _rsStatus.ForeColor = Ui.Red; _rsStatus.Text = L.T("bk_pick_backup"); return; }
            var b = (BackupInfo)_list.SelectedItems[0].Tag;
            if (!BigMsg.Confirm(this, L.T("bk_confirm_restore"))) return;
            try
            {
                // Each checkbox decides whether its part is restored.
                Backup.Restore(b.Path, _pSettings.Checked, _pProducts.Checked, _pCustomers.Checked, _pUsers.Checked, _pSales.Checked);
                // L.Init is called before the status text is built, so that text comes from L
                // after it is set up again.
                L.Init();
                _rsStatus.ForeColor = Ui.GreenText;
                // When Backup.SalesKept is set, an extra note is added to the restored message.
                _rsStatus.Text = L.T("bk_restored") + (Backup.SalesKept ? " " + L.T("restore_no_sales_kept") : "");
            }
            catch (Exception ex) { Store.Log(ex); _rsStatus.ForeColor = Ui.Red; _rsStatus.Text = ex.Message; }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the form and is reported as handled.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
