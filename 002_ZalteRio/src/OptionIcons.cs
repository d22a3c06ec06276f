/*
 * Draws a small set of line icons into bitmaps and puts them on buttons. OnButton sizes the icon
 * from the button's font, asks Draw for a bitmap in the button's text colour, swaps it in and
 * places it on the reading-start side. Draw sketches each shape on a 24-unit grid that is scaled
 * to the requested pixel size, and returns null for any other name.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalteRio
{
    /// <summary>Small line icons drawn on the option buttons of the product editor ("plus",
    /// "sliders-horizontal", "image", "camera"), in the button's own text colour, before the text
    /// (after it in a right-to-left layout). An unknown name leaves the button as it was.</summary>
    public static class OptionIcons
    {
        public static void OnButton(Button b, string icon)
        {
            if (b == null || string.IsNullOrEmpty(icon)) return;
            // The size follows the font but stays between 14 and 24 pixels. For example, a font
            // height of 16 gives round(17.6) = 18.
            int size = Math.Max(14, Math.Min(24, (int)Math.Round(b.Font.Height * 1.1)));
            Bitmap bmp = Draw(icon, size, b.ForeColor);
            // An unknown icon name returns here before anything on the button changes.
            if (bmp == null) return;
            // The old image is kept so it can be disposed only after the new one is in place.
            Image old = b.Image;
            b.Image = bmp;
            b.ImageAlign = L.IsRtl ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
            b.TextImageRelation = L.IsRtl ? TextImageRelation.TextBeforeImage : TextImageRelation.ImageBeforeText;
            // Disposing the replaced bitmap stops repeated calls from piling up images.
            if (old != null) old.Dispose();
            // When the button goes away, the image it holds at that moment is disposed with it.
            b.Disposed += delegate { if (b.Image != null) b.Image.Dispose(); };
        }

        /// <summary>The icon on a transparent square; null for a name it does not know.</summary>
        public static Bitmap Draw(string icon, int size, Color color)
        {
            // Names are matched exactly and are case-sensitive.
            if (icon != "plus" && icon != "sliders-horizontal" && icon != "image" && icon != "camera") return null;
            // A new bitmap starts fully transparent, so only the strokes show over the button's
            // background.
            Bitmap bmp = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(color, Math.Max(1.5f, size / 12f)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // The coordinates below are on a 24-unit grid. For an 18-pixel icon, u = 0.75, so
                // the plus sign's bar from 5 to 19 lands at 3.75 to 14.25 pixels.
                float u = size / 24f;
                g.ScaleTransform(u, u);
                switch (icon)
                {
                    case "plus":
                        g.DrawLine(pen, 12, 5, 12, 19);
                        g.DrawLine(pen, 5, 12, 19, 12);
                        break;
                    case "sliders-horizontal":
                        g.DrawLine(pen, 3, 6, 21, 6);
                        g.DrawLine(pen, 3, 12, 21, 12);
                        g.DrawLine(pen, 3, 18, 21, 18);
                        // The three knobs are solid discs in the same colour, drawn over the
                        // lines, each on a different track.
                        using (Brush br = new SolidBrush(color))
                        {
                            g.FillEllipse(br, 13, 3.5f, 5, 5);
                            g.FillEllipse(br, 6, 9.5f, 5, 5);
                            g.FillEllipse(br, 15, 15.5f, 5, 5);
                        }
                        break;
                    case "image":
                        g.DrawRectangle(pen, 3, 3, 18, 18);
                        g.DrawEllipse(pen, 7, 7, 4, 4);
                        g.DrawLines(pen, new[] { new PointF(21, 15), new PointF(16, 10), new PointF(5, 21) });
                        break;
                    case "camera":
                        using (GraphicsPath p = new GraphicsPath())
                        {
                            p.AddLines(new[] { new PointF(2, 8), new PointF(2, 20), new PointF(22, 20), new PointF(22, 8),
                                new PointF(17, 8), new PointF(15, 5), new PointF(9, 5), new PointF(7, 8) });
                            // Closing the figure joins the last point back to the first, which
                            // finishes the top-left corner of the camera body.
                            p.CloseFigure();
                            g.DrawPath(pen, p);
                        }
                        g.DrawEllipse(pen, 8, 10, 8, 8);
                        break;
                }
            }
            return bmp;
        }
    }
}
