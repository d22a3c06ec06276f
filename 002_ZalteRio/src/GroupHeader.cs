/*
 * Draws a bold section heading for option pages: the text sits at the bottom of its cell, an
 * optional icon from OptionHelp is drawn on the side where reading starts, and a light rule runs
 * along the bottom edge.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The heading over a group of options: its icon, the name in bold, and a thin rule
    /// under it across the page.</summary>
    public class GroupHeader : Label
    {
        private readonly string _glyph;

        public GroupHeader(string text, string iconId)
        {
            // An empty glyph means no icon, and both the padding and the painting below check for
            // that.
            _glyph = OptionHelp.Glyph(iconId);
            Text = text ?? "";
            AutoSize = false;
            Dock = DockStyle.Fill;
            // Mnemonics are off, so an & in the heading shows as itself.
            UseMnemonic = false;
            AutoEllipsis = true;
            Font = Ui.F(13.5f, true);
            ForeColor = Ui.Text;
            BackColor = Color.Transparent;
            TextAlign = ContentAlignment.BottomLeft;
            Margin = new Padding(0, 14, 0, 4);
            // With an icon, 30 pixels are kept free on the side where text starts, right for
            // right-to-left languages and left otherwise; the 4 bottom pixels keep the text off
            // the rule.
            Padding = _glyph.Length == 0 ? new Padding(0, 0, 0, 4)
                : L.IsRtl ? new Padding(0, 0, 30, 4) : new Padding(30, 0, 0, 4);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle r = ClientRectangle;
            if (_glyph.Length > 0)
                OptionHelp.DrawGlyph(e.Graphics, _glyph, new Rectangle(r.Left, r.Bottom - Font.Height - 6, r.Width, Font.Height + 2), Font, L.IsRtl);
            using (Pen pen = new Pen(Ui.LightGray))
                e.Graphics.DrawLine(pen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
        }
    }
}
