using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One import run, kept as imports\&lt;id&gt;.json: what was read (kind, file and
    /// its hash), how it went, and what an undo needs - the records it added, the records it
    /// changed as they stood before, the stock it moved and the opening balances it booked.
    /// Status: "running", "done", "failed" or "undone".</summary>
    public class ImpBatch
    {
        public string Id = "";
        /// <summary>What was imported (products, customers, suppliers... - ImpKinds).</summary>
        public string Kind = "";
        public DateTime At;
        public string By = "";
        public string FileName = "";
        public string FileHash = "";
        public string Status = "running";
        public string Error = "";
        public int Added;
        public int Updated;
        public int Skipped;
        /// <summary>Opening balances booked and what they add up to.</summary>
        public int Balances;
        public decimal Owed;
        /// <summary>The batch can be undone until then.</summary>
        public DateTime UndoUntil;
        /// <summary>After an undo: how many records were taken back, and the ones kept because
        /// they were used since the import (as shown to the user).</summary>
        public int UndoneCount;
        public List<string> Kept = new List<string>();
        /// <summary>The ids of the records the import added.</summary>
        public List<string> AddedIds = new List<string>();
        /// <summary>The records the import changed, each as it stood before, in its file's line
        /// form (Tsv.ProductLine, Tsv.CustomerLine...).</summary>
        public List<string> Before = new List<string>();
        /// <summary>The stock the import moved, by product id.</summary>
        public Dictionary<string, decimal> Stock = new Dictionary<string, decimal>();
        /// <summary>The customers or suppliers given an opening balance.</summary>
        public List<string> BalanceIds = new List<string>();

        /// <summary>A finished batch can be undone until <see cref="UndoUntil"/>.</summary>
        public bool CanUndo(DateTime now)
        {
            return Status == "done" && now <= UndoUntil;
        }

        public string ToJson()
        {
            JsonObj stock = JsonText.Obj();
            foreach (KeyValuePair<string, decimal> kv in Stock) stock.Set(kv.Key, Money.ToThousandths(kv.Value));
            JsonObj o = JsonText.Obj()
                .Set("id", Id ?? "").Set("kind", Kind ?? "").Set("at", Stamp(At)).Set("by", By ?? "")
                .Set("file", FileName ?? "").Set("hash", FileHash ?? "").Set("status", Status ?? "")
                .Set("error", Error ?? "").Set("added", Added).Set("updated", Updated).Set("skipped", Skipped)
                .Set("balances", Balances).Set("owed", Money.ToMinor(Owed)).Set("undo_until", Stamp(UndoUntil))
                .Set("undone", UndoneCount).Set("kept", Texts(Kept)).Set("added_ids", Texts(AddedIds))
                .Set("before", Texts(Before)).Set("stock", stock).Set("balance_ids", Texts(BalanceIds));
            return JsonText.Write(o);
        }

        /// <summary>A batch from its file; throws FormatException when the text is not one.</summary>
        public static ImpBatch FromJson(string text)
        {
            Dictionary<string, object> o = JsonText.ParseObject(text);
            ImpBatch b = new ImpBatch();
            b.Id = JsonText.Str(o, "id");
            if (b.Id.Length == 0) throw new FormatException("import batch without an id");
            b.Kind = JsonText.Str(o, "kind");
            b.At = Fmt.ParseDate(JsonText.Str(o, "at"));
            b.By = JsonText.Str(o, "by");
            b.FileName = JsonText.Str(o, "file");
            b.FileHash = JsonText.Str(o, "hash");
            b.Status = JsonText.Str(o, "status", "done");
            b.Error = JsonText.Str(o, "error");
            b.Added = JsonText.Int(o, "added");
            b.Updated = JsonText.Int(o, "updated");
            b.Skipped = JsonText.Int(o, "skipped");
            b.Balances = JsonText.Int(o, "balances");
            b.Owed = Money.FromMinor(JsonText.Long(o, "owed"));
            b.UndoUntil = Fmt.ParseDate(JsonText.Str(o, "undo_until"));
            b.UndoneCount = JsonText.Int(o, "undone");
            b.Kept = List(o, "kept");
            b.AddedIds = List(o, "added_ids");
            b.Before = List(o, "before");
            b.BalanceIds = List(o, "balance_ids");
            Dictionary<string, object> stock = JsonText.Get(o, "stock") as Dictionary<string, object>;
            if (stock != null)
                foreach (KeyValuePair<string, object> kv in stock)
                    b.Stock[kv.Key] = Money.FromThousandths(JsonText.Long(stock, kv.Key));
            return b;
        }

        static string Stamp(DateTime t)
        {
            return t == DateTime.MinValue ? "" : Fmt.DateTime(t);
        }

        static List<object> Texts(List<string> l)
        {
            List<object> r = new List<object>();
            if (l != null) foreach (string s in l) r.Add(s ?? "");
            return r;
        }

        static List<string> List(object o, string key)
        {
            List<string> r = new List<string>();
            foreach (object v in JsonText.Arr(o, key)) r.Add(v == null ? "" : Convert.ToString(v, Fmt.Inv));
            return r;
        }
    }
}
