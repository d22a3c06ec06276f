using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Label whose table row RowFitter grows to fit the wrapped text.</summary>
    public class WrapLabel : Label { }
}
