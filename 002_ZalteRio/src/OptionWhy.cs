using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>The plain-words line under an option that says why it is there: small grey text,
    /// indented under the option's name; its row grows to fit (a <see cref="WrapLabel"/>). Tagged
    /// "why" so the page can step back over it.</summary>
    public class OptionWhy : WrapLabel
    {
        public OptionWhy(string text)
        {
            Text = text ?? "";
            Tag = "why";
            AutoSize = false;
            Dock = DockStyle.Fill;
            UseMnemonic = false;
            Font = Ui.F(10.5f);
            ForeColor = Ui.Gray;
            TextAlign = System.Drawing.ContentAlignment.TopLeft;
            Margin = L.IsRtl ? new Padding(4, 0, 34, 2) : new Padding(34, 0, 4, 2);
        }
    }
}
