using System;

namespace ZalteRio
{
    /// <summary>
    /// The vendor's master key. Its check is not part of the program's source and none ships
    /// in this build, so no typed text is a master key and the master route never activates.
    /// What remains is the shape test the key box uses and the rule for the "master" stamp.
    /// </summary>
    public static class MasterKey
    {
        /// <summary>True for text typed like a pass phrase rather than a licence key (lower-case
        /// letters or spaces inside, at least ten characters): the box then shows it as typed.</summary>
        public static bool KeyShaped(string raw)
        {
            string t = (raw ?? "").Trim();
            if (t.Length < 10) return false;
            foreach (char c in t) if (char.IsLower(c) || c == ' ') return true;
            return false;
        }

        /// <summary>Whether the typed text is the master key: never, without its check.</summary>
        public static bool MatchesTyped(string typed)
        {
            return false;
        }

        /// <summary>A "master" stamp counts only for an activated copy on the machine it names.</summary>
        public static bool StampApplies(string activatedBy, string activatedMachine, string requestCode, bool trial)
        {
            if (trial || !string.Equals((activatedBy ?? "").Trim(), "master", StringComparison.OrdinalIgnoreCase)) return false;
            string a = TrialExtension.ParseRequestCode(activatedMachine), b = TrialExtension.ParseRequestCode(requestCode);
            return a != null && a == b;
        }
    }
}
