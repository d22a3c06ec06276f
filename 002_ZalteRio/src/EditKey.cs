namespace ZalteRio
{
    /// <summary>The editing key behind a change of a masked code box.</summary>
    public enum EditKey
    {
        None,
        Backspace,
        Delete
    }
}
