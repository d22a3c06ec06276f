/*
 * Fixed list of the letter kinds HR can write.
 */
namespace ZalteRio
{
    /// <summary>The letters HR writes.</summary>
    public static class HrLetterKinds
    {
        public static readonly string[] All = { "employment", "salary", "experience", "noc", "warning" };
    }
}
