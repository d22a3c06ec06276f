using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Where the sync client keeps its state: named text files ('/' separates
    /// folders). Read gives null for a file that is not there.</summary>
    public interface ISyncFiles
    {
        string Read(string name);
        void Write(string name, string text);
        void Append(string name, string text);
        List<string> List(string folder);
    }
}
