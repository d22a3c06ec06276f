/*
 * Reads the build's brand names from the embedded brand.json once and pulls single string values
 * out of its text with a regular expression. A key that is absent, empty or unreadable, or a
 * resource that is missing, falls back to SolsaTec.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SolsaTec.Devices
{
    /// <summary>
    /// Names this build ships under, read from the bundle's own embedded brand.json so the C# side
    /// never hardcodes them. Falls back to SolsaTec when absent.
    /// </summary>
    public static class DeviceBrand
    {
        static string _json;

        static string Json
        {
            get
            {
                // The text is cached even when it is empty, so a missing or unreadable resource is
                // not looked up again once a read has finished.
                if (_json != null) return _json;
                string txt = "";
                try
                {
                    using (var s = typeof(DeviceBrand).Assembly.GetManifestResourceStream("SolsaTec.Devices.brand.json"))
                    {
                        if (s != null)
                        using (var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
                            txt = r.ReadToEnd();
                    }
                }
                catch { txt = ""; }
                _json = txt;
                return _json;
            }
        }

        static string Get(string key, string def)
        {
            // Matches the first "key": "value" pair anywhere in the text. A value containing a
            // quote or a backslash escape does not match, so the default is used instead.
            var m = System.Text.RegularExpressions.Regex.Match(Json, "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"([^\"\\\\]*)\"");
            return (m.Success && m.Groups[1].Value.Length > 0) ? m.Groups[1].Value : def;
        }

        public static string Name         { get { return Get("name",   "SolsaTec"); } }
        public static string DataFolder   { get { return Get("data_folder", "SolsaTec"); } }
        public static string PrinterPrefix { get { return Get("printer_prefix", "SolsaTec"); } }
        public static string MutexPrefix  { get { return Get("mutex_prefix",  "SolsaTec"); } }
    }
}
