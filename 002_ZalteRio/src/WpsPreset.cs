namespace ZalteRio
{
    /// <summary>A bank (agent) a WPS salary file can go through: an id and its name.</summary>
    public class WpsPreset
    {
        public string Id = "";
        public string Name = "";
    }
}
