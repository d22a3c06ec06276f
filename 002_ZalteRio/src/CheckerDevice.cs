using System;

namespace ZalteRio
{
    /// <summary>A handheld paired (or waiting to pair) as a price checker. Neither its pairing
    /// code nor its token is kept: only their SHA-256 hashes.</summary>
    public class CheckerDevice
    {
        public string Id = "";
        public string Name = "";
        public DateTime Created = DateTime.MinValue;
        /// <summary>The last request it made; MinValue when it never made one.</summary>
        public DateTime LastSeen = DateTime.MinValue;
        public string LastIp = "";
        /// <summary>The hash of the pairing code it has still to type; "" once paired.</summary>
        public string PairHash = "";
        /// <summary>Until when the pairing code works.</summary>
        public DateTime PairUntil = DateTime.MinValue;
        /// <summary>The hash of the token it sends with every request; "" while not paired.</summary>
        public string TokenHash = "";

        /// <summary>Whether it holds a working token.</summary>
        public bool Paired { get { return !string.IsNullOrEmpty(TokenHash); } }

        /// <summary>Whether its pairing code still works at now.</summary>
        public bool Waiting(DateTime now)
        {
            return !string.IsNullOrEmpty(PairHash) && now < PairUntil;
        }

        /// <summary>The device as the log names it: its name and its id.</summary>
        public string Label { get { return "\"" + Name + "\" (" + Id + ")"; } }
    }
}
