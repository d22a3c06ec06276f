using System;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The catalogue's file names and where they are: one pack, its key and its info per country
    /// ("catalog-eg.pack", "catalog-eg.key", "catalog-eg.info.json") in the data folder, or shipped
    /// beside the program in its "catalog" folder (there the key is the 32 bytes as hex text).
    /// </summary>
    public static class CatalogFiles
    {
        public const string ShippedFolder = "catalog";

        static string Code(string country)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in (country ?? "").Trim().ToLowerInvariant()) if (c >= 'a' && c <= 'z') sb.Append(c);
            return sb.Length > 0 ? sb.ToString() : "xx";
        }

        public static string PackName(string country) { return "catalog-" + Code(country) + ".pack"; }
        public static string KeyName(string country) { return "catalog-" + Code(country) + ".key"; }
        public static string InfoName(string country) { return "catalog-" + Code(country) + ".info.json"; }

        /// <summary>The info file that goes with a pack file, in the same folder.</summary>
        public static string InfoBeside(string packPath)
        {
            if (Fmt.IsBlank(packPath)) return "";
            string name = Path.GetFileName(packPath);
            if (name.EndsWith(".pack", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 5);
            return Path.Combine(Path.GetDirectoryName(packPath) ?? "", name + ".info.json");
        }

        /// <summary>The country as a query parameter of the catalogue server.</summary>
        public static string UrlParam(string country)
        {
            return "&country=" + Uri.EscapeDataString(Code(country).ToUpperInvariant());
        }

        public static string ShippedPackPath(string appDir, string country) { return Path.Combine(appDir ?? "", ShippedFolder, PackName(country)); }
        public static string ShippedKeyPath(string appDir, string country) { return Path.Combine(appDir ?? "", ShippedFolder, KeyName(country)); }
        public static string ShippedInfoPath(string appDir, string country) { return Path.Combine(appDir ?? "", ShippedFolder, InfoName(country)); }

        /// <summary>A pack and its key both lie beside the program for the country.</summary>
        public static bool IsShipped(string appDir, string country)
        {
            try { return File.Exists(ShippedPackPath(appDir, country)) && File.Exists(ShippedKeyPath(appDir, country)); }
            catch (Exception) { return false; }
        }

        /// <summary>The shipped key (64 hex digits in its file); null when missing or not a key.</summary>
        public static byte[] ReadShippedKey(string appDir, string country)
        {
            try
            {
                string path = ShippedKeyPath(appDir, country);
                if (!File.Exists(path)) return null;
                string hex = File.ReadAllText(path, Encoding.UTF8).Trim().TrimStart('\uFEFF');
                if (hex.Length != 64) return null;
                byte[] key = new byte[32];
                for (int i = 0; i < 32; i++)
                    key[i] = byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, Fmt.Inv);
                return key;
            }
            catch (Exception e) { Store.Log("catalog: the shipped key cannot be read: " + e.Message); return null; }
        }

        /// <summary>Whether a catalogue can be had on this till at all: one is shipped beside the
        /// program for its country, or the brand has a catalogue server.</summary>
        public static bool AvailableHere
        {
            get
            {
                string country = Host.Country != null ? Host.Country.Code : "";
                return IsShipped(Store.AppDir, country) || CloudBackup.Available;
            }
        }
    }
}
