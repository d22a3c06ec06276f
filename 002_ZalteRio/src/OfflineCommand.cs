using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One cloud write waiting in the offline queue: its permanent key and sequence, what it is
    /// (sale, return, void, shift_open, shift_cash, shift_close, customer), the path it goes to
    /// and the exact body, the moment it was taken, the provisional number, a note for the
    /// lists, and the local receipt the till printed (sales, returns, voids).
    /// </summary>
    public sealed class OfflineCommand
    {
        public long Seq;
        public string Key = "";
        public string Kind = "";
        public string Path = "";
        public string Body = "";
        /// <summary>ISO 8601 moment the command was taken.</summary>
        public string At = "";
        public string Provisional = "";
        public string Note = "";
        /// <summary>Taken while offline (a new key); false for a failed online attempt carried
        /// over with its own key and bytes, which may have reached the server.</summary>
        public bool Offline = true;
        /// <summary>The local receipt as JSON (OfflineReceipts.ToJson); empty for no receipt.</summary>
        public string Receipt = "";
        /// <summary>A replay sent it and got no answer.</summary>
        public bool Unanswered;
        /// <summary>Server-side failures so far on the replay.</summary>
        public int Attempts;

        /// <summary>Whether the server may hold it already: an online attempt that got no answer,
        /// or a replay that got none.</summary>
        public bool MaybeSent { get { return Unanswered || !Offline; } }

        /// <summary>The money the command moves, for the lists: the receipt's total, else the
        /// body's amount, float or counted cash. 0 when it moves none.</summary>
        public decimal Amount
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(Receipt))
                    {
                        object r = JsonText.Parse(Receipt);
                        if (JsonText.Has(r, "total")) return Money.FromPiastres(JsonText.Long(r, "total"));
                    }
                    if (!string.IsNullOrEmpty(Body))
                    {
                        object b = JsonText.Parse(Body);
                        foreach (string k in new string[] { "amount", "float", "counted", "total" })
                            if (JsonText.Has(b, k)) return Money.FromPiastres(JsonText.Long(b, k));
                    }
                }
                catch (Exception) { }
                return 0m;
            }
        }

        /// <summary>The receipt the till printed for it; null when it has none or it won't read.</summary>
        public Sale LocalReceipt()
        {
            if (string.IsNullOrEmpty(Receipt)) return null;
            try { return CloudMap.SaleFromJson(JsonText.Parse(Receipt)); }
            catch (Exception) { return null; }
        }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("seq", Seq).Set("key", Key).Set("kind", Kind).Set("path", Path)
                .Set("body", Body).Set("at", At).Set("provisional", Provisional).Set("note", Note)
                .Set("offline", Offline).Set("receipt", Receipt).Set("unanswered", Unanswered).Set("attempts", Attempts);
        }

        public static OfflineCommand FromJson(object o)
        {
            if (!(o is Dictionary<string, object>)) return null;
            OfflineCommand c = new OfflineCommand();
            c.Seq = JsonText.Long(o, "seq");
            c.Key = JsonText.Str(o, "key");
            c.Kind = JsonText.Str(o, "kind");
            c.Path = JsonText.Str(o, "path");
            c.Body = JsonText.Str(o, "body");
            c.At = JsonText.Str(o, "at");
            c.Provisional = JsonText.Str(o, "provisional");
            c.Note = JsonText.Str(o, "note");
            c.Offline = !JsonText.Has(o, "offline") || JsonText.Bool(o, "offline");
            c.Receipt = JsonText.Str(o, "receipt");
            c.Unanswered = JsonText.Bool(o, "unanswered");
            c.Attempts = (int)JsonText.Long(o, "attempts");
            return c.Key.Length > 0 && c.Path.Length > 0 ? c : null;
        }
    }
}
