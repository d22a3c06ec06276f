namespace ZalteRio
{
    /// <summary>A rectangle on a label page, in millimetres from the page's top-left corner.</summary>
    public sealed class RectMm
    {
        public double X, Y, W, H;

        public RectMm() { }

        public RectMm(double x, double y, double w, double h)
        {
            X = x; Y = y; W = w; H = h;
        }

        public double Right { get { return X + W; } }
        public double Bottom { get { return Y + H; } }

        public override string ToString()
        {
            return string.Format(Fmt.Inv, "{0:0.##},{1:0.##} {2:0.##}x{3:0.##} mm", X, Y, W, H);
        }
    }
}
