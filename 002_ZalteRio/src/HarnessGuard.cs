using System.Net;

namespace ZalteRio
{
    /// <summary>
    /// One switch for behaviour that depends on whether the test harness is running.
    /// </summary>
    public static class HarnessGuard
    {
        /// <summary>The one switch. Set in the test harness process only.</summary>
        public const string Variable = "POS_HARNESS";

        /// <summary>
        /// Active is true only when the variable is exactly "1"; any other value, or none, counts
        /// as off.
        /// </summary>
        public static bool Active
        {
            get { return System.Environment.GetEnvironmentVariable(Variable) == "1"; }
        }

        /// <summary>All interfaces normally; loopback only under the harness flag.</summary>
        public static IPAddress AnyAddress
        {
            // Under the harness the listener binds to loopback only, so nothing outside the
            // machine can reach it.
            get { return Active ? IPAddress.Loopback : IPAddress.Any; }
        }
    }
}
