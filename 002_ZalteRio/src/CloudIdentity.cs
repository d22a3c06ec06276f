namespace ZalteRio
{
    /// <summary>
    /// This till's pairing with a cloud branch, as kept in Data\cloud.txt: the API origin it
    /// paired with, the device id and its secret, the tenant, branch, role and name.
    /// </summary>
    public sealed class CloudIdentity
    {
        public string ApiBase = "";
        public string Device = "";
        public string Tenant = "";
        public string Branch = "main";
        public string Role = "";
        public string Name = "";
        /// <summary>The device secret the requests are signed with.</summary>
        public byte[] Secret = new byte[0];

        /// <summary>Usable for signed calls: an origin, a device and a secret of 16 bytes or
        /// more.</summary>
        public bool Paired
        {
            get
            {
                return !string.IsNullOrEmpty(ApiBase) && !string.IsNullOrEmpty(Device)
                    && Secret != null && Secret.Length >= 16;
            }
        }
    }
}
