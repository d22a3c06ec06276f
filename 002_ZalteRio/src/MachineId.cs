namespace ZalteRio
{
    /// <summary>How this machine was identified for the licence.</summary>
    public sealed class MachineId
    {
        /// <summary>"v2" (firmware uuid and Windows machine guid), "v1" (name, processor, board,
        /// volume) or "install" (this installation's sealed random id).</summary>
        public string Kind = "";
        /// <summary>"full", "binding", "state", "partial"...: what the fingerprint was taken from.</summary>
        public string Source = "";
        /// <summary>64 hex characters: the key of license.dat and the binding.</summary>
        public string Fingerprint = "";
        /// <summary>The request code shown to the owner and sent with every licence request.</summary>
        public string Code = "";
        /// <summary>True when the identity is stable enough to bind a licence to.</summary>
        public bool Bindable;
        /// <summary>Why the identity is weaker than it should be ("" when all is well).</summary>
        public string Why = "";
        /// <summary>True when the identity was kept from this machine's binding.</summary>
        public bool FromBinding;
        /// <summary>True when the identity could not be stored and holds for this run only.</summary>
        public bool Ephemeral;
    }
}
