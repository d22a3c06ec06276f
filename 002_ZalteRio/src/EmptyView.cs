/*
 * Wraps a content control and an empty-state panel in one Host panel, both docked to fill it. Show
 * toggles their visibility so only one of them is seen at a time, and Showing reports the last
 * choice.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // A host panel that either shows <c>content</c> or, when Show() says empty, a
    // friendly "nothing yet" panel in its place (illustration + title + hint), so an
    // empty list never just looks broken.
    public class EmptyView
    {
        public readonly Panel Host;
        private readonly Control _content;
        private readonly TableLayoutPanel _panel;
        private readonly Label _title;
        private readonly Label _hint;
        private bool _showing;

        public EmptyView(Control content, string illustration, int size, string title, string hint)
        {
            _content = content;
            // Host takes over the content's margin and has no padding, so wrapping the content
            // does not change its spacing.
            Host = new Panel { Dock = DockStyle.Fill, Margin = content.Margin, Padding = new Padding(0), BackColor = Ui.Panel };
            content.Dock = DockStyle.Fill;
            // When no illustration is found, its row below collapses to height 0 and the picture
            // is hidden.
            bool haveArt = Ui.Illustration(illustration) != null;
            _panel = Ui.Table(3, 5);
            Ui.Cols(_panel, -8, -84, -8);
            // The art row is the requested size plus 12 for the picture's bottom margin, so a size
            // of 120 gives a row of 132.
            Ui.Rows(_panel, -50, haveArt ? size + 12 : 0, 48, 76, -50);
            _panel.BackColor = Ui.Panel;
            // The panel starts hidden, so the content shows until Show(true) is called.
            _panel.Visible = false;

            IllustrationBox pic = new IllustrationBox(illustration);
            pic.Margin = new Padding(0, 0, 0, 12);
            pic.Visible = haveArt;
            _panel.Controls.Add(pic, 1, 1);
            _title = Ui.Lbl(title, 16, true, ContentAlignment.MiddleCenter);
            _panel.Controls.Add(_title, 1, 2);
            _hint = Ui.Lbl(hint, 12, false, ContentAlignment.TopCenter);
            _hint.ForeColor = Ui.Gray;
            _panel.Controls.Add(_hint, 1, 3);

            Host.Controls.Add(_panel);
            Host.Controls.Add(content);
        }

        public void Show(bool empty)
        {
            _showing = empty;
            _panel.Visible = empty;
            _content.Visible = !empty;
        }

        /// <summary>
        /// False until Show is first called with true.
        /// </summary>
        public bool Showing { get { return _showing; } }
    }
}
