using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A JSON object being built: a plain dictionary (JsonText writes it like any other) with a
    /// chaining Set, so a body reads as one expression.
    /// </summary>
    public class JsonObj : Dictionary<string, object>
    {
        public JsonObj() : base(StringComparer.Ordinal) { }

        public JsonObj(IDictionary<string, object> from) : base(from, StringComparer.Ordinal) { }

        /// <summary>Sets (or replaces) one member and returns this object.</summary>
        public JsonObj Set(string key, object value)
        {
            this[key] = value;
            return this;
        }

        /// <summary>The object as compact JSON text.</summary>
        public override string ToString()
        {
            return JsonText.Write(this);
        }
    }
}
