using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>An option's name on a settings page with its icon on the leading side; the row it
    /// sits in grows when the name wraps (it is a <see cref="WrapLabel"/>).</summary>
    public class OptionLabel : WrapLabel
    {
        private readonly string _glyph;

        public OptionLabel(string iconId)
        {
            _glyph = OptionHelp.Glyph(iconId);
            if (_glyph.Length > 0) Padding = L.IsRtl ? new Padding(0, 0, 30, 0) : new Padding(30, 0, 0, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            OptionHelp.DrawGlyph(e.Graphics, _glyph, ClientRectangle, Font, L.IsRtl);
        }
    }
}
