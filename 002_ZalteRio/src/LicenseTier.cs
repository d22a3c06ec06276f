namespace ZalteRio
{
    /// <summary>
    /// The package a key grants, from the smallest to the whole program (None: no package). The
    /// screens name the same four levels in several series, each an alias of its level:
    /// licence texts Bronze, Advanced, Base, Full; medals bronze, silver, gold, platinum;
    /// the package strip Free, Measure, Kds, Full; the master pick Demo, Normal, Plus, Master.
    /// </summary>
    public enum LicenseTier
    {
        None = 0,
        Bronze = 1, Free = 1, Demo = 1, Normal = 1,
        Advanced = 2, Silver = 2, Measure = 2,
        Base = 3, Gold = 3, Kds = 3, Extended = 3, Plus = 3,
        Full = 4, Master = 4,
    }
}
