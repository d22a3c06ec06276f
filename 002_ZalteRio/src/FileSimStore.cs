using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>Where a payment simulator keeps its state between runs (sim-terminal.json,
    /// sim-qr.json in the data folder): one JSON object, read and written whole under a lock,
    /// so a practice payment left open survives a restart like a real one would. A file that
    /// does not read starts the simulator afresh.</summary>
    public sealed class FileSimStore
    {
        static readonly object Gate = new object();
        readonly string _path;

        public FileSimStore(string path)
        {
            _path = path ?? "";
        }

        /// <summary>The state as it is on disk (a new object when there is none).</summary>
        public JsonObj Load()
        {
            lock (Gate) { return Read(); }
        }

        /// <summary>Changes the state in one step and returns what the change returned.</summary>
        public T Change<T>(Func<JsonObj, T> change)
        {
            lock (Gate)
            {
                JsonObj o = Read();
                T result = change(o);
                DurableFiles.Write(_path, JsonText.Write(o));
                return result;
            }
        }

        JsonObj Read()
        {
            try
            {
                if (!File.Exists(_path)) return new JsonObj();
                Dictionary<string, object> d = JsonText.ParseObject(File.ReadAllText(_path, Encoding.UTF8));
                return d as JsonObj ?? new JsonObj(d);
            }
            catch (Exception ex)
            {
                try { Store.Log("payment simulator: " + Path.GetFileName(_path) + " is unreadable, starting afresh: " + ex.Message); } catch (Exception) { }
                return new JsonObj();
            }
        }

        /// <summary>The member as an object, made when missing.</summary>
        internal static JsonObj Obj(JsonObj o, string key)
        {
            object v;
            if (o.TryGetValue(key, out v))
            {
                JsonObj j = v as JsonObj;
                if (j != null) return j;
                Dictionary<string, object> d = v as Dictionary<string, object>;
                if (d != null) { j = new JsonObj(d); o[key] = j; return j; }
            }
            JsonObj fresh = new JsonObj();
            o[key] = fresh;
            return fresh;
        }
    }
}
