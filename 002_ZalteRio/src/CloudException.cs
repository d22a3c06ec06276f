using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// A cloud call that did not succeed: either the server answered with an error envelope
    /// <c>{"error":{"code","message_ar","message_en","detail","help_url"}}</c>, or no answer came at
    /// all (status 0, code "network" or "timeout"). Both texts travel so the message can follow
    /// the till's language.
    /// </summary>
    public class CloudException : Exception
    {
        /// <summary>HTTP status of the answer; 0 when there was no answer.</summary>
        public readonly int Status;
        /// <summary>The server's machine-readable code ("readonly", "stale", "bad_login" ...).</summary>
        public readonly string Code;
        public readonly string TextAr;
        public readonly string TextEn;
        /// <summary>The envelope's "detail" object (a JSON object or null).</summary>
        public readonly object Detail;
        /// <summary>A help page for this error, when the server named one.</summary>
        public string HelpUrl = "";

        public CloudException(int status, string code, string textAr, string textEn)
            : this(status, code, textAr, textEn, null) { }

        public CloudException(int status, string code, string textAr, string textEn, object detail)
            : this(status, code, textAr, textEn, detail, null) { }

        public CloudException(int status, string code, string textAr, string textEn, object detail, Exception inner)
            : base(Pick(code, textAr, textEn, false), inner)
        {
            Status = status;
            Code = code ?? "";
            TextAr = textAr ?? "";
            TextEn = textEn ?? "";
            Detail = detail;
        }

        /// <summary>The message in the till's language, the other language when that one is
        /// empty, and the code when both are.</summary>
        public string Text
        {
            get
            {
                bool ar = false;
                try { ar = L.IsArabic; } catch (Exception) { }
                return Pick(Code, TextAr, TextEn, ar);
            }
        }

        public override string Message { get { return Text; } }

        /// <summary>No answer reached the till: the line is down or the call timed out.</summary>
        public bool Network { get { return Status == 0 && (Code == "network" || Code == "timeout"); } }

        /// <summary>The server answered but failed on its side (5xx): maintenance, not a refusal.</summary>
        public bool ServerSide { get { return Status >= 500; } }

        public string DetailStr(string key)
        {
            return Detail == null ? "" : JsonText.Str(Detail, key);
        }

        public long DetailLong(string key)
        {
            return Detail == null ? 0 : JsonText.Long(Detail, key);
        }

        private static string Pick(string code, string ar, string en, bool arabic)
        {
            string first = arabic ? ar : en, second = arabic ? en : ar;
            if (!string.IsNullOrEmpty(first)) return first;
            if (!string.IsNullOrEmpty(second)) return second;
            return code ?? "";
        }

        /// <summary>
        /// The exception for an HTTP answer that is not a success: the error envelope when the
        /// body holds one, otherwise a plain "HTTP nnn" (a 5xx reads as server-side).
        /// </summary>
        public static CloudException FromAnswer(int status, string body)
        {
            object root = null;
            try { if (!string.IsNullOrEmpty(body)) root = JsonText.Parse(body); } catch (Exception) { root = null; }
            object env = root != null ? JsonText.Get(root, "error") : null;
            if (env is Dictionary<string, object>)
            {
                string code = JsonText.Str(env, "code");
                if (code.Length == 0) code = "http_" + status.ToString(Fmt.Inv);
                CloudException ex = new CloudException(status, code, JsonText.Str(env, "message_ar"),
                    JsonText.Str(env, "message_en"), JsonText.Get(env, "detail"));
                ex.HelpUrl = JsonText.Str(env, "help_url");
                return ex;
            }
            // {"error":"text"} is read as a code with no texts.
            string flat = root != null && JsonText.Get(root, "error") is string ? JsonText.Str(root, "error") : "";
            string c = flat.Length > 0 ? flat : (status >= 500 ? "server" : "http_" + status.ToString(Fmt.Inv));
            string text = "HTTP " + status.ToString(Fmt.Inv) + (flat.Length > 0 ? " " + flat : "");
            return new CloudException(status, c, text, text, null);
        }

        /// <summary>The exception for a call that got no answer at all.</summary>
        public static CloudException FromTransport(CloudTransportException t)
        {
            string code = t.Timeout ? "timeout" : "network";
            string msg = t.Message;
            string ar = null, en = null;
            try { ar = L.Get("cloud_no_answer", true); en = L.Get("cloud_no_answer", false); } catch (Exception) { }
            return new CloudException(0, code, Join(ar, msg), Join(en, msg), null, t);
        }

        private static string Join(string text, string why)
        {
            if (string.IsNullOrEmpty(text) || text == "cloud_no_answer") return why;
            return text + " (" + why + ")";
        }
    }
}
