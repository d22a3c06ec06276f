using System;

namespace ZalteRio
{
    /// <summary>An account in the owner's books: its code (may be blank) and name.</summary>
    public class AccAccount
    {
        public string Code = "";
        public string Name = "";
    }
}
