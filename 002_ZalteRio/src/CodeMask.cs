using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    /// <summary>Typing a code into a box that formats it as it goes. The format's template
    /// (<see cref="CodeFormat.Placeholder"/>) says where each character goes: 'X' takes a
    /// letter or digit, '0' a digit; every other character is a separator that the mask writes
    /// itself (e.g. "XXXXX-XXXXX-XXXXX-XXXXX", "000000").</summary>
    public static class CodeMask
    {
        /// <summary>The box after one edit: what it shows, the code characters typed so far,
        /// and where the caret goes.</summary>
        public sealed class State
        {
            public string Shown = "";
            public string Raw = "";
            public int Caret;
        }

        static string Template(CodeFormat f)
        {
            return f == null ? "" : (f.Placeholder ?? "");
        }

        static bool IsSlot(char t) { return t == 'X' || t == '0'; }

        static int Slots(string template)
        {
            int n = 0;
            foreach (char t in template) if (IsSlot(t)) n++;
            return n;
        }

        static bool DigitsOnly(string template)
        {
            foreach (char t in template) if (t == 'X') return false;
            return true;
        }

        /// <summary>Arabic-Indic and Persian digits read as 0-9; letters upper-cased.</summary>
        static char Fold(char c)
        {
            if (c >= '\u0660' && c <= '\u0669') return (char)('0' + (c - '\u0660'));
            if (c >= '\u06F0' && c <= '\u06F9') return (char)('0' + (c - '\u06F0'));
            return char.ToUpperInvariant(c);
        }

        /// <summary>Only the code characters of the text, in order, upper-cased and cut at the
        /// template's length (separators and anything else dropped).</summary>
        public static string Clean(string text, CodeFormat format)
        {
            string template = Template(format);
            int max = Slots(template);
            bool digits = DigitsOnly(template) && max > 0;
            StringBuilder sb = new StringBuilder();
            foreach (char raw in text ?? "")
            {
                char c = Fold(raw);
                bool ok = digits ? (c >= '0' && c <= '9') : IsCodeChar(c);
                if (!ok) continue;
                if (max > 0 && sb.Length >= max) break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The code characters laid into the template, each separator written only
        /// once a character follows it.</summary>
        public static string Canonical(string text, CodeFormat format)
        {
            return Lay(Clean(text, format), Template(format));
        }

        static string Lay(string chars, string template)
        {
            if (template.Length == 0) return chars;
            StringBuilder sb = new StringBuilder();
            StringBuilder pending = new StringBuilder();
            int i = 0;
            foreach (char t in template)
            {
                if (i >= chars.Length) break;
                if (IsSlot(t))
                {
                    sb.Append(pending);
                    pending.Length = 0;
                    sb.Append(chars[i++]);
                }
                else pending.Append(t);
            }
            return sb.ToString();
        }

        /// <summary>A whole code found anywhere in a longer text (a pasted message, with or
        /// without its separators), in its canonical form; null when there is none.</summary>
        public static string Extract(string text, CodeFormat format)
        {
            string template = Template(format);
            if (string.IsNullOrEmpty(text) || Slots(template) == 0) return null;
            StringBuilder folded = new StringBuilder(text.Length);
            foreach (char c in text) folded.Append(Fold(c));
            StringBuilder re = new StringBuilder("(?<![A-Z0-9])");
            foreach (char t in template)
            {
                if (t == 'X') re.Append("[A-Z0-9]");
                else if (t == '0') re.Append("[0-9]");
                else re.Append("[\\s\\-_./]?");
            }
            re.Append("(?![A-Z0-9])");
            Match m = Regex.Match(folded.ToString(), re.ToString());
            if (!m.Success) return null;
            return Canonical(m.Value, format);
        }

        /// <summary>Whether the text could be (the start of) a code: only code characters and
        /// the template's separators, and no more characters than it holds.</summary>
        static bool LooksLikeCode(string text, string template)
        {
            string seps = "";
            foreach (char t in template) if (!IsSlot(t)) seps += t;
            int n = 0;
            foreach (char raw in text ?? "")
            {
                char c = Fold(raw);
                if (seps.IndexOf(c) >= 0 || c == ' ') continue;
                bool ok = DigitsOnly(template) ? (c >= '0' && c <= '9') : IsCodeChar(c);
                if (!ok) return false;
                n++;
            }
            return n <= Slots(template);
        }

        /// <summary>One edit of the box: <paramref name="shown"/> and <paramref name="raw"/>
        /// are the state before it, <paramref name="text"/> and <paramref name="caret"/> the
        /// box after it, <paramref name="key"/> the deleting key pressed if any. Text that the
        /// <paramref name="isFree"/> check accepts and that cannot be a code passes as typed.</summary>
        public static State Step(string shown, string raw, string text, int caret, EditKey key, CodeFormat format, Func<string, bool> isFree)
        {
            string template = Template(format);
            text = text ?? "";
            caret = Math.Max(0, Math.Min(text.Length, caret));
            State st = new State();
            if (isFree != null && isFree(text) && !LooksLikeCode(text, template))
            {
                st.Shown = text;
                st.Raw = text;
                st.Caret = caret;
                return st;
            }

            // A pasted text that holds a whole code (a message, an e-mail) gives that code.
            if (!LooksLikeCode(text, template))
            {
                string found = Extract(text, format);
                if (found != null)
                {
                    st.Raw = Clean(found, format);
                    st.Shown = found;
                    st.Caret = found.Length;
                    return st;
                }
            }

            string before = Clean(text.Substring(0, caret), format);
            string all = Clean(text, format);
            int n = before.Length;
            // A deleting key that only took away a separator the mask wrote takes away the code
            // character beside it instead.
            if (key != EditKey.None && all == Clean(shown, format) && (shown ?? "").Length > text.Length)
            {
                if (key == EditKey.Backspace && n > 0)
                {
                    all = all.Remove(n - 1, 1);
                    n--;
                }
                else if (key == EditKey.Delete && n < all.Length)
                    all = all.Remove(n, 1);
            }
            if (n > all.Length) n = all.Length;
            st.Raw = all;
            st.Shown = Lay(all, template);
            // The caret stands after the n-th code character of what is shown.
            int pos = 0, seen = 0;
            while (pos < st.Shown.Length && seen < n)
            {
                if (IsCodeChar(st.Shown[pos])) seen++;
                pos++;
            }
            st.Caret = pos;
            return st;
        }

        static bool IsCodeChar(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z');
        }
    }
}
