using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// What a catalogue pack says about itself (its info, JSON): the country, how many products
    /// and pictures it holds, who the data comes from ("attribution", one text per language or one
    /// text for all) and the link to them. None stands for a pack whose info cannot be read.
    /// </summary>
    public class CatalogInfo
    {
        public string Country = "";
        public string Version = "";
        public int Products;
        public int Pictures;
        public string Link = "";
        readonly Dictionary<string, string> _attribution = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool _none;

        public static readonly CatalogInfo None = new CatalogInfo { _none = true };

        public bool IsNone { get { return _none; } }

        public bool HasAttribution { get { return _attribution.Count > 0; } }

        /// <summary>The attribution in a language: that language's text, else the English one,
        /// else any.</summary>
        public string Line(string locale)
        {
            string v;
            string l = locale ?? "";
            if (_attribution.TryGetValue(l, out v)) return v;
            int dash = l.IndexOf('-');
            if (dash > 0 && _attribution.TryGetValue(l.Substring(0, dash), out v)) return v;
            if (_attribution.TryGetValue("en", out v)) return v;
            if (_attribution.TryGetValue("", out v)) return v;
            foreach (string s in _attribution.Values) return s;
            return "";
        }

        /// <summary>The info from its JSON text; None when blank or not an object.</summary>
        public static CatalogInfo Parse(string json)
        {
            if (Fmt.IsBlank(json)) return None;
            Dictionary<string, object> o;
            try { o = JsonText.ParseObject(json); }
            catch (Exception) { return None; }
            if (o == null) return None;
            CatalogInfo i = new CatalogInfo();
            i.Country = JsonText.Str(o, "country");
            i.Version = JsonText.Str(o, "version");
            i.Products = JsonText.Int(o, "products");
            i.Pictures = JsonText.Int(o, "pictures");
            i.Link = JsonText.Str(o, "link");
            object a = JsonText.Get(o, "attribution");
            if (a is string) { if (((string)a).Trim().Length > 0) i._attribution[""] = ((string)a).Trim(); }
            else if (a is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)a)
                {
                    string t = Convert.ToString(kv.Value, Fmt.Inv) ?? "";
                    if (t.Trim().Length > 0) i._attribution[kv.Key] = t.Trim();
                }
            return i;
        }

        /// <summary>A file's text; "" when it is missing or cannot be read.</summary>
        public static string ReadJson(string path)
        {
            try { return !Fmt.IsBlank(path) && File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : ""; }
            catch (Exception e) { Store.Log(e); return ""; }
        }

        /// <summary>The info of the open pack, else of the info file kept beside the pack.</summary>
        public static CatalogInfo Load(string packPath, CatalogPack pack)
        {
            if (pack != null && pack.Info.Length > 0) return Parse(pack.Info);
            return Parse(ReadJson(CatalogFiles.InfoBeside(packPath)));
        }

        /// <summary>The first-run offer: how many products the catalogue brings, when known.</summary>
        public static string OfferText(CatalogInfo info)
        {
            if (info == null || info.IsNone || info.Products <= 0) return L.T("catalog_offer");
            return L.T("catalog_offer_n", info.Products.ToString("#,0", Fmt.Inv));
        }
    }
}
