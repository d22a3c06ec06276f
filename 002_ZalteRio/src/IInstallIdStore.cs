namespace ZalteRio
{
    /// <summary>Keeps this installation's random id (InstallIdStore seals it to the machine).</summary>
    public interface IInstallIdStore
    {
        /// <summary>The stored id, or null when there is none.</summary>
        string Load();
        /// <summary>Stores the id; false when no copy could be written.</summary>
        bool Save(string id);
    }
}
