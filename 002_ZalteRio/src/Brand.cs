namespace ZalteRio
{
    /// <summary>The brand's names as windows and pages show them (the values are BrandPack's).</summary>
    public static class Brand
    {
        public static string Name { get { return BrandPack.Name; } }
        public static string DesktopTitle { get { return BrandPack.DesktopName; } }
    }
}
