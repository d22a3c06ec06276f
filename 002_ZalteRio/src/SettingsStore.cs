using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The till's settings file (settings.txt in the data folder): one "key=value" a line,
    /// UTF-8, lines starting with "#" are comments. Keys keep the order they were first set in.
    /// The value runs to the end of the line untrimmed; a line break inside a value is kept in
    /// the file as U+2028 and read back as "\n". Changes stay in memory until Save, which writes
    /// the whole file through DurableFiles, so a cut never leaves half a settings file.
    /// Get, Set and Save are virtual: CloudSettings keeps the shop's keys in the cloud.
    /// </summary>
    public class SettingsStore : ISettings
    {
        const char LineMark = '\u2028';

        readonly string _path;
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly List<string> _order = new List<string>();

        public SettingsStore(string path)
        {
            _path = path;
            Load();
        }

        void Load()
        {
            if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return;
            foreach (KeyValuePair<string, string> kv in Pairs(DurableFiles.ReadAllLinesShared(_path)))
            {
                if (!_values.ContainsKey(kv.Key)) _order.Add(kv.Key);
                _values[kv.Key] = kv.Value;
            }
        }

        /// <summary>The key and value of each line of a settings file, as Load reads them.</summary>
        public static IEnumerable<KeyValuePair<string, string>> Pairs(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.TrimStart('\uFEFF').TrimEnd('\r');
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                if (key.Length == 0) continue;
                yield return new KeyValuePair<string, string>(key, line.Substring(eq + 1).Replace(LineMark, '\n'));
            }
        }

        /// <summary>The stored text, or the default when the key was never set.</summary>
        public virtual string Get(string key, string def)
        {
            if (key == null) return def;
            lock (this)
            {
                string v;
                return _values.TryGetValue(key, out v) ? v : def;
            }
        }

        public string Get(string key) { return Get(key, ""); }

        public virtual void Set(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            string k = key.Trim();
            if (k.Length == 0 || k.IndexOf('=') >= 0 || k.IndexOf('\n') >= 0 || k.IndexOf('\r') >= 0) return;
            lock (this)
            {
                if (!_values.ContainsKey(k)) _order.Add(k);
                _values[k] = value ?? "";
            }
        }

        public void Set(string key, int value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); }

        public void Set(string key, long value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); }

        public void Set(string key, decimal value) { Set(key, value.ToString(CultureInfo.InvariantCulture)); }

        public void Set(string key, bool value) { Set(key, value ? "true" : "false"); }

        /// <summary>true/false, also 1/0, yes/no and on/off; anything else gives the default.</summary>
        public bool GetBool(string key, bool def) { return Bool(Get(key, null), def); }

        /// <summary>A setting's text read as <see cref="GetBool"/> reads it.</summary>
        public static bool Bool(string v, bool def)
        {
            switch ((v ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": case "on": return true;
                case "false": case "0": case "no": case "off": return false;
                default: return def;
            }
        }

        /// <summary>A whole number in the invariant format; blank or unreadable gives the default.</summary>
        public int GetInt(string key, int def)
        {
            string v = (Get(key, null) ?? "").Trim();
            int n;
            return int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) ? n : def;
        }

        /// <summary>Forgets the key; Save then leaves it out of the file.</summary>
        public void Remove(string key)
        {
            if (key == null) return;
            lock (this)
            {
                if (_values.Remove(key)) _order.Remove(key);
            }
        }

        /// <summary>A copy of every key and value in this file.</summary>
        public Dictionary<string, string> Snapshot()
        {
            lock (this) { return new Dictionary<string, string>(_values, StringComparer.Ordinal); }
        }

        /// <summary>Writes every key to the file at once.</summary>
        public virtual void Save()
        {
            string text;
            lock (this) { text = FileText(); }
            DurableFiles.Write(_path, new UTF8Encoding(false).GetBytes(text));
        }

        string FileText()
        {
            var sb = new StringBuilder();
            foreach (string k in _order)
            {
                string v;
                if (!_values.TryGetValue(k, out v)) continue;
                sb.Append(k).Append('=').Append(Line(v)).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>A value as one line of the file.</summary>
        public static string Line(string value)
        {
            return (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\n', LineMark);
        }
    }
}
