using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One kind of shop the store-type picker offers: its key and the settings it turns on
    /// or off (settings key → value). Its name and description are texts ("store_&lt;key&gt;" and
    /// "store_&lt;key&gt;_desc", a dash in the key written as "_").</summary>
    public class StoreType
    {
        public string Key = "";
        public Dictionary<string, string> Profile = new Dictionary<string, string>();

        private string TextKey
        {
            get { return "store_" + (Key ?? "").Replace('-', '_'); }
        }

        /// <summary>The kind's name as the picker and the settings show it.</summary>
        public string Name
        {
            get { return L.T(TextKey); }
        }

        /// <summary>One sentence on what the kind is for.</summary>
        public string Desc
        {
            get { return L.T(TextKey + "_desc"); }
        }
    }
}
