using System;

namespace ZalteRio
{
    /// <summary>New record ids: 32 lowercase hex characters, unique without coordination, so two
    /// tills never mint the same id and an id never holds a tab, "|" or a line end.</summary>
    public static class Ids
    {
        public static string New() { return Guid.NewGuid().ToString("N"); }
    }
}
