namespace ZalteRio
{
    /// <summary>
    /// The states of a supplier invoice on the purchasing desk: "matched" (agrees with its
    /// order), "exception" (issues found), "disputed" (issues found and a credit asked of the
    /// supplier), "accepted" (the difference accepted by an approver), "posted" (on the
    /// supplier's account) and "returned" (goods sent back against it; nothing more to do).
    /// </summary>
    public static class InvStates
    {
        /// <summary>Waiting in the exception queue for someone to decide.</summary>
        public static bool InQueue(string state) { return state == "exception" || state == "disputed"; }

        /// <summary>Ready to go onto the supplier's account.</summary>
        public static bool Postable(string state) { return state == "matched" || state == "accepted"; }
    }
}
