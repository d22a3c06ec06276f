namespace ZalteRio
{
    /// <summary>A known layout of attendance export files: the header words of each column (or
    /// fixed column numbers for a file with no header). ExcerptOnly marks a layout known from a
    /// sample only, not confirmed on a real device.</summary>
    public class AttFileProfile
    {
        public string Id = "";
        /// <summary>Shown to the user; "{brand}" stands for the program's own name.</summary>
        public string Name = "";
        public bool ExcerptOnly;
        /// <summary>Fixed column numbers for headerless files (-1 = not there).</summary>
        public int Code = -1, When = -1, Verify = -1, Status = -1;
        /// <summary>A header cell that marks this layout.</summary>
        public string[] Marks = new string[0];
    }
}
