/*
 * Builds, tests and saves several settings tabs: the payment options, the serial scale, the
 * support page with its diagnostic report, and the sync page. Each Build method creates controls
 * and keeps them in fields that the matching Test and Save methods read later, so a Build method
 * must run before its Save counterpart. PaymentsFromForm feeds SavePayments, which writes only the
 * values that differ from the snapshot in _payLoaded. The support buttons call Apply and save the
 * settings before they hand the report to Diag. RenderSync rebuilds the sync table from
 * SyncService state and from answers cached in fields (_syncCodeAnswer, _syncPreviewAnswer,
 * _syncNote), and a one-second timer keeps calling SyncTick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZalteRio
{
    public partial class SettingsForm
    {
        /// <summary>
        /// Finds the driver code for the selected item, answers at once for "manual", and otherwise
        /// probes the terminal from DeskPay.TerminalOf. There are four outcomes: a ready probe
        /// gives the ok text in green. No probe at all, from a null terminal or a thrown exception,
        /// gives "not configured" in red. A Busy probe gives "busy", and any other probe that is
        /// not ready gives "unreachable".
        /// </summary>
        private void TestTerminal()
        {
            // An index of -1 (nothing selected), or one past the end of _payDriverCodes, falls
            // back to "manual", so a list shorter than the combo never throws.
            string driver = _payDriver.SelectedIndex >= 0 && _payDriver.SelectedIndex < _payDriverCodes.Count ? _payDriverCodes[_payDriver.SelectedIndex] : "manual";
            if (driver == "manual")
            {
                // Recording-only is a legitimate answer: there is no terminal to ask.
                _payTestOut.Text = L.T("pdk_set_test_manual");
                _payTestOut.ForeColor = Ui.Gray;
                return;
            }
            ICardTerminal terminal = DeskPay.TerminalOf(driver);
            TerminalHealth probe = null;
            try
            {
                // A null terminal leaves probe null, the same as a Probe call that throws, so both
                // end in the "not configured" message.
                probe = terminal != null ? terminal.Probe() : null;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
            }
            bool ready = probe != null && probe.Ready;
            // Example: a probe with Ready false and State Busy gives the fail text filled with the
            // busy text; with Ready false and any other state it gets the unreachable text.
            _payTestOut.Text = ready ? L.T("pay_set_test_ok") : L.T("pay_set_test_fail", probe == null ? L.T("pay_msg_not_configured") : L.T(probe.State == TerminalState.Busy ? "pay_msg_busy" : "pay_msg_unreachable"));
            _payTestOut.ForeColor = ready ? Ui.Green : Ui.Red;
        }

        // The form's values as one map. One place to read them because saving
        // and the master's push both need the same answers, and writing the same
        // lines twice is how one of them ends up without the other.
        private Dictionary<string, string> PaymentsFromForm()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // If the payment tab was never built, the map stays empty, so SavePayments has nothing
            // to write and the stored values stay as they are.
            if (_payDriver == null) { return map; }
            map["pay_card_driver"] = _payDriver.SelectedIndex >= 0 && _payDriver.SelectedIndex < _payDriverCodes.Count ? _payDriverCodes[_payDriver.SelectedIndex] : "manual";
            map["pay_card_confirm"] = _payConfirm.Checked ? "1" : "0";
            map["pay_card_ask_last4"] = _payAsk4.Checked ? "1" : "0";
            // The QR mode uses the same out-of-range fallback as the driver, here "off".
            map["pay_qr_mode"] = _payQrMode.SelectedIndex >= 0 && _payQrMode.SelectedIndex < _payQrModes.Count ? _payQrModes[_payQrMode.SelectedIndex] : "off";
            // The provider key goes into the map only for a valid selection; otherwise it is left
            // out, and SavePayments leaves the stored provider untouched.
            if (_payQrProvider != null && _payQrProvider.SelectedIndex >= 0 && _payQrProvider.SelectedIndex < _payQrCodes.Count)
            {
                map["pay_qr_provider"] = _payQrCodes[_payQrProvider.SelectedIndex];
            }
            int expiry;
            // Int is given 5 as its second argument for the expiry box.
            expiry = Int(_payExpiry, 5);
            // Clamped to 1..30 minutes and written in invariant format: 0 becomes 1, 45 becomes
            // 30, 12 stays 12.
            map["pay_qr_expiry_min"] = Math.Max(1, Math.Min(30, expiry)).ToString(Fmt.Inv);
            map["pay_qr_print_ref"] = _payPrintRef.Checked ? "1" : "0";
            return map;
        }


        /// <summary>
        /// Does nothing when the tab was never built, no loaded snapshot exists, or Store.CloudMode
        /// is set.
        /// </summary>
        private void SavePayments(SettingsStore s)
        {
            if (_payDriver == null || _payLoaded == null || Store.CloudMode) { return; }
            foreach (KeyValuePair<string, string> kv in PaymentsFromForm())
            {
                string before;
                // For a key missing from the snapshot, TryGetValue leaves before null, and no map
                // value is null, so that key is always written. Example: loaded confirm "1" and
                // form "1" means no write; driver "manual" changed to another code means the
                // driver key is written.
                _payLoaded.TryGetValue(kv.Key, out before);
                if (before != kv.Value) { s.Set(kv.Key, kv.Value); }
            }
        }


        /// <summary>
        /// Creates the scale controls that ScaleTest and SaveScale read. The stored values fill
        /// them, with COM1, 9600 baud, "auto", kg and stable-only as the defaults.
        /// </summary>
        private void BuildScale()
        {
            SettingsStore s = Store.Settings;
            TableLayoutPanel t = NewTab(L.T("tab_scale"));
            AddGroup(t, "og_scale");
            AddNote(t, L.T("scale_intro"), 84);

            _scaleEnabled = AddCheck(t, Opt("scale_enabled"), s.GetBool("scale_enabled", false));
            _scalePort = Combo(true, new string[0]);
            _scalePort.RightToLeft = RightToLeft.No;
            FillPortCombo(_scalePort, _scalePortKeys, s.Get("scale_port", "COM1"));
            // The refresh button refills the port list and passes the current choice through
            // PortOf, so a refresh keeps the selected port when it is still there.
            AddRow(t, Opt("scale_port"), WithButton(_scalePort, L.T("refresh"), delegate { FillPortCombo(_scalePort, _scalePortKeys, PortOf(_scalePort, _scalePortKeys)); }));
            _scaleBaud = Combo(true, new string[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            _scaleBaud.Text = s.GetInt("scale_baud", 9600).ToString(Fmt.Inv);
            _scaleBaud.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("baud"), _scaleBaud);
            _scaleProto = Combo(false, new string[] { L.T("scale_proto_auto"), L.T("scale_proto_cas"), L.T("scale_proto_toledo"), L.T("scale_proto_digi"), L.T("scale_proto_generic") });
            // The protocol labels must stay in the same order as SerialScale.Protocols, because
            // the selected index indexes that array here, in ScaleTest and in SaveScale. A stored
            // value that is not in the array gives IndexOf -1, which Math.Max turns into the first
            // entry.
            _scaleProto.SelectedIndex = Math.Max(0, Array.IndexOf(SerialScale.Protocols, s.Get("scale_protocol", "auto")));
            AddRow(t, Opt("scale_protocol"), _scaleProto);
            _scaleUnit = Combo(false, new string[] { "kg", "g" });
            // Only the exact stored value "g" selects grams; anything else shows kg.
            _scaleUnit.SelectedIndex = s.Get("scale_unit", "kg") == "g" ? 1 : 0;
            AddRow(t, Opt("scale_unit"), _scaleUnit);
            _scaleStable = AddCheck(t, Opt("scale_stable_only"), s.GetBool("scale_stable_only", true));
            AddRow(t, "", Ui.Btn(L.T("scale_test"), 11f, Ui.Orange, Color.White, delegate { ScaleTest(); }));
            // This note is the output area that ScaleTest writes its reading or error into.
            _scaleOut = AddNote(t, "", 130);
            // Raw bytes in Consolas, so every letter of the reading stays visible.
            _scaleOut.RightToLeft = RightToLeft.No;
            _scaleOut.Font = new Font("Consolas", 10.5f, FontStyle.Regular);
            AddNote(t, L.T("scale_note"), 110);
            Finish(t);
        }


        /// <summary>
        /// Parses the trimmed baud text and falls back to 9600 for text that is not a number, or
        /// for zero or a negative value. " 19200 " gives 19200 and "abc" gives 9600.
        /// </summary>
        private int ScaleBaud()
        {
            int n;
            return int.TryParse(_scaleBaud.Text.Trim(), out n) && n > 0 ? n : 9600;
        }


        /// <summary>
        /// Reads the scale on the calling thread. DoEvents lets the "working" text and the wait
        /// cursor paint before the read blocks, and finally restores the cursor even when the read
        /// throws.
        /// </summary>
        private void ScaleTest()
        {
            _scaleOut.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            try
            {
                // A protocol index of -1 is clamped to 0, the same rule SaveScale uses, so the
                // test and the saved setting agree.
                ScaleReading reading = SerialScale.Read(PortOf(_scalePort, _scalePortKeys), ScaleBaud(), SerialScale.Protocols[Math.Max(0, _scaleProto.SelectedIndex)], _scaleStable.Checked, _scaleUnit.SelectedIndex == 1 ? "g" : "kg");
                _scaleOut.Text = reading.Message + "\r\n" + L.T("scale_raw") + " " + reading.RawText;
                // The reading's own Ok flag picks the colour; an exception instead shows its
                // message in red after it is logged.
                _scaleOut.ForeColor = reading.Ok ? Ui.GreenText : Ui.Red;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                _scaleOut.Text = ex.Message;
                _scaleOut.ForeColor = Ui.Red;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }


        /// <summary>
        /// Writes all six scale keys on every save, whether or not they changed.
        /// </summary>
        private void SaveScale(SettingsStore s)
        {
            s.Set("scale_enabled", _scaleEnabled.Checked);
            s.Set("scale_port", PortOf(_scalePort, _scalePortKeys));
            s.Set("scale_baud", ScaleBaud());
            s.Set("scale_protocol", SerialScale.Protocols[Math.Max(0, _scaleProto.SelectedIndex)]);
            s.Set("scale_unit", _scaleUnit.SelectedIndex == 1 ? "g" : "kg");
            s.Set("scale_stable_only", _scaleStable.Checked);
            // _fDecimal is null when that checkbox was never built; then only the scale keys are
            // written and decimal quantities are not switched on.
            if (_scaleEnabled.Checked && _fDecimal != null)
            {
                s.Set("feat_decimal_qty", true);              // a scale has nothing to weigh without it
                _fDecimal.Checked = true;
            }
        }


        private void BuildSupport()
        {
            SettingsStore s = Store.Settings;
            TableLayoutPanel t = NewTab(L.T("tab_support"));
            // The banner: the version and a request code the client can read to us
            // without leaving the shop, then the brand pack's contact line if it has one.
            TableLayoutPanel banner = Ui.Table(1, 2);
            Ui.Rows(banner, -45f, -55f);
            Label bh = Ui.Lbl(L.T("support_head", WebServer.Version, License.RequestCode()), 12.5f, true, ContentAlignment.BottomLeft);
            bh.ForeColor = Ui.Text;
            banner.Controls.Add(bh, 0, 0);
            Label bd = Ui.Lbl(L.T("vis_support_tip"), 11.5f, false, ContentAlignment.TopLeft);
            bd.ForeColor = Ui.Gray;
            banner.Controls.Add(bd, 0, 1);
            // The banner holds two rows sized 45 and 55, with the version and request code above
            // the tip.
            AddBanner(t, "support", banner, 136);
            // ContactText returns an empty string when the brand pack names no contact, and then
            // no contact note is added.
            string contact = ContactText();
            if (contact.Length > 0)
            {
                AddNote(t, contact, 50).ForeColor = Ui.Text;
            }

            AddGroup(t, "og_support");
            AddRow(t, Opt("update_mode"), _updateMode = Combo(false, new string[] { L.T("update_mode_ask"), L.T("update_mode_auto"), L.T("update_mode_never") }));
            string mode = UpdateCheck.Mode();
            // "auto" selects 1 and "never" selects 2, and anything else selects 0 (ask).
            // SaveSupport maps the index back with the same rule.
            _updateMode.SelectedIndex = mode == "auto" ? 1 : mode == "never" ? 2 : 0;
            AddNote(t, L.T("update_mode_note"), 66);

            if (BrandPack.HasPortal)
            {
                // The box exists only with a portal, and SaveSupport skips the phone_home key when
                // it was never created.
                _phoneHome = AddCheck(t, Opt("phone_home"), s.GetBool("phone_home", true));
                AddNote(t, L.T("phone_home_note"), 48);
            }

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.WrapContents = true;
            actions.AutoSize = true;
            Button checkNow = TestBtn(L.T("update_check_now"), Ui.Blue, null);
            checkNow.Click += delegate
            {
                // The mode from the form, and the shop's own update server in it.
                Apply();
                Store.Settings.Save();
                _supOut.Text = L.T("working");
                // The button stays disabled until the completion delegate passed with the fetch
                // runs, so a second click cannot start another check meanwhile.
                checkNow.Enabled = false;
                Ui.Background(this, delegate { return UpdateCheck.Fetch(); }, delegate(UpdateCheck.Info info, Exception ex)
                {
                    checkNow.Enabled = true;
                    // A failed fetch is logged and its message shown; a successful one shows the
                    // text CheckNowReport builds from the answer.
                    if (ex != null) { Store.Log(ex); SupOut(ex.Message); return; }
                    SupOut(UpdateCheck.CheckNowReport(this, info));
                });
            };
            actions.Controls.Add(checkNow);
            if (!Store.CloudMode) { actions.Controls.Add(TestBtn(SupportText.T("sup_menu"), Ui.Orange, delegate { SupportUi.Start(this); })); }
            // With HarnessGuard.Active the button does nothing; otherwise a failure to open the
            // link is logged instead of reaching the user.
            if (BrandPack.HasSupportWhatsApp) { actions.Controls.Add(TestBtn(L.T("support_wa_btn"), Color.FromArgb(37, 211, 102), delegate { if (HarnessGuard.Active) { return; } try { System.Diagnostics.Process.Start(BrandPack.WhatsAppLink(L.T("support_wa_text"))); } catch (Exception ex) { Store.Log(ex); } })); }
            AddButtonRow(t, actions);

            // The diag report: a place for the sentence that says what was happening,
            // and the buttons that send or save it.
            Label head = AddNote(t, L.T("diag_head"), 36);
            head.Font = Ui.F(12f, true);
            head.ForeColor = Ui.Text;
            AddNote(t, L.T("diag_note"), 66);
            _diagNote = new TextBox();
            _diagNote.Multiline = true;
            _diagNote.ScrollBars = ScrollBars.Vertical;
            _diagNote.Font = Ui.F(12f, false);
            _diagNote.AcceptsReturn = true;
            AddRow(t, L.T("diag_what"), _diagNote);
            // Sets the style of the table's last row to a fixed 110 pixels so the multiline box
            // gets room. This relies on that row being the one AddRow just added.
            t.RowStyles[t.RowCount - 1] = new RowStyle(SizeType.Absolute, 110f);
            MainForm.SetCue(_diagNote, L.T("diag_what_cue"));
            FlowLayoutPanel diagActions = new FlowLayoutPanel();
            diagActions.Dock = DockStyle.Fill;
            diagActions.WrapContents = true;
            diagActions.AutoSize = true;
            if (BrandPack.HasPortal)
            {
                // With a portal, the report goes out through DiagSend; the other branch offers
                // hand-off buttons, at most two, depending on which contacts the brand pack has.
                diagActions.Controls.Add(TestBtn(L.T("diag_send"), Ui.Orange, delegate { DiagSend(); }));
            }
            else
            {
                // No portal: the machine prepares the report and the person sends it
                // herself — the support WhatsApp and the support mail, named by the
                // brand pack.
                if (BrandPack.HasSupportWhatsApp) { diagActions.Controls.Add(TestBtn(L.T("diag_send_wa"), Ui.Orange, delegate { DiagHand(true); })); }
                if (BrandPack.SupportEmail.Length > 0) { diagActions.Controls.Add(TestBtn(L.T("diag_send_mail"), Ui.Orange, delegate { DiagHand(false); })); }
            }
            // Saving to a file is offered in every case, and it is also the fallback DiagSend
            // offers when an upload fails.
            diagActions.Controls.Add(TestBtn(L.T("diag_save"), Ui.Gray, delegate { DiagSave(); }));
            AddButtonRow(t, diagActions);
            _supOut = new TextBox();
            _supOut.Multiline = true;
            _supOut.ReadOnly = true;
            _supOut.ScrollBars = ScrollBars.Vertical;
            _supOut.Font = Ui.F(11f, false);
            _supOut.BackColor = Ui.Bg;
            _supOut.Dock = DockStyle.Fill;
            _supOut.Margin = new Padding(4, 8, 4, 4);
            // Fixed height; the page scrolls when needed.
            int outRow = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            t.Controls.Add(_supOut, 0, outRow);
            t.SetColumnSpan(_supOut, 2);
            // Another reserved row, this one 64 pixels high, holds the footer spanning both
            // columns.
            int brandRow = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
            Control foot = Ui.PoweredBy(40, 11f, true);
            foot.Margin = new Padding(4, 12, 4, 4);
            t.Controls.Add(foot, 0, brandRow);
            t.SetColumnSpan(foot, 2);
            Finish(t);
        }


        // The support tab's contact line(s). The brand pack's own sentences, and
        // nothing at all when it says nothing — the same line for every user of it.
        internal static string ContactText()
        {
            // Builds at most three parts. Phone and mail share one line joined by "  ·  ", and the
            // hours go on a new line. Phone only plus hours gives "phone\nhours"; no contact and
            // no hours gives "".
            string text = "";
            if (BrandPack.HasSupportWhatsApp)
            {
                // The U+200E left-to-right marks keep the number's characters in their own order
                // when the surrounding text is right-to-left.
                text = L.T("support_contact_phone", "\u200E" + BrandPack.SupportWhatsAppShown + "\u200E");
            }
            if (BrandPack.SupportEmail.Length > 0)
            {
                text = text + (text.Length > 0 ? "  ·  " : "") + L.T("support_contact_mail", "\u200E" + BrandPack.SupportEmail + "\u200E");
            }
            string hours = BrandPack.SupportHours(L.Locale);
            if (hours.Length > 0)
            {
                text = text + (text.Length > 0 ? "\n" : "") + L.T("support_contact_hours", hours);
            }
            return text;
        }


        private void SupOut(string text)
        {
            // Each output starts with the current date and time on its own line, so repeated runs
            // can be told apart.
            _supOut.Text = Fmt.DateTime(DateTime.Now) + "\r\n" + text;
        }


        /// <summary>
        /// Runs the action on the calling thread with the same pattern as ScaleTest: a "working"
        /// text, a wait cursor, and a painted screen first. An exception is logged and its message
        /// shown in place of the result.
        /// </summary>
        private void SupRun(TestAction action)
        {
            _supOut.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            Application.DoEvents();
            try { SupOut(action()); }
            catch (Exception ex) { Store.Log(ex); SupOut(ex.Message); }
            finally { Cursor = Cursors.Default; }
        }


        // ---- the diag report -------------------------------------------------

        // Sent straight to the shop's own portal: the portal and its owner are the
        // support, and the request code names this shop there.
        private void DiagSend()
        {
            // Applies the form and saves first, so the stored settings match the screen before the
            // upload. A failed save is only logged and does not stop the upload.
            Apply();
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            // The note is read once here, so the upload delegate works from a plain string rather
            // than from the text box.
            string note = _diagNote.Text.Trim();
            _supOut.Text = L.T("working");
            Ui.Background(this, delegate { return Diag.Upload(note); }, delegate(string id, Exception ex)
            {
                // Success shows the id that the upload returned. Failure logs the message, shows
                // it, and asks whether to save the report as a file instead.
                if (ex == null) { SupOut(L.T("diag_sent", id)); return; }
                Store.Log("diag upload: " + ex.Message);
                SupOut(L.T("diag_failed", ex.Message));
                // The fallback — a file is always possible.
                if (BigMsg.Confirm(this, L.T("diag_save_instead", ex.Message))) { DiagSave(); }
            });
        }


        // The report as a file in a folder the person picks.
        private void DiagSave()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = L.T("diag_save");
                // Cancelling the folder dialog returns without touching the output box.
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                // SaveTo's return value is what the saved message shows; an exception is logged
                // and shown in its place.
                try { SupOut(L.T("diag_saved", Diag.SaveTo(dlg.SelectedPath, _diagNote.Text.Trim()))); }
                catch (Exception ex) { Store.Log(ex); SupOut(ex.Message); }
            }
        }


        // The offline way: the report lands in the hand-off folder, the person's own
        // app opens with a finished sentence, and the file is shown in Explorer —
        // all she does is attach it and send.
        private void DiagHand(bool whatsApp)
        {
            Apply();
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            string note = _diagNote.Text.Trim();
            string path;
            // If the report cannot be written to the hand-off folder, the error is shown and
            // nothing else is opened.
            try { path = Diag.SaveTo(Diag.HandOffFolder(), note); }
            catch (Exception ex) { Store.Log(ex); SupOut(L.T("diag_failed", ex.Message)); return; }
            string file = System.IO.Path.GetFileName(path);
            // An empty note is sent as "-" so the message body never has a blank spot.
            string body = L.T("diag_hand_text", Diag.MachineCode(), file, note.Length > 0 ? note : "-");
            SupOut(L.T("diag_hand_saved", path, whatsApp ? "WhatsApp \u200E" + BrandPack.SupportWhatsAppShown + "\u200E" : BrandPack.SupportEmail));
            // With HarnessGuard.Active, the file is still saved and the output still says where,
            // but no outside program starts.
            if (HarnessGuard.Active) { return; }
            // The /select switch opens Explorer with the new file highlighted, ready to attach.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch (Exception ex) { Store.Log(ex); }
            // This try is separate from the one for Explorer, so a failure to open Explorer does
            // not stop the chat or mail app from opening, and the reverse.
            try
            {
                if (whatsApp)
                {
                    System.Diagnostics.Process.Start(BrandPack.WhatsAppLink(body));
                }
                else
                {
                    // The subject and body are passed through Uri.EscapeDataString so spaces, line
                    // breaks and other characters survive in the mailto link.
                    System.Diagnostics.Process.Start("mailto:" + BrandPack.SupportEmail + "?subject=" + Uri.EscapeDataString(L.T("diag_hand_subject", Diag.MachineCode())) + "&body=" + Uri.EscapeDataString(body));
                }
            }
            catch (Exception ex) { Store.Log(ex); }
        }


        private void SaveSupport(SettingsStore s)
        {
            // Uses the same index mapping as BuildSupport: 1 is "auto", 2 is "never", and anything
            // else is "ask".
            s.Set("update_auto", _updateMode.SelectedIndex == 1 ? "auto" : _updateMode.SelectedIndex == 2 ? "never" : "ask");
            if (_phoneHome != null) { s.Set("phone_home", _phoneHome.Checked); }
        }


        // ---- sync tab --------------------------------------------------------

        private void BuildSync()
        {
            _syncTable = NewTab(L.T("ds_tab"));
            // Takes the last page as the one NewTab just created, so the selection handler below
            // can tell when the sync page is shown.
            _syncPage = _tabs.TabPages[_tabs.TabPages.Count - 1];
            _syncWasIn = SyncService.InGroup;               // saving reopens the page only when this changed
            RenderSync();
            _syncTimer = new System.Windows.Forms.Timer();
            // The timer calls SyncTick every second until the form is disposed.
            _syncTimer.Interval = 1000;
            _syncTimer.Tick += delegate { SyncTick(); };
            _syncTimer.Start();
            _tabs.SelectedIndexChanged += delegate
            {
                // Loads the status only when the sync page is shown, the shop is in a group, and
                // no status answer is held yet.
                if (_tabs.SelectedTab == _syncPage && SyncService.InGroup && _syncStatusAnswer == null) { LoadSyncStatus(); }
            };
            // Stops and disposes the timer with the form; any exception here is ignored.
            Disposed += delegate { try { _syncTimer.Stop(); _syncTimer.Dispose(); } catch { } };
        }


        private void RenderSync()
        {
            _syncTable.SuspendLayout();
            // Disposing a control removes it from its parent's collection, so taking index 0 each
            // time empties the table.
            while (_syncTable.Controls.Count > 0) { _syncTable.Controls[0].Dispose(); }
            _syncTable.RowStyles.Clear();
            _syncTable.RowCount = 0;
            // These fields are cleared so that code checking them finds no control left from the
            // previous render; each branch below sets again only the ones it builds.
            _syncMembers = null;
            _syncConfirm = null;
            _syncPreview = null;
            _syncBar = null;
            _syncStatus = null;
            AddNote(_syncTable, L.T("ds_intro"), 70);

            // A non-empty Why shows only its text as a warning. The early return calls
            // ResumeLayout too, to match SuspendLayout.
            string why = SyncService.Why();
            if (why.Length > 0)
            {
                AddNote(_syncTable, L.T(why), 60).ForeColor = Ui.OrangeText;
                Finish(_syncTable);
                _syncTable.ResumeLayout();
                return;
            }
            SyncClient client = SyncService.Client;
            if (!client.InGroup)
            {
                if (client.Get("removed") == "1")
                {
                    AddNote(_syncTable, L.T("ds_removed"), 50).ForeColor = Ui.OrangeText;
                }
                // Creating is one button; joining is a code and a preview, confirmed
                // because it replaces this shop's data.
                Button start = Ui.Btn(L.T("ds_start"), 12f, Ui.Green, Color.White, async delegate
                {
                    // The answer is kept in _syncCodeAnswer, and every later render shows it
                    // through AddCode while it is set.
                    await SyncAct(delegate { return SyncService.StartGroup(); }, delegate(object answer) { _syncCodeAnswer = answer; });
                });
                AddRow(_syncTable, L.T("ds_start_help"), start);
                if (_syncCodeAnswer != null) { AddCode(_syncCodeAnswer); }
                _syncCodeBox = Text_("");
                _syncCodeBox.RightToLeft = RightToLeft.No;
                _syncCodeBox.MaxLength = 64;
                CodeInput.Attach(_syncCodeBox, CodeFormat.SyncJoinCode);
                bool trial = SyncService.IsTrial;
                Control joinRow = WithButton(_syncCodeBox, L.T("ds_join"), async delegate
                {
                    string code = _syncCodeBox.Text;
                    // The code is read when the button is clicked; the preview answer is kept so
                    // the next render can show its numbers and the confirm button.
                    await SyncAct(delegate { return SyncService.Preview(code); }, delegate(object answer) { _syncPreviewAnswer = answer; });
                });
                AddRow(_syncTable, L.T("ds_join_help"), joinRow);
                // A shop on trial cannot join.
                if (trial)
                {
                    AddNote(_syncTable, L.T("ds_trial_to"), 64).ForeColor = Ui.OrangeText;
                    // Disabling the row disables both the code box and its join button.
                    joinRow.Enabled = false;
                }
                if (_syncPreviewAnswer != null)
                {
                    object pr = _syncPreviewAnswer;
                    string numbers = L.T("ds_preview", JsonText.Str(pr, "master"), JsonText.Long(pr, "products"), JsonText.Long(pr, "receipts"), JsonText.Long(pr, "mine"), JsonText.Long(pr, "matched"), JsonText.Long(pr, "kept"));
                    _syncPreview = AddNote(_syncTable, L.T("ds_preview_title") + "\r\n" + numbers, 170);
                    _syncPreview.ForeColor = Ui.Text;
                    string problem = JsonText.Str(pr, "licence_problem");
                    if (problem.Length > 0)
                    {
                        // The same sentences as a cloud peer's refusal — one set per meaning.
                        AddNote(_syncTable, problem == "not_available" ? CloudText(problem) : L.T("ds_trial_to"), 60).ForeColor = Ui.Red;
                    }
                    else
                    {
                        // The box is refilled with the code the preview returned under "_code".
                        _syncCodeBox.Text = JsonText.Str(pr, "_code");
                        _syncConfirm = Ui.Btn(L.T("ds_confirm"), 12f, Ui.Green, Color.White, async delegate
                        {
                            // The join uses the code stored in the preview answer at click time,
                            // not the box text, so an edit after the preview cannot change which
                            // group is joined. A successful join clears the preview.
                            string typed = JsonText.Str(_syncPreviewAnswer, "_code");
                            await SyncAct(delegate { return SyncService.Join(typed); }, delegate { _syncPreviewAnswer = null; });
                        });
                        AddRow(_syncTable, "", _syncConfirm);
                    }
                }
            }
            else
            {
                // In a group: the role and group name, a status line and a progress bar. Buttons
                // for only the master let it issue new codes and remove members.
                bool master = client.IsMaster;
                Label role = Ui.Lbl(L.T(master ? "ds_role_master" : "ds_role_member") + "  ·  " + L.T("ds_with", client.GroupName), 13f, true, ContentAlignment.MiddleLeft);
                AddRow(_syncTable, L.T("ds_tab"), role);
                _syncStatus = Ui.Lbl("", 12f, false, ContentAlignment.MiddleLeft);
                _syncStatus.AutoEllipsis = true;
                AddRow(_syncTable, L.T("ds_status"), _syncStatus);
                _syncBar = new ProgressBar();
                _syncBar.Style = ProgressBarStyle.Continuous;
                AddRow(_syncTable, "", _syncBar);
                FlowLayoutPanel actions = new FlowLayoutPanel();
                actions.WrapContents = true;
                actions.AutoSize = true;
                // Asks for a sync now and shows the working text straight away in gray.
                actions.Controls.Add(TestBtn(L.T("ds_now"), Ui.BlueText, delegate { SyncService.Now(); _syncMsg.ForeColor = Ui.Gray; _syncMsg.Text = L.T("ds_working"); }));
                if (master)
                {
                    actions.Controls.Add(TestBtn(L.T("ds_new_code"), Ui.Green, async delegate { await SyncAct(delegate { return SyncService.NewCode(); }, delegate(object answer) { _syncCodeAnswer = answer; }); }));
                }
                AddFlow(actions);
                if (client.Restored)
                {
                    AddNote(_syncTable, L.T("ds_restored_note"), 84).ForeColor = Ui.OrangeText;
                    FlowLayoutPanel choice = new FlowLayoutPanel();
                    choice.WrapContents = true;
                    choice.AutoSize = true;
                    // Taking the group's data runs through SyncAct and sets the took note; a sync
                    // is then started.
                    choice.Controls.Add(TestBtn(L.T("ds_restored_take"), Ui.Green, async delegate
                    {
                        await SyncAct(delegate { SyncService.TakeGroupAfterRestore(); return null; }, delegate { _syncNote = L.T("ds_restored_took"); });
                        SyncService.Now();
                    }));
                    choice.Controls.Add(TestBtn(L.T("ds_restored_push"), Ui.Orange, delegate
                    {
                        // Keeping the restored data needs a confirmation first; the page is then
                        // redrawn with the working note before the sync starts.
                        if (!BigMsg.Confirm(this, L.T("ds_restored_push_confirm"))) { return; }
                        SyncService.KeepRestored();
                        _syncNote = L.T("ds_working");
                        RenderSync();
                        SyncService.Now();
                    }));
                    AddFlow(choice);
                }
                // A cached join code is shown only while this shop is the master.
                if (_syncCodeAnswer != null && master) { AddCode(_syncCodeAnswer); }
                _syncMembers = new ListView();
                _syncMembers.View = View.Details;
                _syncMembers.FullRowSelect = true;
                _syncMembers.HeaderStyle = ColumnHeaderStyle.None;
                _syncMembers.Font = Ui.F(11.5f, false);
                _syncMembers.RightToLeftLayout = L.IsRtl;
                _syncMembers.RightToLeft = L.IsRtl ? RightToLeft.Yes : RightToLeft.No;
                _syncMembers.Columns.Add("", 620);
                // The members list gets its own fixed 130-pixel row, with the label in column 0
                // and the list in column 1.
                int mrow = _syncTable.RowCount++;
                _syncTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 130f));
                Label ml = Ui.WrapLbl(L.T("ds_members"), 12.5f, false, ContentAlignment.TopLeft);
                _syncTable.Controls.Add(ml, 0, mrow);
                _syncMembers.Dock = DockStyle.Fill;
                _syncMembers.Margin = new Padding(4);
                _syncTable.Controls.Add(_syncMembers, 1, mrow);
                FillMembers();
                FlowLayoutPanel danger = new FlowLayoutPanel();
                danger.WrapContents = true;
                danger.AutoSize = true;
                if (master)
                {
                    danger.Controls.Add(TestBtn(L.T("ds_remove"), Ui.Orange, async delegate { await RemoveSelectedMember(); }));
                }
                danger.Controls.Add(TestBtn(L.T(master ? "ds_stop" : "ds_leave"), Ui.Red, async delegate
                {
                    // Stopping or leaving needs a confirmation. On success the cached code and
                    // status are dropped and the left note is set for the next render.
                    if (!BigMsg.Confirm(this, L.T("ds_leave_confirm"))) { return; }
                    await SyncAct(
                        delegate { SyncService.Leave(); return null; },
                        delegate { _syncCodeAnswer = null; _syncStatusAnswer = null; _syncNote = L.T("ds_left"); });
                }));
                AddFlow(danger);
                TextBox reportBox = new TextBox();
                reportBox.Multiline = true;
                reportBox.ReadOnly = true;
                reportBox.ScrollBars = ScrollBars.Vertical;
                reportBox.Font = Ui.F(11f, false);
                reportBox.BackColor = Ui.Panel;
                reportBox.Text = ReportText(client);
                int rrow = _syncTable.RowCount++;
                _syncTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
                Label rl = Ui.WrapLbl(L.T("ds_report") + "\r\n\r\n" + L.T("ds_report_help"), 11f, false, ContentAlignment.TopLeft);
                rl.ForeColor = Ui.Gray;
                _syncTable.Controls.Add(rl, 0, rrow);
                reportBox.Dock = DockStyle.Fill;
                reportBox.Margin = new Padding(4);
                _syncTable.Controls.Add(reportBox, 1, rrow);
                FlowLayoutPanel reportButtons = new FlowLayoutPanel();
                reportButtons.WrapContents = true;
                reportButtons.AutoSize = true;
                // Clears the stored report and redraws at once so the box shows the emptied text.
                reportButtons.Controls.Add(TestBtn(L.T("ds_report_clear"), Ui.Gray, delegate { SyncService.Client.ClearReport(); RenderSync(); }));
                AddFlow(reportButtons);
            }
            // Shows the pending note once; _syncNote is emptied just below, so a note appears in
            // one render only.
            _syncMsg = AddNote(_syncTable, _syncNote, 44);
            _syncMsg.ForeColor = Ui.GreenText;
            // The help guide is a click away from the sync page.
            FlowLayoutPanel helpRow = new FlowLayoutPanel();
            helpRow.WrapContents = true;
            helpRow.AutoSize = true;
            _syncHelp = ErrorHelpUi.Link();
            _syncHelp.Dock = DockStyle.None;
            helpRow.Controls.Add(_syncHelp);
            AddFlow(helpRow);
            _syncNote = "";
            AddNote(_syncTable, L.T("ds_not_synced"), 40);
            Finish(_syncTable);
            _syncTable.ResumeLayout();
            // Calls SyncTick once right away, so the new status controls are filled without
            // waiting up to a second for the timer.
            SyncTick();
        }
    }
}
