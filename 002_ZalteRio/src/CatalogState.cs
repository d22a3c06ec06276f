namespace ZalteRio
{
    /// <summary>How a request to the shared catalogue ended.</summary>
    public enum CatalogState
    {
        /// <summary>Nothing asked (no server set).</summary>
        Unset,
        Ok,
        Cancelled,
        /// <summary>The server wants this shop's own list shared before it gives the catalogue.</summary>
        NotShared,
        /// <summary>The server says this shop stopped sharing.</summary>
        ShareStopped,
        /// <summary>The server says sharing is switched off for this shop.</summary>
        ShareOff,
        /// <summary>Something failed on this side.</summary>
        Error,
        /// <summary>The server could not be reached or refused (Code says which).</summary>
        Failed,
    }
}
