using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One saved delivery address of a customer (newest first, up to 10 kept).</summary>
    public class CustomerAddress
    {
        public string Id = "";
        /// <summary>The customer's own name for it ("home", "work").</summary>
        public string Label = "";
        /// <summary>The delivery area's id, and its name as it was when saved.</summary>
        public string Area = "";
        public string AreaName = "";
        public string Text = "";
        public string Landmark = "";

        /// <summary>Area, address and landmark on one line, blanks left out: "Downtown - 5 Nile St (near the bank)".</summary>
        public static string OneLine(string areaName, string text, string landmark)
        {
            List<string> parts = new List<string>();
            string a = Flat(areaName), t = Flat(text), m = Flat(landmark);
            if (a.Length > 0) parts.Add(a);
            if (t.Length > 0) parts.Add(t);
            string line = string.Join(" - ", parts.ToArray());
            if (m.Length > 0) line = line.Length > 0 ? line + " (" + m + ")" : m;
            return line;
        }

        static string Flat(string s)
        {
            return (s ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        }
    }
}
