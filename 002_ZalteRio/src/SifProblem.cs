namespace ZalteRio
{
    /// <summary>Why a WPS file cannot be made: whose line (or "" for the employer's), the text
    /// key of the problem and the value at fault.</summary>
    public class SifProblem
    {
        public string Name = "";
        public string Key = "";
        public string Value = "";
    }
}
