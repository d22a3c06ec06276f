using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A WPS salary information file: its name and text, or the problems that stop it.</summary>
    public class SifResult
    {
        public List<SifProblem> Problems = new List<SifProblem>();
        public string FileName = "";
        public string Content = "";
        public bool Ok { get { return Problems.Count == 0 && Content.Length > 0; } }
    }
}
