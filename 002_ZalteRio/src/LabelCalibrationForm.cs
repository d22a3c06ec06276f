/*
 * A form for calibrating label print positions, kept separately for each label size. It lists the
 * preset sizes and one custom size, and lets the user pick the label printer and 203 or 300 dpi.
 * Picking a size loads that size's calibration into numeric fields. Every edit is written back to
 * LabelProfiles under the current size's spec and the preview is redrawn. The _busy flag stops
 * field changes made by code from triggering those saves. The preview uses the same rendering call
 * as printing and reports whether the test code's bars fit comfortably.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // شاشة معايرة الملصق. تعرض المعاينة وهي نفس الإحداثيات التي ترسل للطابعة،
    // فلا يحتاج الموظف إلا أن يطبع ملصقاً واحداً ثم يحرّك القيم إلى أن يستقر على
    // الورق. الضبط يخص حجم الملصق، لذلك يُحفظ لكل حجم على حدة.
    public class LabelCalibrationForm : Form
    {
        private readonly ComboBox _size, _printer, _dpi;
        private readonly NumericUpDown _padT, _padR, _padB, _padL, _up, _down, _left, _right;
        private readonly NumericUpDown _gap, _top, _bottom, _px, _line;
        private readonly PictureBox _preview;
        private readonly Panel _previewArea;
        private readonly Label _info;
        private LabelCalibration _cal;
        /// <summary>
        /// True while Show fills the fields, so that the ValueChanged handlers do not save a
        /// half-loaded calibration.
        /// </summary>
        private bool _busy;
        private readonly List<LabelSize> _sizes = new List<LabelSize>();

        // العناصر التي لا معنى لها في ملصق بسطر واحد.
        private readonly List<Control> _pairOnly = new List<Control>();

        public LabelCalibrationForm(LabelSize start)
        {
            Ui.Setup(this, true);
            Text = L.T("label_cal_title");

            foreach (LabelSize s in LabelSize.Presets()) _sizes.Add(s);
            // A custom starting size keeps its own instance so its dimensions are kept. Otherwise
            // a fresh custom size is added, always as the last entry.
            if (start != null && start.Key == "custom") _sizes.Add(start);
            else _sizes.Add(LabelSize.Custom());

            TableLayoutPanel tl = Ui.Table(2, 1);
            Ui.Cols(tl, 600f, -100f);
            tl.Padding = new Padding(12);

            TableLayoutPanel left = Ui.Table(2, 13);
            Ui.Cols(left, 170f, -100f);
            Ui.Rows(left, 62f, 44f, 44f, 44f, 28f, 80f, 28f, 80f, 28f, 120f, 44f, 58f, -100f);

            Label hint = Ui.Lbl(L.T("label_cal_hint"), 10.5f, false, ContentAlignment.MiddleLeft);
            hint.ForeColor = Ui.Gray;
            left.Controls.Add(hint, 0, 0);
            left.SetColumnSpan(hint, 2);

            left.Controls.Add(Ui.Lbl(L.T("label_cal_printer"), 12f, false, ContentAlignment.MiddleLeft), 0, 1);
            _printer = Drop();
            _printer.Items.Add(L.T("label_receipt_printer"));
            foreach (string pr in Printers.Installed()) _printer.Items.Add(pr);
            string sel = Store.Settings.Get("label_printer", "");
            // Entry 0 is the receipt-printer choice. An empty or unknown saved name makes IndexOf
            // return 0 or -1, and both fall back to entry 0, which is saved as an empty setting.
            int si = sel.Length > 0 ? _printer.Items.IndexOf(sel) : 0;
            // The index is set before the handler is attached, so building the form does not write
            // the setting.
            _printer.SelectedIndex = si > 0 ? si : 0;
            _printer.SelectedIndexChanged += delegate
            {
                Store.Settings.Set("label_printer", _printer.SelectedIndex > 0 ? _printer.Text : "");
                try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
            };
            left.Controls.Add(_printer, 1, 1);

            left.Controls.Add(Ui.Lbl(L.T("label_cal_for"), 12f, false, ContentAlignment.MiddleLeft), 0, 2);
            _size = Drop();
            foreach (LabelSize s in _sizes) _size.Items.Add(s.DisplayName());
            // Also fires when the constructor sets the first selection at its end. By then every
            // field exists, and the first profile is loaded.
            _size.SelectedIndexChanged += delegate { LoadProfile(); };
            left.Controls.Add(_size, 1, 2);

            left.Controls.Add(Ui.Lbl(L.T("label_dpi"), 12f, false, ContentAlignment.MiddleLeft), 0, 3);
            _dpi = Drop();
            _dpi.Items.Add("203 dpi");
            _dpi.Items.Add("300 dpi");
            // Set before the handler is attached, so only user changes save and redraw. Only 203
            // or 300 is ever stored.
            _dpi.SelectedIndex = LabelProfiles.Dpi >= 300 ? 1 : 0;
            _dpi.SelectedIndexChanged += delegate
            {
                LabelProfiles.Dpi = _dpi.SelectedIndex == 1 ? 300 : 203;
                SaveSettings();
                Redraw();
            };
            left.Controls.Add(_dpi, 1, 3);

            left.Controls.Add(Header(L.T("label_pad")), 0, 4);
            // Fetches the header just added so that it can span both columns.
            left.SetColumnSpan(left.GetControlFromPosition(0, 4), 2);
            TableLayoutPanel a = Grid(2);
            _padT = Num(a, L.T("label_pad_top"), 0, 0, 0m, 20m);
            _padR = Num(a, L.T("label_pad_right"), 1, 0, 0m, 20m);
            _padB = Num(a, L.T("label_pad_bottom"), 0, 1, 0m, 20m);
            _padL = Num(a, L.T("label_pad_left"), 1, 1, 0m, 20m);
            left.Controls.Add(a, 0, 5);
            left.SetColumnSpan(a, 2);

            left.Controls.Add(Header(L.T("label_shift")), 0, 6);
            left.SetColumnSpan(left.GetControlFromPosition(0, 6), 2);
            TableLayoutPanel b = Grid(2);
            _up = Num(b, L.T("label_shift_up"), 0, 0, 0m, 20m);
            _down = Num(b, L.T("label_shift_down"), 1, 0, 0m, 20m);
            _left = Num(b, L.T("label_shift_left"), 0, 1, 0m, 20m);
            _right = Num(b, L.T("label_shift_right"), 1, 1, 0m, 20m);
            left.Controls.Add(b, 0, 7);
            left.SetColumnSpan(b, 2);

            left.Controls.Add(Header(L.T("label_pair_group")), 0, 8);
            left.SetColumnSpan(left.GetControlFromPosition(0, 8), 2);
            TableLayoutPanel c = Grid(3);
            _gap = Num(c, L.T("label_pair_gap"), 0, 0, -5m, 20m);
            _bottom = Num(c, L.T("label_bottom_offset"), 1, 0, -10m, 10m);
            _top = Num(c, L.T("label_top_shift"), 0, 1, -10m, 10m);
            _px = Num(c, L.T("label_pair_x"), 1, 1, -20m, 20m);
            _line = Num(c, L.T("label_line_gap"), 0, 2, -2m, 10m);
            // Only the gap and bottom-row offset are disabled for single-row labels. Top shift,
            // pair X and line gap stay editable.
            _pairOnly.Add(_gap);
            _pairOnly.Add(_bottom);
            left.Controls.Add(c, 0, 9);
            left.SetColumnSpan(c, 2);

            _info = Ui.Lbl("", 10.5f, false, ContentAlignment.MiddleLeft);
            left.Controls.Add(_info, 0, 10);
            left.SetColumnSpan(_info, 2);

            TableLayoutPanel btns = Ui.Table(3, 1);
            Ui.Cols(btns, -50f, -25f, -25f);
            Button print = Ui.Btn(L.T("label_test_print"), 13f, Ui.Blue, Color.White, delegate { PrintTest(); });
            print.Dock = DockStyle.Fill; print.Margin = new Padding(0, 4, 4, 4);
            btns.Controls.Add(print, 0, 0);
            Button reset = Ui.Btn(L.T("label_cal_reset"), 11f, Ui.Orange, Color.White, delegate { Reset(); });
            reset.Dock = DockStyle.Fill; reset.Margin = new Padding(0, 4, 4, 4);
            btns.Controls.Add(reset, 1, 0);
            Button close = Ui.Btn(L.T("close"), 12f, Ui.Gray, Color.White, delegate { Close(); });
            close.Dock = DockStyle.Fill; close.Margin = new Padding(0, 4, 0, 4);
            btns.Controls.Add(close, 2, 0);
            left.Controls.Add(btns, 0, 11);
            left.SetColumnSpan(btns, 2);

            tl.Controls.Add(left, 0, 0);

            TableLayoutPanel right = Ui.Table(1, 2);
            Ui.Rows(right, 30f, -100f);
            right.Controls.Add(Ui.Lbl(L.T("label_cal_preview"), 12f, true, ContentAlignment.MiddleLeft), 0, 0);
            _previewArea = new Panel();
            _previewArea.Dock = DockStyle.Fill;
            _previewArea.AutoScroll = true;
            _previewArea.BackColor = Ui.LightGray;
            _preview = new PictureBox();
            _preview.SizeMode = PictureBoxSizeMode.AutoSize;
            _preview.Location = new Point(12, 12);
            _previewArea.Controls.Add(_preview);
            // Resizing redraws the preview so the zoom fits the new area.
            _previewArea.Resize += delegate { Redraw(); };
            right.Controls.Add(_previewArea, 0, 1);
            tl.Controls.Add(right, 1, 0);

            Controls.Add(tl);

            // Selects the size whose Key matches start, or the first size if none matches.
            int start0 = 0;
            if (start != null)
                for (int i = 0; i < _sizes.Count; i++)
                    if (_sizes[i].Key == start.Key) { start0 = i; break; }
            _size.SelectedIndex = start0;
        }

        private LabelSize Current
        {
            get
            {
                int i = _size.SelectedIndex;
                // Falls back to the first size when nothing valid is selected.
                if (i < 0 || i >= _sizes.Count) return _sizes[0];
                return _sizes[i];
            }
        }

        private static Label Header(string text)
        {
            Label l = Ui.Lbl(text, 12f, true, ContentAlignment.BottomLeft);
            l.Dock = DockStyle.Fill;
            return l;
        }

        private ComboBox Drop()
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = Ui.F(12f, false),
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 8, 4, 8)
            };
        }

        // شبكة بعمودين تسمية|رقم في كل عمود.
        private static TableLayoutPanel Grid(int rows)
        {
            // Four columns hold two label/number pairs per row, and the rows share the height
            // equally: with 3 rows each gets 33.3 percent.
            TableLayoutPanel t = Ui.Table(4, rows);
            Ui.Cols(t, -30f, -20f, -30f, -20f);
            float[] r = new float[rows];
            for (int i = 0; i < rows; i++) r[i] = -100f / rows;
            Ui.Rows(t, r);
            return t;
        }

        private NumericUpDown Num(TableLayoutPanel t, string label, int col, int row, decimal min, decimal max)
        {
            Label l = Ui.Lbl(label, 11f, false, ContentAlignment.MiddleLeft);
            l.Dock = DockStyle.Fill;
            // Column col puts the label in table column col*2 and the box in col*2+1, so col 1
            // fills columns 2 and 3.
            t.Controls.Add(l, col * 2, row);
            NumericUpDown n = new NumericUpDown();
            n.DecimalPlaces = 2;
            n.Increment = 0.1m;
            n.Minimum = min;
            n.Maximum = max;
            n.Font = Ui.F(12f, false);
            n.Dock = DockStyle.Fill;
            n.Margin = new Padding(2, 6, 8, 6);
            n.TextAlign = HorizontalAlignment.Center;
            // اتجاه من اليسار إلى اليمين لتظهر علامة الناقص في مكانها مع القيم السالبة.
            n.RightToLeft = RightToLeft.No;
            // Every value change goes through Edited, which saves and redraws unless _busy is set.
            n.ValueChanged += delegate { Edited(); };
            t.Controls.Add(n, col * 2 + 1, row);
            return n;
        }

        private static decimal D(double v, NumericUpDown n)
        {
            // تُقصّ القيمة إلى حدود الحقل حتى لا يرفض الحقل قيمة محفوظة خارجها.
            decimal d = (decimal)Math.Round(v, 2);
            if (d < n.Minimum) return n.Minimum;
            if (d > n.Maximum) return n.Maximum;
            return d;
        }

        private void LoadProfile()
        {
            // Loads the stored calibration for the newly selected size and shows it.
            _cal = LabelProfiles.Get(Current.Spec());
            Show(_cal);
        }

        private void Show(LabelCalibration c)
        {
            // Guarded so the thirteen assignments below cause no saves. A single redraw follows
            // once they are done.
            _busy = true;
            _padT.Value = D(c.PadTop, _padT); _padR.Value = D(c.PadRight, _padR);
            _padB.Value = D(c.PadBottom, _padB); _padL.Value = D(c.PadLeft, _padL);
            _up.Value = D(c.ShiftUp, _up); _down.Value = D(c.ShiftDown, _down);
            _left.Value = D(c.ShiftLeft, _left); _right.Value = D(c.ShiftRight, _right);
            _gap.Value = D(c.PairGap, _gap); _top.Value = D(c.TopRowShift, _top);
            _bottom.Value = D(c.BottomRowOffset, _bottom);
            _px.Value = D(c.PairShiftX, _px); _line.Value = D(c.LineGap, _line);
            bool pair = Current.Rows > 1;
            // Single-row sizes (Rows equal to 1) disable the pair-only fields without clearing
            // their values.
            foreach (Control k in _pairOnly) k.Enabled = pair;
            _busy = false;
            Redraw();
        }

        private LabelCalibration Read()
        {
            // Builds a fresh calibration from the current field values, converting each decimal to
            // double.
            return new LabelCalibration
            {
                PadTop = (double)_padT.Value, PadRight = (double)_padR.Value,
                PadBottom = (double)_padB.Value, PadLeft = (double)_padL.Value,
                ShiftUp = (double)_up.Value, ShiftDown = (double)_down.Value,
                ShiftLeft = (double)_left.Value, ShiftRight = (double)_right.Value,
                PairGap = (double)_gap.Value, TopRowShift = (double)_top.Value,
                BottomRowOffset = (double)_bottom.Value, PairShiftX = (double)_px.Value,
                LineGap = (double)_line.Value
            };
        }

        private void Edited()
        {
            if (_busy) return;
            _cal = Read();
            // Saved on every change, so closing the form needs no separate save step.
            LabelProfiles.Save(Current.Spec(), _cal);
            Redraw();
        }

        private void SaveSettings()
        {
            try { Store.Settings.Save(); } catch (Exception ex) { Store.Log(ex); }
        }

        private void Reset()
        {
            // Replaces the size's calibration with its defaults, saves them, and loads them into
            // the fields.
            _cal = LabelCalibration.DefaultsFor(Current.Spec());
            LabelProfiles.Save(Current.Spec(), _cal);
            Show(_cal);
        }

        private void Redraw()
        {
            // Skipped until a calibration is loaded and the preview area is at least 50 pixels
            // wide, which avoids a zoom from a near-empty area.
            if (_cal == null || _previewArea == null || _previewArea.ClientSize.Width < 50) return;
            try
            {
                LabelSize s = Current;
                LabelSpec spec = s.Spec();
                double wMm = spec.PageWidthMm + 6;
                double hMm = spec.PageHeightMm(_cal) + 6;
                // Zoom is pixels per unit of page size, with 6 added for a margin, clamped between
                // 3 and 22. Example: a 700x500 area and a 50x30 page give min(670/56, 470/36),
                // which is about 11.96.
                float zoom = (float)Math.Max(3, Math.Min(22,
                    Math.Min((_previewArea.ClientSize.Width - 30) / wMm, (_previewArea.ClientSize.Height - 30) / hMm)));
                Image old = _preview.Image;
                _preview.Image = Labels.RenderImage(s, zoom, null, true, true, LabelProfiles.Dpi, _cal);
                // The previous image is disposed only after the new one is shown, so the
                // PictureBox never holds a disposed image.
                if (old != null) old.Dispose();

                // Lays out the test code in a label rectangle at the origin to judge whether the
                // bars fit at the current dpi.
                LabelBoxes boxes = LabelLayout.Arrange(spec, _cal,
                    LabelLayout.LabelRect(spec, _cal, 0, 0), LabelSymbol.For(Labels.TestCode), LabelProfiles.Dpi);
                // Text-only labels have no bars to judge, so the message is cleared.
                if (spec.TextOnly)
                    _info.Text = "";
                else if (!boxes.Fit.Comfortable)
                {
                    _info.Text = L.T("label_bars_small");
                    _info.ForeColor = Ui.Red;
                }
                else
                {
                    _info.Text = L.T("label_bars_ok", boxes.Fit.DotsPerModule,
                        boxes.Fit.ModuleMm.ToString("0.00", Fmt.Inv), boxes.Fit.Dpi);
                    _info.ForeColor = Ui.Gray;
                }
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                // Any layout or render error is logged and its message is shown in place of the
                // fit report.
                _info.Text = ex.Message;
            }
        }

        private void PrintTest()
        {
            try
            {
                // Saves the fields first so the stored profile matches what the screen shows when
                // the test label is printed.
                LabelProfiles.Save(Current.Spec(), Read());
                Labels.PrintTest(Current);
                _info.Text = L.T("label_test_sent");
                _info.ForeColor = Ui.GreenText;
            }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(this, L.T("print_error", ex.Message), ex);
            }
        }

        // الصورة المعروضة حالياً في المعاينة.
        public Image PreviewImage { get { return _preview.Image; } }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the form. Other keys get normal handling.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
