using System;

namespace ZalteRio
{
    /// <summary>An export file ready to save: its suggested name and its bytes.</summary>
    public class AccFile
    {
        public string Name = "";
        public byte[] Bytes = new byte[0];
    }
}
