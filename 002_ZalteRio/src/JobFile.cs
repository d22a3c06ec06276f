/*
 * Writes and reads the lines of the append-only tab-separated job log, and rebuilds a JobBook from
 * them. Each writer builds one line ending in CRLF: a job as JSON, a collection or measurement set
 * as JSON after its job or customer id, or a void as bare fields. Parse reads the lines in order
 * and hands each record to the book, which decides how records for the same job combine. Every
 * bare field goes through Field first, so no value can split a record or start a new line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// jobs.tsv, a file that is only ever added to. Each line is one record, a tag and its
    /// fields separated by tabs:
    ///   J1  job-json                      a job as it stands (saved again on every change)
    ///   C1  job-id  collection-json       a receipt that collected (part of) a job
    ///   V1  job-id  receipt  at  by       that receipt was voided: its pieces are back
    ///   M1  customer-id  measures-json    a customer's measurement set
    /// A job's line with the highest Rev wins (a later line on a tie). Lines that do not read
    /// are skipped, so a line cut short by a power cut loses only itself.
    /// </summary>
    public static class JobFile
    {
        /// <summary>
        /// A line whose first field is none of these tags is ignored by Parse.
        /// </summary>
        const string TagJob = "J1", TagCollection = "C1", TagVoid = "V1", TagMeasure = "M1";

        /// <summary>The key a collecting receipt is known by.</summary>
        public static string KeyOf(int receiptNo)
        {
            // Invariant digits keep the key the same on any machine, so receipt 42 becomes r42.
            // ReadCollection builds this same form when a stored key is empty.
            return "r" + receiptNo.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parse takes everything after the tag's tab as the JSON, so a tab inside the JSON text
        /// cannot split the record.
        /// </summary>
        public static string JobLine(Job j) { return TagJob + "\t" + JobJson(j) + "\r\n"; }

        public static string CollectionLine(string jobId, JobCollection c)
        {
            var lines = new JsonObj();
            // JSON object keys are strings, so line indexes are written as invariant text and
            // parsed back in ReadCollection.
            foreach (var kv in c.Lines) lines.Set(kv.Key.ToString(CultureInfo.InvariantCulture), kv.Value);
            var o = JsonText.Obj()
                .Set("receipt", c.Receipt ?? "").Set("key", c.Key ?? "").Set("at", c.At ?? "").Set("by", c.By ?? "")
                .Set("total", c.Total).Set("deposit", c.Deposit).Set("lines", lines);
            // The job id goes through Field so it cannot add a tab. The JSON after it is read as
            // the rest of the line.
            return TagCollection + "\t" + Field(jobId) + "\t" + JsonText.Write(o) + "\r\n";
        }

        public static string VoidLine(string jobId, string receipt, string at, string by)
        {
            // All four values are bare fields, so a tab or line break inside any of them is stored
            // as a space.
            return TagVoid + "\t" + Field(jobId) + "\t" + Field(receipt) + "\t" + Field(at) + "\t" + Field(by) + "\r\n";
        }

        public static string MeasureLine(string customerId, MeasureSet m)
        {
            var values = new List<object>();
            // Values are written as a list of [key, value] pairs, which keeps their order and lets
            // a key repeat.
            foreach (var kv in m.Values) values.Add(new List<object> { kv.Key, kv.Value });
            // Null strings are written as empty, and a null unit is written as cm.
            var o = JsonText.Obj()
                .Set("id", m.Id ?? "").Set("name", m.Name ?? "").Set("garment", m.Garment ?? "").Set("unit", m.Unit ?? "cm")
                .Set("values", values).Set("at", m.At ?? "").Set("by", m.By ?? "");
            return TagMeasure + "\t" + Field(customerId) + "\t" + JsonText.Write(o) + "\r\n";
        }

        /// <summary>The book the lines make.</summary>
        public static JobBook Parse(IEnumerable<string> lines)
        {
            var book = new JobBook();
            // Null input gives an empty book.
            if (lines == null) return book;
            foreach (string raw in lines)
            {
                // Empty lines are skipped, such as the empty string after a final line break.
                if (string.IsNullOrEmpty(raw)) continue;
                string[] f = raw.Split('\t');
                try
                {
                    switch (f[0])
                    {
                        case TagJob:
                            if (f.Length < 2) break;
                            // Skips the two-character tag and its tab. The JSON runs to the end of
                            // the line, tabs included.
                            Job j = ReadJob(raw.Substring(f[0].Length + 1));
                            if (j != null) book.Put(j);
                            break;
                        case TagCollection:
                            if (f.Length < 3) break;
                            // Skips the tag, the job id and both tabs. For example, in C1, tab,
                            // j7, tab, then the JSON, the JSON starts at 2 + 2 + 2 = 6.
                            JobCollection c = ReadCollection(raw.Substring(f[0].Length + f[1].Length + 2));
                            // A collection with an empty job id is dropped even when its JSON
                            // reads.
                            if (c != null && f[1].Length > 0) book.PutCollection(f[1], c);
                            break;
                        case TagVoid:
                            if (f.Length < 3 || f[1].Length == 0) break;
                            // Missing at and by fields read as empty, and fields after the fifth
                            // are ignored.
                            book.PutVoid(f[1], f[2], f.Length > 3 ? f[3] : "", f.Length > 4 ? f[4] : "");
                            break;
                        case TagMeasure:
                            if (f.Length < 3 || f[1].Length == 0) break;
                            MeasureSet m = ReadMeasure(raw.Substring(f[0].Length + f[1].Length + 2));
                            if (m != null) book.PutMeasure(f[1], m);
                            break;
                    }
                }
                catch (FormatException) { }
                catch (InvalidCastException) { }
            }
            return book;
        }

        // ---- the job as JSON -------------------------------------------------

        /// <summary>A job as one line of JSON.</summary>
        public static string JobJson(Job j)
        {
            // Null strings are written as empty and a null priority as normal, so every key is
            // present when ReadJob reads the line back.
            var lines = new List<object>();
            foreach (JobLine l in j.Lines)
                lines.Add(JsonText.Obj()
                    .Set("pid", l.Pid ?? "").Set("name", l.Name ?? "").Set("cat", l.Cat ?? "")
                    .Set("qty", l.Qty).Set("price", l.Price).Set("list", l.ListPrice).Set("express", l.Express)
                    .Set("kind", l.Kind ?? "").Set("tags", new List<string>(l.Tags)).Set("note", l.Note ?? "")
                    .Set("pieces", new List<string>(l.Pieces)));
            var history = new List<object>();
            foreach (JobEvent e in j.History)
                history.Add(JsonText.Obj().Set("status", e.Status ?? "").Set("at", e.At ?? "").Set("by", e.By ?? "").Set("note", e.Note ?? ""));
            var fields = new JsonObj();
            // A null field value is written as empty text.
            foreach (var kv in j.Fields) fields.Set(kv.Key, kv.Value ?? "");
            var o = JsonText.Obj()
                .Set("id", j.Id ?? "").Set("rev", j.Rev).Set("token", j.Token ?? "").Set("template", j.Template ?? "")
                .Set("branch", j.Branch ?? "").Set("dev", j.Dev ?? "")
                .Set("number", j.Number ?? "").Set("series", j.Series ?? "").Set("seq", j.Seq)
                .Set("customer", j.Customer ?? "").Set("name", j.Name ?? "").Set("phone", j.Phone ?? "")
                .Set("at", j.At ?? "").Set("by", j.By ?? "").Set("status", j.Status ?? "").Set("status_at", j.StatusAt ?? "")
                .Set("due", j.Due ?? "").Set("priority", j.Priority ?? "normal").Set("staff", j.Staff ?? "").Set("staff_name", j.StaffName ?? "")
                .Set("express", j.Express).Set("express_pct", j.ExpressPct).Set("note", j.Note ?? "").Set("rack", j.Rack ?? "")
                .Set("estimate", j.Estimate).Set("approval", j.Approval ?? "").Set("approval_note", j.ApprovalNote ?? "")
                .Set("warranty_days", j.WarrantyDays)
                .Set("deposit", j.Deposit).Set("dep_id", j.DepId ?? "").Set("dep_tender", j.DepTender ?? "")
                .Set("cancel_why", j.CancelWhy ?? "").Set("notified", new List<string>(j.Notified))
                .Set("fields", fields).Set("lines", lines).Set("history", history);
            return JsonText.Write(o);
        }

        /// <summary>A job read back from <see cref="JobJson"/>; null when the text is not one.</summary>
        public static Job ReadJob(string json)
        {
            // Text that is not a JSON object, or an object with no id, yields null so Parse skips
            // the line.
            var o = JsonText.Parse(json) as Dictionary<string, object>;
            if (o == null) return null;
            string id = JsonText.Str(o, "id");
            if (id.Length == 0) return null;
            var j = new Job
            {
                Id = id, Rev = JsonText.Int(o, "rev"), Token = JsonText.Str(o, "token"),
                Template = JsonText.Str(o, "template", "laundry"), Branch = JsonText.Str(o, "branch"), Dev = JsonText.Str(o, "dev"),
                Number = JsonText.Str(o, "number"), Series = JsonText.Str(o, "series"), Seq = JsonText.Long(o, "seq"),
                Customer = JsonText.Str(o, "customer"), Name = JsonText.Str(o, "name"), Phone = JsonText.Str(o, "phone"),
                At = JsonText.Str(o, "at"), By = JsonText.Str(o, "by"), Status = JsonText.Str(o, "status", "received"),
                StatusAt = JsonText.Str(o, "status_at"), Due = JsonText.Str(o, "due"), Priority = JsonText.Str(o, "priority", "normal"),
                Staff = JsonText.Str(o, "staff"), StaffName = JsonText.Str(o, "staff_name"),
                Express = JsonText.Bool(o, "express"), ExpressPct = JsonText.Int(o, "express_pct"),
                Note = JsonText.Str(o, "note"), Rack = JsonText.Str(o, "rack"),
                Estimate = JsonText.Long(o, "estimate"), Approval = JsonText.Str(o, "approval"), ApprovalNote = JsonText.Str(o, "approval_note"),
                WarrantyDays = JsonText.Int(o, "warranty_days"),
                Deposit = JsonText.Long(o, "deposit"), DepId = JsonText.Str(o, "dep_id"), DepTender = JsonText.Str(o, "dep_tender"),
                CancelWhy = JsonText.Str(o, "cancel_why")
            };
            // An empty status or priority falls back to received or normal here, whatever Str
            // returned.
            if (j.Status.Length == 0) j.Status = "received";
            if (j.Priority.Length == 0) j.Priority = "normal";
            // Items that are not strings in the notified, tags and pieces arrays are skipped
            // instead of failing the line.
            foreach (object n in JsonText.Arr(o, "notified")) if (n is string) j.Notified.Add((string)n);
            var fields = JsonText.Obj(o, "fields");
            if (fields != null)
                foreach (var kv in fields) { string v = kv.Value as string; if (v != null) j.Fields[kv.Key] = v; }
            foreach (object lo in JsonText.Arr(o, "lines"))
            {
                // Line and history entries that are not objects are skipped.
                if (!(lo is Dictionary<string, object>)) continue;
                var l = new JobLine
                {
                    Pid = JsonText.Str(lo, "pid"), Name = JsonText.Str(lo, "name"), Cat = JsonText.Str(lo, "cat"),
                    Qty = JsonText.Long(lo, "qty"), Price = JsonText.Long(lo, "price"), ListPrice = JsonText.Long(lo, "list"),
                    Express = JsonText.Bool(lo, "express"), Kind = JsonText.Str(lo, "kind"), Note = JsonText.Str(lo, "note")
                };
                foreach (object t in JsonText.Arr(lo, "tags")) if (t is string) l.Tags.Add((string)t);
                foreach (object p in JsonText.Arr(lo, "pieces")) if (p is string) l.Pieces.Add((string)p);
                j.Lines.Add(l);
            }
            foreach (object eo in JsonText.Arr(o, "history"))
            {
                if (!(eo is Dictionary<string, object>)) continue;
                j.History.Add(new JobEvent
                {
                    Status = JsonText.Str(eo, "status"), At = JsonText.Str(eo, "at"),
                    By = JsonText.Str(eo, "by"), Note = JsonText.Str(eo, "note")
                });
            }
            return j;
        }

        static JobCollection ReadCollection(string json)
        {
            var o = JsonText.Parse(json) as Dictionary<string, object>;
            if (o == null) return null;
            var c = new JobCollection
            {
                Receipt = JsonText.Str(o, "receipt"), Key = JsonText.Str(o, "key"), At = JsonText.Str(o, "at"),
                By = JsonText.Str(o, "by"), Total = JsonText.Long(o, "total"), Deposit = JsonText.Long(o, "deposit")
            };
            // A collection without a receipt returns null. A missing key is rebuilt as r plus the
            // receipt, the same form KeyOf gives a numeric receipt.
            if (c.Receipt.Length == 0) return null;
            if (c.Key.Length == 0) c.Key = "r" + c.Receipt;
            var lines = JsonText.Obj(o, "lines");
            if (lines != null)
                foreach (var kv in lines)
                {
                    int idx;
                    // Keys that are not integers are skipped, and only positive quantities are
                    // kept, so a zero or negative count drops that line from the collection.
                    if (!int.TryParse(kv.Key, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out idx)) continue;
                    long q = JsonText.Long(lines, kv.Key);
                    if (q > 0) c.Lines[idx] = q;
                }
            return c;
        }

        static MeasureSet ReadMeasure(string json)
        {
            var o = JsonText.Parse(json) as Dictionary<string, object>;
            if (o == null) return null;
            // Any unit other than in reads as cm.
            var m = new MeasureSet
            {
                Id = JsonText.Str(o, "id"), Name = JsonText.Str(o, "name"), Garment = JsonText.Str(o, "garment"),
                Unit = JsonText.Str(o, "unit", "cm") == "in" ? "in" : "cm", At = JsonText.Str(o, "at"), By = JsonText.Str(o, "by")
            };
            // A set without an id returns null, so Parse drops it.
            if (m.Id.Length == 0) return null;
            foreach (object v in JsonText.Arr(o, "values"))
            {
                var pair = v as List<object>;
                if (pair == null || pair.Count < 2) continue;
                // Only pairs with a non-empty string key and a string value are kept. Elements
                // after the second are ignored.
                string k = pair[0] as string, val = pair[1] as string;
                if (!string.IsNullOrEmpty(k) && val != null) m.Values.Add(new KeyValuePair<string, string>(k, val));
            }
            return m;
        }

        // A plain tab field: no tabs or line breaks inside.
        static string Field(string s)
        {
            // Tabs, carriage returns and line feeds become spaces, and null becomes empty.
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
