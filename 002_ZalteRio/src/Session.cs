namespace ZalteRio
{
    /// <summary>Who is signed in at this till. Set by the start-up login, a change of user and the
    /// cloud sign-in; everything that records a name or checks a right reads it.</summary>
    public static class Session
    {
        private static User _current;

        /// <summary>The signed-in account; null before anyone has signed in.</summary>
        public static User Current
        {
            get { return _current; }
            set { _current = value; }
        }

        /// <summary>The signed-in name as it is written on receipts, logs and records; "" when no one
        /// is signed in.</summary>
        public static string Name
        {
            get { User u = _current; return u == null ? "" : (u.Name ?? ""); }
        }

        /// <summary>True when the signed-in account is an administrator.</summary>
        public static bool IsAdmin
        {
            get { User u = _current; return u != null && u.Active && u.IsAdmin; }
        }
    }
}
