/*
 * Builds and refreshes the Devices tab of the settings form. BuildDevices first draws the tab from
 * the last device snapshot, then scans only when the tab is actually shown. RenderDevices throws
 * away every control and rebuilds the whole page: summary, setup buttons, configured devices, USB
 * finds, Bluetooth, network search and the model catalogue. The async buttons and LoadDevices
 * share the _devicesWorking flag so that only one scan runs at a time. The Bluetooth, network and
 * catalogue results are kept in fields so that each rebuild shows them again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValnoLix.POS.Core;
using SolsaTec.Devices;

namespace ZalteRio
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Appends the catalogue section to _devicesTable and is run again at the end of every
        /// RenderDevices. The role handler must be hooked up before SelectedIndex is set to 0 near
        /// the end, because that assignment is what fills the model list and the picture grid the
        /// first time.
        /// </summary>
        void BuildDeviceCatalogue()
        {
            AddGroup(_devicesTable, "og_devices_which");
            AddNote(_devicesTable, L.T("devices_catalogue_intro"), 85);
            var roles = DeviceCatalogueRoles;
            // The role combo items are localised labels in the same order as roles, so a selected
            // index maps straight back to its role key through roles[i].
            _deviceCatalogueRole = Combo(false, roles.Select(r => L.T("devices_role_" + r)).ToArray());
            _deviceCatalogueRole.Name = "DeviceCatalogueRole";
            _deviceCatalogueModel = Combo(false);
            _deviceCatalogueModel.Name = "DeviceCatalogueModel";
            AddRow(_devicesTable, L.T("devices_catalogue_category"), _deviceCatalogueRole);
            AddNote(_devicesTable, L.T("devices_pick_by_look"), 50);
            // The option: pictures of real devices, one per card. _deviceCatalogueModel (the
            // complete dropdown) stays the assignment control; its dedicated combobox selection
            // matches the catalog order the pictures are laid in.
            int gridRow = _devicesTable.RowCount++;
            // RowCount++ reserves the row index, and the style added with it keeps RowStyles in
            // step with RowCount for the rows that follow.
            _devicesTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 432));
            _deviceCatalogueGrid = new FlowLayoutPanel { Name = "DeviceCatalogueGrid", Dock = DockStyle.Fill,
                WrapContents = true, AutoScroll = false, Margin = new Padding(4, 2, 4, 6), Padding = new Padding(0),
                BackColor = Ui.Panel };
            _devicesTable.Controls.Add(_deviceCatalogueGrid, 0, gridRow);
            _devicesTable.SetColumnSpan(_deviceCatalogueGrid, 2);
            DevicePictures.RowFit.Grid(_devicesTable, _deviceCatalogueGrid, 152);
            AddRow(_devicesTable, L.T("devices_catalogue_model"), _deviceCatalogueModel);
            int artRow = _devicesTable.RowCount++;
            _devicesTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            _deviceCatalogueGuide = Ui.WrapLbl("", 11f, false, ContentAlignment.MiddleLeft);
            _deviceCatalogueGuide.ForeColor = Ui.Gray; _deviceCatalogueGuide.Margin = new Padding(4);
            var guideRow = DevicePictures.Beside(
                "generic-unknown", 120, _deviceCatalogueGuide, out _deviceCataloguePicture);
            guideRow.Name = "DeviceCatalogueGuide";
            guideRow.Margin = new Padding(4, 2, 4, 4);
            _devicesTable.Controls.Add(guideRow, 0, artRow);
            _devicesTable.SetColumnSpan(guideRow, 2);
            DevicePictures.RowFit.Text(_devicesTable, guideRow, _deviceCatalogueGuide, 150);
            // Combo index i is also the index into _deviceCatalogueChoices, because the role
            // handler adds items in choice order. The guard skips -1, which the "other" tile sets,
            // as well as any index from a stale list.
            _deviceCatalogueModel.SelectedIndexChanged += delegate
            {
                int i = _deviceCatalogueModel.SelectedIndex;
                if (_deviceCatalogueChoices == null || i < 0 || i >= _deviceCatalogueChoices.Count) return;
                var picked = _deviceCatalogueChoices[i];
                string support = picked.support;
                // If support is blank, a default is taken from the role. A receipt_printer gives
                // "receipt" and a label_printer gives "label". Any other role, such as a scale
                // entry, gives "serial_adapter".
                if (string.IsNullOrEmpty(support)) support = picked.role == "receipt_printer" ? "receipt" : picked.role == "label_printer" ? "label" : "serial_adapter";
                _deviceCatalogueGuide.Text = L.T("devices_guide_" + support);
                // Receipt printers that cannot be set up automatically get the manual-setup line
                // after the guide text.
                if (picked.role == "receipt_printer" && !picked.autoSetup)
                    _deviceCatalogueGuide.Text += "\r\n" + L.T("devices_catalogue_manual");
                // the guide text and picture move together, one decision stream per click
                ShowCataloguePick(DeviceArt.For(picked), i);
            };
            // When the cached catalog is null because its load failed and was logged, the catalog
            // is loaded directly. Entries are sorted by vendor and then by model, and the combo
            // gets the same order, so the index correspondence holds.
            _deviceCatalogueRole.SelectedIndexChanged += delegate
            {
                if (_deviceCatalogueRole.SelectedIndex < 0) return;
                string role = roles[_deviceCatalogueRole.SelectedIndex];
                var table = DeviceTable ?? DeviceCatalog.Load();
                _deviceCatalogueChoices = table.Entries.Where(d => d.role == role)
                    .OrderBy(d => d.vendor).ThenBy(d => d.model).ToList();
                _deviceCatalogueModel.Items.Clear();
                foreach (var entry in _deviceCatalogueChoices) _deviceCatalogueModel.Items.Add(entry.vendor + " " + entry.model);
                // The grid is filled before the model is selected so the tiles already exist when
                // the selection handler marks one of them.
                FillCatalogueGrid(role);
                // With no entries for the role, nothing is selected, so the guide text and picture
                // keep what they showed before.
                if (_deviceCatalogueModel.Items.Count > 0) _deviceCatalogueModel.SelectedIndex = 0;
            };
            // Changing the index from -1 to 0 raises the role handler at once. That fills the
            // model list, which then selects its own first entry.
            _deviceCatalogueRole.SelectedIndex = 0;
            AddDeviceRow(_devicesTable, "generic-scanner-handheld", L.T("devices_scanner_hint"), 100);
            _deviceScannerInput = new ScannerInputBox { Name = "DeviceScannerInput", MaxLength = 256 };
            AddRow(_devicesTable, L.T("devices_scanner_input"), _deviceScannerInput);
            _deviceScannerResult = AddNote(_devicesTable, L.T("devices_scanner_waiting"), 85);
            // Return ends a read. Handled and SuppressKeyPress keep the key from going further,
            // for example to a default button. SelectAll lets the next read overwrite the old text
            // instead of being appended to it.
            _deviceScannerInput.KeyDown += (sender, e) => {
                if (e.KeyCode != Keys.Return) return;
                e.Handled = true; e.SuppressKeyPress = true;
                string value = _deviceScannerInput.Text;
                _deviceScannerResult.Text = value.Length == 0
                    ? L.T("devices_scanner_waiting") : L.T("devices_scanner_received", value);
                _deviceScannerInput.SelectAll();
            };
        }

        /// <summary>Whether a catalog entry gets its own picture tile; shared, identity and
        /// family entries are left out of the grid.</summary>
        internal static bool ShownInGrid(DeviceDefinition d)
        {
            // The match is a case-insensitive substring test on the model. A model containing
            // "Family" anywhere is hidden, and a null model counts as empty, so that entry is
            // shown.
            return d != null &&
                !System.Text.RegularExpressions.Regex.IsMatch(d.model ?? "",
                    "shared|identity|family", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        internal static string TileCaption(DeviceDefinition d)
        {
            // Only the vendor text before the first '/' is kept, so "A/B" becomes "A".
            string vendor = (d.vendor ?? "").Split('/')[0].Trim();
            // catalog model strings lead with one qualifier and append another in parens
            // ("58mm (with serial)", "... (Bluetooth)"): legible sizes and devices, brackets dropped
            string model = (d.model ?? "").Replace(" (", " – ").Replace("(", "").Replace(")", "").Trim();
            return Short(vendor, 18) + "\n" + Short(model, 30);
        }

        /// <summary>
        /// Never returns more than max characters. When s is too long, max-1 characters are kept,
        /// trailing spaces are trimmed and an ellipsis is added. For example, "abcdefg" with max 5
        /// becomes "abcd…".
        /// </summary>
        static string Short(string s, int max)
        {
            return s.Length <= max ? s : s.Substring(0, max - 1).TrimEnd() + "…";
        }

        /// <summary>
        /// Rebuilds the tiles for the current choices. _deviceCatalogueTiles runs parallel to the
        /// grid's controls and holds each tile's choice index, with -1 for the trailing "other"
        /// tile. Hidden entries keep their place in the choice list, so tile position and choice
        /// index can differ. For example, with choices 0 to 3 and choice 1 hidden, the list becomes
        /// [0, 2, 3, -1].
        /// </summary>
        void FillCatalogueGrid(string role)
        {
            _deviceCatalogueGrid.SuspendLayout();
            try
            {
                while (_deviceCatalogueGrid.Controls.Count > 0) _deviceCatalogueGrid.Controls[0].Dispose();
                _deviceCatalogueTiles.Clear();
                for (int i = 0; i < _deviceCatalogueChoices.Count; i++)
                {
                    var d = _deviceCatalogueChoices[i];
                    if (!ShownInGrid(d)) continue;
                    // Copies i so each tile's delegate captures its own index rather than the
                    // shared loop variable.
                    int index = i;
                    _deviceCatalogueTiles.Add(index);
                    _deviceCatalogueGrid.Controls.Add(DevicePictures.Tile(DeviceArt.For(d), TileCaption(d), delegate
                    {
                        // Assigning the index that is already selected raises no
                        // SelectedIndexChanged, so a click on the current tile refreshes the
                        // picture and mark directly.
                        if (_deviceCatalogueModel.SelectedIndex == index)
                            ShowCataloguePick(DeviceArt.For(d), index);
                        else _deviceCatalogueModel.SelectedIndex = index;
                    }));
                }
                string family = DeviceArt.Family(role, "");
                var other = DevicePictures.Tile(family, L.T("devices_pick_other"), delegate
                {
                    // Setting -1 clears the combo. The model handler returns early for -1, so the
                    // guide text for this case is written here instead.
                    _deviceCatalogueModel.SelectedIndex = -1;
                    _deviceCatalogueGuide.Text = L.T("devices_pick_other_hint") + "\r\n" +
                        L.T("devices_guide_" + DefaultGuide(role));
                    ShowCataloguePick(family, -1);
                });
                other.Name = "DeviceTileOther";
                _deviceCatalogueTiles.Add(-1);
                _deviceCatalogueGrid.Controls.Add(other);
            }
            finally { _deviceCatalogueGrid.ResumeLayout(true); }
            // Lays the table out again because the number of tiles, and so the grid's needed
            // height, has changed.
            _devicesTable.PerformLayout();
        }

        /// <summary>
        /// Shows the art for key and marks the tile whose stored choice index equals model. Passing
        /// -1 marks the "other" tile. The loop stops at the shorter of the two parallel lists and
        /// skips any control that is not a Button.
        /// </summary>
        void ShowCataloguePick(string key, int model)
        {
            if (_deviceCataloguePicture != null) _deviceCataloguePicture.Image = DevicePictures.Get(key, 120);
            if (_deviceCatalogueGrid == null) return;
            for (int i = 0; i < _deviceCatalogueGrid.Controls.Count && i < _deviceCatalogueTiles.Count; i++)
                if (_deviceCatalogueGrid.Controls[i] is Button b)
                    DevicePictures.Mark(b, _deviceCatalogueTiles[i] == model);
        }

        /// <summary>The catalog the art and guide strings come from, loaded once.</summary>
        internal static DeviceCatalog DeviceTable
        {
            // The catalog is kept in a static field. A failed load is logged and returns null
            // without being cached, so the next access tries again. Callers must therefore handle
            // null.
            get
            {
                if (_deviceArtCatalog == null)
                {
                    try { _deviceArtCatalog = DeviceCatalog.Load(); }
                    catch (Exception ex) { Store.Log(ex); return null; }
                }
                return _deviceArtCatalog;
            }
        }

        /// <summary>
        /// Adds a full-width row with a picture next to wrapped text and returns the label so its
        /// text can be changed later. The row is at least 100 pixels tall, so a requested height of
        /// 60 still gives 100.
        /// </summary>
        Label AddDeviceRow(TableLayoutPanel t, string key, string text, int height)
        {
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(height, 100)));
            var label = Ui.WrapLbl(text, 11.5f, false, ContentAlignment.MiddleLeft);
            label.Margin = new Padding(4);
            var picture = DevicePictures.Beside(key, SettingsForm.DevicePictureSize,
                label, out _);
            // two-track row: device art beside the words
            picture.Name = "DeviceRow";
            picture.Margin = new Padding(4, 2, 4, 4);
            t.Controls.Add(picture, 0, row);
            t.SetColumnSpan(picture, 2);
            DevicePictures.RowFit.Text(t, picture, label, Math.Max(height, 100));
            return label;
        }

        /// <summary>
        /// Adds a bold, bottom-aligned 13-point heading in a fixed 44-pixel row that spans both
        /// columns.
        /// </summary>
        Label AddHeading(TableLayoutPanel t, string text)
        {
            int row = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            var lbl = Ui.WrapLbl(text, 13f, true, ContentAlignment.BottomLeft);
            lbl.ForeColor = Ui.Dark;
            lbl.Margin = new Padding(4, 8, 4, 2);
            RowFitter.Attach(t);
            t.Controls.Add(lbl, 0, row); t.SetColumnSpan(lbl, 2);
            return lbl;
        }

        /// <summary>
        /// Lists the saved devices under their group. When none are saved, a single placeholder row
        /// takes their place.
        /// </summary>
        void AddConfiguredDevices()
        {
            AddGroup(_devicesTable, "og_devices_set");
            var devices = ConfiguredDevices();
            if (devices.Count == 0)
            {
                AddDeviceRow(_devicesTable, "generic-unknown", L.T("devices_configured_none"), 100);
                return;
            }
            foreach (var device in devices) AddDeviceRow(_devicesTable, device.Key, device.Value, 100);
        }

        /// <summary>The devices saved in the settings, each as a picture key and the words
        /// shown beside it.</summary>
        internal static List<KeyValuePair<string, string>> ConfiguredDevices()
        {
            // Reads the settings in a fixed order: receipt, label, kitchen, drawer, scale, then
            // display. With no settings loaded it returns an empty list. table may be null when
            // the catalog failed to load, and it is passed on as it is.
            var devices = new List<KeyValuePair<string, string>>();
            var cfg = Store.Settings;
            if (cfg == null) return devices;
            var table = DeviceTable;
            string receipt = cfg.Get("printer", "").Trim();
            if (receipt.Length > 0) devices.Add(Row(DeviceArt.ForPrinterName(table, receipt, "receipt_printer"),
                L.T("devices_role_receipt_printer"), receipt));
            string label = cfg.Get("label_printer", "").Trim();
            if (label.Length > 0) devices.Add(Row(DeviceArt.ForPrinterName(table, label, "label_printer"),
                L.T("devices_role_label_printer"), label));
            string kitchen = cfg.Get("kitchen_printer", "").Trim();
            // The kitchen printer is listed only while kitchen printing is switched on and a
            // printer name is saved.
            if (cfg.GetBool("kitchen_print", false) && kitchen.Length > 0) devices.Add(Row(
                DeviceArt.ForPrinterName(table, kitchen, "kitchen_printer"),
                L.T("devices_role_kitchen_printer"), kitchen));
            string drawer = cfg.Get("drawer_mode", "none");
            if (drawer == "printer") devices.Add(Row("generic-drawer-closed", L.T("devices_role_drawer"), L.T("devices_drawer_via_printer")));
            else if (drawer == "serial") devices.Add(Row("generic-drawer-closed", L.T("devices_role_drawer"), cfg.Get("drawer_port", "")));
            else if (drawer == "net") devices.Add(Row("generic-drawer-closed", L.T("devices_role_drawer"), cfg.Get("drawer_host", "") + ":" + cfg.GetInt("drawer_tcp_port", 9100)));
            if (cfg.GetBool("scale_enabled", false))
                devices.Add(Row("generic-scale-serial", L.T("devices_role_scale"), cfg.Get("scale_port", "")));
            string display = cfg.Get("cust_display_type", "monitor");
            // The display type defaults to "monitor". A monitor is shown only while the
            // customer-display feature is enabled.
            if (Store.Feature("feat_cust_display") && display.StartsWith("monitor", StringComparison.Ordinal))
                devices.Add(Row("generic-customer-monitor", L.T("devices_role_display"), L.T("cust_type_monitor")));
            string pole = cfg.Get("cust_pole_port", "");
            // The "led" check comes first, so a type containing both "led" and "pole" gets the LED
            // caption. Without a saved port, nothing is listed.
            if (display.Contains("pole") || display.Contains("led"))
            {
                if (pole.Length > 0) devices.Add(Row("generic-pole-display",
                    L.T("devices_role_display"), L.T(display.Contains("led") ? "cust_type_led" : "cust_type_pole") + " — " + pole));
            }
            return devices;
        }

        static KeyValuePair<string, string> Row(string key, string role, string detail)
        {
            // An empty detail leaves just the role, so a serial drawer with no port shows only
            // "drawer".
            return new KeyValuePair<string, string>(key, detail.Length == 0 ? role : role + "\r\n" + detail);
        }

        /// <summary>
        /// Shows the cached snapshot right away without scanning. The Shown handler covers a form
        /// that opens directly on the Devices tab. The tab-change handler scans only on the first
        /// visit after a successful load, and later scans come from the Refresh button.
        /// </summary>
        void BuildDevices()
        {
            _devicesTable = NewTab(L.T("devices_title"));
            _devicesPage = _tabs.TabPages[_tabs.TabPages.Count - 1];
            RenderDevices(DeviceIntegration.Snapshot);
            Shown += async delegate { if (ReferenceEquals(_tabs.SelectedTab, _devicesPage)) await LoadDevices(); };
            _tabs.SelectedIndexChanged += async delegate
            {
                if (ReferenceEquals(_tabs.SelectedTab, _devicesPage) && !_devicesLoaded && IsHandleCreated)
                    await LoadDevices();
            };
            // Cancels and releases the token any pending network search is waiting on.
            Disposed += delegate { if (_devicesCancel != null) { _devicesCancel.Cancel(); _devicesCancel.Dispose(); _devicesCancel = null; } };
        }

        /// <summary>
        /// Returns at once if another device operation holds _devicesWorking. IsDisposed is checked
        /// after each await because the form can close during a scan. _devicesLoaded is set only on
        /// success, so a failed load is retried on the next visit to the tab.
        /// </summary>
        async Task LoadDevices()
        {
            if (_devicesWorking) return;
            _devicesWorking = true;
            try
            {
                _devicesMessage.Text = L.T("devices_scanning");
                var report = await DeviceIntegration.RefreshAsync();
                if (IsDisposed) return;
                // Bluetooth lookup runs on a worker thread, as the Find button's does.
                var btResult = await Task.Run(() => BluetoothFinder.Find(false));
                _bt = btResult;
                if (IsDisposed) return;
                _devicesLoaded = true;
                // The rebuild replaces _devicesMessage with a note showing the report's errors.
                RenderDevices(report);
            }
            catch (Exception ex)
            {
                if (!IsDisposed) _devicesMessage.Text = L.T("devices_failed", ex.Message);
                Store.Log(ex);
            }
            finally { _devicesWorking = false; }
        }

        /// <summary>
        /// The chosen network address is saved before the old controls are disposed so it can be
        /// selected again in the new combo. Every field that points at a control on this page is
        /// reassigned during the rebuild.
        /// </summary>
        void RenderDevices(DeviceReport report)
        {
            string wanted = _devicesNetwork == null ? "" : _devicesNetwork.Text;
            _devicesTable.SuspendLayout();
            while (_devicesTable.Controls.Count > 0) _devicesTable.Controls[0].Dispose();
            _devicesTable.RowStyles.Clear(); _devicesTable.RowCount = 0;
            AddNote(_devicesTable, L.T("devices_intro"), 85);
            _devicesSummary = AddNote(_devicesTable, DevicesSummary(report), 130);
            _devicesSummary.ForeColor = Ui.Text;
            AddRow(_devicesTable, L.T("devices_uac_reason"), Ui.Btn(L.T("devices_setup"), 11f, Ui.Green, Color.White, async delegate
            {
                if (_devicesWorking) return;
                _devicesWorking = true;
                _devicesMessage.Text = L.T("devices_uac_bilingual");
                string result = await DeviceIntegration.SetupAsync();
                // The flag is cleared before the rebuild so the new page's buttons work again.
                _devicesWorking = false;
                if (!IsDisposed)
                {
                    FillPrinters(); FillLabelPrinters();
                    // When setup has switched the drawer to printer mode, the drawer combo
                    // elsewhere on the form is moved to match, at index 1.
                    if (Store.Settings.Get("drawer_mode", "") == "printer") _drawerMode.SelectedIndex = 1;
                    RenderDevices(DeviceIntegration.Snapshot);
                    // The result is set after the rebuild because rebuilding replaces the message
                    // note.
                    _devicesMessage.Text = result;
                }
            }));
            AddRow(_devicesTable, "", Ui.Btn(L.T("refresh"), 11f, Ui.Blue, Color.White, async delegate { await LoadDevices(); }));
            // The message note starts out with the report's errors, one per line.
            _devicesMessage = AddNote(_devicesTable, string.Join("\r\n", report.errors), 65);

            AddConfiguredDevices();

            AddGroup(_devicesTable, "og_devices_found");
            if (report.devices.Count == 0) AddNote(_devicesTable, L.T("devices_empty"), 60);
            foreach (var device in report.devices) AddFoundDevice(device);

            AddGroup(_devicesTable, "og_devices_bt");
            AddNote(_devicesTable, L.T("devices_bt_intro"), 70);
            AddRow(_devicesTable, "", Ui.Btn(L.T("devices_bt_find"), 11f, Ui.Blue, Color.White, async delegate
            {
                if (_devicesWorking) return;
                _devicesWorking = true;
                _devicesMessage.Text = L.T("devices_bt_scanning");
                try
                {
                    // Bluetooth discovery is slow: a worker thread, never the UI
                    var result = await Task.Run(() => BluetoothFinder.Find(true));
                    _bt = result; _btScanned = true;
                    if (!IsDisposed)
                    {
                        RenderDevices(DeviceIntegration.Snapshot);
                        _devicesMessage.Text = L.T("devices_bt_found", result.Printers.Count);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) _devicesMessage.Text = L.T("devices_failed", ex.Message);
                    Store.Log(ex);
                }
                finally { _devicesWorking = false; }
            }));
            // A null _bt means no Bluetooth lookup has finished yet. These notes follow the same
            // order of states as the summary's Bluetooth line.
            if (_bt == null)
                AddNote(_devicesTable, L.T("devices_scanning"), 40);
            else if (_bt.State == "no_adapter")
                AddNote(_devicesTable, L.T("devices_sum_bt_noadapter"), 50);
            else if (_bt.State == "failed")
                AddNote(_devicesTable, L.T("devices_sum_bt_failed", _bt.Error), 50);
            else if (_bt.Printers.Count == 0)
                AddNote(_devicesTable, L.T(_bt.State == "none" ? "devices_sum_bt_nopaired" : "devices_sum_bt_none", _bt.Others), 50);
            else
            {
                foreach (var device in _bt.Printers) AddFoundDevice(device);
            }

            AddGroup(_devicesTable, "og_devices_net");
            AddDeviceRow(_devicesTable, "generic-lan-router", L.T("devices_network_hint"), 100);
            _devicesNetwork = Combo(false);
            try { foreach (var address in NetworkDiscovery.LocalAddresses()) _devicesNetwork.Items.Add(address); }
            catch (Exception ex) { Store.Log(ex); }
            // IndexOf returns -1 when the earlier address has gone, and Math.Max turns that into
            // the first address.
            if (_devicesNetwork.Items.Count > 0) _devicesNetwork.SelectedIndex = Math.Max(0, _devicesNetwork.Items.IndexOf(wanted));
            AddRow(_devicesTable, Opt("devices_network"), _devicesNetwork);
            AddRow(_devicesTable, "", Ui.Btn(L.T("devices_find"), 11f, Ui.Blue, Color.White, async delegate
            {
                // A search needs a chosen local address.
                if (_devicesWorking || _devicesNetwork.SelectedIndex < 0) return;
                _devicesWorking = true;
                _devicesMessage.Text = L.T("devices_scanning");
                try
                {
                    // The results stay in _networkDevices, so later rebuilds keep listing them
                    // until the next search.
                    _networkDevices = await NetworkDiscovery.FindAsync(_devicesNetwork.Text, _devicesCancel.Token);
                    _netSearched = true;
                    if (!IsDisposed)
                    {
                        RenderDevices(DeviceIntegration.Snapshot);
                        _devicesMessage.Text = L.T("devices_network_found", _networkDevices.Count);
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    if (!IsDisposed) _devicesMessage.Text = L.T("devices_failed", ex.Message);
                    Store.Log(ex);
                }
                finally { _devicesWorking = false; }
            }));
            foreach (var device in _networkDevices) AddFoundDevice(device);

            // The catalogue is rebuilt last on every render, which resets its role choice to the
            // first role.
            BuildDeviceCatalogue();
            Finish(_devicesTable);
            _devicesTable.ResumeLayout(true);
        }

        /// <summary>
        /// For a usb_serial device, role is the role assigned to its port, so an adapter assigned
        /// as a drawer shows and tests as a drawer. Checks that read device.role still see the raw
        /// role.
        /// </summary>
        void AddFoundDevice(FoundDevice device)
        {
            string role = device.role == "usb_serial" ? DeviceIntegration.AssignedRole(device.port) : device.role;
            string status = L.T("devices_status_" + device.status);
            string text = device.vendor + " " + device.model + "\r\n" + L.T("devices_role_" + role)
                + (device.transport == "bluetooth" ? " · " + L.T("devices_transport_bluetooth") : "") + " — "
                + (device.port.Length == 0 ? L.T("devices_no_port") : device.port);
            if (device.queueName.Length > 0) text += "\r\n" + device.queueName;
            // The status always ends up on the last line of the row's text.
            AddDeviceRow(_devicesTable, DeviceArt.For(device, role), text.Trim() + "\r\n" + status, 110);
            if (device.status == "needs_driver" && device.driverUrl.Length > 0)
                AddNote(_devicesTable, L.T("devices_driver_hint", device.model, device.driverUrl), 90);
            // The unknown-device note is added only for USB devices that are not known, leaving
            // out HID devices and network printers.
            if (!device.known && device.role != "hid" && device.role != "network_printer" && device.transport == "usb")
                AddNote(_devicesTable, L.T("devices_unknown", device.instanceId), 95);
            if (device.role == "label_printer")
                AddNote(_devicesTable, L.T("devices_label_hint"), 70);
            if (device.transport == "bluetooth")
            {
                if (device.status == "bt_needs_queue") AddNote(_devicesTable, L.T("devices_bt_hint_queue", device.port), 110);
                else if (device.status == "bt_not_paired") AddNote(_devicesTable, L.T("devices_bt_hint_pair"), 70);
                else if (device.status == "bt_no_port") AddNote(_devicesTable, L.T("devices_bt_hint_noport"), 90);
            }
            // This test uses the raw role, so an assigned serial adapter still gets its test and
            // assignment rows.
            if (device.role == "scanner" || device.role == "hid")
            {
                // a scanner is an input, not an output: it gets no test or assignment row
                AddNote(_devicesTable, L.T("devices_scanner_hint"), 90);
                return;
            }
            // A device is testable when it is a ready receipt printer, when it is ready with a
            // port and its effective role is scale, display or drawer, or when it is any network
            // printer, ready or not. The button is always added but disabled otherwise.
            bool testable = device.role == "receipt_printer" && device.ready ||
                (device.port.Length > 0 && device.ready && (role == "scale" || role == "display" || role == "drawer")) ||
                device.role == "network_printer";
            var test = Ui.Btn(L.T("devices_test"), 11f, Ui.Orange, Color.White, async delegate { await TestDevice(device); });
            test.Enabled = testable;
            AddRow(_devicesTable, L.T("devices_test_hint"), test);
            // The preselection comes from the current role: display is index 1, drawer is 2, and
            // anything else, including scale or unassigned, is 0. AssignDevice receives the same
            // index.
            if (device.role == "usb_serial" && device.ready)
            {
                var assignment = Combo(false, L.T("devices_role_scale"), L.T("devices_role_display"), L.T("devices_role_drawer"));
                assignment.SelectedIndex = role == "display" ? 1 : role == "drawer" ? 2 : 0;
                AddRow(_devicesTable, Opt("devices_assign"), WithButton(assignment, L.T("devices_use"), delegate
                {
                    AssignDevice(device, assignment.SelectedIndex);
                }));
            }
        }

        /// <summary>
        /// Builds one text line per source. The USB line counts only receipt and label printers.
        /// For example, two found with one ready passes 2, the names and 1. The Bluetooth line
        /// mirrors the Bluetooth section. The network line reports "not searched" until the first
        /// search. If listing printer queues throws, the error is logged and that line is left out.
        /// </summary>
        string DevicesSummary(DeviceReport usb)
        {
            var lines = new List<string>
            {
                L.T("devices_sum_head"),
            };
            // usb.devices holds all kinds now; only printers count toward "receipt printers found"
            var receipts = usb.devices.Where(x => x.role == "receipt_printer" || x.role == "label_printer").ToList();
            if (receipts.Count == 0) lines.Add(L.T("devices_sum_usb_none"));
            else lines.Add(L.T("devices_sum_usb", receipts.Count,
                string.Join(", ", receipts.Select(x => (x.vendor + " " + x.model).Trim()).ToArray()),
                receipts.Count(x => x.ready)));
            if (_bt == null) lines.Add(L.T("devices_sum_bt_wait"));
            else if (_bt.State == "no_adapter") lines.Add(L.T("devices_sum_bt_noadapter"));
            else if (_bt.State == "failed") lines.Add(L.T("devices_sum_bt_failed", _bt.Error));
            else if (_bt.Printers.Count == 0) lines.Add(L.T(_bt.State == "none" ? "devices_sum_bt_nopaired" : "devices_sum_bt_none", _bt.Others));
            else lines.Add(L.T("devices_sum_bt", _bt.Printers.Count,
                string.Join(", ", _bt.Printers.Select(x => x.model + " (" + L.T("devices_status_" + x.status) + ")").ToArray()), _bt.Others));
            if (!_netSearched) lines.Add(L.T("devices_sum_net_not"));
            else if (_networkDevices.Count == 0) lines.Add(L.T("devices_sum_net_none"));
            else lines.Add(L.T("devices_sum_net", _networkDevices.Count,
                string.Join(", ", _networkDevices.Select(x => x.port).ToArray())));
            try
            {
                var queues = Printers.Installed();
                lines.Add(queues.Count == 0 ? L.T("devices_sum_queues_none") :
                    L.T("devices_sum_queues", string.Join(", ", queues.ToArray())));
            }
            catch (Exception ex) { Store.Log(ex); }
            return string.Join("\r\n", lines.ToArray());
        }
    }
}
