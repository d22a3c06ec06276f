using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// The building blocks the staff and HR screens share: buttons and labels by text key, a
    /// one-row button line, list columns spread by weight, the name tiles of the clock and
    /// seller screens, and the date, money and file-name formats, print and export.
    /// </summary>
    public static class StaffUi
    {
        /// <summary>A button with the text of a key, filling its cell.</summary>
        public static Button Btn(string key, Color back, EventHandler click)
        {
            Button b = Ui.Btn(L.T(key), 11f, back, Color.White, click);
            b.Dock = DockStyle.Fill;
            b.Margin = new Padding(4);
            b.AutoEllipsis = true;
            return b;
        }

        /// <summary>A field label with the text of a key.</summary>
        public static Label Lbl(string key)
        {
            Label l = Ui.Lbl(L.T(key), 11f, false, ContentAlignment.MiddleLeft);
            l.Dock = DockStyle.Fill;
            l.AutoEllipsis = true;
            return l;
        }

        /// <summary>One row of n equal columns, for a line of buttons or fields.</summary>
        public static TableLayoutPanel Line(int n)
        {
            int cols = Math.Max(1, n);
            TableLayoutPanel t = Ui.Table(cols, 1);
            t.Dock = DockStyle.Fill;
            t.Margin = new Padding(0);
            t.Padding = new Padding(0);
            var w = new float[cols];
            for (int i = 0; i < cols; i++) w[i] = -100f / cols;
            Ui.Cols(t, w);
            Ui.Rows(t, -100f);
            return t;
        }

        static readonly ConditionalWeakTable<ListView, float[]> Weights = new ConditionalWeakTable<ListView, float[]>();

        /// <summary>Shares the list's width out among its columns by weight, now and whenever the
        /// list is resized, so the columns always fill it with no blank tail.</summary>
        public static void Spread(ListView lv, params float[] weights)
        {
            if (lv == null || weights == null || weights.Length == 0) return;
            float[] had;
            bool hooked = Weights.TryGetValue(lv, out had);
            if (hooked) Weights.Remove(lv);
            Weights.Add(lv, (float[])weights.Clone());
            if (!hooked) lv.Resize += (s, e) => Apply(lv);
            Apply(lv);
        }

        static void Apply(ListView lv)
        {
            float[] w;
            if (!Weights.TryGetValue(lv, out w) || lv.Columns.Count == 0) return;
            int width = lv.ClientSize.Width - 4;
            if (width <= 0) return;
            float sum = 0;
            for (int i = 0; i < lv.Columns.Count; i++) sum += i < w.Length ? Math.Max(0f, w[i]) : 0f;
            if (sum <= 0) return;
            int used = 0;
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                float share = i < w.Length ? Math.Max(0f, w[i]) : 0f;
                int px = i == lv.Columns.Count - 1 ? Math.Max(0, width - used) : (int)(width * share / sum);
                lv.Columns[i].Width = px;
                used += px;
            }
        }

        /// <summary>A day as the program shows dates.</summary>
        public static string D(DateTime d) { return d == DateTime.MinValue ? "" : Fmt.DateShown(d.Date); }

        /// <summary>Minor units as money.</summary>
        public static string M(long minor) { return Fmt.Money(Money.FromMinor(minor)); }

        /// <summary>The text of a key (for the exports, which take the lookup as a function).</summary>
        public static string T(string key) { return L.T(key); }

        /// <summary>A day as it goes into a file name: 2024-05-31.</summary>
        public static string FileDate(DateTime d) { return d.ToString("yyyy-MM-dd", Fmt.Inv); }

        /// <summary>A report title headed by the shop's name.</summary>
        public static string Title(string what)
        {
            string shop = Store.Settings == null ? "" : Store.Settings.Get("shop_name", "").Trim();
            return shop.Length > 0 ? shop + " · " + what : what;
        }

        /// <summary>Saves the sections as a spreadsheet or as CSV, asking where.</summary>
        public static void Export(IWin32Window owner, List<TaxSection> sections, string title, string fileBase, bool excel)
        {
            InsDesk.Save(owner, title, fileBase, sections, excel);
        }

        /// <summary>Prints the sections on the A4 printer; a failure is shown, never thrown.</summary>
        public static void Print(IWin32Window owner, List<TaxSection> sections, string title)
        {
            try { TaxA4.Print(sections, title); }
            catch (Exception ex)
            {
                Store.Log(ex);
                BigMsg.Error(owner, ex.Message, ex);
            }
        }

        /// <summary>The scrolling panel of name tiles.</summary>
        public static FlowLayoutPanel Tiles()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true,
                Padding = new Padding(4), FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
            };
        }

        /// <summary>One big tile with a name (and a second line when the text holds one).</summary>
        public static Button Tile(string text, Color back, EventHandler click)
        {
            Button b = Ui.Btn(text, 12.5f, back, Color.White, click);
            b.Size = new Size(200, 96);
            b.Margin = new Padding(6);
            b.AutoEllipsis = true;
            return b;
        }
    }
}
