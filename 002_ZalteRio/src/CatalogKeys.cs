namespace ZalteRio
{
    /// <summary>The catalogue pack's key as the server sends it: 32 bytes in hex, wrapped for one
    /// machine and version with LicenseKeys.CatalogMask.</summary>
    public static class CatalogKeys
    {
        /// <summary>The 32-byte key, or null when the text is not a key wrapped this way.</summary>
        public static byte[] Unwrap(string hex, string machineCode, string version)
        {
            byte[] w;
            try { w = TillSigning.FromHex((hex ?? "").Trim()); }
            catch (System.FormatException) { return null; }
            if (w.Length != 32) return null;
            byte[] mask = LicenseKeys.CatalogMask(machineCode, version);
            byte[] key = new byte[32];
            for (int i = 0; i < 32; i++) key[i] = (byte)(w[i] ^ mask[i]);
            return key;
        }
    }
}
