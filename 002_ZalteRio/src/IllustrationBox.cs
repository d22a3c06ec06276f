using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalteRio
{
    // Shows a bundled illustration once, at its natural size (never stretched), and
    // scales it DOWN when the space gets small so nothing overlaps. Usage:
    //   TableLayoutPanel row = IllustrationBox.Beside("guest", 120, textControl);
    public class IllustrationBox : PictureBox
    {
        public IllustrationBox(string name)
        {
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            BackColor = Color.Transparent;
            SetImage(name);
        }

        public void SetImage(string name)
        {
            Image = Ui.Illustration(name);
            Fit();
        }

        // Hold the image at natural size; shrink only when the space really is too small.
        protected override void OnResize(EventArgs e) { base.OnResize(e); Fit(); }

        private void Fit()
        {
            Image image = Image;
            PictureBoxSizeMode mode = image != null && (ClientSize.Width < image.Width
                || ClientSize.Height < image.Height) ? PictureBoxSizeMode.Zoom
                : PictureBoxSizeMode.CenterImage;
            if (SizeMode != mode) SizeMode = mode;
        }

        // Two columns side by side: the illustration, then the passed control filling the rest.
        public static TableLayoutPanel Beside(string name, int size, Control text)
        {
            IllustrationBox dummy;
            return Beside(name, size, text, out dummy);
        }

        public static TableLayoutPanel Beside(string name, int size, Control text, out IllustrationBox pic)
        {
            TableLayoutPanel t = Ui.Table(2, 1);
            bool has = Ui.Illustration(name) != null;
            Ui.Cols(t, has ? size + 16 : 0, -100);
            pic = new IllustrationBox(name);
            pic.Margin = new Padding(0, 0, 16, 0);
            pic.Visible = has;
            t.Controls.Add(pic, 0, 0);
            text.Dock = DockStyle.Fill;
            t.Controls.Add(text, 1, 0);
            return t;
        }
    }
}
