using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// The forgiving JSON reader the till link and the support relay use on replies from
    /// another machine: Parse gives null instead of throwing on text that is not JSON, Str
    /// gives any value as .NET writes it (so JSON true reads "True") and Num gives a number's
    /// digits as text, ready for int.Parse or to be echoed back unquoted.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>The value (objects are Dictionary&lt;string, object&gt;, arrays
        /// List&lt;object&gt;), or null when the text is not JSON.</summary>
        public static object Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try { return JsonText.Parse(text); }
            catch (FormatException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>The member as text: a string as it is, a bool as "True"/"False", a number
        /// in the invariant form; "" when absent.</summary>
        public static string Str(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v) || v == null) return "";
            if (v is Dictionary<string, object> || v is List<object>) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>The member's number as invariant text ("0" when absent or not a number).</summary>
        public static string Num(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v) || v == null || v is bool) return "0";
            if (v is string)
            {
                decimal d;
                string s = ((string)v).Trim();
                return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d.ToString(CultureInfo.InvariantCulture) : "0";
            }
            if (v is long || v is int || v is decimal || v is double) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return "0";
        }
    }
}
