/*
 * Provides factory helpers for order-desk forms so that controls get the same docking, fonts and
 * margins. Heights and font sizes grow when Tall is true. Forms build two-column field tables with
 * Fields and AddRow, read money boxes with Minor, and fill them back with MoneyText.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Shared controls for the order desk, all sized for a till screen.</summary>
    internal static class JobUi
    {
        /// <summary>Malayalam has stacked vowel signs — rows and text need more height.</summary>
        public static bool Tall { get { return L.Locale == "ml"; } }
        /// <summary>
        /// Row is the fixed height of a form or list row, and BtnRow is the height of a button bar.
        /// Both are larger when Tall is true.
        /// </summary>
        public static int Row { get { return Tall ? 52 : 42; } }
        public static int BtnRow { get { return Tall ? 76 : 60; } }

        public static Label Lbl(string text)
        {
            Label l = Ui.Lbl(text, Tall ? 9f : 10f, true, ContentAlignment.MiddleLeft);
            l.AutoEllipsis = false;   // a clipped bill amount is worse than a wrapped label
            return l;
        }
        public static TextBox Box(string text)
        {
            return new TextBox { Text = text ?? "", Dock = DockStyle.Fill, Font = Ui.F(11f), Margin = new Padding(3, 7, 3, 3) };
        }
        /// <summary>
        /// Num is a Box used for amounts.
        /// </summary>
        public static TextBox Num(string text)
        {
            TextBox t = Box(text);
            t.RightToLeft = RightToLeft.No;   // digits always read left to right
            return t;
        }
        public static TextBox Multi(string text)
        {
            TextBox t = Box(text);
            t.Multiline = true;
            t.ScrollBars = ScrollBars.Vertical;
            t.Margin = new Padding(3);
            return t;
        }
        public static ComboBox Combo()
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
                Font = Ui.F(11f), Margin = new Padding(3, 7, 3, 3)
            };
        }
        /// <summary>
        /// Btn fills its cell. Small is the same with a smaller font. Side instead has a fixed
        /// 210-wide size and is not docked.
        /// </summary>
        public static Button Btn(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, Tall ? 10f : 11f, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(3);
            return b;
        }
        public static Button Small(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, Tall ? 9f : 10f, c, Color.White, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(3);
            return b;
        }
        public static Button Side(string text, Color c, EventHandler click)
        {
            Button b = Ui.Btn(text, Tall ? 9.5f : 10.5f, c, Color.White, click);
            b.Size = new Size(210, Tall ? 58 : 46);
            b.Margin = new Padding(3);
            return b;
        }
        /// <summary>A money box's value in minor units; 0 when empty, -1 when it is not a number.</summary>
        public static long Minor(TextBox t)
        {
            // A null box or null text counts as empty.
            string s = (t == null ? "" : t.Text ?? "").Trim();
            if (s.Length == 0) return 0;
            decimal v = Fmt.ParseMoney(s, -1);
            // A negative amount is rejected the same way as unparsable text, so callers only need
            // to test for < 0.
            return v < 0 ? -1 : Money.ToMinor(v);
        }
        public static string MoneyText(long minor)
        {
            // Zero or a negative amount gives an empty string. An empty box read back through
            // Minor gives 0.
            return minor > 0 ? Money.FromMinor(minor).ToString("0.00", CultureInfo.InvariantCulture) : "";
        }
        /// <summary>Date + time picker.</summary>
        public static DateTimePicker When(DateTime value)
        {
            var p = new DateTimePicker
            {
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd  HH:mm",
                RightToLeft = RightToLeft.No, RightToLeftLayout = false,
                Dock = DockStyle.Fill, Font = Ui.F(11f), Margin = new Padding(3, 7, 3, 3)
            };
            // DateTime.MinValue means "no value", so the picker keeps its own default.
            if (value != DateTime.MinValue) p.Value = value;
            return p;
        }
        /// <summary>A two-column form, label left.</summary>
        public static void AddRow(TableLayoutPanel t, ref int row, string label, Control c)
        {
            t.Controls.Add(Lbl(label), 0, row);
            t.Controls.Add(c, 1, row);
            row++;
        }
        /// <summary>
        /// Every row gets the fixed Row height. A caller that needs a stretching row replaces its
        /// RowStyle afterwards.
        /// </summary>
        public static TableLayoutPanel Fields(int rows)
        {
            TableLayoutPanel t = Ui.Table(2, rows);
            Ui.Cols(t, -42, -58);
            for (int i = 0; i < rows; i++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, Row));
            return t;
        }
        public static ListView List(params string[] cols)
        {
            ListView lv = Ui.BigList(Tall ? 10f : 11f, 28);
            foreach (string c in cols) lv.Columns.Add(c, 120);
            lv.Dock = DockStyle.Fill;
            // On resize the width is shared out evenly between the columns, with a minimum of 60
            // each. A client width of 604 with 3 columns gives (604 − 4) / 3 = 200 per column.
            lv.Resize += (s, e) =>
            {
                int w = Math.Max(60, (lv.ClientSize.Width - 4) / Math.Max(1, lv.Columns.Count));
                foreach (ColumnHeader ch in lv.Columns) ch.Width = w;
            };
            return lv;
        }
    }
}
