namespace ZalteRio
{
    /// <summary>Which switches, fields and licensed capabilities are on, through Host.Features.</summary>
    public interface IFeatureGate
    {
        bool Feature(string key);
        bool FieldOn(string key);
        bool Allows(string capability);
    }
}
