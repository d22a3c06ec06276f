/*
 * Looks up support texts through L.T, formatting arguments with Fmt.Inv.
 */
namespace ZalteRio
{
    public static class SupportText
    {
        public static string T(string key) { return L.T(key); }
        public static string T(string key, params object[] args) { return string.Format(Fmt.Inv, T(key), args); }
    }
}
