namespace ZalteRio
{
    /// <summary>
    /// One command the portal sends with a phone-home reply: key (a licence key wrapped for this
    /// machine), ext (a trial-extension code), block / unblock (a signed token), upload_settings
    /// (send this machine's settings up, with the products when asked), settings (a signed token
    /// naming a settings package to take).
    /// </summary>
    public sealed class PortalCommand
    {
        public string Id = "";
        public string Type = "";
        /// <summary>key: the licence key wrapped with this machine's request code.</summary>
        public string Wrapped = "";
        /// <summary>ext: the trial-extension code.</summary>
        public string Code = "";
        /// <summary>block, unblock, settings: the portal's signed token.</summary>
        public string Token = "";
        /// <summary>upload_settings: send the products too.</summary>
        public bool Products;
    }
}
