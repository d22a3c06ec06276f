using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>
    /// 4-column tier comparison strip (Free → Full) for the choose screen. Yours tints green when
    /// an activated license is showing.
    /// </summary>
    public class TierStrip : TableLayoutPanel
    {
        /// <summary>
        /// Column i of the strip shows Order[i], and Mark and Cell both index this array, so
        /// reordering it moves tiers between columns.
        /// </summary>
        public static readonly LicenseTier[] Order =
        {
            LicenseTier.Free, LicenseTier.Measure, LicenseTier.Kds, LicenseTier.Full
        };

        private static readonly Color YoursBack = Color.FromArgb(232, 245, 233); // green tint

        /// <summary>
        /// Fixed at construction: it decides whether each cell gets a fourth row, so it can't be
        /// toggled later.
        /// </summary>
        private readonly bool _details; // show the "whats" + illustrations (choose screen); false = compact chips
        private readonly TableLayoutPanel[] _cells = new TableLayoutPanel[4];
        private readonly Label[] _names = new Label[4];
        private readonly Label[] _others = new Label[4];
        private readonly Label[] _whats = new Label[4];

        public TierStrip(bool details)
        {
            _details = details;
            ColumnCount = 4;
            RowCount = 1;
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            Padding = new Padding(0);
            for (int i = 0; i < 4; i++) ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 4; i++) Controls.Add(Cell(i), i, 0);
        }

        /// <summary>Highlight the tier the current activated license grants (pass mode/current via LicenseStatus).</summary>
        public void Mark(LicenseStatus st)
        {
            bool activated = st != null && st.Mode == LicenseMode.Licensed;
            for (int i = 0; i < 4; i++)
            {
                // A tier is only marked when the licence is activated, and a null status leaves
                // every cell plain.
                bool yours = activated && st.Tier == Order[i];
                _cells[i].BackColor = yours ? YoursBack : Ui.Panel;
                _names[i].ForeColor = yours ? Ui.GreenText : Ui.Text;
                string other = BrandPack.IsSolsaTec ? L.Get(License.TierKey(Order[i]) + "_short", !L.IsArabic) : "";
                // The marked cell keeps its short alternate-language tier name and appends the
                // "yours" text after a separator; without that name, "yours" stands alone.
                _others[i].Text = yours ? (other.Length > 0 ? other + "  ·  " : "") + L.T("tier_yours") : other;
            }
        }

        /// <summary>Height this control wants for its content (0 when in compact mode), so the feature
        /// text can wrap at the current width.</summary>
        public int NeededHeight()
        {
            if (!_details) return 0;
            int feat = 0;
            for (int i = 0; i < 4; i++)
            {
                if (_whats[i] == null) continue;
                // Wrap width mirrors the layout: a quarter of the strip less the cell margin
                // (3+3), the cell padding (2+2), the label padding and 2 of slack, floored at 40.
                // At Width 800 with no label padding: 200 - 6 - 4 - 2 = 188.
                int w = Math.Max(40, Width / 4 - 6 - 4 - _whats[i].Padding.Horizontal - 2);
                Size m = TextRenderer.MeasureText(_whats[i].Text, _whats[i].Font, new Size(w, int.MaxValue),
                    TextFormatFlags.WordBreak);
                feat = Math.Max(feat, m.Height + _whats[i].Padding.Vertical);
            }
            // 106 is the three fixed rows in detail mode (60 + 26 + 20). With 40px of feature text
            // this gives 106 + 40 + 16 = 162.
            return 106 + feat + 6 + 6 + 4; // fixed rows + feature text + cell margins/padding + a little slack
        }

        private TableLayoutPanel Cell(int i)
        {
            LicenseTier tier = Order[i];
            TableLayoutPanel cell = new TableLayoutPanel
            {
                ColumnCount = 1, RowCount = _details ? 4 : 3, Dock = DockStyle.Fill,
                Margin = new Padding(3), Padding = new Padding(2, 4, 2, 2),
                BackColor = Ui.Panel
            };
            cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The illustration row is taller in detail mode, 60 against 44 for compact chips.
            cell.RowStyles.Add(new RowStyle(SizeType.Absolute, _details ? 60 : 44)); // illustration
            cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));               // tier name
            cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));               // "who it's for"/"yours" line
            // Percent row takes the rest of the cell, so NeededHeight must report enough height
            // for the tallest feature text.
            if (_details) cell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // what it adds — fills the cell, so it can wrap as long as it needs
            IllustrationBox pic = new IllustrationBox(ActivationForm.TierIllustration(tier));
            cell.Controls.Add(pic, 0, 0);
            Label name = Ui.Lbl(License.TierShort(tier), 12.5f, true, ContentAlignment.MiddleCenter);
            cell.Controls.Add(name, 0, 1);
            Label other = Ui.Lbl(BrandPack.IsSolsaTec ? L.Get(License.TierKey(tier) + "_short", !L.IsArabic) : "", 9f, false, ContentAlignment.MiddleCenter);
            other.ForeColor = Ui.Gray;
            cell.Controls.Add(other, 0, 2);
            if (_details)
            {
                Label what = Ui.Lbl(L.T(License.TierKey(tier) + "_what"), 9.5f, false, ContentAlignment.TopCenter);
                what.ForeColor = Ui.Dark;
                cell.Controls.Add(what, 0, 3);
                _whats[i] = what;
            }
            // Kept per column so Mark can recolour and relabel cells without rebuilding them.
            _cells[i] = cell;
            _names[i] = name;
            _others[i] = other;
            return cell;
        }
    }
}
