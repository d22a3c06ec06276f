namespace ZalteRio
{
    /// <summary>One back-office account: a line of users.txt (Tsv.ParseUserLine / Tsv.UsersText),
    /// or an account the cloud signed in. The password is never kept, only its salted hash.</summary>
    public class User
    {
        public string Id = "";
        public string Name = "";
        /// <summary>"admin" or "cashier".</summary>
        public string Role = "cashier";
        public bool Active = true;
        /// <summary>The rights of a cashier as <see cref="ZalteRio.Perms"/> reads them: comma-separated
        /// keys, "+key" a right added to the cashier defaults, "-key" a default taken away, a plain
        /// "key" a right granted (a list the cloud sends). Empty: the defaults. Ignored for an admin.</summary>
        public string Perms = "";
        /// <summary>The card that signs this account in (normalised with Cards.Normalize), "" for none.</summary>
        public string Card = "";
        /// <summary>Password hash, its salt and the algorithm that made it ("" = pbkdf2).</summary>
        public string Hash = "";
        public string Salt = "";
        public string PwAlgo = "";
        /// <summary>The card's hash as the cloud keeps it (offline card sign-in).</summary>
        public string CardHash = "";

        /// <summary>An administrator has every right.</summary>
        public bool IsAdmin
        {
            get { return Role == "admin" || Role == "owner" || Role == "manager"; }
        }
    }
}
