/*
 * A borderless pop-up that does not take focus. It shows a title, a body whose measured height
 * sets the window size, and two buttons whose handlers only raise the Primary or Secondary event,
 * leaving any closing to the subscriber. ShowNear centres it horizontally on the owner, just above
 * the owner's bottom edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // A small pop-up shown near the bottom of a screen instead of a modal, so the cashier can be
    // told something new and carry on.
    public class NoticeToast : Form
    {
        public event EventHandler Primary;
        public event EventHandler Secondary;

        private readonly Label _text;

        public NoticeToast(string title, string body, string primary, string secondary, Color accent)
        {
            Ui.Setup(this, false);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = accent;
            // The 2-pixel padding lets the accent-coloured form show around the white table as a
            // border.
            Padding = new Padding(2);

            Font f = Ui.F(12f, false);
            // Measures the body with word wrapping at 480 wide, then clamps it to 44–200 with 8
            // spare. A measured 60 gives 68; a measured 300 gives 200.
            int h = TextRenderer.MeasureText(body, f, new Size(480, 1000), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
            h = Math.Max(44, Math.Min(200, h + 8));

            var t = Ui.Table(1, 3);
            t.BackColor = Color.White;
            t.Padding = new Padding(14, 10, 14, 10);
            Ui.Rows(t, 34, h, 56);
            var head = Ui.Lbl(title, 14f, true, ContentAlignment.MiddleLeft);
            head.ForeColor = accent;
            t.Controls.Add(head, 0, 0);
            _text = Ui.Lbl(body, 12f, false, ContentAlignment.TopLeft);
            _text.Font = f;
            t.Controls.Add(_text, 0, 1);
            var row = Ui.Table(2, 1);
            Ui.Cols(row, -60, -40);
            var p = Ui.Btn(primary, 14f, Ui.Green, Color.White, delegate { if (Primary != null) Primary(this, EventArgs.Empty); });
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0, 6, 6, 0);
            var s = Ui.Btn(secondary, 14f, Ui.Gray, Color.White, delegate { if (Secondary != null) Secondary(this, EventArgs.Empty); });
            s.Dock = DockStyle.Fill;
            s.Margin = new Padding(6, 6, 0, 0);
            row.Controls.Add(p, 0, 0);
            row.Controls.Add(s, 1, 0);
            t.Controls.Add(row, 0, 2);
            Controls.Add(t);
            // The extra 24 covers the table's 10+10 vertical padding and the form's 2+2.
            ClientSize = new Size(520, 34 + h + 56 + 24);
        }

        public string BodyText { get { return _text.Text; } }

        /// <summary>
        /// Returning true lets the pop-up appear without taking focus from the screen behind it.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public void ShowNear(Form owner)
        {
            Rectangle b = owner.Bounds;
            // With an owner 1280 wide at x = 0 and a toast 520 wide, the toast's left edge is at
            // 380. It sits 24 pixels above the owner's bottom edge.
            Location = new Point(b.Left + (b.Width - Width) / 2, b.Bottom - Height - 24);
            Show(owner);
        }
    }
}
