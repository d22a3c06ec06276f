/*
 * Builds the printer and cash drawer tabs of the settings form and supplies the helpers that fill
 * and read their lists. Each tab loads its controls from Store.Settings with fallback defaults,
 * and maps stored keywords to list indices. The printer, A4 and label lists share one refresh
 * pattern: keep the user's current non-default pick, or else the saved name, across a rebuild.
 * Printer changes feed two read-only notes: what the system reports about the printer, and its
 * printable width. Port lists pair a display list with a parallel key list, so a COMn key can be
 * recovered from either a selection or typed text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// إعدادات الطباعة والأدراج: كل تبويب ببطاقات بعناوين مجموعة وخيارات ثنائية لغوية.
    /// </summary>
    public partial class SettingsForm
    {
        /// <summary>
        /// مجموعة الطباعة: القائمة المنبثقة فيها كل الطابعات المثبتة، زر يفتح مساعدة
        /// الطابعات، وزر تحديث يعيد القراءة.
        /// </summary>
        private void BuildPrinter()
        {
            SettingsStore s = Store.Settings;
            TableLayoutPanel t = NewTab(L.T("tab_printer"));

            AddGroup(t, "og_printer");                 // طابعة الإيصالات
            _printer = Combo(false);
            FillPrinters();
            AddRow(t, Opt("printer"), WithButton(_printer, L.T("refresh"),
                delegate { FillPrinters(); RefreshPrinterSees(); }));
            // The handler is attached only after the first fill, so filling the list at build time
            // does not trigger a note update.
            _printer.SelectedIndexChanged += delegate { UpdatePrinterSees(); };
            FlowLayoutPanel printerRow = new FlowLayoutPanel();        // صف الأزرار تحت الاختيار
            printerRow.Dock = DockStyle.Fill;
            printerRow.AutoSize = true;
            printerRow.Controls.Add(TestBtn(L.T("prn_title"), Ui.Blue,
                delegate { PrinterHelp.OpenByUser(this); FillPrinters(); }));
            AddButtonRow(t, printerRow);
            _printerSees = AddNote(t, "", 40);
            UpdatePrinterSees();
            _labelPrinter = Combo(false);                                // طابعة الملصقات
            FillLabelPrinters();
            AddRow(t, Opt("label_printer"), WithButton(_labelPrinter,
                L.T("label_cal_btn"), delegate
                {
                    using (LabelCalibrationForm f = new LabelCalibrationForm(LabelSize.Current()))
                    { f.ShowDialog(this); }
                    // Resetting to index 0 makes FillLabelPrinters fall back to the saved label
                    // printer rather than the unsaved selection, and then rebuild the list.
                    _labelPrinter.SelectedIndex = 0;
                    FillLabelPrinters();
                }));
            _a4Printer = Combo(false);                                   // طابعة المستند (A4)
            FillA4Printers();
            AddRow(t, Opt("a4_printer"), _a4Printer);

            AddGroup(t, "og_paper");                   // المقاس والهوامش والحجم
            _paper = Combo(true, "58", "80", "57", "72", "76", "110");
            // The stored width is written as invariant text, so 80 shows as "80" whatever the UI
            // culture.
            _paper.Text = s.GetInt("paper_mm", 80).ToString(Fmt.Inv);
            _paper.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("paper_width") + " (mm)", _paper);
            AddRow(t, Opt("printable_width"), _printable = Num(s.GetInt("printable_mm", 0)));
            _driverNote = AddNote(t, "", 30);
            UpdateDriverNote();
            AddRow(t, Opt("shift_mm"), _shift = Num(s.GetInt("shift_mm", 0)));
            AddRow(t, Opt("top_mm"), _top = Num(s.GetInt("top_mm", 0)));
            _fontScale = Combo(false, "80%", "90%", "100%", "110%", "125%", "150%");
            // A stored scale with no matching entry, such as 95, gives "95%". The index then stays
            // negative, and the next line falls back to index 2, which is "100%".
            _fontScale.Text = s.GetInt("font_scale", 100).ToString(Fmt.Inv) + "%";
            if (_fontScale.SelectedIndex < 0) _fontScale.SelectedIndex = 2;
            AddRow(t, Opt("font_scale"), _fontScale);
            _copies = Combo(false, "1", "2", "3");
            // Clamps the stored copy count to indices 0–2. For example, 5 becomes 5-1=4, capped to
            // 2 ("3"), and 0 becomes -1, raised to 0 ("1").
            _copies.SelectedIndex = Math.Max(0, Math.Min(2, s.GetInt("copies", 1) - 1));
            AddRow(t, Opt("copies"), _copies);
            AddRow(t, Opt("logo_mm"), _logoMm = Num(s.GetInt("logo_mm", 28)));
            AddRow(t, Opt("feed_mm"), _feed = Num(s.GetInt("feed_mm", 8)));

            AddGroup(t, "og_print_what");              // ماذا تطبع على الإيصال
            _printOnSale = AddCheck(t, Opt("print_on_sale"), s.GetBool("print_on_sale", false));
            _copyChoice = AddCheck(t, Opt("rc_cashier_may"), s.GetBool("receipt_choice", false));
            _printDesc = AddCheck(t, Opt("print_desc"), s.GetBool("print_desc", true));
            // AltNamesInUse always returns true, so this check box is always added.
            if (AltNamesInUse())
            {
                _receiptAltName = AddCheck(t, Opt("receipt_alt_name"), AltNames.OnReceipt(s));
            }

            Finish(t);
        }

        /// <summary>هل يُعرض خيار الاسم الثاني على الإيصال.</summary>
        private static bool AltNamesInUse()
        {
            return true;        // مشروع ثنائي اللغة: الخيار دائماً
        }

        /// <summary>اسم الطابعة كما سيحفظ (الفارغ = افتراضي الويندوز).</summary>
        private string ChosenQueue()
        {
            // Index 0 is the "default printer" line, so it and a missing combo both give an empty
            // name, which stands for the Windows default.
            return _printer == null || _printer.SelectedIndex <= 0 ? "" : _printer.Text;
        }

        /// <summary>
        /// يعرض ما يعرفه النظام عن الطابعة المختارة ثم يحدّث ملاحظة عرض الطباعة.
        /// </summary>
        private void UpdatePrinterSees()
        {
            if (_printerSees == null) return;
            // Errors from reading printer information are logged rather than thrown, so a
            // selection change cannot break the form.
            try { _printerSees.Text = Printers.Sees(ChosenQueue(), DeviceIntegration.Snapshot); }
            catch (Exception e) { Store.Log(e); }
            UpdateDriverNote();       // تبديل الطابعة يحدّث الملاحظة معاً
        }

        /// <summary>زر التحديث: يعيد قراءة معلومات الأجهزة ثم يحدّث العرض.</summary>
        private async void RefreshPrinterSees()
        {
            // Async void so it can run from a button delegate. It shows the current snapshot at
            // once, and shows it again after the refresh completes.
            UpdatePrinterSees();
            try { await DeviceIntegration.RefreshAsync(); } catch (Exception ex) { Store.Log(ex); }
            // The await may resume after the form has closed, so the label is touched only while
            // the form still exists.
            if (!IsDisposed) UpdatePrinterSees();
        }

        /// <summary>تحديث ملاحظة عرض الطباعة بحسب الطابعة المختارة.</summary>
        private void UpdateDriverNote()
        {
            if (_driverNote == null) return;              // النافذة لا تنادي إلا بعد بنائها
            try
            {
                string q = ChosenQueue();
                // An empty choice means the Windows default, so its real queue name is looked up
                // to query that printer.
                if (q.Length == 0) q = Printers.Default();
                // When the printer prints raster images, the note shows the fixed dot width
                // together with that width converted to millimetres, rounded to one decimal.
                if (q.Length > 0 && Receipt.RasterOn(q))
                {
                    _driverNote.Text = L.T("driver_prints_raster",
                        Receipt.RasterDots.ToString(Fmt.Inv),
                        Math.Round(EscRaster.DotsToMm(Receipt.RasterDots), 1)
                            .ToString("0.#", Fmt.Inv));
                    return;
                }
                // With no printer name at all, the width is 0, which gives the "unknown" text
                // below.
                double printable = q.Length == 0 ? 0 : Receipt.DriverPrintableMm(q);
                // Widths under 20 mm are treated as unknown rather than shown. For example, 72.04
                // shows as "72", and 15 shows the unknown text.
                _driverNote.Text = printable >= 20
                    ? L.T("driver_prints", Math.Round(printable, 1).ToString("0.#", Fmt.Inv))
                    : L.T("driver_prints_unknown");
            }
            catch (Exception ex) { Store.Log(ex); }     // حساب التلميح يجب ألا يمنع الإعدادات
        }

        /// <summary>
        /// يعبّئ قائمة الطابعات: سطر أول افتراضي النظام ثم الطابعات المثبتة.
        /// </summary>
        private void FillPrinters()
        {
            // Keeps a non-default selection across a refresh. Otherwise it uses the saved name, so
            // the first fill restores the stored printer.
            string chosen = _printer.SelectedIndex > 0 ? _printer.Text
                          : Store.Settings.Get("printer", "");
            _printer.Items.Clear();
            _printer.Items.Add(L.T("default_printer", Printers.Default()));
            foreach (string name in Printers.Installed())
            {
                _printer.Items.Add(name);
            }
            _printer.SelectedIndex = 0;
            if (chosen.Length > 0)
            {
                int found = _printer.Items.IndexOf(chosen);
                // found > 0 skips both "not found" (-1) and the default line, so a missing printer
                // leaves the default selected.
                if (found > 0) _printer.SelectedIndex = found;
            }
        }

        /// <summary>
        /// يعبّئ طابعات المستند A4: سطر أول الافتراضي ثم الطابعات المثبتة.
        /// </summary>
        private void FillA4Printers()
        {
            // Same pattern as FillPrinters, but for the A4 document printer and its own saved key.
            string chosen = _a4Printer.SelectedIndex > 0 ? _a4Printer.Text
                          : Store.Settings.Get("a4_printer", "");
            _a4Printer.Items.Clear();
            _a4Printer.Items.Add(L.T("default_printer", Printers.Default()));
            foreach (string name in Printers.Installed())
            {
                _a4Printer.Items.Add(name);
            }
            _a4Printer.SelectedIndex = 0;
            if (chosen.Length > 0)
            {
                int found = _a4Printer.Items.IndexOf(chosen);
                if (found > 0) _a4Printer.SelectedIndex = found;
            }
        }

        /// <summary>
        /// يعبّئ قائمة طابعات الملصقات: سطر أول ثم كل الطابعات المثبتة على الجهاز.
        /// </summary>
        private void FillLabelPrinters()
        {
            string chosen = _labelPrinter.SelectedIndex > 0 ? _labelPrinter.Text
                          : Store.Settings.Get("label_printer", "");
            _labelPrinter.Items.Clear();
            // The first entry of the label list is a fixed label text rather than a default
            // printer name, and index 0 still means "none chosen".
            _labelPrinter.Items.Add(L.T("label_printer"));
            foreach (string name in Printers.Installed())
            {
                _labelPrinter.Items.Add(name);
            }
            _labelPrinter.SelectedIndex = 0;
            if (chosen.Length > 0)
            {
                int found = _labelPrinter.Items.IndexOf(chosen);
                if (found > 0) _labelPrinter.SelectedIndex = found;
            }
        }

        /// <summary>
        /// Builds the drawer tab, with one group for each opening method plus a test group. The
        /// mode list decides which help text appears.
        /// </summary>
        private void BuildDrawer()
        {
            SettingsStore s = Store.Settings;
            TableLayoutPanel t = NewTab(L.T("tab_drawer"));

            AddGroup(t, "og_drawer");                  // نوع الفتح
            _drawerMode = Combo(false, L.T("drawer_none"), L.T("drawer_printer"),
                                L.T("drawer_serial"), L.T("drawer_net"));
            string mode = s.Get("drawer_mode", "none");
            // Any unrecognised stored mode maps to index 0, the "none" entry.
            _drawerMode.SelectedIndex = mode == "printer" ? 1 : (mode == "serial") ? 2 : (mode == "net") ? 3 : 0;
            // The handler is attached after the initial index is set, so the help text is filled
            // explicitly at the end of the method.
            _drawerMode.SelectedIndexChanged += delegate { UpdateDrawerHelp(); };
            AddRow(t, Opt("drawer_mode"), _drawerMode);
            _drawerHelp = AddNote(t, "", 64);
            _drawerOnSale = AddCheck(t, Opt("drawer_on_sale"), s.GetBool("drawer_on_sale", true));

            AddGroup(t, "og_drawer_printer");          // بالطابعة: الأمر والدبوس والبالس
            _drawerCmd = Combo(false, L.T(""), L.T(""), L.T("cmd_bel"), L.T("cmd_custom"));
            string cmd = s.Get("drawer_cmd", "esc_p");
            // "dle_dc4", "bel" and "custom" map to 1–3. Anything else, including the default
            // "esc_p", maps to 0.
            _drawerCmd.SelectedIndex = cmd == "dle_dc4" ? 1 : (cmd == "bel") ? 2 : (cmd == "custom") ? 3 : 0;
            AddRow(t, Opt("drawer_cmd"), _drawerCmd);
            _drawerHex = Text_(s.Get("drawer_custom_hex", "1B 70 00 19 FA"));
            // Kept left-to-right, so hex bytes read in order in a right-to-left form.
            _drawerHex.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("drawer_custom_hex"), _drawerHex);
            _drawerPin = Combo(false, L.T("pin2"), L.T("pin5"), L.T("both_pins"));
            string pin = s.Get("drawer_pin", "both");
            // An unrecognised pin value falls to index 2, which is both pins.
            _drawerPin.SelectedIndex = pin == "pin2" ? 0 : (pin == "pin5") ? 1 : 2;
            AddRow(t, Opt("drawer_pin"), _drawerPin);
            AddRow(t, Opt("pulse_on"), _onMs = Num(s.GetInt("drawer_on_ms", 50)));
            AddRow(t, Opt("pulse_off"), _offMs = Num(s.GetInt("drawer_off_ms", 500)));
            _drawerWithPrint = AddCheck(t, Opt("drawer_with_print"),
                s.GetBool("drawer_with_print", false));

            AddGroup(t, "og_drawer_serial");           // المنفذ التسلسلي
            _port = Combo(true);
            _port.RightToLeft = RightToLeft.No;
            FillPorts();
            AddRow(t, Opt("drawer_port"), WithButton(_port, L.T("refresh"),
                delegate { FillPorts(); }));
            _baud = Combo(true, "9600", "19200", "38400", "57600", "115200");
            _baud.Text = s.GetInt("drawer_baud", 9600).ToString(Fmt.Inv);
            _baud.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("baud"), _baud);
            _trigger = Combo(false, L.T("trig_escpos"), L.T("trig_dtr"), L.T("trig_rts"), L.T("trig_all"));
            string trig = s.Get("drawer_trigger", "all");
            // An unrecognised trigger falls to index 3, the "all" entry, which matches the stored
            // default.
            _trigger.SelectedIndex = trig == "escpos" ? 0 : (trig == "dtr") ? 1 : (trig == "rts") ? 2 : 3;
            AddRow(t, Opt("serial_trigger"), _trigger);
            AddRow(t, Opt("pulse_ms"), _pulseMs = Num(s.GetInt("drawer_pulse_ms", 300)));

            AddGroup(t, "og_drawer_net");              // طابعة شبكة خام
            _drawerHost = Text_(s.Get("drawer_host", ""));
            _drawerHost.RightToLeft = RightToLeft.No;
            AddRow(t, Opt("drawer_host"), _drawerHost);
            AddRow(t, Opt("drawer_tcp_port"), _drawerTcpPort = Num(s.GetInt("drawer_tcp_port", 9100)));

            AddGroup(t, "og_drawer_test");
            AddNote(t, L.T("drawer_test_note"), 56);
            FlowLayoutPanel testRow = new FlowLayoutPanel();              // صف زر الاختبار
            testRow.Dock = DockStyle.Fill;
            testRow.AutoSize = true;
            // Declared before the button, so the click delegate can capture it. It is assigned
            // below, before any click can happen.
            Label testOut = null;
            testRow.Controls.Add(TestBtn(L.T("test_drawer"), Ui.Orange, delegate
            {
                try
                {
                    // تطبيق الخانات وحفظها ثم اختبار الدرج
                    Apply();
                    Store.Settings.Save();
                    testOut.Text = Drawer.TestReport();
                    testOut.ForeColor = Ui.GreenText;
                }
                catch (Exception ex)
                {
                    Store.Log(ex);
                    testOut.Text = L.T("devices_failed", ex.Message);
                    testOut.ForeColor = Ui.Red;
                }
            }));
            AddButtonRow(t, testRow);
            testOut = AddNote(t, "", 90);
            testOut.ForeColor = Ui.Text;

            Finish(t);
            // Fills the help text for the initial mode, since setting the index earlier did not
            // fire the handler.
            UpdateDrawerHelp();
        }

        /// <summary>سطر الشرح تحت «نوع الفتح» وفق الاختيار.</summary>
        private void UpdateDrawerHelp()
        {
            int i = _drawerMode.SelectedIndex;
            // Index 0 ("none") gets no help text.
            _drawerHelp.Text = i == 3 ? L.T("drawer_help_net")
                             : (i == 2) ? L.T("drawer_help_serial")
                             : (i == 1) ? L.T("drawer_help_printer") : "";
        }

        /// <summary>يعبّئ قائمة المنافذ: كل منفذ بوصف مفهوم والمفتاح للحفظ.</summary>
        private void FillPorts()
        {
            // A refresh keeps the current port. With nothing chosen, it uses the saved port, or
            // COM1.
            string current = SelectedPort();
            if (current.Length == 0)
            {
                current = Store.Settings.Get("drawer_port", "COM1");
            }
            FillPortCombo(_port, _portKeys, current);
        }

        /// <summary>المنفذ المختار (مفتاح COM) مهما كانت صيغة العرض.</summary>
        private string SelectedPort()
        {
            return _port != null ? PortOf(_port, _portKeys) : "";
        }

        /// <summary>يعبّئ قائمة منافذ معيّنة ويحدّد القيمة الحالية (مفتاح COMn).</summary>
        private static void FillPortCombo(ComboBox cb, List<string> keys, string current)
        {
            cb.Items.Clear();
            keys.Clear();
            foreach (KeyValuePair<string, string> p in ComPorts.List())
            {
                keys.Add(p.Key);
                // The display list and keys stay index-aligned. A port whose description equals
                // its key is shown by its key alone.
                cb.Items.Add(p.Value == p.Key ? p.Key : p.Value);
            }
            int i = keys.IndexOf(current);
            if (i >= 0)
            {
                cb.SelectedIndex = i;
            }
            else
            {
                // A saved port that is no longer listed stays as visible text, so PortOf can still
                // return it.
                cb.Text = current;             // قيمة قديمة غير موجودة: تبقى نصاً ظاهراً
            }
        }

        /// <summary>مفتاح المنفذ (COMn) من خانة مفهومة: اختيار أو نص أو منفذ قديم.</summary>
        private static string PortOf(ComboBox cb, List<string> keys)
        {
            // A valid selection maps straight to its key through the parallel list.
            if (cb.SelectedIndex >= 0 && cb.SelectedIndex < keys.Count)
            {
                return keys[cb.SelectedIndex];     // منفذ نظامي: مفتاحه معروف
            }
            // For typed text, a key in brackets is extracted. For example, "USB Serial (com3)"
            // becomes "USB SERIAL (COM3)", which returns "COM3". Plain "com4" returns "COM4".
            string t = cb.Text.Trim().ToUpperInvariant();
            int open = t.IndexOf("(COM");
            if (open >= 0)
            {
                int close = t.IndexOf(')', open);
                if (close > open)
                {
                    return t.Substring(open + 1, close - open - 1);   // الوصف يحمل المفتاح بين قوسين
                }
            }
            return t;                              // منفذ قديم كُتب يدوياً
        }

        /// <summary>
        /// معدّل شاشة العميل (بت/ثانية): الرقم المكتوب إن كان صالحاً وإلا فالافتراضي.
        /// </summary>
        private int PoleBaud()
        {
            int direct;
            // Empty, non-numeric or non-positive text, such as "abc" or "0", falls back to 9600.
            if (int.TryParse(_poleBaud.Text.Trim(), out direct) && direct > 0) return direct;
            return 9600;
        }

        /// <summary>
        /// اختبار شاشة العميل: يعرض نتائج الاختبار في مربع النتيجة ثم يعيد الشاشة
        /// لحالتها الحيّة.
        /// </summary>
        private void PoleTest()
        {
            // A customer display type ending in "led" forces the "led" driver. Otherwise the
            // chosen command set is used, and Math.Max guards against a -1 selection.
            string driver = CustTypes[Math.Max(0, _custType.SelectedIndex)].EndsWith("led")
                ? "led" : PoleCmds[Math.Max(0, _poleCmd.SelectedIndex)];
            _poleOut.Text = L.T("working");
            Cursor = Cursors.WaitCursor;
            // Processes pending messages so the "working" text and wait cursor are painted before
            // the device call blocks.
            System.Windows.Forms.Application.DoEvents();       // إظهار «جارٍ الاختبار» قبل الجهاز
            try
            {
                List<string> lines = PoleDisplay.Test(PortOf(_polePort, _polePortKeys),
                    PoleBaud(), driver, Int(_poleCols, 20), Int(_poleRows, 2),
                    _poleWelcome.Text.Trim());
                // Each result becomes its own line in the output box.
                _poleOut.Text = string.Join("\r\n", lines.ToArray());          // سطر لكل نتيجة
            }
            catch (Exception ex) { Store.Log(ex); _poleOut.Text = ex.Message; }
            finally
            {
                Cursor = Cursors.Default;
                // Runs on both success and failure, so the cursor is always reset and the display
                // always returns to its live output after a test.
                PoleDisplay.Apply();                            // رجوعها للحالة الحيّة
            }
        }
    }
}
