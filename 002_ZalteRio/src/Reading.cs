namespace ZalteRio
{
    /// <summary>One value read from the machine (a processor id, a serial, a guid): what was
    /// read, or why it could not be.</summary>
    public struct Reading
    {
        public bool Ok;
        public string Text;
        public string Error;

        public static Reading Of(string value) { return new Reading { Ok = true, Text = (value ?? "").Trim(), Error = "" }; }

        public static Reading Failed(string why) { return new Reading { Ok = false, Text = "", Error = why ?? "" }; }

        /// <summary>True when the read worked and gave a value.</summary>
        public bool Usable { get { return Ok && !string.IsNullOrEmpty(Text); } }
    }
}
