/*
 * Builds and runs two parts of the settings form: a price-checker tab for pairing kiosk devices,
 * and a cloud backup group. BuildChecker creates the tab once and starts a three-second timer that
 * calls RefreshChecker. RenderChecker tears down and rebuilds every row from stored settings, and
 * it runs again after each action that changes devices or codes. A pairing code lives in three
 * shared fields (_checkerCode, _checkerCodeFor and _checkerCodeUntil), and CodeBlock shows it
 * until the expiry passes. The cloud controls are written back by SaveCloud and reloaded by
 * CloudFromSettings, including when catalog sharing changes elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    public partial class SettingsForm
    {
        /// <summary>
        /// Chains to the two-argument constructor with tab 0 and false.
        /// </summary>
        public SettingsForm() : this(0, false) { }

        /// <summary>
        /// Chains to the two-argument constructor with the given tab and false.
        /// </summary>
        public SettingsForm(int tab) : this(tab, false) { }

        void BuildChecker()
        {
            // In cloud mode no checker tab, table or timer is created, so _checkerTable stays null
            // and ShowCheckerCodeForShot checks for that.
            if (Store.CloudMode) return;
            _checkerTable = NewTab(L.T("chk_tab"));
            // NewTab appends a page, so the last page is the one just made; the timer compares the
            // selected tab against it.
            _checkerPage = _tabs.TabPages[_tabs.TabPages.Count - 1];
            RenderChecker();

            _checkerTimer = new Timer();
            _checkerTimer.Interval = 3000;
            // The list is only rebuilt while the checker tab is showing, so hidden tabs cost
            // nothing every three seconds.
            _checkerTimer.Tick += delegate
            {
                if (_tabs.SelectedTab == _checkerPage) RefreshChecker();
            };
            _checkerTimer.Start();
            // The timer is stopped and disposed with the form; any error during teardown is
            // ignored.
            Disposed += delegate { try { _checkerTimer.Stop(); _checkerTimer.Dispose(); } catch { } };
        }

        /// <summary>
        /// Rebuilds the whole tab from nothing. Each action that changes state calls this instead
        /// of patching individual controls.
        /// </summary>
        void RenderChecker()
        {
            var t = _checkerTable;
            t.SuspendLayout();
            while (t.Controls.Count > 0) t.Controls[0].Dispose();
            t.RowStyles.Clear();
            t.RowCount = 0;
            // These are nulled first so RefreshChecker skips the status line and list when the
            // unlicensed or disabled branches never create them.
            _checkerStatus = null;
            _checkerList = null;

            AddGroup(t, "og_checker");
            AddNote(t, L.T("chk_intro"), 92);

            // Unlicensed: only the intro and the lock note are shown, and the method returns
            // before RefreshChecker runs.
            if (!PriceChecker.Licensed)
            {
                Locked(t, License.NeedTier("price_checker"));
                Finish(t);
                t.ResumeLayout();
                return;
            }

            var s = Store.Settings;

            var enable = AddCheck(t, Opt("chk_enable"), s.GetBool("checker_enabled", false));
            // SetEnabled runs under a wait cursor. The tab is then rebuilt so the device rows
            // follow checker_enabled as it reads after the call.
            enable.CheckedChanged += delegate
            {
                Cursor = Cursors.WaitCursor;
                try { PriceChecker.SetEnabled(enable.Checked); }
                finally { Cursor = Cursors.Default; }
                RenderChecker();
            };

            _checkerStatus = AddNote(t, "", 52);
            _checkerStatus.ForeColor = Ui.Text;
            AddNote(t, L.T("chk_lan_only"), 44);

            if (s.GetBool("checker_enabled", false))
            {
                var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
                row.Controls.Add(TestBtn(L.T("chk_add"), Ui.Green, delegate { AddChecker(); }));
                AddButtonRow(t, row);

                // The code block appears only while a code is held and the ten-minute window has
                // not passed. A later rebuild drops it even though the field still holds the code.
                if (_checkerCode.Length > 0 && DateTime.Now < _checkerCodeUntil)
                    CodeBlock(t);

                var head = AddNote(t, L.T("chk_devices"), 40);
                head.Font = Ui.F(12, true);
                head.ForeColor = Ui.Text;

                _checkerList = Ui.BigList(11, 34);
                _checkerList.Columns.Add(L.T("chk_col_name"), 220);
                _checkerList.Columns.Add(L.T("chk_col_state"), 190);
                _checkerList.Columns.Add(L.T("chk_col_seen"), 170);
                _checkerList.Columns.Add(L.T("chk_col_ip"), 140);
                // The RowCount++ expression yields the old count, which is the index of the new
                // row; the list gets a fixed 200-pixel row.
                int lr = t.RowCount++;
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
                _checkerList.Dock = DockStyle.Fill; _checkerList.Margin = new Padding(4);
                t.Controls.Add(_checkerList, 0, lr);
                t.SetColumnSpan(_checkerList, 2);

                var board = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
                board.Controls.Add(TestBtn(L.T("chk_renew"), Ui.Orange, delegate { RenewChecker(); }));
                board.Controls.Add(TestBtn(L.T("chk_unpair"), Ui.Red, delegate { UnpairChecker(); }));
                AddButtonRow(t, board);

                TextBox idle = Num(PriceCheckKeys.Idle(s));
                AddRow(t, Opt("chk_idle"), WithButton(idle, L.T("chk_save"), delegate
                {
                    // Clamped to 3..120 seconds: 500 is saved as 120 and 1 as 3. The box is then
                    // rewritten with the value actually stored.
                    int v = Math.Max(3,
                                     Math.Min(120, Int(idle, 8)));
                    s.Set("checker_idle_seconds", v);
                    s.Save();
                    idle.Text = v.ToString(Fmt.Inv);
                    BigMsg.Info(this, L.T("chk_saved"));
                }));

                // The box always starts empty, so an existing PIN is never shown; only a tick in
                // the label tells that one is set. At most 8 characters.
                TextBox pin = Text_("");
                pin.UseSystemPasswordChar = true;
                pin.MaxLength = 8;
                pin.RightToLeft = RightToLeft.No;
                AddRow(t, Opt("chk_pin") + (PriceChecker.HasPin ? "  ✓" : ""),
                    WithButton(pin, L.T("chk_save"), delegate
                    {
                        // When SetPin rejects the text, the box keeps it so it can be corrected.
                        if (!PriceChecker.SetPin(pin.Text))
                        {
                            BigMsg.Info(this, L.T("chk_pin_bad"));
                            return;
                        }
                        pin.Text = "";
                        BigMsg.Info(this, L.T("chk_saved"));
                        // The rebuild makes the tick next to the label appear.
                        RenderChecker();
                    }));
                AddNote(t, L.T("chk_pin_help"), 44);

                string[] checkerLangs = BrandPack.Languages;
                // Combo entries are: index 0 = automatic (stored as ""), index 1 = none (stored as
                // "none"), index 2 onward = BrandPack.Languages in order.
                var secondNames = new List<string> { L.T("chk_second_auto"), L.T("chk_second_none") };
                foreach (string c in checkerLangs) secondNames.Add(L.NativeName(c));
                ComboBox second = Combo(false, secondNames.ToArray());
                string cur = s.Get("checker_second_lang", "").Trim();
                // Stored value to index: "" gives 0, "none" gives 1, and any other code is
                // resolved and looked up with 2 added. A code resolving to the second language
                // gives 1 + 2 = 3.
                int at = cur.Length == 0 ? 0 : cur == "none"
                    ? 1 : Array.IndexOf(checkerLangs, L.Resolve(cur)) + 2;
                // An unknown code makes IndexOf return -1, giving 1. Because that code is neither
                // empty nor "none", it falls back to 0 (automatic) rather than showing "none".
                second.SelectedIndex = at >= 2 ? at : (cur.Length == 0 || cur == "none" ? at : 0);
                AddRow(t, Opt("chk_second_lang"), WithButton(second, L.T("chk_save"), delegate
                {
                    int i = second.SelectedIndex;
                    // Inverse of the mapping above; i <= 0 also covers -1 when nothing is
                    // selected.
                    s.Set("checker_second_lang",
                        i <= 0 ? "" : i == 1 ? "none" : checkerLangs[i - 2]);
                    s.Save();
                    BigMsg.Info(this, L.T("chk_saved"));
                }));
                AddNote(t, L.T("chk_second_help"), 30);
                // When PriceChecker.Url() is empty, a template with an <IP> placeholder and
                // web_port (default 8090) is shown instead.
                string url = PriceChecker.Url().Length > 0
                    ? PriceChecker.Url() : "http://<IP>:" + s.GetInt("web_port", 8090).ToString(Fmt.Inv) + "/checker/";
                AddNote(t, L.T("chk_kiosk_help", url), 120);
                // Read-only ready-to-copy kiosk command lines, one for Edge and one for Chrome,
                // each pointing at the same url.
                TextBox cmd = Text_("msedge --kiosk " + url + " --edge-kiosk-type=fullscreen\r\nchrome --kiosk " + url);
                cmd.Multiline = true; cmd.ReadOnly = true; cmd.RightToLeft = RightToLeft.No;
                cmd.Font = new System.Drawing.Font("Consolas", 10.5f); cmd.Height = 52;
                AddRow(t, "", cmd);
                // AddRow already added a row style; it is replaced so the two-line box gets a
                // fixed 62-pixel row.
                t.RowStyles[t.RowCount - 1] = new RowStyle(SizeType.Absolute, 62);
            }

            Finish(t);
            t.ResumeLayout();
            RefreshChecker();
        }

        /// <summary>
        /// Shows the pending pairing code, the checker url and a QR. When unmasked, _checkerCode
        /// must be at least four characters: an eight-character code shows as two groups of four
        /// split by a space.
        /// </summary>
        void CodeBlock(TableLayoutPanel t)
        {
            var title = AddNote(t, L.T("chk_code_title", _checkerCodeFor), 40);
            title.Font = Ui.F(12, true);
            title.ForeColor = Ui.Text;
            string shown = MaskCheckerCode
                ? "•••• ••••"
                : _checkerCode.Substring(0, 4) + " " + _checkerCode.Substring(4);
            var code = AddNote(t, shown, 64);
            code.Font = new System.Drawing.Font("Consolas", 30, FontStyle.Bold);
            code.ForeColor = Ui.GreenText;
            code.RightToLeft = RightToLeft.No;
            // 10 is the same number of minutes used when the code's expiry is set.
            AddNote(t, L.T("chk_code_help", 10), 60);

            string url = PriceChecker.Url();
            TextBox u = Text_(url);
            u.ReadOnly = true;
            u.RightToLeft = RightToLeft.No;
            u.Font = new System.Drawing.Font("Consolas", 12, FontStyle.Bold);
            AddRow(t, Opt("chk_url"), u);

            // With no url there is nothing to encode, so no QR row is added.
            if (url.Length > 0)
            {
                var qr = new PictureBox
                {
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(170, 170),
                    BackColor = Color.White
                };
                try
                {
                    // While masked the QR holds only the plain url; otherwise it also
                    // carries the code.
                    bool plainQr = MaskCheckerCode;
                    // If encoding fails the error is logged, and the picture box is still added,
                    // empty.
                    qr.Image = QrCode.ToBitmap(QrCode.Encode(plainQr ? url : url + "#pair=" + _checkerCode), 4);
                }
                catch (Exception ex) { Store.Log(ex); }
                AddRow(t, "", qr);
                // 186 = the 170-pixel image plus the 8-pixel top and bottom margins set below.
                t.RowStyles[t.RowCount - 1] = new RowStyle(SizeType.Absolute, 186);
                // Undocked so the box keeps its 170×170 size instead of stretching across the
                // cell.
                qr.Dock = DockStyle.None;
                qr.Anchor = AnchorStyles.Left | AnchorStyles.Top;
                qr.Margin = new Padding(4, 8, 4, 8);
            }
        }

        /// <summary>
        /// Updates the status line and the device list from PriceChecker. Every error is logged
        /// rather than thrown, since this runs from a timer tick.
        /// </summary>
        void RefreshChecker()
        {
            try
            {
                if (_checkerStatus != null)
                {
                    bool on = Store.Settings.GetBool("checker_enabled", false);
                    int paired = 0;
                    // Counts paired devices for the "on" status text.
                    foreach (var d in PriceChecker.Devices()) if (d.Paired) paired++;
                    if (!on) _checkerStatus.Text = L.T("chk_status_off");
                    else if (!WebServer.Running)
                        _checkerStatus.Text = L.T("chk_status_err", WebServer.LastError.Length > 0 ? WebServer.LastError : "-");
                    // A left-to-right embedding around the url keeps it intact inside a right-to-left sentence.
                    else _checkerStatus.Text = L.T("chk_status_on", "\u202A" + PriceChecker.Url() + "\u202C", paired);
                }
                // The list is null when the checker is disabled or unlicensed; only the status
                // line applies then.
                if (_checkerList == null) return;

                // The selected device id is kept in Tag so the selection survives each
                // three-second rebuild; Renew and Unpair read it.
                string keep = _checkerList.SelectedItems.Count > 0 ? (string)_checkerList.SelectedItems[0].Tag : "";
                _checkerList.BeginUpdate();
                _checkerList.Items.Clear();
                foreach (var d in PriceChecker.Devices())
                {
                    // Paired wins. Otherwise the device is waiting if it is still inside its
                    // pairing window now, else expired.
                    string state = d.Paired ? L.T("chk_state_paired")
                        : (d.Waiting(DateTime.Now) ? L.T("chk_state_waiting") : L.T("chk_state_expired"));
                    var it = new ListViewItem(d.Name);
                    it.SubItems.Add(state);
                    // DateTime.MinValue marks a device never seen, shown as "-".
                    it.SubItems.Add(d.LastSeen > DateTime.MinValue ? Fmt.DateTimeShown(d.LastSeen) : "-");
                    it.SubItems.Add(d.LastIp.Length > 0 ? d.LastIp : "-");
                    it.Tag = d.Id;
                    if (d.Id == keep) it.Selected = true;
                    _checkerList.Items.Add(it);
                }
                _checkerList.EndUpdate();
            }
            catch (Exception ex) { Store.Log(ex); }
        }

        void AddChecker()
        {
            // The suggested name numbers the new device one past the current count. A cancelled
            // (null) or blank answer does nothing.
            string name = TextPrompt.Ask(this, L.T("chk_add_name"),
                L.T("chk_default_name", PriceChecker.Devices().Count + 1));
            if (name == null || name.Trim().Length == 0) return;
            string code;
            var d = PriceChecker.Add(name, out code);
            // Add returns null when no more devices can be added; the message quotes 50.
            if (d == null)
            {
                BigMsg.Info(this, L.T("chk_add_full", 50));
                return;
            }
            // The new code stays on screen for ten minutes from now.
            _checkerCode = code;
            _checkerCodeFor = d.Name;
            _checkerCodeUntil = DateTime.Now.AddMinutes(10);
            RenderChecker();
        }

        /// <summary>
        /// Returns the device behind the selected row. It shows a message when nothing is selected,
        /// and returns null silently if the device vanished since the last refresh.
        /// </summary>
        CheckerDevice SelectedChecker()
        {
            if (_checkerList == null || _checkerList.SelectedItems.Count == 0)
            {
                BigMsg.Info(this, L.T("chk_pick_first"));
                return null;
            }
            string id = (string)_checkerList.SelectedItems[0].Tag;
            foreach (var d in PriceChecker.Devices()) if (d.Id == id) return d;
            return null;
        }

        void RenewChecker()
        {
            var d = SelectedChecker();
            if (d == null) return;
            // Only an already paired device asks for confirmation; a waiting or expired one gets a
            // new code straight away.
            if (d.Paired && !BigMsg.Confirm(this, L.T("chk_renew_confirm", d.Name))) return;
            string code = PriceChecker.Renew(d.Id);
            // An empty code from Renew leaves the screen as it is.
            if (code.Length == 0) return;
            _checkerCode = code;
            _checkerCodeFor = d.Name;
            _checkerCodeUntil = DateTime.Now.AddMinutes(10);
            RenderChecker();
        }

        void UnpairChecker()
        {
            var d = SelectedChecker();
            if (d == null) return;
            if (!BigMsg.Confirm(this, L.T("chk_unpair_confirm", d.Name))) return;
            PriceChecker.Remove(d.Id, "by a manager in Settings");
            // The shown code is cleared when it was issued for this device's name (matched by
            // name, not id). With an empty code, CodeBlock is not shown.
            if (_checkerCodeFor == d.Name) { _checkerCode = ""; _checkerCodeFor = ""; }
            RenderChecker();
        }

        /// <summary>
        /// Puts a given code on screen for ten minutes without going through PriceChecker. It only
        /// rebuilds when the checker tab exists.
        /// </summary>
        internal void ShowCheckerCodeForShot(string name, string code)
        {
            _checkerCode = code;
            _checkerCodeFor = name;
            _checkerCodeUntil = DateTime.Now.AddMinutes(10);
            if (_checkerTable != null) RenderChecker();
        }

        /// <summary>
        /// Adds a group box holding a one-column, nine-row table. From the top: note, mode radios,
        /// catalog consent, its help, auto upload, its help, buttons, result line, last backup
        /// line.
        /// </summary>
        void BuildCloud(TableLayoutPanel t)
        {
            var s = Store.Settings;

            var box = new GroupBox();
            box.Text = L.T("cloud_head");
            box.Font = Ui.F(12.5f, true);
            box.ForeColor = Ui.Text;
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(4, 14, 4, 4);
            box.Padding = new Padding(10, 6, 10, 8);

            var inner = Ui.Table(1, 9);
            Ui.Rows(inner, new float[] { 118, 0, 40, 30, 40, 30, 0, 44, 64 });
            inner.Font = Ui.F(12);
            inner.Dock = DockStyle.Top;
            inner.AutoSize = true;
            inner.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var note = Ui.Lbl(L.T("cloud_note"), 11, false, ContentAlignment.TopLeft);
            note.ForeColor = Ui.Gray;
            note.Margin = new Padding(4, 4, 4, 6);
            inner.Controls.Add(note, 0, 0);

            var radios = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Dock = DockStyle.Fill, AutoSize = true };
            // Each radio is checked only when Mode() equals its value. Any other value leaves all
            // three clear, which CloudMode reads as "off".
            string mode = CloudBackup.Mode();
            _cloudOff = Radio(radios, L.T("cloud_off"), mode == "off", "cloud_off");
            _cloudProducts = Radio(radios, L.T("cloud_products"), mode == "products", "cloud_products");
            _cloudFull = Radio(radios, L.T("cloud_full"), mode == "full", "cloud_full");
            inner.Controls.Add(radios, 0, 1);

            _cloudConsent = Check(L.T("cloud_catalog_out"), s.GetBool("cloud_catalog_out", false), "cloud_catalog_out");
            inner.Controls.Add(_cloudConsent, 0, 2);
            inner.Controls.Add(CloudWhy("cloud_catalog_out"), 0, 3);

            _cloudAuto = Check(L.T("cloud_auto"), s.GetBool("cloud_auto", CloudBackup.DefaultAuto), "cloud_auto");
            inner.Controls.Add(_cloudAuto, 0, 4);
            inner.Controls.Add(CloudWhy("cloud_auto"), 0, 5);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true };
            buttons.Controls.Add(TestBtn(L.T("cloud_upload_now"), Ui.Green, delegate { CloudUpload(); }));
            buttons.Controls.Add(TestBtn(L.T("cloud_restore_btn"), Ui.Blue, delegate { CloudRestore(); }));
            inner.Controls.Add(buttons, 0, 6);

            _cloudOut = Ui.Lbl("", 11, true, ContentAlignment.MiddleLeft);
            _cloudOut.Margin = new Padding(4, 0, 4, 0);
            _cloudOut.AutoEllipsis = true;
            inner.Controls.Add(_cloudOut, 0, 7);

            // The last-backup line is built once here and refreshed after each upload.
            _cloudLast = Ui.Lbl(CloudBackup.LastLine() + "   " + L.T("cloud_restore_note"), 10.5f, false, ContentAlignment.TopLeft);
            _cloudLast.ForeColor = Ui.Gray;
            _cloudLast.Margin = new Padding(4, 0, 4, 4);
            inner.Controls.Add(_cloudLast, 0, 8);

            // Follow the switch: refresh these radios whenever any screen sets it.
            // The event may arrive on another thread.
            EventHandler sync = delegate
            {
                try
                {
                    if (IsDisposed) return;
                    // BeginInvoke moves the reload onto the form's thread. An error, such as a
                    // handle that is gone, is logged instead of reaching the sender.
                    BeginInvoke(new MethodInvoker(CloudFromSettings));
                }
                catch (Exception ex) { Store.Log(ex); }
            };
            CatalogAccess.SharingChanged += sync;
            // Unsubscribed with the form so the event stops reaching it after it closes.
            Disposed += delegate { CatalogAccess.SharingChanged -= sync; };

            box.Controls.Add(inner);
            box.AutoSize = true;
            box.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(box, 0, r);
            t.SetColumnSpan(box, 2);
        }

        /// <summary>
        /// Adds a radio, followed by its gray help text when OptionHelp has one. The text is
        /// indented 26 pixels to sit under the radio's label and wraps at 620 pixels, since height
        /// 0 means no height limit.
        /// </summary>
        static RadioButton Radio(FlowLayoutPanel p, string text, bool on, string optKey)
        {
            var r = new RadioButton { Text = text, Checked = on, AutoSize = true, UseMnemonic = false };
            r.Font = Ui.F(12);
            r.Margin = new Padding(4, 2, 4, 0);
            p.Controls.Add(r);
            var why = OptionHelp.Why(optKey);
            if (why != null)
            {
                var l = new Label { Text = why, AutoSize = true, MaximumSize = new Size(620, 0), UseMnemonic = false };
                l.Font = Ui.F(10.5f);
                l.ForeColor = Ui.Gray;
                l.Margin = new Padding(26, 0, 4, 6);
                p.Controls.Add(l);
            }
            return r;
        }

        /// <summary>
        /// Fills its table cell; its help text goes in the row below through CloudWhy.
        /// </summary>
        static CheckBox Check(string text, bool on, string optKey)
        {
            var c = new CheckBox { Text = text, Checked = on, UseMnemonic = false };
            c.Font = Ui.F(12);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(4, 2, 4, 0);
            return c;
        }

        /// <summary>
        /// Gives an empty label when OptionHelp has no text, so the row still exists.
        /// </summary>
        static Control CloudWhy(string optKey)
        {
            return new Label
            {
                Text = OptionHelp.Why(optKey) ?? "", UseMnemonic = false, Dock = DockStyle.Fill,
                Font = Ui.F(10.5f), ForeColor = Ui.Gray, Margin = new Padding(26, 0, 4, 4)
            };
        }

        /// <summary>
        /// Checked radios are read in the order full, then products; with none checked the result
        /// is "off".
        /// </summary>
        string CloudMode()
        {
            return _cloudFull.Checked ? "full"
                 : _cloudProducts.Checked ? "products" : "off";
        }

        /// <summary>Upload right now. Saves the settings first, because this
        /// sends what is on disk rather than what is in the boxes above.</summary>
        void CloudUpload()
        {
            // Refuses with a red message when the off mode is chosen.
            if (CloudMode() == "off")
            {
                _cloudOut.ForeColor = Ui.Red;
                _cloudOut.Text = L.T("cloud_need_mode");
                return;
            }
            Apply();
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            _cloudOut.ForeColor = Ui.Gray;
            _cloudOut.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            // Lets the label and cursor repaint before the upload blocks the thread.
            Application.DoEvents();
            try
            {
                // The attempt time is recorded and marked failed before uploading. If Upload
                // throws, the catch still saves, so the file shows a failed attempt. It is marked
                // ok only after Upload returns.
                Store.Settings.Set("cloud_last", Fmt.DateTime(DateTime.Now));
                Store.Settings.Set("cloud_last_ok", false);
                string got = CloudBackup.Upload();
                Store.Settings.Set("cloud_last_ok", true);
                Store.Settings.Save();
                _cloudOut.ForeColor = Ui.GreenText;
                _cloudOut.Text = L.T("cloud_uploaded", got);
            }
            catch (Exception ex)
            {
                Store.Log("cloud backup upload: " + ex.Message);
                try { Store.Settings.Save(); } catch { }
                _cloudOut.ForeColor = Ui.Red;
                _cloudOut.Text = L.T("cloud_failed", ex.Message);
            }
            finally { Cursor = Cursors.Default; }
            // Refreshed after success and failure alike.
            _cloudLast.Text = CloudBackup.LastLine() + "   " + L.T("cloud_restore_note");
        }

        /// <summary>Restore a cloud backup into a folder on this machine. Activated
        /// tills only.</summary>
        void CloudRestore()
        {
            // An empty activated key means a trial till; restore is refused there.
            if (License.ActivatedKey().Length == 0)
            {
                _cloudOut.ForeColor = Ui.Red;
                _cloudOut.Text = L.T("cloud_restore_trial");
                return;
            }
            string pick;
            using (var f = new FolderBrowserDialog())
            {
                f.Description = L.T("cloud_restore_pick");
                // The folder picker starts in the local backups folder; cancelling ends the
                // restore with nothing done.
                f.SelectedPath = Store.BackupsDir;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                pick = f.SelectedPath;
            }
            _cloudOut.ForeColor = Ui.Gray;
            _cloudOut.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            string folder;
            // On failure the message is shown and the method returns; the finally clause still
            // resets the cursor.
            try { folder = CloudBackup.Restore(pick); }
            catch (Exception ex)
            {
                Store.Log("cloud restore: " + ex.Message);
                _cloudOut.ForeColor = Ui.Red;
                _cloudOut.Text = L.T("cloud_failed", ex.Message);
                return;
            }
            finally { Cursor = Cursors.Default; }
            _cloudOut.ForeColor = Ui.GreenText;
            _cloudOut.Text = L.T("cloud_restored_to", folder);
            BigMsg.Info(this, L.T("cloud_restored_to", folder));
            // Open the restored copy where it can be checked.
            using (var f = new BackupForm(pick)) f.ShowDialog(this);
            RefreshLastBackup();
        }

        /// <summary>Saves the cloud choices on this screen and applies the catalog
        /// sharing setting.</summary>
        void SaveCloud(SettingsStore s)
        {
            // SaveCloud only writes to s and does not save it. Enforce runs after the new values
            // are set so it sees them.
            if (_cloudOff == null) return;   // not built: keep what the file already holds
            s.Set("cloud_backup", CloudMode());
            s.Set("cloud_catalog_out", _cloudConsent.Checked);
            s.Set("cloud_auto", _cloudAuto.Checked);
            CatalogAccess.Enforce();
        }

        /// <summary>Puts the cloud choices on this screen back to what is stored.</summary>
        void CloudFromSettings()
        {
            // Does nothing before BuildCloud has created the controls.
            if (_cloudOff == null) return;
            string m = CloudBackup.Mode();
            _cloudOff.Checked = m == "off";
            _cloudProducts.Checked = m == "products";
            _cloudFull.Checked = m == "full";
            _cloudConsent.Checked = Store.Settings.GetBool("cloud_catalog_out", false);
            _cloudAuto.Checked = Store.Settings.GetBool("cloud_auto", CloudBackup.DefaultAuto);
        }

        /// <summary>
        /// Selects page 9 and returns true. It returns false when the form shows products only, has
        /// no tabs, or Page(9) gives no page.
        /// </summary>
        public bool ShowBackupTab()
        {
            TabPage page = _productsOnly || _tabs == null ? null : Page(9);
            if (page == null) return false;
            _tabs.SelectedTab = page;
            return true;
        }
    }
}
