using System;

namespace ZalteRio
{
    /// <summary>A backup file that cannot be opened: not an archive, damaged, holding no backup,
    /// or naming files outside its own folder. The message is the plain reason.</summary>
    public class BackupFileException : Exception
    {
        public BackupFileException(string message) : base(message) { }

        public BackupFileException(string message, Exception inner) : base(message, inner) { }
    }
}
