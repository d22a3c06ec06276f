using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>An on/off option on a settings page (or a right in the users panel) with its icon
    /// on the leading side, before the box.</summary>
    public class OptionCheck : CheckBox
    {
        private readonly string _glyph;

        public OptionCheck(string iconId)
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
