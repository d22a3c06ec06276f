namespace ZalteRio
{
    /// <summary>Where each part of one label goes (LabelLayout.Arrange), in mm. A barcode label
    /// has Name, Price, Bars and Digits (Digits.H 0 = no digit line), Wide when name and price
    /// share one line; a text label has Line1 and Line2 with their point sizes.</summary>
    public sealed class LabelBoxes
    {
        public RectMm Name = new RectMm();
        public RectMm Price = new RectMm();
        public RectMm Bars = new RectMm();
        public RectMm Digits = new RectMm();
        public bool Wide;
        public BarcodeFit Fit = new BarcodeFit();

        public RectMm Line1 = new RectMm();
        public RectMm Line2 = new RectMm();
        public double Line1Pt;
        public double Line2Pt;
    }
}
