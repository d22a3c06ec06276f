namespace ZalteRio
{
    /// <summary>
    /// What this copy may do. License.Current sets Activated, Trial or Expired; readers also ask
    /// for the same states under their other names: Licensed and Valid are an activated key,
    /// RevertedTrial is a trial that has run out (Program gates on it at start).
    /// </summary>
    public enum LicenseMode
    {
        Trial = 0,
        Activated = 1,
        Expired = 2,
        Licensed = Activated,
        Valid = Activated,
        RevertedTrial = Expired,
    }
}
